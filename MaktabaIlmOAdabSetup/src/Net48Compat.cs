using System;
using System.Windows.Forms;

namespace MaktabaIlmOAdabSetup
{
    /// <summary>
    /// .NET Framework 4.8 lacks these members of later .NET, which ApplicationConfiguration and
    /// MainForm call. There the DPI mode comes from the application manifest instead.
    /// </summary>
    enum HighDpiMode { SystemAware }

    static class Net48Compat
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        }
    }
}
