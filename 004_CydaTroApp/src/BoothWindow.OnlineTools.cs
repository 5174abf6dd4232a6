/*
 * Supervises a local OpenRGB SDK server and runs the elevated VC++ runtime install it needs from
 * the service menu. StartOpenRgbSupervision starts a background loop that refreshes the OpenRGB
 * tool every ten seconds until StopOpenRgbSupervision cancels it and stops the supervisor. The
 * install launches this executable elevated as a helper, serves it a one-off ticket over a named
 * pipe and reads its outcome from a result file. An inflight file records the helper's pid and
 * start time, so that after an app restart ResumeInflightVcMaintenance and WatchVcInflightAsync
 * hold maintenance until that exact process is gone.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using CydaTro.Core.Lighting;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Parsed again from _config on every read, so a changed setting applies on the next access.
    /// </summary>
    private CydaTro.Core.Lighting.LightingSettings CurrentLighting =>
        LightingConfig.Parse(_config.Lighting);

    /// <summary>Expliciete uitrol: alleen met LED-opt-in én lokale OpenRGB-host.</summary>
    private bool OpenRgbAllowedByAdmin
    {
        get
        {
            // All three conditions must hold. An address such as localhost, instead of the literal
            // loopback IP, does not qualify.
            var lighting = CurrentLighting;
            return lighting.Enabled
                && lighting.Provider == LightProviderKind.OpenRgbSdk
                && lighting.Address == "127.0.0.1";
        }
    }

    /// <summary>
    /// Created lazily and cleared by StopOpenRgbSupervision, so the next access builds a new
    /// supervisor. The first probe returns the handshake protocol as an int and the second reads
    /// the controller list. Each probe opens its own connection to the fixed local port and
    /// disposes it in finally, even when the handshake throws.
    /// </summary>
    private OpenRgbSupervisor OpenRgb => _openRgb ??= new OpenRgbSupervisor(
        new WindowsOpenRgbProcessHost(),
        async ct =>
        {
            var connection = await OpenRgbTcpConnection.ConnectAsync("127.0.0.1", 6742, ct);
            try
            {
                var session = await OpenRgbAdapter.HandshakeAsync(connection, ct);
                return (int)session.Protocol;
            }
            finally { if (connection is not null) { await connection.DisposeAsync(); } }
        },
        async ct =>
        {
            var connection = await OpenRgbTcpConnection.ConnectAsync("127.0.0.1", 6742, ct);
            try
            {
                var session = await OpenRgbAdapter.HandshakeAsync(connection, ct);
                return await OpenRgbAdapter.ReadControllersAsync(connection, session, ct);
            }
            finally { if (connection is not null) { await connection.DisposeAsync(); } }
        },
        AppContext.BaseDirectory);

    private void StartOpenRgbSupervision()
    {
        // A second call while the loop exists does nothing, so it cannot start a second loop.
        if (_openRgbLoop is not null) { return; }
        _openRgbLoop = new CancellationTokenSource();
        // Once per run: a VC++ install that was still running when the app restarted keeps the
        // booth in maintenance until Windows is done.
        Dispatcher.BeginInvoke(ResumeInflightVcMaintenance);
        var ct = _openRgbLoop.Token;
        // Errors other than cancellation are traced by type name and the loop continues.
        // Cancellation during the ten-second delay ends the loop.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await RefreshOpenRgbToolAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Trace.TraceWarning("OpenRGB-toezicht: " + ex.GetType().Name);
                }
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>
    /// Fields are cleared before cancelling, so a later StartOpenRgbSupervision creates a fresh
    /// loop and supervisor. The old supervisor is stopped off the UI thread, and the old token
    /// source is disposed only after StopAsync finishes.
    /// </summary>
    private void StopOpenRgbSupervision()
    {
        var loop = _openRgbLoop;
        _openRgbLoop = null;
        loop?.Cancel();
        var sup = _openRgb;
        _openRgb = null;
        if (sup is null) { return; }
        _ = Task.Run(async () =>
        {
            try { await sup.StopAsync(); }
            catch (Exception ex) { Trace.TraceWarning("OpenRGB stoppen: " + ex.GetType().Name); }
            finally { loop?.Dispose(); }
        });
    }

    private ToolStatus OpenRgbToolRow()
    {
        // Uses a placeholder row until a measurement exists, and always overrides Enabled with the
        // current admin setting.
        return (_openRgbRow ?? ToolCatalog.Unmeasured("openrgb")) with { Enabled = OpenRgbAllowedByAdmin };
    }

    private void RenderOpenRgbStatus()
    {
        if (ServiceOpenRgbStatusText is null) { return; }
        var t = _openRgbRow;
        if (t is null)
        {
            ServiceOpenRgbStatusText.Text = "OpenRGB: nog niet gemeten.";
            return;
        }
        // A null Runtime, or a state not listed here, shows as off.
        var state = t.Runtime?.State switch
        {
            OpenRgbRuntimeState.Ready => "eigen SDK-server klaar (127.0.0.1:6742)",
            OpenRgbRuntimeState.External => "bestaande OpenRGB-server van de operator in gebruik",
            OpenRgbRuntimeState.Starting => "eigen SDK-server start…",
            OpenRgbRuntimeState.Backoff => "wacht op herstart",
            OpenRgbRuntimeState.GaveUp => "gestopt na herhaalde fouten",
            OpenRgbRuntimeState.NotAllowed => "niet gestart",
            _ => "uit",
        };
        // n is a nullable count, so a null Runtime fails n > 0. With 6 controllers the text reads
        // 6 controller(s) and lists only the first four.
        var ctrl = t.Runtime?.Controllers.Count is var n && n > 0
            ? $"\n{n} controller(s): " + string.Join("; ", t.Runtime.Controllers.Take(4).Select(c => $"{c.Name} ({c.Leds} LED, {c.DirectMode ?? "geen directe modus"})"))
            : "";
        ServiceOpenRgbStatusText.Text = $"OpenRGB: {state}. {t.Detail}{ctrl}"
            + (t.Prerequisite is null ? "" : $"\nMicrosoft VC++-runtime: {t.Prerequisite}")
            + (t.LastError is null ? "" : $"\nLaatste fout: {t.LastError}")
            + "\nEen geslaagde test betekent: aanvaard door OpenRGB. De LED zelf wordt niet gemeten.";
        // De VC++-knop is alleen zichtbaar als er echt iets te doen is.
        if (ServiceVcRuntimeButton is not null)
        {
            // The button is shown only for states an install can change, and only when the OpenRGB
            // package check reported Ok.
            var actionable = _vcRuntime?.State is VcRuntimeState.Missing or VcRuntimeState.Inconsistent or VcRuntimeState.TooOld;
            ServiceVcRuntimeButton.Visibility = actionable && _openRgbPackage?.Ok == true
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Checks run in order: device fence, unlocked service panel, admin opt-in, then user consent.
    /// The fence and service grant are checked again after the modal dialog, because the state may
    /// change while the dialog is open.
    /// </summary>
    private async void ServiceVcRuntime_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
        {
            return;
        }
        if (ServicePanel.Visibility != Visibility.Visible)
        {
            ServiceOpenRgbResultText.Text = "Geblokkeerd: servicemenu niet ontgrendeld.";
            return;
        }
        if (!OpenRgbAllowedByAdmin)
        {
            ServiceOpenRgbResultText.Text = "Geblokkeerd: OpenRGB op deze pc is niet gekozen in Beheer (LED-rand).";
            return;
        }
        if (MessageBox.Show(this,
            $"OpenRGB heeft de Microsoft Visual C++ x64-runtime nodig (minimaal versie {VcRedistPrerequisite.MinimumVersion}).\n\n" +
            $"TORRINIA downloadt het officiële pakket van Microsoft (https://aka.ms/vc14/vc_redist.x64.exe), controleert de Microsoft-handtekening en versie, en installeert nooit een oudere versie over een nieuwere.\n\n" +
            $"Licentie van Microsoft: https://visualstudio.microsoft.com/license-terms/vs2022-cruntime/\n\n" +
            $"Windows vraagt om beheerdersrechten. De pc wordt nooit automatisch herstart.\n\n" +
            $"Ga je akkoord met de Microsoft-licentie en wil je doorgaan?",
            "Microsoft VC++-runtime", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }

        if (!IsCurrentServiceDeviceOperation(fence) || ServiceActionBlock(_serviceGrant) is not null) { return; }
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var lockReason))
        {
            ServiceOpenRgbResultText.Text = "Geblokkeerd: " + lockReason;
            return;
        }
        // From here maintenance is held. The finally block releases it only when the helper is
        // known to have exited; otherwise WatchVcInflightAsync releases it later.
        _toolMaintenanceLock = true;
        var ticket = _ticketBroker.Issue(VirtualDisplayAction.VcRuntimeInstall, DateTimeOffset.UtcNow);
        // The pipe name uses the first 16 characters of the ticket id, so each install gets its
        // own pipe.
        var pipeName = "CydaTro.VCR." + ticket.Id[..16];
        ServiceVcRuntimeButton.IsEnabled = false;
        ServiceOpenRgbResultText.Text = "Bezig… (onderhoudsslot actief, geen nieuwe sessies)";
        // Bounds the ticket service to twenty minutes; it is cancelled earlier once the helper
        // exits.
        var ticketCts = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        try
        {
            bool helperStillRunning = false;
            try
            {
                WriteAppStatus();
                // The old result file is removed first, so a result left by an earlier run cannot
                // be read as this run's outcome.
                try { File.Delete(AppPaths.VcRuntimeResultPath); } catch { }
                using var server = CreateMaintenancePipe(pipeName);
                var serve = ServeTicketAsync(server, ticket, ticketCts.Token);
                // The helper is this same executable, elevated through the runas verb and given
                // the ticket id, pipe name and this process id.
                var startInfo = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                    $"--vc-runtime install {ticket.Id} {pipeName} {Environment.ProcessId}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                };
                using var p = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("helper niet gestart");
                _ticketBroker.Bind(ticket.Id, p.Id);
                // The inflight record is written only once the pid is known, and
                // helperStillRunning is set right after it. A failure before that point therefore
                // releases maintenance in finally.
                WriteVcInflight(new CydaTro.Core.Tools.MaintenanceInflight("vc-runtime",
                    p.Id, SafeStartTime(p), DateTimeOffset.UtcNow));
                helperStillRunning = true;
                var waitForExit = p.WaitForExitAsync();
                // Polls every 30 seconds only to update the status text. The wording switches to
                // uncertain once the time since the recorded start exceeds the policy's expected
                // maximum.
                while (await Task.WhenAny(waitForExit, Task.Delay(TimeSpan.FromSeconds(30))) != waitForExit)
                {
                    var overdue = DateTimeOffset.UtcNow - ReadVcInflight().BeganUtc > CydaTro.Core.Tools.MaintenanceInflightPolicy.ExpectedMax;
                    if (IsCurrentServiceDeviceOperation(fence))
                    {
                        ServiceOpenRgbResultText.Text = overdue
                            ? "Onzeker: de installatie loopt nog langer dan verwacht. De booth blijft in onderhoud tot Windows klaar is."
                            : "Bezig… installatie loopt (onderhoudsslot actief, geen nieuwe sessies)";
                    }
                }

                await waitForExit;
                helperStillRunning = false;
                var exit = p.ExitCode;
                // The pipe service is cancelled after exit and its outcome ignored; the result
                // file decides what is shown.
                ticketCts.Cancel();
                try { await serve; } catch { }
                // Resultaatbestand leidend: gesaneerd bewijs uitlezen, geen losse exit-tekst.
                VcRedistResult? result = null;
                try
                {
                    if (File.Exists(AppPaths.VcRuntimeResultPath))
                    {
                        result = System.Text.Json.JsonSerializer.Deserialize<VcRedistResult>(File.ReadAllText(AppPaths.VcRuntimeResultPath));
                    }
                }
                catch { }

                if (IsCurrentServiceDeviceOperation(fence))
                {
                    ServiceOpenRgbResultText.Text = result is null
                        ? $"Geen resultaat ontvangen (exit {exit}); runtime wordt opnieuw gedetecteerd."
                        : $"{result.Status}: {result.Detail}" + (result.Reasons.Count > 0 ? "\n" + string.Join(", ", result.Reasons) : "");
                }
            }
            catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == 1223)
            {
                // Win32 error 1223 when starting the elevated helper is reported as the user
                // declining admin rights.
                if (IsCurrentServiceDeviceOperation(fence))
                {
                    ServiceOpenRgbResultText.Text = "Geannuleerd: geen beheerdersrechten gegeven.";
                }
            }
            catch (Exception ex)
            {
                if (IsCurrentServiceDeviceOperation(fence))
                {
                    ServiceOpenRgbResultText.Text = "Mislukt: " + ex.Message;
                }
            }
            finally
            {
                // The ticket is revoked on every path. If an exception left the helper still
                // running, maintenance stays held and the watcher takes over.
                _ticketBroker.Revoke(ticket.Id);
                if (helperStillRunning) { _ = WatchVcInflightAsync(); }
                else
                {
                    ClearVcInflight();
                    _activity.ExitMaintenance();
                    _toolMaintenanceLock = false;
                    if (IsCurrentServiceDeviceOperation(fence)) { ServiceVcRuntimeButton.IsEnabled = true; }
                }
                _openRgbPackageAt = DateTimeOffset.MinValue;
                WriteAppStatus();
            }
        }
        finally { ticketCts?.Dispose(); }
    }

    // ───────── VC++-inflight: overleeft herstart, afhandeling bewaakt de onderhoudsgrens ─────────
    private static string VcInflightPath =>
        Path.Combine(Path.GetDirectoryName(AppPaths.VcRuntimeResultPath)!, "vc-runtime-inflight.json");

    /// <summary>
    /// Returns MinValue when the start time cannot be read, and ExactProcessAlive then matches by
    /// pid alone.
    /// </summary>
    private static DateTime SafeStartTime(Process p)
    {
        try { return p.StartTime.ToUniversalTime(); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// A live pid counts as the recorded process when its start time is within two seconds of the
    /// record, so a reused pid with another start time counts as gone. A missing pid counts as
    /// gone; any other error counts as alive and keeps maintenance held.
    /// </summary>
    private static bool ExactProcessAlive(int pid, DateTime startUtc)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) { return false; }
            if (startUtc == DateTime.MinValue) { return true; }
            try { return Math.Abs((p.StartTime.ToUniversalTime() - startUtc).TotalSeconds) < 2; }
            catch { return true; }
        }
        catch (ArgumentException) { return false; } // pid bestaat niet: geen recyclegevaar
        catch { return true; }
    }

    /// <summary>
    /// Writes a temporary file and then moves it over the target, so a reader sees either the old
    /// record or the complete new one.
    /// </summary>
    private static void WriteVcInflight(CydaTro.Core.Tools.MaintenanceInflight m)
    {
        var path = VcInflightPath; var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(m));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// A missing, unreadable or invalid file yields null.
    /// </summary>
    private static CydaTro.Core.Tools.MaintenanceInflight? ReadVcInflight()
    {
        try
        {
            return File.Exists(VcInflightPath)
                ? System.Text.Json.JsonSerializer.Deserialize<CydaTro.Core.Tools.MaintenanceInflight>(File.ReadAllText(VcInflightPath))
                : null;
        }
        catch { return null; }
    }

    private static void ClearVcInflight()
    {
        try { File.Delete(VcInflightPath); } catch { }
    }

    /// <summary>
    /// If the policy finds that the recorded helper no longer blocks guests, the stale record is
    /// deleted. Otherwise maintenance is re-entered, a refusal is ignored, and the watcher is
    /// started.
    /// </summary>
    private void ResumeInflightVcMaintenance()
    {
        if (!MaintenanceInflightPolicy.BlocksGuests(MaintenanceInflightPolicy.Evaluate(
            ReadVcInflight(), ExactProcessAlive, DateTimeOffset.UtcNow)))
        {
            ClearVcInflight();
            return;
        }
        _toolMaintenanceLock = true;
        _activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out _);
        _ = WatchVcInflightAsync();
    }

    /// <summary>
    /// Rechecks every five seconds until the policy stops blocking, then performs the same release
    /// steps as the install handler's finally branch.
    /// </summary>
    private async Task WatchVcInflightAsync()
    {
        while (MaintenanceInflightPolicy.BlocksGuests(MaintenanceInflightPolicy.Evaluate(
            ReadVcInflight(), ExactProcessAlive, DateTimeOffset.UtcNow)))
        {
            ServiceOpenRgbResultText.Text = "Onzeker: VC++-installatie loopt nog; de booth blijft in onderhoud tot Windows klaar is.";
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
        ClearVcInflight();
        _activity.ExitMaintenance();
        _toolMaintenanceLock = false;
        ServiceVcRuntimeButton.IsEnabled = true;
        _openRgbPackageAt = DateTimeOffset.MinValue;
        WriteAppStatus();
    }
}
