namespace CydaTro.Core.Screenshots;

/// <summary>
/// The capture surface at one moment: its screen state plus the guest navigation and guest view
/// generations, so a later target tells whether the guest moved on since.
/// </summary>
public sealed record CaptureTarget(ScreenCaptureState State, long GuestNavigationGeneration, long GuestViewLifetime);

/// <summary>Preflight, capture, then the same preflight again: a shot is kept only if the target held still.</summary>
public static class ScreenCaptureSequence
{
    /// <summary>
    /// A refused preflight never runs the capture. A capture that fails keeps its own reason, and
    /// one during which the target changed or became refusable is dropped.
    /// </summary>
    public static async Task<(TShot? Shot, string? Reason)> RunAsync<TShot>(
        Func<Task<CaptureTarget>> preflight, Func<Task<(TShot? Shot, string? Reason)>> capture)
        where TShot : class
    {
        var before = await preflight().ConfigureAwait(false);
        if (ScreenCapturePolicy.Refusal(before.State) is { } refused) return (null, refused);
        var (shot, reason) = await capture().ConfigureAwait(false);
        if (shot is null) return (null, reason ?? "capture_failed");
        var after = await preflight().ConfigureAwait(false);
        return ScreenCaptureDelivery.Refusal(before, after) is { } late ? (null, late) : (shot, null);
    }
}

/// <summary>The check right before an upload: the screen now, and whether it is still the captured target.</summary>
public static class ScreenCaptureDelivery
{
    /// <summary>
    /// The current state's refusal comes first (an opened service view refuses even a finished
    /// shot); then a target other than the captured one gives "target_changed".
    /// </summary>
    public static string? Refusal(CaptureTarget? captured, CaptureTarget current)
    {
        if (ScreenCapturePolicy.Refusal(current.State) is { } refused) return refused;
        if (captured is not null
            && (captured.GuestNavigationGeneration != current.GuestNavigationGeneration
                || captured.GuestViewLifetime != current.GuestViewLifetime))
            return "target_changed";
        return null;
    }
}
