using System.Collections.Generic;

namespace CydaTro.Core.Printing;

/// <summary>Korte generatie-beveiligde cache voor voorbereide spoolerinvoer/renderobjecten.</summary>
public sealed class PreparedPrinterCache<T> where T : class
{
    private readonly TimeSpan _maxAge;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, (T Value,DateTimeOffset CreatedUtc,long Generation)> _items = new(System.StringComparer.OrdinalIgnoreCase);
    private long _generation;
    private readonly TaskCompletionSource _initialReadiness = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PreparedPrinterCache(TimeSpan maxAge, Func<DateTimeOffset>? now = null)
    {
        _maxAge = maxAge;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public long Generation { get { lock (_gate) return _generation; } }

    public T? TryGet(string key)
    {
        // Served only from the current generation and when at most maxAge old; expired entries
        // remain until overwritten or cleared.
        lock (_gate)
            return _items.TryGetValue(key, out var i)
                && i.Generation == _generation
                && _now() - i.CreatedUtc <= _maxAge
                    ? i.Value : null;
    }

    /// <summary>Geeft de gecachte waarde of maakt een nieuwe. Verouderde resultaten worden niet opgeslagen.</summary>
    public T GetOrCreate(string key, Func<T> factory)
    {
        if (TryGet(key) is { } cached) return cached;
        // The generation is captured before the factory runs, so a value built across an
        // Invalidate is returned but not stored.
        long startedGeneration;
        lock (_gate) startedGeneration = _generation;
        // Runs outside the lock, so concurrent callers for one key may each build a value.
        var value = factory();
        lock (_gate)
            if (startedGeneration == _generation)
                _items[key] = (value,_now(),startedGeneration);
        return value;
    }

    public void Put(string key, T value)
    {
        lock (_gate) _items[key] = (value,_now(),_generation);
    }

    /// <summary>
    /// Marks the end of the first preparation pass, whether or not it found facts. Only the first
    /// call counts; later passes change nothing.
    /// </summary>
    public void SignalInitialReadiness() => _initialReadiness.TrySetResult();

    public void Invalidate()
    {
        lock (_gate) { _generation++; _items.Clear(); }
    }
}
