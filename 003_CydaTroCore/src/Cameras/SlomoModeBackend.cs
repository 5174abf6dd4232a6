namespace CydaTro.Core.Cameras;

/// <summary>A capture mode asked of the webcam driver: size, pixel format (e.g. MJPG) and frame rate.</summary>
public sealed record VideoModeRequest(int Width, int Height, string Format, double Fps);

/// <summary>One decoded frame: arrival on the monotonic clock, driver sequence and a hash of its pixels.</summary>
public sealed record DecodedModeFrame(TimeSpan Arrival, long Sequence, int Width, int Height, string? ContentHash);

/// <summary>The webcam as slow-motion negotiation drives it.</summary>
public interface ISlomoModeBackend
{
    /// <summary>False when the driver declines the mode.</summary>
    Task<bool> ApplyAsync(VideoModeRequest mode, CancellationToken ct);

    /// <summary>The next decoded frame, or null when the camera cannot be read.</summary>
    Task<DecodedModeFrame?> ReadAsync(CancellationToken ct);
}
