/*
 * Maps body-fixed positions to atlas UVs by rotating them by minus RotationRad, scaling them and
 * centring them at 0.5. A point at Radius from the centre lands on a UV circle of radius Cutout/2.
 * Point queries, angle queries on that circle and conservative range queries all turn normalized
 * field values into metres with one factor, DistanceRangePixels times MetresPerPixel. When a coast
 * detail is attached, the detailed queries use it in place of the coarse field; the Coarse
 * variants never do.
 */
using GarleZa.Core.Maths;
using System;

namespace GarleZa.Core.Bodies;

/// <summary>Maps equatorial, cluster-local map positions onto a body-fixed square atlas.</summary>
public sealed class WaterMapProjection
{
    private readonly double _cos;
    private readonly double _sin;
    /// <summary>
    /// UV units per metre: a point Radius metres from the centre moves Cutout/2 in UV.
    /// </summary>
    private readonly double _uvScale;
    private const int MaxBoundTexels = 16;

    /// <summary>
    /// Rejects a zero, negative or non-finite radius, a cutout outside (0, 1] and a non-finite
    /// rotation, so the scale and pixel size derived below are finite and positive.
    /// </summary>
    public WaterMapProjection(WaterMap2D field, double radius, double cutout, double rotationRad)
    {
        if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(cutout) || cutout <= 0 ||
            cutout > 1 || !double.IsFinite(rotationRad))
        {
            throw new ArgumentException("Invalid water map projection.");
        }

        Field = field;
        Radius = radius;
        Cutout = cutout;
        RotationRad = rotationRad;
        _cos = Math.Cos(rotationRad); _sin = Math.Sin(rotationRad);
        _uvScale = cutout * .5 / radius;
        // Example: radius 1000 m, cutout 1 and width 512 give a UV scale of 0.0005 and
        // 1/(0.0005*512) = 3.90625 m per pixel.
        MetresPerPixel = 1.0 / (_uvScale * field.Width);
    }

    /// <summary>
    /// Copies the derived values rather than recomputing them, so a detailed projection maps
    /// positions exactly as its source does; only Detail differs.
    /// </summary>
    private WaterMapProjection(WaterMapProjection source, CoastDetail? detail)
    {
        Field = source.Field;
        Radius = source.Radius;
        Cutout = source.Cutout;
        RotationRad = source.RotationRad;
        _cos = source._cos; _sin = source._sin; _uvScale = source._uvScale;
        MetresPerPixel = source.MetresPerPixel;
        Detail = detail;
    }

    /// <summary>
    /// This projection with <paramref name="definition"/>'s coast detail laid over its coarse coast;
    /// each flat zone is placed at its angle on the water circle.
    /// </summary>
    public WaterMapProjection WithCoastDetail(CoastDetailDef definition, int seed)
    {
        var centres = new Vec2D[definition.FlatZones.Count];
        var radii = new double[centres.Length];
        for (int k = 0; k < centres.Length; k++)
        {
            CoastFlatZone zone = definition.FlatZones[k];
            // Each zone centre is the point at Radius on the zone's angle, mapped to texels, so it
            // sits on the same circle that DistanceAtAngle samples.
            centres[k] = TexelAt(new Vec2D(Math.Cos(zone.AngleRad), Math.Sin(zone.AngleRad)) * Radius);
            // Zone radii are converted from metres to texels with this projection's pixel size.
            radii[k] = zone.RadiusMetres / MetresPerPixel;
        }
        return new WaterMapProjection(this, new CoastDetail(definition, seed, MetresPerPixel, Field.DistanceRangePixels, centres, radii));
    }

    public WaterMap2D Field { get; }
    public double Radius { get; }
    public double Cutout { get; }
    public double RotationRad { get; }
    public double MetresPerPixel { get; }
    public CoastDetail? Detail { get; }
    /// <summary>Distance the finite detail can remove from its base coast (m).</summary>
    public double DetailMarginMetres => Detail?.CapMetres ?? 0;
    /// <summary>Normalized distance change per radian around the sphere except curvature.</summary>
    public double NormalizedSlopePerRadian => Math.Sqrt(2) * Field.MaxSlopePerTexel *
        Field.Width * Cutout * .5;
    /// <summary>Maximum distance change for the equatorial coarse field (m/rad).</summary>
    public double CoarseDistanceSlopePerRadian => NormalizedSlopePerRadian *
        Field.DistanceRangePixels * MetresPerPixel;
    /// <summary>Maximum final distance change after the exact projection detail (m/rad).</summary>
    public double DistanceSlopePerRadian
    {
        // Moves the coarse slope into units of Radius, bounds it through the detail, then scales
        // it back to metres per radian.
        get
        {
            double coarse = NormalizedSlopePerRadian * Field.DistanceRangePixels * MetresPerPixel;
            if (Detail is not { IsEnabled: true }) return coarse;
            double normalized = coarse / Radius;
            return Detail.LipschitzBound(normalized) * Radius;
        }
    }
    /// <summary>Maximum atlas texels per metre at the equator.</summary>
    internal double TexelsPerMetre => _uvScale * Math.Max(Field.Width, Field.Height);

    /// <summary>
    /// Rotates by minus RotationRad. For a point at (R cos a, R sin a) this gives 0.5 + cos(a -
    /// RotationRad) * Cutout/2, which is the same point the angle queries sample.
    /// </summary>
    public Vec2D UvAt(Vec2D position) => new(
        0.5 + (position.X * _cos + position.Y * _sin) * _uvScale,
        0.5 + (position.Y * _cos - position.X * _sin) * _uvScale);

    public Vec2D TexelAt(Vec2D position)
    {
        Vec2D uv = UvAt(position);
        // Texel i sits at UV (i + 0.5)/size, so half a texel is subtracted; this matches the
        // pixel-centre frame the detail distance takes.
        return new Vec2D(uv.X * Field.Width - .5, uv.Y * Field.Height - .5);
    }

    public double DistanceAt(Vec2D position)
    {
        Vec2D texel = TexelAt(position);
        return DistanceAtTexel(texel.X, texel.Y);
    }

    public double DistanceAtTexel(double tx, double ty)
    {
        if (Detail is not { IsEnabled: true })
            return Field.NormalizedAtTexel(tx, ty) * Field.DistanceRangePixels * MetresPerPixel;
        return Detail.Distance(Field, tx, ty, out _);
    }

    public double CoarseDistanceAt(Vec2D position)
    {
        Vec2D uv = UvAt(position);
        return Field.DistancePixelsAt(uv.X, uv.Y) * MetresPerPixel;
    }

    /// <summary>
    /// Samples the atlas circle directly from the angle, avoiding the Radius round trip through
    /// UvAt.
    /// </summary>
    public double DistanceAtAngle(double angle)
    {
        if (Detail is not { IsEnabled: true }) return CoarseDistanceAtAngle(angle);
        double stereographic = angle - RotationRad;
        double r = Cutout * .5;
        return Detail.Distance(Field,
            (.5 + Math.Cos(stereographic) * r) * Field.Width - .5,
            (.5 + Math.Sin(stereographic) * r) * Field.Height - .5,
            out _);
    }

    /// <summary>
    /// Same circle point as DistanceAtAngle, but the trigonometry uses DeterministicMath.
    /// </summary>
    public double PlacementDistanceAtAngle(double angle)
    {
        double stereographic = angle - RotationRad;
        double u = .5 + DeterministicMath.Cos(stereographic) * Cutout * .5;
        double v = .5 + DeterministicMath.Sin(stereographic) * Cutout * .5;
        if (Detail is not { IsEnabled: true })
            return Field.NormalizedAt(u, v) * Field.DistanceRangePixels * MetresPerPixel;
        return Detail.Distance(Field, u * Field.Width - .5, v * Field.Height - .5, out _);
    }

    public double CoarseDistanceAtAngle(double angle) =>
        NormalizedAtAngle(angle) * Field.DistanceRangePixels * MetresPerPixel;

    public bool TryCoarseDistanceMinimum(double angle, double halfSpan,
        out double minimum)
    {
        return TryCoarseDistanceRange(angle, halfSpan, out minimum, out _);
    }

    public bool TryCoarseDistanceRange(double angle, double halfSpan,
        out double minimum, out double maximum)
    {
        minimum = 0; maximum = 0;
        // The negated test also rejects a NaN half-span. Half-spans of a quarter turn or more are
        // refused.
        if (!(halfSpan >= 0) || halfSpan >= Math.PI * .25 || !double.IsFinite(angle)) return false;
        double stereographic = angle - RotationRad;
        double minU = double.PositiveInfinity, maxU = double.NegativeInfinity,
            minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
        Include(stereographic - halfSpan, Cutout, ref minU, ref maxU, ref minV, ref maxV);
        Include(stereographic + halfSpan, Cutout, ref minU, ref maxU, ref minV, ref maxV);
        // Azimuth endpoints can move the footprint vertically; include crossings of its axes.
        for (int axis = -4; axis <= 4; axis++)
        {
            // The extremes of cos and sin on an arc occur at its endpoints or at multiples of a
            // quarter turn. Checking -2π to 2π with WrapPi catches any such direction inside the
            // arc. Example: centre 0.1 and half-span 0.2 cover direction 0, so the largest U
            // becomes 0.5 + Cutout/2.
            double direction = axis * Math.PI * .5;
            if (Math.Abs(Angles.WrapPi(direction - stereographic)) <= halfSpan)
                Include(direction, Cutout, ref minU, ref maxU, ref minV, ref maxV);
        }
        // The result bounds only the box around the arc's UV footprint, so it is conservative.
        return TryUvBoxRange(minU, minV, maxU, maxV, out minimum, out maximum);
    }

    /// <summary>Conservatively bounds the coarse distance over a rectangular body-fixed region.</summary>
    public bool TryCoarseDistanceRange(Vec2D minimum, Vec2D maximum,
        out double lowest, out double highest)
    {
        double minU = double.PositiveInfinity, minV = double.PositiveInfinity,
            maxU = double.NegativeInfinity, maxV = double.NegativeInfinity;
        Span<Vec2D> corners = stackalloc Vec2D[]
        {
            minimum, maximum, new(minimum.X, maximum.Y), new(maximum.X, minimum.Y),
        };
        // UvAt is affine, so the bounding box of the four mapped corners contains the whole mapped
        // rectangle.
        for (int index = 0; index < corners.Length; index++)
        {
            Vec2D uv = UvAt(corners[index]);
            minU = Math.Min(minU, uv.X); maxU = Math.Max(maxU, uv.X);
            minV = Math.Min(minV, uv.Y); maxV = Math.Max(maxV, uv.Y);
        }
        return TryUvBoxRange(minU, minV, maxU, maxV, out lowest, out highest);
    }

    private bool TryUvBoxRange(double minU, double minV, double maxU, double maxV,
        out double minimum, out double maximum)
    {
        minimum = 0; maximum = 0;
        int width = Field.Width, height = Field.Height;
        // UVs become texel coordinates, padded by 1e-6 texel on each side so values on a box edge
        // are not lost to rounding. If the field cannot give a range, both outputs stay zero.
        if (!Field.TryNormalizedRangeInBox(minU * width - .5 - 1e-6,
                minV * height - .5 - 1e-6, maxU * width - .5 + 1e-6,
                maxV * height - .5 + 1e-6, MaxBoundTexels, out double lowBit,
                out double highBit)) return false;
        // The same metres-per-unit factor as the coarse distance, so the bounds compare directly
        // with CoarseDistanceAtAngle.
        double distanceMetres = Field.DistanceRangePixels * MetresPerPixel;
        minimum = lowBit * distanceMetres;
        maximum = highBit * distanceMetres;
        return true;
    }

    /// <summary>
    /// Widens a UV box to include the point at this angle on the circle of radius cutout/2.
    /// </summary>
    private static void Include(double angle, double cutout,
        ref double minU, ref double maxU, ref double minV, ref double maxV)
    {
        double u = .5 + Math.Cos(angle) * cutout * .5;
        double v = .5 + Math.Sin(angle) * cutout * .5;
        minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
        minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
    }

    public double NormalizedAtAngle(double angle)
    {
        double stereographic = angle - RotationRad;
        return Field.NormalizedAt(
            0.5 + Math.Cos(stereographic) * Cutout * .5,
            0.5 + Math.Sin(stereographic) * Cutout * .5);
    }
}
