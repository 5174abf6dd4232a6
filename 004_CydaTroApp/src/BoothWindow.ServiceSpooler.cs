using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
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
        // The tool lock is held with maintenance and released only after the helper has exited.
        _toolMaintenanceLock = true;
        var ticket = _ticketBroker.Issue(VirtualDisplayAction.Restart,
            DateTimeOffset.UtcNow, null);
        // Ticket ids must be at least 16 characters, or this range throws.
        var pipeName = "CydaTro.SPL." + ticket.Id[..16];
        ServiceSpoolerRestartButton.IsEnabled = false;
        ServiceSpoolerStatusText.Text = "Bezig… geen nieuwe sessies tijdens herstart.";
        // The three-minute limit covers the helper's 150-second deadline with margin.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        Process? helper = null;
        bool helperOwnsBooth = false;
        try
        {
            WriteAppStatus();
            // A stale pending file is removed; if deletion fails, that is ignored.
            try { File.Delete(AppPaths.SpoolerRestartResultPath + ".pending"); }
            catch { }
            // The old write time lets an earlier result file be told apart from this run's;
            // MinValue when no file exists.
            DateTime before = File.Exists(AppPaths.SpoolerRestartResultPath)
                ? File.GetLastWriteTimeUtc(AppPaths.SpoolerRestartResultPath)
                : DateTime.MinValue;
            using var server = CreateMaintenancePipe(pipeName);
            // The pipe runs alongside the helper so it can hand over the ticket.
            Task pipe = ServeTicketAsync(server, ticket, cts.Token);
            int code = await Task.Run(async () =>
            {
                ProcessStartInfo psi = new()
                {
                    FileName = _config.Current.VirtualDisplayHelperPath,
                    ArgumentList =
                    {
                        "--pipe", pipeName,
                        "--deadline-ms", 150_000.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "--result-file", AppPaths.SpoolerRestartResultPath
                    },
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                helper = Process.Start(psi) ?? throw new InvalidOperationException("de helper startte niet");
                // On timeout this throws OperationCanceledException while the helper may still be
                // running.
                await helper.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                return helper.ExitCode;
            }).ConfigureAwait(true);
            // The helper has exited, so the pipe server is no longer needed.
            cts.Cancel();
            // Pipe cancellation or failure does not change the outcome read from the result file.
            try { await pipe.ConfigureAwait(true); } catch { }
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            SpoolerRestartResult? result = null;
            // Only a file written after the start counts as this run's result.
            if (File.Exists(AppPaths.SpoolerRestartResultPath) &&
                File.GetLastWriteTimeUtc(AppPaths.SpoolerRestartResultPath) > before)
                result = JsonSerializer.Deserialize<SpoolerRestartResult>(
                    File.ReadAllText(AppPaths.SpoolerRestartResultPath));
            ServiceSpoolerStatusText.Text = result is null
                ? $"Geen resultaat ontvangen (exit {code})."
                : result.Status switch
                {
                    SpoolerRestartStatus.Restarted =>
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
            // The ticket is revoked on every path, so the helper cannot reuse it.
            _ticketBroker.Revoke(ticket.Id);
            if (helper is not null)
            {
                Process pending = helper;
                // A helper still running keeps the booth locked; release is handed to a background
                // task that waits for its exit.
                if (!pending.HasExited)
                {
                    helperOwnsBooth = true;
                    _ = Task.Run(async () =>
                    {
                        try { await pending.WaitForExitAsync().ConfigureAwait(false); }
                        catch { }
                        finally { pending.Dispose(); }
                        // Runs on the thread pool after exit, not on the UI thread.
                        _activity.ExitMaintenance();
                        _toolMaintenanceLock = false;
                        try { WriteAppStatus(); }
                        catch (Exception ex) { AppendRuntimeLog("Status-schrijfactie mislukt: " + ex.GetType().Name); }
                    });
                }
            }
            // Without a live helper, maintenance and the tool lock are released here.
            if (!helperOwnsBooth)
            {
                helper?.Dispose();
                _activity.ExitMaintenance();
                _toolMaintenanceLock = false;
                if (IsCurrentServiceDeviceOperation(fence)) ServiceSpoolerRestartButton.IsEnabled = true;
            }
            WriteAppStatus();
        }
    }
}
