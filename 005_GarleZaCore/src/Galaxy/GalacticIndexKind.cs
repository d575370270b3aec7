namespace GarleZa.Core.Galaxy;

/// <summary>What a galactic landmark is, so a search can be pre-filtered before it reads any name.</summary>
public enum GalacticIndexKind : byte
{
    /// <summary>A star reached by a patched-conics hop from a system's root star.</summary>
    Star = 0,

    /// <summary>The degenerate remnant of a collapsed massive star. A stellar remnant, distinct from a neutron-star moon.</summary>
    NeutronStar = 1,

    /// <summary>An infalling remnant too massive for a matter certificate, kept only as a coordinate and its name.</summary>
    BlackHole = 2,

    /// <summary>A planet, anywhere in the galaxy. Orbits no star, so it is keyed by its system's galactic cell rather than by a star slot.</summary>
    Planet = 3,

    /// <summary>A catalogue galaxy that hosts no star system, drawn through a renderer environment.</summary>
    Galaxy = 4,

    /// <summary>A nebula, drawn as a volumetric deep-sky object through a renderer environment.</summary>
    Nebula = 5,

    /// <summary>A star cluster, drawn as a deep-sky object through a renderer environment.</summary>
    Cluster = 6,

    /// <summary>A sparse cosmic structure, classed by size alone and never by galactic distance.</summary>
    Structure = 7,
}
