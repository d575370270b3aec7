using System;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods
{
    /// <summary>
    /// The warning that a colony material bin holds a fuel an engine or RCS part burns.
    /// </summary>
    public static class MaterialBinWarnings
    {
        /// <summary>Adds a warning for every bin whose fuel belongs to the same propellant
        /// family as a material-named fuel that an engine or RCS part burns: that engine can
        /// never draw from the bin. This is a warning only, never an error.</summary>
        public static void AddTo(IReadOnlyList<PartDef> parts, List<string> warnings)
        {
            Dictionary<string, string>? propellants = null;
            for (int i = 0; i < parts.Count; i++)
            {
                var def = parts[i];
                // When a part has both, the engine's fuel is used over its RCS fuel.
                string? fuel = def.Engine?.CustomFuel ?? def.Rcs?.CustomFuel;
                if (ResourceKinds.MaterialNamed(fuel) == null)
                    continue;
                propellants ??= new Dictionary<string, string>(StringComparer.Ordinal);
                // TryAdd keeps the first part for each propellant family, so the warning names the
                // earliest engine in list order.
                propellants.TryAdd(PropellantFamily.ForCustomFuel(fuel!), def.Id);
            }
            // When no engine burns a material-named fuel, bins are not examined.
            if (propellants == null)
                return;
            for (int i = 0; i < parts.Count; i++)
            {
                var def = parts[i];
                if (ResourceKinds.BinMaterial(def) == null)
                    continue;
                // The fuel is trimmed so that surrounding spaces change neither the family lookup
                // nor the fuel shown in the warning.
                string fuel = def.Tank.CustomFuel.Trim();
                if (propellants.TryGetValue(PropellantFamily.ForCustomFuel(fuel), out var engine))
                    warnings.Add(Loc.F("Part '{0}' holds '{1}' and has a \"materials\" block, which makes it a colony material bin: '{2}' burns '{1}' but can never draw from it. Remove the \"materials\" block to keep it a fuel tank, or give the fuel another name.", def.Id, fuel, engine));
            }
        }
    }
}
