namespace GarleZa.Core.Colony;

/// <summary>What a mining station's mass driver came to, so the player hears whether the load counted or why not.</summary>
public enum MineVerdict : byte
{
    /// <summary>The mass driver did not fire: the full load was not fed.</summary>
    NoDeposit = 0,

    /// <summary>The mass driver fired onto ground nobody has charted, and the payload did not count.</summary>
    Unrevealed = 1,

    /// <summary>The payload counted.</summary>
    Counted = 2,

    /// <summary>The region is already worked out, so the payload counted for nothing.</summary>
    RegionFull = 3,

    /// <summary>The payload landed but counted for nothing that can be said in one word.</summary>
    NotCounted = 4,
}
