/*
 * Part of the main window that recolours the shell for a chosen theme, opens the shared library
 * search window, and edits the folder tree. Theme switching writes brushes straight onto named
 * elements and into the window's resource dictionary, then restyles the top toolbar buttons.
 * Folder handlers read the clicked CategoryNode from a menu item's Tag, change the database, and
 * usually call LoadLibrary so the tree is rebuilt from the stored state. Folder reordering is
 * different: it swaps the stored order and also moves the node in the live collection, so no
 * reload is needed. Tab selection changes flush the outgoing document and show or hide the book
 * sidebar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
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
        /// Applies one of three named palettes; the id is stored in ThemeService before any
        /// styling, so it is recorded even for ids the switch does not recognise.
        /// </summary>
        public void ApplyMainTheme(string themeId)
        {
            // A null, empty or whitespace id falls back to the brown palette.
            if (string.IsNullOrWhiteSpace(themeId))
            {
                themeId = "RoyalBrown";
            }

            ThemeService.CurrentThemeId = themeId;

            // Both styles are looked up once and captured by the local function below, which picks
            // between them for every toolbar button.
            var classicBtnStyle = TryFindResource("MaterialDesignIconForegroundButton") as Style;
            var themedBtnStyle = TryFindResource("ThemedToolbarBtnStyle") as Style;

            // Restyles the toolbar pill and every Button directly in TopToolbarPanel. With
            // darkGlass the pill gets a vertical gradient and border, and icons share one brush.
            // Without it, the pill is made invisible and each icon gets back the colour saved in
            // its Tag, or a fixed blue if none was saved.
            void StyleToolbarButtons(bool darkGlass, string btnBgTopHex, string btnBgBotHex, string btnBorderHex, string iconHex)
            {
                if (darkGlass)
                {
                    // Points (0,0) to (0,1) run the gradient from top to bottom in the border's
                    // relative box, so btnBgTopHex colours the top edge.
                    var btnGrad = new LinearGradientBrush(
                        HexColor(btnBgTopHex),
                        HexColor(btnBgBotHex),
                        new Point(0, 0),
                        new Point(0, 1));
                    // A frozen brush cannot change afterwards and can be shared across threads and
                    // elements without change tracking.
                    btnGrad.Freeze();
                    TopToolbarPillBorder.Background = btnGrad;
                    TopToolbarPillBorder.BorderBrush = HexBrush(btnBorderHex);
                    TopToolbarPillBorder.BorderThickness = new Thickness(1);
                    TopToolbarPillBorder.Padding = new Thickness(8, 3, 8, 3);
                    TopToolbarPillBorder.Effect = null;
                }
                else
                {
                    TopToolbarPillBorder.Background = Brushes.Transparent;
                    TopToolbarPillBorder.BorderBrush = Brushes.Transparent;
                    TopToolbarPillBorder.BorderThickness = new Thickness(0);
                    TopToolbarPillBorder.Padding = new Thickness(0);
                    TopToolbarPillBorder.Effect = null;
                }

                // Built once outside the loop so all icons share the same brush; it stays null
                // when darkGlass is false because that branch reads each icon's Tag instead.
                var btnIconBrush = darkGlass ? HexBrush(iconHex) : null;

                foreach (var child in TopToolbarPanel.Children.OfType<Button>())
                {
                    // The style is assigned before the local overrides below, because values set
                    // directly on the button take precedence over the style's setters.
                    child.Style = darkGlass ? themedBtnStyle : classicBtnStyle;
                    child.Background = Brushes.Transparent;
                    child.BorderBrush = Brushes.Transparent;
                    child.BorderThickness = new Thickness(0);
                    child.Margin = new Thickness(2, 0, 2, 0);

                    // Only buttons whose Content is a PackIcon are recoloured; buttons with any
                    // other content keep their foreground.
                    if (child.Content is PackIcon icon)
                    {
                        icon.Foreground = darkGlass
                            ? btnIconBrush
                            : (icon.Tag as Brush ?? HexBrush("#1976D2"));
                    }
                }
            }

            // Preserve original icon colors saved on first run
            foreach (var child in TopToolbarPanel.Children.OfType<Button>())
            {
                // The Tag == null check makes this run only the first time a theme is applied, so
                // later theme switches cannot overwrite the saved colour with a themed one.
                if (child.Content is PackIcon icon && icon.Tag == null)
                {
                    icon.Tag = icon.Foreground;
                }
            }

            // Each case sets the same set of elements and resource keys, so switching themes fully
            // replaces the previous one. A new case must assign every one of them, or values from
            // the previous theme will remain.
            switch (themeId)
            {
                case "RoyalBrown":
                // Any unrecognised id shares the brown branch, so the UI always receives a
                // complete palette.
                default:
                    // Industrial Classic Brown (Gold / Dark Brown)
                    TopHeaderBorder.Background = new LinearGradientBrush(HexColor("#3B2114"), HexColor("#2A160C"), new Point(0, 0), new Point(1, 0));
                    TopHeaderBorder.BorderBrush = HexBrush("#D4AF37");
                    TopHeaderBorder.BorderThickness = new Thickness(0, 0, 0, 2);
                    TopHeaderBgImage.Visibility = Visibility.Collapsed;
                    TopHeaderOverlay.Background = new LinearGradientBrush(HexColor("#00000000"), HexColor("#335C341E"), new Point(0, 0), new Point(1, 0));
                    TopHeaderOverlay.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Background = HexBrush("#D4AF37");

                    TopLogoIcon.Visibility = Visibility.Visible;
                    TopLogoIcon.Foreground = HexBrush("#FBBF24");

                    // Replacing entries in the window's resource dictionary updates any
                    // DynamicResource references to these keys. StaticResource references would
                    // keep the old brush.
                    Resources["TopTitleBrush"] = HexBrush("#FEF3C7");
                    Resources["ActionBtnBgBrush"] = HexBrush("#6D3B1E");
                    Resources["SecondaryBtnBgBrush"] = HexBrush("#8D4925");
                    Resources["ActionBtnFgBrush"] = HexBrush("#FEF3C7");

                    Resources["SidebarBgBrush"] = HexBrush("#FFFDF9");
                    Resources["SidebarBorderBrush"] = HexBrush("#8D5B3E");
                    Resources["SidebarTextBrush"] = HexBrush("#2C1810");
                    Resources["SidebarTabTextBrush"] = HexBrush("#4A2A1A");
                    Resources["SidebarBookIconBrush"] = HexBrush("#8D5B3E");

                    Resources["MainAreaBgBrush"] = HexBrush("#E8DEC8");
                    Resources["HomeScrollBgBrush"] = HexBrush("#F7F1E5");
                    Resources["CardBgBrush"] = HexBrush("#FFFDF9");
                    Resources["CardBorderBrush"] = HexBrush("#DECBA8");
                    Resources["WelcomeTitleBrush"] = HexBrush("#4A2A1A");
                    Resources["WelcomeSubtitleBrush"] = HexBrush("#5C4033");

                    SidebarContainer.BorderThickness = new Thickness(2);
                    SearchBox.Background = Brushes.Transparent; 

                    // The banner image is loaded again on every theme switch; its low opacity and
                    // the overlay gradient below keep the banner text readable over it.
                    WelcomeBannerImage.Source = LoadThemeImage("theme_brown_header.jpg");
                    WelcomeBannerImage.Opacity = 0.16;
                    WelcomeBannerBgOverlay.Background = new LinearGradientBrush(HexColor("#FFFDF9"), HexColor("#44FFFDF9"), new Point(0, 0), new Point(1, 0));
                    WelcomeBannerBgDecor.Visibility = Visibility.Visible;

                    // Named arguments make clear which colour goes where. Every case here passes
                    // darkGlass true.
                    StyleToolbarButtons(darkGlass: true,
                        btnBgTopHex: "#775C341E",
                        btnBgBotHex: "#AA2A160C",
                        btnBorderHex: "#B8D4AF37",
                        iconHex: "#FEF3C7");
                    break;

                case "EmeraldMosque":
                    // Mosque Theme (Royal Hajj Blue / Emerald Green / Gold)
                    TopHeaderBorder.Background = new LinearGradientBrush(HexColor("#0C2B5E"), HexColor("#0B2249"), new Point(0, 0), new Point(1, 0));
                    TopHeaderBorder.BorderBrush = HexBrush("#D4AF37");
                    TopHeaderBorder.BorderThickness = new Thickness(0, 0, 0, 2);
                    TopHeaderBgImage.Visibility = Visibility.Collapsed;
                    TopHeaderOverlay.Background = new LinearGradientBrush(HexColor("#00000000"), HexColor("#3315437E"), new Point(0, 0), new Point(1, 0));
                    TopHeaderOverlay.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Background = HexBrush("#D4AF37");

                    TopLogoIcon.Visibility = Visibility.Visible;
                    TopLogoIcon.Foreground = HexBrush("#FBBF24");

                    Resources["TopTitleBrush"] = HexBrush("#FFFFFF");
                    Resources["ActionBtnBgBrush"] = HexBrush("#15437E");
                    Resources["SecondaryBtnBgBrush"] = HexBrush("#1B5E20");
                    Resources["ActionBtnFgBrush"] = HexBrush("#FFFFFF");

                    Resources["SidebarBgBrush"] = HexBrush("#FFFFFF");
                    Resources["SidebarBorderBrush"] = HexBrush("#D4AF37");
                    Resources["SidebarTextBrush"] = HexBrush("#1E293B");
                    Resources["SidebarTabTextBrush"] = HexBrush("#0C2B5E");
                    Resources["SidebarBookIconBrush"] = HexBrush("#15803D");

                    Resources["MainAreaBgBrush"] = HexBrush("#E5E9F0");
                    Resources["HomeScrollBgBrush"] = HexBrush("#F5F6F0");
                    Resources["CardBgBrush"] = HexBrush("#FFFFFF");
                    Resources["CardBorderBrush"] = HexBrush("#E2D9C5");
                    Resources["WelcomeTitleBrush"] = HexBrush("#1B5E20");
                    Resources["WelcomeSubtitleBrush"] = HexBrush("#374151");

                    SidebarContainer.BorderThickness = new Thickness(1.5);
                    SearchBox.Background = Brushes.Transparent;

                    WelcomeBannerImage.Source = LoadThemeImage("theme_mosque_header.jpg");
                    WelcomeBannerImage.Opacity = 0.22;
                    WelcomeBannerBgOverlay.Background = new LinearGradientBrush(HexColor("#F8FFFFFF"), HexColor("#44EFF6FF"), new Point(0, 0), new Point(1, 0));
                    WelcomeBannerBgDecor.Visibility = Visibility.Visible;

                    StyleToolbarButtons(darkGlass: true,
                        btnBgTopHex: "#6615437E",
                        btnBgBotHex: "#990B2249",
                        btnBorderHex: "#99D4AF37",
                        iconHex: "#FFFFFF");
                    break;

                case "TealOcean":
                    // Dark Theme (Slate Teal Navy / Amber)
                    TopHeaderBorder.Background = new LinearGradientBrush(HexColor("#0B2C3D"), HexColor("#092331"), new Point(0, 0), new Point(1, 0));
                    TopHeaderBorder.BorderBrush = HexBrush("#D4AF37");
                    TopHeaderBorder.BorderThickness = new Thickness(0, 0, 0, 2);
                    TopHeaderBgImage.Visibility = Visibility.Collapsed;
                    TopHeaderOverlay.Background = new LinearGradientBrush(HexColor("#00000000"), HexColor("#330F4C5C"), new Point(0, 0), new Point(1, 0));
                    TopHeaderOverlay.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Visibility = Visibility.Visible;
                    TopHeaderGoldLine.Background = HexBrush("#D4AF37");

                    TopLogoIcon.Visibility = Visibility.Visible;
                    TopLogoIcon.Foreground = HexBrush("#FBBF24");

                    Resources["TopTitleBrush"] = HexBrush("#FFFFFF");
                    Resources["ActionBtnBgBrush"] = HexBrush("#0F4C5C");
                    Resources["SecondaryBtnBgBrush"] = HexBrush("#0284C7");
                    Resources["ActionBtnFgBrush"] = HexBrush("#FFFFFF");

                    Resources["SidebarBgBrush"] = HexBrush("#0B2C3D");
                    Resources["SidebarBorderBrush"] = HexBrush("#164E63");
                    Resources["SidebarTextBrush"] = HexBrush("#F1F5F9");
                    // The tab text keeps the dark navy while the sidebar body text is light.
                    Resources["SidebarTabTextBrush"] = HexBrush("#0B2C3D");
                    Resources["SidebarBookIconBrush"] = HexBrush("#7DD3FC");

                    Resources["MainAreaBgBrush"] = HexBrush("#DCE7F0");
                    Resources["HomeScrollBgBrush"] = HexBrush("#EBF2F7");
                    Resources["CardBgBrush"] = HexBrush("#FFFFFF");
                    Resources["CardBorderBrush"] = HexBrush("#CBD5E1");
                    Resources["WelcomeTitleBrush"] = HexBrush("#0B2C3D");
                    Resources["WelcomeSubtitleBrush"] = HexBrush("#334155");

                    SidebarContainer.BorderThickness = new Thickness(1);
                    SearchBox.Background = HexBrush("#134057");

                    WelcomeBannerImage.Source = LoadThemeImage("theme_teal_banner.jpg");
                    WelcomeBannerImage.Opacity = 0.28;
                    WelcomeBannerBgOverlay.Background = new LinearGradientBrush(HexColor("#F8FFFFFF"), HexColor("#33E0F2FE"), new Point(0, 0), new Point(1, 0));
                    WelcomeBannerBgDecor.Visibility = Visibility.Visible;

                    StyleToolbarButtons(darkGlass: true,
                        btnBgTopHex: "#44155E75",
                        btnBgBotHex: "#77082433",
                        btnBorderHex: "#88D4AF37",
                        iconHex: "#F8FAFC");
                    break;
            }
        }

        /// <summary>
        /// Shows one reused search panel in a modeless window owned by the main window, so at most
        /// one such window exists at a time.
        /// </summary>
        private void BtnGlobalSearch_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until the shared search panel has been created elsewhere in the
            // class.
            if (_searchDialog == null)
            {
                return;
            }

            // Never move the embedded search panel directly between windows.
            // Keeping one owned instance avoids WPF visual-tree parent conflicts.
            if (_searchHostWindow != null && _searchHostWindow.IsVisible)
            {
                _searchHostWindow.Activate();
                return;
            }

            // Reset clears the previous search before ApplyActiveTheme, so the reopened panel
            // starts empty and matches the current theme.
            _searchDialog.Reset();
            _searchDialog.ApplyActiveTheme();

            // Owner = this centres the window on the main window and keeps it above it.
            // RightToLeft flips the layout for the right-to-left title and content.
            _searchHostWindow = new Window
            {
                Title = "تلاشِ مکتبہ",
                Content = _searchDialog,
                Width = 1160,
                Height = 760,
                MinWidth = 840,
                MinHeight = 560,
                ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                Owner = this,
                Icon = this.Icon
            };

            // The local copy lets the Closed handler clear the Content of the window that actually
            // closed, without relying on the field.
            var win = _searchHostWindow;
            win.Closed += (s, args) =>
            {
                // Detach the dialog from the window being closed so ownership
                // remains with the MainWindow for safe re-open.
                win.Content = null;
                // Clearing the field lets the next click build a fresh window instead of
                // activating a closed one.
                _searchHostWindow = null;
            };

            // Show rather than ShowDialog, so the main window stays usable while searching.
            win.Show();
        }

        /// <summary>
        /// Creates a new top-level folder, then moves each folder the user picked into it by name.
        /// </summary>
        private void BtnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets a copy of the category list, so it cannot change the tree's
            // collection.
            var win = new CreateFolderWindow(_allCategories.ToList());
            if (win.ShowDialog() == true)
            {
                var folderName = win.FolderName;
                // A null parent creates the folder at the top level.
                _database.CreateFolder(folderName, null);

                foreach (var itemName in win.SelectedFoldersToMove)
                {
                    // Each name is looked up among top-level folders; names that return no id are
                    // skipped without a message.
                    int? itemId = _database.GetFolderIdByName(itemName, null);
                    if (itemId != null)
                    {
                        _database.MoveFolderByName(itemId.Value, folderName, null);
                    }
                }

                // The tree is rebuilt from the database so the new folder and moved folders appear
                // in place.
                LoadLibrary();
            }
        }

        /// <summary>
        /// Moves the clicked folder under another folder, using the book-move dialog to pick the
        /// target category and optional subfolder.
        /// </summary>
        private void MenuMakeCategorySubFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode catNode))
            {
                return;
            }

            // If the clicked folder is the only category, there is nowhere to move it, so the user
            // is told and no dialog opens.
            var otherParents = _allCategories.Where(c => c.Name != catNode.Name).Select(c => c.Name).ToList();
            if (otherParents.Count == 0)
            {
                MessageBox.Show("کوئی دوسرا فولڈر موجود نہیں ہے");
                return;
            }

            var win = new MoveBookWindow(catNode.Name, null, _allCategories.ToList());
            win.Title = "فولڈر منتقل کریں";
            if (win.ShowDialog() == true)
            {
                // NewCategory is declared non-null here because the dialog returned true, which is
                // treated as meaning a target was chosen.
                _database.MoveFolderByName(catNode.Id, win.NewCategory!, win.NewSubFolder);
                LoadLibrary();
            }
        }

        /// <summary>
        /// Promotes a subfolder to the top level after a confirmation prompt.
        /// </summary>
        private void MenuMakeMainFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode catNode))
            {
                return;
            }

            // The folder's parent is read from the database rather than the tree node, so the
            // check below reflects the stored state.
            var folder = _database.GetLibraryFolders().FirstOrDefault(f => f.Id == catNode.Id);
            if (folder == null)
            {
                return;
            }

            // A folder with no ParentId is already top level, so an informational message is shown
            // and nothing changes.
            if (!folder.ParentId.HasValue)
            {
                MessageBox.Show("یہ پہلے ہی ایک مین فولڈر ہے", "معلومات", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var res = MessageBox.Show($"کیا آپ واقعی '{catNode.Name}' کو مین فولڈر بنانا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                // Passing null for both category and subfolder moves the folder to the root.
                _database.MoveFolderByName(catNode.Id, null, null);
                LoadLibrary();
            }
        }

        /// <summary>
        /// Gathers the books under the clicked folder, lets the user edit name, author and
        /// publisher together, and saves each edited book.
        /// </summary>
        private void MenuBulkEditBooks_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode catNode))
            {
                return;
            }

            var books = new List<Book>();
            CollectBooks(catNode, books);
            var win = new BulkEditBooksWindow(catNode.Name, books) { Owner = this };
            if (win.ShowDialog() == true)
            {
                foreach (var book in win.EditedBooks)
                {
                    // Each book is updated one at a time; the library is reloaded only once, after
                    // all updates.
                    _database.UpdateBookMetadata(book.Id, book.Name, book.Author, book.Publisher);
                }
                LoadLibrary();
            }
        }

        private void MenuRenameFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode catNode))
            {
                return;
            }

            // The current name pre-fills the input; the entered text is passed to RenameFolder
            // without further checks here.
            var dialog = new InputDialog("فولڈر کا نیا نام:", catNode.Name) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _database.RenameFolder(catNode.Id, dialog.InputText);
                LoadLibrary();
            }
        }

        private void MenuDeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is CategoryNode catNode))
            {
                return;
            }

            // Because the prompt says the folder's books are deleted too, only a Yes answer calls
            // DeleteFolder.
            var res = MessageBox.Show($"کیا آپ واقعی فولڈر '{catNode.Name}' کو اس کی تمام کتب سمیت حذف کرنا چاہتے ہیں؟", "تصدیق", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                // A category node without a folder row (id 0) is deleted by its name.
                _database.DeleteFolder(catNode.Id, catNode.Name);
                LoadLibrary();
            }
        }

        /// <summary>
        /// Direction -1 moves the folder one place earlier among its siblings.
        /// </summary>
        private void MenuMoveFolderUp_Click(object sender, RoutedEventArgs e)
        {
            MoveFolderRelative(sender, -1);
        }

        /// <summary>
        /// Direction +1 moves the folder one place later among its siblings.
        /// </summary>
        private void MenuMoveFolderDown_Click(object sender, RoutedEventArgs e)
        {
            MoveFolderRelative(sender, 1);
        }

        /// <summary>
        /// Handles Ctrl+Up and Ctrl+Down to reorder folders. It runs in the tunnelling preview
        /// phase so it acts before the tree view's own arrow-key handling.
        /// </summary>
        private void LibraryTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Requires Control alone; Ctrl+Shift or plain arrows pass through unchanged.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            // The last selected folder is remembered, so the shortcut still moves that folder when
            // a non-folder item such as a book is selected.
            if (LibraryTreeView.SelectedItem is CategoryNode node)
            {
                _lastSelectedFolderNode = node;
            }

            if (e.Key == Key.Up)
            {
                if (_lastSelectedFolderNode != null)
                {
                    MoveFolderRelative(_lastSelectedFolderNode, -1);
                    FocusNodeDelayed(_lastSelectedFolderNode);
                    // Marking the event handled stops the tree from also moving the selection with
                    // the arrow key.
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (_lastSelectedFolderNode != null)
                {
                    MoveFolderRelative(_lastSelectedFolderNode, 1);
                    FocusNodeDelayed(_lastSelectedFolderNode);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Reselects and refocuses a folder after it has been moved in the tree.
        /// </summary>
        private void FocusNodeDelayed(CategoryNode node)
        {
            if (node == null)
                return;

            // ContextIdle runs after pending layout and rendering, so the node's container already
            // sits at its new position when it is reselected.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Setting false then true makes the value actually change, so selection is
                // re-applied even when the node was already selected.
                node.IsSelected = false;
                node.IsSelected = true;
                LibraryTreeView.Focus();
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Swaps a folder with its neighbour among siblings that share its parent. The sender can
        /// be a menu item carrying a CategoryNode in its Tag, or the node itself when called from
        /// the keyboard handler.
        /// </summary>
        private void MoveFolderRelative(object sender, int direction)
        {
            CategoryNode? catNode = null;
            if (sender is MenuItem menuItem && menuItem.Tag is CategoryNode node)
            {
                catNode = node;
            }
            else if (sender is CategoryNode directNode)
            {
                catNode = directNode;
            }

            // Ids of zero or less have no folder row in the database, so they cannot be reordered.
            if (catNode == null || catNode.Id <= 0)
                return;

            // Siblings are read fresh from the database so the order used is the stored SortOrder,
            // not the tree's current order.
            var allFolders = _database.GetLibraryFolders();
            var thisFolder = allFolders.FirstOrDefault(f => f.Id == catNode.Id);
            if (thisFolder == null)
                return;

            // فلٹر فولڈرز جو اسی والدینی سطح (ParentId) سے تعلق رکھتے ہیں
            var siblingFolders = allFolders
                .Where(f => f.ParentId == thisFolder.ParentId)
                .OrderBy(f => f.SortOrder)
                .ToList();

            // This index in the sibling list is also used as the index into the UI collection
            // below, so the tree must list siblings in the same SortOrder.
            int idx = siblingFolders.FindIndex(f => f.Id == thisFolder.Id);
            if (idx < 0)
                return;

            // Example: siblings sorted [A, B, C] and moving C up gives idx 2 and targetIdx 1, so C
            // and B are swapped. Moving A up gives -1, which is out of range, so nothing happens.
            int targetIdx = idx + direction;
            if (targetIdx >= 0 && targetIdx < siblingFolders.Count)
            {
                // ڈیٹا بیس میں ترتیب تبدیل کریں
                _database.SwapFolderOrder(siblingFolders[idx].Id, siblingFolders[targetIdx].Id);

                // ٹری ویو کے UI کو فوری طور پر اپ ڈیٹ کریں تاکہ ترتیب لائیو نظر آئے
                if (thisFolder.ParentId == null)
                {
                    // Top-level folders live directly in _allCategories, so the move happens there
                    // instead of in a parent's Items.
                    _allCategories.Move(idx, targetIdx);
                }
                else
                {
                    var parentNode = FindCategoryNodeById(_allCategories, thisFolder.ParentId.Value);
                    // If the parent node is not found in the tree, only the database order changes
                    // until the next reload.
                    parentNode?.Items.Move(idx, targetIdx);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first node with the given id. It descends only
        /// through CategoryNode children, so other item types in Items are skipped.
        /// </summary>
        private CategoryNode? FindCategoryNodeById(IEnumerable<CategoryNode> categories, int id)
        {
            foreach (var cat in categories)
            {
                if (cat.Id == id)
                    return cat;
                var children = cat.Items.OfType<CategoryNode>();
                var result = FindCategoryNodeById(children, id);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Flushes every outgoing tab, then shows the book sidebar for a selected book tab, or
        /// hides and clears the sidebar for anything else.
        /// </summary>
        private void DocumentTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems != null)
            {
                foreach (var removedItem in e.RemovedItems)
                {
                    if (removedItem is TabItem removedTabItem)
                    {
                        // A tab's Tag may hold a flush callback; it is called when the tab loses
                        // selection, and its int result is ignored.
                        if (removedTabItem.Tag is Func<int> flushFunc)
                        {
                            flushFunc();
                        }
                    }
                }
            }

            // SelectionChanged bubbles up from selectors inside tab content, so only events raised
            // by a TabControl itself load a book's sidebar. Events from any other source fall
            // through to the reset below.
            if (e.Source is TabControl)
            {
                if (DocumentTabControl.SelectedItem is TabItem selectedTab && selectedTab.Header is Grid headerGrid)
                {
                    // The book is found by the text of the first TextBlock in the tab header, so
                    // two books with the same name cannot be told apart here.
                    var titleTextBlock = headerGrid.Children.OfType<TextBlock>().FirstOrDefault();
                    string? title = titleTextBlock?.Text;
                    if (!string.IsNullOrEmpty(title))
                    {
                        var b = _database.GetBookByName(title);
                        if (b != null)
                        {
                            RefreshGlobalToc(b.Id);
                            LoadSidebarNotes(b.Id);
                            LoadSidebarBookmarks(b.Id);

                            TocTabItem.Visibility = Visibility.Visible;
                            NotesTabItem.Visibility = Visibility.Visible;
                            BookmarksTabItem.Visibility = Visibility.Visible;
                            // Book tabs get a wider sidebar (380) than other tabs (300) to make
                            // room for the three extra tabs.
                            SidebarColumn.Width = new GridLength(380);

                            // Returning early skips the reset below, which would otherwise
                            // collapse the tabs that were just shown.
                            return;
                        }
                    }
                }
            }

            // TocTreeView is checked for null here, unlike the two lists that follow.
            if (TocTreeView != null)
            {
                TocTreeView.ItemsSource = null;
            }
            SidebarNotesList.ItemsSource = null;
            SidebarBookmarksList.ItemsSource = null;

            TocTabItem.Visibility = Visibility.Collapsed;
            NotesTabItem.Visibility = Visibility.Collapsed;
            BookmarksTabItem.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new GridLength(300);

            // Home data is reloaded each time the home tab becomes selected, so it reflects
            // changes made in other tabs.
            if (DocumentTabControl.SelectedItem == HomeTab)
            {
                LoadHomeScreenData();
            }
        }

        /// <summary>
        /// Binds the book's notes to the sidebar list and makes the notes tab visible, which
        /// callers rely on and do not have to do themselves.
        /// </summary>
        private void LoadSidebarNotes(int bookId)
        {
            var notes = _database.GetNotesForBook(bookId);
            SidebarNotesList.ItemsSource = notes;
            NotesTabItem.Visibility = Visibility.Visible;
        }
    }
}
