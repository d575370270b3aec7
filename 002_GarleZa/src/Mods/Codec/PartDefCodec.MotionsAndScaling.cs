/*
 * Converts part-definition JSON to and from its model for piece motions, scaling laws, size
 * presets and named configurations. Motion parsing fills every absent field with a default and
 * clamps numbers into fixed ranges. Motion writing emits only the fields that matter for the
 * motion's kind and property, using the same keys and units the parser reads. Sizes and
 * configurations each treat an entry's extra fields as a patch. The patch is checked against
 * forbidden keys, deep-merged onto base JSON built from the family, and passed back through Read
 * to get a full definition; the patch is kept in canonical compact form. Problems are recorded in
 * CodecErrors under a path, and the bad entry is dropped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

public static partial class PartDefCodec {
    /// <summary>
    /// Returns null after recording an error, or a fully clamped spec. The enum checks
    /// short-circuit, so only the first bad enum field is reported and the rest are not examined.
    /// </summary>
    static PieceMotionSpec? PieceMotion(JsonObject obj, string path, CodecErrors errors)
    {
        if (!TryMotionEnum(obj, "type", path, errors, PieceMotionKind.Spin, out PieceMotionKind kind) ||
            !TryMotionEnum(obj, "when", path, errors, PieceMotionTrigger.Always, out PieceMotionTrigger trigger) ||
            !TryMotionEnum(obj, "property", path, errors, PieceMotionProperty.Rotation, out PieceMotionProperty property) ||
            !TryMotionEnum(obj, "source", path, errors, PieceMotionSource.Throttle, out PieceMotionSource source) ||
            !TryMotionEnum(obj, "wave", path, errors, PieceMotionWave.Sine, out PieceMotionWave wave))
        {
            return null;
        }

        // A wheelRoll follower drives an angle, so it may only target rotation or turn. The same
        // source with another kind is not restricted here.
        if (kind == PieceMotionKind.Follow && source == PieceMotionSource.WheelRoll &&
            property is not (PieceMotionProperty.Rotation or PieceMotionProperty.Turn))
        {
            errors.Add(path + ": a wheelRoll follower turns the picture; property must be rotation or turn");
            return null;
        }

        // Shared fields are set for every kind, even kinds that ignore them. For example,
        // periodSeconds 0 becomes 0.02, rampSeconds 100 becomes 60, and phase 1.25 wraps to 0.25.
        var motion = new PieceMotionSpec {
            Kind = kind,
            Trigger = trigger,
            Property = property,
            Source = source,
            Wave = wave,
            RampSeconds = Math.Clamp(OptionalDouble(obj, "rampSeconds", 0.5), 0, 60),
            FollowThrottle = OptionalBool(obj, "followThrottle", false),
            PeriodSeconds = Math.Clamp(OptionalDouble(obj, "periodSeconds", 1), 0.02, 600),
            Phase = Wrap01(OptionalDouble(obj, "phase", 0)),
        };
        // Each kind fills only its own field and leaves the others at their record defaults.
        switch (kind) {
            case PieceMotionKind.Spin:
                // The rpm value is converted with RadPerRpm and then clamped to ±400 rad/s. The
                // default is 30 rpm.
                return motion with { RadPerSec = Math.Clamp(OptionalDouble(obj, "rpm", 30) * RadPerRpm, -400, 400) };
            case PieceMotionKind.Scroll: {
                // Scroll speed defaults to (0, 1), and each component is clamped independently to
                // ±50.
                Vec2D speed = ParseVec2OrPair(obj, "speed", path, new Vec2D(0, 1), errors);
                return motion with { ScrollSpeed = new Vec2D(ClampAbs(speed.X, 50), ClampAbs(speed.Y, 50)) };
            }
            default:
                // Kinds other than Spin and Scroll take their amplitude from ReadAmount, which
                // picks the key by property.
                motion = motion with { Amount = ReadAmount(obj, kind, property, source, path, errors) };
                // Only Turn carries a face angle, clamped to ±π after conversion from degrees, and
                // a face depth, clamped to ±100.
                return property == PieceMotionProperty.Turn
                    ? motion with {
                        FaceAngleRad = Math.Clamp(OptionalDouble(obj, "faceDegrees", 0) * DegToRad, -Math.PI, Math.PI),
                        FaceDepth = ClampAbs(OptionalDouble(obj, "faceDepth", 0), 100),
                    }
                    : motion;
        }
    }

    /// <summary>
    /// The `or` pattern binds inside `is`, so all three sources count only for Follow.
    /// </summary>
    static bool FollowsAngle(PieceMotionKind kind, PieceMotionSource source)
        => kind == PieceMotionKind.Follow &&
           source is PieceMotionSource.WheelRoll or PieceMotionSource.Gimbal or PieceMotionSource.ControlDeflection;

    /// <summary>
    /// Packs the amplitude into a Vec2D whose meaning depends on property. Offset defaults to (0,
    /// 0.2) and is clamped to ±100. Scale defaults to (0.1, 0.1) and is clamped to -1..20. Opacity
    /// depth uses X only, clamped to 0..1. Every other property uses X only. Angle followers take a
    /// unitless gain clamped to ±50. All others take degrees, default 15, converted to radians and
    /// clamped to ±8π. For example, 2000 degrees is stored as 8π and written back as 1440.
    /// </summary>
    static Vec2D ReadAmount(JsonObject obj, PieceMotionKind kind, PieceMotionProperty property,
        PieceMotionSource source, string path, CodecErrors errors)
    {
        switch (property) {
            case PieceMotionProperty.Offset: {
                Vec2D offset = ParseVec2OrPair(obj, "offset", path, new Vec2D(0, 0.2), errors);
                return new Vec2D(ClampAbs(offset.X, 100), ClampAbs(offset.Y, 100));
            }
            case PieceMotionProperty.Scale: {
                Vec2D scale = ParseVec2OrPair(obj, "scale", path, new Vec2D(0.1, 0.1), errors);
                return new Vec2D(Math.Clamp(scale.X, -1, 20), Math.Clamp(scale.Y, -1, 20));
            }
            case PieceMotionProperty.Opacity:
                return new Vec2D(Math.Clamp(OptionalDouble(obj, "depth", 1), 0, 1), 0);
        }
        return FollowsAngle(kind, source)
            ? new Vec2D(ClampAbs(OptionalDouble(obj, "gain", 1), 50), 0)
            : new Vec2D(ClampAbs(OptionalDouble(obj, "degrees", 15) * DegToRad, Math.PI * 8), 0);
    }

    /// <summary>
    /// Keeps the list order, so motions round-trip in the order they were declared.
    /// </summary>
    static JsonArray PieceMotionsToJson(IReadOnlyList<PieceMotionSpec> motions)
    {
        var array = new JsonArray();
        foreach (PieceMotionSpec motion in motions) AotJson.Add(array, PieceMotionToJson(motion));
        return array;
    }

    /// <summary>
    /// Enum names are written in camelCase, which TryMotionEnum accepts because it parses
    /// case-insensitively.
    /// </summary>
    static JsonObject PieceMotionToJson(PieceMotionSpec m)
    {
        var o = new JsonObject { ["type"] = AotJson.V(ToCamelCase(m.Kind.ToString())) };
        // Follow motions skip trigger and ramp here. followThrottle is written only when true,
        // since the parser defaults it to false.
        if (m.Kind != PieceMotionKind.Follow) {
            o["when"] = AotJson.V(ToCamelCase(m.Trigger.ToString()));
            o["rampSeconds"] = AotJson.V(m.RampSeconds);
            if (m.FollowThrottle) o["followThrottle"] = AotJson.V(true);
        }
        switch (m.Kind) {
            case PieceMotionKind.Spin:
                // Spin and Scroll return early without writing property or amount. On re-read,
                // property falls back to the Rotation default.
                o["rpm"] = AotJson.V(m.RadPerSec / RadPerRpm);
                return o;
            case PieceMotionKind.Scroll:
                o["speed"] = PairToJson(m.ScrollSpeed);
                return o;
            case PieceMotionKind.Follow:
                o["source"] = AotJson.V(ToCamelCase(m.Source.ToString()));
                // Among Follow motions, only a throttle source writes its ramp.
                if (m.Source == PieceMotionSource.Throttle) o["rampSeconds"] = AotJson.V(m.RampSeconds);
                break;
            default:
                o["wave"] = AotJson.V(ToCamelCase(m.Wave.ToString()));
                o["periodSeconds"] = AotJson.V(m.PeriodSeconds);
                // Phase is omitted at 0 because that is the parser's default.
                if (m.Phase != 0) o["phase"] = AotJson.V(m.Phase);
                break;
        }
        // Amounts go back into the units ReadAmount read them in. Radians are divided back into
        // degrees, and gains are written unchanged.
        o["property"] = AotJson.V(ToCamelCase(m.Property.ToString()));
        switch (m.Property) {
            case PieceMotionProperty.Offset:
                o["offset"] = PairToJson(m.Amount);
                break;
            case PieceMotionProperty.Scale:
                o["scale"] = PairToJson(m.Amount);
                break;
            case PieceMotionProperty.Opacity:
                o["depth"] = AotJson.V(m.Amount.X);
                break;
            default:
                if (FollowsAngle(m.Kind, m.Source)) o["gain"] = AotJson.V(m.Amount.X);
                else o["degrees"] = AotJson.V(m.Amount.X / DegToRad);
                if (m.Property == PieceMotionProperty.Turn) {
                    o["faceDegrees"] = AotJson.V(m.FaceAngleRad / DegToRad);
                    o["faceDepth"] = AotJson.V(m.FaceDepth);
                }
                break;
        }
        return o;
    }

    /// <summary>
    /// Writes a vector as a two-element [x, y] array.
    /// </summary>
    static JsonArray PairToJson(Vec2D v) { var a = new JsonArray(); AotJson.Add(a, AotJson.V(v.X)); AotJson.Add(a, AotJson.V(v.Y)); return a; }

    /// <summary>
    /// An absent key keeps the fallback and counts as success. Text matches names
    /// case-insensitively. IsDefined rejects numeric strings such as "7" that TryParse would accept
    /// for values with no named member. On failure, the error lists every member name in camelCase.
    /// </summary>
    static bool TryMotionEnum<T>(JsonObject obj, string key, string path, CodecErrors errors,
        T fallback, out T value) where T : struct, Enum
    {
        value = fallback;
        string? text = OptionalNullableString(obj, key);
        if (text is null) return true;
        if (Enum.TryParse(text, true, out value) && Enum.IsDefined(value)) return true;
        var names = new List<string>();
        foreach (string name in Enum.GetNames<T>()) names.Add(ToCamelCase(name));
        errors.Add($"{JoinPath(path, key)} must be one of {string.Join(", ", names)}; got \"{text}\"");
        return false;
    }

    /// <summary>
    /// Symmetric clamp: for example, ClampAbs(-70, 50) gives -50.
    /// </summary>
    static double ClampAbs(double v, double max) => Math.Clamp(v, -max, max);

    /// <summary>
    /// Keeps the fractional part in [0, 1): -0.25 becomes 0.75, and NaN or infinity becomes 0. The
    /// final check catches rounding, where a tiny negative such as -1e-17 minus Floor gives exactly
    /// 1.0.
    /// </summary>
    static double Wrap01(double v)
    {
        if (!double.IsFinite(v)) return 0;
        v -= Math.Floor(v);
        return v >= 1 ? 0 : v;
    }

    /// <summary>
    /// Returns null for missing or default scaling so the caller can drop the field. An area law is
    /// left out because LawFromJson reads a missing law as Area.
    /// </summary>
    static JsonObject? ScalingToJson(PartScaling? scaling)
    {
        if (scaling is null || scaling.IsDefault) return null;
        var json = new JsonObject();
        void Add(string name, PartScaleLaw law) { if (!law.IsArea) json[name] = LawToJson(law); }
        Add("mass", scaling.Mass);
        Add("capacity", scaling.Capacity);
        Add("torque", scaling.Torque);
        Add("power", scaling.Power);
        Add("generation", scaling.Generation);
        Add("lift", scaling.Lift);
        return json;
    }

    /// <summary>
    /// A named law is written as its name string; an unnamed one as an object holding its two
    /// powers.
    /// </summary>
    static JsonNode LawToJson(PartScaleLaw law) => law.Name is { } name
        ? AotJson.V(name)
        : new JsonObject { ["width"] = AotJson.V(law.WidthPower), ["height"] = AotJson.V(law.HeightPower) };

    /// <summary>
    /// Both a missing key and an explicit JSON null yield null. Each of the six laws is parsed on
    /// its own, so one bad law still leaves the others set.
    /// </summary>
    static PartScaling? ScalingFromJson(JsonObject json, string path, CodecErrors errors)
    {
        if (json["scaling"] is null) return null;
        string scalingPath = JoinPath(path, "scaling");
        if (json["scaling"] is not JsonObject scaling) {
            errors.Add(scalingPath + " must be an object with mass, capacity, torque, power, generation and/or lift");
            return null;
        }
        return new PartScaling {
            Mass = LawFromJson(scaling, "mass", scalingPath, errors),
            Capacity = LawFromJson(scaling, "capacity", scalingPath, errors),
            Torque = LawFromJson(scaling, "torque", scalingPath, errors),
            Power = LawFromJson(scaling, "power", scalingPath, errors),
            Generation = LawFromJson(scaling, "generation", scalingPath, errors),
            Lift = LawFromJson(scaling, "lift", scalingPath, errors),
        };
    }

    /// <summary>
    /// A missing law means Area. A string must be a name that TryNamed accepts. An object needs
    /// width and height powers that pass IsValidPower, and a missing power reads as 0. Anything
    /// else records an error and returns Area so parsing can go on.
    /// </summary>
    static PartScaleLaw LawFromJson(JsonObject scaling, string key, string path, CodecErrors errors)
    {
        if (scaling[key] is null) return PartScaleLaw.Area;
        if (scaling[key] is JsonValue value && value.TryGetValue(out string? name)) {
            if (PartScaleLaw.TryNamed(name, out PartScaleLaw named)) return named;
        } else if (scaling[key] is JsonObject law) {
            double width = OptionalDouble(law, "width", 0);
            double height = OptionalDouble(law, "height", 0);
            if (PartScaleLaw.IsValidPower(width) && PartScaleLaw.IsValidPower(height))
                return new PartScaleLaw(width, height);
        }
        errors.Add(JoinPath(path, key) + " must be \"area\", \"width\", \"height\", \"volume\", \"solid\", \"fixed\", or {\"width\": power, \"height\": power} with powers from 0 to 3");
        return PartScaleLaw.Area;
    }

    /// <summary>
    /// Each size is written as its width and height plus the patch fields flattened into the same
    /// object, the shape SizesFromJson splits apart again.
    /// </summary>
    static JsonArray SizesToJson(IReadOnlyList<PartSizePreset> sizes)
    {
        var array = new JsonArray();
        foreach (PartSizePreset size in sizes) {
            var item = new JsonObject { ["width"] = size.Width, ["height"] = size.Height };
            AddPatch(item, size.OverridesJson);
            AotJson.Add(array, item);
        }
        return array;
    }

    /// <summary>
    /// Each configuration is written as its key, an optional name, and its flattened patch fields.
    /// </summary>
    static JsonArray VariantsToJson(IReadOnlyList<PartVariant> variants)
    {
        var array = new JsonArray();
        foreach (PartVariant variant in variants) {
            var item = new JsonObject { ["key"] = variant.Key };
            if (variant.Name is not null) item["name"] = variant.Name;
            AddPatch(item, variant.OverridesJson);
            AotJson.Add(array, item);
        }
        return array;
    }

    /// <summary>
    /// The parsed values already belong to the parsed object, and a node can have only one parent.
    /// DeepClone lets them be attached to item.
    /// </summary>
    static void AddPatch(JsonObject item, string? text)
    {
        if (text is null) return;
        foreach ((string key, JsonNode? value) in (JsonObject)JsonNode.Parse(text)!) item[key] = value?.DeepClone();
    }

    /// <summary>
    /// Bad entries are skipped individually, so one invalid size does not discard the others. Each
    /// surviving size is re-read as a complete definition built from the family at that size.
    /// </summary>
    static IReadOnlyList<PartSizePreset> SizesFromJson(JsonObject json, string path,
        CodecErrors errors, PartDef family)
    {
        if (json["sizes"] is null) return [];
        string arrayPath = JoinPath(path, "sizes");
        if (json["sizes"] is not JsonArray sizes) {
            errors.Add(arrayPath + " must be an array");
            return [];
        }
        var result = new List<PartSizePreset>();
        var uniqueBodies = new HashSet<(double Width, double Height)>();
        for (int i = 0; i < sizes.Count; i++) {
            string item = $"{arrayPath}[{i}]";
            if (sizes[i] is not JsonObject obj) { errors.Add(item + " must be an object"); continue; }
            bool valid = true;
            double width = PositiveDouble(obj, "width", item, errors, ref valid);
            double height = PositiveDouble(obj, "height", item, errors, ref valid);
            if (!valid) continue;
            // Duplicates compare exact doubles. For example, {width: 1, height: 2} followed by
            // {width: 1.0, height: 2, mass: 3} rejects the second entry.
            if (!uniqueBodies.Add((width, height))) { errors.Add(item + " repeats a size; use a named configuration for a distinct choice"); continue; }
            // The clone keeps the caller's JSON unchanged when width and height are removed.
            var patch = (JsonObject)obj.DeepClone();
            patch.Remove("width"); patch.Remove("height");
            // Passing true turns on the size-only restrictions in AllowedPatch.
            if (!AllowedPatch(patch, item, errors, true)) continue;
            JsonObject merged = VariantBaseJson(family, width, height);
            // The patch is merged last, so its fields win over the resized family values.
            MergeOverrides(merged, patch);
            PartDef? variant = Read(merged, item, errors);
            if (variant is not null) result.Add(new PartSizePreset {
                Width = width, Height = height,
                OverridesJson = patch.Count == 0 ? null : CanonicalPatchJson(patch),
                Definition = variant,
            });
        }
        return result;
    }

    /// <summary>
    /// Mirrors SizesFromJson, but entries are identified by key rather than by dimensions. The base
    /// is the whole family, not a resized copy.
    /// </summary>
    static IReadOnlyList<PartVariant> VariantsFromJson(JsonObject json, string path,
        CodecErrors errors, PartDef family)
    {
        if (json["variants"] is null) return [];
        string arrayPath = JoinPath(path, "variants");
        if (json["variants"] is not JsonArray variants) {
            errors.Add(arrayPath + " must be an array");
            return [];
        }
        var result = new List<PartVariant>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < variants.Count; i++) {
            string item = $"{arrayPath}[{i}]";
            if (variants[i] is not JsonObject obj) { errors.Add(item + " must be an object"); continue; }
            bool valid = true;
            string key = NonEmptyString(obj, "key", item, errors, ref valid);
            if (!valid) continue;
            // A key starts with a lowercase letter or digit. For example, "red-2.b" passes, while
            // "Red" or "-red" fails.
            if (key.Length > 64 || !System.Text.RegularExpressions.Regex.IsMatch(key, "^[a-z0-9][a-z0-9_.-]*$"))
            { errors.Add(item + "/key must be 1–64 lowercase letters, digits, dots, underscores or hyphens"); continue; }
            // Keys are compared ordinally, so only an exact repeat is a duplicate.
            if (!keys.Add(key)) { errors.Add(item + " repeats a configuration key"); continue; }
            var patch = (JsonObject)obj.DeepClone();
            patch.Remove("key");
            if (!AllowedPatch(patch, item, errors, false)) continue;
            JsonObject merged = ToJson(family);
            // Only variants and aliases are removed, so a configuration's base still carries the
            // family's sizes.
            merged.Remove("variants"); merged.Remove("aliases");
            MergeOverrides(merged, patch);
            PartDef? definition = Read(merged, item, errors);
            if (definition is not null) result.Add(new PartVariant {
                Key = key,
                Name = OptionalNullableString(obj, "name"),
                OverridesJson = patch.Count == 0 ? null : CanonicalPatchJson(patch),
                Definition = definition,
            });
        }
        return result;
    }

    /// <summary>Compact, culture-invariant identity for a size or customization patch.</summary>
    internal static string CanonicalPatchJson(JsonObject patch) =>
        Canonical(patch)!.ToJsonString();

    /// <summary>
    /// Rebuilds the tree in its existing key order and writes every number through double. For
    /// example, 2.50 becomes 2.5 and -0.0 becomes 0, so equal patches produce the same text.
    /// Non-numeric values are cloned unchanged.
    /// </summary>
    static JsonNode? Canonical(JsonNode? node) {
        switch (node) {
            case JsonObject obj: {
                var result = new JsonObject();
                foreach ((string key, JsonNode? value) in obj) result[key] = Canonical(value);
                return result;
            }
            case JsonArray array: {
                var result = new JsonArray();
                foreach (JsonNode? value in array) result.Add(Canonical(value));
                return result;
            }
            case JsonValue value when value.GetValueKind() == JsonValueKind.Number: {
                double number = value.GetValue<double>();
                return JsonValue.Create(number == 0 ? 0 : number);
            }
            default:
                return node?.DeepClone();
        }
    }

    /// <summary>
    /// Stops at the first forbidden identity or structure key. Size patches also may not nest sizes
    /// or change builderCategory, while configuration patches may do both.
    /// </summary>
    static bool AllowedPatch(JsonObject patch, string path, CodecErrors errors, bool size)
    {
        string[] forbidden = ["id", "aliases", "sizeFamily", "schemaVersion", "variants", "key"];
        foreach (string key in forbidden) {
            if (patch.ContainsKey(key)) {
                errors.Add(JoinPath(path, key) + " is not a configurable part field");
                return false;
            }
        }
        if (size && patch.ContainsKey("sizes")) { errors.Add(path + " cannot nest size presets"); return false; }
        if (size && patch.ContainsKey("builderCategory")) { errors.Add(JoinPath(path, "builderCategory") + " is set on the part, not on one size"); return false; }
        return true;
    }

    internal static JsonObject VariantBaseJson(PartDef family, double width, double height)
    {
        // The family is first resized through PartVariants.AtSize. Width and height are then set
        // explicitly, and the list fields are removed so the re-read size has no sizes, variants
        // or aliases of its own.
        JsonObject json = ToJson(PartVariants.AtSize(family, width, height));
        json["width"] = width;
        json["height"] = height;
        json.Remove("aliases"); json.Remove("variants"); json.Remove("sizes");
        return json;
    }

    /// <summary>
    /// Only the style ids that are set are written.
    /// </summary>
    static JsonObject LookToJson(PartVariantLook look)
    {
        var json = new JsonObject();
        if (look.SkinId != null) json["skin"] = look.SkinId;
        if (look.BaseStyleId != null) json["baseStyle"] = look.BaseStyleId;
        if (look.MarkingStyleId != null) json["markingStyle"] = look.MarkingStyleId;
        if (look.SurfaceStyleId != null) json["surfaceStyle"] = look.SurfaceStyleId;
        // The alpha byte is forced to FF before formatting. For example, tint 0x336699 becomes
        // 0xFF336699.
        if (look.TintRgb is int tint)
            json["tint"] = ColorHex.Format(0xFF000000 | (uint)tint);
        return json;
    }

    /// <summary>
    /// Objects merge recursively, while arrays and scalars replace the target value whole. An
    /// explicit null in the overrides sets the key to null rather than removing it. For example,
    /// {engine: {thrust: 1, isp: 2}} merged with {engine: {thrust: 5}} gives {engine: {thrust: 5,
    /// isp: 2}}.
    /// </summary>
    internal static void MergeOverrides(JsonObject target, JsonObject overrides)
    {
        foreach ((string key, JsonNode? value) in overrides) {
            if (value is JsonObject source && target[key] is JsonObject destination)
                MergeOverrides(destination, source);
            else target[key] = value?.DeepClone();
        }
    }
}
