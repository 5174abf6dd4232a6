/*
 * Walks the ISO-BMFF box tree of an in-memory byte span and reduces it to an Mp4Facts that
 * TestimonialRefusal then judges. Read scans the top-level boxes for ftyp and moov; inside moov it
 * takes the movie duration from mvhd and hands each trak body to Trak, which descends mdia, then
 * minf, then stbl. Every level goes through Boxes, which copies each box body into a new array and
 * stops at the first size that does not fit. A truncated or partly corrupt file therefore gives
 * fewer boxes rather than an exception.
 */
namespace CydaTro.Core.Media;

using System.Buffers.Binary;

/// <summary>Feiten over een voltooid testimonial.mp4 - alleen wat de guard nodig heeft.</summary>
public sealed record Mp4Track(string Handler, string Codec, uint Timescale, ulong Duration, uint SampleCount)
{
    /// <summary>
    /// A zero timescale gives 0 instead of dividing by zero; for example, Duration 90000 at
    /// Timescale 30000 gives 3.0 seconds.
    /// </summary>
    public double Seconds => Timescale > 0 ? (double)Duration / Timescale : 0;
}

public sealed record Mp4Facts(
    bool HasFtyp,
    string? MajorBrand,
    double MovieSeconds,
    IReadOnlyList<Mp4Track> Tracks)
{
    /// <summary>
    /// Only the first track with a matching hdlr handler type counts; later tracks with the same
    /// handler are ignored.
    /// </summary>
    public Mp4Track? Video => Tracks.FirstOrDefault(t => t.Handler == "vide");
    public Mp4Track? Audio => Tracks.FirstOrDefault(t => t.Handler == "soun");
}

/// <summary>
/// Smalle ISO-BMFF-doorloper: boxen doorlopen, meteen grenzen, geen parse-lib.
/// Puur functioneel, geen bestanden.
/// </summary>
public static class Mp4Probe
{
    public static Mp4Facts? Read(ReadOnlySpan<byte> data)
    {
        var hasFtyp = false;
        string? brand = null;
        double movieSeconds = 0;
        var tracks = new List<Mp4Track>();

        foreach (var b in Boxes(data))
        {
            if (b.Type == "ftyp" && b.Body.Length >= 4)
            {
                hasFtyp = true;
                brand = System.Text.Encoding.ASCII.GetString(b.Body[..4]);
            }

            if (b.Type != "moov") continue;
            foreach (var m in Boxes(b.Body))
            {
                if (m.Type == "mvhd") movieSeconds = Mvhd(m.Body);
                if (m.Type == "trak") { var t = Trak(m.Body); if (t is not null) tracks.Add(t); }
            }
        }

        // Null only when neither ftyp nor any track was found; tracks without ftyp still give
        // facts, which the guard then refuses as not_mp4.
        return hasFtyp || tracks.Count > 0 ? new(hasFtyp, brand, movieSeconds, tracks) : null;
    }

    /// <summary>
    /// Testimonial-guard: heeft het bestand een ftyp, een H.264-videotrack met minstens
    /// twee samples, een AAC-geluidstrack en een duur van minstens <c>minSeconds</c>.
    /// Null = oké.
    /// </summary>
    public static string? TestimonialRefusal(Mp4Facts? f, double minSeconds = 0.5)
    {
        if (f is null || !f.HasFtyp) return "not_mp4";
        var video = f.Video;
        if (video is null || video.SampleCount < 2) return "no_video_track";
        if (video.Codec is not ("avc1" or "avc3")) return "video_not_h264";
        var audio = f.Audio;
        if (audio is null || audio.SampleCount < 1) return "no_audio_track";
        if (audio.Codec != "mp4a") return "audio_not_aac";
        // Takes the larger of the movie and video-track durations, so a zero or missing mvhd still
        // passes when mdhd carries a length; for example, mvhd 0 and video 1.2 s gives 1.2, which
        // is at least 0.5.
        var duration = Math.Max(f.MovieSeconds, video.Seconds);
        if (duration < minSeconds) return "too_short";
        return null;
    }

    private static List<(string Type, byte[] Body)> Boxes(ReadOnlySpan<byte> data)
    {
        var result = new List<(string, byte[])>();
        int o = 0;
        while (o + 8 <= data.Length)
        {
            // The size counts the whole box including its header; 1 means a 64-bit size follows
            // the type, and 0 means the box runs to the end of the data.
            ulong size = BinaryPrimitives.ReadUInt32BigEndian(data[o..]);
            var type = System.Text.Encoding.ASCII.GetString(data.Slice(o + 4, 4));
            int headerLen = 8;
            if (size == 1)
            {
                if (o + 16 > data.Length) break;
                size = BinaryPrimitives.ReadUInt64BigEndian(data[(o + 8)..]);
                headerLen = 16;
            }
            else if (size == 0)
            {
                size = (ulong)(data.Length - o);
            }

            // Stops at a size smaller than the header or one running past the data, so the int
            // casts below stay within the span length.
            if (size < (ulong)headerLen || (ulong)o + size > (ulong)data.Length) break;
            result.Add((type, data.Slice(o + headerLen, (int)size - headerLen).ToArray()));
            o += (int)size;
        }
        return result;
    }

    private static double Mvhd(ReadOnlySpan<byte> b)
    {
        // Version 0 keeps 4-byte creation and modification times after the version and flags,
        // putting the timescale at 12 and the duration at 16; version 1 widens them to 8 bytes,
        // moving the timescale to 20 and a 64-bit duration to 24.
        if (b.Length < 20) return 0;
        if (b[0] == 1)
        {
            if (b.Length < 32) return 0;
            uint ts = BinaryPrimitives.ReadUInt32BigEndian(b[20..]);
            ulong dur = BinaryPrimitives.ReadUInt64BigEndian(b[24..]);
            return ts > 0 ? (double)dur / ts : 0;
        }
        uint scale = BinaryPrimitives.ReadUInt32BigEndian(b[12..]);
        uint duration = BinaryPrimitives.ReadUInt32BigEndian(b[16..]);
        return scale > 0 ? (double)duration / scale : 0;
    }

    private static Mp4Track? Trak(byte[] trak)
    {
        foreach (var m in Boxes(trak))
        {
            if (m.Type != "mdia") continue;
            // Only the first mdia is used; values stay empty or zero when a child box is absent or
            // too short, and the guard refuses them.
            var handler = "";
            uint timescale = 0;
            ulong duration = 0;
            string codec = "";
            uint count = 0;

            foreach (var b in Boxes(m.Body))
            {
                if (b.Type == "mdhd" && b.Body.Length >= 20)
                {
                    if (b.Body[0] == 1 && b.Body.Length >= 32)
                    {
                        timescale = BinaryPrimitives.ReadUInt32BigEndian(b.Body.AsSpan(20));
                        duration = BinaryPrimitives.ReadUInt64BigEndian(b.Body.AsSpan(24));
                    }
                    else
                    {
                        timescale = BinaryPrimitives.ReadUInt32BigEndian(b.Body.AsSpan(12));
                        duration = BinaryPrimitives.ReadUInt32BigEndian(b.Body.AsSpan(16));
                    }
                }
                // The handler type sits after version/flags and the 4-byte pre_defined field.
                if (b.Type == "hdlr" && b.Body.Length >= 12)
                    handler = System.Text.Encoding.ASCII.GetString(b.Body, 8, 4);
                if (b.Type != "minf") continue;

                foreach (var s in Boxes(b.Body))
                {
                    if (s.Type != "stbl") continue;
                    foreach (var t in Boxes(s.Body))
                    {
                        // stsd has version/flags, entry count, and then the first sample entry's
                        // size, so offset 12 is that entry's codec fourcc.
                        if (t.Type == "stsd" && t.Body.Length >= 16)
                            codec = System.Text.Encoding.ASCII.GetString(t.Body, 12, 4);
                        // stsz has version/flags and a fixed sample size, then the sample count at
                        // offset 8.
                        if (t.Type == "stsz" && t.Body.Length >= 12)
                            count = BinaryPrimitives.ReadUInt32BigEndian(t.Body.AsSpan(8));
                    }
                }
            }

            return new(handler, codec, timescale, duration, count);
        }
        return null;
    }
}
