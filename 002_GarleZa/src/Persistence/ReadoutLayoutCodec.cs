/*
 * Converts a ReadoutLayout to and from a JsonObject. Encode always writes the scalar settings, and
 * writes a "rows" object only for situations the layout reports as custom, keyed by situation id
 * and listing catalog stat ids. Decode starts from a fresh layout and overwrites only the fields
 * whose JSON value has the expected type, so absent or mistyped keys keep the layout's defaults
 * rather than failing the load.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Persistence;

/// <summary>
/// The player's HUD readout: which stats they fly with on each phase, the size, opacity and appearance.
/// Only survives a save when stored — a save we wrote ourselves must not silently forget it.
/// </summary>
public static class ReadoutLayoutCodec
{
    /// <summary>The layout to store.</summary>
    public static JsonObject Encode(ReadoutLayout layout)
    {
        // Font is stored as a lowercase word. Any font other than Sans or Display is written as
        // "mono", and Decode reads any unrecognised word back as Mono.
        var root = new JsonObject
        {
            ["enabled"] = AotJson.V(layout.Enabled),
            ["font"] = AotJson.V(layout.Font switch { ReadoutFont.Sans => "sans", ReadoutFont.Display => "display", _ => "mono" }),
            ["sizePercent"] = AotJson.V(layout.SizePercent),
            ["opacityPercent"] = AotJson.V(layout.OpacityPercent),
            ["backing"] = AotJson.V(layout.Backing),
            ["valueColors"] = AotJson.V(layout.ValueColors),
        };
        var rows = new JsonObject();
        // Situations without custom rows get no entry, so Decode leaves their rows untouched.
        // Stats are written by their catalog Id.
        foreach (FlightSituation situation in ReadoutCatalog.Situations)
        {
            if (!layout.IsCustom(situation)) continue;
            var ids = new JsonArray();
            foreach (ReadoutStat stat in layout.RowsFor(situation, touchHud: false))
                AotJson.Add(ids, ReadoutCatalog.Get(stat).Id);
            rows[ReadoutCatalog.SituationId(situation)] = ids;
        }
        // The "rows" key is left out entirely when no situation is custom.
        if (rows.Count > 0) root["rows"] = rows;
        return root;
    }

    public static ReadoutLayout? Decode(JsonObject root)
    {
        var layout = new ReadoutLayout();

        if (Bool(root, "enabled") is bool enabled) layout.Enabled = enabled;
        if (root["font"] is JsonValue font && font.TryGetValue(out string? text))
            layout.Font = text switch { "sans" => ReadoutFont.Sans, "display" => ReadoutFont.Display, _ => ReadoutFont.Mono };
        if (Int(root, "sizePercent") is int size) layout.SizePercent = size;
        if (Int(root, "opacityPercent") is int opacity) layout.OpacityPercent = opacity;
        if (Bool(root, "backing") is bool backing) layout.Backing = backing;
        if (Bool(root, "valueColors") is bool colors) layout.ValueColors = colors;

        if (root["rows"] is JsonObject rows)
        {
            foreach (FlightSituation situation in ReadoutCatalog.Situations)
            {
                // A situation with no array under its id keeps its default rows. An array that is
                // present is applied even when it is empty.
                if (rows[ReadoutCatalog.SituationId(situation)] is not JsonArray ids) continue;
                var picked = new List<ReadoutStat>();
                // Entries that are not strings, or that name no catalog stat, are dropped. An
                // unknown id therefore shortens the row instead of rejecting the layout.
                foreach (JsonNode? node in ids)
                    if (node is JsonValue v && v.TryGetValue(out string? id) && ReadoutCatalog.TryById(id!, out ReadoutStatDef def))
                        picked.Add(def.Stat);
                layout.SetRows(situation, picked);
            }
        }

        return layout;
    }

    private static bool? Bool(JsonObject root, string key)
        => root[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>JSON numbers arrive either way: whole numbers as int, fractional ones not.</summary>
    private static int? Int(JsonObject root, string key)
    {
        // Whole numbers are read as int first. Otherwise a finite double is clamped to ±1,000,000
        // and rounded: 87.6 gives 88, and 1e9 gives 1,000,000. NaN, infinities and non-numbers
        // give null.
        if (root[key] is not JsonValue v) return null;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out double d) && double.IsFinite(d))
            return (int)Math.Round(Math.Clamp(d, -1_000_000d, 1_000_000d));
        return null;
    }
}
