using System.Diagnostics;
using WinForms = System.Windows.Forms;

namespace CysaLix;

/// <summary>
/// The tray icon of a process without window (--tray, --desktop). Öffnen or a left click starts the
/// own exe, which opens the window or brings the open one forward (AppPresence).
/// </summary>
public static class BackgroundTray
{
    // Kept referenced so the icon lives as long as the process.
    private static WinForms.NotifyIcon? _icon;

    public static void Start()
    {
        var icon = new WinForms.NotifyIcon { Icon = TrayIcon.Create(), Text = "BRASATRO QuickSupport" };
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => Open());
        icon.ContextMenuStrip = menu;
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                Open();
        };
        icon.Visible = true;
        _icon = icon;
    }

    private static void Open() => Process.Start(Environment.ProcessPath!)?.Dispose();
}
