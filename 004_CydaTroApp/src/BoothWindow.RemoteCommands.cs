/*
 * Runs the booth's remote maintenance commands: camera and printer rechecks, a runtime log tail, a
 * photo test and a print test. Each returns a RemoteCommandOutcome whose data dictionary carries
 * status fields and whose failure code names the first blocking condition found. Photo tests go
 * either to the DSLR online capture or to the native webcam, depending on the preferred source and
 * on whether the online edition owns the webcam. Both capture paths hold an activity capture lease
 * while they run. A background loop accepts connections on a single-instance, ACL-restricted named
 * pipe and hands each one to the gate handler before waiting for the next.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Cameras;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Storage;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async Task<RemoteCommandOutcome> CameraRecheckAsync()
    {
        // While activity is busy, DSLR redetection is skipped and "fresh"/"dslr_rechecked" report
        // false, so the DSLR fields reflect the cached state.
        bool busy = _activity.Snapshot(DateTimeOffset.UtcNow).Busy;
        if (!busy) { _dslrDetectedAtUtc = null; await RedetectDslrIfStaleAsync(); }
        UpdateOnlineCameraReadiness();
        bool uvcReady = !OnlineEditionOwnsWebcam && _cameraService.HasFreshFrame;
        // Dslr needs DslrConnected. UsbWebcam needs the browser's report when the online edition
        // owns the webcam, and a fresh native frame otherwise. Any other preference accepts either
        // camera.
        bool ready = CurrentCameraSettings.Source switch { CameraSourcePreference.Dslr => DslrConnected, CameraSourcePreference.UsbWebcam => OnlineEditionOwnsWebcam ? _browserCameraReady : uvcReady, _ => DslrConnected || (OnlineEditionOwnsWebcam ? _browserCameraReady : uvcReady) };
        // Age of the last browser camera report in seconds, or null if none has arrived; it is
        // rounded to whole seconds in the data.
        double? browserReportAgeSec = _browserCameraReportedAtUtc is { } reportedAt ? (DateTimeOffset.UtcNow - reportedAt).TotalSeconds : null;
        var data = new Dictionary<string, object?>
        {
            ["fresh"] = !busy,
            ["dslr_rechecked"] = !busy,
            ["dslr_connected"] = DslrConnected,
            ["dslr_model"] = !DslrConnected ? null : _dslrReport?.DeviceName ?? _dslrProfile?.Model,
            ["browser_camera_ready"] = _browserCameraReady,
            ["browser_report_age_s"] = browserReportAgeSec is { } age ? Math.Round(age) : null,
            ["camera_ready"] = ready,
            ["native_webcam_ready"] = uvcReady,
            ["capture_tested"] = false
        };
        // A failure still carries the full data, so the caller can see which readiness field was
        // false.
        return ready
            ? RemoteCommandOutcome.Done(data)
            : RemoteCommandOutcome.Failed("camera_not_ready", data);
    }

    /// <summary>
    /// Takes a fresh printer inventory on every call. The configured name is matched
    /// case-insensitively against all printers in the snapshot, but only PhysicalPrinters are
    /// listed in the data.
    /// </summary>
    private RemoteCommandOutcome PrinterRecheck()
    {
        var snapshot = new WindowsPrinterInventory().GetCurrent();
        var configured = EffectivePrinterName();
        var match = string.IsNullOrWhiteSpace(configured)
            ? null
            : snapshot.Printers.FirstOrDefault(p => string.Equals(p.Name, configured, StringComparison.OrdinalIgnoreCase));
        var data = new Dictionary<string, object?>
        {
            ["fresh"] = true,
            ["spooler"] = snapshot.SpoolerStatus,
            ["printers"] = snapshot.PhysicalPrinters.Select(p => new { name = p.Name, status = p.Status, offline = p.WorkOffline, jobs = p.JobCount }).ToList(),
            ["configured"] = configured,
            ["configured_present"] = match is not null,
            ["configured_status"] = match?.Status,
            ["print_required"] = PrintRequired
        };
        // With no configured printer, the outcome depends only on PrintRequired. Otherwise
        // "missing" is checked before "offline".
        if (string.IsNullOrWhiteSpace(configured))
            return PrintRequired ? RemoteCommandOutcome.Failed("printer_not_configured", data) : RemoteCommandOutcome.Done(data);
        if (match is null) return RemoteCommandOutcome.Failed("configured_printer_missing", data);
        if (match.WorkOffline) return RemoteCommandOutcome.Failed("configured_printer_offline", data);
        return RemoteCommandOutcome.Done(data);
    }

    /// <summary>
    /// Returns at most the last 200 non-empty lines from the last 256 KiB of runtime.log.
    /// ReadWrite|Delete sharing lets the file open while another writer still holds it.
    /// </summary>
    private static RemoteCommandOutcome LogsFetch()
    {
        var path = Path.Combine(AppPaths.LogsDirectory, "runtime.log");
        if (!File.Exists(path))
            return RemoteCommandOutcome.Failed("log_missing", null);
        string text;
        bool truncatedHead;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            truncatedHead = fs.Length > 256 * 1024;
            // For a 1,000,000-byte log this reads only the final 262,144 bytes. The first line
            // read is then usually cut mid-line, which is why it is skipped below.
            if (truncatedHead) fs.Seek(-256 * 1024, SeekOrigin.End);
            using var reader = new StreamReader(fs);
            text = reader.ReadToEnd();
        }
        var all = text.Split('\n');
        IEnumerable<string> recent = truncatedHead ? all.Skip(1) : all;
        // Lines longer than 400 characters are cut to their first 400, which also drops any
        // trailing '\r'. Shorter lines have only '\r' trimmed.
        var lines = recent.Where(l => l.Length > 0).TakeLast(200)
            .Select(l => l.Length > 400 ? l[..400] : l.TrimEnd('\r'))
            .ToList();
        // total_lines is null after truncation because the split would count only the tail.
        // Otherwise it is the number of '\n'-separated pieces, including a trailing empty one.
        return RemoteCommandOutcome.Done(new Dictionary<string, object?>
        {
            ["log"] = "runtime.log",
            ["lines"] = lines,
            ["total_lines"] = truncatedHead ? (int?)null : all.Length
        });
    }

    /// <summary>
    /// Check order matters. A missing DSLR fails first when the DSLR is required. Then the native
    /// webcam is used if this app owns it. A browser-owned webcam only yields a probe report. Only
    /// the remaining case reaches the DSLR capture.
    /// </summary>
    private async Task<RemoteCommandOutcome> PhotoTestAsync(string commandId, CancellationToken ct)
    {
        var source = CurrentCameraSettings.Source;
        if (source == CameraSourcePreference.Dslr && !DslrConnected)
            return RemoteCommandOutcome.Failed("camera_not_ready", null);
        if (!OnlineEditionOwnsWebcam && (source == CameraSourcePreference.UsbWebcam || !DslrConnected))
            return await TestNativeWebcamAsync(ct);
        // A webcam owned by the online edition cannot be captured here, so this always fails with
        // a probe-only code while still reporting the browser's readiness.
        if (source == CameraSourcePreference.UsbWebcam || !DslrConnected)
        {
            UpdateOnlineCameraReadiness();
            return RemoteCommandOutcome.Failed(
                "photo_test_probe_only_browser_camera",
                new Dictionary<string, object?>
                {
                    ["source"] = "browser",
                    ["mode"] = "probe_only",
                    ["browser_camera_ready"] = _browserCameraReady,
                    ["saved_capture"] = false,
                    ["capture_tested"] = false
                });
        }

        // The lease is held until the method returns, covering the capture and the result
        // inspection.
        using var lease = _activity.BeginCapture(DateTimeOffset.UtcNow);
        var result = await CaptureForOnlineAsync("cmd-" + commandId);
        // The capture result is read through its JSON form; "ok" must be JSON true, not just
        // truthy.
        var root = JsonSerializer.SerializeToElement<object>(result);
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        // Size is estimated from the base64 length: 4000 characters gives 4000*3/4 = 3000 bytes.
        // Padding makes this slightly high.
        var bytes = ok && root.TryGetProperty("jpgBase64", out var b64)
            ? (b64.GetString()?.Length ?? 0) * 3 / 4
            : 0;
        var data = new Dictionary<string, object?>
        {
            ["source"] = "dslr",
            ["bytes"] = bytes,
            ["saved_capture"] = ok && bytes > 0,
            ["capture_tested"] = ok && bytes > 0
        };
        if (ok && bytes > 0 && root.TryGetProperty("jpgBase64", out var full))
        {
            if (full.GetString() is { } fullBase64)
            {
                try
                {
                    // A malformed base64 payload leaves preview_jpeg null instead of failing a
                    // capture that already succeeded.
                    data["preview_jpeg"] = SmallPreviewBase64(Convert.FromBase64String(fullBase64));
                }
                catch (FormatException) { data["preview_jpeg"] = null; }
            }
        }
        // On failure the result's "reason" string is used when present, else capture_failed.
        return ok && bytes > 0
            ? RemoteCommandOutcome.Done(data)
            : RemoteCommandOutcome.Failed(root.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "capture_failed" : "capture_failed", data);
    }

    /// <summary>
    /// Long side at most 640 px, JPEG quality 70.
    /// </summary>
    internal static string? SmallPreviewBase64(byte[] jpeg) => PreviewBase64(jpeg, 640, 70);

    /// <summary>
    /// Tries each size/quality pair from largest to smallest and returns the first preview whose
    /// decoded size is under 200,000 bytes. For example, if the 1280/72 encode is 260 KB and
    /// 1024/65 is 180 KB, the second is returned. Null means no pair fit.
    /// </summary>
    internal static string? HdPreviewBase64(byte[] jpeg)
    {
        foreach (var (maxSide, quality) in new[] { (1280, 72), (1024, 65), (800, 55), (640, 45) })
        {
            var preview = PreviewBase64(jpeg, maxSide, quality);
            if (preview is not null && Convert.FromBase64String(preview).Length < 200_000) return preview;
        }
        return null;
    }

    /// <summary>
    /// Decodes the JPEG, scales it down when its long side exceeds maxSide, and re-encodes it. Null
    /// means the encoded size reached 400,000 bytes or one of the listed decode/encode errors
    /// occurred.
    /// </summary>
    private static string? PreviewBase64(byte[] jpeg, int maxSide, int quality)
    {
        try
        {
            using var src = new MemoryStream(jpeg);
            // OnLoad reads all pixels now, so the bitmap stays usable after the source stream is
            // disposed.
            var raw = BitmapFrame.Create(src, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var longSide = Math.Max(raw.PixelWidth, raw.PixelHeight);
            BitmapSource shown = raw;
            if (longSide > maxSide)
            {
                // The uniform scale keeps the aspect ratio: 4000x3000 with maxSide 640 gives 0.16,
                // so 640x480.
                var scale = (double)maxSide / longSide;
                shown = new TransformedBitmap(raw, new ScaleTransform(scale, scale));
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(shown));
            using var dst = new MemoryStream();
            encoder.Save(dst);
            var length = dst.Length;
            return length > 0 && length < 400_000 ? Convert.ToBase64String(dst.ToArray()) : null;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        { return null; }
    }

    /// <summary>
    /// Needs a fresh frame. It writes the latest frame to a unique temp file, measures it, reads it
    /// back for the preview, and deletes it in the finally block.
    /// </summary>
    private async Task<RemoteCommandOutcome> TestNativeWebcamAsync(CancellationToken ct)
    {
        if (!_cameraService.HasFreshFrame)
        {
            return RemoteCommandOutcome.Failed("camera_not_ready", null);
        }

        using var lease = _activity.BeginCapture(DateTimeOffset.UtcNow);
        var path = Path.Combine(Path.GetTempPath(), $"torrinia-camera-test-{Guid.NewGuid():n}.jpg");
        try
        {
            var result = await _cameraService.CaptureLatestFrameAsync(path, ct);
            var bytes = result.Success && File.Exists(path) ? new FileInfo(path).Length : 0;
            if (bytes == 0)
            {
                return RemoteCommandOutcome.Failed("capture_failed", null);
            }
            var data = new Dictionary<string, object?>
            {
                ["source"] = "uvc",
                ["bytes"] = bytes,
                ["saved_capture"] = true,
                ["capture_tested"] = true
            };
            var jpeg = await File.ReadAllBytesAsync(path, ct);
            data["preview_jpeg"] = SmallPreviewBase64(jpeg);
            return RemoteCommandOutcome.Done(data);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return RemoteCommandOutcome.Failed("camera_not_ready", null);
        }
        finally
        {
            // A failed delete is only logged, so cleanup never replaces the test's outcome.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                AppendRuntimeLog("Tijdelijke webcamtest kon niet worden verwijderd.");
            }
            catch (System.UnauthorizedAccessException)
            {
                AppendRuntimeLog("Tijdelijke webcamtest kon niet worden verwijderd.");
            }
        }
    }

    /// <summary>
    /// Resolves the printer and its print settings, builds a request id, checks the cut gate,
    /// submits one test job, then waits for job confirmation and proof recording. Done is returned
    /// only when the job is confirmed and its proof recorded.
    /// </summary>
    private async Task<RemoteCommandOutcome> PrintTestAsync(string commandId, CancellationToken ct)
    {
        var printer = EffectivePrinterName();
        if (string.IsNullOrWhiteSpace(printer))
            return RemoteCommandOutcome.Failed("printer_not_configured", null);
        var resolved = ResolveGuestPrintSettings(printer, 1);
        if (!PrintSettingsResolver.CanPrint(resolved.Profile))
            return RemoteCommandOutcome.Failed(
                "printer_not_ready",
                new Dictionary<string, object?> { ["adjustments"] = resolved.Adjustments });
        var requestId = "remote-test:" + commandId;
        // If the raw command id is not accepted by the ledger, the first 32 hex characters of its
        // SHA-256 are used. The same command therefore always maps to the same request id.
        if (!PrintRequestLedger.IsValidId(requestId)) requestId = "remote-test:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(commandId))).ToLowerInvariant()[..32];
        // A blocked cut route fails before any file is written or any job submitted.
        var cut = CutGate(printer);
        if (cut.Blocked)
            return RemoteCommandOutcome.Failed(cut.BlockReason ?? "cut_not_supported", new Dictionary<string, object?>
            {
                ["printer"] = printer,
                ["detail"] = cut.BlockText,
                ["cut_route"] = cut.Route.ToString().ToLowerInvariant(),
                ["paper_names"] = cut.PaperNames,
                ["cut_paper_candidates"] = cut.CutPaperCandidates
            });
        string? tempPath = null;
        PrintSubmitReport report;
        try
        {
            // Two-up layouts and requested cuts print a calibration strip image; all other cases
            // print the plain test page.
            if (resolved.DoubleStrip || cut.CutRequested)
            {
                // The label falls back from the cut paper name, to the media label, to a fixed
                // default text.
                var bytes = CydaTro.Hardware.Printing.PrintCalibrationImage.CreateJpeg(resolved.CutPaperName ?? resolved.Media?.Label ?? "driverstandaard");
                tempPath = Path.Combine(Path.GetTempPath(), $"torrinia-remote-test-{Guid.NewGuid():n}.jpg");
                await File.WriteAllBytesAsync(tempPath, bytes, ct);
                var photoRequest = new PhotoPrintRequest
                {
                    PrinterName = printer,
                    ImagePath = tempPath,
                    Settings = new PhotoPrintSettings
                    {
                        Copies = 1, ScaleMode = PhotoScaleMode.Fill, MarginHundredthsInch = 0,
                        MediaName = resolved.Media?.Label,
                        RequireExactMediaName = resolved.CutPaperName is not null,
                        DriverCut = DriverCutFor(printer),
                        DoubleStrip = resolved.DoubleStrip
                    }
                };
                // The payload hash depends only on the command id and the media fields, so a
                // repeated command yields the same hash.
                report = await SubmitPrintAsync(requestId, printer, CydaTro.Core.Printing.PrintPayloadHash.Of($"remote-test-strip|{commandId}|{resolved.Media?.Label}|{resolved.CutPaperName}"),
                    "CydaTro " + requestId, PrintKind.Test, photoRequest, ct);
            }
            else
            {
                var testRequest = new TestPrintRequest
                {
                    PrinterName = printer,
                    Copies = 1,
                    Landscape = string.Equals(_config!.Config.Orientation, "landscape", StringComparison.OrdinalIgnoreCase),
                    BoothVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                };
                report = await SubmitPrintAsync(requestId, printer, CydaTro.Core.Printing.PrintPayloadHash.Of($"remote-test|{commandId}|{testRequest.Copies}|{testRequest.Landscape}"),
                    "CydaTro " + requestId, PrintKind.Test, testRequest, ct);
            }
        }
        finally
        {
            // The temp image is deleted whatever the submission result, and delete errors are
            // ignored.
            if (tempPath is not null) { try { File.Delete(tempPath); } catch { } }
        }

        var data = new Dictionary<string, object?>
        {
            ["printer"] = printer,
            ["job_name"] = report.JobName,
            ["job_id"] = report.JobId,
            ["state"] = report.State,
            ["duplicate"] = report.Duplicate,
            ["persisted"] = report.Persisted,
            ["fault"] = report.Fault,
            ["physically_printed"] = "unknown",
            ["cut_route"] = cut.Route.ToString().ToLowerInvariant(),
            ["cut_paper"] = cut.CutPaperName,
            ["layout_two_up"] = resolved.DoubleStrip
        };
        // Anything other than "submitted" with a job id stops here. A conflict and a rejection get
        // their own codes; every other state is reported as uncertain.
        if (report.State != "submitted" || report.JobId is not { } jobId)
        {
            var stopReason = report.State switch
            {
                "conflict" => "print_request_conflict",
                "rejected" => report.Reason ?? "print_rejected",
                _ => "print_outcome_uncertain"
            };
            return RemoteCommandOutcome.Failed(stopReason, data);
        }
        // A job that was submitted but not persisted is reported as a failure.
        if (!report.Persisted)
            return RemoteCommandOutcome.Failed("print_submitted_not_durable", data);

        // The confirmed job id replaces the submitted one in the data.
        var (verdict, proof, proofRecorded, confirmedJobId) = await ConfirmTestJobAndRecordProofAsync(printer, requestId, jobId, ct);
        data["job_id"] = confirmedJobId;
        data["job_confirmation"] = verdict.Confirmation.ToString().ToLowerInvariant();
        data["job_confirmation_reason"] = verdict.Reason;
        data["proof_recorded"] = proofRecorded;
        data["proof_reason"] = proof.Reason;
        return verdict.Confirmation switch
        {
            TestJobConfirmation.Confirmed => proofRecorded
                ? RemoteCommandOutcome.Done(data)
                : RemoteCommandOutcome.Failed("print_test_proof_not_recorded", data),
            TestJobConfirmation.Failed => RemoteCommandOutcome.Failed("print_test_failed", data),
            _ => RemoteCommandOutcome.Failed("print_test_unresolved", data)
        };
    }

    /// <summary>
    /// On Windows only, a background loop serves one pipe connection at a time until ct is
    /// cancelled. Other errors are logged by type name, and the loop retries after 5 seconds;
    /// cancellation during that wait ends the loop.
    /// </summary>
    private void StartRemoteMaintenanceGate(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A new pipe instance is created for each connection and disposed after that
                    // client is handled.
                    await using var server = CreateRemoteMaintenancePipe();
                    await server.WaitForConnectionAsync(ct);
                    await HandleRemoteMaintenanceGateAsync(server, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppendRuntimeLog("Onderhoudspoort: " + ex.GetType().Name);
                    try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                    catch { break; }
                }
            }
        }, ct);
    }

    /// <summary>
    /// Grants LocalSystem read/write and the current user only the right to create instances.
    /// MaxInstances 1 together with FirstPipeInstance makes creation fail if the pipe name is
    /// already in use.
    /// </summary>
    private static NamedPipeServerStream CreateRemoteMaintenancePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        using var identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            "CydaTro.RemoteMaintenance.v1",
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            1024,
            1024,
            security,
            HandleInheritability.None);
    }
}
