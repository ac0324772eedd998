/*
 * Manages the user's shelf of saved books, shown as cards filtered by status tab, category and
 * search text. LoadShelfData fetches every shelf item from the database, refreshes the tab counts
 * and the category list, then ApplyFilter rebuilds the visible list in memory from the cached
 * items. Status changes reload everything from the database, while note edits and removals patch
 * the cached list and only refilter. Opening a book hands it and a start page to the OnOpenBook
 * callback and closes the window. The number of card columns follows the window width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObsaRex.Models;
using ObsaRex.Database;

namespace ObsaRex.Views
{
    /// <summary>
    /// FavoritesWindow Interaction Logic (الماری اور پڑھنے کی فہرست مینیجر)
    /// </summary>
    public partial class FavoritesWindow : Window
    {
        private readonly VelvivioDatabase _database;
        /// <summary>
        /// Unfiltered cache of the shelf; every filter pass starts from it.
        /// </summary>
        private List<BookShelfItem> _allShelfItems = new();
        /// <summary>
        /// Holds "All", "Favorite", or a status string compared with BookShelfItem.Status.
        /// </summary>
        private string _selectedStatus = "All";
        private bool _isLoaded = false;

        public int CardColumns
        {
            get { return (int)GetValue(CardColumnsProperty); }
            set { SetValue(CardColumnsProperty, value); }
        }

        /// <summary>
        /// Defaults to 3 columns until UpdateCardColumns runs on Loaded.
        /// </summary>
        public static readonly DependencyProperty CardColumnsProperty =
            DependencyProperty.Register("CardColumns", typeof(int), typeof(FavoritesWindow), new PropertyMetadata(3));
        /// <summary>
        /// Receives the book and the page to open it at.
        /// </summary>
        public Action<Book, int>? OnOpenBook { get; set; }

        public FavoritesWindow(VelvivioDatabase database)
        {
            InitializeComponent();
            Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            // Set only after InitializeComponent, so Checked, TextChanged or SelectionChanged
            // events raised while the XAML is built hit ApplyFilter's guard and return early.
            _isLoaded = true;
            _database = database;
            
            // Runs after the theme handler, in subscription order, and first sizes the columns,
            // then loads the data.
            this.Loaded += (s, e) => {
                UpdateCardColumns();
                LoadShelfData();
            };
            
            this.SizeChanged += (s, e) => {
                UpdateCardColumns();
            };
        }

        private void UpdateCardColumns()
        {
            // Reserves 56 pixels of the width, with a content width of at least 300, and gives
            // each card 320. For example, width 1000 gives 944 / 320 = 2.95, so 2 columns. Width
            // 200 gives 300 / 320 = 0.93, so 0, raised to 1.
            double contentWidth = Math.Max(300, this.ActualWidth - 56);
            CardColumns = Math.Max(1, (int)(contentWidth / 320.0));
        }

        public void LoadShelfData()
        {
            try
            {
                // A failure at any step shows the error and leaves the remaining steps undone.
                _allShelfItems = _database.GetShelfItems();
                UpdateTabCounters();
                PopulateCategories();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("ڈیٹا لوڈ کرنے میں خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateTabCounters()
        {
            // Counts come from the database, not from _allShelfItems, so the labels follow the
            // stored data.
            var counts = _database.GetShelfCounts();
            TabAll.Content = $"تمام محفوظ کتب ({counts.AllCount})";
            TabFavorites.Content = $"❤️ پسندیدہ کتب ({counts.FavoriteCount})";
            TabReading.Content = $"📖 زیرِ مطالعہ ({counts.ReadingCount})";
            TabPlanToRead.Content = $"📌 پڑھنی ہے ({counts.PlanToReadCount})";
            TabCompleted.Content = $"✅ پڑھ لی ہے ({counts.CompletedCount})";
        }

        private void PopulateCategories()
        {
            // The selection is saved before ItemsSource is replaced, so the chosen category
            // survives a reload if it still exists.
            var currentSel = CmbCategory.SelectedItem as string;
            var categories = _database.GetShelfCategories();
            
            // The all-categories entry is recognised in ApplyFilter by this exact text, so the two
            // strings must stay identical.
            categories.Insert(0, "تمام فنون / کیٹیگریز");
            CmbCategory.ItemsSource = categories;
            
            if (!string.IsNullOrEmpty(currentSel) && categories.Contains(currentSel))
            {
                CmbCategory.SelectedItem = currentSel;
            }
            else
            {
                CmbCategory.SelectedIndex = 0;
            }
        }

        private void ApplyFilter()
        {
            // The named controls can still be null when handlers fire during InitializeComponent.
            if (!_isLoaded || TxtSearch == null || CmbCategory == null || ShelfBooksCardsControl == null || TxtCount == null || EmptyStatePanel == null)
                return;

            string query = TxtSearch.Text?.Trim() ?? "";
            string selectedCategory = CmbCategory.SelectedItem as string ?? "";
            // An empty selection and the all-categories entry both mean no category filter.
            bool isAllCategories = string.IsNullOrEmpty(selectedCategory) || selectedCategory == "تمام فنون / کیٹیگریز";

            IEnumerable<BookShelfItem> filtered = _allShelfItems;

            // Filter by Tab Status
            if (_selectedStatus != "All")
            {
                // Favorite is a separate flag, so a favourite book also shows under its
                // reading-status tab.
                if (_selectedStatus == "Favorite")
                    filtered = filtered.Where(x => x.IsFavorite);
                else
                    filtered = filtered.Where(x => x.Status == _selectedStatus);
            }

            // Filter by Category
            if (!isAllCategories)
            {
                // Category names match without regard to case.
                filtered = filtered.Where(x => string.Equals(x.Category, selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // Filter by Search
            if (!string.IsNullOrEmpty(query))
            {
                // A book matches when the query is a case-insensitive substring of its name,
                // author or notes. Null fields never match.
                filtered = filtered.Where(x => 
                    (x.BookName != null && x.BookName.Contains(query, StringComparison.OrdinalIgnoreCase)) || 
                    (x.AuthorName != null && x.AuthorName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (x.Notes != null && x.Notes.Contains(query, StringComparison.OrdinalIgnoreCase)));
            }

            // The query is materialised once, so the binding and the count use the same items.
            var resultList = filtered.ToList();
            
            // Force refresh ItemsControl
            ShelfBooksCardsControl.ItemsSource = null;
            ShelfBooksCardsControl.ItemsSource = resultList;
            TxtCount.Text = $"{resultList.Count} کتابیں";

            // Empty state visibility
            EmptyStatePanel.Visibility = resultList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ShelfBooksCardsControl.Visibility = resultList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ==========================================
        // UI EVENT HANDLERS
        // ==========================================

        private void TabFilter_Checked(object sender, RoutedEventArgs e)
        {
            // If no tab is checked, the previous status stays in effect.
            if (TabAll.IsChecked == true) _selectedStatus = "All";
            else if (TabFavorites.IsChecked == true) _selectedStatus = "Favorite";
            else if (TabReading.IsChecked == true) _selectedStatus = "Reading";
            else if (TabPlanToRead.IsChecked == true) _selectedStatus = "PlanToRead";
            else if (TabCompleted.IsChecked == true) _selectedStatus = "Completed";
            
            ApplyFilter();
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadShelfData();
        }

        private void BtnOpenBook_Click(object sender, RoutedEventArgs e)
        {
            // Each card's button carries its BookShelfItem in Tag.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is BookShelfItem item)
            {
                Book book = item.ToBook();
                // A stored page of 0 or less opens the book at page 1.
                int targetPage = item.LastPage > 0 ? item.LastPage : 1;
                
                OnOpenBook?.Invoke(book, targetPage);
                this.Close();
            }
        }

        private void BtnChangeStatus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is BookShelfItem item)
            {
                // A new right-to-left menu is built on every click and anchored to the button that
                // opened it.
                var menu = new System.Windows.Controls.ContextMenu { FlowDirection = System.Windows.FlowDirection.RightToLeft };
                
                var menuFav = new System.Windows.Controls.MenuItem { Header = "❤️ پسندیدہ میں رکھیں" };
                menuFav.Click += (s, args) => {
                    // The favourite option passes the item's current status together with true.
                    // The local change is soon replaced, because LoadShelfData re-reads the items,
                    // counts and categories.
                    _database.SetBookShelfStatus(item.BookId, item.Status, true);
                    item.IsFavorite = true;
                    LoadShelfData();
                };

                var menuReading = new System.Windows.Controls.MenuItem { Header = "📖 زیرِ مطالعہ (پڑھ رہا ہوں)" };
                menuReading.Click += (s, args) => {
                    _database.SetBookShelfStatus(item.BookId, "Reading");
                    item.Status = "Reading";
                    LoadShelfData();
                };

                var menuPlanToRead = new System.Windows.Controls.MenuItem { Header = "📌 پڑھنی ہے (ارادہ مطالعہ)" };
                menuPlanToRead.Click += (s, args) => {
                    _database.SetBookShelfStatus(item.BookId, "PlanToRead");
                    item.Status = "PlanToRead";
                    LoadShelfData();
                };

                var menuCompleted = new System.Windows.Controls.MenuItem { Header = "✅ پڑھ لی ہے (مکمل)" };
                menuCompleted.Click += (s, args) => {
                    _database.SetBookShelfStatus(item.BookId, "Completed");
                    item.Status = "Completed";
                    LoadShelfData();
                };

                menu.Items.Add(menuFav);
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(menuReading);
                menu.Items.Add(menuPlanToRead);
                menu.Items.Add(menuCompleted);

                menu.PlacementTarget = btn;
                menu.IsOpen = true;
            }
        }

        private void BtnEditNote_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is BookShelfItem item)
            {
                // Prefilled with the existing note, or an empty string when there is none.
                var dialog = new InputDialog("کتاب '" + item.BookName + "' کے لیے ذاتی نوٹ / تبصرہ لکھیں:", item.Notes ?? "")
                {
                    Owner = this
                };
                
                if (dialog.ShowDialog() == true)
                {
                    string newNote = dialog.InputText;
                    // Notes do not affect the tab counts, so only the cached item is patched and
                    // the list refiltered.
                    _database.UpdateShelfNote(item.BookId, newNote);
                    item.Notes = newNote;
                    ApplyFilter();
                }
            }
        }

        private void BtnRemoveFromShelf_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is BookShelfItem item)
            {
                if (System.Windows.MessageBox.Show($"کیا آپ واقعی '{item.BookName}' کو الماری سے خارج کرنا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _database.RemoveFromShelf(item.BookId);
                    // The item is dropped from the cache by BookId instead of reloading, while the
                    // counters are re-read from the database.
                    _allShelfItems.RemoveAll(x => x.BookId == item.BookId);
                    UpdateTabCounters();
                    ApplyFilter();
                }
            }
        }
    }
}
