using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// One composed set of nebulae, star clusters and galaxies. <see cref="Current"/> is the set the
/// static catalogues read; <see cref="Use"/> makes another set current until its scope is disposed.
/// </summary>
public sealed class DeepSkyCatalog
{
    private static readonly Lazy<DeepSkyCatalog> StockData = new(() =>
        new DeepSkyCatalog(NebulaCatalog.Stock, StarClusterCatalog.Stock, GalaxyCatalog.Stock, true));
    private static readonly AsyncLocal<DeepSkyCatalog?> Active = new();

    private readonly Dictionary<string, NebulaDef> _nebulae = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _clusterIndex = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> _clusterSpans;
    private readonly Dictionary<string, GalaxyDef> _galaxies = new(StringComparer.Ordinal);

    /// <summary>A catalogue of these entries; the Milky Way is added first when <paramref name="galaxies"/> lacks it.</summary>
    public DeepSkyCatalog(IEnumerable<NebulaDef> nebulae, IEnumerable<StarClusterDef> clusters, IEnumerable<GalaxyDef> galaxies)
        : this(nebulae, clusters, galaxies, false) { }

    private DeepSkyCatalog(IEnumerable<NebulaDef> nebulae, IEnumerable<StarClusterDef> clusters, IEnumerable<GalaxyDef> galaxies, bool stock)
    {
        IsStock = stock;
        Nebulae = nebulae.ToArray();
        Clusters = clusters.ToArray();
        var galaxyList = galaxies.ToList();
        if (!galaxyList.Any(g => g.Id == GalaxyCatalog.MilkyWayId)) galaxyList.Insert(0, GalaxyCatalog.BuildMilkyWay());
        Galaxies = galaxyList;
        // The first entry of an id wins, as in the catalogue files.
        foreach (NebulaDef nebula in Nebulae) _nebulae.TryAdd(nebula.Id, nebula);
        foreach (GalaxyDef galaxy in Galaxies) _galaxies.TryAdd(galaxy.Id, galaxy);
        MilkyWay = _galaxies[GalaxyCatalog.MilkyWayId];
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < Clusters.Count; i++)
        {
            StarClusterDef cluster = Clusters[i];
            _clusterIndex.TryAdd(cluster.Id, i);
            // The bounds hold every cluster out to its tidal radius.
            Vec2D p = cluster.PositionLightYears;
            double r = cluster.RadiusLightYears;
            minX = Math.Min(minX, p.X - r); minY = Math.Min(minY, p.Y - r);
            maxX = Math.Max(maxX, p.X + r); maxY = Math.Max(maxY, p.Y + r);
        }
        ClusterMin = new Vec2D(minX, minY);
        ClusterMax = new Vec2D(maxX, maxY);
        _clusterSpans = _clusterIndex.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    /// <summary>The bundled catalogue, unedited.</summary>
    public static DeepSkyCatalog Stock => StockData.Value;

    /// <summary>The catalogue in use on this flow of execution: the innermost <see cref="Use"/>, else <see cref="Stock"/>.</summary>
    public static DeepSkyCatalog Current => Active.Value ?? Stock;

    /// <summary>Makes <paramref name="catalog"/> current (null means stock) until the scope is disposed.</summary>
    public static Scope Use(DeepSkyCatalog? catalog)
    {
        DeepSkyCatalog? previous = Active.Value;
        Active.Value = catalog;
        return new Scope(previous);
    }

    /// <summary>True for the bundled catalogue itself.</summary>
    public bool IsStock { get; }

    public NebulaDef[] Nebulae { get; }
    public IReadOnlyList<StarClusterDef> Clusters { get; }
    public IReadOnlyList<GalaxyDef> Galaxies { get; }
    public GalaxyDef MilkyWay { get; }

    /// <summary>The smallest corner of the box that holds every cluster out to its radius, in light years.</summary>
    public Vec2D ClusterMin { get; }

    /// <summary>The largest corner of that box.</summary>
    public Vec2D ClusterMax { get; }

    public NebulaDef? Nebula(string? id) => id != null && _nebulae.TryGetValue(id, out NebulaDef? n) ? n : null;
    public GalaxyDef? Galaxy(string? id) => id != null && _galaxies.TryGetValue(id, out GalaxyDef? g) ? g : null;
    public StarClusterDef? Cluster(string? id) => ClusterIndex(id) is int i and >= 0 ? Clusters[i] : null;

    /// <summary>The id's place in <see cref="Clusters"/>, or -1.</summary>
    public int ClusterIndex(string? id) => id != null && _clusterIndex.TryGetValue(id, out int i) ? i : -1;

    /// <summary>The id's place in <see cref="Clusters"/>, or -1, without allocating.</summary>
    public int ClusterIndex(ReadOnlySpan<char> id) => _clusterSpans.TryGetValue(id, out int i) ? i : -1;

    /// <summary>Restores the catalogue that was current before <see cref="Use"/>.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly DeepSkyCatalog? _previous;
        internal Scope(DeepSkyCatalog? previous) => _previous = previous;
        public void Dispose() => Active.Value = _previous;
    }
}

/// <summary>A value built once per deep-sky catalogue, with that catalogue current while it builds.</summary>
public sealed class DeepSkyDerived<T>
{
    private readonly Func<DeepSkyCatalog, T> _build;
    private readonly ConditionalWeakTable<DeepSkyCatalog, Lazy<T>> _values = new();

    public DeepSkyDerived(Func<DeepSkyCatalog, T> build) => _build = build;

    /// <summary>The value for <see cref="DeepSkyCatalog.Current"/>.</summary>
    public T Value => Of(DeepSkyCatalog.Current);

    /// <summary>The value for <paramref name="catalog"/>, built on first use.</summary>
    public T Of(DeepSkyCatalog catalog) => _values.GetValue(catalog, c => new Lazy<T>(() =>
    {
        using (DeepSkyCatalog.Use(c)) return _build(c);
    })).Value;
}
