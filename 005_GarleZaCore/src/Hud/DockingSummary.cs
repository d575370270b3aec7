namespace GarleZa.Core.Hud;

/// <summary>The docking leg's own reading of the approach: how far off the centreline the target's port
/// is, and how fast A is drifting laterally over its carried ground speed. Approach speed and relative
/// alignment are in <see cref="RendezvousSummary"/> already and are not duplicated here.</summary>
public struct DockingSummary
{
    /// <summary>
    /// A default-initialised summary has this false, every number zero and both port ids null.
    /// </summary>
    public bool HasTarget;

    /// <summary>True when the target is an adaptive vehicle with a designated port, so <see cref="Distance"/>
    /// runs from A's port to it. False for any other target, which keeps the craft-to-craft distance
    /// rendezvous reports.</summary>
    public bool UsesPorts;

    /// <summary>Which of A's free ports the automatic choice picked, or empty when A has none free or the
    /// target is not a port-bearing vehicle. What the port readout labels its picture with.</summary>
    public string OwnPortId;

    /// <summary>
    /// The target's port paired against OwnPortId; as a string field it defaults to null, not
    /// empty.
    /// </summary>
    public string TargetPortId;
    public double Distance;
    public double ClosingSpeed;
    public double LateralOffset;
    public double LateralSpeed;
    public double AlignmentAngle;
    /// <summary>
    /// The yes-or-no reading, with AlignmentAngle carrying the measured angle.
    /// </summary>
    public bool Aligned;
}
