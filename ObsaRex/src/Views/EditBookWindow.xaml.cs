/*
 * Modal dialog for editing a book's name, author and publisher, prefilled from the constructor
 * arguments. Save rejects a blank name, stores the trimmed values in the properties and closes
 * with DialogResult true. Callers should read the properties only in that case, because Cancel
 * leaves them unset.
 */
using System.Windows;

namespace ObsaRex.Views
{
    public partial class EditBookWindow : Window
    {
        public string BookName { get; private set; }
        public string? Author { get; private set; }
        public string? Publisher { get; private set; }

        public EditBookWindow(string currentName, string? currentAuthor, string? currentPublisher)
        {
            InitializeComponent();
            Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
            TxtName.Text = currentName;
            TxtAuthor.Text = currentAuthor;
            TxtPublisher.Text = currentPublisher;
            
            // Focusing and selecting the name lets typing replace it at once.
            TxtName.Focus();
            TxtName.SelectAll();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                System.Windows.MessageBox.Show("کتاب کا نام لکھنا لازمی ہے۔", "غلطی", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BookName = TxtName.Text.Trim();
            // An empty box gives an empty string here rather than null, so callers should not
            // treat null as "no author".
            Author = TxtAuthor.Text?.Trim();
            Publisher = TxtPublisher.Text?.Trim();

            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
