/*
 * Pairs a recorder contract with a capture-source contract. Sources start video and audio against
 * a shared Stopwatch and push BGRA frames and interleaved PCM through callbacks. The writer takes
 * them with 100 ns timestamps and reports written and dropped counts. Video returns a handle,
 * while audio stops through StopAudio.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CydaTro.Hardware.Media;

public interface ITestimonialWriter
{
    bool TryWriteVideo(byte[] bgra, long time100ns);
    bool TryWriteAudio(short[] interleaved, long arrival100ns);
    long VideoFramesWritten { get; }
    long AudioSamplesWritten { get; }
    long DroppedVideoFrames { get; }
    Task FinishAsync();
    Task CloseAsync();
    Task Closed { get; }
}

public interface ITestimonialSources
{
    int SampleRate { get; }
    int Channels { get; }
    string AudioName { get; }
    IDisposable StartVideo(Stopwatch clock, Action<byte[], long> onFrame);
    void StartAudio(Stopwatch clock, Action<short[], long> onPcm);
    void StopAudio();
}
