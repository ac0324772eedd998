/*
 * Shows a splash window in one of four designs, either at startup or as a preview that can be
 * dismissed. The constructor picks the design id from the argument, then from the saved
 * "SplashDesign" setting in Velvivio.db beside the executable, and finally falls back to
 * "RoyalBrown". ApplyDesign collapses every design panel, shows the matching one and sets the
 * border. When Loaded fires, a timer starts: a preview closes after 3.5 seconds, while a normal
 * startup creates and shows MainWindow after 2.5 seconds and then closes the splash, so in normal
 * mode this window is what opens the main window.
 */
using System;
using System.Windows;
using ObsaRex.Database;

namespace ObsaRex.Views
{
    public partial class SplashScreenWindow : Window
    {
        /// <summary>
        /// Decides whether a click closes the window and whether Loaded opens MainWindow.
        /// </summary>
        private bool _isPreview;

        /// <summary>
        /// Normal startup mode, using the stored design.
        /// </summary>
        public SplashScreenWindow() : this(false) { }

        /// <summary>
        /// A null or empty designId makes the constructor read the saved choice from Velvivio.db
        /// next to the executable.
        /// </summary>
        public SplashScreenWindow(bool isPreview, string? designId = null)
        {
            InitializeComponent();
            _isPreview = isPreview;

            // Load the persisted setting dynamically from database if not explicitly passed in
            if (string.IsNullOrEmpty(designId))
            {
                // Any failure while opening or reading the database is swallowed so the splash
                // still appears; a missing file skips the read entirely.
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string dbPath = System.IO.Path.Combine(baseDir, "Velvivio.db");
                    if (System.IO.File.Exists(dbPath))
                    {
                        // A separate database instance, created only for this one setting lookup.
                        var tempDb = new VelvivioDatabase(dbPath);
                        designId = tempDb.GetSetting("SplashDesign");
                    }
                }
                catch { }
            }

            // Fallback to default if nothing found
            if (string.IsNullOrEmpty(designId))
            {
                // Also covers a stored setting that is empty.
                designId = "RoyalBrown";
            }

            ApplyDesign(designId);

            // Make preview window dismissible by clicking
            if (_isPreview)
            {
                this.Cursor = System.Windows.Input.Cursors.Hand;
                this.MouseDown += (s, e) => this.Close();
            }

            this.Loaded += SplashScreenWindow_Loaded;
        }

        /// <summary>
        /// Public, so it can be called again to switch designs. Any id not listed, such as
        /// "Unknown", falls to the EmeraldGold default.
        /// </summary>
        public void ApplyDesign(string designId)
        {
            // Hide all panels
            PanelEmeraldGold.Visibility = Visibility.Collapsed;
            // All four panels are collapsed first, so only the panel of the chosen case is visible
            // afterwards.
            PanelRoyalNavy.Visibility = Visibility.Collapsed;
            PanelClassicPurple.Visibility = Visibility.Collapsed;
            PanelRoyalBrown.Visibility = Visibility.Collapsed;

            switch (designId)
            {
                case "RoyalBrown":
                    // FindResource throws if the brush key cannot be found in the resource lookup.
                    MainBorder.Background = (System.Windows.Media.Brush)this.FindResource("BrownGradientBrush");
                    MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 212, 175, 55)); // Subtle antique gold border
                    MainBorder.BorderThickness = new System.Windows.Thickness(1.8);
                    // Effect is cleared in every branch, so switching designs never carries over
                    // an earlier effect.
                    MainBorder.Effect = null;
                    PanelRoyalBrown.Visibility = Visibility.Visible;
                    break;

                case "RoyalNavy":
                    MainBorder.Background = (System.Windows.Media.Brush)this.FindResource("NavyGradientBrush");
                    MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 100, 181, 246)); // Softer, elegant sky blue border
                    MainBorder.BorderThickness = new System.Windows.Thickness(1.5);
                    MainBorder.Effect = null;
                    PanelRoyalNavy.Visibility = Visibility.Visible;
                    break;

                case "ClassicPurple":
                    MainBorder.Background = (System.Windows.Media.Brush)this.FindResource("PurpleGradientBrush");
                    MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 64, 129)); // Soft rose fluorescent accent
                    MainBorder.BorderThickness = new System.Windows.Thickness(1.5);
                    MainBorder.Effect = null;
                    PanelClassicPurple.Visibility = Visibility.Visible;
                    break;

                default: // EmeraldGold
                    MainBorder.Background = (System.Windows.Media.Brush)this.FindResource("EmeraldGradientBrush");
                    MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 212, 175, 55)); // Fine gold border
                    MainBorder.BorderThickness = new System.Windows.Thickness(1.5);
                    MainBorder.Effect = null;
                    PanelEmeraldGold.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// The awaited delay does not block the UI thread, so the window keeps rendering while it
        /// waits.
        /// </summary>
        private async void SplashScreenWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isPreview)
            {
                // Preview: show slightly longer (3.5s) so user can admire it without opening the main app
                await System.Threading.Tasks.Task.Delay(3500);
                this.Close();
            }
            else
            {
                // Normal startup: show for 2.5s, then open the main window
                await System.Threading.Tasks.Task.Delay(2500);
                // The main window is shown before the splash closes. Under WPF's default shutdown
                // mode, closing the only open window first would end the application.
                var mainWindow = new MainWindow();
                mainWindow.Show();
                this.Close();
            }
        }
    }
}
