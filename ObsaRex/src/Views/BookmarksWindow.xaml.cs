/*
 * Lists all stored bookmarks with a text filter and a details pane for the selected one, which can
 * be opened in a book or deleted. LoadBookmarks refreshes the cached list and FilterBookmarks
 * rebinds the view, then selects the first row. That selection fires SelectionChanged, which fills
 * the details and records _selectedBookmark for the open and delete buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views;

/// <summary>
/// Displays all bookmarks in a list view with a details viewer.
/// </summary>
public partial class BookmarksWindow : Window
{
    private readonly VelvivioDatabase _database;
    private List<Bookmark> _allBookmarks;
    private Bookmark? _selectedBookmark;

    /// <summary>
    /// Set by the window's owner; the open button passes the book name and page number to it, and
    /// does nothing beyond closing if it is unset.
    /// </summary>
    public Action<string, int>? OnNavigateToBookmark { get; set; }

    public BookmarksWindow(VelvivioDatabase database)
    {
        InitializeComponent();
        Loaded += (s, e) => ThemeService.ApplyTheme(this);
        _database = database;
        _allBookmarks = new List<Bookmark>();
        // Must run after InitializeComponent, because filtering reads TxtSearch and writes to the
        // list view.
        LoadBookmarks();
    }

    private void LoadBookmarks()
    {
        _allBookmarks = _database.GetAllBookmarks();
        FilterBookmarks();
    }

    private void FilterBookmarks()
    {
        // Matching is a case-insensitive substring test on title, tags or book name; a null field
        // simply does not match.
        string query = TxtSearch.Text.Trim().ToLower();

        if (string.IsNullOrEmpty(query))
        {
            BookmarksListView.ItemsSource = _allBookmarks;
        }
        else
        {
            BookmarksListView.ItemsSource = _allBookmarks
                .Where(b => (b.Title?.ToLower().Contains(query) ?? false) ||
                            (b.Tags?.ToLower().Contains(query) ?? false) ||
                            (b.BookName?.ToLower().Contains(query) ?? false))
                .ToList();
        }

        // Auto-select first item if available
        if (BookmarksListView.Items.Count > 0)
        {
            // Selecting the first row raises SelectionChanged, which is what fills the details
            // pane after every reload or filter.
            BookmarksListView.SelectedIndex = 0;
        }
        else
        {
            DetailViewGrid.Visibility = Visibility.Collapsed;
            _selectedBookmark = null;
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterBookmarks();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        LoadBookmarks();
    }

    private void BookmarksListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BookmarksListView.SelectedItem is Bookmark bookmark)
        {
            _selectedBookmark = bookmark;
            DetailViewGrid.Visibility = Visibility.Visible;

            DetailTitle.Text = bookmark.Title;
            DetailBookName.Text = bookmark.BookName;
            DetailPageNumber.Text = bookmark.PageDisplay;
            DetailDate.Text = bookmark.FormattedDate;
            DetailTags.Text = string.IsNullOrEmpty(bookmark.Tags) ? "کوئی ٹیگ نہیں" : bookmark.Tags;
        }
        else
        {
            _selectedBookmark = null;
            DetailViewGrid.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnOpenBook_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBookmark != null)
        {
            OnNavigateToBookmark?.Invoke(_selectedBookmark.BookName, _selectedBookmark.PageNumber);
            // The window closes right after the callback, so navigation happens in the owner.
            Close();
        }
    }

    private void BtnDeleteDetail_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBookmark != null)
        {
            var result = MessageBox.Show("کیا آپ واقعی یہ بک مارک حذف کرنا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _database.DeleteBookmark(_selectedBookmark.Id);
                // Reloading rebinds the list and reselects the first row, so the details pane
                // moves to another bookmark or hides if none remain.
                LoadBookmarks();
            }
        }
    }
}
