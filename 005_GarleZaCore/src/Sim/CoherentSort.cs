using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GarleZa.Core.Sim;

/// <summary>
/// Sorting that exploits inter-tick coherence. When the input holds the same vessels as the
/// previous sort, in the same or a different order, the previous sorted arrangement is replayed
/// and finished by a bounded insertion sort; ties and inputs that moved too far fall back to a
/// full sort.
/// </summary>
internal static class CoherentSort
{
    /// <summary>
    /// The previous sort's outcome, kept by the caller across ticks so an unchanged or slightly
    /// moved input can be replayed.
    /// </summary>
    internal sealed class Order
    {
        /// <summary>
        /// Sorted describes a replayable arrangement of Input only while this is true.
        /// </summary>
        internal bool Valid;
        // Sorts left to skip the coherent path after the input moved too far.
        internal int SkipCoherent;
        /// <summary>
        /// Doubles on each consecutive overrun: 1, 2, 4, 8, then capped at 16. It is reset by a
        /// coherent success.
        /// </summary>
        internal int CoherentBackoff;
        // The cached sorter for this order's item and comparer types.
        internal object Sorter;
        internal readonly List<Vessel> Input = [];
        /// <summary>
        /// Sorted[k] is the input index of the item placed at sorted position k.
        /// </summary>
        internal int[] Sorted = [];
        internal int[] Work = [];
        // Index buffer used only by the plain sort.
        internal int[] Permutation = [];
    }

    /// <summary>
    /// Shared by every Order and thread. Interlocked gives each pass a stamp no earlier pass used,
    /// so stale vessel caches never match.
    /// </summary>
    private static long _nextStamp;
    /// <summary>
    /// For example, 100 items allow 800 shifts before the replay is abandoned.
    /// </summary>
    private const int MaxMovesPerElement = 8;
    private const int MaxCoherentBackoff = 16;

    public static void Sort<T>(
        List<T> items, List<T> scratch, Order previous, Comparison<T> comparison)
        where T : struct, IVesselCandidate =>
        Sort<T, ComparisonOrder<T>>(items, scratch, previous, new(comparison));

    public static void Sort<T, TOrder>(List<T> items,
        List<T> scratch, Order previous, TOrder order)
        where T : struct, IVesselCandidate
        where TOrder : struct, IOrder<T>
    {
        var coherent = items.Count >= 2 && !SimFastPaths.Disabled;
        if (coherent && previous.SkipCoherent > 0)
        {
            previous.SkipCoherent--;
            coherent = false;
        }
        var handled = coherent
            && TryCoherent(items, scratch, previous, order);
        if (!handled)
        {
            // Invalidated first; it becomes valid again only if every vessel is distinct.
            previous.Valid = false;
            previous.Input.Clear();
            for (var k = 0; k < items.Count; k++)
                previous.Input.Add(items[k].Vessel);

            // Each vessel's cache records its input index under a fresh stamp. A duplicate
            // vessel clears the flag: its answer is not replayable.
            var stamp = Interlocked.Increment(ref _nextStamp);
            var distinct = true;
            for (var i = 0; i < items.Count; i++)
            {
                var caches = items[i].Vessel.Caches ??= new();
                if (caches.SortStamp == stamp)
                    distinct = false;
                caches.SortStamp = stamp;
                caches.SortIndex = i;
            }

            PlainSort(items, scratch, previous, order);

            if (distinct && items.Count >= 2)
            {
                if (previous.Sorted.Length < items.Count)
                {
                    previous.Sorted = new int[items.Count];
                    previous.Work = new int[items.Count];
                }
                // Each item still carries its pre-sort input index in its vessel cache, so this
                // records the permutation just applied.
                for (var i = 0; i < items.Count; i++)
                    previous.Sorted[i] = items[i].Vessel.Caches.SortIndex;
                previous.Valid = true;
            }
        }
        // Scratch holds no items between calls.
        scratch.Clear();
    }

    /// <summary>
    /// Sorts an index permutation and then applies it to the items, falling back to sorting the
    /// items themselves when any two compare equal.
    /// </summary>
    private static void PlainSort<T, TOrder>(
        List<T> items, List<T> scratch, Order previous, TOrder order)
        where T : struct, IVesselCandidate
        where TOrder : struct, IOrder<T>
    {
        var n = items.Count;
        var span = CollectionsMarshal.AsSpan(items);
        // Cached on the caller's Order, so the steady state allocates no delegates.
        var sorter = previous.Sorter as Sorter<T, TOrder>;
        if (sorter is null)
            previous.Sorter = sorter = new Sorter<T, TOrder>();
        // Items must be set before ByIndex runs, because index comparisons read through it.
        sorter.Items = items;
        sorter.Order = order;
        try
        {
            if (n < 2 || SimFastPaths.Disabled)
            {
                span.Sort(sorter.ByItem);
                return;
            }

            if (previous.Permutation.Length < n)
                previous.Permutation = new int[n];
            var permutation = previous.Permutation.AsSpan(0, n);
            for (var i = 0; i < n; i++)
                permutation[i] = i;
            // Sorts indices into the unmoved items; the items are reordered once afterwards
            // through scratch.
            permutation.Sort(sorter.ByIndex);

            // A tie leaves the index order open, so the items are sorted directly instead.
            for (var i = 1; i < n; i++)
                if (order.Compare(in span[permutation[i - 1]], in span[permutation[i]]) == 0)
                {
                    span.Sort(sorter.ByItem);
                    return;
                }

            scratch.Clear();
            if (scratch.Capacity < n)
                scratch.Capacity = n;
            for (var i = 0; i < n; i++)
                scratch.Add(span[permutation[i]]);
            CollectionsMarshal.AsSpan(scratch).CopyTo(span);
        }
        finally
        {
            // The cached sorter must not keep the caller's list alive.
            sorter.Items = null;
        }
    }

    ///<returns>Whether the sort has been handled.</returns>
    private static bool TryCoherent<T, TOrder>(
        List<T> items, List<T> scratch, Order previous, TOrder order)
        where T : struct, IVesselCandidate
        where TOrder : struct, IOrder<T>
    {
        var n = items.Count;
        if (!previous.Valid)
            return false;

        var input = previous.Input;
        // Vessels are compared by reference, position by position.
        var match = input.Count == n;
        for (var i = 0; match && i < n; i++)
            match = input[i] == items[i].Vessel;

        scratch.Clear();
        if (scratch.Capacity < n)
            scratch.Capacity = n;
        var sorted = previous.Sorted;
        if (previous.Work.Length < n)
            previous.Work = new int[n];
        var work = previous.Work;
        var span = CollectionsMarshal.AsSpan(items);
        if (match)
        {
            // Identical input: a pure lookup, no comparisons, no index stamping.
            for (var k = 0; k < n; k++)
            {
                work[k] = sorted[k];
                scratch.Add(span[sorted[k]]);
            }
        }
        else
        {
            // A fresh stamp marks each current vessel with its new index. A vessel seen twice in
            // this input aborts the replay.
            var stamp = Interlocked.Increment(ref _nextStamp);
            for (var i = 0; i < n; i++)
            {
                var caches = span[i].Vessel.Caches ??= new();
                if (caches.SortStamp == stamp)
                    return false;
                caches.SortStamp = stamp;
                caches.SortIndex = i;
            }
            // Walks the previous sorted order and takes each vessel still present. Setting
            // SortIndex to -1 marks it taken. Vessels that left carry an older stamp and are
            // skipped.
            for (var k = 0; k < input.Count; k++)
            {
                var caches = input[sorted[k]].Caches;
                if (caches is { SortStamp: var s } && s == stamp && caches.SortIndex >= 0)
                {
                    work[scratch.Count] = caches.SortIndex;
                    scratch.Add(span[caches.SortIndex]);
                    caches.SortIndex = -1;
                }
            }
            // Vessels new to this input go at the end, in input order, for the insertion pass to
            // place.
            for (var i = 0; i < n; i++)
                if (span[i].Vessel.Caches.SortIndex >= 0)
                {
                    work[scratch.Count] = i;
                    scratch.Add(span[i]);
                }

            // Only reachable when the previous input held a vessel twice.
            if (scratch.Count != n)
                return false;
        }

        // Insertion finish from the previous arrangement, bounded by a move budget. A tie or an
        // exhausted budget gives the sort back to the plain sort.
        var scattered = CollectionsMarshal.AsSpan(scratch);
        // Long, so the budget cannot overflow for large n.
        var moves = (long)MaxMovesPerElement * n;
        for (var i = 1; i < n; i++)
        {
            var r = order.Compare(in scattered[i - 1], in scattered[i]);
            // A tie returns without backoff. Only a move overrun delays the next coherent attempt.
            if (r == 0)
                return false;                   // a tie run: the plain sort owns it
            if (r > 0)
            {
                var element = scattered[i];
                var from = work[i];
                scattered[i] = scattered[i - 1];
                work[i] = work[i - 1];
                // Every shift, including this first one, spends one move.
                if (--moves < 0)
                    return MovedTooFar(previous);
                var j = i - 2;
                while (j >= 0)
                {
                    var c = order.Compare(in scattered[j], in element);
                    if (c == 0)
                        return false;
                    if (c < 0)
                        break;
                    scattered[j + 1] = scattered[j];
                    work[j + 1] = work[j];
                    j--;
                    if (--moves < 0)
                        return MovedTooFar(previous);
                }
                scattered[j + 1] = element;
                work[j + 1] = from;
            }
        }

        // Confirm no two neighbours of the finished order compare equal.
        for (var i = 1; i < n; i++)
            if (order.Compare(in scattered[i - 1], in scattered[i]) == 0)
                return false;

        // Remember the new input for the next replay.
        if (!match)
        {
            // Input and Sorted are replaced only on success, so a failed replay leaves Valid false
            // through the caller's fallback.
            input.Clear();
            for (var i = 0; i < n; i++)
                input.Add(span[i].Vessel);
            if (sorted.Length < n)
                previous.Sorted = sorted = new int[n];
        }

        // Commit the sorted items and the permutation that produced them.
        scattered.CopyTo(span);
        for (var i = 0; i < n; i++)
            sorted[i] = work[i];
        // A success clears the backoff, so the next overrun starts again at 1.
        previous.CoherentBackoff = 0;
        return true;
    }

    private static bool MovedTooFar(Order previous)
    {
        // For example, consecutive overruns skip 1, 2, 4, 8, 16, 16 sorts.
        previous.CoherentBackoff = Math.Min(MaxCoherentBackoff, Math.Max(1, 2 * previous.CoherentBackoff));
        previous.SkipCoherent = previous.CoherentBackoff;
        return false;
    }

    private readonly struct ComparisonOrder<T> : IOrder<T>
    {
        private readonly Comparison<T> _comparison;

        public ComparisonOrder(Comparison<T> comparison) => _comparison = comparison;

        public int Compare(in T x, in T y) => _comparison(x, y);
    }

    // Holds the comparison delegates once, so repeated sorts allocate none.
    private sealed class Sorter<T, TOrder>
        where TOrder : struct, IOrder<T>
    {
        /// <summary>
        /// Set only for the duration of one plain sort.
        /// </summary>
        internal List<T> Items;
        internal TOrder Order;
        internal readonly Comparison<int> ByIndex;
        internal readonly Comparison<T> ByItem;

        internal Sorter()
        {
            ByIndex = CompareIndices;
            ByItem = CompareItems;
        }

        private int CompareIndices(int x, int y)
        {
            var span = CollectionsMarshal.AsSpan(Items);
            return Order.Compare(in span[x], in span[y]);
        }

        private int CompareItems(T x, T y) => Order.Compare(in x, in y);
    }

    internal interface IOrder<T>
    {
        int Compare(in T x, in T y);
    }
}
