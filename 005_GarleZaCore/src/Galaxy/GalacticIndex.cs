using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A searchable list of everything in the galaxy: every star system of the
/// catalogue, the named bodies of charted and edited systems, and the
/// deep-sky objects.
///
/// Built once per overlay, lazily. A search whose text spells out a named
/// system also offers the bodies inside that system.
/// </summary>
public static class GalacticIndex
{
    /// <summary>Sort rank: more specific matches come first.</summary>
    private const int PrefixRank = 0, WordRank = 1, ContainsRank = 2;

    /// <summary>
    /// Ranking weights.
    /// <para>
    /// Tuned so a well-known name beats a similarly named obscure body, without
    /// burying planets and moons under galaxies.
    /// </para>
    /// </summary>
    private const float FeaturedPriority = 100, ChartedPriority = 50;
    private const float NebulaPriority = 70, ClusterPriority = 55, StructurePriority = 45, GalaxyPriority = 35;
    private const float CompanionPriority = 20;
    /// <summary>The priority of the most famous deep-sky object; less famous ones step down from it.</summary>
    private const float FamousDeepSkyPriority = 95;
    private const float FamousDeepSkyStep = 0.1f;
    private const float BrightestMagnitude = -1.5f;
    /// <summary>Ranking units per magnitude of brightness.</summary>
    private const float MagnitudePriorityScale = 2;

    /// <summary>How many named systems to expand a query into.</summary>
    private const int MaximumNamedSystems = 4;

    /// <summary>
    /// One searchable index per overlay.
    /// <para>
    /// The system catalog is per overlay — two overlays must not share an
    /// index, or the second one to ask would be searching the first one's
    /// galaxy.
    /// </para>
    /// </summary>
    private static readonly ConditionalWeakTable<GalaxyOverlay, Lazy<Index>> Indexes = new();

    /// <summary>
    /// GetValue may run its factory more than once when callers race, though it keeps only one
    /// result. The factory only makes a cheap Lazy, so Build runs once, inside whichever lazy was
    /// kept. The overlay is held weakly, so its index goes away with it.
    /// </summary>
    private static Lazy<Index> LazyIndexFor(GalaxyOverlay overlay) => Indexes.GetValue(overlay,
        selected => new Lazy<Index>(() => Build(selected.Catalog, selected), true));

    /// <summary>
    /// Build-once publication, retried after a failed build.
    /// <para>
    /// <see cref="Lazy{T}"/> with the thread-safe mode is the primitive here:
    /// exactly one build, every caller blocks until it publishes. A failed
    /// build is recorded by <c>Lazy</c> as permanent, so the entry is retired
    /// and the next caller gets a brand-new lazy.
    /// </para></summary>
    private static Index IndexFor(GalaxyOverlay overlay)
    {
        var lazy = LazyIndexFor(overlay);
        try
        {
            return lazy.Value;
        }
        catch
        {
            // Retire the entry only if it still holds the lazy that failed. Another caller may
            // already have swapped in a fresh lazy after the same failure, and removing that one
            // would throw away a build in progress.
            if (Indexes.TryGetValue(overlay, out var current) && ReferenceEquals(current, lazy))
            {
                Indexes.Remove(overlay);
            }
            // The caller still sees the failure. The next call finds no entry and gets a new lazy.
            throw;
        }
    }

    /// <summary>True once the index has been built.</summary>
    public static bool IsBuilt(GalaxyOverlay? overlay = null) => LazyIndexFor(overlay ?? GalaxyOverlay.Current).IsValueCreated;

    /// <summary>
    /// Builds the index ahead of time, off the render thread. Idempotent —
    /// every caller shares one build.
    /// </summary>
    public static Task WarmAsync(GalaxyOverlay? overlay = null)
    {
        overlay ??= GalaxyOverlay.Current;
        var lazy = LazyIndexFor(overlay);
        // IsValueCreated is also false while a build is running. The task then waits on that same
        // lazy, so a second warm-up starts no second build.
        if (lazy.IsValueCreated) return Task.CompletedTask;
        // Layers are materialised on the calling thread, before the build moves to the thread
        // pool.
        overlay.MaterializeLayers();
        return Task.Run(() => IndexFor(overlay));
    }

    /// <summary>The whole index, so a caller can lay it out into another coordinate system.</summary>
    public static IReadOnlyList<GalacticIndexEntry> All => IndexFor(GalaxyOverlay.Current).Entries;

    /// <summary>True for the solar system.</summary>
    public static bool IsHomeSystem(GalacticIndexEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Matched by target id, not by name, so a renamed home system is still found. Bodies of
        // the solar system carry the same target id, which is why callers also check that BodyId
        // is null.
        return string.Equals(entry.TargetId, "sol", StringComparison.Ordinal);
    }

    /// <summary>Searches the index. Matches are case-insensitive and ignore punctuation.</summary>
    public static void Search(
        string? query, Func<GalacticIndexKind, bool>? filter, List<GalacticIndexEntry> results, int maximum,
        IReadOnlyList<GalacticIndexEntry>? extra = null, GalaxyOverlay? overlay = null, string? homeName = null)
    {
        ArgumentNullException.ThrowIfNull(results);

        results.Clear();
        // Results are cleared even when nothing is asked for, and the index is not built.
        if (maximum <= 0) return;
        // A home name passed by the caller wins over one found in extra.
        homeName ??= HomeNameIn(extra);
        overlay ??= GalaxyOverlay.Current;

        // An empty or null query gives an empty key. Every entry matches that key at ContainsRank,
        // so the result is the whole index ordered by priority.
        var key = GalacticDesignation.Normalize(query ?? "");
        // This is initial capacity only. Maximum 50 reserves 200, and maximum 500 is capped at
        // 512.
        var ranked = new List<(int Rank, GalacticIndexEntry Entry)>(Math.Min(maximum * 4, 512));

        var index = IndexFor(overlay);
        Consider(index.Entries);
        if (extra != null) Consider(extra);
        if (key.Length > 0) Consider(NamedSystemMembers(index, key, extra, overlay));

        // Rank comes first, then higher priority, then the shorter name, then ordinal order. The
        // last step makes the unstable sort give the same order every time for distinct names.
        ranked.Sort((a, b) =>
        {
            var rank = a.Rank.CompareTo(b.Rank);
            if (rank != 0) return rank;
            var priority = b.Entry.Priority.CompareTo(a.Entry.Priority);
            if (priority != 0) return priority;
            var length = a.Entry.Name.Length.CompareTo(b.Entry.Name.Length);
            return length != 0 ? length : string.CompareOrdinal(a.Entry.Name, b.Entry.Name);
        });

        void Consider(IReadOnlyList<GalacticIndexEntry> entries)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (filter is not null && !filter(entry.Kind)) continue;

                // The user's chosen name outranks the built-in one on every path.
                if (homeName != null && entry.BodyId is null && IsHomeSystem(entry) && !string.Equals(entry.Name, homeName, StringComparison.Ordinal))
                    entry = Renamed(entry, homeName);

                // Rank is taken after the rename, so the user's name decides the match.
                var rank = Rank(entry, key);
                if (rank >= 0) ranked.Add((rank, entry));
            }
        }

        // Only the first maximum of the sorted matches are kept, though every match was ranked. An
        // entry present in both the index and extra appears twice.
        for (var taken = 0; taken < ranked.Count && results.Count < maximum; taken++)
            results.Add(ranked[taken].Entry);
    }

    /// <summary>
    /// The star systems nearest a point, nearest first, leaving out the
    /// solar system.
    /// </summary>
    public static void NearestSystems(Vec2D originLightYears, Func<GalacticIndexKind, bool>? filter, List<GalacticIndexEntry> results, int maximum,
        GalaxyOverlay? overlay = null)
    {
        ArgumentNullException.ThrowIfNull(results);
        results.Clear();
        if (maximum <= 0) return;

        // Widen the circle from 8 ly until it holds more systems than asked
        // for, or the whole catalogue.
        var catalog = (overlay ?? GalaxyOverlay.Current).Catalog;
        var nearby = new List<StarSystemDef>();
        var radius = 8d;
        while (true)
        {
            catalog.QueryCircleInto(originLightYears, radius, nearby, catalog.Systems.Count);
            // Stop at strictly more than asked, so dropping the solar system below still leaves
            // enough. The radius runs 8, 16, 32 … and stops once past one billion, after 28
            // queries at most.
            if (nearby.Count > maximum || nearby.Count >= catalog.Systems.Count || radius > 1_000_000_000) break;
            radius *= 2;
        }

        foreach (var system in nearby)
        {
            if (system.Id == "sol") continue;
            var entry = ForSystem(system);
            // The filter runs after the circle is sized, so it can leave fewer than maximum
            // results.
            if (filter is not null && !filter(entry.Kind)) continue;
            results.Add(entry);
            if (results.Count >= maximum) break;
        }
    }

    /// <summary>
    /// The first system-level home entry wins.
    /// </summary>
    private static string? HomeNameIn(IReadOnlyList<GalacticIndexEntry>? entries)
    {
        if (entries == null) return null;
        for (var i = 0; i < entries.Count; i++)
            if (entries[i].BodyId is null && IsHomeSystem(entries[i])) return entries[i].Name;
        return null;
    }

    /// <summary>
    /// The bodies of every named system whose name the query starts with,
    /// filtered by the query.
    /// <para>
    /// Systems whose members are already in the index, and the home system,
    /// are not expanded.
    /// </para>
    /// </summary>
    private static List<GalacticIndexEntry> NamedSystemMembers(Index index, string key, IReadOnlyList<GalacticIndexEntry>? extra, GalaxyOverlay overlay)
    {
        var members = new List<GalacticIndexEntry>();
        var systems = new List<GalacticIndexEntry>(MaximumNamedSystems);

        void Name(GalacticIndexEntry entry)
        {
            // The home system is skipped, and so are systems whose bodies are already in the
            // index, so their members are not offered twice.
            if (systems.Count >= MaximumNamedSystems || IsHomeSystem(entry) || index.SystemsWithMembers.Contains(entry.TargetId)) return;
            foreach (var accepted in systems)
                if (accepted.TargetId == entry.TargetId) return;
            systems.Add(entry);
        }

        // Every prefix, longest first: the full name "sol" outranks the
        // shorter "so" it could stand for.
        for (var length = key.Length; length > 0 && systems.Count < MaximumNamedSystems; length--)
            if (index.SystemsByKey.TryGetValue(key[..length], out var named))
                foreach (var entry in named) Name(entry);

        // Saved systems and the search box's own additions: a newly charted
        // "Sol b" must also find the system it was charted around.
        if (extra != null)
            for (var i = 0; i < extra.Count; i++)
                if (extra[i].BodyId is null && extra[i].Key.Length > 0 && key.StartsWith(extra[i].Key, StringComparison.Ordinal))
                    Name(extra[i]);

        // A named system the catalogue cannot resolve adds no members.
        foreach (var entry in systems)
            if (overlay.Catalog.TryById(entry.TargetId) is { } system)
                AddMembers(system, overlay, key, Math.Min(CompanionPriority, entry.Priority - 1), members);

        return members;
    }

    /// <summary>
    /// Adds the individual bodies of a system whose normalised names start
    /// with the key.
    /// </summary>
    public static void AddMembers(StarSystemDef system, GalaxyOverlay overlay, string key, float priority, List<GalacticIndexEntry> into)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(overlay);
        ArgumentNullException.ThrowIfNull(into);

        var bodies = StarSystemContent.BuildCatalog(system, overlay);
        Dictionary<string, BodyDef>? byId = null; // only needed once a body matches

        for (var i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (body.IsBarycenter || string.Equals(body.Name, system.Name, StringComparison.Ordinal)) continue;
            if (!GalacticDesignation.Normalize(body.Name).StartsWith(key, StringComparison.Ordinal)) continue;

            // The lookup is built on the first match only, so a system with no matching body costs
            // no dictionary. An empty key matches every body. Duplicate ids keep the last body.
            if (byId == null)
            {
                byId = new Dictionary<string, BodyDef>(bodies.Count, StringComparer.Ordinal);
                foreach (var other in bodies) byId[other.Id] = other;
            }
            into.Add(Entry(body.Name, GarleZa.Loc.F("{0} in {1}", MemberNoun(body, byId), system.Name),
                MemberKind(body, byId), system.Id, system.PositionLightYears, priority) with { BodyId = body.Id });
        }
    }

    /// <summary>
    /// The same entry with a different name — what a rename rebuilds.
    /// <para>
    /// The designation is derived from the name, so it has to follow: an index
    /// entry is only as good as its two strings agreeing.
    /// </para>
    /// </summary>
    public static GalacticIndexEntry Renamed(GalacticIndexEntry entry, string name)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Going through Entry rebuilds Key and Words from the new name; BodyId is carried over.
        return Entry(name, entry.Detail, entry.Kind, entry.TargetId, entry.PositionLightYears, entry.Priority) with { BodyId = entry.BodyId };
    }

    /// <summary>
    /// The match's place in the ranking, or -1 if there is none.
    /// <para>
    /// The key comparison must not normalise anything further: the entry's own
    /// key is already normalised, and what the caller passed was normalised
    /// too.
    /// </para>
    /// </summary>
    private static int Rank(GalacticIndexEntry entry, string key)
    {
        // An empty key matches everything at the weakest rank.
        if (key.Length == 0) return ContainsRank;

        var name = entry.Key;
        // A prefix of the whole name beats a prefix of any word, which beats a match anywhere in
        // the name.
        if (name.StartsWith(key, StringComparison.Ordinal)) return PrefixRank;
        foreach (var word in entry.Words)
            if (word.StartsWith(key, StringComparison.Ordinal)) return WordRank;
        return name.Contains(key, StringComparison.Ordinal) ? ContainsRank : -1;
    }

    /// <summary>
    /// True when a layer of the system renames this body.
    /// </summary>
    private static bool EditedLocally(GalaxyOverlay overlay, string systemId, string bodyId)
    {
        // A layer body counts only when its "id" is a JSON value mapping to this body and it
        // carries a non-null "name".
        foreach (var layer in overlay.LayersFor(systemId))
            foreach (var body in layer.Bodies)
                if (body["id"] is JsonValue id && id.ToString() is { } local &&
                    StarSystemBodyIds.Body(systemId, local) == bodyId && body["name"] != null) return true;
        return false;
    }

    /// <summary>One star system as an entry the user can look at or search for.</summary>
    public static GalacticIndexEntry ForSystem(StarSystemDef system, float priority = 0) =>
        Entry(system.Name, SystemDetail(system), KindOf(system.Star), system.Id, system.PositionLightYears, priority);

    private static Index Build(GalacticCatalog catalog, GalaxyOverlay overlay)
    {
        // Every body below is gathered from this overlay's own systems; an
        // index built into the process default could search a different galaxy
        // than the one it names.
        using var importedDeepSky = DeepSkyCatalog.Use(overlay.DeepSky);

        var list = new List<GalacticIndexEntry>(4_096);
        var namedSystems = KnownStarSystemCatalog.All;
        var withMembers = new HashSet<string>(StringComparer.Ordinal);

        // Catalog systems first. Featured and charted systems rank higher, and
        // brightness rides on top.
        foreach (var system in catalog.Systems)
        {
            // A featured, charted system of magnitude -1.5 scores 100 + 50 + 32 = 182.
            var priority = (system.IsFeatured ? FeaturedPriority : 0)
                         + (namedSystems.ContainsKey(system.Id) ? ChartedPriority : 0)
                         + MagnitudePriority(system.ApparentMagnitude);
            list.Add(ForSystem(system, priority));
            // Every catalogue system now has an entry. The charted loop below adds a system entry
            // only for an id the catalogue resolves but does not list.
            withMembers.Add(system.Id);
        }

        // Charted systems, plus the systems the user has edited: their bodies
        // join the index under the names they now carry.
        var namedIds = new List<string>(namedSystems.Keys);
        foreach (var edited in overlay.EditedSystemIds)
            if (!namedSystems.ContainsKey(edited)) namedIds.Add(edited);

        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var systemId in namedIds)
        {
            var generated = catalog.TryById(systemId);
            if (generated == null) continue;

            // These ids become Index.SystemsWithMembers, the systems a search will not expand
            // again.
            seenNames.Add(generated.Id);
            if (withMembers.Add(generated.Id)) list.Add(ForSystem(generated));
            var edited = overlay.Edits(systemId);
            // An edited system is read through its layers; an unedited one comes from the charted
            // catalogue.
            var bodies = edited
                ? StarSystemContent.BuildCatalog(generated, overlay)
                : namedSystems[systemId].BuildCatalog();
            var byId = new Dictionary<string, BodyDef>(bodies.Count, StringComparer.Ordinal);
            foreach (var body in bodies) byId[body.Id] = body;

            foreach (var body in bodies)
            {
                // Barycenters and a body named like its system are left out, because the system
                // entry already stands for that body.
                if (body.IsBarycenter || string.Equals(body.Name, generated.Name, StringComparison.Ordinal)) continue;
                // An edited system that is neither charted nor added by the
                // user only lists the bodies a layer renamed.
                if (edited && !namedSystems.ContainsKey(systemId) &&
                    !overlay.AddedSystems.Any(s => s.Id == systemId) &&
                    !EditedLocally(overlay, systemId, body.Id)) continue;
                list.Add(Entry(body.Name, GarleZa.Loc.F("{0} in {1}", MemberNoun(body, byId), generated.Name),
                    MemberKind(body, byId), systemId, generated.PositionLightYears, CompanionPriority) with { BodyId = body.Id });
            }
        }

        // An empty galaxy replaces the production run entirely: searching it
        // for "Sirius" and finding the real star would put exactly the wrong
        // system on offer. The universe index takes its place, so the search
        // box can still reach galaxies and nebulae.
        if (overlay.EmptyGalaxy)
        {
            var universe = overlay.UniverseLayout;
            if (universe is not null) AddUniverse(list, universe);
            // The deep-sky catalogues are never added to an empty galaxy. Without a universe
            // layout, only its systems are searchable.
            return Indexed(list, seenNames);
        }

        foreach (var galaxy in GalaxyCatalog.All)
        {
            // The first letter of the label is capitalised, so "spiral" becomes "Spiral". The
            // label must not be empty.
            var kind = char.ToUpperInvariant(galaxy.KindLabel[0]) + galaxy.KindLabel[1..];
            var label = GarleZa.Loc.F("{0} galaxy", kind);
            var detail = galaxy.Group is null ? label : GarleZa.Loc.F("{0}, {1}", label, galaxy.Group);
            list.Add(Entry(galaxy.Name, detail, GalacticIndexKind.Galaxy, galaxy.Id, galaxy.PositionLightYears,
                Famous(DeepSkyKind.Galaxy, galaxy.Id, GalaxyPriority + (float)Math.Log10(Math.Max(galaxy.RadiusLightYears, 1)))));
        }

        foreach (var nebula in NebulaCatalog.All)
            list.Add(Entry(nebula.Name, nebula.KindLabel, GalacticIndexKind.Nebula, nebula.Id, nebula.PositionLightYears,
                Famous(DeepSkyKind.Nebula, nebula.Id, NebulaPriority)));

        // Globular is checked before nuclear, and both before the "young massive" subclass.
        // Anything else reads as open.
        foreach (var cluster in StarClusterCatalog.All)
        {
            // The cluster's recorded subclass names its kind.
            var kind = cluster.IsGlobular ? GarleZa.Loc.T("Globular cluster")
                     : cluster.IsNuclear ? GarleZa.Loc.T("Nuclear star cluster")
                     : cluster.Kind == "young massive" ? GarleZa.Loc.T("Young massive cluster")
                     : GarleZa.Loc.T("Open cluster");
            list.Add(Entry(cluster.Name, kind, GalacticIndexKind.Cluster, cluster.Id, cluster.PositionLightYears,
                Famous(DeepSkyKind.Cluster, cluster.Id, ClusterPriority)));
        }

        foreach (var structure in CosmicStructureCatalog.All)
            list.Add(Entry(structure.Name, StructureLabel(structure.Kind), GalacticIndexKind.Structure,
                structure.Id, structure.PositionLightYears, StructurePriority));

        return Indexed(list, seenNames);
    }

    /// <summary>
    /// The grown universe's named things, as index entries.
    /// <para>
    /// The entries' position is the universe's light-year frame; a caller
    /// putting them on a map lays them out itself, the same way it lays out
    /// the production catalogue's.
    /// </para>
    /// </summary>
    private static void AddUniverse(List<GalacticIndexEntry> list, UniverseLayout universe)
    {
        var galaxyNames = new Dictionary<string, string>(universe.Galaxies.Count, StringComparer.Ordinal);
        // All galaxy names are recorded before any nebula is read, so every nebula can find its
        // galaxy. Duplicate galaxy ids keep the last name.
        foreach (var galaxy in universe.Galaxies)
        {
            galaxyNames[galaxy.Id] = galaxy.Name;

            var label = UniverseGalaxyLabel(galaxy.Kind);
            list.Add(Entry(galaxy.Name, galaxy.IsHome ? GarleZa.Loc.F("{0}, home", label) : label,
                GalacticIndexKind.Galaxy, galaxy.Id, galaxy.CenterLightYears,
                GalaxyPriority + (float)Math.Log10(Math.Max(galaxy.RadiusLightYears, 1))));
        }

        foreach (var nebula in universe.Nebulae)
        {
            // A nebula knows its galaxy and nothing else, so the galaxy's own
            // name is the most useful description the index can give it.
            var detail = nebula.GalaxyId is not null && galaxyNames.TryGetValue(nebula.GalaxyId, out var galaxyName)
                ? GarleZa.Loc.F("Nebula in {0}", galaxyName) : GarleZa.Loc.T("Nebula");
            list.Add(Entry(nebula.Name, detail, GalacticIndexKind.Nebula, nebula.Id, nebula.CenterLightYears, NebulaPriority));
        }
    }

    /// <summary>The kind label of a grown-universe galaxy, barred spirals as their own class.</summary>
    internal static string UniverseGalaxyLabel(UniverseGalaxyKind kind) => kind switch
    {
        UniverseGalaxyKind.BarredSpiral => GarleZa.Loc.T("Barred spiral galaxy"),
        UniverseGalaxyKind.Elliptical => GarleZa.Loc.T("Elliptical galaxy"),
        UniverseGalaxyKind.Irregular => GarleZa.Loc.T("Irregular galaxy"),
        UniverseGalaxyKind.Ring => GarleZa.Loc.T("Ring galaxy"),
        _ => GarleZa.Loc.T("Spiral galaxy"),
    };

    private static Index Indexed(List<GalacticIndexEntry> list, HashSet<string> withMembers)
    {
        var systems = new Dictionary<string, List<GalacticIndexEntry>>(list.Count, StringComparer.Ordinal);
        foreach (var entry in list)
        {
            // Only system-level stellar entries with a non-empty key can be expanded by name;
            // galaxies, nebulae and bodies never are. Systems sharing a key share one list.
            if (entry.BodyId is null && entry.Key.Length > 0 &&
                entry.Kind is GalacticIndexKind.Star or GalacticIndexKind.NeutronStar or GalacticIndexKind.BlackHole)
            {
                if (!systems.TryGetValue(entry.Key, out var named)) systems[entry.Key] = named = new List<GalacticIndexEntry>(1);
                named.Add(entry);
            }
        }
        return new Index(list.ToArray(), systems, withMembers);
    }

    /// <summary>
    /// What kind of body this is, as the galaxy index lists it.
    /// <para>
    /// A system can own a designated body that is in no sense a star, so the
    /// kind is read off the body itself.
    /// </para>
    /// </summary>
    public static GalacticIndexKind MemberKind(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId) =>
        body.IsBlackHole ? GalacticIndexKind.BlackHole
        : body.Kind == "neutron star" ? GalacticIndexKind.NeutronStar
        : Shines(body, byId) ? GalacticIndexKind.Star
        : GalacticIndexKind.Planet;

    /// <summary>What the solar viewer calls this body — planet, moon, star, black hole or neutron star.</summary>
    public static string MemberNoun(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId) => MemberKind(body, byId) switch
    {
        GalacticIndexKind.BlackHole => GarleZa.Loc.T("Black hole"),
        GalacticIndexKind.NeutronStar => GarleZa.Loc.T("Neutron star"),
        GalacticIndexKind.Star => GarleZa.Loc.T("Star"),
        _ => OrbitsAWorld(body, byId) ? GarleZa.Loc.T("Moon") : GarleZa.Loc.T("Planet"),
    };

    /// <summary>
    /// True when the body is itself self-luminous.
    /// <para>
    /// Stellar kinds count directly; any other body counts when it has a
    /// luminosity above zero. Barycenters never shine.
    /// </para>
    /// </summary>
    private static bool Shines(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId) =>
        !body.IsBarycenter && (body.Kind is "star" or "white dwarf" or "brown dwarf" ||
            BodyShine.Luminosity(body, byId) > 0);

    /// <summary>True when the nearest bodied ancestor is a planet.</summary>
    private static bool OrbitsAWorld(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId)
    {
        var parentId = body.ParentId;
        // The depth bound stops a walk round a ParentId cycle. A parent missing from byId ends the
        // walk as not a moon.
        for (var depth = 0; parentId != null && depth < byId.Count; depth++)
        {
            if (!byId.TryGetValue(parentId, out var parent)) return false;
            // Barycenters are climbed through, and the first real ancestor decides. A planet makes
            // this body a moon; anything else makes it a planet.
            if (!parent.IsBarycenter) return MemberKind(parent, byId) == GalacticIndexKind.Planet;
            parentId = parent.ParentId;
        }
        return false;
    }

    /// <summary>
    /// A named deep-sky object's priority from its rank in the fame ordering;
    /// unchanged when it is not famous.
    /// </summary>
    private static float Famous(DeepSkyKind kind, string id, float priority)
    {
        var rank = DeepSkyFame.Rank(kind, id);
        // Rank 0 gets 95, and each step down costs 0.1, so rank 10 gets 94. A famous object
        // replaces its base priority rather than adding to it.
        return rank < 0 ? priority : FamousDeepSkyPriority - rank * FamousDeepSkyStep;
    }

    /// <summary>Builds an entry, precomputing the keys so a search allocates nothing per entry.</summary>

    private static GalacticIndexEntry Entry(string name, string detail, GalacticIndexKind kind, string targetId,
        Vec2D position, float priority)
    {
        // Key and word keys are computed once, at build time. "Alpha Centauri" yields the words
        // "Alpha" and "Centauri", each normalised, so a query starting the second word still
        // matches at WordRank.
        var key = GalacticDesignation.Normalize(name);
        var rawWords = name.Split([' ', '-', '(', ')', '\'', ',', '.'], StringSplitOptions.RemoveEmptyEntries);
        var words = new string[rawWords.Length];
        for (var i = 0; i < rawWords.Length; i++) words[i] = GalacticDesignation.Normalize(rawWords[i]);
        return new GalacticIndexEntry(name, detail, kind, targetId, position, priority) { Key = key, Words = words };
    }

    /// <summary>
    /// The detail line under a star system's name: what it is, not where it
    /// is.
    /// </summary>
    private static string SystemDetail(StarSystemDef system)
    {
        var star = StellarKindLabel.WithSpectralType(system.Star);
        // One component shows only the star label; three components add ", 3 stars".
        return system.ComponentCount <= 1 ? star : GarleZa.Loc.F("{0}, {1} stars", star, system.ComponentCount);
    }

    /// <summary>What kind of map target a star system's main star is.</summary>
    private static GalacticIndexKind KindOf(StellarParameters star) => star.Class switch
    {
        StellarClass.NeutronStar => GalacticIndexKind.NeutronStar,
        StellarClass.BlackHole => GalacticIndexKind.BlackHole,
        _ => GalacticIndexKind.Star,
    };

    /// <summary>
    /// The fame a star draws from being bright, in ranking units.
    /// <para>
    /// A linear ramp in magnitude: each full magnitude of brightness is worth
    /// <see cref="MagnitudePriorityScale"/> ranking units, and anything fainter
    /// than the faint limit gets 0. An unknown magnitude gets 0 too.
    /// </para>
    /// </summary>
    private static float MagnitudePriority(double? magnitude)
    {
        if (magnitude is not { } m) return 0;
        const float faintLimit = 14.5f;
        // Two units are given per magnitude brighter than 14.5. Magnitude 10 gives 9, magnitude
        // -1.5 gives 32, and magnitude 15 gives 0.
        return Math.Max(0, (float)(MagnitudePriorityScale * (faintLimit - m)));
    }

    /// <summary>Every structure subclass gets its own label.</summary>
    private static string StructureLabel(CosmicStructureKind kind) => kind switch
    {
        CosmicStructureKind.Group => GarleZa.Loc.T("Galaxy group"),
        CosmicStructureKind.Cluster => GarleZa.Loc.T("Galaxy cluster"),
        CosmicStructureKind.Attractor => GarleZa.Loc.T("Gravitational attractor"),
        CosmicStructureKind.Supercluster => GarleZa.Loc.T("Supercluster"),
        CosmicStructureKind.Void => GarleZa.Loc.T("Cosmic void"),
        _ => GarleZa.Loc.T("Great wall"),
    };

    /// <summary>The built index: the entries in display order, plus two lookups over it.</summary>

    private sealed record Index(
        GalacticIndexEntry[] Entries, Dictionary<string, List<GalacticIndexEntry>> SystemsByKey, HashSet<string> SystemsWithMembers);
}
