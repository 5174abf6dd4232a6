/*
 * Listens on a serial port for input pulses and raises an event for each one. A pulse is either a
 * timed high-to-low change on the CTS or DSR pin, or a newline-terminated text line. Connect
 * stores the config, starts a fresh session and advances a generation counter. It then starts a
 * 5-second timer and an immediate background task that both call Reconcile under the shared _gate
 * lock. Reconcile binds the device identity, resolves the port name, claims that name in
 * SerialPortRegistry and opens the port. Disconnect advances the generation so that callbacks from
 * earlier connections do nothing, and Close releases the claim only after the old port has been
 * closed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using CydaTro.Core.Hardware;
using CydaTro.Core.Serial;

namespace CydaTro.Hardware.Devices;

/// <summary>
/// Kind is "pulse" in every event raised here; Signal is null for pin pulses and holds the trimmed
/// text for serial lines.
/// </summary>
public sealed record LocalInputEvent(
    string Kind, int DurationMs, long AtMs, long Sequence, string BridgeSession, string? Signal);

public sealed class SerialPulseListener : IPulseInputListener, IDisposable
{
    private readonly Func<long> _now;
    private System.IO.Ports.SerialPort? _port;
    private LocalInputConfig? _config;
    private long _sequence;
    private readonly object _gate = new();
    /// <summary>
    /// Owner token for the "wire:" claims in SerialPortRegistry; the same token must be passed when
    /// a claim is released.
    /// </summary>
    private readonly string _wireOwner = Guid.NewGuid().ToString("N");
    private readonly System.Text.StringBuilder _line = new();
    /// <summary>
    /// Time at which the polarity-adjusted line went high, or null when no pulse is open; it is
    /// cleared on close and on errors, so a pulse is never timed across a reconnect.
    /// </summary>
    private long? _highSinceMs;
    public SerialPulseListener(Func<long>? now = null)
    {
        // Without an injected clock, times are UTC Unix milliseconds.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BridgeSession = Guid.NewGuid().ToString("n");
    }
    public event EventHandler<LocalInputEvent>? InputObserved;
    public string BridgeSession { get; private set; }
    public bool Connected { get; private set; }
    public string? LastError { get; private set; }
    public long? LastEventAtMs { get; private set; }
    private SerialDeviceBinding? _binding;
    private System.Threading.Timer? _reconnect;
    private string? _claimedPort;
    private string? _bindingDirectory;
    private string? _bindingOwner;
    /// <summary>
    /// Each Connect and Disconnect advances this value; timer and task callbacks capture it and
    /// call Reconcile only if it still matches.
    /// </summary>
    private long _connectionGeneration;
    private bool _discardingLine;
    private Parity? _parity;
    private StopBits? _stopBits;

    /// <summary>
    /// The overrides take precedence over the config's parity and stop bits, but only when a port
    /// is next opened.
    /// </summary>
    public void ConfigureFraming(Parity parity, StopBits stopBits)
    {
        lock (_gate)
        {
            _parity = parity;
            _stopBits = stopBits;
        }
    }

    public string IdentityEvidence => _binding?.Evidence ?? "serial_identity_not_bound";

    public void ConfigureIdentity(string directory, string owner)
    {
        lock (_gate)
        {
            // The same owner and directory is a no-op; any change disconnects, because the cached
            // binding came from the old store.
            if (_bindingOwner == owner && _bindingDirectory == directory)
            {
                return;
            }
            Disconnect();
            _bindingOwner = owner;
            _bindingDirectory = directory;
        }
    }
    /// <summary>Starts an exclusive SerialPort session. Idempotent for identical config.</summary>
    public bool Connect(LocalInputConfig config)
    {
        lock (_gate)
        {
            return ConnectCore(config);
        }
    }
    private bool ConnectCore(LocalInputConfig config)
    {
        // If the config compares equal with == and the timer is running, the current state is
        // returned without a restart.
        if (_config == config && _reconnect is not null)
        {
            return Connected;
        }
        // Returns before Disconnect, so an existing connection stays up when the new config is
        // incomplete.
        if (LocalInputContract.Missing(config).Count > 0)
        {
            LastError = "configuratie onvolledig";
            Connected = false;
            return false;
        }
        // Disconnect clears _config, so the new config must be assigned after it.
        Disconnect();
        _config = config;
        BridgeSession = Guid.NewGuid().ToString("n");
        _sequence = 0;
        // Disconnect has already run, so a missing owner or directory leaves the listener idle
        // with no timer.
        if (_bindingDirectory is null || _bindingOwner is null)
        {
            LastError = "serial_binding_owner_missing";
            return false;
        }
        var generation = unchecked(++_connectionGeneration);
        // A due time of zero fires at once and then every 5 s, alongside the task below; the lock
        // serializes them, and whichever runs second finds the port open and returns true.
        _reconnect = new System.Threading.Timer(_ =>
        {
            lock (_gate)
            {
                if (generation == _connectionGeneration)
                {
                    Reconcile();
                }
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        LastError = "seriële identiteit wordt gecontroleerd";
        _ = Task.Run(() =>
        {
            lock (_gate)
            {
                if (generation == _connectionGeneration)
                {
                    Reconcile();
                }
            }
        });
        // Returns false even on success; Connected becomes true only once a background Reconcile
        // opens the port.
        return false;
    }
    private bool Reconcile()
    {
        var config = _config;
        if (config is null)
        {
            return false;
        }
        try
        {
            var candidates = new WindowsLocalDeviceInventory().SerialIdentities();
            // The binding is cached until Disconnect; a missing directory or owner throws an
            // IOException, which the catch turns into LastError.
            _binding ??= new SerialDeviceBindingStore(_bindingDirectory ?? throw new IOException("serial_binding_missing"))
                .GetOrBind(_bindingOwner ?? throw new IOException("serial_owner_missing"), config.DevicePath, candidates);
            var portName = _binding.Resolve(candidates);
            // If the bound device now resolves to a different port name, the code falls through,
            // closes the old port and opens the new one.
            if (Connected && _port?.IsOpen == true && _port.PortName == portName)
            {
                return true;
            }
            Close();
            // A conflict throws and is recorded in LastError; the next timer tick tries again.
            if (!SerialPortRegistry.TryClaim($"wire:{portName}", _wireOwner, out var registryOwner))
            {
                throw new SerialPortConflictException(portName, registryOwner ?? "unknown");
            }
            // Recorded before Open, so Close releases the claim even if Open throws.
            _claimedPort = portName;
            // Parity "e" maps to Even and "o" to Odd, anything else to None; StopBits 2 maps to
            // Two, any other value to One.
            var port = new System.IO.Ports.SerialPort(portName, config.Baud,
                _parity ?? (config.Parity == "e" ? System.IO.Ports.Parity.Even
                    : config.Parity == "o" ? System.IO.Ports.Parity.Odd : System.IO.Ports.Parity.None),
                config.DataBits, _stopBits ?? (config.StopBits == 2
                    ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One))
            {
                ReadTimeout = 500,
                WriteTimeout = 500,
                DtrEnable = false,
                RtsEnable = false
            };
            port.PinChanged += OnPinChanged;
            port.DataReceived += OnDataReceived;
            port.ErrorReceived += OnErrorReceived;
            _port = port;
            port.Open();
            Connected = true;
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            Close();
            Connected = false;
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>Closes the exact operator-selected device without enumerating other serial ports.</summary>
    public void Disconnect()
    {
        lock (_gate)
        {
            _connectionGeneration++;
            _reconnect?.Dispose();
            _reconnect = null;
            _binding = null;
            _config = null;
            Close();
            Connected = false;
        }
    }
    private void OnPinChanged(object sender, System.IO.Ports.SerialPinChangedEventArgs args)
    {
        lock (_gate)
        {
            // Ignores events from a port that has since been replaced.
            if (!ReferenceEquals(sender, _port) || !Connected || _config is null)
            {
                return;
            }
            if (args.EventType is not (System.IO.Ports.SerialPinChange.CtsChanged
                                       or System.IO.Ports.SerialPinChange.DsrChanged))
            {
                return;
            }
            // LineHigh counts the line as high when DSR or CTS is held.
            var high = LineHigh();
            if (_config.ActiveLow)
            {
                high = !high;
            }
            var now = _now();
            if (high)
            {
                _highSinceMs = now;
                return;
            }
            // A fall with no recorded rise is ignored.
            if (_highSinceMs is not { } high0)
            {
                return;
            }
            _highSinceMs = null;
            // Example: high at 1000 ms and low at 1250 ms gives a 250 ms pulse; long gaps are
            // clamped to int.MaxValue.
            Emit("pulse", (int)Math.Min(int.MaxValue, now - high0), null);
        }
    }
    private void OnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs args)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(sender, _port) || !Connected)
            {
                return;
            }
            if (_config is null || _port is null)
            {
                return;
            }
            try
            {
                // At most 512 bytes are read per event; any remaining bytes wait for the next
                // DataReceived.
                var count = Math.Min(_port.BytesToRead, 512);
                for (var i = 0; i < count; i++)
                {
                    // Each byte becomes the char with the same code.
                    var value = (char)_port.ReadByte();
                    if (value == '\n')
                    {
                        // Trim strips a trailing '\r', so CRLF lines work; a blank line emits
                        // nothing.
                        var text = _line.ToString().Trim();
                        _line.Clear();
                        if (!_discardingLine && text.Length > 0)
                        {
                            Emit("pulse", _config.PulseMinMs, text);
                        }
                        _discardingLine = false;
                    }
                    else if (!_discardingLine)
                    {
                        // When a 65th character arrives, the buffer is dropped and the rest of
                        // that line is skipped, so over-long lines raise no event.
                        if (_line.Length >= 64)
                        {
                            _line.Clear();
                            _discardingLine = true;
                        }
                        else
                        {
                            _line.Append(value);
                        }
                    }
                }
            }
            catch (TimeoutException) { }
            catch (Exception exception)
            {
                // Marking the listener disconnected lets the next timer Reconcile close the port
                // and reopen it.
                LastError = exception.Message;
                Connected = false;
                _highSinceMs = null;
            }
        }
    }
    private void OnErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs args)
    {
        lock (_gate)
        {
            // Since Connected is now false, the next Reconcile reopens the port.
            if (!ReferenceEquals(sender, _port)) return;
            LastError = args.EventType.ToString();
            Connected = false;
            _highSinceMs = null;
        }
    }
    private bool LineHigh()
    {
        try
        {
            // Any exception while reading the pins counts as low.
            return _port is not null
                && _port.IsOpen
                && (_port.DsrHolding || _port.CtsHolding);
        }
        catch
        {
            return false;
        }
    }
    private void Emit(string kind, int durationMs, string? signal)
    {
        var at = _now();
        LastEventAtMs = at;
        // Handlers run inside the _gate lock; the pre-increment makes the first event of a session
        // number 1.
        InputObserved?.Invoke(this, new LocalInputEvent(kind, durationMs, at, ++_sequence, BridgeSession, signal));
    }
    private void Close()
    {
        var old = _port;
        _port = null;
        _highSinceMs = null;
        Connected = false;
        _line.Clear();
        _discardingLine = false;
        var claimed = _claimedPort;
        _claimedPort = null;
        if (old is null)
        {
            if (claimed is not null)
                SerialPortRegistry.Release($"wire:{claimed}", _wireOwner);
            return;
        }
        try
        {
            old.PinChanged -= OnPinChanged;
            old.DataReceived -= OnDataReceived;
            old.ErrorReceived -= OnErrorReceived;
            // The close runs off the locked path, and the claim is released only after it
            // finishes, so no other claimant can open the port while it is still held here.
            _ = Task.Run(() =>
            {
                try
                {
                    old.Close();
                    old.Dispose();
                }
                catch { }
                finally
                {
                    if (claimed is not null)
                        SerialPortRegistry.Release($"wire:{claimed}", _wireOwner);
                }
            });
        }
        catch
        {
            return;
        }
        finally
        {
            _port = null;
        }
    }
    /// <summary>
    /// Disposing is the same as disconnecting: the timer stops and the port claim is released.
    /// </summary>
    public void Dispose() => Disconnect();
}

/// <summary>One immutable local device row.</summary>
public sealed record LocalDeviceInfo(
    string Kind, string DevicePath, string Manufacturer, string Model, string Connection,
    string? Status = null, string? InstanceId = null, bool UniqueId = false);
