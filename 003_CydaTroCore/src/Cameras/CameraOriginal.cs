namespace CydaTro.Core.Cameras;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Backend-neutral contract for the camera's untouched photo (DCC and
/// webcam UVC). Pure logic, CA1416-free: the DCC wrapper injects the camera's file
/// (the wrapper's sendfilepath), the UVC wrapper injects the still pulled from the
/// webcam — both end at Inspect. Nothing downstream asks which backend: the
/// download path and the API share one Inspect/VerifyReplay/record,
/// so the contract cannot drift between them.
///
/// A JPEG only counts as the photographer's original when it carries the camera's
/// own evidence: the full sensor geometry from the JPEG dimensions
/// (a preview or LiveView frame is far smaller than any sensor) together with a
/// structurally complete image. No evidence — not installed, no camera
/// connected, a stale/failed transfer operation, a preview, a truncated or
/// malformed file — and an image that is not the sensor's own geometry is refused;
/// the caller then reports honestly that no original exists yet.</summary>
public static class CameraOriginal
{
    // Long edge at or below which a JPEG without other evidence is treated as a preview.
    public const int PreviewMaxLongEdge = 1920;
    // One shared constant, owned by Core, consumed by DCC / UVC / server.
    public const int MaxDimension       = 20000;          // no sensor is wider/taller — refuse header-dimension bombs
    public const long MaxPixels         = 260_000_000;    // ~260 MP — refuse memory-bomb-sized composites
    // The JPEG container's bound: 120 MB.
    public const long MaxOriginalBytes  = 120 * 1024 * 1024;

    /// <summary>
    /// None and every value other than the two named proofs map to "unknown", so this string cannot
    /// be turned back into a specific proof.
    /// </summary>
    public static string WireProof(FullResolutionProof p) => p switch
    {
        FullResolutionProof.MatchesModelCatalog  => "model_catalog",
        FullResolutionProof.CameraFileTransfer => "camera_file_transfer",
        _ => "unknown"
    };

    /// <summary>Bounds check on raw values — pure, so the limits are testable without
    /// a camera.</summary>
    public static bool WithinBounds(int width, int height, long bytes) =>
        width > 0 && width <= MaxDimension
        && height > 0 && height <= MaxDimension
        && (long)width * height <= MaxPixels
        && bytes > 0 && bytes <= MaxOriginalBytes;

    /// <summary>Verdict for a downloaded file. A preview is sized about like the camera's
    /// own LiveView frame; every real sensor original is an order of magnitude larger.</summary>
    public static CameraOriginalVerdict Inspect(ReadOnlySpan<byte> jpeg, CameraBackend backend) =>
        Inspect(jpeg, backend, new CameraOriginalEvidence(CaptureTransport.Unknown, null));

    /// <summary>Verdict with the camera's declared geometry: an original is the JPEG
    /// of the current capture size (Canon GetCaptureSize) — bytes alone lie (a large
    /// 4L preview can out-byte a small 1.8 MP camera's original).</summary>
    public static CameraOriginalVerdict Inspect(ReadOnlySpan<byte> jpeg, CameraBackend backend,
        CameraResolutionExpectation? expected) =>
        Inspect(jpeg, backend, new CameraOriginalEvidence(CaptureTransport.Unknown, expected));

    public static CameraOriginalVerdict Inspect(ReadOnlySpan<byte> jpeg, CameraBackend backend,
        CameraOriginalEvidence evidence)
    {
        // Size is refused before any parsing or hashing. The cap is 120 × 1024 × 1024 =
        // 125,829,120 bytes.
        if (jpeg.Length > MaxOriginalBytes)  // header dimensions can't prove the real pixel count
            // before any decoder/re-encoder gets a say — the actual file size may not even fit memory.
            return new(false, OriginalRefusal.OutOfBounds, null);
        // SOI marker — a non-JPEG (HTML error page, empty file) never qualifies.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return new(false, OriginalRefusal.NotJpeg, null);
        // SOF dimensions — a JPEG without readable geometry cannot be verified as a photo.
        if (!TryReadDimensions(jpeg, out int w, out int h, out bool hasExif))
            return new(false, OriginalRefusal.NoDimensions, null);
        // Each edge can pass on its own while the product fails. 20000 × 20000 = 400,000,000
        // pixels exceeds MaxPixels, while 6000 × 4000 = 24,000,000 passes.
        if (!WithinBounds(w, h, jpeg.Length))
            return new(false, OriginalRefusal.OutOfBounds, null);
        // This runs before the SHA-256 below, so a truncated file is never hashed or given an info
        // record.
        if (!IsStructurallyComplete(jpeg))               // structure before anything else: a clipped
            return new(false, OriginalRefusal.Truncated, null); // frame must not become audit work
        var expected = evidence.Expected;
        // Width and height match in either order, so a portrait 4000 × 6000 JPEG matches a catalog
        // entry of 6000 × 4000. A catalog match wins over the transport, and with neither the
        // proof is None.
        FullResolutionProof proof = expected is not null &&
            expected.JpegSizes.Any(s => (s.Width == w && s.Height == h) || (s.Width == h && s.Height == w))
            ? FullResolutionProof.MatchesModelCatalog
            : evidence.Transport == CaptureTransport.CameraFileTransfer
                ? FullResolutionProof.CameraFileTransfer
                : FullResolutionProof.None;
        // The hash is lowercase hex, 64 characters long. Load and VerifyReplay compare it
        // ordinally, so it must stay lowercase.
        var info = new CameraOriginalInfo(w, h, jpeg.Length,
            Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant(), hasExif, proof);
        // Only the Canon backend gets the preview checks. A UVC frame is accepted once it is a
        // bounded, complete JPEG with readable dimensions.
        if (backend == CameraBackend.CanonDslr)
        {
            // A frame delivered over LiveView is refused whatever its size, even when it matches
            // the catalog.
            if (evidence.Transport == CaptureTransport.LiveViewFrame)
                return new(false, OriginalRefusal.PreviewSized, info);
            // Runs only when both LiveView edges are positive. A JPEG of exactly that geometry, in
            // either orientation, is a preview unless it also matches a catalog capture size.
            if (expected?.LiveViewWidth is > 0 and var lw && expected.LiveViewHeight is > 0 and var lh &&
                ((w == lw && h == lh) || (w == lh && h == lw)) &&
                proof != FullResolutionProof.MatchesModelCatalog)
                return new(false, OriginalRefusal.PreviewSized, info);

            // The size rules apply only when neither a file transfer nor a catalog match vouches
            // for the image.
            if (evidence.Transport != CaptureTransport.CameraFileTransfer &&
                proof != FullResolutionProof.MatchesModelCatalog)
            {
                // A long edge of exactly 1920 is still a preview, so 1920 × 1280 is refused while
                // 1921 passes this step.
                if (Math.Max(w, h) <= PreviewMaxLongEdge)
                    return new(false, OriginalRefusal.PreviewSized, info);
                // The limit is 100 × 1024 = 102,400 bytes. Smaller files are refused even with a
                // long edge above 1920.
                if (jpeg.Length < 100 * 1024)
                    return new(false, OriginalRefusal.TooSmall, info);
            }
        }
        // UVC is a live stream, not an archive: a captured frame whose JPEG dimensions
        // survive as the sensor's own still geometry is original-class tap content.
        return new(true, OriginalRefusal.None, info);
    }

    // --- structural completeness -----------------------------------------
    // A FF D8 + SOF frame can still be the WRONG frame: EOI lost
    // (clipped transfer end) or the file cut MID-SCAN (decoders reconstruct
    // the remainder as grey). Such a frame must NOT reach verify/audit.
    // Mandatory markers only; SOS entropy data scanned until the next real marker.

    public static bool IsStructurallyComplete(ReadOnlySpan<byte> d)
    {
        // Precondition: the caller has already checked the SOI at bytes 0–1, and this method does
        // not.
        int p = 2; // past SOI
        bool dqt = false, sof = false;   // a real image MUST define both —
        int scans = 0;
        while (p + 2 <= d.Length)
        {
            if (d[p] != 0xFF) return false;
            byte m = d[p + 1];
            // Advance one byte so the next pass reads the repeated 0xFF as the marker prefix.
            if (m == 0xFF) { p++; continue; }            // fill byte
            if (m == 0xD9) return scans > 0 && dqt && sof && p + 2 <= d.Length;   // EOI: must be the true end
            // RST0–RST7 and TEM carry no length field.
            if (m is >= 0xD0 and <= 0xD7 or 0x01) { p += 2; continue; }           // standalone markers
            if (p + 4 > d.Length) return false;
            // The big-endian length counts its own two bytes but not the marker. FF DB 00 43
            // therefore ends at p + 2 + 67.
            int len = (d[p + 2] << 8) | d[p + 3];
            if (len < 2 || p + 2 + len > d.Length) return false;                  // segment cut off
            if (m == 0xDB) dqt = true;                                            // a JPEG without
            // C4 (DHT), C8 (JPG) and CC (DAC) share this range but are not frame headers.
            if (m is >= 0xC0 and <= 0xCF && m is not 0xC4 and not 0xC8 and not 0xCC) sof = true;
                                                                                  // quant tables + SOF
                                                                                  // cannot decode — EOI alone proves nothing
            p += 2 + len;
            // p now sits just past the SOS header. The entropy-coded data that follows has no
            // length, so it is walked byte by byte.
            if (m == 0xDA)
            {
                if (!sof) return false;                         // scan without known frame type
                scans++;
                bool got = false;
                while (true)
                {
                    // Two bytes are needed to read a possible marker. Running out inside the scan
                    // means the file was cut mid-scan.
                    if (p + 1 >= d.Length) return false;        // scan ran to EOF: truncated
                    if (d[p] != 0xFF) { p++; got = true; continue; }   // entropy data
                    byte n = d[p + 1];
                    // FF 00 is a stuffed data byte and RSTn markers sit inside the scan, so
                    // neither ends it.
                    if (n == 0x00 || n is >= 0xD0 and <= 0xD7) { p += 2; got = true; continue; }  // stuffing / RST
                    if (n == 0xFF) { p++; continue; }
                    // The outer loop resumes at this marker, usually the next SOS or the EOI.
                    break; // real marker ends the scan
                }
                if (!got) return false;                        // scan with no entropy data at all
            }
        }
        // Reached when the data ends without an EOI, including when only one byte is left over.
        return false;                                          // no EOI found in bounds
    }

    // --- full read-only replay -------------------------------------------
    // Re-reads the file on disk and re-runs Inspect: the record is only returned
    // when its request, file name, backend, geometry and hash still match.

    public static CameraOriginalRecord? VerifyReplay(string originalPath, string requestId)
    {
        CameraOriginalRecord? rec;
        CameraBackend backend;
        CaptureTransport transport;
        long fileBytes;
        try
        {
            // The size is read from metadata first, so an oversized file is never loaded by
            // ReadAllBytes. A missing file throws FileNotFoundException, an IOException, and gives
            // null.
            fileBytes = new FileInfo(originalPath).Length;
            if (fileBytes <= 0 || fileBytes > MaxOriginalBytes) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // Load also checks the sidecar's hash against the file.
        rec = Load(originalPath);
        if (rec is null || !string.Equals(rec.RequestId, requestId, StringComparison.Ordinal))
            return null;
        // The record must name this exact file, case-sensitively, so a sidecar copied beside
        // another photo is refused.
        if (!string.Equals(rec.FileName, Path.GetFileName(originalPath), StringComparison.Ordinal))
            return null;
        // "none" or any unknown backend string ends the replay.
        if (BackendFromWire(rec.Backend) is not { } b) return null;
        backend = b;
        // Replay has no declared geometry, so a catalog proof cannot be derived again. A Canon
        // record without file-transfer proof is judged again by the long-edge and 100 KB rules
        // alone.
        transport = rec.Proof == FullResolutionProof.CameraFileTransfer
            ? CaptureTransport.CameraFileTransfer
            : backend == CameraBackend.Uvc ? CaptureTransport.UvcPhoto : CaptureTransport.Unknown;
        try
        {
            // The file is read and hashed again rather than reusing Load's hash, and its geometry
            // is compared as well.
            var verdict = Inspect(File.ReadAllBytes(originalPath), backend,
                new CameraOriginalEvidence(transport, null));
            if (!verdict.Ok || verdict.Info is null ||
                verdict.Info.Width != rec.Width ||
                verdict.Info.Height != rec.Height ||
                verdict.Info.Sha256 != rec.Sha256)
                return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return rec;
    }

    public static string WireBackend(CameraBackend b) => b switch
    {
        CameraBackend.CanonDslr => "canon_dslr", CameraBackend.Uvc => "uvc", _ => "none"
    };
    /// <summary>
    /// "none" has no reverse mapping, so a record written with backend None never replays.
    /// </summary>
    public static CameraBackend? BackendFromWire(string? s) => s switch
    {
        "canon_dslr" => CameraBackend.CanonDslr,
        "uvc" => CameraBackend.Uvc,
        _ => null
    };

    /// <summary>JPEG SOF0–SOF15 (excluding DHT/JPG/DAC) carry height then width; EXIF's
    /// APP1 header is the photographer's — a generated thumbnail has none.</summary>
    public static bool TryReadDimensions(ReadOnlySpan<byte> d, out int width, out int height, out bool hasExif)
    {
        width = height = 0;
        hasExif = false;
        // Starts after the SOI, which the caller checks.
        int p = 2;
        // Four bytes are needed for the marker plus its length.
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) return false;
            byte m = d[p + 1];
            if (m == 0xFF) { p++; continue; }                              // fill byte
            if (m is >= 0xD0 and <= 0xD7 or 0x01 or 0xD8) { p += 2; continue; } // standalone markers
            // An SOS or EOI before any SOF means there is no geometry to read.
            if (m is 0xD9 or 0xDA) return false;                            // EOI/SOS before a frame header
            int len = (d[p + 2] << 8) | d[p + 3];
            if (len < 2 || p + 2 + len > d.Length) return false;
            // APP1 only counts when its payload starts with ASCII "Exif". The len ≥ 8 check keeps
            // those four bytes inside the segment.
            if (m == 0xE1 && len >= 8 && d.Slice(p + 4, 4).SequenceEqual("Exif"u8)) hasExif = true;
            if (m is >= 0xC0 and <= 0xCF && m is not 0xC4 and not 0xC8 and not 0xCC)
            {
                // After the length field come precision (1 byte), height (2) and width (2), so 7
                // bytes including the length.
                if (len < 7) return false;
                height = (d[p + 5] << 8) | d[p + 6];
                width = (d[p + 7] << 8) | d[p + 8];
                // Only the first frame header is read, and a zero width or height is refused.
                return width > 0 && height > 0;
            }
            p += 2 + len;
        }
        return false;
    }

    /// <summary>The honest record sits beside the photo: the operator sidecar
    /// (IMG_3484.JPG.json) and /state's download_name both derive from the camera's own
    /// file name, so a json named after a server-minted id knows a different original.
    /// The record names that file (FileName) — verify refuses a mismatch.</summary>
    public static string SidecarPath(string originalPath) => originalPath + ".json";

    /// <summary>Writes the honest record next to the photo so verify re-checks the file on disk
    /// instead of trusting its name. Temp + rename: never a half-sidecar.</summary>
    public static bool Persist(string originalPath, CameraOriginalRecord record)
    {
        try
        {
            // Durability ORDER matters: the sidecar must never become
            // visible while the original is still lazily committed — otherwise a crash
            // between the two writes leaves an adoptable sidecar next to a missing or
            // cache-only original. Flush the original first, THEN publish the record.
            using (var barrier = new FileStream(originalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                barrier.Flush(flushToDisk: true);
            string dst = SidecarPath(originalPath);
            // The temp file sits beside the sidecar, so the move below stays within one directory.
            string tmp = dst + ".tmp";
            // Serialized with default options. Load deserializes with the same defaults, so the
            // two must change together.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(record);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            { fs.Write(bytes); fs.Flush(flushToDisk: true); }
            // Overwrite replaces an earlier sidecar for the same photo in one step.
            File.Move(tmp, dst, overwrite: true);
            return true;
        }
        // NotSupportedException joins: a hostile path surfaces as NSE. One predicate, both backends.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { return false; } // IOException = sharing violation, Access/NotSupported = hostile
                          // staging ancestry: every one must refuse, never skip
    }

    /// <summary>Reads the honest record only when the artefact still hashes to it —
    /// the record never outlives a replaced or corrupted file.</summary>
    public static CameraOriginalRecord? Load(string originalPath, bool verifyHash = true)
    {
        try
        {
            string json = SidecarPath(originalPath);
            // A missing sidecar throws FileNotFoundException here and gives null. The cap is
            // 65,536 bytes.
            if (new FileInfo(json).Length > 64 * 1024) return null;   // planted/oversized: a real
                                                            // sidecar is about 1 KB — a huge fake one would exhaust the reader
            var rec = JsonSerializer.Deserialize<CameraOriginalRecord>(File.ReadAllBytes(json));
            if (rec is null) return null;
            // With verifyHash false the record is returned without opening the photo at all.
            if (!verifyHash) return rec;
            // Hash from the open handle, so the file cannot be swapped between check and read.
            using var fs = new FileStream(originalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The same 120 MB cap as Inspect, checked on the open handle before hashing.
            if (fs.Length > MaxOriginalBytes) return null;
            return string.Equals(Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(), rec.Sha256,
                StringComparison.Ordinal)
                ? rec : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// These are operator-facing messages. None and any value not listed read as "OK".
    /// </summary>
    public static string Describe(OriginalRefusal r) => r switch
    {
        OriginalRefusal.NotJpeg        => "Geen JPEG van de camera ontvangen.",
        OriginalRefusal.NoDimensions   => "JPEG zonder leesbare afmetingen.",
        OriginalRefusal.PreviewSized   => "Alleen een previewbeeld ontvangen, geen origineel op volle resolutie.",
        OriginalRefusal.TooSmall       => "Bestand te klein voor een volledige opname.",
        OriginalRefusal.PersistFailed  => "Origineel kon niet veilig worden opgeslagen.",
        OriginalRefusal.Truncated      => "JPEG is onvolledig of afgekapt.",
        OriginalRefusal.NotDecodable   => "JPEG kan niet worden gedecodeerd.",
        OriginalRefusal.ReplayMismatch => "Eerdere opname klopt niet meer met de vastgelegde gegevens.",
        OriginalRefusal.OutOfBounds    => "Bestand of afmetingen buiten de veilige grenzen.",
        _                              => "OK"
    };
}
