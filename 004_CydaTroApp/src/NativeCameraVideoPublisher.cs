/*
 * Publishes JPEG camera frames as live video to a WHIP endpoint over a WebRTC peer connection. The
 * constructor adds a send-only track and wires the encoder's output into the peer. StartAsync
 * hands the peer to the WHIP client, and Send then decodes, downscales and feeds frames to the
 * encoder. Send, format negotiation and Dispose share one lock, so the encoder is never used after
 * disposal. Dispose then deletes the WHIP session in the background.
 */
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace CydaTro.App;

/// <summary>One active WHIP viewer. The mutable track and formats are never shared.</summary>
internal sealed class NativeCameraVideoPublisher : IDisposable {
    private readonly RTCPeerConnection _peer;
    private readonly VideoEncoderEndPoint _encoder;
    private readonly HttpClient _http;
    private readonly WhipWhepClient _whip;
    private readonly string _token;
    /// <summary>
    /// Volatile because the peer's state callback and Dispose write these flags while Send reads
    /// them outside the lock.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _disposed;
    private readonly object _encoderGate = new();

    internal bool Connected => _connected && !_disposed;

    internal NativeCameraVideoPublisher(string token) {
        _token = token;
        // Redirects are not followed, and each request gives up after 10 seconds.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        _whip = new WhipWhepClient(_http);
        _peer = new RTCPeerConnection();
        _encoder = new VideoEncoderEndPoint();
        _ = _peer.addTrack(new MediaStreamTrack(_encoder.GetVideoSourceFormats(), MediaStreamStatusEnum.SendOnly));
        _peer.OnVideoFormatsNegotiated += negotiated;
        _encoder.OnVideoSourceEncodedSample += _peer.SendVideo;
        // Any state other than connected clears the flag, so Send drops frames until the peer
        // reconnects.
        _peer.onconnectionstatechange += state => _connected = state == RTCPeerConnectionState.connected;
    }

    internal async Task StartAsync(string endpoint, CancellationToken ct) {
        // Only https addresses without user info pass; an http address throws.
        if(new Uri(endpoint) is not
            { Scheme: "https", UserInfo.Length: 0 }) throw new InvalidOperationException("video_endpoint_refused");
        await _whip.PublishAsync(_peer, endpoint, _token, ct);
    }

    internal void Send(byte[] jpeg, uint durationMs) {
        if(!Connected) return;
        using var ms = new MemoryStream(jpeg);
        var frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // The long cast keeps the product from overflowing: 4000x4000 passes at exactly
        // 16,000,000, while 4001x4000 throws.
        if((long)frame.PixelWidth * frame.PixelHeight > 16_000_000) throw new InvalidOperationException("video_frame_too_large");
        BitmapSource source = frame;
        // Caps the longer side at 1280: 1920x1080 scales by 0.667 to 1280x720, and smaller frames
        // keep their size.
        var scale = Math.Min(1.0, 1280d / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if(scale < 1) source = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
        var bgr = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        var stride = bgr.PixelWidth * 3;
        var pixels = new byte[stride * bgr.PixelHeight];
        bgr.CopyPixels(pixels, stride, 0);
        lock(_encoderGate) {
            // Checked again under the lock because Dispose may run while the frame decodes; the
            // duration is clamped to 1 to 1000 ms.
            if(Connected)
                _encoder.ExternalVideoSourceRawSample(Math.Clamp(durationMs, 1u, 1_000u), bgr.PixelWidth, bgr.PixelHeight, pixels, VideoPixelFormatsEnum.Bgr);
        }
    }

    public void Dispose() {
        lock(_encoderGate) {
            if(_disposed) return;
            _disposed = true;
            _connected = false;
            _peer.close();
            _encoder.Dispose();
        }
        // Runs without waiting, outside the lock.
        _ = DeleteAsync();
    }

    private async Task DeleteAsync() {
        try {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _whip.DeleteAsync(_token, timeout.Token);
        } catch { }
        finally { _whip.Dispose(); _http.Dispose(); }
    }

    private void negotiated(List<VideoFormat> formats) {
        lock(_encoderGate) {
            // The first negotiated format is used, and an empty list changes nothing.
            if(!_disposed && formats.Count > 0) _encoder.SetVideoSourceFormat(formats[0]);
        }
    }
}
