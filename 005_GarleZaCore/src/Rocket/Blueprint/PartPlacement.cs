using System;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>The exact metric rectangle a placed part occupies, its metric size, and whether two parts meet along a shared face.</summary>
public static class PartPlacement
{
    /// <summary>The smallest change to a part's metric offset worth keeping.</summary>
    public const double OffsetQuantumMetres = 0.000001;

    /// <summary>The shortest overlap that amounts to a real bond between two parts, in metres.</summary>
    public const double MinBondMetres = 0.01;

    /// <summary>The largest magnitude a point or an offset may take, in metres.</summary>
    public const double MaxOffsetMetres = 10000.0;

    /// <summary>
    /// Sides run clockwise from the top, so (side + 2) &amp; 3 is the opposite side.
    /// </summary>
    private const int NoSide = -1, TopSide = 0, RightSide = 1, BottomSide = 2, LeftSide = 3;

    private const double WholeCellEpsilon = 1e-6;

    /// <summary>True when a metre value is finite and small enough to place sensibly, so a corrupt or absurd figure cannot be written into the
    /// blueprint at all.</summary>
    public static bool IsSaneOffset(double metres) => double.IsFinite(metres) && Math.Abs(metres) <= MaxOffsetMetres;

    /// <summary>The metric overall size of a part as drawn right now: its catalogue size, width and height swapped on odd quarter turns.</summary>
    public static (double WidthMetres, double HeightMetres) RotatedMetres(PartDef def, GridPart part)
    {
        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        return (part.Rotation & 1) != 0 ? (h, w) : (w, h);
    }

    /// <summary>The exact metric rectangle a placed part occupies: its metric origin plus its rotated size.</summary>
    public static (double X, double Y, double WidthMetres, double HeightMetres) RectMetres(PartDef def, GridPart part)
    {
        var (w, h) = RotatedMetres(def, part);
        return (part.OriginXMetres, part.OriginYMetres, w, h);
    }

    /// <summary>The rectangle's centre in metre coordinates.</summary>
    public static (double X, double Y) CentreMetres(PartDef def, GridPart part)
    {
        var (x, y, w, h) = RectMetres(def, part);
        return (x + w * 0.5, y + h * 0.5);
    }

    /// <summary>How many whole cells a span from a cell's origin reaches into, at least one.</summary>
    public static long CoverCells(double offsetMetres, double sizeMetres)
    {
        // The 1e-4 cell slack stops a span ending on a boundary, give or take float error, from
        // reaching into the next cell. For example, offset 0.05 with size 0.35 gives 2 cells,
        // while size 0.36 gives 3. Empty or negative spans still count as one cell.
        long cells = (long)Math.Ceiling((offsetMetres + sizeMetres) / 0.2 - 0.0001);
        return Math.Max(1, cells);
    }

    /// <summary>The exact rectangle in fractional cell units.</summary>
    public static (double X, double Y, double WidthCells, double HeightCells) RectCells(PartDef def, GridPart part)
    {
        var (x, y, w, h) = RectMetres(def, part);
        double u = 0.2;
        return (x / u, y / u, w / u, h / u);
    }

    /// <summary>The min/max cell bounds: snapped parts by their whole-cell corner and footprint, precise parts by their exact metric rectangle.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) CellSpan(PartDef def, GridPart part)
    {
        if (part.Precise)
        {
            var (x, y, wc, hc) = RectCells(def, part);
            return (x, y, x + wc, y + hc);
        }

        // A snapped part is measured by its whole-cell corner and footprint, and its offsets are
        // ignored.
        var (gw, gh) = PartOrientation.CellSize(part, def);
        return (part.GridX, part.GridY, part.GridX + gw, part.GridY + gh);
    }

    /// <summary>The exact rectangle in cell units with each edge rounded clear of the last few bits of its own floating-point error, since
    /// rotation can put edges slightly off lattice lines.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) TrueCellSpan(PartDef def, GridPart part)
    {
        var (x, y, wc, hc) = RectCells(def, part);
        return (CleanCells(x), CleanCells(y), CleanCells(x + wc), CleanCells(y + hc));
    }

    /// <summary>Cell coordinates rounded to six decimals, clearing the last few bits of accumulated rotation error.</summary>
    public static double CleanCells(double cells) => Math.Round(cells, 6, MidpointRounding.ToEven);

    /// <summary>Returns <paramref name="part"/> with its in-cell remainder pulled back into [0, one cell) by folding whole cells into its grid
    /// coordinates, or unchanged if it never strayed. A snapped part loses any metric remainder.</summary>
    public static GridPart Normalize(GridPart part)
    {
        double cell = 0.2;
        if (!part.Precise)
        {
            // A snapped part carries no metric remainder; a stray one is dropped.
            if (part.OffsetXMetres != 0d || part.OffsetYMetres != 0d) return new GridPart(part) { OffsetXMetres = 0d, OffsetYMetres = 0d };
            return part;
        }

        var (nx, ox) = Split(part.OffsetXMetres, cell);
        var (ny, oy) = Split(part.OffsetYMetres, cell);
        // A negative-zero offset counts as changed, so it is rewritten as +0 through Split.
        if (nx == 0 && ny == 0 && ox == part.OffsetXMetres && oy == part.OffsetYMetres && !double.IsNegative(part.OffsetXMetres) && !double.IsNegative(part.OffsetYMetres))
            return part;

        return new GridPart(part) { GridX = part.GridX + nx, GridY = part.GridY + ny, OffsetXMetres = ox, OffsetYMetres = oy };
    }

    private static (long Whole, double Remainder) Split(double metres, double cell)
    {
        if (!double.IsFinite(metres)) return (0, 0);
        // Clamping keeps q / cell far inside the long range before the cast.
        metres = Math.Clamp(metres, -2e13, 2e13);

        double q = Quantize(metres);
        // The 1e-9 nudge lets a value a hair under a boundary floor to it. For example, 0.6 / 0.2
        // is 2.9999999999999996, which would otherwise floor to 2.
        long whole = (long)Math.Floor(q / cell + 1e-9);
        double rem = q - whole * cell;
        // The nudge can leave a tiny negative remainder, which is pinned to zero.
        if (rem < 0d) rem = 0d;
        // A remainder within half a quantum of a full cell rolls into the next cell, keeping it in
        // [0, cell).
        if (rem >= cell - 5e-7) { whole++; rem = 0d; }
        // Adding +0d turns a negative zero into positive zero.
        return (whole, Quantize(rem) + 0d);
    }

    /// <summary>Snaps a metre value to the nearest millionth of a metre, the fixed precision the precise grid is quantised to.</summary>
    public static double Quantize(double metres) => Math.Round(metres, 6, MidpointRounding.ToEven);

    /// <summary>True when a metre value lands exactly on a cell boundary, to within numerical noise.</summary>
    public static bool IsWholeCells(double metres) => Math.Abs(metres / 0.2 - Math.Round(metres / 0.2)) <= WholeCellEpsilon;

    /// <summary>The part placed with its rectangle's corner at a frame-local metre position, choosing the snapped representation when every
    /// value lands on the lattice and the precise one otherwise.</summary>
    public static GridPart PlacedAt(GridPart part, PartDef def, double x0Metres, double y0Metres)
    {
        var (w, h) = RotatedMetres(def, part);
        double cell = 0.2;
        // The snapped form is used only when the origin and the turned size both fit the lattice.
        // Otherwise the part is stored precise, and Normalize folds whole cells into its grid.
        if (IsWholeCells(x0Metres) && IsWholeCells(y0Metres) && IsWholeCells(w) && IsWholeCells(h))
            return new GridPart(part) { Precise = false, OffsetXMetres = 0d, OffsetYMetres = 0d, GridX = (long)Math.Round(x0Metres / cell), GridY = (long)Math.Round(y0Metres / cell) };

        return Normalize(new GridPart(part) { Precise = true, GridX = 0, GridY = 0, OffsetXMetres = x0Metres, OffsetYMetres = y0Metres });
    }

    /// <summary>Returns <paramref name="part"/> shifted by a metre delta: whole-cell deltas move the integer cell, anything else places the part
    /// again by its metric origin.</summary>
    public static GridPart Translated(GridPart part, PartDef def, double dxMetres, double dyMetres)
    {
        if (dxMetres == 0d && dyMetres == 0d) return part;
        double cell = 0.2;

        // A whole-cell delta keeps the part's current form and its metric remainder.
        if (IsWholeCells(dxMetres) && IsWholeCells(dyMetres))
            return new GridPart(part)
            {
                GridX = part.GridX + (long)Math.Round(dxMetres / cell),
                GridY = part.GridY + (long)Math.Round(dyMetres / cell),
            };

        double x0 = part.OriginXMetres + dxMetres;
        double y0 = part.OriginYMetres + dyMetres;
        // Without a definition the size is unknown, so the part stays precise.
        return def != null ? PlacedAt(part, def, x0, y0) : Normalize(new GridPart(part) { Precise = true, GridX = 0, GridY = 0, OffsetXMetres = x0, OffsetYMetres = y0 });
    }

    /// <summary>True when two parts' rectangles share an edge at all.</summary>
    public static bool EdgeAdjacent(PartDef defA, GridPart a, PartDef defB, GridPart b) =>
        SharedSide(defA, a, defB, b) >= 0;

    /// <summary>True when the two parts share an edge and neither has switched off the face it meets the other on.</summary>
    public static bool ConnectedEdgeAdjacent(PartDef defA, GridPart a, PartDef defB, GridPart b)
    {
        int side = SharedSide(defA, a, defB, b);
        // Because + binds tighter than &, this is (side + 2) & 3, the face of b opposite a's side.
        return side >= 0 && !a.DisconnectsWorldFace(side) && !b.DisconnectsWorldFace(side + 2 & 3);
    }

    /// <summary>On which side of <paramref name="a"/> the two parts touch, or -1 when they share no edge.</summary>
    public static int SharedSide(PartDef defA, GridPart a, PartDef defB, GridPart b)
    {
        // When either part is precise, the metric rectangles decide.
        if (a.Precise || b.Precise)
            return PreciseSharedSide(defA, a, defB, b);

        var (wA, hA) = PartOrientation.CellSize(a, defA);
        var (wB, hB) = PartOrientation.CellSize(b, defB);

        // Snapped parts compare whole cells exactly. Left and right contact is checked before top
        // and bottom.
        if (a.GridX + wA == b.GridX || b.GridX + wB == a.GridX)
        {
            // Spans that only meet at a corner give NoSide, since the comparison is <=.
            if (a.GridY + hA <= b.GridY || b.GridY + hB <= a.GridY) return NoSide;
            return a.GridX + wA == b.GridX ? RightSide : LeftSide;
        }

        if (a.GridY + hA == b.GridY || b.GridY + hB == a.GridY)
        {
            if (a.GridX + wA <= b.GridX || b.GridX + wB <= a.GridX) return NoSide;
            return a.GridY + hA == b.GridY ? TopSide : BottomSide;
        }

        return NoSide;
    }

    private static int PreciseSharedSide(PartDef defA, GridPart a, PartDef defB, GridPart b)
    {
        var (ax, ay, w, h) = RectMetres(defA, a);
        var (bx, by, ow, oh) = RectMetres(defB, b);

        // The tolerance grows with the largest coordinate involved.
        double layout = double.Max(double.Max(double.Max(Math.Abs(ax), Math.Abs(ax + w)), double.Max(Math.Abs(ay), Math.Abs(ay + h))),
            double.Max(double.Max(Math.Abs(bx), Math.Abs(bx + ow)), double.Max(Math.Abs(by), Math.Abs(by + oh))));
        // EpsilonAt works in cells, so its result is scaled back to metres.
        double epsilon = PartFootprint.EpsilonAt(layout / 0.2) * 0.2;

        double minBond = MinBondMetres;
        // A small precise part needs only half its shorter side to bond, and never less than
        // epsilon. For example, a part 0.008 m wide lowers the bond to 0.004.
        if (a.Precise) minBond = Math.Min(minBond, 0.5 * Math.Min(w, h));
        if (b.Precise) minBond = Math.Min(minBond, 0.5 * Math.Min(ow, oh));
        minBond = Math.Max(minBond, epsilon);

        bool aRightMeetsB = Math.Abs(ax + w - bx) <= epsilon;
        bool aLeftMeetsB = Math.Abs(bx + ow - ax) <= epsilon;
        double overY = Math.Min(ay + h, by + oh) - Math.Max(ay, by);
        if ((aRightMeetsB || aLeftMeetsB) && overY >= minBond)
            return aRightMeetsB ? RightSide : LeftSide;

        bool aTopMeetsB = Math.Abs(ay + h - by) <= epsilon;
        bool aBottomMeetsB = Math.Abs(by + oh - ay) <= epsilon;
        double overX = Math.Min(ax + w, bx + ow) - Math.Max(ax, bx);
        if ((aTopMeetsB || aBottomMeetsB) && overX >= minBond)
            return aTopMeetsB ? TopSide : BottomSide;

        return NoSide;
    }
}
