/*
 * Provides the settings dialog that loads and saves the program's key/value settings through the
 * shared database object, and runs long library tasks from its buttons. Folder relinking, export
 * and thumbnail generation each open a ProgressWindow and report into it. The first two do their
 * file work inside Task.Run; thumbnails render one at a time on separate STA threads. Import
 * either unpacks a zipped .umm package and adds its books and table-of-contents entries to the
 * current database, or overwrites the application's velvivio.db with a chosen .db file and then
 * shuts the program down. Several actions use the PDF folder typed in TxtPdfPath, which need not
 * have been saved yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.SearchEngine;
using ObsaRex.Views;

namespace ObsaRex;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Settings store shared with the rest of the program; every read and write in this window goes
    /// through it.
    /// </summary>
    private readonly VelvivioDatabase _database;

    public SettingsWindow(VelvivioDatabase database)
    {
        InitializeComponent();
        // The theme is applied on Loaded rather than here, so it runs once the window's visual
        // tree exists.
        Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
        _database = database;

        // Load current PDF folder
        string pdfPath = _database.GetSetting("PdfFolderPath");
        // A missing or empty setting leaves the text box at whatever the XAML sets.
        if (!string.IsNullOrEmpty(pdfPath))
        {
            TxtPdfPath.Text = pdfPath;
        }

        // Load splash design choice
        string splashDesign = _database.GetSetting("SplashDesign") ?? "RoyalBrown";
        // An unknown or missing value falls through to the brown radio button, which matches the
        // fallback BtnSave_Click uses when nothing is checked.
        switch (splashDesign)
        {
            case "RoyalNavy":
                RbSplashNavy.IsChecked = true;
                break;
            case "ClassicPurple":
                RbSplashPurple.IsChecked = true;
                break;
            case "EmeraldGold":
                RbSplashEmerald.IsChecked = true;
                break;
            case "RoyalBrown":
            default:
                RbSplashBrown.IsChecked = true;
                break;
        }

        // Load main window theme choice
        string mainTheme = _database.GetSetting("MainWindowTheme") ?? "RoyalBrown";
        // Only three theme names are recognised; any other stored value shows as RoyalBrown.
        switch (mainTheme)
        {
            case "TealOcean":
                RbThemeTeal.IsChecked = true;
                break;
            case "EmeraldMosque":
                RbThemeMosque.IsChecked = true;
                break;
            case "RoyalBrown":
            default:
                RbThemeBrown.IsChecked = true;
                break;
        }

        // Load home screen visibility settings
        ChkShowHomeRecent.IsChecked = (_database.GetSetting("ShowHomeRecent") ?? "0") == "1";
        ChkShowHomeFavorites.IsChecked = (_database.GetSetting("ShowHomeFavorites") ?? "0") == "1";
        ChkShowHomeFeatures.IsChecked = (_database.GetSetting("ShowHomeFeatures") ?? "0") == "1";
    }

    private void SettingsNav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window, before
        // every panel field is assigned; returning early avoids a null reference then.
        if (GeneralPanel == null || IndexingPanel == null || DatabasePanel == null || SplashPanel == null || ThemePanel == null) return;

        GeneralPanel.Visibility = Visibility.Collapsed;
        IndexingPanel.Visibility = Visibility.Collapsed;
        DatabasePanel.Visibility = Visibility.Collapsed;
        SplashPanel.Visibility = Visibility.Collapsed;
        ThemePanel.Visibility = Visibility.Collapsed;

        // Nav index maps by position: 0 General, 1 Indexing, 2 Database, 3 Splash, 4 Theme. Any
        // other index leaves every panel collapsed.
        switch (SettingsNav.SelectedIndex)
        {
            case 0:
                GeneralPanel.Visibility = Visibility.Visible;
                break;
            case 1:
                IndexingPanel.Visibility = Visibility.Visible;
                break;
            case 2:
                DatabasePanel.Visibility = Visibility.Visible;
                break;
            case 3:
                SplashPanel.Visibility = Visibility.Visible;
                break;
            case 4:
                ThemePanel.Visibility = Visibility.Visible;
                break;
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        dialog.Description = "Select PDF Folder";
        // Only an OK result changes the text box; nothing is saved until Save or Relink is
        // pressed.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtPdfPath.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Async void event handler: exceptions from the awaited work are caught below and shown in the
    /// progress window rather than escaping to the dispatcher.
    /// </summary>
    private async void BtnRelink_Click(object sender, RoutedEventArgs e)
    {
        string newPath = TxtPdfPath.Text.Trim();
        if (string.IsNullOrEmpty(newPath))
        {
            MessageBox.Show("براہ کرم پہلے پی ڈی ایف فولڈر کا پاتھ درج یا منتخب کریں۔", "تنبیہ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!Directory.Exists(newPath))
        {
            MessageBox.Show("منتخب کردہ فولڈر موجود نہیں ہے۔ براہ کرم درست پاتھ منتخب کریں۔", "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The new folder is saved and the helper's cache cleared before relinking, so the relink
        // works against the new path rather than cached old results.
        _database.SaveSetting("PdfFolderPath", newPath);
        PdfPathHelper.ClearCache();

        var progressWindow = new ProgressWindow();
        progressWindow.Owner = this;
        progressWindow.Show();

        (int matched, int total) result = (0, 0);
        // The tuple is written inside the background lambda and read only after the await
        // completes, so the success message sees the final counts.
        try
        {
            await Task.Run(() =>
            {
                progressWindow.ProgressMessage.Report("پی ڈی ایف فائلوں کی تلاش شروع ہو رہی ہے...");
                progressWindow.ProgressPercentage.Report(5);
                result = PdfPathHelper.RelinkAllBooks(_database, newPath, (current, total) =>
                {
                    progressWindow.ProgressMessage.Report($"کتابوں کی جانچ جاری ہے: {current} / {total}");
                    // Guards against dividing by a zero total. Example: current 25 of total 200
                    // gives 25 * 100.0 / 200 = 12.5, reported as 12.
                    if (total > 0)
                        progressWindow.ProgressPercentage.Report((int)(current * 100.0 / total));
                });
            });
            // Reached only if RelinkAllBooks returned normally; any thrown exception goes to
            // ReportError instead.
            progressWindow.ReportSuccess($"مطابقت مکمل ہو گئی!\nکل کتب: {result.total}\nکامیابی سے منسلک کتب: {result.matched}");
        }
        catch (Exception ex)
        {
            progressWindow.ReportError("خرابی: " + ex.Message);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        string newPath = TxtPdfPath.Text.Trim();
        // An empty path is allowed and is saved as an empty setting; only a non-empty path naming
        // a missing folder blocks the save, and then no setting is written at all.
        if (!string.IsNullOrEmpty(newPath) && !Directory.Exists(newPath))
        {
            MessageBox.Show("منتخب کردہ فولڈر موجود نہیں ہے۔ براہ کرم درست پاتھ منتخب کریں۔", "تنبیہ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _database.SaveSetting("PdfFolderPath", newPath);
        // Cleared after every save, even if the path did not change, so later PDF lookups use the
        // stored value.
        PdfPathHelper.ClearCache();

        // Save Splash Design choice
        string splashDesign;
        // If no splash radio button is checked, RoyalBrown is stored, matching the constructor's
        // default.
        if (RbSplashNavy.IsChecked == true)
        {
            splashDesign = "RoyalNavy";
        }
        else if (RbSplashPurple.IsChecked == true)
        {
            splashDesign = "ClassicPurple";
        }
        else if (RbSplashEmerald.IsChecked == true)
        {
            splashDesign = "EmeraldGold";
        }
        else
        {
            splashDesign = "RoyalBrown";
        }
        _database.SaveSetting("SplashDesign", splashDesign);

        // Save Main Window Theme choice
        string mainTheme;
        // Brown is tested first, but the final else also yields RoyalBrown, so an unchecked group
        // stores the same value as the brown button.
        if (RbThemeBrown.IsChecked == true)
        {
            mainTheme = "RoyalBrown";
        }
        else if (RbThemeMosque.IsChecked == true)
        {
            mainTheme = "EmeraldMosque";
        }
        else if (RbThemeTeal.IsChecked == true)
        {
            mainTheme = "TealOcean";
        }
        else
        {
            mainTheme = "RoyalBrown";
        }
        _database.SaveSetting("MainWindowTheme", mainTheme);

        // Save home screen visibility settings
        _database.SaveSetting("ShowHomeRecent", ChkShowHomeRecent.IsChecked == true ? "1" : "0");
        _database.SaveSetting("ShowHomeFavorites", ChkShowHomeFavorites.IsChecked == true ? "1" : "0");
        _database.SaveSetting("ShowHomeFeatures", ChkShowHomeFeatures.IsChecked == true ? "1" : "0");

        MessageBox.Show("ترتیبات کامیابی سے محفوظ ہو گئیں۔", "ترتیبات محفوظ", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
        Close();
    }

    private void BtnPreviewSplash_Click(object sender, RoutedEventArgs e)
    {
        // Each preview button carries its design name in Tag; a button whose Tag is not a string
        // does nothing.
        if (sender is Button btn && btn.Tag is string chosenDesign)
        {
            var previewSplash = new SplashScreenWindow(true, chosenDesign);
            previewSplash.Owner = this;
            // ShowDialog blocks this window until the preview is closed.
            previewSplash.ShowDialog();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnBuildIndex_Click(object sender, RoutedEventArgs e)
    {
        var service = new LuceneService();
        // The light-stemming option is taken from the radio button at the moment of the click;
        // changing it later does not affect an indexing run already started.
        service.UseLight10 = RbIndexLight10.IsChecked == true;
        // The index is built from the velvivio.db in the application folder, the same file that
        // export copies and database import overwrites.
        string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velvivio.db");
        var dialog = new IndexingDialog(service, dbPath);
        dialog.Owner = this;
        // The indexing dialog is modeless: it is shown first and then told to start, and this
        // window stays usable while it runs.
        dialog.Show();
        dialog.StartIndexing();
    }

    private async void BtnExportLibrary_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        dialog.Description = "لائبریری ایکسپورٹ کے لیے فولڈر منتخب کریں";
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            string exportPath = dialog.SelectedPath;
            // Read on the UI thread before Task.Run, since WPF controls cannot be touched from the
            // background thread.
            bool includePdfs = ChkIncludePdfs.IsChecked == true;

            var progressWindow = new ProgressWindow();
            progressWindow.Owner = this;
            progressWindow.Show();

            try
            {
                await Task.Run(() =>
                {
                    progressWindow.ProgressMessage.Report("ڈیٹا بیس ایکسپورٹ ہو رہا ہے...");
                    
                    // Export the database
                    string sourceDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velvivio.db");
                    string exportDbPath = Path.Combine(exportPath, "velvivio.db");
                    // Any velvivio.db already in the chosen folder is overwritten.
                    File.Copy(sourceDbPath, exportDbPath, true);
                    progressWindow.ProgressPercentage.Report(10);

                    // Progress is split: the database copy reaches 10%, the PDFs fill 10 to 100%.
                    // Example: 4 books, after the first, 10 + (int)(0.25 * 90) = 10 + 22 = 32.
                    if (includePdfs)
                    {
                        progressWindow.ProgressMessage.Report("پی ڈی ایف ایکسپورٹ ہو رہی ہیں...");
                        // Books are read from the live database object, not from the copy just
                        // written.
                        var allBooks = _database.GetAllBooksFlat();
                        int count = allBooks.Count;
                        int current = 0;

                        foreach (var book in allBooks)
                        {
                            string resolvedPdf = PdfPathHelper.ResolvePdfPath(book, _database);
                            // Books whose PDF cannot be resolved or no longer exists are skipped
                            // silently but still advance the progress count.
                            if (!string.IsNullOrEmpty(resolvedPdf) && File.Exists(resolvedPdf))
                            {
                                // Books with an empty Category go into a folder with a fixed
                                // fallback name; with a Parent the layout nests as Category then
                                // Parent.
                                string category = string.IsNullOrEmpty(book.Category) ? "نامعلوم" : book.Category;
                                if (!string.IsNullOrEmpty(book.Parent))
                                    category = Path.Combine(book.Category!, book.Parent!);
                                
                                // This is the layout that ImportDatabase expects: a "Books" folder
                                // beside the exported velvivio.db.
                                string categoryPath = Path.Combine(exportPath, "Books", category);
                                string destFile = Path.Combine(categoryPath, book.Name + ".pdf");
                                // A name or category containing parts such as ".." could place the
                                // file outside the export folder; such books are skipped. Example:
                                // Name "..\..\x" resolves above exportPath and fails the check.
                                if (IsInsideFolder(exportPath, destFile))
                                {
                                    if (!Directory.Exists(categoryPath))
                                        Directory.CreateDirectory(categoryPath);
                                
                                    File.Copy(resolvedPdf, destFile, true);
                                }
                            }
                            
                            current++;
                            if (count > 0)
                                progressWindow.ProgressPercentage.Report(10 + (int)((double)current / count * 90));
                        }
                    }
                    else
                    {
                        progressWindow.ProgressPercentage.Report(100);
                    }
                });
                progressWindow.ReportSuccess("مکتبہ کامیابی سے ایکسپورٹ ہو گیا ہے!");
            }
            catch (Exception ex)
            {
                progressWindow.ReportError("ایکسپورٹ میں خرابی پیش آئی: " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Runs on the UI thread. Each book is handled in turn, and each render is awaited before the
    /// next starts, so at most one render thread is alive at a time.
    /// </summary>
    private async void BtnGenerateThumbnails_Click(object sender, RoutedEventArgs e)
    {
        var progressWindow = new ProgressWindow();
        progressWindow.Owner = this;
        progressWindow.Show();

        // Disabled for the whole run so a second click cannot start an overlapping pass; the
        // finally block turns it back on even after an error.
        BtnGenerateThumbnails.IsEnabled = false;

        try
        {
            var books = _database.GetAllBooksFlat();
            int totalBooks = books.Count;
            // Thumbnails live beside the executable, named by book id, so a book's thumbnail path
            // depends only on its Id.
            string thumbnailsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Thumbnails");

            if (!Directory.Exists(thumbnailsDir))
                Directory.CreateDirectory(thumbnailsDir);

            progressWindow.ProgressMessage.Report("تھمبنیل بنائے جا رہے ہیں...");

            // Books without a resolvable PDF fall into none of these three counters, so skipped +
            // generated + failed can be less than the book count.
            int skipped = 0; // already exist
            int generated = 0;
            int failed = 0;

            for (int i = 0; i < books.Count; i++)
            {
                var book = books[i];
                // Copy of the loop index taken for the progress calculation below.
                int bookIndex = i;

                string resolvedPdf = PdfPathHelper.ResolvePdfPath(book, _database);
                if (!string.IsNullOrEmpty(resolvedPdf) && File.Exists(resolvedPdf))
                {
                    string thumbPath = Path.Combine(thumbnailsDir, $"{book.Id}.png");

                    // Skip if thumbnail already exists
                    if (File.Exists(thumbPath))
                    {
                        skipped++;
                    }
                    else
                    {
                        // Generate on STA thread
                        var tcs = new TaskCompletionSource<bool>();
                        var thread = new System.Threading.Thread(() =>
                        {
                            try
                            {
                                using (var doc = PdfiumViewer.PdfDocument.Load(resolvedPdf))
                                {
                                    // Render first page at 200 DPI for good quality
                                    using (var img = doc.Render(0, 200, 280, 200, 200, PdfiumViewer.PdfRenderFlags.CorrectFromDpi))
                                    {
                                        // Save as high-quality PNG
                                        img.Save(thumbPath, System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                }
                                tcs.SetResult(true);
                            }
                            catch (Exception ex)
                            {
                                // The exception is passed through the task, so the await below
                                // throws and the book is counted as failed instead of crashing the
                                // thread.
                                tcs.SetException(ex);
                            }
                        });
                        thread.SetApartmentState(System.Threading.ApartmentState.STA);
                        // Background thread, so a render still running does not keep the process
                        // alive after the program exits.
                        thread.IsBackground = true;
                        thread.Start();

                        try
                        {
                            await tcs.Task;
                            generated++;
                        }
                        catch { failed++; }
                    }
                }

                if (totalBooks > 0)
                {
                    // Progress is based on position in the list, not on work done. Example: book
                    // index 9 of 40 gives (10 / 40) * 100 = 25.
                    progressWindow.ProgressPercentage.Report((int)((double)(bookIndex + 1) / totalBooks * 100));
                    progressWindow.ProgressMessage.Report($"بن چکے: {generated} | چھوڑے گئے: {skipped} | کل: {bookIndex + 1}/{totalBooks}");
                }
            }

            // When nothing new was made, the second message is shown, reporting only the skipped
            // count.
            string resultMsg = generated > 0
                ? $"مکمل! {generated} نئے تھمبنیل بنائے گئے، {skipped} پہلے سے موجود تھے اس لیے چھوڑ دیے گئے۔"
                : $"تمام {skipped} تھمبنیل پہلے سے موجود ہیں، کوئی نیا نہیں بنا!";
            // Books whose PDF could not be rendered or saved are counted apart.
            if (failed > 0) resultMsg += $"\n{failed} کتب کے تھمبنیل نہیں بن سکے۔";

            progressWindow.ReportSuccess(resultMsg);
        }
        catch (Exception ex)
        {
            progressWindow.ReportError("تھمبنیل بنانے میں خرابی پیش آئی: " + ex.Message);
        }
        finally
        {
            BtnGenerateThumbnails.IsEnabled = true;
        }
    }

    private void BtnImportLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Read before the file dialog opens; it applies only to .db imports and is ignored for
        // .umm packages.
        bool includePdfs = ChkImportIncludePdfs.IsChecked == true;

        using var dialog = new System.Windows.Forms.OpenFileDialog();
        dialog.Filter = "Supported Files (*.umm;*.db)|*.umm;*.db|UMM Files (*.umm)|*.umm|Database Files (*.db)|*.db|All Files (*.*)|*.*";
        dialog.Title = "امپورٹ کے لیے فائل منتخب کریں";
        
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            string sourceFile = dialog.FileName;
            // Extension checks are case-insensitive. A file chosen through the All Files filter
            // that is neither .umm nor .db is ignored without a message.
            if (sourceFile.EndsWith(".umm", StringComparison.OrdinalIgnoreCase))
            {
                ImportUmmFile(sourceFile);
                return;
            }

            if (!sourceFile.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ImportDatabase(sourceFile, includePdfs);
        }
    }

    private void ImportUmmFile(string ummPath)
    {
        // A fresh GUID makes each import's temp folder unique, so leftovers from an earlier run
        // cannot mix with this one.
        string tempDir = Path.Combine(Path.GetTempPath(), "VelvivioImport_" + Guid.NewGuid().ToString());
        try
        {
            Directory.CreateDirectory(tempDir);
            // A .umm package is read as a zip archive.
            System.IO.Compression.ZipFile.ExtractToDirectory(ummPath, tempDir);

            string metadataFile = Path.Combine(tempDir, "metadata.json");
            string metadataFolderFile = Path.Combine(tempDir, "metadata_folder.json");

            // A folder package is detected first; if both metadata files are present,
            // metadata.json is ignored.
            if (File.Exists(metadataFolderFile))
            {
                ImportFolderUmm(tempDir, metadataFolderFile);
            }
            else if (File.Exists(metadataFile))
            {
                ImportSingleUmm(tempDir, metadataFile);
            }
            else
            {
                System.Windows.MessageBox.Show("اس فائل میں ڈیٹا موجود نہیں ہے۔ یہ درست UMM فائل نہیں ہے۔", "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
                // The finally block still runs on this return, so the temp folder is removed.
                return;
            }

            System.Windows.MessageBox.Show("امپورٹ کامیابی سے مکمل ہو گئی ہے۔\nبراہ کرم تبدیلیاں دیکھنے کے لیے ایپ کو دوبارہ شروع کریں۔", "کامیابی", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Also shows the exceptions the import helpers throw when the user cancels a folder
            // dialog or a book name fails the containment check.
            System.Windows.MessageBox.Show("امپورٹ میں خرابی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (Directory.Exists(tempDir))
            {
                // Cleanup failures are swallowed so they cannot hide the import's own result
                // message.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }
    }

    private void ImportDatabase(string sourceDbPath, bool includePdfs)
    {
        string? sourceBooksDir = null;
        if (includePdfs)
        {
            // PDFs are expected in a Books folder beside the chosen .db, the layout
            // BtnExportLibrary_Click writes.
            sourceBooksDir = Path.Combine(Path.GetDirectoryName(sourceDbPath)!, "Books");
            if (!Directory.Exists(sourceBooksDir))
            {
                System.Windows.MessageBox.Show("پی ڈی ایف امپورٹ کرنے کے لیے 'Books' کا فولڈر اسی جگہ پر موجود ہونا چاہیے جہاں velvivio.db ہے، مگر وہ نہیں ملا۔", "خرابی", MessageBoxButton.OK, MessageBoxImage.Warning);
                // A missing Books folder does not stop the import; it continues as a database-only
                // import.
                includePdfs = false;
            }
        }

        string? targetPdfDir = null;
        var promptResult = System.Windows.MessageBox.Show(
            "کیا آپ پی ڈی ایف فائلوں کے فولڈر کا نیا پاتھ دینا چاہتے ہیں؟",
            "پاتھ اپڈیٹ",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (promptResult == MessageBoxResult.Yes)
        {
            using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "کتب کا نیا فولڈر منتخب کریں (جہاں کتب رکھی جائیں گی)";
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                targetPdfDir = folderDialog.SelectedPath;
                TxtPdfPath.Text = targetPdfDir;
            }
            else
            {
                // Cancelling the folder dialog abandons the whole import before anything is
                // copied.
                return;
            }
        }
        else
        {
            // Answering No uses the text box value, which may not have been saved yet.
            targetPdfDir = TxtPdfPath.Text.Trim();
        }

        if (string.IsNullOrEmpty(targetPdfDir))
        {
            System.Windows.MessageBox.Show("پی ڈی ایف کتب کا پاتھ درکار ہے۔", "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            string appDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velvivio.db");
            
            // Pooled SQLite connections keep the database file open, so the pools are cleared
            // first; otherwise overwriting the live velvivio.db can fail because the file is in
            // use.
            SqliteConnection.ClearAllPools();
            // The application's database file is replaced outright; the third argument allows
            // overwriting the existing file.
            File.Copy(sourceDbPath, appDbPath, true);

            if (includePdfs && sourceBooksDir != null && Directory.Exists(sourceBooksDir))
            {
                // The Books tree is merged into the target folder, keeping its Category and Parent
                // subfolders and overwriting files with the same names.
                CopyDirectory(sourceBooksDir, targetPdfDir!);
            }

            if (!string.IsNullOrEmpty(targetPdfDir))
            {
                _database.SaveSetting("PdfFolderPath", targetPdfDir);
                // Runs on the database object after its file was replaced, so the stored folder
                // and book paths are written into the imported data.
                _database.UpdateBookPaths(targetPdfDir);
            }

            System.Windows.MessageBox.Show("ڈیٹا بیس کامیابی سے امپورٹ ہو گیا ہے۔ براہ کرم نئی ترتیبات لاگو کرنے کے لیے سافٹ ویئر کو دوبارہ شروع کریں۔", "امپورٹ مکمل", MessageBoxButton.OK, MessageBoxImage.Information);
            // The application is shut down after the message so it restarts on the newly copied
            // database.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("امپورٹ میں خرابی پیش آئی: " + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Compares full paths, so relative segments such as ".." are resolved first. The base gets a
    /// trailing separator so a sibling with a longer name does not match: base C:\Lib becomes
    /// C:\Lib\, and C:\Library\a.pdf then fails the check. Case is ignored.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string candidate)
    {
        string basePath = Path.GetFullPath(baseDir);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            basePath += Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recursive copy: files first, then each subfolder in turn. Existing files with the same name
    /// are overwritten, and destination folders are created as needed.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, destFile, true);
        }
        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            string destDir = Path.Combine(destinationDir, Path.GetFileName(dir));
            CopyDirectory(dir, destDir);
        }
    }

    private void ImportFolderUmm(string tempDir, string metadataFile)
    {
        string json = File.ReadAllText(metadataFile);
        var pkg = System.Text.Json.JsonSerializer.Deserialize<UmmFolderPackageData>(json);
        // A package that fails to deserialize or has no book list is ignored silently, and the
        // caller still shows its success message.
        if (pkg == null || pkg.Books == null) return;

        string pdfsDir = Path.Combine(tempDir, "pdfs");
        // In a folder package, each PDF in "pdfs" is named by the book's Id in the source library.
        bool hasPdfs = Directory.Exists(pdfsDir) && Directory.GetFiles(pdfsDir, "*.pdf").Length > 0;

        string targetPdfDir = TxtPdfPath.Text.Trim();
        string pathForDb = targetPdfDir;

        if (hasPdfs)
        {
            var result = System.Windows.MessageBox.Show(
                "اس UMM میں پی ڈی ایف فائلیں بھی موجود ہیں۔\nکیا آپ انہیں کسی خاص فولڈر میں محفوظ کرنا چاہتے ہیں؟",
                "پی ڈی ایف پاتھ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The folder dialog also opens when the text box is empty, since the copied files need
            // somewhere to go. Cancelling throws before any book is added, and ImportUmmFile
            // reports it as an error.
            if (result == MessageBoxResult.Yes || string.IsNullOrEmpty(pathForDb))
            {
                using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderDialog.Description = "پی ڈی ایف محفوظ کرنے کے لیے فولڈر منتخب کریں";
                if (!string.IsNullOrEmpty(targetPdfDir) && Directory.Exists(targetPdfDir))
                {
                    folderDialog.SelectedPath = targetPdfDir;
                }

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathForDb = folderDialog.SelectedPath;
                }
                else
                {
                    throw new Exception("امپورٹ منسوخ کر دی گئی۔");
                }
            }

            if (!Directory.Exists(pathForDb))
            {
                Directory.CreateDirectory(pathForDb);
            }
        }

        foreach (var book in pkg.Books)
        {
            // The package Id is kept because it names the PDF file and is the key into BooksToc;
            // AddBook returns the book's new Id here.
            int oldId = book.Id;
            
            string pdfFile = Path.Combine(pdfsDir, oldId.ToString() + ".pdf");
            if (File.Exists(pdfFile))
            {
                string destPath = Path.Combine(pathForDb, book.Name + ".pdf");
                // Throws on the first unsafe name; books added earlier in this loop remain in the
                // database.
                if (!IsInsideFolder(pathForDb, destPath))
                {
                    throw new Exception("کتاب کا نام درست نہیں ہے: " + book.Name);
                }
                File.Copy(pdfFile, destPath, true);
                book.Path = destPath;
            }
            else
            {
                // Without a bundled PDF, the path is pointed at the current folder using the
                // book's name; with an empty folder box, the package's own Path is kept.
                if (!string.IsNullOrEmpty(targetPdfDir))
                {
                    book.Path = Path.Combine(targetPdfDir, book.Name + ".pdf");
                }
            }

            PlaceInLibraryFolder(book);
            int newBookId = _database.AddBook(book);

            if (pkg.BooksToc.ContainsKey(oldId) && pkg.BooksToc[oldId] != null && pkg.BooksToc[oldId].Count > 0)
            {
                var tocList = pkg.BooksToc[oldId];
                var oldToNewMap = new Dictionary<int, int>();
                var sortedToc = new List<TocItem>(tocList);
                // Sorting by old Id relies on parent entries having smaller ids than their
                // children, so each parent is inserted and mapped before any child needs it.
                sortedToc.Sort((a, b) => a.Id.CompareTo(b.Id));
                
                foreach (var item in sortedToc)
                {
                    int oldTocId = item.Id;
                    int? oldParentId = item.ParentId;
                    
                    item.BookId = newBookId;
                    // A zero, missing or not-yet-mapped parent makes the entry top level. Example:
                    // items 5 (no parent) and 7 (parent 5); 5 is inserted as new id 120, so 7 is
                    // stored with ParentId 120.
                    if (oldParentId.HasValue && oldParentId.Value != 0 && oldToNewMap.ContainsKey(oldParentId.Value))
                    {
                        item.ParentId = oldToNewMap[oldParentId.Value];
                    }
                    else
                    {
                        item.ParentId = null;
                    }
                    
                    int newTocId = _database.AddTocItem(item);
                    oldToNewMap[oldTocId] = newTocId;
                }
            }
        }
    }

    /// <summary>
    /// Package folder ids don't hold in this library, so an imported book goes into this library's
    /// folder named by its Category and then its Parent, each found or created as AddBooksWindow does.
    /// </summary>
    private void PlaceInLibraryFolder(Book book)
    {
        int? parentId = null;
        // Category is looked up first with a null parent, then Parent inside it. Empty names are
        // skipped, so a book with only a Parent lands in a top-level folder of that name, and with
        // neither FolderId is null.
        foreach (var name in new[] { book.Category, book.Parent })
        {
            if (!string.IsNullOrEmpty(name)) parentId = _database.GetOrCreateFolder(name, parentId);
        }
        book.FolderId = parentId;
    }

    private void ImportSingleUmm(string tempDir, string metadataFile)
    {
        string json = File.ReadAllText(metadataFile);
        var pkg = System.Text.Json.JsonSerializer.Deserialize<UmmPackageData>(json);
        if (pkg == null || pkg.Book == null) return;

        // A single-book package stores its PDF under the fixed name book.pdf.
        string pdfPath = Path.Combine(tempDir, "book.pdf");
        // Starts as the path recorded in the package and is replaced only when a bundled PDF is
        // copied.
        string destPdfPath = pkg.Book.Path;
        
        string targetPdfDir = TxtPdfPath.Text.Trim();

        if (File.Exists(pdfPath))
        {
            var result = System.Windows.MessageBox.Show(
                "اس UMM میں پی ڈی ایف (" + pkg.Book.Name + ".pdf) بھی موجود ہے۔\nکیا آپ اسے کسی خاص فولڈر میں محفوظ کرنا چاہتے ہیں؟",
                "پی ڈی ایف پاتھ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            string pathForDb = targetPdfDir;
            // As in the folder import, an empty text box forces the folder dialog, and cancelling
            // it throws before anything is written.
            if (result == MessageBoxResult.Yes || string.IsNullOrEmpty(pathForDb))
            {
                using var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderDialog.Description = "پی ڈی ایف محفوظ کرنے کے لیے فولڈر منتخب کریں";
                if (!string.IsNullOrEmpty(targetPdfDir) && Directory.Exists(targetPdfDir))
                {
                    folderDialog.SelectedPath = targetPdfDir;
                }

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathForDb = folderDialog.SelectedPath;
                }
                else
                {
                    throw new Exception("امپورٹ منسوخ کر دی گئی۔");
                }
            }

            if (!Directory.Exists(pathForDb))
            {
                Directory.CreateDirectory(pathForDb);
            }

            destPdfPath = Path.Combine(pathForDb, pkg.Book.Name + ".pdf");
            // Rejects book names that would put the copy outside the chosen folder.
            if (!IsInsideFolder(pathForDb, destPdfPath))
            {
                throw new Exception("کتاب کا نام درست نہیں ہے: " + pkg.Book.Name);
            }
            File.Copy(pdfPath, destPdfPath, true);
            pkg.Book.Path = destPdfPath;
        }
        else
        {
            if (!string.IsNullOrEmpty(targetPdfDir))
            {
                // With no bundled PDF, the book is pointed at the current PDF folder under its own
                // name, if one is set.
                pkg.Book.Path = Path.Combine(targetPdfDir, pkg.Book.Name + ".pdf");
            }
        }

        PlaceInLibraryFolder(pkg.Book);
        int newBookId = _database.AddBook(pkg.Book);

        if (pkg.TocItems != null && pkg.TocItems.Count > 0)
        {
            var oldToNewMap = new Dictionary<int, int>();
            var sortedToc = new List<TocItem>(pkg.TocItems);
            // Same remapping as the folder import: entries are inserted in ascending old-id order,
            // and each old id is mapped to the id returned by AddTocItem so children can find
            // their new parent.
            sortedToc.Sort((a, b) => a.Id.CompareTo(b.Id));

            foreach (var item in sortedToc)
            {
                int oldId = item.Id;
                int? oldParentId = item.ParentId;

                item.BookId = newBookId;
                if (oldParentId.HasValue && oldParentId.Value != 0 && oldToNewMap.ContainsKey(oldParentId.Value))
                {
                    item.ParentId = oldToNewMap[oldParentId.Value];
                }
                else
                {
                    item.ParentId = null;
                }

                int newId = _database.AddTocItem(item);
                oldToNewMap[oldId] = newId;
            }
        }
    }
}
