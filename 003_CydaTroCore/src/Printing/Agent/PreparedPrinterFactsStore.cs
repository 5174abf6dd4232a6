/*
 * Keeps a cache of printer facts from a discovery source, keyed by printer name without regard to
 * case. It also keeps a generation counter that rises when the printer set or any driver signature
 * changes, on the first successful refresh, and on Invalidate. RefreshNow runs discovery on the
 * calling thread and swaps in a whole new dictionary under the lock. RefreshInBackground hands
 * concurrent callers the one task that is still running. If a refresh fails, the previous facts
 * stay and only the exception type is recorded.
 */
using System.Linq;

namespace CydaTro.Core.Printing.Agent;

public sealed record PrinterFactsSnapshot(
    IReadOnlyList<AgentPrinterFacts> Printers,
    bool SpoolerRunning);

public sealed class PreparedPrinterFactsStore
{
    private readonly object _gate = new();
    private readonly IPrinterFactsSource _source;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Replaced as a whole on refresh or invalidation, never edited in place, and read only under
    /// _gate.
    /// </summary>
    private Dictionary<string, AgentPrinterFacts> _facts = new(StringComparer.OrdinalIgnoreCase);
    private long _generation;
    private long _discoveries;
    private Task? _inflight;

    public PreparedPrinterFactsStore(
        IPrinterFactsSource source,
        Func<DateTimeOffset>? now = null)
    {
        _source = source;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public long Generation { get { lock (_gate) return _generation; } }
    public long Discoveries => Interlocked.Read(ref _discoveries);
    public DateTimeOffset? WarmedAt { get; private set; }
    public string? LastError { get; private set; }
    public bool SpoolerRunning { get; private set; }
    public int PrinterCount { get { lock (_gate) return _facts.Count; } }

    public AgentPrinterFacts? TryGet(string printer)
    {
        lock (_gate)
            return _facts.TryGetValue(printer, out var facts) ? facts : null;
    }

    public IReadOnlyList<AgentPrinterFacts> All()
    {
        lock (_gate)
            return _facts.Values.ToArray();
    }

    public void RefreshNow()
    {
        Interlocked.Increment(ref _discoveries);
        try
        {
            var discovered = _source.Discover();
            var fresh = discovered.Printers.ToDictionary(
                printer => printer.Name,
                StringComparer.OrdinalIgnoreCase);
            lock (_gate)
            {
                // Any difference in count, or any name missing or carrying a different signature,
                // counts as a change. For example, the same two printers with identical signatures
                // leave the generation unchanged.
                var changed = fresh.Count != _facts.Count
                    || fresh.Any(kv => !_facts.TryGetValue(kv.Key, out var previous)
                        || previous.DriverSignature != kv.Value.DriverSignature);
                _facts = fresh;
                // WarmedAt is null before the first success and after Invalidate, so that refresh
                // always bumps the generation.
                if (changed || WarmedAt is null)
                    _generation++;
            }
            SpoolerRunning = discovered.SpoolerRunning;
            WarmedAt = _now();
            LastError = null;
        }
        catch (Exception ex)
        {
            // Facts, WarmedAt and SpoolerRunning keep their old values. ToDictionary throwing on
            // two names that differ only by case also lands here.
            LastError = "discover_failed:" + ex.GetType().Name;
        }
    }

    public Task RefreshInBackground()
    {
        lock (_gate)
        {
            // A finished task is replaced, so a request made after the last refresh completed
            // starts a new discovery.
            if (_inflight is { IsCompleted: false })
                return _inflight;
            _inflight = Task.Run(RefreshNow);
            return _inflight;
        }
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _facts = new Dictionary<string, AgentPrinterFacts>(
                StringComparer.OrdinalIgnoreCase);
            WarmedAt = null;
            // Bumped even when the cache was already empty.
            _generation++;
        }
    }
}
