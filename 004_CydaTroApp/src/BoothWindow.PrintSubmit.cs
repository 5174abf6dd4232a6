/*
 * Runs print submissions on a background thread through the print coordinator. It then records
 * timing, the acknowledged result and a spooler-job watch, so later status queries can be answered
 * from the ledger and the watcher. Guest print settings and cut capability are derived from
 * printer facts and the effective cut configuration. CutGate publishes cut results to
 * CutCapabilityReport, which DriverCutFor reads back. A timer registers a recovery public key with
 * the backend and atomically writes the returned device binding. Remote commands are classified
 * and executed here, with UI-bound work marshalled through the Dispatcher.
 */
using CydaTro.Core.Offline;
using CydaTro.Core.Runtime;
using CydaTro.App.Printing;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Every path that does not throw returns a report; the states handled here are "rejected",
    /// "submitted", "conflict" and "uncertain", and staging failures become reports instead of
    /// exceptions.
    /// </summary>
    private async Task<PrintSubmitReport> SubmitPrintAsync(
        string requestId,
        string printer,
        string payloadSha256,
        string jobName,
        PrintKind kind,
        object payload,
        CancellationToken ct)
    {
        // While remote maintenance holds the spooler, the request is rejected before any lease,
        // in-flight count, trace or ledger ack is created.
        if (_remoteMaintenance.Held)
        {
            return new PrintSubmitReport(
                requestId, "rejected", null, printer, jobName,
                "maintenance_spooler_restart");
        }

        // The activity lease is disposed only when the method returns, so the print stays active
        // through logging, watching and the ack, not just the spooler call.
        using var lease = _activity.BeginPrint(DateTimeOffset.UtcNow);
        var trace = new PrintTimingTrace(requestId);
        trace.Mark("enqueue");

        // The increment is paired with the decrement in finally, so the counter balances even if
        // Submit throws; in that case the exception propagates after the trace is published, and
        // the log, watch and ack steps are skipped.
        Interlocked.Increment(ref _printSubmissionsInFlight);
        PrintSubmitReport report;
        try
        {
            // Het Windows-printersysteem en de lokale printerservice blokkeren bij
            // een onbereikbare backend minuten lang. Dat hoort NOOIT op de UI-thread:
            // de booth blijft bedienbaar, resultaat komt via Dispatcher terug.
            report = await Task.Run(() =>
            {
                AgentPayload agentPayload;
                try
                {
                    // Staging receives the spool directory and the driver signature from cached
                    // printer facts, which is null for an unknown printer; any exception becomes a
                    // rejected report such as "print_stage_failed:IOException".
                    agentPayload = CydaTro.Hardware.Printing.PrintAgentPayloads.ToAgent(
                        payload, CydaTro.Infrastructure.Storage.AppPaths.PrintSpoolDirectory,
                        _printerFacts.TryGet(printer)?.DriverSignature);
                }
                catch (Exception ex)
                {
                    return new PrintSubmitReport(
                        requestId, "rejected", null, printer, jobName,
                        "print_stage_failed:" + ex.GetType().Name);
                }

                // Marked just before the coordinator call, so the trace separates staging time
                // from agent and spooler time.
                trace.Mark("agent_request_sent");
                // ct reaches the coordinator, but Task.Run gets CancellationToken.None, so the
                // work item always starts and cancellation is left to Submit.
                return PrintCoordinator.Submit(
                    new PrintSubmission(requestId, printer, payloadSha256, jobName, kind, agentPayload),
                    ct);
            }, CancellationToken.None);
        }
        finally
        {
            Interlocked.Decrement(ref _printSubmissionsInFlight);
            // Marked in finally, so the trace is closed and published even when the background
            // work throws.
            trace.Mark("spooler_returned");
            PrintTimingTrace.Publish(trace);
        }

        AppendRuntimeLog($"Printtiming {requestId}: {trace.Describe()} (job {report.JobId?.ToString() ?? "-"})");

        var timingLine = PrintTimingTrace.Summarize(trace, report.JobId, report.State);
        var agent = PrintAgentClient.LastTiming;
        // LastTiming is shared state holding the most recent agent call; it is appended only when
        // its RequestId matches, so another submission's agent timing is never shown under this
        // request.
        if (agent?.RequestId == requestId)
        {
            timingLine += "\n" + agent.Describe();
        }
        var quality = PrintQualityGate.Last;
        // Quality levels map ok to goed, warn to matig, low to te laag and anything else to
        // onbekend; with no gate result, the line is empty.
        var qualityLine = quality is null
            ? ""
            : $"\nFotokwaliteit laatste strip: {quality.MinDpi} dpi ({quality.Level switch { "ok" => "goed", "warn" => "matig", "low" => "te laag", _ => "onbekend" }}). {quality.Reason}";
        // Queued on the dispatcher without awaiting, so returning the report does not wait for the
        // service text to update.
        _ = Dispatcher.InvokeAsync(() => ServicePrintTimingText.Text = timingLine + qualityLine);
        // A watch starts only when there is a job id and the state is submitted or uncertain;
        // rejected and conflict reports are never watched.
        if (report.JobId is { } jobId
            && report.State is "submitted" or "uncertain")
        {
            PrintWatcher.Watch(requestId, jobId, report.Printer ?? printer);
        }

        // The ack falls back to the requested printer name when the report names none, matching
        // the watch above.
        CydaTro.Core.Printing.LastPrintJobReport.Set(new CydaTro.Core.Printing.PrintJobAck(
            requestId,
            report.JobId,
            report.Printer ?? printer,
            report.State,
            report.Reason,
            DateTimeOffset.UtcNow,
            report.Fault));
        CountConfirmedPrint(printer, report.State, report.Duplicate);
        return report;
    }

    /// <summary>
    /// Overload without prerendered finishing and with cutting allowed; the applied finishing is
    /// discarded.
    /// </summary>
    private ResolvedPrintSettings ResolveGuestPrintSettings(string printerName, int requestedCopies) =>
        ResolveGuestPrintSettings(printerName, requestedCopies, null).Item1;

    /// <summary>
    /// withoutCut turns off both cutting and double strip. Otherwise Cut is true only for a
    /// non-blank mode other than off or none in any casing, so "OFF" gives false. DoubleStrip is
    /// true only when OutputsPerSheet returns 2. Colour correction defaults to true without printer
    /// config.
    /// </summary>
    private ValueTuple<ResolvedPrintSettings, AppliedFinishing> ResolveGuestPrintSettings(
        string printerName,
        int requestedCopies,
        PrerenderedFinishing? prerendered,
        bool withoutCut = false)
    {
        var printerApplication = PrinterFacts(printerName).Printer;
        var resolved = PhotoPrinterProfiles.Identify(
            printerName,
            printerApplication?.DriverName,
            printerApplication is not null);
        var cut = EffectiveCut();
        var mode = cut.CutMode;
        var request = new PrintRequestSettings
        {
            MediaLabel = null,
            Copies = requestedCopies,
            Cut = !withoutCut && !string.IsNullOrWhiteSpace(mode) && !string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase),
            ColorCorrection = _config.Printer?.ColorCorrect ?? true,
            DoubleStrip = !withoutCut
                && PrintPlan.OutputsPerSheet(cut.CutMode, _config.Printer?.DuplicateStrip ?? false) == 2,
            CutPaperName = cut.CutPaperName
        };
        // The resolved settings are passed through WindowsDriverRoute.Limit together with any
        // prerendered finishing before they are returned.
        return WindowsDriverRoute.Limit(PrintSettingsResolver.Resolve(resolved, request, printerApplication?.PaperSizes), prerendered);
    }

    private CutCapability CutGate(string printerName)
    {
        // On first use, PrintTicketCut.Apply is installed as the static driver cut applier unless
        // one is already set; every later call keeps the existing applier.
        if (WindowsPhotoPrinter.DriverCutApplier is null)
        {
            WindowsPhotoPrinter.DriverCutApplier = PrintTicketCut.Apply;
        }
        var facts = PrinterFacts(printerName);
        var printer = facts.Printer;
        var model = PrinterModelCatalog.Match(printerName, printer?.DriverName);
        var cut = EffectiveCut();
        var mode = cut.CutMode;
        var capability = CutCapabilityResolver.Resolve(
            model,
            printer?.PaperSizes,
            mode,
            _config.Printer?.DuplicateStrip ?? false,
            cut.CutPaperName,
            cut.DriverConfirmed,
            facts.Ticket);
        // Publishing here is what DriverCutFor reads, and the report holds one current printer and
        // capability, so each call replaces the previous printer's result.
        CutCapabilityReport.Set(printerName, capability);
        return capability;
    }

    /// <summary>
    /// Only "submitted" counts as accepted, including duplicates; "uncertain" does not.
    /// </summary>
    private static bool IsAccepted(PrintSubmitReport report) =>
        report.State == "submitted";

    /// <summary>
    /// The duplicate arm must precede the plain submitted arm. Every other state, including
    /// "uncertain", falls to the last arm, which shows the job id when known and says no automatic
    /// reprint happens.
    /// </summary>
    private static string DescribeGuestPrint(string printerName, PrintSubmitReport report) => report.State switch
    {
        "submitted" when report.Duplicate => $"Al eerder ingediend (job {report.JobId}); niet opnieuw geprint.",
        "submitted" => $"Spooler-job {report.JobId} aangemaakt op '{printerName}'. Fysieke afdruk niet bevestigd.",
        "conflict" => "Geweigerd: dit verzoek bestond al met andere inhoud of printer.",
        "rejected" => "Niet geprint: " + report.Reason + FaultText(report.Fault),
        _ => $"Uitkomst onbekend{(report.JobId is { } jobId ? $" (job {jobId})" : "")}: controleer de printer. Er wordt niet automatisch opnieuw geprint." + FaultText(report.Fault)
    };

    /// <summary>
    /// The time is formatted as HH:mm:ss with an escaped colon, followed by a literal Z; a null
    /// fault adds nothing.
    /// </summary>
    private static string FaultText(PrintFault? fault) => fault is null
        ? string.Empty
        : $" [{fault.Source} {fault.Code} {fault.AtUtc:HH\\:mm:ss}Z]";

    /// <summary>
    /// Reads the live printer inventory rather than the cached PrinterFacts and matches names
    /// case-insensitively; an unknown printer is still profiled, with a null driver.
    /// </summary>
    private string DescribeTestPrint(string printerName, PrintSubmitReport report)
    {
        var printer = new WindowsPrinterInventory().GetCurrent().Printers
            .FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase));
        var resolved = PhotoPrinterProfiles.Identify(printerName, printer?.DriverName, printer is not null);
        var lines = new List<string>
        {
            DescribeGuestPrint(printerName, report),
            $"Model: {resolved.Model} ({resolved.SupportLabel}). {resolved.Note}"
        };
        if (!string.IsNullOrWhiteSpace(printer?.DriverName))
        {
            lines.Add("Driver: " + printer.DriverName);
        }

        if (resolved.MediaSizes.Count > 0)
        {
            lines.Add("Formaten: " + string.Join(", ", resolved.MediaSizes.Select(size => size.Label)));
        }

        // Also republishes the cut capability for this printer as a side effect.
        var cut = CutGate(printerName);
        lines.Add(cut.Route switch
        {
            CutRoute.None => "Snijden: uit.",
            CutRoute.DriverPaper => "Snijden: via driverpapier '" + cut.CutPaperName + "' (driverinstelling gezet; fysieke snede niet bevestigd).",
            CutRoute.DriverToggle => "Snijden: via handmatig ingeschakelde driveroptie, door operator bevestigd (fysieke snede niet bevestigd).",
            CutRoute.TicketInjection => "Snijden: per opdracht automatisch gezet via driveroptie '" + cut.TicketFeature?.DisplayName + "' (fysieke snede niet bevestigd).",
            _ => "Snijden: geblokkeerd — " + cut.BlockText
        });
        lines.Add("Resterende media: niet uitleesbaar (geen geïmplementeerde vendorinterface).");
        lines.Add("Fysieke controle van de afdruk is nog nodig; dit is geen bewijs van een goede print.");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in order: id format, ledger entry, rejection, job id and printer, then watcher
    /// state; each exit returns an anonymous object carrying ok, state and reason.
    /// </summary>
    private object PrintJobStatusForOnline(string requestId)
    {
        if (!PrintRequestLedger.IsValidId(requestId))
        {
            return new { ok = false, state = "rejected", reason = "print_invalid_request" };
        }

        var request = PrintLedger.Find(requestId);
        if (request is null)
        {
            return new { ok = false, state = "unknown", reason = "print_request_unknown" };
        }

        if (request.State == PrintRequestState.Rejected)
        {
            return new { ok = false, state = "rejected", reason = request.Error, fault = request.Fault };
        }

        // Without a job id or printer name, the status cannot be traced to a spooler job, so it is
        // reported as uncertain along with the job name.
        if (request.JobId is not { } jobId || string.IsNullOrWhiteSpace(request.Printer))
        {
            return new { ok = false, state = "uncertain", reason = "print_job_id_unknown", jobName = request.JobName };
        }

        var monitored = PrintWatcher.Snapshot(requestId);
        // Without a watcher snapshot, a watch is started from the ledger's UpdatedUtc and the
        // answer is submitted with reason unknown; the next query will find the snapshot.
        if (monitored is null)
        {
            PrintWatcher.Watch(requestId, jobId, request.Printer, request.UpdatedUtc);
            return new { ok = true, state = "submitted", jobId, printer = request.Printer, changed = false, reason = "unknown" };
        }

        // The terminal states make ok false; every other state, Completed included, leaves ok
        // true, and only Completed reports physical confirmation.
        var terminal = monitored.State is MonitoredPrintState.Cancelled or MonitoredPrintState.Error or MonitoredPrintState.Deleted or MonitoredPrintState.Aborted or MonitoredPrintState.Restarted or MonitoredPrintState.JobGone;

        return new
        {
            ok = !terminal,
            state = PrintJobMonitor.Wire(monitored.State),
            jobId,
            printer = request.Printer,
            reason = monitored.Reason,
            fault = monitored.Fault,
            operatorMayReprint = monitored.OperatorMayReprint,
            changed = false,
            physicalConfirmation = monitored.State == MonitoredPrintState.Completed ? "confirmed" : "unknown"
        };
    }

    private void RefreshLastPrintJob()
    {
        try
        {
            // Reading the PrintWatcher property forces it to be created; a failure is logged by
            // exception type only and does not stop the rest of the refresh.
            _ = PrintWatcher;
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Printbewaking starten mislukt: " + ex.GetType().Name);
        }

        // The agent is prewarmed only when the activity snapshot shows zero pending prints.
        if (_activity.Snapshot(DateTimeOffset.UtcNow).PendingPrint == 0)
        {
            PrewarmPrintAgent(false);
        }

        RefreshCutCapability();
    }

    /// <summary>
    /// Returns silently when no printer is configured; otherwise cut resolution runs in the
    /// background, and failures are only logged.
    /// </summary>
    private void RefreshCutCapability()
    {
        var name = EffectivePrinterName();
        if (name is null)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                CutGate(name);
            }
            catch (Exception ex)
            {
                AppendRuntimeLog("Snijcapaciteit bepalen mislukt: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Returns the driver cut directive only when the last published report is for this printer,
    /// compared case-insensitively; otherwise it returns null, including before any CutGate call.
    /// </summary>
    private static bool? DriverCutFor(string printerName)
    {
        var reported = CutCapabilityReport.Current;
        return reported.Printer is { } name
            && reported.Capability is { } capability
            && string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase)
            ? capability.DriverCutDirective
            : null;
    }

    private void StartRecoveryRegistration()
    {
        // The first attempt runs after 20 seconds, then hourly; keeping the timer in a field keeps
        // it from being collected.
        _recoveryTimer = new System.Threading.Timer(
            _ => _ = RegisterRecoveryServiceAsync(),
            null,
            TimeSpan.FromSeconds(20),
            TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Exits quietly when the key file is missing, the trimmed key is not 43 characters, the
    /// response is unsuccessful or device_id is missing or empty; the catch swallows every failure,
    /// so the next tick simply retries.
    /// </summary>
    private static async Task RegisterRecoveryServiceAsync()
    {
        try
        {
            if (!File.Exists(RecoveryPaths.PublicKeyPath))
            {
                return;
            }

            var publicKey = (await File.ReadAllTextAsync(RecoveryPaths.PublicKeyPath, CancellationToken.None)).Trim();
            if (publicKey.Length != 43)
            {
                return;
            }

            var db = new LocalDatabase(null);
            await db.InitializeAsync(CancellationToken.None);
            var identity = new DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath, null);
            var credential = await new DeviceCredentialService(db, identity).GetOrCreateAsync(CancellationToken.None);
            var signer = new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null);
            var body = JsonSerializer.Serialize(new { public_key = publicKey });
            // The signature covers this exact body string and path, so the body sent below must be
            // the same string, and the request path must match the signed path.
            var signed = signer.Sign(credential.DeviceKey, HttpMethod.Post, "/api/public/booth/device/recovery-key", body, null, null);

            // Uses the resolved cloud base address when available and a fixed fallback otherwise,
            // with a 10-second timeout.
            using var http = new HttpClient
            {
                BaseAddress = CloudApiBase.Resolve() ?? new Uri("https://app.kiosk-backend.example"),
                Timeout = TimeSpan.FromSeconds(10)
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/public/booth/device/recovery-key");
            request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
            request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
            request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
            request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            using var doc = JsonDocument.Parse(responseText);
            if (!doc.RootElement.TryGetProperty("device_id", out var idElement)
                || idElement.GetString() is not { Length: > 0 } deviceId)
            {
                return;
            }

            var binding = JsonSerializer.Serialize(new { device_id = deviceId, base_url = "https://app.kiosk-backend.example" });
            // Writing to a temporary file and then moving it with overwrite replaces the binding
            // in one step, so a partial file is never left at the binding path.
            var tmp = RecoveryPaths.BindingPath + ".tmp";
            await File.WriteAllTextAsync(tmp, binding, CancellationToken.None);
            File.Move(tmp, RecoveryPaths.BindingPath, true);
        }
        catch
        {
        }
    }

    internal BoothActivitySnapshot ActivitySnapshot() => _activity.Snapshot(DateTimeOffset.UtcNow);

    internal bool PrintRequired
    {
        get
        {
            // An active print output in the experience settings forces a print requirement
            // whatever the printer mode is.
            if (_config.Experience?.Outputs.PrintActive ?? false)
            {
                return true;
            }

            // A null or empty mode, or off or none in any casing, means no print is required; here
            // a whitespace-only mode counts as required.
            var mode = _config.Printer?.Mode;
            return !string.IsNullOrEmpty(mode)
                && !string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Several aliases map to the same class, such as three restart names for AppRestart; any
    /// unlisted type is Unsupported.
    /// </summary>
    public RemoteCommandClass Classify(string type) => type switch
    {
        "camera_recheck" or "printer_recheck" or "logs_fetch"
            or "offline_prepare" or "sync_retry" or "payment_release" => RemoteCommandClass.Immediate,
        "config_refetch" => RemoteCommandClass.Config,
        "photo_test" or "print_test" or "service_menu_open" => RemoteCommandClass.WhenIdle,
        "app_force_restart" or "app_restart" or "restart_application" => RemoteCommandClass.AppRestart,
        "restart_device" or "machine_restart" => RemoteCommandClass.MachineRestart,
        "machine_shutdown" => RemoteCommandClass.MachineShutdown,
        _ => RemoteCommandClass.Unsupported
    };

    /// <summary>
    /// Handles only machine restart and shutdown; any other class throws not_os_action.
    /// </summary>
    public void ScheduleOs(RemoteCommandClass kind)
    {
        if (kind == RemoteCommandClass.MachineRestart)
        {
            RemoteCommandService.RestartMachine();
            return;
        }

        if (kind == RemoteCommandClass.MachineShutdown)
        {
            RemoteCommandService.ShutdownMachine();
            return;
        }

        throw new InvalidOperationException("not_os_action");
    }

    public void RestartApp()
    {
        // Invoke is synchronous, so the caller blocks until RestartApplication returns on the UI
        // thread.
        Dispatcher.Invoke((Action)RemoteCommandService.RestartApplication);
    }

    /// <summary>
    /// UI-bound commands run through Dispatcher.InvokeAsync, and Unwrap awaits the inner task.
    /// Restart and shutdown types have no case here and return unsupported; they go through
    /// ScheduleOs or RestartApp.
    /// </summary>
    public async Task<RemoteCommandOutcome> ExecuteAsync(RemoteCommandEnvelope command, CancellationToken ct)
    {
        switch (command.Type)
        {
            case "camera_recheck":
                return await Dispatcher.InvokeAsync(() => CameraRecheckAsync()).Task.Unwrap();
            case "printer_recheck":
                return PrinterRecheck();
            case "logs_fetch":
                return LogsFetch();
            case "offline_prepare":
            {
                // A null result means a prepare was already running. The outcome is taken from the
                // shared OfflinePrepareState, not from the returned value.
                var staged = await RunOfflinePrepareAsync("remote", true);
                var state = OfflinePrepareState.Current;
                var details = new Dictionary<string, object?>
                {
                    ["offline_ready"] = state.OfflineReady,
                    ["version"] = state.ReadyVersion,
                    ["reason"] = state.OfflineReady ? null : state.ErrorCode ?? state.ReadyReason,
                    ["explanation"] = state.OfflineReady ? null : ExplainOfflineCode(state.ErrorCode ?? state.ReadyReason, state.HttpStatus),
                    ["already_running"] = staged is null
                };
                return state.OfflineReady
                    ? RemoteCommandOutcome.Done(details)
                    : RemoteCommandOutcome.Failed(state.ErrorCode ?? state.ReadyReason ?? "offline_not_ready", details);
            }
            case "sync_retry":
            {
                // Requeues through the uploader returned first in the tuple, then kicks the
                // uploader so the requeued items are picked up.
                var requeued = await (await UploaderAsync()).Item1.RetryNowAsync(ct);
                KickUploader();
                return RemoteCommandOutcome.Done(new Dictionary<string, object?> { ["requeued"] = requeued });
            }
            case "payment_release":
                return await Dispatcher.InvokeAsync(() => ReleaseRetainedPaymentsAsync(ct)).Task.Unwrap();
            case "config_refetch":
            {
                // A missing remote command service throws instead of returning a Failed outcome.
                var service = _remoteCommandService ?? throw new InvalidOperationException("remote_service_unavailable");
                return RemoteCommandOutcome.Done(await service.RefetchAndApplyConfigAsync(ct));
            }
            case "service_menu_open":
                // Queued with BeginInvoke without waiting, so Done is returned as soon as the
                // prompt is scheduled.
                Dispatcher.BeginInvoke(new Action(ShowServicePinPrompt));
                return RemoteCommandOutcome.Done(new Dictionary<string, object?> { ["service_menu"] = "pin_prompt_shown" });
            case "photo_test":
                return await Dispatcher.InvokeAsync(() => PhotoTestAsync(command.CommandId, ct)).Task.Unwrap();
            case "print_test":
                return await Dispatcher.InvokeAsync(() => PrintTestAsync(command.CommandId, ct)).Task.Unwrap();
            default:
                return RemoteCommandOutcome.Failed("unsupported:" + command.Type, null);
        }
    }
}
