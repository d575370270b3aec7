namespace GarleZa.Core.Galaxy;

/// <summary>The structural recipe a nebula schedule should compile into.</summary>
public enum NebulaShape
{
    /// <summary>
    /// Region is zero, the value an unset shape carries by default.
    /// </summary>
    Region = 0,
    Cloud = 1,
    Globule = 2,
    Column = 3,
    Front = 4,
    Filament = 5,
    Ring = 6,
    Bipolar = 7,
    Nested = 8,
    Shell = 9,
    Plerion = 10,
    Bubble = 11,
    Bow = 12,
    Wake = 13,
}
