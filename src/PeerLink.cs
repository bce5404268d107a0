/*
 * Sets up a direct WebRTC connection with SIPSorcery and carries images, control text and file
 * text over three ordered data channels. The offering side calls StartOfferer, which creates the
 * channels and then the offer that is handed out through OnLocalOffer. The other side calls
 * StartAnswerer with that offer and returns its answer through OnLocalAnswer, which the offerer
 * passes to ApplyAnswer. ICE candidates from the other side go into AddCandidate and wait in a
 * queue until a remote description is set. Outgoing images are split by MediaAssembly.Pack,
 * incoming pieces are rejoined by one shared MediaAssembly, and every event raised to callers goes
 * through AppThread.Run.
 */
using System.Collections.Generic;
using System.Text;
using SIPSorcery.Net;

namespace CysaLix;

// Eine direkte Verbindung zwischen zwei Rechnern über drei Kanäle: "media" trägt die
// Bildstücke, "control" die Steuer- und Textnachrichten, "files" den Dateiaustausch.
public sealed class PeerLink
{
    /// <summary>
    /// Candidates that arrive while _remoteReady is false are kept here in arrival order until
    /// Flush hands them to the connection.
    /// </summary>
    private readonly List<(string Candidate, string SdpMid)> _queued = [];
    /// <summary>
    /// One reassembler for the incoming media channel; Close resets it so pieces from a previous
    /// connection cannot complete a frame on the next one.
    /// </summary>
    private readonly MediaAssembly _assembly = new();
    /// <summary>
    /// One lock for all three channels, so Send never calls channel.send for two messages at once
    /// anywhere on this link.
    /// </summary>
    private readonly object _sendGate = new();
    private RTCPeerConnection _connection;
    private RTCDataChannel _media;
    private RTCDataChannel _control;
    private RTCDataChannel _files;
    /// <summary>
    /// Frame number for the next outgoing image; SendMedia skips 0 when the counter wraps.
    /// </summary>
    private ushort _nextFrame = 1;
    /// <summary>
    /// Decides in AddCandidate whether a candidate goes to the connection now or into _queued;
    /// OpenConnection clears it, and ApplyAnswer or Answer sets it.
    /// </summary>
    private bool _remoteReady;
    private bool _tuned;

    // Angerufen, sobald das eigene Angebot oder die Antwort fertig ist.
    public System.Action<string> OnLocalOffer { get; set; }
    public System.Action<string> OnLocalAnswer { get; set; }
    public System.Action<string, string> OnCandidate { get; set; }
    public System.Action<byte[]> OnMedia { get; set; }
    public System.Action<string> OnControl { get; set; }
    public System.Action<string> OnFile { get; set; }
    public System.Action OnOpen { get; set; }
    public System.Action OnFilesOpen { get; set; }
    /// <summary>
    /// NoteOpen sets this when any channel other than "files" opens, so an open "control" channel
    /// alone also makes it true.
    /// </summary>
    public bool MediaOpen { get; private set; }
    public bool FilesOpen { get; private set; }

    // Der Grund des zuletzt fehlgeschlagenen Bildversuchs.
    public string LastSendError { get; private set; } = "";

    /// <summary>
    /// Returns before the channels and the offer exist; the offer arrives later through
    /// OnLocalOffer.
    /// </summary>
    public void StartOfferer(IceSettings ice)
    {
        OpenConnection(ice);
        OpenOfferer();
    }

    // Die Kanäle müssen VOR dem Angebot bestehen, damit das Angebot sie enthält.
    private async Task OpenOfferer()
    {
        _media = await Create("media");
        _control = await Create("control");
        _files = await Create("files");
        await Offer();
    }

    /// <summary>
    /// No channels are created here; the offerer's channels arrive through the ondatachannel
    /// handler set up in OpenConnection.
    /// </summary>
    public void StartAnswerer(IceSettings ice, string offer)
    {
        OpenConnection(ice);
        Answer(offer);
    }

    public void ApplyAnswer(string sdp)
    {
        if (_connection == null)
        {
            return;
        }

        // A rejected answer leaves _remoteReady false, so later candidates keep collecting in
        // _queued.
        if (_connection.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp })
            != SetDescriptionResultEnum.OK)
        {
            return;
        }

        // The flag is set before Flush, so a candidate added after this point goes straight to the
        // connection.
        _remoteReady = true;
        Flush();
    }

    // Kandidaten können vor der Beschreibung der Gegenstelle ankommen und werden bis dahin
    // zurückgehalten.
    public void AddCandidate(string candidate, string sdpMid)
    {
        if (_remoteReady)
        {
            Push(candidate, sdpMid);
        }
        else
        {
            _queued.Add((candidate, sdpMid));
        }
    }

    // Zustand jedes Kanals, damit ein Fehlschlag sich benennen lässt.
    public string ChannelState() => Describe("Bild", Live("media") ?? _media)
        + ", " + Describe("Steuerung", Live("control") ?? _control);

    public bool SendMedia(byte[] data)
    {
        // Live prefers an open channel found on the connection over the cached field, and the
        // field is then updated so that MediaBacklog reads the channel that is actually used.
        var channel = Live("media");
        // An empty image is refused like a missing channel, and LastSendError then names the state
        // of both channels, for example "Bild fehlt, Steuerung open".
        if (channel == null || data.Length == 0)
        {
            LastSendError = ChannelState();
            return false;
        }

        _media = channel;

        // After 65535 the counter wraps to 0 and is moved to 1, so 0 is never sent. The receiver's
        // 16-bit comparison still treats 1 as newer than 65535, because (1 - 65535) mod 65536 is
        // 2.
        ushort frame = _nextFrame++;
        if (_nextFrame == 0)
        {
            _nextFrame = 1;
        }

        foreach (var message in MediaAssembly.Pack(data, frame))
        {
            // After a failure the remaining pieces of this frame are not sent. The receiver never
            // completes that frame and drops its pieces once a newer frame starts, and
            // LastSendError holds the exception message from Send.
            if (!Send(channel, message))
            {
                return false;
            }
        }

        LastSendError = "";
        return true;
    }

    // Was noch nicht hinausgegangen ist: nur bekannt, solange der Bildweg wirklich offen ist.
    public ulong? MediaBacklog() => !MediaOpen || _media == null || _media.readyState != RTCDataChannelState.open
        ? null : _media.bufferedAmount;

    /// <summary>
    /// Uses the cached control channel without the Live lookup; when the channel is missing or not
    /// open it returns false without touching LastSendError.
    /// </summary>
    public bool SendControl(string text) => _control != null
        && _control.readyState == RTCDataChannelState.open
        && Send(_control, Encoding.UTF8.GetBytes(text));

    // Der abgetrennte Dateiweg: mehrere Nachrichten gehen nebeneinander, ohne deshalb auf den
    // Steuerweg zu warten.
    public bool SendFiles(string text) => FilesOpen && _files != null
        && _files.readyState == RTCDataChannelState.open
        && Send(_files, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Also runs at the start of OpenConnection. The frame counter is not reset, so numbering
    /// continues on the next connection, while the receiver's reset reassembler accepts any first
    /// frame. Once the fields are null, the send methods and Live see no channel until new ones are
    /// attached.
    /// </summary>
    public void Close()
    {
        MediaOpen = false;
        FilesOpen = false;
        _assembly.Reset();
        try { _connection?.close(); }
        catch (System.Exception)
        {
            // Die Verbindung ist schon zu.
        }

        _connection = null;
        _media = null;
        _control = null;
        _files = null;
    }

    /// <summary>
    /// Returns null once the connection is gone. Attach already stores the channel in its field by
    /// label, and the caller stores the returned value again.
    /// </summary>
    private async Task<RTCDataChannel> Create(string label)
    {
        if (_connection == null)
        {
            return null;
        }

        // Ordered delivery keeps the pieces of one image in sequence on the media channel.
        var channel = await _connection.createDataChannel(label, new RTCDataChannelInit { ordered = true });
        Attach(channel);
        return channel;
    }

    private async Task Offer()
    {
        if (_connection == null)
        {
            return;
        }

        var offer = _connection.createOffer();
        // The offer text is handed out only after it has become the local description.
        await _connection.setLocalDescription(offer);
        AppThread.Run(() => OnLocalOffer?.Invoke(offer.sdp));
    }

    private async Task Answer(string offer)
    {
        if (_connection == null)
        {
            return;
        }

        var description = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer };
        // A rejected offer gets no answer.
        if (_connection.setRemoteDescription(description) != SetDescriptionResultEnum.OK)
        {
            return;
        }

        var answer = _connection.createAnswer();
        await _connection.setLocalDescription(answer);
        // The ready flag, Flush and the answer callback run in one dispatched step, so candidates
        // queued until then are pushed before the answer is handed out.
        AppThread.Run(() =>
        {
            _remoteReady = true;
            Flush();
            OnLocalAnswer?.Invoke(answer.sdp);
        });
    }

    private void OpenConnection(IceSettings ice)
    {
        Close();
        _remoteReady = false;
        _queued.Clear();

        var servers = new List<RTCIceServer>();
        // With an empty STUN list the servers from IceSettings.Fallback are used instead. TURN
        // servers are added only when configured, and all of them share one username and
        // credential.
        foreach (var server in ice.Stun.Count == 0 ? IceSettings.Fallback.Stun : ice.Stun)
        {
            servers.Add(new RTCIceServer { urls = server });
        }

        if (ice.TurnUrls.Count > 0)
        {
            foreach (var url in ice.TurnUrls)
            {
                servers.Add(new RTCIceServer
                {
                    urls = url,
                    username = ice.Username,
                    credential = ice.Credential,
                });
            }
        }

        var connection = new RTCPeerConnection(new RTCConfiguration { iceServers = servers });
        connection.onicecandidate += candidate =>
        {
            // Empty or whitespace candidates are dropped and never reach OnCandidate; the values
            // are read into locals before the dispatched call.
            if (string.IsNullOrWhiteSpace(candidate.candidate))
            {
                return;
            }

            string sdp = candidate.candidate;
            string mid = candidate.sdpMid;
            AppThread.Run(() => OnCandidate?.Invoke(sdp, mid));
        };
        // On the answering side the channels arrive here. A channel that is already open is noted
        // at once, because its onopen handler is attached only now. NoteOpen raises each open
        // event at most once, so a later onopen changes nothing.
        connection.ondatachannel += channel => AppThread.Run(() =>
        {
            Attach(channel);
            if (channel.readyState == RTCDataChannelState.open)
            {
                NoteOpen(channel.label);
            }
        });
        _connection = connection;
    }

    private void Attach(RTCDataChannel channel)
    {
        // Any label other than "media" and "files" is treated as the control channel.
        switch (channel.label)
        {
            case "media":
                _media = channel;
                break;
            case "files":
                _files = channel;
                break;
            default:
                _control = channel;
                break;
        }

        channel.onopen += () => AppThread.Run(() => NoteOpen(channel.label));
        channel.onmessage += (_, _, data) =>
        {
            // Payload and label are taken before dispatch, and the dispatched handler works only
            // with these values.
            byte[] payload = data.ToArray();
            string label = channel.label;
            AppThread.Run(() =>
            {
                if (label == "media")
                {
                    // Push returns null until every piece of the current frame is present, so
                    // OnMedia gets each complete image once.
                    var whole = _assembly.Push(payload);
                    if (whole != null)
                    {
                        OnMedia?.Invoke(whole);
                    }
                }
                else if (label == "files")
                {
                    OnFile?.Invoke(Encoding.UTF8.GetString(payload));
                }
                else
                {
                    OnControl?.Invoke(Encoding.UTF8.GetString(payload));
                }
            });
        };
    }

    // files: nur der Dateiaustausch, der Bildweg gilt dafür nicht als verwendbar.
    private void NoteOpen(string label)
    {
        // The files channel opening sets only FilesOpen; MediaOpen and OnOpen come from the first
        // other channel to open.
        if (label == "files")
        {
            if (!FilesOpen)
            {
                FilesOpen = true;
                OnFilesOpen?.Invoke();
            }

            return;
        }

        bool was = MediaOpen;
        MediaOpen = true;
        if (!was)
        {
            OnOpen?.Invoke();
        }
    }

    private void Flush()
    {
        // The list is copied and emptied before pushing, so the loop runs over a fixed snapshot in
        // arrival order.
        var queued = _queued.ToArray();
        _queued.Clear();
        foreach (var item in queued)
        {
            Push(item.Candidate, item.SdpMid);
        }
    }

    /// <summary>
    /// Every candidate is added with m-line index 0 next to its sdpMid; without a connection
    /// nothing happens.
    /// </summary>
    private void Push(string candidate, string sdpMid)
        => _connection?.addIceCandidate(new RTCIceCandidateInit { candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = 0 });

    /// <summary>
    /// Yields, for example, "Steuerung open" or "Bild fehlt".
    /// </summary>
    private static string Describe(string name, RTCDataChannel channel)
        => channel == null ? name + " fehlt" : $"{name} {channel.readyState}";

    // Nimmt den wirklich offenen Kanal der Verbindung, sonst das gemerkte Feld, falls es offen ist.
    private RTCDataChannel Live(string label)
    {
        if (_connection != null)
        {
            // Scanning the connection finds an open channel with this label even when the cached
            // field still points to an older or closed one.
            foreach (var channel in _connection.DataChannels)
            {
                if (channel.label == label && channel.readyState == RTCDataChannelState.open)
                {
                    return channel;
                }
            }
        }

        var candidate = label switch
        {
            "media" => _media,
            "files" => _files,
            _ => _control,
        };
        return candidate != null && candidate.readyState == RTCDataChannelState.open ? candidate : null;
    }

    // Die Paketgröße herunterdrücken, über die privaten Felder der Bibliothek.
    private void ShrinkPackets()
    {
        if (_tuned || _connection == null)
        {
            return;
        }

        try
        {
            var sctp = Backing(_connection, "<sctp>k__BackingField") ?? Backing(_connection, "sctp");
            var association = sctp == null ? null : Backing(sctp, "<RTCSctpAssociation>k__BackingField")
                ?? Backing(sctp, "RTCSctpAssociation");
            if (association == null)
            {
                return;
            }

            SetMtu(association, 600);
            if (Backing(association, "_dataSender") is { } sender)
            {
                SetMtu(sender, 600);
            }

            _tuned = true;
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Walks from the object's own type through its base types and returns the value of the first
    /// declared field with that name, or null if no type has one.
    /// </summary>
    private static object Backing(object target, string name)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return field.GetValue(target);
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike Backing, it does not stop at the first match: every ushort field of that name in the
    /// type chain is set.
    /// </summary>
    private static void SetMtu(object target, ushort value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField("_defaultMTU", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            if (field != null && field.FieldType == typeof(ushort))
            {
                field.SetValue(target, value);
            }
        }
    }

    // Ein Kanal wird nie von zwei Sendern gleichzeitig beschrieben; ein Fehler wird festgehalten.
    private bool Send(RTCDataChannel channel, byte[] data)
    {
        try
        {
            lock (_sendGate)
            {
                channel.send(data, 0, data.Length);
            }

            // A success on any channel clears LastSendError, including an error left by an earlier
            // image.
            LastSendError = "";
            return true;
        }
        catch (System.Exception ex)
        {
            // Kein stiller Ausfall: der wahre Grund ist die einzige Auskunft über "alles da
            // und trotzdem nichts".
            LastSendError = ex.Message;
            return false;
        }
    }
}
