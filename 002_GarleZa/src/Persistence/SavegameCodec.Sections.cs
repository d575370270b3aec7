/*
 * Converts the smaller save sections between in-memory records and System.Text.Json nodes. The
 * SavegameCodec decoders share the Text and Number readers, which turn a missing, wrong-kind or
 * non-finite field into null. An entry lacking a required field is skipped and optional fields
 * fall back to defaults, so a damaged entry costs only itself. Encoders omit some optional values,
 * and the survey encoder sorts its keys and ids so output does not depend on set order.
 * ColonyStockCodec is stricter: a malformed row throws SavegameCodecException, and amounts are
 * written as four-number arrays.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// The smaller save sections: rope pairs, contact exclusions, flags, rocks, the resource survey,
/// part inventories and beacons. Decoders skip damaged entries rather than failing the save.
/// </summary>
public static partial class SavegameCodec
{
    /// <summary>The non-empty strings of an array, in order; anything else gives an empty list.</summary>
    private static List<string> DecodeStringArray(JsonNode? node)
    {
        var result = new List<string>();
        if (node is JsonArray array)
            foreach (var item in array)
                if (item is JsonValue v && v.TryGetValue(out string? text) && !string.IsNullOrEmpty(text)) result.Add(text);
        return result;
    }

    /// <summary>
    /// Null when the key is absent, holds no JSON value, or holds a non-string. Decoders pair this
    /// with a Length &gt; 0 pattern to treat an empty string as missing too.
    /// </summary>
    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// NaN and infinities count as absent, so an optional field falls back to its default and a
    /// required one drops its entry.
    /// </summary>
    private static double? Number(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;

    internal static JsonArray EncodeRopePairs(IReadOnlyList<RopePair>? pairs)
    {
        // A null list encodes as an empty array rather than null.
        var array = new JsonArray();
        foreach (var p in pairs ?? [])
        {
            var node = new JsonObject
            {
                ["vesselA"] = p.VesselIdA, ["partA"] = p.PartInstanceIdA, ["vesselB"] = p.VesselIdB, ["partB"] = p.PartInstanceIdB,
                ["anchorA"] = EncodePair(p.AnchorLocalA.X, p.AnchorLocalA.Y), ["anchorB"] = EncodePair(p.AnchorLocalB.X, p.AnchorLocalB.Y),
                ["maxLength"] = p.MaxLength, ["commandA"] = (int)p.CommandA, ["commandB"] = (int)p.CommandB,
            };
            // Stiffness and Damping are written only when set; the decoder reads their absence
            // back as null through Number.
            if (p.Stiffness is { } stiffness) node["stiffness"] = stiffness;
            if (p.Damping is { } damping) node["damping"] = damping;
            // A zero braking value is omitted, and the decoder restores the missing key as 0, so
            // the round trip is exact.
            if (p.ApproachBraking != 0) node["approachBraking"] = p.ApproachBraking;
            AotJson.Add(array, node);
        }
        return array;
    }

    internal static IReadOnlyList<RopePair> DecodeRopePairs(JsonNode? node)
    {
        var result = new List<RopePair>();
        if (node is not JsonArray array) return result;
        foreach (var item in array)
        {
            // Both vessel ids, both part ids, maxLength and both anchors are required; if any is
            // missing or unreadable, the whole pair is skipped.
            if (item is not JsonObject o || Text(o, "vesselA") is not { Length: > 0 } vesselA || Text(o, "partA") is not { Length: > 0 } partA
                || Text(o, "vesselB") is not { Length: > 0 } vesselB || Text(o, "partB") is not { Length: > 0 } partB
                || Number(o, "maxLength") is not { } maxLength || DecodeVec2(o["anchorA"]) is not { } anchorA
                || DecodeVec2(o["anchorB"]) is not { } anchorB) continue;
            // An absent winch command becomes WinchCommand.Hold; a present one goes through
            // DecodeWinchCommand.
            result.Add(new RopePair
            {
                VesselIdA = vesselA, PartInstanceIdA = partA, VesselIdB = vesselB, PartInstanceIdB = partB,
                AnchorLocalA = anchorA, AnchorLocalB = anchorB, MaxLength = maxLength,
                Stiffness = Number(o, "stiffness"), Damping = Number(o, "damping"),
                CommandA = o["commandA"] is { } a ? DecodeWinchCommand(a) : WinchCommand.Hold,
                CommandB = o["commandB"] is { } b ? DecodeWinchCommand(b) : WinchCommand.Hold,
                ApproachBraking = Number(o, "approachBraking") ?? 0,
            });
        }
        return result;
    }

    private static JsonArray? EncodeContactExclusions(IReadOnlyList<ContactExclusionRecord>? exclusions)
    {
        // Returns null, not an empty array, for a null or empty list, unlike EncodeRopePairs.
        if (exclusions is null || exclusions.Count == 0) return null;
        var array = new JsonArray();
        foreach (var e in exclusions)
        {
            var parts = new JsonArray();
            foreach (var id in e.PartIds) AotJson.Add(parts, id);
            AotJson.Add(array, new JsonObject { ["a"] = e.VesselIdA, ["b"] = e.VesselIdB, ["parts"] = parts });
        }
        return array;
    }

    private static IReadOnlyList<ContactExclusionRecord> DecodeContactExclusions(JsonNode? node)
    {
        var result = new List<ContactExclusionRecord>();
        // An entry needs both vessel ids and at least one non-empty part id. The order of the two
        // vessel ids is taken as stored and not checked here.
        if (node is JsonArray array)
            foreach (var item in array)
                if (item is JsonObject o && Text(o, "a") is { Length: > 0 } a && Text(o, "b") is { Length: > 0 } b
                    && DecodeStringArray(o["parts"]) is { Count: > 0 } parts)
                    result.Add(new ContactExclusionRecord(a, b, parts));
        return result;
    }

    internal static IReadOnlyList<PlantedFlag> DecodePlantedFlags(JsonNode? node)
    {
        var result = new List<PlantedFlag>();
        if (node is not JsonArray array) return result;
        foreach (var item in array)
        {
            // Only id and bodyId are required. The name falls back to the id, angle and time fall
            // back to 0, and anchorHeight stays null when absent.
            if (item is not JsonObject o || Text(o, "id") is not { Length: > 0 } id || Text(o, "bodyId") is not { Length: > 0 } bodyId) continue;
            result.Add(new PlantedFlag
            {
                Id = id, BodyId = bodyId, SurfaceAngle = Number(o, "angle") ?? 0, Name = Text(o, "name") ?? id,
                PlantedByName = Text(o, "plantedBy") ?? "", PlantedByCrewMemberId = Text(o, "plantedById") ?? "",
                PlantedAtSimTime = Number(o, "plantedAt") ?? 0, AnchorHeightMetres = Number(o, "anchorHeight"),
                FlagDecalId = Text(o, "decal"),
            });
        }
        return result;
    }

    private static IReadOnlyDictionary<string, string> DecodeFlagPictures(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are compared ordinally. An empty key or a non-string value is dropped.
        if (node is JsonObject o)
            foreach (var (key, value) in o)
                if (key.Length > 0 && value is JsonValue v && v.TryGetValue(out string? picture)) result[key] = picture;
        return result;
    }

    private static IReadOnlyList<CollectedRocksRecord> DecodeCollectedRocks(JsonNode? node)
    {
        var result = new List<CollectedRocksRecord>();
        if (node is not JsonArray array) return result;
        foreach (var item in array)
        {
            // A record is kept even when its cells array is missing, in which case it has no
            // cells.
            if (item is not JsonObject o || Text(o, "bodyId") is not { Length: > 0 } bodyId) continue;
            var cells = new List<long>();
            if (o["cells"] is JsonArray cellArray)
                foreach (var cell in cellArray)
                    if (cell is JsonValue v && v.TryGetValue(out long c)) cells.Add(c);
            result.Add(new CollectedRocksRecord { BodyId = bodyId, Cells = cells });
        }
        return result;
    }

    internal static IReadOnlyList<DroppedRock> DecodeDroppedRocks(JsonNode? node)
    {
        var result = new List<DroppedRock>();
        if (node is not JsonArray array) return result;
        foreach (var item in array)
            if (item is JsonObject o && DecodeRockSample(o["sample"]) is { } sample && Text(o, "bodyId") is { Length: > 0 } bodyId)
                result.Add(new DroppedRock
                {
                    Sample = sample, BodyId = bodyId, SurfaceAngle = Number(o, "angle") ?? 0, AnchorHeightMetres = Number(o, "anchorHeight"),
                });
        return result;
    }

    /// <summary>
    /// Writes all eight fields. DecodeRockSample requires only id and defaults the other fields.
    /// </summary>
    internal static JsonObject EncodeRockSample(RockSample sample) => new()
    {
        ["id"] = sample.Id, ["name"] = sample.Name, ["bodyId"] = sample.BodyId, ["cell"] = sample.Cell,
        ["size"] = sample.SizeMetres, ["shape"] = sample.Shape, ["flip"] = sample.Flip, ["brightness"] = sample.Brightness,
    };

    /// <summary>A rock sample, or null when the node holds none with an id.</summary>
    internal static RockSample? DecodeRockSample(JsonNode? node)
    {
        // Without a non-empty id there is no sample. DecodeDroppedRocks then skips the whole
        // dropped rock.
        if (node is not JsonObject o || Text(o, "id") is not { Length: > 0 } id) return null;
        // Cell and Shape must read as integers or become 0. Flip is true only for a JSON true.
        return new RockSample
        {
            Id = id, Name = Text(o, "name") ?? "", BodyId = Text(o, "bodyId") ?? "",
            Cell = o["cell"] is JsonValue c && c.TryGetValue(out long cell) ? cell : 0,
            SizeMetres = Number(o, "size") ?? 0, Shape = o["shape"] is JsonValue s && s.TryGetValue(out int shape) ? shape : 0,
            Flip = o["flip"] is JsonValue f && f.TryGetValue(out bool flip) && flip, Brightness = Number(o, "brightness") ?? 0,
        };
    }

    /// <summary>The survey's bodies, deposits and sampled sectors; null when nothing is surveyed.</summary>
    internal static JsonObject? EncodeResourceSurvey(ResourceSurvey survey)
    {
        // An empty survey writes nothing, so the section is left out instead of being written with
        // empty lists.
        if (survey.IsEmpty) return null;
        var bodies = new JsonArray();
        // Bodies and deposit ids are sorted ordinally and sectors numerically, so the same survey
        // always encodes to the same JSON.
        foreach (var id in survey.SurveyedBodies.Order(StringComparer.Ordinal)) AotJson.Add(bodies, id);
        var revealed = new JsonObject();
        foreach (var (bodyId, deposits) in survey.RevealedDeposits.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var ids = new JsonArray();
            foreach (var id in deposits.Order(StringComparer.Ordinal)) AotJson.Add(ids, id);
            revealed[bodyId] = ids;
        }
        var sampled = new JsonObject();
        foreach (var (bodyId, sectors) in survey.SampledSectors.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var ids = new JsonArray();
            foreach (var sector in sectors.Order()) AotJson.Add(ids, sector);
            sampled[bodyId] = ids;
        }
        return new JsonObject { ["surveyed"] = bodies, ["revealed"] = revealed, ["sampled"] = sampled };
    }

    /// <summary>
    /// A missing or non-object node gives a fresh, empty survey.
    /// </summary>
    internal static ResourceSurvey DecodeResourceSurvey(JsonNode? node)
    {
        var survey = new ResourceSurvey();
        if (node is not JsonObject o) return survey;
        foreach (var id in DecodeStringArray(o["surveyed"])) survey.MarkSurveyed(id);
        // Revealed deposits and sampled sectors are applied per body whether or not that body
        // appears in the surveyed list.
        if (o["revealed"] is JsonObject revealed)
            foreach (var (bodyId, deposits) in revealed)
                foreach (var depositId in DecodeStringArray(deposits)) survey.RevealId(bodyId, depositId);
        if (o["sampled"] is JsonObject sampled)
            foreach (var (bodyId, sectors) in sampled)
                if (sectors is JsonArray array)
                    foreach (var sector in array)
                        if (sector is JsonValue v && v.TryGetValue(out int s)) survey.MarkSampled(bodyId, s);
        return survey;
    }

    /// <summary>One part store's stacks, each part kept as a one-part blueprint; null when none encodes.</summary>
    private static JsonArray? EncodeInventory(IReadOnlyList<InventoryItem>? items)
    {
        if (items is null) return null;
        var array = new JsonArray();
        foreach (var item in items)
        {
            // A stack with an empty id or a count below 1 is not written.
            if (string.IsNullOrEmpty(item.Id) || item.Count < 1) continue;
            // The part is wrapped in a one-part blueprint so BlueprintCodec can encode it like any
            // other blueprint.
            AotJson.Add(array, new JsonObject
            {
                ["id"] = item.Id, ["count"] = item.Count,
                ["part"] = BlueprintCodec.EncodeNode(GridBlueprint.Empty.With(parts: [item.Part])),
            });
        }
        // With nothing written the result is null, the same as a null list.
        return array.Count > 0 ? array : null;
    }

    private static List<InventoryItem>? DecodeInventory(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        var items = new List<InventoryItem>();
        foreach (var entry in array)
        {
            // An entry needs a non-empty id and a part object.
            if (entry is not JsonObject o || Text(o, "id") is not { Length: > 0 } id || o["part"] is not JsonObject partNode) continue;
            // A BlueprintCodecException drops only this stack; the loop goes on with the next.
            try
            {
                var parts = BlueprintCodec.DecodeNested(partNode, false, null).Parts;
                // Only a blueprint holding exactly one part is accepted. An absent or non-int
                // count becomes 1.
                if (parts.Count == 1)
                    items.Add(InventoryItem.Of(id, parts[0], o["count"] is JsonValue c && c.TryGetValue(out int count) ? count : 1));
            }
            catch (BlueprintCodecException) { }
        }
        // An empty list collapses to null, the same as a missing or non-array node.
        return items.Count > 0 ? items : null;
    }

    private static VesselBeacon? DecodeBeacon(JsonNode? node)
    {
        // All six fields are required, and Number rejects non-finite values, so a beacon with a
        // NaN coordinate is dropped.
        if (node is not JsonObject o || Text(o, "name") is not { Length: > 0 } name || Text(o, "body") is not { Length: > 0 } body
            || Number(o, "value") is not { } value || Number(o, "t") is not { } time || Number(o, "x") is not { } x || Number(o, "y") is not { } y)
            return null;
        return new VesselBeacon(name, value, time, body, new Vec2D(x, y));
    }
}

/// <summary>Colony stocks as save rows: body, owner, and amount and capacity per grade.</summary>
public static class ColonyStockCodec
{
    public static JsonArray Encode(ColonyStockBook book)
    {
        var array = new JsonArray();
        for (var i = 0; i < book.Count; i++)
        {
            var stock = book.At(i);
            var row = new JsonObject { ["body"] = stock.Key.BodyId, ["amount"] = Bill(stock.Amount), ["capacity"] = Bill(stock.Capacity) };
            // The owner key is written only when the stock has one; Decode reads its absence back
            // as null.
            if (stock.Key.OwnerKey is { } owner) row["owner"] = owner;
            AotJson.Add(array, row);
        }
        return array;
    }

    /// <summary>The book the rows describe; a damaged row throws, so a partial book is never loaded.</summary>
    public static ColonyStockBook Decode(JsonNode? node)
    {
        // A missing section gives an empty book, but a present section that is not an array
        // throws.
        var book = new ColonyStockBook();
        if (node is null) return book;
        if (node is not JsonArray array) throw new SavegameCodecException("colonyStocks must be an array.");
        foreach (var item in array)
        {
            // Unlike the SavegameCodec decoders, a row without a string body stops the load
            // instead of being skipped.
            if (item is not JsonObject o || o["body"] is not JsonValue body || !body.TryGetValue(out string? bodyId))
                throw new SavegameCodecException("A colony stock is missing its body.");
            var owner = o["owner"] is JsonValue ov && ov.TryGetValue(out string? ownerKey) ? ownerKey : null;
            // An ArgumentException from RestoreEntry is rethrown as SavegameCodecException, so
            // callers catch one exception type for any damaged colony stock data.
            try { book.RestoreEntry(new ColonyStockKey(bodyId, owner), ReadBill(o["amount"]), ReadBill(o["capacity"])); }
            catch (ArgumentException ex) { throw new SavegameCodecException("Invalid colony stock: " + ex.Message); }
        }
        return book;
    }

    static JsonArray Bill(MaterialBill bill)
    {
        var array = new JsonArray();
        // Always writes four numbers in the order Metal, Rare, Exotic, Fuel; ReadBill reads them
        // back by position.
        AotJson.Add(array, bill.Metal); AotJson.Add(array, bill.Rare); AotJson.Add(array, bill.Exotic); AotJson.Add(array, bill.Fuel);
        return array;
    }

    static MaterialBill ReadBill(JsonNode? node)
    {
        // Three or four elements are accepted; any other count, or a non-array, throws.
        if (node is not JsonArray { Count: 3 or 4 } a) throw new SavegameCodecException("A colony stock amount must be 3 or 4 numbers.");
        // A missing fourth element reads as 0. For example, [5, 1, 2] gives Metal 5, Rare 1,
        // Exotic 2, Fuel 0.
        double At(int i) => i < a.Count ? JsonNumericValidation.GetFiniteSaveDouble(a[i]!) : 0;
        return new MaterialBill(At(0), At(1), At(2), At(3));
    }
}
