/*
 * Reads and writes a body's plumes between JSON objects and plume records. Reading starts from a
 * named preset, or Prometheus when none is named, and overlays whatever keys a listing gives.
 * Every value is checked against a fixed range, and each problem goes into the CodecErrors list
 * passed down through every helper instead of stopping the read. The top-level reader compares the
 * error count before and after to decide whether to return a result. Writing runs the other way:
 * it emits only the values that differ from what the same preset and defaults would give the
 * reader, so unchanged settings leave no keys. The file also holds small number-reading helpers
 * that bundle the json, path and errors into structs passed by ref, and fixed lists of key names
 * and cloud styles.
 */
namespace GarleZa.Core.Bodies;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;

public static partial class BodyDefCodec
{
    /// <summary>A body's plumes, read from <paramref name="obj"/>: the "plumes" and
    /// "scatter" lists, or the single-cluster settings saved before those lists existed.
    /// Returns null when errors were added.</summary>
    public static BodySurfacePlumes? ReadPlumesObject(JsonObject obj, string path, CodecErrors errors)
    {
        // The list form wins: the old single-cluster keys are only looked at when neither "plumes"
        // nor "scatter" is present. With no list and no old key at all, control falls through and
        // returns an empty set with no errors, since the total is 0.
        if (obj["plumes"] is null && obj["scatter"] is null)
        {
            // Any one of these keys is enough to take the old path; each missing one falls back to
            // the default written beside it.
            if (obj["count"] is not null || obj["style"] is not null
                || obj["heightMetres"] is not null || obj["color"] is not null
                || obj["opacity"] is not null || obj["clusterAngle"] is not null
                || obj["clusterSpread"] is not null)
            {
                // The plume settings saved before a body carried several: one cluster.
                int count = (int)OptionalDouble(obj, "count", 6);
                double height = OptionalDouble(obj, "heightMetres", 8_000);
                uint color = ReadColor(obj, "color", 0xFFE8F2FF);
                float opacity = (float)OptionalDouble(obj, "opacity", 0.6);
                string style = OptionalNonEmptyString(obj, "style") ?? "cryo";
                // clusterAngle stays null unless the key holds a JsonValue, so an array or object
                // there acts as if the key were absent rather than as angle 0.
                double? clusterAngle = obj["clusterAngle"] is JsonValue
                    ? OptionalDouble(obj, "clusterAngle", 0)
                    : null;
                double clusterSpread = OptionalDouble(obj, "clusterSpread", 0.5);
                return BodySurfacePlumes.FromLegacy(
                    count, height, color, opacity, style, clusterAngle, clusterSpread);
            }
        }

        // The list may already hold errors from earlier parts of the body; only errors added from
        // here on decide whether this call returns null.
        int before = errors.Count;
        var plumes = new List<PlumeSpec>();
        var scatter = new List<PlumeScatter>();
        // A key set to JSON null reads as a C# null JsonNode, so it counts as absent here just
        // like a missing key.
        if (obj["plumes"] is { } plumeList)
        {
            string listPath = JoinPath(path, "plumes");
            if (plumeList is not JsonArray plumeArray)
            {
                errors.Add(listPath + " must be an array");
            }
            else
            {
                for (int i = 0; i < plumeArray.Count; i++)
                {
                    string itemPath = listPath + "[" + i + "]";
                    // A bad item is reported by its index and skipped, so the items after it are
                    // still checked and their errors reported in the same pass.
                    if (plumeArray[i] is not JsonObject item)
                    {
                        errors.Add(itemPath + " must be an object");
                        continue;
                    }
                    // ReadPlumeSpec returns a spec even when it adds errors; the count check at
                    // the end is what discards the whole result.
                    plumes.Add(ReadPlumeSpec(item, itemPath, errors));
                }
            }
        }
        if (obj["scatter"] is { } scatterList)
        {
            string listPath = JoinPath(path, "scatter");
            if (scatterList is not JsonArray scatterArray)
            {
                errors.Add(listPath + " must be an array");
            }
            else
            {
                for (int i = 0; i < scatterArray.Count; i++)
                {
                    string itemPath = listPath + "[" + i + "]";
                    if (scatterArray[i] is not JsonObject item)
                    {
                        errors.Add(itemPath + " must be an object");
                        continue;
                    }
                    scatter.Add(ReadPlumeScatter(item, itemPath, errors));
                }
            }
        }

        // The total counts each fixed plume once plus each cluster's count, and a negative count
        // adds nothing. Example: 10 plumes and two clusters of 30 give 70, which is over 64, so
        // the read fails.
        int total = plumes.Count;
        foreach (var cluster in scatter) total += System.Math.Max(0, cluster.Count);
        if (total > 64)
        {
            errors.Add(path + " holds " + total + " plumes; at most 64 are allowed");
        }
        // Any error added by this call, including ones from nested listings, makes the result null
        // rather than partly filled.
        if (errors.Count > before) return null;
        return new BodySurfacePlumes { Plumes = plumes, Scatter = scatter };
    }

    /// <summary>The preset a listing starts from; null when it names none. A name
    /// that is not one fails the whole die, so a typo never quietly changes a look.</summary>
    static PlumePreset? ReadPreset(JsonObject json, string path, CodecErrors errors)
    {
        // A missing key, or one set to JSON null, means no preset. The caller then falls back to
        // Prometheus as its basis but records Preset as null.
        if (json["preset"] is null) return null;
        if (json["preset"] is JsonValue value && value.TryGetValue<string>(out var id))
        {
            // A null from ById means an unknown id; the error message then lists every known id
            // from PlumePresets.All.
            var preset = PlumePresets.ById(id);
            if (preset is not null) return preset;
            errors.Add(JoinPath(path, "preset")
                + " must be one of " + string.Join(", ", PresetIds()));
            return null;
        }
        errors.Add(JoinPath(path, "preset") + " must be a string");
        return null;
    }

    /// <summary>
    /// A lazy sequence of preset ids, consumed only by string.Join when the preset error message is
    /// built.
    /// </summary>
    static IEnumerable<string> PresetIds()
    {
        foreach (var preset in PlumePresets.All) yield return preset.Id;
    }

    /// <summary>One plume listing at a fixed angle.</summary>
    static PlumeSpec ReadPlumeSpec(JsonObject json, string path, CodecErrors errors)
    {
        // The preset is read first because its look and activity supply every value the listing
        // leaves out.
        var preset = ReadPreset(json, path, errors);
        string? name = null;
        if (json["name"] is { } nameNode)
        {
            // The name is trimmed before its length is checked and stored trimmed, so a name of
            // only spaces fails as empty.
            if (nameNode is JsonValue nam
                && nam.TryGetValue<string>(out var text)
                && text.Trim().Length is > 0 and <= MaxPlumeNameLength)
            {
                name = text.Trim();
            }
            else
            {
                errors.Add(JoinPath(path, "name")
                    + " must be text of 1 to " + MaxPlumeNameLength + " characters");
            }
        }
        // A missing angle is reported, but reading goes on with 0 so that the remaining keys are
        // still checked in the same pass.
        if (json["angle"] is null)
        {
            errors.Add(JoinPath(path, "angle") + " is required (radians)");
        }
        double angle = StrictDouble(json, "angle", 0, path, errors);
        double tilt = StrictDouble(json, "tilt", 0, path, errors);
        // Tilt must stay within ±0.6 radians; the default 0 means upright.
        RequireRange(tilt, -0.6, 0.6, path, "tilt", errors);
        // Prometheus is the basis when no preset is named, while Preset stays null; PlumesToJson
        // falls back to the same basis, so what is written matches what is read.
        var basis = preset ?? PlumePresets.Prometheus;
        return new PlumeSpec
        {
            Name = name,
            Preset = preset?.Id,
            AngleRad = angle,
            TiltRad = tilt,
            Look = ReadPlumeLook(json, basis.Look, path, errors),
            Activity = ReadPlumeActivity(json, basis.Activity, path, errors),
        };
    }

    /// <summary>One cluster of plumes dropped around the globe by a fixed recipe.</summary>
    static PlumeScatter ReadPlumeScatter(JsonObject json, string path, CodecErrors errors)
    {
        var preset = ReadPreset(json, path, errors);
        var basis = preset ?? PlumePresets.Prometheus;
        // A default PlumeScatter supplies the values for the cluster keys that presets do not
        // cover; PlumesToJson builds one the same way to decide which keys to leave out.
        var defaults = new PlumeScatter();
        int count = StrictInt(json, "count", defaults.Count, path, errors);
        // A count of 0, an empty cluster, is allowed; 64 matches the cap on the body's total.
        RequireRange(count, 0, 64, path, "count", errors);
        double minSpacing = StrictDouble(json, "minSpacing", defaults.MinSpacingRad, path, errors);
        RequireRange(minSpacing, 0, System.Math.PI, path, "minSpacing", errors);
        // An absent arcCenter stays null, and PlumesToJson writes it back whenever it is set, even
        // at 0, so null and 0 stay distinct.
        double? arcCenter = json["arcCenter"] is null
            ? null
            : StrictDouble(json, "arcCenter", 0, path, errors);
        double arcWidth = StrictDouble(json, "arcWidth", defaults.ArcWidthRad, path, errors);
        // The negated test also catches NaN, since every comparison with NaN is false. Example: 0
        // fails, 6.283 passes just under 2π, and 7 fails.
        if (!(arcWidth > 0 && arcWidth <= 2 * System.Math.PI))
        {
            errors.Add(JoinPath(path, "arcWidth")
                + " must be more than 0 and at most a full turn (6.283)");
        }
        double sizeVariation = StrictDouble(json, "sizeVariation", defaults.SizeVariation, path, errors);
        RequireRange(sizeVariation, 0, 0.9, path, "sizeVariation", errors);
        double tiltVariation = StrictDouble(json, "tiltVariation", defaults.TiltVariationRad, path, errors);
        RequireRange(tiltVariation, 0, 0.6, path, "tiltVariation", errors);
        // Activity is resolved before roam because roam is checked against it.
        var activity = ReadPlumeActivity(json, basis.Activity, path, errors);
        bool roam = StrictBool(json, "roam", false, path, errors);
        // The check uses the resolved activity, so an episodic preset with no "activity" key is
        // enough to allow roam.
        if (roam && !activity.IsEpisodic)
        {
            errors.Add(JoinPath(path, "roam") + " needs an episodic activity (a steady plume never moves)");
        }
        return new PlumeScatter
        {
            Preset = preset?.Id,
            Count = count,
            Seed = StrictInt(json, "seed", defaults.Seed, path, errors),
            MinSpacingRad = minSpacing,
            ArcCenterRad = arcCenter,
            ArcWidthRad = arcWidth,
            SizeVariation = sizeVariation,
            TiltVariationRad = tiltVariation,
            Roam = roam,
            Look = ReadPlumeLook(json, basis.Look, path, errors),
            Activity = activity,
        };
    }

    static PlumeLook ReadPlumeLook(JsonObject json, PlumeLook basis, string path, CodecErrors errors)
    {
        // Height is read first because width and drift both scale with it and are bounded by it.
        double height = StrictDouble(json, "heightMetres", basis.HeightMetres, path, errors);
        RequireRange(height, 100, 2_000_000, path, "heightMetres", errors);
        double vent = StrictDouble(json, "ventWidthMetres", basis.VentWidthMetres, path, errors);
        RequireRange(vent, 0, 500_000, path, "ventWidthMetres", errors);
        // Left out, width and drift stretch with the chosen height, keeping the
        // preset's ratio to its own height.
        double width = json["widthMetres"] is not null
            ? StrictDouble(json, "widthMetres", basis.WidthMetres, path, errors)
            : WithHeight(basis.WidthMetres, height, basis);
        // The floor is MinActiveFraction times the height, and the ceiling comes from
        // PlumeLook.MaxWidthFor. The 0.1% slack on both sides lets a width scaled by WithHeight
        // pass despite floating-point rounding.
        double widthFloor = MinActiveFraction * height;
        double widthCeiling = PlumeLook.MaxWidthFor(height, vent);
        // Written as a negated pair so that a NaN width also fails.
        if (!(width >= widthFloor * 0.999) || !(width <= widthCeiling * 1.001))
        {
            errors.Add(JoinPath(path, "widthMetres") + " must lie between "
                + widthFloor.ToString("0") + " and " + widthCeiling.ToString("0")
                + " for this height (at most four heights plus the vent)");
        }
        // Drift scales with height the same way as width: a preset with height 8000 and drift
        // 2000, given height 16000, gives drift 4000. Drift may be negative.
        double drift = json["driftMetres"] is not null
            ? StrictDouble(json, "driftMetres", basis.DriftMetres, path, errors)
            : WithHeight(basis.DriftMetres, height, basis);
        // The bound is on the absolute value with 0.1% slack: at height 8000 a drift of up to
        // 240,240 metres is allowed in either direction.
        if (!(System.Math.Abs(drift) <= 30 * height * 1.001))
        {
            errors.Add(JoinPath(path, "driftMetres") + " must be at most "
                + (30).ToString("0") + " heights either way");
        }
        double rise = StrictDouble(json, "riseSeconds", basis.RiseSeconds, path, errors);
        RequireRange(rise, 0.5, 120, path, "riseSeconds", errors);
        return new PlumeLook
        {
            HeightMetres = height,
            WidthMetres = width,
            VentWidthMetres = vent,
            DriftMetres = drift,
            Color = LayerColor(json, "color", basis.Color, path, errors),
            CanopyColor = LayerColor(json, "canopyColor", basis.CanopyColor, path, errors),
            GlowColor = LayerColor(json, "glowColor", basis.GlowColor, path, errors),
            DepositColor = LayerColor(json, "depositColor", basis.DepositColor, path, errors),
            Opacity = UnitFloat(json, "opacity", basis.Opacity, path, errors),
            Canopy = UnitFloat(json, "canopy", basis.Canopy, path, errors),
            Glow = UnitFloat(json, "glow", basis.Glow, path, errors),
            Deposit = UnitFloat(json, "deposit", basis.Deposit, path, errors),
            Filaments = UnitFloat(json, "filaments", basis.Filaments, path, errors),
            Turbulence = UnitFloat(json, "turbulence", basis.Turbulence, path, errors),
            Escape = UnitFloat(json, "escape", basis.Escape, path, errors),
            Pulse = UnitFloat(json, "pulse", basis.Pulse, path, errors),
            RiseSeconds = rise,
        };
    }

    static PlumeActivity ReadPlumeActivity(
        JsonObject json, PlumeActivity basis, string path, CodecErrors errors)
    {
        // A missing or null "activity" key keeps the basis rhythm unchanged.
        if (json["activity"] is not { } node) return basis;
        string actPath = JoinPath(path, "activity");
        // The shorthand names a rhythm without retuning one first.
        if (node is JsonValue word && word.TryGetValue<string>(out var name))
        {
            // "steady" replaces the whole activity with PlumeActivity.Steady and drops the basis
            // timing. "episodic" keeps the basis timing and changes only the mode.
            if (name == "steady") return PlumeActivity.Steady;
            if (name == "episodic")
                return basis.IsEpisodic ? basis : basis with { Mode = PlumeActivityMode.Episodic };
            errors.Add(actPath + " must be \"steady\", \"episodic\" or an object");
            return basis;
        }
        // A JsonValue that is not a string, such as a number or bool, falls through to here along
        // with arrays, and gets the same error as an unknown word.
        if (node is not JsonObject obj)
        {
            errors.Add(actPath + " must be \"steady\", \"episodic\" or an object");
            return basis;
        }
        // In the object form, each key present overrides the basis field of the same name,
        // starting from the basis mode.
        var mode = basis.Mode;
        if (obj["mode"] is { } modeNode)
        {
            if (modeNode is JsonValue val && val.TryGetValue<string>(out var modeName)
                && modeName is "steady" or "episodic")
            {
                mode = modeName == "steady" ? PlumeActivityMode.Steady : PlumeActivityMode.Episodic;
            }
            else
            {
                errors.Add(JoinPath(actPath, "mode") + " must be \"steady\" or \"episodic\"");
            }
        }
        double period = StrictDouble(obj, "periodSeconds", basis.PeriodSeconds, actPath, errors);
        RequireRange(period, 10, 10_000_000, actPath, "periodSeconds", errors);
        double active = StrictDouble(obj, "activeFraction", basis.ActiveFraction, actPath, errors);
        // The lower bound MinActiveFraction is the same factor that sets the width floor in
        // ReadPlumeLook.
        RequireRange(active, MinActiveFraction, 1, actPath, "activeFraction", errors);
        double chance = StrictDouble(obj, "chance", basis.Chance, actPath, errors);
        RequireRange(chance, 0, 1, actPath, "chance", errors);
        double randomness = StrictDouble(obj, "randomness", basis.Randomness, actPath, errors);
        RequireRange(randomness, 0, 1, actPath, "randomness", errors);
        double ramp = StrictDouble(obj, "rampSeconds", basis.RampSeconds, actPath, errors);
        RequireRange(ramp, 0, MaxRampSeconds, actPath, "rampSeconds", errors);
        double strengthVariation = StrictDouble(obj, "strengthVariation", basis.StrengthVariation, actPath, errors);
        RequireRange(strengthVariation, 0, 0.9, actPath, "strengthVariation", errors);
        double quietLevel = StrictDouble(obj, "quietLevel", basis.QuietLevel, actPath, errors);
        RequireRange(quietLevel, 0, 0.95, actPath, "quietLevel", errors);
        return new PlumeActivity
        {
            Mode = mode,
            PeriodSeconds = period,
            ActiveFraction = active,
            Chance = chance,
            Randomness = randomness,
            RampSeconds = ramp,
            StrengthVariation = strengthVariation,
            QuietLevel = quietLevel,
        };
    }

    /// <summary>A preset's width or drift stretched to the given height, keeping its
    /// ratio to the preset's own height; an unchanged height leaves the value as it is.</summary>
    static double WithHeight(double basisValue, double height, PlumeLook basis)
        => height != basis.HeightMetres ? basisValue * (height / basis.HeightMetres) : basisValue;

    /// <summary>
    /// Reads the key as a double, checks that it is between 0 and 1, then narrows it to float. An
    /// out-of-range value is still returned, and the recorded error is what rejects the read.
    /// </summary>
    static float UnitFloat(JsonObject json, string key, float fallback, string path, CodecErrors errors)
    {
        double value = StrictDouble(json, key, fallback, path, errors);
        RequireRange(value, 0, 1, path, key, errors);
        return (float)value;
    }

    /// <summary>
    /// Only reports and never clamps: callers keep the bad value and rely on the error count. The
    /// negated test makes NaN fail, and bounds print with up to three decimals, so 2π shows as
    /// 6.283.
    /// </summary>
    static void RequireRange(
        double value, double min, double max, string path, string key, CodecErrors errors)
    {
        if (!(value >= min && value <= max))
        {
            errors.Add(JoinPath(path, key) + " must be between "
                + min.ToString("0.###") + " and " + max.ToString("0.###"));
        }
    }

    /// <summary>
    /// A list is written only when it has entries, so an empty set becomes {}. ReadPlumesObject
    /// reads {} back as empty lists, because no old single-cluster key is present either.
    /// </summary>
    public static JsonObject PlumesToJson(BodySurfacePlumes field)
    {
        // Only what the listings say, and only where it departs from the design: a plain
        // die collapses back to the same words an authored spec reads to.
        var obj = new JsonObject();
        if (field.Plumes.Count > 0)
        {
            var list = new JsonArray();
            foreach (var spec in field.Plumes)
            {
                // A null or unknown preset id falls back to Prometheus, which is the same basis
                // the reader used, so the comparisons below match what the reader would fill in.
                var preset = PlumePresets.ById(spec.Preset) ?? PlumePresets.Prometheus;
                var item = new JsonObject();
                if (spec.Name is not null) item["name"] = spec.Name;
                if (spec.Preset is not null) item["preset"] = spec.Preset;
                // The angle is always written because the reader requires it. Tilt is left out at
                // 0, which is the reader's fallback.
                item["angle"] = spec.AngleRad;
                if (spec.TiltRad != 0) item["tilt"] = spec.TiltRad;
                WritePlumeLook(item, spec.Look, preset.Look);
                WritePlumeActivity(item, spec.Activity, preset.Activity);
                AotJson.Add(list, item);
            }
            obj["plumes"] = list;
        }
        if (field.Scatter.Count > 0)
        {
            var list = new JsonArray();
            // A default PlumeScatter gives the values the reader falls back to, so keys equal to
            // them can be left out.
            var dfl = new PlumeScatter();
            foreach (var cluster in field.Scatter)
            {
                var preset = PlumePresets.ById(cluster.Preset) ?? PlumePresets.Prometheus;
                var item = new JsonObject();
                if (cluster.Preset is not null) item["preset"] = cluster.Preset;
                item["count"] = cluster.Count;
                item["seed"] = cluster.Seed;
                if (cluster.MinSpacingRad != dfl.MinSpacingRad) item["minSpacing"] = cluster.MinSpacingRad;
                // The arc center is written whenever it has a value, including 0, because the
                // reader tells an absent key (null) apart from 0.
                if (cluster.ArcCenterRad is { } arc) item["arcCenter"] = arc;
                if (cluster.ArcWidthRad != dfl.ArcWidthRad) item["arcWidth"] = cluster.ArcWidthRad;
                if (cluster.SizeVariation != dfl.SizeVariation) item["sizeVariation"] = cluster.SizeVariation;
                if (cluster.TiltVariationRad != dfl.TiltVariationRad) item["tiltVariation"] = cluster.TiltVariationRad;
                // Roam is written only when true, since false is the reader's fallback.
                if (cluster.Roam) item["roam"] = true;
                WritePlumeLook(item, cluster.Look, preset.Look);
                WritePlumeActivity(item, cluster.Activity, preset.Activity);
                AotJson.Add(list, item);
            }
            obj["scatter"] = list;
        }
        return obj;
    }

    static void WritePlumeLook(JsonObject o, PlumeLook look, PlumeLook basis)
    {
        // Only what a listing speaks of, against what its preset would give it anyway.
        if (look.HeightMetres != basis.HeightMetres) o["heightMetres"] = look.HeightMetres;
        // Width is compared with the preset width scaled to this height, not with the raw preset
        // width. Example: preset height 8000 and width 4000, look height 16000 and width 8000: the
        // width is left out because the reader rebuilds 8000.
        if (look.WidthMetres != WithHeight(basis.WidthMetres, look.HeightMetres, basis))
            o["widthMetres"] = look.WidthMetres;
        if (look.VentWidthMetres != basis.VentWidthMetres) o["ventWidthMetres"] = look.VentWidthMetres;
        if (look.DriftMetres != WithHeight(basis.DriftMetres, look.HeightMetres, basis))
            o["driftMetres"] = look.DriftMetres;
        // Colors are written as hex text through ColorHex.Format; the reader parses them back with
        // LayerColor.
        if (look.Color != basis.Color) o["color"] = ColorHex.Format(look.Color);
        if (look.CanopyColor != basis.CanopyColor) o["canopyColor"] = ColorHex.Format(look.CanopyColor);
        if (look.GlowColor != basis.GlowColor) o["glowColor"] = ColorHex.Format(look.GlowColor);
        if (look.DepositColor != basis.DepositColor) o["depositColor"] = ColorHex.Format(look.DepositColor);
        if (look.Opacity != basis.Opacity) o["opacity"] = look.Opacity;
        if (look.Canopy != basis.Canopy) o["canopy"] = look.Canopy;
        if (look.Glow != basis.Glow) o["glow"] = look.Glow;
        if (look.Deposit != basis.Deposit) o["deposit"] = look.Deposit;
        if (look.Filaments != basis.Filaments) o["filaments"] = look.Filaments;
        if (look.Turbulence != basis.Turbulence) o["turbulence"] = look.Turbulence;
        if (look.Escape != basis.Escape) o["escape"] = look.Escape;
        if (look.Pulse != basis.Pulse) o["pulse"] = look.Pulse;
        if (look.RiseSeconds != basis.RiseSeconds) o["riseSeconds"] = look.RiseSeconds;
    }

    static void WritePlumeActivity(JsonObject o, PlumeActivity activity, PlumeActivity basis)
    {
        // An activity equal to its basis writes no key at all, so the reader keeps the basis.
        if (activity == basis) return;
        // An activity equal to PlumeActivity.Steady is written as the shorthand word, which reads
        // back to exactly that value whatever the basis is.
        if (!activity.IsEpisodic && activity == PlumeActivity.Steady)
        {
            o["activity"] = "steady";
            return;
        }
        var fields = new JsonObject();
        // The mode word follows IsEpisodic, and it is written only when the mode differs from the
        // basis.
        if (activity.Mode != basis.Mode) fields["mode"] = activity.IsEpisodic ? "episodic" : "steady";
        if (activity.PeriodSeconds != basis.PeriodSeconds) fields["periodSeconds"] = activity.PeriodSeconds;
        if (activity.ActiveFraction != basis.ActiveFraction) fields["activeFraction"] = activity.ActiveFraction;
        if (activity.Chance != basis.Chance) fields["chance"] = activity.Chance;
        if (activity.Randomness != basis.Randomness) fields["randomness"] = activity.Randomness;
        if (activity.RampSeconds != basis.RampSeconds) fields["rampSeconds"] = activity.RampSeconds;
        if (activity.StrengthVariation != basis.StrengthVariation) fields["strengthVariation"] = activity.StrengthVariation;
        if (activity.QuietLevel != basis.QuietLevel) fields["quietLevel"] = activity.QuietLevel;
        o["activity"] = fields;
    }

    /// <summary>Keys that belong to a surface and not to a hole.</summary>
    static readonly string[] SurfaceFieldsWithoutAHole = [
        "radius", "surfaceGravity", "atmosphere", "water", "terrain", "gasEnvelope", "groundZones"];

    // --- Generated art: a styled layering over the smooth ball ---------

    /// <summary>Scalars a body's generated art may carry.</summary>
    static readonly string[] GeneratedArtScalars = [
        "bands", "storms", "craters", "oceanLevel", "iceCaps", "clouds",
        "cracks", "turbulence", "volcanoes", "polarVortex", "poleTilt",
        "polarCyclones", "polarJet",
    ];

    /// <summary>
    /// Case-insensitive, so "Sheet" and "sheet" both match.
    /// </summary>
    static readonly HashSet<string> CloudStyles = new(
        ["convective", "sheet", "wispy", "cellular", "storm", "banded", "mixed"],
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The texture asset path a body appearance carries, if any.</summary>
    internal static string? GetAppearanceTextureAssetPath(JsonObject body)
    {
        // Each step returns null on a missing key or a node of the wrong kind, and a blank or
        // whitespace-only path also gives null.
        if (body["appearance"] is not JsonObject appearance) return null;
        if (appearance["picture"] is not JsonObject picture) return null;
        if (picture["texture"] is not JsonValue value) return null;
        return value.TryGetValue<string>(out var path) && !string.IsNullOrWhiteSpace(path) ? path : null;
    }
    /// <summary>
    /// NaN is passed as the fallback, so a NaN result returns null with no range error added. The
    /// inclusive flag chooses between &gt;= and &gt;: with minimum 0 and exclusive checking, a
    /// value of 0 is rejected.
    /// </summary>
    static double? OptionalAtLeast(string key, double minimum, bool inclusive, ref NumberReadArgs args)
    {
        if (args.json[key] is null) return null;
        double value = StrictDouble(args.json, key, double.NaN, args.path, args.errors);
        if (double.IsNaN(value)) return null;
        bool ok = inclusive ? value >= minimum : value > minimum;
        if (ok) return value;
        args.errors.Add(JoinPath(args.path, key) + (inclusive ? " must be at least " : " must be more than ")
            + minimum.ToString(CultureInfo.InvariantCulture));
        return null;
    }
    /// <summary>
    /// Zero or less adds an error and gives null, so a caller gets either a positive depth or
    /// nothing.
    /// </summary>
    static double? OptionalDepthAtWhite(ref NumberReadArgs args)
    {
        if (args.json["depthAtWhiteMetres"] is null) return null;
        double value = StrictDouble(args.json, "depthAtWhiteMetres", 0, args.path, args.errors);
        if (value > 0) return value;
        args.errors.Add(JoinPath(args.path, "depthAtWhiteMetres") + " must be more than zero");
        return null;
    }

    /// <summary>
    /// Unlike the bounded readers further down, a value below the minimum is replaced by the
    /// fallback after the error is recorded.
    /// </summary>
    static double RequiredAtLeast(string key, double fallback, double minimum, ref NumberReadArgs args)
    {
        double value = StrictDouble(args.json, key, fallback, args.path, args.errors);
        if (value >= minimum) return value;
        args.errors.Add(JoinPath(args.path, key) + " must be at least " + minimum.ToString(CultureInfo.InvariantCulture));
        return fallback;
    }

    /// <summary>
    /// When maximum is omitted it is double.MaxValue, which leaves only the lower bound. The error
    /// message does not name the bounds.
    /// </summary>
    static double? OptionalRange(string key, double minimum, [Optional, DefaultParameterValue(double.MaxValue)] double maximum, ref NumberReadArgs args)
    {
        if (args.json[key] is null) return null;
        double value = StrictDouble(args.json, key, minimum, args.path, args.errors);
        if (value >= minimum && value <= maximum) return value;
        args.errors.Add(JoinPath(args.path, key) + " is outside its allowed range");
        return null;
    }

    /// <summary>
    /// Bundles the JSON object, path and error list so the helpers above can take a single ref
    /// argument.
    /// </summary>
    struct NumberReadArgs { public JsonObject json; public string path; public CodecErrors errors; }

    /// <summary>
    /// A missing dimming key gives null quietly; a value that is not an object adds an error and
    /// also gives null.
    /// </summary>
    static StarDimmingDef? ReadDimming(ref StarReadArgs args)
    {
        if (args.obj["dimming"] is null) return null;
        if (args.obj["dimming"] is not JsonObject dimming) { args.errors.Add(JoinPath(args.path, "dimming") + " must be an object"); return null; }
        bool ok = true;
        return ReadStarDimming(dimming, JoinPath(args.path, "dimming"), args.errors, ref ok);
    }

    /// <summary>
    /// Null when the key is absent; a value TryParseColor cannot read adds an error and gives null.
    /// </summary>
    static uint? OptionalColour(string key, ref StarReadArgs args)
    {
        if (args.obj[key] is null) return null;
        if (!TryParseColor(args.obj[key], out uint color))
        {
            args.errors.Add(JoinPath(args.path, key) + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
            return null;
        }
        return color;
    }

    /// <summary>
    /// The minimum is the fallback, and an out-of-range value is still returned after the error is
    /// recorded.
    /// </summary>
    static double? OptionalBounded(string key, double min, double max, ref StarReadArgs args)
    {
        if (args.obj[key] is null) return null;
        double value = StrictDouble(args.obj, key, min, args.path, args.errors);
        if (value < min || value > max)
            args.errors.Add(JoinPath(args.path, key) + $" must be between {min} and {max}");
        return value;
    }

    struct StarReadArgs { public JsonObject obj; public CodecErrors errors; public string path; }

    /// <summary>
    /// Like OptionalBounded but always reads the key, falling back to the given value, and returns
    /// the value even when it is out of range.
    /// </summary>
    static double BoundedRequired(string key, double fallback, double min, double max, ref RequiredNumberArgs args)
    {
        double value = StrictDouble(args.obj, key, fallback, args.path, args.errors);
        if (value < min || value > max)
            args.errors.Add(JoinPath(args.path, key) + $" must be between {min} and {max}");
        return value;
    }

    /// <summary>
    /// Checks only a lower bound and returns the value read even when it falls below it; the
    /// recorded error is what rejects it.
    /// </summary>
    static double RequiredMinimum(string key, double fallback, double min, ref RequiredNumberArgs args)
    {
        double value = StrictDouble(args.obj, key, fallback, args.path, args.errors);
        if (value < min) args.errors.Add(JoinPath(args.path, key) + $" must be at least {min}");
        return value;
    }

    struct RequiredNumberArgs { public JsonObject obj; public string path; public CodecErrors errors; }
}
