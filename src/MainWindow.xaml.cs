/*
 * Shows an AppModel in the window's controls and keeps running in the notification area when the
 * window is not shown. Input controls write straight into the model, and the model's Changed event
 * runs Refresh, which copies model state back into the UI under a _syncing guard. Minimizing or
 * closing only hides the window until Quit sets _quit; after that, Closing shuts down the model
 * and the tray icon. A 400 ms timer polls AppPresence and brings the window forward when a show
 * request is pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace CysaLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by Quit; while false, minimizing and closing just hide the window to the tray.
    /// </summary>
    private bool _quit;
    /// <summary>
    /// True while Refresh writes to controls, so change handlers raised by those writes can ignore
    /// them.
    /// </summary>
    private bool _syncing;
    private readonly AppModel _model = new();
    private readonly WinForms.NotifyIcon _tray = new();
    /// <summary>
    /// Polls for pending show requests; Closing stops it before the model is prepared to quit.
    /// </summary>
    private readonly DispatcherTimer _showTimer =
        new() { Interval = TimeSpan.FromMilliseconds(400) };

    public MainWindow()
    {
        AppLog.Write("QuickSupport wird geöffnet.");
        InitializeComponent();
        // Each control gets its model value before its handler is attached, so the first
        // assignment does not write back into the model.
        DeviceNameBox.Text = _model.DeviceName;
        DeviceNameBox.TextChanged += (_, _) => _model.DeviceName = DeviceNameBox.Text;
        AgentPasswordBox.Password = _model.Password;
        AgentPasswordBox.PasswordChanged += (_, _) => _model.Password = AgentPasswordBox.Password;
        AllowControlBox.IsChecked = _model.AllowControl;
        AllowControlBox.Checked += (_, _) => _model.AllowControl = true;
        AllowControlBox.Unchecked += (_, _) => _model.AllowControl = false;
        AutostartBox.IsChecked = _model.Settings.Autostart;
        AutostartBox.Checked += (_, _) => _model.ToggleAutostart(true);
        AutostartBox.Unchecked += (_, _) => _model.ToggleAutostart(false);
        FingerprintBox.Text = _model.Fingerprint;
        FingerprintBox.ToolTip = "nur bei selbstsigniertem Zertifikat";
        FingerprintBox.TextChanged += (_, _) => _model.Fingerprint = FingerprintBox.Text;
        AgentPasswordBox.ToolTip = "mindestens 8 Zeichen";
        _model.Changed += Refresh;
        SetupTray();
        // Minimizing hides the window and resets it to Normal, so a later Show returns it
        // un-minimized; the reset raises StateChanged again, but the check then fails.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && !_quit)
            {
                Hide();
                ShowInTaskbar = false;
                WindowState = WindowState.Normal;
            }
        };
        // Without _quit set, closing is cancelled and the window is only hidden, so only Quit
        // reaches the cleanup branch.
        Closing += (_, args) =>
        {
            if (!_quit)
            {
                args.Cancel = true;
                Hide();
                ShowInTaskbar = false;
            }
            else
            {
                _showTimer.Stop();
                _model.PrepareToQuit();
                _tray.Visible = false;
                _tray.Dispose();
            }
        };
        _showTimer.Tick += (_, _) =>
        {
            if (AppPresence.ConsumeShow())
                ShowWindow();
        };
        _showTimer.Start();
        Refresh();
    }

    private void SetupTray()
    {
        _tray.Icon = TrayIcon.Create();
        _tray.Text = "BRASATRO QuickSupport";
        _tray.Visible = true;
        var menu = new WinForms.ContextMenuStrip();
        // Tray menu and click handlers run as WinForms events, so they go through
        // Dispatcher.Invoke to act on the window's thread.
        menu.Items.Add("Öffnen", null, (_, _) => Dispatcher.Invoke(ShowWindow));
        menu.Items.Add("Beenden", null, (_, _) => Dispatcher.Invoke(Quit));
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                Dispatcher.Invoke(ShowWindow);
        };
    }

    private void ShowWindow()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        // The login desktop service is stopped before quitting; if a normal stop fails, an
        // elevated stop is tried instead.
        if (LoginDesktopService.IsRunning() && !LoginDesktopService.TryStop())
            LoginDesktopService.TryStopElevated();
        _quit = true;
        Close();
    }

    private void Refresh()
    {
        // A call made while a refresh is already under way returns at once.
        if (_syncing) return;
        _syncing = true;
        try
        {
        var hosting = _model.Mode == AppMode.Host;
        SessionIdle.Visibility = hosting ? Visibility.Collapsed : Visibility.Visible;
        SessionLive.Visibility = hosting ? Visibility.Visible : Visibility.Collapsed;
        // Hosting with State "live" shows Live, hosting in any other state shows Bereit, and not
        // hosting shows Aus.
        SessionBadgeText.Text = hosting ? (_model.State == "live" ? "Live" : "Bereit") : "Aus";
        SessionBadge.Background = _model.State == "live"
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 124, 190, 122))
            : (System.Windows.Media.Brush)FindResource("Line");
        StartButton.IsEnabled = !_model.Busy;
        HostCode.Text = _model.CodeDisplay;
        HostPassword.Text = _model.SessionPasswordDisplay;
        HostClip.Text = string.IsNullOrEmpty(_model.ClipPreview) ? "" : "Letzte Ablage: " + _model.ClipPreview;
        // These controls are written only when their value actually differs, so unchanged values
        // raise no Checked or TextChanged events.
        if (SessionControlBox.IsChecked != _model.SessionControl)
            SessionControlBox.IsChecked = _model.SessionControl;
        if (FingerprintBox.Text != _model.Fingerprint)
            FingerprintBox.Text = _model.Fingerprint;
        // ItemsSource is replaced only when the model hands out a different collection object, so
        // the list is not rebound on every refresh.
        if (!ReferenceEquals(HostTransfers.ItemsSource, _model.Transfers))
        {
            HostTransfers.DisplayMemberPath = nameof(TransferItem.Label);
            HostTransfers.ItemsSource = _model.Transfers;
        }
        AgentBanner.Visibility = _model.AgentLive ? Visibility.Visible : Visibility.Collapsed;
        HeaderStatus.Text = _model.AgentLive ? _model.AgentMessage : _model.Status;
        // Checked in order: a live session or live agent gives Ok, otherwise State "error" gives
        // Bad, and anything else gives Muted.
        HeaderStatus.Foreground = _model.State == "live" || _model.AgentLive
            ? (System.Windows.Media.Brush)FindResource("Ok")
            : _model.State == "error"
                ? (System.Windows.Media.Brush)FindResource("Bad")
                : (System.Windows.Media.Brush)FindResource("Muted");
        AgentMessage.Text = _model.AgentMessage;
        AgentBadgeText.Text = _model.AgentBadge;
        AgentBadge.Background = _model.AgentOnline
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 124, 190, 122))
            : (System.Windows.Media.Brush)FindResource("Line");
        DeviceIdRow.Visibility = _model.HasDevice ? Visibility.Visible : Visibility.Collapsed;
        DeviceIdText.Text = _model.DeviceIdDisplay;
        EnableAgentButton.Visibility = _model.UnattendedOn ? Visibility.Collapsed : Visibility.Visible;
        DisableAgentButton.Visibility = _model.UnattendedOn ? Visibility.Visible : Visibility.Collapsed;
        EnableAgentButton.IsEnabled = !_model.Busy;
        DisableAgentButton.IsEnabled = !_model.Busy;
        var notice = _model.Notice;
        NoticeLayer.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        // A null notice hides the overlay. With Retrying set, the text reads, for example,
        // "Versuch 2 von 5" and the button offers to cancel; otherwise the button offers to close.
        if (notice != null)
        {
            NoticeTitle.Text = notice.Retrying ? "Verbindung unterbrochen" : "Verbindung fehlgeschlagen";
            NoticeMessage.Text = notice.Message;
            NoticeRetry.Text = notice.Retrying ? $"Neuverbindung, Versuch {notice.Attempt} von {notice.Limit} …" : "";
            NoticeButton.Content = notice.Retrying ? "Abbrechen" : "Schließen";
        }
        }
        finally { _syncing = false; }
    }

    private void StartHost_Click(object sender, RoutedEventArgs e) => _model.StartHost();
    private void StopHost_Click(object sender, RoutedEventArgs e) => _model.Stop();
    private void CopyCode_Click(object sender, RoutedEventArgs e) => _model.Copy(_model.Code, "Code");
    /// <summary>
    /// Copies the password in the form OneTimePassword.Display produces, not the raw value.
    /// </summary>
    private void CopyPassword_Click(object sender, RoutedEventArgs e) => _model.Copy(OneTimePassword.Display(_model.SessionPassword), "Einmalpasswort");
    private void CopyDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_model.DeviceID != null)
            _model.Copy(_model.DeviceID, "Geräte-ID");
    }
    private void SessionControl_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the change when Refresh set the box, so the model is not toggled by its own
        // state.
        if (_syncing) return;
        _model.ToggleSessionControl(SessionControlBox.IsChecked == true);
    }
    private void EnableAgent_Click(object sender, RoutedEventArgs e) => _model.EnableUnattended();
    private void DisableAgent_Click(object sender, RoutedEventArgs e) => _model.DisableUnattended();
    private void Probe_Click(object sender, RoutedEventArgs e) => _model.ProbeCertificate();
    private void SaveFingerprint_Click(object sender, RoutedEventArgs e) => _model.SaveFingerprint();
    /// <summary>
    /// The cancel and close forms of the notice button both call Stop.
    /// </summary>
    private void Notice_Click(object sender, RoutedEventArgs e) => _model.Stop();
}
