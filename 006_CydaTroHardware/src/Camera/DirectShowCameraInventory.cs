namespace CydaTro.Hardware.Camera;

public sealed record CameraDeviceInfo(int Index, string Name, int Width, int Height, double Fps)
{
    /// <summary>
    /// A width or height of zero or less shows the name alone. Otherwise: "Cam - 1280x720".
    /// </summary>
    public string DisplayName => Width <= 0 || Height <= 0
        ? Name
        : $"{Name} - {Width}x{Height}";
}

/// <summary>Immutable preview frame with its encoded image bytes and a generation counter.</summary>
public sealed record CameraPreviewFrame(
    byte[] JpegData,
    int Width,
    int Height,
    DateTimeOffset CapturedUtc)
{
    /// <summary>
    /// Stays 0 unless set through init.
    /// </summary>
    public long Generation { get; init; }
}
