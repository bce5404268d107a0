/*
 * Binds a WPF front end to a SessionEngine and holds the observable state of the app. That state
 * covers the host session with its one-time code and password, any number of viewer links with
 * their own retry timers and file panels, the unattended agent and its handoff to the
 * login-desktop service, and the peer bookmarks saved through SettingsStore and PasswordVault.
 * Each property setter goes through Set and Raise, which fire PropertyChanged, the matching
 * display properties and the Changed event. The engine reports back through the Apply* and Note*
 * methods, keyed by viewer Guid; ids that no longer match a link are ignored. The constructor
 * loads settings and peers before it wires the engine.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CysaLix;

/// <summary>
/// Two notification channels: PropertyChanged carries the property name for bindings, while Changed
/// carries no name and fires once per Raise call, cascaded names included.
/// </summary>
public sealed class AppModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after every PropertyChanged, so one Code change fires it twice: once for CodeDisplay
    /// in the cascade and once for Code itself.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Loaded once in the constructor and then changed in place; every write to disk goes through
    /// SettingsStore.Save(Settings).
    /// </summary>
    public AppSettings Settings { get; private set; }

    /// <summary>
    /// Fixed at construction from Settings.ServerURL; EnableUnattended copies it back into Settings
    /// rather than reading Settings here.
    /// </summary>
    public string ServerUrl { get; }

    public AppMode Mode
    {
        get => _mode;
        private set => Set(ref _mode, value);
    }

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }

    public bool Busy
    {
        get => _busy;
        private set => Set(ref _busy, value);
    }

    public string Code
    {
        get => _code;
        set => Set(ref _code, value);
    }

    /// <summary>
    /// Recomputed through the Raise cascade whenever Code changes; the dotted placeholder is shown
    /// while no code has been assigned.
    /// </summary>
    public string CodeDisplay => string.IsNullOrEmpty(Code) ? "······" : IDFormat.Format(Code);

    public string SessionPassword
    {
        get => _sessionPassword;
        private set => Set(ref _sessionPassword, value);
    }

    // Fuer die grosse Anzeige als xxxx-xxxx; das Passwort selbst bleibt unveraendert
    public string SessionPasswordDisplay =>
        string.IsNullOrEmpty(SessionPassword) ? "····-····" : OneTimePassword.Display(SessionPassword);

    /// <summary>
    /// Stores the value already run through IDFormat.Format, and compares after formatting, so
    /// typing a value that formats the same raises nothing; CanConnect and LongCode are raised by
    /// hand because both derive from this field.
    /// </summary>
    public string JoinCode
    {
        get => _joinCode;
        set
        {
            var formatted = IDFormat.Format(value);
            if (formatted == _joinCode)
            {
                return;
            }
            _joinCode = formatted;
            Raise(nameof(JoinCode));
            Raise(nameof(CanConnect));
            Raise(nameof(LongCode));
        }
    }

    /// <summary>
    /// CanConnect is only re-raised when Set reports a real change.
    /// </summary>
    public string JoinPassword
    {
        get => _joinPassword;
        set
        {
            if (!Set(ref _joinPassword, value))
            {
                return;
            }
            Raise(nameof(CanConnect));
        }
    }

    public string JoinName
    {
        get => _joinName;
        set => Set(ref _joinName, value);
    }

    public bool JoinFavorite
    {
        get => _joinFavorite;
        set => Set(ref _joinFavorite, value);
    }

    public bool JoinRemember
    {
        get => _joinRemember;
        set => Set(ref _joinRemember, value);
    }

    /// <summary>
    /// Uses the same thresholds as StartViewer and OpenViewer: at least 6 characters of cleaned
    /// code and at least 8 characters of normalized password.
    /// </summary>
    public bool CanConnect =>
        IDFormat.Clean(JoinCode).Length >= 6 && OneTimePassword.Normalize(JoinPassword).Length >= 8;

    /// <summary>
    /// True once the cleaned code reaches 9 characters or more.
    /// </summary>
    public bool LongCode => IDFormat.Clean(JoinCode).Length >= 9;

    public bool SessionControl
    {
        get => _sessionControl;
        set => Set(ref _sessionControl, value);
    }

    public string Password
    {
        get => _password;
        set => Set(ref _password, value);
    }

    public string DeviceName
    {
        get => _deviceName;
        set => Set(ref _deviceName, value);
    }

    public bool AllowControl
    {
        get => _allowControl;
        set => Set(ref _allowControl, value);
    }

    public string AgentMessage
    {
        get => _agentMessage;
        set => Set(ref _agentMessage, value);
    }

    public bool AgentOnline
    {
        get => _agentOnline;
        set => Set(ref _agentOnline, value);
    }

    public bool AgentLive
    {
        get => _agentLive;
        set => Set(ref _agentLive, value);
    }

    /// <summary>
    /// DeviceIdDisplay and HasDevice are raised on every assignment, even when Set finds the value
    /// unchanged.
    /// </summary>
    public string? DeviceID
    {
        get => _deviceId;
        set
        {
            Set(ref _deviceId, value);
            Raise(nameof(DeviceIdDisplay));
            Raise(nameof(HasDevice));
        }
    }

    public string DeviceIdDisplay => DeviceID is null ? "" : IDFormat.Format(DeviceID);

    // Eigene Geräte-ID existiert nur, solange der Agent wirklich registriert ist.
    // Ohne Unbeaufsichtigt bleibt die Kachel leer und die Code-Sitzung führt.
    public bool HasDevice => AgentOnline && !string.IsNullOrEmpty(DeviceID);

    /// <summary>
    /// Reads Settings directly, so code that flips Settings.UnattendedEnabled raises this name
    /// itself, as EnableUnattended and DisableUnattended do.
    /// </summary>
    public bool UnattendedOn => Settings.UnattendedEnabled;

    /// <summary>
    /// Three states: "Online" whenever the agent is online, otherwise "Verbindet" while unattended
    /// mode is enabled and "Aus" when it is not; Raise recomputes it after AgentOnline or Settings
    /// changes.
    /// </summary>
    public string AgentBadge => !AgentOnline ? (UnattendedOn ? "Verbindet" : "Aus") : "Online";

    public bool FilePanel
    {
        get => _filePanel;
        set => Set(ref _filePanel, value);
    }

    public string FileNote
    {
        get => _fileNote;
        set => Set(ref _fileNote, value);
    }

    public string LocalPath
    {
        get => _localPath;
        // LocalDisplay is derived from this path and so is raised here by hand.
        set { Set(ref _localPath, value); Raise(nameof(LocalDisplay)); }
    }

    public string LocalDisplay => string.IsNullOrEmpty(LocalPath) ? "…" : FileBrowser.DisplayPath(LocalPath);

    public string? LocalSelection
    {
        get => _localSelection;
        set => Set(ref _localSelection, value);
    }

    public string RemotePath
    {
        get => _remotePath;
        // RemoteDisplay is derived from this path and so is raised here by hand.
        set { Set(ref _remotePath, value); Raise(nameof(RemoteDisplay)); }
    }

    public string RemoteDisplay => string.IsNullOrEmpty(RemotePath) ? "…" : FileBrowser.DisplayPath(RemotePath);

    public string? RemoteSelection
    {
        get => _remoteSelection;
        set => Set(ref _remoteSelection, value);
    }

    public string ClipPreview
    {
        get => _clipPreview;
        set => Set(ref _clipPreview, value);
    }

    public string Fingerprint
    {
        get => _fingerprint;
        set => Set(ref _fingerprint, value);
    }

    public SessionNotice? Notice
    {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    public bool ShowConnect
    {
        get => _showConnect;
        set => Set(ref _showConnect, value);
    }

    /// <summary>
    /// One link per cleaned remote code (OpenViewer reuses an existing link for the same code); the
    /// constructor hooks CollectionChanged so HasViewers follows every add and remove.
    /// </summary>
    public ObservableCollection<ViewerLink> Viewers { get; } = [];

    /// <summary>
    /// Every assignment re-resolves FocusedLink from Viewers, so the id must already be in the
    /// collection; an unknown id or null leaves FocusedLink null.
    /// </summary>
    public Guid? FocusedViewer
    {
        get => _focusedViewer;
        set
        {
            Set(ref _focusedViewer, value);
            FocusedLink = Viewers.FirstOrDefault(link => link.Id == value);
        }
    }

    public ViewerLink? FocusedLink
    {
        get => _focusedLink;
        private set => Set(ref _focusedLink, value);
    }

    public bool HasViewers => Viewers.Count > 0;

    /// <summary>
    /// Starts true, as do AccessReady and AccessActive, so the guards in StartHost, StartViewer and
    /// EnableUnattended pass until ApplySession or ApplyAccess set other values.
    /// </summary>
    public bool SignedIn
    {
        get => _signedIn;
        private set => Set(ref _signedIn, value);
    }

    public bool AccessReady
    {
        get => _accessReady;
        private set => Set(ref _accessReady, value);
    }

    public bool AccessActive
    {
        get => _accessActive;
        private set => Set(ref _accessActive, value);
    }

    /// <summary>
    /// Caps how many viewer links OpenViewer will create; 6 until ApplyAccess sets the account
    /// value.
    /// </summary>
    public int SessionLimit
    {
        get => _sessionLimit;
        private set => Set(ref _sessionLimit, value);
    }

    public string AccountEmail
    {
        get => _accountEmail;
        set => Set(ref _accountEmail, value);
    }

    public string AccountName
    {
        get => _accountName;
        private set => Set(ref _accountName, value);
    }

    public string AccountPassword
    {
        get => _accountPassword;
        set => Set(ref _accountPassword, value);
    }

    public bool AccountBusy
    {
        get => _accountBusy;
        private set => Set(ref _accountBusy, value);
    }

    public string AccountError
    {
        get => _accountError;
        set => Set(ref _accountError, value);
    }

    public string AccessTitle
    {
        get => _accessTitle;
        private set => Set(ref _accessTitle, value);
    }

    public string AccessDetail
    {
        get => _accessDetail;
        private set => Set(ref _accessDetail, value);
    }

    /// <summary>
    /// Computed only; SignInAsync raises it by hand after AccountBusy changes.
    /// </summary>
    public bool CanSignIn => !AccountBusy && AccountEmail.Trim().Length > 0 && AccountPassword.Length > 0;

    /// <summary>
    /// StorePeers keeps non-favorite bookmarks only if they are among this many most recently used
    /// entries, and Recents shows this many.
    /// </summary>
    public const int HistoryLimit = 30;

    /// <summary>
    /// Master list of bookmarks, kept sorted by LastUsed descending; Favorites and Recents are
    /// rebuilt from it by StorePeers.
    /// </summary>
    public ObservableCollection<PeerBookmark> Peers { get; } = [];

    public ObservableCollection<PeerBookmark> Favorites { get; } = [];

    public ObservableCollection<PeerBookmark> Recents { get; } = [];

    public ObservableCollection<TransferItem> Transfers { get; } = [];

    public ObservableCollection<FileEntry> LocalEntries { get; } = [];

    public ObservableCollection<FileEntry> RemoteEntries { get; } = [];

    /// <summary>
    /// Receives a back reference to this model in the constructor so its callbacks can reach the
    /// Apply* and Note* methods.
    /// </summary>
    private readonly SessionEngine _engine = new();

    /// <summary>
    /// Filled by ApplySession from the account session.
    /// </summary>
    private string _accountToken = "";

    private AppMode _mode = AppMode.Home;

    private string _status = "Bereit";

    private string _state = "idle";

    private bool _busy;

    private string _code = "";

    private string _sessionPassword = "";

    private string _joinCode = "";

    private string _joinPassword = "";

    private string _joinName = "";

    private bool _joinFavorite;

    private bool _joinRemember;

    private bool _sessionControl;

    private string _password = "";

    private string _deviceName = "";

    private bool _allowControl = true;

    private bool _agentOnline;

    private bool _agentLive;

    private string _agentMessage = "Agent ist aus.";

    private string? _deviceId;

    private bool _filePanel;

    private string _fileNote = "";

    private string _localPath = "";

    private string? _localSelection;

    private string _remotePath = "";

    private string? _remoteSelection;

    private string _clipPreview = "";

    private string _fingerprint = "";

    private SessionNotice? _notice;

    /// <summary>
    /// Retry timer of the host session only; while it is non-null a retry is pending, and NoteFault
    /// schedules no further one.
    /// </summary>
    private DispatcherTimer? _retryTimer;

    /// <summary>
    /// Created once by WatchService and then polled every 2 seconds.
    /// </summary>
    private DispatcherTimer? _serviceTimer;

    /// <summary>
    /// Set when the polling tick first sees the login-desktop service running, so the handoff runs
    /// once; EnableUnattended, DisableUnattended and HaltUnattendedRuntime reset it.
    /// </summary>
    private bool _handedToService;

    /// <summary>
    /// Number of automatic host restarts so far (at most 3); Stop and ClearReconnect reset it to
    /// zero.
    /// </summary>
    private int _retryCount;

    private bool _showConnect;

    private Guid? _focusedViewer;

    private ViewerLink? _focusedLink;

    private bool _signedIn = true;

    private bool _accessReady = true;

    private bool _accessActive = true;

    private int _sessionLimit = 6;

    private string _accountEmail = "";

    private string _accountName = "";

    private string _accountPassword = "";

    private bool _accountBusy;

    private string _accountError = "";

    private string _accessTitle = "";

    private string _accessDetail = "";

    /// <summary>
    /// Set by SignInAsync when unattended mode is enabled; ApplyAccess consumes it to restart the
    /// agent once the account access is confirmed active.
    /// </summary>
    private bool _agentResumePending;

    /// <summary>
    /// Backing fields are filled directly instead of through the properties, so no change events
    /// fire while the model is built. Settings are loaded before anything reads them, and the
    /// device id is kept only while unattended mode is enabled. The agent starts only if unattended
    /// mode is on and a stored password of at least 8 characters exists.
    /// </summary>
    public AppModel()
    {
        Settings = SettingsStore.Load();
        ServerUrl = Settings.ServerURL;
        _fingerprint = Settings.TlsFingerprint;
        _password = Settings.Password;
        _deviceName = Settings.DeviceName;
        _allowControl = Settings.AllowControl;
        _deviceId = Settings.UnattendedEnabled ? Settings.DeviceID : null;
        _agentOnline = false;
        _agentMessage = "Agent ist aus.";
        foreach (var peer in SettingsStore.LoadPeers())
            Peers.Add(peer);
        // Running StorePeers on startup prunes stale history, writes the list back and builds
        // Favorites and Recents from the loaded peers.
        StorePeers();
        // Assigned before BeginUnattendedRuntime so the agent already has a model to report to.
        _engine.Model = this;
        Viewers.CollectionChanged += (_, _) => Raise(nameof(HasViewers));
        if (Settings.UnattendedEnabled && Settings.Password.Length >= 8)
        {
            _agentMessage = "Agent verbindet sich …";
            BeginUnattendedRuntime();
        }
    }

    /// <summary>
    /// Linear lookup by id that returns null for closed links; each engine callback below goes
    /// through it, so late events for removed links are dropped.
    /// </summary>
    public ViewerLink? Viewer(Guid id)
    {
        return Viewers.FirstOrDefault(link => link.Id == id);
    }

    /// <summary>
    /// Every call makes a fresh one-time password, so each automatic retry from NoteFault also gets
    /// a new password. Busy is cleared by either callback. On error the password is blanked and the
    /// message is handed to NoteFault, which may schedule another attempt.
    /// </summary>
    public void StartHost()
    {
        if (!SignedIn || !AccessActive)
            return;
        Busy = true;
        Mode = AppMode.Host;
        // Host mode and a focused viewer exclude each other, so viewer focus is cleared here.
        FocusedViewer = null;
        Code = "";
        SessionControl = true;
        SessionPassword = OneTimePassword.Make();
        Transfers.Clear();
        ClipPreview = "";
        Status = "Verbinde mit dem Relay …";
        State = "connecting";
        _engine.StartHost(ServerUrl, Fingerprint, SessionControl, SessionPassword, _ => Busy = false, error =>
        {
            Busy = false;
            SessionPassword = "";
            NoteFault(error.Message);
        });
    }

    /// <summary>
    /// The join form is cleared only when the code and password pass the checks. OpenViewer can
    /// still refuse after that, for example at the session limit, and then the form is already
    /// empty.
    /// </summary>
    public void StartViewer()
    {
        if (!SignedIn || !AccessActive)
            return;
        var pass = OneTimePassword.Normalize(JoinPassword);
        var code = IDFormat.Clean(JoinCode);
        if (code.Length < 6 || pass.Length < 8)
            return;
        OpenViewer(code, pass, JoinName, JoinRemember, JoinFavorite);
        JoinPassword = "";
        JoinName = "";
        JoinFavorite = false;
        JoinRemember = false;
        JoinCode = "";
        ShowConnect = false;
    }

    /// <summary>
    /// Deduplicates by cleaned code. An existing link takes the new password, label, server and pin
    /// and is focused, and it reconnects only if it is not already live, waiting or connecting. A
    /// new link is created only while access is active and below SessionLimit; with the default
    /// limit of 6 and six open links, a seventh code only sets a status. A blank label shows the
    /// formatted code on the link, but RememberPeer receives the trimmed, possibly empty name.
    /// </summary>
    public void OpenViewer(string code, string password, string label, bool rememberPassword, bool favorite)
    {
        var clean = IDFormat.Clean(code);
        var pass = OneTimePassword.Normalize(password);
        if (clean.Length < 6 || pass.Length < 8)
            return;
        var trimmed = label.Trim();
        var shown = trimmed.Length == 0 ? IDFormat.Format(clean) : trimmed;
        var existing = Viewers.FirstOrDefault(link => IDFormat.Clean(link.Code) == clean);
        if (existing is not null)
        {
            existing.Secret = pass;
            existing.Label = shown;
            existing.ServerUrl = ServerUrl;
            existing.Pin = Fingerprint;
            FocusedViewer = existing.Id;
            RememberPeer(trimmed, clean, pass, favorite, rememberPassword);
            if (existing.State is "live" or "waiting" or "connecting")
                return;
            // Resets the link's retry counter and timer so a manual reconnect starts from attempt
            // one.
            existing.ClearReconnect();
            existing.State = "connecting";
            existing.Status = "Verbinde …";
            Connect(existing);
            return;
        }
        // The access and limit checks apply only to new links; reconnecting an existing link skips
        // both.
        if (!AccessActive)
        {
            Status = "Der Zugang ist abgelaufen.";
            return;
        }
        if (Viewers.Count >= SessionLimit)
        {
            Status = SessionLimit == 1 ? "Höchstens 1 Sitzung gleichzeitig." : $"Höchstens {SessionLimit} Sitzungen gleichzeitig.";
            return;
        }
        var link = new ViewerLink
        {
            Code = clean,
            Secret = pass,
            ServerUrl = ServerUrl,
            Pin = Fingerprint,
            Label = shown
        };
        Viewers.Add(link);
        FocusedViewer = link.Id;
        RememberPeer(trimmed, clean, pass, favorite, rememberPassword);
        Connect(link);
    }

    // Ohne gemerktes Passwort wird die Kennung ins Anmeldefeld gelegt
    public void ConnectBookmark(PeerBookmark peer)
    {
        // The saved password is used only when the bookmark has RememberPassword set and the vault
        // returns at least 8 characters; anything shorter falls through to filling the join form.
        var stored = peer.RememberPassword ? PasswordVault.Load(peer.Id) ?? "" : "";
        if (stored.Length >= 8)
        {
            OpenViewer(peer.Code, stored, peer.Name, true, peer.Favorite);
            return;
        }
        JoinCode = IDFormat.Format(peer.Code);
        JoinName = peer.Name;
        JoinFavorite = peer.Favorite;
        JoinRemember = peer.RememberPassword;
        JoinPassword = "";
        Status = "Passwort für " + peer.Title + " eingeben.";
        // ShowConnect is set only when a viewer is focused or host mode is active.
        if (FocusedViewer is not null || Mode == AppMode.Host)
            ShowConnect = true;
    }

    /// <summary>
    /// Records the duration before the link is removed, because RecordDuration needs ConnectedAt.
    /// The pending retry timer is stopped so no Connect fires for the closed link. Focus moves to
    /// the last remaining link, or to null.
    /// </summary>
    public void CloseViewer(Guid id)
    {
        var link = Viewer(id);
        if (link is null)
            return;
        RecordDuration(link);
        link.RetryTimer?.Stop();
        _engine.StopViewer(id);
        Viewers.Remove(link);
        if (FocusedViewer == id)
            FocusedViewer = Viewers.LastOrDefault()?.Id;
    }

    /// <summary>
    /// StorePeers rebuilds Favorites; an unfavorited bookmark outside the 30 most recent is also
    /// pruned there.
    /// </summary>
    public void ToggleFavorite(PeerBookmark peer)
    {
        peer.Favorite = !peer.Favorite;
        StorePeers();
    }

    /// <summary>
    /// The vault entry is removed by id before the bookmark itself, so no stored password outlives
    /// the entry.
    /// </summary>
    public void ForgetPeer(PeerBookmark peer)
    {
        PasswordVault.Remove(peer.Id);
        var old = Peers.FirstOrDefault(item => item.Id == peer.Id);
        if (old is not null)
            Peers.Remove(old);
        StorePeers();
    }

    // Aendert den gespeicherten Eintrag selbst
    public string? UpdatePeer(PeerBookmark peer, string name, string code, string password,
        bool rememberPassword)
    {
        var match = Peers.FirstOrDefault(item => item.Id == peer.Id);
        if (match is null)
            return "Eintrag nicht gefunden.";
        var cleanCode = IDFormat.Clean(code);
        if (cleanCode.Length < 6)
            return "Die Kennung ist zu kurz.";
        if (Peers.Any(item => item.Id != match.Id && IDFormat.Clean(item.Code) == cleanCode))
            return "Diese Kennung ist schon gespeichert.";
        var trimmedPass = OneTimePassword.Normalize(password);
        if (rememberPassword)
        {
            if (trimmedPass.Length == 0)
            {
                if (string.IsNullOrEmpty(PasswordVault.Load(match.Id)))
                    return "Kennwort eingeben oder Speichern abschalten.";
            }
            else
            {
                if (trimmedPass.Length < 8)
                    return "Das Kennwort ist zu kurz.";
                if (!PasswordVault.Store(match.Id, trimmedPass))
                    return "Passwort konnte nicht gespeichert werden.";
            }
        }
        else
        {
            PasswordVault.Remove(match.Id);
        }
        match.Name = name.Trim();
        match.Code = cleanCode;
        match.RememberPassword = rememberPassword;
        StorePeers();
        Status = "Favorit gespeichert.";
        return null;
    }

    /// <summary>
    /// Host retry state is reset first, and Mode becomes Home before any pending tick could run, so
    /// a queued retry cannot restart the host after a stop.
    /// </summary>
    public void Stop()
    {
        _retryTimer?.Stop();
        _retryTimer = null;
        _retryCount = 0;
        Notice = null;
        _engine.StopAdhoc();
        Mode = AppMode.Home;
        Code = "";
        SessionPassword = "";
        SessionControl = false;
        Transfers.Clear();
        ClipPreview = "";
        CloseFiles();
        State = "idle";
        Status = "Bereit";
    }

    // Am laufenden Strom beider Seiten
    public void ToggleSessionControl(bool allowed)
    {
        SessionControl = allowed;
        _engine.SetControlAllowed(allowed);
    }

    /// <summary>
    /// Once a final notice (Retrying false) is shown, further faults are ignored until Stop or
    /// ClearReconnect. Permanent messages, or any fault outside host mode, end at once. Otherwise
    /// up to 3 restarts run 1.2 seconds apart: faults one to three raise _retryCount to 1, 2 and 3,
    /// and the fourth fault finds 3 and shows the final notice.
    /// </summary>
    public void NoteFault(string message)
    {
        if (Notice is { Retrying: false })
            return;
        if (IsPermanent(message) || Mode != AppMode.Host)
        {
            _retryTimer?.Stop();
            _retryTimer = null;
            Notice = new SessionNotice { Message = message, Attempt = _retryCount };
            State = "error";
            Status = message;
            return;
        }
        if (_retryTimer is not null)
            return;
        if (_retryCount >= 3)
        {
            Notice = new SessionNotice { Message = message + " Nach 3 Versuchen keine Verbindung.", Attempt = 3 };
            State = "error";
            Status = message;
            return;
        }
        _retryCount++;
        Notice = new SessionNotice { Retrying = true, Attempt = _retryCount, Message = message };
        State = "error";
        Status = $"Neuverbindung, Versuch {_retryCount} von 3 …";
        // The tick re-checks Mode because Stop may have switched to Home meanwhile; StartHost then
        // issues a new password.
        _retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _retryTimer.Tick += (_, _) =>
        {
            _retryTimer?.Stop();
            _retryTimer = null;
            if (Mode == AppMode.Host)
                StartHost();
        };
        _retryTimer.Start();
    }

    /// <summary>
    /// Host-side reset of the retry counter, the timer and the notice; each viewer link has its own
    /// ClearReconnect.
    /// </summary>
    public void ClearReconnect()
    {
        _retryTimer?.Stop();
        _retryTimer = null;
        _retryCount = 0;
        Notice = null;
    }

    /// <summary>
    /// A "live" report clears the link's retry state and stamps ConnectedAt only the first time.
    /// Reports that match the current state and message return early, so no bindings are raised for
    /// them.
    /// </summary>
    public void ApplyViewerStatus(Guid id, string state, string message)
    {
        var link = Viewer(id);
        if (link is null)
            return;
        if (state == "live")
            link.ClearReconnect();
        if (state == "live" && link.ConnectedAt is null)
            link.ConnectedAt = DateTime.UtcNow;
        if (link.State == state && link.Status == message)
            return;
        link.State = state;
        link.Status = message;
    }

    /// <summary>
    /// Every frame counts as proof of a live connection, so retry state is cleared here too. The
    /// frame is always replaced, while state and status are written only when the direct or relayed
    /// text changes, not on each frame.
    /// </summary>
    public void ApplyViewerFrame(Guid id, BitmapSource image, bool p2p)
    {
        var link = Viewer(id);
        if (link is null)
            return;
        link.ClearReconnect();
        link.ConnectedAt ??= DateTime.UtcNow;
        link.Frame = image;
        var text = p2p ? "Live · direkt verbunden (P2P)" : "Live · Ende-zu-Ende gesichert";
        if (link.Status == text)
            return;
        link.State = "live";
        link.Status = text;
    }

    /// <summary>
    /// The transfer list update is handed to SessionEngine.Replace. A finished incoming item
    /// refreshes the local pane, and any other finished item refreshes the remote pane, but only
    /// while the link's file panel is open.
    /// </summary>
    public void ApplyViewerTransfer(Guid id, TransferItem item)
    {
        var link = Viewer(id);
        if (link is null)
            return;
        SessionEngine.Replace(link.Transfers, item);
        // Eine heruntergeladene Datei muss im lokalen Teil auch auftauchen, sonst kann
        // sie nicht weiter hochgeladen werden.
        if (item.State == "done" && link.FilePanel)
        {
            if (item.Direction == "in")
                ReloadLocal(link);
            else
                ReloadRemote(link);
        }
    }

    /// <summary>
    /// A link counts as "previous" once it has connected or retried; then it gets up to 8 retries 2
    /// seconds apart instead of 3 retries 1.2 seconds apart. A permanent message ends at once
    /// unless the link was previous and the message also reads as a handoff drop. For example "Host
    /// ist offline" after a live session is retried, while the same text before any connection is
    /// final. With limit 8, the ninth fault finds RetryCount 8 and shows the final notice.
    /// </summary>
    public void NoteViewerFault(Guid id, string message)
    {
        var link = Viewer(id);
        if (link is null || link.Notice is { Retrying: false })
            return;
        var previous = link.ConnectedAt is not null || link.RetryCount > 0;
        var limit = previous ? 8 : 3;
        if (IsPermanent(message) && (!previous || !IsHandoffDrop(message)))
        {
            link.RetryTimer?.Stop();
            link.RetryTimer = null;
            link.Notice = new SessionNotice { Message = message, Attempt = link.RetryCount, Limit = limit };
            link.State = "error";
            link.Status = message;
            return;
        }
        if (link.RetryTimer is not null)
            return;
        if (link.RetryCount >= limit)
        {
            link.Notice = new SessionNotice
            {
                Message = $"{message} Nach {limit} Versuchen keine Verbindung.",
                Attempt = limit,
                Limit = limit
            };
            link.State = "error";
            link.Status = message;
            return;
        }
        link.RetryCount++;
        link.Notice = new SessionNotice
        {
            Retrying = true,
            Attempt = link.RetryCount,
            Limit = limit,
            Message = message
        };
        link.State = "error";
        link.Status = $"Neuverbindung, Versuch {link.RetryCount} von {limit} …";
        var timer = new DispatcherTimer { Interval = previous ? TimeSpan.FromSeconds(2) : TimeSpan.FromMilliseconds(1200) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The link is looked up again because it may have been closed while the timer ran.
            var current = Viewer(id);
            if (current is null)
                return;
            current.RetryTimer = null;
            current.State = "connecting";
            current.Status = "Verbinde …";
            Connect(current);
        };
        link.RetryTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// Empty values are ignored so the clipboard is not overwritten with nothing.
    /// </summary>
    public void Copy(string value, string label)
    {
        if (value.Length == 0)
            return;
        Clipboard.SetText(value);
        Status = label + " kopiert.";
    }

    /// <summary>
    /// Needs a trimmed password of at least 8 characters. User settings are saved first, then
    /// machine settings, and IO or access-denied failures on the machine copy are ignored so
    /// enabling still goes ahead. DeviceID is cleared so the tile stays empty until the agent or
    /// service reports an id.
    /// </summary>
    public void EnableUnattended()
    {
        if (!SignedIn || !AccessActive)
            return;
        if (Password.Trim().Length < 8)
        {
            Status = "Das Zugangspasswort braucht mindestens 8 Zeichen.";
            return;
        }
        Busy = true;
        Settings.ServerURL = ServerUrl;
        Settings.Password = Password.Trim();
        // A blank device name falls back to the default name that AppSettings.Fresh produces.
        Settings.DeviceName = string.IsNullOrWhiteSpace(DeviceName)
            ? AppSettings.Fresh().DeviceName
            : DeviceName.Trim();
        DeviceName = Settings.DeviceName;
        Settings.AllowControl = AllowControl;
        Settings.UnattendedEnabled = true;
        Settings.TlsFingerprint = Fingerprint;
        SettingsStore.Save(Settings);
        try
        {
            SettingsStore.SaveMachine(Settings);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        DeviceID = null;
        AgentOnline = false;
        AgentLive = false;
        _handedToService = false;
        AgentMessage = "Dienst wird eingerichtet, auch für den Anmeldebildschirm …";
        BeginUnattendedRuntime();
        Busy = false;
        Raise(nameof(UnattendedOn));
        Raise(nameof(AgentBadge));
    }

    /// <summary>
    /// If the login-desktop service already runs, its device id is taken from the machine settings
    /// and mirrored into the user settings. Otherwise the agent runs in this process and installing
    /// the service is attempted. Polling starts in both cases, so a service that comes up later
    /// still takes over.
    /// </summary>
    private void BeginUnattendedRuntime()
    {
        if (LoginDesktopService.IsRunning())
        {
            AgentMessage = "Dienst ist aktiv, auch am Anmeldebildschirm.";
            // Der Dienst schreibt seine Geraete-ID in die Dienst-Einstellungen,
            // nicht in diese Benutzereinstellungen.
            var machine = SettingsStore.LoadMachine();
            if (!string.IsNullOrWhiteSpace(machine.DeviceID))
            {
                DeviceID = machine.DeviceID;
                Settings.DeviceID = machine.DeviceID;
                SettingsStore.Save(Settings);
            }
            AgentOnline = true;
        }
        else
        {
            _engine.StartAgent(Settings);
            LoginDesktopService.TryInstallInteractive();
        }
        WatchService();
    }

    /// <summary>
    /// Only runtime state is reset here; Settings.UnattendedEnabled stays as it is, so
    /// ResumeAgentIfNeeded can start the agent again once access returns.
    /// </summary>
    private void HaltUnattendedRuntime()
    {
        _engine.StopAgent();
        _handedToService = false;
        AgentOnline = false;
        AgentLive = false;
        DeviceID = null;
        AgentMessage = "Agent ist aus.";
        // Der Dienst ist nicht an diesen Benutzer gebunden. Er muss mit dem
        // Zugang zugleich beendet werden, sonst bliebe eine erreichbare
        // Geraet-ID ohne gueltigen Zugang sichtbar.
        if (LoginDesktopService.IsRunning() && !LoginDesktopService.TryStop())
            LoginDesktopService.TryStopElevated();
    }

    public void SignIn()
    {
    }

    public void SignOut()
    {
    }

    public void RefreshAccess()
    {
    }

    public void RefreshAccountFavorites(bool uploadLocalIfEmpty)
    {
        // Zentrale Favoriten sind fuer diese eigenstaendige Version abgeschaltet.
    }

    /// <summary>
    /// The await may resume off the UI thread, so every property change goes through OnUi.
    /// _agentResumePending is set before ApplyAccess so that an active access restarts the agent.
    /// </summary>
    private async Task SignInAsync(string email, string password)
    {
        try
        {
            var (session, access) = await AccountClient.Login(email, password);
            OnUi(() =>
            {
                AccountBusy = false;
                AccountPassword = "";
                ApplySession(session);
                _agentResumePending = Settings.UnattendedEnabled;
                ApplyAccess(access);
                RefreshAccountFavorites(true);
                Raise(nameof(CanSignIn));
            });
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                AccountBusy = false;
                AccountError = ex.Message;
                Raise(nameof(CanSignIn));
            });
        }
    }

    /// <summary>
    /// Only the exact message "Anmeldung nötig." goes to SignOut. Any other failure marks access as
    /// ready but keeps the last AccessActive value, and it explains the error in the title and
    /// detail only when access is inactive.
    /// </summary>
    private async Task RefreshAccessAsync(string token)
    {
        try
        {
            var access = await AccountClient.Access(token);
            OnUi(() => ApplyAccess(access));
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                if (ex.Message == "Anmeldung nötig.")
                {
                    SignOut();
                    AccountError = ex.Message;
                    return;
                }
                AccessReady = true;
                if (!AccessActive)
                {
                    AccessTitle = "Konto nicht erreichbar";
                    AccessDetail = ex.Message;
                }
            });
        }
    }

    /// <summary>
    /// An empty server list is filled from the local favorites, if asked to and if any exist, and
    /// the list the server returns is applied.
    /// </summary>
    private async Task RefreshFavoritesAsync(string token, bool uploadLocalIfEmpty, List<RemoteFavorite> local)
    {
        try
        {
            List<RemoteFavorite> items = await AccountClient.Favorites(token);
            if (items.Count == 0 && uploadLocalIfEmpty && local.Count > 0)
                items = await AccountClient.SaveFavorites(local, token);
            OnUi(() => ApplyRemoteFavorites(items));
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                if (ex.Message == "Anmeldung nötig.")
                {
                    SignOut();
                    AccountError = ex.Message;
                    return;
                }
                Status = ex.Message;
            });
        }
    }

    /// <summary>
    /// Persists the session through AccountStore and caches the token for later account calls.
    /// </summary>
    private void ApplySession(AccountSession session)
    {
        AccountStore.Save(session);
        _accountToken = session.Token;
        AccountEmail = session.Email;
        AccountName = session.Name;
        SignedIn = true;
    }

    /// <summary>
    /// wasActive is read before it is overwritten. An active access restarts the agent when a
    /// resume is pending from sign-in or when access has just turned active again; active to active
    /// with nothing pending leaves the agent alone. An inactive access drops any pending resume and
    /// halts the unattended runtime.
    /// </summary>
    private void ApplyAccess(AccountAccess access)
    {
        var wasActive = AccessActive;
        AccessReady = true;
        AccessActive = access.Active;
        SessionLimit = access.Sessions;
        AccessTitle = access.Title;
        AccessDetail = access.Detail;
        if (access.Active)
        {
            if (_agentResumePending || !wasActive)
            {
                _agentResumePending = false;
                ResumeAgentIfNeeded();
            }
            return;
        }
        _agentResumePending = false;
        HaltUnattendedRuntime();
    }

    private void ResumeAgentIfNeeded()
    {
        // Same precondition as the constructor: unattended mode enabled and a stored password of
        // at least 8 characters.
        if (!Settings.UnattendedEnabled || Settings.Password.Length < 8)
            return;
        AgentMessage = "Agent verbindet sich …";
        BeginUnattendedRuntime();
    }

    private void PushFavoritesToAccount()
    {
    }

    private async Task PushFavoritesAsync(List<RemoteFavorite> items, string token)
    {
        try
        {
            await AccountClient.SaveFavorites(items, token);
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                if (ex.Message == "Anmeldung nötig.")
                {
                    SignOut();
                    AccountError = ex.Message;
                    return;
                }
                Status = ex.Message;
            });
        }
    }

    /// <summary>
    /// A blank title falls back to the formatted code, and other titles are cut to 80 characters;
    /// the code is sent in cleaned form.
    /// </summary>
    private static RemoteFavorite RemoteFavoriteOf(PeerBookmark peer)
    {
        var name = peer.Title.Trim();
        var shown = name.Length == 0 ? IDFormat.Format(peer.Code) : name[..Math.Min(name.Length, 80)];
        return new RemoteFavorite(peer.Id, shown, IDFormat.Clean(peer.Code));
    }

    /// <summary>
    /// The remote list decides which bookmarks are favorites. Each remote item becomes a favorite
    /// under the remote Id, and a local bookmark with the same cleaned code gives it LastUsed,
    /// Duration and its vault password, which moves to the remote Id. Local favorites missing from
    /// the remote list become plain history. The merged list is sorted by LastUsed and then pruned
    /// and saved by StorePeers.
    /// </summary>
    private void ApplyRemoteFavorites(List<RemoteFavorite> remote)
    {
        var others = Peers.Where(peer => !peer.Favorite).ToList();
        var favorites = new List<PeerBookmark>();
        foreach (var item in remote)
        {
            var code = IDFormat.Clean(item.Code);
            var remember = PasswordVault.Load(item.Id) is not null;
            var local = Peers.FirstOrDefault(peer => IDFormat.Clean(peer.Code) == code);
            // Ein lokal gemerktes Passwort wandert auf die Kennung des Favoriten.
            if (local is not null && !remember)
            {
                var existing = PasswordVault.Load(local.Id);
                if (!string.IsNullOrEmpty(existing) && PasswordVault.Store(item.Id, existing))
                {
                    // When the ids are equal, the password was just stored under that same id, so
                    // removing it would delete it.
                    if (local.Id != item.Id)
                        PasswordVault.Remove(local.Id);
                    remember = true;
                }
            }
            if (local is not null)
                others.RemoveAll(peer => peer.Id == local.Id);
            favorites.Add(new PeerBookmark
            {
                Id = item.Id,
                Name = item.Name,
                Code = code,
                Favorite = true,
                RememberPassword = remember,
                LastUsed = local?.LastUsed ?? DateTime.UnixEpoch,
                Duration = local?.Duration
            });
        }
        foreach (var local in Peers.Where(peer => peer.Favorite).ToList())
            if (!favorites.Any(peer => IDFormat.Clean(peer.Code) == IDFormat.Clean(local.Code)))
            {
                local.Favorite = false;
                if (others.All(peer => peer.Id != local.Id))
                    others.Add(local);
            }
        var ordered = favorites.Concat(others).OrderByDescending(peer => peer.LastUsed).ToList();
        Peers.Clear();
        foreach (var peer in ordered)
            Peers.Add(peer);
        StorePeers();
    }

    /// <summary>
    /// Runs inline when there is no application dispatcher or when the caller is already on the UI
    /// thread; otherwise it blocks on a synchronous Invoke.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action);
    }

    /// <summary>
    /// Only one timer is ever created. On the first tick that finds unattended mode enabled and the
    /// service running, the in-process agent is stopped and the service's device id is adopted.
    /// After that, ticks return early until _handedToService is reset.
    /// </summary>
    private void WatchService()
    {
        if (_serviceTimer is not null)
            return;
        _serviceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _serviceTimer.Tick += (_, _) =>
        {
            if (!Settings.UnattendedEnabled || _handedToService || !LoginDesktopService.IsRunning())
                return;
            // Der Dienst hat die Anmeldebildschirm-Sitzung übernommen. Der eigene
            // Einzelprozess am Konto muss ruhen, sonst wären zwei Agenten angemeldet.
            _handedToService = true;
            _engine.StopAgent();
            var machine = SettingsStore.LoadMachine();
            if (!string.IsNullOrWhiteSpace(machine.DeviceID))
            {
                DeviceID = machine.DeviceID;
                Settings.DeviceID = machine.DeviceID;
                SettingsStore.Save(Settings);
            }
            AgentOnline = true;
            AgentLive = false;
            AgentMessage = "Dienst ist aktiv, auch am Anmeldebildschirm.";
        };
        _serviceTimer.Start();
    }

    /// <summary>
    /// Stops the in-process agent, turns the flag off in both settings stores (machine-store
    /// failures are ignored), removes the service and clears every agent state shown.
    /// </summary>
    public void DisableUnattended()
    {
        Busy = true;
        _handedToService = false;
        _engine.StopAgent();
        Settings.UnattendedEnabled = false;
        SettingsStore.Save(Settings);
        try
        {
            var machine = SettingsStore.LoadMachine();
            machine.UnattendedEnabled = false;
            SettingsStore.SaveMachine(machine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        LoginDesktopService.TryRemoveInteractive();
        AgentOnline = false;
        AgentLive = false;
        AgentMessage = "Agent ist aus.";
        DeviceID = null;
        Busy = false;
        Raise(nameof(UnattendedOn));
        Raise(nameof(AgentBadge));
    }

    /// <summary>
    /// Settings change only after Autostart.Set succeeds, so a failure leaves the stored flag
    /// unchanged; raising Settings also recomputes AgentBadge.
    /// </summary>
    public void ToggleAutostart(bool enabled)
    {
        try
        {
            Autostart.Set(enabled);
            Settings.Autostart = enabled;
            SettingsStore.Save(Settings);
            Raise(nameof(Settings));
        }
        catch (Exception ex)
        {
            Status = "Autostart konnte nicht geändert werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Stores the index on the link and sends a SelectDisplay message to that link's host.
    /// </summary>
    public void SelectScreen(ViewerLink link, int index)
    {
        link.ActiveScreen = index;
        _engine.SendInput(new WireMessage.SelectDisplay(index), link.Id);
    }

    /// <summary>
    /// Requires RemoteControl. The local pane opens at the home folder, and the remote listing is
    /// requested with an empty path; its answer arrives through ApplyRemoteListing with the link
    /// id.
    /// </summary>
    public void OpenFiles(ViewerLink link)
    {
        if (!link.RemoteControl)
        {
            link.Status = "Dateiübertragung ist nicht erlaubt.";
            return;
        }
        link.FilePanel = true;
        link.FileNote = "";
        link.LocalSelection = null;
        link.RemoteSelection = null;
        ReloadLocal(link, FileBrowser.Home());
        _engine.ListRemote("", link.Id);
    }

    public void CloseFiles() { FilePanel = false; FileNote = ""; }

    public void CloseFiles(ViewerLink link) { link.FilePanel = false; link.FileNote = ""; }

    /// <summary>
    /// A null path reloads the current folder, or home if none is set yet. LocalPath takes the
    /// location that FileBrowser returns. A selection survives only if it is still a file in the
    /// new listing. On error only FileNote changes, and the previous listing stays.
    /// </summary>
    public void ReloadLocal(string? path = null)
    {
        var wanted = path ?? (LocalPath.Length == 0 ? FileBrowser.Home() : LocalPath);
        try
        {
            var (location, entries) = FileBrowser.List(wanted);
            LocalPath = location;
            Fill(LocalEntries, entries);
            if (LocalSelection is not null && !entries.Any(entry => entry.Name == LocalSelection && entry.Kind == "file"))
                LocalSelection = null;
        }
        catch (Exception ex)
        {
            FileNote = ex.Message;
        }
    }

    /// <summary>
    /// The answer arrives asynchronously through ApplyRemoteListing without a link id.
    /// </summary>
    public void ReloadRemote()
    {
        _engine.ListRemote(RemotePath);
    }

    /// <summary>
    /// Folders navigate and clear the selection, while files only become the selection.
    /// </summary>
    public void OpenLocal(FileEntry entry)
    {
        if (entry.Kind == "dir")
        {
            LocalSelection = null;
            ReloadLocal(FileBrowser.Child(LocalPath, entry.Name));
        }
        else
        {
            LocalSelection = entry.Name;
        }
    }

    public void OpenRemote(FileEntry entry)
    {
        if (entry.Kind == "dir")
        {
            RemoteSelection = null;
            _engine.ListRemote(FileBrowser.Child(RemotePath, entry.Name));
        }
        else
        {
            RemoteSelection = entry.Name;
        }
    }

    /// <summary>
    /// Per-link version of the host-mode reload, with the same fallback to home, selection check
    /// and error handling.
    /// </summary>
    public void ReloadLocal(ViewerLink link, string? path = null)
    {
        var wanted = path ?? (link.LocalPath.Length == 0 ? FileBrowser.Home() : link.LocalPath);
        try
        {
            var (location, entries) = FileBrowser.List(wanted);
            link.LocalPath = location;
            Fill(link.LocalEntries, entries);
            if (link.LocalSelection is not null && !entries.Any(entry => entry.Name == link.LocalSelection && entry.Kind == "file"))
                link.LocalSelection = null;
        }
        catch (Exception ex)
        {
            link.FileNote = ex.Message;
        }
    }

    public void ReloadRemote(ViewerLink link)
    {
        _engine.ListRemote(link.RemotePath, link.Id);
    }

    public void OpenLocal(ViewerLink link, FileEntry entry)
    {
        if (entry.Kind == "dir")
        {
            link.LocalSelection = null;
            ReloadLocal(link, FileBrowser.Child(link.LocalPath, entry.Name));
        }
        else
        {
            link.LocalSelection = entry.Name;
        }
    }

    public void OpenRemote(ViewerLink link, FileEntry entry)
    {
        if (entry.Kind == "dir")
        {
            link.RemoteSelection = null;
            _engine.ListRemote(FileBrowser.Child(link.RemotePath, entry.Name), link.Id);
        }
        else
        {
            link.RemoteSelection = entry.Name;
        }
    }

    /// <summary>
    /// A null parent means the path is already at the top, so nothing changes.
    /// </summary>
    public void LocalUp(ViewerLink link)
    {
        var parent = FileBrowser.Parent(link.LocalPath);
        if (parent is null)
            return;
        link.LocalSelection = null;
        ReloadLocal(link, parent);
    }

    public void RemoteUp(ViewerLink link)
    {
        var parent = FileBrowser.Parent(link.RemotePath);
        if (parent is null)
            return;
        link.RemoteSelection = null;
        _engine.ListRemote(parent, link.Id);
    }

    /// <summary>
    /// Uploads into the current remote folder; the note is written before the request, and progress
    /// comes back through ApplyViewerTransfer.
    /// </summary>
    public void UploadSelected(ViewerLink link)
    {
        if (link.LocalSelection is null)
        {
            link.FileNote = "Links eine Datei auswählen.";
            return;
        }
        link.FileNote = "Hochladen nach " + FileBrowser.DisplayPath(link.RemotePath) + " …";
        _engine.Upload(FileBrowser.Child(link.LocalPath, link.LocalSelection), link.RemotePath, link.Id);
    }

    /// <summary>
    /// Downloads into the current local folder; a finished download refreshes the local pane
    /// through ApplyViewerTransfer.
    /// </summary>
    public void DownloadSelected(ViewerLink link)
    {
        if (link.RemoteSelection is null)
        {
            link.FileNote = "Rechts eine Datei auswählen.";
            return;
        }
        link.FileNote = "Herunterladen nach " + FileBrowser.DisplayPath(link.LocalPath) + " …";
        _engine.Download(FileBrowser.Child(link.RemotePath, link.RemoteSelection), link.LocalPath, link.Id);
    }

    /// <summary>
    /// An empty path keeps the current RemotePath. The message always replaces FileNote, even with
    /// an empty text.
    /// </summary>
    public void ApplyRemoteListing(string path, List<FileEntry> entries, string message)
    {
        if (path.Length > 0)
            RemotePath = path;
        Fill(RemoteEntries, entries);
        if (RemoteSelection is not null && !entries.Any(entry => entry.Name == RemoteSelection && entry.Kind == "file"))
            RemoteSelection = null;
        FileNote = message;
    }

    public void ApplyRemoteListing(Guid id, string path, List<FileEntry> entries, string message)
    {
        var link = Viewer(id);
        if (link is null)
            return;
        if (path.Length > 0)
            link.RemotePath = path;
        Fill(link.RemoteEntries, entries);
        if (link.RemoteSelection is not null && !entries.Any(entry => entry.Name == link.RemoteSelection && entry.Kind == "file"))
            link.RemoteSelection = null;
        link.FileNote = message;
    }

    /// <summary>
    /// Input is dropped without notice when the link has no RemoteControl.
    /// </summary>
    public void SendPointer(ViewerLink link, string action, double x, double y, string button, double? deltaY)
    {
        if (!link.RemoteControl)
            return;
        _engine.SendInput(new WireMessage.Pointer(action, x, y, button, null, deltaY), link.Id);
    }

    public void SendKey(ViewerLink link, string action, string key)
    {
        if (!link.RemoteControl)
            return;
        _engine.SendInput(new WireMessage.KeyMessage(action, key), link.Id);
    }

    /// <summary>
    /// A null read reports an empty clipboard. The engine returns an error text or null, and null
    /// selects the paste or send message.
    /// </summary>
    public void ShareClipboard(ViewerLink link, bool paste)
    {
        var text = ClipboardBridge.Read();
        if (text is null)
        {
            link.Status = "Zwischenablage ist leer.";
            return;
        }
        var error = _engine.SendClipboard(text, paste, link.Id);
        link.Status = error ?? (paste ? "Einfügen auf dem Host …" : "Zwischenablage gesendet.");
    }

    /// <summary>
    /// Sends the file with an empty remote folder as the target.
    /// </summary>
    public void SendFile(ViewerLink link, string path)
    {
        if (!link.RemoteControl)
            return;
        _engine.Upload(path, "", link.Id);
    }

    public void OpenInbox()
    {
        try
        {
            FileInbox.Open();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Only updates Fingerprint in memory; SaveFingerprint is what persists it.
    /// </summary>
    public void ProbeCertificate()
    {
        _engine.Probe(ServerUrl, value =>
        {
            Fingerprint = value;
            Status = "Zertifikat gesehen: " + value;
        }, error => Status = error.Message);
    }

    /// <summary>
    /// The fingerprint is normalized through FingerprintFormat.Display before it is shown and
    /// stored.
    /// </summary>
    public void SaveFingerprint()
    {
        var clean = FingerprintFormat.Display(Fingerprint);
        Fingerprint = clean;
        Settings.TlsFingerprint = clean;
        SettingsStore.Save(Settings);
        Status = "Fingerprint gespeichert. Vergleiche ihn mit der Relay-Konsole.";
    }

    /// <summary>
    /// Durations are recorded while the links still exist, then the host, all viewers and the
    /// in-process agent are stopped; the login-desktop service is left running.
    /// </summary>
    public void PrepareToQuit()
    {
        foreach (var link in Viewers.ToArray())
            RecordDuration(link);
        _engine.StopAdhoc();
        _engine.StopAllViewers();
        _engine.StopAgent();
    }

    /// <summary>
    /// The success callback does nothing because progress comes through ApplyViewerStatus and
    /// ApplyViewerFrame; errors for links closed meanwhile are ignored.
    /// </summary>
    private void Connect(ViewerLink link)
    {
        _engine.StartViewer(link.ServerUrl, link.Code, link.Secret, link.Pin, link.Id, () => { }, error =>
        {
            if (Viewer(link.Id) is not null)
                NoteViewerFault(link.Id, error.Message);
        });
    }

    /// <summary>
    /// Matches by cleaned code and always refreshes LastUsed. The name is overwritten only when
    /// non-empty, and favorite is only ever set here, never cleared. The password is stored or
    /// removed as the flag says, and a vault failure turns RememberPassword off. New entries get a
    /// fresh Guid string id.
    /// </summary>
    private void RememberPeer(string name, string code, string password, bool favorite, bool rememberPassword)
    {
        var cleanCode = IDFormat.Clean(code);
        var existing = Peers.FirstOrDefault(peer => IDFormat.Clean(peer.Code) == cleanCode);
        if (existing is not null)
        {
            existing.LastUsed = DateTime.UtcNow;
            if (name.Length > 0)
                existing.Name = name;
            if (favorite)
                existing.Favorite = true;
            existing.RememberPassword = rememberPassword;
            if (rememberPassword)
            {
                if (!PasswordVault.Store(existing.Id, password))
                {
                    existing.RememberPassword = false;
                    Status = "Passwort konnte nicht gespeichert werden.";
                }
            }
            else
            {
                PasswordVault.Remove(existing.Id);
            }
        }
        else
        {
            var id = Guid.NewGuid().ToString();
            var remember = rememberPassword;
            if (rememberPassword && !PasswordVault.Store(id, password))
            {
                remember = false;
                Status = "Passwort konnte nicht gespeichert werden.";
            }
            Peers.Add(new PeerBookmark
            {
                Id = id,
                Name = name,
                Code = cleanCode,
                Favorite = favorite,
                RememberPassword = remember,
                LastUsed = DateTime.UtcNow
            });
        }
        StorePeers();
    }

    /// <summary>
    /// Prunes non-favorites outside the 30 most recent and removes their vault passwords. Peers is
    /// rebuilt in place so bound views keep the same instance. For example, 35 bookmarks whose 5
    /// oldest include 3 favorites keep 33 entries.
    /// </summary>
    private void StorePeers()
    {
        var sortedPeers = Peers.OrderByDescending(peer => peer.LastUsed).ToList();
        var recent = sortedPeers.Take(HistoryLimit).Select(peer => peer.Id).ToHashSet();
        foreach (var stale in Peers.Where(peer => !peer.Favorite && !recent.Contains(peer.Id)).ToArray())
        {
            PasswordVault.Remove(stale.Id);
            Peers.Remove(stale);
        }
        var ordered = Peers.OrderByDescending(peer => peer.LastUsed).ToList();
        Peers.Clear();
        foreach (var peer in ordered)
            Peers.Add(peer);
        SettingsStore.SavePeers(Peers);
        PushFavoritesToAccount();
        Favorites.Clear();
        // Favorites are sorted by title, case-insensitive in the current culture, while Recents
        // keeps the LastUsed order and may include favorites.
        foreach (var peer in Peers.Where(peer => peer.Favorite).OrderBy(peer => peer.Title, StringComparer.CurrentCultureIgnoreCase))
            Favorites.Add(peer);
        Recents.Clear();
        foreach (var peer in Peers.Take(HistoryLimit))
            Recents.Add(peer);
    }

    /// <summary>
    /// Measured from ConnectedAt, or from StartedAt if the link never connected, and clamped to
    /// zero or more. The seconds overwrite the bookmark's Duration rather than adding to it;
    /// without a matching bookmark nothing is stored.
    /// </summary>
    private void RecordDuration(ViewerLink link)
    {
        var end = link.ConnectedAt ?? link.StartedAt;
        var seconds = Math.Max(0, (DateTime.UtcNow - end).TotalSeconds);
        var peer = Peers.FirstOrDefault(item => IDFormat.Clean(item.Code) == IDFormat.Clean(link.Code));
        if (peer is null)
            return;
        peer.Duration = seconds;
        StorePeers();
    }

    // Klare Ablehnung, falscher Code oder Passwort, wird nie wiederholt
    private static bool IsPermanent(string message)
    {
        // A phrase anywhere in the lowercased message is enough, so "Host ist offline" counts as
        // permanent.
        var text = message.ToLowerInvariant();
        string[] phrases = ["falsch", "nicht gefunden", "unbekannt", "offline", "bereits", "übernommen",
            "zu kurz", "fehlt", "fingerprint", "nötig", "ungültig"];
        return phrases.Any(text.Contains);
    }

    /// <summary>
    /// The phrases for wrong input veto first ("Code falsch" gives false), then any connection-loss
    /// phrase gives true ("Verbindung abgebrochen").
    /// </summary>
    private static bool IsHandoffDrop(string message)
    {
        var text = message.ToLowerInvariant();
        string[] keys = ["falsch", "zu kurz", "fingerprint", "nötig", "ungültig"];
        if (keys.Any(text.Contains))
            return false;
        string[] drop = ["abgebrochen", "verloren", "nicht online", "offline", "nicht gefunden", "bereits",
            "keine antwort", "fehlgeschlagen", "keine verbindung", "beendet"];
        return drop.Any(text.Contains);
    }

    /// <summary>
    /// Clears and re-adds instead of replacing the collection, so bindings keep the same instance
    /// and get one notification per item.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// Uses the default equality comparer; returns false and raises nothing when the value is
    /// unchanged; CallerMemberName supplies the property name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Cascades once to the display property that depends on the raised name, then fires Changed
    /// after PropertyChanged.
    /// </summary>
    private void Raise(string? name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name == nameof(Code))
            Raise(nameof(CodeDisplay));
        if (name == nameof(SessionPassword))
            Raise(nameof(SessionPasswordDisplay));
        if (name == nameof(AgentOnline) || name == nameof(Settings))
            Raise(nameof(AgentBadge));
        Changed?.Invoke();
    }
}
