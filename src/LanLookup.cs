using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace CysaLix;

/// <summary>Findet im lokalen Netz die passende Sitzung anhand ihres Codes.</summary>
public static class LanLookup
{
    public const string ServiceType = "_amjocosv._tcp";

    public static async Task<Uri?> Find(string code, TimeSpan? timeout = null)
    {
        var wanted = IDFormat.Clean(code);
        var wait = timeout ?? TimeSpan.FromMilliseconds(1400);
        var found = new TaskCompletionSource<Uri?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var discovery = new ServiceDiscovery();
        discovery.ServiceInstanceDiscovered += (_, args) =>
        {
            var uri = Endpoint(args, wanted);
            if (uri != null) found.TrySetResult(uri);
        };
        discovery.QueryServiceInstances(ServiceType);
        var whenDone = await Task.WhenAny(found.Task, Task.Delay(wait));
        return whenDone == found.Task ? await found.Task : null;
    }

    private static Uri? Endpoint(ServiceInstanceDiscoveryEventArgs args, string code)
    {
        var message = args.Message;
        if (message == null) return null;
        // Der Code steht im TXT-Satz; der Diensttyp heißt überall gleich.
        string? owner = null;
        foreach (var txt in message.Answers.OfType<TXTRecord>())
        {
            var text = string.Join("", txt.Strings);
            if (!text.Contains("code=", StringComparison.OrdinalIgnoreCase)) continue;
            var value = text.Split("code=", 2, StringSplitOptions.None).LastOrDefault() ?? "";
            var end = value.IndexOfAny([' ', '\0']);
            if (end >= 0) value = value[..end];
            if (IDFormat.Clean(value) == code) owner = txt.Name.ToString();
        }
        if (owner == null) return null;
        ushort? port = null;
        string? host = null;
        foreach (var srv in message.Answers.OfType<SRVRecord>())
            if (NameMatches(srv.Name.ToString(), owner)) { port = srv.Port; host = srv.Target.ToString().TrimEnd('.'); }
        IPAddress? address = null;
        foreach (var a in message.Answers.OfType<ARecord>())
            if (host == null || NameMatches(a.Name.ToString(), host)) address = a.Address;
        if (port is null) return null;
        var location = address?.ToString() ?? host;
        if (string.IsNullOrWhiteSpace(location)) return null;
        if (location.Contains(':')) location = $"[{location}]";
        return new Uri($"ws://{location}:{port}/ws?role=viewer&code={code}");
    }

    private static bool NameMatches(string left, string right) =>
        left.TrimEnd('.').Equals(right.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
}
