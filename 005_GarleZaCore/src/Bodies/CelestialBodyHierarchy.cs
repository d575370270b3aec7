namespace GarleZa.Core.Bodies;

/// <summary>Walks of the parent chain that the transfer and gravity-assist planners share.</summary>
public static class CelestialBodyHierarchy
{
    /// <summary>The nearest body that is <paramref name="a"/> or one of its parents and also <paramref name="b"/> or one of its parents; null when they share no root.</summary>
    public static CelestialBody? LowestCommonAncestor(CelestialBody a, CelestialBody b)
    {
        var ancestorsOfA = new HashSet<CelestialBody>();
        for (var walk = a; walk != null; walk = walk.Parent) ancestorsOfA.Add(walk);
        for (var walk = b; walk != null; walk = walk.Parent)
            if (ancestorsOfA.Contains(walk)) return walk;
        return null;
    }

    /// <summary>The child of <paramref name="ancestor"/> on <paramref name="body"/>'s parent chain; null when the body is the ancestor or lies outside it.</summary>
    public static CelestialBody? ChildBelow(CelestialBody body, CelestialBody ancestor)
    {
        for (var walk = body; walk != null; walk = walk.Parent)
            if (walk.Parent == ancestor) return walk;
        return null;
    }

    /// <summary>The bodies of <paramref name="bodies"/>, in catalogue order, that are one of <paramref name="members"/> or a parent of one; null members are skipped.</summary>
    public static IReadOnlyList<CelestialBody> CatalogAncestorsOf(IEnumerable<CelestialBody> bodies, params CelestialBody?[] members)
    {
        var keep = new HashSet<CelestialBody>();
        foreach (var member in members)
            for (var walk = member; walk != null; walk = walk.Parent) keep.Add(walk);
        return bodies.Where(keep.Contains).ToList();
    }
}
