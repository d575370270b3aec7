using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;

namespace GarleZa.Persistence;

/// <summary>
/// Exact release-boundary facts for an owned formation that the colony is no
/// longer resident around. It remains journeying, but therefore cannot be a
/// selected active vessel.
/// </summary>
public sealed record DormantFormationSnapshot
{
    public required string Id { get; init; }
    public required PreciseVec2 OriginLightYears { get; init; }
    public required Vec2D ProperVelocity { get; init; }
    public required PreciseTime Epoch { get; init; }
    public required PreciseTime StoredAt { get; init; }
    public required PreciseTime StoredAtUniverseOffset { get; init; }
    public required string DepartedSystemId { get; init; }
    public bool HasClearedDepartureBoundary { get; init; }
    public double CrossingShipSeconds { get; init; }
    public PreciseTime CrossingUniverseStart { get; init; }
    /// <summary>
    /// Unlike the required members, these have defaults: an initializer that omits them leaves
    /// false, 0, default PreciseTime and a null StopAt.
    /// </summary>
    public PreciseTime? StopAt { get; init; }
    public PreciseTime ArrivalCheckedUntil { get; init; }
}
