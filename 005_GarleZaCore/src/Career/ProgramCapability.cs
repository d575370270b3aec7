/*
 * Lists twenty capabilities with explicit, contiguous values from 0 to 19, so moving or
 * renumbering a member changes the integer that stands for that capability.
 */
namespace GarleZa.Core.Career;

/// <summary>A capability the program unlocks.</summary>
public enum ProgramCapability
{
    PaintAndDecals = 0,
    PrecisionPlacement = 1,
    OrientationFrames = 2,
    Eva = 3,
    EvaInventory = 4,
    EvaConstruction = 5,
    SolidPropellant = 6,
    ExoticPropellant = 7,
    EngineClusters = 8,
    CargoBays = 9,
    FuelTransfer = 10,
    ElectricTransfer = 11,
    Mechanisms = 12,
    SurfaceScanning = 13,
    DeepSpaceSurvey = 14,
    Mining = 15,
    ColonyLaunch = 16,
    ColonyRefueling = 17,
    FlightAutomation = 18,
    InterstellarTravel = 19,
}
