namespace GarleZa.Core.Maths;

/// <summary>
/// Gravitational acceleration with a softened interior, and the gravitational parameter's
/// surface-gravity round trip.
/// </summary>
public static class Gravity
{
    /// <summary>
    /// The acceleration <c>a = -μ p / |p|³</c>; inside the body radius its magnitude falls off as
    /// <c>μ r / R³</c>, so it never exceeds <c>μ / R²</c>. Degenerate inputs (non-positive μ,
    /// zero position) read zero.
    /// </summary>
    public static Vec2D AccelerationAtPoint(Vec2D position, double mu, double? bodyRadius = null)
    {
        double dist2 = position.LengthSquared;
        // A distance under 1e-9 m reads zero instead of dividing by near zero.
        if (dist2 <= 1e-18 || mu <= 0.0)
        {
            return Vec2D.Zero;
        }

        double dist = Math.Sqrt(dist2);
        double radius = bodyRadius ?? 0.0;
        // Inside the radius the pull falls off linearly toward the centre. Both branches give μ/R²
        // at the surface, so there is no jump.
        double magnitude = radius > 0.0 && dist < radius
            ? mu * dist / (radius * radius * radius)
            : mu / dist2;
        // Dividing by dist makes the unit vector; the minus sign points it toward the origin.
        return position * (-magnitude / dist);
    }

    /// <summary>
    /// μ (m³/s²) from surface gravity (m/s²) and radius (m).
    /// </summary>
    public static double MuForSurfaceGravity(double surfaceGravity, double radius)
        => surfaceGravity * radius * radius;

    /// <summary>
    /// Surface gravity (m/s²) from μ and radius; a non-positive radius reads zero.
    /// </summary>
    public static double SurfaceGravity(double mu, double radius)
        => radius > 0.0 ? mu / (radius * radius) : 0.0;
}
