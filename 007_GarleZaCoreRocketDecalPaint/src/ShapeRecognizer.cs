namespace GarleZa.Core.Rocket.Decal.Paint
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Decides whether a finished stroke was meant to be a clean geometric
    /// shape and, if so, what shape, returning the vertices of the shape that
    /// should be drawn in its place.
    ///
    /// Every test is relative to the size of the stroke rather than to an
    /// absolute distance, and nothing here depends on where a point sits on
    /// the canvas, so a stroke mirrored in X or Y produces the reflection of
    /// the shape it would otherwise produce.
    ///
    /// Open strokes are first resampled by arc length and smoothed, so the
    /// point spacing of the drawn stroke does not survive into angle tests.
    /// Corners are then found as turns that hold up at a short window and
    /// against the turn measured over a longer one.
    /// </summary>
    public static class ShapeRecognizer
    {
        // Too short to have any shape: dots and specks.
        public const double MinPathLengthCells = 0.15;

        // Minimum turn, in degrees, of a strong corner.
        public const double CornerTurnDeg = 60;

        // The softest corner any recognised shape is allowed to have.
        public const double WeakCornerTurnDeg = 30;

        // Corner measurement windows, as fractions of the stroke length, and
        // the share of the outer turn a corner's inner turn has to reach.
        private const double CornerWindow      = 0.04;
        private const double CornerShortWindow = 0.015;
        private const double CornerConcentration = 0.6;

        // The concentration every corner of a polyline has to reach.
        private const double PolylineCornerConcentration = 0.50;

        // Smoothing scales, as fractions of the stroke length: CleanSigma
        // before an open stroke is analysed, CurveSigma for the spans of an
        // emitted curve.
        private const double CleanSigma = 0.0055;
        private const double CurveSigma = 0.01;

        // Arc-length step for a resampled open stroke, as a fraction of its
        // length, clamped to a range in cells.
        private const double CurveStep = 0.00125;
        private const double CurveStepMin = 0.004;
        private const double CurveStepMax = 0.05;

        // Straightness tolerance for a line, as a fraction of its chord.
        private const double LineSagitta = 0.03;

        // More vertices than this, ends included, and the stroke is not a
        // polyline.
        private const int MaxPolylineVertices = 10;

        // How far any ink may stray off a polyline's straight leg, as a
        // fraction of the leg's length.
        private const double LegSagitta = 0.05;

        // Floor on the leg tolerance, as a fraction of the stroke length.
        private const double LegSagittaFloor = 0.005;

        // An open stroke longer than this many times its bounding-box
        // diagonal is a scribble rather than a shape.
        private const double ScribbleRatio = 12;

        /// <summary>
        /// Writes the canonical shape into <paramref name="output"/> and
        /// returns what it is, or <see cref="RecognizedShape.None"/> (leaving
        /// <paramref name="output"/> empty).
        ///
        /// A stroke whose end returns near its start is tried as a closed
        /// shape first (ellipse, star, heart, then triangle, rectangle and
        /// polygon); otherwise, unless it is a scribble, it is read as a line,
        /// a polyline or a curve.
        /// </summary>
        public static RecognizedShape Recognize(
            IReadOnlyList<StrokePoint> input,
            List<StrokePoint> output)
        {
            output.Clear();
            if (input.Count < 2)
            {
                return RecognizedShape.None;
            }

            double length = StrokeStabilizer.PathLength(input);
            if (length < MinPathLengthCells)
            {
                return RecognizedShape.None;
            }

            StrokePoint first = input[0];
            StrokePoint last = input[input.Count - 1];
            // Example: a 4-cell stroke counts as closed when its ends are under 0.88 cells apart;
            // very short strokes use the 0.08-cell floor instead. A stroke of fewer than eight
            // points is never tried as closed.
            if (first.DistanceTo(last) < Math.Max(0.22 * length, 0.08)
                && input.Count >= 8)
            {
                // Every closed test writes to output only after it has accepted, so a rejection
                // leaves output empty for the open path.
                var shape = RecognizeClosed(input, length, output);
                if (shape != RecognizedShape.None)
                {
                    return shape;
                }
            }

            // A closed stroke that no closed shape accepted also reaches this test. Example: a
            // stroke inside a 1×1 box, diagonal about 1.41, is a scribble once it is longer than
            // about 17 cells.
            if (length > ScribbleRatio * Extent(input))
            {
                return RecognizedShape.None;
            }

            return RecognizeOpen(input, length, output);
        }

        /// <summary>
        /// Distance across the stroke's bounding box. A path far longer than
        /// this is covering its own ground rather than describing a shape.
        /// </summary>
        private static double Extent(IReadOnlyList<StrokePoint> input)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            for (int i = 0; i < input.Count; i++)
            {
                StrokePoint p = input[i];
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }

            double dx = maxX - minX;
            double dy = maxY - minY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static RecognizedShape RecognizeClosed(
            IReadOnlyList<StrokePoint> input,
            double length,
            List<StrokePoint> output)
        {
            if (TryEllipse(input, length, output))
            {
                return RecognizedShape.Ellipse;
            }

            double[] arc = ArcLengths(input);
            // Example: a 10-cell outline keeps vertices that stand more than 0.45 cells off their
            // chord.
            List<int> corners = SimplifyIndices(input, 0.045 * length);
            if (corners.Count > 2)
            {
                // Merge a kept vertex that the end of the stroke returned to
                // on top of, so the closing point is not counted twice.
                StrokePoint a = input[corners[0]];
                StrokePoint b = input[corners[corners.Count - 1]];
                // This threshold is tighter than the 22% closing test in Recognize, so a gap
                // between 12% and 22% of the length leaves both ends as separate vertices.
                if (a.DistanceTo(b) < 0.12 * length)
                {
                    corners.RemoveAt(corners.Count - 1);
                }
            }

            if (TryStar(input, arc, length, corners, output))
            {
                return RecognizedShape.Star;
            }

            if (TryHeart(input, arc, length, corners, output))
            {
                return RecognizedShape.Heart;
            }

            var vertices = new List<StrokePoint>(corners.Count);
            foreach (int index in corners)
            {
                vertices.Add(input[index]);
            }

            switch (vertices.Count)
            {
                case 3:
                    // A triangle is taken on vertex count alone, with no angle test.
                    Emit(vertices, close: true, output);
                    return RecognizedShape.Triangle;
                case 4:
                    if (IsRectangular(vertices))
                    {
                        EmitRectangle(vertices, output);
                        return RecognizedShape.Rectangle;
                    }
                    Emit(vertices, close: true, output);
                    return RecognizedShape.Polygon;
                default:
                    if (vertices.Count >= 4 && vertices.Count <= 8)
                    {
                        // A closed outline with a vertex count between the
                        // ones with their own corner rule, e.g. a pentagon.
                        Emit(vertices, close: true, output);
                        return RecognizedShape.Polygon;
                    }
                    // With fewer than three or more than eight vertices, Recognize goes on to try
                    // the stroke as open.
                    return RecognizedShape.None;
            }
        }

        private static RecognizedShape RecognizeOpen(
            IReadOnlyList<StrokePoint> input,
            double length,
            List<StrokePoint> output)
        {
            // Step and smoothing scale both grow with the stroke's length.
            double step = Math.Clamp(CurveStep * length, CurveStepMin, CurveStepMax);
            var curve = new List<StrokePoint>();
            // Example: a 10-cell stroke gets a step of 0.0125 and about 800 samples. Below 3.2
            // cells and above 40 the step is pinned to its bounds, so a 0.15-cell stroke gets
            // about 38 samples and a 100-cell one 2000.
            ResampleByArc(input, step, includeFirst: true, curve);
            Smooth(curve, SmoothRadius(CleanSigma * length, step), 3);
            double[] arc = ArcLengths(curve);

            // A line is accepted on straightness alone, before any corner is
            // looked for.
            var endpoints = new List<int> { 0, curve.Count - 1 };
            double chord = curve[0].DistanceTo(curve[curve.Count - 1]);
            // Example: a 5-cell chord allows 0.15 cells of sag.
            if (MaxDeviation(curve, endpoints) <= LineSagitta * chord)
            {
                // The line runs from the stroke's first input point to its last. Resampling keeps
                // both ends exactly, and the reflected smoothing never moves them.
                Emit(
                    new List<StrokePoint> { curve[0], curve[curve.Count - 1] },
                    close: false,
                    output);
                return RecognizedShape.Line;
            }

            // The peaks alone say where a corner may be; each candidate is
            // then checked against the turn measured further out.
            List<int> peaks = TurnPeaks(curve, arc, CornerShortWindow * length, WeakCornerTurnDeg);
            var vertices = new List<int> { 0 };
            var straightVertices = new List<int> { 0 };

            // A stroke is a polyline only when every peak holds as a corner at
            // the weak rule. Strong corners split the spans a curve is
            // smoothed in.
            bool polyline = true;
            foreach (int peak in peaks)
            {
                vertices.Add(peak);
                if (IsCorner(
                    curve,
                    arc,
                    peak,
                    length,
                    CornerTurnDeg,
                    closed: false,
                    CornerConcentration))
                {
                    straightVertices.Add(peak);
                }
                if (!IsCorner(
                    curve,
                    arc,
                    peak,
                    length,
                    WeakCornerTurnDeg,
                    closed: false,
                    PolylineCornerConcentration))
                {
                    polyline = false;
                }
            }
            vertices.Add(curve.Count - 1);
            straightVertices.Add(curve.Count - 1);

            // vertices includes both ends, so this asks for one to eight interior corners.
            if (polyline
                && vertices.Count > 2
                && vertices.Count <= MaxPolylineVertices
                && LegsAreStraight(curve, vertices, length))
            {
                EmitPolyline(curve, arc, vertices, length, output);
                return RecognizedShape.Polyline;
            }

            EmitCurve(curve, straightVertices, SmoothRadius(CurveSigma * length, step), output);
            return RecognizedShape.Curve;
        }

        /// <summary>
        /// True when every leg of `vertices` stays on its own chord: no ink
        /// off the chord further than LegSagitta of the leg or the floor,
        /// whichever is larger.
        /// </summary>
        private static bool LegsAreStraight(
            List<StrokePoint> pts,
            List<int> vertices,
            double length)
        {
            for (int k = 1; k < vertices.Count; k++)
            {
                StrokePoint a = pts[vertices[k - 1]];
                StrokePoint b = pts[vertices[k]];
                // Example: a 2-cell leg of a 10-cell stroke may stray max(0.1, 0.05) = 0.1 cells.
                double tolerance = Math.Max(LegSagitta * a.DistanceTo(b), LegSagittaFloor * length);
                for (int i = vertices[k - 1] + 1; i < vertices[k]; i++)
                {
                    if (StrokeStabilizer.PointSegmentDistance(pts[i], a, b) > tolerance)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes `vertices` as a polyline in which every middle vertex is the
        /// crossing of its two fitted legs rather than a point on the smoothed
        /// stroke, which rounds its corners off.
        /// </summary>
        private static void EmitPolyline(
            List<StrokePoint> pts,
            double[] arc,
            List<int> vertices,
            double length,
            List<StrokePoint> output)
        {
            // The short corner window sets both how much of each leg is trimmed before fitting and
            // how far a crossing may move a vertex.
            double margin = CornerShortWindow * length;
            int legs = vertices.Count - 1;
            var lines = new (double X, double Y, double Ux, double Uy)[legs];
            for (int i = 0; i < legs; i++)
            {
                lines[i] = FitLine(pts, arc, vertices[i], vertices[i + 1], margin);
            }

            StrokePoint start = pts[0];
            output.Add(new StrokePoint(start.X, start.Y, 1, start.TimeMs));
            for (int i = 1; i < legs; i++)
            {
                StrokePoint peak = pts[vertices[i]];
                (double ax, double ay, double aux, double auy) = lines[i - 1];
                (double bx, double by, double bux, double buy) = lines[i];

                double cross = aux * buy - auy * bux;
                double x = peak.X;
                double y = peak.Y;
                // For unit directions the cross is the sine of the angle between them. Legs this
                // close to parallel have no usable crossing, so the stroke's own corner point is
                // kept.
                if (Math.Abs(cross) > 1e-6)
                {
                    // Solves a + d·ua = b + e·ub for d with 2D cross products. The sign of either
                    // fitted direction does not change the crossing.
                    double d = ((bx - ax) * buy - (by - ay) * bux) / cross;
                    double qx = ax + d * aux;
                    double qy = ay + d * auy;
                    double dx = qx - peak.X;
                    double dy = qy - peak.Y;

                    // The crossing is used only when it lands within the
                    // margin of the stroke's own corner point.
                    if (dx * dx + dy * dy <= margin * margin)
                    {
                        x = qx;
                        y = qy;
                    }
                }

                output.Add(new StrokePoint(x, y, 1, peak.TimeMs));
            }

            StrokePoint end = pts[pts.Count - 1];
            output.Add(new StrokePoint(end.X, end.Y, 1, end.TimeMs));
        }

        /// <summary>
        /// Orthogonal fit of the single line through the points between two
        /// vertices, trimmed to their middle so the rounding at a bend does
        /// not tilt it. Returned as a point on the line and its unit
        /// direction.
        /// </summary>
        private static (double X, double Y, double Ux, double Uy) FitLine(
            List<StrokePoint> pts,
            double[] arc,
            int from,
            int to,
            double margin)
        {
            int first = from;
            // Skips `margin` of arc at each end of the leg.
            while (first < to && arc[first] - arc[from] < margin)
            {
                first++;
            }

            int last = to;
            while (last > from && arc[to] - arc[last] < margin)
            {
                last--;
            }

            // If fewer than three points are left after trimming, as on a short leg, the whole
            // span is used.
            if (last - first < 2)
            {
                first = from;
                last = to;
            }

            double mx = 0.0;
            double my = 0.0;
            int count = last - first + 1;
            for (int i = first; i <= last; i++)
            {
                mx += pts[i].X;
                my += pts[i].Y;
            }

            mx /= count;
            my /= count;

            double sxx = 0.0;
            double syy = 0.0;
            double sxy = 0.0;
            for (int i = first; i <= last; i++)
            {
                double dx = pts[i].X - mx;
                double dy = pts[i].Y - my;
                sxx += dx * dx;
                syy += dy * dy;
                sxy += dx * dy;
            }

            // The principal axis of the scatter minimises perpendicular rather than vertical
            // distance, so steep legs fit as well as flat ones. The sign of the direction is
            // arbitrary.
            double theta = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
            return (mx, my, Math.Cos(theta), Math.Sin(theta));
        }

        /// <summary>
        /// Local maxima of the turn angle, in path order. Peaks within
        /// `window` of one another compete for the same stretch of the path:
        /// only the locally strongest survives.
        /// </summary>
        private static List<int> TurnPeaks(
            IReadOnlyList<StrokePoint> pts,
            double[] arc,
            double window,
            double minDeg)
        {
            int n = pts.Count;
            var turns = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                // Near an end PointAtArc clamps the window, so the turn there is shortened or
                // zero. This is why TurnPeaks skips points within `window` of either end.
                turns[i] = LocalTurnDeg(pts, arc, i, window, false);
            }

            var peaks = new List<int>();
            for (int i = 1; i < n - 1; i++)
            {
                // Points closer than `window` to either end of the stroke are
                // not candidates.
                if (turns[i] < minDeg || arc[i] < window || arc[n - 1] - arc[i] < window)
                {
                    continue;
                }

                bool isPeak = true;
                for (int j = i - 1; j >= 1 && arc[i] - arc[j] <= window && isPeak; j--)
                {
                    // Backward ties lose and forward ties do not, so on a run of equal turns
                    // within the window only the earliest point survives.
                    if (turns[j] >= turns[i])
                    {
                        isPeak = false;
                    }
                }
                for (int j = i + 1; j < n - 1 && arc[j] - arc[i] <= window && isPeak; j++)
                {
                    if (turns[j] > turns[i])
                    {
                        isPeak = false;
                    }
                }
                if (isPeak)
                {
                    peaks.Add(i);
                }
            }

            return peaks;
        }

        // ------------------------------------------------------------------
        // Angle measurements
        // ------------------------------------------------------------------

        private static double[] ArcLengths(IReadOnlyList<StrokePoint> input)
        {
            var arc = new double[input.Count];
            for (int i = 1; i < input.Count; i++)
            {
                StrokePoint prev = input[i - 1];
                StrokePoint curr = input[i];
                arc[i] = arc[i - 1] + prev.DistanceTo(curr);
            }
            return arc;
        }

        private static StrokePoint PointAtArc(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            double s,
            bool closed)
        {
            double total = arc[arc.Length - 1];
            if (total <= 1e-12)
            {
                return input[0];
            }

            if (closed)
            {
                // C# % keeps the sign of the dividend, so a negative s needs total added. The arc
                // table ends at the last point, so a window that crosses the seam jumps from the
                // last point straight to the first, skipping the closing gap.
                s %= total;
                if (s < 0)
                {
                    s += total;
                }
            }
            else
            {
                s = Math.Clamp(s, 0, total);
            }

            int lo = 0;
            int hi = arc.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                // Keeps arc[lo] <= s <= arc[hi]. An s equal to total lands on the last segment
                // with t = 1.
                if (arc[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            double segment = arc[hi] - arc[lo];
            // Repeated points make zero-length segments; t = 0 then takes the earlier point.
            double t = segment <= 1e-12 ? 0.0 : (s - arc[lo]) / segment;
            StrokePoint a = input[lo];
            StrokePoint b = input[hi];
            return StrokePoint.Lerp(a, b, t);
        }

        /// <summary>
        /// Angle between the incoming and outgoing stroke directions at
        /// vertex i, measured to the points `window` back and forward along
        /// the path.
        /// </summary>
        private static double LocalTurnDeg(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            int i,
            double window,
            bool closed)
        {
            double s = arc[i];
            StrokePoint back = PointAtArc(input, arc, s - window, closed);
            StrokePoint forward = PointAtArc(input, arc, s + window, closed);
            return AngleDeg(
                input[i].X - back.X,
                input[i].Y - back.Y,
                forward.X - input[i].X,
                forward.Y - input[i].Y);
        }

        /// <summary>
        /// Angle between the incoming and outgoing stroke directions using
        /// points outside the [inner, outer] window on both sides.
        /// </summary>
        private static double OuterTurnDeg(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            int i,
            double inner,
            double outer,
            bool closed)
        {
            double s = arc[i];
            StrokePoint backOuter = PointAtArc(input, arc, s - outer, closed);
            StrokePoint backInner = PointAtArc(input, arc, s - inner, closed);
            StrokePoint forwardInner = PointAtArc(input, arc, s + inner, closed);
            StrokePoint forwardOuter = PointAtArc(input, arc, s + outer, closed);
            return AngleDeg(
                backInner.X - backOuter.X,
                backInner.Y - backOuter.Y,
                forwardOuter.X - forwardInner.X,
                forwardOuter.Y - forwardInner.Y);
        }

        private static double AngleDeg(
            double ax, double ay, double bx, double by)
        {
            double magA = Math.Sqrt(ax * ax + ay * ay);
            double magB = Math.Sqrt(bx * bx + by * by);
            // A zero-length direction, as at the clamped end of an open stroke, counts as no turn.
            if (magA < 1e-9 || magB < 1e-9)
            {
                return 0.0;
            }

            double cos = (ax * bx + ay * by) / (magA * magB);
            // Rounding can push the cosine just past ±1, where Math.Acos returns NaN.
            cos = Math.Clamp(cos, -1.0, 1.0);
            return Math.Acos(cos) * 180.0 / Math.PI;
        }

        /// <summary>
        /// A corner is a turn of at least `minTurnDeg` at CornerShortWindow
        /// that is also concentrated there: compared with the turn measured
        /// between CornerShortWindow and CornerWindow, a corner keeps most of
        /// its turn close to the vertex while a curve spreads it out.
        /// </summary>
        /// <param name="concentration">
        /// The inner turn has to be at least this much of the outer one.
        /// </param>
        private static bool IsCorner(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            int i,
            double length,
            double minTurnDeg,
            bool closed,
            double concentration = CornerConcentration)
        {
            double inner = LocalTurnDeg(
                input, arc, i, CornerShortWindow * length, closed);
            if (inner < minTurnDeg)
            {
                return false;
            }

            double outer = OuterTurnDeg(
                input, arc, i, CornerShortWindow * length, CornerWindow * length, closed);
            // On a circular arc the inner turn is 0.015 L / R. The outer turn, between chords
            // centred 0.0275 L either side, is 0.055 L / R, a ratio of about 0.27. A sharp corner
            // between straight legs scores near 1.
            return inner >= concentration * outer;
        }

        /// <summary>
        /// Cross product of the incoming and outgoing stroke directions at i,
        /// measured over the same window as LocalTurnDeg. Its sign gives the
        /// direction of the turn.
        /// </summary>
        private static double SignedTurn(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            int i,
            double window,
            bool closed)
        {
            double s = arc[i];
            StrokePoint back = PointAtArc(input, arc, s - window, closed);
            StrokePoint forward = PointAtArc(input, arc, s + window, closed);
            double ax = input[i].X - back.X;
            double ay = input[i].Y - back.Y;
            double bx = forward.X - input[i].X;
            double by = forward.Y - input[i].Y;
            // Only the sign is used; the magnitude grows with the window.
            return ax * by - ay * bx;
        }

        /// <summary>
        /// Signed area of the polygon through `pts`; its sign gives the
        /// polygon's orientation.
        /// </summary>
        private static double SignedArea(IReadOnlyList<StrokePoint> pts)
        {
            double area = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                StrokePoint a = pts[i];
                StrokePoint b = pts[(i + 1) % pts.Count];
                // Shoelace formula; the sign flips with the direction of traversal.
                area += a.X * b.Y - b.X * a.Y;
            }
            return area * 0.5;
        }

        /// <summary>
        /// Largest distance from any input point to the polyline through
        /// `vertexIndices`.
        /// </summary>
        private static double MaxDeviation(
            IReadOnlyList<StrokePoint> input,
            List<int> vertexIndices)
        {
            double worst = 0.0;
            for (int i = 1; i < vertexIndices.Count; i++)
            {
                StrokePoint a = input[vertexIndices[i - 1]];
                StrokePoint b = input[vertexIndices[i]];
                // Only points strictly between each pair of vertices are measured, since the
                // vertices lie on the polyline.
                for (int j = vertexIndices[i - 1] + 1; j < vertexIndices[i]; j++)
                {
                    worst = Math.Max(
                        worst,
                        StrokeStabilizer.PointSegmentDistance(input[j], a, b));
                }
            }
            return worst;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker, returning the indices of the input points
        /// kept as vertices rather than the points themselves, then pruned of
        /// vertices their neighbours already explain.
        /// </summary>
        private static List<int> SimplifyIndices(
            IReadOnlyList<StrokePoint> input,
            double tolerance)
        {
            bool[] keep = new bool[input.Count];
            // Both ends are always kept, which needs at least two points.
            keep[0] = true;
            keep[input.Count - 1] = true;

            // An explicit stack of ranges, so the depth of splitting does not grow the call stack.
            var stack = new Stack<(int A, int B)>();
            stack.Push((0, input.Count - 1));
            while (stack.Count > 0)
            {
                (int a, int b) = stack.Pop();
                if (b - a < 2)
                {
                    continue;
                }

                int worst = -1;
                double worstDist = 0.0;
                for (int i = a + 1; i < b; i++)
                {
                    double d = StrokeStabilizer.PointSegmentDistance(
                        input[i], input[a], input[b]);
                    if (d > worstDist)
                    {
                        worstDist = d;
                        worst = i;
                    }
                }

                // worst stays -1 when every interior point lies exactly on the chord.
                if (worst >= 0 && worstDist > tolerance)
                {
                    keep[worst] = true;
                    stack.Push((a, worst));
                    stack.Push((worst, b));
                }
            }

            var indices = new List<int>();
            for (int i = 0; i < input.Count; i++)
            {
                if (keep[i])
                {
                    indices.Add(i);
                }
            }

            Prune(input, indices, tolerance);
            return indices;
        }

        /// <summary>
        /// Removes the interior vertex whose two neighbours already explain it
        /// best, repeating while what is left keeps its shape.
        /// </summary>
        private static void Prune(
            IReadOnlyList<StrokePoint> input,
            List<int> vertices,
            double tolerance)
        {
            while (vertices.Count > 2)
            {
                // Every candidate's error is measured, and the one closest to
                // the line between its neighbours is dropped, rather than the
                // first one found under the tolerance.
                int victim = -1;
                double victimError = double.MaxValue;
                for (int i = 1; i < vertices.Count - 1; i++)
                {
                    StrokePoint prev = input[vertices[i - 1]];
                    StrokePoint next = input[vertices[i + 1]];
                    double error = 0.0;
                    // Scanning a candidate stops once it passes the tolerance, since it can no
                    // longer be removed.
                    for (int j = vertices[i - 1] + 1;
                         j < vertices[i + 1] && error <= tolerance;
                         j++)
                    {
                        error = Math.Max(
                            error,
                            StrokeStabilizer.PointSegmentDistance(input[j], prev, next));
                    }
                    if (error < victimError)
                    {
                        victimError = error;
                        victim = i;
                    }
                }

                // Stops when no interior vertex can go without some point between its neighbours
                // straying past the tolerance. The two ends are never removed.
                if (victim < 0 || victimError > tolerance)
                {
                    break;
                }
                vertices.RemoveAt(victim);
            }
        }

        // ------------------------------------------------------------------
        // Curves: per-span steadying
        // ------------------------------------------------------------------

        /// <summary>
        /// Smooths every span between corners on its own and joins them back
        /// at the corners, so a corner is not rounded off by the smoothing.
        /// </summary>
        private static void EmitCurve(
            List<StrokePoint> even,
            List<int> corners,
            int radius,
            List<StrokePoint> output)
        {
            var span = new List<StrokePoint>();
            for (int k = 0; k < corners.Count - 1; k++)
            {
                span.Clear();
                for (int i = corners[k]; i <= corners[k + 1]; i++)
                {
                    span.Add(even[i]);
                }

                // Reflective ends, three passes of a running-sum box.
                Smooth(span, radius, passes: 3);

                // Smoothing keeps each span's ends fixed, so a corner comes out identical at the
                // end of one span and the start of the next. Every span after the first skips its
                // first point, so the corner is written once.
                for (int i = k == 0 ? 0 : 1; i < span.Count; i++)
                {
                    output.Add(span[i]);
                }
            }
        }

        /// <summary>
        /// Radius, in resample steps, of the moving-average window for a curve
        /// whose arc sigma is `sigma` and whose steps are `step` long; never
        /// less than one.
        /// </summary>
        private static int SmoothRadius(double sigma, double step)
        {
            double r = sigma / step;
            // Three passes of a box of width 2R + 1 have a variance of R² + R steps², so R =
            // sqrt(r² + 1/4) - 1/2 makes the three-pass blur match a Gaussian of sigma r steps.
            // The match holds only for three passes. Example: sigma 0.1 and step 0.0125 give r = 8
            // and R = round(8.016 - 0.5) = 8.
            return Math.Max(1, (int)Math.Round(Math.Sqrt(r * r + 1.0 / 4.0) - 0.5));
        }

        private static void ResampleByArc(
            IReadOnlyList<StrokePoint> pts,
            double step,
            bool includeFirst,
            List<StrokePoint> output)
        {
            // Nothing to resample.
            if (pts.Count == 0)
            {
                return;
            }

            if (includeFirst)
            {
                StrokePoint p = pts[0];
                output.Add(new StrokePoint(p.X, p.Y, 1, p.TimeMs));
            }

            if (pts.Count == 1)
            {
                return;
            }

            double acc = 0.0;
            for (int i = 1; i < pts.Count; i++)
            {
                StrokePoint a = pts[i - 1];
                StrokePoint b = pts[i];
                double seg = a.DistanceTo(b);
                // Skipping zero-length segments keeps d / seg from dividing by zero, and acc
                // carries over unchanged.
                if (seg <= 1e-12)
                {
                    continue;
                }

                // Distance into this segment of the next sample, one full step after the previous
                // one.
                double d = step - acc;
                while (d < seg)
                {
                    StrokePoint q = StrokePoint.Lerp(a, b, d / seg);
                    output.Add(new StrokePoint(q.X, q.Y, 1, q.TimeMs));
                    d += step;
                }

                // acc is how far b lies beyond the last sample, carried into the next segment.
                // Example with step 0.5 and segments 0.3 then 0.4: no sample falls in the first
                // (acc 0.3), the next lands 0.2 into the second, and acc becomes 0.2.
                acc = seg - (d - step);
            }

            // End exactly at the last input point: a sample close to it is
            // replaced, otherwise the point is appended.
            StrokePoint end = pts[pts.Count - 1];
            // The final gap therefore ends up between a quarter step and one and a quarter steps.
            if (output.Count == 0 || output[output.Count - 1].DistanceTo(end) > step * 0.25)
            {
                output.Add(new StrokePoint(end.X, end.Y, 1, end.TimeMs));
            }
            else
            {
                output[output.Count - 1] = new StrokePoint(end.X, end.Y, 1, end.TimeMs);
            }
        }

        /// <summary>
        /// Box-averages the points `passes` times with a window of
        /// 2 * radius + 1, reflecting the ends before every pass.
        /// </summary>
        private static void Smooth(List<StrokePoint> pts, int radius, int passes)
        {
            int n = pts.Count;
            if (n < 3)
            {
                return;
            }

            // Cannot add more padding than there are points to reflect from.
            int pad = Math.Min(radius, n - 1);
            int total = n + 2 * pad;
            var x = new double[total];
            var y = new double[total];
            var nextX = new double[total];
            var nextY = new double[total];
            for (int i = 0; i < n; i++)
            {
                x[pad + i] = pts[i].X;
                y[pad + i] = pts[i].Y;
            }

            int window = 2 * pad + 1;
            for (int pass = 0; pass < passes; pass++)
            {
                // The averaging writes only the middle of the buffer swapped in, never its
                // padding, so the reflection has to be redone before every pass.
                Reflect(x, n, pad);
                Reflect(y, n, pad);

                double sumX = 0.0;
                double sumY = 0.0;
                for (int i = 0; i < window; i++)
                {
                    sumX += x[i];
                    sumY += y[i];
                }

                for (int center = 0; center < n; center++)
                {
                    nextX[pad + center] = sumX / window;
                    nextY[pad + center] = sumY / window;
                    // On the last centre, sliding the window once more would read one element past
                    // the padded array.
                    if (center + 1 < n)
                    {
                        sumX += x[center + window] - x[center];
                        sumY += y[center + window] - y[center];
                    }
                }

                (x, nextX) = (nextX, x);
                (y, nextY) = (nextY, y);
            }

            for (int i = 0; i < n; i++)
            {
                // Only positions are smoothed; each point keeps its time.
                pts[i] = new StrokePoint(x[pad + i], y[pad + i], 1, pts[i].TimeMs);
            }
        }

        /// <summary>
        /// Point reflection of a padded run about each of its ends, `radius`
        /// points out either side, so a drawn end holds its own direction
        /// instead of being pulled back towards its interior.
        /// </summary>
        private static void Reflect(double[] a, int n, int radius)
        {
            double front = a[radius];
            double back = a[radius + n - 1];
            for (int k = 1; k <= radius; k++)
            {
                // Odd reflection about the end value makes the window centred on an end average to
                // exactly that end, so the first and last points never move in any pass.
                a[radius - k] = 2.0 * front - a[radius + k];
                a[radius + n - 1 + k] = 2.0 * back - a[radius + n - 1 - k];
            }
        }

        /// <summary>
        /// Evenly spaces `vertices` into `output`, at most `stepCells` apart
        /// along each edge, including each vertex once.
        /// </summary>
        public static void Densify(
            IReadOnlyList<StrokePoint> vertices,
            double stepCells,
            List<StrokePoint> output)
        {
            output.Clear();
            if (vertices.Count == 0)
            {
                return;
            }

            // Only the first vertex is added here; each edge adds its far end, so every vertex
            // appears once.
            output.Add(vertices[0]);
            for (int i = 1; i < vertices.Count; i++)
            {
                StrokePoint a = vertices[i - 1];
                StrokePoint b = vertices[i];
                double segment = a.DistanceTo(b);
                // The step is floored at 1e-4, so a zero or negative step cannot divide by zero.
                // Example: a 1-cell edge at step 0.3 splits into 4 pieces of 0.25. A zero-length
                // edge still adds one copy of its end.
                int steps = Math.Max(1, (int)Math.Ceiling(segment / Math.Max(stepCells, 1e-4)));
                for (int s = 1; s <= steps; s++)
                {
                    output.Add(StrokePoint.Lerp(a, b, s / (double)steps));
                }
            }
        }

        // ------------------------------------------------------------------
        // Ellipse, star, heart
        // ------------------------------------------------------------------

        /// <summary>
        /// Fits an axis-aligned ellipse around the stroke's centroid and
        /// bounding box, and returns false for a stroke that wanders off it.
        /// </summary>
        private static bool TryEllipse(
            IReadOnlyList<StrokePoint> input,
            double length,
            List<StrokePoint> output)
        {
            // The centroid is weighted by segment length, so a stretch drawn with many closely
            // spaced points does not pull it.
            double cx = 0.0;
            double cy = 0.0;
            double total = 0.0;
            for (int i = 1; i < input.Count; i++)
            {
                double seg = input[i - 1].DistanceTo(input[i]);
                cx += 0.5 * (input[i - 1].X + input[i].X) * seg;
                cy += 0.5 * (input[i - 1].Y + input[i].Y) * seg;
                total += seg;
            }

            if (total <= 1e-9)
            {
                return false;
            }

            cx /= total;
            cy /= total;

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (StrokePoint p in input)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }

            double rx = (maxX - minX) / 2.0;
            double ry = (maxY - minY) / 2.0;
            // A flat box would divide by zero in the normalisation below.
            if (rx < 1e-6 || ry < 1e-6)
            {
                return false;
            }

            double sum = 0.0;
            double sumSq = 0.0;
            int n = 0;
            foreach (StrokePoint p in input)
            {
                double dx = (p.X - cx) / rx;
                double dy = (p.Y - cy) / ry;
                double norm = Math.Sqrt(dx * dx + dy * dy);
                sum += norm;
                sumSq += norm * norm;
                n++;
            }

            double normMean = sum / n;
            double normDev = Math.Sqrt(Math.Max(0.0, sumSq / n - normMean * normMean));

            // Coefficient of variation of the normalised radius. Points on the fitted ellipse give
            // 1 with no spread, and the spread may be at most 11% of the mean.
            if (normDev / Math.Max(normMean, 1e-9) > 0.11)
            {
                return false;
            }

            var simplified = new List<StrokePoint>();
            StrokeStabilizer.Simplify(input, LineSagitta * length, simplified);
            if (simplified.Count <= 6)
            {
                // Too few vertices after simplification: a polygon rather
                // than a round shape.
                return false;
            }

            // A stroke this close to a circle is meant as a circle, so do not
            // stretch it into an ellipse through a small axis ratio mistake.
            if (Math.Min(rx, ry) / Math.Max(rx, ry) > 0.86)
            {
                // Example: radii 1.0 and 0.9 give a ratio of 0.9, and both become 0.95.
                rx = ry = (rx + ry) / 2.0;
            }

            // Start angle points at the first point of the stroke.
            StrokePoint start = input[0];
            // The angle is taken in the normalised frame, so it is the ellipse parameter rather
            // than the geometric angle of the start point.
            double phase = Math.Atan2((start.Y - cy) / ry, (start.X - cx) / rx);

            // 96 segments give 97 points, the last landing on the first at 2π. Times step by one
            // per point from the start's time.
            const int segments = 96;
            for (int i = 0; i <= segments; i++)
            {
                double angle = phase + i * (2.0 * Math.PI) / segments;
                output.Add(new StrokePoint(
                    cx + Math.Cos(angle) * rx,
                    cy + Math.Sin(angle) * ry,
                    1,
                    start.TimeMs + i));
            }

            return true;
        }

        /// <summary>
        /// A star of four to eight arms: the corners' distances from their
        /// centroid have to alternate between an outer and an inner ring, and
        /// every corner has to turn by at least WeakCornerTurnDeg.
        /// </summary>
        private static bool TryStar(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            double length,
            List<int> cornerIndices,
            List<StrokePoint> output)
        {
            int cornerCount = cornerIndices.Count;
            // An even count of 8 to 16 corners, that is four to eight arms.
            if (cornerCount < 8 || cornerCount > 16 || cornerCount % 2 != 0)
            {
                return false;
            }

            double cx = 0.0;
            double cy = 0.0;
            foreach (int index in cornerIndices)
            {
                cx += input[index].X;
                cy += input[index].Y;
            }

            cx /= cornerCount;
            cy /= cornerCount;

            var radii = new double[cornerCount];
            for (int i = 0; i < cornerCount; i++)
            {
                StrokePoint p = input[cornerIndices[i]];
                radii[i] = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            }

            // The two rings: the larger radii alternate with the smaller ones.
            bool outerFirst = radii[0] > radii[1];
            double outer = 0.0;
            double inner = 0.0;
            for (int i = 0; i < cornerCount; i++)
            {
                bool isOuter = (i % 2 == 0) == outerFirst;
                double before = radii[(i + cornerCount - 1) % cornerCount];
                double after = radii[(i + 1) % cornerCount];
                // The comparisons are strict and cyclic: an outer corner must exceed both
                // neighbours and an inner one fall below both, so any tie rejects.
                if ((isOuter && (radii[i] <= before || radii[i] <= after))
                    || (!isOuter && (radii[i] >= before || radii[i] >= after)))
                {
                    return false;
                }

                if (isOuter)
                {
                    outer += radii[i];
                }
                else
                {
                    inner += radii[i];
                }
            }

            int halfCorners = cornerCount / 2;
            double outerRadius = outer / halfCorners;
            double innerRadius = inner / halfCorners;
            // The inner-to-outer ratio has to lie between 0.15 and 0.8.
            if (outerRadius <= 1e-6 || innerRadius / outerRadius > 0.8
                || innerRadius / outerRadius < MinPathLengthCells)
            {
                // The rings are too alike, or the inner one too small, for a
                // star worth drawing.
                return false;
            }

            // Every corner must turn sharply enough over the corner window.
            double inset = CornerWindow * length;
            for (int i = 0; i < cornerCount; i++)
            {
                // Measured over the longer CornerWindow on the closed path, so windows near the
                // seam wrap around.
                double turn = LocalTurnDeg(
                    input, arc, cornerIndices[i], inset, closed: true);
                if (turn < WeakCornerTurnDeg)
                {
                    return false;
                }
            }

            // Direction from the centre to the first outer corner.
            double dy = input[cornerIndices[outerFirst ? 0 : 1]].Y - cy;
            double dx = input[cornerIndices[outerFirst ? 0 : 1]].X - cx;
            double phase = Math.Atan2(dy, dx);

            // Direction of traversal follows the drawn stroke.
            int sign = SignedArea(Corners(input, cornerIndices)) >= 0.0 ? 1 : -1;
            double t0 = input[cornerIndices[0]].TimeMs;
            var vertices = new List<StrokePoint>(cornerCount);
            for (int i = 0; i < cornerCount; i++)
            {
                // Corners are spaced π / halfCorners apart, so a five-armed star steps 36 degrees.
                // Even indices take the outer radius, and phase comes from an outer corner, so the
                // outer ring lands on the drawn outer points.
                double angle = phase + sign * i * Math.PI / halfCorners;
                double radius = (i % 2 == 0) ? outerRadius : innerRadius;
                vertices.Add(new StrokePoint(
                    cx + Math.Cos(angle) * radius,
                    cy + Math.Sin(angle) * radius,
                    1,
                    t0 + i));
            }

            Emit(vertices, close: true, output);
            return true;
        }

        private static List<StrokePoint> Corners(
            IReadOnlyList<StrokePoint> input,
            List<int> indices)
        {
            var result = new List<StrokePoint>(indices.Count);
            foreach (int index in indices)
            {
                result.Add(input[index]);
            }
            return result;
        }

        private static bool TryHeart(
            IReadOnlyList<StrokePoint> input,
            double[] arc,
            double length,
            List<int> cornerIndices,
            List<StrokePoint> output)
        {
            if (cornerIndices.Count < 3 || cornerIndices.Count > 12)
            {
                return false;
            }

            int sign = SignedArea(Corners(input, cornerIndices)) >= 0.0 ? 1 : -1;
            double window = CornerWindow * length;

            int dipIndex = -1;
            int lobeIndex = -1;
            double dipTurn = 0.0;
            double lobeTurn = 0.0;
            int significant = 0;
            // Only corners passing the strong rule count. The sharpest one turning the same way as
            // the outline becomes lobeIndex and the sharpest turning against it dipIndex. A zero
            // cross product counts as turning against.
            foreach (int index in cornerIndices)
            {
                if (!IsCorner(
                    input, arc, index, length, CornerTurnDeg, closed: true,
                    concentration: CornerConcentration))
                    continue;
                double turn = LocalTurnDeg(input, arc, index, window, true);
                significant++;

                if (Math.Sign(SignedTurn(input, arc, index, window, true)) == sign)
                {
                    if (turn > lobeTurn)
                    {
                        lobeTurn = turn;
                        lobeIndex = index;
                    }
                }
                else if (turn > dipTurn)
                {
                    dipTurn = turn;
                    dipIndex = index;
                }
            }

            // Needs one corner of each kind, and no more than three strong corners in all.
            if (dipIndex < 0 || lobeIndex < 0 || significant > 3)
            {
                return false;
            }

            StrokePoint dip = input[dipIndex];
            StrokePoint lobeA = input[lobeIndex];
            double jx = dip.X - lobeA.X;
            double jy = dip.Y - lobeA.Y;
            double len = Math.Sqrt(jx * jx + jy * jy);
            // Example: a 10-cell outline needs the two corners at least 0.8 cells apart, a quarter
            // of the diameter of a circle with that perimeter.
            if (len < 0.25 * length / Math.PI)
            {
                return false;
            }

            double ux = jx / len;
            double uy = jy / len;
            double nx = -uy;
            double ny = ux;
            double minA = double.MaxValue;
            double maxA = double.MinValue;
            double minN = double.MaxValue;
            double maxN = double.MinValue;
            foreach (StrokePoint p in input)
            {
                // a is measured across the corner-to-corner axis and t along it, both from lobeA.
                double a = (p.X - lobeA.X) * nx + (p.Y - lobeA.Y) * ny;
                double t = (p.X - lobeA.X) * ux + (p.Y - lobeA.Y) * uy;
                minN = Math.Min(minN, a);
                maxN = Math.Max(maxN, a);
                minA = Math.Min(minA, t);
                maxA = Math.Max(maxA, t);
            }

            double outerWidth = maxN - minN;
            double outerHeight = maxA - minA;
            // In the frame of that axis the outline has to be between 0.4 and 2.2 times as wide as
            // it is long.
            if (outerWidth < 0.4 * outerHeight || outerWidth > 2.2 * outerHeight)
            {
                return false;
            }

            // The corner-to-corner distance has to be between 0.55 and 0.97 of the outline's
            // length along the axis.
            if (len > 0.97 * outerHeight || len < 0.55 * outerHeight)
            {
                return false;
            }

            double t0 = input[cornerIndices[0]].TimeMs;
            StrokePoint Param(double t, double phase)
            {
                double sin = Math.Sin(t);
                // The classic heart curve spans 32 across and about 29 along, from -17 at t = π to
                // near 12. Adding 17 puts the tip at zero, on lobeA, and the two scales map the
                // curve onto the measured box. At t = 0 the notch sits 22 / 29, about 0.76, of the
                // height along the axis.
                double y = 16.0 * sin * sin * sin;
                double z = 13.0 * Math.Cos(t)
                    - 5.0 * Math.Cos(2.0 * t)
                    - 2.0 * Math.Cos(3.0 * t)
                    - Math.Cos(4.0 * t) + 17.0;
                double scale = outerHeight / 29.0;
                double axis = outerWidth / 32.0;
                // Centres the curve across the axis on the middle of the outline's extent, not on
                // the corner.
                double across = (minN + maxN) / 2.0;
                double w = z * scale;
                double h = across + y * axis;
                return new StrokePoint(
                    lobeA.X + ux * w + nx * h,
                    lobeA.Y + uy * w + ny * h,
                    1,
                    t0 + phase);
            }

            const int segments = 120;
            for (int i = 0; i <= segments; i++)
            {
                // sign makes the curve run the way the outline was drawn. 120 segments give 121
                // points, the last repeating the first.
                double t = sign * i * (2.0 * Math.PI) / segments;
                output.Add(Param(t, i));
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Rectangle, polygon
        // ------------------------------------------------------------------

        private static bool IsRectangular(List<StrokePoint> corners)
        {
            for (int i = 0; i < 4; i++)
            {
                StrokePoint p = corners[(i + 3) % 4];
                StrokePoint c = corners[i];
                StrokePoint n = corners[(i + 1) % 4];
                double ax = p.X - c.X;
                double ay = p.Y - c.Y;
                double bx = n.X - c.X;
                double by = n.Y - c.Y;
                double magA = Math.Sqrt(ax * ax + ay * ay);
                double magB = Math.Sqrt(bx * bx + by * by);
                if (magA < 1e-9 || magB < 1e-9)
                {
                    return false;
                }

                double cos = (ax * bx + ay * by) / (magA * magB);
                cos = Math.Clamp(cos, -1.0, 1.0);
                double angle = Math.Acos(cos) * 180.0 / Math.PI;
                // Each interior angle has to be within 28 degrees of a right angle.
                if (angle < 62.0 || angle > 118.0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void EmitRectangle(
            List<StrokePoint> corners,
            List<StrokePoint> output)
        {
            double best = -1.0;
            double ux = 1.0;
            double uy = 0.0;
            for (int i = 0; i < 4; i++)
            {
                StrokePoint a = corners[i];
                StrokePoint b = corners[(i + 1) % 4];
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                double mag = Math.Sqrt(ex * ex + ey * ey);
                if (mag > best)
                {
                    best = mag;
                    ux = ex / mag;
                    uy = ey / mag;
                }
            }

            // Snap the side direction to the nearest 90 degree grid only when
            // it is already within six degrees of it: a rectangle drawn at an
            // arbitrary angle keeps the angle it was drawn at.
            double angle = Math.Atan2(uy, ux);
            double grid = Math.Round(angle / (Math.PI / 2.0)) * (Math.PI / 2.0);
            // Example: a longest side at 4 degrees becomes horizontal, while one at 10 degrees
            // keeps its tilt.
            if (Math.Abs(angle - grid) < 6.0 * Math.PI / 180.0)
            {
                ux = Math.Cos(grid);
                uy = Math.Sin(grid);
            }

            double vx = -uy;
            double vy = ux;
            double minU = double.MaxValue;
            double maxU = double.MinValue;
            double minV = double.MaxValue;
            double maxV = double.MinValue;
            // Corners are projected on the snapped axes and the bounding box in that frame is
            // emitted, so the result encloses all four drawn corners. The corner order is fixed by
            // that frame, not by the drawing direction.
            foreach (StrokePoint p in corners)
            {
                double u = p.X * ux + p.Y * uy;
                double v = p.X * vx + p.Y * vy;
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }

            // All four corners share the first corner's time.
            double t0 = corners[0].TimeMs;
            StrokePoint Corner(double u, double v) =>
                new StrokePoint(u * ux + v * vx, u * uy + v * vy, 1, t0);

            Emit(
                new List<StrokePoint>
                {
                    Corner(minU, minV),
                    Corner(maxU, minV),
                    Corner(maxU, maxV),
                    Corner(minU, maxV),
                },
                close: true,
                output);
        }

        /// <summary>
        /// Writes `vertices` into `output`, repeating the first one at the end
        /// when the shape is closed.
        /// </summary>
        private static void Emit(
            List<StrokePoint> vertices,
            bool close,
            List<StrokePoint> output)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                StrokePoint p = vertices[i];
                output.Add(new StrokePoint(p.X, p.Y, 1, p.TimeMs));
            }

            // The closing point carries the last vertex's time, so an outline whose vertex times
            // rise does not step back in time at its end.
            if (close && vertices.Count > 0)
            {
                StrokePoint first = vertices[0];
                output.Add(new StrokePoint(
                    first.X,
                    first.Y,
                    1,
                    vertices[vertices.Count - 1].TimeMs));
            }
        }

    }
}
