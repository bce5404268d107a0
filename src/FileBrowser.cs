using System.Security;

namespace CysaLix;

/// <summary>
/// Browses this computer's folders for the file panel and for the viewer's listing requests.
/// The empty path stands for the list of drives ("Dieser PC").
/// </summary>
public static class FileBrowser
{
    public static string Home() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Folders first, then files, each ordered by name.</summary>
    public static (string Path, List<FileEntry> Entries) List(string path)
    {
        if (path.Length == 0)
        {
            var drives = DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .Select(drive => new FileEntry { Name = drive.Name, Kind = "dir" })
                .ToList();
            return ("", drives);
        }
        try
        {
            var folder = new DirectoryInfo(Full(path));
            var entries = folder.GetDirectories()
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new FileEntry { Name = item.Name, Kind = "dir" })
                .Concat(folder.GetFiles()
                    .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(item => new FileEntry { Name = item.Name, Kind = "file", Size = (ulong)item.Length }))
                .ToList();
            return (folder.FullName, entries);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException or SecurityException)
        {
            throw new SessionException("Ordner kann nicht geöffnet werden: " + path);
        }
    }

    public static string Child(string path, string name) => Path.Combine(path, name);

    /// <summary>"" for a drive or file-system root, null when already at the list of drives.</summary>
    public static string? Parent(string path)
    {
        if (path.Length == 0) return null;
        return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? "";
    }

    public static string DisplayPath(string path) => path.Length == 0 ? "Dieser PC" : path;

    public static string ResolveDirectory(string path)
    {
        // Exists is false for empty or malformed paths, so Full cannot throw after it.
        if (!Directory.Exists(path)) throw new SessionException("Ordner nicht gefunden: " + path);
        return Full(path);
    }

    public static string ResolveFile(string path)
    {
        if (!File.Exists(path)) throw new SessionException("Datei nicht gefunden: " + path);
        return Full(path);
    }

    // "C:\Daten\" and "C:\Daten" are the same folder; a root keeps its separator.
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
