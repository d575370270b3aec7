using System;

namespace GarleZa.Core.Bodies
{
    /// <summary>
    /// Build-time form of one inter-arch track: an angularly sampled channel of variable thickness (roof - floor),
    /// optionally clipped by a per-sample clear-width ENVELOPE, compiled into boundary and wall segments. METRES.
    /// <para>
    /// Coordinate convention: the boundary samples are a ray-chord parameterisation — points
    /// <c>P_i = floor_i·(cos θ_i, sin θ_i)</c> / <c>roof_i·(…)</c> at the ascending uniform θ grid
    /// <c>θ_i = ThetaStart + i·ThetaStep</c>. Inter-sample pairs <c>(P_i, P_{i+1})</c> are the boundary segments.
    /// </para>
    /// <para>
    /// Wrap handling: a track spanning the full circle whose first and last samples agree is treated as closed and gets
    /// no end walls.
    /// </para>
    /// </summary>
    public sealed class RadialFreeTrack
    {
        /// <summary>Kinds of compiled boundary/wall segment.</summary>
        public enum BoundaryKind : byte { Floor, Roof, Wall }

        /// <summary>
        /// Cap on how many radial intervals one column can carry.
        /// </summary>
        public const int MaxFreeIntervalsPerColumn = 8;

        /// <summary>
        /// Per-column cap on authored intervals.
        /// </summary>
        public const int MaxAuthoredIntervalsPerColumn = 4;

        private readonly double[] _floorRadii;
        private readonly double[] _roofRadii;

        /// <summary>
        /// Pre-compiled boundary + wall segments (struct-of-arrays): the roof and floor ray-chord polylines clipped
        /// against the track's envelope, plus the end walls of a track that does not wrap. Floor and roof normals point
        /// toward the track's interior; wall normals follow <see cref="WallFlip"/>.
        /// </summary>
        private readonly double[] _segAx, _segAy, _segBx, _segBy;
        private readonly double[] _segNx, _segNy;
        private readonly BoundaryKind[] _segKind;

        /// <summary>Minimum clear width / wall length in metres; anything thinner is treated as empty.</summary>
        private const double MinSegmentMetres = 0.0001;

        /// <summary>Probes per edge when clipping a boundary against the envelope.</summary>
        private const int ClipProbes = 8;

        private readonly struct CompiledSeg
        {
            public readonly double Ax, Ay, Bx, By, Nx, Ny;
            public readonly BoundaryKind Kind;
            public CompiledSeg(double ax, double ay, double bx, double by, double nx, double ny, BoundaryKind kind)
            { Ax = ax; Ay = ay; Bx = bx; By = by; Nx = nx; Ny = ny; Kind = kind; }
        }

        public int Id { get; }
        public double ThetaStart { get; }
        public double ThetaStep { get; }
        public int SampleCount { get; }

        /// <summary>
        /// TRUE ⇒ this track comes from the data-authored layout.
        /// </summary>
        public bool Authored { get; }

        /// <summary>
        /// TRUE ⇒ this track is a cave member.
        /// </summary>
        public bool Cave { get; }

        /// <summary>Last θ carried by the track = ThetaStart + ThetaStep·(SampleCount−1).</summary>
        public double ThetaEnd => ThetaStart + ThetaStep * (SampleCount - 1);

        public System.Collections.Generic.IReadOnlyList<double> FloorRadii => _floorRadii;
        public System.Collections.Generic.IReadOnlyList<double> RoofRadii => _roofRadii;
        public int SegmentCount => _segAx.Length;

        public RadialFreeTrack(int id, double thetaStart, double thetaStep,
            double[] floorRadii, double[] roofRadii, bool authored,
            double[] envelopeRadii = null, Func<double, double> envelopeAt = null, bool cave = false)
        {
            if (floorRadii == null || roofRadii == null || floorRadii.Length != roofRadii.Length)
            {
                throw new ArgumentException("Track floor/roof arrays must match in length.");
            }
            if (envelopeRadii != null && envelopeRadii.Length != floorRadii.Length)
            {
                throw new ArgumentException("Track envelope array must match the sample count.");
            }
            if (floorRadii.Length < 2)
            {
                throw new ArgumentException("A track needs at least two samples.");
            }
            // The grid must ascend. Interval lookup and every index formula divide by this step.
            if (thetaStep <= 0 || !double.IsFinite(thetaStep))
            {
                throw new ArgumentOutOfRangeException(nameof(thetaStep));
            }
            for (int i = 0; i < floorRadii.Length; i++)
            {
                double floor = floorRadii[i], roof = roofRadii[i];
                // These checks make every clear width non-negative, which the −1 cache sentinels
                // below depend on.
                if (!double.IsFinite(floor) || !double.IsFinite(roof) || floor < 0 || roof < floor)
                {
                    throw new ArgumentException($"Track sample {i}: floor {floor} / roof {roof} invalid " +
                        "(need 0 <= floor <= roof, finite).");
                }
            }

            Id = id;
            ThetaStart = thetaStart;
            ThetaStep = thetaStep;
            SampleCount = floorRadii.Length;
            Authored = authored;
            Cave = cave;
            // The arrays are copied, so later changes by the caller do not alter the compiled
            // track.
            _floorRadii = (double[])floorRadii.Clone();
            _roofRadii = (double[])roofRadii.Clone();

            // The envelope: the continuous `envelopeAt` when given, otherwise a piecewise-linear interpolation of the
            // `envelopeRadii` samples, otherwise none (no clipping).
            double[] envKnots = envelopeAt == null && envelopeRadii != null ? (double[])envelopeRadii.Clone() : null;
            Func<double, double> env = envelopeAt ?? (envKnots == null ? null : a =>
            {
                // p is the fractional sample index, clamped to the end knots. With start 0, step
                // 0.1 and a = 0.25, p = 2.5, so the value is the mean of knots 2 and 3.
                double p = (a - thetaStart) / thetaStep;
                if (p <= 0) return envKnots[0];
                if (p >= envKnots.Length - 1) return envKnots[envKnots.Length - 1];
                int i0 = (int)p;
                double f = p - i0;
                return envKnots[i0] + (envKnots[i0 + 1] - envKnots[i0]) * f;
            });

            // The track closes only if it spans a full turn, within 1e-9 rad, and both floor and
            // roof meet again within 1e-6 m. For example, 361 samples at π/180 make exactly 2π.
            bool wrapped = thetaStep * (SampleCount - 1) >= 2 * Math.PI - 1e-9
                && Math.Abs(_floorRadii[0] - _floorRadii[SampleCount - 1]) < 1e-6
                && Math.Abs(_roofRadii[0] - _roofRadii[SampleCount - 1]) < 1e-6;
            // The capacity assumes one run per edge plus two walls. Clipping can split an edge
            // into several runs, and the list then grows.
            var segs = new System.Collections.Generic.List<CompiledSeg>((SampleCount - 1) * 2 + 2);
            // Segments are stored as all floor edges, then all roof edges, then any walls. The −1
            // passed here is read only for walls.
            for (int i = 0; i < SampleCount - 1; i++) ClipAndAdd(segs, env, i, _floorRadii[i], _floorRadii[i + 1], BoundaryKind.Floor, -1);
            for (int i = 0; i < SampleCount - 1; i++) ClipAndAdd(segs, env, i, _roofRadii[i], _roofRadii[i + 1], BoundaryKind.Roof, -1);
            if (!wrapped) { AddWall(segs, env, 0); AddWall(segs, env, SampleCount - 1); }
            int n = segs.Count;
            _segAx = new double[n]; _segAy = new double[n]; _segBx = new double[n]; _segBy = new double[n];
            _segNx = new double[n]; _segNy = new double[n]; _segKind = new BoundaryKind[n];
            for (int i = 0; i < n; i++)
            {
                var s = segs[i];
                _segAx[i] = s.Ax; _segAy[i] = s.Ay; _segBx[i] = s.Bx; _segBy[i] = s.By;
                _segNx[i] = s.Nx; _segNy[i] = s.Ny; _segKind[i] = s.Kind;
            }
        }

        /// <summary>
        /// Compile edge i0 of one boundary, keeping only the runs where the chord lies inside the envelope: the chord is
        /// probed at <see cref="ClipProbes"/> points and each crossing is refined by bisection. Without an envelope the
        /// whole chord is kept.
        /// </summary>
        private void ClipAndAdd(System.Collections.Generic.List<CompiledSeg> segs, Func<double, double> env,
            int i0, double ra, double rb, BoundaryKind kind, int wallSample)
        {
            double a0 = ThetaStart + i0 * ThetaStep, a1 = a0 + ThetaStep;
            double ax = Math.Cos(a0) * ra, ay = Math.Sin(a0) * ra, bx = Math.Cos(a1) * rb, by = Math.Sin(a1) * rb;
            if (env == null) { AddCompiled(segs, ax, ay, bx, by, kind, wallSample); return; }

            // gap width across the edge: positive ⇒ inside the envelope (kept), negative ⇒ outside (cut).
            // The chord point is interpolated in Cartesian (x,y); its angle is unwrapped next to the edge's mid-angle.
            double thetaMid = (a0 + a1) * 0.5;
            // Atan2 returns an angle in (−π, π], so it is shifted by whole turns to land near the
            // edge's mid-angle before the envelope is sampled. For an edge from θ = 3.1 to 3.2, a
            // chord point at angle 3.18 comes back as about −3.10 and is moved back to 3.18.
            double Gw(double t) { double x = ax + (bx - ax) * t, y = ay + (by - ay) * t, r = Math.Sqrt(x * x + y * y); double th = Math.Atan2(y, x); th += 2 * Math.PI * Math.Round((thetaMid - th) / (2 * Math.PI)); return env(th) - r; }
            Span<double> w = stackalloc double[ClipProbes + 1];
            // There are nine probes, at t = 0, 1/8, …, 1. Only sign changes between neighbouring
            // probes start or end a run.
            for (int i = 0; i <= ClipProbes; i++) w[i] = Gw((double)i / ClipProbes);
            double runStart = double.NaN;
            for (int i = 0; i <= ClipProbes; i++)
            {
                double t = (double)i / ClipProbes;
                bool inside = w[i] > MinSegmentMetres;
                if (inside && double.IsNaN(runStart))
                {
                    runStart = t;
                    // A run that starts at a later probe began somewhere after the previous,
                    // outside probe, so the start is bisected within that gap.
                    if (i > 0) runStart = Bisect(Gw, t - 1.0 / ClipProbes, t);
                }
                else if (!inside && !double.IsNaN(runStart))
                {
                    double runEnd = Bisect(Gw, t - 1.0 / ClipProbes, t);
                    EmitRun(segs, ax, ay, bx, by, runStart, runEnd, kind, wallSample);
                    runStart = double.NaN;
                }
            }
            // A run still open at the last probe ends at the chord's far end.
            if (!double.IsNaN(runStart)) EmitRun(segs, ax, ay, bx, by, runStart, 1.0, kind, wallSample);
        }

        /// <summary>Bisect a sign change of <paramref name="h"/> on [lo, hi] (already verified) to the bracket's midpoint after 40 halvings.</summary>
        private static double Bisect(Func<double, double> h, double lo, double hi)
        {
            double hLo = h(lo);
            for (int i = 0; i < 40; i++)
            {
                double mid = (lo + hi) * 0.5, hMid = h(mid);
                // This keeps the half whose sign matches lo's. Forty halvings of a 1/8 bracket
                // leave a width of about 1e-13 in t.
                if ((hMid > 0) == (hLo > 0)) { lo = mid; hLo = hMid; } else hi = mid;
            }
            return (lo + hi) * 0.5;
        }

        private void EmitRun(System.Collections.Generic.List<CompiledSeg> segs, double ax, double ay, double bx, double by,
            double t0, double t1, BoundaryKind kind, int wallSample)
        {
            double p0x = ax + (bx - ax) * t0, p0y = ay + (by - ay) * t0, p1x = ax + (bx - ax) * t1, p1y = ay + (by - ay) * t1;
            double dx = p1x - p0x, dy = p1y - p0y;
            // Runs shorter than 1e-4 m are discarded.
            if (dx * dx + dy * dy < 1e-4 * 1e-4) return;     // empty run: the boundaries close up here
            AddCompiled(segs, p0x, p0y, p1x, p1y, kind, wallSample);
        }

        /// <summary>The full sample-i wall (floor radius ⇒ roof radius along its θ-spoke), clipped to the envelope at its
        /// ray — a wall the envelope swallows is not emitted.</summary>
        private void AddWall(System.Collections.Generic.List<CompiledSeg> segs, Func<double, double> env, int sample)
        {
            double rFloor = _floorRadii[sample], rRoof = _roofRadii[sample];
            double theta = ThetaStart + sample * ThetaStep;
            // The wall's roof end is cut back to the envelope. An envelope below the floor makes
            // the length negative, and the wall is dropped.
            if (env != null) { rRoof = Math.Min(rRoof, env(theta)); }
            // Walls shorter than 1e-4 m are not emitted.
            if (rRoof - rFloor < 1e-4) return;
            double ct = Math.Cos(theta), st = Math.Sin(theta);
            AddCompiled(segs, ct * rFloor, st * rFloor, ct * rRoof, st * rRoof, BoundaryKind.Wall, sample);
        }

        private void AddCompiled(System.Collections.Generic.List<CompiledSeg> segs,
            double ax, double ay, double bx, double by, BoundaryKind kind, int wallSample)
        {
            double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
            double nx, ny;
            if (len < 1e-12)
            {
                // Degenerate point-segment: its normal is the radial direction.
                double l = Math.Sqrt(ax * ax + ay * ay);
                nx = l > 1e-12 ? ax / l : 1.0; ny = l > 1e-12 ? ay / l : 0.0;
            }
            else
            {
                // The dot product c with the midpoint is the normal's radial component. Floors
                // flip so it points outward, roofs flip so it points inward.
                nx = -dy / len; ny = dx / len;                   // candidate = the CCW normal; flip by the kind's orientation convention below
                double mx = (ax + bx) * 0.5, my = (ay + by) * 0.5, c = nx * mx + ny * my;
                bool flipIt = kind switch
                {
                    BoundaryKind.Floor => c < 0,                 // floor normal → track interior = +p̂
                    BoundaryKind.Roof => c > 0,                  // roof normal → track interior = −p̂
                    _ => WallFlip(wallSample, mx, my, nx, ny),   // wall: oriented by which end of the track it closes
                };
                if (flipIt) { nx = -nx; ny = -ny; }
            }
            segs.Add(new CompiledSeg(ax, ay, bx, by, nx, ny, kind));
        }

        /// <summary>Wall normal orientation: the wall at the first sample and the wall at the last sample face opposite
        /// angular directions.</summary>
        private bool WallFlip(int sampleIndex, double midX, double midY, double nx, double ny)
        {
            // This is the normal's dot product with the counter-clockwise tangent at the wall
            // midpoint, which points toward increasing θ. After the flip, the first wall's normal
            // points toward +θ and the last wall's toward −θ, so both face into the track.
            double sideOfCore = nx * (-midY) + ny * midX;
            return sampleIndex == 0 ? sideOfCore < 0 : sideOfCore > 0;
        }

        /// <summary>TRUE ⇒ <paramref name="theta"/> lies within [ThetaStart, ThetaEnd].</summary>
        public bool CoversTheta(double theta) => theta >= ThetaStart && theta <= ThetaEnd;

        /// <summary>Median clear width (roof − floor) over the samples.</summary>
        public double TypicalClearance
        {
            get
            {
                if (_typicalClearance >= 0) return _typicalClearance;
                var g = new double[_roofRadii.Length];
                for (int i = 0; i < g.Length; i++) g[i] = _roofRadii[i] - _floorRadii[i];
                Array.Sort(g);
                // For an even sample count, this takes the upper middle value. With 4 samples,
                // that is sorted index 2.
                return _typicalClearance = g[g.Length / 2];
            }
        }
        public double MaxRoofRadius
        {
            get
            {
                if (_maxRoofRadius >= 0) return _maxRoofRadius;
                // Starting from 0 is enough because every radius is non-negative.
                double m = 0; for (int i = 0; i < _roofRadii.Length; i++) if (_roofRadii[i] > m) m = _roofRadii[i];
                return _maxRoofRadius = m;
            }
        }
        /// <summary>Closest approach of the floor's ray-chord polyline to the origin.</summary>
        public double MinFloorRadius
        {
            get
            {
                if (_minFloorRadius >= 0) return _minFloorRadius;
                double m = double.MaxValue;
                for (int i = 0; i < _floorRadii.Length - 1; i++)
                {
                    double t0 = ThetaStart + i * ThetaStep, t1 = t0 + ThetaStep;
                    double ax = Math.Cos(t0) * _floorRadii[i], ay = Math.Sin(t0) * _floorRadii[i];
                    double bx = Math.Cos(t1) * _floorRadii[i + 1], by = Math.Sin(t1) * _floorRadii[i + 1];
                    double ex = bx - ax, ey = by - ay, ll = ex * ex + ey * ey;
                    double d;
                    // For a chord of zero length, the distance is just that of its end point.
                    if (ll < 1e-18) d = Math.Sqrt(ax * ax + ay * ay);
                    else
                    {
                        // s is the origin's projection onto the chord, clamped to [0,1]. For the
                        // chord (1,−1)→(1,1): s = 0.5, giving the point (1,0) and d = 1, which is
                        // below both sample radii of √2.
                        double s = -(ax * ex + ay * ey) / ll;
                        if (s < 0) s = 0; else if (s > 1) s = 1;
                        double x = ax + ex * s, y = ay + ey * s;
                        d = Math.Sqrt(x * x + y * y);
                    }
                    if (d < m) m = d;
                }
                return _minFloorRadius = m;
            }
        }
        private double _typicalClearance = -1, _maxRoofRadius = -1, _minFloorRadius = -1;

        /// <summary>
        /// The two radii of this track's ray-chord boundary at <paramref name="theta"/> via
        /// two ray–line crossings (O(1)). False ⇒ theta outside the track, or the slot is collapsed there.
        /// </summary>
        public bool TryIntervalAt(double theta, out double floorRadius, out double roofRadius)
        {
            floorRadius = 0; roofRadius = 0;
            // No modulo-2π reduction is applied. θ must be given in the same turn as ThetaStart.
            if (theta < ThetaStart || theta > ThetaEnd) return false;
            int i0 = (int)((theta - ThetaStart) / ThetaStep);
            // θ exactly at ThetaEnd would index past the last edge, so it is clamped onto edge
            // SampleCount−2.
            if (i0 >= SampleCount - 1) i0 = SampleCount - 2;
            floorRadius = RayChordRadius(theta, i0, _floorRadii);
            roofRadius = RayChordRadius(theta, i0, _roofRadii);
            // Equal radii do not count as an interval and return false.
            return roofRadius > floorRadius;                 // a collapsed slot is not an interval
        }

        /// <summary>
        /// The radius at which the ray at <paramref name="theta"/> crosses the chord from sample i0 to sample i0+1.
        /// A ray parallel to the chord takes the nearer sample's radius.
        /// </summary>
        private double RayChordRadius(double theta, int i0, double[] radii)
        {
            double tm = ThetaStart + i0 * ThetaStep, tp = tm + ThetaStep;
            // The chord's two end points.
            double px0 = Math.Cos(tm) * radii[i0], py0 = Math.Sin(tm) * radii[i0];
            // The crossing solves t·(cos θ, sin θ) = P0 + s·(P1 − P0), and t is the radius. For
            // the chord (1,−1)→(1,1) at θ = 0: det = 2 and the radius is (1·2 − (−1)·0)/2 = 1.
            double px1 = Math.Cos(tp) * radii[i0 + 1], py1 = Math.Sin(tp) * radii[i0 + 1];
            double dirX = Math.Cos(theta), dirY = Math.Sin(theta);
            double dx = px1 - px0, dy = py1 - py0;
            double det = dirX * dy - dirY * dx;
            if (Math.Abs(det) < 1e-15)
                return (theta - tm) / ThetaStep < 0.5 ? radii[i0] : radii[i0 + 1];
            return (px0 * dy - py0 * dx) / det;
        }

        /// <summary>
        /// index must be in [0, SegmentCount).
        /// </summary>
        public void GetSegment(int index, out double ax, out double ay, out double bx, out double by,
            out double nx, out double ny, out BoundaryKind kind)
        {
            ax = _segAx[index]; ay = _segAy[index]; bx = _segBx[index]; by = _segBy[index];
            nx = _segNx[index]; ny = _segNy[index]; kind = _segKind[index];
        }
    }
}
