namespace CydaTro.Core.Cameras;

/// <summary>What the last private camera original measured.</summary>
public sealed record CameraOriginalInfo(
    int Width,
    int Height,
    long Bytes,
    string Sha256,
    bool HasExif,
    FullResolutionProof Proof = FullResolutionProof.Unverified);

/// <summary>
/// A backend's admission verdict for private camera bytes: either an approved
/// measurement or a typed refusal.
/// </summary>
public sealed record CameraOriginalVerdict(
    bool Ok,
    OriginalRefusal Reason,
    CameraOriginalInfo Info);
