namespace CydaTro.Core.Screenshots;

/// <summary>
/// The capture surface's health at a check: the refusal code (null while a capture may be taken)
/// and since when that same result holds.
/// </summary>
public sealed record ScreenCaptureHealth(string? Refusal, DateTimeOffset SinceUtc);

/// <summary>Checks the capture state against the screenshot privacy rules and remembers the last result.</summary>
public sealed class ScreenCaptureHealthChecker
{
    private readonly object _gate = new();
    private ScreenCaptureHealth? _last;

    public ScreenCaptureHealth? LastHealth
    {
        get { lock (_gate) return _last; }
    }

    /// <summary>
    /// The result keeps <paramref name="last"/>'s start time while its refusal is unchanged, and
    /// becomes the new <see cref="LastHealth"/>.
    /// </summary>
    public Task<ScreenCaptureHealth> Check(ScreenCaptureState state, ScreenCaptureHealth? last)
    {
        var refusal = ScreenCapturePolicy.Refusal(state);
        var health = last is not null && last.Refusal == refusal
            ? last
            : new ScreenCaptureHealth(refusal, DateTimeOffset.UtcNow);
        lock (_gate) _last = health;
        return Task.FromResult(health);
    }
}
