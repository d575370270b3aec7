using System;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Bakes a star cluster into a square RGBA image: the knot of light its Plummer profile makes, and a
/// scatter of member stars drawn from the same profile inside the tidal radius.
/// </summary>
public static class StarClusterPreviewBaker
{
    /// <summary>The share of the image's half side the tidal radius fills.</summary>
    private const double FitShare = 0.95;

    /// <summary>The fewest and the most members drawn, whatever the star count.</summary>
    private const int MinimumMembers = 40;
    private const int MaximumMembers = 1500;

    public static Pixels Bake(StarClusterDef cluster, int size)
    {
        var light = new double[size * size * 3];
        double tidal = Math.Max(cluster.RadiusLightYears, 1e-6);
        double plummer = Math.Clamp(cluster.PlummerRadiusLightYears, 1e-6, tidal);
        // Pixels per light-year, so the tidal radius reaches FitShare of the half side.
        double scale = size * 0.5 * FitShare / tidal;
        double centre = size * 0.5;
        (double r, double g, double b) tone = StarClusterLook.KnotColour(cluster);
        double richness = StarClusterLook.Richness(cluster);

        // The knot: the projected Plummer profile, faded out at GlowPlummerRadii scales.
        double glowEdge = StarClusterLook.GlowPlummerRadii * plummer;
        for (int j = 0; j < size; j++)
        {
            for (int i = 0; i < size; i++)
            {
                double dx = (i + 0.5 - centre) / scale, dy = (j + 0.5 - centre) / scale;
                double radius = Math.Sqrt(dx * dx + dy * dy);
                if (radius >= glowEdge) continue;
                double q = 1 + radius * radius / (plummer * plummer);
                double glow = StarClusterLook.KnotStrength * richness / (q * q) * (1 - SmoothStep(0.6 * glowEdge, glowEdge, radius));
                Add(light, size, i, j, tone, glow);
            }
        }

        // The members: radii drawn from the projected Plummer mass profile, M(<R) = R² / (R² + a²).
        int members = (int)Math.Clamp(Math.Sqrt(Math.Max(cluster.Stars, 1)) * 4, MinimumMembers, MaximumMembers);
        ulong state = Seed(cluster.Id);
        for (int n = 0; n < members; n++)
        {
            double share = Math.Min(Next(ref state), 0.999999);
            double radius = plummer * Math.Sqrt(share / (1 - share));
            if (radius > tidal) continue;
            double angle = Next(ref state) * Math.PI * 2;
            double x = centre + Math.Cos(angle) * radius * scale;
            double y = centre + Math.Sin(angle) * radius * scale;
            // Most members are faint; a few are bright, and none is fainter than the floor.
            double brightness = Math.Max(StarClusterLook.MemberMinimumBrightness, Math.Pow(Next(ref state), 6));
            double warmth = Next(ref state) * 0.25;
            (double r, double g, double b) colour = (
                Math.Min(1, tone.r + warmth * 0.2), tone.g, Math.Min(1, tone.b + (0.25 - warmth) * 0.2));
            Splat(light, size, x, y, colour, brightness);
        }

        var rgba = new byte[size * size * 4];
        for (int p = 0; p < size * size; p++)
        {
            double r = light[p * 3], g = light[p * 3 + 1], b = light[p * 3 + 2];
            double alpha = Math.Clamp(Math.Max(r, Math.Max(g, b)), 0, 1);
            // Colour is stored unpremultiplied: the brightest channel carries the alpha.
            double unit = alpha > 0 ? 1 / Math.Max(alpha, Math.Max(r, Math.Max(g, b))) : 0;
            rgba[p * 4] = ToByte(r * unit);
            rgba[p * 4 + 1] = ToByte(g * unit);
            rgba[p * 4 + 2] = ToByte(b * unit);
            rgba[p * 4 + 3] = ToByte(alpha);
        }
        return new Pixels(rgba, size);
    }

    /// <summary>A star as a small soft dot, spread over the texels around it.</summary>
    private static void Splat(double[] light, int size, double x, double y, (double r, double g, double b) colour, double brightness)
    {
        int x0 = (int)Math.Floor(x - 1.5), y0 = (int)Math.Floor(y - 1.5);
        for (int j = y0; j <= y0 + 3; j++)
            for (int i = x0; i <= x0 + 3; i++)
            {
                if (i < 0 || j < 0 || i >= size || j >= size) continue;
                double dx = i + 0.5 - x, dy = j + 0.5 - y;
                Add(light, size, i, j, colour, brightness * Math.Exp(-(dx * dx + dy * dy) / 0.6));
            }
    }

    private static void Add(double[] light, int size, int i, int j, (double r, double g, double b) colour, double amount)
    {
        int at = (j * size + i) * 3;
        light[at] += colour.r * amount;
        light[at + 1] += colour.g * amount;
        light[at + 2] += colour.b * amount;
    }

    /// <summary>A stable seed from the cluster's id, so the same cluster always scatters the same way.</summary>
    private static ulong Seed(string id)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in id)
            unchecked { hash = (hash ^ c) * 1099511628211UL; }
        return hash;
    }

    private static double Next(ref ulong state)
    {
        unchecked { state += 0x9E3779B97F4A7C15UL; }
        return Unit(SplitMix(state));
    }

    private static byte ToByte(double value) => (byte)(Math.Clamp(value, 0, 1) * 255 + 0.5);

    /// <summary>A baked square cluster image.</summary>
    public readonly record struct Pixels(byte[] Rgba, int Size);
}
