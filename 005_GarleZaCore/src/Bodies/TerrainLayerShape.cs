namespace GarleZa.Core.Bodies;

/// <summary>The continuous base shape of a terrain layer.</summary>
public enum TerrainLayerShape
{
    /// <summary>Broad low-frequency relief.</summary>
    Hills = 0,

    /// <summary>A higher broad-frequency range.</summary>
    Mountains = 1,

    /// <summary>Finer rough noise.</summary>
    Rough = 2,

    /// <summary>Craters from a recursive sphere-point subdivision.</summary>
    Craters = 3,

    /// <summary>Deliberate deep-negative volcanic holes.</summary>
    Volcanoes = 4,

    /// <summary>Authored in the layer model.</summary>
    Mesas = 5,

    /// <summary>Long band-limited linear relief.</summary>
    Dunes = 6,

    /// <summary>Long band-limited sinusoidal relief.</summary>
    Waves = 7,
}
