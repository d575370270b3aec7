/*
 * Turns a SystemQuery's filter settings into text: fixed labels, in-sentence phrases and tooltips
 * for each star component and planet archetype, short column summaries, and one full sentence from
 * Describe. The summaries and Describe test each bit of the query's star, planet and moon masks in
 * the order of SystemQuery.StarKinds, SystemQuery.PlanetKinds and MoonKinds.All, so output follows
 * that order and not the order of ticking. Words pass through Loc.T or Loc.F, while numbers are
 * formatted with the invariant culture. In every switch, the discard arm catches each enum value
 * not named before it, so a new value falls into that arm's text.
 */
namespace GarleZa.Core.Galaxy;

using System.Globalization;
using System.Text;
using GarleZa;

/// <summary>
/// Turns a <see cref="SystemQuery"/> into sentences an astronomer would
/// use. The ticks answer "what is allowed"; this answers "what does that
/// mean", which is the whole point of a filter panel nobody can decode.
/// </summary>
public static class SystemQueryText
{
    /// <summary>Column label: the component as a spectral kind.</summary>
    public static string StarLabel(StellarPopulationComponent kind) => kind switch
    {
        StellarPopulationComponent.HotMainSequence => "O / B",
        StellarPopulationComponent.A => "A",
        StellarPopulationComponent.F => "F",
        StellarPopulationComponent.G => "G",
        StellarPopulationComponent.K => "K",
        StellarPopulationComponent.M => "M",
        StellarPopulationComponent.Giant => Loc.T("Giant"),
        StellarPopulationComponent.Supergiant => Loc.T("Supergiant"),
        StellarPopulationComponent.WhiteDwarf => Loc.T("White dwarf"),
        StellarPopulationComponent.BrownDwarf => Loc.T("Brown dwarf"),
        StellarPopulationComponent.NeutronStar => Loc.T("Neutron star"),
        _ => Loc.T("Black hole"),
    };

    /// <summary>The same thing as it reads inside a sentence.</summary>
    public static string StarPhrase(StellarPopulationComponent kind) => kind switch
    {
        StellarPopulationComponent.HotMainSequence => Loc.T("O/B-type star"),
        StellarPopulationComponent.A or StellarPopulationComponent.F
            or StellarPopulationComponent.G or StellarPopulationComponent.K
            or StellarPopulationComponent.M => Loc.F<string>("{0}-type star", StarLabel(kind)),
        _ => StarLabel(kind).ToLowerInvariant(),
    };

    /// <summary>Tooltip: what the type is.</summary>
    public static string StarDescription(StellarPopulationComponent kind) => kind switch
    {
        StellarPopulationComponent.HotMainSequence => Loc.T("Blue-white main-sequence stars, O and B: hot, bright and short-lived."),
        StellarPopulationComponent.A => Loc.T("White main-sequence stars like Sirius and Vega."),
        StellarPopulationComponent.F => Loc.T("Yellow-white main-sequence stars like Procyon."),
        StellarPopulationComponent.G => Loc.T("Yellow main-sequence stars like the Sun."),
        StellarPopulationComponent.K => Loc.T("Orange main-sequence stars like Epsilon Eridani."),
        StellarPopulationComponent.M => Loc.T("Red dwarfs: the commonest stars, small, dim and long-lived."),
        StellarPopulationComponent.Giant => Loc.T("Giants and subgiants: stars that have swollen past the main sequence."),
        StellarPopulationComponent.Supergiant => Loc.T("The brightest, largest stars, like Betelgeuse and Rigel."),
        StellarPopulationComponent.WhiteDwarf => Loc.T("Earth-sized cooling cores of dead stars."),
        StellarPopulationComponent.BrownDwarf => Loc.T("Failed stars, too light to burn hydrogen."),
        StellarPopulationComponent.NeutronStar => Loc.T("City-sized remnants of supernovae. Planets around one are rare."),
        _ => Loc.T("A stellar black hole, dark against the sky. It keeps no planets."),
    };

    /// <summary>Column label for a planet archetype.</summary>
    public static string PlanetLabel(PlanetArchetype kind) => kind switch
    {
        PlanetArchetype.Temperate => Loc.T("Earth-like"),
        PlanetArchetype.OceanWorld => Loc.T("Ocean world"),
        PlanetArchetype.SuperEarth => Loc.T("Super-Earth"),
        PlanetArchetype.Desert => Loc.T("Desert"),
        PlanetArchetype.Greenhouse => Loc.T("Greenhouse"),
        PlanetArchetype.IceWorld => Loc.T("Ice world"),
        PlanetArchetype.LavaWorld => Loc.T("Lava world"),
        PlanetArchetype.HotRock => Loc.T("Scorched rock"),
        PlanetArchetype.WarmGiant => Loc.T("Jupiter-like"),
        PlanetArchetype.ColdGiant => Loc.T("Saturn-like"),
        PlanetArchetype.IceGiant => Loc.T("Ice giant"),
        PlanetArchetype.MiniNeptune => Loc.T("Mini-Neptune"),
        PlanetArchetype.HotJupiter => Loc.T("Hot Jupiter"),
        PlanetArchetype.CarbonWorld => Loc.T("Carbon world"),
        PlanetArchetype.IronWorld => Loc.T("Iron-core world"),
        PlanetArchetype.ChthonianCore => Loc.T("Stripped core"),
        _ => Loc.T("Puffy giant"),
    };

    /// <summary>Tooltip: what the planet looks like.</summary>
    public static string PlanetDescription(PlanetArchetype kind) => kind switch
    {
        PlanetArchetype.Temperate => Loc.T("Oceans, clouds and a blue sky in the liquid-water band."),
        PlanetArchetype.OceanWorld => Loc.T("A water world with a global ocean."),
        PlanetArchetype.SuperEarth => Loc.T("A big rocky world under thick, hazy air."),
        PlanetArchetype.Desert => Loc.T("Rust dunes under thin air, like Mars."),
        PlanetArchetype.Greenhouse => Loc.T("Thick CO2 and acid clouds, like Venus."),
        PlanetArchetype.IceWorld => Loc.T("A frozen shell, cracked like Europa's."),
        PlanetArchetype.LavaWorld => Loc.T("Rock melted by its star, with glowing cracks."),
        PlanetArchetype.HotRock => Loc.T("Scorched airless rock, like Mercury."),
        PlanetArchetype.WarmGiant => Loc.T("A banded gas giant like Jupiter."),
        PlanetArchetype.ColdGiant => Loc.T("A pale butterscotch gas giant like Saturn."),
        PlanetArchetype.IceGiant => Loc.T("A cyan methane giant like Uranus and Neptune."),
        PlanetArchetype.MiniNeptune => Loc.T("A gas-rich world smaller than Saturn, veiled in haze."),
        PlanetArchetype.HotJupiter => Loc.T("A giant roasting close to its star."),
        PlanetArchetype.CarbonWorld => Loc.T("Graphite-black ground, tar plains and bright diamond outcrops. Very rare."),
        PlanetArchetype.IronWorld => Loc.T("A dense metal-cored world, like Mercury but more so. Very rare."),
        PlanetArchetype.ChthonianCore => Loc.T("The scorched bare core of a hot giant that lost its gas. Very rare."),
        _ => Loc.T("A warm, inflated giant of very low density."),
    };

    /// <summary>Column heading for a planet archetype, singular or plural.</summary>
    public static string PlanetNoun(PlanetArchetype kind, int count)
    {
        // Any count but exactly 1 takes the plural, so zero reads "Earth-like planets" like a
        // count of 3.
        bool many = count != 1;
        // Describe only calls this with a count of 1 and adds a plural 's' itself. Any archetype
        // not listed falls to "puffy giant".
        return kind switch
        {
            PlanetArchetype.Temperate => many ? Loc.T("Earth-like planets") : Loc.T("Earth-like planet"),
            PlanetArchetype.OceanWorld => many ? Loc.T("ocean worlds") : Loc.T("ocean world"),
            PlanetArchetype.SuperEarth => many ? Loc.T("super-Earths") : Loc.T("super-Earth"),
            PlanetArchetype.Desert => many ? Loc.T("desert planets") : Loc.T("desert planet"),
            PlanetArchetype.Greenhouse => many ? Loc.T("Venus-like planets") : Loc.T("Venus-like planet"),
            PlanetArchetype.IceWorld => many ? Loc.T("ice worlds") : Loc.T("ice world"),
            PlanetArchetype.LavaWorld => many ? Loc.T("lava worlds") : Loc.T("lava world"),
            PlanetArchetype.HotRock => many ? Loc.T("scorched rocks") : Loc.T("scorched rock"),
            PlanetArchetype.WarmGiant => many ? Loc.T("Jupiter-like giants") : Loc.T("Jupiter-like giant"),
            PlanetArchetype.ColdGiant => many ? Loc.T("Saturn-like giants") : Loc.T("Saturn-like giant"),
            PlanetArchetype.IceGiant => many ? Loc.T("ice giants") : Loc.T("ice giant"),
            PlanetArchetype.MiniNeptune => many ? Loc.T("mini-Neptunes") : Loc.T("mini-Neptune"),
            PlanetArchetype.HotJupiter => many ? Loc.T("hot Jupiters") : Loc.T("hot Jupiter"),
            PlanetArchetype.CarbonWorld => many ? Loc.T("carbon worlds") : Loc.T("carbon world"),
            PlanetArchetype.IronWorld => many ? Loc.T("iron-core worlds") : Loc.T("iron-core world"),
            PlanetArchetype.ChthonianCore => many ? Loc.T("stripped cores") : Loc.T("stripped core"),
            _ => many ? Loc.T("puffy giants") : Loc.T("puffy giant"),
        };
    }

    /// <summary>How many a column means, spoken: "3+" or "Any".</summary>
    public static string CountLabel(int minimum)
        => minimum > 0 ? minimum.ToString(CultureInfo.InvariantCulture) + "+" : Loc.T("Any");

    /// <summary>A radius as the range card shows it: "250 ly" or "20k ly".</summary>
    public static string RadiusLabel(double lightYears)
        => lightYears >= 1000
            ? Loc.F<string>("{0}k ly", (lightYears / 1000).ToString("0.#", CultureInfo.InvariantCulture))
            : lightYears.ToString("0", CultureInfo.InvariantCulture) + " ly";

    /// <summary>The star column's ticks, spoken.</summary>
    public static string StarSummary(SystemQuery query)
    {
        // Each part is an independent clause, joined by commas at the end; with no ticks and no
        // count limits the column reads "Any".
        var parts = new List<string>();

        var kinds = new List<string>();
        // Labels come out in StarKinds order, so ticking K then G still reads "G, K".
        foreach (var k in SystemQuery.StarKinds)
            if ((query.StarMask & SystemQuery.StarBit(k)) != 0) kinds.Add(StarLabel(k));
        // Up to three ticked kinds are listed by label; four or more collapse to a count, e.g.
        // five ticks give "5 types".
        if (kinds.Count > 0)
            parts.Add(kinds.Count <= 3 ? string.Join(", ", kinds) : Loc.F<int>("{0} types", kinds.Count));

        // MaxStars of 1 takes priority, so the minimum is not shown in that case; MinStars of 2
        // reads "2+ stars", and MinStars of 1 or 0 adds nothing.
        if (query.MaxStars == 1) parts.Add(Loc.T("single"));
        else if (query.MinStars > 1) parts.Add(Loc.F<string>("{0}+ stars", query.MinStars.ToString(CultureInfo.InvariantCulture)));

        if (query.DysonSwarm) parts.Add(Loc.T("Dyson swarm"));

        return parts.Count == 0 ? Loc.T("Any") : string.Join(", ", parts);
    }

    /// <summary>The planet column's ticks, spoken.</summary>
    public static string PlanetSummary(SystemQuery query)
    {
        // PlanetPresence.None overrides every other planet setting, which is then ignored here and
        // in Describe.
        if (query.Planets == PlanetPresence.None) return Loc.T("Barren");

        var parts = new List<string>();
        // A minimum of 3 reads "3+"; zero adds nothing.
        if (query.MinPlanets > 0) parts.Add(query.MinPlanets.ToString(CultureInfo.InvariantCulture) + "+");

        var types = new List<string>();
        foreach (var k in SystemQuery.PlanetKinds)
            if ((query.PlanetMask & SystemQuery.PlanetBit(k)) != 0) types.Add(PlanetLabel(k));
        // The gas shortcut needs the mask to equal GasWorldsMask exactly; any extra or missing bit
        // falls through to the list. Up to two kinds are named; three or more read e.g. "3 kinds".
        if (query.PlanetMask == SystemQuery.GasWorldsMask) parts.Add(Loc.T("Gas planets"));
        else if (types.Count > 0) parts.Add(types.Count <= 2 ? string.Join(", ", types) : Loc.F<int>("{0} kinds", types.Count));

        if (query.HabitableZone) parts.Add(Loc.T("habitable-zone planet"));
        if (query.Ringed) parts.Add(Loc.T("ringed"));
        if (query.Ecumenopolis) parts.Add(Loc.T("city planet"));
        // Size and gravity are only flagged by word here; which sizes or gravities are ticked
        // shows only in Describe.
        if (query.PlanetSizeMask != 0) parts.Add(Loc.T("size"));
        if (query.PlanetGravityMask != 0) parts.Add(Loc.T("gravity"));
        if (query.PlanetLiquid) parts.Add(Loc.T("liquid"));

        // With nothing else to say, PlanetPresence.Has still reads "Has planets" instead of "Any".
        return parts.Count == 0 ? query.Planets == PlanetPresence.Has ? Loc.T("Has planets") : Loc.T("Any") : string.Join(", ", parts);
    }

    /// <summary>The moon column's ticks, spoken.</summary>
    public static string MoonSummary(SystemQuery query)
    {
        var parts = new List<string>();
        // Same "N+" form as the planet column.
        if (query.MinMoons > 0) parts.Add(query.MinMoons.ToString(CultureInfo.InvariantCulture) + "+");

        var kinds = new List<string>();
        foreach (var k in MoonKinds.All)
            if ((query.MoonMask & MoonKinds.Bit(k)) != 0) kinds.Add(MoonKinds.Label(k));
        // Moons are stricter than planets: one kind is named, two or more already collapse to "N
        // kinds".
        if (kinds.Count > 0)
            parts.Add(kinds.Count == 1 ? kinds[0] : Loc.F<int>("{0} kinds", kinds.Count));

        if (query.MoonHabitableZone) parts.Add(Loc.T("habitable zone"));
        if (query.MoonSizeMask != 0) parts.Add(Loc.T("size"));
        if (query.MoonGravityMask != 0) parts.Add(Loc.T("gravity"));
        if (query.MoonLiquid) parts.Add(Loc.T("liquid"));

        // Unlike the planet column, there is no presence setting, so an empty list always reads
        // "Any".
        return parts.Count == 0 ? Loc.T("Any") : string.Join(", ", parts);
    }

    /// <summary>
    /// The whole question as one sentence:
    /// "G-type star or K-type star, with 3 or more habitable-zone
    /// Earth-like planets."
    /// </summary>
    public static string Describe(SystemQuery query)
    {
        // Built in a fixed order: star kinds, star count, Dyson swarm, then planet and moon
        // clauses, each after a comma.
        var q = new StringBuilder();

        // Stars first: everything else hangs off them.
        var stars = new List<string>();
        foreach (var k in SystemQuery.StarKinds)
            if ((query.StarMask & SystemQuery.StarBit(k)) != 0) stars.Add(StarPhrase(k));

        // With G and K ticked this gives "G-type star or K-type star"; with nothing ticked, "Any
        // star".
        q.Append(stars.Count == 0 ? Loc.T("Any star") : Join(stars));

        // MaxStars of 1 wins as in StarSummary; 2 is spelled out as "two or more stars", while 3
        // and up use digits, e.g. ", 4 or more stars".
        if (query.MaxStars == 1) q.Append(Loc.T(", a single star"));
        else if (query.MinStars == 2) q.Append(Loc.T(", two or more stars"));
        else if (query.MinStars > 2) q.Append(Loc.F<string>(", {0} or more stars", query.MinStars.ToString(CultureInfo.InvariantCulture)));

        if (query.DysonSwarm) q.Append(Loc.T(", wearing a Dyson swarm"));

        var sentence = new StringBuilder(q.ToString());
        // Records whether a planet clause was written, which decides the word that opens the moon
        // clause.
        bool first = false;

        // Returns early with its own full stop, so moon conditions are not described for a barren
        // query.
        if (query.Planets == PlanetPresence.None)
            return sentence.Append(Loc.T(", with no planets.")).ToString();

        // The planet clause is written if planets are required, a minimum is set, or any planet
        // condition holds; otherwise the sentence goes straight to moons.
        if (query.Planets == PlanetPresence.Has || query.MinPlanets > 0 || query.HasPlanetConditions)
        {
            // The kinds it may be.
            var kindNames = new List<string>();
            // As in PlanetSummary, the exact GasWorldsMask reads as one "gas planet" noun;
            // otherwise each ticked archetype adds its singular noun.
            if (query.PlanetMask == SystemQuery.GasWorldsMask)
                kindNames.Add(Loc.T("gas planet"));
            else foreach (var k in SystemQuery.PlanetKinds)
                if ((query.PlanetMask & SystemQuery.PlanetBit(k)) != 0) kindNames.Add(PlanetNoun(k, 1));

            sentence.Append(Loc.T(", with "));
            first = true;

            // several decides both the "N or more " prefix and the plural 's' at the end of the
            // clause.
            bool several = query.EffectiveMinPlanets > 1;
            // Any of these adds a word before the noun, so the article no longer sits next to the
            // kind name.
            bool hasExtra = query.HabitableZone || query.Ringed || query.Ecumenopolis ||
                            query.PlanetLiquid || query.PlanetSizeMask != 0 ||
                            query.PlanetGravityMask != 0;
            // "an" is used only when the first kind starts with a vowel and no adjective comes
            // between, giving "an ocean world" but "a ringed ocean world". A count replaces the
            // article entirely.
            if (several) sentence.Append(Loc.F<string>("{0} or more ", query.EffectiveMinPlanets.ToString(CultureInfo.InvariantCulture)));
            else sentence.Append(kindNames.Count >= 1 && StartsWithVowel(kindNames[0]) && !hasExtra ? Loc.T("an ") : Loc.T("a "));

            // Adjectives always appear in this order, whatever order they were set in.
            if (query.HabitableZone) sentence.Append(Loc.T("habitable-zone "));
            if (query.Ringed) sentence.Append(Loc.T("ringed "));
            if (query.Ecumenopolis) sentence.Append(Loc.T("city-covered "));
            if (query.PlanetLiquid) sentence.Append(Loc.T("liquid-surface "));

            // Each ticked gravity adds its lowercased label plus "-gravity", so a label "Low"
            // would become "low-gravity ".
            foreach (var g in BodyGravities.All)
                if ((query.PlanetGravityMask & BodyGravities.Bit(g)) != 0)
                    sentence.Append(Loc.F<string>("{0}-gravity ", BodyGravities.Label(g).ToLowerInvariant()));

            // Sizes follow gravities, lowercased, each with a trailing space before the noun.
            foreach (var size in BodySizes.PlanetSizes)
                if ((query.PlanetSizeMask & BodySizes.Bit(size)) != 0)
                    sentence.Append(BodySizes.PlanetLabel(size).ToLowerInvariant()).Append(' ');

            // With no kind ticked the noun is just "planet"; kinds are joined with "or".
            sentence.Append(kindNames.Count == 0 ? Loc.T("planet") : Join(kindNames));
            // The 's' is added once after the joined nouns, so only the last noun carries it: a
            // minimum of 3 with only Temperate ticked ends in "Earth-like planets".
            if (several) sentence.Append('s');
        }

        // The moon clause is independent of the planet clause and can follow the star phrase
        // directly.
        if (query.HasMoonConditions)
        {
            var kindNames = new List<string>();
            // The exact AirMask reads as "moon with air"; any other mask lists each ticked moon
            // kind's singular noun.
            if (query.MoonMask == MoonKinds.AirMask) kindNames.Add(Loc.T("moon with air"));
            else foreach (var k in MoonKinds.All)
                if ((query.MoonMask & MoonKinds.Bit(k)) != 0) kindNames.Add(MoonKinds.Noun(k, 1));

            // After a planet clause this reads ", holding a moon", otherwise ", with a moon".
            sentence.Append(", ").Append(first ? Loc.T("holding ") : Loc.T("with "));
            bool several = query.EffectiveMinMoons > 1;
            // Moons never take "an"; one moon reads "a ", a minimum of 2 or more reads e.g. "2 or
            // more ".
            sentence.Append(!several ? Loc.T("a ") : Loc.F<string>("{0} or more ", query.EffectiveMinMoons.ToString(CultureInfo.InvariantCulture)));

            // Moon adjectives put liquid before habitable zone, the reverse of the planet clause.
            if (query.MoonLiquid) sentence.Append(Loc.T("liquid-surface "));
            if (query.MoonHabitableZone) sentence.Append(Loc.T("habitable-zone "));

            // Gravity then size, as in the planet clause, but with moon size labels.
            foreach (var g in BodyGravities.All)
                if ((query.MoonGravityMask & BodyGravities.Bit(g)) != 0)
                    sentence.Append(Loc.F<string>("{0}-gravity ", BodyGravities.Label(g).ToLowerInvariant()));

            foreach (var size in BodySizes.MoonSizes)
                if ((query.MoonSizeMask & BodySizes.Bit(size)) != 0)
                    sentence.Append(BodySizes.MoonLabel(size).ToLowerInvariant()).Append(' ');

            // Plural handling matches the planet clause: a single 's' after the joined nouns.
            sentence.Append(kindNames.Count == 0 ? Loc.T("moon") : Join(kindNames));
            if (several) sentence.Append('s');
        }

        // Every sentence except the barren one gets its full stop here.
        return sentence.Append('.').ToString();
    }

    /// <summary>
    /// Checks only the first character, in either case; an empty string returns false.
    /// </summary>
    private static bool StartsWithVowel(string text) => text.Length > 0 && "aeiouAEIOU".Contains(text[0]);

    /// <summary>
    /// One item is returned as is, two become "X or Y", three or more "X, Y, or Z". Callers pass
    /// only non-empty lists; an empty list reaches the last arm, where GetRange(0, -1) throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Join(List<string> parts, string conjunction = "or") => parts.Count switch
    {
        1 => parts[0],
        2 => Loc.F<string, string>("{0} or {1}", parts[0], parts[1]),
        _ => string.Join(", ", parts.GetRange(0, parts.Count - 1)) + Loc.F<string>(", or {0}", parts[^1]),
    };
}
