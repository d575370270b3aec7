using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Per-vessel memo of the planner's osculating conic: the conic depends on the
/// vessel's state alone. A change of primary, position, velocity or gravitational
/// parameter discards the conic.
/// </summary>
internal static class VesselConicCache
{
    /// <summary>
    /// Each slot lives only as long as its vessel, so no explicit removal is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<Vessel, ConicSlot> Slots = new();

    internal static KeplerianElements Read(Vessel vessel, double mu)
        => Slots.GetValue(vessel, static _ => new ConicSlot()).Read(vessel, mu);

    private sealed class ConicSlot
    {
        private CelestialBody? _primary;
        private Vec2D _position;
        private Vec2D _velocity;
        private double _mu;
        private KeplerianElements _conic;

        internal KeplerianElements Read(Vessel vessel, double mu)
        {
            var position = vessel.State.Position;
            var velocity = vessel.State.Velocity;
            // The primary is compared by reference and the doubles exactly. Any change at all,
            // however small, recomputes the conic.
            if (!ReferenceEquals(_primary, vessel.PrimaryBody) ||
                !_position.Equals(position) ||
                !_velocity.Equals(velocity) ||
                !_mu.Equals(mu))
            {
                _primary = vessel.PrimaryBody;
                _position = position;
                _velocity = velocity;
                _mu = mu;
                _conic = OrbitSolver.FromStateVector(position, velocity, mu);
            }

            return _conic;
        }
    }
}
