/*
 * Lets the user line up the pages of a Word text, read from a .docx file or passed in as page
 * strings with headings, against the pages of a PDF, and edit the Word side before import. Word
 * pages are stored as text with [[..]] markers for headings, bold and centring. The preview shows
 * them stripped, and typed edits are mapped back so the markers survive. The heading, bold,
 * centre, split, merge, insert and delete actions rewrite the stored pages, shift WordHeadings to
 * match, and first push a snapshot onto the undo stack. The two current page numbers form the
 * alignment: UpdateSummary describes it, and after the dialog closes the caller reads
 * BuildAlignedPages and BuildAlignedTocItems, which map Word pages and headings onto PDF page
 * numbers from those starting points.
 */
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ObsaRex.Services;
using MaterialDesignThemes.Wpf;

namespace ObsaRex.Views
{
    public partial class WordPdfCompareWindow : Window
    {
        /// <summary>
        /// Not readonly because attaching a PDF replaces it; an empty string means no PDF.
        /// </summary>
        private string _pdfPath;
        private readonly string _wordPath;
        /// <summary>
        /// True when the window was built from pages already in memory; Loaded then does not read
        /// _wordPath.
        /// </summary>
        private readonly bool _isExistingDataMode;
        
        /// <summary>
        /// Open only while a PDF is shown; LoadPdfDocumentIfAvailable and the Closed handler
        /// dispose it.
        /// </summary>
        private PdfDocument? _pdfDoc;
        /// <summary>
        /// Zero means no PDF is loaded; the summary, page building and table-of-contents methods
        /// check this count rather than _pdfDoc.
        /// </summary>
        private int _totalPdfPages = 0;
        /// <summary>
        /// 1-based PDF page paired with _currentWordPage; together they are the alignment start the
        /// caller reads.
        /// </summary>
        private int _currentPdfPage = 1;
        /// <summary>
        /// 1-based page number; Word-side methods use _currentWordPage - 1 as the list index.
        /// </summary>
        private int _currentWordPage = 1;
        /// <summary>
        /// True only while RenderWordPage assigns the preview text.
        /// </summary>
        private bool _isUpdatingPreview = false;

        /// <summary>
        /// Each entry holds a copy of the page list, cloned headings and the page shown, taken
        /// before an edit; undo pops one entry.
        /// </summary>
        private readonly Stack<(List<string> Pages, List<WordHeading> Headings, int CurrentPage)> _undoStack = new();

        /// <summary>
        /// Each string is one Word page with its [[..]] markers; Loaded and the in-memory
        /// constructor make sure it has at least one entry, so page operations can index it.
        /// </summary>
        public List<string> WordPages { get; private set; } = new();
        /// <summary>
        /// Each heading's WordPage is a 1-based page in WordPages; page insert, delete, split and
        /// merge shift these values in place.
        /// </summary>
        public List<WordHeading> WordHeadings { get; private set; } = new();

        // Expose attached pdf path for caller to retrieve if they attached a new PDF in the window
        public string? AttachedPdfPath { get; private set; }

        /// <summary>
        /// Read by the caller after the dialog closes as the PDF page on which Word page
        /// SelectedWordStartPage lands.
        /// </summary>
        public int SelectedPdfStartPage => _currentPdfPage;

        public int SelectedWordStartPage => _currentWordPage;

        public bool IncludeFrontMatter => ChkIncludeFrontMatter.IsChecked == true;

        public bool AutoImportToc => ChkAutoImportToc.IsChecked == true;

        /// <summary>
        /// Counts as on when the checkbox is missing or its state is null; only an explicit untick
        /// turns it off.
        /// </summary>
        public bool PreserveHeadingHighlights => ChkHighlightHeadings == null || ChkHighlightHeadings.IsChecked != false;

        public int TotalPdfPages => _totalPdfPages;

        // Constructor for a physical .docx import
        public WordPdfCompareWindow(string pdfPath, string wordPath, int initialPdfPage = 1, int initialWordPage = 1)
        {
            // The Word file is not read here; Loaded extracts it, and a failure there shows an
            // error and closes the window.
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);
            // A null path becomes empty, which LoadPdfDocumentIfAvailable treats as no PDF.
            _pdfPath = pdfPath ?? "";
            _wordPath = wordPath;
            _isExistingDataMode = false;
            // Start pages below 1 are raised to 1; pages past the end are reset to 1 once the
            // counts are known in Loaded.
            _currentPdfPage = Math.Max(1, initialPdfPage);
            _currentWordPage = Math.Max(1, initialWordPage);
            // Registered after the theme handler, so the theme is applied before the pages load.
            Loaded += WordPdfCompareWindow_Loaded;
            Closed += WordPdfCompareWindow_Closed;
        }

        // Constructor for already fetched/imported in-memory Word pages and headings
        public WordPdfCompareWindow(string pdfPath, List<string> existingPages, List<WordHeading> existingHeadings, int initialPdfPage = 1)
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);
            _pdfPath = pdfPath ?? "";
            _wordPath = "";
            _isExistingDataMode = true;
            
            // A null or empty list becomes one empty page; the list is copied, so page edits don't
            // reach the caller's list.
            WordPages = existingPages != null && existingPages.Count > 0 ? new List<string>(existingPages) : new List<string> { "" };
            // The headings are copied field by field: page edits shift WordPage in place, and a
            // cancel must leave the caller's objects as they were.
            WordHeadings = existingHeadings != null ? existingHeadings.ConvertAll(h => new WordHeading { Title = h.Title, Level = h.Level, WordPage = h.WordPage }) : new List<WordHeading>();
            
            _currentPdfPage = Math.Max(1, initialPdfPage);
            _currentWordPage = Math.Max(1, initialPdfPage); // Always link by absolute position
            Loaded += WordPdfCompareWindow_Loaded;
            Closed += WordPdfCompareWindow_Closed;
        }

        /// <summary>
        /// For a .docx import, this is where pages and headings are extracted. It then ensures
        /// there is one page, loads the PDF if there is one, and draws both sides and the summary.
        /// Any exception, including a PDF that fails to open, reports the message, sets
        /// DialogResult to false and closes.
        /// </summary>
        private void WordPdfCompareWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyThemeToPreviewPopup();

                if (!_isExistingDataMode)
                {
                    var (pages, headings) = WordDocumentService.ExtractPagesAndHeadings(_wordPath);
                    WordPages = pages;
                    WordHeadings = headings;
                }

                if (WordPages.Count == 0)
                {
                    WordPages.Add("");
                }

                UpdateTocCheckBoxUI();
                LoadPdfDocumentIfAvailable();

                // A start page past the last page goes back to 1 rather than to the last page; for
                // example, start 8 with 5 pages shows page 1.
                if (_currentWordPage > WordPages.Count) _currentWordPage = 1;

                TxtWordTotal.Text = $"/ {WordPages.Count}";
                RenderWordPage();
                RenderPdfPage();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("فائل لوڈ کرنے میں خرابی: " + ex.Message, "غلطی", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Colours the floating selection toolbar from the current theme palette; a null Effect and
        /// zero elevation drop the shadows on the border and buttons. Any error leaves the default
        /// look.
        /// </summary>
        private void ApplyThemeToPreviewPopup()
        {
            try
            {
                var palette = ThemeService.GetPalette();
                if (PreviewSelectionPopupBorder != null)
                {
                    PreviewSelectionPopupBorder.Background = ThemeService.HexBrush(palette.HeaderStart);
                    PreviewSelectionPopupBorder.BorderBrush = ThemeService.HexBrush(palette.HeaderBorder);
                    PreviewSelectionPopupBorder.Effect = null;
                }
                if (PreviewSelectionPopupPanel != null)
                {
                    foreach (UIElement child in PreviewSelectionPopupPanel.Children)
                    {
                        if (child is Button btn)
                        {
                            btn.Background = ThemeService.HexBrush(palette.HeaderIconBg);
                            btn.Foreground = ThemeService.HexBrush(palette.HeaderText);
                            btn.BorderBrush = ThemeService.HexBrush(palette.HeaderBorder);
                            btn.Effect = null;
                            ElevationAssist.SetElevation(btn, Elevation.Dp0);
                        }
                    }
                }
            }
            catch { }
        }

        private void UpdateTocCheckBoxUI()
        {
            // This runs on every page render. The checkbox is enabled whenever at least one
            // heading exists, and checked when it becomes enabled, so a later untick is kept. With
            // no heading it is disabled and unchecked.
            if (WordHeadings.Count > 0)
            {
                ChkAutoImportToc.Content = $"ورڈ / عنوانات سے خودکار فہرست بنائیں ({WordHeadings.Count} عنوانات)";
                if (!ChkAutoImportToc.IsEnabled) ChkAutoImportToc.IsChecked = true;
                ChkAutoImportToc.IsEnabled = true;
            }
            else
            {
                ChkAutoImportToc.Content = "ابھی کوئی عنوان شامل نہیں (اوپر سے عنوان بنائیں)";
                ChkAutoImportToc.IsChecked = false;
                ChkAutoImportToc.IsEnabled = false;
            }
        }

        /// <summary>
        /// Disposes the previous document and zeroes the count before loading, so a failed load
        /// leaves no PDF open. PdfDocument.Load can throw; both callers catch it. When the current
        /// PDF page exceeds the new count, it goes back to 1.
        /// </summary>
        private void LoadPdfDocumentIfAvailable()
        {
            _pdfDoc?.Dispose();
            _pdfDoc = null;
            _totalPdfPages = 0;

            if (!string.IsNullOrWhiteSpace(_pdfPath) && File.Exists(_pdfPath))
            {
                _pdfDoc = PdfDocument.Load(_pdfPath);
                _totalPdfPages = _pdfDoc.PageCount;
                
                if (_currentPdfPage > _totalPdfPages) _currentPdfPage = 1;
                
                TxtPdfTotal.Text = $"/ {_totalPdfPages}";
                PdfScrollViewer.Visibility = Visibility.Visible;
                NoPdfPlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Without a usable file, the page box shows 0 and the placeholder replaces the
                // image.
                TxtPdfPage.Text = "0";
                TxtPdfTotal.Text = "/ 0";
                ImgPdfPreview.Source = null;
                PdfScrollViewer.Visibility = Visibility.Collapsed;
                NoPdfPlaceholder.Visibility = Visibility.Visible;
            }
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                BtnMaximize.Content = "🗖 بڑا کریں";
            }
            else
            {
                WindowState = WindowState.Maximized;
                BtnMaximize.Content = "🗗 نارمل";
            }
        }

        /// <summary>
        /// Lets the user choose another PDF. The page resets to 1, and AttachedPdfPath is set only
        /// after the load succeeds, so the caller sees a path only for a file that opened.
        /// </summary>
        private void BtnAttachPdf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "منسلک کرنے کے لیے پی ڈی ایف فائل منتخب کریں",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true && File.Exists(dlg.FileName))
            {
                string previousPdfPath = _pdfPath;
                _pdfPath = dlg.FileName;
                _currentPdfPage = 1;
                try
                {
                    LoadPdfDocumentIfAvailable();
                    AttachedPdfPath = dlg.FileName;
                }
                catch (Exception ex)
                {
                    // A file that won't open is not attached, and the earlier PDF, if any, is
                    // shown again.
                    MessageBox.Show("فائل لوڈ کرنے میں خرابی: " + ex.Message, "غلطی", MessageBoxButton.OK, MessageBoxImage.Error);
                    _pdfPath = previousPdfPath;
                    LoadPdfDocumentIfAvailable();
                }
                // Runs in both outcomes; with no PDF left, RenderPdfPage returns early and the
                // summary switches to its Word-only text.
                RenderPdfPage();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Releases the PDF; errors while disposing are ignored.
        /// </summary>
        private void WordPdfCompareWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                _pdfDoc?.Dispose();
                _pdfDoc = null;
            }
            catch { }
        }

        // ---------------- WORD PREVIEW HANDLERS ----------------

        private void RenderWordPage()
        {
            // Clamps the page into range, shows it without markers, scrolls to the top, then
            // refreshes the heading strip and the summary.
            if (WordPages.Count == 0) return;
            _currentWordPage = Math.Clamp(_currentWordPage, 1, WordPages.Count);

            // Setting Text raises TextChanged; with the flag set, the handler returns early
            // instead of writing the stripped text back over the marked-up page.
            _isUpdatingPreview = true;
            TxtWordPage.Text = _currentWordPage.ToString();
            TxtWordPreview.Text = WordDocumentService.StripFormattingMarkers(WordPages[_currentWordPage - 1]);
            _isUpdatingPreview = false;
            
            TxtWordPreview.ScrollToHome();

            RefreshCurrentPageHeadingsStrip();
            UpdateSummary();
        }

        /// <summary>
        /// Shows the current page's headings in the strip and hides the strip when there are none.
        /// FindAll returns a new list holding the same heading objects, so the strip's remove
        /// buttons can take them out of WordHeadings by reference.
        /// </summary>
        private void RefreshCurrentPageHeadingsStrip()
        {
            if (HeadingsStripBorder == null || PageHeadingsControl == null) return;
            
            var pageHeadings = WordHeadings.FindAll(h => h.WordPage == _currentWordPage);
            PageHeadingsControl.ItemsSource = pageHeadings;
            
            HeadingsStripBorder.Visibility = pageHeadings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Because of this call, the TOC checkbox is refreshed after every render and every
            // heading edit.
            UpdateTocCheckBoxUI();
        }

        /// <summary>
        /// Returns the selection if there is one, otherwise the line holding the caret, as
        /// positions in the preview text, which has no markers. Example: text "ab\ncd" with the
        /// caret at 4 gives start 3 and text "cd". A trailing '\r' is dropped from both the text
        /// and the returned length.
        /// </summary>
        private (int start, int length, string text) GetSelectedOrCurrentLineRange()
        {
            string fullText = TxtWordPreview.Text ?? "";
            if (TxtWordPreview.SelectionLength > 0)
            {
                return (TxtWordPreview.SelectionStart, TxtWordPreview.SelectionLength, TxtWordPreview.SelectedText);
            }

            int caret = Math.Clamp(TxtWordPreview.CaretIndex, 0, fullText.Length);
            // LastIndexOf from caret - 1 finds the newline that ends the previous line; when there
            // is none, -1 + 1 makes the start 0.
            int lineStart = caret > 0 ? fullText.LastIndexOf('\n', caret - 1) + 1 : 0;
            // IndexOf from the caret finds the end of this line; if the caret sits on a newline,
            // the line ends there.
            int lineEndIdx = fullText.IndexOf('\n', caret);
            if (lineEndIdx < 0) lineEndIdx = fullText.Length;
            int lineLength = Math.Max(0, lineEndIdx - lineStart);
            string currentLine = fullText.Substring(lineStart, lineLength).TrimEnd('\r');
            return (lineStart, currentLine.Length, currentLine);
        }

        /// <summary>
        /// Turns the selected text or caret line into a heading of the given level on the current
        /// page, both in the page text and in WordHeadings. The title is matched with markers
        /// stripped and surrounding spaces trimmed.
        /// </summary>
        private void MarkHeadingLevel(int level)
        {
            if (WordPages.Count == 0) return;

            var (start, length, rawSelection) = GetSelectedOrCurrentLineRange();
            string cleanTitle = WordDocumentService.StripFormattingMarkers(rawSelection).Trim();

            if (string.IsNullOrWhiteSpace(cleanTitle))
            {
                MessageBox.Show("براہ کرم عنوان بنانے کے لیے کوئی سطر یا متن منتخب کریں۔", "عنوان منتخب کریں", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The snapshot is taken only after the empty-title check, so a rejected request leaves
            // no undo step.
            PushUndoSnapshot();

            string pageText = WordPages[_currentWordPage - 1] ?? "";
            string openTag = $"[[H{level}]]";
            string closeTag = $"[[/H{level}]]";

            // Every existing H1 to H3 wrapping of exactly this title is unwrapped first, so
            // re-marking changes the level instead of nesting markers.
            string updatedPageText = pageText
                .Replace("[[H1]]" + cleanTitle + "[[/H1]]", cleanTitle)
                .Replace("[[H2]]" + cleanTitle + "[[/H2]]", cleanTitle)
                .Replace("[[H3]]" + cleanTitle + "[[/H3]]", cleanTitle);

            // Only the first ordinal occurrence on the page is wrapped. When the title isn't found
            // in the stored text, for example because markers sit inside the selected span, the
            // heading is added as a new first line instead.
            int idx = updatedPageText.IndexOf(cleanTitle, StringComparison.Ordinal);
            if (idx >= 0)
            {
                WordPages[_currentWordPage - 1] = updatedPageText.Substring(0, idx) + openTag + cleanTitle + closeTag + updatedPageText.Substring(idx + cleanTitle.Length);
            }
            else
            {
                WordPages[_currentWordPage - 1] = openTag + cleanTitle + closeTag + "\n" + updatedPageText;
            }

            // A heading with the same title on this page, compared case-insensitively after
            // trimming, is replaced, so marking twice keeps one entry.
            WordHeadings.RemoveAll(h => h.WordPage == _currentWordPage && string.Equals(h.Title.Trim(), cleanTitle, StringComparison.OrdinalIgnoreCase));
            WordHeadings.Add(new WordHeading
            {
                Title = cleanTitle,
                Level = level,
                WordPage = _currentWordPage
            });

            // Puts headings in page order; the TOC methods emit them in list order.
            WordHeadings.Sort((a, b) => a.WordPage.CompareTo(b.WordPage));
            RefreshCurrentPageHeadingsStrip();
        }

        private void BtnMarkH1_Click(object sender, RoutedEventArgs e)
        {
            MarkHeadingLevel(1);
        }

        private void BtnMarkH2_Click(object sender, RoutedEventArgs e)
        {
            MarkHeadingLevel(2);
        }

        /// <summary>
        /// Shows the formatting popup only when the selection has visible text; closing before
        /// opening makes an already open popup open again.
        /// </summary>
        private void ShowPreviewSelectionPopupIfNeeded()
        {
            if (PreviewSelectionPopup == null) return;

            if (TxtWordPreview.SelectionLength > 0 && !string.IsNullOrWhiteSpace(TxtWordPreview.SelectedText))
            {
                PreviewSelectionPopup.IsOpen = false;
                PreviewSelectionPopup.IsOpen = true;
            }
            else
            {
                PreviewSelectionPopup.IsOpen = false;
            }
        }

        private void TxtWordPreview_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Queued at Input priority so the check runs after the mouse-up has been handled and
            // reads the selection as the text box leaves it.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(ShowPreviewSelectionPopupIfNeeded));
        }

        private void TxtWordPreview_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only key releases while Shift is held are checked, since Shift is held when a
            // selection is extended from the keyboard.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift)
            {
                ShowPreviewSelectionPopupIfNeeded();
            }
        }

        /// <summary>
        /// Each popup button closes the popup first, then runs the same action as its toolbar
        /// counterpart.
        /// </summary>
        private void BtnPopupMarkH1_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            MarkHeadingLevel(1);
        }

        private void BtnPopupMarkH2_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            MarkHeadingLevel(2);
        }

        private void BtnPopupMarkBold_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            BtnMarkBold_Click(sender, e);
        }

        private void BtnPopupCenter_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            BtnCenterLine_Click(sender, e);
        }

        private void BtnPopupSplit_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            BtnWordSplitPage_Click(sender, e);
        }

        /// <summary>
        /// Removes heading, bold and centre wrappers around exactly the trimmed selection
        /// everywhere on the page, and drops this page's headings with that title.
        /// </summary>
        private void BtnPopupClearFormat_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelectionPopup.IsOpen = false;
            if (WordPages.Count == 0 || TxtWordPreview.SelectionLength <= 0) return;
            string sel = TxtWordPreview.SelectedText.Trim();
            if (string.IsNullOrEmpty(sel)) return;

            PushUndoSnapshot();
            string updated = WordPages[_currentWordPage - 1] ?? "";
            updated = updated
                .Replace("[[H1]]" + sel + "[[/H1]]", sel)
                .Replace("[[H2]]" + sel + "[[/H2]]", sel)
                .Replace("[[H3]]" + sel + "[[/H3]]", sel)
                .Replace("[[B]]" + sel + "[[/B]]", sel)
                .Replace("[[C]]" + sel + "[[/C]]", sel);

            WordPages[_currentWordPage - 1] = updated;
            WordHeadings.RemoveAll(h => h.WordPage == _currentWordPage && string.Equals(h.Title.Trim(), sel, StringComparison.OrdinalIgnoreCase));
            RefreshCurrentPageHeadingsStrip();
        }

        /// <summary>
        /// The button's Tag carries the heading object from the strip; its markers are unwrapped on
        /// the current page, which is the page the strip shows.
        /// </summary>
        private void BtnRemovePageHeading_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is WordHeading heading)
            {
                PushUndoSnapshot();
                string pageText = WordPages[_currentWordPage - 1] ?? "";
                WordPages[_currentWordPage - 1] = pageText
                    .Replace("[[H1]]" + heading.Title + "[[/H1]]", heading.Title)
                    .Replace("[[H2]]" + heading.Title + "[[/H2]]", heading.Title)
                    .Replace("[[H3]]" + heading.Title + "[[/H3]]", heading.Title);
                // Removal is by reference, which works because the strip lists the objects of
                // WordHeadings itself.
                WordHeadings.Remove(heading);
                RefreshCurrentPageHeadingsStrip();
            }
        }

        /// <summary>
        /// Wraps the first ordinal occurrence of the trimmed selection on the current page in bold
        /// markers. When the text isn't found, the page stays the same, though an undo step has
        /// already been pushed.
        /// </summary>
        private void BtnMarkBold_Click(object sender, RoutedEventArgs e)
        {
            if (WordPages.Count == 0 || TxtWordPreview.SelectionLength <= 0)
            {
                MessageBox.Show("بولڈ کرنے کے لیے متن منتخب کریں۔", "متن منتخب کریں", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string sel = TxtWordPreview.SelectedText.Trim();
            if (string.IsNullOrEmpty(sel)) return;

            PushUndoSnapshot();
            string pageText = WordPages[_currentWordPage - 1] ?? "";
            int idx = pageText.IndexOf(sel, StringComparison.Ordinal);
            if (idx >= 0)
            {
                WordPages[_currentWordPage - 1] = pageText.Substring(0, idx) + "[[B]]" + sel + "[[/B]]" + pageText.Substring(idx + sel.Length);
            }
        }

        /// <summary>
        /// Wraps the trimmed selection or caret line in centre markers at its first ordinal
        /// occurrence on the page; the markers live only in the stored page, not in the preview.
        /// </summary>
        private void BtnCenterLine_Click(object sender, RoutedEventArgs e)
        {
            if (WordPages.Count == 0) return;
            var (_, _, rawSelection) = GetSelectedOrCurrentLineRange();
            string cleanTitle = rawSelection.Trim();
            if (string.IsNullOrEmpty(cleanTitle)) return;

            PushUndoSnapshot();
            string pageText = WordPages[_currentWordPage - 1] ?? "";
            int idx = pageText.IndexOf(cleanTitle, StringComparison.Ordinal);
            if (idx >= 0)
            {
                WordPages[_currentWordPage - 1] = pageText.Substring(0, idx) + "[[C]]" + cleanTitle + "[[/C]]" + pageText.Substring(idx + cleanTitle.Length);
            }
        }

        /// <summary>
        /// Writes edits typed into the preview back into the stored page; no undo snapshot is taken
        /// for them.
        /// </summary>
        private void TxtWordPreview_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingPreview || WordPages.Count == 0) return;
            int idx = _currentWordPage - 1;
            if (idx >= 0 && idx < WordPages.Count)
            {
                // The box shows the page without its [[..]] markers, so only the changed span is
                // written back into the stored page, and the markers inside that span are kept.
                string stored = WordPages[idx] ?? "", shown = WordDocumentService.StripFormattingMarkers(stored), text = TxtWordPreview.Text ?? "";
                // head counts equal leading characters and tail counts equal trailing ones, with
                // tail limited so the two don't overlap; the differing middle is the edit.
                // Example: stored "ab[[B]]cd[[/B]]ef" shows as "abcdef"; typing X after "ab" gives
                // head 2 and tail 4, start and end 2, so the page becomes "abX[[B]]cd[[/B]]ef".
                int head = 0, tail = 0;
                while (head < shown.Length && head < text.Length && shown[head] == text[head]) head++;
                while (tail < shown.Length - head && tail < text.Length - head && shown[shown.Length - 1 - tail] == text[text.Length - 1 - tail]) tail++;
                int start = StoredIndex(stored, head), end = Math.Max(start, StoredIndex(stored, shown.Length - tail));
                // When text is deleted, the markers in the removed stored span survive. Deleting
                // "cd" in the example above gives head 2, tail 2, start 2 and end 15, which keeps
                // "[[B]][[/B]]" so the page reads "ab[[B]][[/B]]ef".
                string keptMarkers = string.Concat(FormattingMarker.Matches(stored.Substring(start, end - start)).Select(m => m.Value));
                WordPages[idx] = stored.Substring(0, start) + text.Substring(head, text.Length - head - tail) + keptMarkers + stored.Substring(end);
            }
        }

        /// <summary>
        /// Matches markers such as [[H1]], [[/B]] or [[C]]: double brackets, an optional slash,
        /// then capitals or digits.
        /// </summary>
        private static readonly Regex FormattingMarker = new Regex(@"\[\[/?[A-Z0-9]+\]\]");

        /// <summary>
        /// Maps a position in the preview, which shows the page without its markers, to one in the
        /// stored page. Closing markers there that show no text stay before it, and the others
        /// after it.
        /// </summary>
        private static int StoredIndex(string stored, int shownIndex)
        {
            // shown counts the preview characters passed so far, and last is the stored index just
            // after the previous marker. With "ab[[B]]cd[[/B]]ef" and markers that show no text,
            // shown index 1 maps to 1, index 2 maps to 2 (before [[B]]), and index 4 maps to 15
            // (after [[/B]]).
            int shown = 0, last = 0;
            foreach (Match marker in FormattingMarker.Matches(stored))
            {
                shown += marker.Index - last;
                int markerShown = WordDocumentService.StripFormattingMarkers(marker.Value).Length;
                if (shown > shownIndex || (shown == shownIndex && (markerShown > 0 || !marker.Value.StartsWith("[[/")))) return marker.Index - (shown - shownIndex);
                shown += markerShown;
                last = marker.Index + marker.Length;
                if (shown > shownIndex) return last;
            }
            // Past the last marker the rest is plain text, so the remaining offset is added to
            // that marker's end and capped at the page length.
            return Math.Min(stored.Length, last + shownIndex - shown);
        }

        /// <summary>
        /// Strings are immutable, so copying the list is enough for the pages; headings are cloned
        /// because page operations change WordPage in place.
        /// </summary>
        private void PushUndoSnapshot()
        {
            var pages = new List<string>(WordPages);
            var headings = WordHeadings.ConvertAll(h => new WordHeading { Title = h.Title, Level = h.Level, WordPage = h.WordPage });
            _undoStack.Push((pages, headings, _currentWordPage));
            if (BtnWordUndo != null) BtnWordUndo.IsEnabled = _undoStack.Count > 0;
        }

        /// <summary>
        /// Restores the most recent snapshot whole, replacing both lists, then clamps the saved
        /// page into range and re-renders.
        /// </summary>
        private void BtnWordUndo_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0) return;

            var lastState = _undoStack.Pop();
            WordPages = lastState.Pages;
            WordHeadings = lastState.Headings;
            _currentWordPage = Math.Clamp(lastState.CurrentPage, 1, Math.Max(1, WordPages.Count));

            if (BtnWordUndo != null) BtnWordUndo.IsEnabled = _undoStack.Count > 0;

            TxtWordTotal.Text = $"/ {WordPages.Count}";
            RenderWordPage();
        }

        /// <summary>
        /// Inserts a blank page before the current one, and the blank becomes the shown page;
        /// headings on the current page and later move down one. Example: on page 3 of 5, the new
        /// blank is page 3 and old pages 3 to 5 become 4 to 6.
        /// </summary>
        private void BtnWordInsertPage_Click(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();

            if (WordPages.Count == 0)
            {
                WordPages.Add("");
                _currentWordPage = 1;
            }
            else
            {
                int insertIdx = Math.Clamp(_currentWordPage - 1, 0, WordPages.Count);
                WordPages.Insert(insertIdx, "");

                // Shift headings on page >= current page down by 1
                foreach (var h in WordHeadings)
                {
                    if (h.WordPage >= _currentWordPage)
                    {
                        h.WordPage++;
                    }
                }
            }

            TxtWordTotal.Text = $"/ {WordPages.Count}";
            RenderWordPage();
        }

        /// <summary>
        /// Deletes the current page. At least one page is always kept, and a page with any visible
        /// text needs confirmation. Headings on the removed page are dropped and later ones move
        /// up.
        /// </summary>
        private void BtnWordDeletePage_Click(object sender, RoutedEventArgs e)
        {
            if (WordPages.Count <= 1)
            {
                MessageBox.Show("کم از کم ایک صفحہ باقی رہنا ضروری ہے۔", "اطلاع", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string currentText = WordPages[_currentWordPage - 1] ?? "";
            if (!string.IsNullOrWhiteSpace(currentText))
            {
                var confirm = MessageBox.Show($"کیا آپ ورڈ کا صفحہ نمبر {_currentWordPage} حذف کرنا چاہتے ہیں؟\nاس کے بعد والے تمام صفحات ایک درجہ پیچھے آ جائیں گے۔", "صفحہ حذف کریں", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }

            PushUndoSnapshot();

            int removedPage = _currentWordPage;
            WordPages.RemoveAt(removedPage - 1);

            // Shift headings
            WordHeadings.RemoveAll(h => h.WordPage == removedPage);
            foreach (var h in WordHeadings)
            {
                if (h.WordPage > removedPage)
                {
                    h.WordPage--;
                }
            }

            // Deleting the last page leaves the current number one past the end; the clamp moves
            // to the new last page, so page 4 of 4 becomes page 3 of 3.
            _currentWordPage = Math.Clamp(_currentWordPage, 1, WordPages.Count);
            TxtWordTotal.Text = $"/ {WordPages.Count}";
            RenderWordPage();
        }

        /// <summary>
        /// Cuts the current page in two at the caret, with the second half inserted as the next
        /// page. The caret must lie strictly inside the preview text, so neither half is cut from
        /// an empty end.
        /// </summary>
        private void BtnWordSplitPage_Click(object sender, RoutedEventArgs e)
        {
            if (WordPages.Count == 0) return;

            string currentFullText = TxtWordPreview.Text ?? "";
            int caret = TxtWordPreview.CaretIndex;

            if (caret <= 0 || caret >= currentFullText.Length)
            {
                MessageBox.Show("براہ کرم متن کے اندر اس جگہ کلک کریں جہاں سے صفحہ دو حصوں میں تقسیم کرنا ہے۔", "کرسر منتخب کریں", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PushUndoSnapshot();

            // The stored page is cut at the caret's place in it, so its markers are kept.
            string storedText = WordPages[_currentWordPage - 1] ?? "";
            // The caret is a preview position; StoredIndex turns it into a stored one. Line breaks
            // at the cut are trimmed from both halves.
            int cut = StoredIndex(storedText, caret);
            string firstPart = storedText.Substring(0, cut).TrimEnd('\r', '\n');
            string secondPart = storedText.Substring(cut).TrimStart('\r', '\n');

            WordPages[_currentWordPage - 1] = firstPart;
            WordPages.Insert(_currentWordPage, secondPart);

            // Shift headings
            foreach (var h in WordHeadings)
            {
                // Only headings after the split page move; the split page's headings stay on its
                // first half, wherever their text ended up.
                if (h.WordPage > _currentWordPage)
                {
                    h.WordPage++;
                }
            }

            TxtWordTotal.Text = $"/ {WordPages.Count}";
            RenderWordPage();
        }

        /// <summary>
        /// Appends the next page to the current one with a blank line between, unless either side
        /// is empty, then removes the next page. Its headings move to the current page and later
        /// ones move up. Example: on page 2 of 5, headings of page 3 move to 2, and those of pages
        /// 4 and 5 move to 3 and 4.
        /// </summary>
        private void BtnWordMergeNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentWordPage >= WordPages.Count)
            {
                MessageBox.Show("اس کے بعد کوئی اگلا صفحہ موجود نہیں ہے۔", "اطلاع", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PushUndoSnapshot();

            int nextIdx = _currentWordPage; // 0-based index of next page

            string page1Text = (WordPages[_currentWordPage - 1] ?? "").TrimEnd('\r', '\n');
            string page2Text = (WordPages[nextIdx] ?? "").TrimStart('\r', '\n');

            WordPages[_currentWordPage - 1] = string.IsNullOrEmpty(page1Text) ? page2Text : (string.IsNullOrEmpty(page2Text) ? page1Text : page1Text + "\n\n" + page2Text);
            WordPages.RemoveAt(nextIdx);

            // Shift headings
            int mergedIdx = nextIdx + 1;
            foreach (var h in WordHeadings)
            {
                if (h.WordPage == mergedIdx)
                {
                    h.WordPage = _currentWordPage;
                }
                else if (h.WordPage > mergedIdx)
                {
                    h.WordPage--;
                }
            }

            TxtWordTotal.Text = $"/ {WordPages.Count}";
            RenderWordPage();
        }

        private void BtnWordZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 2; growth stops once the size reaches 34 or more, and shrinking stops at 13
            // or less.
            if (TxtWordPreview.FontSize < 34) TxtWordPreview.FontSize += 2;
        }

        private void BtnWordZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (TxtWordPreview.FontSize > 13) TxtWordPreview.FontSize -= 2;
        }

        private void TxtWordSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                SearchNextWordPage();
                e.Handled = true;
            }
        }

        private void BtnWordSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchNextWordPage();
        }

        /// <summary>
        /// Searches the stored page text, markers included, case-insensitively. It starts at the
        /// next page and wraps round, so the current page is checked last. Example: on page 4 of 5,
        /// the order is 5, 1, 2, 3, 4.
        /// </summary>
        private void SearchNextWordPage()
        {
            string query = TxtWordSearch.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(query) || WordPages.Count == 0) return;

            for (int step = 1; step <= WordPages.Count; step++)
            {
                int checkIdx = (_currentWordPage - 1 + step) % WordPages.Count;
                if ((WordPages[checkIdx] ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    _currentWordPage = checkIdx + 1;
                    RenderWordPage();
                    return;
                }
            }
            MessageBox.Show($"لفظ '{query}' کسی صفحے میں نہیں ملا۔", "تلاش", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- BOTH PREVIEW HANDLERS ----------------

        private void BtnBothPrev_Click(object sender, RoutedEventArgs e)
        {
            // Each side steps only if it can, so at the first or last page of one side the other
            // side still moves and their pairing shifts by one.
            if (_currentWordPage > 1) _currentWordPage--;
            if (_currentPdfPage > 1) _currentPdfPage--;
            RenderWordPage();
            RenderPdfPage();
        }

        private void BtnBothNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentWordPage < WordPages.Count) _currentWordPage++;
            if (_currentPdfPage < _totalPdfPages) _currentPdfPage++;
            RenderWordPage();
            RenderPdfPage();
        }

        // ---------------- PDF PREVIEW HANDLERS ----------------

        private void RenderPdfPage()
        {
            // Clamps the PDF page and renders it as a 900 by 1200 bitmap at 96 dpi for display.
            if (_pdfDoc == null || _totalPdfPages <= 0) return;
            _currentPdfPage = Math.Clamp(_currentPdfPage, 1, _totalPdfPages);
            TxtPdfPage.Text = _currentPdfPage.ToString();
            
            try
            {
                // Pdfium page indexes are 0-based, hence the minus one.
                using (var pageImg = _pdfDoc.Render(_currentPdfPage - 1, 900, 1200, 96f, 96f, PdfRenderFlags.ForPrinting))
                using (var ms = new MemoryStream())
                {
                    pageImg.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                    // after the using block disposes the stream; Freeze makes it immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    ImgPdfPreview.Source = bitmap;
                }
            }
            // A page that fails to render shows blank, not the previous page's image.
            catch { ImgPdfPreview.Source = null; }
            UpdateSummary();
        }

        /// <summary>
        /// Describes in the status line how the pages will pair up. Without a PDF, it reports only
        /// the Word page count. Otherwise the pairing runs from the two current pages until either
        /// side ends. Example: Word 3 of 10 and PDF 5 of 12 give 8 pairs, ending at Word 10 and PDF
        /// 12, with 4 PDF pages before the start.
        /// </summary>
        private void UpdateSummary()
        {
            if (TxtAlignmentSummary == null || WordPages.Count == 0) return;

            if (_totalPdfPages <= 0)
            {
                TxtAlignmentSummary.Text = $"صرف یونیکوڈ موڈ: کل {WordPages.Count} صفحات شامل کیے جائیں گے (موجودہ صفحہ {_currentWordPage})۔ پی ڈی ایف بعد میں بھی منسلک کی جا سکتی ہے۔";
                return;
            }

            int wordRemaining = WordPages.Count - _currentWordPage + 1;
            int pdfRemaining = _totalPdfPages - _currentPdfPage + 1;
            int confirmedCount = Math.Min(wordRemaining, pdfRemaining);

            // The PDF pages before the start page are the front matter; the wording depends on the
            // include checkbox.
            int prefixPdfPages = _currentPdfPage - 1;
            string prefixNote = prefixPdfPages > 0 
                ? (IncludeFrontMatter ? $"شروع کے {prefixPdfPages} پی ڈی ایف صفحات بغیر نمبر کے شامل ہوں گے۔" : $"شروع کے {prefixPdfPages} پی ڈی ایف صفحات خالی رہیں گے (بغیر نمبر کے)۔")
                : "صفحہ نمبر 1 سے ہی آغاز ہوگا۔";

            int endPdfPage = _currentPdfPage + confirmedCount - 1;
            int endWordPage = _currentWordPage + confirmedCount - 1;

            TxtAlignmentSummary.Text = $"شروع: ورڈ {_currentWordPage} ←→ پی ڈی ایف {_currentPdfPage}  |  آخری مطابقت: ورڈ {endWordPage}/{WordPages.Count} ←→ پی ڈی ایف {endPdfPage}/{_totalPdfPages}  |  کل {confirmedCount} صفحات سیٹ ہوں گے۔ {prefixNote}";
        }

        private void ChkIncludeFrontMatter_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSummary();
        }

        private void BtnWordPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentWordPage > 1)
            {
                _currentWordPage--;
                RenderWordPage();
            }
        }

        private void BtnWordNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentWordPage < WordPages.Count)
            {
                _currentWordPage++;
                RenderWordPage();
            }
        }

        private void BtnWordGo_Click(object sender, RoutedEventArgs e)
        {
            JumpToWordPage();
        }

        private void TxtWordPage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                JumpToWordPage();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Text that isn't a whole number is ignored; out-of-range numbers are clamped, so 99 with
        /// 5 pages goes to page 5.
        /// </summary>
        private void JumpToWordPage()
        {
            if (int.TryParse(TxtWordPage.Text.Trim(), out int pg))
            {
                _currentWordPage = Math.Clamp(pg, 1, Math.Max(1, WordPages.Count));
                RenderWordPage();
            }
        }

        private void BtnPdfPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPdfPage > 1)
            {
                _currentPdfPage--;
                RenderPdfPage();
            }
        }

        private void BtnPdfNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPdfPage < _totalPdfPages)
            {
                _currentPdfPage++;
                RenderPdfPage();
            }
        }

        private void BtnPdfGo_Click(object sender, RoutedEventArgs e)
        {
            JumpToPdfPage();
        }

        private void TxtPdfPage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                JumpToPdfPage();
                e.Handled = true;
            }
        }

        private void JumpToPdfPage()
        {
            if (int.TryParse(TxtPdfPage.Text.Trim(), out int pg))
            {
                // Math.Max keeps the upper bound at least 1 when no PDF is loaded; RenderPdfPage
                // then returns without drawing.
                _currentPdfPage = Math.Clamp(pg, 1, Math.Max(1, _totalPdfPages));
                RenderPdfPage();
            }
        }

        /// <summary>
        /// Maps PDF page numbers to Word page text for the import. It uses only page counts and
        /// positions, not _pdfDoc, so it still works after the Closed handler disposed the
        /// document. Without a PDF, the keys are the Word page numbers.
        /// </summary>
        public Dictionary<int, string> BuildAlignedPages()
        {
            string FormatPageForSave(string rawPage)
            {
                // Heading markers are stripped only when highlights are off; bold and centre
                // markers are always kept.
                if (PreserveHeadingHighlights || string.IsNullOrEmpty(rawPage)) return rawPage ?? "";
                return rawPage
                    .Replace("[[H1]]", "").Replace("[[/H1]]", "")
                    .Replace("[[H2]]", "").Replace("[[/H2]]", "")
                    .Replace("[[H3]]", "").Replace("[[/H3]]", "");
            }

            var map = new Dictionary<int, string>();

            if (_totalPdfPages <= 0)
            {
                for (int i = 0; i < WordPages.Count; i++)
                {
                    map[i + 1] = FormatPageForSave(WordPages[i]);
                }
                return map;
            }

            // Align valid matching pages forward
            for (int i = 0; _currentPdfPage + i <= _totalPdfPages && _currentWordPage + i <= WordPages.Count; i++)
            {
                // Pairs pages forward from the two start pages until either side runs out.
                // Example: Word start 3 of 10 and PDF start 5 of 12 fill PDF 5 to 12 with Word 3
                // to 10.
                map[_currentPdfPage + i] = FormatPageForSave(WordPages[_currentWordPage + i - 1]);
            }

            // If Include front matter is on, place preceding Word pages backwards
            if (IncludeFrontMatter)
            {
                // Walks back, pairing earlier pages until either side passes page 1. In the
                // example, PDF 4 gets Word 2 and PDF 3 gets Word 1, while PDF 1 and 2 get no
                // entry.
                for (int i = 1; _currentPdfPage - i >= 1 && _currentWordPage - i >= 1; i++)
                {
                    map[_currentPdfPage - i] = FormatPageForSave(WordPages[_currentWordPage - i - 1]);
                }
            }

            return map;
        }

        /// <summary>
        /// Returns heading titles, levels and target page numbers for an automatic table of
        /// contents, or an empty list when that option is off or there are no headings. Page
        /// numbers use the same offset as BuildAlignedPages.
        /// </summary>
        public List<(string title, int level, int pageNumber)> BuildAlignedTocItems()
        {
            var items = new List<(string, int, int)>();
            if (!AutoImportToc || WordHeadings.Count == 0) return items;

            // If only unicode word exists without matching PDF pages
            if (_totalPdfPages <= 0)
            {
                foreach (var h in WordHeadings)
                {
                    // Without a PDF, each heading keeps its Word page, raised to at least 1.
                    items.Add((h.Title, h.Level, Math.Max(1, h.WordPage)));
                }
                return items;
            }
            foreach (var h in WordHeadings)
            {
                if (h.WordPage >= _currentWordPage)
                {
                    // Example: Word start 3 and PDF start 5 put a heading on Word page 7 at PDF 9;
                    // headings past the last PDF page are left out.
                    int computedPdfPage = _currentPdfPage + (h.WordPage - _currentWordPage);
                    if (_totalPdfPages <= 0 || computedPdfPage <= _totalPdfPages)
                    {
                        items.Add((h.Title, h.Level, computedPdfPage));
                    }
                }
                else if (IncludeFrontMatter)
                {
                    // Earlier headings use the same offset backwards but are clamped to page 1
                    // rather than dropped; Word start 3 and PDF start 2 put a heading on Word page
                    // 1 at PDF 1.
                    int computedPdfPage = _currentPdfPage - (_currentWordPage - h.WordPage);
                    if (computedPdfPage < 1) computedPdfPage = 1;
                    items.Add((h.Title, h.Level, computedPdfPage));
                }
            }
            return items;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // false tells the caller to discard the edited pages and headings.
            DialogResult = false;
            Close();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // true tells the caller to read the start pages, the options and the Build results.
            DialogResult = true;
            Close();
        }
    }
}
