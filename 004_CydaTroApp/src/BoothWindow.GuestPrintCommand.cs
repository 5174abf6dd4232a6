/*
 * Handles two booth-window jobs: a guest-screen request to print a base64 image, and a periodic
 * health probe of the kiosk WebView renderer. The print path validates the input, binds the
 * requested printer to the effective printer, and may reroute the job by print product. It then
 * checks that the printer is prepared, that its settings allow printing and that cutting is not
 * blocked, before writing a temporary JPEG and submitting it. From the printer check onward, each
 * rejection also records a PrintJobAck in LastPrintJobReport. The renderer probe gets a nonce from
 * RendererProbe, runs a script in the WebView and maps the outcome to a health state and recovery.
 */
using System.IO;
using System.Text.Json;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Never throws to the caller; every failure returns success false, and each state is
    /// "rejected" except the catch branch, which can report "uncertain". Rejections for missing
    /// fields, a bad id or bad base64 return before any PrintJobAck is recorded.
    /// </summary>
    private async Task<object> SubmitGuestPrintCommandAsync(JsonElement parameters)
    {
        var printerName = Text(parameters, "printerName");
        var imageBase64 = Text(parameters, "imageBase64");
        var requestId = Text(parameters, "requestId");
        if (string.IsNullOrWhiteSpace(printerName) || string.IsNullOrWhiteSpace(imageBase64))
            return new { success = false, state = "rejected", error = "print_invalid_request" };
        // A supplied requestId must pass the ledger's validation. An empty one is replaced by
        // "transport-" plus a 32-digit hex Guid, so every later log line and ack has an id.
        if (!string.IsNullOrEmpty(requestId) && !PrintRequestLedger.IsValidId(requestId))
            return new { success = false, state = "rejected", error = "print_invalid_request" };
        var requestIdValue = string.IsNullOrEmpty(requestId) ? $"transport-{Guid.NewGuid():n}" : requestId;
        byte[] bytes;
        // Invalid base64 returns the same error code as missing fields, so the caller cannot tell
        // the two apart.
        try { bytes = Convert.FromBase64String(imageBase64); }
        catch { return new { success = false, state = "rejected", error = "print_invalid_request" }; }
        // The value is clamped: 0 becomes 1 and 25 becomes 10.
        var copies = Math.Clamp(Number(parameters, "copies", 1), 1, 10);
        // A width or height of 0 means unknown, and orientation then falls back to the template or
        // the config.
        var w = Number(parameters, "widthMm", 0);
        var h = Number(parameters, "heightMm", 0);
        PrerenderedFinishing? finishing = null;
        // Finishing is built only from a JSON object. Each flag counts only when it is literally
        // JSON true, so a string "true" or the number 1 reads as false.
        if (parameters.TryGetProperty("finishing", out var finishingElement)
            && finishingElement.ValueKind == JsonValueKind.Object)
            finishing = new PrerenderedFinishing(
                finishingElement.TryGetProperty("colorCorrected", out var colorCorrected) && colorCorrected.ValueKind == JsonValueKind.True,
                finishingElement.TryGetProperty("duplicated", out var duplicated) && duplicated.ValueKind == JsonValueKind.True);

        // De gast vraagt de beheerprinter; de effectieve servicekeuze wint.
        var effectivePrinter = EffectivePrinterName();
        // There are three cases. If the guest named the configured admin printer (trimmed,
        // case-insensitive) and the effective printer differs, the job is redirected. If there is
        // no effective printer, or the name differs from it, the job is rejected. Otherwise the
        // guest's name matched the effective printer and is kept as given.
        var selectedPrinter = _config.Printer?.SelectedName;
        if (effectivePrinter != null && selectedPrinter != null
            && string.Equals(selectedPrinter.Trim(), printerName.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(effectivePrinter, selectedPrinter.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            AppendRuntimeLog($"Gastprint {requestIdValue}: Beheer-printer '{selectedPrinter}' → effectieve servicekeuze '{effectivePrinter}'.");
            printerName = effectivePrinter;
        }
        else if (effectivePrinter == null || !string.Equals(effectivePrinter, printerName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            AppendRuntimeLog($"Gastprint {requestIdValue} geweigerd: gastscherm vroeg '{printerName}', effectieve printer '{effectivePrinter ?? "-"}'.");
            LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", "printer_binding_mismatch", DateTimeOffset.UtcNow, null));
            return new { success = false, state = "rejected", error = "printer_binding_mismatch", effectivePrinter };
        }

        // This stays null unless routing picks per_job. Null later falls back to DriverCutFor for
        // the final printer.
        bool? driverCut = null;
        var product = Text(parameters, "printProduct");
        // Only these two product values are routed; any other value, including a missing one,
        // skips routing entirely.
        if (product == "two_strips_cut" || product == "single_full_photo_4x6")
        {
            var productCut = CutGate(printerName);
            var productQueue = product == "two_strips_cut" ? _config.Printer?.StripsQueue : _config.Printer?.FullPhotoQueue;
            // The product's configured queue and the printer's cut route decide the result. A
            // "blocked" route or a null queue rejects the job with the router's BlockText.
            var routing = PrintProductRouting.Decide(product, printerName, productQueue, productCut.Route, productCut.Route == CutRoute.PerJob);
            AppendRuntimeLog($"Printproduct {product}: route {routing.Route}, wachtrij {routing.Queue ?? "-"}, snede {(routing.CutOn ? "aan" : "uit")}");
            if (routing.Route == "blocked" || routing.Queue == null)
            {
                LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", "print_product_blocked", DateTimeOffset.UtcNow, null));
                return new { success = false, state = "rejected", error = "print_product_blocked", message = routing.BlockText };
            }
            // With a separate queue, the queue replaces the printer and its driver cut is left to
            // DriverCutFor. The queue's readiness is checked here, before the preparation test
            // below.
            if (routing.Route == "separate_queue")
            {
                printerName = routing.Queue;
                driverCut = null;
                var queueSettings = ResolveGuestPrintSettings(printerName, copies, finishing, false).Item1;
                if (!PrintSettingsResolver.CanPrint(queueSettings.Profile))
                {
                    LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", "printer_not_ready", DateTimeOffset.UtcNow, null));
                    return new { success = false, state = "rejected", error = $"printer_not_ready: {string.Join(" ", queueSettings.Adjustments)}" };
                }
            }
            else if (routing.Route == "per_job")
                driverCut = routing.CutOn;
        }

        // An unprepared printer starts a prewarm and rejects the request at once instead of
        // waiting.
        if (!PrinterPrepared(printerName))
        {
            PrewarmPrintAgent(false);
            LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", "printer_preparing", DateTimeOffset.UtcNow, null));
            return new { success = false, state = "rejected", error = "printer_preparing", message = "Printer wordt voorbereid" };
        }
        var (resolved, appliedFinishing) = ResolveGuestPrintSettings(printerName, copies, finishing, false);
        if (!PrintSettingsResolver.CanPrint(resolved.Profile))
        {
            AppendRuntimeLog($"Gastprint {requestIdValue} geweigerd: printer niet gereed ({string.Join(" ", resolved.Adjustments)}).");
            LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", "printer_not_ready", DateTimeOffset.UtcNow, null));
            return new { success = false, state = "rejected", error = $"printer_not_ready: {string.Join(" ", resolved.Adjustments)}" };
        }

        var cut = CutGate(printerName);
        // The cut block applies only when no per-job cut was decided and the job is not a routed
        // product. Routed products already went through CutGate inside the routing decision.
        if (cut.Blocked && !driverCut.HasValue && !(product == "two_strips_cut" || product == "single_full_photo_4x6"))
        {
            AppendRuntimeLog($"Gastprint geweigerd ({cut.BlockReason}): {cut.BlockText}");
            LastPrintJobReport.Set(new PrintJobAck(requestIdValue, null, printerName, "rejected", cut.BlockReason, DateTimeOffset.UtcNow, null));
            return new { success = false, state = "rejected", error = cut.BlockReason, message = cut.BlockText };
        }

        var fullPhoto = product == "single_full_photo_4x6";
        var payloadHash = PrintPayloadHash.Of(bytes);
        var template = _config.Experience?.Template;
        // Orientation priority: explicit dimensions come first, so 152×102 mm is landscape and
        // 102×152 is portrait. Next comes the template's aspect ratio, then the config's
        // Orientation string.
        var landscape = w > 0 && h > 0
            ? w > h
            : template != null
                ? template.Width > template.Height
                : string.Equals(_config.Config.Orientation, "landscape", StringComparison.OrdinalIgnoreCase);
        // A unique name per job keeps concurrent prints from overwriting each other's image. The
        // finally block removes the file.
        var printFile = Path.Combine(Path.GetTempPath(), $"torrinia-print-{Guid.NewGuid():n}.jpg");
        PrintSubmitReport submit;
        try
        {
            await File.WriteAllBytesAsync(printFile, bytes, _remoteCommandLifetime.Token);
            // For a full photo on cut paper, MediaName is left null. For other jobs on cut paper,
            // the media label must match exactly. DoubleStrip never applies to a full photo.
            submit = await SubmitPrintAsync(requestIdValue, printerName, payloadHash, $"CydaTro {requestIdValue}", PrintKind.PhotoJob, new PhotoPrintRequest
            {
                PrinterName = printerName,
                ImagePath = printFile,
                Settings = new PhotoPrintSettings
                {
                    Copies = resolved.Copies,
                    Landscape = landscape,
                    ScaleMode = PhotoScaleMode.Fit,
                    MarginHundredthsInch = 0,
                    MediaName = fullPhoto && resolved.CutPaperName != null ? null : resolved.Media?.Label,
                    RequireExactMediaName = !fullPhoto && resolved.CutPaperName != null,
                    DriverCut = driverCut ?? DriverCutFor(printerName),
                    DoubleStrip = !fullPhoto && resolved.DoubleStrip
                }
            }, _remoteCommandLifetime.Token);
            var lastPreflight = WindowsPhotoPrinter.LastPreflight;
            if (lastPreflight != null)
                AppendRuntimeLog($"Gastprint {requestIdValue}: {lastPreflight}");
        }
        catch (Exception ex)
        {
            AppendRuntimeLog($"Afdruk vanuit gastscherm mislukt: {ex.GetType().Name}");
            // If the ledger holds no entry for this id, the failure happened before submission and
            // the job is rejected. Otherwise the job may have reached the printer, so the outcome
            // is reported as uncertain.
            return PrintLedger.Find(requestIdValue) == null
                ? new { success = false, state = "rejected", error = "print_payload_write_failed" }
                : new { success = false, state = "uncertain", error = "print_outcome_uncertain" };
        }
        finally
        {
            // Cleanup errors are swallowed so a failed delete cannot replace the print result.
            try { if (File.Exists(printFile)) File.Delete(printFile); } catch { }
        }
        // Success means exactly State "submitted". This path always reports timedOut false and
        // printerState "unknown".
        return new
        {
            success = submit.State == "submitted",
            state = submit.State,
            duplicate = submit.Duplicate,
            jobId = submit.JobId,
            jobName = submit.JobName,
            printer = submit.Printer,
            reason = submit.Reason,
            fault = submit.Fault,
            adjustments = resolved.Adjustments,
            appliedFinishing,
            persisted = submit.Persisted,
            timedOut = false,
            printerState = "unknown"
        };
    }

    async Task ProbeRendererHealthAsync()
    {
        var core = OnlineKioskWebView.CoreWebView2;
        if (core == null) return;

        var now = DateTimeOffset.UtcNow;
        // A due process failure takes precedence over starting a new probe.
        var due = RendererProbe.TakeDueProcessFailure(now);
        if (due != null) { RecoverRenderer(due); return; }

        RendererAction skipAction = default;
        // Begin either yields a nonce for a new probe or withholds one. Without a nonce, a
        // RecoverContent skip action triggers recovery, and any other case marks the renderer
        // unhealthy.
        var nonce = RendererProbe.Begin(now, out skipAction);
        if (skipAction == RendererAction.RecoverContent)
        {
            RecoverRenderer("renderer_unresponsive");
            return;
        }
        if (nonce == null)
        {
            WriteRendererState("unhealthy", _rendererHealth.LastDetail);
            return;
        }
        string? raw;
        try
        {
            var task = core.ExecuteScriptAsync(RendererProbeParser.Script(nonce));
            // If the script takes longer than ten seconds, the method returns without calling
            // OnResult, so this round changes no health state.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))) != task)
                return;
            // Script exceptions become a null result, which is still passed to OnResult.
            raw = await task;
        }
        catch { raw = null; }

        var after = DateTimeOffset.UtcNow;
        // The nonce ties the result to this probe, so a result from an older probe comes back
        // Stale and is ignored.
        switch (RendererProbe.OnResult(nonce, raw, after))
        {
            case RendererProbeOutcome.Stale:
                return;

            case RendererProbeOutcome.Healthy:
                // HealthySince is set on the first healthy result and cleared by any unhealthy
                // outcome. The reload counter resets only after an unbroken healthy span longer
                // than RendererHealthyReset.
                _rendererHealthySince ??= after;
                if (_rendererReloads > 0 && after - _rendererHealthySince > RendererHealthyReset)
                    _rendererReloads = 0;
                _rendererEscalated = false;
                WriteRendererState("ok", null);
                return;

            case RendererProbeOutcome.Unhealthy:
                _rendererHealthySince = null;
                WriteRendererState("unhealthy", _rendererHealth.LastDetail);
                return;

            case RendererProbeOutcome.RecoverContent:
                _rendererHealthySince = null;
                WriteRendererState("unhealthy", _rendererHealth.LastDetail);
                // The recovery reason is "renderer_" followed by the last health detail.
                RecoverRenderer("renderer_" + _rendererHealth.LastDetail);
                return;
        }
    }
}
