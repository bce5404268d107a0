namespace CysaLix;

/// <summary>
/// One row of a transfer list. Direction is "in" or "out", State is "progress", "done" or
/// "error". A newer row with the same Id replaces the older one.
/// </summary>
public sealed class TransferItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public ulong Size { get; init; }
    public ulong Received { get; init; }
    public string Direction { get; init; } = "in";
    public string State { get; init; } = "progress";
    public string Message { get; init; } = "";
    /// <summary>Where a finished incoming file was saved.</summary>
    public string? FilePath { get; init; }

    /// <summary>The line the host window shows, e.g. "↓ bericht.pdf 42 %".</summary>
    public string Label
    {
        get
        {
            var head = (Direction == "in" ? "↓ " : "↑ ") + Name;
            if (State == "done") return head + " fertig";
            if (State == "error") return head + ": " + Message;
            var percent = Size == 0 ? 0 : (int)Math.Min(100, Received * 100.0 / Size);
            return $"{head} {percent} %";
        }
    }
}
