using System.Windows;

namespace WinDocker
{
    /// <summary>
    /// The app lives in the tray: the flyout is mostly hidden, so only Exit or WM_CLOSE end it.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The constructor hides the flyout and puts up the tray icon, which shows it.
            new MainWindow();
        }
    }
}
