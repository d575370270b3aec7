/*
 * Builds the inspector controls for program blocks: a hint for log templates, toggles for a
 * guidance exit condition and an else branch, a target-rocket picker, a remove-value action and
 * the condition editor. A condition that ProgramConditionProjection cannot read as one simple
 * comparison is shown read-only, with buttons to extend or replace it. Other conditions get a
 * sensor picker, a comparison and a threshold. Handlers for the condition editor and the modal
 * composer live in scope objects that receive the owner, the draft and the controls. Most edits
 * call PushUndo before changing the DraftBlock and then rebuild the views.
 */
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Scripting;
using Godot;
using static GarleZa.Loc;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Asks ProgramLogTemplate which bracketed names in the message resolve against this block's
    /// formula names. With none, the hint teaches the bracket syntax; otherwise every resolved name
    /// is listed in one sentence, joined by ", ".
    /// </summary>
    private string LogTemplateHint(DraftBlock block)
    {
        var placeholders = ProgramLogTemplate.ResolvedValues(block.Message, FormulaNames(block));
        return placeholders.Count == 0
            ? T("Put a variable, parameter or reading in square brackets to print its live value, for example [altitude_agl] or [Fuel Left].")
            : F("Prints the live value of {0}.", string.Join(", ", placeholders));
    }

    /// <summary>
    /// HasExitCondition is true when an original condition exists or the draft is dirty, so this
    /// toggle decides whether the condition rows below are shown.
    /// </summary>
    private void AddGuidanceExitCondition(VBoxContainer target, DraftBlock block)
    {
        var enabled = HasExitCondition(block);
        target.AddChild(UiKit.ToggleRow(T("End early on a condition"), enabled, value =>
        {
            PushUndo();
            // Clearing OriginalCondition and setting ConditionDirty to the toggle value has two
            // outcomes. Off makes HasExitCondition false. On starts a fresh dirty condition
            // instead of reviving the old one.
            block.OriginalCondition = null;
            block.ConditionDirty = value;
            RebuildAll();
        }));
        target.AddChild(InspectorHint(enabled
            ? T("Checked all the time, also while this block waits for another event's guidance, and it never slows time warp. Once it is true the guidance stops and leaves the craft as it is (throttle and engines untouched, steering released). The blocks inside are skipped and this event carries on.")
            : T("Off: the guidance runs until it finishes, fails or reaches its time limit.")));
        if (enabled) AddConditionInspector(target, block);
    }

    private void AddElseBranchToggle(VBoxContainer target, DraftBlock block)
    {
        // Read before the toggle is built, so the hint text matches the state that was rendered.
        var hasBody = block.ElseBody.Count > 0;
        target.AddChild(UiKit.ToggleRow(T("Else branch"), !block.NoElse, value =>
        {
            // Turning the branch off while ELSE still holds blocks is refused without an undo
            // entry. Rebuilding the inspector snaps the toggle back to on.
            if (!value && block.ElseBody.Count > 0)
            {
                RebuildInspector();
                return;
            }

            PushUndo();
            block.NoElse = !value;
            RebuildAll();
        }));
        target.AddChild(InspectorHint(hasBody
            ? T("Move or delete the blocks under ELSE to turn the else branch off.")
            : block.NoElse
                ? T("Off: when the condition is false, the program skips the blocks inside and carries on.")
                : T("On: the blocks under ELSE run when the condition is false.")));
    }

    /// <summary>
    /// Any value other than the three named choices, including the no-target case, is labelled "No
    /// target".
    /// </summary>
    private static string TargetChoiceLabel(ProgramTargetChoice choice) => choice switch
    {
        ProgramTargetChoice.Nearest => T("Nearest rocket"),
        ProgramTargetChoice.Named => T("Rocket named"),
        ProgramTargetChoice.MessageSender => T("Message sender"),
        _ => T("No target"),
    };

    private static string TargetChoiceHelp(ProgramTargetChoice choice) => choice switch
    {
        ProgramTargetChoice.Nearest => T("The closest rocket, including ones flying inside an atmosphere. Pieces of this rocket's own launch, such as dropped stages, are skipped while they fly in the air; pick those by name."),
        ProgramTargetChoice.Named => T("The closest rocket with this name, ignoring capitals."),
        ProgramTargetChoice.MessageSender => T("The rocket whose message started this event. In an event started any other way, nothing is targeted."),
        _ => T("Clears the navigation target."),
    };

    private void AddTargetVesselInspector(VBoxContainer target, DraftBlock block)
    {
        // The picker's selected index is block.Target cast to byte. It matches this array's order
        // only while Nearest, Named and MessageSender hold the values 0, 1 and 2.
        var choices = new[]
        {
            ProgramTargetChoice.Nearest, ProgramTargetChoice.Named, ProgramTargetChoice.MessageSender,
        };
        var labels = new string[choices.Length];
        var helps = new string[choices.Length];
        for (var index = 0; index < choices.Length; index++)
        {
            labels[index] = TargetChoiceLabel(choices[index]);
            helps[index] = TargetChoiceHelp(choices[index]);
        }

        target.AddChild(Picker(T("TARGET"), labels, (byte)block.Target, index =>
        {
            block.Target = choices[index];
            RebuildAll();
            // The detached inspector is refreshed as well, so the ROCKET NAME field appears or
            // disappears with the Named choice.
            RefreshDetachedInspector(target);
        }, helps));
        target.AddChild(InspectorHint(TargetChoiceHelp(block.Target)));
        // The name field is built only for the Named choice.
        if (block.Target != ProgramTargetChoice.Named) return;
        target.AddChild(InspectorCaption(T("ROCKET NAME")));
        target.AddChild(NewEdit(block.TargetName ?? "", value =>
        {
            // Blank or whitespace-only input is stored as null; other input is trimmed, so "
            // Relay 1 " is stored as "Relay 1". This handler does not rebuild the views.
            block.TargetName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }));
    }

    /// <summary>Full-width, wrapping action rows for the narrow inspector column:
    /// a non-wrapping button row is as wide as all its buttons together and clips on a phone.</summary>
    private static HFlowContainer InspectorActionRow()
    {
        var row = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // The gap is scaled through AppTheme.S and rounded, because theme constant overrides take
        // integers.
        var gap = Mathf.RoundToInt(AppTheme.S(8));
        row.AddThemeConstantOverride("h_separation", gap);
        row.AddThemeConstantOverride("v_separation", gap);
        return row;
    }

    private static Button InspectorActionButton(string text, System.Action action, string icon, bool destructive = false)
    {
        var button = UiKit.OutlinedButton(text, action, icon, destructive: destructive);
        // ExpandFill lets the buttons in one flow row share its width and fill the whole row after
        // wrapping.
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return button;
    }

    private Button RemoveValueButton(DraftBlock block) =>
        InspectorActionButton(T("REMOVE VALUE"), () =>
        {
            // Both the edited value and the original value are cleared. ValueDirty is set so the
            // block records the value as changed.
            PushUndo();
            block.EditedValue = null;
            block.OriginalValue = null;
            block.ValueDirty = true;
            RebuildAll();
        }, LucideIcons.Trash);

    private static string InspectorBlockTitle(DraftBlock block)
    {
        var title = BlockTitle(block);
        // Only blocks with a compound value or a nested condition are shortened, because their
        // detail is shown separately in the inspector.
        if (!HasCompoundValue(block) && !HasNestedCondition(block)) return title;
        // The title is cut at its first double space, so "If  fuel < 5" becomes "If". Requiring
        // separator > 0 keeps a title that starts with a double space whole.
        var separator = title.IndexOf("  ", System.StringComparison.Ordinal);
        return separator > 0 ? title[..separator] : title;
    }

    /// <summary>
    /// Only Guidance blocks can carry an exit condition.
    /// </summary>
    private static bool HasExitCondition(DraftBlock block) =>
        block.Kind == ProgramBlockKind.Guidance && (block.OriginalCondition is not null || block.ConditionDirty);

    /// <summary>
    /// The "is … or …" pattern binds before the &amp;&amp; operators. All four block kinds must
    /// also be clean, hold an original condition, and fail the simple-comparison projection.
    /// </summary>
    private static bool HasNestedCondition(DraftBlock block) =>
        block.Kind is ProgramBlockKind.If or ProgramBlockKind.While or ProgramBlockKind.WaitUntil
            or ProgramBlockKind.Verbose
        && !block.ConditionDirty
        && block.OriginalCondition is not null
        && !ProgramConditionProjection.TryRead(block.OriginalCondition, out _, out _, out _);

    /// <summary>Expression summaries embed <c>(noun, part)</c> tuples and paths; let the
    /// copy break at them so it wraps inside the narrow inspector card instead of widening it.</summary>
    private static Label FormulaLabel(string formula)
    {
        var label = UiKit.BodyLabel(BreakableFormula(formula), 12, AppTheme.TextSecondary);
        label.AddThemeFontOverride("font", AppTheme.CodeFont);
        return label;
    }

    private static string BreakableFormula(string formula)
    {
        // The extra 16 characters of capacity are only an initial size; the builder grows when
        // more break points are inserted.
        var text = new System.Text.StringBuilder(formula.Length + 16);
        foreach (var character in formula)
        {
            text.Append(character);
            // A zero-width space after each '(', ',' and '_' gives the label wrap points. For
            // example, "(tank_a,fuel)" gains three invisible break points and its visible text is
            // unchanged.
            if (character is '(' or ',' or '_') text.Append('\u200B');
        }

        return text.ToString();
    }

    private void AddConditionInspector(VBoxContainer target, IConditionDraft condition)
    {
        var original = ConditionBuilder.Original(condition);
        // The inspector's handlers live in ConditionInspectorScope; the sensor list and type are
        // handed to it once known.
        var scope = new ConditionInspectorScope { owner = this, condition = condition, target = target };
        // A clean draft whose original cannot be projected to a sensor comparison is preserved as
        // is. Both buttons route through the scope, and the method returns before any simple
        // controls are built.
        if (!condition.ConditionDirty && original is not null &&
            !ProgramConditionProjection.TryRead(original, out _, out _, out _))
        {
            target.AddChild(InspectorCaption(T("CONDITION")));
            target.AddChild(FormulaLabel(ExpressionSummary(original, true)));
            target.AddChild(UiKit.BodyLabel(
                T("This nested condition is preserved exactly. Extend it with more logic, or replace it with a simple sensor comparison."),
                11, AppTheme.TextSecondary));
            target.AddChild(UiKit.OutlinedButton(T("EDIT CONDITION LOGIC"), scope.OnEditExpression, LucideIcons.Zap));
            target.AddChild(UiKit.OutlinedButton(T("REPLACE WITH SIMPLE CONDITION"), scope.MarkConditionEdited, LucideIcons.RotateCcw));
            return;
        }

        var sensors = SimpleSensorKinds();
        scope.simpleSensors = sensors;
        // The selection is the draft sensor's position in SimpleSensorKinds; IndexOf gives -1 when
        // that sensor is not in the list.
        target.AddChild(Picker(T("SENSOR"), SensorNames(), System.Array.IndexOf(sensors, condition.Sensor),
            scope.OnSensorSelected, SensorHelps()));
        target.AddChild(InspectorHint(ProgramHelp.Sensor(condition.Sensor)));
        var sensorType = ProgramSensorTypes.TypeOf(condition.Sensor);
        scope.sensorType = sensorType;
        // For a boolean sensor, any nonzero ComparisonIndex shows as TRUE. Numeric sensors use
        // ComparisonIndex directly into the five operators, so 3 selects "≥". The threshold is
        // converted to display units for the field.
        if (sensorType.Kind == ProgramValueKind.Boolean)
            target.AddChild(UiKit.ChoiceRow(T("STATE"), [T("FALSE"), T("TRUE")],
                condition.ComparisonIndex != 0 ? 1 : 0, scope.OnBooleanComparisonSelected));
        else
        {
            target.AddChild(UiKit.ChoiceRow(T("COMPARE"), ["<", "≤", "=", "≥", ">"],
                condition.ComparisonIndex, scope.OnComparisonSelected));
            AddNumberField(target, F("VALUE ({0})", ProgramUnitLabel(sensorType.Unit)),
                ToDisplayValue(condition.Threshold, sensorType.Unit), scope.OnThresholdChanged, suffix: ProgramUnitSuffix(sensorType.Unit), programType: sensorType);
        }

        // Only the caption depends on whether variables or parameters exist; both captions open
        // the composer through the same handler.
        target.AddChild(UiKit.OutlinedButton((_variables.Count > 0 || _parameters.Count > 0)
            ? T("USE VARIABLE, PARAMETER, OR SENSOR") : T("BUILD ADVANCED CONDITION"),
            scope.OnComposeRequested, LucideIcons.Zap));
    }

    private void OpenConditionComposer(IConditionDraft condition)
    {
        // The draft is turned into a full expression with a fresh id, so the composer can show it,
        // negate it, or combine it with AND or OR.
        var current = ConditionBuilder.Build(condition, NextId("condition"));
        var modal = UiModal.Open(_host, T("CONDITION BUILDER"), 520);
        // The composer's handlers live in ConditionComposerScope; the controls below are handed to
        // it as they are built.
        var scope = new ConditionComposerScope { modal = modal, owner = this, condition = condition, current = current };
        modal.Content.AddChild(UiKit.SectionLabel(T("CURRENT CONDITION"), false));
        modal.Content.AddChild(FormulaLabel(ExpressionSummary(current, true)));
        modal.Content.AddChild(UiKit.OutlinedButton(T("EDIT EXPRESSION TREE"), scope.OnEditInSlot, LucideIcons.Pencil));
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.RotateCcw, T("NOT current condition"), scope.OnNegate));
        modal.Content.AddChild(UiKit.SectionLabel(T("NEW COMPARISON"), false));
        var sources = ConditionSources(groupedParts: true);
        // The event's own watched sensor is the "current" one, not the first listed source.
        var currentPart = FirstPartSensor(current);
        var left = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var selected = 0;
        for (var index = 0; index < sources.Count; index++)
        {
            left.AddItem(sources[index].Label);
            var hint = SourceHelp(sources[index]);
            if (hint is not null) left.SetItemTooltip(index, hint);
            // A part source matches on its Name plus either the same sensor or the same
            // part-sensor family label. When several sources match, the last one wins; with no
            // match, index 0 stays selected.
            if (sources[index].Kind == ProgramExpressionKind.Sensor &&
                (currentPart is null
                    ? sources[index].Sensor == condition.Sensor
                    : sources[index].Name == currentPart.Name &&
                      (sources[index].Sensor == currentPart.Sensor ||
                       (PartSensorFamilyLabel(sources[index].Sensor) is { } family &&
                        family == PartSensorFamilyLabel(currentPart.Sensor)))))
                selected = index;
        }

        left.Select(selected);
        modal.Content.AddChild(UiKit.SectionLabel(T("LEFT VALUE"), false));
        modal.Content.AddChild(left);
        var leftHint = InspectorHint("");
        modal.Content.AddChild(leftHint);
        var leftModes = new VBoxContainer();
        modal.Content.AddChild(leftModes);
        var compareLabel = UiKit.SectionLabel(T("COMPARE"), false);
        var compare = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        modal.Content.AddChild(compareLabel);
        modal.Content.AddChild(compare);
        var right = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        modal.Content.AddChild(UiKit.SectionLabel(T("RIGHT VALUE"), false));
        modal.Content.AddChild(right);
        var rightModes = new VBoxContainer();
        modal.Content.AddChild(rightModes);
        var literalLabel = UiKit.SectionLabel(T("LITERAL VALUE"), false);
        var numberLiteral = new SpinBox
        {
            MinValue = -1e12, MaxValue = 1e12, Step = 0,
            CustomArrowStep = DefaultArrowStep,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)),
        };
        UseProgramNumberText(numberLiteral);
        var booleanLiteral = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        booleanLiteral.AddItem(T("FALSE"));
        booleanLiteral.AddItem(T("TRUE"));
        booleanLiteral.Select(condition.ComparisonIndex != 0 ? 1 : 0);
        modal.Content.AddChild(literalLabel);
        modal.Content.AddChild(numberLiteral);
        modal.Content.AddChild(booleanLiteral);
        // Every control is handed to the scope before the first OnLeftSourceSelected call below,
        // because that handler fills the compare, right-value and literal controls from these
        // fields.
        scope.sources = sources;
        scope.left = left;
        scope.leftHint = leftHint;
        scope.leftModes = leftModes;
        scope.selectedLeftSource = sources[selected];
        scope.initializeModes = true;
        scope.currentPart = currentPart;
        scope.compareLabel = compareLabel;
        scope.compare = compare;
        scope.right = right;
        scope.rightModes = rightModes;
        scope.rightSources = new List<ConditionSource>();
        scope.literalLabel = literalLabel;
        scope.numberLiteral = numberLiteral;
        scope.booleanLiteral = booleanLiteral;
        // A direct call fills the dependent controls for the preselected source; initializeModes
        // marks this first pass. The signals are subscribed only afterwards.
        scope.OnLeftSourceSelected(selected);
        left.ItemSelected += scope.OnLeftSourceSelected;
        right.ItemSelected += scope.OnRightSourceSelected;
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.RotateCcw, T("Replace with new comparison"), scope.OnApply));
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Plus, T("Current AND new comparison"), scope.OnApplyAnd));
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Plus, T("Current OR new comparison"), scope.OnApplyOr));
        modal.AddAction(T("CANCEL"), modal.Close);
    }

    /// <summary>
    /// Sources are listed in this order: operation arguments (part-typed ones left out), operation
    /// locals, variables, parameters, simple sensors, then part sensors. Locals reuse the
    /// OperationArgument kind and are told apart only by their label.
    /// </summary>
    private List<ConditionSource> ConditionSources(bool groupedParts = false)
    {
        var sources = new List<ConditionSource>();
        if (_editingOperation is not null)
        {
            foreach (var parameter in _editingOperation.Parameters)
                if (parameter.Type.Kind != ProgramValueKind.Part)
                    sources.Add(new ConditionSource(F("Operation argument · {0}", parameter.Label),
                        ProgramExpressionKind.OperationArgument, parameter.Type, parameter.Name));
        }
        if (_editingOperation is not null)
            foreach (var local in _editingOperation.Locals)
                sources.Add(new ConditionSource(F("Local variable · {0}", local.Name),
                    ProgramExpressionKind.OperationArgument, local.Type, local.Name));
        for (var index = 0; index < _variables.Count; index++)
        {
            var variable = _variables[index];
            sources.Add(new ConditionSource(F("Variable · {0}", variable.Name),
                ProgramExpressionKind.Variable, variable.Type, variable.Name));
        }
        for (var index = 0; index < _parameters.Count; index++)
        {
            var parameter = _parameters[index];
            sources.Add(new ConditionSource(F("Parameter · {0}", parameter.Label),
                ProgramExpressionKind.Parameter, parameter.Type, parameter.Name));
        }
        foreach (var sensor in SimpleSensorKinds())
            sources.Add(new ConditionSource(F("Sensor · {0}", SensorLabel(sensor)),
                ProgramExpressionKind.Sensor, ProgramSensorTypes.TypeOf(sensor), null, sensor));
        // groupedParts and the operation's canvas, which is null outside an operation, are passed
        // on to decide how part sensors are added.
        AddPartSensorSources(sources, _editingOperation?.Canvas, groupedParts);
        return sources;
    }

    private void ApplyConditionExpression(IConditionDraft condition,
        ProgramExpression expression, UiModal modal)
    {
        // Inside the commit, the expression becomes the new original and the dirty flag is
        // cleared. The expression is then read back into the draft's simple fields.
        var result = TryCommitItemEdit(condition, () =>
        {
            ConditionBuilder.SetOriginal(condition, expression);
            condition.ConditionDirty = false;
            ConditionBuilder.ReadInto(condition, expression);
        });
        // A null result means the commit succeeded, and the modal closes. Any other result is
        // shown as an error and the modal stays open for correction.
        if (result is null) modal.Close();
        else ShowError(result);
    }
}
