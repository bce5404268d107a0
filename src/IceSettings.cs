namespace CysaLix;

/// <summary>STUN and TURN servers for the direct path, as the relay hands them out in ice_config.</summary>
public sealed class IceSettings
{
    public List<string> Stun { get; set; } = [];
    public List<string> TurnUrls { get; set; } = [];
    public string Username { get; set; } = "";
    public string Credential { get; set; } = "";

    /// <summary>Used until the relay sends its own list, and whenever that list has no STUN server.</summary>
    public static IceSettings Fallback { get; } = new() { Stun = ["stun:stun.l.google.com:19302"] };
}
