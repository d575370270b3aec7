using System.Threading;

namespace GarleZa.Core.Maths;

/// <summary>
/// Unimodal scalar minimisation by golden section search.
/// </summary>
public static class GoldenSection
{
    /// <summary>
    /// Interval shrink fraction per iteration (<c>GOLDEN - 1</c>).
    /// </summary>
    public const double InversePhi = 0.6180339887498949;

    /// <summary>
    /// The search's argmin: the bracket midpoint after up to max(0, maxIterations) iterations,
    /// stopping early once the bracket is no wider than the tolerance.
    /// </summary>
    public static double MinimizeArgument<TCost>(
        TCost cost, double lo, double hi, int maxIterations, double tolerance, CancellationToken cancellationToken = default)
        where TCost : struct, IScalarCost
    {
        double a = lo;
        double b = hi;
        // Probes sit at 0.382 and 0.618 of the bracket, so each shrink reuses one probe and costs
        // one evaluation.
        double c = b - (b - a) * InversePhi;
        double d = a + (b - a) * InversePhi;
        double cValue = cost.Evaluate(c);
        double dValue = cost.Evaluate(d);

        // A zero or negative iteration count skips the loop and returns the midpoint of lo and hi.
        for (int it = 0; it < maxIterations && b - a > tolerance; it++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Assumes a single minimum in the bracket, so the part beyond the higher probe is
            // dropped. Ties drop the left part.
            if (cValue < dValue)
            {
                b = d;
                d = c;
                dValue = cValue;
                c = b - (b - a) * InversePhi;
                cValue = cost.Evaluate(c);
            }
            else
            {
                a = c;
                c = d;
                cValue = dValue;
                d = a + (b - a) * InversePhi;
                dValue = cost.Evaluate(d);
            }
        }

        return 0.5 * (a + b);
    }

    /// <summary>
    /// The search's argmin and its cost value, same loop as <see cref="MinimizeArgument"/>.
    /// </summary>
    public static (double argument, double value) Minimize<TCost>(
        TCost cost, double lo, double hi, int maxIterations, double tolerance)
        where TCost : struct, IScalarCost
    {
        // Evaluates once more, at the returned midpoint, which need not be a probed point.
        double argument = MinimizeArgument(cost, lo, hi, maxIterations, tolerance);
        return (argument, cost.Evaluate(argument));
    }
}
