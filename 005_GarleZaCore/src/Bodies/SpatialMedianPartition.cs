using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Introselect-style placement over k-d build keys. The median element lands exactly
/// where a full comparison sort puts it, so the tree built from these keys is the
/// tree the sort had produced.
/// </summary>
internal static class SpatialMedianPartition
{
    /// <summary>
    /// Leaves order[start + count / 2] holding the index whose key a full ascending sort would put
    /// there. Only that slot is placed exactly; the rest of the range is just partitioned around
    /// it.
    /// </summary>
    internal static void Select(int[] order, int start, int count, double[] keys)
    {
        int target = start + count / 2;
        int lo = start, hi = start + count - 1;
        // Caps the partition rounds, after which the remaining range is sorted outright. For
        // example, count 1000 allows 2·9+1 = 19 rounds.
        int depth = 2 * (int)Math.Log2(count) + 1;
        while (hi - lo > 16 && depth-- > 0)
        {
            // Median-of-three, then Hoare partition around its key;
            // strict comparisons stop the scans on keys equal to the pivot.
            var a = keys[order[lo]];
            var b = keys[order[lo + (hi - lo) / 2]];
            var c = keys[order[hi]];
            var pivot = Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c));
            int i = lo, j = hi;
            while (true)
            {
                while (keys[order[i]] < pivot) i++;
                while (keys[order[j]] > pivot) j--;
                if (i > j) break;
                (order[i], order[j]) = (order[j], order[i]);
                i++; j--;
            }
            // Narrow to the side that holds the target; after the scans, i > j.
            if (target <= j) hi = j;
            else if (target >= i) lo = i;
            else return;   // the median already holds its sorted value
        }

        // A range of 16 or fewer, or one left when the round cap runs out, is sorted in full. Only
        // lo..hi is touched.
        Array.Sort(order, lo, hi - lo + 1, new KeyComparer(keys));
    }

    private sealed class KeyComparer : IComparer<int>
    {
        private readonly double[] keys;
        public KeyComparer(double[] keys) => this.keys = keys;
        public int Compare(int a, int b) => keys[a].CompareTo(keys[b]);
    }
}
