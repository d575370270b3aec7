/*
 * Captures a drifting suit's state relative to its primary body once, then predicts later states
 * along a Keplerian conic, or along a straight line when no conic is held. Every returned position
 * carries a fixed offset, so at the capture epoch it sits at the caller's origin rather than at
 * the body-relative point.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

public sealed class EvaDriftFrame
{
    private readonly KeplerianElements? _conic;
    private readonly Vec2D _position0;
    private readonly Vec2D _velocity0;
    private readonly double _epoch;
    private readonly Vec2D _offset;

    private EvaDriftFrame(KeplerianElements? conic, Vec2D position0, Vec2D velocity0, double epoch, Vec2D offset)
    {
        _conic = conic;
        _position0 = position0;
        _velocity0 = velocity0;
        _epoch = epoch;
        _offset = offset;
    }

    public static EvaDriftFrame? Through(Vessel suit, Vec2D origin, double simTime)
    {
        var body = suit.PrimaryBody;
        var relative = suit.State.Position;
        var relativeVelocity = suit.State.Velocity;
        var groundRadius = body.ContactRadiusAt(Math.Atan2(relative.Y, relative.X));
        if (relative.Length - groundRadius < 80.0)
            return null;

        return new EvaDriftFrame(
            OrbitSolver.FromStateVector(relative, relativeVelocity, body.Mu),
            relative,
            relativeVelocity,
            simTime,
            origin - relative);
    }

    public static bool Suborbital(KeplerianElements conic, CelestialBody body)
    {
        // Periapsis radius is p/(1+e). For example, p = 9000 and e = 0.5 give 6000, which is
        // suborbital if the body's largest contact radius exceeds 6000; a non-finite result also
        // counts as suborbital.
        var perifocal = conic.SemiLatusRectum / (1.0 + conic.Eccentricity);
        return !double.IsFinite(perifocal) || perifocal < body.MaxContactRadius;
    }

    public OrbitState At(double simTime)
    {
        var dt = simTime - _epoch;
        if (_conic == null) return new OrbitState(_position0 + _velocity0 * dt + _offset, _velocity0);

        var state = OrbitSolver.StateAtTime(_conic, dt);
        return new OrbitState(state.Position + _offset, state.Velocity);
    }
}
