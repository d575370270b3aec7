/*
 * Reads the water, terrain and entry-effect sections of a body definition from JSON nodes, and
 * writes cave, feature and layer lists back to JSON. Every reader takes the node, a dotted path
 * for messages and a shared CodecErrors collector. Problems are reported as path-prefixed messages
 * rather than thrown, and reading carries on with defaults so that one pass reports as many
 * problems as possible. ReadTerrain chooses the terrain kind from which keys are present and calls
 * the layer, feature, cave, free-track and material-mask readers. Each writer omits fields that
 * equal the default its matching reader applies, so a written list reads back with the same
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Defines the Body file format — the on-disk, sharable serialization of a
/// planet / moon / asteroid / Landform. Unknown fields are ignored; missing
/// optional fields fall back to defaults.
/// </summary>
public static partial class BodyDefCodec
{
    /// <summary>
    /// Builds the entry-effect settings from the optional "colors" object and ten multiplier and
    /// threshold numbers, each falling back to EntryFxConfig.Default. Cross-field rules are checked
    /// only after all fields are read.
    /// </summary>
    private static EntryFxConfig ReadEntryFx(
        JsonObject json, string path, CodecErrors errors)
    {
        var defaults = EntryFxConfig.Default;
        var colorDefaults = EntryFxColors.Default;

        // A missing "colors" key, or a non-object value, keeps every colour at
        // EntryFxColors.Default without reporting an error.
        JsonNode? colorNode = json["colors"];
        if (colorNode is JsonObject colorObj)
        {
            string colorPath = JoinPath(path, "colors");
            // Local reader for one named colour. A missing key returns the fallback silently. An
            // entry that is present must be an object with a parsable "color" and a numeric
            // "intensity"; otherwise it is reported and the fallback is used.
            EntryFxColor Color(string key, EntryFxColor fallback)
            {
                JsonNode? it = colorObj[key];
                if (it == null) return fallback;
                // The parsed value is split by shifts into 8-bit channels. For 0x4F85BF this gives
                // red 0x4F, green 0x85 and blue 0xBF. Bits above the low 24 are masked away.
                if (it is JsonObject o
                    && ColorHex.TryParse(o["color"], out uint rgb)
                    && o["intensity"] is JsonValue iv
                    && TryReadDouble(iv, out double intensity))
                    return new EntryFxColor(
                        (rgb >> 16) & 0xFFu, (rgb >> 8) & 0xFFu,
                        rgb & 0xFFu, intensity);
                errors.Add(JoinPath(colorPath, key)
                    + " must be { \"color\": \"#RRGGBB\", \"intensity\": number }; got "
                    + it.ToJsonString());
                return fallback;
            }
            // The initializer reads each fallback from the old colorDefaults instance before the
            // new one is assigned, so every colour falls back to its own default.
            colorDefaults = new EntryFxColors
            {
                Glow = Color("glow", colorDefaults.Glow),
                GlowHot = Color("glowHot", colorDefaults.GlowHot),
                TrailPrimary = Color("trailPrimary", colorDefaults.TrailPrimary),
                TrailSecondary = Color("trailSecondary", colorDefaults.TrailSecondary),
                TrailTertiary = Color("trailTertiary", colorDefaults.TrailTertiary),
                TrailStreak = Color("trailStreak", colorDefaults.TrailStreak),
                WrapLayer = Color("wrapLayer", colorDefaults.WrapLayer),
                WrapStreak = Color("wrapStreak", colorDefaults.WrapStreak),
                Shockwave = Color("shockwave", colorDefaults.Shockwave),
            };
        }

        var fx = new EntryFxConfig
        {
            StrengthMultiplier = StrictDouble(json, "strengthMultiplier",
                defaults.StrengthMultiplier, path, errors),
            LengthMultiplier = StrictDouble(json, "lengthMultiplier",
                defaults.LengthMultiplier, path, errors),
            OpacityMultiplier = StrictDouble(json, "opacityMultiplier",
                defaults.OpacityMultiplier, path, errors),
            GlowMultiplier = StrictDouble(json, "glowMultiplier",
                defaults.GlowMultiplier, path, errors),
            WrapOpacityMultiplier = StrictDouble(json, "wrapOpacityMultiplier",
                defaults.WrapOpacityMultiplier, path, errors),
            WrapFresnelModifier = StrictDouble(json, "wrapFresnelModifier",
                defaults.WrapFresnelModifier, path, errors),
            TransitionOffset = StrictDouble(json, "transitionOffset",
                defaults.TransitionOffset, path, errors),
            ParticleThreshold = StrictDouble(json, "particleThreshold",
                defaults.ParticleThreshold, path, errors),
            StreakProbability = StrictDouble(json, "streakProbability",
                defaults.StreakProbability, path, errors),
            StreakThreshold = StrictDouble(json, "streakThreshold",
                defaults.StreakThreshold, path, errors),
            Colors = colorDefaults,
        };
        // IsValid names the failing rule in why, and the message is joined with a dot so that it
        // reads as a sub-path of this section. The config is returned even when it is invalid,
        // leaving the collected errors to decide whether the load fails.
        if (!fx.IsValid(out string why))
            errors.Add(path + "." + why);
        return fx;
    }

    /// <summary>
    /// Returns null both when the liquid key is absent and when its id is unknown. Only the error
    /// list tells the two cases apart.
    /// </summary>
    private static LiquidKind? ReadLiquidKind(JsonObject json, string path, CodecErrors errors)
    {
        string? id = StrictOptionalString(json, WaterLiquidKey, path, errors);
        if (id == null)
            return null;
        if (LiquidPreset.TryParse(id, out LiquidKind kind))
            return kind;
        // The message lists every accepted id, built by mapping each entry of LiquidPreset.Kinds
        // through LiquidPreset.IdOf.
        errors.Add(JoinPath(path, WaterLiquidKey) + " must be one of "
            + string.Join(", ", Array.ConvertAll(LiquidPreset.Kinds, LiquidPreset.IdOf))
            + "; got \"" + id + "\"");
        return null;
    }

    /// <summary>
    /// Maps the water object onto a WaterDef. The three opacities and three visibility and depth
    /// distances go through the required reader; the remaining fields are optional.
    /// </summary>
    private static WaterDef ReadWater(JsonObject json, string path, CodecErrors errors)
    {
        // These retired keys are reported whenever they are present, but their values are ignored
        // and the rest of the object is still read.
        foreach (string removed in new[] { "shorelineMask", "shorelineMaskFile", "shoreHeightMetres" })
        {
            if (json[removed] != null)
                errors.Add(JoinPath(path, removed) + " is no longer supported; use a 2D water map and terrain.minimumHeightMetres");
        }

        return new WaterDef
        {
            SurfaceOpacity = RequiredWaterDouble(json, "surfaceOpacity", 0, 1, path, errors),
            FarOpacity = RequiredWaterDouble(json, "farOpacity", 0, 1, path, errors),
            DeepOpacity = RequiredWaterDouble(json, "deepOpacity", 0, 1, path, errors),
            SurfaceVisibilityMetres = RequiredWaterDouble(json, "surfaceVisibilityMetres", MinActiveFraction, double.MaxValue, path, errors),
            DeepVisibilityMetres = RequiredWaterDouble(json, "deepVisibilityMetres", MinActiveFraction, double.MaxValue, path, errors),
            DarknessDepthMetres = RequiredWaterDouble(json, "darknessDepthMetres", MinActiveFraction, double.MaxValue, path, errors),
            WaveAmplitudeMetres = OptionalWaterDouble(json, "waveAmplitudeMetres", 0, 0, path, errors),
            WaveLengthMetres = OptionalWaterDouble(json, "waveLengthMetres", 16.0, MinActiveFraction, path, errors),
            WavePeriodSeconds = OptionalWaterDouble(json, "wavePeriodSeconds", 2.0 * Math.PI, MinActiveFraction, path, errors),
            WaveHarmonics = ReadWaveHarmonics(json["waveHarmonics"], JoinPath(path, "waveHarmonics"), errors),
            Map = ReadWaterMap(json["map"], JoinPath(path, "map"), errors),
            MapFile = OptionalNonEmptyString(json, "mapFile"),
            MapFromGeneratedArt = OptionalBool(json, "mapFromGeneratedArt", false),
            CoastWidthMetres = OptionalWaterDouble(json, "coastWidthMetres", 0, 0, path, errors),
            DeepWidthMetres = OptionalWaterDouble(json, "deepWidthMetres", 0, 0, path, errors),
            SeaLevelFraction = OptionalDouble(json, "seaLevelFraction", 0.0),
            SurfaceColor = ReadColor(json, "surfaceColor", 0xFF4F85BFu),
            DeepColor = ReadColor(json, "deepColor", 0xFF0E2A4Au),
            SurfaceStrokeMetres = OptionalDouble(json, "surfaceStrokeMetres", 0.0),
            Density = OptionalDouble(json, "density", 0.0),
            SplashdownSpeed = OptionalDouble(json, "splashdownSpeed", 0.0),
            MaxDepth = OptionalDouble(json, "maxDepth", 0.0),
            Liquid = ReadLiquidKind(json, path, errors),
            TemperatureK = OptionalLiquidPropertyDouble(json, WaterTemperatureKey, 0, allowNaN: false, path, errors),
            ViscosityPaS = OptionalLiquidPropertyDouble(json, WaterViscosityKey, 0, allowNaN: true, path, errors),
            HeatTransferWPerM2K = OptionalLiquidPropertyDouble(json, WaterHeatTransferKey, 0, allowNaN: true, path, errors),
            ShoreColor = OptionalColor(json, "shoreColor"),
            DepthMapFile = StrictOptionalString(json, "depthMapFile", path, errors),
            DepthAtWhiteMetres = ReadDepthAtWhiteMetres(json, path, errors),
            CoastDetail = ReadCoastDetail(json["coastDetail"], JoinPath(path, "coastDetail"), errors),
        };
    }

    /// <summary>
    /// Returns null when the key is absent or is not an array. A present array, even an empty one,
    /// yields a list, so callers can tell "not given" from "given but empty".
    /// </summary>
    private static IReadOnlyList<WaveComponent>? ReadWaveHarmonics(
        JsonNode? node, string path, CodecErrors errors)
    {
        if (node == null)
            return null;
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be an array of wave components");
            return null;
        }

        // An array longer than two is reported, but its first two entries are still read. For
        // example, a three-element array gives one error and two components.
        const int maxHarmonics = 2;
        if (arr.Count > maxHarmonics)
            errors.Add(path + " allows at most " + maxHarmonics + " harmonics");

        var harmonics = new List<WaveComponent>();
        // Non-object entries are reported and skipped, so the result can be shorter than the
        // number of slots read.
        for (int i = 0; i < arr.Count && i < maxHarmonics; i++)
        {
            string itemPath = path + "[" + i + "]";
            if (arr[i] is not JsonObject item)
            {
                errors.Add(itemPath + " must be an object");
                continue;
            }

            // An absent field takes its default. A present but out-of-range value is reported by
            // the range checks below, yet the component is still added with that value.
            double amplitude = StrictDouble(item, "amplitudeMetres", 0.0, itemPath, errors);
            double length = StrictDouble(item, "lengthMetres", 16.0, itemPath, errors);
            double period = StrictDouble(item, "periodSeconds", 2.0 * Math.PI, itemPath, errors);
            double phase = StrictDouble(item, "phase", 0.0, itemPath, errors);
            if (amplitude < 0.0)
                errors.Add(JoinPath(itemPath, "amplitudeMetres") + " must be at least 0");
            if (length < MinActiveFraction)
                errors.Add(JoinPath(itemPath, "lengthMetres") + " must be at least 0.01");
            if (period < MinActiveFraction)
                errors.Add(JoinPath(itemPath, "periodSeconds") + " must be at least 0.01");
            // Written as negated comparisons so that NaN fails both tests and is reported. A plain
            // range test would let NaN through.
            if (!(phase >= 0.0) || !(phase < 1.0))
                errors.Add(JoinPath(itemPath, "phase") + " must be in [0, 1)");
            harmonics.Add(new WaveComponent(amplitude, length, period, phase));
        }
        return harmonics;
    }

    /// <summary>
    /// Parses the desert mask, if present, as coverage samples. Inside an object wrapper,
    /// "desertSamples" is looked up before the generic keys.
    /// </summary>
    private static GroundZonesDef ReadGroundZones(
        JsonObject json, string path, CodecErrors errors)
    {
        IReadOnlyList<double>? desert = null;
        JsonNode? desertNode = json["desertMask"];
        if (desertNode != null)
            desert = ReadCoverageSamplesNode(
                desertNode, JoinPath(path, "desertMask"), errors, "desertSamples");

        return new GroundZonesDef
        {
            DesertMaskFile = OptionalNonEmptyString(json, "desertMaskFile"),
            DesertMaskSamples = desert,
        };
    }

    /// <summary>
    /// Accepts either a bare array or an object that wraps one under objectKey, "coverageSamples"
    /// or "samples", tried in that order. The samples are all-or-nothing: any bad element makes the
    /// whole result null.
    /// </summary>
    private static IReadOnlyList<double>? ReadCoverageSamplesNode(
        JsonNode node, string path, CodecErrors errors, string objectKey = "coverageSamples")
    {
        if (node is JsonObject obj)
            node = obj[objectKey] ?? obj["coverageSamples"] ?? obj["samples"];
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be an array of 0..1 coverage values");
            return null;
        }
        // Fewer than eight samples is rejected outright, before any element is checked.
        if (arr.Count < 8)
        {
            errors.Add(path + " must contain at least eight samples");
            return null;
        }

        var values = new double[arr.Count];
        bool ok = true;
        // The loop does not stop at the first bad element, so every non-numeric or non-finite
        // index is reported in one pass. Each element is checked only for being a finite number.
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is JsonValue value
                && TryReadDouble(value, out double d)
                && double.IsFinite(d))
            {
                values[i] = d;
            }
            else
            {
                errors.Add(string.Concat(path, "[", i.ToString(CultureInfo.InvariantCulture),
                    "] must be a finite number"));
                ok = false;
            }
        }
        return ok ? values : null;
    }

    /// <summary>
    /// Builds a TerrainDef and settles its kind in priority order. An explicit "kind" wins.
    /// Otherwise inline height samples or a samples file mean sampled radial. Otherwise layers or
    /// features, with no "amplitudeFraction", mean "layers".
    /// </summary>
    private static TerrainDef ReadTerrain(
        JsonObject json, string path, CodecErrors errors)
    {
        IReadOnlyList<double>? heightSamples = ReadHeightSamples(json, path, errors);
        // "sampleFile" is accepted as an alias. When both keys are present, "samplesFile" takes
        // precedence.
        string? samplesFile = OptionalNonEmptyString(json, "samplesFile")
                              ?? OptionalNonEmptyString(json, "sampleFile");

        string? explicitKind = OptionalNonEmptyString(json, "kind");
        string? kind = explicitKind;
        if (kind == null
            && (heightSamples != null || samplesFile != null))
            kind = SampledRadialTerrainKind;
        // Layers and features are parsed before the kind inference because their results feed it.
        // A malformed, non-array value parses to null, so it does not by itself switch the kind to
        // "layers".
        IReadOnlyList<TerrainLayerDef>? layers = json["layers"] == null
            ? null : TerrainLayersFromJson(json["layers"]!, JoinPath(path, "layers"), errors);
        IReadOnlyList<TerrainFeatureDef>? features = json["features"] == null
            ? null : TerrainFeaturesFromJson(json["features"]!, JoinPath(path, "features"), errors);
        // Giving "amplitudeFraction" keeps the kind null even when layers or features exist. For
        // example, layers plus an amplitudeFraction of 0.1 leaves Kind unset.
        if (kind == null
            && (layers != null || features != null)
            && json["amplitudeFraction"] == null)
            kind = "layers";

        // The comparison ignores case, so an explicit kind spelled in any case is still held to
        // the requirement for sample data.
        if (string.Equals(kind, SampledRadialTerrainKind, StringComparison.OrdinalIgnoreCase))
        {
            if (heightSamples == null && samplesFile == null)
                errors.Add(path + " sampledRadial terrain requires heightSamplesMetres or samplesFile");
        }

        return new TerrainDef
        {
            Kind = kind,
            AmplitudeFraction = StrictDouble(json, "amplitudeFraction", 0.0, path, errors),
            MinimumHeightMetres = json["minimumHeightMetres"] != null
                ? StrictDouble(json, "minimumHeightMetres", 0.0, path, errors)
                : null,
            BaseFrequency = StrictInt(json, "baseFrequency", 0, path, errors),
            Octaves = StrictInt(json, "octaves", 0, path, errors),
            Persistence = StrictDouble(json, "persistence", 0.0, path, errors),
            Seed = StrictInt(json, "seed", 0, path, errors),
            Lacunarity = StrictDouble(json, "lacunarity", 0.0, path, errors),
            RidgeFactor = StrictDouble(json, "ridgeFactor", 0.0, path, errors),
            Sharpness = StrictDouble(json, "sharpness", 0.0, path, errors),
            WarpStrength = StrictDouble(json, "warpStrength", 0.0, path, errors),
            SamplesFile = samplesFile,
            HeightSamplesMetres = heightSamples,
            DetailAmplitude = StrictDouble(json, "detailAmplitude", -1.0, path, errors),
            DetailOctaves = StrictInt(json, "detailOctaves", 0, path, errors),
            DetailPersistence = StrictDouble(json, "detailPersistence", 0.0, path, errors),
            FreeTracks = ReadFreeTracks(json, path, errors),
            MaterialMask = ReadMaterialMask(json, path, errors),
            Layers = layers,
            Features = features,
            Caves = json["caves"] == null
                ? null : TerrainCavesFromJson(json["caves"]!, JoinPath(path, "caves"), errors),
        };
    }

    /// <summary>
    /// Parses a terrain's caves array.
    /// </summary>
    public static IReadOnlyList<TerrainCaveDef>? TerrainCavesFromJson(
        JsonNode node, string path, CodecErrors errors)
    {
        // A non-array value is reported and yields null. An empty array yields an empty array.
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be an array of caves");
            return null;
        }

        // The result keeps one slot per input entry. A non-object entry is reported and its slot
        // is left at the element type's default value, so indices still match the JSON positions.
        var caves = new TerrainCaveDef[arr.Count];
        for (int i = 0; i < arr.Count; i++)
        {
            string it = path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (arr[i] is not JsonObject item)
            {
                errors.Add(it + " must be an object");
                continue;
            }
            // A default-constructed cave supplies the fallbacks for shape, entrance and the size
            // fields when their keys are absent.
            var defaults = new TerrainCaveDef();
            TerrainCaveShape shape = defaults.Shape;
            // The shape is parsed only when the key is present. An absent key keeps the default
            // shape without an error.
            if (item["shape"] != null && !TerrainCaveShapes.TryParse(
                    OptionalNonEmptyString(item, "shape"), out shape))
                errors.Add(JoinPath(it, "shape") + " must be one of tunnel, lavaTube or cavern");
            TerrainCaveEntrance entrance = defaults.Entrance;
            if (item["entrance"] != null && !TerrainCaveEntrances.TryParse(
                    OptionalNonEmptyString(item, "entrance"), out entrance))
                errors.Add(JoinPath(it, "entrance") + " must be one of none, skylight, leftShaft, rightShaft, leftRamp, rightRamp or bothRamps");
            // The check for a missing key is done here because ReadMapImportance treats a missing
            // key as Notable, whereas caves default to Minor.
            MapImportance importance = item["mapImportance"] == null ? MapImportance.Minor : ReadMapImportance(item, it, errors);
            caves[i] = new TerrainCaveDef
            {
                Shape = shape,
                AngleRad = StrictDouble(item, "angleRad", 0.0, it, errors),
                LengthMetres = StrictDouble(item, "lengthMetres", defaults.LengthMetres, it, errors),
                HeightMetres = StrictDouble(item, "heightMetres", defaults.HeightMetres, it, errors),
                DepthMetres = StrictDouble(item, "depthMetres", defaults.DepthMetres, it, errors),
                Entrance = entrance,
                EntranceWidthMetres = StrictDouble(item, "entranceWidthMetres", defaults.EntranceWidthMetres, it, errors),
                Seed = StrictInt(item, "seed", 0, it, errors),
                Name = OptionalNonEmptyString(item, "name"),
                ShowOnMap = OptionalBool(item, "showOnMap", false),
                MapImportance = importance,
            };
        }
        return caves;
    }

    /// <summary>
    /// Serializes caves to a JSON array (the inverse of the reader above).
    /// </summary>
    public static JsonArray TerrainCavesToJson(IReadOnlyList<TerrainCaveDef> caves)
    {
        var arr = new JsonArray();
        foreach (TerrainCaveDef cave in caves)
        {
            var obj = new JsonObject
            {
                ["shape"] = TerrainCaveShapes.Id(cave.Shape),
                ["angleRad"] = cave.AngleRad,
                ["lengthMetres"] = cave.LengthMetres,
                ["heightMetres"] = cave.HeightMetres,
                ["depthMetres"] = cave.DepthMetres,
                ["entrance"] = TerrainCaveEntrances.Id(cave.Entrance),
            };
            // Only shaft entrances write their width. For other entrances the reader restores the
            // default width when the JSON is read back.
            if (TerrainCaveEntrances.IsShaft(cave.Entrance))
                obj["entranceWidthMetres"] = cave.EntranceWidthMetres;
            // A seed of 0, a blank name, a false showOnMap and Minor importance are all left out,
            // because each matches the reader's default.
            if (cave.Seed != 0)
                obj["seed"] = cave.Seed;
            if (!string.IsNullOrWhiteSpace(cave.Name))
                obj["name"] = cave.Name;
            if (cave.ShowOnMap)
                obj["showOnMap"] = true;
            if (cave.MapImportance != MapImportance.Minor)
                obj["mapImportance"] = MapImportances.Id(cave.MapImportance);
            // Entries are appended through AotJson.Add rather than arr.Add.
            AotJson.Add(arr, obj);
        }
        return arr;
    }

    /// <summary>
    /// Parses a terrain's features array of placed landforms.
    /// </summary>
    public static IReadOnlyList<TerrainFeatureDef>? TerrainFeaturesFromJson(
        JsonNode node, string path, CodecErrors errors)
    {
        // Same slot-per-entry layout as the cave reader: a non-object entry is reported and its
        // slot keeps the default value.
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be an array of placed landforms");
            return null;
        }

        var features = new TerrainFeatureDef[arr.Count];
        for (int i = 0; i < arr.Count; i++)
        {
            string it = path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (arr[i] is not JsonObject item)
            {
                errors.Add(it + " must be an object");
                continue;
            }
            // Unlike caves, a feature's shape is required. The parse is always attempted, so a
            // missing "shape" is reported the same way as an unknown one.
            if (!TerrainFeatureShapes.TryParse(
                    OptionalNonEmptyString(item, "shape"), out TerrainFeatureShape shape))
                errors.Add(JoinPath(it, "shape")
                    + " must be one of crater, volcano, mountain, hill, mesa or basin");
            features[i] = new TerrainFeatureDef
            {
                Shape = shape,
                AngleRad = StrictDouble(item, "angleRad", 0.0, it, errors),
                WidthMetres = StrictDouble(item, "widthMetres",
                    1000.0, it, errors),
                HeightMetres = StrictDouble(item, "heightMetres",
                    100.0, it, errors),
                Name = OptionalNonEmptyString(item, "name"),
                ShowOnMap = OptionalBool(item, "showOnMap", false),
                MapImportance = ReadMapImportance(item, it, errors),
            };
        }
        return features;
    }

    /// <summary>
    /// Shared importance reader. A missing or empty value gives Notable, and an unknown id is
    /// reported and also gives Notable. Callers that want another default must check for the key
    /// first, as the cave reader does.
    /// </summary>
    private static MapImportance ReadMapImportance(
        JsonObject item, string path, CodecErrors errors)
    {
        string? id = OptionalNonEmptyString(item, "mapImportance");
        if (id == null) return MapImportance.Notable;
        if (MapImportances.TryParse(id, out MapImportance value)) return value;
        errors.Add(JoinPath(path, "mapImportance") + " must be major, notable or minor");
        return MapImportance.Notable;
    }

    /// <summary>
    /// Serializes placed landforms to a features JSON array.
    /// </summary>
    public static JsonArray TerrainFeaturesToJson(IReadOnlyList<TerrainFeatureDef> features)
    {
        var arr = new JsonArray();
        foreach (TerrainFeatureDef feature in features)
        {
            var obj = new JsonObject
            {
                ["shape"] = TerrainFeatureShapes.Id(feature.Shape),
                ["angleRad"] = feature.AngleRad,
                ["widthMetres"] = feature.WidthMetres,
                ["heightMetres"] = feature.HeightMetres,
            };
            if (!string.IsNullOrWhiteSpace(feature.Name))
                obj["name"] = feature.Name;
            if (feature.ShowOnMap)
                obj["showOnMap"] = true;
            // Notable is omitted because ReadMapImportance returns Notable for a missing key. The
            // cave writer omits Minor instead, matching its own reader.
            if (feature.MapImportance != MapImportance.Notable)
                obj["mapImportance"] = MapImportances.Id(feature.MapImportance);
            AotJson.Add(arr, obj);
        }
        return arr;
    }

    /// <summary>
    /// Parses a terrain's layers array; also used by <see cref="ReadTerrain"/>.
    /// </summary>
    public static IReadOnlyList<TerrainLayerDef>? TerrainLayersFromJson(
        JsonNode node, string path, CodecErrors errors)
    {
        // Each entry becomes one TerrainLayerDef. Shape is required, repetitions default to 1,
        // detail defaults to 0.5 and maskLayer defaults to -1.
        if (node is not JsonArray arr)
        {
            errors.Add(path + " must be an array of layers");
            return null;
        }

        var layers = new TerrainLayerDef[arr.Count];
        for (int i = 0; i < arr.Count; i++)
        {
            string itemPath = path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (arr[i] is not JsonObject item)
            {
                errors.Add(itemPath + " must be an object");
                continue;
            }

            // As with features, a missing shape is reported, because the parse runs even when the
            // key is absent.
            if (!TerrainLayerShapes.TryParse(
                    OptionalNonEmptyString(item, "shape"), out TerrainLayerShape shape))
                errors.Add(JoinPath(itemPath, "shape")
                    + " must be one of hills, mountains, rough, craters, volcanoes, mesas, dunes or waves");

            // The two flags are read strictly. A present value that is not a JSON boolean, such as
            // the string "true" or the number 1, is reported.
            bool enabled = true;
            JsonNode? enabledNode = item["enabled"];
            if (enabledNode != null
                && (enabledNode is not JsonValue enabledValue
                    || !enabledValue.TryGetValue<bool>(out enabled)))
                errors.Add(JoinPath(itemPath, "enabled") + " must be true or false");

            bool maskInverted = false;
            JsonNode? invertNode = item["maskInverted"];
            if (invertNode != null
                && (invertNode is not JsonValue invertValue
                    || !invertValue.TryGetValue<bool>(out maskInverted)))
                errors.Add(JoinPath(itemPath, "maskInverted") + " must be true or false");

            layers[i] = new TerrainLayerDef
            {
                Shape = shape,
                Repetitions = StrictInt(item, "repetitions", 1, itemPath, errors),
                HeightMetres = StrictDouble(item, "heightMetres", 0.0, itemPath, errors),
                Seed = StrictInt(item, "seed", 0, itemPath, errors),
                Detail = StrictDouble(item, "detail", 0.5, itemPath, errors),
                MaskLayer = StrictInt(item, "maskLayer", -1, itemPath, errors),
                MaskInverted = maskInverted,
                Enabled = enabled,
            };
        }
        return layers;
    }

    /// <summary>
    /// Serializes layers to a JSON array (the inverse of the reader above).
    /// </summary>
    public static JsonArray TerrainLayersToJson(IReadOnlyList<TerrainLayerDef> layers)
    {
        var arr = new JsonArray();
        foreach (TerrainLayerDef layer in layers)
        {
            var obj = new JsonObject
            {
                ["shape"] = TerrainLayerShapes.Id(layer.Shape),
                ["repetitions"] = layer.Repetitions,
                ["heightMetres"] = layer.HeightMetres,
                ["seed"] = layer.Seed,
                ["detail"] = layer.Detail,
            };
            // maskInverted is nested inside this test, so an inverted flag on a layer with no mask
            // index is not written.
            if (layer.MaskLayer >= 0)
            {
                obj["maskLayer"] = layer.MaskLayer;
                if (layer.MaskInverted)
                    obj["maskInverted"] = true;
            }
            // Only a disabled layer writes "enabled", because the reader assumes true when the key
            // is absent.
            if (!layer.Enabled)
                obj["enabled"] = false;
            AotJson.Add(arr, obj);
        }
        return arr;
    }

    /// <summary>
    /// Validates a material mask in stages: basic field checks, then
    /// BodyTerrainValidation.MaskIssue, then MaterialMask2D.ValidateDensity. Each stage returns
    /// null on failure.
    /// </summary>
    private static MaterialMaskDef? ReadMaterialMask(
        JsonObject json, string path, CodecErrors errors)
    {
        // An absent key, or a non-object value, means no mask and adds no error.
        JsonObject? m = json["materialMask"] as JsonObject;
        if (m == null)
            return null;
        string mp = path + ".materialMask";
        int width = StrictInt(m, "width", 0, mp, errors);
        int height = StrictInt(m, "height", 0, mp, errors);
        double metersPerPixel = StrictDouble(m, "metresPerPixel", 0.0, mp, errors);
        // The origin defaults to the pixel centre. For example, a 64 by 32 mask gets an origin of
        // (32.0, 16.0).
        double originX = StrictDouble(m, "originPixelX", width * 0.5, mp, errors);
        double originY = StrictDouble(m, "originPixelY", height * 0.5, mp, errors);
        string? encoded = OptionalNonEmptyString(m, "densityDeflateBase64");
        // All four basic checks run before any early return, so a single load reports every basic
        // problem at once.
        if (width < 2 || height < 2)
            errors.Add(mp + " width/height must be at least 2");
        if (!(metersPerPixel > 0) || !double.IsFinite(metersPerPixel))
            errors.Add(mp + " metresPerPixel must be positive");
        if (!double.IsFinite(originX) || !double.IsFinite(originY))
            errors.Add(mp + " origin must be finite");
        if (encoded == null)
            errors.Add(mp + " densityDeflateBase64 is required");
        // This combined test decides whether the later stages run at all.
        if (width < 2 || height < 2 ||
            !(metersPerPixel > 0) || encoded == null)
            return null;

        var mask = new MaterialMaskDef
        {
            Width = width,
            Height = height,
            MetresPerPixel = metersPerPixel,
            OriginPixelX = originX,
            OriginPixelY = originY,
            DensityDeflateBase64 = encoded,
            ChainSmoothingPixels = StrictNullableDouble(m, "chainSmoothingPixels", mp, errors),
            ChainMaxDeviationPixels = StrictNullableDouble(m, "chainMaxDeviationPixels", mp, errors),
            ChainVertexSpacingPixels = StrictNullableDouble(m, "chainVertexSpacingPixels", mp, errors),
        };
        // MaskIssue runs on the fully built definition, and its message is appended as a sub-path
        // of materialMask.
        string? maskIssue = BodyTerrainValidation.MaskIssue(mask);
        if (maskIssue != null)
        {
            errors.Add(mp + "." + maskIssue);
            return null;
        }
        // Density validation comes last, after the cheaper field checks. Its InvalidDataException
        // is turned into an error entry instead of escaping the codec.
        try
        {
            MaterialMask2D.ValidateDensity(mask);
        }
        catch (InvalidDataException e)
        {
            errors.Add(mp + ".densityDeflateBase64: " + e.Message);
            return null;
        }
        return mask;
    }

    /// <summary>
    /// Returns null when "freeTracks" is absent, is not an array or is empty, and also when no
    /// entry survives validation. A bad entry is reported and skipped without affecting the others.
    /// </summary>
    private static IReadOnlyList<FreeTrackDef>? ReadFreeTracks(
        JsonObject json, string path, CodecErrors errors)
    {
        if (json["freeTracks"] is not JsonArray array || array.Count == 0)
            return null;
        var tracks = new List<FreeTrackDef>(array.Count);
        for (int i = 0; i < array.Count; i++)
        {
            string tp = path + ".freeTracks[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (array[i] is not JsonObject t)
            {
                errors.Add(tp + " must be an object");
                continue;
            }
            // thetaStepRad is read leniently through OptionalDouble, then checked for being
            // positive and finite further down.
            double step = OptionalDouble(t, "thetaStepRad", 0.0);
            IReadOnlyList<double>? floor = ReadHeightSamplesNode(
                t["floorHeightsMetres"], tp + ".floorHeightsMetres", errors);
            IReadOnlyList<double>? roof = ReadHeightSamplesNode(
                t["roofHeightsMetres"], tp + ".roofHeightsMetres", errors);
            // No message is added here for a null list. Whatever ReadHeightSamplesNode reports is
            // all the caller sees.
            if (floor == null || roof == null)
                continue;
            // Floor and roof are paired by index, so their lengths must be equal. For example, 10
            // floor samples with 9 roof samples skips the track.
            if (floor.Count != roof.Count)
            {
                errors.Add(tp + " floor/roof sample counts must match");
                continue;
            }
            if (step <= 0 || !double.IsFinite(step))
            {
                errors.Add(tp + " thetaStepRad must be positive");
                continue;
            }
            // The first sample whose roof is below its floor is reported, and setting floor to
            // null marks the whole track as rejected once the loop exits.
            for (int k = 0; k < floor.Count; k++)
            {
                if (roof[k] < floor[k])
                {
                    errors.Add(tp + " sample " + k + ": roof below floor");
                    floor = null;
                    break;
                }
            }
            if (floor == null)
                continue;

            tracks.Add(new FreeTrackDef
            {
                Id = OptionalInt(t, "id", i + 1),
                ThetaStartRad = OptionalDouble(t, "thetaStartRad", 0.0),
                ThetaStepRad = step,
                FloorHeightsMetres = floor,
                RoofHeightsMetres = roof,
            });
        }
        return tracks.Count > 0 ? tracks : null;
    }

    /// <summary>
    /// Accepts "samples" as an alias for "heightSamplesMetres". Error paths always name
    /// heightSamplesMetres, even when the alias was used.
    /// </summary>
    private static IReadOnlyList<double>? ReadHeightSamples(
        JsonObject json, string path, CodecErrors errors)
    {
        JsonNode? node = json["heightSamplesMetres"] ?? json["samples"];
        if (node == null)
            return null;
        return ReadHeightSamplesNode(node, JoinPath(path, "heightSamplesMetres"), errors);
    }
}
