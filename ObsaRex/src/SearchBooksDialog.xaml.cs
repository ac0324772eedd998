/*
 * A search panel that runs one query across book names, authors and categories, table-of-contents
 * titles and page text, then lets the user filter, sort, save and open the results. The search
 * does its work on a background task and merges all matches into _allContentResults.
 * PopulateContentFilters builds the author and book options from that list, and
 * ApplyContentFilters turns it into _currentFilteredResults, which the list and the grid both
 * show. Search history and saved searches come from the Database property and reload after each
 * change. Picking a result raises OnContentSelected and then closes the hosting window or dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.SearchEngine;
using ObsaRex.Services;

namespace ObsaRex
{
    public partial class SearchBooksDialog : UserControl
    {
        /// <summary>
        /// Not raised anywhere in this class; only OnContentSelected is invoked when a result is
        /// picked.
        /// </summary>
        public Action<Book> OnBookSelected { get; set; }
        /// <summary>
        /// Receives the result's book, page and the query that found it, so the host can open the
        /// page with the hits marked.
        /// </summary>
        public Action<Book, int, string> OnContentSelected { get; set; }

        /// <summary>
        /// The same list instance the caller passed in, searched in place by every scope and used
        /// again to turn saved searches back into results.
        /// </summary>
        private readonly List<Book> _allBooks;
        private readonly LuceneService _luceneService;
        private VelvivioDatabase _database;
        /// <summary>
        /// Set while PopulateContentFilters resets the combo boxes, so ContentFilter_Changed skips
        /// the filter pass each reset would trigger and the filters run once afterwards.
        /// </summary>
        private bool _isUpdatingFilters = false;
        /// <summary>
        /// Set when the mouse goes down on a row's remove button, so the next selection change on
        /// the list or grid is consumed instead of opening the result.
        /// </summary>
        private bool _suppressSelectionOpen = false;
        /// <summary>
        /// Counts search runs so that a search finishing late cannot overwrite newer results. For
        /// example, if run 1 is still going when run 2 starts, run 1 sees 1 != 2 when it finishes
        /// and drops its output.
        /// </summary>
        private int _searchRun = 0;

        /// <summary>
        /// Setting the database reloads the history panels at once, so the sidebar is filled even
        /// when the value is assigned after the control has loaded.
        /// </summary>
        public VelvivioDatabase Database
        {
            get => _database;
            set
            {
                _database = value;
                LoadSearchHistory();
            }
        }

        // Unified search state
        private List<SearchResult> _allContentResults = new List<SearchResult>();
        /// <summary>
        /// The list that both views show and that the save action stores, after the author and book
        /// filters and the sort are applied.
        /// </summary>
        private List<SearchResult> _currentFilteredResults = new List<SearchResult>();

        public SearchBooksDialog(List<Book> allBooks)
        {
            InitializeComponent();
            _allBooks = allBooks;
            _luceneService = new LuceneService();
            UpdateResultCount("");

            // Theming, history loading and focus wait for Loaded. Focus is queued at Background
            // priority so it runs after layout, when the text box can take keyboard focus.
            this.Loaded += (s, e) =>
            {
                ApplyActiveTheme();
                LoadSearchHistory();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtUnifiedSearch.Focus();
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
        }

        public void ApplyActiveTheme()
        {
            ThemeService.ApplyTheme(this);
        }

        /// <summary>
        /// Empty or whitespace text hides the count badge, so clearing the count also removes its
        /// border.
        /// </summary>
        private void UpdateResultCount(string text)
        {
            TxtResultCount.Text = text;
            if (BorderResultCount != null)
            {
                BorderResultCount.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Brings the panel back to its empty state but keeps the scope checkboxes, the view mode
        /// and the sort selection as they are.
        /// </summary>
        public void Reset()
        {
            TxtUnifiedSearch.Text = "";
            _allContentResults.Clear();
            _currentFilteredResults.Clear();
            ListContentSearchResults.ItemsSource = null;
            GridContentSearchResults.ItemsSource = null;
            ContentFilterBar.Visibility = Visibility.Collapsed;
            UpdateResultCount("");
            LoadSearchHistory();
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtUnifiedSearch.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── Search history / saved searches ───────────────────────────────────

        private void LoadSearchHistory()
        {
            try
            {
                // With no database the history lists keep whatever they already showed. Any error
                // while loading is swallowed, so the panel never fails because of history.
                if (Database != null)
                {
                    if (ListSearchHistory != null)
                        ListSearchHistory.ItemsSource = Database.GetSearchHistory();
                    if (ListSavedSearches != null)
                        ListSavedSearches.ItemsSource = Database.GetSavedSearches();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the scope text stored with each history entry from the checked boxes, joined with
        /// the Arabic comma. With nothing checked it falls back to the content label, matching the
        /// default that ExecuteUnifiedSearch applies.
        /// </summary>
        private string BuildScopeLabel()
        {
            var parts = new List<string>();
            if (ChkScopeContent.IsChecked == true) parts.Add("متن");
            if (ChkScopeToc.IsChecked == true) parts.Add("عنوانات");
            if (ChkScopeBooks.IsChecked == true) parts.Add("کتب");
            if (ChkScopeAuthors.IsChecked == true) parts.Add("مصنف");
            return parts.Count > 0 ? string.Join("، ", parts) : "متن";
        }

        // ── Unified search (search box + scope toggles) ──────────────────────

        private void TxtUnifiedSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ExecuteUnifiedSearch();
        }

        private void BtnUnifiedSearch_Click(object sender, RoutedEventArgs e)
        {
            ExecuteUnifiedSearch();
        }

        /// <summary>
        /// Declared async void because it is called from event handlers, so its errors are caught
        /// inside it and shown in the count badge. saveHistory is false when a history entry is run
        /// again, so that entry is not added twice.
        /// </summary>
        private async void ExecuteUnifiedSearch(bool saveHistory = true)
        {
            string query = TxtUnifiedSearch.Text.Trim();
            if (string.IsNullOrEmpty(query)) return;

            // The checkbox states are read here on the UI thread and captured as locals, because
            // WPF controls cannot be read from the Task.Run worker below.
            bool searchContent = ChkScopeContent.IsChecked == true;
            bool searchToc = ChkScopeToc.IsChecked == true;
            bool searchBooks = ChkScopeBooks.IsChecked == true;
            bool searchAuthors = ChkScopeAuthors.IsChecked == true;

            // When no scope is ticked, the content scope is forced on and its checkbox is updated
            // to show the scope that is actually searched.
            if (!searchContent && !searchToc && !searchBooks && !searchAuthors)
            {
                searchContent = true;
                ChkScopeContent.IsChecked = true;
            }

            if (saveHistory && Database != null)
            {
                try
                {
                    // The scope label is built after the forced default above, so an empty
                    // selection is stored as content.
                    Database.AddSearchHistory(query, BuildScopeLabel());
                    LoadSearchHistory();
                }
                catch { /* history is best-effort */ }
            }

            UpdateResultCount("تلاش جاری ہے...");
            // Claims a new run number before the await. The check after the await compares against
            // it to tell whether a newer search has started.
            int searchRun = ++_searchRun;
            ListContentSearchResults.ItemsSource = null;
            GridContentSearchResults.ItemsSource = null;
            ContentFilterBar.Visibility = Visibility.Collapsed;

            try
            {
                // Results are gathered in a fixed order: book and author matches first, then ToC
                // titles, then page text. The Relevance sort keeps this order.
                List<SearchResult> aggResults = await Task.Run(() =>
                {
                    List<SearchResult> output = new List<SearchResult>();

                    // 1. Book/author metadata search (in-memory, normalized matching)
                    if (searchBooks || searchAuthors)
                    {
                        foreach (var b in _allBooks)
                        {
                            // Matching uses ArabicTextHelper's normalized containment. The author
                            // scope also matches on Category. When a book matches both by name and
                            // by author, it is labelled as a name match.
                            bool nameMatch = searchBooks && b.Name != null && ArabicTextHelper.ContainsNormalized(b.Name, query);
                            bool authorMatch = searchAuthors && ((b.Author != null && ArabicTextHelper.ContainsNormalized(b.Author, query)) ||
                                                                 (b.Category != null && ArabicTextHelper.ContainsNormalized(b.Category, query)));
                            if (nameMatch || authorMatch)
                            {
                                // Metadata matches have no page, so they point at page 1 and use a
                                // name, author and category line as the snippet.
                                output.Add(new SearchResult
                                {
                                    Book = b,
                                    Page = 1,
                                    Snippet = $"{b.Name} — {b.Author} ({b.Category})",
                                    SearchQuery = query,
                                    MatchType = nameMatch ? "کتاب کا نام" : "مصنف / زمرہ"
                                });
                            }
                        }
                    }

                    // 2. ToC title search
                    if (searchToc && Database != null)
                    {
                        // Capped at 300 rows. Skipped when there is no database, even if the scope
                        // is ticked.
                        var tocMatches = Database.SearchBookTocTitles(query, _allBooks, 300);
                        foreach (var r in tocMatches)
                        {
                            r.SearchQuery = query;
                            r.MatchType = "عنوان (فہرست)";
                            output.Add(r);
                        }
                    }

                    // 3. Content search (Lucene, with a direct database fallback),
                    //    over all loaded books.
                    if (searchContent)
                    {
                        List<SearchResult> contentResults = new List<SearchResult>();
                        // Lucene is tried first when its index exists. The direct database scan
                        // runs whenever Lucene returned nothing, whether the index is missing or
                        // simply had no hits. Each source is capped at 500 rows.
                        if (_luceneService.IndexExists())
                        {
                            contentResults = _luceneService.Search(query, _allBooks, 500);
                        }
                        if (contentResults.Count == 0 && Database != null)
                        {
                            contentResults = Database.SearchBookContentsDirect(query, _allBooks, 500);
                        }
                        foreach (var r in contentResults)
                        {
                            r.SearchQuery = query;
                            r.MatchType = "متن";
                            output.Add(r);
                        }
                    }

                    return output;
                });

                // A search started after this one has taken over the list.
                if (searchRun != _searchRun) return;
                // The check above makes sure that only the newest run replaces the results. A null
                // result is treated as an empty list so the filter code can rely on a non-null
                // collection.
                _allContentResults = aggResults ?? new List<SearchResult>();
                PopulateContentFilters();
                ApplyContentFilters();

                // The filter bar is shown only when something was found. With no results, the
                // badge still shows the zero counts from ApplyContentFilters.
                ContentFilterBar.Visibility = _allContentResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                UpdateResultCount("خرابی: " + ex.Message);
            }
        }

        // ── Filters & View Mode ───────────────────────────────────────────────

        private void PopulateContentFilters()
        {
            _isUpdatingFilters = true;
            try
            {
                // The first option has an empty Value, which ApplyContentFilters reads as no
                // filter. Its label carries the total result count.
                var authorOptions = new List<FilterOption>
                {
                    new FilterOption { Display = $"مصنف: تمام ({_allContentResults.Count})", Value = "" }
                };

                // Blank authors are grouped under one fixed label and names are trimmed.
                // ApplyContentFilters builds the same key, so the two must be changed together.
                // Groups are ordered by hit count, largest first, then by name.
                var authorGroups = _allContentResults
                    .GroupBy(r => string.IsNullOrWhiteSpace(r.Book?.Author) ? "نامعلوم مصنف" : r.Book.Author.Trim())
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key);

                authorOptions.AddRange(authorGroups.Select(g => new FilterOption
                {
                    Display = $"{g.Key} ({g.Count()})",
                    Value = g.Key
                }));

                CmbFilterAuthor.ItemsSource = authorOptions;
                CmbFilterAuthor.SelectedIndex = 0;

                var bookOptions = new List<FilterOption>
                {
                    new FilterOption { Display = $"کتاب: تمام ({_allContentResults.Count})", Value = "" }
                };

                // Results without a book name get no option of their own, so they can only be seen
                // under the all-books choice.
                var bookGroups = _allContentResults
                    .GroupBy(r => r.Book?.Name ?? "")
                    .Where(g => !string.IsNullOrEmpty(g.Key))
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key);

                bookOptions.AddRange(bookGroups.Select(g => new FilterOption
                {
                    Display = $"{g.Key} ({g.Count()})",
                    Value = g.Key
                }));

                CmbFilterBook.ItemsSource = bookOptions;
                CmbFilterBook.SelectedIndex = 0;

                // The sort goes back to its first entry, so each new result set starts in source
                // order.
                CmbSortResults.SelectedIndex = 0;
            }
            finally
            {
                _isUpdatingFilters = false;
            }
        }

        /// <summary>
        /// Re-runs the whole pipeline from the unfiltered list each time, so changing one filter
        /// never stacks on an earlier filtered result.
        /// </summary>
        private void ApplyContentFilters()
        {
            if (_allContentResults == null) return;

            string selAuthor = CmbFilterAuthor.SelectedValue as string ?? "";
            string selBook = CmbFilterBook.SelectedValue as string ?? "";

            var selectedSortItem = CmbSortResults.SelectedItem as ComboBoxItem;
            // The sort key comes from the selected item's Tag. When there is no selection or no
            // tag, the results keep their source order.
            string sortType = selectedSortItem?.Tag as string ?? "Relevance";

            IEnumerable<SearchResult> filtered = _allContentResults;

            if (!string.IsNullOrEmpty(selAuthor))
            {
                filtered = filtered.Where(r => (string.IsNullOrWhiteSpace(r.Book?.Author) ? "نامعلوم مصنف" : r.Book.Author.Trim()) == selAuthor);
            }

            if (!string.IsNullOrEmpty(selBook))
            {
                filtered = filtered.Where(r => (r.Book?.Name ?? "") == selBook);
            }

            switch (sortType)
            {
                case "Author":
                    // Ties are broken by book name and then by page, so hits from the same book
                    // stay together in page order.
                    filtered = filtered.OrderBy(r => r.Book?.Author ?? "").ThenBy(r => r.Book?.Name ?? "").ThenBy(r => r.Page);
                    break;
                case "Book":
                    filtered = filtered.OrderBy(r => r.Book?.Name ?? "").ThenBy(r => r.Page);
                    break;
                case "Page":
                    filtered = filtered.OrderBy(r => r.Page).ThenBy(r => r.Book?.Name ?? "");
                    break;
                case "Relevance":
                default:
                    break;
            }

            _currentFilteredResults = filtered.ToList();

            // Results with no book count as Id 0. Blank and missing authors are counted as one
            // author, the empty string, which differs from the filter's fallback label but gives
            // the same count.
            int bookCount = _currentFilteredResults.Select(r => r.Book?.Id ?? 0).Distinct().Count();
            int authorCount = _currentFilteredResults.Select(r => r.Book?.Author?.Trim() ?? "").Distinct().Count();

            // Each view is set to null before the new list is bound, so the list and the grid drop
            // their old items and views first.
            ListContentSearchResults.ItemsSource = null;
            ListContentSearchResults.ItemsSource = _currentFilteredResults;

            GridContentSearchResults.ItemsSource = null;
            GridContentSearchResults.ItemsSource = _currentFilteredResults;

            UpdateResultCount($"کل نتائج: {_currentFilteredResults.Count}  |  کتب: {bookCount}  |  مصنفین: {authorCount}");
        }

        private void ContentFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded check skips selection events raised while the XAML is still being
            // built. The flag check skips events raised by PopulateContentFilters.
            if (!IsLoaded || _isUpdatingFilters) return;
            ApplyContentFilters();
        }

        private void ViewMode_Changed(object sender, RoutedEventArgs e)
        {
            // The radio buttons can raise Checked during InitializeComponent, before the list and
            // grid exist, so that case returns early.
            if (!IsLoaded || ListContentSearchResults == null || GridContentSearchResults == null) return;
            bool gridMode = RbViewTable.IsChecked == true;
            ListContentSearchResults.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            GridContentSearchResults.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Result management ────────────────────────────────────────────────

        private void BtnClearAllResults_Click(object sender, RoutedEventArgs e)
        {
            Reset();
        }

        private void BtnRemoveResult_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _suppressSelectionOpen = true;
        }

        /// <summary>
        /// The event is marked handled so the click does not bubble further. The flag is cleared
        /// here in case no selection change consumed it.
        /// </summary>
        private void BtnRemoveResult_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _suppressSelectionOpen = false;

            if (sender is Button btn && btn.Tag is SearchResult result)
            {
                // The result is removed from the unfiltered list so it stays gone after later
                // filter changes. The option counts in the filter combo boxes are not rebuilt.
                _allContentResults.Remove(result);
                ApplyContentFilters();
            }
        }

        // ── Saved searches ────────────────────────────────────────────────────

        private void BtnSaveResults_Click(object sender, RoutedEventArgs e)
        {
            // Only the currently filtered and sorted results are saved, not everything the search
            // returned.
            if (_currentFilteredResults == null || _currentFilteredResults.Count == 0)
            {
                MessageBox.Show("محفوظ کرنے کے لیے کوئی نتیجہ موجود نہیں ہے۔", "اطلاع", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (Database == null) return;

            string searchQuery = TxtUnifiedSearch.Text.Trim();
            // The default name is the query text, or a date stamp when the box is empty.
            string defaultName = string.IsNullOrEmpty(searchQuery) ? $"تلاش {DateTime.Now:yyyy-MM-dd}" : searchQuery;
            
            var dialog = new Views.InputDialog("ان نتائج کو کس نام سے محفوظ کرنا چاہتے ہیں؟", defaultName)
            {
                Owner = Window.GetWindow(this)
            };
            
            if (dialog.ShowDialog() == true)
            {
                string name = dialog.InputText;
                Database.SaveSearchResults(name, searchQuery, _currentFilteredResults);
                LoadSearchHistory();
                // Switches the sidebar to its second tab so the new saved entry is visible.
                SidebarHistoryTabs.SelectedIndex = 1;
                MessageBox.Show($"نتائج '{name}' کے نام سے مکتبہ میں محفوظ کر لیے گئے۔", "کامیابی", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SavedSearchItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is VelvivioDatabase.SavedSearchItem item)
            {
                if (Database != null)
                {
                    TxtUnifiedSearch.Text = item.Query;
                    // Restores a saved set from the database without searching again and without
                    // adding a history entry. The filters are rebuilt from the restored list.
                    _allContentResults = Database.ParseSavedSearchResults(item, _allBooks);
                    PopulateContentFilters();
                    ApplyContentFilters();

                    ContentFilterBar.Visibility = _allContentResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void BtnDeleteSavedSearch_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is Button btn && btn.Tag is VelvivioDatabase.SavedSearchItem item)
            {
                if (Database != null)
                {
                    // The entry is deleted by its Id, then both sidebar lists reload.
                    Database.DeleteSavedSearch(item.Id);
                    LoadSearchHistory();
                }
            }
        }

        private void HistoryItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is VelvivioDatabase.SearchHistoryItem item)
            {
                TxtUnifiedSearch.Text = item.Query;
                // Runs the stored query with the scope boxes as they are now, not the scope
                // recorded with the entry. Passing saveHistory: false stops the entry from being
                // recorded again.
                ExecuteUnifiedSearch(saveHistory: false);
            }
        }

        private void BtnDeleteHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is Button btn && btn.Tag is VelvivioDatabase.SearchHistoryItem item)
            {
                if (Database != null)
                {
                    Database.DeleteSearchHistoryItem(item.Id);
                    LoadSearchHistory();
                }
            }
        }

        /// <summary>
        /// Clears every history entry in the database. Saved searches are reloaded as well but are
        /// not deleted.
        /// </summary>
        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (Database != null)
            {
                Database.ClearSearchHistory();
                LoadSearchHistory();
            }
        }

        /// <summary>
        /// One row of a filter combo box: Display is the label with its count, and Value is the
        /// author or book key that is matched, with an empty string meaning all.
        /// </summary>
        private class FilterOption
        {
            public string Display { get; set; } = "";
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// When the panel sits in its own window, which is not the main window, that window is
        /// closed. Otherwise the panel is taken to be inside a MaterialDesign DialogHost, and its
        /// close command is executed from this element.
        /// </summary>
        private void CloseHost()
        {
            Window hostWindow = Window.GetWindow(this);
            if (hostWindow != null && hostWindow != Application.Current.MainWindow)
            {
                hostWindow.Close();
                return;
            }

            DialogHost.CloseDialogCommand.Execute(null, this);
        }

        private void BtnCloseSearch_Click(object sender, RoutedEventArgs e)
        {
            CloseHost();
        }

        private void ListContentSearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A mouse-down on a remove button set this flag, so this selection change is consumed.
            // The selection is cleared and the result is not opened.
            if (_suppressSelectionOpen)
            {
                _suppressSelectionOpen = false;
                ListContentSearchResults.SelectedItem = null;
                return;
            }

            if (ListContentSearchResults.SelectedItem is SearchResult res)
            {
                // The host is notified before the panel closes. The selection is then cleared so
                // the same row can be picked again the next time the panel opens.
                OnContentSelected?.Invoke(res.Book, res.Page, res.SearchQuery);
                ListContentSearchResults.SelectedItem = null;
                CloseHost();
            }
        }

        private void GridContentSearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors the list handler so the remove button acts the same way in the grid view.
            if (_suppressSelectionOpen)
            {
                _suppressSelectionOpen = false;
                GridContentSearchResults.SelectedItem = null;
                return;
            }

            if (GridContentSearchResults.SelectedItem is SearchResult res)
            {
                // Same order as in the list view: notify the host, clear the selection, then
                // close.
                OnContentSelected?.Invoke(res.Book, res.Page, res.SearchQuery);
                GridContentSearchResults.SelectedItem = null;
                CloseHost();
            }
        }
    }
}
