/*
 * Turns a configured Cash2 keystroke into a booked cash payment, and supervises the external
 * keystroke program that produces it. ApplyCi2KeystrokeConfig picks one of three intake paths: a
 * terminal keyboard device, a key pressed in this window, or a one-second polling timer. Key
 * presses and retries go through Ci2KeyPressAsync, which serializes on _ci2KeyLock. It journals a
 * receipt, verifies the enrolled owner and unpair epoch, and commits through a booking coordinator
 * that also queues a pulse outbox entry. A two-second dispatcher tick launches, counts failures
 * for and blocks or unblocks the vendor program. The diagnostic and title helpers read the shared
 * state that all these paths update.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using CydaTro.Core.Config;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Storage;
using CydaTro.Infrastructure.Networking;
using Microsoft.Data.Sqlite;
using CydaTro.Infrastructure.Printing;
using Microsoft.Win32;
using SysPath = System.IO.Path;

namespace CydaTro.App;
public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Tears down every intake path first, so that only the path chosen below is left running. The
    /// evidence flag is cleared so that nothing is accepted until the historical guard passes again
    /// in Ci2KeyPressAsync.
    /// </summary>
    private void ApplyCi2KeystrokeConfig(Ci2Config cfg)
    {
        _ci2KsTimer?.Dispose(); _ci2KsTimer = null;
        StopTerminalKeyboard();
        _ci2KsConfig = cfg.KeystrokeEnabled ? cfg : null;
        _ci2EvidenceReady = false;
        // The receiver title timer only serves the in-window key source. For any other case it is
        // stopped and the title is reset once.
        if (_ci2KsConfig is null || cfg.KeystrokeSource != "key")
        {
            _ci2ReceiverTimer?.Stop();
            UpdateCi2KeystrokeReceiverTitle();
        }
        if (_ci2KsConfig is null) { StopCi2KeystrokeProgramSupervisor(); return; }
        // A terminal keyboard bypasses the external program completely. Pending receipts are
        // retried straight away, so a journaled but uncommitted payment is not left waiting for
        // the next press.
        if (cfg.TerminalKeyboardPath is not null)
        {
            StopCi2KeystrokeProgramSupervisor();
            StartTerminalKeyboard(cfg);
            _ = Ci2KeyRetryPendingAsync();
            return;
        }
        StartCi2KeystrokeProgramSupervisor();
        if (cfg.KeystrokeSource == "key")
        {
            StartCi2ReceiverTimer();
            _ = Ci2KeyRetryPendingAsync();
            return;
        }
        // Any enabled source other than "key" or a terminal keyboard is polled every second.
        // Overlapping ticks are dropped in Ci2KeystrokeTickAsync.
        _ci2KsTimer = new System.Threading.Timer(
            _ => _ = Ci2KeystrokeTickAsync(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    /// <summary>
    /// Legacy state file; Cash2HistoricalGuardAsync quarantines its contents and blocks intake
    /// while it exists.
    /// </summary>
    private static string Ci2KeyStatePath => Path.Combine(AppPaths.DataDirectory, "ci2-keystroke-keyseq.txt");

    /// <summary>
    /// Only an exact, non-repeated match of the configured key with no modifiers counts. The event
    /// is marked handled even when the receiver then rejects it, so the key never reaches other
    /// handlers.
    /// </summary>
    private void Ci2Keystroke_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        Ci2Config? cfg = _ci2KsConfig;
        if (cfg is not { KeystrokeSource: "key", KeystrokeKey: not null } ||
            Keyboard.Modifiers != ModifierKeys.None) return;
        if (e.IsRepeat || !Ci2KeystrokeKey.Matches(cfg.KeystrokeKey,
                Ci2KeystrokeKey.EffectiveWpfName(e.Key.ToString(), e.SystemKey.ToString()))) return;
        e.Handled = true;
        _ci2KeyLastAt = DateTimeOffset.UtcNow;
        _ci2KeyLastName = cfg.KeystrokeKey;
        // A null reject reason means accepted. Otherwise the reason is kept for diagnostics and
        // written to the runtime log.
        string? ignored = Ci2KeystrokeReceiver.RejectReason(Ci2ReceiverState(cfg));
        _ci2KeyLastResult = ignored is null ? "accepted" : "ignored:" + ignored;
        string verdict = ignored is null
            ? "Keystroke-toets " + cfg.KeystrokeKey + " ontvangen: betaalde " +
              (cfg.KeystrokeTrigger == "print" ? "print" : "sessie") + "."
            : "Keystroke-toets " + cfg.KeystrokeKey + " genegeerd: " + ignored + ".";
        AppendRuntimeLog(verdict);
        if (ignored is null) _ = Ci2KeyPressAsync(cfg);
    }

    /// <summary>
    /// A new journal object is created on each access, all over the same NativeDatabase.
    /// </summary>
    private Ci2KeystrokeJournal Cash2Journal => new(NativeDatabase);
    private Ci2KeystrokeFacts Cash2Facts(Ci2Config cfg, string source) => new(_config, cfg, source);

    /// <summary>
    /// The owner stamped into the receipt's facts must be complete and equal to the current config.
    /// After the await, the freshly captured database owner must be enrolled and equal to both the
    /// receipt and _config again, because the config can change during the await. Any exception
    /// counts as not verified.
    /// </summary>
    private async Task<bool> VerifyCash2ReceiptAsync(Ci2KeystrokeReceipt receipt)
    {
        LocalDeviceConfig c = receipt.Facts.Owner;
        LocalDeviceConfig current = _config;
        if (ServerUnpairPending || string.IsNullOrEmpty(c.OwnerTenantId) ||
            string.IsNullOrEmpty(c.OwnerDeviceId) || string.IsNullOrEmpty(c.OwnerEnrollmentId) ||
            c.OwnerTenantId != current.OwnerTenantId || c.OwnerDeviceId != current.OwnerDeviceId ||
            c.OwnerEnrollmentId != current.OwnerEnrollmentId) return false;
        try
        {
            ConfigRequestOwner owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase);
            return !ServerUnpairPending && owner.Status == "enrolled" &&
                owner.Tenant == c.OwnerTenantId && owner.Device == c.OwnerDeviceId &&
                owner.Enrollment == c.OwnerEnrollmentId && _config.OwnerTenantId == owner.Tenant &&
                _config.OwnerDeviceId == owner.Device && _config.OwnerEnrollmentId == owner.Enrollment;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each legacy file that exists is moved into quarantine together with its full text.
    /// Afterwards, true is returned only if neither file still exists; otherwise evidence is
    /// withdrawn and an error is set.
    /// </summary>
    private async Task<bool> Cash2HistoricalGuardAsync()
    {
        foreach (string legacy in new[] { Ci2KeyStatePath, Ci2KsStatePath })
            if (File.Exists(legacy)) await Cash2Journal.QuarantineAsync(
                legacy + ":" + await File.ReadAllTextAsync(legacy),
                "Cash2: historische invoer zonder koppeling, handmatige controle nodig");
        _ci2Quarantined = await Cash2Journal.QuarantineCountAsync();
        if (File.Exists(Ci2KeyStatePath) || File.Exists(Ci2KsStatePath))
        {
            _ci2EvidenceReady = false;
            _ci2Error = "Cash2: historische invoer zonder koppeling bewaard; controle nodig";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The unpair epoch is captured once. Verification, outbox enqueue and the owner assertion each
    /// compare against it, so an unpair that happens during the commit makes the commit fail or
    /// throw instead of booking under an old owner.
    /// </summary>
    private async Task<bool> CommitCash2ReceiptAsync(Ci2KeystrokeReceipt receipt)
    {
        long epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        bool ok = await new Ci2KeystrokeBookingCoordinator(Cash2Journal,
            async r => await VerifyCash2ReceiptAsync(r) && epoch == EnrollmentStateStore.CurrentUnpairEpoch,
            CashBookAsync,
            r =>
            {
                LocalDeviceConfig o = r.Facts.Owner;
                if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending ||
                    o.OwnerTenantId != _config.OwnerTenantId || o.OwnerDeviceId != _config.OwnerDeviceId ||
                    o.OwnerEnrollmentId != _config.OwnerEnrollmentId) return false;
                // The outbox key comes from "ci2:" plus the receipt key with sequence 0, so
                // committing the same receipt again reaches the same entry. The checked cast
                // throws if the cents do not fit in an int.
                var e = new NayaxPulseOutboxEntry
                {
                    Key = NayaxPulseOutbox.KeyOf("ci2:" + r.Key, 0), BridgeSession = "ci2:" + r.Key, Sequence = 0,
                    AmountCents = checked((int)r.Cents), ObservedAtMs = r.ObservedAtMs,
                    Source = r.Facts.Payment.TerminalKeyboardPath is null ? "ci2" : "usb-terminal-key",
                    DevicePath = r.Facts.Payment.TerminalKeyboardPath, TerminalKey = r.Facts.Payment.KeystrokeKey,
                    OwnerTenant = o.OwnerTenantId, OwnerDevice = o.OwnerDeviceId, OwnerEnrollment = o.OwnerEnrollmentId,
                    ConfigHash = o.ConfigFingerprint
                };
                var existing = PulseOutbox().Get(e.Key);
                // An existing entry is reused only when its owner fields and amount match. For
                // example, an entry stored for 200 cents rejects a receipt of 250 cents.
                if (existing is not null && (existing.OwnerTenant != e.OwnerTenant || existing.OwnerDevice != e.OwnerDevice ||
                    existing.OwnerEnrollment != e.OwnerEnrollment || existing.AmountCents != e.AmountCents)) return false;
                if (existing is null && !PulseOutbox().Record(e)) return false;
                EnsureNayaxOutboxLoop();
                // The send is fire-and-forget; the entry is already stored for the outbox loop to
                // pick up.
                _ = SendNayaxPulseAsync(existing ?? e, true, false);
                return true;
            }, (r, c) =>
            {
                if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                    throw new InvalidOperationException("cash2_owner_changed");
                Ci2KeystrokeJournal.AssertCashOwner(r, c);
            }).CommitAsync(receipt);
        _ci2Quarantined = await Cash2Journal.QuarantineCountAsync();
        // On failure the payment stays in the journal, and intake is held by clearing the evidence
        // flag.
        if (!ok) { _ci2EvidenceReady = false; _ci2Error = "Cash2: betaling bewaard, controle of herstel nodig"; }
        return ok;
    }

    /// <summary>
    /// Passes retryOnly, so only a receipt already pending in the stream is committed and no new
    /// one is observed.
    /// </summary>
    private async Task Ci2KeyRetryPendingAsync()
    {
        Ci2Config? cfg = _ci2KsConfig;
        if (cfg is null) return;
        await Ci2KeyPressAsync(cfg, true);
    }
    private async Task Ci2KeyPressAsync(Ci2Config cfg, bool retryOnly = false)
    {
        // The source text identifies the stream. With key F9 and trigger print it is
        // "key:F9:print", or "terminal:<path>:F9:print" for a terminal keyboard.
        var facts = Cash2Facts(cfg, (cfg.TerminalKeyboardPath is null ? "key:" : "terminal:" + cfg.TerminalKeyboardPath + ":") +
            cfg.KeystrokeKey + ":" + cfg.KeystrokeTrigger);
        // The epoch is read before waiting for the lock. An unpair while this call waits then
        // stops a new receipt from being observed.
        long epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        await _ci2KeyLock.WaitAsync();
        try
        {
            if (!await Cash2HistoricalGuardAsync()) return;
            _ci2EvidenceReady = true;
            await Cash2Journal.RetainForeignAsync(facts);
            Ci2KeystrokeStream? stream = await Cash2Journal.StreamAsync(facts);
            Ci2KeystrokeReceipt? receipt = stream?.Pending;
            if (receipt is null)
            {
                // A new receipt is only created for a real press. The config and owner objects
                // must still be the current ones, and in key mode the Cash2 offer must be open.
                if (retryOnly || !ReferenceEquals(cfg, _ci2KsConfig) || !ReferenceEquals(facts.Owner, _config) ||
                    epoch != EnrollmentStateStore.CurrentUnpairEpoch ||
                    (cfg.TerminalKeyboardPath is null && !Cash2OfferReady)) return;
                // Key mode books the configured price, while terminal keyboard mode records 0
                // cents.
                int receivedCents = cfg.TerminalKeyboardPath is null ? cfg.PriceCents : 0;
                // An unjournaled receipt with an empty key, used only to check ownership before
                // anything is written.
                var observed = new Ci2KeystrokeReceipt("", facts, 1, receivedCents, 0);
                if (!await VerifyCash2ReceiptAsync(observed) || !ReferenceEquals(cfg, _ci2KsConfig) ||
                    epoch != EnrollmentStateStore.CurrentUnpairEpoch || !ReferenceEquals(facts.Owner, _config)) return;
                receipt = await Cash2Journal.ObserveAsync(facts, 1, receivedCents, 0,
                    (r, c) =>
                    {
                        if (ServerUnpairPending || epoch != EnrollmentStateStore.CurrentUnpairEpoch)
                            throw new InvalidOperationException("cash2_owner_changed");
                        Ci2KeystrokeJournal.AssertCashOwner(r, c);
                    });
            }
            // After a successful commit the stream is saved with no pending receipt, so a retry
            // does not commit it twice.
            if (await CommitCash2ReceiptAsync(receipt!))
            {
                await Cash2Journal.SaveStreamAsync(new Ci2KeystrokeStream(receipt!.Facts, 0, null));
                _ci2KsLastTake = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception e)
        {
            _ci2Error = "Keystroke-toets: " + e.GetType().Name;
            return;
        }
        finally { _ci2KeyLock.Release(); }
    }

    private async Task Ci2KeystrokeTickAsync()
    {
        // Drops a tick while the previous one is still running, and then shares _ci2KeyLock with
        // key presses so that the two never overlap.
        if (Interlocked.Exchange(ref _ci2KsTicking, 1) == 1) return;
        await _ci2KeyLock.WaitAsync();
        try { await Cash2KeystrokeContextAsync(); }
        catch (Exception e) { _ci2Error = "Keystroke: " + e.GetType().Name; }
        finally
        {
            _ci2KeyLock.Release();
            Interlocked.Exchange(ref _ci2KsTicking, 0);
        }
    }

    // --- diagnosis --------------------------------------------------------

    internal object Ci2KeystrokeStatus() => new
    {
        enabled = _ci2KsConfig is not null, mode = "keystroke",
        source = _ci2KsConfig?.KeystrokeSource, key = _ci2KsConfig?.KeystrokeKey,
        trigger = _ci2KsConfig?.KeystrokeTrigger,
        receiverTitle = _ci2ReceiverTitle, keyLastAt = _ci2KeyLastAt, keyLastResult = _ci2KeyLastResult,
        stacker = _ci2KsConfig?.TerminalKeyboardPath is not null
            ? TerminalKeyboardConnected() : Ci2KeystrokeProgramRunning(),
        programState = _ci2ProgState, ownProgram = _ci2ProgExe is not null,
        programFailures = _ci2ProgFailures,
        programLastLaunchAt = _ci2ProgLastLaunch, screenSummary = _ci2OsdSummary,
        windowLabel = Ci2WindowIdentity.Label(_ci2OsdSummary), binaryTrusted = _ci2BinaryTrusted,
        vendorBlockApplied = _ci2BlockApplied, vendorBlockResult = _ci2BlockResult,
        evidence = _ci2KsFile is not null, evidenceVerified = _ci2EvidenceReady,
        lastAcceptedAt = _ci2KsLastTake, error = _ci2Error,
        quarantined = _ci2Quarantined, receivedPendingUpload = Ci2OutboxPending(),
        lastTarredsResult = _ci2LastServerResult, lastTarredsAt = _ci2LastServerAt
    };

    /// <summary>
    /// With a validated executable, only its matching processes count and they are disposed after
    /// counting. Otherwise any process whose name the keystroke program recognizes counts, and a
    /// process whose name cannot be read is skipped.
    /// </summary>
    internal static bool Ci2KeystrokeProgramRunning()
    {
        try
        {
            if (s_ci2ValidatedExe is not null)
            {
                List<Process> matching = Ci2ValidatedProcesses();
                bool running = matching.Count > 0;
                foreach (Process p in matching) p.Dispose();
                return running;
            }
            return Process.GetProcesses().Any(p =>
            {
                try { return Ci2KeystrokeProgram.IsKeystrokeProcessName(p.ProcessName); } catch { return false; }
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts pending outbox entries from both Cash2 sources. Null means the outbox could not be
    /// read, which keeps it distinct from zero.
    /// </summary>
    private int? Ci2OutboxPending()
    {
        try { return PulseOutbox().Pending()
                .Count(entry => entry.Source is "ci2" or "usb-terminal-key"); }
        catch { return null; }
    }

    /// <summary>
    /// The result is cut to 80 characters; a 100-character result keeps its first 80.
    /// </summary>
    internal void NoteCi2ServerResult(string result)
    {
        _ci2LastServerResult = result.Length > 80 ? result[..80] : result;
        _ci2LastServerAt = DateTimeOffset.UtcNow;
        ExternalDeviceTelemetry.CashInterface2 = Ci2Status();
    }

    /// <summary>
    /// The timer and its handler are created once, so restarting never attaches a second handler.
    /// The immediate update sets the title before the first tick.
    /// </summary>
    private void StartCi2ReceiverTimer()
    {
        if (_ci2ReceiverTimer is null)
        {
            _ci2ReceiverTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _ci2ReceiverTimer.Tick += (_, _) => UpdateCi2KeystrokeReceiverTitle();
        }
        _ci2ReceiverTimer.Start();
        UpdateCi2KeystrokeReceiverTitle();
    }

    /// <summary>
    /// Acceptance needs the key source, verified evidence, an open offer and an active local
    /// payment connection all at once. The trigger defaults to "session" when no config is set.
    /// </summary>
    private Ci2KeystrokeReceiver.State Ci2ReceiverState(Ci2Config? cfg)
    {
        bool expected = cfg is { KeystrokeSource: "key", KeystrokeKey: not null };
        ConfigApplyGate gate = CurrentConfigGate();
        WebUiState? observed = FreshWebUiState();
        bool canAccept = expected && _ci2EvidenceReady && Cash2OfferReady && EvaluateLocalPaymentAvailability(
            PaymentConnection.Ci2, Ci2KeystrokeProgramRunning(), true).Active;
        return new Ci2KeystrokeReceiver.State(expected, cfg?.KeystrokeTrigger ?? "session",
            ServiceMenuOpenAnywhere, gate.GuestSessionActive, gate.PaymentPending,
            observed?.ShareScreen ?? false, canAccept);
    }

    /// <summary>
    /// The title is assigned only when it differs from both the cached and the actual window title.
    /// Errors from the receiver fall back to a plain title.
    /// </summary>
    private void UpdateCi2KeystrokeReceiverTitle()
    {
        string title;
        if (_ci2KsConfig is not { KeystrokeSource: "key" })
            title = "CydaTro Online Edition";
        else
        {
            try { title = Ci2KeystrokeReceiver.Title(Ci2ReceiverState(_ci2KsConfig)); }
            catch (Exception) { title = "CydaTro"; }
        }
        if (title == _ci2ReceiverTitle && Title == title) return;
        _ci2ReceiverTitle = title;
        Title = title;
    }

    /// <summary>
    /// The timer and the Closed handler are attached only once. On close the vendor program is
    /// stopped only if this window launched it.
    /// </summary>
    private void StartCi2KeystrokeProgramSupervisor()
    {
        if (_ci2ProgTimer is null)
        {
            _ci2ProgTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _ci2ProgTimer.Tick += (_, _) => Ci2KeystrokeProgramTick();
            Closed += (_, _) =>
            {
                _ci2ProgTimer?.Stop();
                _ci2BlockSupervisor?.Dispose();
                StopOwnedCi2KeystrokeProgram();
            };
        }
        _ci2ProgTimer.Start();
        Ci2KeystrokeProgramTick();
    }

    /// <summary>
    /// Only lifts the vendor block and marks the screen hidden. The timer keeps ticking, and while
    /// intake is disabled or in terminal mode each tick returns here.
    /// </summary>
    private void StopCi2KeystrokeProgramSupervisor()
    {
        Ci2ApplyVendorBlock(false);
        _ci2ProgShown = false;
    }

    /// <summary>
    /// Closes the main window only of the process this window started. The start time is matched
    /// along with the pid, so a reused pid is left alone. A process that has already gone makes the
    /// lookup throw, and that is ignored.
    /// </summary>
    private void StopOwnedCi2KeystrokeProgram()
    {
        try
        {
            if (_ci2ProgOwned is not { } owned) return;
            using var process = Process.GetProcessById(owned.Pid);
            if (!process.HasExited && Ci2WindowIdentity.SameInstance(
                    owned, process.Id, process.StartTime.ToUniversalTime()) &&
                Ci2KeystrokeProgram.MayStop(owned.Pid, process.Id)) process.CloseMainWindow();
        }
        catch { }
    }

    internal List<Ci2WinObservation> Ci2LastWindows { get; private set; } = new();

    private void Ci2KeystrokeProgramTick()
    {
        try
        {
            Ci2Config? cfg = _ci2KsConfig;
            if (cfg is null || cfg.TerminalKeyboardPath is not null) { StopCi2KeystrokeProgramSupervisor(); return; }
            // The search flag is set only once an executable is found, so the search repeats on
            // every tick until it succeeds.
            if (!_ci2ProgExeSearched)
            {
                _ci2ProgExe = s_ci2SmokeTrustedExe ?? FindCi2KeystrokeExecutable();
                _ci2ProgExeSearched = _ci2ProgExe is not null;
                s_ci2ValidatedExe = _ci2ProgExe;
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            bool running = Ci2KeystrokeProgramRunning();
            // A running-to-stopped change counts as one failure, and the log reports the backoff
            // that this count gives.
            if (_ci2ProgWasRunning && !running)
            {
                _ci2ProgFailures++;
                AppendRuntimeLog("Cash2 Keystroke gestopt; nieuwe start na " +
                    Ci2KeystrokeProgram.BackoffFor(_ci2ProgFailures).TotalSeconds.ToString("0") + " s.");
            }
            // The failure count resets once the program is running and more than five minutes have
            // passed since this window last launched it.
            if (running && _ci2ProgStartedAt is { } started && now - started > TimeSpan.FromMinutes(5))
                _ci2ProgFailures = 0;
            _ci2ProgWasRunning = running;
            if (_ci2ProgExe is null)
                _ci2ProgState = running ? "running_unvalidated" : "not_installed";
            else
                _ci2ProgState = running ? "running"
                    : ServiceMenuOpenAnywhere ? "deferred_service_menu"
                    : _ci2ProgFailures > 0 ? "backoff" : "starting";

            bool vendorAutostart = s_ci2SmokeVendorAutostart ?? Ci2VendorAutostart();
            TimeSpan uptime = now - (s_ci2SmokeAppStartedAt ?? s_appStartedAt);
            // While the vendor's own autostart is still expected, no launch is tried, so the two
            // do not both start the program.
            if (!running && Ci2VendorContract.WaitForVendorAutostart(vendorAutostart, uptime))
                _ci2ProgState = "waiting_vendor_autostart";
            else if (!ServiceMenuOpenAnywhere && Ci2KeystrokeProgram.ShouldLaunchPinned(true, running,
                     _ci2ProgExe, Ci2BinaryTrusted(_ci2ProgExe), _ci2ProgLastLaunch, now, _ci2ProgFailures) &&
                     _ci2ProgExe is { } cash2Exe)
            {
                _ci2ProgLastLaunch = now;
                _ci2ProgStartedAt = now;
                var psi = new ProcessStartInfo(cash2Exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(cash2Exe) ?? string.Empty,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Extra arguments from an environment variable are added only for the smoke-test
                // executable. They are split on spaces, so no single argument can contain one.
                if (s_ci2SmokeTrustedExe is not null &&
                    Environment.GetEnvironmentVariable("TORRINIA_CI2_FIXTURE_ARGS") is { Length: > 0 } fixtureArgs)
                    foreach (string arg in fixtureArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        psi.ArgumentList.Add(arg);
                using var p = Process.Start(psi);
                if (p is not null)
                {
                    _ci2ProgOwned = new Ci2ProcessIdentity(cash2Exe, p.SessionId, p.Id, p.StartTime.ToUniversalTime());
                    Ci2SmokeLaunchCount++;
                }
                AppendRuntimeLog("Cash2 Keystroke gestart door CydaTro.");
            }
            // Checks again after a possible launch, so the block and screen decisions below see a
            // program started on this tick.
            running = running || Ci2KeystrokeProgramRunning();
            if (_ci2ProgExe is not null && !Ci2BinaryTrusted(_ci2ProgExe)) _ci2ProgState = "untrusted_binary";
            ConfigApplyGate gate = CurrentConfigGate();
            bool paymentAllowed = s_ci2SmokePaymentAllowed ??
                EvaluateLocalPaymentAvailability(PaymentConnection.Ci2, running, true).Active;
            // The price window is shown only with a running, trusted program and an open offer.
            // Evidence must be verified unless the smoke-test executable is in use.
            bool cash2Open = running && (s_ci2SmokeTrustedExe is not null || _ci2EvidenceReady) &&
                Ci2BinaryTrusted(_ci2ProgExe) && Cash2OfferReady;
            bool showScreen = cash2Open && Ci2KeystrokeProgram.ShowPriceWindow(true, paymentAllowed,
                gate.GuestSessionActive || gate.PaymentPending, ServiceMenuOpenAnywhere);
            Ci2ApplyVendorBlock(showScreen);
            _ci2ProgShown = showScreen;
            Ci2ObserveWindows(running);
            _ci2VendorAutostart = vendorAutostart;
            ExternalDeviceTelemetry.CashInterface2 = Ci2Status();
        }
        catch (Exception e) { _ci2Error = "Keystroke-programma: " + e.GetType().Name; }
    }

    internal string? _ci2BlockApplied => _ci2BlockSupervisor?.Snapshot.Applied;
    internal string? _ci2BlockResult => _ci2BlockSupervisor?.Snapshot.Result;

    private bool Ci2VendorAutostart()
    {
        if (_ci2ProgExe is null) return false;
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            return run is not null && run.GetValueNames().Any(name =>
                Ci2VendorContract.RunEntryTargets(run.GetValue(name) as string, _ci2ProgExe));
        }
        catch { return false; }
    }

    /// <summary>
    /// A block target exists only when exactly one validated process is running and the executable
    /// is trusted. With zero or several processes the supervisor gets null. All process handles are
    /// disposed in every case.
    /// </summary>
    private void Ci2ApplyVendorBlock(bool acceptanceOpen)
    {
        _ci2BlockSupervisor ??= new Ci2BlockSupervisor(RunCi2BlockHelperAsync, () => DateTimeOffset.UtcNow);
        Ci2BlockTarget? target = null;
        List<Process> matching = Ci2ValidatedProcesses();
        try
        {
            if (matching.Count == 1 && _ci2ProgExe is { } exe && Ci2BinaryTrusted(exe))
            {
                Process p = matching[0];
                target = new Ci2BlockTarget(
                    new Ci2ProcessIdentity(exe, p.SessionId, p.Id, p.StartTime.ToUniversalTime()),
                    _config, EnrollmentStateStore.CurrentUnpairEpoch, _ci2KsConfig is not null);
            }
        }
        catch { target = null; }
        finally { foreach (Process process in matching) process.Dispose(); }
        _ci2BlockSupervisor.Update(target, acceptanceOpen);
    }
}
