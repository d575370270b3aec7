/*
 * Decodes part definitions from JSON and cleans the text the palette shows. Both FromJson and
 * TryFromJson pass work to Read, which adds each problem to a shared CodecErrors list instead of
 * stopping at the first. FromJson throws all gathered errors together, while TryFromJson returns
 * the partial part and leaves the errors to the caller.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

public static partial class PartDefCodec
{
    public const int MaxBuilderCategoryLength = 24;

    public const int CurrentSchemaVersion = 3;

    private const string FaceSpanNone = "none";
    private const string FaceSpanWhole = "whole";

    private const double MaxAbsAuthoredValue = 1E+30;
    public const int MaxCustomFuelNameLength = 40;

    private const double MaxAirFailurePressureKpa = 100000.0;
    /// <summary>One revolution per minute expressed in radians per second.</summary>
    private const double RadPerRpm        = 2.0 * System.Math.PI / 60.0;
    private const double DegToRad         = System.Math.PI / 180.0;

    private const string LawDescription =
        "\"area\", \"width\", \"height\", \"volume\", \"solid\", \"fixed\", or {\"width\": power, \"height\": power} with powers from 0 to 3";

    public static string? CleanBuilderCategory(string? raw)
    {
        if (raw is null)
            return null;

        var chars = raw.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Control characters become spaces so that the split below treats them as separators
            // instead of gluing words together.
            if (char.IsControl(chars[i]))
                chars[i] = ' ';
        }

        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps,
        // so "  Fuel\t\nTanks " becomes the pieces "Fuel" and "Tanks".
        var collapsed = new string(chars).Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
        // Input with no visible text yields null rather than an empty string, and any other result
        // is cut to MaxBuilderCategoryLength text elements.
        return collapsed.Length == 0
            ? null
            : ClampTextElements(string.Join(' ', collapsed), MaxBuilderCategoryLength);
    }

    /// <summary>
    /// Optional editor-palette section override.
    /// </summary>
    private static string? BuilderCategoryFrom(JsonObject json, string path, CodecErrors errors)
    {
        var node = json["builderCategory"];
        if (node is null)
            return null;
        // A number, array or object fails this test and is reported below, while an explicit JSON
        // null is treated as absent above.
        if (node is JsonValue value && value.TryGetValue<string>(out var raw))
            return CleanBuilderCategory(raw);
        errors.Add($"{JoinPath(path, "builderCategory")} must be a string");
        return null;
    }

    public static PartDef FromJson(JsonObject json, string path = "")
    {
        var errors = new CodecErrors();
        var part = Read(json, path, errors);
        if (errors.IsNotEmpty)
            throw new ModCodecException(errors.ToList());
        return part;
    }

    /// <summary>
    /// Non-throwing variant: errors are added to the caller's list and the part read so far is returned.
    /// </summary>
    public static PartDef? TryFromJson(JsonObject json, string path, CodecErrors errors)
    {
        return Read(json, path, errors);
    }
}
