/*
 * Keeps the inner terrain wherever the projection's signed distance is zero or negative, meaning
 * land. Positive distances are water and return the flat sea level. Land rises from sea level at
 * the coast toward the inner height along a 1 - exp curve in inland distance. The overridden
 * bounds widen the inner terrain's bounds just enough to cover that curve and its minimum rise.
 */
using GarleZa.Core.Maths;
using System;

namespace GarleZa.Core.Bodies;

/// <summary>Replaces only the lowest part of a land body with a generated seabed and water surface.</summary>
public sealed class WaterMappedTerrain : Terrain
{
    public const double DefaultCoastWidthMetres = 20000;
    // Coarse noise can change the exact shape, but not whether the adjacent coast slopes up.
    private const double MinimumLandRisePerCoastWidth = 0.005;
    private const double CoastRiseExponent = 1.2;
    private readonly double _seaLevel;
    private readonly double _coastWidth;
    /// <summary>
    /// Metres per unit of normalized field value.
    /// </summary>
    private readonly double _distanceRange;

    public WaterMappedTerrain(Terrain inner, WaterMapProjection map, double seaLevel = 0,
        double coastWidthMetres = DefaultCoastWidthMetres)
    {
        if (!double.IsFinite(seaLevel) || !double.IsFinite(coastWidthMetres) || coastWidthMetres <= 0)
        {
            throw new ArgumentException("Invalid mapped terrain dimensions.");
        }

        Inner = inner;
        Map = map;
        _seaLevel = seaLevel;
        _coastWidth = coastWidthMetres;
        _distanceRange = map.Field.DistanceRangePixels * map.MetresPerPixel;
    }

    public Terrain Inner { get; }
    /// <summary>Local sphere radius where the generated Earth surface meets water (m).</summary>
    internal double SeaLevel => _seaLevel;
    internal double LandRiseBound(double inlandDistance) =>
        LandRiseBound(inlandDistance, Inner.MaxAbsHeightUpperBound);
    /// <summary>
    /// Uses the same curve as LandHeight, with DeterministicMath, the inner bound capped at the
    /// inner terrain's own bound and negative distances clamped to zero rise.
    /// </summary>
    internal double LandRiseBound(double inlandDistance, double innerHeightBound)
    {
        double innerRange = Math.Max(Math.Min(innerHeightBound, Inner.MaxAbsHeightUpperBound) +
                                     Math.Abs(_seaLevel),
            _coastWidth * MinimumLandRisePerCoastWidth);
        double progress = 1.0 - DeterministicMath.Exp(-Math.Max(0, inlandDistance) / _coastWidth);
        return innerRange * DeterministicMath.Pow(progress, CoastRiseExponent);
    }
    public WaterMapProjection Map { get; }
    /// <summary>
    /// At least four samples per field texel across the atlas width.
    /// </summary>
    public override int AuthoredSampleCount => Math.Max(Inner.AuthoredSampleCount,
        Map.Field.Width * 4);
    public override double MaxAbsHeight => MaxAbsHeightUpperBound;
    public override double MaxHeight => Math.Max(Inner.MaxHeight,
        _seaLevel + _coastWidth * MinimumLandRisePerCoastWidth);
    public override double MaxAbsHeightUpperBound => Math.Max(Inner.MaxAbsHeightUpperBound,
        Math.Abs(_seaLevel) + _coastWidth * MinimumLandRisePerCoastWidth);
    internal override double MaxAbsHeightCeiling => Math.Max(Inner.MaxAbsHeightCeiling,
        Math.Abs(_seaLevel) + _coastWidth * MinimumLandRisePerCoastWidth);
    /// <summary>
    /// The curve's slope in distance is at most 1.2 * range / coast width, and the range is at most
    /// the height bound plus the sea level's magnitude. The factor 2 covers 1.2.
    /// </summary>
    public override double MaxSlopePerRadian => Inner.MaxSlopePerRadian + Map.DistanceSlopePerRadian *
        2 * (MaxAbsHeightUpperBound + Math.Abs(_seaLevel)) / _coastWidth;
    public override double HeightAt(double angle, double minPeriodRad = 0) =>
        HeightAtDistance(angle, minPeriodRad, Map.DistanceAtAngle(angle));
    /// <summary>
    /// Uses the inner terrain alone, with no water shaping.
    /// </summary>
    public override double PlacementHeightAt(double angle) => Inner.PlacementHeightAt(angle);
    public double CoarseHeightAt(double angle) =>
        HeightAtDistance(angle, 0, Map.CoarseDistanceAtAngle(angle));
    internal double HeightAtDistance(double angle, double minPeriodRad, double distance)
    {
        // Distance at or below zero is land; the inland distance is its magnitude.
        if (distance <= 0) return LandHeight(Inner.HeightAt(angle, minPeriodRad), -distance);
        return _seaLevel;
    }
    private double LandHeight(double height, double inlandDistance)
    {
        // Covering the full local height range with water cannot erase solid land.
        double localRange = Math.Max(height - _seaLevel, _coastWidth * MinimumLandRisePerCoastWidth);
        // Example: 20 km inland with a 20 km coast width gives progress 0.632, and 0.632^1.2 ≈
        // 0.576 of the local range. The height is exactly sea level at the coast.
        double progress = 1.0 - Math.Exp(-inlandDistance / _coastWidth);
        return _seaLevel + localRange * Math.Pow(progress, CoastRiseExponent);
    }
    /// <summary>
    /// An overlay can lower its base by at most its own bound, so that bound is subtracted. Any
    /// other terrain has no known minimum.
    /// </summary>
    private static double? LowestHeight(Terrain terrain) => terrain switch
    {
        MinimumHeightTerrain exact => exact.MinimumHeight,
        OverlaidTerrain overlaid when LowestHeight(overlaid.Base) is { } baseMinimum =>
            baseMinimum - overlaid.Overlay.MaxAbsHeightUpperBound,
        _ => null,
    };
    internal bool ExcludesLiquid(double angle, double angularReach, double waterHeight)
    {
        // A land body cannot be lower than its authored minimum, which overlays subtract from.
        double lowestInner = LowestHeight(Inner) ?? _seaLevel;
        // An upper bound on the normalized distance anywhere within the reach: the sample here,
        // plus the slope times the reach, plus the detail margin converted from metres.
        double distance = Math.Min(1, Map.NormalizedAtAngle(angle) +
                                      Map.NormalizedSlopePerRadian * angularReach +
                                      Map.DetailMarginMetres / _distanceRange);
        // Water might lie somewhere in the reach.
        if (distance > 0) return false;
        // The rise curve grows with both height and inland distance, so the lowest height at the
        // smallest inland distance gives the lowest land within the reach.
        return LandHeight(lowestInner, -distance * _distanceRange) >= waterHeight;
    }
}
