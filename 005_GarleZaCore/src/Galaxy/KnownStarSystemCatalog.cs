using System.IO;
using System.Reflection;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The systems whose placement was surveyed. Each is an embedded resource whose name contains
/// <c>.galaxy.systems.</c> and ends in <c>.json</c>. The resources are read in ordinal order, so adding a
/// system needs no edit here.
/// </summary>
public static class KnownStarSystemCatalog
{
    private const string ResourceMarker = ".galaxy.systems.";

    /// <summary>
    /// A failed load (bad JSON or a duplicate id) throws on first access. The default Lazy mode
    /// caches that exception, so every later access rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, KnownStarSystem>> Systems =
        new(LoadEmbedded);

    /// <summary>Every known system, keyed by id.</summary>
    public static IReadOnlyDictionary<string, KnownStarSystem> All => Systems.Value;

    /// <summary>The system written under <paramref name="systemId"/>, or <c>null</c>.</summary>
    public static KnownStarSystem TryGet(string systemId) =>
        systemId is not null && Systems.Value.TryGetValue(systemId, out KnownStarSystem system) ? system : null;

    private static IReadOnlyDictionary<string, KnownStarSystem> LoadEmbedded()
    {
        Assembly assembly = typeof(KnownStarSystemCatalog).Assembly;
        Dictionary<string, KnownStarSystem> systems = new(StringComparer.Ordinal);

        // Sorting first makes the load order independent of the order the manifest lists resources
        // in. It also fixes which file a duplicate error names second.
        foreach (string name in Assets.OrdinalListing.Sort(assembly.GetManifestResourceNames()))
        {
            // Marker and extension are matched ignoring case. Any other resource in the assembly
            // is skipped.
            if (name.IndexOf(ResourceMarker, StringComparison.OrdinalIgnoreCase) < 0 ||
                !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using Stream stream = assembly.GetManifestResourceStream(name)!;
            using StreamReader reader = new(stream);
            KnownStarSystem system = KnownStarSystem.Parse(reader.ReadToEnd(), name);

            // Ids compare ordinally and case-sensitively, so ids that differ only in case are two
            // separate systems.
            if (!systems.TryAdd(system.SystemId, system))
            {
                throw new InvalidDataException($"Two known star-system files describe '{system.SystemId}'.");
            }
        }

        return systems;
    }

    /// <summary>See <see cref="ClusterMembers"/>.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, KnownStarSystem[]>> ByCluster =
        new(GroupByCluster);

    /// <summary>
    /// The surveyed members of the cluster <paramref name="clusterId"/>, ordered by ascending
    /// <see cref="KnownStarSystem.Placement"/><c>.Cluster.Rank</c>. Empty if no surveyed system claims to be
    /// in that cluster.
    /// </summary>
    public static IReadOnlyList<KnownStarSystem> ClusterMembers(string clusterId) =>
        ByCluster.Value.TryGetValue(clusterId, out KnownStarSystem[] members) ? members : Array.Empty<KnownStarSystem>();

    /// <summary>
    /// Groups the known systems by cluster once; two systems claiming the same rank in one cluster are an error.
    /// </summary>
    private static IReadOnlyDictionary<string, KnownStarSystem[]> GroupByCluster()
    {
        Dictionary<string, List<KnownStarSystem>> byCluster = new(StringComparer.Ordinal);

        // Reading Systems here forces the catalog load, so the first cluster query also pays for
        // it.
        foreach (KnownStarSystem system in Systems.Value.Values)
        {
            KnownStarSystem.ClusterLink link = system.Placement?.Cluster;
            // Systems without a placement or a cluster link belong to no cluster.
            if (link is null)
            {
                continue;
            }

            if (!byCluster.TryGetValue(link.ClusterId, out List<KnownStarSystem> members))
            {
                members = new List<KnownStarSystem>(capacity: 1);
                byCluster[link.ClusterId] = members;
            }

            // This is a linear scan per member, so adding is quadratic in cluster size. Placement
            // is never null here, since only linked systems are added.
            if (members.FirstOrDefault(existing => existing.Placement.Cluster.Rank == link.Rank) is
                { SystemId: var duplicate })
            {
                throw new InvalidDataException(
                    $"Known star systems '{duplicate}' and '{system.SystemId}' " +
                    $"both claim member {link.Rank} of '{link.ClusterId}'.");
            }

            members.Add(system);
        }

        Dictionary<string, KnownStarSystem[]> frozen = new(byCluster.Count, StringComparer.Ordinal);
        foreach ((string id, List<KnownStarSystem> members) in byCluster)
        {
            // The check above makes ranks unique per cluster, so the unstable List.Sort still
            // gives one fixed order.
            members.Sort((left, right) =>
                left.Placement.Cluster.Rank.CompareTo(right.Placement.Cluster.Rank));
            frozen[id] = members.ToArray();
        }

        return frozen;
    }
}

/// <summary>
/// The area around each landmark system that must stay clear, and the verdict of whether a position
/// falls inside it.
/// </summary>
public static class LandmarkClearance
{
    /// <summary>The edge of one grid cell the discs are filed in, in light years.</summary>
    private const double CellLightYears = 4;

    /// <summary>
    /// The clearance radius around a landmark: its sphere of influence plus one light year.
    /// </summary>
    public static double ClearanceLightYears(double landmarkSoiLightYears) =>
        landmarkSoiLightYears + 1;

    /// <summary>
    /// Whether <paramref name="positionLightYears"/> lies inside any landmark's clearance disc.
    /// </summary>
    public static bool Blocks(Maths.Vec2D positionLightYears) =>
        Grid.Value.TryGetValue(CellOf(positionLightYears), out Disc[] discs) &&
        discs.Any(disc => (positionLightYears - disc.Centre).LengthSquared < disc.RadiusSquared);

    private static readonly DeepSkyDerived<Dictionary<(long, long), Disc[]>> Grid =
        new(static _ => Build());

    private static Dictionary<(long, long), Disc[]> Build()
    {
        Dictionary<(long, long), List<Disc>> filed = new();

        foreach (StarSystemDef landmark in GalacticCatalog.LandmarkSystems())
        {
            double radius = ClearanceLightYears(StellarSoiBoundary.RadiusLightYears(landmark));
            Maths.Vec2D centre = landmark.PositionLightYears;
            // The radius is stored squared so Blocks can compare squared lengths without a square
            // root. Blocks compares with <, so a point exactly on the edge is not blocked.
            Disc disc = new(centre, radius * radius);

            if (!GridSpan.TryCover(centre, radius, CellLightYears,
                    out long columnMin, out long rowMin, out long columnMax, out long rowMax))
            {
                // A landmark whose span cannot be covered is filed nowhere and never blocks.
                continue;
            }

            // Blocks checks only the cell holding the position, so the disc goes into every cell
            // its span touches.
            for (long row = rowMin; row <= rowMax; row++)
            for (long column = columnMin; column <= columnMax; column++)
            {
                if (!filed.TryGetValue((column, row), out List<Disc> bucket))
                {
                    bucket = new List<Disc>(capacity: 1);
                    filed[(column, row)] = bucket;
                }

                bucket.Add(disc);
            }
        }

        // Each bucket becomes an array for the lookups.
        Dictionary<(long, long), Disc[]> frozen = new(filed.Count);
        foreach ((var cell, List<Disc> bucket) in filed)
        {
            frozen[cell] = bucket.ToArray();
        }

        return frozen;
    }

    /// <summary>
    /// Floor, not a cast, so negative coordinates fall in the cell below. For example, x = -1 gives
    /// -0.25, cell -1; x = 5 gives 1.25, cell 1.
    /// </summary>
    private static (long Column, long Row) CellOf(Maths.Vec2D position) =>
        ((long)Math.Floor(position.X / CellLightYears), (long)Math.Floor(position.Y / CellLightYears));

    private readonly record struct Disc(Maths.Vec2D Centre, double RadiusSquared);
}
