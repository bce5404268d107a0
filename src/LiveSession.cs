/*
 * Runs one remote-screen session as an ad hoc host, an agent host or a viewer, over a relay
 * websocket, a direct LAN socket or the host's LAN portal, and a peer link opened later. Connect
 * opens the socket and sends every incoming text through one inbound handler. That handler first
 * settles the handshake for this session kind and then passes messages to Handle. Handle drives
 * the key exchange with SessionCrypto; once the host has the viewer's answer, it starts the peer
 * offer, the capture loop and the clipboard poll. After that, SendSecure seals outgoing messages
 * and Dispatch applies decrypted ones. Relay socket callbacks are moved onto the app thread with
 * AppThread.Run, while the capture loop runs on the thread pool and reads viewport, display and
 * pacing state under their own locks.
 */
using System.Drawing;
using System.IO;
using System.Linq;

namespace CysaLix;

/// <summary>
/// Eine laufende Sitzung.
/// </summary>
internal sealed class LiveSession
{
    /// <summary>
    /// Set at construction, this chooses which side of every exchange the instance plays; many
    /// Handle and Dispatch cases are guarded by it.
    /// </summary>
    public SessionKind Kind { get; }
    public Guid? Slot { get; set; }
    /// <summary>
    /// On a host it gates input injection, file listing, fetching and receiving, and incoming
    /// clipboard text, and CheckClipboard also requires it; hosts send its value to the viewer as a
    /// Control message after the key exchange and again when the peer opens.
    /// </summary>
    public bool ControlAllowed { get; set; }
    /// <summary>
    /// Close sets this and Connect clears it; while it is true, the socket close handler reports
    /// nothing and skips OnDropped, and a late password answer is discarded.
    /// </summary>
    public bool Intentional { get; set; }
    public bool Dropped { get; set; }
    public Action? OnDropped { get; set; }
    public PeerLink? Peer => _peer;

    /// <summary>Unbeaufsichtigtes Einwahlkennwort.</summary>
    public string AccessPassword { get; set; } = "";

    /// <summary>
    /// Holds the last clipboard text received or sent, so CheckClipboard does not send back text
    /// that has just arrived from the other side.
    /// </summary>
    public string LastClipboard { get; set; } = "";
    public FrameCanvas Canvas { get; } = new();

    private readonly SessionEngine _engine;
    private RelaySocket? _socket;
    private PeerLink? _peer;
    /// <summary>
    /// True only from a successful KeyAnswer on the host until the next ViewerJoined, ViewerLeft or
    /// Close; the capture loop and the clipboard poll idle while it is false.
    /// </summary>
    private bool _viewerPresent;
    /// <summary>
    /// While false, inbound messages first pass the handshake switch in Connect; finish sets it.
    /// </summary>
    private bool _handshakeDone;
    private CancellationTokenSource? _capture;
    private CancellationTokenSource? _clipboard;
    private string? _code;
    /// <summary>
    /// Set and cleared by the LAN portal's ready and left callbacks; while true, Emit, SendSecure
    /// and the capture loop prefer the portal, and frames use the LAN size and quality.
    /// </summary>
    private bool _lanReady;
    /// <summary>
    /// The same handler that Connect installs for relay text, so LAN portal messages take the
    /// identical handshake and Handle path.
    /// </summary>
    private Action<string>? _inbound;
    /// <summary>
    /// True when Connect got a direct URI; the socket then talks straight to a host's portal,
    /// binary data on it are frames, and all sealed traffic goes over it.
    /// </summary>
    private bool _usingLan;
    private bool _lastDirect;
    private int _lastFrameBytes;
    private double _packedX, _packedY;
    private int _loggedW, _loggedH;
    private CancellationTokenSource? _handshakeTimeout;
    private bool _video;
    private H264Encoder? _videoEncoder;

    private readonly SessionCrypto _crypto = new();
    private readonly InputInjector _injector = new();
    private readonly LanPortal _portal = new();
    /// <summary>
    /// Guards the viewport fields and the selected display, which the capture loop reads from a
    /// pool thread.
    /// </summary>
    private readonly object _screenLock = new();
    /// <summary>
    /// Guards _pace, which the capture loop reads and updates from a pool thread.
    /// </summary>
    private readonly object _paceLock = new();
    /// <summary>
    /// The viewport as fractions of the screen: origin from 0 to 0.95 and span from 0.08 to 1, as
    /// NoteViewport clamps them.
    /// </summary>
    private double _originX, _originY, _spanX = 1, _spanY = 1;
    private IceSettings _ice = IceSettings.Fallback;
    /// <summary>
    /// Files being received, keyed by transfer id; AcceptFile allows at most three at a time.
    /// </summary>
    private readonly Dictionary<string, IncomingFile> _incoming = new();
    /// <summary>
    /// ICE candidates that arrive before a PeerLink exists; FlushPending hands them to the next
    /// link.
    /// </summary>
    private readonly List<(string Candidate, string Mid)> _pendingCandidates = [];
    /// <summary>
    /// Local directories for transfers this side asked for, keyed by id; a viewer refuses any
    /// FileStart whose id is not here.
    /// </summary>
    private readonly Dictionary<string, string> _downloadTargets = new();
    private DateTime _lastDisplayAnnounce = DateTime.MinValue;
    /// <summary>
    /// Pacing state whose current profile gives the WAN frame wait, width and quality; NoteLink
    /// feeds it after each send.
    /// </summary>
    private StreamPace _pace = new();
    private DateTime _lastStatus = DateTime.MinValue;
    private double _packedW = 1, _packedH = 1;
    private readonly object _videoLock = new();

    public LiveSession(SessionKind kind, SessionEngine engine)
    {
        Kind = kind;
        _engine = engine;
    }

    /// <summary>
    /// Starts the socket and returns at once. On success, done gets the session code or device id,
    /// and a viewer's done gets null at Joined; on error, failed gets the exception. finish makes
    /// sure only one of the two runs, and only once.
    /// </summary>
    public void Connect(string serverUrl, string pin, string path, WireMessage hello,
                        Uri? direct, Action<string> done, Action<Exception> failed)
    {
        Intentional = false;
        _handshakeDone = false;
        // A direct URI means LAN mode: the socket goes to the host's portal, no pin is sent, and
        // frames arrive as binary data on this socket.
        _usingLan = direct != null;
        var socket = new RelaySocket();
        _socket = socket;
        var completed = false;

        // When a hello is given, it is the first thing sent after the socket opens; SendRaw goes
        // through Emit, so it uses the LAN portal if that is ready and this socket otherwise.
        socket.OnOpen = () =>
        {
            if (hello != null)
                SendRaw(hello);
        };

        // The completed flag lets a reply, a socket close and the 12-second timeout race without
        // calling done or failed twice; finish also cancels the timeout.
        void finish(string? code, Exception? error)
        {
            if (completed) return;
            completed = true;
            _handshakeDone = true;
            try { _handshakeTimeout?.Cancel(); } catch (ObjectDisposedException) { }
            if (error != null) failed(error);
            else done(code!);
        }

        Action<string> inbound = text =>
        {
            var message = WireMessage.Parse(text);
            if (message == null) return;
            // Until finish has run, messages are first checked against what this session kind
            // expects. Cases that break still go on to Handle, while the challenge and error cases
            // return.
            if (!_handshakeDone)
            {
                switch (Kind, message)
                {
                    // An ad hoc host gets its session code from the relay, shows it, advertises
                    // the LAN portal under it and completes the connect.
                    case (SessionKind.HostAdHoc, WireMessage.SessionCode code):
                        _code = code.Code;
                        _engine.PublishCode(code.Code);
                        _engine.PublishStatus(this, "waiting", "Warte auf einen Betrachter.");
                        AdvertiseLan(code.Code);
                        finish(code.Code, null);
                        break;
                    // An agent host is registered under its device id, which also names its LAN
                    // portal.
                    case (SessionKind.HostAgent, WireMessage.AgentReady agent):
                        _code = agent.DeviceId;
                        AdvertiseLan(agent.DeviceId);
                        finish(agent.DeviceId, null);
                        break;
                    // The viewer answers the password challenge in the background, and the connect
                    // stays pending until Joined arrives.
                    case (SessionKind.Viewer, WireMessage.AuthChallenge challenge):
                        AnswerChallenge(challenge.Rounds, challenge.Salt);
                        return;
                    // A host error completes the connect as a failure and closes the session; the
                    // viewer case below does the same.
                    case (_, WireMessage.ProtocolError error) when Kind != SessionKind.Viewer:
                        finish(null, new SessionException(error.Message));
                        Close();
                        return;
                    case (SessionKind.Viewer, WireMessage.Joined):
                        // Wer allein auf dem TCP-Pfad steht, merkt sonst nie,
                        // dass er verbunden ist. Bild kommt danach über LAN.
                        finish(null, null);
                        break;
                    case (SessionKind.Viewer, WireMessage.ProtocolError error):
                        finish(null, new SessionException(error.Message));
                        Close();
                        return;
                }
            }
            Handle(message);
        };
        _inbound = inbound;
        // Relay text is handed to the app thread, where all handshake and Handle work for this
        // socket runs.
        socket.OnText = text => AppThread.Run(() => inbound(text));
        // Im LAN-Modus kommen die Bilder direkt vom Wirt.
        // Sie gehen nicht den Umweg über den Server.
        socket.OnData = data => AppThread.Run(() =>
        {
            if (_usingLan) ShowFrame(data, p2p: true);
        });
        socket.OnClose = reason => AppThread.Run(() =>
        {
            // A close before the handshake finished fails the pending connect, and the return
            // further down then stops a second report.
            var pending = !completed;
            if (pending)
                finish(null, new SessionException(reason ?? "Sichere Verbindung fehlgeschlagen."));
            // Mit stehendem P2P trägt der Kanal das Sitzungsende.
            // Der Server ist dann bloß der Briefkasten für die Einrichtung.
            if (!_usingLan && (_peer?.MediaOpen ?? false))
            {
                _socket = null;
                return;
            }
            // Without an open peer media path the session ends here: capture stops, the peer
            // closes and the key is dropped, so any new viewer needs a fresh key exchange.
            _capture?.Cancel();
            _peer?.Close();
            _crypto.Reset();
            // An intended close or a failed connect stops here. Otherwise an ad hoc host clears
            // its code, a viewer gets a fault naming the path that was lost, an agent gets no
            // fault text, and OnDropped runs for all three kinds.
            if (Intentional || pending) return;
            if (Kind == SessionKind.HostAdHoc)
            {
                _engine.PublishCode("");
                _engine.PublishFault(this, "Verbindung zum Server beendet. Ohne Server gibt es keinen Code.");
            }
            else if (Kind == SessionKind.Viewer)
            {
                _engine.PublishFault(this, _usingLan
                    ? "Direkte Verbindung im Netzwerk verloren."
                    : "Serververbindung verloren, bevor die Direktverbindung stand.");
            }
            OnDropped?.Invoke();
        });

        try
        {
            // Without a direct URI, the relay websocket address is the server base plus path; the
            // pin goes only to the relay and never to a LAN host.
            var target = direct ?? new Uri(RelayAddress.WebsocketBase(serverUrl) + path);
            socket.Connect(target, direct == null ? pin : null, false);
        }
        catch (Exception exception)
        {
            // If the socket cannot even start, the connect fails at once and no timeout is armed.
            finish(null, exception);
            return;
        }

        // If no handshake reply or close arrives within 12000 ms, the connect fails with a relay
        // timeout and the session closes; finish cancels this delay on any earlier outcome.
        _handshakeTimeout = new CancellationTokenSource();
        Task.Delay(12000, _handshakeTimeout.Token).ContinueWith(task =>
        {
            if (task.IsCanceled) return;
            AppThread.Run(() =>
            {
                if (completed) return;
                finish(null, new SessionException("Keine Antwort vom Relay."));
                Close();
            });
        });
    }

    /// <summary>Bildschirmbereich. Ein Fenster zeigt oft nicht den ganzen Schirm.</summary>
    private void NoteViewport(double x, double y, double width, double height)
    {
        // Clamping keeps at least 8 percent of each axis and an origin no higher than 0.95; for
        // example, (1.2, -0.1, 0.02, 1.5) becomes origin (0.95, 0) and span (0.08, 1).
        var left = Math.Clamp(x, 0, 0.95);
        var top = Math.Clamp(y, 0, 0.95);
        var spanX = Math.Clamp(width, 0.08, 1.0);
        var spanY = Math.Clamp(height, 0.08, 1.0);
        lock (_screenLock)
        {
            // The values are always stored, but a log line is written only when some edge has
            // moved by more than 0.04, so small drags do not fill the log.
            var changed = Math.Abs(left - _originX) > 0.04
                          || Math.Abs(top - _originY) > 0.04
                          || Math.Abs(spanX - _spanX) > 0.04
                          || Math.Abs(spanY - _spanY) > 0.04;
            _originX = left;
            _originY = top;
            _spanX = spanX;
            _spanY = spanY;
            if (changed) AppLog.Write($"Ausschnitt {left:0.00},{top:0.00} {spanX:0.00}x{spanY:0.00}");
        }
    }

    private (double Left, double Top, double Width, double Height) ViewWindow()
    {
        lock (_screenLock) return (_originX, _originY, _spanX, _spanY);
    }

    /// <summary>Der Betrachter wählt, welcher Bildschirm mitkommt.</summary>
    private int DisplayIndex
    {
        // The capture loop reads this under the lock on every frame; the setter raises negative
        // indices to 0.
        get { lock (_screenLock) return _selectedDisplay; }
        set { lock (_screenLock) _selectedDisplay = Math.Max(0, value); }
    }

    private int _selectedDisplay;

    /// <summary>
    /// Tears down every channel and loop and wipes the password and key. Intentional is set first,
    /// so the close callbacks this triggers report nothing. Files being received are aborted and
    /// forgotten.
    /// </summary>
    public void Close()
    {
        Intentional = true;
        AccessPassword = "";
        _lanReady = false;
        _portal.Stop();
        _capture?.Cancel();
        _clipboard?.Cancel();
        StopVideo();
        try { _handshakeTimeout?.Cancel(); } catch (ObjectDisposedException) { }
        _peer?.Close();
        _peer = null;
        _socket?.Close();
        _socket = null;
        _crypto.Reset();
        _viewerPresent = false;
        foreach (var file in _incoming.Values) file.Abort();
        _incoming.Clear();
    }

    public void SendSecure(WireMessage message)
    {
        // Key, auth, hello, ICE and WebRTC signaling messages go out unsealed through SendRaw; the
        // key messages must, since no key exists yet while they are exchanged.
        if (message is WireMessage.KeyOffer or WireMessage.KeyAnswer
                    or WireMessage.KeyConfirm or WireMessage.Auth or WireMessage.AuthChallenge
                    or WireMessage.SessionHello or WireMessage.AgentHello
                    or WireMessage.IceConfigMessage or WireMessage.RtcOffer or WireMessage.RtcAnswer or WireMessage.RtcCandidate)
        {
            SendRaw(message);
            return;
        }
        // Any other message is dropped without notice until the key exchange has finished.
        if (!_crypto.Ready) return;
        try
        {
            // The message JSON is encrypted and wrapped with its nonce in an Encrypted envelope; a
            // SessionException while sealing or sending is swallowed and the message is lost.
            var sealedMessage = _crypto.SealJson(message.JsonBytes());
            var text = new WireMessage.Encrypted(sealedMessage.Nonce, sealedMessage.Data).JsonString();
            // A viewer in LAN mode sends everything over its direct socket to the host's portal.
            // File messages use the LAN portal when it is ready, ignoring its result; otherwise
            // they use the peer's file channel. Other messages try the portal first and fall back
            // to the peer control channel when Send returns false. Encrypted messages never go
            // through the relay socket.
            if (_usingLan) { _socket?.Send(text); return; }
            if (message.IsFile)
            {
                if (_lanReady) _portal.Send(text);
                else _peer?.SendFiles(text);
                return;
            }
            if (_lanReady && _portal.Send(text)) return;
            _peer?.SendControl(text);
        }
        catch (SessionException)
        {
        }
    }

    /// <summary>
    /// Must be called before the request goes out: a viewer accepts a FileStart only for ids
    /// registered here, and the entry also decides where the file lands.
    /// </summary>
    public void RememberDownload(string id, string directory)
        => _downloadTargets[id] = directory;

    /// <summary>Der Host liest die Datei selbst und drückt sie durch den Schlauch.</summary>
    public void Transmit(string path, string directory, string fileId)
    {
        // The whole file is read into memory. A read IOException counts as an empty file and is
        // rejected below; other exceptions reach the caller, and Dispatch's FileFetch case turns
        // them into a FileAbort.
        byte[] data;
        var name = Path.GetFileName(path);
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            data = Array.Empty<byte>();
        }
        // The limit is 52428800 bytes, which is 50 MiB; an empty, unreadable or larger file gets a
        // local note and a FileAbort for the other side.
        if (data.Length == 0 || data.Length > 52428800L)
        {
            _engine.PublishFileNote(this, "Datei ist leer oder größer als 50 MB.");
            SendSecure(new WireMessage.FileAbort(fileId, "Datei ist leer oder größer als 50 MB."));
            return;
        }
        string safe;
        try
        {
            // A name that SafeName rejects produces only a local note; no FileAbort is sent on
            // this path.
            safe = FileInbox.SafeName(name);
        }
        catch (Exception error)
        {
            _engine.PublishFileNote(this, error.Message);
            return;
        }

        var size = (ulong)data.LongLength;
        // The transfer shows as outgoing progress before FileStart goes out.
        _engine.PublishTransfer(this, new TransferItem
        {
            Id = fileId,
            Name = safe,
            Size = size,
            Direction = "out",
            State = "progress"
        });
        SendSecure(new WireMessage.FileStart(fileId, safe, size, directory));
        // Chunks are base64-encoded on a pool thread, and each send and progress update is posted
        // to the app thread, where SendSecure runs.
        _ = Task.Run(() =>
        {
            for (var offset = 0; offset < data.Length;)
            {
                // Chunks are 24576 bytes: a 60000-byte file goes out at offsets 0, 24576 and 49152
                // with 24576, 24576 and 10848 bytes, reporting 24576, 49152 and 60000 received.
                var count = Math.Min(24576, data.Length - offset);
                var part = Convert.ToBase64String(data.AsSpan(offset, count));
                // pos and sent are copied on each pass because the posted lambdas run later, after
                // offset has moved on.
                var sent = (ulong)(offset + count);
                var pos = (ulong)offset;
                offset += count;
                AppThread.Run(() =>
                {
                    SendSecure(new WireMessage.FileChunk(fileId, pos, part));
                    _engine.PublishTransfer(this, new TransferItem
                    {
                        Id = fileId,
                        Name = safe,
                        Size = size,
                        Received = sent,
                        Direction = "out",
                        State = "progress"
                    });
                });
            }
            // FileEnd and the done state are posted only after every chunk has been posted.
            AppThread.Run(() =>
            {
                SendSecure(new WireMessage.FileEnd(fileId));
                _engine.PublishTransfer(this, new TransferItem
                {
                    Id = fileId,
                    Name = safe,
                    Size = size,
                    Received = size,
                    Direction = "out",
                    State = "done"
                });
                _engine.PublishFileNote(this, "Gesendet: " + safe);
            });
        });
    }

    /// <summary>
    /// Sends a message as plain JSON through Emit, without sealing.
    /// </summary>
    private void SendRaw(WireMessage message) => Emit(message.JsonString());

    /// <summary>LAN zuerst. Steht es aus, geht es über den Server.</summary>
    private void Emit(string text)
    {
        // Falls back to the socket when the portal is not ready or its Send returns false; with no
        // socket either, the text is dropped.
        if (_lanReady && _portal.Send(text)) return;
        _socket?.Send(text);
    }

    /// <summary>
    /// Starts the LAN portal under the code and current password and feeds its events into the same
    /// inbound handler as the relay. Ready and left become synthetic viewer_joined and viewer_left
    /// messages, so a LAN viewer goes through the same key exchange and teardown as a relay viewer;
    /// portal frames go to ShowFrame.
    /// </summary>
    private void AdvertiseLan(string code)
    {
        _portal.Start(code, AccessPassword);
        _portal.OnReady = () =>
        {
            _lanReady = true;
            _inbound?.Invoke("{\"type\":\"viewer_joined\"}");
        };
        _portal.OnText = text => _inbound?.Invoke(text);
        _portal.OnData = data => ShowFrame(data, p2p: true);
        _portal.OnLeft = () =>
        {
            _lanReady = false;
            _inbound?.Invoke("{\"type\":\"viewer_left\"}");
        };
    }

    // ------------------------------------------------------------------
    // Steuerkanal
    // ------------------------------------------------------------------

    private void Handle(WireMessage message)
    {
        // Handles plain and Encrypted messages from the relay or LAN socket after the handshake
        // switch; types without a case here are ignored.
        switch (message)
        {
            case WireMessage.IceConfigMessage:
                // Unreadable ICE settings leave the previous ones in place, which start as
                // IceSettings.Fallback.
                if (WireMessage.IceFrom(message) is IceSettings ice) _ice = ice;
                break;

            case WireMessage.ViewerJoined:
                // A new viewer starts from scratch: the presence flag is cleared, the viewport
                // reset and the old peer closed, and then the host opens a key exchange with its
                // offer. If the offer cannot start, this is only reported and the session stays
                // open.
                _viewerPresent = false;
                NoteViewport(0, 0, 1, 1);
                _peer?.Close();
                _peer = null;
                try { SendRaw(new WireMessage.KeyOffer(_crypto.StartOffer())); }
                catch (SessionException error) { _engine.PublishFault(this, error.Message); }
                if (Kind == SessionKind.HostAdHoc)
                    _engine.PublishStatus(this, "live", "Ein Betrachter ist verbunden.");
                else
                    _engine.PublishAgent(true, _code,
                        "Fernzugriff aktiv – Bildschirm wird übertragen.", true);
                break;

            // Host side: the answer is checked with the access password, and on success the
            // confirm goes back; any failure closes the whole session.
            case WireMessage.KeyAnswer answer:
                try
                {
                    var confirm = _crypto.FinishAnswer(answer.PublicKey, answer.Mac, AccessPassword);
                    SendRaw(new WireMessage.KeyConfirm(confirm));
                }
                catch (Exception error)
                {
                    _engine.PublishFault(this, error.Message);
                    Close();
                    break;
                }
                // Streaming begins only after the confirm has been sent: the viewer is marked
                // present, the control state is sent sealed, and then the P2P offer, capture and
                // clipboard poll start.
                _viewerPresent = true;
                SendSecure(new WireMessage.Control(ControlAllowed));
                StartOfferer();
                StartCapture();
                StartClipboard();
                break;

            case WireMessage.KeyOffer offer when Kind == SessionKind.Viewer:
                try
                {
                    // Viewer side: the offer is answered with its own public key and a MAC
                    // computed with the password; failure closes the session.
                    var response = _crypto.AcceptOffer(offer.PublicKey, AccessPassword);
                    SendRaw(new WireMessage.KeyAnswer(response.PublicKey, response.Mac));
                }
                catch (Exception error)
                {
                    _engine.PublishFault(this, error.Message);
                    Close();
                }
                break;

            // The viewer's last key step checks the host's confirm with the same password; a
            // mismatch or error closes the session.
            case WireMessage.KeyConfirm confirm when Kind == SessionKind.Viewer:
                try { _crypto.Confirm(confirm.Mac, AccessPassword); }
                catch (Exception error)
                {
                    _engine.PublishFault(this, error.Message);
                    Close();
                    break;
                }
                _engine.PublishStatus(this, "live", "Sitzungsschlüssel steht. Warte auf Direktverbindung …");
                // In LAN mode the viewer sends its platform as soon as the key stands; on the peer
                // path, MakeLink's OnOpen sends it once the channel opens.
                if (_usingLan) SendSecure(new WireMessage.Platform("windows"));
                break;

            // The viewer builds its peer link as the answerer to the host's WebRTC offer.
            case WireMessage.RtcOffer offer when Kind == SessionKind.Viewer:
                StartAnswerer(offer.Sdp);
                break;

            case WireMessage.RtcAnswer answer:
                _peer?.ApplyAnswer(answer.Sdp);
                break;

            // Candidates that arrive before a peer link exists are kept, and FlushPending adds
            // them once a link is made.
            case WireMessage.RtcCandidate candidate:
                if (_peer != null) _peer.AddCandidate(candidate.Candidate, candidate.SdpMid);
                else _pendingCandidates.Add((candidate.Candidate, candidate.SdpMid));
                break;

            case WireMessage.Joined:
                _engine.PublishStatus(this, "live", _usingLan
                    ? "Direkt im lokalen Netzwerk."
                    : "Verbunden. Warte auf Schlüssel …");
                break;

            case WireMessage.ViewerLeft:
                // The host drops back to waiting: the input source is cleared, the viewport reset,
                // video, capture and peer stopped and the key dropped. The socket stays open for
                // the next viewer, and the clipboard poll keeps running but idles because
                // _viewerPresent is false.
                _viewerPresent = false;
                _injector.Source = "";
                NoteViewport(0, 0, 1, 1);
                StopVideo();
                _capture?.Cancel();
                _peer?.Close();
                _peer = null;
                _crypto.Reset();
                if (Kind == SessionKind.HostAdHoc)
                    _engine.PublishStatus(this, "waiting", "Betrachter hat die Sitzung verlassen.");
                else
                    _engine.PublishAgent(true, _code,
                        "Unbeaufsichtigter Zugang ist online.", false);
                break;

            // Viewer side: the socket is left open here and OnDropped is not raised.
            case WireMessage.HostLeft:
                _peer?.Close();
                _crypto.Reset();
                _engine.PublishFault(this, "Die Verbindung zum Host ist abgebrochen.");
                break;

            case WireMessage.Control control:
                _engine.PublishControl(this, control.Enabled);
                break;

            case WireMessage.Encrypted encrypted:
                try
                {
                    var inner = WireMessage.Parse(_crypto.OpenJson(encrypted.Nonce, encrypted.Data));
                    // Messages that fail to open are dropped without a fault. The LAN socket
                    // carries both kinds, so each goes by its own.
                    if (inner != null) Dispatch(inner, inner.IsFile);
                }
                catch (SessionException) { }
                break;

            case WireMessage.ProtocolError error:
                // An agent reports the error as an offline agent status; the other kinds report a
                // fault.
                if (Kind == SessionKind.HostAgent) _engine.PublishAgent(false, null, error.Message);
                else _engine.PublishFault(this, error.Message);
                break;
        }
    }

    /// <summary>
    /// Computes the password verifier on a pool thread from the salt and round count, then sends it
    /// as Auth from the app thread. The password is captured before the switch, a result that
    /// arrives after Close is dropped, and a null verifier closes the session with a fault.
    /// </summary>
    private void AnswerChallenge(int rounds, string salt)
    {
        var password = AccessPassword;
        Task.Run(() =>
        {
            var verifier = PasswordVerifier.Answer(password, rounds, salt);
            AppThread.Run(() =>
            {
                if (Intentional) return;
                if (verifier == null)
                {
                    _engine.PublishFault(this, "Kennwort konnte nicht geprüft werden.");
                    Close();
                    return;
                }
                SendRaw(new WireMessage.Auth(verifier));
            });
        });
    }

    /// <summary>
    /// Host side: builds a fresh peer link, starts it as offerer with the current ICE settings,
    /// then adds any candidates that arrived early.
    /// </summary>
    private void StartOfferer()
    {
        var peer = MakeLink();
        peer.StartOfferer(_ice);
        FlushPending(peer);
    }

    /// <summary>
    /// Viewer side counterpart, starting as answerer to the received SDP.
    /// </summary>
    private void StartAnswerer(string sdp)
    {
        var peer = MakeLink();
        peer.StartAnswerer(_ice, sdp);
        FlushPending(peer);
    }

    /// <summary>
    /// Hands every buffered candidate to the new link in arrival order and leaves the buffer empty.
    /// </summary>
    private void FlushPending(PeerLink peer)
    {
        var pending = _pendingCandidates.ToArray();
        _pendingCandidates.Clear();
        foreach (var item in pending)
            peer.AddCandidate(item.Candidate, item.Mid);
    }

    /// <summary>
    /// Closes any previous link and replaces it. Local offers, answers and candidates go out
    /// unsealed through SendRaw, and media frames go to ShowFrame. The control and file channels go
    /// to HandleSecureText with a matching filesOnly flag, so each channel acts only on its own
    /// kind of message.
    /// </summary>
    private PeerLink MakeLink()
    {
        _peer?.Close();
        var peer = _peer = new PeerLink();
        peer.OnLocalOffer = sdp => SendRaw(new WireMessage.RtcOffer(sdp));
        peer.OnLocalAnswer = sdp => SendRaw(new WireMessage.RtcAnswer(sdp));
        peer.OnCandidate = (candidate, mid) => SendRaw(new WireMessage.RtcCandidate(candidate, mid));
        peer.OnMedia = data => ShowFrame(data, p2p: true);
        peer.OnControl = text => HandleSecureText(text, filesOnly: false);
        peer.OnFile = text => HandleSecureText(text, filesOnly: true);
        // When the link opens, each kind shows its status; the viewer sends its platform, and
        // hosts send their control state again.
        peer.OnOpen = () =>
        {
            if (Kind == SessionKind.HostAdHoc)
                _engine.PublishStatus(this, "live", "Direktverbindung steht. Bild läuft über P2P.");
            else if (Kind == SessionKind.HostAgent)
                _engine.PublishAgent(true, _code, "Fernzugriff aktiv – Direktverbindung (P2P).", true);
            else
            {
                _engine.PublishStatus(this, "live", "Direktverbindung steht. Warte auf Bild …");
                SendSecure(new WireMessage.Platform("windows"));
            }
            if (Kind != SessionKind.Viewer)
                SendSecure(new WireMessage.Control(ControlAllowed));
        };
        peer.OnFilesOpen = () => { };
        return peer;
    }

    /// <summary>
    /// Acts only on Encrypted envelopes; anything else, or anything that fails to open, is dropped
    /// without notice.
    /// </summary>
    private void HandleSecureText(string text, bool filesOnly)
    {
        if (WireMessage.Parse(text) is not WireMessage.Encrypted encrypted) return;
        try
        {
            var inner = WireMessage.Parse(_crypto.OpenJson(encrypted.Nonce, encrypted.Data));
            if (inner != null) Dispatch(inner, filesOnly);
        }
        catch (SessionException) { }
    }

    /// <summary>
    /// Applies a decrypted message. The first check drops messages that came on the wrong channel:
    /// file messages need filesOnly true, and all others need false.
    /// </summary>
    private void Dispatch(WireMessage message, bool filesOnly)
    {
        if (message.IsFile != filesOnly) return;
        // A viewer always counts as controlling; a host does only while ControlAllowed is set.
        var controlling = Kind == SessionKind.Viewer || ControlAllowed;

        switch (message)
        {
            case WireMessage.Control control:
                _engine.PublishControl(this, control.Enabled);
                break;
            case WireMessage.Displays displays:
                _engine.PublishDisplays(this, displays.Active, displays.Screens);
                break;
            // Display, viewport and platform choices only take effect on a host.
            case WireMessage.SelectDisplay select:
                if (Kind == SessionKind.Viewer) break;
                DisplayIndex = select.Index;
                break;
            case WireMessage.Viewport viewport:
                if (Kind == SessionKind.Viewer) break;
                NoteViewport(viewport.X, viewport.Y, viewport.Width, viewport.Height);
                break;
            case WireMessage.Codec:
                break;
            case WireMessage.Platform platform:
                if (Kind == SessionKind.Viewer) break;
                _injector.Source = platform.Name;
                break;
            // Input is injected only on a host that allows control.
            case WireMessage.Pointer or WireMessage.KeyMessage:
                if (!controlling || Kind == SessionKind.Viewer) break;
                _injector.Apply(message);
                break;
            // LastClipboard is set before the local clipboard is written, so the next
            // CheckClipboard reads the same text and does not send it back.
            case WireMessage.ClipboardMessage clip:
                if (!controlling) break;
                LastClipboard = clip.Text;
                var clipNote = ClipboardBridge.Preview(clip.Text);
                _engine.PublishClipboard(this, clipNote);
                if (Kind == SessionKind.HostAdHoc)
                    _engine.PublishStatus(this, "live", "Zwischenablage: " + clipNote);
                else if (Kind == SessionKind.HostAgent)
                    _engine.PublishAgent(true, _code, "Zwischenablage: " + clipNote, true);
                ClipboardBridge.Write(clip.Text);
                // On a host, a paste request runs the injector's paste command 70 ms after the
                // clipboard write.
                if (clip.Paste && Kind != SessionKind.Viewer)
                {
                    // Ein Moment, damit die Zwischenablage wirklich übernommen ist.
                    _ = Task.Delay(70).ContinueWith(_ => AppThread.Run(() =>
                    {
                        _injector.PasteCommand();
                    }));
                }
                break;
            // AcceptFile checks the viewer's own rule before the allowed flag, because a viewer
            // always counts as controlling.
            case WireMessage.FileStart start:
                AcceptFile(start, controlling);
                break;
            case WireMessage.FileList list:
                // A viewer answers listing requests with an empty listing and an error text; on a
                // host, listing errors come back with the requested path and the error message.
                if (Kind == SessionKind.Viewer)
                {
                    SendSecure(new WireMessage.FileListing(list.Id, list.Path, [],
                        "Dateien kann nur der Betrachter öffnen."));
                    break;
                }
                if (!controlling) break;
                try
                {
                    var listing = FileBrowser.List(list.Path);
                    SendSecure(new WireMessage.FileListing(list.Id, listing.Path, listing.Entries, ""));
                }
                catch (Exception error)
                {
                    SendSecure(new WireMessage.FileListing(list.Id, list.Path, [], error.Message));
                }
                break;
            case WireMessage.FileListing listing:
                _engine.PublishListing(this, listing.Path, listing.Entries, listing.Message);
                break;
            // A host sends the requested file through Transmit with no target directory; resolve
            // or read failures become a FileAbort for that id.
            case WireMessage.FileFetch fetch:
                if (Kind == SessionKind.Viewer)
                {
                    SendSecure(new WireMessage.FileAbort(fetch.Id, "Dateien kann nur der Betrachter übertragen."));
                    break;
                }
                if (!controlling) break;
                try
                {
                    var file = FileBrowser.ResolveFile(fetch.Path);
                    Transmit(file, "", fetch.Id);
                }
                catch (Exception error)
                {
                    SendSecure(new WireMessage.FileAbort(fetch.Id, error.Message));
                }
                break;
            // Chunks for unknown ids, for example after an abort or a rejected start, are ignored.
            case WireMessage.FileChunk chunk:
                if (!controlling || !_incoming.TryGetValue(chunk.Id, out var incoming)) break;
                WriteChunk(chunk, incoming);
                break;
            // The entry is removed before finishing, so a repeated FileEnd is ignored.
            case WireMessage.FileEnd end:
                if (!_incoming.Remove(end.Id, out var finished)) break;
                FinishFile(end.Id, finished);
                break;
            // An abort drops any remembered download target. A running transfer is aborted and
            // shown as failed; otherwise only a non-empty message is shown.
            case WireMessage.FileAbort abort:
                _downloadTargets.Remove(abort.Id);
                if (_incoming.Remove(abort.Id, out var partial))
                {
                    partial.Abort();
                    PublishFileError(abort.Id, partial.Name, partial.Size, abort.Message);
                }
                else if (abort.Message.Length > 0)
                {
                    _engine.PublishFileNote(this, abort.Message);
                }
                break;
        }
    }

    /// <summary>
    /// A viewer refuses ids it did not request and tells the sender, while a host that is not
    /// allowed drops the start without reply. A fourth parallel transfer is shown as failed locally
    /// only, and its later chunks are ignored as unknown.
    /// </summary>
    private void AcceptFile(WireMessage.FileStart start, bool allowed)
    {
        if (Kind == SessionKind.Viewer && !_downloadTargets.ContainsKey(start.Id))
        {
            SendSecure(new WireMessage.FileAbort(start.Id, "Dateien kann nur der Betrachter übertragen."));
            return;
        }
        if (!allowed) return;
        if (_incoming.Count >= 3)
        {
            PublishFileError(start.Id, start.Name, start.Size, "Zu viele gleichzeitige Dateien.");
            return;
        }
        try
        {
            // Resolving the destination or opening the file can throw; the remembered target is
            // then removed and the failure shown.
            var destination = Destination(start.Id, start.Directory);
            var file = new IncomingFile(start.Id, start.Name, start.Size, destination);
            _incoming[start.Id] = file;
            _engine.PublishTransfer(this, file.Item("progress"));
        }
        catch (Exception error)
        {
            _downloadTargets.Remove(start.Id);
            PublishFileError(start.Id, start.Name, start.Size, error.Message);
        }
    }

    /// <summary>
    /// Decoding or writing failures abort the file, forget its id and show the error, so later
    /// chunks with that id are ignored.
    /// </summary>
    private void WriteChunk(WireMessage.FileChunk chunk, IncomingFile file)
    {
        byte[] data;
        try
        {
            data = Convert.FromBase64String(chunk.Data);
        }
        catch (FormatException)
        {
            file.Abort();
            _incoming.Remove(chunk.Id);
            PublishFileError(chunk.Id, file.Name, file.Size, "Dateiblock ist ungültig.");
            return;
        }
        try
        {
            file.Write(chunk.Offset, data);
            _engine.PublishTransfer(this, file.Item("progress"));
        }
        catch (Exception error)
        {
            file.Abort();
            _incoming.Remove(chunk.Id);
            PublishFileError(chunk.Id, file.Name, file.Size, error.Message);
        }
    }

    /// <summary>
    /// The caller has already removed the entry; Finish gives the final path shown with the done
    /// state, and a failure aborts the file.
    /// </summary>
    private void FinishFile(string id, IncomingFile file)
    {
        try
        {
            var destination = file.Finish();
            _engine.PublishTransfer(this, file.Item("done", destination));
        }
        catch (Exception error)
        {
            file.Abort();
            PublishFileError(id, file.Name, file.Size, error.Message);
        }
    }

    /// <summary>
    /// A directory remembered by RememberDownload comes first and is used only once; otherwise a
    /// sent directory is resolved, and an empty one gives null.
    /// </summary>
    private string? Destination(string id, string directory)
    {
        if (_downloadTargets.Remove(id, out var target)) return target;
        return string.IsNullOrEmpty(directory) ? null : FileBrowser.ResolveDirectory(directory);
    }

    /// <summary>
    /// Reports an incoming transfer as failed under its id, with the message shown to the user.
    /// </summary>
    private void PublishFileError(string id, string name, ulong size, string message)
    {
        _engine.PublishTransfer(this, new TransferItem
        {
            Id = id,
            Name = name,
            Size = size,
            Direction = "in",
            State = "error",
            Message = message
        });
    }

    // ------------------------------------------------------------------
    // Bild
    // ------------------------------------------------------------------

    private void ShowFrame(byte[] data, bool p2p)
    {
        // Opens a sealed frame and publishes the JPEG with its path flag; frames that fail to open
        // are dropped without notice.
        try
        {
            var jpeg = _crypto.OpenFrame(data);
            _engine.PublishFrame(this, jpeg, p2p);
        }
        catch (SessionException)
        {
        }
    }

    /// <summary>Rest der Bildvorgabe abwarten.</summary>
    private static async Task Pace(long started, int waitMs, CancellationToken token)
    {
        // With waitMs 33 and 20 ms already spent, it waits 13 ms; with 40 ms spent, it returns at
        // once. Cancellation throws OperationCanceledException, which ends the capture loop.
        var remaining = waitMs - (int)(Environment.TickCount64 - started);
        if (remaining > 0) await Task.Delay(remaining, token);
    }

    /// <summary>
    /// Restarts the capture loop. Any earlier loop and video state are stopped and the viewport
    /// reset, and the new token source is kept in _capture so Close, ViewerLeft and the socket
    /// close handler can stop it. Each round grabs a frame, seals it, sends it and waits out the
    /// frame budget.
    /// </summary>
    private void StartCapture()
    {
        NoteViewport(0, 0, 1, 1);
        AdminInput.Ensure();
        StopVideo();
        _capture?.Cancel();
        var cancel = _capture = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var differ = new FrameDiffer();
            while (!cancel.Token.IsCancellationRequested)
            {
                var began = Environment.TickCount64;
                // wan means the LAN portal is not ready; on LAN the loop aims at one frame per 33
                // ms, about 30 per second, while on WAN the wait comes from the pacing profile.
                var wan = !_lanReady;
                var profile = StreamProfile();
                var wait = wan ? profile.WaitMs : 33;
                try
                {
                    AdminInput.Ensure();
                    // Without a viewer or key, the loop only idles at its frame rate.
                    if (!_viewerPresent || !_crypto.Ready)
                    {
                        await Pace(began, wait, cancel.Token);
                        continue;
                    }

                    var queued = _peer?.MediaBacklog();
                    // On WAN, more than 24000 bytes still queued on the peer media channel skips
                    // this frame; NoteLink records the backlog together with the previous frame's
                    // size.
                    if (wan && queued is ulong backlog && backlog > 24_000)
                    {
                        NoteLink(true, backlog, true, _lastFrameBytes);
                        await Pace(began, wait, cancel.Token);
                        continue;
                    }
                    var (jpeg, bounds, screens, active) = GrabFrame(differ);
                    // When the differ returns no bytes, nothing is sent this round.
                    if (jpeg.Length == 0)
                    {
                        await Pace(began, wait, cancel.Token);
                        continue;
                    }

                    byte[]? sealedFrame = null;
                    if (jpeg.Length > 0)
                    {
                        try { sealedFrame = _crypto.SealFrame(jpeg); }
                        catch (SessionException) { }
                    }

                    var sent = false;
                    // On LAN a frame goes only through the portal, and on WAN only through the
                    // peer; after any sealed frame, its size and the backlog go to NoteLink,
                    // whether or not it was sent.
                    if (sealedFrame != null)
                    {
                        if (!wan && _portal.Send(sealedFrame)) sent = true;
                        else if (wan) sent = _peer?.SendMedia(sealedFrame) == true;
                        _lastFrameBytes = sealedFrame.Length;
                        NoteLink(sent, queued ?? 0, queued != null, sealedFrame.Length);
                    }
                    _lastDirect = sent;

                    var note = sent
                        ? $"Bild unterwegs ({sealedFrame?.Length ?? 0} Byte)."
                        : "Bild nicht gesendet (" + (_peer?.ChannelState()) + ErrorSuffix(_peer?.LastSendError) + ").";

                    // Displays are re-announced at most every 4 s and status at most every 2 s;
                    // the status time is stamped here on the pool thread.
                    var announce = (DateTime.UtcNow - _lastDisplayAnnounce).TotalSeconds > 4;
                    var status = (DateTime.UtcNow - _lastStatus).TotalSeconds > 2;
                    if (status) _lastStatus = DateTime.UtcNow;
                    AppThread.Run(() =>
                    {
                        if (cancel.Token.IsCancellationRequested) return;
                        // The injector's Screen is set to the bounds of the display just captured.
                        _injector.Screen = new RectangleD(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                        if (announce)
                        {
                            SendSecure(new WireMessage.Displays(active, screens));
                            _lastDisplayAnnounce = DateTime.UtcNow;
                        }
                        // Only hosts report capture status.
                        if (!status || Kind == SessionKind.Viewer) return;
                        if (Kind == SessionKind.HostAdHoc)
                            _engine.PublishStatus(this, sent ? "live" : "error", note);
                        else if (Kind == SessionKind.HostAgent)
                            _engine.PublishAgent(true, _code, note, true);
                    });
                    await Pace(began, wait, cancel.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception error)
                {
                    // Other errors are logged and shown, then the loop waits 400 ms before the
                    // next try.
                    AppLog.Write("Aufnahme: " + error);
                    AppThread.Run(() =>
                    {
                        if (Kind == SessionKind.HostAdHoc)
                            _engine.PublishStatus(this, "error", error.Message);
                        else if (Kind == SessionKind.HostAgent)
                            _engine.PublishAgent(false, null, error.Message);
                    });
                    try { await Task.Delay(400, cancel.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, cancel.Token);
    }

    private (byte[] Jpeg, Rectangle Bounds, List<RemoteScreen> Screens, int Active) GrabFrame(FrameDiffer differ)
    {
        return FitFrame(differ);
    }

    /// <summary>Passt schon beim Erfassen in die Vorgabe.</summary>
    private (byte[] Jpeg, Rectangle Bounds, List<RemoteScreen> Screens, int Active) FitFrame(FrameDiffer differ)
    {
        // On LAN, frames are up to 2560 pixels wide, quality 0.94 and at most 420000 bytes; on
        // WAN, width and quality come from the pacing profile and the cap is 120000 bytes. The
        // differ packs the selected display's image within that budget.
        var lan = _lanReady;
        var profile = StreamProfile();
        var maxWidth = lan ? 2560 : profile.Width;
        var quality = lan ? 0.94 : profile.Quality;
        var maxBytes = lan ? 420_000 : 120_000;
        using var shot = ScreenGrabber.Capture(DisplayIndex, maxWidth, 0, 0, 1, 1);
        return (differ.Pack(shot.Image, quality, maxBytes), shot.Bounds, shot.Screens, shot.Active);
    }

    /// <summary>
    /// Reads the current profile under _paceLock, since NoteLink updates it from the capture loop.
    /// </summary>
    private StreamPace.Profile StreamProfile()
    {
        lock (_paceLock) return _pace.Current;
    }

    private bool VideoEnabled()
    {
        lock (_videoLock) return _video;
    }

    /// <summary>Der Empfänger kann H.264. Von jetzt an der Hauptstrom.</summary>
    private void UseVideo()
    {
        lock (_videoLock)
        {
            _video = true;
            _videoEncoder?.Dispose();
            _videoEncoder = null;
        }
        AppLog.Write("Bild: H.264");
    }

    /// <summary>
    /// Turns video off and disposes any encoder under the video lock.
    /// </summary>
    private void StopVideo()
    {
        lock (_videoLock)
        {
            _video = false;
            _videoEncoder?.Dispose();
            _videoEncoder = null;
        }
    }

    private (byte[] Jpeg, Rectangle Bounds, List<RemoteScreen> Screens, int Active) EncodeVideo()
    {
        using var shot = ScreenGrabber.Capture(DisplayIndex, 1280, 0, 0, 1, 1);
        lock (_videoLock)
        {
            if (!_video)
                return (new FrameDiffer().Pack(shot.Image, 0.95), shot.Bounds, shot.Screens, shot.Active);
            if (_videoEncoder == null || _videoEncoder.Width != shot.Image.Width || _videoEncoder.Height != shot.Image.Height)
            {
                _videoEncoder?.Dispose();
                _videoEncoder = H264Encoder.TryCreate(shot.Image.Width, shot.Image.Height, 3_000_000);
                if (_videoEncoder == null)
                {
                    _video = false;
                    AppLog.Write("H.264 nicht verfügbar, JPEG bleibt.");
                    return (new FrameDiffer().Pack(shot.Image, 0.95), shot.Bounds, shot.Screens, shot.Active);
                }
            }
            try
            {
                return (_videoEncoder.Encode(shot.Image), shot.Bounds, shot.Screens, shot.Active);
            }
            catch (Exception error)
            {
                AppLog.Write("H.264: " + error.Message);
                _videoEncoder.Dispose();
                _videoEncoder = null;
                _video = false;
                return (new FrameDiffer().Pack(shot.Image, 0.95), shot.Bounds, shot.Screens, shot.Active);
            }
        }
    }

    /// <summary>
    /// Feeds one send sample into the pacing state, which sets the next WAN profile.
    /// </summary>
    private void NoteLink(bool direct, ulong buffered, bool known, int bytes)
    {
        lock (_paceLock) _pace.Note(direct, buffered, known, bytes);
    }

    /// <summary>
    /// A null or blank error gives "", while "timeout" gives ": timeout".
    /// </summary>
    private static string ErrorSuffix(string? error) => string.IsNullOrWhiteSpace(error) ? "" : ": " + error;

    private void ShrinkPace()
    {
        lock (_paceLock) _pace.Shrink();
    }

    private bool CanShrinkPace()
    {
        lock (_paceLock) return _pace.CanShrink;
    }

    /// <summary>Beide Seiten schauen regelmäßig in die Zwischenablage.</summary>
    private void StartClipboard()
    {
        // Replaces any earlier poll; every 900 ms CheckClipboard runs on the app thread until the
        // token is cancelled.
        _clipboard?.Cancel();
        var cancel = _clipboard = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cancel.Token.IsCancellationRequested)
            {
                try { await Task.Delay(900, cancel.Token); }
                catch (OperationCanceledException) { break; }
                AppThread.Run(CheckClipboard);
            }
        }, cancel.Token);
    }

    /// <summary>
    /// Sends only while a viewer is present, control is allowed and the key is ready. Blank text
    /// and text equal to LastClipboard are skipped: after "abc" arrives from the viewer, the next
    /// poll reads "abc" and sends nothing.
    /// </summary>
    private void CheckClipboard()
    {
        if (!_viewerPresent || !ControlAllowed || !_crypto.Ready) return;
        var text = ClipboardBridge.Read();
        if (string.IsNullOrWhiteSpace(text) || text == LastClipboard) return;
        LastClipboard = text;
        SendSecure(new WireMessage.ClipboardMessage(text));
    }
}
