namespace GarleZa.Core.Bodies;

/// <summary>How a body's cloud layer is generated.</summary>
public enum CloudCoverStyle
{
    /// <summary>
    /// Clumps is value zero, so an unset style reads as Clumps. Unlisted values also get the Clumps
    /// period.
    /// </summary>
    Clumps,
    Deck,
    Swirls,
    Haze,
    Dust,
    Bands,
    Storms,
}

/// <summary>Whether cloud cover is generated procedurally or sourced from a per-body texture map.</summary>
public enum CloudCoverSource
{
    Generated,
    Map,
}
