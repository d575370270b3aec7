/*
 * Converts mission states, shared world rules, cheat flags and colony-sharing records to and from
 * System.Text.Json nodes, and provides the public entry points that turn save text or UTF-8 bytes
 * into a Savegame. EncodeMissions leaves out optional fields that are empty, null or zero, and
 * DecodeMissions fills in the same defaults, so an omitted field decodes the way it was written.
 * Decoding first parses into a JsonNode, then DecodeChecked runs DecodeCore. DecodeChecked also
 * turns parse errors, and the runtime exceptions that malformed JSON raises, into
 * SavegameCodecException. Most sub-decoders treat a missing or wrongly shaped node as an empty or
 * null value. ValidateNetworkJourneyLoadedVessels checks a journey's set of loaded vessel ids
 * against its vessel list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    /// <summary>
    /// Writes one object per state taken from the dictionary's values, so each row's id comes from
    /// the state's MissionId and not from the dictionary key.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray EncodeMissions(IReadOnlyDictionary<string, MissionState> states)
    {
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var state in states.Values)
        {
            var row = new System.Text.Json.Nodes.JsonObject
            {
                ["missionId"] = state.MissionId,
                ["status"] = state.Status.ToString(),
            };
            if (state.SatisfiedObjectiveIds.Count > 0)
            {
                var saved = new System.Text.Json.Nodes.JsonArray();
                foreach (var objectiveId in state.SatisfiedObjectiveIds)
                    if (objectiveId != null) AotJson.Add(saved, objectiveId);
                row["satisfied"] = saved;
            }
            if (state.CompletedAtSimTime.HasValue)
            {
                row["completedAt"] = state.CompletedAtSimTime.Value;
            }
            // A positive stored count wins; otherwise a Completed mission is written as completed
            // once. Example: count 0 with status Completed writes 1, while count 0 or -2 with
            // InProgress writes nothing and decodes back to 0.
            var completionCount = state.CompletionCount > 0
                ? state.CompletionCount
                : state.Status == MissionStatus.Completed ? 1 : 0;
            if (completionCount > 0) row["completionCount"] = completionCount;
            if (state.ObjectiveProgress.Count > 0)
            {
                var progress = new System.Text.Json.Nodes.JsonObject();
                foreach (var (id, value) in state.ObjectiveProgress) progress[id] = value;
                row["progress"] = progress;
            }
            if (state.AnchorVesselId != null)
            {
                row["anchorVesselId"] = state.AnchorVesselId;
            }
            // A phase index of 0 or below is omitted and decodes as 0, so a negative index does
            // not survive a round trip.
            if (state.CurrentPhaseIndex > 0) row["currentPhaseIndex"] = state.CurrentPhaseIndex;
            WriteStringArray(row, "completedPhases", state.CompletedPhaseIds);
            WriteStringArray(row, "completedBonuses", state.CompletedBonusIds);
            AotJson.Add(array, row);
        }
        return array;
    }

    /// <summary>
    /// Returns null for anything that is not a JSON object. Every flag defaults to false when
    /// absent except takeover, which defaults to true. A value present with the wrong JSON kind
    /// makes GetValue throw instead of falling back to the default. A missing debris lifetime
    /// passes 0 to its Normalize helper, and a missing hinge speed passes π, half a turn per
    /// second.
    /// </summary>
    private static SharedWorldRules? DecodeSharedRules(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject object_ || node == null) return null;
        return new SharedWorldRules
        {
            AllowDrills = object_["drills"]?.GetValue<bool>() ?? false,
            AllowBombs = object_["bombs"]?.GetValue<bool>() ?? false,
            AllowTakeover = object_["takeover"]?.GetValue<bool>() ?? true,
            AllowTeleport = object_["teleport"]?.GetValue<bool>() ?? false,
            EveryoneCoHost = object_["everyoneCoHost"]?.GetValue<bool>() ?? false,
            DebrisLifetimeSeconds = SharedWorldRules.NormalizeDebrisLifetime(
                object_["debrisLifetimeSeconds"]?.GetValue<double>() ?? 0),
            MaxHingeSpeedRadPerSec = SharedWorldRules.NormalizeMaxHingeSpeed(
                object_["maxHingeSpeed"]?.GetValue<double>() ?? System.Math.PI),
            AllowedCheats = DecodeCheatNames(object_["allowedCheats"]),
            CommNetwork = object_["commNetwork"]?.GetValue<bool>() ?? false,
        };
    }

    /// <summary>
    /// Lists only the enabled cheats, in the order of WorldCheats.Names, so a value with no cheats
    /// on writes an empty array. DecodeCheatNames reads the same shape back.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray EncodeCheatNames(WorldCheats cheats)
    {
        var list = new System.Text.Json.Nodes.JsonArray();
        foreach (var name in WorldCheats.Names)
            if (cheats.Get(name)) AotJson.Add(list, AotJson.V(name));
        return list;
    }

    /// <summary>
    /// Starts from the default WorldCheats and enables each item that is a string accepted by
    /// WorldCheats.IsName. Non-array nodes, non-string items and unknown names are ignored rather
    /// than rejected.
    /// </summary>
    private static WorldCheats DecodeCheatNames(System.Text.Json.Nodes.JsonNode? node)
    {
        var cheats = default(WorldCheats);
        if (node is not System.Text.Json.Nodes.JsonArray array) return cheats;
        foreach (var item in array)
            if (item is System.Text.Json.Nodes.JsonValue value
                && value.TryGetValue<string>(out var name) && WorldCheats.IsName(name))
                cheats = cheats.With(name, true);
        return cheats;
    }

    /// <summary>
    /// Writes one row per record. An empty name is left out, and DecodeColonySharing then passes a
    /// null name to From, so empty and missing names come back the same.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray EncodeColonySharing(ColonySharing sharing)
    {
        var list = new System.Text.Json.Nodes.JsonArray();
        foreach (var (player, name, bodies) in sharing.Records())
        {
            var granted = new System.Text.Json.Nodes.JsonArray();
            foreach (var body in bodies) AotJson.Add(granted, AotJson.V(body));
            var row = new System.Text.Json.Nodes.JsonObject { ["player"] = player, ["bodies"] = granted };
            if (name.Length > 0) row["name"] = name;
            AotJson.Add(list, row);
        }
        return list;
    }

    /// <summary>
    /// A row without a string player or a bodies array is dropped whole, while non-string entries
    /// inside bodies are skipped one at a time. A node that is not an array yields
    /// ColonySharing.None.
    /// </summary>
    private static ColonySharing DecodeColonySharing(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonArray array) return ColonySharing.None;
        var records = new List<(string Player, string? Name, IEnumerable<string> Bodies)>();
        foreach (var item in array)
        {
            if (item is not System.Text.Json.Nodes.JsonObject row) continue;
            if (row["player"] is not System.Text.Json.Nodes.JsonValue playerValue
                || !playerValue.TryGetValue<string>(out var player)) continue;
            if (row["bodies"] is not System.Text.Json.Nodes.JsonArray granted) continue;
            var bodies = new List<string>();
            foreach (var g in granted)
                if (g is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var body))
                    bodies.Add(body);
            var name = row["name"] is System.Text.Json.Nodes.JsonValue nameValue
                && nameValue.TryGetValue<string>(out var n) ? n : (string?)null;
            records.Add((player, name, bodies));
        }
        return ColonySharing.From(records);
    }

    /// <summary>
    /// Keys compare ordinally. Empty player keys are left out, and so are players whose cheat list
    /// decodes to IsNone.
    /// </summary>
    private static Dictionary<string, WorldCheats> DecodePlayerCheats(System.Text.Json.Nodes.JsonNode? node)
    {
        var dictionary = new Dictionary<string, WorldCheats>(System.StringComparer.Ordinal);
        if (node is not System.Text.Json.Nodes.JsonObject map) return dictionary;
        foreach (var (player, value) in map)
        {
            var cheats = DecodeCheatNames(value);
            if (!string.IsNullOrEmpty(player) && !cheats.IsNone) dictionary[player] = cheats;
        }
        return dictionary;
    }

    /// <summary>
    /// Reads ten named flags, each false when absent. It returns null whenever the result IsNone,
    /// the same as for a node that is not an object.
    /// </summary>
    private static WorldCheats? DecodeCheats(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject object_) return null;
        var cheats = new WorldCheats(
            object_["infiniteFuel"]?.GetValue<bool>() ?? false,
            object_["infiniteOxygen"]?.GetValue<bool>() ?? false,
            object_["indestructibleParts"]?.GetValue<bool>() ?? false,
            object_["noGravity"]?.GetValue<bool>() ?? false,
            object_["noHeatDamage"]?.GetValue<bool>() ?? false,
            object_["noScorchMarks"]?.GetValue<bool>() ?? false,
            object_["freeEvaParts"]?.GetValue<bool>() ?? false,
            object_["revealDeposits"]?.GetValue<bool>() ?? false,
            object_["unlimitedResources"]?.GetValue<bool>() ?? false,
            object_["probesAlwaysConnected"]?.GetValue<bool>() ?? false);
        return cheats.IsNone ? null : cheats;
    }

    private static IReadOnlyDictionary<string, MissionState> DecodeMissions(System.Text.Json.Nodes.JsonNode? node)
    {
        var result = new Dictionary<string, MissionState>();
        // Unlike the other decoders here, a node that is present but not an array makes AsArray
        // throw InvalidOperationException instead of being read as empty. Only a missing node
        // yields an empty result.
        var array = node?.AsArray();
        if (array == null) return result;
        foreach (var item in array)
        {
            if (item is not System.Text.Json.Nodes.JsonObject row) continue;
            var missionIdNode = row["missionId"];
            // Rows without a missionId are skipped, and a missionId that is not a string throws. A
            // later row with the same id replaces the earlier one in result.
            if (missionIdNode == null) continue;
            var missionId = missionIdNode.GetValue<string>();
            var statusText = row["status"]?.GetValue<string>();
            var status = MissionStatus.InProgress;
            // Matching ignores case. A missing or unrecognised status leaves the mission InProgress.
            if (statusText != null && System.Enum.TryParse(statusText, true, out MissionStatus parsed)) status = parsed;
            var satisfied = new HashSet<string>();
            if (row["satisfied"]?.AsArray() is { } saved)
                foreach (var objectiveNode in saved)
                    if (objectiveNode != null) satisfied.Add(objectiveNode.GetValue<string>());
            var completedAtNode = row["completedAt"];
            var completedAt = completedAtNode == null
                ? (double?)null
                : JsonNumericValidation.GetFiniteSaveDouble(completedAtNode);
            // Saves without a completion count treat a completed mission as completed once.
            var completionCount = row["completionCount"]?.GetValue<int>()
                ?? (status == MissionStatus.Completed ? 1 : 0);
            // Null progress values are skipped, and the rest pass through GetFiniteSaveDouble, the
            // same as completedAt.
            var progress = new Dictionary<string, double>();
            if (row["progress"]?.AsObject() is { } saved_progress)
            {
                foreach (var (id, value) in saved_progress)
                    if (value != null) progress[id] = JsonNumericValidation.GetFiniteSaveDouble(value);
            }
            // The completion count is clamped at zero, so a saved completionCount of -3 becomes 0.
            // A missing anchor becomes null and a missing phase index becomes 0, matching what
            // EncodeMissions omits.
            result[missionId] = new MissionState
            {
                MissionId = missionId,
                Status = status,
                SatisfiedObjectiveIds = satisfied,
                CompletedAtSimTime = completedAt,
                CompletionCount = System.Math.Max(0, completionCount),
                ObjectiveProgress = progress,
                AnchorVesselId = row["anchorVesselId"]?.GetValue<string>(),
                CurrentPhaseIndex = row["currentPhaseIndex"]?.GetValue<int>() ?? 0,
                CompletedPhaseIds = DecodeStringSet(row["completedPhases"]),
                CompletedBonusIds = DecodeStringSet(row["completedBonuses"]),
            };
        }
        return result;
    }

    /// <summary>Parses savegame JSON; a malformed document throws.</summary>
    public static Savegame Decode(string jsonString)
        => DecodeChecked(jsonString, null);

    /// <summary>
    /// UTF-8 save bytes with an optional UTF-8 byte-order mark (as some editors write) are decoded as
    /// UTF-8 after the mark is stripped.
    /// </summary>
    public static Savegame DecodeUtf8(byte[] utf8)
    {
        // A null array throws ArgumentNullException directly and is not turned into
        // SavegameCodecException.
        System.ArgumentNullException.ThrowIfNull(utf8);
        var span = new System.ReadOnlySpan<byte>(utf8);
        // The mark is stripped only from the span, so the string fallback below decodes the full
        // original array.
        if (span.StartsWith(Utf8ByteOrderMark))
            span = span.Slice(Utf8ByteOrderMark.Length);
        System.Text.Json.Nodes.JsonNode? node;
        try { node = System.Text.Json.Nodes.JsonNode.Parse(span); }
        // Fall back to the string path so a damaged or malformed save still reports
        // SavegameCodecException rather than letting JsonException escape.
        catch (System.Text.Json.JsonException) { return Decode(System.Text.Encoding.UTF8.GetString(utf8)); }
        return DecodeChecked(node, null);
    }

    private static System.ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

    /// <summary>Decodes a network-journey save with an exact set of loaded vessel ids.</summary>
    internal static Savegame DecodeNetworkJourney(string jsonString, IReadOnlySet<string> loadedVesselIds)
    {
        // Decode passes a null set, so rejecting null here keeps a journey decode from reaching
        // DecodeChecked looking like an ordinary one.
        System.ArgumentNullException.ThrowIfNull(loadedVesselIds);
        return DecodeChecked(jsonString, loadedVesselIds);
    }

    private static Savegame DecodeChecked(string jsonString, IReadOnlySet<string>? loadedVesselIds)
    {
        System.Text.Json.Nodes.JsonNode? node;
        try
        {
            node = System.Text.Json.Nodes.JsonNode.Parse(jsonString);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // A JSON syntax error is reported with the parser's message after the prefix "savegame
            // is damaged: ".
            throw new SavegameCodecException("savegame is damaged: " + exception.Message);
        }
        return DecodeChecked(node, loadedVesselIds);
    }

    /// <summary>
    /// Exceptions outside the filter pass through unchanged. These include SavegameCodecException
    /// raised while decoding, ArgumentNullException and ArgumentException thrown for any parameter
    /// other than "key".
    /// </summary>
    private static Savegame DecodeChecked(System.Text.Json.Nodes.JsonNode? root, IReadOnlySet<string>? loadedVesselIds)
    {
        // A save is untrusted input, so damage is a reportable player fault, not an uncaught CLR exception.
        try { return DecodeCore(root, loadedVesselIds); }
        catch (Exception exception) when (exception is NullReferenceException
            or InvalidOperationException or FormatException
            or InvalidCastException or KeyNotFoundException
            // Only the duplicate-key ArgumentException, not any ArgumentException.
            or System.Text.Json.JsonException || IsDuplicateKey(exception))
        {
            throw new SavegameCodecException("savegame is damaged: " + exception.Message);
        }
    }

    /// <summary>
    /// The type must match ArgumentException exactly, so derived types such as
    /// ArgumentNullException do not count even when their parameter is named key.
    /// </summary>
    private static bool IsDuplicateKey(Exception e)
        => e.GetType() == typeof(System.ArgumentException)
            && ((System.ArgumentException)e).ParamName == "key";

    /// <summary>
    /// The indexer yields null both for an absent key and for an explicit JSON null, so either one
    /// throws "missing" followed by the key.
    /// </summary>
    private static JsonNode RequiredKey(JsonObject e, string key) => e[key] ?? throw new SavegameCodecException("missing " + key);

    /// <summary>
    /// Every vessel needs a non-blank id that is unique under ordinal comparison. This is checked
    /// before loaded membership, so a repeated id cannot raise loadedCount. Each vessel whose id is
    /// in the loaded set must be in currentSystemId and have no formation.
    /// </summary>
    internal static void ValidateNetworkJourneyLoadedVessels(
        IReadOnlyList<VesselSnapshot> vessels, string currentSystemId, string activeVesselId,
        IReadOnlySet<string> loadedVesselIds)
    {
        var ids = new HashSet<string>(System.StringComparer.Ordinal);
        int loadedCount = 0;
        foreach (var vessel in vessels)
        {
            if (string.IsNullOrWhiteSpace(vessel.Id) || !ids.Add(vessel.Id))
                throw new SavegameCodecException("Journey has duplicate or missing craft identities.");
            if (!loadedVesselIds.Contains(vessel.Id)) continue;
            if (vessel.StarSystemId != currentSystemId || vessel.FormationId != null)
                throw new SavegameCodecException("Journey loaded craft belongs to another frame.");
            loadedCount++;
        }
        // loadedCount must equal the set size, so every loaded id must name a vessel: the set {a,
        // b} with vessels a and c counts 1 and throws. When the set is empty the active id must be
        // empty; otherwise the active id must be in the set.
        if (loadedCount != loadedVesselIds.Count
            || (loadedVesselIds.Count == 0
                ? activeVesselId.Length != 0
                : !loadedVesselIds.Contains(activeVesselId)))
            throw new SavegameCodecException("Journey has invalid loaded-frame membership or active craft.");
    }
}
