/*
 * Autopilot that flies one vessel from launch to a landing, or to a final orbit, at a configured
 * target body, advancing one phase per Tick. Each Tick clears the guidance inputs, syncs the
 * navigation target, may stage a dry stage and then calls the current phase method. That method
 * writes engine, throttle, attitude and warp commands into the shared ControlInput and calls Enter
 * to change phase; logging runs last so it sees the finished commands. When the target lies
 * outside the vessel's own primary, a cross-frame leg takes over: it latches a departure
 * objective, then coasts SOI by SOI with bounded course corrections, an arrival trim and a cruise
 * capture. Per-body altitudes and rule tables come from a profile that is auto-scaled or taken
 * from config, and the guidance state can be snapshotted, exported to a dictionary or stored in a
 * checkpoint archive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

public sealed class TransferLandingGuidance : FlightGuidance
{
    /// <summary>
    /// Archives with a schema version at or above this value carry the interplanetary block read by
    /// VisitInterplanetaryCheckpoint; older archives stop after the basic fields.
    /// </summary>
    internal const int InterplanetaryCheckpointVersion = 9;
    /// <summary>
    /// Second gate in CanIgniteForAttitude: even with the nose on target, no burn starts while the
    /// body spins faster than this rate.
    /// </summary>
    private const double BurnIgnitionMaxAngularVelocityRadPerSec = 0.12d;
    /// <summary>
    /// Dead band around the Hohmann departure speed in TransferBurn: within ±15 m/s the engine
    /// stays off. It is also the threshold below which deepening uses the fixed low throttle.
    /// </summary>
    private const double TransferSpeedToleranceMps = 15d;
    /// <summary>
    /// TrimThrottle ramps linearly below this speed error and uses full throttle at or above it.
    /// </summary>
    private const double TransferFineSpeedWindowMps = 250d;
    /// <summary>
    /// The 0.35 value also serves as the attitude controller's throttle argument in HoldNose, as an
    /// SOI fraction in the low-orbit and parking-apoapsis clamps, and as an atmosphere factor in
    /// AutoAscentCutoffAltitude.
    /// </summary>
    private const double TransferTrimMaxThrottle = 0.35d;
    private const double TransferDeepenThrottle = 0.08d;
    /// <summary>
    /// Overspeed tolerance used while TransferBurn is deepening or seeking an encounter. Retrograde
    /// trimming starts only when the vessel is more than 350 m/s above the Hohmann speed.
    /// </summary>
    private const double TransferDeepenOverspeedLimitMps = 350d;
    /// <summary>
    /// Apoapsis error over which the capture throttle scales. It is multiplied by the body's length
    /// factor, so scaled systems get a proportional window.
    /// </summary>
    private const double CaptureFineApoapsisWindowMetres = 90_000d;
    /// <summary>
    /// Added to the low-orbit floor, and also scaled by the capture apoapsis over 180 km in
    /// CaptureOrbitReached. For example, a 180 km capture apoapsis gets a 5 km stop margin.
    /// </summary>
    private const double CaptureApoapsisStopMarginMetres = 5_000d;
    private const double CaptureFineMinThrottle = 0.08d;
    private const double CaptureFineMaxThrottle = 0.45d;
    private const double CapturePeriapsisMinAltitudeMetres = 50_000d;
    private const double CapturePeriapsisMaxExtraAltitudeMetres = 350_000d;
    /// <summary>
    /// The capture lead is half the estimated burn time plus this padding, clamped to the 20–120 s
    /// range; 45 s is used whenever the estimate cannot be formed.
    /// </summary>
    private const double CaptureBurnLeadPaddingSeconds = 10d;
    private const double CaptureBurnLeadMinSeconds = 20d;
    private const double CaptureBurnLeadMaxSeconds = 120d;
    private const double CaptureDefaultBurnLeadSeconds = 45d;
    /// <summary>
    /// A same-primary encounter's periapsis may lie at most 45% of the way from the target's
    /// surface to its SOI edge.
    /// </summary>
    private const double SamePrimaryEncounterMaxSoiFraction = 0.45d;
    /// <summary>
    /// Same-primary encounters arriving faster than this relative speed are rejected as unusable
    /// for capture.
    /// </summary>
    private const double SamePrimaryEncounterMaxRelativeSpeedMps = 3_500d;
    /// <summary>
    /// Minimum spacing between engine or throttle change log lines, and the spacing between
    /// periodic status lines in detailed phases.
    /// </summary>
    private const double GuidanceEventLogMinIntervalSeconds = 0.25d;
    private const double GuidanceStatusLogIntervalSeconds = 2d;
    /// <summary>
    /// Surface gravity reference for lunarScale in ResolveBodyProfile: landing speeds scale with
    /// the square root of a body's gravity relative to this value.
    /// </summary>
    private const double MoonGravityMps2 = 1.62d;
    /// <summary>
    /// One rendered frame at 30 Hz; HoldWarpShortOf lowers the warp until one frame's worth of warp
    /// time fits in the remaining wait.
    /// </summary>
    private const double WarpFrameSeconds = 1d / 30d;
    /// <summary>
    /// When an ETA is unknown, the first warp rule's index is used but capped at this value.
    /// </summary>
    private const int UnknownEtaMaxWarpIndex = 6;

    private readonly TransferLandingGuidanceConfig _config;
    private TransferLandingPhase _phase;
    /// <summary>
    /// Simulation time at which the current phase began. CrossFrameDepartureBurn measures its
    /// one-orbit wait from here, and both timeline shifts move it.
    /// </summary>
    private double _phaseEnteredAt;
    /// <summary>
    /// Earliest simulation time of the next automatic staging, so one separator fires per cooldown.
    /// </summary>
    private double _stageCooldownUntil;
    /// <summary>
    /// Warp index this guidance last reached. A match lets CommandWarpIndex skip reissuing; null,
    /// set by Enter or by a failed step-up, forces the next command through.
    /// </summary>
    private int? _lastGuidanceWarpIndex;
    /// <summary>
    /// Latches so RCS is toggled on once after ascent rather than flipped every tick.
    /// </summary>
    private bool _rcsRequested;
    /// <summary>
    /// Set once DeployNextLandingLeg finds nothing left to toggle, ending the per-tick leg
    /// deployment.
    /// </summary>
    private bool _legsRequested;
    /// <summary>
    /// Once the circularisation window has opened, this keeps the burn going even if the apsis ETA
    /// drifts back out of the window. Enter clears it.
    /// </summary>
    private bool _circularizeBurnCommitted;
    /// <summary>
    /// Once set, TargetCapture stops checking the coast-to-periapsis conditions and keeps burning
    /// until the capture orbit is reached.
    /// </summary>
    private bool _captureBurnCommitted;
    /// <summary>
    /// Last attitude error computed by HoldNose, kept only for the errDeg log field.
    /// </summary>
    private double _lastAttitudeErrorRad;
    private bool _guidanceLogInitialised;
    private TransferLandingPhase _lastLoggedPhase;
    private bool _lastLoggedCommandedEngineOn;
    private double _lastLoggedCommandedThrottle;
    private double _nextGuidanceEventLogAt;
    private double _nextGuidanceStatusLogAt;
    /// <summary>
    /// When true, Tick zeroes only the rotation and RCS axes and does not call ClearGuidanceInputs,
    /// so edge inputs set before the tick survive.
    /// </summary>
    internal bool PreserveEdges;

    // Interplanetary state — only used when the target body is not the
    // lander's own primary.
    private BurnObjective _departureObjective;
    /// <summary>
    /// True after a cross-frame departure cutoff. It routes CoastToTarget into CrossFrameCoast and
    /// lets TargetCapture attempt an arrival trim.
    /// </summary>
    private bool _crossFrameLeg;
    /// <summary>
    /// Absolute velocity the active course correction aims for. FlyCourseCorrection projects the
    /// remaining difference onto the unit burn direction in the next field.
    /// </summary>
    private Vec2D _correctionTargetVelocity;
    private Vec2D _correctionDirection;
    // Correction state.
    private bool _correctionActive;
    /// <summary>
    /// Counts correction burns planned on the current leg; more than MaxCourseCorrections fails the
    /// route.
    /// </summary>
    private int _correctionsUsed;
    /// <summary>
    /// Set once the arrival trim is done or has been skipped, so TryTrimArrival runs at most one
    /// trim per arrival.
    /// </summary>
    private bool _arrivalTrimmed;
    /// <summary>
    /// True when the current orbit came from a cruise entry rather than a planned capture. It
    /// changes warp tables, coast rules and whether landing is attempted.
    /// </summary>
    private bool _capturedFromCruise;
    /// <summary>
    /// Ends guidance through Completed without a landing, when the vessel stays parked at the
    /// target.
    /// </summary>
    private bool _finishedInOrbit;
    /// <summary>
    /// Counts periapsis raises after a cruise capture. Exceeding MaxPeriapsisRaises either finishes
    /// in orbit at the target or fails the route.
    /// </summary>
    private int _periapsisRaises;
    /// <summary>
    /// Counts departures planned because no SOI exit lay ahead. Exceeding MaxDepartures fails the
    /// route.
    /// </summary>
    private int _departures;
    private bool _interplanetaryVoyage;
    /// <summary>
    /// Simulation time before which no new course correction is planned; 0 means unset and is left
    /// alone by timeline shifts and export.
    /// </summary>
    private double _nextCorrectionAt;
    private const double DepartureCutoffMps = 0.5d;
    private const double DepartureLeadMinSeconds = 20d;
    private const double DepartureLeadMaxSeconds = 1_800d;
    private const double DepartureAlignSeconds = 600d;
    private const int MaxCourseCorrections = 3;
    private const int MaxCorrectionIterations = 120;
    private const double CorrectionCutoffMps = 0.3d;
    private const double CorrectionMaxDeltaVMps = 2500d;
    private const double CorrectionGoodSoiFraction = 0.25d;
    private const double ArrivalTrimToleranceFraction = 0.25d;
    private const double ArrivalTrimMinRemainingMps = 0.5d;
    private const double CorrectionSettleSeconds = 120d;
    private const double CruiseCaptureSoiFraction = 0.5d;
    private const double LandingAfterCruiseMinTwr = 2.5d;
    /// <summary>
    /// Long-cruise warp table checked in order: more than 30 days gives index 10, more than 2 days
    /// gives index 8. Its last entry's 2 day threshold is what counts as "long" elsewhere.
    /// </summary>
    private static readonly WarpRule[] LongCruiseWarpRules =
    [
        new(30d * 24d * 3600d, 10),
        new(2d * 24d * 3600d, 8),
    ];
    private const int MaxPeriapsisRaises = 6;
    private const int MaxDepartures = 3;
    /// <summary>
    /// Fixed 30 day margin. It serves as the minimum no-window timeout, its fallback, and the upper
    /// clamp on the correction settle delay.
    /// </summary>
    private const double NoWindowMarginSeconds = 30d * 24d * 3600d;

    // Checkpoint access --------------------------------------------------

    internal TransferLandingGuidanceConfig CheckpointConfig => _config;

    /// <summary>
    /// Moves the basic fields through the archive, then the interplanetary block for newer schemas.
    /// Each call takes the current value and yields the archived one, so the same order serves
    /// saving and loading.
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive archive)
    {
        PreserveEdges = archive.Boolean(PreserveEdges);
        _captureBurnCommitted = archive.Boolean(_captureBurnCommitted);
        _circularizeBurnCommitted = archive.Boolean(_circularizeBurnCommitted);
        // The nullable warp index is stored as a presence flag followed by the integer, and it
        // reads back as null when the flag is false.
        _lastGuidanceWarpIndex = archive.Boolean(_lastGuidanceWarpIndex.HasValue)
            ? archive.Integer(_lastGuidanceWarpIndex.GetValueOrDefault())
            : null;
        _legsRequested = archive.Boolean(_legsRequested);
        _phase = archive.Enumeration(_phase);
        _phaseEnteredAt = archive.Number(_phaseEnteredAt);
        _rcsRequested = archive.Boolean(_rcsRequested);
        _stageCooldownUntil = archive.Number(_stageCooldownUntil);
        // Interplanetary state is only present from InterplanetaryCheckpointVersion onward; older
        // archives leave those fields as they were.
        if (archive.SchemaVersion >= InterplanetaryCheckpointVersion) VisitInterplanetaryCheckpoint(archive);
    }

    /// <summary>
    /// Moves every stored absolute simulation time by delta so that timers and log throttles keep
    /// their remaining durations when the clock is rebased.
    /// </summary>
    public void ShiftTimeline(double delta)
    {
        _phaseEnteredAt += delta;
        _stageCooldownUntil += delta;
        _nextGuidanceEventLogAt += delta;
        _nextGuidanceStatusLogAt += delta;
        ShiftInterplanetaryTimeline(delta);
    }

    /// <summary>
    /// Starts with a default config; the phase begins at Ascent through the main constructor.
    /// </summary>
    public TransferLandingGuidance()
        : this(new TransferLandingGuidanceConfig())
    {
    }

    // Names the branch that made the last decision.
    private string _lastDecision = "init";
    /// <summary>
    /// NaN means no plan has been tracked yet. WaitForTransfer restarts it on any tick without a
    /// plan move, so only an unbroken stretch of planned transfer with no intercept builds up
    /// toward the no-window timeout.
    /// </summary>
    private double _noPlanSince = double.NaN;

    public TransferLandingGuidance(TransferLandingGuidanceConfig config)
    {
        // The config is shared by reference with any snapshots made from this instance.
        _config = config;
        _phase = TransferLandingPhase.Ascent;
    }

    // Constructor used by Snapshot().
    private TransferLandingGuidance(
        TransferLandingGuidanceConfig config,
        TransferLandingPhase phase,
        double phaseEnteredAt,
        double stageCooldownUntil,
        int? lastGuidanceWarpIndex,
        bool rcsRequested,
        bool legsRequested,
        bool circularizeBurnCommitted,
        bool captureBurnCommitted)
    {
        // Only the basic phase state is passed here. Snapshot copies the cruise state afterwards
        // with CopyInterplanetaryTo, while the log throttles, last decision and profile cache
        // start fresh in the copy.
        _config = config;
        _phase = phase;
        _phaseEnteredAt = phaseEnteredAt;
        _stageCooldownUntil = stageCooldownUntil;
        _lastGuidanceWarpIndex = lastGuidanceWarpIndex;
        _rcsRequested = rcsRequested;
        _legsRequested = legsRequested;
        _circularizeBurnCommitted = circularizeBurnCommitted;
        _captureBurnCommitted = captureBurnCommitted;
    }

    /// <summary>
    /// Guidance is done either on touchdown or when a cruise ends parked in orbit at a body it will
    /// not land on.
    /// </summary>
    public override bool Completed => _phase == TransferLandingPhase.Landed || _finishedInOrbit;
    /// <summary>
    /// Set by the wait, departure, cruise and capture paths when the route cannot continue; the
    /// phase logic does not stop on its own when this is set.
    /// </summary>
    internal bool RouteFailed { get; private set; }

    internal int PhaseOrdinal => (int)_phase;
    /// <summary>
    /// True during a course correction even though the phase then reads CoastToTarget, because the
    /// correction burns from within that phase.
    /// </summary>
    internal bool InBurnPhase => _correctionActive || _phase is TransferLandingPhase.Ascent or TransferLandingPhase.Circularize or TransferLandingPhase.TransferBurn or TransferLandingPhase.TargetCapture or TransferLandingPhase.PoweredDescent;
    internal int? GuidanceWarpIndex => _lastGuidanceWarpIndex;

    /// <summary>
    /// Flattens the basic state into doubles, with booleans stored as 1 or 0, then appends the
    /// sparse interplanetary keys.
    /// </summary>
    internal void ExportState(IDictionary<string, double> state)
    {
        state["phase"] = (int)_phase;
        state["phaseEnteredAt"] = _phaseEnteredAt;
        state["stageCooldownUntil"] = _stageCooldownUntil;
        state["rcsRequested"] = _rcsRequested ? 1d : 0d;
        state["legsRequested"] = _legsRequested ? 1d : 0d;
        state["circCommitted"] = _circularizeBurnCommitted ? 1d : 0d;
        state["captureCommitted"] = _captureBurnCommitted ? 1d : 0d;
        ExportInterplanetary(state);
    }

    internal void ImportState(IReadOnlyDictionary<string, double> state)
    {
        // Out-of-range phase numbers are clamped into the enum's span, so a value of 12 becomes
        // Landed. Missing time keys leave the current values untouched.
        if (state.TryGetValue("phase", out var phase)) _phase = (TransferLandingPhase)Math.Clamp((int)phase, 0, (int)TransferLandingPhase.Landed);
        if (state.TryGetValue("phaseEnteredAt", out var entered)) _phaseEnteredAt = entered;
        if (state.TryGetValue("stageCooldownUntil", out var cooldown)) _stageCooldownUntil = cooldown;
        // Missing flag keys read as false, because values above 0.5 count as true.
        _rcsRequested = state.TryGetValue("rcsRequested", out var rcs) && rcs > 0.5d;
        _legsRequested = state.TryGetValue("legsRequested", out var legs) && legs > 0.5d;
        _circularizeBurnCommitted = state.TryGetValue("circCommitted", out var circ) && circ > 0.5d;
        _captureBurnCommitted = state.TryGetValue("captureCommitted", out var capture) && capture > 0.5d;
        ImportInterplanetary(state);
    }

    /// <summary>
    /// Builds an independent guidance that resumes from the same phase and cruise state, so a
    /// branch can continue the flight this one was running.
    /// </summary>
    public override FlightGuidance Snapshot()
    {
        var copy = new TransferLandingGuidance(_config, _phase, _phaseEnteredAt, _stageCooldownUntil, _lastGuidanceWarpIndex, _rcsRequested, _legsRequested, _circularizeBurnCommitted, _captureBurnCommitted);
        CopyInterplanetaryTo(copy);
        return copy;
    }
    /// <summary>
    /// One progress item per phase, in enum order. Earlier phases are Complete, the current one is
    /// Active and later ones are Pending, except that Landed or a finished orbit marks every phase
    /// Complete.
    /// </summary>
    public override IReadOnlyList<FlightScriptProgressItem> ProgressItems(GarleZa.Core.Sim.WorldState world)
    {
        var phases = Enum.GetValues<TransferLandingPhase>();
        var items = new List<FlightScriptProgressItem>(phases.Length);
        foreach (var phase in phases)
        {
            var progress = phase < _phase || _phase == TransferLandingPhase.Landed || _finishedInOrbit
                ? FlightScriptProgressState.Complete
                : (phase == _phase ? FlightScriptProgressState.Active : FlightScriptProgressState.Pending);
            items.Add(new FlightScriptProgressItem(PhaseLabel(phase), PhaseDetail(phase), progress));
        }
        return items;
    }

    /// <summary>
    /// Simulator entry point: guidance owns the time warp here and logs through the simulator's
    /// guidance log.
    /// </summary>
    public override void Tick(WorldState world, Simulator simulator)
    {
        Tick(world, new FlightGuidanceContext(
            world.ActiveVessel, simulator.Input, world.Navigation, simulator.TimeWarp,
            OwnsWarp: true, GuidanceLog: simulator.GuidanceLog));
    }

    /// <summary>
    /// One guidance step. The phase method writes commands into context.Input, and the simulator
    /// applies them afterwards.
    /// </summary>
    public void Tick(WorldState world, FlightGuidanceContext context)
    {
        // A vessel from another world would give wrong frames and bodies, so it is rejected with
        // an exception.
        if (!world.ContainsVessel(context.Vessel)) throw new ArgumentException("Guidance vessel must belong to the simulated world.", nameof(context));
        var vessel = context.Vessel;
        if (PreserveEdges)
        {
            context.Input.Rotation = 0d;
            context.Input.RcsYaw = 0d;
            context.Input.RcsTranslateX = 0d;
            context.Input.RcsTranslateY = 0d;
        }
        else
        {
            ClearGuidanceInputs(context.Input);
        }
        // Sync runs before the phase logic so that the navigator's transfer prediction reflects
        // this tick's leg target.
        SyncNavTarget(world, context, vessel);
        // Requested once after ascent; _rcsRequested keeps a later tick from toggling RCS back
        // off.
        if (_config.EnableRcsAfterAscent && _phase != TransferLandingPhase.Ascent && !_rcsRequested)
        {
            SetRcs(context, true);
            _rcsRequested = true;
        }
        // Staging takes the whole tick: no phase logic and no log line run on a tick that fires a
        // separator.
        if (TryStageDryStage(world, context)) return;
        // Every branch except TransferBurn names its decision here. TransferBurn sets finer
        // decisions itself.
        switch (_phase)
        {
            case TransferLandingPhase.Ascent:
                SetDecision("ascent");
                FlyAscent(world, context, vessel);
                break;
            case TransferLandingPhase.CoastToApoapsis:
                SetDecision("coast-to-apoapsis");
                CoastToApoapsis(world, context, vessel);
                break;
            case TransferLandingPhase.Circularize:
                SetDecision("circularize");
                Circularize(world, context, vessel);
                break;
            case TransferLandingPhase.WaitForTransfer:
                SetDecision("wait-transfer-window");
                WaitForTransfer(world, context, vessel);
                break;
            case TransferLandingPhase.TransferBurn:
                TransferBurn(world, context, vessel);
                break;
            case TransferLandingPhase.CoastToTarget:
                SetDecision("coast-to-target");
                CoastToTarget(world, context, vessel);
                break;
            case TransferLandingPhase.TargetCapture:
                SetDecision("target-capture");
                TargetCapture(world, context, vessel);
                break;
            case TransferLandingPhase.PoweredDescent:
                SetDecision("powered-descent");
                PoweredDescent(world, context, vessel);
                break;
            case TransferLandingPhase.Landed:
                SetDecision("landed");
                SetEngineOff(context);
                break;
        }
        // Runs after the phase method so the log records the commands actually issued this tick.
        LogGuidanceIfNeeded(world, context, vessel);
    }

    // Phase logic ---------------------------------------------------------

    private void FlyAscent(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // CommandWarpIndex skips the call when index 0 is already the cached value, so this is
        // cheap on every ascent tick.
        CommandWarpIndex(context, 0);
        SetEngineOn(vessel, context);
        var profile = BodyProfile(vessel.PrimaryBody);
        var t = TelemetryOf(vessel);
        var orbit = OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // Body-relative climb steering: the nose tracks a climb angle measured
        // from the radial line, so the same profile works on any planet and
        // holds once the velocity vector has rotated over (no retrograde loss).
        var body = vessel.PrimaryBody;
        // The profile pitch is capped by AscentSteering's maximum tilt for the current state, so
        // the vessel cannot lean over faster than that limit allows.
        var pitch = Math.Min(
            AscentPitchRadians(profile, t.AltitudeSeaLevel, orbit.ApoapsisAlt),
            AscentSteering.MaxTiltRadians(
                vessel.State.Position, vessel.State.Velocity,
                world.EffectiveMu(body), body.Radius,
                body.AtmosphereAltitudeAt(vessel.State.Position),
                profile.ParkingApoapsisAltMetres,
                AscentSteering.CurrentThrustAccel(vessel)));
        HoldPitch(vessel, context, pitch);
        // The thrust target comes from dynamic-pressure and altitude rules and is converted to a
        // throttle, with the profile's minimum throttle as a floor.
        var targetAccel = AscentTargetThrustAccel(vessel, t, profile);
        GuidanceKit.SetThrottleForAccel(vessel, context.Input, targetAccel, profile.AscentMinThrottle);
        // Cut off once the apoapsis reaches the parking target.
        if (orbit.ApoapsisAlt >= profile.ParkingApoapsisAltMetres && t.AltitudeSeaLevel > profile.AscentCutoffMinAltitudeMetres)
        {
            SetEngineOff(context);
            // Requiring a minimum altitude as well keeps an early apoapsis spike from ending the
            // ascent low in the atmosphere.
            Enter(world, TransferLandingPhase.CoastToApoapsis);
        }
    }

    /// <summary>
    /// Engine off, warping toward the circularisation window; switches to Circularize once above
    /// the atmosphere and within the lead time.
    /// </summary>
    private void CoastToApoapsis(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        SetEngineOff(context);
        var profile = BodyProfile(vessel.PrimaryBody);
        var t = TelemetryOf(vessel);
        var orbit = OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // Time until the circularisation burn should start, derived from the apoapsis ETA, the
        // period and the burn window.
        var untilCircBurn = GuidanceKit.ApsisBurnEta(orbit.TimeToApoapsis, orbit.Period, _config.CircularizeBurnWindowSeconds);
        // Cruise-captured vessels may use the long-cruise table for multi-day coasts, stopping
        // short by the usual coast margin.
        if (_capturedFromCruise && t.AltitudeSeaLevel > profile.AtmosphereTopAltMetres
            && TryApplyCruiseWarp(context, untilCircBurn - _config.CoastWarpTimeToApoapsisSeconds))
        {
            return;
        }
        // Keep warping toward apoapsis on 0-atmosphere bodies too.
        if (t.AltitudeSeaLevel > profile.CoastWarpMinAltitudeMetres && untilCircBurn > _config.CoastWarpTimeToApoapsisSeconds)
        {
            CommandWarpIndex(context, _config.CoastWarpIndex);
            // Stops the warp short of the point where the lead margin begins, so the burn lead is
            // not overshot at high warp.
            HoldWarpShortOf(context, untilCircBurn - _config.CoastWarpTimeToApoapsisSeconds);
            return;
        }
        CommandWarpIndex(context, 0);
        HoldPrograde(vessel, context);
        // Below the atmosphere top the vessel keeps coasting prograde even when the window is
        // near; the burn only starts in vacuum.
        if (t.AltitudeSeaLevel > profile.AtmosphereTopAltMetres && untilCircBurn <= _config.CircularizeLeadTimeSeconds)
        {
            Enter(world, TransferLandingPhase.Circularize);
        }
    }

    /// <summary>
    /// Burns prograde near apoapsis until both apsides clear the parking periapsis, then waits for
    /// the transfer.
    /// </summary>
    private void Circularize(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // Circularise at the apoapsis while holding apoapsis altitude.
        CommandWarpIndex(context, 0, force: true);
        var prograde = Prograde(vessel);
        HoldNose(vessel, context, prograde);
        var profile = BodyProfile(vessel.PrimaryBody);
        var orbit = OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        var untilApo = GuidanceKit.ApsisBurnEta(orbit.TimeToApoapsis, orbit.Period, _config.CircularizeBurnWindowSeconds);
        // Done once the orbit is bound with both apsides at or above the parking periapsis
        // altitude.
        if (orbit.IsElliptic
            && orbit.PeriapsisAlt >= profile.ParkingPeriapsisAltMetres
            && orbit.ApoapsisAlt >= profile.ParkingPeriapsisAltMetres)
        {
            SetEngineOff(context);
            Enter(world, TransferLandingPhase.WaitForTransfer);
            return;
        }
        // Once ignition starts, keep burning until the parking periapsis is met.
        // Re-entering warp just because the apsis has already slipped past the
        // target would leave the craft on an elliptical hop orbit.
        if (!_circularizeBurnCommitted && untilApo > _config.CircularizeBurnWindowSeconds)
        {
            SetEngineOff(context);
            return;
        }
        // Committed even while the attitude gate below keeps the engine off, so alignment time
        // does not reopen the wait.
        _circularizeBurnCommitted = true;
        if (!CanIgniteForAttitude(vessel, prograde, _config.TransferBurnAttitudeMaxErrorRad))
        {
            SetEngineOff(context);
            return;
        }
        SetEngineOn(vessel, context);
        // Fine throttle applies once the periapsis is within the margin of its target. For
        // example, an 80 km target with a 16 km margin switches to fine throttle above 64 km.
        var throttle = orbit.PeriapsisAlt > profile.ParkingPeriapsisAltMetres - profile.CircularizeFinePeriapsisMarginMetres
            ? _config.CircularizeFineThrottle
            : _config.CircularizeFullThrottle;
        SetThrottle(context, throttle);
    }

    private void WaitForTransfer(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // Already at the target, or parked short of a captured orbit at a
        // waypoint planet: go to capture.
        if (vessel.PrimaryBody.Id == _config.TargetBodyId || NeedsParkingAtPlanet(world, vessel))
        {
            Enter(world, TransferLandingPhase.TargetCapture);
            return;
        }
        SetEngineOff(context);
        var transfer = context.Navigation.Transfer;
        var intercept = transfer?.BodyIntercept;
        // A plan move means the navigator holds a transfer to this target with no intercept yet,
        // or its maneuver plan's next move is orbit-direction matching.
        bool hasPlanMove = (transfer != null && intercept == null
            && transfer.TargetBodyId == context.Navigation.TargetBodyId)
            || context.Navigation.ManeuverPlan?.NextMove == ManeuverPhase.MatchOrbitDirection;
        // NoWindow may mean "not visible in a finite window", not "geometrically
        // impossible". Keep the transfer planned and let long warp move time; do
        // not burn full speed prematurely.
        if (!hasPlanMove || double.IsNaN(_noPlanSince))
            _noPlanSince = world.SimTime;
        // A 30 day absence of a window does not abort a phasing transfer whose
        // real cadence can be hundreds of days.
        if (intercept == null && world.SimTime - _noPlanSince > NoWindowMarginSeconds
            && world.SimTime - _noPlanSince > NoTransferWindowTimeout(world, vessel))
        {
            // The route fails only after no intercept for longer than both 30 days and the phasing
            // timeout; RouteFailed alone does not change the phase.
            SetDecision("no-transfer-window");
            RouteFailed = true;
            return;
        }
        // Null when there is no intercept, which TryApplyWarpRule handles as an unknown ETA.
        double? burnEta = intercept?.BurnTime - world.EvalTime;
        bool coastingToDeparture = false;
        // A cross-frame depart waits at its own primary until the lead.
        if (intercept != null
            && world.SolarSystem.TryById(_config.TargetBodyId) is { } route
            && IsCrossFrameVoyage(vessel, route))
        {
            // For a cross-frame departure, the wait ends earlier by the lead beyond its 20 s
            // minimum. For example, 1,000 m/s at 5 m/s² gives a 100 s lead, so the ETA is cut by
            // 80 s.
            burnEta = burnEta - (DepartureLeadSeconds(vessel, intercept.BurnDeltaV.GetValueOrDefault()) - DepartureLeadMinSeconds);
            // Within 600 s of the shifted burn time the vessel starts holding prograde so it is
            // aligned at ignition.
            coastingToDeparture = burnEta < DepartureAlignSeconds;
            if (coastingToDeparture) HoldPrograde(vessel, context);
        }
        // Short or aligning waits use the config table, and an unknown ETA still warps at the
        // first rule's index up to 6. Long cross-frame waits use the long-cruise table.
        if ((coastingToDeparture || !IsLongCrossFrameWait(world, vessel, burnEta))
            ? TryApplyWarpRule(context, burnEta, _config.TransferWaitWarpRules, useFirstRuleWhenUnknown: true)
            : TryApplyWarpRule(context, burnEta, LongCruiseWarpRules))
        {
            // While aligning for departure, warp is capped at index 3.
            if (coastingToDeparture && context.OwnsWarp && context.TimeWarp.CommandedIndex > 3)
            {
                CommandWarpIndex(context, 3);
            }
            return;
        }
        // When no warp rule applies, the burn time is close: drop warp and start the transfer
        // burn.
        CommandWarpIndex(context, 0);
        HoldPrograde(vessel, context);
        Enter(world, TransferLandingPhase.TransferBurn);
    }

    /// <summary>
    /// Estimates how long a phasing transfer can reasonably go without a window: twice the synodic
    /// period of departure and destination plus 30 days. It falls back to 30 days when the periods
    /// are unknown.
    /// </summary>
    private double NoTransferWindowTimeout(WorldState world, Vessel vessel)
    {
        var target = world.SolarSystem.TryById(_config.TargetBodyId);
        if (target == null)
            return NoWindowMarginSeconds;

        var localParent = vessel.PrimaryBody;
        // Climbs from the vessel's primary to the first body whose system contains the target; the
        // destination period is the orbit period of that body's child on the way to the target.
        while (localParent != null && NextBodyToward(localParent, target) == null)
            localParent = localParent.Parent;
        double destinationPeriod;
        if (localParent != null
            && NextBodyToward(localParent, target) is { } child
            && child.Orbit is { } childOrbit
            && double.IsFinite(childOrbit.Period))
        {
            destinationPeriod = childOrbit.Period;
        }
        else
        {
            return NoWindowMarginSeconds;
        }

        double? departurePeriod;
        // When the vessel orbits that common body directly its own orbit sets the departure
        // period; otherwise the period of its ancestor orbiting the common body is used.
        if (SameBody(localParent, vessel.PrimaryBody))
        {
            departurePeriod = OrbitInfoOf(vessel, world.EffectiveMu(localParent)).Period;
        }
        else
        {
            var body = vessel.PrimaryBody;
            while (body.Parent != null && !SameBody(body.Parent, localParent))
                body = body.Parent;
            departurePeriod = body.Orbit?.Period;
        }
        if (departurePeriod is not { } period || period <= 0d || !double.IsFinite(period))
            return NoWindowMarginSeconds;

        // Synodic period from the period difference. For example, 365 d and 687 d give |1/365 −
        // 1/687| ≈ 0.001284 per day, about 779 days, so the timeout is about 1,588 days.
        var phasingRate = Math.Abs((1d / period) - (1d / destinationPeriod));
        var phasingPeriod = phasingRate > 0d ? 1d / phasingRate : double.PositiveInfinity;
        // Equal periods never re-phase, so the timeout becomes infinite and the route is not
        // failed for a missing window.
        if (!double.IsFinite(phasingPeriod))
            return double.PositiveInfinity;

        // Two full departure/destination phasing beats plus the fixed margin.
        return (2d * phasingPeriod) + NoWindowMarginSeconds;
    }

    /// <summary>
    /// True when a cross-frame wait is long enough for the long cruise warp
    /// table.
    /// </summary>
    private bool IsLongCrossFrameWait(WorldState world, Vessel vessel, double? seconds)
    {
        // A null ETA compares false, so unknown waits never count as long.
        return seconds > LongCruiseWarpRules[^1].MoreThanSeconds
            && world.SolarSystem.TryById(_config.TargetBodyId) is { } target
            && IsCrossFrameVoyage(vessel, target);
    }

    private bool NeedsParkingAtPlanet(WorldState world, Vessel vessel)
    {
        // Only vessels that arrived by cruise at a body other than the target can need parking
        // there.
        if (!_capturedFromCruise || vessel.PrimaryBody.Id == _config.TargetBodyId) return false;
        // Return to the capture burn only if the vessel has not yet reached a
        // captured orbit at this planet.
        var orbit = OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        return !CaptureOrbitReached(orbit, BodyProfile(vessel.PrimaryBody));
    }

    /// <summary>
    /// Burns toward an encounter with the target. Cross-frame targets hand off to
    /// CrossFrameDepartureBurn; same-primary targets burn toward the Hohmann speed and adjust the
    /// encounter until it is usable.
    /// </summary>
    private void TransferBurn(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        var target = world.SolarSystem.TryById(_config.TargetBodyId);
        if (vessel.PrimaryBody.Id == _config.TargetBodyId)
        {
            // Already inside soi somehow; advance to capture.
            SetDecision("target-primary");
            SetEngineOff(context);
            Enter(world, TransferLandingPhase.TargetCapture);
            return;
        }
        // Cross-frame departure: burn to the solver's departure objective,
        // then coast outward. Same-primary encounters keep the speed-only
        // branch below.
        if (target != null && IsCrossFrameVoyage(vessel, target))
        {
            // The departure burn returns on its own; nothing below runs for a cross-frame target.
            CrossFrameDepartureBurn(world, context, vessel);
            return;
        }
        CommandWarpIndex(context, 0, force: true);
        var directPrograde = Prograde(vessel);
        HoldNose(vessel, context, directPrograde);
        // Hohmann departure speed toward the target's orbit radius, when the
        // target shares this primary.
        double transferSpeed = 0d;
        // Only set when the target orbits the vessel's primary farther out; otherwise the branch
        // burns prograde with no speed target.
        var hasTransferSpeed = target != null
            && TrySamePrimaryTransferSpeed(world, vessel, target, out transferSpeed);
        bool hasRouteEncounter = false;
        if (target != null)
        {
            // A usable encounter ends the burn at once, whatever the speed.
            hasRouteEncounter = IsUsableTargetEncounter(world, context, vessel, target);
        }
        var initialShallowEncounter = target != null && HasShallowSamePrimaryEncounter(world, context, vessel, target);
        var initialDeepEncounter = target != null && HasDeepSamePrimaryEncounter(world, context, vessel, target);
        var soiCorrection = context.Navigation.Transfer?.Encounter?.InSoi == true;
        // Deepening is allowed when there is no usable encounter and either no predicted SOI entry
        // or an entry whose periapsis is outside the capture band.
        var deepenWhileTrimming = target != null && !hasRouteEncounter && (!soiCorrection || initialShallowEncounter || initialDeepEncounter);
        if (hasRouteEncounter)
        {
            SetDecision("encounter-locked");
            SetEngineOff(context);
            Enter(world, TransferLandingPhase.CoastToTarget);
            return;
        }
        // Positive delta = move faster along the route. Negative delta means
        // the current burn has already raised us above the speed needed for
        // this encounter; trim it back retrograde.
        if (hasTransferSpeed)
        {
            // Positive when more speed is needed. For example, a Hohmann speed of 3,100 m/s at a
            // current speed of 3,200 m/s gives −100.
            var speedDelta = transferSpeed - vessel.State.Velocity.Length;
            // With −100 m/s, the 350 m/s deepening tolerance means no trim, while the 15 m/s
            // normal tolerance triggers a retrograde trim at TrimThrottle(100), which is clamped
            // to 0.35.
            var overspeedToleranceMps = deepenWhileTrimming ? TransferDeepenOverspeedLimitMps : TransferSpeedToleranceMps;
            if (speedDelta < -overspeedToleranceMps)
            {
                // Trim while staying on the chosen encounter.
                var retro = Retrograde(vessel);
                HoldNose(vessel, context, retro);
                // Do not ignite until the nose is retrograde.
                if (!CanIgniteForAttitude(vessel, retro, _config.TransferBurnAttitudeMaxErrorRad))
                {
                    SetDecision("overspeed-align-retrograde");
                    SetEngineOff(context);
                    return;
                }
                SetDecision("overspeed-trim-retrograde");
                SetEngineOn(vessel, context);
                SetThrottle(context, TrimThrottle(-speedDelta));
                return;
            }
            // Within tolerance and not deepening, the engine stays off and the phase waits here
            // for the navigator to report a usable encounter.
            if (speedDelta <= TransferSpeedToleranceMps && !deepenWhileTrimming)
            {
                SetDecision("hold-transfer-speed");
                SetEngineOff(context);
                return;
            }
        }
        // An encounter passing too deep is adjusted by burning retrograde at the fixed low
        // throttle. All other cases burn prograde.
        var targetNose = initialDeepEncounter ? Retrograde(vessel) : directPrograde;
        HoldNose(vessel, context, targetNose);
        // Transfer ignition keeps its real attitude gate.
        if (!CanIgniteForAttitude(vessel, targetNose, _config.TransferBurnAttitudeMaxErrorRad))
        {
            SetDecision(initialDeepEncounter ? "align-raise-encounter" : "align-prograde");
            SetEngineOff(context);
            return;
        }
        SetEngineOn(vessel, context);
        if (initialDeepEncounter)
        {
            SetDecision("raise-deep-encounter");
            SetThrottle(context, TransferDeepenThrottle);
        }
        else if (hasTransferSpeed)
        {
            var speedDelta = transferSpeed - vessel.State.Velocity.Length;
            // At or under the speed target while deepening, a fixed 0.08 throttle nudges the
            // encounter; otherwise the throttle tapers with the remaining speed error.
            var throttle = deepenWhileTrimming && speedDelta <= TransferSpeedToleranceMps
                ? TransferDeepenThrottle
                : TrimThrottle(speedDelta);
            SetDecision(deepenWhileTrimming && speedDelta <= TransferSpeedToleranceMps
                ? (soiCorrection ? "deepen-shallow-encounter" : "seek-target-encounter")
                : "burn-to-transfer-speed");
            SetThrottle(context, throttle);
        }
        else
        {
            // No speed target: burn at full thrust.
            SetDecision("burn-prograde-no-speed-target");
            SetThrottle(context, 1d);
        }
    }

    /// <summary>
    /// Coasts toward the predicted encounter, warping by its ETA, and goes back to TransferBurn if
    /// the encounter stops being usable.
    /// </summary>
    private void CoastToTarget(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // Cross-frame cruise: step outward and correct heading as needed.
        if (vessel.PrimaryBody.Id != _config.TargetBodyId && _crossFrameLeg
            && world.SolarSystem.TryById(_config.TargetBodyId) is { } crossFrame)
        {
            CrossFrameCoast(world, context, vessel, crossFrame);
            return;
        }
        SetEngineOff(context);
        // Entering the target's SOI hands off to capture whatever the remaining prediction says.
        if (vessel.PrimaryBody.Id == _config.TargetBodyId)
        {
            SetDecision("entered-target-soi");
            CommandWarpIndex(context, 0);
            Enter(world, TransferLandingPhase.TargetCapture);
            return;
        }
        // Only an existing transfer prediction whose encounter has become unusable sends the
        // vessel back to burning; a missing prediction keeps it coasting.
        if (world.SolarSystem.TryById(_config.TargetBodyId) is { } configuredTarget
            && context.Navigation.Transfer is not null
            && !IsUsableTargetEncounter(world, context, vessel, configuredTarget))
        {
            SetDecision("encounter-lost");
            CommandWarpIndex(context, 0);
            Enter(world, TransferLandingPhase.TransferBurn);
            return;
        }
        // A null encounter time makes TryApplyWarpRule return false, so the vessel drops to real
        // time and holds prograde.
        if (!TryApplyWarpRule(
            context,
            context.Navigation.Transfer?.Encounter?.EncounterTime - world.EvalTime,
            _config.CoastToTargetWarpRules))
        {
            CommandWarpIndex(context, 0);
            HoldPrograde(vessel, context);
        }
    }

    /// <summary>
    /// Burns retrograde into a bound orbit below the profile's capture apoapsis, then lands, parks,
    /// or moves on to the next departure.
    /// </summary>
    private void TargetCapture(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // The navigation target is cleared so the planner no longer tracks the body the vessel is
        // now orbiting.
        context.Navigation.SetTargetBody(null);
        var retro = Retrograde(vessel);
        HoldNose(vessel, context, retro);
        var t = TelemetryOf(vessel);
        var orbit = OrbitInfoOf(vessel, world.EffectiveMu(vessel.PrimaryBody));
        var profile = BodyProfile(vessel.PrimaryBody);
        // Capture counts as reached once the orbit is elliptic with its apoapsis at or under the
        // capture target plus the stop margin.
        if (CaptureOrbitReached(orbit, profile))
        {
            SetDecision("capture-orbit-reached");
            SetEngineOff(context);
            // At a waypoint planet the cruise flags reset and the vessel waits for the next
            // departure window instead of landing.
            if (vessel.PrimaryBody.Id != _config.TargetBodyId)
            {
                // Parked at a planet on the way to a farther one: hand back
                // to the voyage for the next departure window instead of
                // landing at the wrong target.
                _capturedFromCruise = false;
                _periapsisRaises = 0;
                Enter(world, TransferLandingPhase.WaitForTransfer);
                return;
            }
            // After a cruise, stay in orbit unless the vessel can land here.
            if ((_capturedFromCruise || _interplanetaryVoyage) && !CanLandAfterCruise(world, vessel))
            {
                // The voyage ends in orbit when the body has an atmosphere or the thrust falls
                // short of the required thrust-to-weight ratio.
                SetDecision("arrived-in-orbit");
                _finishedInOrbit = true;
                return;
            }
            Enter(world, TransferLandingPhase.PoweredDescent);
            return;
        }
        // Trim a cross-frame arrival toward a low parking orbit first.
        if (_crossFrameLeg && TryTrimArrival(world, context, vessel, orbit, profile))
        {
            // While a trim is running it owns the tick; once finished or skipped, capture logic
            // continues on later ticks.
            return;
        }
        // A cruise entry on a bound ellipse goes back through the apoapsis
        // circularisation.
        var finished = TryFinishCruiseCapture(world, context, vessel, orbit, profile);
        if (finished)
        {
            return;
        }
        // Lead time before periapsis at which the capture burn should begin.
        var untilPeriapsis = CaptureBurnLeadSeconds(world, vessel, orbit, profile);
        // Before commitment the vessel coasts while still falling toward a periapsis more than the
        // lead away. A bound cruise orbit also coasts unless it is within one lead of a periapsis
        // passage on either side.
        if (!_captureBurnCommitted && (ShouldCoastToCapturePeriapsis(t, orbit, untilPeriapsis, profile)
            || (_capturedFromCruise && orbit.IsElliptic && orbit.TimeToPeriapsis > untilPeriapsis && orbit.TimeToPeriapsis < orbit.Period - untilPeriapsis)))
        {
            SetDecision("capture-coast-to-periapsis");
            SetEngineOff(context);
            // Cruise captures may use the long-cruise table and aim the warp at the burn start;
            // planned captures warp by the raw periapsis ETA.
            if (_capturedFromCruise ? !TryApplyCruiseWarp(context, orbit.TimeToPeriapsis - untilPeriapsis) : !TryApplyWarpRule(context, orbit.TimeToPeriapsis, _config.CoastToTargetWarpRules))
            {
                CommandWarpIndex(context, 0);
            }
            return;
        }
        // From here the burn runs every tick until CaptureOrbitReached, without re-testing the
        // coast conditions.
        _captureBurnCommitted = true;
        CommandWarpIndex(context, 0, force: true);
        if (!CanIgniteForAttitude(vessel, retro, _config.CaptureAttitudeMaxErrorRad))
        {
            SetDecision("capture-align-retrograde");
            SetEngineOff(context);
            return;
        }
        SetEngineOn(vessel, context);
        // An unbound orbit burns at full throttle until it becomes elliptic; fine throttling only
        // starts after that.
        if (!orbit.IsElliptic)
        {
            SetDecision("capture-hyperbolic-burn");
            SetThrottle(context, 1d);
            return;
        }
        var apoapsisError = orbit.ApoapsisAlt - profile.TargetCaptureApoapsisAltMetres;
        var fineApoapsisWindow = Math.Max(
            1d,
            CaptureFineApoapsisWindowMetres * vessel.PrimaryBody.SystemScale.LengthFactor);
        // Throttle scales with the apoapsis error over the window. With a 90 km window, a 20 km
        // error gives 0.22, a 500 km error caps at 0.45, and a negative error floors at 0.08.
        var throttle = Math.Clamp(
            apoapsisError / fineApoapsisWindow,
            CaptureFineMinThrottle,
            CaptureFineMaxThrottle);
        SetDecision(apoapsisError < fineApoapsisWindow ? "capture-trim-apoapsis" : "capture-burn-retrograde");
        SetThrottle(context, throttle);
    }

    /// <summary>
    /// Deploys legs, then flies a gravity-compensated descent law until the vessel is slow near the
    /// surface or goes to sleep.
    /// </summary>
    private void PoweredDescent(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        context.Navigation.SetTargetBody(null);
        CommandWarpIndex(context, 0);
        // Deploy the landing legs one device per tick on the way down.
        if (!_legsRequested && DeployNextLandingLeg(vessel, context)) return;
        _legsRequested = true;
        var t = TelemetryOf(vessel);
        // A sleeping vessel counts as landed, as does one below the altitude threshold and slower
        // than the speed threshold.
        if (vessel.Sleeping || (t.AltitudeSurface < _config.LandingCompleteAltitudeMetres && t.Speed < _config.LandingCompleteSpeedMps))
        {
            SetEngineOff(context);
            Enter(world, TransferLandingPhase.Landed);
            return;
        }
        var profile = BodyProfile(vessel.PrimaryBody);
        var powered = ComputePoweredLandingCommand(world, vessel, t, profile);
        HoldNose(vessel, context, powered.Nose);
        // Throttle goes to zero but the engine is not forced off, so thrust resumes as soon as the
        // nose aligns.
        if (Math.Abs(AttitudeErrorTo(vessel, powered.Nose)) > _config.DescentAttitudeMaxErrorRad)
        {
            // Do not thrust against a command that the hold controller has not
            // aligned yet.
            SetThrottle(context, 0d);
            return;
        }
        SetEngineOn(vessel, context);
        SetThrottle(context, powered.Throttle);
    }

    // Stage helpers -------------------------------------------------------

    private bool TryStageDryStage(WorldState world, FlightGuidanceContext context)
    {
        // Stages only while the engine is actually firing above the dry-stage throttle threshold,
        // the vessel has a separator, and AssessThrust says the next stage is needed.
        var vessel = context.Vessel;
        if (world.SimTime < _stageCooldownUntil) return false;
        if (!HasSeparator(vessel)) return false;
        if (!vessel.State.EngineOn || vessel.State.Throttle <= _config.DryStageThrottleThreshold) return false;
        if (GuidanceKit.AssessThrust(vessel) != GuidanceKit.ThrustSupply.StageNext) return false;
        context.Input.StageNextSeparator = true;
        // The cooldown starts at the staging tick, so a second separator cannot fire until the
        // stage state has settled.
        _stageCooldownUntil = world.SimTime + _config.StageCooldownSeconds;
        return true;
    }

    /// <summary>
    /// Picks the first part in blueprint order that is not yet deployed, is deployable, is tagged
    /// landingLegs and can currently be toggled. It returns false when none is left.
    /// </summary>
    private bool DeployNextLandingLeg(Vessel vessel, FlightGuidanceContext context)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return false;
        foreach (var part in blueprint.Parts)
        {
            if (vessel.State.DeployedDeployableIds.Contains(part.InstanceId)) continue;
            var def = PartCatalog.Resolve(part);
            if (def?.Deploy is null) continue;
            if (!HasCapability(def, "landingLegs")) continue;
            if (!PilotCommandResolver.CanToggleDeployable(vessel, part.InstanceId)) continue;
            context.Input.ToggleDeployableInstanceId = part.InstanceId;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Computes a nose direction and throttle that steer the vertical speed toward a target
    /// profile, damp horizontal speed and cancel gravity. It reads only the current state.
    /// </summary>
    private PoweredLandingCommand ComputePoweredLandingCommand(WorldState world, Vessel vessel, Telemetry t, TransferLandingBodyProfile profile)
    {
        var body = vessel.PrimaryBody;
        var mu = world.EffectiveMu(body);
        // Gravity at the current radius. The radius is floored so a zero position cannot divide by
        // zero.
        var localGravity = mu / Math.Max(1d, t.Radius * t.Radius);
        // Velocity with its radial part removed: the horizontal drift that the law damps out.
        var tangentialVelocity = t.Velocity - (t.Up * t.RadialSpeed);
        // One-command reference profile: target a vertical surface speed with
        // a gravity-compensated PD law. No previous autopilot state is read,
        // which keeps behaviour deterministic for handover and replay.
        var maxDownSpeed = profile.LandingDefaultMaxDownSpeedMps;
        // First matching rule wins, so the rules must run from highest altitude to lowest.
        foreach (var rule in profile.LandingSpeedRules)
        {
            if (t.AltitudeSurface > rule.AboveAltitudeMetres)
            {
                maxDownSpeed = rule.MaxDownSpeedMps;
                break;
            }
        }
        // Speed that a free fall from the current height would reach, √(2gh). For example, g =
        // 1.62 m/s² and h = 1,000 m give about 57 m/s.
        var stoppingSpeed = Math.Sqrt(Math.Max(0d, 2d * localGravity * Math.Max(1d, t.AltitudeSurface)));
        var desiredDownSpeed = -Math.Min(maxDownSpeed, stoppingSpeed * profile.LandingGravitySpeedFactor);
        // Every matching low-altitude rule overwrites the target, so the last match wins. With the
        // auto rules at 20 m and 5 m, a 3 m altitude uses the 5 m speed.
        foreach (var rule in profile.LandingLowAltitudeSpeedRules)
        {
            if (t.AltitudeSurface < rule.BelowAltitudeMetres)
            {
                desiredDownSpeed = -rule.TargetDownSpeedMps;
            }
        }
        var desiredVelocity = t.Up * desiredDownSpeed;
        var tau = profile.LandingDefaultTauSeconds;
        foreach (var rule in profile.LandingTauRules)
        {
            if (t.AltitudeSurface > rule.AboveAltitudeMetres)
            {
                tau = rule.TauSeconds;
                break;
            }
        }
        // Velocity error over tau, minus horizontal drift over a floored tau, plus a gravity term:
        // the acceleration vector the engine should supply.
        var correction = ((desiredVelocity - t.Velocity) / tau)
            - (tangentialVelocity / Math.Max(tau, profile.LandingHorizontalDampingMinTauSeconds))
            + (t.Up * localGravity);
        // A near-zero command would give no usable direction, so it falls back to hovering
        // straight up.
        if (correction.Length < 1e-6d) correction = t.Up * localGravity;
        var nose = correction.Normalized();
        var throttle = GuidanceKit.ThrottleForAccel(vessel, correction.Length);
        // The floor keeps the engine from idling completely during the descent.
        throttle = Math.Clamp(throttle, _config.LandingMinThrottle, 1d);
        return new PoweredLandingCommand(nose, throttle);
    }

    /// <summary>
    /// Pitch in radians from the local vertical, linearly interpolated in altitude between profile
    /// points. With the auto profile at a 70 km guide top, 19,250 m lies halfway between 7,000 m
    /// (12°) and 31,500 m (55°), giving 33.5°.
    /// </summary>
    private double AscentPitchRadians(TransferLandingBodyProfile profile, double altitude, double apoapsisAlt)
    {
        var points = profile.AscentPitchProfile;
        // An empty profile means straight up.
        if (points.Count == 0) return 0d;
        if (altitude <= points[0].AltitudeMetres) return DegToRad(points[0].PitchDeg);
        for (var i = 1; i < points.Count; i++)
        {
            var lower = points[i - 1];
            var upper = points[i];
            if (altitude > upper.AltitudeMetres) continue;
            var span = upper.AltitudeMetres - lower.AltitudeMetres;
            var fraction = span > 1e-6d ? (altitude - lower.AltitudeMetres) / span : 1d;
            return LerpDeg(lower.PitchDeg, upper.PitchDeg, fraction);
        }
        // Above the profile, lean over further as the apoapsis climbs.
        var last = points[points.Count - 1];
        // Past the last point, pitch moves from the last profile value toward the config's
        // high-altitude target as the apoapsis approaches the parking apoapsis.
        var apoapsisFraction = Math.Clamp(apoapsisAlt / Math.Max(1d, profile.ParkingApoapsisAltMetres), 0d, 1d);
        return LerpDeg(last.PitchDeg, _config.AscentHighAltitudePitchTargetDeg, apoapsisFraction);
    }

    /// <summary>
    /// Dynamic pressure q = ½ρv². The first pressure rule exceeded wins; otherwise the first
    /// altitude rule still above the vessel wins; otherwise the default applies.
    /// </summary>
    private double AscentTargetThrustAccel(Vessel vessel, Telemetry t, TransferLandingBodyProfile profile)
    {
        var density = vessel.PrimaryBody.Atmosphere?.DensityAtAltitude(t.AltitudeSeaLevel) ?? 0d;
        var dynamicPressure = 0.5d * density * t.Speed * t.Speed;
        foreach (var rule in profile.DynamicPressureAccelRules)
        {
            if (dynamicPressure > rule.AbovePa) return rule.TargetAccelMps2;
        }
        foreach (var rule in profile.AscentAltitudeAccelRules)
        {
            if (t.AltitudeSeaLevel < rule.BelowAltitudeMetres) return rule.TargetAccelMps2;
        }
        return profile.AscentDefaultTargetAccelMps2;
    }

    private void HoldPitch(Vessel vessel, FlightGuidanceContext context, double pitchRadians)
    {
        // NoseForPitch turns the pitch into a direction relative to the current radial line, so
        // the same pitch works at any position around the body.
        HoldNose(vessel, context, NoseForPitch(vessel.State.Position, pitchRadians));
    }

    private void HoldPrograde(Vessel vessel, FlightGuidanceContext context)
    {
        HoldNose(vessel, context, Prograde(vessel));
    }

    private void HoldRetrograde(Vessel vessel, FlightGuidanceContext context)
    {
        HoldNose(vessel, context, Retrograde(vessel));
    }

    /// <summary>
    /// Every nose hold goes through here: it records the error for the log and writes the
    /// controller's rotation and RCS yaw commands.
    /// </summary>
    private void HoldNose(Vessel vessel, FlightGuidanceContext context, Vec2D desiredNose)
    {
        var error = AttitudeErrorTo(vessel, desiredNose);
        _lastAttitudeErrorRad = error;
        // Gains and limits are fixed literals; the NaN and zero arguments are passed to the
        // controller unchanged.
        var command = GuidanceAttitudeController.Hold(
            error, vessel.State.AngularVelocity, vessel.State.RcsEnabled,
            0.48d, 2.2d, 0.34d,
            0.012d, 0.018d,
            TransferTrimMaxThrottle, double.NaN, double.NaN, 0d, 0d);
        context.Input.Rotation = command.Rotation;
        context.Input.RcsYaw = command.RcsYaw;
    }

    private void SetDecision(string decision)
    {
        _lastDecision = decision;
    }

    private static double AttitudeErrorTo(Vessel vessel, Vec2D desiredNose)
    {
        // A near-zero target vector gives zero error. Other errors are wrapped into (−π, π] so the
        // controller always turns the short way.
        return desiredNose.LengthSquared < 1e-12d
            ? 0d
            : NormalizeAngle(AngleForNose(desiredNose.Normalized()) - VesselControlFrame.NoseAngle(vessel));
    }

    private static bool CanIgniteForAttitude(Vessel vessel, Vec2D desiredNose, double maxErrorRad)
    {
        return Math.Abs(AttitudeErrorTo(vessel, desiredNose)) <= maxErrorRad
            && Math.Abs(vessel.State.AngularVelocity) <= BurnIgnitionMaxAngularVelocityRadPerSec;
    }

    /// <summary>
    /// Hohmann departure speed from vis-viva, v = √(μ(2/r − 1/a)). For example, r = 7,000 km to
    /// 42,000 km with μ = 3.986e14 gives a = 24,500 km and v ≈ 9,880 m/s.
    /// </summary>
    private static bool TrySamePrimaryTransferSpeed(WorldState world, Vessel vessel, CelestialBody target, out double speed)
    {
        speed = 0d;
        if (!SameBody(target.Parent, vessel.PrimaryBody)) return false;

        var currentRadius = vessel.State.Position.Length;
        var targetStateSpace = ReferenceFrame.Position(Vec2D.Zero, target, vessel.PrimaryBody, world.EvalTime, world.BodyMotion);
        var targetRadius = targetStateSpace.Length;
        // Only outward transfers are handled: a target at or inside the current radius gives no
        // speed target.
        if (currentRadius <= 0d || targetRadius <= currentRadius) return false;

        var semiMajor = (currentRadius + targetRadius) * 0.5d;
        var speedSquared = world.EffectiveMu(vessel.PrimaryBody) * ((2d / currentRadius) - (1d / semiMajor));
        if (speedSquared <= 0d || !double.IsFinite(speedSquared)) return false;
        speed = Math.Sqrt(speedSquared);
        return double.IsFinite(speed) && speed > 0d;
    }

    /// <summary>
    /// Any in-SOI encounter counts for a cross-frame target. Same-primary encounters must also have
    /// a periapsis inside the capture band and a relative speed that is at most 3,500 m/s or
    /// unknown.
    /// </summary>
    private bool IsUsableTargetEncounter(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target)
    {
        var encounter = context.Navigation.Transfer?.Encounter;
        if (encounter?.InSoi != true) return false;
        if (!SameBody(target.Parent, vessel.PrimaryBody)) return true;

        var periapsisRadius = EncounterPeriapsisRadius(world, context, vessel, target, encounter);
        if (periapsisRadius < MinCaptureEncounterRadius(target) || periapsisRadius > MaxCaptureEncounterRadius(target)) return false;
        var relativeSpeed = PredictedEncounterRelativeSpeed(world, context, vessel, target, encounter);
        return relativeSpeed is null or <= SamePrimaryEncounterMaxRelativeSpeedMps;
    }

    /// <summary>
    /// Shallow means the flyby periapsis lies above the capture band's upper radius.
    /// </summary>
    private bool HasShallowSamePrimaryEncounter(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target)
    {
        var encounter = context.Navigation.Transfer?.Encounter;
        if (encounter?.InSoi != true || !SameBody(target.Parent, vessel.PrimaryBody)) return false;
        var periapsis = EncounterPeriapsisRadius(world, context, vessel, target, encounter);
        return periapsis > MaxCaptureEncounterRadius(target);
    }

    /// <summary>
    /// Deep means the flyby periapsis lies below the minimum capture radius.
    /// </summary>
    private bool HasDeepSamePrimaryEncounter(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target)
    {
        var encounter = context.Navigation.Transfer?.Encounter;
        if (encounter?.InSoi != true || !SameBody(target.Parent, vessel.PrimaryBody)) return false;
        var periapsis = EncounterPeriapsisRadius(world, context, vessel, target, encounter);
        return periapsis < MinCaptureEncounterRadius(target);
    }

    /// <summary>
    /// Treats the miss distance b as a hyperbolic impact parameter: rp = μ/v²·(√(1+(bv²/μ)²) − 1).
    /// For example, μ = 4.9e12, v = 1,000 m/s and b = 5,000 km give rp ≈ 2,100 km.
    /// </summary>
    private static double EncounterPeriapsisRadius(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target, EncounterPrediction encounter)
    {
        var radius = Math.Abs(encounter.MinDistance);
        var relativeSpeed = PredictedEncounterRelativeSpeed(world, context, vessel, target, encounter);
        if (relativeSpeed is not { } speed
            || !(speed > 1d)
            || world.EffectiveMu(target) <= 0d
            || radius <= 0d)
        {
            // Without a usable relative speed, a positive target μ or a positive miss distance,
            // the raw miss distance stands in as the periapsis.
            return radius;
        }
        // Treat the predicted miss distance as the impact parameter of a
        // hyperbolic flyby of the target and return that flyby's periapsis
        // radius.
        var speedSquared = speed * speed;
        var deflection = radius * speedSquared / world.EffectiveMu(target);
        if (!double.IsFinite(deflection)) return radius;
        var correctedRadius = world.EffectiveMu(target) / speedSquared
            * (Math.Sqrt(1d + (deflection * deflection)) - 1d);
        return double.IsFinite(correctedRadius) ? correctedRadius : radius;
    }

    /// <summary>
    /// Propagates the predicted orbit to the encounter and subtracts the target's velocity in the
    /// vessel's primary frame. It returns null if the prediction is missing or the encounter is
    /// already past.
    /// </summary>
    private static double? PredictedEncounterRelativeSpeed(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target, EncounterPrediction encounter)
    {
        var predicted = context.Navigation.Transfer?.PredictedOrbit;
        if (predicted is null) return null;
        var remaining = encounter.EncounterTime - world.EvalTime;
        if (remaining < 0d || !double.IsFinite(remaining)) return null;
        var vesselVelocity = OrbitSolver.StateAtTime(predicted, remaining).Velocity;
        var targetVelocity = ReferenceFrame.Velocity(Vec2D.Zero, target, vessel.PrimaryBody, encounter.EncounterTime, world.BodyMotion);
        return (vesselVelocity - targetVelocity).Length;
    }

    private static double TrimThrottle(double speedError)
    {
        // Below 250 m/s the throttle is proportional, clamped to 0.05–0.35: a 100 m/s error gives
        // 0.35 and a 10 m/s error gives 0.05.
        return speedError >= TransferFineSpeedWindowMps
            ? 1d
            : Math.Clamp(speedError / TransferFineSpeedWindowMps, 0.05d, TransferTrimMaxThrottle);
    }

    private bool CaptureOrbitReached(OrbitInfo orbit, TransferLandingBodyProfile profile)
    {
        // The stop margin grows with the capture apoapsis, at 5 km per 180 km, and is never less
        // than 1 m.
        return orbit.IsElliptic
               && orbit.ApoapsisAlt <= profile.TargetCaptureApoapsisAltMetres
               + Math.Max(1d, profile.TargetCaptureApoapsisAltMetres * CaptureApoapsisStopMarginMetres / 180_000d);
    }

    private double MinCaptureEncounterRadius(CelestialBody target)
    {
        var profile = BodyProfile(target);
        return target.Radius + profile.CapturePeriapsisMinAltitudeMetres;
    }

    private double MaxCaptureEncounterRadius(CelestialBody target)
    {
        // Upper radius of the capture band, capped at 45% of the SOI altitude but never below the
        // minimum capture radius.
        var profile = BodyProfile(target);
        var configuredRadius = target.Radius + Math.Max(profile.TargetCaptureApoapsisAltMetres, profile.CaptureEncounterMaxAltitudeMetres);
        var soiAltitude = SoiAltitude(target);
        if (soiAltitude > 0d)
        {
            var soiBoundedRadius = target.Radius + (soiAltitude * SamePrimaryEncounterMaxSoiFraction);
            configuredRadius = Math.Min(configuredRadius, soiBoundedRadius);
        }
        return Math.Max(
            target.Radius + profile.CapturePeriapsisMinAltitudeMetres,
            configuredRadius);
    }

    private bool ShouldCoastToCapturePeriapsis(Telemetry t, OrbitInfo orbit, double burnLeadSeconds, TransferLandingBodyProfile profile)
    {
        // Also requires the vessel to be descending faster than 1 m/s, so an outbound vessel past
        // periapsis burns now rather than waiting a full orbit.
        return double.IsFinite(orbit.TimeToPeriapsis)
               && orbit.TimeToPeriapsis > burnLeadSeconds
               && orbit.PeriapsisAlt > profile.CapturePeriapsisMinAltitudeMetres
               && t.RadialSpeed < -1d;
    }

    /// <summary>
    /// Half the estimated burn time from periapsis speed down to the capture-ellipse speed, plus 10
    /// s, clamped to 20–120 s. For example, 2,400 m/s down to 1,700 m/s at 4 m/s² gives 97.5 s.
    /// </summary>
    private double CaptureBurnLeadSeconds(WorldState world, Vessel vessel, OrbitInfo orbit, TransferLandingBodyProfile profile)
    {
        if (!double.IsFinite(orbit.PeriapsisSpeed)
            || !double.IsFinite(orbit.PeriapsisAlt))
        {
            return CaptureDefaultBurnLeadSeconds;
        }

        var accel = AvailableThrust(vessel) / Math.Max(1d, VesselFuel.LiveMass(vessel));
        if (accel <= 1e-6d) return CaptureDefaultBurnLeadSeconds;

        var periapsisRadius = vessel.PrimaryBody.Radius + orbit.PeriapsisAlt;
        var targetApoapsisRadius = vessel.PrimaryBody.Radius + profile.TargetCaptureApoapsisAltMetres;
        if (!double.IsFinite(periapsisRadius)
            || !double.IsFinite(targetApoapsisRadius)
            || periapsisRadius <= 0d)
        {
            return CaptureDefaultBurnLeadSeconds;
        }

        // When the target apoapsis is not above the periapsis there is no valid capture ellipse,
        // so the default lead is used.
        if (targetApoapsisRadius <= periapsisRadius)
        {
            return CaptureDefaultBurnLeadSeconds;
        }

        var semiMajor = (periapsisRadius + targetApoapsisRadius) * 0.5d;
        var targetSpeedSquared = world.EffectiveMu(vessel.PrimaryBody)
                                 * ((2d / periapsisRadius) - (1d / semiMajor));
        if (targetSpeedSquared <= 0d || !double.IsFinite(targetSpeedSquared))
        {
            return CaptureDefaultBurnLeadSeconds;
        }

        var targetCaptureSpeed = Math.Sqrt(targetSpeedSquared);
        var deltaV = Math.Max(0d, orbit.PeriapsisSpeed - targetCaptureSpeed);
        var travelTime = deltaV / accel * 0.5d;
        return Math.Clamp(travelTime + CaptureBurnLeadPaddingSeconds, CaptureBurnLeadMinSeconds, CaptureBurnLeadMaxSeconds);
    }

    private TransferLandingBodyProfile BodyProfile(CelestialBody body)
    {
        // Two reference-keyed slots. A third distinct body overwrites slot B each time, so
        // alternating among three bodies recomputes profiles.
        if (ReferenceEquals(body, _profileBodyA)) return _profileA!.Value;
        if (ReferenceEquals(body, _profileBodyB)) return _profileB!.Value;
        var profile = ResolveBodyProfile(body, _config);
        // Two slots: primary + target, so continued (cross-frame) flight
        // around either does not thrash the profile every tick.
        if (_profileBodyA is null) { _profileBodyA = body; _profileA = profile; }
        else { _profileBodyB = body; _profileB = profile; }
        return profile;
    }

    private CelestialBody? _profileBodyA, _profileBodyB;
    private TransferLandingBodyProfile? _profileA, _profileB;

    /// <summary>
    /// Builds the per-body profile: fixed config values when auto-scaling is off, otherwise
    /// altitudes, accelerations and landing bands scaled from the body's atmosphere, gravity,
    /// radius and SOI.
    /// </summary>
    internal static TransferLandingBodyProfile ResolveBodyProfile(CelestialBody body, TransferLandingGuidanceConfig config)
    {
        if (!config.AutoScaleForBodies)
        {
            // Fixed mode uses the constant 50 km minimum capture periapsis and raises the
            // encounter ceiling to at least 350 km.
            return new TransferLandingBodyProfile(
                config.AtmosphereTopAltMetres,
                config.ParkingPeriapsisAltMetres,
                config.ParkingApoapsisAltMetres,
                config.AscentCutoffMinAltitudeMetres,
                config.AscentMinThrottle,
                config.CoastWarpMinAltitudeMetres,
                config.CircularizeFinePeriapsisMarginMetres,
                config.TargetCaptureApoapsisAltMetres,
                config.TargetCaptureDescentAltitudeMetres,
                CapturePeriapsisMinAltitudeMetres,
                Math.Max(config.TargetCaptureApoapsisAltMetres, CapturePeriapsisMaxExtraAltitudeMetres),
                config.AscentPitchProfile,
                config.DynamicPressureAccelRules,
                config.AscentAltitudeAccelRules,
                config.AscentDefaultTargetAccelMps2,
                config.LandingSpeedRules,
                config.LandingDefaultMaxDownSpeedMps,
                config.LandingGravitySpeedFactor,
                config.LandingLowAltitudeSpeedRules,
                config.LandingTauRules,
                config.LandingDefaultTauSeconds,
                config.LandingHorizontalDampingMinTauSeconds);
        }

        var atmosphereTop = Math.Max(0d, body.AtmosphereTopAltitude);
        var parkingPeriapsis = AutoLowOrbitAltitude(body);
        var parkingApoapsis = AutoParkingApoapsisAltitude(body, parkingPeriapsis);
        // In auto mode the capture ellipse starts at the parking periapsis. Its apoapsis,
        // targetCaptureDescent, fills the profile's capture apoapsis slot, and
        // captureCoastApoapsis fills its descent slot.
        var targetCaptureApoapsis = parkingPeriapsis;
        var targetCaptureDescent = AutoCaptureApoapsisAltitude(body, targetCaptureApoapsis);
        var lengthFactor = body.SystemScale.LengthFactor;
        // At least 1.25× the capture periapsis, or the capture apoapsis minus 10% (and at least
        // 250 m scaled), then clamped to 75% of the SOI altitude.
        var captureCoastApoapsis = Math.Max(
            targetCaptureApoapsis * 1.25d,
            targetCaptureDescent - Math.Max(250d * lengthFactor, targetCaptureDescent * 0.1d));
        captureCoastApoapsis = ClampAltitudeToSoi(body, captureCoastApoapsis, 0.75d, targetCaptureApoapsis);
        var captureCoastApoapsisMax = AutoCaptureEncounterMaxAltitude(body, targetCaptureDescent);
        // Ascent guide height: the atmosphere top, or the parking apoapsis on airless bodies.
        var referenceAltitude = atmosphereTop > 0d ? atmosphereTop : parkingApoapsis;
        var scaleDenominator = Math.Max(1d, referenceAltitude);
        var gravity = SurfaceGravity(body);
        // Gravity relative to the Moon reference, clamped to 1/16–9, so the scale stays in 0.25–3.
        // For example, 9.81 m/s² gives a ratio of about 6.06 and a scale of about 2.46.
        var lunarGravityRatio = Math.Clamp(gravity / MoonGravityMps2, 1d / 16d, 9d);
        var lunarScale = Math.Sqrt(lunarGravityRatio);
        return new TransferLandingBodyProfile(
            AtmosphereTopAltMetres: atmosphereTop,
            ParkingPeriapsisAltMetres: parkingPeriapsis,
            ParkingApoapsisAltMetres: parkingApoapsis,
            AscentCutoffMinAltitudeMetres: AutoAscentCutoffAltitude(body, parkingApoapsis),
            AscentMinThrottle: AutoAscentMinThrottle(config.AscentMinThrottle, gravity),
            CoastWarpMinAltitudeMetres: AutoCoastWarpMinAltitude(body, parkingPeriapsis),
            CircularizeFinePeriapsisMarginMetres: Math.Clamp(parkingPeriapsis * 0.2d, 100d * lengthFactor, 25_000d * lengthFactor),
            TargetCaptureApoapsisAltMetres: targetCaptureDescent,
            TargetCaptureDescentAltitudeMetres: captureCoastApoapsis,
            CapturePeriapsisMinAltitudeMetres: parkingPeriapsis,
            CaptureEncounterMaxAltitudeMetres: captureCoastApoapsisMax,
            AscentPitchProfile: AutoPitchProfile(scaleDenominator),
            DynamicPressureAccelRules: atmosphereTop > 0d ? config.DynamicPressureAccelRules : Array.Empty<DynamicPressureAccelRule>(),
            AscentAltitudeAccelRules: new List<AltitudeAccelRule>
            {
                new AltitudeAccelRule(scaleDenominator * 0.2d, Math.Clamp(gravity * 1.8d, 2d, 22d)),
                new AltitudeAccelRule(scaleDenominator * 0.55d, Math.Clamp(gravity * 2.2d, 3d, 28d)),
            },
            AscentDefaultTargetAccelMps2: Math.Clamp(gravity * 2.8d, 4d, 32d),
            LandingSpeedRules: AutoLandingSpeedRules(targetCaptureDescent, lunarScale),
            LandingDefaultMaxDownSpeedMps: Math.Clamp(config.LandingDefaultMaxDownSpeedMps * lunarScale, 0.35d, 8d),
            LandingGravitySpeedFactor: config.LandingGravitySpeedFactor,
            LandingLowAltitudeSpeedRules: new List<LowAltitudeSpeedRule>
            {
                new LowAltitudeSpeedRule(20d, Math.Clamp(1.5d * lunarScale, 0.25d, 4d)),
                new LowAltitudeSpeedRule(5d, Math.Clamp(0.6d * lunarScale, 0.12d, 2d)),
            },
            LandingTauRules: AutoLandingTauRules(targetCaptureDescent),
            LandingDefaultTauSeconds: config.LandingDefaultTauSeconds,
            LandingHorizontalDampingMinTauSeconds: config.LandingHorizontalDampingMinTauSeconds);
    }

    // Low orbit above the atmosphere with enough clearance to avoid immediate decay.
    internal static double AutoLowOrbitAltitude(CelestialBody body)
    {
        // With a 70 km atmosphere the floor is 70 + max(50, 14) = 120 km. On an airless 1,737 km
        // body it is max(0.5, min(50, 52.1)) = 50 km; both cases are then clamped by 35% of the
        // SOI altitude.
        var lengthFactor = body.SystemScale.LengthFactor;
        var atmosphereTop = Math.Max(0d, body.AtmosphereTopAltitude);
        double minimum, stopMargin;
        if (atmosphereTop > 0d)
        {
            minimum = atmosphereTop + Math.Max(CapturePeriapsisMinAltitudeMetres * lengthFactor, atmosphereTop * 0.2d);
            stopMargin = atmosphereTop + Math.Max(CaptureApoapsisStopMarginMetres * lengthFactor, atmosphereTop * 0.05d);
        }
        else
        {
            minimum = Math.Max(500d * lengthFactor, Math.Min(CapturePeriapsisMinAltitudeMetres * lengthFactor, body.Radius * 0.03d));
            stopMargin = Math.Max(250d * lengthFactor, Math.Min(CaptureApoapsisStopMarginMetres * lengthFactor, body.Radius * 0.01d));
        }
        return ClampAltitudeToSoi(body, minimum, TransferTrimMaxThrottle, stopMargin);
    }

    private static double AutoParkingApoapsisAltitude(CelestialBody body, double periapsisAltitude)
    {
        // A 120 km periapsis over an atmosphere gets max(35, 24) = 35 km of margin, for a 155 km
        // parking apoapsis.
        var lengthFactor = body.SystemScale.LengthFactor;
        double executionMargin = body.AtmosphereTopAltitude > 0d
            ? Math.Max(35_000d * lengthFactor, periapsisAltitude * 0.2d)
            : Math.Max(periapsisAltitude * 0.25d, Math.Clamp(body.Radius * 0.02d, 1_000d * lengthFactor, 120_000d * lengthFactor));
        return ClampAltitudeToSoi(body, periapsisAltitude + executionMargin, TransferTrimMaxThrottle, periapsisAltitude);
    }

    // Captured-orbit apoapsis: high enough above the low-orbit periapsis that
    // moderate capture-burn execution error still leaves a clear orbit.
    private static double AutoCaptureApoapsisAltitude(CelestialBody body, double periapsisAltitude)
    {
        // On an airless 1,737 km body with a 50 km periapsis, the margin is max(130, 130) km,
        // giving a 180 km capture apoapsis clamped within 75% of the SOI altitude.
        var lengthFactor = body.SystemScale.LengthFactor;
        double executionMargin = body.AtmosphereTopAltitude > 0d
            ? Math.Max(60_000d * lengthFactor, periapsisAltitude * 0.25d)
            : Math.Max(periapsisAltitude * 2.6d, Math.Clamp(body.Radius * 0.075d, 2_000d * lengthFactor, 130_000d * lengthFactor));
        return ClampAltitudeToSoi(body, periapsisAltitude + executionMargin, 0.75d, periapsisAltitude);
    }

    // Finite cruise-capture encounter ceiling: a fringe above the capture
    // apoapsis, bounded by the SOI.
    private static double AutoCaptureEncounterMaxAltitude(CelestialBody body, double captureApoapsisAltitude)
    {
        var lengthFactor = body.SystemScale.LengthFactor;
        // The fringe is a tenth of the radius, clamped to 2–350 km scaled; the ceiling may use up
        // to 90% of the SOI altitude.
        var captureFringe = Math.Clamp(body.Radius * 0.1d, 2_000d * lengthFactor, CapturePeriapsisMaxExtraAltitudeMetres * lengthFactor);
        var maxAltitude = captureApoapsisAltitude + captureFringe;
        return ClampAltitudeToSoi(body, maxAltitude, 0.9d, captureApoapsisAltitude);
    }

    private static double AutoAscentCutoffAltitude(CelestialBody body, double parkingApoapsisAltitude)
    {
        // Ascent cannot cut off below this height even if the apoapsis target is met early; over
        // an atmosphere it is min(0.6× parking apoapsis, 0.35× atmosphere top).
        var lengthFactor = body.SystemScale.LengthFactor;
        return body.AtmosphereTopAltitude > 0d
            ? Math.Min(parkingApoapsisAltitude * 0.6d, body.AtmosphereTopAltitude * TransferTrimMaxThrottle)
            : Math.Min(parkingApoapsisAltitude * 0.4d, Math.Max(500d * lengthFactor, body.Radius * 0.01d));
    }

    private static double AutoCoastWarpMinAltitude(CelestialBody body, double parkingPeriapsisAltitude)
    {
        // Do not time-warp coast if that orbital point is still under air.
        var lengthFactor = body.SystemScale.LengthFactor;
        // With air the limit is the atmosphere top itself; without air it is a small altitude
        // floor, never above the parking periapsis.
        return body.AtmosphereTopAltitude > 0d
            ? body.AtmosphereTopAltitude
            : Math.Min(parkingPeriapsisAltitude, Math.Max(1_000d * lengthFactor, body.Radius * 0.01d));
    }

    private static double AutoAscentMinThrottle(double configuredMinThrottle, double gravity)
    {
        // Lowers the minimum throttle on weak-gravity bodies by √(g/g₀). For example, 0.3 at 1.62
        // m/s² gives about 0.12, never below 0.05.
        var gravityBalance = Math.Sqrt(Math.Clamp(gravity / 9.80665d, 0.02d, 1d));
        return Math.Clamp(configuredMinThrottle * gravityBalance, 0.05d, configuredMinThrottle);
    }

    private static List<PitchPoint> AutoPitchProfile(double guideTop)
    {
        // Pitch in degrees from vertical against fractions of the guide height: vertical to 1.5%,
        // then 12° at 10%, 55° at 45% and 80° at 85%.
        return
        [
            new PitchPoint(0d, 0d),
            new PitchPoint(guideTop * 0.015d, 0d),
            new PitchPoint(guideTop * 0.1d, 12d),
            new PitchPoint(guideTop * 0.45d, 55d),
            new PitchPoint(guideTop * 0.85d, 80d),
        ];
    }

    // Landing speed bands scaled from the capture apoapsis and the body's
    // gravity relative to the Moon's.
    private static List<LandingSpeedRule> AutoLandingSpeedRules(double captureApoapsisAltitude, double lunarScale)
    {
        // Ordered highest altitude first for the first-match loop. A 180 km capture apoapsis puts
        // the bands at 81 km, 19.8 km, 5.04 km, 1.08 km, 198 m and 50.4 m.
        return
        [
            new LandingSpeedRule(captureApoapsisAltitude * 0.45d, TransferDeepenOverspeedLimitMps * lunarScale),
            new LandingSpeedRule(captureApoapsisAltitude * 0.11d, 220d * lunarScale),
            new LandingSpeedRule(Math.Max(50d, captureApoapsisAltitude * 0.028d), 120d * lunarScale),
            new LandingSpeedRule(Math.Max(20d, captureApoapsisAltitude * 0.006d), 55d * lunarScale),
            new LandingSpeedRule(Math.Max(5d, captureApoapsisAltitude * 0.0011d), 25d * lunarScale),
            new LandingSpeedRule(Math.Max(2d, captureApoapsisAltitude * 0.00028d), 10d * lunarScale),
        ];
    }

    // Response-time bands for the descent law.
    private static List<LandingTauRule> AutoLandingTauRules(double captureApoapsisAltitude)
    {
        // Slower response high up and faster near the ground; the first altitude exceeded picks
        // tau.
        return
        [
            new LandingTauRule(captureApoapsisAltitude * 0.11d, 28d),
            new LandingTauRule(Math.Max(50d, captureApoapsisAltitude * 0.028d), 16d),
            new LandingTauRule(Math.Max(20d, captureApoapsisAltitude * 0.003d), 8d),
        ];
    }

    /// <summary>
    /// Keeps an altitude between minAltitude and a fraction of the SOI altitude. If the SOI is
    /// infinite or too small, only the floor applies.
    /// </summary>
    private static double ClampAltitudeToSoi(CelestialBody body, double altitude, double soiFraction, double minAltitude)
    {
        var soiAltitude = SoiAltitude(body);
        if (!double.IsFinite(soiAltitude) || soiAltitude <= minAltitude) return Math.Max(altitude, minAltitude);
        var soiBoundedAltitude = Math.Max(minAltitude, soiAltitude * soiFraction);
        return Math.Clamp(altitude, minAltitude, soiBoundedAltitude);
    }

    private static double SoiAltitude(CelestialBody body)
    {
        return double.IsFinite(body.SoiRadius) ? body.SoiRadius - body.Radius : double.PositiveInfinity;
    }

    private static double SurfaceGravity(CelestialBody body)
    {
        // Uses the body's own μ rather than world.EffectiveMu; the radius squared is floored at 1.
        return body.Mu / Math.Max(1d, body.Radius * body.Radius);
    }

    private static bool SameBody(CelestialBody? left, CelestialBody? right)
    {
        // Bodies compare by Id with an ordinal match, so two instances of one body count as the
        // same.
        return left is not null && right is not null && string.Equals(left.Id, right.Id, StringComparison.Ordinal);
    }

    private static Vec2D NoseForPitch(Vec2D position, double pitchRadians)
    {
        // Pitch 0 points radially outward and π/2 points along the tangent (−y, x). A zero
        // position falls back to (0, −1).
        var radial = position.Normalized();
        if (radial.LengthSquared < 1e-12d) return new Vec2D(0d, -1d);
        var tangential = new Vec2D(-radial.Y, radial.X);
        return (radial * Math.Cos(pitchRadians)) + (tangential * Math.Sin(pitchRadians));
    }

    /// <summary>
    /// Velocity direction. A stopped vessel keeps the nose it has.
    /// </summary>
    private static Vec2D Prograde(Vessel vessel)
    {
        // A stopped vessel keeps its own nose, so a prograde hold then produces zero attitude
        // error.
        var velocity = vessel.State.Velocity;
        return velocity.LengthSquared > 1e-6d
            ? velocity.Normalized()
            : FlightOrientation.NoseDirection(VesselControlFrame.NoseAngle(vessel));
    }

    private static Vec2D Retrograde(Vessel vessel)
    {
        return -Prograde(vessel);
    }

    private static double AngleForNose(Vec2D nose)
    {
        return nose.NoseAngle();
    }

    private static void SetEngineOn(Vessel vessel, FlightGuidanceContext context)
    {
        // Toggles only when the engine is off, because a toggle on a running engine would shut it
        // down.
        if (!vessel.State.EngineOn) context.Input.EngineToggle = true;
    }

    private static void SetEngineOff(FlightGuidanceContext context)
    {
        // Sets force-off and zero throttle together, so CommandedEngineOn reads off even if a
        // toggle was also set this tick.
        context.Input.ThrottleAbsolute = 0d;
        context.Input.EngineForceOff = true;
    }

    private static void SetThrottle(FlightGuidanceContext context, double throttle)
    {
        context.Input.ThrottleAbsolute = Math.Clamp(throttle, 0d, 1d);
    }

    private static void SetRcs(FlightGuidanceContext context, bool enabled)
    {
        if (context.Vessel.State.RcsEnabled != enabled) context.Input.RcsToggle = true;
    }

    private void SyncNavTarget(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // During the transfer phases, while away from the target, the navigator is pointed at the
        // current leg's body. Otherwise a target is cleared only if it is one this guidance set,
        // so other targets stay.
        var transferPhase = _phase is TransferLandingPhase.WaitForTransfer
            or TransferLandingPhase.TransferBurn
            or TransferLandingPhase.CoastToTarget;
        var steerToLeg = transferPhase && vessel.PrimaryBody.Id != _config.TargetBodyId && !Completed;
        var legTargetId = LegTargetId(vessel, world);
        if (steerToLeg)
        {
            context.Navigation.SetTargetBody(legTargetId);
            return;
        }
        if (context.Navigation.TargetBodyId == _config.TargetBodyId || context.Navigation.TargetBodyId == legTargetId)
        {
            context.Navigation.SetTargetBody(null);
        }
    }

    /// <summary>
    /// Takes the first rule whose threshold the ETA exceeds, then trims warp so it stops short of
    /// the smallest threshold. For example, 40 days on the long table gives index 10 held short of
    /// 38 days; 1 day matches no rule and returns false.
    /// </summary>
    private bool TryApplyWarpRule(FlightGuidanceContext context, double? seconds, IReadOnlyList<WarpRule> rules, bool useFirstRuleWhenUnknown = false)
    {
        if (rules.Count == 0) return false;
        if (seconds is not { } knownSeconds)
        {
            if (!useFirstRuleWhenUnknown) return false;

            CommandWarpIndex(context, Math.Min(rules[0].WarpIndex, UnknownEtaMaxWarpIndex));
            return true;
        }

        var largestMinimum = double.PositiveInfinity;
        for (var i = 0; i < rules.Count; i++)
        {
            largestMinimum = Math.Min(largestMinimum, rules[i].MoreThanSeconds);
        }

        for (var i = 0; i < rules.Count; i++)
        {
            if (knownSeconds <= rules[i].MoreThanSeconds) continue;

            CommandWarpIndex(context, rules[i].WarpIndex);
            HoldWarpShortOf(context, knownSeconds - largestMinimum);
            return true;
        }

        return false;
    }

    private static void HoldWarpShortOf(FlightGuidanceContext context, double secondsLeft)
    {
        // A borrowed warp is left alone.
        if (!context.OwnsWarp) return;

        var warp = context.TimeWarp;
        // Steps down while a single frame at the commanded rate would pass the remaining time. For
        // example, a 100,000× rate covers about 3,333 s per frame, so it drops when 2,000 s
        // remain.
        while (warp.CommandedIndex > 0 && warp.CommandedRate * WarpFrameSeconds > secondsLeft)
        {
            warp.StepDown();
        }
    }

    /// <summary>
    /// Force the warp index to an exact value (clamped). Relative
    /// StepUp/StepDown accumulated drift when guidance runs every tick.
    /// </summary>
    private void CommandWarpIndex(FlightGuidanceContext context, int index, bool force = false)
    {
        // Without warp ownership, commands are ignored.
        if (!context.OwnsWarp) return;

        var clamped = Math.Clamp(index, 0, context.TimeWarp.LastLevelIndex);
        // Skips the call when the cache already holds this index; force bypasses the cache for
        // burn phases.
        if (!force && _lastGuidanceWarpIndex == clamped) return;

        SetWarpIndex(context, clamped);
        // The cache is only kept when the warp actually reached the index, because step-up can be
        // refused; null makes the next call retry.
        _lastGuidanceWarpIndex = context.TimeWarp.CommandedIndex == clamped ? clamped : null;
    }

    private static void SetWarpIndex(FlightGuidanceContext context, int index)
    {
        var clamped = Math.Clamp(index, 0, context.TimeWarp.LastLevelIndex);
        while (context.TimeWarp.CommandedIndex > clamped)
        {
            context.TimeWarp.StepDown();
        }
        // CanStepUp can stop the climb below the requested index.
        while (context.TimeWarp.CommandedIndex < clamped && context.TimeWarp.CanStepUp)
        {
            context.TimeWarp.StepUp();
        }
    }

    private static double AvailableThrust(Vessel vessel)
    {
        // Thrust is evaluated against the ambient air at the vessel's current position.
        return VesselFuel.EffectiveThrust(vessel, AmbientAir.At(vessel.PrimaryBody, vessel.State.Position));
    }

    private static bool HasSeparator(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return false;
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.ActsAsSeparator == true) return true;
        }
        return false;
    }

    private static bool HasCapability(PartDef def, string capability)
    {
        foreach (var tag in def.Tags)
        {
            if (string.Equals(tag, capability, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static Telemetry TelemetryOf(Vessel vessel)
    {
        var state = vessel.State;
        var radius = state.Position.Length;
        // Up falls back to (0, −1) at the origin. The surface altitude subtracts half the vessel
        // height from the distance above the terrain at this angle.
        var up = radius > 1e-9d ? state.Position / radius : new Vec2D(0d, -1d);
        var angle = Math.Atan2(state.Position.Y, state.Position.X);
        var surfaceRadius = vessel.PrimaryBody.SurfaceRadiusAt(angle);
        var surface = radius - surfaceRadius - (vessel.Height * 0.5d);
        var atmosphere = vessel.PrimaryBody.AtmosphereAltitudeAt(state.Position);
        var radialSpeed = state.Velocity.Dot(up);
        return new Telemetry(state.Position, state.Velocity, up, radius, atmosphere, surface, state.Velocity.Length, radialSpeed);
    }

    private static OrbitInfo OrbitInfoOf(Vessel vessel, double mu)
    {
        var el = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        // When the solver returns no elements, Empty is used; its −∞ apsides and non-elliptic flag
        // fail every capture and parking test.
        if (el is null) return OrbitInfo.Empty;
        var apoapsisAlt = el.IsElliptic ? el.ApoapsisRadius - vessel.PrimaryBody.Radius : double.PositiveInfinity;
        var periapsisAlt = el.PeriapsisRadius - vessel.PrimaryBody.Radius;
        var periapsisSpeed = double.PositiveInfinity;
        if (el.PeriapsisRadius > 0d)
        {
            // Periapsis speed from vis-viva; it stays +∞ when the result is not a positive finite
            // square.
            var speedSquared = el.Mu * ((2d / el.PeriapsisRadius) - (1d / el.SemiMajorAxis));
            if (speedSquared > 0d && double.IsFinite(speedSquared))
                periapsisSpeed = Math.Sqrt(speedSquared);
        }
        var timeToAp = double.PositiveInfinity;
        if (el.IsElliptic)
            timeToAp = OrbitSolver.TimeToTrueAnomaly(el, el.TrueAnomalyAtEpoch, Math.PI);
        var timeToPe = TimeToPeriapsis(el);
        return new OrbitInfo(el.IsElliptic, apoapsisAlt, periapsisAlt, periapsisSpeed, timeToAp, timeToPe, el.Period);
    }

    private static double TimeToPeriapsis(KeplerianElements el)
    {
        // At periapsis, report zero rather than a full-period wait.
        if (Math.Abs(NormalizeAngle(el.TrueAnomalyAtEpoch)) < 1e-3d)
        {
            return 0d;
        }
        return OrbitSolver.TimeForwardFromTheta(el, el.TrueAnomalyAtEpoch, 0d);
    }

    // Helpers -------------------------------------------------------------

    private static void ClearGuidanceInputs(ControlInput input)
    {
        input.Rotation = 0d;
        input.RcsYaw = 0d;
        input.RcsTranslateX = 0d;
        input.RcsTranslateY = 0d;
        // Also clears edge inputs. Tick skips this whole method when PreserveEdges is set.
        input.ClearEdges();
    }

    private void LogGuidanceIfNeeded(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // Logs a line on a phase change, at a due status time in detailed phases, or on an engine
        // or throttle change that is at least 0.05 and throttled to 0.25 s, in detailed phases and
        // in CoastToTarget.
        if (context.GuidanceLog is not { } guidanceLog) return;

        var commandedEngineOn = CommandedEngineOn(vessel, context.Input);
        var commandedThrottle = CommandedThrottle(vessel, context.Input);
        var phaseChanged = !_guidanceLogInitialised || _phase != _lastLoggedPhase;
        var engineChanged = !_guidanceLogInitialised || commandedEngineOn != _lastLoggedCommandedEngineOn;
        var throttleChanged = !_guidanceLogInitialised
            || Math.Abs(commandedThrottle - _lastLoggedCommandedThrottle) >= 0.05d;
        var shouldLogStatus = IsDetailedLogPhase(_phase) && world.SimTime >= _nextGuidanceStatusLogAt;
        var shouldLogEventChange = IsDetailedLogPhase(_phase) || _phase == TransferLandingPhase.CoastToTarget;
        var eventLoggingNotThrottled = world.SimTime >= _nextGuidanceEventLogAt;

        // Outside detailed phases and CoastToTarget only phase changes are logged.
        if (!phaseChanged && !shouldLogStatus)
        {
            if (!shouldLogEventChange) return;
            if (!eventLoggingNotThrottled) return;
            if (!engineChanged && !throttleChanged) return;
        }

        var target = world.SolarSystem.TryById(_config.TargetBodyId);
        var encounter = context.Navigation.Transfer?.Encounter;
        var relativeSpeed = target is null || encounter is null
            ? null
            : PredictedEncounterRelativeSpeed(world, context, vessel, target, encounter);
        double? targetSpeedDelta = null;
        // speedErr is only filled for same-primary outward targets that have a Hohmann speed.
        if (target is not null && TrySamePrimaryTransferSpeed(world, vessel, target, out var eligibilityTargetSpeed))
            targetSpeedDelta = eligibilityTargetSpeed - vessel.State.Velocity.Length;
        var numericMode = vessel.OnRails ? "rails" : "numeric";
        var trigger = phaseChanged ? "phase" : shouldLogStatus ? "status" : "engine";
        guidanceLog(
            $"t={Fmt(world.SimTime, "0.0")} " +
            $"eval={Fmt(world.EvalTime, "0.0")} " +
            $"trigger={trigger} phase={_phase} decision={_lastDecision} " +
            $"mode={numericMode} primary={vessel.PrimaryBody.Id} " +
            $"engine={Bool01(vessel.State.EngineOn)}->{Bool01(commandedEngineOn)} " +
            $"th={Fmt(vessel.State.Throttle, "0.###")}->{Fmt(commandedThrottle, "0.###")} " +
            $"rot={Fmt(context.Input.Rotation, "0.###")} " +
            $"rcsYaw={Fmt(context.Input.RcsYaw, "0.###")} " +
            $"errDeg={Fmt(RadToDeg(_lastAttitudeErrorRad), "0.##")} " +
            $"omega={Fmt(vessel.State.AngularVelocity, "0.###")} " +
            $"gimbalDeg={Fmt(RadToDeg(vessel.State.GimbalAngle), "0.##")} " +
            $"spd={FormatSpeed(vessel.State.Velocity.Length)} " +
            $"speedErr={FormatNullableSpeed(targetSpeedDelta)} " +
            $"miss={FormatNullableDistance(encounter?.MinDistance)} " +
            $"soiFrac={FormatSoiFraction(encounter, target)} " +
            $"rel={FormatNullableSpeed(relativeSpeed)} " +
            $"warp={Fmt(context.TimeWarp.EffectiveRate, "0.###")}");
        // All last-logged values update after every line; the status timer restarts only on status
        // or phase lines.
        _guidanceLogInitialised = true;
        _lastLoggedPhase = _phase;
        _lastLoggedCommandedEngineOn = commandedEngineOn;
        _lastLoggedCommandedThrottle = commandedThrottle;
        _nextGuidanceEventLogAt = world.SimTime + GuidanceEventLogMinIntervalSeconds;
        if (shouldLogStatus || phaseChanged)
        {
            _nextGuidanceStatusLogAt = world.SimTime + GuidanceStatusLogIntervalSeconds;
        }
    }

    private static bool CommandedEngineOn(Vessel vessel, ControlInput input)
    {
        // Force-off overrides the toggle, matching SetEngineOff's intent when both are set.
        var commandedEngineOn = vessel.State.EngineOn;
        if (input.EngineToggle) commandedEngineOn = !commandedEngineOn;
        if (input.EngineForceOff) commandedEngineOn = false;
        return commandedEngineOn;
    }

    private static double CommandedThrottle(Vessel vessel, ControlInput input)
    {
        // An absolute throttle wins; otherwise the relative delta is applied and clamped to 0–1.
        return input.ThrottleAbsolute.HasValue
            ? input.ThrottleAbsolute.Value
            : Math.Clamp(vessel.State.Throttle + input.ThrottleDelta, 0d, 1d);
    }

    private static bool IsDetailedLogPhase(TransferLandingPhase phase)
    {
        return phase is TransferLandingPhase.Circularize
            or TransferLandingPhase.TransferBurn
            or TransferLandingPhase.TargetCapture
            or TransferLandingPhase.PoweredDescent;
    }

    private static string FormatSoiFraction(EncounterPrediction? encounter, CelestialBody? target)
    {
        // Miss distance as a fraction of the target's SOI radius, or "-" when either is missing.
        return encounter is null || target is null || target.SoiRadius <= 0d
            ? "-"
            : Fmt(encounter.MinDistance / target.SoiRadius, "0.###");
    }

    private static string FormatNullableDistance(double? metres)
    {
        return metres is null ? "-" : FormatDistance(metres.Value);
    }

    private static string FormatNullableSpeed(double? metresPerSecond)
    {
        return metresPerSecond is null ? "-" : FormatSpeed(metresPerSecond.Value);
    }

    private static string FormatDistance(double metres)
    {
        // For example, 1,234,567 m prints as "1.23Mm" and 1,500 m as "1.5km".
        var absolute = Math.Abs(metres);
        if (absolute >= 1_000_000d)
        {
            return Fmt(metres / 1_000_000d, "0.##") + "Mm";
        }
        if (absolute >= 1_000d)
        {
            return Fmt(metres / 1_000d, "0.##") + "km";
        }
        return Fmt(metres, "0.#") + "m";
    }

    private static string FormatSpeed(double metresPerSecond)
    {
        return Math.Abs(metresPerSecond) >= 1_000d
            ? Fmt(metresPerSecond / 1_000d, "0.###") + "km/s"
            : Fmt(metresPerSecond, "0.#") + "m/s";
    }

    private static string Fmt(double value, string format)
    {
        // Non-finite values skip the pattern and print in their invariant form.
        return double.IsFinite(value)
            ? value.ToString(format, CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Bool01(bool value)
    {
        return value ? "1" : "0";
    }

    private static double RadToDeg(double radians) => radians * 180d / Math.PI;

    /// <summary>
    /// Every phase change resets the burn commitments and the no-plan clock and empties the warp
    /// cache, so the new phase's first warp command is always issued.
    /// </summary>
    private void Enter(WorldState world, TransferLandingPhase next)
    {
        _phase = next;
        _phaseEnteredAt = world.SimTime;
        _noPlanSince = double.NaN;
        _lastGuidanceWarpIndex = null;
        _circularizeBurnCommitted = false;
        _captureBurnCommitted = false;
    }

    // Misc helpers --------------------------------------------------------
    private static double LerpDeg(double a, double b, double t) => (a + ((b - a) * Math.Clamp(t, 0d, 1d))) * Math.PI / 180d;
    private static double DegToRad(double deg) => deg * Math.PI / 180d;
    private static string PhaseLabel(TransferLandingPhase phase) => phase switch
    {
        TransferLandingPhase.Ascent => Loc.T("Ascent"),
        TransferLandingPhase.CoastToApoapsis => Loc.T("Coast to apoapsis"),
        TransferLandingPhase.Circularize => Loc.T("Parking orbit"),
        TransferLandingPhase.WaitForTransfer => Loc.T("Transfer window"),
        TransferLandingPhase.TransferBurn => Loc.T("Transfer burn"),
        TransferLandingPhase.CoastToTarget => Loc.T("Coast to target"),
        TransferLandingPhase.TargetCapture => Loc.T("Target capture"),
        TransferLandingPhase.PoweredDescent => Loc.T("Powered descent"),
        TransferLandingPhase.Landed => Loc.T("Landed"),
        _ => phase.ToString(),
    };
    private static string PhaseDetail(TransferLandingPhase phase) => phase switch
    {
        TransferLandingPhase.Ascent => Loc.T("Gravity turn, throttle limit, stage dry boosters."),
        TransferLandingPhase.CoastToApoapsis => Loc.T("Cutoff and warp toward the apoapsis burn."),
        TransferLandingPhase.Circularize => Loc.T("Burn prograde until periapsis clears atmosphere."),
        TransferLandingPhase.WaitForTransfer => Loc.T("Track intercept planner and warp to burn."),
        TransferLandingPhase.TransferBurn => Loc.T("Burn prograde until the trajectory enters target SOI."),
        TransferLandingPhase.CoastToTarget => Loc.T("Coast under warp and slow down near encounter."),
        TransferLandingPhase.TargetCapture => Loc.T("Burn retrograde into low target orbit."),
        TransferLandingPhase.PoweredDescent => Loc.T("Deploy legs, cancel horizontal speed, land gently."),
        TransferLandingPhase.Landed => Loc.T("Autopilot complete."),
        _ => "",
    };
    /// <summary>
    /// Wraps into (−π, π].
    /// </summary>
    private static double NormalizeAngle(double a)
    {
        while (a > Math.PI) a -= 2d * Math.PI;
        while (a <= -Math.PI) a += 2d * Math.PI;
        return a;
    }

    /// <summary>
    /// A voyage is cross-frame when the next step toward the target is not the target itself, or
    /// the target is not an ancestor of the vessel's primary. For example, a planet's moon seen
    /// from that planet is not cross-frame, while a sibling planet is.
    /// </summary>
    private bool IsCrossFrameVoyage(Vessel vessel, CelestialBody target)
    {
        var primary = vessel.PrimaryBody;
        if (SameBody(target, primary)) return false;
        // Once a cross-frame leg or departure objective exists, the voyage stays cross-frame.
        if (_crossFrameLeg || _departureObjective.HasValue) return true;
        var next = NextBodyToward(primary, target);
        if (next is not null) return !SameBody(next, target);
        for (var ancestor = primary.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (SameBody(ancestor, target)) return false;
        }
        return true;
    }

    private static double DepartureLeadSeconds(Vessel vessel, double deltaV)
    {
        var accel = AvailableThrust(vessel) / Math.Max(1d, VesselFuel.LiveMass(vessel));
        if (!(accel > 1e-6d) || !double.IsFinite(deltaV)) return DepartureLeadMinSeconds;
        // Half the burn time at current thrust, clamped to 20–1,800 s; without thrust or a finite
        // delta-v, 20 s is used.
        return Math.Clamp(Math.Abs(deltaV) / accel * 0.5d, DepartureLeadMinSeconds, DepartureLeadMaxSeconds);
    }

    /// <summary>
    /// Burn phase for a target that is not the lander's own primary: burn
    /// until the solver's departure objective is met, then coast. The
    /// objective's remaining delta-v is the authority to cut. Same-primary
    /// encounters never come through here.
    /// </summary>
    private void CrossFrameDepartureBurn(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // Burns until the latched departure objective reports almost no remaining delta-v, then
        // starts the cruise coast. If no objective ever arrives, it returns to the wait.
        CommandWarpIndex(context, 0, force: true);
        // Latch the solver's departure objective once; it stays the authority
        // for this burn.
        if (!_departureObjective.HasValue)
        {
            // The objective is copied from the intercept once and then stays fixed for this burn.
            if (context.Navigation.Transfer?.BodyIntercept is { Objective: { } objective })
            {
                _departureObjective = objective;
            }
        }
        if (!_departureObjective.HasValue)
        {
            // No depart plan exists. Never cut blind: keep the canonical wait
            // path, which re-verifies the plan each tick and warps to the window.
            SetDecision("departure-awaiting-plan");
            SetEngineOff(context);
            HoldPrograde(vessel, context);
            Enter(world, TransferLandingPhase.WaitForTransfer);
            return;
        }
        var mu = world.EffectiveMu(vessel.PrimaryBody);
        // Null means the objective cannot be met from the current state.
        var needed = _departureObjective.RemainingDeltaV(vessel.State.Position, vessel.State.Velocity, mu);
        // With the engine off, the vessel coasts prograde for up to one orbit, or 1,800 s if
        // unbound, counted from phase entry, before the route fails.
        if (needed is null && !vessel.State.EngineOn)
        {
            // The objective cannot be met from here yet: coast prograde for up
            // to one orbit before giving up.
            SetEngineOff(context);
            HoldPrograde(vessel, context);
            var orbit = OrbitInfoOf(vessel, mu);
            var wait = orbit.IsElliptic && double.IsFinite(orbit.Period)
                ? orbit.Period : DepartureLeadMaxSeconds;
            if (world.SimTime - _phaseEnteredAt <= wait)
            {
                SetDecision("departure-awaiting-burn-point");
                return;
            }
            SetDecision("departure-unreachable");
            _departureObjective = default;
            RouteFailed = true;
            return;
        }
        // A null result while the engine is on also cuts off, as does anything within 0.5 m/s.
        // Either way the cruise flags are armed and the correction count resets.
        if (needed is not { } remaining || Math.Abs(remaining) <= DepartureCutoffMps)
        {
            SetDecision("departure-cutoff");
            SetEngineOff(context);
            _departureObjective = default;
            _crossFrameLeg = true;
            _interplanetaryVoyage = true;
            _correctionsUsed = 0;
            _arrivalTrimmed = false;
            Enter(world, TransferLandingPhase.CoastToTarget);
            return;
        }
        // A negative remaining value means overshoot, so the burn goes retrograde.
        var direction = remaining > 0d ? Prograde(vessel) : Retrograde(vessel);
        if (!SteerAndBurn(vessel, context, direction, Math.Abs(remaining)))
        {
            SetDecision("departure-align");
            return;
        }
        SetDecision("departure-burn");
    }

    private string LegTargetId(Vessel vessel, WorldState world)
    {
        // While on a cross-frame leg, steer toward the next body on the way
        // to the configured target.
        if (_crossFrameLeg && world.SolarSystem.TryById(_config.TargetBodyId) is { } nextBody)
        {
            // The leg target is the child of the vessel's primary that leads to the final target,
            // or the final target when there is none.
            var next = NextBodyToward(vessel.PrimaryBody, nextBody);
            if (next is not null)
            {
                return next.Id;
            }
        }
        return _config.TargetBodyId;
    }

    internal static CelestialBody? NextBodyToward(CelestialBody primary, CelestialBody target)
    {
        // Walks up from the target until it finds the body whose parent is the primary. It returns
        // null when the primary is not an ancestor of the target.
        for (var body = target; body.Parent is not null; body = body.Parent)
        {
            if (SameBody(body.Parent, primary)) return body;
        }
        return null;
    }

    /// <summary>
    /// Aim-and-burn step shared by departure, correction and arrival trim:
    /// the throttle scales with the remaining delta-v. Returns false while
    /// the nose has not settled (attitude or angular rate over bound).
    /// </summary>
    private bool SteerAndBurn(Vessel vessel, FlightGuidanceContext context, Vec2D direction, double deltaV)
    {
        // Throttle is half the remaining delta-v over the available acceleration, clamped to
        // 0.02–1. For example, 4 m/s at 2 m/s² gives full throttle and 0.4 m/s gives 0.1, so burns
        // taper toward cutoff.
        HoldNose(vessel, context, direction);
        if (!CanIgniteForAttitude(vessel, direction, _config.TransferBurnAttitudeMaxErrorRad))
        {
            SetEngineOff(context);
            return false;
        }
        SetEngineOn(vessel, context);
        var accel = AvailableThrust(vessel) / Math.Max(1d, VesselFuel.LiveMass(vessel));
        SetThrottle(context, accel > 1e-6d
            ? Math.Clamp(deltaV * (1d / 2d) / accel, 0.02d, 1d)
            : 1d);
        return true;
    }

    /// <summary>
    /// Cruise leg for an interplanetary run: coast SoI by SoI toward the
    /// target planet, warping hard, holding prograde, and running
    /// delta-v correction burns that aim the predicted encounter at the
    /// next body.
    /// </summary>
    private void CrossFrameCoast(WorldState world, FlightGuidanceContext context, Vessel vessel, CelestialBody target)
    {
        // An in-progress correction owns the vessel; let it run to cutoff.
        if (_correctionActive)
        {
            // An active correction runs to cutoff before any warp or replanning this tick.
            FlyCourseCorrection(world, context, vessel);
            return;
        }
        // Null means the target is outside this primary's system, so the vessel must coast out
        // through the SOI edge.
        var next = NextBodyToward(vessel.PrimaryBody, target);
        if (next is null)
        {
            // The target is not inside this primary's system: coast out of
            // the SOI.
            SetEngineOff(context);
            var soi = vessel.PrimaryBody.SoiRadius;
            var mu = world.EffectiveMu(vessel.PrimaryBody);
            // Null when no SOI crossing lies ahead, for example on a bound orbit whose apoapsis
            // stays inside the SOI.
            var toSoi = SecondsToRadius(vessel, mu, soi);
            if (toSoi is null)
            {
                // Each missing exit counts as a departure; the fourth fails the route and the
                // others go back to planning a departure.
                _departures++;
                if (_departures > MaxDepartures)
                {
                    SetDecision("route-cannot-leave");
                    RouteFailed = true;
                    return;
                }
                // No SOI exit ahead: plan another departure.
                SetDecision("depart-again");
                _crossFrameLeg = false;
                _correctionsUsed = 0;
                Enter(world, TransferLandingPhase.WaitForTransfer);
                return;
            }
            SetDecision("coast-to-soi-exit");
            HoldPrograde(vessel, context);
            if (!TryApplyCruiseWarp(context, toSoi)) CommandWarpIndex(context, 0);
            return;
        }
        // A hyperbolic passage inside a nested SOI ends the cruise: capture here.
        if (vessel.PrimaryBody.Parent is not null && !SameBody(next, vessel.PrimaryBody))
        {
            // On a nested SOI, an unbound passage means the vessel has arrived somewhere worth
            // capturing, so capture begins here.
            var branchOrbit = OrbitSolver.FromStateVector(
                vessel.State.Position, vessel.State.Velocity,
                world.EffectiveMu(vessel.PrimaryBody));
            if (branchOrbit is not null && !branchOrbit.IsElliptic)
            {
                SetDecision("arrived-at-target-planet");
                CommandWarpIndex(context, 0);
                Enter(world, TransferLandingPhase.TargetCapture);
                return;
            }
        }
        var encounter = context.Navigation.Transfer?.Encounter;
        // Without a predicted SOI entry, no correction is planned until the settle time passes;
        // warp runs toward that time.
        if (encounter?.InSoi != true && world.SimTime < _nextCorrectionAt)
        {
            SetDecision("course-correction-settle");
            SetEngineOff(context);
            if (!TryApplyCruiseWarp(context, _nextCorrectionAt - world.SimTime))
                CommandWarpIndex(context, 0);
            return;
        }
        if (encounter?.InSoi != true)
        {
            // Searches for a small burn that brings the predicted miss within a quarter of the
            // next body's SOI radius.
            var plan = PlanCourseCorrection(world, vessel, next, out var correctionEta);
            if (plan == CorrectionPlan.NoBurnNeeded)
            {
                SetDecision("course-correction-settle");
                SetEngineOff(context);
                // Rechecks after a quarter of the time to the encounter, clamped to 120 s–30 days.
                // For example, an encounter 40 days out waits 10 days.
                _nextCorrectionAt = world.SimTime + Math.Clamp((correctionEta - world.EvalTime) * 0.25d, CorrectionSettleSeconds, NoWindowMarginSeconds);
                return;
            }
            if (plan == CorrectionPlan.Unreachable)
            {
                SetDecision("course-correction-unavailable");
                SetEngineOff(context);
                RouteFailed = true;
                return;
            }
            // The count rises before burning, so a fourth correction fails the route.
            if (++_correctionsUsed > MaxCourseCorrections)
            {
                SetDecision("course-correction-unavailable");
                SetEngineOff(context);
                _correctionActive = false;
                RouteFailed = true;
                return;
            }
            FlyCourseCorrection(world, context, vessel);
            return;
        }
        SetDecision("coast-to-target");
        SetEngineOff(context);
        if (!TryApplyCruiseWarp(context, encounter.EncounterTime - world.EvalTime))
        {
            CommandWarpIndex(context, 0);
            HoldPrograde(vessel, context);
        }
    }

    /// <summary>
    /// Cruise warp that reaches multi-year legs. Below ~30 days the normal
    /// cruise table still applies (it protects transfer entry).
    /// </summary>
    private bool TryApplyCruiseWarp(FlightGuidanceContext context, double? seconds)
    {
        // A null ETA compares false and falls through to the config table.
        return seconds > LongCruiseWarpRules[^1].MoreThanSeconds
            ? TryApplyWarpRule(context, seconds, LongCruiseWarpRules)
            : TryApplyWarpRule(context, seconds, _config.CoastToTargetWarpRules);
    }

    private void FlyCourseCorrection(WorldState world, FlightGuidanceContext context, Vessel vessel)
    {
        // The planned delta-v is the authority: cut when it is spent, and do
        // not chase solver heading residuals afterwards.
        CommandWarpIndex(context, 0, force: true);
        // Only the component along the burn direction counts, so sideways errors do not keep the
        // engine running.
        var remaining = (_correctionTargetVelocity - vessel.State.Velocity).Dot(_correctionDirection);
        if (remaining <= CorrectionCutoffMps)
        {
            SetDecision("course-correction-done");
            SetEngineOff(context);
            _correctionActive = false;
            _nextCorrectionAt = world.SimTime + CorrectionSettleSeconds;
            return;
        }
        if (SteerAndBurn(vessel, context, _correctionDirection, remaining))
        {
            SetDecision("course-correction-burn");
            return;
        }
        SetDecision("course-correction-align");
    }

    /// <summary>
    /// Pattern search over a prograde and an outward burn component, starting from zero, to shrink
    /// the predicted miss distance. It stores the burn when one is needed.
    /// </summary>
    private CorrectionPlan PlanCourseCorrection(WorldState world, Vessel vessel, CelestialBody target, out double encounterTime)
    {
        encounterTime = double.PositiveInfinity;
        var parent = vessel.PrimaryBody;
        var mu = world.EffectiveMu(parent);
        var position = vessel.State.Position;
        var velocity = vessel.State.Velocity;
        if (!(mu > 0d) || !(velocity.LengthSquared > 0d)) return CorrectionPlan.Unreachable;
        var prograde = velocity.Normalized();
        var outward = position.Normalized();
        var navTarget = NavTarget.Body(target);
        var now = world.EvalTime;
        var current = OrbitSolver.FromStateVector(position, velocity, mu) is { } here
            ? EncounterSearch.Find(here, navTarget, parent, now)
            : null;
        // The current encounter time, when known, seeds refined searches for each trial burn.
        double? hint = current?.EncounterTime - now;

        // Miss distance for a trial burn along prograde and outward.
        double Miss(double along, double radial, out double when)
        {
            // Tries a refined search near the seed first and falls back to a full search. A trial
            // with no orbit or no encounter scores +∞.
            when = double.PositiveInfinity;
            var candidate = OrbitSolver.FromStateVector(position, velocity + (prograde * along) + (outward * radial), mu);
            if (candidate is null) return double.PositiveInfinity;
            var encounter = (hint is { } seed ? EncounterSearch.Refine(candidate, navTarget, parent, now, seed) : null)
                ?? EncounterSearch.Find(candidate, navTarget, parent, now);
            if (encounter is null) return double.PositiveInfinity;
            when = encounter.EncounterTime;
            return encounter.MinDistance;
        }

        var goodMiss = target.SoiRadius * CorrectionGoodSoiFraction;
        var bestAlong = 0d;
        var bestRadial = 0d;
        var miss = current?.MinDistance ?? double.PositiveInfinity;
        var bestWhen = current?.EncounterTime ?? double.PositiveInfinity;
        // The step starts at 25 m/s, doubles up to 400 m/s after each improvement, and halves
        // after a round without one; the search stops below 0.05 m/s or after 120 rounds.
        var window = 25d;
        for (var i = 0; i < MaxCorrectionIterations && miss > goodMiss; i++)
        {
            var moved = false;
            for (var axis = 0; axis < 4; axis++)
            {
                var candidateAlong = bestAlong + (axis switch
                {
                    0 => window,
                    1 => -window,
                    _ => 0d
                });
                var candidateRadial = bestRadial + (axis switch
                {
                    2 => window,
                    3 => -window,
                    _ => 0d
                });
                // Trial burns above 2,500 m/s total are skipped.
                if (Math.Sqrt(candidateAlong * candidateAlong + candidateRadial * candidateRadial)
                    > CorrectionMaxDeltaVMps) continue;
                var candidateMiss = Miss(candidateAlong, candidateRadial, out var candidateWhen);
                if (candidateMiss < miss)
                {
                    miss = candidateMiss;
                    bestWhen = candidateWhen;
                    bestAlong = candidateAlong;
                    bestRadial = candidateRadial;
                    moved = true;
                }
            }
            if (moved)
            {
                window = Math.Min(window * 2d, 400d);
            }
            else
            {
                if (window < 0.05d) break;
                window *= 0.5d;
            }
        }
        encounterTime = bestWhen;
        // A miss that is still not inside the SOI, including +∞ or NaN, is unreachable.
        if (!(miss < target.SoiRadius)) return CorrectionPlan.Unreachable;
        var deltaV = (prograde * bestAlong) + (outward * bestRadial);
        // If the current miss already met the goal, the loop never ran, so the delta-v is zero and
        // no burn is planned.
        if (!(deltaV.Length > CorrectionCutoffMps)) return CorrectionPlan.NoBurnNeeded;
        _correctionTargetVelocity = velocity + deltaV;
        _correctionDirection = deltaV / deltaV.Length;
        _correctionActive = true;
        return CorrectionPlan.Burn;
    }

    /// <summary>
    /// Arrival on a fast inbound ellipse: burn tangentially to bring the
    /// periapsis down to a low parking altitude before the capture burn.
    /// Stops once the periapsis sits within the band around its target, or
    /// when the remaining burn is under 0.5 m/s.
    /// </summary>
    private bool TryTrimArrival(
        WorldState world,
        FlightGuidanceContext context,
        Vessel vessel,
        OrbitInfo orbit,
        TransferLandingBodyProfile profile)
    {
        // Trims at most once per arrival and never after the capture burn has started.
        if (_arrivalTrimmed || _captureBurnCommitted) return false;
        var body = vessel.PrimaryBody;
        var position = vessel.State.Position;
        var radius = position.Length;
        // These bounds are altitudes from the profile; the trim target is the auto low-orbit
        // altitude clamped between 1.2× the minimum and the larger of 1.5× the minimum or the
        // capture apoapsis.
        var minimumLowOrbitRadius = profile.CapturePeriapsisMinAltitudeMetres;
        var maximumLowOrbitRadius = Math.Max(
            minimumLowOrbitRadius * 1.5d,
            profile.TargetCaptureApoapsisAltMetres);
        var targetAltitude = Math.Clamp(
            AutoLowOrbitAltitude(body),
            minimumLowOrbitRadius * 1.2d,
            maximumLowOrbitRadius);
        var targetRadius = body.Radius + targetAltitude;
        var bandRadius = Math.Max(1_000d * body.SystemScale.LengthFactor, (targetAltitude - minimumLowOrbitRadius) * 0.25d);
        var periapsis = body.Radius + orbit.PeriapsisAlt;
        // The trim only runs while the vessel is at least 4× the target radius out; inside that,
        // or with the periapsis already in band, it is marked done.
        if (radius < targetRadius * 4d || (double.IsFinite(periapsis) && Math.Abs(periapsis - targetRadius) <= bandRadius))
        {
            _arrivalTrimmed = true;
            return false;
        }
        // A null tangential solution also marks the trim done, and capture proceeds without it.
        if (PeriapsisCorrection.TangentialDeltaV(position, vessel.State.Velocity, world.EffectiveMu(body), targetRadius) is not { } tangent)
        {
            _arrivalTrimmed = true;
            SetEngineOff(context);
            return false;
        }
        var remaining = tangent.Length;
        if (remaining <= ArrivalTrimMinRemainingMps)
        {
            _arrivalTrimmed = true;
            SetEngineOff(context);
            return false;
        }
        CommandWarpIndex(context, 0, force: true);
        SetDecision(SteerAndBurn(vessel, context, tangent / remaining, remaining)
            ? "arrival-trim-burn" : "arrival-trim-align");
        return true;
    }

    /// <summary>
    /// A cruise entry on a bound ellipse well inside the SOI goes back through
    /// coast-to-apoapsis and circularisation. A cruise-captured orbit whose
    /// periapsis drops under its minimum is raised the same way, a bounded
    /// number of times.
    /// </summary>
    private bool TryFinishCruiseCapture(WorldState world, FlightGuidanceContext context, Vessel vessel, OrbitInfo orbit, TransferLandingBodyProfile profile)
    {
        // An orbit is treated as an embedded capture when it is bound with its apoapsis radius
        // below half the SOI radius.
        var embeddedCruiseCapture = orbit.IsElliptic
            && vessel.PrimaryBody.Radius + orbit.ApoapsisAlt < vessel.PrimaryBody.SoiRadius * CruiseCaptureSoiFraction;
        // A bound cruise capture at the target that cannot land is already home.
        if (_capturedFromCruise && embeddedCruiseCapture && !_captureBurnCommitted && vessel.PrimaryBody.Id == _config.TargetBodyId
            && !CanLandAfterCruise(world, vessel) && orbit.PeriapsisAlt >= profile.CapturePeriapsisMinAltitudeMetres)
        {
            // A bound cruise orbit at the target that cannot land, with a periapsis above the
            // minimum, needs no capture burn.
            SetDecision("arrived-in-orbit");
            SetEngineOff(context);
            _finishedInOrbit = true;
            return true;
        }
        // An undercut is a cruise capture whose burn has started but whose periapsis has dropped
        // below the minimum.
        var lowOrbitUndercut = _capturedFromCruise
            && _captureBurnCommitted
            && orbit.IsElliptic
            && orbit.PeriapsisAlt < profile.CapturePeriapsisMinAltitudeMetres;
        // Only a fresh cross-frame arrival on an embedded orbit or an undercut goes back through
        // circularisation.
        if (!((_crossFrameLeg && embeddedCruiseCapture) || lowOrbitUndercut)) return false;
        // The seventh undercut gives up: it finishes in orbit at the target, or fails the route at
        // a waypoint.
        if (lowOrbitUndercut && ++_periapsisRaises > MaxPeriapsisRaises)
        {
            SetEngineOff(context);
            if (vessel.PrimaryBody.Id == _config.TargetBodyId)
            {
                SetDecision("arrived-in-orbit");
                _finishedInOrbit = true;
                return true;
            }
            SetDecision("cannot-park-at-planet");
            RouteFailed = true;
            return true;
        }
        SetDecision(lowOrbitUndercut ? "capture-raise-periapsis" : "capture-bound");
        SetEngineOff(context);
        // Going through CoastToApoapsis and Circularize raises the periapsis at apoapsis;
        // _capturedFromCruise keeps cruise warp and capture rules active afterwards.
        _capturedFromCruise = true;
        _crossFrameLeg = false;
        _captureBurnCommitted = false;
        _circularizeBurnCommitted = false;
        _correctionsUsed = 0;
        Enter(world, TransferLandingPhase.CoastToApoapsis);
        return true;
    }

    /// <summary>
    /// Landing after a cruise needs an airless body and enough thrust to beat
    /// the local surface gravity by the minimum thrust-to-weight ratio.
    /// </summary>
    private static bool CanLandAfterCruise(WorldState world, Vessel vessel)
    {
        // Requires an airless body and thrust of at least 2.5× the local weight. For example, 10 t
        // at 1.62 m/s² weighs 16.2 kN, so 40.5 kN is needed.
        var body = vessel.PrimaryBody;
        if (body.Atmosphere is not null && body.AtmosphereTopAltitude > 0d) return false;
        var gravity = VesselFuel.LiveMass(vessel) * world.EffectiveMu(body) / (body.Radius * body.Radius);
        return gravity > 0d && AvailableThrust(vessel) >= gravity * LandingAfterCruiseMinTwr;
    }

    /// <summary>
    /// Time until the orbit reaches the given radius outbound, from r = p/(1 + e cos ν). It returns
    /// null for circular orbits, bound orbits that never get there, or a vessel already past that
    /// anomaly.
    /// </summary>
    private static double? SecondsToRadius(Vessel vessel, double mu, double radius)
    {
        var el = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        if (el is null || !double.IsFinite(radius)) return null;
        var eccentricity = el.Eccentricity;
        var semiLatusRectum = el.SemiLatusRectum;
        if (!(eccentricity > 1e-9d) || !(semiLatusRectum > 0d)) return null;
        if (el.IsElliptic && el.ApoapsisRadius < radius) return null;
        // For example, e = 1.5, p = 20,000 km and r = 60,000 km give cos ν ≈ −0.444, so ν ≈ 116°.
        var cosAnomaly = ((semiLatusRectum / radius) - 1d) / eccentricity;
        if (cosAnomaly < -1d || cosAnomaly > 1d) return null;
        var exitAnomaly = Math.Acos(cosAnomaly);
        var position = vessel.State.Position;
        var anomaly = Angles.WrapPi(Math.Atan2(position.Y, position.X) - el.ArgumentOfPeriapsis);
        // Retrograde orbits flip the anomaly sign so the test and the time search both run in the
        // direction of motion.
        if (!el.Prograde) anomaly = -anomaly;
        if (anomaly > exitAnomaly) return null;
        var targetAnomaly = el.Prograde ? exitAnomaly : -exitAnomaly;
        var seconds = OrbitSolver.TimeForwardFromTheta(el, el.Prograde ? anomaly : -anomaly, targetAnomaly);
        if (!double.IsFinite(seconds) || !(seconds >= 0d)) return null;
        return seconds;
    }

    /// <summary>
    /// Shift both cruise clocks together.
    /// </summary>
    private void ShiftInterplanetaryTimeline(double delta)
    {
        // The 0 sentinel and the NaN sentinel both stay unset.
        if (_nextCorrectionAt != 0d) _nextCorrectionAt += delta;
        if (!double.IsNaN(_noPlanSince)) _noPlanSince += delta;
    }

    /// <summary>Re-arm the transfer window wait after a foreground-clock hold.</summary>
    internal void ShiftHeldClock(double seconds)
    {
        // Moves the phase start and the no-plan clock, so time spent on hold does not count toward
        // the departure wait or the no-window timeout.
        _phaseEnteredAt += seconds;
        if (!double.IsNaN(_noPlanSince)) _noPlanSince += seconds;
    }

    private void ResetInterplanetary()
    {
        _finishedInOrbit = false;
        _periapsisRaises = 0;
        _departures = 0;
        _interplanetaryVoyage = false;
        _noPlanSince = double.NaN;
        _capturedFromCruise = false;
        _nextCorrectionAt = 0d;
        _departureObjective = default;
        _crossFrameLeg = false;
        _correctionActive = false;
        _correctionsUsed = 0;
        _arrivalTrimmed = false;
    }

    /// <summary>
    /// Copies every cruise field, and RouteFailed, so the copy continues the same leg.
    /// </summary>
    private void CopyInterplanetaryTo(TransferLandingGuidance copy)
    {
        // Snapshot must carry the cruise state or a branch cannot continue the
        // execution it was offered.
        copy._departureObjective = _departureObjective;
        copy._crossFrameLeg = _crossFrameLeg;
        copy.RouteFailed = RouteFailed;
        copy._correctionTargetVelocity = _correctionTargetVelocity;
        copy._correctionDirection = _correctionDirection;
        copy._correctionActive = _correctionActive;
        copy._correctionsUsed = _correctionsUsed;
        copy._arrivalTrimmed = _arrivalTrimmed;
        copy._capturedFromCruise = _capturedFromCruise;
        copy._finishedInOrbit = _finishedInOrbit;
        copy._periapsisRaises = _periapsisRaises;
        copy._departures = _departures;
        copy._interplanetaryVoyage = _interplanetaryVoyage;
        copy._noPlanSince = _noPlanSince;
        copy._nextCorrectionAt = _nextCorrectionAt;
    }

    private void ExportInterplanetary(IDictionary<string, double> state)
    {
        // Keys are sparse; absent ones are restored as defaults because the import starts from
        // ResetInterplanetary.
        if (_departureObjective.HasValue)
        {
            state["departureKind"] = (int)_departureObjective.Kind;
            state["departureParameter"] = _departureObjective.Parameter;
        }
        if (_correctionActive)
        {
            state["correctionVx"] = _correctionTargetVelocity.X;
            state["correctionVy"] = _correctionTargetVelocity.Y;
            state["correctionDx"] = _correctionDirection.X;
            state["correctionDy"] = _correctionDirection.Y;
        }
        if (_crossFrameLeg) state["crossFrameLeg"] = 1d;
        if (RouteFailed) state["routeFailed"] = 1d;
        if (_correctionsUsed > 0) state["corrections"] = _correctionsUsed;
        if (_arrivalTrimmed) state["arrivalTrimmed"] = 1d;
        if (_capturedFromCruise) state["capturedFromCruise"] = 1d;
        if (_finishedInOrbit) state["finishedInOrbit"] = 1d;
        if (_periapsisRaises > 0) state["periapsisRaises"] = _periapsisRaises;
        if (_departures > 0) state["departures"] = _departures;
        if (_interplanetaryVoyage) state["interplanetary"] = 1d;
        if (_nextCorrectionAt != 0d) state["nextCorrectionAt"] = _nextCorrectionAt;
    }

    private void ImportInterplanetary(IReadOnlyDictionary<string, double> state)
    {
        // Starts from a clean cruise state so that keys missing from the dictionary cannot leave
        // stale values.
        ResetInterplanetary();
        if (state.TryGetValue("departureKind", out var kind)
            && state.TryGetValue("departureParameter", out var parameter))
        {
            // Unknown kinds give a default objective, which the departure burn treats as absent.
            _departureObjective = (BurnObjectiveKind)(int)kind switch
            {
                BurnObjectiveKind.ApsisRadius => BurnObjective.ApsisRadius(parameter),
                BurnObjectiveKind.HyperbolicExcess => BurnObjective.HyperbolicExcess(parameter),
                _ => default,
            };
        }
        if (state.TryGetValue("correctionVx", out var cvx)
            && state.TryGetValue("correctionVy", out var cvy)
            && state.TryGetValue("correctionDx", out var cdx)
            && state.TryGetValue("correctionDy", out var cdy)
            && double.IsFinite(cvx) && double.IsFinite(cvy)
            && double.IsFinite(cdx) && double.IsFinite(cdy))
        {
            _correctionTargetVelocity = new Vec2D(cvx, cvy);
            _correctionDirection = new Vec2D(cdx, cdy);
            // A correction counts as active only if the stored direction is near unit length.
            _correctionActive = _correctionDirection.LengthSquared > 0.5d;
        }
        if (state.TryGetValue("corrections", out var corrections))
            _correctionsUsed = Math.Clamp((int)corrections, 0, MaxCourseCorrections);
        _arrivalTrimmed = state.TryGetValue("arrivalTrimmed", out var trimmed) && trimmed > 0.5d;
        _crossFrameLeg = state.TryGetValue("crossFrameLeg", out var cross) && cross > 0.5d;
        _capturedFromCruise = state.TryGetValue("capturedFromCruise", out var captured) && captured > 0.5d;
        _finishedInOrbit = state.TryGetValue("finishedInOrbit", out var done) && done > 0.5d;
        if (state.TryGetValue("departures", out var departures)) _departures = Math.Clamp((int)departures, 0, MaxDepartures + 1);
        _interplanetaryVoyage = state.TryGetValue("interplanetary", out var voyage) && voyage > 0.5d;
        if (state.TryGetValue("periapsisRaises", out var raises))
            _periapsisRaises = Math.Clamp((int)raises, 0, MaxPeriapsisRaises + 1);
        _nextCorrectionAt = state.TryGetValue("nextCorrectionAt", out var settleAt) && double.IsFinite(settleAt)
            ? settleAt : 0d;
        RouteFailed = state.TryGetValue("routeFailed", out var failed) && failed > 0.5d;
    }

    private void VisitInterplanetaryCheckpoint(StateCheckpointArchive archive)
    {
        // The objective is always stored as kind and parameter; a default objective comes back as
        // default through the switch.
        var kind = archive.Enumeration(_departureObjective.Kind);
        var parameter = archive.Number(_departureObjective.Parameter);
        if (archive.IsReading)
        {
            _departureObjective = kind switch
            {
                BurnObjectiveKind.ApsisRadius => BurnObjective.ApsisRadius(parameter),
                BurnObjectiveKind.HyperbolicExcess => BurnObjective.HyperbolicExcess(parameter),
                _ => default,
            };
        }
        var correctionX = archive.Number(_correctionTargetVelocity.X);
        var correctionY = archive.Number(_correctionTargetVelocity.Y);
        if (archive.IsReading) _correctionTargetVelocity = new Vec2D(correctionX, correctionY);
        var directionX = archive.Number(_correctionDirection.X);
        var directionY = archive.Number(_correctionDirection.Y);
        if (archive.IsReading) _correctionDirection = new Vec2D(directionX, directionY);
        _correctionActive = archive.Boolean(_correctionActive);
        _correctionsUsed = Math.Clamp(archive.Integer(_correctionsUsed), 0, MaxCourseCorrections + 1);
        _arrivalTrimmed = archive.Boolean(_arrivalTrimmed);
        _crossFrameLeg = archive.Boolean(_crossFrameLeg);
        RouteFailed = archive.Boolean(RouteFailed);
        _nextCorrectionAt = archive.Number(_nextCorrectionAt);
        _capturedFromCruise = archive.Boolean(_capturedFromCruise);
        _finishedInOrbit = archive.Boolean(_finishedInOrbit);
        _periapsisRaises = Math.Clamp(archive.Integer(_periapsisRaises), 0, MaxPeriapsisRaises + 1);
        _departures = Math.Clamp(archive.Integer(_departures), 0, MaxDepartures + 1);
        _interplanetaryVoyage = archive.Boolean(_interplanetaryVoyage);
        // The no-plan clock is not archived; a loaded guidance starts it fresh.
        if (archive.IsReading) _noPlanSince = double.NaN;
    }

    /// <summary>
    /// Per-tick kinematics: AltitudeSeaLevel measures height above the atmosphere reference,
    /// AltitudeSurface height above the terrain minus half the vessel height, and RadialSpeed is
    /// positive outward.
    /// </summary>
    private readonly record struct Telemetry(
        Vec2D Position,
        Vec2D Velocity,
        Vec2D Up,
        double Radius,
        double AltitudeSeaLevel,
        double AltitudeSurface,
        double Speed,
        double RadialSpeed);

    /// <summary>
    /// Orbit summary in altitudes; unbound orbits report an infinite apoapsis altitude and time to
    /// apoapsis.
    /// </summary>
    private readonly record struct OrbitInfo(
        bool IsElliptic,
        double ApoapsisAlt,
        double PeriapsisAlt,
        double PeriapsisSpeed,
        double TimeToApoapsis,
        double TimeToPeriapsis,
        double Period)
    {
        public static OrbitInfo Empty => new(
            false,
            double.NegativeInfinity,
            double.NegativeInfinity,
            double.PositiveInfinity,
            double.PositiveInfinity,
            double.PositiveInfinity,
            double.PositiveInfinity);
    }

    private readonly record struct PoweredLandingCommand(Vec2D Nose, double Throttle);

    private enum CorrectionPlan
    {
        Burn,
        NoBurnNeeded,
        Unreachable,
    }

    /// <summary>
    /// Enum order is flight order: ProgressItems compares phases with &lt;, ImportState clamps
    /// integers to 0..Landed, and PhaseOrdinal exposes the value.
    /// </summary>
    private enum TransferLandingPhase
    {
        Ascent,
        CoastToApoapsis,
        Circularize,
        WaitForTransfer,
        TransferBurn,
        CoastToTarget,
        TargetCapture,
        PoweredDescent,
        Landed,
    }
}
