using GarleZa.Core.Bodies;

namespace GarleZa.UI;

/// <summary>Orders placed bodies as a parent-before-child tree.</summary>
public static class BodyTreeOrder
{
    /// <summary>Stops a damaged saved system from recursing forever through its own children.</summary>
    private const int MaximumDepth = 8;

    /// <summary>Lists bodies parent before child, with siblings ordered by the size of their orbits.</summary>
    public static List<BodyDef> Ordered(IReadOnlyList<BodyDef> bodies)
        => Ordered(bodies, static body => body.Id, static body => body.ParentId,
            static body => SemiMajorAxis(body));

    /// <summary>
    /// The primary this body genuinely lies within once a barycenter is skipped over. A pair's
    /// barycenter is not a body to select, and "Orbits Beta-54’s orbit" would name a point in space
    /// where the Focus menu's children-of-primary rule already says "Orbits Beta-54". A primary
    /// itself, or one whose parent no longer resolves, stays at the top level.
    /// </summary>
    public static string? ListedParent(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId)
    {
        var parentId = body.ParentId;
        var steps = 0;
        // Climbs through every barycenter in a chain, a nested pair included, and stops at the
        // first parent that is not one or whose id is missing from byId, or at the depth cap.
        while (parentId != null && steps++ < MaximumDepth && byId.TryGetValue(parentId, out var parent) && parent.IsBarycenter)
            parentId = parent.ParentId;

        return parentId;
    }

    /// <summary>
    /// Sorts a body under its listed parent. A barycenter carries the semi-major axis of its pair,
    /// so a body reached through one sorts by the pair's orbit first and by its own orbit only as a
    /// small fraction that breaks ties.
    /// </summary>
    public static double ListedOrder(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId)
    {
        var order = SemiMajorAxis(body);
        var parentId = body.ParentId;
        var steps = 0;
        while (parentId != null && steps++ < MaximumDepth && byId.TryGetValue(parentId, out var parent) && parent.IsBarycenter)
        {
            // Each barycenter step shrinks what came before by 1e-9. A pair at 1.5e11 m with a
            // member at 4e8 m gives 1.5e11 + 0.4, so pairs stay in pair order and members only
            // break ties.
            order = SemiMajorAxis(parent) + order * 1e-9;
            parentId = parent.ParentId;
        }

        return order;
    }

    /// <summary>Mean orbital radius, the figure a star and the barycenter that represents it both draw.</summary>
    private static double SemiMajorAxis(BodyDef body)
        => body.Orbit is not { } orbit ? 0d : 0.5 * (orbit.Periapsis + orbit.Apoapsis);

    /// <summary>
    /// Orders any records by the same parent-links-and-orbit rule <see cref="Ordered(IReadOnlyList{BodyDef})"/> uses.
    /// </summary>
    public static List<T> Ordered<T>(
        IReadOnlyList<T> items,
        Func<T, string> id,
        Func<T, string?> parent,
        Func<T, double> order)
    {
        // Top-level items group under the root key that Visit starts from. OrderBy is stable, so
        // siblings with equal orders keep their input order.
        var children = items
            .GroupBy(item => parent(item) ?? "")
            .ToDictionary(group => group.Key, group => group.OrderBy(order).ToList());
        var result = new List<T>(items.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Visit(string parentId)
        {
            if (!children.TryGetValue(parentId, out var group))
                return;

            foreach (var item in group)
                if (seen.Add(id(item)))
                {
                    result.Add(item);
                    Visit(id(item));
                }
        }

        Visit("");

        // Anything left over has a dangling parent or sits in a loop, so no walk from the top placed it.
        foreach (var item in items)
            if (seen.Add(id(item)))
                result.Add(item);

        return result;
    }

    /// <summary>
    /// Names what kind of thing a row is, and what it orbits unless that is a barycenter or a
    /// top-level star.
    /// </summary>
    public static string KindLine(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId)
    {
        // An unresolved parent counts as none, so the row gets no "orbits" suffix.
        var parent = body.ParentId != null && byId.TryGetValue(body.ParentId, out var found) ? found : null;

        var kind = body switch
        {
            _ when body.BlackHole is not null => Loc.T("Black hole"),
            _ when body.IsBarycenter => Loc.T("Binary pair"),
            // A Kind string written on the body, a star's spectral class included, names it first.
            _ when body.Kind is { Length: > 0 } bodyKind => BodyClass.KindLabel(bodyKind),
            _ when BodyShine.IsStar(body, byId) => Loc.T("Star"),
            _ when body.Gas is not null => Loc.T("Gas world"),
            _ when parent is not null && !parent.IsBarycenter && !BodyShine.IsStar(parent, byId) => Loc.T("Moon"),
            _ => Loc.T("Planet")
        };

        // A star that itself orbits something still names its parent; only a top-level star and a
        // barycenter are left unnamed.
        return parent is not null && !parent.IsBarycenter && !(BodyShine.IsStar(parent, byId) && parent.ParentId is null)
            ? kind == Loc.T("Moon")
                ? Loc.F("Moon of {0}", Loc.T(parent.Name))
                : Loc.F("{0}, orbits {1}", kind, Loc.T(parent.Name))
            : kind;
    }

    /// <summary>Layers from a primary, with each barycenter passed through one level closer.</summary>
    public static int ListedDepth(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId)
    {
        var depth = 0;
        var parentId = ListedParent(body, byId);
        // The depth cap makes a loop of parents end instead of spinning forever.
        while (parentId != null && byId.TryGetValue(parentId, out var parent) && depth < MaximumDepth)
        {
            depth++;
            parentId = ListedParent(parent, byId);
        }

        return depth;
    }

    /// <summary>
    /// Lists what can start a flight: every star and black hole, every body the filter accepts,
    /// and the primaries each of those lies within.
    /// </summary>
    public static List<(BodyDef Body, int Depth)> StartRows(
        IReadOnlyList<BodyDef> bodies,
        Func<BodyDef, bool> canStartOn)
    {
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var body in bodies)
            byId[body.Id] = body;

        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            // Stars and black holes are always listed, but a barycenter, star or not, is listed
            // only when the filter accepts it.
            if ((body.IsBarycenter || (!BodyShine.IsStar(body, byId) && body.BlackHole == null))
                && !canStartOn(body))
                continue;

            // Climbs the listed parents until it meets a body already listed.
            for (var current = body; listed.Add(current.Id) && ListedParent(current, byId) is { } parentId && byId.TryGetValue(parentId, out var parent); current = parent) { }
        }

        // Sorting by the listed parent puts rows under their real primary instead of under a
        // skipped barycenter.
        return Ordered(bodies.Where(body => listed.Contains(body.Id)).ToList(),
            body => body.Id,
            body => ListedParent(body, byId),
            body => ListedOrder(body, byId))
            .Select(body => (body, ListedDepth(body, byId)))
            .ToList();
    }
}
