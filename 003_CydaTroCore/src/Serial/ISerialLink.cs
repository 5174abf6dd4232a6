namespace CydaTro.Core.Serial;

/// <summary>
/// A byte pipe to a device (a serial port or a TCP socket). Received carries inbound bytes;
/// Faulted fires when the link breaks and it is no longer open.
/// </summary>
public interface ISerialLink : IAsyncDisposable
{
    string PortName { get; }
    bool IsOpen { get; }
    event Action<ReadOnlyMemory<byte>>? Received;
    event Action<Exception>? Faulted;
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);
}
