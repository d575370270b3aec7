using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>The footprint of one decal: on its host part (true cells or the part's warp, then free rotation) or on its own.</summary>
public static class DecalHostShape
{
    /// <summary>The decal's footprint on its host part before free rotation: the part's warped quad where one applies, otherwise its true-cell span.</summary>
    public static Vec2D[] UnturnedOutline(PartDef def, GridPart part)
    {
        // The span is read once here to centre the warped quad, so warped and unwarped outlines
        // share one centre.
        var (a, b, c, d) = PartPlacement.TrueCellSpan(def, part);
        // Null means no warp applies (not warped, or a non-convex quad), and the plain span
        // rectangle is used instead.
        var corners = WarpedQuad(def, part, (a + c) / 2, (b + d) / 2);
        // Same corner order as TurnedRect (left-high, right-high, right-low, left-low) when a < c
        // and b < d.
        return corners ?? [new(a, d), new(c, d), new(c, b), new(a, b)];
    }

    /// <summary>Outline a part decal: the unturned footprint, turned by the part's free angle.</summary>
    public static Vec2D[] Outline(PartDef def, GridPart part)
    {
        // The footprint, warped or not, is turned clockwise about the centre of the part's true-cell span.
        var outline = UnturnedOutline(def, part);
        // Angles within 1e-9 of zero skip turning and return the unturned outline as it is.
        if (Math.Abs(part.FreeAngleDeg) <= 1e-9)
            return outline;
        // The pivot is the span centre, the same point WarpedQuad was built around, so a warped
        // quad turns about its own centre.
        var (a, b, c, d) = PartPlacement.TrueCellSpan(def, part);
        var cx = (a + c) / 2;
        var cy = (b + d) / 2;
        for (var i = 0; i < outline.Length; i++)
        {
            var (x, y) = DecalBake.TurnClockwise(outline[i].X, outline[i].Y, cx, cy, part.FreeAngleDeg);
            outline[i] = new(x, y);
        }
        return outline;
    }

    /// <summary>True when Outline(def, part) returns the part's warped quad (and not the unwarped cell span).</summary>
    public static bool HasWarpedOutline(PartDef def, GridPart part) =>
        part.Warped && WarpedQuad(def, part, 0, 0) != null;

    /// <summary>Outline a standalone decal's current drawn size and rotation, independent of what is beneath.</summary>
    public static Vec2D[] DecalOutline(Decal decal)
    {
        var x = decal.GridX + decal.SubX;
        var y = decal.GridY + decal.SubY;
        // TurnedRect wants a centre, so half the size is added to the corner: x = 3, width 4 gives
        // centre 5.
        return TurnedRect(x + decal.GridEffW / 2, y + decal.GridEffH / 2, decal.GridEffW, decal.GridEffH, decal.FreeAngleDeg);
    }

    /// <summary>Outline a rectangle from its centre and size, turned clockwise about that centre.</summary>
    public static Vec2D[] TurnedRect(double cx, double cy, double w, double h, double angleDeg)
    {
        var outline = new[]
        {
            new Vec2D(cx - w / 2, cy + h / 2),
            new Vec2D(cx + w / 2, cy + h / 2),
            new Vec2D(cx + w / 2, cy - h / 2),
            new Vec2D(cx - w / 2, cy - h / 2)
        };
        // Same 1e-9 tolerance as Outline: near-zero angles are treated as unturned.
        if (Math.Abs(angleDeg) <= 1e-9)
            return outline;
        for (var i = 0; i < outline.Length; i++)
        {
            var (x, y) = DecalBake.TurnClockwise(outline[i].X, outline[i].Y, cx, cy, angleDeg);
            outline[i] = new(x, y);
        }
        return outline;
    }

    /// <summary>Axis-aligned bounds of an outline, for broad-phase overlap tests.</summary>
    public static (double Left, double Top, double Right, double Bottom) Bounds(IReadOnlyList<Vec2D> outline)
    {
        // With an empty outline the result stays inverted (left +infinity, right -infinity), which
        // overlaps nothing.
        var left = double.PositiveInfinity;
        var top = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.NegativeInfinity;
        for (var i = 0; i < outline.Count; i++)
        {
            left = Math.Min(left, outline[i].X);
            top = Math.Min(top, outline[i].Y);
            right = Math.Max(right, outline[i].X);
            bottom = Math.Max(bottom, outline[i].Y);
        }
        return (left, top, right, bottom);
    }

    /// <summary>Whether two decal outlines overlap, by the part footprint test.</summary>
    public static bool Overlaps(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b) =>
        PartFootprint.Overlaps(a, b);

    /// <summary>The part's warped quad in grid cells around (cx, cy), or null where warping cannot apply (no warp, or a non-convex quad). The local corners are mirrored and then turned by the part's placement rotation.</summary>
    private static Vec2D[]? WarpedQuad(PartDef def, GridPart part, double cx, double cy)
    {
        if (!part.Warped)
            return null;
        var corners = PartWarp.LocalCorners(def, part);
        if (!PartFootprint.IsConvexQuad(corners))
            return null;

        // The local corners are in metres at 0.2 m per cell, so a 0.4 m offset becomes 2 cells.
        const double CellMetres = 0.2;
        var warped = new Vec2D[4];
        for (var i = 0; i < 4; i++)
        {
            // Mirroring is applied before the quarter-turn, matching the summary's order.
            var px = part.Mirrored ? -corners[i].X : corners[i].X;
            var py = corners[i].Y;
            // Masking with 3 keeps quarter turns in 0..3 even for negative or large values (-1 & 3
            // is 3). Each step turns (x, y) to (y, -x).
            var (rx, ry) = (part.Rotation & 3) switch
            {
                1 => (py, -px),
                2 => (-px, -py),
                3 => (-py, px),
                _ => (px, py),
            };
            warped[i] = new(cx + (rx / CellMetres), cy + (ry / CellMetres));
        }
        return warped;
    }
}
