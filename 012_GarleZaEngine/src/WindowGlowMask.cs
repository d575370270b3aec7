using System;
using System.Runtime.CompilerServices;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Window-aperture emissive glow. Derived from an overlay's LIT alpha: every lit texel is room light
/// breaking a window, so the opaque light radiates from each aperture with no authored wiring. Baked once per
/// overlay texture. Godot's CanvasItem.light_mask cannot do this: a non-zero light_mask makes light occlusion a
/// hard binary sprite silhouette (no texture dilation).
/// </summary>
public sealed class WindowGlowMask
{
    private const int ContentTexels = 112;
    private const float PadFraction = 0.42f;
    private const float TightSigmaFraction = 0.03f;
    private const float WideSigmaFraction = 0.14f;
    private const float TightPeakFloor = 0.55f;
    private const float WidePeakFloor = 0.4f;

    /// <summary>
    /// Keyed weakly by texture so an entry goes away with its texture. The Slot wrapper lets a null
    /// mask be cached too, so an overlay with no glass or a failed bake is not baked or warned
    /// about again.
    /// </summary>
    private static readonly ConditionalWeakTable<Texture2D, Slot> Cache = new();
    private sealed class Slot { public WindowGlowMask Mask; }

    public required ImageTexture Texture { get; init; }
    /// <summary>The pad on each side as a fraction of the unpadded content size.</summary>
    public required Vector2 Pad { get; init; }
    /// <summary>The interior's emitted colour, derived from the lit pixels (hue kept, brightness normalised).</summary>
    public required Color GlassColor { get; init; }

    /// <summary>The mask for <paramref name="overlay"/>, baked on first use. Null when the overlay has no glass.</summary>
    public static WindowGlowMask For(Texture2D overlay)
    {
        // A cached null is returned silently; the warning was pushed on the first call.
        if (Cache.TryGetValue(overlay, out var slot))
        {
            return slot.Mask;
        }
        slot = new Slot();
        try
        {
            slot.Mask = Bake(overlay);
        }
        catch (Exception error)
        {
            GD.PushWarning($"WindowGlowMask: bake failed for {overlay.ResourcePath}: {error.Message}");
        }
        if (slot.Mask == null)
        {
            GD.PushWarning($"WindowGlowMask: no glass in lit overlay {overlay.ResourcePath}");
        }
        Cache.AddOrUpdate(overlay, slot);
        return slot.Mask;
    }

    private static WindowGlowMask Bake(Texture2D overlay)
    {
        var image = overlay.GetImage();
        if (image == null || image.IsEmpty())
        {
            return null; // Textures without bitmaps yield no mask; the caller warns.
        }
        // Decompress (imports may be VRAM-compressed) and reduce to a bounded source: the blur runs over this at a
        // radius sized relative to the content, which keeps the bake cheap at load time.
        if (image.IsCompressed())
        {
            image.Decompress();
        }
        if (image.GetFormat() != Image.Format.Rgba8)
        {
            image.Convert(Image.Format.Rgba8);
        }
        // Halve until the longer side is below 224, then resize so the longer side is exactly 112.
        // For example 512x512 becomes 256, then 128, then 112x112.
        while (Math.Max(image.GetWidth(), image.GetHeight()) >= ContentTexels * 2)
        {
            image.ShrinkX2();
        }
        int w0 = image.GetWidth();
        int h0 = image.GetHeight();
        float scale = ContentTexels / (float)Math.Max(w0, h0);
        int w1 = Math.Max(1, (int)MathF.Round(w0 * scale));
        // The shorter side never drops below 1 texel, even for very thin overlays.
        int h1 = Math.Max(1, (int)MathF.Round(h0 * scale));
        if (w1 != w0 || h1 != h0)
        {
            image.Resize(w1, h1, Image.Interpolation.Bilinear);
        }

        // ceil(112 * 0.42) = 48 texels of zeros on each side, so 112 texels of content become a
        // 208-texel row.
        var pad = (int)MathF.Ceiling(ContentTexels * PadFraction);
        int w = w1 + pad * 2;
        int h = h1 + pad * 2;
        var alpha = new float[w * h];
        var source = image.GetData();
        double r = 0;
        double g = 0;
        double b = 0;
        double total = 0;
        for (int y = 0; y < h1; y++)
        {
            for (int x = 0; x < w1; x++)
            {
                // The source is Rgba8, w1 texels wide, 4 bytes per texel, with alpha at offset 3.
                int i = (y * w1 + x) * 4;
                float lit = source[i + 3] / 255f;
                if (lit <= 0)
                {
                    continue;
                }
                alpha[(y + pad) * w + x + pad] = lit;
                // The colour sums are weighted by lit alpha, so faint fringe texels barely shift
                // the hue.
                r += source[i] * lit;
                g += source[i + 1] * lit;
                b += source[i + 2] * lit;
                total += lit;
            }
        }
        if (total <= 0)
        {
            return null;
        }
        // Dividing by the largest channel sum sets the brightest channel to 1. Sums of (200, 100,
        // 50) give (1, 0.5, 0.25).
        double peak = Math.Max(r, Math.Max(g, b));
        var glassColor = new Color((float)(r / peak), (float)(g / peak), (float)(b / peak));

        // The sigmas are 3.36 and 15.68 texels, which give box radii of 3 and 15.
        var tight = Blurred(alpha, w, h, TightSigmaFraction * ContentTexels);
        var wide = Blurred(alpha, w, h, WideSigmaFraction * ContentTexels);
        // The floors bound the normalisation so a barely-lit overlay reads as dim rather than as noise; without them
        // a small faint speck would be stretched to full brightness.
        float inverseTight = 1f / Math.Max(Peak(tight), TightPeakFloor);
        float inverseWide = 1f / Math.Max(Peak(wide), WidePeakFloor);
        var data = new byte[w * h * 4];
        // The channels hold R = tight halo, G = wide halo, B = the unblurred lit alpha, and A =
        // always opaque.
        for (int i = 0; i < w * h; i++)
        {
            data[i * 4] = ToByte(tight[i] * inverseTight);
            data[i * 4 + 1] = ToByte(wide[i] * inverseWide);
            data[i * 4 + 2] = ToByte(alpha[i]);
            data[i * 4 + 3] = 255;
        }

        var mask = Image.CreateFromData(w, h, false, Image.Format.Rgba8, data);
        mask.GenerateMipmaps(); // Wide-radius taps don't alias on minified views.
        // Pad is measured against the resized content. 48 / 112 gives about 0.43 on the longer
        // side.
        return new WindowGlowMask
        {
            Texture = ImageTexture.CreateFromImage(mask),
            Pad = new Vector2(pad / (float)w1, pad / (float)h1),
            GlassColor = glassColor,
        };
    }

    /// <summary>
    /// Values above 1 saturate at 255 and negatives clamp to 0.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    private static float Peak(float[] values)
    {
        float max = 0;
        for (int i = 0; i < values.Length; i++)
        {
            max = Math.Max(max, values[i]);
        }
        return max;
    }

    // Three box passes approximate a Gaussian (W3C "three box blurs"); radius chosen from sigma via the standard
    // box-blur width formula. Zero-padded: the halo dissolves within the pad, so no edge reflection is needed.
    private static float[] Blurred(float[] source, int w, int h, float sigma)
    {
        // radius = round((sqrt(4σ² + 1) - 1) / 2), with a minimum of 1. σ = 15.68 gives
        // sqrt(984.5) ≈ 31.4, so radius 15.
        int radius = Math.Max(1, (int)MathF.Round((MathF.Sqrt(4 * sigma * sigma + 1) - 1) * 0.5f));
        // The blur works on a clone because both blurs read the same alpha array, and it also
        // feeds the B channel.
        var buffer = (float[])source.Clone();
        var scratch = new float[buffer.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass goes buffer → scratch → buffer, so the result always ends in buffer. Three
            // radius-15 passes spread at most 45 texels, which stays inside the 48-texel pad.
            BoxPass(buffer, scratch, w, h, radius, horizontal: true);
            BoxPass(scratch, buffer, w, h, radius, horizontal: false);
        }
        return buffer;
    }

    // Sliding box sum with zero taps outside the array (the arrays are padded far enough that the halo is gone by
    // the pad edge). Along-axis decomposition: one sliding sum per row or column.
    private static void BoxPass(float[] src, float[] dst, int w, int h, int radius, bool horizontal)
    {
        int count = horizontal ? h : w; // runs along this axis
        int length = horizontal ? w : h; // samples per run
        int step = horizontal ? 1 : w; // index stride along the run
        // The divisor is always the full window width. Taps outside the run count as zero rather
        // than being renormalised.
        float inverse = 1f / (radius * 2 + 1);
        for (int run = 0; run < count; run++)
        {
            int baseIndex = horizontal ? run * w : run;
            float sum = 0;
            // This seeds the window for i = 0, which covers indices 0 through radius.
            for (int k = -radius; k <= radius; k++)
            {
                if (k >= 0 && k < length)
                {
                    sum += src[baseIndex + k * step];
                }
            }
            for (int i = 0; i < length; i++)
            {
                // The value is written before sliding, so output i averages source i - radius
                // through i + radius.
                dst[baseIndex + i * step] = sum * inverse;
                int leaving = i - radius;
                int entering = i + radius + 1;
                if (leaving >= 0)
                {
                    sum -= src[baseIndex + leaving * step];
                }
                if (entering < length)
                {
                    sum += src[baseIndex + entering * step];
                }
            }
        }
    }
}
