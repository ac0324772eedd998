/*
 * Shows progress while a search index is built from a database path. StartIndexing runs
 * LuceneService.BuildIndex on a worker thread and sends each progress callback back to the UI
 * thread. When the build ends, it shows either a success message or the exception message. The
 * close button is disabled for the whole run.
 */
using System;
using System.Windows;
using ObsaRex.SearchEngine;

namespace ObsaRex.Views
{
    public partial class IndexingDialog : Window
    {
        private readonly LuceneService _luceneService;
        private readonly string _dbPath;

        public IndexingDialog(LuceneService luceneService, string dbPath)
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            _luceneService = luceneService;
            _dbPath = dbPath;
        }

        public async void StartIndexing()
        {
            // Closing stays blocked until the build finishes or fails; the finally block
            // re-enables it in both cases.
            BtnClose.IsEnabled = false;
            try
            {
                await System.Threading.Tasks.Task.Run(() => 
                {
                    // BuildIndex runs off the UI thread, so each callback must go through the
                    // Dispatcher before touching controls. Invoke blocks the worker until that
                    // update has run.
                    _luceneService.BuildIndex(_dbPath, (current, total, bookName) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // Maximum is reset on every callback, so current 3 of total 10 shows
                            // the bar at 30%.
                            PbProgress.Maximum = total;
                            PbProgress.Value = current;
                            TxtStatus.Text = $"انڈکس ہو رہا ہے ({current}/{total}): {bookName}";
                        });
                    });
                });
                
                // After the await, execution resumes on the UI thread, so the controls are set
                // directly here.
                TxtStatus.Text = "انڈکس کامیابی سے مکمل ہو گیا!";
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "خرابی: " + ex.Message;
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            finally
            {
                BtnClose.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
