namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Specialised part roles: which categories must be a part's main category, and which roles
/// a definition requests beyond its <see cref="PartDef.Category"/>.
/// </summary>
public static class PartMainType
{
    /// <summary>Whether the category is a specialised role that must be the part's main category.</summary>
    public static bool NeedsToBeMainType(PartCategory category) =>
        category is PartCategory.Docking or PartCategory.Grabber or PartCategory.Joint
            or PartCategory.Recovery or PartCategory.Rope or PartCategory.Fairing or PartCategory.Bomb;

    /// <summary>Specialised roles keyed off definition fields rather than <see cref="PartDef.Category"/>.</summary>
    public static IEnumerable<PartCategory> Requested(PartDef def)
    {
        // Yields come in a fixed order. The sequence is lazy and is re-evaluated on each
        // enumeration.
        if (def.Parachute != null)
            yield return PartCategory.Recovery;
        if (def.Docking != null)
            yield return PartCategory.Docking;
        if (def.Fairing != null)
            yield return PartCategory.Fairing;
        if (def.Rope != null)
            yield return PartCategory.Rope;
        if (def.Grabber != null)
            yield return PartCategory.Grabber;
        // A hinge and a piston both map to Joint, which is yielded at most once.
        if (def.Hinge != null || def.Piston != null)
            yield return PartCategory.Joint;
        if (def.Bomb != null)
            yield return PartCategory.Bomb;
    }

    /// <summary>Requested roles that differ from the definition's main category.</summary>
    public static List<PartCategory> Inactive(PartDef def)
    {
        // A Docking-category part that also has a parachute gives [Recovery]. The list is empty
        // when nothing is requested or only the main category is.
        var inactive = new List<PartCategory>();
        PartCategory main = def.Category;
        foreach (PartCategory role in Requested(def))
        {
            if (role != main)
                inactive.Add(role);
        }
        return inactive;
    }
}
