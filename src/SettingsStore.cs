using System.Text.Json;

namespace CysaLix;

/// <summary>
/// Keeps the settings as camelCase JSON: the user's copy and the bookmark history under %APPDATA%,
/// the machine copy for the service and the --desktop process under %ProgramData%, both in the
/// folder "BRASATRO QuickSupport".
/// </summary>
public static class SettingsStore
{
    const string Folder = "BRASATRO QuickSupport";
    const string SettingsFile = "settings.json";
    const string PeersFile = "peers.json";
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    // Computed on every call, so the folders follow the environment of the moment.
    internal static string UserFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Folder);

    static string MachineFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Folder);

    /// <summary>A missing or unreadable file gives a new user's defaults.</summary>
    public static AppSettings Load() => Read<AppSettings>(Path.Combine(UserFolder, SettingsFile)) ?? AppSettings.Fresh();

    /// <summary>
    /// A failed write is dropped: the callers run on the UI thread and keep the settings in memory.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            Write(UserFolder, SettingsFile, settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A missing or unreadable file gives empty settings: unattended off, no agent token.</summary>
    public static AppSettings LoadMachine() => Read<AppSettings>(Path.Combine(MachineFolder, SettingsFile)) ?? new AppSettings();

    /// <summary>IOException and UnauthorizedAccessException reach the caller.</summary>
    public static void SaveMachine(AppSettings settings) => Write(MachineFolder, SettingsFile, settings);

    public static List<PeerBookmark> LoadPeers() => Read<List<PeerBookmark>>(Path.Combine(UserFolder, PeersFile)) ?? [];

    public static void SavePeers(IEnumerable<PeerBookmark> peers)
    {
        try
        {
            Write(UserFolder, PeersFile, peers.ToList());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    static T? Read<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    static void Write<T>(string folder, string file, T value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), JsonSerializer.Serialize(value, Json));
    }
}
