/*
 * Reads Nayax pulses from a serial port through a SerialPulseListener and passes each one through
 * a NayaxPulseFilter before raising PulseObserved. ConfigureIdentity has to run before
 * ConnectAsync because the listener is created there; without it, connecting ends in Error with
 * the binding-missing message. ConnectAsync validates the config, closes any previous connection,
 * starts a new filter session and reconnects the listener with framing derived from the config.
 */
using System.IO.Ports;
using CydaTro.Core.Payments;

namespace CydaTro.Hardware.Payments;

/// Echte Nayax-serial bridge. Opent de COM-poort en leest pulsen daar vandaan,
/// en gaat altijd door NayaxGate, nooit rechtstreeks door. Geen tweede, zwakkere pad.
public sealed class SerialNayaxBridge : INayaxBridge, IDisposable
{
    private readonly Func<long> _now;
    private readonly string _terminalId;
    private NayaxBridgeConfig? _config;
    private NayaxPulseFilter _filter;
    private NayaxBridgeConnection _connection = NayaxBridgeConnection.Disconnected;
    private string? _lastError;
    private long? _lastEventAtMs;
    /// <summary>
    /// Created once by ConfigureIdentity and reused across connects; Close only unsubscribes and
    /// disconnects it.
    /// </summary>
    private Devices.SerialPulseListener? _boundListener;

    public void ConfigureIdentity(string directory, string owner)
    {
        _boundListener ??= new(_now);
        _boundListener.ConfigureIdentity(directory, owner);
    }
    public SerialNayaxBridge(string terminalId, Func<long>? now = null)
    {
        _terminalId = terminalId;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _filter = new NayaxPulseFilter(NewSession(), _now);
    }
    public event EventHandler<NayaxPulseEventArgs>? PulseObserved;
    /// <summary>
    /// Once a listener exists, the reported connection comes from its Connected flag rather than
    /// _connection, and its LastError takes precedence.
    /// </summary>
    public NayaxBridgeStatus Status => new(
        _boundListener == null ? _connection : _boundListener.Connected ? NayaxBridgeConnection.Connected : NayaxBridgeConnection.Error,
        _config?.Port ?? string.Empty, _filter.BridgeSession, _lastEventAtMs,
        _filter.Accepted, _filter.Rejected, _filter.LastRefusal == NayaxPulseRefusal.Ok ? null : _filter.LastRefusal.ToString(),
        _boundListener?.LastError ?? _lastError);
    public void SeedProcessedKeys(IEnumerable<string> keys) => _filter.SeedProcessedKeys(keys);
    public Task<NayaxBridgeStatus> ConnectAsync(NayaxBridgeConfig config, CancellationToken ct)
    {
        var result = NayaxGate.ValidateBridgeConfig(config);
        // A refused config leaves the current listener, config and session untouched.
        if (!result.Ok)
        {
            _connection = NayaxBridgeConnection.Error;
            _lastError = $"configuratie geweigerd: {result.Reason}";
            return Task.FromResult(Status);
        }
        // Any failure in this block, including the missing listener, sets Error with the exception
        // message.
        try
        {
            Close();
            _config = result.Config;
            _connection = NayaxBridgeConnection.Connecting;
            _filter.Restart(NewSession());
            var listener = _boundListener ?? throw new InvalidOperationException("nayax_serial_owner_binding_missing");
            // Removing before adding keeps a single subscription even when ConnectAsync runs
            // repeatedly.
            listener.InputObserved -= OnBoundInput; listener.InputObserved += OnBoundInput;
            // Unknown parity maps to None, and any stop-bit value other than 1.5 or 2.0 maps to
            // One; for example, StopBits 1.5 gives OnePointFive here.
            listener.ConfigureFraming(config.Parity switch { NayaxParity.Even => Parity.Even, NayaxParity.Odd => Parity.Odd, NayaxParity.Mark => Parity.Mark, NayaxParity.Space => Parity.Space, _ => Parity.None },
                config.StopBits switch { 1.5 => StopBits.OnePointFive, 2.0 => StopBits.Two, _ => StopBits.One });
            // The listener config carries the port, baud rate and data bits, the nayax protocol,
            // and PulseMs as the minimum pulse length.
            listener.Connect(new Core.Hardware.LocalInputConfig{Type=Core.Hardware.LocalInputType.Serial,DevicePath=config.Port,Baud=config.BaudRate,DataBits=config.DataBits,Parity=config.Parity==NayaxParity.Even?"e":config.Parity==NayaxParity.Odd?"o":"n",StopBits=config.StopBits==2?2:1,PulseProtocol="nayax",PulseMinMs=config.PulseMs});
        }
        catch (Exception ex) { _connection = NayaxBridgeConnection.Error; _lastError = ex.Message; }
        return Task.FromResult(Status);
    }
    private void OnBoundInput(object? sender, Devices.LocalInputEvent input)
    {
        // Events from another sender, or arriving while the listener is not connected, are
        // dropped.
        if (!ReferenceEquals(sender, _boundListener) || _boundListener?.Connected != true) return;
        Report(input.DurationMs, input.Signal);
    }
    public Task DisconnectAsync()
    {
        Close();
        _connection = NayaxBridgeConnection.Disconnected;
        return Task.CompletedTask;
    }
    public async Task<NayaxBridgeStatus> ResetAsync(CancellationToken ct)
    {
        // The config is captured before disconnecting so the same config is reconnected with a
        // fresh session; with no config yet, only the status is returned.
        var config = _config;
        await DisconnectAsync();
        if (config is null) return Status;
        return await ConnectAsync(config, ct);
    }
    private void Report(int durationMs, string signal)
    {
        // Pulses arriving before a config has been accepted are ignored and not counted.
        if (_config is null) return;
        var args = _filter.Observe(_config, _terminalId, durationMs, signal, simulated: false);
        _lastEventAtMs = args.Observation.AtMs;
        PulseObserved?.Invoke(this, args);
    }
    private void Close() { if (_boundListener is { } l) { l.InputObserved -= OnBoundInput; l.Disconnect(); } }
    /// <summary>
    /// Session ids are plain 32-digit GUIDs without the test prefix.
    /// </summary>
    private static string NewSession() => Guid.NewGuid().ToString("n");
    public void Dispose() => Close();
}
