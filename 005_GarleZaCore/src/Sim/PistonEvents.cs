/*
 * Immutable event records for joint and piston outcomes on a vessel. None implements the
 * active-vessel scope interface, and where WasActive appears it is optional and defaults to false.
 */
namespace GarleZa.Core.Sim;

public sealed class JointBlockedEvent : SimEvent
{
    public required string VesselId { get; init; }
    public required string PartInstanceId { get; init; }
    public required double AngleRadians { get; init; }
    /// <summary>
    /// Compared against AngleRadians; both are in radians.
    /// </summary>
    public required double TargetRadians { get; init; }
}

public sealed class PistonDetachedEvent : SimEvent
{
    public required string VesselId { get; init; }
    public required string PistonInstanceId { get; init; }
    public required string FreedVesselId { get; init; }
    public bool WasActive { get; init; }
}

public sealed class PistonNoticeEvent : SimEvent
{
    public required string VesselId { get; init; }
    public required string PistonInstanceId { get; init; }
    public required PistonNotice Notice { get; init; }
    public required double LengthMetres { get; init; }
    /// <summary>
    /// Optional, so it reads 0 when a notice carries no duration.
    /// </summary>
    public double Seconds { get; init; }
    public bool WasActive { get; init; }
}
