namespace GarleZa.UI;

/// <summary>Stateless size-model limits shared by the Builder slider and the untrusted-snapshot
/// clamp. One method owns the width→height curve; no game code may grow a second copy.</summary>
internal static class BuilderTankSizeLimits
{
    public const int CurveMinWidthCells = 1;
    public const int CurveMaxWidthCells = 44;
    public const int CurveMinHeightCells = 24;
    public const int CurveMaxHeightCells = 176;

    /// <summary>
    /// Widths outside 1..44 take the end heights, so width 0 gives 24 and width 50 gives 176.
    /// </summary>
    public static int HeightMaxForWidth(int widthCells)
    {
        // This maps linearly onto heights 24..176. For example, width 23 gives fraction 22/43, and
        // 152 × 0.5116 = 77.77 rounds to 78, so the height is 102.
        double fraction = (Math.Clamp(widthCells, CurveMinWidthCells, CurveMaxWidthCells)
            - CurveMinWidthCells) / (double)(CurveMaxWidthCells - CurveMinWidthCells);
        int span = CurveMaxHeightCells - CurveMinHeightCells;
        return CurveMinHeightCells
            + (int)Math.Round(span * fraction, MidpointRounding.AwayFromZero);
    }

    /// <summary>The bounded Builder height slider must retain the restored value even during
    /// the model-sync frame before the slider's own width-follow runs.</summary>
    public static int HeightSliderMax(int widthCells, int heightCells)
        => Math.Max(HeightMaxForWidth(widthCells), Math.Clamp(heightCells, 1, 200));
}
