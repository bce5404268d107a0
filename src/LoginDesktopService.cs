using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace CysaLix;

/// <summary>
/// The Windows service run with --service as LocalSystem. Every 2 s it checks the active console
/// session and keeps three processes of the own exe alive in it: the login-screen agent and the
/// admin input pipe as SYSTEM, the tray as the logged-on user. A session change ends and restarts
/// all three; stopping the service ends them.
/// </summary>
public sealed class LoginDesktopService : ServiceBase
{
    public const string Name = "BrasatroQuickSupport";

    private const int ErrorServiceExists = 1073;
    private const int ErrorServiceDoesNotExist = 1060;
    private const uint NoSession = 0xFFFFFFFF;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    // Flag, desktop, and whether the process runs as the logged-on user instead of SYSTEM.
    private static readonly (string Flag, string Desktop, bool AsUser)[] Roles =
    [
        ("--desktop", @"winsta0\winlogon", false),
        ("--system-input", @"winsta0\default", false),
        ("--tray", @"winsta0\default", true),
    ];

    private readonly object _gate = new();
    private readonly Process?[] _running = new Process?[Roles.Length];
    private uint _session = NoSession;
    private bool _stopped;
    private Timer? _watch;

    public LoginDesktopService() => ServiceName = Name;

    protected override void OnStart(string[] args) =>
        _watch = new Timer(_ => Watch(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));

    protected override void OnStop()
    {
        _watch?.Dispose();
        // Under the lock, so a tick already running finishes before the processes end.
        lock (_gate)
        {
            _stopped = true;
            EndAll();
        }
    }

    private void Watch()
    {
        lock (_gate)
        {
            if (_stopped) return;
            uint session = WTSGetActiveConsoleSessionId();
            if (session != _session)
            {
                EndAll();
                _session = session;
            }
            // No session is attached to the console while it switches.
            if (session == NoSession) return;
            for (int index = 0; index < Roles.Length; index++)
            {
                if (_running[index] is { HasExited: false }) continue;
                _running[index]?.Dispose();
                _running[index] = Launch(Roles[index], session);
            }
        }
    }

    private void EndAll()
    {
        for (int index = 0; index < _running.Length; index++)
        {
            try
            {
                if (_running[index] is { HasExited: false } process)
                    process.Kill();
            }
            catch (Exception)
            {
                // Already gone.
            }
            _running[index]?.Dispose();
            _running[index] = null;
        }
    }

    /// <summary>
    /// SYSTEM processes get a copy of the service's own token moved into the session; the tray gets
    /// the user's token, which does not exist while nobody is logged on (null then).
    /// </summary>
    private static Process? Launch((string Flag, string Desktop, bool AsUser) role, uint session)
    {
        IntPtr token = IntPtr.Zero;
        IntPtr environment = IntPtr.Zero;
        try
        {
            if (role.AsUser)
            {
                if (!WTSQueryUserToken(session, out token)) return null;
            }
            else
            {
                using var own = WindowsIdentity.GetCurrent(TokenAccessLevels.Duplicate | TokenAccessLevels.Query);
                if (!DuplicateTokenEx(own.Token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
                    return null;
                if (!SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint)))
                    return null;
            }
            // Without its own block the tray would inherit SYSTEM's variables (TEMP, USERPROFILE).
            if (!CreateEnvironmentBlock(out environment, token, false))
                environment = IntPtr.Zero;
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = role.Desktop };
            // CreateProcessAsUser may write into the command line, hence a buffer.
            var command = new StringBuilder($"\"{Environment.ProcessPath}\" {role.Flag}");
            if (!CreateProcessAsUser(token, null, command, IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment,
                    environment, AppContext.BaseDirectory, ref startup, out var info))
                return null;
            try
            {
                var process = Process.GetProcessById(info.dwProcessId);
                // Opened while info.hProcess is still held, so the PID cannot be reused under it.
                _ = process.Handle;
                return process;
            }
            catch (ArgumentException)
            {
                // Ended at once; the next tick starts it again.
                return null;
            }
            finally
            {
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
            }
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    public static bool IsRunning()
    {
        try
        {
            using var controller = new ServiceController(Name);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool TryStop()
    {
        try
        {
            using var controller = new ServiceController(Name);
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                if (controller.Status != ServiceControllerStatus.StopPending)
                    controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
            }
            return true;
        }
        catch (InvalidOperationException error) when (error.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            return true;
        }
        catch (Exception)
        {
            // No rights to stop it, or it did not stop in time.
            return false;
        }
    }

    public static void TryStopElevated() => RunElevated("--stop-service");

    public static void TryInstallInteractive() => RunElevated("--install-service");

    public static void TryRemoveInteractive() => RunElevated("--remove-service");

    /// <summary>Runs in the elevated --install-service process.</summary>
    public static void InstallElevated()
    {
        string binary = $"\"{Environment.ProcessPath}\" --service";
        int result = Sc("create", Name, "binPath=", binary, "start=", "auto", "obj=", "LocalSystem",
            "DisplayName=", "BRASATRO QuickSupport");
        if (result == ErrorServiceExists)
            result = Sc("config", Name, "binPath=", binary, "start=", "auto", "obj=", "LocalSystem");
        if (result != 0)
        {
            AppLog.Write($"Dienst konnte nicht eingerichtet werden (sc {result}).");
            return;
        }
        try
        {
            using var controller = new ServiceController(Name);
            if (controller.Status == ServiceControllerStatus.Stopped)
                controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, Wait);
        }
        catch (Exception error)
        {
            AppLog.Write("Dienst konnte nicht gestartet werden: " + error.Message);
        }
    }

    /// <summary>Runs in the elevated --remove-service process.</summary>
    public static void RemoveElevated()
    {
        TryStop();
        int result = Sc("delete", Name);
        if (result != 0 && result != ErrorServiceDoesNotExist)
            AppLog.Write($"Dienst konnte nicht entfernt werden (sc {result}).");
    }

    private static void RunElevated(string flag)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, flag)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            process?.WaitForExit();
        }
        catch (Win32Exception)
        {
            // The UAC prompt was declined.
        }
    }

    /// <summary>Each argument is quoted as needed, so binPath keeps its inner quotes.</summary>
    private static int Sc(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    // --- Win32 -------------------------------------------------------------

    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref uint information, int length);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
