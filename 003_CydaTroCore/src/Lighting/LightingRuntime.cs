using System.Text.Json;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Owns the light controller, the adapter it was built with, and the
/// epoch/config-apply rule: Apply(settings) builds a new adapter for the new
/// settings; a failing factory is reported as LastCreateError.
/// </summary>
public sealed class LightingRuntime
{
    /// <summary>Bound of disable/close: the serial/BLE wait inside the adapter
    /// cannot poison shutdown.</summary>
    public static readonly TimeSpan ShutdownBound = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A factory that throws leaves the new controller without an adapter and its error in
    /// LastCreateError.
    /// </summary>
    private readonly Func<LightingSettings, ILightAdapter> _adapterFactory;  // throws → unavailable
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;        // test timeline seam
    private readonly Func<double>? _monotonicMs;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private LightingController _controller;
    private string _fingerprint;
    private ILightAdapter? _adapter;

    public LightingRuntime(
        Func<LightingSettings, ILightAdapter> adapterFactory,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? monotonicMs = null)
    {
        _adapterFactory = adapterFactory;
        _delay = delay;
        _monotonicMs = monotonicMs;
        // Starts as a controller for default settings with no adapter, and the fingerprint matches
        // it, so applying default settings first returns false.
        _controller = new LightingController(new LightingSettings(), null);
        _fingerprint = LightingConfig.Fingerprint(new LightingSettings());
    }

    public string? LastCreateError { get; private set; }

    public LightingController Controller { get { lock (_gate) return _controller; } }

    /// <summary>True when the native runtime is authoritative for vendor lights
    /// (the current controller is enabled).</summary>
    public bool NativeOwnsLights => Controller.Enabled;

    /// <summary>Sync convenience for tests/managed callers.</summary>
    public void Apply(LightingSettings settings)
        => ApplyAsync(settings).GetAwaiter().GetResult();

    /// <summary>
    /// The epoch rule. Unchanged: returns false without touching the
    /// adapter. Changed: bounded shutdown of the old controller, dispose the
    /// old adapter (serial port released), build the new adapter from the
    /// new settings. A thrown factory error is published as LastCreateError
    /// (port_conflict → owner id, otherwise the exception type name).
    /// </summary>
    public async Task<bool> ApplyAsync(LightingSettings settings)
    {
        // The fingerprint depends only on the settings, so it is computed before waiting for the
        // apply gate.
        var fp = LightingConfig.Fingerprint(settings);
        // Serializes whole applies so two calls never interleave shutdown, dispose and create.
        // _gate only guards the short swaps, so Controller readers never wait on this slow work.
        await _applyGate.WaitAsync().ConfigureAwait(false);
        try
        {
            LightingController previous;
            lock (_gate)
            {
                if (fp == _fingerprint) return false;
                previous = _controller;
            }
            // Only enabled settings that pass validation get an adapter. Any other settings still
            // replace the controller, but with a null adapter.
            var willEnable = settings.Enabled && LightingValidation.Validate(settings) is null;
            // The old controller is shut down before its adapter is disposed, so it never drives a
            // released port.
            await previous.ShutdownAsync(ShutdownBound, restoreIdle: !willEnable).ConfigureAwait(false);
            if (_adapter is IAsyncDisposable asyncDisposable)
            {
                try
                {
                    // Dispose is bounded like shutdown. A timeout or failure is ignored and the
                    // new adapter is still built.
                    await asyncDisposable.DisposeAsync().AsTask().WaitAsync(ShutdownBound).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
            // The old adapter is dropped even if the factory then throws.
            _adapter = null;
            ILightAdapter? adapter = null;
            string? createError = null;
            if (willEnable)
            {
                try { adapter = _adapterFactory(settings); }
                catch (Exception e)
                {
                    adapter = null;
                    createError = e is Serial.SerialPortConflictException c
                        ? "port_conflict:" + c.Owner
                        : e.GetType().Name;
                }
            }
            // The controller is always replaced, even with a null adapter.
            var controller = new LightingController(settings, adapter, _delay, monotonicMs: _monotonicMs);
            // All four fields change together under _gate, so readers see one epoch. A successful
            // create clears LastCreateError.
            lock (_gate)
            {
                _controller = controller;
                _fingerprint = fp;
                _adapter = adapter;
                LastCreateError = createError;
            }
            return true;
        }
        finally { _applyGate.Release(); }
    }

    /// <summary>Bounded status object for the web panel.</summary>
    public object StatusPayload()
    {
        // Controller is read once, so all status fields come from the same epoch.
        var c = Controller;
        var s = c.Status;
        var native = c.Enabled;
        string? health = s.Health.ToString().ToLowerInvariant();
        string? provider = s.Provider.ToString();
        string? cue = s.CurrentCue?.ToString().ToLowerInvariant();
        // The controller's own error takes precedence over a create error.
        var error = s.LastError ?? LastCreateError;
        string? evidence = _adapter is BleGattLightAdapter ble ? ble.LastEvidence : null;
        return new
        {
            available = true,
            enabled = native,
            owner = native ? "native" : "web",
            health,
            provider,
            cue,
            lastError = error,
            evidence,
            sequence = s.LastFlashSequenceId,
            commandMs = s.LastCommandMs,
            lightOnVsShutterMs = s.LastLightOnVsShutterMs,
            syncClaim = s.SyncClaim,
        };
    }

    /// <summary>
    /// Bounded action dispatch for lightStatus/lightCue/lightFlash. Nothing
    /// here knows a port, a secret, or a command string.
    /// Flash uses the deadline-checked fast path.
    /// </summary>
    public async Task<object> HandleBridgeAsync(string method, JsonElement parameters, CancellationToken ct)
    {
        try
        {
            var controller = Controller;  // pin the epoch synchronously: a cue runs on the epoch the action started under
            switch (method)
            {
                case "lightStatus": return StatusPayload();
                case "lightCue":
                {
                    var cueName = parameters.ValueKind == JsonValueKind.Object
                        && parameters.TryGetProperty("cue", out var cp) && cp.ValueKind == JsonValueKind.String
                            ? cp.GetString() : null;
                    // Enum.TryParse also accepts numbers such as "3", so numeric strings are
                    // refused. Capture is only reachable through lightFlash.
                    if (!Enum.TryParse<LightCue>(cueName, true, out var cue) || cue == LightCue.Capture
                        || int.TryParse(cueName, out _))
                        return new { ok = false, error = "invalid_cue" };
                    var result = await controller.ApplyCueAsync(cue, ct);
                    return new { ok = result.Ok, error = result.Error, elapsedMs = result.Elapsed.TotalMilliseconds };
                }
                case "lightFlash":
                {
                    // sequenceId must be a positive Int64. 0, -1 and 1.5 all give
                    // invalid_sequence.
                    if (parameters.ValueKind != JsonValueKind.Object
                        || !parameters.TryGetProperty("sequenceId", out var sp)
                        || sp.ValueKind != JsonValueKind.Number || !sp.TryGetInt64(out var seq)
                        || seq <= 0)
                        return new { ok = false, error = "invalid_sequence" };
                    // A missing or non-Int32 msUntilShutter means 0. Other values are clamped to
                    // 0..2000, so 5000 becomes 2000 and -10 becomes 0.
                    var until = parameters.TryGetProperty("msUntilShutter", out var up)
                        && up.ValueKind == JsonValueKind.Number && up.TryGetInt32(out var u)
                            ? Math.Clamp(u, 0, 2000) : 0;
                    var result = await controller.FlashAsync(seq, until, ct, enforceDeadline: true);
                    return new
                    {
                        ok = result.Ok, error = result.Error,
                        elapsedMs = result.Elapsed.TotalMilliseconds,
                        onVsShutterMs = result.OnVsShutterMs,
                    };
                }
            }
            // Any other method name is refused without touching the controller.
            return new { ok = false, error = "action_not_allowed" };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // One fail-visible shape for HandleBridgeAsync. Vendor error
            // strings MAY contain USB locators (VID/PID/serials), so the
            // exception message is never reflected here; only "light_error".
            return new { ok = false, error = "light_error" };
        }
    }
}
