namespace CydaTro.Core.Cameras;

/// <summary>
/// One admitted, measured private original cached in the recent store.
/// <c>CameraId</c>, <c>RequestedOutcome</c> and <c>InspectMs</c>
/// are optional and default to null.
/// <c>RequestedWidth</c>/<c>RequestedHeight</c> carry the caller's requested
/// size, separate from the measured width/height.
/// </summary>
public sealed record CameraOriginalRecord(
    string RequestId,
    string FileName,
    string Backend,
    string? Model,
    int Width,
    int Height,
    int? RequestedWidth,
    int? RequestedHeight,
    long Bytes,
    string Sha256,
    bool HasExif,
    DateTimeOffset PersistedAtUtc,
    string? Vendor = null,
    FullResolutionProof Proof = FullResolutionProof.Unverified)
{
    /// <summary>
    /// These init-only properties sit outside the positional list, so Deconstruct skips them, yet
    /// record equality still compares them and with-expressions carry them over.
    /// </summary>
    public string? CameraId { get; init; }

    public string? RequestedOutcome { get; init; }

    /// <summary>Inspect wall time in milliseconds.</summary>
    public long? InspectMs { get; init; }
}
