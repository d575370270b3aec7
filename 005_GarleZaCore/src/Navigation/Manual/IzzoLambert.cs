/*
 * Solves the planar Lambert problem for a given time of flight. TryGeometry reduces the two
 * position vectors, time of flight and mu to the non-dimensional lambda and T, plus unit vectors
 * at both ends. An initial x is then refined by TryIterate until the modelled time matches T, and
 * Velocities turns the converged x back into departure and arrival velocities. The
 * multi-revolution path first runs a Halley search for the minimum-time x, then refines two
 * guesses that should straddle it. Every method is a pure static function; the only shared state
 * is the read-only coefficient table.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// Izzo's Lambert solver in the plane: single or multi-revolution transfers, prograde or
/// retrograde, solved by a Householder iteration on the non-dimensional time of flight.
/// </summary>
public static class IzzoLambert
{
    private const double MinSweptAngle = 0.0003; // radians of transfer angle
    private const double BattinBand = 1e-3;      // |x - 1| below which the Battin residual is used
    private const int MaxIterations = 12;
    /// <summary>
    /// Absolute step size while |x| ≤ 1 and relative step size beyond; TryMinimumTime uses it as an
    /// absolute step size.
    /// </summary>
    private const double Tolerance = 1e-9;

    /// <summary>
    /// The single-revolution transfer from <paramref name="r1"/> to <paramref name="r2"/>
    /// (Cartesian, GM form). Fails when no finite solution exists: degenerate geometry,
    /// a transfer angle too close to zero or a full turn, or an iteration that does not converge.
    /// </summary>
    public static bool TrySolve(Vec2D r1, Vec2D r2, double timeOfFlight, double mu, bool prograde, out LambertArc arc)
    {
        arc = default;
        if (!TryGeometry(r1, r2, timeOfFlight, mu, prograde, out var g))
            return false;

        var x = SingleRevolutionGuess(g.Lambda, g.T);
        // Zero revolutions lets TryIterate switch to Battin's form near x = 1.
        if (!TryIterate(ref x, g.Lambda, g.T, 0))
            return false;

        arc = Velocities(in g, x);
        // A converged x can still produce non-finite velocities, so the arc is checked. arc keeps
        // the computed value even when false is returned.
        return IsFinite(in arc);
    }

    /// <summary>
    /// Both revolution-<paramref name="revolutions"/> arcs, <paramref name="left"/> being the
    /// one with the smaller x. Fails when the time of flight is below the minimum for this
    /// count, or when either iteration does not converge.
    /// </summary>
    public static bool TrySolveMultiRevolution(
        Vec2D r1, Vec2D r2, double timeOfFlight, double mu, bool prograde, int revolutions,
        out LambertArc left, out LambertArc right)
    {
        right = left = default;
        if (revolutions < 1)
            return false;
        if (!TryGeometry(r1, r2, timeOfFlight, mu, prograde, out var g))
            return false;
        if (!TryMinimumTime(g.Lambda, revolutions, out var xMin, out var tMin))
            return false;
        if (g.T < tMin)
            return false;

        // d is the Lancaster time at x = 0: there a = 1, qx = 1 and psix = acos(lambda), so f0
        // reduces to exactly this expression.
        var d = revolutions * Math.PI + Math.Acos(g.Lambda) + g.Lambda * Math.Sqrt(1 - g.Lambda * g.Lambda);
        double x1;
        double x2;
        if (g.T >= d)
        {
            // Power-law guesses for T at or beyond the x = 0 time: k gives the smaller root and l
            // the larger one.
            var k = Math.Pow((revolutions + 1) * Math.PI / (8 * g.T), 2.0 / 3.0);
            var l = Math.Pow(8 * g.T / (revolutions * Math.PI), 2.0 / 3.0);
            x1 = (k - 1) / (k + 1);
            x2 = (l - 1) / (l + 1);
        }
        else
        {
            // With tMin ≤ T < d, w lies in [0, 1), and the guesses spread from xMin as T grows. At
            // T = tMin both equal xMin. A negative xMin makes (1 − w)·xMin the larger value, hence
            // the swap.
            var w = Math.Sqrt((g.T - tMin) / (d - tMin));
            x1 = (1 - w) * xMin;
            x2 = (1 + w) * xMin;
            if (x1 > x2)
                (x1, x2) = (x2, x1);
        }

        if (!TryIterate(ref x1, g.Lambda, g.T, revolutions))
            return false;
        if (!TryIterate(ref x2, g.Lambda, g.T, revolutions))
            return false;
        // The two iterations can finish in either order, so the roots are reordered before the
        // branch test.
        if (x1 > x2)
            (x1, x2) = (x2, x1);

        // Both iterations can land on the same side of xMin; that case is rejected, and left and
        // right stay default.
        if (x1 < xMin && xMin < x2)
        {
            left = Velocities(in g, x1);
            right = Velocities(in g, x2);
            return IsFinite(in left) && IsFinite(in right);
        }
        return false;
    }

    /// <summary>
    /// Per-solve values shared by the guess, iteration and velocity steps. Lambda and T drive the
    /// iteration, while Gamma, Rho, Sigma, the radii and the unit vectors are used only by
    /// Velocities.
    /// </summary>
    private readonly struct Geometry
    {
        public readonly double Lambda, T, Gamma, Rho, Sigma, R1, R2;
        public readonly Vec2D Radial1, Radial2, Transverse1, Transverse2;

        public Geometry(
            double lambda, double t, double gamma, double rho, double sigma, double r1, double r2,
            Vec2D radial1, Vec2D radial2, Vec2D transverse1, Vec2D transverse2)
        {
            Lambda = lambda; T = t; Gamma = gamma; Rho = rho; Sigma = sigma;
            R1 = r1; R2 = r2;
            Radial1 = radial1; Radial2 = radial2;
            Transverse1 = transverse1; Transverse2 = transverse2;
        }
    }

    private static bool TryGeometry(Vec2D r1, Vec2D r2, double timeOfFlight, double mu, bool prograde, out Geometry g)
    {
        g = default;
        var r1Length = r1.Length;
        var r2Length = r2.Length;
        // Each check is written as !(v > 0), so NaN inputs fail as well.
        if (!(timeOfFlight > 0) || !(mu > 0) || !(r1Length > 0) || !(r2Length > 0)
            || !double.IsFinite(timeOfFlight) || !double.IsFinite(r1Length) || !double.IsFinite(r2Length))
            return false;

        // atan2(cross, dot) gives the signed angle from r1 to r2, shifted into [0, 2π). For r1 =
        // (1,0) and r2 = (0,−1): −π/2 becomes 3π/2, and a retrograde transfer then sweeps π/2.
        var alpha = Math.Atan2(r1.Cross(r2), r1.Dot(r2));
        if (alpha < 0)
            alpha += 2 * Math.PI;
        if (alpha < MinSweptAngle || 2 * Math.PI - alpha < MinSweptAngle)
            return false;
        var beta = prograde ? alpha : 2 * Math.PI - alpha;

        var c = (r2 - r1).Length;
        var s = (r1Length + r2Length + c) * 0.5;
        // cos(beta/2) is negative once beta exceeds π, so long-way transfers get a negative
        // lambda; the clamp absorbs rounding. For r1 = (1,0), r2 = (0,1) prograde: c = √2, s ≈
        // 1.707, lambda ≈ 0.707/1.707 ≈ 0.414.
        var lambda = Math.Clamp(
            Math.Sqrt(r1Length * r2Length) * Math.Cos(beta * 0.5) / s, -1.0, 1.0);
        var t = timeOfFlight * Math.Sqrt(2 * mu / (s * s * s));

        var gamma = Math.Sqrt(mu * s * 0.5);
        var rho = (r1Length - r2Length) / c;
        var sigma = Math.Sqrt(Math.Max(0, 1 - rho * rho));

        var radial1 = r1 / r1Length;
        var radial2 = r2 / r2Length;
        // The transverse unit is the radial unit rotated +90°, negated for retrograde so it points
        // along the motion.
        var orientation = prograde ? 1.0 : -1.0;
        g = new Geometry(
            lambda, t, gamma, rho, sigma, r1Length, r2Length,
            radial1, radial2,
            new Vec2D(-radial1.Y, radial1.X) * orientation,
            new Vec2D(-radial2.Y, radial2.X) * orientation);
        return true;
    }

    // x0 for the single-revolution solve.
    internal static double SingleRevolutionGuess(double lambda, double t)
    {
        // tPar equals the zero-revolution Lancaster time at x = 0. T ≥ tPar gives x ≤ 0, and T <
        // tMin gives x > 1. The middle branch is continuous with both: lambda = 0 gives tPar ≈
        // 1.571 and tMin = 2/3, the exponent ≈ −0.809, and T = tMin yields 2 − 1 = 1.
        var tPar = Math.Acos(lambda) + lambda * Math.Sqrt(1 - lambda * lambda);
        var tMin = 2.0 / 3.0 * (1 - lambda * lambda * lambda);
        if (t >= tPar)
            return Math.Pow(tPar / t, 2.0 / 3.0) - 1;
        if (t < tMin)
            return 2.5 * tMin * (tMin - t) / (t * (1 - Math.Pow(lambda, 5))) + 1;
        return Math.Pow(t / tPar, Math.Log(2) / Math.Log(tMin / tPar)) - 1;
    }

    // Iteration on the time-of-flight residual: a Newton step on Battin's form near
    // x = 1 for a single revolution, a Householder step on Lancaster's form elsewhere.
    // Beyond |x| = 1 the convergence test is relative.
    private static bool TryIterate(ref double x, double lambda, double t, int revolutions)
    {
        for (int i = 0; i < MaxIterations; i++)
        {
            // Lancaster's form divides by 1 − x², which vanishes at x = 1. Single-revolution steps
            // there switch to Battin's form.
            var next = revolutions == 0 && Math.Abs(x - 1) < BattinBand
                ? BattinNewtonStep(x, lambda, t)
                : HouseholderStep(x, lambda, t, revolutions);
            // A non-finite step fails at once, and x keeps its previous value.
            if (!double.IsFinite(next))
                return false;

            // Beyond |x| = 1, x can grow large, so the step is measured relative to x.
            var diff = Math.Abs(x) > 1 ? Math.Abs((next - x) / x) : Math.Abs(next - x);
            x = next;
            if (diff <= Tolerance)
                return true;
        }
        return false;
    }

    private static bool TryMinimumTime(double lambda, int revolutions, out double xMin, out double tMin)
    {
        xMin = 0;
        tMin = double.PositiveInfinity;
        // Starts at x = 0. The result must fall strictly inside (−1, 1); otherwise the method
        // fails with tMin left at +∞.
        for (int i = 0; i < MaxIterations; i++)
        {
            LancasterTime(xMin, lambda, revolutions, out _, out var f1, out var f2, out var f3);
            // Halley step on f1, which vanishes at the minimum.
            var next = xMin - 2 * f1 * f2 / (2 * f2 * f2 - f1 * f3);
            if (!double.IsFinite(next))
                return false;
            var diff = Math.Abs(next - xMin);
            xMin = next;
            if (diff > Tolerance)
                continue;
            if (!(Math.Abs(xMin) < 1))
                return false;
            LancasterTime(xMin, lambda, revolutions, out tMin, out _, out _, out _);
            return double.IsFinite(tMin);
        }
        return false;
    }

    /// <summary>The non-dimensional time of flight and its first three derivatives (Lancaster &amp; Blanchard).</summary>
    internal static void LancasterTime(
        double x, double lambda, int revolutions, out double f0, out double f1, out double f2, out double f3)
    {
        // a is positive for |x| < 1 and negative beyond; at x = ±1 every output divides by zero.
        var a = 1 - x * x;
        var lambda2 = lambda * lambda;
        var s = Math.Sqrt(Math.Max(0, 1 - lambda2 * a));
        var qz = x * s + lambda * a;
        var qx = Math.Sqrt(Math.Abs(a));
        // qz ≤ 1 uses acos, guarded against rounding below −1; larger qz uses the log form of
        // arccosh.
        var psix = qz <= 1 ? Math.Acos(Math.Max(-1, qz)) : Math.Log(qz + Math.Sqrt(qz * qz - 1));
        var q = lambda / s;
        var q3 = q * q * q;

        // Each revolution adds π to the swept angle term before the division by qx.
        f0 = ((psix + revolutions * Math.PI) / qx - x + lambda * s) / a;
        f1 = (3 * x * f0 - 2 + 2 * lambda2 * lambda * x / s) / a;
        f2 = (3 * f0 + 5 * x * f1 + 2 * (1 - lambda2) * q3) / a;
        f3 = (7 * x * f2 + 8 * f1 - 6 * (1 - lambda2) * x * q3 * q * q) / a;
    }

    private static double HouseholderStep(double x, double lambda, double t, int revolutions)
    {
        LancasterTime(x, lambda, revolutions, out var f0, out var f1, out var f2, out var f3);
        var diff = f0 - t;
        // Third-order Householder denominator built from the residual f0 − t and derivatives f1 to
        // f3.
        var fp = f1 * (f1 * f1 - diff * f2) + f3 * diff * diff / 6;
        return x - diff * (f1 * f1 - diff * f2 * 0.5) / fp;
    }

    // Battin's form of the time of flight and its derivative, used near x = 1.
    internal static void BattinTime(double x, double lambda, out double f0, out double f1)
    {
        var a = 1 - x * x;
        var gamma = Math.Sqrt(1 - lambda * lambda * a);
        var rho = gamma - lambda * x;
        var rho3 = rho * rho * rho;
        var z = (1 - lambda - rho * x) * 0.5;
        // Coefficient 1 is applied here directly, so the series starts from index 2.
        var g1 = BattinGamma[1];
        var g2 = HypergeometricSeries(z, 2);
        var g3 = 4.0 / 3.0 / (1 - g1 * g2 * z);
        var g4 = (g1 * g2 - 2) * rho * rho / gamma / (1 - z) / (1 - g1 * z * g2);

        f0 = (g3 * rho3 + 4 * lambda * rho) * 0.5;
        f1 = (g4 * rho3 - lambda * rho * (3 * g3 * rho * rho + 4 * lambda)
              / Math.Sqrt(1 - lambda * lambda * a)) * 0.5;
    }

    private static double BattinNewtonStep(double x, double lambda, double t)
    {
        BattinTime(x, lambda, out var residual, out var residualP);
        return x - (residual - t) / residualP;
    }

    /// <summary>
    /// Builds the continued fraction as a running sum. Each term multiplies in (s1 − 1) from the
    /// recurrence s1 = 1/(1 − γᵢ·s1·z). It stops when a term falls below 1e-12 of the sum or the
    /// table runs out, which is at most 7 terms from index 2.
    /// </summary>
    private static double HypergeometricSeries(double z, int firstGamma)
    {
        var s1 = 1.0;
        double tterm = 1;
        double ssum = 1;
        for (int i = firstGamma; i < BattinGamma.Length; i++)
        {
            s1 = 1 / (1 - BattinGamma[i] * s1 * z);
            tterm *= s1 - 1;
            ssum += tterm;
            if (Math.Abs(tterm / ssum) <= 1e-12)
                break;
        }
        return ssum;
    }

    private static LambertArc Velocities(in Geometry g, double x)
    {
        // y is the same quantity as s in LancasterTime; Max(0, …) keeps rounding from producing
        // NaN.
        var y = Math.Sqrt(Math.Max(0, 1 - g.Lambda * g.Lambda * (1 - x * x)));
        var l = g.Lambda * y;
        var radial1 = g.Gamma * (l - x - g.Rho * (l + x)) / g.R1;
        var radial2 = -g.Gamma * (l - x + g.Rho * (l + x)) / g.R2;
        // The same transverse numerator is divided by each radius, so r·v_t is equal at both ends,
        // as conservation of angular momentum requires.
        var transverse = g.Gamma * g.Sigma * (y + g.Lambda * x);
        return new LambertArc(
            g.Radial1 * radial1 + g.Transverse1 * (transverse / g.R1),
            g.Radial2 * radial2 + g.Transverse2 * (transverse / g.R2));
    }

    /// <summary>
    /// A NaN or infinite component makes LengthSquared non-finite.
    /// </summary>
    private static bool IsFinite(in LambertArc arc)
        => double.IsFinite(arc.Departure.LengthSquared) && double.IsFinite(arc.Arrival.LengthSquared);

    // Coefficients of Battin's hypergeometric continued fraction.
    private static readonly double[] BattinGamma =
    [
        0,
        1.2,
        -0.05714285714285714,
        0.6349206349206349,
        1.0 / 24.75,
        0.48951048951048953,
        0.09230769230769231,
        0.4235294117647059,
        0.1238390092879257,
    ];
}
