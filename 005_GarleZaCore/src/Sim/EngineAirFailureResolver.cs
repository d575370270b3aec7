using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

// Airstream failure (see EngineSpec.AirFailure): a breakable engine that fires while the ambient
// pressure is above its limit explodes, taking either the part or the whole craft with it.
public static class EngineAirFailureResolver
{
    // Speeds for craft breakup and lone-part blast, plus the sea-level pressure fallback when a
    // body's atmosphere reports no surface pressure.
    private const double CraftBreakupSpeedMetresPerSecond = 22;
    private const double EngineBlastSpeedMetresPerSecond = 18;
    private const double FallbackSurfacePressurePa = 101325;

    // Ambient pressure the vessel feels right now. No atmosphere → 0.
    // Sea-level reference comes from the body; falls back to 1 atm when the body reports none.
    public static double AmbientPressurePa(Vessel vessel)
    {
        var atm = vessel.PrimaryBody.Atmosphere;
        if (atm is null) return 0;
        var alt = PoweredFlightIntegrator.AtmosphereAltitude(vessel);
        double ratio = atm.PressureRatioAtAltitude(alt);
        // A surface pressure of zero or less uses 1 atm. For example, a ratio of 0.5 gives 50662.5
        // Pa.
        double seaLevel = atm.SurfacePressure > 0 ? atm.SurfacePressure : FallbackSurfacePressurePa;
        return seaLevel * ratio;
    }

    // Instance id of the first breakable air-failure engine that is firing above its pressure limit, or null.
    // The pressure check runs before the firing check, so fuel is only consulted past the limit.
    public static string? FailingEngine(Vessel vessel)
    {
        var bp = vessel.Blueprint;
        // Pinned vessels never fail from air pressure.
        if (bp is null || vessel.Pinned) return null;
        var units = VesselBlueprintRuntimeInfo.Of(vessel, bp).PropulsionParts;
        double? pressurePa = null;
        for (int i = 0; i < units.Count; i++)
        {
            var unit = units[i];
            var engine = unit.Def.Engine;
            if (engine is null || engine.AirFailure == EngineAirFailure.None ||
                unit.Part.Unbreakable) continue;
            // Pressure is computed at most once per scan, and only after a breakable air-failure
            // engine has been found.
            var p = pressurePa ??= AmbientPressurePa(vessel);
            // The limit is in kPa and the ambient value in Pa, so 50 kPa compares against 50000
            // Pa. Equal pressure does not fail; only strictly above does.
            if (p <= engine.AirFailurePressureKpa * 1000) continue;
            if (IsFiring(vessel, unit.Part.InstanceId, unit.Def)) return unit.Part.InstanceId;
        }
        return null;
    }

    private static bool ExceedsLimit(Vessel vessel, string id)
    {
        var gp = vessel.Blueprint?.ByInstanceId(id);
        var engine = gp is null ? null : PartCatalog.Resolve(gp)?.Engine;
        return engine is not null && engine.AirFailure != EngineAirFailure.None && !gp!.Unbreakable &&
               AmbientPressurePa(vessel) > engine.AirFailurePressureKpa * 1000;
    }

    private static bool IsFiring(Vessel vessel, string id, PartDef def)
        => VesselFuel.IsEngineFiring(vessel, id, def);

    // Per-tick driver. A remembered engine id is re-checked first; without one, vessels with no breakable
    // air-failure engine skip the scan unless fast paths are disabled. Returns the failed engine's id, or null.
    public static string? Resolve(WorldState world, Vessel vessel)
    {
        string? memoId = vessel.AirFailureFiredEngineId;
        // With fast paths disabled the full scan always runs, even when the blueprint has no
        // breakable air-failure engine.
        if (memoId is null && !SimFastPaths.Disabled)
        {
            var scanBlueprint = vessel.Blueprint;
            if (scanBlueprint is null ||
                !VesselBlueprintRuntimeInfo.Of(vessel, scanBlueprint)
                    .HasBreakableAirFailureEngine) return null;
        }
        // The remembered id is consumed on every call. If it no longer exceeds its limit, a full
        // scan picks the engine instead.
        vessel.AirFailureFiredEngineId = null;
        // A remembered engine fails on the pressure test alone. It does not go through the firing
        // check that FailingEngine applies.
        string? id = memoId is not null && ExceedsLimit(vessel, memoId) ? memoId : FailingEngine(vessel);
        if (id is null) return null;

        var bp = vessel.Blueprint!;
        var part = bp.ByInstanceId(id)!;
        var def = PartCatalog.Resolve(part)!;
        var cause = new EngineFailedInAir
        {
            EngineName = def.Name,
            BodyName = vessel.PrimaryBody.DisplayName,
        };
        // The blast position is taken before shattering or removal, while the part and its pose
        // still exist.
        var atWorld = PartWorldPosition(vessel, part, def);
        // The vessel is woken so the failure is simulated on this tick.
        vessel.Sleeping = false;
        // A single-part craft skips the breakup and loses only its engine below.
        if (def.Engine!.AirFailure == EngineAirFailure.DestroysCraft && bp.Parts.Count > 1)
        {
            // A multi-part craft shatters around the engine and the debris is pushed radially away from it.
            var debris = BreakupResolver.Shatter(
                world,
                vessel,
                cause,
                true,
                null,
                null,
                false,
                CraftBreakupSpeedMetresPerSecond,
                null,
                atWorld,
                false,
                true,
                false);
            // If the breakup yields no debris, this falls through and only the engine is
            // destroyed.
            if (debris.Count > 0)
            {
                ExplosionScatter.ApplyRadialBurst(
                    vessel.Id, atWorld, debris, CraftBreakupSpeedMetresPerSecond);
                return id;
            }
        }

        // Reached for part-destroying engines, for single-part craft and when the breakup produced
        // no debris.
        DestroyPart(world, vessel, part, def, cause, Loc.Mark("engine exploded"),
            EngineBlastSpeedMetresPerSecond);
        return id;
    }

    // Removes one part as destroyed, raises a blast event for it, announces crew lost with it, turns the
    // vessel into debris when neither a command pod nor crew remains, and reports signal loss when a
    // controllable vessel is gone or no longer controllable. `casualtyReason` is logged for lost crew.
    internal static void DestroyPart(WorldState world, Vessel vessel, GridPart part, PartDef def,
        SignalLossCause cause, string casualtyReason, double blastSpeed)
    {
        string instanceId = part.InstanceId;
        var atWorld = PartWorldPosition(vessel, part, def);
        // Everything below is captured before removal, because removing the part can change it.
        bool wasActive = world.ActiveVesselId == vessel.Id;
        // Removing a part can move the vessel origin. The difference from this position is
        // reported as OriginShift.
        var pre = vessel.State.Position;
        bool controllable = VesselKindPolicy.IsControllable(vessel);
        var span = PartOrientation.EffectiveMetres(def, part);
        // Crew are looked up before the runtime state loses this part's entry.
        vessel.State.CrewByPart.TryGetValue(instanceId, out var departed);

        // The blast sound depends on the surroundings, read before the part is removed.
        bool vacuum = vessel.PrimaryBody.Atmosphere is null;
        bool submerged = VesselSoundEnvironment.IsFullySubmerged(vessel, world.EvalTime);
        PartDestructionResolver.Remove(
            world, vessel, instanceId, WorldIncidentKind.Destroyed, "af", null, null);
        // Runtime state is cleared after the destruction resolver has run for the same id.
        VesselRuntimeState.RemovePart(vessel.State, instanceId);

        world.SimEvents.Add(new PartsCrushedEvent
        {
            VesselId = vessel.Id,
            BodyId = vessel.PrimaryBody.Id,
            CrushedPartIds = new List<string> { instanceId },
            WorldPosition = atWorld,
            OriginShift = vessel.State.Position - pre,
            WasActive = wasActive,
            // Submerged takes priority over vacuum.
            ExplosionSound = submerged ? VesselExplosionSoundKind.Underwater
                : vacuum ? VesselExplosionSoundKind.ThingVacuum
                : VesselExplosionSoundKind.Thing,
            ImpactSpeed = blastSpeed,
            Blast = true,
            SpanMetres = Math.Max(span.Item1, span.Item2),
        });

        // Crew seated in the lost part get a casualty report.
        CrewCasualties.Announce(world, vessel.Id, departed, casualtyReason, wasActive);

        // A craft without a command pod and without crew aboard becomes debris.
        if (!PartDestructionResolver.HasCommandPod(vessel.Blueprint) && !VesselKindPolicy.HasCrewAboard(vessel))
            vessel.Kind = VesselKind.Debris;

        // Signal loss is reported only for vessels that were controllable before the blast. It
        // fires when the vessel has left the world or has lost control.
        if (controllable && (!world.ContainsVessel(vessel) || !VesselKindPolicy.IsControllable(vessel)))
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = wasActive,
                Cause = cause,
            });
    }

    // World-space centre of a part: its rest centre moved through the current pose, rotated by the
    // vessel angle and offset by the vessel position.
    private static Vec2D PartWorldPosition(Vessel vessel, GridPart part, PartDef def)
    {
        // The pose snapshot reflects the current articulation, so moved parts report their actual
        // centre.
        var pose = VesselPoseSnapshot.For(vessel);
        var centre = pose.TransformBodyPoint(
            part.InstanceId,
            VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def));
        return vessel.State.Position + VesselCollisionGeometry.BodyLocalToWorld(
            centre, vessel.State.Angle);
    }
}
