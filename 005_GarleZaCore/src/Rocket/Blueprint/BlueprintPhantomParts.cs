/*
 * Caches the answer per blueprint instance: it is computed on the first call, reused afterwards
 * for that same instance, and released along with the blueprint.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Rocket.Blueprint {
    // True when some part's collider is switched off.
    public static class BlueprintPhantomParts {
        private static readonly ConditionalWeakTable<GridBlueprint, object> Cache = new();
        private static readonly object True = true;
        private static readonly object False = false;
        public static bool Any(GridBlueprint blueprint) => (bool)Cache.GetValue(blueprint, bp => {
                foreach (var part in bp.Parts)
                    if (part.ColliderDisabled) return True;
                return False;
            });
    }
}
