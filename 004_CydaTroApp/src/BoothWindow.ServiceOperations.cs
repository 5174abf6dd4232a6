/*
 * Runs the booth's service-menu operations: it probes for and completes a server-side unpair,
 * gates and fences service actions, runs printer actions, shows active-design diagnostics and
 * manages the local cut-mode override. Service handlers first pass ServiceActionBlock
 * synchronously and capture a ServiceOperationFence from the current grant, config and lifecycle.
 * After any awaited work, they re-check that fence before touching UI or state, so results from a
 * closed or reopened panel are dropped. An unpair starts with a probe, sets a one-shot flag, then
 * waits in the background until the booth is idle before marking the device unpaired and
 * restarting. Shared fields such as _serverUnpairStarted, _printerServiceOpBusy,
 * _serviceDesignRefresh and _cutDriverPapers carry state between these steps.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Serial;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Printing;
using CydaTro.Hardware.Serial;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;
namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Binding records are kept in a hardware-bindings folder under the data directory, and
    /// HardwareOwner derives the owner from the config and the device kind, so each kind of device
    /// binds under its own owner.
    /// </summary>
    private static BoundSerialLink OpenBoundSerial(LocalDeviceConfig config, string kind, string port, int baud)
        => WindowsBoundSerial.Create(System.IO.Path.Combine(AppPaths.DataDirectory, "hardware-bindings"), HardwareOwner(config, kind), port, baud);

    /// <summary>
    /// The volatile read lets thread-pool code see the value written by Interlocked.Exchange in
    /// BeginServerUnpair. The flag stays 1 from the first BeginServerUnpair until a failed
    /// completion resets it to 0.
    /// </summary>
    internal bool ServerUnpairPending => System.Threading.Volatile.Read(ref _serverUnpairStarted) == 1;

    private async Task<object> HandleServerUnpairedFromWebAsync()
    {
        // Probe the server first: only the shared classifier's decisive reasons may begin an unpair.
        try
        {
            // A fresh database instance is initialized with the remote-command lifetime token, so
            // shutting down cancels the probe before it reaches the server.
            var database = new LocalDatabase();
            await database.InitializeAsync(_remoteCommandLifetime.Token);
            var identity = new DeviceIdentityService(database, AppPaths.DevicePrivateKeyPath);
            var credential = new DeviceCredentialService(database, identity);
            await new CydaTroServicePinApiClient(ServicePinHttp, credential, new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath)).FetchAsync(_remoteCommandLifetime.Token);
            // A successful service-PIN fetch means the server still accepts this device's signed
            // requests, so nothing is started and the caller gets still_paired.
            return new { ok = false, reason = "still_paired" };
        }
        catch (DeviceApiException ex)
        {
            // The classification only chooses the refusal reason. A Security refusal reports
            // security_refusal, and any other non-decisive failure reports not_unpaired.
            var decisive = ServerUnpairPolicy.Classify(ex.StatusCode, ex.ResponseBody);
            if (!ServerUnpairPolicy.ShouldBeginServerUnpair(ex.StatusCode, ex.ResponseBody))
                return new { ok = false, reason = decisive == DeviceRefusalKind.Security ? "security_refusal" : "not_unpaired" };
            // This is the only place in the probe that starts an unpair. Repeated probes are
            // harmless because BeginServerUnpair ignores calls after the first.
            BeginServerUnpair("web_probe");
            return new { ok = true, reason = "unpair_pending" };
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and other failures are logged by type name only and are
            // never treated as an unpair.
            AppendRuntimeLog("Ontkoppelcontrole mislukt: " + ex.GetType().Name);
            return new { ok = false, reason = "probe_failed" };
        }
    }

    internal void BeginServerUnpair(string source)
    {
        // Interlocked.Exchange lets only the first caller continue. Every later call sees 1 and
        // returns without scheduling a second completion loop.
        if (Interlocked.Exchange(ref _serverUnpairStarted, 1) == 1) return;
        CydaTro.Infrastructure.Networking.EnrollmentStateStore.BeginUnpairEpoch();
        // Cancel an open service PIN prompt and stop the QR poll on the UI thread.
        _ = Dispatcher.InvokeAsync(() =>
        {
            // The prompt may not be open, hence the null-conditional call. Both steps run through
            // the dispatcher because they touch UI state while this method may run off the UI
            // thread.
            _servicePinPrompt?.Cancel();
            StopNativeQrPoll();
        });
        AppendRuntimeLog("Booth door beheer ontkoppeld (" + source + "); wacht op lopend werk.");
        // The completion is fire-and-forget on the thread pool, so this method returns at once.
        // The lifetime token stops the idle wait on shutdown.
        _ = Task.Run(() => CompleteServerUnpairWhenIdleAsync(_remoteCommandLifetime.Token));
    }

    private async Task CompleteServerUnpairWhenIdleAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ActivitySnapshot is read on the UI thread on each pass. The loop polls every two
                // seconds until MayLeaveBinding allows leaving the binding or the token is
                // cancelled.
                var activity = await Dispatcher.InvokeAsync(ActivitySnapshot);
                if (ServerUnpairPolicy.MayLeaveBinding(activity)) break;
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }

            // If the loop ended because of cancellation, this throws, so the unpaired mark is
            // never written. Cancellation is then swallowed and the flag stays 1.
            ct.ThrowIfCancellationRequested();
            var database = new LocalDatabase();
            await database.InitializeAsync(ct);
            // The unpaired state is written only after the idle check. The restart runs on the UI
            // thread afterwards.
            await new EnrollmentStateStore(database).MarkUnpairedAsync(ct);
            AppendRuntimeLog("Oude koppeling losgelaten; herstart naar koppelmodus.");
            await Dispatcher.InvokeAsync(RemoteCommandService.RestartApplication);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Ontkoppelen niet afgerond: " + ex.GetType().Name);
            // Resetting the flag only on real failures lets a later probe or BeginServerUnpair
            // start the unpair again.
            Interlocked.Exchange(ref _serverUnpairStarted, 0);
        }
    }

    // The operation's device epoch (grant + config + lifecycle) is captured here and
    // re-validated before later writes. Null means the action itself must not run at all.
    private ServiceOperationFence? CaptureServiceDeviceFence()
        => ServiceActionBlock(_serviceGrant) is null && _serviceGrant is { } grant ? new ServiceOperationFence(grant, _config, _serviceOpen.Current) : null;

    // A stale operation writes nothing: supplied fence, button/server/lifecycle, no desktop pause.
    private bool IsCurrentServiceDeviceOperation(ServiceOperationFence fence, bool allowDesktopPause = false)
        => !ServerUnpairPending && !_remoteCommandLifetime.IsCancellationRequested &&
           fence.Allows(_serviceGrant, _config, _serviceOpen.Current, ServicePanel.Visibility == Visibility.Visible, _desktopPaused && !allowDesktopPause);

    // The single gate for every Service action. Runs synchronously at the start of the handler
    // before any awaited service work, so a remote or re-entrant call writes nothing.
    private string? ServiceActionBlock(ServiceMenuGrant? grantAtStart)
    {
        // The config gate supplies guest-session, payment and native-work state. Busy is also true
        // when ActivitySnapshot reports busy, and maintenance counts when either maintenance is
        // active or the tool lock is held. Passing null as grantAtStart makes the grant-unchanged
        // input true, so only the other conditions can block.
        var gate = CurrentConfigGate();
        return ServiceActionPolicy.Block(new ServiceActionInput(
            IsServiceMenuRequestTrusted(),
            grantAtStart is null || _serviceGrant == grantAtStart,
            ServicePanel.Visibility == Visibility.Visible,
            gate.GuestSessionActive,
            gate.PaymentPending,
            gate.NativeWorkBusy || ActivitySnapshot().Busy,
            _activity.MaintenanceActive || _toolMaintenanceLock));
    }

    /// <summary>
    /// This maps ServiceActionPolicy reason codes to operator text. An unknown code is shown
    /// verbatim, so "xyz" becomes "Actie geweigerd (xyz).".
    /// </summary>
    private static string DescribeServiceBlock(string reason) => reason switch
    {
        "no_pin_grant" => "Alleen in het met PIN ontgrendelde servicemenu.",
        "panel_closed" or "grant_changed" => "Servicemenu is intussen gesloten of opnieuw geopend; actie afgebroken.",
        "guest_session" => "Booth is bezig met een gast; probeer later.",
        "payment" => "Er loopt een betaling; probeer later.",
        "native_work" => "Er loopt nog een opname/print/upload; probeer later.",
        "maintenance" => "Er loopt onderhoud; probeer later.",
        _ => "Actie geweigerd (" + reason + ").",
    };

    /// <summary>
    /// Enumeration runs on the thread pool. WaitAsync throws TimeoutException after 10 s, which
    /// RunPrinterServiceOpAsync reports as an unresponsive printer list. The timeout does not stop
    /// the enumeration itself.
    /// </summary>
    private Task<PrinterQueueFacts[]> LoadPrinterQueuesAsync()
        => Task.Run(() => new WindowsPrinterInventory().GetCurrent().PhysicalPrinters
            .Select(p => new PrinterQueueFacts(p.Name, p.DriverName, p.PaperSizes)).ToArray(), _remoteCommandLifetime.Token)
            .WaitAsync(TimeSpan.FromSeconds(10), _remoteCommandLifetime.Token);

    // One Service printer/driver operation at a time; the button disables while it runs.
    // Reports from an operation whose fence no longer matches are dropped.
    private async Task RunPrinterServiceOpAsync(object sender, Action<string> report, Func<ServiceMenuGrant, Task> op)
    {
        var fence = CaptureServiceDeviceFence();
        // A null fence ends the operation without any report, unlike the blocked path below, which
        // explains the refusal.
        if (fence is null) return;
        var grant = _serviceGrant;
        var block = ServiceActionBlock(null);
        if (block is not null || grant is null) { report(DescribeServiceBlock(block ?? "no_pin_grant")); return; }
        // The exchange admits one printer operation at a time. A second caller reports and returns
        // without touching its button or clearing the flag.
        if (Interlocked.Exchange(ref _printerServiceOpBusy, 1) == 1)
        {
            report("Er loopt al een printeractie; wacht tot die klaar is.");
            return;
        }
        var button = sender as UIElement;
        if (button is not null) button.IsEnabled = false;
        report("Bezig… printer en driver uitlezen.");
        var rawReport = report;
        // After this point every report, including the catch messages, reaches the UI only while
        // the fence still matches. A desktop pause does not suppress it.
        report = text =>
        {
            if (IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) rawReport(text);
        };
        try { await op(grant); }
        catch (System.TimeoutException) { report("Windows-printerlijst reageert niet binnen 10 s; niets gedaan."); }
        catch (OperationCanceledException) { report("Actie afgebroken."); }
        catch (Exception ex) { report("Printeractie mislukt (" + ex.GetType().Name + "); niets gewijzigd."); }
        finally
        {
            // The button is re-enabled only while the operation is still current, otherwise it
            // stays disabled. The busy flag is cleared in every case, so a later operation can
            // start.
            if (button is not null && IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) button.IsEnabled = true;
            Interlocked.Exchange(ref _printerServiceOpBusy, 0);
        }
    }

    private bool IsCurrentServiceOpening(ServiceMenuGrant grant)
        => ReferenceEquals(_serviceGrant, grant) && ServicePanel.Visibility == Visibility.Visible && !ServerUnpairPending && !_remoteCommandLifetime.IsCancellationRequested;

    private (EffectivePrinterSelection Selection, PrinterModelIdentity Identity) EffectivePrinterIdentity(PrinterQueueFacts[] queues)
    {
        // The selection is resolved from the queue names alone, then matched against the full
        // queue facts to identify the printer model.
        var selection = EffectivePrinterSelection(queues.Select(q => q.Name).ToArray());
        return (selection, PrinterModelCatalog.IdentifyEffective(selection.Name, queues));
    }

    // Effective cut config for the Service panel: the local override resolved against the
    // managed printer and profile settings.
    internal EffectiveCutConfig EffectiveCut()
    {
        // The unreadable-encryption flag is passed to the resolver alongside the loaded override,
        // so the resolver decides how an unreadable local override counts.
        var (local, encryptedUnreadable) = CutOverrideStore.Load();
        return CutOverridePolicy.Resolve(_config.Printer?.CutMode, _config.Printer?.CutPaperName, _config.Printer?.CutDriverConfirmed == true,
            _config.Config.Profile.CutMode, _config.DesiredVersion, local, encryptedUnreadable);
    }

    // The selected active-design facts for the Service panel.
    internal ActiveDesignInput ActiveDesign()
    {
        var package = _config.Experience;
        var template = package?.Template;
        // A theme name is given only when a theme pack exists. In portrait the screen background
        // prefers the portrait image and falls back to the general one. Without a template, width,
        // height and slot count are 0.
        return new ActiveDesignInput(
            _config.DesiredVersion, _config.ApplyStatus, _config.StoredUtc, _config.ConfigFingerprint, _config.GuestSha256,
            package?.Screen.ThemePack is null ? null : package.Screen.Name, package?.Screen.ThemePack, package?.Version, package?.Fingerprint,
            package?.Screen.Id, package?.Screen.Name,
            _config.Config.Orientation, _config.Config.Orientation == "portrait" ? package?.Screen.BackgroundImagePortrait ?? package?.Screen.BackgroundImage : package?.Screen.BackgroundImage,
            template?.Id, template?.Name, template?.Version, template?.Width ?? 0, template?.Height ?? 0, template?.Slots.Length ?? 0, template?.BackgroundImage);
    }

    private async void RefreshActiveDesignService()
    {
        // Each call takes a new generation number, which invalidates any refresh still awaiting
        // IO.
        var generation = ++_serviceDesignRefresh;
        var config = _config;
        var input = ActiveDesign();
        string[] paths;
        try
        {
            // Both sources are resolved in parallel. On an IO or access error the catch only logs,
            // and the input keeps its unresolved sources.
            paths = await Task.WhenAll(ResolveDesignSourceAsync(input.ScreenBackground), ResolveDesignSourceAsync(input.TemplateBackground));
            input = input with { ScreenBackground = paths[0], TemplateBackground = paths[1] };
        }
        catch (OperationCanceledException) { return; }
        catch (IOException ex) { AppendRuntimeLog("Ontwerpvoorbeeld: " + ex.GetType().Name); }
        catch (UnauthorizedAccessException ex) { AppendRuntimeLog("Ontwerpvoorbeeld: " + ex.GetType().Name); }
        // A later config change/apply wins; stale native IO cannot overwrite its newer facts.
        if (generation != _serviceDesignRefresh || !ReferenceEquals(config, _config)) return;
        ServiceActiveDesignText.Text = $"Startscherm: {input.ScreenName ?? "niet ingesteld"}{Environment.NewLine}Fotostrip: {input.TemplateName ?? "niet ingesteld"}";
        // Diagnostics and the missing-asset colour both test files through File.Exists at the
        // moment of rendering.
        ServiceDesignDiagnostics.Text = string.Join(Environment.NewLine, ActiveDesignSummary.Lines(input, File.Exists));
        ServiceActiveDesignText.Foreground = ActiveDesignSummary.AnyMissing(input, File.Exists) ? TorriniaBrushes.Danger : TorriniaBrushes.TextSecondary;
        SetThumb(ServiceScreenThumb, ServiceScreenThumbMissing, input.ScreenBackground);
        SetThumb(ServiceStripThumb, ServiceStripThumbMissing, input.TemplateBackground);
        RefreshServiceAi();
    }

    private static void SetThumb(Image img, TextBlock missing, string? source)
    {
        // The old image is cleared first, so a failed load never leaves the previous thumbnail
        // showing.
        img.Source = null;
        var state = ActiveDesignSummary.Classify(source, File.Exists);
        string? path = ActiveDesignSummary.ThumbnailPath(source, File.Exists);
        bool showMissing = state == AssetState.Missing;
        if (path is not null) try
        {
            // OnLoad reads the whole file during EndInit, so the file is not held open. Decoding
            // at 360 pixels wide bounds memory, and Freeze makes the bitmap immutable. Any
            // decoding exception shows the missing label instead.
            var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 360; bmp.UriSource = new Uri(path, UriKind.Absolute); bmp.EndInit(); bmp.Freeze();
            img.Source = bmp;
        }
        catch (Exception) { showMissing = true; }
        missing.Visibility = showMissing ? Visibility.Visible : Visibility.Collapsed;
    }

    // Refreshes the cut section of the Service panel from the effective config and the
    // printer driver's paper list.
    private async Task RefreshCutServiceAsync()
    {
        // A null fence leaves the whole cut section unchanged.
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // This call is not awaited, so the profile text refresh runs alongside the cut refresh.
        RefreshProfileTestTextAsync();
        var cut = EffectiveCut();
        ServiceCutModeCombo.SelectedIndex = CutChoice.FromConfig(cut.CutMode, cut.CutPaperName, cut.DriverConfirmed);
        ServiceCutConfirmCheck.IsChecked = cut.DriverConfirmed;
        var printerName = EffectivePrinterName();
        // The papers are cleared before enumeration, so a save validated during the refresh sees
        // null rather than an older printer's list.
        _cutDriverPapers = null;
        if (printerName is not null)
        {
            // A timeout leaves the enumeration thread running; its result is then discarded.
            try
            {
                // The task captures only the target name; its result is discarded whenever
                // the fence below or the name re-check fails.
                var info = await Task.Run(() => new WindowsPrinterInventory().GetCurrent().Printers
                    .FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase))).WaitAsync(TimeSpan.FromSeconds(10));
                // A stale result returns early and leaves _cutDriverPapers null and the paper
                // combo as it was.
                if (!IsCurrentServiceDeviceOperation(fence) || printerName != EffectivePrinterName()) return;
                _cutDriverPapers = info?.PaperSizes;
            }
            catch { _cutDriverPapers = null; }
        }
        // Index 0 is the driver-default placeholder. Save treats index 0 as no paper override
        // because it checks SelectedIndex > 0.
        var papers = new List<string> { "(driverstandaard)" };
        if (_cutDriverPapers is not null) papers.AddRange(_cutDriverPapers);
        ServiceCutPaperCombo.ItemsSource = papers;
        // A stored paper is reselected only if the driver currently lists it. Otherwise the
        // placeholder is selected.
        ServiceCutPaperCombo.SelectedItem = cut.CutPaperName is { } p && papers.Contains(p) ? p : papers[0];
        ApplyCutChoiceVisibility();
        // The strips-per-sheet line comes from the effective cut mode and whether the printer
        // config duplicates the strip.
        var strips = PrintPlan.OutputsPerSheet(cut.CutMode, _config.Printer?.DuplicateStrip == true);
        ServiceCutStatusText.Text = string.Join(Environment.NewLine,
            "Printer: " + (printerName ?? "niet ingesteld"),
            "Snijden: " + CutOverridePolicy.Describe(cut),
            $"Strips per vel: {strips}",
            "Driverpapier: " + (_cutDriverPapers is null ? "niet uitgelezen" : _cutDriverPapers.Count == 0 ? "geen" : string.Join(", ", _cutDriverPapers)),
            "Laatste controle vóór printen: " + (WindowsPhotoPrinter.LastPreflight ?? "nog geen printopdracht"));
    }

    private void ServiceCutMode_Changed(object sender, SelectionChangedEventArgs e) => ApplyCutChoiceVisibility();

    private void ApplyCutChoiceVisibility()
    {
        // XAML InitializeComponent can raise SelectionChanged before the named panel elements
        // exist.
        if (ServiceCutPaperCombo is null || ServiceCutHelpText is null) return;
        int selected = ServiceCutModeCombo.SelectedIndex;
        // Only mode index 1 shows the paper combo. Every other index collapses it.
        ServiceCutPaperCombo.Visibility = selected == 1 ? Visibility.Visible : Visibility.Collapsed;
        ServiceCutHelpText.Text = CutChoice.Help(selected);
    }

    private async void ServiceCutRefresh_Click(object sender, RoutedEventArgs e) => await RefreshCutServiceAsync();

    private async void ServiceCutSave_Click(object sender, RoutedEventArgs e)
    {
        // Save is gated by ServiceActionBlock only. It captures no fence, and every write below is
        // synchronous.
        var block = ServiceActionBlock(null);
        if (block is not null) { ServiceCutResultText.Text = DescribeServiceBlock(block); return; }
        var (mode, paperOverride, confirmed) = CutChoice.ToConfig(ServiceCutModeCombo.SelectedIndex);
        var paper = paperOverride && ServiceCutPaperCombo.SelectedIndex > 0 ? ServiceCutPaperCombo.SelectedItem as string : null;
        // The confirmation box is overwritten with the value that ToConfig derives from the
        // selected mode, so a manual tick does not survive saving.
        ServiceCutConfirmCheck.IsChecked = confirmed;
        // Validation checks the chosen paper against _cutDriverPapers, which is null when the
        // driver list could not be read.
        var error = CutOverridePolicy.Validate(mode, paper, _cutDriverPapers);
        if (error is not null) { ServiceCutResultText.Text = error; return; }
        try
        {
            // The override is stamped with the current DesiredVersion, the UTC time and the source
            // service_menu.
            CutOverrideStore.Save(new PendingCutOverride(mode, paper, ServiceCutConfirmCheck.IsChecked == true, _config.DesiredVersion,
                DateTimeOffset.UtcNow, "service_menu"));
            // Read back: a pair that the resolver discards is not reported as applied.
            var applied = EffectiveCut();
            AppendRuntimeLog($"Servicemenu: snijkeuze lokaal opgeslagen ({applied.CutMode}, papier {applied.CutPaperName ?? "driverstandaard"}, bevestigd {applied.DriverConfirmed}).");
            // Success is reported only when the resolver actually uses the local pending override
            // with the requested mode.
            ServiceCutResultText.Text = applied.Source == "local_pending" && applied.CutMode == mode
                ? "Opgeslagen en teruggelezen. Geldt lokaal tot Beheer een nieuwere instelling stuurt."
                : "Opgeslagen, maar teruglezen klopt niet; Beheer-instelling geldt.";
        }
        catch (Exception ex)
        {
            ServiceCutResultText.Text = "Niet opgeslagen (" + ex.GetType().Name + "); vorige instelling geldt.";
        }
        // The panel refreshes after both success and failure, so it shows what is really in
        // effect.
        await RefreshCutServiceAsync();
    }

    private async void ServiceCutClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing changes the same cut intent as saving, so it passes the same device fence.
        if (CaptureServiceDeviceFence() is null) return;
        try
        {
            // The clear runs synchronously, so the refresh below already reads the managed
            // configuration.
            CutOverrideStore.Clear();
            ServiceCutResultText.Text = "Lokale snijkeuze gewist; Beheer-instelling geldt.";
        }
        catch (Exception ex) { ServiceCutResultText.Text = "Wissen mislukt (" + ex.GetType().Name + ")."; }
        await RefreshCutServiceAsync();
    }

    private CydaTro.Infrastructure.Networking.CydaTroDesignApiClient CreateServiceDesignApi(HttpClient http)
    {
        // The design client shares NativeDatabase and signs requests with the device private key
        // through the credential service and request signer.
        var identity = new DeviceIdentityService(NativeDatabase, AppPaths.DevicePrivateKeyPath);
        return new CydaTro.Infrastructure.Networking.CydaTroDesignApiClient(http,
            new DeviceCredentialService(NativeDatabase, identity), new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath));
    }

    private async void ServiceDesignLoad_Click(object sender, RoutedEventArgs e)
    {
        // The library load is started with a null argument and awaited, so its exceptions surface
        // in this async void handler.
        await LoadServiceDesignLibraryAsync(null);
    }
}
