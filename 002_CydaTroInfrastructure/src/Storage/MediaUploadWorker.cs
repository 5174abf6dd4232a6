using System.Text.Json;
using CydaTro.Core.Sync;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Drains the upload outbox. Each pass leases the due rows, confirms rows the server already holds
/// (reconcile), sends the rest, and records every outcome with OutboxPolicy's retry and park rules.
/// Session metadata goes as one post, media files with the resumable chunk upload.
/// </summary>
public sealed class MediaUploadWorker
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly OutboxStore _outbox;
    private readonly IMediaUploadTransport _transport;
    private readonly Func<Task>? _observeQueue;
    private readonly Func<bool>? _isDiskPressure;
    private readonly Action<string, string>? _log;
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly string _leaseOwner = "upload-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The worker uploads itself through <paramref name="transport"/> (or TransportForItem).</summary>
    public MediaUploadWorker(OutboxStore outbox, IMediaUploadTransport transport, Func<bool>? isDiskPressure,
        Action<string, string>? log, Func<Task>? observeQueue)
    {
        _outbox = outbox;
        _transport = transport;
        _isDiskPressure = isDiskPressure;
        _log = log;
        _observeQueue = observeQueue;
    }

    /// <summary>True when the server already holds the item, so it is marked sent without sending.</summary>
    public Func<LeasedItem, CancellationToken, Task<bool>>? ReconcileRemoteAsync { get; init; }

    /// <summary>The transport for one item (for example bound to the item's owner); default the worker's.</summary>
    public Func<LeasedItem, IMediaUploadTransport>? TransportForItem { get; init; }

    public string? LastError { get; private set; }
    public DateTimeOffset? LastSuccessUtc { get; private set; }

    /// <summary>
    /// One pass over at most <paramref name="limit"/> due items. A pass already running returns at
    /// once with AlreadyRunning; offline nothing is sent. Only the caller's cancellation ends a pass
    /// early; the interrupted item is left in flight and OutboxStore.ReconcileAsync queues it again.
    /// </summary>
    public async Task<UploadPassResult> RunPassAsync(bool networkAvailable, CancellationToken ct = default, int limit = 20)
    {
        if (!await _pass.WaitAsync(0, ct)) return new UploadPassResult(0, 0, 0, true);
        try
        {
            var now = DateTimeOffset.UtcNow;
            var (leased, deferred) = await _outbox.LeaseDueAsync(limit, _leaseOwner, networkAvailable, now, ct);
            if (leased.Count > 0 && _isDiskPressure?.Invoke() == true)
                _log?.Invoke("disk", $"weinig schijfruimte; {leased.Count} item(s) eerst verzenden");
            int sent = 0, failed = 0;
            foreach (var item in leased)
            {
                ct.ThrowIfCancellationRequested();
                var (ok, permanent, error) = await AttemptAsync(item, ct);
                var after = OutboxPolicy.AfterAttempt(item.Item, ok, error, DateTimeOffset.UtcNow);
                // A refusal that retrying cannot change is parked at once; the data stays queued.
                if (permanent && !ok) after = after with { State = OutboxState.Parked, NextAttemptAt = null };
                var recorded = await _outbox.CompleteAsync(after, ct);
                if (ok)
                {
                    sent++;
                    LastSuccessUtc = DateTimeOffset.UtcNow;
                    if (!recorded) _log?.Invoke("sync", $"item {item.Item.Id} verzonden, maar al elders bijgewerkt");
                }
                else
                {
                    failed++;
                    LastError = error ?? "send_failed";
                    _log?.Invoke("upload", $"item {item.Item.Id} ({item.Item.Kind}) poging {after.Attempts}: {LastError}");
                }
            }
            if (_observeQueue is not null) await _observeQueue();
            return new UploadPassResult(sent, failed, deferred, false);
        }
        finally
        {
            _pass.Release();
        }
    }

    private async Task<(bool Ok, bool Permanent, string? Error)> AttemptAsync(LeasedItem item, CancellationToken ct)
    {
        try
        {
            if (ReconcileRemoteAsync is not null && await ReconcileRemoteAsync(item, ct))
                return (true, false, null);
            return await SendAsync(item, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The owner-bound transport's refusal keeps its code, which OutboxPolicy reads.
            return (false, false, ex.Message is OutboxPolicy.MediaOwnerUnavailable or OutboxPolicy.MediaOwnerChanged
                ? ex.Message : ex.GetType().Name);
        }
    }

    /// <summary>Sends the outbox payload: "session-v1" as metadata, "media-v1" as a resumable file upload.</summary>
    private async Task<(bool Ok, bool Permanent, string? Error)> SendAsync(LeasedItem item, CancellationToken ct)
    {
        var transport = TransportForItem?.Invoke(item) ?? _transport;
        using var document = JsonDocument.Parse(item.PayloadJson);
        var root = document.RootElement;
        var schema = root.TryGetProperty("v", out var v) ? v.GetString() : null;
        if (schema == SessionPayload.Schema && root.TryGetProperty("session", out var s))
        {
            var session = s.Deserialize<SessionPayload>(Json) ?? throw new JsonException("session_payload_empty");
            var response = await transport.PostSessionAsync(session, ct);
            var ok = response.Status is >= 200 and < 300;
            // 4xx other than 408 and 429 will not change by retrying.
            return (ok, response.Status is >= 400 and < 500 and not 408 and not 429,
                ok ? null : response.Error ?? $"status_{response.Status}");
        }
        if (schema == MediaItemPayload.Schema && root.TryGetProperty("media", out var m))
        {
            var media = m.Deserialize<MediaItemPayload>(Json) ?? throw new JsonException("media_payload_empty");
            if (!File.Exists(media.Path)) return (false, true, "local_file_missing");
            var hasStrip = await _outbox.SessionHasStripAsync(media.SessionId, ct);
            var index = MediaHandoffRules.UploadIndex(media.Role, media.Index, hasStrip);
            if (index is null) return (false, true, "no_cloud_slot_for_role");
            var outcome = await ResumableMediaUploader.UploadAsync(media, index,
                MediaHandoffRules.IsPrimary(media.Role, hasStrip), File.OpenRead, transport, ct);
            return (outcome.Complete, outcome.Permanent, outcome.Error);
        }
        return (false, true, "not_an_upload_item");
    }
}
