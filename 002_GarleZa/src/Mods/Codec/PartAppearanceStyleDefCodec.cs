/*
 * Converts a style definition between its JSON object form and PartAppearanceStyleDef. TryFromJson
 * adds each problem it finds to the shared CodecErrors, prefixed with the given path. It returns
 * null when a required string, the channel or the tags are unusable. Bad mesh segment counts are
 * reported but fall back to 1, so the style is still built. ToJson leaves out optional keys that
 * hold defaults, and TryFromJson restores those same defaults when the keys are absent, so a
 * definition round-trips.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

/// <summary>
/// JSON codec for a mod-contributed <see cref="PartAppearanceStyleDef"/>. Shape:
/// <c>{ "id", "name", "channel": "marking"|"surface", "texture", "tags": ["…"] }</c>.
/// </summary>
public static class PartAppearanceStyleDefCodec
{
    public static PartAppearanceStyleDef? TryFromJson(JsonObject json, string path, CodecErrors errors)
    {
        // All three required strings are read before the null check, so one bad object reports
        // every missing key at once rather than only the first.
        var id = RequiredString(json, "id", path, errors);
        var texture = RequiredString(json, "texture", path, errors);
        var channel = RequiredString(json, "channel", path, errors);
        if (id is null || texture is null || channel is null)
            return null;
        // Matching ignores case, so "Surface" is accepted; any other value becomes null and is
        // rejected below.
        var channel2 = channel.Equals("marking", StringComparison.OrdinalIgnoreCase) ? PartAppearanceChannel.Marking
            : channel.Equals("surface", StringComparison.OrdinalIgnoreCase) ? PartAppearanceChannel.Surface : (PartAppearanceChannel?)null;
        if (channel2 is null)
        {
            errors.Add($"{path}: `channel` must be `marking` or `surface`.");
            return null;
        }
        var tags = new List<string>();
        // Non-string and blank entries are dropped without an error: ["hull", 3, " "] yields one
        // tag. An array with none left fails below, as does a missing or non-array tags key.
        if (json["tags"] is JsonArray tagArray)
            foreach (var item in tagArray)
                if (item is JsonValue v && v.TryGetValue<string>(out var tag) && !string.IsNullOrWhiteSpace(tag))
                    tags.Add(tag);
        if (tags.Count == 0)
        {
            errors.Add($"{path}: style needs a non-empty `tags` array.");
            return null;
        }
        // A missing, non-string or blank name falls back to the id.
        var name = json["name"] is JsonValue nv && nv.TryGetValue<string>(out var n) && !string.IsNullOrWhiteSpace(n) ? n : id;
        // Both taper counts are read even if the other fails, and an invalid one is still built as
        // 1.
        var taperColumns = OptionalMeshSegments(json, "taperColumns", path, errors);
        var taperRows = OptionalMeshSegments(json, "taperRows", path, errors);
        // preserveAspect is true only for a JSON boolean true, and a missing or non-integer order
        // gives 0; neither adds an error.
        return new PartAppearanceStyleDef
        {
            Id = id, Name = name, Channel = channel2.Value, TextureRef = texture,
            PreserveAspect = json["preserveAspect"] is JsonValue preserve && preserve.TryGetValue<bool>(out var keepAspect) && keepAspect,
            TaperMeshColumns = taperColumns, TaperMeshRows = taperRows,
            SortOrder = json["order"] is JsonValue order && order.TryGetValue<int>(out var o) ? o : 0, Tags = tags,
        };
    }

    /// <summary>
    /// Channel is written in lowercase whatever case it was read in, and any channel other than
    /// Marking is written as surface.
    /// </summary>
    public static JsonObject ToJson(PartAppearanceStyleDef def)
    {
        var tags = new JsonArray();
        foreach (var t in def.Tags) AotJson.Add(tags, t);
        var json = new JsonObject
        {
            ["id"] = AotJson.V(def.Id), ["name"] = AotJson.V(def.Name),
            ["channel"] = AotJson.V(def.Channel == PartAppearanceChannel.Marking ? "marking" : "surface"),
            ["texture"] = AotJson.V(def.TextureRef), ["tags"] = tags,
        };
        // Optional keys are omitted when they hold the values TryFromJson assumes for absent keys
        // (false, 1, 1, 0).
        if (def.PreserveAspect) json["preserveAspect"] = AotJson.V(true);
        if (def.TaperMeshColumns != 1) json["taperColumns"] = AotJson.V(def.TaperMeshColumns);
        if (def.TaperMeshRows != 1) json["taperRows"] = AotJson.V(def.TaperMeshRows);
        if (def.SortOrder != 0) json["order"] = AotJson.V(def.SortOrder);
        return json;
    }

    /// <summary>
    /// An absent key gives 1 silently; a non-integer or a value outside 1..256, such as 0 or 300,
    /// adds an error and still returns 1.
    /// </summary>
    private static int OptionalMeshSegments(JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json[key] is null) return 1;
        if (json[key] is JsonValue v && v.TryGetValue<int>(out var value) && value is >= 1 and <= 256) return value;
        errors.Add($"{path}: `{key}` must be an integer from 1 to 256.");
        return 1;
    }
    /// <summary>
    /// Whitespace-only strings count as missing; null is returned after adding the error so the
    /// caller can collect every failure.
    /// </summary>
    private static string? RequiredString(JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
            return s;
        errors.Add($"{path}: style needs a non-empty string `{key}`.");
        return null;
    }
}
