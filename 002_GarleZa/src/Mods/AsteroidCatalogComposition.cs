namespace GarleZa.Mods;

using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using static GarleZa.Mods.Catalogs;

/// <summary>The ordered asteroid set the current rules produce: stock rocks (none once a replacing mod applies), plus each applied mod's placements in <see cref="BodyCatalogComposition.Ordered"/> order, stopping before the excluded mod.</summary>
/// <remarks>
/// A mod whose asteroid file has any error contributes no placements at all.
/// Placements on a body the composed body list does not hold are dropped.
/// </remarks>
public static class AsteroidCatalogComposition
{
    /// <summary>The source id for the stock catalogue: rocks from no mod.</summary>
    public const string StockSource = "stock";

    /// <summary>The asteroid set under the current rules, each placement with the mod its row came from.</summary>
    public static IReadOnlyList<Entry> Resolve(
        IReadOnlyList<InstalledMod> installed,
        IReadOnlyList<string> enabledIds,
        string? excludedModId
    )
    {
        // Asteroids follow the body composition's mod order, so rocks layer in the same order as
        // bodies.
        var ordered = BodyCatalogComposition.Ordered(installed, enabledIds);
        // Up to, not including, the excluded mod.
        var stages = new List<InstalledMod>(ordered.Count);
        foreach (var entry in ordered)
        {
            if (string.Equals(entry.Manifest.Id, excludedModId, StringComparison.Ordinal))
                break;
            stages.Add(entry);
        }

        var stageIds = new List<string>(stages.Count);
        foreach (var entry in stages)
            stageIds.Add(entry.Manifest.Id);
        // Only the staged mods are validated, so a mod that fails body validation is absent from
        // appliedIds and adds no rocks, and nothing at or after the excluded mod counts.
        var applied = ModManager.ValidateAll(installed, stageIds);
        var appliedIds = new HashSet<string>(applied.AppliedModIds, StringComparer.Ordinal);
        var composedBodies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var body in applied.Bodies)
            composedBodies.Add(body.Id);
        // Only a replacing mod that actually applied drops the stock rocks.
        var stagedReplace = false;
        foreach (var entry in stages)
            if (appliedIds.Contains(entry.Manifest.Id) && entry.Manifest.ReplaceSolarSystem)
                stagedReplace = true;
        var merged = new OrderedDictionary<string, AsteroidPlacement>(StringComparer.Ordinal);
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        // A replacing mod empties the stock baseline, so rocks only come from applied mods.
        IReadOnlyList<AsteroidPlacement> baseline = stagedReplace ? [] : Catalogs.StockAsteroids.All;
        foreach (var placement in baseline)
        {
            merged[placement.Id] = placement;
            sources[placement.Id] = StockSource;
        }

        // The pre-mod field fixes which runtime ids a moved rock keeps.
        var inheritedVesselIds = AsteroidComposer.InheritedVesselIds(merged.Values);
        foreach (var entry in stages)
        {
            if (!appliedIds.Contains(entry.Manifest.Id))
                continue;
            var errors = new Core.Codec.CodecErrors();
            var staged = AsteroidComposer.Stage(entry.Manifest, merged, inheritedVesselIds, errors);
            // Any error drops every row of this mod, not just the bad one; merged is unchanged
            // because Stage only reads it.
            if (errors.IsNotEmpty)
                continue;
            AsteroidComposer.Apply(entry.Manifest, staged, merged, sources, inheritedVesselIds);
        }

        // Placements aimed at a body the composed list no longer holds are dropped.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var (id, placement) = merged.GetAt(i);
            // An empty composed body list turns this filter off instead of dropping every rock.
            if (composedBodies.Count > 0 && !composedBodies.Contains(placement.BodyId))
            {
                // The walk runs backwards so RemoveAt never shifts an entry not yet visited.
                merged.RemoveAt(i);
                sources.Remove(id);
            }
        }

        // The world holds at most MaxPerWorld rocks, trimmed as ModManager trims the applied field.
        AsteroidComposer.TrimToWorldCap(merged, sources);
        var capped = new List<Entry>(merged.Count);
        foreach (var (id, placement) in merged)
            capped.Add(new(placement, sources[id]));
        return capped;
    }

    public sealed record Entry(AsteroidPlacement Def, string SourceModId);
}
