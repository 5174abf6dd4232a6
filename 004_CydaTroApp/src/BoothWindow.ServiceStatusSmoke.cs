/*
 * Drives the booth's service panel with fixture printer and camera data and reports two pass/fail
 * results through the supplied step callback. The printer check builds a fixture device status
 * with media data from the shared coordinator, renders its line and inspects the text. The camera
 * check cycles six telemetry snapshots through one status text block, awaiting rendering each
 * time. It passes only if each snapshot evaluates to its expected readiness key, renders visibly
 * and ends with the matching localized text.
 */
using System.Windows;
using CydaTro.Core.Cameras;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>Renders fixture printer and camera states on the service panel and reports
    /// whether each expected operator line is visible.</summary>
    private async Task SmokeCheckServiceStatusLinesAsync(Action<string, bool, object> step)
    {
        var now = DateTimeOffset.UtcNow;
        // The same fixture name, driver and port go to both the status and the media read, so both
        // describe one device; the media read gets a one-second TimeSpan.
        var device = PrinterStatusFlags.FromRaw("FIXTURE HiTi P525L", 0u, false, 0, "HiTi P525L", "USB001", now)
            .WithMedia(PrinterMediaCoordinator.Shared.Read(
                "FIXTURE HiTi P525L", "HiTi P525L", "USB001", now, TimeSpan.FromSeconds(1)));
        var printer = new WindowsPrinterInfo(
            "FIXTURE HiTi P525L", "HiTi P525L", "USB001", "Idle", 0, false, false, false)
        {
            Device = device,
        };
        ServicePrinterInventoryText.Text = ServicePrinterLine(printer);
        // Reading the text back from the control makes the checks use exactly what was assigned.
        var printerLine = ServicePrinterInventoryText.Text;
        var unreadablePrefix = ServiceStatusText.Get("media_unreadable_prefix", null);
        var hitiReason = ServiceStatusText.Get("media_reason_hiti", null);
        var (printerVisible, printerDetail) = await RenderedVisibleAsync(ServicePrinterInventoryText);
        // Passing needs the unreadable-media prefix immediately followed by the HiTi reason, the
        // winspool field name in the line, and no remaining-print count on the device.
        step("service_printer_line_visible",
            printerVisible
                && printerLine.Contains(unreadablePrefix + hitiReason, StringComparison.Ordinal)
                && printerLine.Contains("winspool.PRINTER_INFO_2.Status", StringComparison.Ordinal)
                && !device.RemainingPrints.HasValue,
            printerLine + " | " + printerDetail);

        // Each expected key is both what Evaluate must return and the suffix of the "cam_" text
        // lookup.
        var cases = new (string Expected, CameraTelemetrySnapshot Snapshot)[]
        {
            ("dcc_not_running", new CameraTelemetrySnapshot { DccOwner = "not_running" }),
            ("no_camera", new CameraTelemetrySnapshot { DccOwner = "existing", Selection = "no_camera" }),
            ("ambiguous", new CameraTelemetrySnapshot { DccOwner = "existing", Selection = "ambiguous" }),
            ("configured_missing", new CameraTelemetrySnapshot { DccOwner = "existing", Selection = "configured_missing" }),
            ("selected_untested", new CameraTelemetrySnapshot
            {
                DccOwner = "existing",
                Selection = "selected",
                SelectedCameraId = "FIXTURE-SN",
                Model = "Canon EOS 2000D",
            }),
            ("tested_original", new CameraTelemetrySnapshot
            {
                DccOwner = "existing",
                Selection = "selected",
                SelectedCameraId = "FIXTURE-SN",
                Model = "Canon EOS 2000D",
                LastOriginal = new CameraOriginalRecord(
                    "fixture", "fixture.jpg", "canon_dslr", "Canon EOS 2000D", 6000, 4000, null, null,
                    1L, "FIXTURE-SHA", true, now, null, default(FullResolutionProof))
                {
                    CameraId = "FIXTURE-SN",
                },
            }),
        };

        var details = new List<string>();
        var allVisible = true;
        foreach (var (expected, snapshot) in cases)
        {
            ServiceCameraStatusText.Text = "FIXTURE · " + CameraReadiness.Describe(snapshot, null);
            var cameraLine = ServiceCameraStatusText.Text;
            var (cameraVisible, cameraDetail) = await RenderedVisibleAsync(ServiceCameraStatusText);
            details.Add(cameraLine + " [" + cameraDetail + "]");
            // The &= keeps allVisible false after any failure while the loop still renders every
            // case, so details lists all six lines; a failing "ambiguous" case still lets the
            // remaining cases run.
            allVisible &= CameraReadiness.Evaluate(snapshot) == expected
                && cameraVisible
                && cameraLine.EndsWith(ServiceStatusText.Get("cam_" + expected, null), StringComparison.Ordinal);
        }

        // The service panel itself must also be Visible.
        step("service_camera_states_visible",
            allVisible && ServicePanel.Visibility == Visibility.Visible,
            string.Join(" | ", details));
    }
}
