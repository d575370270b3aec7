/*
 * Converts a set of starter records keyed by vessel id to and from a JSON object with one nested
 * object per vessel, crew as a string array and the signature as 16 hex digits. Encode and Decode
 * both filter through Valid. A record is kept only with non-empty ids, finite coordinates,
 * non-negative fuel, stages of at least -1 and up to 64 non-empty crew ids. Both stop at 4096
 * accepted records. Decode skips malformed entries one by one instead of failing the whole
 * overlay.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>The player-selected stock launcher that a planet has never really
/// claimed. It contains only state needed to move the canonical component along a
/// historical player orbit.</summary>
public sealed record UntouchedStarter(
    string OwnerKey,
    string BodyId,
    double X,
    double Y,
    double Angle,
    int Stages,
    double FuelKg,
    IReadOnlyList<string> CrewIds,
    ulong Signature);

/// <summary>Codec for a bounded, nested starter overlay.</summary>
public static class UntouchedStarterCodec
{
    /// <summary>Largest accepted overlay and largest written overlay.</summary>
    public const int MaximumRecords = 4096;

    /// <summary>
    /// Crew cap shared by Valid and Decode; Decode checks it before walking the array.
    /// </summary>
    private const int MaximumCrew = 64;

    /// <summary>Encodes only canonically valid records.</summary>
    public static JsonObject Encode(IReadOnlyDictionary<string, UntouchedStarter> records)
    {
        JsonObject result = new();
        foreach ((string vesselId, UntouchedStarter record) in records)
        {
            // The cap counts records already written, so skipped invalid records do not use up
            // slots.
            if (result.Count >= MaximumRecords) break;
            if (!Valid(vesselId, record)) continue;
            JsonArray crew = new();
            for (int index = 0; index < record.CrewIds.Count; index++)
            {
                AotJson.Add(crew, record.CrewIds[index]);
            }

            // The fixed-width hex form matters: a signature of 255 is written as
            // "00000000000000ff", and Decode rejects any signature text that is not exactly 16
            // characters.
            result[vesselId] = new JsonObject
            {
                ["owner"] = record.OwnerKey,
                ["body"] = record.BodyId,
                ["x"] = record.X,
                ["y"] = record.Y,
                ["angle"] = record.Angle,
                ["stages"] = record.Stages,
                ["fuel"] = record.FuelKg,
                ["crew"] = crew,
                ["signature"] = record.Signature.ToString("x16", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
        return result;
    }

    /// <summary>Decodes only canonically valid records.</summary>
    public static IReadOnlyDictionary<string, UntouchedStarter>? Decode(JsonNode? node)
    {
        // A null node returns null, while every other input returns a dictionary, possibly empty.
        if (node is null) return null;
        Dictionary<string, UntouchedStarter> records = new(StringComparer.Ordinal);
        // A root that is not an object yields an empty dictionary rather than null.
        if (node is not JsonObject root) return records;
        foreach ((string vesselId, JsonNode? child) in root)
        {
            if (records.Count >= MaximumRecords) break;
            // An oversized crew array is rejected before any list is allocated for it.
            if (child is not JsonObject fields || fields["crew"] is not JsonArray crew || crew.Count > MaximumCrew)
            {
                continue;
            }
            List<string> crewIds = new(crew.Count);
            bool validCrew = true;
            foreach (JsonNode? item in crew)
            {
                // One non-string or empty crew item rejects the whole record rather than just that
                // item.
                if (item is JsonValue value && value.TryGetValue(out string? id) && id.Length > 0)
                {
                    crewIds.Add(id);
                }
                else validCrew = false;
            }
            // Every field must be present and well typed. "00000000000000ff" parses to 255, while
            // "ff" fails the length check.
            if (!validCrew || !Text(fields["owner"], out string owner) || !Text(fields["body"], out string body) ||
                !Number(fields["x"], out double x) || !Number(fields["y"], out double y) || !Number(fields["angle"], out double angle) ||
                !Number(fields["fuel"], out double fuel) || fields["stages"] is not JsonValue stageNode ||
                !stageNode.TryGetValue(out int stages) || !Text(fields["signature"], out string signatureText) ||
                signatureText.Length != 16 ||
                !ulong.TryParse(signatureText, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out ulong signature))
            {
                continue;
            }

            UntouchedStarter record = new(owner, body, x, y, angle, stages, fuel, crewIds, signature);
            // Valid still applies the rules that parsing alone does not enforce: non-negative fuel
            // and stages of at least -1.
            if (Valid(vesselId, record)) records[vesselId] = record;
        }
        return records;
    }

    private static bool Valid(string vesselId, UntouchedStarter record)
    {
        if (vesselId.Length == 0 || record.OwnerKey.Length == 0 || record.BodyId.Length == 0) return false;
        if (!double.IsFinite(record.X) || !double.IsFinite(record.Y) || !double.IsFinite(record.Angle)) return false;
        // Stages may be -1 but not lower.
        if (!double.IsFinite(record.FuelKg) || record.FuelKg < 0.0 || record.Stages < -1) return false;
        if (record.CrewIds.Count > MaximumCrew) return false;
        for (int index = 0; index < record.CrewIds.Count; index++)
        {
            if (string.IsNullOrEmpty(record.CrewIds[index])) return false;
        }
        return true;
    }

    private static bool Text(JsonNode? node, out string text)
    {
        text = "";
        // An empty string counts as missing, and a non-string JSON value fails TryGetValue.
        return node is JsonValue value && value.TryGetValue(out text!) && text.Length > 0;
    }

    private static bool Number(JsonNode? node, out double number)
    {
        number = 0.0;
        // A JSON value that cannot be read as a double fails here, so a missing or text coordinate
        // drops the record.
        return node is JsonValue value && value.TryGetValue(out number) && double.IsFinite(number);
    }
}
