namespace CysaLix;

/// <summary>
/// HostAdHoc is 0, so a default SessionKind is HostAdHoc.
/// </summary>
public enum SessionKind
{
    HostAdHoc,
    HostAgent,
    Viewer,
}
