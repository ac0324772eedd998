/*
 * Yes-or-no prompt about the PDF folder. DialogResult is true when the user picks open settings
 * and false for later; the caller decides what follows.
 */
using System.Windows;
using ObsaRex.Services;

namespace ObsaRex.Views
{
    public partial class PdfFolderPromptWindow : Window
    {
        public PdfFolderPromptWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);
        }

        private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
