using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Minimises the relative distance an <see cref="IRelativeMotion"/> traces over a window. A bracket whose
/// distance is closing at one end and opening at the other is shrunk step by step; where the ends do not
/// bracket a minimum or a sample fails, the search falls back to a golden-section search.
/// </summary>
public static partial class ClosestApproachRefiner
{
    private const int MaxSteps = 64;

    private const double SlowShrinkShare = 0.5;
    private const double ConvergedShare = 0.25;

    /// <summary>
    /// D is the distance. Rate is its time derivative: negative while closing, positive while
    /// parting.
    /// </summary>
    private readonly struct Point
    {
        public readonly double T;
        public readonly double D;
        public readonly double Rate;
        public readonly double SpeedSquared;
        public readonly Vec2D Offset;

        public Point(double t, double d, double rate, double speedSquared, Vec2D offset)
        {
            T = t;
            D = d;
            Rate = rate;
            SpeedSquared = speedSquared;
            Offset = offset;
        }
    }

    private readonly struct Distance<TMotion> : IScalarCost
        where TMotion : struct, IRelativeMotion
    {
        private readonly TMotion motion;

        public Distance(TMotion motion)
        {
            this.motion = motion;
        }

        public double Evaluate(double t)
        {
            // At runs on a local copy so any state it changes stays out of the stored motion.
            var copy = motion;
            copy.At(t, out var offset, out _);
            return offset.Length;
        }
    }

    /// <summary>
    /// Falls back to <see cref="GoldenSection"/> when the ends of the window do not bracket a minimum.
    /// </summary>
    public static (double Time, double Distance) Minimize<TMotion>(
        TMotion motion, double lo, double hi, int goldenIterations, double tolerance)
        where TMotion : struct, IRelativeMotion
    {
        // The end at lo must be closing and the end at hi parting. The negated comparisons also
        // send NaN rates to the golden-section search.
        if (!(hi > lo)
            || !TrySample(motion, lo, out var closing)
            || !TrySample(motion, hi, out var parting)
            || !(closing.Rate < 0.0) || !(parting.Rate > 0.0))
        {
            return Golden(motion, lo, hi, goldenIterations, tolerance);
        }

        // Keep the better of the two ends.
        var best = closing.D < parting.D ? closing : parting;
        bool slowShrink = false;

        for (int step = 0; step < MaxSteps; step++)
        {
            double span = parting.T - closing.T;

            if (!(span > tolerance))
            {
                break;
            }

            // A step that kept more than half the bracket forces plain bisection on the next step.
            double candidate = slowShrink
                ? double.NaN
                : Estimate(in closing, in parting);

            // A NaN or out-of-bracket estimate is replaced by the midpoint.
            if (!(candidate > closing.T) || !(candidate < parting.T))
            {
                candidate = closing.T + (0.5 * span);
            }

            // When the span is too small in floating point for a midpoint strictly inside, the
            // search stops.
            if (!(candidate > closing.T) || !(candidate < parting.T))
            {
                break;
            }

            if (!TrySample(motion, candidate, out var sample))
            {
                // A failed sample discards the bracket and restarts golden section over the full
                // window.
                return Golden(motion, lo, hi, goldenIterations, tolerance);
            }

            if (sample.D < best.D)
            {
                best = sample;
            }

            if (sample.Rate == 0.0 || Converged(in sample, tolerance))
            {
                break;
            }

            // Keeps the invariant of a closing end on the left and a parting end on the right.
            if (sample.Rate < 0.0)
            {
                closing = sample;
            }
            else
            {
                parting = sample;
            }

            slowShrink = (parting.T - closing.T) > (SlowShrinkShare * span);
        }

        // The best point sampled is returned, which need not be the last one.
        return (best.T, best.D);
    }

    private static bool TrySample<TMotion>(TMotion motion, double t, out Point point)
        where TMotion : struct, IRelativeMotion
    {
        motion.At(t, out var offset, out var relativeVelocity);
        double distance = offset.Length;
        // The range rate is offset·velocity/|offset|. At zero distance it is taken as 0.
        double rate = distance > 0.0 ? offset.Dot(relativeVelocity) / distance : 0.0;
        point = new Point(t, distance, rate, relativeVelocity.LengthSquared, offset);
        // The point is filled in even when the check fails.
        return double.IsFinite(distance) && double.IsFinite(rate);
    }

    /// <summary>
    /// Converged once the remaining step to the minimum, estimated from the range rate against the
    /// transverse speed, is within a share of the tolerance.
    /// </summary>
    private static bool Converged(in Point point, double tolerance)
    {
        // Squared transverse speed: relative speed squared minus range rate squared.
        double gap = point.SpeedSquared - (point.Rate * point.Rate);

        if (!(gap > 0.0))
        {
            return false;
        }

        // Compares a Newton-style remaining time |Rate|·D/gap against 0.25·tolerance. With Rate
        // −2, D 100 and gap 400, about 0.5 s remain, so this converges for tolerance ≥ 2.
        return System.Math.Abs(point.Rate * point.D) <= ConvergedShare * tolerance * gap;
    }

    /// <summary>
    /// Fits a Hermite cubic to the distance between the closing and parting points and returns the inside
    /// root of its derivative, using the form of the quadratic formula that avoids cancellation.
    /// </summary>
    private static double Cubic(in Point closing, in Point parting)
    {
        double gap = parting.T - closing.T;
        double secant = (parting.D - closing.D) / gap;
        // These are the coefficients of the cubic's derivative, A·s² + B·s + C, with s measured
        // from closing.T.
        double cubic = 3.0 * (parting.Rate + closing.Rate - (2.0 * secant)) / (gap * gap);
        double quadratic = 2.0 * ((3.0 * secant) - parting.Rate - (2.0 * closing.Rate)) / gap;
        double linear = closing.Rate;
        double radicand = (quadratic * quadratic) - (4.0 * cubic * linear);

        if (!(radicand >= 0.0))
        {
            return double.NaN;
        }

        double root = System.Math.Sqrt(radicand);
        // Both branches give the same root, (−B + √Δ)/(2A). The form chosen avoids subtracting
        // nearly equal values.
        double step = quadratic > 0.0
            ? 2.0 * linear / (-quadratic - root)
            : (-quadratic + root) / (2.0 * cubic);

        return closing.T + step;
    }

    private static (double Time, double Distance) Golden<TMotion>(
        TMotion motion, double lo, double hi, int iterations, double tolerance)
        where TMotion : struct, IRelativeMotion => GoldenSection.Minimize(new Distance<TMotion>(motion), lo, hi,
            iterations, tolerance);
}
