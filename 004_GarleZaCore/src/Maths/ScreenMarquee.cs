namespace GarleZa.Core.Maths;

/// <summary>An axis-aligned selection rectangle in screen pixels; the four edges are inclusive.</summary>
public readonly record struct ScreenMarquee(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>Pointer travel (pixels, mouse/pen) below which a press-release is a click rather than a marquee.</summary>
    public const double MouseDragSlopPx = 6.0;

    /// <summary>How long a touch must rest before a marquee starts.</summary>
    public const ulong TouchHoldMs = 250;

    /// <summary>The rectangle spanned by two opposite corners, whatever their order.</summary>
    public static ScreenMarquee FromCorners(double ax, double ay, double bx, double by) =>
        new(System.Math.Min(ax, bx), System.Math.Min(ay, by), System.Math.Max(ax, bx), System.Math.Max(ay, by));

    /// <summary>Whether a point lies within the inclusive bounds; false for NaN or infinite coordinates.</summary>
    public bool Contains(double x, double y) =>
        double.IsFinite(x) && double.IsFinite(y) && x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>The horizontal extent in pixels.</summary>
    public double Width => MaxX - MinX;

    /// <summary>The vertical extent in pixels.</summary>
    public double Height => MaxY - MinY;

    /// <summary>Whether pointer travel from the press to the current point has reached the slop distance.</summary>
    public static bool IsDrag(double startX, double startY, double x, double y, double slopPx)
    {
        var dx = x - startX;
        var dy = y - startY;
        // Squared distances avoid a square root, and >= makes travel of exactly the slop count as
        // a drag. Example: slop 6 with dx 3, dy 5 gives 34 < 36, a click; dx 6, dy 0 gives 36, a
        // drag.
        return (dx * dx) + (dy * dy) >= slopPx * slopPx;
    }
}
