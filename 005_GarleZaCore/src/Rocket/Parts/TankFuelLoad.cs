using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Rules for a tank loaded with a named custom fuel and the mass multiplier that fuel carries.
/// </summary>
public static class TankFuelLoad
{
    /// <summary>The one mass doubler the editor ships; comparison is ordinal-ignore-case.</summary>
    public const string ExoticFuel = "Exotic Fuel";

    /// <summary>The designer's cap on a custom tank fuel name.</summary>
    public const int MaxNameLength = 40;

    /// <summary>The trimmed fuel name a custom-loaded tank counts under, or <c>null</c> when it is
    /// not custom-loaded, cannot take a load, or carries no name.</summary>
    public static string? CustomFuel(GridPart part, PartDef def)
    {
        // Custom loads use the same eligibility as solid loads, so a tank with an authored
        // CustomFuel never takes a custom name.
        if (part.Propellant != TankPropellant.Custom || !SolidPropellant.CanLoadSolid(def)) return null;
        // A whitespace-only name counts as no custom fuel. Trimming lets " Exotic Fuel " match.
        return string.IsNullOrWhiteSpace(part.CustomTankFuel) ? null : part.CustomTankFuel.Trim();
    }

    /// <summary>A loaded tank's mass multiplier: ×2 for Exotic Fuel; 1 otherwise.</summary>
    public static double MassMultiplier(GridPart part, PartDef def)
    {
        var fuel = CustomFuel(part, def);
        // Case is ignored, so "exotic fuel" also doubles the mass.
        return fuel != null && string.Equals(fuel, ExoticFuel, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
    }

    /// <summary>
    /// Every distinct non-blank fuel name any buildable part in <paramref name="parts"/> declares,
    /// sorted ordinal ignore-case: a tank's <c>CustomFuel</c> (non-solid tanks only), a non-solid
    /// engine's <c>CustomFuel</c>, and an RCS unit's <c>CustomFuel</c>. A bin- or
    /// radioisotope-bound tank is not a fuel container, and a nameless part adds nothing.
    /// </summary>
    public static IReadOnlyList<string> Available(IReadOnlyList<PartDef> parts)
    {
        // The comparer ignores case, so "Hydrazine" and "hydrazine" become one entry, keeping the
        // spelling added first.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string? name)
        {
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
        }

        foreach (var def in parts)
        {
            // Parts the designer cannot build never contribute a name.
            if (!def.Buildable) continue;
            // A bin- or radioisotope-bound tank is not a fuel container.
            if (def.Tank is { FuelType: not FuelType.Solid } tank && def.Radioisotope == null
                && (def.Materials == null || ResourceKinds.BinMaterial(def) == null)) add(tank.CustomFuel);
            // Solid motors are left out, so their CustomFuel never appears in the list.
            if (def.Engine is { } engine && !engine.IsSolidMotor) add(engine.CustomFuel);
            if (def.Rcs != null) add(def.Rcs.CustomFuel);
        }

        // The result is a snapshot array. Later changes to parts do not update it.
        return [.. names];
    }
}
