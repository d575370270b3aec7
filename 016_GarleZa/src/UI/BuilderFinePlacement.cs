using System.Globalization;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Sub-cell fine placement rules for the builder: precision levels and their steps,
/// snapping, nudging, edge magnets, and the choice between whole-cell and precise metric
/// storage for a part's position and size.
/// </summary>
internal static class BuilderFinePlacement
{
    /// <summary>The smallest nudge step, used with Alt and whenever a level has no step of
    /// its own.</summary>
    public const double MillimetreMetres = 0.001;

    /// <summary>Float-noise tolerance, in cells, when deciding whether a metre value lies on a
    /// whole cell (<see cref="IsWholeCells"/>) or a nudge starts on a lattice point.</summary>
    private const double CellEpsilon = 1e-6;

    /// <summary>Minimum on-screen spacing, in pixels, below which minor fine-grid lines are
    /// not drawn.</summary>
    public const float MinMinorLinePx = 6f;

    /// <summary>The minor grid line spacing shown in <see cref="PlacementPrecision.Free"/>
    /// mode, and the <see cref="PlacementPrecision.Centi"/> step.</summary>
    public const double FreeGridLineMetres = 0.01;

    /// <summary>Tolerance for deciding that two edges touch or that two spans overlap.</summary>
    private const double ContactEpsilon = 1e-6;

    /// <summary>The shared snap cell, in metres.</summary>
    private static double Cell => 0.2;

    /// <summary>
    /// Every level except Cell counts as fine, including Free.
    /// </summary>
    public static bool IsFine(PlacementPrecision p) => p != PlacementPrecision.Grid;

    /// <summary>This level's own snap step; <see cref="PlacementPrecision.Free"/> has none
    /// and returns 0.</summary>
    public static double StepMetres(PlacementPrecision p) => p switch
    {
        PlacementPrecision.Tenth => 0.10,
        PlacementPrecision.Twentieth => 0.05,
        PlacementPrecision.Centi => FreeGridLineMetres,
        PlacementPrecision.Free => 0.0,
        _ => Cell,
    };

    /// <summary>
    /// Numeric labels pass through untranslated; only the words go through Loc.T.
    /// </summary>
    public static string Label(PlacementPrecision p) => p switch
    {
        PlacementPrecision.Tenth => "0.1 m",
        PlacementPrecision.Twentieth => "0.05 m",
        PlacementPrecision.Centi => "0.01 m",
        PlacementPrecision.Free => Loc.T("FREE"),
        _ => Loc.T("GRID 0.2 m"),
    };

    /// <summary>Just the level's own metre value, without <see cref="Label"/>'s unit text.</summary>
    public static string ShortLabel(PlacementPrecision p) => p switch
    {
        PlacementPrecision.Tenth => "0.1",
        PlacementPrecision.Twentieth => "0.05",
        PlacementPrecision.Centi => "0.01",
        PlacementPrecision.Free => Loc.T("FREE"),
        _ => "0.2",
    };

    /// <summary>Steps one level finer, wrapping from <see cref="PlacementPrecision.Free"/>
    /// back to <see cref="PlacementPrecision.Grid"/>.</summary>
    public static PlacementPrecision Next(PlacementPrecision p) => p switch
    {
        PlacementPrecision.Grid => PlacementPrecision.Tenth,
        PlacementPrecision.Tenth => PlacementPrecision.Twentieth,
        PlacementPrecision.Twentieth => PlacementPrecision.Centi,
        PlacementPrecision.Centi => PlacementPrecision.Free,
        _ => PlacementPrecision.Grid,
    };

    /// <summary>
    /// This is the inverse of Next and wraps from Cell back to Free.
    /// </summary>
    public static PlacementPrecision Previous(PlacementPrecision p) => p switch
    {
        PlacementPrecision.Free => PlacementPrecision.Centi,
        PlacementPrecision.Centi => PlacementPrecision.Twentieth,
        PlacementPrecision.Twentieth => PlacementPrecision.Tenth,
        PlacementPrecision.Tenth => PlacementPrecision.Grid,
        _ => PlacementPrecision.Free,
    };

    /// <summary>One nudge step's metre distance: Alt forces <see cref="MillimetreMetres"/>;
    /// Shift forces a whole cell; with neither, the mode's own <see cref="StepMetres"/>, or
    /// <see cref="MillimetreMetres"/> when the mode has no step.</summary>
    public static double NudgeStepMetres(PlacementPrecision p, bool shift, bool alt)
        => alt ? MillimetreMetres : shift ? Cell : (StepMetres(p) > 0 ? StepMetres(p) : MillimetreMetres);

    /// <summary>Nearest <paramref name="step"/> multiple to <paramref name="value"/>, with
    /// midpoints rounded away from zero. A non-positive step or a non-finite value is
    /// returned unchanged.</summary>
    public static double Snap(double value, double step)
    {
        // For example, value -0.75 with step 0.5 is -1.5 units, which rounds away from zero to -2,
        // giving -1.0.
        if (step <= 0 || !double.IsFinite(value)) return value;
        return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
    }

    /// <summary>Snaps a corner coordinate given in cells to <paramref name="p"/>'s own step:
    /// a plain whole-cell round at <see cref="PlacementPrecision.Grid"/>, a metres-based
    /// <see cref="Snap"/> at a finer mode.</summary>
    public static double SnapCornerCells(double cells, PlacementPrecision p)
        => IsFine(p) ? Snap(cells * Cell, StepMetres(p)) / Cell : Math.Round(cells);

    /// <summary>A strict step from an off-lattice value must land on the next/previous lattice
    /// point, never merely round to the value already in hand. Already-exact machine dust uses
    /// the same epsilon as snapping. Without a step the value moves by one millimetre.</summary>
    public static double NudgeTarget(double value, int direction, double step)
    {
        // Without a step the move is direction × 1 mm, so direction 0 leaves the value as it is.
        if (step <= 0)
            return value + direction * MillimetreMetres;

        // This works in units of the step, so the 1e-6 tolerance here is a fraction of a step, not
        // of a cell.
        double units = value / step;
        double nearest = Math.Round(units);
        // With step 0.1 and direction +1, a value of about 0.23 (2.3 units) ceils to about 0.3.
        // From about 0.3, which is on the lattice, it goes to about 0.4 rather than staying put.
        return Math.Abs(units - nearest) <= CellEpsilon
            ? (nearest + direction) * step
            : (direction > 0 ? Math.Ceiling(units) : Math.Floor(units)) * step;
    }

    public static double MetresToMillimetres(double metres) => metres * 1000d;

    /// <summary>Inverse of <see cref="MetresToMillimetres"/>, rounded at the micrometre
    /// boundary to strip lingering machine float error.</summary>
    public static double MillimetresToMetres(double millimetres) => Math.Round(millimetres * 1000d) / 1_000_000d;

    /// <summary>Formats a metre value as millimetres with at most 3 decimal places, in the
    /// invariant culture.</summary>
    public static string FormatMillimetres(double metres)
        => Math.Round(MetresToMillimetres(metres), 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Formats a metre value with one to three decimal places, in the invariant
    /// culture.</summary>
    public static string FormatMetres(double metres)
        => metres.ToString("0.0##", CultureInfo.InvariantCulture);

    /// <summary>The spacing of minor grid lines for <paramref name="p"/> at the given zoom, or
    /// 0 when there are none: a level without a sub-cell step, or one whose lines would fall
    /// closer than <see cref="MinMinorLinePx"/> on screen.</summary>
    public static double MinorLineStepMetres(PlacementPrecision p, double pxPerMetre)
    {
        // Free has no snap step but still shows the 0.01 m lines.
        double step = p == PlacementPrecision.Free ? FreeGridLineMetres : StepMetres(p);
        // A step of a whole cell or more has no minor lines. The 1e-9 slack keeps a 0.2 m step out
        // despite float noise.
        if (step <= 0 || step >= Cell - 1e-9) return 0;
        // For example, 0.05 m at 100 px/m is 5 px, which is below 6, so no lines are drawn. At 200
        // px/m it is 10 px, so they show.
        return step * pxPerMetre >= MinMinorLinePx ? step : 0;
    }

    /// <summary>The smallest shift, within <paramref name="threshold"/>, that lines an edge of
    /// the span <paramref name="lo"/>..<paramref name="hi"/> up with an edge of another span.
    /// On a tie, an abutting contact wins over a plain alignment. Zero when nothing is in
    /// reach.</summary>
    public static double MagnetAxis(double lo, double hi,
        IReadOnlyList<(double Lo, double Hi)> others, double threshold)
    {
        double best = 0d;
        // This starts just above the threshold so that a candidate exactly at the threshold can
        // still win.
        double bestAbs = threshold + 1e-12;
        bool bestAbuts = false;

        void Consider(double delta, bool abuts)
        {
            double distance = Math.Abs(delta);
            if (distance > threshold) return;
            // A strictly closer candidate wins. Within 1e-12 of the current best, an abutting
            // candidate replaces a non-abutting one, but never the reverse. All other ties keep
            // the earlier candidate.
            if (distance < bestAbs - 1e-12
                || (Math.Abs(distance - bestAbs) <= 1e-12 && abuts && !bestAbuts))
            {
                best = delta;
                bestAbs = distance;
                bestAbuts = abuts;
            }
        }

        for (int i = 0; i < others.Count; i++)
        {
            (double otherLo, double otherHi) = others[i];
            // These are the abutting pairs: this span's far edge onto the other's near edge, and
            // its near edge onto the other's far edge.
            Consider(otherLo - hi, true);
            Consider(otherHi - lo, true);
            // These are plain alignment: near edges matched and far edges matched.
            Consider(otherLo - lo, false);
            Consider(otherHi - hi, false);
        }
        // bestAbs only reaches the threshold or below once a candidate was taken, so no candidate
        // gives 0.
        return bestAbs <= threshold ? best : 0d;
    }

    /// <summary>Snaps a desired origin to <paramref name="step"/>, then pulls each axis onto
    /// the nearest edge of a neighbour within <paramref name="threshold"/> that lies across
    /// the other axis.</summary>
    public static (double X, double Y) Solve(double desiredX0, double desiredY0, double w, double h,
        double step, IReadOnlyList<FineRect> others, double threshold, bool magnets = true)
    {
        // Snapping comes first, and the neighbour filter uses the snapped origin. A magnet pull
        // can then move the origin off the step lattice.
        double x0 = Snap(desiredX0, step);
        double y0 = Snap(desiredY0, step);
        // With magnets off, no neighbours, or a non-positive threshold, the snapped origin is
        // returned alone.
        if (!magnets || others.Count == 0 || threshold <= 0) return (x0, y0);

        var xSpans = new List<(double, double)>();
        var ySpans = new List<(double, double)>();
        for (int i = 0; i < others.Count; i++)
        {
            FineRect other = others[i];
            // Only neighbours whose vertical span comes within the threshold of this box offer x
            // edges, and the same holds for y. This way a part far above cannot pull sideways. The
            // comparisons are strict, so a gap of exactly the threshold is excluded.
            if (other.Y1 > y0 - threshold && other.Y0 < y0 + h + threshold)
                xSpans.Add((other.X0, other.X1));
            if (other.X1 > x0 - threshold && other.X0 < x0 + w + threshold)
                ySpans.Add((other.Y0, other.Y1));
        }
        // Each axis is pulled on its own, and both span lists were chosen from the origin before
        // the pull.
        double dx = MagnetAxis(x0, x0 + w, xSpans, threshold);
        double dy = MagnetAxis(y0, y0 + h, ySpans, threshold);
        return (x0 + dx, y0 + dy);
    }

    /// <summary>The origin for resizing <paramref name="old"/> to the new size: an axis keeps
    /// its far edge fixed when only that edge touches a neighbour, and its near edge
    /// otherwise.</summary>
    public static (double X, double Y) ResizeAnchor(FineRect old, double newW, double newH,
        IReadOnlyList<FineRect> neighbours)
    {
        double x0 = old.X0;
        double y0 = old.Y0;
        bool nearXTouch = false;
        bool farXTouch = false;
        bool nearYTouch = false;
        bool farYTouch = false;
        for (int i = 0; i < neighbours.Count; i++)
        {
            FineRect n = neighbours[i];
            // Overlap must exceed ContactEpsilon, so a neighbour meeting only at a corner counts
            // for neither axis.
            bool overlapsY = Math.Min(old.Y1, n.Y1) - Math.Max(old.Y0, n.Y0) > ContactEpsilon;
            bool overlapsX = Math.Min(old.X1, n.X1) - Math.Max(old.X0, n.X0) > ContactEpsilon;
            if (overlapsY)
            {
                nearXTouch |= Math.Abs(n.X1 - old.X0) <= ContactEpsilon;
                farXTouch |= Math.Abs(n.X0 - old.X1) <= ContactEpsilon;
            }
            if (overlapsX)
            {
                nearYTouch |= Math.Abs(n.Y1 - old.Y0) <= ContactEpsilon;
                farYTouch |= Math.Abs(n.Y0 - old.Y1) <= ContactEpsilon;
            }
        }
        // The near edge stays fixed unless only the far edge touches, and touching on both sides
        // also keeps the near edge. For example, X0 0 and X1 1 with only a far touch and newW 1.5
        // give x0 -0.5.
        if (!nearXTouch && farXTouch) x0 = old.X1 - newW;
        if (!nearYTouch && farYTouch) y0 = old.Y1 - newH;
        return (x0, y0);
    }

    /// <summary>Whether a metre value lies on a whole cell, within float noise.</summary>
    public static bool IsWholeCells(double metres)
    {
        // The 1e-6 cell tolerance is 0.2 µm in metres.
        double cells = metres / Cell;
        return Math.Abs(cells - Math.Round(cells)) <= CellEpsilon;
    }

    /// <summary>Whether a placement still has a fractional component; if not, it can be
    /// stored on the exact-cell grid path.</summary>
    public static bool NeedsPrecise(double x0, double y0, double w, double h)
        => !IsWholeCells(x0) || !IsWholeCells(y0) || !IsWholeCells(w) || !IsWholeCells(h);

    /// <summary>
    /// Builds a part's placement at an arbitrary metre origin, choosing honest storage: a
    /// whole-cell placement stores plain grid fields with no metric offset, while any
    /// fractional value stores as the precise metric form instead of being rounded to the
    /// nearest cell. <paramref name="template"/> supplies everything but the position.
    /// </summary>
    public static GridPart PlaceAt(GridPart template, PartDef def, double x0, double y0)
    {
        (double w, double h) footprint = PartPlacement.RotatedMetres(def, template);
        // The test includes the rotated footprint, so a fractional size forces the precise form
        // even at a whole-cell origin.
        return !NeedsPrecise(x0, y0, footprint.w, footprint.h)
            ? new GridPart(template)
            {
                Precise = false,
                OffsetXMetres = 0,
                OffsetYMetres = 0,
                GridX = (long)Math.Round(x0 / Cell),
                GridY = (long)Math.Round(y0 / Cell),
            }
            : PartPlacement.Normalize(new GridPart(template)
            {
                Precise = true,
                GridX = 0,
                GridY = 0,
                OffsetXMetres = x0,
                OffsetYMetres = y0,
            });
    }

    /// <summary>
    /// True metre origin of <paramref name="part"/>'s own bounding box: the stored origin for
    /// a precise part or one without sub-cell sizing; otherwise the metre body centred in
    /// its cell footprint.
    /// </summary>
    public static (double X, double Y) TrueOrigin(GridPart part, PartDef def)
    {
        // A non-precise part with neither WidthMetres nor HeightMetres set also uses its stored
        // origin.
        if (part.Precise || !part.WidthMetres.HasValue && !part.HeightMetres.HasValue)
            return (part.OriginXMetres, part.OriginYMetres);
        (long wCells, long hCells) = PartOrientation.CellSize(part, def);
        (double w, double h) = PartPlacement.RotatedMetres(def, part);
        // For example, GridX 2 with a 3-cell footprint and a 0.5 m body gives (2 + 1.5) × 0.2 -
        // 0.25 = 0.45 m.
        return ((part.GridX + wCells * 0.5) * Cell - w * 0.5,
                (part.GridY + hCells * 0.5) * Cell - h * 0.5);
    }

    /// <summary>
    /// True metre rectangle (origin + oriented size, in metres) of a part, as its
    /// magnet/clearance checks must use it.
    /// </summary>
    public static (double X0, double Y0, double W, double H) TrueRect(PartDef def, GridPart part)
    {
        (double originX, double originY) = TrueOrigin(part, def);
        (double w, double h) = PartPlacement.RotatedMetres(def, part);
        return (originX, originY, w, h);
    }

    /// <summary>
    /// Moves a part by a metre delta: a whole-cell delta on a non-precise part stays an exact
    /// <c>GridX/GridY</c> shift, while any fractional delta goes through
    /// <see cref="PlaceAt"/> from the part's true origin.
    /// </summary>
    public static GridPart Translate(GridPart part, PartDef def, double dxMetres, double dyMetres)
    {
        // A zero move returns the same instance rather than a copy.
        if (dxMetres == 0 && dyMetres == 0) return part;
        // A precise part always goes through PlaceAt, which returns the grid form if the result
        // lands on whole cells.
        if (!part.Precise && IsWholeCells(dxMetres) && IsWholeCells(dyMetres))
            return new GridPart(part)
            {
                GridX = part.GridX + (long)Math.Round(dxMetres / Cell),
                GridY = part.GridY + (long)Math.Round(dyMetres / Cell),
            };
        (double originX, double originY) = TrueOrigin(part, def);
        return PlaceAt(part, def, originX + dxMetres, originY + dyMetres);
    }

    /// <summary>
    /// The resize target: <paramref name="part"/> with its size replaced by
    /// <paramref name="widthMetres"/> x <paramref name="heightMetres"/>, keeping its size
    /// preset, anchored at the part's current true origin.
    /// </summary>
    public static GridPart ResizeTo(GridPart part, PartDef def, double widthMetres, double heightMetres)
    {
        // The origin is read from the unresized part, so the new size grows from the current true
        // origin, not from the centre.
        GridPart resized = PartVariants.KeepPreset(part, new GridPart(part)
        {
            WidthMetres = widthMetres,
            HeightMetres = heightMetres,
        });
        (double originX, double originY) = TrueOrigin(part, def);
        return PlaceAt(resized, def, originX, originY);
    }

    /// <summary>True when a part's natural width or height is smaller than one grid
    /// cell.</summary>
    public static bool IsSubCellDef(PartDef def)
        => def.Width < Cell - 1e-9 || def.Height < Cell - 1e-9;

    /// <summary>True when a catalog part's natural size already sits on exact cell
    /// boundaries.</summary>
    public static bool IsWholeCellDef(PartDef def)
        => IsWholeCells(def.Width) && IsWholeCells(def.Height);

    /// <summary>
    /// A resize drag's size on one axis, centralised so a live resize and its release commit
    /// can never fork.
    /// </summary>
    /// <param name="rawMetres">The cumulative pointer-travel size.</param>
    /// <param name="startMetres">This gesture's starting dimension on the same axis.</param>
    /// <param name="toleranceMetres">The dead band, in metres: raw travel within this
    /// distance of <paramref name="startMetres"/> keeps the starting size.</param>
    /// <param name="normalize">Applied to the raw size past the dead band. Inside it, the
    /// starting size is normalized too, and the result is used only when it differs from the
    /// start by no more than float noise.</param>
    public static double GestureSize(double rawMetres, double startMetres,
        double toleranceMetres, Func<double, double> normalize)
    {
        // Past the dead band, the raw size is normalized directly.
        if (Math.Abs(rawMetres - startMetres) > toleranceMetres) return normalize(rawMetres);
        double normalizedStart = normalize(startMetres);
        // Inside the band, the start size is kept unless normalizing it changes it by no more than
        // 1e-9.
        return Math.Abs(normalizedStart - startMetres) <= 1e-9 ? normalizedStart : startMetres;
    }

    /// <summary>
    /// Corner gesture sizing for both axes at once: when neither axis has moved past the
    /// dead band the start size is kept verbatim; otherwise each raw size is clamped to at
    /// least <paramref name="floorMetres"/>.
    /// </summary>
    public static (double Width, double Height) LockedGestureSize(
        double rawW, double rawH,
        double startW, double startH,
        double toleranceMetres,
        double floorMetres)
    {
        // Both axes must be inside the band to keep the start size. Once either one moves, both
        // take their raw sizes, so the still axis can shift by up to the tolerance.
        if (Math.Abs(rawW - startW) <= toleranceMetres
            && Math.Abs(rawH - startH) <= toleranceMetres)
            return (startW, startH);
        // floorMetres must not exceed 1e13, or Math.Clamp throws.
        return (Math.Clamp(rawW, floorMetres, 1e13),
            Math.Clamp(rawH, floorMetres, 1e13));
    }

    /// <summary>
    /// A centre-anchored resize's new origin: the gesture's starting true centre plus the
    /// pointer delta, minus half the rotated size (a quarter turn swaps width and height),
    /// quantized. The starting centre is never recomputed mid-gesture from the updated size.
    /// </summary>
    public static (double X, double Y) ResizedOrigin(
        double startCenterXMetres, double startCenterYMetres,
        double dxMetres, double dyMetres,
        int rotation, double widthMetres, double heightMetres)
    {
        // Odd rotations are quarter turns. The low bit is read in two's complement, so -1 also
        // counts as a quarter turn.
        bool quarterTurn = (rotation & 1) == 1;
        double w = quarterTurn ? heightMetres : widthMetres;
        double h = quarterTurn ? widthMetres : heightMetres;
        return (
            PartPlacement.Quantize(startCenterXMetres + dxMetres - w * 0.5),
            PartPlacement.Quantize(startCenterYMetres + dyMetres - h * 0.5));
    }

    /// <summary>Cleans a value within noise of a whole number to that whole number, but only
    /// for whole numbers from -1 to 1; any other value is returned unchanged.</summary>
    public static double CleanAxisComponent(double value)
    {
        // Only values near -1, 0 or 1 are cleaned, within 1e-5. For example, 0.999997 becomes 1,
        // but 2.000001 is left unchanged.
        double whole = Math.Round(value);
        return Math.Abs(whole) <= 1d
            && Math.Abs(value - whole) <= 1e-5
            ? whole : value;
    }

    /// <summary>Splits a metre coordinate into its whole-cell index and metre remainder, using
    /// the same canonical split as <see cref="PartPlacement.Normalize"/>.</summary>
    public static (long Cells, double Remainder) SplitMetres(double metres)
    {
        // Routing through Normalize with only X set keeps this split identical to the one stored
        // parts get.
        GridPart d = PartPlacement.Normalize(new() { Precise = true, OffsetXMetres = metres });
        return (d.GridX, d.OffsetXMetres);
    }

    /// <summary>The origin, in cells, that centres a footprint of
    /// <paramref name="footWCells"/> x <paramref name="footHCells"/> cells on
    /// <paramref name="centreXMetres"/>/<paramref name="centreYMetres"/>.</summary>
    public static (double OriginX, double OriginY) VirtualAnchor(
        double centreXMetres, double centreYMetres, double footWCells, double footHCells)
    {
        // For example, a centre of 1.0 m with a 3-cell footprint is 5 cells minus 1.5, giving
        // origin 3.5 cells.
        return (centreXMetres / Cell - footWCells * 0.5,
                centreYMetres / Cell - footHCells * 0.5);
    }
}

/// <summary>A finite axis-aligned rectangle in <see cref="BuilderFinePlacement"/> metre space,
/// used by the magnet and resize-anchor rules.</summary>
internal readonly record struct FineRect(double X0, double Y0, double W, double H)
{
    /// <summary>
    /// W and H are not checked, so a negative size puts X1 below X0.
    /// </summary>
    public double X1 => X0 + W;
    public double Y1 => Y0 + H;
}
