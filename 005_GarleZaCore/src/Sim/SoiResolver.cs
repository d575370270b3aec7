/*
 * Moves a vessel from one sphere-of-influence frame to another when it crosses a boundary. Resolve
 * first tests for leaving the current primary's sphere, then for entering a child's. ConvertFrame
 * rewrites the vessel's position and velocity relative to the new body. The opposite-signed
 * margins on the two tests form a hysteresis band, so a vessel sitting on a boundary does not flip
 * frames on every step.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class SoiResolver
{
    public const double HysteresisMargin = 0.02;

    public const double AnnulusPerturbationMargin = 0.02;

    private const double BoundarySoiFraction = 1e-9;
    private const double BoundaryReachFraction = 1e-10;

    /// <summary>
    /// Returns the larger of two values: a billionth of the SOI radius, or a ten-billionth of the
    /// orbit's reach. Reach is apoapsis for elliptic orbits, otherwise periapsis, and zero with no
    /// orbit or a non-finite value. Example: SoiRadius 1e9 gives 1 and reach 1e11 gives 10, so the
    /// margin is 10.
    /// </summary>
    public static double BoundaryRoundingMargin(Bodies.CelestialBody body)
    {
        double reach = body.Orbit?.IsElliptic == true
            ? body.Orbit.ApoapsisRadius
            : body.Orbit?.PeriapsisRadius ?? 0;
        if (!double.IsFinite(reach)) reach = 0;
        return System.Math.Max(body.SoiRadius * BoundarySoiFraction, reach * BoundaryReachFraction);
    }

    public static void Resolve(Bodies.SolarSystem system, Vessel vessel, double evalTime, Bodies.IBodyMotionSource? motion = null)
    {
        var current = vessel.PrimaryBody;
        var state = vessel.State;

        // Leaving is tested first and ends the call, so at most one transition happens per
        // Resolve. A root body with no parent is never left. With SoiRadius 1000, exit needs a
        // distance above 1020, while entering a child of radius 1000 needs one below 980.
        if (current.Parent != null && state.Position.Length > current.SoiRadius * (1.0 + HysteresisMargin))
        {
            ConvertFrame(current, current.Parent, vessel, evalTime, motion);
            return;
        }

        var bodies = system.Bodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            var child = bodies[i];
            if (child.Parent != current)
                continue;

            double tightened = child.SoiRadius * (1.0 - HysteresisMargin);
            // Cheap rejection, used only without a motion source and for finite apoapses: the
            // vessel's distance from the primary must lie within the child's orbital annulus
            // widened by the tightened radius.
            if (motion == null && child.Orbit is { } childOrbit)
            {
                double childApoapsis = childOrbit.ApoapsisRadius;
                if (double.IsFinite(childApoapsis))
                {
                    double childPeriapsis = childOrbit.PeriapsisRadius;
                    double distance = state.Position.Length;
                    if (distance < childPeriapsis - tightened || distance > childApoapsis + tightened)
                        continue;
                }
            }

            var childInCurrent = ChildInPrimary(child, evalTime, motion);
            var relToChild = state.Position - childInCurrent;
            if (relToChild.Length < tightened)
            {
                ConvertFrame(current, child, vessel, evalTime, motion);
                return;
            }
        }
    }

    /// <summary>
    /// Velocity in the common parent frame is taken before anything moves. The parachute state is
    /// rebased with the same offsets. Rails are cleared so the vessel is not left on an orbit from
    /// the old frame.
    /// </summary>
    internal static void ConvertFrame(Bodies.CelestialBody from, Bodies.CelestialBody to, Vessel vessel, double evalTime, Bodies.IBodyMotionSource? motion = null)
    {
        var fromState = from.StateAtTime(evalTime, motion);
        var toState = to.StateAtTime(evalTime, motion);

        var state = vessel.State;
        var vesselInertial = fromState.Velocity + state.Velocity;

        ParachuteDynamics.RebaseFrame(vessel, fromState.Position - toState.Position, fromState.Velocity - toState.Velocity, to.Id);

        state.MoveBy(fromState.Position - toState.Position);
        state.Velocity = vesselInertial - toState.Velocity;
        vessel.PrimaryBody = to;
        vessel.Rails = null;
    }

    /// <summary>
    /// Child position relative to its own parent, which Resolve assumes is the current primary;
    /// zero for a root body.
    /// </summary>
    private static Maths.Vec2D ChildInPrimary(Bodies.CelestialBody child, double t, Bodies.IBodyMotionSource? motion)
    {
        var childParent = child.Parent;
        return childParent == null ? Maths.Vec2D.Zero : child.PositionAtTime(t, motion) - childParent.PositionAtTime(t, motion);
    }
}
