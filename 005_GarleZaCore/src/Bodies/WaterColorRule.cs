using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

// "Blue" rule: water is any blue hue above a chroma floor, so no per-texture
// color needs calibrating. "Picked" rule: water is any color within the
// tolerance of the chosen one.
public readonly record struct WaterColorRule(uint? Argb, double Tolerance)
{
    public const double DefaultTolerance = 0.15;
    // Largest distance between two 8-bit colors, at opposite corners of the cube.
    const double MaximumDistance = 764.8339663572415;

    /// <summary>
    /// The default value has no colour, which selects the blue rule.
    /// </summary>
    public static WaterColorRule Blue => default;

    public static WaterColorRule Picked(uint argb, double tolerance = DefaultTolerance) =>
        new(argb, tolerance);

    public bool UsesBlueRule => Argb == null;

    /// <summary>
    /// Only the RGB bytes of the picked colour count; its alpha is dropped by the shifts. Tolerance
    /// is clamped to 0..1 to match the scale of Distance.
    /// </summary>
    public bool IsWater(byte r, byte g, byte b) =>
        Argb is { } color
            ? Distance(r, g, b, (byte)(color >> 16), (byte)(color >> 8), (byte)color)
                <= Math.Clamp(Tolerance, 0, 1)
            : IsBlue(r, g, b);

    /// <summary>
    /// The blue rule always drops ice. A picked colour that itself looks like ice keeps matching
    /// ice pixels as water.
    /// </summary>
    public bool ExcludesIce => Argb is { } color
        ? !GroundAlbedo.IsIceColor((color >> 16 & 255) / 255.0, (color >> 8 & 255) / 255.0,
            (color & 255) / 255.0)
        : true;

    // Weighted RGB distance (the "redmean" approximation), scaled to 0..1.
    public static double Distance(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2)
    {
        var r = (r1 + r2) * 0.5;
        var dR = (double)r1 - r2;
        var dV = (double)g1 - g2;
        var dB = (double)b1 - b2;
        return Math.Sqrt((2 + r / 256) * dR * dR + 4 * dV * dV + (2 + (255 - r) / 256) * dB * dB)
            / MaximumDistance;
    }

    internal static bool IsBlue(byte r8, byte g8, byte b8)
    {
        var r = r8 / 255.0;
        var g = g8 / 255.0;
        var b = b8 / 255.0;
        var chroma = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
        // Blue must beat red by 8% and green by 2%, and the chroma floor rejects near-greys.
        return b > r * 1.08 && b >= g * 1.02 && chroma > 0.035
            && !GroundAlbedo.IsIceColor(r, g, b);
    }

    // The picture's frequent opaque colors, most frequent first: nearby shades
    // merge into shared 4-bit bins, and each bin shows as its average.
    public static uint[] DominantColors(ReadOnlySpan<byte> rgba, int count)
    {
        var bins = new int[16 * 16 * 16];
        var sums = new long[16 * 16 * 16 * 3];
        for (var i = 0; i + 3 < rgba.Length; i += 4)
        {
            // Pixels with alpha below 128 are left out of the count.
            if (rgba[i + 3] < 128) continue;
            // The top four bits of each channel form a 12-bit bin index.
            var bin = rgba[i] >> 4 << 8 | rgba[i + 1] >> 4 << 4 | rgba[i + 2] >> 4;
            bins[bin]++;
            sums[bin * 3] += rgba[i];
            sums[bin * 3 + 1] += rgba[i + 1];
            sums[bin * 3 + 2] += rgba[i + 2];
        }
        var order = new int[bins.Length];
        for (var i = 0; i < order.Length; i++) order[i] = i;
        // Ties go to the lower bin index, so the order is the same on every run.
        Array.Sort(order, (a, b) => bins[a] != bins[b] ? bins[b].CompareTo(bins[a])
            : a.CompareTo(b));
        var colors = new List<uint>(count);
        foreach (var bin in order)
        {
            // Empty bins sort last, so the first one ends the list; fewer than count colours come
            // back when fewer bins are filled.
            if (colors.Count >= count || bins[bin] == 0) break;
            var n = bins[bin];
            var r = (uint)(sums[bin * 3] / n);
            var g = (uint)(sums[bin * 3 + 1] / n);
            var b = (uint)(sums[bin * 3 + 2] / n);
            colors.Add(0xff000000 | r << 16 | g << 8 | b);
        }
        return colors.ToArray();
    }
}
