using CydaTro.Core.Cameras;

namespace CydaTro.Core.Screenshots;

/// <summary>Reads a JPEG's pixel size from its start-of-frame header, without decoding the image.</summary>
public static class JpegInfo
{
    /// <summary>False when the bytes are no JPEG (SOI) or no frame header is found before the scan.</summary>
    public static bool TryReadSize(ReadOnlySpan<byte> jpeg, out int width, out int height)
    {
        width = height = 0;
        return jpeg.Length >= 4 && jpeg[0] == 0xFF && jpeg[1] == 0xD8
            && CameraOriginal.TryReadDimensions(jpeg, out width, out height, out _);
    }
}
