using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Shared two-body acceleration for weapon-owned travelling objects. It integrates only
    /// gravity.
    /// </summary>
    public static class WeaponBallistics
    {
        /// <summary>Largest single weapon integration step, in seconds.</summary>
        public const double MaxStepSeconds = 0.25;

        /// <summary>
        /// Gravitational strength acting on a shooter's weapon: zero when gravity does not apply
        /// to the shooter or it is interstellar, otherwise its primary's effective value.
        /// </summary>
        public static double MuFor(WorldState world, Vessel shooter)
        {
            if (!PoweredFlightIntegrator.GravityApplies(world, shooter) || world.Galaxy.IsInterstellar(shooter.Id))
                return 0.0;
            return world.EffectiveMu(shooter.PrimaryBody);
        }

        /// <summary>
        /// One non-dissipative velocity-Verlet step in whatever frame the caller already
        /// subtracted from position and velocity.
        /// A non-positive strength yields inertial flight and needs no body.
        /// </summary>
        public static (Vec2D Position, Vec2D Velocity) Step(
            Vec2D position, Vec2D velocity, double dt, double mu,
            CelestialBody primary, Vec2D primaryCentre)
        {
            // The negated test also sends a NaN strength to straight-line flight.
            if (!(mu > 0.0))
                return (position + velocity * dt, velocity);

            // Accelerations are taken relative to primaryCentre, in the caller's frame.
            Vec2D start = Gravity.AccelerationAtPoint(
                position - primaryCentre, mu, primary.Radius);
            // Position uses only the start acceleration. Velocity uses the mean of start and end,
            // which needs the end position first.
            Vec2D end = position + velocity * dt + start * (0.5 * dt * dt);
            Vec2D finish = Gravity.AccelerationAtPoint(
                end - primaryCentre, mu, primary.Radius);
            return (end, velocity + (start + finish) * (0.5 * dt));
        }
    }
}
