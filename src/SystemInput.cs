using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CysaLix;

internal static class SystemInput
{
    public const string PipeName = "BranoZo.SystemInput";

    public static void Serve()
    {
        var injector = new InputInjector();
        while (true)
        {
            try
            {
                using var server = CreateServer();
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                while (reader.ReadLine() is string line)
                    AdminInput.Dispatch(injector, line);
            }
            catch (IOException)
            {
                // Der Sitzungsprozess ist beendet oder der Name noch belegt; auf die nächste Sitzung warten.
                Thread.Sleep(1000);
            }
            catch (Exception error)
            {
                AppLog.Write($"Systemeingabe: {error.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private static StreamWriter? _writer;
    private static long _probeAt;
    private static bool _failed;

    /// <summary>Sendet an den hoch berechtigten Dienstkanal; false, wenn keiner erreichbar ist.</summary>
    public static bool TrySend(string line)
    {
        try
        {
            if (_writer == null)
            {
                var now = Environment.TickCount64;
                if (now < _probeAt) return false;
                _probeAt = now + 2000;
                if (!Exists()) return false;
                var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                client.Connect(400);
                _writer = new StreamWriter(client) { AutoFlush = true };
                _failed = false;
                AppLog.Write("Administratorfenster werden über den Dienst bedient.");
            }
            _writer.WriteLine(line);
            return true;
        }
        catch (Exception error)
        {
            try { _writer?.Dispose(); } catch (Exception) { /* die Leitung ist schon gebrochen */ }
            _writer = null;
            _probeAt = Environment.TickCount64 + 2000;
            if (!_failed) { _failed = true; AppLog.Write($"Systemeingabe: {error.Message}"); }
            return false;
        }
    }

    internal static bool Exists()
    {
        try
        {
            return Directory.GetFiles(@"\\.\pipe\").Any(
                path => path.EndsWith(@"\" + PipeName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }

    /// <summary>Systemverwaltung, Administratoren und die angemeldete Sitzung schreiben; sonst niemand.</summary>
    internal static NamedPipeServerStream CreateServer()
    {
        var access = new PipeSecurity();
        var all = PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                  PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
                  PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                  PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions;
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            all, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 65536, 65536, access);
    }
}
