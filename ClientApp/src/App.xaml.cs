/*
 * Starts the client by opening the main window with the command-line arguments, then showing and
 * focusing it.
 */
using System.Windows;

namespace ClientApp
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A first argument of "/prompt" makes the window ask for BitLocker details.
            MainWindow wnd = new MainWindow(e.Args);
            wnd.Show();
            wnd.Activate();
        }
    }
}
