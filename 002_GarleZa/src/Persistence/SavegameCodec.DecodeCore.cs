using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Encodes a <see cref="Savegame"/> to a versioned JSON document and decodes one back. Decoding
/// throws <see cref="SavegameCodecException"/> on a malformed or inconsistent document and fills
/// in defaults for keys that older saves lack.
/// </summary>
public static partial class SavegameCodec
{
    private static Savegame DecodeCore(JsonNode? parsed, IReadOnlySet<string>? loadedVesselIds = null)
    {
        if (parsed?.AsObject() is not { } root)
            throw new SavegameCodecException("top-level JSON is not an object");

        // This runs on the raw tree before any key is read, so every value decoded below sees the
        // upgraded form.
        LegacyPartSizeMigration.UpgradeProgression(root);
        int schemaVersion = (root["schemaVersion"] ?? throw new SavegameCodecException("missing schemaVersion"))
            .GetValue<int>();
        // The accepted schema range is 1 through 101 inclusive.
        if (schemaVersion < 1)
            throw new SavegameCodecException($"savegame schema v{schemaVersion} predates this build");
        if (schemaVersion > 101)
            throw new SavegameCodecException(
                $"savegame was written by a newer version of the game " +
                $"(v{schemaVersion} > v{101})");

        string name = root["name"]?.GetValue<string>()
            ?? throw new SavegameCodecException("missing name");
        string startBodyId = root["startBodyId"]?.GetValue<string>()
            ?? throw new SavegameCodecException("missing startBodyId");
        // simTime is required and must pass the finite-number check, because later checks compare
        // against it.
        double simTime = JsonNumericValidation.GetFiniteSaveDouble(
            root["simTime"] ?? throw new SavegameCodecException("missing simTime"));
        // Optional for saves written before the scene epoch-rebase: those were built around
        // absolute simTime, so the absent key's default of 0 is the exact equivalent.
        double epochSimTime = root["epochSimTime"] is { } epochNode
            ? JsonNumericValidation.GetFiniteSaveDouble(epochNode)
            : 0.0;
        string activeVesselId = root["activeVesselId"]?.GetValue<string>()
            ?? throw new SavegameCodecException("missing activeVesselId");

        IReadOnlyList<string>? decalTable;
        // The decal table is decoded first because the launch blueprint and every vessel resolve
        // decal images through it. A blueprint failure is rethrown as a SavegameCodecException
        // with only its message kept, so callers catch a single exception type.
        try { decalTable = DecalImageTable.Decode(root, schemaVersion >= 69); }
        catch (BlueprintCodecException ex) { throw new SavegameCodecException(ex.Message); }

        JsonObject launchBlueprintNode = root["launchBlueprint"]?.AsObject()
            ?? throw new SavegameCodecException("missing launchBlueprint");
        GridBlueprint launchBlueprint = BlueprintCodec.DecodeNested(
            launchBlueprintNode, true, decalTable);

        JsonArray vesselsArray = root["vessels"]?.AsArray()
            ?? throw new SavegameCodecException("missing vessels");

        var blueprintReader = SaveBlueprintTable.Reader.Of(root, decalTable);
        // Capacity matches the array, since each entry yields exactly one vessel or the load
        // fails.
        var vessels = new List<VesselSnapshot>(vesselsArray.Count);
        // Blueprints tagged while decoding the vessels, keyed by vessel id; left out when the
        // calling thread asks for every decoded blueprint to stay separate.
        Dictionary<string, GridBlueprint>? taggedBlueprints = t_keepBlueprintsApart ? null : new(StringComparer.Ordinal);
        // A JSON null in the vessels array rejects the whole save instead of being skipped.
        foreach (var vesselNode in vesselsArray)
            vessels.Add(DecodeVessel(
                vesselNode?.AsObject() ?? throw new SavegameCodecException("null vessel entry"),
                decalTable, blueprintReader, taggedBlueprints));
        // The same "sol" default as CurrentStarSystemId below, so the empty-expedition test and
        // the saved system agree on pre-v21 saves.
        string loadedSystemId = (root["currentStarSystemId"]?.GetValue<string>() ?? "sol");
        // Only a network journey load passes loaded vessel ids, and only then are the decoded
        // vessels checked against them.
        if (loadedVesselIds is not null)
            ValidateNetworkJourneyLoadedVessels(vessels, loadedSystemId, activeVesselId, loadedVesselIds);
        // An intentionally empty expedition (no vessels / active vessel on the current
        // system) must round-trip to empty rather than resurrecting the bare test fixture:
        bool emptyExpedition = false;
        // Example: an empty activeVesselId, no loose vessel in the current system (vessels in a
        // formation don't count) and no non-empty interstellarVessels array marks the expedition
        // empty. On a network journey load, only an empty loaded id set counts.
        if (activeVesselId.Length == 0
            && (loadedVesselIds is not null
                ? loadedVesselIds.Count == 0
                : !vessels.Exists(v => v.StarSystemId == loadedSystemId && v.FormationId is null))
            && root["interstellarVessels"] is not JsonArray { Count: > 0 })
            emptyExpedition = true;
        // An empty active id on an ordinary load is taken as a starter not yet picked, so the
        // membership check below is skipped rather than failing the load.
        bool chosenStartStarter = activeVesselId.Length == 0 && loadedVesselIds is null;
        // Only assert against real vessels — an empty roster legitimately has no active id;
        // the active vessel must then genuinely be one of the loaded vessels (a stale/foreign
        // incoming id must not decode as success and act on a defaulted real vessel):
        if (vessels.Count > 0 && !emptyExpedition && !chosenStartStarter
            && !vessels.Exists(v => v.Id == activeVesselId))
            throw new SavegameCodecException(
                $"active vessel '{activeVesselId}' is not in the vessels list");
        // This is read only as the fallback for ResearchXp when researchXp is absent.
        int researchEarned = root["researchEarned"]?.GetValue<int>() ?? 0;
        // An absent scale loads as 1.0, while zero, negative or non-finite stored values are
        // rejected below.
        double solarSystemScale = root["solarSystemScale"] is { } scaleNode
            ? JsonNumericValidation.GetFiniteSaveDouble(scaleNode)
            : 1.0;
        if (!double.IsFinite(solarSystemScale) || solarSystemScale <= 0.0)
            throw new SavegameCodecException("solarSystemScale must be finite and positive");
        // A v49+ save with an accepted mission but neither a program nor a mode key is migrated
        // as a story save.
        string? acceptedMissionId = root["acceptedMissionId"]?.GetValue<string>();
        // Only a save from v49 on with no program key, no mode key and a non-blank accepted
        // mission qualifies. It then loads with mode "story" and career version 2 instead of
        // "sandbox" and 0.
        bool storyMigration = schemaVersion >= 49
            && root["program"] is null && root["mode"] is null
            && !string.IsNullOrWhiteSpace(acceptedMissionId);

        var (authorityRestart, rejectedAuthorityRestart) = DecodeAuthorityRestart(
            root["authorityRestart"], schemaVersion);

        // Counters wrapped in Math.Max load a negative stored value as 0. LaunchCount falls back
        // to an estimate from the vessels only when its key is absent, and ResearchXp falls back
        // to the older researchEarned.
        Savegame savegame = new()
        {
            SchemaVersion = schemaVersion,
            AuthorityRestart = authorityRestart,
            AuthorityRestartRequired =
                root["authorityRestartRequired"]?.GetValue<bool>() ?? false,
            RejectedAuthorityRestart = rejectedAuthorityRestart,
            Name = name,
            StartBodyId = startBodyId,
            SolarSystemScale = solarSystemScale,
            TerrainGeneration = DecodeTerrainGeneration(root["terrainGeneration"]),
            StartStructureId = root["startStructureId"]?.GetValue<string>(),
            StartOrbit = DecodeOrbitSpawn(root["startOrbit"]),
            PlayerLaunchSites = DecodePlayerLaunchSites(root["playerLaunchSites"]),
            PlayerIdentityKeys = DecodeCrewOwners(root["playerIdentityKeys"]),
            UntouchedStarters = UntouchedStarterCodec.Decode(root["untouchedStarters"]),
            LaunchAutomation = DecodeLaunchAutomation(root["launchProgram"]),
            SimTime = simTime,
            EpochSimTime = epochSimTime,
            GravityModel = DecodeGravityModel(root["gravityModel"]),
            BodyEphemeris = DecodeBodyEphemeris(root["bodyEphemeris"]),
            GravityMultipliers = DecodeGravityMultipliers(root["gravityMultipliers"]),
            ActiveVesselId = activeVesselId,
            Vessels = vessels,
            LaunchBlueprint = launchBlueprint,
            NavTargetBodyId = root["navTargetBodyId"]?.GetValue<string>(),
            NavTargetLagrange = ReadLagrangeTarget(root["navTargetLagrange"]),
            SharedRules = DecodeSharedRules(root["sharedRules"]),
            Cheats = DecodeCheats(root["cheats"]),
            PlayerCheats = DecodePlayerCheats(root["playerCheats"]),
            ColonySharing = DecodeColonySharing(root["privateColonies"]),
            NavTargetVesselId = root["navTargetVesselId"]?.GetValue<string>(),
            // Pre-v21 saves had only the home Sol roster: spatial ground and nav default to Sol.
            CurrentStarSystemId = root["currentStarSystemId"]?.GetValue<string>() ?? "sol",
            GalaxyGeneration = root["galaxyGeneration"]?.GetValue<int>() ?? 1,
            // Pre-v22 Sol saves predate the galaxy: home and its start choice default to Sol.
            HomeStarSystemId = root["homeStarSystemId"] is JsonValue homeValue
                && homeValue.TryGetValue(out string? home) && home.Length > 0 ? home : "sol",
            StartChosen = root["startChosen"] is JsonValue choiceValue
                && choiceValue.TryGetValue(out bool choice) && choice,
            SystemFingerprints = DecodeSystemFingerprints(root["systemFingerprints"]),
            NavTargetStarSystemId = root["navTargetStarSystemId"]?.GetValue<string>(),
            NavTargetStarObjectId = root["navTargetStarObjectId"]?.GetValue<string>(),
            NavTargetStarCruiseSpeed = root["navTargetStarCruiseSpeed"] is JsonValue speedValue
                && speedValue.TryGetValue(out double speed)
                && double.IsFinite(speed) && speed > 0.0 ? speed : null,
            InterstellarVessels = DecodeInterstellarVessels(root["interstellarVessels"]),
            Relativity = DecodeRelativity(root["relativity"]),
            DormantFormations = DecodeDormantFormations(root["dormantFormations"]),
            MissionStates = DecodeMissions(root["missionStates"]),
            RequiredMods = DecodeRequiredMods(root["requiredMods"]),
            RopePairs = DecodeRopePairs(root["ropePairs"]),
            ContactExclusions = DecodeContactExclusions(root["contactExclusions"]),
            ActiveProgram = root["activeProgram"] as JsonObject,
            Incidents = DecodeIncidents(root["incidents"]),
            // Without the counter, the number of recorded incidents stands in for it:
            VesselsLost = Math.Max(
                0, root["vesselsLost"]?.GetValue<int>() ?? ((root["incidents"] as JsonArray)?.Count ?? 0)),
            CrewDeaths = Math.Max(0, root["crewDeaths"]?.GetValue<int>() ?? 0),
            Craters = DecodeCraters(root["craters"]),
            Digs = DecodeDigs(root["digs"]),
            MaterialEdits = DecodeMaterialEdits(root["materialEdits"]),
            Mode = root["mode"]?.GetValue<string>() ?? (storyMigration ? "story" : "sandbox"),
            // Without the stamp, a migrated story save is career version 2, any other save 0.
            CareerVersion = root["careerVersion"]?.GetValue<int>()
                ?? (storyMigration ? 2 : 0),
            VehicleBalance = DecodeVehicleBalance(root["vehicleBalance"]),
            PlantedFlags = DecodePlantedFlags(root["plantedFlags"]),
            FlagPictures = DecodeFlagPictures(root["flagPictures"]),
            NextCrewOrdinal = root["nextCrewOrdinal"]?.GetValue<int>() ?? 0,
            NextFlagOrdinal = root["nextFlagOrdinal"]?.GetValue<int>() ?? 0,
            CrewOwners = DecodeCrewOwners(root["crewOwners"]),
            PartOwners = DecodeCrewOwners(root["partOwners"]),
            PlayerNames = DecodeCrewOwners(root["playerNames"]),
            NextLaunchOrdinal = Math.Max(0, root["nextLaunchOrdinal"]?.GetValue<int>() ?? 0),
            CollectedRocks = DecodeCollectedRocks(root["collectedRocks"]),
            DroppedRocks = DecodeDroppedRocks(root["droppedRocks"]),
            NextRockOrdinal = root["nextRockOrdinal"]?.GetValue<int>() ?? 0,
            Survey = DecodeResourceSurvey(root["resourceSurvey"]),
            NextRecoveredServiceRevision =
                RecoveredCraftCodec.ServiceSequence(root["nextRecoveredServiceRevision"]),
            RecoveredCrafts = RecoveredCraftCodec.Decode(root["recoveredCrafts"]),
            ColonyStocks = ColonyStockCodec.Decode(root["colonyStocks"]),
            ResearchXp = root["researchXp"]?.GetValue<int>() ?? researchEarned,
            Program = ProgramSaveCodec.Decode(root["program"]),
            AssignmentDisqualified = root["assignmentDisqualified"]?.GetValue<bool>() ?? false,
            LaunchCount = Math.Max(0, root["launchCount"]?.GetValue<int>() ?? EstimateLegacyLaunchCount(vessels)),
            // A save older than the worldInitialized stamp infers it from its world data; a newer
            // save without the key was never initialized.
            WorldInitialized = root["worldInitialized"]?.GetValue<bool>()
                ?? (schemaVersion < WorldInitializedSchemaVersion && InferLegacyInitialized(root, vessels, simTime)),
            UnlockedPartIds = DecodeStringArray(root["unlockedPartIds"]),
            UnlockedPartChoices = DecodePartChoices(root["unlockedPartChoices"]),
            EarnedBadgeIds = DecodeStringArray(root["earnedBadgeIds"]),
            SeenGuidanceStepIds = DecodeStringArray(root["seenGuidanceStepIds"]),
            DiscoveryKeys = DecodeStringArray(root["discoveryKeys"]),
            LandedBodyIdsByCrewId = DecodeCrewLandings(root["landedBodyIdsByCrewId"]),
            ClosestApproachMetresByBodyId = DecodeDoubleMap(root["closestApproachMetresByBodyId"]),
            AcceptedMissionId = acceptedMissionId,
            LandedBodyIds = DecodeStringArray(root["landedBodyIds"]),
        };

        // Each validator throws SavegameCodecException, so a returned savegame has passed all four
        // checks against the fully built object.
        ValidateAuthorityRestart(savegame);
        ValidateTerrainGeneration(savegame);
        ValidateGravityState(savegame);
        ValidateWorldContent(savegame);
        return savegame;
    }

    /// <summary>
    /// Decodes the top-level <c>terrainGeneration</c>. An absent key means legacy terrain; an
    /// unknown name or a non-string value is rejected.
    /// </summary>
    private static TerrainGeneration DecodeTerrainGeneration(JsonNode? node) =>
        node is null
            ? TerrainGeneration.Legacy
            : node is JsonValue value
              && value.TryGetValue(out string? name)
                  ? name switch {
                      "legacy" => TerrainGeneration.Legacy,
                      "continuousSeams" => TerrainGeneration.ContinuousSeams,
                      "closedSeams" => TerrainGeneration.ClosedSeams,
                      _ => throw new SavegameCodecException("Unknown saved terrain generation.")
                  }
                  : throw new SavegameCodecException(
                      "Saved terrain generation must be a supported name.");

    internal static void ValidateTerrainGeneration(Savegame save)
    {
        // The enum is checked again because this method is internal and can be handed a Savegame
        // whose terrain value was never produced by the name switch, for example an undefined cast
        // value.
        if (save.TerrainGeneration is not
            (TerrainGeneration.Legacy or TerrainGeneration.ContinuousSeams
             or TerrainGeneration.ClosedSeams))
            throw new SavegameCodecException("Unknown saved terrain generation.");
        // The closed-seams check runs first so a closed-seams save below v56 gets the more
        // specific v79 message.
        if (save.TerrainGeneration == TerrainGeneration.ClosedSeams
            && save.SchemaVersion < Savegame.ClosedSeamsSchemaVersion)
            throw new SavegameCodecException(
                $"Closed terrain seams require save schema v{Savegame.ClosedSeamsSchemaVersion} or later.");
        // Any non-legacy terrain below v56 is rejected, which leaves ContinuousSeams valid from
        // v56 and ClosedSeams from v79.
        if (save.TerrainGeneration != TerrainGeneration.Legacy
            && save.SchemaVersion < Savegame.TerrainGenerationSchemaVersion)
            throw new SavegameCodecException(
                $"Continuous terrain requires save schema v{Savegame.TerrainGenerationSchemaVersion} or later.");
    }

    private static void ValidateGravityState(Savegame save)
    {
        // Without a gravity model, neither an ephemeris nor any multiplier may be present; an
        // empty multiplier map is allowed.
        if (save.GravityModel is null)
        {
            if (save.BodyEphemeris is not null || save.GravityMultipliers.Count > 0)
                throw new SavegameCodecException(
                    "Saved body dynamics require a gravity model.");
            return;
        }
        if (save.GravityModel is not (GravityModel.PatchedConics or GravityModel.NBody))
            throw new SavegameCodecException("Unknown saved gravity model.");
        if (save.GravityModel == GravityModel.NBody)
        {
            var ephemeris = save.BodyEphemeris;
            // The integrated state must be stamped at exactly the save's absolute time, simTime
            // plus epochSimTime, compared with exact floating equality; for example simTime 100
            // and epochSimTime 5000 need EvalTime 5100, and 5100.0000001 is rejected.
            if (ephemeris is null || ephemeris.Bodies.Count == 0
                || !double.IsFinite(ephemeris.EvalTime)
                || ephemeris.EvalTime != save.SimTime + save.EpochSimTime)
                throw new SavegameCodecException(
                    "Saved N-body dynamics are missing or have a different epoch.");
            // Body ids are compared with the default string comparer, which is ordinal, so ids
            // differing only in case count as distinct.
            var ids = new HashSet<string>();
            foreach (var body in ephemeris.Bodies)
            {
                if (string.IsNullOrWhiteSpace(body.BodyId)
                    || !ids.Add(body.BodyId)
                    || !double.IsFinite(body.Position.X)
                    || !double.IsFinite(body.Position.Y)
                    || !double.IsFinite(body.Velocity.X)
                    || !double.IsFinite(body.Velocity.Y))
                    throw new SavegameCodecException(
                        "Invalid or duplicate integrated body.");
            }
        }
        else if (save.BodyEphemeris is not null)
        {
            throw new SavegameCodecException(
                "Integrated body dynamics require the N-body gravity model.");
        }
        // Multipliers are checked under either gravity model. Zero is accepted, while a negative,
        // NaN or infinite value or a blank id fails the whole load.
        foreach (var (id, multiplier) in save.GravityMultipliers)
        {
            if (string.IsNullOrWhiteSpace(id) || !double.IsFinite(multiplier) || multiplier < 0.0)
                throw new SavegameCodecException(
                    $"Invalid gravity multiplier for '{id}'.");
        }
    }

    // Thin delegating wrappers over the compiled-AOT (<see cref="AotJson"/>) primitives.
    private static void WriteStringArray(JsonObject root, string key, IEnumerable<string> values)
    {
        var array = StringArray(values);
        // StringArray drops null and empty entries first, so a list holding only empty strings is
        // omitted as well.
        if (array is { Count: > 0 }) root[key] = array;  // omit empty (void/roster-less saves)
    }

    private static void WriteStringArray<TSink>(
        TSink s, string key, List<string> values, bool omitEmpty) where TSink : IJsonSink
    {
        // With omitEmpty false, an empty or all-empty list still writes the key as an empty array;
        // null and empty entries are skipped in either case.
        if (omitEmpty && !values.Any(value => !string.IsNullOrEmpty(value))) return;
        s.StartArray(key);
        foreach (string value in values)
            if (!string.IsNullOrEmpty(value)) s.Value(null, value);
        s.EndArray();
    }

    private static JsonArray StringArray(IEnumerable<string> values)
    {
        var a = new JsonArray();
        foreach (string v in values) if (!string.IsNullOrEmpty(v)) AotJson.Add(a, v);
        return a;
    }

    private static void WriteOwnerMap(JsonObject root, string key,
        IReadOnlyDictionary<string, string> owners)
    {
        var a = new JsonObject();
        foreach (var (instance, player) in owners)
            if (!string.IsNullOrEmpty(player)) a[instance] = player;
        if (a.Count > 0) root[key] = a;
    }

    /// <summary>
    /// Infers whether a save from before the <c>worldInitialized</c> stamp had already launched:
    /// any vessel, played time, a positive launch count, a launch blueprint with parts, or
    /// player-made world state proves it.
    /// </summary>
    private static bool InferLegacyInitialized(
        JsonObject root, IReadOnlyList<VesselSnapshot> vessels, double simTime)
    {
        // Any vessel in play means the world had already launched:
        if (vessels.Count > 0) return true;
        // Any post-zero played time means a launch happened (the playtime clock only starts there):
        if (simTime > 0.0) return true;
        // The persisted launch counter proves a launch even when the vessels are gone:
        if ((root["launchCount"]?.GetValue<int>() ?? 0) > 0) return true;
        // A launch blueprint with parts proves the save had launched:
        if (root["launchBlueprint"] is JsonObject bp
            && bp["parts"] is JsonArray { Count: > 0 }) return true;
        // Player-authored world state proves the construction pad was already replaced:
        string[] authoredStateKeys =
        {
            "craters", "digs", "materialEdits", "plantedFlags", "incidents",
            "collectedRocks", "droppedRocks",
        };
        foreach (string key in authoredStateKeys)
            if (root[key] is JsonArray { Count: > 0 }) return true;
        return false;
    }

    /// <summary>
    /// Estimates the launch count of a save written before the counter was persisted: the number
    /// of distinct launch lineage ids on flown vessels, else one if any flown vessel exists.
    /// </summary>
    private static int EstimateLegacyLaunchCount(IReadOnlyList<VesselSnapshot> vessels)
    {
        HashSet<string> uniqueLaunches = new(StringComparer.Ordinal);
        bool anyFlownVessel = false;
        foreach (var vessel in vessels)
        {
            // Kind is parsed case-insensitively, and an unparseable kind counts as a rocket, so it
            // still adds to the estimate.
            var kind = Enum.TryParse(vessel.Kind, true, out VesselKind parsed) ? parsed : VesselKind.Player;
            bool flownKind = kind == VesselKind.Player;
            if (flownKind)
            {
                anyFlownVessel = true;
                foreach (string id in vessel.LaunchLineageIds)
                    if (!string.IsNullOrWhiteSpace(id)) uniqueLaunches.Add(id);
            }
        }
        // Example: rockets with lineage ids {a, a, b} give 2; flown vessels without any lineage id
        // give 1; only non-flown kinds give 0.
        if (uniqueLaunches.Count > 0) return uniqueLaunches.Count;
        return anyFlownVessel ? 1 : 0;
    }

    /// <summary>
    /// Duplicate entries collapse into one, compared ordinally by the default string comparer.
    /// </summary>
    private static IReadOnlySet<string> DecodeStringSet(JsonNode? node)
        => new HashSet<string>(DecodeStringArray(node));

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> DecodeCrewLandings(JsonNode? node)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>();
        // A missing or non-object node gives an empty map, and an entry with an empty key is
        // skipped.
        if (node is not JsonObject obj) return result;
        foreach (var kv in obj)
            if (!string.IsNullOrEmpty(kv.Key)) result[kv.Key] = DecodeStringArray(kv.Value);
        return result;
    }

    /// <summary>The launch flight program: its encoded program, whether it is armed, and its
    /// finite parameters (non-finite values are dropped; an empty set is omitted).</summary>
    private static JsonObject EncodeLaunchAutomation(FlightProgramLaunch launch)
    {
        var result = new JsonObject
        {
            ["program"] = FlightProgramCodec.EncodeNode(launch.Program),
            ["armed"] = launch.Armed,
        };
        var parameters = new JsonObject();
        foreach (var (name, value) in launch.Parameters)
            if (double.IsFinite(value)) parameters[name] = value;
        if (parameters.Count > 0) result["parameters"] = parameters;
        return result;
    }

    /// <summary>The launch automation, or <c>null</c> when the key or its program is absent. A
    /// saved program that fails to decode yields <c>null</c> rather than failing the whole save;
    /// a missing or unreadable <c>armed</c> flag counts as armed.</summary>
    private static FlightProgramLaunch? DecodeLaunchAutomation(JsonNode? node)
    {
        if (node is not JsonObject obj || obj["program"] is not JsonObject program) return null;
        try
        {
            var parameters = new Dictionary<string, double>(StringComparer.Ordinal);
            // Parameters that are not finite numbers are skipped one by one; the remaining
            // parameters still load.
            if (obj["parameters"] is JsonObject p)
                foreach (var kv in p)
                    if (kv.Value is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d))
                        parameters[kv.Key] = d;
            // Only an explicit JSON false disarms; a missing key, a string such as "no" or a
            // number all load as armed.
            bool armed = obj["armed"] is not JsonValue a || !a.TryGetValue(out bool b) || b;
            return new FlightProgramLaunch(FlightProgramCodec.DecodeNode(program), armed,
                parameters);
        }
        catch (Exception) { return null; }
    }

    private static IReadOnlyDictionary<string, double> DecodeDoubleMap(JsonNode? node)
    {
        var result = new Dictionary<string, double>();
        if (node is not JsonObject obj) return result;
        foreach (var kv in obj)
            if (kv.Value is not null) result[kv.Key] = JsonNumericValidation.GetFiniteSaveDouble(kv.Value);
        return result;
    }

    /// <summary>Saves without the key use the standard balance; any value other than
    /// 'standard' or 'forgiving' is rejected.</summary>
    private static string DecodeVehicleBalance(JsonNode? node)
    {
        if (node is null) return "standard";
        string value = node.GetValue<string>();
        // The match is case-sensitive, so "Standard" is rejected.
        return value is "standard" or "forgiving"
            ? value
            : throw new SavegameCodecException(
                $"vehicleBalance must be 'standard' or 'forgiving'; got '{value}'");
    }

    private static JsonArray Pair(double a, double b) => [a, b];
}
