namespace GarleZa.Core.Galaxy;

using GarleZa.Core.Maths;

/// <summary>
/// Static, high-level description of a star system: identity (id + seed), galactic X/Y position + distance from
/// Sol (for search/filter UIs), the star's physics, and catalogue/UI metadata.
/// </summary>
public sealed record StarSystemDef
{
    /// <summary>
    /// Stable lookup key (e.g. <c>"sol"</c>), used by code that resolves a specific known system.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Display name for UI / search.</summary>
    public required string Name { get; init; }

    /// <summary>Galactic X/Y position in light years, for map layout + distance filters.</summary>
    public required Vec2D PositionLightYears { get; init; }

    /// <summary>Straight-line galactic distance from Sol, in light years.</summary>
    public required double DistanceFromSolLightYears { get; init; }

    /// <summary>
    /// Deterministic per-system seed.
    /// </summary>
    public required ulong Seed { get; init; }

    /// <summary>
    /// <c>true</c> when this system comes from the imported galactic catalogue.
    /// </summary>
    public bool IsCatalogued { get; init; }

    /// <summary>
    /// <c>true</c> when the system can be travelled to.
    /// </summary>
    public bool IsNavigable { get; init; }

    /// <summary>
    /// Whether this system should appear in the "featured" list.
    /// </summary>
    public bool IsFeatured { get; init; }

    /// <summary>Number of components in the system.</summary>
    public int ComponentCount { get; init; } = 1;

    /// <summary>ICRS right ascension in degrees.</summary>
    public double RightAscensionDegrees { get; init; }

    /// <summary>ICRS declination in degrees.</summary>
    public double DeclinationDegrees { get; init; }

    /// <summary>Apparent (not absolute) magnitude, when known.</summary>
    public double? ApparentMagnitude { get; init; }

    /// <summary>
    /// The system's central star physics (see <see cref="StellarParameters"/>).
    /// </summary>
    public StellarParameters Star { get; init; } = StellarParameters.Sun;

    /// <summary>
    /// Id of the galaxy layer this system belongs to. <c>null</c> when the system has no specific originating layer.
    /// </summary>
    public string? GalaxyId { get; init; }

    /// <summary>Optional sphere-of-influence radius in light years.</summary>
    public double? SoiRadiusLightYears { get; init; }

    /// <summary>Length scale applied to the system's bodies.</summary>
    public double BodyLengthScale { get; init; } = 1.0;
}
