using System;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// The pure geometry core of the alert presenter: the pointer-claim rule, the
/// "what fits at this scale" width, the toast lane's bounds and stacking, and the
/// wrapped-label width.
/// </summary>
/// <remarks>
/// No globals, time or app state: every answer is a pure function of its arguments.
/// Godot-free.
/// </remarks>
public static class AlertStackRules
{
    /// <summary>
    /// An action chip claims its rect while it has actions and its alpha is at or above
    /// this floor. Below the floor the chip has faded to invisible, so the pointer passes.
    /// </summary>
    public const float MinInteractiveAlpha = 0.05f;

    /// <summary>The narrowest an alert chip may be made to fit its label.</summary>
    public const double MinChipWidthPx = 120;

    /// <summary>The narrowest label wrap width a chip goes to when its pill is viewport-capped.</summary>
    public const double MinChipLabelWidthPx = 60;

    /// <summary>
    /// The simultaneity ceiling: at most two one-liners are meant to render at once.
    /// </summary>
    public const int MaxVisibleToasts = 2;

    /// <summary>
    /// The visible-toast lane's width cap, so long labels wrap at this cap while still
    /// capped by the viewport.
    /// </summary>
    public const double LaneMaxWidthPx = 560;

    /// <summary>
    /// The lane's clearance below the status line's bottom.
    /// </summary>
    public const double LaneTopGapPx = 50;

    /// <summary>
    /// The lane's bottom bound as a fraction of the viewport height.
    /// </summary>
    public const double LaneMaxBottomFraction = 0.42;

    /// <summary>True when a chip with these inputs claims the point.</summary>
    public static bool ChipClaimsPointer(
        bool hasActions, float modulateAlpha,
        double rectLeft, double rectTop, double rectWidth, double rectHeight,
        double pointX, double pointY)
    {
        if (!hasActions) return false;
        // An alpha of exactly 0.05 still claims the pointer.
        if (modulateAlpha < MinInteractiveAlpha) return false;
        // Left and top edges count as inside, right and bottom as outside, so chips sharing an
        // edge never both claim a point. A zero or negative size claims nothing.
        return pointX >= rectLeft && pointX < rectLeft + rectWidth
            && pointY >= rectTop && pointY < rectTop + rectHeight;
    }

    /// <summary>
    /// The widest a chip's wrap width may go: the camera-panel row's width
    /// (<paramref name="viewportWidth"/> - insets - 2×<paramref name="sideMargin"/>),
    /// capped at <paramref name="laneMaxWidth"/> when given. Never below <paramref name="minWidth"/>.
    /// </summary>
    public static double MaxChipWidth(double viewportWidth, double insetLeft, double insetRight, double sideMargin, double minWidth, double laneMaxWidth = double.PositiveInfinity)
    {
        // The minimum is applied last, so it wins over both the viewport and the lane cap. A 1280
        // px viewport with 24 px margins gives 1232, capped to 560; a 200 px one gives 152, raised
        // to minWidth.
        return Math.Max(Math.Min(viewportWidth - insetLeft - insetRight - sideMargin * 2, laneMaxWidth), minWidth);
    }

    /// <summary>
    /// The same-text rule: two identical visible TRANSIENT one-liners collapse into one
    /// line. Comparison is exact text.
    /// </summary>
    public static bool IsDuplicateToast(bool existingIsTransient, string existingText, bool incomingIsTransient, string incomingText)
    {
        // The comparison is ordinal and case-sensitive, and both toasts must be transient.
        return existingIsTransient && incomingIsTransient
            && string.Equals(existingText, incomingText, StringComparison.Ordinal);
    }

    /// <summary>
    /// The toast lane's bottom bound: <paramref name="gap"/> above the controls'
    /// top clearance, and no more than <paramref name="maxBottomFraction"/> of the
    /// viewport. The tighter wins.
    /// </summary>
    public static double LaneBottom(double viewportHeight, double controlsTopClearance, double gap, double maxBottomFraction)
    {
        // With height 800, clearance 200 and gap 16, 584 is set against 336, so the result is 336.
        // The result may sit above the lane top, but the first toast still renders.
        return Math.Min(viewportHeight - controlsTopClearance - gap, viewportHeight * maxBottomFraction);
    }

    /// <summary>
    /// Lays the toasts out as a strict stack from <paramref name="laneTop"/>,
    /// <paramref name="gap"/> apart in rank order, writing every top, and returns how many
    /// render: the longest prefix whose toasts' bottoms stay within <paramref name="laneBottom"/>.
    /// The first toast always renders. Allocation-free.
    /// </summary>
    public static int LayoutLane(ReadOnlySpan<float> heights, Span<float> tops, float laneTop, float laneBottom, float gap)
    {
        int visible = 0;
        float top = laneTop;
        bool overflowed = false;
        int n = heights.Length;
        // The top advances for every toast, overflowed or not, so tops must be at least as long as
        // heights.
        for (int i = 0; i < n; top += heights[i] + gap, i++)
        {
            tops[i] = top;
            // Once one toast overflows, later ones never count even if they would fit. With
            // heights of 40, a gap of 10 and a lane from 100 to 200, the bottoms are 140, 190 and
            // 240, so two render.
            if (!overflowed && (i == 0 || top + heights[i] <= laneBottom))
                visible++;
            else
                overflowed = true;
        }
        return visible;
    }

    /// <summary>
    /// The label wrap width for a toast chip fitting its lane:
    /// <paramref name="maxChipWidth"/> minus the chip's measured horizontal chrome,
    /// never below <paramref name="minLabelWidth"/>.
    /// </summary>
    public static double WrappedLabelWidth(double maxChipWidth, double chromeWidth, double minLabelWidth)
    {
        // Chrome wider than the max chip width yields minLabelWidth.
        return Math.Max(maxChipWidth - chromeWidth, minLabelWidth);
    }
}
