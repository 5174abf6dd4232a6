/*
 * Tests the motion output. MotionRecipes sets the frame count, delay and ping-pong order.
 * MotionGifRenderer rotates, scales, filters and encodes frames into a GIF that ReadGif checks by
 * walking its blocks. Mp4Probe reads the box structure of MP4 bytes built here by hand and says
 * why a testimonial is unusable.
 */
using System.Buffers.Binary;
using System.Text;
using CydaTro.Core.Media;
using CydaTro.Core.Motion;

namespace CydaTro.Tests;

public sealed class MotionMediaTests
{
    /// <summary>Frame count, delay and size of an animated GIF, read by walking its blocks.</summary>
    private static (int Frames, int DelayCs, int Width, int Height) ReadGif(byte[] gif)
    {
        Assert.Equal("GIF89a", Encoding.ASCII.GetString(gif, 0, 6));
        // Blocks begin after the 6-byte signature, the 7-byte screen descriptor and, when the top
        // bit of the packed byte is set, a global colour table of 3 × 2^(n+1) bytes; for n = 7
        // that is 768.
        int frames = 0, delay = 0, o = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        // Data sub-blocks are length-prefixed, and a zero length byte ends them.
        void SkipSubBlocks() { while (gif[o] != 0) o += gif[o] + 1; o++; }
        while (gif[o] != 0x3B)
        {
            // A graphic control extension (0xF9) holds the delay in hundredths, little-endian at
            // offsets 4–5; the last one read wins.
            if (gif[o] == 0x21) { if (gif[o + 1] == 0xF9) delay = gif[o + 4] | gif[o + 5] << 8; o += 2; SkipSubBlocks(); }
            else { Assert.Equal(0x2C, gif[o]); frames++; o += 11; SkipSubBlocks(); }
        }
        // The 0x3B trailer must be the final byte, so nothing trails the image data.
        Assert.Equal(gif.Length - 1, o);
        // The logical screen width and height are little-endian at bytes 6–9.
        return (frames, delay, gif[6] | gif[7] << 8, gif[8] | gif[9] << 8);
    }

    [Fact]
    public void A_boomerang_is_rendered_rotated_scaled_and_ping_ponged_into_a_valid_gif()
    {
        var recipe = MotionRecipes.For("boomerang", 0.4, 1, null);
        Assert.Equal((12, 70, true), (recipe.Frames, recipe.PlaybackDelayMs, recipe.PingPong));
        var frames = Enumerable.Range(0, 5).Select(i =>
            new MotionFrameImage(Enumerable.Range(0, 8 * 4).SelectMany(p => new byte[] { (byte)(i * 40), (byte)p, 200, 255 }).ToArray(), 8, 4)).ToList();
        var ct = CancellationToken.None;

        // Playing five frames forward and back gives 8 entries in the order.
        var gif = new MotionGifRenderer(maxEdge: 4).Encode(frames, ref ct, MotionRecipes.Order(5, recipe.PingPong),
            recipe.PlaybackDelayMs, ImageFilterProcessor.PosterPixels("bw"), mirror: true, rotation: 90);

        // Rotating by 90 turns 8×4 into 4×8, and maxEdge 4 halves that to 2×4; the 70 ms delay is
        // written as 7 hundredths.
        Assert.Equal((8, 7, 2, 4), ReadGif(gif));
    }

    [Fact]
    public void Bad_motion_input_is_refused()
    {
        // The slomo recipe with these arguments is refused with the code
        // slomo_requires_measured_fps.
        Assert.Equal("slomo_requires_measured_fps", Assert.Throws<MotionRecipeException>(() => MotionRecipes.For("slomo", 2, 4, 30)).Code);
        // Timestamps 20 ms apart give 50 fps, and the repeated 20 ms stamp does not change the
        // result.
        Assert.Equal(50, MotionRecipes.MeasuredFps([TimeSpan.Zero, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(40), TimeSpan.FromMilliseconds(60)])!.Value, 6);
        var ct = CancellationToken.None;
        // A rotation of 45 degrees is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MotionGifRenderer(4).Encode([new(new byte[16], 2, 2)], ref ct, [0], 70, null, false, 45));
        // Frames of different sizes cannot go into one GIF.
        Assert.Equal("frame_size_mismatch", Assert.Throws<ArgumentException>(() => GifEncoder.Encode([new(new byte[16], 2, 2), new(new byte[4], 1, 1)], [0, 1], 70)).Message);
    }

    /// <summary>
    /// Writes an MP4 box: a 4-byte big-endian size that includes the 8-byte header, the 4-character
    /// type, then the body bytes.
    /// </summary>
    private static byte[] Box(string type, params byte[][] body)
    {
        var content = body.SelectMany(b => b).ToArray();
        var box = new byte[8 + content.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        content.CopyTo(box, 8);
        return box;
    }

    private static byte[] U32(params uint[] values) => values.SelectMany(v => { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }).ToArray();

    /// <summary>
    /// Nests the boxes that the probe reads: mdhd for timescale and duration, hdlr for the handler,
    /// stsd for the codec and stsz for the sample count.
    /// </summary>
    private static byte[] Track(string handler, string codec, uint samples, uint timescale, uint duration) =>
        Box("trak", Box("mdia",
            Box("mdhd", U32(0, 0, 0, timescale, duration)),
            Box("hdlr", U32(0, 0), Encoding.ASCII.GetBytes(handler)),
            Box("minf", Box("stbl", Box("stsd", U32(0, 1, 16), Encoding.ASCII.GetBytes(codec)), Box("stsz", U32(0, 0, samples))))));

    /// <summary>
    /// ftyp with major brand isom, then moov whose mvhd uses 1000 units per second (2.5 s gives
    /// 2500), a video track, and an audio track unless audio is false.
    /// </summary>
    private static byte[] Mp4(double seconds, bool audio = true, string video = "avc1") =>
        [.. Box("ftyp", Encoding.ASCII.GetBytes("isom"), U32(512)),
         .. Box("moov", Box("mvhd", U32(0, 0, 0, 1000, (uint)(seconds * 1000))),
            Track("vide", video, 30, 30000, (uint)(seconds * 30000)),
            audio ? Track("soun", "mp4a", 40, 48000, (uint)(seconds * 48000)) : [])];

    [Fact]
    public void A_recorded_testimonial_passes_the_guard_and_broken_ones_say_why()
    {
        var facts = Mp4Probe.Read(Mp4(2.5));
        Assert.Equal(("isom", 2.5, "avc1", 30u), (facts!.MajorBrand, facts.MovieSeconds, facts.Video!.Codec, facts.Video.SampleCount));
        Assert.Null(Mp4Probe.TestimonialRefusal(facts));

        Assert.Equal("no_audio_track", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(Mp4(2.5, audio: false))));
        Assert.Equal("video_not_h264", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(Mp4(2.5, video: "hvc1"))));
        Assert.Equal("too_short", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(Mp4(0.2))));
        // 40 bytes keep the 16-byte ftyp but cut moov short before any track, so no video track is
        // found.
        Assert.Equal("no_video_track", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(Mp4(2.5)[..40])));
        // A JPEG has no MP4 box structure at all.
        Assert.Equal("not_mp4", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(NativeSessionTests.Jpeg)));
    }
}
