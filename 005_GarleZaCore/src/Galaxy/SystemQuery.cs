using System.Globalization;
using System.Text;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>One search condition, covering the star and its planet and moon systems alike.</summary>
public sealed record SystemQuery
{
    /// <summary>The most distant radius that can be asked for, in light years.</summary>
    public const double MaximumRadiusLightYears = 3000.0;

    /// <summary>The radii on offer: 100, 300, 1,000 and 3,000 light years.</summary>
    public static readonly IReadOnlyList<double> RadiusChoices = new double[] { 100.0, 300.0, 1000.0, 3000.0 };
    /// <summary>Every star kind, and the order they are offered in.</summary>
    public static readonly IReadOnlyList<StellarPopulationComponent> StarKinds = new StellarPopulationComponent[]
    {
        StellarPopulationComponent.HotMainSequence, StellarPopulationComponent.A, StellarPopulationComponent.F, StellarPopulationComponent.G,
        StellarPopulationComponent.K, StellarPopulationComponent.M, StellarPopulationComponent.Giant, StellarPopulationComponent.Supergiant,
        StellarPopulationComponent.WhiteDwarf, StellarPopulationComponent.BrownDwarf, StellarPopulationComponent.NeutronStar,
        StellarPopulationComponent.BlackHole,
    };

    /// <summary>Every planet kind, and the order they are offered in.</summary>
    public static readonly IReadOnlyList<PlanetArchetype> PlanetKinds = new PlanetArchetype[]
    {
        PlanetArchetype.Temperate, PlanetArchetype.OceanWorld, PlanetArchetype.SuperEarth, PlanetArchetype.Desert,
        PlanetArchetype.Greenhouse, PlanetArchetype.IceWorld, PlanetArchetype.LavaWorld, PlanetArchetype.HotRock,
        PlanetArchetype.WarmGiant, PlanetArchetype.ColdGiant, PlanetArchetype.IceGiant, PlanetArchetype.MiniNeptune,
        PlanetArchetype.HotJupiter, PlanetArchetype.PuffySaturn, PlanetArchetype.CarbonWorld, PlanetArchetype.IronWorld,
        PlanetArchetype.ChthonianCore,
    };

    /// <summary>The planet kinds that are worlds of gas.</summary>
    public static readonly int GasWorldsMask =
        PlanetBit(PlanetArchetype.MiniNeptune) | PlanetBit(PlanetArchetype.WarmGiant) | PlanetBit(PlanetArchetype.ColdGiant)
        | PlanetBit(PlanetArchetype.IceGiant) | PlanetBit(PlanetArchetype.PuffySaturn) | PlanetBit(PlanetArchetype.HotJupiter);

    /// <summary>The bit of a star kind.</summary>
    public static int StarBit(StellarPopulationComponent kind) => 1 << (byte)kind;

    /// <summary>The bit of a planet kind.</summary>
    public static int PlanetBit(PlanetArchetype kind) => 1 << (int)kind;

    /// <summary>The search that asks for nothing.</summary>
    public static readonly SystemQuery Everything = new();

    /// <summary>
    /// Everything is built here, so its radius is the maximum. IsEmpty swaps the radius in before
    /// comparing, so a smaller radius alone never makes a search non-empty.
    /// </summary>
    public SystemQuery() { RadiusLightYears = MaximumRadiusLightYears; }

    /// <summary>The kinds of star that may anchor the system; zero means any.</summary>
    public int StarMask { get; init; }

    /// <summary>The stars there must be in the system, between one and five.</summary>
    public int MinStars { get; init; } = 1;

    /// <summary>The most stars the system may hold; five means any number.</summary>
    public int MaxStars { get; init; } = 5;

    /// <summary>Whether the system must hold planets, must hold none, or either.</summary>
    public PlanetPresence Planets { get; init; } = PlanetPresence.Any;

    /// <summary>The planets there must be; zero means any.</summary>
    public int MinPlanets { get; init; }

    /// <summary>The kinds of planet the system must hold; zero means any kind.</summary>
    public int PlanetMask { get; init; }

    /// <summary>Whether a planet must be found in its star's habitable zone.</summary>
    public bool HabitableZone { get; init; }

    /// <summary>Whether a planet must be ringed.</summary>
    public bool Ringed { get; init; }

    /// <summary>Whether a planet must be an ecumenopolis.</summary>
    public bool Ecumenopolis { get; init; }

    /// <summary>Whether the star must be wearing a Dyson swarm.</summary>
    public bool DysonSwarm { get; init; }

    /// <summary>The sizes a planet may be; zero means any size.</summary>
    public int PlanetSizeMask { get; init; }

    /// <summary>Whether a planet must hold water.</summary>
    public bool PlanetLiquid { get; init; }

    /// <summary>The sizes a moon may be; zero means any size.</summary>
    public int MoonSizeMask { get; init; }

    /// <summary>Whether a moon must hold water.</summary>
    public bool MoonLiquid { get; init; }

    /// <summary>The gravities a planet may pull at; zero means any gravity.</summary>
    public int PlanetGravityMask { get; init; }

    /// <summary>The gravities a moon may pull at; zero means any gravity.</summary>
    public int MoonGravityMask { get; init; }

    /// <summary>Whether a moon must orbit a planet of its star's habitable zone.</summary>
    public bool MoonHabitableZone { get; init; }

    /// <summary>The moons at least one planet must hold; zero means any.</summary>
    public int MinMoons { get; init; }

    /// <summary>The kinds of moon at least one planet must hold; zero means any kind.</summary>
    public int MoonMask { get; init; }

    /// <summary>The farthest from the sun there may be, in light years.</summary>
    public double RadiusLightYears { get; init; } = MaximumRadiusLightYears;

    /// <summary>Whether any condition is set on the planets.</summary>
    public bool HasPlanetConditions => PlanetMask != 0 || HabitableZone || Ringed || Ecumenopolis || PlanetSizeMask != 0 || PlanetLiquid || PlanetGravityMask != 0;

    /// <summary>Whether any condition is set on the moons.</summary>
    public bool HasMoonConditions => MinMoons > 0 || MoonMask != 0 || MoonSizeMask != 0 || MoonLiquid || MoonGravityMask != 0 || MoonHabitableZone;

    /// <summary>Whether the search looks at what orbits the stars at all.</summary>
    public bool NeedsComposition => Planets != PlanetPresence.Any || DysonSwarm || HasPlanetConditions || HasMoonConditions;

    /// <summary>Whether the system must hold at least one planet.</summary>
    public bool RequiresPlanets => Planets == PlanetPresence.Has || MinPlanets > 0 || HasPlanetConditions || HasMoonConditions;

    /// <summary>The fewest worlds that would answer: the ones asked about, or one.</summary>
    public int EffectiveMinPlanets => RequiresPlanets ? Math.Max(1, MinPlanets) : 0;

    /// <summary>The fewest moons that would answer: the ones asked about, or one of them.</summary>
    public int EffectiveMinMoons => HasMoonConditions ? Math.Max(1, MinMoons) : 0;

    /// <summary>Whether the search asks for nothing at all.</summary>
    public bool IsEmpty => this with { RadiusLightYears = Everything.RadiusLightYears } == Everything;

    /// <summary>The bits of the moon kinds given.</summary>
    private static int BitsOf(IReadOnlyList<MoonKind> kinds)
    {
        // An empty list gives zero, the mask that means any kind.
        var bits = 0;
        foreach (var kind in kinds) bits |= MoonKinds.Bit(kind);
        return bits;
    }

    /// <summary>Why the search cannot answer, or null when it can.</summary>
    public string? Impossible()
    {
        if (Planets == PlanetPresence.None)
        {
            // Asking for no planets contradicts any planet or moon condition or a planet count.
            if (HasPlanetConditions || HasMoonConditions || MinPlanets > 0) return Loc.T("A star with no planets cannot have planets or moons.");
        }
        // StarMask of zero means any kind, so this only fails when the kinds asked for are given
        // and none of them can host a swarm.
        if (DysonSwarm && StarMask != 0 && (StarMask & DysonHostBits) == 0) return Loc.T("Only main-sequence stars and giants wear a Dyson swarm.");
        // Only MinStars is checked here; a MaxStars above one still lets the search run.
        if (DysonSwarm && MinStars > 1) return Loc.T("A Dyson swarm needs a single star.");
        // The checks below matter only when at least one planet is needed.
        if (!RequiresPlanets) return null;

        // Drops the black hole bit. A mask naming only black holes leaves zero here and is refused
        // below, while a mask of black holes plus G stars leaves the G bit and passes.
        var planetable = StarMask & ~StarBit(StellarPopulationComponent.BlackHole);
        if (StarMask != 0 && planetable == 0) return Loc.T("Black holes keep no planets.");
        // A moon mask holding no known moon kind bit can never match.
        if (MoonMask != 0 && (MoonMask & AllMoonBits) == 0) return Loc.T("No moon is of that kind.");
        return null;
    }

    /// <summary>
    /// White dwarfs, brown dwarfs, neutron stars and black holes are left out.
    /// </summary>
    private static readonly int DysonHostBits =
        StarBit(StellarPopulationComponent.HotMainSequence) | StarBit(StellarPopulationComponent.A)
        | StarBit(StellarPopulationComponent.F) | StarBit(StellarPopulationComponent.G)
        | StarBit(StellarPopulationComponent.K) | StarBit(StellarPopulationComponent.M)
        | StarBit(StellarPopulationComponent.Giant) | StarBit(StellarPopulationComponent.Supergiant);

    /// <summary>
    /// Static fields start up in text order. This one needs only BitsOf and MoonKinds, so standing
    /// after Everything does no harm.
    /// </summary>
    private static readonly int AllMoonBits = BitsOf(MoonKinds.All);

    /// <summary>The kind of sky body a sample would be made into.</summary>
    internal static StellarPopulationComponent KindOf(in ProceduralStarSample sample) =>
        sample.IsBlackHole ? StellarPopulationComponent.BlackHole
        : sample.IsNeutronStar ? StellarPopulationComponent.NeutronStar
        : sample.Stellar.Component;

    /// <summary>Whether a star a galaxy sample would be made into is worth costing.</summary>
    internal bool MatchesStar(in ProceduralStarSample sample)
    {
        // The black hole and neutron star flags win over the stellar component the sample carries.
        var kind = KindOf(in sample);
        if (StarMask != 0 && (StarMask & StarBit(kind)) == 0) return false;
        // These draws depend only on the sample id, so a star the draw missed is dropped before
        // its system is worked out.
        if (DysonSwarm && !RareWorlds.Hits(sample.Id, RareKind.Dyson)) return false;
        if (Ecumenopolis && !RareWorlds.Hits(sample.Id, RareKind.City)) return false;

        if (kind == StellarPopulationComponent.BlackHole)
        {
            // A black hole keeps no planets, so no condition about them can hold.
            if (DysonSwarm || RequiresPlanets || MinStars > 1) return false;
            return true;
        }
        // With the star range left at one to five, the companion count is never drawn. That keeps
        // the default search from paying for it.
        if (MinStars > 1 || MaxStars < 5)
        {
            var stellar = sample.Stellar;
            var components = StellarMultiplicity.ComponentCount(in stellar, sample.Id);
            if (components < MinStars || components > MaxStars) return false;
        }

        // A pulsar holds a planet only where its draw found one, and a query that asks
        // for worlds must not be answered by the one that did not.
        if (kind == StellarPopulationComponent.NeutronStar)
        {
            var hasPlanets = ProceduralGalaxySampler.PulsarHasPlanets(in sample);
            // With None, a pulsar that drew planets is refused. Otherwise a pulsar without planets
            // is refused only when the search needs planets.
            if (Planets == PlanetPresence.None ? hasPlanets : RequiresPlanets && !hasPlanets) return false;
        }
        return true;
    }

    /// <summary>Whether a star kept in the catalogue is worth costing.</summary>
    internal bool MatchesStar(StarSystemDef system)
    {
        var kind = StellarKindLabel.ComponentOf(system.Star);
        if (StarMask != 0 && (StarMask & StarBit(kind)) == 0) return false;
        // A count of zero or less is taken as a single star. With MaxStars at five or more there
        // is no upper bound.
        var components = Math.Max(1, system.ComponentCount);
        return components >= MinStars && (MaxStars >= 5 || components <= MaxStars);
    }

    /// <summary>Whether a system that has had its orbits worked out holds what is asked for.</summary>
    internal Hit? Evaluate(StarSystemDef system, IReadOnlyList<BodyDef> bodies, IReadOnlyDictionary<string, WorldTag> tags)
    {
        var byId = new Dictionary<string, BodyDef>(bodies.Count, StringComparer.Ordinal);
        // Where two bodies share an id, the later one is kept.
        foreach (var body in bodies) byId[body.Id] = body;
        var starSummary = StarSystemSummary.Of(bodies, system.Star);

        // Only a system with a Dyson host answers a search for a swarm.
        if (DysonSwarm && !bodies.Any(RareWorlds.IsDysonHost)) return null;

        if (Planets == PlanetPresence.None)
        {
            // A search for no planets also refuses a system that holds moons.
            if (starSummary.Planets != 0 || starSummary.Moons != 0) return null;
            return new Hit(starSummary, null);
        }
        // When no planet is needed the match stands on the star alone and the highlight is null.
        if (!RequiresPlanets) return new Hit(starSummary, null);

        var answering = new HashSet<string>(StringComparer.Ordinal);
        var byKind = new SortedDictionary<PlanetArchetype, int>();
        foreach (var body in bodies)
        {
            // Bodies without a tag are never counted, and moons are looked at in the second pass.
            if (!tags.TryGetValue(body.Id, out var tag) || tag.IsMoon) continue;
            if (!StarSystemSummary.IsFullPlanet(body)) continue;
            if (PlanetMask != 0 && (PlanetMask & PlanetBit(tag.Archetype)) == 0) continue;
            if (HabitableZone && !StarSystemSummary.IsHabitable(body, byId, system.Star)) continue;
            if (Ringed && body.Appearance?.Rings == null) continue;
            if (Ecumenopolis && !RareWorlds.IsEcumenopolis(body)) continue;
            if (PlanetSizeMask != 0 && (PlanetSizeMask & BodySizes.Bit(BodySizes.OfPlanet(body.Radius))) == 0) continue;
            if (PlanetLiquid && body.Water == null) continue;
            if (PlanetGravityMask != 0 && (PlanetGravityMask & BodyGravities.Bit(BodyGravities.Of(body.SurfaceGravity))) == 0) continue;

            answering.Add(body.Id);
            // The counts are keyed by archetype in sorted order, so the highlight lists kinds in
            // enum order whatever the body order.
            byKind[tag.Archetype] = byKind.GetValueOrDefault(tag.Archetype) + 1;
        }
        // With no MinPlanets but a planet condition such as Ringed, one answering planet is
        // enough; MinPlanets 3 needs three.
        if (answering.Count < EffectiveMinPlanets) return null;
        // Without moon conditions the highlight describes planets; otherwise it describes the
        // moons of a single planet.
        if (!HasMoonConditions) return new Hit(starSummary, DescribePlanets(byKind));

        var moonsOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var kindsOf = new Dictionary<string, SortedDictionary<MoonKind, int>>(StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            // A moon with no planet id cannot be tied to an answering planet.
            if (!tags.TryGetValue(body.Id, out var tag) || !tag.IsMoon || tag.PlanetId == null) continue;
            // Only moons of planets that met every planet condition are counted, so moon
            // conditions narrow the planets already chosen.
            if (!answering.Contains(tag.PlanetId)) continue;
            if (MoonMask != 0 && (MoonMask & MoonKinds.Bit(tag.Moon)) == 0) continue;
            if (MoonSizeMask != 0 && (MoonSizeMask & BodySizes.Bit(BodySizes.OfMoon(body.Radius))) == 0) continue;
            if (MoonLiquid && body.Water == null) continue;
            if (MoonGravityMask != 0 && (MoonGravityMask & BodyGravities.Bit(BodyGravities.Of(body.SurfaceGravity))) == 0) continue;
            // A moon whose planet is missing from the bodies is skipped rather than assumed to be
            // in the zone.
            if (MoonHabitableZone && (!byId.TryGetValue(tag.PlanetId, out var planet) || !StarSystemSummary.OrbitsHabitableZone(planet, byId, system.Star))) continue;

            moonsOf[tag.PlanetId] = moonsOf.GetValueOrDefault(tag.PlanetId) + 1;
            if (!kindsOf.TryGetValue(tag.PlanetId, out var counts)) kindsOf[tag.PlanetId] = counts = new SortedDictionary<MoonKind, int>();
            counts[tag.Moon] = counts.GetValueOrDefault(tag.Moon) + 1;
        }
        string? richest = null;
        var most = 0;
        foreach (var (planetId, count) in moonsOf)
        {
            // Strictly greater, so of two planets with equal counts the one met first stays.
            // EffectiveMinMoons is at least one here because moon conditions are set.
            if (count < EffectiveMinMoons || count <= most) continue;
            richest = planetId;
            most = count;
        }
        // No answering planet held enough matching moons.
        if (richest == null) return null;
        // moonsOf and kindsOf gain a key together, so the planet chosen always has an entry here.
        return new Hit(starSummary, DescribeMoons(kindsOf[richest]));
    }

    /// <summary>"3 Ocean Worlds, 1 Super-Earth."</summary>
    private static string DescribePlanets(SortedDictionary<PlanetArchetype, int> counts)
    {
        var text = new StringBuilder();
        foreach (var (kind, count) in counts)
        {
            if (text.Length > 0) text.Append(", ");
            // The invariant culture keeps the digits the same in every locale.
            text.Append(count.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(SystemQueryText.PlanetNoun(kind, count));
        }
        return text.ToString();
    }

    /// <summary>"2 Rocky, 1 Ice."</summary>
    private static string DescribeMoons(SortedDictionary<MoonKind, int> counts)
    {
        var text = new StringBuilder();
        foreach (var (kind, count) in counts)
        {
            if (text.Length > 0) text.Append(", ");
            text.Append(count.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(MoonKinds.Noun(kind, count));
        }
        return text.ToString();
    }

    /// <summary>A system that matched, and what decided the match on the planet's side.</summary>
    /// <param name="Summary">The star and what orbits it.</param>
    /// <param name="Highlight">The counts of the planets, or of the moons of the richest planet, that answered; null when the planets were not asked about.</param>
    internal readonly record struct Hit(StarSystemSummary Summary, string? Highlight);
}
