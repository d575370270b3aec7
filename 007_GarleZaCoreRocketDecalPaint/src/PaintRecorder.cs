using System.Numerics;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Records the strokes of one edit as replayable operations.
/// Thread-safe: stroke calls arrive on the UI thread while the commit copies on its
/// own thread. A recorder that loses track of the session invalidates itself, and
/// the next commit snaps rather than writing something wrong.</summary>
public sealed class PaintRecorder
{
    /// <summary>Flatten and replay fall back to before this many tiles: both hold
    /// the whole canvas and fill tiles densely inside their bounds, where the brush
    /// keeps its history sparse.</summary>
    public const int MaxCanvasTiles = 1024;

    readonly object _gate = new();
    readonly List<PaintOp> _ops = [];
    readonly List<PaintOp> _redo = [];
    IReadOnlyList<PaintSession> _prior = [];
    PaintSession _start = BlankStart(128);
    bool _valid = true;
    PaintOp? _session;
    PaintOpKind? _source;
    readonly List<StrokePoint> _stream = [];
    readonly List<int> _batches = [];
    StrokePoint[]? _points;
    FillSeed[]? _seeds;
    double _tolerance;
    bool _broken;
    bool _streamOnLeftovers;

    /// <summary>True when a cell grid this wide and tall, at this scale, fits
    /// replay's tile budget even when it is all covered.</summary>
    public static bool Fits(int pixelsPerCell, int widthCells, int heightCells)
    {
        // Each axis gets ceil(pixels / 256) tiles plus one, because a grid starting mid-tile can
        // straddle one extra tile. For example, 10 cells at 32 px is 320 px, giving 2 + 1 = 3
        // columns. Zero cells count as one, and long keeps the product from overflowing.
        long columns = ((long)Math.Max(1, widthCells) * pixelsPerCell + 256 - 1) / 256 + 1;
        long rows = ((long)Math.Max(1, heightCells) * pixelsPerCell + 256 - 1) / 256 + 1;
        return columns * rows <= MaxCanvasTiles;
    }

    /// <summary>True until a stroke arrives whose operation cannot be reproduced.</summary>
    public bool IsValid { get { lock (_gate) return _valid; } }

    /// <summary>The number of operations recorded so far.</summary>
    public int OpCount { get { lock (_gate) return _ops.Count; } }

    /// <summary>Starts recording over a blank canvas at this scale.</summary>
    public void Reset(int pixelsPerCell)
    {
        lock (_gate)
        {
            ClearOps();
            _prior = [];
            _start = BlankStart(pixelsPerCell);
            _valid = true;
        }
    }

    /// <summary>Starts recording over cells raster-fitted from an imported picture,
    /// which the PNG entry records and replay fits again the same way.</summary>
    public void StartFromPicture(byte[] png, int pixelsPerCell, int gridX, int gridY, int widthCells, int heightCells)
    {
        lock (_gate)
        {
            ClearOps();
            _prior = [];
            _start = Start(PaintStartKind.Picture, pixelsPerCell, gridX, gridY, widthCells, heightCells)
                     with { Picture = png };
            // A picture start whose grid could not fit is never saved, since replay's StartCanvas
            // would return null for it.
            _valid = Fits(pixelsPerCell, widthCells, heightCells);
        }
    }

    /// <summary>Starts recording after a saved recipe, so a knob change reloads its
    /// own earlier passes from the PNG written with them, exactly. The edit actually
    /// in progress starts from the live pixels, which is what was on screen.</summary>
    public void StartFromRecipe(PaintRecipe recipe, int pixelsPerCell, int gridX, int gridY, int widthCells, int heightCells)
    {
        lock (_gate)
        {
            ClearOps();
            _prior = recipe.Sessions;
            _start = Start(PaintStartKind.Previous, pixelsPerCell, gridX, gridY, widthCells, heightCells);
            // Both a long chain of earlier sessions and a grid over budget make this session
            // unsaveable from the start.
            _valid = recipe.Sessions.Count < 256 && Fits(pixelsPerCell, widthCells, heightCells);
        }
    }

    /// <summary>Records a resample to a new scale and grid. The bounds that carry is
    /// checked at the next operation, which is where replay decides to build the
    /// canvas: the tile budget on cell count is a conservative stand-in for it.</summary>
    public void Resample(int pixelsPerCell, PaintResampler.Carried? carried)
    {
        lock (_gate)
        {
            // A new operation ends the redo branch, the same as a stroke does.
            _redo.Clear();
            _ops.Add(new PaintOp { Kind = PaintOpKind.Resample, PixelsPerCell = pixelsPerCell });
            // A null carry means the canvas was empty, so there is nothing to fit. This matches
            // replay, which skips the check when CarryOut returns null.
            if (carried is not null && !Fits(pixelsPerCell, carried.WidthCells, carried.HeightCells))
                _valid = false;
        }
    }

    /// <summary>Stops a session from being saved: the next one should not reload it.</summary>
    public void Invalidate() { lock (_gate) _valid = false; }

    /// <summary>The session as it stands, ending with this commit, or null when it
    /// cannot be reproduced.</summary>
    public PaintRecipe? Build(PaintCommit commit)
    {
        lock (_gate)
        {
            if (!_valid) return null;
            // The operations are copied here, so strokes recorded after Build do not change the
            // returned recipe.
            var here = _start with { Ops = [.. _ops], Commit = commit };
            var sessions = new List<PaintSession>(_prior.Count + 1);
            sessions.AddRange(_prior);
            sessions.Add(here);
            var recipe = new PaintRecipe(sessions);
            // Null means either unreproducible or too costly, and callers cannot tell which.
            return recipe.EstimatedWork() <= 4e10 ? recipe : null;
        }
    }

    // --- the stroke sink (all called on the UI thread) ------------------------

    internal void OnBegin(PaintOpRenderer r, bool maskEmpty)
    {
        // The sink fields are touched only on the UI thread, so only what Build reads is under the
        // lock.
        _session = new PaintOp
        {
            Kind = PaintOpKind.Stream, Brush = r.Brush, UsePressure = r.UsePressure,
            Seed = r.Seed, Copies = r.Copies, Symmetry = r.Symmetry,
            AxisX = r.AxisX, AxisY = r.AxisY,
        };
        _source = PaintOpKind.Stream;
        _stream.Clear(); _batches.Clear();
        _points = null; _seeds = null; _broken = false;
        // A stroke that begins over leftover mask coverage composites pixels its own points do not
        // produce. A Stream op on it is refused at finish.
        _streamOnLeftovers = !maskEmpty;
        lock (_gate)
            if ((int)r.PixelsPerCell != CurrentPixelsPerCell()) _valid = false;
    }

    internal void OnFeed(List<StrokePoint> batch)
    {
        if (_source is PaintOpKind.Whole or PaintOpKind.WholeFinal)
            return; // the result handler already set the op to exactly what those drew
        // A feed with no stream begun, or after an outline or fill, breaks the op.
        if (_source != PaintOpKind.Stream) { _broken = true; return; }
        _stream.AddRange(batch);
        // Batch sizes let replay flush at the same boundaries. They are kept only when Copies > 1.
        _batches.Add(batch.Count);
    }

    internal void OnWhole(List<StrokePoint> points) { _source = PaintOpKind.Whole; _points = [.. points]; }
    internal void OnOutline(List<StrokePoint> points, bool fill) { _source = fill ? PaintOpKind.FilledOutline : PaintOpKind.Outline; _points = [.. points]; }
    internal void OnFill(List<FillSeed> seeds, double tolerance) { _source = PaintOpKind.Fill; _seeds = [.. seeds]; _tolerance = tolerance; }

    /// <summary>An empty stroke mask start or end: nothing was composited, so no
    /// operation was either, and the next one starts a fresh session.</summary>
    internal void OnDiscard()
    {
        _source = null;
    }

    /// <summary>A stroke that began but never produced a result or a finish.</summary>
    internal void OnCancel() { _source = null; _session = null; }

    internal void OnFinish(List<StrokePoint>? finalPoints, bool ended, uint argb,
        double opacity, PaintBlend blend, bool pushed, int canvasTiles, PaintPointSource? pointSource)
    {
        var session = _session;
        // Final points always win over whatever the earlier handlers set.
        var kind = finalPoints is null ? _source : PaintOpKind.WholeFinal;
        bool unsupported = _broken || (kind == PaintOpKind.Stream && _streamOnLeftovers);
        // The sink is reset before the pushed check, so an unpushed stroke still leaves no state
        // for the next one.
        _source = null;
        _session = null;
        // Not pushed (blend-preserving, or masked off under panel): nothing was
        // composited, so nothing was recorded.
        if (!pushed) return;

        lock (_gate)
        {
            // No early return here: the op is still recorded, but Build returns null from now on.
            if (canvasTiles > MaxCanvasTiles) _valid = false;
            // This rejects a missing begin, a discarded or cancelled source, a broken or leftover
            // stream, and a stroke that neither ended nor supplied final points.
            if (session is null || kind is null || unsupported || (finalPoints is null && !ended))
            {
                _valid = false;
                return;
            }

            var op = session with { Kind = kind.Value, Argb = argb, Opacity = opacity, Blend = blend };
            op = kind switch
            {
                PaintOpKind.Stream => op with
                {
                    Points = [.. _stream],
                    Batches = session.Copies > 1 ? [.. _batches] : [],
                },
                PaintOpKind.WholeFinal => op with { Points = [.. finalPoints!] },
                PaintOpKind.Fill => op with { Seeds = _seeds!, Tolerance = _tolerance }, // no path
                _ => op with { Points = _points! },
            };
            // A fill has no point path to regenerate.
            if (pointSource is not null && op.Kind != PaintOpKind.Fill)
                op = WithSource(op, pointSource);
            _redo.Clear();
            _ops.Add(op);
        }
    }

    // Samples the codec stores on a sample grid are quantized first; the source is kept only
    // when it regenerates exactly the rendered points, otherwise the op stays as is.
    static PaintOp WithSource(PaintOp op, PaintPointSource source)
    {
        if (source.Kind is PaintPointSourceKind.Interpolated or PaintPointSourceKind.PostCorrected)
        {
            // Only power-of-two step counts from 16 to 4096 are quantized; any other count leaves
            // the op without a source.
            if (!BitOperations.IsPow2(source.SampleSteps) || source.SampleSteps is < 16 or > 4096) return op;
            var q = new StrokePoint[source.Samples.Length];
            for (int i = 0; i < q.Length; i++)
                q[i] = PaintRecipeCodec.QuantizeSample(source.Samples[i], source.SampleSteps, source.Timed);
            source = source with { Samples = q };
        }
        var regenerated = source.Regenerate(1048576);
        // The match must be exact, point for point. A null regeneration also keeps the op without
        // a source.
        return regenerated is not null && regenerated.AsSpan().SequenceEqual(op.Points)
            ? op with { Source = source } : op;
    }

    // A failed or empty start/finish leaves no handler to set the source, so the
    // recorder finds out here that the session never produced what it rendered.
    internal void OnFailedFinish() { _source = null; _session = null; Invalidate(); }

    // A step that found nothing to undo (the merge refuses while a thread is live,
    // too) must not move the history.
    internal void OnUndo(bool done)
    {
        if (!done) return;
        lock (_gate)
        {
            // Undoing past the start, or undoing a Resample, cannot be mirrored in the list, so
            // the session stops being saveable.
            if (_ops.Count == 0 || _ops[^1].Kind == PaintOpKind.Resample)
            { _valid = false; return; }
            _redo.Add(_ops[^1]);
            _ops.RemoveAt(_ops.Count - 1);
        }
    }

    internal void OnRedo(bool done)
    {
        if (!done) return;
        lock (_gate)
        {
            // A redo with nothing recorded to redo means the history has diverged.
            if (_redo.Count == 0) { _valid = false; return; }
            _ops.Add(_redo[^1]);
            _redo.RemoveAt(_redo.Count - 1);
        }
    }

    /// <summary>
    /// Callers hold the lock. The latest Resample sets the live scale, otherwise the start's scale
    /// does.
    /// </summary>
    int CurrentPixelsPerCell()
    {
        for (int i = _ops.Count - 1; i >= 0; i--)
            if (_ops[i].Kind == PaintOpKind.Resample) return _ops[i].PixelsPerCell;
        return _start.PixelsPerCell;
    }

    void ClearOps() { _ops.Clear(); _redo.Clear(); }

    static PaintSession BlankStart(int pixelsPerCell)
        => Start(PaintStartKind.Blank, pixelsPerCell, 0, 0, 0, 0);

    static PaintSession Start(PaintStartKind kind, int pixelsPerCell, int gridX, int gridY, int widthCells, int heightCells)
        => new()
        {
            Start = kind, PixelsPerCell = pixelsPerCell,
            GridX = gridX, GridY = gridY, WidthCells = widthCells, HeightCells = heightCells,
            Ops = [], Commit = new PaintCommit { Area = PixelRect.Empty, MaxEdge = 1 },
        };
}
