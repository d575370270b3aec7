using System;
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Blueprint;

/// One structural link between two docked hulls, joining ports A and B. A posed link also
/// names the port it was posed onto, with the rotation used and the residual offset.
public sealed class DockBond
{
    public required string A { get; init; }
    public required string B { get; init; }
    public string? PosedPort { get; init; }
    public double AngleRad { get; init; }
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public bool HasPose => PosedPort is not null;
    /// <summary>
    /// Order does not matter: a bond from A to B also mates (B, A).
    /// </summary>
    public bool Mates(string p, string q) => A == p && B == q || A == q && B == p;
}

/// Dock-merge identity naming and limits. Guest ids carry the importing hull's prefix as
/// `<prefix>_<id>`, and a prefix that would collide with ids already in the host blueprint
/// gets `_2`/`_3`/… suffixes. Ids over the length cap — or that collide with an already-merged
/// guest's id — degrade to a compact `<prefix>_<hex>` form.
internal static class DockMergeIdentity
{
    internal const int MaxPrefixLength = 24;
    internal const int MaxMergedIdLength = 64;

    /// <summary>
    /// Lower-cases the guest name and turns everything but ASCII letters and digits into '_'. An
    /// empty result becomes "dock". A numeric suffix can take the prefix past 24 characters.
    /// Example: "Mk II" becomes "mk_ii".
    /// </summary>
    internal static string FreshGuestPrefix(GridBlueprint host, string guestName)
    {
        var prefix = Sanitize(guestName);
        if (prefix.Length == 0) prefix = "dock";
        if (prefix.Length > MaxPrefixLength) prefix = prefix[..MaxPrefixLength];
        if (!HostContainsPrefix(host, prefix)) return prefix;
        var suffix = 2;
        while (HostContainsPrefix(host, prefix + "_" + suffix)) suffix++;
        return prefix + "_" + suffix;
    }

    /// <summary>
    /// There is no uniqueness check here; MergedIds handles a whole guest.
    /// </summary>
    internal static string MergedId(string prefix, string id)
    {
        var candidate = prefix + "_" + id;
        return Fits(candidate) ? candidate : Compact(prefix, id, 0);
    }

    /// Every guest id's merged identity: readable `prefix_id` when it fits the length cap
    /// and stays unique among the merged guest; the compact hex form otherwise.
    internal static Dictionary<string, string> MergedIds(IEnumerable<string> guestIds, string prefix)
    {
        // Every readable id is claimed before any compact one, so a hash never displaces a
        // readable id. A compact collision gets _2, _3 and so on.
        var mapping = new Dictionary<string, string>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var deferred = new List<string>();
        foreach (var id in guestIds)
        {
            if (mapping.ContainsKey(id)) continue;
            var candidate = prefix + "_" + id;
            if (Fits(candidate) && taken.Add(candidate)) mapping[id] = candidate;
            else deferred.Add(id);
        }
        foreach (var id in deferred)
        {
            if (mapping.ContainsKey(id)) continue;
            int attempt = 0;
            var candidate = Compact(prefix, id, attempt);
            while (!taken.Add(candidate)) candidate = Compact(prefix, id, ++attempt);
            mapping[id] = candidate;
        }
        return mapping;
    }

    /// <summary>
    /// Both the character count and the UTF-8 byte count must stay within 64.
    /// </summary>
    private static bool Fits(string id) =>
        id.Length <= MaxMergedIdLength && System.Text.Encoding.UTF8.GetByteCount(id) <= MaxMergedIdLength;

    private static string Compact(string prefix, string id, int attempt)
    {
        var hash = Fnv1a(id);
        return attempt == 0 ? $"{prefix}_{hash:x12}" : $"{prefix}_{hash:x12}_{attempt + 1}";
    }

    private static ulong Fnv1a(string text)
    {
        // Hashes UTF-16 chars, not bytes. The mask keeps 48 bits, printed as 12 hex digits.
        const ulong offset = 0xcbf29ce484222325, prime = 0x100000001b3, mask = 0xffffffffffff;
        ulong hash = offset;
        foreach (char c in text) { hash ^= c; hash = unchecked(hash * prime); }
        return hash & mask;
    }

    private static bool HostContainsPrefix(GridBlueprint host, string prefix)
    {
        var marker = prefix + "_";
        foreach (var part in host.Parts)
            if (part.InstanceId.StartsWith(marker, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string Sanitize(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (char raw in value.ToLowerInvariant())
            builder.Append(char.IsAsciiLetterOrDigit(raw) ? raw : '_');
        return builder.ToString();
    }
}
