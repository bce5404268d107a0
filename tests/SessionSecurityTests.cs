using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace CysaLix.Tests;

public class SessionSecurityTests
{
    [Fact]
    public async Task LanViewerIsAdmittedOnlyWithTheSessionPassword()
    {
        // Both joins run at the same time, each on its own listener.
        var right = JoinLan("ABCD2345", "ABCD2345");
        var wrong = JoinLan("ABCD2345", "ABCD2346");
        Assert.IsType<WireMessage.Joined>(await right);
        var error = Assert.IsType<WireMessage.ProtocolError>(await wrong);
        // The exact German message is checked, since it is what the viewer sees.
        Assert.Equal("Passwort ist falsch.", error.Message);
    }

    [Fact]
    public void HostAndViewerWithTheSamePasswordShareSealedMessagesAndFrames()
    {
        var host = new SessionCrypto();
        var viewer = new SessionCrypto();
        var answer = viewer.AcceptOffer(host.StartOffer(), "ABCD2345");
        var confirm = host.FinishAnswer(answer.PublicKey, answer.Mac, "ABCD2345");
        // The host is ready after FinishAnswer, but the viewer only after Confirm.
        Assert.False(viewer.Ready);
        viewer.Confirm(confirm, "ABCD2345");
        Assert.True(host.Ready);
        Assert.True(viewer.Ready);

        var frame = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
        // Frames go host to viewer and JSON goes viewer to host, so one key serves both
        // directions.
        Assert.Equal(frame, viewer.OpenFrame(host.SealFrame(frame)));
        var json = new WireMessage.Control(true).JsonString();
        var sealedMessage = viewer.SealJson(Encoding.UTF8.GetBytes(json));
        Assert.Equal(json, host.OpenJson(sealedMessage.Nonce, sealedMessage.Data));
    }

    [Fact]
    public void FieldsOfAnotherKindGiveNullOrDefaultsInsteadOfThrowing()
    {
        Assert.Null(WireMessage.Parse("{\"type\":5}"));
        // The string "true" is not a JSON boolean, so the result is false.
        Assert.False(Assert.IsType<WireMessage.Control>(WireMessage.Parse("{\"type\":\"control\",\"enabled\":\"true\"}")).Enabled);
        var ice = Assert.IsType<WireMessage.IceConfigMessage>(WireMessage.Parse("{\"type\":\"ice_config\",\"stun\":[1,\"stun:relay.test:3478\"]}"));
        // The number is skipped and only the string entry is kept.
        Assert.Equal(["stun:relay.test:3478"], ice.Stun);
    }

    [Fact]
    public void ViewerWithAnotherPasswordIsRefusedByTheHost()
    {
        var host = new SessionCrypto();
        var viewer = new SessionCrypto();
        var answer = viewer.AcceptOffer(host.StartOffer(), "ABCD2346");
        var error = Assert.Throws<SessionException>(() => host.FinishAnswer(answer.PublicKey, answer.Mac, "ABCD2345"));
        Assert.Contains("Passwort", error.Message);
        // A refused answer leaves the host without any key.
        Assert.False(host.Ready);
    }

    [Fact]
    public void AlteredFrameDoesNotOpenAndNothingIsSealedAfterReset()
    {
        var host = new SessionCrypto();
        var viewer = new SessionCrypto();
        var answer = viewer.AcceptOffer(host.StartOffer(), "pw");
        viewer.Confirm(host.FinishAnswer(answer.PublicKey, answer.Mac, "pw"), "pw");
        var frame = host.SealFrame([1, 2, 3]);
        // Flipping a bit in the tag must make authentication fail.
        frame[^1] ^= 1;
        Assert.Throws<SessionException>(() => viewer.OpenFrame(frame));
        host.Reset();
        Assert.False(host.Ready);
        Assert.Throws<SessionException>(() => host.SealFrame([1, 2, 3]));
    }

    [Fact]
    public void RelayMatchesTheMadeVerifierOnlyWithTheRightPassword()
    {
        // The relay splits the verifier and sends rounds and salt as its auth_challenge.
        var parts = PasswordVerifier.Make("ABCD2345")!.Split('$');
        var rounds = int.Parse(parts[1]);
        Assert.Equal(parts[3], PasswordVerifier.Answer("ABCD2345", rounds, parts[2]));
        Assert.NotEqual(parts[3], PasswordVerifier.Answer("ABCD2346", rounds, parts[2]));
    }

    [Fact]
    public void BrokenChallengeHasNoAnswer()
    {
        // A salt that is not Base64 gives null instead of throwing.
        Assert.Null(PasswordVerifier.Answer("ABCD2345", 1000, "kein Base64!"));
        // Zero rounds are refused as well.
        Assert.Null(PasswordVerifier.Answer("ABCD2345", 0, "AAAAAAAAAAAAAAAAAAAAAA=="));
    }

    /// <summary>A viewer joins a LanSocket host with the typed password; returns the host's reply to auth.</summary>
    private static async Task<WireMessage?> JoinLan(string password, string typed)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Bounds the whole exchange, so a stalled host fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var viewer = new ClientWebSocket();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The connect is started before the accept, because the upgrade needs both sides.
            var connecting = viewer.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws?role=viewer&code=123456"), timeout.Token);
            var host = new LanSocket(await listener.AcceptTcpClientAsync(timeout.Token));
            // The host counts as ready as soon as auth passes.
            host.OnAuthed = host.MarkReady;
            host.Start("123456", password);
            await connecting;
            var challenge = Assert.IsType<WireMessage.AuthChallenge>(await Receive(viewer, timeout.Token));
            var verifier = PasswordVerifier.Answer(typed, challenge.Rounds, challenge.Salt)!;
            var auth = Encoding.UTF8.GetBytes(new WireMessage.Auth(verifier).JsonString());
            await viewer.SendAsync(auth, WebSocketMessageType.Text, true, timeout.Token);
            var reply = await Receive(viewer, timeout.Token);
            host.Close();
            return reply;
        }
        finally
        {
            listener.Stop();
        }
    }

    private static async Task<WireMessage?> Receive(ClientWebSocket socket, CancellationToken token)
    {
        // A message may span several receives; they are joined until EndOfMessage.
        var buffer = new byte[4096];
        var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return WireMessage.Parse(Encoding.UTF8.GetString(text.ToArray()));
    }
}
