/*
 * Immutable event record naming a vessel and crew member for a blocked-hatch EVA, scoped to the
 * active vessel.
 */
namespace GarleZa.Core.Sim;

public sealed class EvaHatchesBlockedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string CrewName { get; init; }

    public required bool WasActive { get; init; }
}
