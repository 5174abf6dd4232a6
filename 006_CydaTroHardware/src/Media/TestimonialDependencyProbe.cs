using System.Runtime.Versioning;

namespace CydaTro.Hardware.Media;

/// <summary>
/// Whether a video testimonial can be made here: the MP4 encoder works, the chosen microphone (or
/// any, when none is chosen) opens, and how many bytes are free on the data drive (null when unknown).
/// </summary>
[SupportedOSPlatform("windows")]
public static class TestimonialDependencyProbe
{
    public static (bool dependenciesReady, bool microphoneReady, long? storageBytes) Ready(string? microphoneId)
    {
        var encoder = Mp4Decoder.EncoderAvailable(out _);
        bool microphone;
        using (var mic = MediaFoundationMicrophone.Open(out _, microphoneId)) microphone = mic is not null;
        long? free = null;
        try
        {
            var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            free = new DriveInfo(Path.GetPathRoot(data)!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return (encoder, microphone, free);
    }
}
