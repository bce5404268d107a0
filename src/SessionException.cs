namespace CysaLix;

/// <summary>A session failure whose message is shown to the user as it is.</summary>
public sealed class SessionException(string message) : Exception(message);
