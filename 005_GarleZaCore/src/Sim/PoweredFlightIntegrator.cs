using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Flight under power: which vessels need numeric integration rather than rails, the conic a
/// coasting vessel is put on, and the accelerations applied while coasting.
/// </summary>
public static partial class PoweredFlightIntegrator
{
    private const double AxisEpsilon = 1e-3;

    /// <summary>Gravity acts on the vessel unless a no-gravity cheat covers it.</summary>
    public static bool GravityApplies(WorldState world, Vessel vessel) => !world.NoGravityFor(vessel);

    /// <summary>Altitude above the primary's surface under the vessel, as the atmosphere model measures it.</summary>
    public static double AtmosphereAltitude(Vessel vessel) => vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position);

    /// <summary>The conic through a state about a body of gravitational parameter <paramref name="mu"/>; null when none fits.</summary>
    public static KeplerianElements? FitRails(PreciseVec2 position, Vec2D velocity, double mu)
        => double.IsFinite(mu) && mu > 0 ? OrbitSolver.FromStateVector(position.Value, velocity, mu) : null;

    /// <summary>Rails on <paramref name="elements"/> from <paramref name="epoch"/>, signed with the state they were fitted to.</summary>
    public static RailsState RailsFrom(KeplerianElements elements, PreciseVec2 position, Vec2D velocity,
        double angle, double angularVelocity, CelestialBody parent, double epoch)
        => new(elements, epoch, parent, angle, angularVelocity, position, velocity, angle, angularVelocity);

    /// <summary>The vessel's current state as rails about its primary, or null when no conic fits.</summary>
    public static RailsState? CaptureRails(Vessel vessel, double epoch, double mu)
    {
        var state = vessel.State;
        return FitRails(state.PrecisePosition, state.Velocity, mu) is { } elements
            ? RailsFrom(elements, state.PrecisePosition, state.Velocity, state.Angle, state.AngularVelocity,
                vessel.PrimaryBody, epoch)
            : null;
    }

    /// <summary>
    /// Something aboard must be integrated step by step whatever the surroundings: a burn, an open
    /// sail, a tether, a climb, a joint in motion, running automation, or held pilot axes. A sleeping or pinned
    /// vessel needs none unless <paramref name="frozen"/> asks about it as it stands.
    /// </summary>
    public static bool RequiresForcedIntegration(WorldState world, Vessel vessel, ControlInput? input, bool frozen)
    {
        if (!frozen && (vessel.Sleeping || vessel.Pinned)) return false;
        if (VesselFuel.IsThrusting(vessel) || VesselFuel.HasUnstoppableBurn(vessel)) return true;
        if (vessel.HasActiveAutomation || vessel.HasJointServoInMotion) return true;
        if (SolarSail.Drives(world, vessel) || RopeConstraintResolver.IsTethered(world, vessel)
            || AstronautClimbResolver.IsClimbing(vessel)) return true;
        return input is not null && (Math.Abs(input.EffectiveRotation) > AxisEpsilon || Math.Abs(input.RcsTranslateX) > AxisEpsilon
            || Math.Abs(input.RcsTranslateY) > AxisEpsilon || Math.Abs(input.EffectiveRcsYaw) > AxisEpsilon
            || Math.Abs(input.WheelDrive) > AxisEpsilon || Math.Abs(input.JointRotation) > AxisEpsilon);
    }

    /// <summary>
    /// The vessel leaves its rails for numeric integration: forced integration, air, water or
    /// ground contact.
    /// </summary>
    public static bool RequiresNumericIntegration(WorldState world, Vessel vessel, ControlInput? input = null)
    {
        if (RequiresForcedIntegration(world, vessel, input, frozen: false)) return true;
        if (vessel.Sleeping || vessel.Pinned) return false;
        double top = vessel.PrimaryBody.AtmosphereTopAltitude;
        return (top > 0 && AtmosphereAltitude(vessel) < top) || WaterDisplacement.IsNearWater(vessel) || vessel.TouchingSurface;
    }

    /// <summary>
    /// Moves a free-flying vessel's joints for <paramref name="dt"/> seconds where no other step
    /// does (between stars): servos toward their set angles, unlocked joints coasting and damping.
    /// </summary>
    public static void StepFreeSpaceJoints(WorldState world, Vessel vessel, double dt)
    {
        if (!(dt > 0) || vessel.Blueprint is null) return;
        ArticulatedJointControl.StepServoTargets(vessel, dt, world.SimEvents);
        ArticulatedJointControl.StepUnlockedJoints(vessel, dt);
    }

    /// <summary>
    /// How far ahead (s) to draw a vessel so it moves smoothly between steps: background debris is
    /// integrated in batches, so it is led by the seconds its integration still owes
    /// (<see cref="Vessel.BackgroundDebrisIntegrationSeconds"/>); everything else is drawn where it is.
    /// </summary>
    public static double BackgroundDebrisRenderLeadSeconds(Vessel vessel, bool background)
        => background && vessel.Kind == VesselKind.Debris && !vessel.Sleeping && !vessel.Pinned
            ? Math.Max(0.0, vessel.BackgroundDebrisIntegrationSeconds)
            : 0.0;

    /// <summary>The active vessel burns (engines or sail) while time runs faster than real time.</summary>
    public static bool WarpedBurn(WorldState world, Vessel vessel)
        => world.TimeScale > 1.0 && (VesselFuel.IsThrusting(vessel) || SolarSail.Drives(world, vessel));

    /// <summary>The period of the vessel's current conic about its primary; infinite when it is not elliptic.</summary>
    public static double WarpedBurnPeriod(WorldState world, Vessel vessel)
    {
        var elements = FitRails(vessel.State.PrecisePosition, vessel.State.Velocity, world.EffectiveMu(vessel.PrimaryBody));
        return elements is { IsElliptic: true } ? elements.Period : double.PositiveInfinity;
    }

    /// <summary>The acceleration the vessel's sails give it now (m/s²).</summary>
    public static double SailAcceleration(WorldState world, Vessel vessel)
    {
        double mass = vessel.Physics?.TotalMass ?? 0;
        return mass > 0 ? SolarSail.Measure(world, vessel).Force.Length / mass : 0.0;
    }

    /// <summary>
    /// Under the N-body model, the pull of every other massive body on the vessel less its pull on
    /// the primary (the vessel's frame is the primary's): Σ μ·((rb − r)/|rb − r|³ − rb/|rb|³).
    /// Patched conics feel the primary alone, so the result is zero there.
    /// </summary>
    public static Vec2D ThirdBodyPerturbation(WorldState world, Vessel vessel)
    {
        if (world.GravityModel != GravityModel.NBody || !GravityApplies(world, vessel)) return Vec2D.Zero;
        var primary = vessel.PrimaryBody;
        double time = world.EvalTime;
        var motion = world.BodyMotion;
        Vec2D origin = primary.PositionAtTime(time, motion), r = vessel.State.Position, sum = Vec2D.Zero;
        foreach (var body in world.SolarSystem.Bodies)
        {
            if (ReferenceEquals(body, primary) || body.IsBarycenter) continue;
            double mu = world.EffectiveMu(body);
            if (!(mu > 0)) continue;
            Vec2D rb = body.PositionAtTime(time, motion) - origin, d = rb - r;
            double d3 = Math.Pow(d.LengthSquared, 1.5), b3 = Math.Pow(rb.LengthSquared, 1.5);
            if (d3 > 0 && b3 > 0) sum += d * (mu / d3) - rb * (mu / b3);
        }
        return sum;
    }

    /// <summary>
    /// Turns a coasting vessel under the pilot's and SAS's rotation: reaction-wheel torque over the
    /// moment of inertia, for <paramref name="dt"/> seconds. No input leaves the spin as it is.
    /// </summary>
    public static void ApplyRotationalCoast(WorldState world, Vessel vessel, ControlInput? input, double dt)
    {
        if (input is null || vessel.Physics is not { MomentOfInertia: > 0 } physics || !(dt > 0)) return;
        double command = input.EffectiveRotation;
        if (Math.Abs(command) <= AxisEpsilon || physics.ReactionWheelTorque <= 0) return;
        double torque = Math.Clamp(command, -1.0, 1.0) * physics.ReactionWheelTorque;
        vessel.State.AngularVelocity += torque / physics.MomentOfInertia * dt;
        // The wheels' electric draw is billed on the torque they used this pass.
        vessel.State.ReactionWheelTorqueUsedNm = Math.Max(vessel.State.ReactionWheelTorqueUsedNm, Math.Abs(torque));
    }

    /// <summary>
    /// What SAS can turn the vessel with: reaction wheels always, RCS when it is switched on and
    /// has nozzles. Authorities are angular accelerations per full input (rad/s²).
    /// </summary>
    public readonly struct SasActuatorAuthority
    {
        public bool RcsAvailable { get; init; }
        /// <summary>Reaction-wheel torque over the moment of inertia.</summary>
        public double WheelAngularAcceleration { get; init; }
        /// <summary>Control-surface authority the wings add (rad/s²), in the air the vessel flies through.</summary>
        public double WingControlAngularAcceleration { get; init; }
        internal double MomentOfInertia { get; init; }

        /// <summary>
        /// Angular acceleration a full input in the sign of <paramref name="direction"/> gives: wheels
        /// plus RCS at <paramref name="rcsAuthority"/> of its full scale, from the same allocation
        /// the thrusters fire with, plus the gimbal of a thrusting engine.
        /// </summary>
        public double ForDirection(Vessel vessel, double direction, double rcsAuthority)
        {
            double total = WheelAngularAcceleration + WingControlAngularAcceleration;
            if (RcsAvailable && rcsAuthority > 0 && direction != 0 && MomentOfInertia > 0)
                total += RcsAllocator.YawTorquePerInput(vessel, direction, rcsAuthority, new RcsAllocator.Workspace(),
                    VesselPoseSnapshot.For(vessel), VesselCollisionGeometry.CentreOfMassBodyLocal(vessel)) / MomentOfInertia;
            if (MomentOfInertia > 0 && VesselFuel.IsThrusting(vessel))
                total += ThrustGimbal.PilotAngularAccelerationPerInput(vessel, VesselBlueprintRuntimeInfo.Of(vessel, vessel.Blueprint),
                    VesselPoseSnapshot.For(vessel), VesselRuntimePhysics.Of(vessel), VesselFuel.MasterThrottle(vessel.State));
            return total;
        }
    }

    public static SasActuatorAuthority SasActuatorAuthorityFor(WorldState world, Vessel vessel)
    {
        var physics = vessel.Physics;
        double inertia = physics?.MomentOfInertia ?? 0;
        if (vessel.Blueprint is not { } blueprint || !(inertia > 0)) return default;
        bool rcs = vessel.State.RcsEnabled && VesselBlueprintRuntimeInfo.Of(vessel, blueprint).RcsNozzleParts.Length > 0;
        // Between stars no air reaches the surfaces.
        bool inAir = !world.Galaxy.IsInterstellar(vessel.Id);
        return new SasActuatorAuthority
        {
            RcsAvailable = rcs,
            WheelAngularAcceleration = physics!.ReactionWheelTorque / inertia,
            WingControlAngularAcceleration = inAir ? WingControlAcceleration(vessel, EvaluateAero(vessel), vessel.State.Angle) : 0.0,
            MomentOfInertia = inertia,
        };
    }

    /// <summary>
    /// The steady wing trim a hold at <paramref name="targetAngle"/> needs: the turn the air gives the
    /// vessel held still there (rad/s²), which the control surfaces must hold against, and their
    /// authority at that angle (rad/s²), which then stands in for
    /// <see cref="SasActuatorAuthority.WingControlAngularAcceleration"/> they have now. A vessel
    /// without surface authority trims nothing.
    /// </summary>
    public static (double Acceleration, double Lag) WingTrimAt(Vessel vessel, in SasActuatorAuthority actuators, double targetAngle)
    {
        double inertia = vessel.Physics?.MomentOfInertia ?? 0;
        if (!(actuators.WingControlAngularAcceleration > 0) || !(inertia > 0)
            || EvaluateAero(vessel, targetAngle) is not { } air) return (0.0, 0.0);
        double acceleration = AeroCouple(air, inertia);
        return double.IsFinite(acceleration) ? (acceleration, WingControlAcceleration(vessel, air, targetAngle)) : (0.0, 0.0);
    }
}
