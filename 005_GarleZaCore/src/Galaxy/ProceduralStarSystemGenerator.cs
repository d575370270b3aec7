/*
 * Builds a star system's list of body definitions deterministically from its definition and seed,
 * with a small memo cache in front. BuildCatalog hands off to ComposeValid, which runs Compose,
 * lets the rare-world pass replace the result when validation accepts it, and otherwise falls back
 * to a composition without extras. Compose picks a branch by stellar class and component count: a
 * lone black hole, a pulsar with occasional planets, a single star with planets and minor bodies,
 * or ComposeMultiple, which lays out member stars and then fits planet zones around members or the
 * inner pair. AddPlanets is the shared placement loop: it draws an architecture, orders slots,
 * Hill-spaces and stabilises each orbit, then classifies and dresses each planet and adds its
 * moons. The draws made here come from StableRandom streams seeded from the system seed or hashed
 * body ids, so the same inputs replay the same draws.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Generates a star system's body catalog from its seed alone: stars, planets, moons, rings
/// and minor bodies, for single, pulsar, black hole and multiple-star systems.
/// </summary>
public static class ProceduralStarSystemGenerator
{
    /// <summary>
    /// Meters per astronomical unit; orbits are worked out in AU and multiplied by this only when
    /// BodyOrbitDef values are built.
    /// </summary>
    private const double Au = 149_597_870_700;
    /// <summary>
    /// Meters per light year; with Au it turns the stellar sphere-of-influence radius from light
    /// years into AU.
    /// </summary>
    private const double LightYearMeters = 9.4607304725808e15;
    /// <summary>
    /// Slot limit around a single star or the primary of a multiple system; companions and
    /// circumbinary zones use the smaller limits below.
    /// </summary>
    private const int MaximumPlanets = 8;
    /// <summary>
    /// Radius in meters a gas-rich planet must reach to get the "gas giant" kind instead of
    /// "planet".
    /// </summary>
    private const double GasGiantKindMinimumRadius = 2.5484e7;
    /// <summary>
    /// With RockyMaximumRadius, decides gas richness for known planets without an authored
    /// archetype: a body larger than the radius or less dense than this counts as gas-rich.
    /// </summary>
    private const double RockyMinimumBulkDensity = 3000;
    private const double RockyMaximumRadius = 2.3e7;
    /// <summary>
    /// Shortest allowed orbital period; InnermostOrbitAu turns it into an orbit through Kepler's
    /// third law.
    /// </summary>
    private const double MinimumPeriodDays = 1.5;
    private const double DaysPerYear = 365.25;
    /// <summary>
    /// XORed into the seed so the architecture stream differs from the per-planet stream built on
    /// the same seed.
    /// </summary>
    private const ulong ArchitectureSalt = 0xA409_3822_299F_31D0;
    /// <summary>
    /// Escape speed, m/s, at which a world under Earth's insolation just holds an atmosphere.
    /// </summary>
    private const double ShorelineEscapeSpeed = 6000;
    /// <summary>
    /// With the two constants below, this feeds RocheLimit: the coefficient times the safety
    /// factor, 2.44 × 1.5 = 3.66, multiplies the stellar radius.
    /// </summary>
    private const double RocheCoefficient = 2.44;
    private const double RocheReferenceDensity = 1e3;
    private const double RocheSafetyFactor = 1.5;
    /// <summary>
    /// Snow line for one solar mass; SnowLine scales it linearly, so a 2-solar-mass host has its
    /// snow line at 5.4 AU.
    /// </summary>
    private const double SnowLineAu = 2.7;
    /// <summary>
    /// Earth's equilibrium temperature, K, scaled by luminosity and orbit to find frozen orbits.
    /// </summary>
    private const double EarthEquilibriumTemperatureK = 278.6;
    /// <summary>
    /// An orbit whose equilibrium temperature falls below this counts as frozen in Frozen.
    /// </summary>
    private const double FrostMaximumTemperatureK = 140;
    /// <summary>
    /// Lower end of the clamp range in ProgenitorMassSolar; the next constant is the upper end.
    /// </summary>
    private const double ProgenitorMinimumMassSolar = 0.85;
    private const double ProgenitorMaximumMassSolar = 8;
    /// <summary>
    /// InnermostOrbitAu never lets an orbit come closer than this many stellar radii, whatever the
    /// Roche limit gives.
    /// </summary>
    private const double MinimumOrbitStellarRadii = 3;
    private const double GiantInnermostOrbitAu = 0.5;
    private const double WhiteDwarfInnermostOrbitAu = 1.5;
    private const double WhiteDwarfInnermostMassExponent = 1.2;
    /// <summary>
    /// In a bounded region the first non-giant orbit is pulled in to at most this fraction of the
    /// region's outer edge.
    /// </summary>
    private const double BoundedBandStartFraction = 0.3;
    /// <summary>
    /// Fraction of the critical satellite-stability distance used as the outer edge of a planet
    /// zone around one member of a multiple system.
    /// </summary>
    private const double SatelliteZoneSafety = 0.7;
    /// <summary>
    /// Circumbinary planets start at this multiple of the critical stability distance around the
    /// inner pair.
    /// </summary>
    private const double CircumbinarySafety = 1.3;
    /// <summary>
    /// A member needs a zone at least this many times its minimum orbit before it hosts its own
    /// planets.
    /// </summary>
    private const double MinimumZoneFirstOrbits = 1.5;
    private const double CompanionPlanetChance = 0.5;
    /// <summary>
    /// Fraction of a sphere of influence, or of the gap before one, kept as a usable planet zone.
    /// </summary>
    private const double SphereClearance = 0.8;
    private const int CircumbinaryMaximumPlanets = 4;
    private const int CompanionMaximumPlanets = 3;
    /// <summary>
    /// Fraction of the stellar sphere-of-influence radius that an apoapsis may reach in the single
    /// and pulsar branches and that caps the shared zone of a multiple system.
    /// </summary>
    private const double StellarSoiOrbitFraction = 0.05;
    /// <summary>
    /// One letter per component, so the component arrays may hold at most five stars.
    /// </summary>
    private const string ComponentSuffixes = "ABCDE";
    private const double IsolatedBlackHoleAccretion = 0;
    private const double PulsarPlanetChance = 0.04;
    private const int PulsarMaximumPlanets = 3;
    private const ulong PulsarPlanetSalt = 0x1F83_D9AB_FB41_BD6B;
    /// <summary>
    /// Once the cache holds this many entries it is emptied wholesale, not trimmed one by one.
    /// </summary>
    private const int CatalogCacheCapacity = 32;
    /// <summary>
    /// Rounds AddPlanets spends pulling each planet clear of its inner neighbour before giving up.
    /// </summary>
    private const int StabilityPasses = 4;
    /// <summary>
    /// Mass of the probe world WideCandidateAu uses to test the next free orbit.
    /// </summary>
    private const double EarthMassSolar = 3.003e-6;
    /// <summary>
    /// Known giants closer than this, scaled by the cube root of the host mass, get no procedural
    /// moons.
    /// </summary>
    private const double KnownMoonMinimumAu = 0.5;
    private const double GravitationalConstant = 6.6743e-11;
    private const double SolarSurfaceTemperatureK = 5772;

    /// <summary>
    /// Returns the finished catalog; a repeat request for the same definition under the same
    /// deep-sky catalog is answered from the cache.
    /// </summary>
    public static IReadOnlyList<BodyDef> BuildCatalog(StarSystemDef star)
    {
        // Null input throws before any cache lookup or composition.
        ArgumentNullException.ThrowIfNull(star);
        if (GenerationTags.Collecting || RareWorlds.OverrideActive)
            return ComposeValid(star);
        // Both paths run the same pure composition, so the cache is only a memo; it is
        // bypassed while tags are collected or rare worlds are overridden.
        var key = (star, DeepSkyCatalog.Current);
        // Lookup and store take the lock separately and the composition in between runs unlocked;
        // two callers can build the same system at once, and the later store replaces the earlier.
        lock (CatalogCache)
            if (CatalogCache.TryGetValue(key, out var cached))
                return cached;
        // Copied into an array; every later cache hit hands out this same array instance.
        var built = ComposeValid(star).ToArray();
        lock (CatalogCache)
        {
            // With 32 entries present, the next new system clears all of them before being stored.
            if (CatalogCache.Count >= CatalogCacheCapacity)
                CatalogCache.Clear();
            CatalogCache[key] = built;
        }
        return built;
    }

    /// <summary>
    /// Composes the system and applies rare worlds. The rare-world catalog is taken only if
    /// validation accepts it, then the plain composition if it is valid; otherwise the system
    /// is composed again without companions and extras.
    /// </summary>
    private static List<BodyDef> ComposeValid(StarSystemDef star)
    {
        // The first pass keeps companions and extras; RareWorlds.Apply hands back the very same
        // list when it authors nothing, which the reference check below detects.
        List<BodyDef> catalog = Compose(star, true);
        List<BodyDef> rare = RareWorlds.Apply(star, catalog);
        if (!ReferenceEquals(rare, catalog) && BodyCatalogValidation.FindIssue(rare) is null)
            return rare;
        // Nothing authored, or an authored catalog the validation refuses, keeps what
        // the generator composed.
        if (BodyCatalogValidation.FindIssue(catalog) is null)
            return catalog;
        // The stripped-down fallback is returned without a further validation check.
        return Compose(star, false);
    }

    /// <summary>
    /// Builds one candidate catalog; extras false forces a single star, skips minor bodies and,
    /// through the moons argument, drops moons and rings.
    /// </summary>
    internal static List<BodyDef> Compose(StarSystemDef star, bool extras)
    {
        // The variety scope lasts until Compose returns, covering every planet built in this call.
        using var _ = PlanetLooks.BeginVariety();
        // Without extras a multiple system composes as a single star; with extras the count is
        // held to 1–5, matching the five suffix letters.
        int componentCount = extras ? Math.Clamp(star.ComponentCount, 1, 5) : 1;
        double soiLightYears = StellarSoiBoundary.RadiusLightYears(star);
        // Example: a 1-light-year sphere of influence gives 0.05 × 63,241 ≈ 3,162 AU as the
        // farthest apoapsis.
        double orbitCapAu = StellarSoiOrbitFraction * soiLightYears * LightYearMeters / Au;
        // A black hole yields just its own body with zero accretion and nothing orbiting it,
        // whatever the component count.
        if (star.Star.Class == StellarClass.BlackHole)
            return [BlackHolePhysics.Body(StarSystemBodyIds.Star(star.Id), star.Name, star.Star.MassSolar, IsolatedBlackHoleAccretion)];
        if (componentCount == 1 && star.Star.Class == StellarClass.NeutronStar)
        {
            string pulsarStar = StarSystemBodyIds.Star(star.Id);
            List<BodyDef> pulsarDefinitions = [StarBodyFactory.Build(pulsarStar, star.Name, star.Star, null, null, false)];
            // Minimum count 1 means a pulsar that wins the draw gets at least one slot, up to
            // three; a pulsar never gets minor bodies.
            if (HasPulsarPlanets(star.Seed))
                AddPlanets(pulsarDefinitions, star.Id, pulsarStar, star.Name, star.Star, star.Seed, 0, double.PositiveInfinity, 1, PulsarMaximumPlanets, 1, 0, extras, orbitCapAu);
            return pulsarDefinitions;
        }
        if (componentCount == 1)
        {
            string single = StarSystemBodyIds.Star(star.Id);
            List<BodyDef> definitions = [StarBodyFactory.Build(single, star.Name, star.Star, null, null, false)];
            // Minimum count 0, so a single star can end up planetless.
            AddPlanets(definitions, star.Id, single, star.Name, star.Star, star.Seed, 0, double.PositiveInfinity, 0, MaximumPlanets, 1, 0, extras, orbitCapAu);
            if (extras)
                AddMinorBodies(definitions, star.Id, single, star.Name, star.Star, star.Seed, 0, orbitCapAu);
            return definitions;
        }

        // Reached only with two or more components; member hosts there always get moons and minor
        // bodies.
        return ComposeMultiple(star, componentCount, soiLightYears, orbitCapAu);
    }

    /// <summary>
    /// Whether a pulsar keeps orbiting planets: a small fixed chance, drawn from its own
    /// salted stream of the seed so it does not move with any other part of the build.
    /// </summary>
    internal static bool HasPulsarPlanets(ulong seed)
        => new StableRandom(seed ^ PulsarPlanetSalt).NextDouble() < PulsarPlanetChance;

    /// <summary>
    /// Lays out the stars first, then planet zones. The root entry under the system star id holds
    /// the inner pair as a binary, and outer companions orbit that root. Planets then go either
    /// around each inner member or around the pair as one host, and finally around outer companions
    /// that pass their own zone and chance checks.
    /// </summary>
    private static List<BodyDef> ComposeMultiple(StarSystemDef star, int count, double soiLightYears, double orbitCapAu)
    {
        // companions[0] is the primary's partner in the inner pair; the code below indexes it, so
        // the plan must hold at least one companion.
        IReadOnlyList<StellarMultiplicity.Companion> companions = StellarMultiplicity.Plan(star.Star, count, star.Seed, soiLightYears);
        string systemStar = StarSystemBodyIds.Star(star.Id);
        // Index 0 is the primary and index i + 1 is companions[i]; the length must stay within the
        // five suffix letters.
        string[] ids = new string[companions.Count + 1];
        string[] names = new string[companions.Count + 1];
        StellarParameters[] memberStars = new StellarParameters[companions.Count + 1];
        memberStars[0] = star.Star;
        for (int i = 0; i < ids.Length; i++)
        {
            // Example: suffix 'A' gives a body id built from "a" and the name "<system name> A".
            ids[i] = StarSystemBodyIds.Body(star.Id, ComponentSuffixes[i].ToString().ToLowerInvariant());
            names[i] = star.Name + " " + ComponentSuffixes[i];
            if (i > 0)
                memberStars[i] = companions[i - 1].Star;
        }

        StellarMultiplicity.Companion inner = companions[0];
        List<BodyDef> definitions =
        [
            new BodyDef
            {
                Id = systemStar,
                Name = star.Name,
                Binary = new BodyBinaryDef(ids[0], ids[1], OrbitOf(inner))
            },
            StarBodyFactory.Build(ids[0], names[0], memberStars[0], systemStar, null, true),
            StarBodyFactory.Build(ids[1], names[1], memberStars[1], systemStar, null, true)
        ];
        for (int i = 1; i < companions.Count; i++)
            definitions.Add(StarBodyFactory.Build(ids[i + 1], names[i + 1], memberStars[i + 1], systemStar, OrbitOf(companions[i]), false));

        // Id lookup that PairEnvelope needs to resolve the two members of the binary.
        Dictionary<string, BodyDef> byId = new(definitions.Count, StringComparer.Ordinal);
        foreach (var definition in definitions)
            byId[definition.Id] = definition;
        // The inner pair's envelope bounds the reach of each outer companion's sphere of influence.
        double pairEnvelope = SolarSystem.PairEnvelope(definitions[0].Binary.Value, byId) / Au;
        double innerMu = StellarConstants.StarMu(memberStars[0].MassSolar);
        double companionMu = StellarConstants.StarMu(memberStars[1].MassSolar);
        // Slot 0 stays zero; only outer companions, from index 1, get a cap.
        double[] reciprocalCaps = new double[companions.Count];
        for (int i = 1; i < companions.Count; i++)
        {
            StellarMultiplicity.Companion companion = companions[i];
            // Example: a companion at 100 AU whose mass parameter is one eighth of the pair's
            // gives 0.125^0.4 ≈ 0.435, so 43.5 AU before the cap from its periapsis and the pair
            // envelope.
            double reciprocalOrbit = companion.SemiMajorAxisAu
                * DeterministicMath.Pow(StellarConstants.StarMu(companion.Star.MassSolar) / (innerMu + companionMu), 0.4);
            reciprocalCaps[i] = Math.Min(reciprocalOrbit, SolarSystem.CircumbinarySoiCap(companion.SemiMajorAxisAu * (1 - companion.Eccentricity) * Au, pairEnvelope * Au) / Au);
        }

        // Holds the inner pair's total mass in solar masses; every mass fraction below divides by
        // it.
        double reducedMass = memberStars[0].MassSolar + memberStars[1].MassSolar;
        double sharedZoneOuter = orbitCapAu;
        // Only the nearest outer companion trims the zone shared by the inner members and the
        // circumbinary band.
        if (companions.Count > 1)
        {
            StellarMultiplicity.Companion tertiary = companions[1];
            double mu = tertiary.Star.MassSolar / (reducedMass + tertiary.Star.MassSolar);
            sharedZoneOuter = Math.Min(sharedZoneOuter, SatelliteZoneSafety * tertiary.SemiMajorAxisAu * CircumbinaryStability.SatelliteCriticalRatio(tertiary.Eccentricity, mu));
            // Example: a tertiary at 200 AU with eccentricity 0.25 has periapsis 150 AU; with a 50
            // AU cap the zone may reach 0.8 × 100 = 80 AU.
            sharedZoneOuter = Math.Min(sharedZoneOuter, SphereClearance * (tertiary.SemiMajorAxisAu * (1 - tertiary.Eccentricity) - reciprocalCaps[1]));
        }

        // Planet indices start at 1 and keep counting across every host in the system, so planet
        // ids stay distinct; each AddPlanets call adds what it placed.
        int completedFirstIndex = 1;
        double mu1 = memberStars[1].MassSolar / reducedMass;
        BodyOrbitDef inner0 = OrbitOf(companions[0]);
        // The primary's zone is the tighter of its satellite-stability limit and 80% of its sphere
        // of influence within the pair.
        double inner0Bound = SatelliteZoneSafety * companions[0].SemiMajorAxisAu * CircumbinaryStability.SatelliteCriticalRatio(companions[0].Eccentricity, mu1);
        double inner0Soi = SphereClearance * SolarSystem.BinaryMemberSoi(innerMu, companionMu, inner0) / Au;
        double bound0 = Math.Min(inner0Bound, inner0Soi);
        // A single stream decides every companion's planet chance; a draw is taken only after that
        // companion's bound check passes, so the geometry decides which later draws each companion
        // sees.
        var random = new StableRandom(star.Seed * 0xD6E8_FEB8_6659_FD93 + 1);
        // A wide enough zone lets planets circle each inner member separately; otherwise the pair
        // is treated as one host with a circumbinary band.
        if (bound0 >= MinimumZoneAu(memberStars[0]))
        {
            // Member planets are seeded from a hash of the member's id, not from the system seed.
            ulong seed = GalacticCatalog.StableHash(ids[0]);
            // firstLetter 0 makes each host letter its planets from "b" under its own name, while
            // the index keeps counting.
            completedFirstIndex += AddPlanets(definitions, star.Id, ids[0], names[0], memberStars[0], seed, 0, Math.Min(bound0, sharedZoneOuter), 0, MaximumPlanets, completedFirstIndex, 0, true, double.PositiveInfinity);
            // Belts take the system name but hang off the primary and stay inside the same zone.
            AddMinorBodies(definitions, star.Id, ids[0], star.Name, memberStars[0], seed, 0, Math.Min(bound0, sharedZoneOuter));
            // The partner's bound uses the complementary mass fraction, 1 − mu1.
            double innerCompanionBound = SatelliteZoneSafety * companions[0].SemiMajorAxisAu * CircumbinaryStability.SatelliteCriticalRatio(companions[0].Eccentricity, 1 - mu1);
            double companionSoi = SphereClearance * SolarSystem.BinaryMemberSoi(companionMu, innerMu, inner0) / Au;
            double bound = Math.Min(innerCompanionBound, companionSoi);
            // At most three planets, seeded from the partner's id hash; the zone check runs before
            // the chance is drawn.
            if (bound >= MinimumZoneAu(memberStars[1]) && random.NextDouble() < CompanionPlanetChance)
                completedFirstIndex += AddPlanets(definitions, star.Id, ids[1], names[1], memberStars[1], GalacticCatalog.StableHash(ids[1]), 0, Math.Min(bound, sharedZoneOuter), 0, CompanionMaximumPlanets, completedFirstIndex, 0, true, double.PositiveInfinity);
        }
        else
        {
            // Circumbinary stability uses the lighter member's share of the pair mass.
            double lowerMu = Math.Min(memberStars[0].MassSolar, memberStars[1].MassSolar) / reducedMass;
            double circumbinaryOrbit = CircumbinarySafety * companions[0].SemiMajorAxisAu * CircumbinaryStability.CriticalRatio(companions[0].Eccentricity, lowerMu);
            // The combined host sums mass and luminosity, so snow line, habitable zone and
            // equilibrium temperatures see both stars.
            StellarParameters combined = CombinedHost(memberStars[0], memberStars[1]);
            // When the stable circumbinary orbit already lies beyond the shared edge, the pair
            // gets neither planets nor belts.
            if (circumbinaryOrbit < sharedZoneOuter)
            {
                completedFirstIndex += AddPlanets(definitions, star.Id, systemStar, star.Name, combined, star.Seed, circumbinaryOrbit, sharedZoneOuter, 1, CircumbinaryMaximumPlanets, completedFirstIndex, 0, true, double.PositiveInfinity);
                AddMinorBodies(definitions, star.Id, systemStar, star.Name, combined, star.Seed, circumbinaryOrbit, sharedZoneOuter);
            }
        }

        // Mass interior to each outer companion, starting with the inner pair.
        double mu01 = reducedMass;
        for (int i = 1; i < companions.Count; i++)
        {
            StellarMultiplicity.Companion companion = companions[i];
            double localBound = SatelliteZoneSafety * companion.SemiMajorAxisAu * CircumbinaryStability.SatelliteCriticalRatio(companion.Eccentricity, mu01 / (mu01 + companion.Star.MassSolar));
            double innerNose = SphereClearance * reciprocalCaps[i];
            double bound = Math.Min(localBound, innerNose);
            // Added before the skip below, so a companion without planets still counts as interior
            // mass for the next one out.
            mu01 += companion.Star.MassSolar;
            // The short-circuit leaves the random stream untouched when the zone is too small.
            if (bound < MinimumZoneAu(companion.Star) || random.NextDouble() >= CompanionPlanetChance)
                continue;
            completedFirstIndex += AddPlanets(definitions, star.Id, ids[i + 1], names[i + 1], companion.Star, GalacticCatalog.StableHash(ids[i + 1]), 0, bound, 0, CompanionMaximumPlanets, completedFirstIndex, 0, true, double.PositiveInfinity);
        }
        return definitions;
    }

    /// <summary>
    /// Example: 10 AU with eccentricity 0.2 gives periapsis 8 AU and apoapsis 12 AU, both in
    /// meters.
    /// </summary>
    private static BodyOrbitDef OrbitOf(StellarMultiplicity.Companion companion)
    {
        double semiMajor = companion.SemiMajorAxisAu * Au;
        return new BodyOrbitDef(
            semiMajor * (1 - companion.Eccentricity),
            semiMajor * (1 + companion.Eccentricity),
            companion.ArgumentOfPeriapsis,
            companion.MeanAnomaly,
            companion.Prograde);
    }

    /// <summary>
    /// The shared-envelope host: both members as one source of heat and reach.
    /// </summary>
    internal static StellarParameters CombinedHost(StellarParameters a, StellarParameters b)
        => a with
        {
            MassSolar = a.MassSolar + b.MassSolar,
            LuminositySolar = a.LuminositySolar + b.LuminositySolar
        };

    /// <summary>
    /// Example: innermost orbit 0.03 AU and orbit scale 1 give 1.5 × max(0.15, 0.03) = 0.225 AU.
    /// </summary>
    private static double MinimumZoneAu(StellarParameters host)
    {
        double orbitScale = 0.15 * PlanetArchitecture.For(host).OrbitScale;
        return MinimumZoneFirstOrbits * Math.Max(orbitScale, InnermostOrbitAu(host));
    }

    internal static double InnermostOrbitAu(StellarParameters host)
    {
        // The tidal floor is the larger of the widened Roche limit and three stellar radii,
        // converted to AU.
        double tidalFloor = Math.Max(RocheLimit(host), MinimumOrbitStellarRadii * StellarConstants.StarRadius(host.RadiusSolar)) / Au;
        // The orbit of the shortest allowed period, by Kepler's third law in years and AU.
        double minimumPeriodYears = MinimumPeriodDays / DaysPerYear;
        // Example: 1.5 days is 0.00411 years; squared and times one solar mass, the cube root is
        // about 0.026 AU.
        double floored = Math.Max(tidalFloor, DeterministicMath.Cbrt(minimumPeriodYears * minimumPeriodYears * Math.Max(host.MassSolar, 0)));
        // Example for a 0.6-solar-mass white dwarf: progenitor 1.39 solar masses, so the floor is
        // 1.5 × 1.39^1.2 ≈ 2.2 AU.
        return host.Class switch
        {
            StellarClass.Giant => Math.Max(floored, GiantInnermostOrbitAu),
            StellarClass.WhiteDwarf => Math.Max(floored, WhiteDwarfInnermostOrbitAu * DeterministicMath.Pow(ProgenitorMassSolar(host), WhiteDwarfInnermostMassExponent)),
            _ => floored
        };
    }

    /// <summary>
    /// Places up to the drawn count of planets around one host and returns how many it placed; the
    /// count can fall short when an apoapsis would leave the allowed region, since the loop then
    /// stops.
    /// </summary>
    internal static int AddPlanets(
        List<BodyDef> defs, string systemId, string hostId, string hostName, StellarParameters host, ulong seed,
        double minimumOrbitAu, double maximumOrbitAu, int minimumCount, int maximumCount,
        int firstIndex, int firstLetter = 0, bool moons = true, double orbitCapAu = double.PositiveInfinity)
    {
        // Per-planet draws; the second stream carries system-wide choices, so how many
        // architecture draws happen never shifts the planet draws.
        var random = new StableRandom(seed);
        var architecture = new StableRandom(seed ^ ArchitectureSalt);
        PlanetArchitecture.Profile profile = PlanetArchitecture.For(host);
        // A finite maximum marks a bounded zone, such as one member's share of a multiple system.
        bool nestedRegion = double.IsFinite(maximumOrbitAu);
        double snowLine = SnowLine(host);
        // May be null; HabitableZone.Place receives it as is.
        HabitableZone.Range? liquidWater = HabitableZone.Of(host);

        int giantCount = PlanetArchitecture.GiantCount(profile, architecture);
        // A hot giant takes the first giant slot; it is never drawn in a bounded region.
        bool hotGiant = giantCount > 0 && !nestedRegion && architecture.NextDouble() < profile.HotJupiterChance / profile.GiantChance;
        bool compact = !hotGiant && architecture.NextDouble() < profile.CompactChance;
        // Example: CompactMinimum 3 and CompactMaximum 5 draw NextInt(3), giving 3 to 5 inner
        // planets.
        int innerCount = compact ? profile.CompactMinimum + architecture.NextInt(profile.CompactMaximum - profile.CompactMinimum + 1) : 0;
        int outerCount = compact
            ? architecture.NextInt(profile.CompactOuterMaximum + 1)
            : Math.Max(0, profile.WideMinimum + architecture.NextInt(profile.WideMaximum - profile.WideMinimum + 1) - giantCount);
        // Example: 2 giants, no inner and 5 outer, with a maximum of 3, give count 3, keeping both
        // giants and one outer.
        int count = Math.Clamp(giantCount + innerCount + outerCount, minimumCount, maximumCount);
        giantCount = Math.Min(giantCount, count);
        innerCount = Math.Min(innerCount, count - giantCount);
        outerCount = count - giantCount - innerCount;
        // Drawn once per host, so every small planet here shares these two biases for its rocky
        // share and its size.
        double shorelinePod = architecture.NextDouble();
        double pod = architecture.NextDouble();
        // The first non-giant orbit: 0.05–0.15 of the orbit scale for compact systems, 0.5–1.5 for
        // wide ones.
        double architectureOrbit = (compact ? GenMath.Lerp(0.05, 0.15, architecture.NextDouble()) : GenMath.Lerp(0.5, 1.5, architecture.NextDouble())) * profile.OrbitScale;
        double[] giantTargets = new double[giantCount];
        for (int i = 0; i < giantCount; i++)
        {
            giantTargets[i] = PlanetArchitecture.GiantTargetAu(profile, snowLine, hotGiant && i == 0, architecture);
        }

        // Sorted so giants are placed from the innermost target outward.
        Array.Sort(giantTargets);
        // A circumbinary band passes its stability edge as minimumOrbitAu, which wins when it lies
        // beyond the host's own floor.
        double innerOrbitAu = Math.Max(minimumOrbitAu, InnermostOrbitAu(host));
        if (nestedRegion)
            architectureOrbit = Math.Min(architectureOrbit, Math.Max(innerOrbitAu, BoundedBandStartFraction * maximumOrbitAu));
        architectureOrbit = Math.Max(architectureOrbit, innerOrbitAu);
        // An apoapsis beyond this ends placement.
        double cappedOrbitLimit = Math.Min(maximumOrbitAu, orbitCapAu);
        double mu = StellarConstants.StarMu(host.MassSolar);
        // A lone planet draws its eccentricity as giants do.
        bool lone = count == 1;
        int completedCount = 0;
        int giantsPlaced = 0;
        double lastAu = 0;
        double lastOrbitEccentricity = 0;
        double lastMass = 0;
        // Slot order: a hot giant first, then every inner slot, then giants whenever their target
        // sits inside the next free Earth-mass orbit or no outer slots are left, otherwise an
        // outer slot.
        for (int completedIndex = 0; completedIndex < count; completedIndex++)
        {
            Slot slot;
            if (hotGiant && completedIndex == 0)
                slot = Slot.Giant;
            else if (innerCount > 0)
                slot = Slot.Inner;
            else if (giantsPlaced < giantCount && (outerCount == 0 || giantTargets[giantsPlaced] <= WideCandidateAu(lastAu, lastMass, host.MassSolar)))
                slot = Slot.Giant;
            else
                slot = Slot.Outer;

            bool isHotGiant = slot == Slot.Giant && hotGiant && giantsPlaced == 0;
            // Spacing draws for HillSpacedAu; inner slots draw tighter spacings than outer ones.
            double candidateAu = slot switch
            {
                Slot.Inner => GenMath.Lerp(12, 24, random.NextDouble()),
                Slot.Giant => GenMath.Lerp(10, 18, random.NextDouble()),
                _ => GenMath.Lerp(18, 40, random.NextDouble())
            };
            double targetAu = slot == Slot.Giant ? giantTargets[giantsPlaced] : 0;
            // The first planet goes to its giant target or the architecture orbit; later ones are
            // spaced from the last, with the last mass standing in until this one's mass is drawn.
            double orderedAu = completedCount == 0
                ? Math.Max(slot == Slot.Giant ? targetAu : architectureOrbit, innerOrbitAu)
                : PlanetArchitecture.HillSpacedAu(lastAu, lastMass, lastMass, host.MassSolar, candidateAu);
            if (slot == Slot.Giant)
                orderedAu = Math.Max(orderedAu, targetAu);

            // Preliminary; it shapes the radius and density draws and is recomputed once the orbit
            // settles.
            bool frozen = orderedAu > snowLine;
            double radius;
            double density;
            bool gasRich;
            if (slot == Slot.Giant)
            {
                // A giant's radius and bulk density are drawn from the giant band.
                (double giantRadius, double giantDensity) = PlanetArchitecture.Giant(isHotGiant, random);
                radius = giantRadius;
                density = giantDensity;
                gasRich = true;
                ++giantsPlaced;
            }
            else
            {
                // A rocky-only profile makes every small planet rocky; otherwise the shared and
                // per-planet rolls are compared with the rocky share.
                bool rockyBody = profile.RockyOnly || PlanetArchitecture.Pod(pod, random.NextDouble()) < profile.RockyShare;
                radius = PlanetArchitecture.SmallRadius(rockyBody, frozen, profile.RockyOnly, shorelinePod, random);
                density = PlanetArchitecture.SmallDensity(rockyBody, frozen, radius, random);
                gasRich = !rockyBody;
                if (slot == Slot.Inner)
                    --innerCount;
                else
                    --outerCount;
            }

            double mass = PlanetArchitecture.MassSolar(radius, density);
            // Spacing is redone with the planet's real mass, and the giant target is enforced
            // again afterwards.
            if (completedCount > 0)
                orderedAu = Math.Max(orderedAu, PlanetArchitecture.HillSpacedAu(lastAu, lastMass, mass, host.MassSolar, candidateAu));
            if (slot == Slot.Giant)
                orderedAu = Math.Max(orderedAu, targetAu);
            // A hot giant keeps its eccentricity below 0.02.
            double orbitalEccentricity = isHotGiant
                ? 0.02 * random.NextDouble()
                : PlanetArchitecture.Eccentricity(slot == Slot.Giant || lone, random);
            // Example: last at 1 AU, e 0.1, Hill term 0.2 AU gives a 1.3 AU floor; a new orbit at
            // 1.2 AU with e 0.2 has periapsis 0.96, so e drops to 0 and the orbit moves to 1.3 AU.
            // The Hill term changes with the new orbit, hence up to four passes.
            for (int pass = 0; completedCount > 0 && pass < StabilityPasses; pass++)
            {
                double hill = PlanetArchitecture.MinimumApproachHillRadii * PlanetArchitecture.MutualHillAu(lastAu, orderedAu, lastMass, mass, host.MassSolar);
                double minimumApoapsis = lastAu * (1 + lastOrbitEccentricity) + hill;
                double minimumPeriapsis = orderedAu * (1 - orbitalEccentricity);
                if (minimumPeriapsis >= minimumApoapsis)
                    break;
                // First lower the eccentricity so the periapsis clears the previous apoapsis,
                // then push the orbit out to keep the mutual Hill separation.
                orbitalEccentricity = Math.Min(orbitalEccentricity, Math.Max(0, 1 - minimumApoapsis / orderedAu));
                orderedAu = Math.Max(orderedAu, minimumApoapsis / (1 - orbitalEccentricity));
            }

            // Keeps the periapsis at or beyond the innermost allowed orbit.
            orbitalEccentricity = Math.Min(orbitalEccentricity, Math.Max(0, 1 - innerOrbitAu / orderedAu));
            double periapsisArgument = random.NextDouble() * Math.PI * 2;
            // A planet whose apoapsis leaves the allowed region ends the system.
            double orderedMaximumOrbitAu = orderedAu * (1 + orbitalEccentricity);
            if (orderedMaximumOrbitAu > cappedOrbitLimit)
                break;

            // Recomputed because spacing and stability may have pushed the orbit past the snow
            // line.
            frozen = orderedAu > snowLine;
            int index = firstIndex + completedCount;
            // Each planet index gets its own seed offset, shared by its rings, looks and moons.
            ulong planetSeed = seed + (ulong)index * 7919UL;
            // Icy needs both: beyond the snow line and colder than the frost temperature.
            bool icy = frozen && Frozen(host, orderedAu);
            double equilibriumK = PlanetClassifier.EquilibriumTemperatureK(host.LuminositySolar, orderedAu);
            double gravity = SurfaceGravityFromDensity(density, radius);
            bool holdsAir = HoldsAir(host.LuminositySolar, orderedAu, gravity, radius);
            // The habitable-zone placement is judged from periapsis to apoapsis, not at the mean
            // orbit.
            PlanetArchetype archetype = PlanetClassifier.Classify(radius, density, gasRich, equilibriumK, frozen, holdsAir, HabitableZone.Place(liquidWater, orderedAu * (1 - orbitalEccentricity), orderedMaximumOrbitAu));
            // The orbit is stored in meters with a random mean anomaly and always prograde; rings
            // exist only when moons are on.
            BodyDef planet = Planet(
                StarSystemBodyIds.Planet(systemId, index),
                PlanetName(hostName, firstLetter + completedCount),
                hostId,
                radius,
                gravity,
                new BodyOrbitDef(orderedAu * Au * (1 - orbitalEccentricity), orderedMaximumOrbitAu * Au, periapsisArgument, random.NextDouble() * Math.PI * 2, true),
                gasRich,
                random,
                planetSeed,
                index,
                archetype,
                density,
                equilibriumK,
                holdsAir,
                moons ? ProceduralMoons.Rings(planetSeed, density, radius, archetype, icy) : null,
                host.TemperatureK);
            defs.Add(planet);
            GenerationTags.Planet(planet.Id, archetype);
            if (moons)
                ProceduralMoons.Add(defs, systemId, StarSystemBodyIds.LocalId(planet.Id), planet, mu, orderedAu * Au, orbitalEccentricity, frozen, icy, IsGasRich(planet), planetSeed, archetype, equilibriumK, host.TemperatureK);
            // The next planet is spaced and checked against this one's orbit and mass.
            lastAu = orderedAu;
            lastOrbitEccentricity = orbitalEccentricity;
            lastMass = mass;
            ++completedCount;
        }

        return completedCount;
    }

    /// <summary>
    /// The next orbit an Earth-mass world could take beyond the last placed planet, or zero
    /// when nothing has been placed yet.
    /// </summary>
    private static double WideCandidateAu(double previousAu, double previousMass, double hostMassSolar)
        => previousAu <= 0
            ? 0
            : PlanetArchitecture.HillSpacedAu(previousAu, previousMass, EarthMassSolar, hostMassSolar, 18);

    /// <summary>
    /// Retention: a world holds air when the stellar flux it receives, in Earth units, stays
    /// below the fourth power of its escape speed over the shoreline escape speed.
    /// </summary>
    internal static bool HoldsAir(double luminositySolar, double orbitAu, double surfaceGravity, double radius)
    {
        // Flux in Earth units is luminosity over distance squared, with a tiny floor on the square
        // to avoid dividing by zero.
        double flux = Math.Max(luminositySolar, 0) / Math.Max(orbitAu * orbitAu, 1e-12);
        double ratio = Math.Sqrt(2 * surfaceGravity * radius) / ShorelineEscapeSpeed;
        // Example: Earth's gravity and radius give an escape speed near 11.2 km/s, a ratio of
        // about 1.86 and a fourth power near 12, so at 1 AU around the Sun air is held.
        return flux < ratio * ratio * ratio * ratio;
    }

    /// <summary>
    /// A body counts as gas-rich when it has gas or has no terrain.
    /// </summary>
    private static bool IsGasRich(BodyDef planet)
        => planet.Gas is not null || planet.Terrain is null;

    /// <summary>
    /// Builds a planet from known measurements rather than draws; a light orbit turns it into a
    /// moon-kind body with no procedural rings.
    /// </summary>
    internal static BodyDef KnownPlanet(string id, string name, string parentId, double radius, double surfaceGravity, BodyOrbitDef orbit, StellarParameters host, bool airless = false, AuthoredWorld authored = null, double? lightOrbitAu = null)
    {
        KnownPlanetTraits t = KnownPlanetTraits.Of(id, radius, surfaceGravity, orbit, host, airless, authored?.Archetype, lightOrbitAu);
        // An authored surface pressure forces the air flag on, whatever retention gives.
        BodyDef planet = Planet(id, name, parentId, radius, surfaceGravity, orbit, t.GasRich, new StableRandom(t.Seed),
            t.Seed, 0, t.Archetype, t.BulkDensity, t.EquilibriumK, t.HoldsAir || (authored?.SurfacePressureBar is not null),
            host is not null && lightOrbitAu is null ? ProceduralMoons.Rings(t.Seed, t.BulkDensity, radius, t.Archetype, t.Frozen) : null,
            host?.TemperatureK ?? SolarSurfaceTemperatureK,
            authored?.Air(radius, surfaceGravity, t.EquilibriumK),
            authored?.Liquid ?? AuthoredLiquid.Default);
        if (lightOrbitAu is not null)
            planet = planet with { Kind = "moon" };
        // Authored overrides apply last, after the kind change.
        if (authored is not null)
            planet = authored.Apply(planet);
        GenerationTags.Planet(planet.Id, t.Archetype);
        return planet;
    }

    internal static void AddKnownPlanetMoons(List<BodyDef> defs, string systemId, BodyDef planet, double hostMu, StellarParameters host, PlanetArchetype? archetype = null)
    {
        // Without an orbit or a local id there is nothing to attach moons to.
        if (planet.Orbit is not { } orbit || StarSystemBodyIds.LocalId(planet.Id) is not { } hostLocal)
            return;
        KnownPlanetTraits traits = KnownPlanetTraits.Of(planet.Id, planet.Radius, planet.SurfaceGravity, orbit, host, authoredArchetype: archetype);
        double semiMajorAxis = (orbit.Periapsis + orbit.Apoapsis) / 2;
        // Only giant archetypes get moons. Example: a 1-solar-mass host needs at least 0.5 AU, an
        // 8-solar-mass host 1 AU.
        if (traits.Archetype is not (PlanetArchetype.WarmGiant or PlanetArchetype.ColdGiant or PlanetArchetype.HotJupiter or PlanetArchetype.PuffySaturn or PlanetArchetype.IceGiant)
            || semiMajorAxis / Au < KnownMoonMinimumAu * DeterministicMath.Cbrt(Math.Max(host.MassSolar, 0)))
            return;
        // Example: periapsis 4 and apoapsis 6 give (6 − 4) / (6 + 4) = 0.2.
        double orbitEccentricity = semiMajorAxis > 0
            ? (orbit.Apoapsis - orbit.Periapsis) / (orbit.Apoapsis + orbit.Periapsis)
            : 0;
        ProceduralMoons.Add(defs, systemId, hostLocal, planet, hostMu, semiMajorAxis, orbitEccentricity, traits.Icy, traits.Frozen, IsGasRich(planet), traits.Seed, traits.Archetype, traits.EquilibriumK, host.TemperatureK);
    }

    /// <summary>
    /// Roche limit for a fluid satellite (Chandrasekhar 1969), widened by a safety factor:
    /// a_Roche = 2.44 * R_H * (rho_H / rho_S)^(1/3), with
    /// rho_H / rho_S = (m / (4/3 pi R^3)) / rho_0.
    /// </summary>
    public static double RocheLimit(StellarParameters star)
    {
        double radius = StellarConstants.StarRadius(star.RadiusSolar);
        double hostDensity = StarBodyFactory.MeanDensity(StellarConstants.StarMu(star.MassSolar), radius);
        // The cube root means a host eight times as dense doubles the limit.
        return RocheCoefficient * RocheSafetyFactor * radius * DeterministicMath.Cbrt(hostDensity / RocheReferenceDensity);
    }

    /// <summary>
    /// Example: density 5,514 kg/m³ and radius 6.371e6 m give about 9.82 m/s².
    /// </summary>
    public static double SurfaceGravityFromDensity(double density, double radius)
        => 4.0 / 3.0 * Math.PI * GravitationalConstant * density * radius;

    /// <summary>
    /// A white dwarf uses its progenitor's mass, pushing its snow line out to where it was before.
    /// </summary>
    internal static double SnowLine(StellarParameters host)
        => SnowLineAu * (host.Class == StellarClass.WhiteDwarf ? ProgenitorMassSolar(host) : host.MassSolar);

    /// <summary>
    /// The main-sequence mass a white dwarf left behind, from a piecewise-linear
    /// initial-final mass relation, clamped to the progenitor range.
    /// </summary>
    internal static double ProgenitorMassSolar(StellarParameters whiteDwarf)
    {
        double m = whiteDwarf.MassSolar;
        // Example: 0.6 solar masses falls in the first piece, (0.6 − 0.489) / 0.080 ≈ 1.39; 0.5
        // gives 0.14, which is clamped to 0.85.
        return Math.Clamp(m <= 0.717 ? (m - 0.489) / 0.080 : m <= 0.857 ? (m - 0.184) / 0.187 : (m - 0.471) / 0.107, ProgenitorMinimumMassSolar, ProgenitorMaximumMassSolar);
    }

    /// <summary>
    /// Freeze-out: whether the equilibrium temperature at an orbit lies below the frost
    /// temperature.
    /// </summary>
    internal static bool Frozen(StellarParameters host, double orbitAu)
        => Frozen(host.LuminositySolar, orbitAu);

    /// <summary>
    /// The same law against a bare luminosity, for hosts that carry no stellar parameters.
    /// </summary>
    internal static bool Frozen(double luminositySolar, double orbitAu)
    {
        // Example: at one solar luminosity, 278.6 / √a drops below 140 K beyond about 3.96 AU.
        double equilibriumK = EarthEquilibriumTemperatureK * DeterministicMath.Pow(Math.Max(luminositySolar, 0), 0.25)
            / Math.Sqrt(Math.Max(orbitAu, 1e-9));
        return equilibriumK < FrostMaximumTemperatureK;
    }

    /// <summary>
    /// Belts start no closer than the host's innermost orbit or the zone's inner edge, whichever is
    /// farther out.
    /// </summary>
    private static void AddMinorBodies(List<BodyDef> defs, string systemId, string hostId, string systemName, StellarParameters host, ulong seed, double minimumOrbitAu, double maximumOrbitAu)
        => ProceduralBelts.Add(defs, systemId, hostId, systemName, host, seed, minimumOrbitAu, maximumOrbitAu, Math.Max(InnermostOrbitAu(host), minimumOrbitAu));

    /// <summary>
    /// Shared finish for procedural and known planets: dresses the base body, varies its look, then
    /// records it as a host look.
    /// </summary>
    private static BodyDef Planet(
        string id, string name, string parentId, double radius,
        double surfaceGravity, BodyOrbitDef orbit, bool gasRich, StableRandom random, ulong seed, int giantIndex,
        PlanetArchetype archetype, double bulkDensity, double equilibriumK, bool holdsAir, BodyRings rings,
        double hostTemperatureK, AtmosphereDef? authoredAir = null, AuthoredLiquid authoredLiquid = AuthoredLiquid.Default)
    {
        // The look's rolls are drawn from the planet's own random stream.
        PlanetLooks.Rolls rolls = PlanetLooks.Rolls.Draw(random);
        // Dress works from the base body with the archetype and rolls; VaryPlanet then varies the
        // dressed result with the same seed.
        BodyDef looked = PlanetLooks.VaryPlanet(PlanetLooks.Dress(new BodyDef
        {
            Id = id,
            Name = name,
            Radius = radius,
            SurfaceGravity = surfaceGravity,
            ParentId = parentId,
            Orbit = orbit,
            Kind = gasRich && radius >= GasGiantKindMinimumRadius ? "gas giant" : "planet"
        }, archetype, bulkDensity, equilibriumK, holdsAir, seed, giantIndex, rolls, rings,
            hostTemperatureK, null, authoredAir, authoredLiquid), archetype, equilibriumK, hostTemperatureK, seed);
        // Recorded after variation, so the final look is what gets noted.
        PlanetLooks.NoteHostLook(looked);
        return looked;
    }

    /// <summary>
    /// Example: index 0 gives "b", index 23 "y", index 24 "26", so numbers carry on the count the
    /// letters reached.
    /// </summary>
    internal static string PlanetName(string hostName, int index)
        // Letters b to y, then numbers.
        => hostName + " " + (index < 24 ? ((char)('b' + index)).ToString() : (index + 2).ToString());

    /// <summary>
    /// Shared by every caller, so all access goes through lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<(StarSystemDef, DeepSkyCatalog), BodyDef[]> CatalogCache = [];

    /// <summary>
    /// Placement role of a planet slot within AddPlanets.
    /// </summary>
    private enum Slot { Inner, Outer, Giant }

    /// <summary>
    /// Derived traits for a known planet, read from its measured radius, gravity and orbit.
    /// </summary>
    private readonly record struct KnownPlanetTraits(ulong Seed, double BulkDensity, bool GasRich, double EquilibriumK, bool Icy, bool Frozen, bool HoldsAir, PlanetArchetype Archetype)
    {
        /// <summary>
        /// Each trait follows the same laws AddPlanets uses, with an authored archetype taking
        /// priority over classification.
        /// </summary>
        public static KnownPlanetTraits Of(string id, double radius, double surfaceGravity, BodyOrbitDef orbit, StellarParameters host, bool airless = false, PlanetArchetype? authoredArchetype = null, double? lightOrbitAu = null)
        {
            ulong seed = GalacticCatalog.StableHash(id);
            // Inverts SurfaceGravityFromDensity to recover bulk density.
            double bulkDensity = surfaceGravity / (4.0 / 3.0 * Math.PI * GravitationalConstant * radius);
            bool gasRich = authoredArchetype is { } authored ? PlanetClassifier.IsGasRich(authored) : radius > RockyMaximumRadius || bulkDensity < RockyMinimumBulkDensity;
            // A light orbit replaces the mean of periapsis and apoapsis, and the habitable-zone
            // check below uses it for both ends.
            double orbitAu = lightOrbitAu ?? (orbit.Periapsis + orbit.Apoapsis) / 2 / Au;
            // With no host, equilibrium temperature is zero and the body is never frozen.
            double equilibriumK = host is null ? 0 : PlanetClassifier.EquilibriumTemperatureK(host.LuminositySolar, orbitAu);
            bool frozen = host is not null && orbitAu > ProceduralStarSystemGenerator.SnowLine(host);
            bool icy = frozen && ProceduralStarSystemGenerator.Frozen(host, orbitAu);
            bool holdsAir = !airless && ProceduralStarSystemGenerator.HoldsAir(host?.LuminositySolar ?? 0, orbitAu, surfaceGravity, radius);
            var liquidWater = host is null ? HabitableZone.OrbitPlace.NoZone
                : HabitableZone.Place(HabitableZone.Of(host), lightOrbitAu ?? orbit.Periapsis / Au, lightOrbitAu ?? orbit.Apoapsis / Au);
            PlanetArchetype archetype = authoredArchetype ?? PlanetClassifier.Classify(radius, bulkDensity, gasRich, equilibriumK, frozen, holdsAir, liquidWater);
            return new KnownPlanetTraits(seed, bulkDensity, gasRich, equilibriumK, frozen, icy, holdsAir, archetype);
        }
    }

    /// <summary>
    /// Small deterministic generator of shift-and-XOR steps; a given seed always replays the same
    /// sequence.
    /// </summary>
    internal sealed class StableRandom
    {
        private ulong _state;
        /// <summary>
        /// A zero state would stay zero under these shifts, so a zero seed is replaced with a fixed
        /// nonzero one.
        /// </summary>
        public StableRandom(ulong seed)
            => _state = seed == 0 ? 0x9E3779B97F4A7C15 : seed;
        private ulong Next()
        {
            _state ^= _state >> 12;
            _state ^= _state << 25;
            _state ^= _state >> 27;
            return _state * 0x2545F4914F6CDD1D;
        }
        /// <summary>
        /// Keeps the top 53 bits and scales them to a fraction below one.
        /// </summary>
        public double NextDouble() => (Next() >> 11) * 1.1102230246251565E-16;
        /// <summary>
        /// Reduces the next value modulo the bound; exclusiveMax must be positive.
        /// </summary>
        public int NextInt(int exclusiveMax) => (int)(Next() % (ulong)exclusiveMax);
    }
}
