using System.Collections.Generic;

namespace CydaTro.Core.Cameras;

/// <summary>
/// The accepted original's provenance and DSLR prints' minimum size. Explicit CLI/JSON-created files have no live
/// stream resolution; only files captured through a recognised transport are checked against the catalogue values.
/// </summary>
public sealed record CameraOriginalEvidence(
    CaptureTransport Transport,
    CameraResolutionExpectation? Expected = null);

/// <summary>Driver-reported catalogue values. Missing/unlisted values are explicitly unknown, not invented.</summary>
public sealed record CameraResolutionExpectation(
    int? LiveViewWidth,
    int? LiveViewHeight,
    IReadOnlyList<(int Width, int Height)> JpegSizes);
