/*
 * Clips directed material boundary segments to a mapped terrain's water outline using Clipper2,
 * and samples the wave-displaced sea surface around a body. Segments pass through PathsFrom into
 * closed contours. They are intersected with the cap from BuildCapWithinBudget, or with another
 * shape, and come back through BoundariesFrom with normals. The cap is traced by adaptively
 * subdividing the terrain's coarse height profile, retrying at doubled tolerances until it fits
 * the vertex and depth limits. WaterSurfaceSampler caches per-wave terms at one centre angle and
 * time, then evaluates nearby angles by advancing each phase linearly with the angular offset.
 */
using System.Buffers;
using Clipper2Lib;
using GarleZa.Core.Maths;
using MVec2 = GarleZa.Core.Maths.Vec2D;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Builds the water-material cap of a mapped terrain and clips material boundary
/// contours against it. <see cref="ToleranceMetres"/> is the starting bound on the
/// cap's radial approximation; it is doubled until the cap fits the vertex budget.
/// </summary>
internal static class WaterMaterialBoundary
{
    /// <summary>
    /// Retries use 1e-3 times 2^k, so the attempts are 0.001, 0.002 … 0.512 m, ten in all, before
    /// 1.024 passes MaximumToleranceMetres.
    /// </summary>
    internal const double ToleranceMetres = 1e-3;
    /// <summary>
    /// Clipper rounds to this many decimal places, so clipped coordinates keep 0.1 mm.
    /// </summary>
    internal const int CoordinatePrecision = 4;
    const double MaximumCoordinateMetres = 1e11;
    /// <summary>
    /// Limits both the starting segment count and a cap's total vertices to 2^20 = 1,048,576.
    /// </summary>
    const int MaximumVertices = 1 << 20;
    const int MaximumSubdivisionDepth = 32;
    const double MaximumToleranceMetres = 1;

    /// <summary>Intersects source contours with the bounded, backend-owned water-material cap.</summary>
    internal static MaterialBoundary2D[] Intersect(
        ReadOnlySpan<MaterialBoundary2D> source,
        WaterMappedTerrain terrain,
        double radius)
    {
        // Empty input returns before the cap is built, so no terrain sampling happens.
        if (source.IsEmpty) return [];
        var subject = PathsFrom(source);
        var cap = BuildCapWithinBudget(terrain, radius);
        var clip = new PathsD { cap };
        return BoundariesFrom(Clipper.Intersect(
            subject, clip, FillRule.EvenOdd, CoordinatePrecision));
    }

    /// <summary>Intersects two surface shapes.</summary>
    internal static MaterialBoundary2D[] Intersect(
        ReadOnlySpan<MaterialBoundary2D> source,
        ReadOnlySpan<MaterialBoundary2D> other) =>
        BoundariesFrom(Clipper.Intersect(
            PathsFrom(source), PathsFrom(other), FillRule.EvenOdd, CoordinatePrecision));

    /// <summary>Converts ordinary directed boundary segments into closed Clipper contours.</summary>
    internal static PathsD PathsFrom(ReadOnlySpan<MaterialBoundary2D> source)
    {
        var paths = new PathsD();
        PathD? current = null;
        MVec2 start = default;
        for (var i = 0; i < source.Length; i++)
        {
            var edge = source[i];
            // Only each edge's A is stored; B is used only to test whether the edge returns to the
            // contour start.
            if (current is null) { current = []; start = edge.A; }
            ValidatePoint(edge.A);
            current.Add(new PointD(edge.A.X, edge.A.Y));
            // A contour closes when an edge ends back at its start.
            if (!((edge.B - start).LengthSquared > 1e-18)) { paths.Add(current); current = null; }
        }
        // A trailing run of edges that never returns to its start is rejected, not closed
        // implicitly.
        if (current is not null) throw new InvalidDataException("Material boundary has an open contour.");
        return paths;
    }

    internal static MaterialBoundary2D[] BoundariesFrom(PathsD paths)
    {
        var result = new List<MaterialBoundary2D>();
        foreach (var contour in paths)
        {
            for (var i = 0; i < contour.Count; i++)
            {
                var a = contour[i];
                var b = contour[(i + 1) % contour.Count];
                var p = new MVec2(a.x, a.y);
                var q = new MVec2(b.x, b.y);
                var d = q - p;
                // Edges shorter than 1e-9 m are dropped, so Normalized never sees a near-zero
                // vector.
                if (d.LengthSquared <= 1e-18) continue;
                // (d.Y, -d.X) is d turned a quarter clockwise, which points outward on a
                // counter-clockwise contour; e.g. d = (1,0) gives (0,-1).
                result.Add(new MaterialBoundary2D(
                    p, q, new MVec2(d.Y, -d.X).Normalized(), MaterialBoundaryKind.Surface));
            }
        }
        return [.. result];
    }

    static PathD BuildCapWithinBudget(WaterMappedTerrain terrain, double radius)
    {
        var tolerance = ToleranceMetres;
        do
        {
            if (TryBuildCap(terrain, radius, tolerance, out var cap)) return cap;
            tolerance *= 2;
        }
        while (double.IsFinite(tolerance) && tolerance <= MaximumToleranceMetres);
        // Reached only after every tolerance up to 0.512 m fails, including when the segment count
        // alone exceeds the budget, which no tolerance changes.
        throw new InvalidDataException("Mapped material boundary exceeds its geometry budget.");
    }

    static bool TryBuildCap(
        WaterMappedTerrain terrain, double radius, double tolerance, out PathD cap)
    {
        cap = null!;
        // Two segments per authored sample, at least 64, computed in long so a large sample count
        // cannot overflow before the budget check.
        var segments = Math.Max(64L, (long)terrain.AuthoredSampleCount * 2);
        if (segments > MaximumVertices) return false;
        var result = new PathD((int)segments);

        MVec2 PointAt(double angle)
        {
            var p = new MVec2(Math.Cos(angle), Math.Sin(angle)) * Math.Max(
                0, radius + terrain.CoarseHeightAt(angle));
            ValidatePoint(p);
            return p;
        }

        bool Subdivide(
            double left, double right, MVec2 p, MVec2 q, MVec2 mid, int depth)
        {
            var center = (left + right) * 0.5;
            var leftMid = PointAt((left + center) * 0.5);
            var rightMid = PointAt((center + right) * 0.5);
            // Error is measured at the midpoint and both quarter points against chord p-q,
            // catching bumps that a midpoint test alone would miss.
            var error = Math.Max(
                DistanceToEdge(mid, p, q),
                Math.Max(DistanceToEdge(leftMid, p, q), DistanceToEdge(rightMid, p, q)));
            if (error > tolerance)
            {
                // At depth 32 a span is 2^-32 of its segment; failing here fails the whole attempt
                // so a coarser tolerance is tried.
                if (depth == MaximumSubdivisionDepth) return false;
                return Subdivide(left, center, p, mid, leftMid, depth + 1)
                    && Subdivide(center, right, mid, q, rightMid, depth + 1);
            }
            if (result.Count == MaximumVertices) return false;
            // Only the span's start is appended; its end is the next span's start, and the final
            // end is the first point, so the path closes without duplicates.
            result.Add(new PointD(p.X, p.Y));
            return true;
        }

        var previous = PointAt(0);
        for (var i = 0; i < segments; i++)
        {
            var start = i * Math.Tau / segments;
            var end = (i + 1) * Math.Tau / segments;
            // Reusing PointAt(0) instead of PointAt(Tau) keeps the closing point identical to the
            // first despite rounding.
            var next = i + 1 == segments ? PointAt(0) : PointAt(end);
            if (!Subdivide(start, end, previous, next, PointAt((start + end) * 0.5), 0))
                return false;
            previous = next;
        }
        cap = result;
        return true;
    }

    static double DistanceToEdge(MVec2 p, MVec2 a, MVec2 b)
    {
        var edge = b - a;
        var t = Math.Clamp(
            (p - a).Dot(edge) / Math.Max(edge.LengthSquared, 1e-30), 0, 1);
        return (p - a - edge * t).Length;
    }

    static void ValidatePoint(MVec2 point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)
            || Math.Abs(point.X) > MaximumCoordinateMetres
            || Math.Abs(point.Y) > MaximumCoordinateMetres)
            throw new InvalidDataException("Mapped material coordinates exceed the supported precision range.");
    }
}

/// <summary>
/// Per-frame sea-surface geometry sampler. Coverage that is constant over the
/// sampled reach is computed once per sampler; otherwise coverage is evaluated
/// at each angle.
/// </summary>
internal readonly struct WaterSurfaceSampler
{
    readonly Water _water;
    readonly double _constantCoverage;
    readonly int _count;
    readonly double _centreAngle;
    readonly Terms _amplitudes, _cycles, _steepness, _centrePhases, _angularFrequencies;

    /// <summary>
    /// Inline storage of three doubles, indexed by wave number.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(3)]
    struct Terms { double _element; }

    internal double SeaRadius { get; }
    internal double MaximumRadius { get; }
    /// <summary>
    /// NaN when coverage varies over the reach, since _constantCoverage is then NaN.
    /// </summary>
    internal double ConstantWaveAmplitude =>
        _water.WaveAmplitudeMetres <= 0 ? 0 : _water.WaveEnvelopeMetres * _constantCoverage;
    internal double ConstantSlopePerRadian
    {
        get
        {
            double slope = 0;
            // Phase grows by _cycles[i] per radian, so each wave's SlopeMetres is scaled by its
            // cycle count to give a per-radian value.
            for (var i = 0; i < _count; i++) slope += _water.WaveAt(i).SlopeMetres * _cycles[i];
            return slope * _constantCoverage;
        }
    }
    internal double ConstantCurvaturePerRadian2
    {
        get
        {
            double curvature = 0;
            // The second angular derivative picks up the cycle count squared.
            for (var i = 0; i < _count; i++)
                curvature += _water.WaveAt(i).CurvatureMetres * _cycles[i] * _cycles[i];
            return curvature * _constantCoverage;
        }
    }

    internal WaterSurfaceSampler(
        Water water, double bodyRadius, double angle, double angularReach, double simTime)
    {
        _water = water;
        SeaRadius = bodyRadius + water.SeaLevel;
        // BitIncrement makes the bound strictly greater than the highest envelope radius.
        MaximumRadius = double.BitIncrement(SeaRadius + water.WaveEnvelopeMetres);
        _count = water.WaveCount;
        _centreAngle = angle;
        for (var i = 0; i < _count; i++)
        {
            var wave = water.WaveAt(i);
            _amplitudes[i] = wave.AmplitudeMetres;
            _cycles[i] = water.WaveCycles(i, SeaRadius);
            _steepness[i] = wave.Steepness;
            _centrePhases[i] = water.WavePhaseAt(i, angle, SeaRadius, simTime);
            _angularFrequencies[i] = Math.Tau / wave.PeriodSeconds;
        }
        _constantCoverage = ConstantCoverage(water, angle, angularReach);
    }

    internal double CoverageAt(double angle)
        => double.IsNaN(_constantCoverage) ? _water.WaveCoverageAt(angle) : _constantCoverage;

    internal double SurfaceRadiusAt(double angle)
    {
        if (_count == 0) return SeaRadius;
        var offset = angle - _centreAngle;
        // A single correction wraps the offset into [-π, π], which holds for angles within one
        // turn of the centre.
        if (offset > Math.PI) offset -= Math.Tau;
        else if (offset < -Math.PI) offset += Math.Tau;
        double height = 0;
        for (var i = 0; i < _count; i++)
        {
            var phase = _centrePhases[i] + offset * _cycles[i];
            // Example: steepness 0.2 gives Profile 1.1 at a crest (cos 1) and -0.9 at a trough, so
            // crests rise higher than troughs sink.
            height += _amplitudes[i]
                * WaveComponent.Profile(Math.Cos(phase), _steepness[i]);
        }
        return SeaRadius + height * CoverageAt(angle);
    }

    internal double SurfaceRiseSpeedAt(double angle)
    {
        if (_count == 0) return 0;
        var offset = angle - _centreAngle;
        if (offset > Math.PI) offset -= Math.Tau;
        else if (offset < -Math.PI) offset += Math.Tau;
        double rate = 0;
        for (var i = 0; i < _count; i++)
        {
            var phase = _centrePhases[i] + offset * _cycles[i];
            var cosine = Math.Cos(phase);
            // Time derivative of amplitude·Profile(cos φ): dProfile/dφ = -sin φ(1 + 2s cos φ),
            // times dφ/dt = 2π/period.
            rate -= _amplitudes[i] * (1 + 2 * _steepness[i] * cosine)
                * Math.Sin(phase) * _angularFrequencies[i];
        }
        return rate * CoverageAt(angle);
    }

    static double ConstantCoverage(Water water, double angle, double angularReach)
    {
        var map = water.Map;
        // Without a map, waves cover the whole sea.
        if (map is null) return 1;
        var local = angle - map.RotationRad;
        // Places the centre angle in the field's UV square as a direction from (0.5, 0.5), scaled
        // by half the cutout.
        var centerU = 0.5 + Math.Cos(local) * map.Cutout * 0.5;
        var centerV = 0.5 + Math.Sin(local) * map.Cutout * 0.5;
        // Angular reach becomes a UV half-width at the same scale; 1e-14 keeps the box non-empty
        // at zero reach.
        var reach = Math.Abs(angularReach) * map.Cutout * 0.5 + 1e-14;
        if (!map.Field.TryNormalizedBounds(
                centerU - reach, centerV - reach, centerU + reach, centerV + reach,
                out var minimum, out var maximum))
            return double.NaN;

        // Converts field units to metres. For example, 8 pixels × 2 m gives 16 m per unit, so a 4
        // m margin is 0.25 and a 32 m wavelength is 2.
        var metresPerField = map.Field.DistanceRangePixels * map.MetresPerPixel;
        var detail = map.DetailMarginMetres / metresPerField;
        // The whole box lies at or below minus the margin, so there are no waves.
        if (maximum + detail <= 0) return 0;
        var wave = water.WaveLengthMetres / metresPerField;
        // Full waves need the whole box at least a wavelength past the margin; e.g. a minimum of
        // 2.5 minus 0.25 is 2.25 ≥ 2, giving 1. Anything in between gives NaN.
        return minimum - detail >= wave ? 1 : double.NaN;
    }
}
