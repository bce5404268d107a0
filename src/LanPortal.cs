using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace CysaLix;

/// <summary>
/// TCP-Zugang für das lokale Netz. Der entfernte Computer schickt genau denselben Nachrichtenstrom wie
/// über den Vermittlungsdienst: er verbindet sich zu einem im lokalen Netz bekanntgegebenen Port, nennt
/// den Code und weist sich mit demselben Kennwortnachweis aus. Danach fließt alles ganz normal weiter.
/// </summary>
public sealed class LanPortal
{
    private readonly object _gate = new();
    private readonly List<LanSocket> _peers = new();
    private TcpListener? _listener;
    private ServiceDiscovery? _discovery;
    private string _code = "";
    private LanSocket? _active;
    private string _password = "";
    private CancellationTokenSource? _life;

    public Action? OnReady { get; set; }
    public Action<string>? OnText { get; set; }
    public Action<byte[]>? OnData { get; set; }
    public Action? OnLeft { get; set; }

    /// <summary>Öffnet einen beliebigen freien Port, meldet ihn im lokalen Netz an und nimmt den bestätigten Betrachter.</summary>
    public void Start(string code, string password)
    {
        Stop();
        _code = IDFormat.Clean(code);
        _password = password;
        if (_code.Length == 0 || password.Length == 0) return;
        _life = new CancellationTokenSource();
        var server = new TcpListener(IPAddress.Any, 0);
        server.Start();
        _listener = server;
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        ServiceDiscovery? discovery = null;
        try
        {
            var profile = new ServiceProfile($"BRASATRO-{_code}", LanLookup.ServiceType, (ushort)port);
            profile.AddProperty("code", _code);
            // TXT, SRV and A go into Answers, where LanLookup reads them.
            discovery = new ServiceDiscovery { AnswersContainsAdditionalRecords = true };
            discovery.Advertise(profile);
            discovery.Announce(profile);
            _discovery = discovery;
        }
        catch (Exception)
        {
            discovery?.Dispose();
            _discovery = null;
        }
        _ = AcceptLoop(server, _life.Token);
    }

    public void Stop()
    {
        try { _life?.Cancel(); }
        catch (ObjectDisposedException) { }
        LanSocket[] peers;
        lock (_gate)
        {
            peers = _peers.ToArray();
            _peers.Clear();
            _active = null;
        }
        foreach (var peer in peers) peer.Close();
        try { _listener?.Stop(); }
        catch (SocketException) { /* steht nicht mehr */ }
        _listener = null;
        try { _discovery?.Unadvertise(); } catch (Exception) { /* ohne Anmeldung gibt es nichts abzumelden */ }
        _discovery?.Dispose();
        _discovery = null;
        _password = "";
    }

    public bool Send(string text) => Current()?.SendText(text) ?? false;

    public bool Send(byte[] data) => Current()?.SendBinary(data) ?? false;

    private LanSocket? Current()
    {
        lock (_gate) return _active;
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { break; }
            var peer = new LanSocket(client);
            lock (_gate) _peers.Add(peer);
            peer.OnClose = () =>
            {
                bool wasActive;
                lock (_gate)
                {
                    _peers.Remove(peer);
                    wasActive = ReferenceEquals(_active, peer);
                    if (wasActive) _active = null;
                }
                if (wasActive) AppThread.Run(() => OnLeft?.Invoke());
            };
            peer.OnAuthed = () =>
            {
                bool taken;
                lock (_gate)
                {
                    taken = _active != null;
                    if (!taken) _active = peer;
                }
                if (taken) peer.Reject("An dieser Sitzung ist bereits ein Betrachter.");
                else
                {
                    peer.MarkReady();
                    AppThread.Run(() => OnReady?.Invoke());
                }
            };
            peer.OnText = (text) => AppThread.Run(() => OnText?.Invoke(text));
            peer.OnData = (data) => AppThread.Run(() => OnData?.Invoke(data));
            peer.Start(_code, _password);
        }
    }
}

/// <summary>
/// Ein einzelner lokaler Zugriff: führt den HTTP/WebSocket-Handschlag selbst aus und stellt denselben
/// Zeichenketten- und Binärstrom bereit wie <see cref="RelaySocket"/> über den Vermittlungsdienst.
/// </summary>
public sealed class LanSocket
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly List<byte> _buffer = new();
    private readonly MemoryStream _fragment = new();
    private string _code = "";
    private string _password = "";
    private bool _upgraded;
    private bool _ready;
    private bool _closed;
    private string? _expectedHash;
    private int _opcode;

    public Action? OnAuthed { get; set; }
    public Action<string>? OnText { get; set; }
    public Action<byte[]>? OnData { get; set; }
    public Action? OnClose { get; set; }

    public LanSocket(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public void Start(string code, string password)
    {
        _code = code;
        _password = password;
        _ = ReadLoop();
        // Wer innerhalb angemessener Zeit keinen vollständigen, passenden Handschlag liefert, fliegt hinaus.
        _ = Task.Delay(3000).ContinueWith(_ => { if (!_upgraded) Close(); });
    }

    /// <summary>Bestätigt den vollzogenen Kennwortnachweis; ab jetzt fließt der Nachrichtenstrom.</summary>
    public void MarkReady()
    {
        _ready = true;
        SendText("{\"type\":\"joined\"}");
    }

    public void Reject(string message)
    {
        var escaped = message.Replace("\\", "\\\\").Replace("\"", "\\\"");
        SendText($"{{\"type\":\"error\",\"message\":\"{escaped}\"}}");
        _ = Task.Delay(200).ContinueWith(_ => Close());
    }

    public bool SendText(string text) => Send(0x1, Encoding.UTF8.GetBytes(text));

    public bool SendBinary(byte[] data) => Send(0x2, data);

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        try { _client.Close(); } catch (Exception) { /* diese Verbindung ist ohnehin beendet */ }
        OnClose?.Invoke();
    }

    private async Task ReadLoop()
    {
        var chunk = new byte[65536];
        try
        {
            while (!_closed)
            {
                var read = await _stream.ReadAsync(chunk);
                if (read == 0) { Close(); return; }
                lock (_buffer) _buffer.AddRange(chunk.AsSpan(0, read).ToArray());
                Drain();
            }
        }
        catch (Exception) { Close(); }
    }

    private void Drain()
    {
        if (!_upgraded)
        {
            var header = TakeHeader();
            if (header == null) return;
            HandleHttp(header);
        }
        while (_upgraded)
        {
            var frame = TakeFrame();
            if (frame == null) return;
            Handle(frame.Value.Opcode, frame.Value.Payload, frame.Value.Final);
        }
    }

    private void HandleHttp(string header)
    {
        if (!header.Contains("Upgrade: websocket", StringComparison.OrdinalIgnoreCase))
        {
            Close();
            return;
        }
        var key = Header(header, "Sec-WebSocket-Key");
        if (key == null || RequestCode(header) != _code) { Close(); return; }
        var accept = Convert.ToBase64String(
            SHA1.HashData(Encoding.UTF8.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var response = "HTTP/1.1 101 Switching Protocols\r\n" +
                       "Upgrade: websocket\r\n" +
                       "Connection: Upgrade\r\n" +
                       "Sec-WebSocket-Accept: " + accept + "\r\n\r\n";
        _stream.Write(Encoding.UTF8.GetBytes(response));
        _upgraded = true;
        Challenge();
    }

    private void Challenge()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var saltB64 = Convert.ToBase64String(salt);
        var password = _password;
        _ = Task.Run(() =>
        {
            var answer = PasswordVerifier.Answer(password, PasswordVerifier.Rounds, saltB64);
            if (_closed) return;
            if (answer == null) { Reject("Kennwort konnte nicht geprüft werden."); return; }
            _expectedHash = answer;
            SendText($"{{\"type\":\"auth_challenge\",\"rounds\":{PasswordVerifier.Rounds},\"salt\":\"{saltB64}\"}}");
        });
    }

    private void Handle(int opcode, byte[] payload, bool final)
    {
        // Control frames (ping, pong, close) may arrive between fragments and keep out of them.
        if (opcode == 0) opcode = _opcode; else if (opcode < 0x8) _opcode = opcode;
        if (!final)
        {
            _fragment.Write(payload);
            return;
        }
        if (_fragment.Length > 0 && opcode < 0x8) { _fragment.Write(payload); payload = _fragment.ToArray(); _fragment.SetLength(0); }
        switch (opcode)
        {
            case 0x1:
                var text = Encoding.UTF8.GetString(payload);
                if (!_ready) Authorize(text);
                else OnText?.Invoke(text);
                break;
            case 0x2:
                if (_ready) OnData?.Invoke(payload);
                break;
            case 0x8:
                Close();
                break;
            case 0x9:
                Send(0xA, payload);
                break;
        }
    }

    private void Authorize(string text)
    {
        // Kein anderer Auftrag ist vor dem Kennwortnachweis zulässig; falsche Nachrichten schließen die Türe.
        if (WireMessage.Parse(text) is not WireMessage.Auth auth ||
            _expectedHash == null || !FixedEqual(_expectedHash, auth.Verifier))
        {
            Reject("Passwort ist falsch.");
            return;
        }
        _expectedHash = null;
        OnAuthed?.Invoke();
    }

    private bool Send(int opcode, byte[] payload)
    {
        if (_closed) return false;
        try
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126) frame.Add((byte)payload.Length);
            else if (payload.Length <= 65535)
            {
                frame.Add(126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            else
            {
                frame.Add(127);
                for (var shift = 56; shift >= 0; shift -= 8) frame.Add((byte)((long)payload.Length >>> shift));
            }
            frame.AddRange(payload);
            // Pongs from the read loop, the challenge task and the app thread all write here.
            lock (_stream) _stream.Write(frame.ToArray());
            return true;
        }
        catch (Exception) { Close(); return false; }
    }

    private string? TakeHeader()
    {
        lock (_buffer)
        {
            var data = _buffer.ToArray();
            var marker = Encoding.ASCII.GetBytes("\r\n\r\n");
            var at = IndexOf(data, marker);
            if (at < 0) return null;
            var header = Encoding.UTF8.GetString(data, 0, at + 4);
            _buffer.RemoveRange(0, at + 4);
            return header;
        }
    }

    private (int Opcode, byte[] Payload, bool Final)? TakeFrame()
    {
        lock (_buffer)
        {
            if (_buffer.Count < 2) return null;
            var final = (_buffer[0] & 0x80) != 0;
            var opcode = _buffer[0] & 0x0F;
            var masked = (_buffer[1] & 0x80) != 0;
            var length = _buffer[1] & 0x7F;
            var offset = 2;
            if (length == 126)
            {
                if (_buffer.Count < 4) return null;
                length = (_buffer[2] << 8) | _buffer[3];
                offset = 4;
            }
            else if (length == 127)
            {
                if (_buffer.Count < 10) return null;
                ulong extended = 0;
                for (var i = 0; i < 8; i++) extended = (extended << 8) | _buffer[2 + i];
                if (extended > 8_000_000UL) { Close(); return null; }
                length = (int)extended;
                offset = 10;
            }
            var maskLength = masked ? 4 : 0;
            if (_buffer.Count < offset + maskLength + length) return null;
            var mask = masked ? _buffer.GetRange(offset, 4).ToArray() : Array.Empty<byte>();
            offset += maskLength;
            var payload = _buffer.GetRange(offset, length).ToArray();
            if (masked)
                for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            _buffer.RemoveRange(0, offset + length);
            return (opcode, payload, final);
        }
    }

    private static string? Header(string header, string name)
    {
        foreach (var line in header.Split("\r\n"))
            if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                return line[(name.Length + 1)..].Trim();
        return null;
    }

    private static string RequestCode(string header)
    {
        var query = (header.Split("\r\n").FirstOrDefault() ?? "").Split(' ');
        if (query.Length < 2) return "";
        var parts = query[1].Split('?', 2);
        if (parts.Length < 2) return "";
        foreach (var pair in parts[1].Split('&'))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && (kv[0] == "code" || kv[0] == "device"))
                return IDFormat.Clean(Uri.UnescapeDataString(kv[1]));
        }
        return "";
    }

    private static int IndexOf(byte[] data, byte[] marker)
    {
        for (var i = 0; i <= data.Length - marker.Length; i++)
        {
            var same = true;
            for (var j = 0; j < marker.Length; j++)
                if (data[i + j] != marker[j]) { same = false; break; }
            if (same) return i;
        }
        return -1;
    }

    private static bool FixedEqual(string left, string right)
    {
        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        if (a.Length != b.Length || a.Length == 0) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
