namespace CysaLix;

/// <summary>One display of the host, as the viewer picks it.</summary>
public sealed class RemoteScreen
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Primary { get; init; }
}
