/*
 * Refreshes the booth's service panel. It captures a device fence, fills the payment and Cash2
 * texts, and starts the sibling panel refreshers. It then gathers network, disk, database and
 * Windows printer inventory on a background thread, bounded by a timeout and the remote-command
 * lifetime token. After the await, results are written only if the captured fence is still
 * current. The method then builds the spooler and PrintAgent status, rebuilds the printer combo
 * box with its selection handling suppressed, and writes a multi-line configuration dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async Task RefreshServiceInfoAsync()
    {
        // Without a fence nothing is refreshed, not even the synchronous texts below.
        ServiceOperationFence? fence = CaptureServiceDeviceFence();
        if (fence == null)
            return;
        _ = _serviceOpen.Current;
        RefreshNayaxIdentity();
        DeviceExperiencePayment? experiencePayment = _config.Experience?.Payment;
        // Cash2 settings are parsed from the raw CashInterface2 value, and the tariff is converted
        // from cents to euros with two decimals, so PriceCents 250 is shown as 2.50.
        Ci2Config config = Ci2ConfigParser.Parse(_config.CashInterface2);
        ServiceCash2KeyTestText.Text = $"Cash2 in Beheer: {(config.KeystrokeEnabled ? "actief" : "uit")} · toets {config.KeystrokeKey ?? "geen"} · ingesteld tarief € {(decimal)config.PriceCents / 100M:0.00}. Druk op een functietoets om de invoer te testen.";
        // When payment is not marked Paid, a price of 0 is passed, so an unpaid configuration
        // never shows its stored PriceCents.
        ServicePaymentsOverviewText.Text = experiencePayment == null ? "Nog geen betaalconfiguratie ontvangen van Beheer." : string.Join(Environment.NewLine, (IEnumerable<string>)PaymentOverview.Describe(new PaymentOverviewInput(experiencePayment.Paid, experiencePayment.TestMode, experiencePayment.Method, experiencePayment.Paid ? experiencePayment.PriceCents : 0, experiencePayment.TerminalSerial, experiencePayment.BridgePort, experiencePayment.PaymentAdapter, experiencePayment.QrOnly, experiencePayment.Provider, experiencePayment.Connection)));
        RefreshNayaxPanel();
        // The calls named with Async are not awaited here, so they proceed independently of the
        // inventory fetch further down.
        RefreshCashBookAsync();
        RefreshLightingService();
        RefreshNetworkServiceAsync();
        RefreshUploadServiceAsync();
        RefreshReprintList();
        RefreshManualMediaText();
        RefreshActiveDesignService();
        RefreshServiceGlance();
        RefreshCutServiceAsync();
        ServiceAppVersionText.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "onbekend";
        ServiceComputerText.Text = Environment.MachineName;
        ServiceOsText.Text = RuntimeInformation.OSDescription;
        ServiceArchitectureText.Text = RuntimeInformation.OSArchitecture.ToString();
        // Placeholders stay visible while the background query runs. They are replaced on success,
        // timeout or failure, but not on cancellation.
        ServiceSpoolerText.Text = "Ophalen…";
        ServicePrinterInventoryText.Text = "Windows-printers en netwerk worden opgehaald…";

        (bool Connected, string? Address, string? Adapter, string? Mac) network;
        string space;
        bool databaseExists;
        WindowsPrinterInventorySnapshot inventory;
        // All four probes run together on a thread-pool thread. WaitAsync only stops waiting on
        // timeout or token cancellation; it does not abort the background work, which may still
        // finish later and is then ignored.
        try
        {
            (network, space, databaseExists, inventory) = await Task.Run(() => (GetNetworkInformation(), GetFreeDiskSpace(), File.Exists(AppPaths.DatabasePath), new WindowsPrinterInventory().GetCurrent()))
                .WaitAsync(ServiceOpenTimeouts.InfoRefresh, _remoteCommandLifetime.Token);
        }
        catch (TimeoutException)
        {
            // The UI is touched only while the fence is still current, but the timeout is logged
            // either way.
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceSpoolerText.Text = "Onbekend";
                ServicePrinterInventoryText.Text = "Windows reageerde niet binnen 10 s (printers/netwerk). Tik op Vernieuwen om opnieuw te proberen.";
            }
            AppendRuntimeLog("Servicepaneel: Windows-inventaris timeout.");
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancelling the lifetime token ends the refresh silently, with no UI update and no
            // log entry.
            return;
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the panel and the log, never the message.
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceSpoolerText.Text = "Onbekend";
                ServicePrinterInventoryText.Text = "Windows-inventaris ophalen mislukt (" + ex.GetType().Name + "). Tik op Vernieuwen.";
            }
            AppendRuntimeLog("Servicepaneel: Windows-inventaris fout " + ex.GetType().Name + ".");
            return;
        }
        // A successful fetch is still discarded if the fence is no longer current, so stale
        // results are not written after the await.
        if (!IsCurrentServiceDeviceOperation(fence, false))
            return;

        ServiceNetworkStatusText.Text = network.Connected ? "Verbonden" : "Offline";
        ServiceIpText.Text = network.Address ?? "geen";
        ServiceAdapterText.Text = network.Adapter ?? "geen actieve adapter";
        ServiceMacText.Text = network.Mac ?? "onbekend";
        ServiceOnlineText.Text = network.Connected ? "Netwerk actief" : "Geen netwerkverbinding";
        ServiceDiskText.Text = space;
        ServiceDatabaseText.Text = databaseExists ? "Beschikbaar" : "Niet gevonden";
        // The match is exact and case-sensitive, so any other spelling, including "Running", falls
        // through to "Onbekend".
        ServiceSpoolerText.Text = inventory.SpoolerStatus switch
        {
            "running" => "Actief",
            "stopped" => "Gestopt",
            "paused" => "Gepauzeerd",
            "starting" => "Start...",
            "stopping" => "Stopt...",
            _ => "Onbekend",
        };
        RefreshServiceOfflineText();
        string preferred = EffectivePrinterName();
        AgentHealth? agentHealth = _agentHealth;
        string agentText;
        if (agentHealth == null)
        {
            // With no health snapshot, the last connect error is shown, or "nog niet geprobeerd"
            // if there is none yet.
            agentText = " · PrintAgent: niet bereikbaar (" + (PrintAgentConnectError ?? "nog niet geprobeerd") + "; printen geblokkeerd)";
        }
        else
        {
            // Besides readiness, version and queue count, the summary reports whether the
            // effective booth printer has been prepared.
            string agentSummary = $" · PrintAgent: {(agentHealth.Ready ? "gereed" : "printers worden voorbereid")} ({agentHealth.Version}, {agentHealth.PrinterCount} wachtrijen" + $", boothprinter {(PrinterPrepared(preferred) ? "voorbereid" : "NIET voorbereid")}";
            string? lastError = agentHealth.LastError;
            agentText = agentSummary + (!string.IsNullOrEmpty(lastError) ? ", fout " + lastError : "") + ")";
        }
        // This is appended rather than assigned, so it must run after the switch above has set the
        // base spooler text.
        ServiceSpoolerText.Text += agentText;

        PrintJobAck? lastPrintJob = LastPrintJobReport.Current;
        if (lastPrintJob != null)
        {
            string? reason = lastPrintJob.Reason;
            // The acknowledgement time is shown in local HH:mm:ss. The reason is added only when
            // it is non-empty, and a missing printer shows as "-".
            ServiceSpoolerText.Text += $"\nLaatste printopdracht {lastPrintJob.AtUtc.ToLocalTime():HH:mm:ss}: {lastPrintJob.State}{(!string.IsNullOrEmpty(reason) ? " · " + reason : "")} · {lastPrintJob.Printer ?? "-"}";
        }
        else
            ServiceSpoolerText.Text += "\nLaatste printopdracht: geen sinds start";
        // The field is read again here, and the PrintAgent is prewarmed only when there is still
        // no health snapshot and the booth reports no busy activity.
        if (_agentHealth == null && !ActivitySnapshot().Busy)
            PrewarmPrintAgent(true);

        string[] array = inventory.PhysicalPrinters.Select(printer => printer.Name).ToArray();
        // The selection decision is based only on physical printer names, not on the full Windows
        // printer list.
        EffectivePrinterSelection selectionDecision = EffectivePrinterSelection(array);
        List<string> list = array.ToList();
        // When the decision asks for a change to a named printer, that name is put first so the
        // combo box has an item matching SelectedItem.
        if (selectionDecision.State == PrinterSelectionState.NeedsChange && selectionDecision.Name != null)
            list.Insert(0, selectionDecision.Name);
        // The flag marks the ItemsSource and SelectedItem assignments as programmatic. The finally
        // block clears it even if an assignment throws.
        _suppressPrinterSelectionEvent = true;
        try
        {
            ServicePrinterComboBox.ItemsSource = (IEnumerable)list.ToArray();
            ServicePrinterComboBox.SelectedItem = selectionDecision.Name;
        }
        finally
        {
            _suppressPrinterSelectionEvent = false;
        }
        // A printer name is kept only when the decision says printing is possible.
        string? printerName = selectionDecision.CanPrint ? selectionDecision.Name : null;
        ServicePrinterSelectionText.Text = DescribeSelection(selectionDecision);
        // A test print needs both a printable selection and a spooler reported as running,
        // compared here case-insensitively, unlike the switch above.
        ServiceTestPrintButton.IsEnabled = printerName != null && string.Equals(inventory.SpoolerStatus, "running", StringComparison.OrdinalIgnoreCase);
        // This counts every Windows printer, while the physical list on the next line may be
        // shorter.
        ServicePrinterCountText.Text = inventory.Printers.Count.ToString();
        ServicePhysicalPrinterText.Text = inventory.PhysicalPrinters.Count == 0 ? "Geen" : string.Join(", ", inventory.PhysicalPrinters.Select(printer => printer.Name));
        ServicePrinterInventoryText.Text = inventory.Printers.Count == 0 ? "Geen Windows-printers gevonden." : string.Join(Environment.NewLine, inventory.Printers.Select(ServicePrinterLine));

        // Payment is read again so the price line can show 0 when the configuration is not paid.
        DeviceExperiencePayment? payment = _config.Experience?.Payment;
        // The screen is shown 1-based, so ScreenIndex 0 prints "scherm: 1". When Experience is
        // null, the payment lines built by interpolation show an empty value, while the
        // concatenated lines fall back to "onbekend" or "geen".
        ServiceConfigText.Text = string.Join(Environment.NewLine,
            "versie: " + _config.DesiredVersion,
            $"greenscreen bèta (TEST): {_greenscreenStatus.State} — {_greenscreenStatus.Reason}",
            VirtualBackgroundServiceLine(),
            "taal: " + _config.Config.DefaultLang,
            "service-taal: " + _config.Config.ServiceLang,
            "bediening: " + _config.Config.Input,
            "schermstand: " + _config.Config.Orientation,
            $"scherm: {_config.Config.ScreenIndex + 1}",
            $"onderhoud: {_config.Config.Maintenance}",
            $"sessies geblokkeerd: {_config.Config.SessionsBlocked}",
            "beheerblokkade: " + (AdminBlock.Blocked ? "ja (" + (AdminBlock.Scope ?? "onbekend") + ")" : "nee"),
            "webcam (UVC): " + (_cameraService.ModeSelection?.Mode is { } mode ? $"{mode.Width}x{mode.Height} {mode.PixelFormat} (hoogste geverifieerde geprobeerde modus, bewijs: gedecodeerd frame)" : "geen geprobeerde modus geverifieerd — driverstandaard, afmetingen uit echte frames") + " — bron uvc-video-frame",
            "laatste origineel: " + (_lastOriginal is { } original ? $"{original.Width}x{original.Height} via {original.Backend}, bewijs {original.Proof}" : "nog geen"),
            "booth: " + (_config.Experience?.DeviceName ?? "onbekend"),
            "experience schema: " + (_config.Experience?.SchemaVersion.ToString() ?? "geen"),
            "experience id: " + (_config.Experience?.Id ?? "geen"),
            "experience versie: " + (_config.Experience?.Version.ToString() ?? "geen"),
            "experience fingerprint: " + (_config.Experience?.Fingerprint ?? "geen"),
            $"config uitgegeven: {_config.IssuedAt.ToLocalTime():dd-MM-yyyy HH:mm:ss}",
            "uitgifte mode: " + (_config.Experience?.Payment.Mode ?? "onbekend"),
            $"effectief betaald: {_config.Experience?.Payment.Paid}",
            "betaalbron: " + (_config.Experience?.Payment.Source ?? "onbekend"),
            "betaalmethode: " + (_config.Experience?.Payment.Method ?? "onbekend"),
            $"prijs centen: {(payment != null && payment.Paid ? payment.PriceCents : 0)}",
            $"testmodus: {_config.Experience?.Payment.TestMode}",
            $"QR-only: {_config.Experience?.Payment.QrOnly}",
            "config fingerprint: " + (_config.ConfigFingerprint ?? "niet beschikbaar"),
            $"opgeslagen: {_config.StoredUtc.ToLocalTime():dd-MM-yyyy HH:mm:ss}");
    }
}
