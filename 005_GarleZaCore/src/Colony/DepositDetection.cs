namespace GarleZa.Core.Colony;

/// <summary>How a situation gives its deposit away to the player, and so which exclusions apply to it.</summary>
public enum DepositDetection : byte
{
    /// <summary>Read from straight off, at the detector. Takes rad hardening.</summary>
    DeepSpace = 0,

    /// <summary>Resolved from a geosynchronous fix. Takes rad hardening.</summary>
    Geo = 1,

    /// <summary>Something has to be on the surface to count it.</summary>
    Sampling = 2,
}
