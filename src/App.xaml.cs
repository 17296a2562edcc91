using System.Windows;

namespace WiDIWPF
{
    /// <summary>
    /// Main application class
    /// </summary>
    public partial class App : Application
    {
    }
}
