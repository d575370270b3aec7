/*
 * Draws part selection outlines and face edges on the grid canvas, maps between cell and screen
 * coordinates, picks the top-most part under a screen point, and routes pointer input from an
 * embedded 3-D view into GuiInput. Outlines are drawn either under a temporary Transform2D on
 * _drawTarget, which is reset to Identity afterwards, or, for parts HugePartRaster flags, through
 * a PartScreenBasis that maps part-local metres to pixels in doubles and clips each segment before
 * DrawLine. Every cell/screen conversion uses the same view state: Size, BasePxPerCell * _zoom and
 * _panCells, with cell y pointing up and screen y pointing down. The external-input handlers keep
 * press state in _externalMouseHeld, _externalRightHeld and _externalTouch, so a press claimed by
 * the draft also receives its drags and release.
 */
#pragma warning disable
using Godot;
using GarleZa.Community;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Node = Godot.Node;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
{
    /// <summary>
    /// Outlines one part in the tint or accent colour. A warped part (HasWarp on its corner
    /// offsets) or a part with no hull falls back to DrawPartOutline. Otherwise the hull segments,
    /// given in part-local units, are stretched by the free size, mirrored if needed, and rotated
    /// about the footprint centre.
    /// </summary>
    private void DrawSelectionOutline(double gx, double gy,
        PartDef def, int rotation, bool mirrored,
        double? freeWidthMetres, double? freeHeightMetres, double freeAngleDeg,
        IReadOnlyList<double> cornerOffsets, Color? tint = null)
    {
        Color ring = tint ?? (Color)AppTheme.Accent;
        var hull = PartWarp.HasWarp(cornerOffsets)
            ? null
            : PartHullOutline.Of(def);
        if (hull == null) { DrawPartOutline(gx, gy, def, rotation, ring, 2.5f,
                                freeWidthMetres: freeWidthMetres,
                                freeHeightMetres: freeHeightMetres,
                                freeAngleDeg: freeAngleDeg,
                                mirrored: mirrored, cornerOffsets: cornerOffsets); return; }
        // The footprint in cells comes from the free size or the catalog cell count, and it sizes
        // the rect whose centre is the pivot for rotation.
        long wc = BuilderController.FootprintCells(null, freeWidthMetres, BuilderController.WidthCells(def));
        long hc = BuilderController.FootprintCells(null, freeHeightMetres, BuilderController.HeightCells(def));
        Rect2 rect = CellRect(gx, gy, def, rotation, wc, hc);
        // Hull coordinates are multiplied by sc to get pixels, so sc is the pixel length of one
        // hull unit at the current zoom.
        float sc = BasePxPerCell * _zoom / IssueFrameMarginFraction;
        // Quarter turns plus the free angle, in radians: rotation 1 with 30° gives π/2 + π/6 =
        // 2π/3.
        float theta = rotation * Mathf.Pi * 0.5f
                      + (float)(freeAngleDeg * Math.PI / 180.0);
        float c = (float)Math.Cos(theta);
        float s = (float)Math.Sin(theta);
        // Rotates and scales about the rect centre, so the hull can be drawn below in its own
        // units.
        _drawTarget.DrawSetTransformMatrix(new Transform2D(
            new Vector2(c * sc, s * sc), new Vector2(-s * sc, c * sc), rect.GetCenter()));
        // Stretch factor is free width over catalog width, e.g. 3 m free on a 2 m part gives 1.5.
        // It stays 1 when there is no free width or the catalog width is zero, which avoids
        // dividing by zero.
        float scaleX = def.Width  > 0 && freeWidthMetres.HasValue
            ? (float)(freeWidthMetres.GetValueOrDefault()  / def.Width)  : 1f;
        float scaleY = def.Height > 0 && freeHeightMetres.HasValue
            ? (float)(freeHeightMetres.GetValueOrDefault() / def.Height) : 1f;
        // Mirroring negates only x; scaleY is never negative.
        if (mirrored) scaleX = -scaleX;
        // Math.Abs is applied because mirroring can make scaleX negative, while the size test
        // needs a length.
        if (HugePartRaster.Needed(def.Width * Math.Abs(scaleX),
                def.Height * scaleY, sc))
        {
            // The exact path does all the mapping itself in doubles, so the float transform must
            // not apply.
            _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);   // screen px — move, never scale
            // The centre is recomputed in doubles rather than taken from the float Rect2.
            var (hcX, hcY) = CellRectCentre(gx, gy, rotation, wc, hc);
            var basis = ExactOutlineBasis(hcX, hcY, theta, sc);
            double ex = def.Width > 0 && freeWidthMetres.HasValue
                ? freeWidthMetres.Value / def.Width : 1d;
            double ey = def.Height > 0 && freeHeightMetres.HasValue
                ? freeHeightMetres.Value / def.Height : 1d;
            if (mirrored) ex = -ex;
            // Hull points are +y-up, pixels +y-down.
            for (int i = 0; i < hull.Count; i++)
                DrawExactSegment(basis,
                    hull[i].From.X * ex, -hull[i].From.Y * ey,
                    hull[i].To.X   * ex, -hull[i].To.Y   * ey, ring, 2.5f);
            // Returns early; the transform was already reset to Identity above.
            return;
        }
        // The stroke width is given in hull units so that it comes out at 2.5 px after scaling by
        // sc.
        float w = 2.5f / sc;
        for (int i = 0; i < hull.Count; i++)
        {
            Vec2D a = hull[i].From, b = hull[i].To;
            // y is negated because hull points are y-up and the canvas is y-down.
            _drawTarget.DrawLine(new Vector2((float)a.X * scaleX, -(float)a.Y * scaleY),
                     new Vector2((float)b.X * scaleX, -(float)b.Y * scaleY),
                     ring, w, false);
        }
        // Restores Identity so later draws on _drawTarget are not rotated or scaled.
        _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Draws a part's attach faces in AttachEdgeColour (or the tint) with taper included, using the
    /// same size, angle and warp inputs as the outline.
    /// </summary>
    private void DrawConnectionEdges(double gx, double gy, PartDef def,
        int rotation, bool mirrored, float width,
        int? wCells = null, int? hCells = null,
        double? freeWidthMetres = null, double? freeHeightMetres = null,
        double freeAngleDeg = 0d, IReadOnlyList<double> cornerOffsets = null,
        Color? tint = null)
    {
        // Parts that are not side-mount-only show every face. Side-mount-only parts show only
        // the faces that join something: every face but an inert one.
        PartFaces detected = VesselPartitioner.IsSideMountOnly(def) ? PartFaces.None : PartFaces.All;
        // Local directions run 0 to 3 and each maps to one PartFaces flag through OfLocalDir.
        if (VesselPartitioner.IsSideMountOnly(def))
            for (int d = 0; d < 4; d++)
            {
                var shape = VesselPartitioner.EffectiveLocalFace(def, d);
                if (shape != FaceKind.Inert)
                    detected |= PartFacesExtensions.OfLocalDir(d);
            }
        DrawLocalFaceEdges(gx, gy, def, rotation, mirrored, width, detected,
            tint ?? (Color)AttachEdgeColour, wCells, hCells, freeWidthMetres,
            freeHeightMetres, freeAngleDeg, includeTaper: true,
            cornerOffsets: cornerOffsets);
    }

    /// <summary>
    /// Marks the faces of each visible part that records disconnected faces. The stroke is half a
    /// cell in pixels, clamped to 1–3 px: at 4 px per cell it is 2 px, and at 20 px per cell it is
    /// 3 px.
    /// </summary>
    private void DrawDisconnectedEdges(GridBlueprint bp)
    {
        float width = Mathf.Clamp(BasePxPerCell * _zoom * 0.5f, 1f, 3f);
        foreach (var p in bp.Parts)
        {
            if (p.DisconnectedFaces == PartFaces.None
                || PartHidden(p)) continue;
            var def = PartCatalog.Resolve(p);
            // Parts whose catalog entry cannot be resolved are skipped.
            if (def == null) continue;
            var (pgx, pgy) = PartAnchor(p, def);
            var (fw, fh) = FreeMetresOf(p, def);
            // Each part's frame is set before drawing so its edges follow that frame's transform,
            // and ClearFrame after the loop drops the last one.
            SetFrame(p);
            DrawLocalFaceEdges(pgx, pgy, def, p.Rotation, p.Mirrored, width,
                p.DisconnectedFaces, (Color)DisconnectedEdgeColour,
                freeWidthMetres: fw, freeHeightMetres: fh,
                freeAngleDeg: p.FreeAngleDeg);
        }
        ClearFrame();
    }

    /// <summary>Part-local → screen-pixel basis: the part's rotation and scale
    /// about its centre, followed by the active frame's transform when framed.</summary>
    private PartScreenBasis ExactOutlineBasis(double centreX, double centreY,
        double theta, double scale)
    {
        // Rotation by theta scaled to pixels, translated to the centre; when framed, the frame
        // transform is applied after it.
        double c = Math.Cos(theta), s = Math.Sin(theta);
        var basis = new PartScreenBasis(c * scale, s * scale, -s * scale, c * scale,
            centreX, centreY);
        return !_framed ? basis : basis.Then(_frameXf);
    }

    /// <summary>A part hull rectangle, inset by half the stroke width; nothing
    /// is drawn when the inset swallows it.</summary>
    private void DrawExactRectOutline(in PartScreenBasis basis, double w, double h,
        Color colour, float widthPx)
    {
        // Half the stroke is converted to metres so the stroke lies inside the hull. For example,
        // 2 px at 10 px per metre gives an inset of 0.1 m.
        double inset = widthPx * 0.5 / basis.PixelsPerMetre;
        double hw = w * 0.5 - inset, hh = h * 0.5 - inset;
        // If the inset eats the whole width or height, nothing is drawn.
        if (hw <= 0 || hh <= 0) return;
        // Each side is extended by the inset at both ends so the thick strokes overlap and fill
        // the corners.
        DrawExactSegment(basis, -hw - inset, -hh, hw + inset, -hh, colour, widthPx);  // bottom
        DrawExactSegment(basis, hw, -hh - inset, hw, hh + inset, colour, widthPx);    // right
        DrawExactSegment(basis, hw + inset, hh, -hw - inset, hh, colour, widthPx);    // top
        DrawExactSegment(basis, -hw, hh + inset, -hw, -hh - inset, colour, widthPx);  // left
    }

    /// <summary>Strokes the chosen local faces, limited to the attach reach's
    /// stretches when there are any. Mirrored parts flip the local x axis.</summary>
    private void DrawExactFaceEdges(in PartScreenBasis basis, double w, double h, bool mirrored,
        PartFaces faces, PartAttachReach reach, Color colour, float widthPx)
    {
        double hw = w * 0.5, hh = h * 0.5;
        // Half the stroke in metres; each face is moved inward by this much so the stroke stays
        // inside the part.
        double half = widthPx * 0.5 / basis.PixelsPerMetre;
        // m flips local x for mirrored parts after the inward offset has been added.
        double m = mirrored ? -1d : 1d;
        for (int dir = 0; dir < 4; dir++)
        {
            // Faces are 0 bottom, 1 right, 2 top and 3 left. Each entry gives the face's endpoints
            // from a to b and an inward offset of half the stroke.
            if (!faces.HasLocalDir(dir)) continue;
            (double ax, double ay, double bx, double by, double nx, double ny)
                = dir switch
                {
                    0 => (-hw, -hh, hw, -hh, 0d, half),
                    1 => (hw, hh, hw, -hh, -half, 0d),
                    2 => (-hw, hh, hw, hh, 0d, -half),
                    _ => (-hw, hh, -hw, -hh, half, 0d),
                };
            // The offset is added before mirroring, so on a mirrored part it still points inward.
            ax = ax * m + nx * m; bx = bx * m + nx * m;
            ay += ny; by += ny;
            // Stretches are (t0, t1) fractions along a→b. With no reach or no stretches the whole
            // face is drawn. On a 4 m face, (0.25, 0.75) draws the middle 2 m.
            var stretches = reach?.StretchesOf(dir);
            if (stretches == null)
                DrawExactSegment(basis, ax, ay, bx, by, colour, widthPx);
            else
                for (int i = 0; i < stretches.Length; i++)
                {
                    double t0 = stretches[i].Item1, t1 = stretches[i].Item2;
                    DrawExactSegment(basis,
                        ax + (bx - ax) * t0, ay + (by - ay) * t0,
                        ax + (bx - ax) * t1, ay + (by - ay) * t1, colour, widthPx);
                }
        }
    }

    /// <summary>One part-space segment, clipped to a margin around the surface
    /// before it reaches [Control.DrawLine].</summary>
    private void DrawExactSegment(in PartScreenBasis basis, double ax, double ay,
        double bx, double by, Color colour, float widthPx)
    {
        (double x0, double y0) = basis.Apply(ax, ay);
        (double x1, double y1) = basis.Apply(bx, by);
        // The box reaches one surface size plus the stroke beyond each edge. This keeps endpoints
        // near the view, so the float conversion for DrawLine stays small while the visible part
        // of the line is unchanged.
        Vector2 size = Size;
        float margin = Mathf.Max(size.X, size.Y) + widthPx;
        if (!ClipSegment(ref x0, ref y0, ref x1, ref y1,
                -margin, -margin, size.X + margin, size.Y + margin)) return;
        _drawTarget.DrawLine(new Vector2((float)x0, (float)y0), new Vector2((float)x1, (float)y1),
            colour, widthPx, false);
    }

    /// <summary>Liang–Barsky clip of a segment against an explicit box.</summary>
    private static bool ClipSegment(ref double x0, ref double y0, ref double x1, ref double y1,
        double minX, double minY, double maxX, double maxY)
    {
        // t0 and t1 bound the kept part of the segment, starting as the whole segment [0, 1]. Each
        // ClipEdge call handles one side of the box and may narrow them; false rejects the
        // segment.
        double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
        if (!ClipEdge(-dx, x0 - minX, ref t0, ref t1)) return false;
        if (!ClipEdge(dx, maxX - x0, ref t0, ref t1)) return false;
        if (!ClipEdge(-dy, y0 - minY, ref t0, ref t1)) return false;
        if (!ClipEdge(dy, maxY - y0, ref t0, ref t1)) return false;
        // The start point is saved because x0 and y0 are overwritten before the end point is
        // computed from them.
        double sx = x0, sy = y0;
        x0 = sx + t0 * dx; y0 = sy + t0 * dy;
        x1 = sx + t1 * dx; y1 = sy + t1 * dy;
        return true;
    }

    /// <summary>
    /// Screen rect of a part's cell footprint. An odd rotation swaps width and height, so a 2×3
    /// part at rotation 1 covers 3×2 cells.
    /// </summary>
    private Rect2 CellRect(double gx, double gy, PartDef def, int rotation,
        long? wCells = null, long? hCells = null)
    {
        Vector2 size = Size;
        float px = BasePxPerCell * _zoom;
        float hx = size.X * 0.5f, hy = size.Y * 0.5f;
        long w = wCells ?? BuilderController.WidthCells(def);
        long h = hCells ?? BuilderController.HeightCells(def);
        long swapW, swapH;
        if ((rotation & 1) != 0) { swapW = h; swapH = w; } else { swapW = w; swapH = h; }
        double x = hx + (gx - _panCells.X) * px;
        // Cell y points up, so the rect's top edge is at gy + swapH. With a 600 px-high view, 10
        // px per cell, zero pan, gy = 2 and swapH = 3, y = 300 − 50 = 250.
        double y = hy - (gy + swapH - _panCells.Y) * px;
        return new Rect2((float)x, (float)y, swapW * px, swapH * px);
    }

    /// <summary>
    /// Same mapping as CellRect, but it returns the rect's centre in doubles for the exact drawing
    /// path.
    /// </summary>
    private (double X, double Y) CellRectCentre(double gx, double gy, int rotation, long wCells, long hCells)
    {
        Vector2 size = Size;
        double pxCell = BasePxPerCell * _zoom;
        long swapW, swapH;
        if ((rotation & 1) != 0) { swapW = hCells; swapH = wCells; }
        else { swapW = wCells; swapH = hCells; }
        return (size.X * 0.5 + (gx + swapW * 0.5 - _panCells.X) * pxCell,
                size.Y * 0.5 - (gy + swapH * 0.5 - _panCells.Y) * pxCell);
    }

    /// <summary>
    /// Returns a new array of the same length with each offset multiplied by scale; an empty list
    /// gives an empty array.
    /// </summary>
    private static double[] ScaledOffsets(IReadOnlyList<double> offsets, double scale)
    {
        var scaled = new double[offsets.Count];
        for (int i = 0; i < scaled.Length; i++)
            scaled[i] = offsets[i] * scale;
        return scaled;
    }

    // ── snapshot lock ──────────────────────────────────────────────

    private bool PartHidden(GridPart part)
        => !SnapshotMode && Builder.IsPartHidden(part);

    /// <summary>
    /// In snapshot mode the stored effective opacity is used. Otherwise the builder's per-part
    /// opacity is multiplied by the editing opacity.
    /// </summary>
    private float PartOpacity(GridPart part)
        => SnapshotMode
            ? (float)part.EffectiveOpacity
            : Builder.PartOpacity(part) * BlueprintPartPainter.EditingOpacity(part);

    /// <summary>Top-most part under the screen pos.</summary>
    private GridPart PickPartAtScreen(Vector2 screenPos, bool touch = false, bool cycleBelow = false,
        bool exact = false, bool staging = false)
    {
        // scale converts part-local metres to screen pixels, the same way sc does in
        // DrawSelectionOutline.
        float sc = IssueFrameMarginFraction;
        float scale = BasePxPerCell * _zoom / sc;
        // A non-positive scale would break the divisions below, so no part is picked.
        if (scale <= 0f) return null;
        float maxPx = AppTheme.S(MaxZoom);
        // Hit tolerance in metres: none for exact picks, half of the scaled MaxZoom for touch, and
        // 3 px for the mouse.
        double tol = exact ? 0d : (touch ? maxPx * 0.5f : 3f) / scale;
        // Touch may give small parts a larger target; bayEligible below decides which parts
        // qualify.
        bool eligible = touch && BuilderController.MobilePartTouchTargetsEnabled;
        var pickShapes = PartPickShapes.Instance;
        var acc = new PartPickAccumulator();
        List<GridPart> below = null;
        List<GridPart> aboveStaged = null;
        var entries = PartPickIndex.For(Builder.Blueprint).Entries;
        bool hasFrames = Builder.Blueprint.HasFrames;
        string activeFrame = ActiveFrame;
        // Entries are walked from the end, so later, top-most entries are offered first.
        for (int r = entries.Count - 1; r >= 0; r--)
        {
            var entry = entries[r];
            var p = entry.Part;
            if (PartHidden(p)) continue;
            PartDef def = entry.Def;
            Rect2 rect = PartDrawRect(p, def);
            float cx = rect.Position.X + rect.Size.X * 0.5f, cyA = rect.Position.Y + rect.Size.Y * 0.5f;
            // Parts outside the active frame pick through their frame's transform.
            var local = hasFrames && p.FrameId != activeFrame
                ? FrameXfOf(p.FrameId).AffineInverse() * screenPos
                : screenPos;
            // Skip any part whose reach (+ tol) cannot contain the point.
            double reachPx = (entry.ReachMetres + sc + tol) * scale;
            // Distances are compared squared, so no square root is needed for this quick
            // rejection.
            float dx = local.X - cx, dy = local.Y - cyA;
            if (dx * dx + dy * dy > reachPx * reachPx) continue;
            double a = p.Rotation * Math.PI * 0.5 + p.FreeAngleDeg * Math.PI / 180.0;
            double co = Math.Cos(a), si = Math.Sin(a);
            double ex = local.X - cx, ey = local.Y - cyA;
            // Rotates the offset by the negative part angle and divides by scale, giving the point
            // in part-local metres. Pixel y-down is kept here, matching the negated hull y used
            // when drawing.
            double lx = (co * ex + si * ey) / scale;
            double ly = (-si * ex + co * ey) / scale;
            // Mirrored parts are hit-tested in unmirrored local space by flipping x.
            if (p.Mirrored) lx = -lx;
            double deploy = 0d;
            // The live deploy fraction is used when one is tracked; otherwise the part counts as
            // fully deployed only if it was deployed at spawn.
            if (def.Deploy != null && !_deployFractions.TryGetValue(p.InstanceId, out deploy))
                deploy = p.DeployedAtSpawn ? 1d : 0d;
            double d = PartVisualHit.Distance(
                def, p, new Vec2D(lx, ly), deploy, pickShapes, tol,
                Builder.Blueprint,
                def.Crew is { OpenSeat: true }
                    && Core.Sim.CrewSeats.EffectiveLaunchCount(def, p) > 0,
                CrewSpecies.ForSeat(p.CrewSpeciesCodes, 0) == "alien");
            // Positive infinity from Distance means the point misses this part.
            if (double.IsPositiveInfinity(d)) continue;
            bool picksLast = staging ? PartRenderOrder.PicksLastForStaging(def, p)
                                     : PartRenderOrder.PicksLast(def, p);
            bool bayEligible = false;
            if (eligible && (!staging || StageOps.IsStageable(def)))
            {
                var (ew, eh) = PartOrientation.EffectiveMetres(def, p);
                // On touch, a part qualifies for the enlarged target only if its larger on-screen
                // side is under maxPx.
                bayEligible = Math.Max(ew, eh) * scale < maxPx;
            }
            acc.Offer(p, d, picksLast, bayEligible);
            // Only direct hits (distance 0) are collected for Alt-click cycling, kept in two
            // groups according to whether the part picks last.
            if (cycleBelow && d == 0)
            {
                if (picksLast) (aboveStaged ??= new()).Add(p);
                else (below ??= new()).Add(p);
            }
        }
        // Alt+click: cycle through the parts stacked under the point, moving
        // on from the current selection and wrapping around.
        if (cycleBelow)
        {
            var selected = Builder.SelectedInstanceId;
            if (selected != null
                && (below != null || aboveStaged != null))
            {
                // The below list is reused as ranked, and the picks-last parts are appended after
                // it. If the selection is not in ranked, the accumulator's result is used instead.
                var ranked = below ?? new List<GridPart>();
                if (aboveStaged != null) ranked.AddRange(aboveStaged);
                for (int i = 0; i < ranked.Count; i++)
                    if (ranked[i].InstanceId == selected)
                        return ranked[(i + 1) % ranked.Count];
            }
        }
        // Outside staging, the accumulator's DirectShellResult is used, with half the tolerance
        // for touch; staging uses the plain Result.
        if (!staging)
            return acc.DirectShellResult(touch ? tol * 0.5 : 0d);
        return acc.Result;
    }

    /// <summary>A decal drawn over the grid, in screen pixels.</summary>
    private Rect2 DecalRect(long gx, long gy, long w, long h)
    {
        // Same cell-to-pixel mapping as CellRect but with no rotation swap; the top edge is at gy
        // + h because cell y points up.
        Vector2 size = Size;
        float px = BasePxPerCell * _zoom;
        float hx = size.X * 0.5f, hy = size.Y * 0.5f;
        double x = hx + (gx - _panCells.X) * px;
        double y = hy - ((double)gy + h - _panCells.Y) * px;
        return new Rect2((float)x, (float)y, w * px, h * px);
    }

    /// <summary>Screen → cell coordinates. The view centre is an arbitrary
    /// rational (sub-cell pan), so only the truncation is integer.</summary>
    private (long X, long Y) ScreenToCell(Vector2 pos)
    {
        // Both axes are floored from the continuous cell position, so −0.5 gives −1 and not 0.
        var c = ScreenToCellD(pos);
        return (SaturatingFloor(c.X), SaturatingFloor(c.Y));
    }

    /// <summary>
    /// The value is clamped to the int range before the cast, so a far-off pan or zoom cannot
    /// overflow the conversion.
    /// </summary>
    private static int SaturatingFloor(double v) =>
        (int)Math.Clamp(Math.Floor(v), int.MinValue, int.MaxValue);

    private Vector2 CellPointToScreen(Vector2 cell) => CellPointToScreen(cell.X, cell.Y);

    /// <summary>
    /// Inverse of ScreenToCellD: the pan cell lands at the view centre, and cell y grows upward on
    /// screen.
    /// </summary>
    private Vector2 CellPointToScreen(double cellX, double cellY)
    {
        var size = Size;
        float px = BasePxPerCell * _zoom;
        return new Vector2((float)(size.X * 0.5 + (cellX - _panCells.X) * px),
                           (float)(size.Y * 0.5 - (cellY - _panCells.Y) * px));
    }

    /// <summary>Screen → continuous cell coordinates (the same view
    /// transform), for placement of free-size decals.</summary>
    private Vec2D ScreenToCellD(Vector2 pos)
    {
        // Offset from the view centre in pixels, divided by pixels per cell, plus the pan. The
        // screen y difference is reversed because cell y points up.
        var size = Size;
        double px = BasePxPerCell * _zoom;
        return new Vec2D((pos.X - size.X * 0.5) / px + _panCells.X,
                         (size.Y * 0.5 - pos.Y) / px + _panCells.Y);
    }

    private Vec2D ScreenToCellF(Vector2 pos) => ScreenToCellD(pos);

    private static Vector2 F(Vec2D v) => new((float)v.X, (float)v.Y);

    // ── embedded 3-D map: 2-D drafting projected into Godot 3-D ──────

    /// <summary>True while a designer press/drag should keep owning the viewport
    /// (vs orbiting it) — tracked straight off the host's mouse/touch stream.</summary>
    internal bool ExternalPointerHeld
        => _externalMouseHeld || _externalRightHeld || _externalTouch >= 0 || IsDraggingPalettePart;

    /// <summary>
    /// Polls the real button state so a release that never reaches this control still ends the held
    /// press. A synthetic release event at the current mouse position is sent through GuiInput.
    /// </summary>
    private void StepExternalWorldPointer()
    {
        if (_externalMouseHeld && !Godot.Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _externalMouseHeld = false;
            var release = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false };
            release.Position = _host.GetLocalMousePosition();
            GuiInput(release);
        }
        if (_externalRightHeld && !Godot.Input.IsMouseButtonPressed(MouseButton.Right))
        {
            _externalRightHeld = false;
            Vector2 pos = _host.GetLocalMousePosition();
            // Embedded craft under the right-drag box are added before the release is processed,
            // while the lasso state is still set.
            IncludeCraftUnderBox(pos);
            var release = new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false };
            release.Position = pos;
            GuiInput(release);
        }
    }

    /// <summary>
    /// Acts only on a right-button lasso that has moved. The box corners are converted from
    /// host-local to canvas coordinates.
    /// </summary>
    private void IncludeCraftUnderBox(Vector2 release)
    {
        if (!_lassoing || !_lassoIsRight || !_lassoMoved) return;
        Rect2 box = RectFromPoints(_lassoStart, release);
        Transform2D toCanvas = _host.GetGlobalTransformWithCanvas();
        Vector2 from = toCanvas * box.Position;
        Vector2 to = toCanvas * box.End;
        // Growing a zero-size rect to the other corner gives a valid rect whichever way the box
        // was dragged.
        Builder.IncludeEmbeddedCraftInRect(new Rect2(from, Vector2.Zero).Expand(to));
    }

    internal void SetExternalProjection(Vec2D pan, float pxPerCell)
    {
        // Zoom is taken relative to BasePxPerCell; for example, 32 px per cell with a base of 16
        // gives zoom 2. An unchanged pan and zoom skip the redraw.
        float zoom = pxPerCell / BasePxPerCell;
        if (_panCells.Equals(pan) && _zoom == zoom) return;
        _panCells = pan;
        _zoom = zoom;
        QueuePanRedraw();
    }

    /// <summary>
    /// A press counts for the draft if it hits a part, decal, size arrow, any of the scale or decal
    /// gizmos, or either handle of the turn gizmo within the handle radius.
    /// </summary>
    private bool ExternalDraftHit(Vector2 position, bool touch)
    {
        if (PickPartAtScreen(position, touch) != null
            || HitTestDecalAtScreen(position, touch) != null
            || HitTestSizeArrow(position) != 0
            || HitTestPartSizeGizmo(position, touch) != default
            || HitTestGroupScaleGizmo(position, touch) != default
            || HitTestDecalGroupScaleGizmo(position, touch) != default
            || HitTestDecalGizmo(position, false) != default)
            return true;
        if (!TryTurnGizmo(out _, out Vector2 handleA, out Vector2 handleB)) return false;
        float radius = EditorHandleTargets.Radius(touch);
        return position.DistanceTo(handleB) <= radius || position.DistanceTo(handleA) <= radius;
    }

    /// <summary>Lifts a tool press/drag out of the viewport's mouse/touch stream and
    /// re-emits it on the host — so designing and the 3-D orbit camera never fight over
    /// the same button, and a press the draft doesn't claim still orbits the view.</summary>
    internal bool HandleExternalWorldInput(InputEvent @event)
    {
        // Returns false for events it leaves to the 3-D camera; true means the event went through
        // GuiInput.
        if (!Builder.ExternalWorldView || PointerInput.IsEmulatedMouse(@event)) return false;
        if (@event is not (InputEventMouseButton or InputEventMouseMotion
                or InputEventScreenTouch or InputEventScreenDrag)) return false;
        // Mouse motion with no held button is passed on before any coordinate transform.
        if (@event is InputEventMouseMotion && !_externalMouseHeld && !_externalRightHeld) return false;
        // The event is moved into the host's local space, the same space the hit tests and
        // GuiInput use.
        InputEvent local = @event.XformedBy(_host.GetGlobalTransformWithCanvas().AffineInverse());
        switch (local)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } left:
                if (left.Pressed)
                {
                    // A left press off the draft returns false so it can orbit the camera; a
                    // release with no claimed press is also passed on.
                    if (!ExternalDraftHit(left.Position, false)) return false;
                    _externalMouseHeld = true;
                }
                else if (!_externalMouseHeld) return false;
                GuiInput(local);
                // The held flag is cleared only after GuiInput, so the release is handled as part
                // of the held press.
                if (!left.Pressed) _externalMouseHeld = false;
                return true;
            // Right-button box selection is desktop-only and is refused while a left press is
            // held.
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } right when AppTheme.IsDesktop:
                if (right.Pressed)
                {
                    if (_externalMouseHeld) return false;
                    _externalRightHeld = true;
                }
                else
                {
                    if (!_externalRightHeld) return false;
                    IncludeCraftUnderBox(right.Position);
                }
                GuiInput(local);
                if (!right.Pressed) _externalRightHeld = false;
                return true;
            case InputEventMouseMotion:
                if (!_externalMouseHeld && !_externalRightHeld) return false;
                GuiInput(local);
                return true;
            case InputEventScreenTouch screenTouch:
                if (screenTouch.Pressed)
                {
                    // Only one touch is tracked at a time, and only if it lands on the draft; the
                    // release must come from the same touch index.
                    if (_externalTouch >= 0 || !ExternalDraftHit(screenTouch.Position, true)) return false;
                    _externalTouch = screenTouch.Index;
                }
                else if (screenTouch.Index != _externalTouch) return false;
                GuiInput(local);
                if (!screenTouch.Pressed) _externalTouch = -1;
                return true;
            // Only drags of the tracked touch index are taken.
            case InputEventScreenDrag drag when drag.Index == _externalTouch:
                GuiInput(local);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Anchor used for drawing, including any live drag. A fine drag moves the part itself; a grid
    /// drag adds the cell offset. For precise parts, the offset is converted to metres and added to
    /// the centre.
    /// </summary>
    private (double X, double Y) PartAnchor(GridPart p, PartDef def)
    {
        var drag = _partDragPreview;
        if (drag.FineActive && drag.InstanceIds.Contains(p.InstanceId))
        {
            var (fx, fy) = drag.FineOffsetFor(p.InstanceId);
            return AnchorOf(BuilderFinePlacement.Translate(p, def, fx, fy), def);
        }
        var (ox, oy) = drag.OffsetFor(p.InstanceId);
        if (!p.Precise)
            return (p.GridX + ox, p.GridY + oy);
        var (cx, cy) = PartPlacement.CentreMetres(def, p);
        return AnchorFromCentre(p, def, cx + ox * CellMetresD, cy + oy * CellMetresD);
    }

    /// <summary>
    /// Anchor without any drag: grid parts use their grid cell, and precise parts derive it from
    /// their centre in metres.
    /// </summary>
    private static (double X, double Y) AnchorOf(GridPart p, PartDef def)
    {
        if (!p.Precise)
            return (p.GridX, p.GridY);
        var (cx, cy) = PartPlacement.CentreMetres(def, p);
        return AnchorFromCentre(p, def, cx, cy);
    }
}
