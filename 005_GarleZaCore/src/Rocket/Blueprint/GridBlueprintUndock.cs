namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Undocking partition: splits a blueprint into vessels after a dock bond breaks.
/// Contacts through an open cargo-bay wall no longer grip, so a bay's contents
/// separate from the bay.
/// </summary>
public static class GridBlueprintUndock
{
    public static List<HashSet<string>> PartitionExcludingBond(
        GridBlueprint blueprint, DockBond broken,
        IReadOnlySet<string>? openWallIds = null)
    {
        if (blueprint.Parts.Count == 0) return new List<HashSet<string>>();
        // Filter by the bond's mates rather than by parent link: every bond
        // mating the two broken parts is dropped.
        var bonds = new List<DockBond>();
        foreach (var bond in blueprint.DockBonds)
            if (!bond.Mates(broken.A, broken.B))
                bonds.Add(bond);
        // Only the bond list is rebuilt, so the caller's blueprint keeps all its bonds, the broken
        // one included.
        var rest = new GridBlueprint
        {
            Name = blueprint.Name,
            Parts = blueprint.Parts,
            Frames = blueprint.Frames,
            DockBonds = bonds,
            Decals = blueprint.Decals,
        };
        // Both orders of the broken pair are checked because a contact may name either part first.
        // A null openWallIds skips the cargo-bay test entirely.
        VesselPartitioner.FaceBondPredicate canGrip = (aPart, _, _, bPart, _, _, _) =>
        {
            // The broken pairing no longer grips.
            if ((aPart.InstanceId == broken.A && bPart.InstanceId == broken.B)
                || (aPart.InstanceId == broken.B && bPart.InstanceId == broken.A))
                return false;
            // A contact across an open cargo-bay wall does not grip.
            return openWallIds == null || !CargoBays.OpenWallGripsPair(blueprint, openWallIds, aPart, bPart);
        };
        return VesselPartitioner.Partition(rest, canGrip);
    }
}
