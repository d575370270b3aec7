using GarleZa.Core.Bodies;

namespace GarleZa.Core.Orbit;

using GarleZa.Core.Maths;

public static class ManeuverPlanner
{
    /// <summary>
    /// Splits an impulse at a vessel's velocity into its components along and across the velocity 
    /// (prograde/normal, the rotating frame the node delta-v is expressed in).
    /// </summary>
    public static (double Prograde, double Normal) Decompose(Vec2D deltaV, Vec2D velocityBase)
    {
        double length = velocityBase.Length;
        // A near-zero velocity has no direction to split along, so the whole impulse is reported
        // as zero rather than dividing by the length.
        if (length < 1e-12) {
            return (0, 0);
        }

        double px = velocityBase.X / length, py = velocityBase.Y / length;
        // Example: velocity (0, 2) and impulse (1, 0) give prograde 0 and normal -1.
        double nx = -py, ny = px; // velocity rotated +90°

        return (
            deltaV.X * px + deltaV.Y * py,
            deltaV.X * nx + deltaV.Y * ny);
    }

    /// <summary>
    /// Recomposes a prograde/normal impulse into a fixed frame, against the velocity 
    /// it is aligned with - the inverse of <see cref="Decompose"/>.
    /// </summary>
    public static Vec2D Compose(double prograde, double normal, Vec2D velocityBase)
    {
        // With an orthonormal basis, Compose(Decompose(dv, v), v) returns dv up to rounding for
        // any v of nonzero length. Below the threshold the impulse is lost.
        double length = velocityBase.Length;
        if (length < 1e-12) {
            return Vec2D.Zero;
        }

        double px = velocityBase.X / length, py = velocityBase.Y / length;
        double nx = -py, ny = px;

        return new Vec2D(
            prograde * px + normal * nx,
            prograde * py + normal * ny);
    }

    public sealed class PostBurnState
    {
        public required Vec2D Position { get; init; }

        public required Vec2D Velocity { get; init; }
    }
}
