/*
 * Appends timestamped lines to two log files, one in the user's roaming application data and one
 * in the machine-wide common application data folder.
 */
namespace CysaLix;

internal static class AppLog
{
    public static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRASATRO QuickSupport",
        "quicksupport.log");

    static readonly object Gate = new();

    public static void Write(string message)
    {
        // Any failure, such as a denied machine folder, is swallowed, so Write does not throw. A
        // failure on the first file also skips the second.
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
            // The lock keeps lines from concurrent threads whole. Directories are created on every
            // write, so a deleted folder is restored.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
                string machinePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRASATRO QuickSupport");
                Directory.CreateDirectory(machinePath);
                File.AppendAllText(System.IO.Path.Combine(machinePath, "quicksupport.log"), line);
            }
        }
        catch (Exception)
        {
        }
    }
}
