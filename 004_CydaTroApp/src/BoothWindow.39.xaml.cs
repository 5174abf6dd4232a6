using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Forms = System.Windows.Forms;
using System.Printing;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CydaTro.Core.Audits;
using CydaTro.Core.Welcome;
using CydaTro.Core.Configuration;
using CydaTro.Core.Events;
using CydaTro.Core.Hardware;
using CydaTro.Core.Media;
using CydaTro.Core.Onboarding;
using CydaTro.Core.Payments;
using CydaTro.Core.Print;
using CydaTro.Core.Runtime;
using CydaTro.Core.System;
using CydaTro.Core.State;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Payments;
using CydaTro.Hardware.FileFolder.Usb;
using CydaTro.Hardware.Lighting.Usb;
using CydaTro.Hardware.Printing;
#if HAS_RAPIDRAW
using CydaTro.Hardware.Printing.RapidRaw;
#endif
using CydaTro.Hardware.Touch;
using CydaTro.Infrastructure.Configuration;
using CydaTro.Infrastructure.Media;
using CydaTro.Infrastructure.Microsoft365;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.State;
using CydaTro.Infrastructure.Events;
using CydaTro.Infrastructure.Storage;
using CydaTro.Infrastructure.Sync;
using CydaTro.Infrastructure.Welcome;
using CydaTro.Infrastructure.Tools;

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
        UsbServiceDeviceFence? fence = CaptureServiceDeviceFence();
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
        if (!IsCurrentServiceDeviceOperation(fence, requirePanel: false)) return;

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
        SignedMaintenanceTicket ticket = _ticketBroker.Issue(action.Value, ticketNow);
        string pipeName = "CydaTro.VDD." + ticket.Id[..16];
        SetVirtualDisplayButtons(false);
        ServiceVirtualDisplayStatusText.Text = "Bezig… (onderhoudsslot actief, geen nieuwe sessies)";
        using CancellationTokenSource cts = new(MaintenanceTicketBroker.DefaultTtl);
        Process? helper = null;
        try
        {
            WriteAppStatus();
            try { File.Delete(AppPaths.VirtualDisplayResultPath); } catch { }

            using NamedPipeServerStream pipe = CreateMaintenancePipe(pipeName);
            Task serving = ServeTicketAsync(pipe, ticket, cts.Token);
            string word = action.Value.ToString().ToLowerInvariant();
            int exit = await Task.Run(() => VirtualDisplayInstaller.RunAuthorizedHelper(
                Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!,
                word,
                pipeName,
                ticket.Nonce));
            cts.Cancel();
            try { await serving; } catch { }

            if (!IsCurrentServiceDeviceOperation(fence, requirePanel: false)) return;
            VirtualDisplayResult? result = ReadVirtualDisplayResult();
            ServiceVirtualDisplayStatusText.Text = result is null
                ? $"Geen resultaat ontvangen (exit {exit})."
                : $"{result.Status}: {result.Detail}"
                  + (result.RestartRequired ? "\nWindows meldt: herstart nodig." : "")
                  + (result.Reasons.Count > 0 ? "\n" + string.Join(", ", result.Reasons) : "");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            if (IsCurrentServiceDeviceOperation(fence, requirePanel: false)) ServiceVirtualDisplayStatusText.Text = "Geannuleerd: geen beheerdersrechten gegeven.";
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentServiceDeviceOperation(fence, requirePanel: false)) ServiceVirtualDisplayStatusText.Text = "Onderhoudsticket verlopen; booth blijft bezet zolang de helper loopt.";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence, requirePanel: false)) ServiceVirtualDisplayStatusText.Text = $"Mislukt: {ex.Message}";
        }
        finally
        {
            // The signed ticket is revoked first. A helper that is still
            // running keeps the maintenance slot until it exits.
            _ticketBroker.Revoke(ticket.Id);
            Process? pending = helper;
            if (pending is not null && !pending.HasExited)
            {
                _ = Task.Run(async () =>
                {
                    try { await pending.WaitForExitAsync(); } catch { }
                    pending.Dispose();
                    _activity.ExitMaintenance();
                    _toolMaintenanceLock = false;
                    if (IsCurrentServiceDeviceOperation(fence, requirePanel: false)) SetVirtualDisplayButtons(true);
                    WriteAppStatus();
                    RefreshToolRegistry(scanDevices: true);
                });
            }
            else
            {
                helper?.Dispose();
                _activity.ExitMaintenance();
                _toolMaintenanceLock = false;
                if (IsCurrentServiceDeviceOperation(fence, requirePanel: false)) SetVirtualDisplayButtons(true);
            }
            WriteAppStatus();
            RefreshToolRegistry(scanDevices: true);
        }
    }
}
