namespace GarleZa.Core.Maths;

internal static partial class CircleHalfPlaneClip
{
    /// <summary>Room for the boundary pieces: each plane adds at most three to the circle's one.</summary>
    private const int MaximumEdges = 4 + 3 * MaximumPlanes;

    /// <summary>
    /// A piece of the clipped boundary, counter-clockwise: a straight segment, or an arc of the
    /// circle from <c>FromAngle</c> sweeping <c>Sweep</c> radians.
    /// </summary>
    private readonly record struct Edge(Vec2D From, Vec2D To, bool Arc, double FromAngle, double Sweep);

    /// <summary>
    /// Area, centroid and polar second moment (about the centroid) of the part of the disc of
    /// <paramref name="radius"/> centred on the origin that lies inside every plane.
    /// </summary>
    internal static (double Area, Vec2D Centroid, double SecondMoment) Measure(double radius, ReadOnlySpan<Plane> planes)
    {
        if (planes.Length > MaximumPlanes)
            throw new ArgumentException("Too many clipping planes.", nameof(planes));
        if (!(radius > 0.0))
            return default;
        Span<Edge> current = stackalloc Edge[MaximumEdges];
        Span<Edge> next = stackalloc Edge[MaximumEdges];
        Span<Edge> pieces = stackalloc Edge[MaximumEdges];
        var start = new Vec2D(radius, 0.0);
        current[0] = new Edge(start, start, true, 0.0, Math.Tau);
        int count = 1;
        foreach (Plane plane in planes)
        {
            count = Clip(current[..count], pieces, next, plane, radius);
            if (count == 0)
                return default;
            Span<Edge> swap = current;
            current = next;
            next = swap;
        }

        // Each piece adds the moments of the triangle or sector it spans with the origin.
        double area = 0.0, firstX = 0.0, firstY = 0.0, polar = 0.0;
        foreach (Edge edge in current[..count])
        {
            if (edge.Arc)
            {
                double end = edge.FromAngle + edge.Sweep;
                double r2 = radius * radius;
                area += r2 * edge.Sweep / 2.0;
                firstX += r2 * radius / 3.0 * (Math.Sin(end) - Math.Sin(edge.FromAngle));
                firstY -= r2 * radius / 3.0 * (Math.Cos(end) - Math.Cos(edge.FromAngle));
                polar += r2 * r2 * edge.Sweep / 4.0;
            }
            else
            {
                Vec2D p = edge.From, q = edge.To;
                double cross = p.Cross(q);
                area += cross / 2.0;
                firstX += (p.X + q.X) * cross / 6.0;
                firstY += (p.Y + q.Y) * cross / 6.0;
                polar += cross * (p.LengthSquared + p.Dot(q) + q.LengthSquared) / 12.0;
            }
        }

        if (!(area > 0.0))
            return default;
        var centroid = new Vec2D(firstX / area, firstY / area);
        return (area, centroid, Math.Max(0.0, polar - area * centroid.LengthSquared));
    }

    /// <summary>
    /// Cuts the boundary at the plane's line, keeps the pieces inside, and closes the gap the
    /// outside pieces leave with a segment along the line. Returns the new piece count.
    /// </summary>
    private static int Clip(ReadOnlySpan<Edge> input, Span<Edge> pieces, Span<Edge> output, Plane plane, double radius)
    {
        int count = 0;
        foreach (Edge edge in input)
        {
            if (!edge.Arc)
            {
                double from = plane.Distance(edge.From), to = plane.Distance(edge.To);
                if ((from < 0.0 && to > 0.0) || (from > 0.0 && to < 0.0))
                {
                    Vec2D cut = edge.From + (edge.To - edge.From) * (from / (from - to));
                    pieces[count++] = edge with { To = cut };
                    pieces[count++] = edge with { From = cut };
                }
                else
                {
                    pieces[count++] = edge;
                }
                continue;
            }

            // The line meets the circle at two angles when it passes closer than the radius.
            double split1 = double.NaN, split2 = double.NaN;
            if (Math.Abs(plane.Offset) < radius)
            {
                double half = Math.Sqrt(radius * radius - plane.Offset * plane.Offset);
                Vec2D foot = plane.Normal * -plane.Offset;
                Vec2D along = new Vec2D(-plane.Normal.Y, plane.Normal.X) * half;
                split1 = Relative(foot + along, edge.FromAngle, edge.Sweep);
                split2 = Relative(foot - along, edge.FromAngle, edge.Sweep);
                if (split2 < split1)
                    (split1, split2) = (split2, split1);
            }

            double last = 0.0;
            if (!double.IsNaN(split1))
            {
                pieces[count++] = ArcPiece(radius, edge.FromAngle, split1);
                last = split1;
            }
            if (!double.IsNaN(split2))
            {
                pieces[count++] = ArcPiece(radius, edge.FromAngle + last, split2 - last);
                last = split2;
            }
            pieces[count++] = last == 0.0 ? edge : ArcPiece(radius, edge.FromAngle + last, edge.Sweep - last);
        }

        int firstInside = -1;
        for (int i = 0; i < count && firstInside < 0; i++)
        {
            if (Inside(pieces[i], plane, radius) && !Inside(pieces[(i + count - 1) % count], plane, radius))
                firstInside = i;
        }
        if (firstInside < 0)
        {
            // Nothing was cut away (or nothing is left).
            if (!Inside(pieces[0], plane, radius))
                return 0;
            pieces[..count].CopyTo(output);
            return count;
        }

        int kept = 0;
        Vec2D? gapStart = null;
        for (int k = 0; k < count; k++)
        {
            Edge piece = pieces[(firstInside + k) % count];
            if (Inside(piece, plane, radius))
            {
                if (gapStart is { } from)
                    output[kept++] = new Edge(from, piece.From, false, 0.0, 0.0);
                gapStart = null;
                output[kept++] = piece;
            }
            else
            {
                gapStart ??= pieces[(firstInside + k + count - 1) % count].To;
            }
        }
        if (gapStart is { } tail)
            output[kept++] = new Edge(tail, pieces[firstInside].From, false, 0.0, 0.0);
        return kept;
    }

    /// <summary>Where along the arc a point on the circle lies, or NaN when it is not strictly inside the arc.</summary>
    private static double Relative(Vec2D point, double fromAngle, double sweep)
    {
        double relative = PositiveAngle(Math.Atan2(point.Y, point.X) - fromAngle);
        return relative > 0.0 && relative < sweep ? relative : double.NaN;
    }

    private static Edge ArcPiece(double radius, double fromAngle, double sweep)
    {
        double end = fromAngle + sweep;
        return new Edge(
            new Vec2D(radius * Math.Cos(fromAngle), radius * Math.Sin(fromAngle)),
            new Vec2D(radius * Math.Cos(end), radius * Math.Sin(end)),
            true, fromAngle, sweep);
    }

    /// <summary>A piece is inside when its midpoint is: after the cuts no piece crosses the line.</summary>
    private static bool Inside(Edge edge, Plane plane, double radius)
    {
        Vec2D middle = edge.Arc
            ? new Vec2D(radius * Math.Cos(edge.FromAngle + edge.Sweep / 2.0), radius * Math.Sin(edge.FromAngle + edge.Sweep / 2.0))
            : (edge.From + edge.To) / 2.0;
        return plane.Distance(middle) >= 0.0;
    }
}
