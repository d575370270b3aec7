namespace GarleZa.Core.Bodies;

/// <summary>How a tunnel is reached through the surface.</summary>
public enum TerrainCaveEntrance
{
    /// <summary>No explicit entrance. Even strong cave parameters can occur entirely below the surface.</summary>
    None = 0,

    /// <summary>A vertical hole directly above the cave.</summary>
    Skylight = 1,

    /// <summary>A vertical pit left of the cave, passing diagonally beneath the entrance to the tunnel.</summary>
    LeftShaft = 2,

    /// <summary>A vertical pit right of the cave, passing diagonally beneath the entrance to the tunnel.</summary>
    RightShaft = 3,

    /// <summary>An outward slope terminating left of the tunnel.</summary>
    LeftRamp = 4,

    /// <summary>An outward slope terminating right of the tunnel.</summary>
    RightRamp = 5,

    /// <summary>One outward slope from each side of the tunnel.</summary>
    BothRamps = 6,
}
