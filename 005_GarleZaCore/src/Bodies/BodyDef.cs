namespace GarleZa.Core.Bodies;

/// <summary>
/// A celestial body's orbit around its parent body, given by its periapsis and apoapsis
/// radii, argument of periapsis, mean anomaly at epoch and direction. The optional
/// elements default to a prograde orbit with no phase offset.
/// </summary>
public readonly struct BodyOrbitDef
{
    /// <summary>
    /// Periapsis and apoapsis are radii of the orbit. Semi-major axis = (Periapsis + Apoapsis) / 2
    /// and eccentricity = (Apoapsis − Periapsis) / (Apoapsis + Periapsis). For example, 700 and 900
    /// give a = 800 and e = 0.125.
    /// </summary>
    public double Periapsis { get; init; }
    public double Apoapsis { get; init; }
    public double ArgumentOfPeriapsis { get; init; }
    public double MeanAnomalyAtEpoch { get; init; }
    /// <summary>
    /// Only the constructor below defaults this to true. default(BodyOrbitDef) and an object
    /// initializer on new BodyOrbitDef() both leave it false, which makes the orbit retrograde.
    /// </summary>
    public bool Prograde { get; init; }

    /// <summary>
    /// Build orbits through this constructor so the optional elements get their stated defaults.
    /// </summary>
    public BodyOrbitDef(double periapsis, double apoapsis,
        double argumentOfPeriapsis = 0.0, double meanAnomalyAtEpoch = 0.0, bool prograde = true)
    {
        Periapsis = periapsis;
        Apoapsis = apoapsis;
        ArgumentOfPeriapsis = argumentOfPeriapsis;
        MeanAnomalyAtEpoch = meanAnomalyAtEpoch;
        Prograde = prograde;
    }
}

/// <summary>
/// A two-star system: the ids of its two member stars and the orbit of the secondary
/// relative to the primary.
/// </summary>
public readonly struct BodyBinaryDef
{
    /// <summary>
    /// OtherMember returns PrimaryId for any id that is not PrimaryId, including an id outside the
    /// pair, so check Lists first.
    /// </summary>
    public string PrimaryId { get; init; }
    public string SecondaryId { get; init; }
    public BodyOrbitDef RelativeOrbit { get; init; }

    public BodyBinaryDef(string primaryId, string secondaryId, BodyOrbitDef relativeOrbit)
    {
        PrimaryId = primaryId;
        SecondaryId = secondaryId;
        RelativeOrbit = relativeOrbit;
    }

    /// <summary>Whether a body id is one of this pair's member stars.</summary>
    public bool Lists(string bodyId) => bodyId == PrimaryId || bodyId == SecondaryId;

    /// <summary>The other member's id (the one that is not <paramref name="bodyId"/>).</summary>
    public string OtherMember(string bodyId) => bodyId == PrimaryId ? SecondaryId : PrimaryId;
}

/// <summary>
/// Immutable description of a celestial body (planet, moon, star, barycenter or black hole).
/// </summary>
public sealed record BodyDef
{
    /// <summary>
    /// As a record, two BodyDefs are equal only when every property matches. Lists held inside the
    /// nested structs compare by reference, not by content.
    /// </summary>
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>Mean radius, world units.</summary>
    public double Radius { get; init; }

    /// <summary>Surface gravity.</summary>
    public double SurfaceGravity { get; init; }

    /// <summary>Id of the central body this one orbits; null for the root/central body.</summary>
    public string? ParentId { get; init; }

    /// <summary>Present when this body orbits a parent; absent for the central body.</summary>
    public BodyOrbitDef? Orbit { get; set; }

    /// <summary>Present for a body with an atmosphere; absent makes this an airless body.</summary>
    public AtmosphereDef? Atmosphere { get; set; }

    /// <summary>Present for a body with an ocean; absent makes this land-only.</summary>
    public WaterDef? Water { get; set; }

    /// <summary>Present for a body with non-flat terrain; absent makes this terrain-free.</summary>
    public TerrainDef? Terrain { get; set; }

    /// <summary>Surface coloring appearance; null when none is authored.</summary>
    public BodyAppearance? Appearance { get; set; }

    /// <summary>The body's own heat; null when not authored.</summary>
    public BodyThermalEnvironment? ThermalEnvironment { get; init; }

    /// <summary>The body's radiation; null when not authored.</summary>
    public BodyRadiation? Radiation { get; init; }

    /// <summary>Optional full-body gas envelope.</summary>
    public GasEnvelopeDef? Gas { get; set; }

    /// <summary>Where this body stocks its on-site resources; absent = none authored.</summary>
    public BodyResources? Resources { get; init; }

    /// <summary>Discrete surface zone descriptor. Null = the body has no zones.</summary>
    public GroundZonesDef? GroundZones { get; init; }

    /// <summary>Body kind taxonomy, null/empty = Planet.</summary>
    public string? Kind { get; init; }

    /// <summary>Present for a binary's barycenter node.</summary>
    public BodyBinaryDef? Binary { get; set; }

    /// <summary>Whether this body is a binary's shared-COM barycenter node.</summary>
    public bool IsBarycenter => Binary != null;

    /// <summary>Whether this body is a member star of a binary.</summary>
    public bool BinaryMember { get; init; }

    /// <summary>Spawn angle on the parent's orbit; absent = the default.</summary>
    public double? SpawnAngleRad { get; set; }

    /// <summary>Luminosity in solar units.</summary>
    public double? Luminosity { get; set; }

    /// <summary>Stellar sphere of influence, light years.</summary>
    public double? StellarSoiLightYears { get; set; }

    /// <summary>Sphere of influence radius, km.</summary>
    public double? SoiRadiusKm { get; set; }

    /// <summary>Present for a black hole; absent for every other body.</summary>
    public BlackHoleDef? BlackHole { get; set; }

    /// <summary>Whether this body is a black hole.</summary>
    public bool IsBlackHole => BlackHole != null;

    /// <summary>The accretion disk; null when the body has none.</summary>
    public AccretionDiskDef? Accretion { get; set; }

    /// <summary>Derived, never authored: the gravitational parameter GM = g·R².</summary>
    public double AuthoredMu => SurfaceGravity * Radius * Radius;
}
