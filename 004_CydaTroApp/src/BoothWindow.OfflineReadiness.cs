/*
 * Handles the booth's guest screen in local (offline) mode and keeps the offline set ready for
 * when internet drops. Messages from the local guest page (ready, failure, missing server
 * function) are checked against the active snapshot and then drive `_guestView` and the visible
 * layers through `ApplyGuestView`. A reconnect loop probes the cloud on the thread pool but makes
 * every switch decision on the Dispatcher; when the booth is idle again it stops the local guest,
 * navigates online and starts a preparation. A separate periodic loop runs
 * `RunOfflinePrepareAsync`, which records its result, so readiness and errors can be shown as text
 * on the service page.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using CydaTro.Core.Offline;

namespace CydaTro.App;

public partial class BoothWindow
{
    private object OnLocalGuestReady(JsonElement p)
    {
        // The snapshot field is read once into a local so that the content check, the log line and
        // the return all use the same snapshot, even if the field is cleared meanwhile.
        var snap = _localGuestSnapshot;
        // A payload that is not an object or has no contentId gives null, which fails the ordinal
        // comparison below and is treated as a mismatch.
        var contentId = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("contentId", out var c)
            ? c.GetString()
            : null;
        // A ready message counts only while local mode is active and only for the exact content id
        // being served; otherwise it is recorded as a failure code and no state changes.
        if (!_localGuestActive || snap == null || !string.Equals(contentId, snap.ContentId, StringComparison.Ordinal))
        {
            OnLocalGuestFailureCode("ready_snapshot_mismatch");
            return new { ok = false, error = "snapshot_mismatch" };
        }

        // `_guestView` decides whether it is waiting for a ready signal; if not, the message is
        // only logged and the phase is left as it is.
        if (!_guestView.OnLocalGuestReady())
        {
            AppendRuntimeLog($"Lokale ready genegeerd in fase {_guestView.Phase}.");
            return new { ok = false, error = "not_waiting" };
        }
        // A confirmed local ready clears both the local attempt count and the online fallback
        // count; the reconnect loop bases its first check interval on `_onlineFallbacks`.
        _localGuestAttempts = 0;
        _onlineFallbacks = 0;
        LastLocalGuestReadyUtc = DateTimeOffset.UtcNow;
        ApplyGuestView();
        AppendRuntimeLog(
            $"Lokale booth klaar: set {snap.Manifest.Version} ({snap.ContentId[..12]}) via {snap.Source}.");
        return new { ok = true };
    }

    private object OnLocalGuestFailure(JsonElement p)
    {
        var code = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("code", out var c)
            ? c.GetString() : null;
        // The raw code from the page goes through `SafeCode` before it is stored and logged.
        OnLocalGuestFailureCode(LocalGuestReadyPolicy.SafeCode(code));
        return new { ok = true };
    }

    private void OnLocalGuestFailureCode(string code)
    {
        // Stored for the service page diagnostics and the log whatever the current phase is.
        LastLocalGuestFailure = code;
        AppendRuntimeLog("Lokale booth fout: " + code);
        // Only the Recovery phase switches to the error notice; other phases keep their current
        // screen.
        if (_guestView.Phase == GuestViewPhase.Recovery)
            SetGuestNotice(GuestNotice.Error);
    }

    private object OnLocalTransportMissing(JsonElement p)
    {
        var name = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("name", out var c)
            ? c.GetString() : null;
        // Keeps only the last missing function name, filtered through `SafeCode`, for the
        // diagnostics list.
        LastLocalTransportMissing = LocalGuestReadyPolicy.SafeCode(name);
        AppendRuntimeLog("Lokale modus: serverfunctie niet lokaal beschikbaar: " + LastLocalTransportMissing);
        return new { ok = true };
    }

    // Leesbare diagnostiek voor de servicepagina.
    internal System.Collections.Generic.IReadOnlyList<string> LocalGuestDiagnostics()
    {
        // Read into a local so the version, short content id and source all come from one
        // snapshot.
        var snap = _localGuestSnapshot;
        // The guest bundle manifest is read again from the installation folder on each call, so
        // the build id shown matches what is on disk now.
        var bundle = OfflineSetPreparer.ReadGuestBundle(GuestBundleDirectory);
        return
        [
            $"Startmodus: {CurrentStartMode}",
            "Offline set: " + (snap == null ? "-" : $"{snap.Manifest.Version} · {snap.ContentId[..12]} · {snap.Source}"),
            "Gastbundel build: " + (bundle?.BuildId ?? "ontbreekt"),
            "Laatste lokaal klaar: " + (LastLocalGuestReadyUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-"),
            "Laatste lokale fout: " + (LastLocalGuestFailure ?? "-"),
            "Ontbrekende lokale functie: " + (LastLocalTransportMissing ?? "-"),
            "WebView: " + LocalGuestReadyPolicy.SafeUrl(OnlineKioskWebView.CoreWebView2?.Source),
            $"Gastscherm: {_guestView.Phase} · zichtbaar {(_guestView.WebViewVisible ? "ja" : "nee")} · scherm {_guestView.LastScreen ?? "-"}",
            "Laatste online klaar: " + (LastOnlineGuestReadyUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-") + " · build " + (LastOnlineGuestBuild ?? "-"),
            "Laatste online transport: " + (_guestView.LastTransport ?? "-"),
            .. _onlineStartup.Lines(),
        ];
    }

    /// <summary>
    /// Safe to call more than once: after the first call `_localGuestActive` is false and later
    /// calls return at once.
    /// </summary>
    private void StopLocalGuest(CoreWebView2 web)
    {
        if (!_localGuestActive) return;
        _localGuestActive = false;
        // An error while removing the host mapping is ignored so that the lease and the snapshot
        // below are still released.
        try { web.ClearVirtualHostNameToFolderMapping("guest.cydatro-local.example"); } catch { }
        _localGuestLease?.Dispose();
        _localGuestLease = null;
        _localGuestSnapshot = null;
    }

    /// <summary>
    /// Resolved once from the installation language and then cached in `_guestLanguage`.
    /// </summary>
    private string GuestLanguage => _guestLanguage ??= InstallLanguage.Resolve();

    private bool _onlineKioskReady => _guestView.KioskReady;

    private void ApplyGuestView()
    {
        // The web view is shown only when the guest view allows it and the service page has not
        // hidden it. The error panel depends only on the guest view, so while the service page
        // hides the web view, both are out of sight.
        var showWeb = _guestView.WebViewVisible && !_webViewHiddenForService;
        OnlineKioskWebView.Visibility = showWeb ? Visibility.Visible : Visibility.Hidden;
        OnlineKioskError.Visibility = _guestView.WebViewVisible ? Visibility.Collapsed : Visibility.Visible;
        // Renderer health is reported only while the kiosk layer itself is visible.
        if (OnlineKioskLayer.Visibility == Visibility.Visible)
            NativeHealthSnapshot.ReportRenderer(_guestView.KioskReady);
    }

    private void SetGuestNotice(GuestNotice notice)
    {
        // Sets the notice text in the cached guest language, then reapplies visibility so the
        // error panel shows when the web view is hidden.
        OnlineKioskErrorText.Text = GuestNoticeText.For(notice, GuestLanguage);
        ApplyGuestView();
    }

    private void EnsureReconnectLoop(CoreWebView2 web)
    {
        // Only one reconnect loop runs at a time; the field is cleared again when the loop ends.
        if (_reconnectLoop != null) return;
        // Linked to the remote command lifetime, so shutting that down also cancels this loop.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
        _reconnectLoop = cts;
        _ = Task.Run(async () =>
        {
            // Een eenmalige fout of traag internet bij het opstarten mag nooit blijvend naar
            // de lokale modus leiden.
            var offlineChecks = Math.Min(_onlineFallbacks, 3);
            var wait = ConnectivityWatchdog.NextCheck(offlineChecks);
            while (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(wait, cts.Token); }
                catch (OperationCanceledException) { break; }
                // The reachability probe runs on the thread pool; only the decision below runs on
                // the UI thread.
                var reachable = await CloudReachableAsync(cts.Token);
                LastConnectivityCheckUtc = DateTimeOffset.UtcNow;
                LastConnectivityReachable = reachable;
                var verdict = await Dispatcher.InvokeAsync(() =>
                {
                    // Ook de lokale gast controleert internet opnieuw; anders is een
                    // eenmalige startfout permanent erger dan het herstelde internet.
                    if (!_localGuestActive && _onlineKioskReady) return ConnectivityVerdict.Reload;
                    // A running activity or guest session counts as busy, so the watchdog does not
                    // switch screens during use.
                    var busy = ActivitySnapshot().Busy || CurrentConfigGate().GuestSessionActive;
                    var decided = ConnectivityWatchdog.Decide(reachable, busy, ServiceMenuOpenAnywhere);
                    if (decided != ConnectivityVerdict.Reload) return decided;
                    // Order matters: the local guest is stopped, and its mapping and lease
                    // released, before the start mode changes and the online page is loaded.
                    StopLocalGuest(web);
                    CurrentStartMode = OfflineStartMode.PreferOnline;
                    NavigateOnline(web, navigate: true);
                    AppendRuntimeLog("Internetwatchdog: verbinding terug, veilig idle → online gastscherm onder ready-wacht.");
                    return decided;
                });
                // After a switch or when already online, a preparation is started without waiting
                // for it and the loop stops for good.
                if (verdict == ConnectivityVerdict.Reload) { RunOfflinePrepareAsync("reconnect"); break; }
                if (verdict == ConnectivityVerdict.Offline)
                {
                    // Each further offline result lengthens the next wait through `NextCheck`.
                    // When the verdict is busy, the short `BusyRecheck` interval is used instead
                    // and the count is kept.
                    offlineChecks++;
                    wait = ConnectivityWatchdog.NextCheck(offlineChecks);
                    AppendRuntimeLog($"Internetwatchdog: nog geen internet, booth werkt offline door; volgende controle over {wait.TotalSeconds:0}s.");
                }
                else
                {
                    wait = ConnectivityWatchdog.BusyRecheck;
                }
            }
            // Clearing the field lets a later `EnsureReconnectLoop` call start a new loop.
            _reconnectLoop = null;
        });
    }

    // Bootstrap voor de lokale modus.
    private static string LocalGuestBootScript =>
        "(()=>{if(location.protocol!=='https:'||location.host!==" + "'" +
        "guest.cydatro-local.example" + "'" +
        ")return;window.cydatro=window.cydatro||{};window.cydatro.localGuest=true;" +
        "if(location.pathname==='/index.html'||location.pathname==='/')history.replaceState(null,'','/booth');})();";

    private object OfflineBootstrapPayload()
    {
        var snap = _localGuestSnapshot;
        // The page gets identity and config data only while a local snapshot is being served; in
        // online mode it gets an error object.
        if (!_localGuestActive || snap == null) return new { ok = false, error = "not_local_mode" };
        var m = snap.Manifest;
        return new
        {
            ok = true,
            mode = "local",
            deviceId = m.DeviceId,
            tenantId = m.TenantId,
            eventId = m.EventId,
            configFingerprint = m.ConfigFingerprint,
            configVersion = m.Version,
            contentId = snap.ContentId,
            source = snap.Source
        };
    }

    // Diagnostiek voor de servicepagina.
    internal DateTimeOffset? LastConnectivityCheckUtc { get; private set; }
    internal bool LastConnectivityReachable { get; private set; }
    /// <summary>
    /// Both set together by `Record` after each full preparation run.
    /// </summary>
    internal SnapshotStageResult? LastOfflinePrepare { get; private set; }
    internal DateTimeOffset? LastOfflinePrepareUtc { get; private set; }

    // Origineel gastbundel uit de installatiemap.
    private static string GuestBundleDirectory =>
        Path.Combine(AppContext.BaseDirectory, "guest-local");

    // Periodieke herstelloop voor de offline set.
    private void EnsureOfflinePrepareLoop()
    {
        // Only one periodic loop is started; the task is kept in the field so later calls return
        // at once.
        if (_offlinePrepareLoop != null) return;
        var ct = _remoteCommandLifetime.Token;
        _offlinePrepareLoop = Task.Run(async () =>
        {
            var failures = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = await RunOfflinePrepareAsync("periodic");
                    // A null result, which is what an overlapping call gets, counts as success
                    // just like Downloaded or AlreadyCurrent, and resets the failure count. Every
                    // other outcome adds one.
                    failures = result is null or { Outcome: SnapshotStageOutcome.Downloaded or SnapshotStageOutcome.AlreadyCurrent }
                        ? 0 : failures + 1;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    failures++;
                    AppendRuntimeLog("Offline set voorbereiden: " + ex.GetType().Name);
                }
                // After a success the next run is in five minutes; after failures the wait comes
                // from `CloudRetryBackoff` for that count.
                var wait = failures == 0 ? TimeSpan.FromMinutes(5) : CloudRetryBackoff.Next(failures);
                try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
            }
        });
    }

    // Serialiseert alle voorbereidingen; een overlappende aanroep krijgt null (PrepareOfflineSetAsync).
    internal Task<SnapshotStageResult?> RunOfflinePrepareAsync(string trigger, bool manual = false)
        => Task.Run(() => PrepareOfflineSetAsync(trigger, manual));

    /// <summary>
    /// Compares the fingerprint of the stored ready marker with the current config, and also uses
    /// the freshly refreshed readiness, to decide whether a new preparation is needed.
    /// </summary>
    private async Task<bool> PeriodicPrepareNeededAsync(CancellationToken ct)
    {
        var ready = OfflineSetPreparer.ReadOfflineReady(OfflineStore);
        var current = await RefreshOfflineReadinessAsync(ct);
        return OfflinePrepareErrors.NeedsPrepare(false, ready?.ConfigFingerprint, _config.ConfigFingerprint, current);
    }

    internal async Task<bool> RefreshOfflineReadinessAsync(CancellationToken ct)
    {
        try
        {
            // A new database and enrollment store are created on each call; nothing from earlier
            // calls is reused.
            var db = new LocalDatabase();
            var enrollment = await new EnrollmentStateStore(db).LoadAsync(ct);
            var (snap, reason) = await OfflineStore.ResolveStartableAsync(ct);
            // Ready only if a startable snapshot exists and its tenant and device match the
            // enrollment exactly. A snapshot with no enrollment also counts as not current.
            var current = snap != null && enrollment != null
                && string.Equals(snap.Manifest.TenantId, enrollment.TenantId, StringComparison.Ordinal)
                && string.Equals(snap.Manifest.DeviceId, enrollment.DeviceId, StringComparison.Ordinal);
            // Reason choice: ready gives null; a snapshot that exists but fails the identity check
            // gives "identity_mismatch"; no snapshot gives the store's reason, or "no_snapshot" if
            // it has none.
            OfflinePrepareState.SetReadiness(current, snap?.Manifest.Version,
                current ? null : (snap != null ? "identity_mismatch" : reason ?? "no_snapshot"));
            return current;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is passed on to the caller; any other exception marks the set not ready
            // with a classified code and returns false.
            OfflinePrepareState.SetReadiness(false, null, OfflinePrepareErrors.Classify(ex));
            return false;
        }
    }

    // Volledige supportregel voor de servicepagina.
    internal string OfflineStatusText()
    {
        // Formats a nullable UTC time in local time, with "-" when there is no time.
        static string tz(DateTimeOffset? t) => t?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
        var s = OfflinePrepareState.Current;
        long? free = null;
        try
        {
            // If the data path has no root, "C:\" is used. Any error leaves `free` null, which is
            // shown as "-".
            free = new DriveInfo(Path.GetPathRoot(AppPaths.DataDirectory) ?? "C:\\").AvailableFreeSpace;
        }
        catch { }
        // The fourth line depends on state. While running it shows progress, for example 5242880
        // bytes as "5.0 MB". Otherwise it shows the last attempt with its result and error code.
        var lines = new System.Collections.Generic.List<string>
        {
            "Offline beschikbaar: " + (s.OfflineReady ? "Ja" : "Nee") + (s.OfflineReady ? "" : " (" + (s.ReadyReason ?? "nog niet gecontroleerd") + ")"),
            "Actieve offline versie: " + (s.ReadyVersion ?? "-"),
            "Laatste geslaagde voorbereiding: " + tz(s.LastSuccessUtc),
            s.Running
                ? $"Bezig ({s.Trigger}): fase {s.Stage} · {s.FilesDone}/{s.FilesTotal} bestanden · {s.BytesTotal / 1048576.0:0.0} MB"
                : $"Laatste poging: {tz(s.AttemptUtc)} ({s.Trigger}) · {s.LastResult ?? "-"}{(s.ErrorCode != null ? " · fout " + s.ErrorCode : "")}"
        };
        // Stage, HTTP status and file counts at the moment of failure are shown only once the run
        // has stopped with an error.
        if (!s.Running && s.ErrorCode != null)
            lines.Add($"Fase bij fout: {s.Stage} · http {s.HttpStatus?.ToString() ?? "-"} · {s.FilesDone}/{s.FilesTotal} bestanden");
        if (s.FailedAsset != null) lines.Add($"Bestand met probleem: {s.FailedAsset} ({s.FailedAssetKind ?? "?"})");
        // Free space is shown in GB. For example, 2147483648 bytes show as "2.0 GB".
        lines.Add($"Mislukte pogingen op rij: {s.Failures} · vrije schijfruimte: {(free == null ? "-" : $"{free.Value / 1073741824.0:0.0} GB")}");
        lines.Add($"Internetwatchdog: {(_localGuestActive ? "booth werkt offline" : "booth werkt online")} · laatste controle {tz(LastConnectivityCheckUtc)}{(LastConnectivityCheckUtc == null ? "" : (LastConnectivityReachable ? " (internet bereikbaar)" : " (geen internet)"))}");
        // The explanation prefers the last error code over the readiness reason; when both are
        // null it falls back to the "no_snapshot" text.
        if (!s.Running && !s.OfflineReady)
        {
            // Geen developerwoordenboek op de servicepagina: wat de fout betekent + wat de gebruiker kan doen.
            var code = s.ErrorCode ?? s.ReadyReason;
            lines.Add("");
            lines.Add("Wat betekent dit: " + ExplainOfflineCode(code, s.HttpStatus));
        }
        // Added whenever the set is not ready, also while a preparation is running.
        if (!s.OfflineReady)
            lines.Add("Zonder internet kan deze booth nu niet starten. Online werken gaat gewoon door; tik op 'Nu voorbereiden'.");
        return string.Join(Environment.NewLine, lines);
    }

    // Gedeelde gebruikersuitleg voor de servicepagina.
    internal static string ExplainOfflineCode(string? code, int? http)
        => code switch
        {
            null or "no_snapshot" => "Er is nog nooit een offline set opgeslagen. Tik op 'Nu voorbereiden' terwijl internet werkt.",
            "guest_bundle_missing" => "Het offline gastscherm ontbreekt in deze installatie. Installeer de nieuwste CydaTro Windows-versie opnieuw.",
            "not_enrolled" => "Deze pc is nog niet aan een booth gekoppeld. Koppel eerst de booth via het servicemenu.",
            "applied_set_missing" => "De booth heeft nog geen ontwerp/instellingen ontvangen. Wijs in beheer een startscherm en strip toe en wacht tot de booth ze bevestigt.",
            "network_unreachable" or "timeout" => "De server was niet bereikbaar. Controleer internet en probeer opnieuw.",
            "disk_full" => "De schijf is vol. Maak ruimte vrij en probeer opnieuw.",
            "storage_access_denied" or "storage_io" => "Windows weigert het opslaan in de TORRINIA-datamap. Herstart de pc; blijft dit, installeer opnieuw.",
            "asset_unavailable" or "asset_url_invalid" or "local_asset_missing" => "Een afbeelding of video uit het ontwerp kon niet worden opgehaald. Upload dat bestand opnieuw in beheer.",
            "identity_mismatch" => "De opgeslagen set hoort bij een andere booth. Tik op 'Nu voorbereiden' om een eigen set op te halen.",
            "invalid_response" or "invalid_set" => http is 401 or 403 ? "De server weigerde deze booth (sleutel niet geaccepteerd). Koppel de booth opnieuw." : "De server gaf een onverwacht antwoord" + (http != null ? $" (http {http})" : "") + ". Probeer later opnieuw.",
            "verify_failed" => "De set is gedownload maar de controle faalde. Probeer opnieuw.",
            "prepare_canceled" => "De voorbereiding werd afgebroken (app herstart). Probeer opnieuw.",
            "bundle_path_in_event" or "unsafe_path" or "event_path_outside_event" => "De set bevat een ongeldig bestandspad en is uit veiligheid geweigerd. Neem contact op met TORRINIA support.",
            _ => "Onbekende fout (" + code + "). Stuur een foto van dit scherm naar TORRINIA support."
        };

    private void RefreshServiceOfflineText()
    {
        // The service page controls may not exist yet; in that case there is nothing to refresh.
        if (ServiceOfflineText == null) return;
        ServiceOfflineText.Text = OfflineStatusText();
        // The button is disabled while a run is going on. Its text offers a retry only after an
        // attempt that left an error code.
        ServiceOfflinePrepareButton.IsEnabled = !OfflinePrepareState.Current.Running;
        ServiceOfflinePrepareButton.Content = OfflinePrepareState.Current.Running ? "Bezig met voorbereiden…"
            : OfflinePrepareState.Current.ErrorCode == null ? "Nu voorbereiden" : "Opnieuw proberen";
    }

    private void ServiceOfflinePrepare_Click(object sender, RoutedEventArgs e)
    {
        // The preparation starts first, so the immediate refresh can already show the running
        // state if it has begun.
        var task = RunOfflinePrepareAsync("service_menu", manual: true);
        RefreshServiceOfflineText();
        // Toon de voortgang zolang de handmatige poging bezig is.
        Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(300);
            while (!task.IsCompleted)
            {
                RefreshServiceOfflineText();
                await Task.Delay(500);
            }
            RefreshServiceOfflineText();
        });
    }

    internal async Task<SnapshotStageResult> PrepareOfflineSetOnceAsync(CancellationToken ct)
    {
        var db = new LocalDatabase();
        await db.InitializeAsync(ct);
        var enrollment = await new EnrollmentStateStore(db).LoadAsync(ct);
        var deviceId = enrollment?.DeviceId;
        var tenantId = enrollment?.TenantId;
        // Without both ids from the enrollment, the run fails as "not_enrolled" and that result is
        // still recorded.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(tenantId))
            return Record(new SnapshotStageResult(SnapshotStageOutcome.Failed, "not_enrolled"));

        var identity = new DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath, null);
        var credentials = new DeviceCredentialService(db, identity);
        var preparer = new OfflineSetPreparer(
            new HttpClient { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromMinutes(5) },
            async c => (await credentials.GetOrCreateAsync(c)).DeviceKey,
            new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null), GuestBundleDirectory, OfflineStore);
        // The key for each request comes from the credential service and is created on first use;
        // requests are signed with the device private key.
        var result = await preparer.PrepareAsync(tenantId, deviceId, ct);
        // De server is gezaghebbend voor de koppeling; lokale identiteitsdrift wordt hersteld.
        if (result.Reason == "identity_mismatch" && preparer.LastServerIdentity is { } srv
            && srv.Item1.Length > 0 && srv.Item2.Length > 0
            && string.Equals(enrollment!.Status, "enrolled", StringComparison.OrdinalIgnoreCase))
        {
            AppendRuntimeLog("Offline set: lokale koppeling verouderd; bijgewerkt naar de door de server bevestigde booth.");
            // The corrected ids are saved before the retry, so later runs and readiness checks use
            // the server-confirmed booth.
            await new EnrollmentStateStore(db).SaveAsync(enrollment with
            {
                TenantId = srv.Item1,
                DeviceId = srv.Item2,
                UpdatedUtc = DateTimeOffset.UtcNow
            }, ct);
            tenantId = srv.Item1;
            deviceId = srv.Item2;
            // The second result replaces the first, with no further retry even if it mismatches
            // again.
            result = await preparer.PrepareAsync(tenantId, deviceId, ct);
        }
        // The start video index is refreshed only after a successful or already-current set.
        if (result.Outcome is SnapshotStageOutcome.Downloaded or SnapshotStageOutcome.AlreadyCurrent)
            await RefreshStartVideoIndexAsync(tenantId, deviceId, ct);
        return Record(result);
    }

    private SnapshotStageResult Record(SnapshotStageResult r)
    {
        // Stores the last result and time for the service page diagnostics, and passes the result
        // through unchanged.
        LastOfflinePrepare = r;
        LastOfflinePrepareUtc = DateTimeOffset.UtcNow;
        return r;
    }

    // De gast-URL volgt uit de installatierol.
    private static Uri OnlineBoothUri => InstallationRole.OnlineUri(InstallationRole.Resolve());

    internal DateTimeOffset? LastOnlineGuestReadyUtc { get; private set; }
    internal string? LastOnlineGuestBuild { get; private set; }
    // true = online editie houdt de browser-webcam; false = lokale plug-in houdt de eigen camera.
    private bool OnlineEditionOwnsWebcam { get; set; } = true;
    /// <summary>
    /// With a DSLR connected, the browser camera is never counted as ready, even with a fresh
    /// camera proof.
    /// </summary>
    private bool _browserCameraReady => NativeHealthSnapshot.HasFreshCameraProof(DateTimeOffset.UtcNow) && !DslrConnected;
    /// <summary>
    /// Created on first use from the print request file in the data directory.
    /// </summary>
    private PrintRequestLedger PrintLedger => _printLedger ??= new PrintRequestLedger(
        System.IO.Path.Combine(AppPaths.DataDirectory, "print-requests.json"));

    // Browser-webcam-heartbeat of DSLR bepalen samen de cameragereedheid.
    private void UpdateOnlineCameraReadiness()
    {
        // When the local plug-in owns the camera, this method changes nothing.
        if (!OnlineEditionOwnsWebcam) return;
        var now = DateTimeOffset.UtcNow;
        // A connected DSLR is reported ready without a frame. Otherwise browser heartbeat data is
        // passed on, but only after the browser has reported at least once.
        if (DslrConnected)
        {
            NativeHealthSnapshot.ReportCameraWithoutFrame(
                "ready", null, "native");
        }
        else if (_browserCameraReportedAtUtc != null)
        {
            NativeHealthSnapshot.ReportCameraFrame(
                _browserCameraStreaming, _browserFrameAge, null, "webcam", now);
        }
        // Ready if the health snapshot holds a fresh proof or a DSLR is connected.
        _cameraReady = NativeHealthSnapshot.HasFreshCameraProof(now) || DslrConnected;
    }

    private async Task RedetectDslrIfStaleAsync()
    {
        // Skips when a detection is already running or the last detection is more recent than
        // `DslrRedetectAfter`.
        if (_dslrDetecting) return;
        if (_dslrDetectedAtUtc is DateTimeOffset seen
            && DateTimeOffset.Now - seen < DslrRedetectAfter) return;
        _dslrDetecting = true;
        // Detection errors are ignored. The `finally` block always clears the flag and recomputes
        // camera readiness with whatever DSLR state detection left.
        try { await DetectDslrAsync(_remoteCommandLifetime.Token); }
        catch { }
        finally { _dslrDetecting = false; UpdateOnlineCameraReadiness(); }
    }
}
