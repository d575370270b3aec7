/*
 * Builds an immutable star catalogue from parsed CNS5 CSV rows plus landmark galaxy cores, cluster
 * cores and placed known systems, then answers lookups by id, circle queries and nearest-star
 * searches. Every system is indexed twice at construction: by ordinal id and in a bucket for its
 * 4-light-year grid sector, so spatial queries visit only the sectors their search square touches
 * unless that area is too large. When the catalogue's overlay allows generation, id lookups and
 * nearest-star searches fall back to cluster members and the procedural sampler. These run inside
 * the catalogue's own deep-sky scope. The embedded CNS5 parse is lazy and shared by every composed
 * catalogue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

public sealed class GalacticCatalog
{
    /// <summary>
    /// Edge length of the square grid cells used to bucket systems; a position maps to a sector by
    /// flooring each coordinate divided by this.
    /// </summary>
    private const double SectorSizeLightYears = 4.0;
    private const string ResourceSuffix = "galaxy.cns5_50ly.csv";

    /// <summary>
    /// Systems in input order; the flat-scan paths and the SOI cutoff iterate this list.
    /// </summary>
    private readonly IReadOnlyList<StarSystemDef> _systems;
    private readonly Dictionary<string, StarSystemDef> _byId;
    /// <summary>
    /// Sector buckets exist only for sectors holding at least one system, so a missing key means an
    /// empty sector.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<StarSystemDef>> _sectors;

    public const string SolId = "sol";

    // A generation-affecting source change bumps this stamp on purpose.
    public const int Generation = 9;

    public IReadOnlyList<StarSystemDef> Systems => _systems;

    /// <summary>
    /// Cannot miss, because the constructor rejects any system list without an entry whose id is
    /// "sol".
    /// </summary>
    public StarSystemDef Sol => _byId[SolId];

    // The engine world picker: the catalog of the current overlay.
    public static GalacticCatalog Default => GalaxyOverlay.Current.Catalog;

    // The raw stock catalog, composed under the stock deep-sky catalog.
    private static readonly Lazy<GalacticCatalog> DefaultLazy =
        new(() => { using (DeepSkyCatalog.Use(DeepSkyCatalog.Stock)) return Compose(Cns5Lazy.Value, DeepSkyCatalog.Stock); });
    /// <summary>
    /// Built on first access; later reads return the same instance.
    /// </summary>
    public static GalacticCatalog Embedded => DefaultLazy.Value;

    // The embedded CNS5 load is the expensive part and it does not depend on
    // the overlay, so it is loaded once and shared.
    private static readonly Lazy<IReadOnlyList<StarSystemDef>> Cns5Lazy = new(LoadEmbeddedCns5);

    /// <summary>
    /// Keys are CNS5 ids as written in the CSV's first column. A hit supplies the display name and
    /// also marks the parsed system as featured.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FamousCnsNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["3627"] = "Alpha Centauri", ["4449"] = "Barnard's Star", ["2653"] = "Luhman 16", ["2194"] = "WISE 0855−0714",
        ["2674"] = "Wolf 359", ["2696"] = "Lalande 21185", ["1676"] = "Sirius", ["424"] = "Luyten 726-8",
        ["4678"] = "Ross 154", ["5844"] = "Ross 248", ["905"] = "Epsilon Eridani", ["5688"] = "Lacaille 9352",
        ["2890"] = "Ross 128", ["5586"] = "EZ Aquarii", ["5217"] = "61 Cygni", ["1895"] = "Procyon",
        ["4633"] = "Struve 2398", ["89"] = "Groombridge 34", ["5449"] = "Epsilon Indi", ["448"] = "Tau Ceti",
        ["919"] = "Gliese 1061", ["334"] = "YZ Ceti", ["1843"] = "Luyten's Star", ["723"] = "Teegarden's Star",
        ["1304"] = "Kapteyn's Star", ["5246"] = "Lacaille 8760", ["5550"] = "Kruger 60", ["4043"] = "Wolf 1061",
        ["240"] = "Van Maanen's Star", ["3092"] = "Wolf 424", ["1051"] = "40 Eridani", ["4912"] = "Altair",
        ["4473"] = "70 Ophiuchi", ["239"] = "Eta Cassiopeiae", ["4607"] = "Vega", ["5665"] = "Fomalhaut",
        ["1912"] = "Pollux", ["3517"] = "Arcturus", ["2899"] = "Denebola", ["5691"] = "TRAPPIST-1",
        ["2182"] = "55 Cancri", ["1318"] = "Capella", ["2057"] = "L 98-59", ["2059"] = "HD 69830",
        ["217"] = "LHS 1140", ["2685"] = "47 Ursae Majoris", ["2865"] = "Noquisi (Gliese 436)",
        ["3780"] = "Gliese 581", ["402"] = "Upsilon Andromedae", ["4231"] = "Orkaria (GJ 1214)", ["4252"] = "Gliese 667",
        ["5128"] = "AU Microscopii", ["5644"] = "Gliese 876", ["5718"] = "HD 219134", ["5833"] = "Gamma Cephei",
        ["1528"] = "Gliese 229", ["1819"] = "Scholz's Star", ["2767"] = "Xi Ursae Majoris", ["73"] = "Gliese 12",
        ["2516"] = "GJ 1132", ["3162"] = "Gar (Gliese 486)", ["2413"] = "Añañuca (Gliese 367)", ["757"] = "LTT 1445",
        ["843"] = "82 G. Eridani", ["3990"] = "18 Scorpii", ["3273"] = "61 Virginis", ["1460"] = "HD 40307",
        ["2374"] = "Gliese 357", ["1638"] = "HD 260655", ["28"] = "GJ 1002", ["5050"] = "Wolf 1069",
        ["3799"] = "Ross 508", ["2146"] = "GJ 3512", ["1119"] = "Stein 2051"
    };

    public GalacticCatalog(IReadOnlyList<StarSystemDef> systems) : this(systems, null, null) { }

    // The overlay is applied to generated systems; without an explicit
    // deep-sky catalog the overlay's own one is used.
    public GalacticCatalog(
        IReadOnlyList<StarSystemDef> systems,
        GalaxyOverlay? overlay,
        DeepSkyCatalog? deepSky = null)
    {
        // Only the overlay and deep-sky fields are assigned here; the system list is validated
        // below.
        _overlay = overlay;
        _deepSky = deepSky ?? overlay?.DeepSky;
        ArgumentNullException.ThrowIfNull(systems);

        // Single pass: every id must be non-blank and unique under ordinal comparison, and each
        // accepted system goes into the list, the id map and its sector bucket. Any failure throws
        // before the catalogue exists.
        var list = new List<StarSystemDef>(systems.Count);
        _byId = new Dictionary<string, StarSystemDef>(systems.Count, StringComparer.Ordinal);
        _sectors = new Dictionary<(int X, int Y), List<StarSystemDef>>();
        foreach (StarSystemDef candidate in systems)
        {
            if (string.IsNullOrWhiteSpace(candidate.Id)) throw new ArgumentException("A star-system id cannot be blank.");
            if (!_byId.TryAdd(candidate.Id, candidate)) throw new ArgumentException($"Duplicate star-system id '{candidate.Id}'.");
            list.Add(candidate);
            var sector = SectorOf(candidate.PositionLightYears);
            // Creates the bucket on the first system in a sector and stores it in the map before
            // adding to it.
            if (!_sectors.TryGetValue(sector, out var bucket)) _sectors[sector] = bucket = [];
            bucket.Add(candidate);
        }

        if (!_byId.ContainsKey(SolId)) throw new ArgumentException("The galactic catalog must contain Sol.");

        _systems = list.AsReadOnly();
        double cutoff = 1.0;
        // Takes the largest per-star boundary radius, starting from 1.0. If every star reports
        // 0.4, the property is 1.0.
        foreach (StarSystemDef candidate in list) cutoff = Math.Max(cutoff, StellarSoiBoundary.RadiusLightYears(candidate));
        LargestSoiRadiusLightYears = cutoff;
    }

    private readonly GalaxyOverlay? _overlay;
    private readonly DeepSkyCatalog? _deepSky;

    /// <summary>
    /// The largest influence boundary any catalogued star displays, never
    /// less than one light year.
    /// </summary>
    public double LargestSoiRadiusLightYears { get; }

    /// <summary>
    /// Catalogued ids win. Otherwise a generated system is returned only when the overlay allows
    /// generation, and it is resolved under this catalogue's deep-sky catalog if that differs from
    /// the current one.
    /// </summary>
    public StarSystemDef? TryById(string id)
    {
        if (id != null && _byId.TryGetValue(id, out StarSystemDef? stock)) return stock;
        if (!GeneratesStars) return null;
        DeepSkyCatalog? deep = _deepSky;
        if (deep != null && !ReferenceEquals(deep, DeepSkyCatalog.Current))
            using (DeepSkyCatalog.Use(deep)) return Generated(id);
        return Generated(id);
    }

    // Cluster member ids ("cl:") resolve through the cluster members, all
    // others through the procedural sampler.
    private StarSystemDef? Generated(string id)
    {
        // The overlay is applied only to generated systems here; catalogued entries are returned
        // exactly as stored.
        StarSystemDef? system = id != null && id.StartsWith("cl:", StringComparison.Ordinal)
            ? StarClusterMembers.TryById(id)
            : ProceduralGalaxySampler.TrySystemById(id);
        return system is not null && _overlay is not null ? _overlay.Apply(system) : system;
    }

    /// <summary>False in an empty galaxy: lookups never generate stars.</summary>
    public bool GeneratesStars => _overlay is not { EmptyGalaxy: true };

    /// <summary>
    /// Checks catalogued ids only; unlike TryById it never consults generated systems.
    /// </summary>
    public bool Contains(string id) => id is not null && _byId.ContainsKey(id);

    /// <summary>
    /// Allocates a fresh list and delegates; results hold catalogued systems only, nearest first,
    /// capped at maximum.
    /// </summary>
    public IReadOnlyList<StarSystemDef> QueryCircle(Vec2D centreLightYears, double radiusLightYears, int maximum = 4096)
    {
        var hits = new List<StarSystemDef>();
        QueryCircleInto(centreLightYears, radiusLightYears, hits, maximum);
        return hits;
    }

    public void QueryCircleInto(
        Vec2D centreLightYears,
        double radiusLightYears,
        List<StarSystemDef> hits,
        int maximum = 4096,
        bool sortNearestFirst = true)
    {
        ArgumentNullException.ThrowIfNull(hits);
        // Cleared first, so a reused list never carries over earlier hits, even when the inputs
        // are rejected just below.
        hits.Clear();
        // The negated comparison also rejects a NaN radius. A zero radius still matches systems
        // exactly at the centre.
        if (!(radiusLightYears >= 0) || maximum <= 0) return;

        // The search square is converted to inclusive sector bounds. A radius of 10 around the
        // origin gives x and y from -3 to 2, so 6 by 6 sectors.
        int minX = SectorCoordinate(centreLightYears.X - radiusLightYears);
        int maxX = SectorCoordinate(centreLightYears.X + radiusLightYears);
        int minY = SectorCoordinate(centreLightYears.Y - radiusLightYears);
        int maxY = SectorCoordinate(centreLightYears.Y + radiusLightYears);
        double radiusSquared = radiusLightYears * radiusLightYears;

        // Counts are computed in long so that clamped extremes such as int.MinValue to
        // int.MaxValue do not overflow.
        long columns = (long)maxX - minX + 1;
        long rows = (long)maxY - minY + 1;
        if (RequiresFlatScan(columns, rows))
        {
            for (int index = 0; index < _systems.Count; index++)
            {
                StarSystemDef system = _systems[index];
                if ((system.PositionLightYears - centreLightYears).LengthSquared <= radiusSquared)
                    hits.Add(system);
            }
        }
        else
        {
            for (long y = minY; y <= maxY; y++)
                for (long x = minX; x <= maxX; x++)
                {
                    // The cast back to int is exact because x and y stay within the int bounds
                    // computed above.
                    if (!_sectors.TryGetValue(((int)x, (int)y), out List<StarSystemDef>? bucket)) continue;
                    foreach (StarSystemDef system in bucket)
                        if ((system.PositionLightYears - centreLightYears).LengthSquared <= radiusSquared)
                            hits.Add(system);
                }
        }

        // Sorting happens before truncation, so the cap keeps the nearest systems. With sorting
        // off, the survivors are simply the first found in scan order.
        if (sortNearestFirst) SortNearestFirst(hits, centreLightYears);
        if (hits.Count > maximum) hits.RemoveRange(maximum, hits.Count - maximum);
    }

    /// <summary>
    /// Compares squared distances, which keeps the same order as real distances without square
    /// roots. Equal distances fall back to ordinal id order, so output order is deterministic.
    /// </summary>
    private static void SortNearestFirst(List<StarSystemDef> hits, Vec2D centreLightYears)
        => hits.Sort((a, b) =>
                     {
                         double da = (a.PositionLightYears - centreLightYears).LengthSquared;
                         double db = (b.PositionLightYears - centreLightYears).LengthSquared;
                         int c = da.CompareTo(db);
                         return c == 0 ? string.CompareOrdinal(a.Id, b.Id) : c;
                     });

    /// <summary>
    /// Same deep-sky scoping as TryById, so cluster and procedural candidates are computed against
    /// this catalogue's deep-sky catalog.
    /// </summary>
    public StarSystemDef? NearestStar(Vec2D positionLightYears, double maximumDistanceLightYears)
    {
        DeepSkyCatalog? deep = _deepSky;
        if (deep != null && !ReferenceEquals(deep, DeepSkyCatalog.Current))
            using (DeepSkyCatalog.Use(deep)) return NearestStarInScope(positionLightYears, maximumDistanceLightYears);
        return NearestStarInScope(positionLightYears, maximumDistanceLightYears);
    }

    private StarSystemDef? NearestStarInScope(Vec2D positionLightYears, double maximumDistanceLightYears)
    {
        // Catalogued stars stay authoritative; on an exact tie the current
        // best is kept.
        StarSystemDef? best = Nearest(positionLightYears, maximumDistanceLightYears);
        // In an empty galaxy only catalogued stars are considered.
        if (!GeneratesStars) return best;
        // Cluster members are compared before procedural systems; because Closer needs a strictly
        // smaller distance, an earlier source wins an exact tie.
        best = Closer(best, StarClusterMembers.NearestSystem(positionLightYears, maximumDistanceLightYears), positionLightYears);
        return Closer(best, ProceduralGalaxySampler.NearestSystemInAnyGalaxy(positionLightYears, maximumDistanceLightYears), positionLightYears);
    }

    private static StarSystemDef? Closer(StarSystemDef? current, StarSystemDef? candidate, Vec2D positionLightYears)
    {
        // With one side null the other is returned, which may also be null.
        if (current is null || candidate is null) return current ?? candidate;
        return (candidate.PositionLightYears - positionLightYears).LengthSquared < (current.PositionLightYears - positionLightYears).LengthSquared
            ? candidate
            : current;
    }

    /// <summary>
    /// Searches catalogued stars only. A star exactly at the maximum distance still qualifies,
    /// because the starting best distance is the maximum squared and only larger distances are
    /// rejected.
    /// </summary>
    public StarSystemDef? Nearest(Vec2D positionLightYears, double maximumDistanceLightYears)
    {
        // A negative or NaN limit returns null without scanning.
        if (!(maximumDistanceLightYears >= 0)) return null;

        int minX = SectorCoordinate(positionLightYears.X - maximumDistanceLightYears);
        int maxX = SectorCoordinate(positionLightYears.X + maximumDistanceLightYears);
        int minY = SectorCoordinate(positionLightYears.Y - maximumDistanceLightYears);
        int maxY = SectorCoordinate(positionLightYears.Y + maximumDistanceLightYears);
        long columns = (long)maxX - minX + 1;
        long rows = (long)maxY - minY + 1;
        double bestDistanceSquared = maximumDistanceLightYears * maximumDistanceLightYears;
        StarSystemDef? best = null;

        // Falls back to checking every system when the search square covers too many sectors to
        // visit one by one.
        if (RequiresFlatScan(columns, rows))
        {
            foreach (StarSystemDef system in _systems)
                ConsiderNearest(system, positionLightYears, ref bestDistanceSquared, ref best);
            return best;
        }

        for (long y = minY; y <= maxY; y++)
            for (long x = minX; x <= maxX; x++)
            {
                if (!_sectors.TryGetValue(((int)x, (int)y), out List<StarSystemDef>? bucket)) continue;
                foreach (StarSystemDef system in bucket)
                    ConsiderNearest(system, positionLightYears, ref bestDistanceSquared, ref best);
            }

        return best;
    }

    /// <summary>
    /// Integer division avoids multiplying the counts. With 100 columns, at most 40 rows pass (4096
    /// / 100 = 40), so 41 rows (4100 sectors) forces a flat scan. Empty or inverted bounds also
    /// force it.
    /// </summary>
    private static bool RequiresFlatScan(long columns, long rows)
        => columns <= 0 || rows <= 0 || columns > 4096 || rows > 4096 / columns;

    // bestDistanceSquared and best are an atomic pair. Exact ties pick
    // deterministically by ordinal id.
    private static void ConsiderNearest(
        StarSystemDef system,
        Vec2D positionLightYears,
        ref double bestDistanceSquared,
        ref StarSystemDef? best)
    {
        double distanceSquared = (system.PositionLightYears - positionLightYears).LengthSquared;
        // Strictly farther candidates are dropped; equal ones go on to the tie check.
        if (distanceSquared > bestDistanceSquared) return;
        // On an equal distance the incumbent is kept unless the candidate's id sorts earlier by
        // ordinal comparison, so the result does not depend on scan order.
        if (best is not null && distanceSquared == bestDistanceSquared && string.CompareOrdinal(system.Id, best.Id) >= 0)
            return;
        bestDistanceSquared = distanceSquared;
        best = system;
    }

    private static (int X, int Y) SectorOf(Vec2D p)
        => (SectorCoordinate(p.X), SectorCoordinate(p.Y));

    /// <summary>
    /// Floors rather than truncates, so -1.0 maps to sector -1 and 7.9 maps to sector 1. Infinite
    /// or huge values clamp to the int range.
    /// </summary>
    private static int SectorCoordinate(double value)
    {
        double sector = Math.Floor(value / SectorSizeLightYears);
        if (sector <= int.MinValue) return int.MinValue;
        if (sector >= int.MaxValue) return int.MaxValue;
        return (int)sector;
    }

    /// <summary>
    /// The stock deep-sky catalog reuses the embedded catalogue; any other catalog gets one
    /// composed through DeepSkyBase.
    /// </summary>
    public static GalacticCatalog ForDeepSky(DeepSkyCatalog deepSky)
        => deepSky.IsStock ? Embedded : DeepSkyBase.Of(deepSky);

    // Shared across all embedded composes.
    private static readonly DeepSkyDerived<GalacticCatalog> DeepSkyBase =
        new(deep => Compose(Cns5Lazy.Value, deep));

    private static GalacticCatalog Compose(IReadOnlyList<StarSystemDef> cns5, DeepSkyCatalog deepSky)
    {
        // Copies the shared CNS5 list so that appending landmarks never changes the lazily loaded
        // list other composes reuse.
        var systems = new List<StarSystemDef>(cns5);
        AddLandmarkSystems(systems);
        // Passing no overlay means lookups on the result always allow generation.
        return new GalacticCatalog(systems, null, deepSky);
    }

    /// <summary>
    /// Builds a catalogue from caller-supplied CSV with landmarks appended, but with no overlay and
    /// no deep-sky catalog.
    /// </summary>
    public static GalacticCatalog ParseCns5(TextReader reader)
    {
        List<StarSystemDef> systems = ParseCns5Systems(reader);
        AddLandmarkSystems(systems);
        return new GalacticCatalog(systems);
    }

    private static List<StarSystemDef> ParseCns5Systems(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Sol is inserted at the origin before any row, so the catalogue's required "sol" entry
        // exists whatever the CSV contains.
        var systems = new List<StarSystemDef>
        {
            new()
            {
                Id = SolId,
                Name = "Sol",
                PositionLightYears = Vec2D.Zero,
                DistanceFromSolLightYears = 0.0,
                Seed = StableHash(SolId),
                IsCatalogued = true,
                IsNavigable = true,
                ComponentCount = 1,
                ApparentMagnitude = -26.74,
                Star = StellarParameters.Sun
            }
        };

        // The first line must be a header starting with the cns5_id and gj_id columns; an empty
        // reader fails here.
        string? header = reader.ReadLine();
        if (header is null || !header.StartsWith("cns5_id,gj_id,", StringComparison.Ordinal))
            throw new InvalidDataException("Unexpected CNS5 CSV header.");

        string line;
        int lineNumber = 1;
        while ((line = reader.ReadLine()!) is not null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Split on every comma, so a valid row has exactly 13 fields with no embedded commas.
            string[] fields = line.Split(',');
            if (fields.Length != 13) throw new InvalidDataException($"CNS5 row {lineNumber} has {fields.Length} fields, expected 13.");

            string cnsId = Required(fields[0], lineNumber, "cns5_id");
            double ra = ParseDouble(fields[6], lineNumber, "ra");
            double dec = ParseDouble(fields[7], lineNumber, "dec");
            double parallax = ParseDouble(fields[8], lineNumber, "parallax");
            // Rows with zero or negative parallax are skipped silently, since no distance can be
            // derived from them.
            if (parallax <= 0.0) continue;

            // Parallax is read in milliarcseconds: 100 gives 1000 / 100 = 10 parsecs, which is
            // then converted to light years.
            double distance = AstronomicalUnits.ParsecsToLightYears(1000.0 / parallax);
            string id = "cns5-" + cnsId;
            string gj = fields[1].Trim();
            string hip = fields[5].Trim();
            double? magnitude = ParseOptionalDouble(fields[9]);
            // A known-system entry for the prefixed id overrides the name, component count and
            // primary star taken from the CSV.
            KnownStarSystem? sky = KnownStarSystemCatalog.TryGet(id);
            systems.Add(new StarSystemDef
            {
                Id = id,
                // Famous names first, then the claimed system's root name,
                // then a catalogue designation.
                Name = FamousCnsNames.TryGetValue(cnsId, out string? famous)
                    ? famous
                    : sky?.RootName ?? DisplayName(cnsId, gj, hip),
                PositionLightYears = GalacticProjection.FromEquatorial(ra, dec, distance),
                DistanceFromSolLightYears = distance,
                Seed = StableHash(id),
                IsCatalogued = true,
                IsNavigable = true,
                IsFeatured = FamousCnsNames.ContainsKey(cnsId),
                ComponentCount = sky?.StarCount ?? ParseOptionalInt(fields[3]) ?? 1,
                RightAscensionDegrees = ra,
                DeclinationDegrees = dec,
                ApparentMagnitude = magnitude,
                Star = sky?.PrimaryStar ?? StellarEstimator.Estimate(parallax, magnitude, ParseOptionalDouble(fields[10]), ParseOptionalDouble(fields[11]), ParseOptionalDouble(fields[12]))
            });
        }

        return systems;
    }

    private static void AddLandmarkSystems(List<StarSystemDef> systems)
        => systems.AddRange(LandmarkSystems());

    /// <summary>
    /// Collects core systems for catalogued galaxies and clusters, then every known system that has
    /// a placement. These ids must not repeat each other or any CNS5 id, since the constructor
    /// rejects duplicates.
    /// </summary>
    public static List<StarSystemDef> LandmarkSystems()
    {
        var systems = new List<StarSystemDef>();

        foreach (GalaxyDef galaxy in GalaxyCatalog.All)
            if (GalaxyCoreSystem.Def(galaxy) is { } core) systems.Add(WithClusterMembership(core));

        foreach (StarClusterDef cluster in StarClusterCatalog.All)
            if (GalaxyCoreSystem.Def(cluster) is { } core) systems.Add(WithClusterMembership(core));

        // Claimed system homes are added like landmark galaxies and clusters.
        foreach (KnownStarSystem known in KnownStarSystemCatalog.All.Values)
        {
            KnownStarSystem.CatalogPlacement? placement = known.Placement;
            // Known systems without a placement are not added to the catalogue.
            if (placement is null) continue;
            systems.Add(new StarSystemDef
            {
                Id = known.SystemId,
                Name = placement.Name,
                PositionLightYears = placement.PositionLightYears,
                DistanceFromSolLightYears = placement.DistanceLightYears,
                Seed = StableHash(known.SystemId),
                IsCatalogued = true,
                IsNavigable = true,
                IsFeatured = true,
                ComponentCount = known.StarCount,
                ApparentMagnitude = placement.ApparentMagnitude,
                Star = known.PrimaryStar,
                // A crowded home system takes the crowded cluster SOI.
                SoiRadiusLightYears = StarClusterMembers.CrowdedSoiLightYears(known.SystemId)
            });
        }

        return systems;
    }

    /// <summary>
    /// Picks the first manifest resource whose name ends with the suffix, ignoring case, so the
    /// assembly's namespace prefix does not matter.
    /// </summary>
    private static IReadOnlyList<StarSystemDef> LoadEmbeddedCns5()
    {
        Assembly assembly = typeof(GalacticCatalog).Assembly;
        string? resourceName = null;
        foreach (string candidate in assembly.GetManifestResourceNames())
        {
            if (candidate.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) { resourceName = candidate; break; }
        }

        if (resourceName is null) throw new InvalidOperationException("The embedded CNS5 catalog was not found. Check the assets/galaxy EmbeddedResource entry.");
        using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        // The parsed list holds Sol and CNS5 rows only; landmarks are appended later by each
        // compose on a copy.
        return ParseCns5Systems(reader).AsReadOnly();
    }

    // Applies the crowded-cluster SOI override, when there is one.
    internal static StarSystemDef WithClusterMembership(StarSystemDef core)
        => StarClusterMembers.CrowdedSoiLightYears(core.Id) is { } soi
            ? core with { SoiRadiusLightYears = soi }
            : core;

    /// <summary>
    /// Returns the trimmed value; an empty or whitespace-only field throws with its row and column
    /// name.
    /// </summary>
    private static string Required(string value, int line, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"CNS5 row {line} has no {field}.");
        return value.Trim();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every machine locale.
    /// </summary>
    private static double ParseDouble(string value, int line, string field)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) throw new InvalidDataException($"CNS5 row {line} has invalid {field} '{value}'.");
        return parsed;
    }

    /// <summary>
    /// Blank or malformed optional fields become null rather than failing the row.
    /// </summary>
    private static double? ParseOptionalDouble(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
    private static int? ParseOptionalInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;

    /// <summary>
    /// Fallback order: famous name, then "GJ" designation, then "HIP" number, then the bare CNS5
    /// id.
    /// </summary>
    private static string DisplayName(string cnsId, string gj, string hip)
    {
        if (FamousCnsNames.TryGetValue(cnsId, out string? famous)) return famous;
        if (!string.IsNullOrWhiteSpace(gj)) return "GJ " + gj;
        if (!string.IsNullOrWhiteSpace(hip)) return "HIP " + hip;
        return "CNS5 " + cnsId;
    }

    // FNV-1a over both bytes of each UTF-16 code unit. The star seed rides
    // it, so changing it re-rolls every star.
    public static ulong StableHash(string value)
    {
        // The 64-bit FNV offset basis; the multiplier below is the matching FNV prime. The result
        // does not depend on the process, unlike string.GetHashCode.
        ulong hash = 14695981039346656037UL;
        foreach (char ch in value)
        {
            // Low byte first, then high byte, so "sol" takes six xor-multiply rounds; the high
            // bytes are zero for ASCII but still mix in.
            hash ^= (byte)(ch & 0xFF);
            hash *= 1099511628211UL;
            hash ^= (byte)(ch >> 8);
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
