using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Cameras;

/// <summary>Which capture backend the booth should use for a camera. Mac, Native and Android name
/// where an inspected JPEG came from; Dslr and WindowsWebcam are the App's names.</summary>
public enum CameraBackend { Uvc, CanonDslr, None, Mac, Native, Android, Dslr = CanonDslr, WindowsWebcam = Uvc }

/// <summary>What the current code can actually do with a camera's device name.</summary>
public static class CameraCompatibility
{
    /// <summary>True when the backend we use today (digiCamControl's Canon/EOS support) handles this camera.</summary>
    public static bool IsCanon(string deviceName) => VendorOf(deviceName) == "Canon";

    /// <summary>Brand inferred from the device name only; no compatibility is claimed from it.</summary>
    public static string? VendorOf(string? deviceName)
    {
        // Null or blank names have no vendor, so IsCanon is false for them.
        if (string.IsNullOrWhiteSpace(deviceName)) return null;
        // Markers are lower case and matched ordinally against the lowered name, so matching
        // ignores case; the first vendor in BackendVendors with a matching marker wins, which
        // makes list order decide when a name holds markers of two brands.
        var lower = deviceName.ToLowerInvariant();
        foreach (var (vendor, markers, _) in BackendVendors)
            if (markers.Any(m => lower.Contains(m, StringComparison.Ordinal))) return vendor;
        return null;
    }

    /// <summary>Capability view for the detection UI.</summary>
    public static CameraModelProfile Describe(CameraDetectionReport report)
    {
        // The adapter is checked before the device, so a missing adapter is reported as such even
        // when no camera is attached; both early cases show the webcam backend.
        if (!report.AdapterAvailable)
            return new CameraModelProfile
            {
                Vendor = "—",
                Model = "geen adapter",
                Backend = CameraBackend.Uvc,
                Detection = CameraCapabilityStatus.Unsupported,
                Note = "De Canon-adapter (digiCamControl) is niet geïnstalleerd; de booth gebruikt de webcam."
            };
        // An empty or blank name counts as no camera even when the adapter says a device is
        // connected.
        if (!report.DeviceConnected || string.IsNullOrWhiteSpace(report.DeviceName))
            return new CameraModelProfile
            {
                Vendor = "—",
                Model = "geen camera gevonden",
                Backend = CameraBackend.Uvc,
                Detection = CameraCapabilityStatus.Unsupported,
                Note = "Adapter aanwezig, maar er is geen camera aangesloten of aangezet."
            };

        // Source-backed result from the live session: every field comes from a reply to digiCamControl.
        if (report.Capabilities is { } c)
        {
            // The catalogue brand wins over the brand guessed from the name, and the label falls
            // back to "Onbekend merk" only when both are missing; endurance stays unknown because
            // no session reply covers it.
            return new CameraModelProfile
            {
                Vendor = report.Catalog?.Brand ?? VendorOf(report.DeviceName) ?? "Onbekend merk",
                Model = report.DeviceName,
                Backend = CameraBackend.CanonDslr,
                Detection = CameraCapabilityStatus.Detected,
                Capture = c.Capture.Status,
                LiveView = c.LiveView.Status,
                Autofocus = c.Autofocus.Status,
                Endurance = CameraCapabilityStatus.Unknown,
                Note = report.Catalog is null
                    ? "Gevonden via digiCamControl; model staat niet in de officiële digiCamControl-tabel. Live view/video onbekend; nog niet getest op deze booth."
                    : $"Gevonden via digiCamControl; {report.Catalog.Model} staat in de officiële digiCamControl-tabel. Nog niet getest op deze booth."
            };
        }

        // No live evidence reached the caller: report what the adapter's flags say, unconfirmed ones as unknown.
        var vendor = VendorOf(report.DeviceName);
        // The backend stays CanonDslr even for an unrecognised brand; only the note warns that it
        // is untested.
        return new CameraModelProfile
        {
            Vendor = vendor ?? "Onbekend merk",
            Model = report.DeviceName,
            Backend = CameraBackend.CanonDslr,
            Detection = CameraCapabilityStatus.Detected,
            Capture = report.SupportsFileTransfer ? CameraCapabilityStatus.Detected : CameraCapabilityStatus.Unknown,
            LiveView = report.SupportsLiveView ? CameraCapabilityStatus.Detected : CameraCapabilityStatus.Unknown,
            Autofocus = report.SupportsAutofocus ? CameraCapabilityStatus.Detected : CameraCapabilityStatus.Unknown,
            Endurance = CameraCapabilityStatus.Unknown,
            Note = vendor is null
                ? "Gevonden via de adapter, maar het merk staat niet in de backendlijst; behandel als niet ondersteund tot getest."
                : "Gemeld door de adapter. Een afdruk-/dagtest op deze booth is nog niet gedaan."
        };
    }

    /// <summary>Picks the camera for the next session. Default preference: a ready spiegelreflex; otherwise the UVC webcam (proven path); else nothing.</summary>
    public static CameraPlan Choose(CameraDetectionReport report, bool uvcAvailable, bool preferDslr = true) =>
        Choose(report, uvcAvailable, CameraSourcePreference.Auto, preferDslr);

    /// <summary>
    /// Chooses the camera for the next session.
    /// A <em>concrete</em> preference ("Spiegelreflex" / "Webcam") selects exactly that camera
    /// and reports "still uninitialised" gracefully when it is missing — it never silently falls
    /// back to the other one, because the customer asked for a specific camera. Only
    /// <see cref="CameraSourcePreference.Auto"/> keeps the DSLR → webcam fallback for "geen
    /// camera" availability.
    /// </summary>
    public static CameraPlan Choose(CameraDetectionReport report, bool uvcAvailable, CameraSourcePreference source,
        bool preferDslr = true)
    {
        // A DSLR counts as ready with adapter, connection and file transfer; live view and
        // autofocus are not required.
        var dslr = report.AdapterAvailable && report.DeviceConnected && report.SupportsFileTransfer;

        // Concrete preferences return before preferDslr is read, so that flag only affects Auto.
        if (source == CameraSourcePreference.Dslr)
            return dslr
                ? new CameraPlan(CameraBackend.CanonDslr, "spiegelreflex gekozen")
                : new CameraPlan(CameraBackend.None, "gekozen spiegelreflex niet beschikbaar");
        if (source == CameraSourcePreference.Uvc)
            return uvcAvailable
                ? new CameraPlan(CameraBackend.Uvc, "webcam gekozen")
                : new CameraPlan(CameraBackend.None, "gekozen webcam niet gevonden");

        // Auto: a ready spiegelreflex wins when allowed, otherwise the proven webcam, otherwise nothing.
        if (preferDslr && dslr) return new CameraPlan(CameraBackend.CanonDslr, "spiegelreflex beschikbaar");
        // With preferDslr false the webcam wins even over a ready DSLR; the reason text separates
        // that choice from a real fallback.
        if (uvcAvailable) return new CameraPlan(CameraBackend.Uvc, dslr ? "webcam gekozen" : "terugval op webcam");
        // A ready DSLR is still used when preferDslr is false but no webcam exists.
        if (dslr) return new CameraPlan(CameraBackend.CanonDslr, "alleen spiegelreflex beschikbaar");
        return new CameraPlan(CameraBackend.None, "geen camera gevonden");
    }

    /// <summary>
    /// Maintained matrix. Only what the code reaches is reported as reachable; everything else stays
    /// unknown.
    /// </summary>
    public static readonly IReadOnlyList<CameraModelProfile> Matrix = new[]
    {
        new CameraModelProfile
        {
            // Every status here stays Unknown because support is decided per attached model, never
            // per brand.
            Vendor = "Per model (officiële digiCamControl-tabel)",
            Model = "Spiegelreflex/systeemcamera via draaiende digiCamControl (DCCPipe)",
            Backend = CameraBackend.CanonDslr,
            Detection = CameraCapabilityStatus.Unknown,
            Capture = CameraCapabilityStatus.Unknown,
            LiveView = CameraCapabilityStatus.Unknown,
            Autofocus = CameraCapabilityStatus.Unknown,
            Endurance = CameraCapabilityStatus.Unknown,
            Note = "Alleen wat digiCamControl voor de aangesloten camera antwoordt telt; live view/video per model "
                 + "uit de officiële tabel. Geen merkbrede claim; nog niet fysiek getest."
        },
        new CameraModelProfile
        {
            Vendor = "Overig",
            Model = "USB-webcam (UVC)",
            Backend = CameraBackend.Uvc,
            Detection = CameraCapabilityStatus.Detected,
            Capture = CameraCapabilityStatus.Detected,
            LiveView = CameraCapabilityStatus.Detected,
            Autofocus = CameraCapabilityStatus.Unsupported,
            Endurance = CameraCapabilityStatus.Unknown,
            Note = "Altijd beschikbaar als terugval wanneer er geen spiegelreflex is."
        }
    };

    /// <summary>
    /// Vendor labels for compatibility checks. Vendor markers identify the brand; concrete support is
    /// decided by what digiCamControl reports for the attached camera, not by a manual brand list.
    /// </summary>
    public static readonly IReadOnlyList<(string Vendor, string[] Markers, string Backend)> BackendVendors = new[]
    {
        ("Canon", new[] { "canon", "eos" }, "digiCamControl: Canon EOS via Canon SDK"),
        ("Nikon", new[] { "nikon" }, "digiCamControl: Nikon via PTP/MTP"),
        ("Sony", new[] { "sony", "ilce", "slt-", "dsc-rx" }, "digiCamControl: beperkt (geselecteerde Sony-modellen)")
    };
}
