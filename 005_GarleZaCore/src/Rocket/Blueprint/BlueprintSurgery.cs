/*
 * Small helpers for cutting a blueprint apart. They select parts by instance id, collect id sets,
 * keep only dock bonds between live parts, filter decals to live parts through DecalTargets, and
 * mark a lone wheel as having lost its strut.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Decal;
namespace GarleZa.Core.Rocket.Blueprint {
    public static class BlueprintSurgery {
        public static List<GridPart> PartsInGroup(GridBlueprint bp, HashSet<string> group) {
            var result = new List<GridPart>();
            foreach (var part in bp.Parts)
                if (group.Contains(part.InstanceId)) result.Add(part);
            return result;
        }
        public static HashSet<string> IdSet(IReadOnlyList<GridPart> parts) {
            var set = new HashSet<string>();
            foreach (var part in parts) set.Add(part.InstanceId);
            return set;
        }
        public static List<DockBond> FilterDockBonds(IReadOnlyList<DockBond> bonds, HashSet<string> liveIds) {
            var kept = new List<DockBond>();
            // A bond survives only when both of its ends are live; a bond with just one live end
            // is dropped.
            foreach (var bond in bonds)
                if (liveIds.Contains(bond.A) && liveIds.Contains(bond.B)) kept.Add(bond);
            return kept;
        }
        public static IReadOnlyList<Decal.Decal> FilterDecals(GridBlueprint blueprint, System.Collections.Generic.IReadOnlySet<string> liveIds) => DecalTargets.FilterToParts(blueprint.Decals, liveIds);
        /// <summary>
        /// Changes only a blueprint of exactly one part that is a catalog wheel not yet flagged;
        /// any other input is returned as the same instance.
        /// </summary>
        public static GridBlueprint StripLoneWheelStrut(GridBlueprint bp) {
            if (bp.Parts.Count != 1) return bp;
            var wheel = bp.Parts[0];
            if (wheel.WheelStrutLost) return bp;
            var def = Parts.PartCatalog.Resolve(wheel);
            if (def?.Wheel == null) return bp;
            return bp.With(parts: new List<GridPart> { new(wheel) { WheelStrutLost = true } });
        }
    }
}
