/*
 * Decides on each simulation step whether a vessel should be frozen asleep or woken. Step asks
 * IsRestingOnSurface whether the vessel is quiet this tick, then builds up time spent near an
 * anchor pose in the caller-owned PilotRestState window. Once the required dwell is reached and no
 * parts or drills are moving, it zeroes the velocities and sets Sleeping. Moving water contact
 * switches to floating rules, with a water-dependent dwell and tolerance and an averaged heading
 * check. RestProbe is a last check that applies only to dry vessels that are not yet asleep.
 */
namespace GarleZa.Core.Sim;

using System;

/// <summary>
/// Rest decisions shared by every piloting path: grounded astronauts follow the same
/// not-thrusting rule as proper craft.
/// </summary>
public static class PilotRestResolver
{
    /// <summary>
    /// Seconds of steady rest needed before sleeping on land; floating rest derives its own dwell
    /// from this value.
    /// </summary>
    private const double SurfaceParkDwellSeconds = 3.0;
    private const double ParkLinearEpsilon = 0.15;
    /// <summary>
    /// Compared squared against dPos2, so the limit is 0.25.
    /// </summary>
    private const double ParkMaxDriftMetres = 0.5;
    private const double ParkMaxDriftRadians = 0.01;

    /// <summary>
    /// Returns false, which lets the caller freeze, if toppling does not prevent rest or resting
    /// support within 0.08 is found; otherwise the result is the negation of TerrainPropsTopple.
    /// </summary>
    private static bool RestProbe(WorldState world, Vessel vessel)
    {
        using (HostProfile.Measure("Rest.Topple"))
            if (!SurfaceContactResolver.TopplePreventsRest(world, vessel))
                return false;
        using (HostProfile.Measure("Rest.Support"))
            if (OrbitalContactResolver.HasRestingContactSupport(world, vessel, 0.08))
                return false;
        using (HostProfile.Measure("Rest.TerrainProp"))
            return !SurfaceContactResolver.TerrainPropsTopple(world, vessel);
    }

    public static bool Step(WorldState world, Vessel vessel, bool hadControlInput, double elapsedSimSeconds,
        ref PilotRestState window, bool sasOnlyOutput = false)
    {
        // NaN, infinite or negative time throws; zero time returns the current sleep state and
        // leaves the window untouched.
        if (!double.IsFinite(elapsedSimSeconds) || elapsedSimSeconds < 0.0)
            throw new ArgumentOutOfRangeException(nameof(elapsedSimSeconds));
        if (elapsedSimSeconds == 0.0)
            return vessel.Sleeping;
        var surfaceContact = WaterDisplacement.HasMovingSurfaceContact(vessel);
        double waterFraction = double.NaN;
        var floatingRest = surfaceContact
            && (vessel.Sleeping || FloatingRest.IsQuiet(world, vessel, out waterFraction));
        var requiredRest = floatingRest
            ? FloatingRest.DwellSeconds(vessel.PrimaryBody.Water, SurfaceParkDwellSeconds)
            : SurfaceParkDwellSeconds;
        bool resting;
        using (HostProfile.Measure("Rest.IsResting"))
            resting = IsRestingOnSurface(world, vessel, hadControlInput, floatingRest);
        // The window belongs to one vessel, so a new vessel resets Seconds to zero and the next
        // resting tick re-anchors.
        if (window.VesselId != vessel.Id)
        {
            window.VesselId = vessel.Id;
            window.Seconds = 0.0;
        }
        if (resting)
        {
            double dPos2 = (vessel.State.Position - window.AnchorPosition).LengthSquared;
            // Wrapping to ±π stops a heading that crosses a full turn from counting as drift.
            double dAngle = Math.Abs(Maths.Angles.WrapPi(vessel.State.Angle - window.AnchorAngle));
            var steadyHold = floatingRest
                ? FloatingRest.HeldWithin(window.AnchorPosition, window.AnchorAngle, vessel.State.Position,
                    vessel.State.Angle, FloatingRest.Tolerance(vessel.PrimaryBody.Water,
                        0.05, ParkMaxDriftRadians))
                : dPos2 <= ParkMaxDriftMetres * ParkMaxDriftMetres && dAngle <= ParkMaxDriftRadians;
            // Seconds greater than zero means a live anchor exists; any drift outside tolerance
            // re-anchors at the current pose and counts this tick.
            if (window.Seconds > 0.0 && steadyHold)
            {
                window.Seconds += elapsedSimSeconds;
                window.HeadingSum += Maths.Angles.WrapPi(vessel.State.Angle - window.AnchorAngle);
                // A NaN fraction, as on land or while already sleeping afloat, counts as 1.0.
                window.FractionSum += double.IsNaN(waterFraction) ? 1.0 : waterFraction;
                window.Count++;
            }
            else
            {
                window.Seconds = elapsedSimSeconds;
                window.AnchorPosition = vessel.State.Position;
                window.AnchorAngle = vessel.State.Angle;
                window.HeadingSum = 0.0;
                window.FractionSum = double.IsNaN(waterFraction) ? 1.0 : waterFraction;
                window.Count = 1;
            }
        }
        else
            window.Seconds = 0.0;

        // The mean heading is the anchor plus HeadingSum/Count; the Count == 0 guard prevents
        // dividing by zero.
        bool averagedFreeze = !floatingRest || vessel.Sleeping || window.Count == 0
            || FloatingRest.MayFreeze(vessel.State.Angle, window.AnchorAngle + window.HeadingSum / window.Count,
                waterFraction, window.FractionSum / window.Count, window.Seconds, requiredRest);
        bool wasSleeping = vessel.Sleeping;
        bool supports = vessel.HasDeployableInMotion || vessel.HasCargoBayInMotion ||
            vessel.HasJointServoInMotion || vessel.State.DiggingDrillIds.Count > 0;
        // With SAS-only output, the vessel stays awake until the full dwell has passed.
        var heldForPaint = sasOnlyOutput && window.Seconds < requiredRest;
        // Example: on land with 0.5 s ticks, the sixth steady tick brings Seconds to 3.0 and sleep
        // becomes allowed.
        if (resting && !supports && !heldForPaint && (wasSleeping || window.Seconds >= requiredRest && averagedFreeze))
        {
            if (wasSleeping || floatingRest || !RestProbe(world, vessel))
            {
                // Velocities are zeroed only when the vessel first falls asleep, not on every
                // sleeping tick.
                if (!wasSleeping)
                {
                    FloatingRest.MarkFrozen(vessel, world.EvalTime, floatingRest);
                    vessel.State.Velocity = Maths.Vec2D.Zero;
                    vessel.State.AngularVelocity = 0.0;
                }
                vessel.Sleeping = true;
                wasSleeping = true;
            }
        }
        else if (vessel.Sleeping && (!resting || supports || heldForPaint))
        {
            vessel.Sleeping = false;
            wasSleeping = false;
        }

        // True while asleep, or while resting with no moving surface contact and not held awake.
        return wasSleeping || resting && !surfaceContact && !heldForPaint;
    }

    private static bool IsRestingOnSurface(WorldState world, Vessel vessel, bool hadControlInput, bool floatingRest)
    {
        // Control input and floating rest are decided before the more expensive buoyancy and
        // contact queries.
        if (hadControlInput) return false;
        if (floatingRest) return true;
        bool buoyant;
        using (HostProfile.Measure("Rest.Buoyancy"))
            buoyant = AtmosphericBuoyancy.PreventsRest(vessel, world.SimTime + world.EpochSimTime);
        if (buoyant) return false;
        var state = vessel.State;
        if (VesselFuel.IsThrusting(vessel)) return false;
        if (vessel.HasDeployableInMotion) return false;
        if (vessel.HasCargoBayInMotion) return false;
        if (vessel.HasJointServoInMotion) return false;
        if (vessel.Kind == VesselKind.Astronaut &&
            (AstronautLocomotionResolver.StandsOnAwakeCraft(world, vessel) ||
            AstronautLocomotionResolver.IsGettingUp(world, vessel) ||
            AstronautClimbResolver.ClimbsAwakeLadder(world, vessel)))
            return false;
        // 0.0225 is 0.15 squared, so any speed above 0.15 blocks rest.
        if (state.Velocity.X * state.Velocity.X + state.Velocity.Y * state.Velocity.Y > 0.0225) return false;
        if (Math.Abs(state.AngularVelocity) > 0.05) return false;
        // Anchored vessels skip the support query.
        return vessel.Anchored || SleepResolver.HasSupport(world, vessel, 0.5);
    }
}
