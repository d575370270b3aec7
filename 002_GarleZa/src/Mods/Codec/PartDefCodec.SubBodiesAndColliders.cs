/*
 * Reads and writes the JSON blocks of a part definition beyond its core fields: detachable
 * sub-bodies and their anchors, collider polygons, face spans, 2D vectors, RCS nozzles, attachment
 * points, layered art with nozzle glow, wheel, docking and rope tuning, compound children and
 * sails. Each reader takes the parent object, a key and a dotted path. For each bad value it
 * appends a message to the shared CodecErrors and returns null or a partial result, so one pass
 * can report every problem. Writers build new JsonNode trees and leave unset optional values out
 * or write them as JSON null.
 */
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GarleZa.Mods.Codec;

/// <summary>
/// Part-definition codec: sub-bodies, colliders, face spans, mounts,
/// art, tuning blocks, compound parts and sails.
/// </summary>
public static partial class PartDefCodec
{
    /// <summary>
    /// An absent key means no sub-body and logs no error. A present key must hold an object. The
    /// mass, offset and anchors are all read before any result is checked, so one pass reports
    /// every failure among them.
    /// </summary>
    private static SubBodySpawnSpec? SubBodySpawn (JsonObject json, string key, string path, CodecErrors errors)
    {
        var node = json [key];
        if (node == null) {
            return null;
        }
        if (node is not JsonObject obj) {
            errors.Add (JoinPath (path, key) + " must be an object");
            return null;
        }

        var sub = JoinPath (path, key);
        var ok = true;
        // ok is passed by reference so PositiveDouble can mark a failure; the returned mass is
        // used only when ok is still true.
        var bodyMass = PositiveDouble (obj, "bodyMass", sub, errors, ref ok);
        var offset = Vec2 (obj, "spawnOffsetPartLocal", sub, errors);
        var anchors = SubBodyAnchors (obj, "anchors", sub, errors);
        // An empty anchor list has already been reported by SubBodyAnchors, so no further message
        // is added here.
        if (!ok || offset == null || anchors.Count == 0) {
            return null;
        }
        // Optional fields fall back to defaults: angular damping 0.95, tag prefix "subbody", and
        // zero for inertia, drag and minimum deploy speed. The maximum deploy speed defaults to
        // positive infinity, so every finite speed lies below it.
        return new SubBodySpawnSpec {
            BodyMass = bodyMass,
            BodyMomentOfInertia = OptionalDouble (obj, "bodyMomentOfInertia", 0),
            SpawnOffsetPartLocal = offset.Value,
            Anchors = anchors,
            AngularDamping = OptionalDouble (obj, "angularDamping", 0.95),
            TagPrefix = OptionalString (obj, "tagPrefix", "subbody"),
            DragArea = OptionalDouble (obj, "dragArea", 0),
            DragCoefficient = OptionalDouble (obj, "dragCoefficient", 0),
            MinDeploySpeed = OptionalDouble (obj, "minDeploySpeed", 0),
            MaxDeploySpeed = OptionalDouble (obj, "maxDeploySpeed", double.PositiveInfinity),
            RequiresAtmosphere = OptionalBool (obj, "requiresAtmosphere", false)
        };
    }

    /// <summary>
    /// Unlike the sub-body block, this list is required: a missing or non-array value is an error
    /// and returns an empty array. Each bad row is logged and skipped while good rows are kept, so
    /// one valid row and one non-object row give a single anchor plus one error.
    /// </summary>
    private static IReadOnlyList<SubBodyAnchorSpec> SubBodyAnchors (JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json [key] is not JsonArray arr) {
            errors.Add (JoinPath (path, key) + " must be a non-empty list");
            return Array.Empty<SubBodyAnchorSpec> ();
        }
        var anchors = new List<SubBodyAnchorSpec> ();
        for (var index = 0; index < arr.Count; index++) {
            if (arr [index] is not JsonObject row) {
                errors.Add ($"{JoinPath (path, key)}[{index}] must be an object");
                continue;
            }
            var path2 = $"{JoinPath (path, key)}[{index}]";
            var parent = Vec2 (row, "parentMountPartLocal", path2, errors);
            var child = Vec2 (row, "childMountSubLocal", path2, errors);
            var ok = true;
            var max = PositiveDouble (row, "maxLength", path2, errors, ref ok);
            // Both vectors and the length are read before this check, so a row missing all three
            // fields reports three errors. The anchor is kept only if all three parsed.
            if (parent != null && child != null && ok) {
                anchors.Add (new SubBodyAnchorSpec {
                    ParentMountPartLocal = parent.Value,
                    ChildMountSubLocal = child.Value,
                    MaxLength = max
                });
            }
        }
        // This also fires when the array exists but every row was rejected, adding a summary error
        // beside the per-row ones.
        if (anchors.Count == 0) {
            errors.Add (JoinPath (path, key) + " must contain at least one anchor");
        }
        return anchors;
    }

    /// <summary>
    /// This is the required form: the value must be an object with x and y, and the [x, y] pair
    /// form accepted by OptionalVec2OrPair is not allowed here. Both coordinates are read before ok
    /// is checked, so an object with neither one gets two errors.
    /// </summary>
    private static Vec2D? Vec2 (JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json [key] is not JsonObject vec) {
            errors.Add (JoinPath (path, key) + " must be an object");
            return null;
        }
        var ok = true;
        var sub = JoinPath (path, key);
        var x = ReadDoubleOrFail (vec, "x", sub, errors, ref ok);
        var y = ReadDoubleOrFail (vec, "y", sub, errors, ref ok);
        if (!ok) {
            return null;
        }
        return new Vec2D (x, y);
    }

    /// <summary>
    /// Writes one object per nozzle in list order, with position and direction as vector JSON and
    /// thrust as a plain number.
    /// </summary>
    private static JsonArray RcsNozzlesToJson (IReadOnlyList<RcsNozzle> nozzles)
    {
        var rcs = new JsonArray ();
        foreach (var nozzle in nozzles) {
            AotJson.Add (rcs, new JsonObject {
                ["position"] = VecToJson (nozzle.Position),
                ["thrustDirection"] = VecToJson (nozzle.ThrustDirection),
                ["maxThrust"] = AotJson.V (nozzle.MaxThrust)
            });
        }
        return rcs;
    }

    /// <summary>
    /// Writes each attachment as an object with its id, position and facing vector, in list order.
    /// </summary>
    private static JsonArray AttachmentsToJson (IReadOnlyList<AttachmentPoint> attachments)
    {
        var arr = new JsonArray ();
        foreach (var a in attachments) {
            AotJson.Add (arr, new JsonObject {
                ["id"] = AotJson.V (a.Id),
                ["position"] = VecToJson (a.Position),
                ["facing"] = VecToJson (a.Facing)
            });
        }
        return arr;
    }

    /// <summary>
    /// Edits an existing object in place. A null collider, or a collider without geometry, removes
    /// the "collider" key. A null centre of mass removes "centreOfMass". Clearing either value
    /// therefore drops the stale key instead of leaving the old data behind. The centre of mass is
    /// written as an [x, y] pair.
    /// </summary>
    public static void ApplyColliderKeys (JsonObject obj, PartColliderSpec? collider, Vec2D? com)
    {
        var node = ColliderToJson (collider);
        if (node != null) {
            obj ["collider"] = node;
        }
        else {
            obj.Remove ("collider");
        }
        if (com != null) {
            obj ["centreOfMass"] = Pair (com.Value.X, com.Value.Y);
        }
        else {
            obj.Remove ("centreOfMass");
        }
    }

    /// <summary>
    /// Polygons with fewer than three points are skipped on output, just as the reader drops them.
    /// Each point is written as an [x, y] pair.
    /// </summary>
    private static JsonNode? ColliderToJson (PartColliderSpec? collider)
    {
        if (collider == null || !collider.HasGeometry) {
            return null;
        }
        var polys = new JsonArray ();
        foreach (var poly in collider.Polygons) {
            if (poly.Points.Count < 3) {
                continue;
            }
            var points = new JsonArray ();
            foreach (var point in poly.Points) {
                AotJson.Add (points, Pair (point.X, point.Y));
            }
            AotJson.Add (polys, points);
        }
        return new JsonObject {
            ["polygons"] = polys
        };
    }

    /// <summary>
    /// A missing block or a missing "polygons" list gives null without an error. A polygon entry
    /// that is not a list, or a point that is not a two-number pair within the authored range, is
    /// logged and skipped while the rest are kept. For example, a four-point polygon with one bad
    /// point still yields a three-point polygon.
    /// </summary>
    private static PartColliderSpec? ColliderFromJson (JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json [key] is not JsonObject block) {
            return null;
        }
        if (block ["polygons"] is not JsonArray polys) {
            return null;
        }
        var list = new List<PartColliderPolygon> ();
        for (var polyIndex = 0; polyIndex < polys.Count; polyIndex++) {
            if (polys [polyIndex] is not JsonArray pts) {
                errors.Add ($"{JoinPath (path, key)}.polygons[{polyIndex}] must be a list of points");
                continue;
            }
            var points = new List<Vec2D> ();
            for (var pointIndex = 0; pointIndex < pts.Count; pointIndex++) {
                // Each point must pass two checks: TrySaneNumber must read a number, and
                // IsSaneAuthoredValue must accept its range.
                if (pts [pointIndex] is not JsonArray pair || pair.Count != 2 ||
                    !TrySaneNumber (pair [0], out var x) || !TrySaneNumber (pair [1], out var y) ||
                    !IsSaneAuthoredValue (x) || !IsSaneAuthoredValue (y)) {
                    errors.Add ($"{JoinPath (path, key)}.polygons[{polyIndex}][{pointIndex}] must be " +
                                "[x, y] with finite in-range values");
                    continue;
                }
                points.Add (new Vec2D (x, y));
            }
            // A polygon left with fewer than three valid points is dropped without its own
            // message; only its bad points were reported. If no polygon survives, the method
            // returns null instead of an empty spec.
            if (points.Count >= 3) {
                list.Add (new PartColliderPolygon { Points = points });
            }
        }
        return list.Count == 0
            ? null
            : new PartColliderSpec { Polygons = list };
    }

    /// <summary>
    /// None and whole are written as their sentinel words, and any other span as a {from, to}
    /// object. OptionalFaceSpan accepts all three forms back.
    /// </summary>
    private static JsonNode? FaceSpanToJson (FaceSpan? span)
    {
        if (span == null) {
            return null;
        }
        var value = span.Value;
        if (value.IsNone) {
            return AotJson.V (FaceSpanNone);
        }
        if (value.IsWhole) {
            return AotJson.V (FaceSpanWhole);
        }
        return new JsonObject {
            ["from"] = AotJson.V (value.From),
            ["to"] = AotJson.V (value.To)
        };
    }

    /// <summary>
    /// Three forms are accepted: a sentinel word, a {from, to} object, or a [from, to] array. Any
    /// other string, including a sentinel in a different case, falls through to the error. Null is
    /// returned without an error only when the key is absent.
    /// </summary>
    private static FaceSpan? OptionalFaceSpan (JsonObject json, string key, double sideMetres, string path, CodecErrors errors)
    {
        var node = json [key];
        if (node == null) {
            return null;
        }
        if (node is JsonValue s && s.TryGetValue <string> (out var word)) {
            if (word == FaceSpanNone) {
                return FaceSpan.None;
            }
            if (word == FaceSpanWhole) {
                return FaceSpan.Whole;
            }
        }
        // A numeric span must be valid and not none, and its start must lie before the end of the
        // side, allowing 1e-6. With sideMetres 2, from 2 is rejected and from 1.5 is accepted,
        // then normalised against the side length.
        if (node is JsonObject obj &&
            TrySaneNumber (obj ["from"], out var from) &&
            TrySaneNumber (obj ["to"], out var to) &&
            new FaceSpan (from, to) is { IsValid: true, IsNone: false } span &&
            span.From < sideMetres - 1e-6) {
            return FaceSpan.Normalized (span, sideMetres);
        }
        if (node is JsonArray pair && pair.Count == 2 &&
            TrySaneNumber (pair [0], out var f2) &&
            TrySaneNumber (pair [1], out var t2) &&
            new FaceSpan (f2, t2) is { IsValid: true, IsNone: false } span2 &&
            span2.From < sideMetres - 1e-6) {
            return FaceSpan.Normalized (span2, sideMetres);
        }
        errors.Add (JoinPath (path, key) +
            " must be \"whole\", \"none\", or " +
            "{from, to} or [from, to] in metres along the side, with 0 <= from < to and from on the side");
        return null;
    }

    /// <summary>
    /// An absent key gives null without an error. Both the {x, y} and [x, y] forms need only
    /// TrySaneNumber to pass, with no further IsSaneAuthoredValue check.
    /// </summary>
    private static Vec2D? OptionalVec2OrPair (JsonObject json, string key, string path, CodecErrors errors)
    {
        var node = json [key];
        if (node == null) {
            return null;
        }
        if (node is JsonObject obj &&
            TrySaneNumber (obj ["x"], out var x) &&
            TrySaneNumber (obj ["y"], out var y)) {
            return new Vec2D (x, y);
        }
        if (node is JsonArray pair && pair.Count == 2 &&
            TrySaneNumber (pair [0], out var a) &&
            TrySaneNumber (pair [1], out var b)) {
            return new Vec2D (a, b);
        }
        errors.Add (JoinPath (path, key) + " must be {x, y} or [x, y] with finite in-range values");
        return null;
    }

    /// <summary>
    /// Every field is written unconditionally. rotorRect becomes a four-element array in tuple
    /// order. A missing glow is written as an explicit JSON null; the cast to JsonNode gives both
    /// branches of the conditional one common type.
    /// </summary>
    private static JsonObject LayeredArtToJson (LayeredArtRef art)
    {
        return new JsonObject {
            ["mainTexture"] = AotJson.V (art.MainTexture),
            ["rotorTexture"] = AotJson.V (art.RotorTexture),
            ["rotorPivot"] = Pair (art.RotorPivot.Item1, art.RotorPivot.Item2),
            ["rotorRect"] = new JsonArray {
                AotJson.V (art.RotorRect.Item1),
                AotJson.V (art.RotorRect.Item2),
                AotJson.V (art.RotorRect.Item3),
                AotJson.V (art.RotorRect.Item4)
            },
            ["layerKind"] = AotJson.V (art.LayerKind),
            ["glow"] = art.Glow == null ? null : (JsonNode)NozzleGlowToJson (art.Glow)
        };
    }

    /// <summary>
    /// The glow rect is written as a four-element array in tuple order, followed by the temperature
    /// and timing numbers.
    /// </summary>
    private static JsonObject NozzleGlowToJson (NozzleGlowSpec glow)
    {
        return new JsonObject {
            ["texture"] = AotJson.V (glow.Texture),
            ["rect"] = new JsonArray {
                AotJson.V (glow.Rect.Item1),
                AotJson.V (glow.Rect.Item2),
                AotJson.V (glow.Rect.Item3),
                AotJson.V (glow.Rect.Item4)
            },
            ["peakTemperatureK"] = AotJson.V (glow.PeakTemperatureK),
            ["heatUpSeconds"] = AotJson.V (glow.HeatUpSeconds),
            ["vacuumFadeSeconds"] = AotJson.V (glow.VacuumFadeSeconds)
        };
    }

    /// <summary>
    /// Only values that are set are written, so a spec with nothing set becomes {}.
    /// </summary>
    private static JsonObject WheelTuningToJson (WheelTuningSpec t)
    {
        var o = new JsonObject ();
        if (t.TargetSpeedMetresPerSec is { } s) {
            o ["targetSpeed"] = AotJson.V (s);
        }
        if (t.MaxDriveAccel is { } a) {
            o ["maxDriveAccel"] = AotJson.V (a);
        }
        if (t.DampingRatio is { } d) {
            o ["dampingRatio"] = AotJson.V (d);
        }
        return o;
    }

    /// <summary>
    /// Returns null when the block is missing or none of its three keys has a value. An empty {}
    /// written by WheelTuningToJson therefore reads back as no tuning at all.
    /// </summary>
    private static WheelTuningSpec? WheelTuningFrom (JsonObject json, string key)
    {
        if (json [key] is not JsonObject o) {
            return null;
        }
        var w = new WheelTuningSpec {
            TargetSpeedMetresPerSec = OptionalNullableDouble (o, "targetSpeed"),
            MaxDriveAccel = OptionalNullableDouble (o, "maxDriveAccel"),
            DampingRatio = OptionalNullableDouble (o, "dampingRatio")
        };
        var hasAny = w.TargetSpeedMetresPerSec.HasValue || w.MaxDriveAccel.HasValue || w.DampingRatio.HasValue;
        return hasAny ? w : null;
    }

    /// <summary>
    /// Follows the same pattern as the wheel writer: unset fields are left out of the object.
    /// </summary>
    private static JsonObject DockingToJson (DockingSpec d)
    {
        var o = new JsonObject ();
        if (d.ClosingSpeedMaxMetresPerSec is { } s) {
            o ["closingSpeedMax"] = AotJson.V (s);
        }
        if (d.AlignmentToleranceRad is { } a) {
            o ["alignmentToleranceRad"] = AotJson.V (a);
        }
        if (d.AcquireRangeMetres is { } r) {
            o ["acquireRange"] = AotJson.V (r);
        }
        if (d.MatedTexture is { } t) {
            o ["matedTexture"] = AotJson.V (t);
        }
        return o;
    }

    /// <summary>
    /// Unlike WheelTuningFrom, any object gives a spec, even {} where every field is null. A
    /// docking block survives a round trip even with nothing set.
    /// </summary>
    private static DockingSpec? DockingFrom (JsonObject json, string key)
    {
        if (json [key] is not JsonObject o) {
            return null;
        }
        return new DockingSpec {
            ClosingSpeedMaxMetresPerSec = OptionalNullableDouble (o, "closingSpeedMax"),
            AlignmentToleranceRad = OptionalNullableDouble (o, "alignmentToleranceRad"),
            AcquireRangeMetres = OptionalNullableDouble (o, "acquireRange"),
            MatedTexture = OptionalNullableString (o, "matedTexture")
        };
    }

    /// <summary>
    /// Stiffness, damping and break force are written only when set; an empty rope spec gives {}.
    /// </summary>
    private static JsonObject RopeToJson (RopeSpec r)
    {
        var o = new JsonObject ();
        if (r.StiffnessNewtonsPerMetre is { } s) {
            o ["stiffness"] = AotJson.V (s);
        }
        if (r.DampingNewtonsPerMetrePerSec is { } d) {
            o ["damping"] = AotJson.V (d);
        }
        if (r.BreakForceNewtons is { } b) {
            o ["breakForce"] = AotJson.V (b);
        }
        return o;
    }

    /// <summary>
    /// Width and height are written as JSON null when unset. CompoundFromJson treats a null node as
    /// absent, so they read back as unset.
    /// </summary>
    private static JsonArray? CompoundToJson (CompoundPartSpec? spec)
    {
        if (spec == null) {
            return null;
        }
        var children = new JsonArray ();
        foreach (var child in spec.Children) {
            AotJson.Add (children, new JsonObject {
                ["key"] = AotJson.V (child.Key),
                ["catalog"] = AotJson.V (child.CatalogId),
                ["variant"] = AotJson.V (child.VariantId),
                ["width"] = child.WidthMetres is { } width ? AotJson.V (width) : null,
                ["height"] = child.HeightMetres is { } height ? AotJson.V (height) : null,
                ["x"] = AotJson.V (child.GridX),
                ["y"] = AotJson.V (child.GridY),
                ["rotation"] = AotJson.V (child.Rotation),
                ["mirrored"] = AotJson.V (child.Mirrored)
            });
        }
        return children;
    }

    /// <summary>
    /// An absent key means the part is not compound. The value must be an array of 1 to 32 entries.
    /// Invalid children are logged and skipped, and a spec holding whichever children passed is
    /// returned.
    /// </summary>
    private static CompoundPartSpec? CompoundFromJson (JsonObject json, string path, CodecErrors errors)
    {
        if (json ["compound"] == null) {
            return null;
        }
        const int maxChildren = 32;
        var nested = JoinPath (path, "compound");
        if (json ["compound"] is not JsonArray arr || arr.Count < 1 || arr.Count > maxChildren) {
            errors.Add (nested + " must contain 1–" + maxChildren + " child parts");
            return null;
        }

        var children = new List<CompoundPartChild> (arr.Count);
        // Tracks child keys across the array. Because of short-circuit order, a key is added only
        // after its blank, length and colon checks pass, and a repeated key then fails the
        // condition.
        var keys = new HashSet<string> ();
        foreach (var item in arr) {
            if (item is not JsonObject childJson) {
                errors.Add (nested + " entries must be objects");
                continue;
            }
            var key = OptionalString (childJson, "key", "");
            var catalog = OptionalString (childJson, "catalog", "");
            // Cell coordinates are read with JsonCells.TryLong first, then fall back to
            // OptionalInt with a default of 0. Either result is later bounded to ±10000.
            var x = JsonCells.TryLong (childJson ["x"], out var cx) ? cx : OptionalInt (childJson, "x", 0);
            var y = JsonCells.TryLong (childJson ["y"], out var cy) ? cy : OptionalInt (childJson, "y", 0);
            var rotation = OptionalInt (childJson, "rotation", 0);
            const long maxGridCell = 10000;
            const int maxRotation = 3;
            const int maxKeyLen = 64;
            var ok = true;
            // Width and height are checked only when present, and a present non-positive value
            // clears ok. Their errors use the compound path, not the child's index.
            var width = childJson ["width"] == null
                ? null
                : (double?)PositiveDouble (childJson, "width", nested, errors, ref ok);
            var height = childJson ["height"] == null
                ? null
                : (double?)PositiveDouble (childJson, "height", nested, errors, ref ok);
            var variant = OptionalNullableString (childJson, "variant");
            // A child is rejected if its key is blank, longer than 64 characters, contains ':' or
            // repeats an earlier key, if its catalog is blank or equals this part's own id, if a
            // cell is out of bounds, or if rotation is outside 0–3. For example, rotation 4 or a
            // child whose catalog is this part's own id is skipped with the shared message.
            if (string.IsNullOrWhiteSpace (key) || key.Length > maxKeyLen || key.Contains (':') || !keys.Add (key) ||
                string.IsNullOrWhiteSpace (catalog) || catalog == OptionalString (json, "id", "") ||
                x is < -maxGridCell or > maxGridCell ||
                y is < -maxGridCell or > maxGridCell ||
                rotation is < 0 or > maxRotation || !ok) {
                errors.Add (nested + " requires unique keys, a different catalog id, bounded cells and rotation 0–3");
                continue;
            }
            children.Add (new CompoundPartChild {
                Key = key,
                CatalogId = catalog,
                GridX = x,
                GridY = y,
                VariantId = variant,
                WidthMetres = width,
                HeightMetres = height,
                Rotation = rotation,
                Mirrored = OptionalBool (childJson, "mirrored", false)
            });
        }
        return new CompoundPartSpec { Children = children.ToArray () };
    }

    /// <summary>
    /// An absent key gives null without an error, and a non-object value is an error. thrustAt1Au
    /// is required and must be positive.
    /// </summary>
    private static SailSpec? SailFrom (JsonObject json, string path, CodecErrors errors)
    {
        if (json ["sail"] == null) {
            return null;
        }
        var sub = JoinPath (path, "sail");
        if (json ["sail"] is not JsonObject sailJson) {
            errors.Add (sub + " must be an object");
            return null;
        }
        var ok = true;
        // tearPressurePa defaults to 1.0 only when the key is absent. A key that is present but
        // not positive clears ok.
        var spec = new SailSpec {
            ThrustAt1Au = PositiveDouble (sailJson, "thrustAt1Au", sub, errors, ref ok),
            TearPressurePa = sailJson.ContainsKey ("tearPressurePa")
                ? PositiveDouble (sailJson, "tearPressurePa", sub, errors, ref ok)
                : 1.0
        };
        // A failure in either field discards the whole sail rather than keeping a partly read
        // spec.
        return ok ? spec : null;
    }
}
