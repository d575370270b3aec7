/*
 * Builds a WaterMap2D signed-distance field from either a grayscale mask or a coloured picture;
 * pixels below 128 count as water throughout. FromRgba32 takes masks, reading the shape from alpha
 * or filling transparent pixels from their opaque neighbours. FromPicture classifies colours
 * through ClassifyPicture: a WaterColorRule, a nearest-opaque fill, a 3×3 majority filter and an
 * ice filter. Both paths end in FromGrayscale, which runs the separable squared-distance Transform
 * once toward each class. It then refines a grey coast when the mask has one and encodes the
 * signed distance as a square-root curve around mid-grey.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

public static class WaterMapBaker
{
    public const double DefaultDistanceRangePixels = 32;
    const float InfiniteDistanceSquared = 1e12f;
    /// <summary>
    /// Opaque and transparent pixels must each cover at least 5% of the image before alpha is read
    /// as the shape.
    /// </summary>
    const double AlphaShapeMinimumShare = 0.05;

    public static WaterMap2D FromRgba32(int width, int height, ReadOnlySpan<byte> rgba,
        double distanceRangePixels = DefaultDistanceRangePixels)
    {
        WaterMap2D.ValidateDimensions(width, height, distanceRangePixels);
        if (rgba.Length != width * height * 4)
            throw new ArgumentException("Water mask dimensions do not match its RGBA pixels.",
                nameof(rgba));
        var count = width * height;
        var water = new byte[count];
        var opaque = new bool[count];
        var anyOpaque = false;
        for (var i = 0; i < count; i++)
        {
            var o = i * 4;
            if (rgba[o + 3] < 128) continue;
            // A difference above 2 between red and green or between red and blue rejects the mask
            // as coloured; only red is stored afterwards.
            if (Math.Abs(rgba[o] - rgba[o + 1]) > 2 || Math.Abs(rgba[o] - rgba[o + 2]) > 2)
                throw new ArgumentException(
                    $"The mask must be grayscale, but the pixel at ({i % width}, {i / width}) is colored" +
                    $" (R{rgba[o]} G{rgba[o + 1]} B{rgba[o + 2]}). Black is water; white is land." +
                    " To use the colored planet picture instead, bake the water map from it.", nameof(rgba));
            opaque[i] = true;
            anyOpaque = true;
            water[i] = rgba[o];
        }
        if (!anyOpaque) throw new ArgumentException("The mask is fully transparent.", nameof(rgba));
        // Tested before any filling: a single opaque grey spread outward would turn the whole
        // image into one class.
        if (ShapeInAlpha(rgba, opaque, count))
        {
            // The opaque plate is land, the transparent rest is water.
            for (var i = 0; i < count; i++) water[i] = opaque[i] ? (byte)255 : (byte)0;
            return FromGrayscale(width, height, water, distanceRangePixels);
        }
        // Skipped when every pixel is opaque, since nothing needs filling.
        if (Array.IndexOf(opaque, false) >= 0)
        {
            // Transparent pixels take each bit of their value from the nearest
            // opaque pixel, one bit at a time.
            var seeded = new bool[count];
            var bit = new bool[count];
            for (var bitIndex = 0; bitIndex < 8; bitIndex++)
            {
                // FillFromNearestValid marks pixels valid as it spreads, so the opaque set is
                // copied fresh for each bit plane. Because the spreading order depends only on
                // that set, every plane copies from the same source pixel, so each transparent
                // pixel receives one opaque pixel's whole value.
                Array.Copy(opaque, seeded, count);
                for (var i = 0; i < count; i++) bit[i] = (water[i] & 1 << bitIndex) != 0;
                FillFromNearestValid(width, height, seeded, bit);
                // Transparent pixels start at 0 and only gain the filled bits; opaque values stay
                // as read.
                for (var i = 0; i < count; i++)
                    if (!opaque[i] && bit[i]) water[i] |= (byte)(1 << bitIndex);
            }
        }

        return FromGrayscale(width, height, water, distanceRangePixels);
    }

    // A mask whose opaque pixels all share one value, with enough of both opaque
    // and transparent pixels, carries its shape in alpha alone.
    static bool ShapeInAlpha(ReadOnlySpan<byte> rgba, bool[] opaque, int count)
    {
        // Counts opaque pixels and tracks the range of their red values.
        var count8 = 0;
        var min = 255;
        var max = 0;
        for (var i = 0; i < count; i++)
            if (opaque[i])
            {
                count8++;
                var value = rgba[i * 4];
                if (value < min) min = value;
                if (value > max) max = value;
            }

        var transparent = count - count8;
        // For 1000 pixels this needs at least 50 opaque and 50 transparent, with opaque reds at
        // most 2 apart.
        return max - min <= 2 && count8 >= count * AlphaShapeMinimumShare
            && transparent >= count * AlphaShapeMinimumShare;
    }

    public static WaterMap2D FromPicture(int width, int height, ReadOnlySpan<byte> rgba,
        double distanceRangePixels = DefaultDistanceRangePixels,
        WaterColorRule rule = default)
    {
        WaterMap2D.ValidateDimensions(width, height, distanceRangePixels);
        if (rgba.Length != width * height * 4)
            throw new ArgumentException("Picture dimensions do not match its RGBA pixels.",
                nameof(rgba));
        var mask = ClassifyPicture(width, height, rgba, rule);
        return FromGrayscale(width, height, mask, distanceRangePixels);
    }

    // Which texels of a colored picture the rule counts as water, after the
    // shape filter.
    public static byte[] ClassifyPicture(int width, int height, ReadOnlySpan<byte> rgba,
        WaterColorRule rule = default)
    {
        var water = ClassifyPictureMask(width, height, rgba, rule);
        var hasWater = false;
        var hasLand = false;
        // Stops scanning as soon as both classes have been seen.
        for (var i = 0; i < water.Length && !(hasWater && hasLand); i++)
            if (water[i] == 0) hasWater = true;
            else hasLand = true;
        // A single-class mask would have no coast to measure from, so it is rejected with a
        // message naming the active rule.
        if (!hasWater || !hasLand)
            throw new ArgumentException(rule.UsesBlueRule
                ? "The picture must contain both blue water and land."
                : "The picture must contain both water of the chosen color and land.",
                nameof(rgba));

        return water;
    }

    public static byte[] ClassifyPictureMask(int width, int height, ReadOnlySpan<byte> rgba,
        WaterColorRule rule = default)
    {
        var count = width * height;
        var water = new bool[count];
        var opaque = new bool[count];
        var hasOpaque = false;
        for (var i = 0; i < count; i++)
        {
            var o = i * 4;
            opaque[i] = rgba[o + 3] >= 128;
            hasOpaque |= opaque[i];
            // Transparent pixels are classified too, but the fill below overwrites their result.
            water[i] = rule.IsWater(rgba[o], rgba[o + 1], rgba[o + 2]);
        }

        if (!hasOpaque) throw new ArgumentException("The base picture is fully transparent.",
            nameof(rgba));
        // Transparent pixels take the class of the nearest opaque one before smoothing, so their
        // own colours never count.
        FillFromNearestValid(width, height, opaque, water);
        // Keeps a pixel as water when at least 5 of its 3×3 block are water, removing single-pixel
        // specks and gaps; the border repeats edge pixels.
        var cleaned = Median3(width, height, water);
        // Applied after the median so the filter cannot turn opaque ice-coloured texels back into
        // water; transparent texels keep their filled class.
        if (rule.ExcludesIce)
            for (var i = 0; i < count; i++)
            {
                var o = i * 4;
                if (rgba[o + 3] >= 128 && GroundAlbedo.IsIceColor(rgba[o] / 255.0,
                    rgba[o + 1] / 255.0, rgba[o + 2] / 255.0)) cleaned[i] = false;
            }
        var mask = new byte[count];
        // Water becomes 0 and land 255, the encoding FromGrayscale reads.
        for (var i = 0; i < count; i++) mask[i] = cleaned[i] ? (byte)0 : (byte)255;
        return mask;
    }

    /// <summary>
    /// Breadth-first spread from all valid pixels at once through the 8 neighbours, so each invalid
    /// pixel copies a seed at the smallest chessboard distance, ties going to queue order. Both
    /// arrays change in place, and each pixel is queued at most once, so the queue fits in
    /// valid.Length.
    /// </summary>
    static void FillFromNearestValid(int width, int height, bool[] valid, bool[] water)
    {
        var queue = new int[valid.Length];
        var start = 0;
        var end = 0;
        for (var i = 0; i < valid.Length; i++)
            if (valid[i]) queue[end++] = i;
        if (end == valid.Length) return;
        while (start < end)
        {
            var current = queue[start++];
            var x = current % width;
            var y = current / width;
            for (var dy = -1; dy <= 1; dy++)
            {
                var yy = y + dy;
                if (yy < 0 || yy >= height) continue;
                for (var dx = -1; dx <= 1; dx++)
                {
                    var xx = x + dx;
                    if (xx < 0 || xx >= width) continue;
                    var i = yy * width + xx;
                    if (valid[i]) continue;
                    valid[i] = true;
                    water[i] = water[current];
                    queue[end++] = i;
                }
            }
        }
    }

    static bool[] Median3(int width, int height, bool[] water)
    {
        var output = new bool[water.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var water9 = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    var yy = Math.Clamp(y + dy, 0, height - 1);
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = Math.Clamp(x + dx, 0, width - 1);
                        if (water[yy * width + xx]) water9++;
                    }
                }
                output[y * width + x] = water9 >= 5;
            }
        return output;
    }

    public static WaterMap2D FromGrayscale(int width, int height, ReadOnlySpan<byte> mask,
        double distanceRangePixels = DefaultDistanceRangePixels)
    {
        WaterMap2D.ValidateDimensions(width, height, distanceRangePixels);
        if (mask.Length != width * height)
            throw new ArgumentException("Water mask dimensions do not match its pixels.",
                nameof(mask));

        var water = new float[mask.Length];
        var signedDistance = new double[mask.Length];
        // Scratch sized to the longer side so rows and columns share it.
        var size = Math.Max(width, height);
        var line = new float[size];
        var transformed = new float[size];
        var sites = new int[size];
        var bounds = new double[size + 1];
        for (var pass = 0; pass < 2; pass++)
        {
            // Pass 0 measures each land pixel from its nearest water;
            // pass 1 measures each water pixel from its nearest land.
            var wantWater = pass == 0;
            for (var i = 0; i < mask.Length; i++)
                water[i] = (mask[i] < 128) == wantWater ? 0 : InfiniteDistanceSquared;

            for (var y = 0; y < height; y++)
            {
                var row = water.AsSpan(y * width, width);
                Transform(row, transformed, sites, bounds);
                // Rows first, then columns on the row results; together they give the exact 2D
                // squared Euclidean distance.
                transformed.AsSpan(0, width).CopyTo(row);
            }
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++) line[y] = water[y * width + x];
                Transform(line.AsSpan(0, height), transformed, sites, bounds);
                for (var y = 0; y < height; y++)
                {
                    var i = y * width + x;
                    var inWater = mask[i] < 128;
                    // Each pass writes only pixels of the other class, so after both passes every
                    // pixel holds a distance: positive in water, negative on land.
                    if (inWater == wantWater) continue;
                    var distance = Math.Max(0, Math.Sqrt(transformed[y]) - 0.5);
                    signedDistance[i] = inWater ? distance : -distance;
                }
            }
        }

        // Refinement runs only when the mask has grey pixels at the coast; a hard-edged mask keeps
        // the grid distances.
        if (HasAntialiasedCoast(width, height, mask))
            AntialiasedCoast.Refine(width, height, mask, signedDistance);

        // Stored as the signed square root of the normalized distance, so the
        // coast lies at mid-grey.
        var output = new byte[mask.Length];
        for (var i = 0; i < output.Length; i++)
        {
            var normalized = Math.Clamp(signedDistance[i] / distanceRangePixels, -1, 1);
            var square = Math.CopySign(Math.Sqrt(Math.Abs(normalized)), normalized);
            // With range 32, water at +8 gives normalized 0.25, root 0.5 and byte round(0.25 ×
            // 255) = 64; land at −8 gives 191; the coast gives 127.5, rounded to even as 128. The
            // root spends more byte values close to the coast.
            output[i] = (byte)Math.Round(Math.Clamp(0.5 - square * 0.5, 0, 1) * 255);
        }
        return new WaterMap2D(width, height, distanceRangePixels, output, "sqrt");
    }

    // True where a coast crossing between horizontal neighbours has a partially
    // covered pixel on either side.
    static bool HasAntialiasedCoast(int width, int height, ReadOnlySpan<byte> mask)
    {
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x + 1 < width; x++)
            {
                var i = y * width + x;
                if (mask[i] < 128 == mask[i + 1] < 128) continue;
                // A single value strictly between 0 and 255 on either side of one crossing is
                // enough.
                if (mask[i] is > 0 and < 255 || mask[i + 1] is > 0 and < 255) return true;
            }
        }
        return false;
    }

    // 1D squared-distance transform of a binary function sampled at integer positions
    // (Felzenszwalb & Huttenlocher). `input` is 0 at sites and a large finite
    // value elsewhere; `output[q] = min_p (input[p] + (q-p)^2)`.
    // `sites` and `bounds` are caller-owned scratch of length ≥ input.Length (+1 for bounds).
    internal static void Transform(ReadOnlySpan<float> input, Span<float> output,
        Span<int> sites, Span<double> bounds)
    {
        // The first loop builds the lower envelope of parabolas rooted at each p with height
        // input[p]: sites holds the kept roots and bounds the position where each one takes over,
        // with k indexing the last one kept.
        var k = 0;
        sites[0] = 0;
        bounds[0] = double.NegativeInfinity;
        bounds[1] = double.PositiveInfinity;
        for (var q = 1; q < input.Length; q++)
        {
            double s;
            while (true)
            {
                var p = sites[k];
                // s is where the parabola from q overtakes the one from sites[k]; if that lies at
                // or before where sites[k] begins, sites[k] is hidden everywhere and dropped.
                s = (input[q] + (double)q * q - input[p] - (double)p * p) / (2.0 * (q - p));
                if (s > bounds[k]) break;
                k--;
            }
            sites[++k] = q;
            bounds[k] = s;
            bounds[k + 1] = double.PositiveInfinity;
        }

        k = 0;
        // The second loop walks q left to right, moving to the parabola whose interval contains q
        // and evaluating it.
        for (var q = 0; q < input.Length; q++)
        {
            while (bounds[k + 1] < q) k++;
            var dx = q - sites[k];
            // With a single site at 2 and q = 5, this gives (5 − 2)² + 0 = 9, a distance of 3.
            output[q] = (float)dx * dx + input[sites[k]];
        }
    }
}
