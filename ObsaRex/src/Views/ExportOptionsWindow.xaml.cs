/*
 * Modal dialog that turns a three-way radio choice into export flags, read by the caller after
 * ShowDialog returns true.
 */
using System.Windows;

namespace ObsaRex.Views
{
    public partial class ExportOptionsWindow : Window
    {
        public bool ExportPdf { get; private set; }
        public bool ExportUmm { get; private set; }
        public bool IncludePdfInUmm { get; private set; }

        public ExportOptionsWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => ObsaRex.Services.ThemeService.ApplyTheme(this);
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // ExportPdf is true only for the PDF-only choice. The "both" choice gives ExportUmm
            // and IncludePdfInUmm true with ExportPdf false. If no radio is checked, all three
            // stay false, yet DialogResult is still true.
            ExportPdf = RadioPdf.IsChecked == true;
            ExportUmm = RadioUmm.IsChecked == true || RadioBoth.IsChecked == true;
            IncludePdfInUmm = RadioBoth.IsChecked == true;
            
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
