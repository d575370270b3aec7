/*
 * Counts how many whole lines fit a height, never fewer than minimum or zero.
 */
using System;

namespace GarleZa.Core.Hud;

public static class HudLineFit {
    public static int LinesThatFit(double height, double lineHeight, double gap, int minimum) {
        if (!(lineHeight > 0) || !double.IsFinite(height)) {
            return Math.Max(0, minimum);
        }
        // With height 95, gap 5 and lineHeight 20, floor(100.5 / 20) gives 5.
        int fit = (int)Math.Floor((height + gap + 0.5) / lineHeight);
        return Math.Max(Math.Max(0, minimum), fit);
    }
}
