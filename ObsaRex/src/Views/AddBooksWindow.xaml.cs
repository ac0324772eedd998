/*
 * Imports books into the library. The user picks a folder path through a chain of editable combo
 * boxes and selects PDFs and/or a Word or text file, and saving creates any missing folders and
 * one book record per PDF. Each combo lists the children of the folder named in the combo above
 * it. Changing a level drops the deeper levels and adds one more level only when the named folder
 * exists and has subfolders. With a single PDF or none, the Word file is aligned in
 * WordPdfCompareWindow. The page map, contents list, start page and any PDF attached there are
 * kept in fields and written with the book. Several PDFs hide the Word section and can be grouped
 * as volumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObsaRex.Database;
using ObsaRex.Models;

namespace ObsaRex.Views
{
    public partial class AddBooksWindow : Window
    {
        /// <summary>
        /// Replaced, not extended, by each file dialog. Its count selects between Word-only mode
        /// (0), the single-book mode that can carry Word alignment (1), and multi-volume mode (more
        /// than 1).
        /// </summary>
        private List<string> _selectedFiles = new List<string>();
        private string? _selectedWordFile = null;
        /// <summary>
        /// Null means no comparison has been accepted yet, and BtnSave_Click reopens the comparison
        /// in that case before saving.
        /// </summary>
        private Dictionary<int, string>? _alignedWordPages = null;
        private List<(string Title, int PdfPage, int Level)>? _alignedTocItems = null;
        private VelvivioDatabase _database;
        /// <summary>
        /// The PDF picked inside the comparison window when none was selected here. It is passed to
        /// later comparisons and becomes Book.Path in Word-only mode.
        /// </summary>
        private string? _attachedPdfFromPreview = null;
        /// <summary>
        /// The PDF page that the aligned pages start from, which is passed to SaveBookPagesBulk. It
        /// goes back to 1 whenever the Word file changes or is cleared.
        /// </summary>
        private int _startPdfPage = 1;
        /// <summary>
        /// Index equals folder depth, and the list is kept in step with the combos in FoldersPanel.
        /// </summary>
        private List<ComboBox> _dynamicComboBoxes = new List<ComboBox>();
        /// <summary>
        /// Last trimmed text that HandleLevelChanged acted on for each combo, so repeated events
        /// with unchanged text do nothing.
        /// </summary>
        private Dictionary<ComboBox, string> _handledLevelTexts = new Dictionary<ComboBox, string>();

        public AddBooksWindow(VelvivioDatabase database, List<string>? initialHierarchy = null)
        {
            InitializeComponent();
            Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            _database = database;
            // The first level lists folders whose ParentId is null, prefilled with the first
            // preset name if there is one.
            AddLevelComboBox(null, initialHierarchy != null && initialHierarchy.Count > 0 ? initialHierarchy[0] : "");

            if (initialHierarchy != null && initialHierarchy.Count > 1)
            {
                // For a preset path [A, B, C], the loop adds B's combo under A's id and then C's
                // under B's id. A name that is not found yields a null id, so the next combo lists
                // top-level folders.
                int? currentParentId = _database.GetFolderIdByName(initialHierarchy[0], null);
                for (int i = 1; i < initialHierarchy.Count; i++)
                {
                    AddLevelComboBox(currentParentId, initialHierarchy[i]);
                    currentParentId = _database.GetFolderIdByParentId(initialHierarchy[i], currentParentId);
                }
            }
        }

        private void AddLevelComboBox(int? parentId, string initialText)
        {
            // Any failure here, such as a database error or a missing style resource, is swallowed
            // and that level is simply not added.
            try
            {
                var folders = _database.GetLibraryFolders()
                                       .Where(f => f.ParentId == parentId)
                                       .OrderBy(f => f.SortOrder)
                                       .Select(f => f.Name)
                                       .ToList();

                var combo = new ComboBox
                {
                    IsEditable = true,
                    Width = 250,
                    Margin = new Thickness(0, 0, 16, 16),
                    ItemsSource = folders,
                    Text = initialText,
                    Tag = parentId // Store parentId directly in combo's Tag
                };

                string hintText = parentId == null ? "مرکزی زمرہ / قسم" : "ضمنی فولڈر / ذیلی قسم";
                MaterialDesignThemes.Wpf.HintAssist.SetHint(combo, hintText);
                combo.Style = (Style)FindResource("MaterialDesignFloatingHintComboBox");

                combo.SelectionChanged += DynamicComboBox_SelectionChanged;
                // Using LostFocus for editable ComboBox text
                combo.LostFocus += DynamicComboBox_LostFocus;

                FoldersPanel.Children.Add(combo);
                _dynamicComboBoxes.Add(combo);
                // Recording the starting text as already handled keeps a preset chain intact when
                // focus leaves an unchanged combo.
                _handledLevelTexts[combo] = initialText.Trim();
            }
            catch { }
        }

        private void DynamicComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // The call is deferred to ContextIdle so that the combo's Text shows the newly
                // selected item by the time HandleLevelChanged reads it.
                Dispatcher.BeginInvoke(new Action(() => HandleLevelChanged(combo)), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void DynamicComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // Typed text raises no SelectionChanged, so leaving the combo is what commits it.
                HandleLevelChanged(combo);
            }
        }

        private void HandleLevelChanged(ComboBox changedComboBox)
        {
            // A combo already removed from the chain, for example by a deferred call arriving
            // late, returns -1 and is ignored.
            int index = _dynamicComboBoxes.IndexOf(changedComboBox);
            if (index == -1) return;

            string selectedText = changedComboBox.Text.Trim();
            // Focus leaving a combo whose text has not changed keeps the levels below it.
            if (_handledLevelTexts.TryGetValue(changedComboBox, out string? handledText) && handledText == selectedText) return;
            _handledLevelTexts[changedComboBox] = selectedText;

            // Remove subsequent ComboBoxes
            while (_dynamicComboBoxes.Count > index + 1)
            {
                // Removing from the end keeps the earlier indexes, including the changed combo's,
                // valid.
                var nextCombo = _dynamicComboBoxes[_dynamicComboBoxes.Count - 1];
                FoldersPanel.Children.Remove(nextCombo);
                _dynamicComboBoxes.RemoveAt(_dynamicComboBoxes.Count - 1);
            }

            // A cleared level leaves the chain ending at that combo.
            if (!string.IsNullOrEmpty(selectedText))
            {
                // Calculate the parent ID for the NEXT level
                int? currentParentId = null;
                // Resolves each name from the top down under the previous id, for example A gives
                // 3 and B under 3 gives 7, so the new level lists the children of 7. A typed name
                // not yet in the database stops here, because folders are created only on save.
                for (int i = 0; i <= index; i++)
                {
                    string name = _dynamicComboBoxes[i].Text.Trim();
                    int? pId = _database.GetFolderIdByParentId(name, currentParentId);
                    
                    if (pId == null)
                    {
                        // Folder doesn't exist yet, we can't add sub-folders to it yet
                        return;
                    }
                    currentParentId = pId;
                }

                var subFolders = _database.GetLibraryFolders().Where(f => f.ParentId == currentParentId).ToList();
                // A further level appears only when there are subfolders to list.
                if (subFolders.Count > 0)
                {
                    AddLevelComboBox(currentParentId, "");
                }
            }
        }

        private void BtnSelectFiles_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                Title = "پی ڈی ایف کتابیں منتخب کریں",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _selectedFiles = openFileDialog.FileNames.ToList();
                ListFiles.ItemsSource = _selectedFiles.Select(f => Path.GetFileName(f)).ToList();

                TxtFilesCount.Text = $"'{_selectedFiles.Count}' کتابیں منتخب کی گئیں";

                // With several PDFs, grouping is offered and switched on. The Word section is
                // hidden, and the Word file stays selected but is not used when saving.
                if (_selectedFiles.Count > 1)
                {
                    ChkGroupVolumes.Visibility = Visibility.Visible;
                    ChkGroupVolumes.IsChecked = true;
                    // Disable standalone Word importing when multiple volumes are selected
                    WordSectionBorder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ChkGroupVolumes.Visibility = Visibility.Collapsed;
                    ChkGroupVolumes.IsChecked = false;
                    WordSectionBorder.Visibility = Visibility.Visible;

                    if (_selectedFiles.Count == 1)
                    {
                        // A single PDF overwrites the book name with its file name.
                        TxtMainBookName.Text = Path.GetFileNameWithoutExtension(_selectedFiles[0]);
                    }
                }

                UpdateWordButtonsState();
            }
        }

        private void UpdateWordButtonsState()
        {
            bool hasWord = !string.IsNullOrEmpty(_selectedWordFile);
            // Zero PDFs counts as single, so a Word file can be compared before any PDF is chosen.
            bool hasSinglePdf = _selectedFiles.Count <= 1;

            BtnCompareWordPdf.IsEnabled = hasSinglePdf && hasWord;
            BtnClearWord.Visibility = hasWord ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnSelectWord_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Word Documents (*.docx;*.doc)|*.docx;*.doc|Text Files (*.txt)|*.txt|All files (*.*)|*.*",
                Title = "ورڈ (یونیکوڈ) فائل منتخب کریں",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _selectedWordFile = openFileDialog.FileName;
                // A new Word file discards the alignment, the attached PDF and the start page from
                // any earlier comparison.
                _alignedWordPages = null; // clear old alignment if word file changes
                _alignedTocItems = null;
                _attachedPdfFromPreview = null;
                _startPdfPage = 1;

                // The Word file only names the book when no PDF is selected and no name has been
                // typed.
                if (_selectedFiles.Count == 0 && string.IsNullOrWhiteSpace(TxtMainBookName.Text))
                {
                    TxtMainBookName.Text = Path.GetFileNameWithoutExtension(_selectedWordFile);
                }

                TxtWordStatus.Text = "منتخب فائل: " + Path.GetFileName(_selectedWordFile) + " (ابھی صفحات کی ترتیب سیٹ نہیں کی گئی)";
                UpdateWordButtonsState();

                // Automatically prompt split-screen comparison window if a single PDF is selected or none is selected yet!
                if (_selectedFiles.Count <= 1)
                {
                    // If the user cancels here, the alignment stays null and saving asks again.
                    OpenWordPdfComparison();
                }
            }
        }

        private void BtnCompareWordPdf_Click(object sender, RoutedEventArgs e)
        {
            OpenWordPdfComparison();
        }

        private void BtnClearWord_Click(object sender, RoutedEventArgs e)
        {
            _selectedWordFile = null;
            _alignedWordPages = null;
            _alignedTocItems = null;
            _startPdfPage = 1;
            TxtWordStatus.Text = "کوئی ورڈ فائل منتخب نہیں کی گئی";
            UpdateWordButtonsState();
        }

        private bool OpenWordPdfComparison()
        {
            // Returns false without showing a window when there are several PDFs or no Word file.
            // BtnSave_Click treats false as a reason to stop saving.
            if (_selectedFiles.Count > 1 || string.IsNullOrEmpty(_selectedWordFile))
            {
                return false;
            }

            // With no PDF selected, the PDF attached in an earlier comparison is passed, and it
            // may be null.
            string? pdfPath = _selectedFiles.Count == 1 ? _selectedFiles[0] : _attachedPdfFromPreview;

            var compareWin = new WordPdfCompareWindow(pdfPath, _selectedWordFile, 1, 1)
            {
                Owner = this
            };

            if (compareWin.ShowDialog() == true)
            {
                // Alignment results are read only when the comparison window returns true.
                _alignedWordPages = compareWin.BuildAlignedPages();
                _alignedTocItems = compareWin.BuildAlignedTocItems();
                _startPdfPage = compareWin.SelectedPdfStartPage;

                // An empty AttachedPdfPath keeps any PDF attached earlier.
                if (!string.IsNullOrEmpty(compareWin.AttachedPdfPath))
                {
                    _attachedPdfFromPreview = compareWin.AttachedPdfPath;
                }

                string tocStatus = _alignedTocItems.Count > 0 ? $"  |  فہرست: {_alignedTocItems.Count} عنوانات" : "";
                // When neither a selected nor an attached PDF exists, the status reports
                // Unicode-only mode. Otherwise it shows the paired Word and PDF start pages.
                string pageStatus = string.IsNullOrEmpty(pdfPath) && string.IsNullOrEmpty(_attachedPdfFromPreview) 
                                    ? "صرف یونیکوڈ موڈ" 
                                    : $"مطابقت: ورڈ صفحہ {compareWin.SelectedWordStartPage} ←→ پی ڈی ایف صفحہ {compareWin.SelectedPdfStartPage}";

                TxtWordStatus.Text = $"منتخب فائل: {Path.GetFileName(_selectedWordFile)}  |  {pageStatus} (کل {_alignedWordPages.Count} صفحات تیار){tocStatus}";
                return true;
            }
            return false; // user canceled, keep prompt next time
        }

        private void ChkGroupVolumes_Changed(object sender, RoutedEventArgs e)
        {
            if (ChkGroupVolumes.IsChecked == true)
            {
                MaterialDesignThemes.Wpf.HintAssist.SetHint(TxtMainBookName, "کتاب کا نام");
            }
            else
            {
                MaterialDesignThemes.Wpf.HintAssist.SetHint(TxtMainBookName, "کتاب کا نام (یہ نام کتاب کے فولڈر کا نام بنے گا)");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Word-only mode means there are no PDFs but a Word file is set.
            bool isWordOnlyMode = _selectedFiles.Count == 0 && !string.IsNullOrEmpty(_selectedWordFile);

            if (_selectedFiles.Count == 0 && !isWordOnlyMode)
            {
                MessageBox.Show("براہ کرم پی ڈی ایف کتاب یا کم از کم ورڈ (یونیکوڈ) فائل منتخب کریں!", "غلطی", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int? currentParentId = null;
            string primaryCategory = "";
            string primaryParent = "";

            try
            {
                // Each non-empty level is fetched or created under the previous one, so
                // currentParentId ends at the deepest folder, and blank levels are skipped. For
                // A/B/C this gives Category A, Parent C and FolderId of C. For A alone, Parent is
                // empty.
                foreach (var combo in _dynamicComboBoxes)
                {
                    string name = combo.Text.Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    // Get or Create sub folder
                    currentParentId = _database.GetOrCreateFolder(name, currentParentId);

                    if (primaryCategory == "")
                        primaryCategory = name;
                    else
                        primaryParent = name;
                }

                // Reached when every level is blank, so the loop created no folders.
                if (string.IsNullOrEmpty(primaryCategory))
                {
                    MessageBox.Show("کم از کم ایک مین قسم درج کرنا ضروری ہے۔", "قسم نامکمل", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string author = TxtAuthor.Text.Trim();
                string publisher = TxtPublisher.Text.Trim();
                string customName = TxtMainBookName.Text.Trim();

                if (isWordOnlyMode)
                {
                    // An unaligned Word file forces the comparison, and cancelling it returns
                    // before any book is added.
                    if (_alignedWordPages == null && !OpenWordPdfComparison()) return;

                    string bookName = !string.IsNullOrEmpty(customName) ? customName : Path.GetFileNameWithoutExtension(_selectedWordFile);
                    // Appends the Unicode marker unless the name already contains it.
                    if (!bookName.Contains("یونیکوڈ"))
                    {
                        bookName += " (یونیکوڈ)";
                    }

                    // Path is the attached PDF if there is one, otherwise the literal
                    // "UNICODE_ONLY".
                    var book = new Book
                    {
                        Category = primaryCategory,
                        Parent = primaryParent,
                        FolderId = currentParentId,
                        Author = author,
                        Publisher = publisher,
                        Path = !string.IsNullOrEmpty(_attachedPdfFromPreview) ? _attachedPdfFromPreview : "UNICODE_ONLY",
                        Name = bookName
                    };

                    int bookId = _database.AddBook(book);

                    // Contents entries are saved only together with a non-empty page map.
                    if (_alignedWordPages != null && _alignedWordPages.Count > 0)
                    {
                        _database.SaveBookPagesBulk(bookId, _alignedWordPages, _startPdfPage);

                        // Save aligned TOC items to book_toc
                        if (_alignedTocItems != null && _alignedTocItems.Count > 0)
                        {
                            _database.SaveBookTocHierarchy(bookId, _alignedTocItems, true);
                        }
                    }

                    DialogResult = true;
                    Close();
                    return;
                }

                // Each PDF becomes its own Book sharing the folder, author and publisher.
                foreach (string filePath in _selectedFiles)
                {
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                    
                    var book = new Book
                    {
                        Category = primaryCategory,
                        Parent = primaryParent,
                        FolderId = currentParentId,
                        Author = author,
                        Publisher = publisher,
                        Path = filePath
                    };

                    // Handle logic when multiple files are imported
                    if (ChkGroupVolumes.IsChecked == true && _selectedFiles.Count > 1)
                    {
                        // Group Volumes: Split into a child folder named 'customName' (or primary parent)
                        book.Parent = string.IsNullOrEmpty(primaryParent) 
                            ? (string.IsNullOrEmpty(customName) ? "مجلدات" : customName) 
                            : primaryParent;
                        // With grouping, Parent is the last named level, or else the typed name,
                        // or else a fixed default label, and each volume keeps its file name. For
                        // example, with only level A, name "X" and files v1 and v2, the result is
                        // Parent "X" and names v1 and v2.
                        book.Name = fileNameWithoutExt; // e.g. Vol-1, Part 2
                    }
                    else
                    {
                        // Without grouping, the typed name applies only when exactly one file is
                        // selected, so ungrouped multiple files keep their file names.
                        book.Parent = primaryParent;
                        // Naming rule: if only 1 book is selected and custom name is typed, use that name
                        book.Name = _selectedFiles.Count == 1 && !string.IsNullOrEmpty(customName) ? customName : fileNameWithoutExt;
                    }

                    // This is inside the loop but only for a single PDF, so it runs at most once.
                    // A cancelled comparison returns before AddBook.
                    if (_selectedFiles.Count == 1 && !string.IsNullOrEmpty(_selectedWordFile))
                    {
                        if (_alignedWordPages == null)
                        {
                            if (!OpenWordPdfComparison()) return; // prompt compare on save if not aligned
                        }
                    }

                    int newBookId = _database.AddBook(book);

                    // Save bulk pages for single files
                    if (_selectedFiles.Count == 1 && _alignedWordPages != null && _alignedWordPages.Count > 0)
                    {
                        // Word pages and contents are attached only when one PDF is imported.
                        _database.SaveBookPagesBulk(newBookId, _alignedWordPages, _startPdfPage);

                        // Save aligned TOC items to book_toc
                        if (_alignedTocItems != null && _alignedTocItems.Count > 0)
                        {
                            _database.SaveBookTocHierarchy(newBookId, _alignedTocItems, true);
                        }
                    }
                }

                // The window closes with true only after every book has been added.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A database error from any step is shown and the window stays open. Folders and
                // books added before the failure are not removed here.
                MessageBox.Show("ایرر: " + ex.Message, "ایرر", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
