/*
 * Service-menu handlers for OpenRGB lighting, driver checks, driver pages, printer preferences,
 * the calibration print and printer-profile status. The printer actions run their body through
 * RunPrinterServiceOpAsync, which supplies a status-text setter and a grant; each body captures a
 * device fence, loads printer queues, drops out if the fence is no longer current after an await,
 * and re-checks ServiceActionBlock(grant) before acting. The static DescribeCut and
 * DescribeIdentity turn printer facts into status text. The OpenRGB toggle instead sends a config
 * patch to Beheer inside a maintenance window. Profile status computes a key off the UI thread and
 * evaluates the stored profile against it.
 */
using CydaTro.Core.Printing;
using System.IO;
using CydaTro.Hardware.Printing;
using System.Diagnostics;
using System.Windows;

using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>
/// Service-menu operations: OpenRGB, drivercheck, officiële driverpagina,
/// Windows-printervoorkeuren, the calibration print and the printer-profile status.
/// </summary>
public partial class BoothWindow
{
    /// <summary>
    /// One handler serves both the On and Off buttons; the sender decides the value. Maintenance is
    /// entered only after all cheap checks pass, so every return before that point skips
    /// ExitMaintenance.
    /// </summary>
    private async void ServiceOpenRgbToggle_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        var on = ReferenceEquals(sender, ServiceOpenRgbOnButton);
        if (ServicePanel.Visibility != Visibility.Visible)
        {
            ServiceOpenRgbResultText.Text = "Geblokkeerd: servicemenu niet ontgrendeld.";
            return;
        }
        // The patch is based on the desired config version; without one nothing can be stored, so
        // the toggle is refused.
        var version = _config.DesiredVersion;
        if (string.IsNullOrWhiteSpace(version))
        { ServiceOpenRgbResultText.Text = "Nog geen configuratie van Beheer ontvangen; opslaan kan pas na koppelen."; return; }
        // On refusal entryBlock carries the reason; maintenance was not entered, so it is not
        // exited.
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var entryBlock))
        { ServiceOpenRgbResultText.Text = "Geblokkeerd: " + entryBlock; return; }
        // Both buttons are disabled for the duration so a second patch cannot start concurrently.
        ServiceOpenRgbOnButton.IsEnabled = ServiceOpenRgbOffButton.IsEnabled = false;
        ServiceOpenRgbResultText.Text = "Bezig… OpenRGB-keuze naar Beheer sturen";
        try
        {
            // The request id is "svc-rgb-" plus the first 24 of the GUID's 32 hex digits.
            var result = await SendConfigPatchAsync(version, "svc-rgb-" + Guid.NewGuid().ToString("N")[..24],
                new Dictionary<string, object?> { ["lighting_openrgb"] = on });
            // A stale fence leaves the UI alone; finally still exits maintenance.
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            // Only status "stored" counts as success; any other status is shown as a conflict with
            // a newer setting.
            ServiceOpenRgbResultText.Text = result.Status == "stored"
                ? $"OpenRGB {(on ? "aangezet" : "uitgezet")} in Beheer (versie {result.DesiredVersion ?? "?"})." +
                  " De LED-rand past het toe na de configsync."
                : "Conflict: Beheer heeft intussen een nieuwere instelling. Wacht op de nieuwe" +
                  " configuratie en probeer opnieuw.";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceOpenRgbResultText.Text = "Niet opgeslagen (" + ex.GetType().Name +
                    "). Controleer internet en probeer opnieuw.";
        }
        finally
        {
            // Maintenance is always exited, even for a stale operation; the buttons are re-enabled
            // only when the fence is still current.
            _activity.ExitMaintenance();
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceOpenRgbOnButton.IsEnabled = ServiceOpenRgbOffButton.IsEnabled = true;
        }
    }

    private void ServiceDriverCheck_Click(object sender, RoutedEventArgs e)
    { RunPrinterServiceOpAsync(sender, text => ServiceDriverCheckText.Text = text, async grant =>
        {
            var fence = CaptureServiceDeviceFence();
            if (fence is null) return;
            ServiceDriverCheckText.Text = "Printers controleren…";
            var queues = await LoadPrinterQueuesAsync();
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            // Grant authority is checked after the queue load because the load awaits and the
            // grant can change meanwhile.
            var block = ServiceActionBlock(grant);
            if (block is not null) { ServiceDriverCheckText.Text = DescribeServiceBlock(block); return; }
            var (selection, id) = EffectivePrinterIdentity(queues);
            // Cut details are appended only when an effective queue exists, since CutGate needs
            // its name.
            ServiceDriverCheckText.Text = DescribeIdentity(selection, id, EffectiveCut().CutPaperName)
                + (id.Queue is null ? "" : Environment.NewLine + Environment.NewLine + DescribeCut(CutGate(id.Queue.Name)));
            // Logs the model id, else "hint_" plus the hint id, else "geen_model", followed by the
            // check state.
            AppendRuntimeLog($"Drivercheck: {id.Model?.Id ?? (id.Hint is null ? "geen_model" : "hint_" + id.Hint.Id)} {id.Check?.State}.");
        }); }

    /// <summary>
    /// Builds one line per cut aspect and joins them with newlines. CutterSupported is three-way:
    /// "yes", "no", anything else means unknown. The driver-feature line picks between a
    /// programmable feature (noting whether it has an off option), a requested cut the driver
    /// cannot set, and a plain not-programmable note.
    /// </summary>
    internal static string DescribeCut(CydaTro.Core.Printing.CutCapability c)
    {
        var parts = new List<string>
        {
            "Gedetecteerde papierformaten: " + (c.PaperNames.Count > 0 ? string.Join(", ", c.PaperNames) : "geen gemeld"),
            "Cutter ondersteund: " + (c.CutterSupported == "yes" ? "ja (volgens fabrikant/driver)" : c.CutterSupported == "no" ? "nee" : "onbekend"),
            "Beschikbare snijmodi: " + string.Join(", ", c.SupportedCutModes),
            "Snijpapier in driver: " + (c.CutPaperCandidates.Count > 0 ? string.Join(", ", c.CutPaperCandidates) : "geen"),
            "Layout: " + (c.LayoutTwoUp ? "2 strips per vel" : "1 per vel")
                + " · Snijden gevraagd: " + (c.CutRequested ? "ja" : "nee"),
            c.TicketFeature is { } f
                ? $"Snijoptie in driver: '{f.DisplayName}' — TORRINIA zet die per opdracht"
                    + $" ({(f.OffOption is null ? "geen uit-optie; no-cut kan de cutter niet uitzetten" : "aan bij snijden, uit bij no-cut")})."
                : c.CutRequested ? "Snijden in printerdriver inschakelen: deze driver biedt geen snijoptie die TORRINIA per opdracht kan zetten."
                : "Snijoptie in driver: niet programmeerbaar gemeld.",
            "Actuele snijmodus: " + c.ActiveCutMode + (c.CutPaperName is { } cp ? " ('" + cp + "')" : ""),
            c.BlockText is { } b ? "GEBLOKKEERD: " + b
                : "Fysieke snede is pas bewezen na controle van de afdruk.",
        };
        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Checks in priority order: no installed queue, a verified model, a name-only hint whose
    /// driver does not match, then a generic driver with nothing confirmed.
    /// </summary>
    internal static string DescribeIdentity(EffectivePrinterSelection selection,
        PrinterModelIdentity id, string? cutPaper)
    {
        if (id.Queue is null)
            return "Geen geïnstalleerde effectieve printer: " + DescribeSelection(selection)
                + ". Er wordt geen andere wachtrij gebruikt.";
        if (id.Model is not null)
            return PrinterModelCatalog.Describe(id.Model, id.Check, id.Queue.PaperNames, cutPaper);
        if (id.Hint is not null)
            return $"Wachtrij '{id.Queue.Name}' heet als {id.Hint.Model}, maar de driver is"
                + $" '{id.Queue.DriverName ?? "onbekend"}': geen geverifieerd model, geen modelprofiel"
                + $" of snij-instelling. Installeer de officiële driver: {id.Hint.OfficialDriverPage}";
        return $"Wachtrij '{id.Queue.Name}' (driver '{id.Queue.DriverName ?? "onbekend"}'): geen"
            + " ondersteund model herkend (HiTi P525L, DNP DS620/DS-RX1-familie, Citizen CX-02/CY-02)."
            + " Generieke Windows-driver; niets bevestigd.";
    }

    private void ServiceOpenDriverPage_Click(object sender, RoutedEventArgs e)
    { RunPrinterServiceOpAsync(sender, text => ServiceDriverCheckText.Text = text, async grant =>
        {
            var fence = CaptureServiceDeviceFence();
            if (fence is null) return;
            var orig = await LoadPrinterQueuesAsync();
            // allowDesktopPause lets the operation stay current while the desktop pause is active,
            // which this action needs.
            if (!IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) return;
            var block = ServiceActionBlock(grant);
            if (block is not null) { ServiceDriverCheckText.Text = DescribeServiceBlock(block); return; }
            var entry = EffectivePrinterIdentity(orig).Item2.HelpEntry;
            // Only catalog entries that pass IsOpenableDriverPage are launched.
            if (entry is null || !PrinterModelCatalog.IsOpenableDriverPage(entry))
            { ServiceDriverCheckText.Text = "Geen officiële driverpagina bekend voor de effectieve printer."; return; }
            // Unlike the preferences action, this one does not enter the desktop pause itself; it
            // asks the operator to open the desktop first.
            if (!_desktopPaused)
            { ServiceDriverCheckText.Text = "Open eerst ‘Windows-bureaublad openen’; dan blijft de booth gepauzeerd tijdens het downloaden en installeren."; return; }
            // Shell execute hands the page address to the system's default handler; the process
            // handle is disposed at once without waiting.
            using var proc = Process.Start(new ProcessStartInfo(entry.OfficialDriverPage) { UseShellExecute = true });
            ServiceDriverCheckText.Text = "Officiële pagina geopend: " + entry.OfficialDriverPage + ". Installeer de x64-driver zelf (UAC); controleer daarna opnieuw.";
            AppendRuntimeLog("Officiële driverpagina geopend (" + entry.Id + ").");
        }); }

    private void ServiceOpenPrinterPreferences_Click(object sender, RoutedEventArgs e)
    { RunPrinterServiceOpAsync(sender, text => ServiceDriverCheckText.Text = text, async grant =>
        {
            var fence = CaptureServiceDeviceFence();
            if (fence is null) return;
            var before = await LoadPrinterQueuesAsync();
            if (!IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) return;
            var block = ServiceActionBlock(grant);
            if (block is not null) { ServiceDriverCheckText.Text = DescribeServiceBlock(block); return; }
            // The printui target is what the guest prints to right now.
            var target = EffectivePrinterIdentity(before).Item1.Name;
            // A false result means the pause was not entered; its own messages already went to the
            // status text.
            if (!_desktopPaused && !await EnterDesktopPauseAsync(text => ServiceDriverCheckText.Text = text))
                return;
            if (!IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) return;

            // Resolve what is installed AFTER the desktop pause, never before,
            // and use only that fresh set for the pick and the printui target.
            var queues = await LoadPrinterQueuesAsync();
            if (!IsCurrentServiceDeviceOperation(fence, allowDesktopPause: true)) return;
            // Re-validate grant authority in the post-pause snapshot rather
            // than reusing the one taken before the desktop pause.
            block = ServiceActionBlock(grant);
            if (block is not null)
            {
                ServiceDriverCheckText.Text = DescribeServiceBlock(block)
                    + " Booth blijft gepauzeerd; tik ‘Terug naar booth’.";
                return;
            }
            var (selection, id) = EffectivePrinterIdentity(queues);
            // Case-insensitive compare against the pre-pause target; any change aborts without
            // launching anything.
            if (!string.Equals(selection.Name, target, StringComparison.OrdinalIgnoreCase))
            { ServiceDriverCheckText.Text = "Effectieve printer is intussen gewijzigd; niets geopend. Probeer opnieuw."; return; }
            var explorerDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Build gets the Windows directory, the selected name, the freshly installed queue
            // names and File.Exists as its file probe, and returns a null command with a reason
            // when nothing may be launched.
            var (command, pickReason) = PrintPreferencesLaunch.Build(
                explorerDirectory, selection.Name, queues.Select(q => q.Name).ToArray(), File.Exists);
            if (command is null)
            {
                // Known reasons map to fixed messages; any other reason is shown raw in
                // parentheses.
                ServiceDriverCheckText.Text = pickReason switch
                {
                    "no_queue" or "queue_not_installed" =>
                        "Geen geïnstalleerde effectieve printer: " + DescribeSelection(selection),
                    "system_binary_missing" => "Windows-printeronderdeel (printui) niet gevonden; niets geopend.",
                    _ => "Voorkeuren niet geopend (" + pickReason + ")."
                };
                return;
            }
            // Without shell execute, ArgumentList passes each argument separately, so a printer
            // name with spaces needs no quoting.
            var psi = new ProcessStartInfo(command.FileName) { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(command.FileName) };
            foreach (var a in command.Arguments) psi.ArgumentList.Add(a);  // printer name = one argument
            using var proc = Process.Start(psi);
            AppendRuntimeLog("Printervoorkeuren geopend onder desktop_pause.");
            // The cut hint depends on the model's CutMethod; an unrecognized model gets the
            // generic hint.
            ServiceDriverCheckText.Text = "Voorkeuren van '" + selection.Name + "' geopend. "
                + (id.Model?.CutMethod == CutMethod.GuiSelect
                    ? "Geavanceerd → Printer Features → ‘2inch cut’ op Enable, OK (per gebruiker; zie ook Printing Defaults). "
                    : id.Model?.CutMethod == CutMethod.ModelPath
                        ? "HiTi: snijden kies je via het exacte split-papier in Beheer. "
                    : id.Model?.CutMethod == CutMethod.None
                        ? "Snijmethode van deze driver is niet gedocumenteerd; test fysiek. "
                    : "Geen geverifieerd model: geen modelspecifieke snijhulp. ")
                + "Openen bewijst niet dat snijden aan staat: print daarna de kalibratiestrip."
                + " Tik ‘Terug naar booth’ als je klaar bent.";
        }); }

    private void ServiceCalibrationPrint_Click(object sender, RoutedEventArgs e)
    { RunPrinterServiceOpAsync(sender, text => ServicePrintResultText.Text = text, async grant =>
        {
            var fence = CaptureServiceDeviceFence();
            if (fence is null) return;
            var queues = await LoadPrinterQueuesAsync();
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            var block = ServiceActionBlock(grant);
            if (block is not null) { ServicePrintResultText.Text = DescribeServiceBlock(block); return; }
            var selection = EffectivePrinterIdentity(queues).Item1;
            // Needs both a printable selection and a non-blank name before settings are resolved.
            if (!selection.CanPrint || string.IsNullOrWhiteSpace(selection.Name))
            {
                ServicePrintResultText.Text = "Geen printbare printer: " + DescribeSelection(selection);
                return;
            }
            var printerName = selection.Name;
            var resolved = ResolveGuestPrintSettings(printerName, requestedCopies: 1);
            // Refusal returns null when printing is allowed; otherwise the typed reason is
            // explained along with any adjustments the resolver made.
            var typed = CydaTro.Core.Printing.CalibrationPrintPolicy.Refusal(
                PrintSettingsResolver.CanPrint(resolved.Profile), resolved.DoubleStrip);
            if (typed is not null)
            {
                ServicePrintResultText.Text = CydaTro.Core.Printing.CalibrationPrintPolicy.Explain(typed)
                    + (resolved.Adjustments.Count > 0 ? " " + string.Join(" ", resolved.Adjustments) : "");
                return;
            }
            // A null cut gate does not block; only an explicit Blocked result stops the print.
            var cut = CutGate(printerName); if (cut is not null && cut.Blocked)
            { ServicePrintResultText.Text = cut.BlockText ?? "Snijmodus kon niet worden ingesteld."; return; }
            // The colon in the id is replaced in the file name because Windows file names cannot
            // contain it, e.g. "torrinia-calibration-<32 hex>.jpg".
            var id = $"calibration:{Guid.NewGuid():n}";
            // The label on the image falls back from the cut paper name to the media label to a
            // fixed default.
            var bytes = PrintCalibrationImage.CreateJpeg(resolved.CutPaperName ?? resolved.Media?.Label ?? "driverstandaard");
            var path = Path.Combine(Path.GetTempPath(), "torrinia-" + id.Replace(':', '-') + ".jpg");
            await File.WriteAllBytesAsync(path, bytes, _remoteCommandLifetime.Token);
            // finally deletes the temporary JPEG on every exit from this block, including the
            // early returns; delete errors are swallowed.
            try
            {
                // Re-resolve the queue right before submission: kalibratie
                // must never go to an effective printer swapped after
                // validation.
                var fresh = await LoadPrinterQueuesAsync();
                var freshSelection = EffectivePrinterIdentity(fresh).Item1;
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                // Requires an exact ordinal match with the name validated earlier, plus a
                // printable fresh selection.
                if (!freshSelection.CanPrint || !string.Equals(freshSelection.Name, printerName, StringComparison.Ordinal))
                {
                    ServicePrintResultText.Text = "Effectieve printer is intussen gewijzigd of verdwenen; kalibratie niet verzonden.";
                    return;
                }
                // Grant authority must still hold in the submit-time snapshot
                // (guest printing may have locked while the queue resolved).
                block = ServiceActionBlock(grant);
                if (block is not null)
                {
                    ServicePrintResultText.Text = DescribeServiceBlock(block);
                    return;
                }
                // The payload hash is computed from the same bytes written to the file.
                // RequireExactMediaName is set only when a cut paper name was resolved.
                var report = await SubmitPrintAsync(id, printerName,
                    PrintPayloadHash.Of(bytes), "CydaTro kalibratie " + id, CydaTro.Core.Printing.PrintKind.Calibration,
                    new PhotoPrintRequest { PrinterName = printerName, ImagePath = path, Settings = new PhotoPrintSettings
                    {
                        Copies = 1, ScaleMode = PhotoScaleMode.Fill, MarginHundredthsInch = 0,
                        MediaName = resolved.Media?.Label, RequireExactMediaName = resolved.CutPaperName is not null,
                        DriverCut = DriverCutFor(printerName),
                        DoubleStrip = resolved.DoubleStrip } }, _remoteCommandLifetime.Token);
                AppendRuntimeLog($"Kalibratie {id}: {report.State}.");
                // The result is logged even for a stale operation; only the UI update is skipped.
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                ServicePrintResultText.Text = DescribeTestPrint(printerName, report)
                    + Environment.NewLine + "Controleer fysiek: twee complete strips met rood/groen/blauw/zwart in de hoeken en een snede precies tussen beide. Spooler-voltooid is geen snijbewijs.";
            }
            finally { try { File.Delete(path); } catch { /* ignore */ } }
        }); }

    /// <summary>Printer-profielstatus: per effectieve printer.</summary>
    private PrinterProfileStore ProfileStore =>
        _profileStore ??= new PrinterProfileStore(Path.Combine(AppPaths.DataDirectory,
            "printer-profiles.json"));

    /// <summary>
    /// Returns null when no effective printer name is set or no physical printer has that name
    /// (case-insensitive).
    /// </summary>
    private async Task<(string PrinterName, string Signature, string CutRoute)?> CurrentProfileKeyAsync()
    {
        var name = EffectivePrinterName();
        if (name is null) return null;
        // Task.Run keeps the Windows printer inventory query off the UI thread; the token only
        // cancels it before it starts.
        return await Task.Run<(string, string, string)?>(() =>
        {
            var facts = new CydaTro.Hardware.Printing.WindowsPrinterInventory().GetCurrent();
            var winfo = facts.PhysicalPrinters.FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (winfo is null) return null;
            // The key pairs the printer signature from name, driver, port and paper sizes with the
            // current cut route as text.
            var cut = CutGate(name).Route.ToString();
            return (name, PrinterProfileTest.Signature(winfo.Name, winfo.DriverName,
                winfo.PortName, winfo.PaperSizes), cut);
        }, _remoteCommandLifetime.Token);
    }

    /// <summary>
    /// Status text is reset first; any exception is shown by type name only.
    /// </summary>
    private async Task RefreshProfileTestTextAsync()
    {
        try
        {
            ServiceProfileTestText.Text = "Printerprofiel controleren…";
            var key = await CurrentProfileKeyAsync();
            if (key is null) { ServiceProfileTestText.Text = "Geen printer gekozen of printer niet gevonden."; return; }
            var (name, sig, route) = key.Value;
            var profile = ProfileStore.Get(name);
            // Evaluate compares the stored profile for this name against the current signature.
            var state = PrinterProfileTest.Evaluate(profile, name, sig);
            // The stored profile is passed to Explain only when the state is not Ready.
            ServiceProfileTestText.Text = PrinterProfileTest.Explain(state,
                state == PrinterProfileTest.State.Ready ? null : profile, route);
        }
        catch (Exception ex)
        {
            ServiceProfileTestText.Text = "Printerprofiel kon niet worden gelezen (" + ex.GetType().Name + ").";
        }
    }

    /// <summary>
    /// Fire-and-forget is acceptable here because RefreshProfileTestTextAsync catches its own
    /// exceptions.
    /// </summary>
    private void ServiceProfileRefresh_Click(object sender, RoutedEventArgs e) => _ = RefreshProfileTestTextAsync();
    /// <summary>
    /// The four result buttons map OK and Bad to true and false for the two profile steps: full
    /// photo without cut, and two strips with cut.
    /// </summary>
    private void ServiceProfileFullOk_Click(object sender, RoutedEventArgs e) => _ = RecordProfileStepAsync(PrinterProfileTest.Step.FullPhotoNoCut, true);
    private void ServiceProfileFullBad_Click(object sender, RoutedEventArgs e) => _ = RecordProfileStepAsync(PrinterProfileTest.Step.FullPhotoNoCut, false);
    private void ServiceProfileStripsOk_Click(object sender, RoutedEventArgs e) => _ = RecordProfileStepAsync(PrinterProfileTest.Step.TwoStripsCut, true);
    private void ServiceProfileStripsBad_Click(object sender, RoutedEventArgs e) => _ = RecordProfileStepAsync(PrinterProfileTest.Step.TwoStripsCut, false);
}
