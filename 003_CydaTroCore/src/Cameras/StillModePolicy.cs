/*
 * Chooses preview and still-capture modes from a camera's advertised modes, taking the most pixels
 * for both while requiring preview to run at 20 fps or more at a resolution not marked unstable.
 * It also reports whether preview fell below the largest preview resolution, with a status message
 * explaining why.
 */
namespace CydaTro.Core.Cameras;

public sealed record CameraMode(int Width, int Height, double FrameRate, string Subtype)
{
    /// <summary>
    /// Multiplies in long so large dimensions cannot overflow int.
    /// </summary>
    public long Pixels => (long)Width * Height;
}

public sealed record CameraModeChoice(CameraMode? Preview, CameraMode? Still, bool PreviewBelowStill,
    bool LowFallback, string? Reason);

public static class StillModePolicy
{
    public const double MinPreviewFps = 20;

    public static CameraModeChoice Choose(
        IReadOnlyList<CameraMode> previewModes,
        IReadOnlyList<CameraMode> photoModes,
        IReadOnlySet<(int Width, int Height)>? unstable = null)
    {
        unstable ??= new HashSet<(int, int)>();
        var maxPreviewPixels = previewModes.Count == 0 ? 0 : previewModes.Max(m => m.Pixels);
        // Highest resolution among fast enough, stable modes; a higher frame rate breaks ties.
        var preview = previewModes
            .Where(m => m.FrameRate >= MinPreviewFps && !unstable.Contains((m.Width, m.Height)))
            .OrderByDescending(m => m.Pixels)
            .ThenByDescending(m => m.FrameRate)
            .FirstOrDefault();
        // Uses preview modes when no photo modes exist; at equal pixels MJPG or JPEG wins, since
        // true sorts above false.
        var still = (photoModes.Count > 0 ? photoModes : previewModes)
            .OrderByDescending(m => m.Pixels)
            .ThenByDescending(m => IsCameraEncoded(m.Subtype))
            .FirstOrDefault();
        // Example: 1920x1080@15 and 1280x720@30 give preview 1280x720 with lowFallback true.
        var lowFallback = preview is not null && preview.Pixels < maxPreviewPixels &&
                          previewModes.Where(m => m.Pixels > preview.Pixels)
                              .All(m => m.FrameRate < MinPreviewFps || unstable.Contains((m.Width, m.Height)));
        var reason = preview is null ? "Geen previewmodus met voldoende fps"
            : preview.Pixels < maxPreviewPixels
                ? $"Preview {preview.Width}x{preview.Height}@{preview.FrameRate:0}: hogere modi onder {MinPreviewFps} fps of instabiel"
                : null;
        return new(preview, still, still is not null && preview is not null &&
                                  still.Pixels > preview.Pixels, lowFallback, reason);
    }

    public static bool IsCameraEncoded(string subtype) =>
        subtype.Equals("MJPG", StringComparison.OrdinalIgnoreCase) ||
        subtype.Equals("JPEG", StringComparison.OrdinalIgnoreCase);
}
