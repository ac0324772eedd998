/*
 * Lists the unique tags from the database, filters them by a search box, and for the selected tag
 * shows the books or pages that carry it. Opening an item passes its book name and page to
 * OnNavigateToItem and closes the window. Tags load in the constructor and on refresh, and
 * filtering runs on every keystroke. Selecting the first tag raises SelectionChanged, which
 * queries the database for that tag's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObsaRex.Database;
using ObsaRex.Models;

namespace ObsaRex.Views
{
    public partial class TagManagerWindow : Window
    {
        private readonly VelvivioDatabase _database;
        /// <summary>
        /// Cache of the last tag load; searching filters this list in memory.
        /// </summary>
        private List<TagSummaryItem> _allTags;
        private string? _selectedTag;

        /// <summary>
        /// Called with the item's book name and page number just before the window closes.
        /// </summary>
        public Action<string, int>? OnNavigateToItem { get; set; }

        public TagManagerWindow(VelvivioDatabase database)
        {
            InitializeComponent();
            this.Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            _database = database;
            _allTags = new List<TagSummaryItem>();

            // Runs in the constructor, not on Loaded, so the lists are filled before the window is
            // shown.
            LoadTags();
        }

        private void LoadTags()
        {
            _allTags = _database.GetAllUniqueTags();
            FilterTags();
        }

        private void FilterTags()
        {
            // Both sides are lowercased for a case-insensitive substring match; for example,
            // "hist" matches "History".
            string query = TxtTagSearch.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(query))
            {
                TagsListView.ItemsSource = _allTags;
            }
            else
            {
                TagsListView.ItemsSource = _allTags.Where(t => t.TagName.ToLower().Contains(query)).ToList();
            }

            // Auto-select first item
            if (TagsListView.Items.Count > 0)
            {
                // Auto-selecting the first tag fills the items list through SelectionChanged.
                TagsListView.SelectedIndex = 0;
            }
            else
            {
                // With no matching tags, the right-hand panel is cleared so it does not keep
                // showing the last tag's items.
                TxtSelectedTagName.Text = "کوئی ٹیگ دستیاب نہیں";
                TxtItemCount.Text = "";
                TaggedItemsListView.ItemsSource = null;
                _selectedTag = null;
            }
        }

        private void TxtTagSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterTags();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTags();
        }

        private void TagsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TagsListView.SelectedItem is TagSummaryItem selected)
            {
                _selectedTag = selected.TagName;
                TxtSelectedTagName.Text = "ٹیگ: " + selected.TagName;

                // Items are fetched from the database on every selection rather than cached.
                var items = _database.GetItemsByTag(selected.TagName);
                TaggedItemsListView.ItemsSource = items;
                TxtItemCount.Text = $"کل کتب/صفحات: {items.Count}";
            }
        }

        private void BtnOpenItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TaggedItem item)
            {
                OnNavigateToItem?.Invoke(item.BookName, item.PageNumber);
                this.Close();
            }
        }

        /// <summary>
        /// Double-clicking does the same as the Open button, acting on the selected row.
        /// </summary>
        private void TaggedItemsListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (TaggedItemsListView.SelectedItem is TaggedItem item)
            {
                OnNavigateToItem?.Invoke(item.BookName, item.PageNumber);
                this.Close();
            }
        }
    }
}
