namespace GarleZa.Core.Colony;

/// <summary>What a run of sinking at one spot brought back, so the player is told rather than furnished with a number.</summary>
public enum RigSpot : byte
{
    /// <summary>It is not a deposit and nothing was there.</summary>
    NoFoundDeposit = 0,

    /// <summary>It is a deposit, but the region is already worked out.</summary>
    RegionFull = 1,

    /// <summary>It is a deposit.</summary>
    OnDeposit = 2,
}
