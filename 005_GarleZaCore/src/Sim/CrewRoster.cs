namespace GarleZa.Core.Sim;

/// <summary>
/// Editing a crew member's name and the sidearm permission, and the joined per-seat name lists.
/// </summary>
public static class CrewRoster {
    /// <summary>The longest name, in UTF-16 units, after trimming.</summary>
    public const int MaxNameLength = 85;
    const int MaxUtf8BytesPerUnit = 3;
    /// <summary>Separates the seats' names in a joined list.</summary>
    public const char NameSeparator = '\n';

    /// <summary>A name trimmed, non-blank, within bounds, without control characters or broken
    /// surrogate pairs; null when it isn't one.</summary>
    public static string? NormalizeName(string? raw) {
        if (raw == null) return null;
        var name = raw.Trim();
        // Length is checked after trimming and counts UTF-16 units, so a name of surrogate pairs
        // holds at most 42 such characters.
        if (name.Length == 0 || name.Length > MaxNameLength) return null;
        for (var i = 0; i < name.Length; i++) {
            var ch = name[i];
            // A low surrogate reached here has no high surrogate before it.
            if (char.IsControl(ch) || char.IsLowSurrogate(ch)) return null;
            // A high surrogate must be followed by a low one.
            if (char.IsHighSurrogate(ch)) {
                if (i + 1 >= name.Length || !char.IsLowSurrogate(name[i + 1])) return null;
                // Skip the low half already checked.
                i++;
            }
        }
        return name;
    }

    /// <summary>The seat's normalized name from a joined list, or null if there isn't one.</summary>
    public static string? NameForSeat(string? joined, int seat) {
        if (string.IsNullOrEmpty(joined) || seat < 0) return null;
        var fields = joined.Split(NameSeparator);
        // A seat past the list or holding an invalid name gives null, letting callers fall back to
        // a generated name.
        return seat < fields.Length ? NormalizeName(fields[seat]) : null;
    }

    /// <summary>
    /// The canonical form of a joined name list: every entry normalized (invalid ones blank),
    /// interior blanks kept, trailing blanks dropped.
    /// </summary>
    public static string NormalizeNames(string? joined) {
        if (string.IsNullOrEmpty(joined)) return "";
        var fields = joined.Split(NameSeparator);
        for (var i = 0; i < fields.Length; i++) fields[i] = NormalizeName(fields[i]) ?? "";
        var end = fields.Length;
        while (end > 0 && fields[end - 1].Length == 0) end--;
        return string.Join(NameSeparator, fields, 0, end);
    }

    public static string WithSeatName(string? joined, int seat, string? name) {
        var fields = new List<string>((joined ?? "").Split(NameSeparator));
        while (fields.Count <= seat) fields.Add("");
        fields[seat] = NormalizeName(name) ?? "";
        return NormalizeNames(string.Join(NameSeparator, fields));
    }

    /// <summary>
    /// True only when the name is already canonical. " Ann" fails because trimming changes it.
    /// </summary>
    public static bool IsValidName(string? name) => name != null && NormalizeName(name) == name;

    /// <summary>The living crew member with this id and the cabin part they sit in, or null, null
    /// when the craft carries no one by that id.</summary>
    public static CrewMember? Find(VesselState state, string memberId, out string? cabinId) {
        foreach (var (cabin, aboard) in state.CrewByPart) {
            for (var i = 0; i < aboard.Count; i++) {
                if (aboard[i].Id != memberId) continue;
                cabinId = cabin;
                return aboard[i];
            }
        }
        cabinId = null;
        return null;
    }

    /// <summary>Renames one living member. False when the name is ill-formed, unchanged, or the
    /// member is no longer aboard.</summary>
    public static bool Rename(Vessel vessel, string memberId, string name) {
        var normalized = NormalizeName(name);
        return normalized != null && Replace(vessel, memberId, member =>
            member.Name == normalized ? null : member with { Name = normalized });
    }

    public static bool SetSidearmDamage(Vessel vessel, string memberId, bool on) =>
        Replace(vessel, memberId, member => member.SidearmDamage == on ? null : member with { SidearmDamage = on });

    static bool Replace(Vessel vessel, string memberId, Func<CrewMember, CrewMember?> edit) {
        var member = Find(vessel.State, memberId, out var cabinId);
        if (member == null || cabinId == null) return false;
        var changed = edit(member);
        // A null from `edit` means the field already held the value, which counts as no change.
        if (changed == null) return false;
        var aboard = vessel.State.CrewByPart[cabinId];
        // A new array replaces the old one rather than editing in place, so lists handed out
        // earlier keep their contents.
        var next = new CrewMember[aboard.Count];
        for (var i = 0; i < aboard.Count; i++)
            next[i] = aboard[i].Id == memberId ? changed : aboard[i];
        vessel.State.CrewByPart[cabinId] = next;
        return true;
    }

    /// <summary>The living occupants seated in one part, empty when none.</summary>
    public static IReadOnlyList<CrewMember> Seated(VesselState state, string cabinId) =>
        state.CrewByPart.TryGetValue(cabinId, out var aboard) ? aboard : Array.Empty<CrewMember>();
}
