using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public readonly record struct PreciseOrbitState(
    PreciseVec2 Position, Vec2D Velocity);

public readonly struct OrbitState
{
    public readonly Vec2D Position;
    public readonly Vec2D Velocity;

    public OrbitState(Vec2D position, Vec2D velocity)
    {
        Position = position;
        Velocity = velocity;
    }

    // Cubic Hermite interpolation between the bracket states' own
    // positions and tangents: exact at both ends. Times relative to `a`
    // in [0, span]; velocity is the analytic derivative scaled by
    // du/dt = 1/span.
    public static OrbitState Hermite(
        in OrbitState a, in OrbitState b, double span, double dt)
    {
        // Span must be nonzero. A dt outside [0, span] extrapolates the cubic.
        double u = dt / span;
        // Delta is how far b lies from a's straight-line continuation. Under constant velocity,
        // delta and dv are zero and the result is linear motion.
        var delta = b.Position - a.Position - a.Velocity * span;
        var dv = (b.Velocity - a.Velocity) * span;
        var c2 = delta * 3 - dv;
        var c3 = dv - delta * 2;
        var position = a.Position + a.Velocity * dt
            + (c2 + c3 * u) * (u * u);
        var velocity = a.Velocity
            + (c2 * 2 + c3 * (3 * u)) * (u / span);
        return new OrbitState(position, velocity);
    }
}
