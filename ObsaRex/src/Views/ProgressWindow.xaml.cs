/*
 * Progress display for an operation run by other code. Callers report percentages and detail text
 * through the two IProgress properties, then call ReportSuccess or ReportError to show the outcome
 * and reveal the OK button.
 */
using System;
using System.Windows;
using Services = ObsaRex.Services;

namespace ObsaRex.Views
{
    public partial class ProgressWindow : Window
    {
        public IProgress<int> ProgressPercentage { get; private set; }
        public IProgress<string> ProgressMessage { get; private set; }

        public ProgressWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            // Progress<T> captures the synchronization context at construction, so this window
            // must be created on the UI thread for reports from worker threads to reach the
            // controls.
            ProgressPercentage = new Progress<int>(value => ProgressBar.Value = value);
            ProgressMessage = new Progress<string>(message => TxtDetails.Text = message);
        }

        public void ReportSuccess(string successMessage)
        {
            // Dispatcher.Invoke lets this be called from any thread; it blocks the caller until
            // the UI update runs.
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = successMessage;
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
                TxtDetails.Text = "";
                // The bar is forced to 100 even if the last reported percentage was lower.
                ProgressBar.Value = 100;
                BtnOk.Visibility = Visibility.Visible;
            });
        }

        public void ReportError(string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = "خرابی!";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
                TxtDetails.Text = errorMessage;
                // On error, the bar keeps its last value.
                BtnOk.Visibility = Visibility.Visible;
            });
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
