namespace GarleZa.Core.Galaxy;

/// <summary>The reason a constant-acceleration warp segment stopped early.</summary>
public enum RendezvousStop
{
    /// <summary>The commanded duration elapsed.</summary>
    None = 0,

    /// <summary>The pursuer crossed the target's drawn body for the first time.</summary>
    Merge = 1,

    /// <summary>The pursuer reached its last point before coming to a stop.</summary>
    BrakePoint = 2,

    /// <summary>The pursuer arrived with about 1 m/s of residual range change.</summary>
    BrakeDone = 3,

    /// <summary>The closing speed reached the commanded no-brake velocity.</summary>
    BurnDone = 4,

    /// <summary>Constant-fuel turnaround time expired with range closure remaining.</summary>
    CourseCorrection = 5,

    /// <summary>The mutual close approach entered its designated arrival distance.</summary>
    Arrival = 6,

    /// <summary>The coasting pursuer reached its closest approach; the step ends there and warp runs on.</summary>
    Closing = 7,

    /// <summary>The coasting pursuer entered the final approach distance of its target.</summary>
    Approach = 8,
}
