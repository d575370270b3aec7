namespace GarleZa.Core.Bodies;

/// <summary>The visible layer a terrain effect writes.</summary>
public enum PlanetLayerTarget
{
    /// <summary>The final screen-sized indexed/RGB/alpha output.</summary>
    Screen = 0,

    /// <summary>The back half of the physical planet.</summary>
    Back = 1,

    /// <summary>The front half of the physical planet.</summary>
    Front = 2,
}
