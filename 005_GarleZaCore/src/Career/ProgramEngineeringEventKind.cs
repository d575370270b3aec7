namespace GarleZa.Core.Career;

/// <summary>An engineering event the program records.</summary>
public enum ProgramEngineeringEventKind
{
    /// <summary>
    /// FittedPart is zero and is what a default-initialised event kind holds.
    /// </summary>
    FittedPart = 0,
    ConstructedParts = 1,
    InventoryStored = 2,
    ColonyRefueled = 3,
}
