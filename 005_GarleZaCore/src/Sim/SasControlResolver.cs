using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>Resolves SAS holds and blending into one-shot control inputs before a physics substep.</summary>
public static class SasControlResolver
{
    /// <summary>
    /// Pilot inputs at or below this magnitude are treated as noise, so the hold is not reset.
    /// </summary>
    private const double SasPilotInputEpsilon = 0.001;
    private const double SasRadialMinRadius = 1.0;
    /// <summary>
    /// Step lengths below this floor are raised to it, so zero or tiny steps do not blow up the
    /// per-step commands.
    /// </summary>
    private const double SasControlStepFloorSeconds = 0.05;

    /// <summary>Whether the active hold steers by a navigation direction (Maneuver, Node, Target, Anti-target or Ascent) while the pilot is not steering.</summary>
    public static bool NeedsNavigationDirection(
        Vessel vessel,
        ControlInput input,
        bool physicalControlsAvailable)
        => vessel.State.SasEnabled
            && !IsPilotSteering(input, physicalControlsAvailable)
            && vessel.State.SasMode is SasHoldMode.Maneuver or SasHoldMode.Target
                or SasHoldMode.AntiTarget or SasHoldMode.Node or SasHoldMode.Ascent;

    /// <summary>Turns the held SAS mode into commanded rotation for this substep.
    /// Vessel state is mutable: pilot steering resets the hold, a fresh hold latches
    /// its target angle (for Hold, ahead by the angle needed to stop the current
    /// rotation), and tracking modes refresh their reference direction every tick.</summary>
    public static void Tick(
        WorldState world,
        Vessel vessel,
        ControlInput input,
        bool physicalControlsAvailable,
        double controlStepSeconds,
        Vec2D? navigationDirection,
        PilotNavigationState? navigation = null)
    {
        // Cleared first, so every early return leaves no stale SAS command from a previous
        // substep.
        input.ClearSasAxes();

        var state = vessel.State;
        if (!state.SasEnabled)
        {
            state.SasTargetValid = false;
            state.SasRcsDeadbandActive = false;
            return;
        }

        if (IsPilotSteering(input, physicalControlsAvailable))
        {
            // The hold is re-latched when the pilot lets go, because the target is marked invalid.
            state.SasTargetAngle = state.Angle;
            state.SasTargetValid = false;
            state.SasRcsDeadbandActive = false;
            return;
        }

        if (!state.SasTargetValid)
        {
            // A stopping lead is added only for Hold with physical controls. The other modes
            // overwrite the target from their reference below.
            var stoppingAngle = state.SasMode == SasHoldMode.Hold && physicalControlsAvailable
                ? HoldStoppingAngle(world, vessel, controlStepSeconds)
                : 0.0;
            state.SasRcsDeadbandActive = false;
            // A stopping swing beyond the limit is clamped and left unlatched,
            // so the target is worked out again on the next tick.
            if (Math.Abs(stoppingAngle) > 2.827433388230814)
            {
                state.SasTargetAngle = state.Angle
                    + Math.CopySign(2.827433388230814, stoppingAngle);
            }
            else
            {
                state.SasTargetAngle = state.Angle + stoppingAngle;
                state.SasTargetValid = true;
            }
        }

        if (state.SasMode != SasHoldMode.Hold)
        {
            var noseOffset = VesselControlFrame.NoseOffset(vessel);
            var trackedVelocity = state.SasMode is SasHoldMode.Prograde or SasHoldMode.Retrograde
                or SasHoldMode.SailAccelerate or SasHoldMode.SailBrake
                ? world.NavigationVelocity(vessel)
                : state.Velocity;
            double? angle = state.SasMode switch
            {
                SasHoldMode.Prograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                    trackedVelocity, false, SasTracking.ReferenceHint(state, noseOffset)),
                SasHoldMode.Retrograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                    trackedVelocity, true, SasTracking.ReferenceHint(state, noseOffset)),
                SasHoldMode.Maneuver => NavigationAngle(navigationDirection),
                SasHoldMode.Node => NavigationAngle(navigationDirection),
                SasHoldMode.RadialOut => world.Galaxy.IsInterstellar(vessel.Id)
                    ? (double?)null
                    : GuidanceAttitudeController.BurnAngle(state.Position, SasRadialMinRadius),
                SasHoldMode.RadialIn => world.Galaxy.IsInterstellar(vessel.Id)
                    ? (double?)null
                    : GuidanceAttitudeController.BurnAngle(-state.Position, SasRadialMinRadius),
                SasHoldMode.Target => NavigationAngle(navigationDirection),
                SasHoldMode.AntiTarget => NavigationAngle(navigationDirection, false),
                SasHoldMode.Ascent => NavigationAngle(navigationDirection),
                // Aim tracks its recorded reference angle.
                SasHoldMode.Aim => state.SasReferenceAngle,
                // Sail modes aim the nose for solar-sail acceleration or braking.
                SasHoldMode.SailAccelerate or SasHoldMode.SailBrake
                    => SolarSail.AimNoseAngle(
                        world, vessel, trackedVelocity,
                        state.SasMode == SasHoldMode.SailBrake,
                        SasTracking.ReferenceHint(state, noseOffset), noseOffset),
                _ => (double?)null
            };

            // A Maneuver hold without a direction keeps its last reference, or the current nose heading, while a navigation destination exists.
            if (!angle.HasValue
                && state.SasMode == SasHoldMode.Maneuver
                && navigation is not null
                && NavDestination.For(world, navigation, vessel).HasValue)
            {
                angle = state.SasReferenceAngle ?? state.Angle + noseOffset;
            }

            SasTracking.UpdateTarget(state, angle, noseOffset);
        }

        // Without physical controls, the target and reference are still kept current, but the SAS
        // axes stay cleared.
        if (!physicalControlsAvailable)
        {
            return;
        }

        var command = CommandFor(world, vessel, controlStepSeconds);
        input.SasTargetAngularVelocity = command.TargetAngularVelocity;
        input.SasRotation = command.Rotation;
        input.SasRcsYaw = command.RcsYaw;
    }

    internal static GuidanceAttitudeCommand CommandFor(
        WorldState world,
        Vessel vessel,
        double controlStepSeconds)
    {
        // Uses the same floor as the stopping-angle estimate, so the latched lead and the command
        // agree on step length.
        controlStepSeconds = Math.Max(
            controlStepSeconds,
            SasControlStepFloorSeconds);

        var state = vessel.State;
        var error = GuidanceAttitudeController.ShortestAngleError(state.SasTargetAngle, state.Angle);
        var actuators = PoweredFlightIntegrator.SasActuatorAuthorityFor(world, vessel);
        var rcsActive = actuators.RcsAvailable;
        var setpointVelocity = SetpointAngularVelocity(world, vessel);
        var wasDeadbandActive = state.SasRcsDeadbandActive;
        // The RCS deadband is judged on the angle error and the rate relative to the setpoint.
        state.SasRcsDeadbandActive = rcsActive
            && GuidanceAttitudeController.UpdateSasRcsDeadband(
                wasDeadbandActive,
                error,
                state.AngularVelocity - setpointVelocity);
        // On entering the deadband the remaining rate is settled onto the setpoint.
        if (state.SasRcsDeadbandActive && !wasDeadbandActive)
            state.AngularVelocity = setpointVelocity;
        // RCS is given authority only outside the deadband. Inside it, RCS stays idle.
        var rcsAuthority = rcsActive && !state.SasRcsDeadbandActive ? 0.65 : 0.0;

        var authorityTarget = setpointVelocity
            + GuidanceAttitudeController.TargetAngularVelocity(error, 0.8, 1.25);
        var wingTrim = PoweredFlightIntegrator.WingTrimAt(
            vessel, in actuators, state.SasTargetAngle);
        // The wing trim's acceleration over one step. It is taken off the demand so the actuators
        // are not asked for what the trim already delivers.
        var wingAccelerationSum = wingTrim.Acceleration * controlStepSeconds;
        var targetAcceleration = authorityTarget - state.AngularVelocity - wingAccelerationSum;
        // A vanishing acceleration demand takes its direction from the angle error.
        if (Math.Abs(targetAcceleration) < 1e-12)
            targetAcceleration = error;
        var authority = actuators.ForDirection(vessel, targetAcceleration, rcsAuthority);
        var command = GuidanceAttitudeController.SasHold(
            error, state.AngularVelocity, rcsAvailable: rcsAuthority > 0.0,
            angularAccelerationPerInput: authority, controlStepSeconds,
            setpointAngularVelocity: setpointVelocity,
            trimRotation: TrimRotation(
                wingTrim, authority, actuators.WingControlAngularAcceleration));
        // If the command, after the wing trim's contribution, accelerates the other way,
        // re-decide the authority for that direction.
        var predictedAcceleration = command.TargetAngularVelocity
            - state.AngularVelocity
            - wingAccelerationSum;
        // Only opposite signs trigger the retry. A predicted acceleration of exactly zero keeps
        // the first command.
        if (targetAcceleration * predictedAcceleration < 0.0)
        {
            authority = actuators.ForDirection(vessel, predictedAcceleration, rcsAuthority);
            command = GuidanceAttitudeController.SasHold(
                error, state.AngularVelocity, rcsAvailable: rcsAuthority > 0.0,
                angularAccelerationPerInput: authority, controlStepSeconds,
                setpointAngularVelocity: setpointVelocity,
                trimRotation: TrimRotation(
                    wingTrim, authority, actuators.WingControlAngularAcceleration));
        }
        return command;
    }

    /// <summary>Returns the wing trim acceleration scaled by the authority left after clamped wing control plus the trim lag; zero when no trim is wanted or no authority is left.</summary>
    private static double TrimRotation(
        (double Acceleration, double Lag) wingTrim,
        double authority,
        double clampedWingControl)
    {
        if (wingTrim.Acceleration == 0.0) return 0.0;
        // Example: acceleration 0.2, authority 1.0, clamped wing control 0.3, lag 0.1 gives
        // available 0.8 and a trim rotation of -0.25.
        var available = authority - clampedWingControl + wingTrim.Lag;
        return available > 0.0 ? -wingTrim.Acceleration / available : 0.0;
    }

    /// <summary>The steady angular velocity a tracking hold carries: the velocity's turn rate for Prograde and Retrograde, the position's turn rate for the radial holds, and zero otherwise.</summary>
    internal static double SetpointAngularVelocity(WorldState world, Vessel vessel)
    {
        var state = vessel.State;
        switch (state.SasMode)
        {
            // Under gravity the velocity direction turns at the rate set by the central acceleration.
            case SasHoldMode.Prograde or SasHoldMode.Retrograde:
            {
                // Prograde and Retrograde carry no setpoint below 5 m/s, without gravity, or when
                // interstellar. In those cases the velocity direction is not treated as turning.
                var speedSq = state.Velocity.LengthSquared;
                if (world.NoGravityFor(vessel) || speedSq < 5.0 * 5.0
                    || world.Galaxy.IsInterstellar(vessel.Id)) return 0.0;
                var radius = state.Position.Length;
                if (radius < SasRadialMinRadius) return 0.0;
                var acceleration = state.Position * (-vessel.PrimaryBody.Mu / (radius * radius * radius));
                // The rate is cross(v, a) / |v|². For example, v = 100 with a perpendicular
                // acceleration of 2 gives 200 / 10000 = 0.02, within the ±0.8 clamp.
                return Math.Clamp(DirectionTurnRate(state.Velocity, acceleration) / speedSq, -0.8, 0.8);
            }
            case SasHoldMode.RadialOut or SasHoldMode.RadialIn:
            {
                var radiusSq = state.Position.LengthSquared;
                if (radiusSq < SasRadialMinRadius) return 0.0;
                // The same formula applied to position. For example, r = 1000 with a tangential
                // speed of 10 gives 10000 / 1e6 = 0.01.
                return DirectionTurnRate(state.Position, state.Velocity) / radiusSq;
            }
            default:
                return 0.0;
        }
    }

    private static double HoldStoppingAngle(WorldState world, Vessel vessel, double controlStepSeconds)
    {
        var rate = vessel.State.AngularVelocity;
        // A zero or non-finite rate needs no stopping lead.
        if (rate == 0.0 || !double.IsFinite(rate)) return 0.0;

        var actuators = PoweredFlightIntegrator.SasActuatorAuthorityFor(world, vessel);
        var rcsAvailable = actuators.RcsAvailable;
        var rcsAuthority = rcsAvailable ? 0.65 : 0.0;
        // Authority is taken for the braking direction, opposite to the current rotation.
        var authority = actuators.ForDirection(vessel, -rate, rcsAuthority);
        return GuidanceAttitudeController.StoppingAngle(
            rate, authority, Math.Max(controlStepSeconds, SasControlStepFloorSeconds));
    }

    private static double DirectionTurnRate(Vec2D direction, Vec2D derivative)
        => direction.X * derivative.Y - direction.Y * derivative.X;

    /// <summary>
    /// With no physical controls available, input is never treated as steering, so holds keep
    /// running.
    /// </summary>
    private static bool IsPilotSteering(ControlInput input, bool physicalControlsAvailable)
        => physicalControlsAvailable
           && (Math.Abs(input.Rotation) > SasPilotInputEpsilon
               || Math.Abs(input.RcsYaw) > SasPilotInputEpsilon);

    /// <summary>Heading for a finite navigation vector. <paramref name="toward"/> selects the direction itself or its opposite. Missing or vanishing vectors return null.</summary>
    internal static double? NavigationAngle(Vec2D? direction, bool toward = true)
        => direction is not { } value
            ? null
            : GuidanceAttitudeController.BurnAngle(toward ? value : -value, 1e-9);
}
