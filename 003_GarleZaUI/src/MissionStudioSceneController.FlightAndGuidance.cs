/*
 * Builds the mission-editor controls and wording for flight-action and guidance blocks: localized
 * names for expression inputs and operators, grouping of related flight actions so one block can
 * switch among siblings, and inspector panels for fuel transfer, ascent options and guidance
 * outcomes. A guidance block's inputs live in two places, the six-slot Arguments array and the
 * block's older scalar fields. GuidanceValue reads a slot and falls back to the scalars, and
 * SetGuidanceValue writes the full array plus the matching scalar, so the flat number field and
 * the expression editor show the same value. ChangeFlightAction is how a grouped block swaps
 * commands: it decides whether the current value survives or is reset.
 */
using System;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Any index past the named inputs takes the last label, so Select index 2 or higher reads WHEN
    /// FALSE. The unary check runs only after the specific kinds, and every other kind is treated
    /// as binary LEFT/RIGHT.
    /// </summary>
    private static string ExpressionInputName(ProgramExpressionKind kind, int index) =>
        kind switch
        {
            ProgramExpressionKind.Select => index switch { 0 => Loc.T("CONDITION"), 1 => Loc.T("WHEN TRUE"), _ => Loc.T("WHEN FALSE") },
            ProgramExpressionKind.Clamp => index switch { 0 => Loc.T("VALUE"), 1 => Loc.T("MINIMUM"), _ => Loc.T("MAXIMUM") },
            ProgramExpressionKind.ArcTangent2 => index == 0 ? Loc.T("Y") : Loc.T("X"),
            ProgramExpressionKind.Power => index == 0 ? Loc.T("BASE") : Loc.T("EXPONENT"),
            ProgramExpressionKind.Random or ProgramExpressionKind.RandomInteger => index == 0 ? Loc.T("FROM") : Loc.T("TO"),
            _ when ProgramExpressionAuthoring.IsUnary(kind) => Loc.T("VALUE"),
            _ => index == 0 ? Loc.T("LEFT") : Loc.T("RIGHT")
        };

    /// <summary>
    /// Only operators whose enum name reads poorly get a hand-written label; the rest show their
    /// enum name passed through SplitPascal.
    /// </summary>
    private static string ExpressionOperatorName(ProgramExpressionKind kind) =>
        kind switch
        {
            ProgramExpressionKind.Less => Loc.T("Less than"),
            ProgramExpressionKind.LessOrEqual => Loc.T("Less than or equal"),
            ProgramExpressionKind.Greater => Loc.T("Greater than"),
            ProgramExpressionKind.GreaterOrEqual => Loc.T("Greater than or equal"),
            ProgramExpressionKind.NotEqual => Loc.T("Not equal"),
            ProgramExpressionKind.SquareRoot => Loc.T("Square root"),
            ProgramExpressionKind.ArcSine => Loc.T("Arc sine"),
            ProgramExpressionKind.ArcCosine => Loc.T("Arc cosine"),
            ProgramExpressionKind.ArcTangent => Loc.T("Arc tangent"),
            ProgramExpressionKind.ArcTangent2 => Loc.T("Angle of Y and X (atan2)"),
            ProgramExpressionKind.AsNumber => Loc.T("As plain number"),
            ProgramExpressionKind.AsUnit => Loc.T("Plain number as this unit"),
            ProgramExpressionKind.Power => Loc.T("Power"),
            ProgramExpressionKind.NaturalLog => Loc.T("Natural log"),
            ProgramExpressionKind.Exponential => Loc.T("Exponential (e to the power)"),
            ProgramExpressionKind.Sign => Loc.T("Sign (−1, 0 or 1)"),
            ProgramExpressionKind.WrapAngle => Loc.T("Wrap angle to ±180°"),
            ProgramExpressionKind.Random => Loc.T("Random number"),
            ProgramExpressionKind.RandomInteger => Loc.T("Random whole number"),
            _ => SplitPascal(kind.ToString())
        };

    /// <summary>
    /// Returns the actions a block can switch among. Every member of a group maps to the same
    /// array, so any member yields all of its siblings, e.g. ReleasePitch gives HoldPitch,
    /// HoldPitchFromPrograde and ReleasePitch. Actions outside any group return null.
    /// </summary>
    private static ActionKind[] FlightActionGroup(ActionKind action) =>
        action switch
        {
            ActionKind.EngineOn or ActionKind.EngineOff => new[] { ActionKind.EngineOn, ActionKind.EngineOff },
            ActionKind.StageNext or ActionKind.StageRow => new[] { ActionKind.StageNext, ActionKind.StageRow },
            ActionKind.HoldPitch or ActionKind.HoldPitchFromPrograde or ActionKind.ReleasePitch => new[] { ActionKind.HoldPitch, ActionKind.HoldPitchFromPrograde, ActionKind.ReleasePitch },
            ActionKind.SetRcsForward or ActionKind.SetRcsRight or ActionKind.SetRcsYaw or
                ActionKind.SetRotation or ActionKind.SetWheelDrive =>
                new[] { ActionKind.SetRotation, ActionKind.SetRcsYaw, ActionKind.SetRcsForward, ActionKind.SetRcsRight, ActionKind.SetWheelDrive },
            ActionKind.PlayerControlOn or ActionKind.PlayerControlOff => new[] { ActionKind.PlayerControlOn, ActionKind.PlayerControlOff },
            ActionKind.RcsOn or ActionKind.RcsOff => new[] { ActionKind.RcsOn, ActionKind.RcsOff },
            ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff => new[] { ActionKind.ArmProgramHandoff, ActionKind.CancelProgramHandoff },
            ActionKind.DeployParachutesReefed or ActionKind.DeployParachutesFull or
                ActionKind.CutParachutes or ActionKind.DeployParachutes =>
                new[] { ActionKind.DeployParachutesReefed, ActionKind.DeployParachutesFull, ActionKind.CutParachutes, ActionKind.DeployParachutes },
            _ => null
        };

    /// <summary>
    /// The fallback "Hold axis" names the rotation, RCS and wheel-drive group, but it is also what
    /// any ungrouped action gets.
    /// </summary>
    private static string FlightGroupLabel(ActionKind action) =>
        action switch
        {
            ActionKind.EngineOn or ActionKind.EngineOff => Loc.T("Engine"),
            ActionKind.RcsOn or ActionKind.RcsOff => Loc.T("RCS"),
            ActionKind.StageNext or ActionKind.StageRow => Loc.T("Stage"),
            ActionKind.HoldPitch or ActionKind.HoldPitchFromPrograde or ActionKind.ReleasePitch => Loc.T("Pitch"),
            ActionKind.PlayerControlOn or ActionKind.PlayerControlOff => Loc.T("Player control"),
            ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff => Loc.T("Stage handoff"),
            ActionKind.DeployParachutesReefed or ActionKind.DeployParachutesFull or ActionKind.CutParachutes or ActionKind.DeployParachutes => Loc.T("Parachutes"),
            _ => Loc.T("Hold axis")
        };

    /// <summary>
    /// Actions not listed here, such as part commands, take their label from PartCommandLabel.
    /// </summary>
    private static string FlightChoiceLabel(ActionKind action) =>
        action switch
        {
            ActionKind.EngineOn or ActionKind.RcsOn or ActionKind.PlayerControlOn => Loc.T("On"),
            ActionKind.EngineOff or ActionKind.RcsOff or ActionKind.PlayerControlOff => Loc.T("Off"),
            ActionKind.StageNext => Loc.T("Next"),
            ActionKind.StageRow => Loc.T("Staging row"),
            ActionKind.HoldPitch => Loc.T("Hold from up"),
            ActionKind.HoldPitchFromPrograde => Loc.T("Hold from prograde"),
            ActionKind.ReleasePitch => Loc.T("Release"),
            ActionKind.SetRotation => Loc.T("Rotation"),
            ActionKind.SetRcsYaw => Loc.T("RCS rotate"),
            ActionKind.SetRcsForward => Loc.T("RCS forward"),
            ActionKind.SetRcsRight => Loc.T("RCS right"),
            ActionKind.SetWheelDrive => Loc.T("Wheel drive"),
            ActionKind.ArmProgramHandoff => Loc.T("Arm"),
            ActionKind.CancelProgramHandoff => Loc.T("Cancel"),
            ActionKind.DeployParachutesReefed => Loc.T("Deploy reefed"),
            ActionKind.DeployParachutesFull => Loc.T("Deploy full"),
            ActionKind.CutParachutes => Loc.T("Cut"),
            ActionKind.DeployParachutes => Loc.T("Next deployment stage"),
            _ => PartCommandLabel(action)
        };

    /// <summary>
    /// Lays out the inline sentence for a grouped action: the group word, a socket showing the
    /// current choice, a value socket only when the action carries a value type, then a role socket
    /// for handoff and parachute commands. A null Role shows a placeholder phrase instead of a part
    /// role.
    /// </summary>
    private void BuildGroupedFlightStatement(HBoxContainer row, DraftBlock block, Action select,
        Action selectForInlineEdit)
    {
        AddProgramWords(row, FlightGroupLabel(block.Action).ToLowerInvariant());
        AddProgramSocket(row, FlightChoiceLabel(block.Action).ToLowerInvariant(), block, select, null, null);
        if (ProgramActionTypes.ValueType(block.Action) is { } valueType)
            AddExpressionValueSocket(row, block, valueType, selectForInlineEdit);
        if (block.Action is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff)
            AddProgramSocket(row, block.Role ?? Loc.T("choose part role"), block, select, null, null);
        if (IsParachuteCommand(block.Action))
            AddProgramSocket(row, block.Role ?? Loc.T("all parachutes"), block, select, null, null);
    }

    /// <summary>
    /// Reads the value before Action is overwritten, so EffectiveValue still reflects the old
    /// command.
    /// </summary>
    private static void ChangeFlightAction(DraftBlock block, ActionKind action)
    {
        ProgramType? oldType = ProgramActionTypes.ValueType(block.Action);
        ProgramType? newType = ProgramActionTypes.ValueType(action);
        var value = block.EffectiveValue();
        // Leaving wheel drive drops its arguments so they do not carry over to a different
        // command.
        if (block.Action == ActionKind.SetWheelDrive && action != ActionKind.SetWheelDrive)
            block.Arguments = Array.Empty<ProgramExpression>();
        block.Action = action;
        block.WaitForCompletion = false;
        // Role matters only for handoff and parachute commands, so it is cleared for every other
        // target action.
        if (action is not (ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff) && !IsParachuteCommand(action))
            block.Role = null;
        // The value is kept only when both actions have a value type and the types are equal. When
        // either side has none, the else branch runs; switching EngineOn to EngineOff, for
        // example, sets Number to 0 and marks the value dirty.
        if (oldType is { } o && newType is { } n && o == n)
        {
            block.EditedValue = value;
            block.ValueDirty = false;
        }
        else
        {
            // StageRow and latched axes start from 1; everything else starts from 0.
            block.Number = action == ActionKind.StageRow || ProgramActionTypes.IsLatchedAxis(action) ? 1 : 0;
            block.ValueDirty = true;
            block.EditedValue = null;
        }
    }

    private static bool IsParachuteCommand(ActionKind action) =>
        action is ActionKind.DeployParachutes or ActionKind.CutParachutes or
            ActionKind.DeployParachutesReefed or ActionKind.DeployParachutesFull;

    private static bool IsFuelTransferBlock(DraftBlock block) =>
        block.Kind == ProgramBlockKind.Action &&
        block.Action is ActionKind.StartFuelTransfer or ActionKind.StopFuelTransfer;

    /// <summary>
    /// A destination exists only when exactly one argument is stored; any other count reads as no
    /// destination picked.
    /// </summary>
    private static ProgramExpression FuelTransferDestination(DraftBlock block) =>
        block.Arguments.Count == 1 ? block.Arguments[0] : null;

    /// <summary>
    /// Shows a start/stop picker and, for start, FROM and TO part choosers. FROM writes Role; TO
    /// replaces Arguments with a single part reference, which FuelTransferDestination then reads
    /// back.
    /// </summary>
    private void BuildFuelTransferInspector(VBoxContainer target, DraftBlock block)
    {
        target.AddChild(Picker(Loc.T("TRANSFER"), new[] { Loc.T("From part to part"), Loc.T("Stop") },
            block.Action == ActionKind.StopFuelTransfer ? 1 : 0, index =>
        {
            // Index 0 is start and 1 is stop, matching the order of the choice labels. The editor
            // is rebuilt and the detached inspector refreshed so the choosers appear or vanish
            // with the new action.
            block.Action = index == 0 ? ActionKind.StartFuelTransfer : ActionKind.StopFuelTransfer;
            block.WaitForCompletion = false;
            RebuildAll();
            RefreshDetachedInspector(target);
        }, choiceTooltips: new[]
        {
            PartCommandDescription(ActionKind.StartFuelTransfer),
            PartCommandDescription(ActionKind.StopFuelTransfer)
        }));
        if (block.Action == ActionKind.StartFuelTransfer)
        {
            AddPartChooser(target, Loc.T("FROM"), block.Role, block, picked => block.Role = picked,
                target, CanTransfer);
            ProgramExpression dest = FuelTransferDestination(block);
            AddPartChooser(target, Loc.T("TO"), dest?.Name, block, picked =>
                block.Arguments = new[] { ProgramExpression.PartRef(NextId("expression"), picked) },
                target, CanTransfer);
            // The expression button targets argument slot 0, the same slot the TO chooser writes.
            if (dest != null)
                target.AddChild(UiKit.OutlinedButton(Loc.T("EDIT DESTINATION EXPRESSION"),
                    () => FocusExpressionSlot(new ExpressionSlotKey(block.Id, false,
                        ExpressionField.Argument, 0)), LucideIcons.Zap));
        }
        target.AddChild(InspectorHint(Loc.T(
            "Moves fuel when both roles hold a tank, or charge when both hold a battery, using the first surviving one in each role and its connected fuel pool or battery group. Pools and groups must be separate, and fuel must be the same transferable kind. Starting another pair replaces this program's transfer. Stop cancels it; pausing suspends it. The pilot's manual transfers are separate.")));
    }

    /// <summary>
    /// Filters both part choosers to parts that support starting a transfer.
    /// </summary>
    private static bool CanTransfer(PartDef def) =>
        ProgramPartCommands.Supports(def, ActionKind.StartFuelTransfer);

    // Returns what sits in a numbered input, stored or still defaulted. When no
    // slot fitted, the old single-input figures stand in, so a draft missing
    // them still edits with values rather than blanks. Index 0 is the command's
    // headline number, 2 its secondary one.
    private static ProgramExpression GuidanceValue(DraftBlock block, int index)
    {
        if (block.Arguments.Count > index)
            return block.Arguments[index];
        // The fallback id is derived from the block id and index, so block "b7" at index 2 gets
        // "b7-guidance-2". Index 2 and any index above 5 read SecondaryNumber.
        string id = $"{block.Id}-guidance-{index}";
        double v = index switch
        {
            0 => block.Number,
            1 => block.GuidanceDeltaV,
            3 => block.GuidanceTurnShape,
            4 => block.GuidanceTouchdownSpeedMps,
            5 => block.GuidanceLandingAngleRadians,
            _ => block.SecondaryNumber
        };
        return ProgramExpression.Constant(id, v, GuidanceParameters.TypeAt(index).Unit);
    }

    // Keeps the legacy scalars in step with inputs 0 through 5, so a flat
    // edit and a value picked from the input tree always agree.
    private static void SetGuidanceValue(DraftBlock block, int index, ProgramExpression expression)
    {
        // Always writes a full six-slot array; untouched slots are filled from GuidanceValue. A
        // block with no arguments that sets index 3 ends up with constants for slots 0, 1, 2, 4
        // and 5 built from Number, GuidanceDeltaV, SecondaryNumber, GuidanceTouchdownSpeedMps and
        // GuidanceLandingAngleRadians.
        var arguments = new ProgramExpression[6];
        for (int i = 0; i < arguments.Length; i++)
            arguments[i] = i == index ? expression : GuidanceValue(block, i);
        block.Arguments = arguments;
        // A non-number expression leaves the scalars at their last constant value.
        if (expression.Kind != ProgramExpressionKind.Number)
            return;
        switch (index)
        {
            case 0: block.Number = expression.Number; break;
            case 1: block.GuidanceDeltaV = expression.Number; break;
            case 2: block.SecondaryNumber = expression.Number; break;
            case 3: block.GuidanceTurnShape = expression.Number; break;
            case 4: block.GuidanceTouchdownSpeedMps = expression.Number; break;
            case 5: block.GuidanceLandingAngleRadians = expression.Number; break;
        }
    }

    // One guidance input, flat while it holds a number and as its tree once an
    // expression lands in it, with the entry point to reach the editor.
    private void AddGuidanceExpressionField(VBoxContainer target, DraftBlock block, int index, string label)
    {
        ProgramExpression value = GuidanceValue(block, index);
        ProgramType type = GuidanceParameters.TypeAt(index);
        // Limits vary by slot: turn shape runs from DefaultArrowStep to 10, touchdown speed from 0
        // to 10, landing angle from -1e12 to 1e12, and the rest from 0 to 1e12. Each edit stores a
        // new constant with a fresh id from NextId.
        if (value.Kind == ProgramExpressionKind.Number)
            AddNumberField(target, label, value.Number, changed => SetGuidanceValue(block, index,
                    ProgramExpression.Constant(NextId("expression"), changed, type.Unit)),
                index == 3 ? DefaultArrowStep : index == 5 ? -1e12 : 0,
                index == 3 ? 10 : index == 4 ? 10 : 1e12,
                ProgramUnitSuffix(type.Unit), step: DefaultArrowStep, programType: type);
        else
        {
            // Once the slot holds an expression, its summary is shown read-only; the button below
            // is the only way to edit it.
            target.AddChild(InspectorCaption(label));
            target.AddChild(UiKit.BodyLabel(ExpressionSummary(value, true), 11, AppTheme.TextSecondary));
        }
        target.AddChild(UiKit.OutlinedButton(Loc.T("EDIT EXPRESSION"),
            () => FocusExpressionSlot(new ExpressionSlotKey(block.Id, false,
                ExpressionField.Argument, index)), LucideIcons.Zap));
    }

    private void AddAscentOptions(VBoxContainer target, DraftBlock block)
    {
        // The picker index is cast straight to LaunchDirection, so the choice order must match the
        // enum's numeric values.
        target.AddChild(Picker(Loc.T("LAUNCH DIRECTION"), new[] { Loc.T("Clockwise"), Loc.T("Counterclockwise") },
            (int)block.GuidanceDirection, index => block.GuidanceDirection = (LaunchDirection)index,
            choiceTooltips:
            [
                Loc.T("Tilts to the right after liftoff and orbits the body clockwise."),
                Loc.T("Tilts to the left after liftoff and orbits the body counterclockwise.")
            ]));
        // A null GuidanceStopAtApoapsis selects index 1, cutting off at target apoapsis; picking
        // either choice stores a definite true or false.
        target.AddChild(Picker(Loc.T("FINISH"), new[] { Loc.T("Circularize into orbit"), Loc.T("Cut off at target apoapsis") },
            block.GuidanceStopAtApoapsis != false ? 1 : 0, index => block.GuidanceStopAtApoapsis = index == 1,
            choiceTooltips:
            [
                Loc.T("After the climb, coasts to apoapsis and burns into orbit."),
                Loc.T("Cuts the engines and finishes as soon as the predicted apoapsis reaches the target altitude. No orbit burn follows.")
            ]));
        // A null GuidanceAutoStage selects Automatic; picking either choice stores a definite
        // value.
        target.AddChild(Picker(Loc.T("STAGING"), new[] { Loc.T("Automatic"), Loc.T("Manual") },
            block.GuidanceAutoStage != false ? 0 : 1, index => block.GuidanceAutoStage = index == 0,
            choiceTooltips:
            [
                Loc.T("Fires the next stage whenever the burning stage runs dry."),
                Loc.T("Never stages on its own. A dry stage runs the failure handler.")
            ]));
        // Slot 3 is the turn-shape input, edited through the shared guidance field so it keeps the
        // 10 maximum set there.
        AddGuidanceExpressionField(target, block, 3, Loc.T("TURN SHAPE"));
        target.AddChild(InspectorHint(Loc.T("1 follows the body's standard turn. Below 1 turns earlier; above 1 turns later. Flight safety limits still apply. Cutoff finishes when the predicted apoapsis reaches the target. With manual staging, a dry stage runs the failure handler.")));
    }

    /// <summary>
    /// Any outcome name not listed is shown unchanged.
    /// </summary>
    private static string GuidanceOutcomeLabel(string choice) => choice switch
    {
        "None" => Loc.T("None yet"),
        "Done" => Loc.T("Succeeded"),
        "TimedOut" => Loc.T("Timed out"),
        "InsufficientFuel" => Loc.T("Out of fuel"),
        "LostControl" => Loc.T("Lost control"),
        "PlayerOverrode" => Loc.T("Player took over"),
        "TargetUnreachable" => Loc.T("Unreachable"),
        "EndedEarly" => Loc.T("Ended early"),
        _ => choice
    };

    // The glossary describes each name, so an authored outcome reads the same
    // everywhere it can be picked.
    private static string GuidanceOutcomeHelp(string choice) =>
        ProgramHelp.Outcome(Enum.TryParse(choice, out GuidanceOutcome parsed) ? parsed : null);

    // Player takeover is offered only when it is already the selected outcome.
    private void AddGuidanceOutcomePicker(VBoxContainer target, string selected, Action<string> choose)
    {
        // Filters out "PlayerOverrode" unless it is the current selection, so an existing choice
        // still appears in the list.
        string[] choices = Array.FindAll(GuidanceOutcomeChoices,
            c => c != "PlayerOverrode" || c == selected);
        // The labels, tooltips and returned names all come from the same filtered array, so a
        // picked index maps back to its outcome name. Picks here are not recorded in history.
        target.AddChild(Picker(Loc.T("OUTCOME"), Array.ConvertAll(choices, GuidanceOutcomeLabel),
            Array.IndexOf(choices, selected), index => choose(choices[index]),
            choiceTooltips: Array.ConvertAll(choices, GuidanceOutcomeHelp), recordHistory: false));
    }
}
