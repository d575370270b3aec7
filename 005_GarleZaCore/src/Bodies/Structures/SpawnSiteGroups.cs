namespace GarleZa.Core.Bodies.Structures;

/// <summary>
/// One selectable spawn-site map marker: a single <see cref="StructureDef"/> or a
/// <i>site group</i> - several sites sharing the same <see
/// cref="StructureDef.MapGroup"/>. A single site is the degenerate group of one.
/// The name on the map is the group's shared name, or the sole site's own name.
/// </summary>
/// <param name="Name">The name as displayed: the shared <see cref="StructureDef.MapGroup"/> for a group, else the site's own name.</param>
/// <param name="Sites">The sites the marker holds - ordered by name, then id; never empty.</param>
public sealed record SpawnSiteGroup(string Name, IReadOnlyList<StructureDef> Sites)
{
    /// <summary>Whether this marker is a multi-site map group (as opposed to one site).</summary>
    public bool IsGroup => Sites.Count > 1;
}

/// <summary>Derives a body's <see cref="SpawnSiteGroup"/>s from its catalog spawn pads.</summary>
public static class SpawnSiteGroups
{
    /// <summary>
    /// The body's spawn-site markers, the one holding the catalog's default spawn
    /// pad first, then by name. Sites sharing a map group fold into one marker per
    /// group name. A group holding a single site is named by that site; ungrouped
    /// sites each stand alone.
    /// </summary>
    public static IReadOnlyList<SpawnSiteGroup> For(StructureCatalog catalog, string bodyId)
    {
        var sites = new List<StructureDef>(catalog.ByBody(bodyId));
        // Sorting first makes each group's members, and the first-seen order of groups, follow
        // name then id.
        sites.Sort(CompareSites);
        var defaultPad = catalog.SpawnPadFor(bodyId);
        var result = new List<SpawnSiteGroup>();
        var groups = new Dictionary<string, List<StructureDef>>(StringComparer.Ordinal);
        var order = new List<(string? Key, StructureDef First)>();
        foreach (var site in sites)
        {
            // A blank or whitespace MapGroup means ungrouped. Keys are trimmed and compared
            // ordinally, so "A " and "A" merge but "a" does not.
            var key = string.IsNullOrWhiteSpace(site.MapGroup) ? null : site.MapGroup.Trim();
            if (key is null)
            {
                order.Add((null, site));
                continue;
            }
            if (!groups.TryGetValue(key, out var members))
            {
                groups[key] = members = [];
                // The first, lowest-sorted member records the group's place.
                order.Add((key, site));
            }
            members.Add(site);
        }
        foreach (var placement in order)
        {
            if (placement.Key is null)
            {
                result.Add(new SpawnSiteGroup(placement.First.Name, [placement.First]));
                continue;
            }
            var members = groups[placement.Key];
            result.Add(new SpawnSiteGroup(
                members.Count > 1 ? placement.Key : members[0].Name, members));
        }
        result.Sort((a, b) =>
        {
            // With no default pad, ordering is by name alone.
            var aDefault = defaultPad is not null && Holds(a, defaultPad);
            var bDefault = defaultPad is not null && Holds(b, defaultPad);
            if (aDefault != bDefault) return aDefault ? -1 : 1;
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        return result;
    }

    static bool Holds(SpawnSiteGroup group, StructureDef site)
    {
        for (var i = 0; i < group.Sites.Count; i++)
            if (ReferenceEquals(group.Sites[i], site) || group.Sites[i].Id == site.Id) return true;
        return false;
    }

    // Name first, id on a tie.
    static int CompareSites(StructureDef a, StructureDef b)
    {
        // The ordinal id tiebreak orders sites whose names match ignoring case.
        var byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        return byName != 0 ? byName : string.Compare(a.Id, b.Id, StringComparison.Ordinal);
    }
}
