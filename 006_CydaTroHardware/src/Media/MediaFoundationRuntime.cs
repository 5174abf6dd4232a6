/*
 * Starts Media Foundation once per process and moves bytes between managed memory and Media
 * Foundation samples. EnsureStarted must run before any other Media Foundation call; the copy
 * helpers lock a buffer only for the duration of the copy and always unlock it.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace CydaTro.Hardware.Media;

[SupportedOSPlatform("windows")]
public static class MediaFoundationRuntime
{
    /// <summary>
    /// Guards _started, so concurrent first calls run MFStartup only once.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _started;

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (_started) return;
            // _started is set only after startup succeeds, so a failed startup is retried on the
            // next call.
            MediaFactory.MFStartup(false).CheckError();
            _started = true;
        }
    }

    internal static unsafe void CopyIntoSample(IMFSample sample, ReadOnlySpan<byte> data)
    {
        using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        // The buffer must be locked to get a writable pointer; the span below writes exactly
        // data.Length bytes into it.
        buffer.Lock(out nint target, out _, out _);
        try
        {
            data.CopyTo(new Span<byte>((void*)target, data.Length));
        }
        finally
        {
            buffer.Unlock();
        }
        // The valid length is set after unlocking; without it the sample would carry an empty
        // buffer.
        buffer.CurrentLength = data.Length;
        sample.AddBuffer(buffer);
    }

    internal static byte[] ReadSample(IMFSample sample)
    {
        // Merges a multi-buffer sample into one buffer, so a single Lock and copy returns all of
        // its bytes.
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out nint source, out _, out int length);
        try
        {
            var bytes = new byte[length];
            Marshal.Copy(source, bytes, 0, length);
            return bytes;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Packs two 32-bit values into the 64-bit form used for size and ratio attributes, for example
    /// 1920 and 1080 give (1920 &lt;&lt; 32) | 1080.
    /// </summary>
    internal static ulong Pack(uint hi, uint lo) => ((ulong)hi << 32) | lo;
}
