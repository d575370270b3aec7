using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

// The edits a save lays over the stock galaxy, kept per star system, and the
// catalogue composed from them.
public sealed class GalaxyOverlay
{
    public static GalaxyOverlay Current => System.Threading.Volatile.Read(ref _current);

    // Swapping the reference is atomic, so a reader takes the previous overlay
    // or the new one, whole.
    public static void Publish(GalaxyOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        System.Threading.Volatile.Write(ref _current, overlay);
    }

    public static GalaxyOverlay Empty { get; } = new(
        new Dictionary<string, IReadOnlyList<StarSystemLayer>>(StringComparer.Ordinal),
        null!);
    private static GalaxyOverlay _current = Empty;

    private readonly Dictionary<string, IReadOnlyList<StarSystemLayer>> _layers;

    private readonly DeepSkyCatalog? _deepSky;

    // Composed the first time it is asked for and kept after.
    private readonly Lazy<GalacticCatalog> _catalog;
    private readonly System.Lazy<UniverseLayout?>? _universeLayout;
    private Exception? _universeError;
    private int _layersMaterialized;
    public GalaxyOverlay(IReadOnlyDictionary<string, IReadOnlyList<StarSystemLayer>> layers,
        StartLocation start, DeepSkyCatalog? deepSky = null,
        bool emptyGalaxy = false, StellarParameters? homeStar = null,
        double? homeSoiLightYears = null, UniverseSpec? universe = null)
        : this(layers, start, deepSky, emptyGalaxy, homeStar, homeSoiLightYears, universe, null) { }

    internal GalaxyOverlay(IReadOnlyDictionary<string, IReadOnlyList<StarSystemLayer>> layers,
        StartLocation start, DeepSkyCatalog? deepSky, bool emptyGalaxy,
        StellarParameters? homeStar, double? homeSoiLightYears,
        UniverseSpec? universe, Func<UniverseSpec, UniverseLayout>? generate)
    {
        ArgumentNullException.ThrowIfNull(layers);
        _layers = new Dictionary<string, IReadOnlyList<StarSystemLayer>>(layers, StringComparer.Ordinal);
        Start = start;
        Universe = universe;
        // A generated universe always starts from an empty galaxy, whatever was passed.
        EmptyGalaxy = emptyGalaxy || universe != null;
        if (universe != null)
        {
            _universeLayout = new Lazy<UniverseLayout?>(() =>
                (generate ?? ProceduralUniverse.Layout)(universe));
        }
        HomeStar = homeStar;
        HomeSoiLightYears = homeSoiLightYears;
        // Stock sets nothing: a stock catalogue is kept as no catalogue at all.
        _deepSky = deepSky != null && deepSky.IsStock ? null : deepSky;
        // Every layer with a placement is turned into an added system, even when its id is in the
        // stock catalogue. Those are dropped when the catalogue is composed.
        foreach (var (id, layer) in _layers)
        {
            var added = AddedPlacement(layer);
            if (added is not null) _added.Add(AddedSystemDef(id, layer, added));
        }
        _catalog = new Lazy<GalacticCatalog>(ComposeCatalog);
    }

    // Bodies already built, by system id.
    private readonly ConcurrentDictionary<string, System.Collections.Generic.List<BodyDef>> _built = new(StringComparer.Ordinal);
    private readonly List<StarSystemDef> _added = new();
    private readonly List<string> _sphereNotes = new();
    private readonly Dictionary<string, int> _sphereNoteById = new(StringComparer.Ordinal);
    public StartLocation Start { get; }

    // Only the home star and the systems the save adds, plus whatever a
    // generated universe brings.
    public bool EmptyGalaxy { get; }

    // The universe the galaxy is generated from; its layout is made the first
    // time it is asked for.
    public UniverseSpec? Universe { get; }

    public UniverseLayout? UniverseLayout => _universeLayout?.Value;

    public bool TryGetUniverseLayout(out UniverseLayout layout)
    {
        var lazy = _universeLayout;
        // Reads the layout only if it has already been generated. This never starts the
        // generation.
        layout = lazy is not null && lazy.IsValueCreated ? lazy.Value : null!;
        return layout is not null;
    }

    /// <summary>
    /// Ready means the layout and the composed catalogue both exist. A layout alone is not enough.
    /// </summary>
    public bool UniverseReady =>
        _universeLayout is null || (_universeLayout.IsValueCreated && _catalog.IsValueCreated);

    public void PrepareUniverse()
    {
        if (_universeLayout is null) return;
        // Composing the catalogue reads UniverseLayout, because a universe always makes the galaxy
        // empty. One call therefore builds both.
        _ = _catalog.Value;
    }

    public void PrepareUniverseInBackground()
    {
        if (UniverseReady || UniverseError is not null) return;
        _ = Task.Run(() =>
        {
            try { PrepareUniverse(); }
            catch (Exception ex) { System.Threading.Volatile.Write(ref _universeError, ex); }
        });
    }

    public Exception? UniverseError => System.Threading.Volatile.Read(ref _universeError);

    public bool HasStarsBeyondHome =>
        !EmptyGalaxy || _added.Count > 0 || Universe is not null;

    public StellarParameters? HomeStar { get; }
    public double? HomeSoiLightYears { get; }

    // One note per star whose set sphere of influence had to come out smaller
    // than set; empty where no sphere is set at all.
    public IReadOnlyList<string> SphereNotes
    {
        get
        {
            // Nothing sets a sphere, so this returns without composing the catalogue.
            if (!SetsSpheres) return Array.Empty<string>();
            _ = _catalog.Value; // fitting happens with the galaxy, once
            return _sphereNotes;
        }
    }

    // Only when something sets a sphere at all: the home star or any edited
    // system.
    private bool SetsSpheres
    {
        get
        {
            if (HomeSoiLightYears.HasValue) return true;
            foreach (var (_, layers) in _layers)
            {
                if (StarSystemOverlayComposer.CombinedStar(layers, 0)?.SoiLightYears is not null)
                    return true;
            }
            return false;
        }
    }

    public string? SphereNoteFor(string systemId)
    {
        if (!SetsSpheres) return null;
        _ = _catalog.Value;
        return _sphereNoteById.TryGetValue(systemId, out var i) ? _sphereNotes[i] : null;
    }

    // No edit at all.
    public bool IsEmpty =>
        _layers.Count == 0 && Start is null && _deepSky is null && !EmptyGalaxy
        && HomeStar is null && HomeSoiLightYears is null && Universe is null;

    // The deep-sky catalogue this galaxy names, or the stock one.
    public DeepSkyCatalog DeepSky => _deepSky ?? DeepSkyCatalog.Stock;
    public GalacticCatalog BaseCatalog => GalacticCatalog.ForDeepSky(DeepSky);

    public bool DeepSkyHas(DeepSkyKind kind, string id) => kind switch
    {
        DeepSkyKind.Nebula => DeepSky.Nebula(id) is not null,
        DeepSkyKind.Cluster => DeepSky.Cluster(id) is not null,
        _ => DeepSky.Galaxy(id) is not null,
    };

    // The same overlay over another deep-sky catalogue.
    public GalaxyOverlay WithDeepSky(DeepSkyCatalog deepSky) =>
        new(_layers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
            Start, deepSky, EmptyGalaxy, HomeStar, HomeSoiLightYears, Universe);

    // The same overlay with other layers and another start.
    public GalaxyOverlay WithLayers(
        IReadOnlyDictionary<string, IReadOnlyList<StarSystemLayer>> layers, StartLocation start)
        => new(layers, start, _deepSky, EmptyGalaxy, HomeStar, HomeSoiLightYears, Universe);
    public IReadOnlyCollection<string> EditedSystemIds => _layers.Keys;

    public IReadOnlyList<StarSystemDef> AddedSystems => _added;

    public GalacticCatalog Catalog => _catalog.Value;

    // Walks every layer's body nodes once, so they are fully built before
    // anything else reads them.
    public void MaterializeLayers()
    {
        if (System.Threading.Volatile.Read(ref _layersMaterialized) != 0) return;
        foreach (var (_, layers) in _layers)
            foreach (var layer in layers)
            {
                foreach (var node in layer.Bodies) CloneStrings(node);
                if (layer.FrozenBodies is not null)
                    foreach (var node in layer.FrozenBodies) CloneStrings(node);
            }
        System.Threading.Volatile.Write(ref _layersMaterialized, 1);
    }

    public IReadOnlyList<StarSystemLayer> LayersFor(string systemId) =>
        systemId is not null && _layers.TryGetValue(systemId, out var l) ? l : Array.Empty<StarSystemLayer>();

    // Visits every object member and array item below the node.
    internal static void CloneStrings(System.Text.Json.Nodes.JsonNode node)
    {
        switch (node)
        {
            case JsonObject o: foreach (var (_, child) in o) CloneStrings(child); break;
            case JsonArray a: foreach (var child in a) CloneStrings(child); break;
        }
    }

    public bool Edits(string systemId) => systemId is not null && _layers.ContainsKey(systemId);

    // The star with this save's edits applied; its sphere stays as it was.
    public StarSystemDef Apply(StarSystemDef star)
    {
        if (!_layers.TryGetValue(star.Id, out var layers)) return star;
        return Describe(star, layers, honorSetSphere: false);
    }

    // Null where the composition failed, whose errors are then added to
    // errors. Returns the cached list, which is shared and must not be changed.
    public IReadOnlyList<BodyDef>? TryBuild(StarSystemDef star,
                          Func<StarSystemDef, IReadOnlyList<BodyDef>> baseCatalog,
                          CodecErrors errors)
    {
        // While generation tags are being collected, the cache is passed over so the build runs
        // again.
        if (!GenerationTags.Collecting && _built.TryGetValue(star.Id, out var cached)) return cached;
        // Until disposed, lookups of the current deep-sky catalogue made while composing read this
        // overlay's catalogue.
        using var unedited = DeepSkyCatalog.Use(DeepSky);
        var composition = Build(star, baseCatalog);
        if (composition.Bodies is null)
            foreach (var e in composition.Errors) errors.Add(e);
        return composition.Bodies;
    }

    public StarSystemComposition Build(StarSystemDef star, Func<StarSystemDef, IReadOnlyList<BodyDef>> baseCatalog)
    {
        if (!GenerationTags.Collecting && _built.TryGetValue(star.Id, out var cached)) return new() { Bodies = cached };
        using var unedited = DeepSkyCatalog.Use(DeepSky);
        var composition = ComposeSystem(star, LayersFor(star.Id), baseCatalog, tolerant: false);
        // TryAdd keeps the first list stored, so later builds of the same system return that one
        // shared list.
        if (composition.Bodies is not null) _built.TryAdd(star.Id, composition.Bodies);
        return composition;
    }

    // Where a layer freezes the system or writes it whole, the stock bodies
    // are not built at all: there is nothing underneath to build from.
    public static StarSystemComposition ComposeSystem(StarSystemDef star, IReadOnlyList<StarSystemLayer> layers,
                                      Func<StarSystemDef, IReadOnlyList<BodyDef>> baseCatalog, bool tolerant)
    {
        ArgumentNullException.ThrowIfNull(star);
        var generation = GenerationStar(star, layers);
        // A frozen layer counts as writing the whole system.
        var whole = StarSystemOverlayComposer.FrozenLayer(layers) >= 0;
        foreach (var layer in layers) whole |= layer.WritesWholeSystem;
        // The stock bodies are built from the generation star, which carries the edits and the
        // catalogue's sphere, not from the star as passed.
        var catalogue = whole ? Array.Empty<BodyDef>() : baseCatalog(generation);
        return StarSystemOverlayComposer.ComposeDetailed(generation, catalogue, layers, tolerant);
    }

    // The star its system is generated from: its edits, with the sphere the
    // catalogue gives it.
    public static StarSystemDef GenerationStar(StarSystemDef star, IReadOnlyList<StarSystemLayer> layers)
    {
        // A sphere the layers set is ignored here; the catalogue's sphere is put on below.
        var described = layers.Count == 0 ? star : Describe(star, layers, honorSetSphere: false);
        // A catalogued star keeps the catalogue's sphere; the home star keeps
        // the described one.
        return described with { SoiRadiusLightYears = GenerationSphere(star, described) };
    }

    private static double? GenerationSphere(StarSystemDef star, StarSystemDef described)
    {
        var catalog = GalacticCatalog.ForDeepSky(DeepSkyCatalog.Current);
        var catalogued = catalog.TryById(star.Id);
        // A star the current catalogue does not hold is generated with no sphere at all.
        if (catalogued is null) return null;
        return star.Id == "sol"
            ? described.SoiRadiusLightYears
            : catalogued.SoiRadiusLightYears ?? StellarSoiBoundary.RadiusLightYears(catalogued);
    }

    // The star as the catalogue holds it, or as the save's placement adds it.
    public static StarSystemDef? UneditedStar(
        string systemId, IReadOnlyList<StarSystemLayer> layers, GalacticCatalog? baseCatalog = null)
    {
        baseCatalog ??= GalacticCatalog.ForDeepSky(DeepSkyCatalog.Current);
        var catalogued = baseCatalog.TryById(systemId);
        if (catalogued is not null) return catalogued;
        var added = AddedPlacement(layers);
        return added is null ? null : AddedSystemDef(systemId, layers, added);
    }

    // An edit is a laminate, applied bottom up over the entry: a field left
    // unset reads on from the one below.
    private static StarSystemDef Describe(StarSystemDef star, IReadOnlyList<StarSystemLayer> layers,
        bool keepSoi = true, bool honorSetSphere = true)
    {
        string? name = null;
        ulong? seed = null;
        foreach (var layer in layers)
        {
            // Later layers win, so the topmost layer that sets a field decides it.
            name = layer.Name ?? name;
            seed = layer.Seed ?? seed;
        }
        var star2 = StarSystemOverlayComposer.CombinedStar(layers, 0);
        // Returns the very same instance when no layer sets a name, seed or star field.
        if (name is null && seed is null && (star2 is null || star2.IsEmpty)) return star;
        var parameters = star2 is null || star2.IsEmpty ? star.Star : star2.ApplyTo(star.Star);
        // The name is worked out again from the edited star only when no layer names it and the
        // star is neither catalogued nor in a galaxy.
        if (name is null && !star.IsCatalogued && star.GalaxyId is null &&
            GalacticDesignation.TryRecatalog(star.Name, StarCatalogs.Of(parameters, star.ComponentCount, seed ?? star.Seed), out var renamed))
            name = renamed;
        return star with { Name = name ?? star.Name, Seed = seed ?? star.Seed, Star = parameters,
            SoiRadiusLightYears = (honorSetSphere ? star2?.SoiLightYears : null)
                ?? (keepSoi ? star.SoiRadiusLightYears ?? StellarSoiBoundary.RadiusLightYears(star)
                    : star.SoiRadiusLightYears) };
    }

    private static GalacticPlacement? AddedPlacement(IReadOnlyList<StarSystemLayer> layers)
    {
        GalacticPlacement? place = null;
        // The topmost layer with a placement decides where the system sits.
        foreach (var layer in layers) place = layer.Placement ?? place;
        return place;
    }

    // A system an edit added: named by its id, seeded from a hash of it, and
    // described by its layers. No sphere until one is set.
    private static StarSystemDef AddedSystemDef(string id, IReadOnlyList<StarSystemLayer> layers,
        GalacticPlacement place) => Describe(new StarSystemDef
        {
            Id = id, Name = id, PositionLightYears = place.PositionLightYears,
            DistanceFromSolLightYears = place.DistanceLightYears,
            Seed = GalacticCatalog.StableHash(id),
            IsCatalogued = true, IsNavigable = true, IsFeatured = true, Star = StellarParameters.Sun,
        }, layers, keepSoi: false, honorSetSphere: true);

    // The home star with the star and sphere the save sets; where it sets
    // neither, the home star unchanged.
    private StarSystemDef Home(StarSystemDef sol) =>
        HomeStar is null && HomeSoiLightYears is null ? sol
        : sol with { Star = HomeStar ?? sol.Star, SoiRadiusLightYears = HomeSoiLightYears
            ?? (HomeStar is null ? sol.SoiRadiusLightYears : null) };

    private GalacticCatalog ComposeCatalog()
    {
        var unedited = BaseCatalog;
        List<StarSystemDef> systems;
        if (EmptyGalaxy)
        {
            systems = new List<StarSystemDef>(1 + _added.Count) { Home(unedited.Sol) };
            systems.AddRange(_added);
            // What the universe produced comes after, so an edited system of
            // the same id (already here) keeps the slot it always had.
            var universe = UniverseLayout;
            if (universe is not null)
                AddUniverseStars(systems, universe);
        }
        else
        {
            // Nothing edits the stock galaxy here, so the stock catalogue itself is returned and
            // no sphere is fitted.
            if (_layers.Count == 0 && HomeStar is null && HomeSoiLightYears is null) return unedited;
            systems = new List<StarSystemDef>(unedited.Systems.Count + _added.Count);
            foreach (var star in unedited.Systems)
                systems.Add(star.Id == "sol" ? Home(star)
                    : _layers.TryGetValue(star.Id, out var layers) ? Describe(star, layers) : star);
            foreach (var star in _added)
                if (!unedited.Contains(star.Id)) systems.Add(star);
        }
        FitSetSpheres(systems, unedited);
        return new GalacticCatalog(systems, this);
    }

    // A generated star joins unless its id is already taken or its sphere
    // would touch the sphere of a system that was there before.
    private void AddUniverseStars(List<StarSystemDef> systems, UniverseLayout universe)
    {
        int existing = systems.Count;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < existing; i++) ids.Add(systems[i].Id);
        // Grown once to the most it could hold, so adding stars never reallocates.
        systems.Capacity = existing + universe.Stars.Count;
        foreach (var star in universe.Stars)
        {
            // A generated star never replaces a system already present with the same id.
            if (ids.Contains(star.Id)) continue;
            double sphere = StellarSoiBoundary.RadiusLightYears(star);
            bool overlaps = false;
            for (int i = 0; i < existing; i++)
            {
                double reach = sphere + StellarSoiBoundary.RadiusLightYears(systems[i]);
                // Squared lengths are compared, so no square root is taken. Spheres that exactly
                // touch do not count as overlapping. Only the first existing systems are checked,
                // so generated stars are not tested against each other here.
                if ((systems[i].PositionLightYears - star.PositionLightYears).LengthSquared < reach * reach)
                {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps) systems.Add(star);
        }
    }

    // Each set sphere is first brought down to the one its star would have
    // unset, then, the home star first and the rest in id order, grown back
    // as far as the room among the other stars allows. A sphere that ends
    // short of what was set leaves a note.
    private void FitSetSpheres(List<StarSystemDef> systems, GalacticCatalog unedited)
    {
        var order = new List<(int Index, double SettledRadius)>();
        for (int i = 0; i < systems.Count; i++)
        {
            var s = systems[i];
            double settled;
            if (s.Id == "sol")
            {
                if (!HomeSoiLightYears.HasValue) continue;
                // The home star settles at the sphere its set star's mass gives, or else at the
                // stock home star's sphere.
                settled = HomeStar is { } star ? StellarSoiBoundary.RadiusLightYearsForMass(star.MassSolar)
                    : StellarSoiBoundary.RadiusLightYears(unedited.Sol);
            }
            else if (!_layers.TryGetValue(s.Id, out var layers)
                     || StarSystemOverlayComposer.CombinedStar(layers, 0)?.SoiLightYears is null) continue;
            else settled = unedited.Contains(s.Id) && unedited.TryById(s.Id) is { } from
                ? StellarSoiBoundary.RadiusLightYears(from)
                : StellarSoiBoundary.RadiusLightYearsForMass(s.Star.MassSolar);
            // Only spheres set larger than the settled radius take part. One set at or below it
            // keeps its set value and is never noted.
            if (StellarSoiBoundary.RadiusLightYears(s) > settled) order.Add((i, settled));
        }
        if (order.Count == 0) return;
        order.Sort((a, b) =>
        {
            var aHome = systems[a.Index].Id == "sol";
            var bHome = systems[b.Index].Id == "sol";
            return aHome == bHome ? string.CompareOrdinal(systems[a.Index].Id, systems[b.Index].Id)
                : aHome ? -1 : 1;
        });
        // Every set sphere is shrunk before any is grown. A star fitted early then measures room
        // against the others at their settled size, not at what they asked for, so the home star
        // and lower ids get first claim on the space between stars.
        foreach (var (i, settled) in order)
            systems[i] = systems[i] with { SoiRadiusLightYears = settled };

        using var unset = DeepSkyCatalog.Use(DeepSky);
        foreach (var (i, settled) in order)
        {
            var star = systems[i];
            // The set value is held between the minimum radius and 10 light-years before fitting,
            // so a set 25 is fitted as 10. A note therefore compares against the clamped value.
            var wanted = Math.Clamp(star.Id == "sol" ? HomeSoiLightYears!.Value
                : StarSystemOverlayComposer.CombinedStar(_layers[star.Id], 0)!.SoiLightYears!.Value,
                StellarSoiBoundary.MinimumRadiusLightYears, 10.0);
            double room = GalaxyPlacementCheck.SphereRoom(star.Id, star.PositionLightYears,
                wanted, systems, EmptyGalaxy, out var limit);
            // A short sphere is floored to a thousandth of a light-year but never drops below the
            // settled radius. For example, with 2.5 set, room 1.23456 and settled 0.9, it ends at
            // 1.234; with room 0.5, it stays at 0.9.
            double fitted = room >= wanted ? wanted : Math.Max(settled, Math.Floor(room * 1000) / 1000);
            systems[i] = star with { SoiRadiusLightYears = fitted };
            // A note is left only when the sphere ended short and a neighbour is named as the
            // limit. A short sphere with no named limit gets none.
            if (fitted >= wanted || limit is null) continue;
            var l = limit.GetValueOrDefault();
            // A star appears in the order only once, so each id maps to a single note.
            _sphereNoteById[star.Id] = _sphereNotes.Count;
            _sphereNotes.Add(GarleZa.Loc.F(
                "{0}'s sphere of influence is {1:0.###} light-years, not the {2:0.###} that was set: {3} is {4:0.###} light-years away with a sphere of {5:0.###}, and the two must not touch.",
                star.Name, fitted, wanted, l.Name, l.DistanceLightYears, l.SphereLightYears));
        }
    }
}
