/*
 * Finds the velocities at r1 and r2 of a Keplerian arc that joins them in time dt about a body
 * with parameter mu, going counterclockwise when positive is true and clockwise otherwise.
 * TrySolve measures the transfer angle, brackets the universal variable z, bisects z until the
 * flight time matches dt, and turns the result into velocities with Lagrange coefficients, with C
 * and S supplying the Stumpff terms. It returns false for invalid input or when no bracket or
 * finite answer is found.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Universal-variable Lambert solver for two-dimensional flight.
/// </summary>
public static class Lambert2D
{
    /// <summary>
    /// Also serves as the small-|z| cutoff in C and S, below which their series forms replace the
    /// trigonometric forms.
    /// </summary>
    private const double HalfAngleCosineFloor = 1e-4;

    public static bool TrySolve(
        Vec2D r1,
        Vec2D r2,
        double dt,
        double mu,
        bool positive,
        out Vec2D v1,
        out Vec2D v2)
    {
        v2 = v1 = default;
        double r1Length = r1.Length;
        double r2Length = r2.Length;
        if (!(dt > 0.0) || !(mu > 0.0) || !(r1Length > 0.0) || !(r2Length > 0.0))
            return false;

        // Signed angle from r1 to r2 in (-π, π]; for example r1=(1,0), r2=(0,1) gives π/2, which
        // stays π/2 when positive is true and becomes 3π/2 otherwise.
        double theta = Math.Atan2(r1.Cross(r2), r1.Dot(r2));
        if (positive)
        {
            if (theta < 0.0)
                theta += 2.0 * Math.PI;
        }
        else
        {
            theta = theta > 0.0 ? 2.0 * Math.PI - theta : -theta;
        }

        double half = Math.Cos(theta * 0.5);
        // Avoid the singular transfer-time boundary.
        if (Math.Abs(half) < HalfAngleCosineFloor || theta < 1e-9 || theta > 2.0 * Math.PI - 1e-9)
            return false;

        double A = Math.Sqrt(2.0 * r1Length * r2Length) * half;
        double sqrtMu = Math.Sqrt(mu);

        double Y(double z) => r1Length + r2Length + A * (z * S(z) - 1.0) / Math.Sqrt(C(z));
        double Flight(double z)
        {
            double y = Y(z);
            if (!(y >= 0.0))
                return double.NaN;
            double x = Math.Sqrt(y / C(z));
            return (x * x * x * S(z) + A * Math.Sqrt(y)) / sqrtMu;
        }

        // Flight time grows without bound as z nears 4π², where C reaches zero, so high backs off
        // from it by the largest probe (down to 1e-12) whose time still exceeds dt.
        double high = 4.0 * Math.PI * Math.PI;
        double probe = 0.001;
        while (probe > 1e-12 && !(Flight(high - probe) > dt))
            probe *= 0.1;
        high -= probe;

        // If even z = 0 takes longer than dt, low walks down by doubling steps (-1, -3, -7, ...)
        // until the time drops below dt.
        double low = 0.0;
        if (Flight(low) > dt)
        {
            double step = 1.0;
            while (true)
            {
                low -= step;
                step *= 2.0;
                double value = Flight(low);
                if (double.IsNaN(value) || value < dt)
                    break;
                if (low < -10000.0)
                    return false;
            }
        }

        if (!(Flight(high) > dt))
            return false;

        double mid = 0.0;
        for (int step = 0; step < 200; step++)
        {
            mid = (low + high) * 0.5;
            double value = Flight(mid);
            if (double.IsNaN(value) || value < dt)
                low = mid;
            else
                high = mid;

            if (high - low < 1e-12 * Math.Max(1.0, Math.Abs(mid)))
                break;
        }

        double y = Y(mid);
        if (!(y > 0.0))
            return false;

        double f = 1.0 - y / r1Length;
        double g = A * Math.Sqrt(y / mu);
        double gDot = 1.0 - y / r2Length;
        if (!(Math.Abs(g) > 0.0))
            return false;

        v1 = (r2 - r1 * f) / g;
        v2 = (r2 * gDot - r1) / g;
        return double.IsFinite(v1.LengthSquared) && double.IsFinite(v2.LengthSquared);
    }

    private static double C(double z)
    {
        if (Math.Abs(z) < HalfAngleCosineFloor)
            return 0.5 - z / 24.0 + z * z / 720.0;
        if (z > 0.0)
            return (1.0 - Math.Cos(Math.Sqrt(z))) / z;
        return (Math.Cosh(Math.Sqrt(-z)) - 1.0) / -z;
    }

    private static double S(double z)
    {
        if (Math.Abs(z) < HalfAngleCosineFloor)
            return 1.0 / 6.0 - z / 120.0 + z * z / 5040.0;
        if (z > 0.0)
        {
            double sqrtZ = Math.Sqrt(z);
            return (sqrtZ - Math.Sin(sqrtZ)) / (sqrtZ * sqrtZ * sqrtZ);
        }

        double sqrtNegativeZ = Math.Sqrt(-z);
        return (Math.Sinh(sqrtNegativeZ) - sqrtNegativeZ) / (sqrtNegativeZ * sqrtNegativeZ * sqrtNegativeZ);
    }
}
