using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Solid-propellant helpers shared by the editor, the simulation and the build-cost copy.
/// </summary>
public static class SolidPropellant
{
    /// <summary>
    /// CapacityRatio matches VolumetricLoading × GrainDensity / LiquidBulkDensity: 0.88 × 1800 /
    /// 1000 = 1.584.
    /// </summary>
    public const double LiquidBulkDensityKgPerM3 = 1000;
    public const double GrainDensityKgPerM3 = 1800;
    /// <summary>Fraction of the tank volume a solid grain fills.</summary>
    public const double VolumetricLoading = 0.88;
    /// <summary>Propellant capacity per authored tank cell when the tank is solid-loaded.</summary>
    public const double CapacityRatio = 1.584;
    /// <summary>Structural case fraction of a solid-loaded tank's propellant capacity.</summary>
    public const double CaseInertFraction = 0.075;

    /// <summary>
    /// Only a tank with capacity, no authored custom fuel and a liquid fuel type (Kerolox to
    /// Hypergolic) can be loaded. TankFuelLoad uses the same rule for custom loads.
    /// </summary>
    public static bool CanLoadSolid(PartDef def)
    {
        // A part with no tank fails the property pattern below, so it returns false.
        var tank = def.Tank;
        // The range check follows FuelType declaration order. Inserting or reordering members
        // changes which tanks qualify.
        return tank is { Capacity: > 0, CustomFuel: null }
            && tank.FuelType is >= FuelType.Kerolox and <= FuelType.Hypergolic;
    }

    /// <summary>A tank mounted with solid propellant.</summary>
    public static bool IsSolidLoaded(GridPart part, PartDef def)
        => part.Propellant == TankPropellant.Solid && CanLoadSolid(def);

    /// <summary>A tank that stores or burns solid propellant.</summary>
    public static bool IsSolidTank(GridPart part, PartDef def)
        => def.Tank != null && (def.Tank.FuelType == FuelType.Solid || IsSolidLoaded(part, def));

    /// <summary>
    /// A tank-bearing part counts as solid through IsSolidTank, not this check. For example, with
    /// capacity 1000 the case mass is 75, so DryMass is at least 75.
    /// </summary>
    public static bool IsSolidMotor(PartDef def) => def.Engine?.FuelType == FuelType.Solid;

    /// <summary>A part that handles solid propellant: storage, loaded-solid storage, or a motor.</summary>
    public static bool IsSolidFamily(GridPart part, PartDef def)
        => IsSolidTank(part, def) || (def.Tank == null && IsSolidMotor(def));

    /// <summary><see cref="CapacityRatio"/> for loaded solid; 1 for everything else.</summary>
    public static double CapacityMultiplier(GridPart part, PartDef def)
        => IsSolidLoaded(part, def) ? CapacityRatio : 1;

    /// <summary>Loaded-solid dry mass = max(the authored empty mass, capacity·7.5%).</summary>
    public static double DryMass(GridPart part, PartDef def, double authoredDryMass, double capacity)
        => IsSolidLoaded(part, def) ? Math.Max(authoredDryMass, capacity * CaseInertFraction) : authoredDryMass;
}
