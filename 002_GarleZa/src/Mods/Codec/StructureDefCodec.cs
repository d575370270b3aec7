using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using System.Text.Json.Nodes;

namespace GarleZa.Mods.Codec;

/// <summary>
/// Reads and writes structure defs. Readers never throw on bad input: problems go into errors and
/// the method returns null. The internal wrappers below let the preset codec parse the same way.
/// </summary>
public static class StructureDefCodec
{
    /// <summary>Safety guard on numbers read from an untrusted mod file: values beyond this,
    /// or non-finite ones, are rejected so a bad structure can't inject NaN/Inf into the
    /// terrain or plant junk.</summary>
    private const double MaxAbsAuthoredValue = 1e30;

    /// <summary>Convenience overload with no preset library (preset-referencing structures fail
    /// against an empty set).</summary>
    public static StructureDef? TryFromJson(JsonObject json, string path, CodecErrors errors) =>
        TryFromJson(json, path, errors, null);

    /// <summary>
    /// Author one structure def (hand-authored layered-decal model — see <c>garleza.md</c>
    /// §13.5). Required: <c>id</c>, <c>name</c>, <c>bodyId</c> (any enumeration body —
    /// <c>PlanetService.FindById</c> resolves stock and mod bodies) and <c>angle</c> (the
    /// surface anchor — radians on the planet, or world-space px on the orbital-site
    /// enum ring). A structure either references a named <c>preset</c> (resolved against the
    /// shared <c>presets</c> library) or hand-authors its own <c>pieces</c> — the two are
    /// mutually exclusive, and in both cases the preset/pieces own ALL the geometry
    /// (<c>deckHeight</c>, <c>width</c>, <c>groundStation</c>, the piece list), so an entry
    /// that tries to override them is answered with a fail-soft that names the conflict.
    /// </summary>
    public static StructureDef? TryFromJson(JsonObject json, string path, CodecErrors errors,
        IReadOnlyDictionary<string, StructurePresetDef>? presets)
    {
        // ok is shared by all four required reads, so one pass reports every missing field. For
        // example, lacking both id and angle gives two errors and one null.
        bool ok = true;
        string id = NonEmptyString(json, "id", path, errors, ref ok);
        string name = NonEmptyString(json, "name", path, errors, ref ok);
        string bodyId = NonEmptyString(json, "bodyId", path, errors, ref ok);
        double angle = ReadDoubleOrFail(json, "angle", path, errors, ref ok);
        if (!ok)
        {
            return null;
        }

        // Presentation metadata: the map's category-chip filter (mapGroup, absent
        // → render by the surface-structure tier default) and significance filter
        // (mapImportance, absent → notable). Both optional, both round-tripped.
        bool isSpawnPad = OptionalBool(json, "isSpawnPad", false);
        bool showOnMap = OptionalBool(json, "showOnMap", false);
        string? mapGroup = OptionalString(json, "mapGroup");
        MapImportance mapImportance = MapImportance.Notable;
        string? mapImportanceValue = OptionalString(json, "mapImportance");
        // An absent mapImportance keeps Notable, but a present, unrecognised value rejects the
        // whole structure. mapGroup is looser: a bad value just becomes null.
        if (mapImportanceValue is not null && !MapImportances.TryParse(mapImportanceValue, out mapImportance))
        {
            errors.Add($"{path}: 'mapImportance' must be major, notable or minor");
            return null;
        }

        // Grade-relative terrain offset (radial metres, default 0 = the body's terrain
        // height at the anchor, settlement doctrine). Applies to hand-authored AND
        // preset structures alike — it positions the piece set, it is not piece geometry.
        double terrainOffset = OptionalDouble(json, "terrainOffsetMetres", 0.0);
        // Lateral anchor tilt (radians, default 0 = a-level). Same layered-geometry rule:
        // it tilts the whole structure about its anchor — presets don't make you author it.
        double tilt = OptionalDouble(json, "tiltRad", 0.0);
        // The bound is inclusive: 3.14 passes and 3.2 fails. A non-numeric tiltRad never reaches
        // this check, because OptionalDouble has already turned it into 0.
        if (!double.IsFinite(tilt) || Math.Abs(tilt) > Math.PI)
        {
            errors.Add($"{path}: 'tiltRad' must be between -π and π");
            return null;
        }

        string? presetId = null;
        StructurePresetDef? preset = null;
        // An explicit JSON null for preset counts as absent, which selects the hand-authored path.
        // A number or an empty string is an error.
        if (json.ContainsKey("preset") && json["preset"] is not null)
        {
            presetId = OptionalString(json, "preset");
            if (presetId is null)
            {
                errors.Add($"{path}: 'preset' must be a non-empty preset id");
                return null;
            }
            // Preset OR pieces, never both: a preset structure takes ALL its geometry from
            // the preset, so a pieces entry alongside it is an error.
            if (json["pieces"] is not null)
            {
                errors.Add($"{path}: 'preset' and 'pieces' are mutually exclusive; a preset structure takes ALL its geometry from the preset");
                return null;
            }
            // The caller's library is searched first, so a mod preset with the same id as a stock
            // one shadows it. With no library, only the stock set is searched.
            if (presets is null || !presets.TryGetValue(presetId, out preset))
            {
                // fall back to the stock preset set.
                if (!StructurePresets.Stock.TryGetValue(presetId, out preset))
                {
                    errors.Add($"{path}: unknown structure preset '{presetId}'");
                    return null;
                }
            }
        }

        // Defaults come from the resolved preset. Without a preset they are 0, 0 and false.
        double deckHeight = OptionalDouble(json, "deckHeightMetres", preset?.DeckHeightMetres ?? 0.0);
        double width = OptionalDouble(json, "width", preset?.Width ?? 0.0);
        bool groundStation = OptionalBool(json, "groundStation", preset?.GroundStation ?? false);
        // With a preset, its piece list is used as-is and the pieces key is never parsed. Without
        // one, a missing pieces key yields an empty list, not an error.
        IReadOnlyList<StructurePieceSpec> pieces = preset?.Pieces
            ?? ReadPieces(json, "pieces", JoinPath(path, "pieces"), errors);
        // ReadPieces reports bad entries only through errors, so this check is what turns a bad
        // piece into a rejected structure.
        if (errors.IsNotEmpty)
        {
            return null;
        }

        return new StructureDef
        {
            Id = id,
            Name = name,
            BodyId = bodyId,
            Angle = angle,
            TerrainOffsetMetres = terrainOffset,
            TiltRad = tilt,
            DeckHeightMetres = deckHeight,
            Width = width,
            IsSpawnPad = isSpawnPad,
            ShowOnMap = showOnMap,
            GroundStation = groundStation,
            MapGroup = mapGroup,
            MapImportance = mapImportance,
            PresetId = presetId,
            Pieces = pieces,
        };
    }

    /// <summary>Serialize one structure def (two-way, round-trippable). A preset-referencing
    /// structure writes its compact reference — <c>preset</c> plus its per-structure fields,
    /// not the pieces it resolves to.</summary>
    public static JsonObject ToJson(StructureDef def)
    {
        // These four keys are always written because the reader requires them.
        var obj = new JsonObject
        {
            ["id"] = AotJson.V(def.Id),
            ["name"] = AotJson.V(def.Name),
            ["bodyId"] = AotJson.V(def.BodyId),
            ["angle"] = AotJson.V(def.Angle),
        };
        // Zero is omitted because the reader defaults an absent offset to 0, so the round trip
        // gives back the same value.
        if (def.TerrainOffsetMetres != 0)
        {
            obj["terrainOffsetMetres"] = AotJson.V(def.TerrainOffsetMetres);
        }
        if (def.TiltRad != 0)
        {
            obj["tiltRad"] = AotJson.V(def.TiltRad); // optional: 0 = level (preset structures included — see reader)
        }
        // For a preset structure these three keys are written even when they are 0 or false.
        // Otherwise the reader would fall back to the preset's values. Example: a preset deck of
        // 12 with a def deck of 0 writes 0, so a reload gives 0, not 12. && binds tighter than ||.
        if (def.PresetId is not null && def.PresetId.Length > 0 || def.DeckHeightMetres != 0)
        {
            obj["deckHeightMetres"] = AotJson.V(def.DeckHeightMetres); // optional: a product attribute
        }
        if (def.PresetId is not null && def.PresetId.Length > 0 || def.Width != 0)
        {
            obj["width"] = AotJson.V(def.Width); // optional: same
        }
        if (def.IsSpawnPad)
        {
            obj["isSpawnPad"] = AotJson.V(true); // optional: omitted when false
        }
        if (def.ShowOnMap)
        {
            obj["showOnMap"] = AotJson.V(true); // optional: omitted when false
        }
        if (def.PresetId is not null && def.PresetId.Length > 0 || def.GroundStation)
        {
            obj["groundStation"] = AotJson.V(def.GroundStation); // optional: same
        }
        if (!string.IsNullOrEmpty(def.MapGroup))
        {
            obj["mapGroup"] = AotJson.V(def.MapGroup); // optional: the map's category chip
        }
        // Notable is omitted because it is the reader's default.
        if (def.MapImportance != MapImportance.Notable)
        {
            obj["mapImportance"] = AotJson.V(MapImportances.Id(def.MapImportance)); // optional: notable default omitted
        }
        var presetId = def.PresetId;
        // Only one of preset and pieces is written, since the reader rejects both together. An
        // empty hand-authored list writes neither, and the reader then yields an empty list.
        if (presetId is not null && presetId.Length > 0)
        {
            obj["preset"] = AotJson.V(presetId);
        }
        else if (def.Pieces.Count > 0)
        {
            var pieces = new JsonArray();
            // def.Pieces is IReadOnlyList<StructurePieceSpec> — foreach enumerator, no index cast.
            foreach (StructurePieceSpec p in def.Pieces)
            {
                AotJson.Add(pieces, PieceToJson(p));
            }

            obj["pieces"] = pieces;
        }

        return obj;
    }

    /// <summary>Internal structural helpers exposed for <c>StructurePresetDefCodec</c> (same
    /// assembly) so preset entries share the exact piece / number / required-field parsing
    /// structures use — no duplicated rect/collider reader to drift.</summary>
    internal static string? ReadNonEmptyString(JsonObject json, string key, string path, CodecErrors errors, ref bool ok) =>
        NonEmptyString(json, key, path, errors, ref ok);

    /// <summary>Thin wrapper over the private piece-list reader for the preset codec's
    /// required-key use (same accept/validate rules — a preset's <c>pieces</c> is a list).</summary>
    internal static IReadOnlyList<StructurePieceSpec> ReadPiecesList(JsonObject json, string key, string path, CodecErrors errors) =>
        ReadPieces(json, key, path, errors);

    /// <summary>Internal numeric reader for the preset codec (same coercion + fallback rules).</summary>
    internal static double ReadOptionalDouble(JsonObject json, string key, double fallback) =>
        OptionalDouble(json, key, fallback);

    /// <summary>Internal bool reader for the preset codec.</summary>
    internal static bool ReadOptionalBool(JsonObject json, string key, bool fallback) =>
        OptionalBool(json, key, fallback);

    /// <summary>Internal piece writer for the preset codec (same key set/omission rules as a
    /// hand-authored structure's pieces).</summary>
    internal static JsonObject WritePiece(StructurePieceSpec p) => PieceToJson(p);

    /// <summary>
    /// id, texture and rect are always written because ReadPieces requires all three. The rect uses
    /// the object form.
    /// </summary>
    private static JsonObject PieceToJson(StructurePieceSpec p)
    {
        var obj = new JsonObject
        {
            ["id"] = AotJson.V(p.Id),
            ["texture"] = AotJson.V(p.Texture),
            ["rect"] = RectToJson(p.Rect),
        };
        if (p.ZIndex != 0)
        {
            obj["zIndex"] = AotJson.V(p.ZIndex);
        }
        if (p.YOffset != 0)
        {
            obj["yOffset"] = AotJson.V(p.YOffset);
        }
        if (p.Collision is { } c)
        {
            obj["collision"] = RectToJson(c);
        }
        // Authored collider (omitted when absent or without geometry, matching
        // yOffset/collision): the polygon loops to serialise.
        if (p.Collider is { HasGeometry: true } col)
        {
            obj["collider"] = ColliderToJson(col);
        }
        return obj;
    }

    /// <summary>Serialise a parsed collider: <c>{ "polygons": [ { "points": [[x,y], ...] } ] }</c>.
    /// Only well-formed loops (≥3 points) are written, so a round trip through the reader
    /// reproduces what the reader accepted.</summary>
    private static JsonObject ColliderToJson(StructureColliderSpec col)
    {
        // Loops with fewer than 3 points are not written. If all are skipped, an empty polygons
        // array is written, which the reader turns back into a null collider.
        var loops = new JsonArray();
        foreach (StructureColliderPolygon loop in col.Polygons)
        {
            if (loop.Points.Count >= 3)
            {
                var pts = new JsonArray();
                foreach (Vec2D v in loop.Points)
                {
                    AotJson.Add(pts, new JsonArray { AotJson.V(v.X), AotJson.V(v.Y) });
                }

                AotJson.Add(loops, new JsonObject { ["points"] = pts });
            }
        }

        return new JsonObject { ["polygons"] = loops };
    }

    /// <summary>Parse the optional <c>"collider"</c> blob into a spec, or <c>null</c> if
    /// absent/invalid. Several polygons may be listed, each a loop of ≥3 finite points whose
    /// coordinates all lie within ±1.5. A malformed loop, one with too few valid points, or
    /// one with an out-of-range coordinate is dropped on its own (fail-soft); a resulting
    /// zero-polygon blob returns null.
    ///
    /// FORMAT: <c>"collider": { "polygons": [ { "points": [[x,y], ...] } ] }</c>. A bare
    /// list in place of the wrapper object is not accepted.
    /// </summary>
    private static StructureColliderSpec? ReadCollider(JsonObject entry, string path, CodecErrors errors)
    {
        // A missing or non-object collider gives null with no error, so a piece without one still
        // loads.
        if (entry["collider"] is not JsonObject wrapper)
        {
            return null;
        }

        if (wrapper["polygons"] is not JsonArray loops)
        {
            return null;
        }

        var parsed = new List<StructureColliderPolygon>();
        for (int i = 0; i < loops.Count; i++)
        {
            if (loops[i] is not JsonObject loopObj ||
                loopObj["points"] is not JsonArray pts)
            {
                continue; // malformed loop (bare array, non-object, missing points) → skipped
            }
            var list = new List<Vec2D>();
            foreach (JsonNode? pt in pts)
            {
                // Entries that are not arrays, or have fewer than two elements, are skipped
                // silently. Elements after the first two are ignored.
                if (pt is not JsonArray pair || pair.Count < 2)
                {
                    continue;
                }
                bool pok = true;
                // The path names the loop index, not the point. A non-numeric coordinate drops
                // only this point, but its error still makes the caller reject the structure.
                double x = CoerceDoubleOrFail(pair[0], $"{path}/collider[{i}].x", errors, ref pok);
                double y = CoerceDoubleOrFail(pair[1], $"{path}/collider[{i}].y", errors, ref pok);
                if (pok)
                {
                    list.Add(new Vec2D(x, y));
                }
            }
            // A loop is dropped when fewer than 3 valid points remain after skipping.
            if (list.Count < 3)
            {
                continue;
            }
            bool inRange = true;
            foreach (Vec2D v in list)
            {
                // The ±1.5 bound is inclusive and is checked after the point count. One coordinate
                // at 1.51 silently drops the whole loop, not just that point.
                if (Math.Abs(v.X) > 1.5 || Math.Abs(v.Y) > 1.5)
                {
                    inRange = false;
                    break;
                }
            }
            if (inRange)
            {
                parsed.Add(new StructureColliderPolygon { Points = list });
            }
        }

        // With zero surviving loops the result is null rather than an empty spec.
        return parsed.Count > 0 ? new StructureColliderSpec { Polygons = parsed } : null;
    }

    private static JsonObject RectToJson(StructureRect r) => new()
    {
        ["x"] = AotJson.V(r.X),
        ["y"] = AotJson.V(r.Y),
        ["w"] = AotJson.V(r.W),
        ["h"] = AotJson.V(r.H),
    };

    /// <summary>
    /// A missing key gives an empty list with no error. Each bad entry adds an error and is
    /// skipped, and the loop continues so that every problem is reported at once.
    /// </summary>
    private static IReadOnlyList<StructurePieceSpec> ReadPieces(
        JsonObject json, string key, string path, CodecErrors errors)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return Array.Empty<StructurePieceSpec>();
        }
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be a list");
            return Array.Empty<StructurePieceSpec>();
        }
        var pieces = new List<StructurePieceSpec>();
        // Uses the default string comparer, so ids are case-sensitive: "Deck" and "deck" are
        // distinct. The first occurrence wins and later duplicates are errors.
        var seen = new HashSet<string>();
        for (int i = 0; i < arr.Count; i++)
        {
            string entryPath = $"{path}[{i}]";
            if (arr[i] is not JsonObject entry)
            {
                errors.Add(entryPath + " must be an object");
                continue;
            }
            bool ok = true;
            string? pieceId = NonEmptyString(entry, "id", entryPath, errors, ref ok);
            string? texture = NonEmptyString(entry, "texture", entryPath, errors, ref ok);
            StructureRect rect = ReadRect(entry, "rect", entryPath, errors, ref ok);
            // The pattern test also narrows the nullable strings for the initializer below.
            if (!ok || pieceId is not { Length: > 0 } || texture is not { Length: > 0 })
            {
                continue;
            }
            if (!seen.Add(pieceId))
            {
                errors.Add(entryPath + ": duplicate piece id '" + pieceId + "'");
                continue;
            }
            // A non-numeric value falls back to 0. Fractions truncate toward zero: 2.9 becomes 2
            // and -2.9 becomes -2.
            int zIndex = OptionalInt(entry, "zIndex", 0);
            double yOffset = OptionalDouble(entry, "yOffset", 0);
            StructureRect? collision = null;
            // An explicit null means no collision. A malformed rect drops only the collision, but
            // its error still rejects the structure.
            if (entry.ContainsKey("collision") && entry["collision"] is not null)
            {
                bool cok = true;
                StructureRect c = ReadRect(entry, "collision", entryPath, errors, ref cok);
                if (cok)
                {
                    collision = c;
                }
            }
            StructureColliderSpec? collider = ReadCollider(entry, entryPath, errors);
            pieces.Add(new StructurePieceSpec
            {
                Id = pieceId,
                Texture = texture,
                Rect = rect,
                ZIndex = zIndex,
                YOffset = yOffset,
                Collision = collision,
                Collider = collider,
            });
        }
        return pieces;
    }

    /// <summary>A rect is accepted either as the canonical object form
    /// <c>{ "x": .., "y": .., "w": .., "h": .. }</c> (written as <see cref="RectToJson"/>)
    /// or as a JSON array of four numbers <c>[x, y, w, h]</c> — the natural hand-authored
    /// shape; a wrong-shaped or non-numeric value is fail-soft-skipped with an error.</summary>
    private static StructureRect ReadRect(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return default;
        }
        // Only an array of exactly four elements takes this branch. Three or five elements fall
        // through to the shape error. Width and height are not sign-checked.
        if (node is JsonArray arr && arr.Count == 4)
        {
            bool rok = true;
            double ax = CoerceDoubleOrFail(arr[0], JoinPath(path, key) + "[0]", errors, ref rok);
            double ay = CoerceDoubleOrFail(arr[1], JoinPath(path, key) + "[1]", errors, ref rok);
            double aw = CoerceDoubleOrFail(arr[2], JoinPath(path, key) + "[2]", errors, ref rok);
            double ah = CoerceDoubleOrFail(arr[3], JoinPath(path, key) + "[3]", errors, ref rok);
            if (!rok)
            {
                ok = false;
                return default;
            }
            return new StructureRect(ax, ay, aw, ah);
        }
        if (node is JsonObject obj)
        {
            bool rok = true;
            // A missing member is reported as, for example, "rect/x is required".
            double x = ReadDoubleOrFail(obj, "x", JoinPath(path, key), errors, ref rok);
            double y = ReadDoubleOrFail(obj, "y", JoinPath(path, key), errors, ref rok);
            double w = ReadDoubleOrFail(obj, "w", JoinPath(path, key), errors, ref rok);
            double h = ReadDoubleOrFail(obj, "h", JoinPath(path, key), errors, ref rok);
            if (!rok)
            {
                ok = false;
                return default;
            }
            return new StructureRect(x, y, w, h);
        }
        errors.Add(JoinPath(path, key) + " must be {x, y, w, h} or [x, y, w, h]");
        ok = false;
        return default;
    }

    /// <summary>
    /// An explicit JSON null is reported as missing. A number or boolean fails the string
    /// conversion and gets the non-empty-string error.
    /// </summary>
    private static string? NonEmptyString(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return null;
        }
        string value;
        if (node is not JsonValue jv || !jv.TryGetValue<string>(out value!) || value is not { Length: > 0 })
        {
            errors.Add(JoinPath(path, key) + " must be a non-empty string");
            ok = false;
            return null;
        }
        return value;
    }

    /// <summary>An optional non-empty string: absent, non-string, or empty/null each fall
    /// back to <c>null</c> (fail-soft — never breaks the load).</summary>
    private static string? OptionalString(JsonObject json, string key)
    {
        if (json[key] is not JsonValue jv || !jv.TryGetValue<string>(out string? value) || string.IsNullOrEmpty(value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Any non-bool value, including the string "true", falls back without an error.
    /// </summary>
    private static bool OptionalBool(JsonObject json, string key, bool fallback)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            return node.GetValue<bool>();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Values in the finite ±1e30 range are cast with truncation toward zero.
    /// </summary>
    private static int OptionalInt(JsonObject json, string key, int fallback)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            return (int)CoerceDouble(node);
        }
        catch
        {
            return fallback;
        }
    }

    private static double ReadDoubleOrFail(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return 0;
        }
        return CoerceDoubleOrFail(node, JoinPath(path, key), errors, ref ok);
    }

    /// <summary>A required number: it must be present, numeric, FINITE and within the sane
    /// range (a <c>1e400</c> literal parses to infinity and is rejected); otherwise an error
    /// is added and <paramref name="ok"/> is cleared.</summary>
    private static double CoerceDoubleOrFail(JsonNode? node, string path, CodecErrors errors, ref bool ok)
    {
        if (node is null)
        {
            errors.Add(path + " is required");
            ok = false;
            return 0;
        }
        try
        {
            return CoerceDouble(node);
        }
        catch
        {
            errors.Add(path + " must be a number");
            ok = false;
            return 0;
        }
    }

    /// <summary>Optional numeric attribute: absent/non-numeric/non-finite →
    /// <paramref name="fallback"/> (a NaN attribute flows into surface placement).</summary>
    private static double OptionalDouble(JsonObject json, string key, double fallback)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            return CoerceDouble(node);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>A real number is accepted from JSON double, long or int storage — and only
    /// within a sane range and finite: the numeric attributes here are untrusted input, and
    /// a NaN/Inf/absurd value would inject into the surface placement / terrain bake rather
    /// than just mis-place one structure.</summary>
    private static double CoerceDouble(JsonNode node)
    {
        // The double form is tried first. long and int are tried in case a value built in code
        // does not convert to double. Quoted numbers like "5" match none of them and are rejected.
        if (node is JsonValue jv)
        {
            double result;
            if (jv.TryGetValue<double>(out double d))
            {
                result = d;
            }
            else if (jv.TryGetValue<long>(out long l))
            {
                result = l;
            }
            else if (jv.TryGetValue<int>(out int i))
            {
                result = i;
            }
            else
            {
                throw new InvalidOperationException("not a number");
            }
            // The bound is inclusive: -1e30 passes and 1e31 throws. Callers turn the throw into an
            // error or a fallback.
            if (!double.IsFinite(result) || Math.Abs(result) > MaxAbsAuthoredValue)
            {
                throw new InvalidOperationException("not a finite in-range number");
            }
            return result;
        }
        throw new InvalidOperationException("not a number");
    }

    /// <summary>
    /// With an empty path only the key is returned: ("", "id") gives "id", and ("s[0]", "rect")
    /// gives "s[0]/rect".
    /// </summary>
    private static string JoinPath(string path, string key) =>
        string.IsNullOrEmpty(path) ? key : path + "/" + key;
}
