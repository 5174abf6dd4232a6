/*
 * Runs the booth's printer service tasks: calibration test prints with operator verdicts, checking
 * a test job and storing printer proof, choosing the effective printer and sending that choice to
 * Beheer, and sending print and pay settings as config patches. It also creates the print agent
 * client, spooler, submission coordinator and job watcher on first use. Service actions submit
 * through SubmitPrintAsync, and the watcher tracks each job by request id.
 * ConfirmTestJobAndRecordProofAsync polls that watcher and saves a proof keyed by profile hash and
 * printer fingerprint, which EvaluateStoredPrinterProof later reads back. Saving a new printer
 * choice clears _printerFacts, _agentHealth and _preparedPlan, then a forced prewarm fills them
 * again.
 */
using System.Windows;
using CydaTro.Hardware.Printing;
using CydaTro.Core.Printing;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;

namespace CydaTro.App;

/// <summary>
/// Service-menu versions of the printer task flows (ADR 0027): every operation
/// re-checks the audited grant between its steps and aborts once the menu was
/// closed — a step that started while open still completes, but nothing
/// dialog-interactive continues afterwards.
/// </summary>
public partial class BoothWindow
{
    /// <summary>
    /// Looks up the stored profile for the current queue and passes it to Record with this step's
    /// outcome and the current UTC time. Put then saves the returned profile, so each confirmation
    /// goes through one read-record-write cycle.
    /// </summary>
    private async Task RecordProfileStepAsync(CydaTro.Core.Printing.PrinterProfileTest.Step step, bool ok)
    {
        var key = await CurrentProfileKeyAsync();
        // If no printer key resolves, nothing is written; the operator only sees a message.
        if (key is not { } current)
        {
            ServiceProfileTestText.Text = "Geen printer gekozen; resultaat niet opgeslagen.";
            return;
        }
        var (queue, model, detail) = current;
        var profile = CydaTro.Core.Printing.PrinterProfileTest.Record(
            ProfileStore.Get(queue), queue, model, detail, step, ok, DateTimeOffset.UtcNow);
        ProfileStore.Put(profile);
        AppendRuntimeLog($"Printerprofiel {queue} ({model}): {step} = {(ok ? "goed" : "fout")} (operatorbevestiging).");
        // Refreshed after Put so the text shows the profile that was just saved.
        await RefreshProfileTestTextAsync();
    }

    /// <summary>
    /// Printerprofiel: drukt één 10x15-kalibratievel zonder snede op de gekozen
    /// printer; de operator beoordeelt daarna het resultaat.
    /// </summary>
    private void ServiceProfileFullTest_Click(object sender, RoutedEventArgs e) => RunPrinterServiceOpAsync(sender,
        t => ServicePrintResultText.Text = t,
        async grant =>
        {
            // Queues are loaded before the grant check because this await can take a while, and
            // the menu may close in the meantime.
            var printerQueues = await LoadPrinterQueuesAsync();
            var denied = ServiceActionBlock(grant);
            if (denied != null) { ServicePrintResultText.Text = DescribeServiceBlock(denied); return; }
            // Item1 of the identity tuple is the effective selection, and only it is used here.
            var identity = EffectivePrinterIdentity(printerQueues);
            var selection = identity.Item1;
            if (!selection.CanPrint || string.IsNullOrWhiteSpace(selection.Name))
            {
                ServicePrintResultText.Text = "Geen printbare printer: " + DescribeSelection(selection);
                return;
            }

            var printerName = selection.Name;
            // Settings are resolved for exactly one copy, matching the single calibration sheet.
            var resolved = ResolveGuestPrintSettings(printerName, 1);
            if (!PrintSettingsResolver.CanPrint(resolved.Profile))
            {
                // The resolver's Adjustments are joined with spaces to explain why the profile
                // can't print.
                ServicePrintResultText.Text = "Printer niet gereed: " + string.Join(" ", resolved.Adjustments);
                return;
            }
            // The id is "profile-full:" followed by the 32 hex digits of a new Guid ("n" format
            // has no dashes). It is also used as the job title suffix and request id.
            var id = $"profile-full:{Guid.NewGuid():n}";
            var bytes = PrintCalibrationImage.CreateJpeg("10x15 zonder snede");
            // The colon in the id is replaced by '-', because ':' is not allowed in Windows file
            // names: "profile-full:ab12…" becomes "torrinia-profile-full-ab12….jpg".
            var path = Path.Combine(Path.GetTempPath(), "torrinia-" + id.Replace(':', '-') + ".jpg");
            // The file is written before the try, so the finally only ever deletes a file that
            // already exists. Cancelling the lifetime token stops the write before the print is
            // submitted.
            await File.WriteAllBytesAsync(path, bytes, _remoteCommandLifetime.Token);
            try
            {
                // Checked again after the file write, since the menu may have closed while
                // awaiting it.
                if (!IsCurrentServiceOpening(grant)) return;
                var blocked = ServiceActionBlock(grant);
                if (blocked != null) { ServicePrintResultText.Text = DescribeServiceBlock(blocked); return; }
                // MediaName is left null when a cut-paper name was resolved; otherwise the media
                // label is used. DriverCut is false so the sheet comes out uncut, which the
                // operator is then asked to confirm.
                var submitted = await SubmitPrintAsync(
                    id, printerName, PrintPayloadHash.Of(bytes), "CydaTro profieltest " + id, PrintKind.Photo,
                    new PhotoPrintRequest
                    {
                        PrinterName = printerName, ImagePath = path,
                        Settings = new PhotoPrintSettings
                        {
                            Copies = 1, ScaleMode = PhotoScaleMode.Fit, MarginHundredthsInch = 0,
                            MediaName = resolved.CutPaperName != null ? null : resolved.Media?.Label,
                            RequireExactMediaName = false,
                            DriverCut = false, DoubleStrip = false,
                        },
                    },
                    _remoteCommandLifetime.Token);
                AppendRuntimeLog($"Profieltest 10x15 {id}: {submitted.State}.");
                // The log line above is written even if the menu has since closed; only the
                // on-screen result is skipped.
                if (!IsCurrentServiceOpening(grant)) return;
                ServicePrintResultText.Text = DescribeTestPrint(printerName, submitted)
                    + Environment.NewLine + "Controleer: één volledig vel, NIET doorgesneden. Tik daarna op '10x15 goed' of '10x15 fout'.";
            }
            finally
            {
                // Deletion errors are swallowed so that a locked temp file can't hide the print
                // result or the earlier exception.
                try { File.Delete(path); } catch { }
            }
        });

    /// <summary>
    /// Created on first access and cached in _printerProofStore, using the fixed proof path.
    /// </summary>
    private CydaTro.Infrastructure.Storage.PrinterProofStore ProofStore =>
        _printerProofStore ??= new CydaTro.Infrastructure.Storage.PrinterProofStore(
            CydaTro.Infrastructure.Storage.AppPaths.PrinterProofPath);

    /// <summary>
    /// The hash input is the queue plus six settings. Cut takes the effective cut mode and falls
    /// back to the profile's cut mode when that is null. Duplicate strip defaults to "0" and colour
    /// correction to "1" when printer config is absent. With no queue there is no hash.
    /// </summary>
    private string? CurrentPrinterProfileHash(string queue)
    {
        if (string.IsNullOrWhiteSpace(queue)) return null;
        var profile = _config.Config.Profile;
        return CydaTro.Core.Printing.PrinterProofEvaluator.ProfileHash(queue, new Dictionary<string, string>
        {
            ["print_mode"] = _config.Experience?.Outputs.PrintActive == true ? "print" : "off",
            ["format"] = profile.PrintFormat,
            ["cut"] = EffectiveCut().CutMode ?? profile.CutMode,
            ["duplicate_strip"] = (_config.Printer?.DuplicateStrip == true) ? "1" : "0",
            ["color_correct"] = (_config.Printer?.ColorCorrect ?? true) ? "1" : "0",
            ["orientation"] = _config.Config.Orientation,
        });
    }

    /// <summary>
    /// Looks up the queue in the live Windows printer inventory using exact, case-sensitive ordinal
    /// matching. It fingerprints name, driver and port, and returns null if the queue isn't
    /// installed or the inventory call throws.
    /// </summary>
    private static string? CurrentPrinterFingerprint(string queue)
    {
        if (string.IsNullOrWhiteSpace(queue)) return null;
        try
        {
            var also = new CydaTro.Hardware.Printing.WindowsPrinterInventory().GetCurrent().Printers
                .FirstOrDefault(item => string.Equals(item.Name, queue, StringComparison.Ordinal));
            return also == null ? null : CydaTro.Core.Printing.PrinterProofEvaluator.PrinterFingerprint(
                also.Name, also.DriverName, also.PortName);
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing device id is passed as an empty string. Profile hash and fingerprint are computed
    /// for the effective printer at this moment.
    /// </summary>
    private CydaTro.Core.Printing.PrinterProofStatus EvaluateStoredPrinterProof(bool printRequired)
    {
        var printer = EffectivePrinterName();
        return ProofStore.Evaluate(
            printRequired, _nayaxDeviceId ?? string.Empty, printer,
            CurrentPrinterProfileHash(printer), CurrentPrinterFingerprint(printer),
            DateTimeOffset.UtcNow);
    }

    private async Task<(CydaTro.Core.Printing.TestJobVerdict verdict,
        CydaTro.Core.Printing.PrinterProofCaptureResult capture, bool persisted, int? jobId)>
        ConfirmTestJobAndRecordProofAsync(
            string printerQueue, string requestId, int startDocJobId, CancellationToken ct)
    {
        // jobId starts as the StartDoc job id and nothing in this method changes it; it is
        // returned so callers report the same id that was classified.
        int? jobId = startDocJobId;
        var started = DateTimeOffset.UtcNow;
        // The job is registered with the watcher first, so the snapshots polled below refer to
        // this request.
        PrintWatcher.Watch(requestId, startDocJobId, printerQueue, started);
        TestJobVerdict verdict;
        while (true)
        {
            // A request without a snapshot counts as Unknown, which is treated as still pending.
            var state = PrintWatcher.Snapshot(requestId)?.State ?? MonitoredPrintState.Unknown;
            // Terminal states map to a fault word ("printed" for a completed job); pending states
            // map to an empty string.
            var fault = state switch
            {
                MonitoredPrintState.Completed => "printed",
                MonitoredPrintState.PaperOut => "paper out",
                MonitoredPrintState.Offline => "offline",
                MonitoredPrintState.Error => "error",
                MonitoredPrintState.Deleted => "deleted",
                _ => string.Empty,
            };
            var jobPending = state is MonitoredPrintState.Unknown or MonitoredPrintState.Queued
                or MonitoredPrintState.Printing or MonitoredPrintState.Retained;
            // The timeout flag turns true once elapsed time exceeds TestJobConfirmTimeout. The
            // loop repeats every 2 seconds until Classify returns anything but Pending, and
            // cancelling ct throws out of the delay.
            verdict = CydaTro.Core.Printing.TestJobConfirmationRules.Classify(
                jobId, fault, jobPending, false, DateTimeOffset.UtcNow - started > TestJobConfirmTimeout);
            if (verdict.Confirmation != CydaTro.Core.Printing.TestJobConfirmation.Pending) break;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        // The selected queue and the queue the job ran on are passed separately, so the capture
        // can see when the test ran on a different printer than the effective one.
        var capture = CydaTro.Core.Printing.PrinterProofCapture.TryCreate(
            new CydaTro.Core.Printing.PrinterProofCaptureFacts
            {
                DeviceId = _nayaxDeviceId ?? string.Empty,
                SelectedQueue = EffectivePrinterName(),
                JobQueue = printerQueue, JobId = jobId, JobVerdict = verdict,
                ProfileHash = CurrentPrinterProfileHash(printerQueue),
                PrinterFingerprint = CurrentPrinterFingerprint(printerQueue),
                ObservedAtUtc = DateTimeOffset.UtcNow,
                RecordedBy = "booth_test_print",
            });
        // persisted is true only when a proof was created and the store reports a successful save.
        var persisted = capture.Proof != null && ProofStore.Save(capture.Proof);
        // On failure the status reads as the lowercase confirmation name, a colon, then the
        // capture reason; it falls back to an empty status if none existed yet.
        CydaTro.Core.Operator.BoothOperatorStatus.Update(previous =>
            (previous ?? CydaTro.Core.Operator.BoothOperatorStatus.Empty()) with
            {
                LastPrintTest = persisted
                    ? "proof_recorded"
                    : verdict.Confirmation.ToString().ToLowerInvariant() + ":" + capture.Reason,
                LastPrintTestAt = DateTimeOffset.UtcNow,
            });
        return (verdict, capture, persisted, jobId);
    }

    /// <summary>
    /// Eén waarheid over "welke printer geldt" (PrinterSelectionPolicy).
    /// </summary>
    internal CydaTro.Core.Printing.EffectivePrinterSelection EffectivePrinterSelection(
        IReadOnlyCollection<string>? installedQueues = null)
    {
        // The pending local choice and its unreadable flag are reloaded from disk on every call.
        // PrinterSelectionPolicy weighs them against the admin-configured name and desired
        // version.
        var loaded = PrinterSelectionStore.Load();
        return CydaTro.Core.Printing.PrinterSelectionPolicy.Resolve(
            _config.Printer?.SelectedName, _config.DesiredVersion, loaded.Pending, loaded.Unreadable,
            installedQueues);
    }

    /// <summary>
    /// No installed-queue list is passed, so Resolve gets null for it.
    /// </summary>
    internal string? EffectivePrinterName() => EffectivePrinterSelection().Name;

    /// <summary>
    /// Het instellingenscherm (ADR 0030): sla een servicekeuze voor de printer
    /// lokaal op en stuur die automatisch ter bevestiging naar Beheer — de
    /// bediener typt geen versienummer.
    /// </summary>
    internal CydaTro.Core.Printing.EffectivePrinterSelection SaveServicePrinterSelection(string printerName)
    {
        // The trimmed name is stored with the config version it was based on and the admin name it
        // replaces. SyncPrinterSelectionToBeheerAsync later reads back this version and the
        // timestamp.
        PrinterSelectionStore.Save(new CydaTro.Core.Printing.PendingPrinterSelection(
            printerName.Trim(), _config.DesiredVersion, _config.Printer?.SelectedName,
            DateTimeOffset.UtcNow, "service_menu"));
        // Cached facts and the plan for the previous printer are dropped before the new choice
        // takes effect.
        InvalidatePreparedPrinter();
        // Not awaited: this method returns before Beheer answers, and the sync adds its outcome to
        // the status text later.
        SyncPrinterSelectionToBeheerAsync();
        // Re-resolved after saving, so the caller sees the new pending choice as policy evaluates
        // it.
        return EffectivePrinterSelection();
    }

    private void EnsurePrintSettingsOptions()
    {
        // The combo boxes are filled once; later calls just return.
        if (ServiceCopiesComboBox.Items.Count > 0) return;
        // Entries for 1 to 4 copies; index 0 is one copy, and the send handler adds 1 to the
        // index.
        for (var copies = 1; copies <= 4; copies++)
            ServiceCopiesComboBox.Items.Add($"{copies} kopie{(copies == 1 ? "" : "ën")}");
        foreach (var mode in CutModeOptions) ServiceCutModeComboBox.Items.Add(mode.Item2);
        ServiceCopiesComboBox.SelectedIndex = 0;
        ServiceCutModeComboBox.SelectedIndex = 0;
    }

    private async void ServiceSendPrintSettings_Click(object sender, RoutedEventArgs e)
    {
        EnsurePrintSettingsOptions();
        // Without a selection in both boxes, nothing is sent.
        if (ServiceCopiesComboBox.SelectedIndex < 0 || ServiceCutModeComboBox.SelectedIndex < 0) return;
        var baseVersion = _config.DesiredVersion;
        if (string.IsNullOrWhiteSpace(baseVersion))
        {
            ServicePrintSettingsText.Text = "Nog geen configuratie van Beheer ontvangen; opslaan kan pas na koppelen.";
            return;
        }
        // Example: copy index 2 sends print_copies = 3. The cut mode index selects the value
        // (Item1) from CutModeOptions, whose labels (Item2) fill the box.
        var changes = new Dictionary<string, object?>
        {
            ["print_copies"] = ServiceCopiesComboBox.SelectedIndex + 1,
            ["print_cut_mode"] = CutModeOptions[ServiceCutModeComboBox.SelectedIndex].Item1,
        };
        // Disabled during the await so a second tap can't send a duplicate patch; the finally
        // re-enables it.
        ServiceSendPrintSettingsButton.IsEnabled = false;
        ServicePrintSettingsText.Text = "Bezig… naar Beheer sturen";
        try
        {
            // Each send gets a fresh change id: "svc-print-" plus the first 24 hex characters of a
            // new Guid.
            var result = await SendConfigPatchAsync(baseVersion,
                "svc-print-" + Guid.NewGuid().ToString("N")[..24], changes);
            // Any status other than "stored" is shown as a conflict.
            ServicePrintSettingsText.Text = result.Status == "stored"
                ? $"Opgeslagen in Beheer (versie {result.DesiredVersion ?? "?"}). De booth past het toe zodra "
                  + "de configsync binnen is."
                : "Conflict: Beheer heeft intussen een nieuwere instelling. Wacht op de nieuwe configuratie en probeer opnieuw.";
        }
        catch (Exception ex)
        {
            ServicePrintSettingsText.Text = $"Niet opgeslagen ({ex.GetType().Name}). Controleer internet en probeer opnieuw.";
        }
        finally { ServiceSendPrintSettingsButton.IsEnabled = true; }
    }

    private void ServiceIssueFree_Click(object sender, RoutedEventArgs e) => SendIssueModeAsync("free");
    private void ServiceIssuePaid_Click(object sender, RoutedEventArgs e) => SendIssueModeAsync("paid");

    /// <summary>
    /// Follows the same patch pattern as the print settings, with one pay_mode key and its own
    /// "svc-pay-" change id.
    /// </summary>
    private async Task SendIssueModeAsync(string mode)
    {
        var baseVersion = _config.DesiredVersion;
        if (string.IsNullOrWhiteSpace(baseVersion))
        {
            ServiceIssueText.Text = "Nog geen configuratie van Beheer ontvangen; opslaan kan pas na koppelen.";
            return;
        }
        // Both buttons are disabled together, so neither mode can be sent while a request is in
        // flight.
        ServiceIssueFreeButton.IsEnabled = ServiceIssuePaidButton.IsEnabled = false;
        ServiceIssueText.Text = "Bezig… naar Beheer sturen";
        try
        {
            var result = await SendConfigPatchAsync(baseVersion,
                "svc-pay-" + Guid.NewGuid().ToString("N")[..24],
                new Dictionary<string, object?> { ["pay_mode"] = mode });
            ServiceIssueText.Text = result.Status == "stored"
                ? $"{(mode == "free" ? "Vrije uitgifte" : "Betalen")} opgeslagen in Beheer (versie "
                  + $"{result.DesiredVersion ?? "?"}). De booth past het toe na de configsync."
                : "Conflict: Beheer heeft intussen een nieuwere instelling. Wacht op de nieuwe configuratie en probeer opnieuw.";
        }
        catch (Exception ex)
        {
            ServiceIssueText.Text = $"Niet opgeslagen ({ex.GetType().Name}). Controleer internet en probeer opnieuw.";
        }
        finally { ServiceIssueFreeButton.IsEnabled = ServiceIssuePaidButton.IsEnabled = true; }
    }

    /// <summary>Verstuurt een opgeslagen, nog niet bevestigde servicekeuze als
    /// configwijziging naar Beheer. Faalt: lokale keuze blijft.</summary>
    internal async Task SyncPrinterSelectionToBeheerAsync()
    {
        // Returns without sending if there is no pending choice or it lacks the config version it
        // was based on.
        var pending = PrinterSelectionStore.Load().Pending;
        if (pending == null || string.IsNullOrWhiteSpace(pending.BaseDesiredVersion)) return;
        // Eén wijziging per opgeslagen keuze: de id is afgeleid van de keuze zelf.
        var changeId = "svc-" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(pending.Name + "|" + pending.BaseDesiredVersion + "|" +
                pending.CreatedAt.ToUnixTimeMilliseconds()))).Substring(0, 32).ToLowerInvariant();
        string message;
        try
        {
            // The change id is the first 32 hex characters, lowercased, of a SHA-256 over name,
            // base version and creation time in milliseconds. Re-sending the same stored choice
            // therefore repeats the same id.
            var result = await SendConfigPatchAsync(pending.BaseDesiredVersion, changeId,
                new Dictionary<string, object?> { ["printer_name"] = pending.Name });
            message = result.Status == "stored"
                ? $"Naar Beheer gestuurd (versie {result.DesiredVersion ?? "?"}); wacht op bevestiging via configsync."
                : "Conflict: Beheer heeft intussen een nieuwere instelling. Lokale keuze blijft tot Beheer die vervangt.";
        }
        catch (Exception ex)
        {
            message = $"Nog niet naar Beheer gestuurd ({ex.GetType().Name}); lokale keuze blijft gelden.";
        }
        try
        {
            // Marshalled through the window's dispatcher. It appends rather than replaces, so each
            // sync adds another " · " segment to the selection text.
            await Dispatcher.InvokeAsync(() => ServicePrinterSelectionText.Text += " · " + message);
        }
        catch
        {
            // Het servicemenu kan ondertussen gesloten zijn; het bericht is niet kritiek.
        }
    }

    /// <summary>
    /// Formats "Name (source, state)" plus an optional pending note. Example: with no name, source
    /// or state, the result reads "Niet ingesteld (niet ingesteld, niet ingesteld)".
    /// </summary>
    internal static string DescribeSelection(CydaTro.Core.Printing.EffectivePrinterSelection s)
    {
        var source = s.Source switch
        {
            CydaTro.Core.Printing.PrinterSelectionSource.AdminConfig => "Beheer",
            CydaTro.Core.Printing.PrinterSelectionSource.LocalPending => "lokale servicekeuze (nog niet door Beheer bevestigd)",
            _ => "niet ingesteld",
        };
        var state = s.State switch
        {
            CydaTro.Core.Printing.PrinterSelectionState.Available => "beschikbaar",
            CydaTro.Core.Printing.PrinterSelectionState.NeedsChange => "ONTBREEKT — sluit de printer aan of kies bewust een andere",
            CydaTro.Core.Printing.PrinterSelectionState.Unknown => "status onbekend",
            _ => "niet ingesteld",
        };
        var pending = s.PendingStatus switch
        {
            "superseded_by_admin" => $" · lokale keuze '{s.PendingName}' vervallen: Beheer stuurde een nieuwere instelling",
            "unreadable" => " · lokale keuze onleesbaar, Beheer geldt",
            _ => "",
        };
        return $"{s.Name ?? "Niet ingesteld"} ({source}, {state}){pending}";
    }

    /// <summary>Laatste verbindingsfout van de printagent.</summary>
    private string? PrintAgentConnectError => _printAgent?.LastError;

    /// <summary>
    /// Created once and cached in _printAgent. The pipe name comes from the current Windows user's
    /// SID, falling back to the user name, so the app and an agent started as the same user connect
    /// to the same pipe.
    /// </summary>
    private CydaTro.Core.Printing.Agent.PrintAgentClient PrintAgent
    {
        get
        {
            return _printAgent ??= new CydaTro.Core.Printing.Agent.PrintAgentClient(
                ct => PrintAgentPipe.ConnectAsync(
                    CydaTro.Core.Printing.Agent.PrintAgentProtocol.PipeName(
                        System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                        ?? Environment.UserName), ct));
        }
    }

    /// <summary>
    /// On a cache miss it starts a prewarm and returns all-null facts at once instead of waiting
    /// for the agent.
    /// </summary>
    private PreparedPrinterFacts PrinterFacts(string printerName)
    {
        var prepared = _printerFacts.TryGet(printerName);
        if (prepared != null) return prepared;
        PrewarmPrintAgent();
        return new PreparedPrinterFacts(null, null, null, null, null);
    }

    /// <summary>
    /// A printer counts as prepared only when cached facts exist and include printer details.
    /// </summary>
    private bool PrinterPrepared(string printerName)
        => !string.IsNullOrWhiteSpace(printerName)
           && _printerFacts.TryGet(printerName)?.Printer != null;

    /// <summary>
    /// Start the background agent + warm printer facts while the guest is
    /// elsewhere, so session paper switches do not block on driver state checks.
    /// </summary>
    private void PrewarmPrintAgent(bool force = false)
    {
        // Unless forced, prewarm is skipped while the guest flow owns the screen and printing is
        // explicitly off; a null PrintActive does not skip.
        if (!force && NativeGuestOwned && _config.Experience?.Outputs.PrintActive == false) return;
        // The exchange lets one prewarm run at a time; the continuation resets the flag when the
        // task ends, whether or not it failed.
        if (Interlocked.Exchange(ref _agentPrepareRunning, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { EnsurePrintAgentProcess(); } catch { }
            try { _agentHealth = await PrintAgent.HealthAsync(); } catch { _agentHealth = null; }
            var prepared = ConnectionState;
            // Up to 30 rounds with 300 ms pauses. The loop stops early when the agent is Ready,
            // needs operator action, or facts for the effective printer appear.
            for (var attempt = 0; attempt < 30 && prepared.Affordance != CydaTro.Core.Printing.Agent.AgentPreparationAffordance.Ready
                                                  && !prepared.RequiresOperatorAction; attempt++)
            {
                RefreshPreparedPrinter(force);
                if (PrinterPrepared(EffectivePrinterName()?.Trim() ?? "")) break;
                if (PreparedPrinterIsReady) break;
                if (_printerFacts.TryGet(EffectivePrinterName()?.Trim() ?? "") != null) break;
                await Task.Delay(TimeSpan.FromMilliseconds(300)).ConfigureAwait(false);
            }
            // Readiness is signalled after the loop whatever the outcome, then the session plan is
            // rebuilt from whatever facts were found.
            _printerFacts.SignalInitialReadiness();
            BuildPreparedPlan();
        }).ContinueWith(_ => Interlocked.Exchange(ref _agentPrepareRunning, 0));
    }

    /// <summary>
    /// Start the print agent as the booth user if it is not running. Same
    /// principal as the app, so the per-user named pipe is reachable.
    /// </summary>
    private bool EnsurePrintAgentProcess()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Within 30 seconds of the last launch attempt, no new process is started.
            if (now - _agentLaunchAt < TimeSpan.FromSeconds(30))
            {
                return false;
            }

            // If any process with the agent's name is already running, no new one is started.
            if (Process.GetProcessesByName("CydaTro.PrintAgent").Length > 0)
            {
                return false;
            }

            var exe = Path.Combine(AppContext.BaseDirectory, "CydaTro.PrintAgent.exe");
            if (!File.Exists(exe))
            {
                AppendRuntimeLog("PrintAgent-programma ontbreekt in de installatiemap.");
                return false;
            }
            // The launch time is recorded before Process.Start, so a failing start still triggers
            // the 30-second wait.
            _agentLaunchAt = now;
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            AppendRuntimeLog("PrintAgent gestart door de boothapp (zelfde gebruiker).");
            return true;
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("PrintAgent starten mislukt: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Prepares the session print plan for the effective printer.</summary>
    private void BuildPreparedPlan()
    {
        // Without an effective printer or cached printer details, the plan is cleared rather than
        // left pointing at another queue.
        var printer = EffectivePrinterName();
        var facts = printer == null ? null : _printerFacts.TryGet(printer);
        if (facts?.Printer == null)
        {
            _preparedPlan = null;
            return;
        }
        try
        {
            // The media name prefers the cut-paper name over the media label, unlike the
            // calibration print, which drops media when a cut-paper name exists.
            var resolved = ResolveGuestPrintSettings(printer, 1);
            var cut = CutGate(printer);
            _preparedPlan = new CydaTro.Core.Printing.Agent.PreparedSessionPrintPlan
            {
                Queue = printer,
                DriverName = facts.Printer.DriverName,
                DriverSignature = facts.DriverSignature ?? string.Empty,
                MediaName = resolved.CutPaperName ?? resolved.Media?.Label,
                Copies = resolved.Copies,
                DoubleStrip = resolved.DoubleStrip,
                CutRoute = cut.Route.ToString(),
                CutDirective = cut.DriverCutDirective,
                PreparedAt = DateTimeOffset.UtcNow,
                Generation = _printerFacts.Generation,
            };
        }
        catch (Exception ex)
        {
            // On failure _preparedPlan keeps whatever value it had before this call.
            AppendRuntimeLog("Printplan voorbereiden mislukt: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Local caches are cleared synchronously. The agent is then told to invalidate in the
    /// background before a forced prewarm, which runs even when printing is off.
    /// </summary>
    private void InvalidatePreparedPrinter()
    {
        _printerFacts.Invalidate();
        _agentHealth = null;
        _preparedPlan = null;
        _ = Task.Run(async () =>
        {
            await PrintAgent.InvalidateAsync();
            PrewarmPrintAgent(force: true);
        });
        RefreshCutCapability();
    }

    /// <summary>
    /// The spooler sends spooling through the agent client and is cached after first use.
    /// </summary>
    private IPrintSpooler PrintSpooler =>
        _printSpooler ??= new CydaTro.Core.Printing.Agent.AgentPrintSpooler(PrintAgent);

    private PrintSubmissionCoordinator PrintCoordinator
    {
        get
        {
            // Shares the _printInit lock with the watcher getter, so neither is created twice by
            // concurrent callers.
            lock (_printInit) return _printCoordinator ??= new PrintSubmissionCoordinator(PrintLedger, PrintSpooler);
        }
    }

    private PrintJobWatcher PrintWatcher
    {
        get
        {
            lock (_printInit)
            {
                if (_printWatcher != null) return _printWatcher;
                // Until agent health is known, the spooler is assumed to be running. Each job
                // update is stored as the last print job report.
                _printWatcher = new PrintJobWatcher(
                    PrintSpooler,
                    () => _agentHealth?.SpoolerRunning ?? true,
                    null,
                    (requestId, job) => LastPrintJobReport.Set(new PrintJobAck(
                        requestId, job.JobId, job.Printer, PrintJobMonitor.Wire(job.State),
                        job.Reason, job.UpdatedUtc, job.Fault)));
                // Jobs recorded in the ledger are resumed before the loop starts, so unfinished
                // prints are tracked after a restart.
                _printWatcher.ResumeFrom(PrintLedger);
                _printWatcher.StartLoop();
                // Paper work counts as active while the watcher has jobs or the
                // booth activity monitor reports pending prints.
                var watcher = _printWatcher;
                // The closure captures the local watcher instance. The shared media coordinator
                // then treats paper work as active while jobs are tracked or the activity monitor
                // reports pending prints.
                PrinterMediaCoordinator.Shared.PrintWorkActive = () =>
                    watcher.HasActiveJobs || _activity.Snapshot(DateTimeOffset.UtcNow).PendingPrint > 0;
                return _printWatcher;
            }
        }
    }
}
