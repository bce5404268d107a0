using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace SIPSorcery.Net;

// Stands in for SIPSorcery's WebRTC peer connection with data channels. Instead of ICE, DTLS and
// SCTP, the offering side listens on TCP and hands out its addresses (loopback first) as host
// candidates; the answering side dials them one at a time in the order given and keeps the first
// that answers with the session token from the offer. All channels then share that one connection
// as frames: a 4-byte big-endian length, a 1-byte channel index, the message. STUN and TURN are
// ignored.
public sealed class RTCPeerConnection
{
    private const int Head = 5;
    private const int TokenSize = 16;
    // How long a dialled address or an accepted caller gets to present the token.
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private readonly List<RTCDataChannel> _channels = [];
    private readonly Channel<IPEndPoint> _candidates = Channel.CreateUnbounded<IPEndPoint>();
    private readonly Channel<(RTCDataChannel Channel, byte[] Frame)> _outgoing =
        Channel.CreateUnbounded<(RTCDataChannel, byte[])>();
    private readonly CancellationTokenSource _closing = new();
    private byte[] _token = RandomNumberGenerator.GetBytes(TokenSize);
    private List<string> _labels = [];
    private TcpListener? _listener;
    private TcpClient? _client;

    public RTCPeerConnection(RTCConfiguration configuration)
    {
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    // On the answering side, each channel named in the offer arrives here already open.
    public event Action<RTCDataChannel>? ondatachannel;

    public IReadOnlyList<RTCDataChannel> DataChannels
    {
        get
        {
            lock (_gate)
            {
                return _channels.ToArray();
            }
        }
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init)
    {
        lock (_gate)
        {
            var channel = new RTCDataChannel(this, label, _channels.Count);
            _channels.Add(channel);
            return Task.FromResult(channel);
        }
    }

    // Example offer: "token 3F2A…\nchannel media\nchannel control\nchannel files".
    public RTCSessionDescriptionInit createOffer()
    {
        var lines = new List<string> { "token " + Convert.ToHexString(_token) };
        foreach (var channel in DataChannels)
        {
            lines.Add("channel " + channel.label);
        }

        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = string.Join("\n", lines) };
    }

    public RTCSessionDescriptionInit createAnswer()
        => new() { type = RTCSdpType.answer, sdp = "token " + Convert.ToHexString(_token) };

    // Setting the own offer starts the listener and hands out its candidates.
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        if (description.type == RTCSdpType.offer)
        {
            Listen();
        }

        return Task.CompletedTask;
    }

    // An offer gives the token and labels and starts dialling; an answer must carry the own token.
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        string? token = null;
        var labels = new List<string>();
        foreach (var line in description.sdp.Split('\n'))
        {
            if (line.StartsWith("token "))
            {
                token = line["token ".Length..];
            }
            else if (line.StartsWith("channel "))
            {
                labels.Add(line["channel ".Length..]);
            }
        }

        if (token == null || token.Length != TokenSize * 2 || !token.All(Uri.IsHexDigit))
        {
            return SetDescriptionResultEnum.Invalid;
        }

        if (description.type == RTCSdpType.answer)
        {
            return token == Convert.ToHexString(_token) ? SetDescriptionResultEnum.OK : SetDescriptionResultEnum.Invalid;
        }

        _token = Convert.FromHexString(token);
        _labels = labels;
        _ = Dial();
        return SetDescriptionResultEnum.OK;
    }

    // Only "... tcp <priority> <address> <port> typ host" candidates are understood; others are
    // dropped.
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        var parts = candidate.candidate.Split(' ');
        if (parts.Length >= 6 && parts[2] == "tcp" && IPAddress.TryParse(parts[4], out var address)
            && ushort.TryParse(parts[5], out var port))
        {
            _candidates.Writer.TryWrite(new IPEndPoint(address, port));
        }
    }

    public void close()
    {
        _closing.Cancel();
        _listener?.Stop();
        lock (_gate)
        {
            _client?.Dispose();
        }

        Drop();
    }

    internal void Queue(RTCDataChannel channel, ReadOnlySpan<byte> data)
    {
        var frame = new byte[Head + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, data.Length);
        frame[4] = (byte)channel.Index;
        data.CopyTo(frame.AsSpan(Head));
        _outgoing.Writer.TryWrite((channel, frame));
    }

    private void Listen()
    {
        var listener = _listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        int number = 0;
        foreach (var address in HostAddresses())
        {
            onicecandidate?.Invoke(new RTCIceCandidate
            {
                candidate = $"candidate:{++number} 1 tcp 1 {address} {port} typ host",
                sdpMid = "0",
            });
        }

        _ = Accept(listener);
    }

    private static IEnumerable<IPAddress> HostAddresses()
    {
        yield return IPAddress.Loopback;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                {
                    yield return unicast.Address;
                }
            }
        }
    }

    private async Task Accept(TcpListener listener)
    {
        try
        {
            while (true)
            {
                _ = Admit(await listener.AcceptTcpClientAsync(_closing.Token));
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    // A caller is taken only with the right token, and gets the token back as its proof that it
    // reached this side.
    private async Task Admit(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            if (await Presents(stream) && Take(client))
            {
                await stream.WriteAsync(_token, _closing.Token);
                Start(stream, announce: false);
                return;
            }
        }
        catch (Exception)
        {
            // Silent or gone before the token arrived.
        }

        client.Dispose();
    }

    // The first candidate that connects and returns the token wins; the rest are not tried.
    private async Task Dial()
    {
        try
        {
            await foreach (var target in _candidates.Reader.ReadAllAsync(_closing.Token))
            {
                var client = new TcpClient(target.AddressFamily);
                try
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
                    wait.CancelAfter(Patience);
                    await client.ConnectAsync(target, wait.Token);
                    var stream = client.GetStream();
                    await stream.WriteAsync(_token, wait.Token);
                    if (await Presents(stream) && Take(client))
                    {
                        lock (_gate)
                        {
                            foreach (var label in _labels)
                            {
                                _channels.Add(new RTCDataChannel(this, label, _channels.Count));
                            }
                        }

                        Start(stream, announce: true);
                        return;
                    }
                }
                catch (Exception)
                {
                    // Not reachable, or not the offering side: the next candidate is tried.
                }

                client.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // Closed before any candidate connected.
        }
    }

    private async Task<bool> Presents(NetworkStream stream)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        wait.CancelAfter(Patience);
        var heard = new byte[TokenSize];
        await stream.ReadExactlyAsync(heard, wait.Token);
        return CryptographicOperations.FixedTimeEquals(heard, _token);
    }

    private bool Take(TcpClient client)
    {
        lock (_gate)
        {
            if (_client != null || _closing.IsCancellationRequested)
            {
                return false;
            }

            _client = client;
        }

        _listener?.Stop();
        return true;
    }

    // Every channel opens at once; the reader starts only after the answering side has announced
    // its channels.
    private void Start(NetworkStream stream, bool announce)
    {
        var channels = DataChannels;
        foreach (var channel in channels)
        {
            channel.readyState = RTCDataChannelState.open;
        }

        foreach (var channel in channels)
        {
            if (announce)
            {
                ondatachannel?.Invoke(channel);
            }
            else
            {
                channel.Opened();
            }
        }

        _ = Write(stream);
        _ = Read(stream, channels);
    }

    private async Task Write(NetworkStream stream)
    {
        try
        {
            await foreach (var (channel, frame) in _outgoing.Reader.ReadAllAsync(_closing.Token))
            {
                await stream.WriteAsync(frame, _closing.Token);
                channel.Written(frame.Length - Head);
            }
        }
        catch (Exception)
        {
            // Closed here or by the other side.
        }

        Drop();
    }

    private async Task Read(NetworkStream stream, IReadOnlyList<RTCDataChannel> channels)
    {
        var head = new byte[Head];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(head, _closing.Token);
                var data = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
                await stream.ReadExactlyAsync(data, _closing.Token);
                channels[head[4]].Receive(data);
            }
        }
        catch (Exception)
        {
            // Closed here or by the other side.
        }

        Drop();
    }

    private void Drop()
    {
        foreach (var channel in DataChannels)
        {
            channel.readyState = RTCDataChannelState.closed;
        }
    }
}
