using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Core.Hud;

/// <summary>The present observations an automatic context may read. Every field is derived
/// from the world and vessel, so the same fact always classifies the same way (§11).</summary>
public readonly record struct HudContextReading(
    FlightSituation Situation,
    bool HasFlown,
    /// <summary>Component of velocity along the outward radial, m/s. Positive climbing.</summary>
    double VerticalSpeed,
    bool Escaping,
    bool HasManeuverNode,
    bool HasBodyTarget,
    bool HasVesselTarget,
    /// <summary>Centre-to-centre range to the chosen vessel, NaN when it is out of reach
    /// in the loaded window. An unknown range is never treated as near.</summary>
    double TargetDistance);

/// <summary>
/// A context is one value derived from <see cref="FlightSituationClassifier"/> and a
/// small amount of geometry, never a stored selection that power, staging, time warp and
/// targeting each tug. Pure, so a saved vessel and a held keyboard press classify identically.
/// </summary>
public static class HudContextClassifier
{
    /// <summary>Inside this, with a chosen vessel, the active vessel is close beside its
    /// target and the console shows the docking layout rather than the rendezvous one (§4.1).
    /// Designed for a human piloting on a screen, not a fraction cut fine enough for a
    /// controller.</summary>
    public const double DockingRangeMetres = 2000;

    /// <summary>Leaving the docking context widens the entry range slightly, so a distance
    /// sitting on the line does not flicker the whole console between two layouts.</summary>
    public const double DockingExitMetres = 2400;

    /// <summary>Inside this vertical speed the vessel is holding radius. Past it, the sign of
    /// the radial speed separates <see cref="HudContext.Ascent"/> from
    /// <see cref="HudContext.Descent"/>.</summary>
    public const double ClimbDeadbandMps = 2;

    /// <summary>
    /// Reads first, then classifies. The previous context is passed through only so the docking
    /// range and the climb deadband can hold their state.
    /// </summary>
    public static HudContext For(WorldState world, Vessel vessel, HudContext? previous)
    {
        var reading = Read(world, vessel);
        return Classify(in reading, previous);
    }

    /// <summary>
    /// What the present situation is, gathered without deciding. Split out so the modelling
    /// harness classifies a reached case of the engine through this exact arithmetic rather
    /// than a second computation of the same comparisons, which is how correct tests
    /// come to certify the wrong answer.
    /// </summary>
    public static HudContextReading Read(WorldState world, Vessel vessel)
    {
        var situation = FlightSituationClassifier.For(world, vessel);
        var altitude = vessel.State.Position;
        var radius = altitude.Length;
        // Component of velocity along the unit radial. A zero or non-finite radius gives 0 rather
        // than a NaN from the division. Example: position (0, 6.4e6), velocity (10, 5) gives 5
        // m/s.
        var vertical = radius > 0 && double.IsFinite(radius)
            ? vessel.State.Velocity.Dot(altitude / radius) : 0;
        // Escape is only checked in Space, since Orbit already classifies as Orbit.
        var escaping = situation == FlightSituation.Space
            && VesselSituation.Classify(vessel, world.EffectiveMu(vessel.PrimaryBody))
                == VesselSituationKind.Escaping;

        var bodyTarget = world.NavTargetBodyId is not null
            || world.Navigation.LagrangeTarget is not null
            || world.StellarTarget is not null;
        var distance = double.NaN;
        // Distance stays NaN unless the chosen vessel resolves, is not the active vessel itself,
        // and has a finite range.
        var hasTarget = world.NavTargetVesselId is { } id
                        && world.ById(id) is { } occupant && !ReferenceEquals(occupant, vessel)
                        && TryDistance(world, vessel, occupant, out distance);

        return new HudContextReading(situation, vessel.HasFlown, vertical, escaping,
            vessel.State.ManeuverNodes.Count > 0, bodyTarget, hasTarget, distance);
    }

    public static HudContext Classify(in HudContextReading reading, HudContext? previous)
    {
        switch (reading.Situation)
        {
            // Astronaut wins over any target or motion.
            case FlightSituation.Astronaut:
                return HudContext.Eva;
            case FlightSituation.Ground:
                return reading.HasFlown ? HudContext.Surface : HudContext.Launch;
            case FlightSituation.Interstellar:
                return HudContext.Interstellar;
            case FlightSituation.Orbit or FlightSituation.Space:
                // A vessel target outranks a node or body target. A NaN range falls through to the
                // Transfer and Orbit tests, so it never reads as near.
                if (reading.HasVesselTarget && double.IsFinite(reading.TargetDistance))
                {
                    // Enter at 2000 m or less, leave only beyond 2400 m. At 2200 m, Docking stays
                    // Docking and anything else reads Rendezvous.
                    var entry = previous is HudContext.Docking ? DockingExitMetres : DockingRangeMetres;
                    return reading.TargetDistance <= entry ? HudContext.Docking : HudContext.Rendezvous;
                }
                if (reading.HasManeuverNode || reading.HasBodyTarget)
                    return HudContext.Transfer;
                break;
        }

        // A vessel in orbit, or one on an escape trajectory, is shown as Orbit.
        if (reading.Situation == FlightSituation.Orbit || reading.Escaping)
            return HudContext.Orbit;

        // Past the deadband the sign of the radial velocity is the decision.
        const double deadband = ClimbDeadbandMps;
        // Example: +3 m/s is Ascent and -3 m/s is Descent, whatever came before.
        if (reading.VerticalSpeed > deadband) return HudContext.Ascent;
        if (reading.VerticalSpeed < -deadband) return HudContext.Descent;

        // Inside the deadband the vessel keeps Ascent or Descent if it was last in one;
        // otherwise the sign of the radial velocity decides.
        var staged = previous is HudContext.Ascent or HudContext.Descent;
        // With no Ascent or Descent to keep, zero counts as climbing.
        if (!staged)
            return reading.VerticalSpeed >= 0 ? HudContext.Ascent : HudContext.Descent;

        // Non-null because staged matched it. At -1.5 m/s after Ascent, Ascent stays.
        return previous!.Value;
    }

    private static bool TryDistance(WorldState world, Vessel active, Vessel target, out double distance)
    {
        if (ReferenceEquals(active.PrimaryBody, target.PrimaryBody))
        {
            // The same primary contributes its centre on both ends and cancels.
            distance = (target.State.Position - active.State.Position).Length;
            return double.IsFinite(distance);
        }

        // Different primaries: both local positions are lifted by their primary's position at the
        // same evaluation time. A non-finite result reports false.
        var time = world.EvalTime;
        var a = active.PrimaryBody.PositionAtTime(time, world.BodyMotion) + active.State.Position;
        var b = target.PrimaryBody.PositionAtTime(time, world.BodyMotion) + target.State.Position;
        distance = (b - a).Length;
        return double.IsFinite(distance);
    }
}

/// <summary>
/// A reading's persistence over real time, since the situation primitives recompute every
/// frame and feeding a raw reading to the opening decision is how a window oscillates at a
/// boundary. This is motion filtering, not simulation: it runs on wall time and is never
/// entered by anything the flight computes (§11).
/// </summary>
public struct HudContextLatch
{
    public const double HoldSeconds = 1;

    private HudContext _candidate;
    private double _candidateSeconds;
    private bool _started;

    /// <summary>The context currently adopted. While a candidate differs, the window has not
    /// left what it was saying.</summary>
    public HudContext Current { get; private set; }
    public bool Started => _started;

    /// <summary>
    /// Adopts a differing context only after it has held for <see cref="HoldSeconds"/>, so a
    /// single reorientation or a small distance change cannot flap it. The original context is
    /// kept until the candidate holds, and a return to the original clears the candidate.
    /// </summary>
    public HudContext Update(HudContext reading, double realSeconds)
    {
        // The first reading is adopted at once, with no hold.
        if (!_started)
        {
            _started = true;
            Current = reading;
            _candidate = reading;
            return Current;
        }

        // Returning to the current context discards any half-held candidate.
        if (reading == Current)
        {
            _candidate = reading;
            _candidateSeconds = 0;
            return Current;
        }

        // A new candidate restarts the clock, so flipping between two other contexts never adopts
        // either.
        if (reading != _candidate)
        {
            _candidate = reading;
            _candidateSeconds = 0;
        }
        // Negative time is clamped so it cannot undo a hold. Example: 0.4 s frames adopt on the
        // third, at 1.2 s.
        _candidateSeconds += Math.Max(0, realSeconds);
        if (_candidateSeconds >= HoldSeconds)
        {
            Current = reading;
            _candidateSeconds = 0;
        }
        return Current;
    }

    /// <summary>
    /// Back to unstarted, so the next reading is adopted immediately.
    /// </summary>
    public void Reset() => this = default;
}
