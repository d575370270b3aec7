using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Dock seams in a built craft: two docking ports placed face to face on their docking faces are mated, and the
/// craft's dock bonds follow them. Posed bonds (a joint's posed record) are not seams and always stay.
/// </summary>
public static class DockSeamDeriver
{
    /// <summary>The blueprint with a dock bond for every mated pair of ports and none for a pair that no longer
    /// mates; the same instance when nothing changes.</summary>
    public static GridBlueprint Normalize(GridBlueprint blueprint)
    {
        var mated = MatedPairs(blueprint);
        var bonds = new List<DockBond>(blueprint.DockBonds.Count + mated.Count);
        bool changed = false;
        foreach (var bond in blueprint.DockBonds)
        {
            if (bond.HasPose || mated.Any(p => bond.Mates(p.A, p.B))) bonds.Add(bond);
            else changed = true;
        }
        foreach (var (a, b) in mated)
            if (!bonds.Any(bond => bond.Mates(a, b)))
            {
                bonds.Add(new DockBond { A = a, B = b });
                changed = true;
            }
        return changed ? blueprint.With(dockBonds: bonds) : blueprint;
    }

    /// <summary>The blueprint without the dock bonds whose ports no longer mate; the same instance when all do.</summary>
    public static GridBlueprint DropUnmatedBonds(GridBlueprint blueprint)
    {
        if (blueprint.DockBonds.Count == 0) return blueprint;
        var mated = MatedPairs(blueprint);
        var kept = blueprint.DockBonds.Where(bond => bond.HasPose || mated.Any(p => bond.Mates(p.A, p.B))).ToList();
        return kept.Count == blueprint.DockBonds.Count ? blueprint : blueprint.With(dockBonds: kept);
    }

    /// <summary>Every pair of docking ports that meet at a face where both offer their docking face.</summary>
    private static List<(string A, string B)> MatedPairs(GridBlueprint blueprint)
    {
        var pairs = new List<(string, string)>();
        if (blueprint.Parts.Count < 2) return pairs;
        var graph = BlueprintContactGraph.Of(blueprint);
        foreach (var c in graph.Contacts)
        {
            var a = graph.Parts[c.A];
            var b = graph.Parts[c.B];
            if (c.Overlap || a.Def?.Docking is null || b.Def?.Docking is null) continue;
            if (PartOrientation.WorldFace(a.Def, a.Part.Rotation, a.Part.Mirrored, c.AFace) == FaceKind.Dock
                && PartOrientation.WorldFace(b.Def, b.Part.Rotation, b.Part.Mirrored, c.BFace) == FaceKind.Dock)
                pairs.Add((a.Part.InstanceId, b.Part.InstanceId));
        }
        return pairs;
    }
}
