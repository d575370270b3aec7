namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Decal groups: decals sharing a <see cref="Decal.GroupId"/> are selected, moved and copied together.
/// </summary>
public static class DecalGroups
{
    /// <summary>Longest group id kept.</summary>
    public const int MaxIdLength = 64;

    /// <summary>A usable group id: 1 to <see cref="MaxIdLength"/> ASCII letters, digits, '-' or '_'.</summary>
    public static bool ValidId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= MaxIdLength && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The decals with those of <paramref name="ids"/> put in <paramref name="group"/> (null takes them out of
    /// any group); the same list when nothing changes.</summary>
    public static IReadOnlyList<Decal> Assign(IReadOnlyList<Decal> decals, IEnumerable<string> ids, string? group)
    {
        var chosen = ids as IReadOnlySet<string> ?? ids.ToHashSet();
        List<Decal>? result = null;
        for (int i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            if (!chosen.Contains(decal.InstanceId) || decal.GroupId == group) continue;
            result ??= new List<Decal>(decals);
            result[i] = new Decal(decal) { GroupId = group };
        }
        return result ?? decals;
    }

    /// <summary>The ids given plus every decal that shares a group with one of them.</summary>
    public static HashSet<string> Expand(IReadOnlyList<Decal> decals, IEnumerable<string> ids)
    {
        var result = new HashSet<string>(ids);
        var groups = new HashSet<string>();
        foreach (var decal in decals)
            if (decal.GroupId is { } g && result.Contains(decal.InstanceId)) groups.Add(g);
        if (groups.Count == 0) return result;
        foreach (var decal in decals)
            if (decal.GroupId is { } g && groups.Contains(g)) result.Add(decal.InstanceId);
        return result;
    }

    /// <summary>The copies with every group id already used in <paramref name="existing"/> replaced by a fresh one, the
    /// same fresh id for copies that shared a group, so the copies group among themselves and not with their sources.</summary>
    public static List<Decal> RemapCopies(IReadOnlyList<Decal> copies, IReadOnlyList<Decal> existing)
    {
        var used = new HashSet<string>();
        foreach (var decal in existing)
            if (decal.GroupId is { } g) used.Add(g);
        var fresh = new Dictionary<string, string>();
        var result = new List<Decal>(copies.Count);
        foreach (var copy in copies)
        {
            if (copy.GroupId is not { } g || !used.Contains(g)) { result.Add(copy); continue; }
            if (!fresh.TryGetValue(g, out var id)) fresh[g] = id = Guid.NewGuid().ToString("N");
            result.Add(new Decal(copy) { GroupId = id });
        }
        return result;
    }
}
