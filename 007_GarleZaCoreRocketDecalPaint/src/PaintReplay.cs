using System.Threading;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Rebuilds a saved session from its recorded operations, on any thread,
/// and reverts for the verify step on the thread that renders. Replay runs on its
/// own serial queue and its own canvas, so opening an iteration never waits on the
/// timer, and the live raster and its history are never touched.</summary>
public static class PaintReplay
{
    // How much coarser a grab of the replayed canvas runs than the commit's own
    // ceiling: thumbnails are small, so sampling more pixels than they show is spent
    // almost entirely on the decode that hands them over.
    const int ReplayMipFactor = 8;

    /// <summary>The canvas a session's operations start from, exactly as it was
    /// sampled when it was saved. Null when the session needs cells or a picture that
    /// are not available (a failed decode), or when its grid could not have fitted.</summary>
    public static PaintCanvas? StartCanvas(PaintSession session, FlatImage? previous)
    {
        // A blank start has no grid to load, so it is not checked against the budget.
        if (session.Start != PaintStartKind.Blank
            && !PaintRecorder.Fits(session.PixelsPerCell, session.WidthCells, session.HeightCells))
            return null;
        var canvas = new PaintCanvas(session.PixelsPerCell, ReplayMipFactor);
        // A Blank start falls through and stays an empty canvas.
        switch (session.Start)
        {
            case PaintStartKind.Picture:
                if (session.Picture is null) return null;
                var argb = PngRgba.TryDecode(session.Picture, out int w, out int h);
                if (argb is null) return null;
                PaintResampler.LoadCells(canvas, argb, w, h,
                    session.GridX, session.GridY, session.WidthCells, session.HeightCells);
                break;
            case PaintStartKind.Previous:
                if (previous is null) return null;
                PaintResampler.LoadCells(canvas, previous.Rgba, previous.Width, previous.Height,
                    session.GridX, session.GridY, session.WidthCells, session.HeightCells);
                break;
        }
        return canvas;
    }

    /// <summary>Applies operations to a canvas the way their strokes composited live:
    /// each into a fresh stroke mask, committed normally, so copies, symmetry,
    /// strength, opacity, blend, masking, and the pressure curve all apply unchanged.
    /// Returns the canvas, or null when the budget is exceeded.</summary>
    public static PaintCanvas? RunOps(PaintCanvas canvas, IReadOnlyList<PaintOp> ops,
        CancellationToken cancel = default)
    {
        // One mask and renderer serve every op. The mask is cleared after each merge, and a null
        // history keeps replay out of undo.
        var mask = new StrokeMask();
        var renderer = new PaintOpRenderer(mask, head: null);
        foreach (var op in ops)
        {
            // Cancellation is seen only between ops, never inside a single stroke.
            if (cancel.IsCancellationRequested) return null;
            if (op.Kind == PaintOpKind.Resample)
            {
                var down = PaintResampler.CarryOut(canvas);
                // This is the same check the recorder makes when a Resample is recorded, applied
                // to the real carried extent.
                if (down is not null && !PaintRecorder.Fits(op.PixelsPerCell, down.WidthCells, down.HeightCells))
                    return null; // the canvas cannot exist at this scale
                // The canvas is replaced, so callers must use the returned canvas, not the one
                // passed in.
                canvas = new PaintCanvas(op.PixelsPerCell, ReplayMipFactor);
                if (down is not null) PaintResampler.CarryIn(canvas, down);
                continue;
            }
            renderer.Begin(op.Brush, canvas.PixelsPerCell, op.UsePressure,
                op.Seed, op.Copies, op.Symmetry, op.AxisX, op.AxisY, previewQuality: false);
            switch (op.Kind)
            {
                case PaintOpKind.Stream: // live feed order: leftovers first, batches where batches were fed
                    // With no batches recorded, every point is fed in one go and then ended, with
                    // no intermediate flush.
                    if (op.Batches.Length == 0)
                    {
                        foreach (var p in op.Points) renderer.Feed(p);
                    }
                    else
                    {
                        int next = 0;
                        foreach (int size in op.Batches)
                        {
                            for (int i = 0; i < size; i++) renderer.Feed(op.Points[next + i]);
                            next += size;
                            renderer.Flush(); // every batch ended with a live frame flush
                        }
                    }
                    renderer.End();
                    break;
                case PaintOpKind.Whole:
                    renderer.RenderWhole(op.Points, false);
                    renderer.End();
                    break;
                case PaintOpKind.WholeFinal:
                    renderer.RenderWhole(op.Points, false);
                    break; // no commit flush, like the live path
                case PaintOpKind.Outline:
                case PaintOpKind.FilledOutline:
                    renderer.RenderOutline(op.Points, op.Kind == PaintOpKind.FilledOutline);
                    renderer.End();
                    break;
                case PaintOpKind.Fill: // the stored seeds and tolerance, whole canvas
                    // A fill starts from an empty mask and covers the whole canvas regardless of
                    // the stroke renderer.
                    mask.Clear();
                    FloodFill.FillAll(canvas, mask, op.Seeds, op.Tolerance, panelActive: true);
                    renderer.End();
                    break;
            }
            PaintBlending.MergeStroke(canvas, mask, op.Argb, op.Opacity, op.Blend, history: null);
            // Erased tiles are pruned before the budget check, so cleared areas do not count
            // toward it.
            if (op.Blend == PaintBlend.Erase) canvas.PruneBlankTiles();
            mask.Clear();
            // Checked after every op, matching the recorder's per-stroke tile check.
            if (canvas.TileCount > PaintRecorder.MaxCanvasTiles) return null;
        }
        return canvas;
    }

    /// <summary>The reconstructed picture at its own replay scale, capped for cheap
    /// building and handing over. The verify step grabs the canvas the commit already
    /// holds instead, where every live pixel matters.</summary>
    public static FlatImage Flatten(PaintCanvas canvas, PaintCommit commit)
        => PaintFlatten.Flatten(canvas, commit.Area, commit.MaxEdge);

}
