/*
 * Holds the outcome records for camera detection and capture, and reads file state on the real
 * disk. RealDccFiles reports a file's length or whether it can be opened with no sharing, and
 * turns IO and access errors into null or false instead of throwing.
 */
namespace CydaTro.Core.Cameras;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Het resultaat van het zoeken naar de kamera en het uitkiezen daarvan.
/// </summary>
public sealed record DccDetectResult(
    CameraSelectionState State,
    IReadOnlyList<DccCameraEntry> Cameras,
    DccCameraEntry? Selected,
    CameraCapabilitySet Capabilities,
    DccCatalogModel Catalog,
    string? Fault);

public sealed record DccCaptureOutcome(
    bool Ok,
    string? FilePath,
    long Bytes,
    DccCaptureFailure Failure,
    string? Message,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Only a successful capture counts as a camera file transfer; any failed outcome reports an
    /// unknown transport.
    /// </summary>
    public CaptureTransport Transport => Ok ? CaptureTransport.CameraFileTransfer : CaptureTransport.Unknown;
}

/// <summary>De bestandskant van DCC tegen een echte machine.</summary>
public sealed class RealDccFiles : IDccFiles
{
    public long? Length(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null rather than zero, so an absent file stays distinct from an
            // empty one.
            return info.Exists ? info.Length : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool CanOpenExclusive(string path)
    {
        try
        {
            // Asks for read access with no sharing; the using declaration closes the stream as
            // soon as the method returns.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
