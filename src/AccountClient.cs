/*
 * Talks to a web portal's JSON endpoints for login, logout, subscription status and a synced
 * favorites list, and keeps the session in one password vault entry. Every AccountClient call goes
 * through Send, which adds the token header, turns transport failures, 401 and other non-2xx
 * replies into AccountException, and returns a parsed JsonDocument that the caller must dispose.
 * Decoders read fields only through Text and TryInt. A missing or wrongly typed field therefore
 * gives null or a skipped entry instead of an exception. AccountStore stores AccountSession as
 * camelCase JSON and rejects stored sessions whose token is not 64 characters long.
 */
namespace CysaLix;

public sealed record RemoteFavorite(string Id, string Name, string Code);

public sealed class AccountException : Exception
{
    public AccountException(string message) : base(message) { }
}

public static class AccountStore
{
    /// <summary>
    /// One vault entry name holds the whole session JSON, and Load, Save and Clear all use it.
    /// </summary>
    const string Account = "portal-session";
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    public static AccountSession? Load()
    {
        string content = PasswordVault.Load(Account);
        if (string.IsNullOrWhiteSpace(content)) return null;
        try
        {
            var session = System.Text.Json.JsonSerializer.Deserialize<AccountSession>(content, Json);
            // A stored session counts only if it deserializes and its token has exactly 64
            // characters. Anything else is treated as being logged out.
            return session is not null && session.Token.Length == 64 ? session : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Corrupt JSON is also treated as no session rather than being reported as an error.
            return null;
        }
    }

    public static void Save(AccountSession session) => PasswordVault.Store(Account, System.Text.Json.JsonSerializer.Serialize(session, Json));

    public static void Clear() => PasswordVault.Remove(Account);
}

public static class AccountClient
{
    public const string Origin = "https://portal.example";
    /// <summary>
    /// One client is shared by all calls. A request that runs past 20 seconds ends in
    /// TaskCanceledException, which Send maps to the unreachable message.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<(AccountSession Session, AccountAccess Access)> Login(string email, string password)
    {
        // Login sends no token, and the credentials go as a JSON object with email and password
        // properties.
        using var root = await Send("/portal/anmelden", HttpMethod.Post, null, System.Text.Json.JsonSerializer.Serialize(new { email, password }));
        var data = root.RootElement;
        string? token = Text(data, "token");
        string? name = Text(data, "name");
        string? mail = Text(data, "email");
        AccountAccess? access = data.TryGetProperty("access", out var value) ? DecodeAccess(value) : null;
        // All four parts are required. A reply that lacks any string field or a decodable access
        // object throws instead of returning a partial session.
        return token is not null && name is not null && mail is not null && access is not null
            ? (new AccountSession(token, mail, name), access)
            : throw new AccountException("Die Anmeldung hat keine Sitzung geliefert.");
    }

    public static async Task Logout(string token)
    {
        // Any AccountException, such as an unreachable server or an already invalid token, is
        // swallowed so that a failed remote logout does not stop the caller.
        try
        {
            using var _ = await Send("/portal/abmelden", HttpMethod.Post, token, null);
        }
        catch (AccountException)
        {
        }
    }

    public static async Task<AccountAccess> Access(string token)
    {
        using var root = await Send("/portal/abo", HttpMethod.Get, token, null);
        // An undecodable reply throws here, whereas DecodeFavorites returns an empty list in the
        // same case.
        return DecodeAccess(root.RootElement) ?? throw new AccountException("Das Abo konnte nicht gelesen werden.");
    }

    public static async Task<List<RemoteFavorite>> Favorites(string token)
    {
        using var root = await Send("/portal/favoriten", HttpMethod.Get, token, null);
        return DecodeFavorites(root.RootElement);
    }

    public static async Task<List<RemoteFavorite>> SaveFavorites(IReadOnlyList<RemoteFavorite> items, string token)
    {
        // The full list is sent under a favorites key. The method returns the server's answer,
        // decoded like Favorites, rather than the input.
        string body = System.Text.Json.JsonSerializer.Serialize(new { favorites = items.Select(item => new { id = item.Id, name = item.Name, code = item.Code }).ToArray() });
        using var root = await Send("/portal/favoriten", HttpMethod.Put, token, body);
        return DecodeFavorites(root.RootElement);
    }

    static AccountAccess? DecodeAccess(System.Text.Json.JsonElement data)
    {
        // active must be a real JSON boolean. A string such as "true" or a missing field makes the
        // whole access null.
        if (data.ValueKind != System.Text.Json.JsonValueKind.Object || !data.TryGetProperty("active", out var active) || active.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)) return null;
        string? status = Text(data, "status");
        string? title = Text(data, "title");
        string? detail = Text(data, "detail");
        // status, title, detail and an Int32 sessions count are mandatory, while a missing plan
        // becomes an empty string. For example, sessions 2.5 or 3000000000 fails TryGetInt32, so
        // the result is null.
        return status is null || title is null || detail is null || !TryInt(data, "sessions", out int sessions) ? null : new AccountAccess(active.GetBoolean(), status, Text(data, "plan") ?? "", sessions, title, detail);
    }

    static List<RemoteFavorite> DecodeFavorites(System.Text.Json.JsonElement data)
    {
        var items = new List<RemoteFavorite>();
        // A reply that is not an object, or that has no favorites array, gives an empty list
        // rather than an error.
        if (data.ValueKind != System.Text.Json.JsonValueKind.Object || !data.TryGetProperty("favorites", out var list) || list.ValueKind != System.Text.Json.JsonValueKind.Array) return items;
        foreach (var item in list.EnumerateArray())
        {
            string? id = Text(item, "id");
            string? name = Text(item, "name");
            string? code = Text(item, "code");
            // Entries that lack any of the three string fields are dropped silently, so the result
            // can be shorter than the server's array.
            if (id is not null && name is not null && code is not null) items.Add(new RemoteFavorite(id, name, code));
        }
        return items;
    }

    static async Task<System.Text.Json.JsonDocument> Send(string path, HttpMethod method, string? token, string? body)
    {
        using var request = new HttpRequestMessage(method, Origin + path);
        request.Headers.Accept.ParseAdd("application/json");
        // An empty or null token sends no auth header at all.
        if (!string.IsNullOrEmpty(token)) request.Headers.TryAddWithoutValidation("X-ScreenViewer-Token", token);
        if (body is not null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors and the 20-second timeout both become the same unreachable message,
            // and other exceptions pass through unchanged.
            throw new AccountException("Das Konto ist nicht erreichbar.");
        }

        using (response)
        {
            string content = await response.Content.ReadAsStringAsync();
            System.Text.Json.JsonDocument document;
            try
            {
                // An empty body is parsed as {} so that the error lookup and the decoders see an
                // empty object.
                document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
            }
            catch (System.Text.Json.JsonException)
            {
                // A body that is not JSON, such as an HTML error page, is replaced by {} so the
                // status checks below still run.
                document = System.Text.Json.JsonDocument.Parse("{}");
            }
            string? error = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object ? Text(document.RootElement, "error") : null;
            // 401 is checked first so that its fallback text asks for a login instead of reporting
            // the server as unreachable.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The document is disposed before throwing, because the caller takes ownership of
                // it only on success.
                document.Dispose();
                throw new AccountException(string.IsNullOrWhiteSpace(error) ? "Anmeldung nötig." : error);
            }
            if ((int)response.StatusCode is < 200 or >= 300)
            {
                document.Dispose();
                throw new AccountException(string.IsNullOrWhiteSpace(error) ? "Das Konto ist nicht erreichbar." : error);
            }
            // Disposing the response does not affect the parsed document, which the caller must
            // dispose.
            return document;
        }
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value. For
    /// example, a numeric id 5 gives null.
    /// </summary>
    static string? Text(System.Text.Json.JsonElement data, string name) => data.ValueKind == System.Text.Json.JsonValueKind.Object && data.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;

    static bool TryInt(System.Text.Json.JsonElement data, string name, out int number)
    {
        number = 0;
        // The element kind is not checked here, so callers must pass an object, as DecodeAccess
        // does. On failure, number stays 0.
        return data.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out number);
    }
}
