namespace CydaTro.Core.Printing;

/// <summary>Bounded watching: at most <see cref="MaxJobs"/> jobs are observed live at once, and none
/// for longer than <see cref="MaxWatch"/>.</summary>
public sealed class PrintJobWatcher : IDisposable
{
    public const int MaxJobs = 16;
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan MaxWatch = TimeSpan.FromMinutes(15);

    private readonly IPrintSpooler _spooler;
    private readonly Func<bool> _spoolerRunning;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string, MonitoredPrintJob>? _onChange;
    private readonly object _gate = new();
    private readonly Dictionary<string, MonitoredPrintJob> _jobs = new(StringComparer.Ordinal);
    private CancellationTokenSource? _loop;

    public PrintJobWatcher(IPrintSpooler spooler, Func<bool> spoolerRunning,
        Func<DateTimeOffset>? clock = null, Action<string, MonitoredPrintJob>? onChange = null)
    {
        _spooler = spooler;
        _spoolerRunning = spoolerRunning;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _onChange = onChange;
    }

    /// <summary>false when the job id or printer is invalid, the live watch set is full, or the
    /// request is already watched under another job — never overwrites a live observation.</summary>
    public bool Watch(string requestId, int jobId, string printer, DateTimeOffset? submittedUtc = null)
    {
        if (jobId <= 0 || string.IsNullOrWhiteSpace(printer))
            return false;
        lock (_gate)
        {
            // A request already known is never replaced, even when its entry is terminal.
            // Repeating the same job and printer (printer compared case-insensitively) reports
            // true, so a resume after a live Watch stays harmless.
            if (_jobs.TryGetValue(requestId, out var existing))
                return existing.JobId == jobId &&
                       string.Equals(existing.Printer, printer, StringComparison.OrdinalIgnoreCase);
            // Only live entries count toward the cap, so terminal history never blocks a new job.
            if (_jobs.Values.Count(p => !p.Terminal) >= MaxJobs)
                return false;
            // Pruning runs before the insert, so history stays near 32 entries.
            PruneTerminal();
            _jobs[requestId] = PrintJobMonitor.Start(jobId, printer, submittedUtc ?? _clock());
            return true;
        }
    }

    /// <summary>Restart recovery: every ledger request that already won its spooler job is watched
    /// again from its last durable update, so a relaunch neither orphans nor re-submits it.</summary>
    public int ResumeFrom(PrintRequestLedger ledger)
    {
        var watched = 0;
        // Ledger entries not updated within MaxWatch are skipped, since their watch would already
        // have expired. The last update becomes the new watch start.
        foreach (var entry in ledger.WithJobIdSince(_clock() - MaxWatch))
        {
            if (Watch(entry.RequestId, entry.JobId!.Value, entry.Printer, entry.UpdatedUtc))
                watched++;
        }
        return watched;
    }

    public bool HasActiveJobs
    {
        get { lock (_gate) return _jobs.Values.Any(job => !job.Terminal); }
    }

    public MonitoredPrintJob? Snapshot(string requestId)
    {
        lock (_gate) return _jobs.TryGetValue(requestId, out var job) ? job : null;
    }

    /// <summary>One observation round. Whether the spooler runs is read once per round, and an
    /// unanswerable query is treated as running.</summary>
    public void Tick()
    {
        List<KeyValuePair<string, MonitoredPrintJob>> active;
        // The active jobs are copied under the lock and read outside it, so a slow spooler query
        // never blocks Watch or Snapshot.
        lock (_gate) active = _jobs.Where(p => !p.Value.Terminal).ToList();
        if (active.Count == 0)
            return;
        bool spoolerRunning;
        // A failing query counts as running, so it cannot mark every job as stopped by the
        // spooler.
        try { spoolerRunning = _spoolerRunning(); } catch { spoolerRunning = true; }
        foreach (var (requestId, current) in active)
        {
            // The clock is read per job because each ReadJob can take time.
            var now = _clock();
            MonitoredPrintJob next;
            if (now - current.SubmittedUtc > MaxWatch)
            {
                next = PrintJobMonitor.Expire(current, now);
            }
            else
            {
                SpoolerJobRead read;
                try { read = _spooler.ReadJob(current.Printer, current.JobId); }
                catch (Exception error)
                {
                    // An adapter exception becomes an unreadable observation that keeps only the
                    // exception type name. The other jobs in the round are still read.
                    read = SpoolerJobRead.Unreadable(new PrintFault("adapter.ReadJob", 0, error.GetType().Name, now));
                }
                next = PrintJobMonitor.Observe(current, new PrintJobObservation(now, spoolerRunning,
                    read.PrinterOffline, read.Kind == SpoolerJobReadKind.Found ? read.Status : null,
                    read.Kind == SpoolerJobReadKind.Unreadable ? read.Fault : null));
            }
            lock (_gate) _jobs[requestId] = next;
            // The callback runs outside the lock and only when the state differs.
            if (next != current)
                _onChange?.Invoke(requestId, next);
        }
    }

    public void StartLoop()
    {
        lock (_gate)
        {
            // Starting twice keeps the one existing loop.
            if (_loop is not null)
                return;
            _loop = new CancellationTokenSource();
        }
        var token = _loop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { Tick(); }
                catch { /* one bad round never kills the watcher; the next round re-observes */ }
                // The delay uses the token, so Dispose ends the wait at once instead of after
                // PollInterval.
                try { await Task.Delay(PollInterval, token); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    /// <summary>Bounded history: once the set holds more than 32 entries, the oldest terminal
    /// entries are forgotten first.</summary>
    private void PruneTerminal()
    {
        // With 40 entries the excess is 8, so up to the 8 oldest terminal entries go. Live entries
        // are never removed, so the count can stay above 32.
        var excess = _jobs.Count - 32;
        foreach (var key in _jobs.Where(p => p.Value.Terminal)
                     .OrderBy(p => p.Value.UpdatedUtc).Take(Math.Max(0, excess)).Select(p => p.Key).ToList())
        {
            _jobs.Remove(key);
        }
    }

    public void Dispose()
    {
        lock (_gate) { _loop?.Cancel(); _loop?.Dispose(); _loop = null; }
    }
}
