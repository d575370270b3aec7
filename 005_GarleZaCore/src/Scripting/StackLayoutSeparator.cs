namespace GarleZa.Core.Scripting;

/// <summary>A stack's rectangle: anchor position plus measured size.</summary>
public readonly record struct StackBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Strict comparisons: boxes that only share an edge do not overlap, so with a gap of 0 a
    /// pushed box sits flush under the other.
    /// </summary>
    public bool Overlaps(StackBox other)
        => X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}

/// <summary>
/// The canvas's block-overlap rule: stacks are anchored at stored positions and RENDERED where
/// they don't overlap. A <see cref="StackBox"/> is one stack's footprint, already measured — the
/// UI owns measurement (a block's width is content-dependent), this owns the placement.
/// </summary>
public static class StackLayoutSeparator
{
    /// <summary>
    /// Where each box actually lands, in input order: sorted by anchor (top-to-bottom, then
    /// left-to-right) and pushed DOWN past any placed box it overlaps. Below, never above: a
    /// stack's handle sits at its own top, so downward-only keeps every grab point's position
    /// identical before and after — no jump on release. NOT a pairwise-position fixpoint — a
    /// box pushed below one box can land on top of the one beneath it; the walk re-checks every
    /// placed box until the position is clear. Terminates: each push is to some placed Bottom
    /// strictly greater than the position being tested.
    /// </summary>
    public static StackBox[] Separate(IReadOnlyList<StackBox> boxes, double gap)
    {
        var result = new StackBox[boxes.Count];
        var order = new int[boxes.Count];
        for (var i = 0; i < order.Length; i++) order[i] = i;

        Array.Sort(order, (a, b) =>
        {
            // The index tie-break makes the order total, so equal anchors place the same way every
            // time although Array.Sort is unstable.
            var byY = boxes[a].Y.CompareTo(boxes[b].Y);
            if (byY != 0) return byY;
            var byX = boxes[a].X.CompareTo(boxes[b].X);
            return byX != 0 ? byX : a.CompareTo(b);
        });

        var placedList = new List<StackBox>(boxes.Count);
        foreach (var index in order)
        {
            var box = boxes[index];
            // At most one push per placed box plus a final check; whatever Y the box holds when
            // the loop ends is used.
            for (var guard = 0; guard <= placedList.Count; guard++)
            {
                var clash = -1;
                for (var p = 0; p < placedList.Count; p++)
                {
                    if (box.Overlaps(placedList[p])) { clash = p; break; }
                }
                if (clash < 0) break;
                // E.g. a placed box at Y 0 with height 40 and gap 8 moves a box anchored at Y 10
                // to Y 48, keeping its X.
                box = box with { Y = placedList[clash].Bottom + gap };
            }
            // Results are written back by input index, not in sorted order.
            result[index] = box;
            placedList.Add(box);
        }
        return result;
    }
}
