using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

public static partial class BodyDefCodec
{
    // The water and star-look readers, over the shared helpers that take their arguments by ref.

    /// <summary>An authored water value within [min, max]; null when absent, or after an error.</summary>
    private static double? RequiredWaterDouble(JsonObject json, string key, double min, double max, string path, CodecErrors errors)
    {
        var args = new NumberReadArgs { json = json, path = path, errors = errors };
        return OptionalRange(key, min, max, ref args);
    }

    /// <summary>A water value of at least <paramref name="minimum"/>, or <paramref name="fallback"/>.</summary>
    private static double OptionalWaterDouble(JsonObject json, string key, double fallback, double minimum, string path, CodecErrors errors)
    {
        var args = new NumberReadArgs { json = json, path = path, errors = errors };
        return RequiredAtLeast(key, fallback, minimum, ref args);
    }

    /// <summary>A liquid property above <paramref name="minimum"/>, or null; "NaN" stands for "does not apply" where allowed.</summary>
    private static double? OptionalLiquidPropertyDouble(JsonObject json, string key, double minimum, bool allowNaN, string path, CodecErrors errors)
    {
        if (allowNaN && json[key] is JsonValue v && v.TryGetValue(out string? text) && text == "NaN") return double.NaN;
        var args = new NumberReadArgs { json = json, path = path, errors = errors };
        return OptionalAtLeast(key, minimum, false, ref args);
    }

    private static double? ReadDepthAtWhiteMetres(JsonObject json, string path, CodecErrors errors)
    {
        var args = new NumberReadArgs { json = json, path = path, errors = errors };
        return OptionalDepthAtWhite(ref args);
    }

    /// <summary>A star-look control in [0, 1], or null.</summary>
    private static double? OptionalUnit(JsonObject json, string key, string path, CodecErrors errors) =>
        OptionalRange(json, key, 0, 1, path, errors);

    private static double? OptionalRange(JsonObject json, string key, double min, double max, string path, CodecErrors errors)
    {
        var args = new NumberReadArgs { json = json, path = path, errors = errors };
        return OptionalRange(key, min, max, ref args);
    }

    private static uint? OptionalStarColor(JsonObject json, string key, string path, CodecErrors errors)
    {
        var args = new StarReadArgs { obj = json, path = path, errors = errors };
        return OptionalColour(key, ref args);
    }

    /// <summary>The star look's optional "dimming" object.</summary>
    private static StarDimmingDef? ReadStarDimming(JsonObject json, string path, CodecErrors errors)
    {
        var args = new StarReadArgs { obj = json, path = path, errors = errors };
        return ReadDimming(ref args);
    }

    /// <summary>The body's terrain kind as authored ("layers", "sampledRadial", …), or null; the topology a patch may change.</summary>
    private static string? TerrainKindOf(JsonObject json) =>
        json["terrain"] is JsonObject terrain ? OptionalNonEmptyString(terrain, "kind") : null;
}
