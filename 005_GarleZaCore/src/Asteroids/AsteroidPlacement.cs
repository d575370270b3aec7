using System.Text.Json.Nodes;

namespace GarleZa.Core.Asteroids;

/// <summary>
/// One authored (or player-placed) asteroid instance: its own reference-part PNG and an orbit.
/// Loaded from <c>assets/asteroids/&lt;id&gt;.json</c>.
/// </summary>
public sealed class AsteroidPlacement
{
    /// <summary>The shipped stock rock.</summary>
    public const string StockRockPartId = "asteroid_leo_1";
    /// <summary>
    /// EffectiveVesselId uses this prefix only when VesselId is null.
    /// </summary>
    public const string VesselIdPrefix = "asteroid-";

    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Reference part id → <c>assets/reference-parts/&lt;partId&gt;.png</c>.</summary>
    public required string PartId { get; init; }
    /// <summary>The body this orbits.</summary>
    public required string BodyId { get; init; }
    /// <summary>Orbit at simulation absolute time 0.</summary>
    public required AsteroidOrbit Orbit { get; init; }
    public double InitialAngleRad { get; init; }
    /// <summary>Spin about its own axis, rad/s (positive = prograde).</summary>
    public double SpinRadPerSec { get; init; }
    /// <summary>Size of the drawn rock in real metres; null uses a default.</summary>
    public double? SizeMetres { get; init; }
    /// <summary>Explicit mass; null derives it elsewhere.</summary>
    public double? MassKg { get; init; }
    /// <summary>Packed marker/list colour; null when none is authored.</summary>
    public uint? MapColorArgb { get; init; }
    /// <summary>Stable vessel id. Null → <c>"asteroid-" + Id</c>.</summary>
    public string? VesselId { get; init; }
    /// <summary>
    /// For Id "rock1", this gives "asteroid-rock1".
    /// </summary>
    public string EffectiveVesselId => VesselId ?? VesselIdPrefix + Id;
}

/// <summary>Stock asteroid placements loaded from <c>assets/asteroids/*.json</c>. Ids are preserved verbatim
/// rather than prefixed in code.</summary>
public sealed class AsteroidPlacementCatalog
{
    private const string ResourceMarker = "asteroids.";

    public static readonly AsteroidPlacementCatalog Empty = new(Array.Empty<AsteroidPlacement>());

    /// <summary>
    /// A duplicate id replaces the earlier entry in place. For a, b, a', All becomes [a', b], and
    /// ById returns a'. Each duplicate costs a linear search.
    /// </summary>
    public AsteroidPlacementCatalog(IEnumerable<AsteroidPlacement> placements)
    {
        // Later documents override earlier entries with the same id, keeping the earlier entry's position.
        foreach (var placement in placements)
        {
            if (_byId.ContainsKey(placement.Id))
            {
                int authoredIndex = _all.FindIndex(existing => existing.Id == placement.Id);
                _all[authoredIndex] = placement;
            }
            else
            {
                _all.Add(placement);
            }
            _byId[placement.Id] = placement;
        }
    }

    private readonly List<AsteroidPlacement> _all = new();
    /// <summary>
    /// Ids are compared ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, AsteroidPlacement> _byId =
        new(StringComparer.Ordinal);

    public IReadOnlyList<AsteroidPlacement> All => _all;
    public int Count => _all.Count;

    public AsteroidPlacement? ById(string id) => _byId.TryGetValue(id, out var p) ? p : null;

    /// <summary>Authored content is loaded once and shared. Construction fails
    /// loudly if an embedded file is malformed.</summary>
    private static readonly Lazy<AsteroidPlacementCatalog> LazyStock = new(LoadStock);

    /// <summary>
    /// The first access loads the catalog, and later accesses share it. A failed load throws again
    /// on every access.
    /// </summary>
    public static AsteroidPlacementCatalog Stock => LazyStock.Value;

    /// <summary>
    /// Reads every embedded <c>assets/asteroids/*.json</c> in name order.
    /// </summary>
    private static AsteroidPlacementCatalog LoadStock()
    {
        var assembly = typeof(AsteroidPlacementCatalog).Assembly;
        // Sorting by manifest name fixes the load order.
        var names = new List<string>();
        foreach (var res in assembly.GetManifestResourceNames())
        {
            // A resource name qualifies if it contains "asteroids." anywhere and ends in ".json"
            // with exact case.
            if (res.LastIndexOf(ResourceMarker, StringComparison.Ordinal) >= 0 &&
                res.EndsWith(".json", StringComparison.Ordinal))
            {
                names.Add(res);
            }
        }
        // The ordinal sort makes duplicate-id overrides deterministic: the later name wins.
        names.Sort(StringComparer.Ordinal);

        var placements = new List<AsteroidPlacement>(names.Count);
        foreach (var resourceName in names)
        {
            // The name came from the manifest list, so the stream exists.
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var reader = new StreamReader(stream);
            // A non-object root throws, and the error names the resource.
            var root = JsonNode.Parse(reader.ReadToEnd()) as JsonObject
                       ?? throw new InvalidOperationException(
                           $"Embedded asteroid placement '{resourceName}' is not a JSON object.");
            placements.Add(AsteroidPlacementCodec.FromJson(root, resourceName));
        }

        // Finding no files is an error rather than an empty catalog.
        if (placements.Count == 0)
        {
            throw new InvalidOperationException(
                "No embedded asteroid JSON found (assets/asteroids/*.json). Check the EmbeddedResource glob in the .csproj.");
        }

        return new AsteroidPlacementCatalog(placements);
    }
}
