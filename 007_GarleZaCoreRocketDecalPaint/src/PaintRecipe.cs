/*
 * Sums a rough replay cost over every session's ops in order. A Resample op changes the pixel
 * density used for the ops after it, a Fill costs a fixed amount per seed, and any other op costs
 * OpWork times its copy count, with at least one copy.
 */
namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// An ordered list of paint sessions, with the rough cost estimate that caps how much replay work one
/// recipe may ask for.
/// </summary>
public sealed class PaintRecipe
{
    public const int EngineVersion = 1;
    public const double MaxWork = 40_000_000_000;
    private const double FillWorkPerSeed = 25_165_824;

    public PaintRecipe(IReadOnlyList<PaintSession> sessions)
	{
        // An empty session list throws, so a recipe always has at least one session.
        Sessions = sessions.Count > 0 ? sessions
            : throw new ArgumentException("A recipe needs a session.", nameof(sessions));
	}

    public IReadOnlyList<PaintSession> Sessions { get; }

    /// <summary>Rough pixel-time cost, for the admission ceiling.</summary>
    public double EstimatedWork()
	{
        double work = 0;
        foreach (var session in Sessions)
        {
            double pixelsPerCell = session.PixelsPerCell;
            foreach (var op in session.Ops)
            {
                if (op.Kind == PaintOpKind.Resample) pixelsPerCell = op.PixelsPerCell;
                else if (op.Kind == PaintOpKind.Fill) work += FillWorkPerSeed * op.Seeds.Length;
                else work += OpWork(op, pixelsPerCell) * Math.Max(1, op.Copies);
            }
        }
        return work;
	}

    private static double OpWork(PaintOp op, double pixelsPerCell)
	{
        if (op.Kind == PaintOpKind.FilledOutline)
        {
            if (op.Points.Length == 0) return 0;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in op.Points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            // Each extent gets one extra cell, so points spanning 2 by 3 cells at 128 pixels per
            // cell cost 3 × 4 × 16384 = 196,608.
            return (maxX - minX + 1) * (maxY - minY + 1) * pixelsPerCell * pixelsPerCell;
        }
        var brush = op.Brush.Clamped();
        // Sizes the footprint for the largest jittered dab, never below one pixel.
        double diameter = Math.Max(1, brush.SizeCells * (1 + brush.SizeJitter) * pixelsPerCell);
        double length = 0;
        for (int i = 1; i < op.Points.Length; i++)
            length += op.Points[i - 1].DistanceTo(op.Points[i]) * pixelsPerCell;
        // A sweep costs its length plus one diameter, times the diameter. Otherwise each dab costs
        // diameter squared, with dabs at least half a pixel apart plus one per point.
        return StrokeRasterizer.CanSweep(brush)
            ? (length + diameter) * diameter
            : (length / Math.Max(brush.Spacing * diameter, .5) + op.Points.Length) * diameter * diameter;
	}
}
