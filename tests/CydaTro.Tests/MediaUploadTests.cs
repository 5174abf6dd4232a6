/*
 * Tests the resumable chunked upload. ResumableMediaUploader asks the transport how much the
 * server holds, posts chunks from that offset, jumps to the offset a 409 gives, checks the final
 * receipt and labels each failure permanent or retryable. MediaCloud holds bytes per key and
 * records every posted offset, so each test can see where an upload resumed. The last test runs
 * MediaUploadWorker over outbox rows that MediaHandoffStore committed for an upload the cloud
 * already holds.
 */
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class MediaUploadTests
{
    /// <summary>The cloud's side of the chunk protocol: bytes held per key, 409 with its offset, a receipt when whole.</summary>
    private sealed class MediaCloud : IMediaUploadTransport
    {
        /// <summary>
        /// Bytes received so far for each upload key; the length is the offset the server expects
        /// next.
        /// </summary>
        public Dictionary<string, MemoryStream> Held { get; } = [];
        public Dictionary<string, UploadReceipt> Done { get; } = [];
        /// <summary>
        /// Offset of every chunk that reached the server, refused ones included, in order.
        /// </summary>
        public List<long> Offsets { get; } = [];
        /// <summary>
        /// Once this many chunks are recorded, later posts throw as if the connection had dropped.
        /// </summary>
        public int CutAfterChunks { get; set; } = int.MaxValue;
        public Func<MediaChunk, UploadReceipt, UploadReceipt> Receipt { get; set; } = (_, r) => r;
        /// <summary>
        /// Returns a response that refuses the chunk, or null to accept it.
        /// </summary>
        public Func<MediaChunk, ChunkResponse?> Refuse { get; set; } = _ => null;
        /// <summary>
        /// When set, status reports offset 0, so the uploader learns the real offset only from a
        /// 409.
        /// </summary>
        public bool StatusLost { get; set; }

        public Task<RemoteUploadStatus?> StatusAsync(string key, CancellationToken ct) =>
            Task.FromResult<RemoteUploadStatus?>(new(StatusLost ? 0 : Held.GetValueOrDefault(key)?.Length ?? 0,
                Done.TryGetValue(key, out var done), done));

        public Task<ChunkResponse> PostChunkAsync(MediaChunk c, CancellationToken ct)
        {
            if (Offsets.Count >= CutAfterChunks) throw new HttpRequestException("connection cut");
            Offsets.Add(c.Offset);
            if (Refuse(c) is { } refused) return Task.FromResult(refused);
            var held = Held.TryGetValue(c.Key, out var h) ? h : Held[c.Key] = new MemoryStream();
            // A chunk that does not start at the held length gets a 409 carrying the held length
            // as the offset to resume from.
            if (c.Offset != held.Length) return Task.FromResult(new ChunkResponse(409, held.Length, false, "offset_mismatch"));
            held.Write(c.Bytes.Span);
            // Not yet whole: answer 200 with the new length and no receipt.
            if (held.Length < c.Total) return Task.FromResult(new ChunkResponse(200, held.Length, false, null));
            // Whole: hash what is held and store a receipt, which status reports from then on; a
            // non-numeric index becomes null.
            var sha = MediaHandoffRules.Sha256Hex(held.ToArray());
            var receipt = Done[c.Key] = Receipt(c, new UploadReceipt(c.Key, c.SessionId, c.Role, int.TryParse(c.Index, out var i) ? i : null, sha, c.Total, c.Primary, null));
            return Task.FromResult(new ChunkResponse(200, held.Length, true, null, receipt));
        }

        public Task<ChunkResponse> PostSessionAsync(SessionPayload session, CancellationToken ct) =>
            Task.FromResult(new ChunkResponse(200, 0, true, null));
    }

    private static (MediaItemPayload Item, byte[] Bytes) Photo(TempDir dir)
    {
        // A fixed seed makes 5000 repeatable bytes, which split into four 1024-byte chunks and one
        // of 904.
        var bytes = new byte[5000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(dir.File("original-1.jpg"), bytes);
        return (new MediaItemPayload("sess-0001", MediaRole.Original, 0, "image/jpeg", dir.File("original-1.jpg"), bytes.Length,
            MediaHandoffRules.Sha256Hex(bytes), "ABC123"), bytes);
    }

    /// <summary>
    /// Uses 1024-byte chunks and opens the file afresh on each run.
    /// </summary>
    private static Task<UploadOutcome> Upload(MediaItemPayload item, MediaCloud cloud) =>
        ResumableMediaUploader.UploadAsync(item, "0", false, File.OpenRead, cloud, default, chunkBytes: 1024);

    [Fact]
    public async Task A_cut_upload_resumes_at_the_servers_offset_and_completes()
    {
        using var dir = new TempDir();
        var (item, bytes) = Photo(dir);
        var cloud = new MediaCloud { CutAfterChunks = 2 };

        // The chunks at 0 and 1024 land and the third post throws; the rerun's status reports
        // 2048, so it sends only 2048, 3072 and 4096.
        await Assert.ThrowsAsync<HttpRequestException>(() => Upload(item, cloud));
        cloud.CutAfterChunks = int.MaxValue;
        Assert.Equal(UploadOutcome.Done(5000), await Upload(item, cloud));

        Assert.Equal([0, 1024, 2048, 3072, 4096], cloud.Offsets);
        // The key joins media, the session id, the role in lower case and the index.
        Assert.Equal(bytes, cloud.Held["media:sess-0001:original:0"].ToArray());
    }

    [Fact]
    public async Task A_409_jumps_to_the_servers_offset()
    {
        using var dir = new TempDir();
        var (item, bytes) = Photo(dir);
        var cloud = new MediaCloud { StatusLost = true };
        // The server already holds the first 2048 bytes, but status reports 0.
        cloud.Held["media:sess-0001:original:0"] = new MemoryStream();
        cloud.Held["media:sess-0001:original:0"].Write(bytes[..2048]);

        Assert.True((await Upload(item, cloud)).Complete);
        // The post at 0 gets a 409 with offset 2048, and the upload continues from there without
        // resending the first two chunks.
        Assert.Equal([0, 2048, 3072, 4096], cloud.Offsets);
    }

    [Fact]
    public async Task Bad_receipts_client_errors_and_changed_files_are_permanent_server_errors_are_not()
    {
        using var dir = new TempDir();
        var (item, _) = Photo(dir);

        // A receipt hash that differs from the local file is permanent, as are a 413 and a changed
        // size; 503 and 429 are retryable, and a 429 without an error code is named status_429.
        var wrongSha = new MediaCloud { Receipt = (_, r) => r with { Sha256 = new string('0', 64) } };
        Assert.Equal((true, "receipt_sha256_mismatch"), Permanence(await Upload(item, wrongSha)));
        Assert.Equal((true, "too_large"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(413, 0, false, "too_large") })));
        Assert.Equal((false, "busy"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(503, 0, false, "busy") })));
        Assert.Equal((false, "status_429"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(429, 0, false, null) })));
        // The item declares 4999 bytes while the file on disk holds 5000.
        Assert.Equal((true, "local_size_changed"), Permanence(await Upload(item with { Bytes = 4999 }, new MediaCloud())));
    }

    [Fact]
    public async Task Rows_the_app_commits_that_the_cloud_already_holds_are_confirmed_without_sending_again()
    {
        using var dir = new TempDir();
        var (item, bytes) = Photo(dir);
        var cloud = new MediaCloud();
        // Uploads once first, so the cloud already holds the original along with its receipt.
        await Upload(item, cloud);
        var sent = cloud.Offsets.Count;

        var outbox = new OutboxStore(new LocalDatabase(dir.File("booth.db")));
        var handoff = new MediaHandoffStore(outbox, dir.File("sessions"));
        // Stages and commits the same original so that its outbox rows exist for the worker, tied
        // to one tenant, device and enrollment.
        await handoff.StageAsync("sess-0001", MediaRole.Original, 0, "image/jpeg", bytes, item.Sha256, false);
        var session = new SessionPayload("sess-0001", "2026-01-01T10:00:00Z", null, 1, 0, "t1", "Strip", 1, "s1", "Plain", "1", "photo");
        Assert.True((await handoff.CommitAsync(session, [new HandoffItemRef(MediaRole.Original, 0, "image/jpeg", bytes.Length, item.Sha256)],
            "ABC123", false, default, null, new MediaUploadOwner("tenant-1", "device-1", "enrollment-1"))).Ok);
        await outbox.EnqueueAsync(OutboxItemKind.Capture, "photo:shot-1", "{}", null);

        // The pass result's first count is 2 while Offsets.Count stays unchanged, so the rows were
        // confirmed from status without posting a chunk.
        var pass = await new MediaUploadWorker(outbox, cloud, null, null, null).RunPassAsync(true);

        Assert.Equal(new UploadPassResult(2, 0, 0, false), pass);
        Assert.Equal(sent, cloud.Offsets.Count);
        // The capture row has no sender: it stays queued, untried.
        Assert.Equal(("Capture", "Pending", 0), (await outbox.ListOpenAsync(10)) is [var open] ? (open.Kind, open.State, open.Attempts) : default);
    }

    private static (bool, string?) Permanence(UploadOutcome o) => (o.Permanent, o.Error);
}
