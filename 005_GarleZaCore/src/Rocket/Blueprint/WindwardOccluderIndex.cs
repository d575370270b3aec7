/*
 * Builds a flat, pre-order tree over an array of part geometries and later refreshes its bounds
 * from an array in the same order. The constructor lays out only structure, meaning leaf
 * assignments and subtree ends. Bounds are written only by Refit, so Refit must run before any
 * bounds are read.
 */
using System;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// A node-median BVH over part geometries, built once and then refit in place. Each leaf holds
/// the index of one geometry; interior nodes hold the union of their children's along and
/// perpendicular bounds.
/// </summary>
internal sealed class WindwardOccluderIndex
{
    internal readonly Node[] Nodes;

    internal WindwardOccluderIndex(WindwardExposure.PartGeometry[] geometries)
    {
        // A binary tree with n leaves has n - 1 interior nodes, giving 2n - 1 slots; an empty
        // input leaves a zero-length array.
        Nodes = new Node[Math.Max(0, (geometries.Length * 2) - 1)];
        if (geometries.Length == 0)
            return;
        var leaf = new int[geometries.Length];
        for (int i = 0; i < leaf.Length; i++) leaf[i] = i;
        var alongSort = new CentreComparer(geometries, along: true);
        var perpSort = new CentreComparer(geometries, along: false);
        Build(0, leaf, 0, leaf.Length, geometries, alongSort, perpSort);
    }

    private int Build(int nodeIndex, int[] order, int start, int count,
        WindwardExposure.PartGeometry[] geometries, CentreComparer along, CentreComparer perp)
    {
        ref var node = ref Nodes[nodeIndex];
        if (count == 1)
        {
            node.Geometry = order[start];
            // A leaf spans one slot, so its End is the next index, where the parent places the
            // right sibling.
            return node.End = nodeIndex + 1;
        }
        double ax = double.PositiveInfinity, ay = double.NegativeInfinity;
        double px = double.PositiveInfinity, py = double.NegativeInfinity;
        for (int i = start; i < start + count; i++)
        {
            var g = geometries[order[i]];
            ax = Math.Min(ax, g.AlongMin); ay = Math.Max(ay, g.AlongMax);
            px = Math.Min(px, g.PerpMin); py = Math.Max(py, g.PerpMax);
        }
        // Split along the axis with the longer extent.
        Array.Sort(order, start, count, ay - ax > py - px ? along : perp);
        node.Geometry = -1;
        // The left half takes the smaller share: for 3 geometries, slot 1 is a leaf with End 2,
        // and slot 2 roots leaves at slots 3 and 4, so the root's End is 5.
        int half = count / 2;
        int right = Build(nodeIndex + 1, order, start, half, geometries, along, perp);
        node.End = Build(right, order, start + half, count - half, geometries, along, perp);
        return node.End;
    }

    internal void Refit(WindwardExposure.PartGeometry[] geometries)
    {
        // Walking backwards works because pre-order puts every child after its parent, so both
        // children are refitted before their parent reads them.
        for (int i = Nodes.Length - 1; i >= 0; i--)
        {
            ref var node = ref Nodes[i];
            if (node.Geometry >= 0)
            {
                var g = geometries[node.Geometry];
                node.AlongMax = g.AlongMax; node.PerpMin = g.PerpMin; node.PerpMax = g.PerpMax;
            }
            else
            {
                // The left child always follows its parent; the right child is found through the
                // left child's End.
                ref var left = ref Nodes[i + 1];
                ref var right = ref Nodes[left.End];
                node.AlongMax = Math.Max(left.AlongMax, right.AlongMax);
                node.PerpMin = Math.Min(left.PerpMin, right.PerpMin);
                node.PerpMax = Math.Max(left.PerpMax, right.PerpMax);
            }
        }
    }

    private sealed class CentreComparer(WindwardExposure.PartGeometry[] geometries, bool along)
        : System.Collections.Generic.IComparer<int>
    {
        public int Compare(int a, int b)
        {
            var ga = geometries[a];
            var gb = geometries[b];
            // Min plus max is twice the centre; the along order runs from the largest centre down,
            // the perpendicular order from the smallest up.
            int comparison = along
                ? (gb.AlongMin + gb.AlongMax).CompareTo(ga.AlongMin + ga.AlongMax)
                : (ga.PerpMin + ga.PerpMax).CompareTo(gb.PerpMin + gb.PerpMax);
            // tie order must not depend on the sort's unstable tie rule
            return comparison == 0 ? a.CompareTo(b) : comparison;
        }
    }

    internal struct Node
    {
        /// <summary>
        /// No along minimum is stored; only these three bounds are refreshed.
        /// </summary>
        internal double AlongMax;
        internal double PerpMin;
        internal double PerpMax;
        /// <summary>the geometry a leaf holds, -1 ⇒ interior</summary>
        internal int Geometry;
        /// <summary>one past this subtree</summary>
        internal int End;
    }
}
