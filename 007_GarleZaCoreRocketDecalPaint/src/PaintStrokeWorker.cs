namespace GarleZa.Core.Rocket.Decal.Paint;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Owns the stroke pipeline's worker thread. Callers enqueue jobs. The worker dabs them into the
/// stroke mask and head and keeps the live mip up to date. It merges finished strokes into the
/// shared <see cref="PaintCanvas"/>, one undo entry each.
///
/// Jobs are processed in order. A run of queued feeds is drawn as one batch. Consecutive
/// Outline or SetLod jobs collapse to the latest one.
/// </summary>
public sealed class PaintStrokeWorker : IDisposable
{
    /// <summary>
    /// Highest LOD index. SetLod uses 1 &lt;&lt; lod, so 3 gives the 8x factor.
    /// </summary>
    private const int MaxDisplayLod = 3;

    private readonly PaintCanvas _canvas;
    private readonly StrokeMask _mask;
    private readonly PaintHistory _history;
    private readonly PaintRecorder? _recorder;
    private readonly object _canvasLock;
    private readonly PaintOpRenderer _renderer;
    private readonly Thread _thread;
    private readonly StrokeMask _head = new();
    private readonly Queue<Job> _queue = new();
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Starts set because the queue is empty at construction. Enqueue resets it, and only the
    /// worker sets it again.
    /// </summary>
    private readonly ManualResetEventSlim _idle = new(true);
    private readonly List<StrokePoint> _batch = new();
    private readonly HashSet<(int, int)> _prevHeadTiles = new();
    // Tiles the live mip currently holds content for. Used to find tiles that went empty
    // since the last rebuild and need clearing.
    private readonly HashSet<(int, int)> _livePresent = new();
    // Reused across refreshes/rebuilds to avoid per-rebuild scratch allocations.
    private readonly HashSet<(int, int)> _liveKeys = new();
    private readonly List<(int X, int Y)> _liveScratch = new();
    private readonly List<StrokeMask.MaskTile> _maskScratch = new();

    private volatile bool _stop;
    /// <summary>
    /// _pending counts queued jobs plus the one running. Run decrements it in finally after
    /// Execute, so IsIdle turns true only once the work is done. Jobs merged or dropped from the
    /// queue are decremented where they are removed.
    /// </summary>
    private int _pending, _finished, _cancelled, _historyOps;
    private int _displayLod; // last LOD the worker published to the canvas (worker-written, ui-read)
    private Exception? _error;
    private bool _preview;
    private bool _strokeOpen;

    public PaintStrokeWorker(PaintCanvas canvas, StrokeMask mask, PaintHistory history, object canvasLock, PaintRecorder? recorder = null)
    {
        _canvas = canvas; _mask = mask; _history = history; _canvasLock = canvasLock; _recorder = recorder;
        _renderer = new PaintOpRenderer(mask, _head);
        LiveMip = new TileMip(1, 1);
        // Background, so a live worker does not keep the process running.
        _thread = new Thread(Run) { IsBackground = true, Name = "PaintStroke", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public int Pending => Volatile.Read(ref _pending);
    public bool IsIdle => Pending == 0;
    public int FinishedCount => Volatile.Read(ref _finished);
    public int CancelledCount => Volatile.Read(ref _cancelled);
    public int HistoryOpsCount => Volatile.Read(ref _historyOps);
    public StrokeMask Head => _head; // read only after Flush/WaitIdle

    /// <summary>Live mip of the stroke mask and head.</summary>
    public TileMip LiveMip { get; }

    /// <summary>
    /// The LOD the worker last published to the canvas.
    /// </summary>
    public int DisplayLod => Volatile.Read(ref _displayLod);

    public Exception? TakeError() => Interlocked.Exchange(ref _error, null);

    public void BeginStroke(BrushPreset brush, double pixelsPerCell, bool usePressure, int seed, int copies,
        SymmetryMode symmetry, double axisX, double axisY, bool previewQuality)
        => Enqueue(new Job
        {
            Kind = Kind.Begin, Brush = brush, PixelsPerCell = pixelsPerCell, UsePressure = usePressure,
            Seed = seed, Copies = copies, Symmetry = symmetry, AxisX = axisX, AxisY = axisY, Preview = previewQuality,
        });

    public void Feed(List<StrokePoint> points)
    {
        // An empty batch is dropped here and never reaches the queue.
        if (points.Count == 0) return;
        Enqueue(new Job { Kind = Kind.Feed, Points = Snapped(points) });
    }

    /// <summary>Re-dab the given points into the shared head mask from scratch (modifier changed).</summary>
    public void ReRender(List<StrokePoint> points, bool previewQuality)
        => Enqueue(new Job { Kind = Kind.ReRender, Points = Snapped(points), Preview = previewQuality });

    public void Outline(List<StrokePoint> points, bool fill)
        => Enqueue(new Job { Kind = Kind.Outline, Points = Snapped(points), FillShape = fill });

    // Quantize the points in place.
    private static List<StrokePoint> Snapped(List<StrokePoint> points)
    {
        // The caller's list is rewritten and then held by the job itself, so the caller must not
        // change or reuse it after the call.
        for (int i = 0; i < points.Count; i++) points[i] = PaintRecipeCodec.Quantize(points[i]);
        return points;
    }

    /// <summary>
    /// The seed list is held by reference until the worker runs the job.
    /// </summary>
    public void Fill(List<FillSeed> seeds, double tolerance)
        => Enqueue(new Job { Kind = Kind.Fill, Seeds = seeds, Tolerance = tolerance });

    public void Discard() => Enqueue(new Job { Kind = Kind.Discard });

    /// <summary>Merge the head into the canvas under <paramref name="blend"/> as one undo entry.
    /// Null points = merge whatever head already exists (pure-fill commit).</summary>
    public void Finish(List<StrokePoint>? finalPoints, uint argb, double opacity, PaintBlend blend, string label,
        PaintPointSource? source = null)
        => Enqueue(new Job { Kind = Kind.Finish, Points = finalPoints is null ? null : Snapped(finalPoints),
            Argb = argb, Opacity = opacity, Blend = blend, Label = label, Source = source });

    /// <summary>Queue a display-LOD change (0..3 = 1x..8x). Ordered after queued draws; the
    /// worker rebuilds the live mip at the new factor and publishes it to the canvas.</summary>
    public void SetDisplayLod(int lod) => Enqueue(new Job { Kind = Kind.SetLod, Lod = Math.Clamp(lod, 0, MaxDisplayLod) });

    public void Undo() => Enqueue(new Job { Kind = Kind.Undo });
    public void Redo() => Enqueue(new Job { Kind = Kind.Redo });

    /// <summary>Abandon the unfinished stroke. Queued jobs after the last Finish, SetLod, Undo
    /// or Redo are dropped, and the jobs up to it are kept.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            var keep = new List<Job>(_queue.Count);
            int lastFinish = -1, i = 0;
            // lastFinish ends as the index of the last Finish, SetLod, Undo or Redo. The queue
            // Feed, Finish, Begin, Feed gives 1: Feed and Finish stay, Begin and the last Feed go.
            foreach (var j in _queue) { if (j.Kind is Kind.Finish or Kind.SetLod or Kind.Undo or Kind.Redo) lastFinish = i; keep.Add(j); i++; }
            _queue.Clear();
            for (int k = 0; k < keep.Count; k++)
            {
                if (k <= lastFinish) { _queue.Enqueue(keep[k]); continue; }
                // Dropped jobs never reach Run's finally, so their count is taken back here.
                Interlocked.Decrement(ref _pending);
            }
        }
        // Queued behind the kept jobs, so the live state is cleared only after a kept Finish has
        // merged.
        Enqueue(new Job { Kind = Kind.Cancel });
    }

    /// <summary>Blocks until every queued job has been processed.</summary>
    public void WaitIdle()
    {
        // Only the worker sets _idle, so waiting on its own thread would never return.
        if (Thread.CurrentThread == _thread) return; // never wait on the worker thread itself
        _idle.Wait();
    }

    /// <summary>Waits until every queued job has run or the timeout expires. Returns true when
    /// idle. UI paths must use this, never the unbounded <see cref="WaitIdle()"/>.</summary>
    public bool WaitIdle(int timeoutMs)
    {
        if (Thread.CurrentThread == _thread) return true;
        return _idle.Wait(timeoutMs);
    }

    private void Enqueue(Job job)
    {
        lock (_gate)
        {
            _queue.Enqueue(job);
            // Counted and reset under _gate, the same lock Run holds when it checks for an empty
            // queue, so _idle cannot be set while a job sits unprocessed.
            Interlocked.Increment(ref _pending);
            _idle.Reset();
        }
        // An AutoResetEvent keeps the signal until a wait consumes it, so setting it outside the
        // lock still wakes a worker that is about to wait.
        _wake.Set();
    }

    private void Run()
    {
        while (!_stop)
        {
            Job? job;
            lock (_gate)
            {
                // Coalescing only takes jobs directly behind this one, and a job of another kind
                // stops it. Each skipped job's count is dropped here, and the kept one's in
                // finally.
                job = _queue.Count > 0 ? _queue.Dequeue() : null;
                // Coalesce a run of identical jobs into one execution. Outline jobs carry the
                // complete outline and SetLod jobs the final LOD, so only the latest is needed.
                if (job is not null && job.Kind is Kind.Outline or Kind.SetLod)
                    while (_queue.Count > 0 && _queue.Peek().Kind == job.Kind) { job = _queue.Dequeue(); Interlocked.Decrement(ref _pending); }
            }
            if (job is null) // published under _gate before the Set, so no lost wakeups; the
                             // bounded timeout is a belt-and-suspenders liveness guard
            {
                // Checked again under _gate, so a job enqueued since the dequeue leaves _idle
                // reset.
                lock (_gate) { if (_queue.Count == 0) _idle.Set(); }
                _wake.WaitOne(50);
                continue;
            }
            try { Execute(job); }
            catch (Exception e)
            {
                // Only the latest error is held. An earlier one not yet taken is replaced.
                Interlocked.Exchange(ref _error, e);
                _strokeOpen = false; // reset so later jobs (or Cancel) don't append to a dead stroke
                // A failed Finish still cancels its open history entry, clears the live state and
                // counts as finished, so code waiting on FinishedCount does not stall.
                if (job.Kind == Kind.Finish) { _history.CancelOpen(); _recorder?.OnFailedFinish(); ClearLive(); Interlocked.Increment(ref _finished); }
                else _recorder?.Invalidate();
            }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }

    private void Execute(Job job)
    {
        switch (job.Kind)
        {
            case Kind.Begin:
                _preview = job.Preview;
                _renderer.Begin(job.Brush!, job.PixelsPerCell, job.UsePressure, job.Seed, job.Copies,
                    job.Symmetry, job.AxisX, job.AxisY, _preview);
                _strokeOpen = true;
                _recorder?.OnBegin(_renderer, _mask.IsEmpty);
                break;

            case Kind.Feed:
                // Feeds that arrive with no open stroke, such as after Cancel or a failed job, are
                // ignored.
                if (_strokeOpen)
                {
                    _batch.Clear();
                    _batch.AddRange(job.Points!);
                    // Drain queued feeds into one dab batch.
                    lock (_gate)
                    {
                        // Only feeds directly at the head of the queue are drained. Any other job
                        // keeps its place, so order holds.
                        while (_queue.Count > 0 && _queue.Peek().Kind == Kind.Feed)
                        {
                            var more = _queue.Dequeue();
                            Interlocked.Decrement(ref _pending);
                            _batch.AddRange(more.Points!);
                        }
                    }
                    for (int i = 0; i < _batch.Count; i++) _renderer.Feed(_batch[i]);
                    _recorder?.OnFeed(_batch);
                    // Cleared before the renderer flush. Tiles the old head covered remain in
                    // _prevHeadTiles, so the refresh still rewrites them.
                    _head.Clear();
                    _renderer.Flush();
                    RefreshLiveMipAfterFlush();
                }
                break;

            case Kind.ReRender:
                _renderer.RenderWhole(job.Points!, job.Preview);
                _recorder?.OnWhole(job.Points!);
                RebuildLiveMip();
                break;

            case Kind.Outline:
                _renderer.RenderOutline(job.Points!, job.FillShape);
                _recorder?.OnOutline(job.Points!, job.FillShape);
                RebuildLiveMip();
                break;

            case Kind.Fill:
                _mask.Clear(); _head.Clear();
                // The fill reads the canvas, so it runs under the lock shared with other canvas
                // users.
                lock (_canvasLock) FloodFill.FillAll(_canvas, _mask, job.Seeds!, job.Tolerance, true);
                _recorder?.OnFill(job.Seeds!, job.Tolerance);
                RebuildLiveMip();
                break;

            case Kind.Discard:
                ClearLive();
                _recorder?.OnDiscard();
                break;

            case Kind.Finish:
            {
                bool fromEngine = false;
                // There are three paths. Explicit points re-render the whole stroke, null points
                // with an open stroke end the engine, and null points otherwise merge the mask as
                // it stands.
                if (job.Points is not null) _renderer.RenderWhole(job.Points, false);
                else if (_strokeOpen) { _renderer.End(); fromEngine = true; }
                // Only _mask goes into the merge below.
                _head.Clear();
                bool commit; int tiles;
                lock (_canvasLock)
                {
                    // Begin, merge and Commit run under one lock, so canvas users holding the same
                    // lock never see a half-merged stroke.
                    _history.Begin(job.Label);
                    PaintBlending.MergeStroke(_canvas, _mask, job.Argb, job.Opacity, job.Blend, _history);
                    commit = _history.Commit();
                    // Blank tiles are pruned only after an erase that actually committed.
                    if (job.Blend == PaintBlend.Erase && commit) _canvas.PruneBlankTiles();
                    tiles = _canvas.TileCount;
                }
                _recorder?.OnFinish(job.Points, fromEngine, job.Argb, job.Opacity, job.Blend, commit, tiles, job.Source);
                ClearLive();
                _strokeOpen = false;
                Interlocked.Increment(ref _finished);
                break;
            }

            case Kind.Cancel:
                ClearLive();
                _strokeOpen = false;
                _recorder?.OnCancel();
                Interlocked.Increment(ref _cancelled);
                break;

            case Kind.SetLod:
            {
                // Lod 2 gives factor 4.
                int factor = 1 << job.Lod;
                lock (_canvasLock) _canvas.SetMipFactor(factor);
                LiveMip.SetFactor(factor);
                _livePresent.Clear();       // fresh slot set: every tile is a real (possibly empty) update
                RebuildLiveMip();
                // Published after the rebuild, so a reader of DisplayLod finds the live mip
                // already at that factor.
                Volatile.Write(ref _displayLod, job.Lod);
                break;
            }

            case Kind.Undo:
            case Kind.Redo:
                lock (_canvasLock)
                {
                    bool ok = job.Kind == Kind.Undo ? _history.Undo(_canvas) : _history.Redo(_canvas);
                    // Pruning is limited to tiles the step touched and is skipped when the step
                    // did nothing.
                    if (ok)
                        foreach (var (tx, ty) in _history.LastTouched)
                            _canvas.PruneBlankTile(tx, ty);
                    if (job.Kind == Kind.Undo) _recorder?.OnUndo(ok); else _recorder?.OnRedo(ok);
                }
                // Counted even when there was nothing to undo or redo.
                Interlocked.Increment(ref _historyOps);
                break;
        }
    }

    /// <summary>
    /// Resets the mask, head and live mip together with both tile-tracking sets, so no later
    /// refresh rewrites stale tiles.
    /// </summary>
    private void ClearLive() { _mask.Clear(); _head.Clear(); LiveMip.Clear(); _prevHeadTiles.Clear(); _livePresent.Clear(); }

    // Cheap incremental refresh after a renderer flush: only the tiles the rasterizers flushed
    // plus the previous and current head tiles are rewritten. RebuildLiveMip remains the full
    // path for ReRender, Outline, Fill and SetLod.
    private void RefreshLiveMipAfterFlush()
    {
        _liveKeys.Clear();
        // Bounded by both the copy count and the rasterizers present.
        for (int c = 0; c < _renderer.Copies && c < _renderer.Rasterizers.Count; c++)
        {
            var flushed = _renderer.Rasterizers[c].FlushedTiles;
            for (int i = 0; i < flushed.Count; i++) _liveKeys.Add((flushed[i].TileX, flushed[i].TileY));
        }

        // The previous head's tiles are rewritten so that tiles the head no longer covers get
        // cleared.
        foreach (var tile in _prevHeadTiles) _liveKeys.Add(tile);
        _prevHeadTiles.Clear();

        _head.SnapshotTouched(_maskScratch);
        for (int i = 0; i < _maskScratch.Count; i++)
        {
            var key = (_maskScratch[i].TileX, _maskScratch[i].TileY);
            _liveKeys.Add(key);
            _prevHeadTiles.Add(key);
        }

        WriteLiveKeys();
    }

    // Full live-mip update. Tiles still present in the live mip are rewritten together with the
    // touched mask and head tiles, so tiles that went empty get cleared.
    private void RebuildLiveMip()
    {
        _prevHeadTiles.Clear();
        _liveKeys.Clear();
        foreach (var key in _livePresent) _liveKeys.Add(key);
        _mask.SnapshotTouched(_maskScratch);
        for (int i = 0; i < _maskScratch.Count; i++) _liveKeys.Add((_maskScratch[i].TileX, _maskScratch[i].TileY));
        _head.SnapshotTouched(_maskScratch);
        for (int i = 0; i < _maskScratch.Count; i++)
        {
            var key = (_maskScratch[i].TileX, _maskScratch[i].TileY);
            _liveKeys.Add(key);
            _prevHeadTiles.Add(key);
        }
        WriteLiveKeys();
    }

    private void WriteLiveKeys()
    {
        // No keys means nothing to write.
        if (_liveKeys.Count == 0) return;
        _liveScratch.Clear();
        // Copied to a list so Parallel.For can index the keys. Each index is a distinct tile
        // because the keys came from a set.
        _liveScratch.AddRange(_liveKeys);

        // Create all backings before workers touch the shared mip, so the parallel phase only
        // writes distinct tiles.
        for (int i = 0; i < _liveScratch.Count; i++) LiveMip.Ensure(_liveScratch[i].X, _liveScratch[i].Y);
        // Below 8 tiles the writes run inline on the worker thread.
        if (_liveScratch.Count >= 8)
            Parallel.For(0, _liveScratch.Count, WriteLiveKey);
        else
            for (int i = 0; i < _liveScratch.Count; i++) WriteLiveKey(i);
    }

    private void WriteLiveKey(int index)
    {
        var (tx, ty) = _liveScratch[index];
        var srcM = _mask.TryGetTile(tx, ty);
        var srcH = _head.TryGetTile(tx, ty);
        if (srcM is null && srcH is null)
        {
            LiveMip.ClearTile(tx, ty);
            // _livePresent is a plain HashSet written from parallel workers, so every access here
            // is locked.
            lock (_livePresent) _livePresent.Remove((tx, ty));
        }
        else
        {
            LiveMip.WriteTileUnion(tx, ty, srcM, srcH);
            lock (_livePresent) _livePresent.Add((tx, ty));
        }
    }

    public void Dispose()
    {
        // Run checks _stop only between jobs, so a running job completes first.
        _stop = true;
        _wake.Set();
        // Dispose may run on the worker thread itself; a self-join would only wait out the timeout.
        if (Thread.CurrentThread != _thread) _thread.Join(2000);
        _wake.Dispose(); _idle.Dispose();
    }

    private enum Kind { Begin, Feed, Outline, ReRender, Fill, Discard, Finish, Cancel, SetLod, Undo, Redo }

    private sealed class Job
    {
        public Kind Kind;
        public List<StrokePoint>? Points;
        public BrushPreset? Brush;
        public double PixelsPerCell;
        public bool UsePressure, Preview;
        public int Seed, Copies;
        public SymmetryMode Symmetry;
        public double AxisX, AxisY;
        public uint Argb;
        public double Opacity;
        public PaintBlend Blend;
        public string? Label;
        public PaintPointSource? Source;
        public bool FillShape;
        public List<FillSeed>? Seeds;
        public double Tolerance;
        public int Lod;
    }
}

/// <summary>Symmetry axis math: copy 0 = identity; vertical, horizontal and quad mirroring.</summary>
public static class PaintSymmetry
{
    /// <summary>
    /// Quad gives 4 copies, Vertical or Horizontal gives 2, and anything else gives 1.
    /// </summary>
    public static int Copies(SymmetryMode mode) => mode == SymmetryMode.Quad ? 4 : mode is SymmetryMode.Vertical or SymmetryMode.Horizontal ? 2 : 1;

    public static StrokePoint Transform(in StrokePoint p, SymmetryMode mode, int copy, double axisX, double axisY)
    {
        if (copy == 0 || mode == SymmetryMode.Off) return p;
        // In Quad mode, bit 0 of the copy index mirrors X and bit 1 mirrors Y. Copy 1 flips X,
        // copy 2 flips Y, and copy 3 flips both.
        bool mirrorX = mode == SymmetryMode.Vertical || (mode == SymmetryMode.Quad && (copy & 1) != 0);
        bool mirrorY = mode == SymmetryMode.Horizontal || (mode == SymmetryMode.Quad && (copy & 2) != 0);
        // Reflects across the axis: axisX 100 with X 130 gives 70. Pressure and time are kept.
        return new StrokePoint(mirrorX ? 2 * axisX - p.X : p.X, mirrorY ? 2 * axisY - p.Y : p.Y, p.Pressure, p.TimeMs);
    }
}
