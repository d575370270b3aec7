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
    /// sail, a tether, a joint in motion, running automation, or held pilot axes. A sleeping or pinned
    /// vessel needs none unless <paramref name="frozen"/> asks about it as it stands.
    /// </summary>
    public static bool RequiresForcedIntegration(WorldState world, Vessel vessel, ControlInput? input, bool frozen)
    {
        if (!frozen && (vessel.Sleeping || vessel.Pinned)) return false;
        if (VesselFuel.IsThrusting(vessel) || VesselFuel.HasUnstoppableBurn(vessel)) return true;
        if (vessel.HasActiveAutomation || vessel.HasJointServoInMotion) return true;
        if (SolarSail.Drives(world, vessel) || RopeConstraintResolver.IsTethered(world, vessel)) return true;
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
    /// Turns a coasting vessel under the pilot's and SAS's rotation: reaction-wheel torque over the
    /// moment of inertia, for <paramref name="dt"/> seconds. No input leaves the spin as it is.
    /// </summary>
    public static void ApplyRotationalCoast(WorldState world, Vessel vessel, ControlInput? input, double dt)
    {
        if (input is null || vessel.Physics is not { MomentOfInertia: > 0 } physics || !(dt > 0)) return;
        double command = input.EffectiveRotation;
        if (Math.Abs(command) <= AxisEpsilon || physics.ReactionWheelTorque <= 0) return;
        vessel.State.AngularVelocity += command * physics.ReactionWheelTorque / physics.MomentOfInertia * dt;
    }
}
