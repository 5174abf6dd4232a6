namespace CydaTro.Core.Sessions;

/// <summary>
/// Next-photo pacing and testimonial clamps. One path, lockstep with the web:
/// preparation clamps 0–60 quietly, review clamps 3–120, each with an explicit default on a
/// non-finite seconds field. **Waits are not paused:** <see cref="WaitOwnedAsync"/>
/// runs the FULL configured preparation or reveal time whatever the customer is doing — there
/// is deliberately no pause hook in here, so "waits pause" stays false by construction.
/// Cancellation (supersede/off-request/abort) ends the wait early and reports false.
/// </summary>
public static class SessionTiming
{
    /// <summary>Clamped preparation (between-photo countdown) duration: 0–60 s, quiet clamp,
    /// default 0 (no extra countdown) for a non-finite field.</summary>
    public static TimeSpan Preparation(double seconds) =>
        TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Clamp(seconds, 0, 60) : 0);

    /// <summary>Clamped after-capture reveal duration: 3–120 s, default 12 s for a non-finite
    /// field. The full review always runs.</summary>
    public static TimeSpan Review(double seconds) =>
        TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Clamp(seconds, 3, 120) : 12);

    /// <summary>
    /// Wait for the full clamped duration, then report whether the owned step should advance.
    /// There is deliberately NO pause input at all: a wait runs the full configured duration
    /// regardless of customer activity, so "waits pause" stays false by construction. `delay`
    /// is the awaited wait (Task.Delay in production, instant in deterministic drivers);
    /// `current` is the stable-owner check run after the wait and before any side effect.
    /// Cancellation ends the wait early and reports false.
    /// </summary>
    public static async Task<bool> WaitOwnedAsync(
        TimeSpan duration,
        Func<bool> current,
        CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The owner is checked before waiting so a superseded step never starts a wait.
        if (!current() || ct.IsCancellationRequested) return false;
        try { await (delay ?? ((time, token) => Task.Delay(time, token)))(duration, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        // Ownership is rechecked because the step may have been superseded during the wait.
        return current() && !ct.IsCancellationRequested;
    }
}
