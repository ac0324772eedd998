/*
 * Lets the user pick books that are not yet stored locally and download them in one batch while
 * showing progress for each book and for the whole batch. LoadInventory splits the database's
 * books into present and missing, groups the missing ones by category and fills the counters and
 * the category list. RefreshDisplayedList rebuilds the shared observable list from the chosen
 * mode, category or search text. The start handler builds the batch from that list, or from every
 * missing book, and passes it to DownloadBooksBatchAsync with a progress callback that updates the
 * matching rows. When the batch ends, the caller's callback runs and the inventory is reloaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views;

public partial class CloudDownloadWindow : Window
{
    private readonly VelvivioDatabase _database;
    /// <summary>
    /// Optional callback, invoked after every download attempt so the caller can refresh its own
    /// views.
    /// </summary>
    private readonly Action? _onBooksDownloaded;
    private List<Book> _allBooks = new();
    /// <summary>
    /// Missing books across all categories, rebuilt by each LoadInventory call; All mode downloads
    /// from this list.
    /// </summary>
    private List<Book> _missingBooks = new();
    private List<CategoryDownloadItem> _categories = new();
    /// <summary>
    /// Single collection bound once to BooksListView; it is cleared and refilled in place and never
    /// replaced, so the binding stays valid.
    /// </summary>
    private readonly ObservableCollection<SelectableBookItem> _displayedItems = new();

    /// <summary>
    /// Exists only while a batch runs; it is disposed and set to null in the start handler's
    /// finally block, so a later cancel click does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isDownloading;

    // کیٹیگری سے متعلقہ نمائشی ماڈل
    public class CategoryDownloadItem
    {
        public string CategoryName { get; set; } = string.Empty;
        public int TotalCount { get; set; }
        public List<Book> MissingBooks { get; set; } = new();
        /// <summary>
        /// Shows how many books remain to download out of the category's total, for example 3
        /// remaining of 12.
        /// </summary>
        public string DisplayTitle => $"{CategoryName} ({MissingBooks.Count} باقی / کل {TotalCount})";
    }

    /// <summary>
    /// Row model for one book; each setter raises PropertyChanged only when the value actually
    /// changes, so the list redraws just the rows that were touched.
    /// </summary>
    public class SelectableBookItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        public Book Book { get; set; } = null!;
        /// <summary>
        /// Trimming spaces and the dash removes the separator when a part is empty, so an empty
        /// author with category Fiqh gives just Fiqh, and two empty parts give an empty string.
        /// </summary>
        public string Subtitle => (Book.Author + " — " + Book.Category).Trim(' ', '—');

        public bool IsChecked
        {
            get => _isChecked;
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
        }

        // فہرست آئٹم پر صف بندی کے درمیان تیزی سے پہنچنے کے لیے نفیس بصری بیجز
        private string _statusBadge = "آن لائن";
        public string StatusBadge
        {
            get => _statusBadge;
            set { if (_statusBadge != value) { _statusBadge = value; OnPropertyChanged(nameof(StatusBadge)); } }
        }

        private string _statusColor = "#E65100";
        public string StatusColor
        {
            get => _statusColor;
            set { if (_statusColor != value) { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); } }
        }

        private double _downloadPercent;
        public double DownloadPercent
        {
            get => _downloadPercent;
            set
            {
                // Changes of 0.01 or less are dropped to cut down on notifications; PercentText
                // also gets a notification because it is derived from this value.
                if (Math.Abs(_downloadPercent - value) > 0.01)
                {
                    _downloadPercent = value;
                    OnPropertyChanged(nameof(DownloadPercent));
                    OnPropertyChanged(nameof(PercentText));
                }
            }
        }

        /// <summary>
        /// Rounds for display, so 42.6 is shown as 43%.
        /// </summary>
        public string PercentText => $"{(int)Math.Round(DownloadPercent)}%";

        private Visibility _progressVisibility = Visibility.Collapsed;
        public Visibility ProgressVisibility
        {
            get => _progressVisibility;
            set { if (_progressVisibility != value) { _progressVisibility = value; OnPropertyChanged(nameof(ProgressVisibility)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public CloudDownloadWindow(VelvivioDatabase database, string? initialCategory = null, Action? onBooksDownloaded = null)
    {
        InitializeComponent();
        // The theme is applied on Loaded rather than in the constructor, so the visual tree
        // already exists when it is styled.
        Loaded += (s, e) => ThemeService.ApplyTheme(this); // Apply custom theme
        _database = database;
        _onBooksDownloaded = onBooksDownloaded;

        // ListView کے لیے براہ راست منظر نما سورس تفویض کریں تاکہ فوری رینڈرنگ ہو سکے
        BooksListView.ItemsSource = _displayedItems;

        // محفوظ کرنے کا فولڈر دکھائیں
        TxtServerInfo.Text = "محفوظ کرنے کا فولڈر: " + PdfPathHelper.GetTargetPdfFolder(_database);

        // LoadInventory needs _database and the bound list set first, since it reads the one and
        // refreshes the other.
        LoadInventory(initialCategory);
    }

    /// <summary>
    /// Can be called again after a batch to recount. initialCategory reselects a category by name
    /// because the category objects are rebuilt on each call.
    /// </summary>
    private void LoadInventory(string? initialCategory = null)
    {
        _allBooks = _database.GetAllBooksFlat();
        var pdfFolder = PdfPathHelper.GetTargetPdfFolder(_database);
        // One case-insensitive dictionary instance is passed to every availability check in the
        // loop below.
        var pdfFiles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var unicodeIds = _database.GetBookIdsWithUnicode(); // SQLite الفہرست کے ذریعے O(1) تلاش

        _missingBooks = new List<Book>();
        var categoryMap = new Dictionary<string, (int Total, List<Book> Missing)>(StringComparer.OrdinalIgnoreCase);

        foreach (var b in _allBooks)
        {
            // Blank categories go into one shared bucket, and names are trimmed and compared
            // without case, so " Fiqh" and "fiqh" count as one category.
            var cat = string.IsNullOrWhiteSpace(b.Category) ? "متفرق" : b.Category.Trim();
            if (!categoryMap.TryGetValue(cat, out var stats))
            {
                stats = (0, new List<Book>());
            }
            // The tuple is a value type, so this increment changes only the local copy; the
            // write-back at the end of the loop stores it. The Missing list is a reference and is
            // shared without a write-back.
            stats.Total++;

            // A book counts as present if its id has Unicode text or its PDF is found; the PDF
            // check is skipped when the id matches.
            bool exists = unicodeIds.Contains(b.Id) || PdfPathHelper.IsBookPdfAvailableFast(b, pdfFolder, pdfFiles);
            if (!exists)
            {
                _missingBooks.Add(b);
                stats.Missing.Add(b);
            }
            categoryMap[cat] = stats;
        }

        if (_missingBooks.Count == 0)
        {
            // Only disables the button; the start handler's finally block re-enables it, and the
            // reload that follows disables it again when nothing is left.
            BtnStartDownload.IsEnabled = false;
            TxtProgressStatus.Text = "تمام کتب آپ کے مکتبہ میں آف لائن موجود ہیں۔";
        }

        // اعداد و شمار کی پٹیاں اپ ڈیٹ کریں
        int existingCount = _allBooks.Count - _missingBooks.Count;
        TxtTotalCount.Text = $"کل کتب: {_allBooks.Count}";
        TxtLocalCount.Text = $"موجود کتب: {existingCount}";
        TxtMissingCount.Text = $"ڈاؤنلوڈ کے لیے باقی: {_missingBooks.Count}";

        // Only categories with at least one missing book are offered, with the most missing first.
        _categories = categoryMap
            .Where(kv => kv.Value.Missing.Count > 0)
            .OrderByDescending(kv => kv.Value.Missing.Count)
            .Select(kv => new CategoryDownloadItem { CategoryName = kv.Key, TotalCount = kv.Value.Total, MissingBooks = kv.Value.Missing })
            .ToList();

        CmbCategories.ItemsSource = _categories;
        if (!string.IsNullOrWhiteSpace(initialCategory))
        {
            var pre = _categories.FirstOrDefault(c => string.Equals(c.CategoryName, initialCategory.Trim(), StringComparison.OrdinalIgnoreCase));
            if (pre != null) CmbCategories.SelectedItem = pre;
        }
        // Falls back to the first category when no initial category was given or it has nothing
        // left to download.
        if (CmbCategories.SelectedItem == null && _categories.Count > 0)
        {
            CmbCategories.SelectedIndex = 0;
        }

        RefreshDisplayedList();
    }

    #region Selection UI Handlers

    private void DlMode_Changed(object sender, RoutedEventArgs e)
    {
        // Radio button events can fire during InitializeComponent before these panels exist; the
        // guard skips that early call.
        if (CategoryPickerPanel == null || SearchBoxPanel == null) return;
        CategoryPickerPanel.Visibility = RbModeCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SearchBoxPanel.Visibility = RbModeSelected.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RefreshDisplayedList();
    }

    private void CmbCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshDisplayedList();
    }

    private void TxtSearchBooks_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshDisplayedList();
    }

    /// <summary>
    /// Rebuilds the rows from scratch, so checkbox states and status badges are lost on every mode,
    /// category or search change.
    /// </summary>
    private void RefreshDisplayedList()
    {
        if (_displayedItems == null) return;
        _displayedItems.Clear();

        IEnumerable<Book> target;
        bool defaultChecked = true;

        if (RbModeCategory.IsChecked == true)
        {
            if (CmbCategories.SelectedItem is CategoryDownloadItem cat)
                target = cat.MissingBooks;
            else
                target = Enumerable.Empty<Book>();
        }
        else if (RbModeAll.IsChecked == true)
        {
            // Only the first 500 are shown, but All mode still downloads every missing book, as
            // the start handler copies the full list.
            target = _missingBooks.Take(500);
        }
        else
        {
            // In search mode rows start unchecked, so the user must tick books; in the other modes
            // they start checked.
            defaultChecked = false;
            string query = TxtSearchBooks.Text?.Trim() ?? string.Empty;
            // An empty query shows the first 300 missing books. Otherwise a book matches on its
            // name or author using normalized Arabic text, and results are capped at 300.
            target = string.IsNullOrEmpty(query)
                ? _missingBooks.Take(300)
                : _missingBooks.Where(b => (!string.IsNullOrEmpty(b.Name) && ArabicTextHelper.ContainsNormalized(b.Name, query)) ||
                                           (!string.IsNullOrEmpty(b.Author) && ArabicTextHelper.ContainsNormalized(b.Author, query))).Take(300);
        }

        foreach (var b in target)
        {
            _displayedItems.Add(new SelectableBookItem { Book = b, IsChecked = defaultChecked });
        }
    }

    private void BtnSelectAllVisible_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _displayedItems) item.IsChecked = true;
    }

    private void BtnClearSelection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _displayedItems) item.IsChecked = false;
    }

    #endregion

    #region قطار بنیادی ڈاؤنلوڈ نظام

    private async void BtnStartDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_isDownloading) return;

        // نشان زد ڈاؤنلوڈ موڈ کی انتخاب تشخیص
        List<Book> selectedPool;
        // All mode ignores the checkboxes. The other two modes take only the checked rows now
        // displayed.
        if (RbModeAll.IsChecked == true)
        {
            selectedPool = new List<Book>(_missingBooks);
        }
        else if (RbModeCategory.IsChecked == true)
        {
            selectedPool = _displayedItems.Where(i => i.IsChecked).Select(i => i.Book).ToList();
        }
        else
        {
            selectedPool = _displayedItems.Where(i => i.IsChecked).Select(i => i.Book).ToList();
        }

        if (selectedPool.Count == 0)
        {
            MessageBox.Show("ڈاؤنلوڈ کرنے کے لیے کوئی کتاب منتخب نہیں ہے یا تمام کتب پہلے سے موجود ہیں۔", "اطلاع", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _isDownloading = true;

        // بٹنز کو لاک کریں
        BtnStartDownload.IsEnabled = false;
        BtnCancelDownload.IsEnabled = true;
        BtnClose.IsEnabled = false;

        _cts = new CancellationTokenSource();

        // Grouping first keeps ToDictionary from throwing on duplicate ids; the first row wins.
        // Books not displayed in All mode have no entry, so their progress updates only the
        // totals.
        var itemById = _displayedItems
            .GroupBy(x => x.Book.Id)
            .ToDictionary(g => g.Key, g => g.First());

        // Lets the list scroll to each book once rather than on every byte report.
        int lastScrolledBookId = -1;

        // Progress<T> captures the UI synchronization context here, so this handler runs on the UI
        // thread and can touch controls directly.
        var progress = new Progress<BookDownloadProgress>(p =>
        {
            TxtProgressStatus.Text = p.StatusMessage;

            double fracInCurrBook = 0;
            int bytesPct = 0;

            if (p.TotalBytes.HasValue && p.TotalBytes.Value > 0)
            {
                // Clamped so an over-reported byte count never goes past 100%; for example 5 MB of
                // 20 MB gives 0.25 and 25%.
                fracInCurrBook = Math.Clamp((double)p.BytesReceived / p.TotalBytes.Value, 0, 1);
                bytesPct = (int)Math.Round(fracInCurrBook * 100.0);
                double recvMb = p.BytesReceived / (1024.0 * 1024.0);
                double totalMb = p.TotalBytes.Value / (1024.0 * 1024.0);
                TxtFileBytes.Text = $"{bytesPct}%  ({recvMb:0.0} / {totalMb:0.0} MB)";
            }
            else if (p.BytesReceived > 0)
            {
                double recvMb = p.BytesReceived / (1024.0 * 1024.0);
                TxtFileBytes.Text = $"{recvMb:0.0} MB";
            }
            else
            {
                TxtFileBytes.Text = string.Empty;
            }

            if (p.TotalCount > 0)
            {
                // CurrentIndex is treated as the 1-based position of the current book. With 10
                // books at index 3 and half its bytes received, this gives 2.5 and 25%; once the
                // book has a result it counts as 3 and 30%.
                double overallProcessed = p.CurrentBookSucceeded.HasValue
                    ? p.CurrentIndex
                    : (p.CurrentIndex - 1 + fracInCurrBook);
                double overallPct = overallProcessed * 100.0 / p.TotalCount;
                OverallProgressBar.Value = Math.Clamp(overallPct, 0, 100);
            }

            // Remaining is floored at zero in case the index passes the total.
            TxtBatchStats.Text = $"کامیاب: {p.SuccessCount}  |  ناکام: {p.FailedCount}  |  باقی: {Math.Max(0, p.TotalCount - p.CurrentIndex)}";

            // فہرست کی چمک اور فوری بصری تبدیلیاں
            if (p.CurrentBook != null && itemById.TryGetValue(p.CurrentBook.Id, out var currentItem))
            {
                currentItem.ProgressVisibility = Visibility.Visible;
                if (p.CurrentBookSucceeded == true)
                {
                    currentItem.DownloadPercent = 100;
                    currentItem.StatusBadge = "مکمل ✓";
                    currentItem.StatusColor = "#2E7D32";
                }
                else if (p.CurrentBookSucceeded == false)
                {
                    // A failed row keeps the last percentage it reached.
                    currentItem.StatusBadge = "ناکام";
                    currentItem.StatusColor = "#D32F2F";
                }
                else
                {
                    currentItem.DownloadPercent = bytesPct;
                    currentItem.StatusBadge = "ڈاؤنلوڈ جاری...";
                    currentItem.StatusColor = "#1976D2";

                    if (lastScrolledBookId != p.CurrentBook.Id)
                    {
                        lastScrolledBookId = p.CurrentBook.Id;
                        this.BooksListView.ScrollIntoView(currentItem); // کارروائی کے وقت فہرست کو خودار اسکرول کریں
                    }
                }
            }
        });

        BulkDownloadSummary? summary = null;
        try
        {
            // The token lets BtnCancelDownload_Click stop the batch, which then returns a summary
            // with Cancelled set rather than throwing.
            summary = await CloudflareLibraryService.DownloadBooksBatchAsync(selectedPool, _database, progress, _cts.Token);

            if (!summary.Cancelled)
            {
                OverallProgressBar.Value = 100;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("ڈاؤنلوڈ کے دوران خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isDownloading = false;
            BtnStartDownload.IsEnabled = true;
            BtnCancelDownload.IsEnabled = false;
            BtnClose.IsEnabled = true;
            _cts?.Dispose();
            _cts = null;
        }

        // ڈیٹا بیس اور فہرست دوبارہ لوڈ کریں
        _onBooksDownloaded?.Invoke();
        // Reloading recounts the missing books and rebuilds the rows, which clears the per-row
        // badges; the current category is kept by name.
        LoadInventory((CmbCategories.SelectedItem as CategoryDownloadItem)?.CategoryName);

        // قطار مکمل ہونے کے نتائج کی فہرست پیش کریں
        if (summary != null)
        {
            string baseSummary = summary.Cancelled
                ? $"ڈاؤنلوڈ روک دیا گیا۔\nکامیاب: {summary.Downloaded}\nناکام: {summary.Failed}"
                : $"ڈاؤنلوڈ مکمل ہو گیا۔\nکامیاب: {summary.Downloaded}\nناکام: {summary.Failed}";

            TxtProgressStatus.Text = summary.Cancelled ? "ڈاؤنلوڈ روک دیا گیا۔" : "ڈاؤنلوڈ مکمل ہو گیا۔";
            TxtFileBytes.Text = string.Empty;
            TxtBatchStats.Text = baseSummary.Replace("\n", "  |  ");

            if (summary.Errors.Count > 0)
            {
                // Only the first error is shown, to keep the message box short.
                baseSummary += "\n\nپہلی خرابی: " + summary.Errors[0].Book.Name + " — " + summary.Errors[0].Error;
            }
            MessageBox.Show(baseSummary, "نتیجہ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnCancelDownload_Click(object sender, RoutedEventArgs e)
    {
        // Only asks the batch to stop; the buttons are reset in the start handler's finally block
        // once the batch returns.
        _cts?.Cancel();
        BtnCancelDownload.IsEnabled = false;
        TxtProgressStatus.Text = "ڈاؤنلوڈ روکا جا رہا ہے...";
    }

    private void BtnExportManifest_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "کتابوں کی JSON فہرست محفوظ کریں",
            Filter = "JSON File (*.json)|*.json",
            FileName = "books_manifest.json"
        };

        if (dialog.ShowDialog() == true)
        {
            // Writes a JSON list of book data to the chosen path and returns how many books it
            // wrote, which is shown to the user. Nothing happens if the dialog is cancelled.
            int count = CloudflareLibraryService.ExportUploadManifestJson(_database, dialog.FileName);
            MessageBox.Show($"{count} کتابوں کی معلومات کامیابی سے محفوظ ہو گئیں:\n{dialog.FileName}",
                "مکمل", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    #endregion

    #region متفرق وظائف

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled during a batch; this guard also ignores any click that
        // still gets through.
        if (_isDownloading) return;
        Close();
    }

    #endregion
}
