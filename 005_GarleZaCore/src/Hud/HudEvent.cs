using System;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Vessel = GarleZa.Core.Sim.Vessel;

namespace GarleZa.Core.Hud;

/// <summary>One thing HUD formulas can reference as <c>next_event</c>.</summary>
public readonly record struct HudEvent(HudEventKind Kind, double EvalTime, string? BodyId = null)
{
    /// <summary>Same reference used by orbit summaries and the flight program sensors.</summary>
    public double SecondsFrom(double nowEvalTime) => EvalTime - nowEvalTime;
}

/// <summary>
/// The shared list behind <c>next_event</c>, rebuilt once per frame.
///
/// This is deliberately a tiny intersection of facts the game already computes. It does not predict
/// encounters by itself, does not step ahead, and does not copy a program's sensor snapshot. Only the
/// player's own maneuver node is listed as a burn.
/// </summary>
public sealed class HudEventTimeline
{
    /// <summary>
    /// Refresh adds at most seven events (apoapsis, periapsis, SOI change, impact, node, burn
    /// start, closest approach), so eight slots never drop one. Add still ignores anything past the
    /// cap.
    /// </summary>
    public const int Capacity = 8;

    private readonly HudEvent[] _events = new HudEvent[Capacity];

    public int Count { get; private set; }

    /// <summary>The event at <paramref name="index"/> in time order; only the first <see cref="Count"/> are set.</summary>
    public HudEvent this[int index] => _events[index];

    /// <summary>Burn length for the most recently refreshed node; NaN when unknown/no active stage.</summary>
    public double NodeBurnSeconds { get; private set; } = double.NaN;

    public double NodeDeltaV { get; private set; } = double.NaN;

    public bool TryFind(HudEventKind kind, out HudEvent found)
    {
        for (int i = 0; i < Count; i++)
            if (_events[i].Kind == kind) { found = _events[i]; return true; }
        found = default;
        return false;
    }

    public void Refresh(WorldState world, Vessel vessel, in OrbitSummary orbit,
        in RendezvousSummary rendezvous)
    {
        // Clear everything first so a node or orbit from the previous frame never survives a frame
        // without one.
        Count = 0;
        NodeBurnSeconds = double.NaN;
        NodeDeltaV = double.NaN;

        double now = world.EvalTime;
        // Orbit events are hidden while resting on, or just leaving, a surface.
        bool surfaceLocked = vessel.Sleeping || vessel.TouchingSurface || vessel.TouchedSurfaceLastTick;

        // Open orbits simply lack an apoapsis entry; an open orbit may still promise SOI crossing.
        // Events after a predicted impact are left out.
        if (orbit.HasOrbit && !surfaceLocked)
        {
            // A non-suborbital orbit has no impact, so infinity lets every later "before impact"
            // test pass.
            double impact = orbit.Suborbital ? orbit.TimeToImpact : double.PositiveInfinity;
            if (orbit.Bound && orbit.TimeToApoapsis > 0 && orbit.TimeToApoapsis < impact)
                Add(HudEventKind.Apoapsis, now + orbit.TimeToApoapsis, orbit.BodyId);
            if (orbit.TimeToPeriapsis > 0 && orbit.TimeToPeriapsis < impact)
                Add(HudEventKind.Periapsis, now + orbit.TimeToPeriapsis, orbit.BodyId);
            // SoiChangeEvalTime is already absolute, unlike the relative apsis and impact times
            // that get now added.
            if (orbit.SoiChange != SoiChangeKind.None && orbit.SoiChangeEvalTime > now
                && orbit.TimeToSoiChange < impact)
                Add(HudEventKind.SoiChange, orbit.SoiChangeEvalTime, orbit.SoiBodyId);
            if (orbit.Suborbital && orbit.TimeToImpact >= 0)
                Add(HudEventKind.Impact, now + orbit.TimeToImpact, orbit.BodyId);
        }

        // Player-owned maneuver node, never for an astronaut.
        if (vessel.Kind != VesselKind.Astronaut)
        {
            var node = ManualManeuverNode.Active(vessel);
            if (node != null && node.ExecutionTime > now)
            {
                Add(HudEventKind.ManeuverNode, node.ExecutionTime, node.PrimaryBodyId);
                NodeDeltaV = node.DeltaVMagnitude;
                double seconds = BurnSeconds(vessel, node.DeltaVMagnitude);
                NodeBurnSeconds = seconds;
                if (double.IsFinite(seconds))
                {
                    // The burn is centred on the node, so it starts half the burn early. A 60 s
                    // burn on a node at T starts at T - 30 s.
                    double start = node.ExecutionTime - 0.5 * seconds;
                    // A burn start already in the past is left out, while the node itself stays
                    // listed.
                    if (start > now)
                        Add(HudEventKind.BurnStart, start, node.PrimaryBodyId);
                }
            }
        }

        if (rendezvous.HasClosestApproach && rendezvous.ClosestApproachEvalTime > now)
            Add(HudEventKind.ClosestApproach, rendezvous.ClosestApproachEvalTime);

        // TryFind returns the first entry of a kind, and each kind is added at most once per
        // refresh.
        Sort();
    }

    /// <summary>Ideal-rocket estimate of the burn length for the given delta-v at full throttle.</summary>
    public static double BurnSeconds(Vessel vessel, double deltaV)
    {
        // NaN or non-positive delta-v needs no burn, so the result is 0 rather than NaN.
        if (!(deltaV > 0)) return 0;
        if (vessel.Blueprint == null) return double.NaN;
        var air = AmbientAir.At(vessel.PrimaryBody, vessel.State.Position);
        VesselFuel.FullThrottleBurn(vessel, air, out double thrust, out double flow);
        // With no full-throttle thrust, use the effective thrust and zero flow, which selects the
        // constant-mass estimate.
        if (!(thrust > 0)) { thrust = VesselFuel.EffectiveThrust(vessel, air); flow = 0; }
        return BurnSeconds(VesselFuel.LiveMass(vessel), thrust, flow, deltaV);
    }

    /// <summary>
    /// Finite-burn constant-direction estimate. At zero flow it falls back to constant-mass
    /// acceleration, the limit of the rocket equation.
    /// </summary>
    public static double BurnSeconds(double mass, double thrust, double flow, double deltaV)
    {
        if (!(deltaV > 0)) return 0;
        if (!(mass > 0) || !(thrust > 0)) return double.NaN;
        // Zero flow gives constant acceleration: 1000 m/s at 10 t and 100 kN takes 100 s.
        if (!(flow > 0)) return deltaV * mass / thrust;
        double exhaust = thrust / flow;
        // Solves the rocket equation for time. With 10 t, 100 kN and 40 kg/s, exhaust is 2500 m/s,
        // and 1000 m/s takes 10000 * (1 - e^-0.4) / 40 ≈ 82.4 s.
        return mass * (1 - Math.Exp(-deltaV / exhaust)) / flow;
    }

    private void Add(HudEventKind kind, double evalTime, string? bodyId = null)
    {
        // Non-finite times, such as an infinite or NaN apsis time, are dropped rather than sorted.
        if (Count >= Capacity || !double.IsFinite(evalTime)) return;
        _events[Count++] = new HudEvent(kind, evalTime, bodyId);
    }

    private void Sort()
    {
        // Insertion sort is stable, so events at equal times keep their add order.
        for (int i = 1; i < Count; i++)
        {
            var event_ = _events[i];
            int j = i - 1;
            while (j >= 0 && _events[j].EvalTime > event_.EvalTime)
            {
                _events[j + 1] = _events[j];
                --j;
            }
            _events[j + 1] = event_;
        }
    }
}
