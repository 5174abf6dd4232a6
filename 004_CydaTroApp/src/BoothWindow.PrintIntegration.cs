/*
 * Captures a photo and checks the captured original before later use. TryCaptureAsync uses an
 * installed smoke camera delegate or the session capture path, and flashes the guest photo after a
 * capture succeeds. InspectCapturedOriginal checks the file size, reads the bytes, runs the camera
 * original inspection, and adds a system decode check, returning the refusal together with the
 * elapsed time. Small helpers match printer queues, attach a dependency report to an operator
 * snapshot, and forward to the persist and derived-image writers.
 */
using System.IO;
using System.Diagnostics;
using CydaTro.Core.Cameras;
using CydaTro.Core.Operator;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// 120 MiB, which is 125,829,120 bytes.
    /// </summary>
    private const long MaximumOriginalBytes = 120L * 1024 * 1024;

    /// <summary>Prefers the installed native smoke camera; otherwise captures through the session camera path.</summary>
    private async Task<string> TryCaptureAsync(string path, int displayNumber, CancellationToken ct)
    {
        string capturedPath;
        if (_nativeSmokeCamera is { } nativeSmokeCamera)
        {
            capturedPath = await nativeSmokeCamera.Invoke(path, ct);
        }
        else
        {
            // A failed session capture, or one without a file path, becomes an IOException
            // carrying the result's message, so no flash happens.
            var captureResult = await CaptureSessionPhotoAsync(path, displayNumber, ct, null, true);
            if (!captureResult.Success || string.IsNullOrEmpty(captureResult.FilePath))
            {
                throw new IOException(captureResult.Message);
            }
            capturedPath = captureResult.FilePath;
        }

        FlashGuestPhoto();
        return capturedPath;
    }

    /// <summary>
    /// Exact, case-sensitive comparison with the printer name.
    /// </summary>
    private static bool IsPrinterQueue(WindowsPrinterInfo printer, string queue)
        => string.Equals(printer.Name, queue, StringComparison.Ordinal);

    /// <summary>
    /// With no previous snapshot, the empty operator status is used as the base.
    /// </summary>
    private static BoothOperatorSnapshot WithDependencies(BoothOperatorSnapshot? previous, DependencyReport report)
        => (previous ?? BoothOperatorStatus.Empty()) with { Dependencies = report };

    /// <summary>Reads and inspects a captured original; the refusal says why it cannot be used.</summary>
    private static (CameraOriginalInfo? Info, OriginalRefusal Refusal, long ElapsedMs) InspectCapturedOriginal(
        string path,
        CameraBackend backend,
        CaptureTransport transport)
    {
        var stopwatch = Stopwatch.StartNew();
        long length;
        try
        {
            length = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Elapsed time is reported as 0 when the file length cannot be read.
            return (null, OriginalRefusal.Unreadable, 0L);
        }

        // Empty files and files over the limit are refused before the whole file is read into
        // memory.
        if (length <= 0 || length > MaximumOriginalBytes)
        {
            return (null, OriginalRefusal.SizeOutOfRange, stopwatch.ElapsedMilliseconds);
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, OriginalRefusal.Unreadable, stopwatch.ElapsedMilliseconds);
        }

        var verdict = CameraOriginal.Inspect(bytes, backend, new CameraOriginalEvidence(transport, null));
        var refusal = verdict.Reason;
        // A system decode at the reported width and height is required only when inspection
        // passed. Its failure overrides the refusal, while the inspected info is still returned.
        if (verdict.Ok && verdict.Info is { } info && !SystemDecodes(path, info.Width, info.Height))
        {
            refusal = OriginalRefusal.SystemDecodeFailed;
        }

        return (verdict.Info, refusal, stopwatch.ElapsedMilliseconds);
    }

    private static bool PersistCapturedOriginal(string path, CameraOriginalRecord record)
        => CameraOriginal.Persist(path, record);

    /// <summary>
    /// The derived image is keyed by the record's SHA-256 hash.
    /// </summary>
    private static CameraDerived.Result WriteCapturedDerived(string path, CameraOriginalRecord record, int width, int height)
        => CameraDerived.Write(path, record.Sha256, width, height);
}
