namespace GarleZa.Core.Sim;

/// <summary>
///     Fired once per successful grab of another vessel.
/// </summary>
public sealed class GrabbedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    /// <summary>
    /// Optional; may stay null, unlike the two required vessel identifiers.
    /// </summary>
    public string? TargetRootCatalogId { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     Fired once per successful grab onto terrain; <see cref="SpeedAtCaptureMetresPerSecond" /> is
///     the speed at the moment of capture.
/// </summary>
public sealed class TerrainGrabbedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string PartInstanceId { get; init; }

    public required string BodyId { get; init; }

    public required double SpeedAtCaptureMetresPerSecond { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     A crew flag planted on a body.
/// </summary>
public sealed class FlagPlantedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string FlagId { get; init; }

    public required string FlagName { get; init; }

    public required string BodyId { get; init; }

    public required string CrewName { get; init; }

    /// <summary>
    /// Optional, whereas every flag record must carry the crew name.
    /// </summary>
    public string? AstronautVesselId { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     Refusal of a flag-plant record.
/// </summary>
public sealed class FlagPlantRefusedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string AstronautVesselId { get; init; }

    public required FlagPlantRefusal Reason { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     Refusal of a standalone-bomb record.
/// </summary>
public sealed class BombRefusedEvent : SimEvent, IActiveVesselScopedEvent
{
    /// <summary>
    /// Carries no reason field, unlike the flag-plant refusal.
    /// </summary>
    public required string VesselId { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     One astronaut's grab of a surface rock sample.
/// </summary>
public sealed class RockGrabbedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string SampleId { get; init; }

    public required string SampleName { get; init; }

    public required string BodyId { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     One rock thrown from a held grip.
/// </summary>
public sealed class RockThrownEvent : SimEvent, IActiveVesselScopedEvent
{
    /// <summary>
    /// Has no body identifier, unlike the grab record.
    /// </summary>
    public required string SampleId { get; init; }

    public required string SampleName { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     One rock transferred from a held grip into a part of the target vessel.
/// </summary>
public sealed class RockStowedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string SampleId { get; init; }

    public required string SampleName { get; init; }

    /// <summary>
    /// Required here, since a stowed rock always goes into a part of a target vessel.
    /// </summary>
    public required string TargetVesselId { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
///     One transfer of a surface sample into an EVA's inventory.
/// </summary>
public sealed class RockTakenEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string SampleId { get; init; }

    public required string SampleName { get; init; }

    public required bool WasActive { get; init; }
}

/// <summary>
/// A one-line status note for the event log.
/// </summary>
public sealed class SessionNoticeEvent : SimEvent
{
    /// <summary>
    /// Not required; defaults to an empty string when unset.
    /// </summary>
    public string Text { get; init; } = "";
}
