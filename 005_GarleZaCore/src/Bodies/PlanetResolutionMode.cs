namespace GarleZa.Core.Bodies;

/// <summary>The fixed sample budget used while generating a surface.</summary>
public enum PlanetResolutionMode
{
    /// <summary>Completely unabbreviated sample count.</summary>
    Full = 0,

    /// <summary>Half the sample count for improved speed.</summary>
    Balanced = 1,
}
