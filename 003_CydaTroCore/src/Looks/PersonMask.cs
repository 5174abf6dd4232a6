/*
 * Turns a BGRA camera frame into a 256x256 RGB float input (BuildInput), or takes that input from
 * ready 256x256 RGB bytes (FromRgb256), and turns a 256x256 float mask back into a per-pixel alpha
 * at frame size. FullAlpha runs the alpha side in order: WorkSize caps the size, AlphaAt upsamples
 * and thresholds the mask, Refine grows or shrinks and then softens it, and ResizeAlpha scales it
 * to the frame. Composite then uses that alpha to blend a subject frame over a background.
 * PersonFraction reports how much of a mask lies above 0.5.
 */
using System;

namespace CydaTro.Core.Looks;

public static class PersonMask
{
    /// <summary>
    /// Resamples bilinearly to 256x256, reorders BGRA to RGB and divides by 255. The output is
    /// interleaved, with element (y*256+x)*3+c. Mirror flips the image horizontally by reading
    /// source columns from the right.
    /// </summary>
    public static float[] BuildInput(ReadOnlySpan<byte> bgra, int width, int height, bool mirror = false)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) throw new ArgumentException("Pixelbuffer ongeldig.");
        const int s = 256; var result = new float[s * s * 3];
        // Source pixels per output pixel, for example 1280/256 = 5.
        var scaleX = width / (double)s; var scaleY = height / (double)s;
        for (var y = 0; y < s; y++)
        {
            // Maps output pixel centres onto source pixel centres: for height 720, scaleY is
            // 2.8125, so y=0 gives 0.90625, y0=0, y1=1 and wy=0.90625. The clamps repeat the
            // border rows at the edges.
            var sy = Math.Clamp((y + .5) * scaleY - .5, 0, height - 1); var y0 = (int)sy; var y1 = Math.Min(y0 + 1, height - 1); var wy = sy - y0;
            for (var x = 0; x < s; x++)
            {
                var mirroredX = mirror ? s - 1 - x : x; var sx = Math.Clamp((mirroredX + .5) * scaleX - .5, 0, width - 1); var x0 = (int)sx; var x1 = Math.Min(x0 + 1, width - 1); var wx = sx - x0;
                var o = (y * s + x) * 3;
                for (var c = 0; c < 3; c++)
                {
                    // Maps c=0 (R) to byte 2 and c=2 (B) to byte 0; the alpha byte 3 is never
                    // read.
                    var i = 2 - c;
                    var a = bgra[(y0 * width + x0) * 4 + i]; var b = bgra[(y0 * width + x1) * 4 + i]; var d = bgra[(y1 * width + x0) * 4 + i]; var e = bgra[(y1 * width + x1) * 4 + i];
                    var v = (a * (1 - wx) + b * wx) * (1 - wy) + (d * (1 - wx) + e * wx) * wy;
                    result[o + c] = (float)(v / 255.0);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads only the first 256*256*3 bytes; any further bytes are ignored.
    /// </summary>
    public static float[] FromRgb256(ReadOnlySpan<byte> rgb)
    {
        const int s = 256;
        if (rgb.Length < s * s * 3) throw new ArgumentException("Verwacht 256x256 RGB.");
        var result = new float[s * s * 3]; for (var i = 0; i < result.Length; i++) result[i] = rgb[i] / 255f; return result;
    }

    /// <summary>
    /// The mask is read row-major at index y*256+x and sampled at the target size with the same
    /// centre-aligned bilinear scheme as BuildInput.
    /// </summary>
    public static byte[] AlphaAt(ReadOnlySpan<float> mask, int width, int height, int maskAdjust, int edgeRefine)
    {
        const int s = 256; if (mask.Length < s * s) throw new ArgumentException("Masker te klein.");
        var alpha = new byte[width * height]; var sx = s / (double)width; var sy = s / (double)height;
        for (var y = 0; y < height; y++)
        {
            var py = Math.Clamp((y + .5) * sy - .5, 0, s - 1); var y0 = (int)py; var y1 = Math.Min(y0 + 1, s - 1); var wy = py - y0;
            for (var x = 0; x < width; x++)
            {
                var px = Math.Clamp((x + .5) * sx - .5, 0, s - 1); var x0 = (int)px; var x1 = Math.Min(x0 + 1, s - 1); var wx = px - x0;
                var v = (mask[y0 * s + x0] * (1 - wx) + mask[y0 * s + x1] * wx) * (1 - wy) + (mask[y1 * s + x0] * (1 - wx) + mask[y1 * s + x1] * wx) * wy;
                // Linear ramp: v<=0.35 gives 0 and v>=0.65 gives 255; v=0.5 gives 127.5, which
                // Math.Round (round-half-to-even) turns into 128.
                alpha[y * width + x] = (byte)Math.Round(Math.Clamp((v - .35) / .3, 0, 1) * 255);
            }
        }
        Refine(alpha, width, height, Math.Clamp(maskAdjust, -100, 100), Math.Clamp(edgeRefine, 0, 100));
        return alpha;
    }

    /// <summary>
    /// Works in place in two ordered stages. First it grows (adjust&gt;0) or shrinks (adjust&lt;0)
    /// the alpha, then it box-blurs it. Both radii are at least 1 and scale with the shorter side.
    /// </summary>
    public static void Refine(byte[] alpha, int width, int height, int adjust, int refine)
    {
        if (adjust != 0)
        {
            // For adjust 100 on 1024x576: 576/90 = 6.4, which rounds to radius 6.
            var radius = Math.Max(1, (int)Math.Round(Math.Abs(adjust) / 100.0 * (Math.Min(width,height)/90.0)));
            // Reads come from an unmodified copy, so a pixel changed earlier in the pass cannot
            // spread further within the same pass.
            var dilate = adjust > 0; var source = (byte[])alpha.Clone();
            for (var y=0;y<height;y++) for (var x=0;x<width;x++)
            {
                var v = source[y*width+x];
                // Samples a plus-shaped neighbourhood, meaning the same row and column out to the
                // radius with edges clamped, not a full square.
                for (var r=1;r<=radius;r++) { var a=source[y*width+Math.Max(0,x-r)]; var b=source[y*width+Math.Min(width-1,x+r)]; var c=source[Math.Max(0,y-r)*width+x]; var d=source[Math.Min(height-1,y+r)*width+x]; v = dilate ? Math.Max(v, Math.Max(Math.Max(a,b), Math.Max(c,d))) : Math.Min(v, Math.Min(Math.Min(a,b), Math.Min(c,d))); }
                alpha[y*width+x] = v;
            }
        }
        if (refine > 0)
        {
            // For refine 100 on a 576 short side: 576/140 ≈ 4.11, so radius 4 and divider 9. The
            // blur is separable: a horizontal pass writes into float tmp, and the vertical pass
            // writes back. This keeps fractional sums between the passes.
            var radius = Math.Max(1,(int)Math.Round(refine/100.0*(Math.Min(width,height)/140.0))); var tmp=new float[alpha.Length]; var divider = 2*radius+1;
            for (var y=0;y<height;y++) for (var x=0;x<width;x++) { var sum=0; for (var d=-radius; d<=radius; d++) sum += alpha[y*width+Math.Clamp(x+d,0,width-1)]; tmp[y*width+x]=(float)sum/divider; }
            for (var y=0;y<height;y++) for (var x=0;x<width;x++) { float sum=0; for (var d=-radius; d<=radius; d++) sum += tmp[Math.Clamp(y+d,0,height-1)*width+x]; alpha[y*width+x]=(byte)Math.Round(sum/divider); }
        }
    }

    /// <summary>
    /// When the sizes already match, the same array instance is returned rather than a copy.
    /// </summary>
    public static byte[] ResizeAlpha(byte[] alpha, int w, int h, int tw, int th)
    {
        if (w==tw && h==th) return alpha; var output=new byte[tw*th]; var sx=(double)w/tw; var sy=(double)h/th;
        for (var y=0;y<th;y++){ var py=Math.Clamp((y+.5)*sy-.5,0,h-1); var y0=(int)py;var y1=Math.Min(y0+1,h-1);var wy=py-y0;for(var x=0;x<tw;x++){var px=Math.Clamp((x+.5)*sx-.5,0,w-1);var x0=(int)px;var x1=Math.Min(x0+1,w-1);var wx=px-x0;var v=(alpha[y0*w+x0]*(1-wx)+alpha[y0*w+x1]*wx)*(1-wy)+(alpha[y1*w+x0]*(1-wx)+alpha[y1*w+x1]*wx)*wy;output[y*tw+x]=(byte)Math.Round(v);} }
        return output;
    }

    /// <summary>
    /// Shrinks so that the longer side is at most maxSide and never enlarges. For example,
    /// 1920x1080 gets scale 0.5333 and becomes 1024x576. Each side is at least 1.
    /// </summary>
    public static (int width,int height) WorkSize(int width, int height, int maxSide = 1024)
    {
        var scale = Math.Min(1, maxSide / (double)Math.Max(width,height));
        return (Math.Max(1,(int)Math.Round(width*scale)), Math.Max(1,(int)Math.Round(height*scale)));
    }

    public static byte[] FullAlpha(ReadOnlySpan<float> mask,int width,int height,int maskAdjust,int edgeRefine)
    {
        // Computing the alpha at the work size bounds the cost of Refine's per-pixel radius loops
        // on large frames. Only the final result is resized to full size.
        var work=WorkSize(width,height); var small=AlphaAt(mask,work.width,work.height,maskAdjust,edgeRefine); return ResizeAlpha(small,work.width,work.height,width,height);
    }

    public static byte[] Composite(ReadOnlySpan<byte> subject, ReadOnlySpan<byte> background, ReadOnlySpan<byte> alpha, int width, int height)
    {
        // The checked multiplication throws OverflowException for oversized dimensions instead of
        // wrapping around.
        var count=checked(width*height); if(subject.Length<count*4 || background.Length<count*4 || alpha.Length<count) throw new ArgumentException("Pixelbuffer te klein.");
        // Per channel, the result is (s*a + bg*(255-a) + 127)/255, where the +127 rounds to
        // nearest. For s=200, bg=100, a=128: (25600+12700+127)/255 = 150. When a=255 the subject
        // is reproduced exactly. Output alpha is always 255.
        var output=new byte[count*4]; for(var i=0;i<count;i++){var a=alpha[i];var inv=255-a;var o=i*4;output[o]=(byte)((subject[o]*a+background[o]*inv+127)/255);output[o+1]=(byte)((subject[o+1]*a+background[o+1]*inv+127)/255);output[o+2]=(byte)((subject[o+2]*a+background[o+2]*inv+127)/255);output[o+3]=255;}
        return output;
    }

    /// <summary>
    /// Counts values strictly above 0.5; an empty mask gives 0.
    /// </summary>
    public static double PersonFraction(ReadOnlySpan<float> mask){int n=0;foreach(var v in mask) if(v>.5f)n++;return mask.Length==0?0:(double)n/mask.Length;}
}
