namespace CydaTro.Core.Runtime;

/// <summary>
/// The remote-maintenance pipe lease bookkeeping, extracted from the WPF handler shell:
/// the slot-grant decision is otherwise an inline
/// <c>Dispatcher.Invoke</c> lambda the hermetic suite can only re-prove as a built artifact,
/// and these are exactly the edges that need many real-time timers and a second connection
/// (grant, busy refusal, release, expiry, identity foreign-release, drop-release) — the
/// PrintMode discipline of keeping the contract testable without a process or a pipe.
/// <para>Every outcome is taken INSIDE one lock hold, which is the point: the previous shape
/// tested the lease under one lock, handed the slot back between two acquisitions, and let a
/// racing expiry/release/grant all act on the same state pair.</para>
/// </summary>
public sealed class RemoteMaintenanceLeaseState
{
    /// <summary>
    /// One lock guards _lease and _expires together. _expires is only meaningful while _lease is
    /// non-null.
    /// </summary>
    private readonly object _gate = new();
    private string? _lease;
    private DateTimeOffset _expires;

    /// <summary>True while a remote lease is held (under the lock).</summary>
    public bool Held
    {
        get { lock (_gate) return _lease is not null; }
    }

    /// <summary>
    /// Grants the lease — the held test, then the slot closure — all under ONE lock hold.
    /// Returns the fresh lease string, or null for a refusal (lease already held, or
    /// maintenance began between the guards' snapshot and the slot closure). A held lease is
    /// only cleared through <see cref="Release"/>/<see cref="ExpireIfDue"/>, which also release
    /// the slot.
    /// </summary>
    public string? TryGrant(DateTimeOffset now, TimeSpan ttl, Func<bool> enterSlot)
    {
        lock (_gate)
        {
            if (_lease is not null)
            {
                return null;
            }

            // enterSlot runs under the lock. If it returns false or throws, no lease is recorded.
            if (!enterSlot())
            {
                return null;
            }

            // The "N" format gives 32 hex digits with no hyphens.
            _lease = Guid.NewGuid().ToString("N");
            _expires = now + ttl;
            return _lease;
        }
    }

    /// <summary>The watchdog's verified release: clears only its own lease and releases the
    /// slot. False for a stale/foreign lease (a superseded connection may still be
    /// draining its reply).</summary>
    public bool Release(string lease, Action exitSlot)
    {
        lock (_gate)
        {
            // Only an exact match releases. A null or earlier lease leaves the current holder in
            // place.
            if (_lease is null || _lease != lease)
            {
                return false;
            }

            // The lease is cleared before exitSlot runs, so even if exitSlot throws, the state no
            // longer reports a held lease.
            _lease = null;
            exitSlot();
            return true;
        }
    }

    /// <summary>The self-expiry tick: clears a due lease and releases the slot. False when no
    /// lease is held or the expiry is not yet due.</summary>
    public bool ExpireIfDue(DateTimeOffset now, Action exitSlot)
    {
        lock (_gate)
        {
            // The lease is due at exactly _expires. With a 60s TTL granted at t, a tick at t+60s
            // expires it.
            if (_lease is null || now < _expires)
            {
                return false;
            }

            _lease = null;
            exitSlot();
            return true;
        }
    }
}
