using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Diagnostics;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;
#if HAS_RAPIDRAW
using CydaTro.Hardware.Printing.RapidRaw;
#endif
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async void ServiceUsbLightButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ServiceUsbLightAsync((sender as FrameworkElement)?.Tag as string);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ServiceLightResultText.Text = $"Mislukt: {ex.GetType().Name}";
        }
    }

    private async void ServiceUsbHelperButton_Click(object? sender, RoutedEventArgs e)
    {
        ServiceOperationFence? fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        VirtualDisplayAction? action = (sender as FrameworkElement)?.Tag switch
        {
            // Virtual display is INSTALL/REMOVE/REPAIR, not activate/deactivate.
            "install" => VirtualDisplayAction.Install,
            "remove" => VirtualDisplayAction.Remove,
            "repair" => VirtualDisplayAction.Repair,
            _ => null
        };
        if (action is null) return;
        if (MessageBox.Show(
            this,
            "Een virtueel scherm voegt een extra Windows-monitor toe voor beheer op afstand. Het levert géén verbinding op afstand en is niet nodig voor camera, printer of betaling.\n\nLet op: bij grote GPU- of chipsetupdates kan een virtueel scherm een zwart beeld of een andere schermvolgorde geven. Verwijder het virtuele scherm vóór zulke updates.\n\nWindows vraagt zo om beheerdersrechten. De pc wordt nooit automatisch herstart.\n\nDoorgaan?",
            "Virtueel scherm",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        if (!IsCurrentServiceDeviceOperation(fence)) return;

        // Re-validate right before minting the ticket.
        if (ServiceActionBlock(_serviceGrant) is not null) return;
        if (ServicePanel.Visibility != Visibility.Visible)
        {
            ServiceVirtualDisplayStatusText.Text = "Geblokkeerd: servicemenu niet ontgrendeld.";
            return;
        }
        if (action.Value != VirtualDisplayAction.Remove && !VirtualDisplayAllowedByAdmin)
        {
            ServiceVirtualDisplayStatusText.Text = "Geblokkeerd: niet toegestaan in Beheer.";
            return;
        }
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out string blockReason))
        {
            ServiceVirtualDisplayStatusText.Text = $"Geblokkeerd: {blockReason}";
            return;
        }
        _toolMaintenanceLock = true;

        // Mint the signed, short-lived ticket + pipe name, THEN start
        // listening, THEN start the helper.
        DateTimeOffset ticketNow = DateTimeOffset.UtcNow;
        MaintenanceTicket ticket = _ticketBroker.Issue(action.Value, ticketNow);
        string pipeName = "CydaTro.VDD." + ticket.Id[..16];
        SetVirtualDisplayButtons(false);
        ServiceVirtualDisplayStatusText.Text = "Bezig… (onderhoudsslot actief, geen nieuwe sessies)";
        using CancellationTokenSource cts = new(MaintenanceTicketBroker.DefaultTtl);
        Process? helper = null;
        var maintenance = new VirtualDisplayMaintenance { owner = this, fence = fence, ticket = ticket, pipeName = pipeName, cts = cts };
        try
        {
            WriteAppStatus();
            try { File.Delete(AppPaths.VirtualDisplayResultPath); } catch { }

            using NamedPipeServerStream pipe = CreateMaintenancePipe(pipeName);
            Task serving = ServeTicketAsync(pipe, ticket, cts.Token);
            string word = action.Value.ToString().ToLowerInvariant();
            // The helper relaunches this executable elevated with --virtual-display.
            int exit;
            try { exit = await Task.Run(new HelperLaunch { word = word, maintenance = maintenance }.RunAsync); }
            finally { helper = maintenance.helper; }
            cts.Cancel();
            try { await serving; } catch { }

            if (!IsCurrentServiceDeviceOperation(fence)) return;
            VirtualDisplayResult? result = ReadVirtualDisplayResult();
            ServiceVirtualDisplayStatusText.Text = result is null
                ? $"Geen resultaat ontvangen (exit {exit})."
                : $"{result.Status}: {result.Detail}"
                  + (result.RestartRequired ? "\nWindows meldt: herstart nodig." : "")
                  + (result.Reasons.Count > 0 ? "\n" + string.Join(", ", result.Reasons) : "");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            if (IsCurrentServiceDeviceOperation(fence)) ServiceVirtualDisplayStatusText.Text = "Geannuleerd: geen beheerdersrechten gegeven.";
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentServiceDeviceOperation(fence)) ServiceVirtualDisplayStatusText.Text = "Onderhoudsticket verlopen; booth blijft bezet zolang de helper loopt.";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence)) ServiceVirtualDisplayStatusText.Text = $"Mislukt: {ex.Message}";
        }
        finally
        {
            // The signed ticket is revoked first. A helper that is still
            // running keeps the maintenance slot until it exits.
            _ticketBroker.Revoke(ticket.Id);
            Process? pending = helper;
            if (pending is not null && !pending.HasExited)
            {
                _ = new HelperExitWatch { pending = pending, maintenance = maintenance }.WatchAsync();
            }
            else
            {
                helper?.Dispose();
                _activity.ExitMaintenance();
                _toolMaintenanceLock = false;
                if (IsCurrentServiceDeviceOperation(fence)) SetVirtualDisplayButtons(true);
            }
            WriteAppStatus();
            RefreshToolRegistry(force: true);
        }
    }
}
