/*
 * Drives the main window's side panels and folder export: a table-of-contents tree, notes and
 * bookmarks lists, and packaging of a library folder as copied PDFs or zipped .umm archives. Most
 * handlers find the book in the selected document tab, call the database, and then rebuild the
 * affected panel from fresh database data instead of editing what is on screen. Tree edits, moves
 * and deletes always finish with RefreshGlobalToc. Export walks the CategoryNode tree on a pool
 * thread and reports progress through a shared ExportContext. The note and bookmark lists can open
 * a book at a page through OpenBookInTab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Views;
using PdfiumViewer;
using System.IO;
using ObsaRex.Services;
using WinForms = System.Windows.Forms;

namespace ObsaRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Identifies the active book by the text of the first TextBlock in the selected tab's Grid
        /// header and looks it up by name. Returns null when no tab is selected, the header has
        /// another shape, or the text is empty.
        /// </summary>
        private Book? GetCurrentActiveBook()
        {
            if (DocumentTabControl.SelectedItem is TabItem selectedTab && selectedTab.Header is Grid grid)
            {
                var title = grid.Children.OfType<TextBlock>().FirstOrDefault()?.Text;
                if (!string.IsNullOrEmpty(title))
                {
                    // The lookup is by display name, so it only finds the book if the tab header
                    // shows the exact name stored in the database.
                    return _database.GetBookByName(title);
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the whole TOC tree from the database on every call. With no bookId it uses the
        /// active book and clears the tree when no book is open.
        /// </summary>
        private void RefreshGlobalToc(int? bookId = null)
        {
            // The TextChanged handler can call this while the window is still loading, before
            // TocTreeView exists.
            if (TocTreeView == null) return;

            if (!bookId.HasValue)
            {
                var curBook = GetCurrentActiveBook();
                if (curBook == null)
                {
                    TocTreeView.ItemsSource = null;
                    return;
                }
                bookId = curBook.Id;
            }

            var tocList = _database.GetBookTOC(bookId.Value);

            var rootNodes = new ObservableCollection<TocNode>();
            var nodeMap = new Dictionary<int, TocNode>();

            // The first pass creates every node before any linking, so a child listed before its
            // parent can still be attached in the second pass.
            foreach (var item in tocList)
            {
                var node = new TocNode { ItemData = item };
                nodeMap[item.Id] = node;
            }

            foreach (var item in tocList)
            {
                // An item whose parent id is missing or does not match any row of this book
                // becomes a root. Children are added in the order the database returned them.
                if (item.ParentId.HasValue && nodeMap.ContainsKey(item.ParentId.Value))
                {
                    nodeMap[item.ParentId.Value].Children.Add(nodeMap[item.Id]);
                }
                else
                {
                    rootNodes.Add(nodeMap[item.Id]);
                }
            }

            // Filter if search text exists
            var query = TocSearchBox?.Text?.ToLower();
            // Only roots that match, or contain a match, are kept. Their Children collections are
            // not pruned, so a kept node still holds every descendant, and matching branches are
            // only marked expanded.
            if (!string.IsNullOrWhiteSpace(query))
            {
                var filteredRoot = new ObservableCollection<TocNode>();
                foreach (var node in rootNodes)
                {
                    if (FilterTocNode(node, query))
                    {
                        filteredRoot.Add(node);
                    }
                }
                TocTreeView.ItemsSource = filteredRoot;
                return;
            }

            TocTreeView.ItemsSource = rootNodes;
        }

        /// <summary>
        /// Returns true when this node's title or any descendant's title contains the query after
        /// Arabic normalization. It sets IsExpanded on every node on such a path so the match shows
        /// when the tree renders.
        /// </summary>
        private bool FilterTocNode(TocNode node, string query)
        {
            bool match = node.ItemData?.Title != null && ArabicTextHelper.ContainsNormalized(node.ItemData.Title, query);
            
            bool childMatch = false;
            // The loop does not stop at the first matching child, so every matching branch below
            // this node gets expanded, not just the first one.
            foreach (var child in node.Children)
            {
                if (FilterTocNode(child, query))
                {
                    childMatch = true;
                }
            }

            if (match || childMatch)
            {
                node.IsExpanded = true;
                return true;
            }

            return false;
        }

        private void TocSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke re-reads the TOC from the database and rebuilds the tree with the
            // new filter.
            RefreshGlobalToc();
        }

        private void TocTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TocNode node)
            {
                // Selecting a node navigates only for a leaf entry with a positive page. Folders
                // and page-0 entries just select.
                if (node.ItemData.IsFolder == 0 && node.ItemData.PageNumber > 0)
                {
                    var currentBook = GetCurrentActiveBook();
                    if (currentBook != null)
                    {
                        OpenBookInTab(currentBook, node.ItemData.PageNumber, "TOC", false);
                    }
                }
            }
        }

        private void TocTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click skips the page check used on selection, so a leaf with page 0 or below
            // is still passed to OpenBookInTab.
            if (TocTreeView.SelectedItem is TocNode node && node.ItemData.IsFolder == 0)
            {
                var currentBook = GetCurrentActiveBook();
                if (currentBook != null)
                {
                    OpenBookInTab(currentBook, node.ItemData.PageNumber, "TOC", false);
                }
            }
        }

        private void BtnAddToc_Click(object sender, RoutedEventArgs e)
        {
            var activeBook = GetCurrentActiveBook();
            if (activeBook == null)
            {
                MessageBox.Show("کوئی کتاب کھلی نہیں ہے", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dialog opens with page 1, title "New Item" and folder unchecked as defaults.
            var dlg = new AddTocItemWindow(1, "New Item", false) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var tocItem = new TocItem
                {
                    BookId = activeBook.Id,
                    Title = dlg.ItemTitle,
                    PageNumber = dlg.PageNumber,
                    IsFolder = dlg.IsFolder ? 1 : 0
                };

                // The new item goes inside the selected node only if that node is a folder. If
                // nothing is selected or a leaf is selected, ParentId stays unset and the item is
                // added as a root.
                if (TocTreeView.SelectedItem is TocNode selectedNode && selectedNode.ItemData.IsFolder == 1)
                {
                    tocItem.ParentId = selectedNode.ItemData.Id;
                }

                _database.AddTocItem(tocItem);
                // The tree is rebuilt from the database, so the new item appears wherever its
                // stored order puts it.
                RefreshGlobalToc();
            }
        }

        /// <summary>
        /// Opens the bulk dialog modelessly and handles the result when it closes. The book is
        /// fixed when the button is clicked, but the parent folder is read from the tree selection
        /// at close time.
        /// </summary>
        private void BtnBulkAddToc_Click(object sender, RoutedEventArgs e)
        {
            var book = GetCurrentActiveBook();
            if (book == null)
            {
                MessageBox.Show("کوئی کتاب کھلی نہیں ہے", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new BulkAddTocWindow();
            dlg.Closed += (s, ev) => 
            {
                if (dlg.IsSaved)
                {
                    int? currentParentId = null;
                    if (TocTreeView.SelectedItem is TocNode selectedNode && selectedNode.ItemData.IsFolder == 1)
                    {
                        currentParentId = selectedNode.ItemData.Id;
                    }

                    // Folders hang under the base parent, and entries hang under the most recent
                    // folder from this batch. Example with a folder F selected and lines A
                    // (folder), x, y, B (folder), z: A and B go under F, x and y under A, and z
                    // under B.
                    int? currentLevel1Id = currentParentId;

                    foreach (var item in dlg.ParsedItems)
                    {
                        var tocItem = new TocItem
                        {
                            BookId = book.Id,
                            Title = item.Title,
                            PageNumber = item.Page ?? 1,
                            IsFolder = item.IsFolder ? 1 : 0
                        };

                        if (item.IsFolder)
                        {
                            tocItem.ParentId = currentParentId;
                        }
                        else
                        {
                            tocItem.ParentId = currentLevel1Id;
                        }

                        // Items are inserted one at a time because a folder's new id is needed as
                        // the parent of the entries that follow it.
                        int id = _database.AddTocItem(tocItem);

                        if (item.IsFolder)
                        {
                            currentLevel1Id = id;
                        }
                    }
                    
                    RefreshGlobalToc();
                }
            };
            dlg.Show();
        }

        /// <summary>
        /// Lets the user pick export formats and a target directory, then exports the folder from
        /// the context menu item's Tag on a pool thread while a progress window is shown.
        /// </summary>
        private async void MenuExportFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode folderNode))
            {
                return;
            }

            var exportOptions = new ExportOptionsWindow { Owner = this };
            if (exportOptions.ShowDialog() != true)
            {
                return;
            }

            using var dlg = new WinForms.FolderBrowserDialog();
            dlg.Description = "ایکسپورٹ کے لیے فولڈر منتخب کریں";
            if (dlg.ShowDialog() == WinForms.DialogResult.OK)
            {
                string targetFolder = dlg.SelectedPath;
                var progressWindow = new ProgressWindow { Owner = this };

                // Options are read into locals on the UI thread so the background work does not
                // touch the dialog.
                bool exportPdf = exportOptions.ExportPdf;
                bool exportUmm = exportOptions.ExportUmm;
                bool includePdfInUmm = exportOptions.IncludePdfInUmm;

                // The total counts the folder's books once for each chosen format, e.g. 12 books
                // with both formats checked gives 24 steps.
                int totalCount = CountBooks(folderNode);
                int totalItems = 0;
                if (exportPdf) totalItems += totalCount;
                if (exportUmm) totalItems += totalCount;

                var context = new ExportContext
                {
                    TotalItems = totalItems,
                    ProcessedItems = 0,
                    ProgressPercentage = progressWindow.ProgressPercentage,
                    ProgressMessage = progressWindow.ProgressMessage
                };

                progressWindow.Show();

                try
                {
                    await Task.Run(() =>
                    {
                        // If UMM is chosen, only the folder-level UMM archive is produced. The PDF
                        // tree export runs only when UMM is not chosen.
                        if (exportUmm)
                        {
                            ExportFolderAsUmm(folderNode, targetFolder, includePdfInUmm, context);
                        }
                        else if (exportPdf)
                        {
                            ExportFolderHierarchy(folderNode, targetFolder, true, false, false, context);
                        }
                        context.ProgressPercentage?.Report(100);
                    });
                    // Awaiting brings control back to the UI thread, so success or the exception
                    // message is reported to the window from there.
                    progressWindow.ReportSuccess("کامیابی سے ایکسپورٹ ہو گئی!");
                }
                catch (Exception ex)
                {
                    progressWindow.ReportError("خرابی: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Recreates the category tree as directories under parentPath, one named after each node.
        /// It copies each book's resolved PDF into its folder as "&lt;book name&gt;.pdf",
        /// overwriting any file already there, and can also write a per-book .umm next to it.
        /// </summary>
        private void ExportFolderHierarchy(CategoryNode node, string parentPath, bool exportPdf, bool exportUmm, bool includePdfInUmm, ExportContext context)
        {
            string currentPath = Path.Combine(parentPath, node.Name);
            if (!Directory.Exists(currentPath))
            {
                Directory.CreateDirectory(currentPath);
            }

            // The folder's directory is created before this check, so an empty category still
            // produces an empty directory.
            if (node.Items == null) return;

            foreach (var child in node.Items)
            {
                if (child is BookNode bookNode && bookNode.BookData != null)
                {
                    string pdfPath = PdfPathHelper.ResolvePdfPath(bookNode.BookData, _database);
                    // A book whose PDF cannot be resolved or is missing on disk is skipped
                    // silently and reports no progress for either format.
                    if (!string.IsNullOrEmpty(pdfPath) && File.Exists(pdfPath))
                    {
                        if (exportPdf)
                        {
                            context.ReportProgress("پی ڈی ایف: " + bookNode.BookData.Name);
                            string targetPdfPath = Path.Combine(currentPath, bookNode.BookData.Name + ".pdf");
                            File.Copy(pdfPath, targetPdfPath, true);
                        }
                        
                        if (exportUmm)
                        {
                            context.ReportProgress("یو ایم ایم: " + bookNode.BookData.Name);
                            ExportBookAsUmm(bookNode.BookData, currentPath, includePdfInUmm);
                        }
                    }
                }
                else if (child is CategoryNode subFolder)
                {
                    ExportFolderHierarchy(subFolder, currentPath, exportPdf, exportUmm, includePdfInUmm, context);
                }
            }
        }

        /// <summary>
        /// Builds one book's .umm archive: a zip of a temporary directory holding metadata.json,
        /// which has the book and its TOC rows, and, if requested, the PDF as book.pdf.
        /// </summary>
        private void ExportBookAsUmm(Book book, string targetFolder, bool includePdf)
        {
            string ummPath = Path.Combine(targetFolder, book.Name + ".umm");
            // ZipFile.CreateFromDirectory throws when the destination already exists, so an
            // earlier archive with the same name is removed first.
            if (File.Exists(ummPath))
            {
                File.Delete(ummPath);
            }

            // A GUID-named temp directory keeps concurrent or leftover exports from mixing files.
            string tempDir = Path.Combine(Path.GetTempPath(), "VelvivioExport_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            try
            {
                if (includePdf)
                {
                    var tempPdfPath = Path.Combine(tempDir, "book.pdf");
                    // This copies from book.Path directly, unlike the folder exports, which go
                    // through PdfPathHelper.ResolvePdfPath.
                    File.Copy(book.Path, tempPdfPath, true);
                }

                var tocList = _database.GetBookTOC(book.Id);
                var ummPackageData = new UmmPackageData
                {
                    Book = book,
                    TocItems = tocList
                };

                var jsonContent = System.Text.Json.JsonSerializer.Serialize(ummPackageData);
                File.WriteAllText(Path.Combine(tempDir, "metadata.json"), jsonContent);

                System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, ummPath);
            }
            finally
            {
                // The temp directory is removed whether zipping succeeded or threw, and any
                // exception still propagates to the caller.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
        }

        /// <summary>
        /// Opens the edit dialog pre-filled from the node, including whether it is a folder. On
        /// save it writes the changes into the node's TocItem, persists them, and rebuilds the
        /// tree.
        /// </summary>
        private void MenuEditToc_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem)) return;
            if (!(menuItem.DataContext is TocNode node)) return;

            var dlg = new AddTocItemWindow(node.ItemData.PageNumber, node.ItemData.Title, node.ItemData.IsFolder == 1) { Owner = this };
            // Subscribing before ShowDialog ensures the handler is attached when the modal dialog
            // closes.
            dlg.Closed += (s, ev) =>
            {
                if (dlg.IsSaved)
                {
                    // The node's own TocItem is changed before UpdateTocItem, so the object on
                    // screen and the one sent to the database are the same instance.
                    node.ItemData.Title = dlg.ItemTitle;
                    node.ItemData.PageNumber = dlg.PageNumber;
                    node.ItemData.IsFolder = dlg.IsFolder ? 1 : 0;

                    _database.UpdateTocItem(node.ItemData);
                    RefreshGlobalToc();
                }
            };
            dlg.ShowDialog();
        }

        private void MenuDeleteToc_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem)) return;
            if (!(menuItem.DataContext is TocNode node)) return;

            // Nothing is deleted unless the user answers Yes. The tree is then rebuilt from the
            // database, so whatever DeleteTocItem removes disappears together.
            if (MessageBox.Show($"کیا آپ واقعی '{node.ItemData.Title}' کو حذف کرنا چاہتے ہیں؟", "حذف کریں", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _database.DeleteTocItem(node.ItemData.Id);
                RefreshGlobalToc();
            }
        }

        private void MenuMoveUpToc_Click(object sender, RoutedEventArgs e)
        {
            MoveTocItem(sender, -1);
        }

        private void MenuMoveDownToc_Click(object sender, RoutedEventArgs e)
        {
            MoveTocItem(sender, 1);
        }

        /// <summary>
        /// Moves a TOC entry one place among its siblings, with direction -1 for up and +1 for
        /// down. It swaps the stored sort orders of the entry and its neighbour, then rebuilds the
        /// tree.
        /// </summary>
        private void MoveTocItem(object? sender, int direction)
        {
            if (!(sender is MenuItem menuItem)) return;
            if (!(menuItem.DataContext is TocNode node)) return;

            ObservableCollection<TocNode>? siblings = null;
            // A parent id of null or 0 is treated as top level, so the siblings are the tree's
            // root collection.
            if (node.ItemData.ParentId == null || node.ItemData.ParentId == 0)
            {
                siblings = TocTreeView.ItemsSource as ObservableCollection<TocNode>;
            }
            else
            {
                // Siblings come from the tree as displayed. While a search filter is active, the
                // root list is the filtered one, so the neighbour is whichever root is shown next
                // to it.
                var rootNodes = TocTreeView.ItemsSource as ObservableCollection<TocNode>;
                var parentNode = FindTocNodeById(rootNodes, node.ItemData.ParentId.Value);
                if (parentNode != null)
                {
                    siblings = parentNode.Children;
                }
            }

            if (siblings != null)
            {
                int index = siblings.IndexOf(node);
                if (index >= 0)
                {
                    int swapIndex = index + direction;
                    // Moving the first item up or the last item down falls outside the list and
                    // does nothing. For example, index 0 with direction -1 gives swapIndex -1.
                    if (swapIndex >= 0 && swapIndex < siblings.Count)
                    {
                        var swapNode = siblings[swapIndex];
                        // Both ids and both current sort orders are passed so the database can
                        // exchange the two values. Order in the tree changes only after the
                        // refresh re-reads them.
                        _database.SwapTocItemOrder(node.ItemData.Id, node.ItemData.SortOrder, swapNode.ItemData.Id, swapNode.ItemData.SortOrder);
                        
                        RefreshGlobalToc();
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search through the displayed tree that returns the first node with the given
        /// id, or null.
        /// </summary>
        private TocNode? FindTocNodeById(ObservableCollection<TocNode>? nodes, int id)
        {
            if (nodes == null) return null;
            foreach (var node in nodes)
            {
                if (node.ItemData.Id == id) return node;
                var found = FindTocNodeById(node.Children, id);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Packs an entire category into one archive named after it. The archive holds
        /// metadata_folder.json, with every book and its TOC collected from all subfolders, and,
        /// optionally, a pdfs directory.
        /// </summary>
        private void ExportFolderAsUmm(CategoryNode rootNode, string targetFolder, bool includePdf, ExportContext context)
        {
            string ummPath = Path.Combine(targetFolder, rootNode.Name + ".umm");
            if (File.Exists(ummPath))
            {
                File.Delete(ummPath);
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "VelvivioFolderExport_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            string pdfsDir = Path.Combine(tempDir, "pdfs");
            // The pdfs subdirectory exists only when PDFs are included. CollectFolderData writes
            // into it only under the same flag.
            if (includePdf)
            {
                Directory.CreateDirectory(pdfsDir);
            }

            try
            {
                var folderPackageData = new UmmFolderPackageData();
                CollectFolderData(rootNode, folderPackageData, tempDir, includePdf, context);

                // Indented JSON is used here, while the single-book export writes compact JSON.
                var jsonContent = System.Text.Json.JsonSerializer.Serialize(folderPackageData, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(tempDir, "metadata_folder.json"), jsonContent);

                System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, ummPath);
            }
            finally
            {
                if (Directory.Exists(tempDir))
                {
                    // Cleanup errors are swallowed so a failed temp delete neither masks an
                    // exception from the export nor turns a finished archive into a reported
                    // failure.
                    try { Directory.Delete(tempDir, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Recursively gathers every book under the node into the flat Books list and the BooksToc
        /// map keyed by book id. Subfolders are walked but add nothing of their own, so the
        /// category structure is not recorded here.
        /// </summary>
        private void CollectFolderData(CategoryNode node, UmmFolderPackageData packageData, string tempDir, bool includePdf, ExportContext context)
        {
            if (node.Items == null) return;

            foreach (var child in node.Items)
            {
                if (child is BookNode bookNode && bookNode.BookData != null)
                {
                    context.ReportProgress("ڈیٹا اکٹھا ہو رہا ہے: " + bookNode.BookData.Name);
                    // A book reached twice is added to Books twice, while its BooksToc entry is
                    // simply overwritten with the same id.
                    packageData.Books.Add(bookNode.BookData);

                    var tocItems = _database.GetBookTOC(bookNode.BookData.Id);
                    // The TOC is stored even when the book's PDF is missing or PDFs are excluded.
                    packageData.BooksToc[bookNode.BookData.Id] = tocItems;

                    string pdfPath = PdfPathHelper.ResolvePdfPath(bookNode.BookData, _database);
                    if (includePdf && !string.IsNullOrEmpty(pdfPath) && File.Exists(pdfPath))
                    {
                        context.ReportProgress("پی ڈی ایف کاپی ہو رہی ہے: " + bookNode.BookData.Name);
                        // PDFs are named by book id, not title, so two books with the same name
                        // cannot overwrite each other inside the archive.
                        string pdfTargetPath = Path.Combine(tempDir, "pdfs", bookNode.BookData.Id + ".pdf");
                        File.Copy(pdfPath, pdfTargetPath, true);
                    }
                }
                else if (child is CategoryNode subFolder)
                {
                    CollectFolderData(subFolder, packageData, tempDir, includePdf, context);
                }
            }
        }

        private void BtnGlobalNotes_Click(object sender, RoutedEventArgs e)
        {
            // The notes window is modal. Its callback opens the chosen note's book, looked up by
            // name, at the note's page.
            var win = new AllNotesWindow(_database) { Owner = this };
            win.OnNavigateToNote = (bookName, pageNum) =>
            {
                var book = _database.GetBookByName(bookName);
                if (book != null)
                {
                    OpenBookInTab(book, pageNum, "Notes");
                }
            };
            win.ShowDialog();

            // Refresh sidebar notes if active book is open
            var activeBook = GetCurrentActiveBook();
            // Notes may have been edited in the dialog, so the sidebar is reloaded for whichever
            // book is active once it closes.
            if (activeBook != null)
            {
                LoadSidebarNotes(activeBook.Id);
            }
        }

        private void BtnAddNote_Click(object sender, RoutedEventArgs e)
        {
            CreateNoteForCurrentPage();
        }

        private void SidebarNotesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the selected note in the editor and saves it only if the editor reports IsSaved.
        /// Clearing the selection lets the same note be picked again.
        /// </summary>
        private void SidebarNotesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SidebarNotesList.SelectedItem is Note note)
            {
                var editor = new NoteEditorWindow(note) { Owner = this };
                editor.ShowDialog();
                if (editor.IsSaved)
                {
                    _database.UpdateNote(editor.CurrentNote);
                    LoadSidebarNotes(note.BookId);
                }
                SidebarNotesList.SelectedItem = null;
            }
        }

        /// <summary>
        /// Separates single from double clicks on a note. A double click opens the editor at once,
        /// while a single click navigates only if no second click follows within 300 ms.
        /// </summary>
        private void SidebarNotesList_MouseSingleClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            if (source == null) return;
            var note = source.DataContext as Note;
            if (note == null) return;

            if (e.ClickCount == 2)
            {
                // The second click of a double click cancels the navigation queued by the first.
                // With clicks at 0 ms and 200 ms, the timer is stopped before it fires at 300 ms,
                // so only the editor opens.
                _noteClickTimer?.Stop();
                _pendingClickNote = null;

                var editor = new NoteEditorWindow(note) { Owner = this };
                editor.ShowDialog();
                if (editor.IsSaved)
                {
                    _database.UpdateNote(editor.CurrentNote);
                    LoadSidebarNotes(note.BookId);
                }
                SidebarNotesList.SelectedItem = null;
                e.Handled = true;
                return;
            }

            if (e.ClickCount == 1)
            {
                _pendingClickNote = note;

                // The timer and its Tick handler are created once and reused, so the handler is
                // never attached twice.
                if (_noteClickTimer == null)
                {
                    _noteClickTimer = new System.Windows.Threading.DispatcherTimer();
                    _noteClickTimer.Interval = TimeSpan.FromMilliseconds(300);
                    _noteClickTimer.Tick += (ts, te) =>
                    {
                        // Stopping first makes each countdown fire only once. The note is taken
                        // and cleared before navigating, so a later tick has nothing to act on.
                        _noteClickTimer.Stop();
                        if (_pendingClickNote != null)
                        {
                            var pendingNote = _pendingClickNote;
                            _pendingClickNote = null;

                            var activeBook = GetCurrentActiveBook();
                            // If the note belongs to the active book, that Book object is reused.
                            // Otherwise the book is loaded by id, and nothing happens if it no
                            // longer exists.
                            if (activeBook != null && activeBook.Id == pendingNote.BookId)
                            {
                                OpenBookInTab(activeBook, pendingNote.PageNumber, "Notes");
                            }
                            else
                            {
                                var book = _database.GetBookById(pendingNote.BookId);
                                if (book != null)
                                {
                                    OpenBookInTab(book, pendingNote.PageNumber, "Notes");
                                }
                            }
                            SidebarNotesList.SelectedItem = null;
                        }
                    };
                }

                // Restarting on each click means navigation happens 300 ms after the last single
                // click, using the most recently clicked note.
                _noteClickTimer.Stop();
                _noteClickTimer.Start();
            }
        }

        private void BtnViewNote_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is Note note)) return;

            // The press also reached the list's single-click navigation; the popup takes its place.
            _noteClickTimer?.Stop();
            _pendingClickNote = null;

            var popup = new NotePopupWindow(note) { Owner = this };
            popup.ShowDialog();
            // The popup saves nothing itself. This handler persists CurrentNote and reloads the
            // sidebar only when NeedsUpdate is set.
            if (popup.NeedsUpdate)
            {
                _database.UpdateNote(popup.CurrentNote);
                LoadSidebarNotes(note.BookId);
            }
        }

        /// <summary>
        /// Creates a note for the active book at the page the selected tab reports, and saves it
        /// only when the editor is confirmed.
        /// </summary>
        private void CreateNoteForCurrentPage()
        {
            var activeBook = GetCurrentActiveBook();
            if (activeBook == null)
            {
                MessageBox.Show("پہلے کوئی کتاب کھولیں۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int currentPageNum = 1;
            // The selected tab's Tag is expected to be a function returning its current page. If
            // it is not, the note defaults to page 1.
            if (DocumentTabControl.SelectedItem is TabItem selectedTab && selectedTab.Tag is Func<int> getPageFunc)
            {
                currentPageNum = getPageFunc();
            }

            var newNote = new Note
            {
                BookId = activeBook.Id,
                BookName = activeBook.Name,
                PageNumber = currentPageNum
            };

            var win = new NoteEditorWindow(newNote) { Owner = this };
            win.ShowDialog();
            if (win.IsSaved)
            {
                _database.AddNote(win.CurrentNote);
                LoadSidebarNotes(activeBook.Id);
                // The toast is shown only after a save and lasts two seconds.
                MainSnackbar.MessageQueue?.Enqueue("نوٹ محفوظ ہو گیا۔", null, null, null, false, true, TimeSpan.FromSeconds(2));
            }
        }

        // Bookmark sidebar logic
        private void LoadSidebarBookmarks(int bookId)
        {
            // The bookmarks list is replaced with a fresh database query for this book.
            var bookmarks = _database.GetBookmarksForBook(bookId);
            SidebarBookmarksList.ItemsSource = bookmarks;
            BookmarksTabItem.Visibility = Visibility.Visible; // Keep visible
        }

        private void CreateBookmarkForCurrentPage()
        {
            var activeBook = GetCurrentActiveBook();
            if (activeBook == null)
            {
                MessageBox.Show("پہلے کوئی کتاب کھولیں۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int currentPageNum = 1;
            if (DocumentTabControl.SelectedItem is TabItem selectedTab && selectedTab.Tag is Func<int> getPageFunc)
            {
                currentPageNum = getPageFunc();
            }

            // The dialog receives the database and does the saving itself. This method only
            // reloads the list and shows a toast when IsSaved is true.
            var dialog = new AddBookmarkDialog(_database, activeBook.Id, activeBook.Name, currentPageNum, "") { Owner = this };
            dialog.ShowDialog();

            if (dialog.IsSaved)
            {
                LoadSidebarBookmarks(activeBook.Id);
                MainSnackbar.MessageQueue?.Enqueue("بُک مارک محفوظ ہو گیا۔", null, null, null, false, true, TimeSpan.FromSeconds(2));
            }
        }

        private void BtnAddBookmark_Click(object sender, RoutedEventArgs e)
        {
            CreateBookmarkForCurrentPage();
        }

        /// <summary>
        /// Unlike the notes list, a bookmark click navigates immediately with no double-click
        /// delay. Marking the event handled keeps the list from processing the click further.
        /// </summary>
        private void SidebarBookmarksList_MouseSingleClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            if (source == null) return;
            var bookmark = source.DataContext as Bookmark;
            if (bookmark == null) return;

            var activeBook = GetCurrentActiveBook();
            // Reuses the active Book when the bookmark belongs to it, and otherwise loads the book
            // by id, doing nothing if it is gone.
            if (activeBook != null && activeBook.Id == bookmark.BookId)
            {
                OpenBookInTab(activeBook, bookmark.PageNumber, "Bookmarks");
            }
            else
            {
                var book = _database.GetBookById(bookmark.BookId);
                if (book != null)
                {
                    OpenBookInTab(book, bookmark.PageNumber, "Bookmarks");
                }
            }
            SidebarBookmarksList.SelectedItem = null;
            e.Handled = true;
        }

        private void BtnGlobalBookmarks_Click(object sender, RoutedEventArgs e)
        {
            // The bookmarks window reports a book name and page, which are resolved back to a book
            // by name before opening.
            var win = new BookmarksWindow(_database) { Owner = this };
            win.OnNavigateToBookmark = (bookName, pageNum) =>
            {
                var book = _database.GetBookByName(bookName);
                if (book != null)
                {
                    OpenBookInTab(book, pageNum, "Bookmarks");
                }
            };
            win.ShowDialog();

            // Bookmarks may have been added or removed in the window, so the sidebar is reloaded
            // for the active book afterwards.
            var activeBook = GetCurrentActiveBook();
            if (activeBook != null)
            {
                LoadSidebarBookmarks(activeBook.Id);
            }
        }

        private void BtnGlobalTags_Click(object sender, RoutedEventArgs e)
        {
            var win = new TagManagerWindow(_database) { Owner = this };
            // Tag navigation opens the book with "TOC" as the source label, and no sidebar is
            // reloaded after the window closes.
            win.OnNavigateToItem = (bookName, pageNum) =>
            {
                var book = _database.GetBookByName(bookName);
                if (book != null)
                {
                    OpenBookInTab(book, pageNum, "TOC");
                }
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Calls each open tab's page function while the window closes, discarding the results.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                foreach (var item in DocumentTabControl.Items)
                {
                    // Only tabs whose Tag is a Func<int> are called. Any exception is swallowed so
                    // a failing tab cannot stop the window from closing.
                    if (item is TabItem tab && tab.Tag is Func<int> getPageFunc)
                    {
                        getPageFunc();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
