using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Reads, craft by craft, what holds time warp back: the same tests the simulator's warp clamps
/// make each step (thrust, surface, atmosphere, numeric integration, oxygen, a waiting program,
/// the rails gate), so the warp HUD and the vessels page can name the craft and the reason.
/// </summary>
public static class WarpLimitInspector
{
    /// <summary>Within this many metres of the contact radius (allowing half the craft's height) counts as near the surface, as the simulator's clamp counts it.</summary>
    private const double NearSurfaceMetres = 0.5;

    /// <summary>Other worlds' pull, as a share of the primary's, past which the orbit is perturbed.</summary>
    private const double PerturbationShare = SoiResolver.AnnulusPerturbationMargin;

    private const double AxisEpsilon = 1e-3;

    /// <summary>One report per loaded craft, in the world's order.</summary>
    public static List<VesselWarpReport> Inspect(WorldState world)
    {
        var reports = new List<VesselWarpReport>(world.Vessels.Count);
        for (int i = 0; i < world.Vessels.Count; i++)
            reports.Add(Report(world, world.Vessels[i]));
        return reports;
    }

    private static VesselWarpReport Report(WorldState world, Vessel vessel)
    {
        bool active = vessel.Id == world.ActiveVesselId;
        bool interstellar = world.Galaxy.IsInterstellar(vessel.Id);
        // The active craft's clamps are taken without pilot input, as the simulator takes them; a
        // background craft's with its autopilot's input.
        ControlInput? input = active ? null : vessel.AutopilotInput;
        var flags = new List<WarpLimitFlag>();

        bool thrusting = VesselFuel.IsThrusting(vessel) || VesselFuel.HasUnstoppableBurn(vessel)
            || (!interstellar && SolarSail.Drives(world, vessel));
        if (thrusting) flags.Add(WarpLimitFlag.Thrusting);

        bool inAtmosphere = false;
        bool resting = active && vessel.RestHeld;
        if (!interstellar)
        {
            var body = vessel.PrimaryBody;
            double radius = vessel.State.Position.Length;
            // A craft held at rest on the ground is not capped by the surface, as in the simulator.
            if (!resting && radius - body.MaxContactRadius - vessel.Height * 0.5 <= NearSurfaceMetres)
                flags.Add(WarpLimitFlag.NearSurface);
            double top = body.AtmosphereTopAltitude;
            inAtmosphere = top > 0 && PoweredFlightIntegrator.AtmosphereAltitude(vessel) < top;
            if (inAtmosphere) flags.Add(WarpLimitFlag.InAtmosphere);
            // The rails gate: inside the air, or within the clearance of a body that has air.
            if (!resting && !vessel.Sleeping && top > 0
                && (inAtmosphere || radius < body.MaxContactRadius + AnalyticPhysicsConstants.TimewarpClearanceMetres))
                flags.Add(WarpLimitFlag.BelowTimewarpRadius);
            if (Perturbed(world, vessel, radius)) flags.Add(WarpLimitFlag.Perturbation);
            if (!vessel.TouchingSurface && PoweredFlightIntegrator.FitRails(
                    vessel.State.PrecisePosition, vessel.State.Velocity, world.EffectiveMu(body)) is null)
                flags.Add(WarpLimitFlag.DegenerateOrbit);
        }

        bool forced = PoweredFlightIntegrator.RequiresForcedIntegration(world, vessel, input, false);
        var cause = Cause(world, vessel, input, inAtmosphere);
        if (cause != ForcedIntegrationCause.None && (forced || PoweredFlightIntegrator.RequiresNumericIntegration(world, vessel, input)))
            flags.Add(WarpLimitFlag.NumericIntegration);
        bool lowOxygen = OxygenResolver.RequiresWarpGuard(world, vessel);
        if (lowOxygen) flags.Add(WarpLimitFlag.LowOxygen);
        bool programWait = active
            ? Simulator.ProgramWaitNeedsWarpGuard(world, vessel, interstellar && !VesselFuel.IsThrusting(vessel))
            : Simulator.BackgroundProgramNeedsWarpGuard(world, vessel);
        if (programWait) flags.Add(WarpLimitFlag.ProgramWait);

        bool holds = active
            ? ActiveHolds(vessel, flags, forced && !resting && !interstellar, inAtmosphere)
            : BackgroundHolds(world, vessel, input, thrusting, inAtmosphere, programWait);
        return new VesselWarpReport(vessel, active, holds, flags, cause);
    }

    /// <summary>The active craft caps warp by thrust, the surface, the air, forced integration, low oxygen, a waiting program or the rails gate.</summary>
    private static bool ActiveHolds(Vessel vessel, List<WarpLimitFlag> flags, bool forcedCaps, bool inAtmosphere)
        => flags.Contains(WarpLimitFlag.Thrusting) || flags.Contains(WarpLimitFlag.NearSurface)
            || inAtmosphere || forcedCaps || flags.Contains(WarpLimitFlag.LowOxygen)
            || flags.Contains(WarpLimitFlag.ProgramWait) || flags.Contains(WarpLimitFlag.BelowTimewarpRadius);

    /// <summary>
    /// A craft in the background caps the shared clock as the simulator's numeric cap counts it: a
    /// waiting program, a burn, or forced integration of a protected craft off its rails. Remote,
    /// sleeping and airborne craft do not.
    /// </summary>
    private static bool BackgroundHolds(WorldState world, Vessel vessel, ControlInput? input,
        bool thrusting, bool inAtmosphere, bool programWait)
    {
        if (vessel.Remote) return false;
        if (programWait) return true;
        if (vessel.Sleeping || inAtmosphere) return false;
        if (VesselFuel.IsThrusting(vessel)) return true;
        return !vessel.OnRails && WarpFidelityPolicy.IsWarpProtected(world, vessel)
            && PoweredFlightIntegrator.RequiresForcedIntegration(world, vessel, input, false);
    }

    /// <summary>Why the craft leaves its rails for step-by-step integration; the first reason that holds.</summary>
    private static ForcedIntegrationCause Cause(WorldState world, Vessel vessel, ControlInput? input, bool inAtmosphere)
    {
        var state = vessel.State;
        if (!double.IsFinite(state.Position.X) || !double.IsFinite(state.Position.Y)
            || !double.IsFinite(state.Velocity.X) || !double.IsFinite(state.Velocity.Y))
            return ForcedIntegrationCause.InvalidState;
        if (world.NoGravityFor(vessel)) return ForcedIntegrationCause.NoGravity;
        if (VesselFuel.IsThrusting(vessel) || VesselFuel.HasUnstoppableBurn(vessel) || SolarSail.Drives(world, vessel))
            return ForcedIntegrationCause.Thrust;
        if (vessel.HasJointServoInMotion) return ForcedIntegrationCause.ServoMoving;
        if (RopeConstraintResolver.IsTethered(world, vessel)) return ForcedIntegrationCause.Tethered;
        if (AstronautClimbResolver.IsClimbing(vessel)) return ForcedIntegrationCause.ClimbingLadder;
        if (input is not null && (Math.Abs(input.JointRotation) > AxisEpsilon))
            return ForcedIntegrationCause.JointMoving;
        if (input is not null && (Math.Abs(input.EffectiveRotation) > AxisEpsilon || Math.Abs(input.RcsTranslateX) > AxisEpsilon
            || Math.Abs(input.RcsTranslateY) > AxisEpsilon || Math.Abs(input.EffectiveRcsYaw) > AxisEpsilon
            || Math.Abs(input.WheelDrive) > AxisEpsilon))
            return ForcedIntegrationCause.PilotInput;
        if (state.ParachuteDeployedAt.Count > 0) return ForcedIntegrationCause.Parachute;
        if (SurfaceContactResolver.AnyWheelDeckInReach(world, vessel)) return ForcedIntegrationCause.WheelsOnHull;
        if (inAtmosphere) return ForcedIntegrationCause.Atmosphere;
        if (WaterDisplacement.IsNearWater(vessel)) return ForcedIntegrationCause.Water;
        if (vessel.TouchingSurface) return ForcedIntegrationCause.NearSurface;
        if (!world.Galaxy.IsInterstellar(vessel.Id) && PoweredFlightIntegrator.FitRails(
                state.PrecisePosition, state.Velocity, world.EffectiveMu(vessel.PrimaryBody)) is null)
            return ForcedIntegrationCause.DegenerateOrbit;
        return ForcedIntegrationCause.None;
    }

    /// <summary>Under the N-body model, other worlds pull on the craft by more than the share of its primary's pull.</summary>
    private static bool Perturbed(WorldState world, Vessel vessel, double radius)
    {
        if (world.GravityModel != GravityModel.NBody || !(radius > 0)) return false;
        double primary = world.EffectiveMu(vessel.PrimaryBody) / (radius * radius);
        return primary > 0 && PoweredFlightIntegrator.ThirdBodyPerturbation(world, vessel).Length > PerturbationShare * primary;
    }
}
