/*
 * Refreshes the OpenRGB lighting-tool status and prints the guest photo strip for the booth
 * window. RefreshOpenRgbToolAsync re-verifies the bundled package and VC runtime when they are
 * unset or older than ten minutes, collects host facts, asks OpenRgb.TickAsync for a plan, stores
 * the merged status in _openRgbRow and queues UI updates on the dispatcher. PrintGuestStripAsync
 * defers to the frozen native path when a native session or guest ownership exists; otherwise it
 * runs refusal checks, routes the product to a queue and submits the strip under an id built from
 * the session and payload hash. Guest-facing status text is set at each refusal and at the
 * outcome.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Runtime;
using CydaTro.Core.Lighting;
using CydaTro.Core.Printing;
using CydaTro.Core.Sessions;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async Task RefreshOpenRgbToolAsync(CancellationToken ct, bool userTriggered = false)
    {
        var now = DateTimeOffset.UtcNow;
        // The package and runtime checks are cached: a call five minutes after the last
        // verification reuses them, while a call eleven minutes after, or the first call while
        // _openRgbPackage is null, runs both checks again and resets the timestamp.
        if (now - _openRgbPackageAt > TimeSpan.FromMinutes(10) || _openRgbPackage is null)
        {
            _openRgbPackage = OpenRgbPackageVerifier.Verify(AppContext.BaseDirectory, new Core.Tools.Windows.WindowsPackageFileInspector());
            _vcRuntime = VcRuntimePolicy.Evaluate(Core.Tools.Windows.WindowsVcRuntimeDetector.Detect());
            _openRgbPackageAt = now;
        }
        var lighting = CurrentLighting;
        var programs = Core.Tools.Windows.WindowsInstalledPrograms.Read();
        var facts = new OpenRgbFacts
        {
            Enabled = OpenRgbAllowedByAdmin,
            BundledVerified = _openRgbPackage.Ok,
            VcRuntimePresent = _vcRuntime?.State == VcRuntimeState.Present,
            ExternalInstalled = programs?.Any(name => name.Item1.StartsWith("OpenRGB", StringComparison.OrdinalIgnoreCase)),
            ConflictingRgbTool = Core.Tools.Windows.WindowsRgbConflictDetector.Detect(),
            WledActive = lighting.Enabled && lighting.Provider is LightProviderKind.WledSerial or LightProviderKind.WledLan
        };
        // The lighting fingerprint lets the tick see configuration changes alongside the host
        // facts.
        var (plan, runtimeInfo) = await OpenRgb.TickAsync(facts, LightingConfig.Fingerprint(lighting), ct);
        var runtime = plan.Status with { Runtime = runtimeInfo };
        // The plan's error takes precedence over the runtime's, and a failed package verification
        // appends its detail in parentheses to the plan detail.
        runtime = runtime with { Prerequisite = _vcRuntime is { } v ? $"{v.State}: {v.Detail}" : null, LastError = plan.Status.LastError ?? runtimeInfo.LastError, Detail = plan.Status.Detail + (_openRgbPackage.Ok ? "" : $" ({_openRgbPackage.Detail})") };
        // Only state, runtime state, last error or controller count changes trigger a forced
        // tool-registry refresh; other differences just re-render the status row.
        var runtimeChanged = _openRgbRow is null || _openRgbRow.State != runtime.State || _openRgbRow.Runtime?.State != runtimeInfo.State || _openRgbRow.LastError != runtime.LastError || _openRgbRow.Runtime?.Controllers.Count != runtimeInfo.Controllers.Count;
        _openRgbRow = runtime;
        Dispatcher.BeginInvoke(RenderOpenRgbStatus);
        if (runtimeChanged) Dispatcher.BeginInvoke(() => RefreshToolRegistry(force: true));
    }

    private async Task<PrintSubmitReport> PrintGuestStripAsync()
    {
        if (_nativeSession is not null || NativeGuestOwned)
        {
            return await PrintFrozenNativeAsync();
        }

        // A frozen AI review must match the current config fingerprint and desired version;
        // otherwise printing is refused so the strip is not sent to a changed printer or product.
        var frozen = _nativeAiReview;
        if (frozen is not null
            && (frozen.Config.ConfigFingerprint != _config.ConfigFingerprint
                || frozen.Config.DesiredVersion != _config.DesiredVersion))
        {
            PhotoActionStatusText.Text = "Foto bewaard. De printinstellingen zijn gewijzigd; geen andere printer of printproduct gebruikt.";
            return NativePrintRefusal("frozen_print_config_requires_review");
        }
        if (string.IsNullOrWhiteSpace(_lastCapturePath) || !File.Exists(_lastCapturePath))
        {
            PhotoActionStatusText.Text = "Er is geen fotostrip om te printen.";
            return NativePrintRefusal("print_not_available");
        }
        var experience = _config.Experience?.Outputs;
        // A missing experience section imposes no restriction; only an explicit inactive print
        // output refuses.
        if (experience is not null && !experience.PrintActive)
            return NativePrintRefusal("print_not_available");
        if (!MotionOutputPolicy.PrintsGuestStrip(_activeMode))
        {
            PhotoActionStatusText.Text = "Bewegende opnames worden niet geprint, net als in de webversie.";
            return NativePrintRefusal("print_not_available");
        }
        var printerName = EffectivePrinterName();
        if (string.IsNullOrWhiteSpace(printerName))
        {
            PhotoActionStatusText.Text = "Geen fysieke printer geselecteerd.";
            return NativePrintRefusal("print_not_available");
        }

        var product = _nativeGuestPlan?.Selection.ProductId;
        bool? driverCutOverride = null;
        // Only these two products are routed to their own configured queue; any other product
        // keeps the effective printer and its per-printer cut setting.
        if (product is "two_strips_cut" or "single_full_photo_4x6")
        {
            var cut = CutGate(printerName);
            var chosenQueue = product == "two_strips_cut"
                ? _config.Printer?.StripsQueue
                : _config.Printer?.FullPhotoQueue;
            var routed = PrintProductRouting.Decide(
                product, printerName, chosenQueue,
                cut.Route, cut.Route is CutRoute.Hardware3W7);
            if (routed.Queue is null || routed.Route == "blocked")
            {
                PhotoActionStatusText.Text = routed.BlockText ?? "Printproduct niet beschikbaar";
                return NativePrintRefusal("print_product_blocked");
            }
            printerName = routed.Queue;
            // driverCutOverride is set only for per-job routes; other allowed routes leave it
            // null.
            if (routed.Route == "per_job") driverCutOverride = routed.CutOn;
        }

        PrintPhotoButton.IsEnabled = false;
        PhotoActionStatusText.Text = $"Fotostrip wordt naar '{printerName}' gestuurd...";
        // Failures inside the submission are not rethrown: they become an "uncertain" report
        // carrying the error message, and the button is re-enabled only when an effective printer
        // name exists.
        try
        {
            var template = NativeChosenTemplate;
            var printSettings = ResolveGuestPrintSettings(printerName,
                experience?.PrintCopies ?? _config.Printer?.Copies ?? 1);
            if (!PrintSettingsResolver.CanPrint(printSettings.Profile))
            {
                PhotoActionStatusText.Text = $"Printen kan niet: {string.Join(" ", printSettings.Adjustments)}";
                return NativePrintRefusal("print_not_available");
            }
            // The cut gate is checked again against the routed queue name, and its block is
            // ignored for the full-photo product.
            var cut = CutGate(printerName);
            if (cut?.Blocked == true && product != "single_full_photo_4x6")
            {
                PhotoActionStatusText.Text = cut.BlockText ?? "Snijmodus kon niet worden ingesteld.";
                return NativePrintRefusal("print_not_available");
            }
            var payload = await File.ReadAllBytesAsync(_lastCapturePath); var hash = PrintPayloadHash.Of(payload);
            var session = _nativeSession;
            if (!_nativeCommitted || session is null) throw new InvalidOperationException("Print vereist een opgeslagen sessie.");
            // The id combines session id and payload hash, so identical image bytes in the same
            // session give the same command id.
            var commandId = NativePrintRequest.Id(session.SessionId, "strip", hash);
            // Orientation follows the template shape when one is chosen (for example 1800 wide by
            // 1200 high prints landscape), else the configured orientation; media name,
            // exact-media matching, driver cut and double strip each differ for the two routed
            // products.
            var report = await SubmitPrintAsync(commandId, printerName, hash, $"CydaTro {commandId}", PrintKind.PhotoStrip, new PhotoPrintRequest
            {
                PrinterName = printerName, ImagePath = _lastCapturePath,
                Settings = new PhotoPrintSettings { Copies = printSettings.Copies, Landscape = template is not null ? template.Width > template.Height : string.Equals(_config.Config.Orientation, "landscape", StringComparison.OrdinalIgnoreCase), ScaleMode = PhotoScaleMode.Fill, MarginHundredthsInch = 0,
                    MediaName = product == "single_full_photo_4x6" && printSettings.CutPaperName != null
                        ? null : printSettings.Media?.Label,
                    RequireExactMediaName = product != "single_full_photo_4x6"
                        && printSettings.CutPaperName != null,
                    DriverCut = product is "two_strips_cut" or "single_full_photo_4x6"
                        ? driverCutOverride : DriverCutFor(printerName),
                    DoubleStrip = product == "two_strips_cut" || (product != "single_full_photo_4x6" && printSettings.DoubleStrip)
                } }, _remoteCommandLifetime.Token);
            var text = DescribeGuestPrint(printerName, report);
            // Any setting adjustments are appended to the outcome text so the guest sees what was
            // changed.
            PhotoActionStatusText.Text = printSettings.Adjustments.Count > 0
                ? $"{text} {string.Join(" ", printSettings.Adjustments)}" : text;
            return report;
        }
        catch (Exception error) { PhotoActionStatusText.Text = $"Printen mislukt: {error.Message}"; return new PrintSubmitReport("native-print", "uncertain", null, printerName, null, error.Message); }
        finally { PrintPhotoButton.IsEnabled = !string.IsNullOrWhiteSpace(EffectivePrinterName()); }
    }
}
