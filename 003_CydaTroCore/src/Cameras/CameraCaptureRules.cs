/*
 * Pure rules for camera capture: whether a saved master file is accepted, whether a capture
 * request is newer than the last started one, and how reconnects back off.
 */
namespace CydaTro.Core.Cameras;

public readonly record struct CameraRetryPlan(
    CameraRetryAction Action,
    int Attempt,
    int DelayMs);

public static class CameraCaptureRules
{
    public const long MinimumMasterBytes = 100 * 1024;

    /// <summary>
    /// Checks run in a fixed order (live view, missing file, size), so a live-view frame is refused
    /// as a preview even when it exists and is large enough.
    /// </summary>
    public static CameraMasterDecision AcceptMaster(
        bool fileExists,
        long bytes,
        bool fromLiveView = false) =>
        fromLiveView
            ? new(false, CameraMasterRefusal.PreviewNotAllowed)
            : !fileExists
                ? new(false, CameraMasterRefusal.MissingFile)
                : bytes < MinimumMasterBytes
                    ? new(false, CameraMasterRefusal.TooSmall)
                    : new(true, CameraMasterRefusal.None);

    /// <summary>
    /// Only a strictly greater sequence passes, so repeating the last started number is refused.
    /// </summary>
    public static bool AllowCapture(long requestedSequence, long? lastStartedSequence) =>
        !lastStartedSequence.HasValue ||
        requestedSequence > lastStartedSequence.Value;

    public static CameraRetryPlan PlanReconnect(
        int attempt,
        int maxAttempts = 3,
        int baseDelayMs = 750)
    {
        if (attempt >= maxAttempts)
            return new(CameraRetryAction.FallbackToUvc, attempt, 0);

        // Delay doubles from the base: with the defaults, attempts 0, 1 and 2 wait 750, 1500 and
        // 3000 ms. Attempt 3 falls back to UVC, so the 5000 ms cap only matters when maxAttempts
        // is above 3.
        var delay = baseDelayMs * (int)Math.Pow(2, Math.Max(0, attempt));
        return new(
            CameraRetryAction.Retry,
            attempt + 1,
            Math.Min(delay, 5000));
    }
}
