using System.Text.Json.Serialization;

namespace CysaLix;

/// <summary>One entry of the connection history. Favourites are kept however old they are.</summary>
public sealed class PeerBookmark
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Favorite { get; set; }
    public bool RememberPassword { get; set; }

    /// <summary>In UTC.</summary>
    public DateTime LastUsed { get; set; }

    /// <summary>Length of the last session in seconds, null until one was closed.</summary>
    public double? Duration { get; set; }

    /// <summary>The name, or the formatted code when the entry has no name.</summary>
    [JsonIgnore]
    public string Title => Name.Length > 0 ? Name : IDFormat.Format(Code);
}
