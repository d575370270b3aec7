using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Puts the active vessel on an unpowered circular orbit about a body, already on rails — no
/// burn, no integration, no draw on anyone's fuel.
/// </summary>
public static class CircularOrbitPlacement
{
    /// <param name="altitudeMetres">Above the body's surface.</param>
    /// <param name="bodyAngleRad">Which way the vessel sits, in the body's frame.</param>
    /// <param name="prograde">The direction of travel.</param>
    public static void PlaceActiveVessel(
        WorldState world,
        CelestialBody body,
        double altitudeMetres,
        double bodyAngleRad,
        bool prograde)
    {
        var vessel = world.ActiveVessel;
        var mu = world.EffectiveMu(body);
        // Clamped so a negative altitude never puts the vessel below the surface; r is at least
        // the body radius.
        var r = System.Math.Max(body.Radius + altitudeMetres, body.Radius);
        var radial = new Vec2D(System.Math.Cos(bodyAngleRad), System.Math.Sin(bodyAngleRad));
        // Radial turned a quarter-turn counter-clockwise. For example, angle 0 gives radial (1, 0)
        // and tangential (0, 1).
        var tangential = new Vec2D(-radial.Y, radial.X);
        if (!prograde)
            tangential *= -1d;
        // A circular orbit needs exactly sqrt(mu / r) along the tangent.
        var speed = System.Math.Sqrt(mu / r);

        // The state must be fully set before FromStateVector reads position and velocity below.
        vessel.PrimaryBody = body;
        vessel.State.Position = radial * r;
        vessel.State.Velocity = tangential * speed;
        vessel.State.Angle = tangential.NoseAngle();
        vessel.State.AngularVelocity = 0;
        vessel.State.Throttle = 0;
        vessel.State.EngineOn = false;
        vessel.Sleeping = false;

        // Put the vessel on rails with elements derived from the state just set.
        var elements = OrbitSolver.FromStateVector(
            vessel.State.Position, vessel.State.Velocity, mu);
        // With no elements the vessel stays off rails, keeping the position and velocity just set.
        vessel.Rails = elements is null
            ? null
            : new RailsState(
                elements,
                world.SimTime,
                body,
                vessel.State.Angle,
                vessel.State.AngularVelocity,
                vessel.State.PrecisePosition,
                vessel.State.Velocity,
                vessel.State.Angle,
                vessel.State.AngularVelocity,
                vessel.State.PrecisePosition);
    }
}
