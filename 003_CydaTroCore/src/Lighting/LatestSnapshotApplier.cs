/*
 * Makes sure only the newest submitted snapshot is applied, and only once the controller reports
 * idle. Submit stores the snapshot under a lock, starts the background loop the first time, and
 * wakes it through a one-slot semaphore. The loop polls the idle-acquire delegate every poll
 * interval until it succeeds. It then takes the pending snapshot, applies it, and calls the
 * release delegate after every successful acquire. DisposeAsync clears pending, cancels the loop,
 * and disposes the semaphore and token source only after the loop has ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CydaTro.Core.Lighting;

/// <summary>
/// "Latest applied wins": pending is overwritten by newer submissions and the
/// background loop applies the freshest snapshot once the controller is idle.
/// A failed apply is recorded in <see cref="LastError"/> and the loop keeps running.
/// <see cref="DisposeAsync"/> waits for the loop to finish so a caller's final write
/// cannot interleave with ours.
/// </summary>
public sealed class LatestSnapshotApplier<T> : IAsyncDisposable where T : class
{
    private readonly Func<T, CancellationToken, Task> _apply;
    private readonly Func<bool> _tryAcquireIdle;
    private readonly Action _release;
    private readonly TimeSpan _poll;

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Max count 1, so any number of Submit calls between wake-ups collapse into one signal.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly object _lock = new();
    /// <summary>
    /// Starts completed, so disposing before any Submit awaits nothing.
    /// </summary>
    private Task _loop = Task.CompletedTask;
    private T? _pending;
    private Task? _dispose;
    private bool _started;
    private bool _disposed;

    public LatestSnapshotApplier(Func<T, CancellationToken, Task> apply,
        Func<bool> tryAcquireIdle, Action release, TimeSpan? poll = null)
    {
        _apply = apply;
        _tryAcquireIdle = tryAcquireIdle;
        _release = release;
        // With no poll value, a busy or failing controller is retried every 2 seconds.
        _poll = poll ?? TimeSpan.FromSeconds(2);
    }

    public bool HasPending
    {
        get { lock (_lock) return _pending is not null; }
    }

    public Exception? LastError { get; private set; }
    public int Applied { get; private set; }

    public void Submit(T snapshot)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _pending = snapshot;
            if (!_started)
            {
                _started = true;
                // The loop starts lazily, on the first snapshot accepted before disposal.
                _loop = Task.Run(() => RunAsync());
            }
            // Release on a full one-slot semaphore would throw SemaphoreFullException, so this
            // check keeps at most one wake-up queued.
            if (_signal.CurrentCount == 0) _signal.Release();
        }
    }

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (true)
            {
                await _signal.WaitAsync(ct).ConfigureAwait(false);
                // The inner loop drains pending work; a stale extra signal only causes one pass
                // that breaks here at once.
                while (!ct.IsCancellationRequested)
                {
                    // Breaking returns to waiting on the signal, not out of RunAsync.
                    lock (_lock)
                        if (_pending is null || _disposed) break;

                    bool idle;
                    try { idle = _tryAcquireIdle(); }
                    catch (Exception ex)
                    {
                        LastError = ex; // health: a broken controller must not be invisible
                        // Once cancelled, Task.Delay throws, and the outer catch ends the loop
                        // quietly.
                        await Task.Delay(_poll, ct).ConfigureAwait(false);
                        continue;
                    }
                    if (!idle)
                    {
                        await Task.Delay(_poll, ct).ConfigureAwait(false);
                        continue;
                    }

                    T? next;
                    try
                    {
                        lock (_lock)
                        {
                            // Disposal can happen between the check above and here, so the flag is
                            // read again under the lock.
                            next = _disposed ? null : _pending;
                            _pending = null;
                        }
                        // This continue still runs the finally below, so release stays paired with
                        // the successful acquire.
                        if (next is null) continue;
                        try
                        {
                            await _apply(next, ct).ConfigureAwait(false);
                            Applied++;
                            LastError = null;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                        catch (Exception ex)
                        {
                            LastError = ex; // exposed to the caller via the property
                        }
                    }
                    finally
                    {
                        try { _release(); }
                        catch (Exception ex) { LastError = ex; }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            // Repeated or concurrent disposal returns the same task.
            if (_dispose is not null) return new ValueTask(_dispose);
            _disposed = true;
            _pending = null;
            _cts.Cancel();
            // The loop still uses the semaphore and token source, so they are disposed only after
            // it finishes.
            _dispose = DisposeLoopAsync(_loop);
            return new ValueTask(_dispose);
        }
    }

    private async Task DisposeLoopAsync(Task loop)
    {
        try { await loop.ConfigureAwait(false); }
        finally
        {
            _signal.Dispose();
            _cts.Dispose();
        }
    }
}
