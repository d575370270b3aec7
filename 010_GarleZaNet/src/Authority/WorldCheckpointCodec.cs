/*
 * Converts a WorldState to and from a versioned binary checkpoint section, and rejects malformed
 * input when reading. Encode and TryDecode wrap WriteSection and ReadSection, which must write and
 * read fields in exactly the same order. Object-valued fields such as navigation, scripts and fuel
 * transfers pass through the shared CheckpointReferences table as integer handles, while vessels,
 * owner tables, the galactic frame and program data go to sibling codecs. The writer picks a
 * version from what the world holds, and the reader uses that version, back to 6, to decide which
 * optional blocks follow. Decode errors raised as InvalidDataException or ArgumentException come
 * back from TryDecode as false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

#nullable enable

namespace GarleZa.Net.Authority;

internal static class WorldCheckpointCodec
{
    /// <summary>
    /// First int of every world section; a mismatch rejects the read before the version is
    /// examined.
    /// </summary>
    private const int Magic = 0x57434652;
    /// <summary>
    /// Each constant is the first version that carries a block. Even versions are written without
    /// the galactic frame and odd ones with it, so ReadSection decides whether that frame follows
    /// by checking the version's parity.
    /// </summary>
    private const int FreeEvaPartsVersion = 10;
    private const int SurveyVersion = 12;
    private const int HingeVersion = 14;
    private const int CheatsVersion = 16;
    private const int ColonyVersion = 18;
    private const int CompactVersion = 20;
    private const int CompactOwnersVersion = 22;
    private const int OwnersGalaxyVersion = 23;
    private const int CompactProgramVersion = 24;
    private const int ProgramGalaxyVersion = 25;
    private const int CompactServiceSequenceVersion = 26;
    private const int ServiceSequenceGalaxyVersion = 27;
    private const int CompactCommNetworkVersion = 28;
    /// <summary>
    /// Newest version: galactic frame plus comm network. WriteSection emits it only when both
    /// apply.
    /// </summary>
    private const int Version = 29;
    /// <summary>
    /// Passed to LargeCount when reading the vessel count.
    /// </summary>
    private const int MinimumVesselBytes = 16;

    internal static readonly string[] CapturedMembers =
    [
        "ActiveScript", "_activeVesselId", "AscentHoldDirection",
        "BackgroundFuelTransfers", "DockSuppressionUntil", "EpochSimTime",
        "EvaBoardBlocked", "EvaBoardCandidate", "FreeEvaParts",
        "FlightGuidanceCompletedStepIds", "FuelTransfer", "ImpactsAwaitAuthority",
        "IndestructibleParts",
        "InfiniteFuel", "InfiniteOxygen", "Navigation", "NoGravity",
        "NoHeatDamage", "NoScorchMarks", "OrbitTapWarpTargetEvalTime",
        "OrbitTapWarpTargetPrimaryId", "OrbitTapWarpTargetPrimaryRel",
        "RailsHazardAlerts", "RockGrabCandidate", "RopePairs",
        "ScenarioDiscoveryBodyIds", "ScenarioDiscoveryMissionId",
        "ScenarioDiscoverySourceBodyId", "SharedWorld", "SimTime",
        "ThrownRocks", "TimeScale", "VesselCollisionSuppressionUntil",
        "VesselContactPartExclusions", "VesselPassThroughPairs",
        "VesselIdSalt", "_lastResolvedActive", "_vessels",
        "SpawnIds", "CollectedRockCells", "CrewOwners", "DroppedRocks",
        "Incidents", "LandedBodyIdsByCrewId",
        "MissionStates", "NextCrewOrdinal", "NextFlagOrdinal",
        "NextLaunchOrdinal", "NextRockOrdinal", "PartOwners",
        "PlayerNames", "PlantedFlags", "Progression",
        "SharedRules", "ClearDebrisInProgress", "ClearDebrisPlannedCount",
        "ClearDebrisRemovedCount", "_clearDebrisActive",
        "_clearDebrisCursor", "_clearDebrisPending", "Galaxy",
        "RevealDeposits", "Survey", "UnlimitedResources", "_playerCheats",
        "_anyPlayerCheats", "_colonySharing", "ColonyStocks",
        "_recoveredCrafts", "NextRecoveredServiceRevision"
    ];

    /// <summary>
    /// Builds one world section in a fresh writer and returns the finished bytes. A duplicate
    /// vessel id thrown by WriteSection is not caught here.
    /// </summary>
    internal static byte[] Encode(WorldState world, CheckpointReferences.Writer references)
    {
        var writer = new CheckpointBinary.Writer(4194304,
            "world", 524288);
        WriteSection(writer, world, references);
        return writer.Finish();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes,
        WorldState environment, CheckpointReferences.Reader references,
        out WorldState? world)
    {
        world = null;
        // Inputs under 8 bytes cannot hold the magic and version ints. The upper bound matches the
        // writer size used by Encode.
        if (bytes.Length < 8 || bytes.Length > 4194304)
            return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes,
                524288);
            var decoded = ReadSection(ref reader, environment, references);
            // Leftover bytes after a complete section count as a failure, so trailing data is
            // never silently ignored.
            if (!reader.Finished) return false;
            world = decoded;
            return true;
        }
        catch (InvalidDataException)
        {
            // Raised by ReadSection and the readers for bad magic, bad versions, bad counts and
            // unresolved references.
            return false;
        }
        catch (ArgumentException)
        {
            // Rehydration clocks etc. — a malformed world section must remain
            // a rejected client snapshot, never an exception in the pump.
            return false;
        }
    }

    internal static void WriteSection(CheckpointBinary.Writer w, WorldState s,
        CheckpointReferences.Writer refs)
    {
        // The legacy-frame decision selects both the version parity and whether
        // GalacticFrameCheckpointCodec.WriteSection runs near the end of this method.
        var useLegacyFrame =
            GalacticFrameCheckpointCodec.CanUseLegacyDefault(s);
        // The active vessel is resolved once and compared by reference below. It may or may not be
        // one of the entries in Vessels.
        var activeVessel = s.CheckpointActiveVessel();
        var commNetwork = s.SharedRules.CommNetwork;
        // Comm network forces the compact program layout. Otherwise it is used only when some
        // program, assignment, colony stock, recovered craft or service revision state exists.
        var compactProgram = commNetwork ||
            (s.Progression.Program != null || s.Progression.IsAssignment ||
                s.Progression.AssignmentDisqualified ||
                s.ColonyStocks.Count > 0 || s.RecoveredCrafts.Count > 0 ||
                s.NextRecoveredServiceRevision > 0);
        w.Int(Magic);
        // For example, with a legacy frame, comm network off and a non-null Program, the version
        // is 26. With no legacy frame and nothing program-related, it is 23.
        w.Int(useLegacyFrame
            ? commNetwork ? CompactCommNetworkVersion :
                compactProgram ? CompactServiceSequenceVersion
                : CompactOwnersVersion
            : commNetwork ? Version
            : compactProgram ? ServiceSequenceGalaxyVersion
            : OwnersGalaxyVersion);
        w.String(s.ActiveVesselId);
        w.LargeCount(s.Vessels.Count, "vessels");
        // Defaults to Vessels.Count, which marks an active vessel outside the list that is written
        // after the loop. It becomes -1 when there is no active vessel.
        var activeIndex = activeVessel == null ? -1 : s.Vessels.Count;
        var vesselIds = new HashSet<string>();
        for (var index = 0; index < s.Vessels.Count; index++)
        {
            var vessel = s.Vessels[index];
            // Duplicate ids are rejected here as well as on read, because the reader would fail on
            // them.
            if (!vesselIds.Add(vessel.Id))
                throw new InvalidDataException("Duplicate checkpoint vessel identity.");
            if (ReferenceEquals(activeVessel, vessel)) activeIndex = index;
            VesselCheckpointCodec.WriteSection(w, vessel, refs);
        }
        w.Int(activeIndex);
        // Writes the active vessel inline only when it was not found in the list. The reader
        // mirrors this by reading one extra vessel when the index equals the count.
        if (activeIndex == s.Vessels.Count)
            VesselCheckpointCodec.WriteSection(w, activeVessel!, refs);
        w.Int(refs.Register(s.Navigation));
        // These two ints are read back as the last two arguments of WorldState.CreateCheckpoint,
        // in this same order.
        w.Int(s.ClearDebrisPlannedCount);
        w.Int(s.ClearDebrisRemovedCount);
        w.Double(s.SimTime);
        w.Double(s.EpochSimTime);
        w.Double(s.TimeScale);
        WorldCheckpointValues.OptionalNumber(w, s.OrbitTapWarpTargetEvalTime);
        WorldCheckpointValues.OptionalVector(w, s.OrbitTapWarpTargetPrimaryRel);
        w.String(s.OrbitTapWarpTargetPrimaryId);
        WorldCheckpointValues.OptionalVector(w, s.AscentHoldDirection);
        w.String(s.VesselIdSalt);
        WorldCheckpointValues.Spawn(w, s.SpawnIds);
        w.Int(refs.Register(s.ActiveScript));
        w.Int(refs.Register(s.FuelTransfer));
        w.Count(s.BackgroundFuelTransfers.Count);
        foreach (var transfer in s.BackgroundFuelTransfers)
            w.Int(refs.Register(transfer));
        w.String(s.ScenarioDiscoveryMissionId);
        w.String(s.ScenarioDiscoverySourceBodyId);
        w.Bool(s.ScenarioDiscoveryBodyIds != null);
        if (s.ScenarioDiscoveryBodyIds != null)
            WorldCheckpointValues.List(w, s.ScenarioDiscoveryBodyIds,
                WorldCheckpointValues.Text);
        WorldCheckpointValues.StringSet(w, s.FlightGuidanceCompletedStepIds);
        w.Bool(s.InfiniteFuel); w.Bool(s.IndestructibleParts);
        w.Bool(s.ImpactsAwaitAuthority); w.Bool(s.InfiniteOxygen);
        w.Bool(s.NoGravity); w.Bool(s.NoHeatDamage); w.Bool(s.NoScorchMarks);
        w.Bool(s.SharedWorld); w.Bool(s.SharedRules.AllowDrills);
        w.Bool(s.SharedRules.AllowBombs); w.Bool(s.SharedRules.AllowTakeover);
        w.Bool(s.SharedRules.AllowTeleport); w.Bool(s.SharedRules.EveryoneCoHost);
        w.Double(s.SharedRules.DebrisLifetimeSeconds);
        // Always written with the owner-table codec, so every version this method emits is at
        // least CompactOwnersVersion.
        OwnerTableCheckpointCodec.WriteParts(w, s.PartOwners);
        OwnerTableCheckpointCodec.WriteCrew(w, s.CrewOwners);
        WorldCheckpointValues.LargeMap(w, s.DockSuppressionUntil,
            WorldCheckpointValues.Port, WorldCheckpointValues.Number,
            "dock suppressions");
        WorldCheckpointValues.LargeMap(w, s.VesselCollisionSuppressionUntil,
            WorldCheckpointValues.Text, WorldCheckpointValues.Number,
            "collision suppressions");
        WorldCheckpointValues.LargeMap(w, s.VesselContactPartExclusions,
            WorldCheckpointValues.Text,
            (writer, values) => WorldCheckpointValues.StringSet(writer, values),
            "contact exclusions");
        WorldCheckpointValues.LargeSet(w, s.VesselPassThroughPairs,
            WorldCheckpointValues.Text, "pass-through pairs");
        WorldCheckpointValues.LargeMap(w, s.RailsHazardAlerts,
            WorldCheckpointValues.Text, WorldCheckpointValues.Hazard,
            "hazard alerts");
        WorldCheckpointValues.LargeList(w, s.RopePairs, WorldCheckpointValues.Rope,
            "ropes");
        // Each nullable value is a presence bool followed by the value only when present.
        Nullable(w, s.EvaBoardCandidate, WorldCheckpointValues.Board);
        // A block whose reason is NoRoomForBag is written as absent, so it always restores as
        // null.
        Nullable(w, s.EvaBoardBlocked?.Reason ==
            EvaBoardBlockReason.NoRoomForBag ? null : s.EvaBoardBlocked,
            WorldCheckpointValues.Blocked);
        Nullable(w, s.RockGrabCandidate, WorldCheckpointValues.Grab);
        w.Int(s.NextCrewOrdinal); w.Int(s.NextFlagOrdinal);
        w.Int(s.NextLaunchOrdinal); w.Int(s.NextRockOrdinal);
        WorldCheckpointValues.LargeMap(w, s.LandedBodyIdsByCrewId,
            WorldCheckpointValues.Text,
            (writer, values) => WorldCheckpointValues.StringSet(writer, values),
            "landed crew");
        WorldCheckpointValues.LargeMap(w, s.CollectedRockCells,
            WorldCheckpointValues.Text,
            (writer, cells) => WorldCheckpointValues.LargeSet(
                writer, cells, WorldCheckpointValues.LongNumber,
                "collected rock cells"),
            "collected rock bodies");
        WorldCheckpointValues.LargeList(w, s.PlantedFlags, WorldCheckpointValues.Flag,
            "flags");
        WorldCheckpointValues.LargeList(w, s.DroppedRocks, WorldCheckpointValues.Dropped,
            "dropped rocks");
        WorldCheckpointValues.LargeList(w, s.ThrownRocks, WorldCheckpointValues.Thrown,
            "thrown rocks");
        WorldCheckpointValues.List(w, s.Incidents.Entries,
            WorldCheckpointValues.Incident);
        // CheckpointOrdinal is written right after the entries, then the totals. The reader skips
        // the totals for versions below 8.
        w.Int(s.Incidents.CheckpointOrdinal);
        w.Int(s.Incidents.VesselsLost);
        w.Int(s.Incidents.CrewDeaths);
        WorldCheckpointValues.Map(w, s.MissionStates, WorldCheckpointValues.Text,
            WorldCheckpointValues.Mission);
        // The compact flag passed here must match the one the reader derives from the version
        // (version >= CompactProgramVersion).
        WorldCheckpointValues.Progression(w, s.Progression, compactProgram);
        // Present only in odd versions, matching the parity choice made at the top of this method.
        if (!useLegacyFrame)
            GalacticFrameCheckpointCodec.WriteSection(w, s);
        w.Bool(s.FreeEvaParts);
        w.Bool(s.RevealDeposits);
        w.Bool(s.UnlimitedResources);
        WorldCheckpointValues.StringSet(w, s.Survey.SurveyedBodies);
        WorldCheckpointValues.Map(w, s.Survey.RevealedDeposits,
            WorldCheckpointValues.Text,
            (writer, values) => WorldCheckpointValues.StringSet(writer, values));
        WorldCheckpointValues.Map(w, s.Survey.SampledSectors,
            WorldCheckpointValues.Text, IntSet);
        // Normalized before writing, so the stored value equals what the reader produces after
        // normalizing it again.
        w.Double(SharedWorldRules.NormalizeMaxHingeSpeed(s.SharedRules.MaxHingeSpeedRadPerSec));
        w.Int(s.SharedRules.AllowedCheats.ToBits());
        var playerIds = new List<string>(s.PlayerCheats.Keys);
        // Sorting ordinally makes the byte output independent of dictionary enumeration order.
        playerIds.Sort(StringComparer.Ordinal);
        w.LargeCount(playerIds.Count, "player cheats");
        foreach (var playerId in playerIds)
        {
            w.String(playerId);
            w.Int(s.PlayerCheats[playerId].ToBits());
        }
        // The count is taken from Players.Count and the records from Records(). The reader expects
        // exactly that many owner records, each with at least one member.
        w.Count(s.ColonySharing.Players.Count);
        foreach (var (owner, colony, members) in s.ColonySharing.Records())
        {
            w.String(owner); w.String(colony); w.Count(members.Count);
            foreach (var member in members) w.String(member);
        }
        WorldCheckpointValues.LargeMap(w, s.PlayerNames, WorldCheckpointValues.Text,
            WorldCheckpointValues.Text, "player names");
        // Written only for versions 26 to 29, which are chosen exactly when compactProgram is
        // true.
        if (compactProgram)
            WorldCheckpointValues.WriteProgramInventory(w, s, refs);
        if (commNetwork)
            w.Bool(true);
    }

    /// <summary>
    /// Writer and reader pair for int sets, used for the sampled sectors in the survey block.
    /// </summary>
    private static void IntSet(CheckpointBinary.Writer w,
        HashSet<int> values) =>
        WorldCheckpointValues.Set(w, values, (writer, value) => writer.Int(value));

    private static HashSet<int> IntSet(ref CheckpointBinary.Reader r) =>
        WorldCheckpointValues.Set(ref r,
            static (ref CheckpointBinary.Reader reader) => reader.Int());

    /// <summary>
    /// Rebuilds the survey by replaying each stored entry through the Record methods, using a scope
    /// that resolves body ids against this world's solar system and the default galactic catalog.
    /// Sets are not assigned directly.
    /// </summary>
    private static void ReadSurvey(ref CheckpointBinary.Reader r, ResourceSurvey survey,
        SolarSystem system)
    {
        var scope = new ResourceSurvey.RecordScope
        {
            BodyOf = system.TryById,
            Galaxy = GalacticCatalog.Default
        };
        foreach (var bodyId in WorldCheckpointValues.StringSet(ref r))
            survey.RecordSurveyed(bodyId, scope);
        // Revealed deposits are stored as owner to body-id set, and each pair is recorded
        // individually.
        foreach (var (owner, bodies) in WorldCheckpointValues.Map(
            ref r, WorldCheckpointValues.Text, WorldCheckpointValues.StringSet))
            foreach (var bodyId in bodies)
                survey.RecordRevealed(owner, bodyId, scope);
        foreach (var (owner, sectors) in WorldCheckpointValues.Map(ref r,
            WorldCheckpointValues.Text, IntSet))
            foreach (var sector in sectors)
                survey.RecordSampled(owner, sector, scope);
    }

    internal static WorldState ReadSection(ref CheckpointBinary.Reader r,
        WorldState environment, CheckpointReferences.Reader refs)
    {
        // Called before any bytes are consumed, so a reference reader bound to another system
        // fails without advancing the reader.
        refs.RequireSystem(environment.SolarSystem);
        if (r.Int() != Magic) throw new InvalidDataException("Invalid world checkpoint schema.");
        var version = r.Int();
        // Accepts versions 6 to 29. Versions below 22 are never produced by WriteSection and are
        // readable only for older data.
        if (version is not (>= 6 and <= Version))
            throw new InvalidDataException("Invalid world checkpoint schema.");
        var activeId = r.RequiredString();
        var vesselCount = r.LargeCount(MinimumVesselBytes);
        // Capacity is capped at 1024, so a large declared count does not preallocate a huge list
        // before the vessels actually decode.
        var vessels = new List<Vessel>(Math.Min(vesselCount, 1024));
        var vesselIds = new HashSet<string>();
        for (var index = 0; index < vesselCount; index++)
        {
            var vessel = VesselCheckpointCodec.ReadSection(ref r, refs);
            if (!vesselIds.Add(vessel.Id))
                throw new InvalidDataException("Duplicate checkpoint vessel identity.");
            vessels.Add(vessel);
        }
        var activeIndex = r.Int();
        // The valid range is -1 (no active vessel) up to vesselCount (an extra inline vessel
        // follows). Anything else is rejected.
        if (activeIndex < -1 || activeIndex > vesselCount)
            throw new InvalidDataException("Invalid checkpoint active vessel reference.");
        var active = activeIndex == -1 ? null
            : activeIndex == vesselCount
                ? VesselCheckpointCodec.ReadSection(ref r, refs)
                : vessels[activeIndex];
        // Navigation is required, unlike the script and fuel-transfer handles below, which may
        // resolve to null.
        var navigation = refs.Resolve<PilotNavigationState>(r.Int()) ??
            throw new InvalidDataException("Missing world navigation.");
        // C# evaluates arguments left to right, so the two trailing r.Int() calls consume the
        // planned and then the removed debris counts, as written.
        var world = WorldState.CreateCheckpoint(environment, vessels, activeId,
            navigation, active, r.Int(), r.Int());
        world.SimTime = r.Double(); world.EpochSimTime = r.Double();
        world.TimeScale = r.Double();
        world.OrbitTapWarpTargetEvalTime = WorldCheckpointValues.OptionalNumber(ref r);
        world.OrbitTapWarpTargetPrimaryRel = WorldCheckpointValues.OptionalVector(ref r);
        world.OrbitTapWarpTargetPrimaryId = r.String();
        world.AscentHoldDirection = WorldCheckpointValues.OptionalVector(ref r);
        world.VesselIdSalt = r.RequiredString();
        world.SpawnIds = WorldCheckpointValues.Spawn(ref r);
        world.ActiveScript = refs.Resolve<IFlightAutomation>(r.Int());
        world.FuelTransfer = refs.Resolve<FuelTransfer>(r.Int());
        var transferCount = r.Count(4);
        for (var index = 0; index < transferCount; index++)
            world.BackgroundFuelTransfers.Add(refs.Resolve<FuelTransfer>(r.Int())
                ?? throw new InvalidDataException("Missing checkpoint background transfer."));
        world.ScenarioDiscoveryMissionId = r.String();
        world.ScenarioDiscoverySourceBodyId = r.String();
        world.ScenarioDiscoveryBodyIds = r.Bool() ?
            WorldCheckpointValues.List(ref r, WorldCheckpointValues.Text) : null;
        world.FlightGuidanceCompletedStepIds.UnionWith(
            WorldCheckpointValues.StringSet(ref r));
        world.InfiniteFuel = r.Bool(); world.IndestructibleParts = r.Bool();
        world.ImpactsAwaitAuthority = r.Bool();
        world.InfiniteOxygen = r.Bool(); world.NoGravity = r.Bool();
        world.NoHeatDamage = r.Bool(); world.NoScorchMarks = r.Bool();
        world.SharedWorld = r.Bool(); world.SharedRules.AllowDrills = r.Bool();
        world.SharedRules.AllowBombs = r.Bool(); world.SharedRules.AllowTakeover = r.Bool();
        world.SharedRules.AllowTeleport = r.Bool(); world.SharedRules.EveryoneCoHost = r.Bool();
        // The stored lifetime is normalized on read only. The writer stores the raw value.
        world.SharedRules.DebrisLifetimeSeconds =
            SharedWorldRules.NormalizeDebrisLifetime(r.Double());
        // Owner tables switched to the dedicated codec at CompactOwnersVersion. Older data stores
        // them as plain text-to-text maps.
        if (version >= CompactOwnersVersion)
        {
            Add(world.PartOwners, OwnerTableCheckpointCodec.ReadParts(ref r));
            Add(world.CrewOwners, OwnerTableCheckpointCodec.ReadCrew(ref r));
        }
        else
        {
            Add(world.PartOwners, WorldCheckpointValues.LargeMap(ref r,
                WorldCheckpointValues.Text, WorldCheckpointValues.Text, 8));
            Add(world.CrewOwners, WorldCheckpointValues.LargeMap(ref r,
                WorldCheckpointValues.Text, WorldCheckpointValues.Text, 8));
        }
        Add(world.DockSuppressionUntil, WorldCheckpointValues.LargeMap(ref r,
            WorldCheckpointValues.Port, WorldCheckpointValues.Number,
            CompactProgramVersion));
        Add(world.VesselCollisionSuppressionUntil, WorldCheckpointValues.LargeMap(
            ref r, WorldCheckpointValues.Text, WorldCheckpointValues.Number,
            SurveyVersion));
        Add(world.VesselContactPartExclusions, WorldCheckpointValues.LargeMap(ref r,
            WorldCheckpointValues.Text, WorldCheckpointValues.StringSet, 8));
        world.VesselPassThroughPairs.UnionWith(
            WorldCheckpointValues.LargeSet(ref r, WorldCheckpointValues.Text, 4));
        Add(world.RailsHazardAlerts, WorldCheckpointValues.LargeMap(ref r,
            WorldCheckpointValues.Text, WorldCheckpointValues.Hazard, 8));
        world.RopePairs.AddRange(WorldCheckpointValues.LargeList(
            ref r, WorldCheckpointValues.Rope, 8));
        world.EvaBoardCandidate = Nullable(ref r, WorldCheckpointValues.Board);
        world.EvaBoardBlocked = Nullable(ref r, WorldCheckpointValues.Blocked);
        world.RockGrabCandidate = Nullable(ref r, WorldCheckpointValues.Grab);
        world.NextCrewOrdinal = r.Int(); world.NextFlagOrdinal = r.Int();
        world.NextLaunchOrdinal = r.Int(); world.NextRockOrdinal = r.Int();
        Add(world.LandedBodyIdsByCrewId, WorldCheckpointValues.LargeMap(ref r,
            WorldCheckpointValues.Text,
            WorldCheckpointValues.StringSet, 8));
        Add(world.CollectedRockCells, WorldCheckpointValues.LargeMap(ref r,
            WorldCheckpointValues.Text,
            static (ref CheckpointBinary.Reader reader) => WorldCheckpointValues.LargeSet(
                ref reader, WorldCheckpointValues.LongNumber, 8), 8));
        world.PlantedFlags.AddRange(WorldCheckpointValues.LargeList(
            ref r, WorldCheckpointValues.Flag, 8));
        world.DroppedRocks.AddRange(WorldCheckpointValues.LargeList(
            ref r, WorldCheckpointValues.Dropped, 8));
        world.ThrownRocks.AddRange(WorldCheckpointValues.LargeList(
            ref r, WorldCheckpointValues.Thrown, 8));
        var incidents = WorldCheckpointValues.List(ref r,
            WorldCheckpointValues.Incident);
        world.Incidents.RestoreCheckpoint(incidents, r.Int());
        // Versions 6 and 7 end the incident block after the checkpoint ordinal, so totals keep
        // whatever state RestoreCheckpoint leaves.
        if (version >= 8) world.Incidents.RestoreTotals(r.Int(), r.Int());
        world.MissionStates = WorldCheckpointValues.Map(ref r,
            WorldCheckpointValues.Text, WorldCheckpointValues.Mission);
        WorldCheckpointValues.Progression(ref r, world.Progression,
            version >= CompactProgramVersion);
        // Odd versions carry a galactic frame. For example, version 23 reads the frame, while
        // version 22 is accepted only when both the current and home system ids are "sol".
        if (version % 2 != 0)
            GalacticFrameCheckpointCodec.ReadSection(ref r, world, environment);
        else if (environment.Galaxy.CurrentSystemId != "sol" ||
            environment.Galaxy.HomeSystemId != "sol")
            throw new InvalidDataException("Compact checkpoint has no stellar environment.");
        // Each block after this is gated by the first version that carries it. For older data the
        // world keeps the value it got from CreateCheckpoint and the defaults.
        if (version >= FreeEvaPartsVersion) world.FreeEvaParts = r.Bool();
        if (version >= SurveyVersion)
        {
            world.RevealDeposits = r.Bool();
            world.UnlimitedResources = r.Bool();
            ReadSurvey(ref r, world.Survey, world.SolarSystem);
        }
        if (version >= HingeVersion)
            world.SharedRules.MaxHingeSpeedRadPerSec =
                SharedWorldRules.NormalizeMaxHingeSpeed(r.Double());
        if (version >= CheatsVersion)
        {
            world.SharedRules.AllowedCheats = WorldCheats.FromBits(r.Int());
            var cheatCount = r.LargeCount(8);
            var cheats = new Dictionary<string, WorldCheats>(StringComparer.Ordinal);
            for (var index = 0; index < cheatCount; index++)
            {
                var playerId = r.RequiredString();
                var privileges = WorldCheats.FromBits(r.Int());
                // Entries with no privileges, or a player id seen twice, invalidate the
                // checkpoint. The dictionary uses ordinal comparison, so ids that differ only in
                // case stay distinct.
                if (privileges.IsNone || !cheats.TryAdd(playerId, privileges))
                    throw new InvalidDataException("Invalid checkpoint player cheats.");
            }
            // The table is built fully before being handed to the world, so a rejected entry
            // leaves the world's cheats unchanged.
            world.ReplacePlayerCheats(cheats);
        }
        if (version >= ColonyVersion)
            world.ColonySharing = ReadColonySharing(ref r);
        if (version >= CompactVersion)
            Add(world.PlayerNames, WorldCheckpointValues.LargeMap(ref r,
                WorldCheckpointValues.Text, WorldCheckpointValues.Text, 8));
        if (version >= CompactProgramVersion)
            WorldCheckpointValues.ReadProgramInventory(
                ref r, world, refs, version >= CompactServiceSequenceVersion);
        if (version >= CompactCommNetworkVersion)
            world.SharedRules.CommNetwork = r.Bool();
        // Runs last, after the mission table and everything after it have been read.
        foreach (var state in world.MissionStates)
        {
            // The dictionary key is the replication identity. Rehydrating a
            // mission under a different key would orphan it from the table
            // the live loop mutates, silently freezing its tasks.
            if (state.Key != state.Value.MissionId)
                throw new InvalidDataException("Checkpoint mission key mismatch.");
        }
        return world;
    }

    /// <summary>
    /// Rejects more than 1024 owners, a repeated owner, an empty member list or more than 32
    /// members, and any owner or member id that ColonySharing.ValidId refuses. The validated
    /// records are then passed to ColonySharing.From.
    /// </summary>
    private static ColonySharing ReadColonySharing(
        ref CheckpointBinary.Reader r)
    {
        var count = r.Count(4);
        if (count > 1024)
            throw new InvalidDataException("Invalid checkpoint colony sharing.");
        var records = new List<(string, string, IEnumerable<string>)>(count);
        var owners = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < count; index++)
        {
            var owner = r.RequiredString();
            var colony = r.String(4096);
            var memberCount = r.Count(4);
            if (memberCount == 0 ||
                memberCount > 32 ||
                !owners.Add(owner) || !ColonySharing.ValidId(owner))
                throw new InvalidDataException("Invalid checkpoint colony sharing.");
            var members = new string[memberCount];
            for (var member = 0; member < memberCount; member++)
            {
                members[member] = r.RequiredString();
                if (!ColonySharing.ValidId(members[member]))
                    throw new InvalidDataException(
                        "Invalid checkpoint colony sharing.");
            }
            records.Add((owner, colony, members));
        }
        return ColonySharing.From(records);
    }

    /// <summary>
    /// Paired with the reader overload below. The presence flag is always written, even when the
    /// value is null.
    /// </summary>
    private static void Nullable<T>(CheckpointBinary.Writer w, T? value,
        Action<CheckpointBinary.Writer, T> write) where T : class
    {
        w.Bool(value != null);
        if (value != null) write(w, value);
    }

    private static T? Nullable<T>(ref CheckpointBinary.Reader r,
        WorldCheckpointValues.ReadValue<T> read) where T : class =>
        r.Bool() ? read(ref r) : null;

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate key, and TryDecode turns that into a
    /// rejected checkpoint instead of letting a later entry overwrite an earlier one.
    /// </summary>
    private static void Add<K, V>(Dictionary<K, V> destination,
        Dictionary<K, V> values) where K : notnull
    {
        foreach (var value in values)
            destination.Add(value.Key, value.Value);
    }

    /// <summary>
    /// Same copy for the VersionedDictionary tables filled during ReadSection.
    /// </summary>
    private static void Add<K, V>(VersionedDictionary<K, V> destination,
        Dictionary<K, V> values) where K : notnull
    {
        foreach (var value in values)
            destination.Add(value.Key, value.Value);
    }
}
