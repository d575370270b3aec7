namespace GarleZa.Core.Bodies;

using System;

/// <summary>
/// A base terrain with a layered terrain added on top of it, combined by adding their heights and, separately, their slopes.
/// </summary>
public sealed class OverlaidTerrain : Terrain
{
    private const int PeakProbeSamples = 1 << 16;
    private double _maxHeight;
    /// <summary>
    /// NaN marks the peak as not yet probed, and _maxHeight is filled in the same pass.
    /// </summary>
    private double _maxAbsHeight = double.NaN;

    /// <summary>Combines <paramref name="baseTerrain"/> and <paramref name="overlay"/>.</summary>
    public OverlaidTerrain(Terrain baseTerrain, LayeredTerrain overlay)
    {
        Base = baseTerrain;
        Overlay = overlay;
    }

    /// <summary>The base field this overlay rides atop.</summary>
    public Terrain Base { get; }

    /// <summary>The field added on top of the base.</summary>
    public LayeredTerrain Overlay { get; }

    /// <inheritdoc />
    public override int AuthoredSampleCount => Base.AuthoredSampleCount;

    /// <inheritdoc />
    public override double MaxSlopePerRadian => Base.MaxSlopePerRadian + Overlay.MaxSlopePerRadian;

    /// <inheritdoc />
    public override double MaxSlopePerRadianNear(double angle, double halfSpan)
        => Base.MaxSlopePerRadianNear(angle, halfSpan) + Overlay.MaxSlopePerRadianNear(angle, halfSpan);

    /// <inheritdoc />
    public override double MaxAbsHeightUpperBound => Base.MaxAbsHeightUpperBound + Overlay.MaxAbsHeight;

    internal override double MaxAbsHeightCeiling => Base.MaxAbsHeightCeiling + Overlay.MaxAbsHeightCeiling;

    /// <summary>
    /// The crest, by bounded probing: the overlay's slope bounds how far above a probed value the true crest can lie between probes.
    /// </summary>
    public override double MaxAbsHeight
    {
        get
        {
            EnsurePeak();
            return _maxAbsHeight;
        }
    }

    /// <inheritdoc/>
    public override double MaxHeight
    {
        get
        {
            EnsurePeak();
            return _maxHeight;
        }
    }

    /// <summary>Probe once so paired maximum and absolute-maximum reads share the same sampling pass.</summary>
    private void EnsurePeak()
    {
        if (!double.IsNaN(_maxAbsHeight)) return;
        double peak = Math.Max(Base.MaxAbsHeight, 0), highest = double.NegativeInfinity;
        for (int probe = 0; probe < PeakProbeSamples; probe++)
        {
            // The probes are evenly spaced over a full turn.
            double height = HeightAt(probe * (2.0 * Math.PI / PeakProbeSamples));
            if (Math.Abs(height) > peak) peak = Math.Abs(height);
            if (height > highest) highest = height;
        }
        // No angle lies further than half the spacing, π/65536, from a probe, so slope times that
        // bounds the missed rise. Example: 1000 m per radian adds about 0.048 m.
        double slack = Overlay.MaxSlopePerRadian * Math.PI / PeakProbeSamples;
        // The result never exceeds the two fields' separate maxima, and a negative overlay maximum
        // does not lower the base's.
        _maxHeight = Math.Min(highest + slack, Base.MaxHeight + Math.Max(0, Overlay.MaxHeight));
        // The cheap upper bound also caps the result. Because peak starts from the base's own
        // absolute maximum, this never reports less than that.
        _maxAbsHeight = Math.Min(peak + slack, MaxAbsHeightUpperBound);
    }

    /// <inheritdoc/>
    public override double MaxCarvedDepressionMetres => Base.MaxCarvedDepressionMetres;

    /// <summary>The pointwise sum of both height fields.</summary>
    public override double HeightAt(double angle, double minPeriodRad = 0) => Base.HeightAt(angle, minPeriodRad) + Overlay.HeightAt(angle, minPeriodRad);

    /// <inheritdoc />
    public override double PlacementHeightAt(double angle) => Base.PlacementHeightAt(angle) + Overlay.PlacementHeightAt(angle);
}
