/*
 * Runs the CASH-Interface2 keystroke path in one test. It first checks which program is picked and
 * whether the receiver accepts a key. It then books a key through a journal on a LocalDatabase
 * file in a temporary folder. The same facts give a receipt with the same key each time, and the
 * booking coordinator hands that receipt on once. Re-enrolling the booth under another enrollment
 * and device (e2/d2 instead of the config's e1/d1) makes a later observation throw.
 */
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class Cash2KeystrokeTests
{
    [Fact]
    public async Task The_vendor_exe_is_picked_and_a_key_on_a_ready_booth_books_one_receipt_at_the_price_for_its_owner()
    {
        Assert.Equal("/ci2/ci2.exe", Ci2KeystrokeProgram.PickExecutable(["/ci2/keystroke_setup.exe", "/ci2/ci2.exe"]));
        Assert.False(Ci2KeystrokeProgram.ShouldLaunchPinned(true, false, "/ci2/ci2.exe", false, null, DateTimeOffset.UtcNow, 0));
        // A fully ready state has no reject reason and shows the Start title. Changing only
        // GuestSessionActive gives the session_busy reason and the Idle title.
        var ready = new Ci2KeystrokeReceiver.State(true, "session", false, false, false, false, true);
        Assert.Equal((null, Ci2KeystrokeReceiver.Start), (Ci2KeystrokeReceiver.RejectReason(ready), Ci2KeystrokeReceiver.Title(ready)));
        Assert.Equal(("session_busy", Ci2KeystrokeReceiver.Idle), (Ci2KeystrokeReceiver.RejectReason(ready with { GuestSessionActive = true }),
            Ci2KeystrokeReceiver.Title(ready with { GuestSessionActive = true })));

        using var dir = new TempDir();
        var db = new LocalDatabase(dir.File("booth.db"));
        var enrollment = new EnrollmentStateStore(db);
        // Enrollment e1 as device d1 for tenant t1 matches the owner named in the device config
        // below, so the owner check passes for now.
        await enrollment.SaveAsync(new LocalEnrollmentState("enrolled", "e1", null, null, "d1", "t1", DateTimeOffset.UtcNow));
        var journal = new Ci2KeystrokeJournal(db);
        var owner = new LocalDeviceConfig { OwnerTenantId = "t1", OwnerDeviceId = "d1", OwnerEnrollmentId = "e1", DesiredVersion = "1", Config = new(), ApplyStatus = "applied" };
        var facts = new Ci2KeystrokeFacts(owner, new Ci2Config { KeystrokeSource = "key", KeystrokeKey = "F9", PriceCents = 300 }, "key:F9:session");

        // One unit at 300 cents books a receipt for the 300-cent price. Observing the same facts a
        // second time returns a receipt with the same key, so a repeated report maps to one
        // receipt.
        var receipt = await journal.ObserveAsync(facts, 1, 300, 0, Ci2KeystrokeJournal.AssertCashOwner);
        Assert.Equal((1, 300L), (receipt.Units, receipt.Cents));
        Assert.Equal(receipt.Key, (await journal.ObserveAsync(facts, 1, 300, 0, Ci2KeystrokeJournal.AssertCashOwner)).Key);
        var sent = new List<string>();
        // The second callback would throw if it were called. The commit still returns true, and
        // the sending callback sees the receipt key exactly once.
        Assert.True(await new Ci2KeystrokeBookingCoordinator(journal, _ => Task.FromResult(true), () => throw new InvalidOperationException(),
            r => { sent.Add(r.Key); return true; }, Ci2KeystrokeJournal.AssertCashOwner).CommitAsync(receipt));
        Assert.Equal([receipt.Key], sent);

        // A stream with no pending receipt is saved under the old owner. After re-enrolling as
        // e2/d2, observing again throws cash2_owner_changed, and the stream's Pending stays null.
        await journal.SaveStreamAsync(new Ci2KeystrokeStream(facts, 0, null));
        await enrollment.SaveAsync(new LocalEnrollmentState("enrolled", "e2", null, null, "d2", "t1", DateTimeOffset.UtcNow));
        var moved = await Assert.ThrowsAsync<InvalidOperationException>(() => journal.ObserveAsync(facts, 1, 300, 0, Ci2KeystrokeJournal.AssertCashOwner));
        Assert.Equal("cash2_owner_changed", moved.Message);
        Assert.Null((await journal.StreamAsync(facts))!.Pending);
    }
}
