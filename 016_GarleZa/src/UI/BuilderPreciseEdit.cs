using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>Precision editing for parts placed with a true position and a true size.</summary>
internal static class BuilderPreciseEdit
{
    /// <summary>Absolute tolerance in metres for "is this the same position / the same size?".</summary>
    public const double MatchToleranceMetres = 1e-6;

    /// <summary>Quantum onto which a promoted size is snapped, in metres.</summary>
    private const double PromotedSizeQuantumMetres = 2e-6;

    /// <summary>One cell, 0.2 m.</summary>
    private static double Cell => 0.2;

    /// <summary>Whether any part is placed precisely.</summary>
    public static bool AnyPrecise(IReadOnlyList<GridPart> parts)
    {
        for (int i = 0; i < parts.Count; i++) if (parts[i].Precise) return true;
        return false;
    }

    /// <summary>Re-derive <paramref name="part"/>'s placement from its geometry under its current size.
    /// A precise part that no longer needs a precise placement is placed at its own origin, otherwise
    /// it is normalised. A grid part whose size is whole cells stays as it is; any other grid part is
    /// promoted onto the size lattice, keeping its centre.</summary>
    public static GridPart Canonical(GridPart part, PartDef def)
    {
        (double w, double h) = PartPlacement.RotatedMetres(def, part);
        if (part.Precise)
        {
            return BuilderFinePlacement.NeedsPrecise(part.OriginXMetres, part.OriginYMetres, w, h)
                ? PartPlacement.Normalize(part)
                : BuilderFinePlacement.PlaceAt(part, def, part.OriginXMetres, part.OriginYMetres);
        }
        // A grid part already whole cells on both axes is returned as the same instance.
        if (BuilderFinePlacement.IsWholeCells(w) && BuilderFinePlacement.IsWholeCells(h)) return part;
        (double ox, double oy) = BuilderFinePlacement.TrueOrigin(part, def);
        GridPart onLattice = OnPromotedSizeLattice(part);
        (double pw, double ph) = PartPlacement.RotatedMetres(def, onLattice);
        // The origin shifts by half the size change, so the centre stays put. Example: w 0.3000013
        // snaps to pw 0.300002 and ox moves by -0.00000035.
        return BuilderFinePlacement.PlaceAt(onLattice, def, ox + (w - pw) * 0.5, oy + (h - ph) * 0.5);
    }

    /// <summary>Applies <see cref="Canonical(GridPart, PartDef)"/> across a blueprint. Grid parts are
    /// promoted keeping their bonds; decals follow their anchors when a promoted part moved. The
    /// blueprint returns unchanged when no part changed.</summary>
    public static GridBlueprint Canonical(GridBlueprint blueprint)
    {
        var parts = blueprint.Parts;
        List<GridPart>? converged = null;
        // The parts as drawn before a promotion moved them, so decals can follow their anchors.
        List<GridPart>? carried = null;
        for (int i = 0; i < parts.Count; i++)
        {
            GridPart part = parts[i];
            PartDef? def = PartCatalog.Resolve(part);
            // Parts without a catalog entry are left exactly as they are.
            if (def == null) continue;
            GridPart? asDrawn = null;
            GridPart placed = part.Precise
                ? Canonical(part, def)
                : PromoteKeepingBonds(converged ?? parts, i, def, out asDrawn);
            // Relies on an unchanged part coming back as the same instance; any new instance
            // counts as a change.
            if (ReferenceEquals(placed, part)) continue;
            (converged ??= new List<GridPart>(parts))[i] = placed;
            if (asDrawn != null) (carried ??= new List<GridPart>(parts))[i] = asDrawn;
        }
        if (converged == null) return blueprint;
        // Decals follow only when a promotion moved a part and there are decals to move.
        if (carried == null || blueprint.Decals.Count == 0)
            return blueprint.With(parts: converged);
        // Entries no promotion moved take their converged value, so the old layout differs from
        // the new one only where a promoted part moved.
        for (int i = 0; i < carried.Count; i++)
            if (ReferenceEquals(carried[i], parts[i])) carried[i] = converged[i];
        return blueprint.With(parts: converged, decals: DecalTargets.FollowAnchors(
            blueprint.With(parts: carried), converged));
    }

    /// <summary>The part with its width and height snapped onto the promoted size lattice; the part
    /// itself when neither changes.</summary>
    private static GridPart OnPromotedSizeLattice(GridPart part)
    {
        double? w = OnPromotedSizeLattice(part.WidthMetres);
        double? h = OnPromotedSizeLattice(part.HeightMetres);
        // Null sizes compare equal, so a part with no explicit size comes back as the same
        // instance.
        return w == part.WidthMetres && h == part.HeightMetres
            ? part
            : new GridPart(part) { WidthMetres = w, HeightMetres = h };
    }

    /// <summary>One axis of <see cref="OnPromotedSizeLattice(GridPart)"/>: a finite size snaps onto
    /// the quantum; a missing, non-finite or non-positive result leaves the value as it was.</summary>
    private static double? OnPromotedSizeLattice(double? metres)
    {
        // A missing or non-finite size is returned unchanged.
        if (metres is not { } m || !double.IsFinite(m)) return metres;
        double snapped = PartPlacement.Quantize(Math.Round(m / PromotedSizeQuantumMetres) * PromotedSizeQuantumMetres);
        // Sizes under half a quantum round to zero, so the original is kept. Example: 0.0000009 /
        // 2e-6 = 0.45 rounds to 0.
        return snapped > 0 ? snapped : metres;
    }

    /// <summary>Promote a grid part whose size is not whole cells without changing its contacts. The
    /// centred placement is tried first, then the placement aligned to the part's cell origin, then
    /// the remaining combinations of centred, low-, high- and middle-aligned origins. The first
    /// placement whose contact signature matches the original wins. When none does, the refusal is
    /// remembered for the current neighbourhood and the part stays as it is.</summary>
    private static GridPart PromoteKeepingBonds(IReadOnlyList<GridPart> parts, int index, PartDef def, out GridPart? asDrawn)
    {
        asDrawn = null;
        GridPart part = parts[index];
        (double w, double h) = PartPlacement.RotatedMetres(def, part);
        if (BuilderFinePlacement.IsWholeCells(w) && BuilderFinePlacement.IsWholeCells(h)) return part;
        // Called without a list first, so a cached refusal can be checked before the neighbours
        // are collected.
        int nb = OffGridBonds.Neighbourhood(parts, index, def, null);
        // A refusal is reused only while the neighbourhood value is unchanged; any other value
        // retries the promotion.
        if (Refused.TryGetValue(part, out Refusal? refusal) && refusal.Neighbourhood == nb) return part;
        var neighbours = new List<GridPart>();
        OffGridBonds.Neighbourhood(parts, index, def, neighbours);
        string contacts = OffGridBonds.ContactSignature(part, neighbours);
        GridPart onLattice = OnPromotedSizeLattice(part);
        (double pw, double ph) = PartPlacement.RotatedMetres(def, onLattice);
        (long hw, long hh) = PartOrientation.CellSize(part, def);
        (double ox, double oy) = BuilderFinePlacement.TrueOrigin(part, def);
        ox += (w - pw) * 0.5;
        oy += (h - ph) * 0.5;
        Span<double> xs = stackalloc double[4];
        Span<double> ys = stackalloc double[4];
        xs[0] = ox;
        // Candidate origins: [1] low edge on the cell origin, [2] high edge on the end of the cell
        // span, [3] centred in the cell span. Example: GridX 3, hw 2, pw 0.35 gives 0.6, 0.65 and
        // 0.625.
        xs[1] = part.GridX * Cell;
        xs[2] = (part.GridX + hw) * Cell - pw;
        xs[3] = (part.GridX + hw * 0.5) * Cell - pw * 0.5;
        ys[0] = oy;
        ys[1] = part.GridY * Cell;
        ys[2] = (part.GridY + hh) * Cell - ph;
        ys[3] = (part.GridY + hh * 0.5) * Cell - ph * 0.5;
        for (int pass = 0; pass < 3; pass++)
        {
            for (int cx = 0; cx < 4; cx++)
            for (int cy = 0; cy < 4; cy++)
            {
                // Pass 0 tries only the centred placement (0,0), pass 1 only the cell-origin
                // placement (1,1), and pass 2 the other fourteen pairs, so the 16 combinations are
                // each tried once in that order.
                if (pass == 0 ? cx != 0 || cy != 0 : pass == 1 ? cx != 1 || cy != 1 : cx == 0 && cy == 0 || cx == 1 && cy == 1) continue;
                // An x or y equal to an earlier candidate gives a placement that another index
                // pair already covers.
                if (RepeatsEarlier(xs, cx) || RepeatsEarlier(ys, cy)) continue;
                GridPart corrective = BuilderFinePlacement.PlaceAt(onLattice, def, xs[cx], ys[cy]);
                if (OffGridBonds.ContactSignature(corrective, neighbours) != contacts) continue;
                // The centred placement is where the part appears as drawn, so decals need
                // carrying only when a later pass moved the part off it.
                if (pass > 0) asDrawn = BuilderFinePlacement.PlaceAt(onLattice, def, ox, oy);
                return corrective;
            }
        }
        // The refusal is stored against this part instance, so the next pass skips it until its
        // neighbourhood changes.
        Refused.AddOrUpdate(part, new Refusal { Neighbourhood = nb });
        return part;
    }

    /// <summary>Resize a part to the given size at the given cell, as a grid part, then derive its
    /// canonical placement.</summary>
    public static GridPart GridResize(GridPart part, PartDef def, double widthMetres, double heightMetres, long gridX, long gridY) =>
        Canonical(new GridPart(part)
            { Precise = false, OffsetXMetres = 0, OffsetYMetres = 0, GridX = gridX, GridY = gridY, WidthMetres = widthMetres, HeightMetres = heightMetres }, def);

    /// <summary>The parts' bounding box in metres, or null when there is none.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY)? BoundsMetres(IReadOnlyList<GridPart> parts) =>
        BlueprintBounds.Metres(parts);

    /// <summary>Transform a selection as a group about its own bounds, keyed by instance id. A rotation
    /// reseats the group onto the lattice its low edges were on. Parts without a catalog entry are
    /// left out.</summary>
    public static Dictionary<string, GridPart> TransformGroup(IReadOnlyList<GridPart> parts, PreciseTransformKind kind, double stepMetres = 0)
    {
        Dictionary<string, GridPart> result = new(parts.Count);
        // An empty selection has no bounds and yields an empty dictionary.
        if (BoundsMetres(parts) is not { } b) return result;
        (double shiftX, double shiftY) = ReseatShift(b, kind, stepMetres);
        for (int i = 0; i < parts.Count; i++)
        {
            GridPart part = parts[i];
            PartDef? def = PartCatalog.Resolve(part);
            if (def == null) continue;
            result[part.InstanceId] = Transformed(part, def, kind, b, shiftX, shiftY);
        }
        return result;
    }

    /// <summary>Transform a single part about its own rectangle.</summary>
    public static GridPart TransformInPlace(GridPart part, PartDef def, PreciseTransformKind kind, double stepMetres = 0)
    {
        (double x, double y, double w, double h) = PartPlacement.RectMetres(def, part);
        (double MinX, double MinY, double MaxX, double MaxY) bounds = (x, y, x + w, y + h);
        (double shiftX, double shiftY) = ReseatShift(bounds, kind, stepMetres);
        return Transformed(part, def, kind, bounds, shiftX, shiftY);
    }

    /// <summary>Flip or rotate a part about the given bounds, shift it, and derive its canonical placement.</summary>
    private static GridPart Transformed(GridPart part, PartDef def, PreciseTransformKind kind, (double MinX, double MinY, double MaxX, double MaxY) b, double shiftX, double shiftY)
    {
        GridPart moved = kind switch
        {
            PreciseTransformKind.FlipHorizontal => GridBlueprintMirror.HorizontalPartAbout(part, def, b.MinX + b.MaxX),
            PreciseTransformKind.FlipVertical => GridBlueprintMirror.VerticalPartAbout(part, def, b.MinY + b.MaxY),
            _ => GridBlueprintMirror.RotatedAbout(part, def, kind == PreciseTransformKind.RotateClockwise, (b.MinX + b.MaxX) * 0.5, (b.MinY + b.MaxY) * 0.5),
        };
        // The shift is applied before Canonical so the canonical placement is worked out at the
        // final position.
        if (shiftX != 0 || shiftY != 0) moved = BuilderFinePlacement.Translate(moved, def, shiftX, shiftY);
        return Canonical(moved, def);
    }

    /// <summary>The shift that puts a rotated box's low edges back onto the lattice the original low
    /// edges were on. Flips need no shift.</summary>
    private static (double X, double Y) ReseatShift((double MinX, double MinY, double MaxX, double MaxY) b, PreciseTransformKind kind, double stepMetres)
    {
        bool rotates = kind is PreciseTransformKind.RotateClockwise or PreciseTransformKind.RotateCounterClockwise;
        if (!rotates) return (0, 0);
        double centreX = (b.MinX + b.MaxX) * 0.5;
        double centreY = (b.MinY + b.MaxY) * 0.5;
        // A quarter turn swaps width and height about the same centre. Example: box
        // (0,0)-(0.4,0.2) gives new low edges 0.1 and -0.1, each half a cell off, which Reseated
        // puts back on the cell lattice.
        double newMinX = centreX - (b.MaxY - b.MinY) * 0.5;
        double newMinY = centreY - (b.MaxX - b.MinX) * 0.5;
        return (Reseated(b.MinX, newMinX, stepMetres) - newMinX, Reseated(b.MinY, newMinY, stepMetres) - newMinY);
    }

    /// <summary>Where a new low edge goes: onto the cell lattice when the old edge was on it, else onto
    /// the step lattice when the old edge was on that, else where it is.</summary>
    private static double Reseated(double oldLow, double newLow, double stepMetres)
    {
        // The cell lattice wins over the step lattice; Math.Round here rounds halves to even.
        if (OnLattice(oldLow, Cell)) return Math.Round(newLow / Cell) * Cell;
        // The negated test also treats a NaN step as no step; a step of 0 means no step lattice.
        if (!(stepMetres > 0) || !OnLattice(oldLow, stepMetres)) return newLow;
        return BuilderFinePlacement.Snap(newLow, stepMetres);
    }

    private static bool OnLattice(double metres, double step)
    {
        double steps = metres / step;
        // The distance to the nearest step is compared in metres, so the tolerance does not scale
        // with the step.
        return Math.Abs(steps - Math.Round(steps)) * step <= MatchToleranceMetres;
    }

    /// <summary>The part mirrored horizontally about the given axis sum, canonical.</summary>
    public static GridPart Reflect(GridPart part, PartDef def, double axisSumMetres) =>
        Canonical(GridBlueprintMirror.HorizontalPartAbout(part, def, axisSumMetres), def);

    /// <summary>The twin updated to mirror the primary: placement from the reflection, size from the primary.</summary>
    public static GridPart TwinFrom(GridPart primary, GridPart twin, PartDef def, double axisSumMetres)
    {
        GridPart reflected = Reflect(primary, def, axisSumMetres);
        // Size fields come from the primary, not the reflection, so the twin keeps the primary's
        // exact size even where Canonical snapped the reflection's.
        return new GridPart(twin)
        {
            CatalogId = primary.CatalogId,
            Precise = reflected.Precise,
            GridX = reflected.GridX,
            GridY = reflected.GridY,
            OffsetXMetres = reflected.OffsetXMetres,
            OffsetYMetres = reflected.OffsetYMetres,
            Rotation = reflected.Rotation,
            Mirrored = reflected.Mirrored,
            FreeAngleDeg = reflected.FreeAngleDeg,
            WidthMetres = primary.WidthMetres,
            HeightMetres = primary.HeightMetres,
            PresetWidthMetres = primary.PresetWidthMetres,
            PresetHeightMetres = primary.PresetHeightMetres,
            CornerOffsetsMetres = primary.CornerOffsetsMetres,
        };
    }

    /// <summary>Find the part that sits at the mirror image of <paramref name="part"/>. A part on the
    /// axis has no twin. Among candidates of the best tier, the one matching the part's rank in its
    /// own stack is chosen.</summary>
    public static bool TryFindTwin(GridPart part, PartDef def, IReadOnlyList<GridPart> candidates, double axisSumMetres, out GridPart? twin)
    {
        twin = null;
        GridPart image = Reflect(part, def, axisSumMetres);
        // A part whose reflection lands on itself lies on the axis.
        if (Near(image.OriginXMetres, part.OriginXMetres) && Near(image.OriginYMetres, part.OriginYMetres)) return false;
        // 3 is above every real tier (0 to 2), so the first match always sets the best tier.
        int bestTier = 3;
        int bestCount = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            int tier = TierOf(candidates[i], part, image);
            if (tier < 0) continue;
            if (tier < bestTier)
            {
                bestTier = tier;
                bestCount = 1;
            }
            else if (tier == bestTier)
            {
                bestCount++;
            }
        }
        if (bestCount == 0) return false;
        // With several equally good candidates, the one with the part's own stack rank is taken,
        // so stacked copies pair one to one in list order.
        int wanted = bestCount == 1 ? 0 : StackRank(part, candidates);
        int seen = 0;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (TierOf(candidates[i], part, image) != bestTier) continue;
            if (seen++ == wanted)
            {
                twin = candidates[i];
                return true;
            }
        }
        return false;
    }

    /// <summary>How well a candidate matches the mirror image: 0 exact pose, 1 same rotation but
    /// mirrored opposite to the part, 2 same pose as the part, -1 no match.</summary>
    private static int TierOf(GridPart c, GridPart part, GridPart image)
    {
        if (c.InstanceId == part.InstanceId) return -1;
        // Parts in a frame are never twinned.
        if (c.FrameId != null || part.FrameId != null) return -1;
        if (!PartVariants.SameSizedPart(c, part)) return -1;
        if (!Near(c.OriginXMetres, image.OriginXMetres) || !Near(c.OriginYMetres, image.OriginYMetres)) return -1;
        if (c.Rotation == image.Rotation && c.Mirrored == image.Mirrored) return 0;
        if (c.Rotation != part.Rotation) return -1;
        return c.Mirrored == part.Mirrored ? 2 : 1;
    }

    /// <summary>How many identical parts at the same spot come before <paramref name="part"/>.</summary>
    private static int StackRank(GridPart part, IReadOnlyList<GridPart> all)
    {
        int rank = 0;
        for (int i = 0; i < all.Count; i++)
        {
            GridPart c = all[i];
            // Only parts listed before this one are counted; if the part is absent, every match
            // counts.
            if (c.InstanceId == part.InstanceId) return rank;
            if (PartVariants.SameSizedPart(c, part) && Near(c.OriginXMetres, part.OriginXMetres) && Near(c.OriginYMetres, part.OriginYMetres)
                && c.Rotation == part.Rotation && c.Mirrored == part.Mirrored)
                rank++;
        }
        return rank;
    }

    private static bool Near(double a, double b) => Math.Abs(a - b) <= MatchToleranceMetres;

    /// <summary>Offset for pasting a copy beside its source. When the solver leaves the copy in place,
    /// it is nudged by one step (or 1 mm without a step).</summary>
    public static (double X, double Y) PasteDelta((double MinX, double MinY, double MaxX, double MaxY) bounds, double step, IReadOnlyList<FineRect> others, double thresholdMetres)
    {
        double w = bounds.MaxX - bounds.MinX;
        double h = bounds.MaxY - bounds.MinY;
        double startX = bounds.MinX + w * 0.5;
        // The search starts half a width right and a third of a height above the source's low
        // corner, so the solver begins beside the source, not on it.
        double startY = bounds.MinY + h / 3;
        (double x, double y) = BuilderFinePlacement.Solve(startX, startY, w, h, step, others, thresholdMetres, true);
        double dx = x - bounds.MinX;
        double dy = y - bounds.MinY;
        if (Math.Abs(dx) < MatchToleranceMetres && Math.Abs(dy) < MatchToleranceMetres)
        {
            // If the solver left the copy on its source, it is nudged diagonally by one step, or 1
            // mm when there is no step.
            dx = step > 0 ? step : 0.001;
            dy = dx;
        }
        return (dx, dy);
    }

    /// <summary>Offset for pasting a copy centred at the given point; falls back to
    /// <see cref="PasteDelta"/> when that leaves the copy on its source.</summary>
    public static (double X, double Y) PasteDeltaAt((double MinX, double MinY, double MaxX, double MaxY) bounds, double centreX, double centreY, double step,
        IReadOnlyList<FineRect> others, IReadOnlyList<FineRect> othersBesideSource, double thresholdMetres)
    {
        double w = bounds.MaxX - bounds.MinX;
        double h = bounds.MaxY - bounds.MinY;
        (double x, double y) = BuilderFinePlacement.Solve(centreX - w * 0.5, centreY - h * 0.5, w, h, step, others, thresholdMetres, true);
        double dx = x - bounds.MinX;
        double dy = y - bounds.MinY;
        // Any axis that moved keeps the solver's result; only a copy left on its source falls
        // back.
        if (!(Math.Abs(dx) < MatchToleranceMetres) || !(Math.Abs(dy) < MatchToleranceMetres)) return (dx, dy);
        // The fallback uses the rectangles around the source, not those around the target point.
        return PasteDelta(bounds, step, othersBesideSource, thresholdMetres);
    }

    /// <summary>Whole-cell offset that centres a cell box at the given point, or null when it is already there.</summary>
    public static (long X, long Y)? PasteCellsAt(long minX, long minY, long maxX, long maxY, double centreX, double centreY)
    {
        // Halves round away from zero. Example: box 0 to 3 centred at 5 gives 5 - 1.5 = 3.5, so 4
        // cells.
        long dx = (long)Math.Round(centreX - minX - (maxX - minX) * 0.5, MidpointRounding.AwayFromZero);
        long dy = (long)Math.Round(centreY - minY - (maxY - minY) * 0.5, MidpointRounding.AwayFromZero);
        if (dx != 0 || dy != 0) return (dx, dy);
        return null;
    }

    /// <summary>Whether two parts' footprints overlap: by outline when either is warped, by cells when
    /// both are grid parts, else by their rectangles in metres.</summary>
    public static bool FootprintsOverlap(GridPart a, PartDef adef, GridPart b, PartDef bdef)
    {
        if (a.Warped || b.Warped)
        {
            (long aw, long ah) = PartOrientation.CellSize(a, adef);
            (long bw, long bh) = PartOrientation.CellSize(b, bdef);
            return PartFootprint.Overlaps(PartFootprint.Outline(adef, a, aw, ah), PartFootprint.Outline(bdef, b, bw, bh));
        }
        if (!a.Precise && !b.Precise)
        {
            (long aw, long ah) = PartOrientation.CellSize(a, adef);
            (long bw, long bh) = PartOrientation.CellSize(b, bdef);
            // Cell spans are half-open, so parts that only share an edge do not overlap.
            return b.GridX < a.GridX + aw && a.GridX < b.GridX + bw && b.GridY < a.GridY + ah && a.GridY < b.GridY + bh;
        }
        (double ax, double ay, double aW, double aH) = PartPlacement.RectMetres(adef, a);
        (double bx, double by, double bW, double bH) = PartPlacement.RectMetres(bdef, b);
        // Overlaps of up to 1e-6 m are ignored, so touching precise parts do not count as
        // overlapping.
        return ax + aW > bx + MatchToleranceMetres && bx + bW > ax + MatchToleranceMetres
            && ay + aH > by + MatchToleranceMetres && by + bH > ay + MatchToleranceMetres;
    }

    /// <summary>Whether a rectangle in metres overlaps a part's footprint.</summary>
    public static bool RectOverlapsPart(double x0, double y0, double w, double h, GridPart part, PartDef def)
    {
        // Outlines and cell spans are in cell units, so the rectangle is converted from metres
        // first.
        double left = x0 / Cell;
        double bottom = y0 / Cell;
        double right = (x0 + w) / Cell;
        double top = (y0 + h) / Cell;
        (long cw, long ch) = PartOrientation.CellSize(part, def);
        Vec2D[]? outline = PartFootprint.WarpedOutline(def, part, cw, ch);
        if (outline != null)
        {
            return PartFootprint.Overlaps(outline, new[]
            {
                new Vec2D(left, top), new Vec2D(right, top), new Vec2D(right, bottom), new Vec2D(left, bottom),
            });
        }
        (double minX, double minY, double maxX, double maxY) = PartPlacement.CellSpan(def, part);
        // A 0.0001-cell margin keeps a rectangle that only touches the part from counting.
        return right > minX + 0.0001 && maxX > left + 0.0001 && top > minY + 0.0001 && maxY > bottom + 0.0001;
    }

    /// <summary>Whether a point in cell units lies inside a part's footprint.</summary>
    public static bool ContainsCellPoint(GridPart part, PartDef def, double x, double y)
    {
        (long cw, long ch) = PartOrientation.CellSize(part, def);
        Vec2D[]? outline = PartFootprint.WarpedOutline(def, part, cw, ch);
        if (outline != null) return PartFootprint.ContainsPoint(outline, new Vec2D(x, y));
        (double minX, double minY, double maxX, double maxY) = PartPlacement.CellSpan(def, part);
        // Half-open: a point on the low edge is inside, a point on the high edge is not.
        return x >= minX && x < maxX && y >= minY && y < maxY;
    }

    /// <summary>Whether the size step keys apply: an axis-aligned, unwarped part.</summary>
    public static bool IsSizeSteppable(GridPart part) => part.FreeAngleDeg == 0 && !part.Warped;

    /// <summary>Promotions refused, remembered per part with the neighbourhood they were refused in.</summary>
    private static readonly ConditionalWeakTable<GridPart, Refusal> Refused = new();

    /// <summary>Whether the value at <paramref name="index"/> matches an earlier one.</summary>
    internal static bool RepeatsEarlier(Span<double> values, int index)
    {
        for (int i = 0; i < index; i++)
            if (Math.Abs(values[i] - values[index]) < MatchToleranceMetres) return true;
        return false;
    }

    private sealed class Refusal
    {
        public int Neighbourhood;
    }
}
