namespace GarleZa.Engine;

internal sealed partial class RootCanvasLayout
{
    /// <summary>The run of items after lifted range <paramref name="slot"/>: up to the next lifted range, or the end.</summary>
    internal static Range RunAfter(ReadOnlySpan<Range> lifted, int slot, int itemCount)
        => new(lifted[slot].To, slot + 1 < lifted.Length ? lifted[slot + 1].From : itemCount);

    /// <summary>The items before the first lifted range, which the root draws itself.</summary>
    private static Range Head(ReadOnlySpan<Range> lifted, int itemCount)
        => new(0, lifted.Length > 0 ? lifted[0].From : itemCount);

    /// <summary>For each new lifted range and each run after it, the old slot that held exactly the same
    /// span, or -1. Ranges ascend and never overlap, so no old slot matches twice.</summary>
    private static void Match(ReadOnlySpan<Range> oldLifted, ReadOnlySpan<Range> newLifted, int itemCount,
        Span<int> liftedCanvas, Span<int> runCanvas)
    {
        for (int i = 0; i < newLifted.Length; i++)
        {
            liftedCanvas[i] = runCanvas[i] = -1;
            Range run = RunAfter(newLifted, i, itemCount);
            for (int j = 0; j < oldLifted.Length; j++)
            {
                if (oldLifted[j] == newLifted[i]) liftedCanvas[i] = j;
                if (RunAfter(oldLifted, j, itemCount) == run) runCanvas[i] = j;
            }
        }
    }

    /// <summary>The slot whose run holds item <paramref name="item"/>, or -1 when the item is lifted or in the head.</summary>
    internal int RunSlotHolding(int item)
    {
        ReadOnlySpan<Range> lifted = Ranges;
        for (int i = 0; i < lifted.Length; i++)
        {
            Range run = RunAfter(lifted, i, _itemCount);
            if (item >= run.From && item < run.To) return i;
        }
        return -1;
    }
}
