/*
 * Serializes two string-to-string owner tables into checkpoint binary form and reads them back
 * with checks. WriteParts splits each key at its first '\x1f' into a lineage and a part, and
 * groups keys that share both lineage and owner. It writes each distinct owner name once and
 * refers to it by index, then writes keys without a separator on their own. ReadParts reads the
 * same order (names, groups, separator-less keys) and rebuilds each key as lineage, separator and
 * part. WriteCrew and ReadCrew use a simpler layout that writes the owner name inline above its
 * pilots, and both readers throw InvalidDataException on malformed input.
 */
namespace GarleZa.Net.Authority;

internal static class OwnerTableCheckpointCodec
{
    private const char Separator = '\x1f';
    private static readonly string SeparatorText = Separator.ToString();

    internal static void WriteParts(
        CheckpointBinary.Writer w,
        IReadOnlyDictionary<string, string> owners)
    {
        // An empty table still writes the three counts that ReadParts expects (names, groups,
        // separator-less keys), each zero.
        if (owners.Count == 0)
        {
            w.LargeCount(0);
            w.LargeCount(0);
            w.LargeCount(0);
            return;
        }

        // LineageAndOwner compares only the text before the first separator plus the owner, so the
        // keys s␟1→A and s␟2→A fall into one group, while s␟3→B starts another.
        var groupIds = new Dictionary<(string Lineage, string Owner), int>(
            LineageAndOwner.Instance);
        var groups = new List<(string Owner, List<string> Keys)>();
        List<(string Key, string Owner)> generated = null;
        foreach (var (key, owner) in owners)
        {
            var separator = key.IndexOf(Separator);
            // A key with no separator has no lineage, so it cannot join a group and is written on
            // its own after the groups.
            if (separator < 0)
            {
                (generated ??= new()).Add((key, owner));
                continue;
            }
            if (!groupIds.TryGetValue((key, owner), out var index))
            {
                index = groups.Count;
                groupIds.Add((key, owner), index);
                groups.Add((owner, new()));
            }
            groups[index].Keys.Add(key);
        }

        // TryAdd keeps the index from an owner's first appearance, so each name is listed once.
        // Group owners are numbered first, then owners of separator-less keys.
        var ownerIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var ownerNames = new List<string>();
        void Number(string owner)
        {
            if (ownerIds.TryAdd(owner, ownerNames.Count))
                ownerNames.Add(owner);
        }
        foreach (var (owner, _) in groups)
            Number(owner);
        if (generated is not null)
            foreach (var (_, owner) in generated)
                Number(owner);

        // For s␟1→A, s␟2→A and g→B this writes names [A, B], then one group ("s", 0, 2, "1", "2"),
        // then one key ("g", 1).
        w.LargeCount(ownerNames.Count, "part owner names");
        foreach (var owner in ownerNames)
            w.String(owner);
        w.LargeCount(groups.Count, "part owner lineages");
        foreach (var (owner, keys) in groups)
        {
            var first = keys[0];
            // Every key in a group has the same lineage, so the first key supplies it. Each key
            // then writes only the text after its first separator, and that text may contain
            // further separators.
            w.String(first.AsSpan(0, first.IndexOf(Separator)));
            w.Int(ownerIds[owner]);
            w.LargeCount(keys.Count, "part owners");
            foreach (var key in keys)
                w.String(key.AsSpan(key.IndexOf(Separator) + 1));
        }
        w.LargeCount(generated?.Count ?? 0, "part owners");
        if (generated is null) return;
        foreach (var (key, owner) in generated)
        {
            w.String(key);
            w.Int(ownerIds[owner]);
        }
    }

    internal static Dictionary<string, string> ReadParts(ref CheckpointBinary.Reader r)
    {
        var names = ReadNames(ref r);

        var groups = r.LargeCount(12);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var group = 0; group < groups; group++)
        {
            var lineage = r.RequiredString();
            // Only the lineage must be separator-free. The first separator of a rebuilt key must
            // fall right after the lineage so that a later write splits it the same way.
            if (lineage.IndexOf(Separator) >= 0)
                throw new InvalidDataException("Invalid checkpoint owner lineage.");
            var owner = Name(names, r.Int());
            var keys = r.LargeCount(4);
            // WriteParts creates a group only when it adds a key, so a zero count can only come
            // from malformed data.
            if (keys == 0)
                throw new InvalidDataException("Empty checkpoint owner group.");
            for (var key = 0; key < keys; key++)
            {
                var part = r.RequiredString();
                if (!result.TryAdd(lineage + SeparatorText + part, owner))
                    throw new InvalidDataException("Duplicate checkpoint map key.");
            }
        }

        var generated = r.LargeCount(8);
        for (var i = 0; i < generated; i++)
        {
            var key = r.RequiredString();
            // Keys read here must lack a separator so they cannot clash with grouped keys. A
            // duplicate of any earlier key is also rejected.
            if (key.IndexOf(Separator) >= 0 || !result.TryAdd(key, Name(names, r.Int())))
                throw new InvalidDataException("Invalid checkpoint owner key.");
        }
        return result;
    }

    internal static void WriteCrew(
        CheckpointBinary.Writer w,
        IReadOnlyDictionary<string, string> owners)
    {
        // A single zero count matches the one group count that ReadCrew reads first.
        if (owners.Count == 0)
        {
            w.LargeCount(0);
            return;
        }
        // Pilots are grouped by exact (ordinal) owner name, and groups follow the order in which
        // each owner first appears.
        var groupIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var groups = new List<(string Owner, List<string> Pilots)>();
        foreach (var (pilot, owner) in owners)
        {
            if (!groupIds.TryGetValue(owner, out var group))
            {
                group = groups.Count;
                groupIds.Add(owner, group);
                groups.Add((owner, new()));
            }
            groups[group].Pilots.Add(pilot);
        }
        w.LargeCount(groups.Count, "crew owner names");
        foreach (var (owner, pilots) in groups)
        {
            w.String(owner);
            w.LargeCount(pilots.Count, "crew owners");
            foreach (var pilot in pilots)
                w.String(pilot);
        }
    }

    internal static Dictionary<string, string> ReadCrew(ref CheckpointBinary.Reader r)
    {
        var groups = r.LargeCount(8);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var group = 0; group < groups; group++)
        {
            var owner = r.RequiredString();
            var pilots = r.LargeCount(4);
            if (pilots == 0)
                throw new InvalidDataException("Empty checkpoint owner group.");
            for (var i = 0; i < pilots; i++)
                if (!result.TryAdd(r.RequiredString(), owner))
                    throw new InvalidDataException("Duplicate checkpoint map key.");
        }
        return result;
    }

    private static string[] ReadNames(ref CheckpointBinary.Reader r)
    {
        // WriteParts writes each name once, so a repeated name can only come from malformed input.
        var result = new string[r.LargeCount(4)];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = r.RequiredString();
            if (!seen.Add(result[i]))
                throw new InvalidDataException("Duplicate checkpoint owner.");
        }
        return result;
    }

    private static string Name(string[] names, int index)
    {
        // The unsigned compare also treats negative indexes as out of range.
        if ((uint)index >= (uint)names.Length)
            throw new InvalidDataException("Missing checkpoint owner.");
        return names[index];
    }

    private sealed class LineageAndOwner : IEqualityComparer<(string, string)>
    {
        internal static readonly LineageAndOwner Instance = new();

        /// <summary>
        /// Works only on keys that contain the separator; WriteParts checks this before any lookup
        /// uses the comparer.
        /// </summary>
        private static ReadOnlySpan<char> Lineage(string key)
            => key.AsSpan(0, key.IndexOf(Separator));

        public bool Equals((string, string) a, (string, string) b)
            => string.Equals(a.Item2, b.Item2, StringComparison.Ordinal)
                && Lineage(a.Item1).SequenceEqual(Lineage(b.Item1));

        /// <summary>
        /// The lineage span is hashed ordinally, which agrees with the SequenceEqual test in
        /// Equals.
        /// </summary>
        public int GetHashCode((string, string) value)
            => HashCode.Combine(
                string.GetHashCode(Lineage(value.Item1)),
                StringComparer.Ordinal.GetHashCode(value.Item2));
    }
}
