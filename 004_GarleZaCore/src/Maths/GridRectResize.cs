namespace GarleZa.Core.Maths;

/// <summary>
/// Resize moves for a grid rectangle: whole-cell moves with a one-cell floor, and sub-cell
/// moves either freeform (independent spans) or proportional (shape kept at corners).
/// </summary>
public static class GridRectResize
{
    /// <summary>
    /// Default floor (cells) for sub-cell edits.
    /// </summary>
    public const double FreeMinCells = 0.05;

    /// <summary>
    /// True for the four corner handles.
    /// </summary>
    public static bool IsCorner(GridRectHandle h)
        => h is GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMaxXMinY or GridRectHandle.CornerMinXMaxY or GridRectHandle.CornerMaxXMaxY;

    /// <summary>
    /// Applies a resize to the integer cell extents with a one-cell floor: the dragged edge(s)
    /// follow the pointer snapped to whole cells and the opposite side stays. Returns the input
    /// (extents floored at one cell) for any other handle.
    /// </summary>
    public static (long x, long y, long w, long h) Apply(
        long x, long y, long w, long h, GridRectHandle handle, double pointerX, double pointerY)
    {
        // Flooring first means every result, including the default case, has at least one cell
        // each way.
        if (w < 1)
        {
            w = 1;
        }

        if (h < 1)
        {
            h = 1;
        }

        switch (handle)
        {
            case GridRectHandle.EdgeMinX: return StretchX(x, y, w, h, pointerX, true);
            case GridRectHandle.EdgeMaxX: return StretchX(x, y, w, h, pointerX, false);
            case GridRectHandle.EdgeMinY: return StretchY(x, y, w, h, pointerY, true);
            case GridRectHandle.EdgeMaxY: return StretchY(x, y, w, h, pointerY, false);
            case GridRectHandle.CornerMinXMinY: return Corner(x, y, w, h, pointerX, pointerY, true, true);
            case GridRectHandle.CornerMaxXMinY: return Corner(x, y, w, h, pointerX, pointerY, false, true);
            case GridRectHandle.CornerMinXMaxY: return Corner(x, y, w, h, pointerX, pointerY, true, false);
            case GridRectHandle.CornerMaxXMaxY: return Corner(x, y, w, h, pointerX, pointerY, false, false);
            default: return (x, y, w, h);
        }
    }

    private static (long x, long y, long w, long h) StretchX(long x, long y, long w, long h, double px, bool minSide)
    {
        long anchor = minSide ? x + w : x; // the opposite edge stays
        // With the max side at x = 2 and the pointer at 5.4, the span is 3.4 and snaps to 3 cells.
        // A pointer past the anchor still yields 1.
        long width = SnapExtent(minSide ? anchor - px : px - anchor);
        // On the min side the anchor stays the right edge and x moves with the snapped width.
        return minSide ? (anchor - width, y, width, h) : (anchor, y, width, h);
    }

    private static (long x, long y, long w, long h) StretchY(long x, long y, long w, long h, double py, bool minSide)
    {
        // The opposite edge stays, as in StretchX.
        long anchor = minSide ? y + h : y;
        long height = SnapExtent(minSide ? anchor - py : py - anchor);
        return minSide ? (x, anchor - height, w, height) : (x, anchor, w, height);
    }

    private static (long x, long y, long w, long h) Corner(
        long x, long y, long w, long h, double px, double py, bool minX, bool minY)
    {
        (long nx, _, long nw, _) = StretchX(x, y, w, h, px, minX);
        (_, long ny, _, long nh) = StretchY(x, y, w, h, py, minY);
        // Each axis snaps on its own, so whole-cell corners do not keep the aspect ratio.
        return (nx, ny, nw, nh);
    }

    private static long SnapExtent(double span)
    {
        // Halves round away from zero, so 2.5 becomes 3. Zero or negative spans fall to the
        // one-cell floor.
        long cells = (long)Math.Round(span, MidpointRounding.AwayFromZero);
        return Math.Max(cells, 1);
    }

    /// <summary>
    /// Sub-cell move, edges independent (freeform): each dragged edge follows the pointer along
    /// its axis while the opposite edge stays, each span floored at the minimum extent
    /// (default <see cref="FreeMinCells"/>).
    /// </summary>
    public static (double x, double y, double w, double h) ApplyFreeIndependent(
        double x, double y, double w, double h, GridRectHandle handle, double pointerX, double pointerY,
        double minExtent = FreeMinCells)
    {
        // A negative floor counts as zero.
        minExtent = Math.Max(minExtent, 0.0);
        // Undersized inputs are raised first, so the edges derived from them agree with the floor.
        w = Math.Max(w, minExtent);
        h = Math.Max(h, minExtent);
        // A handle drags at most one edge per axis; an edge handle leaves the other axis
        // untouched.
        bool stretchMinX = handle is GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMinXMaxY or GridRectHandle.EdgeMinX;
        bool stretchMaxX = handle is GridRectHandle.CornerMaxXMinY or GridRectHandle.CornerMaxXMaxY or GridRectHandle.EdgeMaxX;
        bool stretchMinY = handle is GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMaxXMinY or GridRectHandle.EdgeMinY;
        bool stretchMaxY = handle is GridRectHandle.CornerMinXMaxY or GridRectHandle.CornerMaxXMaxY or GridRectHandle.EdgeMaxY;

        // The right edge stays and x moves. A pointer past that edge stops at the floor and the
        // rectangle does not flip.
        if (stretchMinX)
        {
            double rightEdge = x + w;
            w = Math.Max(rightEdge - pointerX, minExtent);
            x = rightEdge - w;
        }
        else if (stretchMaxX)
        {
            w = Math.Max(pointerX - x, minExtent);
        }

        if (stretchMinY)
        {
            double topEdge = y + h;
            h = Math.Max(topEdge - pointerY, minExtent);
            y = topEdge - h;
        }
        else if (stretchMaxY)
        {
            h = Math.Max(pointerY - y, minExtent);
        }

        return (x, y, w, h);
    }

    /// <summary>
    /// Sub-cell move, corners proportional (shape kept): the opposite corner stays and both spans
    /// scale by <see cref="ProportionalScale"/>, each at least the minimum extent (default
    /// <see cref="FreeMinCells"/>). Edge handles take the freeform move.
    /// </summary>
    public static (double x, double y, double w, double h) ApplyFreeProportional(
        double x, double y, double w, double h, GridRectHandle handle, double pointerX, double pointerY,
        double minExtent = FreeMinCells)
    {
        // An edge handle has no corner about which to keep the shape.
        if (!IsCorner(handle))
        {
            return ApplyFreeIndependent(x, y, w, h, handle, pointerX, pointerY, minExtent);
        }

        // A negative floor counts as zero, as in ApplyFreeIndependent.
        minExtent = Math.Max(minExtent, 0.0);
        w = Math.Max(w, minExtent);
        h = Math.Max(h, minExtent);
        bool minX = handle is GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMinXMaxY;
        bool minY = handle is GridRectHandle.CornerMinXMinY or GridRectHandle.CornerMaxXMinY;
        double anchorX = minX ? x + w : x;
        double anchorY = minY ? y + h : y;
        // Spans are signed: dragging past the anchor makes them negative, and the floor in
        // ProportionalScale then applies.
        double spanX = minX ? anchorX - pointerX : pointerX - anchorX;
        double spanY = minY ? anchorY - pointerY : pointerY - anchorY;
        // A 4×2 rectangle dragged to spans of 6×2 scales by max(1.5, 1) = 1.5 and becomes 6×3.
        double scale = ProportionalScale(w, h, spanX, spanY, minExtent);

        double newW = w * scale;
        double newH = h * scale;
        return (minX ? anchorX - newW : anchorX, minY ? anchorY - newH : anchorY, newW, newH);
    }

    /// <summary>
    /// The proportional resize's scale factor: the larger of the drag's span ratios
    /// (<paramref name="spanW"/> / <paramref name="w"/>, <paramref name="spanH"/> / <paramref name="h"/>),
    /// raised so that both spans keep at least <paramref name="minExtent"/>.
    /// </summary>
    public static double ProportionalScale(double w, double h, double spanW, double spanH, double minExtent = FreeMinCells)
    {
        // A non-positive extent has no shape to keep.
        if (w <= 0.0 || h <= 0.0)
        {
            return 1.0;
        }

        // The larger ratio wins, so the rectangle grows to reach the pointer on both axes.
        double fromSpan = Math.Max(spanW / w, spanH / h);
        // With w = 4, h = 0.1 and a minimum of 0.05, the floor scale is 0.5, so h never shrinks
        // below 0.05.
        double fromFloor = Math.Max(minExtent / w, minExtent / h);
        return Math.Max(fromSpan, fromFloor);
    }
}
