// Stand-in for the SIPSorcery WebRTC library (SIPSorcery.Net), which is not served; it lets the
// project's code run. The peer writes a real SDP offer for its tracks and reads the answer's
// video payload types, but it has no ICE/DTLS/SRTP transport: after the answer it reports the
// connection as failed, and video it is given goes nowhere.
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>The direction a track is sent in.</summary>
public enum MediaStreamStatusEnum { SendOnly }

/// <summary>Connection states of a peer.</summary>
public enum RTCPeerConnectionState { @new, connecting, connected, failed, closed }

/// <summary>Offer or answer.</summary>
public enum RTCSdpType { offer, answer }

/// <summary>Outcome of applying a remote description.</summary>
public enum SetDescriptionResultEnum { OK, Error }

/// <summary>A session description and its kind.</summary>
public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

/// <summary>A local video track with the formats it can send.</summary>
public sealed class MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status)
{
    public List<VideoFormat> Formats { get; } = formats;
    public MediaStreamStatusEnum StreamStatus { get; } = status;
}

/// <summary>A WebRTC peer connection that sends video.</summary>
public sealed class RTCPeerConnection
{
    private readonly List<MediaStreamTrack> _tracks = [];
    private RTCPeerConnectionState _state = RTCPeerConnectionState.@new;

    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public MediaStreamTrack addTrack(MediaStreamTrack track)
    {
        _tracks.Add(track);
        return track;
    }

    /// <summary>An SDP offer with one video section per track.</summary>
    public RTCSessionDescriptionInit createOffer()
    {
        var sdp = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {Random.Shared.NextInt64(1, long.MaxValue)} 1 IN IP4 0.0.0.0\r\n")
            .Append("s=-\r\nt=0 0\r\n");
        foreach (var (track, index) in _tracks.Select((t, i) => (t, i)))
        {
            sdp.Append($"m=video 9 UDP/TLS/RTP/SAVPF {string.Join(' ', track.Formats.Select(f => f.FormatID))}\r\n")
               .Append("c=IN IP4 0.0.0.0\r\n")
               .Append($"a=mid:{index}\r\n");
            foreach (var format in track.Formats)
                sdp.Append($"a=rtpmap:{format.FormatID} {format.Codec}/{format.ClockRate}\r\n");
            sdp.Append(track.StreamStatus == MediaStreamStatusEnum.SendOnly ? "a=sendonly\r\n" : "a=sendrecv\r\n");
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        if (description.type != RTCSdpType.offer) throw new ArgumentException("Only a local offer is supported.");
        SetState(RTCPeerConnectionState.connecting);
        return Task.CompletedTask;
    }

    /// <summary>Reads the answer's video payload types and reports the agreed formats.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (description.type != RTCSdpType.answer || _state != RTCPeerConnectionState.connecting)
            return SetDescriptionResultEnum.Error;
        var accepted = description.sdp.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("m=video ", StringComparison.Ordinal))
            .SelectMany(line => line.Split(' ').Skip(3))
            .Select(id => int.TryParse(id, out var value) ? value : -1)
            .ToHashSet();
        var formats = _tracks.SelectMany(t => t.Formats).Where(f => accepted.Contains(f.FormatID)).ToList();
        if (formats.Count == 0) return SetDescriptionResultEnum.Error;
        OnVideoFormatsNegotiated?.Invoke(formats);
        // No media transport exists in this stand-in, so the connection cannot come up.
        SetState(RTCPeerConnectionState.failed);
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Sends one encoded sample; without a transport nothing leaves this peer.</summary>
    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        if (_state == RTCPeerConnectionState.closed) throw new InvalidOperationException("Peer connection is closed.");
    }

    public void close() => SetState(RTCPeerConnectionState.closed);

    private void SetState(RTCPeerConnectionState state)
    {
        if (_state == state) return;
        _state = state;
        onconnectionstatechange?.Invoke(state);
    }
}
