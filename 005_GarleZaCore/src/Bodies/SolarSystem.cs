/*
 * Builds a solar system of celestial bodies from a catalog of body definitions, and keeps static
 * caches so that systems built from the same definition objects reuse terrain, caves, water
 * geometry and material masks. FromCatalog validates the definitions and may rescale them. It
 * builds bodies parents-first, derives each orbit and sphere-of-influence radius, and wraps the
 * base terrain with water maps and cave funnels. It then links binary pairs and widens the heavier
 * member's SOI. The caches are keyed weakly by definition object and, where terrain depends on it,
 * by terrain generation, and each is guarded by a lock. A shared definition identity links systems
 * restored from checkpoints or TerrainSnapshot back to the catalog build they came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Bodies;

public sealed partial class SolarSystem
{
    /// <summary>
    /// One cave compilation for a definition and generation: the funnels that reshape the surface,
    /// and the solid field built from free tracks and caves together.
    /// </summary>
    private sealed record CaveBuild(List<CaveFunnel> Funnels, RadialSolidField Field);

    private const int SharedGeometryCapacity = 12;
    /// <summary>
    /// Upper limit on the flat coast zone added at the spawn angle. CoastDetailFor uses the smaller
    /// of this and 1% of the body radius, so a 20 km body gets 200 m.
    /// </summary>
    public const double SpawnFlatZoneRadiusMetres = 300;
    /// <summary>
    /// Per-thread switch read by FromCatalog. When set, every parented body computes the exact
    /// terrain upper bound for its SOI floor instead of first checking the cheaper ceiling.
    /// </summary>
    [ThreadStatic]
    internal static bool SoiFloorAlwaysExact;
    /// <summary>
    /// Share of an available distance that an SOI may take. It is used for binary member SOIs,
    /// circumbinary caps, member SOI floors and the widening of the dominant member.
    /// </summary>
    public const double BinaryMemberSoiFraction = 0.85;
    /// <summary>
    /// Multiplier on the dominant member's apoapsis about the barycenter that its widened SOI must
    /// reach. With 2, the SOI radius must be at least twice that distance.
    /// </summary>
    public const double DominantSoiBarycenterEnclosure = 2;
    /// <summary>
    /// Minimum ratio of SOI radius to contact radius. It is used by the SOI floor in FromCatalog
    /// and by the partner's floor when the dominant member widens.
    /// </summary>
    internal const double MinSoiPerContactRadius = 1.5;
    /// <summary>
    /// Numerically equal to MinSoiPerContactRadius divided by BinaryMemberSoiFraction, 1.5 / 0.85.
    /// </summary>
    public const double BinaryMemberClearance = 1.7647058823529411;

    /// <summary>
    /// Default catalog, loaded lazily and published once through Interlocked.CompareExchange in
    /// DefaultCatalog or TryInstallDefaultCatalog; null until then.
    /// </summary>
    private static IReadOnlyList<BodyDef>? _cachedCatalog;

    /// <summary>
    /// Per-definition handle to the content-deduplicated mask from MaterialMaskForContent. Weak
    /// keys let an entry go once its definition is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyDef, MaterialMask2D> MaterialMaskCache = new();
    private static readonly ConditionalWeakTable<BodyDef, MaterialGeometrySlot> MaterialGeometryCache = new();

    private sealed class MaterialGeometrySlot
    {
        public MaterialField2D.BaseGeometry Legacy;
        public MaterialField2D.BaseGeometry Continuous;
        public MaterialField2D.BaseGeometry Closed;
    }

    private static readonly Dictionary<string, MaterialField2D.BaseGeometry> GeometryByKey = new();
    private static readonly Queue<string> GeometryKeyOrder = new();
    /// <summary>
    /// Masks keyed by their full content string, so different definitions with identical mask data
    /// share one decoded MaterialMask2D. Access is guarded by locking this dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, MaterialMask2D> MaterialMaskByContent = new();

    /// <summary>
    /// Returns one shared decoded mask per distinct mask content, decoding through
    /// MaterialMask2D.FromDef only on the first request for that content.
    /// </summary>
    private static MaterialMask2D MaterialMaskForContent(MaterialMaskDef mask)
    {
        // The key joins every mask field, including the compressed density data, and uses
        // invariant culture so doubles format the same on any locale.
        string key = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{mask.Width}x{mask.Height}:{mask.MetresPerPixel}:{mask.OriginPixelX}:{mask.OriginPixelY}:" +
            $"{mask.ChainSmoothingPixels}:{mask.ChainMaxDeviationPixels}:{mask.ChainVertexSpacingPixels}:{mask.DensityDeflateBase64}");
        // Lookup and insert run under one lock, so concurrent callers decode a given content only
        // once.
        lock (MaterialMaskByContent)
            return MaterialMaskByContent.TryGetValue(key, out var cached)
                ? cached
                : MaterialMaskByContent[key] = MaterialMask2D.FromDef(mask);
    }
    /// <summary>
    /// Sampled and layered terrains are cached per definition only, not per terrain generation, so
    /// every generation of one definition reuses the same instance.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyDef, SampledRadialTerrain> SampledTerrainCache = new();
    private static readonly ConditionalWeakTable<BodyDef, LayeredTerrain> LayeredTerrainCache = new();
    // Per generated art, one liquid map per requested size.
    private static readonly ConditionalWeakTable<BodyGeneratedArt, GeneratedMapSlot> GeneratedWaterMaps = new();

    /// <summary>
    /// Created lazily for each art by GetValue. The lock on the dictionary makes concurrent
    /// requests for one size bake that map only once.
    /// </summary>
    private sealed class GeneratedMapSlot
    {
        private readonly Dictionary<int, WaterMap2D> _maps = new();
        /// <summary>
        /// The cache key is the size alone, so a later call with the same size returns the first
        /// baked map whatever look is passed.
        /// </summary>
        public WaterMap2D For(BodyGeneratedArt art, BodyAppearance look, int size)
        {
            lock (_maps)
                return _maps.TryGetValue(size, out var map) ? map : _maps[size] = PlanetArtBaker.LiquidMap(art, look, size);
        }
    }

    /// <summary>
    /// The DefinitionSource this system was built from. Checkpoint and snapshot systems reuse it,
    /// while each FromCatalog call creates a new one, so two separate builds from the same
    /// definitions never share it.
    /// </summary>
    internal object DefinitionIdentity => _definitionIdentity;
    internal bool SharesDefinition(SolarSystem other) => ReferenceEquals(_definitionIdentity, other._definitionIdentity);
    /// <summary>
    /// True only when this exact body instance is the one cataloged under its id, not merely a body
    /// with the same id from another system.
    /// </summary>
    internal bool Owns(CelestialBody body) =>
        _byId.TryGetValue(body.Id, out var cataloged) && ReferenceEquals(body, cataloged);

    /// <summary>
    /// Maps a body from a system of the same definition to this system's body with that id. It
    /// throws when the id is unknown here or the two bodies do not share a definition.
    /// </summary>
    internal CelestialBody RemapBody(CelestialBody body)
    {
        if (!_byId.TryGetValue(body.Id, out var cataloged) || !body.SharesDefinition(cataloged))
            throw new InvalidOperationException("Body belongs to a different catalog definition.");
        return cataloged;
    }

    /// <summary>
    /// Captures every body's terrain state into a TerrainSnapshot, which can later build or restore
    /// systems of the same definition.
    /// </summary>
    internal TerrainSnapshot CaptureTerrainState() => new(this);

    /// <summary>
    /// Cave builds and water geometries are cached per definition and then per terrain generation,
    /// because the terrain they are built on differs between generations.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyDef, Dictionary<TerrainGeneration, CaveBuild>> CaveBuilds = new();
    private static readonly ConditionalWeakTable<BodyDef, Dictionary<TerrainGeneration, MaterialField2D.BaseGeometry>> WaterGeometries = new();

    /// <summary>
    /// The land geometry of a water-mapped body, built once per definition and generation and shared
    /// by every system built from it: the baked resource where one matches, else the sampled map.
    /// </summary>
    private static MaterialField2D.BaseGeometry SharedWaterGeometry(BodyDef d, WaterMappedTerrain cap,
        MaterialMask2D? authoredMask, TerrainGeneration generation)
    {
        var byGeneration = WaterGeometries.GetValue(d, _ => new Dictionary<TerrainGeneration, MaterialField2D.BaseGeometry>());
        lock (byGeneration)
        {
            // The first system to ask builds the geometry from its own water-mapped terrain and
            // mask. Later systems of the same definition and generation receive that instance,
            // even if they pass a different cap.
            if (byGeneration.TryGetValue(generation, out var shared)) return shared;
            // The baked resource, when one loads for this definition and generation, is passed in
            // together with the sampled map and the optional authored mask geometry.
            return byGeneration[generation] = new MaterialField2D.BaseGeometry(cap.Map, cap, d.Radius,
                authoredMask is null ? null : MaterialField2D.GeometryFor(authoredMask),
                BakedWaterGeometry.TryLoad(d, generation));
        }
    }

    /// <summary>
    /// Base terrain per definition and generation, shared by every system built from that
    /// definition.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyDef, Dictionary<TerrainGeneration, Terrain>> BaseTerrains = new();

    /// <summary>
    /// Builds a new system from per-body checkpoint records. The records must cover every body, in
    /// this system's order, with matching ids and parent ids. The result shares this system's
    /// scale, generation and definition identity.
    /// </summary>
    internal SolarSystem RestoreTerrainCheckpoint(IReadOnlyList<BodyTerrainCheckpoint> records)
    {
        // The whole graph is checked before anything is built, so a mismatched record throws
        // before any body is created.
        if (records.Count != Bodies.Count)
            throw new ArgumentException("Terrain checkpoint requires the complete admitted catalog.");
        for (int i = 0; i < records.Count; i++)
            if (records[i].BodyId != Bodies[i].Id || records[i].ParentId != Bodies[i].Parent?.Id)
                throw new ArgumentException("Terrain checkpoint has a different body graph.");
        var bodies = new CelestialBody[records.Count];
        var byId = new Dictionary<string, CelestialBody>(records.Count);
        // Bodies are in parents-first order, so byId already holds each record's parent when it is
        // looked up.
        for (int i = 0; i < records.Count; i++)
        {
            var record = records[i];
            var body = Bodies[i].RestoreTerrainCheckpoint(
                record, record.ParentId is null ? null : byId[record.ParentId]);
            bodies[i] = body;
            byId.Add(body.Id, body);
        }
        // The sun is looked up by id among the restored bodies, so the new system refers to its
        // own instance.
        return new SolarSystem(
            Array.AsReadOnly(bodies), byId, byId[Sun.Id], Scale, TerrainGeneration, _definitionIdentity);
    }

    /// Named surface features and caves that are shown on the map.
    private static IReadOnlyList<TerrainFeatureDef> MapFeaturesOf(BodyDef def)
    {
        // The list is created only on the first match, so a body with nothing to show returns the
        // shared empty array.
        List<TerrainFeatureDef>? features = null;
        if (def.Terrain?.Features is { } authored)
            foreach (var feature in authored)
                if (feature.ShowOnMap && !string.IsNullOrWhiteSpace(feature.Name))
                    (features ??= new List<TerrainFeatureDef>()).Add(feature);
        // Caves become map features: the cave's length is used as the feature width and the height
        // is zero. The cave's angle, name and importance are kept.
        if (def.Terrain?.Caves is { } caves)
            foreach (var cave in caves)
                if (cave.ShowOnMap && !string.IsNullOrWhiteSpace(cave.Name))
                    (features ??= new List<TerrainFeatureDef>()).Add(new TerrainFeatureDef
                    {
                        AngleRad = cave.AngleRad,
                        WidthMetres = cave.LengthMetres,
                        HeightMetres = 0,
                        Name = cave.Name,
                        ShowOnMap = true,
                        MapImportance = cave.MapImportance,
                    });
        return features is null ? Array.Empty<TerrainFeatureDef>() : features;
    }

    /// <summary>
    /// Builds inside the per-definition lock, so each definition and generation pair is built once
    /// even when systems are created on several threads.
    /// </summary>
    private static Terrain BaseTerrainFor(BodyDef def, TerrainGeneration terrainGeneration)
    {
        var cache = BaseTerrains.GetValue(def, _ => new Dictionary<TerrainGeneration, Terrain>());
        lock (cache)
            return cache.TryGetValue(terrainGeneration, out var existing)
                ? existing
                : cache[terrainGeneration] = BuildBaseTerrain(def, terrainGeneration);
    }

    /// <summary>
    /// Picks a base terrain from the terrain kind, then wraps it with a minimum height. For kinds
    /// other than layers it also adds an overlay of the authored layers and features. A body
    /// without terrain stays flat.
    /// </summary>
    private static Terrain BuildBaseTerrain(BodyDef def, TerrainGeneration terrainGeneration)
    {
        Terrain baseTerrain = FlatTerrain.Instance;
        if (def.Terrain is { } terrain)
        {
            // An empty kind means noise, and any kind other than layers or sampledRadial also
            // takes the noise branch. Noise amplitude is radius times AmplitudeFraction, e.g. 600
            // km at 0.01 gives 6 km. Non-positive frequency, octaves, persistence, lacunarity and
            // sharpness become 7, 8, 0.55, 2.0 and 1.0. Legacy passes false for both trailing
            // flags, ContinuousSeams passes true then false, and ClosedSeams passes true for both.
            string kind = string.IsNullOrWhiteSpace(terrain.Kind) ? "noise" : terrain.Kind;
            // The layers kind stays flat when it has neither layers nor features.
            if (string.Equals(kind, "layers", StringComparison.OrdinalIgnoreCase))
                baseTerrain = terrain.Layers is { Count: > 0 } || terrain.Features is { Count: > 0 }
                    ? LayeredTerrainCache.GetValue(
                        def,
                        bodyDef => new LayeredTerrain(
                            bodyDef.Terrain!.Value.Layers ?? Array.Empty<TerrainLayerDef>(),
                            bodyDef.Terrain.Value.Features, bodyDef.Radius))
                    : FlatTerrain.Instance;
            else if (string.Equals(kind, "sampledRadial", StringComparison.OrdinalIgnoreCase))
                baseTerrain = SampledTerrainCache.GetValue(
                    def,
                    bodyDef =>
                    {
                        // sampledRadial throws when it has no height samples. A negative detail
                        // amplitude becomes 0.6, and non-positive octaves and persistence become 6
                        // and 0.5.
                        var t = bodyDef.Terrain!.Value;
                        return new SampledRadialTerrain(
                            t.HeightSamplesMetres ?? throw new InvalidOperationException(
                                $"Body '{bodyDef.Id}' sampledRadial terrain has no height samples."),
                            t.DetailAmplitude < 0 ? 0.6 : t.DetailAmplitude,
                            t.DetailOctaves > 0 ? t.DetailOctaves : 6,
                            t.DetailPersistence > 0 ? t.DetailPersistence : 0.5, t.Seed);
                    });
            else
                baseTerrain = NoiseTerrain.Create(
                    def.Radius * terrain.AmplitudeFraction,
                    terrain.BaseFrequency > 0 ? terrain.BaseFrequency : 7,
                    terrain.Octaves > 0 ? terrain.Octaves : 8,
                    terrain.Persistence > 0 ? terrain.Persistence : 0.55,
                    terrain.Seed,
                    terrain.Lacunarity > 0 ? terrain.Lacunarity : 2.0,
                    terrain.RidgeFactor,
                    terrain.Sharpness > 0 ? terrain.Sharpness : 1.0,
                    terrain.WarpStrength,
                    16384,
                    6,
                    terrainGeneration != TerrainGeneration.Legacy,
                    terrainGeneration == TerrainGeneration.ClosedSeams);
        }

        // The minimum height wraps the base terrain only. The overlay below wraps that result, so
        // the floor does not apply to the overlaid layers.
        if (def.Terrain?.MinimumHeightMetres is { } floor)
            baseTerrain = new MinimumHeightTerrain(baseTerrain, floor);
        // For the layers kind the layers already form the base, so the overlay is added only for
        // other kinds. It reuses the same cached LayeredTerrain.
        if (def.Terrain is { } relief
            && !string.Equals(relief.Kind, "layers", StringComparison.OrdinalIgnoreCase)
            && (relief.Layers is { Count: > 0 } || relief.Features is { Count: > 0 }))
            baseTerrain = new OverlaidTerrain(
                baseTerrain,
                LayeredTerrainCache.GetValue(
                    def,
                    bodyDef => new LayeredTerrain(
                        bodyDef.Terrain!.Value.Layers ?? Array.Empty<TerrainLayerDef>(),
                        bodyDef.Terrain.Value.Features,
                        bodyDef.Radius)));
        return baseTerrain;
    }

    /// <summary>
    /// Frozen copy of the definitions the bodies were built from, after any scale projection.
    /// </summary>
    internal IReadOnlyList<BodyDef> DefinitionCatalog => ((DefinitionSource)_definitionIdentity).Bodies;

    /// <summary>
    /// Frozen copy of the definitions as passed to FromCatalog, before projection. It is the same
    /// array as DefinitionCatalog when no projection happened.
    /// </summary>
    internal IReadOnlyList<BodyDef> AuthoredCatalog => ((DefinitionSource)_definitionIdentity).Authored;

    /// <summary>
    /// Freezes both catalogs by copying them into new read-only arrays, so later changes to the
    /// caller's lists do not reach a built system. Its reference identity is what marks systems as
    /// sharing a definition.
    /// </summary>
    private sealed class DefinitionSource
    {
        internal readonly IReadOnlyList<BodyDef> Bodies;
        internal readonly IReadOnlyList<BodyDef> Authored;

        internal DefinitionSource(IReadOnlyList<BodyDef> definitions, IReadOnlyList<BodyDef> authored)
        {
            var bodies = new BodyDef[definitions.Count];
            for (int i = 0; i < bodies.Length; i++) bodies[i] = definitions[i];
            Bodies = Array.AsReadOnly(bodies);
            // When both lists are the same object, Authored reuses the frozen Bodies array instead
            // of making a second copy.
            if (ReferenceEquals(definitions, authored)) { Authored = Bodies; return; }
            var frozen = new BodyDef[authored.Count];
            for (int i = 0; i < frozen.Length; i++) frozen[i] = authored[i];
            Authored = Array.AsReadOnly(frozen);
        }
    }

    public IReadOnlyList<CelestialBody> Bodies { get; }
    /// <summary>
    /// In a catalog build this is the first body built, which is the last parentless definition in
    /// catalog order. Restored systems look it up by id.
    /// </summary>
    public CelestialBody Sun { get; }
    /// <summary>
    /// Throws KeyNotFoundException when the catalog has no body with id earth.
    /// </summary>
    public CelestialBody Earth => ById("earth");

    public SolarSystemScale Scale { get; }
    public TerrainGeneration TerrainGeneration { get; }

    /// Shorthand for the active geometry scale's length factor.
    public double LengthScale => Scale.LengthFactor;
    /// <summary>
    /// Bodies with positive luminosity, in catalog order, collected once in the constructor.
    /// </summary>
    public IReadOnlyList<CelestialBody> LightSources { get; }

    /// Mission clock epoch shared by all bodies.
    public PreciseTime ClockEpoch => Sun.ClockEpoch;

    private readonly Dictionary<string, CelestialBody> _byId;
    private readonly object _definitionIdentity;

    /// Binds the same epoch to every body, without rebuilding the shared system.
    public void BindClockEpoch(PreciseTime epoch)
    {
        // Each body stores its own epoch, so every body is updated in turn. ClockEpoch then
        // reports the sun's value.
        for (int i = 0; i < Bodies.Count; i++)
            Bodies[i].SetClockEpoch(epoch);
    }

    /// <summary>
    /// Takes the body list and lookup as given, without copying them, and derives LightSources from
    /// the bodies.
    /// </summary>
    private SolarSystem(IReadOnlyList<CelestialBody> bodies, Dictionary<string, CelestialBody> byId,
        CelestialBody sun, SolarSystemScale scale, TerrainGeneration terrainGeneration, object definitionIdentity)
    {
        TerrainGeneration = terrainGeneration;
        Bodies = bodies;
        _byId = byId;
        Sun = sun;
        Scale = scale;
        _definitionIdentity = definitionIdentity;
        var lights = new List<CelestialBody>();
        for (int i = 0; i < bodies.Count; i++)
            if (bodies[i].Luminosity > 0) lights.Add(bodies[i]);
        LightSources = lights.ToArray();
    }

    public CelestialBody ById(string id)
    {
        // Unknown ids throw; TryById is the variant that returns null instead.
        if (_byId.TryGetValue(id, out var b)) return b;
        throw new KeyNotFoundException($"Unknown body id '{id}'");
    }

    public CelestialBody? TryById(string id) => _byId.TryGetValue(id, out var b) ? b : null;

    /// <summary>
    /// Each call builds a new system at full scale from the cached default catalog. The definitions
    /// and cached terrains are shared between calls; the bodies are not.
    /// </summary>
    public static SolarSystem Standard() => FromCatalog(DefaultCatalog());

    /// The standard catalog at a different `scale`.
    public static SolarSystem Standard(SolarSystemScale scale) =>
        FromCatalog(DefaultCatalog(), scale);

    /// <summary>
    /// The generated picture replaces the authored one only when the authored picture is missing or
    /// not drawable and generated art is available. Otherwise the authored picture is returned,
    /// which may be null.
    /// </summary>
    internal static BodyPicture? ShownPicture(BodyAppearance? appearance)
    {
        if (appearance is { } look && look.Picture is not { IsDrawable: true }
            && PlanetArtBaker.HasGeneratedArt(look))
            return PlanetArtBaker.GeneratedPicture(look);
        return appearance?.Picture;
    }

    /// <summary>Ocean traced from the generated art, kept only while the tropics still show
    /// enough land.</summary>
    private static WaterMapProjection? GeneratedWaterMap(BodyDef def, WaterDef water)
    {
        // Traces only when asked to, with no authored map file, when the art paints liquid, and
        // when a shown picture exists to project onto.
        if (!water.MapFromGeneratedArt || water.MapFile is not null
            || def.Appearance?.GeneratedArt is not { } art || !PlanetArtBaker.PaintsLiquid(art)
            || ShownPicture(def.Appearance) is not { } picture)
            return null;
        // The map is baked once per art and size, with the size derived from the body radius.
        var map = GeneratedWaterMaps.GetValue(art, _ => new GeneratedMapSlot())
            .For(art, def.Appearance!, PlanetArtBaker.LiquidMapSizeFor(def.Radius));
        if (map is null)
            return null;
        // The projection radius is the sea surface; e.g. a 6,000 km body with SeaLevelFraction
        // 0.001 puts its sea at 6,006 km. Cutout and rotation follow the shown picture.
        var projection = new WaterMapProjection(map, def.Radius * (1 + water.SeaLevelFraction),
            picture.Cutout, picture.RotationRad);
        // A map with too little land in the tropics is dropped, and the body then gets no
        // generated ocean.
        return HasLandInTheTropics(projection, art, picture.RotationRad) ? projection : null;
    }

    /// Probes the full ring at rim angles inside the tropics and requires a minimum share of land.
    private const int TropicsProbeSteps = 1024;
    private const double TropicsLatitudeSine = 0.34; // 19.9 degrees, just clear of +-20.
    /// <summary>
    /// At least 5% of the tropical probes must be dry.
    /// </summary>
    private const double TropicsMinimumLandShare = 0.05;

    /// <summary>
    /// Counts the probes whose rim latitude sine lies within 0.34 and, among them, those where the
    /// projected distance is zero or below. E.g. 400 tropical probes need at least 20 such dry
    /// probes.
    /// </summary>
    private static bool HasLandInTheTropics(
        WaterMapProjection projection, BodyGeneratedArt art, double rotation)
    {
        int wide = 0, dry = 0;
        for (int i = 0; i < TropicsProbeSteps; i++)
        {
            double angle = i * 2.0 * Math.PI / TropicsProbeSteps;
            if (Math.Abs(PlanetArtBaker.RimLatitudeSine(art, rotation, angle)) > TropicsLatitudeSine)
                continue;
            wide++;
            if (projection.DistanceAtAngle(angle) <= 0)
                dry++;
        }
        // With no probe inside the band the result is false, so a map is never kept on the
        // strength of zero samples.
        return wide > 0 && dry >= wide * TropicsMinimumLandShare;
    }

    /// <summary>The authored coast detail, plus a flat zone around the spawn angle.</summary>
    private static CoastDetailDef CoastDetailFor(BodyDef def, WaterDef water)
    {
        // A body without a spawn angle keeps the authored or default detail unchanged.
        var detail = water.CoastDetail ?? CoastDetailDef.Default;
        if (def.SpawnAngleRad is not { } spawn)
            return detail;
        // The authored zones are copied into a larger array with the spawn zone appended, so the
        // authored list is not modified. The with expression returns a new detail.
        var zones = new CoastFlatZone[detail.FlatZones.Count + 1];
        for (int i = 0; i < detail.FlatZones.Count; i++) zones[i] = detail.FlatZones[i];
        // The zone radius is the smaller of 300 m and 1% of the radius: a 20 km body gets 200 m, a
        // 6,000 km body gets 300 m.
        zones[^1] = new CoastFlatZone(spawn, Math.Min(SpawnFlatZoneRadiusMetres, def.Radius * 0.01));
        return detail with { FlatZones = zones };
    }

    private static (List<CaveFunnel> Funnels, RadialSolidField Field) CavesFor(
        BodyDef def, Water? water, Terrain terrain, TerrainGeneration terrainGeneration)
    {
        // Bodies with neither caves nor free tracks get an empty funnel list and the shared empty
        // field, without touching the cache.
        if (def.Terrain is not { } authored
            || (authored.Caves is not { Count: > 0 } && authored.FreeTracks is not { Count: > 0 }))
            return (new List<CaveFunnel>(), RadialSolidField.Empty);
        // The first caller for a definition and generation compiles with its own terrain and
        // water. Later systems of that definition and generation reuse that build, whatever
        // terrain and water they pass.
        var cached = CaveBuilds.GetValue(def, _ => new Dictionary<TerrainGeneration, CaveBuild>());
        lock (cached)
        {
            if (!cached.TryGetValue(terrainGeneration, out var build))
            {
                // Caves compile against the terrain passed in. The field is then built on that
                // terrain reshaped by the funnels, so floors and surface decks see the funnels.
                var tracks = CompileCaves(def, terrain, out var funnels);
                var shaped = funnels.Count > 0 ? new CaveFunnelTerrain(terrain, funnels) : terrain;
                cached[terrainGeneration] = build = new CaveBuild(
                    funnels, BuildAuthoredField(def, water, shaped, tracks));
            }
            return (build.Funnels, build.Field);
        }
    }

    public static SolarSystem FromCatalog(IReadOnlyList<BodyDef> defs) =>
        FromCatalog(defs, SolarSystemScale.Full);

    public static SolarSystem FromCatalog(
        IReadOnlyList<BodyDef> defs, SolarSystemScale scale,
        TerrainGeneration terrainGeneration = TerrainGeneration.ContinuousSeams)
    {
        // Only the three listed generations are accepted; any other enum value throws before the
        // catalog is examined.
        if (terrainGeneration is not (TerrainGeneration.Legacy
            or TerrainGeneration.ContinuousSeams or TerrainGeneration.ClosedSeams))
            throw new ArgumentOutOfRangeException(nameof(terrainGeneration));
        // Keeps the unprojected list so the definition source can hand it back as the authored
        // catalog.
        var source = defs;
        BodyCatalogValidation.Validate(defs);
        // A zero, negative, infinite or NaN length factor is rejected. Catalog validation has
        // already run on the unprojected definitions.
        if (scale.LengthFactor <= 0 || !double.IsFinite(scale.LengthFactor))
            throw new ArgumentOutOfRangeException(nameof(scale));
        // Project once, at the catalog boundary.
        if (scale != SolarSystemScale.Full)
        {
            // At any scale other than Full every definition is replaced by its projection, and
            // everything below reads only the projected values.
            var scaled = new List<BodyDef>(defs.Count);
            for (int i = 0; i < defs.Count; i++) scaled.Add(SolarSystemScale.Project(defs[i], scale));
            defs = scaled;
        }

        // byId fills as bodies are built. defById holds every definition from the start, so
        // members, partners and barycenters can be read before they are built.
        var byId = new Dictionary<string, CelestialBody>(defs.Count);
        var defById = new Dictionary<string, BodyDef>(defs.Count);
        for (int i = 0; i < defs.Count; i++) defById[defs[i].Id] = defs[i];

        // Build parents-first.
        var built = new List<CelestialBody>(defs.Count);
        // Each pass scans the remaining list backwards and builds every body whose parent already
        // exists. Removing at the current index while walking down leaves the unvisited indices
        // valid. A child at a lower index than its parent is built in the same pass.
        var remaining = new List<BodyDef>(defs);
        while (remaining.Count > 0)
        {
            bool progressed = false;
            for (int i = remaining.Count - 1; i >= 0; i--)
            {
                var d = remaining[i];
                if (d.ParentId != null && !byId.ContainsKey(d.ParentId)) continue;

                CelestialBody? parent = null;
                KeplerianElements? orbit = null;
                // Assigned on every branch below. A body that is neither a pair member nor has
                // both a parent id and an orbit gets an infinite SOI and is built without a
                // parent.
                double soi;
                // A barycenter's gravitational parameter is the sum of its two members' authored
                // values, e.g. 3 and 1 give 4.
                double? pairMu = null;
                if (d.Binary is { } pairDef)
                    pairMu = defById[pairDef.PrimaryId].AuthoredMu + defById[pairDef.SecondaryId].AuthoredMu;
                // A member circles the barycenter, not its partner body: its ellipse is the pair's
                // relative orbit scaled by the partner's share.
                var memberOf = d.ParentId is not null && defById[d.ParentId].Binary is { } m && m.Lists(d.Id)
                    ? defById[d.ParentId] : null;
                // A member's parent is its barycenter, which already exists because a body is
                // built only after its parent.
                if (memberOf is not null)
                {
                    parent = byId[d.ParentId!];
                    (orbit, soi) = BuildBinaryMemberOrbit(d, memberOf, defById, parent);
                }
                else if (d.ParentId is not null && d.Orbit is not null)
                {
                    // An ordinary orbit uses the parent's gravitational parameter. The SOI starts
                    // from the Laplace estimate on the semi-major axis, using the pair's summed mu
                    // when this body is itself a barycenter.
                    parent = byId[d.ParentId];
                    orbit = BuildOrbit(d.Orbit.Value, parent.Mu);
                    soi = SoiRadius(pairMu ?? d.AuthoredMu, parent, orbit);
                    // An authored SOI in kilometres replaces the estimate, e.g. 50 becomes 50,000
                    // m, but it never exceeds a finite parent SOI.
                    if (d.SoiRadiusKm is { } soiKm)
                    {
                        soi = soiKm * 1000.0;
                        if (!double.IsInfinity(parent.SoiRadius))
                            soi = Math.Min(soi, parent.SoiRadius);
                    }
                    // A satellite of a pair is capped by CircumbinarySoiCap. With periapsis 100
                    // and pair envelope 40 it gets at most 60 × 0.85 = 51, and 0 once the
                    // periapsis falls inside the envelope.
                    if (defById[d.ParentId].Binary is { } cpair)
                        soi = Math.Min(soi,
                            CircumbinarySoiCap(orbit.PeriapsisRadius, PairEnvelope(cpair, defById)));
                }
                else soi = double.PositiveInfinity;

                // The smallest SOI that still clears the given contact radius; a binary member
                // stays inside its share of the pair's periapsis.
                double SoiFloor(double contactRadius)
                {
                    // E.g. a contact radius of 1,000 km gives a 1,500 km floor. A pair member is
                    // held to 85% of its periapsis about the barycenter instead, when that is
                    // smaller.
                    double floor = contactRadius * MinSoiPerContactRadius;
                    if (memberOf is not null && orbit is not null)
                        floor = Math.Min(floor, orbit.PeriapsisRadius * BinaryMemberSoiFraction);
                    return floor;
                }

                GasEnvelope? gas = null;
                // Core temperature is raised to at least the one-bar temperature. A non-positive
                // maximum density falls back to the atmosphere's surface density, or to 0 without
                // an atmosphere.
                if (d.Gas is { } gasDef)
                {
                    double envelopeDensity = d.Atmosphere?.SurfaceDensity ?? 0.0;
                    gas = new GasEnvelope
                    {
                        CoreRadius = d.Radius * gasDef.CoreRadiusFraction,
                        OneBarTemperatureK = gasDef.OneBarTemperatureK,
                        LapseKPerMetre = gasDef.LapseKPerMetre,
                        CoreTemperatureK = Math.Max(gasDef.CoreTemperatureK, gasDef.OneBarTemperatureK),
                        MaxDensity = gasDef.MaxDensity > 0 ? gasDef.MaxDensity : envelopeDensity,
                    };
                }

                Atmosphere? atm = null;
                // For a gas giant the atmosphere gets the envelope's maximum density and the core
                // offset, core radius minus body radius, which is negative. The profile compiles
                // against the radius divided by the length factor, which at full scale is the
                // radius itself.
                if (d.Atmosphere is { } a)
                    atm = new Atmosphere(a.SurfaceDensity, a.ScaleHeight, a.TopAltitude,
                        gas?.MaxDensity ?? 0, gas != null ? gas.CoreRadius - d.Radius : 0,
                        a.EntryFx, a.BuoyancyMultiplier, a.Breathable,
                        a.ResolvedSurfacePressure(d.SurfaceGravity), a.Profile?.Compile(d.Radius / scale.LengthFactor, d.SurfaceGravity), a.AltitudeScale);

                Water? water = null;
                // An authored map is projected at the sea surface with the shown picture's cutout
                // and rotation, defaulting to 1.0 and 0.0. Otherwise a map traced from generated
                // art is tried. Either map gets the coast detail, including the spawn flat zone,
                // and an id-derived seed.
                if (d.Water is { } w)
                {
                    // Density, temperature, viscosity and heat transfer all come from the liquid
                    // preset. Unset optical and wave values take defaults below, e.g. 0.75 surface
                    // opacity, 16 m wavelength, a 2π s period, 20 km coast width, 25 m/s
                    // splashdown and 4,000 m maximum depth, which also serves as the depth at
                    // white.
                    var preset = LiquidPreset.Of(w);
                    water = new Water
                    {
                        SurfaceOpacity = w.SurfaceOpacity ?? 0.75,
                        FarOpacity = w.FarOpacity ?? 1.0,
                        DeepOpacity = w.DeepOpacity ?? 0.95,
                        SurfaceVisibilityMetres = w.SurfaceVisibilityMetres ?? 1200,
                        DeepVisibilityMetres = w.DeepVisibilityMetres ?? 300,
                        DarknessDepthMetres = w.DarknessDepthMetres ?? 500,
                        WaveAmplitudeMetres = w.WaveAmplitudeMetres,
                        WaveLengthMetres = w.WaveLengthMetres > 0 ? w.WaveLengthMetres : 16,
                        WavePeriodSeconds = w.WavePeriodSeconds > 0 ? w.WavePeriodSeconds : 2 * Math.PI,
                        WaveHarmonics = w.WaveHarmonics ?? Array.Empty<WaveComponent>(),
                        Map = (w.Map is { } wmap
                            ? new WaterMapProjection(WaterMap2D.FromDef(wmap),
                                d.Radius * (1 + w.SeaLevelFraction),
                                ShownPicture(d.Appearance)?.Cutout ?? 1.0,
                                ShownPicture(d.Appearance)?.RotationRad ?? 0.0)
                            : GeneratedWaterMap(d, w))?.WithCoastDetail(
                                CoastDetailFor(d, w), (w.CoastDetail ?? CoastDetailDef.Default).SeedFor(d.Id)),
                        CoastWidthMetres = w.CoastWidthMetres > 0 ? w.CoastWidthMetres : 20000,
                        DeepWidthMetres = w.DeepWidthMetres,
                        SeaLevel = d.Radius * w.SeaLevelFraction,
                        SurfaceColor = w.SurfaceColor,
                        DeepColor = w.DeepColor,
                        SurfaceStrokeMetres = w.SurfaceStrokeMetres,
                        Density = preset.DensityKgPerM3,
                        Liquid = w.Liquid ?? default,
                        TemperatureK = preset.TemperatureK,
                        ViscosityPaS = preset.ViscosityPaS,
                        HeatTransferWPerM2K = preset.HeatTransferWPerM2K,
                        SplashdownSpeed = w.SplashdownSpeed > 0 ? w.SplashdownSpeed : 25,
                        MaxDepth = w.MaxDepth > 0 ? w.MaxDepth : 4000,
                        ShoreColor = w.ShoreColor,
                        DepthMapFile = w.DepthMapFile,
                        DepthAtWhiteMetres = w.DepthAtWhiteMetres
                            ?? (w.MaxDepth > 0 ? w.MaxDepth : 4000),
                    };
                }

                // The base terrain is shared across systems. The wrappers below are created per
                // build: the water map first, then the cave funnels.
                var terrain = BaseTerrainFor(d, terrainGeneration);
                var waterMap = water?.Map;
                // Only a body with a water map has its terrain shaped by sea level and coast
                // width.
                if (waterMap is not null)
                    terrain = new WaterMappedTerrain(terrain, waterMap,
                        water!.SeaLevel, water.CoastWidthMetres);

                // The cheap ceiling decides whether the exact upper bound is needed at all.
                if (parent is not null)
                {
                    // The sea surface counts as contact too, so the SOI must clear whichever is
                    // higher: the tallest terrain or the sea.
                    double seaLevel = water?.SeaLevel ?? 0;
                    // When the SOI already clears the floor computed from the ceiling, the exact
                    // bound is skipped unless SoiFloorAlwaysExact is set. Otherwise the SOI is
                    // raised to the floor from the exact upper bound when it falls short. The SOI
                    // is never lowered here.
                    if (soi < SoiFloor(d.Radius + Math.Max(terrain.MaxAbsHeightCeiling, seaLevel))
                        || SoiFloorAlwaysExact)
                    {
                        double exact = SoiFloor(d.Radius + Math.Max(terrain.MaxAbsHeightUpperBound, seaLevel));
                        if (soi < exact)
                            soi = exact;
                    }
                }

                // Funnels are added after the SOI check, so the SOI floor is measured on terrain
                // without them.
                var (funnels, caveField) = CavesFor(d, water, terrain, terrainGeneration);
                if (funnels.Count > 0)
                    terrain = new CaveFunnelTerrain(terrain, funnels);

                // The mask is looked up per definition, but decoded once per distinct content
                // through MaterialMaskForContent.
                MaterialMask2D? authoredMask = d.Terrain is { MaterialMask: not null }
                    ? MaterialMaskCache.GetValue(d, body => MaterialMaskForContent(body.Terrain!.Value.MaterialMask!.Value))
                    : null;
                Func<MaterialField2D.BaseGeometry>? geometryFactory = null;
                // The cast sees the outermost wrapper, so a water-mapped body whose terrain gained
                // cave funnels gets no geometry factory.
                var cap = terrain as WaterMappedTerrain;
                if (cap is not null)
                {
                    // Deferred, so the shared water geometry is built only when a body first asks
                    // for it.
                    geometryFactory = () => SharedWaterGeometry(d, cap, authoredMask, terrainGeneration);
                }

                // A barycenter is built with zero radius and zero surface gravity and takes the
                // pair's summed parameter as its mu. Ground zones are attached only when there are
                // at least 8 desert mask samples.
                var body = new CelestialBody(d.Id, d.Name,
                    radius: d.Binary is null ? d.Radius : 0,
                    surfaceGravity: d.Binary is null ? d.SurfaceGravity : 0,
                    soiRadius: soi,
                    parent: parent,
                    orbit: orbit,
                    atmosphere: atm,
                    appearance: d.Appearance,
                    systemScale: scale,
                    muOverride: pairMu)
                {
                    IsBarycenter = d.Binary is not null,
                    BinaryMemberOf = memberOf is not null ? parent : null,
                    Water = water,
                    Terrain = terrain,
                    ThermalEnvironment = d.ThermalEnvironment,
                    Radiation = d.Radiation,
                    Resources = d.Resources,
                    Gas = gas,
                    KindOverride = d.Kind,
                    AuthoredSpawnAngleRad = d.SpawnAngleRad,
                    AuthoredLuminosity = d.Luminosity,
                    BlackHole = d.BlackHole,
                    Accretion = d.Accretion,
                    AuthoredSolidField = caveField,
                    AuthoredMaterialMask = authoredMask,
                    AuthoredMaterialGeometryFactory = geometryFactory,
                    GroundZones = d.GroundZones is { } groundZones
                        && groundZones.DesertMaskSamples is { Count: >= 8 } dense
                        ? new GroundZoneMask(dense) : null,
                    MapFeatures = MapFeaturesOf(d),
                };

                // Registering the body lets its children pass the parent test later in this same
                // pass.
                built.Add(body);
                byId[d.Id] = body;
                remaining.RemoveAt(i);
                progressed = true;
            }

            // A whole pass with nothing built means every remaining body waits on a missing or
            // circular parent, so the build stops instead of looping forever.
            if (!progressed)
                throw new System.InvalidOperationException(
                    "Cycle in body parent chain; catalog is malformed.");
        }

        // Binary links need both members built, so they are set only after the loop. The
        // barycenter learns its primary and secondary, and each member learns its partner.
        for (int i = 0; i < built.Count; i++)
        {
            var body = built[i];
            if (!body.IsBarycenter || defById[body.Id].Binary is not { } pair) continue;
            var primary = byId[pair.PrimaryId];
            var secondary = byId[pair.SecondaryId];
            body.BinaryPrimary = primary;
            body.BinarySecondary = secondary;
            primary.BinaryPartner = secondary;
            secondary.BinaryPartner = primary;
        }
        // Widen the heavier member's SOI once every body, and so every sibling SOI, is built.
        for (int i = 0; i < built.Count; i++)
            if (built[i].IsBarycenter)
                WidenDominantMemberSoi(built[i], built);

        CelestialBody sun = built[0];
        // The definition source freezes the projected list as the body catalog and the original
        // list as the authored one.
        return new SolarSystem(built.AsReadOnly(), byId, sun, scale, terrainGeneration, new DefinitionSource(defs, source));
    }

    /// <summary>The SOI ceiling of a satellite circling a pair: a share of its clearance between
    /// its periapsis and the pair's envelope.</summary>
    public static double CircumbinarySoiCap(double periapsis, double pairEnvelope) =>
        Math.Max(0, periapsis - pairEnvelope) * BinaryMemberSoiFraction;

    /// <summary>The farthest reach of a pair around its barycenter: each member's apoapsis
    /// about the barycenter plus the larger of its radius and its own SOI.</summary>
    public static double PairEnvelope(BodyBinaryDef pair, IReadOnlyDictionary<string, BodyDef> defById)
    {
        // E.g. relative apoapsis 100 with parameters 3 and 1: the primary sits 25 from the
        // barycenter and the secondary 75. Each distance is extended by the larger of that
        // member's radius and its member SOI, and the larger reach is returned.
        var primary = defById[pair.PrimaryId];
        var secondary = defById[pair.SecondaryId];
        double primaryMu = primary.AuthoredMu, secondaryMu = secondary.AuthoredMu;
        double total = primaryMu + secondaryMu;
        var relativeOrbit = pair.RelativeOrbit;
        // Without a positive total the mass shares are undefined, so the whole relative apoapsis
        // is returned instead.
        if (!(total > 0))
            return relativeOrbit.Apoapsis;
        return Math.Max(
            relativeOrbit.Apoapsis * secondaryMu / total
                + Math.Max(primary.Radius, BinaryMemberSoi(primaryMu, secondaryMu, relativeOrbit)),
            relativeOrbit.Apoapsis * primaryMu / total
                + Math.Max(secondary.Radius, BinaryMemberSoi(secondaryMu, primaryMu, relativeOrbit)));
    }

    /// <summary>The SOI of one member of a pair, capped to a share of its distance from the
    /// barycenter at periapsis.</summary>
    public static double BinaryMemberSoi(double muSelf, double muOther, BodyOrbitDef relativeOrbit)
    {
        // With periapsis 100, own 3 and other 1, the Laplace-style term is 100 × 3^0.4 ≈ 155.2 and
        // the cap is 100 × 0.25 × 0.85 = 21.25, so 21.25 is returned. A massless partner leaves
        // the periapsis itself as the first term.
        double m = muSelf + muOther;
        // The partner's mass share equals this member's share of the separation from the
        // barycenter. Zero total mass splits the separation evenly.
        double mass = m > 0 ? muOther / m : 0.5;
        return Math.Min(
            muOther > 0
                ? relativeOrbit.Periapsis * DeterministicMath.Pow(muSelf / muOther, 0.4)
                : relativeOrbit.Periapsis,
            relativeOrbit.Periapsis * mass * BinaryMemberSoiFraction);
    }

    /// A member's orbit about the barycenter: the pair's relative orbit scaled by the partner's
    /// share of the mass, flipped half a turn for the secondary, with its own member SOI.
    private static (KeplerianElements Orbit, double Soi) BuildBinaryMemberOrbit(
        BodyDef member, BodyDef barycenter, IReadOnlyDictionary<string, BodyDef> defById, CelestialBody parent)
    {
        // E.g. relative periapsis 100 and apoapsis 140, with own 3 and partner 1, give share 0.25.
        // The member then orbits the barycenter between 25 and 35. The secondary's ellipse is
        // turned by π so the two stay on opposite sides.
        var pair = barycenter.Binary!.Value;
        var other = defById[pair.OtherMember(member.Id)];
        double own = member.AuthoredMu, otherMu = other.AuthoredMu;
        double total = own + otherMu;
        double share = total > 0 ? otherMu / total : 0.5;
        var axes = pair.RelativeOrbit;
        bool secondary = member.Id == pair.SecondaryId;
        var orbitDef = new BodyOrbitDef(
            axes.Periapsis * share, axes.Apoapsis * share,
            secondary ? axes.ArgumentOfPeriapsis + Math.PI : axes.ArgumentOfPeriapsis,
            axes.MeanAnomalyAtEpoch, axes.Prograde);
        // The parameter felt about the barycenter is the partner's cubed over the total squared,
        // e.g. 1³/4² = 0.0625 for the heavier member above. With no mass at all it falls back to
        // the parent's.
        double barycenterMu = total > 0 ? otherMu * otherMu * otherMu / (total * total) : parent.Mu;
        var orbit = BuildOrbit(orbitDef, barycenterMu);
        // The member SOI is computed from the full relative orbit, not the scaled one.
        double soi = BinaryMemberSoi(own, otherMu, axes);
        return (orbit, soi);
    }

    /// <summary>Widens the heavier member's SOI toward its partner, within the pair's SOI and
    /// clear of the pair's other satellites. The partner's SOI shrinks only when that is needed
    /// for the enclosure and its own satellites still fit.</summary>
    private static void WidenDominantMemberSoi(CelestialBody pair, IReadOnlyList<CelestialBody> bodies)
    {
        // Nothing changes when the pair reports no heavier member or that member has no orbit.
        if (pair.HeavierBinaryMember is not { Orbit: { } self } dominant) return;
        // Starting limit: the SOI, centred at the member's farthest point from the barycenter,
        // must stay inside the pair's SOI.
        double want = pair.SoiRadius - self.ApoapsisRadius;
        var partner = dominant.BinaryPartner!;
        // The member periapses add up to the pair's periapsis separation, because their shares sum
        // to one. That separation bounds the dominant SOI plus the partner's SOI.
        double headroom = self.PeriapsisRadius + partner.Orbit!.PeriapsisRadius;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (ReferenceEquals(body, dominant) || ReferenceEquals(body, partner)
                || !ReferenceEquals(body.Parent, pair) || body.Orbit is not { } o) continue;
            // The gap between the satellite's orbit band and the member's band, on whichever side
            // the satellite lies. The dominant SOI may fill only what the satellite's own SOI
            // leaves of it.
            double overshoot = Math.Max(
                o.PeriapsisRadius - self.ApoapsisRadius,
                self.PeriapsisRadius - o.ApoapsisRadius);
            want = Math.Min(want, overshoot - body.SoiRadius);
        }
        // E.g. with want 30, headroom 100 and partner SOI 90, the target is min(30, 10) × 0.85 =
        // 8.5.
        double target = Math.Min(want, headroom - partner.SoiRadius) * BinaryMemberSoiFraction;
        // The widened SOI must reach twice the member's apoapsis about the barycenter. E.g.
        // apoapsis 10 needs 20, so the 8.5 above falls short.
        double floor = self.ApoapsisRadius * DominantSoiBarycenterEnclosure;
        // Falls back to shrinking the partner. Its ceiling is set so the recomputed target lands
        // just above the floor, e.g. 100 − 20 / 0.85 ≈ 76.47; the factor just above one keeps
        // rounding from dropping the target below it.
        if (target < floor)
        {
            // The partner's SOI may shrink only down to what still clears its surface and its
            // own satellites.
            double partnerCeiling = headroom - floor / BinaryMemberSoiFraction * 1.000000000001;
            // The partner's own floor is 1.5 times the larger of its surface bound and its minimum
            // safe manoeuvre radius, raised to cover each of its satellites' apoapsis plus SOI.
            double campFloor = Math.Max(
                partner.MaxSurfaceRadiusUpperBound, partner.MinSafeManeuverRadiusLowerBound)
                * MinSoiPerContactRadius;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (!ReferenceEquals(body.Parent, partner) || body.Orbit is not { } o) continue;
                campFloor = Math.Max(campFloor, o.ApoapsisRadius + body.SoiRadius);
            }
            // Gives up when the other limits already cap the target below the floor, or when the
            // partner cannot shrink past its own floor. The negated comparison also gives up on
            // NaN.
            if (!(want * BinaryMemberSoiFraction >= floor) || !(partnerCeiling > campFloor))
                return;
            // The partner is only ever shrunk, and only once the recomputed target reaches the
            // floor. In the running example it drops from 90 to about 76.47, and the target
            // becomes just over 20.
            double partnerSoi = Math.Min(partner.SoiRadius, partnerCeiling);
            target = Math.Min(want, headroom - partnerSoi) * BinaryMemberSoiFraction;
            if (target < floor) return;
            partner.SoiRadius = partnerSoi;
        }
        // Widening only: never shrinks the dominant member's SOI.
        if (target >= floor && target > dominant.SoiRadius) dominant.SoiRadius = target;
    }

    /// <summary>
    /// Compiles each authored cave into a free track and, when the cave yields one, a surface
    /// funnel. The tracks are returned paired with their names.
    /// </summary>
    private static List<(FreeTrackDef Track, string? Name)> CompileCaves(BodyDef def, Terrain terrain, out List<CaveFunnel> funnels)
    {
        funnels = new List<CaveFunnel>();
        var tracks = new List<(FreeTrackDef, string?)>();
        // Without caves there is nothing to compile, even when free tracks exist;
        // BuildAuthoredField adds those.
        if (def.Terrain is not { Caves: { Count: > 0 } caves })
            return tracks;

        // Free-track ids share the same namespace as surface patch ids; keep generated caves away from authored patches.
        int nextTrackId = 1;
        // E.g. authored track ids 1 and 4 make the caves take ids 5, 6 and onward.
        if (def.Terrain is { FreeTracks: { } authored })
            foreach (var authoredTrack in authored)
                nextTrackId = Math.Max(nextTrackId, authoredTrack.Id + 1);

        for (int i = 0; i < caves.Count; i++)
        {
            var track = TerrainCaves.Compile(caves[i], def.Radius, th => terrain.HeightAt(th, 0), nextTrackId++, out var funnel);
            if (funnel is { } f) funnels.Add(f);
            // Unnamed caves are labelled by their one-based position, e.g. the third becomes #3.
            tracks.Add((track, string.IsNullOrWhiteSpace(caves[i].Name) ? $"#{i + 1}" : caves[i].Name));
        }
        return tracks;
    }

    /// Builds the solid field from the authored free tracks and the compiled caves; every track
    /// must stay above the sea and no two tracks may overlap.
    private static RadialSolidField BuildAuthoredField(
        BodyDef def, Water? water, Terrain terrain,
        List<(FreeTrackDef Track, string? Name)> caveTracks)
    {
        // Without any free tracks or cave tracks, the shared empty field is returned.
        if (def.Terrain is not { } authored
            || (authored.FreeTracks is not { Count: > 0 } && caveTracks.Count == 0))
            return RadialSolidField.Empty;

        // Authored tracks come first with null labels, then the caves with their names. The label
        // decides the error wording and the last constructor argument of each built track.
        var tracks = new List<FreeTrackDef>();
        var labels = new List<string?>();
        if (authored.FreeTracks is { } generated)
            foreach (var track in generated)
            {
                tracks.Add(track);
                labels.Add(null);
            }
        foreach (var (track, name) in caveTracks)
        {
            tracks.Add(track);
            labels.Add(name);
        }
        var built = new RadialFreeTrack[tracks.Count];
        // No floor may reach below the highest waves of the sea.
        double seaCeiling = water is null ? double.NegativeInfinity
            : def.Radius + water.SeaLevel + water.WaveEnvelopeMetres;
        for (int i = 0; i < tracks.Count; i++)
        {
            var track = tracks[i];
            int count = track.FloorHeightsMetres.Count;
            var floor = new double[count];
            var roof = new double[count];
            var deck = new double[count];
            // The start angle is wrapped into [0, 2π), e.g. −0.5 becomes about 5.783. Every sample
            // angle is measured from it.
            double firstAngle = track.ThetaStartRad % (2 * Math.PI);
            if (firstAngle < 0) firstAngle += 2 * Math.PI;
            for (int j = 0; j < count; j++)
            {
                // Heights become radii from the centre. The deck is the terrain surface at each
                // sample angle.
                floor[j] = def.Radius + track.FloorHeightsMetres[j];
                roof[j] = def.Radius + track.RoofHeightsMetres[j];
                deck[j] = def.Radius + terrain.HeightAt(firstAngle + j * track.ThetaStepRad, 0);
                // Any sample floor below the sea's highest waves fails the whole build. seaCeiling
                // is negative infinity without water, so a dry body never fails this test.
                if (floor[j] < seaCeiling)
                {
                    if (labels[i] is { } name)
                        throw new InvalidOperationException(
                            $"Body '{def.Id}' cave {name} reaches below the sea's " +
                            "highest waves; caves must stay dry. Place it under higher ground or make it shallower.");
                    throw new InvalidOperationException(
                        $"Body '{def.Id}' free track {track.Id} dips below " +
                        $"the water wave envelope; raise its floor or use a Cartesian material mask for wet concavities.");
                }
            }

            built[i] = new RadialFreeTrack(track.Id, firstAngle, track.ThetaStepRad,
                floor, roof, true, deck, th => def.Radius + terrain.HeightAt(th, 0), labels[i] is not null);
            // Samples alone can miss a dip, because a straight floor chord between two samples
            // passes closer to the centre. E.g. two points 0.1 rad apart on a 6,000 km circle have
            // a midpoint about 7.5 km lower. So each floor segment's closest point to the origin
            // is also tested.
            if (water is not null)
                for (int j = 0; j < built[i].SegmentCount; j++)
                {
                    built[i].GetSegment(j, out double a, out double c, out double b, out double e,
                        out _, out _, out var kind);
                    if (kind != RadialFreeTrack.BoundaryKind.Floor) continue;
                    double fx = b - a, fz = e - c, l2 = fx * fx + fz * fz;
                    // u is the origin's projection onto the segment, clamped to its ends. A
                    // zero-length segment uses its start point.
                    double u = l2 > 0 ? Math.Clamp(-(a * fx + c * fz) / l2, 0, 1) : 0;
                    double x = a + fx * u, z = c + fz * u;
                    if (x * x + z * z < seaCeiling * seaCeiling)
                        throw new InvalidOperationException(
                            $"Body '{def.Id}' free track {track.Id} floor segment dips below " +
                            "the water wave envelope; raise its floor or use a Cartesian material mask for wet concavities.");
                }
        }

        // Every pair of tracks is compared, so the work grows with the square of the track count.
        // The first overlap throws and names both ids.
        for (int i = 0; i < built.Length; i++)
            for (int j = i + 1; j < built.Length; j++)
                if (AuthoredTracksOverlap(built[i], built[j], th => def.Radius + terrain.HeightAt(th, 0)))
                    throw new InvalidOperationException(
                        $"Body '{def.Id}' authored free tracks {built[i].Id} and " +
                        $"{built[j].Id} overlap; the bake must merge them.");

        var field = new RadialSolidField(built);
        field.ValidateColumnCap(4);
        return field;
    }

    /// <summary>
    /// Start angles lie in [0, 2π) but end angles can pass 2π. A track from 6.0 to 6.5 and one from
    /// 0.1 to 0.3 meet only when the second is shifted by +2π, to about 6.38–6.58.
    /// </summary>
    private static bool AuthoredTracksOverlap(
        RadialFreeTrack a, RadialFreeTrack b, Func<double, double> envelopeAt)
    {
        // Also test the second track shifted a full turn either way, so overlaps across the wrap are found.
        return AuthoredTracksOverlapShifted(a, b, 0, envelopeAt)
            || AuthoredTracksOverlapShifted(a, b, 2 * Math.PI, envelopeAt)
            || AuthoredTracksOverlapShifted(a, b, -2 * Math.PI, envelopeAt);
    }

    private static bool AuthoredTracksOverlapShifted(
        RadialFreeTrack a, RadialFreeTrack b, double bShift, Func<double, double> envelopeAt)
    {
        // The common arc after shifting the second track; only angles inside it are tested below.
        double first = Math.Max(a.ThetaStart, b.ThetaStart + bShift);
        double last = Math.Min(a.ThetaEnd, b.ThetaEnd + bShift);
        if (last <= first) return false; // disjoint arcs (after the shift) cannot overlap

        // Interval overlap at the sample angles of either track, with both roofs clipped to the surface.
        foreach (var track in new[] { a, b })
        {
            double shift = ReferenceEquals(track, b) ? bShift : 0.0;
            // The samples of both tracks are tested, so an overlap lying between one track's
            // samples can still be caught at the other's.
            for (int i = 0; i < track.SampleCount; i++)
            {
                double th = track.ThetaStart + i * track.ThetaStep + shift;
                if (th < first || th > last) continue;
                // The second track is queried at its own unshifted angle. Angles where either
                // track has no interval are skipped.
                if (!a.TryIntervalAt(th, out double floorA, out double roofA)
                    || !b.TryIntervalAt(th - bShift, out double floorB, out double roofB)) continue;
                double e = envelopeAt(th);
                // Roofs are clipped to the surface envelope, so parts of a track above ground
                // never count as overlap.
                roofA = Math.Min(roofA, e);
                roofB = Math.Min(roofB, e);
                // Overlap needs the open intervals to intersect and both to stay non-empty after
                // clipping. Touching ends do not count.
                if (floorA < roofB && floorB < roofA && roofA > floorA && roofB > floorB)
                    return true;
            }
        }

        // Proper crossings between the boundary segments, with the second track rotated by the shift.
        double cos = Math.Cos(bShift), sin = Math.Sin(bShift);
        // A full-turn rotation leaves points in place up to rounding, so each call compares the
        // tracks' own Cartesian segments. The common-arc test above still decides whether this
        // part runs.
        for (int i = 0; i < a.SegmentCount; i++)
        {
            a.GetSegment(i, out double ax, out double ay, out double bx, out double by, out _, out _, out _);
            for (int j = 0; j < b.SegmentCount; j++)
            {
                b.GetSegment(j, out double cx, out double cy, out double dx, out double dy, out _, out _, out _);
                if (SegmentsCross(ax, ay, bx, by,
                        cx * cos - cy * sin, cx * sin + cy * cos,
                        dx * cos - dy * sin, dx * sin + dy * cos))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Proper crossing of two segments. Endpoint contacts and parallel segments do not count.
    /// </summary>
    private static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // E.g. (0,0)–(2,2) against (0,2)–(2,0): the denominator is −8 and t = u = 0.5, both
        // strictly inside (0, 1), so the segments cross.
        double rx = bx - ax, ry = by - ay;
        double sx = dx - cx, sy = dy - cy;
        double denominator = rx * sy - ry * sx;
        // A near-zero cross product means the segments are parallel or collinear, which counts as
        // no crossing even when they overlap.
        if (Math.Abs(denominator) < 1e-18)
            return false;
        double qx = cx - ax, qy = cy - ay;
        double t = (qx * sy - qy * sx) / denominator;
        double u = (qx * ry - qy * rx) / denominator;
        return t > 0 && t < 1 && u > 0 && u < 1;
    }

    /// <summary>
    /// Turns periapsis and apoapsis into semi-major axis and eccentricity, e.g. 6,000 and 10,000
    /// give a = 8,000 and e = 0.25. It then converts the mean anomaly at epoch to the true anomaly.
    /// </summary>
    private static KeplerianElements BuildOrbit(BodyOrbitDef def, double parentMu)
    {
        double rPe = def.Periapsis;
        double rAp = def.Apoapsis;
        double a = (rPe + rAp) / 2;
        double e = (rAp - rPe) / (rAp + rPe);
        double nu = TrueFromMean(def.MeanAnomalyAtEpoch, e);

        return new KeplerianElements(
            mu: parentMu,
            semiMajorAxis: a,
            eccentricity: e,
            argumentOfPeriapsis: def.ArgumentOfPeriapsis,
            trueAnomalyAtEpoch: nu,
            prograde: def.Prograde);
    }

    private static double TrueFromMean(double m, double e)
    {
        // Newton's method on Kepler's equation E − e sin E = M. It starts at M below eccentricity
        // 0.8 and at π otherwise, and takes at most 16 steps, stopping once a step is under 1e-12.
        double E = (e < 0.8) ? m : System.Math.PI;
        for (int i = 0; i < 16; ++i)
        {
            double f = E - e * System.Math.Sin(E) - m;
            double fp = 1 - e * System.Math.Cos(E);
            double d = f / fp;
            E -= d;
            if (System.Math.Abs(d) < 1e-12) break;
        }
        // The true anomaly comes from the sine and cosine of the eccentric anomaly, so atan2 picks
        // the quadrant and the result lies in (−π, π].
        double sinNu = System.Math.Sqrt(1 - e * e) * System.Math.Sin(E);
        double cosNu = System.Math.Cos(E) - e;
        return System.Math.Atan2(sinNu, cosNu);
    }

    /// <summary>
    /// Laplace sphere of influence, a × (m/M)^0.4. E.g. a mass ratio of 1e-5 on a 1e8 m orbit gives
    /// 1e8 × 1e-2 = 1e6 m.
    /// </summary>
    private static double SoiRadius(double mu, CelestialBody parent, KeplerianElements orbit)
    {
        double r = orbit.SemiMajorAxis;
        return r * Math.Pow(mu / parent.Mu, 0.4);
    }

    /// The body definitions embedded in this assembly, read once and cached.
    public static IReadOnlyList<BodyDef> DefaultCatalog()
    {
        // Unlocked fast path. Two threads may both load, but the CompareExchange at the end keeps
        // whichever list was stored first, and both threads return that one.
        if (_cachedCatalog != null)
            return _cachedCatalog;
        var asm = typeof(SolarSystem).Assembly;
        string[] allResourceNames = asm.GetManifestResourceNames();
        var resourceNames = new List<string>();
        // Only names matching the body-definition pattern become catalog entries.
        // ReadEmbeddedBodyAsset still searches all resource names.
        foreach (var name in allResourceNames)
            if (IsBodyDefinitionResource(name))
                resourceNames.Add(name);
        if (resourceNames.Count == 0)
            throw new InvalidOperationException(
                "No embedded body JSON found (assets/bodies/*.json). Check the EmbeddedResource glob in the .csproj.");
        // Ordinal sorting on the full resource name gives the catalog a fixed order, whatever
        // order the manifest lists.
        resourceNames.Sort(StringComparer.Ordinal);
        var catalog = new List<BodyDef>(resourceNames.Count);
        foreach (var name in resourceNames)
        {
            using var stream = asm.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream!);
            var json = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
            var errors = new CodecErrors();
            // Sidecar references are resolved against every embedded resource, not only the body
            // files. Any codec error aborts the whole load with ModCodecException.
            BodyDefCodec.ResolveSidecarRefs(json, file => ReadEmbeddedBodyAsset(asm, allResourceNames, file), name, errors);
            if (errors.IsNotEmpty)
                throw new ModCodecException(errors.ToList());
            catalog.Add(BodyDefCodec.FromJson(json, name));
        }
        return Interlocked.CompareExchange(ref _cachedCatalog, catalog, null) ?? catalog;
    }

    /// <summary>
    /// Installs a caller-supplied default catalog only when none is cached yet. The list is
    /// validated and copied. A false result means another catalog is in place, whether it was there
    /// before or won a race.
    /// </summary>
    internal static bool TryInstallDefaultCatalog(IReadOnlyList<BodyDef> definitions)
    {
        if (_cachedCatalog != null)
            return false;
        BodyCatalogValidation.Validate(definitions);
        return Interlocked.CompareExchange(ref _cachedCatalog, new List<BodyDef>(definitions), null) == null;
    }

    /// Matches `bodies.NN_name.json` (or `bodies_`), where the name holds only ASCII letters,
    /// digits and underscores.
    private static bool IsBodyDefinitionResource(string name)
    {
        // Takes the last occurrence of bodies. or bodies_. Both prefixes are seven characters
        // long, so one length skips either.
        int start = name.LastIndexOf("bodies.", StringComparison.Ordinal);
        if (start < 0)
            start = name.LastIndexOf("bodies_", StringComparison.Ordinal);
        if (start < 0)
            return false;
        string file = name.Substring(start + "bodies.".Length);
        // E.g. Assembly.assets.bodies.03_earth.json leaves 03_earth.json: two digits, an
        // underscore and .json, with at least 8 characters in all.
        if (file.Length < 8 || !char.IsAsciiDigit(file[0]) || !char.IsAsciiDigit(file[1])
            || file[2] != '_' || !file.EndsWith(".json", StringComparison.Ordinal))
            return false;
        // Only the part between the underscore and .json is checked for letters, digits and
        // underscores.
        for (int i = 3; i < file.Length - ".json".Length; i++)
        {
            char c = file[i];
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
                return false;
        }
        return true;
    }

    private static string? ReadEmbeddedBodyAsset(Assembly asm, string[] resourceNames, string file)
    {
        const string BodiesPrefix = "res://assets/bodies/";
        if (file.StartsWith(BodiesPrefix, StringComparison.Ordinal))
            file = file.Substring(BodiesPrefix.Length);
        string suffix = "." + file.Replace('\\', '.').Replace('/', '.');
        foreach (var name in resourceNames)
        {
            // The first resource ending with the suffix wins. Null is returned when its stream
            // cannot be opened or nothing matches.
            if (!name.EndsWith(suffix, StringComparison.Ordinal)) continue;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null)
                return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        return null;
    }

    /// <summary>
    /// Holds every body's captured terrain state together with the sun id, scale, generation and
    /// definition identity. From these it can build fresh systems or restore existing ones of the
    /// same definition.
    /// </summary>
    internal sealed class TerrainSnapshot
    {
        private const long ReservedHeaderBytes = 512;
        private readonly object _definitionIdentity;
        private readonly CelestialBody.TerrainSnapshot[] _bodies;
        private readonly string _sunId;
        private readonly SolarSystemScale _scale;
        private readonly TerrainGeneration _terrainGeneration;

        /// <summary>
        /// Captures bodies in system order, which is parents-first; CreateSystem relies on that
        /// order to find each parent.
        /// </summary>
        internal TerrainSnapshot(SolarSystem source)
        {
            _definitionIdentity = source._definitionIdentity;
            _sunId = source.Sun.Id;
            _scale = source.Scale;
            _terrainGeneration = source.TerrainGeneration;
            _bodies = new CelestialBody.TerrainSnapshot[source.Bodies.Count];
            for (int i = 0; i < _bodies.Length; i++)
                _bodies[i] = source.Bodies[i].CaptureTerrainState();
        }

        /// <summary>
        /// A 512-byte header plus each body's reserved bytes. The sum is checked, so an overflow
        /// throws OverflowException instead of wrapping.
        /// </summary>
        internal long ReservedBytes
        {
            get
            {
                long total = ReservedHeaderBytes;
                foreach (var body in _bodies)
                    total = checked(total + body.ReservedBytes);
                return total;
            }
        }

        /// <summary>
        /// Optional cache versions are given per body in catalog order and must cover every body.
        /// Parents precede children, so each parent is already in byId when needed.
        /// </summary>
        internal SolarSystem CreateSystem(IReadOnlyList<int>? cacheVersions = null)
        {
            if (cacheVersions != null && cacheVersions.Count != _bodies.Length)
                throw new ArgumentException("Terrain cache versions require the complete catalog.");
            var bodies = new CelestialBody[_bodies.Length];
            var byId = new Dictionary<string, CelestialBody>(_bodies.Length);
            for (int i = 0; i < bodies.Length; i++)
            {
                var snapshot = _bodies[i];
                var body = snapshot.CreateBody(
                    snapshot.ParentId is null ? null : byId[snapshot.ParentId],
                    cacheVersions?[i]);
                bodies[i] = body;
                byId.Add(body.Id, body);
            }
            return new SolarSystem(
                Array.AsReadOnly(bodies), byId, byId[_sunId], _scale, _terrainGeneration, _definitionIdentity);
        }

        internal void ValidateTarget(SolarSystem target)
        {
            // Identity and body count are checked first, then each body checks its own
            // counterpart.
            if (!ReferenceEquals(_definitionIdentity, target._definitionIdentity) || _bodies.Length != target.Bodies.Count)
                throw new InvalidOperationException("Terrain baseline belongs to another catalog.");
            for (int i = 0; i < _bodies.Length; i++)
                _bodies[i].ValidateTarget(target.Bodies[i]);
        }

        internal void RestoreInto(SolarSystem target)
        {
            // Every body passes the definition check before any body is restored, so a check that
            // throws leaves the target unchanged.
            if (!ReferenceEquals(_definitionIdentity, target._definitionIdentity) || _bodies.Length != target.Bodies.Count)
                throw new InvalidOperationException("Terrain baseline belongs to another catalog.");
            for (int i = 0; i < _bodies.Length; i++)
                _bodies[i].ValidateDefinitionTarget(target.Bodies[i]);
            for (int i = 0; i < _bodies.Length; i++)
                _bodies[i].RestoreInto(target.Bodies[i]);
        }
    }
}
