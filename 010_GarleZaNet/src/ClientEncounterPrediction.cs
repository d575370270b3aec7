/*
 * Runs a local copy of the group of crafts the host simulates, so that the client can draw them
 * where they are now instead of where the last host baseline had them. Each frame, Tick rebuilds
 * the copy from the newest baseline when needed, then replays the ticks the host already has
 * inputs for, then steps ahead on wall time, all within a timed work budget. Present then writes
 * the predicted poses onto the live drawn world. ObserveBaseline checks each host baseline against
 * the recorded pose history and either keeps the copy or marks it for a rebuild, and Present eases
 * out the jump that a rebuild leaves on screen. Predicted shape changes, new crafts, flags and
 * docks are drawn provisionally until the host confirms them or a timeout passes. Frames that run
 * over budget for long enough stand prediction down and reset it.
 */
using System.Text;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;

namespace GarleZa.Net;

/// <summary>
/// A client game's own clock ahead of the host's.
///
/// Host baselines arrive lagged.  This caller keeps a deep copy of the group the host simulates and
/// steps it forward with the pilot's inputs and the commands other pilots forwarded, so the crafts it
/// draws read where they are now rather than where they were when the baseline was taken.  Each new
/// baseline either agrees with the copy or rebuilds it, and the difference that leaves on screen is
/// eased out rather than snapped.
/// </summary>
internal sealed class ClientEncounterPrediction
{
    public ClientEncounterPrediction()
    {
    }
    /// <summary>
    /// Source of elapsed work time in seconds for the frame budget. While it is null,
    /// FrameWorkSpent reports false, Suspended reads false and no overload is ever recorded.
    /// </summary>
    internal Func<double>? WorkClock { get; set; }
    /// <summary>
    /// True for one second of wall time after the last frame that ran out of budget. _sinceCut
    /// starts at positive infinity, so a fresh instance is not under pressure.
    /// </summary>
    private bool UnderBudgetPressure => _sinceCut < PressureSeconds;
    internal int SuspensionCount { get; private set; }
    internal long BudgetCutFrames { get; private set; }
    /// <summary>
    /// Reads the work clock on each access, so it turns false by itself once the suspension window
    /// passes. Without a work clock it is false.
    /// </summary>
    internal bool Suspended
    {
        get
        {
            var clock = WorkClock;
            return clock is not null && clock() < _suspendedUntil;
        }
    }
    /// <summary>
    /// Forgets the overload record: any suspension is lifted and the next one starts again at the
    /// first step of the doubling.
    /// </summary>
    internal void ForgetOverload()
    {
        _cutFor = 0;
        // Infinity keeps UnderBudgetPressure false until a frame is cut again.
        _sinceCut = double.PositiveInfinity;
        _keptUpFor = 0;
        _suspension = 0;
        _suspendedUntil = double.NegativeInfinity;
        _standingDown = false;
    }
    private void BeginFrameWork(double rate = 1)
    {
        // The budget grows with the warp rate, clamped to between 1x and 4x. For example, rate 2
        // gives 16 ms, and rate 10 gives the 4x cap of 32 ms.
        _frameBudget = FrameWorkBudgetSeconds * Math.Clamp(rate, 1, MaximumWarpBudgetScale);
        _frameStarted = WorkClock?.Invoke() ?? 0;
        _frameCut = false;
        // Remembered so that the overload report can say how many ticks the cut frame managed.
        _frameFirstStep = StepCount;
        // The resume note is only written once an active prediction runs again after a stand-down.
        if (!_standingDown || !Active)
        {
            return;
        }
        _standingDown = false;
        ReportDebug($"PREDICTION resumed group={_predictionGroup.Count}");
    }
    /// <summary>
    /// Marks the frame as cut the first time the budget is used up, and EndFrameWork reads that
    /// mark.
    /// </summary>
    private bool FrameWorkSpent()
    {
        var clock = WorkClock;
        if (clock is null || clock() - _frameStarted < _frameBudget)
        {
            return false;
        }
        _frameCut = true;
        return true;
    }
    /// <summary>
    /// Only a run of cut frames with no uncut frame between them counts toward an overload, because
    /// an uncut frame zeroes _cutFor. Five seconds of uncut frames also forget the suspension
    /// length, so the next stand-down starts the doubling again.
    /// </summary>
    private void EndFrameWork(double wallDt)
    {
        if (!_frameCut)
        {
            _sinceCut += wallDt;
            _cutFor = 0;
            _keptUpFor += wallDt;
            if (_keptUpFor >= RecoveredSeconds)
            {
                _suspension = 0;
            }
            return;
        }
        BudgetCutFrames++;
        _sinceCut = 0;
        _keptUpFor = 0;
        // Wall time spent in consecutive cut frames. Once it reaches 0.75 s, prediction stands
        // down.
        _cutFor += wallDt;
        if (_cutFor < OverloadSeconds)
        {
            return;
        }
        _cutFor = 0;
        // The suspension doubles on each stand-down until it reaches the cap: 2 s, then 4 s, then
        // 8 s, then 8 s again.
        _suspension = _suspension <= 0 ? FirstSuspensionSeconds : Math.Min(_suspension * 2, MaximumSuspensionSeconds);
        // _frameCut is only set by FrameWorkSpent after it has read a non-null clock, so WorkClock
        // is set here.
        var now = WorkClock!();
        _suspendedUntil = now + _suspension;
        SuspensionCount++;
        _standingDown = true;
        ReportDebug(
            $"PREDICTION stood down for {_suspension:0.#} s: over budget for {OverloadSeconds:0.##} s, " +
            $"last frame ran {StepCount - _frameFirstStep} ticks in {(now - _frameStarted) * 1000:0.0} ms " +
            $"group={_predictionGroup.Count}");
        // Reset drops the copy and every provisional drawing it had placed in the live world.
        Reset();
    }
    /// <summary>
    /// While the pilot's own commands still wait for the host, provisional drawings may stay up for
    /// as long as 30 s. Otherwise the wait is three round trips, with 2 s as the least. For
    /// example, a round trip of 0.9 s gives 2.7 s, and one of 0.4 s gives 2 s.
    /// </summary>
    private double ProvisionalTimeout => _commands.Count > 0
        ? ProvisionalPendingCapSeconds
        : Math.Max(ProvisionalTimeoutSeconds, ProvisionalRoundTrips * RoundTripSeconds);
    /// <summary>
    /// Under budget pressure, and within 0.1 s of the last rebuild, a baseline where only other
    /// crafts disagree is noted as stale instead of rebuilding at once.
    /// </summary>
    private bool CoalescesOthers => UnderBudgetPressure && _sinceRebuild < ForwardedRebuildSeconds;
    /// <summary>
    /// The last pose drawn for each predicted craft, keyed by vessel id. It feeds pop tracking, the
    /// carried pose of docks and boarding, and the corrections after a rebuild.
    /// </summary>
    private readonly Dictionary<string, PresentedState> _presented = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PresentedState> _standInShown = new(StringComparer.Ordinal);
    private readonly List<string> _presentedScratch = [];
    /// <summary>
    /// The on-screen offset of each craft that still has to ease out. It is added to the predicted
    /// pose when drawing.
    /// </summary>
    private readonly Dictionary<string, Correction> _corrections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PoseHistory> _history = new(StringComparer.Ordinal);
    /// <summary>
    /// The on-screen pose captured at a rebuild. On the next Present it becomes a correction
    /// against the new copy's pose for the same moment.
    /// </summary>
    private readonly Dictionary<string, PresentedState> _pendingShown = new(StringComparer.Ordinal);
    /// <summary>
    /// The pilot's published input frames that the host has not yet acknowledged, kept in rising
    /// sequence order. It holds at most 120 frames, and the oldest is dropped first.
    /// </summary>
    private readonly List<PilotInputFrame> _inputs = new(MaximumInputHistory);
    /// <summary>
    /// The pilot's own commands that the host has not yet reported done, kept in rising id order,
    /// with at most 32.
    /// </summary>
    private readonly List<PredictedCommand> _commands = new(MaximumForwardedCommands);
    /// <summary>
    /// The non-remote crafts of the copy, which are the ones this class predicts and draws.
    /// </summary>
    private readonly HashSet<string> _predictionGroup = new(StringComparer.Ordinal);
    /// <summary>
    /// Every craft id in the copy at the last rebuild, remote ones included. Any other craft in the
    /// copy was made by the prediction itself, for example by a split.
    /// </summary>
    private readonly HashSet<string> _snapshotVessels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _provisional = new(StringComparer.Ordinal);
    private readonly List<string> _provisionalScratch = [];
    private readonly HashSet<string> _settledPredictions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PlantedFlag> _provisionalFlags = new(StringComparer.Ordinal);
    private readonly HashSet<string> _settledFlags = new(StringComparer.Ordinal);
    private readonly List<string> _flagScratch = [];
    /// <summary>
    /// Docks the copy has made, keyed by the guest craft id.
    /// </summary>
    private readonly Dictionary<string, PredictedDock> _docks = new(StringComparer.Ordinal);
    private readonly List<string> _dockScratch = [];
    private double _frameStarted;
    private double _frameBudget = FrameWorkBudgetSeconds;
    private readonly HashSet<string> _baselineIds = new(StringComparer.Ordinal);
    private bool _frameCut;
    private double _cutFor;
    private double _keptUpFor;
    private double _suspension;
    private long _frameFirstStep;
    private bool _standingDown;
    /// <summary>
    /// The warp rate rounded up, with 1 as the least. It scales the replay caps, the presentation
    /// lead and the on-foot buffers.
    /// </summary>
    private int _rateScale = 1;
    private readonly Dictionary<ForwardedBinding, ForwardedPilot> _forwarded = new();
    private readonly List<ForwardedBinding> _forwardedScratch = [];
    /// <summary>
    /// The joint angles as last drawn, per craft and per joint key, so that GlideJoints can move
    /// them at a bounded rate.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> _drawnJoints = new(StringComparer.Ordinal);
    private readonly List<string> _staleKeys = [];
    private readonly VesselStatePresentationCopy.CopyScratch _copyScratch = new();
    /// <summary>
    /// Host poses of other pilots' suits, keyed by the suit's vessel id.
    /// </summary>
    private readonly Dictionary<string, HostPoses> _onFoot = new(StringComparer.Ordinal);
    /// <summary>
    /// Crafts drawn from host on-foot poses instead of from the copy.
    /// </summary>
    private readonly HashSet<string> _drawnOnFoot = new(StringComparer.Ordinal);
    /// <summary>
    /// A smoothed lag of host baselines behind the live clock. It is NaN until the first suit pose
    /// is recorded.
    /// </summary>
    private double _onFootLag = double.NaN;
    private double _onFootClock = double.NaN;
    /// <summary>
    /// The live sim time at the last on-foot clock advance. It gives the elapsed time for the next
    /// advance.
    /// </summary>
    private double _onFootClockLive = double.NaN;
    private const double TickSeconds = 1.0 / 60.0;
    internal const double FrameWorkBudgetSeconds = 0.008;
    internal const double OverloadSeconds = 0.75;
    internal const double FirstSuspensionSeconds = 2.0;
    internal const double MaximumSuspensionSeconds = 8.0;
    private const double RecoveredSeconds = 5.0;
    private const double PressureSeconds = 1.0;
    private const double MaximumWarpBudgetScale = 4.0;
    private const int MaximumStepsPerFrame = 4;
    /// <summary>
    /// At most 48 replay ticks per frame at rate 1.
    /// </summary>
    private const int MaximumReplayStepsPerFrame = MaximumStepsPerFrame * 12;
    private const double AgreementPositionMetres = 0.05;
    private const double AgreementVelocityMetresPerSecond = 0.02;
    private const double AgreementAngleRadians = 0.002;
    private const double ForcedRebuildSeconds = 1.0;
    private const int MaximumInputHistory = 120;
    private const double SmallCorrectionMetres = 0.25;
    private const double LargeCorrectionMetres = 1.0;
    private const double SmallCorrectionRadians = 0.01;
    private const double LargeCorrectionRadians = 0.05;
    private const double OwnSmallCorrectionSeconds = 0.15;
    private const double OwnLargeCorrectionSeconds = 0.10;
    private const double OtherSmallCorrectionSeconds = 0.35;
    private const double OtherLargeCorrectionSeconds = 0.20;
    private double _accumulator;
    internal const string ProvisionalIdPrefix = "~local:";
    private const double ProvisionalTimeoutSeconds = 2;
    private const double ProvisionalRoundTrips = 3;
    internal double RoundTripSeconds;
    private const double ProvisionalPendingCapSeconds = 30.0;
    private double _flagAge;
    private const double SameFlagRadians = 1e-6;
    private bool _awaitingRemoval;
    private double _removalAge;
    /// <summary>
    /// A correction larger than 40 m is not eased, and the craft snaps to the predicted pose.
    /// </summary>
    private const double MaximumSmoothedCorrectionMetres = 40;
    /// <summary>
    /// A drawn craft hidden because the copy no longer holds it. Unhide shows it again.
    /// </summary>
    private GarleZa.Core.Sim.Vessel? _hiddenVessel;
    private double _suspendedUntil = double.NegativeInfinity;
    private double _sinceCut = double.PositiveInfinity;
    private const double RemoteCorrectionReportMetres = 0.5;
    private const double PopWindowSeconds = 0.1;
    private const double PopMetres = 0.5;
    /// <summary>
    /// The live world that dock changes were drawn into, so that they can be undone there later.
    /// </summary>
    private WorldState? _dockWorld;
    private WorldState? _provisionalWorld;
    /// <summary>
    /// The drawn shape that the last rebuild started from. A drawn shape that is any other instance
    /// is not treated as awaiting the prediction.
    /// </summary>
    private GridBlueprint? _rebuiltBlueprint;
    /// <summary>
    /// The predicted shape drawn for the pilot's craft while the host has not yet confirmed it.
    /// </summary>
    private GridBlueprint? _awaitingBlueprint;
    /// <summary>
    /// The host's shape and stages as drawn before the predicted shape replaced them, kept so that
    /// they can be put back.
    /// </summary>
    private GridBlueprint? _confirmedBlueprint;
    private List<StageSpec>? _confirmedStages;
    private const double PresentedFrameGapSeconds = 0.5;
    private const double MaximumPresentationLeadSeconds = 1;
    internal const double MaximumReplayLeadSeconds = 2;
    private double _provisionalAge;
    private EncounterSimulator? _encounter;
    /// <summary>
    /// Handed to every copy made by a rebuild.
    /// </summary>
    internal Func<Vessel, EncounterPilot, bool>? RiderPolicy;
    internal Func<Vessel, Vessel, bool>? JoinPolicy;
    internal Func<Vessel, IReadOnlyList<string>>? CommOwners;
    internal WorldState? CommPathWorld;
    internal Func<string, bool>? DrawnByPlayback { get; set; }
    private EncounterPilot? _pilot;
    internal Action<string>? DebugSink { get; set; }
    /// <summary>
    /// Both the static sink and the per-instance sink receive every line.
    /// </summary>
    private void ReportDebug(string text)
    {
        CorrectionDebug?.Invoke(text);
        DebugSink?.Invoke(text);
    }
    private string? _vesselId;
    /// <summary>
    /// The next tick the copy will step. A rebuild sets it to the baseline's tick.
    /// </summary>
    private ulong _simulatedInputTick;
    /// <summary>
    /// The highest host tick seen from either Tick or a baseline. It only grows until a rebind or
    /// reset.
    /// </summary>
    private ulong _authoritativeTick;
    /// <summary>
    /// The highest own command id the host has reported done. QueueAction ignores any id at or
    /// below it.
    /// </summary>
    private ulong _completedCommand;
    private ulong _appliedThrottleSequence;
    /// <summary>
    /// A throttle to put back after a rebuild, once an input newer than the baseline arrives. NaN
    /// means none.
    /// </summary>
    private double _resumeThrottle = double.NaN;
    /// <summary>
    /// When set, the next Tick rebuilds, unless the pilot's own craft is waiting on the host for a
    /// shape or a removal.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// The index in _commands of the first command not yet fed into the copy.
    /// </summary>
    private int _nextCommand;
    private const double ForwardedRebuildSeconds = 0.1;
    /// <summary>
    /// Forwarded data arrived for a tick already simulated, or only other crafts disagreed. A
    /// rebuild follows once coalescing ends.
    /// </summary>
    private bool _forwardedStale;
    /// <summary>
    /// Forces the next baseline to rebuild, even one too old to replay or one that agrees.
    /// </summary>
    private bool _structureChanged;
    private double _sinceRebuild;
    internal void MarkStructureChange()
    {
        _dirty = true;
        _structureChanged = true;
    }
    internal static Action<string>? CorrectionDebug;
    private const double CorrectionLogMetres = 0.05;
    private EncounterSimulator? _baseline;
    private GroupFrameProgress _baselineProgress;
    internal bool Presents(string vesselId)
        => _encounter is not null && _predictionGroup.Contains(vesselId);
    /// <summary>
    /// True when the copy holds this craft on the same body as drawn but with a different shape,
    /// meaning the drawn craft still waits for the host to match the prediction. Ghosts and crafts
    /// outside the group give false.
    /// </summary>
    internal bool AwaitsShape(Vessel vessel)
    {
        if (vessel.Ghost || !Presents(vessel.Id))
        {
            return false;
        }
        var predicted = _encounter!.State.ById(vessel.Id);
        return predicted is not null && predicted.PrimaryBody.Id == vessel.PrimaryBody.Id
            ? !SameShape(predicted, vessel)
            : false;
    }
    /// <summary>
    /// True when the copy's pilot now has control of a craft other than the one predicted.
    /// </summary>
    internal bool PilotMovedTo(string vesselId)
        => _encounter is not null
            && vesselId is not null
            && _pilot?.VesselId == vesselId
            && _pilot.HasControl
            && vesselId != _vesselId;
    internal string? PilotVesselId => _encounter is null ? null : _pilot?.VesselId;
    internal static bool IsProvisional(string vesselId)
        => vesselId.StartsWith(ProvisionalIdPrefix, StringComparison.Ordinal);
    internal Vessel? StandInFor(WorldState world, Vessel confirmed)
    {
        if (_provisional.Count == 0 || confirmed.Blueprint is not { } parts)
        {
            return null;
        }
        foreach (var (_, standInId) in _provisional)
        {
            if (world.ById(standInId) is { Blueprint: { } blueprint } standIn
                && SameParts(blueprint, parts))
            {
                return standIn;
            }
        }
        return null;
    }
    internal void ConfirmVessel(WorldState world, Vessel confirmed)
    {
        // A dock hosted by this craft counts as confirmed once the host's shape holds the guest's
        // port.
        foreach (var dock in _docks.Values)
        {
            if (dock.HostId == confirmed.Id)
            {
                dock.Confirmed = confirmed.Blueprint?.ByInstanceId(dock.GuestPortId) is not null;
            }
        }
        if (_provisional.Count == 0 || confirmed.Blueprint is not { } parts)
        {
            return;
        }
        // Matches are collected first, because the loop below removes entries from _provisional.
        _provisionalScratch.Clear();
        foreach (var (predictedId, standInId) in _provisional)
        {
            if (world.ById(standInId) is { Blueprint: { } blueprint }
                && SameParts(blueprint, parts))
            {
                _provisionalScratch.Add(predictedId);
            }
        }
        foreach (var predictedId in _provisionalScratch)
        {
            if (world.ById(_provisional[predictedId]) is { } standIn)
            {
                // The confirmed craft takes over where its stand-in was drawn.
                if (ReferenceEquals(standIn.PrimaryBody, confirmed.PrimaryBody) && !confirmed.Ghost)
                {
                    confirmed.State.PrecisePosition = standIn.State.PrecisePosition;
                    confirmed.State.Velocity = standIn.State.Velocity;
                    confirmed.State.Angle = standIn.State.Angle;
                    confirmed.State.AngularVelocity = standIn.State.AngularVelocity;
                }
                world.RemoveVessel(standIn);
            }
            _provisional.Remove(predictedId);
            _settledPredictions.Add(predictedId);
            if (predictedId == confirmed.Id
                && _pilot?.VesselId == predictedId
                && _encounter?.State.ById(predictedId) is { Remote: false })
            {
                _predictionGroup.Add(predictedId);
                if (_standInShown.TryGetValue(predictedId, out var shown))
                {
                    _presented[predictedId] = shown;
                }
            }
            _standInShown.Remove(predictedId);
        }
    }
    /// <summary>
    /// Matches on part count and on each part instance id of left being found in right. Types and
    /// placement are not compared. Two empty blueprints match.
    /// </summary>
    internal static bool SameParts(GridBlueprint left, GridBlueprint right)
    {
        if (left.Parts.Count != right.Parts.Count)
        {
            return false;
        }
        for (var index = 0; index < left.Parts.Count; index++)
        {
            if (right.ByInstanceId(left.Parts[index].InstanceId) is null)
            {
                return false;
            }
        }
        return true;
    }
    private void RemoveProvisional()
    {
        if (_provisionalWorld is { } world)
        {
            foreach (var standInId in _provisional.Values)
            {
                if (world.ById(standInId) is { } standIn)
                {
                    world.RemoveVessel(standIn);
                }
            }
        }
        foreach (var predictedId in _provisional.Keys)
        {
            _settledPredictions.Add(predictedId);
        }
        _provisional.Clear();
        _standInShown.Clear();
        _provisionalWorld = null;
    }
    private void Unhide()
    {
        // A craft hidden as the guest of a confirmed dock stays hidden, because the host now draws
        // it inside the host craft.
        if (_hiddenVessel is not null
            && (!_docks.TryGetValue(_hiddenVessel.Id, out var dock) || !dock.Confirmed))
        {
            _hiddenVessel.PresentationHidden = false;
        }
        _hiddenVessel = null;
        _boardedId = null;
    }
    private void RemoveDocks()
    {
        _dockScratch.Clear();
        // The keys are copied first, because DropDock removes entries from _docks.
        _dockScratch.AddRange(_docks.Keys);
        foreach (var guestId in _dockScratch)
        {
            DropDock(_dockWorld, guestId);
        }
        _docks.Clear();
        _dockWorld = null;
    }
    private void RemoveProvisionalFlags()
    {
        if (_provisionalWorld is { } world)
        {
            foreach (var stand in _provisionalFlags.Values)
            {
                world.PlantedFlags.Remove(stand);
            }
        }
        foreach (var id in _provisionalFlags.Keys)
        {
            _settledFlags.Add(id);
        }
        _provisionalFlags.Clear();
    }
    internal void RestoreProvisionalFlags(WorldState live)
    {
        foreach (var stand in _provisionalFlags.Values)
        {
            if (!live.PlantedFlags.Contains(stand))
            {
                live.PlantedFlags.Add(stand);
            }
        }
    }
    private static bool FlagShown(WorldState live, PlantedFlag flag)
    {
        for (var index = 0; index < live.PlantedFlags.Count; index++)
        {
            var shown = live.PlantedFlags[index];
            if (!IsProvisional(shown.Id)
                && shown.BodyId == flag.BodyId
                && Math.Abs(Angles.WrapPi(shown.SurfaceAngle - flag.SurfaceAngle)) < SameFlagRadians)
            {
                return true;
            }
        }
        return false;
    }
    private void RevertPredictedShape(WorldState live)
    {
        // The host's shape is put back only while the drawn craft still shows the very instance
        // that was awaited.
        if (_vesselId is not null
            && live.ById(_vesselId) is { } drawn
            && _confirmedBlueprint is not null
            && _awaitingBlueprint is not null
            && ReferenceEquals(drawn.Blueprint, _awaitingBlueprint))
        {
            RedrawShape(live, drawn, _confirmedBlueprint);
            if (_confirmedStages is not null)
            {
                drawn.Stages.Clear();
                drawn.Stages.AddRange(_confirmedStages);
            }
        }
        _awaitingBlueprint = null;
        _confirmedBlueprint = null;
        _confirmedStages = null;
        RemoveProvisional();
        _dirty = true;
    }
    private bool _staleGroupReported;
    private bool _continuing;
    /// <summary>
    /// Set by a rebuild: the first frame after it may replay the whole gap up to the live clock.
    /// </summary>
    private bool _replayCatchUp;
    private const double MaximumContinuationGapSeconds = 1;
    private SpawnSafeZones? _safeZones;
    /// <summary>
    /// Receives the first fault of the session for the process log; later faults only reach the
    /// debug overlay.
    /// </summary>
    internal static Action<string, string>? FaultLog;
    private bool _faultLogged;
    /// <summary>Span over which the recent acceleration is read from the pose history.</summary>
    private const double AccelerationWindowSeconds = 0.1;
    private const int MaximumForwardedBindings = 34;
    private const int MaximumForwardedStates = 8 * 8;
    private const int MaximumForwardedCommands = 32;
    private string? _boardedId;
    private Vec2D _boardedOffset;
    private const double JointGlideMinimumRate = 1;
    private const double JointGlideRateFactor = 2;
    private const double JointGlideSnapGap = 0.001;
    private const double OnFootBufferSeconds = 0.1;
    private const double OnFootMaximumSpeedMetresPerSecond = 5;
    private const double OnFootMaximumClearanceMetres = 5;
    private const double OnFootLagSettle = 0.05;
    private const double OnFootCatchUpRate = 0.1;
    private const double OnFootFallBackRate = 0.5;
    private const double OnFootResyncSeconds = 0.5;
    private const double OnFootStaleSeconds = 1;
    internal int ForwardedBindingCount => _forwarded.Count;
    /// <summary>
    /// Looks for a forwarded binding with this pilot and craft by scanning all bindings.
    /// </summary>
    internal bool HoldsForwarded(string pilotId, string vesselId)
    {
        foreach (var binding in _forwarded.Keys)
        {
            if (binding.PilotId == pilotId && binding.VesselId == vesselId)
            {
                return true;
            }
        }

        return false;
    }
    internal long ForwardedObserved { get; private set; }
    internal long ForwardedApplied { get; private set; }
    internal int StaleGroupsKept { get; private set; }
    internal bool HasBaseline => _baseline is not null;
    internal ulong BaselineTick => _baseline?.Tick ?? 0;
    internal bool Active => _encounter is not null && _pilot is not null;
    internal ulong PredictedTick => _encounter?.Tick ?? 0;
    internal Vessel? PredictedVessel(string vesselId) => _encounter?.State.ById(vesselId);
    internal double? PredictedSimTime => _encounter?.State.SimTime;
    internal ulong? NextTick => _encounter is null || _pilot is null ? null : _simulatedInputTick;
    internal bool Settled =>
        _awaitingBlueprint is null
        && !_awaitingRemoval
        && _provisional.Count == 0
        && _docks.Count == 0
        && _provisionalFlags.Count == 0
        && _commands.Count == 0;
    /// <summary>
    /// Only answers for the craft being predicted. The pilot's own automation comes first, and the
    /// craft's autopilot is the fallback.
    /// </summary>
    internal bool TryPredictedAutomation(string vesselId, out IFlightAutomation? automation)
    {
        automation = null;
        if (_encounter is null || _pilot is null || _vesselId != vesselId
            || _encounter.State.ById(vesselId) is not { } vessel)
        {
            return false;
        }
        automation = _pilot.Automation ?? vessel.Autopilot;
        return true;
    }
    internal string DebugState
        => new StringBuilder()
            .Append("sim=").Append(_simulatedInputTick)
            .Append(" auth=").Append(_authoritativeTick)
            .Append(" cmds=").Append(_commands.Count)
            .Append(" next=").Append(_nextCommand)
            .Append(" ")
            .Append("first=").Append(_commands.Count > 0 ? _commands[0].Tick : 0)
            .Append(" awaiting=").Append(_awaitingBlueprint is not null)
            .Append(" dirty=").Append(_dirty)
            .Append(" ")
            .Append("base=").Append(_baseline?.Tick ?? 0)
            .Append(" bp=").Append(_baselineProgress.InputSequence)
            .Append('/').Append(_baselineProgress.ThrottleSequence)
            .Append('/').Append(_baselineProgress.CompletedCommand)
            .Append(" ")
            .Append("cmdIds=").Append(_commands.Count > 0 ? $"{_commands[0].Id}..{_commands[^1].Id}" : "-")
            .ToString();
    /// <summary>
    /// Crafts — not pilots — the prediction holds its own copy of, which is what the text line counts.
    /// </summary>
    internal int PredictedVesselCount => _encounter is null ? 0 : _predictionGroup.Count;
    internal bool TryCorrection(string vesselId, out Correction correction)
        => _corrections.TryGetValue(vesselId, out correction);
    internal int RebuildCount { get; private set; }
    internal long StepCount { get; private set; }
    /// <summary>
    /// Ignores a null frame, a frame the baseline already covers, and a frame not newer than the
    /// last one kept. At 120 frames the oldest is dropped before adding.
    /// </summary>
    private void RecordInput(PilotInputFrame? frame)
    {
        if (frame is null
            || frame.Value.Sequence <= _baselineProgress.InputSequence
            || _inputs.Count > 0 && frame.Value.Sequence <= _inputs[^1].Sequence)
        {
            return;
        }
        if (_inputs.Count == MaximumInputHistory)
        {
            _inputs.RemoveAt(0);
        }
        _inputs.Add(frame.Value);
    }
    /// <summary>
    /// Returns the last frame whose tick is at or before the given tick. For example, with frames
    /// at ticks 10, 12 and 15, tick 13 gives the tick 12 frame and tick 9 gives null. The early
    /// break relies on the frames being stored in tick order as well as in sequence order.
    /// </summary>
    private PilotInputFrame? InputForTick(ulong tick)
    {
        PilotInputFrame? result = null;
        for (var index = 0; index < _inputs.Count; index++)
        {
            if (_inputs[index].Tick > tick)
            {
                break;
            }
            result = _inputs[index];
        }
        return result;
    }
    internal void FollowPilot(string vesselId, WorldState live)
    {
        // Already following this craft with a live copy, so nothing changes.
        if (_vesselId == vesselId && _encounter is not null)
        {
            return;
        }
        // Following needs the copy's pilot to fly this craft as a non-remote member. Otherwise
        // everything is dropped and the next Tick rebuilds.
        if (_encounter is null || _pilot is null
            || _pilot.VesselId != vesselId
            || _encounter.State.ById(vesselId) is not { Remote: false } predicted)
        {
            Reset();
            return;
        }

        _awaitingBlueprint = null;
        _confirmedBlueprint = null;
        _confirmedStages = null;
        _vesselId = vesselId;
        // A craft new to the group has its drawn pose captured, so the first predicted draw eases
        // in from it. A PopStart of negative infinity keeps it outside any pop window.
        if (!_predictionGroup.Contains(vesselId)
            && live.ById(vesselId) is { Ghost: false } drawn)
        {
            _pendingShown[vesselId] = new PresentedState(
                drawn.PrimaryBody.Id,
                drawn.State.PrecisePosition,
                drawn.State.Angle,
                live.SimTime,
                PopStart: double.NegativeInfinity);
        }
        _predictionGroup.Add(vesselId);
        _snapshotVessels.Add(vesselId);
        // The predicted blueprint becomes the reference for later shape checks.
        _rebuiltBlueprint = predicted.Blueprint;
    }
    /// <summary>
    /// Switches what is predicted to the craft the pilot now steers in the copy.  Anything else —
    /// a craft the copy does not let this pilot fly — falls back to rediscovery.
    /// </summary>
    internal void Retarget(string vesselId)
    {
        if (_encounter is null || _pilot is null
            || _pilot.VesselId != vesselId
            || _encounter.State.ById(vesselId) is not { Remote: false })
        {
            Reset();
            return;
        }
        // Rebind drops the old baseline state before the new craft is taken on.
        Rebind();
        _vesselId = vesselId;
        _predictionGroup.Add(vesselId);
        _snapshotVessels.Add(vesselId);
        _rebuiltBlueprint = _encounter.State.ById(vesselId)!.Blueprint;
    }
    /// <summary>
    /// Drops what tied the copy to the host's earlier frames — the baseline, the queued inputs and
    /// commands, the forwarded intents — while the copy itself keeps running until a new baseline
    /// arrives.
    /// </summary>
    internal void Rebind()
    {
        if (_encounter is null)
        {
            Reset();
            return;
        }
        _baseline = null;
        _baselineProgress = default;
        _resumeThrottle = double.NaN;
        // The copy runs on by itself until a baseline can be compared with it again.
        _continuing = true;
        // Suit poses belong to the old baseline's clock.
        ForgetOnFootPoses();
        _dirty = true;
        _inputs.Clear();
        _commands.Clear();
        _forwarded.Clear();
        _completedCommand = 0;
        _authoritativeTick = 0;
    }
    /// <summary>
    /// Tears down every provisional drawing first, while the worlds they went into are still known,
    /// and then forgets the copy and all its queues.
    /// </summary>
    internal void Reset()
    {
        RemoveProvisional();
        RemoveProvisionalFlags();
        RemoveDocks();
        _settledPredictions.Clear();
        _settledFlags.Clear();
        Unhide();
        _awaitingRemoval = false;
        _awaitingBlueprint = null;
        _confirmedBlueprint = null;
        _confirmedStages = null;
        _rebuiltBlueprint = null;
        // Stops the planner's background work before the pilot reference is dropped.
        _pilot?.Planner.StopBackgroundWork();
        _encounter = null;
        _pilot = null;
        _vesselId = null;
        _simulatedInputTick = 0;
        _accumulator = 0;
        _authoritativeTick = 0;
        _completedCommand = 0;
        _baseline = null;
        _baselineProgress = default;
        _safeZones = null;
        _continuing = false;
        _appliedThrottleSequence = 0;
        _resumeThrottle = double.NaN;
        _nextCommand = 0;
        _dirty = true;
        _forwardedStale = false;
        _presented.Clear();
        _pendingShown.Clear();
        _history.Clear();
        _drawnJoints.Clear();
        _corrections.Clear();
        ForgetOnFootPoses();
        _drawnOnFoot.Clear();
        _inputs.Clear();
        _commands.Clear();
        _forwarded.Clear();
        _predictionGroup.Clear();
        _snapshotVessels.Clear();
    }
    /// <summary>
    /// Ignores id 0, invalid actions, ids the host has finished, and ids not newer than the last
    /// one queued. At 32 commands the oldest is dropped.
    /// </summary>
    internal void QueueAction(ulong tick, ulong id, PilotAction action)
    {
        if (id == 0 || !action.IsValid || id <= _completedCommand)
        {
            return;
        }
        if (_commands.Count != 0 && id <= _commands[^1].Id)
        {
            return;
        }
        if (_commands.Count == MaximumForwardedCommands)
        {
            _commands.RemoveAt(0);
        }
        // The hull topology of the confirmed craft is kept with the command, so that
        // QueueNextAction can skip it once the hull changes.
        _commands.Add(new PredictedCommand(id, tick, action, ConfirmedShape()));
        // A command for a tick the copy has already stepped past needs a rebuild, so that the
        // replay can include it.
        if (_encounter is not null && tick <= _simulatedInputTick)
        {
            _dirty = true;
        }
    }
    /// <summary>
    /// Checks the arguments, then runs one frame of prediction inside the work budget. EndFrameWork
    /// runs after the work, whatever path the work took.
    /// </summary>
    internal void Tick(
        GameSession session,
        string? pilotId,
        string? vesselId,
        ControlInput liveInput,
        PilotInputFrame? publishedInput,
        ulong authoritativeTick,
        double wallDt,
        double rate = 1)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(liveInput);
        if (!double.IsFinite(wallDt) || wallDt < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wallDt));
        }
        if (!double.IsFinite(rate) || rate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rate));
        }
        BeginFrameWork(rate);
        TickWithinBudget(session, pilotId, vesselId, liveInput, publishedInput, authoritativeTick, wallDt, rate);
        EndFrameWork(wallDt);
    }
    private void TickWithinBudget(
        GameSession session,
        string? pilotId,
        string? vesselId,
        ControlInput liveInput,
        PilotInputFrame? publishedInput,
        ulong authoritativeTick,
        double wallDt,
        double rate)
    {
        // For example, rate 2.5 gives a scale of 3, and any rate up to 1 gives 1.
        var rateScale = (int)Math.Ceiling(Math.Max(rate, 1));
        _rateScale = rateScale;
        RecordInput(publishedInput);
        _authoritativeTick = Math.Max(_authoritativeTick, authoritativeTick);
        // When the flown craft is gone from the live world but the copy has the pilot aboard the
        // craft shown as active, prediction moves to that craft.
        if (pilotId is not null && vesselId is not null
            && session.World.ById(vesselId) is null
            && BoardedCraftShown(session.World) is { } boarded)
        {
            if (_vesselId != boarded)
            {
                Retarget(boarded);
            }
            vesselId = boarded;
        }
        if (pilotId is null || vesselId is null || session.World.ById(vesselId) is null)
        {
            Reset();
            return;
        }
        _sinceRebuild += wallDt;
        if (_awaitingBlueprint is not null || _provisional.Count != 0)
        {
            _provisionalAge += wallDt;
            if (_provisionalAge > ProvisionalTimeout)
            {
                if (_awaitingBlueprint is not null)
                {
                    RevertPredictedShape(session.World);
                }
                else
                {
                    RemoveProvisional();
                }
            }
        }
        // The copy has removed the pilot's craft, but the live world still draws it. The removal
        // is awaited until the host agrees or the timeout passes.
        var removedInCopy = _encounter is not null
            && _vesselId == vesselId
            && _encounter.State.ById(vesselId) is null
            && session.World.ById(vesselId) is not null;
        if (removedInCopy && !_awaitingRemoval)
        {
            _awaitingRemoval = true;
            _removalAge = 0;
        }
        if (_awaitingRemoval)
        {
            _removalAge += wallDt;
            if (!removedInCopy || _removalAge > ProvisionalTimeout)
            {
                Unhide();
                _awaitingRemoval = false;
                _dirty = true;
            }
        }
        // While the pilot's own craft waits on the host for a shape or a removal, no rebuild runs,
        // so that the predicted change is not thrown away.
        var awaitingHost = (_awaitingBlueprint is not null || _awaitingRemoval) && _vesselId == vesselId;
        if (_encounter is null || _pilot is null || _vesselId != vesselId
            || _encounter.State.ById(vesselId) is null && !_awaitingRemoval
            || (_dirty || _forwardedStale && !CoalescesOthers) && !awaitingHost)
        {
            if (!Rebuild(session, pilotId, vesselId))
            {
                return;
            }
        }
        // A copy running without a baseline is dropped once it falls more than one second behind
        // the live clock.
        if (_continuing && session.World.SimTime - _encounter!.State.SimTime > MaximumContinuationGapSeconds)
        {
            Reset();
            return;
        }
        // Replay runs to one past the last recorded input tick, or to the host tick when there are
        // none. ulong.MaxValue marks a frame with no tick, and it is left out so that the +1
        // cannot overflow.
        var inputTarget = _inputs.Count != 0 && _inputs[^1].Tick != ulong.MaxValue
            ? _inputs[^1].Tick + 1
            : _authoritativeTick;
        if (publishedInput is { } published && published.Tick < ulong.MaxValue)
        {
            inputTarget = Math.Max(inputTarget, published.Tick + 1);
        }
        // Replay never runs ahead of the host tick by more than two seconds times the rate scale.
        // At rate 1 that is 120 ticks.
        var replayTarget = Math.Max(_authoritativeTick, inputTarget);
        var leadTicks = (int)Math.Ceiling(MaximumReplayLeadSeconds * rateScale / TickSeconds);
        replayTarget = Math.Min(replayTarget, _authoritativeTick + (ulong)leadTicks);
        var replayed = 0;
        // Just after a rebuild, the whole two-second gap plus a normal frame may be replayed. At
        // rate 1 that is 168 ticks instead of 48.
        var replayCap = _replayCatchUp
            ? leadTicks + MaximumReplayStepsPerFrame * rateScale
            : MaximumReplayStepsPerFrame * rateScale;
        _replayCatchUp = false;
        // Replay the ticks the host has already had inputs for, each with the input it had.
        while (!_continuing && _simulatedInputTick < replayTarget && replayed++ < replayCap)
        {
            // The first replayed tick always runs, so even an over-budget frame makes some
            // progress.
            if (replayed > 1 && FrameWorkSpent())
            {
                break;
            }
            // Replay uses the frame recorded for each tick, not the live input.
            ApplyInput(_pilot!.Input, liveInput, InputForTick(_simulatedInputTick), preferLive: false);
            QueueNextAction();
            ApplyForwarded(_simulatedInputTick);
            if (!Step())
            {
                return;
            }
            _simulatedInputTick++;
        }
        // Replay is unfinished, so the copy is drawn where it is and live stepping waits for a
        // later frame.
        if (!_continuing && _simulatedInputTick < replayTarget)
        {
            Present(session, wallDt);
            return;
        }
        ApplyInput(_pilot!.Input, liveInput, publishedInput, preferLive: true);
        var stepCap = MaximumStepsPerFrame * rateScale;
        // Wall time is banked at the warp rate and capped at stepCap ticks. At rate 1 that is 4
        // ticks, or 1/15 s.
        _accumulator = Math.Min(_accumulator + wallDt * rate, stepCap * TickSeconds);
        // A copy more than stepCap ticks behind the live clock may take the larger replay-sized
        // cap this frame to catch up.
        if ((session.World.SimTime - _encounter!.State.SimTime) / TickSeconds > stepCap)
        {
            stepCap = MaximumReplayStepsPerFrame * rateScale;
        }
        // Under warp the copy stops at the last recorded input tick, so it does not run past the
        // pilot's known inputs.
        var inputHorizon = rate > 1 && _inputs.Count != 0 && _inputs[^1].Tick != ulong.MaxValue
            ? _inputs[^1].Tick
            : ulong.MaxValue;
        var stepped = 0;
        // A step runs while a tick's worth of time is banked, or while the copy trails the live
        // clock by half a tick or more. For example, wallDt 0.025 s at rate 1 steps once and
        // leaves about 0.0083 s banked.
        while ((_accumulator + 1e-12 >= TickSeconds
                || _encounter!.State.SimTime + TickSeconds / 2 <= session.World.SimTime)
               && stepped++ < stepCap)
        {
            if (_simulatedInputTick > inputHorizon)
            {
                _accumulator = 0;
                break;
            }
            if (replayed + stepped > 1 && FrameWorkSpent())
            {
                break;
            }
            QueueNextAction();
            ApplyForwarded(_simulatedInputTick);
            if (!Step())
            {
                return;
            }
            _accumulator = Math.Max(0, _accumulator - TickSeconds);
            _simulatedInputTick++;
            // Throttle edits in ApplyInput fire only once per sequence, so later ticks go on with
            // the live throttle.
            ApplyInput(_pilot!.Input, liveInput, publishedInput, preferLive: true);
        }
        Present(session, wallDt);
    }
    /// <summary>
    /// Takes a host baseline. It drops the inputs, commands and forwarded data the baseline covers,
    /// then decides whether the copy still agrees or must be rebuilt. A baseline older than the
    /// current one is ignored.
    /// </summary>
    internal void ObserveBaseline(
        GameSession session,
        string pilotId,
        string vesselId,
        EncounterSimulator baseline,
        GroupFrameProgress progress)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        if (_baseline is not null && baseline.Tick < _baseline.Tick)
        {
            return;
        }
        var previousProgress = _baselineProgress;
        _baseline = baseline;
        _baselineProgress = progress;
        RecordOnFoot(session.World, pilotId, baseline);
        if (progress.InputSequence != 0)
        {
            // Inputs the host has applied are no longer needed for replay.
            _inputs.RemoveAll(item => item.Sequence <= progress.InputSequence);
        }
        var baselineCompleted = false;
        // The awaited shape is confirmed when the host's craft has the same part ids, and this
        // forces a rebuild onto the host's version.
        if (_awaitingBlueprint is not null
            && baseline.State.ById(vesselId) is { Blueprint: { } hostedBlueprint }
            && SameParts(hostedBlueprint, _awaitingBlueprint))
        {
            baselineCompleted = true;
            _awaitingBlueprint = null;
            _confirmedBlueprint = null;
            _confirmedStages = null;
        }

        _authoritativeTick = Math.Max(_authoritativeTick, baseline.Tick);
        PruneForwarded(baseline);
        var throttleApplied = progress.ThrottleSequence > previousProgress.ThrottleSequence;
        var commandReplied = progress.CompletedCommand > previousProgress.CompletedCommand;
        if (progress.CompletedCommand > _completedCommand)
        {
            _completedCommand = progress.CompletedCommand;
        }
        if (commandReplied)
        {
            // Completed commands are removed, and the feed index moves back by the number removed.
            // For example, index 3 with 2 removed gives 1.
            var removed = _commands.RemoveAll(item => item.Id <= progress.CompletedCommand);
            _nextCommand = Math.Max(0, _nextCommand - removed);
        }
        // A baseline too far behind to replay is skipped, unless a confirmed shape or a structure
        // change needs it.
        if (!baselineCompleted
            && !_structureChanged
            && TooOldToReplay(session, vesselId, baseline))
        {
            return;
        }

        // A baseline that agrees with the copy needs no rebuild.
        if (!baselineCompleted && !_structureChanged && !commandReplied && !throttleApplied
            && _sinceRebuild < ForcedRebuildSeconds)
        {
            // With no completed commands, no throttle change, no structure change and less than 1
            // s since the last rebuild, the copy is checked against the baseline.
            var agreement = AgreementWith(vesselId, baseline);
            if (agreement == BaselineAgreement.Agrees && !_forwardedStale)
            {
                return;
            }
            // Only other crafts are off, and rebuilds are being coalesced, so a rebuild is
            // deferred.
            if (agreement != BaselineAgreement.Differs && CoalescesOthers)
            {
                _forwardedStale = true;
                return;
            }
        }
        _dirty = true;
        // While the pilot's own craft waits on the host, the dirty flag holds the rebuild until
        // the wait ends.
        if (!((_awaitingBlueprint is not null || _awaitingRemoval)
              && _vesselId == vesselId))
        {
            Rebuild(session, pilotId, vesselId);
        }
    }
    /// <summary>
    /// A baseline further behind the live clock than one frame's replay can cover is kept out of the
    /// prediction, which keeps its own state instead.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the baseline is too old to replay from.
    /// </returns>
    private bool TooOldToReplay(GameSession session, string vesselId, EncounterSimulator baseline)
    {
        if (_encounter is null || _pilot is null || _continuing
            || _vesselId != vesselId || _encounter.State.ById(vesselId) is null)
        {
            return false;
        }
        // The replay reach in seconds. At rate 1 that is 120 + 48 = 168 ticks, or 2.8 s.
        var capTicks = (int)Math.Ceiling(MaximumReplayLeadSeconds * _rateScale / TickSeconds)
            + MaximumReplayStepsPerFrame * _rateScale;
        var lead = session.World.SimTime - baseline.State.SimTime;
        if (lead <= capTicks * TickSeconds)
        {
            return false;
        }
        StaleGroupsKept++;
        // Only the first stale baseline after a rebuild is reported, and the count records every
        // one.
        if (!_staleGroupReported)
        {
            _staleGroupReported = true;
            ReportDebug(
                $"STALE group {lead:0.00} s behind the clock kept out of {vesselId}'s prediction " +
                $"t={session.World.SimTime:0.00}");
        }
        return true;
    }
    private enum BaselineAgreement
    {
        /// <summary>Every craft of the group is where the prediction had it.</summary>
        Agrees,

        /// <summary>
        /// The piloted craft agrees, but another member of the group is off.
        /// </summary>
        OthersDiffer,

        /// <summary>
        /// The craft this pilot steers is not where the host simulates it, or the group itself differs.
        /// </summary>
        Differs,
    }

    /// <summary>
    /// Samples each non-remote host craft's predicted pose history at the baseline's sim time, and
    /// compares position, velocity and angle within 5 cm, 2 cm/s and 0.002 rad. The pilot's craft
    /// must also match on inventory, and any craft without a sample fails. The number of non-remote
    /// host crafts must equal the group size, so for example two host crafts against a group of
    /// three gives Differs.
    /// </summary>
    private BaselineAgreement AgreementWith(string vesselId, EncounterSimulator baseline)
    {
        if (_encounter is null || _vesselId != vesselId || _provisional.Count != 0)
        {
            return BaselineAgreement.Differs;
        }
        var simTime = baseline.State.SimTime;
        var matched = 0;
        var verdict = BaselineAgreement.Agrees;
        foreach (var hosted in baseline.State.Vessels)
        {
            if (hosted.Remote)
            {
                continue;
            }
            matched++;
            if (hosted.Id == vesselId)
            {
                var predicted = _encounter.State.ById(vesselId);
                if (predicted is null || !SameInventory(predicted.State, hosted.State))
                {
                    return BaselineAgreement.Differs;
                }
            }
            if (!_predictionGroup.Contains(hosted.Id)
                || !_history.TryGetValue(hosted.Id, out var history)
                || !history.TrySample(simTime, out var pose))
            {
                ReportDebug($"DISAGREE {hosted.Id} unsampled t={simTime:0.000} member={_predictionGroup.Contains(hosted.Id)} span={(_history.TryGetValue(hosted.Id, out var spanHistory) ? spanHistory.DebugSpan : "none")}");
                return BaselineAgreement.Differs;
            }
            if ((pose.Position - hosted.State.PrecisePosition).Length <= AgreementPositionMetres
                && (pose.Velocity - hosted.State.Velocity).Length
                    <= AgreementVelocityMetresPerSecond
                && Math.Abs(Angles.WrapPi(pose.Angle - hosted.State.Angle))
                    <= AgreementAngleRadians)
            {
                continue;
            }
            ReportDebug(
                $"DISAGREE {hosted.Id} dp={(pose.Position - hosted.State.PrecisePosition).Length:G4} dv={(pose.Velocity - hosted.State.Velocity).Length:G4} da={Angles.WrapPi(pose.Angle - hosted.State.Angle):G4}");
            if (hosted.Id == vesselId)
            {
                return BaselineAgreement.Differs;
            }
            verdict = BaselineAgreement.OthersDiffer;
        }
        return matched == _predictionGroup.Count
            ? verdict
            : BaselineAgreement.Differs;
    }
    /// <summary>
    /// Compares per-part inventories by part id, then by item id, count and part template, in list
    /// order. Lists that are the same instance are taken as equal without a walk.
    /// </summary>
    private static bool SameInventory(VesselState predicted, VesselState hosted)
    {
        var predictedInventory = predicted.InventoryByPart;
        var hostedInventory = hosted.InventoryByPart;
        if (predictedInventory.Count != hostedInventory.Count)
        {
            return false;
        }
        if (predictedInventory.Count == 0)
        {
            return true;
        }
        foreach (var (partId, items) in predictedInventory)
        {
            if (!hostedInventory.TryGetValue(partId, out var counterpart)
                || items.Count != counterpart.Count)
            {
                return false;
            }
            if (!ReferenceEquals(items, counterpart))
            {
                for (var index = 0; index < items.Count; index++)
                {
                    if (items[index].Id != counterpart[index].Id
                        || items[index].Count != counterpart[index].Count
                        || !PartTemplateComparer.Same(items[index].Part, counterpart[index].Part))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Returns the first pilot with this id, but only when that pilot flies the given craft.
    /// </summary>
    private static EncounterPilot? PilotOf(EncounterSimulator encounter, string pilotId, string vesselId)
    {
        for (var index = 0; index < encounter.Pilots.Count; index++)
        {
            if (encounter.Pilots[index].Id != pilotId)
            {
                continue;
            }
            return encounter.Pilots[index].VesselId == vesselId
                ? encounter.Pilots[index]
                : null;
        }
        return null;
    }
    /// <summary>
    /// Replaces the copy with a deep copy of the baseline's group, and carries the presentation
    /// across so that the on-screen jump becomes a correction. When no usable baseline exists, it
    /// returns whether an old copy for this craft is still there, so Tick can keep stepping it.
    /// </summary>
    private bool Rebuild(GameSession session, string pilotId, string vesselId)
    {
        var hadPrediction = _encounter is not null
            && _pilot is not null
            && _vesselId == vesselId;
        // Deep-copies the group the baseline carries, not the whole world.
        var baseline = _baseline;
        if (baseline is not { } snapshot
            || snapshot.State.ById(vesselId) is not { Remote: false }
            || PilotOf(snapshot, pilotId, vesselId) is null)
        {
            return hadPrediction;
        }
        _baselineIds.Clear();
        foreach (var craft in snapshot.State.Vessels)
        {
            _baselineIds.Add(craft.Id);
        }
        EncounterSimulator clone;
        try
        {
            // A copy that throws is recorded as a fault, and prediction resets instead of carrying
            // a broken copy.
            clone = snapshot.CopyGroup(_baselineIds, vesselId);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            NoteFault("copy", exception);
            Reset();
            return false;
        }
        clone.MayControl = RiderPolicy;
        clone.State.JoinRefused = JoinPolicy;
        clone.State.CommOwners = CommOwners;
        clone.State.CommPathWorld = CommPathWorld;
        var pilot = PilotOf(clone, pilotId, vesselId)!;
        // The pending action is cleared so that the own commands queue is the only source of
        // actions during replay.
        pilot.PendingAction = null;

        var steered = clone.State.ById(vesselId)!;
        // When the drawn blueprint has the same parts as the copy's, the drawn instance is kept as
        // the reference. The reference checks in PresentPredictedShape then see no change.
        var baselineBlueprint = session.World.ById(vesselId)?.Blueprint is { } drawnBlueprint
            && steered.Blueprint is { } copiedBlueprint
            && SameParts(drawnBlueprint, copiedBlueprint)
                ? drawnBlueprint
                : steered.Blueprint;
        _rebuiltBlueprint = baselineBlueprint;
        _predictionGroup.Clear();
        _snapshotVessels.Clear();
        foreach (var snapped in clone.State.Vessels)
        {
            _snapshotVessels.Add(snapped.Id);
            if (!snapped.Remote)
            {
                _predictionGroup.Add(snapped.Id);
            }
        }

        // Parts in the copy do not break. Whether impacts wait on the host follows from whether
        // parts were destructible to begin with.
        clone.State.ImpactsAwaitAuthority = !clone.State.IndestructibleParts;
        clone.State.IndestructibleParts = true;
        _safeZones = _baselineProgress.SafeZones
            ? session.SafeZones.CopyFor(clone.State)
            : null;
        // Old corrections are dropped, except for crafts drawn on foot, whose drawing does not
        // come from the copy.
        _presentedScratch.Clear();
        foreach (var id in _corrections.Keys)
        {
            if (!_drawnOnFoot.Contains(id))
            {
                _presentedScratch.Add(id);
            }
        }
        foreach (var id in _presentedScratch)
        {
            _corrections.Remove(id);
        }
        _pendingShown.Clear();
        // What was on screen for each group member becomes a pending pose, so the next Present
        // turns the difference into a correction.
        foreach (var (id, shown) in _presented)
        {
            if (_predictionGroup.Contains(id))
            {
                _pendingShown[id] = shown;
            }
        }
        var live = session.World;
        foreach (var id in _predictionGroup)
        {
            if (_pendingShown.ContainsKey(id))
            {
                continue;
            }
            // Crafts drawn by playback before joining the group start from their live drawn pose.
            if (DrawnByPlayback?.Invoke(id) == true
                && live.ById(id) is { Ghost: false } drawn)
            {
                _pendingShown[id] = new PresentedState(
                    drawn.PrimaryBody.Id,
                    drawn.State.PrecisePosition,
                    drawn.State.Angle,
                    live.SimTime);
            }
        }
        _presentedScratch.Clear();
        foreach (var id in _presented.Keys)
        {
            if (!_predictionGroup.Contains(id))
            {
                _presentedScratch.Add(id);
            }
        }
        foreach (var id in _presentedScratch)
        {
            _presented.Remove(id);
            _drawnOnFoot.Remove(id);
        }
        // Reads the old planner, so it runs before _pilot is replaced.
        if (_pilot is not null)
        {
            // The new pilot's planner continues any transfer plan from the old one.
            pilot.Planner.ContinueTransferPlanFrom(_pilot.Planner);
        }
        _encounter = clone;
        _pilot = pilot;
        _vesselId = vesselId;
        _accumulator = 0;
        // Stepping restarts from the baseline's tick, and the next frame may replay the whole gap.
        _simulatedInputTick = snapshot.Tick;
        _replayCatchUp = true;
        _appliedThrottleSequence = _baselineProgress.ThrottleSequence;
        // A resume throttle is only kept when it lies in the range above 0 and up to 1.
        _resumeThrottle = _baselineProgress.ResumeThrottle is > 0 and <= 1
            ? _baselineProgress.ResumeThrottle
            : double.NaN;
        // The histories are emptied but kept, then seeded with the copy's baseline poses.
        foreach (var history in _history.Values)
        {
            history.Clear();
        }
        RecordHistory();
        _nextCommand = 0;
        // The feed index starts past the commands the baseline already includes.
        while (_nextCommand < _commands.Count
               && _commands[_nextCommand].Id <= _baselineProgress.CompletedCommand)
        {
            _nextCommand++;
        }
        RewindForwarded();
        _dirty = false;
        _forwardedStale = false;
        _continuing = false;
        _structureChanged = false;
        _sinceRebuild = 0;
        _staleGroupReported = false;
        RebuildCount++;
        return true;
    }
    /// <summary>
    /// Faults that threw the copy away, for the overlay.  A rising count is a predictor that never
    /// settles.
    /// </summary>
    internal int FaultCount { get; private set; }
    private void NoteFault(string where, Exception exception)
    {
        FaultCount++;
        ReportDebug($"PREDICTION reset: {where} threw {exception.GetType().Name}: {exception.Message}");
        var log = FaultLog;
        if (_faultLogged || log is null)
        {
            return;
        }
        _faultLogged = true;
        log($"Prediction fault ({where})", exception.ToString());
    }
    /// <summary>
    /// Steps the copy once, then records poses and new docks. Any exception other than running out
    /// of memory resets the prediction.
    /// </summary>
    private bool Step()
    {
        try
        {
            _safeZones?.Refresh(_encounter!.State);
            _encounter!.Step();
            LeaseNewPiecesToTheirPilots();
            StepCount++;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Prediction is a convenience layered over the authority, so a copy that will not
            // finish a step cannot be allowed to take the frame loop that owns the live world down
            // with it.  Discarding it is safe: the next baseline rebuilds it.
            NoteFault("step", exception);
            Reset();
            return false;
        }
        RecordHistory();
        NoteDocks();
        return true;
    }
    private void LeaseNewPiecesToTheirPilots()
    {
        // A craft a pilot controls and nobody holds is leased to that pilot.
        foreach (var pilot in _encounter!.Pilots)
        {
            // Only pilots with manual control take leases.
            if (!pilot.HasControl || pilot.IsAutonomous)
            {
                continue;
            }
            var vessel = _encounter.State.ById(pilot.VesselId);
            if (vessel is { Remote: false, LeaseOwnerId: null })
            {
                vessel.LeaseOwnerId = pilot.Id;
            }
        }
        LeaseDroppedPiecesToTheirBuilder();
    }
    /// <summary>
    /// A piece split off in the prediction, new to the copy and of a single lineage, takes the lease
    /// of the craft it came from.
    /// </summary>
    private void LeaseDroppedPiecesToTheirBuilder()
    {
        // Covers non-remote, unleased crafts that have a split source, were not in the copy at the
        // last rebuild and have at most one launch lineage. Such a craft takes the lease owner of
        // its non-remote source craft.
        var world = _encounter!.State;
        var vessels = world.Vessels;
        for (var index = 0; index < vessels.Count; index++)
        {
            var vessel = vessels[index];
            if (vessel.Remote || vessel.LeaseOwnerId is not null)
            {
                continue;
            }
            var sourceId = vessel.SplitSourceId;
            if (sourceId is null || _snapshotVessels.Contains(vessel.Id)
                || vessel.LaunchLineageIds.Count > 1)
            {
                continue;
            }
            var source = world.ById(sourceId);
            if (source is { Remote: false } && source.LeaseOwnerId is { } owner)
            {
                vessel.LeaseOwnerId = owner;
            }
        }
    }
    private void NoteDocks()
    {
        // Only docks between crafts that were in the copy at rebuild are noted.
        var events = _encounter!.State.SimEvents;
        for (var index = 0; index < events.Count; index++)
        {
            if (events[index] is not DockedEvent docked
                || !_snapshotVessels.Contains(docked.GuestVesselId)
                || !_snapshotVessels.Contains(docked.HostVesselId))
            {
                continue;
            }
            // A dock that was hosted by the craft now docking moves to the new host with it.
            foreach (var attachment in _docks.Values)
            {
                // Docks hosted by the craft that just docked move to the new host, unconfirmed
                // again, with their port id mapped to the merged part id when a map is given.
                if (attachment.HostId == docked.GuestVesselId)
                {
                    attachment.Confirmed = false;
                    attachment.HostId = docked.HostVesselId;
                    if (docked.GuestPartIdMap is not null
                        && docked.GuestPartIdMap.TryGetValue(
                            attachment.GuestPortId,
                            out var mappedGuestPort))
                    {
                        attachment.GuestPortId = mappedGuestPort;
                    }
                }
            }
            if (_docks.TryGetValue(docked.GuestVesselId, out var existing))
            {
                // A dock whose host or port changed loses its confirmation.
                if (existing.HostId != docked.HostVesselId
                    || existing.GuestPortId != docked.GuestPortInstanceId)
                {
                    existing.Confirmed = false;
                }
                existing.HostId = docked.HostVesselId;
                existing.GuestPortId = docked.GuestPortInstanceId;
            }
            else
            {
                _docks[docked.GuestVesselId] = new PredictedDock
                {
                    HostId = docked.HostVesselId,
                    GuestPortId = docked.GuestPortInstanceId,
                };
            }
        }
    }
    /// <summary>
    /// Records a pose at the copy's sim time for every group member, and also for the pilot's craft
    /// when it is outside the group.
    /// </summary>
    private void RecordHistory()
    {
        if (_encounter is null)
        {
            return;
        }
        var time = _encounter.State.SimTime;
        foreach (var vesselId in _predictionGroup)
        {
            RecordPose(vesselId, time);
        }
        if (_pilot is not null && !_predictionGroup.Contains(_pilot.VesselId))
        {
            RecordPose(_pilot.VesselId, time);
        }
    }
    private void RecordPose(string id, double time)
    {
        if (_encounter!.State.ById(id) is not { } vessel)
        {
            return;
        }
        if (!_history.TryGetValue(id, out var history))
        {
            _history[id] = history = new PoseHistory();
        }
        // A change of topology wipes the craft's history, part channels included, because poses of
        // the old shape no longer line up.
        var topology = VesselTopology.Of(vessel);
        if (history.Topology != topology)
        {
            history.ClearAll();
            history.Topology = topology;
        }
        history.Add(time, vessel);
    }
    /// <summary>
    /// Uses the recorded history when it covers the time. Otherwise it moves the copy's current
    /// state by the gap, clamped to one second times the rate scale.
    /// </summary>
    private (PreciseVec2 Position, double Angle, Vec2D Velocity) PoseAt(Vessel predicted, double simTime)
    {
        var hasHistory = _history.TryGetValue(predicted.Id, out var history);
        if (hasHistory && history!.TrySample(simTime, out var sampled))
        {
            return sampled;
        }

        var maximumLead = MaximumPresentationLeadSeconds * _rateScale;
        // Orbital free flight at rate 1 keeps the vessel's own gravity law; elsewhere the recent
        // acceleration read from the history stands in for it.
        Vec2D? acceleration = !hasHistory
            || _rateScale <= 1 && OrbitalContactResolver.IsOrbitalVacuum(predicted)
            || !history!.TryRecentAcceleration(AccelerationWindowSeconds, out var recent)
                ? null
                : recent;
        // For example, at rate 1 a gap of 3 s is clamped to a lead of 1 s.
        var lead = Math.Clamp(
            simTime - _encounter!.State.SimTime,
            -maximumLead,
            maximumLead);
        return AlignedPose(predicted, lead, acceleration);
    }
    /// <summary>
    /// Gives a pose for the moment a drawn pose was taken. Inside the history it samples. Just past
    /// the history's end, and no further than the presentation lead, it extrapolates. Before the
    /// history's start it fails.
    /// </summary>
    private bool TryPoseWhenShown(Vessel predicted, double simTime, out (PreciseVec2 Position, double Angle, Vec2D Velocity) pose)
    {
        pose = default;
        if (!_history.TryGetValue(predicted.Id, out var history))
        {
            return false;
        }
        if (history.TrySample(simTime, out pose))
        {
            return true;
        }
        // Past the last recorded tick, extrapolate a bounded way from the latest pose.
        if (!history.EndsBefore(simTime)
            || simTime - _encounter!.State.SimTime > MaximumPresentationLeadSeconds * _rateScale)
        {
            // A time before the first sample, or beyond the lead, has no pose.
            return false;
        }
        pose = PoseAt(predicted, simTime);
        return true;
    }
    private static PreciseVec2 HermitePoint(
        PreciseVec2 a,
        Vec2D velocityA,
        PreciseVec2 b,
        Vec2D velocityB,
        double span,
        double u,
        double u2,
        double u3)
    {
        // Cubic Hermite curve from a to b, with the velocities scaled by the span as tangents. At
        // u = 0 it returns a, and at u = 1 it returns b. The two branches are equal in exact
        // arithmetic, a + p·(3u²−2u³) + m against b − p·(2u³−3u²+1) + m.
        var p = b - a;
        var m = velocityA * (span * (u3 - 2 * u2 + u)) + velocityB * (span * (u3 - u2));
        // Select the endpoint before extrapolation; do not add and subtract p at a frame boundary.
        return u < 0.5
            ? a + (p * (-2 * u3 + 3 * u2) + m)
            : b + (m - p * (2 * u3 - 3 * u2 + 1));
    }
    /// <summary>
    /// Stores another pilot's forwarded control state or command, in tick order, and marks the copy
    /// stale when the entry changes a tick already simulated.
    /// </summary>
    internal void ObserveForwarded(in ForwardedPilotEntry entry)
    {
        if (_continuing || !entry.IsValid || entry.Binding.PilotId == _pilot?.Id)
        {
            return;
        }
        var baselineTick = _baseline?.Tick ?? 0;
        // A command from before the baseline is already part of it.
        if (entry.IsCommand && entry.Tick < baselineTick)
        {
            return;
        }
        if (!_forwarded.TryGetValue(entry.Binding, out var relayed))
        {
            // New bindings beyond 34 are dropped.
            if (_forwarded.Count >= MaximumForwardedBindings)
            {
                return;
            }
            _forwarded[entry.Binding] = relayed = new ForwardedPilot();
        }
        var affectedTick = entry.Tick;
        if (entry.IsCommand)
        {
            var commands = relayed.Commands;
            var at = commands.Count;
            // Commands are kept ordered by tick, and by command id within a tick, and a repeated
            // command id is dropped.
            while (at > 0
                   && (commands[at - 1].Tick > entry.Tick
                       || commands[at - 1].Tick == entry.Tick && commands[at - 1].CommandId > entry.CommandId))
            {
                at--;
            }
            for (var index = 0; index < commands.Count; index++)
            {
                if (commands[index].CommandId == entry.CommandId)
                {
                    return;
                }
            }
            if (!Insert(commands, at, in entry, MaximumForwardedCommands, ref relayed.NextCommand))
            {
                return;
            }
        }
        else
        {
            var states = relayed.States;
            var at = states.Count;
            // States are kept ordered by tick, and a second state for the same tick is dropped.
            while (at > 0 && states[at - 1].Tick > entry.Tick)
            {
                at--;
            }
            if (at > 0 && states[at - 1].Tick == entry.Tick)
            {
                return;
            }
            // A throttle edit made before this state's tick, and not yet known, moves the affected
            // tick back to the edit.
            if (entry.ThrottleKnown
                && entry.ThrottleTick >= baselineTick
                && entry.ThrottleTick < entry.Tick
                && !KnowsThrottleEdit(states, entry.ThrottleTick))
            {
                affectedTick = entry.ThrottleTick;
            }
            var unusedCursor = 0;
            if (!Insert(states, at, in entry, MaximumForwardedStates, ref unusedCursor))
            {
                return;
            }
            // A state from before the baseline only matters as the one in force at the baseline
            // tick.
            if (entry.Tick < baselineTick)
            {
                // An old state matters only as the one in force at the baseline, and only when the
                // baseline holds other axes for that pilot.
                if (at + 1 < states.Count && states[at + 1].Tick < baselineTick
                    || _baseline is not { } current
                    || !HoldsOtherAxes(current, in entry))
                {
                    return;
                }
                affectedTick = baselineTick;
            }
        }
        // Counts every entry that was kept and not turned away above.
        ForwardedObserved++;
        if (_encounter is not null && _baseline is not null && affectedTick < _simulatedInputTick)
        {
            _forwardedStale = true;
        }
    }
    /// <summary>
    /// Inserts at the given index and keeps the cursor on the same element. At capacity the oldest
    /// entry is dropped first, and an entry that would go before everything is refused. For
    /// example, a full list with at 1 and cursor 3 drops the head and inserts at 0, leaving the
    /// cursor at 3.
    /// </summary>
    private static bool Insert(
        List<ForwardedPilotEntry> list,
        int at,
        in ForwardedPilotEntry entry,
        int capacity,
        ref int cursor)
    {
        if (list.Count == capacity)
        {
            if (at == 0)
            {
                return false;
            }
            list.RemoveAt(0);
            at--;
            cursor = Math.Max(0, cursor - 1);
        }
        list.Insert(at, entry);
        if (at < cursor)
        {
            cursor++;
        }
        return true;
    }
    /// <summary>
    /// True when the baseline's input for this pilot on this craft has axes different from the
    /// entry's.
    /// </summary>
    private static bool HoldsOtherAxes(EncounterSimulator baseline, in ForwardedPilotEntry entry)
    {
        var pilots = baseline.Pilots;
        for (var index = 0; index < pilots.Count; index++)
        {
            if (pilots[index].Id == entry.Binding.PilotId
                && pilots[index].VesselId == entry.Binding.VesselId)
            {
                return PilotControlAxes.Of(pilots[index].Input) != entry.Axes;
            }
        }
        return false;
    }
    private static bool KnowsThrottleEdit(List<ForwardedPilotEntry> states, ulong tick)
    {
        for (var index = 0; index < states.Count; index++)
        {
            if (states[index].ThrottleKnown && states[index].ThrottleTick == tick)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Feeds other pilots' forwarded intent into the copy for one tick. The latest state at or
    /// before the tick sets the axes, a throttle edit lands on its exact tick, and commands are
    /// queued in order up to the tick.
    /// </summary>
    private void ApplyForwarded(ulong tick)
    {
        if (_forwarded.Count == 0 || _encounter is null || _baseline is null)
        {
            return;
        }
        var baselineTick = _baseline.Tick;
        var pilots = _encounter.Pilots;
        for (var index = 0; index < pilots.Count; index++)
        {
            var pilot = pilots[index];
            // The local pilot's input comes from ApplyInput, not from forwarding.
            if (ReferenceEquals(pilot, _pilot))
            {
                continue;
            }
            ForwardedPilot? holder = null;
            PilotControlAxes axes = default;
            ulong axesTick = 0;
            var throttleEdited = false;
            var throttle = 0.0;
            foreach (var (binding, relayed) in _forwarded)
            {
                if (binding.PilotId != pilot.Id || binding.VesselId != pilot.VesselId)
                {
                    continue;
                }
                var states = relayed.States;
                for (var stateIndex = 0; stateIndex < states.Count; stateIndex++)
                {
                    var state = states[stateIndex];
                    // Throttle edits before the baseline are already in it.
                    if (state.ThrottleKnown && state.ThrottleTick == tick && tick >= baselineTick)
                    {
                        throttleEdited = true;
                        throttle = state.Throttle;
                    }
                    // Among the bindings of this pilot on its current craft, the state with the
                    // highest tick at or before this tick wins.
                    if (state.Tick <= tick && (holder is null || state.Tick >= axesTick))
                    {
                        holder = relayed;
                        axes = state.Axes;
                        axesTick = state.Tick;
                    }
                }
                var commands = relayed.Commands;
                while (relayed.NextCommand < commands.Count)
                {
                    var command = commands[relayed.NextCommand];
                    if (command.Tick < baselineTick)
                    {
                        relayed.NextCommand++;
                        continue;
                    }
                    // A command waits while the pilot still has an action pending in the copy.
                    if (command.Tick > tick || pilot.PendingAction.HasValue)
                    {
                        break;
                    }
                    var action = command.Action;
                    _encounter.TryQueueAction(pilot.Id, ref action);
                    relayed.NextCommand++;
                    ForwardedApplied++;
                }
            }
            if (holder is not null)
            {
                axes.Apply(pilot.Input);
                // Each state is counted as applied once, not once per tick.
                if (holder.AppliedStateTick != axesTick)
                {
                    holder.AppliedStateTick = axesTick;
                    ForwardedApplied++;
                }
            }
            if (throttleEdited)
            {
                pilot.Input.ThrottleAbsolute = throttle;
                ForwardedApplied++;
            }
        }
    }
    /// <summary>
    /// After a rebuild the copy starts from the baseline again, so every forwarded command is fed
    /// again and every state is counted afresh.
    /// </summary>
    private void RewindForwarded()
    {
        foreach (var relayed in _forwarded.Values)
        {
            relayed.NextCommand = 0;
            relayed.AppliedStateTick = ulong.MaxValue;
        }
    }
    /// <summary>
    /// Drops forwarded data the baseline makes unneeded, and then whole bindings that no longer say
    /// anything.
    /// </summary>
    private void PruneForwarded(EncounterSimulator baseline)
    {
        var baselineTick = baseline.Tick;
        foreach (var relayed in _forwarded.Values)
        {
            // Keep the last state before the baseline: it is the one still in force there.
            var states = relayed.States;
            // For example, with states at ticks 90, 95 and 105 and baseline tick 100, only the
            // tick-90 state is removed.
            var older = 0;
            while (older < states.Count && states[older].Tick < baselineTick)
            {
                older++;
            }
            if (older > 1)
            {
                states.RemoveRange(0, older - 1);
            }
            var commands = relayed.Commands;
            var done = 0;
            while (done < commands.Count && commands[done].Tick < baselineTick)
            {
                done++;
            }
            commands.RemoveRange(0, done);
            relayed.NextCommand = Math.Max(0, relayed.NextCommand - done);
        }
        _forwardedScratch.Clear();
        foreach (var (binding, relayed) in _forwarded)
        {
            if (relayed.Commands.Count != 0)
            {
                continue;
            }
            if (relayed.States.Count != 0 && relayed.States[^1].Tick >= baselineTick)
            {
                continue;
            }
            // A binding whose only state is older than the baseline is kept while the pilot still
            // flies that craft and has not moved to another craft since.
            if (relayed.States.Count != 0
                && Flies(baseline, in binding)
                && !HeldLater(in binding, relayed, baselineTick))
            {
                continue;
            }
            _forwardedScratch.Add(binding);
        }
        for (var index = 0; index < _forwardedScratch.Count; index++)
        {
            _forwarded.Remove(_forwardedScratch[index]);
        }
    }
    private static bool Flies(EncounterSimulator baseline, in ForwardedBinding binding)
    {
        var pilots = baseline.Pilots;
        for (var index = 0; index < pilots.Count; index++)
        {
            if (pilots[index].Id == binding.PilotId && pilots[index].VesselId == binding.VesselId)
            {
                return baseline.State.ById(binding.VesselId) is { Remote: false };
            }
        }
        return false;
    }
    /// <summary>
    /// True when another binding of the same pilot started after this one and before the baseline,
    /// which shows the pilot moved to another craft.
    /// </summary>
    private bool HeldLater(in ForwardedBinding binding, ForwardedPilot relayed, ulong baselineTick)
    {
        var since = relayed.States[0].Tick;
        foreach (var (other, held) in _forwarded)
        {
            if (other.PilotId != binding.PilotId || other == binding)
            {
                continue;
            }
            var states = held.States;
            if (states.Count != 0 && states[0].Tick < baselineTick && states[0].Tick > since)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// True when another pilot in the copy steers a different member of the group. The pilot's own
    /// correction then eases at the slower rates used for other crafts.
    /// </summary>
    private bool SteeredWithAnotherPilot()
    {
        if (_encounter is null)
        {
            return false;
        }
        for (var index = 0; index < _encounter.Pilots.Count; index++)
        {
            var pilot = _encounter.Pilots[index];
            if (!ReferenceEquals(pilot, _pilot)
                && pilot.VesselId != _vesselId
                && _predictionGroup.Contains(pilot.VesselId))
            {
                return true;
            }
        }
        return false;
    }
    private string? PilotFlying(string vesselId)
    {
        if (_encounter is null)
        {
            return null;
        }
        for (var index = 0; index < _encounter.Pilots.Count; index++)
        {
            if (_encounter.Pilots[index].VesselId == vesselId
                && !ReferenceEquals(_encounter.Pilots[index], _pilot))
            {
                return _encounter.Pilots[index].Id;
            }
        }
        return null;
    }
    /// <summary>
    /// Zero when the baseline lacks the craft, and a zero shape turns off the hull check in
    /// QueueNextAction.
    /// </summary>
    private ulong ConfirmedShape()
        => _vesselId is not null && _baseline?.State.ById(_vesselId) is { } confirmed
            ? VesselTopology.Of(confirmed)
            : 0;
    /// <summary>
    /// Looks at no more than 8 commands per call and queues at most one. A command the copy refuses
    /// stays at the index and is tried again next tick.
    /// </summary>
    private void QueueNextAction()
    {
        if (_encounter is null || _pilot is null)
        {
            return;
        }
        for (var tried = 0; tried < 8 && _nextCommand < _commands.Count; _nextCommand++, tried++)
        {
            var command = _commands[_nextCommand];
            // Commands are in id order, so one for a later tick holds back the rest.
            if (command.Tick > _simulatedInputTick)
            {
                return;
            }
            // A command addressed to an earlier hull is skipped once the hull has changed.
            if (command.Shape != 0
                && !PilotCommandHullRule.SurvivesHullChange(command.Action.Kind)
                && _vesselId is not null
                && _encounter.State.ById(_vesselId) is { } steered
                && VesselTopology.Of(steered) != command.Shape)
            {
                // A skipped command still moves the index on, through the loop's own increment.
                continue;
            }
            var action = command.Action;
            if (_encounter.TryQueueAction(_pilot.Id, ref action))
            {
                _nextCommand++;
            }
            return;
        }
    }
    private void Present(GameSession session, double wallDt)
    {
        var live = session.World;
        if (_encounter is null || _vesselId is null)
        {
            return;
        }
        if ((_awaitingRemoval || _encounter.State.ById(_vesselId) is null)
            && live.ById(_vesselId) is { } gone)
        {
            gone.PresentationHidden = true;
            _hiddenVessel = gone;
        }
        PresentPredictedShape(live);
        PresentPredictedDocks(session);
        PresentStandIns(live, wallDt);
        PresentFlags(live, wallDt);
        PresentRopes(live);
        AdvanceOnFootClock(live);
        foreach (var id in _predictionGroup)
        {
            // A craft is skipped while its drawn body or shape differs from the copy's, for
            // example while a shape waits on the host.
            if (_encounter.State.ById(id) is not { } predicted
                || live.ById(id) is not { Ghost: false } drawn
                || drawn.PrimaryBody.Id != predicted.PrimaryBody.Id
                || !SameShape(predicted, drawn))
            {
                continue;
            }
            (PreciseVec2 Position, double Angle, Vec2D Velocity) onFootPose = default;
            // Another pilot's suit may be drawn from host poses instead of the copy. The switch
            // either way turns the jump into a correction.
            var onFoot = id != _vesselId && TryOnFootPose(id, predicted, out onFootPose);
            if (onFoot != _drawnOnFoot.Contains(id))
            {
                SwitchPresentation(
                    id,
                    predicted.PrimaryBody.Id,
                    onFoot ? onFootPose : PoseAt(predicted, live.SimTime),
                    live);
                if (onFoot)
                {
                    _drawnOnFoot.Add(id);
                }
                else
                {
                    _drawnOnFoot.Remove(id);
                }
            }
            else if (onFoot)
            {
                _pendingShown.Remove(id);
            }
            else if (_pendingShown.Remove(id, out var shown)
                     && shown.PrimaryBodyId == predicted.PrimaryBody.Id
                     && TryPoseWhenShown(predicted, shown.SimTime, out var then))
            {
                // Whatever was on screen before the rebuild becomes a correction that decays away.
                var offset = shown.Position - then.Position;
                // Offsets of 5 cm or more are written to the debug log.
                if (offset.Length >= CorrectionLogMetres)
                {
                    ReportDebug(
                        $"CORR {id} offset={offset.Length:0.00} m " +
                        $"smoothed={offset.Length <= MaximumSmoothedCorrectionMetres} " +
                        $"group={_predictionGroup.Count} t={live.SimTime:0.00}");
                }
                if (id != _vesselId && offset.Length > RemoteCorrectionReportMetres)
                {
                    ReportDebug(
                        $"REMOTE CORR {id} offset={offset.Length:0.00} m " +
                        $"da={Angles.WrapPi(shown.Angle - then.Angle):0.0000} pilot={PilotFlying(id) ?? "none"} " +
                        $"age={live.SimTime - shown.SimTime:0.000} s group={_predictionGroup.Count} t={live.SimTime:0.00}");
                }
                // Larger offsets than 40 m are not eased, and the craft snaps.
                if (offset.Length <= MaximumSmoothedCorrectionMetres)
                {
                    _corrections[id] = new Correction(offset, Angles.WrapPi(shown.Angle - then.Angle));
                }
            }
            // The pilot's own craft eases faster than others, unless another pilot steers a group
            // member.
            var correction = Decay(
                _corrections.GetValueOrDefault(id),
                wallDt,
                id == _vesselId && !SteeredWithAnotherPilot());
            if (correction.Position.Length < 0.001 && Math.Abs(correction.Angle) < 0.0001)
            {
                _corrections.Remove(id);
            }
            else
            {
                _corrections[id] = correction;
            }
            if (id == _vesselId)
            {
                // Only the pilot's own craft takes the copy's whole presentation state.
                VesselStatePresentationCopy.CopyInto(predicted.State, drawn.State, _copyScratch);
            }
            var (position, angle, velocity) = onFoot ? onFootPose : PoseAt(predicted, live.SimTime);
            drawn.State.PrecisePosition = position + correction.Position;
            drawn.State.Velocity = velocity;
            drawn.State.Angle = Angles.WrapPi(angle + correction.Angle);
            drawn.State.AngularVelocity = predicted.State.AngularVelocity;
            // Slow part channels come from the pose history when it can sample them at the live
            // time, and otherwise from the copy.
            CopyMovingParts(
                predicted.State,
                drawn.State,
                _history.TryGetValue(id, out var history) && history.TrySampleParts(live.SimTime, drawn.State));
            GlideJoints(id, predicted.State, drawn.State, wallDt);
            // Stages are left alone while an own stage edit is still waiting to be fed into the
            // copy.
            if (id == _vesselId && !StageEditPending() && !VesselWire.SameStages(predicted.Stages, drawn.Stages))
            {
                drawn.Stages = new List<StageSpec>(predicted.Stages);
            }
            // Track travel beyond what the velocity explains, to report visible pops.
            var popStart = live.SimTime;
            // Travel not explained by the average of the two velocities adds up over a 0.1 s
            // window, and a sum over 0.5 m is reported as a jump. For example, 0.1 m moved in 0.02
            // s at a steady 2 m/s leaves an excess of 0.06 m.
            var popExcess = Vec2D.Zero;
            if (_presented.TryGetValue(id, out var previous)
                && previous.PrimaryBodyId == drawn.PrimaryBody.Id
                && live.SimTime - previous.SimTime <= PresentedFrameGapSeconds)
            {
                var elapsed = Math.Max(live.SimTime - previous.SimTime, 0);
                var excess = drawn.State.PrecisePosition - previous.Position
                    - (previous.Velocity + drawn.State.Velocity) * (0.5 * elapsed);
                if (live.SimTime - previous.PopStart <= PopWindowSeconds)
                {
                    popStart = previous.PopStart;
                    popExcess = previous.PopExcess + excess;
                }
                else
                {
                    popStart = previous.SimTime;
                    popExcess = excess;
                }
                if (popExcess.Length > PopMetres)
                {
                    ReportDebug($"JUMP {id} {popExcess.Length:0.00} m beyond travel in {live.SimTime - popStart:0.000} s own={id == _vesselId} group={_predictionGroup.Count} t={live.SimTime:0.00}");
                    popStart = live.SimTime;
                    popExcess = Vec2D.Zero;
                }
            }
            _presented[id] = new PresentedState(
                drawn.PrimaryBody.Id,
                drawn.State.PrecisePosition,
                drawn.State.Angle,
                live.SimTime,
                drawn.State.Velocity,
                popStart,
                popExcess);
        }
        PresentBoarding(live);
        CarryDockedCraft(live);
    }
    /// <summary>
    /// Draws docks the copy has made before the host reports them. The host is drawn with the
    /// docked shape, the guest is hidden once joined, and control may pass to the host once the
    /// dock is confirmed.
    /// </summary>
    private void PresentPredictedDocks(GameSession session)
    {
        var live = session.World;
        if (_docks.Count == 0)
        {
            return;
        }
        _dockWorld = live;
        _dockScratch.Clear();
        foreach (var (guestId, dock) in _docks)
        {
            // A guest the live world no longer draws, or one the copy still holds as its own
            // craft, ends the dock.
            if (live.ById(guestId) is not { } guest || _encounter!.State.ById(guestId) is not null)
            {
                _dockScratch.Add(guestId);
                continue;
            }
            var host = live.ById(dock.HostId);
            // Draw the host with the docked shape until the host's own UPDATE carries it.
            if (host is { Ghost: false }
                && dock.HostId != _vesselId
                && _encounter.State.ById(dock.HostId) is { Blueprint: { } predictedShape } predictedHost
                && host.PrimaryBody.Id == predictedHost.PrimaryBody.Id
                && host.Blueprint is { } drawnShape
                && drawnShape.ByInstanceId(dock.GuestPortId) is null)
            {
                // The host's drawn shape before the redraw is kept, so DropDock can put it back.
                dock.HostShapeBefore = drawnShape;
                dock.DrawnShape = predictedShape;
                RedrawShape(live, host, predictedShape);
            }
            // The pilot's own craft counts as joined at once. Any other guest counts as joined
            // once the visible host shape holds its port.
            var joined = guestId == _vesselId
                || host is not null
                    && !host.PresentationHidden
                    && host.Blueprint?.ByInstanceId(dock.GuestPortId) is not null;
            if (joined && !ReferenceEquals(dock.Hidden, guest))
            {
                if (dock.Hidden is null)
                {
                    // A newly hidden guest needs its offset captured again by CarryDockedCraft.
                    dock.Carried = false;
                }
                else
                {
                    dock.Hidden.PresentationHidden = false;
                }
                guest.PresentationHidden = true;
                dock.Hidden = guest;
            }
            else if (!joined && dock.Hidden is not null)
            {
                dock.Hidden.PresentationHidden = false;
                dock.Hidden = null;
            }
            // Once the dock is confirmed and the guest is the active craft, control moves to the
            // host if the session lets the pilot ride aboard it.
            if (dock.Confirmed
                && joined
                && live.ActiveVesselId == guestId
                && host is { Ghost: false, PresentationHidden: false }
                && host.PrimaryBody.Id == guest.PrimaryBody.Id
                && host.Blueprint?.ByInstanceId(dock.GuestPortId) is not null
                && session.RidesAboard(host))
            {
                live.ActiveVesselId = host.Id;
            }
        }
        foreach (var guestId in _dockScratch)
        {
            DropDock(live, guestId);
        }
    }
    /// <summary>
    /// Undoes a predicted dock. A confirmed dock is left as the host draws it. Otherwise the guest
    /// is shown again, and the host's old shape comes back if the host still shows the predicted
    /// shape.
    /// </summary>
    private void DropDock(WorldState? live, string guestId)
    {
        if (!_docks.Remove(guestId, out var dock))
        {
            return;
        }
        if (dock.Confirmed)
        {
            if (_hiddenVessel?.Id == guestId)
            {
                _hiddenVessel = null;
            }
            return;
        }
        // The pilot's own craft stays hidden when the copy has removed it.
        if (dock.Hidden is not null
            && (dock.Hidden.Id != _vesselId || _encounter?.State.ById(guestId) is not null))
        {
            dock.Hidden.PresentationHidden = false;
        }
        if (live?.ById(guestId) is not null
            && dock.HostShapeBefore is not null
            && live.ById(dock.HostId) is { } host
            && ReferenceEquals(host.Blueprint, dock.DrawnShape))
        {
            RedrawShape(live, host, dock.HostShapeBefore);
        }
    }
    /// <summary>
    /// Keeps each hidden guest fixed to its host. The first time, the offset is taken in the host's
    /// frame from the guest's last presented pose, moved on by its velocity.
    /// </summary>
    private void CarryDockedCraft(WorldState live)
    {
        foreach (var dock in _docks.Values)
        {
            if (dock.Hidden is not { } guest
                || live.ById(dock.HostId) is not { } host
                || host.PrimaryBody.Id != guest.PrimaryBody.Id)
            {
                continue;
            }
            if (!dock.Carried)
            {
                var position = guest.State.PrecisePosition;
                var angle = guest.State.Angle;
                if (_presented.TryGetValue(guest.Id, out var shown)
                    && shown.PrimaryBodyId == guest.PrimaryBody.Id)
                {
                    position = shown.Position + shown.Velocity * (live.SimTime - shown.SimTime);
                    angle = shown.Angle;
                }
                dock.Offset = (position - host.State.PrecisePosition).Rotated(-host.State.Angle);
                dock.AngleOffset = Angles.WrapPi(angle - host.State.Angle);
                dock.Carried = true;
            }
            guest.State.PrecisePosition = host.State.PrecisePosition + dock.Offset.Rotated(host.State.Angle);
            guest.State.Angle = Angles.WrapPi(host.State.Angle + dock.AngleOffset);
            guest.State.Velocity = host.State.Velocity;
            guest.State.AngularVelocity = host.State.AngularVelocity;
        }
    }
    /// <summary>
    /// True when the copy's pilot has moved from this craft to another non-remote one.
    /// </summary>
    internal bool PilotLeft(string vesselId)
        => _vesselId == vesselId
            && _pilot?.VesselId is { } flown
            && flown != vesselId
            && _encounter?.State.ById(flown) is { Remote: false };
    /// <summary>
    /// The craft the copy's pilot flies, when it is the live world's active craft and both worlds
    /// hold it.
    /// </summary>
    private string? BoardedCraftShown(WorldState live)
    {
        var flown = _pilot?.VesselId;
        return flown is not null
            && flown == live.ActiveVesselId
            && live.ById(flown) is not null
            && _encounter?.State.ById(flown) is { Remote: false }
                ? flown
                : null;
    }
    /// <summary>
    /// Keeps the hidden craft the pilot left moving with the boarded craft, at the offset captured
    /// when boarding was first seen, until the host answers.
    /// </summary>
    private void PresentBoarding(WorldState live)
    {
        var left = _hiddenVessel;
        var boardedId = _pilot?.VesselId;
        if (left is null
            || left.Id != _vesselId
            || _docks.ContainsKey(left.Id)
            || boardedId is null
            || boardedId == left.Id
            || live.ById(boardedId) is not { } boarded
            || boarded.PrimaryBody.Id != left.PrimaryBody.Id)
        {
            _boardedId = null;
            return;
        }
        // The craft the pilot left rides along with the one boarded until the host answers.
        if (_boardedId != boardedId)
        {
            _boardedId = boardedId;
            var position = left.State.PrecisePosition;
            if (_presented.TryGetValue(left.Id, out var shown)
                && shown.PrimaryBodyId == left.PrimaryBody.Id)
            {
                position = shown.Position + shown.Velocity * (live.SimTime - shown.SimTime);
            }
            _boardedOffset = position - boarded.State.PrecisePosition;
        }
        left.State.PrecisePosition = boarded.State.PrecisePosition + _boardedOffset;
        left.State.Velocity = boarded.State.Velocity;
    }
    /// <summary>
    /// Eases a correction toward zero with a time constant that depends on its size. Larger offsets
    /// ease faster, and the pilot's own craft eases faster than others. For example, a 0.5 m own
    /// correction over 1/60 s keeps about 0.884 of itself, leaving about 0.44 m. A wallDt of zero
    /// or less leaves the correction as it is.
    /// </summary>
    internal static Correction Decay(Correction correction, double wallDt, bool own)
    {
        if (wallDt <= 0)
        {
            return correction;
        }
        var smallTau = own ? OwnSmallCorrectionSeconds : OtherSmallCorrectionSeconds;
        var largeTau = own ? OwnLargeCorrectionSeconds : OtherLargeCorrectionSeconds;
        return new Correction(
            correction.Position * Keep(
                correction.Position.Length,
                wallDt,
                smallTau,
                largeTau,
                SmallCorrectionMetres,
                LargeCorrectionMetres),
            correction.Angle * Keep(
                Math.Abs(correction.Angle),
                wallDt,
                smallTau,
                largeTau,
                SmallCorrectionRadians,
                LargeCorrectionRadians));
    }
    private static double Keep(
        double size,
        double dt,
        double smallTau,
        double largeTau,
        double smallSize,
        double largeSize)
    {
        // The time constant is read at the size estimated half a step ahead, so one long frame
        // does not ease with a time constant that fits only its start.
        var beforeOneHalfTime = size * Math.Exp(-0.5 * dt
            / Tau(size, smallTau, largeTau, smallSize, largeSize));
        return Math.Exp(-dt / Tau(beforeOneHalfTime, smallTau, largeTau, smallSize, largeSize));
    }
    /// <summary>
    /// Linear between the small and large time constants as the size goes from the small to the
    /// large threshold, and clamped outside that range. For example, with own craft thresholds of
    /// 0.25 m and 1 m, a 0.5 m offset gives 0.15 − 0.05 × 1/3 ≈ 0.133 s.
    /// </summary>
    private static double Tau(
        double size,
        double smallTau,
        double largeTau,
        double smallSize,
        double largeSize)
        => smallTau + (largeTau - smallTau)
            * Math.Clamp((size - smallSize) / (largeSize - smallSize), 0, 1);
    /// <summary>
    /// The predicted pose moved on by <paramref name="lead"/> seconds: a sleeping craft stays put,
    /// anything else follows the given acceleration or, without one, its primary body's gravity.
    /// </summary>
    private static (PreciseVec2 Position, double Angle, Vec2D Velocity) AlignedPose(
        Vessel predicted,
        double lead,
        Vec2D? acceleration = null)
    {
        if (predicted.Sleeping)
        {
            return (predicted.State.PrecisePosition, predicted.State.Angle, predicted.State.Velocity);
        }
        var body = predicted.PrimaryBody;
        var gravity = acceleration
            ?? GarleZa.Core.Maths.Gravity.AccelerationAtPoint(
                predicted.State.Position,
                body.Mu,
                body.Radius);
        // Constant-acceleration motion over the lead. For example, 10 m/s upward with −9.8 m/s²
        // over 0.1 s moves 0.951 m, and the angle moves with the angular velocity.
        return (
            predicted.State.PrecisePosition
                + (predicted.State.Velocity * lead + gravity * (0.5 * lead * lead)),
            predicted.State.Angle + predicted.State.AngularVelocity * lead,
            predicted.State.Velocity + gravity * lead);
    }
    /// <summary>
    /// The same blueprint instance matches. Otherwise both blueprints must exist and have the same
    /// topology.
    /// </summary>
    private static bool SameShape(Vessel predicted, Vessel target)
        => ReferenceEquals(predicted.Blueprint, target.Blueprint)
            || predicted.Blueprint is not null
            && target.Blueprint is not null
            && VesselTopology.Of(predicted) == VesselTopology.Of(target);
    /// <summary>
    /// Draws a shape change of the pilot's craft that the copy made, while remembering the host's
    /// shape so it can be put back.
    /// </summary>
    private void PresentPredictedShape(WorldState live)
    {
        if (_encounter!.State.ById(_vesselId!) is { } predicted
            && predicted.Blueprint is { } shape
            && live.ById(_vesselId!) is { Ghost: false } drawn
            && drawn.PrimaryBody.Id == predicted.PrimaryBody.Id
            && !SameShape(predicted, drawn))
        {
            if (_awaitingBlueprint is null)
            {
                // The drawn shape is not the one the prediction was rebuilt from.
                if (!ReferenceEquals(drawn.Blueprint, _rebuiltBlueprint))
                {
                    // The drawn shape is not the one the prediction was rebuilt from.
                    return;
                }
                _confirmedBlueprint = drawn.Blueprint;
                _confirmedStages = new List<StageSpec>(drawn.Stages);
                _provisionalAge = 0;
            }
            else if (!ReferenceEquals(drawn.Blueprint, _awaitingBlueprint))
            {
                // The drawn shape changed again while a predicted shape was awaited. A stage press
                // still waiting on the host keeps the predicted shape. Any other change gives up
                // the prediction and rebuilds.
                if (StagePressAwaitsHost())
                {
                    // A decouple the host has not answered yet keeps the predicted shape drawn.
                    _confirmedBlueprint = drawn.Blueprint;
                    _confirmedStages = new List<StageSpec>(drawn.Stages);
                    _provisionalAge = 0;
                    RedrawShape(live, drawn, shape);
                    return;
                }
                _awaitingBlueprint = null;
                _confirmedBlueprint = null;
                _confirmedStages = null;
                RemoveProvisional();
                _dirty = true;
                return;
            }
            // From here the drawn craft shows the predicted shape until the host confirms it or
            // the timeout passes.
            _awaitingBlueprint = shape;
            RedrawShape(live, drawn, shape);
            if (_history.TryGetValue(_vesselId!, out var history))
            {
                // Poses recorded under the old shape no longer apply.
                history.KeepLatest();
            }
        }
    }
    /// <summary>Swaps the drawn craft's shape, moving its origin so the parts stay where they were
    /// drawn.</summary>
    private void RedrawShape(WorldState live, Vessel craft, GridBlueprint shape)
    {
        // The anchor is taken before the blueprint swap, because After compares the new layout
        // with the old one. With no anchor, or with no shift and no turn, nothing moves and no
        // event is raised.
        var anchor = VesselOriginShift.Capture(craft, shape);
        craft.SetBlueprint(shape, true);
        if (anchor is not { } old)
        {
            return;
        }
        var frame = VesselOriginShift.After(craft, old);
        var originShift = frame.OriginAt(old.Angle);
        if (originShift.LengthSquared == 0 && frame.Angle == 0)
        {
            return;
        }

        craft.State.MoveBy(originShift);
        craft.State.Angle = Angles.WrapPi(craft.State.Angle + frame.Angle);
        live.SimEvents.Add(new DrawnShapeChangedEvent
        {
            VesselId = craft.Id,
            OriginShift = originShift,
        });
        // The remembered drawn poses move with the origin, so that pop tracking and corrections do
        // not read a jump.
        CarryShown(craft.Id, frame);
    }
    /// <summary>
    /// A shape change moves the drawn origin, so every remembered drawn pose of the craft is carried
    /// across by the same shift, or the correction would read the move as a jump.
    /// </summary>
    internal void CarryShown(string vesselId, GarleZa.Core.Sim.VesselOriginShift.FrameShift shift)
    {
        // Both the last presented pose and any pending pose are moved, with each rotated by its
        // own stored angle.
        if (_presented.TryGetValue(vesselId, out var under))
        {
            _presented[vesselId] = under with
            {
                Position = under.Position + shift.OriginAt(under.Angle),
                Angle = Angles.WrapPi(under.Angle + shift.Angle),
            };
        }
        if (_pendingShown.TryGetValue(vesselId, out var across))
        {
            _pendingShown[vesselId] = across with
            {
                Position = across.Position + shift.OriginAt(across.Angle),
                Angle = Angles.WrapPi(across.Angle + shift.Angle),
            };
        }
    }
    /// <summary>
    /// Draws the flags the prediction planted before the host confirms them.  Host flags are matched
    /// by where they stand, not by id.
    /// </summary>
    private void PresentFlags(WorldState live, double wallDt)
    {
        foreach (var planted in _encounter!.State.PlantedFlags)
        {
            if (_provisionalFlags.ContainsKey(planted.Id) || _settledFlags.Contains(planted.Id))
            {
                continue;
            }
            if (FlagShown(live, planted))
            {
                _settledFlags.Add(planted.Id);
                continue;
            }
            var alreadyDrawn = false;
            for (var index = 0; index < live.PlantedFlags.Count && !alreadyDrawn; index++)
            {
                alreadyDrawn = live.PlantedFlags[index].Id == planted.Id;
            }
            if (alreadyDrawn)
            {
                continue;
            }
            var stand = new PlantedFlag
            {
                Id = ProvisionalIdPrefix + planted.Id,
                BodyId = planted.BodyId,
                SurfaceAngle = planted.SurfaceAngle,
                AnchorHeightMetres = planted.AnchorHeightMetres,
                Name = planted.Name,
                PlantedByName = planted.PlantedByName,
                PlantedByCrewMemberId = planted.PlantedByCrewMemberId,
                PlantedAtSimTime = planted.PlantedAtSimTime,
                FlagDecalId = planted.FlagDecalId,
            };
            live.PlantedFlags.Add(stand);
            _provisionalFlags[planted.Id] = stand;
            _provisionalWorld = live;
            _flagAge = 0;
        }
        if (_provisionalFlags.Count == 0)
        {
            return;
        }
        // Every provisional flag shares one age, and it resets whenever a new one is planted.
        _flagAge += wallDt;
        _flagScratch.Clear();
        foreach (var (id, stand) in _provisionalFlags)
        {
            if (FlagShown(live, stand) || _flagAge > ProvisionalTimeout)
            {
                _flagScratch.Add(id);
            }
        }
        foreach (var id in _flagScratch)
        {
            live.PlantedFlags.Remove(_provisionalFlags[id]);
            _provisionalFlags.Remove(id);
            _settledFlags.Add(id);
        }
    }
    /// <summary>
    /// Carries the predicted length and commands of the pilot's ropes onto the drawn ones.
    /// </summary>
    private void PresentRopes(WorldState live)
    {
        // Only ropes that touch the pilot's craft are carried over. A drawn rope must match both
        // craft ids and both part ids, in the same order.
        var predicted = _encounter!.State.RopePairs;
        for (var index = 0; index < predicted.Count; index++)
        {
            var pair = predicted[index];
            if (pair.VesselIdA != _vesselId && pair.VesselIdB != _vesselId)
            {
                continue;
            }
            for (var d = 0; d < live.RopePairs.Count; d++)
            {
                var drawn = live.RopePairs[d];
                if (drawn.VesselIdA == pair.VesselIdA && drawn.VesselIdB == pair.VesselIdB
                    && drawn.PartInstanceIdA == pair.PartInstanceIdA
                    && drawn.PartInstanceIdB == pair.PartInstanceIdB)
                {
                    drawn.MaxLength = pair.MaxLength;
                    drawn.CommandA = pair.CommandA;
                    drawn.CommandB = pair.CommandB;
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Whether the drawn world already holds a craft of these parts under a host id, so no stand-in
    /// is needed for it.
    /// </summary>
    private static bool NamedByHost(WorldState live, GridBlueprint parts)
    {
        // Matching is by part instance ids, so a host craft with the same parts counts, whatever
        // its id.
        for (var index = 0; index < live.Vessels.Count; index++)
        {
            var vessel = live.Vessels[index];
            if (!IsProvisional(vessel.Id)
                && vessel.Blueprint is { } blueprint
                && SameParts(blueprint, parts))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>Draws any vessel the predicted world has that the drawn one does not yet.</summary>
    private void PresentStandIns(WorldState live, double wallDt)
    {
        var predicted = _encounter!.State;
        foreach (var vessel in predicted.Vessels)
        {
            // Remote crafts, crafts present at the rebuild, crafts already standing in or settled,
            // and crafts the live world has under the same id are skipped.
            if (vessel.Remote
                || _snapshotVessels.Contains(vessel.Id)
                || _provisional.ContainsKey(vessel.Id)
                || _settledPredictions.Contains(vessel.Id)
                || live.ById(vessel.Id) is not null)
            {
                continue;
            }
            if (vessel.Blueprint is { } standInParts && NamedByHost(live, standInParts))
            {
                // The host already draws this craft under its own id.
                _settledPredictions.Add(vessel.Id);
                continue;
            }
            var stand = live.CloneEncounterVesselAs(vessel, ProvisionalIdPrefix + vessel.Id);
            stand.Remote = true;
            stand.SplitSourceId = vessel.SplitSourceId;
            stand.LeaseOwnerId = vessel.LeaseOwnerId;
            live.AddVessel(stand);
            _provisional[vessel.Id] = stand.Id;
            _provisionalWorld = live;
            _provisionalAge = 0;
        }
        foreach (var (predictedId, standInId) in _provisional)
        {
            if (live.ById(standInId) is not { } drawn)
            {
                continue;
            }
            if (predicted.ById(predictedId) is { } origin)
            {
                drawn.PrimaryBody = origin.PrimaryBody;
                drawn.LeaseOwnerId = origin.LeaseOwnerId;
                var (position, angle, velocity) = PoseAt(origin, live.SimTime);
                drawn.State.PrecisePosition = position;
                drawn.State.Velocity = velocity;
                drawn.State.Angle = angle;
                drawn.State.AngularVelocity = origin.State.AngularVelocity;
                _standInShown[predictedId] = new PresentedState(
                    origin.PrimaryBody.Id,
                    position,
                    angle,
                    live.SimTime,
                    velocity);
            }
            else
            {
                // The prediction no longer has it: let the stand-in coast until it times out.
                drawn.State.MoveBy(drawn.State.Velocity * wallDt);
                // Coasts on its last velocity and spin.
                drawn.State.Angle = Angles.WrapPi(drawn.State.Angle + drawn.State.AngularVelocity * wallDt);
            }
        }
    }
    /// <summary>
    /// When the history has sampled the slow part channels, those channels keep the sampled values.
    /// Control deflections, gimbals and disabled surfaces always come from the copy.
    /// </summary>
    private void CopyMovingParts(VesselState source, VesselState target, bool sampledSlowParts)
    {
        if (!sampledSlowParts)
        {
            CopyValues(source.DeployableFraction, target.DeployableFraction);
            CopyValues(source.CargoBayFraction, target.CargoBayFraction);
            CopyValues(source.JointAngle, target.JointAngle);
            CopyValues(source.WheelSpinAngle, target.WheelSpinAngle);
            CopyValues(source.WheelCompression, target.WheelCompression);
        }
        CopyValues(source.WingControlDeflection, target.WingControlDeflection);
        CopyValues(source.GimbalCentreRad, target.GimbalCentreRad);
        target.GimbalAngle = source.GimbalAngle;
        if (!target.DisabledControlSurfaceIds.SetEquals(source.DisabledControlSurfaceIds))
        {
            target.DisabledControlSurfaceIds.Clear();
            target.DisabledControlSurfaceIds.UnionWith(source.DisabledControlSurfaceIds);
        }
    }
    /// <summary>
    /// Moves drawn joint angles towards the predicted ones at a bounded rate, so a correction turns a
    /// joint rather than snapping it.
    /// </summary>
    private void GlideJoints(string id, VesselState predicted, VesselState target, double wallDt)
    {
        // Joints move toward the predicted angle at twice the predicted joint speed, and at least
        // 1 rad/s. For example, at rest over 1/60 s a joint moves about 0.0167 rad, so a 0.1 rad
        // gap takes six frames. Joints seen for the first time take the predicted angle at once.
        if (!_drawnJoints.TryGetValue(id, out var drawn))
        {
            _drawnJoints[id] = drawn = new Dictionary<string, double>(StringComparer.Ordinal);
        }
        _staleKeys.Clear();
        foreach (var key in drawn.Keys)
        {
            if (!target.JointAngle.ContainsKey(key))
            {
                _staleKeys.Add(key);
            }
        }
        for (var index = 0; index < _staleKeys.Count; index++)
        {
            drawn.Remove(_staleKeys[index]);
        }
        // _staleKeys is reused here to list the joints still gliding, whose drawn angle then
        // replaces the predicted one on the target.
        _staleKeys.Clear();
        foreach (var (key, angle) in target.JointAngle)
        {
            if (wallDt > 0 && drawn.TryGetValue(key, out var shown))
            {
                var speed = predicted.JointAngularVelocity.TryGetValue(key, out var rate) ? Math.Abs(rate) : 0;
                var step = Math.Max(speed * JointGlideRateFactor, JointGlideMinimumRate) * wallDt;
                var gap = angle - shown;
                // Gaps within one step, or under 0.001 rad, snap to the predicted angle.
                if (Math.Abs(gap) > step && Math.Abs(gap) > JointGlideSnapGap)
                {
                    drawn[key] = shown + Math.Sign(gap) * step;
                    _staleKeys.Add(key);
                    continue;
                }
            }
            drawn[key] = angle;
        }
        for (var index = 0; index < _staleKeys.Count; index++)
        {
            target.JointAngle[_staleKeys[index]] = drawn[_staleKeys[index]];
        }
        _staleKeys.Clear();
    }
    /// <summary>
    /// Makes target hold exactly source's keys. Values are only written where missing or different.
    /// </summary>
    private void CopyValues(Dictionary<string, double> source, Dictionary<string, double> target)
    {
        _staleKeys.Clear();
        foreach (var key in target.Keys)
        {
            if (!source.ContainsKey(key))
            {
                _staleKeys.Add(key);
            }
        }
        for (var index = 0; index < _staleKeys.Count; index++)
        {
            target.Remove(_staleKeys[index]);
        }
        foreach (var (key, value) in source)
        {
            if (!target.TryGetValue(key, out var current) || current != value)
            {
                target[key] = value;
            }
        }
    }
    private void CopyValues(VersionedDictionary<string, double> source, VersionedDictionary<string, double> target)
    {
        _staleKeys.Clear();
        foreach (var key in target.Keys)
        {
            if (!source.ContainsKey(key))
            {
                _staleKeys.Add(key);
            }
        }
        for (var index = 0; index < _staleKeys.Count; index++)
        {
            target.Remove(_staleKeys[index]);
        }
        foreach (var (key, value) in source)
        {
            if (!target.TryGetValue(key, out var current) || current != value)
            {
                target[key] = value;
            }
        }
    }
    /// <summary>
    /// Replay (preferLive false) takes the axes from the recorded frame. With no frame the input is
    /// left as it was, which holds the last axes. Live stepping takes the axes from the live input.
    /// For throttle, the first match in this order is used: a published frame with a newer throttle
    /// sequence, a waiting resume throttle once an input newer than the baseline is seen, the live
    /// absolute throttle, then a non-zero live throttle delta.
    /// </summary>
    private void ApplyInput(ControlInput target, ControlInput live, PilotInputFrame? published, bool preferLive)
    {
        if (!preferLive && published is null)
        {
            return;
        }
        var fromFrame = !preferLive && published.HasValue;
        var frame = published.GetValueOrDefault();
        target.JointRotation = fromFrame ? frame.JointRotation : live.JointRotation;
        target.Rotation = fromFrame ? frame.Rotation : live.Rotation;
        target.RcsTranslateX = fromFrame ? frame.RcsTranslateX : live.RcsTranslateX;
        target.RcsTranslateY = fromFrame ? frame.RcsTranslateY : live.RcsTranslateY;
        target.RcsYaw = fromFrame ? frame.RcsYaw : live.RcsYaw;
        target.WheelDrive = fromFrame ? frame.WheelDrive : live.WheelDrive;
        target.RcsScreenRotation = fromFrame ? frame.RcsScreenRotation : live.RcsScreenRotation;
        if (published is { } edited && edited.ThrottleSequence > _appliedThrottleSequence)
        {
            target.ThrottleAbsolute = edited.Throttle;
            _appliedThrottleSequence = edited.ThrottleSequence;
            _resumeThrottle = double.NaN;
            return;
        }
        if (!double.IsNaN(_resumeThrottle)
            && published is { } resumed
            && resumed.Sequence > _baselineProgress.InputSequence)
        {
            target.ThrottleAbsolute = _resumeThrottle;
            _resumeThrottle = double.NaN;
            return;
        }
        if (live.ThrottleAbsolute.HasValue)
        {
            target.ThrottleAbsolute = live.ThrottleAbsolute;
            return;
        }
        if (live.ThrottleDelta != 0)
        {
            target.ThrottleDelta = live.ThrottleDelta;
        }
    }
    /// <summary>
    /// Records the baseline pose of every other pilot's suit that the baseline holds as a
    /// non-remote astronaut, then updates the smoothed lag.
    /// </summary>
    private void RecordOnFoot(WorldState live, string pilotId, EncounterSimulator baseline)
    {
        var hosted = baseline.State;
        var time = hosted.SimTime;
        var recorded = false;
        var pilots = baseline.Pilots;
        for (var index = 0; index < pilots.Count; index++)
        {
            if (pilots[index].Id == pilotId
                || hosted.ById(pilots[index].VesselId) is not { Remote: false, Kind: VesselKind.Astronaut } suit)
            {
                continue;
            }
            if (!_onFoot.TryGetValue(suit.Id, out var poses))
            {
                _onFoot[suit.Id] = poses = new HostPoses();
            }
            poses.Add(time, suit, OnFoot(hosted, suit));
            recorded = true;
        }
        if (!recorded)
        {
            return;
        }
        // A larger lag is taken at once, and a smaller one settles 5% per baseline. For example, a
        // lag of 0.2 s followed by 0.1 s gives 0.195 s.
        var lag = live.SimTime - time;
        _onFootLag = double.IsNaN(_onFootLag) || lag > _onFootLag
            ? lag
            : _onFootLag + (lag - _onFootLag) * OnFootLagSettle;
    }
    /// <summary>
    /// A suit on a ladder counts as on foot unless it climbs an awake craft's ladder. Otherwise it
    /// must be alive, at 5 m/s or less, within 5 m of the surface and not standing on an awake
    /// craft.
    /// </summary>
    private static bool OnFoot(WorldState world, Vessel suit)
    {
        var astronaut = suit.State.Astronaut;
        if (astronaut is { IsDead: false, LadderVesselId: not null })
        {
            return !AstronautClimbResolver.ClimbsAwakeLadder(world, suit);
        }
        return astronaut is { IsDead: false }
            && suit.State.Velocity.Length <= OnFootMaximumSpeedMetresPerSecond
            && SurfaceContactResolver.SurfaceClearance(world, suit) <= OnFootMaximumClearanceMetres
            && !AstronautLocomotionResolver.StandsOnAwakeCraft(world, suit);
    }
    /// <summary>
    /// Runs the clock other pilots' suits are drawn at, a buffer behind the host's lagged clock,
    /// speeding up or slowing down a little to follow it and jumping when it is far off.
    /// </summary>
    private void AdvanceOnFootClock(WorldState live)
    {
        if (double.IsNaN(_onFootLag))
        {
            return;
        }
        var buffer = OnFootBufferSeconds * _rateScale;
        // The target is the live time less the lag and the buffer. At rate 1 the buffer is 0.1 s.
        var target = live.SimTime - _onFootLag - buffer;
        var elapsed = live.SimTime - _onFootClockLive;
        _onFootClockLive = live.SimTime;
        // The clock jumps to the target on the first call, when time runs backwards (the negated
        // test also catches NaN), after a gap over 0.5 s times the scale, or when it trails the
        // target by more than that.
        if (double.IsNaN(_onFootClock)
            || !(elapsed >= 0)
            || elapsed > OnFootResyncSeconds * _rateScale
            || target - _onFootClock > OnFootResyncSeconds * _rateScale)
        {
            _onFootClock = target;
            return;
        }
        // Behind by half a buffer runs the clock at 1.05x, and ahead by half a buffer at 0.75x.
        // Catching up is capped at +10% and falling back at −50%.
        var behind = (target - _onFootClock) / buffer;
        _onFootClock += elapsed * (1 + (behind >= 0
            ? Math.Min(behind * OnFootCatchUpRate, OnFootCatchUpRate)
            : Math.Max(behind * OnFootFallBackRate, -OnFootFallBackRate)));
    }
    /// <summary>
    /// Only crafts another pilot flies are drawn from host suit poses, and only while the on-foot
    /// clock runs.
    /// </summary>
    private bool TryOnFootPose(string id, Vessel predicted, out (PreciseVec2 Position, double Angle, Vec2D Velocity) pose)
    {
        pose = default;
        return !double.IsNaN(_onFootClock)
            && PilotFlying(id) is not null
            && _onFoot.TryGetValue(id, out var poses)
            && poses.TrySample(_onFootClock, predicted.PrimaryBody.Id, OnFootStaleSeconds * _rateScale, out pose);
    }
    /// <summary>
    /// Turns the switch between host suit poses and predicted poses into a correction. The last
    /// shown pose is moved on by its velocity to the live time and compared with the new pose.
    /// Without a shown pose, with one on another body, or with one over 0.5 s old, the correction
    /// is cleared instead.
    /// </summary>
    private void SwitchPresentation(
        string id,
        string bodyId,
        (PreciseVec2 Position, double Angle, Vec2D Velocity) pose,
        WorldState live)
    {
        if (!_pendingShown.Remove(id, out var shown) && !_presented.TryGetValue(id, out shown)
            || shown.PrimaryBodyId != bodyId
            || live.SimTime - shown.SimTime > PresentedFrameGapSeconds)
        {
            _corrections.Remove(id);
            return;
        }
        var offset = shown.Position + shown.Velocity * (live.SimTime - shown.SimTime) - pose.Position;
        if (offset.Length <= MaximumSmoothedCorrectionMetres)
        {
            _corrections[id] = new Correction(offset, Angles.WrapPi(shown.Angle - pose.Angle));
            return;
        }
        _corrections.Remove(id);
    }
    private void ForgetOnFootPoses()
    {
        _onFoot.Clear();
        _onFootLag = double.NaN;
        _onFootClock = double.NaN;
        _onFootClockLive = double.NaN;
    }
    /// <summary>One remote pilot's forwarded control states and commands, each with the host tick
    /// that produced it.</summary>
    private sealed class ForwardedPilot
    {
        /// <summary>
        /// The index of the first command not yet fed into the copy. AppliedStateTick is the tick
        /// of the last state counted as applied, and ulong.MaxValue means none.
        /// </summary>
        internal int NextCommand;
        internal readonly List<ForwardedPilotEntry> States = [];
        internal readonly List<ForwardedPilotEntry> Commands = [];
        internal ulong AppliedStateTick = ulong.MaxValue;
    }
    /// <summary>
    /// True when an own stage edit is queued but not yet fed into the copy.
    /// </summary>
    private bool StageEditPending()
    {
        for (var index = _nextCommand; index < _commands.Count; index++)
        {
            if (_commands[index].Action.Kind == PilotActionKind.EditStages)
            {
                return true;
            }
        }
        return false;
    }
    private sealed class PredictedDock
    {
        /// <summary>
        /// Offset and AngleOffset place the guest in the host's frame once Carried is set. Hidden
        /// is the guest as currently hidden, and HostShapeBefore and DrawnShape let the host's
        /// shape be put back.
        /// </summary>
        internal required string HostId;
        internal required string GuestPortId;
        internal GridBlueprint? HostShapeBefore;
        internal GridBlueprint? DrawnShape;
        internal Vessel? Hidden;
        internal bool Carried;
        internal bool Confirmed;
        internal Vec2D Offset;
        internal double AngleOffset;
    }
    /// <summary>
    /// True when a stage press has already gone into the copy while the host has not yet reported
    /// it done.
    /// </summary>
    private bool StagePressAwaitsHost()
    {
        for (var index = 0; index < _nextCommand && index < _commands.Count; index++)
        {
            if (_commands[index].Action.Kind == PilotActionKind.StageNext)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A drawn pose with the live sim time it was drawn at. PopStart and PopExcess carry the
    /// running jump check between frames.
    /// </summary>
    private readonly record struct PresentedState(
        string PrimaryBodyId,
        PreciseVec2 Position,
        double Angle,
        double SimTime,
        Vec2D Velocity = default,
        double PopStart = double.NegativeInfinity,
        Vec2D PopExcess = default);
    /// <summary>
    /// An on-screen offset still easing out, added to the predicted position and angle.
    /// </summary>
    internal readonly record struct Correction(Vec2D Position, double Angle);
    /// <summary>
    /// Shape is the confirmed hull topology when queued, and 0 when unknown.
    /// </summary>
    private readonly record struct PredictedCommand(
        ulong Id,
        ulong Tick,
        PilotAction Action,
        ulong Shape);
    /// <summary>
    /// A ring of recent predicted poses of one craft, with the moving parts' values sampled beside
    /// them, for drawing the craft at a clock between ticks.
    /// </summary>
    private sealed class PoseHistory
    {
        /// <summary>
        /// Poses and part samples sit in two rings, each with its own start and count, because part
        /// samples close in time overwrite each other while poses only append.
        /// </summary>
        private const int Capacity = 512;
        private const double SameTickSeconds = 1.0 / 120.0;
        private readonly double[] _times = new double[Capacity];
        private readonly PreciseVec2[] _positions = new PreciseVec2[Capacity];
        private readonly Vec2D[] _velocities = new Vec2D[Capacity];
        private readonly double[] _angles = new double[Capacity];
        private readonly double[] _spins = new double[Capacity];
        // Part channel kinds: 0 deployable, 1 cargo bay, 2 joint, 3 wheel spin, 4 wheel compression,
        // 5 walk phase.
        private string[] _partKeys = [];
        /// <summary>
        /// Part values are stored flat as sample × channel count + channel. _partTimes holds the
        /// time of each part sample.
        /// </summary>
        private byte[] _partKinds = [];
        private double[] _parts = [];
        private readonly double[] _partTimes = new double[Capacity];
        private int _start;
        private int _count;
        private int _partStart;
        private int _partCount;
        internal ulong Topology;
        /// <summary>
        /// Forgets only the poses and keeps the part samples. ClearAll forgets both.
        /// </summary>
        internal void Clear()
        {
            _start = 0;
            _count = 0;
        }
        internal void ClearAll()
        {
            Clear();
            _partStart = 0;
            _partCount = 0;
        }
        internal bool EndsBefore(double time)
            => _count > 0 && _times[(_start + _count - 1) % Capacity] < time;
        internal string DebugSpan
            => _count != 0
                ? $"{_times[_start]:0.000}..{_times[(_start + _count - 1) % Capacity]:0.000} n={_count}"
                : "empty";
        /// <summary>
        /// Keeps only the newest pose, so sampling needs new ticks before it works again.
        /// </summary>
        internal void KeepLatest()
        {
            if (_count <= 1)
            {
                return;
            }
            _start = (_start + _count - 1) % Capacity;
            _count = 1;
        }
        /// <summary>
        /// True when every channel the state carries already has a column.
        /// </summary>
        private bool CoversChannels(VesselState state)
        {
            foreach (var key in state.DeployableFraction.Keys)
            {
                if (!Bound(0, key))
                {
                    return false;
                }
            }
            foreach (var key in state.CargoBayFraction.Keys)
            {
                if (!Bound(1, key))
                {
                    return false;
                }
            }
            foreach (var key in state.JointAngle.Keys)
            {
                if (!Bound(2, key))
                {
                    return false;
                }
            }
            foreach (var key in state.WheelSpinAngle.Keys)
            {
                if (!Bound(3, key))
                {
                    return false;
                }
            }
            foreach (var key in state.WheelCompression.Keys)
            {
                if (!Bound(4, key))
                {
                    return false;
                }
            }
            return state.Astronaut is null || Bound(5, "");
        }
        private bool Bound(byte kind, string key)
        {
            for (var index = 0; index < _partKeys.Length; index++)
            {
                if (_partKinds[index] == kind && _partKeys[index] == key)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Adds columns for new channels and copies the existing columns into the wider layout.
        /// Columns are never removed, and new columns read 0 in older samples.
        /// </summary>
        private void BindChannels(VesselState state)
        {
            var keys = new List<string>(_partKeys);
            var kinds = new List<byte>(_partKinds);
            foreach (var key in state.DeployableFraction.Keys)
            {
                if (!Bound(0, key))
                {
                    keys.Add(key);
                    kinds.Add(0);
                }
            }
            foreach (var key in state.CargoBayFraction.Keys)
            {
                if (!Bound(1, key))
                {
                    keys.Add(key);
                    kinds.Add(1);
                }
            }
            foreach (var key in state.JointAngle.Keys)
            {
                if (!Bound(2, key))
                {
                    keys.Add(key);
                    kinds.Add(2);
                }
            }
            foreach (var key in state.WheelSpinAngle.Keys)
            {
                if (!Bound(3, key))
                {
                    keys.Add(key);
                    kinds.Add(3);
                }
            }
            foreach (var key in state.WheelCompression.Keys)
            {
                if (!Bound(4, key))
                {
                    keys.Add(key);
                    kinds.Add(4);
                }
            }
            if (state.Astronaut is not null && !Bound(5, ""))
            {
                keys.Add("");
                kinds.Add(5);
            }
            var parts = new double[keys.Count * Capacity];
            for (var sample = 0; sample < Capacity; sample++)
            {
                for (var channel = 0; channel < _partKeys.Length; channel++)
                {
                    parts[sample * keys.Count + channel] = _parts[sample * _partKeys.Length + channel];
                }
            }
            _partKeys = keys.ToArray();
            _partKinds = kinds.ToArray();
            _parts = parts;
        }
        /// <summary>
        /// Kind 2, the joint channel, falls to the default branch.
        /// </summary>
        private static double Read(VesselState state, byte kind, string key)
            => kind switch
            {
                0 => state.DeployableFraction.GetValueOrDefault(key),
                1 => state.CargoBayFraction.GetValueOrDefault(key),
                3 => state.WheelSpinAngle.GetValueOrDefault(key),
                4 => state.WheelCompression.GetValueOrDefault(key),
                5 => state.Astronaut?.WalkPhaseM ?? 0,
                _ => state.JointAngle.TryGetValue(key, out var angle) ? angle : 0,
            };
        /// <summary>
        /// Interpolates every part channel at the time, clamped to the recorded span, and writes
        /// values only where they differ. It needs at least two part samples. Joint and wheel spin
        /// angles interpolate along the shorter way round, and wheel spin is then wrapped to ±π.
        /// </summary>
        internal bool TrySampleParts(double time, VesselState target)
        {
            if (_partKeys.Length == 0 || _partCount < 2)
            {
                return false;
            }
            var first = _partStart;
            var last = (_partStart + _partCount - 1) % Capacity;
            time = Math.Clamp(time, _partTimes[first], _partTimes[last]);
            if (!TryBracketParts(time, out var earlier, out var later, out var u))
            {
                return false;
            }
            for (var channel = 0; channel < _partKeys.Length; channel++)
            {
                var from = _parts[earlier * _partKeys.Length + channel];
                var to = _parts[later * _partKeys.Length + channel];
                var kind = _partKinds[channel];
                var value = kind is 2 or 3
                    ? from + Angles.WrapPi(to - from) * u
                    : from + (to - from) * u;
                if (kind == 3)
                {
                    value = Angles.WrapPi(value);
                }
                var key = _partKeys[channel];
                switch (kind)
                {
                    case 0:
                        if (target.DeployableFraction.GetValueOrDefault(key) != value)
                        {
                            target.DeployableFraction[key] = value;
                        }
                        break;
                    case 1:
                        if (target.CargoBayFraction.GetValueOrDefault(key) != value)
                        {
                            target.CargoBayFraction[key] = value;
                        }
                        break;
                    case 3:
                        if (target.WheelSpinAngle.GetValueOrDefault(key) != value)
                        {
                            target.WheelSpinAngle[key] = value;
                        }
                        break;
                    case 4:
                        if (target.WheelCompression.GetValueOrDefault(key) != value)
                        {
                            target.WheelCompression[key] = value;
                        }
                        break;
                    case 5:
                        if (target.Astronaut is { } astronaut && astronaut.WalkPhaseM != value)
                        {
                            astronaut.WalkPhaseM = value;
                        }
                        break;
                    default:
                        if (!target.JointAngle.TryGetValue(key, out var joint) || joint != value)
                        {
                            target.JointAngle[key] = value;
                        }
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Finds the pair of part samples around the time and the fraction between them. A zero
        /// span gives 0.
        /// </summary>
        private bool TryBracketParts(double time, out int earlier, out int later, out double u)
        {
            earlier = later = 0;
            u = 0;
            var first = _partStart;
            var last = (_partStart + _partCount - 1) % Capacity;
            if (time < _partTimes[first] || time > _partTimes[last])
            {
                return false;
            }
            for (var i = 0; i < _partCount - 1; i++)
            {
                earlier = (_partStart + i) % Capacity;
                later = (earlier + 1) % Capacity;
                if (time > _partTimes[later])
                {
                    continue;
                }
                var span = _partTimes[later] - _partTimes[earlier];
                u = span <= 0 ? 0 : (time - _partTimes[earlier]) / span;
                return true;
            }
            return false;
        }
        /// <summary>
        /// A time not after the newest pose empties the pose ring, because the copy has gone back
        /// in time. A full ring overwrites its oldest pose.
        /// </summary>
        internal void Add(double time, Vessel vessel)
        {
            if (_count > 0 && time <= _times[(_start + _count - 1) % Capacity])
            {
                Clear();
            }
            if (!CoversChannels(vessel.State))
            {
                BindChannels(vessel.State);
            }
            var index = (_start + _count) % Capacity;
            if (_count == Capacity)
            {
                _start = (_start + 1) % Capacity;
            }
            else
            {
                _count++;
            }
            _times[index] = time;
            _positions[index] = vessel.State.PrecisePosition;
            _velocities[index] = vessel.State.Velocity;
            _angles[index] = vessel.State.Angle;
            _spins[index] = vessel.State.AngularVelocity;
            WritePartSample(time, vessel.State);
        }
        private void WritePartSample(double time, VesselState state)
        {
            // Samples no older than a tick before this one are overwritten rather than appended.
            var newer = 0;
            // Counts the trailing part samples no older than half a tick before this time.
            while (newer < _partCount
                   && _partTimes[(_partStart + _partCount - 1 - newer) % Capacity] >= time - SameTickSeconds)
            {
                newer++;
            }
            var oldestNewer = (_partStart + _partCount - newer) % Capacity;
            int slot;
            // A sample about as old as this time is overwritten. For example, a second write at
            // 1.0 s replaces the 1.0 s sample, while a write at 1.0167 s after 1.0 s appends.
            // Newer samples with no match are dropped before appending.
            if (newer > 0 && _partTimes[oldestNewer] <= time + SameTickSeconds)
            {
                slot = oldestNewer;
            }
            else
            {
                _partCount -= newer;
                slot = (_partStart + _partCount) % Capacity;
                if (_partCount == Capacity)
                {
                    _partStart = (_partStart + 1) % Capacity;
                }
                else
                {
                    _partCount++;
                }
            }
            _partTimes[slot] = time;
            for (var channel = 0; channel < _partKeys.Length; channel++)
            {
                _parts[slot * _partKeys.Length + channel] = Read(state, _partKinds[channel], _partKeys[channel]);
            }
        }
        /// <summary>
        /// Velocity change over at least the window, read back from the newest pose, or over the
        /// whole history if that is shorter. At 60 Hz a 0.1 s window reaches six samples back.
        /// </summary>
        internal bool TryRecentAcceleration(double window, out Vec2D acceleration)
        {
            acceleration = Vec2D.Zero;
            if (_count < 2)
            {
                return false;
            }
            var latest = (_start + _count - 1) % Capacity;
            var earlier = latest;
            for (var back = 1; back < _count; back++)
            {
                earlier = (latest - back + Capacity) % Capacity;
                if (_times[latest] - _times[earlier] >= window)
                {
                    break;
                }
            }
            var span = _times[latest] - _times[earlier];
            if (span <= 0)
            {
                return false;
            }
            acceleration = (_velocities[latest] - _velocities[earlier]) * (1.0 / span);
            return true;
        }
        /// <summary>
        /// Position follows the Hermite curve through the bracketing poses. Velocity is linear, and
        /// the angle moves along the shorter way round. Times outside the recorded span, or fewer
        /// than two poses, give no sample.
        /// </summary>
        internal bool TrySample(double time, out (PreciseVec2 Position, double Angle, Vec2D Velocity) pose)
        {
            pose = default;
            if (_count < 2)
            {
                return false;
            }
            var first = _start;
            var last = (_start + _count - 1) % Capacity;
            if (time < _times[first] || time > _times[last])
            {
                return false;
            }
            for (var i = 0; i < _count - 1; i++)
            {
                var a = (_start + i) % Capacity;
                var b = (a + 1) % Capacity;
                if (time > _times[b])
                {
                    continue;
                }
                var span = _times[b] - _times[a];
                var u = span <= 0 ? 0.0 : (time - _times[a]) / span;
                var u2 = u * u;
                var u3 = u2 * u;
                var position = HermitePoint(
                    _positions[a],
                    _velocities[a],
                    _positions[b],
                    _velocities[b],
                    span,
                    u,
                    u2,
                    u3);
                var velocity = _velocities[a] + (_velocities[b] - _velocities[a]) * u;
                var angle = _angles[a] + Angles.WrapPi(_angles[b] - _angles[a]) * u;
                pose = (position, angle, velocity);
                return true;
            }
            return false;
        }
    }
    /// <summary>Recent host poses of another pilot's suit, for drawing it while on foot.</summary>
    private sealed class HostPoses
    {
        /// <summary>
        /// Holds the last 32 host poses of one suit on one body. A change of body empties it, and a
        /// pose not newer than the last is ignored.
        /// </summary>
        private const int Capacity = 32;
        private readonly double[] _times = new double[Capacity];
        private readonly PreciseVec2[] _positions = new PreciseVec2[Capacity];
        private readonly Vec2D[] _velocities = new Vec2D[Capacity];
        private readonly double[] _angles = new double[Capacity];
        private readonly bool[] _onFoot = new bool[Capacity];
        private string? _bodyId;
        private int _start;
        private int _count;
        internal void Add(double time, Vessel suit, bool onFoot)
        {
            if (_bodyId != suit.PrimaryBody.Id)
            {
                _count = 0;
                _bodyId = suit.PrimaryBody.Id;
            }
            if (_count > 0 && time <= _times[(_start + _count - 1) % Capacity])
            {
                return;
            }
            var index = (_start + _count) % Capacity;
            if (_count == Capacity)
            {
                _start = (_start + 1) % Capacity;
            }
            else
            {
                _count++;
            }
            _times[index] = time;
            _positions[index] = suit.State.PrecisePosition;
            _velocities[index] = suit.State.Velocity;
            _angles[index] = suit.State.Angle;
            _onFoot[index] = onFoot;
        }
        /// <summary>
        /// Past the last sample, within the stale span, the suit holds its last position rather than
        /// extrapolating; before the first it holds the first.
        /// </summary>
        internal bool TrySample(double time, string bodyId, double staleSeconds,
            out (PreciseVec2 Position, double Angle, Vec2D Velocity) pose)
        {
            // Needs two samples on the asked body, and the newest must be on foot and no older
            // than the stale span.
            pose = default;
            if (_count < 2 || _bodyId != bodyId)
            {
                return false;
            }
            var first = _start;
            var last = (_start + _count - 1) % Capacity;
            if (!_onFoot[last] || time - _times[last] > staleSeconds)
            {
                return false;
            }
            if (time >= _times[last])
            {
                pose = (_positions[last], _angles[last], Vec2D.Zero);
                return true;
            }
            if (time <= _times[first])
            {
                if (!_onFoot[first])
                {
                    return false;
                }
                pose = (_positions[first], _angles[first], Vec2D.Zero);
                return true;
            }
            for (var i = 0; i < _count - 1; i++)
            {
                var a = (_start + i) % Capacity;
                var b = (a + 1) % Capacity;
                if (time > _times[b])
                {
                    continue;
                }
                // A gap where the suit was not on foot at either end is not a path to smooth.
                if (!_onFoot[a] || !_onFoot[b])
                {
                    // A gap where either end is not on foot is not smoothed.
                    return false;
                }
                var span = _times[b] - _times[a];
                // A zero span takes the later sample.
                var u = span <= 0 ? 1.0 : (time - _times[a]) / span;
                var u2 = u * u;
                var u3 = u2 * u;
                var position = HermitePoint(
                    _positions[a],
                    _velocities[a],
                    _positions[b],
                    _velocities[b],
                    span,
                    u,
                    u2,
                    u3);
                var velocity = _velocities[a] + (_velocities[b] - _velocities[a]) * u;
                pose = (position, _angles[a] + Angles.WrapPi(_angles[b] - _angles[a]) * u,
                    velocity);
                return true;
            }
            return false;
        }
    }
}
