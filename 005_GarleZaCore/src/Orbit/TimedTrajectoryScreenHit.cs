using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>Screen-space points along a timed trajectory and the trajectory point a screen position hits.</summary>
public static class TimedTrajectoryScreenHit
{
    /// <summary>A trajectory sample with where it is drawn on screen and when it is flown.</summary>
    public readonly record struct Point(Vec2D ScreenPosition, Vec2D TrajectoryPosition, double SecondsFromEpoch);

    /// <summary>The trajectory position a screen query landed on, with its time.</summary>
    public readonly record struct Hit(Vec2D TrajectoryPosition, double SecondsFromEpoch);
}
