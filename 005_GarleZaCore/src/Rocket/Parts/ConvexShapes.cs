using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>Convex optimization for part outlines: detecting outlines that are already convex and splitting the rest into convex pieces.</summary>
public static class ConvexShapes
{
    // A vertex this flat against the chord joining its neighbours is a straight point, not a corner.
    private const double StraightTolerance = 1e-9;

    /// <summary>
    /// Point tolerances are compared against squared distances scaled by the outline size squared.
    /// This makes the test effectively 1e-6 of the outline's size.
    /// </summary>
    private const double SamePointTolerance = 1e-6;

    // When the concave pockets of an outline cover no more than this fraction of its squared size, the hull stands for the outline.
    internal const double SliverTolerance = 5e-4;

    // A concave corner this shallow off the cut it would split off is smoothed away before splitting.
    private const double CutOffLineTolerance = 2.5e-3;

    /// <summary>Detects whether an outline is already convex, or nearly so.</summary>
    /// <param name="points">The outline, in order around it.</param>
    public static bool IsConvex(IReadOnlyList<Vec2D> points)
    {
        if (points.Count < 3)
            return false;
        int turn = 0;
        double scale = Scale(points);
        for (int i = 0; i < points.Count; i++)
        {
            double c = Cross(points[i], points[(i + 1) % points.Count], points[(i + 2) % points.Count]);
            // The cross product grows with length squared, so the tolerance is multiplied by the
            // squared size. This keeps the test independent of the outline's dimensions.
            if (Math.Abs(c) <= StraightTolerance * scale)
                continue; // a straight point: it cuts nothing and turns no way
            int side = Math.Sign(c);
            if (turn == 0)
            turn = side;
            else if (side != turn)
                return false;
        }
        // All-straight outlines (turn stays 0) are degenerate. A star such as a pentagram turns
        // one way at every vertex yet crosses itself, so the crossing test is still needed.
        return turn != 0 && !SelfCrossing(points);
    }

    /// <summary>Splits an outline into convex pieces that share their common edges.</summary>
    /// <param name="outline">The outline, in part-local metres.</param>
    /// <returns>A single outline when it is already convex, otherwise the convex pieces, or the hull when no usable split exists; empty when the outline is degenerate.</returns>
    public static IReadOnlyList<IReadOnlyList<Vec2D>> Split(IReadOnlyList<Vec2D> outline)
    {
        if (outline.Count < 3)
            return Array.Empty<IReadOnlyList<Vec2D>>();
        if (IsConvex(outline))
            return new[] { outline };
        var ring = Cleaned(outline);
        double scale = Scale(outline);
        if (ring.Count < 3)
            return Array.Empty<IReadOnlyList<Vec2D>>();
        var hull = Hull(ring);
        // A hull with near-zero area means the points lie on a line, so no piece can be formed.
        if (hull.Count < 3 || Math.Abs(SignedArea(hull)) <= StraightTolerance * scale)
            return Array.Empty<IReadOnlyList<Vec2D>>();
        // A self-crossing outline has no consistent inside, so its hull is used in its place.
        if (SelfCrossing(ring))
            return new[] { hull };
        // The sliver test, ear clipping and Merge all treat a positive cross product as a convex
        // corner. For that to hold, the ring must run counter-clockwise.
        if (SignedArea(ring) < 0.0)
            ring.Reverse();
        if (IsConvex(ring))
            return new[] { ring };
        // Pockets that together are no bigger than a sliver are left to the hull.
        if (Math.Abs(SignedArea(hull)) - SignedArea(ring) <= SliverTolerance * scale)
            return new[] { hull };
        // Concave corners that stray only slightly from a straight line are smoothed away first.
        var simplified = Simplified(ring, CutOffLineTolerance * Math.Sqrt(scale));
        // The offLine distance is 2.5e-3 of the outline's size; for a 2 m outline that is 5 mm.
        // The smoothed ring is adopted only if it still has area and does not cross itself.
        if (simplified.Count >= 3 && SignedArea(simplified) > StraightTolerance * scale
            && !SelfCrossing(simplified))
        {
            ring = simplified;
            if (IsConvex(ring))
                return new[] { ring };
        }
        var pieces = Triangles(ring);
        // Ear clipping found no usable triangulation, so the hull stands in for the outline.
        if (pieces.Count == 0)
            return new[] { hull };
        Merge(pieces);
        return pieces;
    }

    // Polls the three vertices: positive turning left, negative turning right.
    private static double Cross(Vec2D a, Vec2D b, Vec2D c) => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);

    private static double Scale(IReadOnlyList<Vec2D> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }
        double size = Math.Max(maxX - minX, maxY - minY);
        // The Epsilon floor keeps the tolerances positive for an outline whose points all
        // coincide.
        return Math.Max(size * size, double.Epsilon);
    }

    // Shoelace area of the ring: positive counter-clockwise, negative clockwise.
    private static double SignedArea(IReadOnlyList<Vec2D> points)
    {
        double area = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2.0;
    }

    // Ramer-Douglas-Peucker over the closed ring, measuring each vertex's distance to the segment between the span's ends.
    private static List<Vec2D> Simplified(List<Vec2D> ring, double offLine)
    {
        int count = ring.Count;
        // A triangle has no vertex to drop, and a non-positive distance would keep every vertex
        // anyway.
        if (count <= 3 || offLine <= 0.0)
            return ring;
        // Anchored at the lowest, then leftmost, vertex, which is always on the hull.
        int first = 0;
        for (int i = 1; i < count; i++)
            if (ring[i].Y < ring[first].Y || (ring[i].Y == ring[first].Y && ring[i].X < ring[first].X))
                first = i;
        if (first != 0)
        {
            var rotated = new List<Vec2D>(count);
            for (int i = 0; i < count; i++)
                rotated.Add(ring[(first + i) % count]);
            ring = rotated;
        }
        // The vertex farthest from the anchor splits the ring into its two starting spans.
        int far = 0;
        double best = -1.0;
        for (int i = 1; i < count; i++)
        {
            double d = (ring[i] - ring[0]).LengthSquared;
            if (d > best)
            {
                best = d;
                far = i;
            }
        }
        var kept = new bool[count];
        kept[0] = true;
        kept[far] = true;
        var todo = new Stack<(int From, int To)>();
        todo.Push((0, far));
        // The end index `count` wraps to vertex 0 through `b % count`, so this span closes the
        // ring.
        todo.Push((far, count));
        while (todo.Count > 0)
        {
            var (a, b) = todo.Pop();
            var start = ring[a];
            var end = ring[b % count];
            int worst = -1;
            // A vertex is kept only when it lies strictly farther than offLine from its span's
            // chord.
            double worstDistance = offLine;
            for (int i = a + 1; i < b; i++)
            {
                double d = DistanceToSegment(ring[i], start, end);
                if (d > worstDistance)
                {
                    worstDistance = d;
                    worst = i;
                }
            }
            if (worst >= 0)
            {
                kept[worst] = true;
                todo.Push((a, worst));
                todo.Push((worst, b));
            }
        }
        var smooth = new List<Vec2D>(count);
        for (int i = 0; i < count; i++)
            if (kept[i])
                smooth.Add(ring[i]);
        return smooth;
    }

    private static double DistanceToSegment(Vec2D p, Vec2D a, Vec2D b)
    {
        var d = b - a;
        double lengthSquared = d.LengthSquared;
        if (lengthSquared <= 0.0)
            return (p - a).Length;
        // Clamping t keeps the nearest point on the segment rather than on its infinite line.
        double t = Math.Clamp(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / lengthSquared, 0.0, 1.0);
        var onIt = new Vec2D(a.X + d.X * t, a.Y + d.Y * t);
        return (p - onIt).Length;
    }

    // Coincident vertices are dropped, then straight points.
    private static List<Vec2D> Cleaned(IReadOnlyList<Vec2D> outline)
    {
        double scale = Scale(outline);
        var ring = new List<Vec2D>(outline.Count);
        foreach (var p in outline)
        {
            if (ring.Count > 0 && (ring[^1] - p).LengthSquared <= SamePointTolerance * SamePointTolerance * scale)
                continue;
            ring.Add(p);
        }
        // This drops a trailing vertex that repeats the first one, which is how a closed outline
        // is often given.
        while (ring.Count > 1 && (ring[0] - ring[^1]).LengthSquared <= SamePointTolerance * SamePointTolerance * scale)
            ring.RemoveAt(ring.Count - 1);
        // Removing a vertex the poll counts as straight changes which of its neighbours sit in that span, so this runs until nothing qualifies rather than once.
        bool removed = true;
        // Removal stops at three vertices, so a triangle survives even when it is flat.
        while (removed && ring.Count > 3)
        {
            removed = false;
            for (int i = 0; i < ring.Count; i++)
            {
                if (Math.Abs(Cross(ring[(i + ring.Count - 1) % ring.Count], ring[i], ring[(i + 1) % ring.Count])) > StraightTolerance * scale)
                    continue;
                ring.RemoveAt(i);
                removed = true;
                break;
            }
        }
        return ring;
    }

    // Only proper crossings between edges that do not share a vertex: an edge always touches the two either side of it, so testing those would report every ordinary corner as a crossing.
    private static bool SelfCrossing(IReadOnlyList<Vec2D> points)
    {
        int count = points.Count;
        for (int i = 0; i < count; i++)
        {
            for (int j = i + 2; j < count; j++)
            {
                if (i == 0 && j == count - 1)
                    continue;
                if (ProperlyCross(points[i], points[(i + 1) % count], points[j], points[(j + 1) % count]))
                    return true;
            }
        }
        return false;
    }

    private static bool ProperlyCross(Vec2D a, Vec2D b, Vec2D c, Vec2D d)
    {
        double ab = Cross(a, b, c) * Cross(a, b, d);
        double cd = Cross(c, d, a) * Cross(c, d, b);
        return ab < 0.0 && cd < 0.0;
    }

    // Ear clipping: repeatedly cuts off a corner no other vertex sits inside, taking the first one found.
    private static List<List<Vec2D>> Triangles(List<Vec2D> points)
    {
        double scale = Scale(points);
        var ring = new List<Vec2D>(points);
        var pieces = new List<List<Vec2D>>(points.Count - 2);
        // Each successful pass removes one vertex. The quadratic bound stops the loop if passes
        // somehow keep failing to shrink the ring.
        int patience = points.Count * points.Count + 8;
        while (ring.Count > 3 && patience-- > 0)
        {
            bool cut = false;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[(i + ring.Count - 1) % ring.Count];
                var b = ring[i];
                var c = ring[(i + 1) % ring.Count];
                double twist = Cross(a, b, c);
                if (twist <= StraightTolerance * scale)
                {
                    // A reflex or flat corner is no ear.
                    if (Math.Abs(twist) <= StraightTolerance * scale)
                    {
                        // A flat corner adds no area, so its vertex is dropped outright.
                        ring.RemoveAt(i);
                        cut = true;
                        break;
                    }
                    continue;
                }
                bool blocked = false;
                for (int k = 0; k < ring.Count && !blocked; k++)
                {
                    var p = ring[k];
                    // Positions equal to the ear's own corners are skipped by value, so duplicated
                    // points do not block an ear.
                    if (p.Equals(a) || p.Equals(b) || p.Equals(c))
                        continue;
                    // A point on an ear's edge counts as inside (>= 0). Cutting that ear would
                    // leave the point sitting on a cut.
                    blocked = Cross(a, b, p) >= 0.0 && Cross(b, c, p) >= 0.0 && Cross(c, a, p) >= 0.0;
                }
                if (blocked)
                    continue;
                pieces.Add(new List<Vec2D> { a, b, c });
                ring.RemoveAt(i);
                cut = true;
                break;
            }
            if (!cut)
                return new List<List<Vec2D>>(); // not a loop at all: let the hull stand
        }
        // The final triangle is kept only if it has area.
        if (ring.Count == 3 && Math.Abs(Cross(ring[0], ring[1], ring[2])) > StraightTolerance * scale)
            pieces.Add(ring);
        return pieces;
    }

    // Joins pieces that share an exact edge whenever the joined outline stays convex, until no pair joins.
    private static void Merge(List<List<Vec2D>> pieces)
    {
        bool merged = true;
        while (merged)
        {
            merged = false;
            for (int i = 0; i < pieces.Count && !merged; i++)
            {
                for (int j = i + 1; j < pieces.Count && !merged; j++)
                {
                    var joined = Joined(pieces[i], pieces[j]);
                    if (joined is null)
                        continue;
                    pieces[i] = joined;
                    pieces.RemoveAt(j);
                    merged = true;
                }
            }
        }
    }

    private static List<Vec2D>? Joined(List<Vec2D> a, List<Vec2D> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            var d = a[i];
            var e = a[(i + 1) % a.Count];
            for (int j = 0; j < b.Count; j++)
            {
                // Both pieces run counter-clockwise, so a shared edge d→e in one appears as e→d in
                // the other.
                if (!b[j].Equals(e) || !b[(j + 1) % b.Count].Equals(d))
                    continue;
                var ring = new List<Vec2D>(a.Count + b.Count - 2);
                // The joined ring walks a from e round to d, then continues with b's vertices
                // other than its copies of e and d.
                for (int k = 1; k <= a.Count; k++)
                    ring.Add(a[(i + k) % a.Count]);
                for (int k = 2; k < b.Count; k++)
                    ring.Add(b[(j + k) % b.Count]);
                var melded = Cleaned(ring);
                return melded.Count >= 3 && IsConvex(melded) ? melded : null;
            }
        }
        return null;
    }

    // Andrew's monotone chain, counter-clockwise, collinear points dropped.
    private static List<Vec2D> Hull(List<Vec2D> points)
    {
        var sorted = new List<Vec2D>(points);
        sorted.Sort((p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
        var hull = new List<Vec2D>(sorted.Count + 1);
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            foreach (var p in sorted)
            {
                // Using <= 0 also pops collinear points, so the hull keeps only true corners.
                while (hull.Count >= start + 2
                    && Cross(hull[^2], hull[^1], p) <= 0.0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The last point of each chain starts the next chain, so it is dropped to avoid a
            // duplicate.
            hull.RemoveAt(hull.Count - 1);
            sorted.Reverse();
        }
        return hull;
    }
}
