using System.Windows;

namespace ObsaRex
{
    public partial class App : Application
    {
    }
}
