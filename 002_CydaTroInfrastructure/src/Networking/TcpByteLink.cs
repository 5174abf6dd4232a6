/*
 * Carries terminal bytes over a TCP connection behind the serial-link interface. ConnectAsync
 * dials with a deadline and passes the connected client to the constructor, which starts a
 * background read loop at once. The loop raises Received for each chunk read. Both that loop and
 * WriteAsync report failures through Fault, which raises Faulted at most once.
 */
using System.Net.Sockets;
using CydaTro.Core.Serial;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Terminal transport over TCP: the bytes are passed through unchanged, so the same codec
/// and frame reader as the serial link can be used — only the pipe differs.
/// </summary>
public sealed class TcpByteLink : ISerialLink, IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The first fault sets this to 1 and nothing resets it. IsOpen reads it, and Fault swaps it
    /// atomically, so the write path and the read loop together raise Faulted only once.
    /// </summary>
    private int _faulted;

    private TcpByteLink(string name, TcpClient tcp)
    {
        PortName = name;
        _tcp = tcp;
        _stream = tcp.GetStream();
        // The task is not kept, so the only way read errors reach callers is through Faulted.
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>Opens a connection to the terminal; `timeout` bounds dialing only — the link
    /// itself is long-lived.</summary>
    public static async Task<TcpByteLink> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            await tcp.ConnectAsync(host, port, linked.Token);
        }
        catch
        {
            // The client that failed to connect is disposed here, including after a timeout
            // cancellation. The exception still propagates to the caller.
            tcp.Dispose();
            throw;
        }
        return new TcpByteLink($"tcp://{host}:{port}", tcp);
    }

    public string PortName { get; }

    public bool IsOpen => _tcp.Connected && _faulted == 0;

    public event Action<ReadOnlyMemory<byte>>? Received;

    public event Action<Exception>? Faulted;

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        try
        {
            await _stream.WriteAsync(data, ct);
            await _stream.FlushAsync(ct);
        }
        catch (Exception error)
        {
            Fault(error);
            throw;
        }
    }

    private async Task ReadLoopAsync()
    {
        var buf = new byte[1024];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var read = await _stream.ReadAsync(buf, _cts.Token);
                // A zero-byte read means the terminal closed the connection. It is reported as a
                // fault and the loop ends.
                if (read == 0)
                {
                    Fault(new IOException("tcp_closed_by_terminal"));
                    break;
                }
                // ToArray copies the bytes read because the next read reuses buf.
                Received?.Invoke(buf.AsMemory(0, read).ToArray());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Fault(error);
        }
    }

    private void Fault(Exception ex)
    {
        if (Interlocked.Exchange(ref _faulted, 1) == 0) Faulted?.Invoke(ex);
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling ends the read loop. Any errors thrown while closing the stream or the client
        // are ignored.
        _cts.Cancel();
        try { _stream.Dispose(); _tcp.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }
}
