using CydaTro.Core.Cameras;
using CydaTro.Core.Diagnostics;

namespace CydaTro.App;

/// <summary>
/// Outcome of one still photo. Modes and Sharing are always set, while the other values may be
/// null.
/// </summary>
public sealed record NativeStillResult(
    bool Ok, byte[]? Jpeg, string? Reason, CameraModeChoice Modes, string? DeviceName, string Sharing);
