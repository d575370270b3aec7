/*
 * Turns a body's water and terrain definitions into JSON objects, and reads the coast-detail and
 * water distance-map blocks back. The writers emit core keys with fallback values and add optional
 * keys only when they are set, so an absent key reads as unset. The readers collect path-anchored
 * messages in a shared CodecErrors list instead of stopping at the first problem; WaterMapFromJson
 * turns a non-empty list into a ModCodecException. TerrainToJson picks one of three JSON shapes
 * from the terrain kind, and two of them share WriteTerrainOverlay for their layers, features and
 * caves.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using System.Linq;

namespace GarleZa.Core.Bodies;

/// <summary>
/// JSON ⇄ <see cref="BodyDef"/> codec for celestial-body defs.
/// </summary>
public static partial class BodyDefCodec
{
    /// <summary>
    /// Null visual settings are written as fixed fallbacks (SurfaceOpacity null gives 0.75,
    /// DarknessDepthMetres null gives 500.0). A wave length or period of zero or less is replaced
    /// too: WaveLengthMetres -2 is written as 16.0, and WavePeriodSeconds 0 as 2π (about 6.283 s).
    /// So the output never holds a non-positive wave length or period.
    /// </summary>
    private static JsonObject WaterToJson(WaterDef w)
    {
        JsonObject o = new()
        {
            ["surfaceOpacity"] = w.SurfaceOpacity ?? 0.75,
            ["farOpacity"] = w.FarOpacity ?? 1.0,
            ["deepOpacity"] = w.DeepOpacity ?? 0.95,
            ["surfaceVisibilityMetres"] = w.SurfaceVisibilityMetres ?? 1200.0,
            ["deepVisibilityMetres"] = w.DeepVisibilityMetres ?? 300.0,
            ["darknessDepthMetres"] = w.DarknessDepthMetres ?? 500.0,
            ["waveAmplitudeMetres"] = w.WaveAmplitudeMetres,
            ["waveLengthMetres"] = w.WaveLengthMetres > 0 ? w.WaveLengthMetres : 16.0,
            ["wavePeriodSeconds"] = w.WavePeriodSeconds > 0 ? w.WavePeriodSeconds : 2.0 * Math.PI,
            ["coastWidthMetres"] = w.CoastWidthMetres,
            ["seaLevelFraction"] = w.SeaLevelFraction,
            ["surfaceColor"] = ColorHex.Format(w.SurfaceColor),
            ["deepColor"] = ColorHex.Format(w.DeepColor),
            ["surfaceStrokeMetres"] = w.SurfaceStrokeMetres,
            ["density"] = w.Density,
            ["splashdownSpeed"] = w.SplashdownSpeed,
            ["maxDepth"] = w.MaxDepth
        };

        // A deep width of zero or less leaves the key out, so it is treated like an unset width.
        if (w.DeepWidthMetres > 0)
        {
            o["deepWidthMetres"] = w.DeepWidthMetres;
        }

        // Optional keys — emitted only when set (absent key = unset in memory).
        if (w.Liquid is { } liquid)
        {
            // The liquid is stored by its preset id from LiquidPreset.IdOf, not as an embedded
            // object.
            o[WaterLiquidKey] = LiquidPreset.IdOf(liquid);
        }

        if (w.TemperatureK is { } temp)
        {
            o[WaterTemperatureKey] = temp;
        }

        if (w.ViscosityPaS is { } visc)
        {
            o[WaterViscosityKey] = visc;
        }

        if (w.HeatTransferWPerM2K is { } ht)
        {
            o[WaterHeatTransferKey] = ht;
        }

        // An empty harmonics list is written the same way as null, with no key. The components
        // keep their list order.
        if (w.WaveHarmonics is { Count: > 0 } harmonics)
        {
            JsonArray waves = new();
            foreach (WaveComponent wc in harmonics)
            {
                waves.Add(new JsonObject
                {
                    ["amplitudeMetres"] = wc.AmplitudeMetres,
                    ["lengthMetres"] = wc.LengthMetres,
                    ["periodSeconds"] = wc.PeriodSeconds,
                    ["phase"] = wc.Phase
                });
            }

            o["waveHarmonics"] = waves;
        }

        // A distance map takes precedence over the mask-file path; emit only when set.
        if (w.Map is not null)
        {
            o["map"] = WaterMapToJson(w.Map);
        }
        else if (!string.IsNullOrWhiteSpace(w.MapFile))
        {
            // A path that is empty or only whitespace counts as unset, and no key is written.
            o["mapFile"] = w.MapFile;
        }

        // Only true is written; false is expressed by leaving the key out.
        if (w.MapFromGeneratedArt)
        {
            o["mapFromGeneratedArt"] = true;
        }

        if (w.ShoreColor is { } shoreCol)
        {
            o["shoreColor"] = ColorHex.Format(shoreCol);
        }

        // A per-pixel depth map file; emit only when set.
        if (!string.IsNullOrWhiteSpace(w.DepthMapFile))
        {
            o["depthMapFile"] = w.DepthMapFile;
        }

        // Depth-map calibration — emit only when set.
        if (w.DepthAtWhiteMetres is { } dawM)
        {
            o["depthAtWhiteMetres"] = dawM;
        }

        // Shore detail — emit only when the block is set AND non-default.
        if (w.CoastDetail is { } coast && !coast.IsDefault)
        {
            // A default block is left out, and ReadCoastDetail returns null for an absent node. So
            // a default coast block comes back unset when read.
            o["coastDetail"] = CoastDetailToJson(coast);
        }

        return o;
    }

    /// <summary>
    /// Core half of the shore-detail codec: read the <c>coastDetail</c> block from a JSON
    /// node. A wrong type is an error; <c>amplitude</c> falls back to 1.0, <c>roughness</c>
    /// to 0.5, an absent <c>seed</c> leaves it unset, and <c>flatZones</c> defaults to empty.
    /// </summary>
    private static CoastDetailDef? ReadCoastDetail(JsonNode? node, string path, CodecErrors errors)
    {
        // A missing node means the block is absent. That returns null with no error, unlike a node
        // of the wrong type.
        if (node is null)
        {
            return null;
        }

        if (node is not JsonObject o)
        {
            errors.Add($"{path} must be an object");
            return null;
        }

        List<CoastFlatZone> zones = new();
        if (o["flatZones"] is { } zonesNode)
        {
            // A non-array flatZones records an error, but reading goes on with no zones, so the
            // other fields are still checked.
            if (zonesNode is not JsonArray zonesArr)
            {
                errors.Add($"{JoinPath(path, "flatZones")} must be an array");
            }
            else
            {
                for (int i = 0; i < zonesArr.Count; i++)
                {
                    string zp = JoinPath(path, $"flatZones/{i}");
                    // Bad entries are skipped, so the zone list can be shorter than the array. The
                    // error path carries the entry's index.
                    if (zonesArr[i] is not JsonObject zo)
                    {
                        errors.Add($"{zp} must be an object");
                        continue;
                    }

                    // A zone missing angleRad or radiusMetres gets 0 for that value.
                    double angle = StrictDouble(zo, "angleRad", 0d, zp, errors);
                    double radius = StrictDouble(zo, "radiusMetres", 0d, zp, errors);
                    zones.Add(new CoastFlatZone(angle, radius));
                }
            }
        }

        // The seed is read only when the key is present. This keeps an absent seed (null) apart
        // from an explicit seed of 0.
        CoastDetailDef detail = new()
        {
            Amplitude = StrictDouble(o, "amplitude", 1d, path, errors),
            Roughness = StrictDouble(o, "roughness", 0.5, path, errors),
            Seed = o["seed"] is not null ? StrictInt(o, "seed", 0, path, errors) : (int?)null,
            FlatZones = zones.ToArray()
        };

        // A detail that fails IsValid is still returned. Callers must check the error list, not
        // the return value, to know whether the block is usable.
        if (!detail.IsValid(out string reason))
        {
            errors.Add($"{path}: {reason}");
        }

        return detail;
    }

    /// <summary>Core half of the shore-detail codec, writer: the <c>coastDetail</c> JSON
    /// object.</summary>
    public static JsonObject CoastDetailToJson(CoastDetailDef detail)
    {
        // Amplitude and roughness are always written. Seed and flatZones are written only when set
        // or non-empty, which matches the reader's defaults for missing keys.
        JsonObject o = new()
        {
            ["amplitude"] = detail.Amplitude,
            ["roughness"] = detail.Roughness
        };
        if (detail.Seed is { } seed)
        {
            o["seed"] = seed;
        }

        if (detail.FlatZones.Count > 0)
        {
            JsonArray zones = new();
            foreach (CoastFlatZone z in detail.FlatZones)
            {
                zones.Add(new JsonObject
                {
                    ["angleRad"] = z.AngleRad,
                    ["radiusMetres"] = z.RadiusMetres
                });
            }

            o["flatZones"] = zones;
        }

        return o;
    }

    /// <summary>Core half of the distance-map codec, writer: a <see cref="WaterMapDef"/> as
    /// the object embedded under a water body's <c>map</c> key
    /// (<c>{ width, height, distanceRangePixels, encoding, samplesDeflateBase64 }</c>). Emits
    /// every field.</summary>
    public static JsonObject WaterMapToJson(WaterMapDef map) => new()
    {
        ["width"] = map.Width,
        ["height"] = map.Height,
        ["distanceRangePixels"] = map.DistanceRangePixels,
        ["encoding"] = map.Encoding,
        ["samplesDeflateBase64"] = map.SamplesDeflateBase64
    };

    /// <summary>Core half of the distance-map codec, reader: parse and validate a
    /// <see cref="WaterMapDef"/> object (wrong type or invalid map data →
    /// <see cref="ModCodecException"/> with path-anchored reasons).</summary>
    public static WaterMapDef WaterMapFromJson(JsonNode json, string path = "water.map")
    {
        // Errors are collected locally, so this entry point reports them only through the
        // exception.
        CodecErrors errors = new();
        // ReadWaterMap returns null for a null node without an error, so the error is added here.
        // Otherwise a null input would come back as null silently.
        if (json is null)
        {
            errors.Add($"{path} must be a water map object");
        }

        // Every path where ReadWaterMap returns null also adds an error. So the check below throws
        // before a null map could be returned. A map built while a field error was recorded also
        // throws.
        WaterMapDef map = ReadWaterMap(json, path, errors);
        if (errors.IsNotEmpty)
        {
            throw new ModCodecException(errors.ToList());
        }

        return map;
    }

    private static WaterMapDef? ReadWaterMap(JsonNode? node, string path, CodecErrors errors)
    {
        if (node is null)
        {
            return null;
        }

        if (node is not JsonObject o)
        {
            errors.Add($"{path} must be a water map object");
            return null;
        }

        // encoding defaults to linear when absent; when present it must be a non-empty string.
        string encoding = "linear";
        // An absent encoding stays "linear". If the helper yields null for a present key, the
        // value also falls back to "linear".
        if (o["encoding"] is not null)
        {
            var encodingPresent = true;
            encoding = NonEmptyString(o, "encoding", path, errors, ref encodingPresent) ?? "linear";
        }

        WaterMapDef map = new()
        {
            Width = StrictInt(o, "width", 0, path, errors),
            Height = StrictInt(o, "height", 0, path, errors),
            DistanceRangePixels = StrictDouble(o, "distanceRangePixels", 0d, path, errors),
            Encoding = encoding,
            SamplesDeflateBase64 = OptionalNonEmptyString(o, "samplesDeflateBase64") ?? ""
        };

        // Build the map once to validate its payload.
        try
        {
            // Only InvalidDataException is turned into a codec error; any other exception from
            // FromDef goes to the caller.
            _ = WaterMap2D.FromDef(map);
        }
        catch (InvalidDataException ex)
        {
            errors.Add($"{path}: {ex.Message}");
            // An undecodable map is dropped, so callers never receive a def that failed to build.
            return null;
        }

        return map;
    }

    private static JsonObject TerrainToJson(TerrainDef t)
    {
        // The kind is matched case-insensitively, but the constant's own spelling is written back.
        if (string.Equals(t.Kind, BodyDefCodec.SampledRadialTerrainKind, StringComparison.OrdinalIgnoreCase))
        {
            JsonObject sampled = new() { ["kind"] = BodyDefCodec.SampledRadialTerrainKind };
            if (t.MinimumHeightMetres is { } minS)
            {
                sampled["minimumHeightMetres"] = minS;
            }

            // Inline height samples win over a samples file, so at most one of the two keys is
            // written.
            if (t.HeightSamplesMetres is not null)
            {
                sampled["heightSamplesMetres"] = SamplesToJson(t.HeightSamplesMetres);
            }
            else if (!string.IsNullOrWhiteSpace(t.SamplesFile))
            {
                sampled["samplesFile"] = t.SamplesFile;
            }

            // A detail amplitude of 0 is written, but a negative one is left out. Octaves and
            // persistence are written only when positive, and a seed of 0 is left out.
            if (t.DetailAmplitude >= 0)
            {
                sampled["detailAmplitude"] = t.DetailAmplitude;
            }

            if (t.DetailOctaves > 0)
            {
                sampled["detailOctaves"] = t.DetailOctaves;
            }

            if (t.DetailPersistence > 0)
            {
                sampled["detailPersistence"] = t.DetailPersistence;
            }

            if (t.Seed != 0)
            {
                sampled["seed"] = t.Seed;
            }

            if (t.FreeTracks is { Count: > 0 } free)
            {
                JsonArray ftArr = new();
                foreach (FreeTrackDef ft in free)
                {
                    ftArr.Add(new JsonObject
                    {
                        ["id"] = ft.Id,
                        ["thetaStartRad"] = ft.ThetaStartRad,
                        ["thetaStepRad"] = ft.ThetaStepRad,
                        ["floorHeightsMetres"] = SamplesToJson(ft.FloorHeightsMetres),
                        ["roofHeightsMetres"] = SamplesToJson(ft.RoofHeightsMetres)
                    });
                }

                sampled["freeTracks"] = ftArr;
            }

            // The six core mask fields are always written. The three chain-smoothing values below
            // are added only when they are non-null.
            if (t.MaterialMask is { } mask)
            {
                JsonObject maskNode = new()
                {
                    ["width"] = mask.Width,
                    ["height"] = mask.Height,
                    ["metresPerPixel"] = mask.MetresPerPixel,
                    ["originPixelX"] = mask.OriginPixelX,
                    ["originPixelY"] = mask.OriginPixelY,
                    ["densityDeflateBase64"] = mask.DensityDeflateBase64
                };

                // Chain smoothing opts — emitted only when set.
                if (mask.ChainSmoothingPixels is { } cs)
                {
                    maskNode["chainSmoothingPixels"] = cs;
                }

                if (mask.ChainMaxDeviationPixels is { } md)
                {
                    maskNode["chainMaxDeviationPixels"] = md;
                }

                if (mask.ChainVertexSpacingPixels is { } vs)
                {
                    maskNode["chainVertexSpacingPixels"] = vs;
                }

                sampled["materialMask"] = maskNode;
            }

            // Layers overlay + caves: emitted only when present.
            WriteTerrainOverlay(sampled, t);
            return sampled;
        }

        if (string.Equals(t.Kind, "layers", StringComparison.OrdinalIgnoreCase))
        {
            // The layers key is always written here, with a null list becoming an empty array.
            // Features and caves are handled inline rather than through WriteTerrainOverlay.
            JsonObject layers = new()
            {
                ["kind"] = "layers",
                ["layers"] = TerrainLayersToJson(t.Layers ?? Array.Empty<TerrainLayerDef>())
            };
            if (t.Features is { Count: > 0 } feats)
            {
                layers["features"] = TerrainFeaturesToJson(feats);
            }

            if (t.Caves is { Count: > 0 } lcaves)
            {
                layers["caves"] = TerrainCavesToJson(lcaves);
            }

            if (t.MinimumHeightMetres is { } minL)
            {
                layers["minimumHeightMetres"] = minL;
            }

            return layers;
        }

        // Any other kind is written as noise terrain.
        JsonObject o = new()
        {
            ["amplitudeFraction"] = t.AmplitudeFraction,
            ["baseFrequency"] = t.BaseFrequency,
            ["octaves"] = t.Octaves,
            ["persistence"] = t.Persistence,
            ["seed"] = t.Seed,
            ["lacunarity"] = t.Lacunarity,
            ["ridgeFactor"] = t.RidgeFactor,
            ["sharpness"] = t.Sharpness,
            ["warpStrength"] = t.WarpStrength
        };

        if (t.MinimumHeightMetres is { } min)
        {
            o["minimumHeightMetres"] = min;
        }

        // With layers or features, the noise terrain names its kind and carries the overlay.
        if ((t.Layers is { Count: > 0 } || t.Features is { Count: > 0 }))
        {
            // WriteTerrainOverlay also writes caves, so this early return already covers them and
            // skips the caves-only branch below.
            o["kind"] = "noise";
            WriteTerrainOverlay(o, t);
            return o;
        }

        if (t.Caves is { Count: > 0 } caves)
        {
            o["caves"] = TerrainCavesToJson(caves);
        }

        return o;
    }

    /// <summary>Write the overlay keys (<c>layers</c>/<c>features</c>/<c>caves</c>)
    /// when present. Absent keys = no overlay.</summary>
    private static void WriteTerrainOverlay(JsonObject terrain, TerrainDef t)
    {
        // Each list is written only when it is non-empty, so an empty list and a null list give
        // the same JSON.
        if (t.Layers is { Count: > 0 } layers)
        {
            terrain["layers"] = TerrainLayersToJson(layers);
        }

        if (t.Features is { Count: > 0 } feats)
        {
            terrain["features"] = TerrainFeaturesToJson(feats);
        }

        if (t.Caves is { Count: > 0 } caves)
        {
            terrain["caves"] = TerrainCavesToJson(caves);
        }
    }

    /// <summary>
    /// Copies the numbers in list order, one array element each; an empty list gives an empty
    /// array.
    /// </summary>
    private static JsonArray SamplesToJson(IReadOnlyList<double> samples)
    {
        JsonArray arr = new();
        foreach (double d in samples)
        {
            arr.Add(d);
        }

        return arr;
    }
}
