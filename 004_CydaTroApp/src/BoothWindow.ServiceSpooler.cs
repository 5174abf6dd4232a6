/*
 * Restarts the print spooler through an elevated helper while the booth is held in maintenance. A
 * ticket is issued, and a named pipe derived from its id serves the helper while the helper runs.
 * The helper's exit code is awaited, and its result file is read only if written after the start.
 * The ticket is revoked on every path. If the helper is still running at the end, ending
 * maintenance is handed to a background wait, so the booth stays occupied until the helper exits.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async void ServiceSpoolerRestart_Click(object sender, RoutedEventArgs e)
    {
        ServiceOperationFence? fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var reason))
        {
            ServiceSpoolerStatusText.Text = $"Geblokkeerd: {reason}";
            return;
        }
        _toolMaintenanceLock = true;
        var ticket = _ticketBroker.Issue(VirtualDisplayAction.RestartSpooler,
            DateTimeOffset.UtcNow, null);
        // The pipe name uses the first 16 characters of the ticket id.
        var pipeName = "CydaTro.SPL." + ticket.Id[..16];
        ServiceSpoolerRestartButton.IsEnabled = false;
        ServiceSpoolerStatusText.Text = "Bezig… geen nieuwe sessies tijdens herstart.";
        // The three-minute limit bounds the run and the pipe handling. Cancellation surfaces as
        // the expired-ticket message.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // The run relaunches this executable elevated with --spooler-restart (SpoolerRestartHelper).
        var run = new SpoolerRestartRun(this, fence, ticket, pipeName, cts);
        bool helperOwnsBooth = false;
        try
        {
            WriteAppStatus();
            // A leftover pending marker is removed and any failure is ignored.
            try { File.Delete(AppPaths.SpoolerRestartResultPath + ".pending"); }
            catch { }
            // The result file's prior write time is recorded, or DateTime.MinValue if there is
            // none. Only a file written later counts as this run's result, so an old result is
            // never shown.
            DateTime before = File.Exists(AppPaths.SpoolerRestartResultPath)
                ? File.GetLastWriteTimeUtc(AppPaths.SpoolerRestartResultPath)
                : DateTime.MinValue;
            using var server = CreateMaintenancePipe(pipeName);
            // The pipe runs alongside the helper so it can redeem the ticket.
            Task pipe = HandleMaintenanceTicketAsync(server, ticket, cts.Token);
            int code = await Task.Run(run.RunHelperAsync).ConfigureAwait(true);
            // Once the helper returns, the pipe handler is cancelled and its outcome is awaited
            // with errors ignored.
            cts.Cancel();
            try { await pipe.ConfigureAwait(true); } catch { }
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            SpoolerRestartResult? result = null;
            if (File.Exists(AppPaths.SpoolerRestartResultPath) &&
                File.GetLastWriteTimeUtc(AppPaths.SpoolerRestartResultPath) > before)
                result = JsonSerializer.Deserialize<SpoolerRestartResult>(
                    File.ReadAllText(AppPaths.SpoolerRestartResultPath));
            ServiceSpoolerStatusText.Text = result is null
                ? $"Geen resultaat ontvangen (exit {code})."
                : result.Status switch
                {
                    SpoolerRestartStatus.Succeeded =>
                        "Gelukt: printservice draait weer (door Windows bevestigd). Bestaande opdrachten zijn niet opnieuw verstuurd.",
                    SpoolerRestartStatus.Blocked => $"Geblokkeerd: {result.Reason}",
                    _ => $"Mislukt: {result.Reason} (nu: {SpoolerLabel(result.After)})"
                };
            AppendRuntimeLog("Printservice herstart: " + (result?.Status.ToString() ??
                "geen resultaat") + " " + result?.Reason);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceSpoolerStatusText.Text = "Geannuleerd: geen beheerdersrechten gegeven.";
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceSpoolerStatusText.Text =
                    "Onderhoudsticket verlopen; booth blijft bezet zolang de helper loopt.";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceSpoolerStatusText.Text = $"Mislukt: {ex.GetType().Name}";
        }
        finally
        {
            _ticketBroker.Revoke(ticket.Id);
            // A helper that has not exited keeps ownership: its dispose and the end of maintenance
            // wait for its exit. Otherwise both happen here at once.
            if (run.Helper is { HasExited: false } pending)
            {
                helperOwnsBooth = true;
                _ = run.WaitForExitAndEndMaintenanceAsync(pending);
            }
            if (!helperOwnsBooth)
            {
                run.Helper?.Dispose();
                run.EndMaintenance();
            }
            WriteAppStatus();
        }
    }
}
