/*
 * Opens a book in a reader tab, or re-selects the tab already showing it and, when asked, moves
 * that tab to a new page, search term or side-by-side view. For a new tab it picks the starting
 * page, resolves the PDF path and chooses one of three layouts: Unicode text only, text beside the
 * PDF, or PDF only. A book with neither a PDF nor Unicode pages leads to an offer to download it
 * instead. The method builds the header, toolbar, read-only text view, selection popup and a
 * Windows Forms panel for the PDF, then passes all of them and the page state to one
 * BookReaderSession and wires every handler to it. Delegates stored in three Tag properties let
 * other code read the live page, re-fit the PDF and navigate the tab. The last three handlers go
 * Home, show the authors dialog, or add books and reload the library.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Dapper;
using MaterialDesignThemes.Wpf;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;

namespace ObsaRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Takes an optional start page (zero or less means the saved last page), a sidebar tab to
        /// show ("Notes", "Bookmarks", or anything else for the table of contents), a side-by-side
        /// flag and a search term to highlight.
        /// </summary>
        internal void OpenBookInTab(Book book, int initialPage = -1, string focusTab = "TOC", bool openSideBySide = false, string highlightQuery = null)
        {
            // Check if book is already open
            foreach (TabItem item in DocumentTabControl.Items)
            {
                // Open tabs are found only through this header shape: a Grid whose first TextBlock
                // holds the book name. Tabs with any other header are skipped, and two books with
                // the same Name resolve to the same tab.
                if (item.Header is Grid headerGrid)
                {
                    TextBlock titleTxt = headerGrid.Children.OfType<TextBlock>().FirstOrDefault();
                    if (titleTxt != null && titleTxt.Text == book.Name)
                    {
                        DocumentTabControl.SelectedItem = item;
                        TocTabItem.Visibility = Visibility.Visible;
                        NotesTabItem.Visibility = Visibility.Visible;
                        SidebarColumn.Width = new GridLength(380);
                        if (focusTab == "Notes")
                            SidebarTabControl.SelectedItem = NotesTabItem;
                        else if (focusTab == "Bookmarks")
                            SidebarTabControl.SelectedItem = BookmarksTabItem;
                        else
                            SidebarTabControl.SelectedItem = TocTabItem;

                        // An already open tab is moved only when the caller asked for a page,
                        // side-by-side or a highlight; otherwise the user just gets the
                        // already-open notice.
                        if (initialPage > 0 || openSideBySide || !string.IsNullOrEmpty(highlightQuery))
                        {
                            var grid = item.Content as Grid;
                            // The delegate is the session's NavigateTo, stored in the tab grid's
                            // Tag further down. It receives initialPage unchanged, even when it is
                            // -1.
                            if (grid != null && grid.Tag is Action<int, string, bool> action)
                            {
                                action(initialPage, highlightQuery, openSideBySide);
                                return;
                            }
                        }
                        MainSnackbar.MessageQueue?.Enqueue("یہ کتاب پہلے سے ہی کھلی ہوئی ہے", null, null, null, false, true, TimeSpan.FromSeconds(3));
                        return;
                    }
                }
            }

            int lastPage = _database.GetLastPage(book.Id);
            // The requested page wins, then the saved page, then 1. For example, initialPage -1
            // with a saved page of 37 opens at 37; -1 with nothing saved (0) opens at 1;
            // initialPage 5 opens at 5 whatever was saved.
            int currentPage = (initialPage > 0) ? initialPage : (lastPage > 0 ? lastPage : 1);
            int startPdfPage = _database.GetBookStartPdfPage(book.Id);
            string finalPdfPath = PdfPathHelper.ResolvePdfPath(book, _database);
            int maxUnicodePage = _database.GetBookMaxUnicodePage(book.Id);
            // A null or empty resolved path is what marks a book as Unicode-only; the PDF panel
            // then stays hidden.
            bool isUnicodeOnlyBook = string.IsNullOrEmpty(finalPdfPath);

            int totalBookPages = 0;
            // No PDF and no Unicode pages means there is nothing to show locally, so the user
            // chooses between downloading and a notice.
            if (isUnicodeOnlyBook && maxUnicodePage <= 0)
            {
                var result = MessageBox.Show(
                    $"کتاب «{book.Name}» مکتبہ میں موجود نہیں ہے۔\nکیا آپ اسے آن لائن (سٹریمنگ کے ذریعے) ڈاؤنلوڈ کر کے کھولنا چاہتے ہیں؟",
                    "آن لائن کتاب ڈاؤنلوڈ",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The original arguments are passed on, and this call returns without building
                    // a tab.
                    DownloadSingleBookAndOpenAsync(book, true, initialPage, focusTab, openSideBySide, highlightQuery);
                    return;
                }
                else
                {
                    MainSnackbar.MessageQueue?.Enqueue("اس کتاب کی فائل موجود نہیں ہے", null, null, null, false, true, TimeSpan.FromSeconds(3));
                    return;
                }
            }
            else if (isUnicodeOnlyBook)
            {
                // A Unicode-only book is forced into the text layout, and its page count is the
                // highest Unicode page. That count feeds the "/ N" label; for PDF books the count
                // stays 0 here.
                openSideBySide = true;
                totalBookPages = maxUnicodePage;
            }

            // Create Tab Header with Close Button
            Grid headerPanel = new Grid();
            // Star column for the title, auto-sized column for the close button.
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Text must stay exactly book.Name, because the already-open check above compares
            // against it. Long names are cut to 180 px with an ellipsis.
            TextBlock headerTextBlock = new TextBlock
            {
                Text = book.Name,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 180
            };
            Grid.SetColumn(headerTextBlock, 0);

            Button closeBtn = new Button
            {
                Content = "X",
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                Width = 20,
                Height = 20,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Foreground = Brushes.Gray,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(closeBtn, 1);

            headerPanel.Children.Add(headerTextBlock);
            headerPanel.Children.Add(closeBtn);

            // Create TabItem
            TabItem tabItem = new TabItem();
            tabItem.Header = headerPanel;

            // This is null until the session exists. The close handler reads the variable when
            // clicked, so it calls the session's SaveCurrentPage assigned later on.
            Action saveCurrentPageAction = null;
            closeBtn.Click += (s, ev) =>
            {
                // Marking the click handled stops the routed Click event from bubbling up to the
                // tab header.
                ev.Handled = true;
                // Force save last viewed page to database before closing
                saveCurrentPageAction?.Invoke();
                DocumentTabControl.Items.Remove(tabItem);

                // If no other book tabs remain, collapse sidebar and navigate back to Home
                if (DocumentTabControl.Items.Cast<object>().All(t => t == HomeTab))
                {
                    TocTabItem.Visibility = Visibility.Collapsed;
                    NotesTabItem.Visibility = Visibility.Collapsed;
                    BookmarksTabItem.Visibility = Visibility.Collapsed;
                    SidebarColumn.Width = new GridLength(0);
                    DocumentTabControl.SelectedItem = HomeTab;
                }
            };

            // Row 0 holds the toolbar at its natural height, and row 1 gives the rest to the text
            // and PDF panels.
            Grid tabGrid = new Grid();
            tabGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tabGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Reader palette for theme-aware chrome on this tab.
            var readerPalette = ThemeService.GetPalette(null);

            Border borderTop = new Border
            {
                Background = ThemeService.HexBrush(readerPalette.ReaderToolbarBg),
                BorderBrush = ThemeService.HexBrush(readerPalette.CardBorder),
                BorderThickness = new Thickness(0, 0, 0, 1.5),
                Margin = new Thickness(0, 0, 0, 4)
            };

            // The navigation bar inside starts collapsed. It becomes visible only for the
            // Unicode-only and side-by-side layouts chosen below.
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = Brushes.Transparent
            };

            // ── Navigation Controls ──────────────────────────────────────────
            WrapPanel navigationBar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 2, 6, 2)
            };

            Button btnPrev = new Button { Content = "◀ پچھلا صفحہ" };
            ApplyPrimaryStyle(btnPrev, null, null);

            // Starts at the page computed above. The session receives this box, and its KeyDown
            // goes to OnPageBoxKeyDown.
            TextBox txtPage = new TextBox
            {
                Text = currentPage.ToString(),
                Width = 55,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Margin = new Thickness(4, 0, 2, 0)
            };

            // Stays empty until a total is known; for a Unicode-only book it shows the highest
            // Unicode page from the start.
            TextBlock txtTotalPages = new TextBlock
            {
                Text = totalBookPages > 0 ? $"/ {totalBookPages}" : "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 6, 0),
                FontSize = 13,
                Foreground = Brushes.DimGray
            };

            Button btnNext = new Button { Content = "اگلا صفحہ ▶" };
            ApplyPrimaryStyle(btnNext, null, null);

            Button btnEdit = new Button { Content = "ترمیم" };
            ApplyPrimaryStyle(btnEdit, null, null);
            btnEdit.Margin = new Thickness(12, 3, 3, 3);

            // Disabled at first. Both the edit and save buttons are handed to the session, whose
            // OnEditClick and OnSaveClick handle them.
            Button btnSave = new Button { Content = "محفوظ کریں", IsEnabled = false };
            ApplyPrimaryStyle(btnSave, "ActionBtnBgBrush", "ActionBtnFgBrush");

            Button btnAddWordFile = new Button { Content = "ورڈ فائل شامل کریں" };
            ApplyPrimaryStyle(btnAddWordFile, "SecondaryBtnBgBrush", "ActionBtnFgBrush");
            btnAddWordFile.Margin = new Thickness(8, 3, 3, 3);

            Button btnUnicodeSettings = new Button { Content = "⚙️ یونیکوڈ سیٹنگ / پریویو", ToolTip = "موجودہ یونیکوڈ صفحات اور عنوانات کی دوبارہ سیٹنگ کے لیے پریویو ونڈو کھولیں" };
            ApplyPrimaryStyle(btnUnicodeSettings, "ActionBtnBgBrush", "ActionBtnFgBrush");

            Button btnZoomOut = new Button { Content = "A−", ToolTip = "یونیکوڈ فونٹ چھوٹا کریں" };
            ApplyPrimaryStyle(btnZoomOut, null, null);
            btnZoomOut.Margin = new Thickness(8, 3, 2, 3);

            Button btnZoomIn = new Button { Content = "A+", ToolTip = "یونیکوڈ فونٹ بڑا کریں" };
            ApplyPrimaryStyle(btnZoomIn, null, null);
            btnZoomIn.Margin = new Thickness(2, 3, 3, 3);

            navigationBar.Children.Add(btnPrev);
            navigationBar.Children.Add(txtPage);
            navigationBar.Children.Add(txtTotalPages);
            navigationBar.Children.Add(btnNext);
            navigationBar.Children.Add(btnEdit);
            navigationBar.Children.Add(btnSave);
            navigationBar.Children.Add(btnAddWordFile);
            navigationBar.Children.Add(btnUnicodeSettings);
            navigationBar.Children.Add(btnZoomOut);
            navigationBar.Children.Add(btnZoomIn);

            stackPanel.Children.Add(navigationBar);
            borderTop.Child = stackPanel;
            Grid.SetRow(borderTop, 0);
            tabGrid.Children.Add(borderTop);

            Grid contentGrid = new Grid();
            Grid.SetRow(contentGrid, 1);

            // Three columns: text view, a 5 px splitter, and the PDF host. Their widths are
            // reassigned per layout after the tab is added.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Unicode text view
            RichTextBox textBox = new RichTextBox
            {
                Style = null,
                IsReadOnly = true,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                FontSize = 20,
                Padding = new Thickness(16, 10, 16, 16),
                BorderThickness = new Thickness(0),
                FlowDirection = FlowDirection.RightToLeft,
                Foreground = ThemeService.HexBrush(readerPalette.TextPrimary),
                Background = ThemeService.HexBrush(readerPalette.ReaderPageBg),
                ContextMenu = null
            };
            // The ContextMenu is already null; handling ContextMenuOpening as well keeps any
            // default menu from appearing.
            textBox.ContextMenuOpening += (_, e) => { e.Handled = true; }; // disable context menu entirely

            // Selection popup: shown when the user selects text in the Unicode view
            StackPanel selectionBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft
            };

            // Local helper so the four popup buttons share one flat look, coloured from the reader
            // palette.
            Button MakeSelectionButton(string text)
            {
                return new Button
                {
                    Content = text,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(8, 2, 8, 2),
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    Foreground = ThemeService.HexBrush(readerPalette.TextPrimary),
                    Cursor = Cursors.Hand
                };
            }

            Button btnAddNote = MakeSelectionButton("📝 نوٹس");
            Button btnBookmarkPage = MakeSelectionButton("🔖 بک مارک");
            Button btnAddTocItem = MakeSelectionButton("📑 فہرست");
            Button btnTags = MakeSelectionButton("🏷️ ٹیگز");

            selectionBar.Children.Add(btnAddNote);
            selectionBar.Children.Add(btnBookmarkPage);
            selectionBar.Children.Add(btnAddTocItem);
            selectionBar.Children.Add(btnTags);

            // Popup opens at the mouse position.
            Popup selectionPopup = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = false,
                Placement = PlacementMode.MousePoint,
                HorizontalOffset = 8,
                VerticalOffset = -44,
                Child = new Border
                {
                    Background = ThemeService.HexBrush(readerPalette.HeaderStart),
                    BorderBrush = ThemeService.HexBrush(readerPalette.HeaderBorder),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6, 5, 6, 5),
                    Child = selectionBar
                }
            };

            // Removes page-number tokens that sit at the start or after whitespace, then collapses
            // whitespace. Example: "text (page 12) more" becomes "text   more" and then "text
            // more". The word match is case-sensitive, so "Page 12" is kept, and .NET's \d also
            // matches non-ASCII digits.
            Func<string> getSelectedCleanText = () =>
            {
                string sel = textBox.Selection.Text ?? "";
                // strip any embedded page-number tokens (e.g. ص 12)
                sel = System.Text.RegularExpressions.Regex.Replace(sel, @"(?:\s|^)\(?(?:ص|page|صفحہ)\s*\d+\)?", " ");
                sel = System.Text.RegularExpressions.Regex.Replace(sel, @"\s+", " ").Trim();
                return sel;
            };

            Action showSelectionPopupIfNeeded = () =>
            {
                string sel = getSelectedCleanText();
                // A cleaned selection shorter than two characters counts as nothing selected and
                // closes the popup.
                bool hasSel = sel.Length >= 2;

                if (selectionPopup != null)
                {
                    if (hasSel)
                    {
                        selectionPopup.IsOpen = true;
                    }
                    else
                    {
                        selectionPopup.IsOpen = false;
                    }
                }
            };

            // Posted to the dispatcher so the check runs after the mouse-up handling has finished,
            // when the selection is final.
            textBox.PreviewMouseLeftButtonUp += (_, _) => { Dispatcher.BeginInvoke(new Action(showSelectionPopupIfNeeded)); };

            // Paragraphs set their own FontSize from this value, so it overrides the RichTextBox's
            // 20. The A+ and A− buttons change it in steps of 2, between 14 and 40.
            double unicodeFontSize = 21.0;
            // This flag and the title set below are handed to the session as they stand.
            bool highlightHeadings = true;
            // Non-folder entries with non-blank titles, trimmed and compared case-insensitively;
            // duplicate titles collapse into one entry.
            HashSet<string> tocTitles = new HashSet<string>(
                _database.GetBookTOC(book.Id)
                         .Where(t => t.IsFolder == 0 && !string.IsNullOrWhiteSpace(t.Title))
                         .Select(t => t.Title.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Active search term to highlight
            string activeHighlightQuery = highlightQuery;

            // ── Left panel: display-only page viewer ────────────────────
            Border textPanelBorder = new Border
            {
                Background = ThemeService.HexBrush(readerPalette.ReaderPageBg),
                BorderBrush = ThemeService.HexBrush(readerPalette.HeaderBorder),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(8, 4, 8, 8),
                Padding = new Thickness(2),
                ClipToBounds = true,
                Child = textBox
            };
            // Column 0 is the text side; it drops to zero width in the PDF-only layout.
            Grid.SetColumn(textPanelBorder, 0);
            contentGrid.Children.Add(textPanelBorder);

            // Lets the user drag the boundary between text and PDF; its column is set to 0 when
            // only one side is shown.
            GridSplitter splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(splitter, 1);
            contentGrid.Children.Add(splitter);

            // ── Right panel: always the PDF ─────────────────────────────
            var embedHost = new System.Windows.Forms.Integration.WindowsFormsHost();
            // A Windows Forms Panel, because the PDF viewer is attached through a native window
            // handle rather than a WPF element.
            System.Windows.Forms.Panel panel = new System.Windows.Forms.Panel();

            embedHost.Child = panel;
            Grid.SetColumn(embedHost, 2);
            contentGrid.Children.Add(embedHost);

            tabGrid.Children.Add(contentGrid);
            tabItem.Content = tabGrid;

            // Escape closes the selection popup
            tabItem.KeyDown += (s, ev) =>
            {
                // Escape is consumed only while the popup is open. This handler is added before
                // the session's KeyDown handler, and marking it handled means the session's
                // handler does not see that key press.
                if (ev.Key == Key.Escape && selectionPopup.IsOpen)
                {
                    selectionPopup.IsOpen = false;
                    ev.Handled = true;
                }
            };

            // Show the sidebars and select the requested one
            TocTabItem.Visibility = Visibility.Visible;
            NotesTabItem.Visibility = Visibility.Visible;
            BookmarksTabItem.Visibility = Visibility.Visible;
            // 380 px is the sidebar width used whenever a book tab is shown; the close handler
            // sets it back to 0.
            SidebarColumn.Width = new GridLength(380);

            if (focusTab == "Notes")
                SidebarTabControl.SelectedItem = NotesTabItem;
            else if (focusTab == "Bookmarks")
                SidebarTabControl.SelectedItem = BookmarksTabItem;
            else
                SidebarTabControl.SelectedItem = TocTabItem;

            // Adding the tab before selecting it lets it load, which raises the Loaded handlers
            // attached below.
            DocumentTabControl.Items.Add(tabItem);
            DocumentTabControl.SelectedItem = tabItem;

            // Configure default view panel columns
            if (isUnicodeOnlyBook)
            {
                // Unicode-only book: fill 100% left panel for Unicode text view
                contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                contentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                contentGrid.ColumnDefinitions[2].Width = new GridLength(0);
                navigationBar.Visibility = Visibility.Visible;
            }
            else if (openSideBySide)
            {
                // Side by side view (PDF + Unicode text shown side-by-side)
                contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                contentGrid.ColumnDefinitions[1].Width = new GridLength(5);
                contentGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                navigationBar.Visibility = Visibility.Visible;
            }
            else
            {
                // Default: PDF view only
                contentGrid.ColumnDefinitions[0].Width = new GridLength(0);
                contentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                contentGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                navigationBar.Visibility = Visibility.Collapsed;
            }

            // Reading Handle creates the Windows Forms window handle if it does not yet exist. The
            // same value is reused by every later viewer call for this tab.
            IntPtr hwnd = panel.Handle;

            // Every 350 ms the viewer's page is read back, while this tab is selected; the session
            // starts and stops the timer.
            var pageTracker = new System.Windows.Threading.DispatcherTimer();
            // 350 ms sets how soon a page change made inside the viewer reaches the session's page
            // state.
            pageTracker.Interval = TimeSpan.FromMilliseconds(350);

            // The page state and the reader's handlers live in a BookReaderSession.
            var session = new BookReaderSession
            {
                mainWindow = this,
                book = book,
                currentPage = currentPage,
                startPdfPage = startPdfPage,
                totalBookPages = totalBookPages,
                finalPdfPath = finalPdfPath,
                isUnicodeOnlyBook = isUnicodeOnlyBook,
                tabItem = tabItem,
                tabGrid = tabGrid,
                contentGrid = contentGrid,
                navigationBar = navigationBar,
                txtPage = txtPage,
                txtTotalPages = txtTotalPages,
                btnEdit = btnEdit,
                btnSave = btnSave,
                textBox = textBox,
                readerPalette = readerPalette,
                selectionPopup = selectionPopup,
                getSelectedCleanText = getSelectedCleanText,
                showSelectionPopupIfNeeded = showSelectionPopupIfNeeded,
                unicodeFontSize = unicodeFontSize,
                highlightHeadings = highlightHeadings,
                tocTitles = tocTitles,
                activeHighlightQuery = activeHighlightQuery,
                panel = panel,
                hwnd = hwnd,
                pageTracker = pageTracker
            };
            // Gives the close button's handler the session's save method.
            saveCurrentPageAction = session.SaveCurrentPage;

            // The Tag returns the live page number, synced from the viewer first. Window_Closing,
            // the tab switch and new notes and bookmarks read it.
            tabItem.Tag = new Func<int>(session.GetCurrentPage);
            // The view toggles re-fit the PDF panel through this.
            contentGrid.Tag = new Action(session.FitPage);
            // Navigation requested when the book is opened again while already open
            tabGrid.Tag = new Action<int, string, bool>(session.NavigateTo);

            // All events of this tab go to its own session, so the page state and handlers stay
            // together per tab. DocumentTabControl.SelectionChanged is window-wide, so each open
            // book's session receives every tab switch.
            textBox.KeyUp += session.OnReaderKeyUp;
            textBox.SelectionChanged += session.OnTextSelectionChanged;
            btnAddNote.Click += session.OnAddNoteClick;
            btnBookmarkPage.Click += session.OnAddBookmarkClick;
            btnAddTocItem.Click += session.OnAddTocItemClick;
            btnTags.Click += session.OnManageTagsClick;
            panel.Resize += session.OnPanelResize;
            pageTracker.Tick += session.OnPageTrackerTick;
            // OnReaderLoaded is attached before the lambda below, so on each Loaded it runs first.
            tabItem.Loaded += session.OnReaderLoaded;
            tabItem.Unloaded += session.OnReaderUnloaded;
            tabItem.KeyDown += session.OnReaderKeyDown;
            // Keyboard paging while the read-only text view or the tab has focus
            tabItem.PreviewKeyDown += session.OnReaderPreviewKeyDown;
            // Subscribed on the shared tab control rather than on this tab, so the session's
            // handler must work out whether its own tab is the one selected.
            DocumentTabControl.SelectionChanged += session.OnDocumentTabSelectionChanged;
            btnNext.Click += session.OnNextPageClick;
            btnPrev.Click += session.OnPreviousPageClick;
            txtPage.KeyDown += session.OnPageBoxKeyDown;
            btnEdit.Click += session.OnEditClick;
            btnSave.Click += session.OnSaveClick;
            btnZoomIn.Click += session.OnFontPlusClick;
            btnZoomOut.Click += session.OnFontMinusClick;
            btnAddWordFile.Click += session.OnImportWordClick;
            btnUnicodeSettings.Click += session.OnRealignUnicodeClick;
            // Fetch the PDF's total page count in the background
            _ = session.LoadPdfInfoAsync();

            // Runs on every Loaded raised by the tab, after the session's own Loaded handler. It
            // loads the current page and brings back the sidebars with the requested tab selected.
            tabItem.Loaded += (s, ev) =>
            {
                session.LoadPage();

                // Bring up the sidebars when the book opens
                SidebarColumn.Width = new GridLength(380);
                TocTabItem.Visibility = Visibility.Visible;
                NotesTabItem.Visibility = Visibility.Visible;
                BookmarksTabItem.Visibility = Visibility.Visible;

                if (focusTab == "Notes")
                    SidebarTabControl.SelectedItem = NotesTabItem;
                else if (focusTab == "Bookmarks")
                    SidebarTabControl.SelectedItem = BookmarksTabItem;
                else
                    SidebarTabControl.SelectedItem = TocTabItem;
            };

            // Posted at Loaded priority so focus is set once the new tab has loaded. The tab's
            // PreviewKeyDown paging then works without a click first.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => tabItem.Focus()));
        }

        /// <summary>
        /// Guards against the controls not existing yet, so the button does nothing until the
        /// window is built.
        /// </summary>
        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            if (DocumentTabControl != null && HomeTab != null)
            {
                DocumentTabControl.SelectedItem = HomeTab;
            }
        }

        private void BtnAuthors_Click(object sender, RoutedEventArgs e)
        {
            // Modal: the dialog shares this window's database and blocks until it is closed.
            AuthorsWindow authorsWin = new AuthorsWindow(_database);
            authorsWin.ShowDialog();
        }

        private void BtnGlobalAddBook_Click(object sender, RoutedEventArgs e)
        {
            // Starts the add-books dialog with an empty list; the library is reloaded only when
            // the dialog returns true.
            var addBooksWindow = new AddBooksWindow(_database, new List<string>());
            if (addBooksWindow.ShowDialog() == true)
                LoadLibrary();
        }
    }
}
