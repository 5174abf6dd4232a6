namespace CydaTro.Core.Sync;

/// <summary>
/// The role of one media item. The lowercase member name is the item's wire role, except
/// SessionGif ("session_gif").
/// </summary>
public enum MediaRole
{
    Original, Filtered, Ai, Strip, Gif, SessionGif, Boomerang, Video, VideoPoster, Standard
}

/// <summary>Where an outbox item stands.</summary>
public enum OutboxState { Pending, Sending, Uploading, Retrying, Sent, Uploaded, Failed, Parked }

/// <summary>
/// What an outbox row carries. MetadataUpsert and MediaFile are Infrastructure's names for
/// Session and Media.
/// </summary>
public enum OutboxItemKind { Session, Media, Capture, Audit, MetadataUpsert = Session, MediaFile = Media }

/// <summary>One queued upload and its retry bookkeeping.</summary>
public sealed record OutboxItem
{
    /// <summary>The outbox row id; 0 for an item not read from the store.</summary>
    public long Id { get; init; }
    public required OutboxItemKind Kind { get; init; }
    public OutboxState State { get; init; }
    public int Attempts { get; init; }
    public string? LastError { get; init; }
    public DateTimeOffset? NextAttemptAt { get; init; }
}

/// <summary>Whether to send an outbox item now, how long to wait otherwise, and its next state.</summary>
public sealed record OutboxDecision(bool Send, TimeSpan Wait, OutboxState State, string Message);

/// <summary>The server side of the resumable media upload.</summary>
public interface IMediaUploadTransport
{
    Task<RemoteUploadStatus?> StatusAsync(string key, CancellationToken ct);
    Task<ChunkResponse> PostChunkAsync(MediaChunk chunk, CancellationToken ct);
    Task<ChunkResponse> PostSessionAsync(SessionPayload session, CancellationToken ct);
}
