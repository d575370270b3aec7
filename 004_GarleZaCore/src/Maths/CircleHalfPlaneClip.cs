namespace GarleZa.Core.Maths;

/// <summary>
/// Allocation-free measurement of the intersection of a disc and a convex region bounded by
/// half-planes. Plane normals must be unit length.
/// </summary>
internal static partial class CircleHalfPlaneClip
{
    /// <summary>
    /// Upper bound on the half-planes a caller may clip by. A caller sizes its buffer to this
    /// rather than restating the bound.
    /// </summary>
    internal const int MaximumPlanes = 8;

    /// <summary>
    /// Allocation-free convenience for the common two-plane case, forwarding to the span overload.
    /// </summary>
    internal static (double Area, Vec2D Centroid, double SignedArea) Measure(
        double radius, Vec2D firstNormal, double firstOffset, Vec2D secondNormal, double secondOffset)
    {
        // Normals are used as given; pass non-unit normals through Plane.Unit first.
        Span<Plane> planes = stackalloc Plane[2];
        planes[0] = new Plane(firstNormal, firstOffset);
        planes[1] = new Plane(secondNormal, secondOffset);
        return Measure(radius, (ReadOnlySpan<Plane>)planes);
    }

    /// <summary>
    /// Maps to [0, τ): adding τ lifts negative remainders, e.g. -π/2 becomes 3π/2.
    /// </summary>
    private static double PositiveAngle(double angle)
        => (angle % Math.Tau + Math.Tau) % Math.Tau;

    /// <summary>
    /// A half-plane as normal and signed offset: the point set whose dot product
    /// with <c>Normal</c>, plus <c>Offset</c>, is non-negative (inside).
    /// </summary>
    internal readonly record struct Plane(Vec2D Normal, double Offset)
    {
        /// <summary>Signed distance of a point from the boundary line (positive inside along the normal).</summary>
        internal double Distance(Vec2D point) => Normal.Dot(point) + Offset;

        /// <summary>
        /// A plane from a normal of any finite nonzero magnitude; both the normal and the offset
        /// are divided by that magnitude.
        /// </summary>
        internal static Plane Unit(Vec2D normal, double offset)
        {
            double magnitude = normal.Length;
            // The negated comparison also rejects NaN; infinity fails IsFinite.
            if (!(magnitude > 0.0) || !double.IsFinite(magnitude))
                throw new ArgumentException("A clipping plane needs a finite nonzero normal.");
            // Scaling the offset too keeps the same line, e.g. normal (3,4) with offset 10 becomes
            // (0.6,0.8) with offset 2.
            return new Plane(normal / magnitude, offset / magnitude);
        }
    }
}
