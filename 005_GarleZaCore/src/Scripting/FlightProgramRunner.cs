using System.Text;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>The flight-computer virtual machine. Instructions execute in fibers once per
/// automation tick. Events remain registered for the whole program, but only one event instance
/// runs at a time: a second trigger stays pending until the first instance is waiting and occurs
/// again as a rising-edge transition.</summary>
public sealed partial class FlightProgramRunner : IPilotFlightAutomation
{
    internal const int PlayerControlCheckpointVersion = 3;
    internal const int DisplayCheckpointVersion = 10;
    internal const int TrackedTargetCheckpointVersion = 11;
    internal const int WideCallFrameCheckpointVersion = 12;
    const int LegacyCallFrameSlots = 8;
    const int LegacyCallArgumentCount = 64;

    /// <summary>Work limit between checks; this stops an infinite loop without action.</summary>
    public const int InstructionsPerTick = 256;
    /// <summary>A repeat count is clamped to this, keeping the value representation integral.</summary>
    public const int MaxRepeatCount = 10000;

    /// <summary>The number of no-op ticks before a program is declared runaway.</summary>
    public const int RunawayTickLimit = 120;

    const int MessageQueueCapacity = 32;
    const int LogCapacity = 64;
    public const int PendingEdgeCapacity = 2048;
    const int PendingEdgeInitialCapacity = 64;
    const int RepeatStackCapacity = 144;
    public const double UnboundedSensorValue = 1e30;
    const double WaitWarpGuardLeadSeconds = 15;
    const double WaitWarpGuardFrameSeconds = 1.0 / 30;

    readonly CompiledFlightProgram _compiled;
    readonly double[] _parameters, _variables;
    readonly Fiber[] _fibers;
    // Fixed-size script-machine storage; its arrays are overwritten in place when a checkpoint is applied.
    // Event edge state, one-shot latches, and handoff roles.
    readonly bool[] _eventWasTrue, _eventLatched;
    readonly bool[] _handoffRoles;
    QueuedMessage[] _messages;
    bool _messagesShared;
    LogEntry[] _log;
    bool _logShared;
    List<PendingEdge> _pending;
    const int SharedFiberLimit = 64;
    ulong _sharedFibers;
    readonly double[] _expressionStack;
    int _messageRead, _messageCount;
    int _logNext, _logCount;
    readonly List<FlightScriptProgressItem> _progress = new();
    int _roundRobinStart;

    int _runawayTicks;
    string _previousBodyId;
    ProgramSensorReader _reader;
    double _lastTickSimTime;
    bool _variablesInitialized;
    const int HeldAxisCount = 5;
    const int WheelDriveAxis = 0;
    const int RcsForwardAxis = 1;
    const int RcsRightAxis = 2;
    const int RotationAxis = 3;
    const int RcsYawAxis = 4;
    readonly double[] _heldAxes = new double[HeldAxisCount];
    bool _pitchHoldEnabled;
    double _pitchHoldRadians;
    bool _pitchHoldFromPrograde;
    bool _paused;
    bool _pauseCutPending;
    bool _pausedDuringLastInterval;
    bool _messageOverflowLogged;
    ulong _randomState;
    readonly ProgramColor[] _buttonColors;
    readonly string[] _buttonTexts;
    const int NoticeCapacity = 8;
    readonly NoticeLine[] _notices = new NoticeLine[NoticeCapacity];
    string _trackedTargetId;

    bool _playerControlLocked;
    // Real input names may contain uppercase characters, space, percent, or '#', and can never
    // collide with user-defined lowercase events. Named namespaces avoid identifier separators.
    public const string RebootSignal = "rf:reboot";
    internal const string PlayerSignalPrefix = "player#";

    bool _fiberFault, _quietFault;
    /// <summary>Stores per-tick display updates until checkpoint assembly. Entries index the parallel
    /// value, peak, and source-label arrays. A cleared slot is marked with an empty label.</summary>
    public const int MaxDisplays = 12;
    readonly int[] _displaySources = new int[MaxDisplays];
    readonly double[] _displayValues = new double[MaxDisplays], _displayMaxima = new double[MaxDisplays];
    int _displayCount;
    bool _displayOverflowLogged;

    FuelTransfer _fuelTransfer;
    int _lastGuidanceOutcome = -1, _runningFiber = -1;
    readonly int[] _eventGuidanceOutcomes;
    PilotNavigationState _backgroundNavigation;

    public const int TraceCapacity = 512;
    TraceEntry[] _trace;
    bool _traceShared;
    int _traceNext, _traceCount;
    long _traceOmitted;
    Dictionary<string, ProgramBlock> _traceBlocks;
    bool _evaluatingTrace;
    string _traceConditionError;
    StringBuilder _traceValues;
    int _traceDepth;

    public double MissionStartSimTime { get; private set; } = double.NaN;

    // Visit processes actual save and exact trial-warp snapshot state. Execution positions encode in a
    // versioned schema: v2 introduced event instance identity, pending edges, navigation waits, and
    // message sender matching; v3 added player-control locks and exact voyage arrival identity; v6
    // persisted the one-event fuel transfer; v7 preserved guidance outcomes and event-held winner ids.
    // Restore rebinds role handoffs to the active vessel and resolves transfer endpoints.
    internal void VisitCheckpoint(StateCheckpointArchive a)
    {
        // Fields are read and written in this exact order in both directions, so any new field
        // must be appended behind a schema-version check. Reordering breaks every existing save.
        VesselId = a.Text(VesselId); MissionStartSimTime = a.Number(MissionStartSimTime); _paused = a.Boolean(_paused);
        _pauseCutPending = a.Boolean(_pauseCutPending); _pausedDuringLastInterval = a.Boolean(_pausedDuringLastInterval);
        TakenOver = a.Boolean(TakenOver); Succeeded = a.Boolean(Succeeded); Failed = a.Boolean(Failed);
        EndMessage = a.Text(EndMessage); LastBlockId = a.Text(LastBlockId); LastExpressionId = a.Text(LastExpressionId);
        _lastTickSimTime = a.Number(_lastTickSimTime); _previousBodyId = a.Text(_previousBodyId);
        _variablesInitialized = a.Boolean(_variablesInitialized); _roundRobinStart = a.Integer(_roundRobinStart);
        _runawayTicks = a.Integer(_runawayTicks); _pitchHoldEnabled = a.Boolean(_pitchHoldEnabled);
        _pitchHoldRadians = a.Number(_pitchHoldRadians);
        // The archive stores integers, so the 64-bit random state travels as two 32-bit halves,
        // low half first. The halves are reassembled bit for bit, so the state survives a round
        // trip exactly.
        uint low = (uint)a.Integer((int)_randomState), high = (uint)a.Integer((int)(_randomState >> 32));
        _randomState = ((ulong)high << 32) | low;
        if (a.SchemaVersion >= PlayerControlCheckpointVersion) _playerControlLocked = a.Boolean(_playerControlLocked);
        // Schemas before 5 stored only three held axes. Entries from index 3 up keep whatever
        // value they held before the read, which is zero on a freshly constructed runner.
        if (a.SchemaVersion >= 5)
        {
            _pitchHoldFromPrograde = a.Boolean(_pitchHoldFromPrograde); a.Fixed(_heldAxes);
        }
        else { a.RequireLength(3); for (int k = 0; k < 3; k++) _heldAxes[k] = a.Number(_heldAxes[k]); }
        for (int k = 0; k < _buttonColors.Length; k++) { _buttonColors[k] = (ProgramColor)a.Integer((byte)_buttonColors[k]); _buttonTexts[k] = a.Text(_buttonTexts[k]); }
        if (a.SchemaVersion >= 6) _fuelTransfer = a.Reference(_fuelTransfer);
        if (a.SchemaVersion >= 7) { _lastGuidanceOutcome = a.Integer(_lastGuidanceOutcome); a.Fixed(_eventGuidanceOutcomes); }
        if (a.SchemaVersion >= DisplayCheckpointVersion) VisitDisplays(a);
        _currentInput = a.Reference(_currentInput);

        a.Fixed(_parameters); a.Fixed(_variables); a.Fixed(_eventWasTrue); a.Fixed(_eventLatched);
        a.Fixed(_handoffRoles);
        a.RequireLength(_fibers.Length);
        // Idle fibers may be shared by reference with a snapshot. They must be unshared before any
        // field is written into them, or restoring this runner would overwrite the other runner's
        // fibers too.
        if (a.IsReading) UnshareFibers();
        foreach (var fiber in _fibers)
        {
            fiber.Active = a.Boolean(fiber.Active); fiber.Pc = a.Integer(fiber.Pc);
            fiber.WaitUntil = a.Number(fiber.WaitUntil);
            a.Fixed(fiber.RepeatPc); a.Fixed(fiber.RepeatRemaining);
            fiber.RepeatDepth = a.Integer(fiber.RepeatDepth);
            a.Fixed(fiber.CallRepeatBase); a.Fixed(fiber.ReturnPc); a.Fixed(fiber.CallArgumentBase);
            // Older saves hold 64 call arguments per fiber. On read, the wider tail is cleared so
            // no arguments from before the restore remain. This assumes CallArguments holds at
            // least 64 entries.
            if (a.SchemaVersion >= 12)
                a.Fixed(fiber.CallArguments);
            else
            {
                a.RequireLength(LegacyCallArgumentCount);
                for (int j = 0; j < LegacyCallArgumentCount; j++)
                    fiber.CallArguments[j] = a.Number(fiber.CallArguments[j]);
                if (a.IsReading)
                    Array.Clear(fiber.CallArguments, LegacyCallArgumentCount,
                        fiber.CallArguments.Length - LegacyCallArgumentCount);
            }
            fiber.CallDepth = a.Integer(fiber.CallDepth); fiber.Guidance = a.Reference(fiber.Guidance);
            fiber.GuidanceStartedAt = a.Number(fiber.GuidanceStartedAt);
            if (a.SchemaVersion >= 7) fiber.LastGuidanceOutcome = a.Integer(fiber.LastGuidanceOutcome);
            fiber.MessageData = a.Number(fiber.MessageData);
            if (a.SchemaVersion >= 2) fiber.MessageSender = a.Text(fiber.MessageSender);
        }
        _messageRead = a.Integer(_messageRead); _messageCount = a.Integer(_messageCount);
        a.RequireLength(_messages.Length);
        for (int i = 0; i < _messages.Length; i++)
        {
            // The message ring may be shared with a snapshot, so a read replaces slots through
            // MessagesForWrite. A write only emits the existing entries.
            var fiber = _messages[i];
            string name = a.Text(fiber.Name); double data = a.Number(fiber.Data);
            string sender = a.Text(fiber.SenderVesselId);
            if (a.IsReading) MessagesForWrite()[i] = new QueuedMessage(name, data, sender);
        }
        // The saved count is checked against PendingEdgeCapacity before any entry is read, so an
        // oversized count is rejected instead of being looped over.
        int pendingCount = a.Count(_pending.Count);
        if (pendingCount > PendingEdgeCapacity) throw new ArgumentException("Invalid pending program action count.");
        // The list is cleared only when it has entries, so the shared empty NoPendingEdges list is
        // never modified. New entries go through PendingForWrite.
        if (a.IsReading && _pending.Count > 0) _pending.Clear();
        for (int i = 0; i < pendingCount; i++)
        {
            // When reading, the source is the default edge with a null action. The fallback values
            // below exist only to give the archive something to pass through.
            var source = a.IsReading ? default : _pending[i];
            var action = a.Enumeration(source.Action?.Kind ?? ActionKind.SetThrottle);
            var value = a.Number(source.Action?.Value ?? 0);
            string role = a.Text(source.Action?.Role), body = a.Text(source.Action?.BodyId);
            var sasMode = a.Enumeration(source.Action?.SasMode ?? SasHoldMode.Hold);
            string instanceId = a.Text(source.InstanceId); double held = a.Number(source.Value);
            // A pending edge without an instance id cannot be matched to its event instance, so
            // the whole checkpoint is rejected.
            if (a.IsReading) PendingForWrite().Add(new PendingEdge(new ProgramAction(action, value, role, body, sasMode),
                instanceId ?? throw new ArgumentException("Missing pending program part."), held));
        }
        if (a.SchemaVersion >= 11) _trackedTargetId = a.Text(_trackedTargetId);
        // Validation runs after every field has been read, so the cross-field checks see the final
        // restored state.
        if (a.IsReading) ValidateCheckpoint();
    }

    void ValidateCheckpoint()
    {
        ValidateGuidanceOutcome(_lastGuidanceOutcome);
        foreach (int outcome in _eventGuidanceOutcomes) ValidateGuidanceOutcome(outcome);
        // _messageRead is a slot index and must stay below capacity. _messageCount may equal
        // capacity when the ring is full. Math.Max(1, ...) lets a program with no events keep
        // _roundRobinStart at 0.
        if (_messageRead is < 0 or >= MessageQueueCapacity || _messageCount is < 0 or > MessageQueueCapacity ||
            _roundRobinStart < 0 || _roundRobinStart >= Math.Max(1, _fibers.Length) ||
            _runawayTicks is < 0 or > RunawayTickLimit)
            throw new ArgumentException("Invalid program checkpoint cursor.");
        // Each fiber is checked against this program's instruction count and against this runner's
        // call-argument width.
        foreach (var fiber in _fibers)
            ValidateFiberState(new FlightProgramFiberState
            {
                Active = fiber.Active, ProgramCounter = fiber.Pc, WaitUntil = fiber.WaitUntil,
                RepeatProgramCounters = fiber.RepeatPc, RepeatRemaining = fiber.RepeatRemaining,
                RepeatDepth = fiber.RepeatDepth, CallRepeatBases = fiber.CallRepeatBase,
                ReturnProgramCounters = fiber.ReturnPc, CallArgumentBases = fiber.CallArgumentBase,
                CallDepth = fiber.CallDepth, GuidanceStartedAt = fiber.GuidanceStartedAt,
                LastGuidanceOutcome = fiber.LastGuidanceOutcome
            }, _compiled.Instructions, fiber.CallArguments.Length);
    }

    /// <summary>
    /// Every per-event array is sized from the compiled event list, with one fiber per event. A
    /// parameter missing from parameterValues keeps its default, and every value passes through
    /// NormalizeParameter.
    /// </summary>
    public FlightProgramRunner(FlightProgram program,
        IReadOnlyDictionary<string, double> parameterValues = null)
    {
        Program = program;
        _compiled = FlightProgramCompiler.Compile(program);
        _messages = new QueuedMessage[MessageQueueCapacity];
        _log = new LogEntry[LogCapacity];
        _pending = new List<PendingEdge>(PendingEdgeInitialCapacity);
        _trace = new TraceEntry[TraceCapacity];
        _traceBlocks = new(StringComparer.Ordinal);
        IndexTraceBlocks(program);
        _parameters = new double[program.Parameters.Count];
        _variables = new double[program.Variables.Count];
        _fibers = new Fiber[_compiled.Events.Count];
        _eventWasTrue = new bool[_compiled.Events.Count];
        _eventLatched = new bool[_compiled.Events.Count];
        _eventGuidanceOutcomes = new int[_compiled.Events.Count];
        // -1 marks "no guidance outcome yet", the same marker used for _lastGuidanceOutcome.
        Array.Fill(_eventGuidanceOutcomes, -1);
        _handoffRoles = new bool[program.Roles.Count];
        _expressionStack = new double[_compiled.ExpressionStackSize];
        _buttonColors = new ProgramColor[_compiled.PlayerSignals.Count];
        _buttonTexts = new string[_compiled.PlayerSignals.Count];
        _playerControlLocked = program.CinematicLock;
        ResetButtonStyles();
        for (int i = 0; i < _fibers.Length; i++) _fibers[i] = new Fiber();
        for (int i = 0; i < _parameters.Length; i++)
        {
            var parameter = program.Parameters[i];
            double raw = parameter.DefaultValue;
            if (parameterValues != null && parameterValues.TryGetValue(parameter.Name, out double value))
                raw = value;
            _parameters[i] = NormalizeParameter(parameter, raw);
        }
    }

    /// <summary>
    /// Copy constructor for snapshots. It starts from the shared empty pending list and the
    /// source's message and log rings, and CopyStateFrom then does the real copy.
    /// </summary>
    FlightProgramRunner(FlightProgramRunner source)
    {
        Program = source.Program;
        _compiled = source._compiled;
        _parameters = new double[source._parameters.Length];
        _variables = new double[source._variables.Length];
        _fibers = new Fiber[source._fibers.Length];
        _eventWasTrue = new bool[source._eventWasTrue.Length];
        _eventLatched = new bool[source._eventLatched.Length];
        _eventGuidanceOutcomes = new int[source._eventGuidanceOutcomes.Length];
        _handoffRoles = new bool[source._handoffRoles.Length];
        _pending = NoPendingEdges;
        _messages = source._messages;
        _log = source._log;
        _expressionStack = new double[source._expressionStack.Length];
        _buttonColors = new ProgramColor[source._buttonColors.Length];
        _buttonTexts = new string[source._buttonTexts.Length];
        CopyStateFrom(source);
    }

    public IFlightAutomation Snapshot(IFlightAutomation recycled)
    {
        // A recycled runner is reused only if it is a different object built from the same
        // compiled program. Its arrays are sized from that program, and copying a runner onto
        // itself would alias its own fibers.
        if (recycled is FlightProgramRunner target && !ReferenceEquals(target, this) &&
            ReferenceEquals(target._compiled, _compiled))
        {
            target.CopyStateFrom(this);
            return target;
        }
        return Snapshot();
    }

    void CopyStateFrom(FlightProgramRunner source)
    {
        Program = source.Program;
        Array.Copy(source._parameters, _parameters, _parameters.Length);
        Array.Copy(source._variables, _variables, _variables.Length);
        // Fibers below index 64 that are inactive and have no guidance are shared by reference.
        // The bit is set on both runners so that either one copies the fiber before writing to it.
        // Fibers at index 64 and above always get their own copy.
        ulong eligible = 0;
        for (int i = 0; i < _fibers.Length; i++)
        {
            var state = source._fibers[i];
            ulong bit = i < SharedFiberLimit ? 1UL << i : 0;
            if (bit != 0 && !state.Active && state.Guidance == null)
            {
                _fibers[i] = state;
                eligible |= bit; source._sharedFibers |= bit;
                continue;
            }
            var freshFiber = _fibers[i];
            // An existing target fiber is reused only if it is not shared and is not the source
            // object itself. Otherwise a fresh copy is allocated, so that data shared with another
            // runner is never written.
            if (freshFiber != null && (_sharedFibers & bit) == 0 && !ReferenceEquals(freshFiber, state))
                freshFiber.CopyFrom(state);
            else _fibers[i] = new Fiber(state);
        }
        // The mask is replaced only after the loop, because the loop above reads the previous mask
        // to decide whether a target fiber can be reused.
        _sharedFibers = eligible;
        Array.Copy(source._eventWasTrue, _eventWasTrue, _eventWasTrue.Length);
        Array.Copy(source._eventLatched, _eventLatched, _eventLatched.Length);
        Array.Copy(source._eventGuidanceOutcomes, _eventGuidanceOutcomes, _eventGuidanceOutcomes.Length);
        _lastGuidanceOutcome = source._lastGuidanceOutcome;
        Array.Copy(source._handoffRoles, _handoffRoles, _handoffRoles.Length);

        // Message and log rings are shared and copied on write.
        _messages = source._messages;
        // Both runners are flagged so that whichever one writes first copies the ring.
        _messagesShared = source._messagesShared = true;
        _log = source._log;
        _logShared = source._logShared = true;
        // Pending edges are copied entry by entry. An empty source maps to the shared empty list.
        // A non-empty one reuses this runner's own list, or allocates at least the initial
        // capacity.
        if (source._pending.Count == 0) _pending = NoPendingEdges;
        else
        {
            if (ReferenceEquals(_pending, NoPendingEdges))
                _pending = new List<PendingEdge>(Math.Max(PendingEdgeInitialCapacity, source._pending.Count));
            else _pending.Clear();
            _pending.AddRange(source._pending);
        }

        Array.Copy(source._buttonColors, _buttonColors, _buttonColors.Length);
        Array.Copy(source._buttonTexts, _buttonTexts, _buttonTexts.Length);
        Array.Copy(source._notices, _notices, NoticeCapacity);
        NoticeSerial = source.NoticeSerial;
        _messageRead = source._messageRead; _messageCount = source._messageCount;
        _logNext = source._logNext; _logCount = source._logCount;
        _roundRobinStart = source._roundRobinStart; _runawayTicks = source._runawayTicks;
        _previousBodyId = source._previousBodyId; _trackedTargetId = source._trackedTargetId;
        _reader.Context = source._reader.Context;
        _lastTickSimTime = source._lastTickSimTime;
        _variablesInitialized = source._variablesInitialized;
        VesselId = source.VesselId; MissionStartSimTime = source.MissionStartSimTime;
        _paused = source._paused; _pauseCutPending = source._pauseCutPending;
        _pausedDuringLastInterval = source._pausedDuringLastInterval;
        _messageOverflowLogged = source._messageOverflowLogged;
        CopyDisplays(source);
        TakenOver = source.TakenOver; Succeeded = source.Succeeded; Failed = source.Failed;
        EndMessage = source.EndMessage; LastBlockId = source.LastBlockId; LastExpressionId = source.LastExpressionId;
        LogVersion = source.LogVersion;
        CopyTraceFrom(source);
        _pitchHoldEnabled = source._pitchHoldEnabled; _pitchHoldRadians = source._pitchHoldRadians;
        _pitchHoldFromPrograde = source._pitchHoldFromPrograde;
        // The transfer is cloned so the snapshot never advances the source's live transfer.
        _fuelTransfer = CloneTransfer(source._fuelTransfer);
        _randomState = source._randomState; _playerControlLocked = source._playerControlLocked;
        Copy(source._heldAxes, _heldAxes);
        CopyBackgroundNavigation(source);
    }

    #region Public state

    public FlightProgram Program { get; private set; }
    public string Name => Program.Name;
    /// <summary>Null for a program that drives the whole world.</summary>
    public string VesselId { get; private set; }

    public bool Paused
    {
        get => _paused;
        set
        {
            // Only a request to stop a currently advancing program counts. Re-asserting pause,
            // replacing one pause with another, or pausing already-completed work cannot
            // retroactively remove an altitude threshold crossed during a time-warped tick.
            _pauseCutPending = value && (_pauseCutPending || (!_paused && !Completed));
            _paused = value;
        }
    }
    public bool TakenOver { get; private set; }
    public bool Succeeded { get; private set; }
    public bool Failed { get; private set; }
    public string EndMessage { get; private set; }

    public string LastBlockId { get; private set; }
    public string LastExpressionId { get; private set; }

    /// <summary>Changes only when the log content changes in an observable way: a new entry, or a
    /// ring eviction that alters which entries are visible. A no-op tick leaves it untouched so a
    /// renderer can test this number instead of comparing whole log views.</summary>
    public int LogVersion { get; private set; }

    public bool Completed => Succeeded || Failed || TakenOver;
    /// <summary>A program-owned external lockout until completion, abort, or pause. It is hardware
    /// state, never part of headless mission scoring.</summary>
    public bool LocksPlayerControl => _playerControlLocked && !Paused && !Completed;

    public bool ReadsTemperatures => _compiled.NeedsHeat;

    public bool HoldsRealTime
    {
        get
        {
            if (Paused || Completed) return false;
            foreach (var fiber in _fibers)
                if (fiber is { Active: true, Guidance: { } task } && task.HoldsRealTime)
                    return true;
            return false;
        }
    }
    public bool CommandsCraft
    {
        get
        {
            if (Paused || Completed) return false;
            if (_pitchHoldEnabled || _pending.Count > 0) return true;
            for (int k = 0; k < _heldAxes.Length; k++)
                if (_heldAxes[k] != 0) return true;
            foreach (var fiber in _fibers)
                if (fiber.Active || fiber.Guidance != null) return true;
            return false;
        }
    }
    /// <summary>The lowest warp step requested by any runnable fiber; the world runner keeps the
    /// lowest request across independent running programs.</summary>
    public int? WantedWarpIndex
    {
        get
        {
            if (Paused || Completed) return null;
            int? wanted = null;
            for (int i = 0; i < _fibers.Length; i++)
            {
                var fiber = _fibers[i];
                // A voyage task's warp request counts only while its fiber has no timed wait
                // pending (WaitUntil is NaN). Among the requests that count, the lowest index
                // wins.
                if (fiber.Active && fiber.Guidance != null &&
                    (fiber.Guidance is not AutoVoyageTask || double.IsNaN(fiber.WaitUntil)) &&
                    fiber.Guidance.WantedWarpIndex is { } guidanceWarp && (wanted == null || guidanceWarp < wanted.Value))
                    wanted = guidanceWarp;
            }
            return wanted;
        }
    }
    /// <summary>True while a runnable program can fire on prediction time. The world runner asks for
    /// its longest deadline out-of-band to keep manual warp off that edge; checkpoint warp excludes the
    /// condition-changing frame, so it cannot retroactively erase the crossing.</summary>
    public bool RequiresTriggerWarpGuard => WaitsOnSensor(coasting: false, in ProgramCoastReach.Unknown);
    /// <summary>Like <see cref="RequiresTriggerWarpGuard"/>, but ignores conditions the given coast
    /// reach keeps false.</summary>
    public bool RequiresTriggerWarpGuardOver(in ProgramCoastReach reach) => WaitsOnSensor(coasting: false, in reach);
    /// <summary>Returns true only for actual predictive control on a live vessel. An idle pilot
    /// evaluates the same paused wait every tick without needing the timewarp cap.</summary>
    public bool RequiresTriggerWarpGuardWhileCoasting => WaitsOnSensor(coasting: true, in ProgramCoastReach.Unknown);

    bool WaitsOnSensor(bool coasting, in ProgramCoastReach reach)
    {
        if (Paused || Completed) return false;
        for (int i = 0; i < _compiled.Events.Count; i++)
        {
            var handler = _compiled.Events[i];
            // Only "when" events currently false can still fire, because firing needs a rising
            // edge. Conditions the coast reach keeps false are skipped.
            if (handler.Kind == ProgramEventKind.When && !_eventWasTrue[i] && UsesLiveSensor(handler.Condition, coasting) &&
                !reach.KeepsFalse(handler.Condition))
                return true;
        }
        for (int i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            // A fiber whose program counter lies outside the instruction list is skipped instead
            // of indexed.
            if (!fiber.Active || fiber.Pc < 0 || fiber.Pc >= _compiled.Instructions.Count) continue;
            var instruction = _compiled.Instructions[fiber.Pc];
            if (instruction.Opcode == FlightOpcode.WaitUntil && UsesLiveSensor(instruction.Expression, coasting) &&
                !reach.KeepsFalse(instruction.Expression))
                return true;
        }
        return false;
    }

    #endregion

    #region Running

    /// <summary>Binds a world-scoped program to the vessel it flies.</summary>
    public void BindVessel(string vesselId) => VesselId = vesselId;

    /// <summary>Rebinds part-local state after a recoverable split renumbers the program's bound
    /// vessel. Silence and authored pitch holds stay with the staged main fragment, while paused
    /// work, held controls, and queued part actions move to ordinal-equivalent replacements.</summary>
    public void RemapPartIds(IReadOnlyDictionary<string, string> idMap)
    {
        ArgumentNullException.ThrowIfNull(idMap);
        Program = FlightProgramRoleRebinder.RemapPartIds(Program, idMap);
        // Any non-empty remap drops the fuel transfer. An empty map leaves it untouched.
        if (idMap.Count > 0) _fuelTransfer = null; // fresh endpoint test, not a retarget hack
        for (int i = 0; i < _pending.Count; i++)
        {
            var edge = _pending[i];
            // Only edges whose id actually changes are rewritten, through PendingForWrite, so an
            // unchanged or shared list is left alone.
            if (idMap.TryGetValue(edge.InstanceId, out string remapped) && remapped != edge.InstanceId)
                PendingForWrite()[i] = edge with { InstanceId = remapped };
        }
    }

    /// <summary>Sets the control input the program writes to.</summary>
    public void BindInput(ControlInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        _currentInput = input;
    }
    ControlInput _currentInput;
    internal ControlInput CheckpointInput => _currentInput;
    internal void RebindCheckpointInput(ControlInput input) => _currentInput = input;

    /// <summary>A parameter's current value; for a deserialized program, the saved value.</summary>
    public double ParameterValue(int index) => _parameters[index];

    /// <summary>A variable's current value, for the same reason.</summary>
    public double VariableValue(int index) => _variables[index];

    /// <summary>Returns a terminal program to its entry program counter. Compiled instructions and
    /// parameters are retained; script variables, handoff roles, message queue, held controls,
    /// runaway counter, and completion state are restored to the same as-new state as constructing
    /// this same program instance.</summary>
    public void Reboot()
    {
        _fiberFault = false;
        _runningFiber = -1;
        _variablesInitialized = false;
        Array.Clear(_variables);
        // Fresh fibers are allocated instead of reset in place, because existing ones may be
        // shared with a snapshot. The sharing mask is cleared to match.
        for (int i = 0; i < _fibers.Length; i++) _fibers[i] = new Fiber();
        _sharedFibers = 0;
        Array.Clear(_eventWasTrue);
        Array.Clear(_eventLatched);
        Array.Fill(_eventGuidanceOutcomes, -1);
        _lastGuidanceOutcome = -1;
        Array.Clear(_handoffRoles);
        // The message ring is taken for writing first, so that a ring shared with a snapshot is
        // not cleared under it.
        Array.Clear(MessagesForWrite());
        _messageRead = 0; _messageCount = 0; _messageOverflowLogged = false;
        if (_pending.Count > 0) _pending.Clear();
        _fuelTransfer = null; ResetButtonStyles();
        ClearDisplayTable();
        Array.Clear(_heldAxes);
        _pitchHoldEnabled = false; _pitchHoldRadians = 0;
        _pitchHoldFromPrograde = false;
        _runawayTicks = 0; _roundRobinStart = 0;
        _previousBodyId = null; _trackedTargetId = null;
        _paused = false; _pauseCutPending = false; _pausedDuringLastInterval = false;
        _playerControlLocked = Program.CinematicLock;
        TakenOver = false; Succeeded = false; Failed = false; EndMessage = null;
        MissionStartSimTime = double.NaN;
        // The log is kept across a reboot. The entry is stamped with the last tick time, which
        // Reboot leaves unchanged.
        AppendLog(_lastTickSimTime, Loc.T("program rebooted"), null, ProgramColor.Default);
    }

    /// <summary>Hands the vessel back to the player. The program ends as done; the player keeps
    /// whatever state the script left the controls in. Releasing the held throttle and action holds
    /// here is what "hands the vessel back" means: with a program at the helm, ControlInput.Reset
    /// no longer clears controls, so without this they would outlive the program object.</summary>
    public void TakeOver(Simulator simulator = null)
    {
        // Without a simulator, the input bound by the last tick or BindInput is used.
        TakeOver(simulator != null ? simulator.AutomationInputFor(VesselId) : _currentInput);
    }

    /// <summary>Hands the vessel back to the player through the given control input.</summary>
    public void TakeOver(ControlInput input)
    {
        // A second takeover, or a takeover after success or failure, changes nothing and logs
        // nothing.
        if (Completed) return;
        TakenOver = true;
        _fuelTransfer = null; // an in-flight transfer cannot run from outside any running program
        _pitchHoldEnabled = false;
        CancelGuidance();
        ReleaseHeldAxes(input);
        // With no input, only the program's own state is released. The engine and held steering
        // are left as they are.
        if (input != null)
        {
            GuidanceKit.SetEngineOff(input);
            GuidanceKit.ClearHeldSteering(input);
        }
        AppendLog(_lastTickSimTime, Loc.T("player took over"), null, ProgramColor.Default);
    }

    /// <summary>Advances the program by one tick.</summary>
    public void Tick(WorldState world, Simulator simulator)
    {
        if (Completed) return;

        // A program with no bound vessel flies whichever vessel is active. The input is rebound
        // before the vessel check, so even a "vessel lost" failure refers to the current input.
        string vesselId = VesselId ?? world.ActiveVesselId;
        var vessel = vesselId == null ? null : world.ById(vesselId);
        _currentInput = simulator.AutomationInputFor(vesselId);
        if (vessel == null) { Fail(world.SimTime, Loc.T("vessel lost"), LastBlockId); return; }

        bool controlled = vessel.Id == world.ActiveVesselId;
        var navigation = NavigationFor(world, vessel);
        var pilot = new FlightGuidanceContext(vessel, _currentInput, navigation, simulator.TimeWarp,
            controlled, simulator.GuidanceLog);
        // The program controls its vessel when that vessel is active, or when it has navigation
        // separate from the world's own.
        TickBound(world, new Execution(simulator, pilot, controlled || !ReferenceEquals(navigation, world.Navigation)));
    }

    /// <summary>Advances this resident pilot with request-owned services. The owning World must
    /// already be checkpointed, and no ordinary world time may advance in between.</summary>
    public void Tick(WorldState world, Simulator simulator, FlightGuidanceContext context)
    {
        // These checks run before the Completed test, so a mismatched world or pilot throws even
        // for a finished program.
        if (!ReferenceEquals(world, simulator.State) || !world.ContainsVessel(context.Vessel))
            throw new ArgumentException("Program pilot and simulator must belong to the supplied world.",
                nameof(context));
        if (VesselId != null && VesselId != context.Vessel.Id)
            throw new ArgumentException("Program is bound to a different pilot.", nameof(context));
        if (Completed) return;

        // An unbound program binds to this pilot on its first tick and stays bound afterwards.
        VesselId ??= context.Vessel.Id;
        TickBound(world, new Execution(simulator, context, AllowVoyage: true));
    }

    void TickBound(WorldState world, Execution execution)
    {
        _currentInput = execution.Pilot.Input;
        try { TickCore(world, execution); }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException
            or AccessViolationException))
        {
            Fail(world.SimTime, Loc.F("program stopped: runtime error ({0})", exception.GetType().Name),
                LastBlockId);
        }
    }

    #endregion
}
