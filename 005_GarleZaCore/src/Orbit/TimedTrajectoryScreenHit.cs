using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>Screen-space points along a timed trajectory and the trajectory point a screen position hits.</summary>
public static class TimedTrajectoryScreenHit
{
    /// <summary>A trajectory sample with where it is drawn on screen and when it is flown.</summary>
    public readonly record struct Point(Vec2D ScreenPosition, Vec2D TrajectoryPosition, double SecondsFromEpoch);

    /// <summary>The trajectory position a screen query landed on, with its time.</summary>
    public readonly record struct Hit(Vec2D TrajectoryPosition, double SecondsFromEpoch);

    /// <summary>
    /// The point of the polyline through <paramref name="points"/> nearest <paramref name="screen"/>,
    /// within <paramref name="maxDistance"/> pixels and not earlier than
    /// <paramref name="minSecondsFromEpoch"/>, interpolated along its segment. False when none is.
    /// </summary>
    public static bool TryFindNearest(ReadOnlySpan<Point> points, Vec2D screen, double maxDistance,
        double minSecondsFromEpoch, ref Hit hit)
    {
        bool found = false;
        double best = maxDistance * maxDistance;
        for (int i = 0; i + 1 < points.Length; i++)
        {
            Point a = points[i], b = points[i + 1];
            Vec2D along = b.ScreenPosition - a.ScreenPosition;
            double lengthSquared = along.LengthSquared;
            // A zero-length segment is tested at its start.
            double t = lengthSquared > 0
                ? Math.Clamp((screen - a.ScreenPosition).Dot(along) / lengthSquared, 0, 1)
                : 0;
            double distanceSquared = (a.ScreenPosition + along * t - screen).LengthSquared;
            if (distanceSquared > best) continue;
            double seconds = a.SecondsFromEpoch + (b.SecondsFromEpoch - a.SecondsFromEpoch) * t;
            if (seconds < minSecondsFromEpoch) continue;
            best = distanceSquared;
            hit = new Hit(a.TrajectoryPosition + (b.TrajectoryPosition - a.TrajectoryPosition) * t, seconds);
            found = true;
        }
        return found;
    }
}
