namespace GarleZa.Core.Bodies;

/// <summary>
/// The renderer's fixed bound for halo depth as a fraction of the radius.
/// </summary>
public static class HaloDepth
{
    public const double MaximumFraction = 0.25;

    public static double Fraction(
        double radius,
        double maxAbsHeight,
        double carvedDepression)
    {
        // A zero, negative or NaN radius gives no halo depth.
        if (!(radius > 0.0))
        {
            return 0.0;
        }

        // Negative inputs count as zero. A radius of 1000 with 100 + 50 of relief gives 0.15;
        // relief of 300 clamps to 0.25.
        double sourceRelief = Math.Max(0.0, maxAbsHeight)
                              + Math.Max(0.0, carvedDepression);
        return Math.Clamp(sourceRelief / radius, 0.0, MaximumFraction);
    }
}
