using System.Globalization;

namespace GarleZa.Core.Sim;

/// <summary>
/// The eligibility and naming rules a bulk vessel action uses.
/// </summary>
public static class VesselBulkSelection
{
    /// <summary>
    /// Whether a vessel a bulk action may act on: a navigable target that is not the vessel
    /// being controlled.
    /// </summary>
    public static bool IsCandidate(WorldState world, Vessel vessel) => vessel.Id != world.ActiveVesselId && VesselKindPolicy.IsNavigableTarget(vessel);

    /// <summary>
    /// Drops from a selection the members that are no longer candidates, resolving with
    /// <see cref="IsCandidate"/>. Returns whether anything changed.
    /// </summary>
    public static bool Prune(WorldState world, HashSet<string> selection)
    {
        // An empty selection has nothing to drop, so the vessel list is never walked.
        if (selection.Count == 0)
        {
            return false;
        }
        var vessels = world.Vessels;
        var kept = 0;
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (selection.Contains(vessel.Id) && IsCandidate(world, vessel))
            {
                kept++;
            }
        }
        // The first pass only counts, so the common case where every member still resolves
        // allocates nothing. Ids with no stored vessel are never counted, so they also make this
        // differ and get dropped.
        if (kept == selection.Count)
        {
            return false;
        }

        // The kept set is rebuilt rather than removed from in place, so the selection is not
        // changed while it is being tested.
        var keep = new HashSet<string>();
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (selection.Contains(vessel.Id) && IsCandidate(world, vessel))
            {
                keep.Add(vessel.Id);
            }
        }
        selection.Clear();
        selection.UnionWith(keep);
        return true;
    }

    /// <summary>
    /// Resolves a selection's ids to the vessels the bulk action is about — the ids still
    /// present and still candidates — in the order the vessels are stored, into a caller's list
    /// that is cleared first.
    /// </summary>
    public static void Resolve(WorldState world, HashSet<string> selection, List<Vessel> into)
    {
        into.Clear();
        if (selection.Count == 0)
        {
            return;
        }
        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            // Output order follows the world's vessel list, not the set's enumeration order.
            if (selection.Contains(vessel.Id) && IsCandidate(world, vessel))
            {
                into.Add(vessel);
            }
        }
    }

    /// <summary>
    /// What a vessel in a group of several, at a position in the group, should be called from one
    /// typed name. <c>null</c> means leave it be because the name is blank; a single vessel gets the
    /// trimmed name itself, several get it numbered from 1.
    /// </summary>
    public static string? NumberedName(string typed, int index, int count)
    {
        // A blank or whitespace-only name yields null, for a single vessel or many.
        var name = typed.Trim();
        if (name.Length == 0)
        {
            return null;
        }
        if (count <= 1)
        {
            // Names are capped at 60 characters. TrimEnd keeps a cut from ending in spaces.
            return name.Length <= 60 ? name : name[..60].TrimEnd();
        }
        var suffix = " " + (index + 1).ToString(CultureInfo.InvariantCulture);
        // The suffix is counted inside the 60: for index 11 the suffix " 12" is 3 characters,
        // leaving 57 for the name.
        var room = 60 - suffix.Length;
        if (name.Length > room)
        {
            name = name[..room].TrimEnd();
        }
        return name + suffix;
    }
}
