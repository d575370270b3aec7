using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Whether an overlap between two parts is a weld, and which of an authored vessel's separate pieces touch another piece without being welded to it.
///
/// Two parts weld when neither welds by group, when their collision groups share a bit, or when either of them is a fairing.
/// </summary>
public static class OverlapWeld
{
    /// <summary>A group of parts kept clear of the main vessel, and the part in it found touching another group.</summary>
    /// <param name="TouchingPartId">
    /// The first part of the group found touching another group through an overlap or a bonding face without a weld, or <c>null</c> when nothing does.
    /// </param>
    public sealed record Unjoined(IReadOnlySet<string> PartIds, string? TouchingPartId);

    /// <summary>
    /// Every component other than the largest one that touches a different component through an overlap or a bonding face that is not a weld.
    /// Ropes are not counted.
    /// </summary>
    /// <param name="components">The components of the placed parts, in whatever order the blueprint listed them.</param>
    public static List<Unjoined> UnjoinedGroups(GridBlueprint blueprint, IReadOnlyList<HashSet<string>> components)
    {
        List<Unjoined> unjoined = new();
        // Fewer than two components leave nothing to touch another, so the list comes back empty.
        if (components.Count < 2) return unjoined;

        int main = 0;
        // The strict comparison keeps the earliest of equally large components as main.
        for (int i = 1; i < components.Count; i++)
            if (components[i].Count > components[main].Count) main = i;

        Dictionary<string, int> componentOf = new();
        for (int c = 0; c < components.Count; c++)
            foreach (string id in components[c]) componentOf[id] = c;

        string?[] touching = new string?[components.Count];

        BlueprintContactGraph graph = BlueprintContactGraph.Of(blueprint);
        for (int ci = 0; ci < graph.Contacts.Count; ci++)
        {
            BlueprintContactGraph.Contact contact = graph.Contacts[ci];
            BlueprintContactGraph.PartInfo a = graph.Parts[contact.A], b = graph.Parts[contact.B];
            // Unresolved parts, ropes and pairs that weld give no reason to report.
            if (a.Def is null || b.Def is null
                || a.Def.Category == PartCategory.Rope || b.Def.Category == PartCategory.Rope
                || Joins(a.Part, a.Def, b.Part, b.Def)) continue;
            // A face contact counts only when the faces bond; an overlap counts as it is.
            if (!contact.Overlap && !VesselPartitioner.FacesBond(a.Def, a.Part, contact.AFace, b.Def, b.Part, contact.BFace)) continue;

            // Parts outside every component, and contacts inside one component, are skipped.
            if (!componentOf.TryGetValue(a.Part.InstanceId, out int ca) || !componentOf.TryGetValue(b.Part.InstanceId, out int cb) || ca == cb) continue;
            // The main component is never recorded, so it is never returned; the first contact in
            // graph order names the touching part.
            if (ca != main && touching[ca] is null) touching[ca] = a.Part.InstanceId;
            if (cb != main && touching[cb] is null) touching[cb] = b.Part.InstanceId;
        }

        // Results follow the order of the components passed in.
        for (int c = 0; c < components.Count; c++)
            if (touching[c] is not null) unjoined.Add(new Unjoined(components[c], touching[c]));

        return unjoined;
    }

    /// <summary>Whether an overlap between two parts welds them.</summary>
    public static bool Joins(GridPart a, PartDef? aDef, GridPart b, PartDef? bDef) =>
        (a.OverlapWeld != OverlapWeldMode.ByGroup && b.OverlapWeld != OverlapWeldMode.ByGroup)
        || (a.CollisionGroups & b.CollisionGroups) != 0 || aDef?.Category == PartCategory.Fairing || bDef?.Category == PartCategory.Fairing;
}
