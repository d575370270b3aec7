using System.Runtime.CompilerServices;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// How to tell a plain part placed between the build grid's lines from one that genuinely touches anything, and what its bonds to the part's
/// surroundings are, so a drop that would breach one can be held back.
/// </summary>
public static class OffGridBonds
{
    /// <summary>
    /// Whether a part's rotated size is not a whole number of grid cells. A precise part never counts.
    /// </summary>
    public static bool IsOffGridPlainPart(PartDef def, GridPart part)
    {
        if (part.Precise) return false;
        var (width, height) = PartPlacement.RotatedMetres(def, part);
        return !PartPlacement.IsWholeCells(width) || !PartPlacement.IsWholeCells(height);
    }

    /// <summary>
    /// Every part on the same frame within reach of <paramref name="index"/>, written to <paramref name="near"/>, and a fingerprint of that set that
    /// changes whenever a part joins, leaves or is replaced inside it, or the catalogue changes.
    ///
    /// The reach is two cells, widened by a separator's gap when either part is a separator.
    /// </summary>
    public static int Neighbourhood(IReadOnlyList<GridPart> parts, int index, PartDef def, List<GridPart> near)
    {
        GridPart part = parts[index];
        var (cellsX, cellsY) = PartOrientation.CellSize(part, def);
        // Widened here only when this part is itself a separator; a neighbour's own gap is weighed
        // per neighbour below.
        double separatorGap = def.ActsAsSeparator ? SeparatorEngineGap.Scale(part) : 0;

        HashCode signature = new();
        // The catalogue generation is hashed first, so a catalogue change alters the fingerprint
        // even with the same neighbours.
        signature.Add(PartCatalog.Generation);

        for (int i = 0; i < parts.Count; i++)
        {
            if (i == index) continue;
            GridPart other = parts[i];
            if (other.FrameId != part.FrameId) continue;
            PartDef? otherDef = PartCatalog.Resolve(other);
            if (otherDef is null) continue;

            // The larger of the two gaps sets the reach: a reach of 0.35 gives ceil(3.5) + 2 = 6,
            // no gap gives 2.
            double reach = Math.Max(separatorGap, otherDef.ActsAsSeparator ? SeparatorEngineGap.Scale(other) : 0);
            long clip = reach > 0
                ? (long)Math.Ceiling(10 * reach) + 2
                : 2;
            var (otherCellsX, otherCellsY) = PartOrientation.CellSize(other, otherDef);
            // The bounding boxes are widened by the reach on every side, so a part just touching
            // the widened edge still counts as near.
            if (other.GridX > part.GridX + cellsX + clip
             || other.GridX + otherCellsX < part.GridX - clip
             || other.GridY > part.GridY + cellsY + clip
             || other.GridY + otherCellsY < part.GridY - clip)
                continue;

            // near may be null when only the fingerprint is wanted.
            near?.Add(other);
            // This hashes reference identity, not value: an equal but new part object still
            // changes the fingerprint. The result also depends on list order.
            signature.Add(RuntimeHelpers.GetHashCode(other));
        }

        return signature.ToHashCode();
    }

    /// <summary>
    /// The part and its neighbours as the contact graph reads them: which faces touch at all, and which of them overlap rather than
    /// meet face to face. Two placements with equal signatures bond exactly the same.
    /// </summary>
    public static string ContactSignature(GridPart part, List<GridPart> near)
    {
        // The part must sit at index 0, because the contact and fairing checks below read it as
        // index 0.
        GridPart[] parts = new GridPart[near.Count + 1];
        parts[0] = part;
        near.CopyTo(parts, 1);

        BlueprintContactGraph graph = BlueprintContactGraph.Of(new GridBlueprint { Name = "", Parts = parts });
        List<string> bonds = new();
        foreach (int contactIndex in graph.ContactIndicesForPart(0))
        {
            BlueprintContactGraph.Contact contact = graph.Contacts[contactIndex];
            // The face recorded is the one on this part, whichever side of the contact it falls
            // on.
            bool isA = contact.A == 0;
            GridPart other = graph.Parts[isA ? contact.B : contact.A].Part;
            bonds.Add(contact.Overlap ? other.InstanceId + ":clip" : other.InstanceId + ":" + (isA ? contact.AFace : contact.BFace));
        }
        // A fairing wrap is recorded beside the face contacts, so a placement that moves a part in or out of a fairing changes the signature.
        for (int w = 0; w < graph.FairingWraps.Count; w++)
        {
            BlueprintContactGraph.FairingWrap wrap = graph.FairingWraps[w];
            if (wrap.Fairing == 0) bonds.Add(graph.Parts[wrap.Payload].Part.InstanceId + ":wraps");
            else if (wrap.Payload == 0) bonds.Add(graph.Parts[wrap.Fairing].Part.InstanceId + ":wrapped");
        }
        // Sorting makes the result independent of neighbour order and contact order.
        bonds.Sort(StringComparer.Ordinal);
        return string.Join('|', bonds);
    }

    /// <summary>
    /// Whether a candidate placement of the part keeps every bond it had with whatever sits nearby, and takes no new one.
    /// </summary>
    public static bool KeepsBonds(IReadOnlyList<GridPart> parts, int index, PartDef def, GridPart candidate)
    {
        List<GridPart> near = new();
        // Neighbours are gathered around the current placement, and the same set serves both
        // signatures, so only those parts are compared.
        Neighbourhood(parts, index, def, near);
        return ContactSignature(candidate, near) == ContactSignature(parts[index], near);
    }
}
