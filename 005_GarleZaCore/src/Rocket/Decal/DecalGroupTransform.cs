namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Moving a group of decals as one: its box, scaling about an anchor, flips and quarter turns about the box's
/// centre. Positions are in cells (<see cref="Decal.GridX"/> plus <see cref="Decal.SubX"/>); each decal keeps its
/// own look and turns with the group.
/// </summary>
public static class DecalGroupTransform
{
    /// <summary>The box the decals cover on the grid.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IReadOnlyList<Decal> decals)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var d in decals)
        {
            double x = d.GridX + d.SubX, y = d.GridY + d.SubY;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + d.GridEffW); maxY = Math.Max(maxY, y + d.GridEffH);
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>The smallest scale factors that keep every decal at least <paramref name="minCells"/> on each grid axis.</summary>
    public static (double X, double Y) MinScale(IReadOnlyList<Decal> decals, double minCells)
    {
        double x = 0, y = 0;
        foreach (var d in decals)
        {
            if (d.GridEffW > 0) x = Math.Max(x, minCells / d.GridEffW);
            if (d.GridEffH > 0) y = Math.Max(y, minCells / d.GridEffH);
        }
        return (x, y);
    }

    /// <summary>The decal stretched by <paramref name="sx"/> across and <paramref name="sy"/> along its own axes, in place.</summary>
    public static Decal Resize(Decal d, double sx, double sy)
    {
        IReadOnlyList<double>? corners = d.CornerOffsets;
        if (corners is { Count: > 0 })
            corners = corners.Select((v, i) => i % 2 == 0 ? v * sx : v * sy).ToArray();
        return new Decal(d) { FreeW = d.EffW * sx, FreeH = d.EffH * sy, CornerOffsets = corners };
    }

    /// <summary>The decal scaled by grid factors (<paramref name="sx"/>, <paramref name="sy"/>) about the anchor point.</summary>
    public static Decal Scale(Decal d, double anchorX, double anchorY, double sx, double sy)
    {
        bool sideways = d.Rotation is 1 or 3;
        var resized = Resize(d, sideways ? sy : sx, sideways ? sx : sy);
        return At(resized, anchorX + (d.GridX + d.SubX - anchorX) * sx, anchorY + (d.GridY + d.SubY - anchorY) * sy);
    }

    /// <summary>The decal mirrored across the line whose doubled position is <paramref name="axisSumCells"/> (the sum of
    /// the two bounds it is mirrored between): across a vertical line, or a horizontal one when <paramref name="vertical"/>.</summary>
    public static Decal FlipAbout(Decal d, bool vertical, double axisSumCells)
    {
        var flipped = vertical ? DecalMirror.FlipVertical(d) : DecalMirror.FlipHorizontal(d);
        return vertical
            ? At(flipped, d.GridX + d.SubX, axisSumCells - (d.GridY + d.SubY + d.GridEffH))
            : At(flipped, axisSumCells - (d.GridX + d.SubX + d.GridEffW), d.GridY + d.SubY);
    }

    /// <summary>Every decal flipped about the group's centre line; same order as given.</summary>
    public static IReadOnlyList<Decal> Flip(IReadOnlyList<Decal> decals, bool vertical)
    {
        var (minX, minY, maxX, maxY) = Bounds(decals);
        double axisSum = vertical ? minY + maxY : minX + maxX;
        return decals.Select(d => FlipAbout(d, vertical, axisSum)).ToList();
    }

    /// <summary>Every decal turned a quarter about the group's centre (clockwise, or the other way); same order as given.</summary>
    public static IReadOnlyList<Decal> TurnQuarter(IReadOnlyList<Decal> decals, bool clockwise)
    {
        var (minX, minY, maxX, maxY) = Bounds(decals);
        double cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
        var result = new List<Decal>(decals.Count);
        foreach (var d in decals)
        {
            // The decal's centre turns about the group's (y up), and the decal turns with it.
            double dx = d.GridX + d.SubX + d.GridEffW * 0.5 - cx, dy = d.GridY + d.SubY + d.GridEffH * 0.5 - cy;
            double nx = clockwise ? dy : -dy, ny = clockwise ? -dx : dx;
            var turned = new Decal(d)
            {
                Rotation = (d.Rotation + (clockwise ? 1 : 3)) & 3,
            };
            result.Add(At(turned, cx + nx - turned.GridEffW * 0.5, cy + ny - turned.GridEffH * 0.5));
        }
        return result;
    }

    /// <summary>The decal with its low corner at (<paramref name="x"/>, <paramref name="y"/>) cells, split into whole cells and
    /// a sub-cell rest.</summary>
    private static Decal At(Decal d, double x, double y)
    {
        var (gx, sx) = Split(x);
        var (gy, sy) = Split(y);
        return new Decal(d) { GridX = gx, SubX = sx, GridY = gy, SubY = sy };
    }

    private static (long Cell, double Sub) Split(double value)
    {
        // The nudge makes 4.9999999999 land on 5 rather than 4 + 0.9999999999.
        long cell = (long)Math.Floor(value + 1e-9);
        double sub = value - cell;
        return sub < 1e-9 || sub > 1 - 1e-9 ? ((long)Math.Round(value), 0) : (cell, sub);
    }
}
