/*
 * Starts the app: the main window with the production view model and the Windows dialogs.
 */
using System.Windows;

namespace CodeSigner.App;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
