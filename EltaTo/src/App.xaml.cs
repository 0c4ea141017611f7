using System.Windows;

namespace EltaTo
{
    /// <summary>
    /// Starts the station's main window. There is no MainWindow.xaml, so the window is created
    /// here rather than through StartupUri.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
