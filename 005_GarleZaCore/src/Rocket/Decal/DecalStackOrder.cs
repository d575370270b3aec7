namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// List order is stack order. Index 0 is the bottom decal, and higher indices paint over lower
/// ones.
/// </summary>
public static class DecalStackOrder
{
    /// <summary>
    /// Moves each selected decal one step. Stepping forward puts it past the nearest overlapping unselected
    /// decal above it. Stepping back puts it below the nearest overlapping unselected decal under it. Null when
    /// nothing moves.
    /// </summary>
    public static IReadOnlyList<Decal>? Step(
        IReadOnlyList<Decal> decals,
        IReadOnlySet<string> selected,
        bool forward)
    {
        var order = new List<Decal>(decals);
        var moved = false;

        if (forward)
        {
            // The walk goes top-down, so a decal moved up lands among indices already visited and
            // moves at most once. The top decal cannot rise, so the walk starts one below it.
            for (var index = order.Count - 2; index >= 0; index--)
            {
                var decal = order[index];
                if (!selected.Contains(decal.InstanceId))
                    continue;

                for (var above = index + 1; above < order.Count; above++)
                {
                    // Only unselected decals count as the decal to step past.
                    if (selected.Contains(order[above].InstanceId) || !Overlap(decal, order[above]))
                        continue;

                    order.RemoveAt(index);
                    // After RemoveAt shifts the rest down, inserting at above puts the decal just
                    // past the overlapping one. Non-overlapping decals in between are skipped.
                    order.Insert(above, decal);
                    moved = true;
                    break;
                }
            }
        }
        else
        {
            // This mirrors the forward walk bottom-up. The bottom decal cannot sink.
            for (var index = 1; index < order.Count; index++)
            {
                var decal = order[index];
                if (!selected.Contains(decal.InstanceId))
                    continue;

                for (var below = index - 1; below >= 0; below--)
                {
                    if (selected.Contains(order[below].InstanceId) || !Overlap(decal, order[below]))
                        continue;

                    order.RemoveAt(index);
                    // Because below is less than index, the removal leaves that slot in place, and
                    // the insert pushes the overlapping decal up.
                    order.Insert(below, decal);
                    moved = true;
                    break;
                }
            }
        }

        return moved ? order : null;
    }

    /// <summary>
    /// Moves the whole selection to the top (or to the bottom). Null when it is already there, or when nothing
    /// is selected.
    /// </summary>
    public static IReadOnlyList<Decal>? ToExtreme(
        IReadOnlyList<Decal> decals,
        IReadOnlySet<string> selected,
        bool front)
    {
        var group = new List<Decal>();
        var rest = new List<Decal>(decals.Count);
        foreach (var decal in decals)
            (selected.Contains(decal.InstanceId) ? group : rest).Add(decal);

        if (group.Count == 0)
            return null;

        var order = new List<Decal>(decals.Count);
        // Both partitions keep their original relative order.
        order.AddRange(front ? rest : group);
        order.AddRange(front ? group : rest);

        // Null when nothing moves, rather than an equal list
        for (var index = 0; index < order.Count; index++)
        {
            // order has the same count as decals, so the positions line up. Any changed reference
            // means something moved.
            if (!ReferenceEquals(order[index], decals[index]))
                return order;
        }
        return null;
    }

    /// <summary>
    /// How many overlapping decals sit under <paramref name="instanceId"/> and how many sit over it.
    /// </summary>
    public static (int Below, int Above) Neighbors(IReadOnlyList<Decal> decals, string instanceId)
    {
        // The first decal with the id counts, and an unknown id gives (0, 0).
        var index = -1;
        for (var i = 0; i < decals.Count; i++)
        {
            if (decals[i].InstanceId == instanceId)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
            return (0, 0);

        var below = 0;
        var above = 0;
        // Every overlapping decal on each side is counted, not only the adjacent ones.
        for (var other = 0; other < decals.Count; other++)
        {
            if (other == index || !Overlap(decals[index], decals[other]))
                continue;

            if (other < index) below++;
            else above++;
        }
        return (below, above);
    }

    /// <summary>Two decals overlap when they share a frame and their outlines intersect.</summary>
    public static bool Overlap(Decal a, Decal b)
        => a.FrameId == b.FrameId
         && DecalHostShape.Overlaps(DecalHostShape.DecalOutline(a), DecalHostShape.DecalOutline(b));
}
