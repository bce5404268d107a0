namespace CysaLix;

/// <summary>
/// Home is declared first, so it is the value 0 and the default.
/// </summary>
public enum AppMode
{
    Home,
    Host,
}
