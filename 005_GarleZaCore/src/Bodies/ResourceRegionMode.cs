namespace GarleZa.Core.Bodies;

/// <summary>How a body's derived resource is interpreted when its game systems are enabled.</summary>
public enum ResourceRegionMode : byte
{
    /// <summary>Use the deterministic richness noise derived from terrain and seed.</summary>
    Generated = 0,

    /// <summary>Use only the effective per-body authored random range.</summary>
    Random = 1,

    /// <summary>Use the effective per-body manually authored range.</summary>
    Manual = 2,
}
