/*
 * Tests for device enrollment at start-up. A scripted enrollment API feeds replies or exceptions
 * to DeviceEnrollmentCoordinator, which writes to EnrollmentStateStore, and StartupPreflight maps
 * each synchronize result to a start-up outcome. The tests cover the path from pending to
 * enrolled, an incomplete reply, a transport loss, a security refusal, an admin revoke, and an
 * enrolled reply that comes back after an unpair. The store reads and writes a database file, so
 * reopening it proves what was persisted.
 */
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

/// <summary>The unpair epoch is process-wide, so the tests that raise or capture it run one at a time.</summary>
[Collection("enrollment epoch")]
public sealed class PairingTests
{
    /// <summary>
    /// Returns the scripted replies in order and repeats the last one: with (Pending, Enrolled)
    /// calls one, two and three get Pending, Enrolled and Enrolled. A reply can throw to act as a
    /// failed call.
    /// </summary>
    private sealed class ScriptedEnrollApi(params Func<DeviceEnrollResponse>[] replies) : IDeviceEnrollmentApi
    {
        private int _next;
        public Task<DeviceEnrollResponse> EnrollAsync(string platform, string installationRole, string appVersion,
            IReadOnlyDictionary<string, object?> hardware, CancellationToken cancellationToken = default) =>
            Task.FromResult(replies[Math.Min(_next++, replies.Length - 1)]());
    }

    /// <summary>
    /// A pending reply with a pairing code that expires fifteen minutes from now.
    /// </summary>
    private static DeviceEnrollResponse Pending() => new()
    { Status = "pending", EnrollmentId = "e1", PairingCode = "ABCD2345", PairingExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15) };

    private static DeviceEnrollResponse Enrolled() => new() { Status = "enrolled", EnrollmentId = "e1", DeviceId = "d1", TenantId = "t1" };

    /// <summary>
    /// Runs the coordinator's synchronize inside the start-up preflight, with the same store, so
    /// each test sees the outcome the booth would act on.
    /// </summary>
    private static Task<StartupPreflightResult> Preflight(DeviceEnrollmentCoordinator c, EnrollmentStateStore store) =>
        StartupPreflight.RunAsync(ct => c.SynchronizeAsync("windows", "online", "1.0", new Dictionary<string, object?>(), ct),
            store, TimeSpan.FromSeconds(5), CancellationToken.None);

    [Fact]
    public async Task Pending_with_a_code_then_enrolled_once_paired_and_persisted()
    {
        using var dir = new TempDir();
        var store = new EnrollmentStateStore(new LocalDatabase(dir.File("booth.db")));
        var coordinator = new DeviceEnrollmentCoordinator(new ScriptedEnrollApi(Pending, Enrolled), store);

        // The first reply is pending, so the booth shows pairing with the code from that reply.
        var first = await Preflight(coordinator, store);
        Assert.Equal(StartupPreflightOutcome.ShowPairing, first.Outcome);
        Assert.Equal("ABCD2345", first.State!.PairingCode);

        // The second reply is enrolled, so the booth starts, and a new store over the same
        // database file reads back the enrolled state.
        var second = await Preflight(coordinator, store);
        Assert.Equal(StartupPreflightOutcome.StartBooth, second.Outcome);
        var stored = await new EnrollmentStateStore(new LocalDatabase(dir.File("booth.db"))).LoadAsync();
        Assert.Equal(("enrolled", "d1", "t1"), (stored!.Status, stored.DeviceId, stored.TenantId));
    }

    [Fact]
    public async Task Refusals_transport_loss_and_incomplete_replies()
    {
        using var dir = new TempDir();
        var store = new EnrollmentStateStore(new LocalDatabase(dir.File("booth.db")));

        // A pending reply without its pairing code is refused and nothing is stored.
        var incomplete = new DeviceEnrollmentCoordinator(new ScriptedEnrollApi(() => Pending() with { PairingCode = " " }), store);
        // A pairing code of only whitespace counts as missing, so synchronize throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => incomplete.SynchronizeAsync("w", "online", "1", new Dictionary<string, object?>()));
        Assert.Null(await store.LoadAsync());

        // Offline with an enrolled state on disk starts local-first with that state.
        await new DeviceEnrollmentCoordinator(new ScriptedEnrollApi(Enrolled), store).SynchronizeAsync("w", "online", "1", new Dictionary<string, object?>());
        // The enrolled state was stored just above, so a transport failure starts local-first
        // offline with device d1.
        var offline = await Preflight(new DeviceEnrollmentCoordinator(new ScriptedEnrollApi(() => throw new HttpRequestException("down")), store), store);
        Assert.Equal((StartupPreflightOutcome.StartLocalFirstOffline, "d1"), (offline.Outcome, offline.State!.DeviceId));

        // A security refusal starts local-first and keeps the pairing; an admin revoke unpairs.
        var security = await Preflight(new DeviceEnrollmentCoordinator(
            new ScriptedEnrollApi(() => throw new DeviceApiException(410, """{"error":"replay"}""")), store), store);
        // A 410 whose error is "replay" is a security refusal: the booth starts local-first and
        // the stored status stays enrolled.
        Assert.Equal((StartupPreflightOutcome.StartLocalFirstServerRefused, "security_refusal"), (security.Outcome, security.Reason));
        Assert.Equal("enrolled", (await store.LoadAsync())!.Status);

        // The same status code with error "revoked_by_admin" unpairs instead, and the preflight
        // asks for re-enrollment.
        var revoked = await Preflight(new DeviceEnrollmentCoordinator(
            new ScriptedEnrollApi(() => throw new DeviceApiException(410, """{"error":"revoked_by_admin"}""")), store), store);
        Assert.Equal(StartupPreflightOutcome.ReEnroll, revoked.Outcome);
        Assert.Equal("unpaired", (await store.LoadAsync())!.Status);
    }

    [Fact]
    public async Task An_enrolled_reply_that_raced_an_unpair_is_dropped()
    {
        using var dir = new TempDir();
        var store = new EnrollmentStateStore(new LocalDatabase(dir.File("booth.db")));
        // The epoch is captured before the unpair, as a request sent before it would carry.
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        await store.MarkUnpairedAsync();

        // Saving with the older epoch is refused, so a late enrolled reply cannot undo the unpair.
        Assert.False(await store.SaveResponseAsync(Enrolled(), requestEpoch: epoch));
        Assert.Equal("unpaired", (await store.LoadAsync())!.Status);
    }
}
