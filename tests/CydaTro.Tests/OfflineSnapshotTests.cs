/*
 * Tests for offline guest snapshots: a guest bundle and an event set are composed into a manifest,
 * staged and activated into a snapshot store, and later resolved for start-up. Set(version) builds
 * a matching bundle, event set, manifest and fetch delegate, so two versions can be activated one
 * after the other. The tests cover activation, a repeated activation, fallback to the previous
 * snapshot when files on disk no longer match, refusals during composing, a corrupt download and a
 * config fingerprint mismatch. Two small tests check the online page address and the start-up
 * presentation states.
 */
using System.Security.Cryptography;
using System.Text;
using CydaTro.Core.Offline;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class OfflineSnapshotTests
{
    /// <summary>
    /// Size and uppercase hex SHA-256 come from the bytes themselves, so an entry always matches
    /// the content it was built from.
    /// </summary>
    private static OfflineFile Entry(string path, byte[] bytes) => new() { Path = path, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };

    /// <summary>
    /// Fetch is the download the store calls per manifest file, and it must serve bytes that match
    /// the entry's hash.
    /// </summary>
    private sealed record Prepared(OfflineSetPreparer.GuestBundle Bundle, OfflineSetPreparer.EventSet Set, OfflineManifest Manifest,
        Func<OfflineFile, CancellationToken, Task<Stream>> Fetch);

    /// <summary>
    /// The guest bundle beside the app plus the event set the cloud sends (inline, as over plain http),
    /// composed into the manifest, and the bytes the preparer's download serves per path.
    /// </summary>
    private static Prepared Set(string version)
    {
        // Both files embed the version, so sets "1" and "2" differ in content and hash and can be
        // told apart after activation.
        var index = Encoding.UTF8.GetBytes("<html>" + version + "</html>");
        var config = Encoding.UTF8.GetBytes("{\"v\":\"" + version + "\"}");
        // The bundle's build id ends up in the composed version: set "2" with "build-7" gives
        // "2-gbuild7", as asserted below.
        var bundle = new OfflineSetPreparer.GuestBundle("build-7", "index.html", [Entry("index.html", index)]);
        // The event file is sent inline as base64, and its hash comes from Entry on an empty path,
        // since only the hash is reused.
        var set = new OfflineSetPreparer.EventSet(true, 1, version, "t1", "d1", "e1", "fp",
            [new("event/config.json", config.Length, Entry("", config).Sha256, null, Convert.ToBase64String(config))]);
        // Compose returns either a manifest or a reason; the valid set must give no reason.
        var (manifest, why) = OfflineSetPreparer.Compose(bundle, set, "t1", "d1");
        Assert.Null(why);
        // The fetch serves the index bytes for "index.html" and the config bytes for any other
        // path.
        return new(bundle, set, manifest!, (f, _) => Task.FromResult<Stream>(new MemoryStream(f.Path == "index.html" ? index : config)));
    }

    [Fact]
    public async Task A_prepared_set_is_activated_and_a_damaged_current_falls_back_to_the_previous()
    {
        using var dir = new TempDir();
        var store = new OfflineSnapshotStore(dir.File("offline"));
        var (v1, v2) = (Set("1"), Set("2"));

        // Activating v1 and then v2 leaves v2 current and v1 kept as previous, and staging v2
        // again reports AlreadyCurrent.
        Assert.Equal(SnapshotStageOutcome.Activated, (await store.StageAndActivateAsync(v1.Manifest, v1.Fetch)).Outcome);
        Assert.Equal(SnapshotStageOutcome.Activated, (await store.StageAndActivateAsync(v2.Manifest, v2.Fetch)).Outcome);
        Assert.Equal(SnapshotStageOutcome.AlreadyCurrent, (await store.StageAndActivateAsync(v2.Manifest, v2.Fetch)).Outcome);
        var (current, _) = await store.ResolveStartableAsync();
        Assert.Equal(("2-gbuild7", "current"), (current!.Manifest.Version, current.Source));
        Assert.Equal("{\"v\":\"2\"}", File.ReadAllText(Path.Combine(current.Directory, "event/config.json")));

        // Overwriting a file of the current snapshot breaks its hash, so resolving falls back to
        // v1 from "previous".
        File.WriteAllText(Path.Combine(current.Directory, "index.html"), "<html>tampered</html>");
        var (fallback, _) = await store.ResolveStartableAsync();
        Assert.Equal(("1-gbuild7", "previous"), (fallback!.Manifest.Version, fallback.Source));
        Assert.Equal("fallback_previous", await store.VerifyCurrentAsync());
    }

    [Fact]
    public async Task Foreign_or_misplaced_sets_bad_downloads_and_another_config_are_never_started()
    {
        using var dir = new TempDir();
        var store = new OfflineSnapshotStore(dir.File("offline"));
        var v1 = Set("1");

        // Composing for tenant t2 when the set names t1 is refused as identity_mismatch.
        Assert.Equal("identity_mismatch", OfflineSetPreparer.Compose(v1.Bundle, v1.Set, "t2", "d1").Why);
        // An event file must sit under "event/"; moving it to the bundle's "index.html" is
        // refused.
        Assert.Equal("event_path_outside_event", OfflineSetPreparer.Compose(v1.Bundle, v1.Set with { Files = [v1.Set.Files[0] with { Path = "index.html" }] }, "t1", "d1").Why);
        // A ".." segment that climbs out of the snapshot directory is refused as unsafe_path.
        Assert.Equal("unsafe_path", OfflineSetPreparer.Compose(v1.Bundle, v1.Set with { Files = [v1.Set.Files[0] with { Path = "event/../../boot.ini" }] }, "t1", "d1").Why);

        // The fetch returns zeros of the right length, so the size matches but the hash does not,
        // and staging ends Corrupt.
        var corrupt = await store.StageAndActivateAsync(v1.Manifest, (f, ct) => Task.FromResult<Stream>(new MemoryStream(new byte[f.Size])));
        // Only the first 14 characters, "hash_mismatch:", are compared, because the reason goes on
        // past that prefix.
        Assert.Equal((SnapshotStageOutcome.Corrupt, "hash_mismatch:"), (corrupt.Outcome, corrupt.Reason![..14]));
        // The failed staging activated nothing, so there is no snapshot to start.
        Assert.Equal((null, "no_snapshot"), await store.ResolveStartableAsync());

        await store.StageAndActivateAsync(v1.Manifest, v1.Fetch);
        // The set was composed with fingerprint "fp", so asking for "other" finds no startable
        // snapshot.
        Assert.Equal((null, "config_fingerprint_mismatch"), await store.ResolveStartableAsync(expectedFingerprint: "other"));
    }

    /// <summary>The online page the local bundle stands in for is on the host the booth's WebView allows.</summary>
    [Fact]
    public void The_online_guest_page_is_built_on_the_allowed_host() =>
        Assert.Equal("https://app.kiosk-vendor.example/share-station/", InstallationRole.OnlineUri("share_station").AbsoluteUri);

    /// <summary>The booth hides its startup overlay only on Ready; a loaded, startable welcome screen must give it.</summary>
    [Fact]
    public void A_startable_loaded_welcome_screen_hides_the_startup_overlay_and_a_loading_one_shows_preparing()
    {
        Assert.Equal(GuestStartupState.Ready, StartupPresentation.Guest(false, true, false, false));
        Assert.Equal(GuestStartupState.Ready, StartupPresentation.Screen(true, false, false));
        // This call differs from the one above only in its second flag, and that flag alone turns
        // Ready into Preparing.
        Assert.Equal(GuestStartupState.Preparing, StartupPresentation.Screen(true, true, false));
    }
}
