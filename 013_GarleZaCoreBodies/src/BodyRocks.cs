using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Surface rocks for a body: scattered over candidate cells, each of which
/// holds a rock only with a fixed chance, so not every cell holds one.
/// </summary>
/// <remarks>Defaults: a fairly dense scatter of small boulders.</remarks>
public sealed class BodyRocks
{
    /// <summary>Rocks per metre around the body; sets the spacing of the candidate cells.</summary>
    public double Density { get; init; } = 0.4;

    /// <summary>Smallest rock's plan-view radius along the surface, in metres.</summary>
    public double MinSizeMetres { get; init; } = 0.2;

    /// <summary>Largest rock's plan-view radius along the surface, in metres.</summary>
    public double MaxSizeMetres { get; init; } = 0.85;

    /// <summary>Size is drawn as <c>min + (max - min) * u^bias</c>, so the
    /// default makes most rocks small with the occasional larger one.</summary>
    public double SizeBias { get; init; } = 2.0;

    /// <summary>Maximum lean off the surface normal, in radians.</summary>
    public double MaxTiltRad { get; init; } = 0.35;

    /// <summary>Peak colour strength.</summary>
    public float Alpha { get; init; } = 1f;

    /// <summary>Seed mixed into every rock's hash.</summary>
    public int Seed { get; init; }

    /// <summary>Rock tint. Null means the default rock colour.</summary>
    public uint? Tint { get; init; }

    /// <summary>
    /// Whether the solid may draw rocks at all.
    /// </summary>
    public bool IsDrawable => Double.IsFinite(Density) && Density > 0
        && Double.IsFinite(MinSizeMetres) && MinSizeMetres > 0
        && Double.IsFinite(MaxSizeMetres) && MaxSizeMetres >= MinSizeMetres
        && Alpha > 0;
}
