namespace CydaTro.Core.Runtime;

/// <summary>One renderer health reading: the page state, when it started, the last heartbeat,
/// the page's pending work and its online flag.</summary>
public sealed record WebHealthSample(string State, DateTimeOffset StateSince, DateTimeOffset LastBeat, int Pending, bool Online);

/// <summary>How one renderer probe reply reads; Sample is null when the reply carried none.</summary>
public sealed record RendererProbeVerdict(RendererProbeKind Kind, WebHealthSample? Sample, string Detail);

/// <summary>What the booth is doing right now, as one consistent read.</summary>
public sealed record BoothActivitySnapshot(
    int PendingCapture,
    int PendingPrint,
    int PendingPayment,
    IReadOnlyList<string> OwnedJobs,
    bool RendererBusy,
    bool SessionActive,
    string? WebState,
    TimeSpan? BeatAge,
    TimeSpan? StateAge)
{
    /// <summary>Capture, print, payment, a busy renderer or a guest session.</summary>
    public bool Busy => BusyReason is not null;

    /// <summary>The first reason the booth is busy, or null.</summary>
    public string? BusyReason =>
        PendingCapture > 0 ? "capture"
        : PendingPrint > 0 ? "print"
        : PendingPayment > 0 ? "payment"
        : RendererBusy ? "renderer:" + WebState
        : SessionActive ? "session:" + WebState
        : null;
}

/// <summary>
/// Tracks native capture and print leases, the maintenance slot and the latest renderer health.
/// Renderer facts count only while the heartbeat is fresh.
/// </summary>
public sealed class BoothActivityMonitor
{
    /// <summary>A renderer heartbeat older than this is stale.</summary>
    public static readonly TimeSpan HeartbeatFresh = TimeSpan.FromSeconds(15);

    private static readonly HashSet<string> BusyStates = new(StringComparer.Ordinal)
    {
        "countdown", "capture", "capturing", "processing", "printing",
    };

    private static readonly HashSet<string> IdleStates = new(StringComparer.Ordinal) { "idle", "welcome", "unknown" };

    private readonly object _gate = new();
    private readonly List<string> _owned = new();
    private bool _maintenance;
    private WebHealthSample? _web;

    /// <summary>Page states in which a capture or print runs in the renderer.</summary>
    public static bool IsRendererBusyState(string? state) => state is not null && BusyStates.Contains(state);

    public bool MaintenanceActive { get { lock (_gate) return _maintenance; } }

    public IDisposable BeginCapture(DateTimeOffset now) => Begin("capture");

    public IDisposable BeginPrint(DateTimeOffset now) => Begin("print");

    /// <summary>Takes the maintenance slot unless it is held already or the booth is busy.</summary>
    public bool TryEnterMaintenance(DateTimeOffset now, out string reason)
    {
        lock (_gate)
        {
            if (_maintenance) { reason = "maintenance_active"; return false; }
            if (Snapshot(now).BusyReason is { } busy) { reason = busy; return false; }
            _maintenance = true;
            reason = "";
            return true;
        }
    }

    public void ExitMaintenance() { lock (_gate) _maintenance = false; }

    public void RecordWebHealth(WebHealthSample sample) { lock (_gate) _web = sample; }

    public BoothActivitySnapshot Snapshot(DateTimeOffset now)
    {
        lock (_gate)
        {
            var web = _web;
            var fresh = web is not null && now - web.LastBeat <= HeartbeatFresh;
            return new BoothActivitySnapshot(
                _owned.Count(o => o == "capture"),
                _owned.Count(o => o == "print"),
                fresh ? Math.Max(0, web!.Pending) : 0,
                _owned.ToList(),
                fresh && IsRendererBusyState(web!.State),
                fresh && !IdleStates.Contains(web!.State),
                web?.State,
                web is null ? null : now - web.LastBeat,
                web is null ? null : now - web.StateSince);
        }
    }

    private IDisposable Begin(string kind)
    {
        lock (_gate) _owned.Add(kind);
        return new Lease(this, kind);
    }

    private sealed class Lease(BoothActivityMonitor owner, string kind) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            lock (owner._gate) owner._owned.Remove(kind);
        }
    }
}
