/*
 * Produces and checks a content fingerprint for a star system's body catalogue. Of copies the
 * bodies, sorts them by ordinal Id, and writes each body's recipe fields as one text record ending
 * in a newline. The UTF-8 bytes of each record are fed into an incremental SHA-256, and the result
 * is the prefix plus the first 12 hash bytes in lowercase hex. The Matches overloads compare a
 * saved fingerprint first with the live catalogue and then with rebuilt earlier forms of it.
 * Numbers are written in invariant culture with nine significant digits and a single zero form, so
 * the text does not depend on locale or tiny float noise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Content-addressed version of an expanded astronomy recipe. A save only claims the
/// generated additions when this version matches the live catalogue exactly.
/// </summary>
public static class StarSystemFingerprint
{
    /// <summary>
    /// Marks the serialisation format; IsCurrentFormat checks only this prefix and never looks at
    /// the hash digits.
    /// </summary>
    public const string FormatPrefix = "f2-";
    const string NumberFormat = "G9";
    /// <summary>
    /// Any value whose magnitude is below this is written as "0", so -0.0, 0.0 and 3e-10 all hash
    /// the same.
    /// </summary>
    const double ZeroBelow = 1e-9;
    /// <summary>
    /// Only 12 of the 32 SHA-256 bytes are kept, which gives 24 hex characters after the prefix.
    /// </summary>
    const int HashBytes = 12;
    /// <summary>
    /// Keys are compared by reference, and an entry does not keep its system alive, so each built
    /// system instance is hashed at most once.
    /// </summary>
    static readonly ConditionalWeakTable<SolarSystem, string> Cache = new();

    /// <summary>
    /// A null fingerprint returns false, and the ordinal comparison keeps culture out of the prefix
    /// match.
    /// </summary>
    public static bool IsCurrentFormat(string? fingerprint) =>
        fingerprint != null && fingerprint.StartsWith(FormatPrefix, StringComparison.Ordinal);

    /// Exact match against the catalogue and against its earlier forms: the seas
    /// before their migration and, for the galactic nucleus, the catalogue without
    /// the generated core planets and/or without the cluster stars.
    public static bool Matches(string? saved, string systemId, IReadOnlyList<BodyDef> bodies)
    {
        // A null saved value never equals the non-null string from Of, so every later check also
        // fails for null.
        if (Of(bodies) == saved)
            return true;
        // The reference check below skips a second identical hash when AsBefore returns the same
        // list.
        var seasBefore = TitanSeas.AsBefore(bodies);
        if (!ReferenceEquals(seasBefore, bodies) && Of(seasBefore) == saved)
            return true;
        // Only the nucleus has the core-planet and cluster-star forms, so other systems stop here.
        if (!GalaxyCorePlanets.IsNucleus(systemId))
            return false;
        var withoutPlanets = GalaxyCorePlanets.WithoutPlanets(bodies);
        if (!ReferenceEquals(withoutPlanets, bodies) && Of(withoutPlanets) == saved)
            return true;
        // If removing cluster stars changes nothing, the without-planets form was already tried
        // above, so no form remains to test.
        var withoutStars = NuclearStarCluster.WithoutClusterStars(bodies);
        if (ReferenceEquals(withoutStars, bodies))
            return false;
        // Tries the catalogue without cluster stars, then without both the cluster stars and the
        // core planets.
        return Of(withoutStars) == saved || Of(GalaxyCorePlanets.WithoutPlanets(withoutStars)) == saved;
    }

    /// Fast steady-state path: the built catalogue is the common result.
    public static bool Matches(string? saved, string systemId, SolarSystem system) =>
        saved == Of(system) ||
        ((GalaxyCorePlanets.IsNucleus(systemId) || HasChangedSeas(system.AuthoredCatalog)) &&
         Matches(saved, systemId, system.AuthoredCatalog));

    /// True when any body's seas differ from their form before the migration.
    static bool HasChangedSeas(IReadOnlyList<BodyDef> bodies)
    {
        // Returns at the first changed body, so the full-catalogue fallback runs only when at
        // least one sea has a form from before the migration.
        for (var i = 0; i < bodies.Count; i++)
        {
            if (TitanSeas.IsChanged(bodies[i]))
                return true;
        }
        return false;
    }

    public static string Of(IReadOnlyList<BodyDef> bodies)
    {
        ArgumentNullException.ThrowIfNull(bodies);
        // Sorting a copy leaves the caller's list in its own order and makes the hash independent
        // of input order.
        var sorted = new List<BodyDef>(bodies);
        sorted.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        // Each body is appended on its own, so the whole catalogue is never built as one string.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var text = new StringBuilder();
        foreach (var body in sorted)
        {
            text.Clear();
            Write(text, body);
            incremental.AppendData(Encoding.UTF8.GetBytes(text.ToString()));
        }
        // Reset leaves the hasher ready for reuse, though it is disposed right after.
        var hash = incremental.GetHashAndReset();
        // ToHexString returns uppercase digits, so they are lowered to give one canonical
        // spelling.
        return FormatPrefix + Convert.ToHexString(hash, 0, HashBytes).ToLowerInvariant();
    }

    /// A built system caches its catalogue hash.
    public static string Of(SolarSystem system) => Cache.GetValue(
        system, static built => Of(built.AuthoredCatalog));

    /// <summary>
    /// Fields are written in a fixed order, and optional sections appear only when present. A
    /// section added for bodies that lack it therefore leaves their existing hashes unchanged.
    /// </summary>
    static void Write(StringBuilder text, BodyDef body)
    {
        Field(text, "id", body.Id);
        Field(text, "parent", body.ParentId);
        // A false flag writes nothing, so bodies without binary membership hash as if the field
        // did not exist.
        if (body.BinaryMember)
            Field(text, "binaryMember", "1");
        Number(text, "radius", body.Radius);
        Number(text, "gravity", body.SurfaceGravity);
        if (body.Orbit is { } orbit)
            Orbit(text, "orbit", orbit);
        if (body.Binary is { } pair) {
            Field(text, "pair", pair.PrimaryId);
            Field(text, "pairWith", pair.SecondaryId);
            Orbit(text, "pairOrbit", pair.RelativeOrbit);
        }
        if (body.BlackHole is { } hole)
            Number(text, "blackHoleMass", hole.SolarMasses);
        if (body.Gas is { } gas)
            Number(text, "coreFraction", gas.CoreRadiusFraction);
        if (body.Water is { } water) {
            Water(text, water);
            // A liquid map painted from generated art is re-painted while building,
            // so the baked art inputs and the liquid map version are part of the recipe.
            if (water.MapFromGeneratedArt && water.Map == null && string.IsNullOrWhiteSpace(water.MapFile)) {
                // This branch runs only when Map is null and MapFile is blank. The check at the
                // later map condition is then false, so the fixed cutout of .96 and rotation of 0
                // here are never written twice.
                if (body.Appearance?.GeneratedArt is { } art && PlanetArtBaker.PaintsLiquid(art))
                {
                    text.Append("mapArt{");
                    Number(text, "version", PlanetArtBaker.LiquidMapVersionOf(art));
                    Field(text, "style", art.Style);
                    Number(text, "seed", art.Seed);
                    Number(text, "ocean", art.OceanLevel);
                    Number(text, "turbulence", art.Turbulence);
                    text.Append('}');
                    Number(text, "waterMapCutout", .96);
                    Number(text, "waterMapRotation", 0);
                }
            }
            // Omit coast metadata when the water has no map; otherwise adding it
            // would change the version of every unchanged catalogue.
            if (water.Map != null || !string.IsNullOrWhiteSpace(water.MapFile) || water.MapFromGeneratedArt)
                CoastDetailFields(text, water.CoastDetail ?? CoastDetailDef.Default);
            // A mapped sea without a picture hashes with a cutout of 1.0 and a rotation of 0.0.
            if (water.Map != null || !string.IsNullOrWhiteSpace(water.MapFile)) {
                Number(text, "waterMapCutout", body.Appearance?.Picture?.Cutout ?? 1.0);
                Number(text, "waterMapRotation", body.Appearance?.Picture?.RotationRad ?? 0.0);
            }
        }
        if (body.Terrain is { } terrain)
            Terrain(text, terrain);
        // The newline ends each body's record, which keeps neighbouring bodies' text apart in the
        // hash stream.
        text.Append('\n');
    }

    /// <summary>
    /// Prograde is written as "1" or "0" so it sits in the same name=value form as the other
    /// fields.
    /// </summary>
    static void Orbit(StringBuilder text, string name, BodyOrbitDef orbit)
    {
        text.Append(name).Append('{');
        Number(text, "pe", orbit.Periapsis);
        Number(text, "ap", orbit.Apoapsis);
        Number(text, "argPe", orbit.ArgumentOfPeriapsis);
        Number(text, "m0", orbit.MeanAnomalyAtEpoch);
        Field(text, "prograde", orbit.Prograde ? "1" : "0");
        text.Append('}');
    }

    static void CoastDetailFields(StringBuilder text, CoastDetailDef detail)
    {
        text.Append("coastDetail{");
        // A fixed version number inside the block; changing it would change the hash of every body
        // with a mapped sea.
        Number(text, "version", 1);
        Number(text, "amplitude", detail.Amplitude);
        Number(text, "roughness", detail.Roughness);
        if (detail.Seed is { } seed)
            Number(text, "seed", seed);
        // Flat zones are written in list order, so reordering them gives a different fingerprint.
        foreach (var zone in detail.FlatZones) {
            Number(text, "zoneAngle", zone.AngleRad);
            Number(text, "zoneRadius", zone.RadiusMetres);
        }
        text.Append('}');
    }

    static void Water(StringBuilder text, WaterDef water)
    {
        text.Append("water{");
        Number(text, "seaLevel", water.SeaLevelFraction);
        Number(text, "maxDepth", water.MaxDepth);
        Number(text, "coastWidth", water.CoastWidthMetres);
        // An inline map takes precedence: when it is present, MapFile is not written even if it is
        // set.
        if (water.Map is { } map) {
            Number(text, "mapWidth", map.Width);
            Number(text, "mapHeight", map.Height);
            Number(text, "mapRange", map.DistanceRangePixels);
            Field(text, "mapEncoding", map.Encoding);
            Field(text, "map", map.SamplesDeflateBase64);
        }
        else if (!string.IsNullOrWhiteSpace(water.MapFile))
            Field(text, "mapFile", water.MapFile!);
        text.Append('}');
    }

    static void Terrain(StringBuilder text, TerrainDef terrain)
    {
        text.Append("terrain{");
        // The kind is matched without regard to case but written in one spelling, so
        // "SampledRadial" and "sampledRadial" hash alike. A null or unknown kind falls through to
        // the noise branch.
        if (string.Equals(terrain.Kind, "sampledRadial", StringComparison.OrdinalIgnoreCase))
        {
            Field(text, "kind", "sampledRadial");
            if (terrain.MinimumHeightMetres is { } floor)
                Number(text, "floor", floor);
            // Inline height samples take precedence over a samples file.
            if (terrain.HeightSamplesMetres != null) {
                Numbers(text, "samples", terrain.HeightSamplesMetres);
            }
            else if (!string.IsNullOrWhiteSpace(terrain.SamplesFile))
                Field(text, "samplesFile", terrain.SamplesFile!);
            // Zero detail is still written and negative detail is left out. Octaves and
            // persistence appear only when positive, and the seed only when non-zero.
            if (terrain.DetailAmplitude >= 0)
                Number(text, "detail", terrain.DetailAmplitude);
            if (terrain.DetailOctaves > 0)
                Number(text, "detailOctaves", terrain.DetailOctaves);
            if (terrain.DetailPersistence > 0)
                Number(text, "detailPersistence", terrain.DetailPersistence);
            if (terrain.Seed != 0)
                Number(text, "seed", terrain.Seed);
            if (terrain.FreeTracks is { Count: > 0 } tracks) {
                foreach (var track in tracks) {
                    text.Append("track{");
                    Number(text, "id", track.Id);
                    Number(text, "start", track.ThetaStartRad);
                    Number(text, "step", track.ThetaStepRad);
                    Numbers(text, "floors", track.FloorHeightsMetres);
                    Numbers(text, "roofs", track.RoofHeightsMetres);
                    text.Append('}');
                }
            }
            if (terrain.MaterialMask is { } mask) {
                text.Append("mask{");
                Number(text, "width", mask.Width);
                Number(text, "height", mask.Height);
                Number(text, "metresPerPixel", mask.MetresPerPixel);
                Number(text, "originX", mask.OriginPixelX);
                Number(text, "originY", mask.OriginPixelY);
                if (mask.ChainSmoothingPixels is { } smoothing)
                    Number(text, "smoothing", smoothing);
                if (mask.ChainMaxDeviationPixels is { } deviation)
                    Number(text, "deviation", deviation);
                if (mask.ChainVertexSpacingPixels is { } spacing)
                    Number(text, "spacing", spacing);
                Field(text, "density", mask.DensityDeflateBase64);
                text.Append('}');
            }
        }
        else if (string.Equals(terrain.Kind, "layers", StringComparison.OrdinalIgnoreCase)) {
            // Layered terrain records only its kind and floor here; its layers follow in the
            // shared section below.
            Field(text, "kind", "layers");
            if (terrain.MinimumHeightMetres is { } floor)
                Number(text, "floor", floor);
        }
        else {
            // Noise terrain writes every parameter, whatever its value.
            Field(text, "kind", "noise");
            Number(text, "amplitude", terrain.AmplitudeFraction);
            Number(text, "frequency", terrain.BaseFrequency);
            Number(text, "octaves", terrain.Octaves);
            Number(text, "persistence", terrain.Persistence);
            Number(text, "seed", terrain.Seed);
            Number(text, "lacunarity", terrain.Lacunarity);
            Number(text, "ridge", terrain.RidgeFactor);
            Number(text, "sharpness", terrain.Sharpness);
            Number(text, "warp", terrain.WarpStrength);
            if (terrain.MinimumHeightMetres is { } floor)
                Number(text, "floor", floor);
        }
        // Layers, features and caves are written after the kind-specific fields for every terrain
        // kind, each in list order.
        if (terrain.Layers is { Count: > 0 } layers) {
            foreach (var layer in layers) {
                text.Append("layer{");
                Field(text, "shape", TerrainLayerShapes.Id(layer.Shape));
                Number(text, "repetitions", layer.Repetitions);
                Number(text, "height", layer.HeightMetres);
                Number(text, "seed", layer.Seed);
                Number(text, "detail", layer.Detail);
                Number(text, "mask", layer.MaskLayer);
                Field(text, "maskInverted", layer.MaskInverted ? "1" : "0");
                Field(text, "enabled", layer.Enabled ? "1" : "0");
                text.Append('}');
            }
        }
        if (terrain.Features is { Count: > 0 } features) {
            foreach (var feature in features) {
                text.Append("feature{");
                Field(text, "shape", TerrainFeatureShapes.Id(feature.Shape));
                Number(text, "angle", feature.AngleRad);
                Number(text, "width", feature.WidthMetres);
                Number(text, "height", feature.HeightMetres);
                text.Append('}');
            }
        }
        if (terrain.Caves is { Count: > 0 } caves) {
            foreach (var cave in caves) {
                text.Append("cave{");
                Field(text, "shape", TerrainCaveShapes.Id(cave.Shape));
                Number(text, "angle", cave.AngleRad);
                Number(text, "length", cave.LengthMetres);
                Number(text, "height", cave.HeightMetres);
                Number(text, "depth", cave.DepthMetres);
                // The entrance enum is hashed by its integer value.
                Number(text, "entrance", (int)cave.Entrance);
                Number(text, "entranceWidth", cave.EntranceWidthMetres);
                Number(text, "seed", cave.Seed);
                text.Append('}');
            }
        }
        text.Append('}');
    }

    /// <summary>
    /// A null value is written as "-".
    /// </summary>
    static void Field(StringBuilder text, string name, string? value) =>
        text.Append(name).Append('=').Append(value ?? "-").Append(';');
    /// <summary>
    /// Integer arguments widen to double, so they pass through the same zero and G9 rules.
    /// </summary>
    static void Number(StringBuilder text, string name, double value)
    {
        text.Append(name).Append('=');
        AppendNumber(text, value);
        text.Append(';');
    }
    static void Numbers(
        StringBuilder text, string name, IReadOnlyList<double>? values)
    {
        text.Append(name).Append('=');
        // A null list and an empty list both produce "name=;".
        if (values != null)
        {
            for (var i = 0; i < values.Count; i++)
            {
                if (i > 0)
                    text.Append(',');
                AppendNumber(text, values[i]);
            }
        }
        text.Append(';');
    }

    /// Mathematical zero has one representation (including .0/-0.0 float noise).
    /// Nine significant digits preserve a definition rather than binary noise.
    static void AppendNumber(StringBuilder text, double value)
    {
        // NaN and the infinities get fixed tokens instead of the culture's symbols.
        if (double.IsNaN(value)) {
            text.Append("nan");
            return;
        }
        if (double.IsInfinity(value)) {
            text.Append(value > 0 ? "inf" : "-inf");
            return;
        }
        // Example: -0.0 and 5e-10 both append "0", while 2e-9 is kept as "2E-09".
        if (Math.Abs(value) < ZeroBelow) {
            text.Append('0');
            return;
        }
        // G9 with invariant culture: 0.1 gives "0.1", 1.0/3 gives "0.333333333", and 1.5e11 gives
        // "1.5E+11".
        text.Append(value.ToString(NumberFormat, CultureInfo.InvariantCulture));
    }
}
