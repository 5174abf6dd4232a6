using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;

namespace CydaTro.Core.Runtime;

public sealed class RendererHealthTracker
{
    /// <summary>
    /// Recovery needs three counted misses in a row after the grace window.
    /// </summary>
    public const int UnhealthyThreshold = 3;
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan BusyDeferMax = TimeSpan.FromMinutes(3);

    private long _generation;
    private string? _outstanding;
    private DateTimeOffset _loadStarted;
    private DateTimeOffset? _unhealthySince;
    private int _unhealthyStreak;

    public string LastDetail { get; private set; } = "starting";
    public DateTimeOffset? LastHealthyAt { get; private set; }
    public int UnhealthyStreak => _unhealthyStreak;
    public bool ProbeOutstanding => _outstanding is not null;

    public RendererHealthTracker(DateTimeOffset now) => _loadStarted = now;

    public void NavigationStarted(DateTimeOffset now)
    {
        // A new DOM invalidates any outstanding read, and a nonce that can survive a document swap
        // is not a nonce at all.
        _generation++;
        _outstanding = null;
        _loadStarted = now;
        _unhealthyStreak = 0;
        _unhealthySince = null;
        LastDetail = "navigating";
    }

    /// <summary>
    /// Returns the nonce for the next evaluation, or null when one is already out there and the
    /// overdue result has to be scored instead.
    /// </summary>
    public string? BeginProbe(DateTimeOffset now, bool busy, out RendererAction action)
    {
        action = RendererAction.None;
        if (_outstanding is not null)
        {
            // An evaluation still outstanding when the next one is due is scored as a miss.
            action = Unhealthy(now, busy, "no_response");
            _outstanding = null;
            return null;
        }

        _generation++;
        // The generation prefix keeps nonces ordered and distinct across navigations.
        _outstanding = $"g{_generation}-{Guid.NewGuid():N}";
        return _outstanding;
    }

    public bool IsCurrent(string nonce) => _outstanding is not null && string.Equals(nonce, _outstanding, StringComparison.Ordinal);

    public RendererAction Complete(string nonce, RendererProbeVerdict verdict, DateTimeOffset now, bool busy)
    {
        // A mismatched or Ignored result leaves the probe outstanding. If no matching reply
        // arrives, the next BeginProbe scores it as no_response.
        if (_outstanding is null || !string.Equals(nonce, _outstanding, StringComparison.Ordinal) || verdict.Kind is RendererProbeKind.Ignored)
            return RendererAction.None;
        _outstanding = null;

        if (verdict.Kind is RendererProbeKind.Healthy)
        {
            _unhealthyStreak = 0;
            _unhealthySince = null;
            LastHealthyAt = now;
            LastDetail = "ok";
            return RendererAction.None;
        }
        return Unhealthy(now, busy, verdict.Detail);
    }

    private RendererAction Unhealthy(DateTimeOffset now, bool busy, string detail)
    {
        LastDetail = detail;
        // During this window a miss is a navigation in progress, not a verdict, and no streak is
        // accrued: load, render and event wiring are paid for before evidence is collected.
        if (now - _loadStarted < Grace) return RendererAction.None;

        // The start of the bad run is fixed at its first counted miss and cleared only by a
        // healthy read or a navigation. The busy deferral is measured from it. Example: first miss
        // at T, so while busy, recovery waits until T+3 min.
        _unhealthySince ??= now;
        _unhealthyStreak++;
        // The streak keeps growing past the threshold, so every later miss asks for recovery
        // again.
        if (_unhealthyStreak < UnhealthyThreshold) return RendererAction.None;

        if (busy && now - _unhealthySince.Value < BusyDeferMax)
        {
            // Bad reads collected while the native side is busy are held back until the busy
            // deferral has run out.
            LastDetail = $"{detail}:deferred_busy";
            return RendererAction.None;
        }
        return RendererAction.Recover;
    }

    /// <summary>
    /// A recovery counts as a fresh load, which restarts the grace window and the streak.
    /// </summary>
    public void Recovered(DateTimeOffset now) => NavigationStarted(now);
}
