using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace CysaLix.Tests;

public class RelaySocketTests
{
    [Fact]
    public async Task ProbeShowsTheSha256FingerprintOfTheRelayCertificate()
    {
        var (port, certificate) = ListenWithTls();
        var shown = await RelaySocket.Probe($"https://127.0.0.1:{port}");
        // Expected form: 32 upper-case hex pairs separated by single spaces.
        var expected = string.Join(" ", SHA256.HashData(certificate.RawData).Select(part => part.ToString("X2")));
        Assert.Equal(expected, shown);
    }

    [Fact]
    public async Task ConnectWithAnotherPinnedFingerprintIsRefusedBeforeOpening()
    {
        var (port, _) = ListenWithTls();
        var opened = false;
        string? reason = null;
        var closed = false;
        var socket = new RelaySocket
        {
            OnOpen = () => opened = true,
            OnClose = message => { closed = true; reason = message; },
        };
        // This pin does not match the fresh certificate.
        await socket.Connect(new Uri($"wss://127.0.0.1:{port}/ws?role=host"), new string('0', 64));
        // The refusal must come through OnClose with a reason, and OnOpen must never fire.
        Assert.True(closed);
        Assert.False(opened);
        Assert.NotNull(reason);
    }

    // A TLS listener for one WebSocket upgrade, with a fresh self-signed certificate.
    private static (int Port, X509Certificate2 Certificate) ListenWithTls()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", signer, HashAlgorithmName.SHA256);
        // Valid from a day before to a day after now, so small clock differences do not matter.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The PKCS#12 round trip gives the certificate a private key that SslStream can use for
        // the server side.
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            // Only one connection is served; the listener stops after the first accept.
            listener.Stop();
            using var tls = new SslStream(client.GetStream());
            try
            {
                await tls.AuthenticateAsServerAsync(certificate);
                using var reader = new StreamReader(tls);
                var offered = "";
                // Header lines run up to the empty line that ends the request.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) offered = line[18..].Trim();
                // The accept value the WebSocket handshake requires: SHA-1 of the offered key plus
                // the fixed suffix, in Base64.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(offered + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await tls.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            }
            // A refused pin aborts the handshake from the client's side.
            catch (Exception error) when (error is AuthenticationException or IOException) { }
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, certificate);
    }
}
