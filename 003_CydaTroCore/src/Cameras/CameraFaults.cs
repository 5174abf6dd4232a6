using System;

namespace CydaTro.Core.Cameras;

/// <summary>
/// How the booth should react when the camera misbehaves. Kept apart from the abstract capture-retry rules
/// (<see cref="CameraCaptureRules"/>) so "what to do next" stays tunable per fault without touching capture timing.
/// </summary>
public enum CameraFaultKind
{
    /// <summary>No usable signal; ask again or fall back.</summary>
    Unknown,
    /// <summary>The camera is not connected / powered.</summary>
    Disconnected,
    /// <summary>The camera answered but has gone to sleep; waking it usually fixes it.</summary>
    Standby,
    /// <summary>The camera is briefly busy (shooting or writing); wait a moment, then retry.</summary>
    Busy,
    /// <summary>A shutter/capture attempt failed; one more try is reasonable.</summary>
    CaptureFailed,
    /// <summary>The camera did not answer in time.</summary>
    Timeout
}

/// <summary>
/// What the booth should do next after a camera fault: its own problem to decide, separate from the raw driver
/// transport and the abstract backoff in <see cref="CameraCaptureRules"/>.
/// </summary>
/// <param name="Kind">The classified fault.</param>
/// <param name="Action">"Retry" or "FallbackToUvc".</param>
/// <param name="DelayMs">Milliseconds to wait before the next attempt.</param>
/// <param name="Redetect">True when the camera should be looked up again before retrying.</param>
/// <param name="Wake">True when the camera may have been asleep and should be woken first.</param>
/// <param name="Message">Short customer-safe explanation.</param>
public sealed record CameraRecovery(
    CameraFaultKind Kind,
    CameraRetryAction Action,
    int DelayMs,
    bool Redetect,
    bool Wake,
    string Message);

/// <summary>
/// Policy that turns a fault (raw driver message) into a concrete next action.
/// Pure and deterministic; the abstract attempt/backoff rules live in <see cref="CameraCaptureRules"/>.
/// </summary>
public static class CameraFaults
{
    /// <summary>Maps a raw driver/adapter message to a fault kind with <see cref="CameraFaultKind.Unknown"/> fallback.</summary>
    public static CameraFaultKind Classify(string? message)
    {
        // A blank message is Unknown, which Plan still retries with a fresh lookup.
        if (string.IsNullOrWhiteSpace(message)) return CameraFaultKind.Unknown;
        var text = message.ToLowerInvariant();
        // Groups are tested in order and the first match wins: a message with both "disconnect"
        // and "timeout" is Disconnected, and "power off" is Standby only when no disconnect marker
        // appears.
        if (text.Contains("no camera") || text.Contains("not connected") || text.Contains("device removed")
            || text.Contains("disconnect") || text.Contains("geen camera") || text.Contains("kabel"))
            return CameraFaultKind.Disconnected;
        if (text.Contains("timeout") || text.Contains("timed out") || text.Contains("geen antwoord"))
            return CameraFaultKind.Timeout;
        if (text.Contains("standby") || text.Contains("stand-by") || text.Contains("sleep") || text.Contains("power off") || text.Contains("slaapstand"))
            return CameraFaultKind.Standby;
        if (text.Contains("busy") || text.Contains("in use") || text.Contains("bezet") || text.Contains("bezig"))
            return CameraFaultKind.Busy;
        // Any mention of "focus" counts as a failed capture, but only after the earlier groups
        // found nothing.
        if (text.Contains("capture failed") || text.Contains("focus") || text.Contains("shutter") || text.Contains("opname mislukt"))
            return CameraFaultKind.CaptureFailed;
        return CameraFaultKind.Unknown;
    }

    /// <summary>
    /// Decide the next action for <paramref name="attempt"/> of <paramref name="maxAttempts"/>:
    /// retry (with the delay and refresh hints from the fault) or fall back.
    /// </summary>
    public static CameraRecovery Plan(CameraFaultKind kind, int attempt, int maxAttempts = 3)
    {
        // The attempt budget is checked before the fault kind, so once the backoff says fall back,
        // every kind goes to the webcam with no delay, lookup or wake.
        var retry = CameraCaptureRules.PlanReconnect(attempt, maxAttempts, 750);
        if (retry.Action == CameraRetryAction.FallbackToUvc)
            return new(kind, CameraRetryAction.FallbackToUvc, 0, false, false, "Camera reageert niet meer; de booth gaat verder met de webcam.");

        // Only Disconnected and Busy have delay floors: a 750 ms backoff becomes 1500 ms and 1000
        // ms for them and stays 750 ms for the rest. Standby and Timeout both wake and look the
        // camera up again, while Busy and CaptureFailed do neither.
        return kind switch
        {
            // A disconnect means the link is gone: wait at least 1.5 s, then look the camera up again.
            CameraFaultKind.Disconnected => new(kind, CameraRetryAction.Retry, Math.Max(retry.DelayMs, 1500), true, false,
                "Verbinding met de camera kwijt; opnieuw zoeken."),
            CameraFaultKind.Standby => new(kind, CameraRetryAction.Retry, retry.DelayMs, true, true,
                "Camera stond in slaapstand; wakker maken en opnieuw proberen."),
            CameraFaultKind.Busy => new(kind, CameraRetryAction.Retry, Math.Max(retry.DelayMs, 1000), false, false,
                "Camera was nog bezig; kort wachten en opnieuw proberen."),
            CameraFaultKind.Timeout => new(kind, CameraRetryAction.Retry, retry.DelayMs, true, true,
                "Camera gaf geen antwoord; opnieuw verbinden."),
            CameraFaultKind.CaptureFailed => new(kind, CameraRetryAction.Retry, retry.DelayMs, false, false,
                "Opname mislukte; nog een poging."),
            _ => new(kind, CameraRetryAction.Retry, retry.DelayMs, true, false,
                "Onbekende melding van de camera; opnieuw proberen."),
        };
    }
}
