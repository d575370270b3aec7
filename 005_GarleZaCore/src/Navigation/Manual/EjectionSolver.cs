/*
 * Builds a hyperbolic escape trajectory that starts at a given point and leaves the SOI radius
 * with a given exit velocity. TrySolve seeds a root x of a quadratic formed from the exit speed
 * and the angle between the start direction and the exit velocity, then refines it with TryNewton.
 * The refined x gives the conic's energy-like term, eccentricity and polar angles. From these it
 * derives the start velocity, and ConicTrack.NextPassTime then finds when the SOI-radius polar
 * angle is reached. The class keeps no state; its constants only bound the Newton refinement.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// An escape from a body's sphere of influence, searched on the central body's conic.
/// </summary>
public readonly record struct Ejection(
    Vec2D StartVelocity,
    double ExitTime,
    Vec2D ExitPosition,
    ConicTrack Conic);

/// <summary>
/// Construction of a hyperbolic escape from a known exit direction.
/// </summary>
public static class EjectionSolver
{
    private const double XLimit = 0.9999;
    private const int MaxIterations = 20;
    private const double Tolerance = 1e-12;
    private const double AcceptedTolerance = 1e-6;

    public static bool TrySolve(
        double mu,
        double soiRadius,
        Vec2D start,
        double startTime,
        Vec2D exitVelocity,
        bool prograde,
        out Ejection ejection)
    {
        ejection = default;
        double startRadius = start.Length;
        double exitSpeed = exitVelocity.Length;
        // The negated comparisons also reject NaN, because every comparison with NaN is false.
        if (!(mu > 0) || !(soiRadius > startRadius) || !(startRadius > 0) || !(exitSpeed > 0) ||
            !double.IsFinite(soiRadius))
        {
            return false;
        }

        double angleStart = Math.Atan2(start.Y, start.X);
        double angleExit = Math.Atan2(exitVelocity.Y, exitVelocity.X);
        double alpha = angleStart - angleExit;

        double hOverBbiTangential = soiRadius * exitSpeed * exitSpeed / mu;

        double xi = soiRadius * hOverBbiTangential / startRadius;

        double sinAlpha = (hOverBbiTangential - 1) * Math.Sin(alpha);
        double cosAlpha = Math.Cos(alpha);
        // negativeZeta lies in [-1, 0]: it is -1 whenever cosAlpha is negative, and cosAlpha - 1
        // otherwise.
        double negativeZeta = -1 + Math.Max(0, cosAlpha);
        // Since xi > 0 and negativeZeta <= 0, the discriminant is zero only when sinAlpha and
        // negativeZeta both vanish. For example, alpha = 0 gives 0, and the solve fails.
        double discriminant = sinAlpha * sinAlpha - 4 * xi * negativeZeta;
        if (!(discriminant > 0))
        {
            return false;
        }

        int sign = prograde ? 1 : -1;
        double x = (-sinAlpha + sign * Math.Sqrt(discriminant)) / (2 * xi);
        // The root picked by the prograde sign must itself carry that sign, or no escape in that
        // direction exists.
        if (Math.Sign(x) != sign)
        {
            return false;
        }

        // The quadratic seed stands in negativeZeta for the cosAlpha·sqrt(1 - x²) term that Newton
        // now solves exactly.
        if (!TryNewton(xi, sinAlpha, -1, cosAlpha, ref x))
        {
            return false;
        }

        double specificEnergy = x * x * soiRadius * hOverBbiTangential;
        if (!(specificEnergy >= 1e-3))
        {
            return false;
        }

        double eccentricity = Math.Sqrt(1 + hOverBbiTangential * (hOverBbiTangential - 2) * x * x);
        // The second argument is never positive, so |deltaAngle| is at least π/2.
        double deltaAngle = Math.Atan2((hOverBbiTangential - 1) * x, -Math.Sqrt(1 - x * x));
        double polarAngleExit = angleExit - deltaAngle;
        double polarAngle = polarAngleExit +
            Math.Sign(x) * Math.Acos(Math.Clamp(((specificEnergy / soiRadius) - 1) / eccentricity, -1, 1));

        // The start point and its velocity on the conic go through the one solver that turns a
        // state into elements. Whether r = SOI is reached within it is NextPassTime's question.
        Vec2D insertion = ConicGeometry.VelocityOnConic(
            start, specificEnergy, eccentricity, polarAngleExit, Math.Sign(x), mu);
        if (!ConicTrack.TryFromState(start, insertion, mu, startTime, out ConicTrack conic))
        {
            return false;
        }

        // NextPassTime returns infinity when the ray is never crossed.
        double exitTime = conic.NextPassTime(startTime, polarAngle);
        if (!double.IsFinite(exitTime))
        {
            return false;
        }

        Vec2D exitPosition = conic.StateAt(exitTime).Position;
        ejection = new Ejection(insertion, exitTime, exitPosition, conic);
        return true;
    }

    /// <summary>
    /// Newton iteration on a·x² + b·x + c + d·sqrt(1 - x²). Keeping |x| &lt;= XLimit holds the
    /// square root above zero.
    /// </summary>
    private static bool TryNewton(double a, double b, double c, double d, ref double x)
    {
        if (!(Math.Abs(x) <= XLimit))
        {
            return false;
        }

        // Starting at infinity guarantees at least one iteration.
        double step = double.PositiveInfinity;
        for (int i = 0; i < MaxIterations && step >= Tolerance; i++)
        {
            double sin = Math.Sqrt(1 - x * x);
            double trueAnomaly = (a * x * x) + (b * x) + c + d * sin;
            double derivative = (2 * a * x) + b - d * x / sin;
            // A nearly flat slope would throw x far away, so it fails instead.
            if (Math.Abs(derivative) < 1e-4)
            {
                return false;
            }

            double next = x - trueAnomaly / derivative;
            if (!(Math.Abs(next) <= XLimit))
            {
                return false;
            }

            step = Math.Abs(next - x);
            x = next;
        }

        // Running out of iterations still succeeds if the last step was below AcceptedTolerance.
        return step < AcceptedTolerance;
    }
}
