/*
 * Draws the builder canvas's overlays and part visuals, and keeps small memo caches so costly
 * blueprint geometry is rebuilt only when the blueprint reference or PartCatalog.Generation
 * changes. The Refresh methods and OverlayBodyGrid store their source blueprint and generation
 * next to the cached result and return early on a match. The selection overlay also checks that
 * the selected-id set is unchanged. DrawPart, DrawPartOutline and DrawProjectedPartDecal each
 * build a per-part transform from the cell-rect centre, quarter-turn rotation, free angle and
 * mirror flag, compose the frame transform when _framed, paint, and most reset the draw transform
 * to identity. Drawing and hit-testing of the size arrows share TrySizeArrowLayout, so both agree
 * on where the arrows sit.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using Font = Godot.Font;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

// Drawing helpers: overlay caches (selection, collider hulls, aero centre), the ghost
// decal, part bodies and outlines, engine sleeves, and the size arrows.
internal sealed partial class GridCanvasController
{
    /// <summary>
    /// Refresh the selection overlay's centre of mass, aero centre and body grid for
    /// the selected parts. Memoised on (blueprint, catalog generation, selected set).
    /// </summary>
    private void RefreshSelectionOverlay(GridBlueprint bp)
    {
        // Read once, so the value compared below is the same value stored as the new memo key.
        int gen = PartCatalog.Generation;
        int count = Builder.SelectedInstanceIds.Count;

        // A matching count alone cannot catch a swap, such as {A,B} becoming {A,C}, so on a count
        // match the loop also checks that every cached id is still selected. With equal counts and
        // distinct ids, that means the selection is the same set.
        bool memoHit = ReferenceEquals(_selectionOverlaySource, bp)
            && _selectionOverlayGeneration == gen && _selectionOverlayCount == count;
        if (memoHit)
        {
            for (int i = 0; i < _selectionOverlayIds.Length; i++)
            {
                if (!Builder.IsSelectedInstance(_selectionOverlayIds[i]))
                {
                    memoHit = false;
                    break;
                }
            }
        }
        if (memoHit) return;

        // The memo key is recorded before recomputing, so the next call with the same inputs
        // returns at the check above.
        _selectionOverlaySource = bp;
        _selectionOverlayGeneration = gen;
        _selectionOverlayCount = count;

        // Walks bp.Parts, so the cached arrays follow blueprint order, not the order in which
        // parts were selected.
        var parts = new List<GridPart>(count);
        foreach (var p in bp.Parts)
            if (Builder.IsSelectedInstance(p.InstanceId)) parts.Add(p);
        var selected = parts.ToArray();
        _selectionOverlayIds = new string[selected.Length];
        for (int i = 0; i < selected.Length; i++) _selectionOverlayIds[i] = selected[i].InstanceId;

        // The centre of mass takes both the whole blueprint and the selected subset, not only the
        // subset.
        _selectionOverlayCom = GridBlueprintPhysics.SelectionCentreOfMass(bp, selected);
        // An empty selection leaves partOnly null, which gives a null aero centre and an Identity
        // body grid below. Otherwise partOnly is a copy of the blueprint holding just the selected
        // parts.
        var partOnly = selected.Length == 0 ? null : bp.With(
            parts:      selected);
        _selectionOverlayAeroCentre = partOnly == null
            ? null
            : GarleZa.Core.Sim.BlueprintAeroCentre.CentreOfPressure(partOnly);
        // The body grid is only taken from PartFrames when the selected-only blueprint has frames;
        // without frames it stays Identity.
        _selectionOverlayAeroGrid = partOnly != null && partOnly.HasFrames
            ? PartFrames.BodyGrid(partOnly) : FramePose.Identity;
    }

    /// <summary>
    /// The blueprint's body grid, memoised on (blueprint, catalog generation).
    /// </summary>
    private FramePose OverlayBodyGrid(GridBlueprint bp)
    {
        int gen = PartCatalog.Generation;
        // The grid is recomputed when either the blueprint reference or the catalog generation
        // changes; otherwise the cached pose is returned unchanged.
        if (!ReferenceEquals(_overlayBodySource, bp) || _overlayBodyGeneration != gen)
        {
            _overlayBodySource = bp;
            _overlayBodyGeneration = gen;
            _overlayBodyGrid = PartFrames.BodyGrid(bp);
        }
        return _overlayBodyGrid;
    }

    /// <summary>
    /// Refresh <see cref="_colliderOverlayPolys"/> — the blueprint's
    /// <c>StaticPolygons()</c> hulls translated into cell coords, closed.
    /// Memoised on (refs, catalog generation) like <see cref="RefreshAeroCentre"/>.
    /// </summary>
    private void RefreshColliderOverlay(GridBlueprint bp)
    {
        int gen = PartCatalog.Generation;
        // On a memo hit the list keeps the polylines built last time.
        if (ReferenceEquals(_colliderOverlaySource, bp) && _colliderOverlayGeneration == gen) return;

        _colliderOverlaySource = bp;
        _colliderOverlayGeneration = gen;
        // The list is cleared and refilled in place rather than replaced, so any holder of the
        // list reference sees the new hulls.
        _colliderOverlayPolys.Clear();

        // Translate into cell coords about the bounding-box centre.
        var hulls = BlueprintCollisionGeometry.StaticPolygons(bp);
        // Hull vertices are relative to the bounding-box centre; adding the centre moves them into
        // cell coords. For example, vertex (-1, 2) with centre (5, 3) becomes (4, 5).
        var centre = GridBlueprintPhysics.Of(bp).BboxCentre;
        double ox = centre.Item1, oy = centre.Item2;
        for (int i = 0; i < hulls.Count; i++)
        {
            var v = hulls[i].Vertices;
            // A two-vertex hull still passes and becomes a three-point line that runs out and
            // back.
            if (v.Count < 2) continue;                          // needs ≥ 2 vertices
            var line = new Vector2[v.Count + 1];                // +1 closes the loop
            for (int j = 0; j < v.Count; j++)
                line[j] = new Vector2((float)(v[j].X + ox), (float)(v[j].Y + oy));
            line[v.Count] = line[0];                            // ← closing segment
            _colliderOverlayPolys.Add(line);
        }
    }

    /// <summary>
    /// Memoise <see cref="_aeroCentre"/> on (blueprint, catalog generation).
    /// </summary>
    private void RefreshAeroCentre(GridBlueprint bp)
    {
        int gen = PartCatalog.Generation;
        // Same memo pattern as the collider overlay: same reference and generation means the
        // cached centre of pressure stands.
        if (ReferenceEquals(_aeroCentreSource, bp) && _aeroCentreGeneration == gen) return;

        _aeroCentreSource = bp;
        _aeroCentreGeneration = gen;
        _aeroCentre = GarleZa.Core.Sim.BlueprintAeroCentre.CentreOfPressure(bp);
    }

    /// <summary>
    /// Ghost preview of a decal being dragged from the palette, drawn at its snapped
    /// drop anchor, plus its mirrored echo when the drop will be mirrored.
    /// </summary>
    private void DrawGhostDecalPreview()
    {
        string assetId = _paletteDragDecalAssetId;
        // Live pointer during a palette drag, last hover otherwise.
        var ghostPos = _paletteDragDecalAssetId != null ? _paletteDragHoverPos : _hoverPos;
        // The ghost needs both a position and an asset id; the method draws nothing without them
        // or when the asset does not resolve.
        if (!ghostPos.HasValue || assetId == null) return;
        var asset = Builder.ResolveDecalAsset(assetId);
        if (asset is null) return;

        // Default rotations 1 and 3 are quarter turns, so the footprint swaps width and height. A
        // 4×2 asset at rotation 1 gives w = 2, h = 4.
        int w = asset.DefaultRotation is 1 or 3 ? asset.DefaultHeightCells : asset.DefaultWidthCells;
        int h = asset.DefaultRotation is 1 or 3 ? asset.DefaultWidthCells : asset.DefaultHeightCells;
        long cx, cy;
        // A palette drag snaps to the drop anchor cell; the fractional remainder is
        // applied to the rect as a pixel shift.
        double xShift = 0, yShift = 0;
        float pxPerCell = BasePxPerCell * _zoom;
        var ghostShift = Vector2.Zero;
        if (_paletteDragDecalAssetId != null)
        {
            // The pointer is taken in fractional cells and offset by half the footprint so the
            // ghost centres under it. At pf.X = 10.3 with w = 4, 8.3 goes to DecalDropAnchor,
            // which returns the anchor cell and the fractional shift.
            var pf = ScreenToCellF(ghostPos.Value);
            (long ax, xShift) = Builder.DecalDropAnchor(pf.X - w / 2f);
            (long ay, yShift) = Builder.DecalDropAnchor(pf.Y - h / 2f);
            cx = ax; cy = ay;
            // Anchor-cell space at zoom, Y-flipped into screen px.
            ghostShift = new Vector2((float)(xShift * pxPerCell), -(float)(yShift * pxPerCell));
        }
        else
        {
            (cx, cy) = ScreenToCell(ghostPos.Value);
        }

        // The rect comes from the integer anchor cell; the fractional shift is added afterwards as
        // pixels.
        var rect = DecalRect(cx, cy, w, h);
        rect.Position += ghostShift;
        DecalDraw.DrawPreview((CanvasItem)_host, asset, rect, asset.DefaultWidthCells, asset.DefaultHeightCells,
            asset.DefaultRotation, 0.45f, asset.PlacementTintArgb(Builder.ShapeTintArgb));
        // Outline drawn at 0.7 alpha of the gizmo accent over the 0.45-alpha ghost.
        _drawTarget.DrawRect(rect, AppTheme.WithA(GizmoAccent, 0.7f), false, SizeArrowHaloWidth);

        // Mirrored echo where the builder mirrors the drop.
        if (Builder.TryGetDecalMirrorPlacement(asset, cx, cy, out long mirrorCx))
        {
            // The echo keeps the same row and the mirrored column. Its horizontal pixel shift is
            // negated so it moves opposite to the original.
            var mirrorRect = DecalRect(mirrorCx, cy, w, h);
            mirrorRect.Position += new Vector2(-ghostShift.X, ghostShift.Y);
            // The rotation is mirrored as (4 − r) % 4, so 1 becomes 3, 3 becomes 1, and 0 and 2
            // are unchanged; mirrorX flips the image as well.
            DecalDraw.DrawPreview((CanvasItem)_host, asset, mirrorRect, asset.DefaultWidthCells, asset.DefaultHeightCells,
                (4 - asset.DefaultRotation) % 4, OverlapPartAlpha,
                asset.PlacementTintArgb(Builder.ShapeTintArgb), mirrorX: true);
            _drawTarget.DrawRect(mirrorRect, AppTheme.WithA(GizmoAccent, 0.5f), false, SizeArrowHaloWidth);
        }
    }

    /// <summary>The normalized rectangle spanned by two points (either corner may come first).</summary>
    private static Rect2 RectFromPoints(Vector2 a, Vector2 b)
    {
        // For example, a = (5, 1) and b = (2, 4) give the rect at (2, 1) with size (3, 3).
        float x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        float x2 = Math.Max(a.X, b.X), y2 = Math.Max(a.Y, b.Y);
        return new Rect2(x, y, x2 - x, y2 - y);
    }

    /// <summary>
    /// Paints one part body through BlueprintPartPainter.PaintBody in a basis centred on its cell
    /// rect. It uses the explicit canvas when given, else _drawTarget. It sets the record flags
    /// when the painter baked pixels or a huge view was used, and leaves the draw transform at
    /// identity.
    /// </summary>
    private void DrawPart(double gx, double gy, PartDef def, int rotation, Color fill,
                          TankTaper taper = null, bool mirrored = false, string skinId = null,
                          double deployFraction = 0, double cabinLitFraction = 0,
                          int? wCellsOverride = null, int? hCellsOverride = null,
                          double? freeWidthMetres = null, double? freeHeightMetres = null, double freeAngleDeg = 0,
                          int? tintRgb = null, string markingStyleId = null, string surfaceStyleId = null,
                          string baseStyleId = null, bool hideFairingCentreSeam = false,
                          CanvasItem canvas = null,
                          IReadOnlyList<double> cornerOffsets = null,
                          string rasterKey = null,
                          bool solidGrain = false,
                          double pistonTravelMetres = 0,
                          bool seatOccupied = false,
                          bool collisionTint = false,
                          bool seatAlien = false,
                          double gimbalAngleRad = 0)
    {
        // Footprint in cells: the override, else the free size, else the shape's.
        long w = BuilderController.FootprintCells(wCellsOverride, freeWidthMetres, BuilderController.WidthCells(def));
        // Height follows the same precedence as width: the cell override, then the free size in
        // metres, then the def's cells.
        long h = BuilderController.FootprintCells(hCellsOverride, freeHeightMetres, BuilderController.HeightCells(def));
        var rect = CellRect(gx, gy, def, rotation, w, h);

        // Authored size in metres.
        float wMetres = (float)(freeWidthMetres  ?? (wCellsOverride ?? BuilderController.WidthCells(def))  * CellMetresD);
        // A free size in metres wins outright; otherwise cells (override or def) are multiplied by
        // CellMetresD. For example, a 3-cell override gives 3 × CellMetresD metres.
        float hMetres = (float)(freeHeightMetres ?? (hCellsOverride ?? BuilderController.HeightCells(def)) * CellMetresD);
        float qPxPerCell = BasePxPerCell * _zoom / IssueFrameMarginFraction;
        var authored = BlueprintPartPainter.AuthoredRect(wMetres, hMetres);
        var chassisBasis = BlueprintPartPainter.PartBasis(
            rect.GetCenter(), rotation, freeAngleDeg, mirrored, qPxPerCell);
        // The frame transform multiplies on the left, so the part basis applies first and the
        // frame placement after it.
        if (_framed) chassisBasis = _frameXf * chassisBasis;
        // A fill already below 0.99 alpha (a translucent ghost, say) keeps its own alpha; an
        // opaque fill defers to the def's body alpha.
        float alpha = fill.A < 0.99f ? fill.A : BlueprintPartPainter.BodyAlpha(def);

        // A part too large for an ordinary raster paints through a huge-part view.
        HugePartView? hugeView = null;
        // Only rasterised parts (those with a rasterKey) can take the huge-part path.
        if (rasterKey != null
            && Engine.HugePartRaster.Needed(wMetres, hMetres, qPxPerCell))
        {
            // The huge basis is built around Vector2.Zero, then given the cell-rect centre as its
            // origin, and composed with the frame through Then.
            var (cxCells, cyCells) = CellRectCentre(gx, gy, rotation, w, h);
            var hugeBasis = Engine.PartScreenBasis.From(BlueprintPartPainter.PartBasis(
                Vector2.Zero, rotation, freeAngleDeg, mirrored, qPxPerCell));
            hugeBasis = hugeBasis with { OriginX = cxCells, OriginY = cyCells };
            if (_framed) hugeBasis = hugeBasis.Then(_frameXf);
            hugeView = new HugePartView(hugeBasis, _paintRect);
            // Set whenever a huge view is used, since that view is built against the current
            // _paintRect.
            _recordCulled = true;
        }
        var paint = new BlueprintPartPaint(
                skinId, tintRgb, markingStyleId, surfaceStyleId, baseStyleId,
                deployFraction, cabinLitFraction, hideFairingCentreSeam,
                solidGrain,
                pistonTravelMetres,
                seatOccupied, mirrored,
                seatAlien, gimbalAngleRad);
        var result = BlueprintPartPainter.PaintBody(
            canvas ?? _drawTarget, chassisBasis, authored, def, alpha, taper,
            ref paint,
            cornerOffsets, WarpedRasterScope, rasterKey, hugeView,
            (canvas ?? _drawTarget) is GridCanvas.GridPartsLayer);
        // Pixels count as baked for an impostor, or for a raster when RasterFollowsZoom holds for
        // this scale within the 40–1200 bounds.
        if (result == PaintBodyResult.Impostor
            || (result == PaintBodyResult.Raster
                && PartsLayerView.RasterFollowsZoom(qPxPerCell, 40d, 1200d)))
        {
            _recordBakesPixels = true;
        }
        // The collision tint is drawn before the reset, so it covers the authored rect in part
        // space at 45% of the fill's alpha; the reset then restores identity for later draws.
        if (collisionTint)
            (canvas ?? _drawTarget).DrawRect(authored, AppTheme.WithA(fill, fill.A * 0.45f), true);
        (canvas ?? _drawTarget).DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Paint one part decal in its part's basis.
    /// </summary>
    private void DrawProjectedPartDecal(GridPart p, PartDef def, PartDecal decal,
        float alpha, TankTaper taper)
    {
        // Free metres, when present, override the def's width and height, as in DrawPart.
        var (fwM, fhM) = FreeMetresOf(p, def);
        var rect = PartDrawRect(p, def);
        float wMetres = (float)(fwM ?? def.Width);
        float hMetres = (float)(fhM ?? def.Height);
        float qPxPerCell = BasePxPerCell * _zoom / IssueFrameMarginFraction;
        var itemTransform = BlueprintPartPainter.PartBasis(
            rect.GetCenter(), p.Rotation, p.FreeAngleDeg, p.Mirrored, qPxPerCell);
        // The frame transform is composed on the left here too, matching DrawPart, so the decal
        // lands on its body.
        if (_framed) itemTransform = _frameXf * itemTransform;
        BlueprintPartPainter.PaintDecal(
            _drawTarget, itemTransform, p, def, decal, wMetres, hMetres, alpha, taper);
    }

    /// <summary>
    /// Draw the engine sleeves in the canvas pan/zoom basis; on a framed blueprint
    /// (or during a section preview) each sleeve draws in its separator's frame.
    /// </summary>
    /// <param name="shiftCells">An extra translation, in cells, applied before the
    /// pan/flip.</param>
    private void DrawEngineSleeves(GridBlueprint bp,
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves, int? playerLayer = null,
        CanvasItem canvas = null, string onlySeparator = null, Vector2 shiftCells = default,
        int onlyIndex = -1)
    {
        // The basis maps cells to canvas pixels: scaled by pxPerCell, Y negated, and panned so
        // _panCells sits at the canvas centre.
        float pxPerCell = BasePxPerCell * _zoom;
        var centre = Size;
        float cx = centre.X * 0.5f, cy = centre.Y * 0.5f;
        // Cell → canvas: zoom, Y flipped, panned about the centre.
        var basis = new Transform2D(
            new Vector2(pxPerCell, 0f),
            new Vector2(0f, -pxPerCell),
            new Vector2((float)(cx - _panCells.X * pxPerCell),
                        (float)(cy + _panCells.Y * pxPerCell)));
        // Multiplying on the right applies the shift in cells before zoom and flip. A (1, 0) shift
        // at 40 px per cell moves sleeves 40 px right.
        if (shiftCells != Vector2.Zero)
            basis *= new Transform2D(0f, shiftCells);
        // Sleeves drawn on the default target are half transparent; an explicit canvas gets full
        // alpha.
        float baseAlpha = canvas == null ? 0.5f : 1f;
        // With frames, each sleeve is painted in its own call with its separator's frame. The
        // whole list is passed and filtered by separator id, or by onlyIndex when that is set.
        if (bp.HasFrames || SectionPreviewLive)
        {
            for (int i = 0; i < sleeves.Count; i++)
            {
                var s = sleeves[i];
                if (onlyIndex >= 0 && i != onlyIndex) continue;
                if (onlySeparator != null && s.SeparatorInstanceId != onlySeparator)
                    continue;
                // A separator id that no longer resolves falls back to the identity frame.
                var sep = bp.ByInstanceId(s.SeparatorInstanceId);
                var shipXf = sep == null ? Transform2D.Identity : PartFrameXf(sep);
                BlueprintPartPainter.PaintEngineSleeves(
                    canvas ?? _drawTarget, bp, sleeves, shipXf * basis,
                    alpha: baseAlpha, playerLayer: playerLayer,
                    onlySeparator: onlyIndex >= 0 ? null : s.SeparatorInstanceId,
                    onlyIndex: onlyIndex);
            }
            return;
        }

        // Without frames or a section preview, one call paints every sleeve in the plain pan/zoom
        // basis, honouring the caller's filters.
        BlueprintPartPainter.PaintEngineSleeves(
            canvas ?? _drawTarget, bp, sleeves, basis,
            alpha: baseAlpha, playerLayer: playerLayer,
            onlySeparator: onlySeparator, onlyIndex: onlyIndex);
    }

    // --- Shared geometry ------------------------------------------------------

    private Vector2 ToCanvas((double, double) p, double cx, double cy, double pxPerCell) =>
        new((float)(cx + (p.Item1 - _panCells.X) * pxPerCell),
            (float)(cy - (p.Item2 - _panCells.Y) * pxPerCell));


    /// <summary>
    /// Not clamped: t outside 0–1 extrapolates past a or b.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;


    /// <summary>
    /// Lay out the two size arrows below the selected part, in viewport space; false
    /// when there is no part to size or no neighbouring size in either direction.
    /// </summary>
    private bool TrySizeArrowLayout(out SizeArrowLayout layout)
    {
        // Assigned first so the out value is defined on every false return.
        layout = default;
        // No arrows in snapshot mode, while part size handles are active, or during a section
        // preview.
        if (SnapshotMode || Builder.PartSizeHandlesActive || SectionPreviewLive) return false;
        var bp = Builder.Blueprint;
        // The active transform target takes precedence over the plain selection.
        string id = Builder.TransformTargetId ?? Builder.SelectedInstanceId;
        if (bp == null || id == null) return false;
        var shrinkTo = Builder.SelectedSizeNeighbour(-1);
        var growTo = Builder.SelectedSizeNeighbour(+1);
        // At least one neighbouring size must exist; a missing one simply leaves that arrow out.
        if (shrinkTo is null && growTo is null) return false;

        // Bounding box of the part's cell rect in viewport space.
        var part = bp.ByInstanceId(id);
        var def = part == null ? null : PartCatalog.Resolve(part);
        if (part == null || def == null) return false;
        // All four corners go through the canvas-to-viewport and frame transform and the box grows
        // to hold them, because under rotation any corner can be the extreme one.
        var cellRect = PartDrawRect(part, def);
        var c2g = _host.GetGlobalTransformWithCanvas();
        var itemG = c2g * FrameXfOf(part.FrameId);
        var part0 = new Rect2(itemG * cellRect.Position, Vector2.Zero);
        part0 = part0.Expand(itemG * new Vector2(cellRect.End.X, cellRect.Position.Y));
        part0 = part0.Expand(itemG * cellRect.End);
        part0 = part0.Expand(itemG * new Vector2(cellRect.Position.X, cellRect.End.Y));
        // The radius is half the platform diameter, scaled through AppTheme.S.
        float r = 0.5f * (AppTheme.IsMobile ? AppTheme.S(MaxZoom)
                                            : AppTheme.S(SizeArrowDesktopDiameter));
        // Place against the builder's free canvas rect, else the viewport.
        var panel = Builder.CanvasFreeGlobalRect;
        // The free panel rect is used only if it is at least 1 px in both dimensions.
        var visible = panel.Size.X >= 1f && panel.Size.Y >= 1f
            ? panel : ((CanvasItem)_host).GetViewportRect();
        // The arguments are the part box, the visible box, the radius, an 8-unit gap, and caption
        // room of 4 units plus one line of 11-pt text.
        var centres = BuilderSizeArrowLayout.Place(
            new BuilderSizeArrowLayout.Box(
                part0.Position.X, part0.Position.Y, part0.End.X, part0.End.Y),
            new BuilderSizeArrowLayout.Box(
                visible.Position.X, visible.Position.Y, visible.End.X, visible.End.Y),
            r, AppTheme.S(8f), AppTheme.S(4f) + AppTheme.FontSize(11) * SizeArrowCaptionLineHeight);
        // A null result from Place means no fit, so no arrows are drawn or hit.
        if (centres is not { } placed) return false;
        // Both arrows share one Y; only their X centres differ.
        float shrinkX = placed.ShrinkX, growX = placed.GrowX, y = placed.Y;
        layout = new SizeArrowLayout
        {
            Shrink = new Vector2(shrinkX, y), Grow = new Vector2(growX, y), Radius = r,
            Visible = visible,
            CanvasToViewport = c2g,
            QuarterTurned = (part.Rotation & 1) == 1,
            ShrinkTo = shrinkTo, GrowTo = growTo,
        };
        return true;
    }

    /// <summary>
    /// Draw the shrink/grow arrows: each a disc with a chevron and, beneath it, a chip
    /// with the target size's caption.
    /// </summary>
    private void DrawSizeArrows()
    {
        if (SectionPreviewLive) return;
        if (!TrySizeArrowLayout(out var l)) return;

        // Draw in viewport space so the arrows keep their size at any zoom.
        ((CanvasItem)_host).DrawSetTransformMatrix(l.CanvasToViewport.AffineInverse());
        // The finally block restores identity even if drawing throws, so later draws are not left
        // in viewport space.
        try
        {
            // Only a direction that has a target size gets an arrow.
            if (l.ShrinkTo is { } shrinkTo) DrawSizeArrow(l, l.Shrink, -1, shrinkTo);
            if (l.GrowTo is { } growTo)     DrawSizeArrow(l, l.Grow, +1, growTo);
        }
        finally { ((CanvasItem)_host).DrawSetTransformMatrix(Transform2D.Identity); }
    }

    /// <summary>The circle + chevron + caption chip for one size arrow (viewport space).</summary>
    private void DrawSizeArrow(SizeArrowLayout layout, Vector2 centre, int direction,
        PartDef target)
    {
        float r = layout.Radius;
        // Hover lights the matching arrow. A held step switches both arrows to the muted colour,
        // whatever the hover state.
        bool hot = _hoveredSizeArrow == direction;
        bool held = Builder.SelectedSizeStepHeld;
        Color colour = held ? AppTheme.AccentMuted
                            : (hot ? AppTheme.AccentBright : AppTheme.Accent);

        // Halo + translucent canvas fill + hover tint + ring.
        _drawTarget.DrawCircle(centre, r + AppTheme.S(SizeArrowHaloWidth),
            AppTheme.WithA(AppTheme.Canvas, 0.55f), true, -1f, true);
        // A second full-radius fill sits over the halo, plus an accent tint when hovered or held.
        _drawTarget.DrawCircle(centre, r, AppTheme.WithA(AppTheme.Canvas, WindowGlowGain), true, -1f, true);
        if (hot || held) _drawTarget.DrawCircle(centre, r, AppTheme.WithA(AppTheme.Accent, 0.14f), true, -1f, true);
        // The ring is at least 1 px wide, and its radius is pulled in by half the width so the
        // stroke stays inside r.
        float ringW = Math.Max(1f, AppTheme.S(SizeArrowHaloWidth));
        _drawTarget.DrawCircle(centre, r - ringW * 0.5f, colour, false, ringW, true);

        // The chevron, pointing in the step direction.
        float arm = r * SizeArrowChevronArm;
        // The tip sits 0.55 arm ahead of the centre in the step direction and the base 0.55 arm
        // behind. With direction +1 and arm 10, tip x = centre + 5.5 and base x = centre − 5.5.
        float tipX = centre.X + direction * arm * 0.55f;
        float baseX = centre.X - direction * arm * 0.55f;
        _drawTarget.DrawPolyline(new[]
        {
            new Vector2(baseX, centre.Y - arm),
            new Vector2(tipX, centre.Y),
            new Vector2(baseX, centre.Y + arm),
        }, colour, AppTheme.S(2.5f), true);

        // The target caption on a chip beneath the disc, clamped into the visible rect.
        var font = AppTheme.SansMediumFont;
        int fontSize = AppTheme.FontSize(11);
        string caption = BuilderSizeArrowLayout.TargetCaption(target, layout.QuarterTurned);
        Vector2 ts = font.GetStringSize(caption,
            HorizontalAlignment.Left, -1, fontSize);
        // The shrink caption is right-aligned to the disc's right edge; the grow caption is
        // left-aligned to its left edge.
        float cx = direction < 0 ? centre.X + r - ts.X : centre.X - r;
        float pad = AppTheme.S(4f);
        // The Math.Max keeps the upper bound at or above the lower one when the caption is wider
        // than the visible rect; Math.Clamp throws when min exceeds max.
        cx = Math.Clamp(cx, layout.Visible.Position.X + pad,
            Math.Max(layout.Visible.Position.X + pad, layout.Visible.End.X - ts.X - pad));
        float chipY = centre.Y + r + AppTheme.S(4f);
        float chipH = AppTheme.LayoutFont(font).GetHeight(fontSize) + AppTheme.S(2f);
        // Rounded to whole pixels so the chip edges and outline stay crisp.
        var chip = new Rect2(
            Mathf.Round(cx - pad), Mathf.Round(chipY),
            Mathf.Round(ts.X + pad * 2f), Mathf.Round(chipH));
        ((CanvasItem)_host).DrawRect(chip, AppTheme.WithA(AppTheme.Canvas, 0.86f), true);
        // The outline is at least 1 px, and the rect is shrunk by half the width so the stroke
        // stays inside the chip.
        float ow = Math.Max(1f, Mathf.Round(AppTheme.S(1f)));
        ((CanvasItem)_host).DrawRect(chip.Grow(-ow * 0.5f), AppTheme.Rule, false, ow);
        // The text baseline is the chip top, plus half the spare height, plus the font ascent,
        // which centres the line vertically.
        var origin = new Vector2(cx,
            chip.Position.Y + (chipH - AppTheme.LayoutFont(font).GetHeight(fontSize)) * 0.5f
            + AppTheme.LayoutFont(font).GetAscent(fontSize));
        ((CanvasItem)_host).DrawString(font, origin, caption, HorizontalAlignment.Left, -1, fontSize,
            AppTheme.TextPrimary);
    }

    /// <summary>
    /// Which size arrow is under the point: +1 grow, -1 shrink, 0 none.
    /// </summary>
    public int HitTestSizeArrow(Vector2 screenPos)
    {
        // Hit-testing uses the same layout as drawing, and nothing is hit while a size step is
        // held.
        if (Builder.SelectedSizeStepHeld
            || !TrySizeArrowLayout(out var l)) return 0;
        float r = l.Radius + AppTheme.S(4f);     // padded for easy tapping
        // The point moves into the viewport space the arrows were laid out in. Grow is tested
        // first, so it wins where the two padded discs overlap.
        screenPos = l.CanvasToViewport * screenPos;
        if (l.GrowTo is { } && screenPos.DistanceTo(l.Grow) <= r) return +1;
        if (l.ShrinkTo is { } && screenPos.DistanceTo(l.Shrink) <= r) return -1;
        return 0;
    }

    /// <summary>
    /// Strokes a part's footprint outline at a constant screen width, using the same footprint
    /// precedence as DrawPart. Warped parts get their corner quad, huge parts an exact
    /// double-precision rect, and all others an inset rect. The transform ends at identity.
    /// </summary>
    private void DrawPartOutline(double gx, double gy, PartDef def, int rotation, Color colour, float width,
                                 int? wCells = null, int? hCells = null,
                                 double? freeWidthMetres = null, double? freeHeightMetres = null, double freeAngleDeg = 0,
                                 bool mirrored = false,
                                 IReadOnlyList<double> cornerOffsets = null)
    {
        var w = BuilderController.FootprintCells(wCells, freeWidthMetres, BuilderController.WidthCells(def));
        var h = BuilderController.FootprintCells(hCells, freeHeightMetres, BuilderController.HeightCells(def));
        var rect = CellRect(gx, gy, def, rotation, w, h);
        float cx = rect.Position.X + rect.Size.X / 2f, cy = rect.Position.Y + rect.Size.Y / 2f;

        float m = IssueFrameMarginFraction;
        float baseW = freeWidthMetres  is { } fwm ? (float)fwm : (float)((wCells ?? BuilderController.WidthCells(def))  * (double)m);
        float baseH = freeHeightMetres is { } fhm ? (float)fhm : (float)((hCells ?? BuilderController.HeightCells(def)) * (double)m);
        float pxPerCell = BasePxPerCell * _zoom / m;
        // Quarter turns plus the free angle in radians; rotation 1 with 30° gives π/2 + π/6.
        float theta = rotation * Mathf.Pi / 2f + (float)(freeAngleDeg * Math.PI / 180.0);
        float cos = (float)Math.Cos(theta), sin = (float)Math.Sin(theta);
        // The matrix rotates and scales local units by pxPerCell about the rect centre, with no Y
        // flip.
        _drawTarget.DrawSetTransformMatrix(new Transform2D(new Vector2(cos * pxPerCell, sin * pxPerCell),
            new Vector2(-sin * pxPerCell, cos * pxPerCell), new Vector2(cx, cy)));
        // Only unwarped huge parts take the exact path; a warped part always strokes its quad
        // below.
        if (!PartWarp.HasWarp(cornerOffsets)
            && Engine.HugePartRaster.Needed(baseW, baseH, pxPerCell))
        {
            // Huge parts: an exact double-precision outline instead of the matrix above.
            _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
            var (cxCells, cyCells) = CellRectCentre(gx, gy, rotation, w, h);
            var screen = ExactOutlineBasis(cxCells, cyCells, theta, pxPerCell);
            DrawExactRectOutline(screen, baseW, baseH, colour, width);
            return;
        }
        float w2 = width / pxPerCell;   // keeps the line `width` screen px at any zoom
        // Warped parts stroke their warped quad; others an inset rect, so the stroke
        // stays inside the footprint.
        if (PartWarp.HasWarp(cornerOffsets))
        {
            var quad = WarpedPartRaster.LocalCorners(
                new Rect2(-baseW * 0.5f, -baseH * 0.5f, baseW, baseH), cornerOffsets);
            // Mirroring negates each corner's X in local space.
            if (mirrored)
                for (int i = 0; i < quad.Length; i++) quad[i] = new Vector2(-quad[i].X, quad[i].Y);
            // The first corner is repeated to close the quad.
            _drawTarget.DrawPolyline(new[] { quad[0], quad[1], quad[2], quad[3], quad[0] }, colour, w2);
        }
        else
        {
            // The rect is inset by half the stroke so the stroke stays inside the footprint. With
            // baseW = 2 and w2 = 0.1, it spans −0.95 to 0.95.
            var outline = new Rect2(-baseW * 0.5f + w2 * 0.5f, -baseH * 0.5f + w2 * 0.5f,
                                    baseW - w2, baseH - w2);
            // No outline is drawn when the stroke is as wide as the part or wider.
            if (outline.Size.X > 0 && outline.Size.Y > 0)
                _drawTarget.DrawRect(outline, colour, false, w2);
        }
        // Restores identity for the next draw.
        _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
    }
}
