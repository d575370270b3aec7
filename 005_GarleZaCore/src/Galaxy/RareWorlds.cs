/*
 * Turns a generated star system's body list into a rarer variant. The system seed is mixed with a
 * per-kind salt into a uniform roll, and each kind whose roll falls under its chance, or which is
 * forced, may rewrite bodies. Apply runs the Dyson swarm first, which removes bodies inside the
 * swarm and rings the star. It then runs the ecumenopolis, chthonian, iron and carbon conversions,
 * each picking one eligible planet from a freshly built candidate list, with a shared taken set so
 * no planet is converted twice. Forcing comes from a thread-static scope set by Force, falling
 * back to the RF_FORCE_RARE environment variable; when active it replaces every roll, so only the
 * forced kind applies. RarityOf and its helpers recognise the results afterwards from their rings,
 * art style and name.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>Low-chance variants of common bodies.</summary>
public static class RareWorlds
{
    /// <summary>
    /// Metres per astronomical unit; converts orbital distances in metres to AU, and swarm radii
    /// from AU back to metres.
    /// </summary>
    private const double Au = 1.495978707e11;
    /// <summary>
    /// Per-system probabilities compared against Roll's value in [0, 1); a system hits a kind when
    /// its salted roll is below that kind's chance.
    /// </summary>
    public const double DysonChance = 0.0004;
    public const double CityChance = 0.0014285714285714286;
    public const double CarbonChance = 0.00025;
    public const double IronChance = 0.0004;
    public const double ChthonianChance = 0.1;
    /// <summary>
    /// Each kind has its own salt, so one seed yields independent rolls per kind; Pick and the
    /// swarm look combine these salts or the seed with LookSalt.
    /// </summary>
    private const ulong DysonSalt = 4354685564936845355UL;
    private const ulong CitySalt = 0xA54FF53A5F1D36F1UL;
    private const ulong CarbonSalt = 5840696475078001361UL;
    private const ulong IronSalt = 11170449401992604703UL;
    private const ulong ChthonianSalt = 4927805175906671634UL;
    private const ulong LookSalt = 14680500436340154072UL;
    /// <summary>
    /// A swarm needs at least 0.1 solar luminosity, and its band spans 0.55 to 0.95 AU times the
    /// square root of luminosity.
    /// </summary>
    public const double DysonMinimumLuminositySolar = 0.1;
    public const double DysonInnerAuPerRootLuminosity = 0.55;
    public const double DysonOuterAuPerRootLuminosity = 0.95;
    /// <summary>
    /// Number of equal-width slots SwarmBands divides the swarm into before dropping some.
    /// </summary>
    public const int DysonBandSlots = 28;
    public const string DysonSwarmLabel = "a Dyson swarm";
    /// <summary>
    /// Ecumenopolis limits, both inclusive in MakeCity: equilibrium temperature 225 to 300 K and
    /// radius 0.7 to 1.8 Earth radii.
    /// </summary>
    private const double CityMinimumK = 225;
    private const double CityMaximumK = 300;
    private const double CityMinimumEarthRadii = 0.7;
    private const double CityMaximumEarthRadii = 1.8;
    private const string PlanetKind = "planet";
    /// <summary>
    /// Appended to the planet name by MakeCity and checked by IsEcumenopolis, so the two must agree
    /// for a city to be recognised.
    /// </summary>
    private const string CitySuffix = " Ecumenopolis";
    /// <summary>
    /// Read once when the type initialises; later changes to the environment variable have no
    /// effect in the running process.
    /// </summary>
    private static readonly RareKind EnvironmentForced = ParseEnvironment();

    private static RareKind ParseEnvironment()
    {
        // Parsing ignores case; an unset, empty or unknown value yields None.
        return Enum.TryParse<RareKind>(Environment.GetEnvironmentVariable("RF_FORCE_RARE"), true, out var kind) ? kind : RareKind.None;
    }

    /// <summary>
    /// Per-thread override, so forcing on one thread leaves generation on other threads untouched;
    /// each thread starts at None and not relaxed.
    /// </summary>
    [ThreadStatic]
    private static RareKind _forced;
    /// <summary>
    /// When set, MakeChthonian passes double.MaxValue in place of each candidate's equilibrium
    /// temperature.
    /// </summary>
    [ThreadStatic]
    private static bool _relaxed;

    /// <summary>
    /// Sets the override for the current thread and returns a handle that puts back the values seen
    /// at call time, so nested using scopes unwind in order. Dispose has to run on the same thread,
    /// because the fields it writes are thread-static.
    /// </summary>
    public static IDisposable Force(RareKind kind, bool relaxed = false)
    {
        var previous = (_forced, _relaxed);
        _forced = kind;
        _relaxed = relaxed;
        return new Restore(previous);
    }
    private sealed class Restore : IDisposable
    {
        private readonly (RareKind, bool) _previous;
        public Restore((RareKind, bool) previous)
        {
            _previous = previous;
        }
        /// <summary>
        /// Restores rather than clears, so disposing an inner scope returns to the outer scope's
        /// forced kind and relaxed flag.
        /// </summary>
        public void Dispose()
        {
            var previous = _previous;
            _forced = previous.Item1;
            _relaxed = previous.Item2;
        }
    }

    /// <summary>
    /// Reflects only the thread-static override, not the environment variable.
    /// </summary>
    internal static bool OverrideActive => _forced != RareKind.None;

    /// <summary>
    /// A thread override wins; otherwise the environment value applies.
    /// </summary>
    private static RareKind Forced => _forced == RareKind.None ? EnvironmentForced : _forced;

    /// <summary>
    /// Deterministic hash of seed plus salt: shift-xor and multiply steps scramble the bits, then
    /// the top 53 bits are scaled by 2^-53 to give a double in [0, 1). The same seed and salt
    /// always give the same value.
    /// </summary>
    private static double Roll(ulong seed, ulong salt)
    {
        ulong z = seed + salt + 0x9e3779b97f4a7c15UL;
        ulong a = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        ulong b = (a ^ (a >> 27)) * 0x94d049bb133111ebUL;
        ulong result = b ^ (b >> 31);
        return ((result >> 11) * (1.0 / (1UL << 53)));
    }

    /// <summary>
    /// With any kind forced, only that kind hits and its roll is ignored, so forcing also switches
    /// off kinds that would have rolled true.
    /// </summary>
    public static bool Hits(ulong seed, RareKind kind) =>
        Forced is var forced && forced != RareKind.None ? forced == kind : Rolls(seed, kind);

    /// <summary>
    /// Pure chance check that ignores any override; None and unlisted kinds never roll true.
    /// </summary>
    public static bool Rolls(ulong seed, RareKind kind) => kind switch
    {
        RareKind.Dyson => Roll(seed, DysonSalt) < DysonChance,
        RareKind.City => Roll(seed, CitySalt) < CityChance,
        RareKind.Carbon => Roll(seed, CarbonSalt) < CarbonChance,
        RareKind.Iron => Roll(seed, IronSalt) < IronChance,
        RareKind.Chthonian => Roll(seed, ChthonianSalt) < ChthonianChance,
        _ => false,
    };

    /// <summary>
    /// Returns the input list itself when nothing applies or no conversion succeeds, otherwise a
    /// modified copy; the input list is not mutated.
    /// </summary>
    internal static List<BodyDef> Apply(StarSystemDef system, List<BodyDef> defs)
    {
        // Systems around black holes and neutron stars are never altered, even under an override.
        if (system.Star.Class is StellarClass.BlackHole or StellarClass.NeutronStar)
        {
            return defs;
        }
        // Early exit repeating each kind's roll, so a system with no hit and no override returns
        // before the list is copied.
        if (!(Forced != RareKind.None || Roll(system.Seed, DysonSalt) < DysonChance || Roll(system.Seed, CitySalt) < CityChance
            || Roll(system.Seed, CarbonSalt) < CarbonChance || Roll(system.Seed, IronSalt) < IronChance
            || Roll(system.Seed, ChthonianSalt) < ChthonianChance))
        {
            return defs;
        }

        var result = new List<BodyDef>(defs);
        var changed = false;
        // Dyson runs first because it deletes bodies inside the swarm, which must be gone before
        // the planet conversions choose candidates.
        if (Hits(system.Seed, RareKind.Dyson))
        {
            changed |= AddDysonSwarm(system, result);
        }
        // Shared across the planet conversions so each planet is converted at most once; earlier
        // calls win, e.g. a planet made a city is then skipped by chthonian, iron and carbon.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        if (Hits(system.Seed, RareKind.City))
        {
            changed |= MakeCity(system, result, taken);
        }
        if (Hits(system.Seed, RareKind.Chthonian))
        {
            changed |= MakeChthonian(system, result, taken);
        }
        if (Hits(system.Seed, RareKind.Iron))
        {
            changed |= MakeIron(system, result, taken);
        }
        if (Hits(system.Seed, RareKind.Carbon))
        {
            changed |= MakeCarbon(system, result, taken);
        }
        return changed ? result : defs;
    }

    /// <summary>
    /// Matches the rings AddDysonSwarm writes: at least one band, not a dust disk, on a stellar
    /// body.
    /// </summary>
    public static bool IsDysonHost(BodyDef body) =>
        body.Appearance?.Rings is { Bands: { Count: > 0 } bands, DustDisk: false } && StarLook.IsStellarKind(body.Kind);

    /// <summary>Kind and badge label for a rare body. <c>null</c> = not rare.</summary>
    public static string? RarityOf(BodyDef body) =>
        IsDysonHost(body) ? Loc.T("a Dyson swarm around its star")
        : IsEcumenopolis(body) ? Loc.T("an ecumenopolis")
        : null;

    /// <summary>
    /// Needs both the city art style and the name suffix that MakeCity sets.
    /// </summary>
    public static bool IsEcumenopolis(BodyDef body) =>
        body.Appearance?.GeneratedArt?.Style == "city" && body.Name.EndsWith(CitySuffix, StringComparison.Ordinal);

    /// <summary>
    /// Requires exactly one component, a main-sequence or giant star, and a luminosity of at least
    /// 0.1 solar.
    /// </summary>
    public static bool CanHostDysonSwarm(StellarParameters star, int componentCount) =>
        componentCount == 1 && star.Class is StellarClass.MainSequence or StellarClass.Giant &&
        star.LuminositySolar >= DysonMinimumLuminositySolar;

    private static bool AddDysonSwarm(StarSystemDef system, List<BodyDef> defs)
    {
        if (!CanHostDysonSwarm(system.Star, system.ComponentCount) || defs.Count == 0)
        {
            return false;
        }
        // The host is the first root body that is neither a barycenter nor a black hole.
        var starIndex = defs.FindIndex(d => d.ParentId == null && !d.IsBarycenter && !d.IsBlackHole);
        if (starIndex < 0)
        {
            return false;
        }
        var star = defs[starIndex];
        if (!StarLook.IsStellarKind(star.Kind) || star.Appearance == null)
        {
            return false;
        }
        // Swarm radii scale with the square root of luminosity: for 4 solar luminosities the scale
        // is 2, so the swarm runs from 1.1 to 1.9 AU.
        var scale = Math.Sqrt(system.Star.LuminositySolar);
        var inner = DysonInnerAuPerRootLuminosity * scale * Au;
        var outer = DysonOuterAuPerRootLuminosity * scale * Au;
        // Radii are passed as multiples of the star's radius, the unit the ring bands use.
        var bands = SwarmBands(system.Seed, star.Appearance.SurfaceColor, inner / star.Radius, outer / star.Radius);
        var doomed = new HashSet<string>(StringComparer.Ordinal);
        // Direct children of the star whose periapsis falls inside the swarm's outer edge are
        // marked for removal.
        foreach (var body in defs)
        {
            if (body.ParentId == star.Id && body.Orbit is { } orbit && orbit.Periapsis < outer)
            {
                doomed.Add(body.Id);
            }
        }
        // Repeats until a pass adds nothing, so descendants at any depth are caught whatever order
        // the list holds them in, e.g. a moon's moon listed before its moon.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var body in defs)
            {
                if (body.ParentId is { } parent && !doomed.Contains(body.Id) && doomed.Contains(parent))
                {
                    changed |= doomed.Add(body.Id);
                }
            }
        }
        defs.RemoveAll(d => doomed.Contains(d.Id));
        // Removal shifts positions, so the star's index is looked up again by id.
        starIndex = defs.FindIndex(d => d.Id == star.Id);
        // Replaces any existing rings on the star with the swarm bands, tilted 90 degrees.
        defs[starIndex] = star with
        {
            Appearance = star.Appearance.With(rings: new BodyRings { TiltDeg = 90, Bands = bands })
        };
        return true;
    }

    internal static IReadOnlyList<BodyRingBand> SwarmBands(ulong seed, uint starColour, double inner, double outer)
    {
        // ORing in a full alpha byte makes the star colour opaque before blending; pale moves 60%
        // toward a fixed colour, heated 35% toward white.
        var pale = StellarColour.Lerp(starColour | 0xFF000000u, 0xFF6C7686u, 0.6);
        var heated = StellarColour.Lerp(starColour | 0xFF000000u, 0xFFFFFFFFu, 0.35);
        // Seeded from the system seed, so the same system always gets the same band pattern.
        var look = new ProceduralStarSystemGenerator.StableRandom(seed ^ LookSalt);
        var bands = new List<BodyRingBand>(DysonBandSlots);
        // Slots are contiguous; e.g. inner 100 and outer 170 star radii give a width of 2.5, with
        // slot 0 covering 100 to 102.5.
        var width = (outer - inner) / DysonBandSlots;
        for (var i = 0; i < DysonBandSlots; i++)
        {
            // The roll is drawn before the skip test, so every slot consumes one value and later
            // slots keep their values when earlier ones are dropped.
            var roll = look.NextDouble();
            // Slots 3, 10, 17 and 24 are hot, always kept and brighter (alpha 0.22 to 0.34); the
            // rest are dropped when the roll is below 0.2 and otherwise get alpha 0.05 to 0.25.
            var hot = i % 7 == 3;
            if (!hot && roll < 0.2)
            {
                continue;
            }
            bands.Add(new BodyRingBand
            {
                InnerRadiusFraction = inner + i * width,
                OuterRadiusFraction = inner + (i + 1) * width,
                Color = hot ? heated : pale,
                Alpha = hot ? (float)(0.22 + 0.12 * roll) : (float)(0.05 + 0.2 * roll)
            });
        }
        return bands;
    }

    /// <summary>
    /// Index is the planet's position in the list when candidates were built and is used to replace
    /// it in place; Au is the mean orbital distance.
    /// </summary>
    private readonly record struct Candidate(int Index, BodyDef Planet, double Au, double EquilibriumK, bool HasMoons);

    /// <summary>
    /// Eligible planets directly orbit a shining parent with positive luminosity, are full planets,
    /// are not yet taken, and have a local id that exists and starts with neither minor- nor
    /// comet-.
    /// </summary>
    private static List<Candidate> Candidates(List<BodyDef> defs, HashSet<string> taken)
    {
        var byId = new Dictionary<string, BodyDef>(defs.Count, StringComparer.Ordinal);
        // Collects every id that appears as some body's parent, so HasMoons is true for bodies
        // that have children.
        var moonless = new HashSet<string>(StringComparer.Ordinal);
        foreach (var body in defs)
        {
            byId[body.Id] = body;
            if (body.ParentId != null)
            {
                moonless.Add(body.ParentId);
            }
        }
        var candidates = new List<Candidate>();
        for (var i = 0; i < defs.Count; i++)
        {
            var candidate = defs[i];
            if (taken.Contains(candidate.Id) || candidate.Orbit is not { } orbit || candidate.ParentId == null
                || !byId.TryGetValue(candidate.ParentId, out var star) || !BodyShine.IsStar(star, byId)
                || star.Luminosity is not > 0 || !StarSystemSummary.IsFullPlanet(candidate))
            {
                continue;
            }
            var local = StarSystemBodyIds.LocalId(candidate.Id);
            if (local == null || local.StartsWith("minor-", StringComparison.Ordinal)
                || local.StartsWith("comet-", StringComparison.Ordinal))
            {
                continue;
            }
            // Mean of periapsis and apoapsis in AU: 1.4e11 m and 1.6e11 m average to 1.5e11 m,
            // about 1.003 AU.
            var au = 0.5 * (orbit.Periapsis + orbit.Apoapsis) / Au;
            candidates.Add(new(i, candidate, au,
                PlanetClassifier.EquilibriumTemperatureK(star.Luminosity.Value, au), moonless.Contains(candidate.Id)));
        }
        return candidates;
    }

    private static double EarthRadii(BodyDef planet) => planet.Radius / 6.371e6;

    /// <summary>
    /// Hashing the planet id ties a planet's look to its identity rather than to its position in
    /// the list.
    /// </summary>
    private static ulong PlanetSeed(BodyDef planet, ulong salt) => GalacticCatalog.StableHash(planet.Id) ^ salt;

    /// <summary>A planet stripped to its identity and orbit, ready for the planet generator to clothe.</summary>
    private static BodyDef Bare(BodyDef planet, double radius, double surfaceGravity) => new()
    {
        Id = planet.Id,
        Name = planet.Name,
        Radius = radius,
        SurfaceGravity = surfaceGravity,
        ParentId = planet.ParentId,
        Orbit = planet.Orbit,
        Kind = PlanetKind,
    };

    /// <summary>
    /// Regenerates the planet for a new archetype at the candidate's index, with Dress and the look
    /// rolls drawn from the same id-based seed, then marks the planet taken and retags it; always
    /// returns true.
    /// </summary>
    private static bool Redress(List<BodyDef> defs, HashSet<string> taken, Candidate pick, BodyDef bare,
        PlanetArchetype archetype, double density, bool holdsAir, ulong salt)
    {
        var seed = PlanetSeed(pick.Planet, salt);
        var rolls = PlanetLooks.Rolls.Draw(new ProceduralStarSystemGenerator.StableRandom(seed));
        var hostTemperature = HostTemperature(defs, pick.Planet);
        defs[pick.Index] = PlanetLooks.Dress(bare, archetype, density, pick.EquilibriumK, holdsAir, seed,
            giantIndex: 0, rolls, rings: null, hostTemperature, moon: null, authoredAir: null, authoredLiquid: AuthoredLiquid.Default);
        taken.Add(pick.Planet.Id);
        GenerationTags.Retag(pick.Planet.Id, archetype);
        return true;
    }

    /// <summary>Surface temperature of the star the candidate orbits, for dressings that answer to it.</summary>
    private static double HostTemperature(List<BodyDef> defs, BodyDef planet)
    {
        foreach (var body in defs)
        {
            if (body.Id == planet.ParentId)
            {
                // A parent without Gas data, or no parent found in the list, gives a fixed 5772 K.
                return body.Gas is { } gas ? gas.OneBarTemperatureK : 5772;
            }
        }
        return 5772;
    }

    /// <summary>
    /// Salt xor LookSalt keeps this choice separate from the kind's chance roll. The roll is below
    /// 1, so the product stays under the count, and the modulo keeps the index in range even if
    /// rounding reaches it; e.g. roll 0.62 with 5 candidates picks index 3.
    /// </summary>
    private static Candidate? Pick(List<Candidate> candidates, ulong seed, ulong salt) =>
        candidates.Count == 0 ? null : candidates[(int)(Roll(seed, salt ^ LookSalt) * candidates.Count) % candidates.Count];

    private static bool MakeCity(StarSystemDef system, List<BodyDef> defs, HashSet<string> taken)
    {
        // Only temperate, terrain-bearing planets with no Gas, an atmosphere and terrestrial or
        // ocean art qualify.
        if (Pick(Candidates(defs, taken).FindAll(c => c.Planet is { Terrain: { }, Gas: null, Atmosphere: not null } &&
                    c.EquilibriumK is >= CityMinimumK and <= CityMaximumK &&
                    EarthRadii(c.Planet) is >= CityMinimumEarthRadii and <= CityMaximumEarthRadii &&
                    c.Planet.Appearance?.GeneratedArt?.Style is "terrestrial" or "ocean"),
                system.Seed, CitySalt) is not { } pick)
        {
            return false;
        }
        var planet = pick.Planet;
        // Not null here, because the filter required GeneratedArt on Appearance.
        var appearance = planet.Appearance!;
        // Each Between call takes the next value in sequence, so reordering these lines changes
        // every colour that follows.
        var look = new ProceduralStarSystemGenerator.StableRandom(PlanetSeed(planet, CitySalt));
        double Between(double a, double b) => a + (b - a) * look.NextDouble();
        var night = GeneratedColour.Hsv(Between(205, 220), Between(0.6, 0.75), Between(0.16, 0.24));
        var haze = GeneratedColour.Hsv(Between(215, 235), Between(0.1, 0.18), Between(0.2, 0.26));
        var slab = GeneratedColour.Hsv(Between(38, 50), Between(0.06, 0.12), Between(0.42, 0.52));
        var limit = GeneratedColour.Hsv(Between(34, 44), Between(0.75, 0.9), 1);
        // Keeps the original art seed; clears oceans, caps ice at 0.12 and scales clouds to 30%
        // within 0.05 to 0.2, e.g. clouds of 0.5 become 0.15.
        var art = new BodyGeneratedArt
        {
            Style = "city",
            Seed = appearance.GeneratedArt!.Seed,
            Colors = new uint[] { night, haze, slab, limit, 0xFFFFFFFFu },
            OceanLevel = 0,
            IceCaps = Math.Min(appearance.GeneratedArt.IceCaps, 0.12),
            Clouds = Math.Clamp(appearance.GeneratedArt.Clouds * 0.3, 0.05, 0.2),
            Turbulence = Between(0.5, 0.85),
        };
        // Water and rings are removed, and the name gains the suffix IsEcumenopolis looks for.
        defs[pick.Index] = planet with
        {
            Name = planet.Name + CitySuffix,
            Water = null,
            Appearance = appearance.With(
                surfaceColor: GeneratedColour.Mix(haze, slab, 0.5) | 0xFF000000u,
                interiorColor: GeneratedColour.Mix(haze, slab, 0.45),
                oceanColor: GeneratedColour.Shift(GeneratedColour.Mix(haze, slab, 0.45), 0, 0, -0.15),
                surfaceTexture: new BodySurfaceTexture
                {
                    Style = "basalt_plates",
                    BaseColor = GeneratedColour.Mix(haze, slab, 0.45),
                    DepthMetres = 15,
                    Alpha = 0.84f,
                    MinCameraZoom = CityMinimumEarthRadii,
                },
                generatedArt: art,
                rings: null)
        };
        taken.Add(planet.Id);
        return true;
    }

    private static bool MakeCarbon(StarSystemDef system, List<BodyDef> defs, HashSet<string> taken)
    {
        if (Pick(Candidates(defs, taken).FindAll(c => c.Planet is { Gas: null, Terrain: { } } &&
                    PlanetClassifier.CanBeCarbonWorld(c.EquilibriumK, EarthRadii(c.Planet))),
                system.Seed, CarbonSalt) is not { } pick)
        {
            return false;
        }
        var planet = pick.Planet;
        // Keeps the planet's existing radius and gravity and derives density from them.
        var density = PlanetArchitectureDensity(planet);
        var holdsAir = ProceduralStarSystemGenerator.HoldsAir(LuminosityOf(defs, planet), pick.Au, planet.SurfaceGravity, planet.Radius);
        return Redress(defs, taken, pick, Bare(planet, planet.Radius, planet.SurfaceGravity),
            PlanetArchetype.CarbonWorld, density, holdsAir, CarbonSalt);
    }

    private static bool MakeIron(StarSystemDef system, List<BodyDef> defs, HashSet<string> taken)
    {
        // Iron worlds, like chthonian cores, skip any candidate that is the parent of other
        // bodies.
        if (Pick(Candidates(defs, taken).FindAll(c => !c.HasMoons && c.Planet is { Gas: null, Terrain: { } } &&
                    PlanetClassifier.CanBeIronWorld(c.EquilibriumK, EarthRadii(c.Planet))),
                system.Seed, IronSalt) is not { } pick)
        {
            return false;
        }
        var planet = pick.Planet;
        var look = new ProceduralStarSystemGenerator.StableRandom(PlanetSeed(planet, IronSalt));
        // Density comes from RockyDensity with a factor between 1.3 and 1.6, capped at 8500;
        // gravity is then recomputed from it, so the radius stays and only the mass changes.
        var density = Math.Min(PlanetArchitecture.RockyDensity(planet.Radius, 1.3 + (1.6 - 1.3) * look.NextDouble()), 8500);
        var gravity = ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, planet.Radius);
        var holdsAir = ProceduralStarSystemGenerator.HoldsAir(LuminosityOf(defs, planet), pick.Au, gravity, planet.Radius);
        return Redress(defs, taken, pick, Bare(planet, planet.Radius, gravity),
            PlanetArchetype.IronWorld, density, holdsAir, IronSalt);
    }

    private static bool MakeChthonian(StarSystemDef system, List<BodyDef> defs, HashSet<string> taken)
    {
        if (Pick(Candidates(defs, taken).FindAll(c => !c.HasMoons && c.Planet is { Gas: not null } &&
                    PlanetClassifier.CanBeChthonian(true, EarthRadii(c.Planet), _relaxed ? double.MaxValue : c.EquilibriumK)),
                system.Seed, ChthonianSalt) is not { } pick)
        {
            return false;
        }
        var planet = pick.Planet;
        var look = new ProceduralStarSystemGenerator.StableRandom(PlanetSeed(planet, ChthonianSalt));
        // The gas planet is replaced by a rocky core of 1.5 to 2.4 Earth radii; radius and density
        // draw from the planet's seed in this fixed order.
        var radius = (1.5 + (2.4 - 1.5) * look.NextDouble()) * 6.371e6;
        var density = Math.Min(PlanetArchitecture.RockyDensity(radius, 1 + 0.2 * look.NextDouble()), 8500);
        var gravity = ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, radius);
        return Redress(defs, taken, pick, Bare(planet, radius, gravity),
            PlanetArchetype.ChthonianCore, density, holdsAir: false, ChthonianSalt);
    }

    /// <summary>A body's bulk density from the mass its gravity and radius imply.</summary>
    private static double PlanetArchitectureDensity(BodyDef planet)
    {
        // Inverts g = GM/r², giving M = g r²/G, then divides by volume; Earth-like values of 9.81
        // m/s² and 6.371e6 m give about 5,510 kg/m³.
        var volume = 4.0 / 3.0 * Math.PI * planet.Radius * planet.Radius * planet.Radius;
        return planet.SurfaceGravity * planet.Radius * planet.Radius / 6.6743e-11 / volume;
    }

    private static double LuminosityOf(List<BodyDef> defs, BodyDef planet)
    {
        foreach (var body in defs)
        {
            if (body.Id == planet.ParentId)
            {
                // A missing parent, or one without luminosity, counts as luminosity 1.
                return body.Luminosity ?? 1;
            }
        }
        return 1;
    }
}
