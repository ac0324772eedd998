/*
 * Handles the main window's library and home-screen actions. Context-menu commands on book nodes
 * write favorite, shelf, metadata and delete changes through _database, then reload either the
 * home lists or the whole library. LoadLibrary rebuilds _allCategories from the database, binds it
 * to the tree, and builds a deduplicated book list for a new search dialog whose callbacks open
 * tabs. SearchBox_TextChanged binds the tree to filtered copies made by the recursive FilterNode,
 * and clearing the query rebinds the stored tree. Home cards and the modal dialogs find books
 * through FindBookById, which prefers the Book instance already in the loaded tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Net.Http;
using System.Collections.ObjectModel;
using MaterialDesignThemes.Wpf;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;
using PdfiumViewer;

namespace ObsaRex
{
    public partial class MainWindow : Window
    {
        private void MenuToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            // Each menu handler reads its BookNode from the MenuItem's Tag and does nothing when
            // there is no tag or the node has no BookData, such as a node that only groups
            // volumes.
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                // The returned bool is the favorite state after the toggle, so true picks the
                // "added" message and false picks the "removed" one.
                bool isFav = _database.ToggleFavorite(node.BookData.Id);
                string msg = isFav ? "کتاب '" + node.BookData.Name + "' کو پسندیدہ میں شامل کر دیا گیا۔" : "کتاب '" + node.BookData.Name + "' کو پسندیدہ سے خارج کر دیا گیا۔";
                ShowMainSnackbar(msg);
                // Only the home lists are reloaded here, not the library tree.
                LoadHomeScreenData();
            }
        }

        private void MenuSetShelfReading_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                // The three shelf handlers differ only in this status string and their message
                // text.
                _database.SetBookShelfStatus(node.BookData.Id, "Reading");
                ShowMainSnackbar("کتاب '" + node.BookData.Name + "' کو 'زیرِ مطالعہ' میں شامل کر دیا گیا۔");
                LoadHomeScreenData();
            }
        }

        private void MenuSetShelfPlanToRead_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                _database.SetBookShelfStatus(node.BookData.Id, "PlanToRead");
                ShowMainSnackbar("کتاب '" + node.BookData.Name + "' کو 'پڑھنی ہے (ارادہ)' میں شامل کر دیا گیا۔");
                LoadHomeScreenData();
            }
        }

        private void MenuSetShelfCompleted_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                _database.SetBookShelfStatus(node.BookData.Id, "Completed");
                ShowMainSnackbar("کتاب '" + node.BookData.Name + "' کو 'پڑھ لی ہے (مکمل)' میں شامل کر دیا گیا۔");
                LoadHomeScreenData();
            }
        }

        private void MenuRemoveFromShelf_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                // Removing from the shelf follows the same pattern: database write, snackbar, home
                // reload.
                _database.RemoveFromShelf(node.BookData.Id);
                ShowMainSnackbar("کتاب '" + node.BookData.Name + "' کو الماری سے خارج کر دیا گیا۔");
                LoadHomeScreenData();
            }
        }

        private void MenuEditBook_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                // The edit dialog starts with the current name, author and publisher, and it is
                // owned by this window so it stays on top of it.
                var win = new EditBookWindow(node.BookData.Name, node.BookData.Author, node.BookData.Publisher) { Owner = this };
                if (win.ShowDialog() == true)
                {
                    // Values are written only when the dialog returns true, so cancelling or
                    // closing it leaves the record unchanged.
                    _database.UpdateBookMetadata(node.BookData.Id, win.BookName, win.Author, win.Publisher);
                    // The whole library is reloaded because the name and author appear in the tree
                    // and in the search cache's deduplication key, and LoadLibrary also replaces
                    // the search dialog.
                    LoadLibrary();
                }
            }
        }

        private void MenuDeleteBook_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is BookNode node && node.BookData != null)
            {
                var res = MessageBox.Show($"کیا آپ واقعی کتاب '{node.BookData.Name}' کو مکتبہ سے حذف کرنا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes leaves the book in place.
                if (res == MessageBoxResult.Yes)
                {
                    _database.DeleteBook(node.BookData.Id);
                    LoadLibrary();
                }
            }
        }

        /// <summary>
        /// A home card opens its book at the page it was last read on.
        /// </summary>
        private void HomeBookCard_Click(object sender, RoutedEventArgs e)
        {
            // The property pattern matches only a Button whose Tag is a RecentBook, and it binds
            // that tag to recent in the same step.
            if (sender is System.Windows.Controls.Button { Tag: RecentBook recent })
            {
                // The tree's own Book instance is preferred, and ToBook is the fallback when the
                // library is not loaded or the id is not in it; the tab opens at the stored last
                // page.
                OpenBookInTab(FindBookById(recent.BookId) ?? recent.ToBook(), recent.LastPage);
            }
            else if (sender is System.Windows.Controls.Button { Tag: BookShelfItem shelfItem })
            {
                OpenBookInTab(FindBookById(shelfItem.BookId) ?? shelfItem.ToBook(), shelfItem.LastPage);
            }
        }

        private void BtnAllRecentBooks_Click(object sender, RoutedEventArgs e)
        {
            var win = new RecentBooksWindow(_database) { Owner = this };
            // The callback is set before ShowDialog because books are opened while the modal
            // dialog is still showing.
            win.OnOpenBook = (book, page) => OpenBookInTab(FindBookById(book.Id) ?? book, page);
            win.ShowDialog();
            // The home lists are reloaded after the dialog closes, so any changes it made through
            // the database it was given are shown.
            LoadHomeScreenData();
        }

        private void BtnShelf_Click(object sender, RoutedEventArgs e)
        {
            var win = new FavoritesWindow(_database) { Owner = this };
            win.OnOpenBook = (book, page) => OpenBookInTab(FindBookById(book.Id) ?? book, page);
            win.ShowDialog();
            LoadHomeScreenData();
        }

        public void LoadHomeScreenData()
        {
            try
            {
                // At most 8 recent books are shown, and the empty-state panel and the list are
                // always given opposite visibility.
                var recentBooks = _database.GetRecentBooks(8);
                HomeRecentBooksControl.ItemsSource = recentBooks;
                HomeRecentEmptyState.Visibility = recentBooks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                HomeRecentBooksControl.Visibility = recentBooks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

                // All shelf items are fetched and then cut to the first 8.
                var shelfBooks = _database.GetShelfItems().Take(8).ToList();
                HomeShelfBooksControl.ItemsSource = shelfBooks;
                HomeShelfEmptyState.Visibility = shelfBooks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                HomeShelfBooksControl.Visibility = shelfBooks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Load errors are shown as a four-second snackbar message, and nothing is shown
                // when the snackbar has no message queue.
                MainSnackbar.MessageQueue?.Enqueue("خرابی: " + ex.Message, null, null, null, false, true, TimeSpan.FromSeconds(4));
            }
        }

        private Book FindBookById(int id)
        {
            // Returns null before the library has loaded, and the top-level categories are
            // searched in order so the first match wins.
            if (_allCategories == null)
                return null;
            foreach (var cat in _allCategories)
            {
                var book = FindBookInNode(cat, id);
                if (book != null)
                    return book;
            }
            return null;
        }

        /// <summary>
        /// A depth-first search in which a BookNode's own BookData is checked before its Volumes,
        /// so an id can match either a single book or one volume.
        /// </summary>
        private Book FindBookInNode(CategoryNode catNode, int id)
        {
            foreach (var item in catNode.Items)
            {
                if (item is CategoryNode childCat)
                {
                    var found = FindBookInNode(childCat, id);
                    if (found != null)
                        return found;
                }
                else if (item is BookNode bookNode)
                {
                    if (bookNode.BookData != null && bookNode.BookData.Id == id)
                        return bookNode.BookData;
                    if (bookNode.Volumes != null)
                    {
                        foreach (var vol in bookNode.Volumes)
                        {
                            if (vol.BookData != null && vol.BookData.Id == id)
                                return vol.BookData;
                        }
                    }
                }
            }
            return null;
        }

        private List<Book> GetAllBooks(IEnumerable<CategoryNode> categories)
        {
            var all = new List<Book>();
            // A null input gives an empty list, never null.
            if (categories == null)
                return all;
            foreach (var cat in categories)
            {
                CollectBooks(cat, all);
            }
            return all;
        }

        /// <summary>
        /// Walks the tree the same way FindBookInNode does but keeps every book; a node with both
        /// BookData and Volumes adds all of them.
        /// </summary>
        private void CollectBooks(CategoryNode cat, List<Book> books)
        {
            if (cat.Items == null) return;
            foreach (var item in cat.Items)
            {
                if (item is CategoryNode childCat)
                {
                    CollectBooks(childCat, books);
                }
                else if (item is BookNode bookNode)
                {
                    if (bookNode.BookData != null)
                    {
                        books.Add(bookNode.BookData);
                    }
                    if (bookNode.Volumes != null)
                    {
                        foreach (var vol in bookNode.Volumes)
                        {
                            if (vol.BookData != null)
                                books.Add(vol.BookData);
                        }
                    }
                }
            }
        }

        private void LoadLibrary()
        {
            try
            {
                // Each load builds a new collection, replacing any filtered view that was bound to
                // the tree before.
                _allCategories = new ObservableCollection<CategoryNode>(_database.GetLibraryTree());
                LibraryTreeView.ItemsSource = _allCategories;
                RefreshLibraryAvailability();

                // Deduplicate books for searching
                var dict = new Dictionary<string, Book>();
                var allBooks = GetAllBooks(_allCategories);
                foreach (var b in allBooks)
                {
                    // Books are keyed on name and author, so two entries named "A" by "B" share
                    // the key "A|B" and only the first in tree order is kept, while the same name
                    // with a different author stays separate.
                    string key = b.Name + "|" + b.Author;
                    if (!dict.ContainsKey(key))
                    {
                        dict[key] = b;
                    }
                }
                _allBooksCache = dict.Values.ToList();
                // A new search dialog is built on each load so that it searches the current cache.
                _searchDialog = new SearchBooksDialog(_allBooksCache)
                {
                    Database = _database
                };
                _searchDialog.OnBookSelected = (book) =>
                {
                    OpenBookInTab(book);
                };
                _searchDialog.OnContentSelected = (book, pageNum, highlightQuery) =>
                {
                    // Content matches open at the found page and pass the query on to the tab for
                    // highlighting.
                    OpenBookInTab(book, pageNum, "TOC", true, highlightQuery);
                };
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("مکتبہ لوڈ کرنے میں خرابی پیش آئی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The text is lowercased and trimmed before filtering, so a query of spaces only
            // counts as empty.
            string query = SearchBox.Text.ToLower().Trim();
            if (string.IsNullOrWhiteSpace(query) || _allCategories == null)
            {
                // An empty query, or a library that has not loaded, puts back the full collection
                // instead of a filtered copy.
                LibraryTreeView.ItemsSource = _allCategories;
                return;
            }

            // Each top-level category becomes a filtered copy, and categories with no match are
            // dropped.
            var filtered = new List<CategoryNode>();
            foreach (var cat in _allCategories)
            {
                var filteredCat = FilterNode(cat, query);
                if (filteredCat != null)
                {
                    filtered.Add(filteredCat);
                }
            }
            LibraryTreeView.ItemsSource = filtered;
            // Containers are only generated by layout, so it runs first.
            LibraryTreeView.UpdateLayout();

            // Expand all top-level if searching
            foreach (var item in LibraryTreeView.Items)
            {
                // Only top-level containers are expanded, so nested categories stay collapsed.
                if (LibraryTreeView.ItemContainerGenerator.ContainerFromItem(item) is System.Windows.Controls.TreeViewItem container)
                {
                    container.IsExpanded = true;
                }
            }
        }

        private CategoryNode FilterNode(CategoryNode node, string query)
        {
            // A category whose own name matches is kept even when none of its children match.
            bool nodeNameMatches = node.Name != null && ArabicTextHelper.ContainsNormalized(node.Name, query);
            var matchingChildren = new List<object>();

            foreach (var item in node.Items)
            {
                if (item is CategoryNode childCat)
                {
                    var filteredChild = FilterNode(childCat, query);
                    if (filteredChild != null)
                    {
                        matchingChildren.Add(filteredChild);
                    }
                }
                else if (item is BookNode bookNode)
                {
                    if (bookNode.BookData != null)
                    {
                        // A node with its own BookData is tested only on that book's name and
                        // author, never on its Volumes.
                        if (MatchesQuery(bookNode.BookData, query))
                        {
                            matchingChildren.Add(bookNode);
                        }
                    }
                    else if (bookNode.Volumes != null)
                    {
                        // A node with no BookData is a volume group, so only its matching volumes
                        // are kept, in a new node that is marked downloaded if any kept volume is
                        // downloaded.
                        var filteredVols = bookNode.Volumes.Where(v => v.BookData != null && MatchesQuery(v.BookData, query)).ToList();
                        if (filteredVols.Count > 0)
                        {
                            var newMultiVolNode = new BookNode
                            {
                                Name = bookNode.Name,
                                BookData = null,
                                Volumes = new(filteredVols),
                                IsDownloaded = filteredVols.Any(v => v.IsDownloaded)
                            };
                            matchingChildren.Add(newMultiVolNode);
                        }
                        else if (bookNode.Name != null && ArabicTextHelper.ContainsNormalized(bookNode.Name, query))
                        {
                            matchingChildren.Add(bookNode);
                        }
                    }
                }
            }

            if (nodeNameMatches || matchingChildren.Count > 0)
            {
                // When only the category name matched, the original Items are reused so the whole
                // category shows; otherwise only matching children are included. For example, a
                // query that matches a category's name but none of its books lists every book in
                // it.
                return new CategoryNode
                {
                    Id = node.Id,
                    Name = node.Name,
                    Items = nodeNameMatches && matchingChildren.Count == 0 ? node.Items : new ObservableCollection<object>(matchingChildren)
                };
            }

            return null;
        }

        private bool MatchesQuery(Book book, string query)
        {
            // A book matches when its name or its author contains the query after normalization,
            // and null fields never match.
            return (book.Name != null && ArabicTextHelper.ContainsNormalized(book.Name, query)) ||
                   (book.Author != null && ArabicTextHelper.ContainsNormalized(book.Author, query));
        }
        private void LibraryTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking opens only nodes that have BookData, and volume-group nodes are
            // ignored.
            if (LibraryTreeView.SelectedItem is BookNode node && node.BookData != null)
            {
                OpenBookInTab(node.BookData);
            }
        }
    }
}
