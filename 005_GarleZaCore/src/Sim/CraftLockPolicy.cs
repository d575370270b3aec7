namespace GarleZa.Core.Sim;

/// <summary>
/// Only player craft take a lock; any other kind is never lockable.
/// </summary>
public static class CraftLockPolicy {
    public static bool IsLockable(Vessel vessel) => vessel.Kind == VesselKind.Player;
    /// <summary>
    /// Whether a lock refuses `requesterKey`. Host powers are never refused. `present` asks whether
    /// another owner is currently present; without it, an owner the requester shares a part with
    /// does not bar.
    /// </summary>
    public static bool Bars(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy, string requesterKey, bool hostPowers, Func<string, bool> present = null) =>
        !hostPowers && LockingOwner(owners, unlockedBy, requesterKey, present) != null;
    /// <summary>
    /// The key whose lock refuses `requesterKey`, or null when nothing bars. `owners` are the
    /// part owners ("" for a part with nobody to answer for), `unlockedBy` the keys unlocked for
    /// the whole craft.
    /// </summary>
    public static string LockingOwner(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy, string requesterKey, Func<string, bool> present = null) =>
        LockingOwner(owners, unlockedBy, requesterKey, present, requesterKey != null && Contains(owners, requesterKey));
    /// <summary>
    /// As above, with the caller deciding whether the requester counts as an owner. A requester who
    /// is not an owner is barred by any other locked owner; one who is, only by a locked owner
    /// that `present` reports absent.
    /// </summary>
    public static string LockingOwner(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy, string requesterKey, Func<string, bool> present, bool requesterOwnsPart) {
        // A requester who owns no part is barred by the first locked owner, whether or not that
        // owner is present.
        if (!requesterOwnsPart) return FirstLockedOwner(owners, unlockedBy, requesterKey);
        // With no presence check, an owner is never barred by a co-owner's lock.
        if (present == null) return null;
        for (var i = 0; i < owners.Count; i++) {
            var other = owners[i];
            // Blank keys are parts nobody answers for, and the requester's own key never bars
            // them.
            if (string.IsNullOrEmpty(other) || other == requesterKey) continue;
            if (Contains(unlockedBy, other)) continue;
            // A locked co-owner who is present does not bar. The first absent one found in
            // `owners` order is returned.
            if (!present(other)) return other;
        }
        return null;
    }
    /// <summary>
    /// The key whose lock refuses a per-part act, or null where nothing refuses.
    /// </summary>
    public static string PartLockedBy(string partOwner, IReadOnlyList<string> unlockedBy, string requesterKey) {
        // Refused only by a non-blank owner who is not the requester and has not unlocked the
        // craft. A blank owner never refuses.
        if (!string.IsNullOrEmpty(partOwner) && partOwner != requesterKey && !Contains(unlockedBy, partOwner)) return partOwner;
        return null;
    }
    /// <summary>
    /// The owner who has not consented to crew being moved into `targetFlier`'s craft, or null when
    /// the move is free: the flier has host powers, or the target flier is one of the owners.
    /// </summary>
    public static string UnconsentingOwner(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy, string actorFlier, string targetFlier, bool flierHostPowers) {
        // Host powers skip the consent check entirely.
        if (flierHostPowers) return null;
        // Moving crew into a craft whose flier is one of its owners needs no one else's consent.
        if (targetFlier != null && Contains(owners, targetFlier)) return null;
        return FirstLockedOwner(owners, unlockedBy, actorFlier);
    }
    /// <summary>
    /// The first non-empty key among `owners` that is neither `exceptKey` nor named in
    /// `unlockedBy`, or null when there is none.
    /// </summary>
    public static string FirstLockedOwner(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy, string exceptKey) {
        for (var i = 0; i < owners.Count; i++) {
            var key = owners[i];
            // The result follows the order of `owners`, so the same set of owners in a different
            // order may name a different key.
            if (!string.IsNullOrEmpty(key) && key != exceptKey && !Contains(unlockedBy, key)) return key;
        }
        return null;
    }
    /// <summary>
    /// Whether every non-empty key of `owners` is named in `unlockedBy`.
    /// </summary>
    public static bool AllUnlocked(IReadOnlyList<string> owners, IReadOnlyList<string> unlockedBy) =>
        FirstLockedOwner(owners, unlockedBy, null) == null;
    public static bool Contains(IReadOnlyList<string> keys, string key) {
        // The comparison is ordinal and case-sensitive. A null key matches null entries.
        for (var i = 0; i < keys.Count; i++) if (string.Equals(keys[i], key, StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// `keys` with `key` added or removed, sorted ordinally so the same set always reads the same.
    /// </summary>
    public static string[] With(string[] keys, string key, bool unlocked) {
        // When nothing would change, the same array instance is returned, so callers may compare
        // by reference. Example: With(["a","b"], "a", true) returns the input array.
        if (Contains(keys, key) == unlocked) return keys;
        var list = new List<string>(keys);
        // Remove drops only the first match, so the input is expected to hold each key once, as
        // Normalize produces.
        if (unlocked) list.Add(key); else list.Remove(key);
        list.Sort(StringComparer.Ordinal);
        return list.ToArray();
    }
    /// <summary>
    /// `a` with `b` added, kept sorted. Returns `a` itself when `b` adds nothing.
    /// </summary>
    public static string[] Union(string[] a, string[] b) {
        bool adds = false;
        // The scan stops at the first key of `b` that `a` lacks; one new key is enough to rebuild.
        for (var i = 0; i < b.Length && !adds; i++) adds = !Contains(a, b[i]);
        if (!adds) return a;
        // The sorted set also drops duplicates, so the result is distinct even when `a` or `b`
        // repeat keys.
        var set = new SortedSet<string>(a, StringComparer.Ordinal);
        set.UnionWith(b);
        var result = new string[set.Count];
        set.CopyTo(result);
        return result;
    }
    /// <summary>
    /// The canonical unlock list - distinct, sorted ordinally, null or blanks dropped.
    /// </summary>
    public static string[] Normalize(IEnumerable<string> keys) {
        // A null list reads as nobody unlocked.
        if (keys == null) return [];
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var key in keys) if (!string.IsNullOrEmpty(key)) set.Add(key);
        if (set.Count == 0) return [];
        var result = new string[set.Count];
        set.CopyTo(result);
        return result;
    }
    /// <summary>
    /// Whether the world's join-refusal hook turns `target` away from `actor`.
    /// </summary>
    public static bool JoinRefused(WorldState world, Vessel actor, Vessel target) =>
        world.JoinRefused is { } refused && refused(actor, target);
    /// <summary>
    /// A blank owner name falls back to wording that names no one.
    /// </summary>
    public static string LockedNotice(string ownerName) => string.IsNullOrEmpty(ownerName)
        ? Loc.T("Locked by its owner.") : Loc.F("Locked by {0}.", ownerName);
    public static string TakeRefusal(string ownerName) => string.IsNullOrEmpty(ownerName)
        ? Loc.Wire("Locked by its owner. Only they, the host or a co-host can take it.")
        : Loc.Wire("Locked by {0}. Only they, the host or a co-host can take it.", ownerName);
    public static string HandOverRefusal => Loc.Wire("Unlock it first to hand it to another player.");
    public static string JoinRefusal(string ownerName) => string.IsNullOrEmpty(ownerName)
        ? Loc.Wire("Locked by its owner. It docks or is grabbed only while its owner flies it.")
        : Loc.Wire("Locked by {0}. It docks or is grabbed only while {0} flies it.", ownerName);
    public static string RideAlongNotice(string ownerName) => string.IsNullOrEmpty(ownerName)
        ? Loc.Wire("Locked by its owner. You ride along.")
        : Loc.Wire("Locked by {0}. You ride along.", ownerName);
    public static string OwnStateNotice(bool unlocked) => unlocked
        ? Loc.T("Unlocked: while you are away anyone may take it, and it becomes theirs.")
        : Loc.T("Locked: only you and players with host powers can fly it.");
    public static string UnlockedNotice(string ownerName) => string.IsNullOrEmpty(ownerName)
        ? Loc.T("Unlocked: anyone may take it.")
        : Loc.F("Unlocked by {0}: anyone may take it.", ownerName);
    public static string ChangedNotice(string byName, bool locked, string craftName) => locked
        ? Loc.Wire("{0} locked {1}.", byName, craftName)
        : Loc.Wire("{0} unlocked {1}.", byName, craftName);
}
