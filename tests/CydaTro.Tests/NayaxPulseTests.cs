/*
 * Tests for the payment pulse pipeline, in which a card-reader pulse turns into a stored,
 * redeemable credit only while an intent is armed and the payment gate allows it. A Booth fixture
 * builds the pipeline from outbox and journal files, a scripted cloud submit and a release store,
 * all kept in one temp directory. A second pipeline over the same files therefore sees what the
 * first one persisted. The tests drive EnsureIntent and then HandlePulseAsync, and they check each
 * outcome, each cloud submit, the stored release and the replay after a restart.
 */
using CydaTro.Core.Hardware;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class NayaxPulseTests
{
    /// <summary>
    /// Every test pulse is checked against this binding: "t1" and "d1" are the tenant and public
    /// device ids under which releases are stored and later opened.
    /// </summary>
    private static readonly HidPaymentBinding Binding = new("t1", "d1", "NX-1", @"\\?\hid#vid_1234&pid_0001#1");
    /// <summary>
    /// A gate that allows pulse input and credit creation and lists no blocks, in the same field
    /// order that HidGate fills from a verdict.
    /// </summary>
    private static readonly PaymentGateSnapshot Open = new(true, true, []);

    /// <summary>
    /// Pipeline() can be called more than once over the same directory, so a new pipeline stands in
    /// for a restarted booth that reads the earlier outbox and journal.
    /// </summary>
    private sealed class Booth(TempDir dir)
    {
        /// <summary>
        /// Releases live in a separate database file, so they outlast any pipeline built here.
        /// </summary>
        public NayaxReleaseStore Releases { get; } = new(dir.File("booth.db"));
        /// <summary>
        /// Records the key of each entry the pipeline sent to the cloud, which lets tests count
        /// submits: a duplicate or held pulse must not add one.
        /// </summary>
        public List<string> Submitted { get; } = [];
        /// <summary>
        /// The default reply names the credit after the pulse sequence, so pulse 4 yields
        /// "credit-4". Tests swap this delegate to make the submit throw.
        /// </summary>
        public Func<NayaxPulseOutboxEntry, HidPulseSubmitResult> Cloud { get; set; } = e => new(false, true, "credit-" + e.Sequence, null);
        public PaymentGateSnapshot Gate { get; set; } = Open;

        /// <summary>Built the way the booth builds it: the outbox and journal files, the cloud submit and the release store.</summary>
        public HidNayaxPaymentPipeline Pipeline() => new(
            new NayaxPulseOutbox(dir.File("pulses.json")), new NayaxIntentJournal(dir.File("intents.json")), Binding, () => Gate,
            (e, ct) => { Submitted.Add(e.Key); return Task.FromResult(Cloud(e)); },
            (e, credit, expires) =>
            {
                // The same now is passed to ExpiryMs and to SaveRelease; 600_000 ms puts the
                // second ExpiryMs argument ten minutes after it.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Releases.SaveRelease(new StoredNayaxRelease(credit, e.Key, Binding.TenantId, Binding.PublicDeviceId, e.AmountCents,
                    NayaxPulseReporting.ExpiryMs(expires, now + 600_000), null), now);
                return true;
            });
    }

    /// <summary>
    /// The path defaults to the bound device's, so only a pulse given an explicit other path counts
    /// as foreign. The fourth argument scales with the sequence: pulse 4 carries 4000.
    /// </summary>
    private static HidPulseObservation Pulse(long seq, string? path = null) => new("bridge-1", seq, 120, seq * 1000, path ?? Binding.DevicePath, 1);

    /// <summary>
    /// The HID line's gate as BoothWindow.EvaluateLocalPaymentAvailability joins it on a healthy booth:
    /// the line is ready while its listener is connected and its route runs, and a ready line counts
    /// as a connected controller that acknowledges the disable.
    /// </summary>
    private static PaymentGateSnapshot HidGate(bool listenerConnected, bool routeActive)
    {
        // Readiness of the HID line is the only input that varies. Every other fact below is fixed
        // healthy, so the verdict depends on the listener and the route alone.
        var ready = LocalPaymentInputs.PaymentInputOnline(PaymentConnection.Hid, false, listenerConnected, routeActive);
        // When the line is not ready, the connection is Error, nothing proves the inhibit, and one
        // dependency block is listed, so the gate should close.
        var verdict = PaymentAvailabilityGate.Evaluate(new PaymentAvailabilityFacts
        {
            BoothHealth = PaymentBoothHealth.Ready, Camera = PaymentComponentState.Available, Storage = PaymentComponentState.Available,
            Config = PaymentConfigAgreement.Ok, PaymentConfigProductionActive = true, HeartbeatAge = TimeSpan.Zero,
            SoftwareVersionAllowed = true, RecheckAfterRecoveryPassed = true,
            Connection = ready ? PaymentConnection.Connected : PaymentConnection.Error,
            InhibitProven = ready, ControllerInhibitAcknowledged = ready,
            DependencyBlocks = ready ? [] : ["controller_not_ready"],
        });
        // Only the two permissions and the blocks carry over into the snapshot the pipeline reads.
        return new(verdict.AllowPulseInput, verdict.AllowCreditCreation, verdict.Blocks);
    }

    [Fact]
    public async Task A_pulse_for_an_armed_intent_becomes_one_redeemable_credit()
    {
        using var dir = new TempDir();
        var booth = new Booth(dir);
        var pipeline = booth.Pipeline();
        // With the open gate an intent for 500 cents is armed; a null result would mean the gate
        // refused it.
        Assert.NotNull(pipeline.EnsureIntent(500, TimeSpan.FromMinutes(2)));

        // Handling the same sequence twice gives AlreadyResolved and no second cloud submit, so
        // one pulse can never grant two credits.
        Assert.Equal(HidPulseOutcome.CreditGranted, await pipeline.HandlePulseAsync(Pulse(1)));
        Assert.Equal(HidPulseOutcome.AlreadyResolved, await pipeline.HandlePulseAsync(Pulse(1)));
        Assert.Single(booth.Submitted);

        // The open release for tenant t1 and device d1 carries the credit id from the cloud reply
        // and the amount of the armed intent.
        var release = booth.Releases.OpenRelease("t1", "d1");
        Assert.Equal(("credit-1", 500), (release!.CreditId, release.AmountCents));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Consuming a release works only once; the second call with the same credit id returns
        // false.
        Assert.True(booth.Releases.MarkConsumed("credit-1", now));
        Assert.False(booth.Releases.MarkConsumed("credit-1", now));
    }

    [Fact]
    public async Task A_connected_routed_HID_line_arms_an_intent_and_credits_its_pulse_and_a_lost_listener_closes_it()
    {
        using var dir = new TempDir();
        // The gate is built the booth's way from a connected listener and an active route.
        var booth = new Booth(dir) { Gate = HidGate(listenerConnected: true, routeActive: true) };
        var pipeline = booth.Pipeline();
        Assert.NotNull(pipeline.EnsureIntent(500, TimeSpan.FromMinutes(2)));
        Assert.Equal(HidPulseOutcome.CreditGranted, await pipeline.HandlePulseAsync(Pulse(1)));

        // With the listener lost the gate closes, so no new intent can be armed and EnsureIntent
        // returns null.
        booth.Gate = HidGate(listenerConnected: false, routeActive: true);
        Assert.Null(pipeline.EnsureIntent(500, TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public async Task Foreign_unbound_and_blocked_pulses_are_held_and_a_lost_submit_replays_after_restart()
    {
        using var dir = new TempDir();
        var booth = new Booth(dir);
        var pipeline = booth.Pipeline();

        // A pulse from a path other than the binding's is refused as IncorrectSource.
        Assert.Equal(HidPulseOutcome.IncorrectSource, await pipeline.HandlePulseAsync(Pulse(1, @"\\?\hid#other")));
        // No intent has been armed yet, so a pulse from the right device is held for an operator
        // and not sent to the cloud.
        Assert.Equal(HidPulseOutcome.HeldForOperator, await pipeline.HandlePulseAsync(Pulse(2)));
        pipeline.EnsureIntent(500, TimeSpan.FromMinutes(2));
        // Pulse input is still allowed, but credit creation is blocked, so even with an armed
        // intent pulse 3 is held.
        booth.Gate = new PaymentGateSnapshot(true, false, ["watchdog_stale"]);
        Assert.Equal(HidPulseOutcome.HeldForOperator, await pipeline.HandlePulseAsync(Pulse(3)));
        // None of the first three pulses reached the cloud.
        Assert.Empty(booth.Submitted);

        booth.Gate = Open;
        pipeline.EnsureIntent(500, TimeSpan.FromMinutes(2));
        // A transport failure during submit gives RetryLater and stores no release; the entry
        // stays in the outbox.
        booth.Cloud = _ => throw new HttpRequestException("offline");
        Assert.Equal(HidPulseOutcome.RetryLater, await pipeline.HandlePulseAsync(Pulse(4)));
        Assert.Null(booth.Releases.OpenRelease("t1", "d1"));

        booth.Cloud = e => new(false, true, "credit-" + e.Sequence, null);
        // A fresh pipeline over the same files replays exactly one pending submit. That is pulse
        // 4, and it now yields credit-4.
        Assert.Equal(1, await booth.Pipeline().ReplayPendingAsync());
        Assert.Equal("credit-4", booth.Releases.OpenRelease("t1", "d1")!.CreditId);
        // After the replay, two entries in the outbox file, read here through a new outbox, are
        // still unresolved.
        Assert.Equal(2, new NayaxPulseOutbox(dir.File("pulses.json")).Unresolved().Count);
    }
}
