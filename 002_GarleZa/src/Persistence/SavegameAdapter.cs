/*
 * Turns a live WorldState into a Savegame record, covering its own vessels and those held in peer
 * active worlds, dormant star systems and dormant formations. The public ToSavegame stamps each
 * live vessel with a timeline time and passes the work to the internal overload. That overload
 * filters and snapshots vessels and collects their ids. It then uses those ids to choose the
 * active vessel, drop ropes and navigation targets that point at unsaved vessels, and decide which
 * interstellar states to keep. It gathers terrain edits from every distinct solar system, and
 * ActiveSystemSaveSources finishes the record when several systems are being saved. Smaller
 * helpers convert incidents in both directions, copy the survey, decide automation from a save,
 * capture cheats, relaunch from the pad and resolve the launch star system.
 */
using System.Numerics;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Career = GarleZa.Core.Career;
using Sim = GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    // Launch-pad cleanup margins shared by new campaigns, relaunches, follow-up
    // launches, and the Playtest pad routines. Keep them named here so the
    // Builder, title screen, and live engine cannot drift onto different pad
    // bookkeeping while describing the same validated footprint.
    public const double LaunchPadCleanupRadius = 30.0;
    public const double LaunchPadCleanupHeightAbove = 2000.0;
    public const double LaunchPadCleanupDepthBelow = 30.0;
    const double SharedLaunchClearanceMetres = 5.0;
    /// <summary>
    /// Settling steps are 1/60 s long, so SpringSettleMaxSteps of 240 spans four seconds of
    /// simulated time.
    /// </summary>
    const double SpringSettleStepSeconds = 1.0 / 60.0;
    const int SpringSettleMaxSteps = 240;
    const int SpringSettleQuietSteps = 10;
    const double SpringSettleQuietSpeed = 0.02;
    const double SpringSettleQuietSpin = 0.01;
    const double LaunchSupportEpsilonMetres = 1e-6;
    const string LaunchIdPrefix = "v_launch_";

    // v0.56 replaces six independent rejection paths with one continuation
    // window. Long enough for ordinary journeys; capped so disk plus transient
    // memory remains predictable in pathological/long-running scenarios.
    internal const int MaximumNetworkJourneySystems = 256;

    /// <summary>
    /// Builds one source per live vessel and falls back to world.SimTime when a vessel's
    /// TimelineTime is NaN, so a vessel with no timeline in a world at SimTime 120 is saved at 120.
    /// It forwards with crew seeding on and without root provenance ownership, and no peer worlds
    /// or external dormant systems.
    /// </summary>
    public static Savegame ToSavegame(
        WorldState world, string name, string startBodyId, GridBlueprint launchBlueprint,
        string? startStructureId = null, bool includeDebris = false)
    {
        var sources = new List<SaveVesselSource>(world.Vessels.Count);
        foreach (var vessel in world.Vessels)
            sources.Add(new SaveVesselSource(world, vessel,
                double.IsNaN(vessel.TimelineTime) ? world.SimTime : vessel.TimelineTime));
        return ToSavegame(
            world, sources, world.RopePairs, name, startBodyId, launchBlueprint,
            startStructureId, includeDebris, seedCrew: true,
            rootOwnsProvenance: false);
    }

    /// <summary>
    /// Main save builder. Sources may come from several worlds, and each one supplies its own world
    /// for crew seeding and the automation check. When vesselSnapshots is false, no VesselSnapshot
    /// is written, but ids are still collected so the active id, ropes, nav target and interstellar
    /// states resolve the same way.
    /// </summary>
    internal static Savegame ToSavegame(
        WorldState world, IReadOnlyList<SaveVesselSource> sources,
        IReadOnlyList<RopePair> ropes, string name, string startBodyId,
        GridBlueprint launchBlueprint, string? startStructureId, bool includeDebris,
        bool seedCrew, IReadOnlyList<WorldState>? activeWorlds = null,
        bool rootOwnsProvenance = false,
        IReadOnlyDictionary<string, DormantStellarSystem>? externalDormantSystems = null,
        bool vesselSnapshots = true)
    {
        // A null result means single-world saving. The world's own dormant systems are then used,
        // and rope deduplication below is turned off.
        var savedSystemSources = ActiveSystemSaveSources.Create(
            world, sources, activeWorlds, externalDormantSystems);
        IReadOnlyDictionary<string, DormantStellarSystem> saveDormantSystems =
            savedSystemSources?.DormantSystems ?? world.Galaxy.DormantSystems;

        var vessels = new List<VesselSnapshot>();
        var savedIds = new HashSet<string>();
        string? firstSavedId = null;
        // Bridged alongside snapshots so the active-fallback can resolve
        // through ResolveActiveVessel; a snapshot doesn't carry kind/crew/
        // hasParts, so reading them back would hide those signals.
        var savedVessels = new List<Vessel>();
        foreach (var source in sources)
        {
            var v = source.Vessel;
            if (!includeDebris && !VesselKindPolicy.IsPersistent(v)) continue;   // transient — regenerates with the world
            if (!VesselValidity.IsValid(v))
                continue;                              // non-finite state would serialise to null and fail the load
            // Seeding runs again only when the blueprint object has changed since the last seed.
            // Recording the blueprint afterwards makes repeated saves of the same vessel skip it,
            // and this mutates the live vessel.
            if (seedCrew && !ReferenceEquals(v.CrewSeededBlueprint, v.Blueprint))
            {
                CrewSeats.SeedIfNeeded(v, source.World);
                v.CrewSeededBlueprint = v.Blueprint;
            }
            if (vesselSnapshots)
                vessels.Add(SnapshotOf(
                    v, Career.ProgramPolicy.Allows(
                        source.World.Progression, Career.ProgramCapability.FlightAutomation),
                    source.TimelineTime,
                    source.World.Galaxy.CurrentSystemId));
            savedIds.Add(v.Id);
            // The first vessel kept in any pass becomes the last-resort active id.
            firstSavedId ??= v.Id;
            savedVessels.Add(v);
        }

        foreach (var (systemId, system) in saveDormantSystems)
        foreach (var v in system.Vessels)
        {
            if (!includeDebris && !VesselKindPolicy.IsPersistent(v)) continue;   // mirror the main pass — debris dies at the hangar
            if (!VesselValidity.IsValid(v)) continue;

            if (vesselSnapshots)
                vessels.Add(SnapshotOf(
                    v,
                    Career.ProgramPolicy.Allows(world.Progression, Career.ProgramCapability.FlightAutomation),
                    double.IsNaN(v.TimelineTime) ? system.StoredAtSimTime : v.TimelineTime,
                    systemId));
            savedIds.Add(v.Id);
            firstSavedId ??= v.Id;
        }

        // Coupled formation kernels are dormant state too, but the global v4
        // system scan above cannot see them. Persist each non-empty formation
        // with its own final local state; losing a member here would make the
        // authoritative truss over-carry an endpoint that no save can restore.
        var savedFormations = new List<DormantFormationSnapshot>();
        foreach (var formation in world.Galaxy.DormantFormations.Values)
        {
            bool saved = false;
            foreach (var v in formation.Vessels)
            {
                if (!includeDebris && !VesselKindPolicy.IsPersistent(v)) continue;
                if (!VesselValidity.IsValid(v)) continue;
                if (vesselSnapshots)
                    vessels.Add(SnapshotOf(
                        v,
                        Career.ProgramPolicy.Allows(world.Progression, Career.ProgramCapability.FlightAutomation),
                        double.IsNaN(v.TimelineTime) ? world.SimTime : v.TimelineTime,
                        world.Galaxy.CurrentSystemId,
                        world.SolarSystem.Sun.Id,
                        formation.Id));
                savedIds.Add(v.Id);
                firstSavedId ??= v.Id;
                saved = true;
            }
            // A formation whose members were all filtered out is not saved at all.
            if (saved) savedFormations.Add(FormationSnapshotOf(formation));
        }

        var activeId = world.ActiveVesselId;
        if (world.Vessels.Count == 0 && world.Galaxy.InterstellarVessels.Count == 0)
            // Relaunch cleanup routinely owns the only scenic vessel and moves it into
            // the replacement save. That must be a genuinely empty transition, not the
            // old string.Empty->StartBody coercion or an impossible nonempty->empty
            // diagnostic. No runtime entity remains, so no final active id is recorded.
            activeId = "";
        else if (!savedIds.Contains(activeId))
        {
            // Fallback order: the preferred main-pass vessel, then the first id saved in any pass,
            // then the empty string when nothing was saved.
            activeId = VesselKindPolicy.PreferredActiveFallback(savedVessels)?.Id ?? firstSavedId ?? "";
        }

        // Ropes whose two endpoints straddle the now-saved set are dropped — a restored one could
        // only fail to resolve a vessel. debris-era ropes (debris dies at the hangar) go too.
        var ropePairs = new List<RopePair>();
        // Local and dormant layers can briefly meet at structural endpoints across a boundary. In
        // v4 an exact pin is one relation stored in its lower-sort local owner, so deduplicate the
        // explicit complete endpoint identity before writing. Old-format/test callers outside the
        // galaxy retain their original snapshot identity behavior.
        var ropeIds = new HashSet<(string, string, string, string)>();
        // These are declared here so the local CollectBodyState can capture them. They are
        // assigned just before its first call, which keeps definite assignment valid.
        List<CraterRecord> craters;
        List<DigRecord> digs;
        List<MaterialEditRecord> materialEdits;
        // Keeps a rope only when both endpoint vessels were saved, and copies it. In multi-system
        // saves the set Add returns false for an endpoint tuple already seen, so the first
        // occurrence wins and later layers cannot write it twice.
        void SaveRopes(IReadOnlyList<RopePair> pairs)
        {
            foreach (var pair in pairs)
                if (savedIds.Contains(pair.VesselIdA) && savedIds.Contains(pair.VesselIdB)
                    && (savedSystemSources == null || ropeIds.Add((
                        pair.VesselIdA, pair.PartInstanceIdA,
                        pair.VesselIdB, pair.PartInstanceIdB))))
                    ropePairs.Add(new RopePair(pair));
        }
        // Copies every body's craters, digs and material edits into records. Dig depth lists are
        // copied into new lists, so terrain changes after the save do not alter it.
        void CollectBodyState(SolarSystem bodySystem)
        {
            foreach (var body in bodySystem.Bodies)
            {
                foreach (var crater in body.Craters)
                    craters.Add(new CraterRecord
                    {
	                    BodyId = body.Id,
	                    CentreAngle = crater.CentreAngle,
	                    HalfWidthRad = crater.HalfWidthRad,
	                    DepthMetres = crater.DepthMetres,
                    });
                foreach (var dig in body.Digs)
                    digs.Add(new DigRecord
                    {
	                    BodyId = body.Id,
	                    StartAngle = dig.StartAngle,
	                    StepRad = dig.StepRad,
	                    DepthsMetres = new List<double>(dig.DepthsMetres),
                        VoidRoofDepths = dig.VoidRoofDepths is { } roofs
                            ? new List<double>(roofs) : null,
                        VoidFloorDepths = dig.VoidFloorDepths is { } floors
                            ? new List<double>(floors) : null,
                        VoidBands = SnapshotBands(dig),
                    });
                var edits = body.SnapshotMaterialEdits();
                // A body with no material edits adds no record, rather than adding one with an
                // empty chunk list.
                if (edits.Length != 0)
                {
                    var chunks = new List<MaterialEditChunkRecord>(edits.Length);
                    for (int i = 0; i < edits.Length; i++)
                    {
                        var chunk = edits[i];
                        // Each sample is packed into three bytes: the low byte of the index, the
                        // high byte, then the density. Index 531 with density 7 gives 19, 2, 7.
                        // The buffer is then Base64-encoded.
                        var raw = new byte[chunk.SampleIndices.Length * 3];
                        for (int j = 0; j < chunk.SampleIndices.Length; j++)
                        {
                            ushort index = chunk.SampleIndices[j];
                            raw[j * 3] = (byte)index;
                            raw[j * 3 + 1] = (byte)(index >> 8);
                            raw[j * 3 + 2] = chunk.Densities[j];
                        }
                        chunks.Add(new MaterialEditChunkRecord
                        {
                            X = chunk.X, Y = chunk.Y,
                            SamplesBase64 = Convert.ToBase64String(raw),
                        });
                    }
                    materialEdits.Add(new MaterialEditRecord { BodyId = body.Id, Chunks = chunks });
                }
            }
        }
        // Ropes are gathered in this order: the caller's list, then peer worlds, dormant systems
        // and formations. With deduplication active, an endpoint pair that shows up in several
        // layers keeps the copy from the earliest one.
        SaveRopes(ropes);
        if (savedSystemSources != null)
        {
            foreach (var peer in savedSystemSources.Worlds) SaveRopes(peer.RopePairs);
        }
        foreach (var system in saveDormantSystems.Values) SaveRopes(system.RopePairs);

        foreach (var formation in world.Galaxy.DormantFormations.Values)
            SaveRopes(formation.RopePairs);

        var contactExclusions = ContactExclusionsOf(
            world, savedSystemSources?.Worlds, savedIds);

        // Body navigation only makes sense when the saved body still exists in this install. If not,
        // NEITHER the body nor the NavTargetVesselId may survive: a surviving vessel id with null
        // NavTargetBodyId would otherwise be restored into a revived body-nav selection.
        string? navBodyId = world.NavTargetBodyId;
        if (navBodyId != null && world.SolarSystem.TryById(navBodyId) == null) navBodyId = null;
        // A vessel nav target is kept only when there is no body target and the vessel itself was
        // saved.
        string? navVesselId = navBodyId == null && world.NavTargetVesselId != null && savedIds.Contains(world.NavTargetVesselId)
            ? world.NavTargetVesselId : null;

        var savedInterstellars = new List<InterstellarVesselSnapshot>();
        // Interstellar states are kept only for saved vessels. Position is evaluated at the
        // current SimTime and that same time is written as the epoch, so a reload can extrapolate
        // from the captured point.
        foreach (var state in world.Galaxy.InterstellarVessels.Values)
        {
            if (!savedIds.Contains(state.VesselId)) continue;
            savedInterstellars.Add(new InterstellarVesselSnapshot
            {
                VesselId = state.VesselId,
                DepartedSystemId = state.DepartedSystemId,
                PositionLightYears = state.PositionAt(world.SimTime),
                VelocityMetresPerSecond = state.VelocityMetresPerSecond,
                EpochSimTime = world.SimTime,
                HasClearedDepartureBoundary = state.HasClearedDepartureBoundary,
            });
        }

        // The stellar target survives only when neither a body nor a vessel target is set. The
        // cruise speed below is written only if it is finite.
        var st = navBodyId == null && navVesselId == null
            ? world.StellarTarget : null;
        var contentMods = world.ContentMods;

        craters = new List<CraterRecord>();
        digs = new List<DigRecord>();
        materialEdits = new List<MaterialEditRecord>();
        // The root system is collected first. Peer worlds that are the root world, and dormant
        // systems that are unbuilt or share the root's SolarSystem object, are skipped so that no
        // body is collected twice.
        CollectBodyState(world.SolarSystem);
        if (savedSystemSources != null)
        {
            foreach (var peer in savedSystemSources.Worlds)
                if (!ReferenceEquals(peer, world)) CollectBodyState(peer.SolarSystem);
        }
        foreach (var system in saveDormantSystems.Values)
            if (system.IsSystemBuilt && !ReferenceEquals(
                    system.System, world.SolarSystem)) CollectBodyState(system.System);

        // Most collections are copied into new lists or dictionaries. Cheats and per-player cheats
        // are left empty in story mode, shared rules are stored only when they differ from the
        // default, and any mode other than story, training or assignment is written as "sandbox".
        var result = new Savegame
        {
	            SchemaVersion = 101,
	            Name = name,
	            StartBodyId = startBodyId,
	            SolarSystemScale = world.SolarSystem.LengthScale,
                TerrainGeneration = world.SolarSystem.TerrainGeneration,
	            StartStructureId = startStructureId,
            SimTime = world.SimTime,
            EpochSimTime = world.EpochSimTime,
            GravityModel = world.GravityModelInitialized
                ? world.GravityModel : (GravityModel?)null,
            BodyEphemeris = world.CaptureBodyDynamics(),
            GravityMultipliers = world.CaptureGravityMultipliers(),
	            ActiveVesselId = activeId,
	            Vessels = vessels,
	            LaunchBlueprint = launchBlueprint,
	            NavTargetBodyId = navBodyId,
	            NavTargetLagrange = world.Navigation.LagrangeTarget,
	            CurrentStarSystemId = world.Galaxy.CurrentSystemId,
	            HomeStarSystemId = world.Galaxy.HomeSystemId,
	            SystemFingerprints = FingerprintsOf(world),
	            NavTargetStarSystemId = st?.StarSystemId,
	            NavTargetStarObjectId = st?.ObjectId,
	            NavTargetStarCruiseSpeed = st != null && double.IsFinite(world.StellarCruiseSpeed)
	                ? world.StellarCruiseSpeed : null,
	            InterstellarVessels = savedInterstellars,
                DormantFormations = savedFormations,
                Relativity = RelativityOf(world),
	            NavTargetVesselId = navVesselId,
	            SharedRules = world.SharedRules.IsDefault ? null : world.SharedRules.Copy(),
	            Cheats = world.Progression.IsStory ? null : CheatsOf(world),
                // future default joiners follow the host in story; private test/
                // training keys are meaningful only on their captured machine.
	            PlayerCheats = world.Progression.IsStory
	                ? new Dictionary<string, Sim.WorldCheats>()
	                : new Dictionary<string, Sim.WorldCheats>(
	                    world.PlayerCheats, StringComparer.Ordinal),
	            ColonySharing = world.ColonySharing,
                MissionStates = world.MissionStates,
                // Remote Contact mod load order is world state: named-mission acceptance
                // and prestige must keep function dispatch after save/load.
                RequiredMods = contentMods,
	            RopePairs = ropePairs,
	            ContactExclusions = contactExclusions,
                ActiveProgram = Career.ProgramPolicy.Allows(
                    world.Progression, Career.ProgramCapability.FlightAutomation)
                    ? EncodeAutomation(world.ActiveScript, null) : null,
                Incidents = IncidentsToSnapshots(world),
                VesselsLost = world.Incidents.VesselsLost,
                CrewDeaths = world.Incidents.CrewDeaths,
                Craters = craters,
	            Digs = digs,
                MaterialEdits = materialEdits,
	            Mode = world.Progression.Mode switch
	            {
	                GameMode.Story => "story",
	                GameMode.Training => "training",
                GameMode.Assignment => "assignment",
                _ => "sandbox",
            },
            // v1 could not record science keys; v2 records the authoritative classroom log.
            CareerVersion = world.Progression.IsStory ? 2 : 0,
            VehicleBalance = world.Progression.VehicleBalance == VehicleBalance.Forgiving
                ? "forgiving" : "standard",
            PlantedFlags = new List<PlantedFlag>(world.PlantedFlags),
            FlagPictures = WornFlagPictures(world),
            NextCrewOrdinal = world.NextCrewOrdinal,
            NextFlagOrdinal = world.NextFlagOrdinal,
            CrewOwners = new Dictionary<string, string>(world.CrewOwners),
            PartOwners = new Dictionary<string, string>(world.PartOwners),
            PlayerNames = new Dictionary<string, string>(world.PlayerNames),
            NextLaunchOrdinal = world.NextLaunchOrdinal,
            CollectedRocks = CollectedRocksToRecords(world),
            DroppedRocks = DroppedRocksWithThrown(world),
            NextRockOrdinal = world.NextRockOrdinal,
            Survey = SurveyCopy(world.Survey),
            ColonyStocks = world.ColonyStocks.Snapshot(),
            RecoveredCrafts = CaptureRecoveredCrafts(world),
            NextRecoveredServiceRevision = world.NextRecoveredServiceRevision,
            ResearchXp = world.Progression.ResearchXp,
            Program = ProgramSave.Capture(world.Progression.Program),
            AssignmentDisqualified = world.Progression.AssignmentDisqualified,
            LaunchCount = world.Progression.LaunchCount,
            WorldInitialized = true,
            UnlockedPartIds = new List<string>(world.Progression.UnlockedPartIds),
            UnlockedPartChoices = new List<PartChoice>(world.Progression.UnlockedPartChoices),
            // Flight tasks learned from the Nav Guide — without these an aborted reload would
            // re-teach what the player already finished.
            EarnedBadgeIds = new List<string>(world.Progression.EarnedBadgeIds),
            SeenGuidanceStepIds = new List<string>(world.Progression.SeenGuidanceStepIds),
            LandedBodyIdsByCrewId = CrewLandingsToSnapshot(world),
            DiscoveryKeys = new List<string>(world.Progression.DiscoveryKeys),
            ClosestApproachMetresByBodyId = new Dictionary<string, double>(
                world.Progression.ClosestApproachMetresByBodyId),
            AcceptedMissionId = world.Progression.AcceptedMissionId,
            LandedBodyIds = new List<string>(world.Progression.LandedBodyIds),
        };

        // In multi-system saves the assembled record is handed over for completion, with
        // rootOwnsProvenance passed through.
        if (savedSystemSources != null)
            return savedSystemSources.Complete(result, rootOwnsProvenance);
        return result;
    }

    /// <summary>
    /// Stores each incident kind as its enum name so it can be read back by name.
    /// </summary>
    static List<WorldIncidentSnapshot> IncidentsToSnapshots(WorldState world)
    {
        var result = new List<WorldIncidentSnapshot>(world.Incidents.Entries.Count);
        foreach (var incident in world.Incidents.Entries)
            result.Add(new WorldIncidentSnapshot
            {
                Id = incident.Id,
                EvalTime = incident.EvalTime,
                VesselName = incident.VesselName,
                Kind = incident.Kind.ToString(),
                BodyId = incident.BodyId,
                BodyName = incident.BodyName,
            });
        return result;
    }

    /// <summary>
    /// Kind names are parsed case-insensitively. An unknown or empty kind becomes Destroyed rather
    /// than failing the load.
    /// </summary>
    static List<WorldIncident> SnapshotsToIncidents(IReadOnlyList<WorldIncidentSnapshot> snapshots)
    {
        var result = new List<WorldIncident>(snapshots.Count);
        foreach (var s in snapshots)
            result.Add(new WorldIncident
            {
                Id = s.Id,
                EvalTime = s.EvalTime,
                VesselName = s.VesselName,
                Kind = Enum.TryParse<WorldIncidentKind>(s.Kind, ignoreCase: true, out var kind)
                    ? kind : WorldIncidentKind.Destroyed,
                BodyId = s.BodyId,
                BodyName = s.BodyName,
            });
        return result;
    }

    /// <summary>
    /// Returns a fresh ResourceSurvey filled by CopyFrom, so the save holds its own instance
    /// instead of the live one.
    /// </summary>
    static ResourceSurvey SurveyCopy(ResourceSurvey survey)
    {
        var result = new ResourceSurvey();
        result.CopyFrom(survey);
        return result;
    }

    /// <summary>
    /// A non-story save with no Program allows automation outright, and a story save with no
    /// Program denies it. Otherwise the program is restored and its economy decides whether
    /// FlightAutomation research is available.
    /// </summary>
    static bool AutomationAllowed(Savegame save)
    {
        if (save.Mode != "story" && save.Program == null)
            return true;
        var program = save.Program;
        return program != null && Career.ProgramResearch.IsCapabilityAvailable(
            program.Rules, program.Restore().Economy,
            Career.ProgramCapability.FlightAutomation, null);
    }

    /// <summary>
    /// Returns null both in story mode and when the captured cheats are none, so such saves carry
    /// no cheat block.
    /// </summary>
    static Sim.WorldCheats? CheatsOf(WorldState world)
    {
        if (world.Progression.IsStory) return null;
        var cheats = Sim.WorldCheats.Capture(world);
        if (!cheats.IsNone) return cheats;
        return null;
    }

    /// <summary>
    /// Convenience overload that discards the pad suit clearance result.
    /// </summary>
    public static Savegame RelaunchFromPad(
        Savegame previous, GridBlueprint launchBlueprint, string? startBodyId = null,
        IReadOnlySet<string>? protectedVesselIds = null)
    {
        return RelaunchFromPad(previous, launchBlueprint, startBodyId, protectedVesselIds, out _);
    }

    /// <summary>
    /// Relaunches by calling LaunchNewRocket with no live world and a search for a free pad spot
    /// enabled, then splits the result into the save and the suits cleared from the pad.
    /// </summary>
    public static Savegame RelaunchFromPad(
        Savegame previous, GridBlueprint launchBlueprint, string? startBodyId,
        IReadOnlySet<string>? protectedVesselIds, out PadSuitClearance padSuits)
    {
        var launched = LaunchNewRocket(
            previous, launchBlueprint, startBodyId, null, protectedVesselIds,
            liveWorld: null, seekFreePadSpot: true);
        padSuits = launched.PadSuits;
        return launched.Save;
    }

    /// <summary>
    /// Picks the star system a launch from bodyId belongs to. When the current system is the home
    /// system, home is returned whatever the body is.
    /// </summary>
    internal static string LaunchSystemOf(Savegame previous, string bodyId)
    {
        if (previous.CurrentStarSystemId == previous.HomeStarSystemId)
            return previous.HomeStarSystemId;
        string? localId = StarSystemBodyIds.LocalId(bodyId);
        // The system id is the body id minus its local id and one separator character, so
        // "abc.moon" with local id "moon" gives length 8-4-1=3, which is "abc". A body with no
        // local id counts as "sol".
        string systemId = localId == null
            ? "sol" : bodyId.Substring(0, bodyId.Length - localId.Length - 1);
        // The derived system is used only when it matches the current system. Otherwise the launch
        // falls back to the home system.
        return systemId == previous.CurrentStarSystemId ? systemId : previous.HomeStarSystemId;
    }
}
