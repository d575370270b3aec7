using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Resolves the members of star clusters on demand, for the clusters of the current
/// <see cref="DeepSkyCatalog"/>.
///
/// A cluster's <see cref="Table"/> holds its members' positions, spheres of influence and temperatures in
/// flat columns indexed by rank, with a uniform grid for spatial queries. Positions follow a projected
/// Plummer profile; a charted system that claims a rank keeps its recorded place. Built tables are held in
/// a cache bounded by a member budget and evicted least recently used first.
/// </summary>
public static class StarClusterMembers
{
    /// <summary>The id prefix marking a star cluster's member.</summary>
    public const string IdPrefix = "cl:";

    /// <summary>The member cap for rich clusters, and the absolute bound on a member's rank.</summary>
    public const int MaximumMembers = 16_384;

    /// <summary>The member cap for clusters with fewer catalogued stars than <see cref="RichClusterStars"/>.</summary>
    public const int OrdinaryMaximumMembers = 4000;

    /// <summary>
    /// The <see cref="StarClusterDef.Stars"/> count at or above which <see cref="MaximumMembers"/> applies.
    /// </summary>
    public const double RichClusterStars = 1_000_000;

    /// <summary>
    /// The smallest separation between placed members, as multiples of the smallest SOI radius.
    /// </summary>
    public const double HardCoreFloors = 2.5;

    /// <summary>
    /// The largest fraction of the gap to its nearest neighbour that a member's or landmark's SOI may take.
    /// </summary>
    public const double NeighbourSoiShare = 0.45;

    private const double LeafCellArea = 4;
    private const double SolarAbsoluteMagnitude = 4.74;
    private const double LightYearsPerParsec = 3.261563777;
    private const double BucketLightYears = 512;

    /// <summary>
    /// The members held by resident tables, summed over every cluster's <see cref="Table"/>.
    /// </summary>
    public static long ResidentMembers => Cache.Value.ResidentMembers;

    private static readonly DeepSkyDerived<ReachIndex> Reaches = new(BuildReaches);
    private static readonly DeepSkyDerived<TableCache> Cache = new(
        deep => new TableCache(deep.Clusters.Count, ResidentMemberBudget, index => Table.Build(deep, index)));
    private static readonly DeepSkyDerived<LandmarkIndex> Landmarks = new(BuildLandmarkIndex);

    /// <summary>The resident member budget beyond which the least recently used tables are evicted.</summary>
    public const long ResidentMemberBudget = 131_072;

    /// <summary>
    /// One member, as spatial queries return it. Callers wanting a system ask <see cref="Table.System"/>.
    /// </summary>
    public readonly record struct Member(
        int Cluster,
        int Rank,
        Vec2D PositionLightYears,
        double SoiLightYears)
    {
        /// <summary>A key unique per cluster and rank, for deduplication.</summary>
        public long Key => ((long)Cluster << 32) | (uint)Rank;
    }

    private sealed class ReachIndex
    {
        public required double[] Radius { get; init; }
        public required Vec2D[] Centre { get; init; }
        public required Dictionary<(long, long), int[]> Buckets { get; init; }
    }

    /// <summary>
    /// A system near a cluster, with the SOI it keeps there and the rank it claims, or -1.
    /// </summary>
    public readonly record struct Landmark(
        string SystemId,
        Vec2D PositionLightYears,
        double SoiLightYears,
        int ClaimedRank,
        KnownStarSystem? Known);

    private readonly record struct LandmarkSource(
        string SystemId,
        Vec2D Position,
        double NaturalSoi,
        double ExtentLightYears,
        KnownStarSystem? Known);

    private sealed class LandmarkIndex
    {
        public required Landmark[][] ByCluster { get; init; }
        public required Dictionary<string, double> Crowded { get; init; }
    }

    /// <summary>
    /// The id for this cluster's member at <paramref name="rank"/>.
    /// </summary>
    public static string SystemId(StarClusterDef cluster, int rank)
        => IdPrefix + cluster.Id + ":" + rank.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A cluster's member count: its catalogued stars, rounded and capped by
    /// <see cref="OrdinaryMaximumMembers"/> or, for rich clusters, <see cref="MaximumMembers"/>.
    /// </summary>
    public static int MemberCount(StarClusterDef cluster)
        => (int)Math.Clamp(Math.Round(cluster.Stars), 1,
            cluster.Stars >= RichClusterStars ? MaximumMembers : OrdinaryMaximumMembers);

    /// <summary>
    /// A cluster's reach. A definition the current catalogue does not hold is computed afresh.
    /// </summary>
    public static double ReachLightYears(StarClusterDef cluster)
    {
        DeepSkyCatalog deep = DeepSkyCatalog.Current;
        int index = deep.ClusterIndex(cluster.Id);
        // A definition with this id that is not the very instance the catalogue holds gets its
        // reach computed afresh, not read from the index.
        if (index < 0 || !ReferenceEquals(deep.Clusters[index], cluster))
        {
            return ComputeReach(cluster);
        }

        return Reaches.Of(deep).Radius[index];
    }

    /// <summary>The reach of the cluster at this catalogue index.</summary>
    public static double ReachLightYears(int clusterIndex) => Reaches.Value.Radius[clusterIndex];

    private static ReachIndex BuildReaches(DeepSkyCatalog deep)
    {
        IReadOnlyList<StarClusterDef> clusters = deep.Clusters;
        double[] radius = new double[clusters.Count];
        Vec2D[] centre = new Vec2D[clusters.Count];
        Dictionary<(long, long), List<int>> lists = new();
        for (int clusterIndex = 0; clusterIndex < clusters.Count; clusterIndex++)
        {
            radius[clusterIndex] = ComputeReach(clusters[clusterIndex]);
            centre[clusterIndex] = clusters[clusterIndex].PositionLightYears;
            // Each cluster is listed in every 512-light-year bucket that its reach plus one light
            // year touches. A single bucket lookup then finds every cluster whose reach lies
            // within a light year of a point. NearAnyCluster, and ExcludesFieldStar with SOIs up
            // to one light year, depend on this.
            double cover = radius[clusterIndex] + 1;
            if (!GridSpan.TryCover(centre[clusterIndex], cover, BucketLightYears,
                    out long minX, out long minY, out long maxX, out long maxY))
            {
                // A cluster that TryCover rejects is never bucketed, so bucket lookups do not
                // return it. TryNearest and the segment queries scan the arrays directly and still
                // see it.
                continue;
            }

            for (long y = minY; y <= maxY; y++)
            {
                for (long x = minX; x <= maxX; x++)
                {
                    if (!lists.TryGetValue((x, y), out List<int>? list))
                    {
                        list = new List<int>(1);
                        lists[(x, y)] = list;
                    }

                    list.Add(clusterIndex);
                }
            }
        }

        Dictionary<(long, long), int[]> buckets = new(lists.Count);
        foreach (KeyValuePair<(long, long), List<int>> pair in lists)
        {
            buckets[pair.Key] = pair.Value.ToArray();
        }

        return new ReachIndex { Radius = radius, Centre = centre, Buckets = buckets };
    }

    private static (long, long) Bucket(Vec2D p)
        => ((long)Math.Floor(p.X / BucketLightYears), (long)Math.Floor(p.Y / BucketLightYears));

    /// <summary>
    /// The radius at which the cluster's Plummer surface density falls to the field's, between the
    /// Plummer radius and the catalogued radius.
    /// </summary>
    private static double ComputeReach(StarClusterDef cluster)
    {
        // A NaN radius becomes 0.001; any other radius is clamped to 0.001 through 1000.
        double radius = double.IsNaN(cluster.RadiusLightYears) ? 0.001 : Math.Clamp(cluster.RadiusLightYears, 0.001, 1000);
        double plummer = Math.Max(cluster.PlummerRadiusLightYears, 0.001);
        double field = FieldStarsPerSquareLightYear(cluster.PositionLightYears);
        // This catches zero, negative and NaN field densities, for which the catalogued radius is
        // the reach.
        if (!(field > 0))
        {
            return radius;
        }

        // N a² / (π (a² + r²)²) = field, solved for r².
        double squared = Math.Sqrt(MemberCount(cluster) * plummer * plummer / (Math.PI * field)) - plummer * plummer;
        // With 4000 members, a = 1 and a field of 0.01, √(4000/(π·0.01)) ≈ 356.8, so r ≈ √355.8 ≈
        // 18.9 before clamping. The lower bound uses Math.Min because Math.Clamp throws when its
        // minimum exceeds its maximum. That would happen for a catalogued radius below the Plummer
        // radius.
        return Math.Clamp(squared > 0 ? Math.Sqrt(squared) : 0, Math.Min(plummer, radius), radius);
    }

    /// <summary>Light years per astronomical unit.</summary>
    private const double LightYearsPerAu = 1.581250740982066E-05;

    /// <summary>Factor by which a landmark's inhabited extent widens its SOI floor.</summary>
    public const double LandmarkContentMargin = 1.25;

    /// <summary>
    /// The field star density at a position: the Milky Way's plus that of every galaxy whose radius
    /// contains it.
    /// </summary>
    public static double FieldStarsPerSquareLightYear(Vec2D positionLightYears)
    {
        double density = GalaxyStarField.MilkyWay.DensityAt(positionLightYears);
        IReadOnlyList<GalaxyDef> galaxies = GalaxyCatalog.All;
        for (int i = 0; i < galaxies.Count; i++)
        {
            GalaxyDef galaxy = galaxies[i];
            // The Milky Way is already counted above.
            if (galaxy.Id == "milky-way")
            {
                continue;
            }

            double membershipRadius = galaxy.RadiusLightYears;
            // A galaxy counts only when the point lies strictly inside its radius.
            if ((positionLightYears - galaxy.PositionLightYears).LengthSquared >= membershipRadius * membershipRadius)
            {
                continue;
            }

            density += GalaxyStarField.For(galaxy).DensityAt(positionLightYears);
        }

        return density / LeafCellArea;
    }

    /// <summary>
    /// True when some catalogued cluster lies within a light year of the galaxy's radius.
    /// </summary>
    public static bool AnyClusterNear(GalaxyDef galaxy)
    {
        double reachLimit = galaxy.RadiusLightYears + 1;
        // Galaxies whose radius plus a light year misses the catalogue's bounding box are rejected
        // before any cluster is scanned.
        if (galaxy.PositionLightYears.X + reachLimit < StarClusterCatalog.Min.X ||
            galaxy.PositionLightYears.X - reachLimit > StarClusterCatalog.Max.X ||
            galaxy.PositionLightYears.Y + reachLimit < StarClusterCatalog.Min.Y ||
            galaxy.PositionLightYears.Y - reachLimit > StarClusterCatalog.Max.Y)
        {
            return false;
        }

        IReadOnlyList<StarClusterDef> clusters = StarClusterCatalog.All;
        for (int i = 0; i < clusters.Count; i++)
        {
            StarClusterDef cluster = clusters[i];
            // This test uses the catalogued radius, not the reach.
            double criticalDistance = galaxy.RadiusLightYears + cluster.RadiusLightYears + 1;
            if ((cluster.PositionLightYears - galaxy.PositionLightYears).LengthSquared < criticalDistance * criticalDistance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a field star with this SOI would overlap some cluster's reach. The bucket index makes this
    /// constant work per point.
    /// </summary>
    public static bool ExcludesFieldStar(Vec2D positionLightYears, double soiLightYears)
    {
        ReachIndex reaches = Reaches.Value;
        // No bucket here means no cluster reach comes within a light year of this point.
        if (!reaches.Buckets.TryGetValue(Bucket(positionLightYears), out int[]? nearby))
        {
            return false;
        }

        for (int i = 0; i < nearby.Length; i++)
        {
            int clusterIndex = nearby[i];
            double criticalDistance = reaches.Radius[clusterIndex] + soiLightYears;
            if ((positionLightYears - reaches.Centre[clusterIndex]).LengthSquared < criticalDistance * criticalDistance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a point lies within a light year of some cluster's reach.
    /// </summary>
    public static bool NearAnyCluster(Vec2D positionLightYears)
    {
        ReachIndex reaches = Reaches.Value;
        if (!reaches.Buckets.ContainsKey(Bucket(positionLightYears)))
        {
            return false;
        }

        return ExcludesFieldStar(positionLightYears, 1);
    }

    /// <summary>
    /// True when some cluster's reach contains the whole rectangle: the corner farthest from the
    /// cluster's centre lies inside its reach.
    /// </summary>
    public static bool CoversRectangle(Vec2D min, Vec2D max)
    {
        ReachIndex reaches = Reaches.Value;
        // Only the clusters bucketed at the rectangle's centre are tested.
        if (!reaches.Buckets.TryGetValue(Bucket((min + max) * 0.5), out int[]? nearby))
        {
            return false;
        }

        for (int i = 0; i < nearby.Length; i++)
        {
            int clusterIndex = nearby[i];
            Vec2D c = reaches.Centre[clusterIndex];
            // Taking the larger offset on each axis gives the rectangle's farthest corner from the
            // centre. The rectangle lies inside the reach only when that corner lies strictly
            // inside.
            double nearestX = Math.Max(Math.Abs(min.X - c.X), Math.Abs(max.X - c.X));
            double nearestY = Math.Max(Math.Abs(min.Y - c.Y), Math.Abs(max.Y - c.Y));
            double r = reaches.Radius[clusterIndex];
            if (nearestX * nearestX + nearestY * nearestY < r * r)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The SOI a landmark takes because it lies inside some cluster's reach, or null when it keeps its
    /// natural SOI.
    /// </summary>
    public static double? CrowdedSoiLightYears(string systemId)
        => Landmarks.Value.Crowded.TryGetValue(systemId, out double soi) ? soi : null;

    /// <summary>
    /// The landmarks within a light year of a cluster's reach, by <paramref name="clusterIndex"/>.
    /// </summary>
    public static IReadOnlyList<Landmark> LandmarksOf(int clusterIndex) => Landmarks.Value.ByCluster[clusterIndex];

    /// <summary>
    /// The distance from a landmark inside which no member is placed.
    /// </summary>
    public static double LandmarkKeepOutLightYears(double landmarkSoiLightYears)
        => (landmarkSoiLightYears + HardCoreFloors * StellarSoiBoundary.MinimumRadiusLightYears) / 0.9;

    /// <summary>
    /// The members per square light year at a distance from the cluster's centre, under a projected
    /// Plummer profile.
    /// </summary>
    public static double MemberSurfaceDensity(StarClusterDef cluster, double radiusLightYears)
    {
        double plummer = Math.Max(cluster.PlummerRadiusLightYears, 0.001);
        double squared = plummer * plummer + radiusLightYears * radiusLightYears;
        // At the centre this is N/(πa²). A 4000-member cluster with a = 1 gives about 1273 members
        // per square light year there.
        return MemberCount(cluster) * plummer * plummer / (Math.PI * squared * squared);
    }

    private static LandmarkIndex BuildLandmarkIndex(DeepSkyCatalog deep)
    {
        List<LandmarkSource> sources = new(capacity: 64);
        AddCoreSources(sources);
        foreach (KnownStarSystem known in KnownStarSystemCatalog.All.Values)
        {
            AddChartedSource(sources, known);
        }

        IReadOnlyList<StarClusterDef> clusters = deep.Clusters;
        List<LandmarkSource>[] near = new List<LandmarkSource>[clusters.Count];
        Dictionary<string, double> crowded = new(StringComparer.Ordinal);
        // A landmark near several clusters takes the smallest crowded SOI over all of them. Every
        // crowded value must therefore be known before any cluster's landmark list is built, hence
        // two passes.
        for (int clusterIndex = 0; clusterIndex < clusters.Count; clusterIndex++)
        {
            near[clusterIndex] = Near(sources, clusters[clusterIndex], ReachLightYears(clusterIndex));
            foreach (LandmarkSource source in near[clusterIndex])
            {
                double? soi = CrowdedSoi(clusters[clusterIndex], ReachLightYears(clusterIndex), source, near[clusterIndex]);
                if (soi == null)
                {
                    continue;
                }

                crowded[source.SystemId] = crowded.TryGetValue(source.SystemId, out double existing)
                    ? Math.Min(existing, soi.Value)
                    : soi.Value;
            }
        }

        Landmark[][] byCluster = new Landmark[clusters.Count][];
        for (int clusterIndex = 0; clusterIndex < clusters.Count; clusterIndex++)
        {
            List<LandmarkSource> near_ = near[clusterIndex];
            Landmark[] landmarks = new Landmark[near_.Count];
            for (int i = 0; i < near_.Count; i++)
            {
                LandmarkSource s = near_[i];
                // A crowded SOI applies in every cluster's list, including clusters whose reach
                // does not itself contain the landmark.
                double soi = crowded.TryGetValue(s.SystemId, out double c) ? c : s.NaturalSoi;
                landmarks[i] = new Landmark(s.SystemId, s.Position, soi, ClaimedRank(s, clusters[clusterIndex], ReachLightYears(clusterIndex)), s.Known);
            }

            byCluster[clusterIndex] = landmarks;
        }

        return new LandmarkIndex { ByCluster = byCluster, Crowded = crowded };
    }

    private static Landmark[] LandmarksFor(StarClusterDef cluster, double reach, IReadOnlyList<KnownStarSystem> charted)
    {
        List<LandmarkSource> sources = new(capacity: 8);
        AddCoreSources(sources);
        foreach (KnownStarSystem known in charted)
        {
            AddChartedSource(sources, known);
        }

        List<LandmarkSource> near = Near(sources, cluster, reach);
        Landmark[] landmarks = new Landmark[near.Count];
        for (int i = 0; i < near.Count; i++)
        {
            LandmarkSource s = near[i];
            // Here only this cluster crowds the SOI, unlike the shared index.
            double? crowded = CrowdedSoi(cluster, reach, s, near);
            landmarks[i] = new Landmark(s.SystemId, s.Position, crowded ?? s.NaturalSoi, ClaimedRank(s, cluster, reach), s.Known);
        }

        return landmarks;
    }

    /// <summary>The core systems of every galaxy and every catalogued cluster, each at its own SOI.</summary>
    private static void AddCoreSources(List<LandmarkSource> sources)
    {
        foreach (GalaxyDef galaxy in GalaxyCatalog.All)
        {
            StarSystemDef? core = GalaxyCoreSystem.Def(galaxy);
            if (core is not null)
            {
                sources.Add(CoreSource(core));
            }
        }

        foreach (StarClusterDef cluster in StarClusterCatalog.All)
        {
            StarSystemDef? core = GalaxyCoreSystem.Def(cluster);
            if (core is not null)
            {
                sources.Add(CoreSource(core));
            }
        }
    }

    private static LandmarkSource CoreSource(StarSystemDef core) => new(
        core.Id,
        core.PositionLightYears,
        StellarSoiBoundary.RadiusLightYearsForMass(core.Star.MassSolar),
        GalaxyCoreSystem.ExtentAu(core.Star.MassSolar) * LightYearsPerAu,
        null);

    private static void AddChartedSource(List<LandmarkSource> sources, KnownStarSystem known)
    {
        KnownStarSystem.CatalogPlacement? placement = known.Placement;
        if (placement == null)
        {
            return;
        }

        sources.Add(new LandmarkSource(
            known.SystemId,
            placement.PositionLightYears,
            StellarSoiBoundary.RadiusLightYearsForMass(known.PrimaryStar.MassSolar),
            known.ExtentAu * LightYearsPerAu,
            known));
    }

    private static List<LandmarkSource> Near(
        List<LandmarkSource> sources,
        StarClusterDef cluster,
        double reach)
    {
        List<LandmarkSource> near = new();
        // The extra light year admits landmarks just beyond the reach. They still bound members'
        // SOIs and keep-outs, though CrowdedSoi leaves them at their natural SOI.
        double criticalDistance = reach + 1;
        foreach (LandmarkSource source in sources)
        {
            if ((source.Position - cluster.PositionLightYears).LengthSquared < criticalDistance * criticalDistance)
            {
                near.Add(source);
            }
        }

        return near;
    }

    /// <summary>
    /// The SOI a landmark inside the reach takes: its natural SOI, capped by a share of the local mean
    /// member spacing and of the gap to every other nearby landmark, floored at the smallest SOI and at
    /// its widened inhabited extent, and at most one light year. Null outside the reach.
    /// </summary>
    private static double? CrowdedSoi(StarClusterDef cluster, double reach, LandmarkSource source, List<LandmarkSource> near)
    {
        double distance = (source.Position - cluster.PositionLightYears).Length;
        // This also returns null for a NaN distance.
        if (!(distance < reach))
        {
            return null;
        }

        // This is half the mean spacing 1/√density. The density is floored at 1e-12 so an empty
        // profile does not divide by zero. For example, 4 members per square light year give 0.25,
        // and the share then caps the SOI at 0.1125.
        double limit = 0.5 / Math.Sqrt(Math.Max(MemberSurfaceDensity(cluster, distance), 1e-12));
        double soi = Math.Min(source.NaturalSoi, NeighbourSoiShare * limit);
        foreach (LandmarkSource neighbour in near)
        {
            // Sources are compared by id, so a landmark is never its own neighbour.
            if (neighbour.SystemId == source.SystemId)
            {
                continue;
            }

            double gap = (neighbour.Position - source.Position).Length;
            soi = Math.Min(soi, NeighbourSoiShare * gap);
        }

        double inhabitedExtent = LandmarkContentMargin * source.ExtentLightYears;
        // The floors come after every cap, so a wide inhabited extent can exceed the gap limits.
        // The one-light-year cap still applies last.
        soi = Math.Max(soi, Math.Max(StellarSoiBoundary.MinimumRadiusLightYears, inhabitedExtent));
        return Math.Min(soi, 1);
    }

    private static int ClaimedRank(LandmarkSource source, StarClusterDef cluster, double reach)
    {
        if (source.Known is not { } known || !Claims(known, cluster, PlaceRadius(reach)))
        {
            return -1;
        }

        // Claims has just checked that the placement and its cluster are set.
        return known.Placement!.Cluster!.Rank;
    }

    /// <summary>
    /// A cluster's table, built on first ask.
    /// </summary>
    public static Table For(int clusterIndex) => Cache.Value.Get(clusterIndex);

    /// <summary>A cluster's table by definition, or null when the current catalogue does not hold it.</summary>
    public static Table? For(StarClusterDef cluster)
    {
        DeepSkyCatalog deep = DeepSkyCatalog.Current;
        int index = deep.ClusterIndex(cluster.Id);
        return index < 0 ? null : Cache.Of(deep).Get(index);
    }

    /// <summary>
    /// Whether this cluster's table is built and resident.
    /// </summary>
    public static bool IsBuilt(int clusterIndex) => Cache.Value.IsBuilt(clusterIndex);

    /// <summary>
    /// This cluster's table when it is already built and resident, without building it.
    /// </summary>
    public static bool TryGetBuilt(int clusterIndex, out Table? table) => Cache.Value.TryGetBuilt(clusterIndex, out table);

    /// <summary>Starts building a cluster's table in the background.</summary>
    public static void Prefetch(int clusterIndex) => Cache.Value.Prefetch(clusterIndex);

    /// <summary>
    /// Prefetches every cluster whose reach comes within <paramref name="margin"/> of the segment.
    /// </summary>
    public static void PrefetchNear(Vec2D from, Vec2D to, double margin)
    {
        ReachIndex reaches = Reaches.Value;
        double left = Math.Min(from.X, to.X) - margin;
        double right = Math.Max(from.X, to.X) + margin;
        double bottom = Math.Min(from.Y, to.Y) - margin;
        double top = Math.Max(from.Y, to.Y) + margin;
        for (int clusterIndex = 0; clusterIndex < reaches.Radius.Length; clusterIndex++)
        {
            Vec2D c = reaches.Centre[clusterIndex];
            double r = reaches.Radius[clusterIndex];
            // A cheap box test comes first, then the exact distance from the centre to the
            // segment.
            if (c.X + r < left || c.X - r > right || c.Y + r < bottom || c.Y - r > top)
            {
                continue;
            }

            if (DistanceToSegment(c, from, to) > r + margin)
            {
                continue;
            }

            Prefetch(clusterIndex);
        }
    }

    /// <summary>
    /// Parses a cluster member's id into its cluster index and rank.
    /// </summary>
    public static bool TryParseId(string? id, out int clusterIndex, out int rank)
    {
        clusterIndex = -1;
        rank = -1;
        if (id == null || !id.StartsWith(IdPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The last colon splits off the rank, so a cluster id may itself contain colons. An empty
        // cluster id is rejected.
        int last = id.LastIndexOf(':');
        if (last <= IdPrefix.Length)
        {
            return false;
        }

        ReadOnlySpan<char> numeral = id.AsSpan(last + 1);
        // NumberStyles.None refuses signs and spaces, and leading zeros are refused, so each rank
        // has exactly one id: "cl:x:7" parses and "cl:x:07" does not.
        if (numeral.Length == 0 ||
            (numeral.Length > 1 && numeral[0] == '0') ||
            !int.TryParse(numeral, NumberStyles.None, CultureInfo.InvariantCulture, out rank))
        {
            return false;
        }

        clusterIndex = StarClusterCatalog.IndexOf(id.AsSpan(IdPrefix.Length, last - IdPrefix.Length));
        if (clusterIndex < 0)
        {
            return false;
        }

        // The rank must be below the cluster's member count. Negative ranks cannot parse at all.
        return rank < MemberCount(StarClusterCatalog.All[clusterIndex]);
    }

    /// <summary>
    /// A cluster member's system definition by id, or null.
    /// </summary>
    public static StarSystemDef? TryById(string? id)
    {
        if (!TryParseId(id, out int clusterIndex, out int rank))
        {
            return null;
        }

        // This builds the cluster's table when it is not resident.
        return For(clusterIndex).System(rank);
    }

    /// <summary>
    /// Where a cluster id points: the member's position when one is present at its rank, otherwise the
    /// cluster's centre.
    /// </summary>
    public static bool TryLocateId(string? id, out Vec2D positionLightYears)
    {
        positionLightYears = default;
        if (id == null || !id.StartsWith(IdPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (TryParseId(id, out int clusterIndex, out int rank))
        {
            Table member = For(clusterIndex);
            if (member.IsPresent(rank))
            {
                positionLightYears = member.Position(rank);
                return true;
            }
        }

        // This is reached when the rank is absent or out of range, too. A member whose placement
        // failed therefore still locates to its cluster's centre.
        int last = id.LastIndexOf(':');
        if (last <= IdPrefix.Length)
        {
            return false;
        }

        int centreIndex = StarClusterCatalog.IndexOf(id.AsSpan(IdPrefix.Length, last - IdPrefix.Length));
        if (centreIndex >= 0)
        {
            positionLightYears = StarClusterCatalog.All[centreIndex].PositionLightYears;
            return true;
        }

        // Fall back to the stock catalogue.
        StarClusterDef? stock = StarClusterCatalog.TryStockById(id[IdPrefix.Length..last]);
        if (stock is null)
        {
            return false;
        }

        positionLightYears = stock.PositionLightYears;
        return true;
    }

    /// <summary>
    /// The nearest cluster member's system within a distance of a point, or null.
    /// </summary>
    public static StarSystemDef? NearestSystem(Vec2D positionLightYears, double maximumDistanceLightYears)
    {
        // MaximumMembers as the rank limit lets every rank through.
        return TryNearest(positionLightYears, maximumDistanceLightYears, MaximumMembers, out Member nearest)
            ? For(nearest.Cluster).System(nearest.Rank)
            : null;
    }

    /// <summary>
    /// The nearest member to a point among every cluster whose reach overlaps.
    /// <paramref name="builtOnly"/> restricts the search to tables already built.
    /// </summary>
    public static bool TryNearest(
        Vec2D positionLightYears,
        double maximumDistanceLightYears,
        int rankLimit,
        out Member nearest,
        bool builtOnly = false)
    {
        nearest = default;
        // Negative and NaN distances are rejected.
        if (!(maximumDistanceLightYears >= 0))
        {
            return false;
        }

        ReachIndex reaches = Reaches.Value;
        double bestDistance = maximumDistanceLightYears;
        bool found = false;
        for (int clusterIndex = 0; clusterIndex < reaches.Radius.Length; clusterIndex++)
        {
            // bestDistance shrinks as members are found, so later clusters are skipped more often
            // and each table search is bounded by the best so far.
            double reach = reaches.Radius[clusterIndex] + bestDistance;
            if ((positionLightYears - reaches.Centre[clusterIndex]).LengthSquared > reach * reach)
            {
                continue;
            }

            Table table;
            if (builtOnly)
            {
                if (!TryGetBuilt(clusterIndex, out Table? resolved))
                {
                    continue;
                }

                table = resolved!;
            }
            else
            {
                // This builds the table when needed; builtOnly avoids that cost.
                table = For(clusterIndex);
            }

            int rank = table.Nearest(positionLightYears, bestDistance, rankLimit);
            if (rank < 0)
            {
                continue;
            }

            // Each table returns only members within bestDistance, so a later find is never
            // farther than an earlier one.
            bestDistance = (table.Position(rank) - positionLightYears).Length;
            nearest = new Member(clusterIndex, rank, table.Position(rank), table.SoiLightYears(rank));
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Appends each member whose SOI comes within <paramref name="margin"/> of a segment, over every
    /// cluster whose reach does. <paramref name="seen"/> holds <see cref="Member.Key"/>s so that each
    /// member is appended once.
    /// </summary>
    public static void QuerySegmentInto(
        Vec2D from,
        Vec2D to,
        double margin,
        List<Member> output,
        HashSet<long> seen)
    {
        ReachIndex reaches = Reaches.Value;
        double left = Math.Min(from.X, to.X) - margin;
        double right = Math.Max(from.X, to.X) + margin;
        double bottom = Math.Min(from.Y, to.Y) - margin;
        double top = Math.Max(from.Y, to.Y) + margin;
        for (int clusterIndex = 0; clusterIndex < reaches.Radius.Length; clusterIndex++)
        {
            Vec2D c = reaches.Centre[clusterIndex];
            double r = reaches.Radius[clusterIndex];
            if (c.X + r < left || c.X - r > right || c.Y + r < bottom || c.Y - r > top)
            {
                continue;
            }

            if (DistanceToSegment(c, from, to) > r + margin)
            {
                continue;
            }

            For(clusterIndex).QuerySegmentInto(from, to, margin, output, seen);
        }
    }

    /// <summary>The distance from a point to the nearest point of a segment.</summary>
    public static double DistanceToSegment(Vec2D point, Vec2D from, Vec2D to)
    {
        Vec2D delta = to - from;
        double lengthSquared = delta.LengthSquared;
        Vec2D offset = point - from;
        // A zero-length or NaN-length segment measures to its start.
        if (!(lengthSquared > 0))
        {
            return offset.Length;
        }

        // t is the point's projection onto the segment, clamped to its ends.
        double t = Math.Clamp(offset.Dot(delta) / lengthSquared, 0, 1);
        return (offset - delta * t).Length;
    }

    /// <summary>
    /// Whether a charted system claims a member of this cluster: its recorded placement names the
    /// cluster and a rank within the cluster's count, and lies within the cluster's place radius.
    /// </summary>
    public static bool Claims(KnownStarSystem system, StarClusterDef cluster)
        => Claims(system, cluster, PlaceRadius(ReachLightYears(cluster)));

    private static bool Claims(KnownStarSystem system, StarClusterDef cluster, double placeRadius)
    {
        KnownStarSystem.CatalogPlacement? placement = system.Placement;
        // The distance test is inclusive, matching members placed up to the place radius.
        return placement?.Cluster is { } claim && claim.ClusterId == cluster.Id &&
               claim.Rank < MemberCount(cluster) &&
               (placement.PositionLightYears - cluster.PositionLightYears).Length <= placeRadius;
    }

    /// <summary>
    /// The radius within which members are placed and claims accepted.
    /// </summary>
    private static double PlaceRadius(double reach) => Math.Max(reach - StellarSoiBoundary.MinimumRadiusLightYears, 0.5 * reach);

    private static double ApparentMagnitude(double luminositySolar, double distanceLightYears)
    {
        // Parsecs, not lightyears: 4.74 is the Sun's absolute magnitude.
        double parsecs = Math.Max(distanceLightYears / 3.261563777, 1e-6);
        // m = 4.74 − 2.5 log10 L + 5 log10 d − 5, with d in parsecs. A star of one solar
        // luminosity at 32.6156 light years, which is 10 parsecs, gets 4.74. The 1e-6 floor keeps
        // a member at the origin away from log10(0).
        return 4.74 - 2.5 * DeterministicMath.Log10(Math.Max(luminositySolar, 1e-12)) + 5 * DeterministicMath.Log10(parsecs) - 5;
    }

    /// <summary>
    /// The resident tables, built lazily, kept within a member budget and evicted least recently used
    /// first.
    /// </summary>
    internal sealed class TableCache
    {
        private readonly Slot?[] _slots;
        private readonly Func<int, Table> _build;
        private readonly long _budget;
        private long _resident;
        private long _clock;
        private readonly object _gate = new();

        public TableCache(int clusters, long memberBudget, Func<int, Table> build)
        {
            _slots = new Slot?[clusters];
            _budget = memberBudget;
            _build = build;
        }

        public long ResidentMembers
        {
            get
            {
                lock (_gate)
                {
                    return _resident;
                }
            }
        }

        public Table Get(int index)
        {
            Slot slot;
            lock (_gate)
            {
                slot = SlotFor(index);
                slot.LastUse = ++_clock;
                if (slot.Counted)
                {
                    // A counted slot is already built, so reading Value here does not start a
                    // build under the lock.
                    return slot.Table.Value;
                }
            }

            Table table;
            try
            {
                // The build runs outside the lock so other clusters stay reachable meanwhile. The
                // Lazy lets only one caller, or a running prefetch, build this slot; the rest wait
                // for its result.
                table = slot.Table.Value;
            }
            catch
            {
                // The Lazy keeps a thrown exception and would rethrow it on every read. The slot
                // is dropped so the next Get makes a fresh one and builds again.
                Forget(index, slot);
                throw;
            }

            Admit(index, slot, table);
            return table;
        }

        public bool IsBuilt(int index)
        {
            lock (_gate)
            {
                Slot? slot = _slots[index];
                return slot != null && slot.Counted;
            }
        }

        public bool TryGetBuilt(int index, out Table? table)
        {
            lock (_gate)
            {
                Slot? slot = _slots[index];
                if (slot != null && slot.Counted)
                {
                    slot.LastUse = ++_clock;
                    table = slot.Table.Value;
                    return true;
                }
            }

            table = null;
            return false;
        }

        public void Prefetch(int index)
        {
            Slot slot;
            lock (_gate)
            {
                slot = SlotFor(index);
                slot.LastUse = ++_clock;
                // LastUse is bumped first, so even a prefetch that is skipped marks the cluster as
                // recently used.
                if (slot.Counted || slot.Prefetching)
                {
                    return;
                }

                slot.Prefetching = true;
            }

            StartBuild(index, slot);
        }

        private void StartBuild(int index, Slot slot)
        {
            Task.Run(() =>
            {
                try
                {
                    Admit(index, slot, slot.Table.Value);
                }
                catch (Exception)
                {
                    // A failed background build drops its slot the same way, and the next Get
                    // builds afresh.
                    Forget(index, slot);
                }
                finally
                {
                    lock (_gate)
                    {
                        // This is cleared on every outcome, so a later Prefetch may start again
                        // after a failure. It is set and cleared only under the lock.
                        slot.Prefetching = false;
                    }
                }
            });
        }

        /// <summary>
        /// Called only while holding _gate.
        /// </summary>
        private Slot SlotFor(int index) => _slots[index] ?? CreateSlot(index);

        private void Forget(int index, Slot slot)
        {
            lock (_gate)
            {
                // Only the failed slot is dropped. A newer slot for this index, or one that has
                // been counted, stays.
                if (ReferenceEquals(_slots[index], slot) && !slot.Counted)
                {
                    _slots[index] = null;
                }
            }
        }

        private Slot CreateSlot(int index)
        {
            Slot slot = new(() => _build(index));
            _slots[index] = slot;
            return slot;
        }

        private void Admit(int index, Slot slot, Table table)
        {
            lock (_gate)
            {
                // A slot already counted by a racing Get or prefetch is not counted twice. Nor is
                // a slot evicted or forgotten meanwhile. The caller still receives its table.
                if (slot.Counted || !ReferenceEquals(_slots[index], slot))
                {
                    return;
                }

                slot.Counted = true;
                _resident += table.Count;
                // The slot just admitted is never evicted. With a budget of 131,072 and at most
                // 16,384 members a table, at least eight of the largest tables fit.
                while (_resident > _budget && EvictOldest(index))
                {
                }
            }
        }

        private bool EvictOldest(int keep)
        {
            int oldest = -1;
            long oldestUse = long.MaxValue;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (i == keep)
                {
                    continue;
                }

                Slot? slot = _slots[i];
                // LastUse comes from one clock bumped by every Get, TryGetBuilt and Prefetch, so
                // the smallest value marks the least recently used table.
                if (slot != null && slot.Counted && slot.LastUse < oldestUse)
                {
                    oldestUse = slot.LastUse;
                    oldest = i;
                }
            }

            if (oldest < 0)
            {
                return false;
            }

            // Only counted slots are chosen, so Value is already built. Tables handed out earlier
            // stay usable after their slot is cleared.
            _resident -= _slots[oldest]!.Table.Value.Count;
            _slots[oldest] = null;
            return true;
        }

        private sealed class Slot
        {
            public readonly Lazy<Table> Table;
            public long LastUse;
            public bool Counted;
            public bool Prefetching;

            public Slot(Func<Table> build)
            {
                Table = new Lazy<Table>(build, LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }
    }

    /// <summary>
    /// One cluster's members, resolved for playing.
    /// </summary>
    public sealed class Table
    {
        private const int PlacementAttempts = 256;
        private const int MinimumGridSide = 8;
        private const int MaximumGridSide = 8192;
        private const double MembersPerCoreCell = 4;

        private const ulong PlacementSalt = 5840696475078001361UL;
        private const ulong IdentitySalt = 11170449401992604703UL;

        private const byte Absent = 0;
        private const byte Generated = 1;
        private const byte Claimed = 2;

        private readonly Vec2D[] _positions;
        private readonly double[] _soi;
        private readonly float[] _temperature;
        private readonly Lazy<float[]> _logLuminosity;
        private readonly byte[] _state;
        private readonly int[] _claimedRanks;
        private readonly KnownStarSystem[] _claimedSystems;
        private readonly Vec2D _gridMin;
        private readonly double _cellSize;
        private readonly int _gridSide;
        private readonly int[] _cellKeys;
        private readonly int[] _cellStarts;
        private readonly int[] _cellRanks;
        private readonly ulong _seed;

        /// <summary>The cluster's definition.</summary>
        public StarClusterDef Cluster { get; }
        /// <summary>Its row in the cluster catalogue.</summary>
        public int ClusterIndex { get; }
        /// <summary>The member count ranks 0 through this value enumerate.</summary>
        public int Count { get; }
        /// <summary>The cluster's reach.</summary>
        public double ReachLightYears { get; }
        /// <summary>The largest SOI any member carries, for a query's bound.</summary>
        public double MaximumSoiLightYears { get; }

        private Table(
            StarClusterDef cluster,
            int clusterIndex,
            double reach,
            ulong seed,
            Vec2D[] positions,
            double[] soi,
            float[] temperature,
            byte[] state,
            int[] claimedRanks,
            KnownStarSystem[] claimedSystems,
            Vec2D gridMin,
            double cellSize,
            int gridSide,
            int[] cellKeys,
            int[] cellStarts,
            int[] cellRanks,
            double maximumSoi)
        {
            Cluster = cluster;
            ClusterIndex = clusterIndex;
            Count = positions.Length;
            ReachLightYears = reach;
            _seed = seed;
            _positions = positions;
            _soi = soi;
            _temperature = temperature;
            // Luminosities are computed once, on first ask, and kept for the table's life.
            _logLuminosity = new Lazy<float[]>(BuildLuminosities);
            _state = state;
            _claimedRanks = claimedRanks;
            _claimedSystems = claimedSystems;
            _gridMin = gridMin;
            _cellSize = cellSize;
            _gridSide = gridSide;
            _cellKeys = cellKeys;
            _cellStarts = cellStarts;
            _cellRanks = cellRanks;
            MaximumSoiLightYears = maximumSoi;
        }

        /// <summary>
        /// The bytes this table's arrays retain, counted at their lengths.
        /// </summary>
        public long RetainedBytes =>
            Count * 33L +
            sizeof(int) * (long)(_cellKeys.Length + _cellStarts.Length + _cellRanks.Length + _claimedRanks.Length) +
            8L * _claimedSystems.Length;

        /// <summary>The occupied cells in this cluster's grid.</summary>
        public int OccupiedCells => _cellKeys.Length;

        /// <summary>True when a member was placed at this rank.</summary>
        public bool IsPresent(int rank) => (uint)rank < (uint)Count && _state[rank] != Absent;

        /// <summary>True when the member is present and no charted system has taken its place.</summary>
        public bool IsGenerated(int rank) => (uint)rank < (uint)Count && _state[rank] == Generated;

        /// <summary>The charted system that claims this member's rank, or null.</summary>
        public KnownStarSystem? ChartedSystem(int rank)
        {
            if ((uint)rank >= (uint)Count || _state[rank] != Claimed)
            {
                return null;
            }

            // claimedRanks was filled in ascending rank order, which the binary search needs.
            int slot = Array.BinarySearch(_claimedRanks, rank);
            return slot < 0 ? null : _claimedSystems[slot];
        }

        /// <summary>
        /// The member's position; for a claimed rank, where the charted system recorded itself.
        /// </summary>
        public Vec2D Position(int rank) => _positions[rank];

        /// <summary>The member's SOI radius.</summary>
        public double SoiLightYears(int rank) => _soi[rank];

        /// <summary>The member's temperature: the charted system's at a claimed rank, the draw's otherwise.</summary>
        public float TemperatureK(int rank) => _temperature[rank];

        /// <summary>The member's base-10 logarithm of luminosity, in solar units.</summary>
        public float LogLuminositySolar(int rank) => _logLuminosity.Value[rank];

        private float[] BuildLuminosities()
        {
            float[] luminosities = new float[Count];
            for (int rank = 0; rank < Count; rank++)
            {
                KnownStarSystem? known = ChartedSystem(rank);
                double luminositySolar = known != null
                    ? known.PrimaryStar.LuminositySolar
                    : StellarPopulation.Build(Draw(rank)).LuminositySolar;

                luminosities[rank] = (float)DeterministicMath.Log10(Math.Max(luminositySolar, 1e-12));
            }

            return luminosities;
        }

        /// <summary>The member's stable id.</summary>
        public string SystemId(int rank) => StarClusterMembers.SystemId(Cluster, rank);

        /// <summary>The member's name, in the cluster's own designation.</summary>
        public string Name(int rank) => GalacticDesignation.ClusterMember(Cluster, rank);

        /// <summary>The identity the member's draw was made with, for consumers that place it further.</summary>
        public ulong Identity(int rank)
            => GalaxyStarField.Mix(_seed, (ulong)rank, IdentitySalt);

        /// <summary>The member's stellar draw.</summary>
        public StellarDraw Draw(int rank)
        {
            ulong identity = Identity(rank);
            return MemberDraw(Cluster, rank, Count, identity);
        }

        private static StellarDraw MemberDraw(StarClusterDef cluster, int rank, int count, ulong identity)
        {
            // Members are drawn by rank quantile over the cluster's catalogued stars.
            double quantile = (rank + 0.5) / Math.Max(cluster.Stars, count);
            // With 4000 members drawn for a cluster of 100,000 catalogued stars, the ranks cover
            // quantiles from 0.000005 up to about 0.04.
            double ageBias = StarClusterCatalog.AgeBiasOf(cluster);
            double detail = GalaxyStarField.DetailOf(identity);
            // A cluster whose age is catalogued draws a coeval population.
            return !CoevalPopulation.Covers(cluster)
                ? StellarPopulation.Draw(quantile, ageBias, detail, false)
                : CoevalPopulation.Draw(quantile, cluster.AgeMyr!.Value, detail, ageBias);
        }

        /// <summary>
        /// The definition at a rank: the charted system where one claims it, otherwise the generated
        /// member. Null where no member was placed.
        /// </summary>
        public StarSystemDef? System(int rank)
        {
            if (!IsPresent(rank))
            {
                return null;
            }

            KnownStarSystem? known = ChartedSystem(rank);
            if (known is not null)
            {
                return GalacticCatalog.Default.TryById(known.SystemId);
            }

            StellarDraw draw = Draw(rank);
            StellarParameters star = StellarPopulation.Build(draw);
            ulong identity = Identity(rank);
            Vec2D position = _positions[rank];
            // Distance is measured from the coordinate origin.
            double distance = position.Length;
            return new StarSystemDef
            {
                Id = SystemId(rank),
                Name = Name(rank),
                PositionLightYears = position,
                DistanceFromSolLightYears = distance,
                Seed = identity,
                IsCatalogued = false,
                IsNavigable = true,
                ComponentCount = StellarMultiplicity.ComponentCount(draw, identity),
                ApparentMagnitude = ApparentMagnitude(star.LuminositySolar, distance),
                Star = star,
                SoiRadiusLightYears = _soi[rank],
            };
        }

        /// <summary>
        /// The nearest gridded member within <paramref name="maximumDistance"/>, inspecting only cells
        /// whose footprint could hold one. Ties keep the lowest rank.
        /// </summary>
        public int Nearest(Vec2D point, double maximumDistance, int rankLimit)
        {
            if (!(maximumDistance >= 0))
            {
                return -1;
            }

            (int x0, int y0) = CellClamped(point - new Vec2D(maximumDistance, maximumDistance));
            (int x1, int y1) = CellClamped(point + new Vec2D(maximumDistance, maximumDistance));
            double bestSquared = maximumDistance * maximumDistance;
            int best = -1;
            for (int y = y0; y <= y1; y++)
            {
                int row = y * _gridSide;
                // Cell keys are row-major, so a row's cells from x0 to x1 form one contiguous run.
                // The lower bound starts the run, and the key test ends it.
                for (int i = FirstCellAtOrAfter(row + x0); i < _cellKeys.Length && _cellKeys[i] <= row + x1; i++)
                {
                    for (int e = _cellStarts[i]; e < _cellStarts[i + 1]; e++)
                    {
                        int rank = _cellRanks[e];
                        // Ranks ascend within a cell, so the first rank at or over the limit ends
                        // this cell: every later entry is over it too.
                        if (rank >= rankLimit)
                        {
                            break;
                        }

                        double squared = (_positions[rank] - point).LengthSquared;
                        if (squared > bestSquared)
                        {
                            continue;
                        }

                        // A strictly nearer member always wins. At an equal distance the lower
                        // rank wins. The first candidate is taken even when it lies exactly at the
                        // maximum distance.
                        if (squared != bestSquared || rank <= best || best < 0)
                        {
                            bestSquared = squared;
                            best = rank;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Appends the gridded members whose positions lie in a rectangle, edges included.
        /// </summary>
        public void QueryRectInto(Vec2D min, Vec2D max, int rankLimit, List<int> ranks)
        {
            (int x0, int y0) = CellClamped(min);
            (int x1, int y1) = CellClamped(max);
            for (int y = y0; y <= y1; y++)
            {
                int row = y * _gridSide;
                for (int i = FirstCellAtOrAfter(row + x0); i < _cellKeys.Length && _cellKeys[i] <= row + x1; i++)
                {
                    for (int e = _cellStarts[i]; e < _cellStarts[i + 1]; e++)
                    {
                        int rank = _cellRanks[e];
                        // Ranks ascend within a cell, so no entry after this one can pass the
                        // limit.
                        if (rank >= rankLimit)
                        {
                            break;
                        }

                        Vec2D p = _positions[rank];
                        if (!(p.X < min.X) && !(p.X > max.X) && !(p.Y < min.Y) && !(p.Y > max.Y))
                        {
                            ranks.Add(rank);
                        }
                    }
                }
            }
        }

        // Walks the grid row by row, clipping the segment to each row's band widened by the margin and
        // the largest SOI, and tests only the cells under the clipped part.
        internal void QuerySegmentInto(
            Vec2D from,
            Vec2D to,
            double margin,
            List<StarClusterMembers.Member> output,
            HashSet<long> seen)
        {
            // Each member is tested at margin plus its own SOI, which is at most this spread.
            // Widening rows and columns by the spread therefore cannot drop a member that would
            // pass.
            double spread = margin + MaximumSoiLightYears;
            // Only the row index is used here.
            int y0 = CellClamped(new Vec2D(0, Math.Min(from.Y, to.Y) - spread)).Item2;
            int y1 = CellClamped(new Vec2D(0, Math.Max(from.Y, to.Y) + spread)).Item2;
            Vec2D d = to - from;
            for (int y = y0; y <= y1; y++)
            {
                double rowMin = _gridMin.Y + y * _cellSize - spread;
                double rowMax = rowMin + _cellSize + 2 * spread;
                double t0;
                double t1;
                if (Math.Abs(d.Y) < 1e-300)
                {
                    // A horizontal path inside this row's band covers all of t.
                    if (from.Y < rowMin || from.Y > rowMax)
                    {
                        continue;
                    }

                    t0 = 0;
                    t1 = 1;
                }
                else
                {
                    // These are the parameters where the segment crosses the band's lower and
                    // upper edges, ordered and then clipped to the segment's 0 to 1.
                    t0 = (rowMin - from.Y) / d.Y;
                    t1 = (rowMax - from.Y) / d.Y;
                    if (t0 > t1)
                    {
                        (t0, t1) = (t1, t0);
                    }

                    t0 = Math.Max(t0, 0);
                    t1 = Math.Min(t1, 1);
                    if (t0 > t1)
                    {
                        continue;
                    }
                }

                double x0 = from.X + d.X * t0;
                double x1 = from.X + d.X * t1;
                // Only the column index matters here; the Y passed is any value inside the grid.
                int cx0 = CellClamped(new Vec2D(Math.Min(x0, x1) - spread, _gridMin.Y)).Item1;
                int cx1 = CellClamped(new Vec2D(Math.Max(x0, x1) + spread, _gridMin.Y)).Item1;

                int row = y * _gridSide;
                for (int i = FirstCellAtOrAfter(row + cx0); i < _cellKeys.Length && _cellKeys[i] <= row + cx1; i++)
                {
                    for (int e = _cellStarts[i]; e < _cellStarts[i + 1]; e++)
                    {
                        int rank = _cellRanks[e];
                        if (DistanceToSegment(_positions[rank], from, to) > margin + _soi[rank])
                        {
                            continue;
                        }

                        StarClusterMembers.Member member = new(ClusterIndex, rank, _positions[rank], _soi[rank]);
                        // seen spans rows, clusters and calls, so a member reached again from a
                        // neighbouring row or a later query is appended once.
                        if (seen.Add(member.Key))
                        {
                            output.Add(member);
                        }
                    }
                }
            }
        }

        private int FirstCellAtOrAfter(int key)
        {
            // This is a lower-bound search: it returns the first index whose key is not less than
            // key, or the array length when there is none.
            int low = 0;
            int high = _cellKeys.Length;
            while (low < high)
            {
                int mid = (low + high) >>> 1;
                if (_cellKeys[mid] < key)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            return low;
        }

        private (int X, int Y) CellClamped(Vec2D p) => CellClamped(p, _gridMin, _cellSize, _gridSide);

        private static (int X, int Y) CellClamped(Vec2D p, Vec2D gridMin, double cellSize, int gridSide)
        {
            double fx = Math.Floor((p.X - gridMin.X) / cellSize);
            double fy = Math.Floor((p.Y - gridMin.Y) / cellSize);
            return ((int)Math.Clamp(double.IsNaN(fx) ? 0 : fx, 0, gridSide - 1),
                (int)Math.Clamp(double.IsNaN(fy) ? 0 : fy, 0, gridSide - 1));
        }

        internal static Table Build(int clusterIndex) => Build(DeepSkyCatalog.Current, clusterIndex);

        internal static Table Build(DeepSkyCatalog deep, int clusterIndex)
        {
            using DeepSkyCatalog.Scope _ = DeepSkyCatalog.Use(deep);
            return Build(
                deep.Clusters[clusterIndex],
                clusterIndex,
                StarClusterMembers.Landmarks.Of(deep).ByCluster[clusterIndex],
                StarClusterMembers.Reaches.Of(deep).Radius[clusterIndex]);
        }

        internal static Table Build(StarClusterDef cluster, int clusterIndex, IReadOnlyList<KnownStarSystem> charted)
        {
            double reach = StarClusterMembers.ReachLightYears(cluster);
            return Build(cluster, clusterIndex, StarClusterMembers.LandmarksFor(cluster, reach, charted), reach);
        }

        private static Table Build(StarClusterDef cluster, int clusterIndex, Landmark[] landmarks, double reach)
        {
            int count = MemberCount(cluster);
            double plummerRadius = Math.Max(cluster.PlummerRadiusLightYears, 0.001);
            Vec2D centre = cluster.PositionLightYears;
            ulong seed = GalacticCatalog.StableHash(IdPrefix + cluster.Id);
            double softFloor = StellarSoiBoundary.MinimumRadiusLightYears;
            double minimumSeparation = HardCoreFloors * softFloor;
            // With 4000 members and a Plummer radius of 1, this is √(4π/4000) ≈ 0.056. A reach of
            // 10 then gives about 357 cells a side, provided twice the separation is smaller.
            double meanGapAtCentre = plummerRadius * Math.Sqrt(4 * Math.PI / count);
            // Cells are about the mean member gap at the centre, never finer than twice the separation.
            int gridSide = (int)Math.Clamp(Math.Ceiling(2 * reach / Math.Max(meanGapAtCentre, 2 * minimumSeparation)), MinimumGridSide, MaximumGridSide);
            // The grid spans exactly 2 × reach on each side, centred on the cluster.
            double cellSize = 2 * reach / gridSide;
            Vec2D gridMin = centre - new Vec2D(reach, reach);

            Vec2D[] positions = new Vec2D[count];
            byte[] state = new byte[count];
            LayoutGrid layout = new(count, gridMin, cellSize, gridSide);
            int charted0 = 0;

            // A landmark that claims a rank takes it at its own place, ahead of the cluster's own draw.
            foreach (Landmark landmark in landmarks)
            {
                // A rank outside the count, or one already taken by an earlier landmark, is
                // skipped. The first landmark in list order therefore holds a contested rank.
                if (landmark.ClaimedRank < 0 || landmark.ClaimedRank >= count || state[landmark.ClaimedRank] != Absent)
                {
                    continue;
                }

                state[landmark.ClaimedRank] = Claimed;
                positions[landmark.ClaimedRank] = landmark.PositionLightYears;
                // Claimed positions enter the layout grid before any draw, so generated members
                // keep the minimum separation from them too.
                layout.Insert(landmark.ClaimedRank, landmark.PositionLightYears);
                charted0++;
            }

            // The three arrays are filled in ascending rank order, which ChartedSystem's binary
            // search relies on.
            int[] claimedRanks = new int[charted0];
            KnownStarSystem[] claimedSystems = new KnownStarSystem[charted0];
            double[] claimedSoi = new double[charted0];
            {
                int slot = 0;
                for (int rank = 0; rank < count; rank++)
                {
                    if (state[rank] != Claimed)
                    {
                        continue;
                    }

                    // Where several landmarks claim one rank, the first one holds it.
                    foreach (Landmark landmark in landmarks)
                    {
                        if (landmark.ClaimedRank == rank)
                        {
                            claimedRanks[slot] = rank;
                            claimedSystems[slot] = landmark.Known!;
                            claimedSoi[slot] = landmark.SoiLightYears;
                            break;
                        }
                    }

                    // Every claimed rank was set from some landmark above, so the inner loop
                    // always fills this slot before it advances.
                    slot++;
                }
            }

            double starOutskirt = PlaceRadius(reach);
            // This is the fraction R²/(R²+a²) of a projected Plummer profile's members that lie
            // inside the place radius R. Scaling draws to it means no member lands beyond R. With
            // R = 3a the fraction is 0.9, and u = 0.9 maps back to a√(0.9/0.1) = 3a. Because a is
            // at least 0.001, the fraction stays below one, which keeps 1 − u above zero.
            double starAreaSquared = starOutskirt * starOutskirt / (starOutskirt * starOutskirt + plummerRadius * plummerRadius);
            for (int rank = 0; rank < count; rank++)
            {
                if (state[rank] != Absent)
                {
                    continue;
                }

                // Ranks are placed in ascending order, so lower ranks get first pick of free
                // space. A rank whose 256 attempts all fail stays Absent: it has no position,
                // System returns null for it, and TryLocateId falls back to the cluster's centre.
                for (int attempt = 0; attempt < PlacementAttempts; attempt++)
                {
                    // The draw depends only on the seed taken from the cluster's id, the rank and
                    // the attempt. A table rebuilt after eviction therefore places every member
                    // where it was before.
                    ulong draw = GalaxyStarField.Mix(seed ^ PlacementSalt, (ulong)rank, (ulong)attempt);
                    double radiusSquared = GenMath.Unit(draw) * starAreaSquared;

                    // A projected Plummer profile holds the fraction R²/(R²+a²) of its members inside R,
                    // so a uniform draw u of that fraction lands at R = a√(u/(1-u)).
                    double plummer = plummerRadius * Math.Sqrt(radiusSquared / (1 - radiusSquared));
                    double angle = GenMath.Unit(GalaxyStarField.Next(draw)) * (2 * Math.PI);
                    Vec2D p = centre + new Vec2D(
                        plummer * DeterministicMath.Cos(angle),
                        plummer * DeterministicMath.Sin(angle));

                    // A member is never placed inside a landmark's keep-out or too near another member.
                    if (CrowdsLandmark(landmarks, p) || layout.AnyWithin(p, minimumSeparation, positions))
                    {
                        continue;
                    }

                    positions[rank] = p;
                    state[rank] = Generated;
                    layout.Insert(rank, p);
                    break;
                }
            }

            float[] temperature = new float[count];
            double[] mass = new double[count];
            {
                int slot = 0;
                for (int rank = 0; rank < count; rank++)
                {
                    if (state[rank] == Claimed)
                    {
                        KnownStarSystem known = claimedSystems[slot++];
                        temperature[rank] = (float)known.PrimaryStar.TemperatureK;
                        mass[rank] = known.PrimaryStar.MassSolar;
                    }
                    else
                    {
                        // This must stay the same identity as Identity(rank), so the temperature
                        // stored here matches what Draw(rank) returns later.
                        StellarDraw draw = MemberDraw(cluster, rank, count, GalaxyStarField.Mix(seed, (ulong)rank, IdentitySalt));
                        temperature[rank] = (float)draw.TemperatureK;
                        mass[rank] = StellarPopulation.MassSolar(draw);
                    }
                }
            }

            // A claimed member keeps its landmark's SOI. A generated one takes its mass's SOI, bounded by
            // the reach, a share of the gap to its nearest placed neighbour and every landmark's keep-out.
            double[] soi = new double[count];
            double maximumSoi = 0;
            {
                int slot = 0;
                for (int rank = 0; rank < count; rank++)
                {
                    if (state[rank] == Absent)
                    {
                        continue;
                    }

                    if (state[rank] == Claimed)
                    {
                        soi[rank] = claimedSoi[slot++];
                        maximumSoi = Math.Max(maximumSoi, soi[rank]);
                    }
                    else
                    {
                        Vec2D position = positions[rank];
                        double allowed = Math.Min(
                            StellarSoiBoundary.RadiusLightYearsForMass(mass[rank]),
                            reach - (position - centre).Length);
                        allowed = Math.Min(
                            allowed,
                            NeighbourSoiShare * layout.NearestOther(rank, position, positions, allowed / NeighbourSoiShare));
                        foreach (Landmark landmark in landmarks)
                        {
                            allowed = Math.Min(
                                allowed,
                                0.9 * (landmark.PositionLightYears - position).Length - landmark.SoiLightYears);
                        }

                        // The floor and the one-light-year cap come last, so the smallest SOI wins
                        // over every gap limit above.
                        soi[rank] = Math.Clamp(allowed, softFloor, 1);
                        maximumSoi = Math.Max(maximumSoi, soi[rank]);
                    }
                }
            }

            // The query grid holds the generated members, sorted by cell and then by rank.
            int generated = 0;
            for (int rank = 0; rank < count; rank++)
            {
                if (state[rank] == Generated)
                {
                    generated++;
                }
            }

            // Claimed members are left out of the query grid. Nearest, QueryRectInto and
            // QuerySegmentInto therefore never return a claimed rank.
            long[] entries = new long[generated];
            {
                int next = 0;
                for (int rank = 0; rank < count; rank++)
                {
                    if (state[rank] != Generated)
                    {
                        continue;
                    }

                    (int x, int y) = CellClamped(positions[rank], gridMin, cellSize, gridSide);
                    // The cell index goes in the high 32 bits and the rank in the low 32. Sorting
                    // the packed values therefore orders entries by cell and, within a cell, by
                    // rank. With gridSide at most 8192, the cell index stays below 2^26 and fits
                    // an int.
                    entries[next++] = ((long)(y * gridSide + x) << 32) | (uint)rank;
                }
            }

            Array.Sort(entries);
            int cells = 0;
            for (int e = 0; e < entries.Length; e++)
            {
                if (e == 0 || entries[e] >> 32 != entries[e - 1] >> 32)
                {
                    cells++;
                }
            }

            int[] cellKeys = new int[cells];
            // One extra start marks the end of the last cell, so cell i always spans cellStarts[i]
            // up to cellStarts[i + 1].
            int[] cellStarts = new int[cells + 1];
            int[] cellRanks = new int[entries.Length];
            {
                int cell = -1;
                for (int e = 0; e < entries.Length; e++)
                {
                    int key = (int)(entries[e] >> 32);
                    if (cell < 0 || cellKeys[cell] != key)
                    {
                        cell++;
                        cellKeys[cell] = key;
                        cellStarts[cell] = e;
                    }

                    // Masking the low 32 bits recovers the rank packed with the cell.
                    cellRanks[e] = (int)(entries[e] & 0xFFFF_FFFFL);
                }

                cellStarts[cells] = entries.Length;
            }

            return new Table(cluster, clusterIndex, reach, seed, positions, soi, temperature, state, claimedRanks, claimedSystems,
                gridMin, cellSize, gridSide, cellKeys, cellStarts, cellRanks, maximumSoi);
        }

        private static bool CrowdsLandmark(Landmark[] landmarks, Vec2D p)
        {
            foreach (Landmark landmark in landmarks)
            {
                double keepOut = StarClusterMembers.LandmarkKeepOutLightYears(landmark.SoiLightYears);
                if ((landmark.PositionLightYears - p).LengthSquared < keepOut * keepOut)
                {
                    return true;
                }
            }

            return false;
        }

        private sealed class LayoutGrid
        {
            private readonly Vec2D _min;
            private readonly double _cell;
            private readonly int _side;
            private readonly int[] _heads;
            private readonly int[] _next;
            private readonly int[] _cellOf;
            private readonly int _shift;

            public LayoutGrid(int count, Vec2D min, double cell, int side)
            {
                _min = min;
                _cell = cell;
                _side = side;
                int bits = 1;
                // The head table has at least twice as many buckets as members, rounded up to a
                // power of two. For example, 4000 members give 13 bits and 8192 heads.
                while ((1 << bits) < 2 * count)
                {
                    bits++;
                }

                _heads = new int[1 << bits];
                Array.Fill(_heads, -1);
                _next = new int[count];
                _cellOf = new int[count];
                _shift = 32 - bits;
            }

            /// <summary>
            /// Multiplicative hashing: the product's top bits, taken with an unsigned shift, pick
            /// one of 2^bits heads. Different cells can share a bucket, so every walk checks
            /// _cellOf.
            /// </summary>
            private int Bucket(int key) => (key * unchecked((int)0x9E3779B9)) >>> _shift;

            public void Insert(int rank, Vec2D p)
            {
                (int x, int y) = Table.CellClamped(p, _min, _cell, _side);
                int cell = y * _side + x;
                int bucket = Bucket(cell);
                _cellOf[rank] = cell;
                _next[rank] = _heads[bucket];
                _heads[bucket] = rank;
            }

            public bool AnyWithin(Vec2D p, double distance, Vec2D[] positions)
            {
                // The searched square reaches span cells each way. Insert and this search both
                // clamp positions outside the grid to its edge cells, so such members are still
                // found.
                int span = (int)Math.Ceiling(distance / _cell);
                (int ox, int oy) = Table.CellClamped(p, _min, _cell, _side);
                double squared = distance * distance;
                for (int y = Math.Max(0, oy - span); y <= Math.Min(_side - 1, oy + span); y++)
                {
                    for (int x = Math.Max(0, ox - span); x <= Math.Min(_side - 1, ox + span); x++)
                    {
                        int cell = y * _side + x;
                        for (int i = _heads[Bucket(cell)]; i >= 0; i = _next[i])
                        {
                            if (_cellOf[i] == cell && (positions[i] - p).LengthSquared < squared)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// The distance to the nearest other placed member, searching rings of cells outward
            /// until no further ring can hold one nearer than the rings already examined.
            /// </summary>
            public double NearestOther(int self, Vec2D p, Vec2D[] positions, double searchLimit)
            {
                (int ox, int oy) = Table.CellClamped(p, _min, _cell, _side);
                double best = double.PositiveInfinity;
                // The walk goes at most one ring past the search limit and never past the grid's
                // side. When no member is found it returns infinity, which leaves the caller's
                // bound as it was.
                for (int ring = 0; ring <= (int)Math.Min(_side, Math.Ceiling(searchLimit / _cell) + 1); ring++)
                {
                    for (int y = oy - ring; y <= oy + ring; y++)
                    {
                        if (y < 0 || y >= _side)
                        {
                            continue;
                        }

                        bool edgeRow = y == oy - ring || y == oy + ring;
                        // Inner rows of a ring visit only the ring's left and right cells,
                        // stepping 2 × ring. The top and bottom rows visit every cell. Ring 0 is
                        // the point's own cell.
                        for (int x = ox - ring; x <= ox + ring; x += edgeRow || ring == 0 ? 1 : 2 * ring)
                        {
                            if (x < 0 || x >= _side)
                            {
                                continue;
                            }

                            int cell = y * _side + x;
                            for (int i = _heads[Bucket(cell)]; i >= 0; i = _next[i])
                            {
                                if (i != self && _cellOf[i] == cell)
                                {
                                    best = Math.Min(best, (positions[i] - p).LengthSquared);
                                }
                            }
                        }
                    }

                    // Any member in a later ring measures at least this far on some axis.
                    double ringEdge = ring * _cell;
                    // The point sits somewhere inside its own cell, so a member in the next ring
                    // lies at least ring × cell away on some axis. Once the best found is within
                    // that, no later ring can beat it. With cells of 0.5, a best of 0.9 after ring
                    // 2 stops the search, because 0.9 ≤ 1.0.
                    if (best <= ringEdge * ringEdge)
                    {
                        break;
                    }
                }

                return Math.Sqrt(best);
            }
        }
    }
}
