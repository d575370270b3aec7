
/*
 * Gives how fast a target's clock runs relative to the world's time scale, clamped to [1e-12,
 * 1e6]. It falls back to 1 if the target rate is NaN, infinite or negative, or the world scale is
 * not finite or not positive.
 */
namespace GarleZa.Core.Sim;

public static class NavTargetClock
{
    public const double MinimumRatio = 1e-12;
    public const double MaximumRatio = 1e6;

    public static double Ratio(WorldState world, Vessel target)
    {
        double targetRate = target.ClockRate;
        if (double.IsNaN(targetRate)) return 1.0;

        double worldRate = world.TimeScale;
        if (!double.IsFinite(worldRate) || worldRate <= 0.0 ||
            !double.IsFinite(targetRate) || targetRate < 0.0) return 1.0;

        // For example, a target rate of 2 against a scale of 4 gives 0.5. A rate of 0 clamps to
        // 1e-12.
        double ratio = targetRate / worldRate;
        return ratio < MinimumRatio ? MinimumRatio :
               ratio > MaximumRatio ? MaximumRatio : ratio;
    }
}
