namespace GarleZa.Core.Sim;

/// <summary>One vessel's control input for one frame.</summary>
public readonly record struct VesselControl(Vessel Vessel, ControlInput Input, bool Autonomous = false)
{
    /// <summary>
    /// Autonomous is false whenever a caller omits it.
    /// </summary>
    public Vessel Vessel { get; init; } = Vessel;

    /// <summary>The control input for the vessel this frame.</summary>
    public ControlInput Input { get; init; } = Input;

    /// <summary>Whether this entry is an autonomous one.</summary>
    public bool Autonomous { get; init; } = Autonomous;
}
