namespace GarleZa.UI;

/// <summary>
/// Pure palette-gesture rules, kept free of the UI so the boundaries are directly testable:
/// a wheel scrolls the palette only while the list can scroll, the pointer is inside the dock
/// and the list axis is not outweighed by the cross axis; a scroll that leaves the dock may
/// become a part pickup.
/// </summary>
internal static class BuilderPaletteGesture
{
    /// <summary>Largest cross-axis to list-axis ratio a wheel may have and still scroll the
    /// palette; a tie still scrolls.</summary>
    public const double ScrollMaxSlope = 1.0;

    /// <summary>
    /// True when a wheel is a palette scroll rather than a drag. <paramref name="horizontal"/>
    /// is the horizontal part layout, where the LIST axis is the horizontal one.
    /// </summary>
    public static bool IsScroll(double deltaX, double deltaY, bool listCanScroll,
        bool insideDock, bool horizontal = false)
    {
        // In the horizontal layout the axes swap, so a vertical wheel becomes cross-axis travel
        // there.
        double along = horizontal ? deltaX : deltaY;
        double across = horizontal ? deltaY : deltaX;
        // A wheel with no list-axis travel never scrolls, even when the cross axis is zero too. A
        // 45-degree wheel, where |across| equals |along|, still scrolls.
        return listCanScroll && insideDock && along != 0
            && Math.Abs(across) <= ScrollMaxSlope * Math.Abs(along);
    }

    /// <summary>
    /// True when a gesture that opened as a palette scroll has left the dock and should
    /// become a part pickup: only while dragging is not blocked and the list has scrolled
    /// no farther than can still be recovered.
    /// </summary>
    public static bool ScrollBecomesPickup(bool insideDock, bool dragBlocked,
        double scrolledPixels, double maxRecoverablePixels)
        => !insideDock && !dragBlocked
           && Math.Abs(scrolledPixels) <= maxRecoverablePixels;
}
