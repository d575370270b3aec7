using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// What a handle drag against a scaled-selection box does to the selection and to the box.
///
/// Dragging one of the box's handles scales the set about the opposite side or corner. An axis
/// with no extent has nothing to scale and keeps a factor of 1.
/// </summary>
public static class SelectionScale
{
    /// <summary>
    /// The point a scaled selection holds still: the side or corner opposite the drag, or the
    /// middle on an axis the handle does not move.
    /// </summary>
    public static (double X, double Y) Anchor(double minX, double minY, double maxX, double maxY, int hx, int hy)
        => (hx > 0 ? minX : hx < 0 ? maxX : (minX + maxX) * 0.5,
            hy > 0 ? minY : hy < 0 ? maxY : (minY + maxY) * 0.5);

    /// <summary>
    /// The factor a handle drag asks for, no smaller than <paramref name="minScaleX"/>/
    /// <paramref name="minScaleY"/>.
    ///
    /// A corner handle scales both axes uniformly by the drag projected onto the corner's
    /// diagonal; an edge handle scales only its own axis. An axis that is not dragged or has no
    /// extent reports 1.
    /// </summary>
    public static (double X, double Y) FromDrag(
        double minX, double minY, double maxX, double maxY, int hx, int hy,
        double dragDx, double dragDy, double minScaleX, double minScaleY)
    {
        var w = maxX - minX;
        var h = maxY - minY;

        if (hx != 0 && hy != 0)
        {
            // The vector runs from the anchor to the dragged corner. The factor is 1 plus the drag
            // projected onto it. For example, a 10×10 box dragged (5,5) at corner (1,1) gives 1 +
            // 100/200 = 1.5.
            var ex = hx * w;
            var ey = hy * h;
            var den = ex * ex + ey * ey;
            // This rejects zero and NaN alike.
            if (!(den > 0.0)) return (1.0, 1.0);
            var s = Math.Max(1.0 + (dragDx * ex + dragDy * ey) / den,
                Math.Max(minScaleX, minScaleY));
            return (s, s);
        }

        // The handle's sign decides whether a drag grows or shrinks the box. For example, with w =
        // 4, a drag of +2 gives 1.5 on the right handle and 0.5 on the left.
        var sx = hx == 0 || !(w > 0.0) ? 1.0 : Math.Max(1.0 + hx * dragDx / w, minScaleX);
        var sy = hy == 0 || !(h > 0.0) ? 1.0 : Math.Max(1.0 + hy * dragDy / h, minScaleY);
        return (sx, sy);
    }

    /// <summary>
    /// The smallest factor that keeps a part of <paramref name="sizeMetres"/> at or above
    /// <paramref name="floorMetres"/>; 1 when it is already no larger than the floor.
    /// </summary>
    public static double MinScale(double sizeMetres, double floorMetres)
        => sizeMetres > floorMetres ? floorMetres / sizeMetres : 1.0;

    /// <summary>
    /// A selection's bounding box, scaled about <paramref name="anchorX"/>/<paramref name="anchorY"/>.
    /// </summary>
    public static (double X, double Y, double W, double H) ScaleRect(
        double x0, double y0, double w, double h, double anchorX, double anchorY, double sx, double sy)
        => (anchorX + (x0 - anchorX) * sx, anchorY + (y0 - anchorY) * sy, w * sx, h * sy);

    /// <summary>
    /// A scale factor about the grid axes, in a part's own axes: swapped for a part turned a
    /// quarter.
    /// </summary>
    public static (double X, double Y) OnPartAxes(int rotation, double sx, double sy)
        => (rotation & 1) == 0 ? (sx, sy) : (sy, sx);

    /// <summary>
    /// A part's warp offsets scaled with the given factors. Null when the part is not warped.
    /// </summary>
    public static double[]? ScaleOffsets(IReadOnlyList<double>? offsets, double sw, double sh)
    {
        if (!PartWarp.HasWarp(offsets)) return null;

        // Eight offsets are read. Even indices scale with width and odd ones with height.
        var scaled = new double[8];
        for (var i = 0; i < 8; i++)
            scaled[i] = offsets![i] * ((i & 1) == 0 ? sw : sh);

        return PartWarp.Normalize(scaled);
    }
}
