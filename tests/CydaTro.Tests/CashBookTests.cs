/*
 * Tests the booth cash book and its upload to a central ledger, with an in-process Mirror playing
 * the server. Mirror serializes the uploader's items with the real client's BuildBody and lets a
 * per-test function answer each posted item. It then parses the answers with the real
 * ParseReceipts, so both sides of the wire format are exercised. OpenAsync initializes the
 * database, the store and the uploader in that order. An injected clock lets a test step past
 * retry backoff, and reopening the same folder shows that unsynced entries persist across new
 * store and uploader instances.
 */
using System.Text.Json.Nodes;
using CydaTro.Core.CashBook;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class CashBookTests
{
    /// <summary>The central ledger's side of the client's wire: reads the body it posts, answers the receipts it parses.</summary>
    private sealed class Mirror(Func<JsonNode, JsonObject> answer) : ICashLedgerTransport
    {
        /// <summary>
        /// When set, SendAsync throws this exception instead of answering, which models a failed
        /// transport.
        /// </summary>
        public Exception? Fail { get; set; }
        public Task<IReadOnlyList<CashReceipt>> SendAsync(IReadOnlyList<CashSyncItem> items, CancellationToken ct) => Fail is { } e ? throw e
            : Task.FromResult(CydaTroCashLedgerApiClient.ParseReceipts(new JsonObject
            {
                ["receipts"] = new JsonArray([.. JsonNode.Parse(CydaTroCashLedgerApiClient.BuildBody(items))!["items"]!.AsArray().Select(i => answer(i!))]),
            }.ToJsonString()));
    }

    /// <summary>
    /// Echoes every binding field of the posted item (id, payload hash, idempotency key, booth
    /// sequence and booth reference) with status accepted. When the third test alters one echoed
    /// field, the receipt is not counted as acknowledged.
    /// </summary>
    private static JsonObject Accept(JsonNode item) => new()
    {
        ["id"] = item["payload"]!["id"]!.DeepClone(), ["status"] = "accepted", ["payload_sha256"] = item["payload_sha256"]!.DeepClone(),
        ["idempotency_key"] = item["payload"]!["idempotency_key"]!.DeepClone(), ["booth_seq"] = item["booth_seq"]!.DeepClone(),
        ["booth_ref"] = item["payload"]!["booth_ref"]!.DeepClone(),
    };

    /// <summary>
    /// Starts from a matching acceptance and lets the test alter it, so each scenario changes only
    /// the fields it is about.
    /// </summary>
    private static Func<JsonNode, JsonObject> Answer(Action<JsonNode, JsonObject> change) => i =>
    {
        var receipt = Accept(i);
        change(i, receipt);
        return receipt;
    };

    /// <summary>
    /// Every entry uses EUR on booth-1 for event-1. Only the key, kind, amount and reason vary
    /// between calls.
    /// </summary>
    private static CashEntryRequest Req(string key, CashEntryKind kind, long amount, string reason = "") =>
        new(key, kind, amount, "EUR", "booth-1", "event-1", "servicemenu-pin", reason);

    private static async Task<(CashBookStore Store, CashLedgerUploader Uploader)> OpenAsync(TempDir dir, Mirror mirror, Func<DateTimeOffset>? clock = null)
    {
        var db = new LocalDatabase(dir.File("booth.db"));
        await db.InitializeAsync();
        var store = new CashBookStore(db);
        await store.InitializeAsync();
        var uploader = new CashLedgerUploader(db, store, mirror, clock);
        await uploader.InitializeAsync();
        return (store, uploader);
    }

    [Fact]
    public async Task Booked_entries_balance_and_are_marked_synced_on_bound_receipts()
    {
        using var dir = new TempDir();
        var (store, uploader) = await OpenAsync(dir, new Mirror(Accept));
        Assert.True((await store.AppendAsync(Req("k1", CashEntryKind.Opening, 100_00))).Ok);
        Assert.True((await store.AppendAsync(Req("k2", CashEntryKind.CashIn, 25_00))).Ok);
        Assert.True((await store.AppendAsync(Req("k3", CashEntryKind.CashOut, 5_00, "wisselgeld"))).Ok);

        // An opening of 100.00 plus 25.00 in, minus 5.00 out, gives 120.00, which is 12000 minor
        // units.
        Assert.Equal(120_00, CashBookRules.Balance(await store.ListAsync(), "booth-1", "EUR").ExpectedMinor);
        // With the accepting Mirror, all three entries go out and come back acknowledged with no
        // error, and none stay unsynced afterwards.
        Assert.Equal(new CashLedgerUploader.PassResult(3, 3, 0, null), await uploader.RunPassAsync(networkAvailable: true));
        Assert.Empty(await store.UnsyncedAsync());
    }

    [Fact]
    public async Task Store_rules_refuse_unopened_moves_and_changed_replays()
    {
        using var dir = new TempDir();
        var (store, _) = await OpenAsync(dir, new Mirror(Accept));

        // Moving cash before any Opening entry is refused with this message.
        Assert.Equal("Open eerst de kas.", (await store.AppendAsync(Req("k0", CashEntryKind.CashIn, 1_00))).Error);
        await store.AppendAsync(Req("k1", CashEntryKind.Opening, 10_00));
        // Even after opening, a Refund with the default empty reason is refused.
        Assert.NotNull((await store.AppendAsync(Req("k2", CashEntryKind.Refund, 1_00))).Error);
        // Sending key k1 again with the same content reports Duplicate, and with a different
        // amount reports Conflict. Neither adds a row, so the list still holds one entry.
        Assert.True((await store.AppendAsync(Req("k1", CashEntryKind.Opening, 10_00))).Duplicate);
        Assert.True((await store.AppendAsync(Req("k1", CashEntryKind.Opening, 11_00))).Conflict);
        Assert.Single(await store.ListAsync());
        // Amounts use a decimal comma, so 12,50 gives 1250 minor units. An input with a thousands
        // separator does not parse.
        Assert.Equal(1250, CashBookRules.ParseAmountMinor("12,50"));
        Assert.Null(CashBookRules.ParseAmountMinor("1.234,50"));
    }

    [Fact]
    public async Task Mismatched_echo_conflict_and_transport_failure_keep_entries_pending()
    {
        using var dir = new TempDir();
        var now = DateTimeOffset.UtcNow;
        // Only CashIn items get a wrong booth_seq echo, so the Opening is acknowledged and both
        // CashIn entries fail their binding check.
        var mirror = new Mirror(Answer((i, r) => { if ((string?)i["payload"]!["kind"] == "CashIn") r["booth_seq"] = 99; }));
        var (store, uploader) = await OpenAsync(dir, mirror, () => now);
        await store.AppendAsync(Req("k1", CashEntryKind.Opening, 10_00));
        await store.AppendAsync(Req("k2", CashEntryKind.CashIn, 1_00));
        await store.AppendAsync(Req("k3", CashEntryKind.CashIn, 2_00));

        var pass = await uploader.RunPassAsync(true);
        Assert.Equal((1, 2, "receipt_binding_mismatch"), (pass.Acked, pass.Failed, pass.LastError));
        Assert.Equal(2, (await store.UnsyncedAsync()).Count);
        Assert.Equal(0, (await uploader.RunPassAsync(true)).Sent); // backing off

        // Reopening the same file with the clock one hour later lets the two pending entries go
        // out again. The conflict answer surfaces as the pass's last error, with its reason.
        var (store2, conflicted) = await OpenAsync(dir, new Mirror(Answer((_, r) => { r["status"] = "conflict"; r["reason"] = "payload_changed"; })), () => now.AddHours(1));
        Assert.Equal("conflict: payload_changed", (await conflicted.RunPassAsync(true)).LastError);

        // A 503 from the transport is reported as http_503. The clock is a day later, so backoff
        // does not hold the pass back.
        var offline = new Mirror(Accept) { Fail = new DeviceApiException(503, "") };
        var (_, failing) = await OpenAsync(dir, offline, () => now.AddDays(1));
        Assert.Equal("http_503", (await failing.RunPassAsync(true)).LastError);
        // Neither the conflict nor the transport failure marked anything synced, as the second
        // store on the same file shows.
        Assert.Equal(2, (await store2.UnsyncedAsync()).Count);
    }
}
