/*
 * Starts the app: the main window with the production view model and the Windows dialogs, or,
 * with --primitive-showcase, the primitive review window with its sample rows.
 */
using System.Windows;

namespace CodeSigner.App;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        MainWindow = e.Args.Contains("--primitive-showcase") ? new PrimitiveShowcaseWindow() : new MainWindow();
        MainWindow.Show();
    }
}
