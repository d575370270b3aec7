namespace GarleZa.Core.Bodies;

using System;

/// <summary>
/// Clamps another terrain's radial field from below at a uniform signed altitude.
/// </summary>
public sealed class MinimumHeightTerrain : Terrain
{
    /// <summary>Wraps <paramref name="inner"/>, raising its height field to at least <paramref name="minimumHeight"/>.</summary>
    public MinimumHeightTerrain(Terrain inner, double minimumHeight)
    {
        // A NaN floor would carry through Math.Max into every sample, so non-finite floors are
        // rejected here.
        if (!double.IsFinite(minimumHeight)) throw new ArgumentOutOfRangeException(nameof(minimumHeight));
        Inner = inner;
        MinimumHeight = minimumHeight;
    }

    /// <summary>The wrapped height field.</summary>
    public Terrain Inner { get; }

    /// <summary>The uniform signed altitude below which no sample descends.</summary>
    public double MinimumHeight { get; }

    /// <inheritdoc />
    public override int AuthoredSampleCount => Inner.AuthoredSampleCount;

    /// <inheritdoc />
    public override double MaxHeight => Math.Max(MinimumHeight, Inner.MaxHeight);

    /// <inheritdoc />
    public override double MaxAbsHeight => Math.Max(Math.Abs(MinimumHeight), Inner.MaxAbsHeight);

    /// <inheritdoc />
    public override double MaxAbsHeightUpperBound => Math.Max(Math.Abs(MinimumHeight), Inner.MaxAbsHeightUpperBound);

    /// <summary>
    /// These bounds stay conservative. With an inner range of -500 to 200 and a floor of -100,
    /// samples lie in -100 to 200, but the bound still reports 500. The clamp never steepens the
    /// field, so slopes pass through unchanged.
    /// </summary>
    internal override double MaxAbsHeightCeiling => Math.Max(Math.Abs(MinimumHeight), Inner.MaxAbsHeightCeiling);

    /// <inheritdoc />
    public override double MaxSlopePerRadian => Inner.MaxSlopePerRadian;

    /// <inheritdoc />
    public override double MaxSlopePerRadianNear(double angle, double halfSpan) => Inner.MaxSlopePerRadianNear(angle, halfSpan);

    /// <inheritdoc />
    public override double HeightAt(double angle, double minPeriodRad = 0) => Math.Max(MinimumHeight, Inner.HeightAt(angle, minPeriodRad));

    /// <inheritdoc />
    public override double PlacementHeightAt(double angle) => Math.Max(MinimumHeight, Inner.PlacementHeightAt(angle));
}
