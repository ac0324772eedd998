/*
 * Shows every author from the database as a tree grouped by first letter, narrowed by a letter
 * ribbon and a search box, and shows the chosen author's biography and books. The ribbon click and
 * each search keystroke both feed FilterAndDisplayAuthors, which rebuilds the tree from the cached
 * _allAuthors list. Selecting a leaf sets _currentAuthor, which LoadAuthorDetails, RefreshBookView
 * and the biography save all read. The book pane switches between a flat list and a database-built
 * tree, and a double-click passes the book to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views;

/// <summary>
/// "جملہ کتب بحسب مصنفین" (Authors Index) Window
/// Alphabet Ribbon, Authors List, and Biography details.
/// </summary>
public partial class AuthorsWindow : Window
{
    /// <summary>
    /// Injected by the caller; supplies author names, biographies and book lists, and stores edited
    /// biographies.
    /// </summary>
    private readonly VelvivioDatabase _database;
    /// <summary>
    /// Null means no letter filter; it holds the Tag of the ribbon button last clicked.
    /// </summary>
    private string? _selectedAlphabet = null;
    /// <summary>
    /// Loaded once per window; filtering and searching work on this copy and never query the
    /// database again.
    /// </summary>
    private List<string> _allAuthors = new();
    /// <summary>
    /// Set only when a leaf author node is selected; the book refresh and the biography save do
    /// nothing without it.
    /// </summary>
    private string? _currentAuthor = null;
    /// <summary>
    /// Survives author changes, so the next selected author opens in whichever book layout was last
    /// chosen.
    /// </summary>
    private bool _isFlatView = false;

    public AuthorsWindow(VelvivioDatabase database)
    {
        InitializeComponent();
        Loaded += (s, e) => ThemeService.ApplyTheme(this);
        _database = database;

        // The ribbon is built before the first load so the first button's highlight matches the
        // initially empty letter filter.
        InitializeAlphabetRibbon();
        LoadAuthorsData();
    }

    #region Alphabet Ribbon

    private void InitializeAlphabetRibbon()
    {
        // Clearing first keeps the button set from being duplicated if this is ever called again.
        AlphabetFilterPanel.Children.Clear();
        string[] alphabet = new string[] { "سب", "ا", "ب", "ت", "ث", "ج", "ح", "خ", "د", "ذ", "ر", "ز", "س", "ش", "ص", "ض", "ط", "ظ", "ع", "غ", "ف", "ق", "ک", "گ", "ل", "م", "ن", "و", "ہ", "ی" };

        foreach (string letter in alphabet)
        {
            // The first entry gets a null Tag and starts highlighted, so clicking it clears the
            // letter filter; every other button carries its own letter as the Tag.
            Button btn = new Button
            {
                Content = letter,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(6, 2, 6, 2),
                Height = 28,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Background = letter == "سب" ? new SolidColorBrush(Color.FromRgb(2, 132, 199)) : Brushes.Transparent, // Sky-600
                Foreground = letter == "سب" ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105)),   // Slate-600
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Tag = letter == "سب" ? null : letter
            };

            btn.Click += AlphabetBtn_Click;
            AlphabetFilterPanel.Children.Add(btn);
        }
    }

    private void AlphabetBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // For the first button, Tag is null, which FilterAndDisplayAuthors reads as "no letter
            // filter".
            _selectedAlphabet = btn.Tag as string;

            // Visual Styling
            foreach (UIElement child in AlphabetFilterPanel.Children)
            {
                if (child is Button b)
                {
                    bool isSelected = b == btn;
                    // Every button is restyled on each click so exactly one stays highlighted;
                    // weights become Bold or Normal from here on, replacing the initial Medium.
                    b.Background = isSelected ? new SolidColorBrush(Color.FromRgb(2, 132, 199)) : Brushes.Transparent;
                    b.Foreground = isSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(71, 85, 105));
                    b.FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal;
                }
            }
            FilterAndDisplayAuthors();
        }
    }

    #endregion

    #region Data Loading & Search

    private void LoadAuthorsData()
    {
        try
        {
            // A null result becomes an empty list, so the count shows zero and the tree comes up
            // empty instead of failing.
            _allAuthors = _database.GetAllAuthors() ?? new List<string>();
            TxtTotalAuthorsCount.Text = $"کل مصنفین: {_allAuthors.Count}";

            FilterAndDisplayAuthors();
        }
        catch (Exception ex)
        {
            MessageBox.Show("خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void TxtAuthorSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterAndDisplayAuthors();
    }

    private void FilterAndDisplayAuthors()
    {
        try
        {
            // The null-conditional chain yields an empty search when the box or its text is
            // unavailable, which turns the search filter off.
            string search = TxtAuthorSearch?.Text?.Trim()?.ToLower() ?? "";
            IEnumerable<string> filtered = _allAuthors.AsEnumerable();

            // 1. Filter by Alphabet
            if (!string.IsNullOrEmpty(_selectedAlphabet))
            {
                // Compares using GetInitialLetter, so alef variants fall under the plain alef
                // button; a name whose first character matches no ribbon letter appears only when
                // no letter is selected.
                filtered = filtered.Where(a => GetInitialLetter(a).ToString() == _selectedAlphabet);
            }

            // 2. Filter by Search Text
            if (!string.IsNullOrEmpty(search))
            {
                // A name passes if it holds the lowercased text as a plain substring, or if
                // ArabicTextHelper.ContainsNormalized accepts it; either one is enough.
                filtered = filtered.Where(a =>
                    a.ToLower().Contains(search) ||
                    ArabicTextHelper.ContainsNormalized(a, search)
                );
            }

            // Sort by author name
            var sorted = filtered.OrderBy(a => a).ToList();

            // Group by initial letter for visual organization
            var grouped = sorted.GroupBy(a => GetInitialLetter(a)).OrderBy(g => g.Key).ToList();

            // Each letter group becomes a header node whose text carries the group size, with one
            // leaf per author; the selection handler relies on the differing IconKind values to
            // tell the two kinds apart.
            var treeItems = new List<CategoryNode>();
            foreach (var grp in grouped)
            {
                // Example: three matching names beginning with the same letter give a single
                // header showing that letter and (3).
                var node = new CategoryNode
                {
                    Name = $"حرف '{grp.Key}' ({grp.Count()})",
                    IconKind = "FormatListBulleted",
                    IconColor = "#0284C7" // Sky-600
                };

                foreach (var author in grp.OrderBy(a => a))
                {
                    node.Items.Add(new CategoryNode
                    {
                        Name = author,
                        IconKind = "Account",
                        IconColor = "#0288D1"
                    });
                }
                treeItems.Add(node);
            }

            // Assigning a fresh list replaces the whole tree, so expansion and selection state are
            // lost on every filter change.
            AuthorsTreeView.ItemsSource = treeItems;
        }
        catch (Exception ex)
        {
            MessageBox.Show("خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Grouping and ribbon filtering both use this key; a null, empty or all-whitespace name goes
    /// under '?', and leading spaces are ignored.
    /// </summary>
    private char GetInitialLetter(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return '?';
        char first = name.Trim()[0];
        // Normalize Alef forms to standard Alef for the alphabet ribbon
        if (first == 'ا' || first == 'أ' || first == 'إ' || first == 'آ')
            return 'ا';
        return first;
    }

    #endregion

    #region Author Selection & Detail View

    private void AuthorsTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only leaf nodes with the "Account" icon are authors; selecting a letter header, or
        // clearing the selection, resets the details pane.
        if (e.NewValue is CategoryNode node && node.Items.Count == 0 && node.IconKind == "Account")
        {
            // The field is set before LoadAuthorDetails because RefreshBookView reads
            // _currentAuthor, not the parameter passed here.
            _currentAuthor = node.Name;
            TxtSelectedAuthorName.Text = _currentAuthor;
            LoadAuthorDetails(_currentAuthor);
        }
        else
        {
            _currentAuthor = null;
            TxtSelectedAuthorName.Text = "براہ کرم فہرست سے مصنف منتخب کریں";
            TxtBiography.Text = "";
            AuthorBooksTreeView.ItemsSource = null;
            TxtBooksCount.Text = "0 کتب";
        }
    }

    private void LoadAuthorDetails(string authorName)
    {
        try
        {
            // Load Biography
            TxtBiography.Text = _database.GetAuthorBiography(authorName) ?? "";

            // Load Books
            RefreshBookView();
        }
        catch (Exception ex)
        {
            MessageBox.Show("خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshBookView()
    {
        if (string.IsNullOrEmpty(_currentAuthor)) return;

        try
        {
            // The count always comes from the flat list, even when the tree layout is shown, so
            // tree mode queries the database twice.
            var books = _database.GetAuthorBooksFlat(_currentAuthor);
            TxtBooksCount.Text = $"{books.Count} کتب";

            if (_isFlatView)
            {
                var flatList = new List<BookNode>();
                foreach (var b in books)
                {
                    // Each book is wrapped as a BookNode carrying its data, so the double-click
                    // handler can open it.
                    flatList.Add(new BookNode { Name = b.Name, BookData = b });
                }
                AuthorBooksTreeView.ItemsSource = flatList;
            }
            else
            {
                AuthorBooksTreeView.ItemsSource = _database.GetAuthorBooksTree(_currentAuthor);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnToggleBookView_Click(object sender, RoutedEventArgs e)
    {
        // With no author selected the flag still flips, but nothing is redrawn until an author is
        // chosen.
        _isFlatView = !_isFlatView;
        RefreshBookView();
    }

    private void AuthorBooksTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only nodes that carry BookData open; any other selected node is ignored.
        if (AuthorBooksTreeView.SelectedItem is BookNode node && node.BookData != null)
        {
            // Nothing happens unless the application's main window is a MainWindow.
            if (Application.Current.MainWindow is MainWindow mainWin)
            {
                mainWin.OpenBookInTab(node.BookData, -1, "TOC", false, null);
            }
        }
    }

    #endregion

    #region Biography Actions

    private void BtnSaveBiography_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentAuthor))
        {
            MessageBox.Show("پہلے ایک مصنف کو منتخب کریں!", "تنبیہ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Surrounding whitespace is trimmed before saving; an empty text box is still saved as
            // an empty biography.
            _database.SaveAuthorBiography(_currentAuthor, TxtBiography.Text.Trim());
            MessageBox.Show("تعارف کامیابی سے محفوظ ہو گیا!", "کامیابی", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion
}
