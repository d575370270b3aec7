using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Circularizes the orbit at the requested apsis. While the burn is more than
/// a burn window away the task warps toward it; once committed, the nose
/// follows prograde or retrograde.
/// </summary>
public sealed class CircularizeTask : GuidanceTask {
    private const double BurnWindowSeconds = 60;
    private const double DoneEccentricity = 0.005;
    private const double DoneApsisSpreadMetres = 2000;
    /// <summary>
    /// Eccentricity low enough to accept as done when a committed burn stops
    /// improving, provided the periapsis is safe.
    /// </summary>
    private const double AcceptEccentricity = 0.02;
    private const double FineEccentricity = 0.1;
    private const double FineThrottle = 0.3;
    private const double StallEccentricityMargin = 0.0005;

    private bool _committed;
    private double _stageCooldownUntil;
    /// <summary>
    /// Starts at infinity so the stall test cannot fire until a committed tick has recorded a real
    /// eccentricity.
    /// </summary>
    private double _bestEccentricity = double.PositiveInfinity;

    /// <summary>Sim time before which a new burn is not committed after a stalled one.</summary>
    private double _replanUntil;

    internal void VisitCheckpoint(StateCheckpointArchive a) {
        _committed = a.Boolean(_committed);
        _stageCooldownUntil = a.Number(_stageCooldownUntil);
        _bestEccentricity = a.Number(_bestEccentricity);
        _replanUntil = a.Number(_replanUntil);
    }

    /// <summary>
    /// Only the absolute sim-time deadlines move; the eccentricity minimum is not tied to time.
    /// </summary>
    public override void ShiftTimeline(double delta) {
        _stageCooldownUntil += delta;
        _replanUntil += delta;
    }

    public CircularizeTask(GuidanceTaskSpec spec) : base(spec) {
    }

    /// <summary>Copy constructor for persisting guidance tasks in save files.</summary>
    private CircularizeTask(CircularizeTask other) : base(other.Spec) {
        _committed = other._committed;
        _stageCooldownUntil = other._stageCooldownUntil;
        _bestEccentricity = other._bestEccentricity;
        _replanUntil = other._replanUntil;
    }

    public override GuidanceTask Clone() => new CircularizeTask(this);

    public override void SaveState(IDictionary<string, double> state) {
        state["committed"] = _committed ? 1 : 0;
        state["stageCooldownUntil"] = _stageCooldownUntil;
        state["replanUntil"] = _replanUntil;
        // An infinite best is left out. LoadState reads a missing key back as infinity, so "no
        // minimum yet" survives a save and load.
        if (double.IsFinite(_bestEccentricity)) {
            state["bestEccentricity"] = _bestEccentricity;
        }
    }

    public override void LoadState(IReadOnlyDictionary<string, double> state) {
        _committed = Get(state, "committed") > 0.5;
        _stageCooldownUntil = Get(state, "stageCooldownUntil");
        _replanUntil = Get(state, "replanUntil");
        double best = Get(state, "bestEccentricity", double.PositiveInfinity);
        // Negative or non-finite stored values also fall back to infinity, which disables the
        // stall test until the next committed tick.
        _bestEccentricity = double.IsFinite(best) && best >= 0 ? best : double.PositiveInfinity;
    }

    protected override GuidanceOutcome StepCore(WorldState world, FlightGuidanceContext context) {
        Vessel vessel = context.Vessel;
        GuidanceKit.ClearHeldSteering(context.Input);
        GuidanceKit.EnsureRcs(vessel, context.Input);
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        if (!orbit.HasOrbit || vessel.Sleeping) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }
        // A hyperbolic orbit never counts as safe, so it never finishes here even when IsCircular
        // holds.
        bool periapsisSafe = orbit.IsElliptic && orbit.PeriapsisAlt >= GuidanceKit.SafePeriapsisAltitude(vessel.PrimaryBody);
        if (periapsisSafe && IsCircular(orbit)) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.Done;
        }
        // Eccentricity climbing again during a committed burn means it has
        // stopped improving: accept a nearly circular orbit, otherwise stop
        // and re-plan.
        if (_committed && orbit.IsElliptic && orbit.Eccentricity > _bestEccentricity + StallEccentricityMargin) {
            GuidanceKit.SetEngineOff(context.Input);
            if (orbit.Eccentricity <= AcceptEccentricity) {
                // Only an orbit whose periapsis is safe counts as done.
                return periapsisSafe ? GuidanceOutcome.Done : GuidanceOutcome.TargetUnreachable;
            }
            // Clearing the minimum makes the next burn measure its own best rather than this
            // stalled one's.
            _committed = false;
            _bestEccentricity = double.PositiveInfinity;
            // Grace period before a new burn may be committed.
            _replanUntil = world.SimTime + 120;
            return GuidanceOutcome.Running;
        }
        if (_committed && orbit.IsElliptic) {
            _bestEccentricity = Math.Min(_bestEccentricity, orbit.Eccentricity);
        }

        bool apoapsisBurn = Spec.At == CircularizeAt.Apoapsis;
        double eta = apoapsisBurn ? orbit.TimeToApoapsis : orbit.TimeToPeriapsis;
        eta = GuidanceKit.ApsisBurnEta(eta, orbit.Period, BurnWindowSeconds);
        // A hyperbolic orbit has no apsis to wait for, so the burn starts at once unless the
        // re-plan grace period is running.
        if (!orbit.IsElliptic) {
            eta = 0;
        }
        // Once committed, neither the window nor the grace period is checked again, so the burn
        // carries on past the apsis until done or stalled.
        if (!_committed && (eta > BurnWindowSeconds || world.SimTime < _replanUntil)) {
            GuidanceKit.SetEngineOff(context.Input);
            GuidanceKit.WarpForEta(context, eta, 75);
            return GuidanceOutcome.Running;
        }

        _committed = true;
        GuidanceKit.SetWarpIndex(context, 0);
        if (GuidanceKit.TryStageDry(world, context.Input, vessel, ref _stageCooldownUntil)) {
            return GuidanceOutcome.Running;
        }

        // Prograde at apoapsis, retrograde at periapsis; a hyperbolic orbit
        // is captured by burning retrograde.
        Vec2D direction = !orbit.IsElliptic
            ? GuidanceKit.Retrograde(vessel)
            : apoapsisBurn ? GuidanceKit.Prograde(vessel)
            : GuidanceKit.Retrograde(vessel);
        GuidanceKit.HoldNose(vessel, context.Input, direction);
        if (!GuidanceKit.CanIgniteForAttitude(vessel, direction, 0.25)) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.Running;
        }

        GuidanceOutcome? stop = GuidanceKit.NoThrustOutcome(vessel);
        if (stop is { } outcome) {
            GuidanceKit.SetEngineOff(context.Input);
            return outcome;
        }
        GuidanceKit.SetEngineOn(vessel, context.Input);
        // Throttle down once the orbit is nearly circular.
        double throttle = orbit.IsElliptic && orbit.Eccentricity <= FineEccentricity ? FineThrottle : 1.0;
        GuidanceKit.SetThrottle(context.Input, throttle);
        return GuidanceOutcome.Running;
    }

    /// <summary>
    /// Either test is enough. A 2000 m apsis spread with apsis radii summing to 200,000 m is e
    /// 0.01, yet still counts as circular by spread.
    /// </summary>
    private static bool IsCircular(in GuidanceKit.OrbitInfo orbit) =>
        orbit.Eccentricity <= DoneEccentricity || orbit.ApoapsisAlt - orbit.PeriapsisAlt <= DoneApsisSpreadMetres;

    public override string StatusDetail(WorldState world, Vessel vessel) {
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        if (!orbit.HasOrbit) {
            return Loc.T("circularizing");
        }
        if (!_committed) {
            // Anything other than Apoapsis is reported as a periapsis burn, matching StepCore.
            if (Spec.At != CircularizeAt.Apoapsis) {
                return Loc.F("coasting to periapsis burn ({0:0} s)", orbit.TimeToPeriapsis);
            }
            return Loc.F("coasting to apoapsis burn ({0:0} s)", orbit.TimeToApoapsis);
        }
        return Loc.F("circularizing: e {0:0.000}", orbit.Eccentricity);
    }
}
