/*
 * Keeps one serial connection pointed at whichever port a device binding currently resolves to,
 * and reopens it when the device moves, disappears or the inner link faults. ReconcileAsync is the
 * only place that opens or replaces links, and WriteAsync runs it first and then rechecks the
 * binding before sending. A generation counter goes up whenever a link is retired or faults, so
 * event handlers from a replaced link see they are stale and stay silent. _lifecycle serialises
 * reconcile, write and dispose, while _gate guards the fields that the inner link's event handlers
 * read.
 */
namespace CydaTro.Core.Serial;
public sealed class BoundSerialLink : ISerialLink, IAsyncDisposable
{
    private SerialDeviceBinding? _binding;
    /// <summary>
    /// Lazy binding source from the second constructor; it is invoked on a reconcile that finds no
    /// binding, and if it throws it is tried again on a later reconcile.
    /// </summary>
    private readonly Func<SerialDeviceBinding>? _bind;
    private readonly string _configuredPort;
    private readonly Func<IReadOnlyList<SerialDeviceIdentity>> _inventory;
    private readonly Func<string, ISerialLink> _open;
    private ISerialLink? _link;
    /// <summary>
    /// Incremented on every open, retire and inner fault; a handler forwards events only while the
    /// value it captured at open still matches.
    /// </summary>
    private long _generation;
    private bool _disposed;
    private bool _faulted;
    /// <summary>
    /// Earliest time at which the next reconcile does any work.
    /// </summary>
    private DateTimeOffset _next;
    private int _failures;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    public BoundSerialLink(SerialDeviceBinding binding, Func<IReadOnlyList<SerialDeviceIdentity>> inventory,
        Func<string, ISerialLink> open)
    {
        _binding = binding; _configuredPort = binding.ConfiguredPort; _inventory = inventory; _open = open;
    }

    public BoundSerialLink(string configuredPort, Func<SerialDeviceBinding> bind,
        Func<IReadOnlyList<SerialDeviceIdentity>> inventory, Func<string, ISerialLink> open)
    {
        _configuredPort = configuredPort; _bind = bind; _inventory = inventory; _open = open;
    }

    public string PortName => _configuredPort;
    public bool IsOpen { get { lock (_gate) return !_disposed && !_faulted && _link?.IsOpen == true; } }
    public string IdentityEvidence => _binding?.Evidence ?? "serial_identity_not_bound";
    public event Action<ReadOnlyMemory<byte>>? Received;
    public event Action<Exception>? Faulted;

    public async Task ReconcileAsync(DateTimeOffset now, CancellationToken ct)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Throttling applies even when the link is healthy: a call before _next returns at
            // once and checks nothing.
            if (now < _next) return;
            // The wait grows with consecutive failures: 0 failures gives 5 s, 2 gives 15 s, and
            // the cap of 5 gives min(30, 30) = 30 s.
            _next = now.AddSeconds(Math.Min(30, 5 * (1 + _failures)));
            string port;
            try
            {
                // A missing binding or unresolvable device retires the current link, which raises
                // Faulted if one existed, and counts as a failure, so the next attempt waits
                // longer.
                if (_binding is null) { var bound = _bind?.Invoke() ?? throw new IOException("serial_binding_missing"); _binding = bound; }
                port = _binding.Resolve(_inventory());
            }
            catch (Exception error) { await RetireAsync(error); _failures = Math.Min(5, _failures + 1); return; }
            ISerialLink? current; lock (_gate) current = _link;
            // The current link is kept only when it is open, not marked faulted and already on the
            // resolved port; otherwise it is torn down and reopened.
            if (!_faulted && current is not null && current.IsOpen
                && current.PortName.Equals(port, StringComparison.OrdinalIgnoreCase)) return;
            await RetireAsync(new IOException("serial_connection_changed"));
            try
            {
                // If _open throws, _link stays null after the retire above, the error goes out
                // through Faulted instead of being thrown, and the backoff grows.
                var link = _open(port); long generation;
                lock (_gate)
                {
                    generation = ++_generation; _link = link; _faulted = false;
                    // Events are forwarded only while this link is still current; the captured
                    // generation drops callbacks from a link that was replaced or has already
                    // faulted. Handlers run with _gate held.
                    link.Received += data => { lock (_gate) if (!_disposed && generation == _generation && ReferenceEquals(_link, link)) Received?.Invoke(data); };
                    // The first fault from the current link bumps the generation so the link goes
                    // silent and marks the wrapper faulted; the dead link stays in _link until the
                    // next reconcile retires it.
                    link.Faulted += error => { lock (_gate) if (!_disposed && generation == _generation && ReferenceEquals(_link, link)) { _generation++; _faulted = true; Faulted?.Invoke(error); } };
                }
                _failures = 0;
            }
            catch (Exception error) { _failures = Math.Min(5, _failures + 1); Faulted?.Invoke(error); }
        }
        finally { _lifecycle.Release(); }
    }

    private async Task RetireAsync(Exception error)
    {
        ISerialLink? link; 
        // Faulted is raised with the retirement reason only when a link was actually detached;
        // disposing the link happens outside _gate.
        lock (_gate) { link = _link; _link = null; _generation++; if (link is not null) Faulted?.Invoke(error); }
        if (link is not null) await link.DisposeAsync().ConfigureAwait(false);
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        // Reconcile takes and releases the semaphore on its own, and its throttle may skip the
        // work, so the state can change before the checks below.
        await ReconcileAsync(DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ISerialLink? link; lock (_gate) link = _link;
            if (_faulted || link?.IsOpen != true)
                throw new IOException("serial_bound_device_unavailable");
            // The binding is resolved again against a fresh inventory, so a write is refused with
            // an exception when the bound device is no longer on the link's port; no reconnect
            // happens here.
            var resolved = (_binding ?? throw new IOException("serial_binding_missing")).Resolve(_inventory());
            if (!resolved.Equals(link.PortName, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("serial_connection_changed");
            }
            await link.WriteAsync(data, ct).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeat calls return without retiring anything again.
            if (_disposed) return;
            _disposed = true;
            await RetireAsync(new IOException("serial_owner_closed"));
        }
        finally { _lifecycle.Release(); }
    }
}
