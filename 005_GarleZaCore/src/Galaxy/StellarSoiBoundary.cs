/*
 * Gives each star a sphere-of-influence radius in light years and answers boundary questions about
 * it. An authored radius is used when finite, clamped to the minimum and 10 ly; otherwise the
 * radius comes from mass as 0.3·cbrt(M), capped at 1 ly. Other methods settle which star dominates
 * a point and where a straight path first meets a boundary.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

    public static class StellarSoiBoundary
    {
        public const double MaximumRadiusLightYears = 1.0;
        public const double MaximumAuthoredRadiusLightYears = 10.0;

        private const double MetresPerLightYear = 9.4607304725808e15;

        public static readonly double MinimumRadiusLightYears = 0.00013212510425307693;

        public static double RadiusLightYears(StarSystemDef star)
        {
            double? authored = star.SoiRadiusLightYears;
            return authored is double value && double.IsFinite(value)
                ? Math.Clamp(value, MinimumRadiusLightYears, MaximumAuthoredRadiusLightYears)
                : RadiusLightYearsForMass(star.Star.MassSolar);
        }

        public static double RadiusMetres(StarSystemDef star) => RadiusLightYears(star) * MetresPerLightYear;
        public static double RadiusLightYears(ProceduralStarSample sample) => RadiusLightYearsForMass(ProceduralGalaxySampler.MassSolar(sample));

        /// <summary>
        /// Example: 8 solar masses gives 0.3·2 = 0.6 ly, while 64 gives 1.2, capped to 1. A
        /// non-positive or non-finite mass falls back to 0.3 ly.
        /// </summary>
        public static double RadiusLightYearsForMass(double solarMasses)
        {
            return solarMasses > 0 && double.IsFinite(solarMasses)
                ? Math.Min(MaximumRadiusLightYears, 0.3 * DeterministicMath.Cbrt(solarMasses))
                : 0.3;
        }

        /// <summary>
        /// Influence is mass over squared distance. Exact ties go to the lower X, then the lower Y,
        /// so which star wins is fixed by position alone.
        /// </summary>
        public static bool StrongerAt(Vec2D point, Vec2D candidatePosition, double candidateMass, Vec2D incumbentPosition, double incumbentMass)
        {
            double candidateInfluence = candidateMass / (point - candidatePosition).LengthSquared;
            double incumbentInfluence = incumbentMass / (point - incumbentPosition).LengthSquared;
            if (candidateInfluence != incumbentInfluence)
            {
                return candidateInfluence > incumbentInfluence;
            }

            if (candidatePosition.X != incumbentPosition.X)
            {
                return candidatePosition.X < incumbentPosition.X;
            }

            return candidatePosition.Y < incumbentPosition.Y;
        }

        public static bool TryOutboundCrossing(Orbit.KeplerianElements rootOrbit, double radiusMetres, out double theta, out double deltaTime)
        {
            return Orbit.OrbitSolver.TryOutboundRadiusCrossing(rootOrbit, radiusMetres, out theta, out deltaTime);
        }

        public static bool TryRayEntryDistanceLightYears(Vec2D originLightYears, Vec2D direction, Vec2D starLightYears, double radiusLightYears, out double distanceLightYears)
        {
            distanceLightYears = 0;
            if (!(direction.LengthSquared > 0))
            {
                return false;
            }

            Vec2D unitDirection = direction.Normalized();
            Vec2D fromStar = originLightYears - starLightYears;
            // c is the squared distance from the star minus the squared radius; it is negative or
            // zero when the origin is already inside.
            double c = fromStar.LengthSquared - radiusLightYears * radiusLightYears;

            if (c <= 0)
            {
                // An origin inside or on the boundary enters at distance zero.
                return true;
            }

            double b = fromStar.Dot(unitDirection);
            // b is the projection of the offset onto the direction, so b ≥ 0 means the ray never
            // approaches the star.
            if (b >= 0)
            {
                return false;
            }

            double discriminant = b * b - c;
            if (discriminant < 0)
            {
                return false;
            }

            // This is the nearer root of t² + 2bt + c = 0 along the unit direction.
            distanceLightYears = -b - Math.Sqrt(discriminant);
            return double.IsFinite(distanceLightYears);
        }
    }
