namespace SIPSorcery.Net;

// Stands in for SIPSorcery's WebRTC data channel. Instead of an SCTP stream, a channel is an index
// into the one TCP connection of its RTCPeerConnection; its messages go out as frames in a shared
// send queue, and bufferedAmount counts its bytes still in that queue.
public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _connection;
    private long _buffered;

    internal RTCDataChannel(RTCPeerConnection connection, string label, int index)
    {
        _connection = connection;
        this.label = label;
        Index = index;
    }

    public event Action? onopen;
    // The channel, its index on the connection, and the message.
    public event Action<RTCDataChannel, int, byte[]>? onmessage;

    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);
    internal int Index { get; }

    public void send(byte[] data, int offset, int count)
    {
        if (readyState != RTCDataChannelState.open)
        {
            throw new InvalidOperationException($"Kanal {label} ist {readyState}.");
        }

        Interlocked.Add(ref _buffered, count);
        _connection.Queue(this, data.AsSpan(offset, count));
    }

    internal void Written(int count) => Interlocked.Add(ref _buffered, -count);

    internal void Opened() => onopen?.Invoke();

    internal void Receive(byte[] data) => onmessage?.Invoke(this, Index, data);
}
