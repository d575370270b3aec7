/*
 * Upgrades legacy save, blueprint and progression JSON to the v25 part-size catalog, using a
 * mapping table embedded as a resource. MayUpgrade streams the raw UTF-8 once and answers whether
 * any object could hit an upgrade or rejection rule, without building a node tree. UpgradeDocument
 * then walks a parsed tree recursively, applying progression, blueprint and role-id rewrites in
 * place and throwing on unsupported schema versions. Scan's version thresholds follow the checks
 * in UpgradeDocument, UpgradeProgression and UpgradeBlueprint, so a rule changed in one place
 * needs the matching change in the other.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Persistence;

public static class LegacyPartSizeMigration
{
    /// <summary>
    /// Loaded and parsed on first use, and a missing resource throws InvalidDataException from that
    /// first access. The root holds a "parts" table and a "defaults" table keyed by old part id;
    /// entries read here carry catalog, width, height and optionally variant and look.
    /// </summary>
    private static readonly Lazy<JsonObject> Map = new(() =>
    {
        using var stream = typeof(LegacyPartSizeMigration).Assembly
            .GetManifestResourceStream("GarleZa.Migrations.part-sizes-v25.json")
            ?? throw new InvalidDataException("Missing part-size migration map.");
        return (JsonNode.Parse(stream)!).AsObject();
    });

    /// <summary>
    /// Checks "parts" before "defaults". An id absent from both, or an entry with no catalog, comes
    /// back unchanged, so a result equal to the input means no rename.
    /// </summary>
    public static string CatalogId(string oldId)
    {
        var node = Map.Value["parts"]?[oldId] ?? Map.Value["defaults"]?[oldId];
        return node?["catalog"]?.GetValue<string>() ?? oldId;
    }

    /// <summary>
    /// True only for ids listed in "parts" (not "defaults") whose entry renames the catalog or adds
    /// a variant.
    /// </summary>
    public static bool IsRetiredStockIdentity(string id)
        => Map.Value["parts"]?[id] is JsonObject part &&
           (part["catalog"]!.GetValue<string>() != id || part["variant"] is not null);

    /// <summary>
    /// A true result means the document may need UpgradeDocument, and false means no rule can fire.
    /// Malformed JSON also counts as true, so it goes down the full path.
    /// </summary>
    public static bool MayUpgrade(ReadOnlySpan<byte> utf8)
    {
        try
        {
            return Scan(utf8);
        }
        catch (JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// Keeps one Frame per open object or array. Each object frame records which recognised
    /// property it just read (Pending) and which of schemaVersion, parts, name and vessels it held.
    /// The decision is made at its EndObject, so property order does not matter.
    /// </summary>
    private static bool Scan(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8);
        var frames = new List<Frame>();
        int depth = 0;
        // Frames are reused by depth rather than allocated per container, and Reset clears what
        // the previous container at that depth left.
        Frame Push(bool isObject, bool isRoleList, bool isRole)
        {
            if (depth == frames.Count) frames.Add(new Frame());
            var frame = frames[depth++];
            frame.Reset(isObject, isRoleList, isRole);
            return frame;
        }
        while (reader.Read())
        {
            var frame = depth > 0 ? frames[depth - 1] : null!;
            // Pending is read before it is cleared, so it applies to exactly one value token, the
            // one right after the property name. When that value is [ or {, markers such as Parts
            // land on the parent object.
            var field = frame is { IsObject: true } ? frame.Pending : Field.None;
            if (frame is { IsObject: true } && reader.TokenType != JsonTokenType.PropertyName) frame.Pending = Field.None;
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                // Escaped or repeated names end the scan with true. Keys are compared by hash, so
                // two different names that collide also count as a repeat, which only errs toward
                // true.
                if (reader.ValueIsEscaped || !frame.Keys.Add(HashOf(reader.ValueSpan))) return true;
                frame.Pending = reader.ValueTextEquals("schemaVersion"u8) ? Field.SchemaVersion
                    : reader.ValueTextEquals("parts"u8) ? Field.Parts
                    : reader.ValueTextEquals("name"u8) ? Field.Name
                    : reader.ValueTextEquals("vessels"u8) ? Field.Vessels
                    : reader.ValueTextEquals("unlockedPartIds"u8) ? Field.UnlockedPartIds
                    : reader.ValueTextEquals("roles"u8) ? Field.Roles
                    : frame.IsRole && reader.ValueTextEquals("catalogId"u8) ? Field.CatalogId
                    : Field.None;
                continue;
            }
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    Push(true, false, frame != null && frame.IsRoleList);
                    break;
                case JsonTokenType.StartArray:
                    // The flag goes on the object that owns this array property. Push then opens
                    // the array frame, marked as a role list when the property was "roles", so
                    // objects inside it become role frames.
                    if (field == Field.Parts) frame.Parts = true;
                    else if (field == Field.Vessels) frame.Vessels = true;
                    else if (field == Field.UnlockedPartIds) frame.Unlocked = true;
                    Push(false, field == Field.Roles, false);
                    break;
                case JsonTokenType.EndObject:
                    var finished = frames[--depth];
                    // Vessels above 101 are rejected. A blueprint (parts plus name) below 25 is
                    // upgraded and above 32 is rejected. unlockedPartIds below 89 are converted.
                    // Example: {"schemaVersion":24,"name":"x","parts":[]} returns true, and the
                    // same object with schemaVersion 30 does not.
                    if (finished.SchemaVersion is int version)
                    {
                        if (finished.Vessels && version > 101) return true;
                        if (finished.Parts && finished.Name && version is < 25 or > 32) return true;
                        if (finished.Unlocked && version < 89) return true;
                    }
                    break;
                case JsonTokenType.EndArray:
                    depth--;
                    break;
                case JsonTokenType.Number:
                    // Only an integer schemaVersion is kept. A name counts when it is a number,
                    // string or boolean, matching the JsonValue test in UpgradeDocument; a JSON
                    // null name is not a JsonValue there.
                    if (field == Field.SchemaVersion && reader.TryGetInt32(out int number)) frame.SchemaVersion = number;
                    else if (field == Field.Name) frame.Name = true;
                    break;
                case JsonTokenType.String:
                    if (field == Field.Name) frame.Name = true;
                    else if (field == Field.CatalogId && CatalogId(reader.GetString()!) != reader.GetString()) return true;
                    break;
                case JsonTokenType.True:
                case JsonTokenType.False:
                    if (field == Field.Name) frame.Name = true;
                    break;
            }
        }
        return false;
    }

    private enum Field : byte
    {
        None, SchemaVersion, Parts, Name, Vessels, UnlockedPartIds, Roles, CatalogId
    }

    private sealed class Frame
    {
        public bool IsObject, IsRoleList, IsRole;
        public Field Pending = Field.None;
        public int? SchemaVersion;
        public readonly HashSet<int> Keys = new();
        public bool Parts, Name, Vessels, Unlocked;
        public void Reset(bool isObject, bool isRoleList, bool isRole)
        {
            IsObject = isObject; IsRoleList = isRoleList; IsRole = isRole;
            Pending = Field.None; SchemaVersion = null;
            Parts = Name = Vessels = Unlocked = false; Keys.Clear();
        }
    }

    /// <summary>
    /// HashCode is seeded per process, so these values are comparable only within one run, which is
    /// all the per-object duplicate check needs.
    /// </summary>
    private static int HashOf(ReadOnlySpan<byte> name)
    {
        var hash = new HashCode();
        hash.AddBytes(name);
        return hash.ToHashCode();
    }

    /// <summary>
    /// An object throws InvalidDataException when it has a vessels array above schema 101, or a
    /// blueprint (parts array plus non-null name) below 3 or above 32. An object with an events
    /// array and schema above 1 returns false at once, so nothing beneath it is visited.
    /// </summary>
    public static bool UpgradeDocument(JsonNode node)
    {
        bool changed = false;
        if (node is JsonObject obj)
        {
            if (obj["schemaVersion"] is JsonValue version && version.TryGetValue(out int schemaVersion))
            {
                if (obj["vessels"] is JsonArray && schemaVersion > 101)
                    throw new InvalidDataException("Save was written by a newer game; original retained.");
                if (obj["parts"] is JsonArray && obj["name"] is JsonValue && schemaVersion is < 3 or > 32)
                    throw new InvalidDataException("Unsupported blueprint schema; original retained.");
                if (obj["events"] is JsonArray && schemaVersion > 1)
                    return false;
            }

            changed |= UpgradeProgression(obj);

            if (obj["parts"] is JsonArray && obj["name"] is JsonValue name85)
            {
                // A missing or non-integer schemaVersion reads as 0 and never qualifies. The
                // out-of-range blueprint schemas have already thrown above.
                int schema85 = obj["schemaVersion"] is JsonValue version85 &&
                    version85.TryGetValue(out int value) ? value : 0;
                if (schema85 is >= 3 and < 25)
                    changed |= UpgradeBlueprint(obj);
            }
            if (obj["roles"] is JsonArray roles)
                foreach (var role in roles.OfType<JsonObject>())
                    if (role["catalogId"] is JsonValue catalog && catalog.TryGetValue(out string? id))
                    {
                        var canonical = CatalogId(id);
                        if (canonical != id) { role["catalogId"] = canonical; changed = true; }
                    }
            // Values are copied to an array before descending. Recursion reaches nested blueprints
            // and progression objects at any depth.
            foreach (var child in obj.Select(p => p.Value).ToArray())
                if (child is not null) changed |= UpgradeDocument(child);
        }
        else if (node is JsonArray array)
            foreach (var child in array)
                if (child is not null) changed |= UpgradeDocument(child);
        return changed;
    }

    /// <summary>
    /// Runs only for an integer schema below 89 with an unlockedPartIds array. Each id mapped in
    /// "parts" becomes a catalog/width/height(/variant) choice, added unless a deep-equal choice
    /// exists, and the id is removed. Example: ids ["a","b"] with only "a" mapped leaves ["b"] and
    /// one new choice.
    /// </summary>
    public static bool UpgradeProgression(JsonObject obj)
    {
        if (obj["schemaVersion"] is not JsonValue version ||
            !version.TryGetValue(out int value) || value >= 89 ||
            obj["unlockedPartIds"] is not JsonArray ids) return false;
        var choices = obj["unlockedPartChoices"] as JsonArray ?? new JsonArray();
        bool changed = false;
        // Walks backwards so RemoveAt does not shift indices still to be visited.
        for (int i = ids.Count - 1; i >= 0; i--)
        { if (ids[i] is JsonValue id && id.TryGetValue(out string? oldId) &&
              Map.Value["parts"]?[oldId] is JsonObject part)
          {
              var choice = new JsonObject { ["catalog"] = part["catalog"]!.DeepClone(),
                  ["width"] = part["width"]!.DeepClone(), ["height"] = part["height"]!.DeepClone() };
              if (part["variant"] is not null) choice["variant"] = part["variant"]!.DeepClone();
              if (!choices.Any(c => JsonNode.DeepEquals(c, choice))) AotJson.Add(choices, choice);
              ids.RemoveAt(i); changed = true;
          }}
        if (changed && obj["unlockedPartChoices"] is null) obj["unlockedPartChoices"] = choices;
        return changed;
    }

    /// <summary>
    /// Returns false unless the schema is 3–24 and parts is an array; past that check it always
    /// returns true and sets schema 25, even if no part matched. Parts without a string catalog are
    /// skipped untouched.
    /// </summary>
    public static bool UpgradeBlueprint(JsonObject blueprint)
    {
        int schemaVersion = blueprint["schemaVersion"]?.GetValue<int>() ?? 0;
        if (schemaVersion is < 3 or >= 25 ||
            blueprint["parts"] is not JsonArray parts) return false;
        if (schemaVersion < 18 && blueprint.ContainsKey("decalImages"))
            throw new BlueprintCodecException("Decal image tables require blueprint schema 18 or later.");
        foreach (var part in parts.OfType<JsonObject>())
        {
            if (part["catalog"] is not JsonValue idValue || !idValue.TryGetValue(out string? id)) continue;
            if (schemaVersion == 24 && part.ContainsKey("variant") &&
                (part["variant"] is not JsonValue variant || !variant.TryGetValue(out string? family) ||
                 string.IsNullOrWhiteSpace(family)))
                throw new BlueprintCodecException("Malformed legacy variant key.");
            // Runs before sizing because UpgradeLeg rewrites freeW and freeH, which Dimension
            // reads below.
            if (schemaVersion < 20) UpgradeLeg(part, id);
            string mapKey = schemaVersion == 24 && part["variant"] is JsonValue variantValue &&
                           variantValue.TryGetValue(out string? retained) ? retained : id;
            // Schema 23 looks in "defaults" first. Other schemas prefer "parts" and then
            // "defaults".
            var named = (schemaVersion == 23 ? Map.Value["defaults"]?[mapKey] : null) ??
                        Map.Value["parts"]?[mapKey] ??
                        Map.Value["defaults"]?[mapKey];
            if (named is not null)
            {
                if (schemaVersion == 24 && part.ContainsKey("variant") &&
                    named["catalog"]!.GetValue<string>() != CatalogId(id))
                    throw new BlueprintCodecException("Mismatched legacy variant family.");
                part["catalog"] = named["catalog"]!.DeepClone();
                // Example: wCells 10 with no freeW gives width 2 (10 / 5). If the map width is 1,
                // the mismatch stores both presetWidth and presetHeight from the map.
                part["width"] = Dimension(part, "freeW", "wCells", named["width"]);
                part["height"] = Dimension(part, "freeH", "hCells", named["height"]);
                if (Differs(part["width"], named["width"]) || Differs(part["height"], named["height"]))
                {
                    part["presetWidth"] = named["width"]!.DeepClone();
                    part["presetHeight"] = named["height"]!.DeepClone();
                }
                if (named["variant"] is not null) part["variant"] = named["variant"]!.DeepClone();
                else part.Remove("variant");
            if (named["look"] is JsonObject look)
                foreach (var entry in look)
                    if (!part.ContainsKey(entry.Key)) part[entry.Key] = entry.Value?.DeepClone();
            }
            else
            {
                if (part["freeW"] is not null || part["wCells"] is not null) part["width"] = Dimension(part, "freeW", "wCells", null);
                if (part["freeH"] is not null || part["hCells"] is not null) part["height"] = Dimension(part, "freeH", "hCells", null);
            }
            foreach (var key in new[] { "wCells", "hCells", "freeW", "freeH" }) part.Remove(key);
        }
        blueprint["schemaVersion"] = 25;
        return true;
    }

    /// <summary>
    /// Only two numeric values more than 1e-6 apart differ. A missing or non-numeric side counts as
    /// equal.
    /// </summary>
    private static bool Differs(JsonNode? actual, JsonNode? named)
        => actual is JsonValue a && named is JsonValue b && a.TryGetValue(out double left) && b.TryGetValue(out double right) &&
           Math.Abs(left - right) > 1e-6;

    private static JsonNode? Dimension(JsonObject part, string free, string cells, JsonNode? fallback)
    {
        if (part[free] is { } value) return value.DeepClone();
        if (part[cells] is { } old) return JsonValue.Create(old.GetValue<double>() / 5d);
        return fallback?.DeepClone();
    }

    /// <summary>
    /// Affects only the three listed leg ids; other ids return at once. The old height becomes the
    /// new width, and the part moves along the axis its Top face points to.
    /// </summary>
    private static void UpgradeLeg(JsonObject part, string id)
    {
        var (oldHeight, oldWidth) = id switch { "landing_leg_small" => (2.2, 0.4), "landing_leg_large" => (4.2, 0.8), "landing_leg_xl" => (8.2, 1.6), _ => (0.0, 0.0) };
        if (oldHeight == 0) return;
        double width = part["freeH"]?.GetValue<double>() ?? oldHeight;
        double height = part["freeH"] is not null ? width * oldWidth / oldHeight : oldWidth;
        int renderedAxis = PartOrientation.WorldDirOfLocalFace(part["rotation"]?.GetValue<int>() ?? 0, part["mirrored"]?.GetValue<bool>() ?? false, (int)GarleZa.Core.Rocket.Blueprint.BuildFace.Top);
        // Each side counts at least one 0.2-sized cell. Example for a small leg without freeH:
        // width 2.2 is 11 cells and height 0.4 is 2, so the move is 9.
        int topDelta = Math.Max(1, (int)Math.Round(width / 0.2)) - Math.Max(1, (int)Math.Round(height / 0.2));
        // An axis of 1 shifts x and 0 shifts y. A coordinate JsonCells.TryLong cannot read starts
        // from 0.
        if (renderedAxis == 1) part["x"] = (JsonCells.TryLong(part["x"], out long x) ? x : 0) + topDelta;
        if (renderedAxis == 0) part["y"] = (JsonCells.TryLong(part["y"], out long y) ? y : 0) + topDelta;
        if (part["freeH"] is not null) { part["freeW"] = width; part["freeH"] = height; }
    }
}
