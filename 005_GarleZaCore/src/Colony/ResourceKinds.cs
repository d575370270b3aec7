using System;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Colony
{
    /// <summary>Names, keys and bin propellant families of the resource kinds.</summary>
    public static class ResourceKinds
    {
        /// <summary>The number of kinds.</summary>
        public const int Count = 4;

        /// <summary>Prefix of a material bin's propellant family.</summary>
        private const string BinFamilyPrefix = "bin|";

        /// <summary>The kinds a material bin can carry.</summary>
        public static readonly ResourceKind[] Materials = { ResourceKind.Metal, ResourceKind.Rare, ResourceKind.Exotic };
        /// <summary>Every kind.</summary>
        public static readonly ResourceKind[] All = { ResourceKind.Metal, ResourceKind.Rare, ResourceKind.Exotic, ResourceKind.Fuel };

        /// <summary>
        /// Anything but Fuel counts as a material.
        /// </summary>
        public static bool IsMaterial(ResourceKind kind) => kind != ResourceKind.Fuel;

        // Bin families, derived from the fuel names the same way a part's custom fuel is.
        private static readonly string MetalFamily = BinFamilyPrefix + PropellantFamily.ForCustomFuel(FuelName(ResourceKind.Metal));
        private static readonly string RareFamily = BinFamilyPrefix + PropellantFamily.ForCustomFuel(FuelName(ResourceKind.Rare));
        private static readonly string ExoticFamily = BinFamilyPrefix + PropellantFamily.ForCustomFuel(FuelName(ResourceKind.Exotic));

        /// <summary>The custom-fuel name a bin uses for a kind; null for Fuel.</summary>
        public static string? FuelName(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => "Metal",
            ResourceKind.Rare => "Rare",
            ResourceKind.Exotic => "Exotic",
            _ => null,
        };

        /// <summary>
        /// Fuel's family is "", which OfTank reads as the plain propellant family.
        /// </summary>
        public static string Family(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => MetalFamily,
            ResourceKind.Rare => RareFamily,
            ResourceKind.Exotic => ExoticFamily,
            _ => "",
        };

        /// <summary>
        /// Localized display text. Parse and store kinds through Key instead.
        /// </summary>
        public static string Name(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => Loc.T("Metal"),
            ResourceKind.Rare => Loc.T("Rare elements"),
            ResourceKind.Exotic => Loc.T("Exotic matter"),
            _ => Loc.T("Fuel"),
        };

        public static string Tag(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => Loc.T("METAL"),
            ResourceKind.Rare => Loc.T("RARE"),
            ResourceKind.Exotic => Loc.T("EXOTIC"),
            _ => Loc.T("FUEL"),
        };

        /// <summary>Which resource a placed part stores: Fuel for a tank on the plain propellant family, the bin's
        /// material when the part is a bin on that material's family, otherwise null (also for parts without
        /// tank capacity and radioisotope parts).</summary>
        public static ResourceKind? OfTank(GridPart part, PartDef def)
        {
            // Radioisotope parts give null even when they have tank capacity.
            if (def.Tank is not { Capacity: > 0 } || def.Radioisotope != null) return null;
            string family = PropellantFamily.Of(part, def);
            // The plain family is checked first, so a bin set to it counts as Fuel. A bin on any
            // family other than its own material's gives null.
            return family == "" ? ResourceKind.Fuel : BinMaterial(def) is { } bin && family == Family(bin) ? bin : null;
        }

        /// <summary>The material a bin part carries: it needs Materials, a tank with capacity, no radioisotope
        /// and no engine, and a custom fuel naming a material.</summary>
        public static ResourceKind? BinMaterial(PartDef def)
        {
            // Here default is null.
            return def.Materials is null || def.Tank is not { Capacity: > 0 } || def.Radioisotope != null || def.Engine != null
                ? default : MaterialNamed(def.Tank!.CustomFuel);
        }

        /// <summary>The material whose fuel name maps to the same propellant family as
        /// <paramref name="customFuel"/>; null for none.</summary>
        public static ResourceKind? MaterialNamed(string? customFuel)
        {
            if (string.IsNullOrWhiteSpace(customFuel)) return default;
            // Matching goes through the family, so any spelling that maps to a material's family
            // picks that material.
            string family = PropellantFamily.ForCustomFuel(customFuel!);
            for (int k = 0; k < Materials.Length; k++)
                if (family == PropellantFamily.ForCustomFuel(FuelName(Materials[k])!)) return Materials[k];
            return default;
        }

        /// <summary>Case-insensitive match against the English keys.</summary>
        public static bool TryParse(string? text, out ResourceKind kind)
        {
            // Null never matches, so TryParse(null) fails.
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(text, Key(All[i]), StringComparison.OrdinalIgnoreCase)) { kind = All[i]; return true; }
            // On failure kind is still set to Metal, so callers must check the return value.
            kind = ResourceKind.Metal;
            return false;
        }

        /// <summary>The English key, independent of the display language.</summary>
        public static string Key(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => "metal",
            ResourceKind.Rare => "rare",
            ResourceKind.Exotic => "exotic",
            _ => "fuel",
        };
    }
}
