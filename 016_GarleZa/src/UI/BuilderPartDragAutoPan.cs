using System;

namespace GarleZa.UI;

/// <summary>Keeps a placement gesture scrolling while its pointer remains in a viewport edge
/// zone, even when the screen itself is stationary. The native/browser pointer hover target may
/// stop updating in that state, so the gesture owns a small clock rather than waiting for another
/// raw pointer event.</summary>
internal static class BuilderPartDragAutoPan
{
    /// <summary>Returns a retained-axis scroll velocity in pixels per second. A pointer outside
    /// the viewport remains at the boundary edge zone but may accelerate faster, matching desktop
    /// editor drag policies. The acceleration preserves the bounded diagonal speed: unlike two
    /// independent axis maxima, a corner never exceeds the straight-edge speed.</summary>
    public static (double X, double Y) Velocity(
        double pointerX, double pointerY,
        double screenWidth, double screenHeight,
        double edgeWidth, double maxSpeed,
        double outsideSpeedMultiplier = 1.0)
    {
        // A zero or negative size, edge width or speed turns panning off.
        if (screenWidth <= 0 || screenHeight <= 0 || edgeWidth <= 0 || maxSpeed <= 0)
            return default;
        // A multiplier below 1 is treated as 1, so leaving the viewport never slows the pan.
        double outsideMultiplier = Math.Max(1.0, outsideSpeedMultiplier);
        double x = AxisVelocity(pointerX, screenWidth, edgeWidth, maxSpeed, outsideMultiplier);
        double y = AxisVelocity(pointerY, screenHeight, edgeWidth, maxSpeed, outsideMultiplier);
        double combined = x * x + y * y;
        double straightSpeed = Math.Max(Math.Abs(x), Math.Abs(y));
        // If only one axis is moving, its speed is already within the bound, so the pair is
        // returned unchanged.
        if (combined <= straightSpeed * straightSpeed)
            return (x, y);
        // This scales the pair so its length equals the faster axis. For example, x 300 and y 400
        // give length 500 and scale 0.8, so the result is (240, 320).
        double scale = straightSpeed / Math.Sqrt(combined);
        return (x * scale, y * scale);
    }

    private static double AxisVelocity(
        double pointer, double extent, double edgeWidth, double maxSpeed,
        double maxMultiplier)
    {
        // The zone is capped at half the extent so the two edge zones never overlap. For example,
        // an edge width of 40 on a 60 px extent gives 30.
        double edge = Math.Min(edgeWidth, extent * 0.5);
        if (pointer < edge)
            return -maxSpeed * Math.Min(maxMultiplier, (edge - pointer) / edge);
        double inner = extent - edge;
        if (pointer > inner)
            return maxSpeed * Math.Min(maxMultiplier, (pointer - inner) / edge);
        return 0;
    }
}
