/*
 * Flies a vessel from launch into a closed orbit as a three-stage machine kept in _stage. Each
 * StepCore call first rebuilds the target apoapsis, a target periapsis and a copy of the body
 * profile, then runs the current stage. Ascent burns along a pitch programme until apoapsis
 * reaches the target. It then either finishes, when AscentStopAtApoapsis is set, or hands over to
 * Coast. Coast warps and then holds prograde near apoapsis, and Circularize burns prograde until
 * both apsides clear the target periapsis. The stage, the burn latch and the staging cooldown are
 * the only mutable state, and they are carried through SaveState/LoadState, VisitCheckpoint and
 * Clone.
 */
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Scripting;

public sealed class AscentProfileTask : GuidanceTask
{
    /// <summary>
    /// Coast warps only while settleEta exceeds this, and passes it to WarpForEta as the time it
    /// should leave before apoapsis.
    /// </summary>
    private const double CoastWarpTimeToApoapsisSeconds = 120.0;
    /// <summary>
    /// Coast hands over to Circularize once settleEta falls to this or below.
    /// </summary>
    private const double CircularizeLeadTimeSeconds = 55.0;
    /// <summary>
    /// Passed to ApsisBurnEta, and the circularization burn also waits until settleEta is within
    /// this window.
    /// </summary>
    private const double CircularizeBurnWindowSeconds = 80.0;
    private const double FineThrottle = 0.3;
    /// <summary>
    /// Scales the atmosphere top into a periapsis floor: for example, a 70 km atmosphere gives 73.5
    /// km.
    /// </summary>
    private const double SafeAltitudeMargin = 1.05;
    /// <summary>
    /// The minimum target apoapsis is the safe periapsis times this: a 70 km safe periapsis gives
    /// 84 km.
    /// </summary>
    private const double MinimumTargetMargin = 1.2;

    private Stage _stage = Stage.Ascent;
    /// <summary>
    /// Once set, it stays true, so later Circularize steps skip the window check and keep burning.
    /// </summary>
    private bool _burnCommitted;
    /// <summary>
    /// A sim-time stamp that TryStageDry reads and updates by ref; ShiftTimeline moves it with the
    /// clock.
    /// </summary>
    private double _stageCooldownUntil;

    internal void VisitCheckpoint(StateCheckpointArchive archive)
    {
        // Each field is handed to the archive and replaced by what the archive returns.
        _burnCommitted = archive.Boolean(_burnCommitted);
        _stage = archive.Enumeration(_stage);
        _stageCooldownUntil = archive.Number(_stageCooldownUntil);
    }
    public override void ShiftTimeline(double delta) => _stageCooldownUntil += delta;

    public AscentProfileTask(GuidanceTaskSpec spec) : base(spec) { }
    /// <summary>
    /// Shares the spec and copies the three mutable fields, so the clone continues from the same
    /// stage.
    /// </summary>
    private AscentProfileTask(AscentProfileTask other) : base(other.Spec)
    {
        _stage = other._stage;
        _burnCommitted = other._burnCommitted;
        _stageCooldownUntil = other._stageCooldownUntil;
    }

    public override GuidanceTask Clone() => new AscentProfileTask(this);

    public override void SaveState(IDictionary<string, double> state)
    {
        // The stage is written as its byte value and the latch as 1.0 or 0.0, since the store only
        // holds doubles.
        state["stage"] = (byte)_stage;
        state["burnCommitted"] = _burnCommitted ? 1.0 : 0.0;
        state["stageCooldownUntil"] = _stageCooldownUntil;
    }

    public override void LoadState(IReadOnlyDictionary<string, double> state)
    {
        // Truncates and then clamps, so a stored 1.7 becomes Coast and 5 becomes Circularize.
        _stage = (Stage)(byte)Math.Clamp((int)Get(state, "stage"), 0, 2);
        _burnCommitted = Get(state, "burnCommitted") > 0.5;
        _stageCooldownUntil = Get(state, "stageCooldownUntil");
    }

    protected override GuidanceOutcome StepCore(WorldState world, FlightGuidanceContext context)
    {
        Vessel vessel = context.Vessel;
        // Held steering is cleared on every step, before any stage sets a nose direction again.
        GuidanceKit.ClearHeldSteering(context.Input);
        // An undefined launch direction or an invalid turn shape stops the engine before any stage
        // logic runs.
        if (!Enum.IsDefined(Spec.AscentDirection) || !GuidanceParameters.ValidTurnShape(Spec.AscentTurnShape))
        {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }
        CelestialBody body = vessel.PrimaryBody;
        TransferLandingBodyProfile auto = GuidanceKit.BodyProfile(body);
        double targetApoapsis = ResolvedTargetApoapsis(body, auto);
        // The floor is the atmosphere top times 1.05, or the parking periapsis on an airless body.
        // It is raised to 90% of the target apoapsis and then capped at that apoapsis. With a 70
        // km atmosphere and an 80 km target: max(73.5, 72) = 73.5 km.
        double targetPeriapsis = Math.Min(targetApoapsis, Math.Max(body.AtmosphereTopAltitude > 0 ? body.AtmosphereTopAltitude * SafeAltitudeMargin : auto.ParkingPeriapsisAltMetres, targetApoapsis * 0.9));
        // The pitch and thrust helpers read this copy, so they aim at the resolved apsides and not
        // the automatic ones.
        TransferLandingBodyProfile profile = auto with { ParkingApoapsisAltMetres = targetApoapsis, ParkingPeriapsisAltMetres = targetPeriapsis };
        GuidanceKit.Telemetry t = GuidanceKit.TelemetryOf(vessel);
        GuidanceKit.OrbitInfo o = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // Coast, Circularize and StatusDetail all base their decisions on this one estimate.
        double settleEta = GuidanceKit.ApsisBurnEta(o.TimeToApoapsis, o.Period, CircularizeBurnWindowSeconds);

        switch (_stage)
        {
            case Stage.Ascent:
            {
                GuidanceKit.SetWarpIndex(context, 0);
                // When stopping at apoapsis, the cutoff is capped at half the target, so low
                // targets can still finish.
                double cutoffAltitude = Spec.AscentStopAtApoapsis
                    ? Math.Min(profile.AscentCutoffMinAltitudeMetres, targetApoapsis * 0.5)
                    : profile.AscentCutoffMinAltitudeMetres;
                // Both conditions must hold, so a high apoapsis reached while still low keeps the
                // engine burning.
                if (o.ApoapsisAlt >= targetApoapsis && t.AltitudeSeaLevel > cutoffAltitude)
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    if (Spec.AscentStopAtApoapsis)
                    {
                        return GuidanceOutcome.Done;
                    }
                    _stage = Stage.Coast;
                    return GuidanceOutcome.Running;
                }

                // A successful staging ends this step, and thrust and steering resume on the next
                // one.
                if (Spec.AscentAutoStage && GuidanceKit.TryStageDry(world, context.Input, vessel, ref _stageCooldownUntil))
                {
                    return GuidanceOutcome.Running;
                }

                // This is checked only while the engine is on; it returns whatever outcome
                // NoThrustOutcome reports.
                if (vessel.State.EngineOn && GuidanceKit.NoThrustOutcome(vessel, Spec.AscentAutoStage) is { } noThrust)
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    return noThrust;
                }

                GuidanceKit.SetEngineOn(vessel, context.Input);
                // Pitch is the shaped programme value, limited by the tilt AscentSteering allows
                // for the current thrust and air.
                double targetPitch = Math.Min(ShapedPitch(GuidanceKit.AscentPitchRadians(profile, t.AltitudeSeaLevel, o.ApoapsisAlt, 88.0)),
                    AscentSteering.MaxTiltRadians(vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(body), body.Radius, body.AtmosphereAltitudeAt(vessel.State.Position), targetApoapsis,
                        AscentSteering.CurrentThrustAccel(vessel)));
                // A counterclockwise launch mirrors the pitch by negating it.
                GuidanceKit.HoldNose(vessel, context.Input, GuidanceKit.NoseForPitch(t.Position,
                    Spec.AscentDirection == LaunchDirection.Counterclockwise ? -targetPitch : targetPitch));
                GuidanceKit.SetThrottleForAccel(vessel, context.Input, GuidanceKit.AscentTargetThrustAccel(vessel, t, profile), profile.AscentMinThrottle);
                return GuidanceOutcome.Running;
            }
            case Stage.Coast:
            {
                GuidanceKit.EnsureRcs(vessel, context.Input);
                GuidanceKit.SetEngineOff(context.Input);
                // Warp is allowed only above the profile's warp altitude and while apoapsis is
                // still far off.
                if (t.AltitudeSeaLevel > profile.CoastWarpMinAltitudeMetres &&
                    settleEta > CoastWarpTimeToApoapsisSeconds)
                {
                    GuidanceKit.WarpForEta(context, settleEta, CoastWarpTimeToApoapsisSeconds);
                    return GuidanceOutcome.Running;
                }

                GuidanceKit.SetWarpIndex(context, 0);
                GuidanceKit.HoldNose(vessel, context.Input, GuidanceKit.Prograde(vessel));
                // The switch waits until the vessel is above the atmosphere, so a burn never
                // starts inside it.
                if (t.AltitudeSeaLevel > profile.AtmosphereTopAltMetres && settleEta <= CircularizeLeadTimeSeconds)
                {
                    _stage = Stage.Circularize;
                }
                return GuidanceOutcome.Running;
            }
            default:
            {
                GuidanceKit.EnsureRcs(vessel, context.Input);
                GuidanceKit.SetWarpIndex(context, 0);
                Vec2D prograde = GuidanceKit.Prograde(vessel);
                GuidanceKit.HoldNose(vessel, context.Input, prograde);
                // Finishes as soon as the orbit is elliptic with both apsides at or above the
                // target periapsis.
                if (o.IsElliptic && o.PeriapsisAlt >= targetPeriapsis && o.ApoapsisAlt >= targetPeriapsis)
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    return GuidanceOutcome.Done;
                }

                if (!_burnCommitted && settleEta > CircularizeBurnWindowSeconds)
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    return GuidanceOutcome.Running;
                }

                _burnCommitted = true;

                if (Spec.AscentAutoStage && GuidanceKit.TryStageDry(world, context.Input, vessel, ref _stageCooldownUntil))
                {
                    return GuidanceOutcome.Running;
                }

                // A circularization is a long, fixed-direction prograde burn, so the engines
                // stay off until the nose has settled onto prograde.
                if (!GuidanceKit.CanIgniteForAttitude(vessel, prograde, GuidanceKit.DefaultBurnAttitudeMaxErrorRad))
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    return GuidanceOutcome.Running;
                }

                if (GuidanceKit.NoThrustOutcome(vessel, Spec.AscentAutoStage) is { } noThrust)
                {
                    GuidanceKit.SetEngineOff(context.Input);
                    return noThrust;
                }

                GuidanceKit.SetEngineOn(vessel, context.Input);
                // With a 73.5 km target and a 5 km fine margin, the throttle drops to 0.3 once
                // periapsis passes 68.5 km.
                double circThrottle = o.PeriapsisAlt > targetPeriapsis - profile.CircularizeFinePeriapsisMarginMetres ? FineThrottle : 1.0;
                GuidanceKit.SetThrottle(context.Input, circThrottle);
                return GuidanceOutcome.Running;
            }
        }
    }

    /// <summary>
    /// The lowest target apoapsis accepted: the body's safe periapsis altitude with a margin.
    /// </summary>
    public static double MinimumTargetAltitude(CelestialBody body) => GuidanceKit.SafePeriapsisAltitude(body) * MinimumTargetMargin;

    /// <summary>
    /// The apoapsis this ascent aims for: the explicit target, or else the automatic parking
    /// apoapsis. Unless the ascent stops at apoapsis, it is never lower than
    /// <see cref="MinimumTargetAltitude"/>.
    /// </summary>
    private double ResolvedTargetApoapsis(CelestialBody body, in TransferLandingBodyProfile auto)
    {
        // A target of zero or less falls back to the profile's parking apoapsis.
        double configured = Spec.TargetAltitudeM > 0.0 ? Spec.TargetAltitudeM : auto.ParkingApoapsisAltMetres;
        return Spec.AscentStopAtApoapsis ? configured : Math.Max(configured, MinimumTargetAltitude(body));
    }

    /// <summary>
    /// Reshapes the pitch programme. A circular arc (shape 1.0) is handed back untouched; any other
    /// shape bends the same sweep, preserving its endpoints.
    /// </summary>
    private double ShapedPitch(double pitch) =>
        Spec.AscentTurnShape == 1.0
            ? pitch
            : Math.PI / 2.0 * Math.Pow(Math.Clamp(pitch / (Math.PI / 2.0), 0.0, 1.0), Spec.AscentTurnShape);

    /// <summary>
    /// Recomputes the same figures as StepCore without changing any state.
    /// </summary>
    public override string StatusDetail(WorldState world, Vessel vessel)
    {
        CelestialBody body = vessel.PrimaryBody;
        GuidanceKit.OrbitInfo o = GuidanceKit.OrbitInfoOf(vessel, world.EffectiveMu(body));
        double settleEta = GuidanceKit.ApsisBurnEta(o.TimeToApoapsis, o.Period, CircularizeBurnWindowSeconds);
        TransferLandingBodyProfile auto = GuidanceKit.BodyProfile(body);
        double targetApoapsis = ResolvedTargetApoapsis(body, auto);
        // True only when an explicit target was lifted to the minimum safe altitude.
        bool raised = Spec.TargetAltitudeM > 0.0 && targetApoapsis > Spec.TargetAltitudeM;
        return _stage switch
        {
            Stage.Ascent => raised
                ? Loc.F("ascent: apoapsis {0:0} / {1:0} km (raised to the lowest safe orbit)",
                    Math.Max(0.0, o.ApoapsisAlt) / 1000.0, targetApoapsis / 1000.0)
                : Loc.F("ascent: apoapsis {0:0} / {1:0} km", Math.Max(0.0, o.ApoapsisAlt) / 1000.0, targetApoapsis / 1000.0),
            Stage.Coast => Loc.F("coasting to apoapsis ({0:0} s)", settleEta),
            _ => Loc.F("circularizing: periapsis {0:0.#} km", o.PeriapsisAlt / 1000.0),
        };
    }

    /// <summary>
    /// Byte values 0 to 2 are what SaveState writes and LoadState clamps to.
    /// </summary>
    private enum Stage : byte
    {
        Ascent,
        Coast,
        Circularize,
    }
}
