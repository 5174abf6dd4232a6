/*
 * Opens a Media Foundation audio capture device and streams its sound as interleaved 16-bit PCM to
 * a callback. Open walks the enumerated devices and keeps the first whose first native format it
 * accepts. Start then runs a background thread that reads samples, converts float input to PCM16,
 * drops channels beyond the first two and passes each block on with a clock timestamp. Stop sets a
 * flag, and if the thread is still blocked after a second it shuts the source down to break the
 * read. Dispose and the thread share _disposeRequested and Interlocked guards, so the reader and
 * source are released at most once, by whichever side finishes last.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Media;
using Vortice.MediaFoundation;

namespace CydaTro.Hardware.Media;

/// <summary>
/// Opent een microfoon (of de gekozen microfoon) via Media Foundation en levert PCM16 vanaf een
/// eigen leesdraad. Float32- en PCM16-formaten worden geaccepteerd; bij meer dan twee kanalen
/// blijven de eerste twee over. Tijdstempels komen van de meegegeven klok.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MediaFoundationMicrophone : IDisposable
{
    private readonly IMFMediaSource _source;
    private readonly IMFSourceReader _reader;
    /// <summary>
    /// True means the stream delivers 32-bit float samples; false means 16-bit PCM.
    /// </summary>
    private readonly bool _float;
    /// <summary>
    /// This is the device's own channel count, which can exceed Channels because Channels is capped
    /// at 2.
    /// </summary>
    private readonly int _sourceChannels;
    private Thread? _thread;
    private volatile bool _stop;
    /// <summary>
    /// These 0/1 flags are flipped with Interlocked.Exchange so that ShutdownSource and Release run
    /// their bodies at most once, even when the reader thread and Dispose both call them.
    /// </summary>
    private int _shutdown;
    private int _released;
    /// <summary>
    /// Dispose sets this so that a reader thread still running after Stop releases the COM objects
    /// itself when its loop ends.
    /// </summary>
    private volatile bool _disposeRequested;

    public string Name { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    private MediaFoundationMicrophone(
        string name, IMFMediaSource source, IMFSourceReader reader,
        int rate, int sourceChannels, bool isFloat)
    {
        Name = name;
        _source = source;
        _reader = reader;
        SampleRate = rate;
        _sourceChannels = sourceChannels;
        _float = isFloat;
        Channels = Math.Min(2, sourceChannels);
    }

    /// <summary>Eindpunt-id (`SourceTypeAudcapEndpointId`) en naam van alle microfoons.</summary>
    public static IReadOnlyList<(string Id, string Name)> Devices()
    {
        MediaFoundationRuntime.EnsureStarted();
        using var activates = MediaFactory.MFEnumAudioDeviceSources();
        return activates
            .Select(a => (a.GetString(CaptureDeviceAttributeKeys.SourceTypeAudcapEndpointId),
                          a.GetString(CaptureDeviceAttributeKeys.FriendlyName)))
            .ToArray();
    }

    /// <summary>
    /// Devices that don't match selectedId are skipped. The first device that opens with 44100 or
    /// 48000 Hz, at least one channel and float32 or PCM16 samples is returned. When every
    /// candidate fails, reason holds the message from the last device that failed.
    /// </summary>
    public static MediaFoundationMicrophone? Open(out string? reason, string? selectedId = null)
    {
        reason = null;
        try
        {
            MediaFoundationRuntime.EnsureStarted();
            using var activates = MediaFactory.MFEnumAudioDeviceSources();
            foreach (var activate in activates)
            {
                if (selectedId is not null &&
                    activate.GetString(CaptureDeviceAttributeKeys.SourceTypeAudcapEndpointId) != selectedId)
                    continue;
                var name = "Microfoon";
                // The friendly name is optional, so a failed lookup keeps the default name.
                try { name = activate.GetString(Vortice.MediaFoundation.CaptureDeviceAttributeKeys.FriendlyName); } catch { }
                // These start as null so the catch can dispose whichever object was created before
                // the failure.
                IMFMediaSource source = null!;
                IMFSourceReader reader = null!;
                try
                {
                    source = activate.ActivateObject<IMFMediaSource>();
                    reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, null!);
                    // Alleen het eerste native type van de audiostroom wordt gebruikt.
                    using var type = reader.GetNativeMediaType(SourceReaderIndex.FirstAudioStream, 0);
                    var rate = (int)type.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
                    var channels = (int)type.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels);
                    var bits = (int)type.GetUInt32(MediaTypeAttributeKeys.AudioBitsPerSample);
                    var subtype = type.GetGUID(MediaTypeAttributeKeys.Subtype);
                    var isFloat = subtype == AudioFormatGuids.Float && bits == 32;
                    var isPcm = subtype == AudioFormatGuids.Pcm && bits == 16;
                    // For example, 48000 Hz float32 stereo is accepted, while 16000 Hz PCM16 is
                    // rejected with the reason "16000 Hz/16 bit".
                    var okRate = rate == 44100 || rate == 48000;
                    if (!okRate || channels < 1 || !(isFloat || isPcm))
                    {
                        reason = $"Microfoonformaat {rate} Hz/{bits} bit wordt niet ondersteund";
                        reader.Dispose();
                        source.Dispose();
                        continue;
                    }
                    // The native type is made current so samples arrive in exactly the format that
                    // _float and _sourceChannels describe.
                    reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, type);
                    return new MediaFoundationMicrophone(name, source, reader, rate, channels, isFloat);
                }
                catch (Exception ex)
                {
                    reason = "Microfoon kon niet openen: " + ex.GetType().Name;
                    reader?.Dispose();
                    source?.Dispose();
                }
            }
            // This applies only when no device failed, meaning none was enumerated or none matched
            // selectedId.
            reason ??= selectedId is null ? "Geen microfoon gevonden" : "De gekozen microfoon is niet aangesloten of niet geschikt";
            return null;
        }
        catch (Exception ex)
        {
            // The outer catch covers failures in runtime start-up and in device enumeration.
            reason = "Geluidsopname niet beschikbaar: " + ex.GetType().Name;
            return null;
        }
    }

    /// <summary>
    /// The callback runs on the reader thread and receives interleaved PCM16 with Channels
    /// channels, plus Stopwatch ticks taken after the read returned.
    /// </summary>
    public void Start(Stopwatch clock, Action<short[], long> onPcm)
    {
        _stop = false;
        _thread = new Thread(() =>
        {
            while (!_stop)
            {
                IMFSample? sample;
                try
                {
                    sample = _reader.ReadSample(SourceReaderIndex.FirstAudioStream, 0, out _, out var flags, out _);
                    // A read that throws, for example after ShutdownSource, ends the loop just as
                    // end-of-stream does.
                    if ((flags & SourceReaderFlag.Endofstream) != 0) break;
                }
                catch { break; }                                    // apparaat weg
                // A read can succeed without a sample, in which case the loop simply reads again.
                if (sample is null) continue;
                var ts = clock.Elapsed.Ticks;                       // einde van dit deel
                byte[] raw;
                using (sample) raw = MediaFoundationRuntime.ReadSample(sample);
                var pcm = _float
                    ? PcmAnalysis.FloatToPcm16(MemoryMarshal.Cast<byte, float>(raw))
                    : MemoryMarshal.Cast<byte, short>(raw).ToArray();
                if (_sourceChannels > 2)                            // > stereo: eerste twee kanalen houden
                {
                    // For example, with 4 source channels a block of 4096 shorts gives 1024
                    // frames, and these become 2048 shorts holding channels 0 and 1.
                    var frames = pcm.Length / _sourceChannels;
                    var mixed = new short[frames * 2];
                    for (var i = 0; i < frames; i++)
                    {
                        mixed[i * 2] = pcm[i * _sourceChannels];
                        mixed[i * 2 + 1] = pcm[i * _sourceChannels + 1];
                    }
                    pcm = mixed;
                }
                // Checking the flag again keeps a block that was read while Stop was pending from
                // reaching the callback.
                if (_stop) break;
                try { onPcm(pcm, ts); } catch { }                   // optekenaar kwijt: niet hangen
            }
            // The thread releases the objects itself when Dispose ran while it was still alive.
            if (_disposeRequested) Release();
        }) { IsBackground = true, Name = "TORRINIA microfoon" };
        _thread.Start();
    }

    /// <summary>
    /// Stop waits up to 1 s, then up to 3 s more after the shutdown, and it can return while the
    /// thread is still running.
    /// </summary>
    public void Stop()
    {
        _stop = true;
        var thread = _thread;
        if (thread is null || thread.Join(TimeSpan.FromSeconds(1))) return;
        // De leesdraad hangt nog in ReadSample: de bron afsluiten om die te onderbreken.
        ShutdownSource();
        thread.Join(TimeSpan.FromSeconds(3));
    }

    private void ShutdownSource()
    {
        if (Interlocked.Exchange(ref _shutdown, 1) == 0)
            try { _source.Shutdown(); } catch { }                   // pending reads onderbreken
    }

    private void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        ShutdownSource();
        try { _reader.Dispose(); } catch { }
        try { _source.Dispose(); } catch { }
    }

    public void Dispose()
    {
        _disposeRequested = true;
        Stop();
        // If the thread outlived Stop's waits, release is left to the thread. The _released guard
        // covers the race where both sides reach Release.
        if (_thread is null || !_thread.IsAlive) Release();
    }
}
