/*
 * Runs a mission program of phases and rules for one vessel, steering it through guidance tasks
 * and part actions as simulation ticks arrive. Tick resolves the vessel and a guidance context,
 * then TickBound fills the trigger context, steps the running task, retries queued part actions,
 * fires global rules and then current-phase rules, cascading through up to eight phase changes,
 * and finally limits time warp before the next expected rule or timeout. Bitmasks record which
 * rules have fired, so each fires once per phase. Separation and splashdown latches change only
 * through ObserveEvents, which can also hand a planned program to a dropped vessel. Snapshot, the
 * checkpoint visitors and ExportState with Restore copy or persist the run.
 */
namespace GarleZa.Core.Scripting;

using GarleZa.Core.Sim;

/// <summary>The Operations Console runtime: walks a <see cref="MissionProgram"/> against the live world.</summary>
public sealed class ProgramRunner : IPilotFlightAutomation
{
    /// <summary>
    /// Caps the phase cascade in TickBound, so phases whose rules are already met are entered at
    /// most eight times per tick and any further advance waits for the next tick.
    /// </summary>
    private const int MaxPhaseAdvancesPerTick = 8;
    /// <summary>
    /// Upper bound of 512 queued edges, enforced by QueueEdge and again when a checkpoint is read.
    /// </summary>
    private const int PendingEdgeCapacity = 32 * 16;
    /// <summary>
    /// Warp guard numbers: a frame at commanded rate r covers r/30 sim seconds, and it must fit in
    /// the time to the next event less 15 s. Example: eta 100 s gives budget 85 s; rate 3000 makes
    /// a 100 s frame, so warp steps down; rate 1000 makes 33.3 s and stays.
    /// </summary>
    private const double WarpGuardLeadSeconds = 15.0;
    private const double WarpGuardFrameSeconds = 1.0 / 30.0;
    /// <summary>
    /// AllowVoyage is true for the three-argument Tick and, for the two-argument Tick, only when
    /// the bound vessel is the world's active one; when false, StepActiveTask reports a voyage task
    /// as LostControl without stepping it.
    /// </summary>
    private readonly record struct Execution(
        FlightGuidanceContext Pilot,
        bool AllowVoyage);

    /// <summary>
    /// A part-targeted action paired with the one part instance it has not yet been able to apply
    /// to.
    /// </summary>
    private readonly struct PendingEdge
    {
        public PendingEdge(ProgramAction action, string instanceId)
        {
            Action = action;
            InstanceId = instanceId;
        }

        public ProgramAction Action { get; }
        public string InstanceId { get; }
    }

    /// <summary>
    /// Trigger context rebuilt by FillContext and read by triggers, warp estimates and phase
    /// descriptions; it must be refilled whenever the phase changes.
    /// </summary>
    private TriggerContext _ctx;

    /// <summary>
    /// Bit i is set once rule i of the list has fired. The phase mask is cleared by EnterPhase; the
    /// global mask is never cleared in this class, so a global rule fires at most once per run.
    /// </summary>
    private uint _firedRuleMask, _firedGlobalMask;

    /// <summary>
    /// NaN means the run has not started; the first TickBound sets both start times, and
    /// ShiftTimeline leaves NaN in place.
    /// </summary>
    public double MissionStartSimTime { get; private set; } = double.NaN;
    public double PhaseStartSimTime { get; private set; } = double.NaN;
    /// <summary>
    /// Bit r is set when a separator listed in role r (first 32 roles only) separates from this
    /// vessel; see LatchSeparatorRole.
    /// </summary>
    public uint SeparatorFiredRoleMask { get; private set; }
    public bool AnySeparatorFired { get; private set; }
    /// <summary>
    /// Latched by ObserveEvents and never cleared afterwards.
    /// </summary>
    public bool SplashedLatch { get; private set; }
    public bool Succeeded { get; private set; }
    public bool Failed { get; private set; }
    public string EndMessage { get; private set; }
    /// <summary>
    /// A paused run neither steps nor fires rules; each tick only releases its task's warp hold.
    /// </summary>
    public bool Paused { get; set; }
    public bool TakenOver { get; private set; }
    /// <summary>
    /// Reason text for the progress panel; set by failure outcomes and takeover, cleared when a
    /// task starts or finishes, or a phase is entered.
    /// </summary>
    public string HoldNote { get; private set; }
    public GuidanceTask ActiveTask { get; private set; }
    /// <summary>
    /// Sim time the running task was started; the timeout check and the warp guard measure from it.
    /// </summary>
    public double ActiveTaskStartedAt { get; private set; }

    /// <summary>
    /// Transition applied when the running task reports Done; taken from the rule that started the
    /// task.
    /// </summary>
    private RuleTransition _activeTaskThen;

    /// <summary>
    /// Transition applied for every outcome other than Running and Done.
    /// </summary>
    private RuleTransition _activeTaskOnFailure;

    /// <summary>Part-targeted actions that could not apply yet, retried each tick until they do. Kept per edge rather than one latch per (kind, part).</summary>
    private readonly List<PendingEdge> _pending = new();

    /// <summary>
    /// Program to hand to a dropped vessel on the next matching separation. Only one is held: a
    /// later rule's handoff is ignored while this is set. A null role means any separation matches.
    /// </summary>
    private MissionProgram _pendingHandoff;
    private string _pendingHandoffSeparatorRole;

    /// <summary>
    /// Reused progress list, plus per-phase detail text cached until it is over 0.25 s of sim time
    /// old or the phase changes; the negative-infinity start forces a build on the first call.
    /// </summary>
    private readonly List<FlightScriptProgressItem> _progressItems = new();
    private readonly Dictionary<int, string> _detailCache = new();
    private double _detailBuiltAtSimTime = double.NegativeInfinity;
    private int _detailPhaseIndex = -1;

    /// <summary>
    /// Ring buffer of the last 48 log lines. _logNext is the slot the next line goes to, _logCount
    /// stops growing at 48, and LogVersion rises with every append so a reader knows when to copy
    /// again.
    /// </summary>
    private const int LogCapacity = 48;
    public readonly record struct LogEntry(double SimTime, string Text);
    private readonly LogEntry[] _log = new LogEntry[LogCapacity];
    private int _logCount, _logNext;
    public int LogVersion { get; private set; }

    // The sim time the last Tick ran at; lets code outside one (taking over, shifting the timeline) write an edge or a log line on the same clock.
    private double _lastTickSimTime;

    /// <summary>Set when a rule starts a task so the same tick runs the new task's first Step.</summary>
    private bool _taskStartedThisTick;

    private void AppendLog(double simTime, string text)
    {
        _log[_logNext] = new LogEntry(simTime, text);
        _logNext = (_logNext + 1) % LogCapacity;
        if (_logCount < LogCapacity) _logCount++;
        LogVersion++;
    }

    /// <summary>Move every timeline instant by a rewind or a fast forward, so a restored run clocks the rest of its flight in its own history rather than against the live moment it was loaded into.</summary>
    public void ShiftTimeline(double delta)
    {
        if (!double.IsNaN(MissionStartSimTime)) MissionStartSimTime += delta;
        if (!double.IsNaN(PhaseStartSimTime)) PhaseStartSimTime += delta;
        ActiveTaskStartedAt += delta;
        _lastTickSimTime += delta;
        // Negative infinity makes the next ProgressItems call rebuild its detail text against the
        // shifted clock.
        _detailBuiltAtSimTime = double.NegativeInfinity;
        // Only slots that have been written carry text; unused slots keep their default time.
        for (var i = 0; i < _log.Length; i++)
            if (_log[i].Text is not null)
                _log[i] = _log[i] with { SimTime = _log[i].SimTime + delta };
        // The task moves its own internal timing by the same amount.
        ActiveTask?.ShiftTimeline(delta);
    }

    public void CopyLog(List<LogEntry> into)
    {
        into.Clear();
        // Index of the oldest live line. Example: _logNext 5 with 48 lines gives slot 5; _logNext
        // 3 with 3 lines gives slot 0.
        var first = (_logNext - _logCount + LogCapacity) % LogCapacity;
        for (var i = 0; i < _logCount; i++) into.Add(_log[(first + i) % LogCapacity]);
    }

    /// <summary>
    /// Serves both saving and loading: each archive call gets the current value and its result is
    /// assigned back, and log entries are replaced only when the archive is reading.
    /// </summary>
    internal void VisitRestartLog(StateCheckpointArchive archive)
    {
        LogVersion = archive.Integer(LogVersion);
        _logNext = archive.Integer(_logNext);
        _logCount = archive.Integer(_logCount);
        // The cursor is checked before the entries are visited, so the index arithmetic below
        // stays inside the 48 slots.
        if (_logNext < 0 || _logNext >= _log.Length || _logCount < 0 || _logCount > _log.Length)
            throw new ArgumentException("Invalid saved program log cursor.");
        archive.RequireLength(_log.Length);
        // All 48 slots are visited, unused ones included, not only the live lines.
        for (var i = 0; i < _log.Length; i++)
        {
            var simTime = archive.Number(_log[i].SimTime);
            var text = archive.Text(_log[i].Text);
            if (archive.IsReading) _log[i] = new LogEntry(simTime, text);
        }
        // Walks the live lines oldest first, as CopyLog does; each must have a finite time and
        // text, while unused slots go unchecked.
        for (var i = 0; i < _logCount; i++)
        {
            var entry = _log[(_logNext - _logCount + _log.Length + i) % _log.Length];
            if (!double.IsFinite(entry.SimTime) || entry.Text is null)
                throw new ArgumentException("Invalid saved program log entry.");
        }
    }

    /// <summary>
    /// A new run is unbound, at phase 0, and unstarted until its first tick.
    /// </summary>
    public ProgramRunner(MissionProgram program)
    {
        Program = program;
    }

    // A value copy that shares the immutable Program and copies the phase cursor, the armed flags, the pending edges, the log, and the task (GuidanceTask.Clone).
    private ProgramRunner(ProgramRunner other)
    {
        Program = other.Program;
        VesselId = other.VesselId;
        Background = other.Background;
        PhaseIndex = other.PhaseIndex;
        MissionStartSimTime = other.MissionStartSimTime;
        PhaseStartSimTime = other.PhaseStartSimTime;
        _firedRuleMask = other._firedRuleMask;
        _firedGlobalMask = other._firedGlobalMask;
        SeparatorFiredRoleMask = other.SeparatorFiredRoleMask;
        AnySeparatorFired = other.AnySeparatorFired;
        SplashedLatch = other.SplashedLatch;
        Succeeded = other.Succeeded;
        Failed = other.Failed;
        EndMessage = other.EndMessage;
        Paused = other.Paused;
        TakenOver = other.TakenOver;
        HoldNote = other.HoldNote;
        ActiveTask = other.ActiveTask?.Clone();
        // The clone's warp hold is carried over from the original task.
        if (other.ActiveTask is not null) ActiveTask.CarryWarpHoldFrom(other.ActiveTask);
        ActiveTaskStartedAt = other.ActiveTaskStartedAt;
        _activeTaskThen = other._activeTaskThen;
        _activeTaskOnFailure = other._activeTaskOnFailure;
        _pending.AddRange(other._pending);
        _pendingHandoff = other._pendingHandoff;
        _pendingHandoffSeparatorRole = other._pendingHandoffSeparatorRole;
        // LogEntry is a value type, so the copied array is independent of the source.
        Array.Copy(other._log, _log, LogCapacity);
        _logCount = other._logCount;
        _logNext = other._logNext;
        LogVersion = other.LogVersion;
        _lastTickSimTime = other._lastTickSimTime;
    }

    public MissionProgram Program { get; }
    public string VesselId { get; private set; }
    public bool Background { get; set; }

    /// <summary>
    /// Loading and saving go through this single sequence of calls, so both directions visit the
    /// fields in the same order.
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive a)
    {
        VesselId = a.Text(VesselId);
        Background = a.Boolean(Background);
        PhaseIndex = a.Integer(PhaseIndex);
        MissionStartSimTime = a.Number(MissionStartSimTime);
        PhaseStartSimTime = a.Number(PhaseStartSimTime);
        // Masks travel as int through unchecked casts, which keep all 32 bits on the way back to
        // uint.
        _firedRuleMask = (uint)a.Integer((int)_firedRuleMask);
        _firedGlobalMask = (uint)a.Integer((int)_firedGlobalMask);
        SeparatorFiredRoleMask = (uint)a.Integer((int)SeparatorFiredRoleMask);
        AnySeparatorFired = a.Boolean(AnySeparatorFired);
        SplashedLatch = a.Boolean(SplashedLatch);
        Succeeded = a.Boolean(Succeeded);
        Failed = a.Boolean(Failed);
        EndMessage = a.Text(EndMessage);
        Paused = a.Boolean(Paused);
        TakenOver = a.Boolean(TakenOver);
        HoldNote = a.Text(HoldNote);
        // The task and the pending handoff go through the archive as references rather than field
        // by field.
        ActiveTask = a.Reference(ActiveTask);
        ActiveTaskStartedAt = a.Number(ActiveTaskStartedAt);
        _activeTaskThen = VisitTransition(_activeTaskThen, a);
        _activeTaskOnFailure = VisitTransition(_activeTaskOnFailure, a);
        _lastTickSimTime = a.Number(_lastTickSimTime);
        _taskStartedThisTick = a.Boolean(_taskStartedThisTick);
        _pendingHandoff = a.Reference(_pendingHandoff);
        _pendingHandoffSeparatorRole = a.Text(_pendingHandoffSeparatorRole);
        // The count is checked against the 512 cap before any entry is visited.
        var pendingCount = a.Count(_pending.Count);
        if (pendingCount > PendingEdgeCapacity)
            throw new ArgumentException("Invalid pending mission action count.");
        if (a.IsReading) _pending.Clear();
        for (var i = 0; i < pendingCount; i++)
        {
            // When reading there is no edge yet, so the default edge's null action supplies the
            // fallback values passed to the archive.
            var edge = a.IsReading ? default : _pending[i];
            var kind = a.Enumeration(edge.Action?.Kind ?? ActionKind.SetThrottle);
            var value = a.Number(edge.Action?.Value ?? 0.0);
            var role = a.Text(edge.Action?.Role);
            var body = a.Text(edge.Action?.BodyId);
            var sasMode = a.Enumeration(edge.Action?.SasMode ?? SasHoldMode.Hold);
            var instance = a.Text(edge.InstanceId);
            // A loaded action is rebuilt from kind, value, role, body and SAS mode; its sound and
            // target choice are set to Click and Nearest.
            if (a.IsReading)
                _pending.Add(new ProgramRunner.PendingEdge(
                    new ProgramAction(kind, value, role, body, sasMode, ProgramSound.Click, ProgramTargetChoice.Nearest),
                    instance ?? throw new ArgumentException("Missing pending mission part.")));
        }
        // An index equal to Phases.Count is accepted: it stands for a run past its last phase.
        if (a.IsReading && (PhaseIndex < 0 || PhaseIndex > Program.Phases.Count))
            throw new ArgumentException("Invalid mission phase index.");
    }

    /// <summary>
    /// A GotoPhase target must name an existing phase; other transition kinds keep whatever index
    /// was stored.
    /// </summary>
    private RuleTransition VisitTransition(RuleTransition value, StateCheckpointArchive a)
    {
        var kind = a.Enumeration(value.Kind);
        var phase = a.Integer(value.PhaseIndex);
        var message = a.Text(value.Message);
        if (a.IsReading && kind == TransitionKind.GotoPhase &&
            (phase < 0 || phase >= Program.Phases.Count))
            throw new ArgumentException("Invalid mission transition target.");
        return new RuleTransition(kind, phase, message);
    }

    /// <summary>
    /// Used for handed-off programs; the run is marked as a background one.
    /// </summary>
    public void BindVessel(string vesselId)
    {
        VesselId = vesselId;
        Background = true;
    }

    public void BindInput(ControlInput input) =>
        ArgumentNullException.ThrowIfNull(input);

    /// <summary>
    /// Ranges from 0 to Phases.Count, where Count means the run went past its last phase.
    /// </summary>
    public int PhaseIndex { get; private set; }

    public uint FiredRuleMask => _firedRuleMask;
    public uint FiredGlobalMask => _firedGlobalMask;

    public string Name => Program.Name;

    /// <summary>True once nothing will change again (success, failure, or taken over). An ended run stops writing to its vessel at all.</summary>
    public bool Completed => Succeeded || Failed || TakenOver;

    /// <summary>True while a cinematic program is running and not paused; a paused run writes no input (see <see cref="Tick"/>).</summary>
    public bool LocksPlayerControl => Program.CinematicLock && !Completed && !Paused;

    /// <summary>True while the running, unpaused task asks to hold real time.</summary>
    public bool HoldsRealTime => !Completed && !Paused && (ActiveTask?.HoldsRealTime ?? false);

    /// <summary>The warp level the running task wants, or null when the run is ended or paused or the task has nothing to say.</summary>
    public int? WantedWarpIndex => Completed || Paused ? null : ActiveTask?.WantedWarpIndex;

    /// <summary>Player takeover through the simulator's automation input for the bound vessel.</summary>
    public void TakeOver(Simulator simulator = null)
        => TakeOver(simulator?.AutomationInputFor(VesselId));

    /// <summary>Ends the run as taken over and cuts the engine and held steering on the given input.</summary>
    public void TakeOver(ControlInput input)
    {
        // An ended run can't be taken over and gets no further log line.
        if (Completed) return;
        TakenOver = true;
        // No world is passed here, so the line is stamped with the last tick's time.
        AppendLog(_lastTickSimTime, Loc.T("player took over"));
        if (ActiveTask is not null)
        {
            HoldNote = Loc.T("player took over");
            ActiveTask = null;
        }
        // With a null input, as from a null simulator, the run ends without touching any controls.
        if (input is not null)
        {
            GuidanceKit.SetEngineOff(input);
            GuidanceKit.ClearHeldSteering(input);
        }
    }

    /// <summary>
    /// Binds the run to the world's active vessel on its first unpaused tick; a run with no vessel
    /// to resolve ends as failed.
    /// </summary>
    public void Tick(WorldState world, Simulator simulator)
    {
        if (Completed) return;
        if (Paused)
        {
            TickPaused();
            return;
        }
        VesselId ??= world.ActiveVesselId;
        var vessel = VesselId is null ? null : world.ById(VesselId);
        if (vessel is null)
        {
            // A lost vessel ends the run as failed.
            Failed = true;
            EndMessage = Loc.T("vessel lost");
            ActiveTask = null;
            return;
        }
        var context = new FlightGuidanceContext(
            vessel,
            simulator.AutomationInputFor(vessel.Id),
            world.Navigation,
            simulator.TimeWarp,
            vessel.Id == world.ActiveVesselId,
            simulator.GuidanceLog);
        // Voyage tasks may step only while the bound vessel is the active one.
        TickBound(world, new Execution(context, vessel.Id == world.ActiveVesselId));
    }

    /// <summary>
    /// Checks that the context's vessel belongs to this world and matches any bound vessel, binds
    /// to it if unbound, and always allows voyages; the paused check happens in TickBound.
    /// </summary>
    public void Tick(WorldState world, Simulator simulator, FlightGuidanceContext context)
    {
        if (!ReferenceEquals(world, simulator.State) || !world.ContainsVessel(context.Vessel))
            throw new ArgumentException("Program pilot and simulator must belong to the supplied world.", nameof(context));
        if (VesselId is not null && VesselId != context.Vessel.Id)
            throw new ArgumentException("Program is bound to a different pilot.", nameof(context));
        if (Completed) return;
        VesselId ??= context.Vessel.Id;
        TickBound(world, new Execution(context, true));
    }

    private void TickPaused()
    {
        // A paused run releases any warp hold its task has.
        ActiveTask?.ReleaseWarpHold();
    }

    private void TickBound(WorldState world, Execution execution)
    {
        if (Completed) return;
        if (Paused)
        {
            TickPaused();
            return;
        }
        var vessel = execution.Pilot.Vessel;
        // First unpaused tick: start the mission and phase clocks and log the opening phase.
        if (double.IsNaN(MissionStartSimTime))
        {
            MissionStartSimTime = world.SimTime;
            PhaseStartSimTime = world.SimTime;
            AppendLog(world.SimTime, Loc.F("phase: {0}", CurrentPhaseName()));
        }
        _lastTickSimTime = world.SimTime;

        FillContext(world, vessel);
        var tickStartPhase = PhaseIndex;
        // The task steps before any rule, against the context filled at tick start; its transition
        // may change phase, which is why the context is refilled right after.
        StepActiveTask(world, execution);
        if (Completed) return; // The task's transition can close the run this same step.
        if (PhaseIndex != tickStartPhase) FillContext(world, vessel);
        tickStartPhase = PhaseIndex;

        // Edges queued earlier are retried before the rules run, so edges queued by this tick's
        // rules wait for the next tick.
        DrainPendingEdges(world, execution);
        EvaluateRules(world, execution, Program.GlobalRules, ref _firedGlobalMask);
        if (Completed) return;
        if (PhaseIndex != tickStartPhase) FillContext(world, vessel);
        // Example: phase 0 has an Always rule with NextPhase; it enters phase 1, the context is
        // refilled, and phase 1's rules are evaluated in the same tick, until a pass changes
        // nothing or eight passes have run.
        for (var cascade = 0; cascade < MaxPhaseAdvancesPerTick; cascade++)
        {
            if (Completed || PhaseIndex >= Program.Phases.Count) break;
            var before = PhaseIndex;
            EvaluateRules(world, execution, Program.Phases[PhaseIndex].Rules, ref _firedRuleMask);
            if (PhaseIndex == before) break;    // No advance, so nothing cascades.
            FillContext(world, vessel);         // The phase changed: rebuild for the new one.
        }
        // A task a rule started this tick gets its first step in the same tick.
        if (_taskStartedThisTick)
        {
            _taskStartedThisTick = false;
            StepActiveTask(world, execution);
        }
        // Runs last, after every rule and task change of this tick.
        ApplyWarpGuard(execution);
    }

    /// <summary>A preview of the voyage the first phase starts at mission start, shown before the run begins.</summary>
    private AutoVoyageTask _previewVoyage;

    /// <summary>
    /// Finds the first phase-0 rule that carries guidance; it yields a voyage only if that guidance
    /// is AutoVoyage under an Always trigger. Example: a rule with no guidance and then an Always
    /// voyage rule gives a voyage; a non-voyage guidance rule first gives null.
    /// </summary>
    private AutoVoyageTask FirstPhaseVoyagePreview()
    {
        if (Program.Phases.Count == 0) return null;
        var rules = Program.Phases[0].Rules;
        for (var i = 0; i < rules.Count; i++)
        {
            var spec = rules[i].Guidance;
            if (spec is null) continue;
            if (spec.Kind != GuidanceTaskKind.AutoVoyage || rules[i].Trigger.Kind != TriggerKind.Always) return null;
            return new AutoVoyageTask(spec);
        }
        return null;
    }

    /// <summary>
    /// Walks the rules in order; a rule fires when its bit is clear and its trigger is met. Several
    /// rules may fire in one pass, and each one carrying guidance replaces the running task,
    /// including one started earlier in the pass.
    /// </summary>
    private void EvaluateRules(WorldState world, Execution execution, IReadOnlyList<ProgramRule> rules, ref uint firedMask)
    {
        for (var i = 0; i < rules.Count; i++)
        {
            // Bit for rule i of this list.
            uint bit = 1u << i;
            if ((firedMask & bit) != 0) continue;
            var rule = rules[i];
            if (!rule.Trigger.IsMet(in _ctx)) continue;

            // Set before the actions run. When this rule then changes phase, EnterPhase clears
            // _firedRuleMask, the same field passed by ref for phase rules, so the new phase
            // starts with every rule armed.
            firedMask |= bit;
            AppendLog(world.SimTime, rule.Label);
            for (var a = 0; a < rule.Actions.Count; a++)
                ApplyOrQueueAction(world, execution, rule.Actions[a]);
            // A rule with a handoff plans it once, tied to the role of the first separator the rule fires, if any.
            if (rule.Handoff is not null && _pendingHandoff is null)
            {
                _pendingHandoff = rule.Handoff;
                _pendingHandoffSeparatorRole = null;
                for (var a = 0; a < rule.Actions.Count; a++)
                    if (rule.Actions[a].Kind == ActionKind.FireSeparator)
                    {
                        _pendingHandoffSeparatorRole = rule.Actions[a].Role;
                        break;
                    }
            }

            // A guidance rule defers its Then transition until the task reports Done, instead of
            // applying it now.
            if (rule.Guidance is not null)
            {
                ActiveTask = GuidanceTask.Create(rule.Guidance);
                ActiveTaskStartedAt = world.SimTime;
                _activeTaskThen = rule.Then;
                _activeTaskOnFailure = rule.OnFailure;
                HoldNote = null;
                _taskStartedThisTick = true;
            }
            else if (rule.Then.Kind != TransitionKind.Stay)
            {
                ApplyTransition(world, rule.Then);
                break; // A phase change ends this pass; the outer loop re runs against the new phase.
            }
        }
    }

    /// <summary>
    /// Resolves the running task's outcome for this tick and applies the matching transition; a
    /// task keeps running across phase changes until it ends here or is replaced.
    /// </summary>
    private void StepActiveTask(WorldState world, Execution execution)
    {
        if (ActiveTask is null)
        {
            return;
        }
        GuidanceOutcome outcome;
        // A timed out task cuts the engine and held steering and resolves through the failure transition.
        if (ActiveTask.Spec.TimeoutSeconds > 0 && world.SimTime - ActiveTaskStartedAt > ActiveTask.Spec.TimeoutSeconds)
        {
            outcome = GuidanceOutcome.TimedOut;
            GuidanceKit.SetEngineOff(execution.Pilot.Input);
            GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
        }
        else
        {
            outcome = ActiveTask is AutoVoyageTask && !execution.AllowVoyage
                ? GuidanceOutcome.LostControl
                : ActiveTask.Step(world, execution.Pilot);
        }
        switch (outcome)
        {
            case GuidanceOutcome.Running: return;
            case GuidanceOutcome.Done:
                ActiveTask = null;
                HoldNote = null;
                AppendLog(world.SimTime, Loc.T("autopilot task complete"));
                // If Then is Stay, the run remains in its phase with no task.
                ApplyTransition(world, _activeTaskThen);
                return;
            default:
                // Every other outcome resolves through the failure transition; the reason is held where the panel can show it, and logged.
                ActiveTask = null;
                HoldNote = OutcomeNote(outcome);
                AppendLog(world.SimTime, OutcomeNote(outcome));
                ApplyTransition(world, _activeTaskOnFailure);
                return;
        }
    }

    /// <summary>
    /// Outcomes not listed map to an empty string, so HoldNote becomes empty rather than null.
    /// </summary>
    private static string OutcomeNote(GuidanceOutcome outcome) => outcome switch
    {
        GuidanceOutcome.TimedOut => Loc.T("guidance timed out"),
        GuidanceOutcome.InsufficientFuel => Loc.T("out of fuel"),
        GuidanceOutcome.LostControl => Loc.T("lost control"),
        GuidanceOutcome.PlayerOverrode => Loc.T("player took over"),
        GuidanceOutcome.TargetUnreachable => Loc.T("target unreachable"),
        _ => "",
    };

    /// <summary>Applies a rule's transition: stay, change phase, or end the run.</summary>
    private void ApplyTransition(WorldState world, RuleTransition t)
    {
        switch (t.Kind)
        {
            case TransitionKind.Stay: return;
            // NextPhase from the last phase goes past the end, which EnterPhase turns into
            // success.
            case TransitionKind.NextPhase: EnterPhase(world, PhaseIndex + 1, t.Message); break;
            case TransitionKind.GotoPhase: EnterPhase(world, t.PhaseIndex, t.Message); break;
            case TransitionKind.EndSuccess:
                Succeeded = true;
                EndMessage = t.Message;
                ActiveTask = null;
                // No world is passed here, so end lines use the last tick's time.
                AppendLog(_lastTickSimTime, t.Message ?? Loc.T("mission complete"));
                break;
            case TransitionKind.EndFailure:
                Failed = true;
                EndMessage = t.Message;
                ActiveTask = null;
                AppendLog(_lastTickSimTime, t.Message ?? Loc.T("mission failed"));
                break;
        }
    }

    private string CurrentPhaseName() =>
        PhaseIndex >= Program.Phases.Count ? Loc.T("complete") : Program.Phases[PhaseIndex].Name;

    /// <summary>
    /// An index past the last phase ends the run as succeeded without moving PhaseIndex or logging;
    /// a negative one is raised to 0. Entering restarts the phase clock, re-arms every phase rule
    /// and clears the hold note.
    /// </summary>
    private void EnterPhase(WorldState world, int index, string message)
    {
        if (index >= Program.Phases.Count)
        {
            Succeeded = true;
            EndMessage = message;
            ActiveTask = null;
            return;
        }
        PhaseIndex = Math.Max(0, index);
        PhaseStartSimTime = world.SimTime;
        _firedRuleMask = 0;
        HoldNote = null;
        AppendLog(world.SimTime, Loc.F("phase: {0}", CurrentPhaseName()));
    }

    /// <summary>Fills what the rule scan needs, and pays for some of it only while some unfired rule that names it is alive: apsides for time to periapsis / within, and propellant mass for the fuel floor.</summary>
    private void FillContext(WorldState world, Vessel vessel)
    {
        _ctx.Program = Program;
        _ctx.MissionElapsed = world.SimTime - MissionStartSimTime;
        _ctx.PhaseElapsed = world.SimTime - PhaseStartSimTime;
        _ctx.FillKinematics(vessel, world);
        _ctx.SeparatorFiredRoleMask = SeparatorFiredRoleMask;
        _ctx.AnySeparatorFired = AnySeparatorFired;
        _ctx.Splashed = SplashedLatch;

        bool needsApsides = false, needsFuel = false;
        ScanNeeds(Program.GlobalRules, FiredGlobalMask, ref needsApsides, ref needsFuel);
        if (PhaseIndex < Program.Phases.Count)
            ScanNeeds(Program.Phases[PhaseIndex].Rules, FiredRuleMask, ref needsApsides, ref needsFuel);
        // Interstellar vessels get a gravitational parameter of 0 for their apsides.
        if (needsApsides) _ctx.FillApsides(vessel, world.Galaxy.IsInterstellar(vessel.Id) ? 0.0 : world.EffectiveMu(vessel.PrimaryBody));
        if (needsFuel) _ctx.FillFuel(vessel);
    }

    /// <summary>
    /// Shift binds tighter than &amp;, so each test reads bit i of the mask; a clear bit means the
    /// rule is still armed and its needs count.
    /// </summary>
    private static void ScanNeeds(IReadOnlyList<ProgramRule> rules, uint firedMask, ref bool needsApsides, ref bool needsFuel)
    {
        for (var i = 0; i < rules.Count; i++)
            if (((int)firedMask & 1 << i) == 0)
            {
                var trigger = rules[i].Trigger;
                needsApsides |= trigger.NeedsApsides;
                needsFuel |= trigger.NeedsFuel;
            }
    }

    /// <summary>
    /// A part-targeted action is tried on every part instance of its role, and each instance that
    /// fails gets its own edge. Example: a role of three parts where one applies queues two edges.
    /// </summary>
    private void ApplyOrQueueAction(WorldState world, Execution execution, ProgramAction action)
    {
        // An action that targets no part applies once and is never queued.
        if (!action.TargetsPart) { action.TryApply(world, execution.Pilot, null); return; }

        var roleIndex = Program.RoleIndex(action.Role);
        if (roleIndex < 0)
            return; // A role the program does not know: nothing to apply.

        var instances = Program.Roles[roleIndex].PartInstanceIds;
        for (var i = 0; i < instances.Count; i++)
        {
            if (!action.TryApply(world, execution.Pilot, instances[i]))
                QueueEdge(action, instances[i]);
        }
    }

    /// <summary>
    /// At the 512 cap the new edge is dropped with a log line; queued edges are kept.
    /// </summary>
    private void QueueEdge(ProgramAction action, string instanceId)
    {
        if (_pending.Count >= PendingEdgeCapacity)
        {
            AppendLog(_lastTickSimTime, Loc.F("automation queue overflow: dropped {0}", action.Kind));
            return;
        }
        _pending.Add(new PendingEdge(action, instanceId));
    }

    /// <summary>
    /// Compacts the list in place, keeping order. Example: edges A, B, C where only B applies leave
    /// A and C in slots 0 and 1, and the one trailing slot is removed.
    /// </summary>
    private void DrainPendingEdges(WorldState world, Execution execution)
    {
        var kept = 0;
        for (var k = 0; k < _pending.Count; k++)
        {
            var edge = _pending[k];
            if (!edge.Action.TryApply(world, execution.Pilot, edge.InstanceId)) _pending[kept++] = edge;
        }
        _pending.RemoveRange(kept, _pending.Count - kept);
    }

    /// <summary>
    /// Exports only each edge's action kind and part instance.
    /// </summary>
    public void CopyPendingEdges(List<(ActionKind, string)> into)
    {
        into.Clear();
        for (var i = 0; i < _pending.Count; i++)
            into.Add((_pending[i].Action.Kind, _pending[i].InstanceId));
    }

    /// <summary>
    /// A restored edge carries only its kind, with value 0 and no role or body, and passes through
    /// the same 512 cap.
    /// </summary>
    public void RestorePendingEdge(ActionKind kind, string instanceId) =>
        QueueEdge(new ProgramAction(kind, 0, null, null), instanceId);

    /// <summary>Steps the warp down until one frame no longer overshoots the nearest expected rule firing or task timeout, less a lead.</summary>
    private void ApplyWarpGuard(Execution execution)
    {
        // Acts only when this pilot controls warp and warp is above level 0.
        if (!execution.Pilot.OwnsWarp) return;
        var warp = execution.Pilot.TimeWarp;
        if (warp.CommandedIndex <= 0) return;

        double eta = double.PositiveInfinity;
        eta = Math.Min(eta, MinEta(Program.GlobalRules, FiredGlobalMask));
        if (PhaseIndex < Program.Phases.Count)
            eta = Math.Min(eta, MinEta(Program.Phases[PhaseIndex].Rules, FiredRuleMask));
        // The running task's timeout counts as an upcoming event too.
        if (ActiveTask?.Spec is { TimeoutSeconds: > 0 } taskSpec)
            eta = Math.Min(eta, Math.Max(0.0, ActiveTaskStartedAt + taskSpec.TimeoutSeconds - _lastTickSimTime));
        // Without any estimate, warp is left as it is.
        if (double.IsPositiveInfinity(eta)) return;

        var safety = 0;
        // The safety counter bounds step-downs to the number of warp levels.
        while (warp.CommandedIndex > 0 && safety++ < warp.Levels.Count)
        {
            var frame = warp.CommandedRate * WarpGuardFrameSeconds;
            // The budget never falls below 1 s. Example: eta 10 s gives budget 1 s, so any rate
            // above 30 steps down.
            var budget = Math.Max(eta - WarpGuardLeadSeconds, 1.0);
            if (frame <= budget) break;
            warp.StepDown();
        }
    }

    /// <summary>
    /// Smallest time-to-fire among armed rules, estimated from the context as last filled.
    /// </summary>
    private double MinEta(IReadOnlyList<ProgramRule> rules, uint firedMask)
    {
        var best = double.PositiveInfinity;
        for (var i = 0; i < rules.Count; i++)
            if (((int)firedMask & 1 << i) == 0)
                best = Math.Min(best, rules[i].Trigger.EstimateSecondsToFire(in _ctx));
        return best;
    }

    /// <summary>
    /// Tick reads no events; the separator and splashdown latches and the handoff change only here,
    /// and an unbound run ignores all events.
    /// </summary>
    public void ObserveEvents(WorldState world)
    {
        if (VesselId is null) return;
        var events = world.SimEvents;
        for (var i = 0; i < events.Count; i++)
        {
            switch (events[i])
            {
                case StageSeparatedEvent sep when sep.OriginVesselId == VesselId:
                    AnySeparatorFired = true;
                    LatchSeparatorRole(sep.SeparatorInstanceId);
                    AttachHandoff(world, sep);
                    break;
                case SplashdownEvent s when s.VesselId == VesselId:
                    SplashedLatch = true;
                    break;
            }
        }
    }

    /// <summary>Pairs a pending handoff with the dropped vessel that carries the separator, or with the first dropped vessel otherwise.</summary>
    private void AttachHandoff(WorldState world, StageSeparatedEvent sep)
    {
        var program = _pendingHandoff;
        if (program is null) return;
        // A planned role the program knows restricts the handoff to its own separators; an unknown
        // role lets any separation match.
        if (_pendingHandoffSeparatorRole is not null)
        {
            var roleIndex = Program.RoleIndex(_pendingHandoffSeparatorRole);
            if (roleIndex >= 0)
            {
                var seps = Program.Roles[roleIndex].PartInstanceIds;
                var matched = false;
                for (var k = 0; k < seps.Count; k++)
                    if (string.Equals(seps[k], sep.SeparatorInstanceId, StringComparison.Ordinal))
                    {
                        matched = true;
                        break;
                    }
                if (!matched) return; // Another separator fired; keep waiting for the one we planned to hand off on.
            }
        }

        // The first dropped vessel that still exists is the fallback; one whose blueprint contains
        // the fired separator replaces it.
        Vessel head = null;
        for (var k = 0; k < sep.DroppedVesselIds.Count; k++)
        {
            var vessel = world.ById(sep.DroppedVesselIds[k]);
            if (vessel is null) continue;
            head ??= vessel;
            var blueprint = vessel.Blueprint;
            if (blueprint is null) continue;
            var parts = blueprint.Parts;
            for (var i = 0; i < parts.Count; i++)
                if (string.Equals(parts[i].InstanceId, sep.SeparatorInstanceId, StringComparison.Ordinal))
                {
                    head = vessel;
                    // Pushing k to the count ends the outer loop as well.
                    k = sep.DroppedVesselIds.Count;
                    break;
                }
        }
        if (head is null) return;
        var runner = new ProgramRunner(program);
        runner.BindVessel(head.Id);
        // The dropped vessel runs the handed-off program on its own input.
        head.Autopilot = runner;
        head.AutopilotInput = new ControlInput();
        // Cleared so the handoff happens only once.
        _pendingHandoff = null;
        _pendingHandoffSeparatorRole = null;
        AppendLog(_lastTickSimTime, Loc.F("handed '{0}' to {1}", program.Name, head.Name));
    }

    /// <summary>
    /// Roles past index 31 are skipped so the shift stays within 32 bits; a part listed in several
    /// roles sets each of their bits.
    /// </summary>
    private void LatchSeparatorRole(string instanceId)
    {
        var roles = Program.Roles;
        for (var r = 0; r < roles.Count && r < 32; r++)
        {
            var instances = roles[r].PartInstanceIds;
            for (var i = 0; i < instances.Count; i++)
                if (string.Equals(instances[i], instanceId, StringComparison.Ordinal))
                {
                    SeparatorFiredRoleMask |= 1u << r;
                    break;
                }
        }
    }

    /// <inheritdoc />
    public IFlightAutomation Snapshot() => new ProgramRunner(this);

    /// <summary>
    /// The task is stored as its spec plus its numeric and text state, and pending edges as kind
    /// and part pairs.
    /// </summary>
    public ProgramRunnerState ExportState()
    {
        var state = new ProgramRunnerState
        {
            VesselId = VesselId,
            PhaseIndex = PhaseIndex,
            MissionStartSimTime = MissionStartSimTime,
            PhaseStartSimTime = PhaseStartSimTime,
            FiredRuleMask = _firedRuleMask,
            FiredGlobalMask = _firedGlobalMask,
            SeparatorFiredRoleMask = SeparatorFiredRoleMask,
            AnySeparatorFired = AnySeparatorFired,
            Splashed = SplashedLatch,
            Paused = Paused,
            TakenOver = TakenOver,
            Succeeded = Succeeded,
            Failed = Failed,
            EndMessage = EndMessage,
            HoldNote = HoldNote,
            TaskSpec = ActiveTask?.Spec,
            TaskStartedAt = ActiveTaskStartedAt,
            TaskThen = _activeTaskThen,
            TaskOnFailure = _activeTaskOnFailure,
        };
        ActiveTask?.SaveState(state.TaskState);
        ActiveTask?.SaveTextState(state.TaskTextState);
        CopyPendingEdges(state.PendingEdges);
        return state;
    }

    public static ProgramRunner Restore(MissionProgram program, ProgramRunnerState state)
    {
        // PhaseIndex is clamped to an existing phase. Example: with 3 phases a saved 3 comes back
        // as 2; with none it is 0.
        var runner = new ProgramRunner(program)
        {
            VesselId = state.VesselId,
            PhaseIndex = Math.Clamp(state.PhaseIndex, 0, Math.Max(0, program.Phases.Count - 1)),
            MissionStartSimTime = state.MissionStartSimTime,
            PhaseStartSimTime = state.PhaseStartSimTime,
            _firedRuleMask = state.FiredRuleMask,
            _firedGlobalMask = state.FiredGlobalMask,
            SeparatorFiredRoleMask = state.SeparatorFiredRoleMask,
            AnySeparatorFired = state.AnySeparatorFired,
            SplashedLatch = state.Splashed,
            Paused = state.Paused,
            TakenOver = state.TakenOver,
            Succeeded = state.Succeeded,
            Failed = state.Failed,
            EndMessage = state.EndMessage,
            HoldNote = state.HoldNote,
        };
        foreach (var (kind, id) in state.PendingEdges) runner.RestorePendingEdge(kind, id);
        // A task is rebuilt only when its kind is implemented; its text state loads before its
        // numeric state.
        if (state.TaskSpec is not null && GuidanceTaskFactory.IsImplemented(state.TaskSpec.Kind))
        {
            runner.ActiveTask = GuidanceTask.Create(state.TaskSpec);
            runner.ActiveTask.LoadTextState(state.TaskTextState);
            runner.ActiveTask.LoadState(state.TaskState);
            runner.ActiveTaskStartedAt = state.TaskStartedAt;
            runner._activeTaskThen = state.TaskThen;
            runner._activeTaskOnFailure = state.TaskOnFailure;
        }
        return runner;
    }

    public IReadOnlyList<FlightScriptProgressItem> ProgressItems(WorldState world)
    {
        // A running voyage task shows the voyage's own inner progress rather than the program's phases.
        if (ActiveTask is AutoVoyageTask voyage && !Completed)
            return voyage.InnerProgressItems(world);

        // Before the run begins, a first phase that starts with a voyage previews that voyage's progress.
        if (ActiveTask is null && !Completed && double.IsNaN(MissionStartSimTime))
        {
            _previewVoyage ??= FirstPhaseVoyagePreview();
            if (_previewVoyage is not null)
                return _previewVoyage.InnerProgressItems(world);
        }

        // Detail text is rebuilt when more than 0.25 s of sim time has passed or the phase
        // changed.
        if (world.SimTime - _detailBuiltAtSimTime > 0.25 || _detailPhaseIndex != PhaseIndex)
        {
            _detailBuiltAtSimTime = world.SimTime;
            _detailPhaseIndex = PhaseIndex;
            _detailCache.Clear();
        }

        _progressItems.Clear();
        for (var i = 0; i < Program.Phases.Count; i++)
        {
            // Example: four phases at index 2 while running show Complete, Complete, Active,
            // Pending; after a failure there, phase 2 shows Pending and an extra Failed item is
            // added as Active.
            var state = i < PhaseIndex || Succeeded
                ? FlightScriptProgressState.Complete
                : i == PhaseIndex && !Completed
                    ? FlightScriptProgressState.Active
                    : FlightScriptProgressState.Pending;
            string detail = "";
            // Only the active phase gets detail text, and it is computed once per cache period.
            if (state == FlightScriptProgressState.Active && !_detailCache.TryGetValue(i, out detail))
            {
                detail = ActivePhaseDetail(world);
                _detailCache[i] = detail;
            }
            _progressItems.Add(new FlightScriptProgressItem(Program.Phases[i].Name, detail, state));
        }
        if (Failed)
            _progressItems.Add(new FlightScriptProgressItem(Loc.T("Failed"), EndMessage ?? HoldNote ?? "", FlightScriptProgressState.Active));
        return _progressItems;
    }

    /// <summary>
    /// Prefers the hold note, then the running task's status, then a description of the first armed
    /// rule in the current phase.
    /// </summary>
    private string ActivePhaseDetail(WorldState world)
    {
        if (HoldNote is not null) return HoldNote;
        var vessel = VesselId is null ? null : world.ById(VesselId);
        if (ActiveTask is not null && vessel is not null)
            return ActiveTask.StatusDetail(world, vessel);
        if (PhaseIndex >= Program.Phases.Count) return "";
        var rules = Program.Phases[PhaseIndex].Rules;
        for (var i = 0; i < rules.Count; i++)
            if (((int)FiredRuleMask & 1 << i) == 0)
                return TriggerDescriber.Describe(rules[i].Trigger, in _ctx);
        return "";
    }
}
