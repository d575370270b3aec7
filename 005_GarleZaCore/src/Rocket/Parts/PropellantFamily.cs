using System;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// What a tank or engine burns, as one family string:
/// <list type="bullet">
/// <item><c>""</c> — the default liquid propellant, also every part that carries no fuel rule.</item>
/// <item><c>"solid"</c> — solid propellant (see <see cref="SolidPropellant"/>).</item>
/// <item><c>"fuel:&lt;normalised name&gt;"</c> or <c>"solid|fuel:&lt;normalised name&gt;"</c> — a
/// <i>custom fuel</i>, optionally behind the solid family.
/// Names are compared case-insensitively and trimmed; an empty fuel is no custom fuel.</item>
/// </list>
/// A part with a bin material takes the family of that material's resource kind.
/// </summary>
public static class PropellantFamily
{
    public const string Liquid = "";
    public const string Solid = "solid";

    private const string CustomPrefix = "fuel:";

    /// <summary>
    /// Any part's family: the bin material's family when the part has one, otherwise solid and/or
    /// the custom fuel, otherwise liquid.
    /// </summary>
    public static string Of(GridPart part, PartDef def)
    {
        // A bin material decides the family outright; solid and custom fuel are not consulted.
        if (def.Materials is not null
            && ResourceKinds.BinMaterial(def) is { } bin)
        {
            return ResourceKinds.Family(bin);
        }

        var fuel = CustomFuelName(part, def);
        // The name is normalised only here, so " Kero " and "kero" give the same family,
        // "fuel:kero". CustomFuelName itself only trims.
        var custom = fuel is null ? null : CustomPrefix + Normalize(fuel);
        if (SolidPropellant.IsSolidFamily(part, def))
        {
            // Solid with a custom fuel gives "solid|fuel:kero".
            return custom is null ? Solid : $"{Solid}|{custom}";
        }

        return custom ?? Liquid;
    }

    /// <summary>
    /// The custom fuel a part is set to burn / store, trimmed, or null. The part's own fuel
    /// choice wins over its definition's rule.
    /// </summary>
    public static string? CustomFuelName(GridPart part, PartDef def) =>
        TankFuelLoad.CustomFuel(part, def) ?? CustomFuelName(def);

    /// <summary>The rule's custom fuel, trimmed, or null.</summary>
    public static string? CustomFuelName(PartDef def)
    {
        // The first non-null rule wins. A whitespace-only tank fuel stops the chain, and the
        // result is null without looking at the engine or fuel cell.
        var fuel = def.Tank?.CustomFuel ?? def.Engine?.CustomFuel ?? def.FuelCell?.CustomFuel;
        return string.IsNullOrWhiteSpace(fuel) ? null : fuel.Trim();
    }

    /// <summary>The family of a custom fuel by name. Empty/whitespace name: the liquid family.</summary>
    public static string ForCustomFuel(string name) =>
        string.IsNullOrWhiteSpace(name) ? Liquid : CustomPrefix + Normalize(name);

    /// <summary>
    /// name must be non-null.
    /// </summary>
    public static string Normalize(string name) => name.Trim().ToLowerInvariant();

    /// <summary>True if the family is a custom fuel's (either bin kind).</summary>
    public static bool IsCustom(string family) => family.Contains(CustomPrefix, StringComparison.Ordinal);
}
