using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim;

/// <summary>
/// Reusable store of the comm network's map figure: its nodes, an optional path through them,
/// cluster edges and possible edges.
/// </summary>
public sealed class CommMapLines
{
    private CommMapNode[] _nodes = new CommMapNode[16];
    private int[] _path = new int[8];
    private int[] _cluster = new int[16];
    private int[] _possible = new int[32];
    private readonly HashSet<long> _possibleSeen = [];

    public int NodeCount { get; private set; }

    public int PathCount { get; private set; }

    public bool Linked { get; internal set; }

    public int ClusterEdgeCount { get; private set; }

    public int PossibleEdgeCount { get; private set; }

    /// <summary>Index of the stub target node, or -1 when there is none.</summary>
    public int StubTarget { get; internal set; } = -1;

    /// <summary>The stub's fraction, or zero for no stub.</summary>
    public double StubFraction { get; internal set; }

    public CommMapNode Node(int index) => _nodes[index];

    public int PathNode(int k) => _path[k];

    /// <summary>
    /// Edges are stored flat, two ints per edge. Edge k sits at 2k and 2k + 1.
    /// </summary>
    public (int, int) ClusterEdge(int k) => (_cluster[2 * k], _cluster[2 * k + 1]);

    public (int, int) PossibleEdge(int k) => (_possible[2 * k], _possible[2 * k + 1]);

    internal void Clear()
    {
        // Only the used slots are cleared, releasing node references; all arrays keep their
        // capacity.
        Array.Clear(_nodes, 0, NodeCount);
        NodeCount = 0;
        PathCount = 0;
        Linked = false;
        ClusterEdgeCount = 0;
        PossibleEdgeCount = 0;
        StubTarget = -1;
        StubFraction = 0;
        // The dedup set is cleared with the count, so possible edges can be added again after
        // Clear.
        _possibleSeen.Clear();
    }

    internal void AddNode(CommMapNode node)
    {
        if (NodeCount == _nodes.Length)
            Array.Resize(ref _nodes, NodeCount * 2);
        _nodes[NodeCount++] = node;
    }

    internal void AddPathNode(int index)
    {
        if (PathCount == _path.Length)
            Array.Resize(ref _path, PathCount * 2);
        _path[PathCount++] = index;
    }

    internal void AddClusterEdge(int a, int b)
    {
        // Two ints per edge, so the buffer is full when twice the count equals its length.
        if (2 * ClusterEdgeCount == _cluster.Length)
            Array.Resize(ref _cluster, _cluster.Length * 2);
        _cluster[2 * ClusterEdgeCount] = a;
        _cluster[2 * ClusterEdgeCount + 1] = b;
        ClusterEdgeCount++;
    }

    /// <summary>Adds an undirected possible edge once, whichever way round it is given.</summary>
    internal void AddPossibleEdge(int a, int b)
    {
        var low = Math.Min(a, b);
        var high = Math.Max(a, b);
        // Packs low into the top 32 bits and high into the bottom. The uint cast stops a negative
        // high from sign-extending. For example, (3, 7) and (7, 3) share the key 3 << 32 | 7.
        if (!_possibleSeen.Add((long)low << 32 | (uint)high))
            return;
        if (2 * PossibleEdgeCount == _possible.Length)
            Array.Resize(ref _possible, _possible.Length * 2);
        _possible[2 * PossibleEdgeCount] = low;
        _possible[2 * PossibleEdgeCount + 1] = high;
        PossibleEdgeCount++;
    }
}
