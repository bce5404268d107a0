namespace CysaLix;

/// <summary>What App.OnStartup does after AppLaunch.Handle: open the window, exit, or run on without one.</summary>
public enum LaunchResult
{
    Window,
    Exit,
    Background,
}
