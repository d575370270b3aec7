using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// How far a placed part pokes out from its own origin, the true outer draw reach: the overlap test sizes each
/// part by this so a silhouette that pokes outside its bounding box is never clipped.
///
/// It folds together:
///   the effective footprint and its posed (warped) corners;
///   the layered art's rotor rect;
///   the deploy pose at the given fraction — every piece corner, point-sampled; and
///   the reach of a seated occupant in an open seat.
/// </summary>
public static class PartDrawReach
{
    /// <summary>The largest distance (metres, part-local, origin at the part's own point) from that origin to any
    /// point the part's drawn quad reaches.</summary>
    public static double RadiusMetres (PartDef def, GridPart part, double deployFraction)
    {
        var (w, h) = PartOrientation.EffectiveMetres (def, part);
        // Half-diagonal, the floor of the result. Example: a 2 x 1 m footprint gives about 1.118.
        double reach = Length (w * 0.5, h * 0.5);

        // The part's own corner posing. PartWarp.HasWarp is the shared gate: a null / all-zero block means no
        // per-corner posing, so the plain footprint stands. Otherwise the radius is the true max distance from
        // the origin over the four posed corners, so a diagonal posing is not undersized.
        var warp = part.CornerOffsetsMetres;
        // Only a full 8-entry row is read; rows of any other length leave the plain footprint.
        if (warp is not null && warp.Count == 8 && PartWarp.HasWarp (warp))
        {
            // The 8-entry row holds an (x, y) offset for each of the four corners.
            for (int i = 0; i < 4; i++)
            {
                // Corner i gets signs 0 (-, +), 1 (+, +), 2 (+, -), 3 (-, -), and warp[2i],
                // warp[2i+1] add to it. Example: w = 2, h = 1 and corner 1 offset (0.3, 0) gives
                // (1.3, 0.5), so reach is about 1.39.
                double localSignX = (i == 0 || i == 3) ? -0.5 : 0.5;
                double localSignY = (i < 2) ? 0.5 : -0.5;
                double cx = localSignX * w + warp[i * 2];
                double cy = localSignY * h + warp[i * 2 + 1];
                reach = Math.Max (reach, Length (cx, cy));
            }
        }

        // The layered art's rotor rect, normalised inside the part's quad: take the farther edge on each axis,
        // measured from the quad centre in metres.
        var art = def.LayeredArt;
        if (art is not null)
        {
            var (rotorX, rotorY, rotorW, rotorH) = art.RotorRect;
            // The rect may leave the quad. Example: X = 0.8, W = 0.4, w = 2 puts the edges at 0.6
            // and 1.2 m, so 1.2 is used.
            double rotorHalfWMetres = Math.Max (
                Math.Abs ((rotorX - 0.5) * w),
                Math.Abs ((rotorX + rotorW - 0.5) * w));
            double rotorHalfHMetres = Math.Max (
                Math.Abs ((rotorY - 0.5) * h),
                Math.Abs ((rotorY + rotorH - 0.5) * h));
            reach = Math.Max (reach, Length (rotorHalfWMetres, rotorHalfHMetres));
        }

        // The deploy pose at the given fraction: every resolved piece corner, point-sampled (never a closed hull
        // polygon), scaled into part-local metres.
        var deploy = def.Deploy;
        if (deploy?.Pieces is { Count: > 0 })
        {
            var (sx, sy) = PartOrientation.ScaleFactors (def, part);
            // Clamped so a fraction outside 0..1 does not push pieces past their end poses.
            var resolved = DeployableGeometry.Resolve (deploy, Math.Clamp (deployFraction, 0.0, 1.0));

            for (int i = 0; i < resolved.Count; i++)
            {
                var piece = resolved[i];
                // Distance from the origin is largest at a corner of a straight-edged piece, so
                // the four corners are enough.
                reach = Math.Max (reach, Scaled (piece.TopLeft, sx, sy));
                reach = Math.Max (reach, Scaled (piece.TopRight, sx, sy));
                reach = Math.Max (reach, Scaled (piece.BottomRight, sx, sy));
                reach = Math.Max (reach, Scaled (piece.BottomLeft, sx, sy));
            }
        }

        // A seated occupant in an open seat reserves its own reach.
        var crew = def.Crew;
        if (crew?.OpenSeat == true)
        {
            var (sx, sy) = PartOrientation.ScaleFactors (def, part);
            reach = Math.Max (reach, SeatedOccupant.ReachMetres (def, sx, sy));
        }

        return reach;
    }

    // Distance from the origin of a point scaled per axis.
    private static double Scaled (Vec2D p, double sx, double sy) => Length (p.X * sx, p.Y * sy);

    private static double Length (double x, double y) => Math.Sqrt (x * x + y * y);
}
