using System;

namespace GarleZa.Core.Bodies;

/// <summary>Bakes body rings as a 1xN RGBA strip, sampled by radius fraction.</summary>
public static class RingProfile
{
    /// <summary>Width of the baked strip in texels.</summary>
    public const int DefaultWidth = 2048;

    /// <summary>Base radial cell size as a fraction of the body radius; scaled per layer by <see cref="BodyRingBand.RingletScale"/>.</summary>
    public const double BaseCellRadii = 0.004;

    /// <summary>Horizontal samples integrated per texel (box filter).</summary>
    private const int Supersamples = 4;

    /// <summary>Fine noise features across the strip at full detail.</summary>
    private const double FineFrequency = 3.1;

    /// <summary>Broad tonal variation cycles across the strip.</summary>
    private const double BroadFrequency = 0.27;

    /// <summary>Nominal sparse-gap spacing in base cells.</summary>
    private const double GapCells = 7.0;

    /// <summary>Fraction of gap cells that contain a deeper feature.</summary>
    private const double GapChance = 0.3;

    /// <summary>Gap width range in base cells, per feature.</summary>
    private const double GapWidthMin = 0.12;
    private const double GapWidthMax = 0.45;

    /// <summary>Brightness variation at <see cref="BodyRingBand.Ringlets"/> = 1.</summary>
    private const double BrightnessVariation = 0.2;

    /// <summary>Extra slow brightness wander on top of the broad feature.</summary>
    private const double BroadBrightnessVariation = 0.08;

    /// <summary>Faint per-feature color casts from the broad feature, at full ringlets.</summary>
    private const double HueVariation = 0.05;

    /// <summary>
    /// Composites <paramref name="rings"/> into <paramref name="rgba"/>
    /// (straight, non-premultiplied, <paramref name="width"/> texels, clear
    /// outside the cloud). Average-and-zero-out where nothing contributes.
    /// </summary>
    public static void Bake(BodyRings rings, Span<byte> rgba, int width)
    {
        // A zero or negative width writes nothing and does not throw.
        if (width <= 0)
            return;
        // Four bytes per texel; bytes past width * 4 in a longer span are left untouched.
        if (rgba.Length < width * 4)
            throw new ArgumentException("strip too small", nameof(rgba));
        var inner = rings.ResolvedInner;
        var span = rings.ResolvedOuter - inner;
        // The negated comparison also catches NaN, so a NaN or infinite span clears the strip to
        // transparent black instead of sampling.
        if (!(span > 0) || !Double.IsFinite(span))
        {
            rgba[..(width * 4)].Clear();
            return;
        }

        for (var i = 0; i < width; i++)
        {
            double red = 0, green = 0, blue = 0, alpha = 0;
            for (var s = 0; s < Supersamples; s++)
            {
                // Samples sit at the centres of quarter-texel slices, e.g. texel i samples at i +
                // 0.125, 0.375, 0.625 and 0.875 of a texel along the span.
                var r = inner + span * (i + (s + 0.5) / Supersamples) / width;
                Composite(rings, r, out var sr, out var sg, out var sb, out var sa);
                red += sr;
                green += sg;
                blue += sb;
                alpha += sa;
            }

            red /= Supersamples;
            green /= Supersamples;
            blue /= Supersamples;
            alpha /= Supersamples;
            var o = i * 4;
            // Near-zero coverage is written as all zero, not divided out, so the dilation below
            // can give it a neighbour's colour.
            if (alpha <= 1e-6)
                rgba[o] = rgba[o + 1] = rgba[o + 2] = rgba[o + 3] = 0;
            else
            {
                // Composite accumulates colour already weighted by alpha, so dividing by the
                // averaged alpha gives straight colour. One opaque white sample and three clear
                // ones give red 0.25 and alpha 0.25, so straight red is 1.
                rgba[o] = ToByte(red / alpha);
                rgba[o + 1] = ToByte(green / alpha);
                rgba[o + 2] = ToByte(blue / alpha);
                rgba[o + 3] = ToByte(alpha);
            }
        }

        // Must run after every texel is written, because the backward pass treats zero RGB as not
        // yet filled.
        DilateTransparentColor(rgba, width);
    }

    /// <summary>
    /// Straight-alpha composite of every band spanning <paramref name="r"/>
    /// (back to front), exposed for tests and the editor.
    /// </summary>
    public static void Composite(BodyRings rings, double r, out double red, out double green,
        out double blue, out double alpha)
    {
        red = green = blue = alpha = 0;
        var bands = rings.Bands;
        for (var b = 0; b < bands.Count; b++)
        {
            var band = bands[b];
            // Bands are half-open [inner, outer). Later bands in the list are drawn over earlier
            // ones.
            if (r < band.InnerRadiusFraction || r >= band.OuterRadiusFraction)
                continue;
            LayerAt(band, rings.Seed, r, out var lr, out var lg, out var lb, out var la);
            // The colour sum carries alpha weighting, so the over operation needs no division
            // here.
            red = lr * la + red * (1 - la);
            green = lg * la + green * (1 - la);
            blue = lb * la + blue * (1 - la);
            alpha = la + alpha * (1 - la);
        }
    }

    /// <summary>
    /// One band's straight color and alpha at radius <paramref name="r"/>:
    /// the band's flat color and percentages, plus the two-scale ringlets.
    /// </summary>
    public static void LayerAt(BodyRingBand band, int ringSeed, double r,
        out double red, out double green, out double blue, out double alpha)
    {
        var color = band.Color;
        // Colour is packed 0xRRGGBB; bits above the low 24 are ignored.
        red = ((color >> 16) & 0xFF) / 255.0;
        green = ((color >> 8) & 0xFF) / 255.0;
        blue = (color & 0xFF) / 255.0;
        var baseAlpha = Math.Clamp((double)band.Alpha, 0, 1);
        var ringlets = Math.Clamp(band.Ringlets, 0, 1);
        // Zero ringlets gives the flat band colour and alpha with no noise.
        if (ringlets <= 0)
        {
            alpha = baseAlpha;
            return;
        }

        var scale = Math.Clamp(band.RingletScale, 0.1, 10);
        // Radial cell coordinate: 1 = one base cell from the band's inner
        // edge. The small fixed offsets below keep the noise lattices from
        // lining up.
        var x = (r - band.InnerRadiusFraction) / (BaseCellRadii * scale);
        // Both the ring seed and the band seed feed in, so equal band seeds in different rings
        // give different noise.
        var seed = Mix((uint)ringSeed * 0x9E3779B9 ^ (uint)band.Seed * 0x85EBCA6B);
        var detail = ValueNoise(x, seed);
        var feature = ValueNoise(x * FineFrequency + 17.3, seed ^ 0xA511E9B3);
        var broad = ValueNoise(x * BroadFrequency + 3.7, seed ^ 0x63D83595);

        // The weights 0.5 + 0.3 + 0.2 sum to 1, so brightness stays in [0, 1).
        var brightness = 0.5 * detail + GapChance * feature + BrightnessVariation * broad;
        var strong = SmoothStep(0.25, 0.75, brightness);
        // At ringlets 1, percent runs from 0.2 (strong 0) to 1.65 (strong 1). At ringlets 0 it
        // stays at 1.
        var percent = 1 + ringlets * (BrightnessVariation + 1.45 * strong
            - 1);
        // A full gap at ringlets 1 takes alpha to 0.
        percent *= 1 - ringlets * GapAt(x, seed);
        alpha = Math.Clamp(baseAlpha * percent, 0, 1);

        // Slow wander plus a faint per-feature tilt; chroma ~10% max.
        var tone = 1 + ringlets * BrightnessVariation * (feature - 0.5) * 2
            + BroadBrightnessVariation * (broad - 0.5) * 2;
        // Hue raises red and lowers blue by the same factor, or the reverse, and leaves green
        // unchanged.
        var hue = ringlets * HueVariation * (broad - 0.5) * 2;
        red = Math.Clamp(red * tone * (1 + hue), 0, 1);
        green = Math.Clamp(green * tone, 0, 1);
        blue = Math.Clamp(blue * tone * (1 - hue), 0, 1);
    }

    /// <summary>
    /// Per-cell gap mask in [0,1]: each GapCells-wide cell holds at most one
    /// gap, 1 at its centre falling smoothly to 0 at its half-width.
    /// </summary>
    private static double GapAt(double x, uint seed)
    {
        var base0 = Math.Floor(x / GapCells);
        if (Hash((long)base0, seed ^ 0x2545F491) >= GapChance)
            return 0;
        // Jitter of 0.15..0.85 keeps the centre at least 1.05 base cells from the cell edge. The
        // half-width is at most 0.225, so a gap never crosses into a neighbouring cell, which is
        // never checked.
        var jitter = 0.15 + 0.7 * Hash((long)base0, seed ^ 0x7FEB352D);
        var centre = (base0 + jitter) * GapCells;
        var width = 0.5 * (GapWidthMin + (GapWidthMax - GapWidthMin) * Hash((long)base0,
            seed ^ 0x846CA68B));
        var cellR = Math.Abs(x - centre) / width;
        // Full depth out to 0.55 of the half-width, then a smooth fall to 0 at the edge.
        return cellR < 1 ? 1 - SmoothStep(0.55, 1.0, cellR) : 0;
    }

    private static double ValueNoise(double x, uint seed)
    {
        var baseCell = Math.Floor(x);
        var frac = x - baseCell;
        var a = Hash((long)baseCell, seed);
        var b = Hash((long)baseCell + 1, seed);
        // The cubic fade has zero slope at lattice points, so the noise has no visible kinks. The
        // result stays in [0, 1).
        var u = frac * frac * (3 - 2 * frac); // smoothstep
        return a + (b - a) * u;
    }

    /// <summary>Deterministic [0,1) hash of an integer cell and seed.</summary>
    private static double Hash(long cell, uint seed)
    {
        // The high 32 bits are mixed in too, so cells 2^32 apart do not repeat.
        var h = Mix((uint)cell ^ Mix((uint)(cell >> 32) ^ seed));
        // The top 24 bits are scaled by 2^-24, so the result is always below 1.
        return (h >> 8) * (1.0 / (1 << 24));
    }

    private static uint Mix(uint x)
    {
        x ^= x >> 16; x *= 0x7FEB352D;
        x ^= x >> 15; x *= 0x846CA68B;
        x ^= x >> 16;
        return x;
    }

    private static double SmoothStep(double a, double b, double v)
    {
        var t = Math.Clamp((v - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static byte ToByte(double v)
        => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

    /// <summary>
    /// Copies an opaque neighbour's RGB into each transparent texel without
    /// touching its alpha: linear sampling can blend a transparent texel's
    /// arbitrary RGB into a visible neighbour's edge.
    /// </summary>
    private static void DilateTransparentColor(Span<byte> rgba, int width)
    {
        // The forward pass fills each transparent run with the colour of the last visible texel to
        // its left. Transparent texels before the first visible one stay zero for the backward
        // pass.
        var sentinel = -1;
        for (var cell = 0; cell < width; cell++)
        {
            if (rgba[cell * 4 + 3] != 0)
                sentinel = cell;
            else if (sentinel >= 0)
                CopyColor(rgba, from: sentinel, to: cell);
        }

        sentinel = -1;
        for (var cell = width - 1; cell >= 0; cell--)
        {
            if (rgba[cell * 4 + 3] != 0)
                sentinel = cell;
            // Only cells the forward pass left empty; it already set them.
            else if (sentinel >= 0 && (rgba[cell * 4] | rgba[cell * 4 + 1] | rgba[cell * 4 + 2]) == 0)
                CopyColor(rgba, from: sentinel, to: cell);
        }
    }

    private static void CopyColor(Span<byte> rgba, int from, int to)
    {
        rgba[to * 4] = rgba[from * 4];
        rgba[to * 4 + 1] = rgba[from * 4 + 1];
        rgba[to * 4 + 2] = rgba[from * 4 + 2];
    }
}
