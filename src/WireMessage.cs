/*
 * Defines the JSON message set exchanged over the connection as one abstract base with a sealed
 * subclass per message type, and converts between those objects and JSON text or UTF-8 bytes. Each
 * subclass writes itself through ToJson, mostly via Obj, which stamps a "type" field and drops
 * null fields, and JsonString and JsonBytes serialize the result. Parsing goes the other way: the
 * public Parse overloads turn text or bytes into a JsonObject, and the private Parse switches on
 * "type", reading fields through lenient helpers that fall back to defaults instead of throwing.
 * An unknown type, a missing required field, malformed JSON or a non-object top level all yield
 * null.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CysaLix;

/// <summary>
/// Base of the closed message hierarchy; the "type" string each subclass writes in ToJson must
/// match the case label the private Parse uses for it, or a message will not survive a round trip.
/// </summary>
public abstract class WireMessage
{
    public sealed class SessionCode(string code) : WireMessage { public string Code { get; } = code; protected override JsonObject ToJson() => Obj("session", ("code", Code)); }
    public sealed class SessionHello(string verifier) : WireMessage { public string Verifier { get; } = verifier; protected override JsonObject ToJson() => Obj("session_hello", ("verifier", Verifier)); }
    /// <summary>
    /// On parsing, token and verifier are required, while a missing or non-string name becomes an
    /// empty string.
    /// </summary>
    public sealed class AgentHello(string token, string verifier, string name) : WireMessage
    {
        public string Token { get; } = token;
        public string Verifier { get; } = verifier;
        public string Name { get; } = name;
        protected override JsonObject ToJson() => Obj("agent_hello", ("token", Token), ("verifier", Verifier), ("name", Name));
    }
    public sealed class AgentReady(string deviceId) : WireMessage { public string DeviceId { get; } = deviceId; protected override JsonObject ToJson() => Obj("agent_ready", ("device_id", DeviceId)); }
    /// <summary>
    /// Rounds is read with Int, so a missing or non-numeric "rounds" parses as 0 while a missing
    /// salt rejects the whole message.
    /// </summary>
    public sealed class AuthChallenge(int rounds, string salt) : WireMessage
    {
        public int Rounds { get; } = rounds;
        public string Salt { get; } = salt;
        protected override JsonObject ToJson() => Obj("auth_challenge", ("rounds", Rounds), ("salt", Salt));
    }
    public sealed class Auth(string verifier) : WireMessage { public string Verifier { get; } = verifier; protected override JsonObject ToJson() => Obj("auth", ("verifier", Verifier)); }
    /// <summary>
    /// The key travels under the JSON name "public"; KeyAnswer uses the same name.
    /// </summary>
    public sealed class KeyOffer(string publicKey) : WireMessage { public string PublicKey { get; } = publicKey; protected override JsonObject ToJson() => Obj("key_offer", ("public", PublicKey)); }
    /// <summary>
    /// Parse accepts this only when "mac" is a non-empty string, a stricter rule than the one for
    /// most text fields, where an empty string is accepted.
    /// </summary>
    public sealed class KeyAnswer(string publicKey, string mac) : WireMessage
    {
        public string PublicKey { get; } = publicKey;
        public string Mac { get; } = mac;
        protected override JsonObject ToJson() => Obj("key_answer", ("public", PublicKey), ("mac", Mac));
    }
    /// <summary>
    /// Like KeyAnswer, an empty "mac" makes Parse return null.
    /// </summary>
    public sealed class KeyConfirm(string mac) : WireMessage { public string Mac { get; } = mac; protected override JsonObject ToJson() => Obj("key_confirm", ("mac", Mac)); }
    /// <summary>
    /// Nonce and data are opaque strings here; nothing in this type checks their contents.
    /// </summary>
    public sealed class Encrypted(string nonce, string data) : WireMessage
    {
        public string Nonce { get; } = nonce;
        public string Data { get; } = data;
        protected override JsonObject ToJson() => Obj("encrypted", ("nonce", Nonce), ("data", Data));
    }
    /// <summary>
    /// Parse always produces this message, even from an object carrying only its type: absent lists
    /// become empty and absent username or credential become empty strings.
    /// </summary>
    public sealed class IceConfigMessage(List<string> stun, List<string> turnUrls, string username, string credential) : WireMessage
    {
        public List<string> Stun { get; } = stun;
        public List<string> TurnUrls { get; } = turnUrls;
        public string Username { get; } = username;
        public string Credential { get; } = credential;
        /// <summary>
        /// Built by hand rather than with Obj because the two lists must be wrapped as JSON arrays;
        /// an empty list is still written as an empty array.
        /// </summary>
        protected override JsonObject ToJson() => new()
        {
            ["type"] = "ice_config",
            ["stun"] = new JsonArray(Stun.Select(item => (JsonNode?)item).ToArray()),
            ["turn_urls"] = new JsonArray(TurnUrls.Select(item => (JsonNode?)item).ToArray()),
            ["username"] = Username,
            ["credential"] = Credential,
        };
    }
    public sealed class RtcOffer(string sdp) : WireMessage { public string Sdp { get; } = sdp; protected override JsonObject ToJson() => Obj("rtc_offer", ("sdp", Sdp)); }
    public sealed class RtcAnswer(string sdp) : WireMessage { public string Sdp { get; } = sdp; protected override JsonObject ToJson() => Obj("rtc_answer", ("sdp", Sdp)); }
    /// <summary>
    /// SdpMid is optional; when null Obj omits "sdp_mid", and Parse reads its absence back as null.
    /// </summary>
    public sealed class RtcCandidate(string candidate, string? sdpMid) : WireMessage
    {
        public string Candidate { get; } = candidate;
        public string? SdpMid { get; } = sdpMid;
        protected override JsonObject ToJson() => Obj("rtc_candidate", ("candidate", Candidate), ("sdp_mid", SdpMid));
    }
    /// <summary>
    /// The four signals starting here carry no fields, so their JSON is just the type, and Parse
    /// builds them from the type alone.
    /// </summary>
    public sealed class Joined : WireMessage { protected override JsonObject ToJson() => Obj("joined"); }
    public sealed class ViewerJoined : WireMessage { protected override JsonObject ToJson() => Obj("viewer_joined"); }
    public sealed class ViewerLeft : WireMessage { protected override JsonObject ToJson() => Obj("viewer_left"); }
    public sealed class HostLeft : WireMessage { protected override JsonObject ToJson() => Obj("host_left"); }
    /// <summary>
    /// Enabled is always written, but on parsing a missing or non-boolean "enabled" reads as false.
    /// </summary>
    public sealed class Control(bool enabled) : WireMessage { public bool Enabled { get; } = enabled; protected override JsonObject ToJson() => Obj("control", ("enabled", Enabled)); }
    /// <summary>
    /// Serialized with the type "error"; Parse substitutes a fixed default message when "message"
    /// is absent.
    /// </summary>
    public sealed class ProtocolError(string message) : WireMessage { public string Message { get; } = message; protected override JsonObject ToJson() => Obj("error", ("message", Message)); }
    /// <summary>
    /// Clicks defaults to 1, and the other optional values may be null.
    /// </summary>
    public sealed class Pointer(
        string action,
        double x,
        double y,
        string? button,
        double? deltaX,
        double? deltaY,
        int clicks = 1) : WireMessage
    {
        public string Action { get; } = action;
        public double X { get; } = x;
        public double Y { get; } = y;
        public string? Button { get; } = button;
        public double? DeltaX { get; } = deltaX;
        public double? DeltaY { get; } = deltaY;
        public int Clicks { get; } = clicks;
        /// <summary>
        /// Null button and deltas are omitted by Obj, and clicks is written only above 1. Example:
        /// a single click writes no "clicks", Parse reads the missing value as 0 and Math.Max
        /// raises it back to 1.
        /// </summary>
        protected override JsonObject ToJson() => Obj("pointer", ("action", Action), ("x", X), ("y", Y), ("button", Button), ("delta_x", DeltaX), ("delta_y", DeltaY), ("clicks", Clicks > 1 ? (JsonNode?)Clicks : null));
    }
    public sealed class KeyMessage(string action, string key) : WireMessage
    {
        public string Action { get; } = action;
        public string Key { get; } = key;
        protected override JsonObject ToJson() => Obj("key", ("action", Action), ("key", Key));
    }
    /// <summary>
    /// Paste is always written; on parsing only a JSON true sets it.
    /// </summary>
    public sealed class ClipboardMessage(string text, bool paste = false) : WireMessage
    {
        public string Text { get; } = text;
        public bool Paste { get; } = paste;
        protected override JsonObject ToJson() => Obj("clipboard", ("text", Text), ("paste", Paste));
    }

    /// <summary>
    /// Size is unsigned; Parse reads it with UInt, so a negative or missing size becomes 0. A
    /// missing directory parses as an empty string.
    /// </summary>
    public sealed class FileStart(string id, string name, ulong size, string directory) : WireMessage
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public ulong Size { get; } = size;
        public string Directory { get; } = directory;
        protected override JsonObject ToJson() => new()
        {
            ["type"] = "file_start",
            ["id"] = Id,
            ["name"] = Name,
            ["size"] = Size,
            ["directory"] = Directory,
        };
    }
    /// <summary>
    /// Offset goes through UInt as well; id and data are both required on parsing.
    /// </summary>
    public sealed class FileChunk(string id, ulong offset, string data) : WireMessage
    {
        public string Id { get; } = id;
        public ulong Offset { get; } = offset;
        public string Data { get; } = data;
        protected override JsonObject ToJson() => new()
        {
            ["type"] = "file_chunk",
            ["id"] = Id,
            ["offset"] = Offset,
            ["data"] = Data,
        };
    }
    public sealed class FileEnd(string id) : WireMessage { public string Id { get; } = id; protected override JsonObject ToJson() => Obj("file_end", ("id", Id)); }
    /// <summary>
    /// A missing message parses as an empty string, while a missing id rejects the message.
    /// </summary>
    public sealed class FileAbort(string id, string message) : WireMessage
    {
        public string Id { get; } = id;
        public string Message { get; } = message;
        protected override JsonObject ToJson() => Obj("file_abort", ("id", Id), ("message", Message));
    }
    /// <summary>
    /// A missing path parses as an empty string; FileFetch, by contrast, requires its path.
    /// </summary>
    public sealed class FileList(string id, string path) : WireMessage
    {
        public string Id { get; } = id;
        public string Path { get; } = path;
        protected override JsonObject ToJson() => Obj("file_list", ("id", Id), ("path", Path));
    }
    /// <summary>
    /// Entries are filtered and normalized on parsing by ParseListing, so a parsed listing can hold
    /// fewer entries than were sent.
    /// </summary>
    public sealed class FileListing(string id, string path, List<FileEntry> entries, string message) : WireMessage
    {
        public string Id { get; } = id;
        public string Path { get; } = path;
        public List<FileEntry> Entries { get; } = entries;
        public string Message { get; } = message;
        protected override JsonObject ToJson() => new()
        {
            ["type"] = "file_listing",
            ["id"] = Id,
            ["path"] = Path,
            ["message"] = Message,
            ["entries"] = new JsonArray(Entries.Select(entry => (JsonNode?)new JsonObject
            {
                // Each entry becomes its own object; kind is whatever string the entry holds, and
                // Parse later folds anything but "dir" into "file".
                ["name"] = entry.Name,
                ["kind"] = entry.Kind,
                ["size"] = entry.Size,
            }).ToArray()),
        };
    }
    public sealed class FileFetch(string id, string path) : WireMessage
    {
        public string Id { get; } = id;
        public string Path { get; } = path;
        protected override JsonObject ToJson() => Obj("file_fetch", ("id", Id), ("path", Path));
    }
    /// <summary>
    /// Active is a plain integer; neither writing nor parsing checks it against the screens list.
    /// </summary>
    public sealed class Displays(int active, List<RemoteScreen> screens) : WireMessage
    {
        public int Active { get; } = active;
        public List<RemoteScreen> Screens { get; } = screens;
        protected override JsonObject ToJson() => new()
        {
            ["type"] = "displays",
            ["active"] = Active,
            ["screens"] = new JsonArray(Screens.Select(screen => (JsonNode?)new JsonObject
            {
                // Writes every screen field, so a parsed screen whose index or name was defaulted
                // is sent on with those defaults filled in.
                ["index"] = screen.Index,
                ["name"] = screen.Name,
                ["width"] = screen.Width,
                ["height"] = screen.Height,
                ["primary"] = screen.Primary,
            }).ToArray()),
        };
    }
    /// <summary>
    /// A missing or non-numeric index parses as 0.
    /// </summary>
    public sealed class SelectDisplay(int index) : WireMessage { public int Index { get; } = index; protected override JsonObject ToJson() => Obj("select_display", ("index", Index)); }
    /// <summary>
    /// Codec and Platform both require a string "name"; without one Parse returns null.
    /// </summary>
    public sealed class Codec(string name) : WireMessage { public string Name { get; } = name; protected override JsonObject ToJson() => Obj("codec", ("name", Name)); }
    public sealed class Platform(string name) : WireMessage { public string Name { get; } = name; protected override JsonObject ToJson() => Obj("platform", ("name", Name)); }
    /// <summary>
    /// All four values parse through Double, so any missing one becomes 0 rather than rejecting the
    /// message.
    /// </summary>
    public sealed class Viewport(double x, double y, double width, double height) : WireMessage
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Width { get; } = width;
        public double Height { get; } = height;
        protected override JsonObject ToJson() => Obj("viewport", ("x", X), ("y", Y), ("width", Width), ("height", Height));
    }

    // ------------------------------------------------------------ properties

    public bool IsFile => this is FileStart or FileChunk or FileEnd or FileAbort or FileList or FileListing or FileFetch;

    /// <summary>
    /// Serializes the object that the concrete subclass builds.
    /// </summary>
    public string JsonString() => ToJson().ToJsonString();
    /// <summary>
    /// UTF-8 bytes of the same text, which the byte overload of Parse reads back.
    /// </summary>
    public byte[] JsonBytes() => Encoding.UTF8.GetBytes(JsonString());

    /// <summary>
    /// Each subclass returns a fresh object that holds its "type" field.
    /// </summary>
    protected abstract JsonObject ToJson();

    // ------------------------------------------------------------ parsing

    public static WireMessage? Parse(string text)
    {
        // JsonNode.Parse throws JsonException on malformed text, which becomes null; valid JSON
        // that is not an object, such as an array, becomes null through the as cast.
        try { return Parse(JsonNode.Parse(text) as JsonObject); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Same handling as the text overload, reading the UTF-8 bytes directly.
    /// </summary>
    public static WireMessage? Parse(byte[] data)
    {
        try { return Parse(JsonNode.Parse(data) as JsonObject); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Dispatches on "type"; the field must be a JSON string, so a numeric type or a missing one
    /// yields null.
    /// </summary>
    static WireMessage? Parse(JsonObject? raw)
    {
        // The pattern binds the type text only when ReadText returns a value.
        if (raw == null || ReadText(raw, "type") is not { } type) return null;

        switch (type)
        {
            case "session":
                return ReadText(raw, "code") is { } code ? new SessionCode(code) : null;
            case "session_hello":
                return ReadText(raw, "verifier") is { } verifier ? new SessionHello(verifier) : null;
            case "agent_hello":
                return ReadText(raw, "token") is { } token && ReadText(raw, "verifier") is { } agentVerifier
                    ? new AgentHello(token, agentVerifier, ReadText(raw, "name") ?? "")
                    : null;
            case "agent_ready":
                return ReadText(raw, "device_id") is { } deviceId ? new AgentReady(deviceId) : null;
            case "auth_challenge":
                return ReadText(raw, "salt") is { } salt ? new AuthChallenge(Int(raw["rounds"]), salt) : null;
            case "auth":
                return ReadText(raw, "verifier") is { } authVerifier ? new Auth(authVerifier) : null;
            case "key_offer":
                return ReadText(raw, "public") is { } offerKey ? new KeyOffer(offerKey) : null;
            // Both fields are required, and the mac must also be non-empty.
            case "key_answer":
                return ReadText(raw, "public") is { } answerKey && ReadText(raw, "mac") is { Length: > 0 } answerMac
                    ? new KeyAnswer(answerKey, answerMac) : null;
            case "key_confirm":
                return ReadText(raw, "mac") is { Length: > 0 } confirmMac ? new KeyConfirm(confirmMac) : null;
            case "encrypted":
                return ReadText(raw, "nonce") is { } nonce && ReadText(raw, "data") is { } data
                    ? new Encrypted(nonce, data) : null;
            // No required fields, so this case never returns null.
            case "ice_config":
                return new IceConfigMessage(
                    Strings(raw["stun"]),
                    Strings(raw["turn_urls"]),
                    ReadText(raw, "username") ?? "",
                    ReadText(raw, "credential") ?? "");
            case "rtc_offer":
                return ReadText(raw, "sdp") is { } offerSdp ? new RtcOffer(offerSdp) : null;
            case "rtc_answer":
                return ReadText(raw, "sdp") is { } answerSdp ? new RtcAnswer(answerSdp) : null;
            // Only the candidate is required; sdp_mid may be missing.
            case "rtc_candidate":
                return ReadText(raw, "candidate") is { } candidate
                    ? new RtcCandidate(candidate, ReadText(raw, "sdp_mid")) : null;
            case "joined":
                return new Joined();
            case "viewer_joined":
                return new ViewerJoined();
            case "viewer_left":
                return new ViewerLeft();
            case "host_left":
                return new HostLeft();
            case "control":
                return new Control(Bool(raw["enabled"]));
            case "error":
                return new ProtocolError(ReadText(raw, "message") ?? "Unbekannter Fehler");
            // Coordinates default to 0 when missing. The deltas stay null only when their keys are
            // absent; a key that is present with a non-numeric value becomes 0 instead.
            case "pointer":
                return ReadText(raw, "action") is { } pointerAction
                    ? new Pointer(
                        pointerAction,
                        Double(raw["x"]),
                        Double(raw["y"]),
                        ReadText(raw, "button"),
                        raw["delta_x"] is { } dx ? Double(dx) : null,
                        raw["delta_y"] is { } dy ? Double(dy) : null,
                        Math.Max(1, Int(raw["clicks"])))
                    : null;
            case "key":
                return ReadText(raw, "action") is { } keyAction && ReadText(raw, "key") is { } key
                    ? new KeyMessage(keyAction, key) : null;
            case "clipboard":
                return ReadText(raw, "text") is { } text
                    ? new ClipboardMessage(text, Bool(raw["paste"])) : null;
            case "file_start":
                return ReadText(raw, "id") is { } startId && ReadText(raw, "name") is { } fileName
                    ? new FileStart(startId, fileName, UInt(raw["size"]), ReadText(raw, "directory") ?? "")
                    : null;
            case "file_chunk":
                return ReadText(raw, "id") is { } chunkId && ReadText(raw, "data") is { } chunkData
                    ? new FileChunk(chunkId, UInt(raw["offset"]), chunkData) : null;
            case "file_end":
                return ReadText(raw, "id") is { } endId ? new FileEnd(endId) : null;
            case "file_abort":
                return ReadText(raw, "id") is { } abortId ? new FileAbort(abortId, ReadText(raw, "message") ?? "") : null;
            case "file_list":
                return ReadText(raw, "id") is { } listId ? new FileList(listId, ReadText(raw, "path") ?? "") : null;
            case "file_listing":
                // The listing body is parsed separately, only after the id is known to be present.
                return ReadText(raw, "id") is { } listingId ? ParseListing(raw, listingId) : null;
            case "file_fetch":
                return ReadText(raw, "id") is { } fetchId && ReadText(raw, "path") is { } path
                    ? new FileFetch(fetchId, path) : null;
            // Always succeeds; a missing or malformed screen list gives an empty Displays.
            case "displays":
                return ParseDisplays(raw);
            // Select_display and viewport have no required fields and always produce a message.
            case "select_display":
                return new SelectDisplay(Int(raw["index"]));
            case "viewport":
                return new Viewport(Double(raw["x"]), Double(raw["y"]), Double(raw["width"]), Double(raw["height"]));
            case "codec":
                return ReadText(raw, "name") is { } codecName ? new Codec(codecName) : null;
            case "platform":
                return ReadText(raw, "name") is { } platformName ? new Platform(platformName) : null;
        }
        // Types not listed above fall through to null.
        return null;
    }

    /// <summary>
    /// Builds a FileListing from the raw object, keeping only usable entries; a missing or
    /// non-array "entries" gives an empty list.
    /// </summary>
    static FileListing ParseListing(JsonObject raw, string id)
    {
        var entries = new List<FileEntry>();
        if (raw["entries"] is JsonArray array)
        {
            // Items that are not objects are skipped silently.
            foreach (var item in array.OfType<JsonObject>())
            {
                var name = ReadText(item, "name");
                // Drops entries with no name, an empty name, or a name containing '/', so a kept
                // name never contains that separator.
                if (string.IsNullOrEmpty(name) || name.Contains('/')) continue;
                // Kind is normalized to exactly "dir" or "file", and a missing or invalid size
                // becomes 0.
                entries.Add(new FileEntry
                {
                    Name = name,
                    Kind = ReadText(item, "kind") == "dir" ? "dir" : "file",
                    Size = UInt(item["size"]),
                });
            }
        }

        // Path and message default to empty strings.
        return new FileListing(id, ReadText(raw, "path") ?? "", entries, ReadText(raw, "message") ?? "");
    }

    /// <summary>
    /// Builds a Displays from the raw object; a missing or non-array "screens" gives an empty list
    /// with active read as usual.
    /// </summary>
    static Displays ParseDisplays(JsonObject raw)
    {
        var screens = new List<RemoteScreen>();
        if (raw["screens"] is JsonArray array)
        {
            // Offset counts the object items seen so far and supplies defaults for missing fields.
            var offset = 0;
            // Non-object items are skipped without advancing offset. Example: for [obj, 5, obj],
            // the second object gets offset 1.
            foreach (var item in array.OfType<JsonObject>())
            {
                // A screen without an index takes its position, and one without a name takes a
                // default label numbered from 1. Example: the third object, with neither field,
                // gets index 2 and the number 3 in its name.
                screens.Add(new RemoteScreen
                {
                    Index = Int(item["index"], offset),
                    Name = ReadText(item, "name") ?? $"Bildschirm {offset + 1}",
                    Width = Int(item["width"]),
                    Height = Int(item["height"]),
                    Primary = Bool(item["primary"]),
                });
                offset++;
            }
        }

        // Active defaults to 0 and is not checked against the parsed screens.
        return new Displays(Int(raw["active"]), screens);
    }

    /// <summary>
    /// Turns an ice_config message into settings, and returns null for any other message or for
    /// null.
    /// </summary>
    public static IceSettings? IceFrom(WireMessage? message)
    {
        if (message is not IceConfigMessage config) return null;
        // Both lists are copied with ToList, so later changes to the settings do not touch the
        // message's lists.
        var settings = new IceSettings
        {
            Stun = config.Stun.ToList(),
            TurnUrls = config.TurnUrls.ToList(),
            Username = config.Username,
            Credential = config.Credential,
        };
        // Only the STUN list falls back to the defaults on IceSettings when empty; an empty TURN
        // list stays empty.
        if (settings.Stun.Count == 0) settings.Stun = IceSettings.Fallback.Stun.ToList();
        return settings;
    }

    // ------------------------------------------------------------ json helpers

    static string? ReadText(JsonObject raw, string name)
        => raw[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Reads a string array for the ICE lists.
    /// </summary>
    static List<string> Strings(JsonNode? node)
    {
        // Anything but an array gives an empty list, and items that are not strings are skipped.
        if (node is not JsonArray array) return [];
        // Non-string items map to null and are then filtered out; Cast only retypes the remaining
        // strings.
        return array.Select(item => item is JsonValue value && value.TryGetValue<string>(out var text) ? text : null).Where(item => item != null).Cast<string>().ToList();
    }

    // Only a JSON true counts; a missing flag, or one written as a string or number, reads as false.
    static bool Bool(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// Returns the number as a double. A missing value, a string, or any other non-number gives 0.
    /// </summary>
    static double Double(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            // A parsed JSON number succeeds here whether or not it has a fraction.
            if (value.TryGetValue<double>(out var d)) return d;
            // Covers values that convert to long but not to double.
            if (value.TryGetValue<long>(out var l)) return l;
        }
        return 0;
    }

    /// <summary>
    /// Reads an integer, returning fallback when the node is missing or not a number; callers other
    /// than ParseDisplays use 0.
    /// </summary>
    static int Int(JsonNode? node, int fallback = 0)
    {
        if (node is JsonValue value)
        {
            // Tries int first, then long, then double.
            if (value.TryGetValue<int>(out var i)) return i;
            if (value.TryGetValue<long>(out var l)) return (int)l;
            // A fractional number is truncated toward zero: 2.9 gives 2, and -2.9 gives -2.
            if (value.TryGetValue<double>(out var d)) return (int)d;
        }
        return fallback;
    }

    /// <summary>
    /// Reads an unsigned size or offset; a negative or missing value gives 0.
    /// </summary>
    static ulong UInt(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            // A non-negative integer within ulong range succeeds here directly.
            if (value.TryGetValue<ulong>(out var u)) return u;
            // Signed values are accepted only when they are not negative.
            if (value.TryGetValue<long>(out var l) && l >= 0) return (ulong)l;
            // Fractions are truncated: 10.75 gives 10, and a negative double such as -1.5 gives 0.
            if (value.TryGetValue<double>(out var d) && d >= 0) return (ulong)d;
        }
        return 0;
    }

    /// <summary>
    /// Shared builder for most ToJson methods: it writes "type" first, then each field in order,
    /// skipping nulls.
    /// </summary>
    static JsonObject Obj(string type, params (string Name, JsonNode? Value)[] fields)
    {
        // Setting "type" first places it at the front of the serialized object.
        var json = new JsonObject { ["type"] = type };
        // A field whose value is null is left out entirely rather than written as JSON null, so
        // Parse sees it as absent.
        foreach (var (name, value) in fields)
            if (value != null)
                json[name] = value;
        return json;
    }
}
