namespace GarleZa.UI;

/// <summary>
/// Pure pointer-intent rules for pressed-part gestures, kept outside the UI so the
/// gesture boundary cases are directly testable.
/// </summary>
internal static class BuilderPartDragGate
{
    public const double MouseThresholdPixels = 6.0;
    public const double TouchThresholdLogicalPixels = 11.0;

    /// <summary>
    /// The touch threshold scales with the UI scale but never drops below the mouse threshold.
    /// Scale 2 gives 22 px, and scale 0.5 gives 6 px, not 5.5.
    /// </summary>
    public static double ThresholdPixels(bool touchFriendly, double uiScale)
        => !touchFriendly ? MouseThresholdPixels
            : Math.Max(MouseThresholdPixels, TouchThresholdLogicalPixels * uiScale);

    /// <summary>True when the pointer travel reaches the threshold; a negative threshold
    /// counts as zero.</summary>
    public static bool CrossedThreshold(double deltaX, double deltaY, double thresholdPixels)
    {
        double threshold = Math.Max(0, thresholdPixels);
        // Squared lengths are compared, so no square root is needed. Exactly reaching the
        // threshold counts, so a zero threshold is crossed even with no movement.
        return deltaX * deltaX + deltaY * deltaY >= threshold * threshold;
    }

    /// <summary>A move applies only while movement is armed, and then only when no press is
    /// pending or the pending press has already become a drag.</summary>
    public static bool CanMove(
        bool movementArmed,
        bool hasPendingPress,
        bool pendingPressBecameDrag)
        => movementArmed && (!hasPendingPress || pendingPressBecameDrag);
}
