/*
 * Wraps another upload transport so that every call is checked by the verify delegate both before
 * and after the inner request.
 */
namespace CydaTro.Core.Sync;

public sealed class OwnerBoundMediaTransport : IMediaUploadTransport
{
    private readonly IMediaUploadTransport inner;
    private readonly Func<CancellationToken, Task> verify;
    public OwnerBoundMediaTransport(IMediaUploadTransport inner, Func<CancellationToken, Task> verify) { this.inner = inner; this.verify = verify; }
    /// <summary>
    /// A verify failure before sending stops the request. A verify failure afterwards, or a
    /// cancellation, discards a result the server may already have accepted.
    /// </summary>
    private async Task<T> Run<T>(Func<Task<T>> send, CancellationToken ct)
    {
        await verify(ct);
        var result = await send();
        await verify(ct);
        ct.ThrowIfCancellationRequested();
        return result;
    }
    public Task<RemoteUploadStatus?> StatusAsync(string key, CancellationToken ct) => Run(() => inner.StatusAsync(key, ct), ct);
    public Task<ChunkResponse> PostChunkAsync(MediaChunk chunk, CancellationToken ct) => Run(() => inner.PostChunkAsync(chunk, ct), ct);
    public Task<ChunkResponse> PostSessionAsync(SessionPayload session, CancellationToken ct) => Run(() => inner.PostSessionAsync(session, ct), ct);
}
