using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Authored picture tinting: per-pixel luminance, relative to a reference
/// percentile, times the tint's RGB; alpha times the tint's alpha.
/// </summary>
public static class PictureTint
{
    /// <summary>The sentinel for "no tint": <see cref="Apply"/> leaves the
    /// picture untouched.</summary>
    public const uint None = 0xFFFFFFFF;

    /// <summary>
    /// The largest picture edge built.
    /// </summary>
    public const int MaximumSize = 1024;

    /// <summary>
    /// A body at or below this apparent radius in drawable pixels builds the
    /// 64px picture.
    /// </summary>
    private const double PreviewMaxRadiusPixels = 24.0;

    /// <summary>
    /// A body above the 64px threshold and at or below this radius builds the
    /// 256px picture.
    /// </summary>
    private const double DefaultMaxRadiusPixels = 180.0;

    /// <summary>
    /// A body above the 256px threshold and at or below this radius builds a
    /// 512px picture; larger bodies build <see cref="MaximumSize"/>.
    /// </summary>
    private const double LargeMaxRadiusPixels = 360.0;

    /// <summary>
    /// The luminance percentile mapped to unit gain.
    /// </summary>
    private const double ReferencePercentile = 0.95;

    /// <summary>
    /// The largest gain applied to a pixel.
    /// </summary>
    private const double MaximumGain = 1.15;

    private const byte OpaqueAlpha = 128;

    /// <summary>
    /// Chooses the edge a picture is built at, from the body's apparent
    /// radius in drawable pixels.
    /// </summary>
    /// <remarks>
    /// NaN means the draw path could not estimate the radius, and the
    /// smallest build is then used.
    /// </remarks>
    public static int SizeFor(double onScreenRadiusPx)
    {
        // Upper bounds are inclusive. NaN and negative radii give 64, and positive infinity gives
        // the maximum.
        if (Double.IsNaN(onScreenRadiusPx) || onScreenRadiusPx <= PreviewMaxRadiusPixels)
            return 64;
        if (onScreenRadiusPx <= DefaultMaxRadiusPixels)
            return 256;
        if (onScreenRadiusPx <= LargeMaxRadiusPixels)
            return 512;
        return MaximumSize;
    }

    /// <summary>
    /// Tints straight (non-premultiplied) RGBA8 in place. No-op for
    /// <see cref="None"/> or a <paramref name="rgba"/> shorter than one pixel.
    /// </summary>
    public static void Apply(Span<byte> rgba, uint tint)
    {
        // Because None is 0xFFFFFFFF, a fully opaque white tint is treated as no tint.
        if (tint == None || rgba.Length < 4)
            return;

        // Reference luminance over the picture's own opaque pixels.
        var reference = ReferenceLuminance(rgba);
        var tintRed = (tint >> 16) & 0xFF;
        var tintGreen = (tint >> 8) & 0xFF;
        var tintBlue = tint & 0xFF;
        // Tint is packed 0xAARRGGBB.
        var tintAlpha = (tint >> 24) & 0xFF;

        // Trailing bytes short of a whole pixel are left untouched.
        for (var offset = 0; offset + 3 < rgba.Length; offset += 4)
        {
            var luminance = Luminance(rgba[offset], rgba[offset + 1], rgba[offset + 2]);
            // Reference is at least 1, so this never divides by zero. Brighter pixels are capped:
            // luminance 200 over reference 160 gives 1.25, limited to 1.15.
            var gain = Math.Min(luminance / reference, MaximumGain);
            rgba[offset] = Channel(tintRed * gain);
            rgba[offset + 1] = Channel(tintGreen * gain);
            rgba[offset + 2] = Channel(tintBlue * gain);
            // Alpha is scaled by tintAlpha / 255 with rounding, so tint alpha 255 keeps alpha
            // unchanged.
            rgba[offset + 3] = (byte)((rgba[offset + 3] * tintAlpha + 127) / 255);
        }
    }

    /// <summary>
    /// The luminance at <see cref="ReferencePercentile"/> of the picture's
    /// opaque pixels, from a histogram; 255 when no pixel is opaque.
    /// </summary>
    internal static double ReferenceLuminance(ReadOnlySpan<byte> rgba)
    {
        Span<int> histogram = stackalloc int[256];
        var opaquePixels = 0;
        for (var offset = 0; offset + 3 < rgba.Length; offset += 4)
        {
            // Alpha from 128 up counts as opaque, so soft edges do not drag the reference down.
            if (rgba[offset + 3] < OpaqueAlpha) continue;
            // The weights sum to 1, so luminance rounds to a bin in 0..255.
            var bin = (int)Math.Round(Luminance(rgba[offset], rgba[offset + 1], rgba[offset + 2]));
            histogram[bin]++;
            opaquePixels++;
        }
        if (opaquePixels == 0)
            return 255.0;
        // With 1000 opaque pixels the target is 950, and the first level whose running count
        // reaches it is returned.
        var target = ReferencePercentile * opaquePixels;
        var cumulative = 0;
        for (var level = 0; level < 256; level++)
        {
            cumulative += histogram[level];
            if (cumulative >= target)
                return Math.Max(level, 1);
        }
        return 255.0;
    }

    private static double Luminance(byte red, byte green, byte blue)
        => 0.2126 * red + 0.7152 * green + 0.0722 * blue;

    private static byte Channel(double value)
        => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
