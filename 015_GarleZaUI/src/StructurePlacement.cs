namespace GarleZa.UI;

/// <summary>
/// Where a structure stands on its body and how it sits.
/// </summary>
public readonly record struct StructurePlacement(
    double Angle, double TerrainOffset, double Width, double Aspect, double Tilt);
