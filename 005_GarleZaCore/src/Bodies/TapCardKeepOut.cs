/*
 * Builds screen-space keep-out squares, given as a top-left corner and a side in pixels, around a
 * craft or a disc. The craft version returns null when the craft's position is non-finite or
 * outside the view, and it caps the half-side at a quarter of the shorter view dimension. The disc
 * version has no view check and no cap.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

public readonly record struct KeepOutSquare(double X, double Y, double Side)
{
}

public static class TapCardKeepOut
{
    public const double MaxViewFraction = 0.25;

    public static KeepOutSquare? AroundCraft(
        double craftScreenX,
        double craftScreenY,
        double craftRadiusPx,
        double minHalfPx,
        double viewWidthPx,
        double viewHeightPx)
    {
        if (!double.IsFinite(craftScreenX) || !double.IsFinite(craftScreenY)) return null;
        if (craftScreenX < 0.0 || craftScreenY < 0.0
            || craftScreenX > viewWidthPx || craftScreenY > viewHeightPx) return null;

        var cap = Math.Min(viewWidthPx, viewHeightPx) * MaxViewFraction;
        // A non-finite radius counts as 0. With an 800×600 view the cap is 150, so a radius of 400
        // with minHalfPx 20 gives half 150 and side 300. A minHalfPx above the cap wins over the
        // cap.
        var half = Math.Min(Math.Max(double.IsFinite(craftRadiusPx) ? craftRadiusPx : 0.0, minHalfPx), Math.Max(cap, minHalfPx));
        return new KeepOutSquare(craftScreenX - half, craftScreenY - half, half * 2.0);
    }

    public static KeepOutSquare? AroundDisc(
        double centreScreenX,
        double centreScreenY,
        double discRadiusPx,
        double minHalfPx)
    {
        if (!double.IsFinite(centreScreenX) || !double.IsFinite(centreScreenY)) return null;

        // The half-side is the disc radius, floored at minHalfPx.
        var half = Math.Max(double.IsFinite(discRadiusPx) ? discRadiusPx : 0.0, minHalfPx);
        return new KeepOutSquare(centreScreenX - half, centreScreenY - half, half * 2.0);
    }
}
