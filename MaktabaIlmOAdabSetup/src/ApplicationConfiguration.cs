/*
 * Sets process-wide WinForms defaults for visual styles, GDI text rendering and system-aware DPI,
 * before any window exists.
 */
using System.Windows.Forms;

namespace MaktabaIlmOAdabSetup
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
