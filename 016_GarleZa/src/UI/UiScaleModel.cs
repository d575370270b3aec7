/*
 * Derives an automatic UI scale from a window's logical size, treating the shorter side as width
 * so orientation does not matter.
 */
using System;

namespace GarleZa.UI;

public static class UiScaleModel
{
    public const double BaseWidth = 1280;
    public const double BaseHeight = 720;
    public const double MobilePortraitSizeScale = 1.85;
    public const double MinAutoScale = 0.90;
    public const double MaxAutoScale = 3;
    public const double MaxDesktopSizeScale = MobilePortraitSizeScale;

    public static double AutoScale(double logicalWidth, double logicalHeight, bool mobile, double dpiScale)
    {
        double width = Math.Min(logicalWidth, logicalHeight);
        double height = Math.Max(logicalWidth, logicalHeight);
        if (mobile)
        {
            double portrait = Math.Clamp(MobilePortraitSizeScale * dpiScale, MinAutoScale, MaxAutoScale);
            // For example, on mobile at dpi 1 with a 720-wide side, 1.85 * 720 / 1280 gives about
            // 1.04.
            return Math.Max(MinAutoScale, portrait * width / BaseWidth);
        }

        // For example, 1920x1080 gives min(1.5, 1.5) = 1.5, kept within 0.90 to 1.85.
        return Math.Clamp(Math.Min(height / BaseWidth, width / BaseHeight), MinAutoScale, MaxDesktopSizeScale);
    }
}
