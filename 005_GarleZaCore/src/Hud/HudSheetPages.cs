using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>The shape of a surface in the result-sheet list, lifted off the host's registered
/// window so the list's policy is testable without one.</summary>
public readonly record struct HudSheetCandidate(string Id, bool SheetHosted, bool Relevant);

/// <summary>The result-sheet list's policy: which pages it shows, in which order. Pure, so it is
/// testable without the host, which resolves a surface's shape from its window entry and hands the
/// registered set here.</summary>
public static class HudSheetPages
{
    /// <summary>The pages: the listed ids naming a registered sheet-hosted surface first, in the
    /// listing's order; then the registered, relevant sheet-hosted surfaces not on screen, in
    /// registration order; then the pinned ids naming a registered sheet-hosted surface. No id is
    /// added twice. The order is the swipe's through <see cref="HudSheetDetents.SwipePage"/>.</summary>
    /// <param name="pinned">Ids a listing keeps beyond its budget; those not already added are
    /// appended after the rest.</param>
    public static void Compose(IReadOnlyList<string> listed, IReadOnlyList<HudSheetCandidate> catalog,
        ICollection<string> onScreen, List<string> into, IReadOnlyList<string> pinned = null)
    {
        // The list is cleared and refilled, so a caller can reuse one buffer every frame.
        into.Clear();
        // Listed ids ignore relevance and whether they are on screen. Only unknown,
        // non-sheet-hosted and repeated ids are dropped.
        for (var i = 0; i < listed.Count; i++)
            if (IsHosted(catalog, listed[i]) && !into.Contains(listed[i]))
                into.Add(listed[i]);
        for (var i = 0; i < catalog.Count; i++)
        {
            var entry = catalog[i];
            // Relevance and the on-screen set filter only this middle pass.
            if (entry.SheetHosted && entry.Relevant && !onScreen.Contains(entry.Id) && !into.Contains(entry.Id))
                into.Add(entry.Id);
        }
        // A null pinned list adds nothing.
        for (var i = 0; pinned != null && i < pinned.Count; i++)
            if (IsHosted(catalog, pinned[i]) && !into.Contains(pinned[i]))
                into.Add(pinned[i]);
    }

    /// <summary>
    /// The first catalog entry with the id decides. An id not in the catalog counts as not hosted.
    /// </summary>
    private static bool IsHosted(IReadOnlyList<HudSheetCandidate> catalog, string id)
    {
        for (var i = 0; i < catalog.Count; i++)
            if (catalog[i].Id == id)
                return catalog[i].SheetHosted;
        return false;
    }
}
