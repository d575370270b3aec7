using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Stops beside a craft without passing through it: a moving-hold stand-off
/// beyond both hulls, then a closing-rate braking law toward near-zero
/// relative speed.
/// </summary>
internal static class CraftRendezvousApproach {
    /// <summary>Relative speed at which approach counts as arrived.</summary>
    internal const double ArrivalSpeedMps = 0.2;
    internal const double ArrivalMarginMetres = 5;
    private const double ResponseSeconds = 3;

    /// <summary>
    /// Example: bounding radii of 15 m and 30 m give 65 m. Two small hulls still hold at least 50
    /// m.
    /// </summary>
    internal static double StandOffMetres(Vessel pilot, Vessel target) =>
        Math.Max(50, VesselCollisionGeometry.BoundingRadius(pilot)
            + VesselCollisionGeometry.BoundingRadius(target) + 20);

    internal static GuidanceOutcome Step(WorldState world, FlightGuidanceContext context, Vessel target) {
        Vessel vessel = context.Vessel;
        if (!world.ContainsVessel(vessel)) {
            throw new ArgumentException("Guidance vessel must belong to the simulated world.", nameof(context));
        }
        ControlInput input = context.Input;
        GuidanceKit.ClearHeldSteering(input);
        // Translation and warp are reset every tick before any early return, so no exit leaves
        // them set.
        input.RcsTranslateX = 0;
        input.RcsTranslateY = 0;
        GuidanceKit.SetWarpIndex(context, 0);
        if (!world.ContainsVessel(target) || !ReferenceEquals(vessel.PrimaryBody, target.PrimaryBody)) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.TargetUnreachable;
        }
        NavigationTargetPolicyResult policy = NavigationTargetPolicy.Evaluate(world, vessel, target);
        if (!policy.Allowed || NavigationTargetPolicy.IsStationaryOnSurface(world, target)) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.TargetUnreachable;
        }

        Vec2D relativePosition = target.State.Position - vessel.State.Position;
        Vec2D relativeVelocity = vessel.State.Velocity - target.State.Velocity;
        double range = relativePosition.Length;
        if (!double.IsFinite(range) || !double.IsFinite(relativeVelocity.Length)) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.TargetUnreachable;
        }

        double standOff = StandOffMetres(vessel, target);
        double contact = VesselCollisionGeometry.BoundingRadius(vessel) + VesselCollisionGeometry.BoundingRadius(target) + ArrivalMarginMetres;
        // Arrival needs the range inside a window. With radii of 15 m and 30 m that is 50 m
        // (contact) to 70 m, at under 0.2 m/s.
        if (range >= contact && range <= standOff + ArrivalMarginMetres && relativeVelocity.Length <= ArrivalSpeedMps) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.Done;
        }

        GuidanceOutcome? stop = GuidanceKit.NoThrustOutcome(vessel);
        if (stop is { } outcome) {
            GuidanceKit.SetEngineOff(input);
            return outcome;
        }
        // Mass is floored at 1, so the acceleration stays finite for a near-zero mass.
        double max = GuidanceKit.AvailableThrust(vessel) / Math.Max(1, VesselFuel.LiveMass(vessel));
        if (max <= 0 || !double.IsFinite(max)) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.LostControl;
        }
        // Signed gap along the line of sight: positive means still outside the
        // hold range, negative means the pilot has closed inside it and must
        // pull back out. The closing speed is capped by what the ship can
        // still brake to rest inside the remaining gap.
        double gap = range - standOff;
        // Braking at max from a speed of 0.5·√(max·gap) takes one eighth of the gap. Example: a
        // 300 m gap at max 2 m/s² gives min(10, 12.2, 25) = 10 m/s.
        double closing = Math.CopySign(Math.Min(25, Math.Min(Math.Abs(gap) / 30, Math.Sqrt(max * Math.Abs(gap)) * 0.5)), gap);
        // Below 1e-6 m there is no line of sight, so the aim is zero relative velocity.
        Vec2D unitLos = range > 1e-6 ? relativePosition * (closing / range) : Vec2D.Zero;
        Vec2D desiredAccel = unitLos - relativeVelocity;
        if (desiredAccel.Length < 0.02) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.Running;
        }
        // Hold fire through the alignment slew.
        GuidanceKit.EnsureRcs(vessel, input);
        GuidanceKit.HoldNose(vessel, input, desiredAccel);
        if (!GuidanceKit.CanIgniteForAttitude(vessel, desiredAccel, 0.1)) {
            GuidanceKit.SetEngineOff(input);
            return GuidanceOutcome.Running;
        }
        GuidanceKit.SetEngineOn(vessel, input);
        // The velocity error is asked to vanish over ResponseSeconds: an error of 0.6 m/s requests
        // 0.2 m/s².
        GuidanceKit.SetThrottleForAccel(vessel, input, desiredAccel.Length / ResponseSeconds, 0);
        return GuidanceOutcome.Running;
    }
}
