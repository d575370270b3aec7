/*
 * Immutable, init-only event records for EVA exit, EVA boarding and body discovery. The two EVA
 * events implement the active-vessel scope interface and carry WasActive; the discovery event does
 * neither.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public sealed class EvaExitedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string AstronautVesselId { get; init; }

    public required string SourceVesselId { get; init; }

    public required string CrewName { get; init; }

    public required bool WasActive { get; init; }

    public string? CabinMissionRole { get; init; }
}

public sealed class EvaBoardedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string TargetVesselId { get; init; }

    /// <summary>
    /// Optional, unlike the required target, so it is null when no source vessel is set.
    /// </summary>
    public string? SourceVesselId { get; init; }

    /// <summary>
    /// The astronaut's position relative to the target vessel, as a body-local vector.
    /// </summary>
    public required Vec2D AstronautOffsetFromTarget { get; init; }

    public required string CrewName { get; init; }

    public required bool WasActive { get; init; }

    public string? CabinMissionRole { get; init; }
}

public sealed class DiscoveryCompletedEvent : SimEvent
{
    public required string BodyId { get; init; }

    public required GarleZa.Core.Career.DiscoveryKind Kind { get; init; }

    /// <summary>
    /// Not required, so it reads 0 when the publisher sets no award.
    /// </summary>
    public int ResearchAwarded { get; init; }
}
