/*
 * Tests NativeSessionController across a paid session: a QR claim against the cloud, a capture to
 * a checked file, a commit of the original and the strip into the outbox through
 * MediaHandoffStore, and the share code reserved afterwards. Refusals come from a wrong amount, a
 * declined claim, an original changed after capture, a share naming another session and a lost
 * enrollment. The last test checks that a stored release is found only by the lookup for its own
 * source.
 */
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

/// <summary>
/// Shares an xUnit collection with ConfigSyncTests, so these enrollment-changing tests do not run
/// in parallel with each other.
/// </summary>
[Collection("enrollment epoch")]
public sealed class NativeSessionTests
{
    /// <summary>A complete 1×1 baseline JPEG (SOI, DQT, SOF0, two DHT, SOS, one MCU, EOI).</summary>
    public static readonly byte[] Jpeg = Convert.FromHexString(
        "ffd8ffdb004300" + string.Concat(Enumerable.Repeat("01", 64)) +
        "ffc0000b080001000101011100ffc40014000100000000000000000000000000000000ffc40014100100000000000000000000000000000000ffda0008010100003f003fffd9");

    /// <summary>
    /// Claims succeed with credit-1 for 500, and reservations echo the token's session id with code
    /// ABC123, unless a test swaps the delegate.
    /// </summary>
    private sealed class SessionCloud : INativeSessionApi
    {
        public Func<NativeSessionToken, NativeClaimReply> Claim { get; set; } = t => new(true, "credit-1", "recorded", null, 500);
        public Func<NativeSessionToken, NativeShareReply> Reserve { get; set; } = t => new("reserved", t.SessionId, "ABC123");
        public Task<NativeClaimReply> ClaimAsync(NativeSessionToken token, CancellationToken ct) => Task.FromResult(Claim(token));
        public Task<NativeShareReply> ReserveAsync(NativeSessionToken token, CancellationToken ct) => Task.FromResult(Reserve(token));
    }

    /// <summary>
    /// Matches what BoothAsync saves: tenant t1, device d1, enrollment e1, and the active config
    /// version 4 with fingerprint fp4.
    /// </summary>
    private static readonly NativeSessionScope Scope = new("t1", "d1", "e1", "4", "fp4", "event-1");

    private static async Task<(NativeSessionController Controller, SessionCloud Cloud, OutboxStore Outbox, EnrollmentStateStore Enrollment)> BoothAsync(TempDir dir)
    {
        var db = new LocalDatabase(dir.File("booth.db"));
        var enrollment = new EnrollmentStateStore(db);
        await enrollment.SaveAsync(new LocalEnrollmentState("enrolled", "e1", null, null, "d1", "t1", DateTimeOffset.UtcNow));
        // Saves an applied config so that the scope's version and fingerprint match the active
        // config.
        await new DeviceConfigStore(db).SaveAsync(new DeviceConfigResponse
        { DesiredVersion = "4", ConfigFingerprint = "fp4", Config = new BoothDesiredState(), ApplyStatus = "applied" });
        var sessions = new NativeSessionStore(db);
        await sessions.InitializeAsync();
        var outbox = new OutboxStore(db);
        await outbox.InitializeAsync();
        var cloud = new SessionCloud();
        return (new NativeSessionController(sessions, new MediaHandoffStore(outbox, dir.File("media")), cloud), cloud, outbox, enrollment);
    }

    /// <summary>
    /// The capture callback writes the JPEG to the path and returns it; the second callback reports
    /// success.
    /// </summary>
    private static Task<NativeCapture> Shoot(NativeSessionController c, NativeSessionToken token, string path) =>
        c.CaptureAsync(token, 0, 1, path, async (p, ct) => { await File.WriteAllBytesAsync(p, Jpeg, ct); return p; }, (_, _) => Task.FromResult(true));

    private static Task<HandoffResult> Commit(NativeSessionController c, NativeSessionToken token, string original, string strip) =>
        c.CommitAsync(token, [original], strip, "tpl-1", "Classic", 0, [], "Europe/Amsterdam");

    [Fact]
    public async Task A_paid_session_is_claimed_captured_committed_to_the_outbox_and_shared()
    {
        using var dir = new TempDir();
        var (controller, _, outbox, _) = await BoothAsync(dir);
        File.WriteAllBytes(dir.File("strip.jpg"), Jpeg);

        // The reply's amount must equal exactAmountCents; a match gives a token in the capturing
        // state carrying the cloud's credit id.
        var token = await controller.ClaimQrAsync(Scope, Guid.NewGuid().ToString(), () => true, exactAmountCents: 500);
        Assert.Equal(("capturing", "credit-1"), (token!.State, token.CreditId));
        var capture = await Shoot(controller, token, dir.File("shot-1.jpg"));
        Assert.Equal(Jpeg.Length, capture.Bytes);
        // The booth's state machine rests after the capture in the state that "Bewaren" and "Opnieuw" read.
        var machine = new BoothSessionStateMachine();
        machine.Start(true); machine.BeginCapture(); machine.CaptureCompleted();
        Assert.Equal(BoothSessionState.Review, machine.State);

        var committed = await Commit(controller, token, capture.Path, dir.File("strip.jpg"));
        // Three outbox rows are added, and the original's row is keyed media:<session
        // id>:original:0.
        Assert.Equal((true, 3), (committed.Ok, committed.Added));
        Assert.NotNull(await outbox.PayloadForKeyAsync("media:" + token.SessionId + ":original:0"));
        // A second commit of the same session is reported as a duplicate.
        Assert.True((await Commit(controller, token, capture.Path, dir.File("strip.jpg"))).Duplicate);

        // The result carries the share code that the cloud reserved for this session.
        Assert.Equal("ABC123", (await controller.ResultAsync(token)).Code);
        // A free session still capturing is handed back; the check reads the outbox table OutboxStore writes.
        var sessions = new NativeSessionStore(new LocalDatabase(dir.File("booth.db")));
        Assert.True(await sessions.RestoreOwnedUncommittedAsync(await sessions.AdmitAsync(Scope, paid: false)));
    }

    [Fact]
    public async Task Unverified_claims_changed_originals_foreign_shares_and_a_lost_owner_are_refused()
    {
        using var dir = new TempDir();
        var (controller, cloud, _, enrollment) = await BoothAsync(dir);
        File.WriteAllBytes(dir.File("strip.jpg"), Jpeg);

        var intent = Guid.NewGuid().ToString();
        cloud.Claim = _ => new(true, "credit-2", "recorded", null, 400);
        // A reply amount of 400 against an expected 500 is refused.
        var wrongAmount = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ClaimQrAsync(Scope, intent, () => true, exactAmountCents: 500));
        Assert.Equal("native_claim_amount_mismatch", wrongAmount.Message);
        // A declined claim throws with the cloud's reason as the message.
        cloud.Claim = _ => new(false, null, "recorded", "credit_already_claimed");
        Assert.Equal("credit_already_claimed", (await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ClaimQrAsync(Scope, intent, () => true))).Message);

        // A replayed claim with the right amount is accepted under the same intent id.
        cloud.Claim = _ => new(true, "credit-2", "replayed", null, 500);
        var token = (await controller.ClaimQrAsync(Scope, intent, () => true, exactAmountCents: 500))!;
        var capture = await Shoot(controller, token, dir.File("shot-1.jpg"));
        // Appending one byte after capture makes the commit fail; writing the original bytes back
        // lets the next commit succeed.
        File.AppendAllText(capture.Path, "x");
        Assert.Equal("native_original_changed", (await Assert.ThrowsAsync<IOException>(() => Commit(controller, token, capture.Path, dir.File("strip.jpg")))).Message);

        File.WriteAllBytes(capture.Path, Jpeg);
        Assert.True((await Commit(controller, token, capture.Path, dir.File("strip.jpg"))).Ok);
        // A reservation naming another session is not accepted as this session's share.
        cloud.Reserve = _ => new("reserved", "another-session", "XYZ789");
        Assert.Equal("native_share_unconfirmed", (await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ResultAsync(token))).Message);

        // After unpairing, the result is refused because the session's enrollment no longer holds.
        await enrollment.MarkUnpairedAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ResultAsync(token));
    }

    [Fact]
    public async Task A_cash2_owner_keystroke_release_is_left_to_the_cash2_start_and_not_taken_by_a_ci2_terminal_start()
    {
        using var dir = new TempDir();
        await BoothAsync(dir);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var owner = "ci2:ci2ks-owner:" + Guid.NewGuid().ToString("N") + ":0";
        // Stores a release of 500 for t1 and d1, tagged ci2, with a time 600 000 ms (ten minutes)
        // after now.
        new NayaxReleaseStore(dir.File("booth.db")).SaveRelease(new StoredNayaxRelease("credit-3", owner, "t1", "d1", 500, now + 600_000, null, "ci2"), now);
        var sessions = new NativeSessionStore(new LocalDatabase(dir.File("booth.db")));

        // The terminal lookup for ci2 does not take this release, while the cash2 lookup returns
        // its owner.
        Assert.Null(await sessions.FindTerminalReleaseAsync(Scope, 500, "ci2"));
        Assert.Equal(owner, await sessions.FindCash2ReleaseAsync(Scope, 500));
    }
}
