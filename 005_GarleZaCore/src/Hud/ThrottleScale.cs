/*
 * Snaps, formats and keys throttle fractions: whole-percent steps from 1% up, with a single
 * half-percent step below that. Non-finite input maps to 0, "--" or -1.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Hud;

public static class ThrottleScale
{
    public const double Step = 0.01;
    public const double FineStep = 0.005;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Below one step, values under 0.25% snap to 0, values under 0.75% to 0.5%, and the rest to
    /// 1%. For example, 0.006 gives 0.005 and 0.0123 gives 0.01.
    /// </summary>
    public static double Snap(double fraction)
    {
        if (!double.IsFinite(fraction))
        {
            return 0;
        }
        double t = System.Math.Clamp(fraction, 0, 1);
        if (t < Step)
        {
            return t < FineStep / 2 ? 0 : t < 0.0075 ? FineStep : Step;
        }

        return System.Math.Round(t / Step) * Step;
    }

    public static string Percent(double fraction)
    {
        if (!double.IsFinite(fraction))
        {
            return "--";
        }

        double value = System.Math.Clamp(fraction, 0, 1) * 100.0;
        if (value < 1.0)
        {
            double halves = System.Math.Round(value * 2, System.MidpointRounding.AwayFromZero);
            // Below 1% the value is rounded to halves, so the only possible outputs are "0", "0.5"
            // or "1".
            return halves == 1 ? "0.5" : (halves / 2).ToString("0", Invariant);
        }

        return System.Math.Round(value, System.MidpointRounding.AwayFromZero)
            .ToString("0", Invariant);
    }

    /// <summary>
    /// The key is in half-percent units, so it changes exactly when the Percent text does. For
    /// example, 0.5% is 1 and 37% is 74.
    /// </summary>
    public static int ReadoutKey(double fraction)
    {
        if (!double.IsFinite(fraction))
        {
            return -1;
        }

        double value = System.Math.Clamp(fraction, 0, 1) * 100.0;
        return value < 1.0
            ? (int)System.Math.Round(value * 2, System.MidpointRounding.AwayFromZero)
            : 2 * (int)System.Math.Round(value, System.MidpointRounding.AwayFromZero);
    }
}
