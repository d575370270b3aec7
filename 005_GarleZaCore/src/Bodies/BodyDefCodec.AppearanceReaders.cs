/*
 * Reads and writes the appearance part of a body definition as System.Text.Json nodes.
 * ReadAppearance checks the three required colors, then hands the same JSON object, dotted path
 * and shared CodecErrors list to one reader per optional section. Readers report problems by
 * appending messages built from JoinPath rather than throwing, so a single pass can report many
 * problems. A bad section comes back as null, or as a fallback, or as an object with errors
 * logged. The ToJson methods turn the models back into JSON nodes and leave out fields the readers
 * would fill with the same default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

/// <summary>JSON codec for <c>.bodydef.json</c> (bodies-v1.md §6).</summary>
public static partial class BodyDefCodec
{
    // -------------------------------------------------------------- terrain

    private static IReadOnlyList<double>? ReadHeightSamplesNode(JsonNode? node,
        string path, CodecErrors errors)
    {
        // An envelope object is also accepted: the array is taken from heightSamplesMetres, else
        // from samples. If neither key is present, node becomes null and is rejected by the array
        // check below.
        if (node is JsonObject envelope)
        {
            node = envelope["heightSamplesMetres"] ?? envelope["samples"];
        }

        // Anything that is not an array, including a node left null after unwrapping, gives one
        // error and null.
        if (node is not JsonArray array)
        {
            errors.Add($"{path} must be an array of meter heights");
            return null;
        }
        // The count is checked before the buffer is allocated, so a huge array never gets
        // allocated. For example, 2 samples or 1048577 samples both fail here.
        if (array.Count is < 3 or > 1048576)
        {
            errors.Add($"{path} must contain 3–1048576 samples");
            return null;
        }
        var values = new double[array.Count];
        var ok = true;
        // The loop does not stop at the first bad element, so every bad index gets its own error.
        // For example, [1, "x", 3] reports only path[1].
        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is JsonValue value
                && TryReadDouble(value, out var height) && double.IsFinite(height))
            {
                values[i] = height;
            }
            else
            {
                errors.Add($"{path}[{i}] must be a finite number");
                ok = false;
            }
        }
        // A partly valid array is never returned. One bad element discards all the samples.
        return ok ? values : null;
    }

    // ----------------------------------------------------------- appearance

    private static BodyAppearance? ReadAppearance(JsonObject json, string path,
        CodecErrors errors, double derivedCellSize = 0)
    {
        // ok is shared by reference, and the three RequiredColor calls always all run. Because of
        // that, every missing required color is reported before the early return below.
        var ok = true;
        var ocean = RequiredColor(json, "oceanColor", path, errors, ref ok);
        var surface = RequiredColor(json, "surfaceColor", path, errors, ref ok);
        var atmosphere = RequiredColor(json, "atmosphereColor", path, errors, ref ok);
        // When a required color fails, none of the optional section readers run. Their problems
        // stay unreported until the colors are fixed.
        if (!ok)
        {
            return null;
        }
        // Every section reader writes into the same errors list. A failing section shows up here
        // as null or a fallback value, so a non-null appearance does not mean that no errors were
        // added.
        return new BodyAppearance
        {
            OceanColor = ocean,
            SurfaceColor = surface,
            SurfaceStrokeMetres = OptionalDouble(json, "surfaceStrokeMetres", 0),
            InteriorColor = OptionalColor(json, "interiorColor"),
            AtmosphereColor = atmosphere,
            SkyColor = OptionalColor(json, "skyColor"),
            SkyGradient = ReadSkyGradient(json, path, errors),
            AtmosphereThickness = OptionalDouble(json, "atmosphereThickness", 0),
            LimbShading = ReadLimbShading(json, path, errors),
            Star = ReadStar(json, path, errors),
            Picture = ReadPicture(json, path, errors),
            SurfaceTexture = ReadSurfaceTexture(json, path, errors),
            Rings = ReadRings(json, path, errors),
            SurfacePlumes = ReadPlumes(json, path, errors),
            AtmosphereVisuals = ReadAtmosphereVisuals(json, path, errors),
            Rocks = ReadRocks(json),
            GroundColor = OptionalColor(json, "groundColor"),
            GroundBrightness = OptionalDouble(json, "groundBrightness", 1),
            FogStrength = ReadFogStrength(json, path, errors),
            GeneratedArt = ReadGeneratedArt(json, path, errors, derivedCellSize),
            Lighting = ReadLighting(json, path, errors),
            CloudCover = ReadCloudCover(json, path, errors),
            AtmosphereGradient = ReadAtmosphereGradient(json, path, errors),
        };
    }

    /// <summary>
    /// Reads an optional <c>generatedArt</c> sphere spec. Every control is normalized
    /// 0–1 and validated strictly (a wrong JSON boolean doesn't coerce to untouched, and
    /// a string doesn't parse into a number) — bodies-v1.md §5.11/§14.4.
    /// </summary>
    private static BodyGeneratedArt? ReadGeneratedArt(JsonObject json, string appearancePath,
        CodecErrors errors, double derivedCellSize)
    {
        // An absent generatedArt is not an error. It simply leaves the appearance without
        // generated art.
        if (json["generatedArt"] is null)
        {
            return null;
        }
        var path = JoinPath(appearancePath, "generatedArt");
        if (json["generatedArt"] is not JsonObject obj)
        {
            errors.Add(path + " must be an object");
            return null;
        }

        // The style defaults to "cratered" when omitted. An unknown style returns null at once, so
        // the colors and controls of that block are not checked or reported.
        var style = OptionalNonEmptyString(obj, "style") ?? "cratered";
        if (!BodyGeneratedArt.IsKnownStyle(style))
        {
            errors.Add(JoinPath(path, "style") + " must be one of "
                       + string.Join(", ", BodyGeneratedArt.Styles));
            return null;
        }

        // colors
        var colors = new List<uint>();
        if (obj["colors"] is not null)
        {
            // A non-array, or more than six entries, gives a single error and leaves colors empty.
            // Inside a valid array, each bad entry is reported by index while the good entries are
            // still collected.
            if (obj["colors"] is not JsonArray array || array.Count > 6)
            {
                errors.Add($"{JoinPath(path, "colors")} must be an array of at most "
                           + "6 colors");
            }
            else
            {
                for (var i = 0; i < array.Count; i++)
                {
                    var colorElement = array[i];
                    if (colorElement is not null && TryParseColor(colorElement, out var color))
                    {
                        colors.Add(color);
                    }
                    else
                    {
                        errors.Add($"{JoinPath(path, "colors")}[{i}] must be "
                                   + "a color \"#RRGGBB\" or \"#RRGGBBAA\"");
                    }
                }
            }
        }

        // scalar controls 0–1, defaulting to an existing BodyGeneratedArt's own defaults.
        var values = new double[GeneratedArtScalars.Length];
        // The defaults come from a freshly built BodyGeneratedArt. defaultValues must list them in
        // the same order as GeneratedArtScalars and the values[0]…values[12] assignments below.
        // Adding a control means updating all three together.
        var defaults = new BodyGeneratedArt();
        double[] defaultValues =
        [
            defaults.Bands, defaults.Storms, defaults.Craters, defaults.OceanLevel,
            defaults.IceCaps, defaults.Clouds, defaults.Cracks, defaults.Turbulence,
            defaults.Volcanoes, defaults.PolarVortex, defaults.PoleTilt,
            defaults.PolarCyclones, defaults.PolarJet,
        ];
        for (var i = 0; i < values.Length; i++)
        {
            var key = GeneratedArtScalars[i];
            // Each control starts at its default and is overwritten only by a valid number. For
            // example, "bands": 1.5 is reported and Bands keeps its default.
            values[i] = defaultValues[i];
            if (obj[key] is not null)
            {
                if (obj[key] is JsonValue value && TryReadDouble(value, out var number)
                    && number is >= 0 and <= 1)
                {
                    values[i] = number;
                }
                else
                {
                    errors.Add(JoinPath(path, key) + " must be a number from 0 to 1");
                }
            }
        }

        // cellSize stays null when absent, so an unset cell size is distinguishable from an
        // authored 0. It uses the same 0–1 rule as the other controls.
        double? cellSize = null;
        if (obj["cellSize"] is not null)
        {
            if (obj["cellSize"] is JsonValue value && TryReadDouble(value, out var size)
                && size is >= 0 and <= 1)
            {
                cellSize = size;
            }
            else
            {
                errors.Add(JoinPath(path, "cellSize") + " must be a number from 0 to 1");
            }
        }

        // orientation: an authored lon/lat pins the default face; both or neither.
        var faceLon = ReadFaceAngle(obj, path, "faceLonDeg", -180, 180, errors);
        // Latitude is limited to −90…90, while longitude and roll use −180…180.
        var faceLat = ReadFaceAngle(obj, path, "faceLatDeg", -90, 90, errors);
        var faceRoll = ReadFaceAngle(obj, path, "faceRollDeg", -180, 180, errors);
        // If only one of lon/lat is given, the error is logged and both are cleared. For example,
        // faceLonDeg 30 without faceLatDeg gives no face, and roll drops to 0.
        if (faceLon.HasValue != faceLat.HasValue)
        {
            errors.Add(JoinPath(path, "faceLonDeg")
                       + " and faceLatDeg must be given together");
            faceLon = faceLat = null;
        }

        // The object is still returned when colors, controls, cellSize or angles logged errors.
        // Roll is kept only when a face is pinned. DerivedCellSize is kept only for the "star"
        // style and is zero otherwise.
        return new BodyGeneratedArt
        {
            Style = style,
            Seed = OptionalInt(obj, "seed", 0),
            FaceLonDeg = faceLon,
            FaceLatDeg = faceLat,
            FaceRollDeg = faceLon.HasValue ? (faceRoll ?? 0) : 0,
            CellSize = cellSize,
            DerivedCellSize = style == "star" ? derivedCellSize : 0,
            Colors = colors,
            Bands = values[0],
            Storms = values[1],
            Craters = values[2],
            OceanLevel = values[3],
            IceCaps = values[4],
            Clouds = values[5],
            Cracks = values[6],
            Turbulence = values[7],
            Volcanoes = values[8],
            PolarVortex = values[9],
            PoleTilt = values[10],
            PolarCyclones = values[11],
            PolarJet = values[12],
        };
    }

    /// <summary>Strictly reads an optional finite angle in [<paramref name="min"/>,
    /// <paramref name="max"/>] degrees (<b>null</b> when the field is absent).</summary>
    private static double? ReadFaceAngle(JsonObject obj, string path, string key,
        double min, double max, CodecErrors errors)
    {
        // An absent key returns null without an error, which is what lets the caller apply its
        // both-or-neither rule.
        if (obj[key] is null)
        {
            return null;
        }
        // A non-number, or a number outside the range, is reported and treated as absent. For
        // example, faceLatDeg 95 gives "must be a number from -90 to 90".
        if (obj[key] is JsonValue value && TryReadDouble(value, out var number)
            && number >= min && number <= max)
        {
            return number;
        }
        errors.Add(JoinPath(path, key) + $" must be a number from {min} to {max}");
        return null;
    }

    /// <summary>
    /// Emits a <b>valid</b> sphere spec (emit only valid definitions — bodies-v1.md
    /// §14.4). Optional face fields and <c>faceRollDeg</c> are omitted when unauthored so
    /// pre-orientation specs stay byte-identical on round-trip. Exposed for callers that
    /// hold a <see cref="BodyGeneratedArt"/> outside a full definition.
    /// </summary>
    public static JsonObject GeneratedArtToJson(BodyGeneratedArt art)
    {
        var colors = new JsonArray();
        // Colors are written back as hex strings through ColorHex.Format, in their stored order.
        foreach (var color in art.Colors)
        {
            AotJson.Add(colors, ColorHex.Format(color));
        }
        // These controls are always written, even when they hold their default value.
        var obj = new JsonObject
        {
            ["style"] = art.Style,
            ["seed"] = art.Seed,
            ["colors"] = colors,
            ["bands"] = art.Bands,
            ["storms"] = art.Storms,
            ["craters"] = art.Craters,
            ["oceanLevel"] = art.OceanLevel,
            ["iceCaps"] = art.IceCaps,
            ["clouds"] = art.Clouds,
            ["cracks"] = art.Cracks,
            ["turbulence"] = art.Turbulence,
            ["volcanoes"] = art.Volcanoes,
            ["polarVortex"] = art.PolarVortex,
        };
        // poleTilt, polarCyclones and polarJet are written only when above zero. When omitted,
        // reading takes BodyGeneratedArt's own default for them.
        if (art.PoleTilt > 0)
        {
            obj["poleTilt"] = art.PoleTilt;
        }
        if (art.PolarCyclones > 0)
        {
            obj["polarCyclones"] = art.PolarCyclones;
        }
        if (art.PolarJet > 0)
        {
            obj["polarJet"] = art.PolarJet;
        }
        // Longitude and latitude are written together. Roll is omitted at 0, which matches the
        // reader turning a missing roll into 0.
        if (art.HasFace)
        {
            obj["faceLonDeg"] = art.FaceLonDeg;
            obj["faceLatDeg"] = art.FaceLatDeg;
            if (art.FaceRollDeg != 0)
            {
                obj["faceRollDeg"] = art.FaceRollDeg;
            }
        }
        // cellSize is written only when authored. DerivedCellSize is never emitted, because the
        // reader gets it from its caller.
        if (art.CellSize is { } cellSize)
        {
            obj["cellSize"] = cellSize;
        }
        return obj;
    }

    /// <summary>Reads the optional <c>star</c> look (stars-v1.md §4.3).</summary>
    private static BodyStarLook? ReadStar(JsonObject json, string path, CodecErrors errors)
    {
        // An absent star look is not an error and yields null.
        if (json["star"] is null)
        {
            return null;
        }
        path = JoinPath(path, "star");
        if (json["star"] is not JsonObject obj)
        {
            errors.Add(path + " must be an object");
            return null;
        }

        // enabled defaults to true, so most star blocks need not mention it. Any non-boolean value
        // is reported.
        var enabled = true;
        if (obj["enabled"] is not null
            && (obj["enabled"] is not JsonValue flag || !flag.TryGetValue<bool>(out enabled)))
        {
            errors.Add(JoinPath(path, "enabled") + " must be a boolean");
        }

        // `seed` stays null when absent, so an explicit `{"seed":0}` is still distinguishable.
        int? seed = null;
        // The seed is read strictly and then range-checked. It is left null when absent, so the
        // writer can tell an authored 0 from no seed.
        if (obj["seed"] is not null)
        {
            seed = StrictInt(obj, "seed", 0, path, errors);
            if (seed is < 0 or > 65535)
            {
                errors.Add(JoinPath(path, "seed") + " must be between 0 and 65535");
            }
        }

        string? stage = null;
        if (obj["stage"] is not null)
        {
            // The stage must be a string that StarSurface.TryParseStage accepts. The authored text
            // itself is stored, so writing back reproduces the same spelling.
            if (obj["stage"] is JsonValue stageValue
                && stageValue.TryGetValue<string>(out var raw) && StarSurface.TryParseStage(raw, out _))
            {
                stage = raw;
            }
            else
            {
                errors.Add(JoinPath(path, "stage") + " must be one of "
                           + string.Join(", ", StarSurface.StageKeys));
            }
        }

        // Most controls are 0–1 through OptionalUnit. Wider ones use explicit bounds:
        // coronaBrightness 0–3, coronaReach 0–8, beamSpin 0–0.5, jetAngleDegrees −360…360 and
        // speed 0–4. The look is returned even if some of these logged errors.
        return new BodyStarLook
        {
            Enabled = enabled,
            Stage = stage,
            Color = OptionalStarColor(obj, "color", path, errors),
            LimbDarkening = OptionalUnit(obj, "limbDarkening", path, errors),
            Granulation = OptionalUnit(obj, "granulation", path, errors),
            CellSize = OptionalUnit(obj, "cellSize", path, errors),
            Spots = OptionalUnit(obj, "spots", path, errors),
            Activity = OptionalUnit(obj, "activity", path, errors),
            Chromosphere = OptionalUnit(obj, "chromosphere", path, errors),
            ChromosphereColor = OptionalStarColor(obj, "chromosphereColor", path, errors),
            CoronaColor = OptionalStarColor(obj, "coronaColor", path, errors),
            CoronaBrightness = OptionalRange(obj, "coronaBrightness", 0, 3, path, errors),
            CoronaReach = OptionalRange(obj, "coronaReach", 0, 8, path, errors),
            Streamers = OptionalUnit(obj, "streamers", path, errors),
            Glow = OptionalRange(obj, "glow", 0, 3, path, errors),
            Envelope = OptionalUnit(obj, "envelope", path, errors),
            Irregularity = OptionalUnit(obj, "irregularity", path, errors),
            Beams = OptionalUnit(obj, "beams", path, errors),
            BeamSpin = OptionalRange(obj, "beamSpin", 0, 0.5, path, errors),
            BeamWidth = OptionalUnit(obj, "beamWidth", path, errors),
            Jets = OptionalUnit(obj, "jets", path, errors),
            JetAngleDegrees = OptionalRange(obj, "jetAngleDegrees", -360, 360, path, errors),
            Speed = OptionalRange(obj, "speed", 0, 4, path, errors),
            Seed = seed,
            GravityDarkening = OptionalUnit(obj, "gravityDarkening", path, errors),
            Veil = OptionalUnit(obj, "veil", path, errors),
            Nebula = OptionalUnit(obj, "nebula", path, errors),
            ProminenceSize = OptionalUnit(obj, "prominenceSize", path, errors),
            Dimming = ReadStarDimming(obj, path, errors),
        };
    }

    /// <summary>Emits a star look, its 0–1 controls back as exact JSON numbers.</summary>
    public static JsonObject StarToJson(BodyStarLook star)
    {
        var obj = new JsonObject();

        // The helper writes a control only when it has a value. Unset controls are left out and
        // read back as null.
        void Add(string key, double? value)
        {
            if (value is { } number)
            {
                obj[key] = number;
            }
        }

        // enabled is written only when false, because the reader takes a missing flag as true.
        if (!star.Enabled)
        {
            obj["enabled"] = false;
        }
        if (star.Stage is { } stage)
        {
            obj["stage"] = stage;
        }
        if (star.Color is { } color)
        {
            obj["color"] = ColorHex.Format(color);
        }
        Add("limbDarkening", star.LimbDarkening);
        Add("granulation", star.Granulation);
        Add("cellSize", star.CellSize);
        Add("spots", star.Spots);
        Add("activity", star.Activity);
        Add("chromosphere", star.Chromosphere);
        if (star.ChromosphereColor is { } chromosphere)
        {
            obj["chromosphereColor"] = ColorHex.Format(chromosphere);
        }
        if (star.CoronaColor is { } corona)
        {
            obj["coronaColor"] = ColorHex.Format(corona);
        }
        Add("coronaBrightness", star.CoronaBrightness);
        Add("coronaReach", star.CoronaReach);
        Add("streamers", star.Streamers);
        Add("glow", star.Glow);
        Add("envelope", star.Envelope);
        Add("irregularity", star.Irregularity);
        Add("beams", star.Beams);
        Add("beamSpin", star.BeamSpin);
        Add("beamWidth", star.BeamWidth);
        Add("jets", star.Jets);
        Add("jetAngleDegrees", star.JetAngleDegrees);
        Add("speed", star.Speed);
        // seed is written whenever set, including 0, which matches the nullable seed on the reader
        // side.
        if (star.Seed is { } seed)
        {
            obj["seed"] = seed;
        }
        Add("gravityDarkening", star.GravityDarkening);
        Add("veil", star.Veil);
        Add("nebula", star.Nebula);
        Add("prominenceSize", star.ProminenceSize);
        // The dimming sub-block is emitted by StarDimmingToJson only when present.
        if (star.Dimming is { } dimming)
        {
            obj["dimming"] = StarDimmingToJson(dimming);
        }
        return obj;
    }

    /// <summary>Reads optional limb shading and validates its explicit ranges.</summary>
    private static BodyLimbShading ReadLimbShading(JsonObject json, string path,
        CodecErrors errors)
    {
        // Unlike most readers, this one never returns null. An absent block, or a non-object,
        // yields BodyLimbShading.Default.
        var fallback = BodyLimbShading.Default;
        if (json["limbShading"] is null)
        {
            return fallback;
        }
        path = JoinPath(path, "limbShading");
        var obj = json["limbShading"] as JsonObject;

        if (obj is null)
        {
            errors.Add(path + " must be an object");
            return fallback;
        }

        var enabled = fallback.Enabled;
        if (obj["enabled"] is not null
            && (obj["enabled"] is not JsonValue flag || !flag.TryGetValue<bool>(out enabled)))
        {
            errors.Add(path + ".enabled must be a boolean");
        }

        // Range reads strictly with the fallback as default. A value outside [min, max] is
        // reported but still returned as read.
        double Range(string key, double value, double min, double max)
        {
            var number = StrictDouble(obj, key, value, path, errors);
            if (number < min || number > max)
            {
                errors.Add($"{JoinPath(path, key)} must be between {min} and {max}");
            }
            return number;
        }

        // AtLeast checks only a lower bound. For example, width 0.0005 is below 0.001 and is
        // reported.
        double AtLeast(string key, double value, double min)
        {
            var number = StrictDouble(obj, key, value, path, errors);
            if (number < min)
            {
                errors.Add($"{JoinPath(path, key)} must be at least {min}");
            }
            return number;
        }

        // Color stays null when the key is absent. LayerColor is only called when the key is
        // present.
        var shading = new BodyLimbShading
        {
            Enabled = enabled,
            Color = obj["color"] is null ? null : LayerColor(obj, "color", 0xFF000000, path, errors),
            Strength = Range("strength", fallback.Strength, 0, 1),
            Width = AtLeast("width", fallback.Width, 0.001),
            Softness = Range("softness", fallback.Softness, 0, 1),
            FadeStart = AtLeast("fadeStart", fallback.FadeStart, 0.1),
            FadeEnd = AtLeast("fadeEnd", fallback.FadeEnd, 0.1),
        };
        // Equal values fail as well. For example, fadeStart 0.5 with fadeEnd 0.5 is reported.
        if (shading.FadeEnd <= shading.FadeStart)
        {
            errors.Add(path + ".fadeEnd must be greater than fadeStart");
        }
        // If every field except Enabled and Color matches BodyLimbShading.Legacy, the authored
        // numbers are replaced by Default's numbers, keeping the authored Enabled and Color. Any
        // other combination is returned as read.
        return shading with { Enabled = enabled, Color = null } == BodyLimbShading.Legacy
            ? fallback with { Enabled = shading.Enabled, Color = shading.Color } : shading;
    }

    /// <summary>Reads the optional <c>rocks</c> field distribution (bodies-v1.md §12.19), else null.</summary>
    private static BodyRocks? ReadRocks(JsonObject json)
    {
        // A missing or non-object rocks entry yields null without an error. None of these fields
        // is range-checked. Alpha is narrowed to float.
        if (json["rocks"] is not JsonObject rocks)
        {
            return null;
        }
        return new BodyRocks
        {
            Density = OptionalDouble(rocks, "density", 0.4),
            MinSizeMetres = OptionalDouble(rocks, "minSizeMetres", 0.2),
            MaxSizeMetres = OptionalDouble(rocks, "maxSizeMetres", 0.85),
            SizeBias = OptionalDouble(rocks, "sizeBias", 2),
            MaxTiltRad = OptionalDouble(rocks, "maxTiltRad", 0.35),
            Alpha = (float)OptionalDouble(rocks, "alpha", 1),
            Tint = OptionalColor(rocks, "tint"),
            Seed = OptionalInt(rocks, "seed", 0),
        };
    }

    /// <summary>
    /// Reads the optional <c>appearance.picture</c> block.
    /// </summary>
    private static BodyPicture? ReadPicture(JsonObject json, string appearancePath,
        CodecErrors errors)
    {
        // A non-object picture, even a wrong type, is dropped silently, without the "must be an
        // object" error other sections give.
        if (json["picture"] is not JsonObject obj)
        {
            return null;
        }

        var path = JoinPath(appearancePath, "picture");
        var texture = OptionalNonEmptyString(obj, "texture");
        // A relief strength outside 0–2 is reported and then reset to 1.0. For example, 2.5
        // becomes 1.0.
        var relief = StrictDouble(obj, "reliefStrength", 1.0, path, errors);
        if (relief is not (>= 0 and <= 2))
        {
            errors.Add(JoinPath(path, "reliefStrength")
                       + " must be from 0 to 2");
            relief = 1.0;
        }

        // A missing texture becomes an empty string rather than null. Mapping defaults to "polar".
        return new BodyPicture
        {
            Texture = texture ?? "",
            RotationRad = OptionalDouble(obj, "rotationRad", 0),
            Cutout = OptionalDouble(obj, "cutout", 1.0),
            MapGlowAspect = OptionalDouble(obj, "mapGlowAspect", 1.0),
            MaxFlightRadiusPixels = OptionalDouble(obj, "maxFlightRadiusPixels", 4096),
            Mapping = OptionalNonEmptyString(obj, "mapping") ?? "polar",
            SurfaceTexture = OptionalNonEmptyString(obj, "surfaceTexture"),
            Tint = ReadColor(obj, "tint", 0xFFFFFFFF),
            SurfaceFadeStartPixels = OptionalDouble(obj, "surfaceFadeStartPixels", 512),
            SurfaceFadeEndPixels = OptionalDouble(obj, "surfaceFadeEndPixels", 1536),
            HeightMap = StrictOptionalString(obj, "heightMap", path, errors),
            ReliefStrength = relief,
            ReliefFormat = ReadReliefFormat(obj, path, errors),
        };
    }

    private static string ReadReliefFormat(JsonObject obj, string path,
        CodecErrors errors)
    {
        // An absent reliefFormat gives "height". Any value other than "height" or "normals" is
        // reported and also falls back to "height".
        var value = StrictOptionalString(obj, "reliefFormat", path, errors);
        if (value is null)
        {
            return "height";
        }
        if (value is "height" or "normals")
        {
            return value;
        }
        errors.Add(JoinPath(path, "reliefFormat") + " must be \"height\" or \"normals\"");
        return "height";
    }

    private static string? StrictOptionalString(JsonObject json, string key,
        string path, CodecErrors errors)
    {
        if (json[key] is null)
        {
            return null;
        }
        // Only a JSON string with some non-whitespace text passes. Numbers, objects and "  " are
        // all reported and read as absent.
        if (json[key] is JsonValue value && value.TryGetValue<string>(out var text)
            && !string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        errors.Add(JoinPath(path, key) + " must be a non-empty string");
        return null;
    }

    /// <summary>
    /// Reads the optional <c>appearance.lighting</c> block (bodies-v1.md §8/§14.10).
    /// </summary>
    private static BodyLighting? ReadLighting(JsonObject json, string appearancePath,
        CodecErrors errors)
    {
        if (json["lighting"] is null)
        {
            return null;
        }
        var path = JoinPath(appearancePath, "lighting");
        // A lighting value that is present but not an object is reported, and no lighting is
        // returned.
        if (json["lighting"] is not JsonObject obj)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        var fallback = BodyLighting.Default;
        var enabled = fallback.Enabled;
        // A missing enabled keeps BodyLighting.Default's flag. A non-boolean value is reported.
        if (obj["enabled"] is not null)
        {
            if (obj["enabled"] is not JsonValue flag || !flag.TryGetValue<bool>(out enabled))
            {
                errors.Add(JoinPath(path, "enabled") + " must be a boolean");
            }
        }
        // Every field falls back to the matching BodyLighting.Default value when its key is
        // absent.
        var lighting = new BodyLighting
        {
            Enabled = enabled,
            Terminator = StrictBool(obj, "terminator", fallback.Terminator,
                path, errors),
            DayLengthSeconds = StrictDouble(obj, "dayLengthSeconds",
                fallback.DayLengthSeconds, path, errors),
            PhaseRad = StrictDouble(obj, "phaseRad", fallback.PhaseRad, path, errors),
            NightBrightness = StrictDouble(obj, "nightBrightness",
                fallback.NightBrightness, path, errors),
            GroundNightBrightness = StrictDouble(obj, "groundNightBrightness",
                fallback.GroundNightBrightness, path, errors),
            TerminatorSoftness = StrictDouble(obj, "terminatorSoftness",
                fallback.TerminatorSoftness, path, errors),
        };
        // Issue returns at most one (key, message) pair. If it finds a problem, the whole section
        // is dropped, so an invalid combination never reaches the appearance.
        if (lighting.Issue() is { } issue)
        {
            errors.Add(JoinPath(path, issue.Item1) + " " + issue.Item2);
            return null;
        }
        return lighting;
    }

    public static string CloudCoverSourceName(CloudCoverSource source)
    {
        // Any source other than Map is written as "generated".
        return source == CloudCoverSource.Map ? "map" : "generated";
    }

    public static string CloudCoverStyleName(CloudCoverStyle style)
    {
        // The reader matches style strings against this lower-cased enum name, so the writer and
        // the reader stay in step automatically.
        return style.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Reads the optional <c>appearance.cloudCover</c> block. A section
    /// that doesn't fully pass returns <b>null</b> with its errors in <paramref name="errors"/>.
    /// </summary>
    private static BodyCloudCover? ReadCloudCover(JsonObject json, string appearancePath,
        CodecErrors errors)
    {
        if (json["cloudCover"] is null)
        {
            return null;
        }
        var path = JoinPath(appearancePath, "cloudCover");
        if (json["cloudCover"] is not JsonObject obj)
        {
            errors.Add(path + " must be an object");
            return null;
        }

        // The error count is noted here so the method can tell whether reading this section added
        // any errors.
        var before = errors.Count;
        var source = CloudCoverSource.Generated;
        if (obj["source"] is not null)
        {
            // Matching is case-insensitive, so "MAP" counts as map. An empty result from
            // LayerString keeps Generated without adding another error here.
            var value = LayerString(obj, "source", "", path, errors);
            if (string.Equals(value, "map", StringComparison.OrdinalIgnoreCase))
            {
                source = CloudCoverSource.Map;
            }
            else if (value.Length > 0
                     && !string.Equals(value, "generated",
                         StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(JoinPath(path, "source")
                           + " must be \"generated\" or \"map\"");
            }
        }

        // Style name strings go back to enum values.
        var style = CloudCoverStyle.Clumps;
        if (obj["style"] is not null)
        {
            var value = LayerString(obj, "style", "", path, errors);
            var matched = false;
            // Every enum value is tried against its lower-cased name. The error text below lists
            // the names by hand and must be kept in step with the enum.
            foreach (var candidate in Enum.GetValues<CloudCoverStyle>())
            {
                if (string.Equals(value, CloudCoverStyleName(candidate),
                        StringComparison.OrdinalIgnoreCase))
                {
                    style = candidate;
                    matched = true;
                    break;
                }
            }
            if (!matched && value.Length > 0)
            {
                errors.Add(JoinPath(path, "style") + " must be one of "
                           + "clumps, deck, swirls, haze, dust, bands, storms");
            }
        }

        // Each field falls back to its literal default when absent. For example, coverage 0.5,
        // opacity 0.85 and visualSpeed 40.
        var cover = new BodyCloudCover
        {
            Source = source,
            MapFile = StrictOptionalString(obj, "mapFile", path, errors),
            Style = style,
            Seed = StrictInt(obj, "seed", 0, path, errors),
            Coverage = StrictDouble(obj, "coverage", 0.5, path, errors),
            TopColor = LayerColor(obj, "topColor", 0xFFFFFFFF, path, errors),
            BaseColor = LayerColor(obj, "baseColor", 0xFFC8D0D8, path, errors),
            Opacity = StrictDouble(obj, "opacity", 0.85, path, errors),
            BandStrength = StrictDouble(obj, "bandStrength", 0, path, errors),
            StormCount = StrictInt(obj, "stormCount", 0, path, errors),
            PolarCaps = StrictDouble(obj, "polarCaps", 0, path, errors),
            SpeedMetresPerSecond = StrictDouble(obj, "speedMetresPerSecond", 10, path, errors),
            VisualSpeed = StrictDouble(obj, "visualSpeed", 40, path, errors),
            Differential = StrictDouble(obj, "differential", 0, path, errors),
            LimbThickening = StrictDouble(obj, "limbThickening", 0.5, path, errors),
            Evolution = StrictDouble(obj, "evolution", 1, path, errors),
            PoleTilt = StrictNullableDouble(obj, "poleTilt", path, errors),
            FadeStartPixels = StrictNullableDouble(obj, "fadeStartPixels", path, errors),
            FadeEndPixels = StrictNullableDouble(obj, "fadeEndPixels", path, errors),
        };
        // If any error was added since the count above, the whole section is dropped, so a partly
        // valid cloud cover is never kept.
        if (errors.Count > before)
        {
            return null;
        }
        // Cross-field checks run only after every field has been read without error. Issue reports
        // a single problem.
        if (cover.Issue() is { } issue)
        {
            errors.Add(JoinPath(path, issue.Item1) + " " + issue.Item2);
            return null;
        }
        return cover;
    }

    /// <summary>
    /// Reads the optional <c>atmosphereGradient</c> backdrop layer
    /// (bodies-v1.md §5.14) — planet-gradients-v1.md.
    /// </summary>
    private static BodyAtmosphereGradient? ReadAtmosphereGradient(JsonObject json,
        string appearancePath, CodecErrors errors)
    {
        if (json["atmosphereGradient"] is null)
        {
            return null;
        }
        var path = JoinPath(appearancePath, "atmosphereGradient");
        // A present but non-object value is reported, the same as for the other object sections.
        if (json["atmosphereGradient"] is not JsonObject obj)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        // The error count is noted here, so an error in any of the three fields discards the
        // gradient before Issue runs.
        var before = errors.Count;
        var gradient = new BodyAtmosphereGradient
        {
            File = StrictOptionalString(obj, "file", path, errors),
            HeightMetres = StrictNullableDouble(obj, "heightMetres", path, errors),
            Opacity = StrictDouble(obj, "opacity", 1, path, errors),
        };
        if (errors.Count > before)
        {
            return null;
        }
        if (gradient.Issue() is { } issue)
        {
            errors.Add(JoinPath(path, issue.Item1) + " " + issue.Item2);
            return null;
        }
        return gradient;
    }

    /// <summary>Emits an atmosphere-gradient section, leaving out default values.</summary>
    private static JsonObject AtmosphereGradientToJson(BodyAtmosphereGradient g)
    {
        // file is always written. heightMetres is written only when set, and opacity only when it
        // differs from the reader's default of 1.
        var obj = new JsonObject { ["file"] = g.File };
        if (g.HeightMetres is { } height)
        {
            obj["heightMetres"] = height;
        }
        if (g.Opacity != 1)
        {
            obj["opacity"] = g.Opacity;
        }
        return obj;
    }
}
