namespace GarleZa.Core.Sim;

/// <summary>
/// A craft sound or notice (docking, a parachute, an EVA exit, a flag, the cargo bay, a refused
/// bomb) heard on the active vessel, rebuilt on a receiver from the host's effect message.
/// </summary>
public sealed class CraftHeardEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }
    public required CraftHeardKind Kind { get; init; }
    public bool WasActive { get; init; }
    /// <summary>Parachute deploys: the speed, low clearance and automatic full deploy.</summary>
    public double SpeedMps { get; init; }
    public bool LowClearance { get; init; }
    public bool AutoFullDeploy { get; init; }
    /// <summary>The crew member on EVA or the planted flag's name.</summary>
    public string? Name { get; init; }
    public ParachuteDeployResult Refusal { get; init; }
    public double RefusalLimit { get; init; }
    public FlagPlantRefusal FlagRefusal { get; init; }
}
