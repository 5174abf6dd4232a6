/*
 * Adapts a TcpClient to IOpenRgbConnection; _stream is set only by ConnectAsync, so WriteAsync and
 * ReadExactAsync need an instance obtained from there.
 */
using System.Net.Sockets;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Echte <see cref="IOpenRgbConnection"/> over een <see cref="TcpClient"/>.
/// </summary>
public sealed class OpenRgbTcpConnection : IOpenRgbConnection
{
    readonly TcpClient _client = new();
    NetworkStream? _stream;

    /// <summary>
    /// The address check runs before any socket is opened, so a rejected address makes no
    /// connection attempt.
    /// </summary>
    public static async Task<IOpenRgbConnection> ConnectAsync(string address, int port, CancellationToken ct)
    {
        // Alleen deze pc of het lokale netwerk.
        if (!LightingValidation.IsLoopbackOrPrivate(address))
            throw new ArgumentException("Alleen deze pc of het lokale netwerk.", nameof(address));

        var c = new OpenRgbTcpConnection();
        await c._client.ConnectAsync(address, port, ct);
        c._stream = c._client.GetStream();
        return c;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        => _stream!.WriteAsync(data, ct).AsTask();

    /// <summary>
    /// ReadExactlyAsync fills the whole buffer or throws EndOfStreamException if the stream ends
    /// first.
    /// </summary>
    public async Task ReadExactAsync(Memory<byte> buffer, CancellationToken ct)
        => await _stream!.ReadExactlyAsync(buffer, ct);

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
