/*
 * Builds the mission studio inspector controls: spin boxes bound to program types, expression
 * sockets, the log-value picker, text edits, dropdown pickers, the inspector header, and the
 * program parameter dialog. Field edits follow one path: push an undo entry (merged per widget
 * while typing), run the setter, refresh summaries, validate the draft and schedule a workspace
 * rebuild. Rebuilds are debounced. ScheduleWorkspaceRefresh records a due time, and
 * FlushPendingWorkspaceRefresh rebuilds only once that time has passed and no left-button press or
 * GUI drag is active. Losing focus or submitting text ends the widget's undo session and requests
 * an immediate refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Adds a caption and a spin box under target. With a programType, the type narrows
    /// minValue..maxValue and sets the stepping. Without one, value is only clamped into range.
    /// Examples: step 0.1 gives Step 0 with arrow step 0.1, while step 5 gives Step 5 with no
    /// custom arrow step.
    /// </summary>
    private void AddNumberField(
        VBoxContainer target,
        string label,
        double value,
        Action<double> set,
        double minValue = -1.0e12,
        double maxValue = 1.0e12,
        string suffix = "",
        double step = 0.1,
        ProgramType? programType = null)
    {
        var box = new SpinBox
        {
            MinValue = minValue,
            MaxValue = maxValue,
            // Larger fields move in whole steps. The rest keep free typing
            // and only step by the arrows.
            Step = step >= 1.0 ? step : 0.0,
            CustomArrowStep = step >= 1.0 ? 0.0 : step,
            Suffix = suffix,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // ConfigureProgramNumberInput intersects the type's limits with the bounds already set
        // here, using Math.Max and Math.Min. It never widens them, because resetBounds is left
        // false.
        if (programType.HasValue)
        {
            ConfigureProgramNumberInput(box, programType.Value, value);
        }
        else
        {
            box.Value = Math.Clamp(value, minValue, maxValue);
        }
        UseProgramNumberText(box);
        // Runs on every value change, including typed ones. PushUndoCoalesced is keyed by this
        // box, so consecutive changes share one undo entry until EndEditSession closes it.
        box.ValueChanged += changed =>
        {
            PushUndoCoalesced(box);
            set(changed);
            RefreshInspectorSummaries();
            ValidateDraft();
            ScheduleWorkspaceRefresh();
        };
        // Enter followed by focus loss calls EndEditSession twice. The second call returns early
        // because this box is no longer the coalescing key.
        var lineEdit = box.GetLineEdit();
        lineEdit.FocusExited += () => EndEditSession(box);
        lineEdit.TextSubmitted += _ => EndEditSession(box);
        target.AddChild(InspectorCaption(label));
        target.AddChild(box);
    }

    /// <summary>
    /// Restricts a spin box to what a program type allows, then sets the clamped value. Booleans
    /// are limited to the 0..1 intersection with Step 1, so only 0 or 1 can be entered. Numeric
    /// ranges are intersected with the current bounds and allow free typing, with EditorStep on the
    /// arrows. Any other type keeps its current bounds and step. Example: bounds ±1e12 and a range
    /// of 0..100 give 0..100, and a value of 150 becomes 100.
    /// </summary>
    private static void ConfigureProgramNumberInput(
        SpinBox input,
        ProgramType type,
        double value,
        bool resetBounds = false)
    {
        // Only a reused widget passes resetBounds. Without it, the Max and Min intersections below
        // would keep narrowing to the previous parameter's limits.
        if (resetBounds)
        {
            // A reused widget must first clear the previous parameter's
            // bounds. Otherwise a new maximum below an old minimum makes
            // Godot correct one currently invalid range edge and the two
            // editors briefly disagree until the next refresh.
            input.MinValue = -1.0e12;
            input.MaxValue = 1.0e12;
            input.Step = 0.0;
            input.CustomArrowStep = DefaultArrowStep;
        }
        if (type.Kind == ProgramValueKind.Boolean)
        {
            input.MinValue = Math.Max(input.MinValue, 0.0);
            input.MaxValue = Math.Min(input.MaxValue, 1.0);
            input.Step = 1.0;
            input.CustomArrowStep = 0.0;
        }
        else if (ProgramTypeConstraints.TryGetNumberRange(
                     type, out ProgramTypeConstraints.NumberRange number))
        {
            input.MinValue = Math.Max(input.MinValue, number.Minimum);
            input.MaxValue = Math.Min(input.MaxValue, number.Maximum);
            input.Step = 0.0;
            input.CustomArrowStep = number.EditorStep;
        }
        // Runs after both branches, so the value is clamped against the final bounds rather than
        // the starting ones.
        input.Value = Math.Clamp(value, input.MinValue, input.MaxValue);
    }

    /// <summary>
    /// True only when the block's effective value exists and is not a literal kind. A null value or
    /// a plain constant gives false.
    /// </summary>
    private static bool HasCompoundValue(DraftBlock block)
    {
        ProgramExpression expression = block.EffectiveValue();
        return expression is not null &&
               !ProgramExpressionTyping.IsLiteral(expression.Kind);
    }

    /// <summary>
    /// The edited value wins. The original value is used only while ValueDirty is false, so a dirty
    /// block with no edited value counts as having no expression. A formula label appears only for
    /// non-literal expressions, since literals are already shown by the number field.
    /// </summary>
    private void AddExpressionSocket(
        VBoxContainer target,
        DraftBlock block,
        ProgramType expected)
    {
        ProgramExpression expression =
            block.EditedValue ?? (!block.ValueDirty ? block.OriginalValue : null);
        if (expression is not null &&
            !ProgramExpressionTyping.IsLiteral(expression.Kind))
        {
            target.AddChild(FormulaLabel(ExpressionSummary(expression, includeUnits: true)));
        }
        // The button reads USE when there is nothing to edit yet and EDIT otherwise. Both open the
        // same composer.
        string title = expression is null ? Loc.T("USE EXPRESSION") : Loc.T("EDIT EXPRESSION");
        target.AddChild(InspectorActionButton(
            title,
            () => OpenExpressionComposer(block, expected),
            LucideIcons.Zap));
    }

    /// <summary>
    /// Seeds an empty value slot from block.Number before focusing it. A Boolean slot gets a flag
    /// that is true for any nonzero number, and other types get LiteralExpression. An existing
    /// value is left as is.
    /// </summary>
    private void OpenExpressionComposer(DraftBlock block, ProgramType expected)
    {
        if (block.EffectiveValue() is null)
        {
            WriteSlot(
                ValueSlot(block),
                block,
                expected.Kind == ProgramValueKind.Boolean
                    ? ProgramExpression.Flag(NextId("expression"), block.Number != 0.0)
                    : LiteralExpression(block, expected));
        }
        FocusExpressionSlot(ValueSlot(block));
    }

    /// <summary>
    /// Opens a modal listing every value a log block can print. Sections appear in this order:
    /// operation arguments and locals (only while an operation is being edited), variables,
    /// parameters, sensors, then part sensors. Every candidate takes a fresh id from NextId when
    /// the dialog opens, even if it is never chosen.
    /// </summary>
    private void OpenLogExpressionComposer(DraftBlock block)
    {
        var dialog = UiModal.Open(_host, Loc.T("LOG A VALUE"), 480f);
        dialog.Content.AddChild(UiKit.BodyLabel(Loc.T("The text is written first, followed by the selected live value. No formatting syntax is required."), 11, AppTheme.TextSecondary));
        // Uses the same edited-or-clean-original rule as AddExpressionSocket. The tree editor is
        // offered only when a value already exists.
        if ((block.EditedValue ?? (!block.ValueDirty ? block.OriginalValue : null)) is not null)
        {
            dialog.Content.AddChild(UiKit.OutlinedButton(Loc.T("EDIT EXPRESSION TREE"), new ValueSlotScope { modal = dialog, owner = this, block = block }.OnEditInSlot, LucideIcons.Pencil));
        }
        if (_editingOperation is not null)
        {
            dialog.Content.AddChild(UiKit.SectionLabel(Loc.T("OPERATION ARGUMENTS"), false));
            foreach (ProgramParameter parameter in _editingOperation.Parameters)
            {
                AddLogExpressionChoice(
                    dialog,
                    parameter.Label,
                    ProgramExpression.Named(
                        NextId("expression"),
                        ProgramExpressionKind.OperationArgument,
                        parameter.Name,
                        parameter.Type),
                    block);
            }
            // Locals are built with the OperationArgument kind, the same kind as parameters. Only
            // the label marks them as local.
            foreach (ProgramVariable local in _editingOperation.Locals)
            {
                AddLogExpressionChoice(
                    dialog,
                    Loc.F("{0} (local)", local.Name),
                    ProgramExpression.Named(
                        NextId("expression"),
                        ProgramExpressionKind.OperationArgument,
                        local.Name,
                        local.Type),
                    block);
            }
        }
        // The variable and parameter headers appear only for non-empty lists. The sensor header
        // below is always shown.
        if (_variables.Count > 0)
        {
            dialog.Content.AddChild(UiKit.SectionLabel(Loc.T("VARIABLES"), false));
        }
        for (int i = 0; i < _variables.Count; i++)
        {
            ProgramVariable variable = _variables[i];
            AddLogExpressionChoice(
                dialog,
                variable.Name,
                ProgramExpression.Named(
                    NextId("expression"),
                    ProgramExpressionKind.Variable,
                    variable.Name,
                    variable.Type),
                block);
        }
        if (_parameters.Count > 0)
        {
            dialog.Content.AddChild(UiKit.SectionLabel(Loc.T("PARAMETERS"), false));
        }
        for (int i = 0; i < _parameters.Count; i++)
        {
            ProgramParameter parameter = _parameters[i];
            AddLogExpressionChoice(
                dialog,
                parameter.Label,
                ProgramExpression.Named(
                    NextId("expression"),
                    ProgramExpressionKind.Parameter,
                    parameter.Name,
                    parameter.Type),
                block);
        }
        dialog.Content.AddChild(UiKit.SectionLabel(Loc.T("SENSORS"), false));
        foreach (ProgramSensorKind sensor in SimpleSensorKinds())
        {
            AddLogExpressionChoice(
                dialog,
                SensorLabel(sensor),
                ProgramExpression.SensorValue(NextId("expression"), sensor),
                block);
        }
        // Part sensor sources are collected for this particular block, and each one is built into
        // an expression with a new id.
        var partSources = new List<ConditionSource>();
        AddPartSensorSources(partSources, block);
        foreach (ConditionSource source in partSources)
        {
            AddLogExpressionChoice(
                dialog,
                SourceTitle(source),
                source.Build(NextId("expression")),
                block);
        }
        dialog.AddAction(Loc.T("CANCEL"), dialog.Close);
    }

    /// <summary>
    /// Adds one clickable row. The click pushes undo before mutating, so undo restores the previous
    /// value. It then stores the expression as the edited value, clears ValueDirty, closes the
    /// dialog and rebuilds everything. A tooltip is set only when ExpressionHelp returns text.
    /// </summary>
    private void AddLogExpressionChoice(
        UiModal dialog,
        string label,
        ProgramExpression expression,
        DraftBlock block)
    {
        Button row = UiKit.ActionRow(LucideIcons.CircleDot, label, () =>
        {
            PushUndo();
            block.EditedValue = expression;
            block.ValueDirty = false;
            dialog.Close();
            RebuildAll();
        });
        string tooltip = ExpressionHelp(expression);
        if (tooltip is not null)
        {
            row.TooltipText = tooltip;
        }
        dialog.Content.AddChild(row);
    }

    /// <summary>
    /// Number literals are converted from their stored unit to the display value, with the unit
    /// suffix appended only when includeUnits is set. Every other kind is rendered by
    /// ProgramFormula.Display.
    /// </summary>
    private static string ExpressionSummary(
        ProgramExpression expression,
        bool includeUnits = true)
    {
        if (expression.Kind == ProgramExpressionKind.Number)
        {
            double display = ToDisplayValue(expression.Number, expression.Type.Unit);
            string unit = includeUnits ? ProgramUnitSuffix(expression.Type.Unit) : "";
            return ProgramEditorValues.FormatNumber(display) + unit;
        }
        return ProgramFormula.Display(expression);
    }

    /// <summary>
    /// These one-line helpers forward to ProgramEditorValues and ProgramUnitDisplay. The To and
    /// From pair converts between stored and shown numbers for a unit.
    /// </summary>
    private static double ToDisplayValue(double value, ProgramUnit unit) => ProgramEditorValues.ToDisplay(value, unit);

    private static double FromDisplayValue(double value, ProgramUnit unit) => ProgramEditorValues.FromDisplay(value, unit);

    private static string FormatProgramValue(double value, ProgramUnit unit) => ProgramUnitDisplay.Format(value, unit);

    private static string ProgramUnitLabel(ProgramUnit unit) => ProgramUnitDisplay.Label(unit);

    private static string ProgramUnitDisplayName(ProgramUnit unit) => ProgramUnitDisplay.DisplayName(unit);

    private static string ProgramUnitSuffix(ProgramUnit unit) => ProgramUnitDisplay.Suffix(unit);

    /// <summary>
    /// For a degree action feeding a radians slot, block.Number is read as degrees and converted,
    /// so 90 becomes π/2, about 1.5708. Otherwise the number goes through ClampLiteral for the
    /// expected type. The constant is tagged with the expected unit.
    /// </summary>
    private ProgramExpression LiteralExpression(DraftBlock block, ProgramType expected)
    {
        double canonical = IsDegreeAction(block.Action) &&
                           expected.Unit == ProgramUnit.Radians
            ? block.Number * Math.PI / 180.0
            : ProgramTypeConstraints.ClampLiteral(expected, block.Number);
        return ProgramExpression.Constant(NextId("expression"), canonical, expected.Unit);
    }

    /// <summary>
    /// With recordHistory false, the edit only forwards text to set, with no undo, validation or
    /// refresh. The parameter dialog uses this mode and applies its fields on save. Otherwise the
    /// edit follows the same coalesced pattern as AddNumberField.
    /// </summary>
    private LineEdit NewEdit(
        string value,
        Action<string> set,
        bool recordHistory = true)
    {
        var edit = new LineEdit
        {
            Text = value,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f))
        };
        UiKit.ApplyLineEdit(edit);
        if (!recordHistory)
        {
            edit.TextChanged += text => set(text);
            return edit;
        }
        edit.TextChanged += text =>
        {
            PushUndoCoalesced(edit);
            set(text);
            RefreshInspectorSummaries();
            ValidateDraft();
            ScheduleWorkspaceRefresh();
        };
        edit.TextSubmitted += _ => EndEditSession(edit);
        edit.FocusExited += () => EndEditSession(edit);
        return edit;
    }

    /// <summary>
    /// The key is the widget that started coalescing, and calls for any other key are ignored.
    /// Ending the session makes the next change start a new undo entry, and the refresh skips the
    /// typing delay.
    /// </summary>
    private void EndEditSession(object key)
    {
        if (!_history.IsCoalescing(key))
        {
            return;
        }
        _history.EndCoalescing();
        ScheduleWorkspaceRefresh(immediate: true);
    }

    /// <summary>
    /// Text fields rebuild only after an edit settles. Park the timer while
    /// the cursor is still being dragged across the viewport, then let the
    /// next process tick apply the source refresh.
    /// </summary>
    private void ScheduleWorkspaceRefresh(bool immediate = false)
    {
        // A normal request sets the due time to now + 350 ms, so each keystroke pushes it later.
        // An immediate request takes the minimum, so it never postpones an earlier due time.
        // Example: now 1000 with 1200 pending gives min(1200, 1000) = 1000.
        _workspaceRefreshPending = true;
        ulong due = Time.GetTicksMsec() + (ulong)(immediate ? 0UL : 350UL);
        _workspaceRefreshDueMs = immediate ? Math.Min(_workspaceRefreshDueMs, due) : due;
    }

    /// <summary>
    /// Polling method. It returns without clearing anything while the refresh is not yet due, or
    /// while the left button is held or a GUI drag is active. The pending flag stays set, so a
    /// later call retries.
    /// </summary>
    private void FlushPendingWorkspaceRefresh()
    {
        if (!_workspaceRefreshPending || Time.GetTicksMsec() < _workspaceRefreshDueMs)
        {
            return;
        }
        if (Input.IsMouseButtonPressed(MouseButton.Left) ||
            _host.GetViewport().GuiIsDragging())
        {
            return;
        }
        RebuildWorkspace();
    }

    private static Label InspectorHint(string text)
    {
        Label hint = UiKit.BodyLabel(text, 11, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return hint;
    }

    /// <summary>
    /// selected is clamped to a valid index, so with 3 choices a selected value of 7 picks item 2.
    /// An empty list leaves current at -1. Tooltips are applied only to indices that the tooltip
    /// array covers.
    /// </summary>
    private VBoxContainer Picker(
        string label,
        string[] choices,
        int selected,
        Action<int> changed,
        string[] choiceTooltips = null,
        bool recordHistory = true)
    {
        // The caption and control must move together.
        var panel = new VBoxContainer();
        panel.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        panel.AddChild(InspectorCaption(label));
        var picker = new OptionButton
        {
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FitToLongestItem = false,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        for (int i = 0; i < choices.Length; i++)
        {
            picker.AddItem(choices[i]);
            if (choiceTooltips is not null && i < choiceTooltips.Length)
            {
                picker.SetItemTooltip(i, choiceTooltips[i]);
            }
        }
        int current = -1;
        if (picker.ItemCount > 0)
        {
            current = Math.Clamp(selected, 0, picker.ItemCount - 1);
            picker.Select(current);
        }
        // current is captured by the closure and tracks the last selection. Re-picking the same
        // item returns early, so no undo entry or refresh happens.
        picker.ItemSelected += index =>
        {
            if (index == current)
            {
                return;
            }
            current = (int)index;
            if (recordHistory)
            {
                PushUndo();
            }
            changed((int)index);
            RefreshCanvasAndValidation();
        };
        panel.AddChild(picker);
        return panel;
    }

    /// <summary>
    /// Does nothing for the main inspector and rebuilds any other container from scratch.
    /// </summary>
    private void RefreshDetachedInspector(VBoxContainer target)
    {
        if (target == _inspector)
        {
            return;
        }
        Clear(target);
        BuildInspectorInto(target);
    }

    /// <summary>
    /// Builds the title row plus a setup button labelled for the program or the operation being
    /// edited. Clicking the button clears the event and block selection. The main inspector then
    /// rebuilds everything, while a detached container rebuilds the workspace and itself. setupKey
    /// only hides the button. The returned label is the hidden summary that SetInspectorSummary
    /// fills in later.
    /// </summary>
    private Label AddInspectorHeader(
        VBoxContainer target,
        string title,
        bool setupKey = true)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        Label label = UiKit.BodyLabel(title, 14, AppTheme.TextPrimary);
        label.AddThemeFontOverride("font", AppTheme.HeadingFont);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        Button setup = UiKit.OutlinedButton(
            _editingOperation is null ? Loc.T("PROGRAM SETUP") : Loc.T("OPERATION SETUP"),
            () =>
            {
                _selectedEvent = null;
                _selectedBlock = null;
                if (target == _inspector)
                {
                    RebuildAll();
                    return;
                }
                RebuildWorkspace();
                RefreshDetachedInspector(target);
            });
        setup.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        setup.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        setup.Visible = setupKey;
        row.AddChild(setup);
        target.AddChild(row);

        // Hidden until SetInspectorSummary has a title to show.
        Label summary = InspectorHint("");
        UiThemeBinding.AddUiColorOverride(summary, "font_color", AppTheme.TextSecondary);
        summary.Visible = false;
        target.AddChild(summary);
        AddInspectorSection(target, null);
        return summary;
    }

    /// <summary>
    /// Fixed titles cover three kinds and commands. Every other kind uses its enum name passed
    /// through SplitPascal and upper-cased.
    /// </summary>
    private static string InspectorKindTitle(DraftBlock block) => block.Kind switch
    {
        ProgramBlockKind.Disabled => Loc.T("TURNED OFF"),
        ProgramBlockKind.BreakLoop => Loc.T("EXIT LOOP"),
        ProgramBlockKind.ContinueLoop => Loc.T("NEXT LOOP PASS"),
        // Commands show their own head instead of the kind name.
        ProgramBlockKind.CallOperation or ProgramBlockKind.Action =>
            CommandHead(block),
        _ => SplitPascal(block.Kind.ToString()).ToUpperInvariant()
    };

    /// <summary>
    /// The head is the title up to the first double space. For example, "Set throttle  50%" gives
    /// "SET THROTTLE". A title with no double space is used whole.
    /// </summary>
    private static string CommandHead(DraftBlock block)
    {
        string title = InspectorBlockTitle(block).Trim();
        int separator = title.IndexOf("  ", StringComparison.Ordinal);
        string head = separator > 0 ? title[..separator] : title;
        return head.ToUpperInvariant();
    }

    /// <summary>
    /// Strips the kind from the front of the block title and shows what remains. Example: kind "SET
    /// THROTTLE" and title "Set throttle  50%" leave "50%". When the kind already ends with the
    /// remainder, including the empty remainder left when the title equals the kind, the summary is
    /// hidden. Text is assigned only when it changes.
    /// </summary>
    private static void SetInspectorSummary(Label summary, DraftBlock block)
    {
        string kind = InspectorKindTitle(block);
        string title = InspectorBlockTitle(block).Trim();
        if (title.StartsWith(kind, StringComparison.OrdinalIgnoreCase))
        {
            title = title[kind.Length..].Trim();
        }
        if (kind.EndsWith(title, StringComparison.OrdinalIgnoreCase))
        {
            title = "";
        }
        if (summary.Text != title)
        {
            summary.Text = title;
        }
        summary.Visible = title.Length > 0;
    }

    /// <summary>
    /// Enforces the 256-parameter cap. It then clears the selection so the inspector shows setup,
    /// and opens the editor at index Count, which means adding a new parameter.
    /// </summary>
    private void AddParameter()
    {
        if (_parameters.Count >= 256)
        {
            ShowError(Loc.F("A program can have at most {0} parameters.",
                256));
            return;
        }
        _selectedEvent = null;
        _selectedBlock = null;
        RebuildInspector();
        OpenParameterEditor(_parameters.Count);
    }

    /// <summary>
    /// Index Count means a new parameter. Any index outside 0..Count is ignored.
    /// </summary>
    private void OpenParameterEditor(int index)
    {
        if (index < 0 || index > _parameters.Count)
        {
            return;
        }
        bool adding = index == _parameters.Count;
        // Starts at Count + 1 and skips taken names. For example, with parameter_1 and
        // parameter_3, Count is 2, parameter_3 is taken, and the result is parameter_4. Only
        // parameter names are checked here; a clash with a variable is rejected on apply.
        // The editor scope holds the dialog's state and handlers; the fields are handed to it as
        // they are built.
        var editor = new ParameterEditorScope { owner = this, index = index, adding = adding, suffix = _parameters.Count + 1 };
        while (_parameters.Exists(editor.IsSuggestedName))
        {
            editor.suffix++;
        }
        int suffix = editor.suffix;
        // A new parameter starts as an unbounded scalar number with a default of 0.
        ProgramParameter original = adding
            ? new ProgramParameter(
                $"parameter_{suffix}",
                $"Parameter {suffix}",
                ProgramType.Number(ProgramUnit.Scalar),
                0.0,
                double.NegativeInfinity,
                double.PositiveInfinity,
                true,
                false)
            : _parameters[index];
        var modal = UiModal.Open(_host, adding ? Loc.T("NEW PARAMETER") : Loc.T("PROGRAM PARAMETER"), 460f);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME"), false));
        LineEdit name = NewEdit(original.Name, _ => { }, recordHistory: false);
        modal.Content.AddChild(name);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("PLAYER LABEL"), false));
        LineEdit label = NewEdit(original.Label, _ => { }, recordHistory: false);
        modal.Content.AddChild(label);
        var kind = new OptionButton
        {
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f))
        };
        kind.AddItem(Loc.T("Number"));
        kind.AddItem(Loc.T("Boolean"));
        // The dropdown index is the enum's integer value, so the Number and Boolean items must
        // stay in ProgramValueKind order.
        kind.Select((int)original.Type.Kind);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("TYPE"), false));
        modal.Content.AddChild(kind);
        var unit = new OptionButton
        {
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f))
        };
        // Enum.GetValues lists units in value order, so Select by integer value below matches only
        // while the values run 0, 1, 2 without gaps.
        foreach (ProgramUnit value in Enum.GetValues<ProgramUnit>())
        {
            unit.AddItem(ProgramUnitDisplayName(value));
        }
        unit.Select((int)original.Type.Unit);
        // Caption and dropdown are separate controls; their visibility
        // changes together.
        Label unitLabel = UiKit.SectionLabel(Loc.T("UNIT"), false);
        modal.Content.AddChild(unitLabel);
        modal.Content.AddChild(unit);
        var defaultValue = ParameterSpin(ToDisplayValue(
            original.DefaultValue,
            original.Type.Unit));
        // False means the stored bound has no display form, such as an infinite limit. Its toggle
        // then starts off, but the spin box is still created from the out value.
        bool hadMinimum = ProgramEditorValues.TryBoundToDisplay(
            original.Minimum,
            original.Type.Unit,
            out double minimumValue);
        bool hadMaximum = ProgramEditorValues.TryBoundToDisplay(
            original.Maximum,
            original.Type.Unit,
            out double maximumValue);
        var minimum = ParameterSpin(minimumValue);
        var maximum = ParameterSpin(maximumValue);
        Label defaultLabel = UiKit.SectionLabel(Loc.T("DEFAULT"), false);
        modal.Content.AddChild(defaultLabel);
        modal.Content.AddChild(defaultValue);
        // The editor holds the fields; its handlers follow the chosen type, convert, delete and
        // save the parameter.
        editor.minimumEnabled = hadMinimum; editor.minimum = minimum; editor.maximumEnabled = hadMaximum; editor.maximum = maximum;
        editor.kind = kind; editor.unit = unit; editor.defaultValue = defaultValue; editor.defaultLabel = defaultLabel; editor.unitLabel = unitLabel;
        editor.exposed = original.Exposed; editor.adjustable = original.Adjustable; editor.parameter = original; editor.shownUnit = original.Type.Unit;
        editor.modal = modal; editor.name = name; editor.label = label;
        editor.minimumToggle = UiKit.ToggleRow(Loc.T("Minimum"), hadMinimum, editor.OnMinimumToggled);
        editor.maximumToggle = UiKit.ToggleRow(Loc.T("Maximum"), hadMaximum, editor.OnMaximumToggled);
        modal.Content.AddChild(editor.minimumToggle);
        modal.Content.AddChild(minimum);
        modal.Content.AddChild(editor.maximumToggle);
        modal.Content.AddChild(maximum);
        // A change to either kind or unit rebuilds the dependent controls through the same
        // handler.
        kind.ItemSelected += editor.RefreshTypeControls;
        unit.ItemSelected += editor.RefreshTypeControls;
        // Applies the starting kind and unit.
        editor.RefreshTypeControls();
        modal.Content.AddChild(UiKit.ToggleRow(Loc.T("Ask for this value before launch"), original.Exposed, editor.OnExposedToggled));
        modal.Content.AddChild(UiKit.ToggleRow(Loc.T("Adjustable in flight"), original.Adjustable, editor.OnAdjustableToggled));
        // Conversion and deletion are offered only for existing parameters.
        if (!adding)
        {
            Button turnIntoVariable = UiKit.ActionRow(LucideIcons.ArrowRight, Loc.T("Make variable"), editor.OnConvert,
                false, Loc.T("Keep the default and references. Launch prompts, flight adjustment and parameter limits are removed."));
            turnIntoVariable.Name = "ConvertToVariable";
            modal.Content.AddChild(turnIntoVariable);
            modal.AddAction(Loc.T("DELETE"), editor.OnDelete, false, true);
        }
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(adding ? Loc.T("ADD") : Loc.T("APPLY"), editor.OnSave, true);
    }

    /// <summary>
    /// Applies Retype to every expression that RetypeReferences visits, so references to name take
    /// the new type.
    /// </summary>
    private void RetypeParameterReferences(string name, ProgramType type)
    {
        RetypeReferences(expression =>
            ProgramParameterReferences.Retype(expression, name, type));
    }

    /// <summary>
    /// Booleans are stored as numbers. 0 shows as false and any other value as true.
    /// </summary>
    private static string ParameterValueSummary(ProgramParameter parameter)
    {
        if (parameter.Type.Kind == ProgramValueKind.Boolean)
        {
            return parameter.DefaultValue == 0.0 ? Loc.T("false") : Loc.T("true");
        }
        return FormatProgramValue(parameter.DefaultValue, parameter.Type.Unit);
    }

    /// <summary>
    /// Compares field by field. The doubles use Equals, so NaN matches NaN, which == would not.
    /// Infinite bounds compare equal as usual.
    /// </summary>
    private static bool SameParameter(ProgramParameter a, ProgramParameter b) =>
        a.Name == b.Name && a.Label == b.Label && a.Type == b.Type &&
        a.DefaultValue.Equals(b.DefaultValue) &&
        a.Minimum.Equals(b.Minimum) &&
        a.Maximum.Equals(b.Maximum) &&
        a.Exposed == b.Exposed && a.Adjustable == b.Adjustable;

    /// <summary>
    /// Counts places, not references. A variable's initial value or an event condition counts once
    /// however many references it holds. Example: two references in one initial value plus one in a
    /// condition give 2, before block counts are added. Event conditions are read from
    /// OriginalCondition.
    /// </summary>
    private int CountParameterUsagePlaces(string name)
    {
        int count = 0;
        for (int i = 0; i < _variables.Count; i++)
        {
            if (ProgramParameterReferences.Count(_variables[i].InitialValue, name) > 0)
            {
                count++;
            }
        }
        for (int i = 0; i < _events.Count; i++)
        {
            if (ProgramParameterReferences.Count(_events[i].OriginalCondition, name) > 0)
            {
                count++;
            }
            count += CountParameterUsagePlaces(_events[i].Blocks, name);
        }
        for (int i = 0; i < _operations.Count; i++)
        {
            count += CountParameterUsagePlaces(_operations[i].Blocks, name);
        }
        return count;
    }
}
