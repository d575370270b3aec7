/*
 * Converts terrain edits (craters, dig cuts and material stamps) between record lists and JSON
 * arrays. It also decodes the gravity model, body ephemeris snapshots, 2D vectors and world mod
 * references from a save's JSON nodes. The terrain decoders are lenient: an entry that is not an
 * object or lacks a required field is skipped, so one bad entry costs only itself. The gravity,
 * ephemeris and mod decoders are strict and throw SavegameCodecException, which fails the whole
 * load. Encoders apply the same minimums and caps as their matching decoders, so written data
 * reads back unchanged. ValidateWorldContent checks a save's mod list, and EncodeVessel builds a
 * vessel's JSON through a node sink.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.ObjectModel;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Encodes and decodes <see cref="Savegame"/> records to and from JSON.
/// </summary>
public static partial class SavegameCodec
{
    // ------------------------------------------------------------------ //
    // §5a  Vessel encode / decode
    // ------------------------------------------------------------------ //


    private static WinchCommand DecodeWinchCommand(JsonNode node)
    {
        // Only the ReelIn and PayOut codes are taken from the save. A missing value, a non-integer
        // or any other code falls back to Hold.
        if (node is JsonValue value
            && value.TryGetValue(out int code)
            && code is (int)WinchCommand.ReelIn or (int)WinchCommand.PayOut)
        {
            return (WinchCommand)code;
        }

        return WinchCommand.Hold;
    }

    // ------------------------------------------------------------------ //
    // §5a-surface  Craters — same carrier/decoder pattern as digs: edits
    //              persist as a BODY-TAGGED RECIPE (id + centre angle +
    //              width + depth), never as baked per-column deltas.
    //              Forward-compatible extension: missing/garbage
    //              "craters" entries are skipped, so existing saves load.
    // ------------------------------------------------------------------ //

    private static JsonArray EncodeCraters(IReadOnlyList<CraterRecord> craters)
    {
        var arr = new JsonArray();
        // A crater without a body id is dropped here, because the decoder would skip it anyway.
        // Other fields are written as they are, with no range checks.
        foreach (var c in craters)
        {
            if (c.BodyId is null) continue;
            var o = new JsonObject
            {
                ["body"] = c.BodyId,
                ["angle"] = c.CentreAngle,
                ["halfWidth"] = c.HalfWidthRad,
                ["depth"] = c.DepthMetres,
            };
            AotJson.Add(arr, o);
        }
        return arr;
    }

    private static IReadOnlyList<CraterRecord> DecodeCraters(JsonNode? node)
    {
        // A null node yields an empty list. AsArray throws if the node exists but is not an array,
        // so only entries inside the array are skipped leniently.
        var arr = node?.AsArray();
        if (arr is null) return Array.Empty<CraterRecord>();
        var list = new List<CraterRecord>();
        foreach (var item in arr)
        {
            var o = item as JsonObject;
            if (o is null) continue;
            // GetValue<string> throws on a non-string value, so a wrong-typed body is not skipped
            // silently. A missing key gives null and the entry is skipped further down.
            var body = o["body"]?.GetValue<string>();
            var angle = o["angle"] is { } angleNode
                ? JsonNumericValidation.GetFiniteSaveDouble(angleNode)
                : (double?)null;
            var halfWidth = o["halfWidth"] is { } halfWidthNode
                ? JsonNumericValidation.GetFiniteSaveDouble(halfWidthNode)
                : (double?)null;
            var depth = o["depth"] is { } depthNode
                ? JsonNumericValidation.GetFiniteSaveDouble(depthNode)
                : (double?)null;
            // All four fields are required; a crater missing any one of them is dropped whole
            // rather than given a default.
            if (body is null || angle is null || halfWidth is null || depth is null) continue;
            list.Add(new CraterRecord
            {
                BodyId = body,
                CentreAngle = angle.Value,
                HalfWidthRad = halfWidth.Value,
                DepthMetres = depth.Value,
            });
        }
        return list;
    }

    // ------------------------------------------------------------------ //
    // §5a-digs  Surface dig cuts, stored per body as a start angle, a
    //           step and a list of depths. Forward-compatible extension:
    //           missing/garbage "digs" entries are skipped (and a cut
    //           needing 3+ sane depths survives), so existing saves load
    //           unchanged.
    // ------------------------------------------------------------------ //

    private static JsonArray EncodeDigs(IReadOnlyList<DigRecord> digs)
    {
        var arr = new JsonArray();
        foreach (var d in digs)
        {
            // Cuts with fewer than three depth samples are not written, mirroring the decoder's
            // minimum. For example, a two-sample cut would otherwise be saved and then vanish on
            // the next load.
            if (d.BodyId is null || d.DepthsMetres.Count < 3) continue;
            var depths = new JsonArray();
            foreach (var v in d.DepthsMetres) AotJson.Add(depths, v);
            var o = new JsonObject
            {
                ["body"] = d.BodyId,
                ["start"] = d.StartAngle,
                ["step"] = d.StepRad,
                ["depths"] = depths,
            };
            // Void roof/floor data is optional, so existing saves still
            // load. It is written only with one entry per depth sample.
            if (d.VoidRoofDepths is not null && d.VoidFloorDepths is not null &&
                d.VoidRoofDepths.Count == d.DepthsMetres.Count &&
                d.VoidFloorDepths.Count == d.DepthsMetres.Count)
            {
                var roof = new JsonArray();
                foreach (var v in d.VoidRoofDepths) AotJson.Add(roof, v);
                var floor = new JsonArray();
                foreach (var v in d.VoidFloorDepths) AotJson.Add(floor, v);
                o["voidRoof"] = roof;
                o["voidFloor"] = floor;
            }
            // Multi-band cover: one entry per depth sample, each null or a
            // list of values. Older saves carry no voidBands.
            var bands = d.VoidBands;
            // Bands are written only when there is one entry per depth sample, so band i lines up
            // with depth i on reload.
            if (bands is not null && bands.Count == d.DepthsMetres.Count)
            {
                var arrB = new JsonArray();
                foreach (var b in bands)
                {
                    if (b is null)
                    {
                        // A null band is written as JSON null instead of being skipped, which
                        // keeps later bands at their positions.
                        AotJson.Add(arrB, null);
                        continue;
                    }

                    var inner = new JsonArray();
                    foreach (var v in b) AotJson.Add(inner, v);
                    AotJson.Add(arrB, inner);
                }
                o["voidBands"] = arrB;
            }
            AotJson.Add(arr, o);
        }
        return arr;
    }

    private static IReadOnlyList<DigRecord> DecodeDigs(JsonNode? node)
    {
        var arr = node?.AsArray();
        // A missing "digs" key decodes as no cuts, so older saves load.
        if (arr is null) return Array.Empty<DigRecord>();
        var list = new List<DigRecord>();
        foreach (var item in arr)
        {
            var o = item as JsonObject;
            if (o is null) continue;
            var body = o["body"]?.GetValue<string>();
            var start = o["start"] is { } startNode
                ? JsonNumericValidation.GetFiniteSaveDouble(startNode) : (double?)null;
            var step = o["step"] is { } stepNode
                ? JsonNumericValidation.GetFiniteSaveDouble(stepNode) : (double?)null;
            // Body, start and step are all required; without start and step the depth samples
            // cannot be placed on the body.
            if (body is null || start is null || step is null) continue;
            var depthsNode = o["depths"]?.AsArray();
            if (depthsNode is null) continue;
            var depths = new List<double>(depthsNode.Count);
            foreach (var d in depthsNode)
            {
                // Null depth entries are dropped rather than zero-filled, so the list can shrink.
                // Three numbers and one null give three samples, which still pass the minimum
                // below.
                if (d is not null) depths.Add(JsonNumericValidation.GetFiniteSaveDouble(d));
            }
            // A cut left with fewer than three samples after nulls are dropped is discarded whole.
            if (depths.Count < 3) continue;
            // Optional void data; a mismatched count (or a missing key on an
            // older save) drops it.
            List<double>? voidRoof = null, voidFloor = null;
            var rfN = o["voidRoof"]?.AsArray();
            if (rfN is not null)
            {
                var fN = o["voidFloor"]?.AsArray();
                // Void counts are compared with the filtered depth count, not the raw array
                // length. If any depth entry was null, roof and floor no longer match and both are
                // dropped.
                if (fN is not null && rfN.Count == depths.Count && fN.Count == depths.Count)
                {
                    voidRoof = new List<double>(rfN.Count);
                    voidFloor = new List<double>(fN.Count);
                    foreach (var v in rfN)
                        voidRoof.Add(v is not null ? JsonNumericValidation.GetFiniteSaveDouble(v) : 0.0);
                    foreach (var v in fN)
                        voidFloor.Add(v is not null ? JsonNumericValidation.GetFiniteSaveDouble(v) : 0.0);
                }
            }
            // Optional multi-band cover; a mismatched count drops the whole
            // list.
            List<double[]?>? bands = null;
            var bN = o["voidBands"]?.AsArray();
            // The band count is also checked against the filtered depth count. A mismatch drops
            // all bands but keeps the cut.
            if (bN is not null && bN.Count == depths.Count)
            {
                bands = new List<double[]?>(bN.Count);
                foreach (var b in bN)
                {
                    var inner = b?.AsArray();
                    // A null or missing band stays null in its slot, so band positions keep
                    // matching depth samples.
                    if (inner is null) { bands.Add(null); continue; }
                    var arrB = new double[inner.Count];
                    for (var i = 0; i < inner.Count; i++)
                        arrB[i] = inner[i] is not null ? JsonNumericValidation.GetFiniteSaveDouble(inner[i]!) : 0.0;
                    bands.Add(arrB);
                }
            }
            list.Add(new DigRecord
            {
                BodyId = body, StartAngle = start.Value, StepRad = step.Value,
                DepthsMetres = depths, VoidRoofDepths = voidRoof,
                VoidFloorDepths = voidFloor, VoidBands = bands,
            });
        }
        return list;
    }

    // ------------------------------------------------------------------ //
    // §5a-materials  Material-editor stamps, persisted per body as chunk
    //                coordinates plus the stamped samples in Base64.
    //                "materials" is a forward-compatible top-level
    //                extension: missing/garbage entries are skipped (old
    //                saves load unchanged), and a chunk whose samples
    //                exceed the size cap is dropped.
    // ------------------------------------------------------------------ //

    private static JsonArray EncodeMaterialEdits(IReadOnlyList<MaterialEditRecord> edits)
    {
        var arr = new JsonArray();
        foreach (var e in edits)
        {
            if (e.BodyId is null) continue;
            var chunks = new JsonArray();
            foreach (var c in e.Chunks)
            {
                // Mirror the decode fence so a >cap chunk can never make
                // every reload of the save fail to decode: drop the
                // offending chunk here, same as the decoder would on read.
                if (chunks.Count >= MaxMaterialChunkSamplesLength) break;
                if (c.SamplesBase64 is null || c.SamplesBase64.Length > MaxMaterialChunkSamplesLength) continue;
                AotJson.Add(chunks, new JsonObject
                {
                    ["x"] = c.X,
                    ["y"] = c.Y,
                    ["samples"] = c.SamplesBase64,
                });
            }
            // A body whose chunks were all dropped is left out entirely, rather than written with
            // an empty chunk list.
            if (chunks.Count == 0) continue; // No surviving stamp → omit body.
            AotJson.Add(arr, new JsonObject
            {
                ["body"] = e.BodyId,
                ["chunks"] = chunks,
            });
        }
        return arr;
    }

    private static IReadOnlyList<MaterialEditRecord> DecodeMaterialEdits(JsonNode? node)
    {
        var arr = node?.AsArray();
        if (arr is null) return Array.Empty<MaterialEditRecord>();
        var list = new List<MaterialEditRecord>();
        foreach (var item in arr)
        {
            if (item is not JsonObject o) continue;
            var body = o["body"]?.GetValue<string>();
            // A body without an id or a chunks array is skipped. It does not fail the load.
            if (body is null) continue;
            var chunksNode = o["chunks"]?.AsArray();
            if (chunksNode is null) continue;
            var chunks = new List<MaterialEditChunkRecord>();
            foreach (var c in chunksNode)
            {
                // The decoder applies the same chunk-count limit as the encoder, so a save this
                // code wrote reads back with the same chunks.
                if (chunks.Count >= MaxMaterialChunkSamplesLength) break;
                if (c is not JsonObject co) continue;
                var samples = co["samples"]?.GetValue<string>();
                // Size gate: missing or oversized samples are treated as
                // corrupt/foreign and dropped here.
                if (samples is null || samples.Length > MaxMaterialChunkSamplesLength) continue;
                chunks.Add(new MaterialEditChunkRecord
                {
                    X = co["x"]?.GetValue<int>() ?? 0,
                    Y = co["y"]?.GetValue<int>() ?? 0,
                    SamplesBase64 = samples,
                });
            }
            // A body whose chunks were all rejected is not added, so decoded records never carry
            // an empty chunk list.
            if (chunks.Count == 0) continue;
            list.Add(new MaterialEditRecord { BodyId = body, Chunks = chunks });
        }
        return list;
    }

    private static GravityModel? DecodeGravityModel(JsonNode? node)
    {
        // A missing node means no saved model and returns null. Any string other than the two
        // known names throws, failing the load instead of guessing a model.
        return node is null ? null : node.GetValue<string>() switch
        {
            "patchedConics" => GravityModel.PatchedConics,
            "nbody" => GravityModel.NBody,
            _ => throw new SavegameCodecException("Unknown saved gravity model."),
        };
    }

    private static BodyEphemerisSnapshot? DecodeBodyEphemeris(JsonNode? node)
    {
        if (node is null)
        {
            return null;
        }

        var obj = node.AsObject();
        // The epoch is mandatory once the ephemeris object exists; without it the positions and
        // velocities below have no time to refer to.
        var evalTime = JsonNumericValidation.GetFiniteSaveDouble(
            obj["evalTime"] ?? throw new SavegameCodecException("Missing body dynamics epoch."));
        var bodiesNode = obj["bodies"]?.AsArray()
            ?? throw new SavegameCodecException("Missing integrated bodies.");
        var bodies = new List<BodyMotionSnapshot>(bodiesNode.Count);
        // Tracks the ids already seen, using the default ordinal string comparison, so a repeated
        // body id is caught.
        var identities = new HashSet<string>();

        foreach (var item in bodiesNode)
        {
            // Unlike the terrain decoders, a bad entry here fails the whole decode instead of
            // being skipped.
            if (item?.AsObject() is not JsonObject bodyObj)
            {
                throw new SavegameCodecException("Invalid integrated body.");
            }

            var id = bodyObj["id"]?.GetValue<string>();
            // The id must be non-blank and not seen before. HashSet.Add returns false on a repeat,
            // which covers both checks in one condition.
            if (string.IsNullOrWhiteSpace(id) || !identities.Add(id))
            {
                throw new SavegameCodecException("Missing or duplicate integrated body id.");
            }

            // DecodeVec2 returns null for a missing, short or null-holding array. This method
            // turns that null into an error naming the body.
            var position = DecodeVec2(bodyObj["position"])
                ?? throw new SavegameCodecException($"Missing position for '{id}'.");
            var velocity = DecodeVec2(bodyObj["velocity"])
                ?? throw new SavegameCodecException($"Missing velocity for '{id}'.");
            bodies.Add(new BodyMotionSnapshot(id, position, velocity));
        }

        // The bodies list is exposed read-only and keeps the saved order.
        return new BodyEphemerisSnapshot { EvalTime = evalTime, Bodies = bodies.AsReadOnly() };
    }

    private static IReadOnlyDictionary<string, double> DecodeGravityMultipliers(JsonNode? node)
    {
        var map = new Dictionary<string, double>();
        // A missing multipliers object yields an empty map instead of an error.
        if (node is not null)
        {
            foreach (var (id, item) in node.AsObject())
            {
                var value = JsonNumericValidation.GetFiniteSaveDouble(
                    item ?? throw new SavegameCodecException($"Missing gravity multiplier for '{id}'."));
                // Zero passes this check and only values below zero are rejected. A multiplier of
                // 0.0 is stored as it is.
                if (value < 0.0)
                {
                    throw new SavegameCodecException($"Negative gravity multiplier for '{id}'.");
                }

                map.Add(id, value);
            }
        }

        // The map is wrapped in a read-only view, so callers cannot change the decoded
        // multipliers.
        return new ReadOnlyDictionary<string, double>(map);
    }

    private static Vec2D? DecodeVec2(JsonNode? node)
    {
        var arr = node?.AsArray();
        // Elements after the first two are ignored. For example, [1, 2, 3] decodes as (1, 2),
        // while [1] or [null, 2] yields null.
        if (arr is null || arr.Count < 2) return null;
        if (arr[0] is null || arr[1] is null) return null;
        return new Vec2D(
            JsonNumericValidation.GetFiniteSaveDouble(arr[0]!),
            JsonNumericValidation.GetFiniteSaveDouble(arr[1]!));
    }

    private static IReadOnlyList<WorldModReference> DecodeRequiredMods(JsonNode? node)
    {
        // A missing mods key decodes as no required mods.
        if (node is null)
        {
            return Array.Empty<WorldModReference>();
        }

        // When the key is present it must be an array; any other JSON kind throws.
        if (node is not JsonArray array)
        {
            throw new SavegameCodecException("World mods must be an array.");
        }

        var mods = new List<WorldModReference>(array.Count);
        foreach (var item in array)
        {
            if (item is not JsonObject mod)
            {
                throw new SavegameCodecException("Invalid world mod reference.");
            }

            var id = mod["id"]?.GetValue<string>();
            var version = mod["version"]?.GetValue<string>();
            var hash = mod["contentHash"]?.GetValue<string>();
            // All three references are required for each mod. One incomplete entry rejects the
            // whole save instead of dropping that mod.
            if (id is null || version is null || hash is null)
            {
                throw new SavegameCodecException(
                    "This save has no exact mod content references. Start a new Sandbox with this version.");
            }

            mods.Add(new WorldModReference { Id = id, Version = version, ContentHash = hash });
        }

        return mods.AsReadOnly();
    }

    public static void ValidateWorldContent(Savegame save)
    {
        // Any mode string other than exactly "sandbox" counts here, so a save in any other mode
        // must list no mods.
        if (save.Mode != "sandbox" && save.RequiredMods.Count > 0)
        {
            throw new SavegameCodecException("Career worlds cannot use mods.");
        }

        // 64 mods are allowed and 65 throw.
        if (save.RequiredMods.Count > 64)
        {
            throw new SavegameCodecException("A world can select at most 64 mods.");
        }

        // Ids are compared ordinally, so "Mod" and "mod" count as two different ids and both pass.
        var uniqueIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var mod in save.RequiredMods)
        {
            // A null entry, a blank id or version, an invalid content hash, or a repeated id all
            // raise the same error.
            if (mod is null ||
                string.IsNullOrWhiteSpace(mod.Id) ||
                string.IsNullOrWhiteSpace(mod.Version) ||
                !mod.HasValidContentHash ||
                !uniqueIds.Add(mod.Id))
            {
                throw new SavegameCodecException("World mods must contain unique, exact content references.");
            }
        }
    }

    // ------------------------------------------------------------------ //
    // §5a-softbody  Vessel snapshot encoding.
    // ------------------------------------------------------------------ //

    /// <summary>Encodes a vessel snapshot to a JSON object.</summary>
    public static JsonObject EncodeVessel(VesselSnapshot v) => EncodeVessel(v, null);

    /// <summary>
    /// Writes through a JsonNodeSink with a null key, so the vessel becomes the sink's root. The
    /// root is then cast to JsonObject for the caller.
    /// </summary>
    internal static JsonObject EncodeVessel(VesselSnapshot v, DecalImageTable? images)
    {
        var sink = new JsonNodeSink();
        WriteVessel(sink, null, v, images);
        return (JsonObject)sink.Root;
    }

    /// <summary>
    /// Forwards to the five-argument WriteVessel with -1 as the final argument.
    /// </summary>
    internal static void WriteVessel<TSink>(TSink s, string? key, VesselSnapshot v, DecalImageTable? images) where TSink : IJsonSink { WriteVessel(s, key, v, images, -1); }
}
