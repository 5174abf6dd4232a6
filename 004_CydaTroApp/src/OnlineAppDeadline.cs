using CydaTro.Core.Offline;

namespace CydaTro.App;

/// <summary>
/// The time by which the online business app must show a screen once it reported booting. Each
/// known startup phase, the first time it is reported, shows progress and moves the deadline to
/// at least a full app-ready window after it; repeats and unknown phases move nothing, so the
/// deadline can only grow a bounded number of times.
/// </summary>
internal sealed class OnlineAppDeadline
{
    private readonly object _gate = new();
    private readonly HashSet<string> _seenPhases = new(StringComparer.Ordinal);
    private DateTimeOffset _dueAt = DateTimeOffset.MinValue;

    public DateTimeOffset DueAt
    {
        get { lock (_gate) return _dueAt; }
    }

    public void Start(DateTimeOffset now)
    {
        lock (_gate)
        {
            _seenPhases.Clear();
            _dueAt = now + GuestViewPolicy.OnlineAppReadyTimeout;
        }
    }

    public void OnPhase(string? phase, DateTimeOffset now)
    {
        if (!OnlineStartupLog.IsKnownPhase(phase))
        {
            return;
        }
        lock (_gate)
        {
            if (_seenPhases.Add(phase!))
            {
                var due = now + GuestViewPolicy.OnlineAppReadyTimeout;
                if (due > _dueAt)
                {
                    _dueAt = due;
                }
            }
        }
    }
}
