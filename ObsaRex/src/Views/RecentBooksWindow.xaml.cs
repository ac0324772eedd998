/*
 * Shows up to 50 recently opened books from the database as cards, filtered in memory by a search
 * box, and passes the chosen book to the caller through OnOpenBook. The list is read once into
 * _allRecentBooks on Loaded and on refresh. ApplyFilter builds the visible list from that cache,
 * so removing one book or clearing them all changes both the database and the cache and then runs
 * the filter again. The card column count is a dependency property that is recomputed from the
 * window width on load and on every resize.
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
    public partial class RecentBooksWindow : Window
    {
        private readonly VelvivioDatabase _database;
        /// <summary>
        /// Called with the book and the page to open, which is at least 1, just before the window
        /// closes; if nothing is attached, the window still closes.
        /// </summary>
        public Action<Book, int>? OnOpenBook { get; set; }

        /// <summary>
        /// Defaults to 3 columns until UpdateCardColumns first runs on Loaded.
        /// </summary>
        public static readonly DependencyProperty CardColumnsProperty =
            DependencyProperty.Register("CardColumns", typeof(int), typeof(RecentBooksWindow), new PropertyMetadata(3));

        public int CardColumns
        {
            get { return (int)GetValue(CardColumnsProperty); }
            set { SetValue(CardColumnsProperty, value); }
        }

        /// <summary>
        /// Cache of the last database read; searching filters this list instead of querying the
        /// database on every keystroke.
        /// </summary>
        private List<RecentBook> _allRecentBooks = new List<RecentBook>();

        public RecentBooksWindow(VelvivioDatabase database)
        {
            InitializeComponent();
            this.Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            _database = database;
            
            // Loading waits for Loaded so that ActualWidth is real when the columns are computed;
            // this handler runs after the theme handler added above.
            this.Loaded += (s, e) => 
            {
                UpdateCardColumns();
                LoadRecentBooks();
            };

            this.SizeChanged += (s, e) => UpdateCardColumns();
        }

        private void UpdateCardColumns()
        {
            // Subtracts 56 for the window's margins, with a floor of 300. At width 1000: 944 / 310
            // gives 3 columns. Any width under 356 gives 300 / 310 = 0, which is raised to 1.
            double width = Math.Max(300, this.ActualWidth - 56);
            CardColumns = Math.Max(1, (int)(width / 310));
        }

        public void LoadRecentBooks()
        {
            try
            {
                // If this throws, the cache keeps its previous contents and the error is shown
                // instead.
                _allRecentBooks = _database.GetRecentBooks(50);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"کتابیں لوڈ کرنے میں خرابی: {ex.Message}", "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFilter()
        {
            // Named elements can still be null if this runs while InitializeComponent is
            // connecting them, for example from an early TextChanged.
            if (TxtSearch == null || RecentBooksCardsControl == null || TxtCount == null || EmptyStatePanel == null) return;

            string query = TxtSearch.Text?.Trim() ?? "";
            List<RecentBook> filtered;
            
            if (!string.IsNullOrEmpty(query))
            {
                // A book matches if its name, author or category contains the query, ignoring
                // case; null or empty fields are skipped. For example, "ali" matches the author
                // "Ali Khan".
                filtered = _allRecentBooks
                    .Where(b => (!string.IsNullOrEmpty(b.BookName) && b.BookName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrEmpty(b.AuthorName) && b.AuthorName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrEmpty(b.Category) && b.Category.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }
            else
            {
                // A copy, so the ItemsSource never shares the cache list that the remove and clear
                // handlers change in place.
                filtered = _allRecentBooks.ToList();
            }

            RecentBooksCardsControl.ItemsSource = null;
            RecentBooksCardsControl.ItemsSource = filtered;
            TxtCount.Text = $"{filtered.Count} کتابیں";

            // The empty-state panel and the card list are toggled together, so exactly one of them
            // is visible.
            EmptyStatePanel.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentBooksCardsControl.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadRecentBooks();
        }

        private void BtnOpenBook_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is RecentBook rb)
            {
                Book book = rb.ToBook();
                // A LastPage of 0 or less opens page 1.
                int pageToOpen = rb.LastPage > 0 ? rb.LastPage : 1;
                
                OnOpenBook?.Invoke(book, pageToOpen);
                this.Close();
            }
        }

        private void BtnRemoveRecent_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is RecentBook rb)
            {
                // Deletes from the database first, then drops every cached entry with the same
                // BookId, so the list matches without reloading.
                _database.RemoveRecentBook(rb.BookId);
                _allRecentBooks.RemoveAll(x => x.BookId == rb.BookId);
                ApplyFilter();
            }
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            // With nothing cached, no confirmation is shown.
            if (_allRecentBooks.Count == 0) return;

            if (MessageBox.Show("کیا آپ واقعی تمام حالیہ کتب کا تاریخچہ صاف کرنا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Runs only after the user answers Yes.
                _database.ClearRecentBooks();
                _allRecentBooks.Clear();
                ApplyFilter();
            }
        }
    }
}
