/*
 * Finds the pair of bonded parts that bridge one separator's cut plane in a grid blueprint. It
 * visits every bond through StructurePartition.Partition. Bonds between unfired parts are
 * collected into a two-way link graph. Bonds to fired parts are used to sort each neighbour onto
 * one side of the plane. A breadth-first search then finds the shortest chain from a lower-side
 * part to an upper-side part, and the first hop that lands above the plane gives Base and Top.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The two parts an unfired separator still joins: one on each side of the
/// plane they would push apart.
/// </summary>
public static class SeparatorBridge
{
public static (GridPart Base, GridPart Top)? Find(
    GridBlueprint blueprint,
    string separatorInstanceId,
    IReadOnlySet<string> fired,
    VesselPartitioner.FaceBondPredicate bondsIgnoringFire)
{
    GridPart? separator = blueprint.ByInstanceId(separatorInstanceId);
    PartDef? separatorDef = separator is null ? null : PartCatalog.Resolve(separator);
    if (separator is null || separatorDef is null)
    {
        return null;
    }

    CutBand sepBand = Band(separator, separatorDef);
    var links = new Dictionary<string, List<string>>();
    var sideA = new HashSet<string>();
    var sideB = new HashSet<string>();
    // The callback returns false in every case and serves only to visit bonds that pass
    // bondsIgnoringFire; bonds between two fired parts are dropped.
    StructurePartition.Partition(blueprint, (aPart, a, aFace, bPart, b, bFace, pair) =>
    {
        if (!bondsIgnoringFire(aPart, a, aFace, bPart, b, bFace, pair))
        {
            return false;
        }

        bool firedA = fired.Contains(aPart.InstanceId);
        bool firedB = fired.Contains(bPart.InstanceId);
        if (firedA && firedB)
        {
            return false;
        }

        if (firedA || firedB)
        {
            // A bond to a fired part sorts the other part by its side of the plane.
            (GridPart otherPart, PartDef otherDef) = firedA ? (bPart, b) : (aPart, a);
            // Parts that straddle the plane (side 0) join neither set.
            int onSide = SideOf(Band(otherPart, otherDef), sepBand);
            if (onSide < 0)
            {
                sideA.Add(otherPart.InstanceId);
            }
            else if (onSide > 0)
            {
                sideB.Add(otherPart.InstanceId);
            }

            return false;
        }

        Link(links, aPart.InstanceId, bPart.InstanceId);
        Link(links, bPart.InstanceId, aPart.InstanceId);
        return false;
    });

    // With an empty side there is nothing to bridge, so the result is null.
    if (sideA.Count == 0 || sideB.Count == 0)
    {
        return null;
    }

    List<string>? path = ShortestPath(links, sideA, sideB);
    // A one-element path means a start part is itself in sideB, which cannot give a pair.
    if (path is null || path.Count < 2)
    {
        return null;
    }

    // Walk from the base side and name the first hop that lands on the far side.
    for (int i = 1; i < path.Count; i++)
    {
        GridPart? part = blueprint.ByInstanceId(path[i]);
        PartDef? def = part is null ? null : PartCatalog.Resolve(part);
        if (part is not null && def is not null && SideOf(Band(part, def), sepBand) > 0)
        {
            return (blueprint.ByInstanceId(path[i - 1])!, part);
        }
    }

    // Reached only when no hop resolves above the plane; the path's final link is used instead.
    return (blueprint.ByInstanceId(path[path.Count - 2])!,
        blueprint.ByInstanceId(path[path.Count - 1])!);
}

private readonly record struct CutBand(bool Rows, double Min, double Max, double OtherMin, double OtherMax, bool Precise);

private static CutBand Band(GridPart part, PartDef def)
{
    (double colMin, double rowMin, double colMax, double rowMax) = PartPlacement.CellSpan(def, part);
    // A part at least as wide as it is tall cuts across rows, so sides are compared by row ranges;
    // otherwise they are compared by column ranges.
    bool rows = colMax - colMin >= rowMax - rowMin;
    return new CutBand(rows, rowMin, rowMax, colMin, colMax, part.Precise);
}

/// <summary>-1 below the plane, 1 above it, 0 across it; a shared edge counts as clear.</summary>
private static int SideOf(CutBand part, CutBand sep)
{
    // Both ranges are read along the separator's axis, whatever the part's own orientation.
    double lo = sep.Rows ? part.Min : part.OtherMin;
    double hi = sep.Rows ? part.Max : part.OtherMax;
    double cLo = sep.Rows ? sep.Min : sep.OtherMin;
    double cHi = sep.Rows ? sep.Max : sep.OtherMax;
    // Precise parts allow a 1e-4 overlap, so near-touching fractional spans still count as clear.
    double eps = part.Precise || sep.Precise ? 1e-4 : 0;
    // Along rows, a part spanning 0..2 against a separator at 2..3 gives -1. A part at 3..5 gives
    // 1, and a part at 1..4 gives 0.
    if (hi <= cLo + eps)
    {
        return -1;
    }

    return lo >= cHi - eps ? 1 : 0;
}

internal static void Link(Dictionary<string, List<string>> links, string from, string to)
{
    if (!links.TryGetValue(from, out List<string>? list))
    {
        list = new List<string>();
        links[from] = list;
    }

    list.Add(to);
}

/// <summary>Breadth-first from any start to any end; null when none reaches.</summary>
internal static List<string>? ShortestPath(
    Dictionary<string, List<string>> links, HashSet<string> from, HashSet<string> to)
{
    // Maps each reached part to the part it was reached from; start parts map to null, which ends
    // the walk back.
    var came = new Dictionary<string, string?>();
    var queue = new Queue<string>();
    foreach (string start in from)
    {
        came[start] = null;
        queue.Enqueue(start);
    }

    while (queue.Count > 0)
    {
        string now = queue.Dequeue();
        // The check happens on dequeue, so a start part that is already in the target set returns
        // a one-element path.
        if (to.Contains(now))
        {
            var path = new List<string>();
            for (string? step = now; step is not null; step = came[step])
            {
                path.Add(step);
            }

            // The path is built from end to start and then reversed, so path[0] lies in the
            // starting set.
            path.Reverse();
            return path;
        }

        if (!links.TryGetValue(now, out List<string>? next))
        {
            continue;
        }

        foreach (string other in next)
        {
            if (!came.ContainsKey(other))
            {
                came[other] = now;
                queue.Enqueue(other);
            }
        }
    }

    return null;
}
}
