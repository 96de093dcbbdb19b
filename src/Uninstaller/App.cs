/*
 * Starts the application by showing the uninstaller window after the base startup has run.
 */
using System.Windows;

namespace PixyUninstaller;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new UninstallerWindow().Show();
    }
}
