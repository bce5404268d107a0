using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CysaLix;

/// <summary>
/// Input for windows above the session's own rights: follows the input desktop (login screen,
/// UAC prompt, lock screen), starts the elevated --input helper when an admin window is in front,
/// and runs that helper's side of SystemInput's pipe.
/// </summary>
internal static class AdminInput
{
    const uint GenericAll = 0x10000000;
    const int UoiName = 2;
    const uint ProcessQueryLimitedInformation = 0x1000;
    const uint TokenQuery = 0x0008;
    const int TokenElevation = 20;
    const int ErrorCancelled = 1223;

    // Per thread: the desktop handle the thread was moved to and the input desktop last seen.
    [ThreadStatic] static IntPtr _desktop;
    [ThreadStatic] static string? _desktopName;

    static IntPtr _lastForeground;
    static int _helperStarted;

    /// <summary>Runs before every frame, so it only acts when the input desktop or the front window changed.</summary>
    public static void Ensure()
    {
        FollowInputDesktop();
        if (!Environment.IsPrivilegedProcess) StartHelperForAdminWindow();
    }

    /// <summary>One line from SystemInput's pipe is one WireMessage JSON.</summary>
    public static void Dispatch(InputInjector injector, string line)
    {
        var message = WireMessage.Parse(line);
        if (message is not (WireMessage.Pointer or WireMessage.KeyMessage)) return;
        Ensure();
        injector.Inject(message);
    }

    /// <summary>The elevated --input process: serves one session process until it disconnects.</summary>
    public static void RunClient()
    {
        var injector = new InputInjector();
        try
        {
            using var server = SystemInput.CreateServer();
            server.WaitForConnection();
            using var reader = new StreamReader(server);
            while (reader.ReadLine() is string line)
                Dispatch(injector, line);
        }
        catch (IOException)
        {
            // Der Sitzungsprozess ist beendet.
        }
        catch (Exception error)
        {
            // Returning lets AppLaunch end the process instead of leaving it without work.
            AppLog.Write($"Eingabehilfe: {error.Message}");
        }
    }

    /// <summary>
    /// Moves the calling thread onto the current input desktop. Without the right (an ordinary
    /// user on the login screen) opening fails and the thread stays where it is.
    /// </summary>
    static void FollowInputDesktop()
    {
        var desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == IntPtr.Zero) return;
        var name = new char[256];
        var known = GetUserObjectInformationW(desktop, UoiName, name, name.Length * 2, out _)
            ? new string(name).TrimEnd('\0')
            : null;
        if (known == null || known == _desktopName)
        {
            CloseDesktop(desktop);
            return;
        }
        // The name is noted even when the switch fails (a thread with windows), so the next frame
        // does not try again.
        _desktopName = known;
        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return;
        }
        // The previous handle can only be closed once the thread no longer uses it.
        if (_desktop != IntPtr.Zero) CloseDesktop(_desktop);
        _desktop = desktop;
    }

    /// <summary>
    /// Without admin rights a window of an elevated process takes no input from this process. If
    /// no helper's pipe exists, the own exe is started with --input elevated, once per process.
    /// </summary>
    static void StartHelperForAdminWindow()
    {
        if (Volatile.Read(ref _helperStarted) != 0) return;
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero || Interlocked.Exchange(ref _lastForeground, window) == window) return;
        GetWindowThreadProcessId(window, out var processId);
        if (!IsElevated(processId) || SystemInput.Exists()) return;
        if (Interlocked.Exchange(ref _helperStarted, 1) != 0) return;
        // Off the capture thread: the UAC prompt blocks Process.Start until it is answered.
        _ = Task.Run(() =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--input")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                })?.Dispose();
                AppLog.Write("Eingabehilfe für Administratorfenster gestartet.");
            }
            catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
            {
                // Die Rückfrage wurde abgelehnt; Administratorfenster bleiben ohne Eingabe.
            }
        });
    }

    static bool IsElevated(uint processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero) return false;
        try
        {
            // A token this process may not even query belongs to a process above its rights.
            if (!OpenProcessToken(process, TokenQuery, out var token)) return true;
            try
            {
                return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _) && elevated != 0;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(IntPtr handle, int index, [Out] char[] info, int length, out int needed);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
