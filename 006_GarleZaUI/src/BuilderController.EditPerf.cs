/*
 * Drives synthetic mouse input and direct controller calls against the builder's part canvas,
 * times the frames that follow, and prints one "EDITBENCH" log line per operation. DevBenchEdits
 * prepares the run: it sets the clipping cheat and the carry flag, uncaps the frame rate, and
 * hooks draw counters onto the canvas and its non-backdrop parts layers. It then runs BenchIdle
 * and BenchEdits and puts those settings back in a finally block. BenchEdits picks two visible
 * parts and passes each operation to a timing harness: BenchMeasure for single actions,
 * BenchGesture for begin/step/end gestures, and BenchSequence for input runs followed by a
 * half-second settle. The harnesses read the shared _editBenchCanvasDraws and _editBenchLayerDraws
 * counters as before/after differences, so the draw handlers must be attached before any of them
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    #region Edit-operation perf bench ------------------------------------------------------------
    //
    // Times the builder's edit operations on the part canvas (select, rotate, undo/redo, delete, drag, palette place,
    // zoom, pan and staging) and counts the draws of the canvas and of each parts layer. Results are printed to the
    // log as "EDITBENCH ..." lines, one per operation.

    public async void DevBenchEdits(int reps, string only = null, bool clipping = false, bool noCarry = false)
    {
        // DevNoCarry is static on GridCanvasController, so it applies to every canvas controller
        // until the finally block sets it back to false, not to whatever value it held before.
        GridCanvasController.DevNoCarry = noCarry;
        _canvas.Controller.DevHoldCarry = false;
        var settings = FrontendHost.Current?.Settings;
        // The previous clipping cheat is kept so the finally block can restore it; when there is
        // no settings object, the bench leaves clipping unchanged.
        var clippingBefore = settings?.CheatPartClipping ?? false;
        if (settings is not null) settings.CheatPartClipping = clipping;
        _canvas.QueueRedraw();   // repaint with the bench's clipping setting
        GD.Print($"EDITBENCH start parts={_blueprint.Parts.Count} stages={_stageDrafts.Count} " +
                 $"carry={!noCarry} clipping={ClippingEnabled} " +
                 $"overlaps={GridBlueprintOverlaps.Resolve(_blueprint).Count}");

        // Uncapped frame rate, so frame times measure the work rather than the vsync or low-processor sleep.
        var vsync = DisplayServer.WindowGetVsyncMode();
        // These values and vsync above are captured here and put back in the finally block; in
        // Godot a MaxFps of 0 means no frame cap.
        var lowProcessor = OS.LowProcessorUsageMode;
        var maxFps = Godot.Engine.MaxFps;
        OS.LowProcessorUsageMode = false;
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        Godot.Engine.MaxFps = 0;

        // Draws are counted only on the layers found here; layers added to the canvas after this
        // point are not hooked.
        var layers = FindPartsLayers();

        // Local functions give stable delegates, so the same handler can be removed with -= in the
        // finally block; a second lambda written there would not match.
        void CountCanvasDraw() => _editBenchCanvasDraws++;
        void CountLayerDraw() => _editBenchLayerDraws++;

        var perLayer = new int[layers.Count];
        var perLayerHandlers = new List<Action>();
        _canvas.Draw += CountCanvasDraw;
        for (var i = 0; i < layers.Count; i++)
        {
            // The for-loop variable is shared by every closure, so the copy gives each handler its
            // own slot in perLayer.
            var index = i;
            void OnLayerDraw() => perLayer[index]++;
            // Handlers are stored by layer index so the exact delegate added to layers[i] can be
            // removed from it later.
            perLayerHandlers.Add(OnLayerDraw);
            layers[i].Draw += CountLayerDraw;
            layers[i].Draw += OnLayerDraw;
        }

        try
        {
            // The blueprint is framed before any parts are picked, because BenchPickParts only
            // accepts parts whose centres are inside the viewport and the canvas.
            _canvas.FrameBlueprintForSnapshot(_canvas.Size, 0.15f);
            // Waits RevealFoundTryLimit frames so the new framing is drawn before the idle
            // baseline starts.
            for (var i = 0; i < RevealFoundTryLimit; i++) await BenchFrame();

            await BenchIdle("idle");
            // reps is raised to at least 2, so each operation is timed at least twice.
            await BenchEdits(Math.Max(2, reps), only);
        }
        finally
        {
            _canvas.Draw -= CountCanvasDraw;
            // Layers freed during the run are skipped when the handlers are detached.
            for (var i = 0; i < layers.Count; i++)
                if (GodotObject.IsInstanceValid(layers[i]))
                {
                    layers[i].Draw -= CountLayerDraw;
                    layers[i].Draw -= perLayerHandlers[i];
                }
            // Totals are printed in the order FindPartsLayers returned the layers.
            GD.Print("EDITBENCH layer draws total: " + string.Join(" ", perLayer));
            DisplayServer.WindowSetVsyncMode(vsync);
            OS.LowProcessorUsageMode = lowProcessor;
            Godot.Engine.MaxFps = maxFps;
            if (settings is not null) settings.CheatPartClipping = clippingBefore;
            GridCanvasController.DevNoCarry = false;
            GD.Print("EDITBENCH done");
        }
    }

    /// <summary>
    /// Searches only the canvas's direct children, internal ones included, and keeps parts layers
    /// whose Backdrop flag is false; grandchildren are not searched.
    /// </summary>
    private List<Node2D> FindPartsLayers()
    {
        var layers = new List<Node2D>();
        foreach (var child in _canvas.GetChildren(includeInternal: true))
            if (child is GridCanvas.GridPartsLayer { Backdrop: false } layer)
                layers.Add(layer);
        return layers;
    }

    /// <summary>Times 120 idle frames with their allocations and draws.</summary>
    private async Task BenchIdle(string name)
    {
        // One frame first, so the timed window starts after any pending work.
        await BenchFrame();
        var times = new List<double>();
        var canvas0 = _editBenchCanvasDraws;
        var layer0 = _editBenchLayerDraws;
        // Allocations are counted for the current thread only, so work on other threads does not
        // appear in the figure.
        var bytes0 = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < 120; i++)
        {
            var t = Time.GetTicksUsec();
            await BenchFrame();
            // Ticks are in microseconds; dividing by 1000.0 gives milliseconds.
            times.Add((Time.GetTicksUsec() - t) / 1000.0);
        }
        // Average kilobytes per frame: for example, 245,760 bytes over 120 frames is 2,048 bytes,
        // printed as 2.0 KB.
        var bytes = (GC.GetAllocatedBytesForCurrentThread() - bytes0) / 120.0 / 1024.0;
        GD.Print($"EDITBENCH {name,-16} frame med={Median(times):F2} p95={Percentile(times, 0.95):F2} " +
                 $"max={times.Max():F2}ms | alloc={bytes:F1}KB/frame | canvasDraws={(_editBenchCanvasDraws - canvas0) / 120.0:F2}/frame " +
                 $"layerDraws={(_editBenchLayerDraws - layer0) / 120.0:F2}/frame");
    }

    private async Task BenchEdits(int reps, string only)
    {
        // Returns at most two ids; with fewer than two, the whole edit suite is skipped after
        // logging an error.
        var picks = BenchPickParts(count: 2);
        if (picks.Count < 2) { GD.Print("EDITBENCH error: no visible parts to pick"); return; }
        GD.Print("EDITBENCH picks " + string.Join(", ", picks.Select(id =>
        {
            // The log shows each pick's catalog id, or the instance id itself if no part matches.
            foreach (var p in _blueprint.Parts) if (p.InstanceId == id) return p.CatalogId;
            return id;
        })));

        // `only` lists the ops to run, comma-separated; without it every op runs.
        bool bench(string op) => string.IsNullOrEmpty(only) || only.Split(',').Contains(op);

        // flip makes the clicks alternate between the two picks, so every rep changes the
        // selection instead of clicking a part that is already selected.
        bool flip = false;
        // Names in only must match exactly: Split does not trim, so "select, rotate" does not
        // match " rotate".
        if (bench("select"))
            await BenchMeasure("select-click", reps, () =>
            {
                flip = !flip;
                BenchClick(BenchPartCentre(picks[flip ? 1 : 0]));
            });

        // Leave one part selected for the idle baseline and the edits below.
        BenchClick(BenchPartCentre(picks[0]));
        await BenchSettle();
        // Logs the selection the click produced, so a click that missed picks[0] shows up in the
        // output.
        GD.Print("EDITBENCH selected " + _selectedInstanceId);

        if (bench("select"))
            await BenchIdle("idle-selected");

        if (bench("rotate"))
        {
            await BenchMeasure("rotate", reps, () => RotateSelected());
            // before rotates the part, so every timed undo has a rotation to revert, and each rep
            // ends in its starting state.
            await BenchMeasure("undo", reps, () => Undo(),
                before: () => RotateSelected());
            // before rotates and then undoes, so a redo is available; after undoes the redone
            // rotation, leaving the part unrotated.
            await BenchMeasure("redo", reps, () => Redo(),
                before: () => { RotateSelected(); Undo(); },
                after: () => Undo());

            // Each op leaves the rocket as it found it, so the later ops measure the same design.
            await BenchMeasure("delete", reps,
                () => _deleteFab.EmitSignal(BaseButton.SignalName.Pressed),
                before: () => Select(picks[0]),
                after: () => _undoFab.EmitSignal(BaseButton.SignalName.Pressed));
        }
        // Re-selects picks[0] whether or not the rotate block ran, so the drag and the later ops
        // start from a known selection.
        Select(picks[0]);
        await BenchSettle();

        if (bench("drag"))
            await BenchDrag("drag-move", reps, picks[0]);
        if (bench("place"))
            await BenchPaletteDrag("place-palette", reps);
        if (bench("zoom"))
        {
            await BenchZoom("zoom-wheel", reps);
            await BenchWheelRun("zoom-wheel-run", reps);
            await BenchPinch("zoom-pinch", reps);
            await BenchPanAfterZoom("pan-after-zoom", reps);
            await BenchPan("pan-middle", reps);
            // ViewState is a (cell, zoom) pair; the framed view is kept here so the later steps
            // can return to it.
            var (framedCell, framedZoom) = _canvas.Controller.ViewState;
            // Four times the framed zoom for the close-up runs; for example, a framed zoom of 0.5
            // becomes 2.0.
            _canvas.Controller.ViewState = (framedCell, framedZoom * 4f);
            await BenchSettle();
            await BenchWheelRun("zoom-wheel-close", reps);
            await BenchPinch("zoom-pinch-close", reps);
            // Returns to the framed view so the staged run and zoom-fit start from the same view
            // as the first zoom runs.
            _canvas.Controller.ViewState = (framedCell, framedZoom);
            await BenchSettle();
            await BenchZoomStaged("zoom-wheel-staged", reps);
            // Each zoom-fit rep starts at three times the framed zoom and times the jump back to
            // the framed view.
            await BenchMeasure("zoom-fit", reps,
                () => { _canvas.Controller.ViewState = (framedCell, framedZoom); },
                before: () => { _canvas.Controller.ViewState = (framedCell, framedZoom * 3f); });
        }
        if (bench("staging"))
            await BenchStaging(reps);

        // Clears the selection, so idle-end is measured in the same unselected state as the first
        // idle baseline.
        Select(null);
        await BenchSettle();
        await BenchIdle("idle-end");
    }

    /// <summary>
    /// Lists fuel_tank parts first. OrderBy is stable, so blueprint order holds within each group.
    /// A part is kept if its centre lies inside both the viewport and the canvas, its rect is at
    /// least 6 pixels each way, and DevPartAt reports it at that centre. The search stops once
    /// count parts are found.
    /// </summary>
    private List<string> BenchPickParts(int count)
    {
        var visible = new Rect2(Vector2.Zero, _host.GetViewportRect().Size);
        var canvasRect = _canvas.GetGlobalRect();
        var picks = new List<string>();
        foreach (var p in _blueprint.Parts.OrderBy(p => p.CatalogId == "fuel_tank" ? 0 : 1))
        {
            var rect = _canvas.Controller.GuidancePartRect(p.InstanceId);
            if (rect is null) continue;
            var centre = rect.Value.GetCenter();
            if (!visible.HasPoint(centre) || !canvasRect.HasPoint(centre)) continue;
            if (rect.Value.Size.X < 6f || rect.Value.Size.Y < 6f) continue;
            // Skips a part that another part covers at its centre, since a click there would land
            // on the other part.
            if (_canvas.Controller.DevPartAt(centre) != p.InstanceId) continue;
            picks.Add(p.InstanceId);
            if (picks.Count >= count) break;
        }
        return picks;
    }

    private Vector2 BenchPartCentre(string instanceId)
    {
        var rect = _canvas.Controller.GuidancePartRect(instanceId);
        // A part with no rect yields Vector2.Zero, so a click aimed at it goes to the top-left
        // corner instead.
        return rect is null ? Vector2.Zero : rect.Value.GetCenter();
    }

    /// <summary>
    /// Sends the event through the root viewport's normal input handling, as real input would go;
    /// true says the position is already in the viewport's local coordinates.
    /// </summary>
    private void BenchPush(InputEvent e) => _host.GetTree().Root.PushInput(e, true);

    private void BenchButton(Vector2 at, MouseButton button, bool pressed)
    {
        var ev = new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = pressed };
        // Button index n maps to mask bit n-1: Left (1) gives 1, Right (2) gives 2, and WheelUp
        // (4) gives 8. A release sends an empty mask.
        ev.ButtonMask = pressed ? (MouseButtonMask)(1 << ((int)button - 1)) : 0;
        BenchPush(ev);
    }

    private void BenchMotion(Vector2 at, Vector2 relative, MouseButtonMask mask)
    {
        BenchPush(new InputEventMouseMotion { Position = at, GlobalPosition = at, Relative = relative, ButtonMask = mask });
    }

    private void BenchClick(Vector2 at)
    {
        // Moves the pointer to the point first, so hover state matches before the press and
        // release.
        BenchMotion(at, Vector2.Zero, 0);
        BenchButton(at, MouseButton.Left, true);
        BenchButton(at, MouseButton.Left, false);
    }

    private async Task BenchSettle()
    {
        // While a stage is shown, wait (up to 240 frames) for the staging preview to catch up, then a few frames more.
        for (var i = 0; i < 240 && StatsStageIndex() is not null && !StagingPreviewCurrent(); i++)
            await BenchFrame();
        for (var i = 0; i < 4; i++) await BenchFrame();
    }

    /// <summary>Times one edit: its synchronous work, the frame that draws it, its allocations, the worst of the next
    /// three frames and the parts-layer draws.</summary>
    private async Task BenchMeasure(string name, int reps, Action action, Action before = null, Action after = null, Func<Task> afterAsync = null)
    {
        // Per rep, five series are kept: the action's own time, the time to the end of the frame
        // that draws it, the KB allocated, the worst of the next three frames, and the layer
        // draws.
        var sync = new List<double>(); var first = new List<double>(); var next = new List<double>(); var allocKb = new List<double>();
        var layerDraws = new List<double>();
        for (var r = 0; r < reps; r++)
        {
            if (before is not null) { before(); await BenchSettle(); }
            await BenchFrame();                          // flush anything left over from before the edit

            var layer0 = _editBenchLayerDraws;
            var alloc0 = GC.GetAllocatedBytesForCurrentThread();
            // Two clocks are used. The stopwatch times only the synchronous action, while the
            // engine ticks run from before the action to after the next frame, so first includes
            // sync.
            var sw0 = Time.GetTicksUsec();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            action();
            sync.Add(sw.Elapsed.TotalMilliseconds);
            await BenchFrame();
            first.Add((Time.GetTicksUsec() - sw0) / 1000.0);
            // The allocation figure covers the action and the frame that follows it.
            allocKb.Add((GC.GetAllocatedBytesForCurrentThread() - alloc0) / 1024.0);

            var worst = 0.0;
            for (var i = 0; i < 3; i++)
            {
                var t = Time.GetTicksUsec();
                await BenchFrame();
                worst = Math.Max(worst, (Time.GetTicksUsec() - t) / 1000.0);
            }
            // The layer draws cover the action, its frame and the three frames after it.
            layerDraws.Add(_editBenchLayerDraws - layer0);
            next.Add(worst);

            // after and afterAsync run after every figure for this rep is recorded, so restoring
            // the rocket is not timed.
            if (after is not null) { after(); await BenchSettle(); }
            if (afterAsync is not null) await afterAsync();
        }
        GD.Print($"EDITBENCH {name,-16} sync med={Median(sync):F2} max={sync.Max():F2} | " +
                 $"frame med={Median(first):F2} max={first.Max():F2} | next3 med={Median(next):F2} " +
                 $"max={next.Max():F2} | alloc med={Median(allocKb):F0}KB | layerDraws med={Median(layerDraws):F0}");
    }

    /// <summary>Times a gesture: its begin, the frame and allocations of each step, and its end. <c>after</c> restores
    /// the rocket between reps.</summary>
    private async Task BenchGesture(string name, int reps, int steps,
        Action begin, Action<int> step, Action end, Action after = null)
    {
        // layerDraws0 subtracts the counter before the steps and adds it back after them, so
        // across reps it totals the draws made during steps only; stepCount counts the steps in
        // all reps for the per-step average.
        var stepFrames = new List<double>(); var stepKb = new List<double>(); int layerDraws0 = 0, stepCount = 0;
        var endFrames = new List<double>(); var endKb = new List<double>();
        var beginFrames = new List<double>();
        for (var r = 0; r < reps; r++)
        {
            await BenchFrame();
            var t0 = Time.GetTicksUsec();
            begin();
            await BenchFrame();
            // The begin figure covers begin() and one frame.
            beginFrames.Add((Time.GetTicksUsec() - t0) / 1000.0);
            layerDraws0 -= _editBenchLayerDraws;
            for (var s = 1; s <= steps; s++, stepCount++)
            {
                var alloc0 = GC.GetAllocatedBytesForCurrentThread();
                var t = Time.GetTicksUsec();
                step(s);
                await BenchFrame();
                stepFrames.Add((Time.GetTicksUsec() - t) / 1000.0);
                stepKb.Add((GC.GetAllocatedBytesForCurrentThread() - alloc0) / 1024.0);
            }
            layerDraws0 += _editBenchLayerDraws;
            var alloc1 = GC.GetAllocatedBytesForCurrentThread();
            var te = Time.GetTicksUsec();
            end();
            await BenchFrame();
            endFrames.Add((Time.GetTicksUsec() - te) / 1000.0);
            endKb.Add((GC.GetAllocatedBytesForCurrentThread() - alloc1) / 1024.0);
            // Three frames let the end of the gesture settle before after() restores the rocket.
            for (var i = 0; i < 3; i++) await BenchFrame();
            if (after is not null) { after(); await BenchSettle(); }
        }
        GD.Print($"EDITBENCH {name,-16} begin med={Median(beginFrames):F2} | step frame med={Median(stepFrames):F2} " +
                 $"p95={Percentile(stepFrames, 0.95):F2} max={stepFrames.Max():F2} alloc med={Median(stepKb):F1}KB | " +
                 $"end frame med={Median(endFrames):F2} max={endFrames.Max():F2} alloc med={Median(endKb):F0}KB | " +
                 $"layerDraws/step={(double)layerDraws0 / Math.Max(1, stepCount):F2}");
    }

    private Task BenchDrag(string name, int reps, string instanceId)
    {
        // start and stepPx are captured by the lambdas and set in begin, so each rep reads the
        // part's current centre and cell size.
        Vector2 start = Vector2.Zero;
        float stepPx = 0f;
        // Every rep ends with an undo and a re-select of the part, so each drag starts from the
        // same place.
        return BenchGesture(name, reps, 12,
            begin: () =>
            {
                start = BenchPartCentre(instanceId);
                // One cell per step, but at least 4 pixels: at 16 pixels per cell the pointer
                // moves 16, 32 and on up to 192 pixels, and the release happens at 192.
                stepPx = Math.Max(4f, _canvas.Controller.DevPixelsPerCell);
                BenchMotion(start, Vector2.Zero, 0);
                BenchButton(start, MouseButton.Left, true);
            },
            step: s => BenchMotion(start + new Vector2(stepPx * s, 0f), new Vector2(stepPx, 0f), MouseButtonMask.Left),
            end: () => BenchButton(start + new Vector2(stepPx * 12f, 0f), MouseButton.Left, false),
            after: () => { _undoFab.EmitSignal(BaseButton.SignalName.Pressed); Select(instanceId); });
    }

    private Task BenchPaletteDrag(string name, int reps)
    {
        // If the catalog has no fuel_tank, begin does nothing, but the steps and the end still
        // run.
        var def = PartCatalog.TryById("fuel_tank");
        Rect2 canvasRect = _canvas.GetGlobalRect();
        // For a 1000×800 canvas at the origin, the drag runs from (850, 760) up to (800, 320),
        // reached at step 12 where s/12 is 1.
        var from = canvasRect.Position + new Vector2(canvasRect.Size.X * 0.85f, canvasRect.Size.Y * 0.95f);
        var to = canvasRect.Position + new Vector2(canvasRect.Size.X * 0.80f, canvasRect.Size.Y * 0.40f);
        return BenchGesture(name, reps, 12,
            begin: () => { if (def is not null) _canvas.Controller.BeginPalettePartDrag(def, from); },
            step: s => _canvas.Controller.UpdatePaletteDrag(from.Lerp(to, s / 12f)),
            end: () => _canvas.Controller.EndPaletteDrag(to),
            after: () => _undoFab.EmitSignal(BaseButton.SignalName.Pressed));
    }

    /// <summary>Single wheel notches at the canvas centre, alternating in and out.</summary>
    private async Task BenchZoom(string name, int reps)
    {
        Vector2 centre = _canvas.GetGlobalRect().GetCenter();
        var flip = false;
        // reps is doubled and flip alternates the direction: odd reps zoom in and even reps zoom
        // out.
        await BenchMeasure(name, reps * 2, () =>
        {
            flip = !flip;
            var b = flip ? MouseButton.WheelUp : MouseButton.WheelDown;
            BenchButton(centre, b, true);
            BenchButton(centre, b, false);
        });
    }

    /// <summary>Times each step of a sequence, then the worst frame of the half second after it ends, along with the
    /// parts-layer draws, the parts recording time and the raster repaints.</summary>
    private async Task BenchSequence(string name, int reps, int steps,
        Action<int, int> begin, Action<int, int> step, Action<int> end)
    {
        var stepFrames = new List<double>(); var stepKb = new List<double>(); var settleMax = new List<double>();
        // These are running sums over all reps, divided by reps or by reps*steps when printed.
        int stepDraws = 0, settleDraws = 0;
        double stepRecordMs = 0;
        int stepRasters = 0;
        for (var r = 0; r < reps; r++)
        {
            await BenchFrame();
            begin(r, 0);
            var draws0 = _editBenchLayerDraws;
            // DevPartsRecordMs and DevRepaints are running totals; only their change across the
            // steps is kept.
            var record0 = _canvas.Controller.DevPartsRecordMs;
            var raster0 = GarleZa.Engine.WarpedPartRaster.DevRepaints;
            for (var s = 1; s <= steps; s++)
            {
                var alloc0 = GC.GetAllocatedBytesForCurrentThread();
                var t = Time.GetTicksUsec();
                step(r, s);
                await BenchFrame();
                stepFrames.Add((Time.GetTicksUsec() - t) / 1000.0);
                stepKb.Add((GC.GetAllocatedBytesForCurrentThread() - alloc0) / 1024.0);
            }
            stepDraws += _editBenchLayerDraws - draws0;
            stepRecordMs += _canvas.Controller.DevPartsRecordMs - record0;
            stepRasters += GarleZa.Engine.WarpedPartRaster.DevRepaints - raster0;
            end(r);
            var drawsBeforeSettle = _editBenchLayerDraws;
            var worst = 0.0;
            var settleStart = Time.GetTicksUsec();
            // The settle lasts 500,000 µs of wall time rather than a fixed number of frames, so
            // the frame count depends on the frame rate.
            while (Time.GetTicksUsec() - settleStart < 500_000)
            {
                var t = Time.GetTicksUsec();
                await BenchFrame();
                worst = Math.Max(worst, (Time.GetTicksUsec() - t) / 1000.0);
            }
            settleMax.Add(worst);
            settleDraws += _editBenchLayerDraws - drawsBeforeSettle;
        }
        GD.Print($"EDITBENCH {name,-16} step frame med={Median(stepFrames):F2} p95={Percentile(stepFrames, 0.95):F2} " +
                 $"max={stepFrames.Max():F2} alloc med={Median(stepKb):F1}KB | settle max med={Median(settleMax):F2} " +
                 $"max={settleMax.Max():F2} | layerDraws steps={(double)stepDraws / reps:F1}/gesture " +
                 $"settle={(double)settleDraws / reps:F1}/gesture | record {stepRecordMs / (reps * steps):F2}ms/step " +
                 $"rasterRepaints {(double)stepRasters / (reps * steps):F1}/step");
    }

    /// <summary>One scroll notch: up to zoom in, down to zoom out.</summary>
    private void BenchWheel(Vector2 at, bool zoomIn)
    {
        var b = zoomIn ? MouseButton.WheelUp : MouseButton.WheelDown;
        BenchButton(at, b, true);
        BenchButton(at, b, false);
    }

    private Task BenchWheelRun(string name, int reps)
    {
        var canvasRect = _canvas.GetGlobalRect();
        var at = canvasRect.Position + canvasRect.Size * new Vector2(0.4f, 0.45f);
        // Sixteen notches at 40% across and 45% down the canvas: steps 1 to 8 zoom in and steps 9
        // to 16 zoom out.
        return BenchSequence(name, reps, 16,
            begin: (_, _) => BenchMotion(at, Vector2.Zero, 0),
            step: (_, s) => BenchWheel(at, s <= 8),
            end: _ => { });
    }

    private async Task BenchZoomStaged(string name, int reps)
    {
        // With no stage drafts, the staged run is skipped without a log line.
        if (_stageDrafts.Count == 0) return;
        // The panel is opened only if closed, but the dialog is closed at the end either way.
        if (!StagingEditorOpen) ToggleStagingPanel();
        await BenchSettle();
        var editor = _stagingEditor;
        if (editor is null) { GD.Print("EDITBENCH zoom-wheel-staged skipped: the editor did not open"); return; }
        // Select the first stage so its parts are highlighted while zooming.
        editor.Select(0);
        await BenchSettle();
        // Logs 0 when StagingHighlightIds is null.
        GD.Print($"EDITBENCH stage shown: {StagingHighlightIds?.Count ?? 0} parts glow");
        await BenchWheelRun(name, reps);
        editor.Select(null);
        await BenchSettle();
        CloseStagingDialog();
        await BenchStagingClosed();
    }
    #endregion
}
