/*
 * Computes the fraction of a relative move during which two convex polygons overlap, using a
 * separating-axis test over time. Every edge normal of both polygons is tried in turn, and each
 * one narrows a shared [enter, leave] window that starts as [0, 1]. The result is false as soon as
 * one axis shows the shapes apart for the whole move.
 */
namespace GarleZa.Core.Maths;

/// Triage-only overlap for two swept convex shapes.
public static class SweptConvex
{
    /// <summary>
    /// Polygon a moves by relativeTravel times t while b stays fixed, and margin widens b's extent
    /// on every axis. On true, enter and leave bound the overlapping part of t in [0, 1]. On false
    /// they may hold partly narrowed values.
    /// </summary>
    public static bool TryOverlapInterval(
        ReadOnlySpan<Vec2D> a,
        ReadOnlySpan<Vec2D> b,
        Vec2D relativeTravel,
        double margin,
        out double enter,
        out double leave)
    {
        enter = 0;
        leave = 1;

        if (a.Length < 3 || b.Length < 3 || !double.IsFinite(relativeTravel.X) || !double.IsFinite(relativeTravel.Y) || !double.IsFinite(margin))
            return false;

        return ClipAxes(a, a, b, relativeTravel, margin, ref enter, ref leave)
               && ClipAxes(b, a, b, relativeTravel, margin, ref enter, ref leave);
    }

    /// <summary>
    /// Projections use a[0] as their origin, so the offsets stay small near the shapes. A polygon
    /// whose edges are all shorter than 1e-6 adds no axis and leaves the window unchanged.
    /// </summary>
    private static bool ClipAxes(
        ReadOnlySpan<Vec2D> edges,
        ReadOnlySpan<Vec2D> a,
        ReadOnlySpan<Vec2D> b,
        Vec2D travel,
        double margin,
        ref double enter,
        ref double leave)
    {
        for (int i = 0; i < edges.Length; i++)
        {
            var edge = edges[(i + 1) % edges.Length] - edges[i];
            if (edge.LengthSquared <= 1e-12)
                continue;
            var axis = new Vec2D(-edge.Y, edge.X).Normalized();

            Project(a, axis, a[0], out double aMin, out double aMax);
            Project(b, axis, a[0], out double bMin, out double bMax);
            // Along the axis, a at time t covers [aMin + speed*t, aMax + speed*t], and this meets
            // b's widened range only when speed*t lies in [aEnter, aLeave].
            double aEnter = bMin - aMax - margin;
            double aLeave = bMax - aMin + margin;
            if (aEnter > aLeave || !double.IsFinite(aEnter) || !double.IsFinite(aLeave))
                return false;

            double speed = travel.Dot(axis);
            if (speed == 0)
            {
                if (aEnter > 0 || aLeave < 0)
                    return false;
                continue;
            }

            // For example, aEnter 2, aLeave 6 and speed 4 give t in [0.5, 1.5], which the window
            // then trims to [0.5, 1]. A negative speed reverses the pair, so they are swapped.
            double t0 = aEnter / speed;
            double t1 = aLeave / speed;
            if (t0 > t1)
                (t0, t1) = (t1, t0);
            enter = Math.Max(enter, t0);
            leave = Math.Min(leave, t1);
            if (enter > leave)
                return false;
        }
        return true;
    }

    private static void Project(ReadOnlySpan<Vec2D> vertices, Vec2D axis, Vec2D origin, out double min, out double max)
    {
        min = max = (vertices[0] - origin).Dot(axis);
        for (int i = 1; i < vertices.Length; i++)
        {
            double p = (vertices[i] - origin).Dot(axis);
            min = Math.Min(min, p);
            max = Math.Max(max, p);
        }
    }
}
