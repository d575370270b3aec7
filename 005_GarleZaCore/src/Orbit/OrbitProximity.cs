/*
 * Conservative radial test of whether two elliptic orbits' periapsis-to-apoapsis bands come within
 * threshold; non-elliptic orbits always pass and a non-positive threshold always fails.
 */
namespace GarleZa.Core.Orbit;

public static class OrbitProximity
{
    private const double RadiusRoundoffMargin = 1e-12;

    public static bool CurvesCanApproach(KeplerianElements a, KeplerianElements b, double threshold)
    {
        if (threshold <= 0.0)
            return false;
        if (!a.IsElliptic || !b.IsElliptic)
            return true;

        double envelopeScale = Math.Max(a.ApoapsisRadius, b.ApoapsisRadius);
        double marginTol = threshold + envelopeScale * RadiusRoundoffMargin;
        return !(a.PeriapsisRadius - b.ApoapsisRadius > marginTol) &&
               !(b.PeriapsisRadius - a.ApoapsisRadius > marginTol);
    }
}
