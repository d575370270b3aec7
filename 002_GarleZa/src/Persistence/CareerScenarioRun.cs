/*
 * Keeps a career contract run together with a full savegame checkpoint, and converts it to and
 * from indented JSON. Encode nests the checkpoint as a JSON object produced by SavegameCodec.
 * Decode accepts only schema version 1 and hands the checkpoint back to SavegameCodec as text.
 * Missing optional numbers fall back to defaults. The three name fields and the checkpoint are
 * required, and a missing one raises SavegameCodecException.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Missions;

namespace GarleZa.Persistence;
/// <summary>A recoverable career contract run together with the checkpoint it resumes from.</summary>
public sealed record CareerScenarioRun
{
    /// <summary>
    /// Decode rejects any other value, including a missing schemaVersion, which reads as 0.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public required int SchemaVersion { get; init; }
    public required string CareerSaveName { get; init; }
    public required string MissionId { get; init; }
    public required string ScenarioId { get; init; }
    public required int TemplateVersion { get; init; }
    /// <summary>
    /// Used when neither the code nor the JSON supplies a value.
    /// </summary>
    public int MissionVersion { get; init; } = 1;
    public required int CurrentPhaseIndex { get; init; }
    /// <summary>
    /// Null marks a run recorded without its starting research XP; Encode omits the key and Decode
    /// restores null.
    /// </summary>
    public int? StartResearchXp { get; init; }
    /// <summary>
    /// Null is kept distinct from an empty list: Encode omits the key only for null, and
    /// ReadStrings gives null back.
    /// </summary>
    public IReadOnlyList<string>? StartDiscoveryKeys { get; init; }
    public required IReadOnlyList<string> CompletedGuidanceStepIds { get; init; }
    public required Savegame Checkpoint { get; init; }
}

public static class CareerScenarioRunCodec
{
    public static string Encode(CareerScenarioRun run)
    {
        var completed = new JsonArray();
        foreach (var id in run.CompletedGuidanceStepIds) AotJson.Add(completed, id);
        // Parsed back into a node so the checkpoint is embedded as a JSON object rather than as an
        // escaped string.
        var checkpoint = JsonNode.Parse(SavegameCodec.Encode(run.Checkpoint));
        var root = new JsonObject
        {
            ["schemaVersion"] = run.SchemaVersion,
            ["careerSaveName"] = run.CareerSaveName,
            ["missionId"] = run.MissionId,
            ["scenarioId"] = run.ScenarioId,
            ["templateVersion"] = run.TemplateVersion,
            ["missionVersion"] = run.MissionVersion,
            ["currentPhaseIndex"] = run.CurrentPhaseIndex,
        };
        // Older runs lack these facts; leave them out rather than writing a baseline.
        if (run.StartResearchXp is { } xp) root["startResearchXp"] = xp;
        if (run.StartDiscoveryKeys is { } keys)
        {
            var array = new JsonArray();
            foreach (var key in keys) AotJson.Add(array, key);
            root["startDiscoveryKeys"] = array;
        }
        root["completedGuidanceStepIds"] = completed;
        root["checkpoint"] = checkpoint;
        return root.ToJsonString(JsonOptions.Indented());
    }

    public static CareerScenarioRun Decode(string json)
    {
        var root = JsonNode.Parse(json)?.AsObject()
            ?? throw new SavegameCodecException("scenario run is not a JSON object");
        // A missing or null version becomes 0 and fails the check below.
        int schema = root["schemaVersion"]?.GetValue<int>() ?? 0;
        if (schema != CareerScenarioRun.CurrentSchemaVersion)
            throw new SavegameCodecException($"unsupported scenario-run schema v{schema}");
        // Only a missing or null checkpoint gives this codec error; a checkpoint that is present
        // but not an object makes AsObject throw.
        var checkpointObject = root["checkpoint"]?.AsObject();
        if (checkpointObject == null) throw new SavegameCodecException("scenario run is missing its checkpoint");
        var completed = new List<string>();
        var completedNode = root["completedGuidanceStepIds"];
        // Unlike the required fields, a missing or non-array guidance list decodes as empty, and
        // null entries are skipped.
        if (completedNode is JsonArray array)
            foreach (var node in array) if (node != null) completed.Add(node.GetValue<string>());
        // A missing templateVersion or currentPhaseIndex becomes 0, and a missing missionVersion
        // becomes 1, the same as the property default. The checkpoint object is serialised again
        // so that SavegameCodec.Decode receives text.
        return new CareerScenarioRun
        {
            SchemaVersion = schema,
            CareerSaveName = Required(root, "careerSaveName"),
            MissionId = Required(root, "missionId"),
            ScenarioId = Required(root, "scenarioId"),
            TemplateVersion = root["templateVersion"]?.GetValue<int>() ?? 0,
            MissionVersion = root["missionVersion"]?.GetValue<int>() ?? 1,
            CurrentPhaseIndex = root["currentPhaseIndex"]?.GetValue<int>() ?? 0,
            StartResearchXp = root["startResearchXp"]?.GetValue<int>(),
            StartDiscoveryKeys = ReadStrings(root["startDiscoveryKeys"]),
            CompletedGuidanceStepIds = completed,
            Checkpoint = SavegameCodec.Decode(checkpointObject.ToJsonString()),
        };
    }

    /// <summary>
    /// Returns null rather than an empty list when the node is absent or not an array, so a key
    /// that Encode left out stays absent after a round trip. Null items are dropped.
    /// </summary>
    private static List<string>? ReadStrings(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        var values = new List<string>(array.Count);
        foreach (var item in array) if (item != null) values.Add(item.GetValue<string>());
        return values;
    }

    /// <summary>
    /// Accepts only a value that is present and not null; a missing key or a null value throws
    /// SavegameCodecException naming the key.
    /// </summary>
    private static string Required(JsonObject root, string key)
        => root[key]?.GetValue<string>() is { } value
            ? value
            : throw new SavegameCodecException($"scenario run is missing '{key}'");
}
