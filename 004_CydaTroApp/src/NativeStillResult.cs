/*
 * Outcome of a still capture: the image or a failure reason, plus camera details.
 */
using CydaTro.Core.Cameras;

namespace CydaTro.App;

public sealed record NativeStillResult(
    bool Ok, byte[]? Jpeg, string? Reason, CameraModeChoice Modes, string? DeviceName, string Sharing);
