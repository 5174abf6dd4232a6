using CydaTro.Core.Sync;

namespace CydaTro.Tests;

public sealed class MediaUploadTests
{
    /// <summary>The cloud's side of the chunk protocol: bytes held per key, 409 with its offset, a receipt when whole.</summary>
    private sealed class MediaCloud : IMediaUploadTransport
    {
        public Dictionary<string, MemoryStream> Held { get; } = [];
        public List<long> Offsets { get; } = [];
        public int CutAfterChunks { get; set; } = int.MaxValue;
        public Func<MediaChunk, UploadReceipt, UploadReceipt> Receipt { get; set; } = (_, r) => r;
        public Func<MediaChunk, ChunkResponse?> Refuse { get; set; } = _ => null;
        public bool StatusLost { get; set; }

        public Task<RemoteUploadStatus?> StatusAsync(string key, CancellationToken ct) =>
            Task.FromResult<RemoteUploadStatus?>(new(StatusLost ? 0 : Held.GetValueOrDefault(key)?.Length ?? 0, false));

        public Task<ChunkResponse> PostChunkAsync(MediaChunk c, CancellationToken ct)
        {
            if (Offsets.Count >= CutAfterChunks) throw new HttpRequestException("connection cut");
            Offsets.Add(c.Offset);
            if (Refuse(c) is { } refused) return Task.FromResult(refused);
            var held = Held.TryGetValue(c.Key, out var h) ? h : Held[c.Key] = new MemoryStream();
            if (c.Offset != held.Length) return Task.FromResult(new ChunkResponse(409, held.Length, false, "offset_mismatch"));
            held.Write(c.Bytes.Span);
            if (held.Length < c.Total) return Task.FromResult(new ChunkResponse(200, held.Length, false, null));
            var sha = MediaHandoffRules.Sha256Hex(held.ToArray());
            var receipt = Receipt(c, new UploadReceipt(c.Key, c.SessionId, c.Role, int.TryParse(c.Index, out var i) ? i : null, sha, c.Total, c.Primary, null));
            return Task.FromResult(new ChunkResponse(200, held.Length, true, null, receipt));
        }

        public Task<ChunkResponse> PostSessionAsync(SessionPayload session, CancellationToken ct) => throw new NotSupportedException();
    }

    private static (MediaItemPayload Item, byte[] Bytes) Photo(TempDir dir, int size = 5000)
    {
        var bytes = new byte[size];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(dir.File("original-1.jpg"), bytes);
        return (new MediaItemPayload("sess-0001", MediaRole.Original, 0, "image/jpeg", dir.File("original-1.jpg"), size,
            MediaHandoffRules.Sha256Hex(bytes), "ABC123"), bytes);
    }

    private static Task<UploadOutcome> Upload(MediaItemPayload item, MediaCloud cloud) =>
        ResumableMediaUploader.UploadAsync(item, "0", false, File.OpenRead, cloud, default, chunkBytes: 1024);

    [Fact]
    public async Task A_cut_upload_resumes_at_the_servers_offset_and_completes()
    {
        using var dir = new TempDir();
        var (item, bytes) = Photo(dir);
        var cloud = new MediaCloud { CutAfterChunks = 2 };

        await Assert.ThrowsAsync<HttpRequestException>(() => Upload(item, cloud));
        cloud.CutAfterChunks = int.MaxValue;
        Assert.Equal(UploadOutcome.Done(5000), await Upload(item, cloud));

        Assert.Equal([0, 1024, 2048, 3072, 4096], cloud.Offsets);
        Assert.Equal(bytes, cloud.Held["media:sess-0001:original:0"].ToArray());
    }

    [Fact]
    public async Task A_409_jumps_to_the_servers_offset()
    {
        using var dir = new TempDir();
        var (item, bytes) = Photo(dir);
        var cloud = new MediaCloud { StatusLost = true };
        cloud.Held["media:sess-0001:original:0"] = new MemoryStream();
        cloud.Held["media:sess-0001:original:0"].Write(bytes[..2048]);

        Assert.True((await Upload(item, cloud)).Complete);
        Assert.Equal([0, 2048, 3072, 4096], cloud.Offsets);
    }

    [Fact]
    public async Task Bad_receipts_client_errors_and_changed_files_are_permanent_server_errors_are_not()
    {
        using var dir = new TempDir();
        var (item, _) = Photo(dir);

        var wrongSha = new MediaCloud { Receipt = (_, r) => r with { Sha256 = new string('0', 64) } };
        Assert.Equal((true, "receipt_sha256_mismatch"), Permanence(await Upload(item, wrongSha)));
        Assert.Equal((true, "too_large"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(413, 0, false, "too_large") })));
        Assert.Equal((false, "busy"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(503, 0, false, "busy") })));
        Assert.Equal((false, "status_429"), Permanence(await Upload(item, new MediaCloud { Refuse = _ => new(429, 0, false, null) })));
        Assert.Equal((true, "local_size_changed"), Permanence(await Upload(item with { Bytes = 4999 }, new MediaCloud())));
    }

    private static (bool, string?) Permanence(UploadOutcome o) => (o.Permanent, o.Error);
}
