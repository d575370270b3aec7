using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim.Readout;

/// <summary>
/// The one shared answer to "what situation is this craft in?", computed from raw state so every
/// readout reports the same fact.
/// </summary>
public static class FlightSituationClassifier
{
    /// <summary>
    /// Order matters: interstellar outranks everything, then astronauts, then ground, then
    /// atmosphere; only craft outside the air are split into orbit and space.
    /// </summary>
    public static FlightSituation For(WorldState world, Vessel vessel)
    {
        if (world.Galaxy.IsInterstellar(vessel.Id))
        {
            return FlightSituation.Interstellar;
        }
        if (vessel.Kind == VesselKind.Astronaut)
        {
            return FlightSituation.Astronaut;
        }
        var body = vessel.PrimaryBody;
        var kind = VesselSituation.Classify(vessel, world.EffectiveMu(body));
        if (IsOnTheGround(vessel, kind))
        {
            return FlightSituation.Ground;
        }
        if (kind == VesselSituationKind.Landed)
        {
            kind = VesselSituationKind.Flying;
        }
        if (IsInTheAir(vessel))
        {
            return FlightSituation.Atmosphere;
        }
        return kind == VesselSituationKind.Orbiting ? FlightSituation.Orbit : FlightSituation.Space;
    }

    /// <summary>
    /// <see langword="true"/> when the vessel is neither on the ground nor inside its primary body's
    /// atmosphere.
    /// </summary>
    public static bool IsInSpace(WorldState world, Vessel vessel)
    {
        // Applies the same ground and air tests as For, without the interstellar or astronaut
        // checks.
        var situation = VesselSituation.Classify(vessel, world.EffectiveMu(vessel.PrimaryBody));
        return !IsOnTheGround(vessel, situation) && !IsInTheAir(vessel);
    }

    private static bool IsInTheAir(Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        // A body without an atmosphere never counts its vessels as in the air.
        return atmosphere is not null && atmosphere.ContainsAltitude(body.AtmosphereAltitudeAt(vessel.State.Position));
    }

    /// <summary>
    /// Contact in the previous tick still counts as ground, and a Landed classification counts only
    /// while no engine is thrusting.
    /// </summary>
    private static bool IsOnTheGround(Vessel vessel, VesselSituationKind kind) =>
        vessel.Sleeping
        || vessel.TouchingSurface
        || vessel.TouchedSurfaceLastTick
        || (kind == VesselSituationKind.Landed && !VesselFuel.IsThrusting(vessel));
}

/// <summary>
/// Buffers the one rule the scene readouts need — a reading flips only after holding a different value
/// for at least <see cref="HoldSeconds"/> — so a vessel whose situation alternates from tick to tick
/// reads steadily instead of flashing between two labels.
/// </summary>
public struct FlightSituationLatch
{
    public const double HoldSeconds = 0.6;

    public FlightSituation Current { get; private set; }
    private FlightSituation _candidate;
    private double _candidateSeconds;
    private bool _started;

    public FlightSituation Update(FlightSituation reading, double realSeconds)
    {
        // The first reading is adopted at once, with no hold.
        if (!_started)
        {
            _started = true;
            Current = reading;
            _candidate = reading;
            return Current;
        }
        // Coming back to the current value drops any partial hold toward another one.
        if (reading == Current)
        {
            _candidate = reading;
            _candidateSeconds = 0.0;
            return Current;
        }
        // A different candidate restarts the timer, so readings cycling through several values
        // never flip the latch.
        if (reading != _candidate)
        {
            _candidate = reading;
            _candidateSeconds = 0.0;
        }
        // Negative steps add nothing, so the timer never runs backwards. Example: with 0.2 s
        // ticks, the third consecutive differing reading reaches 0.6 s and flips.
        _candidateSeconds += Math.Max(0.0, realSeconds);
        if (_candidateSeconds >= HoldSeconds)
        {
            Current = reading;
            _candidateSeconds = 0.0;
        }
        return Current;
    }

    /// <summary>
    /// The default state is not started, so the next Update adopts its reading at once.
    /// </summary>
    public void Reset() => this = default;
}
