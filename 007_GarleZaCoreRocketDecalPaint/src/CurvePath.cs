namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// A curve tool's anchor points and the sampling that turns them into stamps.
///
/// The anchors are stored; the curve is recomputed from them, so the user can pull
/// a middle point after seeing how it bends. The smoothing is Catmull–Rom, which
/// passes through every anchor, so the committed stroke goes exactly through each
/// placed point.
/// </summary>
public sealed class CurvePath
{
    /// <summary>The points the curve passes through, in cells.</summary>
    public readonly List<(double X, double Y)> Anchors = [];

    /// <summary>
    /// Whether the curve is a Catmull-Rom spline through the anchors, or straight
    /// segments between them. Smooth is the default.
    /// </summary>
    public bool Smooth { get; set; } = true;

    /// <summary>Close the loop back to the first anchor. A closed curve needs three
    /// anchors to mean anything; with two it is the same as an open one.</summary>
    public bool Closed { get; set; }

    /// <summary>
    /// The number of anchors, not the number of sampled points.
    /// </summary>
    public int Count => Anchors.Count;
    /// <summary>
    /// Closed is reset too, so a fresh curve always starts open.
    /// </summary>
    public void Clear() { Anchors.Clear(); Closed = false; }

    /// <summary>
    /// The anchor nearest the cell under (x,y) within <paramref name="radius"/>, or
    /// -1. This lets an existing point be grabbed and dragged rather than always
    /// adding a new one at the end.
    /// </summary>
    public int HitTest(double x, double y, double radius)
    {
        // The radius shrinks to the best distance found so far. Only nearer anchors replace the
        // current pick, but ties go to the later anchor. A negative radius always returns -1.
        int best = -1;
        double r = radius;
        for (int i = 0; i < Anchors.Count; i++)
        {
            double dx = Anchors[i].X - x, dy = Anchors[i].Y - y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d <= r) { r = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// The curve, sampled at no coarser than <paramref name="stepCells"/> so the
    /// stroke has no gaps. Stroke → stamps is then exactly what freehand already
    /// does, which is how the two stay consistent.
    /// </summary>
    public void Sample(double stepCells, List<StrokePoint> output)
    {
        output.Clear();
        if (Anchors.Count == 0) return;

        // Closing the loop is sampling it as a Catmull-Rom of the anchors
        // returned to the first.
        var knots = new List<StrokePoint>(Anchors.Count + 3);
        foreach (var (x, y) in Anchors) knots.Add(new StrokePoint(x, y, 1, 0));
        // The first anchor is repeated at the end so the loop returns to it. With two or fewer
        // anchors nothing is appended, and the curve stays open.
        if (Closed && Anchors.Count > 2) knots.Add(knots[0]);

        // Only a single anchor gets here, and it becomes one stamp.
        if (knots.Count == 1) { output.Add(knots[0]); return; }

        // Two knots give no neighbours to bend by, so they are drawn as a straight segment.
        if (!Smooth || knots.Count == 2)
        {
            ShapeRecognizer.Densify(knots, stepCells, output);
        }
        else if (Closed && Anchors.Count > 2)
        {
            // Wrap the knots with the tangent neighbours from the other end of the
            // loop, so the closing segment is curved like the rest.
            var ring = new List<StrokePoint>(knots.Count + 2)
            {
                knots[knots.Count - 2],          // p_last, the tangent behind the wrap
            };
            // For three anchors A, B, C, the ring is C, A, B, C, A, B. C and the trailing B act as
            // tangents, so the segment from C back to A bends like the others.
            ring.AddRange(knots);                // p0..p_last
            ring.Add(knots[1]);                  // p1, the tangent past the wrap
            var whole = new List<StrokePoint>();
            // The extra ring ends also produce samples, so the result is trimmed below.
            StrokeStabilizer.CatmullRom(ring, stepCells, whole);

            // Keep the span between the first occurrence of the first knot and the
            // last occurrence of the closing knot.
            int first = IndexOfKnot(whole, knots[0]);
            // Searching from the end finds the closing copy of the first anchor rather than the
            // opening one.
            int last  = LastIndexOfKnot(whole, knots[^1]);
            // The bound check guards the fallback indices when a knot is not found exactly.
            for (int i = first; i <= last && i < whole.Count; i++) output.Add(whole[i]);
        }
        else
        {
            // Open curve: the spline runs from the first anchor to the last.
            StrokeStabilizer.CatmullRom(knots, stepCells, output);
        }

        // Every sample gets full pressure and a time that grows with its index, so
        // time is monotone along the kept samples.
        for (int i = 0; i < output.Count; i++)
            output[i] = new StrokePoint(output[i].X, output[i].Y, 1, i * 6.0);
    }

    /// <summary>
    /// If no sample lands within 1e-9 of the knot, this falls back to the start, so the trim keeps
    /// samples rather than dropping the whole curve.
    /// </summary>
    static int IndexOfKnot(List<StrokePoint> pts, StrokePoint knot)
    {
        for (int i = 0; i < pts.Count; i++)
            if (Math.Abs(pts[i].X - knot.X) < 1e-9 && Math.Abs(pts[i].Y - knot.Y) < 1e-9) return i;
        return 0;
    }

    /// <summary>
    /// If nothing matches, this falls back to the last sample, so the kept span still reaches the
    /// end.
    /// </summary>
    static int LastIndexOfKnot(List<StrokePoint> pts, StrokePoint knot)
    {
        for (int i = pts.Count - 1; i >= 0; i--)
            if (Math.Abs(pts[i].X - knot.X) < 1e-9 && Math.Abs(pts[i].Y - knot.Y) < 1e-9) return i;
        return pts.Count - 1;
    }
}

/// <summary>
/// Line, rectangle and ellipse outlines. These are not raster fills: a shape's
/// outline is the sample path the active brush then walks.
/// </summary>
public static class ShapeOutlines
{
    public static void Line(double x0, double y0, double x1, double y1, List<StrokePoint> output)
    {
        output.Clear();
        output.Add(new StrokePoint(x0, y0, 1, 0));
        // Only the two endpoints are emitted; times 0 and 1 order them.
        output.Add(new StrokePoint(x1, y1, 1, 1));
    }

    public static void Rectangle(double x0, double y0, double x1, double y1, List<StrokePoint> output)
    {
        output.Clear();
        output.Add(new StrokePoint(x0, y0, 1, 0));
        output.Add(new StrokePoint(x1, y0, 1, 1));
        output.Add(new StrokePoint(x1, y1, 1, 2));
        output.Add(new StrokePoint(x0, y1, 1, 3));
        // Five points for four sides. The repeated corner closes the outline, with times 0 through
        // 4.
        output.Add(new StrokePoint(x0, y0, 1, 4));   // close the loop
    }

    /// <summary>An ellipse inscribed in the dragged box, walked point by point so
    /// the brush makes it continuous rather than stamping isolated dots.</summary>
    public static void Ellipse(double x0, double y0, double x1, double y1, List<StrokePoint> output, int segments = 96)
    {
        output.Clear();
        double cx = (x0 + x1) * 0.5, cy = (y0 + y1) * 0.5;
        double rx = Math.Abs(x1 - x0) * 0.5, ry = Math.Abs(y1 - y0) * 0.5;
        // The loop runs to segments inclusive, so the last point repeats the first and closes the
        // ring. The default gives 97 points.
        for (int i = 0; i <= segments; i++)
        {
            double a = i * Math.PI * 2.0 / segments;
            output.Add(new StrokePoint(cx + Math.Cos(a) * rx, cy + Math.Sin(a) * ry, 1, i));
        }
    }

    /// <summary>Square up a dragged rectangle or ellipse.</summary>
    public static (double X, double Y) Constrain(double x0, double y0, double x1, double y1)
    {
        double dx = x1 - x0, dy = y1 - y0;
        double s = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A zero delta counts as positive, so a purely vertical drag still grows to the right. A
        // drag from (0,0) to (3,-5) gives (5,-5).
        return (x0 + Math.Sign(dx == 0 ? 1 : dx) * s, y0 + Math.Sign(dy == 0 ? 1 : dy) * s);
    }

    /// <summary>Snap the dragged line to 15° increments.</summary>
    public static (double X, double Y) SnapAngle(double x0, double y0, double x1, double y1)
    {
        double dx = x1 - x0, dy = y1 - y0;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Math.PI / 12 is 15°. The length is kept and only the direction rounds, so a drag at 20°
        // snaps to 15°.
        if (len < 1e-9) return (x1, y1); // a zero-length drag has no angle to snap
        double a = Math.Atan2(dy, dx);
        double step = Math.PI / 12.0;
        a = Math.Round(a / step) * step;
        return (x0 + Math.Cos(a) * len, y0 + Math.Sin(a) * len);
    }
}
