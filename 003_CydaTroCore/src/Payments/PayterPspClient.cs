using CydaTro.Core.Serial;

namespace CydaTro.Core.Payments;

/// <summary>Decoded Payter message: frame preamble, header, payload.</summary>
public sealed record PayterMessage(
    byte Preamble,
    byte Header,
    byte[] Payload);

public sealed class PayterPspClient : IAsyncDisposable
{
    private readonly ISerialLink _link;
    private readonly PayterFrameDecoder _decoder = new();
    /// <summary>
    /// Allows one request at a time, so _pending never holds more than one waiter.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly object _gate = new();
    private (Func<PayterMessage, bool> Match, TaskCompletionSource<PayterMessage> Tcs)? _pending;
    private bool _disposed;

    public PayterPspClient(ISerialLink link)
    {
        _link = link;
        _link.Received += OnReceived;
        _link.Faulted += OnFault;
    }

    public event Action<PayterMessage>? Unsolicited;
    public event Action<Exception>? Faulted;
    public int ChecksumErrors => _decoder.ChecksumErrors;
    public bool IsOpen => _link.IsOpen;

    private void OnReceived(ReadOnlyMemory<byte> data)
    {
        if (_disposed) return;
        IReadOnlyList<PayterMessage> msgs;
        // Push changes the decoder's buffer, so it runs under the same lock that guards _pending.
        lock (_gate) msgs = _decoder.Push(data.Span);
        foreach (var m in msgs)
        {
            TaskCompletionSource<PayterMessage>? done = null;
            lock (_gate)
            {
                // Match and clear happen together under the lock, so one frame completes at most
                // one waiter.
                if (_pending is { } p && p.Match(m)) { done = p.Tcs; _pending = null; }
            }
            if (done is not null) done.TrySetResult(m);
            else Unsolicited?.Invoke(m);
        }
    }

    // A link fault must not strand an in-flight RequestAsync until its timeout:
    // wake any waiter with null so the booth aborts at once, then tell the rest
    // of the app.
    private void Fail()
    {
        lock (_gate)
        {
            if (_pending is null) return;
            _pending.Value.Tcs.TrySetResult(null!);
            _pending = null;
        }
    }

    private void OnFault(Exception error)
    {
        if (_disposed) return;
        Fail();
        Faulted?.Invoke(error);
    }

    /// <summary>Single request/response with a per-request timeout; bytes from the PSP are the truth.</summary>
    public async Task<PayterMessage?> RequestAsync(
        byte header, byte[] payload, Func<PayterMessage, bool> match, TimeSpan timeout, CancellationToken ct)
    {
        await _one.WaitAsync(ct);
        try
        {
            // Completion happens on the receive path, and asynchronous continuations keep the
            // caller's code off that thread.
            var tcs = new TaskCompletionSource<PayterMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before writing, so a fast reply is not handed to Unsolicited.
            lock (_gate) _pending = (match, tcs);
            try
            {
                await _link.WriteAsync(
                    PayterFrame.Encode(header, payload, 0xcc),
                    ct);
            }
            catch
            {
                lock (_gate) _pending = null; // an orphaned waiter must not keep reading later bytes
                return null;
            }
            // Cancelling ct during the wait also ends up here and returns null rather than
            // throwing.
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeout, ct)) != tcs.Task)
            {
                lock (_gate) if (_pending?.Tcs == tcs) _pending = null;
                return null;
            }
            return await tcs.Task;
        }
        finally { _one.Release(); }
    }

    /// <summary>A result frame has header 0x00 and a 1- or 2-byte body.</summary>
    public static bool IsResult(PayterMessage m) =>
        m.Header == 0x00 && m.Payload.Length is 1 or 2;

    /// <summary>Did the payment terminal report success? The result is byte 0 of the payload.</summary>
    public static bool ResultOk(PayterMessage? m) => m is not null && IsResult(m) && m.Payload[0] == 0x00;

    public Task<PayterMessage?> SimpleAsync(byte header, byte[] payload, TimeSpan timeout, CancellationToken ct) =>
        RequestAsync(header, payload, IsResult, timeout, ct);

    /// <summary>Get Status: byte 0 is the status, byte 1 == 1 means ready.</summary>
    public async Task<(PayterStatus Status, bool Ready)?> GetStatusAsync(TimeSpan timeout, CancellationToken ct)
    {
        // A 2-byte result frame with header 0x00 also matches and is read the same way.
        var m = await RequestAsync(0x26, [], x =>
            (x.Header is 0x00 or 0x26) && x.Payload.Length == 2, timeout, ct);
        if (m is null) return null;
        return ((PayterStatus)m.Payload[0], m.Payload[1] == 1);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so that bytes or faults arriving during teardown are ignored.
        _disposed = true;
        Fail(); // wake a possibly-waiting RequestAsync so its caller isn't stranded
        _link.Received -= OnReceived;
        _link.Faulted -= OnFault;
        await _link.DisposeAsync();
    }
}
