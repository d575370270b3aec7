using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Hud;

/// <summary>
/// The disc-local landmask for the orbit map: a <c>side x side</c> grid covering the body's centre
/// box. Each texel inside the disc carries a land/water shade taken from the map's coarse distance
/// field, plus the disc's antialiased coverage.
/// </summary>
public static class OrbitMapDiscMask
{
    /// <summary>Brightness of open water relative to land.</summary>
    public const float WaterShade = 0.6f;

    /// <summary>Default side length of the mask, in texels.</summary>
    public const int DefaultSide = 256;

    /// <param name="map">The water map sampled for the coarse land/water distance.</param>
    /// <param name="bodyRadius">The body's radius; scales disc coordinates to the map's units.</param>
    /// <param name="side">Side length of the mask, in texels; at least 2.</param>
    public static byte[] Build(WaterMapProjection map, double bodyRadius, int side = DefaultSide)
    {
        if (side < 2)
            throw new ArgumentOutOfRangeException(nameof(side));
        // The negated comparison also rejects NaN.
        if (!(bodyRadius > 0.0) || !double.IsFinite(bodyRadius))
            throw new ArgumentOutOfRangeException(nameof(bodyRadius));

        // R8G8: .r the shade, from 255 on land to 255 * WaterShade on water; .g the disc coverage.
        var pixels = new byte[side * side * 2];
        double half = side * 0.5;
        // World metres per texel. For example, a 600 km radius at side 256 gives 4687.5 m.
        double projectionRadius = bodyRadius / half;
        double water = 255.0 * WaterShade;

        for (int y = 0; y < side; y++)
        {
            // Coordinates are taken at texel centres and scaled so the disc edge is at r = 1.
            double py = (y + 0.5 - half) / half;
            for (int x = 0; x < side; x++)
            {
                double px = (x + 0.5 - half) / half;
                double r = Math.Sqrt(px * px + py * py);

                // About one texel of antialiased rim at the disc's edge.
                double keep = Math.Clamp((1.0 - r) * half, 0.0, 1.0);
                int i = (y * side + x) * 2;
                // Texels outside the disc stay zero in both channels, and the water map isn't
                // sampled for them.
                if (keep <= 0.0)
                    continue;

                double c = map.CoarseDistanceAt(new Vec2D(px * bodyRadius, py * bodyRadius));
                // The distance is measured in texels, so the shade blends over about one texel
                // around c = 0. A positive distance moves it toward the water shade.
                double texcoord = Math.Clamp(0.5 + c / projectionRadius, 0.0, 1.0);
                // A texcoord of 0 gives 255 and a texcoord of 1 gives 153.
                pixels[i] = (byte)Math.Round(255.0 + (water - 255.0) * texcoord);
                pixels[i + 1] = (byte)Math.Round(keep * 255.0);
            }
        }

        return pixels;
    }
}
