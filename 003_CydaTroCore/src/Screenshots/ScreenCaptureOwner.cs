namespace CydaTro.Core.Screenshots;

/// <summary>Result of one owned capture: the encoded bytes, or the reason there are none.</summary>
public sealed record ScreenCaptureOutcome(byte[]? Bytes, string? Reason);

/// <summary>
/// Lets one screen capture run at a time. A capture acquires the owner, runs through RunAsync and
/// releases it when the capture has really finished, even after a timeout.
/// </summary>
public sealed class ScreenCaptureOwner
{
    private int _busy;

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public bool TryAcquire() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    /// <summary>
    /// Runs the capture on the calling thread (WebView2 and WPF rendering need the UI thread) into
    /// a memory stream. A capture still running at the timeout keeps the owner busy until it ends.
    /// </summary>
    public async Task<ScreenCaptureOutcome> RunAsync(Func<Stream, Task> capture, TimeSpan timeout,
        Action<string>? log)
    {
        var stream = new MemoryStream();
        Task work;
        try { work = capture(stream); }
        catch (Exception exception) { work = Task.FromException(exception); }
        try
        {
            await work.WaitAsync(timeout);
            var bytes = stream.ToArray();
            Release(stream);
            return new ScreenCaptureOutcome(bytes.Length == 0 ? null : bytes, null);
        }
        catch (TimeoutException)
        {
            log?.Invoke("Schermopname: time-out na " + (int)timeout.TotalMilliseconds + " ms.");
            _ = work.ContinueWith(_ => Release(stream), TaskScheduler.Default);
            return new ScreenCaptureOutcome(null, "capture_timeout");
        }
        catch (Exception exception)
        {
            log?.Invoke("Schermopname mislukt: " + exception.GetType().Name);
            Release(stream);
            return new ScreenCaptureOutcome(null, "capture_failed");
        }
    }

    private void Release(MemoryStream stream)
    {
        stream.Dispose();
        Volatile.Write(ref _busy, 0);
    }
}
