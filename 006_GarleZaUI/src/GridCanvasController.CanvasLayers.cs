/*
 * Draws the grid builder canvas and keeps its cached part layers in step with the view. Draw and
 * DrawPartsLayer each bracket their work with BeginDrawSize and EndDrawSize. DrawCanvas paints
 * onto the host: it either syncs the separate part layer nodes through SyncPartsLayer or paints
 * the parts directly, then stacks decals, outlines, gizmos, overlays and the palette ghost on top.
 * Each part layer stores the view, blueprint, frame, catalog generation, segment, drag stamp,
 * topology and overlaps it was painted with, and SyncPartsLayer compares those stamps every frame
 * to choose between queuing a fresh record and carrying the old one by position and scale. While a
 * part drag keeps the dragged parts in one unbroken run of the paint order, three layers split the
 * paint into back, dragged and front segments, and _drawTarget points at a layer node only while
 * that layer records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using Godot;
using GarleZa.Engine;
using GarleZa.UI;
using GridPart = GarleZa.Core.Rocket.Blueprint.GridPart;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
{
    /// <summary>
    /// Rebuilds the cached surface paint order from the blueprint. Each part's decals come from the
    /// current projection, keyed by instance id, and a part with no projected entry is given an
    /// empty array rather than null.
    /// </summary>
    private void RebuildDecalPaintOrder(GridBlueprint blueprint)
        => _decalPaintOrder = DecalPainterOrder.ResolveSurfaces(
            blueprint,
            p => _projectedDecals.TryGetValue(p.InstanceId, out var d) ? d : Array.Empty<PartDecal>());

    private bool PartCoversDecal(GridPart part, Decal decal)
    {
        // Refreshes the projection first so that the paint order queried next matches the current
        // blueprint and not a stale one.
        RefreshDecalProjection(Builder.Blueprint);
        return DecalPainterOrder.PartCoversDecal(_decalPaintOrder, part.InstanceId, decal.InstanceId);
    }

    public void Draw()
    {
        // The BeginDrawSize/EndDrawSize pair sits in a finally block so that the end call still
        // runs if drawing throws.
        using (PerfProbe.Measure("GridCanvas.Draw"))
        {
            BeginDrawSize();
            try { DrawSized(); }
            finally { EndDrawSize(); }
        }
    }

    private void DrawSized()
    {
        // Benchmark mode: while samples remain, each draw is timed and its thread allocations
        // counted, and the next redraw is queued deferred. For example, with _benchRemaining at 3,
        // three draws are measured and only the first two queue a follow-up, because the counter
        // reaches zero after the third.
        if (_benchRemaining > 0)
        {
            long t0 = Stopwatch.GetTimestamp();
            long b0 = GC.GetAllocatedBytesForCurrentThread();
            DrawCanvas();
            long bytes = GC.GetAllocatedBytesForCurrentThread() - b0;
            _benchBytes += bytes;
            // Converts the Stopwatch tick delta into milliseconds by scaling with 1000 over the
            // tick frequency.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            _benchTotalMs += ms;
            _benchMaxMs = Math.Max(_benchMaxMs, ms);
            // The first sample is kept apart so that a cold first frame can be told from the rest.
            if (_benchSamples == 0) { _benchFirstMs = ms; _benchFirstBytes = bytes; }
            _benchSamples++;
            if (--_benchRemaining > 0)
                Callable.From(_host.QueueRedraw).CallDeferred();
            return;
        }
        DrawCanvas();
    }

    /// <summary>
    /// Layers are used only when a layer node exists, snapshot mode is off and the perf probe has
    /// not disabled them.
    /// </summary>
    private bool UsePartsLayer => _partsLayer != null && !SnapshotMode && !PerfProbe.BuilderNoLayer;
    /// <summary>
    /// A split needs dragged parts, no live section preview, and a dragged set that sits as one
    /// contiguous block in the paint order.
    /// </summary>
    private bool PartsSplit => _partDragPreview.Count > 0 && !SectionPreviewLive && DraggedPaintAsOneBlock();

    /// <summary>
    /// Walks the full paint sequence and feeds each step's "is it moving" flag into a
    /// DragPaintSplit. The dragged parts count as one block when the splitter never reports Broken.
    /// The result is cached against the blueprint reference, the painted topology reference and the
    /// drag preview generation.
    /// </summary>
    private bool DraggedPaintAsOneBlock()
    {
        GridBlueprint bp = Builder.Blueprint;
        GridBlueprint topology = PaintTopology(bp);
        // Cache hit: none of the three inputs has changed since the last walk, so the stored
        // answer stands.
        if (bp == _blockCheckBlueprint && topology == _blockCheckTopology && _blockCheckGeneration == _partDragPreview.Generation)
            return _draggedPaintAsOneBlock;
        _blockCheckBlueprint = bp;
        _blockCheckTopology = topology;
        _blockCheckGeneration = _partDragPreview.Generation;
        // The paint steps index into _decalPaintOrder, so the projection and order must be current
        // before the steps are filled.
        RefreshDecalProjection(bp);
        HashSet<string> moving = _partDragPreview.InstanceIds;
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves = EngineSleeveResolver.Resolve(topology);
        FillPaintSteps(bp, topology, sleeves);
        var split = new DragPaintSplit();
        for (int i = 0; i < _paintSteps.Count; i++)
        {
            PaintStep step = _paintSteps[i];
            // A sleeve step is judged by its separator part's id, and every other step by the part
            // of its paint-order entry.
            split.Next(moving.Contains(step.IsSleeve
                ? sleeves[step.SleeveIndex].SeparatorInstanceId
                : _decalPaintOrder[step.EntryIndex].Part.InstanceId));
        }
        _draggedPaintAsOneBlock = !split.Broken;
        return _draggedPaintAsOneBlock;
    }

    // Part-layer routing: without a split drag the first layer paints everything and the
    // others stay off; with one the layers take the back fringe, the dragged parts and the front fringe.
    private PartsSegment SegmentOf(int layerIndex) => (layerIndex, PartsSplit) switch
    {
        (0, false) => PartsSegment.All,
        (0, true) => PartsSegment.Below,
        (1, true) => PartsSegment.Moving,
        (2, true) => PartsSegment.Above,
        _ => PartsSegment.None,
    };

    // The blueprint whose pixels the parts layer must paint: the landed preview while a
    // part or palette drag is previewed, else the committed blueprint.
    private GridBlueprint PaintTopology(GridBlueprint bp)
        => (_partDragTopologyPreview is not null || _palettePartTopologyPreview is not null)
            ? _previewTopology.Landed ?? bp
            : bp;

    // Overlap ids to paint this frame: the drag's overlap set while parts are dragged,
    // else the committed blueprint's own overlap set.
    private HashSet<string> PaintOverlaps(GridBlueprint bp)
        => _partDragPreview.Count > 0
            ? _partDragOverlapIds
            : GridBlueprintOverlaps.Resolve(bp);

    /// <summary>
    /// Looks only at the first layer, and answers false when there are no layers.
    /// </summary>
    private bool PartsLayerNeedsRecord() => _layers.Length > 0 && PartsLayerNeedsRecord(_layers[0]);

    private PartsLayerView CurrentView()
    {
        Vector2 size = Size;
        // The pixel scale is the base cells-to-pixels factor times the zoom, and the pan stays in
        // cell units.
        return new(_panCells.X, _panCells.Y, BasePxPerCell * _zoom, size.X, size.Y);
    }

    private bool PartsLayerNeedsRecord(PartsLayerState layer)
    {
        // A layer that has never recorded, or was reset to unrecorded, always needs a record.
        if (!layer.Recorded) return true;
        PartsLayerView view = CurrentView();
        // With carrying disabled, any change of scale or size forces a fresh record.
        if (DevNoCarry && (view.PxPerCell != layer.View.PxPerCell
            || view.Width != layer.View.Width || view.Height != layer.View.Height))
            return true;
        // Otherwise the old record is kept only if its view can be carried to the current one. The
        // carry test is also told whether the record baked pixels or was culled.
        return !layer.View.CanCarryTo(view, 0.4f,
            layer.BakesPixels, layer.Culled);
    }

    // The embedded blueprint's reach circle in cell space, or null when there is none.
    private (Vec2D Centre, double RadiusCells)? BackdropReachCircle()
    {
        if (!Builder.TryEmbeddedReachCells(out Vec2D centre, out double radiusCells)) return null;
        return (centre, radiusCells);
    }

    /// <summary>
    /// A gesture counts as held while any touch point is down or a pan is in progress.
    /// </summary>
    private bool ViewGestureHeld => _touchPoints.Count > 0 || _panning;

    // Repaints due part layers once their idle settle has elapsed, so the crisp pass lands
    // without waiting on the next input.
    private void StepPartsLayerSettle()
    {
        // Nothing settles without layers, or while the dev hold-carry switch keeps carried records
        // on screen.
        if (!UsePartsLayer || DevHoldCarry) return;
        PartsLayerView view = CurrentView();
        ulong now = Godot.Time.GetTicksMsec();
        bool held = ViewGestureHeld;
        for (int i = 0; i < _layers.Length; i++)
        {
            PartsLayerState layer = _layers[i];
            // Only layers that have recorded, whose settle is due for this view and time, and that
            // are visible in the tree get a redraw. The held gesture flag is passed through so the
            // settle can wait for it.
            if (layer.Recorded && _settle.Due(layer.View, view, now, held)
                && layer.Node.IsVisibleInTree())
                layer.Node.QueueRedraw();
        }
    }

    // Keeps the backdrop and the part layers in step with the view: a layer whose record no
    // longer matches what it should paint is queued for a redraw, and every active layer is
    // carried to the current view by position and scale.
    private void SyncPartsLayer(GridBlueprint bp)
    {
        GridBlueprint topology = PaintTopology(bp);
        HashSet<string> overlaps = PaintOverlaps(bp);
        // The moving set is passed on only during a split drag; otherwise the comparisons get
        // null.
        HashSet<string>? moving = PartsSplit ? _partDragPreview.InstanceIds : null;
        PartsLayerView view = CurrentView();
        if (_backdrop != null)
        {
            // The perf probe's hide switch turns off the backdrop and every part layer together.
            bool showBackdrop = PerfProbe.BuilderHide != "parts";
            if (_backdrop.Visible != showBackdrop) _backdrop.Visible = showBackdrop;
            // These are the same values that DrawPartsLayerSized stamps when the backdrop records,
            // so any difference means its pixels are stale. Nullable.Equals compares the circle
            // tuples by value and treats two nulls as equal.
            if (view != _backdropView || !ReferenceEquals(bp, _backdropBlueprint)
                || ActiveFrame != _backdropFrame
                || !Nullable.Equals(BackdropReachCircle(), _backdropReachCircle))
                _backdrop.QueueRedraw();
        }
        for (int i = 0; i < _layers.Length; i++)
        {
            PartsLayerState layer = _layers[i];
            PartsSegment segment = SegmentOf(i);
            bool show = segment != PartsSegment.None && PerfProbe.BuilderHide != "parts";
            if (layer.Node.Visible != show) layer.Node.Visible = show;
            // An unused layer is marked unrecorded so that it records afresh once a segment is
            // routed back to it.
            if (segment == PartsSegment.None) { layer.Recorded = false; layer.Segment = PartsSegment.None; continue; }
            // A redraw is queued when the blueprint instance, frame, catalog, segment or relevant
            // drag stamp changed, when the paint content differs, or when the view can no longer
            // be carried.
            if (!ReferenceEquals(bp, layer.Blueprint) || ActiveFrame != layer.Frame
                || PartCatalog.Generation != layer.CatalogGeneration || segment != layer.Segment
                || (layer.DragStamp != _dragPaintStamp && PaintsDraggedParts(segment))
                || PaintsDifferently(layer, segment, bp, topology, overlaps, moving)
                || PartsLayerNeedsRecord(layer))
                layer.Node.QueueRedraw();
            // The layer is carried to the current view even when a redraw is queued, so it stays
            // aligned until the new record lands and resets it to identity.
            var (scale, x, y) = layer.View.CarryTo(view);
            var pos = new Vector2((float)x, (float)y);
            var s = new Vector2((float)scale, (float)scale);
            // Position and scale are assigned only when they differ from the values already on the
            // node.
            if (layer.Node.Position != pos) layer.Node.Position = pos;
            if (layer.Node.Scale != s) layer.Node.Scale = s;
        }
    }

    // Which layer rewrites the dragged parts: the dragged layer always, and the idle
    // layer while a drag is live.
    private bool PaintsDraggedParts(PartsSegment segment)
        => segment == PartsSegment.Moving
           || (segment == PartsSegment.All && _partDragPreview.Count > 0);

    // A carried record stays valid only while it still paints the same parts and overlaps;
    // a changed topology that paints the same is adopted in place.
    private static bool PaintsDifferently(PartsLayerState layer, PartsSegment segment,
        GridBlueprint bp, GridBlueprint topology, HashSet<string> overlaps, HashSet<string>? moving)
    {
        // The dragged layer is never judged here, because its staleness is covered by the drag
        // stamp. A layer with no topology has nothing to compare.
        if (segment == PartsSegment.Moving || layer.Topology == null) return false;
        if (!ReferenceEquals(layer.Topology, topology))
        {
            // A new topology instance that paints the same parts is adopted, so later frames hit
            // the reference-equality shortcut instead of comparing again.
            if (!PartsLayerTopology.SamePainted(layer.Topology, topology, bp, moving))
                return true;
            layer.Topology = topology;
        }
        // Finally the overlap ids the layer painted are compared with the overlap ids that are due
        // now.
        return !PartsLayerTopology.SameMembers(layer.Overlaps, overlaps, bp, moving);
    }

    internal void DrawPartsLayer(GridCanvas.GridPartsLayer node)
    {
        BeginDrawSize();
        try { DrawPartsLayerSized(node); }
        finally { EndDrawSize(); }
    }

    private void DrawPartsLayerSized(GridCanvas.GridPartsLayer node)
    {
        // Layer nodes draw nothing while layers are not in use, so a stray redraw leaves them
        // empty.
        if (!UsePartsLayer) return;
        if (node.Backdrop)
        {
            // The backdrop draws into its own node, and the stamps stored here are what
            // SyncPartsLayer later compares against. _drawTarget is restored to the host in
            // finally.
            _drawTarget = node;
            _backdropView = CurrentView();
            _backdropBlueprint = Builder.Blueprint;
            _backdropFrame = ActiveFrame;
            _backdropReachCircle = BackdropReachCircle();
            try
            {
                DrawBackdrop(PartsLayerOverscan);
            }
            finally { _drawTarget = _host; }
            return;
        }
        // Finds which layer slot this node belongs to by reference. A node that is not among the
        // layers draws nothing.
        int index = -1;
        for (int i = 0; i < _layers.Length; i++)
            if (ReferenceEquals(_layers[i].Node, node)) index = i;
        if (index < 0) return;
        PartsLayerState layer = _layers[index];
        PartsSegment segment = SegmentOf(index);
        GridBlueprint bp = Builder.Blueprint;
        // Every stamp is written before drawing, so the record counts as current even for a None
        // segment that paints nothing.
        layer.View = CurrentView();
        layer.Blueprint = bp;
        layer.Frame = ActiveFrame;
        layer.CatalogGeneration = PartCatalog.Generation;
        layer.Segment = segment;
        layer.Recorded = true;
        layer.DragStamp = _dragPaintStamp;
        layer.Topology = PaintTopology(bp);
        layer.Overlaps.Clear();
        layer.Overlaps.UnionWith(PaintOverlaps(bp));
        // A fresh record is painted in the current view, which clears any carry transform left on
        // the node.
        node.Position = Vector2.Zero;
        node.Scale = Vector2.One;
        if (segment == PartsSegment.None) return;
        _drawTarget = node;
        // Recording time always adds to DevPartsRecordMs. During a benchmark run it is also added
        // to the benchmark totals, so part records count toward the sampled cost.
        bool profile = _benchRemaining > 0;
        long st0 = Stopwatch.GetTimestamp();
        long sb0 = profile ? GC.GetAllocatedBytesForCurrentThread() : 0;
        try
        {
            using (PerfProbe.Measure("GridCanvas.PartsLayer"))
            {
                RefreshDecalProjection(bp);
                // Both flags are cleared before drawing and read back afterwards, so the layer
                // keeps whatever the paint pass set for this record only.
                _recordBakesPixels = false;
                _recordCulled = false;
                DrawPartsContent(PartsLayerOverscan, segment, false);
                layer.BakesPixels = _recordBakesPixels;
                layer.Culled = _recordCulled;
            }
        }
        finally
        {
            _drawTarget = _host;
            DevPartsRecordMs += (Stopwatch.GetTimestamp() - st0) * 1000.0 / Stopwatch.Frequency;
            if (profile)
            {
                _benchTotalMs += (Stopwatch.GetTimestamp() - st0) * 1000.0 / Stopwatch.Frequency;
                _benchBytes += GC.GetAllocatedBytesForCurrentThread() - sb0;
            }
        }
    }

    private void DrawCanvas()
    {
        // The host is the draw target for everything below; layer nodes take over only inside
        // their own records.
        _drawTarget = _host;
        Vector2 size = Size;
        float pxPerCell = BasePxPerCell * _zoom;
        float cx = size.X * 0.5f;
        float cy = size.Y * 0.5f;
        SyncGridShader(size, pxPerCell);

        GridBlueprint bp = Builder.Blueprint;
        RefreshDecalProjection(bp);
        var palettePreview = _palettePartTopologyPreview;
        // Tapers are resolved on the painted topology, which is the landed preview during a drag,
        // and they feed the palette ghost at the end.
        GridBlueprint box = PaintTopology(bp);
        Dictionary<string, TankTaper> tankTapers = TankTaperResolver.Resolve(box);
        Dictionary<string, TankTaper> fairingTapers = FairingVisualTaperResolver.Resolve(box);
        // With layers, the parts are painted by the layer nodes and only synced here. Without
        // them, every part is painted straight onto the host with no overscan.
        if (UsePartsLayer)
            SyncPartsLayer(bp);
        else
            DrawPartsContent(0f, PartsSegment.All, true);

        // A decal without a hosting surface paints in its owner's frame.
        foreach (Decal unprojected in _unprojectedDecals)
        {
            Transform2D outer = FrameXfOf(unprojected.FrameId);
            // The frame transform is set only when it is not the identity, and is reset straight
            // after so that later draws are unaffected.
            if (outer != Transform2D.Identity) _host.DrawSetTransformMatrix(outer);
            DecalDraw.DrawTopLevel(_host, unprojected, DecalRect);
            if (outer != Transform2D.Identity) _host.DrawSetTransformMatrix(Transform2D.Identity);
        }

        // Ghost preview of a dragged decal, above the parts.
        DrawGhostDecalPreview();

        // When set to sit above the rocket, the reference image paints over the parts but
        // under every outline below.
        if (Builder.ReferenceImageAboveRocket)
            DrawReferenceImage(cx, cy, pxPerCell);

        // Selected parts get their outline and connection edges; in the external world view
        // a built part's outline takes the warning colour. Pistons and hinges show their travel.
        if (!SnapshotMode && Builder.SelectedInstanceIds.Count > 0)
        {
            // Built ids are needed only in the external world view, where they choose the outline
            // colour. Elsewhere a null colour leaves the default outline.
            IReadOnlySet<string>? builtIds = Builder.ExternalWorldView ? Builder.EmbeddedBuiltPartIds : null;
            foreach (GridPart gp in bp.Parts)
            {
                if (!Builder.IsSelectedInstance(gp.InstanceId)) continue;
                // Locked imported parts are skipped here; their selection is drawn separately by
                // DrawImportedSelections.
                if (Builder.IsLockedImportPart(gp.InstanceId)) continue;
                PartDef? selectedDef = PartCatalog.Resolve(gp);
                if (selectedDef is null) continue;
                var (selectedCx, selectedCy) = PartAnchor(gp, selectedDef);
                var (selectedLc, selectedLd) = FreeMetresOf(gp, selectedDef);
                Color? outlineColour = Builder.ExternalWorldView
                    ? (builtIds != null && builtIds.Contains(gp.InstanceId) ? AppTheme.Warning : AttachEdgeColour)
                    : null;
                // SetFrame places the outline in the part's own frame, and ClearFrame after the
                // loop returns to the canvas frame.
                SetFrame(gp);
                DrawSelectionOutline(selectedCx, selectedCy, selectedDef, gp.Rotation, gp.Mirrored, selectedLc, selectedLd, gp.FreeAngleDeg, gp.CornerOffsetsMetres, outlineColour);
                DrawConnectionEdges(selectedCx, selectedCy, selectedDef, gp.Rotation, gp.Mirrored, ConnectionEdgePixels,
                    null, null, selectedLc, selectedLd, gp.FreeAngleDeg, gp.CornerOffsetsMetres, outlineColour);
                if (selectedDef.Piston != null)
                    DrawPistonTravelGhost(bp, gp, selectedDef, selectedCx, selectedCy);
                else if (selectedDef.Hinge != null)
                    DrawHingeTravel(bp, gp, selectedDef, selectedCx, selectedCy);
            }
            ClearFrame();
        }
        // In the external world view, parts that are flagged with errors get a danger-coloured
        // outline, skipping hidden and locked imported parts.
        if (!SnapshotMode && Builder.ExternalWorldView && Builder.EmbeddedErrorPartIds.Count > 0)
        {
            foreach (GridPart gp in bp.Parts)
            {
                if (!Builder.EmbeddedErrorPartIds.Contains(gp.InstanceId)) continue;
                if (PartHidden(gp) || Builder.IsLockedImportPart(gp.InstanceId)) continue;
                PartDef? errorDef = PartCatalog.Resolve(gp);
                if (errorDef is null) continue;
                var (cosmeticCx, cosmeticCy) = PartAnchor(gp, errorDef);
                var (cosmeticLc, cosmeticLd) = FreeMetresOf(gp, errorDef);
                SetFrame(gp);
                DrawSelectionOutline(cosmeticCx, cosmeticCy, errorDef, gp.Rotation, gp.Mirrored, cosmeticLc, cosmeticLd, gp.FreeAngleDeg, gp.CornerOffsetsMetres, AppTheme.Danger);
            }
            ClearFrame();
        }
        DrawImportedSelections();

        if (!SnapshotMode) DrawDisconnectedEdges(bp);
        DrawSizeArrows();
        if (!SnapshotMode) DrawTurnGizmo();
        // The part size gizmo draws only when there is a gizmo rect and a transform part to draw
        // it for.
        if (!SnapshotMode && TryPartSizeGizmo(out Rect2 partRect, out Transform2D partXf))
        {
            GridPart? activePart = TransformPart();
            if (activePart != null)
            {
                // Distort mode shows the part's warped screen corners; otherwise a warped part
                // gets a faint outline under the regular size gizmo.
                Vector2[] loop = PartWarpedScreenCorners(activePart, partRect, partXf);
                if (Builder.PartDistortMode)
                    TransformRectGizmo.DrawWarped(_host, loop, GizmoAccent, AppTheme.S(5f));
                else
                {
                    if (activePart.Warped)
                        _host.DrawPolyline(new[] { loop[0], loop[1], loop[2], loop[3], loop[0] },
                            AppTheme.WithA(GizmoAccent, 0.55f), SizeArrowHaloWidth, true);
                    TransformRectGizmo.Draw(_host, partRect, partXf, GizmoAccent,
                        AppTheme.S(5f), false, 0f, true);
                }
            }
        }

        // Selected decals get their transform gizmos; a group stretch gizmo draws over the members.
        if (!SnapshotMode && Builder.SelectedDecalInstanceId != null)
        {
            // The group stretch rect is computed once, before the member loop.
            bool stretchGizmo = TryDecalGroupScaleGizmo(out Rect2 stretchGizmoRect);
            foreach (Decal gd in bp.Decals)
            {
                if (!Builder.IsSelectedDecal(gd.InstanceId)) continue;
                TryDecalTransformGizmo(gd, out Rect2 selectedDecalRect, out Transform2D selectedDecalXf);
                Color gizmoColour = GizmoAccent;
                // Members of a group stretch, and every selected decal other than the primary one,
                // get only an outline. The full gizmo is kept for the primary decal.
                if (stretchGizmo || gd.InstanceId != Builder.SelectedDecalInstanceId)
                {
                    // Group stretch members and non-primary members get a plain outline.
                    Vector2[] decalHoverCorners = gd.Warped ? DecalWarpedScreenCorners(gd, selectedDecalXf)
                        : new[]
                        {
                            selectedDecalXf * selectedDecalRect.Position,
                            selectedDecalXf * (selectedDecalRect.Position + new Vector2(selectedDecalRect.Size.X, 0)),
                            selectedDecalXf * selectedDecalRect.End,
                            selectedDecalXf * (selectedDecalRect.Position + new Vector2(0, selectedDecalRect.Size.Y)),
                        };
                    // Closes the outline by appending the first corner: four corners become five
                    // points, with the last equal to the first.
                    var hoverLoop = new Vector2[decalHoverCorners.Length + 1];
                    Array.Copy(decalHoverCorners, hoverLoop, decalHoverCorners.Length);
                    hoverLoop[decalHoverCorners.Length] = decalHoverCorners[0];
                    _host.DrawPolyline(hoverLoop, gizmoColour, 2f, antialiased: false);
                }
                else if (Builder.DecalDistortMode)
                {
                    TransformRectGizmo.DrawWarped(_host, DecalWarpedScreenCorners(gd, selectedDecalXf), gizmoColour, AppTheme.S(5f));
                    TransformRectGizmo.DrawRotationHandleOnly(_host, selectedDecalRect, selectedDecalXf,
                        gizmoColour, AppTheme.S(5f), DecalRotationOffsetPx);
                }
                else if (gd.Warped)
                    // A warped decal gets a corner quad.
                    TransformRectGizmo.DrawQuad(
                        _host, DecalWarpedGizmoCorners(gd, selectedDecalXf),
                        gizmoColour, AppTheme.S(5f), true, DecalRotationOffsetPx);
                else
                    TransformRectGizmo.Draw(
                        _host, selectedDecalRect, selectedDecalXf, gizmoColour,
                        AppTheme.S(5f), true, DecalRotationOffsetPx, true);
            }
            // The group stretch gizmo draws over the per-member rects.
            if (stretchGizmo)
                TransformRectGizmo.Draw(
                    _host, stretchGizmoRect, Transform2D.Identity, GizmoAccent,
                    AppTheme.S(5f), false,
                    SizeArrowDesktopDiameter, Builder.DecalGroupStretchAvailable);
        }

        DrawPhysicsOverlays(bp, pxPerCell, cx, cy);

        // Marquee selection drag preview.
        if (_lassoing)
        {
            // The marquee rect is built from the two drag points, then filled and stroked.
            Rect2 rect = RectFromPoints(_lassoStart, _lassoCurrent);
            _drawTarget.DrawRect(rect, LassoFill, true, -1f, false);
            _drawTarget.DrawRect(rect, MarqueeChrome.Stroke, false, SizeArrowHaloWidth, false);
        }

        PartDef? paletteDragPart = _paletteDragPart;
        // During a palette drag the drag hover point is used, and the pointer hover point
        // otherwise.
        Vector2? hoverPos = _paletteDragPart != null ? _paletteDragHoverPos : _hoverPos;
        if (hoverPos != null && paletteDragPart is { } previewDef)
        {
            // The palette drag's orientation tuple supplies the rotation and the flip. Without a
            // drag, the default placement rotation and no flip are used.
            int previewRot = _paletteDragPart == null
                ? BuilderController.DefaultPlacementRotation(previewDef)
                : _paletteDragOrientation.Item1;
            bool previewFlipH = _paletteDragPart == null ? false : _paletteDragOrientation.Item2;

            // When the fine ghost draws, nothing after it in this method runs.
            if (_paletteDragPart != null && DrawFineGhost(previewDef, previewRot, previewFlipH, hoverPos.Value))
                return;

            var (pwCells, phCells) = BuilderController.RotatedCellSize(previewDef, previewRot);

            long hgx;
            long hgy;
            if (_paletteDragPart != null)
            {
                // With no landed palette preview there is no grid position, so no ghost is drawn.
                if (palettePreview is not { } landedPreview)
                    return;
                hgx = landedPreview.Item2.GridX;
                hgy = landedPreview.Item2.GridY;
            }
            else
                (hgx, hgy) = ScreenToCell(hoverPos.Value);

            // Red when the placed part would collide or sit out of reach.
            GridPart previewPart = new GridPart(PartVariants.Template(previewDef))
            {
                GridX = hgx, GridY = hgy, Rotation = previewRot, Mirrored = previewFlipH, FrameId = ActiveFrame,
            };
            // The ghost counts as overlapping when the palette part is out of reach or collides
            // with existing parts.
            bool overlaps = !PalettePartInReach()
                || Builder.CollidesWithExisting(hgx, hgy, pwCells, phCells, null, paletteDragPart, previewPart);
            // The ghost takes its category colour with the alpha replaced. A collision swaps it
            // for collision red at the same alpha.
            Color fill = PaletteTile.FillColourFor(previewDef.Category);
            fill.A = PartsLayerOverscan;
            if (overlaps)
                fill = AppTheme.WithA(CollisionRed, PartsLayerOverscan);

            // The primary ghost takes its taper from the landed preview's second item, and the
            // mirrored ghost from the third.
            TankTaper? previewTaper = PreviewTaperFor(
                palettePreview?.Item2, previewDef, tankTapers, fairingTapers);
            DrawPart(
                hgx, hgy, previewDef, previewRot, fill, previewTaper, previewFlipH,
                null, 0, 0,
                null, null, null, null, 0, null,
                null, null, null, false, null, null, null,
                false, 0, false, overlaps, false, 0);
            DrawConnectionEdges(hgx, hgy, previewDef, previewRot, previewFlipH, ConnectionEdgePixels);
            DrawCompoundGhost(hgx, hgy, previewDef, previewRot, previewFlipH, fill, overlaps);
            // When a mirror placement exists, a second ghost is drawn at the mirrored column on
            // the same row. Its orientation is composed through a screen-space horizontal flip,
            // and its collision is checked on its own, so only one of the two ghosts may turn red.
            if (Builder.TryGetMirrorPlacement(
                paletteDragPart!, hgx, out long ghostMirroredGx, previewRot))
            {
                var (mirroredRot, mirroredFlipH) = GarleZa.Core.Rocket.Parts.PartOrientation.ComposeScreenFlipH(previewRot, previewFlipH);
                GridPart mirrorPart = new GridPart(previewPart) { GridX = ghostMirroredGx, Rotation = mirroredRot, Mirrored = mirroredFlipH };
                bool mirroredOverlaps = !PalettePartInReach()
                    || Builder.CollidesWithExisting(ghostMirroredGx, hgy, pwCells, phCells, null, paletteDragPart, mirrorPart);

                Color mirroredFill = PaletteTile.FillColourFor(previewDef.Category);
                mirroredFill.A = SizeArrowChevronArm;
                if (mirroredOverlaps)
                    mirroredFill = AppTheme.WithA(CollisionRed, SizeArrowChevronArm);

                TankTaper? mirroredTaper = PreviewTaperFor(
                    palettePreview?.Item3, previewDef, tankTapers, fairingTapers);

                DrawPart(
                    ghostMirroredGx, hgy, previewDef, mirroredRot, mirroredFill, mirroredTaper, mirroredFlipH,
                    null, 0, 0,
                    null, null, null, null, 0, null,
                    null, null, null, false, null, null, null,
                    false, 0, false, mirroredOverlaps, false, 0);
                DrawConnectionEdges(ghostMirroredGx, hgy, previewDef, mirroredRot, mirroredFlipH, ConnectionEdgePixels);
                DrawCompoundGhost(ghostMirroredGx, hgy, previewDef, mirroredRot, mirroredFlipH, mirroredFill, mirroredOverlaps);
            }
        }
    }

    // The chosen reference image in blueprint space, offset, scaled, rotated and faded as set.
    private void DrawReferenceImage(float cx, float cy, float pxPerCell)
    {
        // Nothing is drawn in snapshot mode, with no texture, or when either pixel dimension is
        // zero or negative.
        if (SnapshotMode) return;
        Texture2D? texture = Builder.ReferenceImageTexture;
        if (texture is null) return;
        Vector2I pixelSize = Builder.ReferenceImagePixelSize;
        if (pixelSize.X <= 0 || pixelSize.Y <= 0) return;

        var (widthCells, heightCells) = BlueprintReferenceImage.SizeCells(
            pixelSize.X, pixelSize.Y, Builder.ReferenceImageScale);
        // Screen y grows downward while cell y grows upward, hence the subtraction. For example,
        // with cx 400, cy 300, offsets (2, 2), pan (0, 0) and 16 px per cell, the centre lands at
        // (432, 268).
        var centreScreen = new Vector2(
            (float)(cx + (Builder.ReferenceImageOffsetXCells - _panCells.X) * pxPerCell),
            (float)(cy - (Builder.ReferenceImageOffsetYCells - _panCells.Y) * pxPerCell));
        var sizeScreen = new Vector2((float)(widthCells * pxPerCell), (float)(heightCells * pxPerCell));
        // Placed through the active frame's transform.
        Transform2D xf = FrameXfOf(null) * new Transform2D(
            (float)(Builder.ReferenceImageRotationDeg * Math.PI / 180.0), centreScreen);
        _drawTarget.DrawSetTransformMatrix(xf);
        // The rect is centred on the transform origin. Its fade comes from white modulation at the
        // set opacity, and the transform is reset once the texture is drawn.
        _drawTarget.DrawTextureRect(texture, new Rect2(-sizeScreen * 0.5f, sizeScreen), false,
            AppTheme.WithA(Colors.White, Builder.ReferenceImageOpacity), false);
        _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
    }
}
