/*
 * Lowers an inner terrain by authored craters and by dig sites carved at run time, while keeping
 * depth and slope bounds for the result. HeightAt adds the inner height, the crater depressions
 * (cube-root blended where craters overlap) and each dig site's depression. Dig and DigDisc send
 * every pass through FindOrMergeSite, which merges covering sites, and they keep a running sample
 * count under MaxDigSamples. Every mutation clears the cached snapshot. CaptureState and
 * SnapshotState.CreateTerrain give copy-on-write copies, and the checkpoint methods save and
 * validate the full state.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Crater with a raised-cosine profile across an angular half-width; the public constructor wraps
/// the centre into [0, τ).
/// </summary>
public readonly struct Crater
{
    /// <summary>
    /// Reached only through RestoreCheckpoint: it stores the values as given, without wrapping, and
    /// the flag serves only to pick this overload.
    /// </summary>
    private Crater(double centreAngle, double halfWidthRad,
        double depthMetres, bool checkpoint)
    {
        CentreAngle = centreAngle;
        HalfWidthRad = halfWidthRad;
        DepthMetres = depthMetres;
    }

    internal static Crater RestoreCheckpoint(double centreAngle,
        double halfWidthRad, double depthMetres)
    {
        // Rejects non-finite or negative values and centres outside [0, τ]; a zero width or depth
        // passes.
        if (!double.IsFinite(centreAngle) || centreAngle < 0
            || centreAngle > System.Math.Tau
            || !double.IsFinite(halfWidthRad) || halfWidthRad < 0
            || !double.IsFinite(depthMetres) || depthMetres < 0)
            throw new ArgumentException("Invalid crater checkpoint.");
        return new Crater(centreAngle, halfWidthRad, depthMetres, true);
    }

    public Crater(double centreAngle, double halfWidthRad, double depthMetres)
    {
        CentreAngle = NormalizeAngle(centreAngle);
        HalfWidthRad = halfWidthRad;
        DepthMetres = depthMetres;
    }

    public double CentreAngle { get; }
    public double HalfWidthRad { get; }
    public double DepthMetres { get; }

    /// <summary>
    /// Full depth at the centre, half depth at half the half-width, zero at the edge and beyond; a
    /// zero half-width returns 0 everywhere, since the gap is never below it.
    /// </summary>
    public double DepressionAt(double angle)
    {
        double gap = AngleDelta(angle, CentreAngle);
        if (gap >= HalfWidthRad) return 0;
        double rim = 0.5 * (1 + System.Math.Cos(System.Math.PI * gap / HalfWidthRad));
        return -DepthMetres * rim;
    }

    /// <summary>
    /// Shortest angular distance in [0, π]: for 0.1 and 6.2 the raw gap of 6.1 becomes τ − 6.1 ≈
    /// 0.18.
    /// </summary>
    private static double AngleDelta(double a, double b)
    {
        double difference = System.Math.Abs(NormalizeAngle(a) - NormalizeAngle(b));
        if (difference > System.Math.PI) difference = System.Math.Tau - difference;
        return difference;
    }

    /// <summary>
    /// The % operator keeps the dividend's sign, so negative angles need τ added: -0.5 becomes
    /// about 5.78.
    /// </summary>
    private static double NormalizeAngle(double a)
    {
        a %= System.Math.Tau;
        if (a < 0) a += System.Math.Tau;
        return a;
    }
}

public sealed class CraterTerrain : Terrain
{
    public const int MaxDigSites = 64;
    public const int MaxDigSamples = 100_000;
    public const int MergeGapSamples = 4;

    private readonly Terrain _inner;
    private readonly List<Crater> _craters = new();
    private readonly List<DigSite> _digs = new();
    private int _digSampleCount;
    /// <summary>
    /// Bound reported by MaxCarvedDepressionMetres, kept incrementally by Add and rebuilt by
    /// RecomputeDepressionBound.
    /// </summary>
    private double _depressionBound;
    /// <summary>
    /// Cached sum of crater depth cubes; NaN marks it stale, and CraterCubes refills it.
    /// </summary>
    private double _craterCubes = double.NaN;
    private System.Collections.Generic.IReadOnlyList<Crater>? _cratersView;
    private System.Collections.Generic.IReadOnlyList<DigSite>? _digsView;
    /// <summary>
    /// Last captured snapshot; each mutation sets it to null, so CaptureState builds a new one.
    /// </summary>
    private SnapshotState? _snapshot;

    /// <summary>
    /// Copies the crater and dig lists into new arrays, so later edits to this terrain leave the
    /// checkpoint unchanged.
    /// </summary>
    internal CraterTerrainCheckpoint CaptureCheckpoint()
    {
        var digs = new DigSiteCheckpoint[_digs.Count];
        for (int i = 0; i < digs.Length; i++)
            digs[i] = _digs[i].CaptureCheckpoint();
        return new() {
            Craters = _craters.ToArray().AsReadOnly(), Digs = digs.AsReadOnly(),
            DigSampleCount = _digSampleCount,
            DepressionBound = _depressionBound,
            GeometryGeneration = GeometryGeneration
        };
    }

    internal static CraterTerrain RestoreCheckpoint(
        CraterTerrainCheckpoint state, Terrain inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // Only the totals are checked here; each crater and dig site is validated by its own
        // RestoreCheckpoint.
        if (state.Digs.Count > MaxDigSites || state.DigSampleCount < 0
            || state.DigSampleCount > MaxDigSamples
            || !double.IsFinite(state.DepressionBound)
            || state.DepressionBound < 0)
            throw new ArgumentException("Invalid crater terrain checkpoint.");
        // The saved sample count and bound are used as stored, not recomputed; the crater-cube
        // cache stays NaN until the next call needs it.
        var result = new CraterTerrain(inner) {
            _digSampleCount = state.DigSampleCount,
            _depressionBound = state.DepressionBound,
            GeometryGeneration = state.GeometryGeneration
        };
        foreach (var crater in state.Craters)
            result._craters.Add(Crater.RestoreCheckpoint(
                crater.CentreAngle, crater.HalfWidthRad,
                crater.DepthMetres));
        int digSamples = 0;
        foreach (var site in state.Digs)
        {
            // Written as a subtraction so the running total cannot overflow; it rejects saves
            // whose dig depths together exceed MaxDigSamples.
            if (site.Depths.Count > MaxDigSamples - digSamples)
                throw new ArgumentException(
                    "Legacy excavation checkpoint exceeds its sample budget.");
            digSamples += site.Depths.Count;
            result._digs.Add(DigSite.RestoreCheckpoint(site));
        }
        return result;
    }

    // Immutable authored source plus copy-on-write mutable excavations.
    internal SnapshotState CaptureState() =>
        _snapshot is { } current && current.MatchesDigs(this)
            ? current
            : _snapshot = new SnapshotState(this);

    /// <summary>
    /// Frozen copy of the crater values, per-site snapshots and counters, from which CreateTerrain
    /// can build any number of independent terrains.
    /// </summary>
    internal sealed class SnapshotState
    {
        // Reserved estimate: a fixed header, one record per captured crater
        // and one reference per excavation plus that excavation's own share.
        private const int ReservedHeaderBytes = 256;
        private const int ReservedCraterBytes = 32;
        private const int ReservedReferenceBytes = 8;
        private readonly Terrain _inner;
        private readonly Crater[] _craters;
        private readonly DigSite.SnapshotState[] _digs;
        private readonly int _digSampleCount;
        private readonly double _depressionBound;
        private readonly int _geometryGeneration;

        /// <summary>
        /// Two craters and one dig give 256 + 64 + 8 plus that dig's own ReservedBytes; the long
        /// casts keep the products from overflowing int.
        /// </summary>
        internal long ReservedBytes
        {
            get
            {
                long bytes = ReservedHeaderBytes
                    + _craters.Length * (long)ReservedCraterBytes
                    + _digs.Length * (long)ReservedReferenceBytes;
                foreach (var dig in _digs) bytes += dig.ReservedBytes;
                return bytes;
            }
        }

        /// <summary>
        /// A new object for each snapshot, so two snapshots can be told apart by reference.
        /// </summary>
        internal object Identity { get; } = new();

        internal SnapshotState(CraterTerrain source)
        {
            _inner = source._inner;
            _craters = source._craters.ToArray();
            _digs = new DigSite.SnapshotState[source._digs.Count];
            for (int i = 0; i < _digs.Length; i++)
                _digs[i] = source._digs[i].CaptureState();
            _digSampleCount = source._digSampleCount;
            _depressionBound = source._depressionBound;
            _geometryGeneration = source.GeometryGeneration;
        }

        /// <summary>
        /// True only when the site counts match and each site's current CaptureState is the same
        /// instance stored here; craters are not compared because Add clears the cached snapshot.
        /// </summary>
        internal bool MatchesDigs(CraterTerrain source)
        {
            if (_digs.Length != source._digs.Count) return false;
            for (int i = 0; i < _digs.Length; i++)
                if (!ReferenceEquals(_digs[i], source._digs[i].CaptureState()))
                    return false;
            return true;
        }

        /// <summary>
        /// Builds a terrain that shares the inner terrain and crater values, with new sites made
        /// from the stored site snapshots.
        /// </summary>
        internal CraterTerrain CreateTerrain()
        {
            var terrain = new CraterTerrain(_inner) {
                _digSampleCount = _digSampleCount,
                _depressionBound = _depressionBound,
                GeometryGeneration = _geometryGeneration
            };
            terrain._craters.AddRange(_craters);
            foreach (var dig in _digs)
                terrain._digs.Add(dig.CreateSite());
            // Seeding the cache lets the new terrain's CaptureState return this snapshot for as
            // long as its sites still report these site snapshots.
            terrain._snapshot = this;
            return terrain;
        }
    }

    public CraterTerrain(Terrain inner) => _inner = inner;

    public Terrain Inner => _inner;

    public override int AuthoredSampleCount => _inner.AuthoredSampleCount;

    public int Count => _craters.Count;
    /// <summary>
    /// Each view is created once and shows later changes to its list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Crater> Craters =>
        _cratersView ??= _craters.AsReadOnly();
    public System.Collections.Generic.IReadOnlyList<DigSite> Digs =>
        _digsView ??= _digs.AsReadOnly();

    /// <summary>
    /// Updates the bound by difference: with one crater of depth 3 (cubes 27, bound 3), adding
    /// depth 4 gives cubes 91 and a cube root of about 4.50, so the bound rises by about 1.50 and
    /// any dig contribution stays in it.
    /// </summary>
    public void Add(Crater crater)
    {
        _snapshot = null;
        double before = CraterCubes();
        _craters.Add(crater);
        double depth = crater.DepthMetres, depth3 = depth * depth * depth;
        _craterCubes = before + depth3;
        _depressionBound += System.Math.Cbrt(_craterCubes)
            - System.Math.Cbrt(before);
    }

    // Appends a complete dig site as it is; it is not merged by angle here.
    public void AddDig(DigSite site)
    {
        _snapshot = null;
        _digs.Add(site);
        // The site's existing samples join the budget count, and the bound is then rebuilt in
        // full.
        _digSampleCount += site.SampleCount;
        RecomputeDepressionBound();
    }

    // Carve a spade pass into the nearest dig site covering this angle,
    // creating and merging dig sites as needed. Returns the metres removed.
    public double Dig(double centreAngle, double halfWidthRad,
        double depthDelta, double stepRad, double maxDepth, double waterFloor,
        double coreFloorHeight = double.NegativeInfinity)
    {
        // Non-positive inputs return before anything changes, so the cached snapshot survives
        // them.
        if (depthDelta <= 0 || halfWidthRad <= 0 || maxDepth <= 0) return 0;
        _snapshot = null;

        // This may merge or create sites and change the sample count before the budget check
        // below.
        var site = FindOrMergeSite(centreAngle, stepRad);
        if (site is null) return 0;
        int countBefore = site.SampleCount;
        // Estimates the growth the pass needs; a pass that fits within existing samples goes ahead
        // even when the budget is full.
        int newSamples = site.SamplesNeededFor(centreAngle, halfWidthRad,
            maxDepth);
        if (newSamples > 0 && _digSampleCount + newSamples > MaxDigSamples)
            return 0;

        var limit = new DigDepthLimit(this, maxDepth, waterFloor,
            coreFloorHeight);
        double carved = site.Carve(centreAngle, halfWidthRad, depthDelta,
            limit);
        // Counts the actual growth made by Carve, which may differ from the estimate.
        _digSampleCount += site.SampleCount - countBefore;

        if (carved > 0)
        {
            RecomputeDepressionBound();
            return carved;
        }
        // A site left with no depth and no voids, such as one just created whose pass removed
        // nothing, is dropped and its samples return to the budget.
        if (site.MaxDepthMetres <= 0 && !site.HasVoids)
        {
            _digs.Remove(site);
            _digSampleCount -= site.SampleCount;
        }
        return carved;
    }

    // Carve a circular, roof-overhanging pass into the nearest dig site.
    // `arcPerSample` is the site's stored arc-per-sample factor. `maxDelta`
    // bounds how far the pass may move above the live floor.
    public double DigDisc(double centreAngle, double centreHeight,
        double discRadius, double maxDelta, double stepRad,
        double arcPerSample, double maxDepth, double waterFloor,
        double coreFloorHeight = double.NegativeInfinity)
    {
        if (discRadius <= 0 || maxDepth <= 0) return 0;
        _snapshot = null;

        var site = FindOrMergeSite(centreAngle, stepRad);
        if (site is null) return 0;
        int countBefore = site.SampleCount;
        // Turns the disc radius into an angular half-width for the estimate: radius 6,
        // arcPerSample 2 and stepRad 0.001 give 3 samples, or 0.003 rad; the Max keeps the divisor
        // at least 1.
        int newSamples = site.SamplesNeededFor(centreAngle,
            discRadius / System.Math.Max(1, arcPerSample) * stepRad,
            maxDepth);
        if (newSamples > 0 && _digSampleCount + newSamples > MaxDigSamples)
            return 0;
        var limit = new DigDepthLimit(this, maxDepth, waterFloor,
            coreFloorHeight);
        double carved = site.CarveDisc(centreAngle, centreHeight, discRadius,
            maxDelta, arcPerSample, limit);
        _digSampleCount += site.SampleCount - countBefore;

        if (carved > 0)
        {
            RecomputeDepressionBound();
            return carved;
        }
        // Same cleanup as in Dig: a site with no depth and no voids is removed, and its samples
        // return to the budget.
        if (site.MaxDepthMetres <= 0 && !site.HasVoids)
        {
            _digs.Remove(site);
            _digSampleCount -= site.SampleCount;
        }
        return carved;
    }

    public bool HasCaves
    {
        get
        {
            for (int i = 0; i < _digs.Count; i++)
                if (_digs[i].HasVoids) return true;
            return false;
        }
    }

    // Height of the authored terrain and its craters, without dig sites.
    public double PreDigHeightAt(double angle) =>
        _inner.HeightAt(angle) + CraterDepressionAt(angle);

    public double CraterDepressionAt(double angle)
    {
        double sum = 0, power = 0;
        int overlaps = 0;
        for (int i = 0; i < _craters.Count; i++)
        {
            double depression = _craters[i].DepressionAt(angle);
            if (depression >= 0) continue;
            sum += depression;
            power += depression * depression * depression;
            overlaps++;
        }
        // A single crater's depression is returned as it is; overlaps combine as the cube root of
        // summed cubes, so two -3 m depressions give about -3.78 m rather than -6, and the result
        // is never shallower than the deepest one.
        return overlaps <= 1 ? sum : System.Math.Cbrt(power);
    }

    public override double HeightAt(double angle, double minPeriodRad = 0)
    {
        // minPeriodRad is passed only to the inner terrain; craters and digs ignore it.
        double r = _inner.HeightAt(angle, minPeriodRad) + CraterDepressionAt(angle);
        // Dig depressions are additive so neighbouring holes at slightly
        // different resolutions accumulate rather than cancelling.
        for (int i = 0; i < _digs.Count; i++)
            r += _digs[i].DepressionAt(angle);
        return r;
    }

    // True if `angle` lies within `marginRad` of any dig site.
    public bool NearAnyDig(double angle, double marginRad)
    {
        for (int i = 0; i < _digs.Count; i++)
        {
            var d = _digs[i];
            // Treats each site as an arc centred mid-span, and compares the wrapped distance from
            // that centre with half the span plus the margin.
            double half = d.SpanRad * 0.5 + marginRad;
            double centre = d.StartAngle + d.SpanRad * 0.5;
            if (System.Math.Abs(Angles.WrapPi(angle - centre)) <= half)
                return true;
        }
        return false;
    }

    public override double MaxAbsHeight => _inner.MaxAbsHeight;
    public override double MaxHeight => _inner.MaxHeight;
    public override double MaxAbsHeightUpperBound =>
        _inner.MaxAbsHeightUpperBound;
    internal override double MaxAbsHeightCeiling =>
        _inner.MaxAbsHeightCeiling;

    // Cube root of the summed crater depth cubes plus the deepest point of
    // each dig site.
    public override double MaxCarvedDepressionMetres => _depressionBound;

    /// <summary>
    /// The inner bound plus the steepest slope that each crater and dig site can add.
    /// </summary>
    public override double MaxSlopePerRadian =>
        WithCarvedSlope(_inner.MaxSlopePerRadian);

    public override double MaxSlopePerRadianNear(double angle, double halfSpan) =>
        WithCarvedSlope(_inner.MaxSlopePerRadianNear(angle, halfSpan));

    private double WithCarvedSlope(double slope)
    {
        // A non-finite inner slope gives infinity.
        if (!double.IsFinite(slope)) return double.PositiveInfinity;
        for (int i = 0; i < _craters.Count; i++)
        {
            var crater = _craters[i];
            // A zero or negative half-width has no finite slope term, so infinity is returned.
            if (crater.HalfWidthRad <= 0) return double.PositiveInfinity;
            // Peak slope of the raised cosine, D·π / (2H): a depth of 10 m over a half-width of
            // 0.01 rad adds about 1571 m per radian.
            slope += crater.DepthMetres * System.Math.PI / (2 * crater.HalfWidthRad);
        }
        for (int i = 0; i < _digs.Count; i++)
        {
            var site = _digs[i];
            // The largest step between adjacent samples, divided by the sample spacing and scaled
            // by 1.5.
            slope += 1.5 * site.MaxAdjacentStep / site.StepRad;
        }
        return slope;
    }

    // Incremented whenever two dig sites merge into one.
    public int GeometryGeneration { get; private set; }

    // Find a dig site whose span contains `centreAngle`, or merge a neighbour
    // that lies within MergeGapSamples, or create a new site.
    private DigSite? FindOrMergeSite(double centreAngle, double stepRad)
    {
        // Merge every site that covers the pass into a single owner.
        DigSite? owner = null;
        // Each site is tested with a tolerance of MergeGapSamples of its own steps, so a 0.001 rad
        // step gives 0.004 rad.
        for (int i = 0; i < _digs.Count; i++)
        {
            var s = _digs[i];
            if (ReferenceEquals(s, owner)) continue;
            double tol = MergeGapSamples * s.StepRad;
            if (!s.SpanContains(centreAngle, tol)) continue;

            if (owner is null)
            {
                owner = s;
                continue;
            }

            // Two distinct covering sites; the one starting first absorbs
            // the other.
            var winner = owner.LocalOffset(s.StartAngle) >= 0 ? owner : s;
            var loser = ReferenceEquals(winner, owner) ? s : owner;
            // Both counts are removed and the winner's merged count is added back, so any
            // resampling in Absorb shows in the budget.
            _digSampleCount -= winner.SampleCount + loser.SampleCount;
            winner.Absorb(loser);
            _digs.Remove(loser);
            _digSampleCount += winner.SampleCount;
            GeometryGeneration++;
            // absorbing may have expanded span; rescan from start
            owner = winner;
            // The loop increment turns this into 0; each merge removes one site, so the rescans
            // come to an end.
            i = -1;
        }
        if (owner is not null) return owner;

        // Returns null when MaxDigSites sites exist or the budget has no room for a new site's
        // first carve.
        if (_digs.Count >= MaxDigSites) return null;
        // A synchronous radius-one first carve needs three samples.
        if (_digSampleCount + 3 > MaxDigSamples) return null;

        var site = DigSite.NewAt(centreAngle, stepRad);
        _digs.Add(site);
        _digSampleCount += site.SampleCount;
        return site;
    }

    /// <summary>
    /// Full rebuild: the crater cube-root term plus, for each site, the deeper of its surface depth
    /// and its void floor depth.
    /// </summary>
    private void RecomputeDepressionBound()
    {
        _craterCubes = double.NaN;
        double sum = Math.Cbrt(CraterCubes());
        for (int i = 0; i < _digs.Count; i++)
            sum += Math.Max(_digs[i].MaxDepthMetres,
                _digs[i].MaxVoidFloorDepth);
        _depressionBound = sum;
    }

    private double CraterCubes()
    {
        // The sum is recomputed only when the cache holds NaN.
        if (!double.IsNaN(_craterCubes)) return _craterCubes;
        double result = 0;
        for (int i = 0; i < _craters.Count; i++)
        {
            double depth = _craters[i].DepthMetres;
            result += depth * depth * depth;
        }
        return _craterCubes = result;
    }
}

/// <summary>
/// Saved form of a CraterTerrain; RestoreCheckpoint checks its counts and bound before using it.
/// </summary>
internal sealed record CraterTerrainCheckpoint
{
    internal required IReadOnlyList<Crater> Craters { get; init; }
    internal required IReadOnlyList<DigSiteCheckpoint> Digs { get; init; }
    internal required int DigSampleCount { get; init; }
    internal required double DepressionBound { get; init; }
    internal required int GeometryGeneration { get; init; }
}
