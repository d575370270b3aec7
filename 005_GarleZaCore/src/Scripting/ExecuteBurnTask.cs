/*
 * Runs one planned burn as a guidance step. Each StepCore call meters the Δv delivered since the
 * previous call, checks for completion or an impossible target, then either coasts with warp
 * toward the burn point or, once committed, stages dry tanks, holds the nose on the burn axis and
 * throttles. Δv kinds finish on metered Δv and fire at once; apsis kinds compare one apsis
 * altitude with the target and wait for the opposite or lower apsis. The per-step fields carry
 * over between calls and are copied by Clone, SaveState/LoadState and checkpoint visits, and clock
 * shifts move the time-based ones.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// One discrete, pre-planned orbital correction: bring an apsis to a target
/// altitude, or spend an exact Δv along a defined axis. It warps toward its
/// window, aims before ignition, and throttles down for the final metres or
/// metres/second.
/// </summary>
public sealed class ExecuteBurnTask : GuidanceTask {
    /// <summary>
    /// While the burn point is farther away than this, the task coasts and warps; inside it the
    /// task commits and drops warp to index 0.
    /// </summary>
    private const double BurnWindowSeconds = 45;
    private const double FineThrottle = 0.25;
    /// <summary>Below this remaining Δv a corrective burn is in its touch-up phase.</summary>
    private const double DeltaVFineWindowMps = 40;

    /// <summary>
    /// Set on the first step inside the window and not cleared here, so a committed burn keeps
    /// firing even if the computed eta later exceeds the window.
    /// </summary>
    private bool _committed;
    /// <summary>Apsis corrections latch their burn direction on first read.</summary>
    private int _apsisDirection;
    private double _stageCooldownUntil;
    /// <summary>
    /// Running total of delivered acceleration times elapsed time; Δv kinds compare it with
    /// Spec.DeltaV.
    /// </summary>
    private double _burnedDeltaV;
    /// <summary>
    /// NaN means no step has run yet, so the first step meters zero seconds.
    /// </summary>
    private double _lastSimTime = double.NaN;

    /// <summary>
    /// Checkpoints older than schema 4 carry no direction, so a committed burn is assumed to be
    /// raising (1) and an uncommitted one re-latches on its next read (0).
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive a) { _burnedDeltaV = a.Number(_burnedDeltaV); _committed = a.Boolean(_committed); _lastSimTime = a.Number(_lastSimTime); _stageCooldownUntil = a.Number(_stageCooldownUntil); _apsisDirection = a.SchemaVersion >= 4 ? a.Integer(_apsisDirection) : _committed ? 1 : 0; }

    public ExecuteBurnTask(GuidanceTaskSpec spec) : base(spec) {
    }

    /// <summary>Copy constructor for persisting guidance tasks in save files.</summary>
    private ExecuteBurnTask(ExecuteBurnTask other) : base(other.Spec) {
        _committed = other._committed;
        _apsisDirection = other._apsisDirection;
        _stageCooldownUntil = other._stageCooldownUntil;
        _burnedDeltaV = other._burnedDeltaV;
        _lastSimTime = other._lastSimTime;
    }

    public override GuidanceTask Clone() => new ExecuteBurnTask(this);

    public override void SaveState(IDictionary<string, double> state) {
        state["committed"] = _committed ? 1 : 0;
        state["apsisDirection"] = _apsisDirection;
        state["stageCooldownUntil"] = _stageCooldownUntil;
        state["burnedDeltaV"] = _burnedDeltaV;
        if (!double.IsNaN(_lastSimTime)) {
            state["lastSimTime"] = _lastSimTime;
        }
    }

    public override void LoadState(IReadOnlyDictionary<string, double> state) {
        _committed = Get(state, "committed") > 0.5;
        // Saves without this key use the same fallback as old checkpoints.
        double direction = Get(state, "apsisDirection", _committed ? 1 : 0);
        // Reduces any stored number to -1, 0 or 1, for example 0.3 becomes 1.
        _apsisDirection = direction < 0 ? -1 : direction > 0 ? 1 : 0;
        _stageCooldownUntil = Get(state, "stageCooldownUntil");
        _burnedDeltaV = Math.Clamp(Get(state, "burnedDeltaV"), 0, 1e7);
        // Math.Clamp returns NaN unchanged, so a NaN saved value is reset here.
        if (!double.IsFinite(_burnedDeltaV)) {
            _burnedDeltaV = 0;
        }
        double since = Get(state, "lastSimTime", double.NaN);
        // A non-finite saved time restarts metering, so the first step after loading adds no Δv.
        _lastSimTime = double.IsFinite(since) ? since : double.NaN;
    }

    /// <summary>Re-basing the clock moves the thrust-accumulation reference with it.</summary>
    public override void ShiftClock(double seconds) {
        if (!double.IsNaN(_lastSimTime)) {
            _lastSimTime += seconds;
        }
    }

    /// <summary>Shifting the timeline moves the staging cooldown and the metering reference.</summary>
    public override void ShiftTimeline(double delta) {
        _stageCooldownUntil += delta;
        if (!double.IsNaN(_lastSimTime)) {
            _lastSimTime += delta;
        }
    }

    protected override GuidanceOutcome StepCore(WorldState world, FlightGuidanceContext context) {
        Vessel vessel = context.Vessel;
        GuidanceKit.ClearHeldSteering(context.Input);
        GuidanceKit.EnsureRcs(vessel, context.Input);
        // Elapsed time never goes negative. Example: last 100 s, now 100.5 s gives 0.5 s; at 10
        // m/s² that adds 5 m/s.
        double sinceLast = double.IsNaN(_lastSimTime) ? 0 : Math.Max(0, world.SimTime - _lastSimTime);
        _lastSimTime = world.SimTime;
        // Metering comes before TargetReached so Δv delivered in the last interval can finish the
        // burn on this step.
        MeterDeltaV(world, vessel, sinceLast);
        if (TargetReached(world, vessel, out bool orbitBad)) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.Done;
        }
        if (orbitBad) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }

        double eta = CoastEta(world, vessel);
        if (!_committed && eta > BurnWindowSeconds) {
            GuidanceKit.SetEngineOff(context.Input);
            GuidanceKit.WarpForEta(context, eta, 60);
            return GuidanceOutcome.Running;
        }
        _committed = true;
        GuidanceKit.SetWarpIndex(context, 0);
        // A staging action uses up this step; steering and throttle resume on the next one.
        if (GuidanceKit.TryStageDry(world, context.Input, vessel, ref _stageCooldownUntil)) {
            return GuidanceOutcome.Running;
        }

        Vec2D direction = BurnDirection(world, vessel);
        GuidanceKit.HoldNose(vessel, context.Input, direction);
        if (!GuidanceKit.CanIgniteForAttitude(vessel, direction, FineThrottle)) {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.Running;
        }

        GuidanceOutcome? stop = GuidanceKit.NoThrustOutcome(vessel);
        if (stop is { } outcome) {
            GuidanceKit.SetEngineOff(context.Input);
            return outcome;
        }
        GuidanceKit.SetEngineOn(vessel, context.Input);
        GuidanceKit.SetThrottle(context.Input, Throttle(world, vessel));
        return GuidanceOutcome.Running;
    }

    /// <summary>
    /// Acceleration the engine is actually delivering this instant; zero when
    /// the current time scale does not allow physical controls.
    /// </summary>
    internal static double AppliedThrustAccel(WorldState world, Vessel vessel) =>
        TimeWarp.AllowsPhysicalControlsAt(world.TimeScale)
            ? GuidanceKit.CurrentThrust(vessel) / Math.Max(1, VesselFuel.LiveMass(vessel))
            : 0;

    /// <summary>Integrates the delivered acceleration, but only once the clock is real-time.</summary>
    private void MeterDeltaV(WorldState world, Vessel vessel, double dt) {
        if (dt <= 0) {
            return;
        }
        // AppliedThrustAccel is zero when the time scale forbids physical controls, so warped time
        // adds no Δv.
        _burnedDeltaV += AppliedThrustAccel(world, vessel) * dt;
    }

    private bool IsDeltaVKind => Spec.Burn is BurnKind.DeltaVPrograde or BurnKind.DeltaVRetrograde
        or BurnKind.DeltaVRadialOut or BurnKind.DeltaVRadialIn;

    protected override bool WorksBetweenStars => Spec.Burn is BurnKind.DeltaVPrograde or BurnKind.DeltaVRetrograde;

    private bool TargetReached(WorldState world, Vessel vessel, out bool orbitBad) {
        orbitBad = false;
        if (IsDeltaVKind) {
            // Δv kinds finish once the metered Δv reaches the request.
            return _burnedDeltaV >= Spec.DeltaV;
        }
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        if (!orbit.HasOrbit) {
            orbitBad = true;
            return false;
        }
        double current = Spec.Burn == BurnKind.RaiseApoapsisTo ? orbit.ApoapsisAlt : orbit.PeriapsisAlt;
        double error = Spec.TargetAltitudeM - current;
        // The burn direction is latched once. Within 1 m of the target counts as done at once;
        // otherwise the error sign picks raise or lower, and the feasibility test runs only on
        // this first read.
        if (_apsisDirection == 0) {
            if (Math.Abs(error) <= 1) {
                return true;
            }
            _apsisDirection = error > 0 ? 1 : -1;
            // An apoapsis target below the periapsis, or a periapsis target on a non-elliptic
            // orbit or above the apoapsis, is reported as unreachable.
            orbitBad = Spec.Burn == BurnKind.RaiseApoapsisTo
                ? Spec.TargetAltitudeM < orbit.PeriapsisAlt - 1
                : !orbit.IsElliptic || Spec.TargetAltitudeM > orbit.ApoapsisAlt + 1;
            if (orbitBad) {
                return false;
            }
        }
        // Done once the apsis reaches or passes the target in the latched direction, within 1 m.
        // Example: target 200000 m, direction 1, current 199999.5 m gives error 0.5, which is
        // done; an overshoot to 200100 m gives -100, also done.
        return error * _apsisDirection <= 1;
    }

    /// <summary>Time until the burn apsis; Δv kinds burn at once.</summary>
    private double CoastEta(WorldState world, Vessel vessel) {
        if (IsDeltaVKind) {
            return 0;
        }
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // Near-circular and non-elliptic orbits have no useful apsis to wait for, so the burn
        // starts at once.
        if (orbit.IsElliptic && orbit.Eccentricity < 1e-6) {
            return 0;
        }
        if (!orbit.IsElliptic) {
            return 0;
        }
        // Periapsis targets wait for apoapsis; other apsis kinds wait for periapsis. The raw time
        // is then passed through ApsisBurnEta together with the period and the window.
        double apsisEta = Spec.Burn == BurnKind.RaisePeriapsisTo ? orbit.TimeToApoapsis : orbit.TimeToPeriapsis;
        return GuidanceKit.ApsisBurnEta(apsisEta, orbit.Period, BurnWindowSeconds);
    }

    /// <summary>
    /// Radial kinds aim along or against the position vector from the body centre; the fallback
    /// uses the latched direction, so an unlatched 0 burns prograde.
    /// </summary>
    private Vec2D BurnDirection(WorldState world, Vessel vessel) => Spec.Burn switch {
        BurnKind.DeltaVRadialIn => -vessel.State.Position.Normalized(),
        BurnKind.DeltaVRadialOut => vessel.State.Position.Normalized(),
        BurnKind.DeltaVRetrograde => GuidanceKit.Retrograde(vessel, world),
        BurnKind.DeltaVPrograde => GuidanceKit.Prograde(vessel, world),
        // Apsis changes burn prograde to raise and retrograde to lower.
        _ => _apsisDirection < 0 ? GuidanceKit.Retrograde(vessel, world) : GuidanceKit.Prograde(vessel, world)
    };

    private double Throttle(WorldState world, Vessel vessel) {
        if (IsDeltaVKind) {
            // Example: request 100 m/s with 65 m/s metered leaves 35, under the 40 m/s window, so
            // the throttle is 0.25.
            return Spec.DeltaV - _burnedDeltaV < DeltaVFineWindowMps ? FineThrottle : 1;
        }
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        if (!orbit.HasOrbit) {
            return 1;
        }
        double current = Spec.Burn == BurnKind.RaiseApoapsisTo ? orbit.ApoapsisAlt : orbit.PeriapsisAlt;
        // An infinite apsis altitude makes the error meaningless, so the throttle stays low rather
        // than full.
        if (double.IsInfinity(current)) {
            return FineThrottle;
        }
        double error = Math.Abs(Spec.TargetAltitudeM - current);
        // Throttle down only within the body's fine margin of the target altitude.
        double fine = GuidanceKit.BodyProfile(vessel.PrimaryBody).CircularizeFinePeriapsisMarginMetres;
        return error < fine ? FineThrottle : 1;
    }

    public override string StatusDetail(WorldState world, Vessel vessel) {
        if (IsDeltaVKind) {
            return Loc.F("burn {0:0} / {1:0} m/s", _burnedDeltaV, Spec.DeltaV);
        }
        GuidanceKit.OrbitInfo orbit = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // The current apsis is read even without an orbit; it is shown only after commitment.
        double current = Spec.Burn == BurnKind.RaiseApoapsisTo ? orbit.ApoapsisAlt : orbit.PeriapsisAlt;
        if (!_committed) {
            return Loc.T("coasting to burn point");
        }
        return Spec.Burn == BurnKind.RaiseApoapsisTo
            ? Loc.F("apoapsis {0:0.#} / {1:0.#} km", current / 1000, Spec.TargetAltitudeM / 1000)
            : Loc.F("periapsis {0:0.#} / {1:0.#} km", current / 1000, Spec.TargetAltitudeM / 1000);
    }
}
