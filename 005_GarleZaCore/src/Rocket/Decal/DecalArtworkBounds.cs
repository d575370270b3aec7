using System;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Logical artwork footprint of a decal on the grid — its anchor, extent, free
/// angle, placement deformation (corner offsets) and mirror — in grid units.
/// Shared by hit-testing, drag-to-move and selection so all of them judge the
/// same shape the player sees: using the unrotated EffW×EffH box instead
/// desyncs click/drag from a freely rotated, deformed or mirrored decal.
/// </summary>
public static class DecalArtworkBounds
{
    /// <summary>World-space AABB of the decal’s placed quad, shifted by
    /// <paramref name="offsetX"/>/<paramref name="offsetY"/>. The quad is the
    /// rotation of the decal’s local EffW×EffH rectangle with its per-corner
    /// offsets applied and, when mirrored, flipped horizontally.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) Of(
        GarleZa.Core.Rocket.Decal.Decal decal,
        double offsetX = 0.0, double offsetY = 0.0)
    {
        double cx = decal.GridX + decal.SubX + decal.GridEffW * 0.5 + offsetX;
        double cy = decal.GridY + decal.SubY + decal.GridEffH * 0.5 + offsetY;
        // Rotation counts quarter turns and adds to the free angle; Rotation 1 with 30° gives
        // 120°.
        double angle = (decal.Rotation * 90 + decal.FreeAngleDeg) * Math.PI / 180.0;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double hx = decal.EffW * 0.5, hy = decal.EffH * 0.5;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < 4; i++)
        {
            // Corner order: 0 (-hx,+hy), 1 (+hx,+hy), 2 (+hx,-hy), 3 (-hx,-hy); CornerOffsets
            // pairs follow it.
            double lx = (i == 0 || i == 3 ? -1.0 : 1.0) * hx;
            double ly = (i < 2 ? 1.0 : -1.0) * hy;
            // Per-corner deform: +dx then +dy per corner of the unrotated
            // EffW×EffH rect, so a dragged corner shifts the footprint too.
            var co = decal.CornerOffsets;
            // Offsets apply only with exactly eight values; any other count leaves the rectangle
            // undeformed.
            if (co is { Count: 8 })
            {
                lx += co[i * 2];
                ly += co[i * 2 + 1];
            }
            // Mirroring after the deform flips the offsets along with the artwork.
            if (decal.MirrorX)
                lx = -lx;
            double wx = cx + cos * lx + sin * ly;
            double wy = cy - sin * lx + cos * ly;
            minX = Math.Min(minX, wx);
            minY = Math.Min(minY, wy);
            maxX = Math.Max(maxX, wx);
            maxY = Math.Max(maxY, wy);
        }
        // EffW 4, EffH 2 at 90° without offsets gives a box 2 wide and 4 tall around the centre.
        return (minX, minY, maxX, maxY);
    }
}
