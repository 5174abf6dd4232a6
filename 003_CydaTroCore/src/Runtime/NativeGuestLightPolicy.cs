using CydaTro.Core.Lighting;

namespace CydaTro.Core.Runtime;

/// Pure native capability/service rules and the guest light contract shared by
/// the production client and its process-free tests.
public static class NativeGuestLightPolicy
{
    /// Owned, non-word phase cues.
    public static LightCue? CueFor(string phase) => phase switch
    {
        "Idle" or "Payment" or "Blocked" or "Choose" => LightCue.Idle,
        "Countdown" => LightCue.Countdown,
        "Recording" => LightCue.Capture,
        "Preparing" or "Processing" => LightCue.Processing,
        "Preview" or "Review" => LightCue.Idle,
        "Result" => LightCue.Success,
        "Error" => LightCue.Error,
        _ => null
    };

    /// Service access is shown while a Cash2 device is locked, or on the
    /// welcome phase of an active design stage.
    public static bool ShowServiceEntry(
        bool cash2Locked, bool designStageActive, bool welcomePhase)
        => cash2Locked || (designStageActive && welcomePhase);

    /// Whole-region entry from idle; loss of focus discards stale progress.
    /// Intentionally independent of festival/designer and backend reads.
    public static bool ServiceEntryRequiresTripleTap(bool enabled) => true;

    /// Start-card tap intent: gallery accepts gesture only; shutter adds its
    /// native D-pad trigger. Service/session states never ask /start-tap.
    public static bool ButtonMayStart(string? input, bool serviceMenuOpen, bool sessionActive)
        => !serviceMenuOpen && !sessionActive &&
           ((input ?? "touch").Trim().ToLowerInvariant() is "button" or "both");
}
