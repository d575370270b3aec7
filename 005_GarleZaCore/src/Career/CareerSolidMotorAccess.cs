namespace GarleZa.Core.Career;

using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

/// <summary>
/// Decides whether solid-propellant hardware may be configured, and recognises such hardware:
/// a solid motor engine or a tank holding solid fuel.
/// </summary>
public static class CareerSolidMotorAccess {
    public static bool CanConfigure(ProgressionState progression) =>
        ProgramPolicy.Allows(progression, ProgramCapability.SolidPropellant);

    /// <summary>
    /// Hardware counts as solid if its engine is flagged as a solid motor or its tank holds solid
    /// fuel; missing engine or tank counts as not solid.
    /// </summary>
    public static bool IsSolidHardware(PartDef def) =>
        def.Engine is { IsSolidMotor: true } || def.Tank?.FuelType == FuelType.Solid;
}
