using System;
using GarleZa.Core.Maths;

namespace GarleZa.UI.Hud;

/// <summary>
/// Kepler figures of a relative state. Shared by the ring in space and the board beside the
/// throttle, so the two never disagree on what is falling and what is rising.
/// </summary>
public static class OrbitInstrumentMath
{
    /// <summary>
    /// Orbital energy from vis-viva, with a = −μ/(2E). The result is NaN for bad input or a
    /// near-parabolic orbit, and negative for an open one.
    /// </summary>
    public static double SemiMajorAxis(Vec2D position, Vec2D velocity, double mu)
    {
        double r = position.Length;
        if (!(r > 0) || !(mu > 0)) return double.NaN;
        double energy = 0.5 * velocity.LengthSquared - mu / r;
        return Math.Abs(energy) < 1e-12 ? double.NaN : -mu / (2 * energy);
    }

    /// <summary>Whether periapsis lies ahead: always on a bound orbit, and on an open one while
    /// the velocity still points inward.</summary>
    public static bool PeriapsisAhead(Vec2D position, Vec2D velocity, double mu)
    {
        double r = position.Length;
        if (!(r > 0) || !(mu > 0)) return false;
        double energy = 0.5 * velocity.LengthSquared - mu / r;
        // A bound orbit always comes round to periapsis. An open one only does while still moving
        // inward.
        return energy < 0 || velocity.Dot(position) < 0;
    }

    /// <summary>The time on the current orbit to fall to a radius. Zero when the body is
    /// already inside it, and NaN when the orbit never reaches it.</summary>
    public static double TimeToRadius(Vec2D position, Vec2D velocity, double mu, double radius)
    {
        double r = position.Length;
        if (!(r > 0) || !(mu > 0) || !(radius > 0)) return double.NaN;
        if (r <= radius) return 0;

        double energy = 0.5 * velocity.LengthSquared - mu / r;
        double angularMomentum = position.Cross(velocity);
        // This is e² = 1 + 2Eh²/μ², clamped at zero against rounding.
        double disc = Math.Max(0.0, 1.0 + 2.0 * energy * angularMomentum * angularMomentum / (mu * mu));
        // h²/μ/(1+e) is the periapsis radius. If that is at or above the target radius, the orbit
        // never gets down to it.
        if (angularMomentum * angularMomentum / mu / (1.0 + Math.Sqrt(disc)) >= radius) return double.NaN;

        double radialSpeed = velocity.Dot(position) / r;
        if (energy < 0)
        {
            // A near-circular orbit has no defined anomaly here.
            if (Math.Sqrt(disc) < 1e-12) return double.NaN;
            double a = -mu / (2 * energy);
            double n = Math.Sqrt(mu / (a * a * a));
            double eccentricAnomaly = Math.Atan2(
                r * radialSpeed / (Math.Sqrt(disc) * Math.Sqrt(mu * a)),
                Math.Clamp((1.0 - r / a) / Math.Sqrt(disc), -1.0, 1.0));
            // Normalised to 0..2π so mean anomalies compare on one revolution.
            if (eccentricAnomaly < 0) eccentricAnomaly += 2 * Math.PI;
            double meanNow = eccentricAnomaly - Math.Sqrt(disc) * Math.Sin(eccentricAnomaly);
            // Takes the target on the inbound half of the ellipse, past apoapsis, where the radius
            // is falling.
            double targetEccentricAnomaly = 2 * Math.PI - Math.Acos(Math.Clamp((1.0 - radius / a) / Math.Sqrt(disc), -1.0, 1.0));
            double meanAtTarget = targetEccentricAnomaly - Math.Sqrt(disc) * Math.Sin(targetEccentricAnomaly);
            double delta = meanAtTarget - meanNow;
            // Wraps so the answer is the next inbound crossing, within one period.
            if (delta < 0) delta += 2 * Math.PI;
            return delta / n;
        }

        // An open orbit needs e > 1 and an inward velocity. Otherwise it is moving away and never
        // falls back.
        if (radialSpeed >= 0 || Math.Sqrt(disc) <= 1.0) return double.NaN;
        // Energy is positive here, so this value and the mean motion below are real.
        double pSemiLatus = mu / (2.0 * energy);
        double pn = Math.Sqrt(mu / (pSemiLatus * pSemiLatus * pSemiLatus));
        // Negative hyperbolic anomalies place both points on the inbound branch.
        double fromHyperbolicAnomaly = -Acosh((1.0 + r / pSemiLatus) / Math.Sqrt(disc));
        double toHyperbolicAnomaly = -Acosh((1.0 + radius / pSemiLatus) / Math.Sqrt(disc));
        double meanFrom = Math.Sqrt(disc) * Math.Sinh(fromHyperbolicAnomaly) - fromHyperbolicAnomaly;
        double meanTo = Math.Sqrt(disc) * Math.Sinh(toHyperbolicAnomaly) - toHyperbolicAnomaly;
        return Math.Max(0.0, (meanTo - meanFrom) / pn);
    }

    private static double Acosh(double x)
    {
        // Clamped to 1 so rounding just under the domain still gives a finite result.
        x = Math.Max(1.0, x);
        return Math.Log(x + Math.Sqrt(x * x - 1.0));
    }
}
