// Stand-in for the Windows Media Foundation bindings (Vortice.MediaFoundation): the attribute
// keys, format identifiers and flags CydaTro.Hardware uses. On a real kiosk build the real
// bindings are used; here each identifier is derived from its name, which keeps them distinct.
using System.Security.Cryptography;
using System.Text;

namespace Vortice.MediaFoundation;

internal static class StandInGuid
{
    /// <summary>
    /// Real Media Foundation keys and format identifiers are fixed GUIDs defined by the platform.
    /// This stub instead hashes each name with MD5, so every value here differs from the real one
    /// and will not match any GUID that comes from outside these bindings.
    /// </summary>
    public static Guid Of(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = StandInGuid.Of("MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS");
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = StandInGuid.Of("MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING");
}

public static class CaptureDeviceAttributeKeys
{
    public static readonly Guid FriendlyName = StandInGuid.Of("MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME");
    public static readonly Guid SourceTypeAudcapEndpointId = StandInGuid.Of("MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_ENDPOINT_ID");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = StandInGuid.Of("MF_MT_MAJOR_TYPE");
    public static readonly Guid Subtype = StandInGuid.Of("MF_MT_SUBTYPE");
    public static readonly Guid AvgBitrate = StandInGuid.Of("MF_MT_AVG_BITRATE");
    public static readonly Guid InterlaceMode = StandInGuid.Of("MF_MT_INTERLACE_MODE");
    public static readonly Guid FrameSize = StandInGuid.Of("MF_MT_FRAME_SIZE");
    public static readonly Guid FrameRate = StandInGuid.Of("MF_MT_FRAME_RATE");
    public static readonly Guid PixelAspectRatio = StandInGuid.Of("MF_MT_PIXEL_ASPECT_RATIO");
    public static readonly Guid DefaultStride = StandInGuid.Of("MF_MT_DEFAULT_STRIDE");
    public static readonly Guid AudioBitsPerSample = StandInGuid.Of("MF_MT_AUDIO_BITS_PER_SAMPLE");
    public static readonly Guid AudioSamplesPerSecond = StandInGuid.Of("MF_MT_AUDIO_SAMPLES_PER_SECOND");
    public static readonly Guid AudioNumChannels = StandInGuid.Of("MF_MT_AUDIO_NUM_CHANNELS");
    public static readonly Guid AudioBlockAlignment = StandInGuid.Of("MF_MT_AUDIO_BLOCK_ALIGNMENT");
    public static readonly Guid AudioAvgBytesPerSecond = StandInGuid.Of("MF_MT_AUDIO_AVG_BYTES_PER_SECOND");
    public static readonly Guid AacAudioProfileLevelIndication = StandInGuid.Of("MF_MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = StandInGuid.Of("MFMediaType_Video");
    public static readonly Guid Audio = StandInGuid.Of("MFMediaType_Audio");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = StandInGuid.Of("MFVideoFormat_H264");
    public static readonly Guid Rgb32 = StandInGuid.Of("MFVideoFormat_RGB32");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = StandInGuid.Of("MFAudioFormat_PCM");
    public static readonly Guid Float = StandInGuid.Of("MFAudioFormat_Float");
    public static readonly Guid Aac = StandInGuid.Of("MFAudioFormat_AAC");
}

/// <summary>The source reader's stream selectors.</summary>
public static class SourceReaderIndex
{
    public const int FirstVideoStream = unchecked((int)0xFFFFFFFC);
    public const int FirstAudioStream = unchecked((int)0xFFFFFFFD);
}

[Flags]
public enum SourceReaderFlag
{
    Endofstream = 2,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}
