/*
 * Turns a relay address into a TLS WebSocket base URL, rejecting unencrypted schemes and empty
 * input.
 */
namespace CysaLix;

public static class RelayAddress
{
    /// <summary>wss:// aus der Relay-HTTPS-/CDN-Adresse — nur TLS.</summary>
    public static string WebsocketBase(string serverUrl)
    {
        string root = serverUrl.Trim().TrimEnd('/');
        if (root.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "wss://" + root[8..];
        }
        if (root.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || root.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
        {
            throw new SessionException("Unverschlüsseltes WebSocket ist deaktiviert. Bitte https:// nutzen.");
        }
        if (root.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }
        // Whitespace-only input also ends here once trimmed, since no scheme test matches an empty
        // string.
        if (root.Length == 0)
        {
            throw new SessionException("Relay-Adresse fehlt.");
        }
        // Input without a scheme is treated as a bare host.
        return "wss://" + root;
    }
}
