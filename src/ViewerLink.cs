/*
 * Holds the state of one viewer session for data binding: connection parameters as plain fields,
 * observable display properties, frame and screen data, file-browser and transfer lists, and
 * reconnect bookkeeping. Property setters go through Set, which raises PropertyChanged only when a
 * value changes and also refreshes the derived path display strings. SessionNotice carries a
 * message together with the retry attempt and limit.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace CysaLix;

/// <summary>
/// Immutable after construction; Limit defaults to 3 unless set in the initializer.
/// </summary>
public sealed class SessionNotice
{
    public string Message { get; init; } = "";
    public bool Retrying { get; init; }
    public int Attempt { get; init; }
    public int Limit { get; init; } = 3;
}

public sealed class ViewerLink : INotifyPropertyChanged
{
    /// <summary>
    /// A new Guid per instance separates sessions that share the same code.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// These connection values are plain fields, so changing them raises no PropertyChanged and
    /// bindings will not update.
    /// </summary>
    public string Code = "";
    public string Secret = "";
    public string ServerUrl = "";
    public string Pin = "";
    /// <summary>
    /// Captured in UTC when the instance is constructed.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.UtcNow;

    /// <summary>Zeitpunkt, ab dem die Bildschirmfreigabe aktiv ist.</summary>
    public DateTime? ConnectedAt { get; set; }
    public System.Windows.Threading.DispatcherTimer? RetryTimer { get; set; }
    public int RetryCount { get; set; }

    /// <summary>
    /// Stops and drops the retry timer, resets the count and clears Notice, which notifies bindings
    /// through Set.
    /// </summary>
    public void ClearReconnect()
    {
        RetryTimer?.Stop();
        RetryTimer = null;
        RetryCount = 0;
        Notice = null;
    }

    private string _label = "";
    /// <summary>
    /// A new session starts in the connecting state until something else sets State and Status.
    /// </summary>
    private string _status = "Verbinde …";
    private string _state = "connecting";
    private BitmapSource? _frame;
    private bool _remoteControl;
    private int _activeScreen;
    private bool _filePanel;
    private string _fileNote = "";
    private string _localPath = "", _remotePath = "";
    private string? _localSelection, _remoteSelection;
    private string _clipPreview = "";
    private SessionNotice? _notice;

    public string Label { get => _label; set => Set(ref _label, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string State { get => _state; set => Set(ref _state, value); }
    public BitmapSource? Frame { get => _frame; set => Set(ref _frame, value); }
    public bool RemoteControl { get => _remoteControl; set => Set(ref _remoteControl, value); }
    public int ActiveScreen { get => _activeScreen; set => Set(ref _activeScreen, value); }
    public bool FilePanel { get => _filePanel; set => Set(ref _filePanel, value); }
    public string FileNote { get => _fileNote; set => Set(ref _fileNote, value); }
    public string LocalPath { get => _localPath; set => Set(ref _localPath, value); }
    public string RemotePath { get => _remotePath; set => Set(ref _remotePath, value); }
    public string? LocalSelection { get => _localSelection; set => Set(ref _localSelection, value); }
    public string? RemoteSelection { get => _remoteSelection; set => Set(ref _remoteSelection, value); }

    /// <summary>
    /// Empty paths show "…"; Set raises the change for these computed values whenever the
    /// underlying path changes.
    /// </summary>
    public string LocalDisplay => string.IsNullOrEmpty(LocalPath) ? "…" : FileBrowser.DisplayPath(LocalPath);
    public string RemoteDisplay => string.IsNullOrEmpty(RemotePath) ? "…" : FileBrowser.DisplayPath(RemotePath);

    public string ClipPreview { get => _clipPreview; set => Set(ref _clipPreview, value); }
    public SessionNotice? Notice { get => _notice; set => Set(ref _notice, value); }

    /// <summary>
    /// The collections are fixed instances whose changes notify through ObservableCollection, not
    /// PropertyChanged.
    /// </summary>
    public ObservableCollection<RemoteScreen> Screens { get; } = new();
    public ObservableCollection<TransferItem> Transfers { get; } = new();
    public ObservableCollection<FileEntry> LocalEntries { get; } = new();
    public ObservableCollection<FileEntry> RemoteEntries { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the property name, so setting LocalPath to a new value raises
    /// LocalPath and then LocalDisplay.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns early, so setting the same value again raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        // The field is assigned before the event so handlers read the new value.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name == nameof(LocalPath))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalDisplay)));
        }
        if (name == nameof(RemotePath))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteDisplay)));
        }
    }
}
