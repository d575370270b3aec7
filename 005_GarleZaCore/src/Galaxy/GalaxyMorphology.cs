namespace GarleZa.Core.Galaxy;

/// <summary>
/// The morphology family of a galaxy, from which arm skeleton, bar, bulge, ring, texture noise colours, and
/// field-star SED are drawn.
/// </summary>
/// <remarks>
/// Values are stable so a persisted galaxy replays as the same kind.
/// </remarks>
public enum GalaxyMorphology
{
    /// <summary>An ordinary grand-design or multi-arm spiral.</summary>
    Spiral = 0,

    /// <summary>A spiral whose arms lead into a bar, with a ring cut and no disc outside it.</summary>
    BarredSpiral = 1,

    /// <summary>An armless disc that keeps the bulge.</summary>
    Lenticular = 2,

    /// <summary>No disc, only a bulge swelling toward the core, with the texture hidden behind a smooth envelope.</summary>
    Elliptical = 3,

    /// <summary>A small bulgeless star system with tapered planar diffuse light.</summary>
    DwarfElliptical = 4,

    /// <summary>A very small low-extinction spherical core with no arms, disc, bar, ring, or disc lane.</summary>
    DwarfSpheroidal = 5,

    /// <summary>A non-axisymmetric disc with no bulge, arms, bar, or ring, displaced from the projected centre.</summary>
    Irregular = 6,

    /// <summary>A tiny smaller-angle, lower-opacity irregular disc.</summary>
    DwarfIrregular = 7,

    /// <summary>A thin annulus of young stars over low extinction.</summary>
    Ring = 8,
}
