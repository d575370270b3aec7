/*
 * Holds one planned burn as an immutable value: its kind, time, velocity change, window length,
 * frame id and a relative vector.
 */
namespace GarleZa.Core.Orbit
{
    internal sealed record LagrangeBurn(
        LagrangeBurnKind Kind,
        double Time,
        Maths.Vec2D DeltaVelocity,
        double WindowSeconds,
        string FrameId,
        Maths.Vec2D Relative);
}
