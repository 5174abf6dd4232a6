/*
 * Test bridge with no serial port: SimulatePulse stands in for a received pulse, feeds it through
 * its own NayaxPulseFilter and raises PulseObserved just as the serial bridge does. Connect and
 * reset only validate the config or start a new test session.
 */
using System.Threading;
using CydaTro.Core.Payments;

namespace CydaTro.Hardware.Payments;

/// De testmodus: geen seriële poort. Observeert pulsen zelf via een
/// UI-knop/deeplink, maar door exact dezelfde gate als een echte bridge,
/// zodat de live-rollendemo geen tweede, zwakkere pad hoeft te gebruiken.
public sealed class NayaxTestBridge : INayaxBridge, IDisposable
{
    private readonly Func<long> _now;
    private readonly string _terminalId;
    private readonly NayaxPulseFilter _filter;
    private NayaxBridgeConfig? _config;
    private NayaxBridgeConnection _connection = NayaxBridgeConnection.Disconnected;
    private long? _lastEventAtMs;
    public NayaxTestBridge(string terminalId, Func<long>? now = null)
    {
        _terminalId = terminalId; _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Session ids carry a test- prefix and a fresh GUID in 32-digit form, which sets them
        // apart from serial sessions.
        _filter = new NayaxPulseFilter($"test-{Guid.NewGuid():n}", _now);
    }
    public event EventHandler<NayaxPulseEventArgs>? PulseObserved;
    /// <summary>
    /// Port falls back to "testmodus" before any connect, and LastError is always null here.
    /// </summary>
    public NayaxBridgeStatus Status => new(
        _connection, _config?.Port ?? "testmodus", _filter.BridgeSession, _lastEventAtMs,
        _filter.Accepted, _filter.Rejected, _filter.LastRefusal == NayaxPulseRefusal.Ok ? null : _filter.LastRefusal.ToString(), null);
    public void SeedProcessedKeys(IEnumerable<string> keys) => _filter.SeedProcessedKeys(keys);
    public Task<NayaxBridgeStatus> ConnectAsync(NayaxBridgeConfig config, CancellationToken ct)
    {
        var result = NayaxGate.ValidateBridgeConfig(config);
        // An invalid config is still kept, so later simulated pulses are judged against it while
        // the status shows Error.
        _config = result.Ok ? result.Config : config;
        _connection = result.Ok ? NayaxBridgeConnection.Connected : NayaxBridgeConnection.Error;
        return Task.FromResult(Status);
    }
    public Task DisconnectAsync()
    {
        _connection = NayaxBridgeConnection.Disconnected;
        return Task.CompletedTask;
    }
    public Task<NayaxBridgeStatus> ResetAsync(CancellationToken ct)
    {
        // A new session restarts the sequence but keeps the processed keys and the accepted and
        // rejected totals.
        _filter.Restart($"test-{Guid.NewGuid():n}");
        return Task.FromResult(Status);
    }
    /// Simuleert één ontvangen puls, precies alsof hij van serial was gekomen.
    public NayaxPulseEventArgs SimulatePulse(int? durationMs = null, string? signal = null)
    {
        // Without a prior connect the default config is used, and its PulseMs becomes the duration
        // when none is given.
        var config = _config ?? new NayaxBridgeConfig();
        var args = _filter.Observe(config, _terminalId, durationMs ?? config.PulseMs, signal, simulated: true);
        _lastEventAtMs = args.Observation.AtMs;
        PulseObserved?.Invoke(this, args);
        return args;
    }
    public void Dispose() { }
}
