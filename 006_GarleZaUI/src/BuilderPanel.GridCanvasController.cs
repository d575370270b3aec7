/*
 * Paints the builder grid's rocket view: a backdrop with the reference image and mirror
 * centreline, the parts in a cached paint order interleaved with engine sleeves, ghosts of
 * compound parts, and physics overlays for colliders, centre of mass, aero centre and thrust line.
 * DrawPartsContent calls DrawBackdrop for the base layer, resolves the taper tables once, sets the
 * cull bounds, then walks _paintSteps, which FillPaintSteps rebuilds only when one of its inputs
 * changes. Each part entry sets its own frame state, and ClearFrame resets it before every sleeve
 * and at the end. DrawPhysicsOverlays maps metres to screen pixels through pan, zoom and, for
 * framed blueprints, the active frame pose.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Vec2 = GarleZa.Core.Maths.Vec2D;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
{
    void DrawBackdrop(float overscan)
    {
        var size = Size;
        float pxPerCell = BasePxPerCell * _zoom;
        // The canvas centre shows the cell at _panCells, and a cell coordinate maps to centre +
        // (cell - pan) * pxPerCell. A mirror line at cell 10 with pan 8 and 20 px per cell sits 40
        // px right of centre.
        float cx = size.X * 0.5f;
        float cy = size.Y * 0.5f;
        float overscanY = size.Y * overscan;

        if (!Builder.ReferenceImageAboveRocket)
            DrawReferenceImage(cx, cy, pxPerCell);

        // Mirror line: stronger while mirror mode is on.
        float cxLine = (float)(cx + (Builder.MirrorLineXOnActiveGrid - _panCells.X) * pxPerCell);
        var lineColour = Builder.MirrorMode ? AppTheme.WithA(AppTheme.Accent, PistonGhostAlpha) : AppTheme.WithA(AppTheme.Accent, 0.3f);
        if (!SnapshotMode)
        {
            var top = new Vector2(cxLine, -overscanY);
            var bottom = new Vector2(cxLine, size.Y + overscanY);
            float width = Builder.MirrorMode ? 2.5f : SizeArrowHaloWidth;
            if (Builder.ExternalWorldView)
            {
                // Outside the rocket view the centreline stops where the rocket ends.
                if (!Builder.TryEmbeddedReachCells(out var at, out double reachCells))
                    return;
                // Centre of the reach circle in screen pixels; the vertical line is clipped to
                // this circle.
                var centre = CellPointToScreen(at.X, at.Y);
                Vec2 start = default, end = default;
                // The radius is shrunk by half the stroke width so the thick line's ends stay
                // inside the reach: 5 cells at 20 px with width 2.5 gives 98.75 px. If the line
                // misses the circle nothing is drawn, and the early returns skip only the line,
                // since the reference image is already painted.
                if (!CircleSegmentClip.TryClip(new Vec2(top.X, top.Y), new Vec2(bottom.X, bottom.Y),
                        new Vec2(centre.X, centre.Y), reachCells * pxPerCell - width * 0.5, out start, out end))
                    return;
                top = new Vector2((float)start.X, (float)start.Y);
                bottom = new Vector2((float)end.X, (float)end.Y);
            }
            _drawTarget.DrawLine(top, bottom, (Color)lineColour, width);
        }
    }

    /// <summary>
    /// Segment All draws everything; any other segment keeps only the steps that the drag split
    /// assigns to it. The backdrop and open bay interiors belong to the base layer, so they are
    /// drawn only for All or Below.
    /// </summary>
    void DrawPartsContent(float overscan, PartsSegment segment = PartsSegment.All, bool backdrop = true)
    {
        var size = Size;
        bool baseLayer = segment == PartsSegment.All || segment == PartsSegment.Below;
        float pxPerCell = BasePxPerCell * _zoom;
        float overscanX = size.X * overscan;
        float overscanY = size.Y * overscan;
        if (baseLayer && backdrop)
            DrawBackdrop(overscan);
        var bp = Builder.Blueprint;

        var overlaps = PaintOverlaps(bp);
        var topology = PaintTopology(bp);
        bool partsOnly = segment != PartsSegment.All;
        var dragSet = _partDragPreview.InstanceIds;
        // Advanced once per step below, in paint order, with whether that step's part is being
        // dragged; its answer picks the segment the step belongs to.
        var split = default(DragPaintSplit);

        // Resolved once per paint.
        var tankTapers = TankTaperResolver.Resolve(topology);
        var fairingTapers = FairingVisualTaperResolver.Resolve(topology);

        // Screen-pixel cull bounds.
        _paintRect = new Rect2(-overscanX, -overscanY, size.X + 2 * overscanX, size.Y + 2 * overscanY);

        // Visible part cells, derived from the same overscan the screen cull uses.
        double visMinX = _panCells.X - (size.X * 0.5f + overscanX) / pxPerCell;
        // Example: pan X 0, canvas width 800, overscan 0.25 and 20 px per cell give overscanX 200,
        // so visible part cells run from -30 to 30.
        double visMaxX = _panCells.X + (size.X * 0.5f + overscanX) / pxPerCell;
        double visMinY = _panCells.Y - (size.Y * 0.5f + overscanY) / pxPerCell;
        double visMaxY = _panCells.Y + (size.Y * 0.5f + overscanY) / pxPerCell;

        // Draw one paint-order entry; skipped entries just return.
        void DrawEntry(int oi)
        {
            // Each paint-order entry pairs a part with an optional decal; hidden parts and parts
            // the catalogue cannot resolve draw nothing.
            var entry = _decalPaintOrder[oi];
            var part = entry.Part;
            if (PartHidden(part)) return;
            var def = PartCatalog.Resolve(part);
            if (def == null) return;
            var (gridW, gridH) = BuilderController.RotatedCellSize(part, def);
            var (cellX, cellY) = PartAnchor(part, def);

            // Authored real sizes, autofit to the grid cell when unset.
            var (plotW, plotH) = FreeMetresOf(part, def);
            // The frame is set before the cull checks, which branch on _framed and map through
            // _frameXf.
            SetFrame(part);
            // Only cargo-bay fairings get an open bay box, and parts with one bypass both culls.
            var box = part.FairingIsCargoBay ? OpenBayOf(bp, part) : null;

            // Deploy fraction: the animated value, else the spawn state.
            double half = 0;
            // When the part has no Deploy definition the short circuit leaves half at 0; otherwise
            // the animated fraction wins, else 1 or 0 from the spawn state.
            if (def.Deploy != null && !_deployFractions.TryGetValue(part.InstanceId, out half))
                half = part.DeployedAtSpawn ? 1 : 0;

            // Reject far parts before any draw. Framed coordinates use the active-frame transform;
            // unframed blueprints stay in grid cells. A decal that does not clip to the part's
            // shape is never culled here.
            if (_framed && box == null)
            {
                var decalCull = entry.Decal;
                if (decalCull == null || decalCull.ClipToPartShape)
                {
                    // The cull radius in cells is the larger of the draw reach and half the
                    // footprint diagonal; a 3 by 4 cell part has a half diagonal of 2.5 cells.
                    double scanCell = Math.Max(PartDrawReach.RadiusMetres(def, part, half) / CellMetresD,
                        0.5 * Math.Sqrt(gridW * (double)gridW + gridH * (double)gridH));
                    Vector2 fc = _frameXf * CellPointToScreen(cellX + gridW * 0.5, cellY + gridH * 0.5);
                    // Screen radius includes the current zoom.
                    float scanRadius = (float)scanCell * BasePxPerCell * _zoom;
                    // The square around the reach circle is tested against the overscanned canvas;
                    // a part wholly outside it is skipped and _recordCulled is set.
                    if (fc.X + scanRadius < -overscanX || fc.X - scanRadius > size.X + overscanX
                        || fc.Y + scanRadius < -overscanY || fc.Y - scanRadius > size.Y + overscanY)
                    { _recordCulled = true; return; }
                }
            }
            // Unframed parts are tested in grid cells against the visible range computed above.
            if (!_framed && box == null)
            {
                // Cheap footprint test first; only a part outside it is checked against its full draw reach.
                if (cellX + gridW < visMinX || cellX > visMaxX
                    || cellY + gridH < visMinY || cellY > visMaxY)
                {
                    var decalCull = entry.Decal;
                    if (decalCull == null || decalCull.ClipToPartShape)
                    {
                        // A part can lie outside the range yet still draw inside it: centre X 36
                        // with reach 8 cells reaches 28, below a visMaxX of 30, so it is kept.
                        double scanRange = PartDrawReach.RadiusMetres(def, part, half) / CellMetresD;
                        double centreX = cellX + gridW * 0.5;
                        double centreY = cellY + gridH * 0.5;
                        if (centreX + scanRange < visMinX || centreX - scanRange > visMaxX
                            || centreY + scanRange < visMinY || centreY - scanRange > visMaxY)
                        { _recordCulled = true; return; }
                    }
                }
            }

            // The overlap outline only shows when clipping is disabled and this is not a snapshot.
            bool overlapOutline = overlaps.Contains(part.InstanceId) && !Builder.ClippingEnabled && !SnapshotMode;
            // Base alpha is the overlap alpha for overlapping parts, else the catalogue body
            // alpha, always scaled by the part's opacity.
            float alpha = (overlapOutline ? OverlapPartAlpha : BlueprintPartPainter.BodyAlpha(def)) * PartOpacity(part);
            var decal = entry.Decal;
            if (decal != null)
            {
                // Decal entries for parts that allow overlap draw nothing; every other decal entry
                // draws its decal and returns, skipping the fill and the outline below.
                if (def.AllowsPartOverlap) return;
                float hullAlpha = alpha;
                var taper = BlueprintPartPainter.TaperFor(part, def, tankTapers, fairingTapers);
                if (box != null) DrawOpenBayDecal(part, def, box, decal, taper, hullAlpha);
                else DrawProjectedPartDecal(part, def, decal, hullAlpha, taper);
                return;
            }

            // Overlap sets the fill alpha first; any final alpha below 0.99 then overrides it, so
            // a nearly opaque part keeps the palette's own alpha.
            var fill = PaletteTile.FillColourFor(def.Category);
            if (overlapOutline) fill.A = OverlapPartAlpha;
            if (alpha < 0.99f) fill.A = alpha;

            var tankTaper = BlueprintPartPainter.TaperFor(part, def, tankTapers, fairingTapers);

            if (box != null)
            {
                DrawOpenBayDoors(part, def, box, tankTaper, alpha);
            }
            else
            {
                // Cabin light fraction works like the deploy fraction: animated value first, else
                // the part's lights-on flag, and 0 when the part has no lit texture.
                double cabinLight = 0;
                if (def.TextureLitRef != null
                    && !_cabinLightFractions.TryGetValue(part.InstanceId, out cabinLight))
                    cabinLight = part.CabinLightsOn ? 1 : 0;
                // The instance id is the raster key; the seat counts as occupied only for open
                // seats with a positive launch count, and the alien check reads seat 0 only.
                DrawPart(cellX, cellY, def, part.Rotation, fill, tankTaper, part.Mirrored, part.SkinId, half,
                    cabinLight, null, null, plotW, plotH, part.FreeAngleDeg, part.TintRgb,
                    part.MarkingStyleId, part.SurfaceStyleId, part.BaseStyleId,
                    FairingHalves.HidesCentreSeam(part), null, part.CornerOffsetsMetres,
                    rasterKey: part.InstanceId,
                    solidGrain: SolidPropellant.IsSolidLoaded(part, def),
                    pistonTravelMetres: def.Piston == null ? 0 : PistonTravel.TravelLength(def, part),
                    seatOccupied: def.Crew is { OpenSeat: true }
                        && CrewSeats.EffectiveLaunchCount(def, part) > 0,
                    seatAlien: CrewSpecies.ForSeat(part.CrewSpeciesCodes, 0) == "alien",
                    gimbalAngleRad: EngineGimbal.CentreRad(part, def));
            }
            // The red outline is drawn after the part body so it sits on top, 3 px wide.
            if (overlapOutline)
                DrawPartOutline(cellX, cellY, def, part.Rotation, OverlapOutlineRed, 3f,
                    null, null, plotW, plotH, part.FreeAngleDeg, part.Mirrored, part.CornerOffsetsMetres);
        }

        // Bay interiors are drawn before any step so parts and sleeves paint over them.
        if (baseLayer)
            DrawOpenBayInteriors(bp, fairingTapers);

        // Sleeves are resolved on every paint; the step cache below compares this list by
        // reference.
        var sleeves = EngineSleeveResolver.Resolve(topology);
        FillPaintSteps(bp, topology, sleeves);

        for (int i = 0; i < _paintSteps.Count; i++)
        {
            var step = _paintSteps[i];
            // Sleeve steps are keyed by their separator part, others by the entry's part; this id
            // drives the drag split and the hidden check.
            var sleeveId = step.IsSleeve ? sleeves[step.SleeveIndex].SeparatorInstanceId
                : _decalPaintOrder[step.EntryIndex].Part.InstanceId;
            // Split.Next is called for every step, in order, whenever a segment is requested,
            // before any hidden check can skip the step.
            if (partsOnly
                && split.Next(dragSet.Contains(sleeveId)) != segment)
                continue;
            if (!step.IsSleeve) { DrawEntry(step.EntryIndex); continue; }
            // A sleeve is hidden along with its separator part, and only while some layer is
            // hidden.
            if (Builder.AnyLayerHidden
                && bp.ByInstanceId(sleeveId) is { } hiddenCol
                && PartHidden(hiddenCol))
                continue;

            // Frame state left by the previous part entry is cleared so sleeves are not drawn in
            // that part's frame.
            ClearFrame();
            // A sleeve whose separator is being dragged moves by the same cell offset.
            DrawEngineSleeves(topology, sleeves, onlyIndex: step.SleeveIndex,
                shiftCells: DraggedSleeveShift(bp, topology, sleeveId));
        }

        // Leave frame state clean for later drawing.
        ClearFrame();
    }

    // Rebuilds the paint steps only when one of their inputs changed; otherwise reuses them.
    void FillPaintSteps(GridBlueprint bp, GridBlueprint topology,
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves)
    {
        // The decal projection source, when set, stands in for the blueprint both in the cache key
        // and in the step build.
        var decalSource = _decalProjectionSource ?? bp;
        // Inputs are compared by reference and by catalogue generation, so changing the same
        // objects in place does not trigger a rebuild.
        if (ReferenceEquals(decalSource, _paintStepsSource)
            && ReferenceEquals(topology, _paintStepsTopology)
            && ReferenceEquals(sleeves, _paintStepsSleeves)
            && ReferenceEquals(_decalPaintOrder, _paintStepsOrder)
            && PartCatalog.Generation == _paintStepsGeneration)
            return;
        // The reusable part list is rebuilt to match _decalPaintOrder index for index, so step
        // entry indices point back into that order.
        _paintEntryParts.Clear();
        for (int i = 0; i < _decalPaintOrder.Count; i++)
            _paintEntryParts.Add(_decalPaintOrder[i].Part);
        // The reusable _paintPasses and _paintSteps lists are passed in to receive the output.
        BuilderPaintSequence.Steps(decalSource, _paintEntryParts, sleeves, topology,
            _paintPasses, _paintSteps);
        // The cache key is stored only after the rebuild so a later call can reuse the steps.
        _paintStepsSource = decalSource;
        _paintStepsTopology = topology;
        _paintStepsSleeves = sleeves;
        _paintStepsOrder = _decalPaintOrder;
        _paintStepsGeneration = PartCatalog.Generation;
    }

    // Offset of a dragged sleeve separator from its resting anchor; zero when it isn't being dragged.
    Vector2 DraggedSleeveShift(GridBlueprint bp, GridBlueprint topology, string id)
    {
        // Zero unless the id is in the drag preview and resolves in the dragged blueprint, the
        // resting topology and the catalogue.
        if (!_partDragPreview.InstanceIds.Contains(id)
            || bp.ByInstanceId(id) is not { } dragged
            || topology.ByInstanceId(id) is not { } resting
            || PartCatalog.Resolve(dragged) is not { } def)
            return Vector2.Zero;
        // The dragged anchor comes from PartAnchor and the resting one from AnchorOf; the
        // difference is in cells, so a drag anchor of 12,5 against a rest of 10,5 gives 2,0.
        var (dragX, dragY) = PartAnchor(dragged, def);
        var (restX, restY) = AnchorOf(resting, def);
        return new Vector2((float)(dragX - restX), (float)(dragY - restY));
    }

    void DrawCompoundGhost(long x, long y, PartDef def, int rotation, bool mirrored,
        Color fill, bool collides)
    {
        // Nothing is drawn for non-compound parts or compounds that cannot be instantiated.
        if (def.Compound == null || !CompoundParts.CanInstantiate(def)) return;
        // A throwaway template part with the id "preview" is placed at the ghost cell, rotation
        // and mirroring, then expanded into its member copies.
        var copies = CompoundParts.Instantiate(new GridPart(PartVariants.Template(def))
        {
            InstanceId = "preview", GridX = x, GridY = y,
            Rotation = rotation, Mirrored = mirrored
        });
        // Index 0 is skipped; only copies from the second on are drawn, each with its own anchor
        // and size.
        for (int i = 1; i < copies.Count; i++)
        {
            var copy = copies[i];
            var memberDef = PartCatalog.Resolve(copy);
            var (plotX, plotY) = AnchorOf(copy, memberDef);
            var (memberFw, memberFh) = FreeMetresOf(copy, memberDef);
            // Ghost members draw without taper, skin, deploy or cabin light, tinted when the
            // placement collides, and then get their connection edges.
            DrawPart(plotX, plotY, memberDef, copy.Rotation, fill, null, copy.Mirrored, null, 0, 0,
                null, null, memberFw, memberFh, rasterKey: null, solidGrain: false, collisionTint: collides);
            DrawConnectionEdges(plotX, plotY, memberDef, copy.Rotation, copy.Mirrored, ConnectionEdgePixels,
                null, null, memberFw, memberFh);
        }
    }

    // Taper of one part from the resolved tables; null without a part or a table entry.
    static TankTaper PreviewTaperFor(GridPart part, PartDef def,
        IReadOnlyDictionary<string, TankTaper> tankTapers,
        IReadOnlyDictionary<string, TankTaper> fairingTapers)
    {
        if (part == null) return null;
        // Fairings read the fairing table; every other category reads the tank table.
        var tapers = def.Category == PartCategory.Fairing ? fairingTapers : tankTapers;
        return tapers.TryGetValue(part.InstanceId, out var taper) ? taper : null;
    }

    void DrawPhysicsOverlays(GridBlueprint bp, float pxPerCell, float cx, float cy)
    {
        // Nothing is drawn in snapshots, for an empty blueprint, or when all four overlay toggles
        // are off.
        if (SnapshotMode || bp.Parts.Count == 0) return;
        bool colliders = BuilderController.ShowCollidersOverlayEnabled;
        bool centreOfMass = BuilderController.ShowCentreOfMassOverlayEnabled;
        bool aeroCentre = BuilderController.ShowAeroCentreOverlayEnabled;
        bool thrustCentre = BuilderController.ShowThrustCentreOverlayEnabled;
        if (!colliders && !centreOfMass && !aeroCentre && !thrustCentre) return;

        float metresPerCell = (float)CellMetresD;
        // Example: 20 px per cell with 0.5 m cells gives 40 px per metre.
        float pxPerMetre = pxPerCell / metresPerCell;
        // Screen position of the metre origin; metre Y is subtracted in MetresToScreen because
        // screen Y grows downward.
        var originPx = new Vec2(cx - _panCells.X * pxPerCell, cy + _panCells.Y * pxPerCell);
        bool framed = bp.HasFrames;
        // toActive maps craft coordinates into the active frame, and bodyPose adds the overlay
        // body grid's pose before that mapping.
        var toActive = framed ? bp.PoseOfFrame(ActiveFrame).Inverse() : FramePose.Identity;
        var bodyPose = framed ? toActive.After(OverlayBodyGrid(bp)) : FramePose.Identity;

        Vector2 MetresToScreen(double mx, double my) =>
            new((float)(originPx.X + mx * pxPerMetre), (float)(originPx.Y - my * pxPerMetre));

        Vector2 BodyToScreen(double mx, double my)
        {
            if (!framed) return MetresToScreen(mx, my);
            var p = bodyPose.Apply(new Vec2(mx, my));
            return MetresToScreen(p.X, p.Y);
        }

        // Drag offsets are added after the frame transform, so they act in active-frame metres.
        Vector2 CraftToScreen(double mx, double my, double dragMx, double dragMy)
        {
            if (!framed) return MetresToScreen(mx + dragMx, my + dragMy);
            var p = toActive.Apply(new Vec2(mx, my));
            return MetresToScreen(p.X + dragMx, p.Y + dragMy);
        }

        if (colliders)
        {
            RefreshColliderOverlay(bp);
            if (_colliderOverlayPolys.Count > 0)
            {
                // Scales metres to pixels, flips Y and moves to the origin; for framed blueprints
                // the body pose's rotation and offset are applied first.
                var metresXf = new Transform2D(new Vector2(pxPerMetre, 0f), new Vector2(0f, -pxPerMetre),
                    new Vector2((float)originPx.X, (float)originPx.Y));
                _drawTarget.DrawSetTransformMatrix(framed
                    ? metresXf * new Transform2D(
                        new Vector2((float)bodyPose.Cos, -(float)bodyPose.Sin),
                        new Vector2((float)bodyPose.Sin, (float)bodyPose.Cos),
                        new Vector2((float)bodyPose.OffsetX, (float)bodyPose.OffsetY))
                    : metresXf);
                // Divided by the scale so the stroke stays 2 px wide on screen.
                float lineWidth = 2f / pxPerMetre;
                for (int i = 0; i < _colliderOverlayPolys.Count; i++)
                    _drawTarget.DrawPolyline(_colliderOverlayPolys[i], ColliderOverlayGreen, lineWidth);
                // Reset so later overlays draw in plain screen pixels.
                _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
            }
        }

        // The direction is taken from the screen point one metre ahead along the thrust line.
        if (thrustCentre && BlueprintThrustCentre.Of(bp) is { } tv)
            DrawThrustCentre(bp, tv, BodyToScreen(tv.X, tv.Y),
                BodyToScreen(tv.X + tv.DirX, tv.Y + tv.DirY), pxPerMetre);

        if (aeroCentre)
        {
            RefreshAeroCentre(bp);
            if (_aeroCentre is { } aero)
            {
                var at = BodyToScreen(aero.Item1, aero.Item2);
                _drawTarget.DrawCircle(at, AppTheme.S(9f), AppTheme.WithA(Colors.White, PistonGhostAlpha), false, AppTheme.S(4.5f), true);
                _drawTarget.DrawCircle(at, AppTheme.S(9f), (Color)AeroCentreMarker, false, AppTheme.S(2.5f), true);
                _drawTarget.DrawCircle(at, AppTheme.S(2.2f), (Color)AeroCentreMarker, true, -1f, true);
            }
        }

        if (centreOfMass)
        {
            var phys = GridBlueprintPhysics.Of(bp);
            // Without positive total mass the centre of mass is skipped.
            if (phys.TotalMass > 0)
            {
                var com = BodyToScreen(phys.CentreOfMass.Item1, phys.CentreOfMass.Item2);
                _drawTarget.DrawCircle(com, AppTheme.S(7f), Colors.White, true, -1f, true);
                _drawTarget.DrawCircle(com, AppTheme.S(5.2f), (Color)CentreOfMassMarker, true, -1f, true);
            }
        }

        // Smaller markers for the current selection, shifted by any drag in progress.
        if ((centreOfMass || aeroCentre) && Builder.SelectedInstanceIds.Count > 0)
        {
            RefreshSelectionOverlay(bp);
            string selectedId = Builder.SelectedInstanceId;
            // The drag offset of the primary selection, in cells, is converted to metres and
            // applied to both selection markers.
            var (dragCellsX, dragCellsY) = selectedId == null ? (0L, 0L) : PartDragOffset(selectedId);
            float dragX = dragCellsX * metresPerCell;
            float dragY = dragCellsY * metresPerCell;
            if (aeroCentre && _selectionOverlayAeroCentre is { } selAero)
            {
                // Framed blueprints map the selection's aero centre through its own grid pose
                // first; the selection's centre of mass is passed on unchanged.
                var grid = framed
                    ? _selectionOverlayAeroGrid.Apply(new Vec2(selAero.Item1, selAero.Item2))
                    : new Vec2(selAero.Item1, selAero.Item2);
                var at = CraftToScreen(grid.X, grid.Y, dragX, dragY);
                _drawTarget.DrawCircle(at, AppTheme.S(6f), AppTheme.WithA(Colors.White, PistonGhostAlpha), false, AppTheme.S(3.2f), true);
                _drawTarget.DrawCircle(at, AppTheme.S(6f), (Color)AeroCentreMarker, false, AppTheme.S(1.8f), true);
            }
            if (centreOfMass && _selectionOverlayCom is { } selCom)
            {
                var at = CraftToScreen(selCom.Item1, selCom.Item2, dragX, dragY);
                _drawTarget.DrawCircle(at, AppTheme.S(3.8f), Colors.White, true, -1f, true);
                _drawTarget.DrawCircle(at, AppTheme.S(2.6f), (Color)CentreOfMassMarker, true, -1f, true);
            }
        }
    }

    void DrawThrustCentre(GridBlueprint bp, BlueprintThrustCentre.ThrustLine tv,
        Vector2 at, Vector2 aheadOneMetre, float pxPerMetre)
    {
        // A zero screen-length direction would give no unit vector, so nothing is drawn.
        var dir = aheadOneMetre - at;
        float length = dir.Length();
        if (length <= 0) return;
        var unit = dir / length;
        var normal = new Vector2(-unit.Y, unit.X);
        float reticleRadius = AppTheme.S(8f);

        var phys = GridBlueprintPhysics.Of(bp);
        // Diagonal of the assembly's physics bounds in pixels, so the dashed line spans at least
        // the whole rocket.
        float assemblyBound = (float)(Math.Sqrt(phys.Width * phys.Width + phys.Height * phys.Height) * pxPerMetre);

        var reticle = AppTheme.WithA(Colors.White, PistonGhostAlpha);
        var tipStart = at + unit * (reticleRadius + AppTheme.S(12f));
        // The dash runs from the arrow tip to the assembly bound, but never ends closer than 24
        // scaled px past the reticle edge.
        var tipEnd = at + unit * Math.Max(assemblyBound, reticleRadius + AppTheme.S(24f));
        _drawTarget.DrawDashedLine(tipStart, tipEnd, AppTheme.WithA(Colors.White, 0.55f), AppTheme.S(3.5f), AppTheme.S(7f));
        _drawTarget.DrawDashedLine(tipStart, tipEnd, ThrustCentreMarker, AppTheme.S(1.6f), AppTheme.S(7f));

        // Arrow head just outside the reticle, pointing along the thrust, with a white halo.
        var arrowTail = at + unit * (reticleRadius + AppTheme.S(1f));
        var arrowTip = at + unit * (reticleRadius + AppTheme.S(12f));
        var halfWidth = normal * AppTheme.S(6f);
        float halo = AppTheme.S(1.6f);
        // The halo triangle is pushed out beyond the arrow on every side and drawn first so the
        // coloured arrow sits inside it.
        _thrustArrowHalo[0] = arrowTip + unit * (halo * 1.8f);
        _thrustArrowHalo[1] = arrowTail - unit * halo + halfWidth + normal * halo * 1.4f;
        _thrustArrowHalo[2] = arrowTail - unit * halo - halfWidth - normal * halo * 1.4f;
        _thrustArrow[0] = arrowTip;
        _thrustArrow[1] = arrowTail + halfWidth;
        _thrustArrow[2] = arrowTail - halfWidth;
        _drawTarget.DrawColoredPolygon(_thrustArrowHalo, reticle);
        _drawTarget.DrawColoredPolygon(_thrustArrow, ThrustCentreMarker);

        // White halo ring, then coloured ring, then a filled centre dot, in that order so each
        // layer shows over the last.
        _drawTarget.DrawCircle(at, reticleRadius, reticle, false, AppTheme.S(4.5f), true);
        _drawTarget.DrawCircle(at, reticleRadius, ThrustCentreMarker, false, AppTheme.S(2.5f), true);
        _drawTarget.DrawCircle(at, AppTheme.S(2.2f), ThrustCentreMarker, true, -1f, true);
    }
}
