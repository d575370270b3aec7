using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies
{
    /// <summary>
    /// A localised excavation site on a surface body: a strip of ring samples along one heading,
    /// each holding the depth dug below the pre-dig surface and any enclosed void bands beneath it.
    /// </summary>
    /// <remarks>
    /// Depths are measured down from the pre-dig surface, sample i sitting at
    /// <c>angle(i) = StartAngle + i × StepRad</c>; queries outside the site return zero, continuing the neighbouring
    /// terrain. Node spacing stays bounded by <see cref="MaxStepRad"/>.
    /// </remarks>
    public sealed class DigSite
    {
        /// <summary>Nominal spacing between samples.</summary>
        public const double SampleSpacingMetres = 0.25;

        /// <summary>Maximum source-angle spacing between adjacent ring nodes in a dig strip.</summary>
        public const double MaxStepRad = 0.01;

        /// <summary>Maximum vertical difference between adjacent source-angle carve profiles.</summary>
        public const double MaxAdjacentStepMetres = 0.5;

        /// <summary>Widest span the repose cascade grows a site to.</summary>
        public const double MaxSpanRad = 1.5707963267948966;

        /// <summary>Minimum rock kept above a void.</summary>
        public const double MinRoofMetres = 0.5;

        /// <summary>Thinnest void worth keeping as a band.</summary>
        public const double MinVoidHeightMetres = 0.8;

        /// <summary>Voids separated by less than this merge, and a cut this close to an existing void joins it.</summary>
        public const double ThinPartitionMetres = 2.0;

        /// <summary>Most void bands stored per sample.</summary>
        public const int MaxBandsPerSample = 4;

        private const double MinConnectApertureMetres = 0.05;

        private readonly List<double> _depths;
        private List<double[]> _voidBands;   // [i] = interleaved roof/floor intervals; shallowest first
        // Node geometry; the start angle moves when the strip grows at its low end.
        private readonly double _stepRad;
        private double _startAngle;
        private double _maxDepth;
        private double _maxVoidFloor;
        private int _voidCount;             // samples carrying at least one void band
        private double _maxAdjacentStep;    // worst depth difference between adjacent samples
        private IReadOnlyList<double> _depthsView;   // cached read-only wrapper
        private SnapshotState _snapshot;

        /// <summary>The exact cell layout, per-sample depths and void bands, for checkpointing.</summary>
        internal DigSiteCheckpoint CaptureCheckpoint() => new()
        {
            StepRad = _stepRad,
            StartAngle = _startAngle,
            Depths = Array.AsReadOnly(_depths.ToArray()),
            VoidBands = CopyBands(_voidBands)?.AsReadOnly(),
            MaximumDepth = _maxDepth,
            MaximumVoidFloor = _maxVoidFloor,
            VoidCount = _voidCount,
            MaximumAdjacentStep = _maxAdjacentStep,
        };

        /// <summary>Used by <see cref="RestoreCheckpoint"/> once the checkpoint is validated.</summary>
        private DigSite(DigSiteCheckpoint state)
        {
            _stepRad = state.StepRad;
            _startAngle = state.StartAngle;
            _depths = new List<double>(state.Depths);
            _maxDepth = state.MaximumDepth;
            _maxVoidFloor = state.MaximumVoidFloor;
            _voidCount = state.VoidCount;
            _maxAdjacentStep = state.MaximumAdjacentStep;

            // Clone the checkpoint's bands so the site is independent of the checkpoint's arrays.
            if (state.VoidBands != null)
            {
                _voidBands = new List<double[]>(state.VoidBands.Count);
                foreach (var b in state.VoidBands) _voidBands.Add(b == null ? null : (double[])b.Clone());
            }
        }

        /// <summary>Rebuild a site from a parsed checkpoint after validating its layout, depths and bands.</summary>
        internal static DigSite RestoreCheckpoint(DigSiteCheckpoint state)
        {
            // These checks hold a checkpoint to the layout the constructors keep: step within (0,
            // MaxStepRad], start angle in [0, 2π], at least three samples, undug ends, and one
            // band slot per sample.
            bool invalid = !double.IsFinite(state.StepRad) || state.StepRad <= 0 ||
                          state.StepRad > MaxStepRad || !double.IsFinite(state.StartAngle) ||
                          state.StartAngle < 0 || state.StartAngle > 2 * Math.PI ||
                          state.Depths.Count is < 3 or > 100000 ||
                          state.Depths[0] != 0 || state.Depths[^1] != 0 ||
                          !NonnegativeFinite(state.MaximumDepth) || !NonnegativeFinite(state.MaximumVoidFloor) ||
                          !NonnegativeFinite(state.MaximumAdjacentStep) ||
                          state.VoidCount < 0 || state.VoidCount > state.Depths.Count ||
                          state.VoidBands != null && state.VoidBands.Count != state.Depths.Count;
            if (invalid)
                throw new ArgumentException("Invalid legacy excavation checkpoint.");
            foreach (var depth in state.Depths)
                if (!NonnegativeFinite(depth))
                    throw new ArgumentException("Invalid legacy excavation checkpoint depth.");
            if (state.VoidBands != null)
                foreach (var bands in state.VoidBands)
                    if (bands != null)
                    {
                        if (bands.Length is < 2 or > 2 * MaxBandsPerSample || bands.Length % 2 != 0)
                            throw new ArgumentException("Invalid legacy excavation checkpoint bands.");
                        // Starting at 0 means the first roof must be positive. Each later roof
                        // must lie below the previous floor, so bands are strictly ascending and
                        // never touch.
                        double last = 0;
                        for (int i=0;i<bands.Length;i+=2)
                        {
                            double low=bands[i], high=bands[i+1];
                            if (!double.IsFinite(low) || !double.IsFinite(high) || low <= last || high <= low)
                                throw new ArgumentException("Invalid legacy excavation checkpoint band interval.");
                            last = high;
                        }
                    }
            return new DigSite(state);
        }

        private static bool NonnegativeFinite(double value) => double.IsFinite(value) && value >= 0;

        /// <summary>Reuse one immutable snapshot until the next mutation.</summary>
        internal SnapshotState CaptureState() => _snapshot ??= new(this);

        internal sealed class SnapshotState
        {
            const int ReservedHeaderBytes = 256;
            const int ReservedSampleMetadataBytes = 48;
            readonly DigSite _saved;
            /// <summary>Estimated memory held by the saved copy.</summary>
            internal long ReservedBytes => ReservedHeaderBytes + (long)_saved._depths.Count * 112;
            internal SnapshotState(DigSite source) => _saved = new(source);
            /// <summary>
            /// Each call returns a new site copied from the saved state. The copy starts with this
            /// snapshot cached, so capturing again before any mutation reuses it.
            /// </summary>
            internal DigSite CreateSite() => new(_saved) { _snapshot = this };
        }

        private DigSite(DigSite source)
        {
            _depths = new List<double>(source._depths);
            _voidBands = CopyBands(source._voidBands);
            _stepRad = source._stepRad;
            _startAngle = source._startAngle;
            _maxDepth = source._maxDepth;
            _maxVoidFloor = source._maxVoidFloor;
            _voidCount = source._voidCount;
            _maxAdjacentStep = source._maxAdjacentStep;
        }

        private static List<double[]> CopyBands(List<double[]> source)
        {
            if (source == null) return null;
            var copy = new List<double[]>(source.Count);
            foreach (var b in source) copy.Add(b == null ? null : (double[])b.Clone());
            return copy;
        }

        /// <param name="voidRoof">Optional per-sample depth of an enclosed void's roof; a sample whose roof is
        /// not positive, not finite, or not above its floor has no void.</param>
        /// <param name="voidFloor">Optional per-sample depth of an enclosed cavity's floor. The two lists
        /// must both be given (or both omitted) — a paired interval is the whole description of a void.</param>
        public DigSite(double startAngle, double stepRad, IReadOnlyList<double> depths,
                       IReadOnlyList<double> voidRoof = null, IReadOnlyList<double> voidFloor = null)
        {
            if (stepRad <= 0 || !double.IsFinite(stepRad))
                throw new ArgumentOutOfRangeException(nameof(stepRad));
            if (depths.Count < 3)
                throw new ArgumentException("A dig site needs at least three samples.", nameof(depths));

            _startAngle = NormalizeAngle(startAngle);
            // A larger step is cut to MaxStepRad without resampling, so the given depths cover a
            // narrower span.
            _stepRad = Math.Min(stepRad, MaxStepRad);
            _depths = new List<double>(depths.Count);
            for (int i = 0; i < depths.Count; i++)
            {
                double d = depths[i];
                // Negative, NaN or infinite depths are stored as zero.
                _depths.Add(double.IsFinite(d) && d > 0 ? d : 0.0);
            }
            // Both ends are forced to zero so the strip always meets the undug terrain.
            _depths[0] = 0.0;
            _depths[^1] = 0.0;

            // Voids are read only when both lists are given and each matches the sample count.
            // Otherwise they are ignored.
            if (voidRoof != null && voidFloor != null && voidRoof.Count == _depths.Count
                && voidFloor.Count == _depths.Count)
            {
                EnsureBands();
                for (int i = 0; i < voidRoof.Count; i++)
                {
                    double roof = voidRoof[i], floor = voidFloor[i];
                    if (double.IsFinite(roof) && double.IsFinite(floor) && floor > roof && roof > 0)
                        _voidBands[i] = new[] { roof, floor };
                }
            }
            RecomputeBounds();
        }

        /// <summary>A site with room to carve immediately around a point.</summary>
        public static DigSite NewAt(double centreAngle, double stepRad)
        {
            stepRad = Math.Min(stepRad, MaxStepRad);
            // Three undug samples with the middle one at the centre angle, so a carve there has a
            // neighbour on each side.
            return new DigSite(centreAngle - stepRad, stepRad, new double[3]);
        }

        /// <summary>Angle of the first sample.</summary>
        public double StartAngle => _startAngle;

        public double StepRad => _stepRad;

        /// <summary>
        /// A read-only view over the live list, so it shows later carving without being rebuilt.
        /// </summary>
        public IReadOnlyList<double> DepthsMetres =>
            _depthsView ?? (_depthsView = _depths.AsReadOnly());

        public int SampleCount => _depths.Count;

        /// <summary>Angular width the site covers.</summary>
        public double SpanRad => (_depths.Count - 1) * _stepRad;

        public IReadOnlyList<double> VoidRoofDepths
        {
            get
            {
                // Only the top band of each sample is reported, and a sample without a void reads
                // 0. Each call builds a new array.
                if (_voidBands is null || _voidCount == 0) return null;
                var roof = new double[_depths.Count];
                for (int i = 0; i < _depths.Count; i++)
                {
                    var bands = _voidBands[i];
                    roof[i] = bands == null ? 0.0 : bands[0];
                }
                return roof;
            }
        }

        public IReadOnlyList<double> VoidFloorDepths
        {
            get
            {
                if (_voidBands is null || _voidCount == 0) return null;
                var floor = new double[_depths.Count];
                for (int i = 0; i < _depths.Count; i++)
                {
                    var bands = _voidBands[i];
                    floor[i] = bands == null ? 0.0 : bands[1];
                }
                return floor;
            }
        }

        /// <summary>Every band per sample, for checkpointing/restore. <c>null</c> when no sample holds one.</summary>
        public IReadOnlyList<double[]> VoidBands => CopyBands(_voidBands);

        /// <summary>
        /// Throws on an index outside the samples only when bands exist; with no band list every
        /// sample reports zero.
        /// </summary>
        public int BandCountAt(int i) => _voidBands?[i] is { } b ? b.Length / 2 : 0;

        public void GetBandAt(int i, int k, out double roof, out double floor)
        {
            var b = _voidBands[i];
            roof = b[k * 2];
            floor = b[k * 2 + 1];
        }

        /// <summary>Rebuild the void bands from a checkpoint list (<c>[i]</c> = roof/floor intervals of
        /// sample i, ordered shallowest first).
        /// Each interval re-enters through <see cref="InsertBand"/>, because a checkpoint is data, not a
        /// promise that it was stored sorted and separated; a malformed one is dropped per sample rather
        /// than trusted into the span queries.</summary>
        public void RestoreBands(IReadOnlyList<double[]> bands)
        {
            if (bands.Count != _depths.Count)
                throw new ArgumentException("Band list must match the sample count.", nameof(bands));
            _snapshot = null;
            EnsureBands();
            for (int i = 0; i < bands.Count; i++)
            {
                var b = bands[i];
                // A malformed entry clears that sample. Valid intervals go through InsertBand so
                // they are stored sorted and merged.
                if (b == null || b.Length < 2 || b.Length % 2 != 0) { _voidBands[i] = null; continue; }
                double[] restored = null;
                for (int k = 0; k + 1 < b.Length; k += 2)
                {
                    double roof = b[k], floor = b[k + 1];
                    if (double.IsFinite(roof) && double.IsFinite(floor) && floor > roof && roof > 0)
                        restored = InsertBand(restored, roof, floor);
                }
                _voidBands[i] = restored;
            }
            RecomputeBounds();
        }

        /// <summary>Insert one void interval into a band list, sorted shallowest-first, merging bands
        /// separated by less than <see cref="ThinPartitionMetres"/> into one that keeps the deeper floor,
        /// and merging the closest pair while more than <see cref="MaxBandsPerSample"/> remain.</summary>
        internal static double[] InsertBand(double[] bands, double roof, double floor)
        {
            // A first band is stored exactly as given, without checking it.
            if (bands == null) return new[] { roof, floor };
            var src = new List<double>(bands.Length + 2);
            src.AddRange(bands);
            src.Add(roof);
            src.Add(floor);
            for (int i = 2; i < src.Count; i += 2)
            {
                double r = src[i], f = src[i + 1];
                int j = i - 2;
                // Insertion sort on roof/floor pairs by roof. Pairs move together, so each floor
                // stays with its own roof.
                while (j >= 0 && src[j] > r) { src[j + 2] = src[j]; src[j + 3] = src[j + 1]; j -= 2; }
                src[j + 2] = r; src[j + 3] = f;
            }
            int n = 0;
            for (int i = 2; i < src.Count; i += 2)
            {
                double prevFloor = src[n + 1];
                // A gap under ThinPartitionMetres joins the two bands. Max keeps a nested band
                // from pulling the floor up. Inserting [3, 3.5] into [1, 2], [5, 6] gives gaps 1
                // and 1.5, so all three collapse into [1, 6].
                if (src[i] - prevFloor < ThinPartitionMetres)
                    src[n + 1] = Math.Max(prevFloor, src[i + 1]);   // close bands ⇒ one cavity: keep the deeper floor
                else { n += 2; src[n] = src[i]; src[n + 1] = src[i + 1]; }
            }
            int count = (n + 2) / 2;
            // Past MaxBandsPerSample the pair with the smallest gap merges, again and again until
            // the count fits. A sample never stores more than four bands.
            while (count > MaxBandsPerSample)
            {
                double bestGap = double.MaxValue;
                int best = 0;
                for (int k = 0; k + 3 < count * 2; k += 2)
                {
                    double gap = src[k + 2] - src[k + 1];
                    if (gap < bestGap) { bestGap = gap; best = k; }
                }
                // Bands are sorted, so the deeper band's floor is the larger one. The merged band
                // spans both, and the gap between them counts as void.
                src[best + 1] = src[best + 3];   // merge into the deeper: the roof stays, the floor goes down
                for (int k = best + 2; k + 3 < count * 2; k += 2) { src[k] = src[k + 2]; src[k + 1] = src[k + 3]; }
                count--;
            }
            var res = new double[count * 2];
            for (int i = 0; i < count * 2; i++) res[i] = src[i];
            return res;
        }

        public bool HasVoids => _voidCount > 0;

        /// <summary>Deepest point carved anywhere.</summary>
        public double MaxDepthMetres => _maxDepth;

        /// <summary>Deepest void floor (distance below the undug surface).</summary>
        public double MaxVoidFloorDepth => _maxVoidFloor;

        public double MaxAdjacentStep => _maxAdjacentStep;

        /// <summary>Offset from StartAngle along the short way, for ring or open-arc bodies.</summary>
        public double LocalOffset(double angle)
        {
            // The C# % keeps the sign of the dividend, so d lies in (−2π, 2π) before it is folded
            // into (−π, π]. With start 6.2 and angle 0.1 the offset is about +0.183, not −6.1.
            var d = (angle - _startAngle) % (Math.PI * 2);
            if (d > Math.PI) d -= Math.PI * 2;
            else if (d <= -Math.PI) d += Math.PI * 2;
            return d;
        }

        /// <summary>Depression (negative offset) at an angle from source samples. Zero unless the angle lies
        /// inside the site's span.</summary>
        public double DepressionAt(double angle)
        {
            var off = LocalOffset(angle);
            if (off < 0) return 0;
            var t = off / _stepRad;
            int n = _depths.Count;
            if (t >= n - 1) return 0;
            int i0 = (int)t;
            var f = t - i0;
            // Cells outside either strip end read as undug; the Catmull-Rom interpolant is clamped
            // between the two bracketing samples.
            double d0 = i0 > 0 ? _depths[i0 - 1] : 0.0;
            double d1 = _depths[i0];
            double d2 = _depths[i0 + 1];
            double d3 = i0 + 2 < n ? _depths[i0 + 2] : 0.0;
            // Catmull-Rom through d0..d3 can overshoot the bracketing pair, so the next lines
            // clamp it. With d0=0, d1=1, d2=1, d3=0 and f=0.5 the raw value is 1.125, which clamps
            // back to 1 so a flat floor never reads deeper than any sample.
            double raw = d1 + 0.5 * f * ((d2 - d0) + f * ((2 * d0 - 5 * d1 + 4 * d2 - d3) + f * (3 * (d1 - d2) + d3 - d0)));
            double lo = d1 < d2 ? d1 : d2;
            double hi = d1 > d2 ? d1 : d2;
            var depression = raw < lo ? lo : raw > hi ? hi : raw;
            return depression > 0.0 ? -depression : 0.0;
        }

        /// <summary>Flat half-width of a carve in samples, at least one.</summary>
        private double FlatHalfSamples(double halfWidthRad) => Math.Max(halfWidthRad / _stepRad, 1.0);

        /// <summary>
        /// The shoulder is half the flat half-width, and never under two samples. With step 0.01
        /// and half-width 0.05 that gives a flat half of 5 samples and a shoulder of 2.5.
        /// </summary>
        private double ShoulderSamples(double halfWidthRad) => Math.Max(halfWidthRad * 0.5 / _stepRad, 2.0);

        /// <summary>Source cells a profile carve would append, matching <see cref="Carve"/>'s existing margins.</summary>
        public int SamplesNeededFor(double centreAngle, double halfWidthRad, double finalDepth)
        {
            var off = LocalOffset(centreAngle) / _stepRad;
            var reach = FlatHalfSamples(halfWidthRad) + ShoulderSamples(halfWidthRad);
            // The repose cascade widens the cut by about one sample per MaxAdjacentStepMetres of
            // depth, plus two. With step 0.01, half-width 0.02 (reach 4), depth 3 (fill 8) and
            // centre offset 10 on a 21-sample site, cells −3..23 are needed, so 6 are appended.
            var fill = finalDepth / MaxAdjacentStepMetres + 2.0;
            int newLo = (int)Math.Floor(off - reach - fill) - 1;
            int newHi = (int)Math.Ceiling(off + reach + fill) + 1;
            int slo = Math.Min(newLo, 0), shi = Math.Max(newHi, _depths.Count - 1);
            // Allocate the union of existing cells and new carve cells, including negative-edge shifts.
            return shi - slo + 1 - _depths.Count;
        }

        /// <summary>True when the angle lies within the site's span widened by <paramref name="gapRad"/>
        /// on each side.</summary>
        public bool SpanContains(double angle, double gapRad)
        {
            var off = LocalOffset(angle);
            return off >= -gapRad && off <= SpanRad + gapRad;
        }

        /// <summary>Deepens the strip around an angle with a flat-bottomed, cosine-shouldered profile bounded
        /// by the depth limit, then lets the walls settle. Returns the depth added at the nearest sample.</summary>
        public double Carve(double centreAngle, double halfWidthRad, double depthDelta, in DigDepthLimit limit)
        {
            if (depthDelta <= 0 || halfWidthRad <= 0) return 0.0;
            _snapshot = null;

            var flatHalf = FlatHalfSamples(halfWidthRad);
            var shoulder = ShoulderSamples(halfWidthRad);
            // Beyond the flat half-width plus shoulder the profile is exactly zero, so only those cells
            // can carry a non-zero depth — everything outside is skipped outright.
            var reach = flatHalf + shoulder;

            var centreOffset = LocalOffset(centreAngle) / _stepRad;
            // Grow asks for one cell beyond the reach on each side. Its return value is the number
            // of cells inserted at the low end, and adding it keeps the centre at the same angle
            // after the indices shift.
            centreOffset += Grow((int)Math.Floor(centreOffset - reach) - 1, (int)Math.Ceiling(centreOffset + reach) + 1);

            int lo = (int)Math.Floor(centreOffset - reach), hi = (int)Math.Ceiling(centreOffset + reach);
            int nearest = (int)Math.Round(centreOffset);
            double nearestAdded = 0.0;
            // The first and last samples are never carved, so both ends stay at zero and the strip
            // meets the undug terrain.
            for (int i = Math.Max(lo, 1); i <= Math.Min(hi, _depths.Count - 2); i++)
            {
                var rel = Math.Abs(i - centreOffset);
                // The cosine shoulder falls from 1 at flatHalf to 0 at reach. With flatHalf 2 and
                // shoulder 2, rel 3 gives a profile of 0.5.
                if (rel >= reach) continue;
                double profile;
                if (rel <= flatHalf)
                    profile = 1.0;
                else
                    profile = 0.5 * (1 + Math.Cos(Math.PI * (rel - flatHalf) / shoulder));

                var current = _depths[i];
                var target = Math.Min(current + depthDelta * profile, limit.MaxDepthAt(AngleOf(i)));
                if (target <= current) continue;

                DeepenOpenCut(i, target);
                if (i == nearest) nearestAdded = _depths[i] - current;
            }
            // The depth added can exceed depthDelta when the cut breaks into a void and drops to
            // its floor. The repose cascade runs only when the nearest sample actually deepened.
            if (nearestAdded <= 0) return 0.0;
            // Settle the walls in both directions until every adjacent step is bounded.
            CascadeRepose(nearest, limit);
            RecomputeAdjacentStep();
            return nearestAdded;
        }

        /// <summary>Deepens one sample to a target depth. A void whose roof the cut comes within
        /// <see cref="MinRoofMetres"/> of opens into the cut, taking the depth down to at least its floor.</summary>
        private void DeepenOpenCut(int i, double target)
        {
            double current = _depths[i];
            if (target <= current) return;
            // Opening a band sets the target to at least its floor. That can bring the next band
            // within MinRoofMetres too, so the loop keeps opening bands from the top. A band at
            // 3..5 with target 2.6 (past 3 − 0.5) opens and the cut goes to 5.
            while (VoidAtSample(i) && target > _voidBands[i][0] - MinRoofMetres)
            {
                var bands = _voidBands[i];
                target = Math.Max(target, bands[1]);
                if (bands.Length == 2)
                {
                    _voidBands[i] = null;
                    _voidCount--;
                }
                else
                {
                    var left = new double[bands.Length - 2];
                    Array.Copy(bands, 2, left, 0, left.Length);
                    _voidBands[i] = left;
                }
            }
            _depths[i] = target;
            if (target > _maxDepth) _maxDepth = target;
        }

        /// <summary>Lets the walls on both sides of a carved sample settle so no adjacent step exceeds
        /// <see cref="MaxAdjacentStepMetres"/>, growing the strip at its ends while it is narrower than
        /// <see cref="MaxSpanRad"/>. A void stops the walk.</summary>
        private void CascadeRepose(int fromIdx, in DigDepthLimit limit)
        {
            // The walk always runs to the strip end or to a void, not just until a step is already
            // small. Each sample is pulled down to within MaxAdjacentStepMetres of its neighbour,
            // capped by the depth limit.
            int far = Math.Max(fromIdx, 1);
            for (; ; far++)
            {
                if (far + 1 >= _depths.Count)
                {
                    // At the high end the strip grows one cell at a time while the end sample is
                    // dug and the span is under MaxSpanRad. At full span the walk stops there.
                    if (_depths[far] > 0 && SpanRad < MaxSpanRad) Grow(0, _depths.Count);
                    else break;
                }
                if (VoidAtSample(far + 1)) break;
                var floor = _depths[far] - MaxAdjacentStepMetres;
                if (floor > _depths[far + 1])
                {
                    var barrier = Math.Min(floor, limit.MaxDepthAt(AngleOf(far + 1)));
                    DeepenOpenCut(far + 1, barrier);
                }
            }
            for (int down = Math.Min(fromIdx, _depths.Count - 2); ; down--)
            {
                if (down - 1 < 0)
                {
                    if (_depths[0] > 0 && SpanRad < MaxSpanRad)
                    {
                        Grow(-1, _depths.Count - 1);
                        // Grow(-1, …) inserts one cell at index 0, so the sample just compared
                        // moves to index 1 and the walk goes on from there.
                        down = 1;   // everything shifted up one cell
                    }
                    else break;
                }
                if (VoidAtSample(down - 1)) break;
                var floor = _depths[down] - MaxAdjacentStepMetres;
                if (floor > _depths[down - 1])
                {
                    var barrier = Math.Min(floor, limit.MaxDepthAt(AngleOf(down - 1)));
                    DeepenOpenCut(down - 1, barrier);
                }
            }
            // Growth or the walk can dig the end cells. Resetting them keeps the rule that both
            // ends are undug. The limit can leave a step above MaxAdjacentStepMetres, so Carve
            // recomputes the recorded worst step afterwards.
            _depths[0] = 0.0;
            _depths[^1] = 0.0;
        }

        /// <summary>Top void interval at an angle, interpolated between the two neighbouring samples and
        /// kept at least <see cref="MinRoofMetres"/> below the dug surface. False when either sample has no void.</summary>
        public bool TryVoidAt(double angle, out double roofDepth, out double floorDepth)
        {
            roofDepth = floorDepth = 0;
            if (_voidBands is null) return false;
            var off = LocalOffset(angle);
            if (off < 0) return false;
            var t = off / _stepRad;
            int n = _depths.Count;
            if (t >= n - 1) return false;
            int i0 = (int)t;
            if (!VoidAtSample(i0) || !VoidAtSample(i0 + 1)) return false;
            var f = t - i0;
            TopBand(i0, out double a0, out double b0);
            TopBand(i0 + 1, out double a1, out double b1);
            roofDepth = a0 + (a1 - a0) * f;
            floorDepth = b0 + (b1 - b0) * f;
            // DepressionAt is negative, so negating it gives the dug depth. The roof is pushed
            // down to stay MinRoofMetres under it, and the result is false if that closes the
            // interval.
            var surface = -DepressionAt(angle) + MinRoofMetres;
            if (roofDepth < surface) roofDepth = surface;
            return floorDepth > roofDepth;
        }

        /// <summary>
        /// Carves a disc centred at a height around an angle: where its top reaches the dug floor the open cut
        /// is deepened, otherwise the cut is stored as an enclosed void band. Returns the largest depth or void
        /// height added.
        /// </summary>
        public double CarveDisc(double centreAngle, double centreHeight, double discRadius, double maxDelta,
                                double arcPerSample, in DigDepthLimit limit)
        {
            if (discRadius <= 0 || arcPerSample <= 0) return 0.0;
            _snapshot = null;

            // Samples the disc and its shoulder can reach.
            var offset = System.Math.Max(2.0 * arcPerSample, 0.5 * discRadius);
            var reach = discRadius + offset;
            // arcPerSample converts a sample distance into the units of discRadius. The shoulder
            // is at least two samples wide, or half the radius if that is wider.
            var halfSamples = System.Math.Max(reach / arcPerSample, 1.0);
            var centreOffset = LocalOffset(centreAngle) / _stepRad;
            double disp = Grow((int)System.Math.Floor(centreOffset - halfSamples) - 1, (int)System.Math.Ceiling(centreOffset + halfSamples) + 1);
            centreOffset += disp;
            int lo = (int)System.Math.Floor(centreOffset - halfSamples), hi = (int)System.Math.Ceiling(centreOffset + halfSamples);

            double added = 0.0;
            for (int i = System.Math.Max(lo, 1); i <= System.Math.Min(hi, _depths.Count - 2); i++)
            {
                var arc = System.Math.Abs(i - centreOffset) * arcPerSample;
                if (arc >= reach) continue;
                // Inside the radius the column has a constant half-height of discRadius. Past it
                // the half-height tapers by a cosine to zero at discRadius + offset.
                double flatHalf = arc <= discRadius ? discRadius : discRadius * 0.5 * (1 + System.Math.Cos(System.Math.PI * (arc - discRadius) / offset));
                var angle = AngleOf(i);
                // Roof and floor of the disc as depths below the pre-dig surface.
                var surface = limit.PreDigHeightAt(angle);
                // Heights are converted to depths below the pre-dig surface. With surface 100,
                // centre height 95 and radius 2, the roof sits at depth 3 and the floor at depth
                // 7.
                var roof = surface - (centreHeight + flatHalf);
                var floor = surface - (centreHeight - flatHalf);
                // A floor at or above the pre-dig surface means the disc is wholly out of the rock
                // at this sample.
                if (floor <= 0.0)
                    continue;   // the disc rose clean out of the rock — no cut, and no false void

                // Already dug at least as deep as the disc reaches, with no void to extend.
                double cur = _depths[i];
                if (floor <= cur && !VoidAtSample(i))
                    continue;

                double max = limit.MaxDepthAt(angle);
                // A roof less than 0.5 below the dug floor leaves no room for a roof, so the disc
                // opens the cut instead of storing a void.
                if (roof <= cur + 0.5)
                {
                    // The disc top reaches the dug floor: deepen the open cut, bounded by the limit and maxDelta.
                    var target = Math.Min(Math.Min(floor, max), cur + maxDelta);
                    DeepenOpenCut(i, target);
                    if (_depths[i] > cur) added = Math.Max(added, _depths[i] - cur);
                    continue;
                }

                // Otherwise the cut is an enclosed void, kept at least MinRoofMetres below the dug floor.
                var newRoof = Math.Max(roof, cur + MinRoofMetres);
                var newFloor = Math.Min(floor, max);
                if (newFloor <= newRoof)
                    continue;                       // nothing left between roof and limit
                bool openBelow = VoidAtSample(i);
                double oldAccepted = 0.0;
                bool contains = false, coverCut = false;
                if (openBelow)
                {
                    var bands = _voidBands[i];
                    for (int k = 0; k + 1 < bands.Length; k += 2)
                    {
                        oldAccepted += bands[k + 1] - bands[k];
                        // True when the cut comes within ThinPartitionMetres of a band, so
                        // InsertBand will merge the two. A join like this skips the minimum-height
                        // and connection tests.
                        if (newRoof < bands[k + 1] + ThinPartitionMetres && newFloor > bands[k] - ThinPartitionMetres)
                            contains = true;
                        // The cut lies wholly within one existing band.
                        if (newRoof >= bands[k] && newFloor <= bands[k + 1])
                            coverCut = true;
                    }
                }

                // A cut wholly inside an existing band adds nothing.
                if (!coverCut)
                {
                    // A cut near an existing void joins it; otherwise it must be tall enough, and outside the
                    // disc's core it must connect to the excavation.
                    bool keepCover = newFloor - newRoof >= MinVoidHeightMetres;
                    // A new band must be at least MinVoidHeightMetres tall. Outside the disc
                    // radius it also needs an opening to a neighbouring void or the dug floor.
                    if (contains || keepCover && (arc <= discRadius || ConnectsToExcavation(i, newRoof, newFloor, limit)))
                    {
                        EnsureBands();
                        var old = _voidBands[i];
                        _voidBands[i] = InsertBand(old, newRoof, newFloor);
                        if (old == null) _voidCount++;

                        double now = 0.0;
                        var after = _voidBands[i];
                        for (int k = 0; k + 1 < after.Length; k += 2) now += after[k + 1] - after[k];
                        double deltaAccepted = now - oldAccepted;
                        // Growth is measured as the change in total band height, not the height of
                        // the cut. If the bands did not grow, the old bands and the void count are
                        // put back. Inserting [6, 7] into [3, 5] merges to [3, 7], which counts as
                        // 2 added.
                        if (deltaAccepted <= 1e-9)
                        {
                            _voidBands[i] = old;
                            if (old == null) _voidCount--;
                        }
                        else
                        {
                            added = Math.Max(added, deltaAccepted);
                            if (after[after.Length - 1] > _maxVoidFloor) _maxVoidFloor = after[after.Length - 1];
                        }
                    }
                }
            }
            if (added > 0.0)
            {
                BridgeThinFins(lo, hi, discRadius, arcPerSample, limit);
                RecomputeAdjacentStep();
            }
            return added;
        }

        /// <summary>True when the void interval at sample i overlaps, by at least
        /// <see cref="MinConnectApertureMetres"/>, a void or the dug floor at a neighbouring sample.</summary>
        bool ConnectsToExcavation(int i, double newRoof, double newFloor, in DigDepthLimit limit)
        {
            double surface = limit.PreDigHeightAt(AngleOf(i));
            double top = surface - newRoof, bottom = surface - newFloor;
            for (int d = i - 1; d <= i + 1; d += 2)
            {
                if (d < 0 || d >= _depths.Count) continue;       // beyond the site's span
                double ds = limit.PreDigHeightAt(AngleOf(d));
                if (VoidAtSample(d))
                {
                    var bands = _voidBands[d];
                    for (int k = 0; k + 1 < bands.Length; k += 2)
                    {
                        double rootUnderCover = ds - bands[k], floorUnderCover = ds - bands[k + 1];
                        // Heights are compared rather than depths, because the pre-dig surface
                        // differs between the two samples.
                        if (Math.Min(top, rootUnderCover) - Math.Max(bottom, floorUnderCover) >= MinConnectApertureMetres)
                            return true;
                    }
                }
                if (_depths[d] > 0 && top - (ds - _depths[d]) >= MinConnectApertureMetres) return true;
            }
            return false;
        }

        /// <summary>Where a short run of void-free samples sits between two voided samples, bridges the run
        /// with the widest overlap of the neighbours' bands: as an open cut where the bridge roof is near the
        /// dug floor, otherwise as a void band.</summary>
        void BridgeThinFins(int lo, int hi, double discRadius, double arcPerSample, in DigDepthLimit limit)
        {
            if (_voidBands is null) return;
            // Fins up to the disc diameter in samples are bridged. The scan widens by that much
            // each side, so a fin next to the carved range is also found.
            int maxSep = (int)System.Math.Ceiling(discRadius * 2.0 / arcPerSample);
            int scanLo = System.Math.Max(lo - maxSep - 1, 1);
            int scanHi = System.Math.Min(hi + maxSep + 1, _depths.Count - 2);
            for (int i = scanLo; i <= scanHi; i++)
            {
                // A run starts at a void-free sample whose left neighbour holds a void.
                if (VoidAtSample(i) || !VoidAtSample(i - 1)) continue;
                int j = i;
                while (j <= scanHi && j - i + 1 <= maxSep && !VoidAtSample(j + 1)) j++;
                // The run is skipped when it is longer than maxSep, reaches the strip end, or has
                // no voided sample on its right. Setting i to j resumes the scan past the run.
                if (j - i + 1 > maxSep || j + 1 >= _depths.Count || !VoidAtSample(j + 1)) { i = j; continue; }

                var leftBands = _voidBands[i - 1];
                var rightBands = _voidBands[j + 1];

                // Bridge with the widest overlap between a left band and a right band.
                double nearerRoof = 0.0, shallowerFloor = 0.0;
                for (int k = 0; k + 1 < leftBands.Length; k += 2)
                    for (int m = 0; m + 1 < rightBands.Length; m += 2)
                    {
                        double overlapRoof = System.Math.Max(leftBands[k], rightBands[m]);
                        double overlapFloor = System.Math.Min(leftBands[k + 1], rightBands[m + 1]);
                        // The best overlap starts at zero height, so only a pair whose bands
                        // really overlap can be chosen.
                        if (overlapFloor - overlapRoof > shallowerFloor - nearerRoof)
                        {
                            nearerRoof = overlapRoof; shallowerFloor = overlapFloor;
                        }
                    }
                // An overlap thinner than MinVoidHeightMetres is not bridged.
                if (shallowerFloor - nearerRoof < MinVoidHeightMetres) { i = j; continue; }
                for (int k = i; k <= j; k++)
                {
                    // The bridge floor still obeys the depth limit.
                    var top = System.Math.Min(shallowerFloor, limit.MaxDepthAt(AngleOf(k)));
                    if (top - nearerRoof < MinVoidHeightMetres) continue;
                    // A bridge roof within MaxAdjacentStepMetres of the dug floor is cut open to
                    // the bridge floor rather than left as a thin roof.
                    if (nearerRoof < _depths[k] + MaxAdjacentStepMetres)
                        DeepenOpenCut(k, top);                              // depth only
                    else
                    {
                        var old = _voidBands[k];
                        _voidBands[k] = InsertBand(old, nearerRoof, top);
                        if (old == null) _voidCount++;
                        if (top > _maxVoidFloor) _maxVoidFloor = top;
                    }
                }
                i = j;
            }
        }

        /// <summary>Fold another site's full extent into this one — depths take the deeper value and
        /// void bands merge. The other site must start at or after this one.</summary>
        public void Absorb(DigSite other)
        {
            // Offset of the other site in whole cells.
            int shift = (int)System.Math.Round(LocalOffset(other._startAngle) / _stepRad);
            // Sites can only merge forward. The other site's cells land at whole-cell offsets from
            // this start angle.
            if (shift < 0) throw new System.ArgumentException("Absorb target must start after this site.", nameof(other));
            int end = shift + other._depths.Count;
            _snapshot = null;
            while (_depths.Count < end) Grow(0, _depths.Count);
            for (int i = 0; i < other._depths.Count; i++)
            {
                var d = other._depths[i];
                if (d > _depths[shift + i]) _depths[shift + i] = d;
            }
            // Merge each of the other site's intervals through InsertBand rather than elementwise.
            if (other._voidBands != null)
            {
                EnsureBands();
                for (int i = 0; i < other._depths.Count; i++)
                {
                    var theirs = other._voidBands[i];
                    if (theirs == null) continue;
                    int s = shift + i;
                    for (int k = 0; k + 1 < theirs.Length; k += 2)
                        _voidBands[s] = InsertBand(_voidBands[s], theirs[k], theirs[k + 1]);
                }
            }
            // The other site's ends can land inside this strip. Resetting this strip's ends and
            // recomputing rebuilds the void count and maxima for the merged data.
            _depths[0] = 0.0;
            _depths[^1] = 0.0;
            RecomputeBounds();
        }

        public void ClampToLimit(in DigDepthLimit limit)
        {
            _snapshot = null;
            for (int i = 0; i < _depths.Count; i++)
            {
                var cap = limit.MaxDepthAt(AngleOf(i));
                // A limit above the pre-dig surface is treated as zero depth.
                if (cap < 0) cap = 0;
                if (_depths[i] > cap) _depths[i] = cap;
                if (_voidBands?[i] is { } raw)
                {
                    // Clamping can collapse or reorder interior intervals. Keep only survivors sorted by roof, then
                    // canonicalize through InsertBand so checkpoints and snapshots share the stored invariant.
                    double[] clamped = null;
                    for (int k = 0; k + 1 < raw.Length; k += 2)
                    {
                        double roof = raw[k], floor = Math.Min(raw[k + 1], cap);
                        // A band whose floor clamps to its roof or above is dropped.
                        if (floor > roof) clamped = InsertBand(clamped, roof, floor);
                    }
                    _voidBands[i] = clamped;
                }
            }
            _depths[0] = 0.0;
            _depths[^1] = 0.0;
            RecomputeBounds();
        }

        double AngleOf(int index) => _startAngle + index * _stepRad;

        /// <summary>Extend the array to cover [lo..hi] (node indices; negative lo means before
        /// StartAngle), keeping every existing cell at its angle. Returns how many cells it
        /// grew at the low end — callers adjust any centre they hold.</summary>
        int Grow(int lo, int hi)
        {
            // Cells are inserted one at a time at the front. The start angle moves back by the
            // same number of steps, so every existing cell keeps its angle. With lo = −3, old
            // index 10 becomes 13.
            int initialShift = lo < 0 ? -lo : 0;
            for (int n = 0; n < initialShift; n++)
            {
                _depths.Insert(0, 0.0);
                // The band list, when present, must stay the same length as the depth list.
                _voidBands?.Insert(0, null);
            }
            if (initialShift > 0) _startAngle = NormalizeAngle(_startAngle - initialShift * _stepRad);
            // Zero or negative when hi is already covered, in which case nothing is appended.
            int fillToEnd = hi - (_depths.Count - 1);
            for (int n = 0; n < fillToEnd; n++)
            {
                _depths.Add(0.0);
                _voidBands?.Add(null);
            }

            return initialShift;
        }

        void EnsureBands()
        {
            if (_voidBands != null) return;
            _voidBands = new List<double[]>(_depths.Count);
            for (int i = 0; i < _depths.Count; i++) _voidBands.Add(null);
        }

        bool VoidAtSample(int i) =>
            _voidBands != null && _voidBands[i] != null;

        void TopBand(int i, out double roof, out double floor)
        {
            var bands = _voidBands[i];
            roof = bands[0];
            floor = bands[1];
        }

        void RecomputeBounds()
        {
            _maxDepth = 0.0;
            for (int i = 0; i < _depths.Count; i++)
                if (_depths[i] > _maxDepth) _maxDepth = _depths[i];
            _maxVoidFloor = 0.0;
            _voidCount = 0;
            if (_voidBands != null)
                for (int i = 0; i < _voidBands.Count; i++)
                {
                    var b = _voidBands[i];
                    if (b == null) continue;
                    _voidCount++;
                    // Bands are sorted shallowest first, so the last value is the deepest floor at
                    // this sample.
                    double f = b[b.Length - 1];
                    if (f > _maxVoidFloor) _maxVoidFloor = f;
                }
            RecomputeAdjacentStep();
        }

        void RecomputeAdjacentStep()
        {
            _maxAdjacentStep = 0.0;
            for (int i = 1; i < _depths.Count; i++)
            {
                double step = Math.Abs(_depths[i] - _depths[i - 1]);
                if (step > _maxAdjacentStep) _maxAdjacentStep = step;
            }
        }

        static double NormalizeAngle(double a)
        {
            a %= Math.PI * 2.0;
            if (a < 0.0) a += Math.PI * 2.0;
            return a;
        }
    }

    /// <summary>Pristine terrain with every excavation limit collapsed into one value.</summary>
    public readonly struct DigDepthLimit
    {
        private readonly CraterTerrain _terrain;
        private readonly double _maxDepth;
        private readonly double _waterFloor;
        private readonly double _coreFloorHeight;

        public DigDepthLimit(CraterTerrain terrain, double maxDepth, double waterFloor,
                             double coreFloorHeight = double.NegativeInfinity)
        {
            _terrain = terrain;
            _maxDepth = maxDepth;
            _waterFloor = waterFloor;
            _coreFloorHeight = coreFloorHeight;
        }

        /// <summary>Largest permitted fixed depth at an angle.</summary>
        public double MaxDepthAt(double angle)
        {
            // The result is the smallest of the fixed depth, the depth down to the core floor
            // height, and the depth down to the water floor. NegativeInfinity turns off a term.
            // With pre-dig height 120, water floor 110 and maxDepth 20, the limit is 10.
            double depth = _maxDepth;
            // Never dig below the core's floor height.
            if (!double.IsNegativeInfinity(_coreFloorHeight))
            {
                double core = _terrain.PreDigHeightAt(angle) - _coreFloorHeight;
                if (core < depth) depth = core;
            }
            if (double.IsNegativeInfinity(_waterFloor)) return depth;
            double water = _terrain.PreDigHeightAt(angle) - _waterFloor;
            return water < depth ? water : depth;
        }

        /// <summary>Undug terrain height at an angle.</summary>
        public double PreDigHeightAt(double angle) => _terrain.PreDigHeightAt(angle);
    }
}
