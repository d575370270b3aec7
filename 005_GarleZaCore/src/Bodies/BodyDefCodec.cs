/*
 * Converts body definitions between JSON trees and BodyDef values, and prepares the JSON before it
 * is read. Reading runs Read in stages. It first checks identity, size and orbit, stopping early
 * on failure. Then it reads each optional section, and finally it checks the built BodyDef as a
 * whole. ReadChecked adds a colour pass over the whole tree; FromJson turns any collected issue
 * into an exception, while TryFromJson leaves issues in the caller's collection. MergeBodyOverride
 * and ResolveSidecarRefs rewrite the raw JSON: the first merges a patch into a fresh tree, the
 * second inlines referenced files into the object it is given. ToJson writes a BodyDef back out,
 * leaving absent optional sections out.
 */
using System;
using System.Text.Json.Nodes;

using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Moves a <see cref="BodyDef"/> to and from its JSON form, merges a body-override patch onto
/// the body it replaces, and inlines sidecar files a body refers to. Reading collects every
/// issue into a <see cref="CodecErrors"/>.
/// </summary>
public static partial class BodyDefCodec
{
    /// <summary>
    /// Terrain kind that sidecar resolution writes whenever it inlines height samples from a file,
    /// replacing any authored kind.
    /// </summary>
    public const string SampledRadialTerrainKind = "sampledRadial";

    /// <summary>
    /// Member and value spellings for an atmosphere's compact scaling mode and for a water body's
    /// liquid properties; the water keys carry their units in the name (kelvin, pascal-seconds,
    /// watts per square metre per kelvin).
    /// </summary>
    public const string AtmosphereCompactScalingKey = "compactScaling";
    public const string AtmosphereCompactScalingAuto = "auto";
    public const string AtmosphereCompactScalingPlayable = "playable";
    public const string AtmosphereCompactScalingProportional = "proportional";
    public const string WaterLiquidKey = "liquid";
    public const string WaterTemperatureKey = "temperatureK";
    public const string WaterViscosityKey = "viscosityPaS";
    public const string WaterHeatTransferKey = "heatTransferWPerM2K";

    /// <summary>
    /// Suffix for issue messages. It starts with its own period so it can follow a sentence that
    /// has none.
    /// </summary>
    private const string RaiseTopHint = ". Raise the atmosphere top to make it taller (this also moves where air drag and heating end).";
    /// <summary>
    /// Bounds on authored values: the largest magnitude of a number, the longest plume name, the
    /// longest ramp in seconds, the largest strength and size variation fractions, and the smallest
    /// active fraction.
    /// </summary>
    private const double MaxAbsAuthoredValue = 1e30;
    private const int MaxPlumeNameLength = 40;
    private const double MaxRampSeconds = 1e6;
    private const double MaxStrengthVariation = 0.9;
    private const double MaxSizeVariation = 0.9;
    private const double MinActiveFraction = 0.01;

    /// <summary>
    /// Uses a fresh CodecErrors, so any issue, colour issues included, ends in a ModCodecException
    /// that carries the whole list rather than a partial body.
    /// </summary>
    public static BodyDef? FromJson(JsonObject json, string path = "")
    {
        var errors = new CodecErrors();
        var def = ReadChecked(json, path, errors);
        if (errors.IsNotEmpty)
            throw new ModCodecException(errors.ToList());
        return def;
    }

    /// <summary>
    /// Appends to the caller's collection. Read tests the whole collection for emptiness, so issues
    /// already in errors before the call make it return null; pass an empty collection to judge
    /// each body on its own.
    /// </summary>
    public static BodyDef? TryFromJson(JsonObject json, string path, CodecErrors errors)
        => ReadChecked(json, path, errors);

    /// <summary>
    /// <see cref="Read"/>, plus one pass checking every colour value in the document; the body
    /// is rejected when that pass adds an issue.
    /// </summary>
    private static BodyDef? ReadChecked(JsonObject json, string path, CodecErrors errors)
    {
        var def = Read(json, path, errors);
        // Takes a count snapshot, so only issues that ValidateColors itself adds reject the body
        // here. The pass still runs when Read failed, so one call reports both kinds of problem.
        int beforeColors = errors.Count;
        ValidateColors(json, path, errors);
        return errors.Count > beforeColors ? null : def;
    }

    /// <param name="relative">
    /// The relative path of <paramref name="node"/> (empty at the document root).
    /// </param>
    private static void ValidateColors(JsonNode? node, string path, CodecErrors errors,
        string relative = "")
    {
        if (node is JsonObject obj)
        {
            foreach (var (key, child) in obj)
            {
                var childPath = JoinPath(path, key);
                // Slash-joined key path from the document root, without the caller's prefix, for
                // example appearance/plumeColor or layers[2]/tint. AlreadyReported matches against
                // this form.
                string childRelative = relative.Length == 0 ? key : relative + "/" + key;
                // Only scalar values are checked. A colour key that holds an object or array falls
                // through to the recursion below, and its contents are checked by their own keys.
                if (child is JsonValue && IsColorKey(key) &&
                    !ColorHex.TryParse(child, out _))
                {
                    // skipped when an earlier issue already names this exact member
                    if (!AlreadyReported(errors, childRelative))
                        errors.Add($"{childPath} must be {"a color \"#RRGGBB\" or \"#RRGGBBAA\""}; got {child.ToJsonString()}");
                    continue;
                }
                ValidateColors(child, childPath, errors, childRelative);
            }
        }
        else if (node is JsonArray arr)
        {
            // The index is added to both paths, so a nested member reads as items[2]/color in the
            // relative form.
            for (int i = 0; i < arr.Count; i++)
                ValidateColors(arr[i], $"{path}[{i}]", errors, $"{relative}[{i}]");
        }
    }

    /// <summary>
    /// A key the codec treats as an RGBA colour: <c>color</c>/<c>tint</c> and every camelCase
    /// compound ending with <c>Color</c> (<c>plumeColor</c>, <c>labelColor</c>, ...).
    /// </summary>
    private static bool IsColorKey(string key)
        => key == "color" || key == "tint" || key.EndsWith("Color", StringComparison.Ordinal);

    /// <summary>True when an earlier issue already names <paramref name="relative"/>.</summary>
    private static bool AlreadyReported(CodecErrors errors, string relative)
    {
        // The match is textual. An issue counts when it begins with the relative path plus a
        // space, or contains the path right after a slash and before a space. The trailing space
        // keeps appearance/tint from matching appearance/tintStrength. Each bad colour rescans
        // every issue.
        foreach (string issue in errors.ToList())
        {
            if (issue.StartsWith(relative + " ", StringComparison.Ordinal) ||
                issue.Contains('/' + relative + " ", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Recursive merge: nested objects merge, scalars and arrays in <paramref name="patch"/>
    /// replace the base's value outright, base keys the patch doesn't mention survive
    /// unchanged. Returns a fresh tree; neither input is touched.
    /// </summary>
    public static JsonObject MergeBodyOverride(JsonObject baseJson, JsonObject patch)
    {
        // Merges first. The steps below read the original inputs to decide and edit only the
        // merged clone.
        var merged = DeepMerge(baseJson, patch);

        // A changed `radius` scales the base's terrain feature and layer sizes by new/old,
        // unless the patch re-supplies those arrays itself.
        if (patch["radius"] is JsonValue { } radiusPatch &&
            baseJson["radius"] is JsonValue { } radiusBase &&
            radiusPatch.TryGetValue<double>(out double newRadius) &&
            radiusBase.TryGetValue<double>(out double oldRadius) &&
            newRadius > 0 && oldRadius > 0 && newRadius != oldRadius &&
            merged["terrain"] is JsonObject terrain)
        {
            // For example, a radius of 600000 patched to 300000 gives a ratio of 0.5, so a feature
            // 2000 m wide becomes 1000 m wide. Nothing is scaled unless both radii read as
            // positive numbers that differ and the merged terrain is an object.
            double ratio = newRadius / oldRadius;
            // Rewrites only members that read as doubles; a missing or non-numeric size is left as
            // it is.
            void Scale(JsonObject item, string key)
            {
                if (item[key] is JsonValue value && value.TryGetValue<double>(out double v))
                    item[key] = v * ratio;
            }
            // DeepMerge replaces arrays outright, so a patch that supplies its own features
            // already carries sizes for the new radius; scaling them again would apply the ratio
            // twice.
            if (patch["terrain"] is not JsonObject { } patched || !patched.ContainsKey("features"))
            {
                if (terrain["features"] is JsonArray features)
                    foreach (var feature in features)
                        if (feature is JsonObject item)
                        {
                            Scale(item, "widthMetres");
                            Scale(item, "heightMetres");
                        }
            }
            // Layers scale only their height, and they are skipped under the same rule when the
            // patch re-supplies them.
            if (patch["terrain"] is not JsonObject { } patched2 || !patched2.ContainsKey("layers"))
                if (terrain["layers"] is JsonArray layers)
                    foreach (var layer in layers)
                        if (layer is JsonObject item)
                            Scale(item, "heightMetres");
        }

        // A patch that changes the topology without re-supplying terrain features drops the
        // base's features.
        if (TerrainKindOf(patch) is { } topologyPatch && topologyPatch != TerrainKindOf(baseJson) &&
            (patch["terrain"] is not JsonObject { } pt2 || !pt2.ContainsKey("features")))
        {
            // Reached only when the patch itself names a terrain kind that differs from the
            // base's. A patch with no kind changes nothing here.
            if (merged["terrain"] is JsonObject t3)
                t3.Remove("features");
        }
        // A patch that changes the topology and restates the picture without a heightMap drops
        // the base's relief data.
        if (TerrainKindOf(patch) is { } splatPatch && splatPatch != TerrainKindOf(baseJson) &&
            patch["appearance"] is JsonObject pa && pa["picture"] is JsonObject pp && !pp.ContainsKey("heightMap"))
        {
            // The patch's appearance.picture is an object at this point, so DeepMerge put an
            // object at the same place in the merged tree; the null-forgiving access relies on
            // that.
            if (merged["appearance"]!["picture"] is JsonObject pic)
            {
                pic.Remove("heightMap");
                pic.Remove("reliefFormat");
                pic.Remove("reliefStrength");
            }
        }
        return merged;
    }

    /// <summary>Deep-merge two object roots into a fresh tree; neither input is touched.</summary>
    public static JsonObject DeepMerge(JsonObject baseJson, JsonObject patch)
    {
        // Clones the base, and each patch value below is cloned as well, so the result shares no
        // node with either input; a System.Text.Json node can have only one parent.
        var merged = baseJson.DeepClone().AsObject();
        foreach (var (key, node) in patch)
        {
            // Only an object meeting an object recurses. For example, base {a:{x:1,y:2}} with
            // patch {a:{y:3},b:[1]} gives {a:{x:1,y:3},b:[1]}. An explicit null in the patch sets
            // the key to null rather than removing it.
            if (node is JsonObject patchObj &&
                merged[key] is JsonObject baseObj)
                merged[key] = DeepMerge(baseObj, patchObj);
            else
                merged[key] = node?.DeepClone();
        }
        return merged;
    }

    /// <summary>Resolves sidecar references from text, parsed as JSON.</summary>
    public static void ResolveSidecarRefs(JsonObject json, Func<string, string?> readText,
        string path, CodecErrors errors)
        => ResolveSidecarRefs(json,
            (file, fieldPath, fieldErrors) => ParseSidecar(readText, file, fieldPath, fieldErrors),
            path, errors);

    /// <summary>Resolves sidecar references from already parsed nodes.</summary>
    public static void ResolveSidecarNodes(JsonObject json, Func<string, JsonNode?> readNode,
        string path, CodecErrors errors)
        => ResolveSidecarRefs(json, (file, fieldPath, fieldErrors) =>
        {
            // A null from the loader is reported under the field path. The returned null then
            // makes the shared resolver leave that reference unresolved.
            var node = readNode(file);
            if (node is null)
                fieldErrors.Add(fieldPath + " could not be loaded: " + file);
            return node;
        }, path, errors);

    /// <summary>
    /// Each reference resolves on its own. When loading or decoding fails, the loader or decoder
    /// adds the issue and the file key stays in the JSON. On success, the inline data replaces the
    /// file key and the key is removed.
    /// </summary>
    private static void ResolveSidecarRefs(JsonObject json, Func<string, string, CodecErrors, JsonNode?> readNode,
        string path, CodecErrors errors)
    {
        if (json["terrain"] is JsonObject terrain)
        {
            // samplesFile wins when both spellings are set, and issues are reported under
            // samplesFile either way.
            string? file = OptionalNonEmptyString(terrain, "samplesFile") ?? OptionalNonEmptyString(terrain, "sampleFile");
            if (file is not null)
            {
                string fieldPath = JoinPath(JoinPath(path, "terrain"), "samplesFile");
                if (readNode(file, fieldPath, errors) is JsonNode node &&
                    ReadHeightSamplesNode(node, fieldPath, errors) is { } decoded)
                {
                    // Overwrites any authored terrain kind, since the inlined samples define a
                    // sampled radial surface.
                    terrain["kind"] = SampledRadialTerrainKind;
                    terrain["heightSamplesMetres"] = SamplesToJson(decoded);
                    // A materialMask from the sidecar is copied only when the terrain lacks one,
                    // so an authored mask wins. It is cloned because the sidecar node already has
                    // a parent.
                    if (node is JsonObject sidecar && sidecar["materialMask"] is JsonObject mask &&
                        terrain["materialMask"] is null)
                        terrain["materialMask"] = mask.DeepClone();
                    // Both spellings are removed, so a leftover alias can't point at a file a
                    // second time.
                    terrain.Remove("sampleFile");
                    terrain.Remove("samplesFile");
                }
            }
        }
        if (json["water"] is JsonObject water &&
            OptionalNonEmptyString(water, "mapFile") is { } mapFile)
        {
            // A null result means the loader already reported the problem. Any other non-object,
            // such as an array, gets its own issue here.
            var mapNode = readNode(mapFile, JoinPath(path, "water.mapFile"), errors);
            if (mapNode is JsonObject map)
            {
                water["map"] = map.DeepClone();
                water.Remove("mapFile");
            }
            else if (mapNode is not null)
                errors.Add(JoinPath(path, "water.mapFile") + " must contain a water map object");
        }
        // A body may carry its own desert mask file: its samples are inlined as `desertMask`.
        if (json["groundZones"] is JsonObject zones &&
            OptionalNonEmptyString(zones, "desertMaskFile") is { } desertFile)
        {
            // Follows the same pattern as the terrain samples: the file key is removed only once
            // the samples decode.
            string fieldPath = JoinPath(JoinPath(path, "groundZones"), "desertMaskFile");
            if (readNode(desertFile, fieldPath, errors) is JsonNode node &&
                ReadCoverageSamplesNode(node, fieldPath, errors, "desertSamples") is { } decoded)
            {
                zones["desertMask"] = SamplesToJson(decoded);
                zones.Remove("desertMaskFile");
            }
        }
    }

    /// <summary>
    /// Turns a missing file or unparsable text into an issue plus null rather than an exception.
    /// The catch takes any exception, so the parser's own message is not kept; only the file name
    /// is reported.
    /// </summary>
    private static JsonNode? ParseSidecar(Func<string, string?> readText, string file, string path,
        CodecErrors errors)
    {
        string? raw = readText(file);
        if (raw is null)
        {
            errors.Add(path + " could not be loaded: " + file);
            return null;
        }
        try
        {
            return JsonNode.Parse(raw);
        }
        catch
        {
            errors.Add(path + " is not valid JSON: " + file);
            return null;
        }
    }

    /// <summary>
    /// Writes the four core members first, then each optional section only when it is set, so
    /// absent sections are omitted rather than written as null.
    /// </summary>
    public static JsonObject ToJson(BodyDef def)
    {
        var json = new JsonObject
        {
            ["id"] = def.Id,
            ["name"] = def.Name,
            ["radius"] = def.Radius,
            ["surfaceGravity"] = def.SurfaceGravity
        };
        if (def.ParentId is not null)
            json["parentId"] = def.ParentId;
        if (def.Orbit is { } orbit)
            json["orbit"] = OrbitToJson(orbit);
        if (def.Binary is { } binary)
        {
            var bin = OrbitToJson(binary.RelativeOrbit);
            bin["primaryId"] = binary.PrimaryId;
            bin["secondaryId"] = binary.SecondaryId;
            json["binary"] = bin;
        }
        if (def.BinaryMember)
            json["binaryMember"] = true;
        if (def.BlackHole is { } blackHole)
        {
            // A black hole drops radius and surface gravity because Read derives both from
            // solarMasses.
            json.Remove("radius");
            json.Remove("surfaceGravity");
            json["blackHole"] = new JsonObject
            {
                ["solarMasses"] = blackHole.SolarMasses,
                ["accretion"] = blackHole.Accretion
            };
        }
        if (def.Accretion is { } accretion)
            json["accretion"] = AccretionToJson(accretion);
        if (def.SpawnAngleRad is { } spawnAngle)
            json["spawnAngleRad"] = spawnAngle;
        if (def.Luminosity is { } luminosity)
            json["luminosity"] = luminosity;
        if (def.StellarSoiLightYears is { } soi)
            json["stellarSoiLightYears"] = soi;
        if (def.SoiRadiusKm is { } patchedSoi)
            json["soiRadiusKm"] = patchedSoi;
        if (def.Atmosphere is { } atmosphere)
            json["atmosphere"] = AtmosphereToJson(atmosphere);
        if (def.Water is { } water)
            json["water"] = WaterToJson(water);
        if (def.Terrain is { } terrain)
            json["terrain"] = TerrainToJson(terrain);
        if (def.Appearance is not null)
            json["appearance"] = AppearanceToJson(def.Appearance);
        if (def.ThermalEnvironment is { } thermal)
            json["thermalEnvironment"] = new JsonObject
            {
                ["surfaceFlux"] = thermal.SurfaceFlux,
                ["falloffPower"] = thermal.FalloffPower
            };
        if (def.Radiation is { } radiation)
            json["radiation"] = new JsonObject
            {
                ["bondAlbedo"] = radiation.BondAlbedo,
                ["infraredEmissivity"] = radiation.InfraredEmissivity,
                ["surfaceTemperatureK"] = radiation.SurfaceTemperatureK,
                ["nightTemperatureK"] = radiation.NightTemperatureK,
                ["internalHeatFluxWPerM2"] = radiation.InternalHeatFluxWPerM2,
                ["outgoingInfraredWPerM2"] = radiation.OutgoingInfraredWPerM2,
                ["emissionAltitudeMetres"] = radiation.EmissionAltitudeMetres
            };
        if (def.Resources is { } resources)
        {
            var obj = new JsonObject
            {
                ["metal"] = resources.Metal,
                ["rare"] = resources.Rare,
                ["fuel"] = resources.Fuel,
                ["exotic"] = resources.Exotic
            };
            // The deposit count is written under the key deposits.
            if (resources.DepositCount is { } depositCount)
                obj["deposits"] = depositCount;
            if (resources.Regions is { } regions)
                obj["regions"] = ResourceRegionsToJson(regions);
            json["resources"] = obj;
        }
        if (def.Gas is { } gas)
            json["gasEnvelope"] = new JsonObject
            {
                ["coreRadiusFraction"] = gas.CoreRadiusFraction,
                ["oneBarTemperatureK"] = gas.OneBarTemperatureK,
                ["lapseKPerMetre"] = gas.LapseKPerMetre,
                ["coreTemperatureK"] = gas.CoreTemperatureK,
                ["maxDensity"] = gas.MaxDensity
            };
        if (def.GroundZones is { } zones)
        {
            var zonesJson = new JsonObject();
            // Inline samples take precedence over a file name. A zones object with neither is left
            // out entirely.
            if (zones.DesertMaskSamples is { } mask)
                zonesJson["desertMask"] = SamplesToJson(mask);
            else if (!string.IsNullOrWhiteSpace(zones.DesertMaskFile))
                zonesJson["desertMaskFile"] = zones.DesertMaskFile;
            if (zonesJson.Count > 0)
                json["groundZones"] = zonesJson;
        }
        if (!string.IsNullOrWhiteSpace(def.Kind))
            json["kind"] = def.Kind;
        return json;
    }

    private static BodyDef? Read(JsonObject json, string path, CodecErrors errors)
    {
        // Tracks failures only in the first stage, up to the check below. Later stages report into
        // errors and are caught by the emptiness checks instead.
        bool ok = true;
        string? id = NonEmptyString(json, "id", path, errors, ref ok);
        string? name = NonEmptyString(json, "name", path, errors, ref ok);

        // A binary pair's barycenter.
        BodyBinaryDef? binary = null;
        if (json["binary"] is JsonObject binaryObj)
            binary = ReadBinary(binaryObj, JoinPath(path, "binary"), errors, ref ok);
        else if (json.ContainsKey("binary"))
        {
            errors.Add($"{JoinPath(path, "binary")} must be an object");
            ok = false;
        }

        // A black hole declares its solar masses; its radius, surface gravity and appearance
        // are derived from them.
        BlackHoleDef? blackHole = null;
        if (json["blackHole"] is JsonObject blackHoleObj)
            blackHole = ReadBlackHole(json, blackHoleObj, JoinPath(path, "blackHole"), binary.HasValue, errors, ref ok);
        else if (json.ContainsKey("blackHole"))
        {
            errors.Add($"{JoinPath(path, "blackHole")} must be an object");
            ok = false;
        }

        // Only the derived radius, surface gravity and appearance are used, so an empty id and
        // name are passed.
        var derived = blackHole is { } bh ? BlackHolePhysics.Body("", "", bh.SolarMasses) : null;

        // Radius/gravity: derived on a black hole, optional on a binary barycenter, and
        // required (positive) otherwise.
        double radius = derived?.Radius
            ?? (binary.HasValue ? OptionalDouble(json, "radius", 0) : PositiveDouble(json, "radius", path, errors, ref ok));
        // On a barycenter a missing member reads as 0; on an ordinary body the value must be
        // present and positive.
        double surfaceGravity = derived?.SurfaceGravity
            ?? (binary.HasValue ? OptionalDouble(json, "surfaceGravity", 0) : PositiveDouble(json, "surfaceGravity", path, errors, ref ok));
        // OptionalDouble is not range-checked, so a barycenter's values are checked here. Zero is
        // allowed, but a negative or infinite value stops the read.
        if (binary is not null && (radius < 0 || surfaceGravity < 0 || !double.IsFinite(radius) || !double.IsFinite(surfaceGravity)))
        {
            errors.Add($"{path} a barycenter's radius and surfaceGravity must be finite and non-negative");
            ok = false;
        }
        // Stops before the remaining sections, because radius feeds the appearance reader's
        // default cell size below.
        if (!ok) return null;

        string? parentId = OptionalNonEmptyString(json, "parentId");
        bool binaryMember = OptionalBool(json, "binaryMember", false);
        BodyOrbitDef? orbit = null;
        // If parentId is set without binaryMember, an orbit is required. If binaryMember is set,
        // parentId is required and orbit is forbidden. If neither is set, no orbit is read even
        // when one is present.
        if (parentId is not null && !binaryMember)
        {
            if (json["orbit"] is not JsonObject orbitObj)
            {
                errors.Add($"{JoinPath(path, "orbit")} is required when parentId is set (or set binaryMember for a body whose orbit comes from its pair)");
                return null;
            }
            // An orbit that fails to read leaves its issues in errors and is caught by the
            // emptiness check before the body is built.
            orbit = ReadOrbit(orbitObj, JoinPath(path, "orbit"), errors);
        }
        else if (binaryMember && parentId is null)
        {
            errors.Add($"{JoinPath(path, "binaryMember")} needs parentId set to the pair's barycenter");
            return null;
        }
        else if (binaryMember && json["orbit"] is not null)
        {
            errors.Add($"{JoinPath(path, "orbit")} must be absent on a binary member (the pair defines it)");
            return null;
        }

        AtmosphereDef? atmosphere = null;
        if (json["atmosphere"] is JsonObject atmosphereObj)
            atmosphere = ReadAtmosphere(atmosphereObj, JoinPath(path, "atmosphere"), errors);

        WaterDef? water = null;
        if (json["water"] is JsonObject waterObj)
            water = ReadWater(waterObj, JoinPath(path, "water"), errors);

        TerrainDef? terrain = null;
        if (json["terrain"] is JsonObject terrainObj)
            terrain = ReadTerrain(terrainObj,
                JoinPath(path + $" Body '{id}'", "terrain"), errors);

        GasEnvelopeDef? gas = null;
        if (json["gasEnvelope"] is JsonObject gasObj)
            gas = ReadGasEnvelope(gasObj, JoinPath(path, "gasEnvelope"), errors);

        GroundZonesDef? groundZones = null;
        if (json["groundZones"] is JsonObject groundZonesObj)
            groundZones = ReadGroundZones(groundZonesObj, JoinPath(path, "groundZones"), errors);

        BodyAppearance? appearance = null;
        if (json["appearance"] is JsonObject appearanceObj)
            appearance = ReadAppearance(appearanceObj,
                JoinPath(path + $" Body '{id}'", "appearance"), errors,
                StarSurface.DefaultCellSize(OptionalNonEmptyString(json, "kind"), radius,
                    (json["luminosity"] is JsonValue lum && TryReadDouble(lum, out double lumV)) ? lumV : null));
        else if (derived is not null)
            appearance = derived.Appearance;
        else if (binary.HasValue)
            appearance = new BodyAppearance();
        else
            errors.Add($"{JoinPath(path, "appearance")} is required");
        // Checked here, once both the appearance and the atmosphere have been read.
        ValidateAtmosphereVisualExtents(appearance?.AtmosphereVisuals, atmosphere,
            JoinPath(JoinPath(path, "appearance"), "atmosphereVisuals"), errors);

        // Stops before building when any section, or anything already in the collection, added an
        // issue.
        if (errors.IsNotEmpty) return null;
        var def = new BodyDef
        {
            Id = id, Name = name, Radius = radius, SurfaceGravity = surfaceGravity,
            ParentId = parentId, Orbit = orbit, Atmosphere = atmosphere, Water = water,
            Terrain = terrain, Appearance = appearance,
            ThermalEnvironment = ReadThermalEnvironment(json),
            Radiation = ReadRadiation(json, path, errors),
            Resources = ReadResources(json, path, errors),
            Gas = gas,
            GroundZones = groundZones,
            Kind = OptionalNonEmptyString(json, "kind"),
            Binary = binary,
            BinaryMember = binaryMember
        };
        // Read only when the member is present, so an absent angle stays null instead of becoming
        // the fallback 0.
        def.SpawnAngleRad = json["spawnAngleRad"] is not null
            ? StrictDouble(json, "spawnAngleRad", 0, path, errors) : null;
        double? readLuminosity = ReadLuminosity(json, binary.HasValue, path, errors);
        // A black hole without an authored luminosity gets 0; other bodies keep null when it is
        // absent.
        def.Luminosity = readLuminosity ?? (derived is not null ? 0 : null);
        def.StellarSoiLightYears = ReadStellarSoi(json, path, errors);
        def.SoiRadiusKm = ReadSoiRadiusKm(json, path, errors);
        def.BlackHole = blackHole;
        def.Accretion = ReadAccretion(json, path, errors);
        // Checks the whole assembled body, including the values set just above, and prefixes any
        // issue with the path and the body id.
        var environmentIssue = BodyEnvironmentValidation.FindIssue(def);
        if (environmentIssue is not null)
            errors.Add($"{path} Body '{def.Id}': {environmentIssue}");
        if (errors.IsNotEmpty) return null;

        // The body's terrain is validated here, so a malformed body is rejected on its own.
        var terrainIssue = BodyTerrainValidation.FindIssue(def);
        if (terrainIssue is not null)
        {
            errors.Add($"{path} Body '{def.Id}': {terrainIssue}");
            return null;
        }

        return def;
    }
}
