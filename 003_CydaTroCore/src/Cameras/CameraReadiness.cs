namespace CydaTro.Core.Cameras;

/// <summary>Bounded backend-neutral readiness — DCC and the UVC webcam fallback share
/// one contract and one vocabulary, so the status page needs no
/// redesign. Over the telemetry snapshot only: never a system probe, doorway I/O,
/// MTP enumeration or camera-file read.</summary>
public static class CameraReadiness
{
    /// <summary>The status page's tokens — ONE vocabulary, UVC and DCC alike, so
    /// the operator page needs no second switch. Values equal the historical ready_state
    /// strings for the DCC path; UVC adds not_reported/webcam.</summary>
    public static string Evaluate(CameraTelemetrySnapshot? s)
    {
        if (s is null) return "not_reported";
        // A UVC snapshot reads "webcam" regardless of DCC state or any recorded original.
        if (s.Source == "uvc") return "webcam";
        // A wrapper-owner verdict outranks the selection state. An owner of "none" with an
        // unlisted selection reads not_reported, and any other owner reads not_responding.
        string tok = s.DccOwner switch      // wrapper-owned verdict first
        {
            "not_installed" => "dcc_not_installed",
            "not_running"   => "dcc_not_running",
            "not_responding"=> "dcc_not_responding",
            "conflict"      => "dcc_conflict",
            _ => s.Selection switch
            {
                "no_camera"        => "no_camera",
                "ambiguous"        => "ambiguous",
                "configured_missing" => "configured_missing",
                "select_failed"    => "select_failed",
                "selected"         => IsOriginalOfSelectedCamera(s) ? "tested_original" : "selected_untested",
                _                  => s.DccOwner == "none" ? "not_reported" : "dcc_not_responding"
            }
        };
        return tok;
    }

    /// <summary>Readiness is the client's answer to "is the camera positioned" —
    /// "verified" means the camera's own untouched file came back: the honest
    /// record names the current selected camera id and the capture backend, with
    /// byte and dimension identity present (a record without them is a merely
    /// loadable artefact, not readiness evidence).</summary>
    public static bool IsOriginalOfSelectedCamera(CameraTelemetrySnapshot s)
    {
        var rec = s.LastOriginal;
        if (rec is null) return false;
        // Without this check, two empty ids would compare equal.
        if (string.IsNullOrWhiteSpace(rec.CameraId) ||
            string.IsNullOrWhiteSpace(s.SelectedCameraId)) return false; // no id, no connection — never
        if (!string.Equals(rec.CameraId, s.SelectedCameraId, StringComparison.Ordinal)) return false; // "unknown == unknown"
        // Only Canon records count, so a UVC original never makes a camera "tested".
        if (CameraOriginal.BackendFromWire(rec.Backend) != CameraBackend.CanonDslr) return false;
        if (rec.Bytes <= 0 || rec.Width <= 0 || rec.Height <= 0 ||
            string.IsNullOrWhiteSpace(rec.Sha256)) return false; // identity is mandatory
        // A model missing on either side does not block. When both are present they must match,
        // ignoring case.
        return rec.Model is null || s.Model is null ||
               string.Equals(rec.Model, s.Model, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Each token becomes a "cam_" text key, so adding a token needs a matching text entry.
    /// </summary>
    public static string Describe(CameraTelemetrySnapshot? s, string? lang = null) =>
        CydaTro.Core.Printing.ServiceStatusText.Get("cam_prefix", lang) + CydaTro.Core.Printing.ServiceStatusText.Get("cam_" + Evaluate(s), lang);
}
