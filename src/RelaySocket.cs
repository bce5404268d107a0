/*
 * Opens a WebSocket to the relay, delivers its text and binary messages to callbacks and ends
 * through a single close path. Connect checks the server certificate in Validate, either against a
 * 64-character pin or against the normal policy, waits up to 20 seconds, raises OnOpen and then
 * starts ReceiveLoop unless the socket is only probing. Sends run one at a time behind a
 * semaphore. Any close, cancellation or socket error ends in Fail, which cancels the shared token,
 * aborts the socket and raises OnClose once. Probe uses a probing instance only to read the
 * certificate fingerprint.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CysaLix;

// Die WebSocket-Verbindung zum Relay, wahlweise an den Fingerabdruck seines Zertifikats gebunden.
public sealed class RelaySocket : System.IAsyncDisposable
{
    /// <summary>
    /// One permit, so each SendAsync waits until the previous send has finished.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private ClientWebSocket _socket;
    /// <summary>
    /// Fail cancels this token; the pending connect and all sends and receives use it.
    /// </summary>
    private CancellationTokenSource _life;
    private string _pin;
    private bool _probing;
    private bool _opened;
    /// <summary>
    /// Makes Fail one-shot: after it is set, later failures on this instance neither cancel again
    /// nor raise OnClose.
    /// </summary>
    private bool _finished;

    public System.Action OnOpen { get; set; }
    public System.Action<string> OnText { get; set; }
    public System.Action<byte[]> OnData { get; set; }
    public System.Action<string> OnClose { get; set; }

    // Der SHA-256-Fingerabdruck des zuletzt gesehenen Serverzertifikats.
    public string CapturedFingerprint { get; private set; }

    public async Task Connect(Uri url, string pin, bool probing = false)
    {
        // A null pin becomes empty. If the normalized form is null or not 64 characters long, the
        // hex length of a SHA-256 hash, no pin is kept and the normal certificate check applies.
        _pin = FingerprintFormat.Normalize(pin ?? "");
        if (_pin?.Length != 64)
        {
            _pin = null;
        }

        _probing = probing;
        _life = new CancellationTokenSource();
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.RemoteCertificateValidationCallback = Validate;
        _socket = socket;

        using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The linked token ends the connect after 20 seconds, or as soon as Close cancels _life.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(connectTimeout.Token, _life.Token);
        try
        {
            await socket.ConnectAsync(url, linked.Token);
        }
        catch (System.Exception ex)
        {
            // Only a failure before the socket was ever opened passes its message on; after that,
            // OnClose receives null.
            Fail(_opened ? null : ex.Message);
            return;
        }

        _opened = true;
        OnOpen?.Invoke();
        // A probe stops after the handshake and never reads messages; Probe closes it.
        if (_probing)
        {
            return;
        }

        // Not awaited; the loop reports its end through Fail.
        _ = ReceiveLoop();
    }

    // Ein Sender gleichzeitig verkraftet der Treiber nicht.
    public void Send(string text) => SendAsync(System.Text.Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

    public void Send(byte[] data) => SendAsync(data, WebSocketMessageType.Binary);

    public void Close() => Fail(null);

    // Holt den Fingerabdruck des Relay-Zertifikats, ohne eine Sitzung aufzubauen.
    public static async Task<string> Probe(string serverUrl)
    {
        var socket = new RelaySocket { _probing = true };
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reaching OnOpen means the TLS handshake passed Validate, which has already captured the
        // fingerprint. The Close call then raises OnClose, whose second TrySetResult has no
        // effect.
        socket.OnOpen = () =>
        {
            if (socket.CapturedFingerprint != null)
            {
                done.TrySetResult(FingerprintFormat.Display(socket.CapturedFingerprint));
            }

            socket.Close();
        };
        // This also covers a connect that failed before any certificate was seen, which ends as a
        // SessionException.
        socket.OnClose = _ =>
        {
            if (socket.CapturedFingerprint != null)
            {
                done.TrySetResult(FingerprintFormat.Display(socket.CapturedFingerprint));
            }
            else
            {
                done.TrySetException(new SessionException("Kein Zertifikat vom Relay erhalten."));
            }
        };

        await socket.Connect(new Uri(RelayAddress.WebsocketBase(serverUrl) + "/ws?role=probe"), null, probing: true);
        // Waits at most 8 seconds for either callback.
        var completed = await Task.WhenAny(done.Task, Task.Delay(8000));
        socket.Close();
        if (completed != done.Task)
        {
            // On timeout, a fingerprint captured during the handshake is still returned.
            return socket.CapturedFingerprint != null
                ? FingerprintFormat.Display(socket.CapturedFingerprint)
                : throw new SessionException("Kein Zertifikat vom Relay erhalten.");
        }

        return await done.Task;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        var socket = _socket;
        var life = _life;
        // When the socket is missing or not open, the message is dropped without an error.
        if (socket == null || life == null || socket.State != WebSocketState.Open)
        {
            return;
        }
        try
        {
            await _send.WaitAsync(life.Token);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(data), type, endOfMessage: true, life.Token);
            }
            finally
            {
                _send.Release();
            }
        }
        catch (System.Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            // Cancellation or socket errors close the whole connection; any other exception faults
            // the returned task, which Send does not await.
            Fail(null);
        }
    }

    private async Task ReceiveLoop()
    {
        var socket = _socket;
        var life = _life;
        if (socket == null || life == null)
        {
            return;
        }

        // Frames are read in 64 KiB pieces and joined in message until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!life.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Fail(null);
                        return;
                    }

                    // A message may hold at most 8 MiB. Exactly 8 MiB still passes, while one more
                    // byte ends the connection with "Nachricht ist zu groß.".
                    if (message.Length + result.Count > 8L * 1024 * 1024)
                    {
                        Fail("Nachricht ist zu groß.");
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var payload = message.ToArray();
                // The type of the last frame decides between text and binary.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    OnText?.Invoke(System.Text.Encoding.UTF8.GetString(payload));
                }
                else
                {
                    OnData?.Invoke(payload);
                }
            }
        }
        catch (System.Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            Fail(_opened ? null : ex.Message);
        }
    }

    private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (certificate != null)
        {
            // Lowercase hex of the SHA-256 over the raw certificate bytes, kept even when
            // validation then fails.
            string fingerprint = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).ToLowerInvariant();
            CapturedFingerprint = fingerprint;
            // A probe accepts any certificate. A pin replaces the chain check entirely, so a
            // matching fingerprint is accepted even with policy errors. Without a certificate or a
            // pin, only an error-free policy result passes.
            if (_probing)
            {
                return true;
            }
            if (_pin != null)
            {
                return _pin == fingerprint;
            }
        }

        return errors == SslPolicyErrors.None;
    }

    private void Fail(string message)
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        // The token is cancelled before the abort so pending sends and the receive loop stop.
        // OnClose is raised last, with the given message or null.
        try { _life?.Cancel(); } catch (ObjectDisposedException) { }
        try { _socket?.Abort(); } catch (WebSocketException) { }
        OnClose?.Invoke(message);
    }
}
