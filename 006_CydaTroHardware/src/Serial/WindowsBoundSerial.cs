/*
 * Builds Windows serial links whose COM port follows a bound device: Create gives BoundSerialLink
 * the port name, a binder that stores or reuses the owner's binding against the current device
 * inventory, the inventory itself, and a factory for PortLink. PortLink opens the port in its
 * constructor, turns each DataReceived event into one Received call, and reports only the first
 * error through Faulted, after which IsOpen stays false.
 */
using System.IO.Ports;
using CydaTro.Core.Serial;
using CydaTro.Hardware.Devices;

namespace CydaTro.Hardware.Serial;

/// <summary>
/// Owner-bound serial links on Windows: the configured COM port is bound to its PnP device (in
/// <c>bindingDirectory</c>) and the link follows that device, opened through System.IO.Ports.
/// </summary>
public static class WindowsBoundSerial
{
    /// <summary>Nothing opens here; the first write (or reconcile) binds the device and opens the port at 8N1.</summary>
    public static BoundSerialLink Create(string bindingDirectory, string owner, string port, int baud)
        => new(port,
            () => new SerialDeviceBindingStore(bindingDirectory).GetOrBind(owner, port, Inventory()),
            Inventory,
            name => new PortLink(name, baud));

    /// <summary>
    /// A new inventory object is queried on every call, so each use sees the devices present at
    /// that moment.
    /// </summary>
    private static IReadOnlyList<SerialDeviceIdentity> Inventory() => new WindowsLocalDeviceInventory().SerialIdentities();

    /// <summary>One open COM port: received bytes are raised as they arrive, errors fault the link.</summary>
    private sealed class PortLink : ISerialLink
    {
        private readonly SerialPort _port;
        /// <summary>
        /// 0 while healthy and 1 after the first fault; it changes only through
        /// Interlocked.Exchange, so Faulted fires at most once even when the read handler and a
        /// writer fail together.
        /// </summary>
        private int _faulted;

        public PortLink(string portName, int baud)
        {
            _port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = 1000,
            };
            _port.DataReceived += OnData;
            _port.ErrorReceived += (_, e) => Fault(new IOException("serial_error_" + e.EventType));
            // Handlers are attached before Open so no early data is missed; an open failure throws
            // out of the constructor.
            _port.Open();
        }

        public string PortName => _port.PortName;
        public bool IsOpen => _port.IsOpen && Volatile.Read(ref _faulted) == 0;
        public event Action<ReadOnlyMemory<byte>>? Received;
        public event Action<Exception>? Faulted;

        private void OnData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // DataReceived runs on a SerialPort worker thread, so Received subscribers are
                // called there, each with a new buffer of what was waiting.
                var count = _port.BytesToRead;
                if (count <= 0) return;
                var buffer = new byte[count];
                var read = _port.Read(buffer, 0, count);
                if (read > 0) Received?.Invoke(buffer.AsMemory(0, read));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                Fault(ex);
            }
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        {
            try
            {
                await _port.BaseStream.WriteAsync(data, ct).ConfigureAwait(false);
                await _port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
            {
                Fault(ex);
                // The fault is recorded first, so IsOpen is already false when the caller catches
                // serial_write_failed.
                throw new IOException("serial_write_failed", ex);
            }
        }

        private void Fault(Exception error)
        {
            if (Interlocked.Exchange(ref _faulted, 1) == 0) Faulted?.Invoke(error);
        }

        public ValueTask DisposeAsync()
        {
            _port.DataReceived -= OnData;
            try { _port.Close(); }
            catch (IOException) { }
            _port.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
