/*
 * Modal prompt for one line of text. The input is prefilled with a default and selected, so typing
 * replaces it. Callers should read InputText only when ShowDialog returns true.
 */
using System;
using System.Windows;

namespace ObsaRex.Views
{
    public partial class InputDialog : Window
    {
        public string InputText { get; private set; }

        public InputDialog(string prompt, string defaultText = "")
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            TxtPrompt.Text = prompt;
            TxtInput.Text = defaultText;
            TxtInput.SelectAll();
            TxtInput.Focus();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is stored before validation. Whitespace-only input therefore counts
            // as empty and keeps the dialog open without setting DialogResult.
            this.InputText = TxtInput.Text.Trim();
            if (string.IsNullOrEmpty(this.InputText))
            {
                MessageBox.Show("براہ کرم کچھ درج کریں۔", "خالی", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            this.DialogResult = true;
            this.Close();
        }
    }
}
