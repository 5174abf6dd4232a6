/*
 * Stages media bytes for a capture session as files on disk, then commits the session and its
 * staged items to the outbox as one batch. StageAsync validates the item and checks the caller's
 * SHA-256. Under a per-session lock it writes the bytes to a temporary ".part" file and renames
 * that into place, so a retry with identical bytes converges while different bytes conflict.
 * CommitAsync re-checks each staged file's size and hash against the caller's item references. It
 * then enqueues one session metadata entry plus one media entry per item under the same lock,
 * optionally committing a native session inside the batch transaction. Every item must be staged
 * before commit, or commit returns "item_not_staged".
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using CydaTro.Core.Sync;
namespace CydaTro.Infrastructure.Storage;
public sealed class MediaHandoffStore
{
/// <summary>
/// Web defaults give camelCase property names for both the session and media payloads.
/// </summary>
private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
/// <summary>
/// Static, so every store instance in the process shares one lock per session ID; entries are never
/// removed, so the dictionary grows with each distinct session.
/// </summary>
private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();
private static SemaphoreSlim LockFor(string sessionId) =>
Locks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
private readonly OutboxStore _outbox;
private readonly string _root;

/// <summary>
/// Cap on total bytes under the root, 8 GiB by default, checked before each new file is written.
/// </summary>
public long MaxStagedBytes { get; init; } = 8L * 1024 * 1024 * 1024;

public MediaHandoffStore(OutboxStore outbox, string? root = null)
{
    _outbox = outbox;
    // The default root is a "Sessions" folder under the media directory, and each session gets its
    // own subfolder.
    _root = root ?? Path.Combine(AppPaths.MediaDirectory, "Sessions");
}

/// <summary>
/// The file name comes from role, index and content type, so a repeated (role, index, content type)
/// always maps to the same path.
/// </summary>
public string PathFor(string sessionId, MediaRole role, int? index, string contentType) =>
    Path.Combine(_root, sessionId, MediaHandoffRules.FileName(role, index, contentType));

public async Task<HandoffResult> StageAsync(
    string sessionId, MediaRole role, int? index, string contentType, byte[] bytes,
    string? sha256, bool rehearsal, CancellationToken cancellationToken = default)
{
    // The session ID is checked first; the item check runs only when the ID is valid, and the
    // first error found is returned.
    string? error = MediaHandoffRules.ValidateSessionId(sessionId)
        ?? MediaHandoffRules.ValidateItem(role, index, contentType, bytes.LongLength, rehearsal);
    if (error is not null) return new HandoffResult(false, error, 0, false);
    string digest = MediaHandoffRules.Sha256Hex(bytes);
    // The digest is compared case-insensitively with the trimmed caller hash; a null hash never
    // matches, so staging requires a checksum.
    if (!string.Equals(digest, sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        return new HandoffResult(false, "checksum_mismatch", 0, false);
    // Validation and hashing run outside the lock; only the file work is serialized per session.
    SemaphoreSlim gate = LockFor(sessionId);
    await gate.WaitAsync(cancellationToken);
    try { return await StageLockedAsync(sessionId, role, index, contentType, bytes, digest, cancellationToken); }
    finally { gate.Release(); }
}

private async Task<HandoffResult> StageLockedAsync(
    string sessionId, MediaRole role, int? index, string contentType, byte[] bytes,
    string digest, CancellationToken cancellationToken)
{
    string target = PathFor(sessionId, role, index, contentType);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    if (File.Exists(target))
    {
        // Idempotent retry: same identity + same content = converge.
        if (new FileInfo(target).Length != bytes.Length || HashFile(target) != digest)
            return new HandoffResult(false, "staged_item_conflict", 0, false);
        return new HandoffResult(true, null, 0, AlreadyStaged: true);
    }
    // The quota counts every file under the root, including other sessions and leftover parts; for
    // example, with 7.9 GiB already staged, a 200 MiB item returns "staging_full".
    if (StagedBytes() + bytes.Length > MaxStagedBytes) return new HandoffResult(false, "staging_full", 0, false);
    // A unique temporary name keeps concurrent writers apart, and the ".part" suffix is what
    // CleanupPartials deletes.
    string tmp = $"{target}.{Guid.NewGuid():n}.part";
    try
    {
        // Write-through plus the explicit disk flush make the bytes durable before the rename
        // makes the file visible under its final name.
        await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                   FileShare.None, 81920, FileOptions.WriteThrough))
        {
            await fs.WriteAsync(bytes, cancellationToken);
            await fs.FlushAsync(cancellationToken);
            fs.Flush(flushToDisk: true);
        }
        try
        {
            // This rename does not overwrite, so an existing target throws IOException instead of
            // being replaced.
            File.Move(tmp, target);
        }
        catch (IOException) when (File.Exists(target))
        {
            // Two racing stagers of the same byte-identical item: the first
            // rename wins; the second converges instead of dropping its file.
            return HashFile(target) == digest
                ? new HandoffResult(true, null, 0, AlreadyStaged: true)
                : new HandoffResult(false, "staged_item_conflict", 0, false);
        }
    }
    finally
    {
        // After a successful move the temporary file is gone, so this only removes it after a
        // failure or conflict; delete errors are ignored.
        try { if (File.Exists(tmp)) File.Delete(tmp); }
        catch { /* cleanup only. */ }
    }
    // The count is zero because staging inserts no outbox rows.
    return new HandoffResult(true, null, 0);
}

public async Task<HandoffResult> CommitAsync(
    SessionPayload session, IReadOnlyList<HandoffItemRef> items, string? shareCode,
    bool rehearsal, CancellationToken cancellationToken = default,
    NativeSessionToken? nativeOwner = null, MediaUploadOwner? uploadOwner = null)
{
    // Rehearsal sessions are refused before any validation or outbox access.
    if (rehearsal) return new HandoffResult(false, "rehearsal_never_uploads", 0, false);
    string? error = MediaHandoffRules.ValidateSessionId(session.SessionId);
    if (error is not null) return new HandoffResult(false, error, 0, false);
    // A commit must carry between 1 and 16 items.
    if (items.Count == 0 || items.Count > 16) return new HandoffResult(false, "invalid_item_count", 0, false);
    // Total declared size is capped at 96 MiB, using the items' stated sizes before any file is
    // read.
    if (items.Sum(i => i.Bytes) > 96L * 1024 * 1024) return new HandoffResult(false, "session_too_large", 0, false);
    // Each (role, index) pair may appear only once, since it names a single file and a single
    // outbox key.
    if (items.Select(i => (i.Role, i.Index)).Distinct().Count() != items.Count)
        return new HandoffResult(false, "duplicate_item", 0, false);
    string? code = MediaHandoffRules.NormalizeShareCode(shareCode);
    // A native token takes precedence over uploadOwner; its scope's tenant, device and enrollment
    // become the owner.
    MediaUploadOwner? owner = nativeOwner is null ? uploadOwner : new MediaUploadOwner(nativeOwner.Scope.TenantId, nativeOwner.Scope.DeviceId, nativeOwner.Scope.EnrollmentId);
    string sessionJson = owner is null
        ? JsonSerializer.Serialize(new { v = "session-v1", session }, Json)
        : JsonSerializer.Serialize(new { v = "session-v1", session, owner }, Json);
    // A session already queued without an owner keeps owner-less payloads,
    // so an idempotent recommit converges instead of conflicting.
    string? existingSession = await _outbox.PayloadForKeyAsync(MediaHandoffRules.SessionKey(session.SessionId), cancellationToken);
    // The owner-less form; if the outbox already holds exactly this for the session key, the owner
    // is dropped from the session and every media payload.
    var sessionFingerprint = JsonSerializer.Serialize(new { v = "session-v1", session }, Json);
    if (existingSession == sessionFingerprint)
        sessionJson = sessionFingerprint;
    var entries = new List<OutboxStore.BatchEntry>
    {
        new(OutboxItemKind.MetadataUpsert, MediaHandoffRules.SessionKey(session.SessionId),
            sessionJson, null, SessionId: session.SessionId, Slot: "session")
    };
    foreach (HandoffItemRef item in items)
    {
        // Items are revalidated with the staging rules because the references come from the
        // caller.
        string? itemError = MediaHandoffRules.ValidateItem(item.Role, item.Index, item.ContentType, item.Bytes, rehearsal);
        if (itemError is not null) return new HandoffResult(false, itemError, 0, false);
        string target = PathFor(session.SessionId, item.Role, item.Index, item.ContentType);
        if (!File.Exists(target)) return new HandoffResult(false, "item_not_staged", 0, false);
        // The caller hash is lowercased before comparison, and the size check runs first so
        // mismatched lengths skip hashing.
        if (new FileInfo(target).Length != item.Bytes || HashFile(target) != item.Sha256.ToLowerInvariant())
            return new HandoffResult(false, "staged_item_mismatch", 0, false);
        // A share code is attached only for Standard, Ai, Original and Gif roles; other roles
        // carry null.
        var media = new MediaItemPayload(
            session.SessionId, item.Role, item.Index, item.ContentType, target,
            item.Bytes, item.Sha256.ToLowerInvariant(),
            item.Role is MediaRole.Standard or MediaRole.Ai or MediaRole.Original or MediaRole.Gif ? code : null);
        // The slot is the lowercase role name, and the payload includes the owner unless the
        // owner-less session fingerprint matched.
        entries.Add(new OutboxStore.BatchEntry(OutboxItemKind.MediaFile,
            MediaHandoffRules.ItemKey(session.SessionId, item.Role, item.Index),
            owner is null || existingSession == sessionFingerprint ? JsonSerializer.Serialize(new { v = "media-v1", media }, Json) : JsonSerializer.Serialize(new { v = "media-v1", media, owner }, Json), target,
            session.SessionId, item.Role.ToString().ToLowerInvariant()));
    }
    // Serialize against StageAsync for the same session: without this a
    // concurrent re-stage's atomic rename could land between the size/hash
    // check above and the outbox insert, leaving a row whose file_sha256
    // belongs to the other content while the actual file differs.
    SemaphoreSlim gate = LockFor(session.SessionId);
    await gate.WaitAsync(cancellationToken);
    try
    {
        // The callback is passed only when a native token is given; inside the batch transaction
        // it rejects a token for another session, then commits the native session.
        int inserted = await _outbox.EnqueueBatchAsync(entries, cancellationToken,
            nativeOwner is null ? null : (c, tx) =>
            {
                if (nativeOwner.SessionId != session.SessionId) throw new InvalidOperationException("native_session_mismatch");
                NativeSessionStore.CommitInTransaction(c, tx, nativeOwner);
            });
        // The count is of newly inserted rows; zero is reported with the last flag set, as already
        // queued.
        return new HandoffResult(true, null, inserted, inserted == 0);
    }
    catch (OutboxConflictException)
    {
        // An outbox conflict becomes "handoff_conflict"; other exceptions propagate after the lock
        // is released in finally.
        return new HandoffResult(false, "handoff_conflict", 0, false);
    }
    finally
    {
        gate.Release();
    }
}

/// <summary>
/// Walks every file under the root on each call, so cost grows with the staged file count; files
/// that fail to stat are skipped.
/// </summary>
private long StagedBytes()
{
    if (!Directory.Exists(_root)) return 0;
    long sum = 0;
    foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
    {
        try { sum += new FileInfo(file).Length; } catch { }
    }
    return sum;
}

/// <summary>
/// Deletes ".part" files under the root for all sessions and returns how many were removed; files
/// that fail to delete are skipped and not counted.
/// </summary>
public int CleanupPartials()
{
    if (!Directory.Exists(_root)) return 0;
    int removed = 0;
    foreach (string file in Directory.EnumerateFiles(_root, "*.part", SearchOption.AllDirectories))
    {
        try { File.Delete(file); removed++; }
        catch { }
    }
    return removed;
}

/// <summary>
/// Lowercase hex, so it can be compared by plain equality with the lowercased hashes above.
/// </summary>
private static string HashFile(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}

}
