/*
 * Reads and writes the parts.v1 JSON fields of a part definition: flame looks with per-outlet
 * overrides and exhaust propellant, fairing jettison speeds, texture style lists, layered art with
 * nozzle glow, setting descriptors and sub-body spawn blocks. Most readers take a JSON object, a
 * slash-joined error path and a shared CodecErrors. They report each problem there instead of
 * throwing, then fall back to a default, an empty list or null so parsing can go on. The writers
 * build JsonObject and JsonArray trees through AotJson. The shared helpers at the end read
 * optional text and numbers, join error paths and trim display names.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

/// <summary>
/// PartDefCodec's field readers and writers for parts.v1 JSON: flame
/// looks and outlets, fairing jettison, texture styles, layered art,
/// settings and sub-body spawn blocks, plus the shared field helpers.
/// </summary>
public static partial class PartDefCodec
{
    /// <summary>
    /// Reads the "outlets" array of a main flame object. A missing key gives an empty list with no
    /// error. A non-array value, more than 64 entries, or any element that is not an object reports
    /// one error and drops the whole list, not just the bad entry.
    /// </summary>
    private static IReadOnlyList<FlameOutlet> FlameOutletsFromJson(JsonObject flame, string path,
        CodecErrors errors)
    {
        var node = flame["outlets"];
        if (node is null) return Array.Empty<FlameOutlet>();
        if (node is not JsonArray arr)
        {
            errors.Add($"{JoinPath(path, "outlets")} must be an array");
            return Array.Empty<FlameOutlet>();
        }
        // Example: 65 outlets reports "…/outlets has 65 outlets; at most 64" and returns an empty
        // list, so no outlet from that array is kept.
        if (arr.Count > 64)
        {
            errors.Add($"{JoinPath(path, "outlets")} has {arr.Count} outlets; " +
                $"at most {64}");
            return Array.Empty<FlameOutlet>();
        }
        // An empty array returns the shared empty instance instead of allocating a list.
        if (arr.Count == 0) return Array.Empty<FlameOutlet>();
        var result = new List<FlameOutlet>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            string opath = JoinPath(path, $"outlets[{i}]");
            if (arr[i] is not JsonObject o) { errors.Add(opath + " must be an object"); return Array.Empty<FlameOutlet>(); }

            // ONE look. Read through the same FlameLookFromJson that
            // reads main flames, with each outlet's own keys laid over
            // the main flame's — so there is exactly one flame parser
            // and no nested-outlet grammar.

            // null when the outlet has no own look — it wears the main
            // flame's.
            FlameStyle style = null;
            // A "flame" value that is present but not an object is reported, and style stays null,
            // so that outlet falls back to the main look.
            var flameNode = o["flame"];
            if (flameNode is not null)
            {
                if (flameNode is not JsonObject flameOverrides) errors.Add(JoinPath(opath, "flame") + " must be an object");
                else
                {
                // A nested "outlets" key is only reported; parsing goes on, and both copy loops
                // below leave that key out of the merged object anyway.
                if (flameOverrides["outlets"] is not null)
                    errors.Add(JoinPath(opath, "flame") + " cannot have outlets of its own");
                // Every value is DeepCloned because a JsonNode can have only one parent; attaching
                // the main flame's own nodes to this second object would throw.
                var merged = new JsonObject();
                foreach (var (key, v) in flame)   // main flame keys, minus ITS outlets
                    if (key != "outlets") merged[key] = v?.DeepClone();
                foreach (var (key, v) in flameOverrides) // the outlet's own keys win
                    if (key != "outlets") merged[key] = v?.DeepClone();
                FlameLookFromJson(flameOverrides, JoinPath(opath, "flame"), errors); // syntax-check the override keys
                // Parsing the merged object again with an empty path and a discarded error list
                // keeps a bad key on the main flame from being reported once more for every
                // outlet, e.g. a bad coolColor with three outlets still gives one error.
                style = FlameLookFromJson(merged, "", new CodecErrors()); // errors already reported above
                }
            }
            // Defaults put the outlet at the nozzle origin at angle 0 with unit scales, active
            // over the full 0..1 throttle and air windows and following the gimbal; none of these
            // values is clamped here.
            result.Add(new FlameOutlet
            {
                OffsetX = OptionalDouble(o, "x", 0),
                OffsetY = OptionalDouble(o, "y", 0),
                AngleDegrees = OptionalDouble(o, "angle", 0),
                Scale = OptionalDouble(o, "scale", 1),
                LengthScale = OptionalDouble(o, "length", 1),
                WidthScale = OptionalDouble(o, "width", 1),
                FollowGimbal = OptionalBool(o, "followGimbal", true),
                ThrottleMin = OptionalDouble(o, "throttleMin", 0),
                ThrottleMax = OptionalDouble(o, "throttleMax", 1),
                AirMin = OptionalDouble(o, "airMin", 0),
                AirMax = OptionalDouble(o, "airMax", 1),
                Style = style,
            });
        }
        return result;
    }

    /// <summary>
    /// Returns null without an error when the key is absent or not an object. Otherwise it copies
    /// the parsed look with `with` and fills Outlets from the same object, so the outlets merge
    /// over the very keys just read.
    /// </summary>
    private static FlameStyle FlameFromJson(JsonObject json, string key, string path,
        CodecErrors errors)
    {
        if (json[key] is not JsonObject o) return null;

        // ONE flame reader: an engine part's exhaust look is the same
        // look grammar plus `outlets`.
        return FlameLookFromJson(o, JoinPath(path, key), errors) with
        {
            Outlets = FlameOutletsFromJson(o, JoinPath(path, key), errors),
        };
    }

    /// <summary>
    /// `exhaust` on a flame object (null when the object has no exhaust
    /// key): "engine" = stock exhaust look; a propellant name = flame of
    /// that propellant. Malformed values are REPORTED into errors and
    /// read back as null.
    /// </summary>
    private static FuelType? ExhaustFromJson(JsonObject o, string path, CodecErrors errors)
    {
        // The JsonObject indexer yields null both for a missing key and for a JSON null, so either
        // one counts as "no exhaust".
        if (o["exhaust"] is not { } node) return null;
        string raw = null;
        // GetValue<string> throws for numbers, booleans, arrays and objects; raw then stays null
        // and the code reaches the error report.
        try { raw = node.GetValue<string>(); } catch { /* malformed value — falls through to the error below */ }
        // The match is case-sensitive: "engine" means the stock look and reads back the same as an
        // absent key, while "Engine" is tried as a propellant and fails.
        if (raw == "engine") return null;
        // Enum.TryParse also accepts numeric strings and comma lists. IsDefined rejects
        // combinations and unknown numbers, and the leading-digit test rejects a number such as
        // "1" that would otherwise map onto a defined member. Example: "Hydrolox" parses ignoring
        // case and is returned.
        if (raw is not null
            && System.Enum.TryParse<FuelType>(raw, ignoreCase: true, out var gas)
            && System.Enum.IsDefined(gas)
            && !char.IsDigit(raw[0]))
            return gas;
        errors.Add(JoinPath(path, "exhaust")
            + " must be \"engine\" or a propellant (kerolox, hydrolox, methalox, " +
            "hypergolic, solid, ion, nuclear)");
        return null;
    }

    /// <summary>
    /// Builds a look in which every key falls back to the stock FlameStyle default. Spreading is
    /// clamped to -1..2, radialFlatness to 1..16, and turbulence, vacuumGlow and flicker to 0..1;
    /// so spreading 5 reads silently as 2. All other numbers pass through OptionalDouble unclamped.
    /// Outlets is left at its default here and is set only by FlameFromJson.
    /// </summary>
    private static FlameStyle FlameLookFromJson(JsonObject o, string path,
        CodecErrors errors)
    {
        // A color that is present but unparsable is reported and replaced by the default; an
        // absent key is not reported.
        FlameColor Col(string k, FlameColor fallback)
        {
            if (TryReadFlameColor(o[k], out var c)) return c;
            if (o[k] is not null)
                errors.Add(JoinPath(path, k) + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
            return fallback;
        }

        var d = new FlameStyle(); // the stock defaults double as the fallbacks
        // Exhaust errors are reported under this look's path, so an outlet override reports them
        // under its own outlet path.
        return new FlameStyle
        {
            CoolColor = Col("coolColor", d.CoolColor),
            HotColor = Col("hotColor", d.HotColor),
            EdgeSoftness = OptionalDouble(o, "edgeSoftness", d.EdgeSoftness),
            Spreading = Math.Clamp(OptionalDouble(o, "spreading", d.Spreading), -1, 2),
            RadialFlatness = Math.Clamp(OptionalDouble(o, "radialFlatness", d.RadialFlatness), 1, 16),
            Turbulence = Math.Clamp(OptionalDouble(o, "turbulence", d.Turbulence), 0, 1),
            VacuumGlow = Math.Clamp(OptionalDouble(o, "vacuumGlow", d.VacuumGlow), 0, 1),
            CoreWidth = OptionalDouble(o, "coreWidth", d.CoreWidth),
            ShockStrength = OptionalDouble(o, "shockStrength", d.ShockStrength),
            ShockSpacing = OptionalDouble(o, "shockSpacing", d.ShockSpacing),
            Distort = OptionalDouble(o, "distort", d.Distort),
            Temperature = OptionalDouble(o, "temperature", d.Temperature),
            ExpansionRatio = OptionalDouble(o, "expansionRatio", d.ExpansionRatio),
            Aperture = OptionalDouble(o, "aperture", d.Aperture),
            Intensity = OptionalDouble(o, "intensity", d.Intensity),
            Swirl = OptionalDouble(o, "swirl", d.Swirl),
            TailPower = OptionalDouble(o, "tailPower", d.TailPower),
            VacuumLengthBoost = OptionalDouble(o, "vacuumLengthBoost", d.VacuumLengthBoost),
            Afterburn = OptionalDouble(o, "afterburn", d.Afterburn),
            Opacity = OptionalDouble(o, "opacity", d.Opacity),
            MachDisk = OptionalDouble(o, "machDisk", d.MachDisk),
            SootFilm = OptionalDouble(o, "sootFilm", d.SootFilm),
            SpikeTip = OptionalDouble(o, "spikeTip", d.SpikeTip),
            Smoke = OptionalDouble(o, "smoke", d.Smoke),
            SwirlSpeed = OptionalDouble(o, "swirlSpeed", d.SwirlSpeed),
            SwirlScale = OptionalDouble(o, "swirlScale", d.SwirlScale),
            SwirlStart = OptionalDouble(o, "swirlStart", d.SwirlStart),
            ScrollSpeed = OptionalDouble(o, "scrollSpeed", d.ScrollSpeed),
            Flicker = Math.Clamp(OptionalDouble(o, "flicker", d.Flicker), 0, 1),
            PulseInterval = OptionalDouble(o, "pulseInterval", d.PulseInterval),
            PulseLength = OptionalDouble(o, "pulseLength", d.PulseLength),
            PulseFloor = OptionalDouble(o, "pulseFloor", d.PulseFloor),
            PulseOffset = OptionalDouble(o, "pulseOffset", d.PulseOffset),
            DrawOverParts = OptionalBool(o, "drawOverParts", d.DrawOverParts),
            Exhaust = ExhaustFromJson(o, path, errors),
        };
    }

    /// <summary>
    /// Writes only the speeds that are set. A spec with both null becomes {}, which
    /// FairingJettisonFrom reads back as null, so a round trip keeps it absent.
    /// </summary>
    private static JsonObject FairingJettisonToJson(FairingJettisonSpec f)
    {
        var node = new JsonObject();
        if (f.TopOutwardSpeedMetresPerSec is { } t) node["topOutwardSpeed"] = AotJson.V(t);
        if (f.BottomOutwardSpeedMetresPerSec is { } b) node["bottomOutwardSpeed"] = AotJson.V(b);
        return node;
    }

    /// <summary>
    /// Reports nothing: a missing or non-object value gives null, and the speeds are read as
    /// nullable so that "not set" stays distinct from 0.
    /// </summary>
    private static FairingJettisonSpec FairingJettisonFrom(JsonObject json, string key)
    {
        if (json[key] is not JsonObject o) return null;
        var spec = new FairingJettisonSpec
        {
            TopOutwardSpeedMetresPerSec = OptionalNullableDouble(o, "topOutwardSpeed"),
            BottomOutwardSpeedMetresPerSec = OptionalNullableDouble(o, "bottomOutwardSpeed"),
        };

        // A block with neither side means nothing — the same absence
        // the missing key gives.
        return spec.TopOutwardSpeedMetresPerSec is null
            && spec.BottomOutwardSpeedMetresPerSec is null
            ? null : spec;
    }

    /// <summary>
    /// Writes one object per style in list order, with all five keys whatever their values.
    /// </summary>
    private static JsonArray TextureStylesToJson(IReadOnlyList<PartTextureStyleRef> styles)
    {
        var arr = new JsonArray();
        foreach (var s in styles)
            AotJson.Add(arr, new JsonObject
            {
                ["id"] = AotJson.V(s.Id),
                ["name"] = AotJson.V(s.Name),
                ["texture"] = AotJson.V(s.Texture),
                ["textureWhite"] = AotJson.V(s.TextureWhite),
                ["textureLit"] = AotJson.V(s.TextureLit),
            });
        return arr;
    }

    /// <summary>
    /// A missing or non-array value gives an empty list with no error. Bad entries are reported and
    /// skipped while the good ones are kept. The name defaults to the id; textureWhite and
    /// textureLit stay null when absent or empty.
    /// </summary>
    private static IReadOnlyList<PartTextureStyleRef> TextureStylesFrom(JsonObject json,
        string key, string path, CodecErrors errors)
    {
        if (json[key] is not JsonArray arr) return Array.Empty<PartTextureStyleRef>();
        var result = new List<PartTextureStyleRef>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            string sp = $"{JoinPath(path, key)}[{i}]";
            if (arr[i] is not JsonObject o)
            {
                errors.Add(sp + " must be an object");
                continue;
            }
            // Both required reads run before ok is checked, so an entry lacking both id and
            // texture can report both before it is skipped.
            bool ok = true;
            string id = NonEmptyString(o, "id", sp, errors, ref ok);
            string bitmap = NonEmptyString(o, "texture", sp, errors, ref ok);
            if (!ok) continue;
            result.Add(new PartTextureStyleRef
            {
                Id = id,
                Name = OptionalText(o, "name", sp, errors, id),
                Texture = bitmap,
                TextureWhite = OptionalText(o, "textureWhite", sp, errors, null),
                TextureLit = OptionalText(o, "textureLit", sp, errors, null),
            });
        }
        // When every entry failed, the shared empty instance is returned instead of an empty list.
        return result.Count == 0
            ? Array.Empty<PartTextureStyleRef>() : result;
    }

    /// <summary>
    /// Both textures are required, otherwise the block is null. The rotor pivot defaults to the
    /// centre (0.5, 0.5), the rotor rect to the full unit square (0, 0, 1, 1) and layerKind to
    /// "engineGimbal". The optional glow block is read after that.
    /// </summary>
    private static LayeredArtRef LayeredArtRefFrom(JsonObject json, string key,
        string path, CodecErrors errors)
    {
        if (json[key] is not JsonObject o) return null;
        string childPath = JoinPath(path, key);
        bool ok = true;
        string mainTexture = NonEmptyString(o, "mainTexture", childPath, errors, ref ok);
        string rotorTexture = NonEmptyString(o, "rotorTexture", childPath, errors, ref ok);
        if (!ok) return null;
        var pivot = ReadDoublePair(o["rotorPivot"], 0.5, 0.5,
            childPath + "/rotorPivot", errors);
        var rect = ReadDoubleQuad(o["rotorRect"], 0, 0, 1, 1,
            childPath + "/rotorRect", errors);
        string layerKind = OptionalText(o, "layerKind", childPath, errors, "engineGimbal");
        return new LayeredArtRef
        {
            MainTexture = mainTexture,
            RotorTexture = rotorTexture,
            RotorPivot = pivot,
            RotorRect = rect,
            LayerKind = layerKind,
            Glow = NozzleGlowFrom(o, childPath, errors),
        };
    }

    /// <summary>
    /// The glow needs a non-empty texture, otherwise it is null. Each timing or temperature value
    /// must be finite, above zero and within the authored bound; e.g. peakTemperatureK -5 is
    /// reported and read as 1450.
    /// </summary>
    private static NozzleGlowSpec NozzleGlowFrom(JsonObject parent, string path,
        CodecErrors errors)
    {
        if (parent["glow"] is not JsonObject o) return null;
        string childPath = JoinPath(path, "glow");
        double Positive(string key, double fallback)
        {
            double v = OptionalDouble(o, key, fallback);
            if (double.IsFinite(v) && v > 0 && IsSaneAuthoredValue(v)) return v;
            errors.Add($"{JoinPath(childPath, key)} must be a finite number > 0; got {v}");
            return fallback;
        }

        bool ok = true;
        string texture = NonEmptyString(o, "texture", childPath, errors, ref ok);
        if (!ok) return null;
        var rect = ReadDoubleQuad(o["rect"], 0, 0, 1, 1, childPath + "/rect", errors);
        return new NozzleGlowSpec
        {
            Texture = texture,
            Rect = rect,
            PeakTemperatureK = Positive("peakTemperatureK", 1450),
            HeatUpSeconds = Positive("heatUpSeconds", 1.6),
            VacuumFadeSeconds = Positive("vacuumFadeSeconds", 14),
        };
    }

    /// <summary>
    /// Accepts only a two-element array of in-range numbers. On any failure both defaults are
    /// returned, never a half-applied pair; e.g. rotorPivot [0.3] is reported and reads as (0.5,
    /// 0.5). Only an absent value is left unreported.
    /// </summary>
    private static (double X, double Y) ReadDoublePair(JsonNode node, double dx, double dy,
        string path, CodecErrors errors)
    {
        if (node is JsonArray a && a.Count == 2
            && TrySaneNumber(a[0], out var x) && TrySaneNumber(a[1], out var y)
            && IsSaneAuthoredValue(x) && IsSaneAuthoredValue(y)) return (x, y);
        if (node is not null) errors.Add(path + " must be [x, y] with finite in-range values");
        return (dx, dy);
    }

    /// <summary>
    /// Same all-or-nothing rule as ReadDoublePair for four values: rotorRect [0, 0, 1] is reported
    /// and reads as (0, 0, 1, 1).
    /// </summary>
    private static (double X, double Y, double W, double H) ReadDoubleQuad(JsonNode node,
        double dx, double dy, double dw, double dh, string path, CodecErrors errors)
    {
        if (node is JsonArray a && a.Count == 4
            && TrySaneNumber(a[0], out var x) && TrySaneNumber(a[1], out var y)
            && TrySaneNumber(a[2], out var w) && TrySaneNumber(a[3], out var h)
            && IsSaneAuthoredValue(x) && IsSaneAuthoredValue(y)
            && IsSaneAuthoredValue(w) && IsSaneAuthoredValue(h)) return (x, y, w, h);
        if (node is not null)
            errors.Add(path + " must be [x, y, w, h] with finite in-range values");
        return (dx, dy, dw, dh);
    }

    #region Settings

    /// <summary>
    /// Lower-cases only the first character of the enum member name, so a member FooBar is written
    /// as "fooBar".
    /// </summary>
    private static string TargetName(PartSettingTarget t)
    {
        string pascal = t.ToString();
        return char.ToLowerInvariant(pascal[0]) + pascal[1..];
    }

    /// <summary>
    /// Returns null rather than an empty list when "settings" is absent or not an array, so a
    /// caller can tell no block from an empty one. Error paths here are joined with a bare "/", so
    /// an empty path yields "/settings[0]".
    /// </summary>
    private static IReadOnlyList<PartSettingDescriptor> SettingsFrom(
        JsonObject json, string path, CodecErrors errors)
    {
        if (json["settings"] is not JsonArray arr) return null;
        var result = new List<PartSettingDescriptor>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject o)
            {
                errors.Add($"{path}/settings[{i}] must be an object");
                continue;
            }

            // For a JSON value, ToString gives the raw text of a string or the digits of a number.
            // The leading-letter test then rejects numeric targets such as "2" that Enum.TryParse
            // would accept, and IsDefined rejects unknown or combined values.
            string targetName = (o["target"] as JsonValue)?.ToString() ?? "";
            if (targetName.Length == 0 || !char.IsAsciiLetter(targetName[0])
                || !Enum.TryParse(targetName, ignoreCase: true, out PartSettingTarget target)
                || !Enum.IsDefined(target))
            {
                errors.Add($"{path}/settings[{i}] unknown target " +
                    $"\"{targetName}\"");
                continue;
            }
            // A non-string label is kept as its JSON text. Min and max stay null when unset, and
            // hidden defaults to false.
            result.Add(new PartSettingDescriptor
            {
                Target = target,
                Label = (o["label"] as JsonValue)?.ToString(),
                Min = OptionalNullableDouble(o, "min"),
                Max = OptionalNullableDouble(o, "max"),
                Hidden = OptionalBool(o, "hidden", false),
            });
        }
        return result;
    }

    #endregion

    #region Sub-body sever spawn

    private static JsonObject VecToJson(GarleZa.Core.Maths.Vec2D v) => new()
    {
        ["x"] = AotJson.V(v.X),
        ["y"] = AotJson.V(v.Y),
    };

    /// <summary>
    /// Writes every spawn field. The anchors array is always present, empty when the spec has no
    /// anchors, and keeps the anchors in list order.
    /// </summary>
    private static JsonObject SubBodySpawnToJson(SubBodySpawnSpec spec)
    {
        var node = new JsonObject
        {
            ["bodyMass"] = AotJson.V(spec.BodyMass),
            ["bodyMomentOfInertia"] = AotJson.V(spec.BodyMomentOfInertia),
            ["spawnOffsetPartLocal"] = VecToJson(spec.SpawnOffsetPartLocal),
            ["angularDamping"] = AotJson.V(spec.AngularDamping),
            ["tagPrefix"] = AotJson.V(spec.TagPrefix),
            ["dragArea"] = AotJson.V(spec.DragArea),
            ["dragCoefficient"] = AotJson.V(spec.DragCoefficient),
            ["minDeploySpeed"] = AotJson.V(spec.MinDeploySpeed),
            ["requiresAtmosphere"] = AotJson.V(spec.RequiresAtmosphere),
        };
        // There is no NaN/Infinity in JSON, so a non-finite max deploy
        // speed is written by omitting the key.
        if (double.IsFinite(spec.MaxDeploySpeed))
        {
            node["maxDeploySpeed"] = AotJson.V(spec.MaxDeploySpeed);
        }
        var anchors = new JsonArray();
        foreach (var a in spec.Anchors)
        {
            AotJson.Add(anchors, new JsonObject
            {
                ["parentMountPartLocal"] = VecToJson(a.ParentMountPartLocal),
                ["childMountSubLocal"] = VecToJson(a.ChildMountSubLocal),
                ["maxLength"] = AotJson.V(a.MaxLength),
            });
        }
        node["anchors"] = anchors;
        return node;
    }
    #endregion

    // Shared field helpers.
    private static JsonArray Pair(double x, double y)
    {
        // Builds the same [x, y] shape that ReadDoublePair accepts on the way in.
        JsonArray a = new();
        AotJson.Add(a, x); AotJson.Add(a, y);
        return a;
    }

    private static JsonArray StringArray(IEnumerable<string> values)
    {
        JsonArray a = new();
        foreach (string v in values) AotJson.Add(a, v);
        return a;
    }

    private static JsonArray IntArray(IEnumerable<int> values)
    {
        JsonArray a = new();
        foreach (int v in values) AotJson.Add(a, v);
        return a;
    }

    /// <summary>
    /// A missing key or JSON null returns the fallback silently, and so does an empty string. Any
    /// non-string value is reported; e.g. "name": "" in a texture style reads as the style's id.
    /// </summary>
    private static string OptionalText(JsonObject json, string key,
        string path, CodecErrors errors, string fallback = null)
    {
        if (json[key] is null) return fallback;
        if (json[key] is JsonValue jv && jv.TryGetValue<string>(out var s))
            return string.IsNullOrEmpty(s) ? fallback : s;
        errors.Add(JoinPath(path, key) + " must be a string");
        return fallback;
    }

    /// <summary>
    /// Unlike OptionalText this never reports: a non-string value makes GetValue throw, and the
    /// catch returns the fallback.
    /// </summary>
    private static string OptionalString(JsonObject json, string key, string fallback)
    {
        JsonNode v = json[key];
        if (v is null) return fallback;
        try
        {
            string s = v.GetValue<string>();
            return string.IsNullOrEmpty(s) ? fallback : s;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Same silent reading, with null for missing, empty or non-string values.
    /// </summary>
    private static string OptionalNullableString(JsonObject json, string key)
    {
        JsonNode v = json[key];
        if (v is null) return null;
        try
        {
            string s = v.GetValue<string>();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    /// <summary>
    /// An empty path yields the bare key: ("", "flame") gives "flame" and ("a", "b") gives "a/b".
    /// This is why a look parsed with path "" reports bare key names.
    /// </summary>
    private static string JoinPath(string path, string key)
        => string.IsNullOrEmpty(path) ? key : path + "/" + key;

    /// <summary>
    /// ContainsKey is true even for a key whose value is JSON null, so "faceTop": null still
    /// counts.
    /// </summary>
    private static bool HasAnyFaceKey(JsonObject json)
        => json.ContainsKey("faceTop") || json.ContainsKey("faceBottom")
           || json.ContainsKey("faceLeft") || json.ContainsKey("faceRight");

    /// <summary>
    /// True when <paramref name="v"/> is a number a compiled script can
    /// use without overflow: finite, and within <see
    /// cref="MaxAbsAuthoredValue"/>.
    /// </summary>
    private static bool IsSaneAuthoredValue(double v)
        => double.IsFinite(v) && Math.Abs(v) <= MaxAbsAuthoredValue;

    /// <summary>
    /// Reads an authored number. A STRING that spells a number is read as
    /// that number, so "0.9" reads as 0.9; a value that is not a number,
    /// not finite, or beyond <see cref="MaxAbsAuthoredValue"/> throws a
    /// catchable FormatException.
    /// </summary>
    private static double CoerceDouble(JsonNode node)
    {
        // A native JSON number is tried first. If that throws, the node is read as a string and
        // parsed with the invariant culture and float style, so "1e3" gives 1000 and "0,9" fails.
        double value;
        bool read = false;
        try
        {
            value = node.GetValue<double>();
            read = true;
        }
        catch { value = 0; }
        if (!read)
        {
            string text = node.GetValue<string>();
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value))
                throw new FormatException("'" + text + "' is not a number");
        }
        // This check covers both paths. "NaN" parses as a string and is then rejected here, and so
        // is a number above MaxAbsAuthoredValue.
        if (!double.IsFinite(value) || Math.Abs(value) > MaxAbsAuthoredValue)
            throw new FormatException($"'{value}' is not a finite in-range number");
        return value;
    }

    private static string ToCamelCase(string pascal)
    {
        // Null or empty passes through unchanged, which avoids indexing an empty string.
        if (string.IsNullOrEmpty(pascal)) return pascal;
        return char.ToLowerInvariant(pascal[0]) + pascal[1..];
    }

    /// <summary>
    /// The custom fuel name shown on the nameplate: trimmed, null when
    /// empty, and clamped to <see cref="MaxCustomFuelNameLength"/> whole
    /// text elements so a flag or combining accent is never split.
    /// </summary>
    private static string CustomFuelName(JsonObject block)
    {
        string name = OptionalNullableString(block, "customFuel");
        if (name is null) return null;
        // A whitespace-only name trims to empty and is treated as no name.
        string trimmed = name.Trim();
        if (trimmed.Length == 0) return null;
        return ClampTextElements(trimmed, MaxCustomFuelNameLength);
    }

    /// <summary>
    /// Cut at the largest whole-element prefix ≤ max chars, so the
    /// nameplate can never rest on a severed flag.
    /// </summary>
    internal static string ClampTextElements(string text, int max)
    {
        // Walks whole text elements and stops before the first one that would end past max.
        // Example: "abc" followed by a four-char flag (length 7) with max 5 keeps "abc". If the
        // first element already exceeds max, the result is empty. TrimEnd drops a space left at
        // the cut.
        if (text.Length <= max) return text;
        int kept = 0, next;
        for (; kept < text.Length; kept = next)
        {
            next = kept + System.Globalization.StringInfo.GetNextTextElementLength(text, kept);
            if (next > max) break;
        }
        return text[..kept].TrimEnd();
    }

    /// <summary>
    /// A missing key gives an empty list. A non-array value is reported and gives an empty list.
    /// Non-object entries are reported and skipped, and any entry for which PieceMotion returns
    /// null is left out, so the result can be shorter than the array.
    /// </summary>
    private static IReadOnlyList<PieceMotionSpec> PieceMotions(
        JsonObject piece, string path, CodecErrors errors)
    {
        JsonNode node = piece["motions"];
        if (node is null) return Array.Empty<PieceMotionSpec>();

        string motionsPath = JoinPath(path, "motions");
        if (node is not JsonArray arr)
        {
            errors.Add(motionsPath + " must be an array");
            return Array.Empty<PieceMotionSpec>();
        }

        var result = new List<PieceMotionSpec>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            string mpath = $"{motionsPath}[{i}]";
            if (arr[i] is not JsonObject mobj)
            {
                errors.Add(mpath + " must be an object");
                continue;
            }

            PieceMotionSpec motion = PieceMotion(mobj, mpath, errors);
            if (motion is not null)
            {
                result.Add(motion);
            }
        }

        return result;
    }
}
