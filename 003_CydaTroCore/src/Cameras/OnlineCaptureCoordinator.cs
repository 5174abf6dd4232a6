namespace CydaTro.Core.Cameras;

/// <summary>One capture for the online guest app; Reused when it answers an earlier request with the same id.</summary>
public sealed record OnlineCaptureOutcome(bool Ok, string? FilePath, string? Reason = null)
{
    public bool Reused { get; init; }
}

/// <summary>
/// Coalesces capture requests of the online guest app by request id: a repeat while the capture
/// runs waits for it, and a repeat after a successful capture gets the same file, so a retried
/// request never takes a second photo. Failed captures are not kept, so their id may try again.
/// </summary>
public sealed class OnlineCaptureCoordinator
{
    private const int Remembered = 32;
    private readonly object _gate = new();
    private readonly Dictionary<string, Task<OnlineCaptureOutcome>> _captures = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private int _step;

    /// <summary>A valid id (1 to 64 letters, digits, '-' or '_') is kept; anything else gets a fresh id.</summary>
    public static string NormalizeRequestId(string? requestId)
        => requestId is { Length: > 0 and <= 64 } && requestId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? requestId : Guid.NewGuid().ToString("N");

    /// <summary>
    /// <paramref name="capture"/> gets the request id as session key and the running capture
    /// number (0, 1, 2 …).
    /// </summary>
    public async Task<OnlineCaptureOutcome> RunAsync(string requestId,
        Func<string, int, CancellationToken, Task<OnlineCaptureOutcome>> capture, CancellationToken ct)
    {
        Task<OnlineCaptureOutcome> task;
        bool reused;
        lock (_gate)
        {
            reused = _captures.TryGetValue(requestId, out var existing);
            if (reused)
            {
                task = existing!;
            }
            else
            {
                task = capture(requestId, _step++, ct);
                _captures[requestId] = task;
                _order.Enqueue(requestId);
                while (_order.Count > Remembered) _captures.Remove(_order.Dequeue());
            }
        }
        OnlineCaptureOutcome outcome;
        try
        {
            outcome = await task.ConfigureAwait(false);
        }
        catch
        {
            Forget(requestId, task);
            throw;
        }
        if (!outcome.Ok) Forget(requestId, task);
        return reused ? outcome with { Reused = true } : outcome;
    }

    private void Forget(string requestId, Task<OnlineCaptureOutcome> task)
    {
        lock (_gate)
            if (_captures.TryGetValue(requestId, out var current) && ReferenceEquals(current, task))
                _captures.Remove(requestId);
    }
}
