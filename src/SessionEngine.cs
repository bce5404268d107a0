using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace CysaLix;

// The engine owns networking and capture so the window can close without the
// session ending. Results reach the screen through AppModel, never by reaching
// into views. Dispatched work can arrive after a session was replaced or stopped;
// every entry point checks Current(session) so a stale callback is discarded.
public sealed class SessionEngine
{
    /// <summary>
    /// One session per slot; a new viewer in a slot replaces the old one, and that replacement is
    /// what makes Current false for the old session.
    /// </summary>
    private readonly Dictionary<Guid, LiveSession> _viewers = new();
    private LiveSession? _adhoc;
    /// <summary>
    /// Raised by every StartHost and StopAdhoc, so a verifier built for an earlier start can tell
    /// that it is no longer wanted.
    /// </summary>
    private int _adhocGeneration;
    private LiveSession? _agent;
    /// <summary>
    /// Cleared by StopAgent; together with the generation it stops pending retries from
    /// reconnecting.
    /// </summary>
    private bool _agentWanted;
    private int _agentGeneration;

    public AppModel? Model { get; set; }

    // --- user actions ------------------------------------------------------

    public void StartHost(string serverUrl, string pin, bool controlAllowed,
                          string sessionPassword, Action<string> done, Action<Exception> failed)
    {
        _adhoc?.Close();
        _adhoc = null;
        // Captured before the worker starts, so a later StartHost or StopAdhoc invalidates this
        // run.
        var generation = ++_adhocGeneration;
        _ = Task.Run(() =>
        {
            // CPU-heavy and blocking, so it runs off the render thread.
            var verifier = PasswordVerifier.Make(sessionPassword);
            AppThread.Run(() =>
            {
                // A newer start or a stop happened while the verifier was being built: this host
                // is dropped unseen.
                if (generation != _adhocGeneration) return;
                if (verifier == null)
                {
                    failed(new SessionException("Einmalpasswort konnte nicht gesichert werden."));
                    return;
                }
                var host = new LiveSession(SessionKind.HostAdHoc, this)
                { ControlAllowed = controlAllowed, AccessPassword = sessionPassword };
                _adhoc = host;
                host.Connect(serverUrl, pin, "/ws?role=host",
                             new WireMessage.SessionHello(verifier), null, code => done(code), failed);
            });
        });
    }

    public void StartViewer(string serverUrl, string code, string password, string pin, Guid slot,
                            Action done, Action<Exception> failed)
    {
        // The slot is reused, so the previous session is closed and its entry removed.
        if (_viewers.Remove(slot, out var prior)) prior.Close();
        var digits = IDFormat.Clean(code);
        var secret = OneTimePassword.Normalize(password);
        // A short password is refused before anything is registered, so nothing has to be cleaned
        // up.
        if (secret.Length < 8) { failed(new SessionException("Zum Verbinden ist das Kennwort nötig.")); return; }

        // Typing a nine-digit ID finds the Agent that registered it. Any other
        // code is a session relayed by the server, joined by its number alone.
        var path = digits.Length >= 9 ? $"/ws?role=viewer&device={digits}" : $"/ws?role=viewer&code={digits}";
        var session = new LiveSession(SessionKind.Viewer, this) { Slot = slot, AccessPassword = secret };
        // Registered before the LAN search so that FindLan can tell whether StopViewer removed it
        // in the meantime.
        _viewers[slot] = session;

        // A host on the same network is reached without the server; failing
        // that the relayed path is the fallback.
        PublishStatus(session, "waiting", "Suche im lokalen Netzwerk …");
        _ = FindLan(session, serverUrl, pin, path, digits, done, failed);
    }

    // Asks the segment for the host before giving up on the direct path: a
    // host on the same network is then worth finding faster than one across
    // the world, and the server is reserved for sessions that cross one.
    private async Task FindLan(LiveSession session, string serverUrl, string pin, string path,
                               string code, Action done, Action<Exception> failed)
    {
        Uri? direct = null;
        // A failed lookup counts the same as finding nothing, and the server path is taken.
        try { direct = await LanLookup.Find(code); }
        catch (Exception) { direct = null; }
        AppThread.Run(() =>
        {
            // Cancelled while the network was being asked: connecting now would
            // revive a session nobody wants any more.
            if (!_viewers.TryGetValue(session.Slot ?? Guid.Empty, out var live) || !ReferenceEquals(live, session)) return;
            // Only a found LAN address earns a second attempt through the server.
            OpenViewer(session, serverUrl, pin, path, direct, direct != null, done, failed);
        });
    }

    // `fallback` marks a direct address that was found but refused: failing to
    // reach it is then route trouble, not a sentence to give up on, since the
    // rendezvous has something to offer that the LAN path was denied.
    private void OpenViewer(LiveSession session, string serverUrl, string pin, string path,
                            Uri? direct, bool fallback, Action done, Action<Exception> failed)
    {
        // While a direct address is being tried, the LAN status stays on screen.
        if (direct == null && !fallback) PublishStatus(session, "waiting", "Verbinde über den Server …");
        session.Connect(serverUrl, pin, path, null, direct, _ => done(), error =>
        {
            var message = error.Message;
            // A rejected password is recognised by the words in the message. Retrying it through
            // the server would only be refused again.
            var passwordRefused = message.Contains("passwort", StringComparison.OrdinalIgnoreCase) ||
                           message.Contains("kennwort", StringComparison.OrdinalIgnoreCase);
            var secret = session.AccessPassword;
            if (fallback && !passwordRefused)
            {
                AppThread.Run(() =>
                {
                    if (!_viewers.TryGetValue(session.Slot ?? Guid.Empty, out var live) || !ReferenceEquals(live, session)) return;
                    session.Intentional = false;       // the session now exists: the drop goes through the normal reconnect
                    session.AccessPassword = secret;   // LiveSession.Close clears it
                    PublishStatus(session, "waiting", "Im Netzwerk nicht verbunden. Verbinde über den Server …");
                    // The retry passes no address and fallback false, so a second failure reaches
                    // `failed` and cannot loop.
                    OpenViewer(session, serverUrl, pin, path, null, false, done, failed);
                });
                return;
            }
            failed(error);
        });
    }

    public void StopAdhoc()
    {
        // The generation is raised first, so a verifier still being built in StartHost is
        // discarded.
        ++_adhocGeneration;
        _adhoc?.Close();
        _adhoc = null;
    }

    public void StopViewer(Guid slot)
    {
        if (_viewers.Remove(slot, out var session)) session.Close();
    }

    public void StopAllViewers()
    {
        foreach (var session in _viewers.Values) session.Close();
        _viewers.Clear();
    }

    public void SetControlAllowed(bool allowed)
    {
        if (_adhoc == null) return;
        _adhoc.ControlAllowed = allowed;
        // The flag is kept locally and also sent to the peer. Without an ad hoc session nothing
        // happens.
        _adhoc.SendSecure(new WireMessage.Control(allowed));
    }

    public void SendInput(WireMessage message, Guid slot)
    {
        // Only viewer sessions forward input.
        if (_viewers.TryGetValue(slot, out var session) && session.Kind == SessionKind.Viewer) session.SendSecure(message);
    }

    /// <remarks>
    /// The error paths return before any state changes, so a failed copy leaves
    /// LastClipboard unchanged.
    /// </remarks>
    public string? SendClipboard(string text, bool paste, Guid slot)
    {
        if (text.Length == 0) return "Zwischenablage ist leer.";
        // 262 144 is 256 × 1024.
        if (text.Length > 262144) return "Zwischenablage ist größer als 256 KB.";
        if (!_viewers.TryGetValue(slot, out var session))
            return "Keine aktive Sitzung.";   // a dropped session refuses rather than falling through to the host seat
        session.LastClipboard = text;
        session.SendSecure(new WireMessage.ClipboardMessage(text, paste));
        return null;
    }

    public void ListRemote(string path, Guid? slot = default)
    {
        var session = SessionFor(slot);
        if (session == null) { FileNote(slot, "Keine aktive Sitzung."); return; }
        if (session.Kind == SessionKind.HostAdHoc) { FileNote(slot, "Dateien kann nur der Betrachter öffnen."); return; }
        if (session.Peer?.FilesOpen != true)
        { FileNote(slot, "Dateiübertragung läuft nur direkt. Bitte warten, bis die Verbindung steht."); return; }
        session.SendSecure(new WireMessage.FileList(FileInbox.NewId(), path));
    }

    public void Upload(string path, string directory, Guid? slot = default)
    {
        // ReadySession has already written the reason to the file note when it returns null.
        ReadySession(slot)?.Transmit(path, directory, FileInbox.NewId());
    }

    /// <remarks>
    /// The destination is validated and remembered before the request leaves, so
    /// an answer can never arrive before its transfer is registered.
    /// </remarks>
    public void Download(string remotePath, string directory, Guid? slot = default)
    {
        var session = ReadySession(slot);
        if (session == null) return;
        var transferId = FileInbox.NewId();
        try
        {
            var destination = FileBrowser.ResolveDirectory(directory);
            session.RememberDownload(transferId, destination);
            session.SendSecure(new WireMessage.FileFetch(transferId, remotePath));
            FileNote(slot, "Herunterladen …");
        }
        catch (Exception error) { FileNote(slot, error.Message); }
    }

    public void StartAgent(AppSettings settings)
    {
        StopAgent();   // make the method idempotent: a second call would orphan the first session
        _agentWanted = true;
        var generation = ++_agentGeneration;
        ConnectAgent(generation, settings);
    }

    public void StopAgent()
    {
        // The flag and the generation change before Close, so the closed session's OnDropped and
        // error callbacks see a stale generation and schedule no retry.
        _agentWanted = false;
        _agentGeneration++;
        _agent?.Close();
        _agent = null;
        // Without a model, only the fields above are reset.
        if (Model == null) return;
        Model.AgentOnline = false;
        Model.AgentLive = false;
        Model.DeviceID = null;
        Model.AgentMessage = "Agent ist aus.";
    }

    public void Probe(string serverUrl, Action<string> ok, Action<Exception> failed)
    {
        _ = Task.Run(async () =>
        {
            // The probe runs off the UI thread; both outcomes are dispatched back to it.
            try { var fingerprint = await RelaySocket.Probe(serverUrl); AppThread.Run(() => ok(fingerprint)); }
            catch (Exception error) { AppThread.Run(() => failed(error)); }
        });
    }

    // --- session plumbing --------------------------------------------------

    private LiveSession? SessionFor(Guid? slot) =>
        slot is { } id && _viewers.TryGetValue(id, out var bound) ? bound : _adhoc;

    private LiveSession? ReadySession(Guid? slot)
    {
        var session = SessionFor(slot);
        if (session == null) { FileNote(slot, "Keine aktive Sitzung."); return null; }
        if (session.Kind == SessionKind.HostAdHoc) { FileNote(slot, "Dateien kann nur der Betrachter öffnen."); return null; }
        if (session.Peer?.FilesOpen != true)
        { FileNote(slot, "Dateiübertragung läuft nur direkt. Bitte warten, bis die Verbindung steht."); return null; }
        return session;
    }

    private void FileNote(Guid? slot, string message) => AppThread.Run(() =>
    {
        // A slot whose viewer is gone falls through to the general note.
        if (slot is { } id && Model?.Viewer(id) is { } link) { link.FileNote = message; return; }
        if (Model != null) Model.FileNote = message;
    });

    internal bool Current(LiveSession session)
    {
        // A session closed on purpose is never current.
        if (session.Intentional) return false;
        // Viewer sessions are matched through their slot; host and agent sessions by reference.
        return session.Slot is { } slot
            ? _viewers.TryGetValue(slot, out var bound) && ReferenceEquals(bound, session)
            : ReferenceEquals(_adhoc, session) || ReferenceEquals(_agent, session);
    }

    // --- publishing (called from LiveSession, any thread) ------------------

    internal void PublishStatus(LiveSession session, string state, string message) => AppThread.Run(() =>
    {
        // A dropped session publishes no further status.
        if (!Current(session) || session.Dropped || Model == null) return;
        if (session.Slot is { } slot) { Model.ApplyViewerStatus(slot, state, message); return; }
        if (state is "live" or "waiting") Model.ClearReconnect();
        // Write each member once and only when it differs: every set raises
        // PropertyChanged, and a settled session can repeat the same pair of
        // strings.
        if (Model.State == state && Model.Status == message) return;
        Model.State = state;
        Model.Status = message;
        AppLog.Write($"Status {state}: {message}");
    });

    internal void PublishFault(LiveSession session, string message)
    {
        // Set before dispatching, so frames and statuses already queued behind this fault are
        // discarded by their Dropped checks.
        if (session.Kind == SessionKind.Viewer) session.Dropped = true;
        AppThread.Run(() =>
        {
            if (!Current(session) || Model == null) return;
            if (session.Slot is { } slot) { Model.NoteViewerFault(slot, message); return; }
            Model.NoteFault(message);
        });
    }

    internal void PublishCode(string code) => AppThread.Run(() => { if (Model != null) Model.Code = code; });

    internal void PublishFrame(LiveSession session, byte[] payload, bool p2p) => AppThread.Run(() =>
    {
        if (!Current(session) || session.Dropped || session.Slot is not { } slot) return;
        if (session.Canvas.Apply(payload) is not BitmapSource bitmap) return;   // missed a full frame: the next one repaints
        Model?.ApplyViewerFrame(slot, bitmap, p2p);
    });

    internal void PublishControl(LiveSession session, bool enabled) => AppThread.Run(() =>
    {
        if (!Current(session) || session.Slot is not { } slot || Model?.Viewer(slot) is not { } link) return;
        link.RemoteControl = enabled;
    });

    internal void PublishDisplays(LiveSession session, int active, List<RemoteScreen> screens) => AppThread.Run(() =>
    {
        // An empty screen list keeps the previous list.
        if (!Current(session) || session.Slot is not { } slot || screens.Count == 0 || Model?.Viewer(slot) is not { } link) return;
        link.Screens.Clear();
        foreach (var screen in screens) link.Screens.Add(screen);
        link.ActiveScreen = active;
    });

    /// <remarks>
    /// Writes the identifier only into a registered machine's settings, and only
    /// when it changed. A failure is logged rather than allowed to tear down the
    /// session that just succeeded.
    /// </remarks>
    private static void RememberDevice(string deviceId)
    {
        try
        {
            var machine = SettingsStore.LoadMachine();
            // An empty AgentToken marks a machine that is not registered, and nothing is written
            // for it.
            if (machine.AgentToken.Length == 0 || machine.DeviceID == deviceId) return;
            machine.DeviceID = deviceId;
            SettingsStore.SaveMachine(machine);
        }
        catch (Exception error) { AppLog.Write("Geräte-ID: " + error.Message); }
    }

    internal void PublishAgent(bool online, string? deviceId, string message, bool live = false)
    {
        AppThread.Run(() =>
        {
            // This runs before the Model check, so the ID is stored even when no window exists.
            if (deviceId != null) RememberDevice(deviceId);
            if (Model == null) { AppLog.Write(online ? $"Agent bereit {deviceId}: {message}" : "Agent: " + message); return; }
            Model.AgentOnline = online;
            Model.AgentLive = live;
            Model.AgentMessage = message;
            if (deviceId != null)
            {
                Model.DeviceID = deviceId;
                // Persist it so the next launch finds the address and the installed
                // Service can show it while no user interface is running.
                Model.Settings.DeviceID = deviceId;
                SettingsStore.Save(Model.Settings);
            }
            else if (!online)
                Model.DeviceID = null;
        });
    }

    internal void PublishListing(LiveSession session, string path, List<FileEntry> entries, string message) => AppThread.Run(() =>
    {
        if (!Current(session) || Model == null) return;
        if (session.Slot is { } slot) Model.ApplyRemoteListing(slot, path, entries, message);
        else Model.ApplyRemoteListing(path, entries, message);
    });

    internal void PublishClipboard(LiveSession session, string preview) => AppThread.Run(() =>
    {
        if (!Current(session)) return;
        if (session.Slot is { } slot) { if (Model?.Viewer(slot) is { } link) link.ClipPreview = preview; }
        else if (Model != null) Model.ClipPreview = preview;
    });

    internal void PublishTransfer(LiveSession session, TransferItem item) => AppThread.Run(() =>
    {
        if (!Current(session) || Model == null) return;
        if (session.Slot is { } slot) { Model.ApplyViewerTransfer(slot, item); return; }
        Replace(Model.Transfers, item);
        // Only finished transfers trigger a reload, and only while the file panel is open. An
        // incoming file changes the local listing.
        if (item.State != "done" || !Model.FilePanel) return;
        if (item.Direction == "in") Model.ReloadLocal();
        else Model.ReloadRemote();
    });

    internal void PublishFileNote(LiveSession session, string message) => AppThread.Run(() =>
    {
        if (!Current(session)) return;
        if (session.Slot is { } slot) { if (Model?.Viewer(slot) is { } link) link.FileNote = message; }
        else if (Model != null) Model.FileNote = message;
    });

    internal static void Replace(ObservableCollection<TransferItem> list, TransferItem item)
    {
        // Drop any older row of the same transfer, put the newest first and keep
        // the list capped.
        for (int index = list.Count - 1; index >= 0; index--) if (list[index].Id == item.Id) list.RemoveAt(index);
        list.Insert(0, item);
        while (list.Count > 8) list.RemoveAt(list.Count - 1);
    }

    // --- unattended agent --------------------------------------------------

    private void ConnectAgent(int generation, AppSettings settings)
    {
        // Re-check the generation now that we are on the UI thread: a Retry click
        // can land between the worker's dispatch and this line, and StopAgent
        // cannot cancel work that has already been posted.
        if (!_agentWanted || generation != _agentGeneration) return;
        // The status shows "connecting" before the slow verifier is built.
        PublishAgent(false, null, "Verbinde Agent …", false);
        _ = Task.Run(() =>
        {
            // Blocking and CPU-heavy; must not run on the render thread.
            var verifier = PasswordVerifier.Make(settings.Password);
            AppThread.Run(() =>
            {
                if (generation != _agentGeneration || !_agentWanted) return;
                if (verifier == null)
                {
                    PublishAgent(false, null, "Zugangspasswort konnte nicht gesichert werden.", false);
                    // The same generation is scheduled, so a stop or restart in the meantime
                    // cancels the retry.
                    ScheduleAgent(generation, settings);
                    return;
                }
                var session = new LiveSession(SessionKind.HostAgent, this)
                { ControlAllowed = settings.AllowControl, AccessPassword = settings.Password };
                _agent = session;
                session.OnDropped = () =>
                {
                    // Callbacks from an agent session that has been replaced or stopped neither
                    // report nor reconnect.
                    if (generation != _agentGeneration) return;
                    PublishAgent(false, null, "Keine Verbindung zum Server. Ohne Server gibt es keine Nummer.", false);
                    ScheduleAgent(generation, settings);
                };
                session.Connect(settings.ServerURL, settings.TlsFingerprint, "/ws?role=agent",
                                new WireMessage.AgentHello(settings.AgentToken, verifier, settings.DeviceName),
                                null,
                                id => PublishAgent(true, id, "Unbeaufsichtigter Zugang ist online.", false),
                                error =>
                                {
                                    if (generation != _agentGeneration) return;
                                    PublishAgent(false, null, error.Message, false);
                                    ScheduleAgent(generation, settings);
                                });
            });
        });
    }

    private void ScheduleAgent(int generation, AppSettings settings)
    {
        // ConnectAgent re-checks the generation and _agentWanted, so a stop during these 3 s
        // cancels the retry.
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            AppThread.Run(() => ConnectAgent(generation, settings));
        });
    }
}
