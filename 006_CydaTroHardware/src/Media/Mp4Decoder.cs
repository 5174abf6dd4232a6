/*
 * Reads MP4 files with Media Foundation's source reader, with video processing enabled so the
 * first video stream is decoded to Rgb32 frames. ReadFrame returns one opaque frame at or after a
 * given time. Decode summarizes the whole file: the frame count, how many frames differ from the
 * previous one by a coarse colour signature, the duration from sample timestamps, and the RMS of
 * the PCM16 audio track. EncoderAvailable goes the other way, writing a tiny clip with
 * Mp4VideoWriter to a temporary file. Failures come back as null, as a facts record whose Error
 * holds the exception text, or as false with a reason.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Media;
using Vortice.MediaFoundation;

namespace CydaTro.Hardware.Media;

/// <summary>
/// Wat een MP4 feitelijk bevat: het aantal frames, hoeveel daarvan werkelijk verschillen,
/// en het geluidsspoor.
/// </summary>
public sealed record DecodedVideoFacts(
    int VideoFrames, int DistinctFrames, double VideoSeconds,
    bool HasAudio, long AudioSamples, double AudioRms,
    int Width, int Height, string Error);

/// <summary>MP4 → BGRA-frames via de Source Reader van Media Foundation, zonder externe decoder.</summary>
[SupportedOSPlatform("windows")]
public static class Mp4Decoder
{
    /// <summary>Het eerste frame op/vanaf <paramref name="at100ns"/>, BGRA dichtgezet (Rgb32 laat
    /// alfa op 0, een gerenderd scherm is overal opaak).</summary>
    public static (byte[] Bgra, int W, int H)? ReadFrame(string path, long at100ns)
    {
        try
        {
            MediaFoundationRuntime.EnsureStarted();
            using var attrs = MediaFactory.MFCreateAttributes(1);
            attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1);
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
            using (var type = MediaFactory.MFCreateMediaType())
            {
                type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
            }
            int w, h;
            using (var cur = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            {
                var size = cur.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                // FrameSize packs the width in the upper 32 bits and the height in the lower 32,
                // so 1920x1080 is stored as 0x00000780_00000438.
                w = (int)(size >> 32);
                h = (int)(size & 0xffffffff);
            }
            byte[]? pixels = null;
            // At most 4000 samples are read. Pixels keeps the last decoded frame, so if the stream
            // ends or the limit is reached before at100ns, that last frame is returned.
            for (var i = 0; i < 4000; i++)
            {
                var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out var t);
                if ((flags & SourceReaderFlag.Endofstream) != 0) { sample?.Dispose(); break; }
                if (sample is null) continue;
                using (sample) pixels = MediaFoundationRuntime.ReadSample(sample);
                if (t >= at100ns) break;
            }
            // A buffer shorter than w*h*4 is rejected, while a longer one is cut to w*h*4 bytes on
            // return.
            if (pixels is null || w < 2 || h < 2 || pixels.Length < w * h * 4) return null;
            // Byte 3 of each 4-byte pixel is the alpha byte.
            for (var i = 3; i < w * h * 4; i += 4) pixels[i] = 255;
            return (pixels[..(w * h * 4)], w, h);
        }
        catch { return null; }
    }

    /// <summary>Decodeert het bestand: hoeveel beelden verschillen en wat het geluid doet.
    /// Beeld als Rgb32, geluid als PCM16.</summary>
    public static DecodedVideoFacts Decode(string path, int maxFrames = 2000)
    {
        try
        {
            MediaFoundationRuntime.EnsureStarted();
            using var attrs = MediaFactory.MFCreateAttributes(1);
            attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1);   // videoverwerking: omzetten naar Rgb32
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
            using (var type = MediaFactory.MFCreateMediaType())
            {
                type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
            }
            // The audio track is optional: if requesting PCM16 throws, the audio pass is skipped
            // and HasAudio is false.
            var audio = true;
            try
            {
                using var type = MediaFactory.MFCreateMediaType();
                type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, type);
            }
            catch { audio = false; }

            int w, h;
            using (var cur = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            {
                var size = cur.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                w = (int)(size >> 32);
                h = (int)(size & 0xffffffff);
            }
            var frames = 0; var distinct = 0;
            // Timestamps are in 100 ns units, and VideoSeconds is (end of the last frame − start
            // of the first) / 1e7. For example, 30 frames of 333333 starting at 0 give 9999990,
            // which is about 1.0 s.
            long firstTicks = -1, lastEnd = 0, audioSamples = 0;
            ulong? previous = null;
            // Grove signatuur uit 1 op de 16 pixels per frame.
            while (frames < maxFrames)
            {
                var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out var t);
                if ((flags & SourceReaderFlag.Endofstream) != 0) { sample?.Dispose(); break; }
                if (sample is null) continue;
                using (sample)
                {
                    var signature = Signature(MediaFoundationRuntime.ReadSample(sample));
                    // Signatures stay below 2^24, so subtracting them as ulong and casting to long
                    // gives the signed difference. A change of 1 in the high mean byte (65536)
                    // counts as distinct, as does a change of 8 in the middle byte (2048), while a
                    // change confined to the low byte (at most 255) never does.
                    if (previous is null || Math.Abs((long)(signature - previous.Value)) > 2000)
                        distinct++;
                    previous = signature;
                    frames++;
                    if (firstTicks < 0) firstTicks = t;
                    lastEnd = t + sample.SampleDuration;
                }
            }
            // Audio is read only after the video pass ends. Samples are normalized to −1..1, so
            // the RMS lies between 0 and 1.
            double sum = 0; long nn = 0;
            if (audio)
                while (true)
                {
                    IMFSample? sample;
                    try
                    {
                        sample = reader.ReadSample(SourceReaderIndex.FirstAudioStream, 0, out _, out var flags, out _);
                        if ((flags & SourceReaderFlag.Endofstream) != 0) { sample?.Dispose(); break; }
                    }
                    catch { audio = nn > 0; break; }
                    if (sample is null) continue;
                    using (sample)
                    {
                        var s = MemoryMarshal.Cast<byte, short>(MediaFoundationRuntime.ReadSample(sample));
                        foreach (var v in s) { var d = v / 32768.0; sum += d * d; }
                        nn += s.Length;
                    }
                }
            return new DecodedVideoFacts(frames, distinct, firstTicks < 0 ? 0 : (lastEnd - firstTicks) / 1e7,
                audio && nn > 0, nn, nn == 0 ? 0 : Math.Sqrt(sum / nn), w, h, null);
        }
        catch (Exception ex) { return new DecodedVideoFacts(0, 0, 0, false, 0, 0, 0, 0, ex.GetType().Name + ": " + ex.Message); }
    }

    private static ulong Signature(byte[] bgra)
    {
        ulong r = 0, g = 0, bl = 0;
        var n = 0;
        // Every 64 bytes means every 16th 4-byte pixel. The means of bytes 0, 1 and 2 are packed
        // as first*65536 + second*256 + third, and each mean is at most 255. An empty buffer gives
        // 0.
        for (var i = 0; i + 3 < bgra.Length; i += 64) { r += bgra[i]; g += bgra[i + 1]; bl += bgra[i + 2]; n++; }
        return n == 0 ? 0 : (r / (ulong)n) * 65536 + (g / (ulong)n) * 256 + bl / (ulong)n;
    }

    /// <summary>Of de MP4-encoder werkt: schrijft een klein proeffilmpje in de tijdmap en
    /// ruimt het daarna weer op.</summary>
    public static bool EncoderAvailable(out string? reason)
    {
        reason = null;
        // A GUID in the name keeps concurrent probes from colliding.
        var probe = Path.Combine(Path.GetTempPath(), "torrinia-mp4-probe-" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            using (var w = new Mp4VideoWriter(probe, 64, 64, 15, 48000, 1, 200_000))
            {
                var px = new byte[64 * 64 * 4];
                for (var i = 0; i < 4; i++)
                {
                    Array.Fill(px, (byte)(i * 60));
                    // At 15 fps each frame lasts 666666 ticks of 100 ns. The four frames are flat
                    // grey at 0, 60, 120 and 180.
                    w.TryWriteVideo((byte[])px.Clone(), i * (10_000_000L / 15) + 1);
                }
                // The 4800 zero samples are 0.1 s of silence at 48000 Hz mono.
                w.TryWriteAudio(new short[4800], 0);
                w.FinishAsync().GetAwaiter().GetResult();
            }
            // Success means a non-empty file was written, and the finally block deletes the probe
            // either way.
            return new FileInfo(probe).Length > 0;
        }
        catch (Exception ex) { reason = ex.GetType().Name; return false; }
        finally { try { File.Delete(probe); } catch { } }
    }
}
