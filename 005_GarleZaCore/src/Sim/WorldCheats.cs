namespace GarleZa.Core.Sim;

/// <summary>
/// A set of cheat switches: the world's own (<see cref="Capture"/>, <see cref="ApplyTo"/>) or one
/// player's. Each switch has a short stable name, used by saves, the wire and the menus.
/// </summary>
public readonly record struct WorldCheats(
    bool InfiniteFuel = false,
    bool InfiniteOxygen = false,
    bool IndestructibleParts = false,
    bool NoGravity = false,
    bool NoHeatDamage = false,
    bool NoScorchMarks = false,
    bool FreeEvaParts = false,
    bool RevealDeposits = false,
    bool UnlimitedResources = false,
    bool ProbesAlwaysConnected = false)
{
    /// <summary>Every switch name, in display and encoding order; bit i of <see cref="ToBits"/> is Names[i].</summary>
    public static readonly IReadOnlyList<string> Names =
        ["fuel", "oxygen", "indestructible", "nogravity", "noheat", "noscorch", "evaparts", "deposits", "resources", "probes"];

    private static readonly string[] Labels =
    [
        Loc.Mark("Infinite fuel"), Loc.Mark("Infinite oxygen"), Loc.Mark("Indestructible parts"), Loc.Mark("No gravity"),
        Loc.Mark("No heat damage"), Loc.Mark("No scorch marks"), Loc.Mark("Free EVA parts"), Loc.Mark("Reveal deposits"),
        Loc.Mark("Unlimited resources"), Loc.Mark("Probes always connected"),
    ];

    /// <summary>Every switch on.</summary>
    public static WorldCheats All => FromBits((1 << 10) - 1);

    public bool IsNone => ToBits() == 0;

    public static bool IsName(string? name) => IndexOf(name) >= 0;

    /// <summary>The switch's English label (for <c>Loc.T</c>); the name itself when unknown.</summary>
    public static string Label(string name) => IndexOf(name) is var i and >= 0 ? Labels[i] : name;

    public bool Get(string name) => IndexOf(name) is var i and >= 0 && (ToBits() & (1 << i)) != 0;

    /// <summary>A copy with one switch set; an unknown name changes nothing.</summary>
    public WorldCheats With(string name, bool on)
    {
        int i = IndexOf(name);
        if (i < 0) return this;
        return FromBits(on ? ToBits() | (1 << i) : ToBits() & ~(1 << i));
    }

    /// <summary>The switches on here and not in <paramref name="other"/>.</summary>
    public WorldCheats Except(WorldCheats other) => FromBits(ToBits() & ~other.ToBits());

    public static WorldCheats operator |(WorldCheats a, WorldCheats b) => FromBits(a.ToBits() | b.ToBits());
    public static WorldCheats operator &(WorldCheats a, WorldCheats b) => FromBits(a.ToBits() & b.ToBits());

    public int ToBits() =>
        (InfiniteFuel ? 1 : 0) | (InfiniteOxygen ? 2 : 0) | (IndestructibleParts ? 4 : 0) | (NoGravity ? 8 : 0)
        | (NoHeatDamage ? 16 : 0) | (NoScorchMarks ? 32 : 0) | (FreeEvaParts ? 64 : 0) | (RevealDeposits ? 128 : 0)
        | (UnlimitedResources ? 256 : 0) | (ProbesAlwaysConnected ? 512 : 0);

    /// <summary>Unknown high bits are dropped.</summary>
    public static WorldCheats FromBits(int bits) => new(
        (bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0, (bits & 8) != 0, (bits & 16) != 0,
        (bits & 32) != 0, (bits & 64) != 0, (bits & 128) != 0, (bits & 256) != 0, (bits & 512) != 0);

    /// <summary>The world's own switches.</summary>
    public static WorldCheats Capture(WorldState world) => new(
        world.InfiniteFuel, world.InfiniteOxygen, world.IndestructibleParts, world.NoGravity, world.NoHeatDamage,
        world.NoScorchMarks, world.FreeEvaParts, world.RevealDeposits, world.UnlimitedResources, world.ProbesAlwaysConnected);

    /// <summary>Sets the world's own switches to these.</summary>
    public void ApplyTo(WorldState world)
    {
        world.InfiniteFuel = InfiniteFuel; world.InfiniteOxygen = InfiniteOxygen;
        world.IndestructibleParts = IndestructibleParts; world.NoGravity = NoGravity;
        world.NoHeatDamage = NoHeatDamage; world.NoScorchMarks = NoScorchMarks; world.FreeEvaParts = FreeEvaParts;
        world.RevealDeposits = RevealDeposits; world.UnlimitedResources = UnlimitedResources;
        world.ProbesAlwaysConnected = ProbesAlwaysConnected;
    }

    /// <summary>The names of the switches that are on, comma-separated, for logs; "none" when none is.</summary>
    public string DescribeOn() => IsNone ? "none" : string.Join(", ", OnIndices().Select(i => Names[i]));

    /// <summary>The translated labels of the switches that are on, for notices.</summary>
    public string DescribeLabels() => string.Join(", ", OnIndices().Select(i => Loc.T(Labels[i])));

    private IEnumerable<int> OnIndices()
    {
        int bits = ToBits();
        for (int i = 0; i < Names.Count; i++)
            if ((bits & (1 << i)) != 0) yield return i;
    }

    private static int IndexOf(string? name)
    {
        if (name is null) return -1;
        for (int i = 0; i < Names.Count; i++)
            if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
