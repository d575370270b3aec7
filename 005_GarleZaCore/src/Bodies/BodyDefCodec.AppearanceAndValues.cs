/*
 * Builds the JSON form of a body's appearance, writing the required fields in every case and
 * adding each optional block or value only when it is set or differs from its default. It also
 * holds the value readers that decoding uses. The strict readers record a message under a
 * slash-joined path in CodecErrors, and some also clear a shared ok flag. The tolerant readers
 * fall back to a default without recording anything. All numeric reads pass through TryReadNumber
 * and then IsSaneAuthoredValue, which turns away NaN, infinity and any magnitude above
 * MaxAbsAuthoredValue.
 */
using System;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Bodies;

public static partial class BodyDefCodec
{
    // ---- encode -------------------------------------------------------------------------------

    private static JsonObject AppearanceToJson(BodyAppearance a)
    {
        // These keys are written on every call. Each optional part below is added only when its
        // nullable property holds a value, so a missing key in the output means that property was
        // null.
        JsonObject json = new()
        {
            ["oceanColor"] = ColorHex.Format(a.OceanColor),
            ["surfaceColor"] = ColorHex.Format(a.SurfaceColor),
            ["surfaceStrokeMetres"] = a.SurfaceStrokeMetres,
            ["atmosphereColor"] = ColorHex.Format(a.AtmosphereColor),
            ["atmosphereThickness"] = a.AtmosphereThickness,
            ["limbShading"] = new JsonObject
            {
                ["enabled"] = a.LimbShading.Enabled,
                ["strength"] = a.LimbShading.Strength,
                ["width"] = a.LimbShading.Width,
                ["softness"] = a.LimbShading.Softness,
                ["fadeStart"] = a.LimbShading.FadeStart,
                ["fadeEnd"] = a.LimbShading.FadeEnd,
            },
        };
        // The non-null assertion holds because limbShading was just set to a new object in the
        // initializer above. The nested color key is added only when the limb shading carries its
        // own color.
        if (a.LimbShading.Color is uint shadeColor) json["limbShading"]!["color"] = ColorHex.Format(shadeColor);
        if (a.InteriorColor is uint interior) json["interiorColor"] = ColorHex.Format(interior);
        if (a.SkyColor is uint skyColor) json["skyColor"] = ColorHex.Format(skyColor);
        if (a.SkyGradient is { } gradient)
        {
            var stops = new JsonArray();
            // Before formatting, each stop color is ORed with 0xFF000000u, which sets its top byte
            // to full whatever the stored stop holds. For example, 0x00336699 is written as the
            // color for 0xFF336699.
            foreach (var stop in gradient)
                AotJson.Add(stops, new JsonObject
                {
                    ["altitudeMetres"] = stop.AltitudeMetres,
                    ["color"] = ColorHex.Format(stop.Color | 0xFF000000u),
                });
            json["skyGradient"] = stops;
        }
        if (a.Picture is { } picture) json["picture"] = PictureToJson(picture);
        if (a.GeneratedArt is { } generatedArt) json["generatedArt"] = GeneratedArtToJson(generatedArt);
        if (a.SurfaceTexture is not null) json["surfaceTexture"] = SurfaceTextureToJson(a.SurfaceTexture);
        if (a.Star is { } star) json["star"] = StarToJson(star);
        if (a.Rings is not null) json["rings"] = RingsToJson(a.Rings);
        if (a.SurfacePlumes is { } plumes) json["surfacePlumes"] = PlumesToJson(plumes);
        if (a.AtmosphereVisuals is { } visuals)
        {
            var clouds = new JsonArray();
            // Some keys differ from the property names: SpanMetres is written as thicknessMetres
            // and Color as topColor. A reader must use the JSON names.
            foreach (var layer in visuals.CloudLayers)
                AotJson.Add(clouds, new JsonObject
                {
                    ["id"] = layer.Id,
                    ["style"] = layer.Style,
                    ["altitudeMetres"] = layer.AltitudeMetres,
                    ["thicknessMetres"] = layer.SpanMetres,
                    ["featureWidthMetres"] = layer.FeatureWidthMetres,
                    ["featureHeightMetres"] = layer.FeatureHeightMetres,
                    ["coverage"] = layer.Coverage,
                    ["clustering"] = layer.Clustering,
                    ["topColor"] = ColorHex.Format(layer.Color),
                    ["baseColor"] = ColorHex.Format(layer.BaseColor),
                    ["opacity"] = layer.Opacity,
                    ["windMetresPerSecond"] = layer.WindMetresPerSecond,
                    ["evolution"] = layer.Evolution,
                    ["turbulence"] = layer.Turbulence,
                    ["latitudeCentreRad"] = layer.LatitudeCentreRad,
                    ["latitudeSpreadRad"] = layer.LatitudeSpreadRad,
                    ["minCameraZoom"] = layer.MinCameraZoom,
                });
            var haze = new JsonArray();
            foreach (var hz in visuals.HazeLayers)
                AotJson.Add(haze, new JsonObject
                {
                    ["id"] = hz.Id,
                    ["baseAltitudeMetres"] = hz.BaseAltitudeMetres,
                    ["topAltitudeMetres"] = hz.TopAltitudeMetres,
                    ["color"] = ColorHex.Format(hz.Color),
                    ["opacity"] = hz.Opacity,
                    ["grain"] = hz.Grain,
                    ["windMetresPerSecond"] = hz.WindMetresPerSecond,
                });
            // Empty cloud or haze lists are left out. The atmosphereVisuals object itself is still
            // written even when both lists are empty, so an empty object marks the block as
            // present.
            var visuals1 = new JsonObject();
            if (clouds.Count > 0) visuals1["cloudLayers"] = clouds;
            if (haze.Count > 0) visuals1["hazeLayers"] = haze;
            json["atmosphereVisuals"] = visuals1;
        }
        if (a.Rocks is { } rocks)
        {
            var rockm = new JsonObject
            {
                ["density"] = rocks.Density,
                ["minSizeMetres"] = rocks.MinSizeMetres,
                ["maxSizeMetres"] = rocks.MaxSizeMetres,
                ["sizeBias"] = rocks.SizeBias,
                ["maxTiltRad"] = rocks.MaxTiltRad,
                ["alpha"] = rocks.Alpha,
            };
            if (rocks.Tint is uint tint) rockm["tint"] = ColorHex.Format(tint);
            // A seed of 0 is not written, so a zero seed and a missing seed produce the same JSON.
            if (rocks.Seed != 0) rockm["seed"] = rocks.Seed;
            json["rocks"] = rockm;
        }
        if (a.GroundColor is uint ground) json["groundColor"] = ColorHex.Format(ground);
        // Ground brightness and fog strength are written only when they differ from 1. The
        // comparison is exact, so a value like 1.0000001 is still written.
        if (a.GroundBrightness != 1) json["groundBrightness"] = a.GroundBrightness;
        if (a.FogStrength != 1) json["fogStrength"] = a.FogStrength;
        if (a.Lighting is { } lighting) json["lighting"] = LightingToJson(lighting);
        if (a.CloudCover is { } cover) json["cloudCover"] = CloudCoverToJson(cover);
        if (a.AtmosphereGradient is { } gradientStops) json["atmosphereGradient"] = AtmosphereGradientToJson(gradientStops);
        return json;
    }

    /// <summary>
    /// Always writes texture, rotation, cutout, maximum flight radius and mapping. The remaining
    /// keys appear only when they differ from their defaults.
    /// </summary>
    private static JsonObject PictureToJson(BodyPicture p)
    {
        JsonObject json = new()
        {
            ["texture"] = p.Texture,
            ["rotationRad"] = p.RotationRad,
            ["cutout"] = p.Cutout,
            ["maxFlightRadiusPixels"] = p.MaxFlightRadiusPixels,
            ["mapping"] = p.Mapping,
        };
        if (p.MapGlowAspect != 1) json["mapGlowAspect"] = p.MapGlowAspect;
        // uint.MaxValue is the tint that leaves the key out. Any other tint, even a fully opaque
        // white with a different byte pattern, is written.
        if (p.Tint != uint.MaxValue) json["tint"] = ColorHex.Format(p.Tint);
        // The two fade distances are written only together with a surface texture path. A blank or
        // whitespace-only path drops all three keys.
        if (!string.IsNullOrWhiteSpace(p.SurfaceTexture))
        {
            json["surfaceTexture"] = p.SurfaceTexture;
            json["surfaceFadeStartPixels"] = p.SurfaceFadeStartPixels;
            json["surfaceFadeEndPixels"] = p.SurfaceFadeEndPixels;
        }
        if (!string.IsNullOrWhiteSpace(p.HeightMap)) json["heightMap"] = p.HeightMap;
        if (p.ReliefStrength != 1) json["reliefStrength"] = p.ReliefStrength;
        // The relief format is written only when the relief holds normals. Otherwise the key is
        // absent whatever ReliefFormat contains.
        if (p.ReliefHoldsNormals) json["reliefFormat"] = p.ReliefFormat;
        return json;
    }

    /// <summary>Encodes a rings block. Values left at their defaults are omitted; the band
    /// layers are always written.</summary>
    public static JsonObject RingsToJson(BodyRings r)
    {
        // Tilt is rounded to 4 decimal places before writing, so 26.7300001 is stored as 26.73.
        // Tilt is the only ring key written unconditionally apart from layers.
        JsonObject json = new()
        {
            ["tiltDeg"] = Math.Round(r.TiltDeg, 4),
        };
        if (r.RotationDeg != 0) json["rotationDeg"] = r.RotationDeg;
        if (r.InnerRadiusFraction is double inner) json["innerRadius"] = inner;
        if (r.OuterRadiusFraction is double outer) json["outerRadius"] = outer;
        if (r.Opacity != 1) json["opacity"] = r.Opacity;
        if (r.HasProfileFile) json["profileFile"] = r.ProfileFile;
        // Detail and shadow strength are left out only at exactly 0.5 and 0.85. Double equality is
        // exact, so any computed value slightly off those numbers is written.
        if (r.Detail != 0.5) json["detail"] = r.Detail;
        if (r.ShadowStrength != 0.85) json["shadowStrength"] = r.ShadowStrength;
        if (r.Seed != 0) json["seed"] = r.Seed;
        if (r.FadeStartPixels is double fadeStart) json["fadeStartPixels"] = fadeStart;
        if (r.FadeEndPixels is double fadeEnd) json["fadeEndPixels"] = fadeEnd;
        if (r.DustDisk) json["dustDisk"] = true;
        var bands = new JsonArray();
        foreach (var band in r.Bands)
        {
            // Band Alpha is written under the key opacity, rounded to 4 decimals. Bands are
            // written in the order the collection yields them, and an empty Bands still writes an
            // empty layers array.
            JsonObject bandJson = new()
            {
                ["inner"] = band.InnerRadiusFraction,
                ["outer"] = band.OuterRadiusFraction,
                ["color"] = ColorHex.Format(band.Color),
                ["opacity"] = Math.Round(band.Alpha, 4),
            };
            // Ringlets defaults to 0.35 and ringlet scale to 1; either is written only when it
            // differs.
            if (band.Ringlets != 0.35) bandJson["ringlets"] = band.Ringlets;
            if (band.RingletScale != 1) bandJson["ringletScale"] = band.RingletScale;
            if (band.Seed != 0) bandJson["seed"] = band.Seed;
            AotJson.Add(bands, bandJson);
        }
        json["layers"] = bands;
        return json;
    }

    /// <summary>
    /// Every surface texture field is written, with no defaults omitted.
    /// </summary>
    private static JsonObject SurfaceTextureToJson(BodySurfaceTexture s) => new()
    {
        ["style"] = s.Style,
        ["depthMetres"] = s.DepthMetres,
        ["tileWidthMetres"] = s.TileWidthMetres,
        ["minCameraZoom"] = s.MinCameraZoom,
        ["baseColor"] = ColorHex.Format(s.BaseColor),
        ["alpha"] = s.Alpha,
    };

    // Read a color key from an object, or keep the fallback if absent/malformed.
    private static uint ReadColor(JsonObject json, string key, uint fallback)
        => json[key] is { } n && TryParseColor(n, out uint c) ? c : fallback;

    // Strict color read: a missing or malformed key is an error, not a silent default.
    private static uint RequiredColor(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        // On failure the reader returns 0 and sets ok to false. Callers must check ok, because 0
        // is also a valid color value.
        if (json[key] is not { } n)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return 0;
        }
        if (!TryParseColor(n, out uint c))
        {
            errors.Add(JoinPath(path, key) + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
            ok = false;
            return 0;
        }
        return c;
    }

    /// <summary>
    /// Unlike RequiredColor, a malformed value is treated the same as a missing one: both give
    /// null, and no error is recorded.
    /// </summary>
    private static uint? OptionalColor(JsonObject json, string key)
    {
        JsonNode? n = json[key];
        return n is not null && TryParseColor(n, out uint c) ? c : null;
    }

    private static bool TryParseColor(JsonNode node, out uint color)
    {
        return ColorHex.TryParse(node, out color);
    }

    // A required non-empty string (texture path, identifier): missing, null, or empty is an error.
    private static string? NonEmptyString(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        if (json[key] is not { } n)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return null;
        }
        // Objects, arrays, non-string values and the empty string are all rejected here. A
        // whitespace-only string such as " " passes, because only IsNullOrEmpty is checked.
        if (n is not JsonValue v || !v.TryGetValue(out string? s) || string.IsNullOrEmpty(s))
        {
            errors.Add(JoinPath(path, key) + " must be a non-empty string");
            ok = false;
            return null;
        }
        return s;
    }

    /// <summary>
    /// Never records an error. A non-string value makes GetValue throw, and the catch turns that
    /// into null, the same result as an absent key or an empty string.
    /// </summary>
    private static string? OptionalNonEmptyString(JsonObject json, string key)
    {
        JsonNode? n = json[key];
        if (n is null) return null;
        try
        {
            string s = n.GetValue<string>();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    // A double that must be strictly positive (a zoom threshold, width, span, count…).
    private static double PositiveDouble(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        // The range check runs only while ok is still true. Because ok is shared with earlier
        // reads, once any of those has failed, a value of 0 or below adds no second message here.
        double v = ReadDoubleOrFail(json, key, path, errors, ref ok);
        if (ok && v <= 0) { errors.Add($"{JoinPath(path, key)} must be > 0; got {v}"); ok = false; }
        return v;
    }

    // A double that must be 0 or above.
    private static double NonNegativeDouble(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        double v = ReadDoubleOrFail(json, key, path, errors, ref ok);
        if (ok && v < 0) { errors.Add($"{JoinPath(path, key)} must be ≥ 0; got {v}"); ok = false; }
        return v;
    }

    /// <summary>
    /// The checks run in order: presence, then numeric type, then finite and within
    /// MaxAbsAuthoredValue. Each failure adds one message, sets ok to false and returns 0.
    /// </summary>
    private static double ReadDoubleOrFail(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        if (json[key] is not { } n)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return 0;
        }
        if (n is not JsonValue v || !TryReadNumber(v, out double d))
        {
            errors.Add(JoinPath(path, key) + " must be a number");
            ok = false;
            return 0;
        }
        if (!IsSaneAuthoredValue(d))
        {
            errors.Add($"{JoinPath(path, key)} must be a finite in-range number; got {d}");
            ok = false;
            return 0;
        }
        return d;
    }

    // Missing key → fallback; present-but-wrong-type → recorded error + fallback.
    private static double StrictDouble(JsonObject json, string key, double fallback, string path, CodecErrors errors)
    {
        // The JsonObject indexer gives null both for an absent key and for an explicit JSON null,
        // so soiRadiusKm: null takes the fallback just as a missing key does. Unlike
        // ReadDoubleOrFail, this reader has no ok flag and only records the message.
        if (json[key] is null) return fallback;
        if (json[key] is JsonValue jv && TryReadDouble(jv, out double v)) return v;
        errors.Add(JoinPath(path, key) + " must be a finite number within the authored magnitude limit");
        return fallback;
    }

    private static bool StrictBool(JsonObject json, string key, bool fallback, string path, CodecErrors errors)
    {
        if (json[key] is null) return fallback;
        if (json[key] is JsonValue jv && jv.TryGetValue(out bool v)) return v;
        errors.Add(JoinPath(path, key) + " must be true or false");
        return fallback;
    }

    private static int StrictInt(JsonObject json, string key, int fallback, string path, CodecErrors errors)
    {
        if (json[key] is null) return fallback;
        if (json[key] is JsonValue jv)
        {
            // A whole-valued double is also accepted. For example, 3.0 gives 3, while 3.5 or 3e10
            // records an error and returns the fallback.
            if (jv.TryGetValue(out int v)) return v;
            if (TryReadDouble(jv, out double d) && d >= int.MinValue && d <= int.MaxValue && Math.Truncate(d) == d)
                return (int)d;
        }
        errors.Add(JoinPath(path, key) + " must be a 32-bit integer");
        return fallback;
    }

    // The patched sphere of influence. Strict, and only valid on a body that orbits a parent.
    private static double? ReadSoiRadiusKm(JsonObject json, string path, CodecErrors errors)
    {
        // The value is returned even when it is invalid, with the messages already recorded. A
        // non-numeric entry makes StrictDouble return 0, which then also fails the range check, so
        // that case produces two messages. A valid value lies strictly between 0 and 1e12.
        if (json["soiRadiusKm"] is null) return null;
        double km = StrictDouble(json, "soiRadiusKm", 0, path, errors);
        if (km <= 0 || km >= 1e12)
            errors.Add(JoinPath(path, "soiRadiusKm") +
                       " must be a positive distance in kilometers (leave it out to follow the body's mass and orbit)");
        // The body counts as orbiting only when parentId is a non-blank string. A missing key, a
        // number or "  " all count as a central body here.
        if (json["parentId"] is not JsonValue parentValue
            || !parentValue.TryGetValue(out string? parent)
            || string.IsNullOrWhiteSpace(parent))
            errors.Add(JoinPath(path, "soiRadiusKm") +
                       " belongs on a body that orbits another, not on a system's central body");
        return km;
    }

    private static double? ReadStellarSoi(JsonObject json, string path, CodecErrors errors)
    {
        if (json["stellarSoiLightYears"] is null) return null;
        double ly = StrictDouble(json, "stellarSoiLightYears", 0, path, errors);
        (double low, double high) = StarSystemLayerCodec.SoiRangeLightYears;
        if (ly < low || ly > high)
            errors.Add(JoinPath(path, "stellarSoiLightYears") +
                       $" must be from {low:G3} to {high:G3} (light-years; leave it out to follow the star's mass)");
        if (json["parentId"] is JsonValue parentValue
            && parentValue.TryGetValue(out string? parent)
            && !string.IsNullOrWhiteSpace(parent))
            errors.Add(JoinPath(path, "stellarSoiLightYears") +
                       " belongs on the body at the center of its system, not on one that orbits another");
        return ly;
    }

    private static double? ReadLuminosity(JsonObject json, bool barycenter, string path, CodecErrors errors)
    {
        if (json["luminosity"] is null) return null;
        // A negative value and the barycenter case each add their own message, so a negative
        // luminosity on a barycenter records two errors. The value is returned either way.
        double luminosity = StrictDouble(json, "luminosity", 0, path, errors);
        if (luminosity < 0)
            errors.Add(JoinPath(path, "luminosity") + " must be zero or more (solar luminosities, the Sun = 1)");
        if (barycenter)
            errors.Add(JoinPath(path, "luminosity") +
                       " cannot be set on a barycenter: give each member star its own");
        return luminosity;
    }

    /// <summary>
    /// A present but malformed value records an error and yields 0, not null. Only an absent key or
    /// JSON null gives null.
    /// </summary>
    private static double? StrictNullableDouble(JsonObject json, string key, string path, CodecErrors errors)
        => json[key] is not null ? StrictDouble(json, key, 0, path, errors) : null;

    /// <summary>
    /// This is the silent counterpart of StrictDouble. A wrong type, NaN or an over-limit value
    /// just returns the fallback.
    /// </summary>
    private static double OptionalDouble(JsonObject json, string key, double fallback) =>
        json[key] is JsonValue jv && TryReadDouble(jv, out double d) ? d : fallback;

    /// <summary>
    /// Treats NaN and both infinities as not sane. The magnitude test is symmetric, so
    /// -MaxAbsAuthoredValue and +MaxAbsAuthoredValue both pass.
    /// </summary>
    private static bool IsSaneAuthoredValue(double v) =>
        !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) <= MaxAbsAuthoredValue;

    /// <summary>Reads <paramref name="v"/> as a finite number within the authored magnitude
    /// limit; NaN, infinity, and out-of-range values are rejected.</summary>
    internal static bool TryReadDouble(JsonValue v, out double result)
        => TryReadNumber(v, out result) && IsSaneAuthoredValue(result);

    /// <summary>
    /// Double is tried first. The later attempts cover JsonValues that hold another numeric type.
    /// Decimal is cast to double, which can round values with more significant digits than a double
    /// holds.
    /// </summary>
    private static bool TryReadNumber(JsonValue v, out double result)
    {
        if (v.TryGetValue(out double d)) { result = d; return true; }
        if (v.TryGetValue(out float f)) { result = f; return true; }
        if (v.TryGetValue(out long l)) { result = l; return true; }
        if (v.TryGetValue(out int i)) { result = i; return true; }
        if (v.TryGetValue(out decimal m)) { result = (double)m; return true; }
        result = 0;
        return false;
    }

    /// <summary>
    /// Any non-value node, such as an object, array or null, returns the fallback without an error.
    /// </summary>
    private static int OptionalInt(JsonObject json, string key, int fallback)
    {
        if (json[key] is not JsonValue jv) return fallback;
        if (jv.TryGetValue(out int i)) return i;
        // Tolerant read: a whole number is still "an int" to the user. Fractional or
        // out-of-range values keep their fallback. (The strict path uses StrictInt instead.)
        return TryReadDouble(jv, out double d) && d >= int.MinValue && d <= int.MaxValue && Math.Truncate(d) == d
            ? (int)d
            : fallback;
    }

    /// <summary>
    /// GetValue&lt;bool&gt; throws for anything that is not a JSON boolean, so the string "true" or
    /// the number 1 returns the fallback.
    /// </summary>
    private static bool OptionalBool(JsonObject json, string key, bool fallback)
    {
        JsonNode? n = json[key];
        if (n is null) return fallback;
        try { return n.GetValue<bool>(); }
        catch { return fallback; }
    }

    // First key when the parent path is empty, otherwise path + "/" + key.
    private static string JoinPath(string path, string key) =>
        !string.IsNullOrEmpty(path) ? path + "/" + key : key;

    /// <summary>
    /// The path is built before the type check, yet a surfacePlumes value that is not an object
    /// returns null without recording anything. Only an object reaches ReadPlumesObject, under a
    /// path such as "appearance/surfacePlumes".
    /// </summary>
    private static BodySurfacePlumes? ReadPlumes(JsonObject json, string appearancePath, CodecErrors errors)
    {
        if (json["surfacePlumes"] is null) return null;
        string path = JoinPath(appearancePath, "surfacePlumes");
        if (json["surfacePlumes"] is not JsonObject plumes) return null;
        return ReadPlumesObject(plumes, path, errors);
    }
}
