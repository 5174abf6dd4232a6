/*
 * Immutable capture outcome: success flag, optional path and message, image size.
 */
namespace CydaTro.Hardware.Camera;

public sealed record CameraCaptureResult(
    bool Success,
    string? FilePath,
    string? Message,
    int Width,
    int Height);
