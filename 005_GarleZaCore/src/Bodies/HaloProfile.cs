namespace GarleZa.Core.Bodies;

/// <summary>
/// The far-halo density law.
/// </summary>
public static class HaloProfile
{
    public const double CloseTail = 0.35;
    public const double TailFadeStartRatio = 0.6;
    public const double TailFadeEndRatio = 4.0;

    /// <summary>
    /// Tail multiplier for a halo whose radius is this many viewports. Small
    /// halos (below <see cref="TailFadeStartRatio"/> viewports) keep the full
    /// tail of 1; large ones (from <see cref="TailFadeEndRatio"/> up) use
    /// <see cref="CloseTail"/>, with a smoothstep between the two.
    /// </summary>
    public static double Tail(double radiusPixels, double viewportPixels)
    {
        // Missing, zero or non-finite sizes fall back to the full tail.
        if (!(radiusPixels > 0.0) || !(viewportPixels > 0.0)
            || !double.IsFinite(viewportPixels))
        {
            return 1.0;
        }
        double radiusRatio = radiusPixels / viewportPixels;
        // An infinite radius passes the check above and ends here with the close tail.
        if (!double.IsFinite(radiusRatio))
        {
            return CloseTail;
        }
        double blend = (radiusRatio - TailFadeStartRatio)
                       / (TailFadeEndRatio - TailFadeStartRatio);
        double t = Math.Clamp(blend, 0.0, 1.0);
        // This is a smoothstep of t. A ratio of 2.3 gives t 0.5 and smoothstep 0.5, so the tail is
        // 1 − 0.65 × 0.5 = 0.675.
        return 1.0 - (1.0 - CloseTail) * t * t * (3.0 - 2.0 * t);
    }
}
