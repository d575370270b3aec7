using System;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// Resizing a rect by dragging one of its handles: the new size, and how far
/// the centre moves so the opposite edge stays put.
/// </summary>
public static class PartRectDragResize
{
    /// <summary>Snaps to the 20 cm cell when <paramref name="snap"/> is set.</summary>
    public static (double, double, Vec2D) Apply(
        double w, double h, GridRectHandle handle, double pointerX, double pointerY, bool snap, bool keepCentredX)
    {
        return Apply(w, h, handle, pointerX, pointerY, snap ? PartEditSnap.Cell : PartEditSnap.Free, keepCentredX);
    }

    /// <summary>
    /// The rect's new width and height, and the shift of its centre, with the
    /// pointer given relative to the rect's centre.
    /// </summary>
    public static (double, double, Vec2D) Apply(
        double w, double h, GridRectHandle handle, double pointerX, double pointerY, double stepMetres, bool keepCentredX)
    {
        // -1 is the left side, 1 the right. Top, Bottom and any other handle leave X alone.
        var sideX = handle switch
        {
            GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMinXMaxY or GridRectHandle.EdgeMinX => -1,
            GridRectHandle.CornerMaxXMinY or GridRectHandle.CornerMaxXMaxY or GridRectHandle.EdgeMaxX => 1,
            _ => 0,
        };

        var sideY = handle switch
        {
            GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMaxXMinY or GridRectHandle.EdgeMinY => -1,
            GridRectHandle.CornerMinXMaxY or GridRectHandle.CornerMaxXMaxY or GridRectHandle.EdgeMaxY => 1,
            _ => 0,
        };

        // A handle on neither side, such as a centre handle, changes nothing.
        if (sideX == 0 && sideY == 0)
        {
            return (w, h, Vec2D.Zero);
        }

        // The extent the pointer drags out from the fixed edge, or twice its
        // distance from the axis when the rect stays centred.
        var draggedW = keepCentredX ? 2.0 * Math.Abs(pointerX) : sideX * pointerX + w * 0.5;
        // Pointer Y is measured from the centre, so adding h / 2 measures from the opposite edge.
        // With h = 1 and a bottom drag to 0.8, the dragged height is 1.3.
        var draggedH = sideY * pointerY + h * 0.5;

        var newW = w;
        var newH = h;

        if (sideX != 0 && sideY != 0)
        {
            // A corner scales both ways alike.
            var scale = Math.Max(draggedW / w, draggedH / h);
            // The larger of the two ratios wins, so the corner follows whichever axis was dragged
            // further.
            newW = Fit(w * scale, stepMetres, w);
            newH = Fit(h * scale, stepMetres, h);
        }
        else if (sideX != 0)
        {
            newW = Fit(draggedW, stepMetres, w);
        }
        else
        {
            newH = Fit(draggedH, stepMetres, h);
        }

        // Shifting by half the growth toward the dragged side keeps the opposite edge fixed.
        // Growing from 1 to 1.4 on the right shifts the centre by 0.2. A centred X never shifts.
        var shiftX = keepCentredX ? 0.0 : sideX * (newW - w) * 0.5;
        var shiftY = sideY * (newH - h) * 0.5;

        return (newW, newH, new Vec2D(shiftX, shiftY));
    }

    private static double Fit(double extent, double step, double current)
    {
        // The step is clamped against the smaller of the old and new extents, so shrinking a small
        // rect can't snap it to a coarse cell.
        step = PartEditSnap.StepFor(step, Math.Min(current, extent));

        if (step <= 0)
        {
            // With snapping off, an extent is still never below 0.01.
            return Math.Max(extent, 0.01);
        }

        return Math.Max(PartEditSnap.Snap(extent, step), PartEditSnap.MinExtent(step));
    }
}
