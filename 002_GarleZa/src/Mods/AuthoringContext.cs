namespace GarleZa.Mods;

using GarleZa.Persistence;

/// <summary>Resolves the mods an edited mod is layered over, from the bases the user settings record for it.</summary>
public static class AuthoringContext
{
    /// <summary>Bases for an edit of <paramref name="editingId"/>, in recorded order. A base no longer installed is skipped, a repeat appears once, and the edited mod itself is dropped. A ReplaceSolarSystem base may enter only while the edited mod is not one, and then only the first such base the selection names.</summary>
    public static List<string> Bases(UserSettings settings, IReadOnlyList<InstalledMod> installed, string editingId)
    {
        var resolved = new List<string>();
        if (!settings.AuthoringBases.TryGetValue(editingId, out var recorded))
            return resolved;
        // An edited mod that is not installed counts as not replacing, so one replacing base may
        // still enter.
        var editingReplaces = FindMod(installed, editingId)?.Manifest.ReplaceSolarSystem == true;
        var haveSolarSource = false;
        foreach (var id in recorded)
        {
            // Self and repeats are skipped before the install lookup, and comparison is ordinal.
            if (id == editingId || resolved.Contains(id))
                continue;
            // Not installed any more: skipped.
            var candidate = FindMod(installed, id);
            if (candidate is null)
                continue;
            if (candidate.Manifest.ReplaceSolarSystem)
            {
                // At most one replacing base enters: the first in recorded order wins and later
                // ones are skipped.
                if (editingReplaces || haveSolarSource)
                    continue;
                haveSolarSource = true;
            }
            resolved.Add(id);
        }
        return resolved;
    }

    /// <summary>The mods enabled while editing <paramref name="editingId"/>: its bases, then itself.</summary>
    public static List<string> EnabledIds(UserSettings settings, IReadOnlyList<InstalledMod> installed, string editingId)
    {
        var ids = Bases(settings, installed, editingId);
        // The edited mod goes last so it applies over all its bases.
        ids.Add(editingId);
        return ids;
    }

    /// <summary>Records the bases of <paramref name="editingId"/>, dropping empty ids, its own and duplicates; nothing left removes the entry.</summary>
    public static void SetBases(UserSettings settings, string editingId, IEnumerable<string> bases)
    {
        var cleaned = new List<string>();
        foreach (var id in bases)
        {
            // Installation is not checked here; Bases filters out missing mods when it reads the
            // record.
            if (string.IsNullOrEmpty(id) || id == editingId || cleaned.Contains(id))
                continue;
            cleaned.Add(id);
        }
        if (cleaned.Count == 0)
            settings.AuthoringBases.Remove(editingId);
        else
            settings.AuthoringBases[editingId] = cleaned;
    }

    /// <summary>Drops both rules of a mod that no longer exists — its own and every other mod's entry that named it — so a folder recreated under the old id never inherits them.</summary>
    public static void Forget(UserSettings settings, string modId)
    {
        settings.AuthoringBases.Remove(modId);
        var emptied = new List<string>();
        // Emptied entries are collected and removed after the loop because removing keys while
        // enumerating the dictionary throws.
        foreach (var (id, bases) in settings.AuthoringBases)
        {
            bases.RemoveAll(name => name == modId);
            if (bases.Count == 0)
                emptied.Add(id);
        }
        foreach (var id in emptied)
            settings.AuthoringBases.Remove(id);
    }

    private static InstalledMod? FindMod(IReadOnlyList<InstalledMod> installed, string id)
    {
        for (var i = 0; i < installed.Count; i++)
            if (installed[i].Manifest.Id == id)
                return installed[i];
        return null;
    }
}
