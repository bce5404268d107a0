using System.Drawing;

namespace CysaLix;

public static class TrayIcon
{
    /// <summary>The exe's own icon, or the standard application icon when it has none.</summary>
    public static Icon Create() =>
        Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;
}
