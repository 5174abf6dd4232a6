namespace CydaTro.Infrastructure.Storage;

/// <summary>One shared, cancellation-safe transient retry
/// policy for result reservation.</summary>
public static class NativeResultReservation
{
    /// <summary>Bounds one reservation attempt independently of the
    /// caller's cancellation, so a stalled reservation cannot consume
    /// the whole wait.</summary>
    public static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Retries at most twice after a bounded per-attempt deadline,
    /// with deterministic bounded backoff that observes cancellation;
    /// returns null when the current request/token is cancelled or stale
    /// at ANY moment, even racing a reply already in flight. Faults caught
    /// while still current are reported through <paramref name="failed"/>.</summary>
    public static async Task<NativeShareReply?> RunAsync(
        Func<CancellationToken, Task<NativeShareReply>> reserve, Func<bool> current,
        Action<Exception> failed, CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // At most three attempts. The loop stops as soon as the request is stale or the caller
        // cancels.
        for (int attempt = 0; attempt < 3 && current() && !ct.IsCancellationRequested; attempt++)
        {
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(AttemptTimeout);
                // WaitAsync enforces the deadline even if reserve ignores its token.
                NativeShareReply reply = await reserve(deadline.Token).WaitAsync(deadline.Token);
                // A reply that arrives after the request went stale or was cancelled is discarded.
                return current() && !ct.IsCancellationRequested ? reply : null;
            }
            catch (Exception ex)
            {
                // Faults, including a per-attempt timeout, are reported only while the request is
                // still current.
                if (!current() || ct.IsCancellationRequested) return null;
                failed(ex);
            }
            // Backoff is 1 s after the first failure and 2 s after the second. There is no wait
            // after the third.
            if (attempt < 2)
                try { await (delay ?? Task.Delay)(TimeSpan.FromSeconds(attempt + 1), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        }
        return null;
    }
}
