/*
 * Reads and writes the deployable section of a part definition: animated pieces, collision entries
 * tied to those pieces, editor checkpoints and an optional centre-of-mass travel. Deployable
 * checks the root and hands each piece to DeployablePiece, which builds its animated channels
 * through LerpScalar and LerpVec2; those in turn use ScalarKeys, Vec2Keys and ParseVec2OrPair.
 * Each reader appends messages with a dotted path to the shared CodecErrors, and most structural
 * failures return null at once, so one bad entry discards the whole spec. DeployableToJson and
 * DeployablePieceToJson go the other way and leave out optional fields that are at the parser's
 * defaults.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using static GarleZa.Core.Codec.AotJson;
namespace GarleZa.Mods.Codec;
public static partial class PartDefCodec
{
    /// <summary>
    /// Returns null with no error when the key is absent, so a deployable is optional. A present
    /// value that is not an object is reported.
    /// </summary>
    private static DeployableSpec? Deployable(JsonObject json, string key, string path, CodecErrors errors)
    {
        var node = json[key];
        if (node is not JsonObject obj)
        {
            if (node is not null) errors.Add(JoinPath(path, key) + " must be an object");
            return null;
        }

        var basePath = JoinPath(path, key);
        var pieces = obj["pieces"] as JsonArray;
        // Pieces are mandatory. A missing array, a non-array value and an empty array all give the
        // same message.
        if (pieces is null || pieces.Count == 0)
        {
            errors.Add(JoinPath(basePath, "pieces") + " must be a non-empty array");
            return null;
        }

        var parsedPieces = new List<DeployablePieceSpec>(pieces.Count);
        // Collects every piece id before collision is read, so a collision entry may name any
        // piece, not only earlier ones. The default string comparer makes ids case-sensitive.
        var pieceIds = new HashSet<string>();
        for (var i = 0; i < pieces.Count; i++)
        {
            if (pieces[i] is not JsonObject pieceObj)
            {
                errors.Add($"{JoinPath(basePath, "pieces")}[{i}] must be an object");
                return null;
            }
            var piecePath = $"{JoinPath(basePath, "pieces")}[{i}]";
            var piece = DeployablePiece(pieceObj, piecePath, errors);
            if (piece is null) return null;
            // HashSet.Add returns false for an id already seen. The first duplicate aborts the
            // parse.
            if (!pieceIds.Add(piece.Id))
            {
                errors.Add(piecePath + ": duplicate piece id '" + piece.Id + "'");
                return null;
            }
            parsedPieces.Add(piece);
        }

        // Defaults to an empty list. A collision value that is present but not an array is skipped
        // without an error and also gives an empty list.
        IReadOnlyList<DeployableCollisionSpec> collision = Array.Empty<DeployableCollisionSpec>();
        if (obj["collision"] is JsonArray cArr)
        {
            var tmp = new List<DeployableCollisionSpec>(cArr.Count);
            for (var i = 0; i < cArr.Count; i++)
            {
                if (cArr[i] is not JsonObject cObj)
                {
                    errors.Add($"{JoinPath(basePath, "collision")}[{i}] must be an object");
                    return null;
                }
                var cPath = $"{JoinPath(basePath, "collision")}[{i}]";
                var pieceRef = OptionalNullableString(cObj, "piece");
                if (pieceRef is null) { errors.Add(cPath + ".piece is required"); return null; }
                if (!pieceIds.Contains(pieceRef))
                {
                    errors.Add(cPath + ".piece references unknown id '" + pieceRef + "'");
                    return null;
                }
                // Shape defaults to rect when omitted. Parsing ignores case, so "Polygon" and
                // "polygon" both match.
                var shapeRaw = OptionalString(cObj, "shape", "rect");
                if (!Enum.TryParse<DeployableCollisionShape>(shapeRaw, ignoreCase: true, out var shape))
                {
                    errors.Add(cPath + ".shape must be one of rect, line, polygon; " +
                               $"got \"{shapeRaw}\"");
                    return null;
                }
                // A polygon-shaped collision entry carries its geometry through the shared
                // collider codec: `collider: { polygons: [[{x,y} …], …] }`.
                var polygons = ColliderFromJson(cObj, "collider", cPath, errors)?.Polygons;
                tmp.Add(new DeployableCollisionSpec
                {
                    Piece = pieceRef,
                    Shape = shape,
                    ThicknessMetres = OptionalDouble(cObj, "thicknessMetres", 0.1),
                    Polygons = polygons,
                });
            }
            collision = tmp;
        }

        // The sorted set both orders and removes duplicates. For example, [0.75, 0.25, 0.75] is
        // stored as [0.25, 0.75].
        var checkpoints = new SortedSet<double>();
        if (obj["editorCheckpoints"] is { } cpNode)
        {
            if (cpNode is not JsonArray cpArr)
            {
                errors.Add(basePath + ".editorCheckpoints must be an array");
                return null;
            }
            for (var i = 0; i < cpArr.Count; i++)
            {
                double t;
                // Any exception from coercion becomes NaN, so a non-numeric entry gets the same
                // range message as an out-of-range one.
                try { t = CoerceDouble(cpArr[i]); }
                catch { t = double.NaN; }
                // The bounds are exclusive and NaN fails IsFinite. This means 0, 1 and 1.2 are all
                // rejected, while 0.5 is accepted.
                if (!double.IsFinite(t) || t <= 0d || t >= 1d)
                {
                    errors.Add($"{basePath}.editorCheckpoints[{i}] must be a number strictly " +
                               $"between 0 and 1");
                    return null;
                }
                checkpoints.Add(t);
            }
        }

        DeployableLerpVec2? comTravel = null;
        // The channel is parsed only when the value is an object. Any other value is ignored
        // without an error, and its endpoints default to the origin.
        if (obj["centreOfMassTravel"] is JsonObject)
        {
            comTravel = LerpVec2(obj, "centreOfMassTravel", basePath, errors,
                defaultStowed: Vec2D.Zero, defaultDeployed: Vec2D.Zero);
            if (comTravel is null) return null;
        }

        return new DeployableSpec
        {
            DeploySeconds = OptionalDouble(obj, "deploySeconds", 0.22),
            Pieces = parsedPieces,
            Collision = collision,
            EditorCheckpoints = checkpoints.ToList(),
            CentreOfMassTravel = comTravel,
            SolidBody = OptionalBool(obj, "solidBody", false),
        };
    }

    /// <summary>
    /// Builds one piece. Id, texture and rect are required, and every animated channel is optional.
    /// </summary>
    private static DeployablePieceSpec? DeployablePiece(JsonObject obj, string path,
        CodecErrors errors)
    {
        var id = OptionalNullableString(obj, "id");
        if (id is null) { errors.Add(path + ".id is required"); return null; }
        var texture = OptionalNullableString(obj, "texture");
        if (texture is null) { errors.Add(path + ".texture is required"); return null; }

        if (obj["rect"] is not JsonObject rectObj)
        {
            errors.Add(path + ".rect must be an object");
            return null;
        }
        // The flag is shared by all four rect reads, so every bad rect field is reported before
        // the method returns null.
        bool ok = true;
        var rectPath = JoinPath(path, "rect");
        var rect = new PartLocalRect(
            ReadDoubleOrFail(rectObj, "x", rectPath, errors, ref ok),
            ReadDoubleOrFail(rectObj, "y", rectPath, errors, ref ok),
            PositiveDouble(rectObj, "w", rectPath, errors, ref ok),
            PositiveDouble(rectObj, "h", rectPath, errors, ref ok));
        if (!ok) return null;

        // A pivot that is present but not an object is ignored, and the pivot stays null.
        Vec2D? pivot = obj["pivot"] is JsonObject ? Vec2(obj, "pivot", path, errors) : null;

        DeployableLerpScalar? rotationRad = null;
        if (obj["rotationRad"] is JsonObject)
        {
            rotationRad = LerpScalar(obj, "rotationRad", path, errors);
            if (rotationRad is null) return null;
        }

        DeployableLerpVec2? scale = null;
        if (obj["scale"] is JsonObject)
        {
            scale = LerpVec2(obj, "scale", path, errors,
                defaultStowed: new Vec2D(1.0, 1.0), defaultDeployed: new Vec2D(1.0, 1.0));
            if (scale is null) return null;
        }

        DeployableLerpVec2? translate = null;
        if (obj["translate"] is JsonObject)
        {
            translate = LerpVec2(obj, "translate", path, errors,
                defaultStowed: Vec2D.Zero, defaultDeployed: Vec2D.Zero);
            if (translate is null) return null;
        }

        // AttachTo is kept as written and is not checked against the parsed piece ids here.
        var attachToRaw = OptionalNullableString(obj, "attachTo");
        // The anchor defaults to center. As with easing, the name matches regardless of case.
        var attachAtRaw = OptionalString(obj, "attachAt", "center");
        if (!Enum.TryParse<DeployableAttachAnchor>(attachAtRaw, ignoreCase: true,
                out var attachAt))
        {
            errors.Add(path + ".attachAt must be one of center, tip, start, tipX; " +
                       $"got \"{attachAtRaw}\"");
            return null;
        }
        var easingRaw = OptionalString(obj, "easing", "linear");
        if (!Enum.TryParse<DeployableEasing>(easingRaw, ignoreCase: true, out var easing))
        {
            errors.Add(path + ".easing must be one of linear, easeIn, easeOut, " +
                       $"easeInOut, overshoot; got \"{easingRaw}\"");
            return null;
        }

        // Delay and duration are clamped into 0..1 rather than rejected. For example, a delay of
        // 1.5 becomes 1 and a duration of -0.2 becomes 0.
        return new DeployablePieceSpec
        {
            Id = id,
            Texture = texture,
            Rect = rect,
            Pivot = pivot,
            RotationRad = rotationRad,
            Scale = scale,
            Translate = translate,
            AttachTo = attachToRaw,
            AttachAt = attachAt,
            InheritRotation = OptionalBool(obj, "inheritRotation", false),
            Easing = easing,
            Delay = Math.Clamp(OptionalDouble(obj, "delay", 0d), 0d, 1d),
            Duration = Math.Clamp(OptionalDouble(obj, "duration", 1d), 0d, 1d),
            MirrorX = OptionalBool(obj, "mirrorX", false),
            Motions = PieceMotions(obj, path, errors),
        };
    }

    /// <summary>Parses a [<see cref="DeployableLerpScalar"/>] channel from <c>parent[key]</c>;
    /// returns null when absent-or-malformed (a <c>path + ".foo"</c> message lands in
    /// <paramref name="errors"/>). Keys are null when the <c>keys</c> array is
    /// absent or empty.</summary>
    private static DeployableLerpScalar? LerpScalar(JsonObject parent, string key, string path,
        CodecErrors errors)
    {
        if (parent[key] is not JsonObject obj)
        {
            errors.Add(JoinPath(path, key) + " must be an object");
            return null;
        }
        // Both endpoints are required here, unlike the vector channel where they default. One flag
        // gathers the stowed, deployed and keys failures so each missing field is reported.
        bool ok = true;
        var fullPath = JoinPath(path, key);
        var stowed = ReadDoubleOrFail(obj, "stowed", fullPath, errors, ref ok);
        var deployed = ReadDoubleOrFail(obj, "deployed", fullPath, errors, ref ok);
        var mids = ScalarKeys(obj, fullPath, errors, ref ok);
        if (!ok) return null;
        return new DeployableLerpScalar(stowed, deployed) { Mids = mids };
    }

    /// <summary>Parses a [<see cref="DeployableLerpVec2"/>] channel: {stowed?, deployed?, keys?}
    /// where the two endpoints default to the caller's <paramref name="defaultStowed"/> /
    /// <paramref name="defaultDeployed"/> (translate and centre-of-mass travel default to origin; scale to 1.0, 1.0).</summary>
    private static DeployableLerpVec2? LerpVec2(JsonObject parent, string key, string path,
        CodecErrors errors, Vec2D defaultStowed, Vec2D defaultDeployed)
    {
        if (parent[key] is not JsonObject obj)
        {
            errors.Add(JoinPath(path, key) + " must be an object");
            return null;
        }
        // Only the keys set this flag. A malformed stowed or deployed value is reported through
        // ParseVec2OrPair but replaced by the default, so the channel is still returned.
        bool ok = true;
        var stowed = ParseVec2OrPair(obj, "stowed", JoinPath(path, key), defaultStowed, errors);
        var deployed = ParseVec2OrPair(obj, "deployed", JoinPath(path, key), defaultDeployed, errors);
        var mids = Vec2Keys(obj, JoinPath(path, key), errors, ref ok);
        if (!ok) return null;
        return new DeployableLerpVec2(stowed, deployed) { Mids = mids };
    }

    /// <summary>
    /// Returns null without an error when keys is absent or not an array. The first bad entry
    /// clears ok and stops the loop, so later entries are not checked.
    /// </summary>
    private static IReadOnlyList<DeployableScalarKey>? ScalarKeys(JsonObject obj, string path,
        CodecErrors errors, ref bool ok)
    {
        if (obj["keys"] is not JsonArray arr) return null;
        var keys = new List<DeployableScalarKey>(arr.Count);
        for (var i = 0; i < arr.Count; i++)
        {
            var keyPath = $"{JoinPath(path, "keys")}[{i}]";
            if (arr[i] is not JsonObject k)
            {
                errors.Add(keyPath + " must be an object");
                ok = false;
                return null;
            }
            bool kOk = true;
            var at = ReadDoubleOrFail(k, "at", keyPath, errors, ref kOk);
            var value = ReadDoubleOrFail(k, "value", keyPath, errors, ref kOk);
            // A key is rejected if either field fails to read or its position is outside the open
            // range 0..1.
            if (!kOk || !ValidKeyAt(at, keyPath, errors)) { ok = false; return null; }
            keys.Add(new DeployableScalarKey(at, value));
        }
        if (keys.Count == 0) return null;
        // Keys are sorted by position so they can be given in any order; for example, 0.8 then 0.3
        // becomes [0.3, 0.8]. List.Sort is not stable, so keys with equal positions may swap.
        keys.Sort((x, y) => x.At.CompareTo(y.At));
        return keys;
    }

    private static IReadOnlyList<DeployableVec2Key>? Vec2Keys(JsonObject obj, string path,
        CodecErrors errors, ref bool ok)
    {
        if (obj["keys"] is not JsonArray arr) return null;
        var keys = new List<DeployableVec2Key>(arr.Count);
        for (var i = 0; i < arr.Count; i++)
        {
            var keyPath = $"{JoinPath(path, "keys")}[{i}]";
            if (arr[i] is not JsonObject k)
            {
                errors.Add(keyPath + " must be an object");
                ok = false;
                return null;
            }
            bool kOk = true;
            var at = ReadDoubleOrFail(k, "at", keyPath, errors, ref kOk);
            if (!kOk || !ValidKeyAt(at, keyPath, errors)) { ok = false; return null; }
            // Unlike the endpoints, a key's value must be present. Without this check,
            // ParseVec2OrPair would silently replace a missing value with zero.
            if (k["value"] is not (JsonObject or JsonArray))
            {
                errors.Add(keyPath + ".value must be {x, y} or [x, y]");
                ok = false;
                return null;
            }
            // Inside an object value, a missing x or y still falls back to 0.
            var value = ParseVec2OrPair(k, "value", keyPath, Vec2D.Zero, errors);
            keys.Add(new DeployableVec2Key(at, value));
        }
        if (keys.Count == 0) return null;
        keys.Sort((x, y) => x.At.CompareTo(y.At));
        return keys;
    }

    /// <summary>Checks that a key's position lies strictly between 0 and 1.</summary>
    private static bool ValidKeyAt(double at, string path, CodecErrors errors)
    {
        // NaN fails both comparisons and is therefore rejected, as are the endpoints 0 and 1.
        if (at > 0d && at < 1d) return true;
        errors.Add($"{path}.at must be strictly between 0 and 1; got {at}");
        return false;
    }

    /// <summary>
    /// Accepts {x, y} or a two-element [x, y] and returns the fallback when the key is absent. In
    /// the object form each missing component falls back on its own; for example, a scale endpoint
    /// {x: 2} with default (1, 1) yields (2, 1).
    /// </summary>
    private static Vec2D ParseVec2OrPair(JsonObject obj, string key, string path, Vec2D fallback,
        CodecErrors errors)
    {
        var node = obj[key];
        if (node is null) return fallback;
        var fullPath = JoinPath(path, key);
        if (node is JsonObject vObj)
        {
            return new Vec2D(OptionalGeometryNumber(vObj["x"], fullPath + "/x", fallback.X, errors),
                OptionalGeometryNumber(vObj["y"], fullPath + "/y", fallback.Y, errors));
        }
        // An array of any length other than two falls through to the error below.
        if (node is JsonArray arr && arr.Count == 2)
        {
            return new Vec2D(OptionalGeometryNumber(arr[0], fullPath + "[0]", fallback.X, errors),
                OptionalGeometryNumber(arr[1], fullPath + "[1]", fallback.Y, errors));
        }
        // Reports the error but still returns the fallback, so callers keep going with the default
        // vector.
        errors.Add(fullPath + " must be {x, y} or [x, y]");
        return fallback;
    }

    private static double OptionalGeometryNumber(JsonNode? node, string path, double fallback,
        CodecErrors errors)
    {
        // A missing component is not an error. Only a present, unusable value is reported.
        if (node is null) return fallback;
        if (TrySaneNumber(node, out var value)) return value;
        errors.Add(path + " must be a finite in-range number");
        return fallback;
    }

    /// <summary>
    /// Fails for anything that is not a JsonValue holding a number that converts to double, such as
    /// a string, a bool or a nested node. It also fails when the number does not pass the sanity
    /// check.
    /// </summary>
    private static bool TrySaneNumber(JsonNode node, out double value)
    {
        value = 0d;
        return node is JsonValue v && v.TryGetValue<double>(out value)
            && IsSaneAuthoredValue(value);
    }

    /// <summary>
    /// Pieces and collision are always written, even when collision is empty. SolidBody,
    /// centre-of-mass travel and checkpoints are written only when set, because the parser gives
    /// them the same defaults.
    /// </summary>
    private static JsonObject DeployableToJson(DeployableSpec spec)
    {
        var pieces = new JsonArray();
        foreach (var p in spec.Pieces) Add(pieces, DeployablePieceToJson(p));

        var collision = new JsonArray();
        foreach (var c in spec.Collision)
        {
            var entry = new JsonObject
            {
                ["piece"] = V(c.Piece),
                ["shape"] = V(ToCamelCase(c.Shape.ToString())),
                ["thicknessMetres"] = V(c.ThicknessMetres),
            };
            // The polygon body, carried as the shared collider shape — the key is omitted for a
            // line/rect collision entry.
            if (c.HasPolygons)
                entry["collider"] = ColliderToJson(new PartColliderSpec { Polygons = c.Polygons });
            Add(collision, entry);
        }

        var root = new JsonObject
        {
            ["deploySeconds"] = V(spec.DeploySeconds),
            ["pieces"] = pieces,
            ["collision"] = collision,
        };
        if (spec.SolidBody) root["solidBody"] = V(true);
        if (spec.CentreOfMassTravel is { } com)
            root["centreOfMassTravel"] = Vec2ChannelToJson(com);
        if (spec.EditorCheckpoints.Count > 0)
        {
            var arr = new JsonArray();
            foreach (var t in spec.EditorCheckpoints) Add(arr, V(t));
            root["editorCheckpoints"] = arr;
        }
        return root;
    }

    /// <summary>
    /// Id, texture, rect, inheritRotation and attachAt are always written. Easing, delay, duration
    /// and mirrorX are written only when they differ from the parser's defaults (linear, 0, 1,
    /// false), so reading the output back gives the same values.
    /// </summary>
    private static JsonObject DeployablePieceToJson(DeployablePieceSpec p)
    {
        var obj = new JsonObject
        {
            ["id"] = V(p.Id),
            ["texture"] = V(p.Texture),
            ["rect"] = new JsonObject
            {
                ["x"] = V(p.Rect.X),
                ["y"] = V(p.Rect.Y),
                ["w"] = V(p.Rect.W),
                ["h"] = V(p.Rect.H),
            },
            ["inheritRotation"] = V(p.InheritRotation),
            ["attachAt"] = V(ToCamelCase(p.AttachAt.ToString())),
        };
        if (p.Pivot is { } pivot) obj["pivot"] = VecToJson(pivot);
        if (p.RotationRad is { } r)
        {
            // Both endpoints are always written because LerpScalar requires them when reading.
            var rot = new JsonObject
            {
                ["stowed"] = V(r.Stowed),
                ["deployed"] = V(r.Deployed),
            };
            // Empty key lists are left out; the parser would turn an empty array into null anyway.
            if (r.Mids is { Count: > 0 } mids)
            {
                var arr = new JsonArray();
                foreach (var k in mids)
                    Add(arr, new JsonObject { ["at"] = V(k.At), ["value"] = V(k.Value) });
                rot["keys"] = arr;
            }
            obj["rotationRad"] = rot;
        }
        if (p.Scale is { } scale) obj["scale"] = Vec2ChannelToJson(scale);
        if (p.Translate is { } translate) obj["translate"] = Vec2ChannelToJson(translate);
        if (p.AttachTo is not null) obj["attachTo"] = V(p.AttachTo);
        if (p.Easing != DeployableEasing.Linear) obj["easing"] = V(ToCamelCase(p.Easing.ToString()));
        if (p.Delay != 0d) obj["delay"] = V(p.Delay);
        if (p.Duration != 1d) obj["duration"] = V(p.Duration);
        if (p.MirrorX) obj["mirrorX"] = V(true);
        if (p.Motions.Count > 0) obj["motions"] = PieceMotionsToJson(p.Motions);
        return obj;
    }

    /// <summary>
    /// Both endpoints are written out in full, so reading the channel back never depends on the
    /// per-channel defaults that LerpVec2 would otherwise apply.
    /// </summary>
    private static JsonObject Vec2ChannelToJson(DeployableLerpVec2 channel)
    {
        var obj = new JsonObject
        {
            ["stowed"] = VecToJson(channel.Stowed),
            ["deployed"] = VecToJson(channel.Deployed),
        };
        if (channel.Mids is { Count: > 0 } mids)
        {
            var arr = new JsonArray();
            foreach (var k in mids)
                Add(arr, new JsonObject { ["at"] = V(k.At), ["value"] = VecToJson(k.Value) });
            obj["keys"] = arr;
        }
        return obj;
    }
}
