/*
 * Converts training progress and the active lesson attempt to and from versioned JSON. Both
 * formats carry schemaVersion 1, and ReadRoot checks it before any field is read. String lists are
 * stored as JSON arrays through Strings and ReadStrings. An attempt embeds a full savegame
 * checkpoint encoded by SavegameCodec. Decoding refuses a checkpoint whose Mode is not "training",
 * so a decoded attempt always carries a training-mode save.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Training;

namespace GarleZa.Persistence;

/// <summary>External training profile and active-attempt codec.</summary>
public static class TrainingCodec
{
    public static string EncodeProfile(TrainingProgressState progress)
    {
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["completedLessonIds"] = Strings(progress.CompletedLessonIds),
            ["currentLessonId"] = progress.CurrentLessonId,
            ["attemptNumber"] = progress.AttemptNumber,
        };
        return root.ToJsonString(JsonOptions.Indented());
    }

    /// <summary>
    /// If fields are missing, a default state comes back: an empty completed list, no current
    /// lesson and attempt number 0.
    /// </summary>
    public static TrainingProgressState DecodeProfile(string json)
    {
        var root = ReadRoot(json);
        return new TrainingProgressState(
            ReadStrings(root["completedLessonIds"]),
            root["currentLessonId"]?.GetValue<string>(),
            root["attemptNumber"]?.GetValue<long>() ?? 0);
    }

    public static string EncodeAttempt(TrainingAttempt attempt)
    {
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["lessonId"] = attempt.LessonId,
            ["attemptToken"] = attempt.AttemptToken,
            ["templateVersion"] = attempt.TemplateVersion,
            ["lessonVersion"] = attempt.LessonVersion,
            ["completedGuidanceStepIds"] = Strings(attempt.CompletedGuidanceStepIds),
            ["checkpoint"] = JsonNode.Parse(SavegameCodec.Encode(attempt.Checkpoint)),
        };
        return root.ToJsonString(JsonOptions.Indented());
    }

    public static TrainingAttempt DecodeAttempt(string json)
    {
        var root = ReadRoot(json);
        string? id = root["lessonId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(id))
            throw new SavegameCodecException("Training attempt has no lesson ID.");
        // A missing token reads as 0 and is rejected like a negative one.
        long token = root["attemptToken"]?.GetValue<long>() ?? 0;
        if (token <= 0)
            throw new SavegameCodecException("Training attempt has an invalid token.");
        var checkpoint = root["checkpoint"]?.AsObject()
            ?? throw new SavegameCodecException("Training attempt has no checkpoint.");
        // The checkpoint is re-serialized and passed through SavegameCodec.Decode, so the
        // savegame's own validation applies before the mode check.
        var save = SavegameCodec.Decode(checkpoint.ToJsonString());
        if (save.Mode != "training")
            throw new SavegameCodecException("Training checkpoint is not an isolated training world.");
        return new TrainingAttempt
        {
            LessonId = id!,
            AttemptToken = token,
            TemplateVersion = root["templateVersion"]?.GetValue<int>() ?? 0,
            LessonVersion = root["lessonVersion"]?.GetValue<int>() ?? 0,
            Checkpoint = save,
            CompletedGuidanceStepIds = ReadStrings(root["completedGuidanceStepIds"]),
        };
    }

    /// <summary>
    /// Shared by both decoders. Text that is not an object, or has a missing or different
    /// schemaVersion, throws SavegameCodecException. Nothing here writes or removes the file.
    /// </summary>
    private static JsonObject ReadRoot(string json)
    {
        var root = JsonNode.Parse(json)?.AsObject() ??
            throw new SavegameCodecException("Training file is not a JSON object.");
        if (root["schemaVersion"]?.GetValue<int>() != 1)
            throw new SavegameCodecException(
                "Unsupported training file version. The original file has been kept.");
        return root;
    }

    private static JsonArray Strings(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (string value in values) AotJson.Add(array, value);
        return array;
    }

    /// <summary>
    /// A null node yields an empty list and null items are skipped. A node that is not an array
    /// makes AsArray throw.
    /// </summary>
    private static List<string> ReadStrings(JsonNode? node)
    {
        var list = new List<string>();
        if (node is null) return list;
        foreach (var item in node.AsArray()) if (item is not null) list.Add(item.GetValue<string>());
        return list;
    }
}
