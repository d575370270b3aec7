using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// The single absorption boundary between the live <c>WorldState</c> and the
/// on-disk <see cref="Savegame"/> — snapshots travelling in, rebuilt live
/// state travelling out, every value in SI units. Engine-agnostic: it touches
/// nothing Godot.
/// </summary>
public static partial class SavegameAdapter
{
    // Snapshot of one vessel under <paramref name="id"/>. The hosted autopilot
    // graph is deep-cloned: the snapshot must own its own tree.
    private static VesselSnapshot CopySnapshot(VesselSnapshot source, string id, string launchLineageId)
        => new()
        {
            Autopilot = source.Autopilot?.DeepClone()?.AsObject(),
            FlightProgram = source.FlightProgram,
            FlightProgramWarning = source.FlightProgramWarning,
            FlightProgramArmed = source.FlightProgramArmed,
            Id = id,
            TimelineTime = source.TimelineTime,
            LaunchLineageIds = new List<string> { launchLineageId },
            HasFlown = source.HasFlown,
            Name = string.IsNullOrWhiteSpace(source.Name) ? id : source.Name,
            MapIcon = source.MapIcon,
            MapColorArgb = source.MapColorArgb,
            PrimaryBodyId = source.PrimaryBodyId,
            StarSystemId = source.StarSystemId,
            Position = source.Position,
            PositionRemainder = source.PositionRemainder,
            Velocity = source.Velocity,
            Angle = source.Angle,
            AngularVelocity = source.AngularVelocity,
            EngineOn = source.EngineOn,
            Throttle = source.Throttle,
            RcsEnabled = source.RcsEnabled,
            SasEnabled = source.SasEnabled,
            SasTargetAngle = source.SasTargetAngle,
            SasCalibration = source.SasCalibration,
            SasAscentAltitudeMetres = source.SasAscentAltitudeMetres,
            LiftGraceSeconds = source.LiftGraceSeconds,
            LiftGraceImpactMps = source.LiftGraceImpactMps,
            Kind = source.Kind,
            Blueprint = source.Blueprint,
            Structure = source.Structure,
            TankFuelKg = new Dictionary<string, double>(source.TankFuelKg),
            Sleeping = source.Sleeping,
            RestHeld = source.RestHeld,
            ContactPersistent = source.ContactPersistent,
            HazardAlertsMuted = source.HazardAlertsMuted,
            Abandoned = source.Abandoned,
            FlightLog = new List<FlightLogLineSnapshot>(source.FlightLog),
            ParachuteState = new Dictionary<string, string>(source.ParachuteState),
            ParachuteDeployedAt = new Dictionary<string, double>(source.ParachuteDeployedAt),
            ParachuteRigging = new Dictionary<string, ParachuteRigging>(source.ParachuteRigging),
            DisabledEngineIds = new List<string>(source.DisabledEngineIds),
            DisabledEngineIdsPresent = source.DisabledEngineIdsPresent,
            LitSolidIds = new List<string>(source.LitSolidIds),
            DisabledWheelIds = new List<string>(source.DisabledWheelIds),
            DisabledWheelIdsPresent = source.DisabledWheelIdsPresent,
            DisabledControlSurfaceIds = new List<string>(source.DisabledControlSurfaceIds),
            DisabledControlSurfaceIdsPresent = source.DisabledControlSurfaceIdsPresent,
            ActiveDrillIds = new List<string>(source.ActiveDrillIds),
            PistonOutIds = new List<string>(source.PistonOutIds),
            ChargeKwh = source.ChargeKwh,
            BatteryChargeKwh = source.BatteryChargeKwh == null
                ? null : new Dictionary<string, double>(source.BatteryChargeKwh),
            IsolatedBatteryIds = source.IsolatedBatteryIds == null
                ? null : new List<string>(source.IsolatedBatteryIds),
            GeneratorOffIds = source.GeneratorOffIds == null
                ? null : new List<string>(source.GeneratorOffIds),
            PartTemperatureK = new Dictionary<string, double>(source.PartTemperatureK),
            PartScorch = new Dictionary<string, PartScorchState>(source.PartScorch),
            AtmosphericEntryHeatingActive = source.AtmosphericEntryHeatingActive,
            DeployedDeployableIds = source.DeployedDeployableIds == null
                ? null : new List<string>(source.DeployedDeployableIds),
            DeployableFraction = new Dictionary<string, double>(source.DeployableFraction),
            CargoBayOpenIds = source.CargoBayOpenIds == null
                ? null : new List<string>(source.CargoBayOpenIds),
            CargoBayFraction = new Dictionary<string, double>(source.CargoBayFraction),
            CabinLightsOnIds = source.CabinLightsOnIds == null
                ? null : new List<string>(source.CabinLightsOnIds),
            WeaponStartedAt = source.WeaponStartedAt == null
                ? null : new Dictionary<string, double>(source.WeaponStartedAt),
            GrabberAnchors = CloneAnchorSnapshots(source.GrabberAnchors),
            UnlockedJointIds = new List<string>(source.UnlockedJointIds),
            ActiveJointId = source.ActiveJointId,
            Stages = source.Stages == null ? null : new List<GarleZa.Core.Rocket.Blueprint.StageSpec>(source.Stages),
            JointAngle = new Dictionary<string, double>(source.JointAngle),
            JointAngularVelocity = new Dictionary<string, double>(source.JointAngularVelocity),
            JointTargetAngle = new Dictionary<string, double>(source.JointTargetAngle),
            GimbalCentreRad = new Dictionary<string, double>(source.GimbalCentreRad),
            ManeuverNodes = new List<ManeuverNode>(source.ManeuverNodes),
            CrewByPart = CloneCrewSnapshots(source.CrewByPart),
            ControlClaimByPart = source.ControlClaimByPart == null
                ? null : new Dictionary<string, string>(source.ControlClaimByPart),
            BuilderByPart = source.BuilderByPart == null
                ? null : new Dictionary<string, string>(source.BuilderByPart),
            Astronaut = source.Astronaut,
            CrewHealth = source.CrewHealth,
            // Deep-copied like every other snapshot mutable; a shared reference would
            // let a later edit of the live instance rewrite this slot retroactively.
            StoredItemsByPart = source.StoredItemsByPart == null
                ? null
                : source.StoredItemsByPart.ToDictionary(
                    kv => kv.Key, kv => new List<InventoryItem>(kv.Value)),
        };

    /// <summary>Deep copy of a crew snapshot dictionary, or null for a null source.</summary>
    private static Dictionary<string, List<CrewMemberSnapshot>>? CloneCrewSnapshots(
        Dictionary<string, List<CrewMemberSnapshot>>? source)
    {
        if (source == null)
            return null;
        // Each roster gets its own list, so adding or removing crew in the copy leaves the source
        // untouched.
        var copy = new Dictionary<string, List<CrewMemberSnapshot>>(source.Count);
        foreach (var (key, roster) in source)
            copy[key] = new List<CrewMemberSnapshot>(roster);
        return copy;
    }

    /// <summary>Ids already held by a token's vessels — the set a fresh id
    /// must skip, whether settled in the savegame or retained in a session.</summary>
    private static HashSet<string> SnapshotIds(IEnumerable<VesselSnapshot> snapshots)
        => new(snapshots.Select(v => v.Id));

    /// <summary>Next unused id for a launch token; the cursor advances past it,
    /// so restored vessels are never renamed.</summary>
    private static string NextLaunchId(ref int nextOrdinal, HashSet<string> used)
    {
        var ordinal = System.Math.Max(1, nextOrdinal);
        // Taken ordinals are skipped rather than reused. For example, a cursor of 2 with prefix2
        // and prefix3 in use returns prefix4.
        while (used.Contains(LaunchIdPrefix + ordinal))
            ordinal++;
        // The cursor moves past the id just handed out, so the next call starts beyond it. The set
        // is not updated here.
        nextOrdinal = ordinal + 1;
        return LaunchIdPrefix + ordinal;
    }

    /// <summary>The cursor of a loaded save, moved past every restored launch
    /// id, so a fresh launch never lands on an id of a vessel the save carries.</summary>
    public static int EffectiveNextLaunchOrdinal(Savegame save)
    {
        // Ordinals start at 1; a stored cursor of 0 or below is read as 1.
        var ordinal = System.Math.Max(1, save.NextLaunchOrdinal);
        foreach (var vessel in save.Vessels)
        {
            var id = ParseLaunchOrdinal(vessel.Id);
            // Ids without the launch prefix parse to 0, so they never raise the cursor. For
            // example, a cursor of 3 with restored ordinals 5 and 2 gives 6.
            if (id >= ordinal)
                ordinal = id + 1;
        }
        return ordinal;
    }

    /// <summary>The ordinal in a launch id's leading digits, or 0 for any other
    /// id — no digits after the prefix and an ordinal past 10⁸ alike.</summary>
    internal static int ParseLaunchOrdinal(string id)
    {
        if (!id.StartsWith(LaunchIdPrefix, StringComparison.Ordinal))
            return 0;
        int value = 0;
        bool digits = false;
        for (int i = LaunchIdPrefix.Length; i < id.Length; i++)
        {
            char c = id[i];
            if (c < '0' || c > '9')
                break;
            digits = true;
            value = value * 10 + (c - '0');
            // The bound keeps the accumulator inside int: at most 100,000,000 × 10 + 9 is reached
            // before the next check. So a run of nine or more digits past that value gives 0
            // instead of wrapping.
            if (value > 100_000_000)
                return 0;
        }
        // The digit run stops at the first non-digit, so prefix + "12b" gives 12. A bare prefix
        // gives 0, the same as a foreign id.
        return digits ? value : 0;
    }

    // A star system's structures, read from the active catalogue.
    private static StructureCatalog StructuresFor(string starSystemId)
        => Mods.Catalogs.Structures.InSystem(starSystemId);

    public static SolarSystem SystemWithContent(
        string starSystemId, SolarSystemScale scale, TerrainGeneration terrainGeneration)
    {
        // Sol is built from the mod catalogue. Every other id is looked up in the galactic
        // catalogue, and an unknown id fails the load instead of producing an empty system.
        if (starSystemId == "sol")
            return SolarSystem.FromCatalog(Mods.Catalogs.System, scale, terrainGeneration);
        var star = GalacticCatalog.Default.TryById(starSystemId)
            ?? throw new SavegameCodecException($"Missing star system '{starSystemId}'.");
        return StarSystemContent.Build(star, scale, terrainGeneration);
    }

    private static void StoreDormant(WorldState world, string systemId, SolarSystem system,
        List<Vessel> vessels, double simTime, PreciseTime universeOffset)
    {
        // Structures come from the active catalogue rather than from the caller.
        world.Galaxy.StoreDormant(new DormantStellarSystem
        {
            SystemId = systemId,
            System = system,
            Structures = StructuresFor(systemId),
            Vessels = vessels,
            StoredAtSimTime = simTime,
            StoredAtUniverseOffset = universeOffset,
        });
    }

    internal static void RetainStellarContentArchives(WorldState world)
    {
        // SequenceEqual is order-sensitive. The same mods in a different order also fail, because
        // archives rebuilt here must match the content the world was made from.
        if (!Mods.WorldContent.ActiveMods.SequenceEqual(world.ContentMods))
            throw new InvalidOperationException("Retained stellar content differs from the active world.");
        // Archives are rebuilt at the live world's scale and terrain generation, so they match the
        // current system.
        RetainStellarContentArchives(
            world,
            id => SystemWithContent(id, world.SolarSystem.Scale, world.SolarSystem.TerrainGeneration),
            // Every archive is stored at the current universe offset.
            _ => world.Galaxy.UniverseTimeOffset);
    }

    /// <summary>
    /// This builds a fresh, vessel-free archive of the authored content, stamped at the world's
    /// current sim time and universe offset. It is not stored in the galaxy here.
    /// </summary>
    internal static DormantStellarSystem AuthoredContentArchive(WorldState world, string systemId)
        => new()
        {
            SystemId = systemId,
            System = SystemWithContent(systemId, world.SolarSystem.Scale, world.SolarSystem.TerrainGeneration),
            Structures = StructuresFor(systemId),
            Vessels = new List<Vessel>(),
            StoredAtSimTime = world.SimTime,
            StoredAtUniverseOffset = world.Galaxy.UniverseTimeOffset,
        };

    /// <summary>Leave a hosted bubble before journey vessels leave the world: no
    /// system-bound gameplay artefact may travel with an actor that has no seat
    /// to host it.</summary>
    internal static void PrepareNetworkJourneyDeparture(WorldState world)
    {
        // Sol and the home system are archived first, so bodies in them count as retained below.
        RetainStellarContentArchives(world);
        // Flags are dropped rather than kept: a flag on a body outside the live system loses its
        // system instead of getting an archive, unlike rocks.
        world.PlantedFlags.RemoveAll(flag => world.SolarSystem.TryById(flag.BodyId) == null);
        foreach (var rock in world.DroppedRocks) RetainSystemOf(world, rock.BodyId);
        foreach (var rock in world.ThrownRocks) RetainSystemOf(world, rock.BodyId);
        foreach (var bodyId in world.CollectedRockCells.Keys) RetainSystemOf(world, bodyId);
        // This runs after the rock loops on purpose. Systems those loops just archived now count
        // as dormant, so survey data for their bodies is kept.
        world.Survey.RetainBodies(bodyId => world.SolarSystem.TryById(bodyId) != null
            || world.Galaxy.DormantSystems.ContainsKey(
                StarSystemBodyIds.OwningSystemId(bodyId, GalacticCatalog.Default)));
    }

    private static void RetainSystemOf(WorldState world, string bodyId)
    {
        // A body in the live system needs no archive.
        if (world.SolarSystem.TryById(bodyId) != null) return;
        var systemId = StarSystemBodyIds.OwningSystemId(bodyId, GalacticCatalog.Default);
        // An existing archive is left alone; replacing it would discard whatever it already holds,
        // such as its vessels.
        if (systemId == world.Galaxy.CurrentSystemId || world.Galaxy.DormantSystems.ContainsKey(systemId)) return;
        StoreDormant(world, systemId,
            SystemWithContent(systemId, world.SolarSystem.Scale, world.SolarSystem.TerrainGeneration),
            new(), world.SimTime, world.Galaxy.UniverseTimeOffset);
    }

    /// <summary>Every world always carries Sol and its home system, even before
    /// the player has visited one; a missing one is archived at the offset
    /// <paramref name="archiveOffset"/> gives it.</summary>
    private static void RetainStellarContentArchives(
        WorldState world, Func<string, SolarSystem> systemFor, Func<string, PreciseTime> archiveOffset)
    {
        // If the home system is Sol, the second pass finds it already archived or current and
        // skips it.
        foreach (var systemId in new[] { "sol", world.Galaxy.HomeSystemId })
        {
            // The current system is live and must not also be archived.
            if (systemId == world.Galaxy.CurrentSystemId
                || world.Galaxy.DormantSystems.ContainsKey(systemId))
                continue;
            // Missing systems are archived empty of vessels and stamped at the current sim time.
            StoreDormant(world, systemId, systemFor(systemId), new List<Vessel>(),
                world.SimTime, archiveOffset(systemId));
        }
    }

    /// <summary>A fleet's public recipe travelling between simulations — an
    /// exact value copy of the formation's stored state.</summary>
    private static DormantFormationSnapshot FormationSnapshotOf(DormantFormation formation)
        => new()
        {
            Id = formation.Id,
            OriginLightYears = formation.OriginLightYears,
            ProperVelocity = formation.ProperVelocity,
            Epoch = formation.Epoch,
            StoredAt = formation.StoredAt,
            StoredAtUniverseOffset = formation.StoredAtUniverseOffset,
            DepartedSystemId = formation.DepartedSystemId,
            HasClearedDepartureBoundary = formation.HasClearedDepartureBoundary,
            CrossingShipSeconds = formation.CrossingShipSeconds,
            CrossingUniverseStart = formation.CrossingUniverseStart,
            StopAt = formation.StopAt,
            ArrivalCheckedUntil = formation.ArrivalCheckedUntil,
        };

    /// <summary>The saveable relativity state, or null for a world that never
    /// left rest: the current offset zero, no transit, no archive offset away
    /// from epoch and no system clock epoch — the ordinary case, where files
    /// stay binding-free.</summary>
    private static SavedRelativity? RelativityOf(WorldState world)
    {
        var galaxy = world.Galaxy;
        // Ordinal keys keep system-id lookups independent of culture.
        var offsets = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
        var clocks = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
        var hasAwayOffset = false;
        foreach (var (id, archive) in galaxy.DormantSystems)
        {
            offsets[id] = archive.StoredAtUniverseOffset;
            // A single archive stored away from offset zero is enough to make the relativity state
            // worth saving.
            hasAwayOffset |= !archive.StoredAtUniverseOffset.IsZero;
            // A never-built archive carries no clock of its own, so it adds nothing here.
            if (!archive.IsSystemBuilt) continue;
            // Only non-zero epochs are recorded. An absent entry therefore means a zero clock
            // epoch.
            if (!archive.System.ClockEpoch.IsZero) clocks[id] = archive.System.ClockEpoch;
        }

        var hasClock = !world.SystemClockEpoch.IsZero || clocks.Count > 0;
        // Null is returned only when every field is at rest. Offsets and clocks are gathered for
        // every archive beforehand, so a single non-zero entry saves the whole set.
        if (galaxy.UniverseTimeOffset.IsZero
            && galaxy.InterstellarVessels.Count == 0
            && !hasAwayOffset
            && !hasClock)
            return null;
        return new SavedRelativity
        {
            UniverseTimeOffset = galaxy.UniverseTimeOffset,
            TransitProperVelocity = galaxy.TransitProperVelocity,
            TransitDepartureSimTime = galaxy.TransitDepartureSimTime,
            TransitDepartureUniverseTime = galaxy.TransitDepartureUniverseTime,
            ArchiveOffsets = offsets,
            SystemClockEpoch = world.SystemClockEpoch,
            ArchiveClockEpochs = clocks,
            FrameOriginRemainderLightYears = galaxy.PreciseFrameOriginLightYears.Lo,
        };
    }
}
