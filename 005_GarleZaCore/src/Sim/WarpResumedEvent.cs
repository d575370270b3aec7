namespace GarleZa.Core.Sim;

/// <summary>Raised when time warp comes back to the commanded rate after a forced slow-down (e.g. leaving a star's ladder).</summary>
public sealed class WarpResumedEvent : SimEvent
{
    public double Rate { get; init; }
}
