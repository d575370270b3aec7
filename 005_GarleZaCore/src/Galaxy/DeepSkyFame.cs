namespace GarleZa.Core.Galaxy;

/// <summary>
/// Sky Map's fame order for the built-in deep-sky catalog: every kind
/// together, by most-visited picture.
///
/// The ids — with their <see cref="DeepSkyKind"/> — are the contract;
/// the ranks shift whenever an entry is added, removed or moved, so
/// nothing may rely on a rank staying the same.
/// </summary>
public static class DeepSkyFame
{
    /// <summary>
    /// The index is the rank. Each key pairs a kind with an id, so the same id under two kinds
    /// holds two separate ranks.
    /// </summary>
    internal static readonly (DeepSkyKind Kind, string Id)[] Order =
    [
        (DeepSkyKind.Nebula, "orion-nebula"),
        (DeepSkyKind.Cluster, "pleiades"),
        (DeepSkyKind.Nebula, "crab-nebula"),
        (DeepSkyKind.Galaxy, "andromeda"),
        (DeepSkyKind.Galaxy, "large-magellanic-cloud"),
        (DeepSkyKind.Cluster, "ngc-5139"),
        (DeepSkyKind.Nebula, "eagle-nebula"),
        (DeepSkyKind.Nebula, "lagoon-nebula"),
        (DeepSkyKind.Nebula, "carina-nebula"),
        (DeepSkyKind.Cluster, "ngc-104"),
        (DeepSkyKind.Nebula, "horsehead-nebula"),
        (DeepSkyKind.Nebula, "ring-nebula"),
        (DeepSkyKind.Galaxy, "small-magellanic-cloud"),
        (DeepSkyKind.Galaxy, "triangulum"),
        (DeepSkyKind.Galaxy, "m51"),
        (DeepSkyKind.Galaxy, "m104"),
        (DeepSkyKind.Cluster, "ngc-6205"),
        (DeepSkyKind.Cluster, "hyades"),
        (DeepSkyKind.Cluster, "praesepe"),
        (DeepSkyKind.Nebula, "helix-nebula"),
        (DeepSkyKind.Nebula, "tarantula-nebula"),
        (DeepSkyKind.Nebula, "rosette-nebula"),
        (DeepSkyKind.Nebula, "trifid-nebula"),
        (DeepSkyKind.Nebula, "dumbbell-nebula"),
        (DeepSkyKind.Nebula, "cats-eye-nebula"),
        (DeepSkyKind.Nebula, "veil-nebula"),
        (DeepSkyKind.Galaxy, "m87"),
        (DeepSkyKind.Galaxy, "m81"),
        (DeepSkyKind.Galaxy, "m82"),
        (DeepSkyKind.Galaxy, "centaurus-a"),
        (DeepSkyKind.Galaxy, "m101"),
        (DeepSkyKind.Cluster, "h-persei"),
        (DeepSkyKind.Cluster, "jewel-box"),
        (DeepSkyKind.Cluster, "r136"),
        (DeepSkyKind.Nebula, "north-america-nebula"),
        (DeepSkyKind.Nebula, "omega-nebula"),
        (DeepSkyKind.Nebula, "cassiopeia-a"),
        (DeepSkyKind.Nebula, "coalsack"),
        (DeepSkyKind.Cluster, "nuclear-star-cluster"),
    ];

    /// <summary>
    /// Built once, on first use of the class. Lookups compare ids ordinally and case-sensitively,
    /// since tuple equality uses the string's own equality.
    /// </summary>
    private static readonly Dictionary<(DeepSkyKind Kind, string Id), int> RankOf = Build();

    private static Dictionary<(DeepSkyKind Kind, string Id), int> Build()
    {
        var map = new Dictionary<(DeepSkyKind Kind, string Id), int>(Order.Length);
        for (int i = 0; i < Order.Length; i++)
        {
            // TryAdd keeps the earlier rank when a pair is listed twice. Add would throw inside
            // the static initializer, and every later use of the class would then fail.
            map.TryAdd(Order[i], i);
        }

        return map;
    }

    /// <summary>
    /// The object's fame rank — 0 is the most visited — or
    /// <c>-1</c> for anything that should sort after all of them.
    /// </summary>
    public static int Rank(DeepSkyKind kind, string id) =>
        RankOf.TryGetValue((kind, id), out int rank) ? rank : -1;

    /// <summary>How many objects the built-in order names.</summary>
    public static int Count => Order.Length;
}
