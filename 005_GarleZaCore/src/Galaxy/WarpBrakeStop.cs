namespace GarleZa.Core.Galaxy;

/// <summary>The reason a warp brake interval ended.</summary>
public enum WarpBrakeStop
{
    /// <summary>
    /// None is zero, so a default-initialised stop reason reads as None rather than any listed
    /// condition.
    /// </summary>
    None = 0,

    /// <summary>The requested brake-start time was reached.</summary>
    BrakePoint = 1,

    /// <summary>The requested zero-range-rate end condition was reached.</summary>
    BrakeDone = 2,

    /// <summary>The interval ended with minimum positive closing speed.</summary>
    LowestSpeed = 3,
}
