using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A body's ocean: translucency, waves, optional full-surface maps, colours, the physical
/// properties of the liquid and the coastal profile.
/// </summary>
public readonly struct WaterDef
{
    // Per-liquid translucency. Opacity semantics: 0 = transparent, 1 = opaque.
    // Null fields are not authored by the body.

    /// <summary>Authored opacity just under the surface.</summary>
    public double? SurfaceOpacity { get; init; }

    /// <summary>Authored opacity in the far range.</summary>
    public double? FarOpacity { get; init; }

    /// <summary>Authored opacity in the deep range.</summary>
    public double? DeepOpacity { get; init; }

    /// <summary>Visibility distance just under the surface, metres.</summary>
    public double? SurfaceVisibilityMetres { get; init; }

    /// <summary>Visibility distance in deep water, metres.</summary>
    public double? DeepVisibilityMetres { get; init; }

    /// <summary>Depth, metres, at which the water is fully dark.</summary>
    public double? DarknessDepthMetres { get; init; }

    /// <summary>Surface wave amplitude.</summary>
    public double WaveAmplitudeMetres { get; init; }

    /// <summary>Surface wavelength.</summary>
    public double WaveLengthMetres { get; init; }

    /// <summary>Wave cycle time.</summary>
    public double WavePeriodSeconds { get; init; }

    /// <summary>Authored wave harmonics around the body's surface.</summary>
    public IReadOnlyList<WaveComponent> WaveHarmonics { get; init; }

    /// <summary>World-anchored full-body water art; null for bodies that author none.</summary>
    public WaterMapDef? Map { get; init; }

    /// <summary>Full-surface reference terrain file relative to the metadata folder.</summary>
    public string? MapFile { get; init; }

    /// <summary>Whether the body's ocean map comes from its generated terrain art instead of
    /// <see cref="MapFile"/>.</summary>
    public bool MapFromGeneratedArt { get; init; }

    /// <summary>Coast band width, metres.</summary>
    public double CoastWidthMetres { get; init; }

    /// <summary>Width of the surface-to-deep water-zone interface, metres.</summary>
    public double DeepWidthMetres { get; init; }

    /// <summary>
    /// Unlike the nullable fields above, these are plain values, so a body that leaves them unset
    /// reads 0 rather than "not authored".
    /// </summary>
    public double SeaLevelFraction { get; init; }
    /// <summary>
    /// This colour and the next are packed into a uint. An unset colour is 0, whereas ShoreColor is
    /// null when it is not authored.
    /// </summary>
    public uint SurfaceColor { get; init; }
    public uint DeepColor { get; init; }
    public double SurfaceStrokeMetres { get; init; }

    /// <summary>Physical density of the liquid.</summary>
    public double Density { get; init; }
    /// <summary>
    /// No unit is given here. Like the other non-nullable fields, a missing value reads as 0.
    /// </summary>
    public double SplashdownSpeed { get; init; }

    /// <summary>Maximum ocean depth, metres.</summary>
    public double MaxDepth { get; init; }

    // Optional body-model fields; a null field means the body does not author it.

    /// <summary>Liquid body chemistry.</summary>
    public LiquidKind? Liquid { get; init; }

    /// <summary>Liquid temperature, kelvin.</summary>
    public double? TemperatureK { get; init; }

    /// <summary>Dynamic viscosity, pascal-seconds (water is 1.0E-3).</summary>
    public double? ViscosityPaS { get; init; }

    /// <summary>Authored heat-transfer coefficient, W/m²/K.</summary>
    public double? HeatTransferWPerM2K { get; init; }

    /// <summary>Shallow-coast tint, 0xRRGGBB.</summary>
    public uint? ShoreColor { get; init; }

    /// <summary>Bathymetry companion to <see cref="MapFile"/>: a full-surface lat/lon depth map.</summary>
    public string? DepthMapFile { get; init; }

    /// <summary>Depth, metres, at white of <see cref="DepthMapFile"/>.</summary>
    public double? DepthAtWhiteMetres { get; init; }

    /// <summary>Optional calibrated full-surface coastal profile.</summary>
    public CoastDetailDef CoastDetail { get; init; }
}
