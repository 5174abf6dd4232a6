/*
 * Routes local payment inputs from a serial pulse listener or a HID joystick listener to the
 * caller. Connect picks one of the two as the active listener, and both feed OnInput, which
 * branches on the configured type. Button presses pass a press filter, joystick input is forwarded
 * as a raw HID pulse, and serial pulses go through PulseReleaseBinding against the armed intent
 * and the processed-key state. Bind and ArmIntent should run before pulses arrive, because each
 * signal is stamped with the bound identifiers and only an armed intent can be released. Decisions
 * are kept in a newest-first audit capped at 50.
 */
using System.Collections.Generic;
using CydaTro.Core.Payments;
using CydaTro.Core.Hardware;

namespace CydaTro.Hardware.Payments;

public sealed class LocalPulseService : IDisposable
{
    /// <summary>
    /// Both listeners stay subscribed to OnInput for the service's lifetime; which one counts is
    /// held in _listener.
    /// </summary>
    private readonly Devices.SerialPulseListener _serial;
    private readonly Devices.IPulseInputListener _joystick;
    public event EventHandler<PulseAuditEntry>? ReleaseGranted;
    public event EventHandler<PulseAuditEntry>? SignalObserved;
    /// <summary>
    /// Starts as the serial listener and is switched only by Connect; Status, Disconnect and the
    /// binding decision all read this one.
    /// </summary>
    private Devices.IPulseInputListener _listener;
    public event EventHandler<HidPulseObservation>? HidPaymentPulse;
    public bool PaymentInputConnected => _listener.Connected;
    public event EventHandler<HidSourceDiagnostic>? HidDiagnostic; public event EventHandler<Devices.LocalInputEvent>? ButtonPressed; private readonly Func<long> _now;
    private readonly List<PulseAuditEntry> _audit = [];
    private readonly object _gate = new();
    private LocalInputConfig _config = new();
    /// <summary>
    /// Holds the processed keys and released intents; it is replaced by Seed and advanced by
    /// PulseReleaseBinding.Apply after each validated release.
    /// </summary>
    private PulseBindingState _state = PulseBindingState.Empty();
    private PulseIntent? _intent;
    private string _tenantId = string.Empty, _boothId = string.Empty, _deviceId = string.Empty, _terminalId = string.Empty;
    private PulseBindingRefusal _lastReason;
    private LocalInputOutcome _lastOutcome = LocalInputOutcome.NotObserved;
    private int _validated, _rejected;
    /// <summary>
    /// Created lazily from the current config on the first button input and cleared by Connect, so
    /// a new config gets a fresh filter.
    /// </summary>
    private ButtonPressFilter? _buttonFilter;

    public LocalPulseService(Devices.SerialPulseListener? listener = null, Func<long>? now = null, Devices.IPulseInputListener? joystick = null)
    {
        // The default clock is Unix time in milliseconds, and the same clock is handed to a
        // default serial listener.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _serial = listener ?? new(_now);
        _joystick = joystick ?? new Devices.RawInputHidListener();
        _serial.InputObserved += OnInput;
        _joystick.InputObserved += OnInput;
        // Diagnostics are forwarded only when the joystick listener is the raw-input HID kind.
        if (_joystick is Devices.RawInputHidListener raw) raw.Diagnostic += (_, d)=>HidDiagnostic?.Invoke(this,d);
        _listener = _serial;
    }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while OnInput inserts.
    /// </summary>
    public IReadOnlyList<PulseAuditEntry> Audit { get { lock (_gate) return [.. _audit]; } }
    public LocalInputConfig Config => _config;
    public void ConfigureSerialIdentity(string directory, string owner) => _serial.ConfigureIdentity(directory, owner);
    public void Bind(string tenantId, string boothId, string deviceId, string terminalId)
    {
        _tenantId = tenantId; _boothId = boothId; _deviceId = deviceId; _terminalId = terminalId;
    }
    /// <summary>
    /// Replaces both sets rather than merging them, with ordinal comparison so keys match exactly.
    /// </summary>
    public void Seed(IEnumerable<string> processedKeys, IEnumerable<string> releasedIntents) =>
        _state = _state with { ProcessedKeys = new HashSet<string>(processedKeys, StringComparer.Ordinal), ReleasedIntents = new HashSet<string>(releasedIntents, StringComparer.Ordinal) };
    public bool Connect(LocalInputConfig config)
    {
        _buttonFilter = null;
        _config = config;
        // Both listeners are stopped first, so at most the chosen one is connected afterwards;
        // with type None nothing is reconnected and _listener keeps its previous value.
        _serial.Disconnect(); _joystick.Disconnect();
        if (config.Type == LocalInputType.None) return false;
        _listener = LocalInputContract.IsJoystick(config) ? _joystick : _serial;
        return _listener.Connect(config);
    }
    public void Disconnect() => _listener.Disconnect();
    public void ArmIntent(PulseIntent intent) => _intent = intent;
    public LocalPulseStatus Status()
    {
        // Only whether at least one release was validated feeds the state, not the count itself.
        var state = LocalInputContract.State(_config, _listener.Connected, _validated > 0);
        // Identity evidence comes from the serial listener only when it is the active one;
        // otherwise the fixed label for exact HID paths is reported.
        return new LocalPulseStatus(
            _listener.Connected, _config.DevicePath, _config.PulseProtocol, state.ToString().ToLowerInvariant(),
            _listener.LastEventAtMs, _lastOutcome.ToString().ToLowerInvariant(), _lastReason.ToString(),
            _validated, _rejected, _listener.LastError, _intent?.IntentId) { IdentityEvidence = ReferenceEquals(_listener, _serial) ? _serial.IdentityEvidence : "exact_hid_path" };
    }
    public IReadOnlyList<Devices.LocalDeviceInfo> Devices() => new Devices.WindowsLocalDeviceInventory().Discover().Concat(CydaTro.Hardware.Devices.RawInputHidListener.Discover()).ToList();

    private void OnInput(object? _, Devices.LocalInputEvent input)
    {
        // Button inputs never reach the release binding; a press raises ButtonPressed only when
        // the filter accepts its timing, sequence and session.
        if(_config.Type==LocalInputType.Button){ _buttonFilter ??= new(_config);
            if(_buttonFilter.Accept(input.AtMs,input.DurationMs,input.Sequence,input.BridgeSession)) ButtonPressed?.Invoke(this,input); return; }
        // Joystick pulses are forwarded with the device path and button number and are not
        // validated here.
        if(LocalInputContract.IsJoystick(_config)){ HidPaymentPulse?.Invoke(this,new(input.BridgeSession,input.Sequence,input.DurationMs,input.AtMs,_config.DevicePath,_config.JoystickButton)); return; }
        var signal = new PulseSignal(_tenantId, _boothId, _deviceId, _terminalId, _config.PulseProtocol, input.Kind, input.DurationMs, input.AtMs, input.Sequence, input.BridgeSession);
        var result = PulseReleaseBinding.Decide(_config, _state, signal, _intent, _listener.Connected);
        var audit = PulseReleaseBinding.Audit(signal, _config.DevicePath, _intent, null, result);
        // The newest entry goes first; at 51 entries RemoveRange(50, 1) drops the oldest, keeping
        // 50.
        lock (_gate) { _audit.Insert(0, audit); if (_audit.Count > 50) _audit.RemoveRange(50, _audit.Count - 50); }
        _lastOutcome = result.Outcome; _lastReason = result.Reason;
        // A validated result with no armed intent is counted as rejected and releases nothing.
        if (result.Validated && _intent is { } intent)
        {
            _state = PulseReleaseBinding.Apply(_state, signal, intent, result.Key);
            // The intent stays armed but is marked Released, and this copy is what the next Decide
            // call receives.
            _validated++; _intent = intent with { Released = true };
            ReleaseGranted?.Invoke(this, audit);
        }
        else _rejected++;
        // Raised for every signal that reaches the binding, after ReleaseGranted when one was
        // granted.
        SignalObserved?.Invoke(this, audit);
    }
    public void Dispose()
    {
        // Handlers are removed before the listeners are disposed.
        _serial.InputObserved -= OnInput; _joystick.InputObserved -= OnInput;
        _serial.Dispose(); _joystick.Dispose();
    }
}
