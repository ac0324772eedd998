/*
 * Lets the user choose a new category and subfolder for a book through two editable combo boxes.
 * Category suggestions come from the optional allCategories tree. Whenever the category text or
 * selection changes, UpdateSubFolders rebuilds the subfolder suggestions from that category's
 * child nodes. On save, the trimmed values are exposed as NewCategory and NewSubFolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObsaRex.Views
{
    public partial class MoveBookWindow : Window
    {
        public string NewCategory { get; private set; }
        public string NewSubFolder { get; private set; }
        
        private List<Models.CategoryNode> _allCategories;

        public MoveBookWindow(string currentCategory, string currentSubFolder, List<Models.CategoryNode> allCategories = null)
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            // When this is null, no suggestions are offered and UpdateSubFolders always clears the
            // subfolder list, but typed text still works.
            _allCategories = allCategories;

            if (_allCategories != null)
            {
                var catNames = _allCategories.Select(c => c.Name).ToList();
                CmbCategory.ItemsSource = catNames;
            }

            // Current values are written after ItemsSource, so the boxes show the book's present
            // location even if it is not in the list.
            CmbCategory.Text = currentCategory;
            CmbSubFolder.Text = currentSubFolder;
        }

        private void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSubFolders();
        }

        private void CmbCategory_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSubFolders();
        }

        /// <summary>
        /// Matching is an exact, case-sensitive comparison on the trimmed name. For example,
        /// "History " finds a category named "History", but "history" does not. Only direct
        /// children that are CategoryNode objects become suggestions.
        /// </summary>
        private void UpdateSubFolders()
        {
            var catName = CmbCategory.Text?.Trim() ?? "";
            if (_allCategories != null)
            {
                var cat = _allCategories.FirstOrDefault(c => c.Name == catName);
                if (cat != null)
                {
                    var subs = cat.Items.OfType<Models.CategoryNode>().Select(c => c.Name).ToList();
                    CmbSubFolder.ItemsSource = subs;
                    return;
                }
            }
            // No match, or no category list: the suggestions are cleared so subfolders from an
            // earlier category are not offered.
            CmbSubFolder.ItemsSource = null;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            NewCategory = CmbCategory.Text?.Trim() ?? "";
            // An empty subfolder is accepted; only the category is required.
            NewSubFolder = CmbSubFolder.Text?.Trim() ?? "";

            if (string.IsNullOrEmpty(NewCategory))
            {
                MessageBox.Show("براہ کرم قسم درج کریں۔", "قسم غائب", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.DialogResult = true;
            this.Close();
        }
    }
}
