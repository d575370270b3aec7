using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
///     A part was shot. <see cref="Beam" /> marks a beam weapon shot.
/// </summary>
public sealed class PartShotEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string PartInstanceId { get; init; }

    public required string BodyId { get; init; }

    /// <summary>Body-local impact point.</summary>
    public required Vec2D WorldPosition { get; init; }

    /// <summary>
    /// Required, so every record states whether the shot was a beam.
    /// </summary>
    public required bool Beam { get; init; }

    public required bool WasActive { get; init; }
}
