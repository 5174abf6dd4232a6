/*
 * Reads a keystroke credits counter file, compares it with a journaled baseline, and turns a
 * full-price rise into a verified, committed payment receipt. It also opens the Windows desktop
 * for an operator pause after a policy check. Both methods are members of BoothWindow and read and
 * write its fields. The credits pass rechecks the captured config and unpair epoch after each
 * awaited step and stops if either has changed.
 */
using System.IO;
using System.Windows;
using CydaTro.Core.Runtime;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    async Task Cash2KeystrokeContextAsync()
    {
        var config = _ci2KsConfig;
        if (config is null) return;
        // Cleared first, so any early return below leaves the evidence flag false.
        _ci2EvidenceReady = false;
        var deviceConfig = _config;
        // The config reference and epoch are captured here and compared again after the file read
        // and after receipt verification, so a config swap or unpair midway abandons the pass.
        var localEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        if (!await Cash2HistoricalGuardAsync())
            return;
        // A configured path is used only if it exists, with no fallback to the candidates; a null
        // result stops the pass with an error.
        var path = config.KeystrokeCreditsPath is { } configured
            ? File.Exists(configured) ? configured : null
            : Ci2KeystrokeCandidates().FirstOrDefault(File.Exists);
        _ci2KsFile = path;
        if (path is null) { _ci2Error = "Keystroke: credits.txt niet gevonden"; return; }
        // FileShare.ReadWrite allows the file to be opened while another process still holds it
        // for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var fileIdentity = Ci2CreditsFileIdentity.Read(stream, path);
        var facts = new Ci2KeystrokeFacts(deviceConfig, config, fileIdentity);
        using var reader = new StreamReader(stream);
        var text = await reader.ReadToEndAsync();
        int current;
        if (!ReferenceEquals(deviceConfig, _config) || localEpoch != EnrollmentStateStore.CurrentUnpairEpoch)
            return;
        if (!Ci2KeystrokeCredits.TryParse(text, out current))
        {
            _ci2Error = "Cash2: onleesbaar creditsbestand";
            return;
        }
        await Cash2Journal.RetainForeignAsync(facts);
        var liveStream = await Cash2Journal.StreamAsync(facts);
        // With no journal stream, a nonzero counter is quarantined with its file identity and raw
        // text rather than adopted as a baseline; only a zero counter starts a fresh stream at
        // baseline 0.
        if (liveStream is null)
        {
            if (current != 0)
            {
                await Cash2Journal.QuarantineAsync(
                    fileIdentity + ":" + text,
                    "Cash2: ongebonden saldo bewaard voor controle");
                _ci2Quarantined = await Cash2Journal.QuarantineCountAsync();
                _ci2Error = "Cash2: ongebonden saldo bewaard; controle nodig";
                return;
            }
            await Cash2Journal.SaveStreamAsync(new Ci2KeystrokeStream(facts, 0, null));
            _ci2EvidenceReady = true;
            return;
        }
        _ci2EvidenceReady = true;
        // A pending receipt from an earlier pass is committed before anything new is counted, and
        // it is cleared only if that commit succeeds, so a failure leaves it for the next pass.
        if (liveStream.Pending is { } pending)
        {
            if (await CommitCash2ReceiptAsync(pending))
                await Cash2Journal.SaveStreamAsync(liveStream with { Pending = null });
            return;
        }
        // A counter below the baseline, such as after a reset, lowers the baseline without
        // charging anything.
        if (current < liveStream.Baseline)
        {
            await Cash2Journal.SaveStreamAsync(liveStream with { Baseline = current });
            return;
        }
        var delta = current - liveStream.Baseline;
        if (delta == 0)
        {
            // An unchanged counter only refreshes the stored facts.
            await Cash2Journal.SaveStreamAsync(liveStream with { Facts = facts });
            return;
        }
        // The cast to long happens before the multiply; for example, a delta of 3 at 50 cents per
        // unit gives a debit of 150 cents.
        var debitCents = (long)delta * liveStream.Facts.Payment.CentsPerUnit;
        // Falls short of full payment: the baseline is left unchanged, so units keep adding up
        // across passes until the check passes.
        if (!Ci2GuestAdmission.FullPayment(liveStream.Facts.Payment.PriceCents, debitCents))
        {
            _ci2Error = "Cash2: wacht op volledige betaling of controle van afwijkend saldo";
            return;
        }
        // The proposed receipt is checked before the journal records the observation.
        var proposed = new Ci2KeystrokeReceipt("", liveStream.Facts, delta, debitCents, 0);
        if (!await VerifyCash2ReceiptAsync(proposed)
            || localEpoch != EnrollmentStateStore.CurrentUnpairEpoch
            || !ReferenceEquals(deviceConfig, _config))
            return;
        var receipt = await Cash2Journal.ObserveAsync(
            liveStream.Facts,
            delta,
            debitCents,
            current,
            (committed, realConnection) => AssertCurrentCashOwner(localEpoch, committed, realConnection));
        // The baseline moves up to the current counter only when the commit succeeds. The
        // last-take time below is set either way.
        if (await CommitCash2ReceiptAsync(receipt))
            await Cash2Journal.SaveStreamAsync(new Ci2KeystrokeStream(liveStream.Facts, current, null));
        _ci2KsLastTake = DateTimeOffset.UtcNow;
    }

    async Task<bool> OpenDesktopAsync(bool preserveRetainedQr,
        Action<string> report)
    {
        var gate = CurrentConfigGate();
        // A retained QR or checkout payment does not count as a pending payment here; its native
        // QR is hidden once the pause is recorded.
        var retainedQr = preserveRetainedQr
            && gate.PaymentReason is "payment_qr_retained" or "payment_checkout_retained";
        var decision = DesktopPausePolicy.Decide(new DesktopPauseInput(
            _serviceGrant is { } grant && grant.Origin == ServiceMenuAccessOrigin.Local,
            ServicePanel.Visibility == Visibility.Visible,
            gate.GuestSessionActive,
            gate.PaymentPending && !retainedQr,
            gate.NativeWorkBusy || ActivitySnapshot().Busy,
            _activity.MaintenanceActive || _toolMaintenanceLock,
            _desktopPaused));
        if (!decision.Allowed)
        {
            report($"Bureaublad niet geopend: booth is niet vrij ({decision.Reason}).");
            AppendRuntimeLog($"Bureaublad geweigerd: {decision.Reason}.");
            return false;
        }
        // Device modes are cancelled before explorer.exe is looked up, so they stay cancelled even
        // if the lookup fails.
        CancelServiceDeviceModes("desktop_pause");
        var explorerExe = DesktopPausePolicy.ExplorerPath(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), File.Exists);
        if (explorerExe is null)
        {
            report("Bureaublad niet geopend: explorer.exe niet gevonden in de Windows-map.");
            return false;
        }
        try
        {
            // The hold is written before _desktopPaused is set, so a write failure returns with
            // the pause flag untouched.
            OperatorHoldStore.Write(AppPaths.OperatorHoldPath,
                new OperatorHold("desktop_pause", DateTimeOffset.UtcNow, "service_menu_desktop"));
        }
        catch (Exception ex)
        {
            report($"Bureaublad niet geopend: pauze kon niet worden vastgelegd ({ex.GetType().Name}).");
            return false;
        }
        _desktopPaused = true;
        if (retainedQr)
        {
            StopNativeQrPoll();
            HideNativePaymentQr();
        }
        StopServiceIdleWatch();
        try
        {
            if (!TaskbarPresent())
            {
                var explorerStartInfo = new System.Diagnostics.ProcessStartInfo(explorerExe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(explorerExe)
                };
                using (var explorer = System.Diagnostics.Process.Start(explorerStartInfo))
                {
                    // Waits up to 40 × 250 ms, about 10 seconds, for the taskbar to appear, then
                    // continues even if it has not.
                    for (var i = 0; i < 40; i++)
                    {
                        if (TaskbarPresent())
                            break;
                        await Task.Delay(250);
                    }
                }
            }
            var booth = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Topmost is cleared through WPF and SetWindowPos before the window is minimized.
            Topmost = false;
            SetWindowPos(booth, HwndNoTopmost, 0, 0, 0, 0,
                SwpNosize | SwpNomove | SwpNoactivate);
            WindowState = WindowState.Minimized;
            // A result other than "ok" is thrown as InvalidOperationException, so the catch block
            // reports it and restores kiosk mode.
            var verification = DesktopPausePolicy.Verify(TaskbarPresent(), Topmost);
            if (verification != "ok")
                throw new InvalidOperationException(verification);
            AppendRuntimeLog("Windows-bureaublad geopend door operator (desktop_pause).");
            report("Bureaublad open. Kies Fotohoek in de taakbalk en tik op ‘Terug naar booth’.");
            DesktopPauseBanner.Visibility = Visibility.Visible;
            return true;
        }
        catch (Exception ex)
        {
            // Only an InvalidOperationException message is shown; other errors report just their
            // type name, and "shell_not_started" gets its own wording.
            var reason = ex is InvalidOperationException ? ex.Message : ex.GetType().Name;
            AppendRuntimeLog($"Bureaublad openen mislukt: {reason}; boothstatus hersteld.");
            RestoreKioskAfterDesktop();
            report(reason == "shell_not_started"
                ? "Windows-taakbalk start niet (mogelijk geblokkeerd door Windows-beleid). Booth is terug in kioskstand."
                : $"Bureaublad openen mislukt ({reason}). Booth is terug in kioskstand.");
            return false;
        }
    }
}
