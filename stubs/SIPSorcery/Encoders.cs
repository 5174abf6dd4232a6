// Stand-in for the SIPSorcery WebRTC library (SIPSorceryMedia.Encoders), which is not served; it
// lets the project's code run. There is no VP8 encoder here: a raw frame is checked and handed on
// unencoded, with its duration converted to the 90 kHz RTP clock.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

/// <summary>A video source fed with raw frames by the caller.</summary>
public sealed class VideoEncoderEndPoint : IDisposable
{
    private static readonly List<VideoFormat> Supported = [new VideoFormat(VideoCodecsEnum.VP8, 96)];
    private VideoFormat? _format;
    private bool _disposed;

    /// <summary>Raised for every frame once a format is set.</summary>
    public event EncodedSampleDelegate? OnVideoSourceEncodedSample;

    /// <summary>The formats this source can send, for the offer.</summary>
    public List<VideoFormat> GetVideoSourceFormats() => [.. Supported];

    /// <summary>The format the peer agreed to; frames before this are dropped.</summary>
    public void SetVideoSourceFormat(VideoFormat format)
    {
        if (!Supported.Contains(format)) throw new ArgumentException("Unsupported video format.", nameof(format));
        _format = format;
    }

    /// <summary>Hands on one raw frame of width × height pixels.</summary>
    public void ExternalVideoSourceRawSample(uint durationMilliseconds, int width, int height, byte[] sample,
        VideoPixelFormatsEnum pixelFormat)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (width <= 0 || height <= 0 || sample.Length != (long)width * height * 3)
            throw new ArgumentException("Frame size does not match its dimensions.", nameof(sample));
        if (_format is not { } format) return;
        OnVideoSourceEncodedSample?.Invoke(durationMilliseconds * (uint)(format.ClockRate / 1000), sample);
    }

    public void Dispose()
    {
        _disposed = true;
        OnVideoSourceEncodedSample = null;
    }
}
