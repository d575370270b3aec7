using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Where a craft launched from a body enters orbit. <see cref="AltitudeMetres"/> is measured from
/// the reference sea level and is kept inside the band where Kepler is valid: above the ground and
/// the atmosphere, below the sphere of influence, and clear of the star's heat for a star.
/// </summary>
public sealed record OrbitSpawn(double AltitudeMetres, double AngleRad, bool Retrograde = false)
{
    public const double DefaultAngleRad = -System.Math.PI / 2;

    private const double MinimumMarginMetres = 500;
    private const double MaximumMarginMetres = 10_000;
    private const double MarginRadiusFraction = 0.02;
    private const double SoiEdgeFraction = 0.99;
    private const double UnboundedMaximumRadii = 1e4;
    private const double DefaultStepMetres = 10_000;
    private const int StarlightSearchSteps = 48;

    /// <summary>The largest stellar flux a body is spawned at, in multiples of Earth's at home.</summary>
    public const double MaxSafeStellarFluxSuns = 30;

    public static double MinimumAltitude(CelestialBody body)
    {
        double radius = System.Math.Max(body.MinSafeManeuverRadius, StarlightSafeRadius(body));
        // Margin example: a 600 km radius gives 12,000 m, clamped to 10,000; a 10 km radius gives
        // 200 m, raised to 500.
        return System.Math.Max(0, radius - body.Radius) + Margin(body);
    }

    /// <summary>The floor below which no spawn altitude will ever be offered.</summary>
    public static double LowestAltitude(CelestialBody body)
    {
        // Barycentres and black holes fall back to the full minimum rather than a contact radius.
        if (body.IsBarycenter || body.IsBlackHole) return MinimumAltitude(body);
        return System.Math.Max(0, body.MaxContactRadius - body.Radius) + Margin(body);
    }

    private static double Margin(CelestialBody body) =>
        System.Math.Clamp(body.Radius * MarginRadiusFraction, MinimumMarginMetres, MaximumMarginMetres);

    // The radius past which the star's radiant flux has fallen to the safe threshold.
    public static double StarlightSafeRadius(CelestialBody body)
    {
        if (!body.RadiatesHeat || body.IsBarycenter || body.IsBlackHole) return 0;

        const double starlightWatts = 40_830;
        double low = body.Radius;
        // The negated comparison also returns no floor when the flux is NaN.
        if (!(body.RadiantFluxAt(low) > starlightWatts)) return 0;

        double high = low * 2;
        while (body.RadiantFluxAt(high) > starlightWatts)
        {
            low = high;
            high *= 2;
            // If doubling overflows, the last radius known to be over the threshold is returned.
            if (!double.IsFinite(high)) return low;
        }

        // The flux is above the threshold at low and not above it at high, so this converges on the boundary.
        for (int step = 0; step < StarlightSearchSteps; step++)
        {
            double mid = 0.5 * (low + high);
            if (body.RadiantFluxAt(mid) > starlightWatts) low = mid;
            else high = mid;
        }
        // High is always on the safe side of the bracket, so the result never lands inside the hot
        // band; 48 halvings shrink the bracket by a factor of 2^48.
        return high;
    }

    public static double MaximumAltitude(CelestialBody body)
    {
        double floor = MinimumAltitude(body);
        double soi = body.SoiRadius;
        double upper = double.IsFinite(soi) && soi > 0
            ? soi * SoiEdgeFraction - body.Radius
            : body.Radius * UnboundedMaximumRadii;
        // Taking the larger of the two keeps the maximum from ever falling below the minimum, even
        // for a tiny sphere of influence.
        return System.Math.Max(floor, upper);
    }

    public static double DefaultAltitude(CelestialBody body)
    {
        double minimum = MinimumAltitude(body);
        // Rounds up to a tidy value. For example, 12,300 m uses a step of 10,000 and becomes
        // 20,000, while 3,200 m uses a step of 1,000 and becomes 4,000.
        double step = minimum >= MaximumMarginMetres ? MaximumMarginMetres : 1_000;
        return System.Math.Min(System.Math.Ceiling(minimum / step) * step, MaximumAltitude(body));
    }

    public static double SafeRadius(CelestialBody body, double maxStellarFluxSuns)
    {
        // Flux at R from a luminosity L is L / (4 pi R^2), so this is the radius at which it equals
        // maxStellarFluxSuns times Earth's at 1 AU. A non-emitting body has no floor of its own.
        double starRadius = body.Luminosity > 0
            ? System.Math.Sqrt(body.Luminosity / maxStellarFluxSuns) * 1.495978707e11
            : 0;
        if (body.IsBarycenter)
        {
            double binaryLuminosity = (body.BinaryPrimary?.Luminosity ?? 0) +
                                      (body.BinarySecondary?.Luminosity ?? 0);
            // For a barycentre, the combined light of both components replaces the body's own; a
            // missing component counts as zero.
            starRadius = System.Math.Sqrt(binaryLuminosity / maxStellarFluxSuns) *
                         1.495978707e11;
            return System.Math.Max(
                CircumbinaryStability.CriticalRadius(body) * 1.3,
                starRadius);
        }
        // A black hole's floor ignores stellar flux.
        if (body.IsBlackHole) return body.MinSafeManeuverRadius * 1.3;

        double atmosphereTop = body.AtmosphereOuterRadius;
        // The floor is the largest of 1.15 radii, 1.05 times the atmosphere top, 150 km above the
        // surface, and the starlight radius.
        return System.Math.Max(
            System.Math.Max(
                System.Math.Max(body.Radius * 1.15, atmosphereTop * 1.05),
                body.Radius + 150_000),
            starRadius);
    }

    public static double ClampAltitude(CelestialBody body, double altitudeMetres)
    {
        // Math.Clamp would pass NaN through, so non-finite input takes the default instead.
        if (!double.IsFinite(altitudeMetres)) return DefaultAltitude(body);
        return System.Math.Clamp(altitudeMetres, LowestAltitude(body), MaximumAltitude(body));
    }
}
