using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CysaLix;

/// <summary>
/// Remembered passwords and the portal session, each encrypted for the current Windows user with
/// DPAPI and kept as Base64 in vault.json beside the user's settings. Nothing throws to the caller:
/// Load gives null and Store false when the store refuses.
/// </summary>
public static class PasswordVault
{
    static readonly object Gate = new();

    static string FilePath => Path.Combine(SettingsStore.UserFolder, "vault.json");

    public static string? Load(string key)
    {
        try
        {
            lock (Gate)
            {
                if (!Entries().TryGetValue(key, out var stored))
                    return null;
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool Store(string key, string value)
    {
        try
        {
            lock (Gate)
            {
                var entries = Entries();
                var sealedValue = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                entries[key] = Convert.ToBase64String(sealedValue);
                Write(entries);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Remove(string key)
    {
        try
        {
            lock (Gate)
            {
                var entries = Entries();
                if (entries.Remove(key))
                    Write(entries);
            }
        }
        catch (Exception)
        {
        }
    }

    static Dictionary<string, string> Entries()
    {
        if (!File.Exists(FilePath))
            return [];
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (JsonException)
        {
            // A damaged file counts as empty, so storing works again; its entries were lost anyway.
            return [];
        }
    }

    static void Write(Dictionary<string, string> entries)
    {
        Directory.CreateDirectory(SettingsStore.UserFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
    }
}
