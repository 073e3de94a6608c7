using System.Windows;

namespace AppFollower
{
    /// <summary>
    /// Opens MainWindow, which reads the command line itself.
    /// </summary>
    public partial class App : Application
    {
        void App_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();
            // A follower that gave up while it was being constructed has closed its window already.
            if (Windows.Count > 0)
                window.Show();
            else
                Shutdown();
        }
    }
}
