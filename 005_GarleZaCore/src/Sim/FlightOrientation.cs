using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Read-only orientation helpers shared by flight instruments and their goal
/// evaluators.
/// </summary>
public static class FlightOrientation
{
    /// <summary>
    /// Unit vector for the rocket's nose at the given angle. Zero radians
    /// points along negative Y (screen up).
    /// </summary>
    public static Vec2D NoseDirection(double vesselAngleRad) =>
        new(Math.Sin(vesselAngleRad), -Math.Cos(vesselAngleRad));

    /// <summary>
    /// Signed pitch, in radians, of the nose away from the upward radial
    /// direction; the sign follows the nose's tangential component.
    /// </summary>
    /// <remarks>
    /// The cross product is the nose's tangential component along the local
    /// azimuth, and the dot product is its component along the upward local
    /// radial direction.
    /// </remarks>
    public static double SignedScreenPitchRadians(
        Vec2D primaryRelativePosition, double vesselAngleRad)
    {
        double distance = primaryRelativePosition.Length;
        // A zero distance has no up direction, so it returns 0 rather than dividing by zero.
        if (distance <= 0) return 0;

        var up = primaryRelativePosition / distance;
        // The up direction rotated by +90°, which gives the sign of the pitch.
        var toward = new Vec2D(-up.Y, up.X);
        Vec2D nose = NoseDirection(vesselAngleRad);
        // The clamps absorb rounding. Nose along up gives 0, along toward gives π/2, and straight
        // down gives ±π.
        double localSine = Math.Clamp(nose.Dot(toward), -1.0, 1.0);
        double projectedCosine = Math.Clamp(nose.Dot(up), -1.0, 1.0);
        return Math.Atan2(localSine, projectedCosine);
    }

    public static double SignedScreenPitchDegrees(
        Vec2D primaryRelativePosition, double vesselAngleRad)
    {
        return SignedScreenPitchRadians(primaryRelativePosition, vesselAngleRad)
            * 180d / Math.PI;
    }
}
