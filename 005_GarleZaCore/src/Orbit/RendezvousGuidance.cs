/*
 * Turns a separation and a relative velocity into a velocity change: the relative velocity is
 * cancelled and a closing speed toward the target, growing with range, is added. The three
 * BurnVector overloads all reduce to the separation-and-velocity form.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static class RendezvousGuidance
{
    public const double ApproachTimeConstantSeconds = 600.0;
    public const double MinApproachSpeedMetresPerSecond = 2.0;
    public const double MaxApproachSpeedMetresPerSecond = 150.0;
    public const double MinSeparationMetres = 1.0;

    /// <summary>
    /// Separation divided by 600 s, clamped to 2–150 m/s; e.g. 30 km gives 50 m/s, while 600 m
    /// gives 1 m/s, raised to 2.
    /// </summary>
    public static double ApproachSpeedFor(double separationMetres)
        => Math.Clamp(separationMetres / ApproachTimeConstantSeconds,
            MinApproachSpeedMetresPerSecond, MaxApproachSpeedMetresPerSecond);

    /// <summary>
    /// Cancels the relative velocity and supplies a range-dependent closing component.
    /// Inside one metre the relative velocity is cancelled and no direction term remains.
    /// </summary>
    public static Vec2D BurnVector(Vec2D separationToTarget, Vec2D relativeVelocity)
    {
        double separation = separationToTarget.Length;
        // A NaN or infinite length also falls back to plain cancellation.
        if (!double.IsFinite(separation) || separation < MinSeparationMetres)
            return -relativeVelocity;
        return separationToTarget * (ApproachSpeedFor(separation) / separation) - relativeVelocity;
    }

    public static Vec2D BurnVector(
        Vec2D vesselPosition, Vec2D vesselVelocity,
        Vec2D targetPosition, Vec2D targetVelocity)
        => BurnVector(
            targetPosition - vesselPosition,
            vesselVelocity - targetVelocity);

    public static Vec2D BurnVector(RendezvousPass pass)
        => BurnVector(pass.TargetPosition - pass.VesselPosition, pass.RelativeVelocity);
}
