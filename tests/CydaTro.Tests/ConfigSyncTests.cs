/*
 * Tests how a fetched device config moves from staged to active and then to acknowledged.
 * ConfigApplyPolicy chooses Defer, Apply, AckOnly or None from the config identity, the saved
 * apply state and a gate. DeviceConfigStore promotes a staged config only for the staged version
 * and while the captured enrollment owner still holds. The ack client accepts a server reply only
 * when it echoes the applied version without a conflict. Each test builds its own temp database
 * and enrolls it first, because promotion stamps the tenant and device from that enrollment.
 */
using CydaTro.Core.Config;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

/// <summary>
/// Putting NativeSessionTests in the same xUnit collection keeps these enrollment-changing tests
/// from running in parallel with each other.
/// </summary>
[Collection("enrollment epoch")]
public sealed class ConfigSyncTests
{
    /// <summary>
    /// The fingerprint is "fp" plus the version, so Fetched("2") matches the ConfigIdentity("2",
    /// "fp2") used below.
    /// </summary>
    private static DeviceConfigResponse Fetched(string version) => new()
    { DesiredVersion = version, Config = new BoothDesiredState(), ConfigFingerprint = "fp" + version, ApplyStatus = "pending" };

    private static async Task<(LocalDatabase Db, EnrollmentStateStore Enrollment)> EnrolledAsync(TempDir dir)
    {
        var db = new LocalDatabase(dir.File("booth.db"));
        var enrollment = new EnrollmentStateStore(db);
        // Enrolls tenant t1 and device d1; the owner captured later reads these, and the promoted
        // config must carry them.
        await enrollment.SaveAsync(new LocalEnrollmentState("enrolled", "e1", null, null, "d1", "t1", DateTimeOffset.UtcNow));
        return (db, enrollment);
    }

    [Fact]
    public async Task Staged_config_is_applied_when_idle_promoted_and_then_only_acked()
    {
        using var dir = new TempDir();
        var (db, _) = await EnrolledAsync(dir);
        var store = new DeviceConfigStore(db);
        var applyState = new ConfigApplyStateStore(dir.File("config-apply.json"));
        var identity = new ConfigIdentity("2", "fp2");

        await store.SaveStagedAsync(Fetched("2"));
        // Staging alone does not activate a config, so LoadAsync still returns null until
        // promotion.
        Assert.Null(await store.LoadAsync());
        // Applied and Acked are still unset here: a gate with only its first flag set defers the
        // apply, while the Idle gate lets it apply.
        Assert.Equal(ConfigApplyAction.Defer, ConfigApplyPolicy.Decide(identity, applyState.Load(), new ConfigApplyGate(true, false, false)).Action);
        Assert.Equal(ConfigApplyAction.Apply, ConfigApplyPolicy.Decide(identity, applyState.Load(), ConfigApplyGate.Idle).Action);

        // The owner is captured before promotion so that the store can refuse if enrollment
        // changes in between, as the next test shows.
        var owner = await ConfigRequestOwner.CaptureAsync(db);
        await store.PromoteStagedAsync("2", owner: owner);
        var active = await store.LoadAsync();
        Assert.Equal(("2", "t1", "d1"), (active!.DesiredVersion, active.OwnerTenantId, active.OwnerDeviceId));

        // Once the identity is recorded as Applied, the policy only asks for an ack.
        applyState.Save(applyState.Load() with { Applied = identity });
        Assert.Equal(ConfigApplyAction.AckOnly, ConfigApplyPolicy.Decide(identity, applyState.Load(), ConfigApplyGate.Idle).Action);
        applyState.Save(applyState.Load() with { Acked = identity });
        // Once the identity is also Acked there is nothing to do, even with every gate flag set.
        Assert.Equal(ConfigApplyAction.None, ConfigApplyPolicy.Decide(identity, applyState.Load(), new ConfigApplyGate(true, true, true)).Action);
        // A different, lower version than the recorded one is reported with the reason
        // stale_version.
        Assert.Equal("stale_version", ConfigApplyPolicy.Decide(new ConfigIdentity("1", "fp1"), applyState.Load(), ConfigApplyGate.Idle).Reason);
    }

    [Fact]
    public async Task Promote_refuses_another_version_and_an_owner_that_unpaired()
    {
        using var dir = new TempDir();
        var (db, enrollment) = await EnrolledAsync(dir);
        var store = new DeviceConfigStore(db);
        await store.SaveStagedAsync(Fetched("3"));

        // Promoting version 4 while 3 is staged fails, and with no owner argument the message is
        // config_promote_owner_mismatch.
        var wrong = await Assert.ThrowsAsync<InvalidDataException>(() => store.PromoteStagedAsync("4"));
        Assert.Equal("config_promote_owner_mismatch", wrong.Message);

        var owner = await ConfigRequestOwner.CaptureAsync(db);
        // Unpairing after the owner is captured makes the promotion throw and leaves no active
        // config.
        await enrollment.MarkUnpairedAsync();
        var unpaired = await Assert.ThrowsAsync<InvalidOperationException>(() => store.PromoteStagedAsync("3", owner: owner));
        Assert.Equal("config_request_owner_changed", unpaired.Message);
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public void An_ack_counts_only_when_the_server_echoes_the_applied_version_without_conflict()
    {
        var applied = new DeviceConfigAckRequest { Status = "applied", ReceivedVersion = "2", AppliedVersion = "2", ConfigFingerprint = "fp2" };

        // A reply passes when its applied_version equals the request's AppliedVersion and conflict
        // is false.
        Assert.Equal("2", CydaTroConfigAckApiClient.ValidateResponse(applied, """{"ok":true,"desired_version":"2","applied_version":"2","conflict":false}""").AppliedVersion);
        // A conflicting reply throws, even with ok true.
        Assert.Throws<InvalidOperationException>(() => CydaTroConfigAckApiClient.ValidateResponse(applied, """{"ok":true,"desired_version":"3","applied_version":"1","conflict":true}"""));
        // An applied_version of 1 against an applied request of 2 throws.
        Assert.Throws<InvalidOperationException>(() => CydaTroConfigAckApiClient.ValidateResponse(applied, """{"ok":true,"applied_version":"1","conflict":false}"""));
        // With status pending, a differing applied_version is accepted, so the echo check is
        // expected only for applied acks.
        Assert.NotNull(CydaTroConfigAckApiClient.ValidateResponse(applied with { Status = "pending" }, """{"ok":true,"applied_version":"1","conflict":false}"""));
    }
}
