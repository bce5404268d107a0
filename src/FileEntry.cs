namespace CysaLix;

/// <summary>One line of a folder listing: Kind is "dir" or "file".</summary>
public sealed class FileEntry
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "file";
    public ulong Size { get; init; }
}
