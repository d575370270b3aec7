using System;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

/// <summary>
/// Visual editor for one <see cref="MissionDraft"/>: the conditional and command blocks of one phase are
/// snapped into a branching step flow, and selecting a block edits its settings in an inspector.
/// </summary>
internal sealed partial class MissionStudioSceneController
{
    // ---------------------------------------------------------- Custom operations

    /// <summary>
    /// Fills the inspector for a block that calls one of the custom operations: which operation, where its
    /// result goes, and one editor per argument. A call whose operation no longer exists shows nothing.
    /// </summary>
    private void BuildOperationCallInspector(VBoxContainer target, DraftBlock block)
    {
        // -1 when no operation has this name any more; the inspector then stays empty.
        int selected = _operations.FindIndex(operation => operation.Name == block.Name);
        if (selected < 0)
        {
            return;
        }

        // Switching to another operation resets the arguments to the new operation's defaults,
        // because the old ones may not match its parameters. The inspector is rebuilt because the
        // argument editors depend on that parameter list.
        string[] names = _operations.ConvertAll(operation => operation.Name).ToArray();
        target.AddChild(Picker(Loc.T("OPERATION"), names, selected, controlIndex =>
        {
            block.Name = _operations[controlIndex].Name;
            block.OriginalSecondaryValue = null;
            block.Arguments = DraftBlock.DefaultArguments(_operations[controlIndex].Parameters);
            Clear(target);
            BuildInspectorInto(target);
        }, null, true));

        DraftOperation operation = _operations[selected];
        if (operation.ReturnType is { } storedResultType)
        {
            AddStoreTargetPicker(target, block, storedResultType, Loc.T("STORE RESULT IN"),
                Loc.T("Don't store"), Loc.T("Keeps the value the operation hands back with a Return block."));
        }

        for (int index = 0; index < operation.Parameters.Count; index++)
        {
            // Copied per iteration because the lambdas below run after the loop ends. Capturing
            // index itself would make every callback see the final value, Parameters.Count, rather
            // than its own argument.
            int argumentIndex = index;
            ProgramParameter parameter = operation.Parameters[index];
            // Relies on block.Arguments holding one entry per parameter, in the same order.
            ProgramExpression argument = block.Arguments[index];
            // Part parameters always get a chooser whatever the argument holds. The continue also
            // skips the expression button below.
            if (parameter.Type.Kind == ProgramValueKind.Part)
            {
                AddPartChooser(target, Loc.T(parameter.Label).ToUpperInvariant(), argument.Name, block,
                    picked => SetOperationCallArgument(block, argumentIndex,
                        ProgramExpression.PartRef(NextId("expression"), picked)), target, ParameterFits(operation, parameter.Name));
                continue;
            }

            if (argument.Kind == ProgramExpressionKind.Boolean)
            {
                // Row 0 is false and row 1 is true.
                target.AddChild(UiKit.ChoiceRow(Loc.T(parameter.Label), new[] { Loc.T("FALSE"), Loc.T("TRUE") }, argument.Boolean ? 1 : 0, value =>
                {
                    // Undo is pushed before the argument is replaced, so undoing restores the
                    // previous argument.
                    PushUndo();
                    SetOperationCallArgument(block, argumentIndex, ProgramExpression.Flag(NextId("expression"), value != 0));
                    RefreshCanvasAndValidation();
                }));
            }
            else if (argument.Kind == ProgramExpressionKind.Number)
            {
                // The field needs finite bounds, so an unbounded side becomes ±1e12. Finite bounds
                // are converted into the unit shown on the field, like the value.
                AddNumberField(target, Loc.T(parameter.Label).ToUpperInvariant(), ToDisplayValue(argument.Number, parameter.Type.Unit), changed =>
                    SetOperationCallArgument(block, argumentIndex, ProgramExpression.Constant(NextId("expression"),
                        FromDisplayValue(changed, parameter.Type.Unit), parameter.Type.Unit)),
                    double.IsFinite(parameter.Minimum) ? ToDisplayValue(parameter.Minimum, parameter.Type.Unit) : -1e12,
                    double.IsFinite(parameter.Maximum) ? ToDisplayValue(parameter.Maximum, parameter.Type.Unit) : 1e12,
                    ProgramUnitSuffix(parameter.Type.Unit), DefaultArrowStep, parameter.Type);
            }
            else
            {
                // A general expression the fixed editors cannot produce: shown as a summary and edited
                // through the expression editor.
                target.AddChild(InspectorCaption(parameter.Label));
                target.AddChild(UiKit.BodyLabel(ExpressionSummary(argument, true), 11, AppTheme.TextSecondary));
            }

            target.AddChild(UiKit.OutlinedButton(Loc.T("EDIT ARGUMENT EXPRESSION"),
                () => FocusExpressionSlot(new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, argumentIndex)),
                LucideIcons.Zap));
        }
    }

    /// <summary>Gives <paramref name="block"/> a new argument array with one argument replaced, so every expression stays immutable.</summary>
    private static void SetOperationCallArgument(DraftBlock block, int index, ProgramExpression expression)
    {
        ProgramExpression[] arguments = new ProgramExpression[block.Arguments.Count];
        for (int argument = 0; argument < arguments.Length; argument++)
        {
            // An index outside the array leaves every argument as it was, in a new array.
            arguments[argument] = argument == index ? expression : block.Arguments[argument];
        }
        block.Arguments = arguments;
    }

    /// <summary>The type as a noun for prose: "number", a unit's name, "Boolean".</summary>
    private static string ProgramTypeSummary(ProgramType type)
    {
        // A Boolean reads as "Boolean" whatever its unit. A number with the plain Number unit
        // reads as "number".
        return type.Kind == ProgramValueKind.Boolean ? Loc.T("Boolean") :
            type.Unit != Core.Scripting.ProgramUnit.Scalar ? ProgramUnitDisplayName(type.Unit).ToLowerInvariant() : Loc.T("number");
    }

    /// <summary>
    /// One line describing a fixed editor's value, as the dial prints it — "1.5 m/s" rather than raw SI.
    /// </summary>
    private static string ProgramEditorSummary(ProgramExpression value)
    {
        return value.Kind switch
        {
            ProgramExpressionKind.Number => FormatProgramValue(value.Number, value.Type.Unit),
            ProgramExpressionKind.Boolean => value.Boolean ? Loc.T("true") : Loc.T("false"),
            _ => ExpressionSummary(value, true),
        };
    }

    /// <summary>An operation's result type: none, a number or a Boolean.</summary>
    private void AddOperationResultPicker(VBoxContainer target, DraftOperation operation)
    {
        ProgramType? current = operation.ReturnType;
        // These positions must match the switch below: 0 means none, 1 a plain number, 2 a
        // Boolean.
        int selected = current is null ? 0 : current.Value.Kind == ProgramValueKind.Boolean ? 2 : 1;
        // A number result keeps the current unit when it is already a number.
        var policy = new OperationReturnPolicy { current = current, Studio = this };
        target.AddChild(Picker(Loc.T("RESULT"), new[] { Loc.T("No result"), Loc.T("Number"), Loc.T("Boolean") }, selected, policy.SelectKind, new[]
            {
                Loc.T("The operation hands nothing back."),
                Loc.T("Return blocks hand back a number, which a Call can store in a variable."),
                Loc.T("Return blocks hand back true or false, which a Call can store in a variable."),
            }));
        // Only a number result has a unit to choose. A new number result starts as a plain number.
        if (current is { Kind: ProgramValueKind.Number })
        {
            ProgramUnit[] units = Enum.GetValues<ProgramUnit>();
            string[] names = new string[units.Length];
            for (int index = 0; index < names.Length; index++)
            {
                names[index] = ProgramUnitDisplayName(units[index]);
            }
            // Casting the unit to a list position only works while ProgramUnit's values run 0, 1,
            // 2 … in the order Enum.GetValues returns them.
            target.AddChild(Picker(Loc.T("RESULT UNIT"), names, (int)current.Value.Unit,
                new UnitChoice { units = units, Policy = policy }.Select));
        }
        target.AddChild(InspectorHint(current is null ? Loc.T("Pick a result type to let Return blocks hand a value back to the caller.") :
            Loc.T("A call can store the result in a variable of this exact type. Changing the type is refused while a Return value or a stored result uses it.")));
    }

    private void ApplyOperationReturnType(ProgramType? type)
    {
        if (_editingOperation is null)
        {
            return;
        }

        // Read once, so the commit targets the operation being edited when the choice was made.
        string operationName = _editingOperation.Name;
        if (!TryCommitDraftEdit(() => ApplyOperationProgram(ProgramOperationLocalEdit.ApplyReturnType(BuildProgram(true), operationName, type)),
                true, null))
        {
            // A refused change leaves the picker showing the rejected choice. Rebuilding makes it
            // show the stored type again.
            RebuildInspector();
        }
    }

    /// <summary>
    /// Opens the dialog that adds a local variable to the edited operation (an index equal to the local
    /// count) or edits or deletes an existing one.
    /// </summary>
    private void OpenOperationLocalEditor(int index)
    {
        if (_editingOperation is not { } operation)
        {
            return;
        }

        bool adding = index == operation.Locals.Count;
        // The unsigned compare rejects negatives and indexes past the end in one test. For
        // example, -1 becomes 4294967295. Index == count is allowed and means adding.
        if ((uint)index > (uint)operation.Locals.Count)
        {
            return;
        }

        // Parameters and locals share one limit of 16 slots. It is only checked when adding;
        // editing or deleting never grows the count.
        if (adding && operation.SlotCount >= 16)
        {
            ShowError(Loc.F<int>("An operation can have at most {0} parameters and local variables in total.", 16));
            return;
        }

        // Finds the first local_N name free both in the operation's slots and among the program
        // variables. For example, with local_1 and local_2 taken, this yields local_3.
        int sequence = 1;
        while (operation.SlotIndex($"local_{sequence}") >= 0 || VariableIndex($"local_{sequence}") >= 0)
        {
            sequence++;
        }

        ProgramVariable original = adding
            ? new ProgramVariable($"local_{sequence}", ProgramType.Number(ProgramUnit.Scalar),
                ProgramExpression.Constant(NextId("expression"), 0, ProgramUnit.Scalar))
            : operation.Locals[index];
        UiModal modal = UiModal.Open(_host, adding ? Loc.T("NEW LOCAL VARIABLE") : Loc.T("LOCAL VARIABLE"), 460f);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME"), false));
        LineEdit name = NewEdit(original.Name, _ => { });
        modal.Content.AddChild(name);

        OptionButton kind = new() { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)) };
        kind.AddItem(Loc.T("Number"));
        kind.AddItem(Loc.T("Boolean"));
        kind.Select(original.Type.Kind == ProgramValueKind.Boolean ? 1 : 0);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("TYPE"), false));
        modal.Content.AddChild(kind);

        OptionButton unit = new() { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)) };
        foreach (ProgramUnit id in Enum.GetValues<ProgramUnit>())
        {
            unit.AddItem(ProgramUnitDisplayName(id));
        }
        unit.Select((int)original.Type.Unit);
        Label unitLabel = UiKit.SectionLabel(Loc.T("NUMBER UNIT"), false);
        modal.Content.AddChild(unitLabel);
        modal.Content.AddChild(unit);

        // The dialog's handlers live in OperationLocalDialog; the controls are handed to it as they
        // are built.
        var dialog = new OperationLocalDialog { Studio = this, index = index, modal = modal, original = original, name = name, kind = kind, unit = unit, unitLabel = unitLabel };
        // A Boolean initial value seeds the hidden number field as 1 or 0. An expression of any
        // other kind seeds it as 0.
        double initialDefault = original.InitialValue.Kind switch
        {
            ProgramExpressionKind.Number => original.InitialValue.Number,
            ProgramExpressionKind.Boolean => original.InitialValue.Boolean ? 1 : 0,
            _ => 0,
        };
        SpinBox initial = ParameterSpin(ToDisplayValue(initialDefault, original.Type.Unit));
        dialog.initial = initial;
        Label initialLabel = UiKit.SectionLabel("", false);
        dialog.initialLabel = initialLabel;
        modal.Content.AddChild(initialLabel);
        modal.Content.AddChild(initial);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Every call starts with this value. Read it like a parameter; change it with a Set variable block."),
            11, AppTheme.TextSecondary));

        // The type controls set the start value's bounds, caption and suffix and show the unit
        // only for numbers.
        kind.ItemSelected += dialog.KindChanged;
        unit.ItemSelected += dialog.KindChanged;
        dialog.KindChanged();
        // Records that the start value was changed after the dialog opened; hooked after the
        // first KindChanged so its bounds clamp does not count as an edit.
        initial.ValueChanged += dialog.InitialValueChanged;

        if (!adding)
        {
            // The dialog closes only when the removal commits.
            modal.AddAction(Loc.T("DELETE"), dialog.Remove, false, true);
        }

        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        // The dialog closes only when the edit commits. A refused edit leaves it open so the input
        // can be corrected. An untouched start value of unchanged type keeps its expression.
        modal.AddAction(adding ? Loc.T("ADD") : Loc.T("APPLY"), dialog.Keep, true, false);
    }

    /// <summary>
    /// Edits one operation local and refreshes the operation. <paramref name="replacement"/> of null removes
    /// the local. Returns whether the edit was committed.
    /// </summary>
    private bool ApplyOperationLocal(int index, ProgramVariable? replacement)
    {
        // Relies on an operation being edited, since this is only reached from that operation's
        // local dialog.
        string operationName = _editingOperation!.Name;
        return TryCommitDraftEdit(() =>
            ApplyOperationProgram(ProgramOperationLocalEdit.ApplyLocal(BuildProgram(true), operationName, index, replacement)), true, null);
    }

    private static bool IsDegreeAction(ActionKind action) => action is ActionKind.HoldPitch or ActionKind.MoveJoint or ActionKind.SetGimbalCentre or ActionKind.HoldPitchFromPrograde or ActionKind.SetHingeTurnsTo or ActionKind.SetHingeCwLimit or ActionKind.SetHingeCcwLimit;

    /// <summary>Whether the action sets one of a hinge's settings.</summary>
    private static bool IsHingeSettingCommand(ActionKind action) => ProgramActionTypes.HingeSettingOf(action) != HingeSetting.None;

    /// <summary>Whether the hinge command names a rate (a speed) rather than an angle.</summary>
    private static bool IsHingeSpeedCommand(ActionKind action) => action is ActionKind.SetHingeTurnSpeed or ActionKind.SetHingeReturnSpeed;

    /// <summary>
    /// The default number for a hinge setting block when no hinge part is bound: 180 for angles, 0.6 for speeds.
    /// </summary>
    private static double HingeSettingDefaultNumber(ActionKind action)
    {
        if (!IsHingeSpeedCommand(action))
        {
            return 180;
        }

        return 0.6;
    }

    /// <summary>The bound hinge's current setting, in degrees for angles; the default when no hinge is bound.</summary>
    private double HingeSettingNumberFor(ActionKind action, string role)
    {
        // A binding counts only when it has an instance id and its definition has a hinge.
        // Otherwise the fixed defaults apply.
        if (RolePart(role) is { } binding && binding.Part.InstanceId.Length > 0 && binding.Def.Hinge is not null)
        {
            double radians = HingeTravel.Get(binding.Def, binding.Part, ProgramActionTypes.HingeSettingOf(action));
            // Speeds are returned as read. Angles turn from radians into degrees, so π/2 gives 90.
            return IsHingeSpeedCommand(action) ? radians : radians * (180 / Math.PI);
        }

        return HingeSettingDefaultNumber(action);
    }

    /// <summary>Whether <paramref name="action"/> moves a joint or a piston.</summary>
    private static bool IsJointOrPistonCommand(ActionKind action) => action is ActionKind.MoveJoint
        or ActionKind.ExtendPiston or ActionKind.RetractPiston or ActionKind.SetPistonLength;

    /// <summary>
    /// A new command block's starting number: a hinge setting reads the bound hinge, a piston length the
    /// bound piston's present length (1 when none is bound), and anything else starts at 0.
    /// </summary>
    private double DefaultCommandNumber(ActionKind action, string role)
    {
        if (IsHingeSettingCommand(action))
        {
            return HingeSettingNumberFor(action, role);
        }

        if (action == ActionKind.SetPistonLength)
        {
            // 1 when the role has no bound part or that part has no piston.
            return RolePart(role) is { Def.Piston: not null } piston ? PistonTravel.TravelLength(piston.Def, piston.Part) : 1;
        }

        return 0;
    }

    /// <summary>The travel range a place-length slider allows: a role's own piston, else a wide fixed range.</summary>
    private (double Minimum, double Maximum) PistonLengthLimits(string role, object? owner)
    {
        // A role that is a part parameter has no fixed piston, so it gets the wide range even if
        // it resolves to one.
        PistonSpec? piston = IsPartParameter(role, owner) || RolePart(role) is not { Def: { Piston: not null } definition }
            ? null
            : definition.Piston;
        // 0.01 to 10000 applies when there is no piston to bound the slider.
        return piston is null ? (0.01, 10000) : (piston.MinLengthMetres, piston.MaxLengthMetres);
    }

    /// <summary>Whether a block is one of the canned part commands.</summary>
    private static bool IsPartCommandBlock(DraftBlock block) => block.Kind == ProgramBlockKind.Action && IsPartCommand(block.Action, block.Role);

    /// <summary>Whether an action is one of the canned part commands, taking which role applies from <paramref name="role"/>.</summary>
    private static bool IsPartCommand(ActionKind action, string? role) => ProgramPartCommands.AlwaysTargetsPart(action) &&
        action is not (ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff)
        || action == ActionKind.StopFuelTransfer
        || IsParachuteCommand(action) && role is not null;

    /// <summary>The short name a block shows and a step reads as, before the role says which part it names.</summary>
    private static string PartCommandLabel(ActionKind action) => action switch
    {
        ActionKind.EnableControlSurface => Loc.T("Enable control surface"),
        ActionKind.DisableControlSurface => Loc.T("Disable control surface"),
        ActionKind.DetonateBomb => Loc.T("Detonate bomb"),
        ActionKind.MoveJoint => Loc.T("Move joint"),
        ActionKind.StopJoint => Loc.T("Stop joint"),
        ActionKind.SetHingeTurnsTo => Loc.T("Set hinge turns to"),
        ActionKind.SetHingeCwLimit => Loc.T("Set hinge clockwise limit"),
        ActionKind.SetHingeCcwLimit => Loc.T("Set hinge counterclockwise limit"),
        ActionKind.SetHingeTurnSpeed => Loc.T("Set hinge turn speed"),
        ActionKind.SetHingeReturnSpeed => Loc.T("Set hinge return speed"),
        ActionKind.ExtendPiston => Loc.T("Extend piston"),
        ActionKind.RetractPiston => Loc.T("Retract piston"),
        ActionKind.SetPistonLength => Loc.T("Set piston length"),
        ActionKind.StartFuelTransfer => Loc.T("Transfer"),
        ActionKind.StopFuelTransfer => Loc.T("Stop transfer"),
        ActionKind.OpenCrossfeed => Loc.T("Open crossfeed"),
        ActionKind.CloseCrossfeed => Loc.T("Close crossfeed"),
        ActionKind.StopPiston => Loc.T("Stop piston"),
        ActionKind.DeployPart => Loc.T("Deploy"),
        ActionKind.RetractPart => Loc.T("Retract"),
        ActionKind.SetGimbalCentre => Loc.T("Set gimbal center"),
        ActionKind.EnableEngine => Loc.T("Enable engine"),
        ActionKind.DisableEngine => Loc.T("Disable engine"),
        ActionKind.EnableWheel => Loc.T("Enable wheel"),
        ActionKind.DisableWheel => Loc.T("Disable wheel"),
        ActionKind.GrabWithGrabber => Loc.T("Grab"),
        ActionKind.ReleaseGrabber => Loc.T("Release grab"),
        ActionKind.DrillOn => Loc.T("Drill on"),
        ActionKind.DrillOff => Loc.T("Drill off"),
        ActionKind.LaserOn => Loc.T("Fire laser"),
        ActionKind.LaserOff => Loc.T("Stop laser"),
        ActionKind.WinchReelIn => Loc.T("Reel in winch"),
        ActionKind.WinchPayOut => Loc.T("Pay out winch"),
        ActionKind.WinchHold => Loc.T("Hold winch"),
        ActionKind.WinchDetach => Loc.T("Detach winch"),
        ActionKind.DeployParachutes => Loc.T("Advance parachute one stage"),
        ActionKind.DeployParachutesReefed => Loc.T("Deploy parachute reefed"),
        ActionKind.DeployParachutesFull => Loc.T("Deploy parachute fully"),
        ActionKind.CutParachutes => Loc.T("Cut parachute"),
        ActionKind.OpenCargoBay => Loc.T("Open cargo bay"),
        ActionKind.CloseCargoBay => Loc.T("Close cargo bay"),
        ActionKind.JettisonFairing => Loc.T("Jettison fairing"),
        ActionKind.FireSeparator => Loc.T("Fire separator"),
        ActionKind.Undock => Loc.T("Undock"),
        ActionKind.LightsOn => Loc.T("Lights on"),
        ActionKind.LightsOff => Loc.T("Lights off"),
        ActionKind.IsolateBattery => Loc.T("Isolate battery"),
        ActionKind.ReconnectBattery => Loc.T("Reconnect battery"),
        ActionKind.FireLaunchEscape => Loc.T("Fire escape tower"),
        ActionKind.TerminateFlight => Loc.T("Terminate flight"),
        ActionKind.SetWheelDrive => Loc.T("Set wheel drive"),
        ActionKind.SetRcsForward => Loc.T("Set RCS forward"),
        ActionKind.SetRcsRight => Loc.T("Set RCS right"),
        ActionKind.SetTargetVessel => Loc.T("Set target rocket"),
        ActionKind.PlayerControlOff => Loc.T("Player control off"),
        ActionKind.PlayerControlOn => Loc.T("Player control on"),
        _ => SplitPascal(action.ToString()),
    };
}
