using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

/// <summary>Bakes a galaxy's whole disc on the CPU into an RGBA image.</summary>
public static class GalaxySpriteBaker
{
    // The exposure and tone curve that map the light onto a brightness.
    private const double Exposure = 1.3;
    private const double ToneGamma = 0.72;

    private static readonly (double r, double g, double b) Warm = (1.0, 0.80, 0.55);
    private static readonly (double r, double g, double b) Cool = (0.52, 0.70, 1.0);
    private static readonly (double r, double g, double b) Hii = (1.0, 0.30, 0.50);
    private static readonly (double r, double g, double b) Highlight = (1.0, 0.95, 0.86);

    /// <summary>
    /// How much of a texel's shading the per-texel grain moves a value: a few
    /// percent.
    /// </summary>
    private const double GrainShare = 0.03;

    /// <summary>Sizes up to which every texel is supersampled 2×2.</summary>
    private const int SupersampleMaximumSize = 256;

    /// <summary>Rows a parallel worker takes at a time.</summary>
    private const int BandRows = 16;

    private const ulong DitherSalt = 3141592653589793238UL;

    /// <summary>The young population's colour weight.</summary>
    private const double YoungColourWeight = 2.2;

    /// <summary>
    /// The coarsest sparkle level's cell, in texels: the first level's cell
    /// is the smallest power of two light-years at least this many texels wide.
    /// </summary>
    private const double SparkleHandoffCellTexels = 20;

    /// <summary>The smallest image the stars are stamped at.</summary>
    public const int SparkleMinimumSize = 512;

    /// <summary>The budget a level's samples are held inside.</summary>
    private const int MaximumSparkles = 200_000;

    /// <summary>The overall strength of a stamped star.</summary>
    private const double SparkleStrength = 1.0;

    /// <summary>The emission component's colour weight.</summary>
    private const double EmissionColourWeight = 3.5;

    /// <summary>The sparkle share on the quieter morphologies and thin tails.</summary>
    private const double ThinTailSparkle = 0.35;

    private const double MergerSparkle = 0.50;

    /// <summary>The brightness of each sparkle level, coarsest first.</summary>
    private static readonly double[] SparkleLevels = [1.0, 0.85, 0.70, 0.55];

    /// <summary>The worker pool's width.</summary>
    private static int BodiesParallelism => PlanetArtBaker.Parallelism;

    /// <summary>
    /// Bakes a galaxy's disc at the given width; the height follows the
    /// galaxy's observed half height.
    /// </summary>
    public static Pixels Bake(GalaxyDef galaxy, int size)
    {
        var halfHeight = GalaxyDensity.ObservedHalfHeight(galaxy, 0.004);
        // The image is at least 8 rows tall. A size of 512 with a half height of 0.3 gives 154
        // rows.
        var height = Math.Max(8, (int)Math.Ceiling(size * halfHeight));
        var data = new byte[size * height * 4];

        var gain = Gain(galaxy);

        var picture = GalaxyDetail.PictureOf(galaxy);

        var (haloR, haloG, haloB) = DotColour(galaxy);
        var halo = (ToByte(haloR), ToByte(haloG), ToByte(haloB));
        var samples = size <= SupersampleMaximumSize ? 2 : 1;
        // This is one subsample's width in disc units, because u spans [-1, 1]. At size 256 with
        // 2×2 samples it is 2/512.
        var footprint = 2.0 / (size * samples);

        void RenderRow(int j)
        {
            for (var i = 0; i < size; i++)
            {
                double r = 0, g = 0, b = 0, alpha = 0;
                for (var sy = 0; sy < samples; sy++)
                {
                    // Subsample centres sit at (s + 0.5) / samples within the texel. Rows map to
                    // [-halfHeight, halfHeight] and columns map to [-1, 1].
                    var v = ((j + (sy + 0.5) / samples) / height * 2 - 1) * halfHeight;
                    for (var sx = 0; sx < samples; sx++)
                    {
                        var u = (i + (sx + 0.5) / samples) / size * 2 - 1;
                        var (cr, cg, cb, ca) = Shade(picture, u, v, gain, i, j, footprint);
                        // Colour is weighted by alpha and later divided by the summed alpha, so
                        // transparent subsamples do not darken the average.
                        r += cr * ca;
                        g += cg * ca;
                        b += cb * ca;
                        alpha += ca;
                    }
                }

                var at = (j * size + i) * 4;
                // A texel with no light keeps zero alpha but still carries the galaxy's dot
                // colour.
                if (alpha <= 0)
                {
                    data[at] = halo.Item1;
                    data[at + 1] = halo.Item2;
                    data[at + 2] = halo.Item3;
                    continue;
                }

                // Fade the alpha out toward the image's edges.
                var fade = (1 - SmoothStep(0.90, 1 - 1.0 / size, Math.Abs((i + 0.5) / size * 2 - 1)))
                         * (1 - SmoothStep(0.86, 1 - 1.0 / height, Math.Abs((j + 0.5) / height * 2 - 1)));

                // A salted dither before rounding to bytes.
                var dither = (Grain(galaxy.Seed ^ DitherSalt, i, j) - 0.5) / 255.0;
                // The same dither, at most half a byte step either way, is added to every channel
                // of a texel.
                data[at] = ToByte(r / alpha + dither);
                data[at + 1] = ToByte(g / alpha + dither);
                data[at + 2] = ToByte(b / alpha + dither);
                // Alpha is the mean over the samples² subsamples. A fully faded texel is forced to
                // 0, because a positive dither could otherwise round it up to 1.
                data[at + 3] = fade > 0 ? ToByte(alpha / (samples * samples) * fade + dither) : (byte)0;
            }
        }

        // Small images and single-worker setups render rows in order. Otherwise work is split into
        // bands of 16 rows: 154 rows make 10 bands, the last covering rows 144 to 153. Each row
        // writes only its own bytes.
        if (BodiesParallelism <= 1 || height < 32)
        {
            for (var j = 0; j < height; j++)
            {
                RenderRow(j);
            }
        }
        else
        {
            Parallel.For(
                0,
                (height + BandRows - 1) / BandRows,
                new ParallelOptions { MaxDegreeOfParallelism = BodiesParallelism },
                band =>
                {
                    var end = Math.Min(height, (band + 1) * BandRows);
                    for (var j = band * BandRows; j < end; j++)
                    {
                        RenderRow(j);
                    }
                });
        }

        // Stars are stamped only after the disc is baked, because stamping reads the baked colour
        // and alpha.
        if (size >= SparkleMinimumSize)
        {
            StampStars(galaxy, data, size, height, halfHeight);
        }

        return new Pixels(data, size, height, halfHeight);
    }

    // Stamps the galaxy's resolved field stars onto the image.
    private static void StampStars(GalaxyDef galaxy, byte[] data, int size, int height, double halfHeight)
    {
        var radiusLy = galaxy.RadiusLightYears;
        var texelLy = 2 * radiusLy / size;
        // The coarsest cell is the smallest power of two, from 2 light-years up, that spans at
        // least 20 texels. With a radius of 50,000 at size 1024, a texel is about 97.7 light-years
        // and the cell is 2048.
        var maximumCell = 2.0;
        while (maximumCell < texelLy * SparkleHandoffCellTexels)
        {
            maximumCell *= 2;
        }

        var field = GalaxyStarField.For(galaxy);
        var samples = new List<ProceduralStarSample>(8192);
        var stamped = new HashSet<ulong>();
        var centre = galaxy.PositionLightYears;
        var min = centre - new Vec2D(radiusLy, radiusLy);
        var max = centre + new Vec2D(radiusLy, radiusLy);
        var cos = galaxy.OrientationCos;
        var sin = galaxy.OrientationSin;
        var tail = galaxy.Morphology is GalaxyMorphology.Elliptical or GalaxyMorphology.Lenticular or GalaxyMorphology.DwarfElliptical or GalaxyMorphology.DwarfSpheroidal ? ThinTailSparkle : 1.0;
        // A narrow tail dims the sparkles with its width.
        if (galaxy.TailWidth < 1)
        {
            // A tail width of 0 or less keeps 0.35 of the sparkle, rising toward the full amount
            // as the width nears 1.
            tail *= ThinTailSparkle + 0.65 * Math.Max(galaxy.TailWidth, 0);
        }

        // A tidally disturbed irregular sparkles at half strength.
        if (galaxy.Morphology == GalaxyMorphology.Irregular && galaxy.TidalTails >= 0.3)
        {
            tail *= 0.5;
        }

        // At most four levels are used, each halving the cell, and levels stop once the cell would
        // drop below 2 light-years.
        for (var k = 0; k < SparkleLevels.Length && maximumCell >= 2.0; k++, maximumCell *= 0.5)
        {
            samples.Clear();
            field.QueryAtLevel(min, max, maximumCell, samples, MaximumSparkles, false);
            foreach (var star in samples)
            {
                // A star returned at more than one level is stamped only once.
                if (!stamped.Add(star.Id))
                {
                    continue;
                }

                var delta = star.PositionLightYears - centre;
                var along = (delta.X * cos + delta.Y * sin) / radiusLy;
                var across = (-delta.X * sin + delta.Y * cos) / radiusLy;
                // The -0.5 puts a star at a texel's centre exactly on that texel. All four
                // bilinear neighbours must lie inside the image, or the star is skipped.
                var pixelX = (along + 1) * 0.5 * size - 0.5;
                var pixelY = (across / halfHeight + 1) * 0.5 * height - 0.5;
                var x0 = (int)Math.Floor(pixelX);
                var y0 = (int)Math.Floor(pixelY);
                if (x0 < 0 || y0 < 0 || x0 + 1 >= size || y0 + 1 >= height)
                {
                    continue;
                }

                var x = pixelX - x0;
                var y = pixelY - y0;
                var strength = star.Brightness;
                var at = (y0 * size + x0) * 4;
                // The texel's alpha so far.
                var alpha = data[at + 3] / 255.0;
                // Bluer texels take more of the star's light.
                var green = data[at + 2] / Math.Max(1.0, data[at]);
                var temper = 0.25 + 0.75 * SmoothStep(0.62, 0.95, green);
                // Sparkle rises as the texel's alpha goes from 0.03 to 0.35 and is cut by up to
                // 60% as alpha nears 0.95.
                var light = SparkleStrength * SparkleLevels[k]
                          * (0.4 + 0.6 * strength * strength)
                          * SmoothStep(GrainShare, ThinTailSparkle, alpha) * (1 - 0.6 * SmoothStep(0.5, 0.95, alpha)) * tail * temper;
                var (sr, sg, sb) = SparkleColour(star.TemperatureK);
                Splat(data, size, x0, y0, (1 - x) * (1 - y) * light, sr, sg, sb);
                Splat(data, size, x0 + 1, y0, x * (1 - y) * light, sr, sg, sb);
                Splat(data, size, x0, y0 + 1, (1 - x) * y * light, sr, sg, sb);
                Splat(data, size, x0 + 1, y0 + 1, x * y * light, sr, sg, sb);
            }
        }
    }

    // Blends a star's colour into a texel by its share of the light.
    private static void Splat(byte[] data, int size, int i, int j, double light, double r, double g, double b)
    {
        // Shares at or below 0.004, about one byte step, are not blended.
        if (light <= 0.004)
        {
            return;
        }

        var at = (j * size + i) * 4;
        var was = data[at + 3] / 255.0;
        var now = Math.Min(1, was + light);
        // The colour moves toward the star by its share of the combined alpha, and alpha is capped
        // at 1. With was 0.5 and light 0.25, share is 1/3 and alpha becomes 0.75.
        var share = light / Math.Max(was + light, 1e-6);
        data[at] = ToByte(data[at] / 255.0 + (r - data[at] / 255.0) * share);
        data[at + 1] = ToByte(data[at + 1] / 255.0 + (g - data[at + 1] / 255.0) * share);
        data[at + 2] = ToByte(data[at + 2] / 255.0 + (b - data[at + 2] / 255.0) * share);
        data[at + 3] = ToByte(now);
    }

    // A star's own colour, washed toward white.
    private static (double r, double g, double b) SparkleColour(double temperatureK)
    {
        var argb = StellarColour.SurfaceArgb(temperatureK);
        // Each ARGB channel is mapped into [0.70, 1.0]: byte 0 gives 0.70 and byte 255 gives 1.0.
        double Channel(int shift) => 0.70 + 0.30 * (byte)(argb >> shift) / 255.0;
        return (Channel(16), Channel(8), Channel(0));
    }

    /// <summary>The brightness gain, from the galaxy's peak star density.</summary>
    public static double Gain(GalaxyDef galaxy) =>
        0.35 + 0.65 * Math.Clamp(galaxy.StarDensityPeak / 2.0, 0.05, 1.0);

    private static (double r, double g, double b, double a) Shade(
        GalaxyDef galaxy, double x, double y, double gain, int i, int j, double footprint)
    {
        var light = GalaxyDensity.Observed(galaxy, x, y, out var structure);

        // The grain factor lies in [0.985, 1.015).
        return ShadeLight(GalaxyDetail.Apply(galaxy, light, in structure, x, y, footprint, false), gain, 0.985 + GrainShare * Grain(galaxy.Seed, i, j));
    }

    /// <summary>
    /// Shades a light sample: a tone-mapped brightness, and a colour mixed
    /// from the old, young and emission populations, shifted by the
    /// transmission and washed toward white where bright.
    /// </summary>
    public static (double r, double g, double b, double a) ShadeLight(GalaxyLight light, double gain, double grain = 1.0)
    {
        var total = light.Old + light.Young + light.Emission;
        // The negated test also returns nothing for a NaN total.
        if (!(total > 1e-6))
        {
            return default;
        }

        var transmission = light.Transmission;
        // Brightness saturates toward the gain. With total × transmission = 1, 1 - e^-1.3 ≈ 0.727,
        // which raised to 0.72 is ≈ 0.795 before gain and grain.
        var brightness = gain * Math.Pow(1 - Math.Exp(-total * transmission * Exposure), ToneGamma) * grain;
        var old = light.Old;
        var young = light.Young * YoungColourWeight;
        var emission = light.Emission * EmissionColourWeight;
        var norm = 1.0 / (old + young + emission);
        // Transmission below 1 raises red and lowers blue.
        var r = (old * Warm.r + young * Cool.r + emission * Hii.r) * norm * Math.Pow(transmission, -0.2);
        var g = (old * Warm.g + young * Cool.g + emission * Hii.g) * norm;
        var b = (old * Warm.b + young * Cool.b + emission * Hii.b) * norm * Math.Pow(transmission, 0.25);
        var peak = Math.Max(r, Math.Max(g, b));
        // Scaling by the peak keeps the hue while bringing the largest channel to 1.
        if (peak > 1)
        {
            r /= peak;
            g /= peak;
            b /= peak;
        }

        // Above a brightness of 0.72 the colour is washed up to 60% toward the highlight.
        var highlight = SmoothStep(0.72, 1.0, brightness) * 0.6;
        r += (Highlight.r - r) * highlight;
        g += (Highlight.g - g) * highlight;
        b += (Highlight.b - b) * highlight;
        return (r, g, b, Math.Clamp(brightness, 0, 1));
    }

    /// <summary>
    /// A galaxy's dot colour, between warm and cool by its morphology and
    /// star formation.
    /// </summary>
    public static (double r, double g, double b) DotColour(GalaxyDef galaxy)
    {
        // A star formation of 0 gives 0.25, and from 1.25 upward the value is clamped to 1.
        var enrichment = Math.Clamp(galaxy.Morphology switch
        {
            GalaxyMorphology.Lenticular => 0.20,
            GalaxyMorphology.Elliptical or GalaxyMorphology.DwarfElliptical or GalaxyMorphology.DwarfSpheroidal => 0.05,
            _ => 0.25 + 0.6 * galaxy.StarFormation,
        }, 0.0, 1.0);
        return (Warm.r + (Cool.r - Warm.r) * enrichment,
                Warm.g + (Cool.g - Warm.g) * enrichment,
                Warm.b + (Cool.b - Warm.b) * enrichment);
    }

    /// <summary>Converts to a display byte.</summary>
    private static byte ToByte(double value) => (byte)(Math.Clamp(value, 0, 1) * 255 + 0.5);

    /// <summary>A grain value in [0, 1) from an integer hash.</summary>
    private static double Grain(ulong seed, int i, int j)
    {
        unchecked
        {
            // Multiplications wrap silently inside unchecked.
            var x = (long)seed ^ (i * -7046029254386353131L) ^ (j * -4417276706812531889L);
            x = (x ^ (long)((ulong)x >> 31)) * -4658895280553007687L;
            // Keeping the top 53 bits and scaling by 2^-53 gives a double in [0, 1).
            return ((ulong)(x ^ (long)((ulong)x >> 29)) >> 11) * (1.0 / (1UL << 53));
        }
    }

    /// <summary>A baked disc image.</summary>
    public readonly record struct Pixels(byte[] Rgba, int Width, int Height, double HalfHeight);
}
