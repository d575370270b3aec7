using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>The builder 2D grid canvas facility.</summary>
internal sealed partial class GridCanvasController
{
    /// <summary>Zoom and pan that frame the blueprint's parts over a global screen
    /// rect, centered, leaving <paramref name="marginFraction"/> of the rect free on
    /// each side. <paramref name="only"/> restricts it to a part subset.</summary>
    private void FramePartsInView(Rect2 freeGlobalRect, float marginFraction,
        IReadOnlySet<string> only, float maxZoom)
    {
        if (!SnapshotMode && _host.GetGlobalTransform().Rotation != 0f)
            Builder.ActivateFrame(null);
        // With nothing to frame, zoom and pan stay unchanged.
        if (!TryBlueprintCellBounds(out long minX, out long maxX, out long minY, out long maxY, only))
            return;
        float spanX = maxX - minX, spanY = maxY - minY;
        // The margin is clamped to [0, PartsLayerOverscan]. A margin of 0.1 leaves fit 0.8.
        float fit = 1f - 2f * Mathf.Clamp(marginFraction, 0f, PartsLayerOverscan);
        // Max(span, 1) avoids dividing by zero, and the smaller axis ratio makes both axes fit.
        // For example, an 800x600 rect with fit 0.8 and a 20x10 span gives min(32, 48) = 32 px per
        // cell.
        float target = Mathf.Min(freeGlobalRect.Size.X * fit / Mathf.Max(spanX, 1f),
            freeGlobalRect.Size.Y * fit / Mathf.Max(spanY, 1f));
        _zoom = Mathf.Clamp(target / BasePxPerCell, MinZoom, maxZoom);
        double px = BasePxPerCell * _zoom;
        Vector2 center = FromGlobal(freeGlobalRect.GetCenter());
        // Pan is the bounds centre in cells, offset by how far the free rect's centre sits from
        // the canvas centre. The Y term has the opposite sign, so cell Y runs against screen Y.
        _panCells = new Vec2D(
            ((double)minX + maxX) * 0.5 - (center.X - Size.X / 2f) / px,
            ((double)minY + maxY) * 0.5 + (center.Y - Size.Y / 2f) / px);
        _host.QueueRedraw();
    }

    /// <summary>Arms a one-shot pan that brings the selection into the free
    /// canvas area.</summary>
    public void RequestKeepSelectionInView()
    {
        _pendingKeepSelectionInView = true;
    }

    /// <summary>Once the free canvas rect is laid out, pans (without changing
    /// zoom) so the selection's screen rect sits inside it; centers it when the
    /// rect is larger than the free span.</summary>
    private void StepPendingKeepSelectionInView()
    {
        if (!_pendingKeepSelectionInView)
            return;
        Rect2 free = Builder.CanvasFreeGlobalRect;
        if (free.Size.X < 1f || free.Size.Y < 1f)
            return;
        // The flag is cleared only once the free rect has a real size. An empty layout retries on
        // a later step, but an empty selection still disarms it.
        _pendingKeepSelectionInView = false;
        if (!TrySelectionScreenRect(out Rect2 rect))
            return;
        // Keeps a scaled 24 px margin inside the free rect.
        Rect2 safe = FromGlobal(free).Grow(-AppTheme.S(24f));
        Vector2 shift = new(
            ShiftIntoSpan(rect.Position.X, rect.End.X, safe.Position.X, safe.End.X),
            ShiftIntoSpan(rect.Position.Y, rect.End.Y, safe.Position.Y, safe.End.Y));
        if (shift == Vector2.Zero)
            return;
        double px = BasePxPerCell * _zoom;
        // Converts the screen shift to a pan in cells, with the same axis signs as
        // FramePartsInView.
        PanByCells(-shift.X / px, shift.Y / px);
        QueuePanRedraw();
    }

    private static float ShiftIntoSpan(float lo, float hi, float min, float max)
    {
        // If the rect is wider than the span, its centre is moved onto the span's centre. For
        // example, lo 0, hi 100, min 10, max 60 gives -15, and the rect's centre lands on 35.
        if (hi - lo > max - min)
            return (min + max - lo - hi) * 0.5f;
        if (lo < min)
            return min - lo;
        if (hi > max)
            return max - hi;
        return 0f;
    }

    private bool TrySelectionScreenRect(out Rect2 rect)
    {
        rect = default;
        bool any = false;
        // Unions every selected part and the selected decal.
        foreach (GridPart part in Builder.Blueprint.Parts)
        {
            if (!Builder.IsSelectedInstance(part.InstanceId)) continue;
            PartDef def = PartCatalog.Resolve(part);
            if (def is null) continue;
            Rect2 part_ = PartDrawRect(part, def);
            // The first rect seeds the union, because merging into the default rect would pull the
            // origin in.
            rect = any ? rect.Merge(part_) : part_;
            any = true;
        }
        Decal? decal = Builder.SelectedDecal();
        if (decal is not null)
        {
            Rect2 r = DecalRectFor(decal);
            rect = any ? rect.Merge(r) : r;
            any = true;
        }
        return any;
    }

    /// <summary>Integer cell bounding box over the parts. Off-grid parts of a
    /// framed blueprint contribute floor/ceil of their corners posed into the
    /// active frame; all others their integer cell bounds.</summary>
    private bool TryBlueprintCellBounds(out long minX, out long maxX, out long minY, out long maxY,
        IReadOnlySet<string> only = null)
    {
        minX = long.MaxValue;
        maxX = long.MinValue;
        minY = long.MaxValue;
        maxY = long.MinValue;
        GridBlueprint blueprint = Builder.Blueprint;
        foreach (GridPart part in blueprint.Parts)
        {
            if (only != null && !only.Contains(part.InstanceId))
                continue;
            PartDef def = PartCatalog.Resolve(part);
            if (def is null)
                continue;
            (long w, long h) = BuilderController.RotatedCellSize(part, def);
            if (blueprint.HasFrames && IsOffGrid(part))
            {
                // Poses the part into the active frame's cell space: the inverse of the frame
                // pose, applied after the part pose.
                FramePose o = blueprint.PoseOfFrame(ActiveFrame).Inverse().After(blueprint.PoseOf(part)).InCells();
                // Bit 0 of corner picks the X edge and bit 1 picks the Y edge, so all four
                // footprint corners are visited.
                for (int corner = 0; corner < 4; corner++)
                {
                    Vec2D cell = o.Apply(new(
                        (corner & 1) == 0 ? part.GridX : part.GridX + w,
                        (corner & 2) == 0 ? part.GridY : part.GridY + h));
                    // Floor and ceil keep the integer bounds enclosing corners that land between
                    // cells.
                    minX = Math.Min(minX, (long)Math.Floor(cell.X));
                    maxX = Math.Max(maxX, (long)Math.Ceiling(cell.X));
                    minY = Math.Min(minY, (long)Math.Floor(cell.Y));
                    maxY = Math.Max(maxY, (long)Math.Ceiling(cell.Y));
                }
            }
            else
            {
                minX = Math.Min(minX, part.GridX);
                maxX = Math.Max(maxX, part.GridX + w);
                minY = Math.Min(minY, part.GridY);
                maxY = Math.Max(maxY, part.GridY + h);
            }
        }
        // With no matching or resolvable parts the sentinels stay crossed, so this returns false.
        // It also returns false when the X span is zero.
        return maxX > minX;
    }

    private void SyncGridShader (Vector2 size, float pxPerCell)
    {
        if (GridMaterial is null)
            return;
        Vec2D pan = _panCells;
        // Pan and clip centre go to the shader relative to a whole-period phase.
        double period = GridShaderPanPeriod(pxPerCell);
        // Pan and clip centre go out as float, so whole periods are subtracted from the double pan
        // first. The values then stay small at far pans without shifting the grid pattern.
        double phaseX = Math.Floor(pan.X / period) * period;
        double phaseY = Math.Floor(pan.Y / period) * period;
        Vector2 shaderPan = new((float)(pan.X - phaseX), (float)(pan.Y - phaseY));
        // Each uniform is set only when its value differs from the last one sent.
        if (shaderPan != _gridLastPan)
        {
            _gridLastPan = shaderPan;
            GridMaterial.SetShaderParameter(SnPanCells, shaderPan);
        }
        if (pxPerCell != _gridLastPxPerCell)
        {
            _gridLastPxPerCell = pxPerCell;
            GridMaterial.SetShaderParameter(SnPxPerCell, pxPerCell);
        }
        if (size != _gridLastSize)
        {
            _gridLastSize = size;
            GridMaterial.SetShaderParameter(SnCanvasSize, size);
        }
        bool centeredOnPayload = Builder.TryEmbeddedReachCells(out Vec2D reachCell, out double reach);
        Vector3 clip = centeredOnPayload
            ? new Vector3(
                (float)(reachCell.X - phaseX),
                (float)(reachCell.Y - phaseY), (float)reach)
            : Vector3.Zero;
        if (clip != _gridLastClip)
        {
            _gridLastClip = clip;
            GridMaterial.SetShaderParameter(SnClipCircle, clip);
        }
        // The reveal reach is only pushed in the external world view, while the reveal is
        // unfinished or a close is running.
        if (Builder.ExternalWorldView && (!_gridRevealDone || _gridCloseDone != null))
        {
            float revealReach = 0f;
            // A zero, infinite or NaN scale or size leaves the reveal reach at 0.
            if (centeredOnPayload && pxPerCell > 0f && float.IsFinite(pxPerCell)
                && float.IsFinite(size.X) && float.IsFinite(size.Y))
            {
                // This is the distance from the reach centre to the farthest canvas corner, in
                // cells. For example, an offset of (2, 1) on an 800x600 canvas at 40 px per cell
                // gives dx 12, dy 8.5 and a reach of about 14.7.
                double dx = Math.Abs(reachCell.X - pan.X) + size.X * 0.5 / pxPerCell;
                double dy = Math.Abs(reachCell.Y - pan.Y) + size.Y * 0.5 / pxPerCell;
                revealReach = (float)Math.Sqrt(dx * dx + dy * dy);
            }
            if (revealReach != _gridLastRevealReach)
            {
                _gridLastRevealReach = revealReach;
                GridMaterial.SetShaderParameter(SnRevealReach, revealReach);
            }
        }
        float fineStep = (float)MinorGridStepCells();
        if (fineStep != _gridLastFineStep)
        {
            _gridLastFineStep = fineStep;
            GridMaterial.SetShaderParameter(SnFineStepCells, fineStep);
        }
        Vector4 live = LiveGridTurn(phaseX, phaseY);
        if (live != _gridLastLiveTurn)
        {
            _gridLastLiveTurn = live;
            GridMaterial.SetShaderParameter(SnLiveTurn, live);
        }
    }

    private static float InfoDismissSlopPx => AppTheme.S(24f);

    /// <summary>Wires the canvas host: the topology preview worker, the backdrop
    /// and parts layers (not in snapshot mode), input and resize handling.</summary>
    public void Ready()
    {
        _drawTarget = _host;
        _host.TreeExiting += FinishBlueprintLayoutFrame;
        _previewTopology = new PreviewTopologyWorker(
            action => Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(_host))
                    action();
            }).CallDeferred(),
            () =>
            {
                // Bumping the stamp marks the drag paint as stale before the redraw.
                _dragPaintStamp++;
                QueueDragRedraw();
            });
        if (!SnapshotMode)
        {
            _backdrop = new GridCanvas.GridPartsLayer { Controller = this, ShowBehindParent = true, Backdrop = true };
            _host.AddChild(_backdrop, false, Node.InternalMode.Front);
            _layers = new PartsLayerState[3];
            for (int i = 0; i < _layers.Length; i++)
            {
                var layer = new GridCanvas.GridPartsLayer { Controller = this, ShowBehindParent = true };
                _host.AddChild(layer, false, Node.InternalMode.Front);
                _layers[i] = new PartsLayerState(layer);
            }
            // The first of the three layers serves as the parts layer.
            _partsLayer = _layers[0].Node;
        }
        _host.MouseFilter = Control.MouseFilterEnum.Stop;
        _desktopPartDragAutoPan = AppTheme.IsDesktop;
        _host.Resized += QueuePanRedraw;
    }

    /// <summary>Global point the palette drag target follows: on mobile it is
    /// lifted clear of the finger; desktop keeps the pointer.</summary>
    internal Vector2 PaletteFollowAnchorGlobal(Vector2 globalPos)
    {
        if (!AppTheme.IsMobile)
            return globalPos;
        if (Builder.ExternalWorldView)
        {
            double y = BuilderPartDragAnchor.PaletteTargetY(globalPos.Y,
                _paletteDragPart != null || _paletteDragDecalAssetId != null,
                PalettePreviewHeightPixels(), PartDragClearancePixels);
            return new Vector2(globalPos.X, (float)y);
        }
        Transform2D effective = _host.GetGlobalTransformWithCanvas();
        return effective * PaletteHoverPosition(effective.AffineInverse() * globalPos);
    }

    /// <summary>Screen height of the active palette drag's target: rotated cell
    /// height times the current cell pixels (a decal's cell height is its width
    /// when rotated 90°). 0 when no part or decal is being dragged.</summary>
    private float PalettePreviewHeightPixels()
    {
        float height = 0f;
        if (_paletteDragPart is { } part)
            height = BuilderController.RotatedCellSize(part, _paletteDragOrientation.Item1).Item2 * BasePxPerCell * _zoom;
        else if (_paletteDragDecalAssetId != null)
            if (Builder.ResolveDecalAsset(_paletteDragDecalAssetId) is { } asset)
        {
            int rotation = asset.DefaultRotation;
            // Rotations 1 and 3 are quarter turns, so width and height swap.
            bool rotated = rotation == 1 || rotation == 3;
            height = (rotated ? asset.DefaultWidthCells : asset.DefaultHeightCells) * BasePxPerCell * _zoom;
        }
        return height;
    }

    /// <summary>Hover point for a canvas-local pointer: on mobile the target y is
    /// lifted clear of the finger by the preview height; desktop keeps the
    /// pointer.</summary>
    private Vector2 PaletteHoverPosition(Vector2 local)
    {
        double y = BuilderPartDragAnchor.PaletteTargetY(local.Y,
            (_paletteDragPart != null || _paletteDragDecalAssetId != null) && AppTheme.IsMobile,
            PalettePreviewHeightPixels(), PartDragClearancePixels);
        return new Vector2(local.X, (float)y);
    }

    /// <summary>Ends a palette drag at the pointer, placing the dragged part or
    /// decal asset if it hovers over the canvas; returns whether anything was
    /// placed.</summary>
    public bool EndPaletteDrag(Vector2 globalPos)
    {
        // Refreshes the hover at the final pointer before deciding where to place.
        UpdatePaletteDrag(globalPos);
        bool placed = false;
        if (_paletteDragHoverPos is { } hover)
        {
            Vec2D centerCell = ScreenToCellD(hover);
            if (_paletteDragPart is { } part)
            {
                if (Builder.ExternalWorldView)
                {
                    // In the external world view, placement comes only from a resolved preview.
                    // Without one, nothing is placed.
                    if (_palettePartTopologyPreview is { } preview)
                        placed = Builder.TryPlaceCatalogPreview(part, preview.Item2, _paletteResolvedFine);
                }
                else
                {
                    var (metresX, metresY) = ScreenToMetres(hover);
                    // A fine, magnet-snapped placement is tried first. When it does not apply,
                    // placement falls back to the cell-centred one.
                    if (!Builder.TryPlaceCatalogFineAt(part, _paletteDragOrientation, metresX, metresY, BuilderController.MagnetThresholdMetres(PxPerMetre), out placed))
                        placed = Builder.TryPlaceCatalogCenteredAt(part, centerCell, _paletteDragOrientation);
                }
            }
            else if (_paletteDragDecalAssetId != null)
                placed = Builder.TryPlaceDecalAssetCenteredAt(_paletteDragDecalAssetId, centerCell);
        }
        // Drag state is cleared whether or not anything was placed.
        _paletteReachKey = null;
        _paletteReachConstraint = null;
        _paletteDragPart = null;
        _paletteDragDecalAssetId = null;
        _paletteDragHoverPos = null;
        _paletteDragPointerPos = null;
        ClearPalettePartTopologyPreview();
        _host.QueueRedraw();
        return placed;
    }

    /// <summary>Starts tracking a palette part drag at the pointer.</summary>
    public void BeginPalettePartDrag(PartDef def, Vector2 globalPos)
    {
        _paletteDragPart = def;
        _paletteDragDecalAssetId = null;
        // Each new part drag starts unmirrored, in that part's default rotation.
        _paletteDragOrientation = (BuilderController.DefaultPlacementRotation(def), false);
        UpdatePaletteDrag(globalPos);
    }

    /// <summary>Whether a palette part (not a decal) is being dragged.</summary>
    public bool IsDraggingPalettePart => _paletteDragPart != null;

    /// <summary>The dragged part's live orientation.</summary>
    public (int rotation, bool mirrored) PaletteDragOrientation => _paletteDragOrientation;

    /// <summary>Applies a new orientation to the dragged part and refreshes the
    /// drag at the last pointer position.</summary>
    public void SetPaletteDragOrientation((int rotation, bool mirrored) orientation)
    {
        if (_paletteDragPart == null)
            return;
        _paletteDragOrientation = orientation;
        if (_paletteDragPointerPos is { } hover)
            UpdatePaletteDrag(_host.GetGlobalTransformWithCanvas() * hover);
    }

    public void BeginPaletteDecalDrag(string assetId, Vector2 globalPos)
    {
        _paletteDragPart = null;
        _paletteDragDecalAssetId = assetId;
        UpdatePaletteDrag(globalPos);
    }

    public void UpdatePaletteDrag(Vector2 globalPos)
    {
        Vector2 local = _host.GetGlobalTransformWithCanvas().AffineInverse() * globalPos;
        _paletteDragPointerPos = local;
        // The hover is set only inside the canvas and where the palette does not take the drop.
        if (IsInside(local) && !Builder.PaletteDropAt(globalPos))
            // Must precede RefreshPalettePartTopologyPreview, which reads it.
            _paletteDragHoverPos = Builder.ExternalWorldView && AppTheme.IsMobile
                ? _host.GetGlobalTransformWithCanvas().AffineInverse() * PaletteFollowAnchorGlobal(globalPos)
                : PaletteHoverPosition(local);
        else
            _paletteDragHoverPos = null;
        RefreshPalettePartTopologyPreview();
        QueueDragRedraw();
    }

    private bool IsInside(Vector2 local)
    {
        // The edges count as inside.
        return local.X >= 0f && local.Y >= 0f && local.X <= Size.X && local.Y <= Size.Y;
    }

    /// <summary>
    /// Recomputes the hovered palette part's ghost: the fine placement when one
    /// resolves, else the cell footprint centred under the pointer. The ghost's
    /// parts (compound followers and mirror included) are added to a display copy
    /// of the blueprint and its topology preview is requested. Skipped while the
    /// placement inputs and the fine placement are unchanged.
    /// </summary>
    private void RefreshPalettePartTopologyPreview()
    {
        if (_paletteDragPart is not { } partDef || _paletteDragHoverPos is not { } hoverPosition)
        {
            ClearPalettePartTopologyPreview();
            return;
        }

        (int rotation, bool mirrored) = _paletteDragOrientation;
        GridPart topology = FineGhostPlacement(partDef, _paletteDragOrientation, hoverPosition);
        bool fine = topology is not null;
        if (topology is null)
        {
            (long width, long height) = BuilderController.RotatedCellSize(partDef, rotation);
            (long gx, long gy) = CenteredPalettePartCell(hoverPosition, width, height);
            topology = new GridPart(PartVariants.Template(partDef))
            {
                GridX = gx,
                GridY = gy,
                Rotation = rotation,
                Mirrored = mirrored,
                FrameId = ActiveFrame,
            };
        }

        if (!CompoundParts.CanInstantiate(partDef) || !ConstrainPalettePlacement(partDef, ref topology, fine))
        {
            ClearPalettePartTopologyPreview();
            // Clearing the hover hides the ghost and also makes EndPaletteDrag place nothing for
            // this drop.
            _paletteDragHoverPos = null;
            return;
        }

        GridBlueprint source = Builder.Blueprint;
        GridPart requestedMirror = fine ? Builder.FineMirrorGhost(topology, partDef) : null;
        long? requestedMirrorX = Builder.TryGetMirrorPlacement(partDef, topology.GridX, out long mirrorX, rotation)
            ? mirrorX
            : null;
        // Together with the fine stamp, this key skips rebuilding when the inputs and the fine
        // placement are unchanged.
        var key = (source, ActiveFrame, PartCatalog.Generation, PartChoice.From(partDef), topology.GridX, topology.GridY, requestedMirrorX, (rotation, mirrored));
        var fineStamp = fine ? (topology.OriginXMetres, topology.OriginYMetres, topology.Precise, requestedMirror?.OriginXMetres) : ((double, double, bool, double?)?)null;
        if (_palettePartTopologyKey == key
            && _palettePartFineStamp == fineStamp)
            return;

        topology = BuilderPartTopologyPreview.AddPlacedPart(source, topology, null).Item2;
        int followerCount = 0;
        List<GridPart> parts = Builder.CatalogPlacementParts(partDef, topology, fine, ref followerCount, "__builder_preview_mirror");
        // Appends "_" to the ghost id until none of its generated parts collides with an instance
        // id already in the blueprint. The preview copy then never holds duplicate ids.
        while (parts.Exists(part => source.ByInstanceId(part.InstanceId) is not null))
        {
            topology = new(topology) { InstanceId = topology.InstanceId + "_" };
            parts = Builder.CatalogPlacementParts(partDef, topology, fine, ref followerCount, "__builder_preview_mirror");
        }
        var preview = new List<GridPart>(source.Parts);
        preview.AddRange(parts);
        int simpleFollowerCount = CompoundParts.Instantiate(topology).Count;
        // The third item is the first part after the compound's own followers, or null when there
        // is none.
        _palettePartTopologyPreview = (source.With(null, preview), parts[0], parts.Count > simpleFollowerCount
            ? parts[simpleFollowerCount]
            : null);
        _paletteResolvedFine = fine;
        _palettePartTopologyReachIds = parts.ConvertAll(part => part.InstanceId).ToArray();
        _previewTopology.Request(_palettePartTopologyPreview.Value.Item1, source, ActiveFrame);
        _palettePartTopologyKey = key;
        _palettePartFineStamp = fineStamp;
    }

    private bool PalettePartInReach()
    {
        // Without a preview yet, placement is not blocked.
        if (_palettePartTopologyPreview is { } preview)
            return Builder.CanPlaceEmbeddedParts(preview.Item1, _palettePartTopologyReachIds, false);
        return true;
    }

    private void ClearPalettePartTopologyPreview()
    {
        _palettePartTopologyPreview = null;
        _palettePartTopologyKey = null;
        _palettePartTopologyReachIds = Array.Empty<string>();
        // The worker is left running while a part-drag preview still uses it.
        if (_partDragTopologyPreview is null)
            _previewTopology.Clear();
    }

    /// <summary>Centers the ghost's cell footprint beneath the pointer.</summary>
    private (long, long) CenteredPalettePartCell (Vector2 hoverPosition, long width, long height)
    {
        Vec2D centre = ScreenToCellF(hoverPosition);
        // For example, a centre of 10.3 with width 3 gives 8.8, which rounds to 9. Exact halves
        // round away from zero, so -8.5 becomes -9.
        long gx = (long)Math.Round(centre.X - width / 2.0, MidpointRounding.AwayFromZero);
        long gy = (long)Math.Round(centre.Y - height / 2.0, MidpointRounding.AwayFromZero);
        return (gx, gy);
    }

    /// <summary>Redraws everything once new decal artwork has arrived.</summary>
    private void StepArtworkArrivals()
    {
        int generation = DecalCustomTextures.ArtworkGeneration;
        if (generation == _artworkGeneration)
            return;

        // Stores the generation so each arrival triggers one full redraw.
        _artworkGeneration = generation;
        QueueRedrawAll();
    }
}
