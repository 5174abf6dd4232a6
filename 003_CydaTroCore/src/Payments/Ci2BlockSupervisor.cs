/*
 * Keeps one external block command in step with the latest target and acceptance state, with at
 * most one command in flight at a time. Update stores the desired value under _gate; a change
 * bumps _generation, clears the applied state and cancels any running command. StartLocked then
 * runs _run on the thread pool with a five-second timeout. A completion records its result only if
 * its generation is still current, and a retry after failure starts only on a later Update once
 * _retryAt has passed.
 */
namespace CydaTro.Core.Payments;

using System.Threading;

public sealed class Ci2BlockSupervisor : IDisposable
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<Ci2BlockTarget, string, CancellationToken, Task<string>> _run;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();

    private Ci2BlockTarget? _target;
    private string? _want;
    private string? _applied;
    private string? _result;
    /// <summary>
    /// Incremented on each target or desired-value change and on Dispose; a completing command
    /// compares its captured copy to discard stale results.
    /// </summary>
    private long _generation;
    private DateTimeOffset? _retryAt;
    private bool _busy;
    private bool _disposed;
    private CancellationTokenSource? _running;

    public Ci2BlockSupervisor(Func<Ci2BlockTarget, string, CancellationToken, Task<string>> run, Func<DateTimeOffset> clock)
    {
        _run = run;
        _clock = clock;
    }

    public Ci2BlockSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return new Ci2BlockSnapshot(_applied, _result, _busy);
            }
        }
    }

    public void Update(Ci2BlockTarget? target, bool acceptanceOpen)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // A null or unconfigured target gives the same desired value as closed acceptance.
            var desired = Ci2VendorContract.DesiredBlock(acceptanceOpen && target?.Configured == true);
            if (!SameTarget(_target, target) || _want != desired)
            {
                _target = target;
                _want = desired;
                _generation++;
                _applied = null;
                _result = null;
                _retryAt = null;
                _running?.Cancel();
            }
            StartLocked();
        }
    }

    private static bool SameTarget(Ci2BlockTarget? a, Ci2BlockTarget? b)
    {
        return a is null
            ? b is null
            : b is not null && a.Instance == b.Instance && a.ConfigOwner == b.ConfigOwner
                && a.EnrollmentEpoch == b.EnrollmentEpoch && a.Configured == b.Configured;
    }

    /// <summary>Caller holds _gate.</summary>
    private void StartLocked()
    {
        if (_disposed || _busy)
        {
            return;
        }
        var target = _target;
        var want = _want;
        if (target is null || want is null || _applied == want)
        {
            return;
        }
        // Throttles retries: after a failure, calls before _retryAt do nothing.
        if (_retryAt is { } retryAt && _clock() < retryAt)
        {
            return;
        }
        var generation = _generation;
        var cancel = new CancellationTokenSource(CommandTimeout);
        _running = cancel;
        _busy = true;
        _ = Task.Run(async () =>
        {
            var result = "failed";
            try
            {
                result = await _run(target, want, cancel.Token).ConfigureAwait(false);
            }
            catch
            {
            }
            lock (_gate)
            {
                if (!_disposed && generation == _generation && !cancel.IsCancellationRequested)
                {
                    // Any other string, including the initial "failed" left by an exception,
                    // becomes "failed"; only "sent" marks the value applied.
                    _result = result is "sent" or "unsupported" ? result : "failed";
                    if (_result == "sent")
                    {
                        _applied = want;
                    }
                    else
                    {
                        _retryAt = _clock() + RetryDelay;
                    }
                }
                else if (!_disposed && generation == _generation)
                {
                    _result = "failed";
                    _retryAt = _clock() + RetryDelay;
                }
                _running = null;
                _busy = false;
                cancel.Dispose();
                // Update's own StartLocked returned early while this command was busy, so the
                // completion starts the newer generation itself.
                if (!_disposed && generation != _generation)
                {
                    StartLocked();
                }
            }
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // Makes any still-running completion drop its result.
            _generation++;
            _target = null;
            _applied = null;
            _result = null;
            _running?.Cancel();
        }
    }
}
