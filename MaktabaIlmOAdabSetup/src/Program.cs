/*
 * Parses command-line switches for silent mode and a target folder, then runs the installer form
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace MaktabaIlmOAdabSetup
{
    static class Program
    {
        /// <summary>
        /// WinForms and the folder browser dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();

            bool isSilentUpdate = false;
            string? targetDir = null;

            // Switches match without regard to case, unknown arguments are ignored, and a later
            // --dir replaces an earlier one.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                    args[i].Equals("/SILENT", StringComparison.OrdinalIgnoreCase))
                {
                    isSilentUpdate = true;
                }
                else if (args[i].StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // 6 is the length of --dir=, and surrounding quotes are stripped.
                    targetDir = args[i].Substring(6).Trim('"');
                }
                else if (args[i].Equals("--dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // The pre-increment consumes the next argument as the folder, so the loop does
                    // not treat it as a switch.
                    targetDir = args[++i].Trim('"');
                }
            }

            Application.Run(new MainForm(isSilentUpdate, targetDir));
        }
    }
}
