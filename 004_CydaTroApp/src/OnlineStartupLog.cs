using CydaTro.Core.Offline;

namespace CydaTro.App;

/// <summary>
/// The startup trail of the online guest page since the last navigation: navigation start, the
/// transport result, the booting marker, the phases the page reports, ready and any fallback.
/// Only known phase names are recorded; each line carries the milliseconds since navigation.
/// </summary>
internal sealed class OnlineStartupLog
{
    /// <summary>The phases the online guest page may report with onlineGuestPhase, in boot order.</summary>
    public static readonly IReadOnlyList<string> KnownPhases = ["shell", "identity", "config", "assets", "devices", "render"];

    private const int MaxEntries = 64;
    private readonly object _gate = new();
    private readonly List<string> _entries = [];
    private DateTimeOffset? _navigationStartedAt;

    public static bool IsKnownPhase(string? phase) => phase is not null && KnownPhases.Contains(phase, StringComparer.Ordinal);

    /// <summary>A new navigation starts a new trail.</summary>
    public void NavigationStarted(DateTimeOffset now)
    {
        lock (_gate)
        {
            _entries.Clear();
            _navigationStartedAt = now;
            Add(now, "navigatie gestart");
        }
    }

    /// <summary><paramref name="transport"/> is "ok" or the WebView error status name.</summary>
    public void NavigationCompleted(string transport) =>
        Record(DateTimeOffset.UtcNow, "transport " + LocalGuestReadyPolicy.SafeCode(transport));

    public void Booting(DateTimeOffset now, string? build) =>
        Record(now, "booting, build " + LocalGuestReadyPolicy.SafeCode(build));

    /// <summary>False, and nothing recorded, for a missing or unknown phase name.</summary>
    public bool Phase(string? phase, long? elapsedMs, string? reason, DateTimeOffset now)
    {
        if (!IsKnownPhase(phase))
        {
            return false;
        }
        Record(now, "fase " + phase
            + (elapsedMs is null ? "" : $" (pagina {elapsedMs} ms)")
            + (reason is null ? "" : ": " + LocalGuestReadyPolicy.SafeCode(reason)));
        return true;
    }

    public void Ready(DateTimeOffset at, string? screen) =>
        Record(at, "klaar, scherm " + LocalGuestReadyPolicy.SafeCode(screen));

    public void Fallback(string reason, string detail) =>
        Record(DateTimeOffset.UtcNow, $"terugval {LocalGuestReadyPolicy.SafeCode(reason)} ({LocalGuestReadyPolicy.SafeCode(detail)})");

    /// <summary>The trail of the current navigation, or one line saying there was none yet.</summary>
    public IReadOnlyList<string> Lines()
    {
        lock (_gate)
        {
            return _entries.Count == 0 ? ["Online opstart: -"] : _entries.ToArray();
        }
    }

    private void Record(DateTimeOffset now, string text)
    {
        lock (_gate)
        {
            Add(now, text);
        }
    }

    private void Add(DateTimeOffset now, string text)
    {
        if (_entries.Count >= MaxEntries)
        {
            return;
        }
        string offset = _navigationStartedAt is { } start
            ? $"+{(long)(now - start).TotalMilliseconds} ms"
            : now.ToLocalTime().ToString("HH:mm:ss");
        _entries.Add($"Online opstart {offset}: {text}");
    }
}
