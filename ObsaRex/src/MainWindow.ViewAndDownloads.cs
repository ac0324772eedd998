/*
 * Switches the selected document tab's three-column content grid between its left pane, its right
 * pane and both side by side, then resizes the hosted native viewer to its new size. Also opens
 * the settings, update and cloud-download dialogs, downloads a single book with live progress and
 * can open it afterwards, and rebuilds the category tree's download flags.
 * RefreshLibraryAvailability is the shared refresh step: it runs after settings are saved, after a
 * successful single download, and is handed to each cloud-download window as a callback. The last
 * helpers build frozen brushes and images for themes.
 */
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace ObsaRex
{
    public partial class MainWindow : Window
    {
        private void BtnGlobalToggleView_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when no tab is selected or the tab's content is not a Grid, so
            // every later lookup can assume tabGrid exists.
            if (!(DocumentTabControl.SelectedItem is TabItem tabItem) || !(tabItem.Content is Grid tabGrid)) return;

            // The toolbar StackPanel is found either as the child of the tab's first Border or as
            // a StackPanel placed directly in the grid, so both tab layouts are handled.
            StackPanel toolbarPanel = tabGrid.Children.OfType<Border>().FirstOrDefault()?.Child as StackPanel
                                      ?? tabGrid.Children.OfType<StackPanel>().FirstOrDefault();
            Grid contentGrid = tabGrid.Children.OfType<Grid>().FirstOrDefault();
            // The first Panel inside the toolbar holds the navigation controls. Nothing changes
            // unless both it and the inner grid are found.
            Panel navigationBar = toolbarPanel?.Children.OfType<Panel>().FirstOrDefault();

            if (contentGrid != null && navigationBar != null)
            {
                // A zero width on column 0 means only the right pane is showing, so the left pane
                // is restored. Any other width, including the star width of side-by-side mode,
                // goes to the else branch. Clicking from side-by-side therefore shows only column
                // 2 and hides the navigation bar.
                if (contentGrid.ColumnDefinitions[0].Width.Value == 0)
                {
                    contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    contentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                    contentGrid.ColumnDefinitions[2].Width = new GridLength(0);
                    navigationBar.Visibility = Visibility.Visible;
                }
                else
                {
                    contentGrid.ColumnDefinitions[0].Width = new GridLength(0);
                    contentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                    contentGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    navigationBar.Visibility = Visibility.Collapsed;

                    // Forces measure and arrange so the new column widths are already applied.
                    // Otherwise the native panel would still report its old client size when it is
                    // resized below.
                    tabGrid.UpdateLayout();
                    // A resize callback stored in the content grid's Tag takes priority. Without
                    // one, the child windows of the WinForms panel inside the first
                    // WindowsFormsHost are resized directly. That step is skipped while either
                    // dimension is zero, as happens when the column is collapsed.
                    if (contentGrid.Tag is Action resizeAction) resizeAction();
                    else
                    {
                        var viewerHost = contentGrid.Children.OfType<WindowsFormsHost>().FirstOrDefault();
                        if (viewerHost?.Child is System.Windows.Forms.Panel panel && panel.ClientSize.Width > 0 && panel.ClientSize.Height > 0)
                            NativeMethods.ResizeChildWindows(panel.Handle, panel.ClientSize.Width, panel.ClientSize.Height);
                    }
                }
            }
        }

        private void BtnGlobalSideBySide_Click(object sender, RoutedEventArgs e)
        {
            if (!(DocumentTabControl.SelectedItem is TabItem tabItem) || !(tabItem.Content is Grid tabGrid)) return;

            StackPanel toolbarPanel = tabGrid.Children.OfType<Border>().FirstOrDefault()?.Child as StackPanel
                                      ?? tabGrid.Children.OfType<StackPanel>().FirstOrDefault();
            Grid contentGrid = tabGrid.Children.OfType<Grid>().FirstOrDefault();
            Panel navigationBar = toolbarPanel?.Children.OfType<Panel>().FirstOrDefault();

            if (contentGrid != null && navigationBar != null)
            {
                contentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                // The middle column becomes a fixed 5-pixel gap between two equal star columns,
                // and both panes show with the navigation bar visible.
                contentGrid.ColumnDefinitions[1].Width = new GridLength(5);
                contentGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                navigationBar.Visibility = Visibility.Visible;

                tabGrid.UpdateLayout();
                if (contentGrid.Tag is Action resizeAction) resizeAction();
                else
                {
                    var viewerHost = contentGrid.Children.OfType<WindowsFormsHost>().FirstOrDefault();
                    if (viewerHost?.Child is System.Windows.Forms.Panel panel && panel.ClientSize.Width > 0 && panel.ClientSize.Height > 0)
                        NativeMethods.ResizeChildWindows(panel.Handle, panel.ClientSize.Width, panel.ClientSize.Height);
                }
            }
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow settingsWin = new SettingsWindow(_database) { Owner = this };
            // The theme, home sections and availability are re-read only when the dialog returns
            // true. A missing theme setting falls back to "RoyalBrown".
            if (settingsWin.ShowDialog() == true)
            {
                string theme = _database.GetSetting("MainWindowTheme") ?? "RoyalBrown";
                ApplyMainTheme(theme);
                ApplyHomeSectionVisibility();
                RefreshLibraryAvailability();
            }
        }

        /// <summary>
        /// بیک گراؤنڈ میں اپڈیٹ چیک — اگر کوئی نئی اپڈیٹ موجود ہو تو اپڈیٹ بٹن دکھائیں۔
        /// </summary>
        private async System.Threading.Tasks.Task CheckForAppUpdateAsync()
        {
            try
            {
                // A null result means no update is available. The info found is kept in
                // _availableUpdate for the click handler. Any exception, such as a network
                // failure, simply hides the button.
                AppUpdateInfo? info = await AppUpdateService.CheckForUpdateAsync(_database);
                if (info != null)
                {
                    _availableUpdate = info;
                    BtnAppUpdate.ToolTip = "نئی اپڈیٹ دستیاب ہے (v" + info.Version + ")";
                    BtnAppUpdate.Visibility = Visibility.Visible;
                }
                else
                {
                    BtnAppUpdate.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                BtnAppUpdate.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnAppUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a click before any update has been found.
            if (_availableUpdate == null) return;
            AppUpdateWindow updateWin = new AppUpdateWindow(_availableUpdate) { Owner = this };
            updateWin.ShowDialog();
        }

        private void BtnCloudDownload_Click(object sender, RoutedEventArgs e)
        {
            // Passes null as the category, where the category menu passes a name.
            // RefreshLibraryAvailability is handed over so the window can refresh the tree's
            // download flags.
            CloudDownloadWindow downloadWindow = new CloudDownloadWindow(_database, null, RefreshLibraryAvailability)
            {
                Owner = this
            };
            downloadWindow.ShowDialog();
        }

        private void MenuDownloadCategory_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the clicked menu item carries a CategoryNode in its Tag.
            if (sender is MenuItem item && item.Tag is CategoryNode cat)
            {
                CloudDownloadWindow downloadWindow = new CloudDownloadWindow(_database, cat.Name, RefreshLibraryAvailability)
                {
                    Owner = this
                };
                downloadWindow.ShowDialog();
            }
        }

        private async System.Threading.Tasks.Task DownloadSingleBookAndOpenAsync(Book book, bool openAfterDownload, int initialPage = -1, string focusTab = "TOC", bool openSideBySide = false, string? highlightQuery = null)
        {
            // The progress window is shown modelessly so the await below can proceed. It is closed
            // on both the normal and the exception path before any message box appears.
            ProgressWindow progressWin = new ProgressWindow { Owner = this };
            progressWin.Show();
            progressWin.ProgressMessage.Report("آن لائن سٹریمنگ ڈاؤنلوڈ: " + book.Name + "...");
            progressWin.ProgressPercentage.Report(5);

            try
            {
                // Progress<T> created here on the UI thread posts each report back to that thread,
                // so the callback may update the window. Percent example: 30 MB of 120 MB gives
                // 25. A first report of 0 bytes gives 0, which is clamped to 1. A finished
                // download gives 100, shown as 99 because the window closes instead. With an
                // unknown or zero total only the megabytes are shown, and the bar stays at its
                // last value, starting from 5.
                var streamProgress = new System.Progress<(long bytesDone, long? total)>(p =>
                {
                    double downloadedMb = p.bytesDone / (1024.0 * 1024);
                    if (p.total.HasValue && p.total.Value > 0)
                    {
                        double totalMb = p.total.Value / (1024.0 * 1024);
                        // تناسب 1% تا 99%
                        int percent = (int)((p.bytesDone * 100.0) / p.total.Value);
                        int clamped = Math.Clamp(percent, 1, 99);
                        progressWin.ProgressPercentage.Report(clamped);
                        progressWin.ProgressMessage.Report($"ڈاؤنلوڈ جاری ہے: {book.Name} ({clamped}%  |  {downloadedMb:0.0} / {totalMb:0.0} MB)");
                    }
                    else
                    {
                        progressWin.ProgressMessage.Report($"ڈاؤنلوڈ جاری ہے: {book.Name} ({downloadedMb:0.0} MB)");
                    }
                });

                BookDownloadResult res = await CloudflareLibraryService.DownloadBookStreamingAsync(book, _database, streamProgress);

                progressWin.Close();

                // Availability is refreshed before the book opens, so the tree's flags and the
                // download button already reflect the new file. The caller's page, focus tab,
                // side-by-side and highlight options pass straight through to OpenBookInTab.
                if (res.Success)
                {
                    RefreshLibraryAvailability();
                    MainSnackbar.MessageQueue?.Enqueue("کتاب «" + book.Name + "» کامیابی سے ڈاؤنلوڈ ہو گئی", null, null, null, false, false, TimeSpan.FromSeconds(3));

                    if (openAfterDownload)
                    {
                        OpenBookInTab(book, initialPage, focusTab, openSideBySide, highlightQuery);
                    }
                }
                else
                {
                    MessageBox.Show("کتاب ڈاؤنلوڈ نہ ہو سکی:\n" + res.ErrorMessage, "ڈاؤنلوڈ ناکام", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                progressWin.Close();
                MessageBox.Show("ڈاؤنلوڈ کے دوران خرابی:\n" + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ہر کتاب کی دستیابی — ڈیٹا بیس اور PDF فولڈر کی کیشڈ جانچ کے مطابق چیک۔
        /// </summary>
        private void RefreshLibraryAvailability()
        {
            // Does nothing before the category tree is loaded or without a database.
            if (_allCategories == null || _database == null) return;

            string targetFolder = PdfPathHelper.GetTargetPdfFolder(_database);
            // A single case-insensitive cache is passed to every PDF check in this pass and
            // discarded afterwards.
            Dictionary<string, bool> dirCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // یونیکوڈ والی کتابوں کے IDs کا سیٹ پہلے سے نکال لیں تاکہ O(1) تلاش ممکن ہو سکے
            HashSet<int> unicodeBookIds = _database.GetBookIdsWithUnicode();

            bool hasMissingBooks = false;
            // Walks the tree recursively. Each book node either has its own BookData or holds a
            // list of volume nodes, and categories can nest to any depth.
            void UpdateCategory(CategoryNode cat)
            {
                if (cat.Items == null) return;
                foreach (object item in cat.Items)
                {
                    if (item is CategoryNode subCat)
                    {
                        UpdateCategory(subCat);
                    }
                    else if (item is BookNode bookNode)
                    {
                        if (bookNode.BookData != null)
                        {
                            // A book counts as available if the database holds Unicode text for
                            // its Id. The short-circuit then skips the PDF lookup entirely.
                            bool isAvailable = unicodeBookIds.Contains(bookNode.BookData.Id) || PdfPathHelper.IsBookPdfAvailableFast(bookNode.BookData, targetFolder, dirCache);
                            bookNode.IsDownloaded = isAvailable;
                            if (!isAvailable) hasMissingBooks = true;
                        }
                        else if (bookNode.Volumes != null && bookNode.Volumes.Count > 0)
                        {
                            bool anyVolumeDownloaded = false;
                            foreach (BookNode volNode in bookNode.Volumes)
                            {
                                if (volNode.BookData != null)
                                {
                                    bool isAvailable = unicodeBookIds.Contains(volNode.BookData.Id) || PdfPathHelper.IsBookPdfAvailableFast(volNode.BookData, targetFolder, dirCache);
                                    volNode.IsDownloaded = isAvailable;
                                    if (isAvailable) anyVolumeDownloaded = true;
                                    else hasMissingBooks = true;
                                }
                            }
                            // A multi-volume book is marked downloaded if any volume is present,
                            // yet each missing volume still sets hasMissingBooks. Example: with 1
                            // of 3 volumes present, the parent shows as downloaded while the
                            // cloud-download button stays visible.
                            bookNode.IsDownloaded = anyVolumeDownloaded;
                        }
                    }
                }
            }

            foreach (var cat in _allCategories) UpdateCategory(cat);

            if (BtnCloudDownload != null)
            {
                // The cloud-download button appears only while at least one book or volume in the
                // tree is unavailable.
                BtnCloudDownload.Visibility = hasMissingBooks ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ہوم سکرین سیکشنز — حال ہی میں دیکھے گئے، پسندیدہ اور خصوصیات کی نمائش اور بینر کی سائزنگ۔
        /// </summary>
        private void ApplyHomeSectionVisibility()
        {
            // A missing setting counts as off, and only the exact string "1" turns a section on.
            bool showRecent    = (_database.GetSetting("ShowHomeRecent")    ?? "0") == "1";
            bool showFavorites = (_database.GetSetting("ShowHomeFavorites") ?? "0") == "1";
            bool showFeatures  = (_database.GetSetting("ShowHomeFeatures")  ?? "0") == "1";

            if (SectionRecentBorder != null) SectionRecentBorder.Visibility = showRecent ? Visibility.Visible : Visibility.Collapsed;
            if (SectionFavBorder != null) SectionFavBorder.Visibility = showFavorites ? Visibility.Visible : Visibility.Collapsed;
            if (SectionFeaturesBorder != null) SectionFeaturesBorder.Visibility = showFeatures ? Visibility.Visible : Visibility.Collapsed;

            if (WelcomeBannerBorder != null)
            {
                bool anyShown = showRecent || showFavorites || showFeatures;

                // سیکشنز کے مطابق بینر کی اونچائی اور مارجن
                WelcomeBannerBorder.MinHeight = anyShown ? 150 : 380;
                // With no section shown, the banner is at least 380 tall, has no upper bound and
                // no margin, so it fills the home area. With any section shown it is kept between
                // 150 and 520 tall, with a 24-unit bottom gap.
                WelcomeBannerBorder.MaxHeight = anyShown ? 520 : double.PositiveInfinity;
                WelcomeBannerBorder.Margin    = anyShown ? new Thickness(0, 0, 0, 24) : new Thickness(0);
            }
        }

        private static Color HexColor(string hex)
        {
            // Accepts any string form that WPF's ColorConverter understands, such as "#RRGGBB" or
            // a named color.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        private static SolidColorBrush HexBrush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush(HexColor(hex));
            // Freezing makes the brush read-only, so one instance can be shared between elements
            // and used from other threads.
            brush.Freeze();
            return brush;
        }

        private static System.Windows.Media.Imaging.BitmapImage LoadThemeImage(string fileName)
        {
            try
            {
                // Loads the image as a resource from the application's own assembly under
                // Assets/Themes. Any failure returns null, so callers must handle a missing image.
                string packUri = "pack://application:,,,/Assets/Themes/" + fileName;
                System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri(packUri, UriKind.Absolute));
                img.Freeze();
                return img;
            }
            catch { return null; }
        }
    }
}
