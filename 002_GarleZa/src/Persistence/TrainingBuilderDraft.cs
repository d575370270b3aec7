/*
 * Turns the builder state of one training lesson attempt into a versioned JSON object and back,
 * with the craft nested through CraftBlueprintCodec. Encode always writes schemaVersion 1 and
 * every property. Decode rejects any text that is not a schema-1 object, or that lacks a non-blank
 * lesson ID, a positive attempt token or a craft object. It fills the other fields with defaults
 * when they are missing. Matching a draft against the catalog's lesson and template versions
 * happens in TrainingStore.TryLoadDraft, not here.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket;
using GarleZa.Core.Training;

namespace GarleZa.Persistence;

/// <summary>One training lesson's current unlaunched editor state.</summary>
public sealed record TrainingBuilderDraft
{
    public required string LessonId { get; init; }
    public required long AttemptToken { get; init; }
    public required int LessonVersion { get; init; }
    /// <summary>
    /// Drafts built in code get the current template version. A decoded draft with no
    /// templateVersion field gets 0, which TryLoadDraft then rejects as a mismatch.
    /// </summary>
    public int TemplateVersion { get; init; } = TrainingSession.TemplateVersion;
    public string? SpawnBodyId { get; init; }
    public string? SpawnStructureId { get; init; }
    public bool ContinuingFlight { get; init; }
    public required CraftBlueprint Craft { get; init; }
    public IReadOnlyList<string> CompletedGuidanceStepIds
    { get; init; } = Array.Empty<string>();

    public string Encode()
    {
        var completed = new JsonArray();
        foreach (string step in CompletedGuidanceStepIds)
            AotJson.Add(completed, step);
        // The craft is re-parsed from the codec's string so it nests as a JSON object rather than
        // a quoted string. Null spawn IDs are written as JSON null.
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["lessonId"] = LessonId,
            ["attemptToken"] = AttemptToken,
            ["lessonVersion"] = LessonVersion,
            ["templateVersion"] = TemplateVersion,
            ["completedGuidanceStepIds"] = completed,
            ["spawnBodyId"] = SpawnBodyId,
            ["spawnStructureId"] = SpawnStructureId,
            ["continuingFlight"] = ContinuingFlight,
            ["craft"] = JsonNode.Parse(CraftBlueprintCodec.Encode(Craft)),
        };
        return root.ToJsonString(JsonOptions.Indented());
    }

    public static TrainingBuilderDraft Decode(string json)
    {
        var root = JsonNode.Parse(json)?.AsObject() ??
            throw new SavegameCodecException("Training draft is not an object.");
        // A missing schemaVersion reads as null, which is not 1, so it is rejected as an
        // unsupported version.
        if (root["schemaVersion"]?.GetValue<int>() != 1)
            throw new SavegameCodecException("Unsupported training draft version.");
        string? id = root["lessonId"]?.GetValue<string>();
        // A missing token becomes 0 and so fails the positive-token check below.
        long token = root["attemptToken"]?.GetValue<long>() ?? 0;
        if (string.IsNullOrWhiteSpace(id) || token <= 0)
            throw new SavegameCodecException("Training draft has no valid lesson or attempt.");
        var craftNode = root["craft"]?.AsObject() ??
            throw new SavegameCodecException("Training draft has no rocket.");
        var completed = new List<string>();
        // If the step list is missing or is not an array, the result is an empty list. Null
        // entries are skipped.
        if (root["completedGuidanceStepIds"] is JsonArray steps)
        {
            foreach (var node in steps)
                if (node is not null) completed.Add(node.GetValue<string>());
        }
        // LessonId is known to be non-blank here. Missing version fields become 0. The craft goes
        // through DecodeRecovering on the re-serialized node.
        return new TrainingBuilderDraft
        {
            LessonId = id!,
            AttemptToken = token,
            LessonVersion = root["lessonVersion"]?.GetValue<int>() ?? 0,
            TemplateVersion = root["templateVersion"]?.GetValue<int>() ?? 0,
            SpawnBodyId = root["spawnBodyId"]?.GetValue<string>(),
            SpawnStructureId = root["spawnStructureId"]?.GetValue<string>(),
            ContinuingFlight = root["continuingFlight"]?.GetValue<bool>() ?? false,
            Craft = CraftBlueprintCodec.DecodeRecovering(
                craftNode.ToJsonString()),
            CompletedGuidanceStepIds = completed,
        };
    }
}
