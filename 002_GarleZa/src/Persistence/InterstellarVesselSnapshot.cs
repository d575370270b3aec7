/*
 * Immutable record of a vessel in interstellar transit: where it is (light-years), how fast it
 * moves (m/s), and the sim time those values hold at.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

public sealed record InterstellarVesselSnapshot
{
    public required string VesselId { get; init; }

    public required string DepartedSystemId { get; init; }

    public required Vec2D PositionLightYears { get; init; }

    public required Vec2D VelocityMetresPerSecond { get; init; }

    public required double EpochSimTime { get; init; }

    /// <summary>
    /// Optional, unlike the members above, so it defaults to false when not set.
    /// </summary>
    public bool HasClearedDepartureBoundary { get; init; }
}
