/*
 * Records a splash of a given strength for one part of one vessel, at a world position on a body,
 * with an active flag.
 */
namespace GarleZa.Core.Sim;

using GarleZa.Core.Maths;

public sealed class WaterSplashEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }
    public required string PartInstanceId { get; init; }
    public required string BodyId { get; init; }
    public required Vec2D WorldPosition { get; init; }
    public required double Strength { get; init; }
    public required bool WasActive { get; init; }
}
