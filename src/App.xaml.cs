/*
 * Lets the launch handler decide at startup whether to open the window, shut down, or do neither.
 */
using System.Windows;

namespace CysaLix;

public partial class App : Application
{
    public App() => AppLaunch.Prepare(this);

    protected override void OnStartup(StartupEventArgs e)
    {
        switch (AppLaunch.Handle(e))
        {
            case LaunchResult.Window:
                base.OnStartup(e);
                break;
            case LaunchResult.Exit:
                Shutdown();
                break;
        }
    }
}
