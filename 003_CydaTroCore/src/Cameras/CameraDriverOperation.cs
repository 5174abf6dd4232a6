using System;
using System.Threading;
using System.Threading.Tasks;

namespace CydaTro.Core.Cameras;

/// <summary>
/// Single owner of one blocking camera-driver operation. Waiting is independently cancellable; after a timeout the
/// owner remains busy until the uncancellable driver call returns and cannot invalidate a newer generation.
/// </summary>
public sealed class CameraDriverOperation
{
    private readonly object _gate = new();
    private int _owned;
    private long _generation;
    private CancellationTokenSource? _current;

    /// <summary>True while the driver owner still holds the operation lock.</summary>
    public bool Busy => Volatile.Read(ref _owned) != 0;

    /// <summary>Cancels the current caller token. It intentionally does not release the driver lock.</summary>
    public void CancelCurrent()
    {
        lock (_gate)
        {
            _current?.Cancel();
        }
    }

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout,
        Action invalidate, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The linked source lets the caller's token, CancelCurrent and a timeout all cancel the
        // work token without cancelling the caller's own token.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        long generation;
        lock (_gate)
        {
            // Only one driver call at a time: a second caller is rejected, not queued, and its
            // unused source is disposed.
            if (_owned != 0)
            {
                lifetime.Dispose();
                throw new InvalidOperationException("camera_driver_busy");
            }
            _owned = 1;
            // The generation lets a late failure tell whether a newer operation has started since,
            // so it never invalidates that one.
            generation = ++_generation;
            _current = lifetime;
        }

        // The worker releases the lock when the driver call returns; the caller may stop waiting on timeout/cancellation.
        var worker = Task.Run(async () =>
        {
            try { return await work(lifetime.Token).ConfigureAwait(false); }
            finally
            {
                lock (_gate)
                {
                    // The lock is released only when the driver call itself returns, never on
                    // timeout or cancellation.
                    _owned = 0;
                    _current = null;
                }
            }
        });

        try
        {
            return await worker.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lifetime.Cancel();
            lock (_gate)
            {
                // Invalidate runs inside the gate, so no new operation can take ownership between
                // the generation check and the call.
                if (generation == _generation) invalidate();
            }
            throw;
        }
        finally
        {
            _ = worker.ContinueWith(t =>
            {
                // Reading the exception keeps a late fault unobserved-free; the source is disposed
                // only after the worker stops using its token.
                _ = t.Exception;
                lifetime.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
