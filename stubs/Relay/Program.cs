// Stands in for the relay server: WebSocket over TLS with a self-signed certificate made at start.
// A host gets a session code, an agent its device ID, a viewer with the right password is joined
// to one of them, and from then on text messages pass unchanged between the two. Memory only.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CysaLix;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("https://127.0.0.1:8443");
var certificate = MakeCertificate();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();
app.UseWebSockets();

var gate = new object();
var codes = new Dictionary<string, Seat>();     // session code → host
var devices = new Dictionary<string, Seat>();   // device ID → online agent
var tokens = new Dictionary<string, string>();  // agent token → device ID

app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    var peer = new Peer(await context.WebSockets.AcceptWebSocketAsync());
    var query = context.Request.Query;
    switch (query["role"].ToString())
    {
        case "host": await Host(peer); break;
        case "agent": await Agent(peer); break;
        case "viewer": await Viewer(peer, query["code"], query["device"]); break;
        // A probe only wants the TLS handshake: accepted and closed.
    }
    await peer.Close();
});

Console.WriteLine("Zertifikat-Fingerabdruck (SHA-256): " +
                  FingerprintFormat.Display(Convert.ToHexString(SHA256.HashData(certificate.RawData))));
app.Run();

async Task Host(Peer host)
{
    var hello = Json(await host.Receive());
    if (Field(hello, "type") != "session_hello" || Field(hello, "verifier") is not { } verifier) return;
    var seat = new Seat(host, verifier);
    string code;
    lock (gate)
    {
        code = Fresh(6, codes.ContainsKey);
        codes[code] = seat;
    }
    await host.Send(Message("session", ("code", code)));
    await Serve(seat, codes, code);
}

async Task Agent(Peer agent)
{
    var hello = Json(await agent.Receive());
    if (Field(hello, "type") != "agent_hello" || Field(hello, "token") is not { } token
        || Field(hello, "verifier") is not { } verifier) return;
    // The same token keeps its device ID; the latest open connection with its verifier is the one found.
    var seat = new Seat(agent, verifier);
    string id;
    lock (gate)
    {
        if (!tokens.TryGetValue(token, out var known)) tokens[token] = known = Fresh(9, tokens.ContainsValue);
        id = known;
        seat.Previous = devices.GetValueOrDefault(id);
        devices[id] = seat;
    }
    await agent.Send(Message("agent_ready", ("device_id", id)));
    await Serve(seat, devices, id);
}

async Task Viewer(Peer viewer, string? code, string? device)
{
    var byDevice = code == null && device != null;
    var missing = byDevice ? "Gerät nicht gefunden." : "Code nicht gefunden.";
    Seat? seat;
    lock (gate) seat = byDevice ? devices.GetValueOrDefault(device!) : codes.GetValueOrDefault(code ?? "");
    if (seat == null) { await viewer.Send(Error(missing)); return; }
    if (seat.Viewer != null) { await viewer.Send(Error("An dieser Sitzung ist bereits ein Betrachter.")); return; }

    // "pbkdf2-sha256$rounds$salt$proof": the viewer gets rounds and salt and must answer the proof.
    var parts = seat.Verifier.Split('$');
    await viewer.Send(Message("auth_challenge", ("rounds", int.Parse(parts[1])), ("salt", parts[2])));
    var auth = Json(await viewer.Receive());
    if (Field(auth, "type") != "auth") return;
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Field(auth, "verifier") ?? ""),
                                                 Encoding.UTF8.GetBytes(parts[3])))
    {
        await viewer.Send(Error("Passwort ist falsch."));
        return;
    }

    string? refused = null;
    lock (gate)
    {
        if (seat.Gone) refused = missing;
        else if (seat.Viewer != null) refused = "An dieser Sitzung ist bereits ein Betrachter.";
        else seat.Viewer = viewer;
    }
    if (refused != null) { await viewer.Send(Error(refused)); return; }

    await viewer.Send(Message("joined"));
    await seat.Host.Send(Message("viewer_joined"));
    while (await viewer.Receive() is { } text) await seat.Host.Send(text);
    bool stayed;
    lock (gate)
    {
        stayed = seat.Viewer == viewer;
        if (stayed) seat.Viewer = null;
    }
    if (stayed) await seat.Host.Send(Message("viewer_left"));
}

// Passes the host's text to its viewer until the host leaves; then its registration is gone.
async Task Serve(Seat seat, Dictionary<string, Seat> registry, string key)
{
    while (await seat.Host.Receive() is { } text)
        if (seat.Viewer is { } joined) await joined.Send(text);
    Peer? left;
    lock (gate)
    {
        seat.Gone = true;
        if (registry.GetValueOrDefault(key) == seat)
        {
            // An older registration of the same device that is still open is found again.
            var older = seat.Previous;
            while (older is { Gone: true }) older = older.Previous;
            if (older != null) registry[key] = older;
            else registry.Remove(key);
        }
        (left, seat.Viewer) = (seat.Viewer, null);
    }
    if (left != null) await left.Send(Message("host_left"));
}

static string Fresh(int digits, Func<string, bool> taken)
{
    string id;
    do id = RandomNumberGenerator.GetInt32((int)Math.Pow(10, digits)).ToString("D" + digits);
    while (taken(id));
    return id;
}

static JsonObject? Json(string? text)
{
    try { return text == null ? null : JsonNode.Parse(text) as JsonObject; }
    catch (JsonException) { return null; }
}

static string? Field(JsonObject? json, string name) =>
    json?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

static string Message(string type, params (string Name, JsonNode? Value)[] fields)
{
    var json = new JsonObject { ["type"] = type };
    foreach (var (name, value) in fields) json[name] = value;
    return json.ToJsonString();
}

static string Error(string text) => Message("error", ("message", text));

static X509Certificate2 MakeCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    // On Linux Kestrel needs the key from a PFX import, not the ephemeral one.
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}

sealed class Seat(Peer host, string verifier)
{
    public Peer Host { get; } = host;
    public string Verifier { get; } = verifier;
    public Peer? Viewer { get; set; }
    public bool Gone { get; set; }
    public Seat? Previous { get; set; }
}

// One socket; ASP.NET allows one send at a time, and the host is sent to from both sides.
sealed class Peer(WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly byte[] _buffer = new byte[64 * 1024];

    // The next text message, or null once the socket is closed. Binary messages are not relayed.
    public async Task<string?> Receive()
    {
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(_buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(_buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (WebSocketException) { return null; }
    }

    // A peer that is already gone misses the message.
    public async Task Send(string text)
    {
        await _send.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }

    public async Task Close()
    {
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
    }
}
