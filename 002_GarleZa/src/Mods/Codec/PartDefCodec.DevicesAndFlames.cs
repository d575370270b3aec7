/*
 * Reads and writes the JSON for a part's devices (winch, balloon, piston, bomb and laser) and for
 * flame styles. Each reader takes the parent object, a path used to prefix messages and a shared
 * CodecErrors, and reports each bad value there. The winch, balloon and piston readers drop the
 * whole block on any failure. The bomb and laser readers still return a spec after reporting,
 * falling back to defaults. Flame writing goes through FlameLookToJson, which the outlet writer
 * and the clipboard parser also use to get the full key set and the default values to compare
 * against.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

/// <summary>Reads and writes part definitions as JSON.</summary>
public static partial class PartDefCodec
{
    /// <summary>
    /// A missing block gives null with no error, and a non-object block gives null with an error.
    /// Each key that is present goes through PositiveDouble, and an absent key takes the WinchSpec
    /// default. Cross-field checks run only after every field is read.
    /// </summary>
    static WinchSpec? WinchFrom(JsonObject json, string path, CodecErrors errors)
    {
        // The JsonObject indexer yields null both for an absent key and for an explicit JSON null,
        // so both count as "no winch".
        if (json["winch"] is null) return null;
        var childPath = JoinPath(path, "winch");
        if (json["winch"] is not JsonObject o)
        {
            errors.Add(childPath + " must be an object");
            return null;
        }

        bool ok = true;
        // The local function captures ok, so a failure in any of the six reads passed by ref marks
        // the whole winch as failed without a check after each read.
        double Read(string key, double fallback) => o.ContainsKey(key)
            ? PositiveDouble(o, key, childPath, errors, ref ok)
            : fallback;

        // Fallback values come from a default-constructed WinchSpec, so changing a default there
        // also changes what an omitted key means here.
        var defaults = new WinchSpec();
        var winch = new WinchSpec
        {
            MinLengthMetres = Read("minLength", defaults.MinLengthMetres),
            MaxLengthMetres = Read("maxLength", defaults.MaxLengthMetres),
            ReelSpeedMetresPerSecond = Read("reelSpeed", defaults.ReelSpeedMetresPerSecond),
            MaxForceNewtons = Read("maxForce", defaults.MaxForceNewtons),
            PowerDrawKw = Read("powerKw", defaults.PowerDrawKw),
            Efficiency = Read("efficiency", defaults.Efficiency)
        };
        // This compares the merged values, so a lone minLength above the default maximum also
        // fails. For example, minLength 5 and maxLength 3 is reported here.
        if (winch.MaxLengthMetres < winch.MinLengthMetres)
        {
            errors.Add(childPath + "/maxLength must be at least minLength");
            ok = false;
        }
        // Only the upper bound is checked here. For example, an efficiency of 1.2 is reported and
        // the winch is dropped.
        if (winch.Efficiency > 1)
        {
            errors.Add(childPath + "/efficiency must be at most 1");
            ok = false;
        }
        // Any reported problem discards the whole winch rather than only the bad field.
        return ok ? winch : null;
    }

    static BalloonSpec? BalloonFrom(JsonObject json, string path, CodecErrors errors)
    {
        if (json["balloon"] is null) return null;
        var childPath = JoinPath(path, "balloon");
        if (json["balloon"] is not JsonObject o)
        {
            errors.Add(childPath + " must be an object");
            return null;
        }

        // An object without envelopeHeight, including an empty one, gives a default BalloonSpec
        // rather than null.
        if (!o.ContainsKey("envelopeHeight")) return new BalloonSpec();
        bool ok = true;
        double height = PositiveDouble(o, "envelopeHeight", childPath, errors, ref ok);
        // The ok test stops a second message for a height whose read already failed. A value of
        // 1.5 is reported, while exactly 1.0 is accepted.
        if (ok && height > 1.0)
        {
            errors.Add(childPath + "/envelopeHeight must be at most 1");
            ok = false;
        }
        return ok ? new BalloonSpec { EnvelopeHeightFraction = height } : null;
    }

    /// <summary>
    /// Works like WinchFrom: absent keys take the PistonSpec defaults, present keys must pass
    /// PositiveDouble, and any failure returns null.
    /// </summary>
    static PistonSpec? PistonFrom(JsonObject json, string path, CodecErrors errors)
    {
        if (json["piston"] is null) return null;
        var childPath = JoinPath(path, "piston");
        if (json["piston"] is not JsonObject o)
        {
            errors.Add(childPath + " must be an object");
            return null;
        }

        bool ok = true;
        double Read(string key, double fallback) => o.ContainsKey(key)
            ? PositiveDouble(o, key, childPath, errors, ref ok)
            : fallback;

        var defaults = new PistonSpec();
        var piston = new PistonSpec
        {
            ServoDrawKw = Read("servoDrawKw", defaults.ServoDrawKw),
            SpeedMetresPerSecond = Read("speed", defaults.SpeedMetresPerSecond),
            MinSpeedMetresPerSecond = Read("minSpeed", defaults.MinSpeedMetresPerSecond),
            MaxSpeedMetresPerSecond = Read("maxSpeed", defaults.MaxSpeedMetresPerSecond),
            MinLengthMetres = Read("minLength", defaults.MinLengthMetres),
            MaxLengthMetres = Read("maxLength", defaults.MaxLengthMetres)
        };
        // The two range checks are independent, so one piston can report both a length error and a
        // speed error.
        if (piston.MaxLengthMetres < piston.MinLengthMetres)
        {
            errors.Add(childPath + "/maxLength must be at least minLength");
            ok = false;
        }
        if (piston.MaxSpeedMetresPerSecond < piston.MinSpeedMetresPerSecond)
        {
            errors.Add(childPath + "/maxSpeed must be at least minSpeed");
            ok = false;
        }
        return ok ? piston : null;
    }

    /// <summary>Reads a rope's stiffness, damping and break force; null when the block is
    /// absent or not an object.</summary>
    static RopeSpec? RopeFrom(JsonObject json, string key) =>
        json[key] is not JsonObject o
            ? null
            : new RopeSpec
            {
                StiffnessNewtonsPerMetre = OptionalNullableDouble(o, "stiffness"),
                DampingNewtonsPerMetrePerSec = OptionalNullableDouble(o, "damping"),
                BreakForceNewtons = OptionalNullableDouble(o, "breakForce")
            };

    static JsonObject BombToJson(BombSpec b)
    {
        var o = new JsonObject();
        // Nuclear is written by leaving "kind" out, which matches the default BombFromJson assumes
        // when the key is absent.
        if (b.Kind == BombKind.Conventional) o["kind"] = "conventional";
        // Only yields that are set are written. An unset yield stays absent, so reading it back
        // gives null again.
        if (b.MinYieldKt is { } lo) o["minYieldKt"] = GarleZa.Core.Codec.AotJson.V(lo);
        if (b.DefaultYieldKt is { } mid) o["defaultYieldKt"] = GarleZa.Core.Codec.AotJson.V(mid);
        if (b.MaxYieldKt is { } hi) o["maxYieldKt"] = GarleZa.Core.Codec.AotJson.V(hi);
        return o;
    }

    /// <summary>
    /// Unlike the device readers, a "bomb" value that is not an object is ignored without any
    /// error. Once the block is an object, a spec is always returned, and the caller must consult
    /// errors to learn whether it was valid.
    /// </summary>
    static BombSpec? BombFromJson(JsonObject json, string path, CodecErrors errors)
    {
        if (json["bomb"] is not JsonObject b) return null;
        string p = JoinPath(path, "bomb");
        // A yield in kilotonnes; a value outside the allowed range is reported and dropped.
        double? Yield(string key)
        {
            var kt = OptionalNullableDouble(b, key);
            if (kt is null) return null;
            // The IsFinite test rejects NaN and infinities before the range test. For example, 0
            // or 60000 is reported and that yield ends up unset rather than clamped.
            if (!double.IsFinite(kt.Value) || kt.Value < 1e-6 || kt.Value > 50000.0)
            {
                errors.Add($"{JoinPath(p, key)} must be between "
                           + $"{1e-6.ToString(CultureInfo.InvariantCulture)} and "
                           + $"{50000.0.ToString(CultureInfo.InvariantCulture)} kt");
                return null;
            }
            return kt;
        }

        var kind = BombKind.Nuclear;
        // A string kind other than the two names is reported but leaves kind at Nuclear. A
        // non-string kind, such as 5, takes the else branch and is reported there.
        if (b["kind"] is JsonValue kindValue && kindValue.TryGetValue<string>(out var kindText))
        {
            if (kindText == "conventional") kind = BombKind.Conventional;
            else if (kindText != "nuclear")
                errors.Add(JoinPath(p, "kind") + " must be \"nuclear\" or \"conventional\"");
        }
        else if (b["kind"] is not null)
            errors.Add(JoinPath(p, "kind") + " must be \"nuclear\" or \"conventional\"");

        var spec = new BombSpec
        {
            Kind = kind,
            MinYieldKt = Yield("minYieldKt"),
            DefaultYieldKt = Yield("defaultYieldKt"),
            MaxYieldKt = Yield("maxYieldKt")
        };

        // The range BombYield gives for this spec is what the default yield is checked against, so
        // an unset minimum or maximum is still covered.
        var yieldRange = BombYield.For(spec);
        // When the explicit minimum exceeds the maximum, only that error is reported and the
        // default-yield check is skipped.
        if (spec.MinYieldKt is { } from && spec.MaxYieldKt is { } to && to < from)
            errors.Add(JoinPath(p, "maxYieldKt") + " must not be below minYieldKt");
        else if (spec.DefaultYieldKt is { } mid && (mid < yieldRange.MinKt || mid > yieldRange.MaxKt))
            errors.Add(JoinPath(p, "defaultYieldKt") + " must lie between the minimum and maximum yield");

        return spec;
    }

    /// <summary>
    /// Every laser field is written, including the defaults, and mode is written as the string
    /// "beam" or "pulse".
    /// </summary>
    static JsonObject LaserToJson(LaserSpec l) => new()
    {
        ["muzzle"] = Pair(l.MuzzleX, l.MuzzleY),
        ["direction"] = Pair(l.DirectionX, l.DirectionY),
        ["muzzleSpeed"] = GarleZa.Core.Codec.AotJson.V(l.MuzzleSpeedMetresPerSecond),
        ["range"] = GarleZa.Core.Codec.AotJson.V(l.RangeMetres),
        ["shotsPerSecond"] = GarleZa.Core.Codec.AotJson.V(l.ShotsPerSecond),
        ["boltLength"] = GarleZa.Core.Codec.AotJson.V(l.BoltLengthMetres),
        ["boltWidth"] = GarleZa.Core.Codec.AotJson.V(l.BoltWidthMetres),
        ["powerDrawKw"] = GarleZa.Core.Codec.AotJson.V(l.PowerDrawKw),
        ["boltColor"] = FlameColorToJson(l.BoltColor),
        ["mode"] = l.Mode == LaserMode.Beam ? "beam" : "pulse",
        ["chargeSeconds"] = GarleZa.Core.Codec.AotJson.V(l.ChargeSeconds),
        ["beamSeconds"] = GarleZa.Core.Codec.AotJson.V(l.BeamSeconds),
        ["cooldownSeconds"] = GarleZa.Core.Codec.AotJson.V(l.CooldownSeconds)
    };

    /// <summary>
    /// Numeric fields that are out of range fall back silently to their defaults without an error.
    /// For example, range -5 becomes 2500. Only a zero direction, a bad colour or a bad mode is
    /// reported, and a spec is returned either way.
    /// </summary>
    static LaserSpec? LaserFromJson(JsonObject json, string path, CodecErrors errors)
    {
        if (json["laser"] is not JsonObject l) return null;
        string p = JoinPath(path, "laser");
        // Values that must be positive fall back to their default otherwise.
        double Positive(double value, double fallback) => value > 0 ? value : fallback;
        // Values that may be zero but not negative.
        double NonNegative(double value, double fallback) => value >= 0 ? value : fallback;
        // Muzzle defaults to the origin and direction to (0, 1). The direction is not normalised
        // here.
        var muzzle = OptionalVec2OrPair(l, "muzzle", p, errors) ?? new Vec2D(0, 0);
        var direction = OptionalVec2OrPair(l, "direction", p, errors) ?? new Vec2D(0, 1);
        // The squared length is compared with 1e-12, so any direction shorter than 1e-6 counts as
        // zero and is replaced by (0, 1) after reporting.
        if (direction.X * direction.X + direction.Y * direction.Y < 1e-12)
        {
            errors.Add(JoinPath(p, "direction") + " must not be zero");
            direction = new Vec2D(0, 1);
        }
        var boltColorOut = LaserSpec.DefaultBoltColor;
        // An absent colour keeps the default silently, while a present but unparsable one is
        // reported and also keeps the default.
        if (TryReadFlameColor(l["boltColor"], out var boltColor)) boltColorOut = boltColor;
        else if (l["boltColor"] is not null)
            errors.Add(JoinPath(p, "boltColor") + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
        var modeOut = LaserMode.Pulse;
        if (l["mode"] is JsonValue modeValue && modeValue.TryGetValue<string>(out var modeText))
        {
            if (modeText == "beam") modeOut = LaserMode.Beam;
            else if (modeText != "pulse")
                errors.Add(JoinPath(p, "mode") + " must be \"pulse\" or \"beam\"");
        }
        else if (l["mode"] is not null)
            errors.Add(JoinPath(p, "mode") + " must be \"pulse\" or \"beam\"");
        // ChargeSeconds and CooldownSeconds may be 0, but a BeamSeconds of 0 falls back to 3
        // because it goes through Positive.
        return new LaserSpec
        {
            MuzzleX = muzzle.X,
            MuzzleY = muzzle.Y,
            DirectionX = direction.X,
            DirectionY = direction.Y,
            MuzzleSpeedMetresPerSecond = Positive(
                OptionalDouble(l, "muzzleSpeed", 450), 450),
            RangeMetres = Positive(OptionalDouble(l, "range", 2500), 2500),
            ShotsPerSecond = Positive(OptionalDouble(l, "shotsPerSecond", 4), 4),
            BoltLengthMetres = Positive(OptionalDouble(l, "boltLength", 7), 7),
            BoltWidthMetres = Positive(OptionalDouble(l, "boltWidth", 0.6), 0.6),
            PowerDrawKw = Positive(OptionalDouble(l, "powerDrawKw", 80), 80),
            BoltColor = boltColorOut,
            Mode = modeOut,
            ChargeSeconds = NonNegative(OptionalDouble(l, "chargeSeconds", 4), 4),
            BeamSeconds = Positive(OptionalDouble(l, "beamSeconds", 3), 3),
            CooldownSeconds = NonNegative(OptionalDouble(l, "cooldownSeconds", 8), 8)
        };
    }

    /// <summary>A flame colour as an opaque hex colour string.</summary>
    static JsonNode FlameColorToJson(FlameColor color) => GarleZa.Core.Codec.AotJson.V(
        ColorHex.Format(0xFF000000 | Channel(color.R) << 16 | Channel(color.G) << 8 | Channel(color.B)));

    /// <summary>
    /// Maps 0–1 to a byte. For example, 0.5 × 255 = 127.5 rounds to 128 under MathF.Round's default
    /// round-half-to-even, and 1.2 gives 306, which clamps to 255.
    /// </summary>
    static uint Channel(float value) => (uint)Math.Clamp(MathF.Round(value * 255), 0, 255);

    /// <summary>An RGB colour written as "#RRGGBB" or "#RRGGBBAA", the alpha dropped.
    /// Any other value is reported as an error.</summary>
    static int? OptionalRgb(JsonObject json, string key, string path, CodecErrors errors)
    {
        var node = json[key];
        if (node is null) return null;
        // The mask keeps only the low 24 bits of the parsed value, so the alpha of "#RRGGBBAA"
        // input is dropped.
        if (ColorHex.TryParse(node, out var argb)) return (int)argb & 0xFFFFFF;
        errors.Add(JoinPath(path, key) + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
        return null;
    }

    /// <summary>
    /// Any alpha in the string is dropped. Dividing each byte by 255 inverts Channel, so 0x80 reads
    /// as about 0.502 and writes back as 128.
    /// </summary>
    static bool TryReadFlameColor(JsonNode? node, out FlameColor color)
    {
        color = default;
        if (!ColorHex.TryParse(node, out var argb)) return false;
        color = new FlameColor(
            (float)((argb >> 16) & 0xFF) / 255f,
            (float)((argb >> 8) & 0xFF) / 255f,
            (float)(argb & 0xFF) / 255f);
        return true;
    }

    /// <summary>A flame pasted from the clipboard: an object holding a "flame" key, an engine
    /// or RCS object holding one, or bare flame keys. Gives false when no flame is found or
    /// the flame has errors.</summary>
    public static bool TryParseFlameText(string text, out FlameStyle? flame, out string error)
    {
        flame = null;
        error = "The clipboard has no flame. Copy one in the Engine Lab first.";
        // A null text is treated as empty. Trimming a trailing comma lets a line copied from
        // inside a larger JSON object parse on its own.
        var trimmed = (text ?? "").Trim().TrimEnd(',');
        if (trimmed.Length == 0) return false;
        // Text starting with a quote is taken as a bare property. For example, "flame": {...}
        // becomes {"flame": {...}}.
        if (trimmed[0] == '"') trimmed = "{" + trimmed + "}";
        var errors = new CodecErrors();
        FlameStyle? result;
        try
        {
            // A root that is valid JSON but not an object, such as an array, fails with the
            // default clipboard message.
            if (JsonNode.Parse(trimmed) is not JsonObject root) return false;
            JsonObject? host;
            // Hosts are tried in order: a top-level flame, then one inside engine, then one inside
            // rcs. A root whose "flame" key is present but not an object matches none of these and
            // fails.
            if (root["flame"] is JsonObject) host = root;
            else if (root["engine"] is JsonObject { } engine && engine["flame"] is JsonObject) host = engine;
            else if (root["rcs"] is JsonObject { } rcs && rcs["flame"] is JsonObject) host = rcs;
            else if (!root.ContainsKey("flame") && LooksLikeBareFlame(root))
                host = new JsonObject { ["flame"] = root.DeepClone() };
            else return false;
            result = FlameFromJson(host, "flame", "", errors);
        }
        catch (Exception e) when (e is JsonException or ArgumentException
                                  or InvalidOperationException or FormatException)
        {
            return false;
        }
        if (result is null) return false;
        // A flame that parsed but collected errors is rejected, and the collected messages are put
        // into error.
        if (errors.IsNotEmpty)
        {
            error = "That flame has errors:\n" + errors;
            return false;
        }

        flame = result;
        error = "";
        return true;
    }

    /// <summary>True when an object holds "outlets" or a key a flame object holds.</summary>
    static bool LooksLikeBareFlame(JsonObject o)
    {
        // The complete look of a default FlameStyle supplies every flame key name. It is rebuilt
        // on each call.
        var base0 = FlameLookToJson(new FlameStyle(), complete: true);
        // A single matching key is enough. For example, {"hotColor": "#FFFFFF"} counts as a bare
        // flame.
        foreach (var (key, _) in o) if (key == "outlets" || base0.ContainsKey(key)) return true;
        return false;
    }

    public static JsonObject FlameToJson(FlameStyle f)
    {
        // The flame's own look is written in compact form, with defaults omitted, and outlets are
        // added afterwards.
        var json = FlameLookToJson(f, complete: false);
        if (f.Outlets.Count > 0)
        {
            // Built lazily, at most once per call, and only when some outlet carries its own
            // style.
            JsonObject? flameDefaults = null;
            var outlets = new JsonArray();
            foreach (var o in f.Outlets)
            {
                var entry = new JsonObject
                {
                    ["x"] = GarleZa.Core.Codec.AotJson.V(o.OffsetX),
                    ["y"] = GarleZa.Core.Codec.AotJson.V(o.OffsetY),
                    ["angle"] = GarleZa.Core.Codec.AotJson.V(o.AngleDegrees),
                    ["scale"] = GarleZa.Core.Codec.AotJson.V(o.Scale)
                };
                // Outlet fields at their neutral values are omitted: scale factors of 1,
                // followGimbal true, and throttle and air windows of 0 to 1.
                if (o.LengthScale != 1.0) entry["length"] = GarleZa.Core.Codec.AotJson.V(o.LengthScale);
                if (o.WidthScale != 1.0) entry["width"] = GarleZa.Core.Codec.AotJson.V(o.WidthScale);
                if (!o.FollowGimbal) entry["followGimbal"] = false;
                if (o.ThrottleMin != 0.0) entry["throttleMin"] = GarleZa.Core.Codec.AotJson.V(o.ThrottleMin);
                if (o.ThrottleMax != 1.0) entry["throttleMax"] = GarleZa.Core.Codec.AotJson.V(o.ThrottleMax);
                if (o.AirMin != 0.0) entry["airMin"] = GarleZa.Core.Codec.AotJson.V(o.AirMin);
                if (o.AirMax != 1.0) entry["airMax"] = GarleZa.Core.Codec.AotJson.V(o.AirMax);
                if (o.Style is { } look)
                {
                    // An outlet's flame is written only where it differs from the flame's own look.
                    flameDefaults ??= FlameLookToJson(
                        FlameLookFromJson(json, "", new CodecErrors()), complete: true);
                    var written = new JsonObject();
                    foreach (var (key, value) in FlameLookToJson(look, complete: true))
                        if (!JsonNode.DeepEquals(value, flameDefaults[key])) written[key] = value?.DeepClone();
                    // An outlet style identical to the parent's gets no "flame" key at all.
                    if (written.Count > 0) entry["flame"] = written;
                }
                GarleZa.Core.Codec.AotJson.Add(outlets, entry);
            }
            json["outlets"] = outlets;
        }
        return json;
    }

    /// <summary>Every look a flame has, except its outlets. Unless complete, spreading,
    /// radialFlatness, turbulence, vacuumGlow, flicker, spikeTip, pulseOffset and drawOverParts
    /// are left out at their defaults, the pulse clock is left out for an unpulsed flame and
    /// exhaust is left out when unset.</summary>
    static JsonObject FlameLookToJson(FlameStyle f, bool complete)
    {
        // These keys are written whatever their value. Only the optional ones below depend on
        // complete.
        var json = new JsonObject
        {
            ["coolColor"] = FlameColorToJson(f.CoolColor),
            ["hotColor"] = FlameColorToJson(f.HotColor),
            ["edgeSoftness"] = GarleZa.Core.Codec.AotJson.V(f.EdgeSoftness),
            ["coreWidth"] = GarleZa.Core.Codec.AotJson.V(f.CoreWidth),
            ["shockStrength"] = GarleZa.Core.Codec.AotJson.V(f.ShockStrength),
            ["shockSpacing"] = GarleZa.Core.Codec.AotJson.V(f.ShockSpacing),
            ["distort"] = GarleZa.Core.Codec.AotJson.V(f.Distort),
            ["temperature"] = GarleZa.Core.Codec.AotJson.V(f.Temperature),
            ["expansionRatio"] = GarleZa.Core.Codec.AotJson.V(f.ExpansionRatio),
            ["aperture"] = GarleZa.Core.Codec.AotJson.V(f.Aperture),
            ["intensity"] = GarleZa.Core.Codec.AotJson.V(f.Intensity),
            ["swirl"] = GarleZa.Core.Codec.AotJson.V(f.Swirl),
            ["tailPower"] = GarleZa.Core.Codec.AotJson.V(f.TailPower),
            ["vacuumLengthBoost"] = GarleZa.Core.Codec.AotJson.V(f.VacuumLengthBoost),
            ["afterburn"] = GarleZa.Core.Codec.AotJson.V(f.Afterburn),
            ["opacity"] = GarleZa.Core.Codec.AotJson.V(f.Opacity),
            ["machDisk"] = GarleZa.Core.Codec.AotJson.V(f.MachDisk),
            ["sootFilm"] = GarleZa.Core.Codec.AotJson.V(f.SootFilm),
            ["smoke"] = GarleZa.Core.Codec.AotJson.V(f.Smoke),
            ["swirlSpeed"] = GarleZa.Core.Codec.AotJson.V(f.SwirlSpeed),
            ["swirlScale"] = GarleZa.Core.Codec.AotJson.V(f.SwirlScale),
            ["swirlStart"] = GarleZa.Core.Codec.AotJson.V(f.SwirlStart),
            ["scrollSpeed"] = GarleZa.Core.Codec.AotJson.V(f.ScrollSpeed)
        };
        // Each optional field is compared with its default by exact equality, so any nonzero
        // difference, however small, is written.
        if (complete || f.Spreading != 1.0) json["spreading"] = GarleZa.Core.Codec.AotJson.V(f.Spreading);
        if (complete || f.RadialFlatness != 1.0) json["radialFlatness"] = GarleZa.Core.Codec.AotJson.V(f.RadialFlatness);
        if (complete || f.Turbulence != 1.0) json["turbulence"] = GarleZa.Core.Codec.AotJson.V(f.Turbulence);
        if (complete || f.VacuumGlow != 1.0) json["vacuumGlow"] = GarleZa.Core.Codec.AotJson.V(f.VacuumGlow);
        if (complete || f.Flicker != 1.0) json["flicker"] = GarleZa.Core.Codec.AotJson.V(f.Flicker);
        if (complete || f.SpikeTip != 0.0) json["spikeTip"] = GarleZa.Core.Codec.AotJson.V(f.SpikeTip);
        // The pulse clock is written as a group, either complete or only for a pulsed flame.
        // Within it, pulseOffset is further omitted when it is zero.
        if (complete || f.IsPulsed)
        {
            json["pulseInterval"] = GarleZa.Core.Codec.AotJson.V(f.PulseInterval);
            json["pulseLength"] = GarleZa.Core.Codec.AotJson.V(f.PulseLength);
            json["pulseFloor"] = GarleZa.Core.Codec.AotJson.V(f.PulseFloor);
            if (complete || f.PulseOffset != 0.0) json["pulseOffset"] = GarleZa.Core.Codec.AotJson.V(f.PulseOffset);
        }
        // Unless complete, drawOverParts is written only when true, since false is its default.
        if (complete || f.DrawOverParts) json["drawOverParts"] = f.DrawOverParts;
        // A set exhaust is written as its enum name in camel case. When unset, complete output
        // writes "engine" so the full key set still contains exhaust.
        if (f.Exhaust is { } exhaust) json["exhaust"] = GarleZa.Core.Codec.AotJson.V(ToCamelCase(exhaust.ToString()));
        else if (complete) json["exhaust"] = GarleZa.Core.Codec.AotJson.V("engine");
        return json;
    }
}
