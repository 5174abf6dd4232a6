namespace CydaTro.Core.Runtime;

/// <summary>
/// Monotonic service-menu surface generation. Thread-safe because probe callbacks, CLOSE
/// delivery and UI teardown do not share one execution context.
/// </summary>
public sealed class ServiceOpenLifecycle
{
    /// <summary>
    /// Opening and closing both bump the counter, so every transition makes a new generation.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even where a plain long read could tear.
    /// </summary>
    public long Current => Interlocked.Read(ref _generation);
    public long Opened() => Interlocked.Increment(ref _generation);
    /// <summary>
    /// Starting from 0, Opened returns 1 and Closed returns 2. A callback still holding 1 then
    /// fails IsCurrent.
    /// </summary>
    public long Closed() => Interlocked.Increment(ref _generation);
    /// <summary>
    /// This is an equality test, so any later open or close invalidates a captured value.
    /// </summary>
    public bool IsCurrent(long generation) => Interlocked.Read(ref _generation) == generation;
}

/// <summary>
/// The single grant/config/generation fence. Later messages from older generations must
/// never pass for this exact triple.
/// <para>
/// WHY <see cref="Grant"/> AND <see cref="Generation"/> ARE BOTH PRESENT. Keying on the
/// session grant alone collides two generations of one session, so delayed incomes from an
/// earlier generation could commit work a session later abandoned. Only the full triple
/// separates them.
/// </para>
/// <para>
/// WHY GENERATION <b>INSTEAD OF</b> TIMESTAMP. So a caller can COMPARE with equality
/// against the value it captured, not merely order. A timestamp could only answer
/// "older or newer".
/// </para>
/// </summary>
public sealed record ServiceOperationFence(
    object Grant,
    object Config,
    long Generation)
{
    /// <summary>True only for the exact fence current right now.</summary>
    public bool Allows(
        object grant, object config, long generation, bool panelVisible, bool desktopPaused)
        => ReferenceEquals(Grant, grant) && ReferenceEquals(Config, config)
           && Generation == generation && panelVisible && !desktopPaused;
}
