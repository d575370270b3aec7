using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Known worlds carved out of a nucleus. Accretion builds luminosity around the compact object.
/// Roche, horizon, and Hill limits decide how close a world may orbit, and orbits are spaced so they
/// stay stable against one another.
/// </summary>
public static class GalaxyCorePlanets
{
    /// <summary>Innermost hole-planet periapsis, in Schwarzschild radii.</summary>
    public const double MinimumHorizonRadii = 12;
    /// <summary>
    /// Multiplier on the cube-root term in RocheLimit, so the limit scales with the hole's mass and
    /// the body's density to the one-third power.
    /// </summary>
    public const double RocheCoefficient = 2.44;
    /// <summary>
    /// A hole planet's periapsis is at least 1.5 Roche limits.
    /// </summary>
    public const double RocheSafety = 1.5;
    /// <summary>
    /// Hole planets keep their apoapsis within half the innermost star's periapsis. With no stars
    /// that periapsis is infinite, so there is no outer limit.
    /// </summary>
    public const double StarClearanceFraction = 0.5;
    public const double HillFraction = 0.3;
    /// <summary>Smallest Hill radius, in planet radii, a planet around a star may have.</summary>
    public const double MinimumHillPlanetRadii = 12;
    /// <summary>
    /// A star "sN" numbers its planets from 100·N + 1, so s3's planets are 301 and 302.
    /// </summary>
    public const int StarIndexStride = 100;
    /// <summary>
    /// The gap from one hole planet's apoapsis to the next one's periapsis is at least this many
    /// mutual Hill radii.
    /// </summary>
    public const double MinimumMutualHillRadii = 8;
    /// <summary>
    /// This bound matches GeneratedIds, which counts only hole planets numbered 1 to 3. It also
    /// caps the spacing passes in AddHolePlanets.
    /// </summary>
    public const int MaximumHolePlanets = 3;
    /// <summary>
    /// Drawn once per star from its id hash, so whether a star gets planets depends only on its id.
    /// </summary>
    public const double StarPlanetChance = 0.35;
    /// <summary>
    /// This bound matches GeneratedIds, which counts only the star's first index and the one after
    /// it.
    /// </summary>
    public const int MaximumStarPlanets = 2;
    /// <summary>
    /// Salts are XORed into stable hashes so that candidate, star and hole draws use separate
    /// streams from the same hash.
    /// </summary>
    private const ulong CandidateSalt = 14029467366897019727UL;
    private const ulong StarSalt = 11694633085474628615UL;
    internal const ulong HoleSalt = 11507291218515648293UL;

    /// <summary>Eddington luminosity of one solar mass, in solar luminosities.</summary>
    public const double EddingtonLuminosityPerSolarMass = 32_000;

    /// <summary>Share of the Eddington luminosity radiated at full accretion.</summary>
    public const double RadiativeEfficiencyAtFullAccretion = 5e-8;

    /// <summary>Luminosity, in solar units, of a hole of this mass at the given accretion fraction.</summary>
    public static double HoleLuminositySolar(double holeSolarMasses, double accretion) =>
        Math.Clamp(accretion, 0, 1) * RadiativeEfficiencyAtFullAccretion
        * EddingtonLuminosityPerSolarMass * holeSolarMasses;

    /// <summary>Roche radius of a body of the given density at the hole.</summary>
    public static double RocheLimit(double holeMu, double density) =>
        RocheCoefficient * DeterministicMath.Cbrt(3 * holeMu / (8.387172739141742e-10 * density));

    /// <summary>Hill radius of a star about the hole, in the distance's unit.</summary>
    public static double HillRadius(double distance, double starSolarMasses, double holeSolarMasses) =>
        distance * DeterministicMath.Cbrt(starSolarMasses / (3 * holeSolarMasses));

    /// <summary>
    /// Outermost planet orbit around a star, in au: a fraction of the star's Hill radius at its periapsis.
    /// </summary>
    public static double StarPlanetLimitAu(double periapsis, double starSolarMasses, double holeSolarMasses) =>
        HillFraction * HillRadius(periapsis, starSolarMasses, holeSolarMasses) / Au;

    /// <summary>
    /// Metres per au. Orbits are in metres and limits are in au.
    /// </summary>
    private const double Au = 1.495978707e11;
    /// <summary>
    /// The next hole planet's periapsis is at least a random ratio in this range times the previous
    /// apoapsis.
    /// </summary>
    private const double MinimumSpacingRatio = 1.3;
    private const double MaximumSpacingRatio = 2.2;
    private const double MaximumEccentricity = 0.08;

    /// <summary>Bodies made by this generator; weakly held, so nothing serialised ever sees it.</summary>
    private static readonly ConditionalWeakTable<BodyDef, object> Generated = new();

    /// <summary>Whether the system is a galaxy or cluster nucleus.</summary>
    public static bool IsNucleus(string systemId) =>
        systemId == GalaxyCoreSystem.SagittariusAStarSystemId
        || systemId.StartsWith(GalaxyCoreSystem.IdPrefix, StringComparison.Ordinal);

    /// <summary>The bodies without the generated planets and their moons.</summary>
    public static IReadOnlyList<BodyDef> WithoutPlanets(IReadOnlyList<BodyDef> bodies)
    {
        // Only bodies recorded in the table count, so an authored body with a matching id is kept.
        var generated = GeneratedIds(bodies, onlyMarked: true);
        // When nothing is stripped, the caller gets its own list back rather than a copy.
        if (generated.Count == 0) return bodies;
        var kept = new List<BodyDef>(bodies.Count);
        foreach (var body in bodies) if (!generated.Contains(body.Id)) kept.Add(body);
        return kept;
    }

    /// <summary>
    /// The table is keyed by object identity, so a distinct but equal BodyDef reads as not
    /// generated.
    /// </summary>
    public static bool IsGenerated(BodyDef body) => Generated.TryGetValue(body, out _);

    /// <summary>Marks the generated planets and moons among the bodies.</summary>
    internal static void MarkGenerated(IReadOnlyList<BodyDef> bodies)
    {
        // Matches by id form and parentage alone, because nothing is marked yet.
        var generated = GeneratedIds(bodies, onlyMarked: false);
        foreach (var body in bodies)
        {
            if (!generated.Contains(body.Id)) continue;
            // Only the key's presence matters. AddOrUpdate lets a body be marked twice without
            // throwing.
            Generated.AddOrUpdate(body, Generated);
        }
    }

    /// <summary>Ids of planets generated around the hole or its stars, and of their moons.</summary>
    private static HashSet<string> GeneratedIds(IReadOnlyList<BodyDef> bodies, bool onlyMarked)
    {
        bool Eligible(BodyDef body) => !onlyMarked || Generated.TryGetValue(body, out _);
        var generated = new HashSet<string>(StringComparer.Ordinal);
        BodyDef? hole = null;
        var byId = new Dictionary<string, BodyDef>(bodies.Count, StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            byId[body.Id] = body;
            // The last parentless body is taken as the hole. If it is not a black hole, the result
            // is empty.
            if (body.ParentId is null) hole = body;
        }
        if (hole?.BlackHole is null) return generated;

        foreach (var body in bodies)
        {
            // This check must come first: PlanetNumber slices off "planet-" without checking for
            // it.
            if (!IsGeneratedPlanetId(body.Id, allowMoon: false)) continue;
            if (body.ParentId is not { } parent || PlanetNumber(body.Id) is not { } number) continue;
            if (!Eligible(body)) continue;
            // Planets 1-3 orbit the hole; a star's planets are numbered from its first index.
            if (parent == hole.Id)
            {
                if (number is >= 1 and <= 3) generated.Add(body.Id);
            }
            else if (byId.TryGetValue(parent, out var star) && star.ParentId == hole.Id
                     && StarFirstIndex(parent) is { } first && number >= first && number < first + 2)
                generated.Add(body.Id);
        }
        // Moons are collected in a second pass so the full planet set exists first, whatever the
        // list order.
        foreach (var body in bodies)
        {
            if (!IsGeneratedPlanetId(body.Id, allowMoon: true)) continue;
            if (body.ParentId is { } moonParent && generated.Contains(moonParent) && Eligible(body))
                generated.Add(body.Id);
        }
        return generated;
    }

    /// <summary>Planet number from bodies generated as roots and as star-orbiters, whose ids share a form.</summary>
    private static int? PlanetNumber(string bodyId)
    {
        // Example: "planet-302-moon-1" gives tail "302-moon-1" and number 302. NumberStyles.None
        // rejects signs and spaces.
        var tail = StarSystemBodyIds.LocalId(bodyId)["planet-".Length..];
        var dash = tail.IndexOf('-');
        return int.TryParse(dash < 0 ? tail : tail[..dash],
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    private static bool IsGeneratedPlanetId(string bodyId, bool allowMoon)
    {
        // A null local id becomes "" and fails the prefix check.
        var local = StarSystemBodyIds.LocalId(bodyId) ?? "";
        if (!local.StartsWith("planet-", StringComparison.Ordinal)) return false;
        var tail = local["planet-".Length..];
        var dash = tail.IndexOf('-');
        var number = dash < 0 ? tail : tail[..dash];
        if (number.Length == 0 || !number.All(char.IsAsciiDigit)) return false;
        // A bare "planet-N" matches only when allowMoon is false, so the two modes never match the
        // same id.
        if (dash < 0) return !allowMoon;
        if (allowMoon && tail[dash..].StartsWith("-moon-", StringComparison.Ordinal)
            && tail[(dash + "-moon-".Length)..] is { Length: > 0 } moon)
            return moon.All(char.IsAsciiDigit);
        return false;
    }

    /// <summary>
    /// Drops generated planets around stars whose Hill radius at periapsis is under
    /// <see cref="MinimumHillPlanetRadii"/> planet radii, together with their moons.
    /// </summary>
    internal static void DropCrowded(List<BodyDef> defs)
    {
        var ById = new Dictionary<string, BodyDef>(defs.Count, StringComparer.Ordinal);
        foreach (var def in defs) ById[def.Id] = def;
        var drop = new HashSet<string>(StringComparer.Ordinal);
        foreach (var def in defs)
        {
            // Only planets of non-hole hosts are checked; hole planets are never dropped here.
            if (!IsGeneratedPlanetId(def.Id, allowMoon: false) || def.Orbit is not { } orbit
                || def.ParentId is not { } parent || !ById.TryGetValue(parent, out var host)
                || host.BlackHole is not null) continue;
            if (HillInPlanetRadii(orbit.Periapsis, def, host) < MinimumHillPlanetRadii) drop.Add(def.Id);
        }
        if (drop.Count == 0) return;
        // Removes direct children of dropped planets, which covers their moons.
        defs.RemoveAll(def => drop.Contains(def.Id) || (def.ParentId is { } p && drop.Contains(p)));
    }

    /// <summary>Hill radius at the given periapsis, in planet radii, of a body around its host.</summary>
    public static double HillInPlanetRadii(double periapsis, BodyDef planet, BodyDef host) =>
        periapsis * DeterministicMath.Cbrt(planet.AuthoredMu / (3 * host.AuthoredMu)) / planet.Radius;

    /// <summary>First planet number of a star's planets, from the index in its "s" id.</summary>
    internal static int? StarFirstIndex(string starId)
    {
        var local = StarSystemBodyIds.LocalId(starId);
        // Requires "s" followed by digits only, so "s" or "s2b" gives null and "s3" gives 301.
        return local is ['s', .. { Length: > 0 } member] && member.All(char.IsAsciiDigit)
            ? StarIndexStride * int.Parse(member, System.Globalization.CultureInfo.InvariantCulture) + 1 : null;
    }

    internal static void AddAll(List<BodyDef> defs, string systemId, string systemName,
        double holeSolarMasses, IReadOnlyDictionary<string, StellarParameters> hosts)
    {
        // defs[0] must be the hole with BlackHole set. Its value is read unconditionally below.
        var hole = defs[0].Id;
        var seed = GalacticCatalog.StableHash(systemId);
        var stars = new List<BodyDef>();
        var innermost = double.PositiveInfinity;
        // Stars are collected before hole planets are added. Added afterwards, those planets would
        // also count as hole children with orbits.
        for (var i = 1; i < defs.Count; i++)
        {
            if (defs[i].ParentId != hole || defs[i].Orbit is not { } orbit) continue;
            stars.Add(defs[i]);
            innermost = Math.Min(innermost, orbit.Periapsis);
        }
        // Hole planets stay inside half the innermost star's periapsis.
        AddHolePlanets(defs, systemId, hole, systemName, holeSolarMasses, defs[0].BlackHole!.Value.Accretion,
            seed ^ HoleSalt, 0, StarClearanceFraction * innermost / Au, 1, MaximumHolePlanets, 1);

        foreach (var star in stars)
        {
            if (new ProceduralStarSystemGenerator.StableRandom(
                    GalacticCatalog.StableHash(star.Id) ^ StarSalt).NextDouble() >= StarPlanetChance) continue;
            if (StarFirstIndex(star.Id) is not { } starIndex || star.Orbit is not { } starOrbit
                || !hosts.TryGetValue(star.Id, out var parameters)) continue;
            var limitAu = StarPlanetLimitAu(starOrbit.Periapsis, parameters.MassSolar, holeSolarMasses);
            // No room for planets when the limit lies inside the star's innermost orbit.
            if (limitAu <= ProceduralStarSystemGenerator.InnermostOrbitAu(parameters)) continue;
            // Uses the unsalted star hash, so these draws differ from the chance draw above.
            ProceduralStarSystemGenerator.AddPlanets(defs, systemId, star.Id, star.Name, parameters,
                GalacticCatalog.StableHash(star.Id), 0, limitAu, 1, MaximumStarPlanets, starIndex, 0, false,
                double.PositiveInfinity);
        }
        // Dropping runs before marking, so removed bodies are never marked.
        DropCrowded(defs);
        MarkGenerated(defs);
    }

    /// <summary>
    /// Known worlds around a hole, clear of the horizon, the Roche limit and tidal disruption, and spaced
    /// by mutual Hill radii from one another.
    /// </summary>
    internal static int AddHolePlanets(List<BodyDef> defs, string systemId, string holeId, string holeName,
        double holeSolarMasses, double accretion, ulong seed,
        double minimumOrbitAu, double maximumOrbitAu, int minimumCount, int maximumCount, int firstIndex)
    {
        // Used only for the planet count. Each candidate reseeds below, so its traits depend only
        // on its index.
        var rng = new ProceduralStarSystemGenerator.StableRandom(seed);
        var mu = BlackHolePhysics.MuOf(holeSolarMasses);
        // The hole's accretion light stands in for a host star's luminosity.
        var radiating = HoleLuminositySolar(holeSolarMasses, accretion);
        var rs = BlackHolePhysics.SchwarzschildRadius(mu);
        var count = minimumCount + rng.NextInt(maximumCount - minimumCount + 1);
        var hostSurface = new StellarParameters
        {
            Class = StellarClass.MainSequence,
            SpectralType = "",
            TemperatureK = 4200,
            MassSolar = holeSolarMasses,
            RadiusSolar = 1,
            LuminositySolar = radiating,
        };
        // Zero for the first planet, so neither spacing rule constrains it.
        var previousApoapsis = 0d;
        var previousSma = 0d;
        var previousMu = 0d;
        var added = 0;
        for (var i = 0; i < count; i++)
        {
            // Multiplication binds tighter than XOR, so the salt times i + 1 is XORed into the
            // seed.
            rng = new ProceduralStarSystemGenerator.StableRandom(seed ^ CandidateSalt * (ulong)(i + 1));
            var archetype = Templates[rng.NextInt(Templates.Length)];
            var density = Lerp(archetype.MinDensity, archetype.MaxDensity, rng.NextDouble());
            var radius = Lerp(archetype.MinRadiusEarth, archetype.MaxRadiusEarth, rng.NextDouble()) * 6.371e6;
            var eccentricity = MaximumEccentricity * rng.NextDouble();
            var ratio = Lerp(MinimumSpacingRatio, MaximumSpacingRatio, rng.NextDouble());
            var phase = rng.NextDouble() * Math.PI * 2;
            var asc = rng.NextDouble() * Math.PI * 2;
            // G times the planet's mass: 4/3 pi G rho r^3.
            var planetMu = 2.7957242463805807e-10 * density * radius * radius * radius;
            // Periapsis at which the planet's own Hill radius is twelve of its radii.
            var ownHill = 12 * radius * DeterministicMath.Cbrt(3 * mu / planetMu);
            // minimumOrbitAu is converted to metres here.
            var tideClear = Math.Max(BlackHolePhysics.TidalSafeRadius(mu), minimumOrbitAu * Au);

            // 12·rs is the MinimumHorizonRadii floor. Example: a previous apoapsis of 1e10 m at
            // ratio 1.5 pushes periapsis to at least 1.5e10 m.
            var periapsis = Math.Max(Math.Max(Math.Max(12 * rs, RocheSafety * RocheLimit(mu, density)),
                Math.Max(tideClear, ownHill)), previousApoapsis * ratio);
            // The mutual Hill radius, cbrt((m1+m2)/3M)·(a1+a2)/2, depends on the new semi-major
            // axis. Each pass recomputes it from the last periapsis, which only grows.
            for (var adjust = 0; added > 0 && adjust < MaximumHolePlanets; adjust++)
            {
                var requiredSma = DeterministicMath.Cbrt((planetMu + previousMu) / (3 * mu))
                    * (previousSma + periapsis / (1 - eccentricity)) / 2;
                periapsis = Math.Max(periapsis, previousApoapsis + MinimumMutualHillRadii * requiredSma);
            }
            var semiMajorAxis = periapsis / (1 - eccentricity);
            var apoapsis = semiMajorAxis * (1 + eccentricity);
            // A candidate past the limit is skipped, not retried. Later candidates are still
            // tried, so fewer than minimumCount may be added; the return value says how many.
            if (apoapsis > maximumOrbitAu * Au) continue;

            // Counting only accepted planets keeps ids contiguous from firstIndex.
            var id = firstIndex + added;
            defs.Add(ProceduralStarSystemGenerator.KnownPlanet(
                StarSystemBodyIds.Planet(systemId, id), ProceduralStarSystemGenerator.PlanetName(holeName, added), holeId,
                radius, ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, radius),
                new BodyOrbitDef(periapsis, apoapsis, phase, asc, true), hostSurface));

            // The spacing state updates only after a planet is accepted.
            previousApoapsis = apoapsis;
            previousSma = semiMajorAxis;
            previousMu = planetMu;
            added++;
        }
        return added;
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Planet kinds around a hole: density in kg/m³ and radius in Earth radii.</summary>
    private static readonly Template[] Templates =
    [
        new("remnant core", 9_000, 13_000, 0.40, 1.10),
        new("debris world", 3_500, 5_500, 0.60, 1.40),
        new("captured world", 3_000, 4_500, 0.80, 1.50),
    ];

    private readonly record struct Template(string Kind, double MinDensity, double MaxDensity,
        double MinRadiusEarth, double MaxRadiusEarth);
}
