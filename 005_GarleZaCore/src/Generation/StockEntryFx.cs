using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Generation;

    /// <summary>The shock light a proc body's atmosphere class shares with the stock planet of that class.</summary>
    internal static class StockEntryFx
    {
        /// <summary>
        /// Lazy&lt;T&gt;'s default mode runs Load only once, even when the first calls arrive
        /// together.
        /// </summary>
        private static readonly Lazy<Dictionary<string, EntryFxConfig>> ById = new(Load);

        /// <summary>The light a body of this archetype glows with on re-entry, or null for an airless class.</summary>
        public static EntryFxConfig? For(PlanetArchetype archetype)
        {
            // Each generated archetype borrows a stock planet's glow. Any archetype not listed
            // gets no glow.
            switch (archetype)
            {
                case PlanetArchetype.Desert:
                    return Get("mars");
                case PlanetArchetype.Greenhouse:
                case PlanetArchetype.SuperEarth:
                    return Get("venus");
                case PlanetArchetype.MiniNeptune:
                case PlanetArchetype.IceGiant:
                    return Get("neptune");
                case PlanetArchetype.WarmGiant:
                case PlanetArchetype.ColdGiant:
                case PlanetArchetype.HotJupiter:
                case PlanetArchetype.PuffySaturn:
                    return Get("jupiter");
                default:
                    return null;
            }
        }

        /// <summary>Titan's entry light, for hazy atmospheres.</summary>
        public static EntryFxConfig? Haze => Get("titan");

        /// <summary>
        /// An id missing from the catalog, or one without entry effects, gives null.
        /// </summary>
        private static EntryFxConfig? Get(string id) => ById.Value.TryGetValue(id, out EntryFxConfig? config) ? config : null;

        private static Dictionary<string, EntryFxConfig> Load()
        {
            // Ids match case-sensitively. If the catalog repeats an id, the later body's effects
            // replace the earlier one's.
            var byId = new Dictionary<string, EntryFxConfig>(StringComparer.Ordinal);
            foreach (BodyDef proto in SolarSystem.DefaultCatalog())
            {
                EntryFxConfig? fx = proto.Atmosphere?.EntryFx;
                if (fx != null)
                {
                    byId[proto.Id] = fx;
                }
            }

            return byId;
        }
    }
