/*
 * Sorts discovered bodies into catalogue families and sections and supplies display text for them.
 * FamilyOf first climbs to the body's system anchor with SystemAnchor, then matches the anchor's
 * Kind string, and sends asteroids on to AsteroidFamily, which splits them by periapsis and
 * semi-major axis in AU. SectionOf folds families into broader sections, and the two Describe
 * overloads return titles, descriptions and item nouns, each string passed through Loc.T. No state
 * is kept, so the methods can be called in any order.
 */
namespace GarleZa.Core.Career;

using GarleZa.Core.Bodies;

/// <summary>
/// Display title and description of a discovery catalogue section.
/// </summary>
public readonly record struct DiscoveryBodySectionInfo(string Title, string Description);

/// <summary>
/// Presentation identity for a discovered family, with singular and plural item nouns.
/// </summary>
public readonly record struct DiscoveryBodyFamilyInfo(
    string Title, string Description, string ItemSingular, string ItemPlural);

/// <summary>
/// Groups discovered bodies into catalogue families and sections and describes them for display.
/// </summary>
public static class DiscoveryBodyTaxonomy {
    /// <summary>
    /// Metres in one AU. AsteroidFamily multiplies it by the system's length scale to get runtime
    /// units per AU.
    /// </summary>
    private const double AstronomicalUnitMetres = 149_597_870_700d;
    /// <summary>
    /// Compared with a strict less-than against periapsis in AU, so a periapsis of exactly 1.3 AU
    /// is not near-Earth.
    /// </summary>
    private const double NearEarthMaxPeriapsisAu = 1.3;
    private const double MainBeltMinSemiMajorAxisAu = 2d;
    /// <summary>
    /// Both main-belt bounds are inclusive: a semi-major axis of exactly 2 or 3.7 AU counts as main
    /// belt.
    /// </summary>
    private const double MainBeltMaxSemiMajorAxisAu = 3.7;

    /// <summary>Catalogue families in their fixed in-system presentation order.</summary>
    public static IReadOnlyList<DiscoveryBodyFamily> OrderedFamilies { get; } = Array.AsReadOnly([
        DiscoveryBodyFamily.RockyPlanets,
        DiscoveryBodyFamily.GiantPlanets,
        DiscoveryBodyFamily.DwarfPlanets,
        DiscoveryBodyFamily.NearEarthAsteroids,
        DiscoveryBodyFamily.MainBeltAsteroids,
        DiscoveryBodyFamily.Centaurs,
        DiscoveryBodyFamily.KuiperBeltObjects,
        DiscoveryBodyFamily.DetachedObjects,
        DiscoveryBodyFamily.Comets,
        DiscoveryBodyFamily.OtherAsteroids,
        DiscoveryBodyFamily.Star,
        DiscoveryBodyFamily.OtherBodies,
    ]);

    /// <summary>
    /// Returns the body-system anchor: the ancestor directly below the root. When the anchor is a
    /// binary, its heavier member is used instead.
    /// </summary>
    public static CelestialBody SystemAnchor(CelestialBody body) {
        // Climbs while the parent itself has a parent, stopping at the body whose parent is the
        // root. For a moon of a planet that orbits a root star, the loop stops at the planet. A
        // root body, or a body directly under it, is its own anchor.
        var anchor = body;
        while (anchor.Parent?.Parent is not null) anchor = anchor.Parent;
        // If HeavierBinaryMember is null, the anchor found by the walk is returned unchanged.
        return anchor.HeavierBinaryMember ?? anchor;
    }

    /// <summary>
    /// Classifies by the anchor's authored kind. Asteroids are further split by orbit; the system's
    /// length scale converts runtime lengths to AU before comparison.
    /// </summary>
    public static DiscoveryBodyFamily FamilyOf(CelestialBody body, SolarSystem system) {
        // Moons and other satellites are classified by their anchor's kind, not their own.
        var anchor = SystemAnchor(body);
        // Each comparison below is ordinal and ignores case. A null or unknown Kind matches none
        // of them and falls through to OtherBodies.
        string kind = anchor.Kind;
        if (string.Equals(kind, "star", StringComparison.OrdinalIgnoreCase)) return DiscoveryBodyFamily.Star;
        if (string.Equals(kind, "planet", StringComparison.OrdinalIgnoreCase)) {
            // A planet with no Gas value counts as rocky, and any non-null Gas makes it a giant.
            return anchor.Gas is null ? DiscoveryBodyFamily.RockyPlanets : DiscoveryBodyFamily.GiantPlanets;
        }
        if (string.Equals(kind, "dwarf planet", StringComparison.OrdinalIgnoreCase)) return DiscoveryBodyFamily.DwarfPlanets;
        if (string.Equals(kind, "asteroid", StringComparison.OrdinalIgnoreCase)) {
            // Only asteroids need the system's length scale, because only they are split by orbit
            // size.
            return AsteroidFamily(anchor, system.LengthScale);
        }
        if (string.Equals(kind, "centaur", StringComparison.OrdinalIgnoreCase)) return DiscoveryBodyFamily.Centaurs;
        if (string.Equals(kind, "kuiper belt object", StringComparison.OrdinalIgnoreCase)) {
            return DiscoveryBodyFamily.KuiperBeltObjects;
        }
        if (string.Equals(kind, "detached object", StringComparison.OrdinalIgnoreCase)) return DiscoveryBodyFamily.DetachedObjects;
        if (string.Equals(kind, "comet", StringComparison.OrdinalIgnoreCase)) return DiscoveryBodyFamily.Comets;
        return DiscoveryBodyFamily.OtherBodies;
    }

    /// <summary>
    /// The seven small-body families share one section. OtherBodies, and any value not listed, land
    /// in Other.
    /// </summary>
    public static DiscoveryBodySection SectionOf(DiscoveryBodyFamily family) => family switch {
        DiscoveryBodyFamily.RockyPlanets or DiscoveryBodyFamily.GiantPlanets => DiscoveryBodySection.Planets,
        DiscoveryBodyFamily.DwarfPlanets => DiscoveryBodySection.DwarfPlanets,
        DiscoveryBodyFamily.NearEarthAsteroids or DiscoveryBodyFamily.MainBeltAsteroids or
        DiscoveryBodyFamily.Centaurs or DiscoveryBodyFamily.KuiperBeltObjects or
        DiscoveryBodyFamily.DetachedObjects or DiscoveryBodyFamily.Comets or
        DiscoveryBodyFamily.OtherAsteroids => DiscoveryBodySection.SmallBodyPopulations,
        DiscoveryBodyFamily.Star => DiscoveryBodySection.Star,
        _ => DiscoveryBodySection.Other,
    };

    /// <summary>
    /// The default arm covers Other and any section value not listed above.
    /// </summary>
    public static DiscoveryBodySectionInfo Describe(DiscoveryBodySection section) => section switch {
        DiscoveryBodySection.Planets => new(
            Loc.T("PLANETS"),
            Loc.T("Planets dominate their orbital neighborhood. Their moons stay nested inside the planet they orbit.")),
        DiscoveryBodySection.DwarfPlanets => new(
            Loc.T("DWARF PLANETS"),
            Loc.T("Dwarf planets are rounded worlds that orbit the Sun without clearing their orbital neighborhood.")),
        DiscoveryBodySection.SmallBodyPopulations => new(
            Loc.T("SMALL-BODY POPULATIONS"),
            Loc.T("Small bodies are separated by orbit and origin, so nearby asteroids, belts, centaurs, and comets remain distinct.")),
        DiscoveryBodySection.Star => new(
            Loc.T("CENTRAL STAR"),
            Loc.T("The system's star is the source of its light, heat, and dominant gravity.")),
        _ => new(Loc.T("OTHER BODIES"), Loc.T("Unusual or mod-authored systems that do not fit a standard Solar System lesson.")),
    };

    /// <summary>
    /// Planet-like and unclassified families count their items as systems, small-body families as
    /// objects, and the star family as stars. The default arm serves OtherBodies and any unlisted
    /// value.
    /// </summary>
    public static DiscoveryBodyFamilyInfo Describe(DiscoveryBodyFamily family) => family switch {
        DiscoveryBodyFamily.RockyPlanets => new(
            Loc.T("ROCKY PLANETS"),
            Loc.T("Dense planets with a solid surface and no deep gas envelope."), Loc.T("system"), Loc.T("systems")),
        DiscoveryBodyFamily.GiantPlanets => new(
            Loc.T("GIANT PLANETS"),
            Loc.T("Gas- and ice-rich planets whose cloud tops are not landable; their moons are separate worlds."), Loc.T("system"), Loc.T("systems")),
        DiscoveryBodyFamily.DwarfPlanets => new(
            Loc.T("DWARF PLANET SYSTEMS"),
            Loc.T("One class spanning belt worlds and distant trans-Neptunian worlds."), Loc.T("system"), Loc.T("systems")),
        DiscoveryBodyFamily.NearEarthAsteroids => new(
            Loc.T("NEAR-EARTH ASTEROIDS"),
            Loc.T("Asteroids with perihelion inside 1.3 AU, entering the rocky-planet region."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.MainBeltAsteroids => new(
            Loc.T("MAIN ASTEROID BELT"),
            Loc.T("Rocky remnants concentrated between Mars and Jupiter in the Solar System's main belt."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.Centaurs => new(
            Loc.T("CENTAURS"),
            Loc.T("Small bodies on unstable paths among the giant planets, between Kuiper-belt objects and comets."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.KuiperBeltObjects => new(
            Loc.T("KUIPER BELT"),
            Loc.T("Icy bodies in the broad belt beyond Neptune."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.DetachedObjects => new(
            Loc.T("DETACHED OBJECTS"),
            Loc.T("Remote worlds whose orbits remain far beyond Neptune and are only weakly influenced by it."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.Comets => new(
            Loc.T("COMETS"),
            Loc.T("Ice-rich visitors that can travel from distant reservoirs into the inner Solar System."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.OtherAsteroids => new(
            Loc.T("OTHER ASTEROID POPULATIONS"),
            Loc.T("Asteroids outside the near-Earth region and the main belt."), Loc.T("object"), Loc.T("objects")),
        DiscoveryBodyFamily.Star => new(Loc.T("THE SUN"), Loc.T("The central star rather than a planet or small body."), Loc.T("star"), Loc.T("stars")),
        _ => new(Loc.T("UNCLASSIFIED SYSTEMS"), Loc.T("Bodies whose authored kind is not part of the standard taxonomy."), Loc.T("system"), Loc.T("systems")),
    };

    private static DiscoveryBodyFamily AsteroidFamily(CelestialBody body, double lengthScale) {
        // A missing orbit, or a scale that is NaN, infinite, zero or negative, makes the body
        // OtherAsteroids. This also keeps the divisions below from using a zero or invalid
        // divisor.
        if (body.Orbit is not { } orbit || !double.IsFinite(lengthScale) || lengthScale <= 0) {
            return DiscoveryBodyFamily.OtherAsteroids;
        }
        double metresPerAu = AstronomicalUnitMetres * lengthScale;
        // The near-Earth test runs first, so an orbit with periapsis below 1.3 AU is near-Earth
        // even when its semi-major axis lies in the main-belt range. Example: with scale 0.1 there
        // are about 1.496e10 units per AU, so a periapsis of 1.5e10 is about 1.003 AU, which makes
        // the body near-Earth.
        if (orbit.PeriapsisRadius / metresPerAu < NearEarthMaxPeriapsisAu) {
            return DiscoveryBodyFamily.NearEarthAsteroids;
        }
        // Example: at scale 1, a semi-major axis of 4.04e11 m is about 2.7 AU, which is main belt.
        // At about 4 AU the body falls through to OtherAsteroids.
        double semiMajorAxisAu = orbit.SemiMajorAxis / metresPerAu;
        if (semiMajorAxisAu >= MainBeltMinSemiMajorAxisAu && semiMajorAxisAu <= MainBeltMaxSemiMajorAxisAu) {
            return DiscoveryBodyFamily.MainBeltAsteroids;
        }
        return DiscoveryBodyFamily.OtherAsteroids;
    }
}
