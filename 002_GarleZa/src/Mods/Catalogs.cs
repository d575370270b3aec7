using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GarleZa.Mods;

/// <summary>
/// Live catalog exposure of mods. Alongside <see cref="GarleZa.Core.Rocket.Parts.PartCatalog.All"/>,
/// this class keeps the parallel system / structure / mission lists - plus the custom
/// HUD windows - current as well.
/// Views should read these references every time they use them.
///
/// <see cref="Generation"/> bumps on every replacement, so a view that derived
/// bitmaps from these lists can rebuild when a mod swaps them.
/// </summary>
public static class Catalogs
{
    public sealed record PartArtSource(string BaseDir);
    public sealed record BodyArtSource(string? BaseDir, string? SurfaceBaseDir)
    {
        /// <summary>One directory for every kind of body art.</summary>
        public BodyArtSource(string? baseDir) : this(baseDir, baseDir)
        {
            // The single-directory constructor fills all seven directories, so IsEmpty is true
            // only when baseDir is null.
            HeightBaseDir = baseDir;
            CloudBaseDir = baseDir;
            DepthBaseDir = baseDir;
            GradientBaseDir = baseDir;
            RingBaseDir = baseDir;
        }

        public string? HeightBaseDir { get; init; }
        public string? CloudBaseDir { get; init; }
        public string? DepthBaseDir { get; init; }
        public string? GradientBaseDir { get; init; }
        public string? RingBaseDir { get; init; }

        public bool IsEmpty =>
            BaseDir == null && SurfaceBaseDir == null && HeightBaseDir == null &&
            CloudBaseDir == null && DepthBaseDir == null && GradientBaseDir == null &&
            RingBaseDir == null;

        /// <summary>Directory holding the given art file, or null when none is set.</summary>
        public string? DirFor(BodyArtFile file) => file switch
        {
            BodyArtFile.Picture => BaseDir,
            BodyArtFile.SurfacePicture => SurfaceBaseDir,
            BodyArtFile.HeightMap => HeightBaseDir,
            BodyArtFile.CloudMap => CloudBaseDir,
            BodyArtFile.DepthMap => DepthBaseDir,
            BodyArtFile.AtmosphereGradient => GradientBaseDir,
            BodyArtFile.RingProfile => RingBaseDir,
            _ => null,
        };

        /// <summary>
        /// Applies a body patch over an inherited source: files the patch sets come
        /// from <paramref name="directory"/> (or the inherited reference), cleared files
        /// drop out, the rest are inherited. Null when nothing is left.
        /// </summary>
        public static BodyArtSource? Patched(
            BodyArtSource? inherited,
            JsonObject patch,
            string directory,
            Func<BodyArtFile, string?>? inheritedReference = null)
        {
            // Sets takes the inherited directory when one resolves, otherwise the patch's own
            // directory. Clears drops the file. Untouched files keep the inherited directory, or
            // null when there is no inherited source.
            string? Dir(BodyArtFile file) => BodyArtFiles.EffectOf(patch, file) switch
            {
                BodyArtFiles.PatchEffect.Sets =>
                    BodyArtFiles.InheritedDirectory(inherited, patch, file, directory, inheritedReference) ?? directory,
                BodyArtFiles.PatchEffect.Clears => null,
                _ => inherited?.DirFor(file),
            };

            var patched = new BodyArtSource(Dir(BodyArtFile.Picture), Dir(BodyArtFile.SurfacePicture))
            {
                HeightBaseDir = Dir(BodyArtFile.HeightMap),
                CloudBaseDir = Dir(BodyArtFile.CloudMap),
                DepthBaseDir = Dir(BodyArtFile.DepthMap),
                GradientBaseDir = Dir(BodyArtFile.AtmosphereGradient),
                RingBaseDir = Dir(BodyArtFile.RingProfile),
            };
            // A source with every directory null is returned as null, so callers never see an
            // empty source.
            return patched.IsEmpty ? null : patched;
        }
    }
    /// <summary>
    /// Built once; IsStock and ResetToDefaults compare against this exact reference.
    /// </summary>
    static readonly IReadOnlyList<BodyDef> StockSystem = SolarSystem.DefaultCatalog();

    static IReadOnlyList<PartDef> _parts = PartCatalog.All;
    static IReadOnlyList<BodyDef> _system = StockSystem;
    static StructureCatalog _structures = StructureCatalog.Empty;
    public static StructureCatalog StockStructures { get; set; } = StructureCatalog.Empty;
    static AsteroidPlacementCatalog _asteroids = AsteroidPlacementCatalog.Stock;
    static MissionCatalog _missions = MissionCatalog.Default;
    /// <summary>Shared empty HUD window list, used until a mod registers one.</summary>
    static readonly IReadOnlyList<CustomInstrumentDef> NoHudWindows = Array.Empty<CustomInstrumentDef>();
    static IReadOnlyList<CustomInstrumentDef> _hudWindows = NoHudWindows;
    static Dictionary<string, PartArtSource> _partSources = new();
    static Dictionary<string, PartArtSource> _stockPartSources = new();
    static Dictionary<string, BodyArtSource> _bodySources = new();
    static Dictionary<string, BodyArtSource> _stockBodySources = new();
    static Dictionary<string, string> _asteroidSources = new();
    /// <summary>Mod-provided skin art directories (skin id → directory).</summary>
    static Dictionary<string, string> _skinSources = new();
    /// <summary>Mod-provided appearance-style art directories (style id → directory).</summary>
    static Dictionary<string, string> _appearanceSources = new();
    /// <summary>Structure art directory overrides (structure id → directory), set with
    /// <see cref="SetStructureSources"/>; the stock directories are the fallback.</summary>
    static Dictionary<string, string> _structureSources = new();
    static Dictionary<string, string> _stockSkinSources = new();
    static Dictionary<string, string> _stockAppearanceSources = new();
    static Dictionary<string, string> _stockStructureSources = new();
    /// <summary>
    /// This stays empty until SetShaders; IsStock requires it to be empty.
    /// </summary>
    static IReadOnlyDictionary<string, ShaderSource> _shaders = new SortedDictionary<string, ShaderSource>(StringComparer.Ordinal);
    static readonly List<Action> _listeners = [];

    public sealed record ShaderSource(string ModId, string Code)
    {
    }

    public static IReadOnlyList<PartDef> Parts => _parts;
    public static IReadOnlyList<BodyDef> System => _system;
    public static StructureCatalog Structures => _structures;
    public static AsteroidPlacementCatalog Asteroids => _asteroids;
    public static AsteroidPlacementCatalog StockAsteroids => AsteroidPlacementCatalog.Stock;
    public static MissionCatalog Missions => _missions;
    public static IReadOnlyList<CustomInstrumentDef> HudWindows => _hudWindows;
    public static int Generation => _generation;
    static int _generation;

    /// <summary>
    /// Replaces only the catalogs that were passed. When nothing is passed the
    /// generation stays unchanged, so every view's bitmap cache stays warm.
    /// </summary>
    public static void ReplaceAll(
        IReadOnlyList<PartDef>? parts = null,
        IReadOnlyList<BodyDef>? system = null,
        StructureCatalog? structures = null,
        MissionCatalog? missions = null,
        AsteroidPlacementCatalog? asteroids = null,
        GalaxyOverlay? galaxy = null,
        IReadOnlyList<CustomInstrumentDef>? hudWindows = null)
    {
        if (parts == null && system == null && structures == null && missions == null &&
            asteroids == null && galaxy == null && hudWindows == null)
            return;

        // This runs ahead of every assignment, so if validation throws, no catalog has been
        // swapped and the galaxy overlay is untouched.
        if (system != null)
            BodyCatalogValidation.Validate(system);  // before any replacement
        // Reads back PartCatalog.All rather than keeping the argument, so _parts is the same
        // reference PartCatalog holds, which IsStock compares.
        if (parts != null) { PartCatalog.ReplaceAll(parts); _parts = PartCatalog.All; }
        if (system != null) { _system = system; StarSystemContent.PublishSolCatalog(system); }
        if (structures != null) _structures = structures;
        if (missions != null) _missions = missions;
        if (asteroids != null) _asteroids = asteroids;
        // An empty list is swapped for the shared empty instance, so an empty registration looks
        // the same as none.
        if (hudWindows != null) _hudWindows = hudWindows.Count == 0 ? NoHudWindows : hudWindows;
        // Publish the overlay, then start preparing its universe in the background.
        if (galaxy != null)
        {
            GalaxyOverlay.Publish(galaxy);
            galaxy.PrepareUniverseInBackground();
        }
        // One bump per call, however many catalogs were replaced.
        _generation++;
        Notify();
    }

    /// <summary>
    /// True while the catalogs are in their out-of-the-box state.
    /// </summary>
    public static bool IsStock =>
        ReferenceEquals(_parts, PartCatalog.StockAll) &&
        ReferenceEquals(PartCatalog.All, PartCatalog.StockAll) &&
        ReferenceEquals(_system, StockSystem) &&
        ReferenceEquals(_structures, StockStructures) &&
        ReferenceEquals(_asteroids, AsteroidPlacementCatalog.Stock) &&
        ReferenceEquals(_missions, MissionCatalog.Default) &&
        _hudWindows.Count == 0 &&
        _skinSources.Count == 0 &&
        _appearanceSources.Count == 0 &&
        _structureSources.Count == 0 &&
        _asteroidSources.Count == 0 &&
        _shaders.Count == 0 &&
        PartSkinCatalog.IsStock &&
        PartAppearanceStyleCatalog.IsStock &&
        ReferenceEquals(GalaxyOverlay.Current, GalaxyOverlay.Empty);

    public static void ResetToDefaults()
    {
        // Read once, so the change check and the assignment below use the same reference.
        StructureCatalog stockStructures = StockStructures;
        // This must be computed before the resets below, because after them every reference
        // matches stock again.
        bool changed = !ReferenceEquals(_parts, PartCatalog.StockAll) ||
            !ReferenceEquals(_system, StockSystem) ||
            !ReferenceEquals(_structures, stockStructures) ||
            !ReferenceEquals(_asteroids, AsteroidPlacementCatalog.Stock) ||
            !ReferenceEquals(_missions, MissionCatalog.Default) ||
            _hudWindows.Count > 0 ||
            _skinSources.Count > 0 || _appearanceSources.Count > 0 ||
            _structureSources.Count > 0 || _shaders.Count > 0 ||
            !ReferenceEquals(GalaxyOverlay.Current, GalaxyOverlay.Empty);

        PartCatalog.ResetToStock();
        GalaxyOverlay.Publish(GalaxyOverlay.Empty);
        _parts = PartCatalog.StockAll;
        _system = StockSystem;
        // Republished so the star-system content agrees with _system after the reset.
        StarSystemContent.PublishSolCatalog(StockSystem);
        _structures = stockStructures;
        _asteroids = AsteroidPlacementCatalog.Stock;
        _asteroidSources = new();
        _missions = MissionCatalog.Default;
        _hudWindows = NoHudWindows;
        // Part and body sources return to a fresh copy of stock. Skin, appearance and structure
        // overrides are simply emptied, because their stock maps are kept apart and serve as the
        // fallback.
        _partSources = new Dictionary<string, PartArtSource>(_stockPartSources);
        _bodySources = new Dictionary<string, BodyArtSource>(_stockBodySources);
        _skinSources = new Dictionary<string, string>();
        _appearanceSources = new Dictionary<string, string>();
        _structureSources = new Dictionary<string, string>();
        _shaders = new SortedDictionary<string, ShaderSource>(StringComparer.Ordinal);
        PartSkinCatalog.ResetToStock();
        PartAppearanceStyleCatalog.ResetToStock();

        // The catalogs are reset even when nothing differed; only the generation bump and the
        // notification are skipped, so bitmap caches stay warm.
        if (!changed)
            return;

        _generation++;
        Notify();
    }

    public static void SetPartSources(IReadOnlyDictionary<string, PartArtSource> sources)
    {
        // Keeps two separate copies, so merges replace only _partSources and the stock map stays
        // intact for later merges and resets. Copying also means later edits to the caller's
        // dictionary do not reach either map.
        _stockPartSources = new Dictionary<string, PartArtSource>(sources);
        _partSources = new Dictionary<string, PartArtSource>(sources);
    }

    /// <summary>
    /// Adds custom-part image folders over the stock sources without losing them.
    /// Later packs override earlier ones per part id.
    /// </summary>
    public static void MergePartSources(IReadOnlyDictionary<string, PartArtSource> extra)
    {
        // Each merge starts from the stock map, not the current one, so a second merge replaces
        // the first instead of layering on it. With stock {a}, merging {b} gives {a, b}; merging
        // {c} next gives {a, c}, and b is gone.
        var merged = new Dictionary<string, PartArtSource>(_stockPartSources);
        foreach (var (partId, source) in extra)
            merged[partId] = source;
        _partSources = merged;
    }

    /// <summary>Source folder for a part's art, or null when it has none registered.</summary>
    public static PartArtSource? PartSourceFor(string partId)
    {
        if (_partSources.TryGetValue(partId, out var source))
            return source;

        // A half-fairing is its own part with its own art/gradient, but no
        // separate source - it is the full fairing cut along its meridian.
        PartDef? part = PartCatalog.TryById(partId);
        if (part == null)
            return null;

        // A part that is not a half-fairing falls back to itself. The cap.Id check then returns
        // null instead of repeating the lookup that already failed.
        PartDef cap = FairingHalves.FullDefOf(part) ?? part;
        return cap.Id != partId && _partSources.TryGetValue(cap.Id, out source)
            ? source
            : null;
    }

    public static void SetBodySources(IReadOnlyDictionary<string, BodyArtSource> sources)
    {
        // Same two-copy rule as the part sources; StockBodySourceFor reads the copy that merges
        // never touch.
        _stockBodySources = new Dictionary<string, BodyArtSource>(sources);
        _bodySources = new Dictionary<string, BodyArtSource>(sources);
    }

    public static void MergeBodySources(IReadOnlyDictionary<string, BodyArtSource> extra)
    {
        var merged = new Dictionary<string, BodyArtSource>(_stockBodySources);
        foreach (var (bodyId, source) in extra)
            merged[bodyId] = source;
        _bodySources = merged;
    }

    public static BodyArtSource? BodySourceFor(string bodyId) =>
        _bodySources.TryGetValue(bodyId, out var source) ? source : null;

    public static BodyArtSource? StockBodySourceFor(string bodyId) =>
        _stockBodySources.TryGetValue(bodyId, out var source) ? source : null;

    public static void SetAsteroidSources(IReadOnlyDictionary<string, string> sources)
    {
        // Not split into stock and current maps, so a reset clears every asteroid source.
        _asteroidSources = new Dictionary<string, string>(sources);
    }

    /// <summary>Source folder for a placement's art, or null when none is registered.</summary>
    public static string? AsteroidSourceFor(string placementId) =>
        _asteroidSources.TryGetValue(placementId, out var dir) ? dir : null;

    public static void SetStockSkinSources(IReadOnlyDictionary<string, string> sources) =>
        _stockSkinSources = new Dictionary<string, string>(sources);

    public static void SetStockAppearanceSources(IReadOnlyDictionary<string, string> sources) =>
        _stockAppearanceSources = new Dictionary<string, string>(sources);

    public static void SetStockStructureSources(IReadOnlyDictionary<string, string> sources) =>
        _stockStructureSources = new Dictionary<string, string>(sources);

    public static void SetSkinSources(IReadOnlyDictionary<string, string> sources) =>
        _skinSources = new Dictionary<string, string>(sources);

    public static void SetAppearanceSources(IReadOnlyDictionary<string, string> sources) =>
        _appearanceSources = new Dictionary<string, string>(sources);

    public static void SetStructureSources(IReadOnlyDictionary<string, string> sources) =>
        _structureSources = new Dictionary<string, string>(sources);

    /// <summary>
    /// The override wins, then the stock map, then null when neither has the id.
    /// </summary>
    public static string? SkinSourceFor(string skinId) =>
        _skinSources.TryGetValue(skinId, out var dir) ? dir : _stockSkinSources.GetValueOrDefault(skinId);

    public static string? AppearanceSourceFor(string styleId) =>
        _appearanceSources.TryGetValue(styleId, out var dir) ? dir : _stockAppearanceSources.GetValueOrDefault(styleId);

    public static string? StructureSourceFor(string structureId) =>
        _structureSources.TryGetValue(structureId, out var dir) ? dir : _stockStructureSources.GetValueOrDefault(structureId);

    public static IReadOnlyDictionary<string, ShaderSource> Shaders => _shaders;

    public static void SetShaders(IReadOnlyDictionary<string, ShaderSource> shaders)
    {
        // The intermediate Dictionary is needed because SortedDictionary's constructor takes an
        // IDictionary, not an IReadOnlyDictionary. Ordinal sorting keeps the enumeration order the
        // same under any culture.
        _shaders = new SortedDictionary<string, ShaderSource>(new Dictionary<string, ShaderSource>(shaders), StringComparer.Ordinal);
    }

    /// <summary>Registers a refresh callback; the returned action unsubscribes it.</summary>
    public static Action AddListener(Action listener)
    {
        _listeners.Add(listener);
        // Remove takes out one matching entry, so a listener added twice needs both returned
        // actions to be fully unsubscribed.
        return () => _listeners.Remove(listener);
    }

    /// <summary>Copy first: a listener added mid-walk changes nothing on this pass.</summary>
    static void Notify()
    {
        // A listener removed during the walk is still called on this pass. An exception from one
        // listener stops the ones after it.
        foreach (var listener in _listeners.ToArray())
            listener();
    }
}
