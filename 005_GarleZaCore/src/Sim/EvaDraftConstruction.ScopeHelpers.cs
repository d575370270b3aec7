/*
 * Helpers for two scope objects used by EvaDraftConstruction: one for editing a draft vessel and
 * one for staging a batch of operations. DraftEditScope maps parts through dictionaries keyed by
 * instance id (retained, priced), falling back to the part itself when no entry exists. It also
 * classifies parts as new or reused and builds a MissingPart refusal. BatchScope carries running
 * material bills, bag usage, target ids, the operation list and a trial world, and Fail packs that
 * state into a refused StagedBatch.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    private sealed partial class DraftEditScope
    {
        /// <summary>
        /// Builds a refusal whose clash names only the missing part id and the target vessel; its
        /// other strings are empty. The current draft is returned unchanged with empty part arrays.
        /// </summary>
        internal GarleZa.Core.Sim.EvaDraftConstruction.EditPrepared MissingPart(string partId)
        {
            GarleZa.Core.Sim.EvaDraftConstruction.HullClash clash = new GarleZa.Core.Sim.EvaDraftConstruction.HullClash("", partId, "")
                { DraftVesselId = this.target.Id };
            return new GarleZa.Core.Sim.EvaDraftConstruction.EditPrepared(
                EvaBuildRefusal.MissingPart,
                null,
                this.draft,
                Array.Empty<GridPart>(),
                Array.Empty<GridPart>(),
                null,
                null,
                clash,
                null);
        }

        internal GridPart RetainedOrSelf(GridPart p)
        {
            // Uses the retained version of the part with the same instance id if one exists;
            // otherwise the part is returned as given.
            return this.retainedById.GetValueOrDefault(p.InstanceId) ?? p;
        }

        internal GridPart MarkRetrofit(GridPart p)
        {
            // The retrofit budget is passed by ref, so each call draws down the shared budget by
            // this part's delta. The order in which parts are marked therefore decides which ones
            // get budget.
            return ColonyProvenance.Marked(p, this.bodyId, ColonyProvenance.Take(ref this.retrofitBudget, this.deltas[p.InstanceId]));
        }

        internal GridPart RetainedOrSelfForEdit(GridPart p)
        {
            return this.retainedById.GetValueOrDefault(p.InstanceId) ?? p;
        }

        internal GridPart PricedOrSelf(GridPart p)
        {
            // Same fallback pattern as the retained lookup, but over the priced map.
            return this.priced.GetValueOrDefault(p.InstanceId) ?? p;
        }

        internal bool IsNewPart(GridPart p)
        {
            // A part counts as new when its instance id was not in the draft's original id set.
            return !this.originalIds.Contains(p.InstanceId);
        }

        internal bool IsReused(GridPart p)
        {
            // A null ReusedParts map means no part is reused.
            return this.added.ReusedParts?.ContainsKey(p.InstanceId) ?? false;
        }

        internal GarleZa.Core.Sim.EvaDraftConstruction.ReusedPlacement ToReusedPlacement(GridPart p)
        {
            return new GarleZa.Core.Sim.EvaDraftConstruction.ReusedPlacement(this.target.Id, p);
        }
    }

    private sealed class BatchScope
    {
        public GarleZa.Core.Colony.MaterialBill cost;

        public GarleZa.Core.Colony.MaterialBill budget;

        public GarleZa.Core.Colony.MaterialBill transported;

        public GarleZa.Core.Colony.MaterialBill spent;

        public int bagUsed;

        public System.Collections.Generic.HashSet<string> targets;

        public System.Collections.Generic.IReadOnlyList<GarleZa.Core.Sim.EvaDraftConstruction.BatchOperation> operations;

        public GarleZa.Core.Sim.WorldState trial;

        /// <summary>
        /// Snapshots the current cost, budget, transported, spent and bag figures into the quote.
        /// The staged result is null and the id arrays are empty. An index of -1 means no specific
        /// operation failed.
        /// </summary>
        internal GarleZa.Core.Sim.EvaDraftConstruction.StagedBatch Fail(GarleZa.Core.Sim.EvaBuildRefusal refusal, int index = -1, GarleZa.Core.Sim.EvaDraftConstruction.HullClash? blocker = null)
        {
            int num = index;
            EvaBuildRefusal refusal2 = refusal;
            GarleZa.Core.Colony.MaterialBill obj = this.cost;
            GarleZa.Core.Colony.MaterialBill obj2 = this.budget;
            GarleZa.Core.Colony.MaterialBill value = this.transported;
            GarleZa.Core.Colony.MaterialBill value2 = this.spent;
            int value3 = this.bagUsed;
            GarleZa.Core.Sim.EvaDraftConstruction.HullClash? clash = blocker;
            GarleZa.Core.Sim.EvaDraftConstruction.DraftQuote quote = new GarleZa.Core.Sim.EvaDraftConstruction.DraftQuote(obj, obj2, value, value2, value3, refusal2)
            {
                Clash = clash
            };
            return new GarleZa.Core.Sim.EvaDraftConstruction.StagedBatch(null, new GarleZa.Core.Sim.EvaDraftConstruction.BatchResult(refusal2, quote, new string[0], new string[0])
            {
                FailedOperationIndex = num
            }, this.targets);
        }

        internal int UntargetedFlag(int i)
        {
            // Returns 1 for an operation with no target vessel id and 0 otherwise, so summing over
            // operations counts the untargeted ones.
            return this.operations[i].TargetVesselId == null ? 1 : 0;
        }

        internal bool IsAbsentFromTrial(string id)
        {
            return this.trial.ById(id) == null;
        }

        /// <summary>
        /// Performs the same lookup as IsAbsentFromTrial.
        /// </summary>
        internal bool IsMissingFromTrial(string id)
        {
            return this.trial.ById(id) == null;
        }
    }

    private static class CachedDelegates
    {
        /// <summary>
        /// Neither field is assigned here, so both stay null until set elsewhere.
        /// </summary>
        public static GarleZa.Core.Rocket.Blueprint.VesselPartitioner.FaceBondPredicate FaceBond;

        public static System.Func<GridPart, GridPart> PartMap;
    }
}
