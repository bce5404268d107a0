using Microsoft.Win32;

namespace CysaLix;

/// <summary>Starts the own exe at logon through the user's Run key.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BRASATRO QuickSupport";

    /// <summary>Registry errors are thrown; the caller shows them and keeps the old flag.</summary>
    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
