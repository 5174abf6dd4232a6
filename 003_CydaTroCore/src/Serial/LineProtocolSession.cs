/*
 * Turns a claimed serial link into a line-based command channel: bytes from the link are gathered
 * into lines, each line is offered to the one in-flight request's matcher, and other lines are
 * raised as Unsolicited. Open claims the port for the owner in SerialPortRegistry before building
 * the session, and DisposeAsync gives that claim back. RequestAsync and SendAsync share one
 * semaphore, so only one command is written at a time and at most one request waits for a reply. A
 * link fault fails the waiting request and resets the partial-line state.
 */
using System.Text;

namespace CydaTro.Core.Serial;

/// <summary>Serialises outbound commands and splits inbound data into terminator-bounded lines.</summary>
public sealed class LineProtocolSession : IAsyncDisposable
{
    private readonly StringBuilder _buffer = new();
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    private readonly object _pendingGate = new();
    private readonly ISerialLink _link;
    private readonly string _owner;
    private readonly int _maxLine;
    private readonly char _terminator;
    /// <summary>
    /// The request that is waiting for a matching line; read and written under _pendingGate.
    /// </summary>
    private Pending? _pending;
    private bool _disposed;
    /// <summary>
    /// Set once a line goes past _maxLine; characters are then dropped until the next terminator.
    /// </summary>
    private bool _discarding;

    public event Action<string>? Unsolicited;
    public event Action<Exception>? Faulted;
    /// <summary>
    /// Number of lines dropped for being too long.
    /// </summary>
    public int OverflowCount { get; private set; }

    private sealed class Pending
    {
        public required Func<string, bool> Match { get; init; }
        public required TaskCompletionSource<string> Done { get; init; }
        public List<string> Lines { get; } = [];
    }

    private LineProtocolSession(ISerialLink link, string owner, char terminator, int maxLine)
    {
        _link = link;
        _owner = owner;
        _terminator = terminator;
        _maxLine = maxLine;
        _link.Received += OnBytes;
        _link.Faulted += OnFault;
    }

    public static LineProtocolSession Open(ISerialLink link, string owner,
        char terminator = '\n', int maxLine = 4096)
    {
        // The claim fails if any owner holds the port, the same owner included.
        if (!SerialPortRegistry.TryClaim(link.PortName, owner, out var current))
            throw new SerialPortConflictException(link.PortName, current);
        return new LineProtocolSession(link, owner, terminator, maxLine);
    }

    /// <summary>The underlying link.</summary>
    public ISerialLink Link => _link;

    private void OnFault(Exception error)
    {
        lock (_pendingGate)
        {
            _buffer.Clear();
            _discarding = false;
            _pending?.Done.TrySetException(new IOException("serial_disconnected", error));
        }
        Faulted?.Invoke(error);
    }

    private void OnBytes(ReadOnlyMemory<byte> data)
    {
        if (_disposed) return;
        var span = data.Span;
        for (var i = 0; i < span.Length; i++)
        {
            // Each byte becomes one char with the same code value, so multi-byte encodings are not
            // decoded.
            var c = (char)span[i];
            if (c == _terminator)
            {
                // Leading and trailing CR, LF, spaces and '>' are trimmed, so the input "> OK\r"
                // yields "OK"; a line left empty by trimming is dropped.
                var line = _buffer.ToString().Trim('\r', '\n', ' ', '>');
                _buffer.Clear();
                // The terminator that ends an overlong line only ends discard mode; nothing is
                // dispatched for it.
                if (_discarding) { _discarding = false; continue; }
                if (line.Length > 0) Dispatch(line);
            }
            else if (!_discarding)
            {
                // Overflow fires when the buffer is already full and another char arrives: with
                // maxLine 4, "abcdef\n" keeps "abcd", drops it on 'e', counts one overflow,
                // ignores 'f' and dispatches nothing at '\n'. A line of exactly maxLine chars
                // still passes.
                if (_buffer.Length >= _maxLine) { _discarding = true; _buffer.Clear(); OverflowCount++; continue; }
                _buffer.Append(c);
            }
        }
    }

    private void Dispatch(string line)
    {
        Pending? pending;
        lock (_pendingGate) pending = _pending;
        // A matching line completes the request and is not raised as Unsolicited; any other line
        // is both recorded on the pending request and raised.
        if (pending is not null && pending.Match(line))
        {
            pending.Done.TrySetResult(line);
            return;
        }
        pending?.Lines.Add(line);
        Unsolicited?.Invoke(line);
    }

    public async Task<string?> RequestAsync(string command, string commandTerminator,
        Func<string, bool> match, TimeSpan timeout, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _commandGate.WaitAsync(ct).ConfigureAwait(false);
        // Continuations run asynchronously, so completing the request from the receive callback
        // does not run the caller's code on that callback's thread.
        var pending = new Pending { Match = match, Done = new(TaskCreationOptions.RunContinuationsAsynchronously) };
        try
        {
            // The pending request is registered before the write, so a reply that arrives during
            // the write is still matched.
            lock (_pendingGate) _pending = pending;
            await _link.WriteAsync(Encoding.ASCII.GetBytes(command + commandTerminator), ct).ConfigureAwait(false);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delay = Task.Delay(timeout, timeoutCts.Token);
            var completed = await Task.WhenAny(pending.Done.Task, delay).ConfigureAwait(false);
            if (completed == pending.Done.Task)
            {
                timeoutCts.Cancel();
                return await pending.Done.Task.ConfigureAwait(false);
            }
            // If ct fired, the linked delay was cancelled and this throws; otherwise the timeout
            // ran out and null is returned. A Done that faulted or was cancelled rethrows at the
            // await above.
            ct.ThrowIfCancellationRequested();
            return null;
        }
        finally
        {
            lock (_pendingGate) if (ReferenceEquals(_pending, pending)) _pending = null;
            _commandGate.Release();
        }
    }

    public async Task SendAsync(string command, string commandTerminator, CancellationToken ct)
    {
        await _commandGate.WaitAsync(ct).ConfigureAwait(false);
        // No pending request is registered here, so any reply comes back as Unsolicited.
        try { await _link.WriteAsync(Encoding.ASCII.GetBytes(command + commandTerminator), ct).ConfigureAwait(false); }
        finally { _commandGate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _link.Received -= OnBytes;
        _link.Faulted -= OnFault;
        // A waiting RequestAsync sees a cancelled task and throws.
        lock (_pendingGate) _pending?.Done.TrySetCanceled();
        // The registry claim is released even if disposing the link throws.
        try { await _link.DisposeAsync().ConfigureAwait(false); }
        finally { SerialPortRegistry.Release(_link.PortName, _owner); }
    }
}
