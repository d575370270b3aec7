namespace GarleZa.Core.Colony;

/// <summary>Which side of a marked region a launch waypoint sits on, which is which end of its track.</summary>
public enum ResourceRegionEdge : byte
{
    /// <summary>Not on a region.</summary>
    None = 0,

    /// <summary>At a region's start, the track's first end.</summary>
    Start = 1,

    /// <summary>At a region's end, the track's second end.</summary>
    End = 2,
}
