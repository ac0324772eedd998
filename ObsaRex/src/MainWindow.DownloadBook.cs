/*
 * Handles the download command from a library tree node's menu item. A node with its own book is
 * passed to DownloadSingleBookAndOpenAsync. A node with volumes has its volumes' books downloaded
 * as one batch while a progress window is shown. Afterwards, library availability is refreshed and
 * a snackbar reports how many succeeded and failed.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;

using Clipboard = System.Windows.Clipboard;

namespace ObsaRex;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private async void DownloadBook_Click(object sender, RoutedEventArgs e)
    {
        // Only menu items whose Tag is a BookNode are handled; any other sender does nothing.
        if (sender is System.Windows.Controls.MenuItem { Tag: BookNode node })
        {
            if (node.BookData != null)
            {
                await DownloadSingleBookAndOpenAsync(node.BookData, false);
            }
            else if (node.Volumes is { Count: > 0 })
            {
                // Volumes without book data are skipped, so a batch holds only downloadable
                // entries.
                var books = node.Volumes.Where(x => x.BookData != null).Select(x => x.BookData!).ToList();

                // If no volume has book data, this returns before any progress window is opened.
                if (books.Count == 0)
                {
                    return;
                }

                var progressWin = new ProgressWindow { Owner = this };
                progressWin.Show();
                try
                {
                    // The progress handler does nothing, so the window gets no per-book updates.
                    var progress = new Progress<BookDownloadProgress>(p => { });
                    var summary = await CloudflareLibraryService.DownloadBooksBatchAsync(books, _database, progress);
                    progressWin.Close();

                    RefreshLibraryAvailability();
                    MainSnackbar.MessageQueue?.Enqueue(
                        $"جلدیں ڈاؤنلوڈ ہو گئیں: {summary.Downloaded} کامیاب، {summary.Failed} ناکام",
                        null, null, null, false, false, TimeSpan.FromSeconds(4));
                }
                catch (Exception ex)
                {
                    // The progress window is also closed here so that it does not stay open after
                    // a failed batch.
                    progressWin.Close();
                    System.Windows.MessageBox.Show($"ڈاؤنلوڈ میں خرابی: {ex.Message}", "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
