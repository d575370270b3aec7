namespace GarleZa.Core.Galaxy;

/// <summary>A star's descriptive class. This decides what a star means, feeds the semantic color, and what a star
/// is capable of. It is never tied to luminosity, which comes from the Histogram.</summary>
public enum StellarClass
{
    /// <summary>A main-sequence star. Position on the core-burning sequence, color, and rate-driven behaviors.</summary>
    MainSequence = 0,

    /// <summary>A giant or supergiant.</summary>
    Giant = 1,

    /// <summary>A white dwarf remnant.</summary>
    WhiteDwarf = 2,

    /// <summary>A brown dwarf.</summary>
    BrownDwarf = 3,

    /// <summary>A neutron star remnant.</summary>
    NeutronStar = 4,

    /// <summary>A black hole remnant.</summary>
    BlackHole = 5,
}
