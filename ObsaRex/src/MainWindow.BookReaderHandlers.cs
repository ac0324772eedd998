/*
 * Runs one open book's reader tab, which shows the PDF in an external viewer window hosted in a
 * panel, next to a per-page Unicode text pane backed by the database. The shared state is
 * currentPage, a stored page number. Page buttons, keys, the page box, NavigateTo and a polling
 * tracker all change it and then go through LoadPage, which refreshes the page label, rebuilds the
 * text document, moves the viewer and records the book as recent. Edited text is written back
 * before any page change, and selection-popup actions add notes, bookmarks and contents entries.
 * Word import and realignment replace all stored pages with the output of a comparison window.
 */
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObsaRex
{
    public partial class MainWindow : System.Windows.Window
    {
        private sealed partial class BookReaderSession
        {
            /// <summary>
            /// Only a key release made while Shift is held can offer the popup, so a selection
            /// extended from the keyboard gets the same actions as a mouse selection.
            /// </summary>
            internal void OnReaderKeyUp(object sender, KeyEventArgs e)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    showSelectionPopupIfNeeded();
                }
            }

            /// <summary>
            /// This only closes the popup when the selection becomes empty or whitespace; opening
            /// it is left to showSelectionPopupIfNeeded.
            /// </summary>
            internal void OnTextSelectionChanged(object sender, RoutedEventArgs e)
            {
                if (string.IsNullOrWhiteSpace(getSelectedCleanText()))
                {
                    selectionPopup.IsOpen = false;
                }
            }

            /// <summary>
            /// The editor opens modally, prefilled with the selected text and the stored page
            /// number (not the offset number shown in the page box). Nothing is written unless the
            /// editor reports IsSaved, and only then are the sidebar notes reloaded and a snackbar
            /// shown.
            /// </summary>
            internal void OnAddNoteClick(object sender, RoutedEventArgs e)
            {
                string content = getSelectedCleanText();
                // The popup is closed before the modal dialog so it does not stay over the editor.
                selectionPopup.IsOpen = false;
                NoteEditorWindow editor = new NoteEditorWindow(new Note
                {
                    BookId = book.Id,
                    BookName = book.Name,
                    PageNumber = currentPage,
                    Content = content
                });
                editor.Owner = mainWindow;
                editor.ShowDialog();
                if (editor.IsSaved)
                {
                    mainWindow._database.AddNote(editor.CurrentNote);
                    mainWindow.LoadSidebarNotes(book.Id);
                    mainWindow.MainSnackbar.MessageQueue?.Enqueue("نوٹ محفوظ ہو گیا۔", null, null, null, false, true, TimeSpan.FromSeconds(2));
                }
            }

            /// <summary>
            /// Reads the whole document as plain text. Trailing CR/LF characters are trimmed, so
            /// the stored page text does not end in line breaks left after the last block.
            /// </summary>
            internal string GetUnicodeText()
            {
                return new System.Windows.Documents.TextRange(textBox.Document.ContentStart, textBox.Document.ContentEnd).Text.TrimEnd('\r', '\n');
            }

            /// <summary>
            /// Replaces the whole document rather than editing it in place. The builder also gets
            /// tocTitles, so any handler that adds contents titles updates that set first and then
            /// calls this method to re-render.
            /// </summary>
            internal void SetUnicodeText(string contentText, string query)
            {
                var (document, firstMatch) = UnicodeFlowDocumentBuilder.Build(contentText, query, readerPalette, unicodeFontSize, highlightHeadings, tocTitles);
                textBox.Document = document;
                if (firstMatch != null)
                {
                    // Scrolling waits until Background priority, after the new document has had a
                    // layout pass. A failure there is swallowed, so loading the page still
                    // completes.
                    mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        try
                        {
                            firstMatch.BringIntoView();
                        }
                        catch
                        {
                        }
                    }));
                }
            }

            /// <summary>
            /// The title is the selected text, capped at 80 characters plus an ellipsis; for
            /// example, a 95-character selection becomes 83 characters. The dialog receives the
            /// database and does its own saving, so this method only reloads the sidebar when
            /// IsSaved is set.
            /// </summary>
            internal void OnAddBookmarkClick(object sender, RoutedEventArgs e)
            {
                string title = getSelectedCleanText();
                if (title.Length > 80)
                {
                    title = title.Substring(0, 80) + "...";
                }
                selectionPopup.IsOpen = false;
                AddBookmarkDialog dialog = new AddBookmarkDialog(mainWindow._database, book.Id, book.Name, currentPage, title)
                {
                    Owner = mainWindow
                };
                dialog.ShowDialog();
                if (dialog.IsSaved)
                {
                    mainWindow.LoadSidebarBookmarks(book.Id);
                    mainWindow.MainSnackbar.MessageQueue?.Enqueue("بُک مارک محفوظ ہو گیا۔", null, null, null, false, true, TimeSpan.FromSeconds(2));
                }
            }

            /// <summary>
            /// The title is cut to 100 characters with no ellipsis, and an empty selection gets a
            /// default title. The window is shown modelessly, so the result is handled in its
            /// Closed event and not after Show returns.
            /// </summary>
            internal void OnAddTocItemClick(object sender, RoutedEventArgs e)
            {
                string title = getSelectedCleanText();
                if (title.Length > 100)
                {
                    title = title.Substring(0, 100);
                }
                selectionPopup.IsOpen = false;
                AddTocItemWindow tocWin = new AddTocItemWindow(currentPage, string.IsNullOrWhiteSpace(title) ? "نیا عنوان" : title, false)
                {
                    Owner = mainWindow
                };
                // Closed fires for cancel and for save alike, so IsSaved decides whether an item
                // is built; the bool IsFolder is stored as the integer 1 or 0.
                tocWin.Closed += (s, args) =>
                {
                    if (tocWin.IsSaved)
                    {
                        TocItem item = new TocItem
                        {
                            BookId = book.Id,
                            Title = tocWin.ItemTitle,
                            PageNumber = tocWin.PageNumber,
                            IsFolder = tocWin.IsFolder ? 1 : 0
                        };
                        mainWindow._database.AddTocItem(item);
                        mainWindow.RefreshGlobalToc(book.Id);
                        if (!string.IsNullOrWhiteSpace(item.Title))
                        {
                            // The title joins tocTitles before the re-render below, so the builder
                            // can already treat it as a heading on this page.
                            tocTitles.Add(item.Title.Trim());
                        }
                        SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), activeHighlightQuery);
                    }
                };
                tocWin.Show();
            }

            /// <summary>
            /// The popup is closed before control passes to the window-wide tags handler, which
            /// receives the same sender and arguments.
            /// </summary>
            internal void OnManageTagsClick(object sender, RoutedEventArgs e)
            {
                selectionPopup.IsOpen = false;
                mainWindow.BtnGlobalTags_Click(sender, e);
            }

            /// <summary>
            /// The viewer window sits inside a hosted panel, and its child windows are sized to the
            /// panel's client area. A zero width or height, as when the panel is collapsed, is
            /// skipped.
            /// </summary>
            internal void OnPanelResize(object sender, EventArgs e)
            {
                if (panel.ClientSize.Width > 0 && panel.ClientSize.Height > 0)
                {
                    NativeMethods.ResizeChildWindows(panel.Handle, panel.ClientSize.Width, panel.ClientSize.Height);
                }
            }

            /// <summary>
            /// Ctrl+B is marked handled so the text box never sees it, and the bookmark is made by
            /// the main window for the current page.
            /// </summary>
            internal void OnReaderKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.B && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    e.Handled = true;
                    mainWindow.CreateBookmarkForCurrentPage();
                }
            }

            /// <summary>
            /// With an offset start page, the label counts from it. For example, startPdfPage 5 and
            /// currentPage 7 show "3", and totalBookPages 20 shows "/ 16". Pages before the start
            /// show an empty box, and an unknown total (0) shows no total.
            /// </summary>
            internal void UpdatePageDisplay()
            {
                if (startPdfPage > 1)
                {
                    txtPage.Text = currentPage < startPdfPage ? "" : (currentPage - startPdfPage + 1).ToString();
                    txtTotalPages.Text = totalBookPages >= startPdfPage ? $"/ {totalBookPages - startPdfPage + 1}" : "";
                    return;
                }
                txtPage.Text = currentPage.ToString();
                txtTotalPages.Text = totalBookPages > 0 ? $"/ {totalBookPages}" : "";
            }

            /// <summary>
            /// Edits are written only while the box is editable. The viewer's reported page is
            /// preferred, then currentPage; if neither is positive, the page box is parsed and
            /// mapped back to a stored page (start 5, typed 3 gives 7). currentPage and the
            /// recent-book entry change only for a positive page, and any exception is swallowed.
            /// </summary>
            internal void SaveCurrentPage()
            {
                try
                {
                    if (!textBox.IsReadOnly && currentPage > 0)
                    {
                        mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                    }
                    int viewerPage = GetSumatraCurrentPage(hwnd, currentPage, totalBookPages);
                    int page = viewerPage > 0 ? viewerPage : currentPage;
                    if (page <= 0 && int.TryParse(txtPage.Text, out int typedPage) && typedPage > 0)
                    {
                        page = startPdfPage > 1 ? startPdfPage + typedPage - 1 : typedPage;
                    }
                    if (page > 0)
                    {
                        currentPage = page;
                        mainWindow._database.SaveRecentBook(book, page);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Syncs with the viewer first, so the caller gets the page the viewer shows; that page
            /// is also persisted as a side effect.
            /// </summary>
            internal int GetCurrentPage()
            {
                SaveCurrentPage();
                return currentPage;
            }

            /// <summary>
            /// Every page change ends here. ignoreTrackerUntil is set 800 ms ahead so tracker ticks
            /// that still read the viewer's old page do not snap currentPage back. The text is
            /// rebuilt with the active highlight query, and the viewer is moved or, if navigation
            /// fails, launched.
            /// </summary>
            internal void LoadPage()
            {
                ignoreTrackerUntil = DateTime.UtcNow.AddMilliseconds(800);
                UpdatePageDisplay();
                SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), activeHighlightQuery);
                if (!string.IsNullOrEmpty(finalPdfPath))
                {
                    try
                    {
                        // A false result from navigation leads to starting the viewer executable
                        // from the application folder, pointed at this host handle and the current
                        // page. If the executable is missing, a snackbar is shown instead.
                        if (!NavigateSumatraToPage(hwnd, currentPage))
                        {
                            string viewerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SumatraPDF.exe");
                            if (!File.Exists(viewerPath))
                            {
                                mainWindow.MainSnackbar.MessageQueue?.Enqueue("پی ڈی ایف ویور (SumatraPDF.exe) ایپ کے فولڈر میں موجود نہیں ہے۔", null, null, null, false, true, TimeSpan.FromSeconds(4));
                            }
                            else
                            {
                                ProcessStartInfo startInfo = new ProcessStartInfo
                                {
                                    FileName = viewerPath,
                                    Arguments = "-plugin " + hwnd.ToInt64().ToString() + " -page " + currentPage.ToString() + " -zoom \"fit page\" \"" + finalPdfPath + "\"",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                                Process.Start(startInfo);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // The recent-book entry is saved even when the viewer step failed or there is no
                // PDF.
                mainWindow._database.SaveRecentBook(book, currentPage);
            }

            /// <summary>
            /// Forcing layout on the tab grid first gives the hosted panel its current size. The
            /// viewer is resized now and again at Background priority, after pending layout work
            /// has run; any error is swallowed.
            /// </summary>
            internal void FitPage()
            {
                try
                {
                    tabGrid.UpdateLayout();
                    if (panel.ClientSize.Width > 0 && panel.ClientSize.Height > 0)
                    {
                        NativeMethods.ResizeChildWindows(panel.Handle, panel.ClientSize.Width, panel.ClientSize.Height);
                    }
                    mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ResizeViewerToPanel));
                }
                catch
                {
                }
            }

            /// <summary>
            /// This is the deferred second resize pass queued by FitPage, with the same zero-size
            /// guard.
            /// </summary>
            internal void ResizeViewerToPanel()
            {
                try
                {
                    if (panel.ClientSize.Width > 0 && panel.ClientSize.Height > 0)
                    {
                        NativeMethods.ResizeChildWindows(panel.Handle, panel.ClientSize.Width, panel.ClientSize.Height);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Polls the viewer so that page turns made inside it reach the text pane. During the
            /// ignore window ticks do nothing, but once the viewer reports currentPage the window
            /// ends early. For example, after LoadPage to page 10, a tick that reads 9 is ignored
            /// and one that reads 10 clears the window.
            /// </summary>
            internal void OnPageTrackerTick(object sender, EventArgs e)
            {
                try
                {
                    int viewerPage = GetSumatraCurrentPage(hwnd, currentPage, totalBookPages);
                    if (DateTime.UtcNow < ignoreTrackerUntil)
                    {
                        if (viewerPage == currentPage)
                        {
                            ignoreTrackerUntil = DateTime.MinValue;
                        }
                        return;
                    }
                    // A different positive page saves edits for the old page, drops the search
                    // highlight, then loads and records the new page without calling LoadPage, so
                    // the viewer is not sent back to a page it already shows.
                    if (viewerPage > 0 && viewerPage != currentPage)
                    {
                        if (!textBox.IsReadOnly)
                        {
                            mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                        }
                        activeHighlightQuery = null;
                        currentPage = viewerPage;
                        UpdatePageDisplay();
                        SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), null);
                        mainWindow._database.SaveRecentBook(book, currentPage);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// The tracker runs only while the reader is loaded; loading also sizes the viewer to
            /// the panel.
            /// </summary>
            internal void OnReaderLoaded(object sender, RoutedEventArgs e)
            {
                pageTracker.Start();
                FitPage();
            }

            /// <summary>
            /// The tracker is stopped before the final save so that no tick changes currentPage
            /// during it.
            /// </summary>
            internal void OnReaderUnloaded(object sender, RoutedEventArgs e)
            {
                pageTracker.Stop();
                SaveCurrentPage();
            }

            /// <summary>
            /// SelectionChanged bubbles up from nested selectors, so only events raised by the
            /// document tab control itself count. The tracker then runs only while this session's
            /// tab is selected.
            /// </summary>
            internal void OnDocumentTabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (e.Source != mainWindow.DocumentTabControl)
                {
                    return;
                }
                if (mainWindow.DocumentTabControl.SelectedItem == tabItem)
                {
                    pageTracker.Start();
                    return;
                }
                pageTracker.Stop();
            }

            /// <summary>
            /// Page keys act only in read-only mode and not while the page box has focus. Left and
            /// PageDown go forward, Right and PageUp go back. They are marked handled even at the
            /// first or last page, so the text box does not also scroll.
            /// </summary>
            internal void OnReaderPreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (!textBox.IsReadOnly || txtPage.IsKeyboardFocusWithin)
                {
                    return;
                }
                if (e.Key == Key.Left || e.Key == Key.PageDown)
                {
                    // A total of 0 means the count is unknown, so there is no upper limit.
                    if (totalBookPages <= 0 || currentPage < totalBookPages)
                    {
                        currentPage++;
                        LoadPage();
                    }
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Right || e.Key == Key.PageUp)
                {
                    if (currentPage > 1)
                    {
                        currentPage--;
                        LoadPage();
                    }
                    e.Handled = true;
                }
            }

            /// <summary>
            /// Moving forward is bounded by the total unless it is unknown. Edits are saved for the
            /// page being left and the search highlight is dropped before LoadPage.
            /// </summary>
            internal void OnNextPageClick(object sender, RoutedEventArgs e)
            {
                if (totalBookPages <= 0 || currentPage < totalBookPages)
                {
                    if (!textBox.IsReadOnly)
                    {
                        mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                    }
                    activeHighlightQuery = null;
                    currentPage++;
                    LoadPage();
                }
            }

            /// <summary>
            /// Page 1 is the lower bound; edits are saved and the highlight is cleared, as on the
            /// next-page button.
            /// </summary>
            internal void OnPreviousPageClick(object sender, RoutedEventArgs e)
            {
                if (currentPage > 1)
                {
                    if (!textBox.IsReadOnly)
                    {
                        mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                    }
                    activeHighlightQuery = null;
                    currentPage--;
                    LoadPage();
                }
            }

            /// <summary>
            /// Enter parses the typed number as a displayed number and maps it to a stored page,
            /// then clamps it to the total and to 1. For example, with start 5, typed 30 and total
            /// 20, the mapping gives 34, which clamps to 20. Typed 0 gives 4, which is kept. Text
            /// that is not a number is ignored.
            /// </summary>
            internal void OnPageBoxKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return && int.TryParse(txtPage.Text, out int typedPage))
                {
                    int page = startPdfPage > 1 ? startPdfPage + typedPage - 1 : typedPage;
                    if (totalBookPages > 0 && page > totalBookPages)
                    {
                        page = totalBookPages;
                    }
                    if (page < 1)
                    {
                        page = 1;
                    }
                    if (!textBox.IsReadOnly)
                    {
                        mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                    }
                    activeHighlightQuery = null;
                    currentPage = page;
                    LoadPage();
                }
            }

            /// <summary>
            /// The current text is re-rendered with no highlight query before editing starts. A
            /// light yellow background marks edit mode, and Save and Edit swap enabled states.
            /// </summary>
            internal void OnEditClick(object sender, RoutedEventArgs e)
            {
                activeHighlightQuery = null;
                SetUnicodeText(GetUnicodeText(), null);
                textBox.IsReadOnly = false;
                textBox.Background = new SolidColorBrush(Color.FromRgb(255, 255, 224));
                btnSave.IsEnabled = true;
                btnEdit.IsEnabled = false;
            }

            /// <summary>
            /// After saving, the box goes back to read-only with the palette background and is
            /// rebuilt from the database, so it shows exactly what was stored.
            /// </summary>
            internal void OnSaveClick(object sender, RoutedEventArgs e)
            {
                mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                textBox.IsReadOnly = true;
                textBox.Background = ThemeService.HexBrush(readerPalette.ReaderPageBg);
                btnSave.IsEnabled = false;
                btnEdit.IsEnabled = true;
                SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), null);
                System.Windows.MessageBox.Show("متن کامیابی سے محفوظ کر لیا گیا۔", "کامیابی", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            /// <summary>
            /// The size grows in steps of 2 only while it is below 40, and the page is re-rendered
            /// from stored text with the active query kept.
            /// </summary>
            internal void OnFontPlusClick(object sender, RoutedEventArgs e)
            {
                if (unicodeFontSize < 40.0)
                {
                    unicodeFontSize += 2.0;
                    SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), activeHighlightQuery);
                }
            }

            /// <summary>
            /// The size shrinks in steps of 2 only while it is above 14.
            /// </summary>
            internal void OnFontMinusClick(object sender, RoutedEventArgs e)
            {
                if (unicodeFontSize > 14.0)
                {
                    unicodeFontSize -= 2.0;
                    SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), activeHighlightQuery);
                }
            }

            /// <summary>
            /// Cancelling either the file dialog or the comparison window returns with nothing
            /// changed. Otherwise the aligned pages replace all stored pages of the book, together
            /// with the chosen PDF start page.
            /// </summary>
            internal void OnImportWordClick(object sender, RoutedEventArgs e)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Multiselect = false,
                    Filter = "Word Documents (*.docx;*.doc)|*.docx;*.doc|Text Files (*.txt)|*.txt|All files (*.*)|*.*",
                    Title = "'" + book.Name + "' کے لیے ورڈ (یونیکوڈ) فائل منتخب کریں"
                };
                if (!openFileDialog.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                WordPdfCompareWindow compareWindow = new WordPdfCompareWindow(finalPdfPath, openFileDialog.FileName, currentPage, 1)
                {
                    Owner = mainWindow
                };
                if (!compareWindow.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                // If the comparison window attached a PDF, the book switches to it and the new
                // path is saved.
                if (!string.IsNullOrEmpty(compareWindow.AttachedPdfPath))
                {
                    finalPdfPath = compareWindow.AttachedPdfPath;
                    isUnicodeOnlyBook = false;
                    mainWindow._database.UpdateBookPath(book.Id, finalPdfPath);
                }
                Dictionary<int, string> pages = compareWindow.BuildAlignedPages();
                var tocItems = compareWindow.BuildAlignedTocItems();
                startPdfPage = compareWindow.SelectedPdfStartPage;
                mainWindow._database.ReplaceBookPagesBulk(book.Id, pages, startPdfPage);
                if (tocItems.Count > 0)
                {
                    mainWindow._database.SaveBookTocHierarchy(book.Id, tocItems, true);
                    mainWindow.RefreshGlobalToc(book.Id);
                    // Imported titles are added to tocTitles without clearing it; realignment
                    // clears it instead.
                    foreach (var tocItem in tocItems)
                    {
                        tocTitles.Add(tocItem.Item1.Trim());
                    }
                }
                // isUnicodeOnlyBook may have just been set to false above. The imported page count
                // becomes the total only when there is still no PDF to supply one.
                if (isUnicodeOnlyBook)
                {
                    totalBookPages = pages.Count;
                }
                UpdatePageDisplay();
                SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), null);
                string tocInfo = tocItems.Count > 0 ? $" اور {tocItems.Count} فہرست کے عنوانات" : "";
                mainWindow.MainSnackbar.MessageQueue?.Enqueue($"ورڈ فائل کے {pages.Count} صفحات{tocInfo} کامیابی سے شامل کر دیے گئے۔", null, null, null, false, true, TimeSpan.FromSeconds(4));
            }

            /// <summary>
            /// Rebuilds the comparison from what is already stored: all page texts, plus the
            /// non-folder contents entries as level-1 headings with a page of at least 1.
            /// </summary>
            internal void OnRealignUnicodeClick(object sender, RoutedEventArgs e)
            {
                List<string> bookPages = mainWindow._database.GetAllBookPages(book.Id);
                List<WordHeading> headings = mainWindow._database.GetBookTOC(book.Id)
                    .Where(t => t.IsFolder == 0)
                    .Select(t => new WordHeading { Title = t.Title, Level = 1, WordPage = Math.Max(1, t.PageNumber) })
                    .ToList();
                WordPdfCompareWindow compareWindow = new WordPdfCompareWindow(finalPdfPath, bookPages, headings, currentPage)
                {
                    Owner = mainWindow
                };
                if (!compareWindow.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                // Attaching a PDF here also opens the side-by-side layout: two equal star columns
                // with a 5-pixel middle column. The viewer is then sized and loaded.
                if (!string.IsNullOrEmpty(compareWindow.AttachedPdfPath))
                {
                    finalPdfPath = compareWindow.AttachedPdfPath;
                    isUnicodeOnlyBook = false;
                    mainWindow._database.UpdateBookPath(book.Id, finalPdfPath);
                    contentGrid.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
                    contentGrid.ColumnDefinitions[1].Width = new GridLength(5.0);
                    contentGrid.ColumnDefinitions[2].Width = new GridLength(1.0, GridUnitType.Star);
                    tabGrid.UpdateLayout();
                    FitPage();
                    LoadPage();
                }
                Dictionary<int, string> pages = compareWindow.BuildAlignedPages();
                var tocItems = compareWindow.BuildAlignedTocItems();
                startPdfPage = compareWindow.SelectedPdfStartPage;
                mainWindow._database.ReplaceBookPagesBulk(book.Id, pages, startPdfPage);
                if (tocItems.Count > 0)
                {
                    mainWindow._database.SaveBookTocHierarchy(book.Id, tocItems, true);
                    mainWindow.RefreshGlobalToc(book.Id);
                    // tocTitles is cleared before refilling, since the saved hierarchy replaces
                    // the old contents entries.
                    tocTitles.Clear();
                    foreach (var tocItem in tocItems)
                    {
                        tocTitles.Add(tocItem.Item1.Trim());
                    }
                }
                if (isUnicodeOnlyBook)
                {
                    totalBookPages = pages.Count;
                }
                UpdatePageDisplay();
                SetUnicodeText(mainWindow._database.GetBookPageText(book.Id, currentPage), null);
                mainWindow.MainSnackbar.MessageQueue?.Enqueue("یونیکوڈ کی نئی سیٹنگز محفوظ کر دی گئیں۔", null, null, null, false, true, TimeSpan.FromSeconds(3));
            }

            /// <summary>
            /// showSideBySide opens the two-column layout and the navigation bar first. A
            /// targetPage of 0 or less keeps the current page but still reloads it with the new
            /// query, and a target above a known total is clamped.
            /// </summary>
            internal void NavigateTo(int targetPage, string newQuery, bool showSideBySide)
            {
                if (showSideBySide)
                {
                    contentGrid.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
                    contentGrid.ColumnDefinitions[1].Width = new GridLength(5.0);
                    contentGrid.ColumnDefinitions[2].Width = new GridLength(1.0, GridUnitType.Star);
                    navigationBar.Visibility = Visibility.Visible;
                    tabGrid.UpdateLayout();
                    FitPage();
                }
                // Edited text is saved first, as on the page buttons, since the page is reloaded.
                if (!textBox.IsReadOnly)
                {
                    mainWindow._database.SaveBookPageText(book.Id, currentPage, GetUnicodeText());
                }
                // The query stays active, so LoadPage and later font changes keep highlighting it.
                activeHighlightQuery = newQuery;
                if (targetPage > 0)
                {
                    if (totalBookPages > 0 && targetPage > totalBookPages)
                    {
                        targetPage = totalBookPages;
                    }
                    currentPage = targetPage;
                }
                LoadPage();
            }

            /// <summary>
            /// The page is loaded first and then the viewer is sized to the panel.
            /// </summary>
            internal void Reload()
            {
                LoadPage();
                FitPage();
            }

            /// <summary>
            /// The page count is applied through the dispatcher, using the same label formula as
            /// UpdatePageDisplay. A PDF that fails to open leaves the total unchanged.
            /// </summary>
            internal async Task LoadPdfInfoAsync()
            {
                if (!string.IsNullOrEmpty(finalPdfPath))
                {
                    try
                    {
                        using (PdfiumViewer.PdfDocument document = PdfiumViewer.PdfDocument.Load(finalPdfPath))
                        {
                            int count = document.PageCount;
                            mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                totalBookPages = count;
                                txtTotalPages.Text = startPdfPage > 1
                                    ? (totalBookPages >= startPdfPage ? $"/ {totalBookPages - startPdfPage + 1}" : "")
                                    : (totalBookPages > 0 ? $"/ {totalBookPages}" : "");
                            }));
                        }
                    }
                    catch
                    {
                    }
                }
                // The thumbnail is ensured whether or not the PDF opened, and its failures are
                // swallowed as well.
                try
                {
                    await ThumbnailService.EnsureThumbnailAsync(book, mainWindow._database);
                }
                catch
                {
                }
            }
        }
    }
}
