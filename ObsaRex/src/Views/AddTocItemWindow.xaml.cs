/*
 * Dialog that collects a title, a page number and a folder flag for a new table-of-contents entry,
 * prefilled from the constructor arguments. Save checks the input, copies it into the read-only
 * properties, sets IsSaved and closes the window. Cancel clears IsSaved and closes. Callers should
 * read ItemTitle, PageNumber and IsFolder only when IsSaved is true, because IsSaved reports the
 * outcome whether or not the window was shown modally.
 */
using System.Windows;
using System.Windows.Controls;
using ObsaRex.Services;

namespace ObsaRex.Views
{
    /// <summary>
    /// ایڈیٹوریل ٹپکس: نیا مینو آئٹم داخل کریں
    /// </summary>
    public partial class AddTocItemWindow : Window
    {
        public string ItemTitle { get; private set; } = "";
        public int PageNumber { get; private set; }
        public bool IsFolder { get; private set; }
        public bool IsSaved { get; private set; } = false;

        public AddTocItemWindow(int defaultPage = 1, string defaultTitle = "", bool isFolder = false)
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);

            TxtTitle.Text = defaultTitle;
            TxtPage.Text = defaultPage.ToString();
            ChkIsFolder.IsChecked = isFolder;

            TxtTitle.Focus();
        }

        /// <summary>
        /// Blocks typed text that contains any non-digit: "12" is accepted and "1a" or "-" is
        /// rejected. Save still re-parses the field, so the page number is validated again there.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtTitle.Text))
            {
                MessageBox.Show("براہ کرم عنوان درج کریں۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A digits-only value that is too large for int, such as "99999999999", fails TryParse
            // and shows the same warning.
            if (!int.TryParse(TxtPage.Text, out int page))
            {
                MessageBox.Show("براہ کرم درست صفحہ نمبر درج کریں۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The whitespace-only case is already rejected above, so trimming here cannot produce
            // an empty title.
            ItemTitle = TxtTitle.Text.Trim();
            PageNumber = page;
            // IsChecked is a nullable bool; comparing with true turns the indeterminate (null)
            // state into false.
            IsFolder = ChkIsFolder.IsChecked == true;
            IsSaved = true;
            try
            {
                DialogResult = true;
            }
            catch
            {
                // DialogResult valid only when ShowDialog is used
            }
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsSaved = false;
            try
            {
                DialogResult = false;
            }
            catch
            {
                // DialogResult valid only when ShowDialog is used
            }
            Close();
        }
    }
}
