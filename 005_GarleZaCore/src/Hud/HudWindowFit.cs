namespace GarleZa.Core.Hud;

/// <summary>
/// The arithmetic that keeps a HUD window's remembered geometry inside its display as that display
/// shrinks. Pure and free of the UI framework. All sizes are in design points; the caller supplies
/// saved rectangles, natural sizes and measured extents and applies the result.
/// </summary>
public static class HudWindowFit
{
    /// <summary>
    /// A window's size for a display area: its requested size, cut down only when the area is
    /// smaller than that, and never below the window's own floor.
    /// </summary>
    public static (double Width, double Height) Size(double naturalWidth, double naturalHeight,
        double minWidth, double minHeight, double roomWidth, double roomHeight) =>
        (Axis(naturalWidth, minWidth, roomWidth), Axis(naturalHeight, minHeight, roomHeight));

    /// <summary>A window's size held to the window's own floor and the room behind it.</summary>
    private static double Axis(double natural, double min, double room) =>
        Math.Max(Math.Min(natural, room), Math.Min(min, natural));

    /// <summary>
    /// A window's rectangle after the display changed: sized to fit the area and moved only as far
    /// as needed to stay inside it, so an untouched rectangle comes back unchanged.
    /// </summary>
    public static HudRect Fit(HudRect wanted, HudRect area, double minWidth, double minHeight)
    {
        (double width, double height) = Size(wanted.Width, wanted.Height, minWidth, minHeight,
            Math.Max(0, area.Width), Math.Max(0, area.Height));
        // Size lets the floor beat the room but not the natural size: natural 300, floor 200, room
        // 150 gives 200. The right-edge clamp runs first, so a window wider than the area pins to
        // its left edge; area 0–800, width 300, x 600 becomes 500.
        double x = Math.Max(area.X, Math.Min(wanted.X, area.Right - width));
        double y = Math.Max(area.Y, Math.Min(wanted.Y, area.Bottom - height));
        return new HudRect(x, y, width, height);
    }

    /// <summary>
    /// Moves a window up, and cuts it short where it must, so it keeps <paramref name="gap"/> clear
    /// of the overlapping windows below it, never above the area's top and never below the window's
    /// own floor height. Only obstacles whose top lies below the window's top are weighed;
    /// <paramref name="obstacles"/> are visited in the order given.
    /// </summary>
    public static HudRect KeepClearBelow(HudRect rect, HudRect area,
        IReadOnlyList<HudRect> obstacles, double gap, double minHeight)
    {
        // Moving up for one obstacle can bring an earlier one into overlap, so passes repeat while
        // anything moved, capped at Count + 1 so mutual pushes cannot loop forever.
        for (int pass = 0; pass <= obstacles.Count; pass++)
        {
            bool moved = false;
            for (int i = 0; i < obstacles.Count; i++)
            {
                HudRect other = obstacles[i];
                // Skipped unless the columns overlap, the bottom plus gap reaches the obstacle,
                // the window starts above the obstacle's bottom and the obstacle's top lies below
                // the window's top.
                if (rect.X >= other.Right || rect.Right <= other.X || rect.Bottom + gap <= other.Y
                    || rect.Y >= other.Bottom || other.Y <= rect.Y)
                    continue;
                double room = other.Y - gap;
                // The bottom lands gap above the obstacle, the top stopping at the area's top; any
                // shortfall comes off the height, down to the floor. y 500, height 200, obstacle
                // at 600, gap 10 gives top 390.
                double top = Math.Max(area.Y, Math.Min(rect.Y, room - rect.Height));
                double height = Math.Max(Math.Min(rect.Height, room - top), Math.Min(minHeight, rect.Height));
                var adjusted = new HudRect(rect.X, top, rect.Width, height);
                // A rectangle already held at its limits does not count as moved, so the passes
                // can end.
                if (adjusted == rect)
                    continue;
                rect = adjusted;
                moved = true;
            }
            if (!moved)
                break;
        }
        return rect;
    }

    /// <summary>
    /// Whether a window's body scrolls vertically and horizontally. A vertical scrollbar narrows
    /// the body, so the rows may then need a horizontal scrollbar as well; a horizontal scrollbar
    /// takes its strip from the height, which may in turn make the body scroll vertically.
    /// </summary>
    public static (bool Vertical, bool Horizontal) BodyScrolls(double width, double height,
        double wholeWidth, double wholeHeight, double bar, double hbar)
    {
        bool vertical = Scrolls(wholeHeight, height);
        bool horizontal = Scrolls(wholeWidth + (vertical ? bar : 0), width);
        // One re-check suffices: horizontal is already true, so the added vertical bar changes
        // nothing further.
        if (horizontal && !vertical && Scrolls(wholeHeight + hbar, height))
            vertical = true;
        return (vertical, horizontal);
    }

    /// <summary>
    /// The width a window asks its host for while its rows still scroll sideways: its requested
    /// width, widened only as far as those rows plus <paramref name="gutter"/> need.
    /// </summary>
    public static double ScrollingWidth(double naturalWidth, double contentWidth, double gutter) =>
        Math.Max(naturalWidth, contentWidth + Math.Max(0, gutter));

    /// <summary>
    /// <paramref name="rect"/> with its width raised toward <paramref name="width"/>, no further than
    /// <paramref name="area"/> is wide, and moved left only as far as needed to stay inside it.
    /// Height and vertical position never move, and a rectangle is never narrowed.
    /// </summary>
    public static HudRect Widen(HudRect rect, HudRect area, double width)
    {
        double reach = Math.Max(rect.Width, Math.Min(width, area.Width));
        if (reach <= rect.Width)
            return rect;
        double x = Math.Max(area.X, Math.Min(rect.X, area.Right - reach));
        return rect with { X = x, Width = reach };
    }

    /// <summary>
    /// The outer size of a window whose body is a square: the side is as large as
    /// <paramref name="width"/>, <paramref name="roomWidth"/> and <paramref name="roomHeight"/>
    /// together allow after <paramref name="chromeWidth"/> and <paramref name="chromeHeight"/>,
    /// never below <paramref name="minSide"/> or the window's own floor, and rounded down to whole
    /// points so the frame never reaches past the pixels it was handed.
    /// </summary>
    public static (double Width, double Height) Square(double width, double minWidth,
        double chromeWidth, double chromeHeight, double minSide, double roomWidth, double roomHeight)
    {
        double side = Math.Min(width - chromeWidth,
            Math.Min(roomWidth - chromeWidth, roomHeight - chromeHeight));
        side = Math.Max(side, Math.Max(minSide, minWidth - chromeWidth));
        // The epsilons keep near-integers from stepping a whole point: width 250, chrome 10 ×
        // 30.4, room 400 × 300 gives side 240 and size 250 × 271.
        side = Math.Floor(side + 1e-6);
        return (side + chromeWidth, Math.Ceiling(side + chromeHeight - 1e-6));
    }

    /// <summary>
    /// Whether content extends past a body: past it by more than a rounding margin, the slack
    /// measurements drift by without the content scrolling at all.
    /// </summary>
    public static bool Scrolls(double content, double body) => content > body + 0.5;
}
