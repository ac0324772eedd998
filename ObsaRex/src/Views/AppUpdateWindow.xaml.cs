/*
 * Shows the current and offered versions, downloads the installer with a progress display, then
 * launches it silently into the application directory and shuts the application down. The install
 * handler and the cancel button share _isBusy and _cts. While a download runs, the button cancels
 * it; at any other time it closes the window. On cancellation the install button is re-enabled for
 * a retry. Any other error shows a message and hides the progress panel.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using ObsaRex.Services;

namespace ObsaRex.Views
{
    public partial class AppUpdateWindow : Window
    {
        private readonly AppUpdateInfo _updateInfo;
        /// <summary>
        /// Exists for one download attempt only. It is created when the install starts and is
        /// disposed and set to null in finally, so Cancel falls back to closing the window.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Prevents a second click from starting a parallel download. It stays true after success
        /// because the application is shutting down.
        /// </summary>
        private bool _isBusy;

        public AppUpdateWindow(AppUpdateInfo updateInfo)
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);

            _updateInfo = updateInfo;

            var current = AppUpdateService.GetCurrentVersion();
            // Only Major.Minor.Build of the current version is shown; the revision is omitted.
            TxtVersionInfo.Text = $"موجودہ ورژن: {current.Major}.{current.Minor}.{current.Build}  ←  نیا ورژن: {_updateInfo.Version}";

            // Blank release notes leave the text block's default content in place.
            if (!string.IsNullOrWhiteSpace(_updateInfo.ReleaseNotes))
            {
                TxtReleaseNotes.Text = _updateInfo.ReleaseNotes;
            }
        }

        private async void BtnInstallUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            _isBusy = true;

            // From here on the cancel button stops the download instead of closing the window.
            BtnInstallUpdate.IsEnabled = false;
            BtnCancel.Content = "منسوخ کریں";
            ProgressPanel.Visibility = Visibility.Visible;
            TxtProgressStage.Text = "اپڈیٹ ڈاؤنلوڈ ہو رہی ہے...";
            UpdateProgressBar.IsIndeterminate = false;
            UpdateProgressBar.Value = 0;

            _cts = new CancellationTokenSource();
            try
            {
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // the controls are updated directly.
                var progress = new Progress<(long Downloaded, long? Total)>(p =>
                {
                    // Converts bytes to MB by dividing by 2^20. For example, 5242880 of 10485760
                    // bytes shows "5.0 / 10.0 MB" and 50%.
                    double mb = p.Downloaded / 1048576.0;
                    if (p.Total.HasValue && p.Total.Value > 0)
                    {
                        double totalMb = p.Total.Value / 1048576.0;
                        // The clamp keeps the bar within 0–100 even if the downloaded count
                        // exceeds the reported total.
                        int pct = Math.Clamp((int)Math.Round(p.Downloaded * 100.0 / p.Total.Value), 0, 100);
                        UpdateProgressBar.Value = pct;
                        TxtProgressPercent.Text = $"{pct}%";
                        TxtBytesInfo.Text = $"{mb:0.0} / {totalMb:0.0} MB";
                    }
                    else
                    {
                        // When the total is unknown or zero, no percentage can be computed, so
                        // only the downloaded megabytes are shown.
                        UpdateProgressBar.IsIndeterminate = true;
                        TxtProgressPercent.Text = "";
                        TxtBytesInfo.Text = $"{mb:0.0} MB";
                    }
                });

                string installerPath = await AppUpdateService.DownloadInstallerAsync(_updateInfo.DownloadUrl, progress, _cts.Token);

                // Download Complete, Launch Installer Silently
                UpdateProgressBar.IsIndeterminate = true;
                TxtProgressStage.Text = "ڈاؤنلوڈ مکمل! اپڈیٹ انسٹال ہو رہی ہے...";
                TxtProgressPercent.Text = "100%";
                TxtBytesInfo.Text = "انسٹالر شروع ہو رہا ہے، براہ کرم انتظار کریں...";
                // The download has finished, so cancellation no longer applies.
                BtnCancel.IsEnabled = false;

                // Awaiting yields to the dispatcher, which lets the completion text render before
                // the process launch and shutdown.
                await System.Threading.Tasks.Task.Delay(500);

                // Trailing separators are trimmed so the quoted value does not end in a backslash.
                // In Windows command-line parsing, "C:\App\" followed by a quote would escape the
                // quote; trimming yields --dir="C:\App" instead.
                string targetDir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                // With no SilentArgs, "--silent" is used. Otherwise the custom arguments are used,
                // and both forms get the same --dir.
                string arguments = string.IsNullOrWhiteSpace(_updateInfo.SilentArgs)
                    ? "--silent --dir=\"" + targetDir + "\""
                    : _updateInfo.SilentArgs + " --dir=\"" + targetDir + "\"";

                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = arguments,
                    UseShellExecute = true
                };

                // Launch the installer, then shut the app down so it can be updated
                Process.Start(startInfo);
                System.Windows.Application.Current.Shutdown();
            }
            catch (OperationCanceledException)
            {
                // The progress panel stays visible to show the cancelled message, and the install
                // button becomes usable again.
                TxtProgressStage.Text = "اپڈیٹ منسوخ کر دی گئی۔";
                _isBusy = false;
                BtnInstallUpdate.IsEnabled = true;
                BtnCancel.Content = "بند کریں";
            }
            catch (Exception ex)
            {
                MessageBox.Show("اپڈیٹ ڈاؤنلوڈ کرنے میں خرابی پیش آئی:\n" + ex.Message, "خرابی", MessageBoxButton.OK, MessageBoxImage.Error);
                _isBusy = false;
                BtnInstallUpdate.IsEnabled = true;
                // The cancel button is re-enabled because a failure after the download, such as
                // the process launch throwing, happens after it was disabled.
                BtnCancel.IsEnabled = true;
                BtnCancel.Content = "بند کریں";
                ProgressPanel.Visibility = Visibility.Collapsed;
            }
            finally
            {
                // Runs on success, cancellation and error alike, leaving _cts null so
                // BtnCancel_Click closes the window.
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy && _cts != null)
            {
                // Requesting cancellation keeps the window open; the install handler's catch then
                // resets the buttons.
                _cts.Cancel();
                return;
            }

            Close();
        }
    }
}
