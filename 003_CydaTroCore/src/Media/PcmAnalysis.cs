namespace CydaTro.Core.Media;

/// <summary>
/// PCM-metingen en signaalfabricage. Pure rekenkunde op int16 - geen decoder, geen
/// codec, geen bestand.
/// </summary>
public static class PcmAnalysis
{
    /// <summary>RMS over int16-mono of -stereo, genormaliseerd tot 0..1.</summary>
    public static double Rms(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var s in samples)
        {
            // Dividing by 32768 maps -32768 to exactly -1, and stereo channels are pooled into one
            // value.
            double v = s / 32768.0;
            sum += v * v;
        }
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>Een zuivere sinus, interleaved over <c>channels</c> kanalen - het synthetische signaal.</summary>
    public static short[] Sine(int sampleRate, int channels, double seconds, double hz, double amplitude = 0.4, long startSample = 0)
    {
        // Frames are truncated: 44100 Hz for 0.5 s gives 22050 frames, or 44100 shorts in stereo.
        var frames = (int)(sampleRate * seconds);
        var result = new short[frames * channels];
        for (int i = 0; i < frames; i++)
        {
            // startSample keeps the phase continuous across consecutive calls.
            var v = (short)(Math.Sin(2 * Math.PI * hz * (startSample + i) / sampleRate) * amplitude * 32767.0);
            for (int c = 0; c < channels; c++) result[i * channels + c] = v;
        }
        return result;
    }

    /// <summary>float32 [-1,1] naar int16 met harde clamp.</summary>
    public static short[] FloatToPcm16(ReadOnlySpan<float> floats)
    {
        var result = new short[floats.Length];
        for (int i = 0; i < floats.Length; i++)
            result[i] = (short)Math.Clamp(floats[i] * 32767f, short.MinValue, short.MaxValue);
        return result;
    }
}
