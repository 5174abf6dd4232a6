using System.Text.Json;

namespace CydaTro.Core.Lighting.UsbPower;

/// <summary>
/// Lighting as port power (YKUSH XS, docs/HARDWARE.md "Verlichting ALS USB-VOEDING"): desired = session &&
/// !maintenance && !servicePanel && !toolLock && !shutdown, switched ON immediately BEFORE the first capture
/// of a lease, OFF when the session ends; shutdown switches OFF once. Single serialized exchange path: a failed exchange
/// disposes the transport so the next command rebuilds it fresh (cancellation can never leave two readers racing).
/// Invariant I1 (REQUIRED): capture MUST hold a valid lease (or an explicit service test).
/// </summary>
public sealed class UsbPowerLight : IAsyncDisposable
{
    /// <summary>
    /// Covers the switch exchange and the readback together in SwitchLockedAsync, not each exchange
    /// separately.
    /// </summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryAfterFault = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Total pre-capture allowance, shared by the lock wait and the switch. Example: 1.2 s waiting
    /// for the lock leaves about 0.3 s for the exchange, despite the 2 s CommandTimeout.
    /// </summary>
    public static readonly TimeSpan PreCaptureBudget = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// With the 50 ms step in AwaitPrepareAllowedAsync, 500 ms gives at most 10 delays and 11
    /// refusal checks.
    /// </summary>
    public static readonly TimeSpan LeaseWait = TimeSpan.FromMilliseconds(500);

    private const byte PowerOnCommand = 0x11;
    private const byte PowerOffCommand = 0x01;
    private const byte GetStatusCommand = 0x21;

    // Single explicit lifecycle flag: set while the service-menu test owns the light — including last HID probe, exchange and
    // final read — consumers stand down on seeing it (the only code that checks it outside the lock). A service test must never be able
    // to lose to a concurrent sign-in/session prepare.
    private int _serviceTestOwned;
    public bool ServiceTestOwned => Volatile.Read(ref _serviceTestOwned) != 0;

    public static bool DesiredOn(
        bool guestSessionActive, bool maintenance, bool servicePanelOpen, bool toolLock, bool shuttingDown)
        => guestSessionActive && !maintenance && !servicePanelOpen && !toolLock && !shuttingDown;
    private readonly Func<UsbPowerSettings, IUsbPowerTransport> _factory;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _one = new(1, 1);
    private UsbPowerSettings _settings = UsbPowerSettings.Off;
    private IUsbPowerTransport? _transport;
    private bool? _confirmedOn;
    private string? _lastError;
    private DateTimeOffset _lastFaultAt = DateTimeOffset.MinValue;
    private DateTimeOffset? _lastConfirmedAt;
    private bool _tested;
    private long _observationSeq;
    private long _prepareObservation = long.MinValue;

    public UsbPowerLight(Func<UsbPowerSettings, IUsbPowerTransport> factory, Func<DateTimeOffset>? now = null)
    {
        _factory = factory;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public UsbPowerSettings Settings => _settings;

    /// <summary>
    /// Precedence is disabled, then misconfigured, then fault, then unknown, then on/off. A fault
    /// still reports the last confirmed state and time.
    /// </summary>
    public UsbPowerStatus Status
    {
        get
        {
            if (!_settings.Enabled)
            {
                return new UsbPowerStatus(UsbPowerHealth.Disabled, null, null, null);
            }
            if (_settings.Problem is { } problem)
            {
                return new UsbPowerStatus(UsbPowerHealth.Misconfigured, null, problem, null);
            }
            if (_lastError is not null)
            {
                return new UsbPowerStatus(UsbPowerHealth.Fault, _confirmedOn, _lastError, _lastConfirmedAt);
            }
            if (!_tested || _confirmedOn is null)
            {
                return new UsbPowerStatus(UsbPowerHealth.Unknown, null, null, null);
            }
            return new UsbPowerStatus(
                _confirmedOn == true ? UsbPowerHealth.On : UsbPowerHealth.Off,
                _confirmedOn, null, _lastConfirmedAt);
        }
    }

    /// <summary>Config write path (POST /config): adopt the next snapshot; close the transport on any change.</summary>
    public async Task ApplyAsync(UsbPowerSettings next, CancellationToken ct)
    {
        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Unchanged settings cause no exchange and keep the confirmed state.
            if (next == _settings)
            {
                return;
            }
            if (_transport is not null)
            {
                // Switch OFF through the old transport first, so the light is not left ON under
                // settings that no longer address it. A failed OFF has already dropped the
                // transport, so the dispose below is then a no-op.
                await SwitchLockedAsync(false, ct).ConfigureAwait(false);
                await DisposeTransportLockedAsync().ConfigureAwait(false);
            }
            _settings = next;
            // Status stays Unknown until the new settings have produced a confirmed readback.
            _confirmedOn = null;
            _lastError = null;
            _tested = false;
            if (next.Enabled && next.Problem is null)
            {
                // The initial OFF under the new settings doubles as the first verified exchange.
                await SwitchLockedAsync(false, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>Automated run-phase observation (heartbeat / sign-in). Capture is NOT here.</summary>
    public async Task<bool> ObserveAsync(bool sessionActive, CancellationToken ct, bool force = false, long observation = long.MaxValue)
    {
        if (!_settings.Enabled || _settings.Problem is not null)
        {
            return false;
        }
        if (ServiceTestOwned)
        {
            return false;
        }
        // maxSeq: a heartbeat that started its wait BEFORE a session prepare must not switch the light OFF afterwards,
        // and an older responder must not overwrite a newer end. Prepare/end/config write paths bypass this.
        if (!sessionActive && !force && observation < Interlocked.Read(ref _prepareObservation))
        {
            return false; // stale OFF observation - a newer prepare already ran
        }
        // A recorded error forces a new attempt even when the requested state matches.
        if (_confirmedOn == sessionActive && _lastError is null)
        {
            return false; // no change → no exchange, no flicker
        }
        if (_lastError is not null && _now() - _lastFaultAt < RetryAfterFault)
        {
            return false; // backoff after a fault instead of HID spam every heartbeat
        }
        // Zero-timeout try: a heartbeat never queues behind a running exchange.
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return false; // the heartbeat's next pass converges
        }
        try
        {
            return await SwitchLockedAsync(sessionActive, ct).ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>Service-panel LED test (force-sent, explicit operator buttons only) and e2e/maintenance path.</summary>
    public async Task<bool> TestAsync(bool on, CancellationToken ct)
    {
        if (!_settings.Enabled || _settings.Problem is not null)
        {
            return false;
        }
        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await SwitchLockedAsync(on, ct).ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Explicit service-panel LED test: switch → operator hold → OFF. An ON test ALWAYS ends with OFF (cancellation
    /// shielded), whether or not the ON leg acked — a timed-out service test never leaves the light ON.
    /// </summary>
    public async Task<bool> RunServiceTestAsync(bool on, TimeSpan hold, CancellationToken ct)
    {
        // Exclusive ownership for the WHOLE test: CAS before the first exchange, released only after the final
        // read, independent of how the ON leg or gateway continuation ends. A concurrent prepare/heartbeat stands down.
        if (Interlocked.CompareExchange(ref _serviceTestOwned, 1, 0) != 0)
        {
            return false;
        }
        try
        {
            // Returns false without any exchange when disabled or misconfigured. The OFF leg below
            // does the same.
            var result = await TestAsync(on, ct).ConfigureAwait(false);
            if (on)
            {
                try
                {
                    await Task.Delay(hold, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // operator intent gone (sign-in/power/battery abort): still end with OFF below
                }
                // Uses CancellationToken.None so the OFF is still sent after cancellation.
                // SwitchLockedAsync still bounds the exchange with CommandTimeout.
                await TestAsync(false, CancellationToken.None).ConfigureAwait(false);
            }
            // Reports only the requested leg, not the closing OFF.
            return result;
        }
        finally
        {
            // Cleared in finally so a throwing or cancelled test cannot keep consumers stood down.
            Volatile.Write(ref _serviceTestOwned, 0);
        }
    }

    /// <summary>
    /// Before-first-capture: switch ON (or confirm it is already ON) and record this as the newest prepare observation,
    /// bounded by <see cref="PreCaptureBudget"/>. Callers MUST proceed to capture either way (I1 — light = safety, never
    /// capture-blocking).
    /// </summary>
    public async Task<bool> EnsureOnBeforeCaptureAsync(CancellationToken ct)
    {
        if (!_settings.Enabled || _settings.Problem is not null || ServiceTestOwned)
        {
            return false;
        }
        // Stamped before waiting for the lock, so a heartbeat that stamps later is never treated
        // as stale against this prepare.
        var stamp = NextObservation(); // pre-capture ON is the NEWEST observation: never expired by a stale wait abort
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single deadline covers both the lock wait and the switch below.
        cts.CancelAfter(PreCaptureBudget);
        try
        {
            if (!await _one.WaitAsync(PreCaptureBudget, cts.Token).ConfigureAwait(false))
            {
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        try
        {
            // Already confirmed ON: no exchange, but the stamp still counts as the newest prepare.
            if (_confirmedOn == true && _lastError is null)
            {
                MarkPrepared(stamp);
                return true;
            }
            var ok = await SwitchLockedAsync(true, cts.Token).ConfigureAwait(false);
            // Only a confirmed ON advances the stamp. A failed ON leaves stale-OFF checks
            // comparing against the previous prepare.
            if (ok) MarkPrepared(stamp);
            return ok;
        }
        finally
        {
            _one.Release();
        }
    }

    public long NextObservation() => Interlocked.Increment(ref _observationSeq);

    /// <summary>Within one lease only the LATEST observation may end it (prompt/print/due overlap: newer asks cancel older).
    ///  CAS loop: maxSeq test and write are one atomic step — a newer prepare must never be lost to an older one racing it.</summary>
    private void MarkPrepared(long stamp)
    {
        long seen;
        do
        {
            seen = Interlocked.Read(ref _prepareObservation);
            // Keeps the maximum. An equal or older stamp never lowers it.
            if (stamp <= seen)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _prepareObservation, stamp, seen) != seen);
    }

    /// <summary>Bounded latest winner: a sign-in right before capture may still claim the run token within the
    /// bounded wait; a sign-in that does not land stays a normal no_guest_session refusal. The refusal is re-checked every step,
    /// so any other refusal that appears during the wait still aborts.</summary>
    /// <param name="refusal">current prepare refusal (PrepareRefusal with the CURRENT run/session snapshot).</param>
    /// <param name="wait">bounded claim window (the callers' LeaseWait).</param>
    /// <param name="delay">per-ring delay (CaptureRing.Delay): a canceled test ring must not leave an orphan loop delaying its own backend.</param>
    /// <param name="ct">an observer going away/phase moving away aborts (cancelled).</param>
    /// <returns>null ready, "cancelled" phase moved away, else a prepare refusal.</returns>
    public static async Task<string> AwaitPrepareAllowedAsync(
        Func<string?> refusal, TimeSpan wait, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        var step = TimeSpan.FromMilliseconds(50);
        var waited = TimeSpan.Zero;
        while (true)
        {
            var current = refusal();
            // A null result (ready) also returns here. Only "no_guest_session" keeps waiting, and
            // waited counts whole 50 ms steps rather than elapsed time.
            if (current != "no_guest_session" || waited >= wait) return current; // ready / another refusal(!) / boundary wins
            try { await delay(step, ct); } catch (OperationCanceledException) { return "cancelled"; }
            waited += step;
        }
    }

    /// <summary>REQUIRED pre-first-capture precondition ("fresh desired run state" — stop/sign-out/phase
    /// transition/maintenance means no NEW light state): returns null when ready, else a machine-readable refusal —
    /// enabled, not shutting down, no maintenance, service menu closed, fresh guest lease. A faulty transport left by a
    /// previous failure is rebuilt INSIDE SwitchLockedAsync, so a switch that returns after a replug is verified by the
    /// prepare ON itself.</summary>
    public static string? PrepareRefusal(
        bool enabled, bool maintenance, bool servicePanelOpen, bool serverUnpaired, bool shuttingDown, bool guestLeaseFresh)
    {
        if (!enabled)
        {
            return "not_configured";
        }
        if (shuttingDown)
        {
            return "shutting_down"; // the last own USB pull/OFF before natural app shutdown
        }
        if (maintenance)
        {
            return "maintenance";
        }
        if (servicePanelOpen)
        {
            return "service_menu_open";
        }
        // A lease-loss abort of THIS sign-in leaves serverUnpaired true in the same pass: must still be no_guest_session,
        // or the ring's bounded settle would stop waiting instead of retrying with a fresh observation.
        if (!guestLeaseFresh)
        {
            return serverUnpaired ? "server_unpaired" : "no_guest_session";
        }
        return null; // ready: a previous failure's rebuild was verified by SwitchLockedAsync itself
    }

    /// <summary>One rebuild + switch exchange + readback. NEVER throws, never leaves an open HID stream on failure.</summary>
    private async Task<bool> SwitchLockedAsync(bool on, CancellationToken ct)
    {
        try
        {
            // A factory returning null is recorded as "switch_not_found".
            _transport ??= _factory(_settings) ?? throw new InvalidOperationException("switch_not_found");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CommandTimeout);
            if (!YkushXsProtocol.IsAck(await _transport.ExchangeAsync(
                    YkushXsProtocol.BuildReport(on ? PowerOnCommand : PowerOffCommand), cts.Token)
                .ConfigureAwait(false)))
            {
                throw new InvalidOperationException("no_ack");
            }
            var status = YkushXsProtocol.ParseStatus(await _transport.ExchangeAsync(
                YkushXsProtocol.BuildReport(GetStatusCommand), cts.Token).ConfigureAwait(false))
                ?? throw new InvalidOperationException("no_status");
            // An ack alone is not enough: the state read back must match the requested one.
            if (status != on)
            {
                throw new InvalidOperationException("readback_mismatch");
            }
            _confirmedOn = status;
            _lastConfirmedAt = _now();
            _lastError = null;
            _tested = true;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // short machine codes are kept as they are, anything else is reduced to the exception type name
            _lastError = ex is OperationCanceledException ? "timeout"
                : ex.Message is { Length: > 0 and <= 40 } message && !message.Contains(' ') ? message
                : ex.GetType().Name;
            _lastFaultAt = _now();
            // After a failure the port state is unknown, so the next observation cannot skip on a
            // stale match.
            _confirmedOn = null;
            await DisposeTransportLockedAsync().ConfigureAwait(false); // fresh, bounded rebuild on the next switch
            return false;
        }
    }

    private async Task DisposeTransportLockedAsync()
    {
        var transport = _transport;
        _transport = null;
        if (transport is not null)
        {
            try
            {
                // WaitAsync stops waiting after CommandTimeout but does not stop the dispose,
                // which may still run on.
                await transport.DisposeAsync().AsTask().WaitAsync(CommandTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // bounded; already-open streams must be able to die during process teardown
            }
        }
    }

    /// <summary>App shutdown: last own USB pull (OFF). Bounded acquisition (a wedged in-flight transfer must not eat the
    /// native shutdown watchdog); if acquisition times out the light is left to the watchdog.</summary>
    public async ValueTask DisposeAsync()
    {
        // A timed-out acquisition returns without the OFF and without disposing the transport.
        if (!await _one.WaitAsync(CommandTimeout).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            if (_settings.Enabled && _settings.Problem is null)
            {
                await SwitchLockedAsync(false, CancellationToken.None).ConfigureAwait(false);
            }
            await DisposeTransportLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }

    public object StatusPayload()
    {
        var status = Status;
        // These property names are the payload keys. "O" is the round-trip ISO 8601 format.
        return new
        {
            enabled = _settings.Enabled,
            model = _settings.Model,
            state = status.Health.ToString().ToLowerInvariant(),
            confirmed_on = status.ConfirmedOn,
            last_error = status.LastError,
            last_confirmed_at = status.LastConfirmedAt?.ToString("O"),
        };
    }
}

public static class UsbPowerConfig
{
    public static UsbPowerSettings Parse(JsonElement? lighting)
    {
        if (lighting is not { ValueKind: JsonValueKind.Object } l
            || !l.TryGetProperty("usb_power", out var usb)
            || usb.ValueKind != JsonValueKind.Object)
        {
            return UsbPowerSettings.Off;
        }
        // Only a JSON true enables. The string "true", 1 or a missing property all leave the
        // feature disabled.
        var enabled = usb.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
        var model = usb.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() ?? "" : "ykush_xs";
        var serial = usb.TryGetProperty("serial", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;
        return new UsbPowerSettings(enabled, model, serial);
    }
}
