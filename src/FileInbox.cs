using System.Diagnostics;

namespace CysaLix;

/// <summary>
/// Received files without a target folder land in Downloads\BRASATRO QuickSupport. Names that
/// arrive from the other side are cut to a bare, valid Windows file name first.
/// </summary>
public static class FileInbox
{
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>The inbox folder, created when missing.</summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BRASATRO QuickSupport")).FullName;

    /// <summary>
    /// Drops any folder part (both separators, whatever the platform) and replaces the characters
    /// Windows forbids with '_', e.g. "..\a:b?.txt" becomes "a_b_.txt".
    /// </summary>
    public static string SafeName(string name)
    {
        var bare = Path.GetFileName(name.Replace('\\', '/'));
        var clean = new string(bare.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim();
        if (clean.Trim('.').Length == 0) throw new SessionException("Ungültiger Dateiname: " + name);
        return clean;
    }

    public static void Open()
    {
        var start = new ProcessStartInfo("explorer.exe");
        start.ArgumentList.Add(Folder());
        Process.Start(start)?.Dispose();
    }
}
