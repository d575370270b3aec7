/*
 * Finds parts whose catalog id and variant resolve to no catalog entry, reporting each as
 * "catalog:variant" or as the bare catalog id. The repair path drops the variant where the bare
 * catalog id resolves and removes the part otherwise. After a removal, stages are trimmed to the
 * parts that remain and unused frames are dropped.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Rocket.Blueprint {
    public static class BlueprintPartCheck {
        public static IReadOnlyList<string> MissingPartIds(GridBlueprint blueprint) {
            var missing = new List<string>();
            var seen = new HashSet<string>();
            foreach (var part in blueprint.Parts) {
                string key = part.VariantId != null
                    ? part.CatalogId + ":" + part.VariantId : part.CatalogId;
                // Empty keys are skipped, and each missing key is listed once, in first-seen
                // order.
                if (string.IsNullOrEmpty(key) || seen.Contains(key)) continue;
                if (PartCatalog.Resolve(part) != null) continue;
                seen.Add(key);
                missing.Add(key);
            }
            return missing.Count == 0 ? Array.Empty<string>() : missing;
        }
        public static bool AllPartsResolve(GridBlueprint blueprint) => MissingPartIds(blueprint).Count == 0;
        public static MissingPartRepair RepairMissingParts(GridBlueprint blueprint) {
            HashSet<string> removed = null;
            List<string> removedIds = null, revertedIds = null;
            HashSet<string> defaultedInstances = null;
            List<GridPart> repaired = null;
            for (int index = 0; index < blueprint.Parts.Count; index++) {
                GridPart part = blueprint.Parts[index];
                if (PartCatalog.Resolve(part) != null) continue;
                // A part with an unresolvable variant is first retried without it. If that
                // resolves, the part is swapped in place in a copy of the parts list made on first
                // need and reported under its variant key, not removed.
                if (part.VariantId != null) {
                    var reverted = new GridPart(part) { VariantId = null };
                    if (PartCatalog.Resolve(reverted) != null) {
                        AddDistinct(ref revertedIds, part.CatalogId + ":" + part.VariantId);
                        (defaultedInstances ??= new HashSet<string>()).Add(part.InstanceId);
                        (repaired ??= new List<GridPart>(blueprint.Parts))[index] = reverted;
                        continue;
                    }
                }
                (removed ??= new HashSet<string>()).Add(part.InstanceId);
                AddDistinct(ref removedIds,
                    part.VariantId != null ? part.CatalogId + ":" + part.VariantId : part.CatalogId);
            }
            // The input blueprint is returned unchanged when nothing needed repair.
            var resolved = repaired == null ? blueprint
                : blueprint.With(parts: repaired);
            if (removed != null) {
                CompoundParts.ExpandSelection(resolved, removed);
                var kept = resolved.WithoutParts(removed);
                var livePartIds = new HashSet<string>(kept.Parts.Count);
                foreach (var part in kept.Parts) livePartIds.Add(part.InstanceId);
                var stages = StageOps.FilterTo(StageOps.DropEmptiedBy(kept.Stages, removed, livePartIds),
                    livePartIds, keepEmpty: true);
                resolved = PartFrames.DropUnused(kept.With(stages: stages));
            }
            // Counts only reverted parts still present after removal, so a reverted part that
            // leaves in the removal step is not counted as defaulted.
            int defaulted = 0;
            if (defaultedInstances != null)
                foreach (GridPart part in resolved.Parts)
                    if (defaultedInstances.Contains(part.InstanceId)) defaulted++;
            // RemovedPartCount comes from the change in part count, so it covers every part that
            // left, which can exceed the number of distinct ids in the removed list.
            return new MissingPartRepair(resolved,
                removedIds ?? (IReadOnlyList<string>)Array.Empty<string>(),
                revertedIds ?? (IReadOnlyList<string>)Array.Empty<string>()) {
                RemovedPartCount = blueprint.Parts.Count - resolved.Parts.Count,
                DefaultedPartCount = defaulted
            };
        }
        /// <summary>
        /// Creates the list on first use and ignores an id already present, keeping first-seen
        /// order.
        /// </summary>
        private static void AddDistinct(ref List<string> list, string id) {
            list ??= new List<string>();
            if (!list.Contains(id)) list.Add(id);
        }
    }
}
