using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The submetre coast of a water-mapped body: land is where the detailed map distance is at most
/// zero and below the terrain cap. It is authoritative only in the annulus it owns, where the
/// coarse distance lies within the detail's band of the coast.
/// </summary>
public sealed class CoastDetailField
{
    private const double MinimumStepMetres = 0.05;
    private const double GradientStepMetres = 0.05;
    private const double ContactToleranceMetres = 1e-4;
    private const int FillCells = 48;
    private const int MaximumFillRegions = 16;
    private static readonly ConditionalWeakTable<WaterMappedTerrain, CoastDetailField> Fields = new();

    private readonly WaterMappedTerrain _cap;
    private readonly double _radius;
    private readonly CoastDetail _detail;
    private readonly Lazy<double> _slope;
    private readonly Dictionary<(long X, long Y, long Size), MaterialTriangleIndex2D> _fill = [];
    private readonly Queue<(long X, long Y, long Size)> _fillOrder = [];
    private readonly object _fillLock = new();

    private CoastDetailField(WaterMappedTerrain cap, double radius)
    {
        _cap = cap;
        _radius = radius;
        _detail = cap.Map.Detail!;
        _slope = new Lazy<double>(() => Math.Max(1.0, Map.DistanceSlopePerRadian / Math.Max(1.0, Map.Radius)));
    }

    /// <summary>The field for a water-mapped terrain whose map carries enabled detail, else null.</summary>
    public static CoastDetailField? For(WaterMappedTerrain? cap, double radius)
    {
        if (cap?.Map.Detail is not { IsEnabled: true })
            return null;
        lock (Fields)
        {
            if (!Fields.TryGetValue(cap, out var field) || field._radius != radius)
            {
                field = new CoastDetailField(cap, radius);
                Fields.AddOrUpdate(cap, field);
            }
            return field;
        }
    }

    public WaterMapProjection Map => _cap.Map;

    /// <summary>Bound on how fast the detailed distance changes per metre (at least 1).</summary>
    public double Slope => _slope.Value;

    private double Band => _detail.BandMetres;

    private double CapRadiusAt(double theta) => _radius + _cap.HeightAt(theta);

    private bool IsSolid(Vec2D point)
        => Map.DistanceAt(point) <= 0 && point.Length <= CapRadiusAt(Math.Atan2(point.Y, point.X));

    /// <summary>Whether the detail is authoritative at the point.</summary>
    public bool Owns(Vec2D point) => Math.Abs(Map.CoarseDistanceAt(point)) <= Band;

    /// <summary>Whether the detail owns some of the box.</summary>
    public bool OwnsAny(Vec2D minimum, Vec2D maximum)
        => Map.TryCoarseDistanceRange(minimum, maximum, out double low, out double high) && low <= Band && high >= -Band;

    /// <summary>Whether the detail owns the whole box, checked on its bound and on a samples × samples grid.</summary>
    public bool OwnsAll(Vec2D minimum, Vec2D maximum, int samples)
    {
        if (Map.TryCoarseDistanceRange(minimum, maximum, out double low, out double high))
            return low >= -Band && high <= Band;
        for (int i = 0; i <= samples; i++)
            for (int j = 0; j <= samples; j++)
                if (!Owns(new Vec2D(minimum.X + (maximum.X - minimum.X) * i / samples,
                        minimum.Y + (maximum.Y - minimum.Y) * j / samples)))
                    return false;
        return true;
    }

    public double DensityAt(Vec2D point) => IsSolid(point) ? 1.0 : 0.0;

    /// <summary>Land inside the detail with a margin to both the coast and the cap.</summary>
    public bool IsClearlyLand(Vec2D point)
        => Owns(point) && Map.DistanceAt(point) <= -ContactToleranceMetres * 10
            && point.Length <= CapRadiusAt(Math.Atan2(point.Y, point.X)) - ContactToleranceMetres * 10;

    /// <summary>
    /// The coast point nearest <paramref name="point"/> within <paramref name="maxDistance"/>, found
    /// by projecting along the distance gradient; its normal points out of the land.
    /// </summary>
    public bool TryNearest(Vec2D point, double maxDistance, out TerrainContact contact, Func<Vec2D, bool>? exclusion)
    {
        contact = default;
        double distance = Map.DistanceAt(point);
        if (Math.Abs(distance) / Slope > maxDistance + ContactToleranceMetres)
            return false;
        Vec2D q = point, gradient = Vec2D.Zero;
        for (int k = 0; k < 24 && Math.Abs(distance) > ContactToleranceMetres; k++)
        {
            gradient = Gradient(q);
            double g2 = gradient.LengthSquared;
            if (g2 < 1e-12) return false;
            q -= gradient * (distance / g2);
            distance = Map.DistanceAt(q);
        }
        if (Math.Abs(distance) > ContactToleranceMetres * 10 || (q - point).Length > maxDistance
            || !Owns(q) || q.Length > CapRadiusAt(Math.Atan2(q.Y, q.X)) || exclusion?.Invoke(q) == true)
            return false;
        gradient = Gradient(q);
        contact = new TerrainContact(q, gradient.Normalized(), default(MaterialBoundaryKind), TerrainContact.MaterialBoundaryId);
        return true;
    }

    /// <summary>
    /// Earliest entry into land along a→b up to <paramref name="limit"/> of its length, marching by
    /// the distance bound and bisecting the crossing.
    /// </summary>
    public bool Sweep(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact, Func<Vec2D, bool>? exclusion, double limit)
        => Sweep(a, b, out fraction, out contact, exclusion, limit, false);

    /// <summary>With <paramref name="firstOnly"/>, land the detail does not own ends the sweep unanswered.</summary>
    private bool Sweep(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact, Func<Vec2D, bool>? exclusion, double limit, bool firstOnly)
    {
        fraction = 1.0;
        contact = default;
        double length = (b - a).Length;
        if (!(length > 0))
            return false;
        double t = 0.0;
        bool wasSolid = IsSolid(a);
        while (t < limit)
        {
            Vec2D p = a + (b - a) * t;
            double theta = Math.Atan2(p.Y, p.X);
            // A step never crosses a boundary: from free space it may go as far as the farther
            // constraint the point breaks, from inside land only as far as the nearer one.
            double coast = Map.DistanceAt(p) / Slope, above = (p.Length - CapRadiusAt(theta)) * 0.5;
            double clearance = wasSolid ? Math.Min(-coast, -above) : Math.Max(coast, above);
            double next = Math.Min(limit, t + Math.Max(clearance, MinimumStepMetres) / length);
            bool solid = IsSolid(a + (b - a) * next);
            if (solid && !wasSolid)
            {
                double low = t, high = next;
                for (int k = 0; k < 40 && (high - low) * length > ContactToleranceMetres; k++)
                {
                    double middle = (low + high) * 0.5;
                    if (IsSolid(a + (b - a) * middle)) high = middle; else low = middle;
                }
                Vec2D hit = a + (b - a) * high;
                if (Owns(hit) && exclusion?.Invoke(hit) != true)
                {
                    fraction = high;
                    // A hit under the coast's own boundary takes the gradient; one on the cap takes the radial.
                    Vec2D normal = Math.Abs(Map.DistanceAt(hit)) <= Math.Abs(hit.Length - CapRadiusAt(Math.Atan2(hit.Y, hit.X)))
                        ? Gradient(hit).Normalized() : hit.Normalized();
                    contact = new TerrainContact(hit, normal, default(MaterialBoundaryKind), TerrainContact.MaterialBoundaryId);
                    return true;
                }
                if (firstOnly)
                    return false;
            }
            wasSolid = solid;
            if (next <= t) break;
            t = next;
        }
        return false;
    }

    /// <summary>The outermost land along the ray at <paramref name="theta"/>, from the cap inward, while the detail owns it.</summary>
    public bool TryLandRim(double theta, out double rim, out double rimHint)
    {
        rimHint = CapRadiusAt(theta);
        rim = 0.0;
        Vec2D direction = new(Math.Cos(theta), Math.Sin(theta));
        // Land right under the cap stands at the cap itself.
        if (IsSolid(direction * (rimHint - ContactToleranceMetres)))
        {
            rim = rimHint;
            return Owns(direction * rim);
        }
        if (!Sweep(direction * rimHint, Vec2D.Zero, out double fraction, out _, null, 1.0, true))
            return false;
        rim = rimHint * (1.0 - fraction);
        return true;
    }

    /// <summary>No land stands above the cap: the highest radius a rim at <paramref name="theta"/> can have.</summary>
    public double RimCeilingAt(double theta, double rimHint) => rimHint > 0 ? rimHint : CapRadiusAt(theta);

    /// <summary>The surface at an owned coast: its land rim, or the sea over it.</summary>
    public bool TrySurfaceRadius(double angle, out double radius)
    {
        radius = 0.0;
        if (!Owns(new Vec2D(Math.Cos(angle), Math.Sin(angle)) * CapRadiusAt(angle)) || !TryLandRim(angle, out double rim, out _))
            return false;
        radius = Math.Max(rim, _radius + _cap.SeaLevel);
        return true;
    }

    /// <summary>
    /// Highest land rim between two directions, sampled between <paramref name="bound"/> and
    /// <paramref name="rim"/>; sampling can miss a peak between samples, so it is never exact.
    /// </summary>
    public double MaxContourRadiusInWedge(Vec2D from, Vec2D to, double bound, double rim, out bool exact)
    {
        exact = false;
        double start = Math.Atan2(from.Y, from.X), span = Angles.WrapPi(Math.Atan2(to.Y, to.X) - start);
        double highest = bound;
        for (int i = 0; i <= 16; i++)
            if (TryLandRim(start + span * i / 16, out double found, out _))
                highest = Math.Max(highest, Math.Min(found, rim));
        return highest;
    }

    /// <summary>
    /// Land triangles of the box around <paramref name="centre"/>, one cell of a 48 × 48 grid at a
    /// time, or null where the detail owns none of it. Regions are cached, quantised to their size.
    /// </summary>
    public MaterialTriangleIndex2D? FillIndexNear(Vec2D centre, double radius)
    {
        Vec2D pad = new(radius, radius);
        if (!(radius > 0) || !OwnsAny(centre - pad, centre + pad))
            return null;
        double size = Math.Pow(2, Math.Ceiling(Math.Log2(radius * 2)));
        var key = ((long)Math.Floor(centre.X / size), (long)Math.Floor(centre.Y / size), (long)size);
        lock (_fillLock)
        {
            if (_fill.TryGetValue(key, out var cached))
                return cached;
        }
        // The tile covers the quantised cell and its neighbours, so the asked box always lies inside.
        Vec2D origin = new((key.Item1 - 1) * size, (key.Item2 - 1) * size);
        double cell = size * 3 / FillCells;
        var triangles = new List<MaterialTriangle2D>();
        for (int i = 0; i < FillCells; i++)
            for (int j = 0; j < FillCells; j++)
            {
                Vec2D a = origin + new Vec2D(i * cell, j * cell);
                if (!IsSolid(a + new Vec2D(cell * 0.5, cell * 0.5))) continue;
                Vec2D b = a + new Vec2D(cell, 0), c = a + new Vec2D(cell, cell), d = a + new Vec2D(0, cell);
                triangles.Add(new MaterialTriangle2D(a, b, c));
                triangles.Add(new MaterialTriangle2D(a, c, d));
            }
        var index = new MaterialTriangleIndex2D(triangles.ToArray());
        lock (_fillLock)
        {
            if (_fill.TryAdd(key, index))
            {
                _fillOrder.Enqueue(key);
                if (_fillOrder.Count > MaximumFillRegions)
                    _fill.Remove(_fillOrder.Dequeue());
            }
        }
        return index;
    }

    /// <summary>Builds the land tiling around a point ahead of its first use.</summary>
    public void Prefetch(Vec2D centre, double radius) => _ = FillIndexNear(centre, radius);

    private Vec2D Gradient(Vec2D point)
    {
        double h = GradientStepMetres;
        return new Vec2D(
            Map.DistanceAt(point + new Vec2D(h, 0)) - Map.DistanceAt(point - new Vec2D(h, 0)),
            Map.DistanceAt(point + new Vec2D(0, h)) - Map.DistanceAt(point - new Vec2D(0, h))) / (2 * h);
    }

    /// <summary>A 64-bit finaliser that spreads a key's bits for hashing into small tables.</summary>
    internal static class MixedKey
    {
        internal static long Mix(long key)
        {
            ulong z = unchecked((ulong)key + 0x9E3779B97F4A7C15UL);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return (long)(z ^ (z >> 31));
        }
    }
}
