using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Engine;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Freehand paint drawn directly on the blueprint canvas: the strokes live in their own overlay, are rasterised by a persistent background worker thread, and
/// are only ever displayed as tile textures, then turned into a deterministic, undoable recipe when applied. The painting math is the
/// shared, headless Paint classes.
/// </summary>
public sealed partial class BuilderPaintLayer
{
    /// <summary>Largest flattened edge on commit -- keeps the committed picture small regardless of work resolution.</summary>
    public const int CommitMaxEdgePx = 2048;

    /// <summary>Paths shorter than this never snap -- a dot or a tiny squiggle is not a confident shape hypothesis.</summary>
    private const double SnapMinPathCells = 0.3;

    /// <summary>Sample spacing along the pen curve: 50x tighter than a one-cell step, so the stroke band stays smooth.</summary>
    private const double CurveSampleStepCells = 0.02;

    /// <summary>Spacing at which a snapped curved shape is densified before it is re-rendered.</summary>
    private const double DensifyStepCells = 0.02;

    /// <summary>Pointer jitter below this never cancels a snap hold.</summary>
    private const double SnapHoldSlopPx = 6.0;

    private PaintTilesNode? _tiles;
    private PaintOverlayNode? _overlay;

    private PaintCanvas _canvas;
    private readonly PaintHistory _history;
    private PaintStrokeWorker _worker;
    private readonly StrokeMask _mask = new();
    private readonly PaintRecorder _recorder = new();
    private readonly object _canvasLock = new();
    private readonly StrokeInterpolator _interpolator = new();
    private readonly List<StrokePoint> _raw = new();
    private readonly List<StrokePoint> _smoothed = new();
    private readonly List<StrokePoint> _curve = new();
    private readonly List<StrokePoint> _work = new();
    private readonly List<StrokePoint> _work2 = new();
    private readonly List<StrokePoint> _samples = new();
    private StrokeStabilizer _stabilizer;
    private StrokeHoldTimer _hold;
    private double _interpolationStep;
    private bool _timedSamples;
    private bool _strokeActive;
    private bool _finishing;
    private bool _snapped;
    private int _seed;
    private int _seedCounter;
    private int _feedIndex;
    private int _curveFeedIndex;
    private int _copies = 1;
    private double _zoomPxPerCell = 24;
    private BrushPreset _brush = StockBrushes.HardRound;
    private PaintBlend _blend;
    private uint _color;
    private double _opacity = 1;
    private (uint color, double opacity, PaintBlend blend)? _pendingParams;
    private bool _shapeActive;
    private Vector2 _shapeStart;
    private Vector2 _shapeEnd;
    private (double X, double Y) _shapeCorner;
    private int _curveDrag = -1;
    private (double X, double Y) _curveDragOffset;
    private bool _curveDirty;
    private bool _curvePreviewShown;

    /// <summary>
    /// The default history budget is 100663296 bytes, that is 96 × 1024 × 1024, or 96 MiB.
    /// </summary>
    public BuilderPaintLayer(PaintToolState tools, int pixelsPerCell, long historyBytes = 100663296L)
    {
        Tools = tools;
        _canvas = new PaintCanvas(pixelsPerCell);
        _history = new PaintHistory(historyBytes);
        _recorder.Reset(_canvas.PixelsPerCell);
        _worker = new PaintStrokeWorker(_canvas, _mask, _history, _canvasLock, _recorder);
    }

    public event Action? Changed;
    public event Action? HistoryChanged;
    /// <summary>Fires after the overlay paints its guides -- editor tools draw on top of the paint layer this way.</summary>
    public event Action<CanvasItem>? OverlayDraw;

    /// <summary>The live curve the pen tool is placing (a preview of undecided anchors, not design data -- ApplyCurve turns it into one stroke).</summary>
    public CurvePath PenPath { get; } = new();

    public PaintToolState Tools { get; }
    public double SymmetryAxisX { get; set; }
    public double SymmetryAxisY { get; set; }

    /// <summary>Grid-cell origin of the paint block (<c>long</c>; defaults to the origin). Paint coordinates are local to this block, so painting far
    /// from the origin keeps small local coordinates.</summary>
    public (long X, long Y) Origin { get; private set; }

    /// <summary>Half-width of the zone around the origin that keeps the default block, in cells.</summary>
    public const long NearOriginCells = 262144;

    /// <summary>Block granularity beyond the near zone, in cells.</summary>
    public const long OriginBlockCells = 65536;

    /// <summary>
    /// Maps a blueprint cell to the origin of its paint block. Inside ±NearOriginCells on both axes
    /// the block stays at (0, 0). Otherwise each axis rounds to the nearest multiple of
    /// OriginBlockCells. Example: (300000, 10) is outside the near zone, so X becomes round(4.58) ×
    /// 65536 = 327680 and Y becomes 0, giving (327680, 0).
    /// </summary>
    public static (long X, long Y) OriginNear(double cellX, double cellY)
    {
        // NaN or infinite input falls back to the default block rather than reaching the long cast
        // below.
        if (!double.IsFinite(cellX) || !double.IsFinite(cellY)) return (0, 0);
        long Block(double v) => (long)Math.Round(v / OriginBlockCells) * OriginBlockCells;
        // Once either axis leaves the near zone, both axes are blocked, so the other axis may also
        // move off zero.
        if (Math.Abs(cellX) < NearOriginCells && Math.Abs(cellY) < NearOriginCells) return (0, 0);
        return (Block(cellX), Block(cellY));
    }

    /// <summary>Reseats the block near a cell, but only while nothing paint-side exists: no content, pen path, undo/redo history or gesture in flight.</summary>
    public void AnchorNear(double cellX, double cellY)
    {
        // A block change would shift every stored local coordinate, so it is only allowed while
        // nothing depends on the current origin.
        if (HasContent || HasCurve || CanUndo || CanRedo || IsGestureActive) return;
        Origin = OriginNear(cellX, cellY);
    }

    public (double X, double Y) ToLocal(double cellX, double cellY) => (cellX - Origin.X, cellY - Origin.Y);

    /// <summary>The builder's eligibility rectangle for fill seeds: the piece under the cell. Null or empty falls back to the layer's own bounds.</summary>
    public Func<Vector2, PixelRect?>? FillBoundsProvider { get; set; }

    /// <summary>
    /// A curve anchor drag counts as a gesture, so it is cancelled by undo, redo and CancelGesture.
    /// </summary>
    public bool IsGestureActive => _strokeActive || _shapeActive || _curveDrag >= 0;

    /// <summary>True while a finish is queued or the worker has work in flight.</summary>
    public bool IsBusy => _finishing || !_worker.IsIdle;
    public bool StrokeSnapped => _snapped;

    /// <summary>True when any tile is allocated on the canvas.</summary>
    public bool HasContent => _canvas.TileCount > 0;
    public bool HasCurve => PenPath.Count > 0;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    /// <summary>Resident bytes of committed history snapshots.</summary>
    public long HistoryBytes => _history.UsedBytes;

    /// <summary>Tiles currently allocated on the canvas (the panel's memory readout).</summary>
    public int TileCount => _canvas.TileCount;

    public int PixelsPerCell => _canvas.PixelsPerCell;

    /// <summary>The shape the last snapped stroke was recognized as -- the designer's read-out of what the snap heard.</summary>
    public RecognizedShape LastSnappedShape { get; private set; }

    /// <summary>Parent the two child nodes (tiles, then overlay) under the given canvas root. Call once after the root is built.</summary>
    public void AttachTo(CanvasItem host)
    {
        if (_tiles is not null) return;
        _tiles = new PaintTilesNode(this) { Name = "PaintTiles" };
        _overlay = new PaintOverlayNode(this) { Name = "PaintOverlay" };
        host.AddChild(_tiles);
        host.AddChild(_overlay);
    }

    /// <summary>Pushes the current zoom/pan/visibility/accent down to the child nodes. Cheap: a few property stores and one draw request each.</summary>
    public void UpdateView(Vector2 origin, float scale, Rect2 visible, bool drawModeActive, Color accent)
    {
        if (_tiles is null || _overlay is null) return;
        PollWorker();
        RequestDisplayLod(scale);
        // The tiles stay visible outside draw mode while a finish or worker job is still landing,
        // or while content exists.
        bool tiles = drawModeActive || _finishing || !_worker.IsIdle || HasContent;
        _tiles.SetView(origin, scale, visible);
        _overlay.SetView(origin, scale, accent, drawModeActive);
        if (_tiles.Visible != tiles) _tiles.Visible = tiles;
        if (_overlay.Visible != drawModeActive) _overlay.Visible = drawModeActive;
        if (tiles) _tiles.QueueRedraw();
        if (drawModeActive) _overlay.QueueRedraw();
    }

    /// <summary>Reconciles finished/cancelled worker gestures and clears the busy gate. Main thread only, cheap when idle.</summary>
    private void PollWorker()
    {
        // Each worker count is compared by inequality against the last value seen here, so any
        // number of events between polls is reconciled in one pass.
        int finished = _worker.FinishedCount;
        if (finished != _finishedSeen)
        {
            _finishedSeen = finished;
            // The busy gate holds until the worker has reported as many finishes as were queued.
            _finishing = _finishedSeen < _finishesQueued;
            // Colour, opacity and blend deferred by PrepareSession are only pushed once no finish
            // is outstanding. That way the stroke still landing is not redrawn with the next
            // stroke's parameters.
            if (!_finishing && _pendingParams is { } p)
            {
                _tiles?.SetStrokeParams(p.color, p.opacity, p.blend);
                _pendingParams = null;
            }
            UiAudio.Instance?.PlayClick();
            HistoryChanged?.Invoke();
            Changed?.Invoke();
        }
        int cancelled = _worker.CancelledCount;
        if (cancelled != _cancelledSeen)
        {
            _cancelledSeen = cancelled;
            Changed?.Invoke();
        }
        int historyOps = _worker.HistoryOpsCount;
        if (historyOps != _historyOpsSeen)
        {
            _historyOpsSeen = historyOps;
            HistoryChanged?.Invoke();
            Changed?.Invoke();
        }
        if (_worker.TakeError() is { } error)
        {
            GD.PushError("Paint worker failed: " + error);
            _finishing = false;
            _strokeActive = false;
            Changed?.Invoke();
        }
    }

    private int _requestedLod;

    /// <summary>Converts the pen tool's live path into one stroke (sampled along the curve at fine spacing so the band is smooth) and commits it as
    /// a normal paint line.</summary>
    public void ApplyCurve()
    {
        // A curve needs at least two anchors to make a stroke.
        if (PenPath.Count < 2) return;
        _curveDirty = true;
        // The preview is forced up to date so the outline on screen matches what is committed.
        RenderCurvePreview();
        var source = new StrokePoint[PenPath.Count];
        for (int i = 0; i < source.Length; i++) source[i] = new StrokePoint(PenPath.Anchors[i].X, PenPath.Anchors[i].Y, 1, 0);
        // Only the anchors are recorded, with the curve sample step, closure and smoothing, so the
        // recipe can rebuild the stroke.
        QueueFinish(null, "curve", new PaintPointSource { Kind = PaintPointSourceKind.Pen, Samples = source, Step = CurveSampleStepCells, Closed = PenPath.Closed, Smooth = PenPath.Smooth });
        PenPath.Clear();
        _curvePreviewShown = false;
        Changed?.Invoke();
    }

    public void ClearCurve()
    {
        PenPath.Clear();
        _curveDrag = -1;
        if (_curvePreviewShown) { _worker.Discard(); _curvePreviewShown = false; }
        Changed?.Invoke();
    }

    public void RemoveLastAnchor()
    {
        if (PenPath.Count == 0) return;
        PenPath.Anchors.RemoveAt(PenPath.Count - 1);
        // A path with fewer than three anchors cannot stay closed, which matches the rule for
        // closing it in PointerDown.
        if (PenPath.Count < 3) PenPath.Closed = false;
        _curveDirty = true;
        RenderCurvePreview();
    }

    public void SetCurveClosed(bool closed)
    {
        if (PenPath.Closed == closed) return;
        PenPath.Closed = closed;
        _curveDirty = true;
        RenderCurvePreview();
    }

    /// <summary>Settings changed in the panel -- the shown curve must re-render, or the preview lies about what the commit will make.
    /// No-op with no curve (the change applies to the next one).</summary>
    public void RefreshCurvePreview()
    {
        if (PenPath.Count == 0) return;
        _curveDirty = true;
        RenderCurvePreview();
    }

    /// <summary>Undoes the last edit; a finish still in flight counts as one. Cancels any live gesture first.</summary>
    public bool Undo()
    {
        if (IsGestureActive) CancelGesture();
        // A finish still in flight counts as undoable even when the history is empty.
        if (!_history.CanUndo && !_finishing) return false;
        _worker.Undo();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Redoes the last undone edit; refused while a finish is in flight. Cancels any live gesture first.</summary>
    public bool Redo()
    {
        if (IsGestureActive) CancelGesture();
        // Redo is refused while a finish is in flight.
        if (!_history.CanRedo || _finishing) return false;
        _worker.Redo();
        Changed?.Invoke();
        return true;
    }

    public bool PointerDown(Vector2 cell, double pressure, double timeMs, double zoomPxPerCell)
    {
        // The zoom is used as a divisor to turn pixel radii and slop into cells, so it is kept
        // above zero.
        _zoomPxPerCell = Math.Max(zoomPxPerCell, 1e-3);
        switch (Tools.Tool)
        {
            case PaintTool.Brush:
            case PaintTool.Eraser:
                BeginStroke(cell, pressure, timeMs);
                return true;
            case PaintTool.Fill:
                Fill(cell);
                return true;
            case PaintTool.Line:
            case PaintTool.Rectangle:
            case PaintTool.Ellipse:
                _shapeActive = true;
                _shapeStart = cell;
                _shapeEnd = cell;
                PrepareSession();
                BeginWorkerSession();
                RenderShapePreview();
                return true;
            case PaintTool.Curve:
                // The handle radius is in screen pixels; dividing by the zoom gives the hit
                // distance in cells.
                int hit = PenPath.HitTest(cell.X, cell.Y, EditorHandleTargets.Radius(false) / _zoomPxPerCell);
                // Closing needs at least three anchors. Only the first anchor closes the path; any
                // other hit starts a drag.
                if (hit == 0 && PenPath.Count >= 3 && !PenPath.Closed)
                {
                    SetCurveClosed(true); // clicking the first anchor closes the path instead of stacking a duplicate on it
                    UiAudio.Instance?.PlayClick();
                }
                else if (hit >= 0)
                {
                    _curveDrag = hit;
                    var anchor = PenPath.Anchors[hit];
                    _curveDragOffset = (anchor.X - cell.X, anchor.Y - cell.Y);
                }
                else
                {
                    PenPath.Anchors.Add((cell.X, cell.Y));
                    _curveDirty = true;
                    RenderCurvePreview();
                }
                return true;
        }
        return false;
    }

    public void PointerMove(Vector2 cell, double pressure, double timeMs)
    {
        if (_strokeActive)
        {
            // After a hold snap the recognised outline replaces the freehand path, so further
            // motion is ignored until release.
            if (_snapped) return;
            var p = new StrokePoint(cell.X, cell.Y, pressure, timeMs);
            // Never empty here: BeginStroke always adds the first point before setting
            // _strokeActive.
            var last = _raw[^1];
            // Moves smaller than 1e-6 cells with a pressure change under 1e-3 are dropped. This
            // keeps duplicate events out of the hold timer, stabilizer and recipe.
            if (Math.Abs(p.X - last.X) < 1e-6 && Math.Abs(p.Y - last.Y) < 1e-6 && Math.Abs(p.Pressure - last.Pressure) < 1e-3) return;
            // The slop is 6 screen pixels converted to cells, so the hold tolerance stays the same
            // on screen at any zoom.
            _hold.Feed(ref p, SnapHoldSlopPx / _zoomPxPerCell);
            _raw.Add(p);
            _stabilizer.Feed(ref p, _smoothed);
            FeedNew();
        }
        else if (_shapeActive)
        {
            if (cell == _shapeEnd) return;
            _shapeEnd = cell;
            RenderShapePreview();
        }
        else if (_curveDrag >= 0)
        {
            var moved = (cell.X + _curveDragOffset.X, cell.Y + _curveDragOffset.Y);
            var current = PenPath.Anchors[_curveDrag];
            if (current == moved) return;
            PenPath.Anchors[_curveDrag] = moved;
            _curveDirty = true;
            RenderCurvePreview();
        }
    }

    public void PointerUp(Vector2 cell, double pressure, double timeMs)
    {
        if (_strokeActive)
        {
            List<StrokePoint>? strokeFinal = null;
            PaintPointSource? source = null;
            if (!_snapped)
            {
                // The release point is fed as a last move before the stabilizer and interpolator
                // are ended, so they flush it along with their tails.
                PointerMove(cell, pressure, timeMs);
                _stabilizer.End(_smoothed);
                FeedNew();
                _interpolator.End(_curve);
                FeedCurve();
                double strength = Tools.Prefs.StabilizerStrength;
                double tolerance = Tools.PostCorrectToleranceCells(_zoomPxPerCell);
                // Applied once, at the end of the stroke.
                if (Tools.Prefs.PostCorrection && strength > 0)
                {
                    StrokeStabilizer.PostCorrect(_samples, strength, tolerance, _work);
                    strokeFinal = new(_work);
                    source = new PaintPointSource
                    {
                        Kind = PaintPointSourceKind.PostCorrected,
                        Samples = _samples.ToArray(),
                        SampleSteps = 256,
                        Timed = _timedSamples,
                        Strength = strength,
                        Tolerance = tolerance
                    };
                }
                else
                {
                    // Record the quantized samples and the step rather than the dense curve; tapered brushes hand the worker the full curve.
                    if (_brush.TaperEnd > 0) strokeFinal = new(_curve);
                    // Both recorded sources keep the quantized samples rather than the dense
                    // curve. A snapped stroke skips this block and finishes with no final points
                    // and no source.
                    source = new PaintPointSource
                    {
                        Kind = PaintPointSourceKind.Interpolated,
                        Samples = _samples.ToArray(),
                        Step = _interpolationStep,
                        SampleSteps = 256,
                        Timed = _timedSamples
                    };
                }
            }
            _strokeActive = false;
            // _strokeActive is cleared before the finish is queued, so IsGestureActive is already
            // false when Changed fires.
            QueueFinish(strokeFinal, "stroke", source);
            return;
        }
        if (_shapeActive)
        {
            _shapeEnd = cell;
            // Re-rendering at the release point also refreshes _shapeCorner. The line recipe
            // records that constrained corner, not the raw pointer position.
            RenderShapePreview();
            _shapeActive = false;
            // Lines record their two end points.
            QueueFinish(null, "shape", Tools.Tool == PaintTool.Line ? new PaintPointSource { Kind = PaintPointSourceKind.Pen, Samples = [new StrokePoint(_shapeStart.X, _shapeStart.Y, 1, 0), new StrokePoint(_shapeCorner.X, _shapeCorner.Y, 1, 0)] } : null);
            return;
        }
        _curveDrag = -1;
    }

    public void CancelGesture()
    {
        if (!_strokeActive && !_shapeActive && _curveDrag < 0) return;
        _strokeActive = false;
        _shapeActive = false;
        _curveDrag = -1;
        _worker.Cancel();
        // Queued finishes are counted against what the worker has reported at the moment of
        // cancelling.
        _finishesQueued = _worker.FinishedCount;
        if (PenPath.Count > 0)
        {
            _curveDirty = true;
            RenderCurvePreview();
        }
        Changed?.Invoke();
    }

    /// <summary>Called from the designer's per-frame tick while a stroke is active. Fires the hold snap when the cursor has been still long
    /// enough -- fully one-way per pointer-down (never toggles back to freeform), idempotent thereafter.</summary>
    public void Tick(double nowMs)
    {
        PollWorker();
        if (!_strokeActive || _snapped || !Tools.Prefs.ShapeSnap) return;
        // The cursor must be held for 600 ms before a snap is attempted.
        if (_hold.HeldMs(nowMs) < 600) return;
        // At least four raw points and SnapMinPathCells of path are needed before recognition
        // runs.
        if (_raw.Count < 4 || StrokeStabilizer.PathLength(_raw) < SnapMinPathCells) return;
        var shape = ShapeRecognizer.Recognize(_raw, _work);
        // When nothing is recognised, the hold restarts from the last point. Recognition is then
        // retried only after another full 600 ms, not on every tick.
        if (shape == RecognizedShape.None)
        {
            var last = _raw[^1];
            _hold.Restart(ref last, nowMs);
            return;
        }
        // _work is scratch output from Recognize. Each ReRender gets its own copy, because later
        // previews overwrite the scratch lists.
        _work2.Clear();
        if (shape is RecognizedShape.Line or RecognizedShape.Rectangle or RecognizedShape.Polyline)
        {
            // Straight-edged shapes re-render their exact outline; curved ones are densified first.
            _worker.ReRender(new(_work), _previewQuality);
        }
        else
        {
            ShapeRecognizer.Densify(_work, DensifyStepCells, _work2);
            _worker.ReRender(new(_work2), _previewQuality);
        }
        // The snap fires at most once per stroke; BeginStroke is the only place that clears it.
        _snapped = true;
        LastSnappedShape = shape;
        UiAudio.Instance?.PlayClick();
    }

    private bool _previewQuality;

    /// <summary>Tells the worker which display LOD to publish when the zoom crosses a threshold (with hysteresis).</summary>
    private void RequestDisplayLod(float scale)
    {
        int target = PaintTilesNode.LodFor(scale, _requestedLod);
        if (target == _requestedLod) return;
        _requestedLod = target;
        _worker.SetDisplayLod(target);
    }

    private int _finishesQueued;
    private int _finishedSeen;
    private int _cancelledSeen;
    private int _historyOpsSeen;

    /// <summary>Synchronously barriers and reconciles the worker -- for state reads and rare non-interactive transitions only.</summary>
    private void WaitWorker()
    {
        if (_worker.IsIdle) return;
        _worker.WaitIdle();
        PollWorker();
    }

    /// <summary>Wipes the canvas, the stroke mask, the pen path and the history.</summary>
    public void Clear()
    {
        _strokeActive = false;
        _shapeActive = false;
        _curveDrag = -1;
        _finishing = false;
        // Waits out whatever the worker is mid-way through so the flag reset below cannot unlock the block under a busy thread.
        _worker.Cancel();
        // The worker's final poll inside WaitWorker can set _finishing again, so the counters and
        // the flag are re-read and reset after it.
        WaitWorker();
        _cancelledSeen = _worker.CancelledCount;
        _finishedSeen = _worker.FinishedCount;
        _finishesQueued = _finishedSeen; // a clear discards queued finishes; they must not hold the busy gate later
        // This must come after WaitWorker, whose poll may have set _finishing again.
        _finishing = false;
        PenPath.Clear();
        _mask.Clear();
        lock (_canvasLock)
        {
            _canvas.Clear();
            _history.Clear();
        }
        _recorder.Reset(_canvas.PixelsPerCell);
        _tiles?.ReleaseAll();
        HistoryChanged?.Invoke();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _worker.Cancel();
        _worker.Dispose();
        _tiles?.ReleaseAll();
        if (_tiles is not null && GodotObject.IsInstanceValid(_tiles)) _tiles.QueueFree();
        if (_overlay is not null && GodotObject.IsInstanceValid(_overlay)) _overlay.QueueFree();
        _tiles = null;
        _overlay = null;
    }

    /// <summary>Changes the canvas resolution, carrying the painting across: the recorder is resampled with the carried picture so future strokes
    /// layer on top of it, and the resampled pixels are written into the new canvas. Bigger canvas = more memory.</summary>
    public void SetResolution(int pixelsPerCell)
    {
        // The resolution is kept within 64 to 512 pixels per cell. Example: 1000 becomes 512.
        pixelsPerCell = Math.Clamp(pixelsPerCell, 64, 512);
        if (pixelsPerCell == _canvas.PixelsPerCell) return;
        CancelGesture();
        // The carry-out reads the canvas under the lock after the worker is idle, so no
        // half-applied stroke is resampled.
        WaitWorker();
        PaintResampler.Carried? carried;
        // carried may be null. The recorder is still resampled with it, and CarryIn is then
        // skipped.
        lock (_canvasLock) carried = PaintResampler.CarryOut(_canvas);
        _mask.Clear();
        _history.Clear();              // a single in-canvas snapshot cannot survive the resample; the carried pixels ARE the new undo floor
        _tiles?.ReleaseAll();
        // The old worker is bound to the old canvas, mask and history. It is disposed before a new
        // canvas and worker replace it.
        _worker.Dispose();
        _canvas = new PaintCanvas(pixelsPerCell);
        _recorder.Resample(_canvas.PixelsPerCell, carried);
        _worker = new PaintStrokeWorker(_canvas, _mask, _history, _canvasLock, _recorder);
        // The seen and queued counters belonged to the replaced worker and restart together with
        // the new one.
        _finishedSeen = 0;
        _cancelledSeen = 0;
        _historyOpsSeen = 0;
        _finishesQueued = 0;
        _finishing = false;
        // RequestDisplayLod only sends on change, so without this the new worker would not learn
        // the LOD the view already asked for.
        if (_requestedLod != 0) _worker.SetDisplayLod(_requestedLod);
        if (carried is not null) lock (_canvasLock) PaintResampler.CarryIn(_canvas, carried);
        _tiles?.RefreshAll();
        Changed?.Invoke();
    }

    /// <summary>Flattens the painted area, widened to whole cells, into one image (row 0 = north) for commit, limited to
    /// <see cref="CommitMaxEdgePx"/> per edge. Also reports the pixel area and its blueprint cell rectangle. False when nothing is painted.</summary>
    public bool TryFlatten(out FlatImage image, out PixelRect area, out long gridX, out long gridY, out int widthCells, out int heightCells)
    {
        image = null!;
        area = PixelRect.Empty;
        gridX = gridY = widthCells = heightCells = 0;
        WaitWorker();
        lock (_canvasLock)
        {
            // Pixel y grows south while cell y grows north, so the cell rows come from the negated
            // pixel bounds.
            if (_canvas.ContentBounds() is not { } content) return false;
            int ppc = _canvas.PixelsPerCell;
            // Floor and ceiling widen the content outward to whole cells on every side. Example:
            // at ppc 128, pixels −10..290 give cells −1..3, so 4 cells wide.
            int firstCellX = (int)Math.Floor(content.X / (double)ppc);
            int endCellX = (int)Math.Ceiling(content.Right / (double)ppc);
            // Continuing the example: pixel y −200..−100 becomes cell y 100/128..200/128, so rows
            // 0..2 and 2 cells high.
            int firstCellY = (int)Math.Floor(-content.Bottom / (double)ppc);
            int endCellY = (int)Math.Ceiling(-content.Y / (double)ppc);
            widthCells = Math.Max(1, endCellX - firstCellX);
            heightCells = Math.Max(1, endCellY - firstCellY);
            gridX = Origin.X + firstCellX;
            gridY = Origin.Y + firstCellY;
            // The rectangle goes back to pixel space with its top at −endCellY × ppc. In the
            // example that is y −256, height 256, which covers −200..−100.
            area = new PixelRect(firstCellX * ppc, -endCellY * ppc, widthCells * ppc, heightCells * ppc);
            image = PaintFlatten.Flatten(_canvas, area, CommitMaxEdgePx);
        }
        return true;
    }

    /// <summary>The recorded history rebuilt as a serializable recipe, ending with <paramref name="commit"/>.</summary>
    public PaintRecipe BuildRecipe(PaintCommit commit)
    {
        WaitWorker();
        return _recorder.Build(commit);
    }

    /// <summary>Loads a saved drawing into the current canvas resolution: the raster becomes the visible canvas, and the recorder starts from
    /// the recipe, else the picture, else is invalidated.</summary>
    public void LoadDrawing(FlatImage raster, long blueprintX, long blueprintY, int widthCells, int heightCells, PaintRecipe? recipe, byte[]? png)
    {
        Clear();
        if (raster.Width <= 0 || raster.Height <= 0) return;
        // Reseat near the raster's own centre before conversion, so a design that lives far out carries its block along.
        Origin = OriginNear(blueprintX + widthCells / 2.0, blueprintY + heightCells / 2.0);
        // These offsets are relative to the block just chosen from the raster's own centre.
        int localX = (int)(blueprintX - Origin.X), localY = (int)(blueprintY - Origin.Y);
        int ppc = _canvas.PixelsPerCell;
        lock (_canvasLock)
            PaintResampler.LoadCells(_canvas, raster.Rgba, raster.Width, raster.Height, localX, localY, widthCells, heightCells);
        // The recipe is preferred over the PNG. With neither, the recorder is invalidated and the
        // loaded raster has no replayable history.
        if (recipe is not null) _recorder.StartFromRecipe(recipe, ppc, localX, localY, widthCells, heightCells);
        else if (png is not null) _recorder.StartFromPicture(png, ppc, localX, localY, widthCells, heightCells);
        else _recorder.Invalidate();
        _tiles?.RefreshAll();
        Changed?.Invoke();
    }

    /// <summary>Straight-alpha ARGB under a blueprint-local cell (the eyedropper's read).</summary>
    public uint? SampleCanvas(Vector2 cell)
    {
        WaitWorker();
        // Floor rather than a cast, so negative coordinates pick the pixel to their left or above
        // instead of rounding toward zero.
        int x = (int)Math.Floor(_canvas.CellToPixelX(cell.X)), y = (int)Math.Floor(_canvas.CellToPixelY(cell.Y));
        lock (_canvasLock)
            return _canvas.TryGetPixel(x, y, out byte r, out byte g, out byte b, out byte a) && a > 0
                ? PaintColor.Argb(a, r, g, b)
                : null;
    }

    /// <summary>Cell-space bounding box of the painted area (y negated into the builder's up-positive cell space), the paint's contribution to framing.</summary>
    public Rect2? ContentBoundsCells()
    {
        PixelRect? bounds;
        // Only the bounds read holds the lock. The conversion below works on a copy.
        lock (_canvasLock) bounds = _canvas.ContentBounds();
        if (bounds is not { } b) return null;
        double ppc = _canvas.PixelsPerCell;
        float left = (float)(b.X / ppc);
        // The pixel top becomes the cell top after negation. The Rect2 starts at the lower cell
        // edge with height top − bottom. Example: pixels y −256..0 at ppc 128 give bottom 0 and
        // height 2.
        float top = (float)(-b.Y / ppc);
        float bottom = (float)(-b.Bottom / ppc);
        return new Rect2(left, bottom, (float)(b.Width / ppc), top - bottom);
    }

    // --- gesture handling ---

    private void PrepareSession()
    {
        _brush = Tools.Brush;
        _blend = Tools.EffectiveBlend;
        _color = Tools.Color;
        _opacity = _brush.Opacity;
        // Every session gets a new seed, so repeated strokes with randomised brushes differ. The
        // seed is passed to the worker with the brush.
        _seed = ++_seedCounter;
        _copies = PaintSymmetry.Copies(Tools.Prefs.Symmetry);
        // While a finish is in flight, the tile shader keeps the previous parameters; PollWorker
        // applies these once it lands.
        if (_finishing) _pendingParams = (_color, _opacity, _blend);
        else _tiles?.SetStrokeParams(_color, _opacity, _blend);
    }

    private void BeginStroke(Vector2 cell, double pressure, double timeMs)
    {
        // A shown curve preview occupies the worker session, so it is discarded before the stroke
        // starts its own.
        if (_curvePreviewShown) { _worker.Discard(); _curvePreviewShown = false; }
        PrepareSession();
        _previewQuality = false;
        BeginWorkerSession();
        _stabilizer = Tools.MakeStabilizer(_zoomPxPerCell);
        _raw.Clear();
        _smoothed.Clear();
        _curve.Clear();
        _feedIndex = 0;
        _curveFeedIndex = 0;
        _snapped = false;
        _strokeActive = true;
        var p = new StrokePoint(cell.X, cell.Y, pressure, timeMs);
        _hold.Begin(ref p);
        _raw.Add(p);
        _stabilizer.Begin(ref p, _smoothed);
        // Timestamps are quantized into samples only for brushes whose size depends on velocity.
        _timedSamples = _brush.VelocitySize != 0;
        var sample = PaintRecipeCodec.QuantizeSample(ref p, 256, _timedSamples);
        _samples.Clear();
        _samples.Add(sample);
        _interpolationStep = StrokeInterpolator.StepFor(_brush.SizeCells, _canvas.PixelsPerCell);
        _interpolator.Begin(ref sample, _interpolationStep, _curve);
        _feedIndex = 1; // the first smoothed point is the sample recorded above
        _tiles?.BeginPreview();
        FeedCurve();
    }

    private void FeedNew()
    {
        while (_feedIndex < _smoothed.Count)
        {
            var point = _smoothed[_feedIndex];
            var sample = PaintRecipeCodec.QuantizeSample(ref point, 256, _timedSamples);
            _samples.Add(sample);
            _interpolator.Feed(ref sample, _curve);
            _feedIndex++;
        }
        FeedCurve();
    }

    private void FeedCurve()
    {
        if (_curveFeedIndex >= _curve.Count) return;
        // A new list is handed over on each call, because _curve keeps growing on this thread
        // after the worker receives the points.
        var fresh = new List<StrokePoint>(_curve.Count - _curveFeedIndex);
        while (_curveFeedIndex < _curve.Count) { fresh.Add(_curve[_curveFeedIndex]); _curveFeedIndex++; }
        _worker.Feed(fresh);
        Changed?.Invoke();
    }

    /// <summary>Starts a worker session with the current brush, seed and symmetry.</summary>
    private void BeginWorkerSession()
    {
        _worker.BeginStroke(_brush, _canvas.PixelsPerCell, Tools.Prefs.UsePressure, _seed, _copies, Tools.Prefs.Symmetry, SymmetryAxisX, SymmetryAxisY, _previewQuality);
    }

    /// <summary>Queues the worker's finish of the current session behind whatever it is doing, with the caller's final points and recorded source;
    /// the busy gate holds until the worker reports it done.</summary>
    private void QueueFinish(List<StrokePoint>? final, string label, PaintPointSource? source = null)
    {
        _finishesQueued++;
        _finishing = true;
        _worker.Finish(final, _color, _opacity, _blend, label, source);
        Changed?.Invoke();
    }

    private void RenderShapePreview()
    {
        var corner = _shapeEnd;
        double cornerX = corner.X, cornerY = corner.Y;
        if (Tools.ConstrainShapes)
        {
            (cornerX, cornerY) = Tools.Tool == PaintTool.Line
                ? ShapeOutlines.SnapAngle(_shapeStart.X, _shapeStart.Y, cornerX, cornerY)
                : ShapeOutlines.Constrain(_shapeStart.X, _shapeStart.Y, cornerX, cornerY);
        }
        _shapeCorner = (cornerX, cornerY);
        switch (Tools.Tool)
        {
            case PaintTool.Line:
                ShapeOutlines.Line(_shapeStart.X, _shapeStart.Y, cornerX, cornerY, _work);
                break;
            case PaintTool.Rectangle:
                ShapeOutlines.Rectangle(_shapeStart.X, _shapeStart.Y, cornerX, cornerY, _work);
                break;
            default:
                ShapeOutlines.Ellipse(_shapeStart.X, _shapeStart.Y, cornerX, cornerY, _work);
                break;
        }
        _tiles?.BeginPreview();
        // The scratch outline is copied because _work is reused by the next preview. Lines are
        // never filled.
        _worker.Outline(new(_work), Tools.FillShapes && Tools.Tool != PaintTool.Line);
        Changed?.Invoke();
    }

    /// <summary>Re-renders the pen curve as an outline preview, filled when the path is closed and shape filling is on.</summary>
    private void RenderCurvePreview()
    {
        if (!_curveDirty) return;
        _curveDirty = false;
        if (PenPath.Count == 0)
        {
            if (_curvePreviewShown) { _worker.Discard(); _curvePreviewShown = false; }
            Changed?.Invoke();
            return;
        }
        // During a stroke or shape gesture the worker session is already open, so a new one is not
        // begun.
        if (!_strokeActive && !_shapeActive)
        {
            PrepareSession();
            BeginWorkerSession();
        }
        PenPath.Sample(CurveSampleStepCells, _work); // fine enough that the width envelope is continuous, not just a smooth centerline
        _tiles?.BeginPreview();
        _worker.Outline(new(_work), Tools.FillShapes && PenPath.Closed && PenPath.Count > 2);
        _curvePreviewShown = true;
        Changed?.Invoke();
    }

    private void Fill(Vector2 cell)
    {
        PrepareSession();
        var origin = new StrokePoint(cell.X, cell.Y, 1, 0);
        var seeds = new List<FillSeed>(_copies);
        for (int copy = 0; copy < _copies; copy++)
        {
            var t = PaintSymmetry.Transform(ref origin, Tools.Prefs.Symmetry, copy, SymmetryAxisX, SymmetryAxisY);
            seeds.Add(FillSeedAt(new Vector2((float)t.X, (float)t.Y)));
        }
        // Fill never erases: an eraser blend becomes normal, and opacity is forced to 1. This
        // overrides what PrepareSession just set.
        _blend = Tools.Blend == PaintBlend.Erase ? PaintBlend.Normal : Tools.Blend;
        _opacity = 1;
        // Same rule as PrepareSession: while a finish is in flight, the shader parameters wait for
        // PollWorker.
        if (!_finishing) _tiles?.SetStrokeParams(_color, _opacity, _blend);
        else _pendingParams = (_color, _opacity, _blend);
        BeginWorkerSession();
        _tiles?.BeginPreview();
        _worker.Fill(seeds, Tools.Prefs.FillTolerance);
        QueueFinish(null, "fill");
    }

    /// <summary>The eligibility rectangle for a fill seed: the piece bounds the builder reports under the cell, else the canvas content bounds
    /// (when the lock is free) joined with 1024 px around the seed and widened by a cell. Always covers the seed.</summary>
    private FillSeed FillSeedAt(Vector2 cell)
    {
        int x = (int)Math.Floor(_canvas.CellToPixelX(cell.X)), y = (int)Math.Floor(_canvas.CellToPixelY(cell.Y));
        var pieces = FillBoundsProvider?.Invoke(cell);
        PixelRect eligibility;
        if (pieces is { IsEmpty: false } p) eligibility = p;
        else
        {
            PixelRect? bounds = null;
            // TryEnter keeps a click from stalling on the worker. When the lock is busy, the
            // seed's own pixel stands in for the content bounds.
            if (Monitor.TryEnter(_canvasLock))
            {
                try { bounds = _canvas.ContentBounds(); }
                finally { Monitor.Exit(_canvasLock); }
            }
            var point = bounds ?? new PixelRect(x, y, 1, 1);
            // A 1024×1024 px box centred on the seed, joined with the content bounds and widened
            // by one cell on every side.
            var around = new PixelRect(x - 512, y - 512, 1024, 1024);
            eligibility = point.Union(ref around).Inflate(_canvas.PixelsPerCell);
        }
        // A provider rectangle may not contain the seed. It is then grown to include it, so the
        // seed always lies inside its eligibility rectangle.
        if (!eligibility.Contains(x, y))
        {
            var seed = new PixelRect(x, y, 1, 1);
            eligibility = eligibility.Union(ref seed).Inflate(_canvas.PixelsPerCell);
        }
        return new FillSeed(x, y, eligibility);
    }

    /// <summary>Draws the paint tiles through the paint tile shader, culled to the visible rect. Each view is a CanvasTexture holding the canvas
    /// tile in the diffuse slot and the worker's live stroke mask in the normal slot.</summary>
    internal sealed partial class PaintTilesNode : Node2D
    {
        private sealed class View
        {
            public ImageTexture? CanvasTex;
            public Image? CanvasImage;
            public ImageTexture? MaskTex;
            public Image? MaskImage;
            public MipTile? CanvasSource;
            public MipTile? MaskSource;
            public CanvasTexture Bundle = new();
            public int CanvasVersion = -1;
            public int MaskVersion = -1;
            public bool HasMask;
            public bool CanvasPending;
            public bool MaskPending;
            public int X;
            public int Y;
        }

        private static Shader? _shader;
        private static readonly StringName SnPaintColor = "paint_color";
        private static readonly StringName SnOpacity = "stroke_opacity";
        private static readonly StringName SnBlend = "blend_mode";
        private readonly BuilderPaintLayer _layer;
        private readonly ShaderMaterial _material;
        private Vector2 _origin;
        private float _scale = 1;
        private Rect2 _visible;

        public PaintTilesNode(BuilderPaintLayer layer)
        {
            _layer = layer;
            _shader ??= GD.Load<Shader>("res://assets/shaders/paint_tile.gdshader");
            _material = new ShaderMaterial { Shader = _shader };
            Material = _material;
            // Shared 1×1 zero textures fill the empty slots for every view, so all views share one
            // allocation per slot type.
            _emptyMask ??= ImageTexture.CreateFromImage(Image.CreateFromData(1, 1, false, Image.Format.R8, new byte[1]));
            _emptyCanvas ??= ImageTexture.CreateFromImage(Image.CreateFromData(1, 1, false, Image.Format.Rgba8, new byte[4]));
        }

        public void SetView(Vector2 origin, float scale, Rect2 visible)
        {
            _origin = origin;
            _scale = scale;
            _visible = visible;
        }

        /// <summary>
        /// Each halving of the scale below 0.5 selects one coarser level. The tile factor is 1
        /// &lt;&lt; level, so levels 0 to 3 give tile factors 1, 2, 4 and 8.
        /// </summary>
        public static int LodFor(float scale)
        {
            if (scale >= 0.5f) return 0;
            if (scale >= 0.25f) return 1;
            if (scale >= 0.125f) return 2;
            return 3;
        }

        /// <summary>LodFor with hysteresis: moving to a finer level waits until the scale is 20% past the threshold of the current level;
        /// moving to a coarser level happens at once.</summary>
        public static int LodFor(float scale, int current)
        {
            int desired = LodFor(scale);
            if (desired >= current) return desired;
            // This is only reached when moving to a finer level, so current is at least 1.
            // Example: at current 2 the threshold is 0.5 / 2 = 0.25, so the scale must reach 0.3
            // before level 1 is chosen. A scale of 0.27 stays at level 2.
            float outgoingThreshold = 0.5f / (1 << (current - 1));
            return scale >= outgoingThreshold * 1.2f ? desired : current;
        }

        public void SetStrokeParams(uint argb, double opacity, PaintBlend blend)
        {
            _material.SetShaderParameter(SnPaintColor, DecalDraw.ColorFromArgb(argb));
            _material.SetShaderParameter(SnOpacity, (float)opacity);
            // The shader reads the blend as an integer: 0 normal, 1 erase, 2 behind, 3 alpha lock. Any
            // other blend renders as normal.
            _material.SetShaderParameter(SnBlend, blend switch { PaintBlend.Erase => 1, PaintBlend.Behind => 2, PaintBlend.AlphaLock => 3, _ => 0 });
        }

        public void BeginPreview()
        {
            QueueRedraw();
        }

        public void RefreshAll()
        {
            foreach (var view in _views.Values)
            {
                view.CanvasVersion = -1;
                view.MaskVersion = -1;
            }
            QueueRedraw();
        }

        /// <summary>Retires every view (its GPU resources are freed a few frames later) and empties the view cache.</summary>
        public void ReleaseAll()
        {
            foreach (var view in _views.Values) Retire(view);
            _views.Clear();
            _viewLod = -1;
            QueueRedraw();
        }

        /// <summary>
        /// After leaving the tree no further _Draw will run, so the retirement delay is skipped and
        /// everything is freed now.
        /// </summary>
        public override void _ExitTree()
        {
            ReleaseAll();
            foreach (var retired in _retired) Free(retired.View);
            _retired.Clear();
        }

        private readonly List<MipTile> _mipScratch = [];
        private readonly List<View> _pending = [];
        private readonly List<long> _keyScratch = [];
        private readonly Dictionary<long, View> _views = [];
        private readonly List<(int Frame, View View)> _retired = [];
        private int _frame;
        private int _viewLod = -1;
        private int _cursor;
        /// <summary>Per-frame upload caps. Hidden backlog drains in small slices; visible tiles get a much wider bounded lane so
        /// ordinary pan/zoom does not leave their first upload behind a large scan.</summary>
        private const int CanvasUploadsPerFrame = 8;
        private const int MaskUploadsPerFrame = 16;
        private const int VisibleUploadsPerFrame = 160;
        private static ImageTexture? _emptyMask;
        private static ImageTexture? _emptyCanvas;

        /// <summary>
        /// Views are not freed at once; their textures may still be referenced by frames drawn just
        /// before retirement.
        /// </summary>
        private void Retire(View view)
        {
            _retired.Add((_frame, view));
        }

        /// <summary>
        /// A retired view is disposed once three more frames have been drawn. Example: retired
        /// during frame 10, it is freed in frame 13. _Draw keeps queuing redraws until the list is
        /// empty.
        /// </summary>
        private void FlushRetired()
        {
            for (int i = _retired.Count - 1; i >= 0; i--)
                if (_frame - _retired[i].Frame >= 3) { Free(_retired[i].View); _retired.RemoveAt(i); }
        }

        private Rect2 RectOf(View view, int factor)
        {
            // A tile is 256 source pixels times the LOD factor, scaled to the view. Example:
            // factor 4 at scale 0.2 gives a side of 204.8 px, so tile X = 2 starts 409.6 px right
            // of the origin.
            float side = 256 * factor * _scale;
            return new Rect2(_origin + new Vector2(view.X, view.Y) * side, new Vector2(side, side));
        }

        public override void _Draw()
        {
            // The frame counter advances once per draw and is the only clock the retirement delay
            // uses.
            _frame++;
            FlushRetired();
            bool retained = Sync();
            // Draw from the synchronized view cache, not a second snapshot: tiles already uploaded remain visible while the next budget runs.
            if (_viewLod >= 0)
            {
                int factor = 1 << _viewLod;
                foreach (var view in _views.Values)
                {
                    var rect = RectOf(view, factor);
                    if (!rect.Intersects(_visible)) continue;
                    DrawTextureRect(view.Bundle, rect, false);
                }
            }
            // Another frame is requested while uploads are deferred or views await freeing, so
            // backlogs drain without outside redraw requests.
            if (retained || _retired.Count > 0) QueueRedraw();
        }

        /// <summary>Uploads changed stroke-mask tiles, then, only while the canvas lock is free, changed canvas tiles, each within a per-frame
        /// budget, and drops views whose tiles are gone. Returns true while work is left for another frame.</summary>
        private bool Sync()
        {
            var worker = _layer._worker;
            var canvas = _layer._canvas;
            int hint = worker.DisplayLod;
            int factor = 1 << hint;
            var work = worker.LiveMip;
            var simulation = canvas.Mip;
            // The display LOD hint can run ahead of the mips. Nothing is synced until both the
            // live mask and the canvas publish tiles at the hinted factor.
            if (work.Factor != factor || simulation.Factor != factor) return true;
            bool changed = hint != _viewLod;
            // TryEnter never blocks the draw on the worker. Mask tiles are uploaded without the
            // lock; canvas tiles and view pruning wait for a frame in which the lock is free.
            bool lockAvailable = Monitor.TryEnter(_layer._canvasLock);
            // Rebuilding the view cache on a LOD change needs the canvas lock.
            if (changed && !lockAvailable) return true;
            // On a LOD change every view is retired, because tile coordinates at the old factor no
            // longer match the new grid.
            if (changed)
            {
                foreach (var view in _views.Values) Retire(view);
                _views.Clear();
                _viewLod = hint;
            }
            work.Snapshot(_mipScratch);
            _pending.Clear();
            for (int i = 0; i < _mipScratch.Count; i++)
            {
                var tile = _mipScratch[i];
                var view = ViewFor(tile.X, tile.Y);
                if (view.MaskSource != tile || view.MaskVersion != tile.Version) { view.MaskPending = true; _pending.Add(view); }
            }
            bool maskRetriedNext = UploadPending(factor, MaskUploadsPerFrame, changed, true);
            // The mask uploads above already ran, so a live stroke keeps showing even while the
            // worker holds the canvas.
            if (!lockAvailable) return true;
            bool restartVisibility;
            try
            {
                simulation.Snapshot(_mipScratch);
                _pending.Clear();
                for (int i = 0; i < _mipScratch.Count; i++)
                {
                    var tile = _mipScratch[i];
                    var view = ViewFor(tile.X, tile.Y);
                    if (view.CanvasSource != tile || view.CanvasVersion != tile.Version) { view.CanvasPending = true; _pending.Add(view); }
                }
                bool canvasRetriedNext = UploadPending(factor, CanvasUploadsPerFrame, changed, false);
                restartVisibility = maskRetriedNext || canvasRetriedNext;
                _keyScratch.Clear();
                foreach (var kv in _views)
                {
                    var view = kv.Value;
                    MipTile? newWork = work.TryGet(view.X, view.Y);
                    MipTile? newSimulation = simulation.TryGet(view.X, view.Y);
                    if (newWork is null && view.HasMask)
                    {
                        // Drop the mask only once the canvas tile under it is absent or already uploaded; otherwise try again next frame.
                        if (newSimulation is null || ReferenceEquals(view.CanvasSource, newSimulation) && view.CanvasVersion == newSimulation.Version)
                        {
                            // The live mask has gone while its canvas tile is current, so the slot
                            // returns to the shared empty texture. Dropping it earlier would leave
                            // a frame showing neither the stroke nor its committed pixels.
                            view.Bundle.NormalTexture = _emptyMask;
                            view.HasMask = false;
                            view.MaskSource = null;
                            view.MaskVersion = -1;
                        }
                        else restartVisibility = true;
                    }
                    if (newSimulation is null && view.CanvasSource is not null)
                    {
                        view.Bundle.DiffuseTexture = _emptyCanvas;
                        view.CanvasSource = null;
                        view.CanvasVersion = -1;
                    }
                    // A view is retired only when neither the mask nor the canvas has a tile at
                    // its position.
                    if (newWork is null && newSimulation is null) _keyScratch.Add(kv.Key);
                }
                // Keys are collected first and removed afterwards, because the dictionary cannot
                // be changed while it is being enumerated.
                foreach (long key in _keyScratch) { Retire(_views[key]); _views.Remove(key); }
            }
            finally { Monitor.Exit(_layer._canvasLock); }
            return restartVisibility;
        }

        /// <summary>
        /// Uploads the pending views in two passes. Visible tiles come first, capped by
        /// VisibleUploadsPerFrame. The rest are then taken in rotation up to the budget. Returns
        /// true while any pending view is left for a later frame.
        /// </summary>
        private bool UploadPending(int factor, int budget, bool swapping, bool mask)
        {
            int pendingCount = _pending.Count;
            if (pendingCount == 0) return false;
            // Visible tiles first, within their own budget.
            int visibleBudget = VisibleUploadsPerFrame;
            bool visibleDeferred = false;
            // Every entry in _pending was just marked pending, so the visible pass skips the dirty
            // check. Views uploaded here are cleared and skipped by the rotation pass.
            for (int j = 0; j < pendingCount; j++)
            {
                var view = _pending[j];
                if (!RectOf(view, factor).Intersects(_visible)) continue;
                // Visible tiles over their cap are not uploaded now, but they still count as
                // deferred work.
                if (visibleBudget <= 0) { visibleDeferred = true; continue; }
                Upload(view, mask);
                visibleBudget--;
            }
            // The modulo start lets the rotation pass wrap past the end. This keeps the cursor's
            // region first without skipping any view.
            for (int step = 0; step < pendingCount && budget > 0; step++)
            {
                var view = _pending[(step + _cursor) % pendingCount];
                bool dirty = mask ? view.MaskPending : view.CanvasPending;
                if (!dirty) continue;
                Upload(view, mask);
                budget--;
            }
            // Rotate the starting point so a backlog drains evenly across regions.
            _cursor = (_cursor + Math.Max(1, pendingCount / 3)) % Math.Max(1, pendingCount);
            // Example of the rotation just applied: with 30 pending, the starting point moves 10
            // places each frame. Max(1, ...) keeps both the step and the modulus non-zero.
            bool deferred = visibleDeferred;
            for (int i = 0; i < pendingCount; i++) deferred |= mask ? _pending[i].MaskPending : _pending[i].CanvasPending;
            return deferred;
        }

        private void Upload(View view, bool mask)
        {
            if (mask)
            {
                // Reread the source at upload time; the snapshot may already be stale.
                var source = _layer._worker.LiveMip.TryGet(view.X, view.Y);
                // The pending flag clears even when the tile has vanished since the snapshot, so a
                // missing tile is not retried forever. Pruning in Sync handles it.
                view.MaskPending = false;
                var bytes = source?.Data;
                if (bytes is null) return;
                int version = source!.Version;
                UploadMask(view, bytes);
                view.MaskSource = source;
                view.MaskVersion = version;
                view.HasMask = true;
            }
            else
            {
                var source = _layer._canvas.Mip.TryGet(view.X, view.Y);
                // Same rule as the mask branch: the source is reread, and the flag clears even
                // when the tile is gone.
                view.CanvasPending = false;
                var bytes = source?.Data;
                if (bytes is null) return;
                int version = source!.Version;
                UploadCanvas(view, bytes);
                view.CanvasSource = source;
                view.CanvasVersion = version;
            }
        }

        private View ViewFor(int x, int y)
        {
            long key = TileMip.Key(x, y);
            if (_views.TryGetValue(key, out var view)) return view;
            view = new View { X = x, Y = y };
            view.Bundle.DiffuseTexture = _emptyCanvas; // never null: the shader always samples both slots
            view.Bundle.NormalTexture = _emptyMask;
            view.Bundle.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            _views[key] = view;
            return view;
        }

        /// <summary>
        /// The first upload allocates the image and texture. Later uploads reuse them through
        /// Update, which needs the same 256×256 size and format each time.
        /// </summary>
        private static void UploadCanvas(View view, byte[] rgba)
        {
            if (view.CanvasImage is null)
            {
                view.CanvasImage = Image.CreateFromData(256, 256, false, Image.Format.Rgba8, rgba);
                view.CanvasTex = ImageTexture.CreateFromImage(view.CanvasImage);
            }
            else
            {
                // Every source tile is 256×256 RGBA8, so SetData plus Update replaces the pixels
                // without reallocating the texture.
                view.CanvasImage.SetData(256, 256, false, Image.Format.Rgba8, rgba);
                view.CanvasTex!.Update(view.CanvasImage);
            }
            if (!ReferenceEquals(view.Bundle.DiffuseTexture, view.CanvasTex)) view.Bundle.DiffuseTexture = view.CanvasTex;
        }

        private static void UploadMask(View view, byte[] alpha)
        {
            if (view.MaskImage is null)
            {
                view.MaskImage = Image.CreateFromData(256, 256, false, Image.Format.R8, alpha);
                view.MaskTex = ImageTexture.CreateFromImage(view.MaskImage);
            }
            else
            {
                view.MaskImage.SetData(256, 256, false, Image.Format.R8, alpha);
                view.MaskTex!.Update(view.MaskImage);
            }
            if (!ReferenceEquals(view.Bundle.NormalTexture, view.MaskTex)) view.Bundle.NormalTexture = view.MaskTex;
        }

        /// <summary>
        /// The bundle's slots are detached before the textures are disposed, so the bundle never
        /// points at a freed texture.
        /// </summary>
        private static void Free(View view)
        {
            // The shared empty textures also sit in these slots. Nulling the slots drops the
            // reference without disposing the shared ones.
            view.Bundle.DiffuseTexture = null;
            view.Bundle.NormalTexture = null;
            view.CanvasTex?.Dispose();
            view.CanvasImage?.Dispose();
            view.MaskTex?.Dispose();
            view.MaskImage?.Dispose();
            view.Bundle.Dispose();
        }
    }

    /// <summary>Draw-mode overlay: the pen tool's anchors and dashed segments, then whatever OverlayDraw subscribers add.</summary>
    internal sealed partial class PaintOverlayNode : Node2D
    {
        private readonly BuilderPaintLayer _layer;
        private Vector2 _origin;
        private float _scale = 1;
        private Color _accent = Colors.White;
        private bool _active;

        public PaintOverlayNode(BuilderPaintLayer layer)
        {
            _layer = layer;
        }

        public void SetView(Vector2 origin, float scale, Color accent, bool active)
        {
            _origin = origin;
            _scale = scale;
            _accent = accent;
            _active = active;
        }

        public override void _Draw()
        {
            if (!_active) return;
            var layer = _layer;
            var path = layer.PenPath;
            if (layer.Tools.Tool == PaintTool.Curve && path.Count > 0)
            {
                float anchorRadius = AppTheme.S(6);
                if (path.Closed && path.Count > 2) DrawDashedLine(Cell(path.Anchors[^1]), Cell(path.Anchors[0]), AppTheme.WithA(_accent, 0.5f), 1f, AppTheme.S(6));
                for (int i = 0; i < path.Count; i++)
                {
                    var point = Cell(path.Anchors[i]);
                    if (i > 0) DrawDashedLine(Cell(path.Anchors[i - 1]), point, AppTheme.WithA(_accent, 0.5f), 1f, AppTheme.S(6));
                    DrawCircle(point, anchorRadius + 1.5f, Colors.Black);
                    DrawCircle(point, anchorRadius, i == path.Count - 1 ? _accent : Colors.White);
                }
            }
            layer.OverlayDraw?.Invoke(this);
        }

        private Vector2 Cell((double X, double Y) cell) => _origin + new Vector2((float)_layer._canvas.CellToPixelX(cell.X), (float)_layer._canvas.CellToPixelY(cell.Y)) * _scale;
    }
}
