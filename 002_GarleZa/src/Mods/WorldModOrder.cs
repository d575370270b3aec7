/*
 * Returns pack ids in a deterministic order: solar-system replacements first, then ascending
 * LoadOrder, then ordinal pack id to break ties.
 */
namespace GarleZa.Mods;

public static class WorldModOrder
{
    public static IReadOnlyList<string> Canonical(IEnumerable<(string PackId, ModManifest Manifest)> mods) =>
        mods.OrderBy(mod => mod.Manifest.ReplaceSolarSystem ? 0 : 1)
            .ThenBy(mod => mod.Manifest.LoadOrder)
            .ThenBy(mod => mod.PackId, StringComparer.Ordinal)
            .Select(mod => mod.PackId)
            .ToList();
}
