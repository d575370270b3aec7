namespace GarleZa.Core.Maths;

/// <summary>The camera-centre distance span (metres) an emitter's additions can occupy inside the viewport.</summary>
public readonly record struct RadialViewportRange(double Min, double Max)
{
    /// <summary>Whether an emitter reaching this range can place anything in the annulus [<paramref name="innerRadius"/>, <paramref name="outerRadius"/>].</summary>
    public bool Overlaps(double innerRadius, double outerRadius) =>
        outerRadius >= 0.0 && innerRadius <= outerRadius && Max >= System.Math.Max(0.0, innerRadius) && Min <= outerRadius;

    /// <summary>The convex viewport's exact centre-distance span: 0 for a centre inside it (or its edge), else the distance to its nearest edge point; the farthest corner for a rectangle.</summary>
    public static RadialViewportRange FromConvexPolygon(Vec2D centre, System.ReadOnlySpan<Vec2D> polygon)
    {
        if (polygon.Length < 3)
        {
            // Fewer than three vertices give an inverted empty range that Overlaps always rejects.
            return new RadialViewportRange(double.PositiveInfinity, double.NegativeInfinity);
        }

        var inside = false;
        var nearestSquared = double.PositiveInfinity;
        var farthestSquared = 0.0;
        // Starting from the last vertex makes the first edge close the polygon.
        var previous = polygon[^1];
        foreach (var current in polygon)
        {
            var cornerDX = current.X - centre.X;
            var cornerDY = current.Y - centre.Y;
            farthestSquared = System.Math.Max(farthestSquared, cornerDX * cornerDX + cornerDY * cornerDY);

            // Ray-crossing parity test; exact-edge points may count either way, and an edge is at distance zero regardless.
            if ((current.Y > centre.Y) != (previous.Y > centre.Y) &&
                centre.X < current.X + ((centre.Y - current.Y) * (previous.X - current.X) / (previous.Y - current.Y)))
            {
                // The Y-straddle test short-circuits first, so the division above never sees equal
                // previous.Y and current.Y.
                inside = !inside;
            }

            var edgeX = current.X - previous.X;
            var edgeY = current.Y - previous.Y;
            var lengthSquared = edgeX * edgeX + edgeY * edgeY;
            // A zero-length edge from a repeated vertex projects to 0, giving that vertex's
            // distance; the clamp keeps the nearest point on the segment rather than on its
            // infinite line.
            var projection = lengthSquared > 0 ? (((centre.X - previous.X) * edgeX) + ((centre.Y - previous.Y) * edgeY)) / lengthSquared : 0.0;
            projection = System.Math.Clamp(projection, 0.0, 1.0);
            var deltaX = previous.X + (edgeX * projection) - centre.X;
            var deltaY = previous.Y + (edgeY * projection) - centre.Y;
            nearestSquared = System.Math.Min(nearestSquared, (deltaX * deltaX) + (deltaY * deltaY));
            previous = current;
        }

        // Example: centre (0, 0) inside the square with corners (±1, ±1) gives Min 0 and Max √2.
        return new RadialViewportRange(inside ? 0.0 : System.Math.Sqrt(nearestSquared), System.Math.Sqrt(farthestSquared));
    }
}
