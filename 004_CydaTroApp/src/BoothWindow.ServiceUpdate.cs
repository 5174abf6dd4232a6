/*
 * Runs the booth's service-menu actions: an operator-driven software update that downloads,
 * verifies and launches an elevated installer, and the choice of which service sections are
 * visible. Also covers a recovery status summary, serving start videos to the embedded browser
 * from a local offline snapshot, routing a USB terminal keyboard's payment key, and testimonial
 * readiness checks. Several async paths use generation counters (_startVideoGen,
 * _reviewTimingGeneration, _testimonialReadinessGeneration) so that a result from an older run is
 * dropped once a newer run has started. While a start-video index is active, _startVideoLease
 * keeps that index's snapshot directory leased.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Networking;
using System.Net.Http;
using System.Text.Json;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.Lighting;
using CydaTro.Core.Runtime;
using CydaTro.Core.Bridge;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    /// <summary>
    /// Every await and every dialog can outlast the booth state, so ServiceActionBlock is checked
    /// again after each one and any block ends the attempt. Every exit path passes through finally,
    /// which deletes the download folder unless msiexec was launched and clears the busy flag.
    /// </summary>
    private async void ServiceUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The grant is read once so the same grant object is checked at every step, even if
        // _serviceGrant is replaced while the update runs.
        CydaTro.Core.Runtime.ServiceMenuGrant grant = _serviceGrant;
        void status(string text) => ServiceUpdateText.Text = text;

        string block = ServiceUpdateBlock(grant);
        if (block != null || grant == null)
        {
            // The two states where the booth is already paused or updating share one message. A
            // null grant with no block code is reported as "no_pin_grant".
            ServiceUpdateText.Text = block is "update_busy" or "desktop_paused"
                ? "Booth is al gepauzeerd of een updateactie loopt; keer eerst terug naar de booth."
                : DescribeServiceBlock(block ?? "no_pin_grant");
            return;
        }

        // These are set before the first await and undone only in finally, so the button is
        // enabled again after a return or an exception.
        _serviceUpdateBusy = true;
        _serviceUpdateCheckedManually = true;
        ServiceUpdateButton.IsEnabled = false;
        string preparedDirectory = null;
        bool installerStarted = false;

        try
        {
            status("Nieuwste Windows-versie controleren…");
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
            // One 20-minute budget, linked to the remote-command lifetime, covers the release
            // lookup, the download and the later hash check. Either source of cancellation
            // surfaces as OperationCanceledException in the catch below.
            timeout.CancelAfter(TimeSpan.FromMinutes(20));
            using HttpClient http = CreateServiceUpdateClient();
            OperatorUpdateRelease release = await ServiceUpdatePackage.ReadReleaseAsync(http, timeout.Token);

            // The installed service may have changed while the update request
            // was in flight. Re-check the current local facts.
            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                return;
            }

            string current = App.TryGetAppVersion();
            bool updateAvailable = ServiceUpdatePackage.IsNewer(release, current);
            ServiceUpdateButton.Content = updateAvailable ? "Update beschikbaar" : "Bijwerken";
            status(DescribeSoftwareUpdate(release.Version, current, updateAvailable));
            if (!updateAvailable)
            {
                return;
            }

            if (MessageBox.Show(
                    this,
                    "Versie " + release.Version + " downloaden en automatisch uitpakken? Daarna bevestigt u de installatie. De booth blijft tijdens het downloaden in het servicemenu.",
                    "CydaTro bijwerken",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                return;
            }

            // Each attempt gets its own folder under local app data. The "N" format gives 32 hex
            // digits with no hyphens, so earlier attempts never collide with this one.
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CydaTro",
                "Updates",
                Guid.NewGuid().ToString("N"));
            // This is recorded before PrepareAsync so that finally can also remove a partial
            // download if preparation throws.
            preparedDirectory = directory;
            string setup = await ServiceUpdatePackage.PrepareAsync(
                http,
                release,
                directory,
                percent => status($"Versie {release.Version} downloaden… {percent}%"),
                timeout.Token);

            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                Directory.Delete(directory, true);
                return;
            }

            status("Download gecontroleerd en uitgepakt; klaar om te installeren.");
            if (MessageBox.Show(
                    this,
                    "Versie " + release.Version + " is klaar. Installatie nu starten? De booth wordt gepauzeerd. Windows kan om toestemming vragen; uw koppeling en foto's blijven behouden.",
                    "Installatie bevestigen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Directory.Delete(directory, true);
                status("Installatie geannuleerd; niets gewijzigd.");
                return;
            }

            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                return;
            }

            // The installer is hashed again just before launch because the file sat on disk during
            // the confirmation dialog. A mismatch throws, so the catch reports failure and finally
            // deletes the folder.
            if (!await ServiceUpdatePackage.MatchesAsync(setup, release.InstallerSha256, release.InstallerBytes, timeout.Token))
            {
                throw new InvalidDataException("setup_changed");
            }

            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                return;
            }

            // If the desktop pause is not entered, nothing is launched and finally still removes
            // the download.
            if (!await EnterDesktopPauseAsync(status, false))
            {
                return;
            }

            // From here on the kiosk is paused, so a late block must restore it before returning.
            block = ServiceActionBlock(grant);
            if (block != null)
            {
                status(DescribeServiceBlock(block));
                RestoreKioskAfterDesktop();
                return;
            }

            // The msiexec parameters are read from local-machine registry values. The role must be
            // "booth", and the user and folder must be non-empty and free of quotes and control
            // characters because they are placed inside quoted arguments. The folder must also be
            // a fully qualified path.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\TORRINIA Tech\\CydaTro"))
            {
                string role = key?.GetValue("InstallationRole") as string;
                string kioskUser = key?.GetValue("KioskUser") as string;
                string installFolder = key?.GetValue("InstallFolder") as string;
                if (role != "booth" ||
                    string.IsNullOrWhiteSpace(kioskUser) ||
                    kioskUser.Any(c => c == '"' || char.IsControl(c)) ||
                    string.IsNullOrWhiteSpace(installFolder) ||
                    !Path.IsPathFullyQualified(installFolder) ||
                    installFolder.Any(c => c == '"' || char.IsControl(c)))
                {
                    throw new InvalidDataException("installed_identity_unknown");
                }

                using Process installer = Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"))
                {
                    // The "runas" verb asks Windows for elevation and only works with shell
                    // execute. If the operator declines, Process.Start throws and the general
                    // catch handles it.
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = directory,
                    Arguments = $"/i \"{setup}\" /passive /norestart TORRINIA_KIOSK_USER=\"{kioskUser}\" INSTALLFOLDER=\"{installFolder.TrimEnd(Path.DirectorySeparatorChar)}\" /l*v \"{Path.Combine(directory, "install.txt")}\""
                });
                // With shell execute, Process.Start can return null when no new process is
                // started, which is treated as a failed launch.
                if (installer == null)
                {
                    throw new InvalidOperationException("setup_not_started");
                }

                // From here on, finally leaves the folder in place because the running installer
                // reads the package there and writes its log there.
                installerStarted = true;
                status("Installatie van " + release.Version + " gestart. Volg de installatievensters; afronding is nog niet bevestigd.");
                AppendRuntimeLog("Servicemenu: gecontroleerde update " + release.Version + " door operator gestart onder desktop_pause.");
            }
        }
        catch (Exception ex)
        {
            // Cancellation, from the timeout or the window lifetime, gets a "retry" message. Every
            // other exception gets a generic "not started" message. Only the exception type is
            // logged.
            status(ex is OperationCanceledException
                ? "Bijwerken afgebroken of verbinding te traag; niets geïnstalleerd. Probeer opnieuw."
                : "Bijwerken kon niet veilig worden gestart. Geen update geïnstalleerd; controleer internet en beschikbare versie.");
            AppendRuntimeLog("Servicemenu: bijwerken mislukt (" + ex.GetType().Name + ").");
            // The kiosk is restored only if this attempt reached the desktop pause.
            if (_desktopPaused)
            {
                RestoreKioskAfterDesktop();
            }
        }
        finally
        {
            if (!installerStarted && preparedDirectory != null)
            {
                // Cleanup errors are swallowed so they do not replace the status message already
                // shown.
                try
                {
                    if (Directory.Exists(preparedDirectory))
                    {
                        Directory.Delete(preparedDirectory, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            _serviceUpdateBusy = false;
            ServiceUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Section visibility is derived from the payment provider and connection, whether cash
    /// interface 2 is enabled, and the lighting provider. The Bluetooth nav entry is always shown.
    /// The two on/off buttons for the SDK lighting provider are mutually exclusive: "on" appears
    /// while that provider is disabled and "off" while it is enabled.
    /// </summary>
    private void ApplyServiceSectionVisibility()
    {
        // If this section element is not available, nothing is changed.
        if (ServiceNayaxBridgeSection == null)
        {
            return;
        }

        LightingSettings lighting = LightingConfig.Parse(_config.Lighting);
        CydaTro.Core.Payments.Ci2Config cash2 = CydaTro.Core.Payments.Ci2ConfigParser.Parse(_config.CashInterface2);
        DeviceExperiencePayment payment = _config.Experience?.Payment;
        ServiceMenuVisibility.Sections sections = ServiceMenuVisibility.Resolve(
            payment?.Provider ?? "",
            payment?.Connection,
            cash2.Enabled,
            lighting.Enabled,
            lighting.Provider == LightProviderKind.BleGatt);

        Show(ServiceNayaxBridgeSection, sections.NayaxBridge);
        Show(ServiceLocalInputSection, sections.CashInterface2);
        Show(ServiceBluetoothSection, sections.BluetoothLamps);
        Show(ServiceNavBluetooth, true);
        Show(ServiceLedTestSection, sections.LedTest);
        Show(ServiceOpenRgbOnButton, lighting.Provider == LightProviderKind.OpenRgbSdk && !lighting.Enabled);
        Show(ServiceOpenRgbOffButton, lighting.Enabled && lighting.Provider == LightProviderKind.OpenRgbSdk);
    }

    /// <summary>
    /// SetCurrentValue changes the visibility without replacing any binding on the property. A null
    /// element is skipped.
    /// </summary>
    private static void Show(FrameworkElement el, bool visible) => el?.SetCurrentValue(
        UIElement.VisibilityProperty,
        visible ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>
    /// Does nothing without a native session. The session, config and unpair epoch captured here
    /// are handed to the fire-and-forget completion task, which checks them against the state at
    /// the moment the review started.
    /// </summary>
    private void StartNativeReviewTimer()
    {
        NativeSessionToken session = _nativeSession;
        if (session == null)
        {
            return;
        }

        LocalDeviceConfig config = _config;
        // Sample the enrollment epoch when the review starts.
        long epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        // Each review bumps the generation, so a timer from an older review gives up once a newer
        // review has started, even for the same session object.
        long generation = Interlocked.Increment(ref _reviewTimingGeneration);
        _ = CompleteReviewWhenDueAsync(generation, session, config, epoch);
    }

    /// <summary>
    /// Each source is read in its own try, so a broken watchdog file does not hide the renderer
    /// line. A missing or unreadable source is shown as unknown with only the exception type name.
    /// </summary>
    private string RecoveryStatusText()
    {
        var lines = new List<string> { "Herstelstatus:" };
        try
        {
            string json = File.Exists(AppPaths.WatchdogStatusPath) ? File.ReadAllText(AppPaths.WatchdogStatusPath) : null;
            WatchdogStatusFile watchdog = json == null ? null : JsonSerializer.Deserialize<WatchdogStatusFile>(json);
            // The watchdog timestamp is stored in UTC and shown in local time as HH:mm:ss,
            // followed by its step, health flag and reason.
            lines.Add(watchdog == null
                ? "Watchdog: ONBEKEND (geen oordeel gevonden)"
                : $"Watchdog: stap {watchdog.Step}, {(watchdog.Healthy ? "gezond" : "niet gezond")}, {watchdog.AtUtc.ToLocalTime():HH:mm:ss}. {watchdog.Reason}");
        }
        catch (Exception ex)
        {
            lines.Add("Watchdog: ONBEKEND (" + ex.GetType().Name + ")");
        }
        try
        {
            // The renderer state file's contents are shown verbatim.
            lines.Add(File.Exists(RendererStatePath) ? "Renderer: " + File.ReadAllText(RendererStatePath) : "Renderer: ONBEKEND (nog geen status)");
        }
        catch (Exception ex)
        {
            lines.Add("Renderer: ONBEKEND (" + ex.GetType().Name + ")");
        }
        BoothActivitySnapshot activity = _activity.Snapshot(DateTimeOffset.UtcNow);
        // The activity line shows the busy reason from a snapshot taken now, or the rest state
        // when idle.
        lines.Add("Activiteit: " + (activity.Busy ? activity.BusyReason : "rust"));
        lines.Add("Automatische pc-herstart: uitgeschakeld.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns true only if the given fingerprint is the current config's fingerprint and the
    /// loaded index matches the owner tenant, owner device and that fingerprint. Without an index
    /// the result is false.
    /// </summary>
    internal bool HasPreparedGuestIndex(string fingerprint)
    {
        LocalDeviceConfig config = _config;
        return config.ConfigFingerprint == fingerprint &&
            (_startVideoIndex?.Matches(config.OwnerTenantId, config.OwnerDeviceId, fingerprint) ?? false);
    }

    private void AttachLocalStartVideo(CoreWebView2 web)
    {
        // Only requests in the media context are intercepted, for the start-video filter and one
        // fixed theme-pack prefix. Any request left without a Response continues through
        // WebView2's normal network path.
        web.AddWebResourceRequestedFilter(StartVideoFilter, CoreWebView2WebResourceContext.Media);
        web.AddWebResourceRequestedFilter("https://app.kiosk-portal.example/theme-packs/ogen-v1/*", CoreWebView2WebResourceContext.Media);
        web.WebResourceRequested += (_, args) =>
        {
            // Exceptions in the handler are logged by type. The request then proceeds with no
            // local response set.
            try { ServeLocalStartVideo(web, args); }
            catch (Exception ex) { AppendRuntimeLog("Startvideo lokaal niet geleverd: " + ex.GetType().Name); }
        };
    }

    /// <summary>
    /// Order of decisions: an active guest keeps the normal path; with no matching index, only the
    /// booth's own managed addresses get a pending answer; an unresolved address is treated the
    /// same way; a resolved video is served locally unless the responder reports 503.
    /// </summary>
    private void ServeLocalStartVideo(CoreWebView2 web, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // While a guest is active, requests keep the stock path.
        if (_localGuestActive)
        {
            return;
        }
        LocalStartVideoIndex index = _startVideoIndex;
        // The index must match the current owner tenant, device and config fingerprint, so an
        // index built for an older config is never served.
        if (index == null || !index.Matches(_config.OwnerTenantId, _config.OwnerDeviceId, _config.ConfigFingerprint))
        {
            // No matching index yet: an own managed address gets a retryable
            // local answer instead of a remote fetch.
            if (LocalStartVideoIndex.IsOwnManagedPath(args.Request.Uri, AllowedOnlineHosts, _config.OwnerTenantId))
                RespondPending(web, args);
            return;
        }
        LocalStartVideoIndex.Entry video = index.TryResolve(args.Request.Uri, AllowedOnlineHosts);
        if (video == null)
        {
            // Here the own-path test uses the index's tenant id, which matched the config's tenant
            // in the check above.
            if (LocalStartVideoIndex.IsOwnManagedPath(args.Request.Uri, AllowedOnlineHosts, index.TenantId))
                RespondPending(web, args);
            return;
        }
        string range = null;
        // A Range header that cannot be read leaves range null, so Build receives no range.
        try { range = args.Request.Headers.GetHeader("Range"); } catch { }
        // The snapshot directory is leased before the response is built, and the lease is handed
        // to the responder together with the range.
        IDisposable lease = OfflineStore.Lease(index.Directory);
        LocalStartVideoResponse response = LocalStartVideoResponder.Build(video, range, lease);
        // A 503 from the responder is replaced by the shared pending answer.
        if (response.Status == 503)
        {
            RespondPending(web, args);
            return;
        }
        args.Response = web.Environment.CreateWebResourceResponse(
            response.Body, response.Status, response.Reason, response.Headers);
    }

    /// <summary>
    /// Gives the browser a status it can retry with no body, so it does not fall back to a remote
    /// fetch.
    /// </summary>
    private static void RespondPending(CoreWebView2 web, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // Constant retryable answer with no body.
        LocalStartVideoResponse response = LocalStartVideoResponder.Pending();
        args.Response = web.Environment.CreateWebResourceResponse(null, response.Status, response.Reason, response.Headers);
    }

    /// <summary>
    /// Each call takes a new generation before its first await. A result is applied only if no
    /// later call has started and no later generation has been applied. For example, if calls 3 and
    /// 4 overlap and 4 applies first, call 3 sees 3 ≠ 4 and releases its lease. Cancellation
    /// propagates; other failures are only logged.
    /// </summary>
    internal async Task RefreshStartVideoIndexAsync(string tenantId, string deviceId, CancellationToken ct)
    {
        long gen = Interlocked.Increment(ref _startVideoGen);
        try
        {
            // The fingerprint is read on the UI thread. An empty fingerprint stops the refresh.
            string fp = await Dispatcher.InvokeAsync(() => _config.ConfigFingerprint);
            if (string.IsNullOrWhiteSpace(fp)) return;
            LoadedSnapshot snapshot = await OfflineStore.LoadCurrentAsync(ct);
            if (snapshot?.Manifest.ConfigFingerprint != fp)
            {
                // If the current snapshot is for another config but a prepared index already
                // matches this fingerprint, that index is kept. Otherwise a startable snapshot for
                // this fingerprint is looked up.
                if (HasPreparedGuestIndex(fp)) return;
                (snapshot, _) = await OfflineStore.ResolveStartableAsync(ct, fp);
            }
            if (snapshot == null) return;
            LocalStartVideoIndex current = _startVideoIndex;
            // Nothing is rebuilt when the active index already matches and points at the same
            // snapshot directory.
            if (current?.Matches(tenantId, deviceId, fp) == true &&
                string.Equals(current.Directory, snapshot.Directory, StringComparison.Ordinal))
            {
                return;
            }
            // The lease is taken before building and released in finally when no index results,
            // whether BuildAsync returned null or threw.
            IDisposable lease = OfflineStore.Lease(snapshot.Directory);
            LocalStartVideoIndex next = null;
            try
            {
                next = await LocalStartVideoIndex.BuildAsync(snapshot.Manifest, snapshot.Directory, tenantId, deviceId, fp, ct);
            }
            finally { if (next == null) lease.Dispose(); }
            if (next == null)
                AppendRuntimeLog("Startvideo-index niet bijgewerkt: set past niet bij deze booth.");
            else
            {
                IDisposable old;
                lock (_startVideoLock)
                {
                    // A newer fetch already won while hashing ran off-thread.
                    if (gen != Interlocked.Read(ref _startVideoGen) || gen < _startVideoAppliedGen ||
                        !next.Matches(_config.OwnerTenantId, _config.OwnerDeviceId, _config.ConfigFingerprint))
                    {
                        lease.Dispose();
                        return;
                    }
                    _startVideoAppliedGen = gen;
                    old = _startVideoLease;
                    _startVideoLease = lease;
                    _startVideoIndex = next;
                }
                // The previous lease is released only after the new index is published, outside
                // the lock, so the old directory stays leased while the old index is still
                // current.
                old?.Dispose();
                AppendRuntimeLog($"Startvideo-index actief: {next.Count} video('s) lokaal.");
                // Activation is announced on the UI thread after the swap.
                await Dispatcher.InvokeAsync(OnPreparedAssetsActivated);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppendRuntimeLog("Startvideo-index niet bijgewerkt: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// When a smoke report is set and a smoke resolver is supplied, that resolver answers.
    /// Otherwise enrollment state is loaded fresh on each call, and null is returned when tenant or
    /// device is missing or the index does not match them together with the config fingerprint.
    /// </summary>
    private async Task<string> ResolvePreparedDesignAssetAsync(string source, CancellationToken ct)
    {
        if (NativeConnectedSmokeReport != null && DesignAssetResolverForSmoke is { } smokeResolver)
            return await smokeResolver(source, ct);
        LocalEnrollmentState state = await new EnrollmentStateStore(new LocalDatabase()).LoadAsync(ct);
        if (string.IsNullOrEmpty(state?.TenantId) || string.IsNullOrEmpty(state.DeviceId))
            return null;
        LocalStartVideoIndex index = _startVideoIndex;
        if (index == null || !index.Matches(state.TenantId, state.DeviceId, _config.ConfigFingerprint))
            return null;
        return await index.ResolveDesignArtAsync(source, ct);
    }

    /// <summary>
    /// With a terminal keyboard path configured, availability depends on that keyboard being
    /// connected. Without one, it depends on the keystroke program running, with the diagnostic
    /// flag set.
    /// </summary>
    private bool Ci2SessionInputAvailable(CydaTro.Core.Payments.Ci2Config cfg) =>
        cfg.TerminalKeyboardPath != null
            ? EvaluateLocalPaymentAvailability(
                PaymentConnection.KeyboardWedge,
                TerminalKeyboardConnected(),
                diagnosticKeystrokeProgramRunning: false).Active
            : EvaluateLocalPaymentAvailability(
                PaymentConnection.CashInterface2,
                Ci2KeystrokeProgramRunning(),
                diagnosticKeystrokeProgramRunning: true).Active;

    private void StartTerminalKeyboard(CydaTro.Core.Payments.Ci2Config cfg)
    {
        // Raw keyboard input is registered first. The journal refresh is then started without
        // being awaited.
        EnsureRawKeyboardInput();
        RefreshTerminalKeyboardJournalAsync(cfg);
    }

    private void StopTerminalKeyboard()
    {
        _terminalKeyPress.Reset();
    }

    private async Task RefreshTerminalKeyboardJournalAsync(CydaTro.Core.Payments.Ci2Config cfg)
    {
        try
        {
            bool proven = await Cash2HistoricalGuardAsync();
            // The result is stored only if the config has not been replaced during the check; the
            // test is reference equality. A failure is logged and leaves _ci2EvidenceReady as it
            // was.
            if (ReferenceEquals(cfg, _ci2KsConfig))
                _ci2EvidenceReady = proven;
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("USB-betaaltoets: betaaljournaal niet gereed (" + ex.GetType().Name + ").");
        }
    }

    // Only input from the configured terminal keyboard is consumed here; every
    // other keyboard stays on the normal path.
    private bool RouteTerminalKeyboard(string path, int virtualKey, bool released)
    {
        CydaTro.Core.Payments.Ci2Config cfg = _ci2KsConfig;
        var terminalPath = cfg?.TerminalKeyboardPath;
        // The device path is compared case-insensitively. Every event from the terminal keyboard
        // returns true, including ones Accept rejects, so none of them reach normal input.
        if (terminalPath == null || !string.Equals(path, terminalPath, StringComparison.OrdinalIgnoreCase))
            return false;
        string key = cfg.KeystrokeKey;
        if (key != null && _terminalKeyPress.Accept(
            terminalPath,
            key,
            path,
            KeyInterop.KeyFromVirtualKey(virtualKey).ToString(),
            released))
        {
            // The key is processed fire-and-forget so the input handler returns at once.
            _ = AcceptTerminalKeyAsync(cfg);
        }
        return true;
    }

    private async Task AcceptTerminalKeyAsync(CydaTro.Core.Payments.Ci2Config cfg)
    {
        try
        {
            // Any failed condition silently ignores the key: a replaced config, no operator
            // activation, a pending config fence, no native guest, unproven evidence, a payment
            // that is not paid or is in test mode, a paused desktop, an open PIN prompt or service
            // menu, or a disconnected keyboard.
            if (!ReferenceEquals(cfg, _ci2KsConfig) || !cfg.OperatorActivated || ConfigFence.Pending || !Cash2NativeGuest ||
                !_ci2EvidenceReady || _config.Experience?.Payment is not { Paid: true, TestMode: false } ||
                _desktopPaused || _servicePinPrompt != null || ServiceMenuOpenAnywhere || !TerminalKeyboardConnected())
            {
                return;
            }
            await Ci2KeyPressAsync(cfg);
            return;
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("USB-betaaltoets niet verwerkt (" + ex.GetType().Name + ").");
        }
    }

    private bool TerminalKeyboardConnected()
    {
        // Both a raw input source and a configured path are required. The path is looked up
        // case-insensitively in the current raw keyboard list.
        if (_rawSource == null || _ci2KsConfig?.TerminalKeyboardPath is not { } path)
            return false;
        return RawKeyboards().Keyboards.Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the four values with "|", for example "t1|d1|7|abc". A change in any of them
    /// invalidates cached readiness.
    /// </summary>
    private static string TestimonialReadinessKey(LocalDeviceConfig c) =>
        $"{c.OwnerTenantId}|{c.OwnerDeviceId}|{c.DesiredVersion}|{c.ConfigFingerprint}";

    private bool TestimonialReadyFor(LocalDeviceConfig c) =>
        _nativeSmokeTestimonial != null ||
        (_testimonialReady && _testimonialReadyKey == TestimonialReadinessKey(c));

    private string NativeGuestRefusal(LocalDeviceConfig c) =>
        NativeGuestPrerequisites.Refusal(c, MotionCamera, TestimonialReadyFor(c), true);

    private bool TestimonialAssigned =>
        (_config.Experience?.Session.CaptureModes ?? Array.Empty<string>()).Any(m =>
            string.Equals(m, TestimonialPolicyMode, StringComparison.OrdinalIgnoreCase));

    private int TestimonialSeconds =>
        CydaTro.Core.Sessions.TestimonialPolicy.Seconds(_config.Experience?.Session.TestimonialSeconds);

    /// <summary>
    /// Clears all readiness state when testimonials are not assigned. Otherwise the dependency
    /// probe runs on the thread pool. A result is stored only if no newer refresh started and the
    /// readiness key is unchanged; a stale run returns a fixed "outdated" text and leaves the state
    /// untouched. With a smoke testimonial, no probe runs and the refusal stays null, so the state
    /// becomes ready.
    /// </summary>
    private async Task<string> RefreshTestimonialReadinessAsync(CancellationToken ct)
    {
        if (!TestimonialAssigned)
        {
            _testimonialReady = false;
            _testimonialReadyKey = null;
            _testimonialRefusal = null;
            return null;
        }
        string key = TestimonialReadinessKey(_config);
        int generation = ++_testimonialReadinessGeneration;
        string refusal = null;
        if (_nativeSmokeTestimonial == null)
        {
            bool dslr = !MotionCamera;
            // The stream counts as ready only when the camera is ready and has produced a frame.
            bool stream = _cameraReady && _cameraService.HasFrame;
            string microphoneId = CurrentCameraSettings.MicrophoneId;
            (bool dependenciesReady, bool microphoneReady, long? storageBytes) probe = await Task.Run(
                () => CydaTro.Hardware.Media.TestimonialDependencyProbe.Ready(microphoneId),
                ct);
            refusal = CydaTro.Core.Sessions.TestimonialPolicy.Refusal(
                stream,
                dslr,
                probe.microphoneReady,
                probe.dependenciesReady,
                probe.storageBytes,
                TestimonialSeconds);
        }
        if (generation != _testimonialReadinessGeneration || key != TestimonialReadinessKey(_config))
            return "Controle verouderd";
        _testimonialReady = refusal == null;
        _testimonialReadyKey = refusal == null ? key : null;
        _testimonialRefusal = refusal;
        _testimonialCheckedAt = DateTimeOffset.UtcNow;
        return refusal;
    }

    /// <summary>
    /// Runs at most once per 30 seconds. The timestamp is set before queueing, so calls within that
    /// window do not queue a second check.
    /// </summary>
    private void QueueTestimonialReadiness()
    {
        if (!TestimonialAssigned || DateTimeOffset.UtcNow - _testimonialCheckedAt < TimeSpan.FromSeconds(30))
            return;
        _testimonialCheckedAt = DateTimeOffset.UtcNow;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await RefreshTestimonialReadinessAsync(_remoteCommandLifetime.Token);
                // The session UI is refreshed only in the welcome and choose phases. Any failure
                // marks testimonials not ready.
                if (_guestPhase is GuestPhase.Welcome or GuestPhase.Choose)
                    RefreshSessionUi();
            }
            catch (Exception) { _testimonialReady = false; }
        });
    }
}
