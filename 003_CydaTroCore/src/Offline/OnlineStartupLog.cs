namespace CydaTro.Core.Offline;

/// <summary>
/// The timeline of one online guest start (navigation, boot announcement, phases, ready or
/// fallback), kept as short lines for the runtime log and diagnostics. Holds the last 40 lines.
/// </summary>
public sealed class OnlineStartupLog
{
    private const int MaxLines = 40;
    private readonly object _gate = new();
    private readonly Queue<string> _lines = new();
    private DateTimeOffset? _navigationStarted;

    public void NavigationStarted(DateTimeOffset at)
    {
        lock (_gate)
        {
            _lines.Clear();
            _navigationStarted = at;
        }
        Add(at, "navigatie gestart");
    }

    public void NavigationCompleted(string result) => Add(DateTimeOffset.UtcNow, "navigatie " + LocalGuestReadyPolicy.SafeCode(result));

    public void Booting(DateTimeOffset at, string? build) => Add(at, "app start, build " + LocalGuestReadyPolicy.SafeCode(build));

    /// <summary>
    /// Phase names are short lower-case codes (letters, digits, '_', '-', '.'); anything else is an
    /// unknown phase and is neither recorded nor accepted.
    /// </summary>
    public bool Phase(string? phase, long? elapsedMs, string? reason, DateTimeOffset at)
    {
        if (phase is not { Length: > 0 and <= 48 } || !char.IsAsciiLetterLower(phase[0]) && !char.IsAsciiDigit(phase[0])
            || !phase.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-' or '.'))
            return false;
        Add(at, "fase " + phase + (elapsedMs is null ? "" : $" {elapsedMs} ms")
                + (reason is null ? "" : " (" + LocalGuestReadyPolicy.SafeCode(reason) + ")"));
        return true;
    }

    public void Ready(DateTimeOffset at, string? screen) => Add(at, "klaar, scherm " + LocalGuestReadyPolicy.SafeCode(screen));

    public void Fallback(string reason, string detail)
        => Add(DateTimeOffset.UtcNow, "terugval " + LocalGuestReadyPolicy.SafeCode(reason) + ": " + LocalGuestReadyPolicy.SafeCode(detail));

    /// <summary>Oldest first; each line carries the seconds since navigation started.</summary>
    public IReadOnlyList<string> Lines()
    {
        lock (_gate) return _lines.ToList();
    }

    private void Add(DateTimeOffset at, string text)
    {
        lock (_gate)
        {
            var offset = _navigationStarted is { } start ? $"+{(at - start).TotalSeconds:0.0}s " : "";
            _lines.Enqueue(offset + text);
            while (_lines.Count > MaxLines) _lines.Dequeue();
        }
    }
}

/// <summary>
/// How long a booting online guest app may take to show a screen: 45 s from the boot announcement,
/// moved to at least 20 s after each reported phase, so an app that makes progress is not cut off.
/// </summary>
public sealed class OnlineAppDeadline
{
    public static readonly TimeSpan Initial = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan PerPhase = TimeSpan.FromSeconds(20);

    private long _dueTicks = DateTimeOffset.MaxValue.UtcTicks;

    public DateTimeOffset DueAt => new(Interlocked.Read(ref _dueTicks), TimeSpan.Zero);

    public void Start(DateTimeOffset now) => Interlocked.Exchange(ref _dueTicks, (now + Initial).UtcTicks);

    /// <summary>A phase never brings the deadline earlier.</summary>
    public void OnPhase(string? phase, DateTimeOffset now)
    {
        if (phase is null) return;
        var candidate = (now + PerPhase).UtcTicks;
        long current;
        do
        {
            current = Interlocked.Read(ref _dueTicks);
            if (candidate <= current) return;
        } while (Interlocked.CompareExchange(ref _dueTicks, candidate, current) != current);
    }
}
