using System.Security.Cryptography;

namespace CysaLix;

/// <summary>
/// What the app keeps between starts. The same shape serves as the machine copy that the service
/// and the --desktop process read; there an empty AgentToken means "not registered".
/// </summary>
public sealed class AppSettings
{
    public string ServerURL { get; set; } = "";
    public string TlsFingerprint { get; set; } = "";
    public string Password { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool AllowControl { get; set; }
    public bool UnattendedEnabled { get; set; }
    public string? DeviceID { get; set; }
    public bool Autostart { get; set; }

    /// <summary>Identifies this machine to the relay, so its device ID stays the same.</summary>
    public string AgentToken { get; set; } = "";

    /// <summary>A new user's defaults, with a new random agent token of 64 hex characters.</summary>
    public static AppSettings Fresh() => new()
    {
        ServerURL = "https://relay.example",
        DeviceName = Environment.MachineName,
        AllowControl = true,
        AgentToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))
    };
}
