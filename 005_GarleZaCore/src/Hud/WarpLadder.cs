/*
 * Integer helpers for the time-warp selector. They map a pointer position to a rung, clamp a rung
 * to an unlocked cap, flag rates that are powers of 1000, and turn scroll-wheel input into whole
 * steps.
 */
namespace GarleZa.Core.Hud;

public static class WarpLadder
{
    /// <summary>
    /// Rungs are pitch apart starting at 0, and rounding picks the nearest one. For example, x =
    /// 2.6 × pitch lands on rung 3, before the count clamp.
    /// </summary>
    public static int TierAt(float x, float pitch, int count)
    {
        return count <= 1 || !(pitch > 0) || float.IsNaN(x)
            ? 0
            : System.Math.Clamp((int)System.MathF.Floor(x / pitch + 0.5f), 0, count - 1);
    }

    public static int Selectable(int tier, int cap, int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        int top = System.Math.Clamp(cap, 0, count - 1);
        return System.Math.Clamp(tier, 0, top);
    }

    public static bool IsPastCap(int tier, int cap, int count)
    {
        return tier > System.Math.Clamp(cap, 0, System.Math.Max(0, count - 1));
    }

    /// <summary>
    /// True for 1, 1000, 1000000 and so on. Factors of 1000 are stripped while they divide exactly,
    /// so 2000 reduces to 2 and fails.
    /// </summary>
    public static bool IsMajor(double rate)
    {
        if (!(rate >= 1) || double.IsInfinity(rate))
        {
            return false;
        }

        while (rate >= 1000 && rate % 1000 == 0)
        {
            rate /= 1000;
        }

        return rate == 1;
    }

    /// <summary>
    /// Bit i is set when rate i is major; only the first 64 rates fit in the mask.
    /// </summary>
    public static ulong MajorMask(System.Collections.Generic.IReadOnlyList<double> rates, int count)
    {
        ulong mask = 0;
        int top = System.Math.Min(System.Math.Min(count, rates.Count), 64);
        for (int i = 0; i < top; i++)
        {
            if (IsMajor(rates[i]))
            {
                mask |= 1UL << i;
            }
        }

        return mask;
    }

    /// <summary>
    /// Keeps the fractional remainder between calls and drops it on a direction change. For
    /// example, 0.6 then 0.6 yields 0 and then 1 step with about 0.2 left; a following -0.3
    /// discards that 0.2 first.
    /// </summary>
    public static int TakeWheelSteps(ref float accumulated, float amount)
    {
        if (float.IsNaN(amount) || amount == 0)
        {
            return 0;
        }

        if (accumulated != 0 && System.MathF.Sign(accumulated) != System.MathF.Sign(amount))
        {
            accumulated = 0;
        }

        accumulated += amount;
        int steps = (int)System.MathF.Truncate(accumulated);
        accumulated -= steps;
        return steps;
    }
}
