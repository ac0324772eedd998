/*
 * Modal dialog that asks for a new folder name and lets the user pick existing category names to
 * move into it. The constructor lists the names of the passed categories. Create rejects a blank
 * name, then copies the trimmed name and the selected names into the public properties and closes
 * with DialogResult true. Callers should read FolderName and SelectedFoldersToMove only when
 * ShowDialog returns true.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using ObsaRex.Models;

namespace ObsaRex.Views
{
    public partial class CreateFolderWindow : Window
    {
        public string FolderName { get; private set; }
        /// <summary>
        /// Starts empty, so callers never see null, even after Cancel.
        /// </summary>
        public List<string> SelectedFoldersToMove { get; private set; } = new List<string>();

        public CreateFolderWindow(List<CategoryNode> existingCategories)
        {
            InitializeComponent();
            Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            // Populate a list of folder names for moving
            var categoryNames = existingCategories.Select(c => c.Name).ToList();
            ListExistingFolders.ItemsSource = categoryNames;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // A whitespace-only name leaves the dialog open with nothing stored.
            if (string.IsNullOrWhiteSpace(TxtFolderName.Text))
            {
                System.Windows.MessageBox.Show("براہ کرم فولڈر کا نام درج کریں۔", "نام درکار ہے", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            FolderName = TxtFolderName.Text.Trim();
            foreach (var item in ListExistingFolders.SelectedItems)
            {
                // The list holds plain name strings, so each selected item converts back to the
                // category name.
                SelectedFoldersToMove.Add(item.ToString());
            }

            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
