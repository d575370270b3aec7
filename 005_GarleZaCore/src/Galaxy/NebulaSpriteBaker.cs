using System;
using System.Threading.Tasks;
using GarleZa.Core.Maths;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

/// <summary>Bakes a nebula's whole face on the CPU into an RGBA image, from its look.</summary>
public static class NebulaSpriteBaker
{
    /// <summary>The flattest a nebula's image is drawn, as a share of its width.</summary>
    private const double MinimumHalfHeight = 0.2;

    /// <summary>How far the turbulence moves the boundary, as a share of the radius.</summary>
    private const double BoundaryWarp = 0.35;

    /// <summary>The noise cells across the face at the coarsest octave.</summary>
    private const double NoiseCells = 3.0;

    private const int Octaves = 4;

    /// <summary>Rows a parallel worker takes at a time.</summary>
    private const int BandRows = 16;

    private const ulong DustSalt = 0x9E3779B97F4A7C15UL;
    private const ulong GapSalt = 0xD1B54A32D192ED03UL;

    /// <summary>
    /// Bakes a nebula at the given width; the height follows its axis ratio, so a nebula twice as
    /// long as it is wide is drawn half as tall.
    /// </summary>
    public static Pixels Bake(NebulaDef nebula, int size)
    {
        NebulaLook look = nebula.Look;
        double halfHeight = Math.Clamp(1.0 / Math.Max(nebula.AxisRatio, 1e-6), MinimumHalfHeight, 1.0);
        int height = Math.Max(8, (int)Math.Ceiling(size * halfHeight));
        var data = new byte[size * height * 4];
        (double r, double g, double b) dot = DotColour(nebula);

        void RenderRow(int j)
        {
            // Rows map to [-halfHeight, halfHeight] and columns to [-1, 1]; the face is the unit
            // ellipse, with v scaled back to it.
            double v = ((j + 0.5) / height * 2 - 1) * halfHeight;
            for (int i = 0; i < size; i++)
            {
                double u = (i + 0.5) / size * 2 - 1;
                (double cr, double cg, double cb, double alpha) = Shade(nebula, look, u, v / halfHeight);
                int at = (j * size + i) * 4;
                // An empty texel keeps the dot colour, so filtering at the edge does not darken it.
                if (alpha <= 0)
                {
                    data[at] = ToByte(dot.r);
                    data[at + 1] = ToByte(dot.g);
                    data[at + 2] = ToByte(dot.b);
                    continue;
                }
                data[at] = ToByte(cr);
                data[at + 1] = ToByte(cg);
                data[at + 2] = ToByte(cb);
                data[at + 3] = ToByte(alpha);
            }
        }

        int bands = (height + BandRows - 1) / BandRows;
        Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) }, band =>
        {
            int end = Math.Min(height, (band + 1) * BandRows);
            for (int j = band * BandRows; j < end; j++)
                RenderRow(j);
        });
        return new Pixels(data, size, height, halfHeight);
    }

    /// <summary>The colour a nebula shows as a dot: a dark one its dust, a bright one its emission mix.</summary>
    public static (double r, double g, double b) DotColour(NebulaDef nebula)
    {
        NebulaLook look = nebula.Look;
        if (nebula.IsDark) return look.Primary;
        double share = Math.Clamp(look.SecondaryShare, 0, 1) * 0.5;
        return (Lerp(look.Primary.R, look.Secondary.R, share),
                Lerp(look.Primary.G, look.Secondary.G, share),
                Lerp(look.Primary.B, look.Secondary.B, share));
    }

    /// <summary>One texel's colour and alpha at (x, y) on the unit face.</summary>
    private static (double r, double g, double b, double a) Shade(NebulaDef nebula, NebulaLook look, double x, double y)
    {
        double radius = Math.Sqrt(x * x + y * y);
        if (radius >= 1.0 + BoundaryWarp) return (0, 0, 0, 0);
        double angle = Math.Atan2(y, x);
        ulong seed = nebula.Seed;

        // The turbulence warps the boundary and drives the filament detail.
        double noise = Fbm(seed, x * NoiseCells, y * NoiseCells);
        double turbulence = Math.Clamp(look.Turbulence, 0, 1);
        double warped = radius * (1 + turbulence * BoundaryWarp * (noise - 0.5) * 2);

        double density = Profile(look, x, y, warped, angle);
        if (density <= 0) return (0, 0, 0, 0);

        // An open shape breaks up: gaps where a slow angular noise falls below the missing share.
        double completeness = Math.Clamp(look.Completeness, 0, 1);
        if (completeness < 1)
        {
            double gap = Fbm(seed ^ GapSalt, Math.Cos(angle) * 2 + 5, Math.Sin(angle) * 2 + 5);
            density *= SmoothStep(1 - completeness - 0.1, 1 - completeness + 0.1, gap);
        }

        // Radial ridges, and the fine structure the turbulence makes.
        if (look.Spokes > 0) density *= 0.75 + 0.25 * Math.Abs(Math.Cos(look.Spokes * angle * 0.5));
        density *= Lerp(1, 0.45 + 1.1 * noise, turbulence);

        // Dust lanes darken the face where a second noise runs high.
        double dust = Math.Clamp(look.Dust, 0, 1);
        if (dust > 0)
        {
            double lanes = Fbm(seed ^ DustSalt, x * NoiseCells * 1.7, y * NoiseCells * 1.7);
            density *= 1 - dust * SmoothStep(0.5, 0.75, lanes);
        }

        // The secondary hue holds the radial span it is given, at its share.
        (double Inner, double Outer) span = look.SecondaryAt == default ? (0, 1) : look.SecondaryAt;
        double secondary = Math.Clamp(look.SecondaryShare, 0, 1)
                           * SmoothStep(span.Inner - 0.1, span.Inner + 0.05, warped)
                           * (1 - SmoothStep(span.Outer - 0.05, span.Outer + 0.1, warped));
        double r = Lerp(look.Primary.R, look.Secondary.R, secondary);
        double g = Lerp(look.Primary.G, look.Secondary.G, secondary);
        double b = Lerp(look.Primary.B, look.Secondary.B, secondary);

        // A hot central star lights the middle.
        double core = Math.Clamp(look.CoreStar, 0, 1) * Math.Exp(-(radius * radius) / 0.004);
        r = Math.Min(1, r + core);
        g = Math.Min(1, g + core);
        b = Math.Min(1, b + core);

        double alpha = Math.Clamp(density * Math.Clamp(look.Brightness, 0, 1) + core, 0, 1);
        return (r, g, b, alpha);
    }

    /// <summary>The shape's density at a point, before the detail and the dust.</summary>
    private static double Profile(NebulaLook look, double x, double y, double radius, double angle)
    {
        double fill = 1 - SmoothStep(0.55, 1.0, radius);
        double cavity = Math.Clamp(look.Cavity, 0, 1) * (1 - Math.Clamp(look.Bulb, 0, 1));
        int shells = Math.Max(1, look.Shells);
        switch (look.Shape)
        {
            case NebulaShape.Ring:
            case NebulaShape.Shell:
            case NebulaShape.Bubble:
            case NebulaShape.Nested:
            {
                // Thin shells, the outermost at 0.8 of the radius, the others nested inside it.
                double ring = 0;
                for (int s = 0; s < shells; s++)
                {
                    double at = 0.8 * (1 - s / (double)(shells + 1));
                    double width = look.Shape == NebulaShape.Bubble ? 0.2 : 0.1;
                    ring = Math.Max(ring, Math.Exp(-Math.Pow((radius - at) / width, 2)));
                }
                return ring + fill * (1 - cavity) * 0.25;
            }
            case NebulaShape.Plerion:
                // A filled, bright-centred wind nebula inside its shell.
                return Math.Max(fill * (1 - radius * 0.6), Math.Exp(-Math.Pow((radius - 0.85) / 0.1, 2)) * 0.6);
            case NebulaShape.Bipolar:
            {
                // Two lobes along the long axis, pinched at the waist.
                double lobes = 1 - SmoothStep(0.35, 0.6, Math.Min(
                    Math.Sqrt((x - 0.5) * (x - 0.5) + y * y), Math.Sqrt((x + 0.5) * (x + 0.5) + y * y)));
                double waist = SmoothStep(0, Math.Max(0.05, look.Waist), Math.Abs(x));
                return lobes * waist;
            }
            case NebulaShape.Bow:
            case NebulaShape.Wake:
            {
                // An arc ahead of the star along the long axis; a wake trails behind it.
                double facing = look.Shape == NebulaShape.Bow ? Math.Cos(angle) : -Math.Cos(angle);
                double arc = Math.Exp(-Math.Pow((radius - 0.7) / 0.15, 2));
                return arc * SmoothStep(-0.1, 0.5, facing);
            }
            case NebulaShape.Column:
            case NebulaShape.Filament:
            {
                // Long and narrow: the density falls off across the long axis.
                double across = look.Shape == NebulaShape.Filament ? 0.15 : 0.35;
                return (1 - SmoothStep(0.6, 1.0, Math.Abs(x))) * Math.Exp(-Math.Pow(y / across, 2));
            }
            case NebulaShape.Front:
                // A lit edge on one side, fading into the cloud behind it.
                return fill * SmoothStep(-0.6, 0.4, x);
            default:
            {
                // Region, Cloud, Globule: a filled cloud, emptied at the middle by its cavity, with
                // finger-pillars poking in from the rim.
                double hollow = 1 - cavity * (1 - SmoothStep(0.0, 0.6, radius));
                double pillars = look.Pillars > 0
                    ? 1 + 0.5 * SmoothStep(0.6, 1.0, Math.Cos(look.Pillars * angle)) * SmoothStep(0.4, 0.9, radius)
                    : 1;
                return fill * hollow * pillars;
            }
        }
    }

    /// <summary>Value-noise fractal sum in [0, 1).</summary>
    private static double Fbm(ulong seed, double x, double y)
    {
        double sum = 0, amplitude = 0.5, total = 0;
        for (int octave = 0; octave < Octaves; octave++)
        {
            sum += amplitude * ValueNoise(seed + (ulong)octave * 0x632BE59BD9B4E019UL, x, y);
            total += amplitude;
            x *= 2.03;
            y *= 2.03;
            amplitude *= 0.5;
        }
        return sum / total;
    }

    /// <summary>Smoothly interpolated lattice noise in [0, 1).</summary>
    private static double ValueNoise(ulong seed, double x, double y)
    {
        double fx = Math.Floor(x), fy = Math.Floor(y);
        long ix = (long)fx, iy = (long)fy;
        double tx = x - fx, ty = y - fy;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        double a = Lattice(seed, ix, iy), b = Lattice(seed, ix + 1, iy);
        double c = Lattice(seed, ix, iy + 1), d = Lattice(seed, ix + 1, iy + 1);
        return Lerp(Lerp(a, b, tx), Lerp(c, d, tx), ty);
    }

    private static double Lattice(ulong seed, long x, long y)
    {
        unchecked
        {
            return Unit(SplitMix(seed ^ SplitMix((ulong)x * 0x9E3779B97F4A7C15UL ^ (ulong)y * 0xC2B2AE3D27D4EB4FUL)));
        }
    }

    /// <summary>Converts to a display byte.</summary>
    private static byte ToByte(double value) => (byte)(Math.Clamp(value, 0, 1) * 255 + 0.5);

    /// <summary>A baked nebula image: its width, its height and its half height as a share of the width.</summary>
    public readonly record struct Pixels(byte[] Rgba, int Width, int Height, double HalfHeight);
}
