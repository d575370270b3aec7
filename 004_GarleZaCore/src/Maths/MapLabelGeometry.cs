using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// The tested arithmetic behind map labels: faded, sticky and orbit-fading.
/// </summary>
public static class MapLabelGeometry
{
    private const double RootChildOrbitFadeStartPx = 6;
    private const double RootChildOrbitFadeEndPx = 28;
    private const double RootRadiusFadeInStartPx = 1.5;
    private const double RootRadiusFadeInEndPx = 3.5;

    /// <summary>Within this fraction of the half-view from the centre a star's name is at full brightness.</summary>
    public const double StarNameCentreFull = 0.15;

    /// <summary>At this fraction of the half-view from the centre a star's name has faded out.</summary>
    public const double StarNameCentreEdge = 0.65;

    /// <summary>Within this fraction of the half-view from the centre a body's name is at full brightness.</summary>
    public const double BodyNameCentreFull = 0.4;

    public const double BodyNameCentreEdge = 0.9;

    /// <summary>
    /// How visible a root body's own name is: full while its child orbits are still small on screen, or
    /// once its own disc is large enough to carry the name.
    /// </summary>
    public static float RootNameAlpha(double maxChildOrbitPixels, double radiusPixels)
    {
        // For example, a largest child orbit of 17 px gives (28 − 17) / 22 = 0.5.
        var orbitFade = Math.Clamp(
            (RootChildOrbitFadeEndPx - maxChildOrbitPixels)
                / (RootChildOrbitFadeEndPx - RootChildOrbitFadeStartPx),
            0, 1);
        var radiusFade = Math.Clamp(
            (radiusPixels - RootRadiusFadeInStartPx)
                / (RootRadiusFadeInEndPx - RootRadiusFadeInStartPx),
            0, 1);
        // The larger of the two fades, so either condition alone is enough to show the name.
        return (float)Math.Max(orbitFade, radiusFade);
    }

    /// <summary>
    /// Brightness of a point given how far it sits from the view's centre: full inside
    /// <paramref name="full"/> view fraction, fading to nothing at <paramref name="edge"/>. The fall is a
    /// smoothstep, worked out per label at its projected position.
    /// </summary>
    /// <param name="view">The view's size, so the centre can be read off the point directly.</param>
    public static float CentreAlpha(Vec2D point, Vec2D view, double full, double edge)
    {
        // The negated tests reject NaN as well as zero sizes, which would otherwise divide by
        // zero.
        if (!(view.X > 0) || !(view.Y > 0)) return 0;
        // Each axis is normalised to its own half-size, so the contours are ellipses matching the
        // view. The fraction is 1 at an edge midpoint and about 1.41 at a corner.
        var dx = (point.X - view.X * 0.5) / (view.X * 0.5);
        var dy = (point.Y - view.Y * 0.5) / (view.Y * 0.5);
        var fraction = Math.Sqrt(dx * dx + dy * dy);
        if (!double.IsFinite(fraction) || fraction >= edge) return 0;
        if (fraction <= full) return 1;
        var t = (fraction - full) / (edge - full);
        // Smoothstep. With full 0.4 and edge 0.9, a fraction of 0.65 gives t = 0.5 and alpha 0.5.
        return (float)(1 - t * t * (3 - 2 * t));
    }

    /// <summary>
    /// The spot a body's title is set at, held against the spot of the last frame so the title does not
    /// flicker between two spots.
    /// </summary>
    /// <param name="held">The spot held last frame, or a negative number for none.</param>
    public static int StickySpot(int step, int held, int count)
    {
        // An out-of-range held spot counts as none. Otherwise step 0 keeps the held spot, a step
        // above it is taken as is, and any other step moves down one. With held 2: step 0 → 2,
        // step 1 → 0, step 2 → 1, step 3 → 3.
        if (held < 0 || held >= count) return step;
        if (step == 0) return held;
        if (step > held) return step;
        return step - 1;
    }

    /// <summary>
    /// The last two tests also reject an inverted box.
    /// </summary>
    public static bool FitsViewport(Vec2D min, Vec2D max, Vec2D view) =>
        min.X >= 0 && min.Y >= 0 && max.X <= view.X && max.Y <= view.Y
        && max.X >= min.X && max.Y >= min.Y;

    /// <summary>Whether a screen segment passes through a rectangle without needing either endpoint inside it.</summary>
    public static bool SegmentTouchesRect(Vec2D start, Vec2D end, Vec2D min, Vec2D max)
    {
        // Parametric clipping: from and to bound the part of the segment, in 0..1, that lies
        // within every slab seen so far.
        double from = 0, to = 1;
        return ClipAxis(start.X, end.X - start.X, min.X, max.X, ref from, ref to)
            && ClipAxis(start.Y, end.Y - start.Y, min.Y, max.Y, ref from, ref to);
    }

    private static bool ClipAxis(
        double start, double direction, double min,
        double max, ref double from, ref double to)
    {
        // A segment parallel to this slab is inside it only if it starts between the bounds.
        if (direction == 0)
            return start >= min && start <= max;
        var a = (min - start) / direction;
        var b = (max - start) / direction;
        from = Math.Max(from, Math.Min(a, b));
        to = Math.Min(to, Math.Max(a, b));
        // Equality counts, so a segment grazing a corner or an edge still touches.
        return from <= to;
    }
}
