// Stand-in for the Windows Media Foundation bindings (Vortice.MediaFoundation): the factory
// functions CydaTro.Hardware calls. On a real kiosk build the real bindings are used. Here there
// is no Media Foundation host: no capture device is listed, and opening an encoder or a decoder
// fails with NotSupportedException.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private const string NoHost = "Windows Media Foundation is not present (stand-in bindings).";

    public static Result MFStartup(bool useLightVersion) => Result.Ok;

    public static IMFAttributes MFCreateAttributes(int initialSize) => new Attributes();

    public static IMFMediaType MFCreateMediaType() => new Attributes();

    public static IMFSample MFCreateSample() => new Sample();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new MemoryBuffer(maxLength);

    public static IMFActivateCollection MFEnumAudioDeviceSources() => new([]);

    public static IMFActivateCollection MFEnumVideoDeviceSources() => new([]);

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes? attributes)
        => throw new NotSupportedException(NoHost);

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
        => throw new NotSupportedException(NoHost);

    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes? attributes)
        => throw new NotSupportedException(NoHost);
}
