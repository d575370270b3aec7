namespace GarleZa.Core.Bodies;

/// <summary>The cross-section of an enclosed cave.</summary>
public enum TerrainCaveShape
{
    /// <summary>A broad arch with a roof and floor near one-quarter of its width.</summary>
    Tunnel = 0,

    /// <summary>An oval-diamond lava tube, wider in the middle and sharper at the ends.</summary>
    LavaTube = 1,

    /// <summary>A larger approximately elliptical cavern.</summary>
    Cavern = 2,
}
