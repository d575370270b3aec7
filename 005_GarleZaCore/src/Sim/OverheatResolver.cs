using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The part-heat threshold routine. The part furthest above its
/// <see cref="PartDef.MaxTemperatureK"/> is destroyed and the craft loses that part; the rest of the
/// hull holds, unless the part is a fuelled tank, which bursts together with the connected fuelled tanks.
/// </summary>
public static class OverheatResolver
{
    public const string OverheatDeathCause = "overheated";

    /// The hottest overheating part, or null when none is over its limit.
    public static string? HottestOverheatingPartId(Vessel vessel)
    {
        if (vessel.State.PartTemperatureK.Count == 0) return null;
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return null;
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);

        string? hottest = null;
        // Starting at zero means only parts strictly above their limit qualify. The strict
        // comparison keeps the first part in blueprint order when margins tie.
        double worstMargin = 0;

        for (int i = 0; i < info.Parts.Count; i++)
        {
            var entry = info.Parts[i];
            var part = entry.Part;
            // Unbreakable exempts the part from overheat destruction.
            if (part.Unbreakable) continue;
            // A part with no temperature reading is never a candidate.
            if (!vessel.State.PartTemperatureK.TryGetValue(part.InstanceId, out double temp)) continue;

            double margin = temp - entry.Def.MaxTemperatureK;
            if (margin <= 0) continue;
            if (margin > worstMargin) { worstMargin = margin; hottest = part.InstanceId; }
        }

        return hottest;
    }

    /// Destroys the hottest overheating part, either by bursting it with its connected fuelled tanks
    /// or through <see cref="PartDestructionResolver.Remove"/> as a burned-up incident. Returns the
    /// destroyed part's instance id, or null when nothing qualifies.
    ///
    /// <paramref name="incidentEvalTime"/> carries the eval time the incident is recorded at.
    public static string? DestroyHottestPart(
        Vessel vessel, WorldState world, double? incidentEvalTime = null,
        SignalLossCause? lossCause = null)
    {
        string? hot = HottestOverheatingPartId(vessel);
        if (hot is null) return null;

        var bp = vessel.Blueprint;
        if (bp is null) return null;
        var info = VesselBlueprintRuntimeInfo.Of(bp);

        PartDef? hotDef = null;
        // This counts pods before anything is destroyed, the hot part included. The signal-loss
        // event later fires only for a craft that had one.
        int remaining = 0;
        foreach (var entry in info.Parts)
        {
            if (entry.Part.InstanceId == hot) hotDef = entry.Def;
            if (entry.Def.Category == PartCategory.Command) remaining++;
        }
        if (hotDef is null) return null;

        // Both values are read before destruction so the event reports the pre-removal position
        // and how far removal shifted the origin.
        bool wasActive = world.ActiveVesselId == vessel.Id;
        var originalPosition = vessel.State.Position;

        // Read it before Remove() clears the part's occupants.
        vessel.State.CrewByPart.TryGetValue(hot, out var crew);
        var astronaut = vessel.State.Astronaut;
        // A living EVA astronaut dies before the part goes. This also suppresses the later
        // signal-loss event, because Kill reports it.
        bool eva = astronaut is not null && !astronaut.IsDead;
        if (eva) OxygenResolver.Kill(world, vessel, OverheatDeathCause);

        // The id came from this blueprint's runtime parts, so the lookup is expected to succeed.
        var hotPart = bp.ByInstanceId(hot)!;
        var bursting = BurstingTanks(vessel, bp, hotPart);
        if (bursting is not null)
        {
            // A fuelled tank bursts where the part sits, taking the connected fuelled tanks with it.
            var worldPoint = vessel.State.Position +
                             VesselPoseSnapshot.For(vessel)
                                 .PartCentreBodyLocal(hotPart, hotDef)
                                 .Rotated(vessel.State.Angle);
            // The vessel is woken before breakup so the destroyed parts take effect in the
            // simulation.
            vessel.Sleeping = false;
            ImpactBreakupResolver.DestroyParts(world, vessel, bursting, worldPoint, 0);
        }
        else
        {
            PartDestructionResolver.Remove(world, vessel, hot, WorldIncidentKind.BurnedUp, "oh", incidentEvalTime, null);
        }
        // The event is raised on both the burst path and the plain removal path.
        world.SimEvents.Add(new PartDestroyedByOverheatEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = hot,
            BodyId = vessel.PrimaryBody.Id,
            WorldPosition = originalPosition,
            OriginShift = vessel.State.Position - originalPosition,
            WasActive = wasActive
        });

        CrewCasualties.Announce(world, vessel.Id, crew, Loc.Mark("cabin destroyed"), wasActive);
        // Runtime state for the part is dropped only after the event and the crew announcement.
        VesselRuntimeState.RemovePart(vessel.State, hot);

        // A wreck without a command pod and without crew aboard is debris.
        if (!PartDestructionResolver.HasCommandPod(vessel.Blueprint) && !VesselKindPolicy.HasCrewAboard(vessel))
            vessel.Kind = VesselKind.Debris;

        // A craft that had a pod and can no longer be controlled loses its signal; an EVA's death
        // has already been reported.
        if (remaining > 0 && !eva && !VesselKindPolicy.IsControllable(vessel))
        {
            // An explicit loss cause from the caller overrides the cause computed from heat.
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = wasActive,
                Cause = lossCause ?? HeatLossCause(world, vessel)
            });
        }
        return hot;
    }

    /// Every part that bursts with the hottest one: the hottest itself and each connected tank that
    /// bursts too. Null when the hottest part does not burst or when the burst would take every part.
    private static List<GridPart>? BurstingTanks(Vessel vessel, GridBlueprint bp, GridPart hot)
    {
        Dictionary<string, TankTaper>? tapers = null;
        // The taper cache is created lazily and shared across every Bursts call in this cascade.
        if (!Bursts(vessel, bp, hot, ref tapers)) return null;

        var bursting = new List<GridPart> { hot };
        foreach (string id in TankFailureCascade.ConnectedTankIds(bp, hot))
        {
            var tank = bp.ByInstanceId(id);
            // Missing ids, unbreakable tanks and the hot part, which is already listed, are
            // skipped.
            if (tank is null || tank.Unbreakable || tank.InstanceId == hot.InstanceId) continue;
            if (Bursts(vessel, bp, tank, ref tapers)) bursting.Add(tank);
        }

        // If the burst would take every part, for example a craft made only of fuelled tanks, null
        // falls back to ordinary removal.
        return bursting.Count < bp.Parts.Count ? bursting : null;
    }

    private static bool Bursts(
        Vessel vessel, GridBlueprint bp, GridPart part,
        ref Dictionary<string, TankTaper>? tapers)
    {
        if (!TankExplosionImpulse.HoldsReactiveFuel(vessel, bp, part, ref tapers)) return false;
        var def = PartCatalog.Resolve(part);
        if (def is not null && def.Category == PartCategory.Command) return false;
        // A crewed part never bursts. A part whose def does not resolve is not excluded as a pod.
        return !vessel.State.CrewByPart.TryGetValue(part.InstanceId, out var crew) || crew.Count <= 0;
    }

    /// <summary>
    /// What took the part: the star's beam when it is in one, the air when there is air, and
    /// otherwise the brightest star's heat.
    /// </summary>
    internal static SignalLossCause HeatLossCause(WorldState world, Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        // A beam at brightness 0.15 or more takes precedence over air and star heat.
        if (BeamHazardResolver.CurrentBrightness(world, vessel, out var brightest) >= 0.15 &&
            brightest is not null)
        {
            return new BurnedByStellarBeam { BodyName = brightest.DisplayName };
        }

        // Air counts only on a body that does not radiate heat, and only when it has gas or the
        // vessel is below the atmosphere top.
        bool fierceAir = !body.RadiatesHeat &&
                         (body.Gas is not null ||
                          (body.AtmosphereTopAltitude > 0 &&
                           body.AtmosphereAltitudeAt(vessel.State.Position) < body.AtmosphereTopAltitude));
        if (fierceAir) return new OverheatInAtmosphere { BodyName = body.DisplayName };

        var motion = world.BodyMotion;
        double t = world.EvalTime;
        var here = body.PositionAtTime(t, motion) + vessel.State.Position;
        CelestialBody? hottest = null;
        double hottestFlux = 0;
        void Consider(CelestialBody star)
        {
            if (!star.RadiatesHeat) return;
            // For the primary body the vessel's local position is already the offset. Other stars
            // use the difference of absolute positions.
            double distance = ReferenceEquals(star, body)
                ? vessel.State.Position.Length
                : (here - star.PositionAtTime(t, motion)).Length;
            double flux = star.RadiantFluxAt(distance);
            // Zero flux never wins, so with no radiating star the cause falls back to the
            // atmosphere.
            if (flux <= hottestFlux) return;
            hottestFlux = flux;
            hottest = star;
        }
        // The primary is considered first, so it keeps the title on an equal-flux tie.
        Consider(body);
        foreach (var star in world.SolarSystem.LightSources) Consider(star);
        return hottest is null
            ? new OverheatInAtmosphere { BodyName = body.DisplayName }
            : new BurnedByStarHeat { BodyName = hottest.DisplayName };
    }
}
