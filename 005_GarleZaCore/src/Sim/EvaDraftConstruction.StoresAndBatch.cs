/*
 * Plans and applies changes to a vessel's spare-part stores when a drafted blueprint changes its
 * packed spares. It also declares the records that carry batch operations and their results.
 * PlanStores compares each holder's summed counts per choice in the draft against a baseline, and
 * checks every changed store for presence, sealing, reach and capacity. It returns either the
 * first refusal or a StoreEdit listing the parts to take out and the preview parts to load.
 * ApplyStores later replays that edit onto the vessel's stores, pairing each planned load with a
 * part from a parallel list.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// <summary>
    /// Live packed spares win; the blueprint's own spare list is used only when the live list is
    /// empty.
    /// </summary>
    static IReadOnlyList<PackedSpare> StoreBaseline(Vessel target)
    {
        var live = PackedSpares.Live(target);
        return live.Count > 0 ? live : target.Blueprint.Spares;
    }

    /// <summary>
    /// Order matters here: the same entries in a different order count as different. SameStore
    /// gives an order-free comparison for one holder.
    /// </summary>
    static bool SameSpares(IReadOnlyList<PackedSpare> a, IReadOnlyList<PackedSpare> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (a[i].HolderPartId != b[i].HolderPartId || a[i].Choice != b[i].Choice
                || a[i].Count != b[i].Count)
                return false;
        return true;
    }

    /// <summary>One designer operation in a batch: the target vessel, its original and
    /// drafted blueprints, and the placement relative to it.</summary>
    public sealed record BatchOperation(string TargetVesselId, GridBlueprint Original,
        GridBlueprint Draft, Vec2D RelativeOffset = default, double RelativeAngle = 0,
        Vec2D RelativeVelocity = default)
    {
        public IReadOnlyDictionary<string, string>? ImportGroupByPart { get; init; }
    }

    /// <summary>The outcome of a batch: the refusal, the quote, the vessels touched,
    /// removed and changed, and the index of the failing operation (-1 if none).</summary>
    public readonly record struct BatchResult(EvaBuildRefusal Refusal,
        DraftQuote Quote,
        IReadOnlyList<string> VesselIds, IReadOnlyList<string> RemovedVesselIds)
    {
        /// <summary>
        /// Defaults to an empty list, so callers can enumerate it when the initializer is not set.
        /// </summary>
        public IReadOnlyList<string> ChangedVesselIds { get; init; } = Array.Empty<string>();

        public int FailedOperationIndex { get; init; } = -1;
    }

    /// <summary>
    /// Returns the first refusal met. On any refusal, edit stays StoreEdit.None, because it is
    /// assigned only at the end. farPartId is set only for OutOfReach.
    /// </summary>
    static EvaBuildRefusal PlanStores(WorldState world, Vessel target, GridBlueprint draft,
        IReadOnlyList<PackedSpare> sparesBefore, IReadOnlySet<string> draftIds,
        IReadOnlySet<string> reachable, out StoreEdit edit, out string? farPartId)
    {
        edit = StoreEdit.None;
        farPartId = null;
        // If the draft's spares equal the starting spares, there is nothing to plan.
        if (SameSpares(draft.Spares, sparesBefore))
            return EvaBuildRefusal.None;
        var baseline = StoreBaseline(target);
        // The list the draft started from must match the vessel's current baseline; otherwise the
        // edit is refused as StorageNotEmpty.
        if (!SameSpares(sparesBefore, baseline)) return EvaBuildRefusal.StorageNotEmpty;
        // The ordinal sorted set fixes the holder order, so loads and preview serials come out the
        // same for the same input.
        var holders = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var spare in baseline) holders.Add(spare.HolderPartId);
        foreach (var spare in draft.Spares) holders.Add(spare.HolderPartId);
        var takenOut = new List<(string HolderId, GridPart Part)>();
        var loads = new List<(string HolderId, GridPart Part)>();
        foreach (var holderId in holders)
        {
            var want = Counts(draft.Spares, holderId);
            var have = Counts(baseline, holderId);
            var changed = false;
            // Both directions are checked, so a choice present only in want or only in have counts
            // as a change.
            foreach (var (choice, _) in want)
                if (have.GetValueOrDefault(choice) != want[choice]) changed = true;
            foreach (var (choice, _) in have)
                if (want.GetValueOrDefault(choice) != have[choice]) changed = true;
            if (!changed) continue;
            // Holders absent from draftIds are skipped without a refusal.
            if (!draftIds.Contains(holderId)) continue;
            // Only a store part present on the vessel and kept by the draft can be edited.
            if (target.Blueprint.ByInstanceId(holderId) == null
                || draft.ByInstanceId(holderId) is not { } draftStore
                || PartCatalog.Resolve(draftStore) is not { } storeDefinition
                || !SuitInventory.IsStore(storeDefinition))
                return EvaBuildRefusal.NoStorage;
            if (FairingSeal.SealedEnclosingFairingId(target.Blueprint, target.State,
                    holderId) != null)
                return EvaBuildRefusal.SealedInShell;
            if (!reachable.Contains(holderId))
            {
                farPartId = holderId;
                return EvaBuildRefusal.OutOfReach;
            }
            var items = SuitInventory.Store(target, holderId);
            foreach (var (choice, _) in have)
            {
                var current = items;
                // Excess is what must leave the store; for example, have A:3 and want A:1 gives 2.
                // When want exceeds have, the excess is negative and the loop below does not run.
                var excess = have[choice] - want.GetValueOrDefault(choice);
                // Walks the store from its end. An entry with Count 3 and an excess of 2 adds that
                // same part to takenOut twice.
                for (var i = current.Count - 1; i >= 0 && excess > 0; i--)
                {
                    if (PartChoice.From(current[i].Part) != choice) continue;
                    var count = Math.Min(excess, current[i].Count);
                    for (var n = 0; n < count; n++) takenOut.Add((holderId, current[i].Part));
                    excess -= count;
                }
                // The store held fewer matching items than the counts claimed.
                if (excess > 0) return EvaBuildRefusal.CraftChanged;
            }
            // takenOut also holds entries from earlier holders, so it is filtered by holder before
            // removing from this store's copy.
            var after = items;
            foreach (var (held, part) in takenOut)
                if (held == holderId)
                    after = SuitInventory.RemoveOne(after, part.InstanceId, out _);
            var storeRestriction = SuitInventory.StoreOf(storeDefinition, draftStore);
            // The serial continues from the loads already planned, so preview ids keep counting
            // across holders. After two earlier loads, the first id here ends in -2.
            var serial = loads.Count;
            foreach (var (choice, _) in want)
                for (var n = have.GetValueOrDefault(choice); n < want[choice]; n++)
                {
                    var preview = PartVariants.NewPart(choice, $"store-load-{holderId}-{serial++}",
                        0, 0);
                    var definition = PartCatalog.Resolve(preview);
                    if (definition is not { Buildable: true })
                        return EvaBuildRefusal.NotWeldable;
                    // Crew are not stock.
                    if (CrewSpecies.IsSpecies(definition.Id) || definition.Id == "astronaut")
                        return EvaBuildRefusal.NotWeldable;
                    // Only parts that may be packed as spares are loaded.
                    if (!PackedSpares.MayPack(preview, definition))
                        return EvaBuildRefusal.NotWeldable;
                    if (!world.Progression.IsPartAvailable(choice))
                        return EvaBuildRefusal.NotResearched;
                    // Capacity is checked against after, which already reflects removals and
                    // earlier loads of this plan, so each added preview counts toward the next
                    // check.
                    var capability = SuitInventory.CanStore(after, preview, storeRestriction);
                    if (capability != EvaBuildRefusal.None)
                        return capability;
                    after = SuitInventory.Add(after, preview);
                    loads.Add((holderId, preview));
                }
        }
        edit = new StoreEdit(takenOut, loads);
        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// Compares one holder's summed counts per choice, so order and splitting don't matter: [A:1,
    /// A:2] equals [A:3].
    /// </summary>
    public static bool SameStore(IReadOnlyList<PackedSpare> a, IReadOnlyList<PackedSpare> b,
        string holderId)
    {
        var ca = Counts(a, holderId);
        var cb = Counts(b, holderId);
        if (ca.Count != cb.Count) return false;
        foreach (var (choice, count) in ca)
            if (cb.GetValueOrDefault(choice) != count) return false;
        return true;
    }

    static Dictionary<PartChoice, int> Counts(IReadOnlyList<PackedSpare> spares,
        string holderId)
    {
        // Entries with zero or negative count are ignored, and repeated choices for the holder are
        // summed.
        var counts = new Dictionary<PartChoice, int>();
        foreach (var spare in spares)
            if (spare.HolderPartId == holderId && spare.Count > 0)
                counts[spare.Choice] = counts.GetValueOrDefault(spare.Choice) + spare.Count;
        return counts;
    }

    /// <summary>Applies the planned store edit: parts taken out leave each store and the
    /// loaded parts are added to it.</summary>
    static void ApplyStores(Vessel target, StoreEdit edit,
        IReadOnlyList<GridPart> loaded)
    {
        var holders = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (holder, _) in edit.TakenOut) holders.Add(holder);
        foreach (var (holder, _) in edit.Loads) holders.Add(holder);
        foreach (var holderId in holders)
        {
            // Each store is rebuilt from its current contents, with removals first and then loads,
            // and written back once through SetStore.
            var items = SuitInventory.Store(target, holderId);
            foreach (var (holder, part) in edit.TakenOut)
                if (holder == holderId)
                    items = SuitInventory.RemoveOne(items, part.InstanceId, out _);
            // loaded is read as parallel to edit.Loads by index; entries beyond the shorter of the
            // two lists are ignored.
            for (var i = 0; i < edit.Loads.Count && i < loaded.Count; i++)
                if (edit.Loads[i].StoreKey == holderId)
                    items = SuitInventory.Add(items, loaded[i]);
            SuitInventory.SetStore(target, holderId, items);
        }
    }

    sealed partial record StagedBatch(WorldState World, BatchResult Result,
        IReadOnlySet<string> ForcedIds)
    {
        public IReadOnlyDictionary<string, string>? AutomationTransfers { get; init; }
    }
}
