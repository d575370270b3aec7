/*
 * Turns a FlightProgram's event stacks, operations, variable initial values and formulas into one
 * flat list of FlightInstruction records, plus small stack-machine expression programs, and throws
 * an ArgumentException with a localized message on any malformed or oversized input. CompileCore
 * drives a single CompilerState through variable initializers, then every event stack, then every
 * operation, and appends all their code to one shared instruction list, so each entry point is an
 * index into it. Control flow is emitted with target 0 and patched through field A once the end of
 * a body is known. A stack of loop frames collects break and continue jumps until their loop
 * closes. While walking, the state counts blocks and expression nodes, tracks the deepest
 * expression stack and records which sensor groups are read; these totals are checked against
 * fixed limits and copied into the result.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public static class FlightProgramCompiler
{
    /// <summary>
    /// Bit set in field B of an Ask instruction when the answer goes into a program variable rather
    /// than a parameter; it is combined with AskPauseFlag by bitwise or.
    /// </summary>
    public const int AskVariableFlag = 1;
    /// <summary>
    /// Bit set in field B of an Ask instruction when the block asks for a pause; with
    /// AskVariableFlag also set the field holds 1 | 2 = 3.
    /// </summary>
    public const int AskPauseFlag = 2;

    /// <summary>
    /// Upper bound on the shared instruction list, checked only after the whole program has been
    /// compiled.
    /// </summary>
    private const int MaxInstructions = 4096;

    /// <summary>
    /// Runs the full compilation and throws on the first problem, discarding the compiled result,
    /// so a program that passes here also compiles with Compile.
    /// </summary>
    public static void Validate(FlightProgram program) => CompileCore(program);

    public static CompiledFlightProgram Compile(FlightProgram program) => CompileCore(program);

    /// <summary>
    /// A minimal program with one start event stack, built on first use and reused as the scope for
    /// every standalone formula; such formulas can name only what this program defines.
    /// </summary>
    private static readonly Lazy<FlightProgram> StandaloneScope = new(() => new FlightProgram(
        "Formula",
        [new ProgramEventStack("start", "Launch", ProgramEventKind.OnStart, [])]));

    public static CompiledProgramExpression CompileStandalone(
        ProgramExpression expression,
        ProgramType? expected,
        out ProgramSensorNeeds needs)
    {
        // A fresh state per call keeps counts and sensor flags from leaking between formulas; the
        // button list is empty because only an expression is compiled here.
        var state = new CompilerState(StandaloneScope.Value, []);
        // No operation and depth 0, so the formula sees no operation slots; a non-null expected
        // type makes any result of another type throw.
        var compiled = state.CompileExpression(expression, expected, null, 0);
        // Checked after compiling, so a formula over 2048 nodes is walked in full before it is
        // rejected; CompileCore applies the same limit to a whole program.
        if (state.ExpressionCount > 2048)
        {
            throw new ArgumentException(Loc.F("formula exceeds {0} expression nodes", 2048));
        }
        // The sensor flags raised while compiling tell the caller which groups of sensor data the
        // formula reads.
        needs = new ProgramSensorNeeds(
            state.NeedsApsides,
            state.NeedsFuel,
            state.NeedsBurnBudget,
            state.NeedsHeat,
            state.NeedsLink);
        return compiled;
    }

    private static CompiledFlightProgram CompileCore(FlightProgram program)
    {
        // Signal names are gathered before the state exists because SetButtonColor and
        // SetButtonText blocks find their button by position in this array; colors fills in
        // parallel, one entry per name.
        var colors = new List<ProgramColor>();
        var names = PlayerSignalNames(program, colors);
        var state = new CompilerState(program, names);
        // Part types are rejected for parameters and variables before any initializer is compiled,
        // so such a declaration fails with its own message rather than as a type mismatch.
        for (var index = 0; index < program.Parameters.Count; index++)
        {
            if (program.Parameters[index].Type.Kind == ProgramValueKind.Part)
            {
                throw new ArgumentException(Loc.F("parameter '{0}' cannot hold a part", program.Parameters[index].Name));
            }
        }

        for (var index = 0; index < program.Variables.Count; index++)
        {
            if (program.Variables[index].Type.Kind == ProgramValueKind.Part)
            {
                throw new ArgumentException(Loc.F("variable '{0}' cannot hold a part", program.Variables[index].Name));
            }
        }

        // Initial values are compiled with no operation, so they can use parameters, variables,
        // roles and sensors but no operation slot, and each must produce exactly the declared
        // type.
        var variables = new CompiledProgramExpression[program.Variables.Count];
        for (var index = 0; index < variables.Length; index++)
        {
            variables[index] = state.CompileExpression(
                program.Variables[index].InitialValue,
                program.Variables[index].Type,
                null,
                0);
        }

        // Event stacks are compiled in program order; each CompiledEventStack keeps the index
        // where its code starts, and its position in events matches its position in
        // program.EventStacks.
        var events = new CompiledEventStack[program.EventStacks.Count];
        for (var index = 0; index < program.EventStacks.Count; index++)
        {
            var source = program.EventStacks[index];
            // Ids, labels and message rules are checked before any code is emitted for this stack.
            ValidateEvent(source);
            // Player signal and key events turn on NeedsLink even when no sensor asks for link
            // data.
            state.MarkEvent(source.Kind);
            // The condition becomes its own expression program and emits no instructions, so entry
            // can be read after it without leaving a gap.
            var condition = source.Condition == null
                ? null
                : state.CompileExpression(source.Condition, ProgramType.Boolean, null, 0);
            var entry = state.Instructions.Count;
            state.CompileBlocks(source.Blocks, null, 0);
            // Stop closes the stack's code so that execution never runs on into the next stack's
            // instructions; it carries the stack id where other instructions carry a block id.
            state.Add(new FlightInstruction(FlightOpcode.Stop, 0, 0, null, null, null, null, null, source.Id));
            events[index] = new CompiledEventStack(
                source.Id,
                source.Label,
                source.Kind,
                entry,
                condition,
                source.Message,
                source.Role,
                source.BodyId,
                source.Intercept,
                source.HideInFlight);
        }

        // Operations follow all event stacks; an operation's index in operations equals its index
        // in program.Operations, which is the index that Call instructions carry.
        var operations = new CompiledOperation[program.Operations.Count];
        for (var index = 0; index < program.Operations.Count; index++)
        {
            var source = program.Operations[index];
            var entry = state.Instructions.Count;
            // The operation is passed down so that its slots resolve inside its blocks; Return
            // blocks are accepted only when it is non-null.
            state.CompileBlocks(source.Blocks, source, 0);
            // A trailing Return ends an operation whose blocks run off the end without an explicit
            // Return block.
            state.Add(new FlightInstruction(FlightOpcode.Return, 0, 0, null, null, null, null));
            // Locals stays null when the operation declares none. Local initial values are
            // compiled with no operation, so they cannot read the operation's own parameters or
            // other locals.
            CompiledProgramExpression[]? locals = null;
            if (source.Locals.Count > 0)
            {
                locals = new CompiledProgramExpression[source.Locals.Count];
                for (var local = 0; local < locals.Length; local++)
                {
                    locals[local] = state.CompileExpression(
                        source.Locals[local].InitialValue, source.Locals[local].Type, null, 0);
                }
            }
            // Entry is where this operation's first instruction sits in the shared list.
            operations[index] = new CompiledOperation(source.Name, entry, source.Parameters.Count, locals);
        }

        // The three limits are checked only once everything is compiled, so each count covers
        // initializers, events and operations together; blocks inside Disabled groups still add to
        // the block and expression counts.
        if (state.BlockCount > 512)
        {
            throw new ArgumentException(Loc.F("program exceeds {0} blocks", 512));
        }
        if (state.ExpressionCount > 2048)
        {
            throw new ArgumentException(Loc.F("program exceeds {0} expression nodes", 2048));
        }
        if (state.Instructions.Count > MaxInstructions)
        {
            throw new ArgumentException(Loc.F("program exceeds {0} compiled instructions", MaxInstructions));
        }
        // Keys are gathered last, with their intercept flags in a parallel list, so
        // intercepts.ToArray() lines up index for index with keyNames.
        var intercepts = new List<bool>();
        var keyNames = PlayerKeyNames(program, intercepts);
        // The repeat slot count, the deepest expression stack and the sensor flags are totals over
        // the whole program.
        return new CompiledFlightProgram(
            program,
            state.Instructions.ToArray(),
            events,
            operations,
            variables,
            state.RepeatSlots,
            state.ExpressionStackSize,
            state.NeedsApsides,
            state.NeedsFuel,
            state.NeedsBurnBudget,
            state.NeedsHeat,
            state.NeedsLink,
            names,
            colors.ToArray(),
            keyNames,
            intercepts.ToArray());
    }

    /// <summary>
    /// Collects each distinct key message of the OnPlayerKey stacks in first-seen order and skips
    /// stacks without a message. When several stacks share a key, their intercept flags are
    /// combined with or, so a key is intercepted if any of its stacks intercepts it: false and then
    /// true for the same key leaves true.
    /// </summary>
    private static string[] PlayerKeyNames(FlightProgram program, List<bool> intercepts)
    {
        var names = new List<string>();
        for (var index = 0; index < program.EventStacks.Count; index++)
        {
            var stack = program.EventStacks[index];
            if (stack.Kind != ProgramEventKind.OnPlayerKey || stack.Message == null)
            {
                continue;
            }
            // IndexOf compares strings ordinally, so keys that differ only in case stay separate
            // entries.
            var at = names.IndexOf(stack.Message);
            if (at < 0) { names.Add(stack.Message); intercepts.Add(stack.Intercept); }
            else { intercepts[at] |= stack.Intercept; }
        }
        return names.ToArray();
    }

    /// <summary>The player signals the program reacts to: one button row apiece, with or without a label.</summary>
    private static string[] PlayerSignalNames(FlightProgram program, List<ProgramColor> colors)
    {
        // names and colors grow together, so a button's index is the same in both lists.
        var names = new List<string>();
        for (var index = 0; index < program.EventStacks.Count; index++)
        {
            var stack = program.EventStacks[index];
            if (stack.Kind != ProgramEventKind.OnPlayerSignal || stack.Message == null)
            {
                continue;
            }
            var at = names.IndexOf(stack.Message);
            // The first stack that names a signal sets its color, and a later stack can only
            // replace a Default color: Default then Red gives Red, but Red then Blue keeps Red.
            if (at < 0) { names.Add(stack.Message); colors.Add(stack.Color); }
            else if (colors[at] == ProgramColor.Default) { colors[at] = stack.Color; }
        }
        return names.ToArray();
    }

    /// <summary>
    /// Checks one event stack's text fields and whether its kind fits its message, condition and
    /// intercept flag. The message rule depends on the kind: a message event or a labelled player
    /// signal needs an identifier, a player key must be allowed and not blocked by the hotkey
    /// table, and any other kind takes up to 80 characters of free text.
    /// </summary>
    private static void ValidateEvent(ProgramEventStack source)
    {
        Identifier(source.Id, Loc.T("event id"));
        DisplayText(source.Label, 80, Loc.T("event label"));
        // An empty-string signal message skips the identifier check, which allows a player signal
        // with an unlabelled button; a null one passes here and is caught by the switch below.
        if (source.Kind == ProgramEventKind.OnMessage ||
            (source.Kind == ProgramEventKind.OnPlayerSignal && source.Message != ""))
        {
            OptionalIdentifier(source.Message, Loc.T("event message"));
        }
        else if (source.Kind == ProgramEventKind.OnPlayerKey)
        {
            // The blocked check runs first, so a reserved key is reported by name rather than as
            // merely unsupported.
            if (ProgramHotkeys.IsBlocked(source.Message))
            {
                throw new ArgumentException(Loc.F("event '{0}' cannot use the {1} key", source.Label, source.Message));
            }
            if (!ProgramHotkeys.IsAllowed(source.Message))
            {
                throw new ArgumentException(Loc.F("event '{0}' needs a supported key", source.Label));
            }
        }
        else
        {
            OptionalBounded(source.Message, 80, Loc.T("event message"));
        }
        OptionalBounded(source.Role, 80, Loc.T("event role"));
        OptionalBounded(source.BodyId, 80, Loc.T("event body"));
        // Cases are tried in order, so the null-signal case runs before the key-signal case and
        // Message! is never null when IsKeySignal is called.
        switch (source.Kind)
        {
            case ProgramEventKind.When when source.Condition == null:
                throw new ArgumentException(Loc.F("event '{0}' needs a condition", source.Label));
            case ProgramEventKind.OnMessage when string.IsNullOrWhiteSpace(source.Message):
                throw new ArgumentException(Loc.F("event '{0}' needs a message name", source.Label));
            case ProgramEventKind.OnPlayerSignal when source.Message == null:
                throw new ArgumentException(Loc.F("event '{0}' needs a signal name", source.Label));
            case ProgramEventKind.OnPlayerSignal when
                ProgramHotkeys.IsKeySignal(source.Message!):
                throw new ArgumentException(Loc.F("event '{0}' cannot name a button \"{1}...\"", source.Label, "key:"));
        }
        // Intercept is accepted only on key events; any other kind with Intercept set is rejected.
        if (source.Intercept && source.Kind != ProgramEventKind.OnPlayerKey)
        {
            throw new ArgumentException(Loc.F("event '{0}' cannot intercept a key", source.Label));
        }
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only text and text longer than maximum, so a valid value
    /// has 1 to maximum characters.
    /// </summary>
    private static void Bounded(string value, int maximum, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
        {
            throw new ArgumentException(Loc.F("{0} must be 1–{1} characters", label, maximum));
        }
    }

    /// <summary>
    /// The length and visibility rules live in FlightProgram.IsSafeDisplayText; this method only
    /// turns a failure into the labelled error.
    /// </summary>
    private static void DisplayText(string value, int maximum, string label)
    {
        if (!FlightProgram.IsSafeDisplayText(value, maximum))
        {
            throw new ArgumentException(Loc.F("{0} must be 1–{1} visible characters", label, maximum));
        }
    }

    /// <summary>
    /// Null passes; a non-null value, even an empty one, only has to be no longer than maximum.
    /// </summary>
    private static void OptionalBounded(string? value, int maximum, string label)
    {
        if (value != null && value.Length > maximum)
        {
            throw new ArgumentException(Loc.F("{0} exceeds {1} characters", label, maximum));
        }
    }

    /// <summary>
    /// The character rules live in FlightProgram.IsIdentifier.
    /// </summary>
    private static void Identifier(string value, string label)
    {
        if (!FlightProgram.IsIdentifier(value))
        {
            throw new ArgumentException(Loc.F("{0} has unsupported characters", label));
        }
    }

    /// <summary>
    /// Null skips the check, but an empty string is still handed to Identifier.
    /// </summary>
    private static void OptionalIdentifier(string? value, string label)
    {
        if (value != null)
        {
            Identifier(value, label);
        }
    }

    /// <summary>
    /// Names a type for error messages; a number type is described by its unit name, so a mismatch
    /// reads like Seconds, expected Radians.
    /// </summary>
    private static string Describe(ProgramType type) => type.Kind switch
    {
        ProgramValueKind.Boolean => Loc.T("boolean"),
        ProgramValueKind.Part => Loc.T("part"),
        _ => type.Unit.ToString(),
    };

    /// <summary>
    /// Holds everything a compilation shares: the growing instruction list, the running counters
    /// and sensor flags, the stack of enclosing loops for break and continue, and the stack of
    /// enclosing Verbose trace scopes. One instance serves a whole program, so counters and
    /// RepeatSlots accumulate across all event stacks and operations.
    /// </summary>
    private sealed class CompilerState
    {
        private readonly FlightProgram _program;
        private readonly string[] _buttonNames;
        /// <summary>
        /// The innermost loop is last; a frame is pushed before a Repeat or While body and popped
        /// after it.
        /// </summary>
        private readonly List<LoopFrame> _loops = [];
        /// <summary>
        /// The innermost Verbose scope is last; every instruction added while this list is
        /// non-empty gets a copy of it.
        /// </summary>
        private readonly List<FlightTraceScope> _traceScopes = [];

        public CompilerState(FlightProgram program, string[] buttonNames)
        {
            _program = program;
            _buttonNames = buttonNames;
        }

        public List<FlightInstruction> Instructions { get; } = [];
        /// <summary>
        /// Starts at 1 so the reported size also covers single-value expressions built without
        /// CompileExpression, such as literal action values and part settle tests.
        /// </summary>
        public int ExpressionStackSize { get; private set; } = 1;
        public int BlockCount { get; private set; }
        public int ExpressionCount { get; private set; }
        /// <summary>
        /// The next free repeat counter slot; each Repeat takes a new one, so the final value is
        /// the number of slots the program needs.
        /// </summary>
        public int RepeatSlots { get; private set; }
        public bool NeedsApsides { get; private set; }
        public bool NeedsFuel { get; private set; }
        public bool NeedsBurnBudget { get; private set; }
        public bool NeedsHeat { get; private set; }
        public bool NeedsLink { get; private set; }

        /// <summary>
        /// Every instruction goes through here so that instructions inside Verbose blocks carry the
        /// active scopes; the list is copied into a new array each time, so later pops leave
        /// instructions already added unchanged.
        /// </summary>
        public void Add(FlightInstruction instruction)
        {
            Instructions.Add(_traceScopes.Count == 0
                ? instruction
                : instruction with { TraceScopes = [.. _traceScopes] });
        }

        /// <summary>
        /// Depth 0 is a stack's or operation's top level and each nested body adds one, so bodies
        /// down to depth 16 are accepted and a body at depth 17 throws.
        /// </summary>
        public void CompileBlocks(IReadOnlyList<ProgramBlock> blocks, ProgramOperation? operation, int depth)
        {
            if (depth > 16)
            {
                throw new ArgumentException(Loc.F("block nesting exceeds {0}", 16));
            }
            for (var index = 0; index < blocks.Count; index++)
            {
                CompileBlock(blocks[index], operation, depth);
            }
        }

        private void CompileBlock(ProgramBlock block, ProgramOperation? operation, int depth)
        {
            // Counted before any check, so every block, including comments and blocks inside
            // Disabled groups, counts toward the 512-block limit.
            BlockCount++;
            Identifier(block.Id, Loc.T("block id"));
            // ShowValue and ShowGauge names are display labels of up to 32 visible characters
            // after trimming; other kinds treat the name as an identifier, except that
            // SetButtonColor and SetButtonText accept an empty name for the unlabelled button.
            if (block.Kind is ProgramBlockKind.ShowValue or ProgramBlockKind.ShowGauge)
            {
                if (string.IsNullOrWhiteSpace(block.Name))
                {
                    throw Missing(block, Loc.T("a name to show"));
                }
                DisplayText(block.Name!.Trim(), 32, Loc.T("display name"));
            }
            else if (block.Name != "" || !(block.Kind is ProgramBlockKind.SetButtonColor or ProgramBlockKind.SetButtonText))
            {
                OptionalIdentifier(block.Name, Loc.T("block name"));
            }
            // Every message is capped at 256 characters first; the checks that follow decide
            // whether it must be an identifier or visible text.
            OptionalBounded(block.Message, 256, Loc.T("block message"));
            if (block.Kind is ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage && block.Message != null)
            {
                // A message name is an identifier; every other type of block takes free prose.
                Identifier(block.Message, Loc.T("message name"));
            }
            else if (block.Message != null && (block.Message != "" || block.Kind != ProgramBlockKind.SetButtonText))
            {
                // An empty message passes only on SetButtonText; on every other kind a non-null
                // message must be visible text.
                DisplayText(block.Message, 256, Loc.T("block message"));
            }
            // Each flag is allowed only on the kind that uses it: Notice on Log, WaitForCompletion
            // on Action, NoElse on an If with no else body.
            if (block.Notice && block.Kind != ProgramBlockKind.Log)
            {
                throw new ArgumentException(Loc.F("block '{0}' cannot be a notice", block.Id));
            }
            if (block.WaitForCompletion && block.Kind != ProgramBlockKind.Action)
            {
                throw new ArgumentException(Loc.F("block '{0}' cannot wait for completion", block.Id));
            }
            if (block.NoElse && (block.Kind != ProgramBlockKind.If || block.ElseBody.Count > 0))
            {
                throw new ArgumentException(Loc.F("block '{0}' cannot drop an else branch it uses", block.Id));
            }
            switch (block.Kind)
            {
                case ProgramBlockKind.Action:
                {
                    if (block.Action == null)
                    {
                        throw Missing(block, Loc.T("action"));
                    }
                    // A named target vessel needs a non-blank name of up to 80 visible characters
                    // after trimming.
                    if (block.Action.Kind == ActionKind.SetTargetVessel &&
                        block.Action.Target == ProgramTargetChoice.Named)
                    {
                        if (string.IsNullOrWhiteSpace(block.Action.TargetName))
                        {
                            throw Missing(block, Loc.T("rocket name"));
                        }
                        DisplayText(block.Action.TargetName.Trim(), 80, Loc.T("rocket name"));
                    }
                    // A command that targets no part (a bare thrust setting, a tuning) leaves the
                    // slot blank rather than naming a part.
                    var part = PartSource.None;
                    if (block.Action.TargetsPart)
                    {
                        // Handoff commands always name a program role, even inside an operation;
                        // other part commands go through ResolvePart, where an operation's part
                        // slot is tried first.
                        part = block.Action.Kind is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff
                            ? new PartSource(_program.RoleIndex(block.Action.Role), false)
                            : ResolvePart(block.Action.Role, operation);
                        if (!part.IsValid)
                        {
                            throw new ArgumentException(Loc.F("block '{0}' needs a valid part role", block.Id));
                        }
                    }
                    var wait = block.WaitForCompletion;
                    // Waiting needs a command type that supports it and a resolved part, since the
                    // wait watches that part.
                    if (wait && !(ProgramActionTypes.CanWaitForCompletion(block.Action.Kind) && part.IsValid))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' cannot wait for this command", block.Id));
                    }
                    CompiledProgramExpression? value = null;
                    // A command with a value type takes either the block's formula, checked
                    // against that type, or the action's stored literal when no formula is given.
                    var actionValueType = ProgramActionTypes.ValueType(block.Action.Kind);
                    if (actionValueType is { } valueType)
                    {
                        value = block.Value == null
                            ? CompileLiteralActionValue(block.Action, block.Id)
                            : CompileExpression(block.Value, valueType, operation, 0);
                    }
                    CompiledProgramExpression[]? arguments = null;
                    // SetSasMode takes either no arguments or exactly two values in radians; any
                    // other count throws.
                    if (block.Action.Kind == ActionKind.SetSasMode && block.Arguments.Count > 0)
                    {
                        if (block.Arguments.Count != 2)
                        {
                            throw new ArgumentException(Loc.F("block '{0}' needs SAS offset and calibration", block.Id));
                        }
                        arguments = new CompiledProgramExpression[2];
                        for (var index = 0; index < arguments.Length; index++)
                        {
                            arguments[index] = CompileExpression(
                                block.Arguments[index],
                                ProgramType.Number(ProgramUnit.Radians),
                                operation,
                                0);
                        }
                    }
                    else if (block.Action.Kind == ActionKind.StartFuelTransfer)
                    {
                        // A fuel transfer always needs exactly one part-typed argument for the
                        // destination.
                        if (block.Arguments.Count != 1)
                        {
                            throw new ArgumentException(Loc.F("block '{0}' needs a destination part", block.Id));
                        }
                        arguments =
                        [
                            CompileExpression(block.Arguments[0], ProgramType.Part, operation, 0),
                        ];
                    }
                    // A role goes in field A with B at zero; an operation slot goes in B as slot
                    // plus one with A at zero, so slot 2 gives B = 3 and B = 0 means no slot. With
                    // no part, A = max(0, -1) = 0 and B = 0.
                    Add(new FlightInstruction(
                        FlightOpcode.Action,
                        part.IsArgument ? 0 : Math.Max(0, part.Index),
                        part.IsArgument ? part.Index + 1 : 0,
                        block.Action,
                        null,
                        value,
                        arguments,
                        null,
                        block.Id));
                    // The wait is a separate WaitUntil placed right after the action; its
                    // condition is true once the part stops moving.
                    if (wait)
                    {
                        Add(new FlightInstruction(
                            FlightOpcode.WaitUntil, 0, 0, null, null, PartSettled(part, block.Id), null, null, block.Id));
                    }
                    break;
                }
                case ProgramBlockKind.SetVariable:
                {
                    // A local of the current operation takes precedence over a program variable of
                    // the same name; outside an operation, local is null and the program variable
                    // path runs.
                    var local = operation?.LocalIndex(block.Name);
                    if (local is >= 0)
                    {
                        if (block.Value == null)
                        {
                            throw Missing(block, Loc.T("value"));
                        }
                        // The slot index, not the local index, addresses the value and gives the
                        // type the value must match.
                        var slot = operation!.SlotIndex(block.Name);
                        Add(new FlightInstruction(
                            FlightOpcode.SetLocal,
                            slot,
                            0,
                            null,
                            null,
                            CompileExpression(
                                block.Value,
                                operation.SlotType(slot),
                                operation,
                                0),
                            null,
                            null,
                            block.Id));
                        break;
                    }
                    // An unknown name is reported before a missing value.
                    var variable = _program.VariableIndex(block.Name);
                    if (variable < 0)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' names unknown variable '{1}'", block.Id, block.Name));
                    }
                    if (block.Value == null)
                    {
                        throw Missing(block, Loc.T("value"));
                    }
                    var value = CompileExpression(
                        block.Value,
                        _program.Variables[variable].Type,
                        operation,
                        0);
                    Add(new FlightInstruction(
                        FlightOpcode.SetVariable, variable, 0, null, null, value, null, null, block.Id));
                    break;
                }
                case ProgramBlockKind.If:
                {
                    if (block.Condition == null)
                    {
                        throw Missing(block, Loc.T("condition"));
                    }
                    var condition = CompileExpression(
                        block.Condition, ProgramType.Boolean, operation, 0);
                    // JumpIfFalse is emitted with target 0 and patched once the end of the body is
                    // known.
                    var falseJump = Instructions.Count;
                    Add(new FlightInstruction(
                        FlightOpcode.JumpIfFalse, 0, 0, null, null, condition, null, null, block.Id));
                    CompileBlocks(block.Body, operation, depth + 1);
                    // Without an else body, the false jump lands right after the then body.
                    if (block.ElseBody.Count == 0)
                    {
                        ReplaceTarget(falseJump, Instructions.Count);
                        break;
                    }
                    // With an else body, the then body ends in a Jump past the else body. For
                    // example, with JumpIfFalse at 10, a then body at 11 and 12, the Jump at 13
                    // and one else instruction at 14, the false jump goes to 14 and the end jump
                    // goes to 15.
                    var endJump = Instructions.Count;
                    Add(new FlightInstruction(FlightOpcode.Jump, 0, 0, null, null, null, null));
                    ReplaceTarget(falseJump, Instructions.Count);
                    CompileBlocks(block.ElseBody, operation, depth + 1);
                    ReplaceTarget(endJump, Instructions.Count);
                    break;
                }
                case ProgramBlockKind.Repeat:
                {
                    if (block.Value == null)
                    {
                        throw Missing(block, Loc.T("count"));
                    }
                    var count = CompileExpression(
                        block.Value, ProgramType.Number(ProgramUnit.Scalar), operation, 0);
                    // SecondaryValue, when set, names where the running count is stored, encoded
                    // as a destination code; 0 means nowhere.
                    var countsTo = block.SecondaryValue == null
                        ? 0
                        : CompileDestination(
                            block, block.SecondaryValue, ProgramType.Number(ProgramUnit.Scalar), operation);
                    // Each Repeat gets its own counter slot, sibling loops included, so nested
                    // loops never share one.
                    var slot = RepeatSlots++;
                    // begin is the RepeatBegin's own index; RepeatEnd carries it in field A to
                    // loop back, and RepeatBegin's A is patched below to the first instruction
                    // after RepeatEnd.
                    var begin = Instructions.Count;
                    Add(new FlightInstruction(
                        FlightOpcode.RepeatBegin, 0, slot, null, null, count, null, null,
                        block.Id, ProgramColor.Default, null, countsTo));
                    // A Repeat frame keeps ContinueTarget at -1, so continue jumps are recorded
                    // and patched to RepeatEnd once it exists.
                    var repeat = new LoopFrame { IsRepeat = true };
                    _loops.Add(repeat);
                    CompileBlocks(block.Body, operation, depth + 1);
                    _loops.RemoveAt(_loops.Count - 1);
                    var repeatEnd = Instructions.Count;
                    Add(new FlightInstruction(
                        FlightOpcode.RepeatEnd, begin, slot, null, null, null, null, null,
                        null, ProgramColor.Default, null, countsTo));
                    // RepeatBegin's own exit and every break jump recorded in this frame land
                    // after RepeatEnd; continue jumps land on RepeatEnd itself.
                    ReplaceTarget(begin, Instructions.Count);
                    foreach (var jump in repeat.ContinueJumps)
                    {
                        ReplaceTarget(jump, repeatEnd);
                    }
                    foreach (var jump in repeat.BreakJumps)
                    {
                        ReplaceTarget(jump, Instructions.Count);
                    }
                    break;
                }
                case ProgramBlockKind.While:
                {
                    if (block.Condition == null)
                    {
                        throw Missing(block, Loc.T("condition"));
                    }
                    // The condition is an expression program rather than instructions, so begin is
                    // the index of the JumpIfFalse itself, and jumping back to it re-evaluates the
                    // condition.
                    var begin = Instructions.Count;
                    var condition = CompileExpression(
                        block.Condition, ProgramType.Boolean, operation, 0);
                    var exitJump = Instructions.Count;
                    Add(new FlightInstruction(
                        FlightOpcode.JumpIfFalse, 0, 0, null, null, condition, null, null, block.Id));
                    // The continue target is already known, so continue blocks in this body jump
                    // straight to begin without patching.
                    var loop = new LoopFrame { IsRepeat = false, ContinueTarget = begin };
                    _loops.Add(loop);
                    CompileBlocks(block.Body, operation, depth + 1);
                    _loops.RemoveAt(_loops.Count - 1);
                    // This is the back edge to the condition test; the exit jump and all breaks
                    // land just after it.
                    Add(new FlightInstruction(FlightOpcode.Jump, begin, 0, null, null, null, null));
                    ReplaceTarget(exitJump, Instructions.Count);
                    foreach (var jump in loop.BreakJumps)
                    {
                        ReplaceTarget(jump, Instructions.Count);
                    }
                    break;
                }
                case ProgramBlockKind.Verbose:
                {
                    if (block.Condition == null)
                    {
                        throw Missing(block, Loc.T("condition"));
                    }
                    // Random values are refused in the condition, which is stored once in the
                    // scope rather than emitted as instructions.
                    if (ContainsRandom(block.Condition))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' cannot use random values in its Verbose condition", block.Id));
                    }
                    var condition = CompileExpression(
                        block.Condition, ProgramType.Boolean, operation, 0);
                    // While the scope is pushed, Add copies it into every instruction of the body,
                    // nested blocks included; nested Verbose blocks stack their scopes.
                    _traceScopes.Add(new FlightTraceScope(block.Id, condition));
                    CompileBlocks(block.Body, operation, depth + 1);
                    _traceScopes.RemoveAt(_traceScopes.Count - 1);
                    break;
                }
                case ProgramBlockKind.WaitUntil:
                {
                    if (block.Condition == null)
                    {
                        throw Missing(block, Loc.T("condition"));
                    }
                    Add(new FlightInstruction(
                        FlightOpcode.WaitUntil,
                        0,
                        0,
                        null,
                        null,
                        CompileExpression(block.Condition, ProgramType.Boolean, operation, 0),
                        null,
                        null,
                        block.Id));
                    break;
                }
                case ProgramBlockKind.WaitSeconds:
                {
                    if (block.Value == null)
                    {
                        throw Missing(block, Loc.T("duration"));
                    }
                    Add(new FlightInstruction(
                        FlightOpcode.WaitSeconds,
                        0,
                        0,
                        null,
                        null,
                        CompileExpression(
                            block.Value, ProgramType.Number(ProgramUnit.Seconds), operation, 0),
                        null,
                        null,
                        block.Id));
                    break;
                }
                case ProgramBlockKind.Guidance:
                {
                    if (block.Guidance == null)
                    {
                        throw Missing(block, Loc.T("guidance task"));
                    }
                    if (!GuidanceTaskFactory.IsImplemented(block.Guidance.Kind))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' uses unsupported guidance", block.Id));
                    }
                    // Enum.IsDefined rejects numeric values outside the declared members, so an
                    // out-of-range direction or site fails here.
                    if (!Enum.IsDefined(block.Guidance.AscentDirection) ||
                        !GuidanceParameters.ValidTurnShape(block.Guidance.AscentTurnShape))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' has invalid ascent options", block.Id));
                    }
                    if (!Enum.IsDefined(block.Guidance.LandingSite) ||
                        !GuidanceParameters.ValidTouchdownSpeed(block.Guidance.TouchdownSpeedMps) ||
                        !double.IsFinite(block.Guidance.LandingAngleRadians))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' has invalid landing options", block.Id));
                    }
                    // A powered landing needs the id that fits its site kind: a body id for
                    // SurfaceAngle, a structure id for Structure.
                    if (block.Guidance.Kind == GuidanceTaskKind.PoweredLanding &&
                        ((block.Guidance.LandingSite == LandingSiteKind.SurfaceAngle &&
                            string.IsNullOrWhiteSpace(block.Guidance.LandingBodyId)) ||
                         (block.Guidance.LandingSite == LandingSiteKind.Structure &&
                            string.IsNullOrWhiteSpace(block.Guidance.LandingStructureId))))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' needs a landing site", block.Id));
                    }
                    // Zero, three, four or six values are accepted, and each is type-checked
                    // against the guidance parameter type for its position.
                    if (block.Arguments.Count is not (0 or 3 or 4 or 6))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' requires six guidance values (or three/four legacy values)", block.Id));
                    }
                    var arguments = new CompiledProgramExpression[block.Arguments.Count];
                    for (var index = 0; index < arguments.Length; index++)
                    {
                        arguments[index] = CompileExpression(
                            block.Arguments[index], GuidanceParameters.TypeAt(index), operation, 0);
                    }
                    // The exit condition refuses random values too.
                    if (block.Condition != null && ContainsRandom(block.Condition))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' cannot use random values in its exit condition", block.Id));
                    }
                    var exitCondition = block.Condition == null
                        ? null
                        : CompileExpression(block.Condition, ProgramType.Boolean, operation, 0);
                    // A Guidance instruction wraps its body: B holds the take-over flag, and A is
                    // patched to the index just after the body.
                    var guidanceBegin = Instructions.Count;
                    Add(new FlightInstruction(
                        FlightOpcode.Guidance,
                        0,
                        block.TakeOverGuidance ? 1 : 0,
                        null,
                        block.Guidance,
                        exitCondition,
                        arguments,
                        null,
                        block.Id));
                    CompileBlocks(block.Body, operation, depth + 1);
                    ReplaceTarget(guidanceBegin, Instructions.Count);
                    break;
                }
                case ProgramBlockKind.CallOperation:
                {
                    // The operation's index in program.Operations is both the Call target and the
                    // index into the compiled operations array.
                    var operationIndex = _program.OperationIndex(block.Name);
                    if (operationIndex < 0)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' names unknown operation '{1}'", block.Id, block.Name));
                    }
                    var target = _program.Operations[operationIndex];
                    // The argument count must equal the operation's parameter count, and each
                    // argument must match its parameter's type.
                    if (block.Arguments.Count != target.Parameters.Count)
                    {
                        throw new ArgumentException(Loc.F("operation '{0}' expects {1} arguments", target.Name, target.Parameters.Count));
                    }
                    var arguments = new CompiledProgramExpression[block.Arguments.Count];
                    for (var index = 0; index < arguments.Length; index++)
                    {
                        arguments[index] = CompileExpression(
                            block.Arguments[index], target.Parameters[index].Type, operation, 0);
                    }
                    var resultInto = 0;
                    // Storing a result needs an operation with a return type, and the destination
                    // must hold exactly that type; resultInto stays 0 when nothing is stored.
                    if (block.SecondaryValue != null)
                    {
                        if (target.ReturnType is not { } resultType)
                        {
                            throw new ArgumentException(Loc.F("block '{0}' stores a result, but operation '{1}' returns nothing", block.Id, target.Name));
                        }
                        resultInto = CompileDestination(block, block.SecondaryValue, resultType, operation);
                    }
                    Add(new FlightInstruction(
                        FlightOpcode.Call,
                        operationIndex,
                        0,
                        null,
                        null,
                        null,
                        arguments,
                        null,
                        block.Id,
                        ProgramColor.Default,
                        null,
                        resultInto));
                    break;
                }
                case ProgramBlockKind.SendMessage:
                case ProgramBlockKind.BroadcastMessage:
                case ProgramBlockKind.SendTargetMessage:
                {
                    // Message kinds need a non-blank message; it was checked as an identifier
                    // above and is stored trimmed, with an optional scalar value alongside.
                    if (string.IsNullOrWhiteSpace(block.Message))
                    {
                        throw Missing(block, Loc.T("message"));
                    }
                    var opcode = block.Kind switch
                    {
                        ProgramBlockKind.BroadcastMessage => FlightOpcode.BroadcastMessage,
                        ProgramBlockKind.SendTargetMessage => FlightOpcode.SendTargetMessage,
                        _ => FlightOpcode.SendMessage,
                    };
                    var text = block.Message.Trim();
                    Add(new FlightInstruction(
                        opcode,
                        0,
                        0,
                        null,
                        null,
                        block.Value == null
                            ? null
                            : CompileExpression(
                                block.Value,
                                ProgramType.Number(ProgramUnit.Scalar),
                                operation,
                                0),
                        null,
                        text,
                        block.Id));
                    break;
                }
                case ProgramBlockKind.Log:
                {
                    // A blank log message falls back to a localized default before template
                    // parsing.
                    var message = string.IsNullOrWhiteSpace(block.Message)
                        ? Loc.T("program log")
                        : block.Message.Trim();
                    // Inline formulas in the text are parsed against the names visible here, and
                    // each gets an id made from the block id and a counter; their types are left
                    // free because any value can be logged.
                    var template = ProgramLogTemplate.Parse(message, FormulaNames(operation), LogValueIds(block.Id));
                    CompiledProgramExpression[]? interpolations = null;
                    if (template.Values.Count > 0)
                    {
                        interpolations = new CompiledProgramExpression[template.Values.Count];
                        for (var index = 0; index < interpolations.Length; index++)
                        {
                            interpolations[index] = CompileExpression(
                                template.Values[index], null, operation, 0);
                        }
                    }
                    // B holds the notice flag; template parts are stored only when the text has
                    // inline values, otherwise only the message is stored.
                    Add(new FlightInstruction(
                        FlightOpcode.Log,
                        0,
                        block.Notice ? 1 : 0,
                        null,
                        null,
                        block.Value == null ? null : CompileExpression(block.Value, null, operation, 0),
                        interpolations,
                        message,
                        block.Id,
                        block.Color,
                        interpolations == null ? null : template.Parts));
                    break;
                }
                case ProgramBlockKind.SetButtonColor:
                case ProgramBlockKind.SetButtonText:
                {
                    // The button index is the signal's position among the names that
                    // PlayerSignalNames gathered; an empty name matches an unlabelled signal.
                    var button = Array.IndexOf(_buttonNames, block.Name);
                    if (block.Name == null || button < 0)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' needs a button the program defines", block.Id));
                    }
                    var isText = block.Kind == ProgramBlockKind.SetButtonText;
                    // Button text is limited to 24 characters after trimming; blank text skips the
                    // check.
                    if (isText && block.Message is { } name &&
                        !string.IsNullOrWhiteSpace(name) && name.Trim().Length > 24)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' button text exceeds {1} characters", block.Id, 24));
                    }
                    // Only SetButtonText carries text; SetButtonColor stores its color and no
                    // text, while SetButtonText stores the Default color.
                    var text = isText ? block.Message?.Trim() : null;
                    CompiledProgramExpression[]? interpolations = null;
                    ProgramLogTemplate.Compiled? template = null;
                    // Text may hold inline formulas just like a log line; empty or null text gets
                    // no template.
                    if (!string.IsNullOrEmpty(text))
                    {
                        template = ProgramLogTemplate.Parse(text, FormulaNames(operation), LogValueIds(block.Id));
                        if (template.Values.Count > 0)
                        {
                            interpolations = new CompiledProgramExpression[template.Values.Count];
                            for (var index = 0; index < interpolations.Length; index++)
                            {
                                interpolations[index] = CompileExpression(template.Values[index], null, operation, 0);
                            }
                        }
                    }
                    Add(new FlightInstruction(
                        isText ? FlightOpcode.SetButtonText : FlightOpcode.SetButtonColor,
                        button,
                        0,
                        null,
                        null,
                        null,
                        interpolations,
                        text,
                        block.Id,
                        isText ? ProgramColor.Default : block.Color,
                        interpolations == null ? null : template!.Parts));
                    break;
                }
                case ProgramBlockKind.ShowValue:
                case ProgramBlockKind.ShowGauge:
                {
                    if (block.Value == null)
                    {
                        throw Missing(block, Loc.T("value"));
                    }
                    // Both kinds accept numbers, and ShowValue also accepts true/false; a gauge's
                    // maximum must have the same type and unit as its value.
                    var gauge = block.Kind == ProgramBlockKind.ShowGauge;
                    var value = CompileExpression(block.Value, null, operation, 0);
                    if (value.Type.Kind is not (ProgramValueKind.Number or ProgramValueKind.Boolean) ||
                        (gauge && value.Type.Kind != ProgramValueKind.Number))
                    {
                        throw new ArgumentException(gauge
                            ? Loc.F("block '{0}' needs a number to show as a gauge", block.Id)
                            : Loc.F("block '{0}' can show only a number or true/false", block.Id));
                    }
                    CompiledProgramExpression[]? others = null;
                    if (gauge)
                    {
                        if (block.SecondaryValue == null)
                        {
                            throw Missing(block, Loc.T("a maximum"));
                        }
                        others = [CompileExpression(block.SecondaryValue, value.Type, operation, 0)];
                    }
                    // The trimmed name is interned so that equal labels share one string instance;
                    // B marks a gauge.
                    Add(new FlightInstruction(
                        FlightOpcode.ShowDisplay, 0, gauge ? 1 : 0, null, null, value, others,
                        string.Intern(block.Name!.Trim()), block.Id));
                    break;
                }
                case ProgramBlockKind.ClearDisplays:
                    Add(new FlightInstruction(
                        FlightOpcode.ClearDisplays, 0, 0, null, null, null, null, null, block.Id));
                    break;
                case ProgramBlockKind.AskPlayer:
                {
                    // AskVariable decides which list the name is looked up in and which list the
                    // emitted index refers to.
                    var index = block.AskVariable ? _program.VariableIndex(block.Name)
                        : _program.ParameterIndex(block.Name);
                    if (index < 0)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' asks for unknown {1} '{2}'", block.Id,
                            block.AskVariable ? Loc.T("variable") : Loc.T("parameter"), block.Name));
                    }
                    var asked = block.AskVariable ? _program.Variables[index].Type : _program.Parameters[index].Type;
                    if (asked.Kind is not (ProgramValueKind.Number or ProgramValueKind.Boolean))
                    {
                        throw new ArgumentException(Loc.F("block '{0}' can only ask for a number or a switch", block.Id));
                    }
                    var prompt = string.IsNullOrWhiteSpace(block.Message) ? null : block.Message.Trim();
                    if (prompt is { Length: > 120 })
                    {
                        throw new ArgumentException(Loc.F("block '{0}' prompt exceeds {1} characters", block.Id, 120));
                    }
                    // Field A is the variable or parameter index and B packs the flags; a variable
                    // asked with a pause gives 1 | 2 = 3.
                    Add(new FlightInstruction(
                        FlightOpcode.Ask, index, (block.AskVariable ? AskVariableFlag : 0) | (block.PauseGame ? AskPauseFlag : 0),
                        null, null, null, null, prompt, block.Id));
                    break;
                }
                case ProgramBlockKind.EndSuccess:
                    // End blocks pass their message through untrimmed; when non-null it was
                    // checked as visible text above.
                    Add(new FlightInstruction(
                        FlightOpcode.EndSuccess, 0, 0, null, null, null, null, block.Message, block.Id));
                    break;
                case ProgramBlockKind.EndFailure:
                    Add(new FlightInstruction(
                        FlightOpcode.EndFailure, 0, 0, null, null, null, null, block.Message, block.Id));
                    break;
                case ProgramBlockKind.Disabled:
                {
                    // Parse the children so their names and literals are still checked, then drop the
                    // instructions they produced as if the group had never been written.
                    var entry = Instructions.Count;
                    // Snapshots taken before the children compile: the instruction count, the
                    // repeat slot counter, and each enclosing loop's break and continue list
                    // lengths.
                    var slots = RepeatSlots;
                    var breaks = new int[_loops.Count];
                    var continues = new int[_loops.Count];
                    for (var index = 0; index < _loops.Count; index++)
                    {
                        breaks[index] = _loops[index].BreakJumps.Count;
                        continues[index] = _loops[index].ContinueJumps.Count;
                    }
                    // The children are fully compiled, so their errors still surface, and then
                    // everything they added is rolled back. Block and expression counts and the
                    // stack size are not rolled back, so disabled code still counts against the
                    // limits.
                    CompileBlocks(block.Body, operation, depth + 1);
                    Instructions.RemoveRange(entry, Instructions.Count - entry);
                    RepeatSlots = slots;
                    for (var index = 0; index < _loops.Count; index++)
                    {
                        // Break and continue jumps recorded by the children point at removed
                        // instructions, so they are cut from the enclosing frames before those
                        // frames patch.
                        _loops[index].BreakJumps.RemoveRange(breaks[index], _loops[index].BreakJumps.Count - breaks[index]);
                        _loops[index].ContinueJumps.RemoveRange(continues[index], _loops[index].ContinueJumps.Count - continues[index]);
                    }
                    break;
                }
                case ProgramBlockKind.StopEvent:
                    Add(new FlightInstruction(FlightOpcode.StopEvent, 0, 0, null, null, null, null, null, block.Id));
                    break;
                case ProgramBlockKind.Return:
                {
                    // Return is valid only in operation code; an event stack ends with Stop
                    // instead.
                    if (operation == null)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' can only return from inside an operation", block.Id));
                    }
                    // A bare Return is accepted even when the operation has a return type; a
                    // returned value needs a return type and must match it.
                    if (block.Value == null)
                    {
                        Add(new FlightInstruction(FlightOpcode.Return, 0, 0, null, null, null, null, null, block.Id));
                        break;
                    }
                    if (operation.ReturnType is not { } expected)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' returns a value, but operation '{1}' has no result type", block.Id, operation.Name));
                    }
                    Add(new FlightInstruction(
                        FlightOpcode.ReturnValue,
                        0,
                        0,
                        null,
                        null,
                        CompileExpression(block.Value, expected, operation, 0),
                        null,
                        null,
                        block.Id));
                    break;
                }
                case ProgramBlockKind.BreakLoop:
                case ProgramBlockKind.ContinueLoop:
                {
                    // Break and continue act on the innermost loop frame only.
                    if (_loops.Count == 0)
                    {
                        throw new ArgumentException(Loc.F("block '{0}' needs a Repeat or While around it", block.Id));
                    }
                    var frame = _loops[_loops.Count - 1];
                    var jump = Instructions.Count;
                    if (block.Kind == ProgramBlockKind.ContinueLoop)
                    {
                        // In a While, ContinueTarget is known and used directly; in a Repeat it is
                        // -1, so target 0 is written and the jump is recorded for patching to
                        // RepeatEnd.
                        Add(new FlightInstruction(
                            FlightOpcode.Jump,
                            Math.Max(0, frame.ContinueTarget),
                            0,
                            null,
                            null,
                            null,
                            null,
                            null,
                            block.Id));
                        if (frame.ContinueTarget < 0)
                        {
                            frame.ContinueJumps.Add(jump);
                        }
                    }
                    else
                    {
                        // Breaks always need patching: a Repeat uses RepeatBreak and a While uses
                        // a plain Jump, and both are retargeted to just after the loop.
                        Add(new FlightInstruction(
                            frame.IsRepeat ? FlightOpcode.RepeatBreak : FlightOpcode.Jump,
                            0,
                            0,
                            null,
                            null,
                            null,
                            null,
                            null,
                            block.Id));
                        frame.BreakJumps.Add(jump);
                    }
                    break;
                }
                // Comments emit nothing, but they were still counted and their fields checked
                // above.
                case ProgramBlockKind.Comment:
                    break;
                default:
                    throw new ArgumentException(Loc.F("block '{0}' has unsupported kind {1}", block.Id, block.Kind));
            }
        }

        /// <summary>
        /// Walks the operand tree depth first and returns true on the first Random or RandomInteger
        /// node found anywhere in it.
        /// </summary>
        private static bool ContainsRandom(ProgramExpression expression)
        {
            if (expression.Kind is ProgramExpressionKind.Random
                or ProgramExpressionKind.RandomInteger)
            {
                return true;
            }
            for (var index = 0; index < expression.Operands.Count; index++)
            {
                if (ContainsRandom(expression.Operands[index]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Resolves a store destination to a code told apart by sign: a variable gives a positive code,
        /// an operation slot a negative one. It must name something writable that holds the stored type.</summary>
        private int CompileDestination(ProgramBlock block, ProgramExpression destination, ProgramType type, ProgramOperation? operation)
        {
            // The destination is an expression node that does not go through EmitExpression, so it
            // is counted here. Only a program variable or a name that passes the operation's
            // LocalIndex qualifies, and the held type must equal the stored type exactly. For
            // example, variable 0 gives code 1 and slot 2 gives code -3.
            ExpressionCount++;
            int target;
            ProgramType held;
            if (destination.Kind == ProgramExpressionKind.Variable &&
                _program.VariableIndex(destination.Name) is >= 0 and int variable)
            {
                target = FlightProgramCompiler.Destination.Variable(variable);
                held = _program.Variables[variable].Type;
            }
            else if (destination.Kind == ProgramExpressionKind.OperationArgument &&
                operation?.LocalIndex(destination.Name) is >= 0)
            {
                var slot = operation!.SlotIndex(destination.Name);
                target = FlightProgramCompiler.Destination.Local(slot);
                held = operation.SlotType(slot);
            }
            else
            {
                throw new ArgumentException(Loc.F("block '{0}' needs a variable or local variable to store into", block.Id));
            }
            if (held != type)
            {
                throw new ArgumentException(Loc.F("block '{0}' stores into '{1}', which holds a different type", block.Id, destination.Name));
            }
            return target;
        }

        /// <summary>Every name an inline formula can reference: operation slots first, then the program's
        /// variables, parameters and part roles.</summary>
        private IReadOnlyList<ProgramFormulaName> FormulaNames(ProgramOperation? operation)
        {
            // A new list is built on each call, so each Log or button text block sees the slots of
            // the operation it sits in.
            var map = new List<ProgramFormulaName>();
            if (operation != null)
            {
                for (var slot = 0; slot < operation.SlotCount; slot++)
                {
                    map.Add(new ProgramFormulaName(operation.SlotName(slot), ProgramExpressionKind.OperationArgument, operation.SlotType(slot)));
                }
            }
            for (var variable = 0; variable < _program.Variables.Count; variable++)
            {
                map.Add(new ProgramFormulaName(_program.Variables[variable].Name, ProgramExpressionKind.Variable, _program.Variables[variable].Type));
            }
            for (var parameter = 0; parameter < _program.Parameters.Count; parameter++)
            {
                map.Add(new ProgramFormulaName(_program.Parameters[parameter].Name, ProgramExpressionKind.Parameter, _program.Parameters[parameter].Type));
            }
            for (var role = 0; role < _program.Roles.Count; role++)
            {
                map.Add(new ProgramFormulaName(_program.Roles[role].Name, ProgramExpressionKind.PartReference, ProgramType.Part));
            }
            return map;
        }

        /// <summary>Hands out a distinct id for each inline value of one block.</summary>
        private static Func<string> LogValueIds(string blockId)
        {
            // Each call starts a fresh counter, so ids restart at 0 for every block: block b1
            // yields b1-inline-0, then b1-inline-1, and so on.
            var next = 0;
            return () => $"{blockId}-inline-{next++}";
        }

        /// <summary>
        /// Wraps the action's stored Value as a one-instruction number literal with stack size 1,
        /// typed by the action's value type or as scalar if there is none; it adds nothing to
        /// ExpressionCount.
        /// </summary>
        private static CompiledProgramExpression CompileLiteralActionValue(
            ProgramAction action, string sourceId) =>
            new(
                sourceId,
                ProgramActionTypes.ValueType(action.Kind) ?? ProgramType.Number(ProgramUnit.Scalar),
                [
                    new ExpressionInstruction(
                        ExpressionOpcode.Number,
                        action.Value,
                        0,
                        ProgramSensorKind.MissionElapsed,
                        sourceId),
                ],
                1);

        /// <summary>
        /// Compiles one expression tree into a flat postfix program run on a value stack.
        /// EmitExpression tracks the simulated stack height while emitting; a well-formed tree
        /// leaves exactly one value, and the deepest height reached becomes this expression's stack
        /// size and raises ExpressionStackSize. A null expected type accepts any result type.
        /// </summary>
        public CompiledProgramExpression CompileExpression(
            ProgramExpression expression,
            ProgramType? expected,
            ProgramOperation? operation,
            int depth)
        {
            var output = new List<ExpressionInstruction>();
            var maxStack = 0;
            var stack = 0;
            var actual = EmitExpression(expression, operation, depth, output, ref stack, ref maxStack);
            if (expected != null && actual != expected.Value)
            {
                throw new ArgumentException(Loc.F("expression '{0}' is {1}, expected {2}", expression.Id, Describe(actual), Describe(expected.Value)));
            }
            // Any result other than one value left on the stack means the operand counts and the
            // pushes disagree.
            if (stack != 1)
            {
                throw new ArgumentException(Loc.F("expression '{0}' has an invalid stack shape", expression.Id));
            }
            ExpressionStackSize = Math.Max(ExpressionStackSize, maxStack);
            // The stack size is at least 1 even when maxStack stayed 0.
            return new CompiledProgramExpression(
                expression.Id, actual, output.ToArray(), Math.Max(1, maxStack));
        }

        /// <summary>
        /// Emits each node after its operands and returns the node's type. A leaf pushes one value,
        /// and an operator with n operands pops n and pushes one, so the height changes by 1 - n;
        /// Clamp at height s goes to s + 3 and then back to s + 1. And, Or and Select get their own
        /// jump-based layout.
        /// </summary>
        private ProgramType EmitExpression(
            ProgramExpression expression,
            ProgramOperation? operation,
            int depth,
            List<ExpressionInstruction> output,
            ref int stack,
            ref int maxStack)
        {
            // Each node is counted before any check, toward the 2048-node limit.
            ExpressionCount++;
            Identifier(expression.Id, Loc.T("expression id"));
            OptionalIdentifier(expression.Name, Loc.T("expression name"));
            // Depth is the node's distance from the root, so nodes down to depth 32 are accepted.
            if (depth > 32)
            {
                throw new ArgumentException(Loc.F("expression nesting exceeds {0}", 32));
            }
            // The operand count is fixed per kind; an unknown kind expects 2 and later fails as
            // unsupported.
            var expected = OperandCount(expression.Kind);
            if (expression.Operands.Count != expected)
            {
                throw new ArgumentException(Loc.F("expression '{0}' expects {1} operands", expression.Id, expected));
            }

            // The short-circuit layout is left, a keep-jump, right, then the combining op; the
            // jump keeps the left value and skips past the combining op when the result is already
            // decided. For a && b with single-instruction operands: a at 0, JumpIfFalseKeep at 1
            // targeting 4, b at 2, And at 3.
            if (expression.Kind is ProgramExpressionKind.And or ProgramExpressionKind.Or)
            {
                var left = EmitExpression(expression.Operands[0], operation, depth + 1, output, ref stack, ref maxStack);
                RequireType(expression, left, ProgramType.Boolean);
                var shortCircuit = output.Count;
                output.Add(new ExpressionInstruction(
                    expression.Kind == ProgramExpressionKind.And
                        ? ExpressionOpcode.JumpIfFalseKeep : ExpressionOpcode.JumpIfTrueKeep,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id));
                var right = EmitExpression(expression.Operands[1], operation, depth + 1, output, ref stack, ref maxStack);
                RequireType(expression, right, ProgramType.Boolean);
                // Two boolean values become one after the combining op.
                stack--;
                // The combining opcode is the expression kind cast directly, which needs the two
                // enums to share numeric values for And and Or.
                output.Add(new ExpressionInstruction(
                    (ExpressionOpcode)expression.Kind,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id));
                // Patched after the combining op is emitted, so the short-circuit target is the
                // first instruction past it.
                output[shortCircuit] = output[shortCircuit] with { Index = output.Count };
                RequireType(expression, expression.Type, ProgramType.Boolean);
                return ProgramType.Boolean;
            }
            // The Select layout is condition, JumpIfFalsePop to the false branch, true branch,
            // Jump to the end, false branch; the condition is popped before either branch runs.
            if (expression.Kind == ProgramExpressionKind.Select)
            {
                var condition = EmitExpression(expression.Operands[0], operation, depth + 1, output, ref stack, ref maxStack);
                RequireType(expression, condition, ProgramType.Boolean);
                var falseJump = output.Count;
                output.Add(new ExpressionInstruction(
                    ExpressionOpcode.JumpIfFalsePop,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id));
                stack--;
                // Only one branch runs, so the false branch is counted from the same base height
                // as the true branch.
                var branchBase = stack;
                var whenTrue = EmitExpression(expression.Operands[1], operation, depth + 1, output, ref stack, ref maxStack);
                var endJump = output.Count;
                output.Add(new ExpressionInstruction(
                    ExpressionOpcode.Jump,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id));
                // The false branch starts right after the true branch's end jump.
                output[falseJump] = output[falseJump] with { Index = output.Count };
                stack = branchBase;
                var whenFalse = EmitExpression(expression.Operands[2], operation, depth + 1, output, ref stack, ref maxStack);
                output[endJump] = output[endJump] with { Index = output.Count };
                // Both branches and the declared type must agree exactly, units included.
                if (whenTrue != whenFalse)
                {
                    throw new ArgumentException(Loc.F("expression '{0}' branches have different types", expression.Id));
                }
                if (expression.Type != whenTrue)
                {
                    throw new ArgumentException(Loc.F("expression '{0}' declares {1}, but produces {2}", expression.Id, Describe(expression.Type), Describe(whenTrue)));
                }
                return whenTrue;
            }

            // In the general case, operands are emitted left to right and then one instruction for
            // this node.
            var operands = new ProgramType[expected];
            for (var index = 0; index < expected; index++)
            {
                operands[index] = EmitExpression(
                    expression.Operands[index], operation, depth + 1, output, ref stack, ref maxStack);
            }
            var actual = ValidateExpressionType(expression, operands, operation);
            // The produced type must equal the declared type exactly; the declared type never
            // converts a result.
            if (actual != expression.Type)
            {
                throw new ArgumentException(Loc.F("expression '{0}' declares {1}, but produces {2}", expression.Id, Describe(expression.Type), Describe(actual)));
            }
            // An operator pops its operands and pushes one result, a net drop of expected - 1,
            // while a leaf pushes one; maxStack is updated after this step because the operands
            // already recorded the peak.
            var used = Math.Max(0, expected - 1);
            stack -= used;
            if (expected == 0)
            {
                stack++;
            }
            maxStack = Math.Max(maxStack, stack);
            output.Add(BuildExpressionInstruction(expression, operation));
            return actual;
        }

        /// <summary>
        /// Returns the type a node produces from its operand types and declared type, and throws
        /// when kinds or units do not fit. Sums, differences, min, max, remainder, clamp and
        /// comparisons need equal number units; multiply and divide derive a unit through
        /// ProgramUnitAlgebra; trig functions take radians and return scalar, their inverses the
        /// reverse; AsNumber strips a unit and AsUnit applies the declared one to a scalar.
        /// </summary>
        private ProgramType ValidateExpressionType(
            ProgramExpression expression, ProgramType[] operands, ProgramOperation? operation)
        {
            switch (expression.Kind)
            {
                // A number literal takes its declared type, which must be a number of some unit.
                case ProgramExpressionKind.Number:
                    RequireNumber(expression.Type, expression);
                    return expression.Type;
                case ProgramExpressionKind.Boolean:
                    return ProgramType.Boolean;
                case ProgramExpressionKind.Parameter:
                {
                    var index = _program.ParameterIndex(expression.Name);
                    if (index < 0) { throw Unknown(expression, Loc.T("parameter")); }
                    return _program.Parameters[index].Type;
                }
                case ProgramExpressionKind.Variable:
                {
                    var index = _program.VariableIndex(expression.Name);
                    if (index < 0) { throw Unknown(expression, Loc.T("variable")); }
                    return _program.Variables[index].Type;
                }
                case ProgramExpressionKind.OperationArgument:
                {
                    var index = OperationParameterIndex(operation, expression.Name);
                    if (index < 0) { throw Unknown(expression, Loc.T("operation argument")); }
                    return operation!.SlotType(index);
                }
                // A part sensor's name must resolve to a part; this is checked before the
                // selection check, so a missing part is reported as an unknown name.
                case ProgramExpressionKind.Sensor:
                    if (ProgramSensorTypes.IsPartSensor(expression.Sensor) &&
                        !ResolvePart(expression.Name, operation).IsValid)
                    {
                        throw Unknown(expression, Loc.T("part"));
                    }
                    // The chosen thing must exist and match the sensor: a body's row is not a point's.
                    if (!ProgramSensorTypes.IsValidSelection(expression.Sensor, expression.Name))
                    {
                        throw new ArgumentException(Loc.F("expression '{0}' needs a valid sensor selection", expression.Id));
                    }
                    // Records the sensor group so the compiled program knows which data to
                    // provide.
                    MarkSensor(expression.Sensor);
                    return ProgramSensorTypes.TypeOf(expression.Sensor);
                case ProgramExpressionKind.PartReference:
                    if (!ResolvePart(expression.Name, operation).IsValid)
                    {
                        throw Unknown(expression, Loc.T("part"));
                    }
                    return ProgramType.Part;
                case ProgramExpressionKind.Add:
                case ProgramExpressionKind.Subtract:
                case ProgramExpressionKind.Minimum:
                case ProgramExpressionKind.Maximum:
                // Random and RandomInteger take two operands of the same unit and return that
                // unit.
                case ProgramExpressionKind.Random:
                case ProgramExpressionKind.RandomInteger:
                    RequireSameNumbers(expression, operands[0], operands[1]);
                    return operands[0];
                case ProgramExpressionKind.Multiply:
                    RequireNumber(operands[0], expression);
                    RequireNumber(operands[1], expression);
                    return MultiplyResult(expression, operands[0], operands[1]);
                case ProgramExpressionKind.Divide:
                    RequireNumber(operands[0], expression);
                    RequireNumber(operands[1], expression);
                    return DivideResult(expression, operands[0], operands[1]);
                case ProgramExpressionKind.Remainder:
                    RequireSameNumbers(expression, operands[0], operands[1]);
                    return operands[0];
                case ProgramExpressionKind.Negate:
                case ProgramExpressionKind.Absolute:
                case ProgramExpressionKind.Floor:
                case ProgramExpressionKind.Ceiling:
                case ProgramExpressionKind.Round:
                    RequireNumber(operands[0], expression);
                    return operands[0];
                case ProgramExpressionKind.SquareRoot:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Scalar));
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.Sine:
                case ProgramExpressionKind.Cosine:
                case ProgramExpressionKind.Tangent:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Radians));
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.ArcSine:
                case ProgramExpressionKind.ArcCosine:
                case ProgramExpressionKind.ArcTangent:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Scalar));
                    return ProgramType.Number(ProgramUnit.Radians);
                case ProgramExpressionKind.AsNumber:
                    RequireNumber(operands[0], expression);
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.AsUnit:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Scalar));
                    RequireNumber(expression.Type, expression);
                    return expression.Type;
                case ProgramExpressionKind.ArcTangent2:
                    RequireSameNumbers(expression, operands[0], operands[1]);
                    return ProgramType.Number(ProgramUnit.Radians);
                // A number of any unit may be raised to a scalar power, and the result is always
                // scalar.
                case ProgramExpressionKind.Power:
                    RequireNumber(operands[0], expression);
                    RequireType(expression, operands[1], ProgramType.Number(ProgramUnit.Scalar));
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.NaturalLog:
                case ProgramExpressionKind.Exponential:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Scalar));
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.Sign:
                    RequireNumber(operands[0], expression);
                    return ProgramType.Number(ProgramUnit.Scalar);
                case ProgramExpressionKind.WrapAngle:
                    RequireType(expression, operands[0], ProgramType.Number(ProgramUnit.Radians));
                    return operands[0];
                case ProgramExpressionKind.Clamp:
                    RequireSameNumbers(expression, operands[0], operands[1]);
                    RequireSameNumbers(expression, operands[0], operands[2]);
                    return operands[0];
                case ProgramExpressionKind.Less:
                case ProgramExpressionKind.LessOrEqual:
                case ProgramExpressionKind.GreaterOrEqual:
                case ProgramExpressionKind.Greater:
                    RequireSameNumbers(expression, operands[0], operands[1]);
                    return ProgramType.Boolean;
                // Equality accepts any two values of the same type, booleans and parts included.
                case ProgramExpressionKind.Equal:
                case ProgramExpressionKind.NotEqual:
                    if (operands[0] != operands[1])
                    {
                        throw new ArgumentException(Loc.F("expression '{0}' compares unlike values", expression.Id));
                    }
                    return ProgramType.Boolean;
                case ProgramExpressionKind.And:
                case ProgramExpressionKind.Or:
                    RequireType(expression, operands[0], ProgramType.Boolean);
                    RequireType(expression, operands[1], ProgramType.Boolean);
                    return ProgramType.Boolean;
                case ProgramExpressionKind.Not:
                    RequireType(expression, operands[0], ProgramType.Boolean);
                    return ProgramType.Boolean;
                case ProgramExpressionKind.Select:
                    RequireType(expression, operands[0], ProgramType.Boolean);
                    if (operands[1] != operands[2])
                    {
                        throw new ArgumentException(Loc.F("expression '{0}' branches have different types", expression.Id));
                    }
                    return operands[1];
                default:
                    throw new ArgumentException(Loc.F("expression '{0}' has unsupported kind {1}", expression.Id, expression.Kind));
            }
        }

        /// <summary>
        /// Builds the single instruction for a node once its operands are emitted. Literals carry
        /// their value in the value field, and names resolve to an index in the third field. Other
        /// operators carry the expression kind cast to an opcode, which needs matching numeric
        /// values in the two enums.
        /// </summary>
        private ExpressionInstruction BuildExpressionInstruction(
            ProgramExpression expression, ProgramOperation? operation)
        {
            // SasModeIs and GuidanceOutcomeIs parse the selected name into its enum value, with
            // the guidance name None mapped to -1. A part reference to an operation slot loads
            // that slot as an operation argument; otherwise the role index becomes a number
            // constant. RandomInteger and the trig functions carry the display scale of their
            // result unit in the value field.
            return expression.Kind switch
            {
                ProgramExpressionKind.Number => new ExpressionInstruction(
                    ExpressionOpcode.Number,
                    expression.Number,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.Boolean => new ExpressionInstruction(
                    (ExpressionOpcode)expression.Kind,
                    expression.Boolean ? 1 : 0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.Parameter => new ExpressionInstruction(
                    ExpressionOpcode.Parameter,
                    0,
                    _program.ParameterIndex(expression.Name),
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.Variable => new ExpressionInstruction(
                    ExpressionOpcode.Variable,
                    0,
                    _program.VariableIndex(expression.Name),
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.OperationArgument => new ExpressionInstruction(
                    ExpressionOpcode.OperationArgument,
                    0,
                    OperationParameterIndex(operation, expression.Name),
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.Sensor when ProgramSensorTypes.IsPartSensor(expression.Sensor) =>
                    PartInstruction(ExpressionOpcode.PartSensor, ResolvePart(expression.Name, operation), expression),
                ProgramExpressionKind.Sensor => new ExpressionInstruction(
                    (ExpressionOpcode)expression.Kind,
                    0,
                    expression.Sensor switch
                    {
                        ProgramSensorKind.SasModeIs => (int)Enum.Parse<SasHoldMode>(expression.Name),
                        ProgramSensorKind.GuidanceOutcomeIs =>
                            expression.Name == "None" ? -1 : (int)Enum.Parse<GuidanceOutcome>(expression.Name),
                        _ => 0,
                    },
                    expression.Sensor,
                    expression.Id,
                    expression.Name),
                ProgramExpressionKind.PartReference =>
                    ResolvePart(expression.Name, operation) is { IsArgument: true } operationPart
                        ? new ExpressionInstruction(
                            ExpressionOpcode.OperationArgument,
                            0,
                            operationPart.Index,
                            ProgramSensorKind.MissionElapsed,
                            expression.Id)
                        : new ExpressionInstruction(
                            ExpressionOpcode.Number,
                            ResolvePart(expression.Name, operation).Index,
                            0,
                            ProgramSensorKind.MissionElapsed,
                            expression.Id),
                ProgramExpressionKind.Random => new ExpressionInstruction(
                    ExpressionOpcode.Random,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.RandomInteger => new ExpressionInstruction(
                    ExpressionOpcode.RandomInteger,
                    ProgramUnitDisplay.DisplayScale(expression.Type.Unit),
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
                ProgramExpressionKind.Sine or ProgramExpressionKind.Cosine or ProgramExpressionKind.Tangent =>
                    new ExpressionInstruction(
                        (ExpressionOpcode)expression.Kind,
                        ProgramUnitDisplay.DisplayScale(expression.Type.Unit),
                        0,
                        ProgramSensorKind.MissionElapsed,
                        expression.Id),
                _ => new ExpressionInstruction(
                    (ExpressionOpcode)expression.Kind,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    expression.Id),
            };
        }

        /// <summary>
        /// A value field of 1 marks an operation slot and 0 a program role; the index field holds
        /// that slot or role number.
        /// </summary>
        private static ExpressionInstruction PartInstruction(
            ExpressionOpcode opcode, PartSource part, ProgramExpression expression) => new(
                opcode,
                part.IsArgument ? 1 : 0,
                part.Index,
                expression.Sensor,
                expression.Id);

        /// <summary>
        /// An empty name resolves to no part, and an operation slot with the name takes precedence
        /// over a program role.
        /// </summary>
        private PartSource ResolvePart(string name, ProgramOperation? operation)
        {
            if (string.IsNullOrEmpty(name))
            {
                return PartSource.None;
            }
            var operationPart = OperationParameterIndex(operation, name);
            if (operationPart >= 0)
            {
                // A slot that does not hold a part never falls through into a
                // same-named program role.
                return operation!.SlotType(operationPart).Kind == ProgramValueKind.Part
                    ? new PartSource(operationPart, true) : PartSource.None;
            }
            // Outside an operation, or when no slot matches, the name is looked up among the
            // program's roles.
            var role = _program.RoleIndex(name);
            return role < 0 ? PartSource.None : new PartSource(role, false);
        }

        /// <summary>
        /// Builds the settle test for a waiting action: PartMoving read from the part, then Not, so
        /// the wait ends once the part stops moving. It needs one stack slot and adds nothing to
        /// ExpressionCount.
        /// </summary>
        private CompiledProgramExpression PartSettled(PartSource part, string sourceId)
        {
            ExpressionStackSize = Math.Max(ExpressionStackSize, 1);
            return new CompiledProgramExpression(sourceId, ProgramType.Boolean, [
                new ExpressionInstruction(
                    ExpressionOpcode.PartSensor,
                    part.IsArgument ? 1 : 0,
                    part.Index,
                    ProgramSensorKind.PartMoving,
                    sourceId),
                new ExpressionInstruction(
                    ExpressionOpcode.Not,
                    0,
                    0,
                    ProgramSensorKind.MissionElapsed,
                    sourceId),
            ], 1);
        }

        /// <summary>
        /// Leaves take 0 operands, unary functions take 1, Clamp and Select take 3, and every other
        /// kind, including And, Or, Random, comparisons and arithmetic, takes 2.
        /// </summary>
        private static int OperandCount(ProgramExpressionKind kind) => kind switch
        {
            ProgramExpressionKind.Number or ProgramExpressionKind.Boolean or
                ProgramExpressionKind.Parameter or ProgramExpressionKind.Variable or
                ProgramExpressionKind.OperationArgument or ProgramExpressionKind.Sensor or
                ProgramExpressionKind.PartReference => 0,
            ProgramExpressionKind.Negate or ProgramExpressionKind.Absolute or
                ProgramExpressionKind.SquareRoot or ProgramExpressionKind.Sine or
                ProgramExpressionKind.Cosine or ProgramExpressionKind.Tangent or
                ProgramExpressionKind.ArcSine or ProgramExpressionKind.ArcCosine or
                ProgramExpressionKind.ArcTangent or ProgramExpressionKind.Floor or
                ProgramExpressionKind.Ceiling or ProgramExpressionKind.Round or
                ProgramExpressionKind.Not or ProgramExpressionKind.AsNumber or ProgramExpressionKind.AsUnit or
                ProgramExpressionKind.NaturalLog or ProgramExpressionKind.Exponential or
                ProgramExpressionKind.Sign or ProgramExpressionKind.WrapAngle => 1,
            ProgramExpressionKind.Clamp or ProgramExpressionKind.Select => 3,
            _ => 2,
        };

        private void MarkSensor(ProgramSensorKind sensor)
        {
            // The apsides and link groups are ranges of the sensor enum, so these tests depend on
            // the order of its members; the flags are only ever turned on.
            NeedsApsides |= sensor is >= ProgramSensorKind.ApoapsisAltitude and <= ProgramSensorKind.OrbitIsElliptic or ProgramSensorKind.OrbitalPeriod or >= ProgramSensorKind.TrueAnomaly and <= ProgramSensorKind.SemiMajorAxis;
            NeedsBurnBudget |= sensor is ProgramSensorKind.DeltaVRemaining or ProgramSensorKind.BurnTimeRemaining;
            NeedsHeat |= sensor is ProgramSensorKind.PartTemperatureFraction or ProgramSensorKind.HeatFraction;
            NeedsFuel |= sensor is ProgramSensorKind.FuelFraction or ProgramSensorKind.EnginesFlamedOut;
            NeedsLink |= sensor is >= ProgramSensorKind.Connected and <= ProgramSensorKind.TargetTransmitAngle;
        }

        public void MarkEvent(ProgramEventKind kind) =>
            NeedsLink |= kind is ProgramEventKind.OnPlayerSignal or ProgramEventKind.OnPlayerKey;

        /// <summary>
        /// Both sides must be numbers of the same unit; a boolean is reported as not a number
        /// before any units are compared.
        /// </summary>
        private static void RequireSameNumbers(
            ProgramExpression expression, ProgramType left, ProgramType right)
        {
            RequireNumber(left, expression);
            RequireNumber(right, expression);
            if (left != right)
            {
                throw new ArgumentException(Loc.F("expression '{0}' combines incompatible units", expression.Id));
            }
        }

        /// <summary>
        /// ProgramUnitAlgebra returns null when the product has no supported unit, and that null
        /// becomes an error here.
        /// </summary>
        private static ProgramType MultiplyResult(
            ProgramExpression expression, ProgramType left, ProgramType right)
        {
            if (ProgramUnitAlgebra.Multiply(left.Unit, right.Unit) is not { } unit)
            {
                throw new ArgumentException(Loc.F("expression '{0}' multiplies incompatible units", expression.Id));
            }
            return ProgramType.Number(unit);
        }

        private static ProgramType DivideResult(
            ProgramExpression expression, ProgramType numerator, ProgramType denominator)
        {
            if (ProgramUnitAlgebra.Divide(numerator.Unit, denominator.Unit) is not { } unit)
            {
                throw new ArgumentException(Loc.F("expression '{0}' divides incompatible units", expression.Id));
            }
            return ProgramType.Number(unit);
        }

        private static void RequireNumber(ProgramType type, ProgramExpression expression)
        {
            if (type.Kind != ProgramValueKind.Number)
            {
                throw new ArgumentException(Loc.F("expression '{0}' expects a number", expression.Id));
            }
        }

        /// <summary>
        /// Type equality includes the unit, so a scalar where radians are expected fails.
        /// </summary>
        private static void RequireType(
            ProgramExpression expression, ProgramType actual, ProgramType expected)
        {
            if (actual != expected)
            {
                throw new ArgumentException(Loc.F("expression '{0}' is {1}, expected {2}", expression.Id, Describe(actual), Describe(expected)));
            }
        }

        /// <summary>
        /// Unknown and Missing return the exception rather than throwing it, so each caller writes
        /// throw at the point of failure.
        /// </summary>
        private static ArgumentException Unknown(ProgramExpression expression, string kind) =>
            new(Loc.F("expression '{0}' names unknown {1} '{2}'", expression.Id, kind, expression.Name));

        private static ArgumentException Missing(ProgramBlock block, string field) =>
            new(Loc.F("block '{0}' needs {1}", block.Id, field));

        /// <summary>
        /// Returns -1 outside an operation or for an empty name; otherwise returns whatever
        /// SlotIndex gives for the name.
        /// </summary>
        private static int OperationParameterIndex(ProgramOperation? operation, string name)
        {
            if (operation == null || string.IsNullOrEmpty(name))
            {
                return -1;
            }
            return operation.SlotIndex(name);
        }

        /// <summary>
        /// Every jump target lives in field A; the record is replaced through a with-expression,
        /// which keeps its other fields and any trace scopes.
        /// </summary>
        private void ReplaceTarget(int index, int target)
        {
            var instruction = Instructions[index];
            Instructions[index] = instruction with { A = target };
        }

        /// <summary>
        /// One enclosing loop during compilation. ContinueTarget stays -1 until it is known, as it
        /// does for every Repeat; BreakJumps and ContinueJumps hold indices of instructions whose
        /// field A is patched when the loop closes.
        /// </summary>
        private sealed class LoopFrame
        {
            public required bool IsRepeat;
            public int ContinueTarget = -1;
            public readonly List<int> BreakJumps = [];
            public readonly List<int> ContinueJumps = [];
        }
    }

    /// <summary>Codes for a store destination: a positive code names a variable, a negative one an operation
    /// slot, and zero means none.</summary>
    public static class Destination
    {
        /// <summary>
        /// Shifting by one keeps 0 free: variable 0 gives 1 and slot 0 gives -1, and VariableIndex
        /// and LocalSlot reverse these, so code -3 gives slot 2.
        /// </summary>
        public static int Variable(int index) => index + 1;
        public static int Local(int slot) => -slot - 1;
        public static bool IsVariable(int code) => code > 0;
        public static int VariableIndex(int code) => code - 1;
        public static int LocalSlot(int code) => -code - 1;
    }

    /// <summary>
    /// Index -1, as in None, is the only invalid value; IsArgument tells an operation slot apart
    /// from a program role.
    /// </summary>
    private readonly record struct PartSource(int Index, bool IsArgument)
    {
        public static PartSource None { get; } = new(-1, false);
        public bool IsValid => Index >= 0;
    }
}
