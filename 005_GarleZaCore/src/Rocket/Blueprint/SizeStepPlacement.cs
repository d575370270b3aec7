using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Where a part has to move when its box does, from the neighbours now.
/// </summary>
/// <remarks>
/// <para>
/// The placement is worked out from where the neighbours actually are.
/// <br/>
/// <b>Horizontally</b>, a part whose mirror twin touches its right side keeps its right edge, and one
/// whose twin touches its left side keeps its left edge. Otherwise a part with partners on its left only
/// keeps its left edge, one with partners on its right only keeps its right edge, and any other part
/// keeps its centre.
/// <br/>
/// <b>Vertically</b>, a part with something above and nothing below keeps its top; every other part
/// keeps its foot.
/// <br/>
/// Then each group of touching neighbours on a side whose face moved is shifted by what that face moved.
/// A group is left where it is when it reaches the mirror twin, when it also touches the part on another
/// side, or when one of its parts was already shifted by a different amount.
/// </para>
/// <para>
/// Everything works in one frame - the part's own, unrotated one. A part turned by an odd number of
/// quarter turns has its x and y swapped going in, and the result and the shifts are swapped back.
/// </para>
/// <para>
/// <see cref="Resize"/> works in whole grid cells and shifts the neighbours by whole cells;
/// <see cref="ResizeExact"/> works in metres, at 0.2 m to the cell, and shifts them by exactly what they moved.
/// </para>
/// </remarks>
public static class SizeStepPlacement
{
    // The four sides a neighbour can touch the part on, as indices into the per-side lists.
    private const int Left = 0;
    private const int Right = 1;
    private const int Below = 2;
    private const int Above = 3;

    /// <summary>
    /// Where a resized part belongs and where the parts it shifts belong, all on the blueprint's grid.
    /// </summary>
    /// <remarks>
    /// <see cref="Shifts"/> is one list rather than one per axis because a shift carries both: a part
    /// above or below moves sideways with the part's centre too. Each part appears in the list at most once.
    /// </remarks>
    public sealed class Plan
    {
        /// <summary>The resized part's grid X.</summary>
        public required long X { get; init; }

        /// <summary>The resized part's grid Y.</summary>
        public required long Y { get; init; }

        /// <summary>The parts the step moves, each with how far. Empty when nothing moves.</summary>
        public required IReadOnlyList<Shift> Shifts { get; init; }
    }

    /// <summary>One part a step pushed along, and the whole-cell offset it was moved by.</summary>
    public readonly record struct Shift(string InstanceId, long Dx, long Dy);

    /// <summary>
    /// Where a metres-sized part belongs and where the parts it shifts belong, in metres.
    /// </summary>
    public sealed class ExactPlan
    {
        public required double XMetres { get; init; }
        public required double YMetres { get; init; }

        /// <summary>Only the parts the step moves, and for each the metres it moved by.</summary>
        public required IReadOnlyList<ExactShift> Shifts { get; init; }
    }

    /// <summary>One part the metres step pushed along, and the offset in metres it was moved by.</summary>
    public readonly record struct ExactShift(string InstanceId, double DxMetres, double DyMetres);

    /// <summary>
    /// The size step's placement in metres rather than cells: it lays the part out in exact cell spans
    /// (see <see cref="PartPlacement.CellSpan"/>) and converts the result back to metres.
    /// </summary>
    public static ExactPlan ResizeExact(
        GridBlueprint blueprint,
        GridPart part,
        PartDef oldDef,
        (double Width, double Height) newSizeMetres,
        Func<string, PartDef?> lookup,
        string? mirrorTwinId = null,
        bool moveAttached = true)
    {
        // Sizes arrive in metres and Solve works in cells, at 0.2 m to the cell, so a 1.0 m width
        // becomes 5 cells. Results are multiplied back on the way out.
        double cell = 0.2;
        var (left, bottom, right, top) = PartPlacement.CellSpan(oldDef, part);
        // Halving is exact here, so a centred part may come to rest on a half cell.
        var (x, y, moves) = Solve(
            blueprint, part,
            new Box(left, bottom, right, top),
            (newSizeMetres.Width / cell, newSizeMetres.Height / cell), lookup, mirrorTwinId, false);

        // The shifts come back in cells and are handed on in metres.
        var shifts = new List<ExactShift>(moveAttached ? moves.Count : 0);
        // With moveAttached off, the part is still placed but no neighbour is reported as moved.
        if (moveAttached)
        {
            foreach (var (instanceId, dx, dy) in moves)
                shifts.Add(new ExactShift(instanceId, dx * cell, dy * cell));
        }

        return new ExactPlan { XMetres = x * cell, YMetres = y * cell, Shifts = shifts };
    }

    /// <summary>
    /// The size step's placement: where the box rests after the growth, and how far the neighbours
    /// move along, in whole grid cells.
    /// </summary>
    public static Plan Resize(
        GridBlueprint blueprint,
        GridPart part,
        (long Width, long Height) oldSize,
        (long Width, long Height) newSize,
        Func<string, PartDef?> lookup,
        string? mirrorTwinId = null,
        bool moveAttached = true)
    {
        // The old box is the grid position plus the old size in cells, and whole-cell halving
        // keeps every result on the grid.
        var (x, y, moves) = Solve(
            blueprint, part,
            new Box(part.GridX, part.GridY, part.GridX + oldSize.Width, part.GridY + oldSize.Height),
            (newSize.Width, newSize.Height), lookup, mirrorTwinId, true);

        var shifts = new List<Shift>(moveAttached ? moves.Count : 0);
        if (moveAttached)
        {
            foreach (var (instanceId, dx, dy) in moves)
                shifts.Add(new Shift(instanceId, (long)Math.Round(dx), (long)Math.Round(dy)));
        }

        return new Plan { X = (long)Math.Round(x), Y = (long)Math.Round(y), Shifts = shifts };
    }

    /// <summary>
    /// Where the box stands once grown, and how far every group of neighbours moves along with it;
    /// the caller turns that into a true placement.
    /// </summary>
    /// <remarks>
    /// Works on doubles, because the same maths runs at two precisions - whole cells and metres. With
    /// <paramref name="wholeCells"/> set, halving truncates so the results stay on the grid.
    /// <br/>
    /// <paramref name="oldBox"/> is the box the part occupies now and <paramref name="newSize"/> its new
    /// size, both in the blueprint's axes; a part turned by an odd number of quarter turns has them
    /// swapped into its own frame, and the result is swapped back.
    /// </remarks>
    private static (double X, double Y, List<(string InstanceId, double Dx, double Dy)> Moves) Solve(
        GridBlueprint blueprint,
        GridPart part,
        Box oldBox,
        (double Width, double Height) newSize,
        Func<string, PartDef?> lookup,
        string? mirrorTwinId,
        bool wholeCells)
    {
        // A quarter-turned part is worked in its own frame: x and y swap, so its left and right partners
        // are the ones above and below on screen.
        bool transposed = (part.Rotation & 1) == 1;

        // Everything from here works in the part's own frame, and the result and the shifts are
        // swapped back at the end.
        var o = Frame(transposed, oldBox);
        if (transposed)
            newSize = (newSize.Height, newSize.Width);
        double oldWidth = o.X1 - o.X0;

        // The part's neighbours in the same frame, each turned into the box's frame.
        var boxIds = new List<string>(blueprint.Parts.Count);
        var boxes = new List<Box>(blueprint.Parts.Count);
        foreach (var other in blueprint.Parts)
        {
            // Only parts in the same frame can be neighbours.
            if (other.InstanceId == part.InstanceId || other.FrameId != part.FrameId)
                continue;

            // A part whose catalog id does not resolve is neither a neighbour nor shifted.
            var otherDef = lookup(other.CatalogId);
            if (otherDef == null)
                continue;

            // boxIds and boxes stay index-aligned, so index i names the same part in both.
            boxIds.Add(other.InstanceId);
            // Neighbour boxes are built the same way as the part's old box in each mode, so faces
            // compare like for like.
            if (wholeCells)
            {
                var (cellWidth, cellHeight) = PartOrientation.CellSize(other, otherDef);
                boxes.Add(Frame(transposed, new Box(other.GridX, other.GridY, other.GridX + cellWidth, other.GridY + cellHeight)));
            }
            else
            {
                var (left, bottom, right, top) = PartPlacement.CellSpan(otherDef, other);
                boxes.Add(Frame(transposed, new Box(left, bottom, right, top)));
            }
        }

        // Which neighbours touch the part, by side. The mirror twin is kept apart: it never drives a
        // shift, and a group that reaches it stays where it is.
        var sides = new List<int>[4];
        for (int side = 0; side < 4; side++)
            sides[side] = new List<int>();

        // twin stays -1 when no part has mirrorTwinId, and then no group is ever dropped for
        // reaching it.
        int twin = -1;
        bool twinLeft = false, twinRight = false;

        for (int i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            // The twin goes into no side list, so it never seeds a group.
            if (boxIds[i] == mirrorTwinId)
            {
                twin = i;
                twinLeft = b.TouchesLeftOf(o);
                twinRight = o.TouchesLeftOf(b);
                continue;
            }

            // Contact needs a shared stretch, so a neighbour meeting only at a corner lands in no
            // list.
            if (b.TouchesLeftOf(o))
                sides[Left].Add(i);
            if (o.TouchesLeftOf(b))
                sides[Right].Add(i);
            if (b.TouchesBelow(o))
                sides[Below].Add(i);
            if (o.TouchesBelow(b))
                sides[Above].Add(i);
        }

        // Only partners other than the twin count here.
        bool partnerLeft = sides[Left].Count > 0;
        bool partnerRight = sides[Right].Count > 0;

        // Horizontally: hold the edge the twin touches, else the edge the partners touch on one side
        // only, else keep the centre.
        double x = twinRight ? o.X1 - newSize.Width
            : twinLeft ? o.X0
            : partnerLeft && !partnerRight ? o.X0
            : partnerRight && !partnerLeft ? o.X1 - newSize.Width
            : o.X0 + Half(oldWidth - newSize.Width, wholeCells);

        // Vertically: with something above and nothing below the part keeps its top, else its foot.
        double y = sides[Above].Count > 0 && sides[Below].Count == 0 ? o.Y1 - newSize.Height : o.Y0;

        // Worked example, old box 10..14 growing to width 7 with no partners: whole cells give x =
        // 10 + Truncate(-1.5) = 9, so the new box is 9..16. Exact halving gives 8.5..15.5.
        var n = new Box(x, y, x + newSize.Width, y + newSize.Height);
        // Twice the centre movement, halved. For 9..16 against 10..14, that is (25 - 24) / 2 =
        // 0.5, which truncates to 0 in whole cells.
        double centreShift = Half(n.X0 + n.X1 - o.X0 - o.X1, wholeCells);

        // How far each face moved; parts above and below follow the centre sideways as well.
        var deltas = new (double Dx, double Dy)[4];
        // A growing box gives a negative left delta and a positive right delta.
        deltas[Left] = (n.X0 - o.X0, 0d);
        deltas[Right] = (n.X1 - o.X1, 0d);
        deltas[Below] = (centreShift, n.Y0 - o.Y0);
        deltas[Above] = (centreShift, n.Y1 - o.Y1);

        var moves = new List<(string InstanceId, double Dx, double Dy)>();
        var moved = new Dictionary<int, (double Dx, double Dy)>();
        for (int side = 0; side < 4; side++)
        {
            var delta = deltas[side];
            // A side is skipped when its face did not move or nothing touches it.
            if ((delta.Dx == 0d && delta.Dy == 0d) || sides[side].Count == 0)
                continue;

            var group = Group(boxes, sides[side], twin);
            // A group is dropped when it reaches the twin, or when it also touches the part on
            // another side, since one shift cannot follow two faces.
            if (group == null || LoopsBack(group, sides, side))
                continue;

            // A part already moved by a different amount keeps the whole group in place.
            bool conflict = false;
            foreach (int index in group)
            {
                // An earlier side that moved a part by the same amount is no conflict, and the
                // part is not listed twice.
                if (moved.TryGetValue(index, out var earlier) && earlier != delta)
                {
                    conflict = true;
                    break;
                }
            }

            if (conflict)
                continue;

            foreach (int index in group)
            {
                // Sides run in the order left, right, below, above, so the first one to move a
                // part wins. The offset is swapped back for a transposed part.
                if (moved.TryAdd(index, delta))
                    moves.Add(transposed ? (boxIds[index], delta.Dy, delta.Dx) : (boxIds[index], delta.Dx, delta.Dy));
            }
        }

        // X and y go back to the blueprint's axes.
        return transposed ? (y, x, moves) : (x, y, moves);
    }

    /// <summary>Half of a span, whole on the size cycle's grid and exact otherwise - the one place the two growths differ.</summary>
    private static double Half(double value, bool wholeCells) =>
        wholeCells ? Math.Truncate(value / 2) : value / 2;

    /// <summary>The box in the part's own frame: x and y swapped for a quarter-turned part.</summary>
    private static Box Frame(bool transposed, Box b) =>
        transposed ? new Box(b.Y0, b.X0, b.Y1, b.X1) : b;

    /// <summary>
    /// Every box connected to the seeds through touching boxes, or null when the group reaches the twin.
    /// </summary>
    private static HashSet<int>? Group(List<Box> boxes, List<int> seeds, int twin)
    {
        // The seeds need not touch each other, and anything touching any of them joins the group.
        var group = new HashSet<int>(seeds);
        var queue = new Queue<int>(seeds);
        while (queue.Count > 0)
        {
            var current = boxes[queue.Dequeue()];
            for (int i = 0; i < boxes.Count; i++)
            {
                if (group.Contains(i) || !current.Touches(boxes[i]))
                    continue;

                // The twin is reached only through touching, since it is never among the seeds.
                if (i == twin)
                    return null;

                group.Add(i);
                queue.Enqueue(i);
            }
        }

        return group;
    }

    /// <summary>Whether the group also touches the part on a side other than <paramref name="side"/>.</summary>
    private static bool LoopsBack(HashSet<int> group, List<int>[] sides, int side)
    {
        // The group's own seeds sit in sides[side], which is skipped, so only a contact through
        // another face counts.
        for (int other = 0; other < sides.Length; other++)
        {
            if (other == side)
                continue;

            foreach (int index in sides[other])
            {
                if (group.Contains(index))
                    return true;
            }
        }

        return false;
    }

    /// <summary>An axis-aligned box, y growing upward.</summary>
    private readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>Whether this box's right face meets the other's left face along a shared stretch.</summary>
        public bool TouchesLeftOf(Box other) =>
            Meets(X1, other.X0) && Overlaps(Y0, Y1, other.Y0, other.Y1);

        /// <summary>Whether this box's top face meets the other's bottom face along a shared stretch.</summary>
        public bool TouchesBelow(Box other) =>
            Meets(Y1, other.Y0) && Overlaps(X0, X1, other.X0, other.X1);

        /// <summary>
        /// Contact on any of the four faces, in either direction.
        /// </summary>
        public bool Touches(Box other) =>
            TouchesLeftOf(other) || other.TouchesLeftOf(this) || TouchesBelow(other) || other.TouchesBelow(this);

        /// <summary>
        /// Faces within 1e-4 cell count as meeting, which absorbs floating-point drift in metre
        /// spans.
        /// </summary>
        private static bool Meets(double a, double b) => Math.Abs(a - b) <= 1e-4;

        /// <summary>
        /// The overlap must go beyond 1e-4 at both ends, so boxes that share only a corner do not
        /// overlap.
        /// </summary>
        private static bool Overlaps(double a0, double a1, double b0, double b1) =>
            a0 < b1 - 1e-4 && a1 > b0 + 1e-4;
    }
}
