using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Mods;

/// <summary>
/// Deciding whether a would-be rocket can replace the one on disk, and the
/// warning that names what the replace would remove before anyone agrees to it.
/// </summary>
public static class SavedRocketReplaceCheck
{
    /// <summary>
    /// How many part names the dialog lists before the "and N more".
    /// </summary>
    private const int ListedParts = 3;

    public static string Title => Loc.T("REPLACE SAVED ROCKET?");

    public static string AcceptLabel => Loc.T("REPLACE");

    /// <summary>
    /// Whether there is anything to check at all: a rocket on disk with parts
    /// that do not resolve.
    /// </summary>
    public static bool NeedsModCheck(GridBlueprint onDisk) => onDisk is not null
        && !BlueprintPartCheck.AllPartsResolve(onDisk);

    /// <summary>
    /// The warning for a REPLACE over `onDisk`, or `null` when there is nothing
    /// to warn about (`held` is empty).
    ///
    ///   • `held` lists the mod parts this world doesn't use; they are named.
    ///   • `held == null` means the installed mods could not be checked; the
    ///     missing part ids are named instead.
    /// </summary>
    public static string? Warning(string name, GridBlueprint onDisk,
        IReadOnlyList<HeldModPart>? held)
    {
        // An empty list means the mods were checked and nothing would be lost. Null falls through
        // to naming the missing part ids.
        if (held is not null && held.Count == 0) return null;
        var parts = held is null
            ? Loc.F("\"{0}\" has parts this world doesn't have, and your installed mods could not be checked: {1}.",
                name, ShortList(BlueprintPartCheck.MissingPartIds(onDisk), ListedParts))
            : Loc.F("\"{0}\" has parts from installed mods this world doesn't use: {1}.",
                name, ShortList(held.Select(h => h.Label).ToList(), ListedParts));
        return parts + " " +
               Loc.T("Replacing it removes them from the saved rocket. To keep them, cancel and save under a new name.");
    }

    /// <summary>
    /// With five items and `shown` 3, this gives "a, b, c and 2 more". An empty list gives an empty
    /// string.
    /// </summary>
    public static string ShortList(IReadOnlyList<string> items, int shown)
    {
        var list = string.Join(", ", items.Take(shown));
        if (items.Count > shown)
            list += Loc.F(" and {0} more", items.Count - shown);
        return list;
    }
}
