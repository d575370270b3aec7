using System.Collections.Concurrent;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// Phase A result: a validated lift box plus a proxy vessel against
    /// which the shared quote engine runs the pre-build stages uniformly
    /// (the proxy's store/stockpile are the bag's manifest — commit set —
    /// so commit stages price as if those supplies already shipped).
    // EH20: `Pieces` is no longer part of the per-vessel build result, so
    // concurrent preview calls can't step on one another's buffers. Build
    // clients recompute via `EvaConstruction.Materialize(Draft)` against
    // the same vessel they passed to Build() (deterministic).
    private sealed record Prepared(
        GridBlueprint Blueprint, Vessel BagProxy, TransportedSupply Supply,
        DraftQuote Quote, string BodyId = null, MaterialBill StoreBudget = default,
        IReadOnlyDictionary<string, GridPart> ReusedParts = null)
    {
        /// Measured bag parts (live-aware view), exposed for tooling.
        public IReadOnlyList<GridPart> Loaded { get; init; } = System.Array.Empty<GridPart>();
    }

    // EH19: per-vessel retrofit draft. `Candidate` is the live manifest — the
    // vessel rewritten minus Removed, plus NewParts (swapped-in / reshaped
    // variants); `Blueprint` is the reviewable delta (new parts + stub
    // surgicals only — a removal pill preview must not look like a 50-part
    // add-everything box). Preview and Commit apply the same EditPrepared,
    // and Commit rechecks the preview's quote against the live quote.
    // EH24: removed parts are NEVER history/registry deletes — PB6 history
    // minus the EH24 layer reads them as tampering; the rebuild lineage
    // ledger (keyed joint→part ids) keeps old ids resolvable so existing
    // logistics watches fail into a handoff instead of leaking.
    //
    // EH25: a removed part can carry nested provenance — inner parts
    // carried a structure hint (a spare truss bay's reservoir), stub
    // surgical edits toward the removed part key it, and a scoped manual
    // prune can retarget a nested manifest's recorded SurgeryTarget so a
    // bare `surgery_remove(truss, part)` no longer matches. Commit closes
    // the nested set (removed parts + their hint subtrees, surgical edits
    // to any doomed part) and prunes the nested manifests in the same
    // edit; a bare `part_remove` of a hinted part is refused Uncovered
    // (use retrofit-remove). Nested lineage is deferred —
    // planet_part_original won't name those inner ids.
    // EH26: store edits. Pure part moves (TakenOut/Loads pairs) folded into
    // the same commit: InstanceStore entries read live by `stores_take` /
    // `store_load` contract actions, so the commit swaps part and record in
    // one upstream transaction step, and `Reloaded` stamps a post-commit
    // FillStore sort so record_ids are final at apply-time (the preview-time
    // sort's stamps can drift from the applied ones). `StoreBudget` is the
    // engineering-construction budget for displaced load (PA13
    // replace_component): it rides the quote bill but NOT StagedCost — re-
    // manufacturing an existing store is a repair, not an add; Commit
    // additionally refuses past remaining (store damage blocks, PA8-style).
    private sealed record StoreEdit(
        IReadOnlyList<(string StoreKey, GridPart Part)> TakenOut,
        IReadOnlyList<(string StoreKey, GridPart Part)> Loads)
    {
        /// <summary>
        /// Shared empty instance. Both lists are empty arrays, so IsEmpty is true and nothing can
        /// be added through them. Sharing one instance is therefore harmless.
        /// </summary>
        public static readonly StoreEdit None = new(
            System.Array.Empty<(string, GridPart)>(),
            System.Array.Empty<(string, GridPart)>());

        /// <summary>
        /// True only when both lists are empty. A TakenOut entry with no matching Loads entry, or
        /// the reverse, still counts as a store edit. A list left null throws here instead of
        /// reading as empty.
        /// </summary>
        public bool IsEmpty => TakenOut.Count == 0 && Loads.Count == 0;
    }

    /// <summary>
    /// Live, Blocker and Stores default to null when omitted, not to StoreEdit.None, so code
    /// reading Stores has to check for null before calling IsEmpty. Blocker is a nullable
    /// HullClash, so a missing clash reads as null rather than as a default clash value.
    /// </summary>
    private sealed record EditPrepared(
        EvaBuildRefusal Refusal, Prepared Added,
        GridBlueprint Blueprint, IReadOnlyList<GridPart> Removed, IReadOnlyList<GridPart> NewParts,
        Vessel Candidate,
        GridBlueprint Live = null, HullClash? Blocker = null, StoreEdit Stores = null);
}
