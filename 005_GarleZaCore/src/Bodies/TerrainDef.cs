using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A free overhang segment: per-angle floor and roof heights starting at an angular
/// offset and sampled at a regular angular step.
/// </summary>
public readonly struct FreeTrackDef
{
    /// <summary>The segment's id.</summary>
    public int Id { get; init; }

    /// <summary>Angular start of the segment (radians).</summary>
    public double ThetaStartRad { get; init; }

    /// <summary>Angular sample step (radians).</summary>
    public double ThetaStepRad { get; init; }

    /// <summary>Per-sample floor heights, metres.</summary>
    public IReadOnlyList<double> FloorHeightsMetres { get; init; }

    /// <summary>Per-sample roof heights, metres.</summary>
    public IReadOnlyList<double> RoofHeightsMetres { get; init; }
}

/// <summary>
/// Noise parameters and recorded samples for one body's terrain. Octave i has amplitude
/// Persistence^i and frequency BaseFrequency·Lacunarity^i. For example, Persistence 0.5, Lacunarity
/// 2 and BaseFrequency 4 give octave 2 an amplitude of 0.25 at frequency 16. AmplitudeFraction
/// scales with the body: 0.01 on a 600000 m radius is a 6000 m offset. The struct has no
/// constructor, so default(TerrainDef) leaves Kind, SamplesFile and every list null despite their
/// non-nullable types, and every number 0.
/// </summary>
public readonly struct TerrainDef
{
    /// <summary>Terrain kind, e.g. "procedural", "sampled" or "featured".</summary>
    public string Kind { get; init; }

    /// <summary>Maximum elevation offset as a fraction of radius.</summary>
    public double AmplitudeFraction { get; init; }

    /// <summary>Optional minimum terrain height, metres.</summary>
    public double? MinimumHeightMetres { get; init; }

    /// <summary>Base height-noise frequency across the whole planet.</summary>
    public int BaseFrequency { get; init; }

    /// <summary>FBM octaves; each adds finer features and cost.</summary>
    public int Octaves { get; init; }

    /// <summary>Per-octave amplitude falloff (persistence).</summary>
    public double Persistence { get; init; }

    /// <summary>Seed; different seeds give different worlds.</summary>
    public int Seed { get; init; }

    /// <summary>Per-octave frequency growth.</summary>
    public double Lacunarity { get; init; }

    /// <summary>0 for plain rolling hills; up to 1 adds sharp mountain ridges.</summary>
    public double RidgeFactor { get; init; }

    /// <summary>Sharpness of peaks and lows.</summary>
    public double Sharpness { get; init; }

    /// <summary>Domain-warp strength (0 off).</summary>
    public double WarpStrength { get; init; }

    /// <summary>Path to the body's recorded surface-height grid, or null.</summary>
    public string SamplesFile { get; init; }

    /// <summary>Inline surface elevations, metres.</summary>
    public IReadOnlyList<double> HeightSamplesMetres { get; init; }

    /// <summary>Amplitude of the high-frequency detail overlay, separate from
    /// <see cref="AmplitudeFraction"/>.</summary>
    public double DetailAmplitude { get; init; }

    /// <summary>Detail-overlay FBM octaves.</summary>
    public int DetailOctaves { get; init; }

    /// <summary>Detail-overlay persistence (per-octave falloff).</summary>
    public double DetailPersistence { get; init; }

    /// <summary>Free overhang segments; null = absent.</summary>
    public IReadOnlyList<FreeTrackDef> FreeTracks { get; init; }

    /// <summary>Optional surface material mask.</summary>
    public MaterialMaskDef? MaterialMask { get; init; }

    /// <summary>Terrain layers.</summary>
    public IReadOnlyList<TerrainLayerDef> Layers { get; init; }

    /// <summary>Local terrain features; null = absent.</summary>
    public IReadOnlyList<TerrainFeatureDef> Features { get; init; }

    /// <summary>Local cavities; null = absent.</summary>
    public IReadOnlyList<TerrainCaveDef> Caves { get; init; }
}

/// <summary>
/// A square material mask over the body's surface, stored as deflated base64 data.
/// </summary>
public readonly struct MaterialMaskDef
{
    /// <summary>Mask width in cells.</summary>
    public int Width { get; init; }

    /// <summary>Mask height in cells.</summary>
    public int Height { get; init; }

    /// <summary>Surface arc length per cell (metres).</summary>
    public double MetresPerPixel { get; init; }

    /// <summary>Horizontal offset of cell 0.</summary>
    public double OriginPixelX { get; init; }

    /// <summary>Vertical offset of cell 0.</summary>
    public double OriginPixelY { get; init; }

    /// <summary>The mask's cell data, deflated and base64-encoded.</summary>
    public string DensityDeflateBase64 { get; init; }

    /// <summary>OPTIONAL per-contour smoothing radius, in mask pixels.</summary>
    public double? ChainSmoothingPixels { get; init; }

    /// <summary>OPTIONAL geometric-deviation gate, mask pixels.</summary>
    public double? ChainMaxDeviationPixels { get; init; }

    /// <summary>OPTIONAL contour vertex spacing, mask pixels.</summary>
    public double? ChainVertexSpacingPixels { get; init; }
}
