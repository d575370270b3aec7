/*
 * Reads a hand-written star system from JSON, checks it, and turns it into the same list of body
 * definitions that generated systems produce. Parse reads the top-level object, each body through
 * ParseEntry and each procedural planet rule, then runs CheckStructure before the constructor
 * runs, so later code can rely on those checks. The constructor picks the primary star, the first
 * nova and dimming, and measures the system's reach. Compose builds the catalog lazily on first
 * use: authored bodies in file order, then capped spheres of influence, generated moons and rules
 * in order, with a final validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A hand-written star system read from a JSON file, built to the same catalog a
/// galaxy system produces.
///
/// <para>Every body has a local id in the file and is played under the full id
/// <see cref="StarSystemBodyIds.Body"/> makes of it. <c>"star"</c> is the id of the one
/// body without a parent.</para>
///
/// <para>Stars are given in solar units (<c>massSolar</c>, <c>radiusSolar</c>), planets in
/// Earth units (<c>massEarth</c>, <c>radiusEarth</c>), and every orbit in astronomical
/// units.</para>
///
/// <para><c>"proceduralPlanets"</c> adds generated planets to a host star or black hole
/// within an orbit band. Rules are resolved in the order written, so writing them out of
/// order changes the system.</para>
/// </summary>
public sealed class KnownStarSystem
{
    /// <summary>
    /// ParseEntry also uses this constant as the JSON key for a body's star object, so changing it
    /// renames both the root id and that field.
    /// </summary>
    public const string RootLocalId = "star";

    /// <summary>The reserved prefix: a local id may not start with it.</summary>
    private const string ProceduralPrefix = "planet-";

    /// <summary>
    /// Parsed bodies in file order. The constructor and the lookups take the first match, so the
    /// order decides which black hole, nova and dimming are used.
    /// </summary>
    private readonly List<Entry> _entries;
    /// <summary>
    /// Procedural planet rules in file order. Compose applies them in this order while carrying a
    /// running seed index, so reordering them renumbers the generated planets.
    /// </summary>
    private readonly List<PlanetRule> _rules;
    /// <summary>
    /// Built on first read of Value, so parsing never composes bodies. BuildCatalog skips this
    /// cache while collection is open.
    /// </summary>
    private readonly Lazy<IReadOnlyList<BodyDef>> _catalog;

    /// <summary>The system's id.</summary>
    public string SystemId { get; }

    /// <summary>Stars and black holes in the system, counting both members of a pair.</summary>
    public int StarCount { get; }

    /// <summary>The most massive star, or a black hole that outweighs every star.</summary>
    public StellarParameters PrimaryStar { get; }

    /// <summary>
    /// Name of the entry whose local id is "star", or null when no entry has that id.
    /// </summary>
    public string? RootName
        => _entries.FirstOrDefault(e => e.LocalId == RootLocalId)?.Name;

    /// <summary>
    /// The nova the system replays, when one of its stars carries a disk
    /// (<see cref="Disk"/>) and authors one.
    /// </summary>
    public NovaDef? Nova { get; }

    /// <summary>The dimming the system's light follows, when one is
    /// authored; <c>null</c> otherwise.</summary>
    public StarDimmingDef? Dimming { get; }

    /// <summary>
    /// Where a real star with a measured position sits on the galactic map, or
    /// <c>null</c> for a system the file gives no catalog position.
    /// </summary>
    public CatalogPlacement? Placement { get; }

    /// <summary>The reach of the whole system, whatever order the file lists it in.</summary>
    public double ExtentAu { get; }

    /// <summary>
    /// Called only from Parse, after CheckStructure has passed, so entries are unique, linked and
    /// each hold exactly one kind.
    /// </summary>
    private KnownStarSystem(
        string systemId, List<Entry> entries, List<PlanetRule> rules,
        CatalogPlacement? placement)
    {
        // Fields are set before the loop below, since Compose and the lookups read them later.
        SystemId = systemId;
        _entries = entries;
        _rules = rules;
        Placement = placement;

        // Heaviest star so far; stays null when the file has only black holes.
        StellarParameters? star = null;
        // First black hole, turned into stellar parameters so it can compete with the stars for
        // PrimaryStar.
        StellarParameters? hole = null;
        foreach (Entry entry in entries)
        {
            // The first black hole stands in as the primary when it outweighs every star.
            if (entry.BlackHole is { } hole0)
            {
                // Every black hole entry adds to StarCount, even though only the first one is kept
                // as a candidate.
                StarCount++;
                // Gravitational parameter from solar masses, used only to get the Schwarzschild
                // radius below.
                double mu = BlackHolePhysics.MuOf(hole0.SolarMasses);
                // The ??= keeps only the first black hole. Its radius is the Schwarzschild radius
                // in metres divided by the solar radius (6.9634e8 m), giving solar units.
                // Temperature and zero luminosity are fixed values.
                hole ??= new StellarParameters
                {
                    Class = StellarClass.BlackHole,
                    SpectralType = "BH",
                    TemperatureK = 4200,
                    RadiusSolar = BlackHolePhysics.SchwarzschildRadius(mu)
                        / 6.9634e8,
                    MassSolar = hole0.SolarMasses,
                    LuminositySolar = 0,
                };
            }

            // Pair and planet entries carry no Star, so only real stars take part in this
            // comparison.
            if (entry.Star is { } star1)
            {
                StarCount++;
                // Strict > keeps the earlier star when two masses tie.
                if (star == null || star1.MassSolar > star.MassSolar) star = star1;
            }
        }

        // The hole wins only when strictly heavier. For example, a 4 solar-mass hole beats a 1
        // solar-mass star, but a tie at 1 goes to the star.
        StellarParameters? primary = hole != null && (star == null || hole.MassSolar > star.MassSolar) ? hole : star;
        // A file with only pairs and planets has no primary and is rejected here.
        if (primary == null)
            throw new InvalidDataException($"Known system '{systemId}' has no star or black hole.");
        PrimaryStar = primary;

        // The nova comes from the first entry in file order whose accretion disk authors one.
        Nova = entries
            .Select(entry => entry.Accretion?.Nova)
            .FirstOrDefault(nova => nova != null);
        // Same first-in-file-order rule as the nova.
        Dimming = entries.Select(e => e.Dimming).FirstOrDefault(d => d != null);

        // Compose is only referenced here and does not run until the catalog is first asked for.
        _catalog = new Lazy<IReadOnlyList<BodyDef>>(Compose);
        // The extent is computed eagerly from the parsed data and needs no composed bodies.
        ExtentAu = MeasureExtentAu(entries, rules);
    }

    /// <summary>
    /// How far the system's authored orbits reach, in au. A companion pair pushes the
    /// reach out by its own orbit; procedural planets widen it further.
    /// </summary>
    private static double MeasureExtentAu(List<Entry> entries, List<PlanetRule> rules)
    {
        // Ids are unique after Parse, so no entry is overwritten here.
        var byId = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Maps each pair member's local id to its pair entry, so a member's reach can climb
        // through the pair instead of its (absent) parent.
        var pairOf = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (Entry entry in entries)
        {
            byId[entry.LocalId] = entry;
            if (entry.Pair is var (primary, secondary, _))
            {
                pairOf[primary] = entry;
                pairOf[secondary] = entry;
            }
        }

        // Distance from the root to the farthest point of a body, in au: the apoapses along its
        // chain of parents added up. Once depth passes the entry count the step returns 0, which
        // bounds the recursion.
        double Bound(string? localId, int depth)
        {
            // Unknown ids, the end of a chain and too-deep chains all contribute 0.
            if (localId == null || depth > entries.Count || !byId.TryGetValue(localId, out Entry? entry))
                return 0;
            // Apoapsis a(1+e). For example, a = 2 au and e = 0.5 give 3 au. Bodies without an
            // orbit add nothing.
            double own = entry.Orbit is { } orbit
                ? orbit.SemiMajorAxisAu * (1.0 + orbit.Eccentricity)
                : 0;
            // A pair member adds the pair's own orbit, then the reach of the pair itself.
            if (pairOf.TryGetValue(localId, out Entry? pair))
            {
                // Pair members have no orbit of their own (CheckStructure forbids it), so their
                // reach is the pair's apoapsis plus wherever the pair itself sits.
                Orbit companion = pair.Pair!.Value.Orbit;
                return own + companion.SemiMajorAxisAu * (1.0 + companion.Eccentricity)
                    + Bound(pair.LocalId, depth + 1);
            }
            // Without a pair, the reach climbs to the parent, one level deeper.
            return own + Bound(entry.Parent, depth + 1);
        }

        double extent = 0;
        // The extent is the largest reach of any authored body.
        foreach (Entry entry in entries) extent = Math.Max(extent, Bound(entry.LocalId, 0));
        // A rule reaches its host's position plus its outer band. For example, a rule on the root
        // star with maxOrbitAu 40 gives 0 + 40 = 40 au.
        foreach (PlanetRule rule in rules)
            extent = Math.Max(extent, Bound(rule.Host, 0) + rule.MaximumOrbitAu);
        return extent;
    }

    /// <summary>
    /// The composed catalog, built once and kept. While catalog collection is open
    /// (<see cref="GenerationTags"/>) it is composed again.
    /// </summary>
    public IReadOnlyList<BodyDef> BuildCatalog()
        => GenerationTags.Collecting ? Compose() : _catalog.Value;

    /// <summary>
    /// Builds the system from its catalog.
    /// </summary>
    public SolarSystem Build(SolarSystemScale scale, TerrainGeneration terrainGeneration)
        => SolarSystem.FromCatalog(BuildCatalog(), scale, terrainGeneration);

    /// <summary>
    /// Turns a file-local id into the full id used in the catalog; every cross-reference in Compose
    /// goes through it.
    /// </summary>
    private string Full(string localId) => StarSystemBodyIds.Body(SystemId, localId);

    /// <summary>
    /// Builds the body list. Authored entries come first in file order; then sphere caps, generated
    /// moons and rule planets are added, each step reading the bodies already in the list. The
    /// using ends the variety scope when Compose returns or throws.
    /// </summary>
    private IReadOnlyList<BodyDef> Compose()
    {
        using PlanetLooks.VarietyScope variety = PlanetLooks.BeginVariety();

        // The local id of the pair each pair member belongs to.
        var pairOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each pair member to the pair's local id, so members are parented to the pair's
        // barycenter body.
        foreach (Entry entry in _entries)
        {
            if (entry.Pair is var (primary, secondary, _))
            {
                pairOf[primary] = entry.LocalId;
                pairOf[secondary] = entry.LocalId;
            }
        }

        var defs = new List<BodyDef>(_entries.Count + 8);
        foreach (Entry entry in _entries)
        {
            // A pair member takes the pair as its parent and is flagged fromPair. Its own orbit is
            // null, since members have no parent or orbit of their own.
            bool fromPair = pairOf.TryGetValue(entry.LocalId, out string? host);
            string? parent = fromPair ? host : entry.Parent;
            string? parentId = parent == null ? null : Full(parent);
            // Converts au and degrees into the catalog's orbit form; missing angles are filled
            // from the id's hash.
            BodyOrbitDef? orbit = entry.Orbit == null ? null : OrbitDef(entry.LocalId, entry.Orbit);

            string id = Full(entry.LocalId);
            if (entry.Star is { } star)
            {
                // The star body comes first; disk, dimming, cluster sphere and rings are layered
                // on with with-expressions.
                BodyDef star0 = StarBodyFactory.Build(id, entry.Name, star, parentId, orbit, fromPair);
                Disk? disk = entry.Accretion;
                // ResolveDisk runs again here with Full, so the donor becomes a full catalog id.
                // CheckStructure has already accepted the same disk, so it should not throw now.
                if (disk != null)
                    star0 = star0 with { Accretion = ResolveDisk(entry, disk, _entries, Full) };

                // Dimming goes into the star look, creating an empty appearance and star look when
                // the builder left them null.
                if (entry.Dimming is { } dimming)
                {
                    // Any appearance the builder gave the star is kept.
                    star0 = star0 with
                    {
                        Appearance = (star0.Appearance ?? new BodyAppearance()).With(
                            star: (star0.Appearance?.Star ?? new BodyStarLook()) with
                            {
                                Dimming = dimming,
                            }),
                    };
                }

                // ParseEntry guarantees that a cluster star has an orbit, and CheckStructure that
                // its parent is a black hole, so the ! operators here rely on those checks.
                if (entry.NuclearCluster)
                {
                    // The sphere follows from the star's periapsis around its black hole.
                    double muEnvelope = BlackHolePhysics.MuOf(
                        _entries.Find(e => e.LocalId == entry.Parent)!.BlackHole!.Value.SolarMasses);
                    // The sphere comes out in metres and is divided by 1000 to store km. This
                    // branch never applies WithRings, so a cluster star's authored rings are not
                    // added.
                    defs.Add(NuclearStarCluster.Mark(star0 with
                    {
                        SoiRadiusKm = NuclearStarCluster.SphereRadius(
                            orbit!.Value.Periapsis, star0.AuthoredMu, muEnvelope) / 1000.0,
                    }));
                }
                else defs.Add(WithRings(star0, entry.Rings));
            }
            else if (entry.BlackHole is { } hole)
                defs.Add(BlackHolePhysics.Body(
                    id, entry.Name, hole.SolarMasses, hole.Accretion, parentId, orbit, fromPair));
            else if (entry.Pair is var (a, b, pairOrbit))
                defs.Add(new BodyDef
                {
                    Id = id,
                    Name = entry.Name,
                    ParentId = parentId,
                    Orbit = orbit,
                    Binary = new BodyBinaryDef(Full(a), Full(b), OrbitDef(entry.LocalId, pairOrbit)),
                });
            else if (entry.Planet is var (massEarth, radiusEarth))
            {
                // 6.371e6 is Earth's mean radius in metres.
                double radiusMetres = radiusEarth * 6.371e6;
                // Earth's GM in m³/s² scales the mass into a gravitational parameter.
                double mu = massEarth * 3.986004418e14;
                // Surface gravity is mu/r². One Earth mass at one Earth radius gives about 9.82
                // m/s².
                double gravity = mu / (radiusMetres * radiusMetres);
                // A moon's light comes from whatever its parent planet orbits; a planet's light
                // comes from its own parent. PlanetHost gives null when that is a black hole or a
                // planet.
                Entry? moonParent = MoonParent(entry);
                StellarParameters? planetHost = moonParent != null
                    ? PlanetHost(moonParent.Parent)
                    : PlanetHost(parent);
                // ParseEntry requires an orbit for every planet, so orbit! holds. For a moon, the
                // parent planet's semi-major axis is passed as the last argument.
                BodyDef planet = ProceduralStarSystemGenerator.KnownPlanet(
                    id, entry.Name, parentId, radiusMetres, gravity, orbit!.Value,
                    planetHost, false, entry.World, moonParent?.Orbit?.SemiMajorAxisAu);
                // Rings are added only if KnownPlanet gave the planet an appearance; see
                // WithRings.
                defs.Add(WithRings(planet, entry.Rings));
            }
        }

        // Spheres of influence, once every authored body is built.
        CapEccentricSpheres(defs);
        // Generated moons for the authored planets.
        AddMoons(defs);

        // Running index for generated planet numbering, starting at 1. Each rule that uses it
        // moves it on by the number of planets the rule added.
        int seedIndex = 1;
        foreach (PlanetRule rule in _rules)
        {
            // Counts authored planets directly on this host; the count is passed to AddPlanets.
            int authored = 0;
            foreach (Entry entry in _entries)
                if (entry.Planet != null && entry.Parent == rule.Host) authored++;

            // Black-hole hosts go through GalaxyCorePlanets with a seed from the host's hash XORed
            // with a constant, and always advance seedIndex.
            Entry? hole = FindHole(rule.Host);
            if (hole is not null)
            {
                BlackHoleDef disk = hole.BlackHole!.Value;
                seedIndex += GalaxyCorePlanets.AddHolePlanets(
                    defs,
                    SystemId,
                    Full(rule.Host),
                    hole.Name,
                    disk.SolarMasses,
                    disk.Accretion,
                    GalacticCatalog.StableHash(Full(rule.Host)) ^ 0x9FB2_1C65_1E98_DF25UL,
                    rule.MinimumOrbitAu,
                    rule.MaximumOrbitAu,
                    rule.MinimumCount,
                    rule.MaximumCount,
                    seedIndex);
                // Skips the star path below, which would otherwise throw for a black hole.
                continue;
            }

            // CheckStructure only allows star or black-hole hosts, and black holes left above, so
            // this lookup finds a star.
            Entry hostEntry = FindStar(rule.Host);
            // In the galaxy's nucleus a star's planets may be numbered from its own first index.
            int countBefore = GalaxyCorePlanets.IsNucleus(SystemId)
                ? GalaxyCorePlanets.StarFirstIndex(Full(rule.Host)) ?? seedIndex
                : seedIndex;
            // Generated planets are appended to defs after every authored body and moon, seeded
            // from the host's stable hash so each compose gives the same result.
            int added = ProceduralStarSystemGenerator.AddPlanets(
                defs,
                SystemId,
                Full(rule.Host),
                hostEntry.Name,
                hostEntry.Star!,
                GalacticCatalog.StableHash(Full(rule.Host)),
                rule.MinimumOrbitAu, rule.MaximumOrbitAu,
                rule.MinimumCount, rule.MaximumCount,
                countBefore,
                authored,
                true,
                double.PositiveInfinity);
            // When a nucleus star supplies its own first index, the shared counter is left alone,
            // so later rules number from where they did before.
            if (countBefore == seedIndex) seedIndex += added;
        }

        // In the galaxy nucleus, crowded bodies are dropped and the rest are marked generated,
        // after all rules have added theirs.
        if (GalaxyCorePlanets.IsNucleus(SystemId))
        {
            GalaxyCorePlanets.DropCrowded(defs);
            GalaxyCorePlanets.MarkGenerated(defs);
        }

        // The whole list, generated parts included, is validated before it is handed out
        // read-only.
        BodyCatalogValidation.Validate(defs);
        return defs.AsReadOnly();
    }

    /// <summary>
    /// Caps the sphere of influence of each authored star and planet without an explicit
    /// sphere, so it stays inside the body's periapsis and, for a star, clear of the
    /// authored planets that share its host.
    /// </summary>
    private void CapEccentricSpheres(List<BodyDef> defs)
    {
        // Snapshot taken before any cap. Caps change only SoiRadiusKm, while this map is read for
        // AuthoredMu, Radius and Binary, so the stale entries give the same answers.
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (BodyDef def in defs) byId[def.Id] = def;

        for (int i = 0; i < defs.Count; i++)
        {
            BodyDef def = defs[i];
            // Roots, bodies without an orbit and bodies with a sphere already set keep their
            // value.
            if (def.Orbit is not { } orbit) continue;
            string? parentId = def.ParentId;
            if (parentId == null) continue;
            if (def.SoiRadiusKm != null) continue;
            // Only the bodies the file authored; generated planets and moons are left as
            // they are.
            string? localId = StarSystemBodyIds.LocalId(def.Id);
            // Ids from which no local id can be recovered are skipped.
            if (localId == null) continue;
            // Generated bodies are not in _entries, and black holes and pairs map to null, so only
            // authored stars and planets are capped.
            EntryKind? kind = AuthoredKind(localId);
            if (kind == null) continue;

            // The sphere scales with the mass ratio to the power 0.4.
            double parentMu = Mu(parentId, byId);
            if (parentMu <= 0 || def.AuthoredMu <= 0) continue;
            // Sphere radius scales as (m/M)^0.4 times the mean distance. Earth around the Sun
            // gives about (3.0e-6)^0.4 ≈ 0.0062, and 0.0062 × 1.496e11 m ≈ 9.2e8 m.
            double ratio = DeterministicMath.Pow(def.AuthoredMu / parentMu, 0.4);
            double semiMajor = (orbit.Periapsis + orbit.Apoapsis) * 0.5 * ratio;
            // A pair parent is a barycenter with no surface, so only a single parent's radius is
            // added.
            double escape = byId.TryGetValue(parentId, out BodyDef? parent) && parent.Binary == null
                ? parent.Radius
                : 0;

            // The sphere must stay inside the periapsis once the parent's radius is added,
            // and a star's sphere must leave a gap to the orbits of planets inside its own.
            double candidate = semiMajor + escape;
            // If the sphere plus the parent's radius still fits inside periapsis, it stays.
            // Otherwise the ratio is applied to periapsis instead of the mean distance, which
            // shrinks it for eccentric orbits.
            double suggested = candidate < orbit.Periapsis ? semiMajor
                : orbit.Periapsis * ratio;
            // A star orbiting a host may share it with authored planets closer in; its sphere must
            // not reach their orbits or spheres.
            if (kind == EntryKind.Star)
            {
                foreach (BodyDef sibling in defs)
                {
                    if (ReferenceEquals(sibling, def) || sibling.ParentId != parentId) continue;
                    if (sibling.Orbit is not { } siblingOrbit) continue;
                    // Only planets whose whole orbit lies inside this star's periapsis are
                    // considered.
                    if (siblingOrbit.Apoapsis >= orbit.Periapsis) continue;
                    if (sibling.Binary != null) continue;
                    string? siblingLocal = StarSystemBodyIds.LocalId(sibling.Id);
                    if (siblingLocal == null) continue;
                    EntryKind? siblingKind = AuthoredKind(siblingLocal);
                    if (siblingKind != EntryKind.Planet) continue;

                    double siblingSemiMajor = (siblingOrbit.Periapsis + siblingOrbit.Apoapsis) * 0.5;
                    double siblingMajor = sibling.AuthoredMu > 0
                        ? siblingSemiMajor * DeterministicMath.Pow(sibling.AuthoredMu / parentMu, 0.4)
                        : 0;
                    // Gap is 85% of the room between this star's periapsis and the sibling's
                    // apoapsis plus sphere. A gap of zero or less is ignored rather than forcing
                    // the sphere to nothing.
                    double gap = (orbit.Periapsis - siblingOrbit.Apoapsis - siblingMajor) * 0.85;
                    if (gap > 0 && gap < suggested) suggested = gap;
                }
            }
            // Only a sphere smaller than the plain mass-ratio value is written, converted from
            // metres to km.
            if (suggested >= semiMajor) continue;
            defs[i] = def with { SoiRadiusKm = suggested / 1000.0 };
        }
    }

    /// <summary>
    /// Classifies the first entry with this id. Black holes, pairs and unknown ids give null and
    /// are never capped.
    /// </summary>
    private EntryKind? AuthoredKind(string localId)
    {
        foreach (Entry entry in _entries)
        {
            if (entry.LocalId != localId) continue;
            if (entry.Planet != null) return EntryKind.Planet;
            if (entry.Star != null) return EntryKind.Star;
            return null;
        }
        return null;
    }

    /// <summary>
    /// Rings are only merged into an existing appearance; a body built without one is returned
    /// unchanged.
    /// </summary>
    private static BodyDef WithRings(BodyDef def, BodyRings? rings)
    {
        if (rings == null || def.Appearance == null) return def;
        return def with { Appearance = def.Appearance.With(rings: rings) };
    }

    /// <summary>
    /// The authored parent of a moon, when <paramref name="entry"/> is a planet on an
    /// orbit around another planet.
    /// </summary>
    private Entry? MoonParent(Entry entry)
    {
        // Only a planet whose parent entry is also a planet counts; planets around stars, pairs or
        // black holes give null.
        if (entry.Planet == null || entry.Parent == null) return null;
        foreach (Entry parent in _entries)
        {
            if (parent.LocalId != entry.Parent) continue;
            return parent.Planet != null ? parent : null;
        }
        return null;
    }

    /// <summary>
    /// Adds generated moons to the file's planets that have no authored moons.
    /// </summary>
    private void AddMoons(List<BodyDef> defs)
    {
        // Map of built bodies by full id, used to find each authored planet and its host's mass.
        var builtById = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (BodyDef def in defs) builtById[def.Id] = def;

        var moons = new List<(BodyDef Def, string? Parent)>();
        // Collects planets that have authored moons; they get no generated ones.
        var wantedExclusion = new HashSet<string>(StringComparer.Ordinal);
        foreach (Entry entry in _entries)
        {
            Entry? parent = MoonParent(entry);
            if (parent is not null) wantedExclusion.Add(parent.LocalId);
        }
        var moonExclusions = new Dictionary<string, PlanetArchetype?>(StringComparer.Ordinal);
        foreach (Entry entry in _entries)
        {
            // Every authored planet not in that set is a candidate, keyed with its parent's local
            // id and its authored archetype.
            if (entry.Planet is null || wantedExclusion.Contains(entry.LocalId)) continue;
            if (!builtById.TryGetValue(Full(entry.LocalId), out BodyDef? def)) continue;
            moons.Add((def, entry.Parent));
            moonExclusions[def.Id] = entry.World?.Archetype;
        }
        foreach ((BodyDef moon, string? parentLocalId) in moons)
        {
            // An authored moon's parent is a planet, for which PlanetHost gives null, so moons get
            // no generated moons. Planets around a black hole are skipped the same way.
            StellarParameters? primary = PlanetHost(parentLocalId);
            if (primary is null) continue;
            string? hostId = moon.ParentId;
            if (hostId is null) continue;
            // Mass of the body the planet orbits; a pair parent sums both members through Mu.
            double hostMu = Mu(hostId, builtById);
            if (hostMu <= 0) continue;
            ProceduralStarSystemGenerator.AddKnownPlanetMoons(
                defs, SystemId, moon, hostMu, primary, moonExclusions[moon.Id]);
        }
    }

    /// <summary>
    /// Missing ids give 0. A binary's mass is the sum of its members', found recursively, so nested
    /// pairs add up.
    /// </summary>
    private static double Mu(string id, IReadOnlyDictionary<string, BodyDef> byId)
    {
        if (!byId.TryGetValue(id, out BodyDef? def)) return 0;
        if (def.Binary is { } binary) return Mu(binary.PrimaryId, byId) + Mu(binary.SecondaryId, byId);
        return def.AuthoredMu;
    }

    /// <summary>
    /// The entry with this id, when it is a black hole.
    /// </summary>
    private Entry? FindHole(string localId)
        => _entries.FirstOrDefault(entry => entry.LocalId == localId && entry.BlackHole != null);

    /// <summary>
    /// Throws with the system id when the id names no star, including when it names a black hole.
    /// </summary>
    private Entry FindStar(string localId)
    {
        Entry? star = _entries.FirstOrDefault(entry => entry.LocalId == localId && entry.Star != null);
        return star ?? throw new InvalidDataException($"Known system '{SystemId}': '{localId}' is not a star.");
    }

    /// <summary>
    /// The light a body hosted by this entry shines with: for a pair, both members'
    /// combined.
    /// </summary>
    private StellarParameters? PlanetHost(string? localId)
    {
        // Stars give their own parameters; planets and black holes give null.
        foreach (Entry entry in _entries)
        {
            if (entry.LocalId != localId) continue;
            if (entry.Star != null) return entry.Star;
            // A pair shines with both members combined. If one member is a black hole, its null
            // leaves the other member's light alone.
            if (entry.Pair is var (primary, secondary, _))
            {
                StellarParameters? a = PlanetHost(primary);
                StellarParameters? b = PlanetHost(secondary);
                return a != null && b != null
                    ? ProceduralStarSystemGenerator.CombinedHost(a, b)
                    : a ?? b;
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// Converts an authored orbit into periapsis and apoapsis in metres plus angles in radians.
    /// </summary>
    private BodyOrbitDef OrbitDef(string localId, Orbit orbit)
    {
        // 1.495978707e11 metres per astronomical unit.
        double semiMajor = orbit.SemiMajorAxisAu * 1.495978707e11;
        ulong hash = GalacticCatalog.StableHash(Full(localId));
        // Without an authored angle, the top 53 bits of the id's stable hash, scaled by 2^-53,
        // give a fraction in [0, 1) that is multiplied by 2π.
        double argument = orbit.ArgumentDeg is { } arg
            ? arg * Math.PI / 180.0
            : (hash >> 11) * (1.0 / (1UL << 53)) * Math.PI * 2;
        // The phase uses a second hash of the id with "#phase" appended, so it is not the same
        // fraction as the argument.
        double anomaly = orbit.AnomalyDeg is { } m
            ? m * Math.PI / 180.0
            : (GalacticCatalog.StableHash(Full(localId) + "#phase") >> 11) * (1.0 / (1UL << 53)) * Math.PI * 2;
        // Periapsis a(1−e) and apoapsis a(1+e). For example, a = 1 au and e = 0.2 give 0.8 and 1.2
        // au, in metres.
        return new BodyOrbitDef(
            semiMajor * (1.0 - orbit.Eccentricity),
            semiMajor * (1.0 + orbit.Eccentricity),
            argument, anomaly, orbit.Prograde);
    }

    /// <summary>
    /// Resolves a parsed accretion disk against the system: the star must be in a pair,
    /// the donor must be its pair partner, and the disk must fit inside the star's Roche
    /// lobe and reach past its surface.
    /// </summary>
    private static AccretionDiskDef ResolveDisk(
        Entry entry, Disk disk, List<Entry> entries, Func<string, string> id)
    {
        // Find the pair the star belongs to and the donor's entry.
        Entry? pair = null;
        // Scans every entry; when several match, the last pair holding the star and the last entry
        // with the donor's id are used.
        Entry? donor = null;
        foreach (Entry other in entries)
        {
            if (other.Pair is var (a, b, _) && (a == entry.LocalId || b == entry.LocalId))
                pair = other;
            if (other.LocalId == disk.Donor) donor = other;
        }
        // Rejects a star outside any pair, or a non-star carrying a disk.
        if (pair?.Pair is not var (primary, secondary, orbit)
            || entry.Star is not { } star)
            throw new InvalidDataException(
                Loc.F("body '{0}': an accretion disk needs a star in a pair", entry.LocalId));

        // The partner is whichever member of the pair is not this star.
        string companion = primary == entry.LocalId ? secondary : primary;
        // The donor must be the partner and a star; a black-hole partner is rejected.
        if (disk.Donor != companion || donor?.Star is not { } donorStar)
            throw new InvalidDataException(
                Loc.F("body '{0}': accretion donor '{1}' must be its pair partner '{2}'",
                    entry.LocalId, disk.Donor, companion));

        // Mass ratio of accretor to donor, used by both Roche formulas; both fractions are scaled
        // by the pair's semi-major axis.
        double q = star.MassSolar / donorStar.MassSolar;
        double separationAu = orbit.SemiMajorAxisAu;
        double roche = RocheGeometry.LobeRadiusFraction(q) * separationAu;
        // An authored outer radius wins; otherwise the disk is cut off at the tidal truncation
        // radius.
        double outer = disk.OuterRadiusAu is double outer0
            ? outer0
            : RocheGeometry.TidalTruncationFraction(q) * separationAu;
        // The outer edge must lie strictly inside the Roche lobe.
        if (outer >= roche)
            throw new InvalidDataException(
                Loc.F("body '{0}': the accretion disk ({1:0.####} AU) must fit inside its Roche lobe ({2:0.####} AU)",
                    entry.LocalId, outer, roche));
        // The outer edge, in metres, must lie outside the star's radius.
        if (outer * 1.495978707e11 <= StellarConstants.StarRadius(star.RadiusSolar))
            throw new InvalidDataException(
                Loc.F("body '{0}': the accretion disk must reach past the star's surface", entry.LocalId));

        // The donor id goes through the given function: unchanged during CheckStructure, full ids
        // during Compose.
        return new AccretionDiskDef
        {
            DonorId = id(disk.Donor),
            OuterRadiusMetres = outer * 1.495978707e11,
            Nova = disk.Nova,
        };
    }

    // ---- Parsing ----

    public static KnownStarSystem Parse(string json, string sourceName)
    {
        // Each listed exception type from parsing or checking is rethrown as InvalidDataException,
        // prefixed with the source name and keeping the original as inner exception.
        try
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidDataException(Loc.T("the file must hold a JSON object"));
            // Any top-level key outside this list is rejected.
            Only(root, "", "system", "sources", "catalog", "bodies", "proceduralPlanets");

            // An empty or missing system id throws, because RequiredString treats empty as
            // missing.
            string systemId = RequiredString(root, "system");

            CatalogPlacement? placement = root["catalog"] is JsonObject catalog
                ? ParsePlacement(catalog)
                : null;

            if (root["bodies"] is not JsonArray bodies)
                throw new InvalidDataException(Loc.T("'bodies' must be an array"));

            var entries = new List<Entry>(bodies.Count);
            // Duplicates are found case-insensitively after NFC normalization; ValidLocalId
            // already limits ids to lowercase ASCII.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonNode? node in bodies)
            {
                Entry entry = ParseEntry(node as JsonObject ?? throw new InvalidDataException(Loc.T("every body must be an object")));
                // Add returns false on a repeat, which raises the duplicate-id error.
                if (!seen.Add(entry.LocalId.Normalize(NormalizationForm.FormC)))
                    throw new InvalidDataException(Loc.F("duplicate body id '{0}'", entry.LocalId));
                entries.Add(entry);
            }

            // A missing or non-array proceduralPlanets is treated as no rules.
            var rules = new List<PlanetRule>();
            if (root["proceduralPlanets"] is JsonArray rulesArray)
            {
                foreach (JsonNode? node in rulesArray)
                {
                    JsonObject json0 = node as JsonObject
                        ?? throw new InvalidDataException(Loc.T("every proceduralPlanets rule must be an object"));
                    Only(json0, "proceduralPlanets", "host", "minOrbitAu", "maxOrbitAu", "minCount", "maxCount");
                    // Counts are read as numbers and cast to int, which drops any fractional part.
                    var rule = new PlanetRule(
                        RequiredString(json0, "host"),
                        RequiredNumber(json0, "minOrbitAu"),
                        RequiredNumber(json0, "maxOrbitAu"),
                        (int)RequiredNumber(json0, "minCount"),
                        (int)RequiredNumber(json0, "maxCount"));
                    // Needs 0 < min orbit < max orbit and 0 ≤ min count ≤ max count. For example,
                    // minCount 2 with maxCount 1 is rejected.
                    if (rule.MinimumOrbitAu <= 0 || rule.MaximumOrbitAu <= rule.MinimumOrbitAu
                        || rule.MinimumCount < 0 || rule.MaximumCount < rule.MinimumCount)
                        throw new InvalidDataException(Loc.F("proceduralPlanets rule for '{0}' has an empty range", rule.Host));
                    rules.Add(rule);
                }
            }

            // Links between bodies are checked only once every body is parsed, since a body may
            // name one listed after it.
            CheckStructure(entries, rules);
            return new KnownStarSystem(systemId, entries, rules, placement);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException
                                                    or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException(Loc.F("Known star system '{0}': {1}", sourceName, exception.Message), exception);
        }
    }

    /// <summary>
    /// Reads a catalog position. Galactic coordinates are used when galacticLongitudeDeg is
    /// present, and then galacticLatitudeDeg is required. Otherwise both equatorial fields are
    /// required.
    /// </summary>
    private static CatalogPlacement ParsePlacement(JsonObject json)
    {
        Only(
            json, "catalog",
            "name", "rightAscensionDeg", "declinationDeg",
            "galacticLongitudeDeg", "galacticLatitudeDeg",
            "distanceLightYears", "apparentMagnitude", "cluster");
        string name = RequiredString(json, "name");
        // Distance must be finite and above zero, and is passed into either projection.
        double distance = Positive(json, "distanceLightYears", "catalog");
        Vec2D position = json["galacticLongitudeDeg"] is not null
            ? GalacticProjection.FromGalactic(
                RequiredNumber(json, "galacticLongitudeDeg"),
                RequiredNumber(json, "galacticLatitudeDeg"),
                distance)
            : GalacticProjection.FromEquatorial(
                RequiredNumber(json, "rightAscensionDeg"),
                RequiredNumber(json, "declinationDeg"),
                distance);
        // A cluster value that is present but not an object throws.
        ClusterLink? cluster = json["cluster"] is { } link
            ? ParseClusterLink(link as JsonObject
                ?? throw new InvalidDataException(Loc.T("'catalog.cluster' must be an object")))
            : null;
        // Apparent magnitude is optional and stays null when absent.
        return new CatalogPlacement(name, position, distance, json["apparentMagnitude"]?.GetValue<double>(), cluster);
    }

    /// <summary>
    /// Links the system to a stock cluster by id and rank; an unknown cluster id throws.
    /// </summary>
    private static ClusterLink ParseClusterLink(JsonObject json)
    {
        Only(json, "catalog.cluster", "id", "rank");
        string id = RequiredString(json, "id");
        StarClusterDef? cluster = StarClusterCatalog.TryStockById(id);
        if (cluster == null)
            throw new InvalidDataException(
                Loc.F("'catalog.cluster': unknown star cluster '{0}'", id));
        double rank = RequiredNumber(json, "rank");
        int members = StarClusterMembers.MemberCount(cluster);
        // Rank must be a whole number below the member count. With 12 members, ranks 0 to 11 pass
        // and 12 or 2.5 fail.
        if (rank != Math.Floor(rank) || rank < 0 || rank >= members)
            throw new InvalidDataException(
                Loc.F("'catalog.cluster': rank must be a whole number from 0 to {0} for '{1}'",
                    members - 1, id));
        return new ClusterLink(id, (int)rank);
    }

    /// <summary>
    /// Reads one body object into an Entry, rejecting unknown keys and bodies that mix or lack
    /// kinds.
    /// </summary>
    private static Entry ParseEntry(JsonObject body)
    {
        Only(body, "body",
            "id", "name", "parent", "orbit", RootLocalId, "pair", "planet",
            "blackHole", "accretion", "rings", "dimming", "nuclearCluster");

        string id = RequiredString(body, "id");
        // Rejects empty ids, ids with characters outside a-z, 0-9 and '-', and ids using the
        // prefix kept for generated planets.
        if (!ValidLocalId(id))
            throw new InvalidDataException(
                Loc.F("body id '{0}' must be lowercase letters, digits and dashes, and must not start with '{1}'",
                    id, ProceduralPrefix));

        string name = RequiredString(body, "name");
        // Parent is optional here; CheckStructure later checks that it names a body in the file.
        string? parent = body["parent"]?.GetValue<string>();
        Orbit? orbit = body["orbit"] is JsonObject orbitJson
            ? ParseOrbit(orbitJson, id)
            : null;

        StellarParameters? star = null;
        (string, string, Orbit)? pair = null;
        (double, double)? planet = null;
        AuthoredWorld? world = null;

        // Each kind object found adds one; exactly one of star, pair, black hole or planet must be
        // present.
        int kinds = 0;
        if (body[RootLocalId] is JsonObject starJson)
        {
            kinds++;
            Only(starJson, id, "spectralType", "massSolar", "radiusSolar", "temperatureK",
                "luminositySolar", "color");
            double mass = Positive(starJson, "massSolar", id);
            double radius = Positive(starJson, "radiusSolar", id);
            double temperature = Positive(starJson, "temperatureK", id);
            string spectralType = RequiredString(starJson, "spectralType");
            // Class is derived from the authored mass, radius, temperature and spectral type;
            // luminosity must also be positive.
            star = new StellarParameters
            {
                Class = StellarParameters.Classify(mass, radius, temperature, spectralType),
                SpectralType = spectralType,
                MassSolar = mass,
                RadiusSolar = radius,
                TemperatureK = temperature,
                LuminositySolar = Positive(starJson, "luminositySolar", id),
                Color = ParseColor(starJson, "color", id),
            };
        }
        if (body["pair"] is JsonObject pairJson)
        {
            kinds++;
            Only(pairJson, id, "primary", "secondary", "semiMajorAxisAu",
                "eccentricity", "argumentOfPeriapsisDeg", "meanAnomalyDeg", "prograde");
            // A pair's orbit fields sit directly in the pair object, and this orbit is the
            // members' orbit around each other.
            pair = (RequiredString(pairJson, "primary"), RequiredString(pairJson, "secondary"),
                ParseOrbitFields(pairJson, id));
        }
        BlackHoleDef? blackHole = null;
        if (body["blackHole"] is JsonObject holeJson)
        {
            kinds++;
            Only(holeJson, id, "solarMasses", "accretion");
            blackHole = new BlackHoleDef
            {
                SolarMasses = Positive(holeJson, "solarMasses", id),
                Accretion = Math.Clamp((double?)holeJson["accretion"] ?? 0.0, 0.0, 1.0),
            };
        }
        if (body["planet"] is JsonObject planetJson)
        {
            kinds++;
            Only(planetJson, id, "massEarth", "radiusEarth", "archetype", "atmosphere", "liquid");
            planet = (Positive(planetJson, "massEarth", id), Positive(planetJson, "radiusEarth", id));
            world = AuthoredWorld.Parse(planetJson, id);
            // Planets always need both a parent and an orbit, which Compose relies on when it
            // builds them.
            if (parent == null || orbit == null)
                throw new InvalidDataException(
                    Loc.F("planet '{0}' needs a parent and an orbit", id));
        }
        if (kinds != 1)
            throw new InvalidDataException(
                Loc.F("body '{0}' must be exactly one of star, blackHole, pair or planet", id));
        // Any body with only one of parent and orbit is rejected, so a body has both or neither.
        if ((parent == null) != (orbit == null))
            throw new InvalidDataException(
                Loc.F("body '{0}': parent and orbit must be set together", id));

        Disk? accretion = null;
        // Only the disk's shape is read here; its link to a pair partner is checked in ResolveDisk
        // once all bodies are known.
        if (body["accretion"] is JsonObject disk)
        {
            if (star == null)
                throw new InvalidDataException(
                    Loc.F("body '{0}': only a star can carry an accretion disk", id));
            Only(disk, id, "donor", "outerRadiusAu", "nova");
            double? outerRadius = disk["outerRadiusAu"] is null ? null : Positive(disk, "outerRadiusAu", id);
            NovaDef? nova = null;
            if (disk["nova"] is JsonObject novaJson)
            {
                Only(novaJson, id, "recurrenceYears", "lastEruptionYear", "cycleSeconds",
                     "riseSeconds", "declineSeconds", "peakBrighteningMagnitudes",
                     "phaseSeconds");
                CodecErrors novaErrors = new();
                bool novaGood = true;
                // The codec collects problems in novaErrors. Either a cleared flag or any error
                // rejects the nova with the collected text.
                nova = BodyDefCodec.ReadNova(novaJson, id + ".accretion.nova", novaErrors, ref novaGood);
                if (!novaGood || novaErrors.IsNotEmpty)
                    throw new InvalidDataException(novaErrors.ToString());
            }
            accretion = new Disk(
                RequiredString(disk, "donor"),
                outerRadius,
                nova);
        }
        else if (body["accretion"] is not null)
            throw new InvalidDataException(Loc.F("body '{0}': 'accretion' must be an object", id));

        StarDimmingDef? dimming = null;
        if (body["dimming"] is JsonNode dimmingNode)
        {
            if (dimmingNode is not JsonObject dimmingJson)
                throw new InvalidDataException(Loc.F("body '{0}': 'dimming' must be an object", id));
            if (star == null)
                throw new InvalidDataException(
                    Loc.F("body '{0}': only a star's light can dim", id));
            CodecErrors dimErrors = new();
            bool dimGood = true;
            // A null result also fails, so a dimming object that reads to nothing is rejected.
            dimming = BodyDefCodec.ReadStarDimming(dimmingJson, id + ".dimming", dimErrors, ref dimGood);
            if (!dimGood || dimming == null || dimErrors.IsNotEmpty)
                throw new InvalidDataException(dimErrors.ToString());
        }

        BodyRings? rings = null;
        if (body["rings"] is JsonNode ringsNode)
        {
            if (ringsNode is not JsonObject ringsJson)
                throw new InvalidDataException(
                    Loc.F("body '{0}': 'rings' must be an object", id));
            if (star == null && planet == null)
                throw new InvalidDataException(
                    Loc.F("body '{0}': only a star or a planet can carry rings", id));
            CodecErrors ringsErrors = new();
            // Stars may have rings only as a dust disk; planets may have any rings.
            rings = BodyDefCodec.ReadRingsObject(ringsJson, id + ".rings", ringsErrors);
            if (rings == null || ringsErrors.IsNotEmpty)
                throw new InvalidDataException(ringsErrors.ToString());
            if (star != null && !rings.DustDisk)
                throw new InvalidDataException(
                    Loc.F("body '{0}': rings around a star must be a dust disk (\"dustDisk\": true)", id));
        }

        // Missing means false. A cluster star needs an orbit here, and CheckStructure later
        // requires its parent to be a black hole.
        bool nuclearCluster = body["nuclearCluster"]?.GetValue<bool>() ?? false;
        if (nuclearCluster && (star == null || orbit == null))
            throw new InvalidDataException(
                Loc.F("body '{0}': only a star on an orbit can be a nuclear cluster star", id));

        return new Entry(id, name, parent, orbit, star, pair, planet, blackHole, accretion, world, rings, dimming, nuclearCluster);
    }

    private static void CheckStructure(List<Entry> entries, List<PlanetRule> rules)
    {
        // Checks the links between bodies that single entries cannot check on their own, in a
        // fixed order, throwing at the first broken one.
        var byId = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (Entry entry in entries) byId[entry.LocalId] = entry;

        var insidePair = new HashSet<string>(StringComparer.Ordinal);
        foreach (Entry entry in entries)
        {
            if (entry.Pair is var (a, b, _))
            {
                // Each member must be a star or black hole in the file, have no parent of its own
                // and belong to only one pair.
                foreach (string member in new[] { a, b })
                {
                    // A pair member may be a star or a black hole.
                    if (!byId.TryGetValue(member, out Entry? memberEntry)
                        || (memberEntry.Star == null && memberEntry.BlackHole == null))
                        throw new InvalidDataException(
                            Loc.F("pair '{0}' member '{1}' must be a star or black hole in this file",
                                entry.LocalId, member));
                    if (memberEntry.Parent != null)
                        throw new InvalidDataException(
                            Loc.F("pair member '{0}' takes its orbit from the pair: remove its parent and orbit",
                                member));
                    if (!insidePair.Add(member))
                        throw new InvalidDataException(Loc.F("'{0}' is a member of two pairs", member));
                }
            }
        }

        // Roots are bodies with no parent that are not pair members. A pair without a parent
        // counts here, so it would need the id "star".
        int roots = 0;
        foreach (Entry entry in entries)
        {
            if (entry.Parent != null)
            {
                if (!byId.ContainsKey(entry.Parent))
                    throw new InvalidDataException(Loc.F("body '{0}' orbits unknown '{1}'", entry.LocalId, entry.Parent));
            }
            else if (!insidePair.Contains(entry.LocalId))
            {
                roots++;
                if (entry.LocalId != RootLocalId)
                    throw new InvalidDataException(Loc.F("the root body must have id '{0}', not '{1}'", RootLocalId, entry.LocalId));
            }
        }
        if (roots != 1)
            throw new InvalidDataException(Loc.F("exactly one body must have no parent (found {0})", roots));

        // Two levels deep, no further: moons hang on planets.
        foreach (Entry entry in entries)
        {
            // A moon (planet around a planet) may not have a host that itself orbits a planet, so
            // nesting stops at two planet levels.
            if (entry.Planet != null && entry.Parent != null && byId[entry.Parent].Planet != null)
            {
                Entry host = byId[entry.Parent];
                if (host.Parent != null && byId[host.Parent].Planet != null)
                    throw new InvalidDataException(
                        Loc.F("moon '{0}' orbits a moon", entry.LocalId));
            }
        }

        // Disks are resolved once here with unchanged ids, so a bad disk fails at parse time
        // instead of at first compose.
        foreach (Entry entry in entries)
            if (entry.Accretion is { } disk)
                ResolveDisk(entry, disk, entries, local => local);

        // A nuclear cluster star's parent must be a black hole, which Compose reads for the star's
        // sphere.
        foreach (Entry entry in entries)
            if (entry.NuclearCluster
                && (entry.Parent == null || byId[entry.Parent].BlackHole == null))
                throw new InvalidDataException(
                    Loc.F("nuclear cluster star '{0}' must orbit a black hole", entry.LocalId));

        // Every rule host must exist and be a star or black hole; Compose routes each kind to its
        // own generator.
        foreach (PlanetRule rule in rules)
        {
            // A black hole hosts procedural planets like a star.
            if (!byId.TryGetValue(rule.Host, out Entry? host)
                || (host.Star == null && host.BlackHole == null))
                throw new InvalidDataException(
                    Loc.F("proceduralPlanets host '{0}' must be a star or black hole in this file", rule.Host));
        }
    }

    /// <summary>
    /// Checks the allowed keys, then reads the orbit; pair orbits skip this and read their own
    /// object.
    /// </summary>
    private static Orbit ParseOrbit(JsonObject orbit, string id)
    {
        Only(orbit, id, "semiMajorAxisAu", "eccentricity", "argumentOfPeriapsisDeg", "meanAnomalyDeg", "prograde");
        return ParseOrbitFields(orbit, id);
    }

    private static Orbit ParseOrbitFields(JsonObject orbit, string id)
    {
        // Semi-major axis must be positive and eccentricity in [0, 1), which keeps periapsis above
        // zero and apoapsis finite.
        double semiMajorAxisAu = Positive(orbit, "semiMajorAxisAu", id);
        double eccentricity = RequiredNumber(orbit, "eccentricity");
        if (eccentricity < 0 || eccentricity >= 1)
            throw new InvalidDataException(Loc.F("body '{0}': eccentricity must be in [0, 1)", id));
        // Both angles are optional, and null makes OrbitDef draw them from a hash; prograde
        // defaults to true.
        return new Orbit(
            semiMajorAxisAu, eccentricity,
            orbit["argumentOfPeriapsisDeg"]?.GetValue<double>(),
            orbit["meanAnomalyDeg"]?.GetValue<double>(),
            orbit["prograde"]?.GetValue<bool>() ?? true);
    }

    /// <summary>
    /// Lowercase ASCII letters, digits and dashes only, never empty, never starting with "planet-".
    /// </summary>
    private static bool ValidLocalId(string id)
        => id.Length > 0 && !id.StartsWith(ProceduralPrefix, StringComparison.Ordinal)
           && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>
    /// An empty where gives the top-level message; otherwise the message names the body or section.
    /// </summary>
    private static void Only(JsonObject json, string where, params string[] allowed)
    {
        foreach (var (key, _) in json)
        {
            if (Array.IndexOf(allowed, key) < 0)
                throw new InvalidDataException(
                    where.Length == 0 ? Loc.F("unknown field '{0}'", key) : Loc.F("'{0}': unknown field '{1}'", where, key));
        }
    }

    /// <summary>
    /// A missing, non-string-valued or empty value throws "is required".
    /// </summary>
    private static string RequiredString(JsonObject json, string key)
        => (string?)json[key] is { Length: > 0 } value ? value : throw new InvalidDataException(Loc.F("'{0}' is required", key));

    /// <summary>
    /// NaN and infinities are rejected as if missing.
    /// </summary>
    private static double RequiredNumber(JsonObject json, string key)
        => (double?)json[key] is { } value && double.IsFinite(value) ? value : throw new InvalidDataException(Loc.F("'{0}' is required", key));

    /// <summary>
    /// Zero and negative values throw with the body id in the message.
    /// </summary>
    private static double Positive(JsonObject json, string key, string id)
    {
        double value = RequiredNumber(json, key);
        if (value <= 0) throw new InvalidDataException(Loc.F("body '{0}': '{1}' must be positive", id, key));
        return value;
    }

    /// <summary>
    /// A missing colour gives null; a present one must parse as #RRGGBB or #RRGGBBAA.
    /// </summary>
    private static uint? ParseColor(JsonObject json, string key, string id)
    {
        if (json[key] is null) return null;
        if (ColorHex.TryParse(json[key]!, out uint value)) return value;
        throw new InvalidDataException(Loc.F("body '{0}': '{1}' must be {2}", id, key, "a color \"#RRGGBB\" or \"#RRGGBBAA\""));
    }

    // ---- Model types ----

    private enum EntryKind { Planet, Star }

    /// <summary>
    /// One parsed body. Exactly one of Star, Pair, Planet or BlackHole is set; Pair holds member
    /// ids and their mutual orbit, and Planet holds Earth masses and radii.
    /// </summary>
    private sealed record Entry(
        string LocalId, string Name, string? Parent, Orbit? Orbit,
        StellarParameters? Star, (string Primary, string Secondary, Orbit Orbit)? Pair,
        (double MassEarth, double RadiusEarth)? Planet,
        BlackHoleDef? BlackHole = null,
        Disk? Accretion = null,
        AuthoredWorld? World = null,
        BodyRings? Rings = null,
        StarDimmingDef? Dimming = null,
        bool NuclearCluster = false);

    /// <summary>
    /// Catalog position in light years from the projection, with distance, optional magnitude and
    /// optional cluster link.
    /// </summary>
    public sealed record CatalogPlacement(
        string Name,
        Vec2D PositionLightYears,
        double DistanceLightYears,
        double? ApparentMagnitude,
        ClusterLink? Cluster = null);

    /// <summary>
    /// A system's claim on a cluster: its id, and which member of the cluster it is.
    /// </summary>
    public sealed record ClusterLink(string ClusterId, int Rank);

    /// <summary>
    /// One proceduralPlanets entry: host local id, orbit band in au and planet count range, checked
    /// non-empty in Parse.
    /// </summary>
    private sealed record PlanetRule(
        string Host, double MinimumOrbitAu, double MaximumOrbitAu, int MinimumCount, int MaximumCount);

    /// <summary>
    /// Authored orbit in au with angles in degrees; a null angle means it is drawn from the body's
    /// hash.
    /// </summary>
    private sealed record Orbit(
        double SemiMajorAxisAu, double Eccentricity,
        double? ArgumentDeg, double? AnomalyDeg, bool Prograde);

    /// <summary>
    /// Donor's local id, an optional outer radius in au (null means tidal truncation) and an
    /// optional nova.
    /// </summary>
    private sealed record Disk(string Donor, double? OuterRadiusAu, NovaDef? Nova);
}
