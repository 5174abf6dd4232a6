/*
 * Runs the booth window's service menu. The window-wide key handler blocks Alt+F4, opens the PIN
 * prompt on Ctrl+Alt+S, and swallows function keys as a key test while the panel is visible. Other
 * keys go to keystroke payment or session start. An authorized open stores the grant, resets the
 * payment-history UI, shows the panel and starts the idle watch, and the close paths undo this.
 * Camera and printer handlers first capture a device fence and check it again after each await, so
 * results from a stale operation are dropped without touching the UI.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Returns details of the fastest adapter that is up, is not loopback and has a non-loopback
    /// IPv4 unicast address, with its MAC as colon-separated hex pairs. When no adapter qualifies,
    /// Connected falls back to the operating system's general availability flag and all details are
    /// null.
    /// </summary>
    private static (bool Connected, string? Address, string? AdapterName, string? MacAddress) GetNetworkInformation()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(adapter => adapter.Speed)
            .ToArray())
        {
            var ipv4 = adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address.Address));
            if (ipv4 is null) continue;
            var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
            // An adapter with no physical address yields an empty byte array, which is reported as
            // a null MAC instead of an empty string.
            var mac = bytes.Length == 0 ? null : string.Join(":", bytes.Select(value => value.ToString("X2")));
            return (true, ipv4.Address.ToString(), adapter.Name, mac);
        }
        // Connected can be true here even though no address was found.
        return (NetworkInterface.GetIsNetworkAvailable(), null, null, null);
    }

    private static string GetFreeDiskSpace()
    {
        try
        {
            // Measures the drive that holds the Windows system directory. An empty root and any
            // exception both produce the same placeholder text.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrWhiteSpace(root)) return "onbekend";
            var drive = new DriveInfo(root);
            return FormatBytes(drive.AvailableFreeSpace);
        }
        catch
        {
            return "onbekend";
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units, so 5,368,709,120 bytes / 1024³ = 5.0, shown as "5.0 GB" with one
        // decimal.
        var gigabytes = bytes / 1024d / 1024d / 1024d;
        return $"{gigabytes:0.0} GB";
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // While Alt is held, F4 arrives as Key.System with SystemKey F4, so both forms are
        // checked.
        var altF4 = e.Key == Key.F4 || (e.Key == Key.System && e.SystemKey == Key.F4);
        // When the shortcut is blocked, the key is consumed and no later branch runs.
        if (StartupPresentation.BlockCloseShortcut(alt, altF4))
        {
            e.Handled = true;
            return;
        }
        // HasFlag with the combined flags requires both Alt and Control, and it still matches when
        // Shift is also held.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt | ModifierKeys.Control) && e.Key == Key.S)
        {
            ShowServicePinPrompt();
            e.Handled = true;
            return;
        }
        // While the panel is visible, an unmodified F1–F24 key only shows which key arrived next
        // to the keystroke key configured for cash interface 2, and then is consumed. So during
        // the test it never reaches the keystroke payment handler below.
        if (ServicePanel.Visibility == Visibility.Visible && Keyboard.Modifiers == ModifierKeys.None)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var candidate = key >= Key.F1 && key <= Key.F24;
            if (candidate)
            {
                var ci2 = Ci2ConfigParser.Parse(_config.CashInterface2);
                ServiceCash2KeyTestText.Text = $"Toets {(e.Key == Key.System ? e.SystemKey : e.Key)} ontvangen. In Beheer ingesteld: {ci2.KeystrokeKey ?? "geen"}. Er is geen betaling geboekt.";
                e.Handled = true;
                return;
            }
        }
        // Only unmodified keys, and only while no service menu is open anywhere, are offered to
        // keystroke payment. If that handler consumes the key, processing stops.
        if (Keyboard.Modifiers == ModifierKeys.None && !ServiceMenuOpenAnywhere)
        {
            Ci2Keystroke_PreviewKeyDown(sender, e);
            if (e.Handled) return;
        }
        // While cash interface 2 has locked the guest, every key not coming from a service input
        // is swallowed.
        if (Cash2GuestLocked && !IsCash2ServiceInput(e.OriginalSource)) { e.Handled = true; return; }
        // Input mode "button" or "both", compared case-insensitively, lets Enter or Space start a
        // session, but only while the panel is hidden and both start checks pass.
        var button = string.Equals(_config.Config.Input, "button", StringComparison.OrdinalIgnoreCase) || string.Equals(_config.Config.Input, "both", StringComparison.OrdinalIgnoreCase);
        if (ServicePanel.Visibility != Visibility.Visible && button && (e.Key == Key.Enter || e.Key == Key.Space) && CanStartSession && _session.CanStart)
        {
            StartSession_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Sensitive inputs are cleared before the panel is hidden, then the kiosk state is
        // restored and the close is reported.
        if (e.Key == Key.Escape && ServicePanel.Visibility == Visibility.Visible)
        {
            StopServiceIdleWatch();
            ClearServiceSensitiveInputs();
            ServicePanel.Visibility = Visibility.Collapsed;
            RestoreOnlineKiosk();
            OnNativeServicePanelClosed();
            OnServiceMenuClosedByOperator();
            e.Handled = true;
        }
    }

    internal void OpenServiceMenuAuthorized(ServiceMenuGrant grant)
    {
        // Stores the grant and clears any payment grant and opening, so payment history needs its
        // own unlock with the service code.
        ArgumentNullException.ThrowIfNull(grant);
        _serviceGrant = grant;
        _servicePaymentGrant = null;
        _servicePaymentOpening = null;
        ServicePaymentRows.Children.Clear();
        ServicePaymentRevenueText.Text = "";
        ServicePaymentRefreshButton.IsEnabled = false;
        ServicePaymentHistoryStatusText.Text = "Betaalhistorie is beschikbaar na openen met de servicecode.";
        AppendRuntimeLog($"Servicepaneel geopend ({grant.Origin}).");
        _serviceOpen.Opened();
        ShowNativeServiceOverlay();
        // Clamps the panel width: a 1200 px window gives 1000, 300 px gives 360 and 800 px gives
        // 800.
        ServicePanel.Width = Math.Min(1000, Math.Max(360, ActualWidth));
        ServicePanel.Visibility = Visibility.Visible;
        RefreshServiceInformation();
        // The camera list refreshes on open only when the online edition owns the webcam.
        if (OnlineEditionOwnsWebcam) ServiceRefreshCameras_Click(this, new RoutedEventArgs());
        StartServiceIdleWatch();
        // Activate and Focus send keys such as Escape to this window's handler.
        Activate();
        Focus();
    }

    private async void ServiceRefreshCameras_Click(object sender, RoutedEventArgs e)
    {
        // A null fence ends the handler silently. In async void handlers, every failure is caught
        // here so it can't reach the dispatcher.
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        try
        {
            // In online mode, it detects DSLRs and lists Windows video cameras without opening
            // them, so the webcam stays with the online edition. A failed listing becomes status
            // text instead of ending the refresh.
            if (OnlineEditionOwnsWebcam)
            {
                ServiceCameraStatusText.Text = "Camera's zoeken (zonder te openen)...";
                await DetectDslrAsync(_remoteCommandLifetime.Token);
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                UpdateOnlineCameraReadiness();
                string winList;
                try { winList = DescribeListedCameras(await ListVideoCamerasWithoutOpeningAsync()); }
                catch (Exception ex) { winList = "Camera-lijst van Windows mislukt: " + ex.Message; }
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                ServiceCameraStatusText.Text = winList + " " + DescribeCameraHardware();
            }
            else await RefreshCameraDevicesAsync(fence);
        }
        catch (Exception ex)
        {
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceCameraStatusText.Text = "Camera zoeken mislukt: " + ex.Message;
        }
    }

    private async void ServiceCameraSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // Changes made during a refresh, and any change in online mode, are ignored, so only
        // operator picks in native mode start a preview.
        if (_cameraRefreshInProgress) return;
        if (ServiceCameraComboBox.SelectedItem is not CameraDeviceInfo camera) return;
        if (OnlineEditionOwnsWebcam)
            return;
        try { await StartCameraPreviewAsync(camera, fence); }
        catch (Exception ex)
        {
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceCameraStatusText.Text = "Camera wisselen mislukt: " + ex.Message;
        }
    }

    private async void ServiceTestPrint_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        PrinterQueueFacts[] queues;
        try { queues = await LoadPrinterQueuesAsync(); }
        catch (Exception ex) { if (IsCurrentServiceDeviceOperation(fence)) ServicePrintResultText.Text = "Printerlijst niet beschikbaar (" + ex.GetType().Name + ")."; return; }
        // After loading the queues, it stops when the fence is stale or a service action block
        // applies to the current grant.
        if (!IsCurrentServiceDeviceOperation(fence) || ServiceActionBlock(_serviceGrant) is not null) return;
        var selection = EffectivePrinterSelection(queues.Select(p => p.Name).ToArray());
        var printerName = selection.CanPrint ? selection.Name : null;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            ServicePrintResultText.Text = "Geen printbare printer: " + DescribeSelection(selection);
            return;
        }
        ServiceTestPrintButton.IsEnabled = false;
        ServicePrintResultText.Text = "Testafdruk wordt naar '" + printerName + "' gestuurd...";
        try
        {
            // Copies from config are clamped: null gives 1, 0 gives 1 and 50 gives 20.
            var copies = Math.Clamp(_config.Printer?.Copies ?? 1, 1, 20);
            var request = new TestPrintRequest { PrinterName = printerName, Copies = copies, Landscape = string.Equals(_config.Config.Orientation, "landscape", StringComparison.OrdinalIgnoreCase), BoothVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) };
            // A new GUID in "n" format (32 hex digits, no hyphens) makes each click's payload hash
            // and job title unique.
            var testId = $"service-test:{Guid.NewGuid():n}";
            // Checks again just before submitting, including that the chosen printer is still the
            // effective one.
            if (!IsCurrentServiceDeviceOperation(fence) || ServiceActionBlock(_serviceGrant) is not null || printerName != EffectivePrinterName()) return;
            var report = await SubmitPrintAsync(testId, printerName, PrintPayloadHash.Of($"service-test|{printerName}|{request.Copies}|{request.Landscape}|{testId}"), "CydaTro printertest " + testId, Core.Printing.PrintKind.Testprint, request, _remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServicePrintResultText.Text = DescribeTestPrint(printerName, report);
            // A successful test print while print faults block the booth resets the failure
            // counter and refreshes the session UI.
            if (report.Ok && PrintFaultBlocked)
            {
                _printFailures.Reset();
                AppendRuntimeLog("Printstoring opgeheven na geslaagde testprint.");
                RefreshSessionUi();
            }
            // Only a submitted job with a job id goes on to spooler confirmation. Strong evidence
            // means the spooler reported the job completed.
            if (report.State == "submitted" && report.JobId is { } jobId)
            {
                var (verdict, proof, strongEvidence, systemJobId) = await ConfirmTestJobAndRecordProofAsync(printerName, testId, jobId, _remoteCommandLifetime.Token);
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                ServicePrintResultText.Text += Environment.NewLine + (strongEvidence
                    ? $"Printerbewijs vastgelegd: spooler meldde deze testopdracht voltooid (niet fysiek gemeten)."
                    : $"Geen printerbewijs: {verdict.Reason} / {proof.Reason}. Betaald printen blijft geblokkeerd.");
            }
            return;
        }
        catch (OperationCanceledException) { if (IsCurrentServiceDeviceOperation(fence)) ServicePrintResultText.Text = "Testafdruk geannuleerd."; return; }
        catch (Exception ex) { if (IsCurrentServiceDeviceOperation(fence)) ServicePrintResultText.Text = "Testafdruk mislukt: " + ex.Message; return; }
        finally { if (IsCurrentServiceDeviceOperation(fence)) { ServiceTestPrintButton.IsEnabled = true; RefreshServiceInformation(); } }
    }

    private void ServicePrinterSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Saves the operator's printer pick as a local service choice, and skips it when it
        // matches the current effective name ignoring case.
        if (CaptureServiceDeviceFence() is null) return;
        if (_suppressPrinterSelectionEvent) return;
        if (ServicePrinterComboBox.SelectedItem is not string chosen || string.IsNullOrWhiteSpace(chosen)) return;
        var current = EffectivePrinterSelection(null);
        if (string.Equals(current.Name, chosen, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            var saved = SaveServicePrinterSelection(chosen);
            ServicePrinterSelectionText.Text = "Opgeslagen als lokale servicekeuze: " + DescribeSelection(saved);
        }
        catch (Exception ex)
        {
            ServicePrinterSelectionText.Text = "Opslaan mislukt (" + ex.Message + "). Nog steeds actief: " + DescribeSelection(current);
            // The suppression flag stops the reverted selection from re-entering this handler, and
            // finally clears the flag even if the assignment throws.
            _suppressPrinterSelectionEvent = true;
            try { ServicePrinterComboBox.SelectedItem = current.Name; }
            finally { _suppressPrinterSelectionEvent = false; }
        }
    }

    private void RefreshService_Click(object sender, RoutedEventArgs e) { RefreshSessionUi(); RefreshServiceInformation(); }
    private void CloseService_Click(object sender, RoutedEventArgs e)
    {
        // When the desktop is paused and the kiosk can't be restored, the panel stays open and
        // nothing is cleared.
        if (_desktopPaused && !RestoreKioskAfterDesktop()) return;
        StopServiceIdleWatch();
        ClearServiceSensitiveInputs();
        // The stored grant is dropped here, after the idle watch stops and sensitive inputs are
        // cleared.
        _serviceGrant = null;
        ServicePanel.Visibility = Visibility.Collapsed;
        RestoreOnlineKiosk(); OnNativeServicePanelClosed();
        OnServiceMenuClosedByOperator();
    }
    private void ExitApp_Click(object sender, RoutedEventArgs e)
    {
        // The kiosk restore result is ignored here. The operator stop hold is written before
        // logging and shutdown.
        if (_desktopPaused) RestoreKioskAfterDesktop();
        WriteOperatorStopHold();
        AppendRuntimeLog("App afgesloten door operator (operator-stop vastgelegd).");
        Application.Current.Shutdown();
    }
}
