/*
 * Moves play between star systems. PrepareStellarSystemWorld builds a standalone WorldState for
 * another system: it carries over time, galaxy settings, ownership, rules, progression and
 * permanent state, and drops flags, rocks, rock cells and survey data for bodies that system
 * lacks. TeleportToStarSystem validates the move through StarSystemTeleportRejection and places
 * the vessel locally when the target is already loaded. Otherwise it checks placement against a
 * prepared arriving system before archiving this one, installing the new system, placing the
 * carried group and clearing navigation state tied to the old system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    private static readonly VesselState CloneStateDefaults = new VesselState();

    /// <summary>
    /// Builds a separate world for <paramref name="destination"/>, carrying over time,
    /// ownership and permanent state from this one; the new world's terrain is detached.
    /// </summary>
    internal WorldState PrepareStellarSystemWorld(
        StarSystemDef destination,
        DormantStellarSystem? archive = null,
        SolarSystem? prebuilt = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Only a system other than the loaded one can be prepared, and an archive must belong to
        // the destination.
        if (destination.Id == Galaxy.CurrentSystemId)
        {
            throw new InvalidOperationException("The requested system is already loaded.");
        }
        if (archive != null && archive.SystemId != destination.Id)
        {
            throw new ArgumentException("Archive does not belong to the destination.", nameof(archive));
        }
        ArrivingStarSystem prepared = PrepareStarSystem(destination, prebuilt, archive);
        // The first arriving vessel's id becomes the active id, or an empty id when the system has
        // none.
        WorldState world = new(
            prepared.System,
            prepared.Vessels,
            prepared.Vessels.Count == 0 ? "" : prepared.Vessels[0].Id)
        {
            SimTime = SimTime,
            EpochSimTime = EpochSimTime,
            ContentMods = ContentMods,
            ContentStructures = ContentStructures,
            SharedWorld = SharedWorld,
            HomeBodyId = HomeBodyId
        };
        world.Galaxy.CurrentSystemId = destination.Id;
        world.Galaxy.HomeSystemId = Galaxy.HomeSystemId;
        world.Galaxy.UniverseTimeOffset = Galaxy.UniverseTimeOffset;
        world.CopyPermanentStateFrom(this);
        if (prepared.ColonyStocks != null)
        {
            world.ColonyStocks.RestoreFrom(prepared.ColonyStocks);
        }
        world.Structures = prepared.Structures;
        world.SharedRules.CopyFrom(SharedRules);
        world.Progression.CopyFrom(Progression);
        // These filters run after CopyPermanentStateFrom, so they trim whatever it carried over.
        world.PlantedFlags.RemoveAll(flag => prepared.System.TryById(flag.BodyId) == null);
        world.DroppedRocks.RemoveAll(rock => prepared.System.TryById(rock.BodyId) == null);
        world.ThrownRocks.RemoveAll(rock => prepared.System.TryById(rock.BodyId) == null);
        // Keys are copied to a list first because entries are removed during the loop; each key is
        // looked up as a body id.
        foreach (string cellKey in new List<string>(world.CollectedRockCells.Keys))
        {
            if (prepared.System.TryById(cellKey) == null)
            {
                world.CollectedRockCells.Remove(cellKey);
            }
        }
        world.Survey.RetainBodies(bodyId => prepared.System.TryById(bodyId) != null);
        // Flag pictures are added against the already filtered flags; any refusal aborts
        // preparation and uses the refusal text as the exception message.
        foreach (string hash in FlagPictures.Hashes)
        {
            if (FlagPictures.TryGet(hash, out string? encoded) &&
                !world.FlagPictures.TryAddClaimed(hash, encoded, world.PlantedFlags, out string flagPictureRefusal))
            {
                throw new InvalidOperationException(flagPictureRefusal);
            }
        }
        foreach ((string part, string owner) in PartOwners)
        {
            world.PartOwners.Add(part, owner);
        }
        foreach ((string crew, string owner) in CrewOwners)
        {
            world.CrewOwners.Add(crew, owner);
        }
        foreach ((string player, string name) in PlayerNames)
        {
            world.PlayerNames.Add(player, name);
        }
        foreach (RopePair rope in prepared.RopePairs)
        {
            // Each rope pair is added as a new RopePair built from the prepared one.
            world.RopePairs.Add(new RopePair(rope));
        }
        // Mu scales are captured from this world's bodies and restored onto the new system.
        world.Bodies.RestoreMuScales(world.SolarSystem, Bodies.CaptureMuScales());
        world.SetGravityModel(GravityModel);
        world.DetachTerrain();
        return world;
    }

    /// <summary>
    /// Arrives at a named place within another star system, preserving the whole
    /// carried group and clearing navigation targets that do not describe the new system.
    /// </summary>
    public bool TeleportToStarSystem(
        Vessel mover,
        string systemId,
        TeleportDestination destination,
        out string? refusal,
        SolarSystem? prebuilt = null)
    {
        // Target is set only once the earlier rejection checks have passed.
        refusal = StarSystemTeleportRejection(mover, systemId, false, out StarSystemDef? target);
        if (refusal != null)
        {
            return false;
        }
        // Same-system teleport is an ordinary local placement and needs no second site.
        if (target!.Id == Galaxy.CurrentSystemId)
        {
            TeleportOutcome local = TeleportPlacement.Place(this, mover, destination);
            refusal = local == TeleportOutcome.Placed ? null : TeleportPlacement.RefusalText(local);
            return refusal == null;
        }
        // Every outcome is decided on the arriving system before anything is archived here,
        // so a placement refusal leaves this one exactly as it was.
        ArrivingStarSystem arriving = PrepareStarSystem(target, UsablePrebuilt(prebuilt, target));
        TeleportOutcome verdict = TeleportPlacement.Check(
            this, mover, destination, arriving.System, arriving.Structures, arriving.Vessels);
        if (verdict != TeleportOutcome.Placed)
        {
            refusal = TeleportPlacement.RefusalText(verdict);
            return false;
        }
        List<Vessel> group = TeleportPlacement.CarriedGroup(this, mover);
        HashSet<Vessel> leaving = new(group);
        foreach (Vessel vessel in group)
        {
            // ReleaseTargetExcept is called for each carried vessel with the whole group as the
            // exception set, before the old system is archived.
            GrabberResolver.ReleaseTargetExcept(this, vessel.Id, leaving);
        }
        ArchiveLoadedSystem(leaving);
        InstallStarSystem(target, arriving);
        TeleportOutcome placed = TeleportPlacement.Place(this, mover, destination);
        // Placement can still fail after the check passed. The group is then put on a retrograde
        // circular orbit around the star at the system's outer radius, so the teleport still
        // succeeds.
        if (placed != TeleportOutcome.Placed)
        {
            CelestialBody star = SolarSystem.Sun;
            (Vec2D position, Vec2D velocity, double spin) =
                TeleportPlacement.CircularOrbitState(TeleportPlacement.OuterSystemRadius(SolarSystem), EffectiveMu(star), 0d, retrograde: true);
            TeleportPlacement.PlaceGroupAt(this, group, mover,
                star, position, velocity, spin);
        }
        ActiveVesselId = mover.Id;
        // The cached resolved active vessel is dropped because ActiveVesselId has just changed.
        _lastResolvedActive = null;
        ClearNavigationAfterSystemChange();
        mover.State.ManeuverNodes.Clear();
        LoadedSystemChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns why <paramref name="mover"/> cannot teleport to the given star system,
    /// or null when it may.
    /// </summary>
    public string? StarSystemTeleportRejection(Vessel mover, string systemId, bool sharedAuthority = false)
    {
        return StarSystemTeleportRejection(mover, systemId, sharedAuthority, out _);
    }

    private string? StarSystemTeleportRejection(
        Vessel mover,
        string systemId,
        bool sharedAuthority,
        out StarSystemDef? target)
    {
        // Checks run in order: interstellar crossings in progress, policy, mover, catalogue entry,
        // and then the home system rule.
        target = null;
        if (Galaxy.InterstellarVessels.Count > 0)
        {
            return Loc.T("Teleporting is unavailable during a crossing between stars.");
        }
        // Under shared authority only the content part of the interstellar policy applies.
        string? policyRejection = sharedAuthority
            ? InterstellarPolicy.ContentRejection(this)
            : InterstellarPolicy.Rejection(this);
        if (policyRejection != null)
        {
            return policyRejection;
        }
        if (mover == null || !ContainsVessel(mover))
        {
            return Loc.T("Fly a craft of your own first.");
        }
        target = GalacticCatalog.Default.TryById(systemId);
        if (target == null || !target.IsNavigable)
        {
            return Loc.T("That star system is not in this galaxy.");
        }
        // Without shared authority, "sol" is reachable from another system only when it is held as
        // a dormant archive.
        if (!sharedAuthority && target.Id == "sol" && target.Id != Galaxy.CurrentSystemId &&
            !Galaxy.DormantSystems.ContainsKey("sol"))
        {
            return Loc.T("The home system cannot be reached from here.");
        }
        return null;
    }

    private SolarSystem? UsablePrebuilt(SolarSystem? prebuilt, StarSystemDef target)
    {
        // A prebuilt system is used only if its scale, terrain generation and owning system match;
        // otherwise null is passed on.
        if (prebuilt == null ||
            prebuilt.Scale != SolarSystem.Scale ||
            prebuilt.TerrainGeneration != SolarSystem.TerrainGeneration ||
            StarSystemBodyIds.OwningSystemId(prebuilt.Sun.Id, GalacticCatalog.Default) != target.Id)
        {
            return null;
        }
        return prebuilt;
    }

    private readonly record struct ClearDebrisCandidate(Vessel Vessel, int InitialIndex);

    /// <summary>
    /// What PrepareStarSystem produces for the destination, used for the placement check before
    /// anything here is archived.
    /// </summary>
    private sealed class ArrivingStarSystem
    {
        public required SolarSystem System { get; init; }
        public required StructureCatalog Structures { get; init; }
        public required List<Vessel> Vessels { get; init; }
        public required IReadOnlyList<RopePair> RopePairs { get; init; }
        /// <summary>
        /// Null leaves the new world's colony stocks as constructed.
        /// </summary>
        public ColonyStockBook? ColonyStocks { get; init; }
    }

    /// <summary>
    /// Resets targets, transfers, plans, markers, the gravity-assist search and orbit-tap warp
    /// targets, none of which describe the new system.
    /// </summary>
    private void ClearNavigationAfterSystemChange()
    {
        Navigation.SetStellarTarget(null);
        Navigation.SetTargetBody(null);
        Transfer = null;
        StellarDeparture = null;
        ManeuverPlan = null;
        CaptureBurnMarker = null;
        ResetGravityAssist(GravityAssistSearchStatus.None);
        OrbitTapWarpTargetEvalTime = null;
        OrbitTapWarpTargetPrimaryRel = null;
        OrbitTapWarpTargetPrimaryId = null;
    }
}
