using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Which parts ride along on a launch as spares packed into storage parts, and how a vessel's
/// suit inventory is seeded from and written back to those declarations.
/// </summary>
public static class PackedSpares
{
    /// <summary>
    /// Whether a part can ride along as a spare: it must be buildable, not builder-only, and fit
    /// the suit's size and mass limits.
    /// </summary>
    public static bool MayPack(GridPart part, PartDef def)
    {
        if (!def.Buildable || EvaConstruction.IsBuilderOnly(part, def)) return false;
        var (width, height) = PartOrientation.EffectiveMetres(def, part);

        // The envelope and the mass are the whole rule.
        return Math.Max(width, height) <= 2.400000001 &&
               SuitInventory.PartMassKg(part) <= 4000;
    }

    /// True when a spare weighs more on this body's surface than can simply be carried.
    public static bool HeavyOnTheGround(GridPart part, double surfaceGravity) =>
        SuitInventory.PartMassKg(part) * surfaceGravity > 2450;

    /// <summary>
    /// The spares a launch actually delivers: only those whose holder is still a storage part on the
    /// blueprint and whose part may still be packed.
    /// </summary>
    public static IReadOnlyList<PackedSpare> Launchable(GridBlueprint blueprint)
    {
        if (blueprint.Spares.Count == 0) return blueprint.Spares;

        var kept = new List<PackedSpare>(blueprint.Spares.Count);
        foreach (var spare in blueprint.Spares)
        {
            var holder = blueprint.ByInstanceId(spare.HolderPartId);
            if (holder is null) continue;
            var holderDef = PartCatalog.Resolve(holder);
            if (holderDef is null || !SuitInventory.IsStore(holderDef)) continue;
            var part = PartOf(spare);
            var def = PartCatalog.Resolve(part);
            if (def is null || !MayPack(part, def)) continue;
            kept.Add(spare);
        }
        // When nothing was dropped, the original list is returned instead of the copy.
        return kept.Count == blueprint.Spares.Count ? blueprint.Spares : kept;
    }

    /// <summary>
    /// Seeds a vessel's live suit inventory from its spare declarations and returns the blueprint
    /// without them.
    /// </summary>
    public static GridBlueprint Unpack(VesselState state, GridBlueprint blueprint)
    {
        if (blueprint.Spares.Count == 0) return blueprint;

        // Each listed holder's inventory is overwritten; holders without packed items are left
        // untouched.
        foreach (var (holderId, items) in Stores(blueprint))
            state.InventoryByPart[holderId] = items;

        // The spares now live only in the vessel's inventory, so the returned blueprint carries none.
        return Spareless.Get(blueprint);
    }

    /// <summary>
    /// A vessel's stowage for persistence: its suit-inventory table shaped like the spare
    /// declarations it would come from, rebuilt on every call.
    /// </summary>
    public static IReadOnlyList<PackedSpare> Live(Vessel craft)
    {
        var inventory = craft.State.InventoryByPart;
        // With no inventory or no blueprint, the result is the shared empty array.
        if (inventory.Count == 0 || craft.Blueprint is null) return NoSpares;

        var holders = new List<string>(inventory.Keys);
        // Ordinal sorting makes the output order independent of dictionary order.
        holders.Sort(StringComparer.Ordinal);

        var spares = new List<PackedSpare>();
        foreach (string holderId in holders)
        {
            var holder = craft.Blueprint.ByInstanceId(holderId);
            if (holder is null) continue;
            var holderDef = PartCatalog.Resolve(holder);
            if (holderDef is null || !SuitInventory.IsStore(holderDef)) continue;

            // Merging searches only this holder's entries, so equal parts in different holders
            // stay separate.
            int firstOfHolder = spares.Count;
            foreach (var item in inventory[holderId])
            {
                var choice = PartChoice.From(item.Part);
                int seen = -1;
                for (int i = firstOfHolder; i < spares.Count; i++)
                    if (spares[i].Choice == choice) { seen = i; break; }
                if (seen < 0)
                    spares.Add(new PackedSpare
                    {
                        HolderPartId = holderId,
                        CatalogId = choice.CatalogId,
                        VariantId = choice.VariantId,
                        WidthMetres = choice.Width,
                        HeightMetres = choice.Height,
                        Count = item.Count
                    });
                else
                {
                    var prior = spares[seen];
                    spares[seen] = new PackedSpare
                    {
                        HolderPartId = prior.HolderPartId, CatalogId = prior.CatalogId, VariantId = prior.VariantId,
                        WidthMetres = prior.WidthMetres, HeightMetres = prior.HeightMetres, Count = prior.Count + item.Count,
                    };
                }
            }
        }
        return spares.Count == 0 ? NoSpares : spares;
    }

    /// <summary>The part a spare declaration describes.</summary>
    public static GridPart PartOf(PackedSpare spare) =>
        PartVariants.NewPart(spare.Choice, "spare-" + spare.CatalogId, 0, 0);

    /// <summary>
    /// Every store a spare was packed into, with the items it ends up holding.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>> Stores(GridBlueprint blueprint) =>
        blueprint.Spares.Count == 0 ? None : Memo.Get(blueprint);

    private static IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>> Compute(GridBlueprint blueprint)
    {
        var stores = new Dictionary<string, IReadOnlyList<InventoryItem>>();
        foreach (var spare in blueprint.Spares)
        {
            // The first spare for a holder builds its whole store, since StoreFor walks every
            // spare, so later spares for the same holder are skipped.
            if (stores.ContainsKey(spare.HolderPartId)) continue;
            var holder = blueprint.ByInstanceId(spare.HolderPartId);
            if (holder is null) continue;

            var holderDef = PartCatalog.Resolve(holder);
            if (holderDef is null || !SuitInventory.IsStore(holderDef)) continue;

            var store = StoreFor(blueprint.Spares, spare.HolderPartId,
                SuitInventory.StoreOf(holderDef, holder), out int packed);

            // Holders that end up empty are left out of the table.
            if (store.Count > 0) stores[spare.HolderPartId] = store;
        }
        return stores.Count == 0 ? None : stores;
    }

    /// <summary>
    /// The items one store ends up holding from <paramref name="spares"/>: each packable spare for
    /// that holder that the store's capacity still admits, in declaration order.
    /// </summary>
    public static IReadOnlyList<InventoryItem> StoreFor(
        IReadOnlyList<PackedSpare> spares, string holderId, StoreCapacity capacity, out int packed)
    {
        packed = 0;
        var held = SuitInventory.Empty;
        foreach (var spare in spares)
        {
            if (spare.HolderPartId != holderId) continue;
            var part = PartOf(spare);
            var def = PartCatalog.Resolve(part);
            // An unpackable spare contributes nothing, not even partially.
            if (def is null || !MayPack(part, def)) continue;
            for (int i = 0; i < spare.Count; i++)
            {
                // A rejection stops only this spare's remaining count; later spares are still
                // tried and may fit.
                if (SuitInventory.CanStore(held, part, capacity) != EvaBuildRefusal.None) break;
                held = SuitInventory.Add(held, part);
                packed++;
            }
        }
        return held;
    }

    // The empty stores table and empty spare list every spare-less query falls back to, and the
    // memos that keep those queries from re-walking a blueprint.
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>> None =
        new Dictionary<string, IReadOnlyList<InventoryItem>>();

    /// <summary>
    /// Results are memoised per blueprint, so repeated queries do not re-walk it.
    /// </summary>
    private static readonly BlueprintMemo<IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>>> Memo =
        new(Compute);

    private static readonly BlueprintMemo<GridBlueprint> Spareless =
        new(blueprint => blueprint.With(spares: Array.Empty<PackedSpare>()));

    private static readonly IReadOnlyList<PackedSpare> NoSpares = Array.Empty<PackedSpare>();
}
