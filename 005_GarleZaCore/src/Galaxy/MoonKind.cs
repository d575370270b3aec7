namespace GarleZa.Core.Galaxy;

/// <summary>A small body's appearance. Distinct from an orbiting <c>Body</c>: these have no orbit of their own and
/// are drawn as scenery around a planet.</summary>
public enum MoonKind : byte
{
    /// <summary>Not a small body. A planet is never of this kind.</summary>
    None = 0,

    /// <summary>Bare cratered rock.</summary>
    Rocky = 1,

    /// <summary>Pale ice with eroded relief.</summary>
    Icy = 2,

    /// <summary>Cooling volcanic rock with calderas and lava streams.</summary>
    Volcanic = 3,

    /// <summary>An ice shell venting from south-polar fissures while carrying a small rocky core.</summary>
    Geyser = 4,

    /// <summary>Thick haze round a smooth core.</summary>
    Titan = 5,

    /// <summary>A vegetated body with broad terrain shading and small altitude-banded plants.</summary>
    Lush = 6,

    /// <summary>A body with much of its projected surface replaced by water.</summary>
    Ocean = 7,

    /// <summary>An older dry body with fewer small plants, standing water, and stronger crater relief.</summary>
    Desert = 8,

    /// <summary>A warmer vegetated body with hot wetland stippling.</summary>
    Greenhouse = 9,

    /// <summary>A cold vegetated body whose little water carries ice stippling.</summary>
    Frozen = 10,

    /// <summary>An active molten body; lava-maria fields share the temperate surface's tectonic plate rendering,
    /// while the fluid itself remains a volcanic liquid layer.</summary>
    Lava = 11,
}
