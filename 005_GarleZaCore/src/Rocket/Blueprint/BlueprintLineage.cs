/*
 * Reports whether every part of a non-empty piece exists in the design under the same instance id
 * and the same catalog id; an empty piece never counts.
 */
namespace GarleZa.Core.Rocket.Blueprint {
    public static class BlueprintLineage {
        public static bool CameFrom(GridBlueprint piece, GridBlueprint design) {
            if (piece.Parts.Count == 0) return false;
            foreach (var part in piece.Parts) {
                GridPart found = design.ByInstanceId(part.InstanceId);
                if (found == null || found.CatalogId != part.CatalogId) return false;
            }
            return true;
        }
    }
}
