/*
 * Builds and checks the print settings a native guest session is frozen with, and prints that
 * frozen strip later. ResolveNativePrintContext picks the queue, cut behaviour and exact media
 * name; CaptureNativePrintContext calls it for the live session, and NativeGuestPrintReadiness
 * runs it for every catalog layout before the start screen. SaveNativePrintContextAsync stores the
 * result against the session, and PrintFrozenNativeAsync reloads it and refuses to print unless
 * the same queue still reports the same driver name and signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Drawing = System.Windows.Media.Imaging;

namespace CydaTro.App;

public partial class BoothWindow
{
    NativePrintContext CaptureNativePrintContext(LocalDeviceConfig config)
    {
        var output = config.Experience?.Outputs;
        var selection = _nativeGuestPlan?.Selection.ProductId;
        // When printing is off or the active mode prints no guest strip, the context is inactive
        // but still keeps the selected product id.
        if (output?.PrintActive != true || !MotionOutputPolicy.PrintsGuestStrip(_activeMode))
            return new(config, false, false, null, null, null, null, selection);
        return ResolveNativePrintContext(config, selection, NativeChosenTemplate, output.PrintCopies, output.PrintAuto);
    }

    NativePrintContext ResolveNativePrintContext(LocalDeviceConfig config, string? product, DeviceExperienceTemplate? template,
        int copies, bool auto)
    {
        var printer = EffectivePrinterName()
                      ?? throw new IOException("Geen bevestigde printer voor deze sessie.");
        // The cut gate depends on the queue, so it is read again once a product routes the job to
        // another queue.
        var gate = CutGate(printer);
        bool? cut = gate.DriverCutDirective;
        bool print4x6 = product == "single_full_photo_4x6";
        // Only these two products are routed: two_strips_cut uses the configured strips queue and
        // single_full_photo_4x6 uses the full-photo queue; every other product keeps the effective
        // printer.
        if (product is "two_strips_cut" or "single_full_photo_4x6")
        {
            var requested = product == "two_strips_cut"
                ? config.Printer?.StripsQueue : config.Printer?.FullPhotoQueue;
            var routed = PrintProductRouting.Decide(product, printer, requested, gate.Route,
                gate.Route == CutRoute.AskPerSession);
            if (routed.Queue is null || routed.Route == "blocked")
                throw new IOException(routed.BlockText ?? "Printproduct niet beschikbaar.");
            printer = routed.Queue;
            // A per-session cut override applies only on the per_job route; otherwise the cut
            // directive is left null.
            cut = routed.Route == "per_job" ? routed.CutOn : null;
            gate = CutGate(printer);
        }
        var facts = PrinterFacts(printer);
        if (facts.Printer is null ||
            facts.DriverSignature is not { Length: > 0 } signature)
            throw new IOException($"Wachtrij '{printer}' of de exacte driver is niet beschikbaar.");
        // Any one of these printer states (offline flag, offline or stopped status, device offline
        // or error, zero remaining prints, or a paused condition) fails the whole context.
        if (facts.Printer.WorkOffline || facts.Printer.Status is "offline" or "stopped" ||
            facts.Printer.Device is { State: "offline" or "error" } or { RemainingPrints: 0 } ||
            facts.Printer.Device?.Conditions.Contains("paused") == true)
        {
            throw new IOException($"Printer '{printer}' kan nu niet afdrukken.");
        }
        // A 4x6 full photo ignores a blocked cut gate and asks ResolveGuestPrintSettings to
        // override the printer cut.
        bool overridePrinterCut = print4x6;
        if (gate.Blocked && !overridePrinterCut)
            throw new IOException(gate.BlockText ?? "Snij-instelling niet bevestigd.");
        var resolved = ResolveGuestPrintSettings(printer, copies, null, overridePrinterCut).Item1;
        if (!PrintSettingsResolver.CanPrint(resolved.Profile))
            throw new IOException("Printerinstellingen niet beschikbaar.");
        var paperRows = (facts.DriverPapers ?? []).Select(p => new DriverPaper(p.Name, p.Width, p.Height)).ToArray();
        var requestedMedia = resolved.CutPaperName ?? resolved.Media?.Label;
        string mediaName;
        // Without a cut paper name the driver's default paper is used; if that is not known yet,
        // resolution fails and a later pass reads the printer again.
        if (resolved.CutPaperName is null)
        {
            mediaName = AgentPrinterFacts.DefaultMediaName(facts.DefaultPaper)
                        ?? throw new IOException($"Standaardpapier van printer '{printer}' is nog niet beschikbaar; de booth leest de printer opnieuw uit.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(requestedMedia))
                throw new IOException("Exact papierformaat ontbreekt; er wordt niet afgerekend.");
            // The name the driver reports is kept, matched after trimming and ignoring case, so "
            // 4x6 " can match "4X6".
            mediaName = facts.Printer.PaperSizes.FirstOrDefault(name =>
                string.Equals(name.Trim(), requestedMedia.Trim(), StringComparison.OrdinalIgnoreCase))!;
            if (mediaName is null && resolved.CutPaperName is null
                                  && resolved.Media is { WidthHundredthsInch: > 0, HeightHundredthsInch: > 0 } size
                                  && DriverPaperMatcher.Select(paperRows, requestedMedia, false,
                                      (size.WidthHundredthsInch, size.HeightHundredthsInch)) is { } geometry)
            {
                mediaName = paperRows[geometry].Name;
            }
            if (mediaName is null)
                throw new IOException($"Papier '{requestedMedia}' ontbreekt in de driver van '{printer}'.");
        }
        // RequireExactMediaName pins the job to the resolved driver paper name, with zero margin
        // and Fit scaling.
        return new(config, true, auto, printer, facts.Printer.DriverName, signature,
            new()
            {
                Copies = resolved.Copies,
                // The installed design is authoritative.
                Landscape = template is null
                    ? config.Config.Orientation == "landscape"
                    : template.Width > template.Height,
                ScaleMode = "Fit",
                MarginHundredthsInch = 0,
                MediaName = mediaName,
                RequireExactMediaName = true,
                DriverCut = cut,
                DoubleStrip = product == "two_strips_cut" ||
                              (!print4x6 && resolved.DoubleStrip),
            }, product);
    }

    GuestStartupState NativeGuestPrintReadiness()
    {
        var output = _config.Experience?.Outputs;
        // Guest start does not wait on printing when the guest design is not owned here, a smoke
        // report exists, printing is off, or no startable mode prints a strip.
        if (!GuestDesignOwned || NativeConnectedSmokeReport is not null ||
            output?.PrintActive != true ||
            !CaptureModes.StartableModes.Any(mode => MotionOutputPolicy.PrintsGuestStrip(mode)))
            return GuestStartupState.Ready;
        var health = _agentHealth;
        if (health?.Ready != true)
        {
            // Until the agent reports ready the agent is prewarmed and the start screen waits
            // rather than degrading.
            PrewarmPrintAgent();
            return GuestStartupState.WaitingForAgent;
        }
        try
        {
            if (!health.SpoolerRunning) throw new IOException("Windows-printservice is gestopt.");
            var catalog = NativeGuestCatalog.Parse(_config.GuestJson);
            if (catalog is null)
            {
                // Without a product catalog only the configured experience template is checked,
                // with no product id.
                ResolveNativePrintContext(_config, null, _config.Experience?.Template, output.PrintCopies, output.PrintAuto);
            }
            else
            {
                // Resolve every layout in every grouped booth product before
                // the start screen. An unpublished template is an authoring
                // blocker, not something to discover while rendering a payment.
                foreach (var product in catalog.Products)
                {
                    var templates = catalog.TemplatesFor(product);
                    // A product that has no templates blocks guest start.
                    if (templates.Length == 0)
                        throw new IOException("Ontwerp van dit printproduct ontbreekt.");
                    foreach (var value in templates)
                    {
                        var template = JsonSerializer.Deserialize<DeviceExperienceTemplate>(value, NativeGuestCatalog.Json);
                        ResolveNativePrintContext(_config, product.Id, template, output.PrintCopies, output.PrintAuto);
                    }
                }
            }
            // Clearing the stored message means the next failure is logged even if its text
            // matches an earlier one.
            _guestPrintReadinessError = null;
            return GuestStartupState.Ready;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // The log line is written only when the message changes, so a polling loop with the
            // same failure logs it once.
            if (ex.Message != _guestPrintReadinessError)
            {
                _guestPrintReadinessError = ex.Message;
                AppendRuntimeLog($"Gaststart wacht op printer: {ex.Message}");
            }
            return GuestStartupState.Degraded;
        }
    }

    async Task SaveNativePrintContextAsync(NativeSessionScope scope, LocalDeviceConfig config, string descriptor, CancellationToken ct)
    {
        // The check runs before and after the await: a configuration swapped while saving cancels
        // the session instead of keeping a context built from the old configuration.
        if (!ReferenceEquals(config, _config))
            throw new OperationCanceledException("print_config_changed");
        await NativeSessions.SavePrintContextAsync(scope, descriptor, CaptureNativePrintContext(config), ct);
        if (!ReferenceEquals(config, _config))
            throw new OperationCanceledException("print_config_changed");
    }

    async Task<PrintSubmitReport> PrintFrozenNativeAsync()
    {
        var ct = _remoteCommandLifetime.Token;
        var token = _nativeSession;
        // Only a durably committed native session can be reprinted from its frozen context.
        if (token is null || !_nativeCommitted)
            return NativePrintRefusal("print_requires_durable_session");
        try
        {
            var context = await NativeSessions.PrintContextAsync(token, ct)
                          ?? throw new IOException("Historische exacte afdrukcontext ontbreekt. Foto blijft bewaard voor handmatige controle.");
            if (!context.Active) return NativePrintRefusal("print_not_available");
            var queue = context.Queue ?? throw new IOException("Bewaarde printer ontbreekt.");
            var facts = PrinterFacts(queue);
            // The stored driver name and signature must still match the queue; no other printer is
            // used as a fallback.
            if (facts.Printer?.DriverName != context.DriverName ||
                facts.DriverSignature != context.DriverSignature)
                throw new IOException("Bewaarde printer, driver of papier is niet beschikbaar. Geen andere printer gebruikt.");
            var preparationJson = await NativeSessions.PreparationAsync(token, ct)
                                  ?? throw new IOException("Duurzaam fotomanifest ontbreekt.");
            var preparation = JsonSerializer.Deserialize<NativePreparation>(
                                  preparationJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                              ?? throw new IOException("Fotomanifest ongeldig.");
            // Single throws unless the manifest holds exactly one strip; the catch below turns
            // that into a refusal.
            var strip = preparation.Items.Single(i => i.Role == MediaRole.Strip);
            var source = (await NativeHandoffAsync()).PathFor(
                token.SessionId, strip.Role, strip.Index, strip.ContentType);
            string hash = strip.Sha256;
            // The id is derived from the session and the strip hash, so printing the same frozen
            // strip again gives the same id.
            var id = NativePrintRequest.Id(token.SessionId, "strip", hash);
            // The result is discarded; an exception thrown here ends the print before the spool
            // copy is made.
            _ = NativeFrozenPrintPayload.Create(context, source, hash, strip.Bytes,
                facts.Printer?.DriverName, facts.DriverSignature);
            Directory.CreateDirectory(AppPaths.PrintSpoolDirectory);
            // Each attempt copies the strip to a uniquely named spool file, and the staged payload
            // points at that copy rather than at the session file.
            var snapshot = Path.Combine(AppPaths.PrintSpoolDirectory, $"job-{Guid.NewGuid():n}{Path.GetExtension(source)}");
            File.Copy(source, snapshot);
            var staged = NativeFrozenPrintPayload.Create(context, snapshot, hash, strip.Bytes,
                facts.Printer?.DriverName, facts.DriverSignature);
            // Ownership of the session is verified right before submitting the job.
            await NativeSessions.VerifyOwnerAsync(token, ct);
            var report = await SubmitPrintAsync(
                id, queue, hash, "CydaTro " + id, PrintKind.GuestCopy,
                staged, ct);
            PhotoActionStatusText.Text = DescribeGuestPrint(queue, report);
            return report;
        }
        catch (Exception ex)
        {
            PhotoActionStatusText.Text = ex.Message;
            return NativePrintRefusal("frozen_print_unavailable");
        }
    }
}
