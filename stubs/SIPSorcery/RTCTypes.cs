namespace SIPSorcery.Net;

// Stands in for SIPSorcery's WebRTC data channels: the descriptions, candidates and settings that
// pass between the two sides. Here the description is a short text with a session token and the
// channel labels, and a candidate names one TCP address of the offering side.

public sealed class RTCConfiguration
{
    // Accepted and ignored: the direct path here uses no STUN or TURN.
    public List<RTCIceServer> iceServers { get; set; } = [];
}

public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
    public string username { get; set; } = "";
    public string credential { get; set; } = "";
}

public enum RTCSdpType
{
    offer,
    answer,
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public enum SetDescriptionResultEnum
{
    OK,
    Invalid,
}

// Example candidate: "candidate:1 1 tcp 1 127.0.0.1 50123 typ host".
public sealed class RTCIceCandidate
{
    public string candidate { get; init; } = "";
    public string sdpMid { get; init; } = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string sdpMid { get; set; } = "";
    public int sdpMLineIndex { get; set; }
}

public sealed class RTCDataChannelInit
{
    // Every channel is ordered here, since all of them share one TCP stream.
    public bool ordered { get; set; }
}

public enum RTCDataChannelState
{
    connecting,
    open,
    closed,
}
