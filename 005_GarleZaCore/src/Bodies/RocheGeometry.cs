using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Closed-form tidal geometry for contact and overlap bodies. Distances are fractions of the
/// binary's separation, and masses are the ratio to the nearer component.
/// </summary>
public static class RocheGeometry
{
    /// <summary>Eggleton's volume-equivalent Roche-lobe radius.</summary>
    public static double LobeRadiusFraction(double massRatio)
    {
        // A non-finite or non-positive ratio has no lobe.
        if (!(massRatio > 0) || !double.IsFinite(massRatio)) return 0;
        // q is massRatio^(2/3). A ratio of 1 gives 0.49 / (0.6 + ln 2) ≈ 0.379.
        var q = DeterministicMath.Cbrt(massRatio * massRatio);
        return 0.49 * q / (0.6 * q + DeterministicMath.Log(1 + DeterministicMath.Cbrt(massRatio)));
    }

    /// <summary>First-order mass-ratio-dependent truncation, capped below the geometric lobe edge.</summary>
    public static double TidalTruncationFraction(double massRatio)
    {
        if (!(massRatio > 0) || !double.IsFinite(massRatio)) return 0;
        // 0.6 / (1 + 1/q) equals 0.6q / (1 + q). For q = 1 the result is min(0.3, 0.341) = 0.3.
        return Math.Min(0.6 / (1 + 1 / massRatio), 0.9 * LobeRadiusFraction(massRatio));
    }

    /// <summary>Restricted three-body L1 distance from the nearer mass, as a fraction of separation.</summary>
    public static double L1DistanceFraction(double massRatio)
    {
        if (!(massRatio > 0) || !double.IsFinite(massRatio)) return 0;
        // m1 and m2 are the masses' shares of the total. Equal masses give 0.5 each and an L1 of
        // 0.5.
        var m1 = massRatio / (1 + massRatio);
        var m2 = 1 - m1;
        // Bisection on the equilibrium residual over the open interval between the masses.
        var lo = 1e-9; var hi = 1 - 1e-9;
        // The residual's derivative, 2m1/x³ + 2m2/(1−x)³ + 1, is positive, so there is exactly one
        // root in the interval. One hundred halvings take it to double precision. The 1e-9 margins
        // keep the divisions away from zero.
        for (var i = 0; i < 100; i++)
        {
            var mid = 0.5 * (lo + hi);
            var residual = -m1 / (mid * mid) + m2 / ((1 - mid) * (1 - mid)) + (mid - m2);
            if (residual < 0) lo = mid; else hi = mid;
        }
        return 0.5 * (lo + hi);
    }
}
