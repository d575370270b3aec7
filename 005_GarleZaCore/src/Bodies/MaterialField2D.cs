namespace GarleZa.Core.Bodies;

using System.Runtime.CompilerServices;
using Core.Maths;

/// <summary>
/// Authored collision material with a sparse, mutable edit layer over its immutable base. <see cref="DensityAt"/> and all geometric queries read the
/// combined field, so gravity, ground contact and sweeps follow a carve without any boundary-walk.
///
/// Coordinates are body-local surface metres aligned to the base mask; the base mask itself is immutable across edits. A radial-aggregate or
/// predicate field has no rasterised base at all, which is why the edit layer exists independently of it.
/// </summary>
public sealed class MaterialField2D
{
    private const double CraterHitToleranceMetres = 0.05;
    private const double CraterSolidProbeMetres = 0.1;
    private const double CraterDensityRampMetres = 0.25;
    private const double CraterSweepPieceMetres = 8.0;
    private const int CraterSweepMaxPieces = 256;
    private const int CraterRootIterations = 48;
    private const double CraterRootToleranceMetres = 0.00001;
    private const double LandRimEditReach = 64;
    public const double EditedDensityReachMetres = 30;
    private const double ProceduralSlopeProbeMetres = 0.25;
    private const double DetailBoundSlack = 1e-9;
    private const double OwnedSpanPaddingMetres = 1e-6;
    private const double EarlyDetailMetres = 64;
    private const double NearestBoundSlack = 1e-6;
    private const double DetailRimLatticeReachMetres = 2;

    private MaterialCraterCut _craters;
    internal MaterialCraterCut Craters
    {
        get => _craters;
        set
        {
            _craters = value;
            // With no crater cut the three predicates stay null; CratersActive is then false, so
            // they are never read.
            if (value is null) return;
            // Predicates allocate once per lifetime; closed capture never changes.
            _cutAway = CutAway;
            _baseExcludedOrCut = BaseExcludedOrCut;
            _detailExcludedOrCut = DetailExcludedOrCut;
        }
    }

    private bool CratersActive => _craters?.Any == true;
    private Func<Vec2D, bool> _cutAway;
    private Func<Vec2D, bool> _baseExcludedOrCut;
    private Func<Vec2D, bool> _detailExcludedOrCut;

    // Base geometry is immutable and expensive to construct.
    // Share it once per mask and keep every mutable crater/edit layer on its owning wrapper.
    private static readonly ConditionalWeakTable<MaterialMask2D, BaseGeometry> BaseGeometryCache = new();
    private readonly MaterialMask2D _baseMask;
    private readonly Func<Vec2D, double> _baseDensity;
    private readonly Func<double, double> _baseSupportRadius;
    private readonly MaterialBoundary2D[] _boundaries;
    private readonly MaterialSegmentIndex2D _index;
    private readonly SparseMaterialEdit2D _edits;
    private readonly Func<Vec2D, bool> _baseBoundaryReplaced;
    private readonly BaseGeometry _baseGeometry;
    private readonly CoastDetailField _detail;
    private readonly MaterialBoundaryChain.DroppedRegion[] _dropped = [];
    private readonly double _chainBandMetres;
    private readonly Func<Vec2D, bool> _baseOverridden;
    private readonly Func<Vec2D, Vec2D, bool> _ownedBaseSpan;
    private int _editStamp;
    private OuterSupportCache _outerCache;
    internal Action BeforeEdit;
    private Action _beforeCutWrite;

    /// <summary>
    /// Immutable submetre coast authority over a baked sphere, or null when this field is not
    /// sphere-backed (a radial aggregate or a synthetic predicate field).
    /// </summary>
    public CoastDetailField CoastDetail => _detail;

    internal MaterialField2D(BaseGeometry geometry, CoastDetailField detail = null)
    {
        // The detail layer may only attach when the land is the baked land map. An authored
        // overlay's land must stay exactly the authored mask, and an overlay has no land map.
        _detail = geometry.WaterMap is not null && geometry.Authored is null ? detail : null;
        _baseMask = geometry.Mask;
        _baseGeometry = geometry;
        _boundaries = geometry.Boundaries;
        _index = geometry.Index;
        _dropped = geometry.Dropped;
        _chainBandMetres = geometry.ChainBandMetres;
        // Chosen once; edits below are seeded from whichever base density applies.
        _baseDensity = _detail is not null ? DetailedBaseDensityAt : ChainBaseDensityAt;
        _edits = new SparseMaterialEdit2D(_baseDensity, 0.25);
        // Bound once, because _edits is readonly and never replaced.
        _baseBoundaryReplaced = _edits.ReplacesBaseAt;
        // Only detail-backed fields get these. Elsewhere BaseExclusion falls back to edit
        // replacement and spans are never treated as owned.
        if (_detail is not null)
        {
            _baseOverridden = BaseOverriddenAt;
            _ownedBaseSpan = OwnedBaseSpan;
        }
    }

    /// <summary>Test seam: the immutable full-coverage base segment index.</summary>
    internal MaterialSegmentIndex2D BaseIndex => _index;


    /// <summary>
    /// Land density that takes the detail field's density across its owned annulus. Outside the
    /// owned annulus the chain's own density is returned unchanged.
    /// </summary>
    private double DetailedBaseDensityAt(Vec2D point) => _detail.Owns(point) ? _detail.DensityAt(point) : ChainBaseDensityAt(point);

    /// <summary>
    /// Whether the base field is superseded at a point. Inside the detail annulus the lattice
    /// boundary is no longer authoritative, so the base index must not win a nearest-boundary
    /// comparison against the analytic coastline there.
    /// </summary>
    private bool BaseOverriddenAt(Vec2D point) => _detail.Owns(point) || (!_edits.IsEmpty && _edits.ReplacesBaseAt(point));

    /// <summary>What suppresses base candidates in a nearest-boundary query.</summary>
    private Func<Vec2D, bool> BaseExclusion => _baseOverridden ?? (_edits.IsEmpty ? null : _baseBoundaryReplaced);

    /// <summary>What suppresses detail candidates in queries and sweeps.</summary>
    private Func<Vec2D, bool> DetailExclusion => _edits.IsEmpty ? null : _baseBoundaryReplaced;
    /// <summary>
    /// With craters active, each exclusion also drops candidates standing above a crater floor.
    /// Removed land then cannot win a nearest or sweep query.
    /// </summary>
    private Func<Vec2D, bool> BaseHitExclusion => CratersActive ? _baseExcludedOrCut : BaseExclusion;
    private Func<Vec2D, bool> DetailHitExclusion => CratersActive ? _detailExcludedOrCut : DetailExclusion;
    private Func<Vec2D, bool> EditHitExclusion => CratersActive ? _cutAway : null;

    private bool BaseExcludedOrCut(Vec2D point) => (BaseExclusion?.Invoke(point) ?? false) || CutAway(point);
    private bool DetailExcludedOrCut(Vec2D point) => (DetailExclusion?.Invoke(point) ?? false) || CutAway(point);

    /// <summary>Old land outside this angle's craterable floor. Patches remove their own cells; floors remove base, detail and patches together.</summary>
    private bool CutAway(Vec2D point)
    {
        var radius = point.Length;
        // Only angles that have a floor can cut, and only more than 0.05 m above it. The tolerance
        // keeps the floor's own surface points from excluding themselves.
        return _craters.TryFloorRadius(Math.Atan2(point.Y, point.X), out var floor) && radius > floor + CraterHitToleranceMetres;
    }

    /// <summary>Caps the density with a linear ramp across the crater floor.</summary>
    private double CraterCutDensity(Vec2D point, double density)
    {
        if (!CratersActive)
        {
            return density;
        }
        var radius = point.Length;
        if (!_craters.TryFloorRadius(Math.Atan2(point.Y, point.X), out var floor))
        {
            return density;
        }
        // The ramp is 0.5 exactly at the floor and spans 0.25 m centred on it. With floor 1000,
        // radius 999.875 gives 1 and radius 1000.125 gives 0. Taking the minimum means craters
        // only ever remove density, never add it.
        return Math.Min(
            density,
            Math.Clamp(0.5 + (floor - radius) / CraterDensityRampMetres, 0, 1));
    }

    private bool CraterFloorWithin(Vec2D point, double reach)
    {
        return CratersActive
            && _craters.TryFloorRadius(Math.Atan2(point.Y, point.X), out var floor)
            && Math.Abs(point.Length - floor) <= reach;
    }

    private bool TryNearestCraterFloor(Vec2D point, double maxDistance, out TerrainContact contact)
    {
        contact = default;
        if (!CratersActive)
        {
            return false;
        }
        var radius = point.Length;
        // A point at the origin or non-finite has no outward direction.
        if (radius <= DetailBoundSlack || !double.IsFinite(radius))
        {
            return false;
        }
        var theta = Math.Atan2(point.Y, point.X);
        if (!_craters.TryFloorRadius(theta, out var floor) || Math.Abs(radius - floor) > maxDistance)
        {
            return false;
        }
        var outward = point / radius;
        var normal = CraterFloorNormal(theta, floor, outward);
        // Signed distance from the point to the tilted floor line through the radial floor point.
        // Its projection gives the contact.
        var surface = (point - outward * floor).Dot(normal);
        if (Math.Abs(surface) > maxDistance)
        {
            return false;
        }
        var boundary = point - normal * surface;
        // The meniscus is the edge of owned land. Its normal points out of that land.
        if (!SolidUnderCraterFloor(boundary))
        {
            return false;
        }
        contact = new TerrainContact(boundary, normal, default(MaterialBoundaryKind), -2);
        return true;
    }

    private bool TrySweepCraterFloor(Vec2D a, Vec2D b, double maxFraction, out double fraction, out TerrainContact contact)
    {
        fraction = 1;
        contact = default;
        if (!CratersActive)
        {
            return false;
        }
        var delta = b - a;
        var length = delta.Length;
        if (length <= 0 || !double.IsFinite(length))
        {
            return false;
        }
        var theta = Math.Atan2(a.Y, a.X);
        // Arc length is estimated as the angle swept times the larger endpoint radius. For
        // example, an arc of 20 m gives ceil(20 / 8) = 3 pieces, clamped to 1..256. A purely
        // radial segment has zero arc and is checked as one piece.
        var arc = Math.Abs(Angles.WrapPi(Math.Atan2(b.Y, b.X) - theta))
            * Math.Max(a.Length, b.Length);
        var pieces = (int)Math.Clamp(Math.Ceiling(arc / CraterSweepPieceMetres), 1, CraterSweepMaxPieces);
        var prev = 0.0;
        var inside = CraterGap(a, out var prevGap);
        for (var i = 1; i <= pieces; i += 1)
        {
            var t = Math.Min(maxFraction, (double)i / pieces);
            var now = CraterGap(a + delta * t, out var gap);
            // A root is sought only when both piece ends have a floor and the gap changes sign
            // between them. A floor crossed twice inside one piece has no sign change to bracket.
            if (inside && now && prevGap > 0 != gap > 0
                && TryCraterRoot(a, delta, prev, prevGap, t, gap, length, out var hit))
            {
                var p = a + delta * hit;
                // A floor crossing counts only when land lies 0.1 m beneath it. Crossings of
                // carved-out or open floor are passed over and the march continues.
                if (SolidUnderCraterFloor(p))
                {
                    var r = p.Length;
                    var th = Math.Atan2(p.Y, p.X);
                    _craters.TryFloorRadius(th, out var floor);
                    fraction = hit;
                    contact = new TerrainContact(p, CraterFloorNormal(th, floor, p / r), default(MaterialBoundaryKind), -2);
                    return true;
                }
            }
            // Piece ends are capped at maxFraction, so nothing past the caller's limit is
            // searched.
            if (t >= maxFraction)
            {
                break;
            }
            prev = t;
            prevGap = gap;
            inside = now;
        }
        return false;
    }

    private bool CraterGap(Vec2D point, out double gap)
    {
        gap = 0;
        if (!_craters.TryFloorRadius(Math.Atan2(point.Y, point.X), out var floor))
        {
            return false;
        }
        gap = point.Length - floor;
        return true;
    }

    /// <summary>Illinois-variant false position on the floor gap between two bracketing fractions. Sweep callers still verify solid contact.</summary>
    private bool TryCraterRoot(Vec2D a, Vec2D delta, double t0, double g0, double t1, double g1, double length, out double t)
    {
        t = t1;
        var side = 0;
        for (var i = 0; i < CraterRootIterations; i += 1)
        {
            // Illinois false position: when the same end is replaced twice running, the kept end's
            // gap is halved. This keeps a one-sided bracket from stalling. Equal gaps give a
            // non-finite secant, so the midpoint is used instead.
            t = (t0 * g1 - t1 * g0) / (g1 - g0);
            if (!double.IsFinite(t))
            {
                t = (t0 + t1) * 0.5;
            }
            // Stops once the bracket is under 0.00001 m of travel and returns the last estimate.
            // After 48 iterations the estimate is returned unverified, so the caller's solid check
            // decides.
            if ((t1 - t0) * length <= CraterRootToleranceMetres)
            {
                break;
            }
            // False when the probe leaves the angles that have a floor; the bracket cannot be
            // trusted past that.
            if (!CraterGap(a + delta * t, out var gap))
            {
                return false;
            }
            if (Math.Abs(gap) <= CraterRootToleranceMetres)
            {
                return true;
            }
            if (gap > 0 == g1 > 0)
            {
                t1 = t;
                g1 = gap;
                if (side == -1)
                {
                    g0 *= 0.5;
                }
                side = -1;
            }
            else
            {
                t0 = t;
                g0 = gap;
                if (side == 1)
                {
                    g1 *= 0.5;
                }
                side = 1;
            }
        }
        return true;
    }

    private bool SolidUnderCraterFloor(Vec2D point)
    {
        var radius = point.Length;
        // Probes 0.1 m inward along the radius. Points within 0.1 m of the origin never count as
        // supported.
        return radius > CraterSolidProbeMetres && IsSolidAt(point * ((radius - CraterSolidProbeMetres) / radius));
    }

    /// <summary>Outward normal tilted by the analytic floor slope.</summary>
    private Vec2D CraterFloorNormal(double theta, double floor, Vec2D outward)
    {
        // Math.Max keeps the angular step finite for floors under 1 m.
        var step = ProceduralSlopeProbeMetres / Math.Max(floor, 1);
        var gradient = 0.0;
        // If either probe falls off the floor, the gradient stays 0 and the normal is purely
        // radial.
        if (_craters.TryFloorRadius(theta + step, out var ahead) && _craters.TryFloorRadius(theta - step, out var behind))
        {
            // Central difference of floor radius over a 0.25 m arc, divided by the arc per radian,
            // gives the rise per metre of arc. With floor 1000, step is 0.00025 rad; a 0.05 m
            // difference gives 0.05 / (2 * 0.00025 * 1000) = 0.1.
            gradient = (ahead - behind) / (2 * step * floor);
        }
        var tangent = new Vec2D(-outward.Y, outward.X);
        return (outward - tangent * gradient).Normalized();
    }

    public MaterialField2D(MaterialMask2D baseMask) : this(GeometryFor(baseMask), null) { }

    /// <summary>A predicate field without a rasterised base, optionally with an analytic support radius per angle.</summary>
    public MaterialField2D(Func<Vec2D, double> baseDensity, Func<double, double> baseSupportRadius = null)
    {
        // Predicate fields have no mask, geometry or detail. The empty index makes base lattice
        // queries find nothing.
        _baseDensity = baseDensity ?? throw new ArgumentNullException(nameof(baseDensity));
        _baseSupportRadius = baseSupportRadius;
        _boundaries = [];
        _index = new MaterialSegmentIndex2D(_boundaries);
        _edits = new SparseMaterialEdit2D(_baseDensity, 0.25);
        _baseBoundaryReplaced = _edits.ReplacesBaseAt;
    }

    internal static BaseGeometry GeometryFor(MaterialMask2D mask) =>
        BaseGeometryCache.GetValue(mask, static source => new BaseGeometry(source));

    /// <summary>Side-effect free cache probe.</summary>
    internal static bool HasGeometryFor(MaterialMask2D mask) => BaseGeometryCache.TryGetValue(mask, out _);

    internal sealed class BaseGeometry
    {
        private readonly double _metresPerPixel;
        private MaterialTriangle2D[] _fillTriangles;
        private MaterialTriangleIndex2D _fillIndex;
        private Clipper2Lib.PathsD _fillPaths;
        // Cache a small LRU of local fill indexes keyed by quantised region.
        private const int MaximumLocalFillRegions = 32;
        private readonly Dictionary<(long X, long Y, int Level), MaterialTriangleIndex2D> _localFill = [];
        private readonly Queue<(long X, long Y, int Level)> _localFillOrder = [];

        public BaseGeometry(MaterialMask2D mask)
        {
            Mask = mask;
            Boundaries = MaterialBoundaryChain.Build(mask, out var dropped);
            Dropped = dropped;
            Index = new MaterialSegmentIndex2D(Boundaries);
            // The band is the chain's allowed deviation (1.5 px when unset) plus 1.5 px, in
            // metres. At 2 m per pixel and no deviation set: (1.5 + 1.5) × 2 = 6 m.
            ChainBandMetres = ((mask.ChainMaxDeviationPixels ?? 1.5) + 1.5) * mask.MetresPerPixel;
            _metresPerPixel = mask.MetresPerPixel;
        }

        /// <summary>Land from the source chain clipped against the cap.</summary>
        internal BaseGeometry(BaseGeometry source, WaterMappedTerrain cap, double radius)
        {
            Mask = source.Mask;
            Cap = cap;
            Radius = radius;
            Boundaries = WaterMaterialBoundary.Intersect(source.Boundaries, cap, radius);
            Dropped = source.Dropped;
            Index = new MaterialSegmentIndex2D(Boundaries);
            ChainBandMetres = source.ChainBandMetres;
            _metresPerPixel = source._metresPerPixel;
        }

        /// <summary>
        /// Water-mapped terrain: the land chain is either taken from baked data or built from the
        /// projected map and clipped against the cap, and against the authored land when supplied.
        /// </summary>
        internal BaseGeometry(WaterMapProjection map, WaterMappedTerrain cap, double radius,
            BaseGeometry authored = null, BakedWaterGeometry.Data? baked = null)
        {
            WaterMap = map;
            Authored = authored;
            Cap = cap;
            Radius = radius;
            // With no authored land, a 2×2 mask carries the map's pixel size so later
            // MetresPerPixel reads on the base mask stay valid.
            Mask = authored?.Mask ?? new MaterialMask2D(2, 2, map.MetresPerPixel, 0.5, 0.5, new byte[4], null, null, null);
            if (baked is { } data)
            {
                Boundaries = data.Boundaries;
            }
            else
            {
                // The chain extends past the highest possible cap surface by two pixels, so the
                // cap clip always has land to trim.
                var chain = WaterMapLandGeometry.Build(map, radius + cap.MaxAbsHeightUpperBound + map.MetresPerPixel * 2);
                Boundaries = WaterMaterialBoundary.Intersect(chain, cap, radius);
                if (authored is not null)
                {
                    Boundaries = WaterMaterialBoundary.Intersect(Boundaries, authored.Boundaries);
                }
            }
            Dropped = [];
            // A baked index is used only together with baked boundaries; otherwise it is built
            // from the boundaries chosen above.
            Index = baked?.Index ?? new MaterialSegmentIndex2D(Boundaries);
            ChainBandMetres = map.MetresPerPixel * 2;
            _metresPerPixel = map.MetresPerPixel;
        }

        internal MaterialMask2D Mask { get; }
        internal WaterMappedTerrain Cap { get; }
        internal double Radius { get; }
        internal WaterMapProjection WaterMap { get; }
        internal BaseGeometry Authored { get; }

        public MaterialBoundary2D[] Boundaries { get; }
        public MaterialBoundaryChain.DroppedRegion[] Dropped { get; }
        public MaterialSegmentIndex2D Index { get; }
        public double ChainBandMetres { get; }
        internal MaterialTriangleIndex2D FillIndexNear(Vec2D centre, double radius)
        {
            if (WaterMap is null)
            {
                // Fields that are not water-mapped use one whole-body index.
                return FillIndex;
            }

            // Quantise by a power of two of the map pixel so the cache is origin-invariant; only
            // the bounded region is clipped and triangulated.
            var level = (int)Math.Max(0, Math.Ceiling(Math.Log2(2 * radius / WaterMap.MetresPerPixel)));
            var spacing = WaterMap.MetresPerPixel * Math.Pow(2, level);
            (long X, long Y, int Level) key = ((long)Math.Floor(centre.X / spacing), (long)Math.Floor(centre.Y / spacing), level);
            // The lock guards the dictionary, the queue and the lazy clip paths together.
            lock (_localFill)
            {
                if (_localFill.TryGetValue(key, out var cached)) return cached;
                _fillPaths ??= WaterMaterialBoundary.PathsFrom(Boundaries);
                // Clips a 3×3 block of cells around the key cell. Any disc centred in the middle
                // cell stays inside it with at least one cell of margin.
                var clipped = Clipper2Lib.Clipper.RectClip(new Clipper2Lib.RectD(
                    (key.X - 1) * spacing, (key.Y - 1) * spacing, (key.X + 2) * spacing, (key.Y + 2) * spacing), _fillPaths, 4);
                var local = new MaterialTriangleIndex2D(MaterialBoundaryChain.Triangulate(WaterMaterialBoundary.BoundariesFrom(clipped), _metresPerPixel), takeOwnership: true);
                // Hits do not reorder the queue, so eviction follows insertion order once 32
                // regions are held.
                if (_localFill.Count == MaximumLocalFillRegions)
                {
                    _localFill.Remove(_localFillOrder.Dequeue());
                }
                _localFill.Add(key, local);
                _localFillOrder.Enqueue(key);
                return local;
            }
        }
        public MaterialTriangle2D[] FillTriangles => _fillTriangles ??= MaterialBoundaryChain.Triangulate(Boundaries, _metresPerPixel);

        /// <summary>Spatial index over the fill triangles, built on first use.</summary>
        public MaterialTriangleIndex2D FillIndex =>
            _fillIndex ??= new MaterialTriangleIndex2D(FillTriangles, takeOwnership: true);
    }

    public bool IsWaterMapped => _baseGeometry?.WaterMap is not null;
    public double SeabedRadius { get; set; }

    /// <summary>The immutable loaded-mask seed, or null for a radial aggregate / predicate field.</summary>
    public MaterialMask2D BaseMask => _baseMask;

    public ReadOnlySpan<MaterialBoundary2D> Boundaries => _boundaries;

    /// <summary>The pristine base chain's land tiling, without edits.</summary>
    public ReadOnlySpan<MaterialTriangle2D> BaseFillTriangles => _baseGeometry?.FillTriangles ?? [];

    /// <summary>
    /// Spatial index over the pristine base fill triangles.
    /// Null for a radial aggregate / predicate field.
    /// </summary>
    public MaterialTriangleIndex2D BaseFillIndex => _baseGeometry?.FillIndex;

    internal MaterialTriangleIndex2D BaseFillIndexNear(Vec2D centre, double radius) =>
        _detail?.FillIndexNear(centre, radius) ?? _baseGeometry?.FillIndexNear(centre, radius);

    /// <summary>Boundary of land that grew past the unedited base chain, or shrank inside it.</summary>
    public ReadOnlySpan<MaterialBoundary2D> EditedBoundaries => _edits.Boundaries;

    /// <summary>Removed-land fill triangles.</summary>
    public ReadOnlySpan<MaterialTriangle2D> CutTriangles => _edits.CutTriangles;

    public int EditedContourChunkCount => _edits.ContourChunkCount;

    /// <summary>Edited boundary span for one spatial chunk.</summary>
    public ReadOnlySpan<MaterialBoundary2D> EditedBoundaryChunkAt(int index) => _edits.BoundaryChunkAt(index);

    /// <summary>Removed-land fill span for one spatial chunk.</summary>
    public ReadOnlySpan<MaterialTriangle2D> CutTriangleChunkAt(int index) => _edits.CutTriangleChunkAt(index);

    /// <summary>World bounds for one spatial chunk.</summary>
    public void EditedContourChunkBoundsAt(int index, out double minX, out double minY, out double maxX, out double maxY) =>
        _edits.ContourChunkBoundsAt(index, out minX, out minY, out maxX, out maxY);

    public int BoundaryCount => _boundaries.Length + _edits.Boundaries.Length;
    public bool HasEdits => !_edits.IsEmpty;
    public int EditChunkCount => _edits.ChunkCount;
    public double SampleSpacing => _edits.SpacingMetres;

    /// <summary>Land density combining the unedited base with edits, the seabed and crater cuts. Solid at 0.5 and above.</summary>
    public double DensityAt(Vec2D point)
    {
        // The edit layer is sampled only within 30 m of an edited chunk. Elsewhere the base
        // answers directly.
        var density = _edits.IsEmpty || !_edits.HasEditedChunkWithin(point, EditedDensityReachMetres)
            ? _baseDensity(point)
            : _edits.DensityAt(point);
        if (SeabedRadius > 0)
        {
            // The seabed adds solid below its radius: 0.5 at the radius, reaching 1 one ramp width
            // below. Max means it only adds land, and the crater cap afterwards still cuts it.
            var seabed = Math.Clamp(0.5 + (SeabedRadius - point.Length) / SeabedRampMetres, 0, 1);
            density = Math.Max(density, seabed);
        }
        return CraterCutDensity(point, density);
    }

    /// <summary>The seabed ramp's metres: one mask pixel or one edit sample, whichever is larger.</summary>
    private double SeabedRampMetres => Math.Max(_baseMask?.MetresPerPixel ?? _edits.SpacingMetres, _edits.SpacingMetres);

    /// <summary>Whether the pristine base field is superseded at the point, so its segments must not win a surface query.</summary>
    public bool BaseBoundaryReplacedAt(Vec2D point) => !_edits.IsEmpty && _edits.ReplacesBaseAt(point);

    /// <summary>
    /// 0.5 is the solid threshold shared by every density source here.
    /// </summary>
    public bool IsSolidAt(Vec2D point) => DensityAt(point) >= 0.5;

    /// <summary>Whether an edited chunk lies within the reach of the point.</summary>
    public bool HasEditedChunkWithin(Vec2D point, double reach) => !_edits.IsEmpty && _edits.HasEditedChunkWithin(point, reach);

    /// <summary>
    /// True only where an edit actually overrides the base near the point: the point's base is
    /// replaced, or an edited boundary lies within reach.
    /// </summary>
    public bool HasEditsNear(Vec2D point, double reach)
        => !_edits.IsEmpty && _edits.HasEditedChunkWithin(point, reach)
        && (_edits.ReplacesBaseAt(point) || _edits.TryNearest(point, reach, out _, null));

    /// <summary>
    /// Conservative test whether a disc may touch land. It only decides whether an exact query
    /// is necessary; density remains the authority for touches.
    /// </summary>
    public bool MightIntersectCircle(Vec2D point, double radius)
    {
        // Uses only the detail-override predicate and no crater exclusion. It may say yes where
        // the exact query would not, never the reverse.
        if (_edits.TryNearest(point, radius, out _, null)
            || _index.TryNearest(point, radius, out _, _baseOverridden)
            || _detail is not null && _detail.TryNearest(point, radius, out _, DetailExclusion)
            || SeabedRadius > 0 && point.Length - SeabedRadius <= radius
            || CraterFloorWithin(point, radius))
        {
            return true;
        }
        return IsSolidAt(point);
    }

    /// <summary>True when some boundary could lie within reach of the body-local point. Conservative.</summary>
    internal bool MayHaveBoundaryWithin(Vec2D point, double reach)
    {
        // A negative, NaN or infinite reach cannot be bounded, so it is reported conservatively.
        if (!(reach >= 0) || !double.IsFinite(reach))
        {
            return true;
        }

        // For a large reach, any detail-owned area within the padded box counts as a possible boundary.
        if (_detail is not null && reach > 128)
        {
            var pad = new Vec2D(reach, reach);
            if (_detail.OwnsAny(point - pad, point + pad))
            {
                return true;
            }
        }

        return TryNearestBoundary(point, reach, out _);
    }

    /// <summary>
    /// Nearest boundary within maxDistance among edits, the base chain or detail coast, crater
    /// floors, the procedural support surface and the seabed.
    /// </summary>
    public bool TryNearestBoundary(Vec2D point, double maxDistance, out TerrainContact contact)
    {
        TerrainContact crater = default;
        var craterFound = TryNearestCraterFloor(point, maxDistance, out crater);
        if (craterFound)
        {
            // A crater hit shrinks the search for every later layer. The relative and absolute
            // 1e-6 slack keep an equally near candidate from being cut off by rounding.
            maxDistance = Math.Min(
                maxDistance,
                (point - crater.Point).Length * (1 + NearestBoundSlack) + NearestBoundSlack);
        }
        var editFound = _edits.TryNearest(point, maxDistance, out var edited, EditHitExclusion);
        bool baseFound;
        TerrainContact baseContact;
        bool found;
        bool result;

        if (_detail is null)
        {
            baseFound = _index.TryNearest(point, maxDistance, out baseContact, BaseHitExclusion);
        }
        else
        {
            // Land nearest the point, when the detail claims it, is reported at the analytic
            // coast. The base search is skipped where the detail owns the whole search area.
            found = _detail.TryNearest(point, maxDistance, out var submetre, DetailHitExclusion);
            // Same shrink for the lattice once the detail coast has a hit.
            var baseReach = found ? Math.Min(maxDistance, (point - submetre.Point).Length * (1 + NearestBoundSlack) + NearestBoundSlack) : maxDistance;
            // If the detail owns the whole box around the point out to baseReach, no lattice
            // segment there is authoritative, so the base search is skipped.
            if (found && DetailOwnsSpan(point, point, baseReach))
            {
                baseFound = false;
                baseContact = default;
            }
            else
            {
                baseFound = _index.TryNearest(point, baseReach, out baseContact, BaseHitExclusion);
            }
            // Detail replaces the lattice only when strictly closer; on a tie the lattice contact
            // is kept.
            if (found && (!baseFound || (point - submetre.Point).LengthSquared < (point - baseContact.Point).LengthSquared))
            {
                baseContact = submetre;
                baseFound = true;
            }
        }
        // The procedural surface is only a fallback. It is tried when edits exist and nothing else
        // was found.
        if (!baseFound && !_edits.IsEmpty)
        {
            baseFound = TryNearestProceduralSurface(point, maxDistance, out baseContact);
        }
        if (craterFound && (!baseFound || (point - crater.Point).LengthSquared < (point - baseContact.Point).LengthSquared))
        {
            baseContact = crater;
            baseFound = true;
        }

        if (!editFound)
        {
            contact = baseContact;
            result = baseFound;
        }
        else if (!baseFound)
        {
            contact = edited;
            result = true;
        }
        else
        {
            var editedSquared = (point - edited.Point).LengthSquared;
            var baseSquared = (point - baseContact.Point).LengthSquared;
            // Edits win ties against the base, crater and procedural contact.
            contact = editedSquared <= baseSquared ? edited : baseContact;
            result = true;
        }

        if (SeabedRadius <= 0)
        {
            return result;
        }
        if (!TryNearestSeabed(point, maxDistance, out var seabed))
        {
            return result;
        }
        // The seabed replaces the contact only when strictly closer.
        if (!result || (point - seabed.Point).LengthSquared < (point - contact.Point).LengthSquared)
        {
            contact = seabed;
        }
        return true;
    }

    /// <summary>
    /// Nearest point on the analytic support surface of a predicate field, used when edits exist
    /// but no boundary was found. Skipped where an edit owns the support cell.
    /// </summary>
    private bool TryNearestProceduralSurface(Vec2D point, double maxDistance, out TerrainContact contact)
    {
        contact = default;
        // Only predicate fields with an analytic support radius have a procedural surface.
        if (_baseMask is not null || _baseSupportRadius is null)
        {
            return false;
        }
        var radius = point.Length;
        if (radius <= DetailBoundSlack || !double.IsFinite(radius))
        {
            return false;
        }
        var theta = Math.Atan2(point.Y, point.X);
        var support = _baseSupportRadius(theta);
        if (!(support > 0) || Math.Abs(radius - support) > maxDistance)
        {
            return false;
        }
        var outward = point / radius;
        // Where an edit owns the support cell, the edit boundary is authoritative instead.
        if (_edits.OwnsCellAt(outward * support))
        {
            return false;
        }

        // Tilt the normal by the support slope.
        var step = ProceduralSlopeProbeMetres / support;
        var slopePerRadian = (_baseSupportRadius(theta + step) - _baseSupportRadius(theta - step)) / (2 * step * support);
        var tangent = new Vec2D(-outward.Y, outward.X);
        var normal = (outward - tangent * slopePerRadian).Normalized();
        var surface = (point - outward * support).Dot(normal);
        if (Math.Abs(surface) > maxDistance)
        {
            return false;
        }
        contact = new TerrainContact(point - normal * surface, normal, default(MaterialBoundaryKind), -2);
        return true;
    }

    /// <summary>True when the detail field owns the whole padded box around the span, so the lattice chain may be skipped there.</summary>
    private bool DetailOwnsSpan(Vec2D a, Vec2D b, double reach)
    {
        var pad = reach + OwnedSpanPaddingMetres;
        // Adds 1e-12 of the coordinate size so box rounding far from the origin cannot shrink the
        // box; at 6.4e6 m this adds 6.4e-6 m.
        pad += 1e-12 * Math.Max(a.Length, b.Length);

        var minimum = new Vec2D(Math.Min(a.X, b.X) - pad, Math.Min(a.Y, b.Y) - pad);
        var maximum = new Vec2D(Math.Max(a.X, b.X) + pad, Math.Max(a.Y, b.Y) + pad);
        return _detail.OwnsAll(minimum, maximum, 16);
    }

    /// <summary>
    /// Earliest touching fraction along the segment among edits, the base chain or detail coast,
    /// crater floors and the seabed.
    /// </summary>
    public bool SweepSegment(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact)
    {
        // Edits sweep the whole segment regardless of the limit.
        var editFound = _edits.Sweep(a, b, out var editFraction, out var edited, EditHitExclusion);
        var seabedFound = false;
        var seabedFraction = 1.0;
        TerrainContact seabed = default;
        if (SeabedRadius > 0)
        {
            seabedFound = TrySweepSeabed(a, b, out seabedFraction, out seabed);
        }
        // The seabed is swept first and caps the later sweeps just past its hit (1e-9 slack).
        // Nothing beyond it can be earlier, and the cap saves work.
        var limit = seabedFound ? Math.Min(1, seabedFraction + DetailBoundSlack) : 1.0;
        var craterFound = TrySweepCraterFloor(a, b, limit, out var craterFraction, out var crater);
        if (craterFound)
        {
            limit = Math.Min(limit, craterFraction + DetailBoundSlack);
        }

        bool baseFound;
        double baseFraction;
        TerrainContact baseContact;
        if (_detail is null)
        {
            baseFound = _index.Sweep(a, b, out baseFraction, out baseContact, BaseHitExclusion, limit);
        }
        else
        {
            // The detail sweeps first over its early stretch; the lattice is only searched up to
            // the detail hit, and not at all where the detail owns that whole span.
            var length = (b - a).Length;
            // Fraction covering the first 64 m of travel; for segments shorter than 64 m this is
            // the whole limit.
            var early = length > 0 ? Math.Min(limit, EarlyDetailMetres / length) : limit;
            double detailFraction;
            TerrainContact detailContact;
            if (_detail.Sweep(a, b, out detailFraction, out detailContact, DetailHitExclusion, early))
            {
                var reach = Math.Min(limit, detailFraction + DetailBoundSlack);
                // When the detail owns the whole swept box up to its hit, the lattice cannot hold
                // an earlier valid contact.
                if (DetailOwnsSpan(a, a + (b - a) * reach, 0))
                {
                    baseFound = false;
                    baseFraction = 1;
                    baseContact = default;
                }
                else
                {
                    baseFound = _index.Sweep(a, b, out baseFraction, out baseContact, BaseHitExclusion, reach);
                }
                // The lattice keeps ties; detail wins only when strictly earlier.
                if (!baseFound || detailFraction < baseFraction)
                {
                    baseFraction = detailFraction;
                    baseContact = detailContact;
                    baseFound = true;
                }
            }
            else
            {
                baseFound = _index.Sweep(a, b, out baseFraction, out baseContact, BaseHitExclusion, limit);
                // The detail found nothing in its early stretch. It is swept again from the start
                // only when the lattice hit lies beyond that stretch, and then only up to the
                // lattice hit.
                if (early < limit
                    && (!baseFound || baseFraction > early)
                    && _detail.Sweep(a, b, out detailFraction, out detailContact, DetailHitExclusion, baseFound ? baseFraction : limit)
                    && (!baseFound || detailFraction < baseFraction))
                {
                    baseFraction = detailFraction;
                    baseContact = detailContact;
                    baseFound = true;
                }
            }
        }
        if (craterFound && (!baseFound || craterFraction < baseFraction))
        {
            baseFraction = craterFraction;
            baseContact = crater;
            baseFound = true;
        }

        bool result;
        if (!editFound)
        {
            fraction = baseFraction;
            contact = baseContact;
            result = baseFound;
        }
        else if (!baseFound || editFraction <= baseFraction)
        {
            fraction = editFraction;
            contact = edited;
            result = true;
        }
        else
        {
            fraction = baseFraction;
            contact = baseContact;
            result = true;
        }

        if (!seabedFound)
        {
            return result;
        }
        // The seabed wins only when strictly earlier.
        if (!result || seabedFraction < fraction)
        {
            fraction = seabedFraction;
            contact = seabed;
        }
        return true;
    }

    private bool TryNearestSeabed(Vec2D point, double maxDistance, out TerrainContact contact)
    {
        contact = default;
        var radius = point.Length;
        if (radius <= DetailBoundSlack || !double.IsFinite(radius))
        {
            return false;
        }
        // Uses absolute distance, so points below the seabed also report a contact on it.
        if (Math.Abs(radius - SeabedRadius) > maxDistance)
        {
            return false;
        }
        contact = SeabedContact(point / radius);
        return true;
    }

    private bool TrySweepSeabed(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact)
    {
        fraction = 1;
        contact = default;
        var delta = b - a;
        var lengthSquared = delta.LengthSquared;
        if (lengthSquared <= 0 || !double.IsFinite(lengthSquared))
        {
            return false;
        }
        // Solves |a + t·d|² = R² in half-b form: t = (-(a·d) ± √((a·d)² − |d|²(|a|² − R²))) /
        // |d|². With a = (0, 20), d = (0, -20), R = 10 this gives t = 0.5 and 1.5, so the hit is t
        // = 0.5 at (0, 10).
        var halfB = a.X * delta.X + a.Y * delta.Y;
        var c = a.LengthSquared - SeabedRadius * SeabedRadius;
        var discriminant = halfB * halfB - lengthSquared * c;
        if (discriminant < 0)
        {
            return false;
        }
        var root = Math.Sqrt(discriminant);
        var first = (-halfB - root) / lengthSquared;
        var second = (-halfB + root) / lengthSquared;
        double t;
        if (first >= 0 && first <= 1)
        {
            t = first;
        }
        else if (second >= 0 && second <= 1)
        {
            t = second;
        }
        else
        {
            return false;
        }
        var hit = a + delta * t;
        var radius = hit.Length;
        if (radius <= DetailBoundSlack)
        {
            return false;
        }
        fraction = t;
        contact = SeabedContact(hit / radius);
        return true;
    }

    private TerrainContact SeabedContact(Vec2D outward) =>
        new TerrainContact(outward * SeabedRadius, outward, default(MaterialBoundaryKind), -2);

    public double CarveDisc(Vec2D centre, double radius, double maxDelta)
    {
        BeforeEdit?.Invoke();
        // Every mutation path bumps the stamp so cached outer radii from before the edit stop
        // matching.
        _editStamp++;
        return _edits.CarveDisc(centre, radius, maxDelta);
    }

    public double CarveCapsule(Vec2D start, Vec2D end, double radius, double maxDelta)
    {
        BeforeEdit?.Invoke();
        _editStamp++;
        return _edits.CarveCapsule(start, end, radius, maxDelta);
    }

    public double CutCapsule(Vec2D start, Vec2D end, double radius, double maxDelta) =>
        _edits.CutCapsule(start, end, radius, maxDelta, _beforeCutWrite ??= BeforeCutWrite);

    private void BeforeCutWrite()
    {
        BeforeEdit?.Invoke();
        _editStamp++;
    }

    public MaterialEditChunk2D[] SnapshotEdits() => _edits.Snapshot();

    internal SparseMaterialEdit2D.SnapshotState CaptureEditState() => _edits.CaptureState();

    internal MaterialFieldCheckpoint CaptureEditCheckpoint() => _edits.CaptureCheckpoint();

    internal void RestoreEditCheckpoint(MaterialFieldCheckpoint state)
    {
        // Fails while changes are being recorded.
        RequireNoEditRecording();
        if (state.SpacingMetres != _edits.SpacingMetres)
        {
            throw new ArgumentException("Material checkpoint has a different sample spacing.");
        }
        // Restored into a fresh layer and then copied into the existing one. This keeps _edits,
        // and delegates bound to it, the same instance.
        var restored = SparseMaterialEdit2D.RestoreCheckpoint(state, _baseDensity);
        _edits.RestoreState(restored.CaptureState());
        _editStamp++;
    }

    internal object EditIdentity => _edits.EditIdentity;

    internal void BeginEditChanges(bool reversible = false) => _edits.BeginChanges(reversible);

    internal SparseMaterialEdit2D.ChangeSet CaptureEditChanges() => _edits.CaptureChanges();

    internal void CancelEditChanges() => _edits.CancelChanges();

    internal void RequireNoEditRecording() => _edits.RequireNoChangeRecording();

    internal void ApplyEditChanges(SparseMaterialEdit2D.ChangeSet changes)
    {
        _editStamp++;
        _edits.ApplyChanges(changes);
    }

    internal void RevertEditChanges(SparseMaterialEdit2D.ChangeSet changes)
    {
        _editStamp++;
        _edits.RevertChanges(changes);
    }

    internal void InvalidateRadialBase()
    {
        _editStamp++;
        // The stamp always changes. Base contours are rebuilt only for fields without base
        // geometry.
        if (_baseGeometry is null)
        {
            _edits.InvalidateBaseContours();
        }
    }

    internal void RestoreEditState(SparseMaterialEdit2D.SnapshotState state)
    {
        _editStamp++;
        _edits.RestoreState(state);
    }

    public void RestoreEdits(IReadOnlyList<MaterialEditChunk2D> chunks)
    {
        BeforeEdit?.Invoke();
        _editStamp++;
        _edits.Restore(chunks);
    }

    /// <summary>Walks inward along the angle across the edited band and reports the first void enclosed by a roof and a floor.</summary>
    public bool TryTopmostEnclosedVoid(double theta, double maximumRadius, out double floorRadius, out double roofRadius)
    {
        floorRadius = 0;
        roofRadius = 0;
        if (!_edits.TryRadialBounds(out var inner, out var outer))
        {
            return false;
        }
        var direction = new Vec2D(Math.Cos(theta), Math.Sin(theta));
        var step = _edits.SpacingMetres;
        // Scans inward from two samples above the edited band to two below, one edit spacing at a
        // time.
        var top = Math.Min(maximumRadius, outer + step * 2);
        var bottom = Math.Max(0, inner - step * 2);
        var previous = top;
        var previousSolid = IsSolidAt(direction * previous);
        var keepRoof = previousSolid;
        for (var r = top - step; r >= bottom; r -= step)
        {
            var sample = Math.Max(r, bottom);
            var solid = IsSolidAt(direction * sample);
            if (solid != previousSolid)
            {
                if (previousSolid)
                {
                    // A solid-to-empty step going inward is a roof. The next empty-to-solid step
                    // below it is its floor.
                    roofRadius = TransitionRadius(direction, previous, sample);
                }
                else
                {
                    var floor = TransitionRadius(direction, sample, previous);
                    if (roofRadius > 0)
                    {
                        floorRadius = floor;
                        // When false, floorRadius is 0 and roofRadius may still hold a roof with
                        // no floor found under it.
                        return roofRadius > floorRadius;
                    }
                    keepRoof = true;
                }
            }
            previous = sample;
            previousSolid = solid;
        }
        if (!keepRoof)
        {
            roofRadius = 0;
        }
        return false;
    }

    /// <summary>Radius of the land surface along the angle, searched from the reference radius.</summary>
    public double SupportRadiusAt(double theta, double referenceRadius, double maximumRadius)
    {
        var direction = new Vec2D(Math.Cos(theta), Math.Sin(theta));
        // A predicate field with edits whose reference point is empty first tries an outward
        // search. This finds land raised above the reference.
        if (_baseMask is null && _baseSupportRadius is not null && !_edits.IsEmpty)
        {
            var clamped = Math.Clamp(referenceRadius, 0, maximumRadius);
            if (!IsSolidAt(direction * clamped) && TryOutwardSupportRadius(direction, theta, clamped, maximumRadius, out var outward))
            {
                return outward;
            }
        }
        var step = Math.Max(_baseMask?.MetresPerPixel ?? _edits.SpacingMetres, _edits.SpacingMetres);
        if (_baseMask is not null)
        {
            var origin = direction * Math.Clamp(referenceRadius, 0, maximumRadius + step);
            // From solid, sweeps outward to just past maximumRadius; from empty, sweeps inward to
            // the centre.
            var target = IsSolidAt(origin) ? direction * (maximumRadius + step) : Vec2D.Zero;
            if (SweepSegment(origin, target, out _, out var hit))
            {
                return hit.Point.Length;
            }
            // No crossing means solid all the way out (maximumRadius) or empty down to the centre
            // (0).
            return IsSolidAt(origin) ? maximumRadius : 0;
        }

        var lower = 0.0;
        var upper = maximumRadius;
        if (_baseSupportRadius is not null && _edits.TryRadialBounds(out var inner, out var outer))
        {
            lower = Math.Max(0, inner - step * 2);
            upper = Math.Min(maximumRadius, outer + step * 2);
        }
        else if (_baseSupportRadius is not null)
        {
            // Without edits the analytic support radius answers directly.
            return _baseSupportRadius(theta);
        }

        var reference = Math.Clamp(referenceRadius, lower, upper);
        if (IsSolidAt(direction * reference))
        {
            var solid = reference;
            var limit = upper + step;
            for (var r = reference + step; r <= limit; r += step)
            {
                var sample = Math.Min(r, limit);
                if (!IsSolidAt(direction * sample))
                {
                    return TransitionRadius(direction, solid, sample);
                }
                solid = sample;
            }
            return maximumRadius;
        }

        var empty = reference;
        for (var r = reference - step; r >= lower; r -= step)
        {
            var sample = Math.Max(r, lower);
            if (IsSolidAt(direction * sample))
            {
                return TransitionRadius(direction, sample, empty);
            }
            empty = sample;
        }
        // Reaching the centre still empty means the centre itself must be solid to report a
        // surface.
        if (lower == 0 && IsSolidAt(Vec2D.Zero))
        {
            return TransitionRadius(direction, 0, empty);
        }
        return _baseSupportRadius?.Invoke(theta) ?? 0;
    }

    private bool TryOutwardSupportRadius(Vec2D direction, double theta, double referenceRadius, double maximumRadius, out double supportRadius)
    {
        supportRadius = double.NegativeInfinity;
        var baseRadius = Math.Clamp(_baseSupportRadius(theta), 0, maximumRadius);
        // The base surface answers when it is at or below the reference and no edit replaces it
        // there.
        if (baseRadius <= referenceRadius && !_edits.ReplacesBaseAt(direction * baseRadius))
        {
            supportRadius = baseRadius;
            return true;
        }
        var found = false;
        if (_edits.TryOutwardSupportRadius(direction, referenceRadius, maximumRadius, out var edited) && edited > supportRadius)
        {
            supportRadius = edited;
            found = true;
        }
        return found;
    }

    /// <summary>Outermost land radius along the angle, cached per edit stamp.</summary>
    public double OuterSupportRadiusAt(double theta, double maximumRadius)
    {
        // The cache is created lazily. CompareExchange lets concurrent callers share one instance,
        // and the field is reread to pick up whichever instance won.
        var cache = Volatile.Read(ref _outerCache);
        if (cache is null)
        {
            Interlocked.CompareExchange(ref _outerCache, new OuterSupportCache(), null);
            cache = _outerCache;
        }
        // The stamp is read before computing. An edit landing mid-computation leaves the result
        // filed under the older stamp, where it will not match again.
        var stamp = Volatile.Read(ref _editStamp);
        if (cache.TryGet(theta, maximumRadius, stamp, out var radius))
        {
            return radius;
        }
        radius = OuterSupportRadiusUncached(theta, maximumRadius);
        cache.Set(theta, maximumRadius, stamp, radius);
        return radius;
    }

    private double OuterSupportRadiusUncached(double theta, double maximumRadius)
    {
        if (_baseMask is null)
        {
            return SupportRadiusAt(theta, maximumRadius, maximumRadius);
        }
        var direction = new Vec2D(Math.Cos(theta), Math.Sin(theta));
        var step = Math.Max(_baseMask.MetresPerPixel, _edits.SpacingMetres);
        var start = maximumRadius + step;
        if (_detail is not null)
        {
            // The detail's own land rim answers directly when no edit is near it.
            if (_detail.TryLandRim(theta, out var rim, out var rimHint) && !HasEditsNear(direction * rim, LandRimEditReach))
            {
                // A crater floor lower than the rim by more than 0.05 m replaces the rim. The
                // floor is used only if the floor point is clearly land with no edits near;
                // otherwise the sweep below decides.
                if (!CratersActive || !_craters.TryFloorRadius(theta, out var floor) || floor >= rim - CraterHitToleranceMetres)
                {
                    return rim;
                }
                if (_detail.IsClearlyLand(direction * floor) && !HasEditsNear(direction * floor, LandRimEditReach))
                {
                    return floor;
                }
            }
            // The sweep starts no higher than the detail's rim ceiling. It stays at least one step
            // above the seabed so the seabed can still be hit.
            start = Math.Min(start, Math.Max(_detail.RimCeilingAt(theta, rimHint), SeabedRadius > 0 ? SeabedRadius + step : 0));
        }
        // Sweeping inward from outside the land, the first contact is the outermost land; no
        // contact means 0.
        if (!SweepSegment(direction * start, Vec2D.Zero, out _, out var hit))
        {
            return 0;
        }
        return hit.Point.Length;
    }

    /// <summary>Upper bound of the outer land radius over the angular wedge theta ± halfSpan.</summary>
    public bool TryOuterSupportRadiusBound(double theta, double halfSpan, out double bound)
    {
        bound = 0;
        // Only mask-backed fields are bounded. The half span must be non-negative and below π/4;
        // NaN fails the first test.
        if (_baseMask is null || !(halfSpan >= 0) || halfSpan >= Math.PI / 4)
        {
            return false;
        }
        var from = new Vec2D(Math.Cos(theta - halfSpan), Math.Sin(theta - halfSpan));
        var to = new Vec2D(Math.Cos(theta + halfSpan), Math.Sin(theta + halfSpan));
        // The lattice maximum ignores spans the detail owns outright and never goes below the
        // seabed radius.
        bound = _index.MaxRadiusInWedge(from, to, Math.Max(0, SeabedRadius), _ownedBaseSpan);
        if (_detail is not null)
        {
            bound += 0.01;
        }
        if (_detail is not null && _baseGeometry?.Cap is { } cap)
        {
            var rim = DetailedRimBound(cap, theta, halfSpan);
            if (rim > bound)
            {
                var contour = _detail.MaxContourRadiusInWedge(from, to, bound, rim, out var exact);
                // An exact detail contour maximum tightens the rim estimate. Otherwise the coarse
                // rim bound stands.
                bound = Math.Max(bound, exact ? contour + 0.01 : rim);
            }
        }
        if (_edits.TryRadialBounds(out _, out var outer))
        {
            // Edited land may reach one sample-cell diagonal past the edits' outer radius; with
            // 0.25 m spacing that adds about 0.354 m.
            bound = Math.Max(bound, outer + _edits.SpacingMetres * Math.Sqrt(2));
        }
        return true;
    }

    private bool OwnedBaseSpan(Vec2D a, Vec2D b) => DetailOwnsSpan(a, b, 0);

    private double DetailedRimBound(WaterMappedTerrain cap, double theta, double halfSpan)
    {
        var map = _detail.Map;
        var seaRadius = _baseGeometry.Radius + cap.SeaLevel;
        // Widens the wedge by the angle 2 m subtends 64 m under sea level. At a sea radius of
        // 6,000,064 m that is about 3.3e-7 rad.
        var span = halfSpan + DetailRimLatticeReachMetres / Math.Max(1, seaRadius - EarlyDetailMetres);
        var coarseMinimum = map.TryCoarseDistanceMinimum(theta, span, out var minimum)
            ? minimum
            : map.CoarseDistanceAtAngle(theta) - map.CoarseDistanceSlopePerRadian * span;
        var landDepth = map.DetailMarginMetres - coarseMinimum;
        var inner = cap.Inner;
        var slope = inner.MaxSlopePerRadian;
        var height = double.IsFinite(slope) ? inner.HeightAt(theta, 0) + slope * span : double.PositiveInfinity;
        var rise = cap.LandRiseBound(Math.Max(0, landDepth), height);
        // Any non-finite input falls back to the cap's global height bound plus 1 m.
        if (!double.IsFinite(rise) || !double.IsFinite(landDepth))
        {
            return _baseGeometry.Radius + Math.Max(cap.MaxAbsHeightUpperBound, cap.SeaLevel) + 1;
        }
        // The result is sea radius plus the bounded land rise, the 2 m lattice reach and 1 m of
        // margin.
        return seaRadius + rise + DetailRimLatticeReachMetres + 1;
    }

    /// <summary>Bisects between a solid and an empty radius along the direction.</summary>
    private double TransitionRadius(Vec2D direction, double solidRadius, double emptyRadius)
    {
        // Sixteen halvings shrink the bracket by 65,536 times; with a 0.25 m step the result is
        // within about 4 µm.
        for (var i = 0; i < 16; i += 1)
        {
            var middle = (solidRadius + emptyRadius) * 0.5;
            if (IsSolidAt(direction * middle))
            {
                solidRadius = middle;
            }
            else
            {
                emptyRadius = middle;
            }
        }
        return (solidRadius + emptyRadius) * 0.5;
    }

    /// <summary>Base density from dropped regions, the chain band's signed distance, or the coarse map / mask, capped by the terrain cap.</summary>
    private double ChainBaseDensityAt(Vec2D point)
    {
        // Dropped regions override the chain and map; only the cap still limits them.
        for (var i = 0; i < _dropped.Length; i += 1)
        {
            if (_dropped[i].Contains(point))
            {
                return Math.Min(CapDensityAt(point), _dropped[i].Density);
            }
        }
        if (_index.TryNearest(point, _chainBandMetres, out var nearest, null))
        {
            var signed = (point - nearest.Point).Dot(nearest.Normal);
            // Inside the chain band, density ramps across one pixel of signed distance. At 2 m per
            // pixel, 1 m outside gives 0.5 − 0.5 = 0.
            return Math.Clamp(0.5 - signed / _baseMask.MetresPerPixel, 0, 1);
        }
        var map = _baseGeometry?.WaterMap;
        var density = map is not null
            ? Math.Clamp(0.5 - map.CoarseDistanceAt(point) / map.MetresPerPixel, 0, 1)
            : _baseMask.DensityAt(point.X, point.Y);
        var authored = _baseGeometry?.Authored;
        if (authored is not null)
        {
            // Taking the minimum keeps only land present both here and in the authored mask.
            density = Math.Min(density, authored.Mask.DensityAt(point.X, point.Y));
        }
        return Math.Min(CapDensityAt(point), density);
    }

    private double CapDensityAt(Vec2D point)
    {
        var cap = _baseGeometry?.Cap;
        if (cap is null)
        {
            return 1;
        }
        // The cap surface sits at body radius plus coarse height, where density is 0.5, with a
        // one-pixel ramp. Without a cap it returns 1, so it never limits.
        return Math.Clamp(0.5 + (_baseGeometry.Radius + cap.CoarseHeightAt(Math.Atan2(point.Y, point.X)) - point.Length) / _baseMask.MetresPerPixel, 0, 1);
    }
}
