using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void OpenPartSensorSelection()
    {
        // The modal opens only for a part-sensor readout; any other selected expression leaves the
        // call without effect.
        if (!TryGetExpressionSelection(out _, out object owner, out _, out _, out ProgramExpression? node) ||
            node.Kind != ProgramExpressionKind.Sensor || !ProgramSensorTypes.IsPartSensor(node.Sensor))
            return;
        UiModal modal = UiModal.Open(_host,
            (PartSensorFamilyLabel(node.Sensor) ?? PartSensorLabel(node.Sensor)).ToUpperInvariant(), 480f);
        // Both pickers close the modal before committing, so the change is applied once the modal
        // is gone.
        BuildPartSensorControls(modal.Content, owner, node, new PartSensorModalHost { modal = modal, Studio = this }.Select);
        modal.Content.AddChild(InspectorHint(node.Type.Kind == ProgramValueKind.Boolean
            ? Loc.T("True while any surviving eligible part in this role matches.")
            : Loc.T("Reads the first surviving eligible part in this role.")));
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
    }

    /// <summary>The count and part are one instrument together: the state keeps its current question while the part changes.
    /// The part list follows the current state's domain.</summary>
    private void BuildPartSensorControls(VBoxContainer target, object owner, ProgramExpression node,
                                        Action<ProgramSensorKind, string> changed)
    {
        // The STATE picker appears only for sensors that have a family; a lone sensor shows just
        // the PART picker.
        if (PartSensorFamily(node.Sensor) != null)
        {
            List<ProgramSensorKind> choices = PartSensorChoices(node.Sensor, node.Name, owner);
            target.AddChild(Picker(Loc.T("STATE"), [.. choices.Select(PartSensorChoiceLabel)],
                choices.IndexOf(node.Sensor), index => changed(choices[index], node.Name),
                [.. choices.Select(ProgramHelp.Sensor)]));
        }

        var names = new List<string>();
        foreach ((string name, bool global) in PartScope(owner))
        {
            PartDef? part = global ? null : RolePart(name)?.Def;
            // The part currently read is always listed, even when no sensor of the family fits it,
            // so the picker can show the current choice.
            bool fits = name == node.Name;
            foreach (ProgramSensorKind kind in PartSensorFamily(node.Sensor) ?? [node.Sensor]) fits |= SensorFitsPart(kind, part);
            if (fits) names.Add(name);
        }
        // With no fitting part there is nothing to pick, so the PART picker is left out.
        if (names.Count == 0) return;
        // If the current name is not in the list, the first entry is shown as selected.
        target.AddChild(Picker(Loc.T("PART"), [.. names], Math.Max(0, names.IndexOf(node.Name)), index =>
        {
            string chosenName = names[index];
            // A part parameter has no fixed part definition, so it is checked with a null part,
            // the same as a global entry.
            PartDef? chosenPart = IsPartParameter(chosenName, owner) ? null : RolePart(chosenName)?.Def;
            ProgramSensorKind sensor = node.Sensor;
            // The chosen state is kept when it fits the new part. Otherwise the first family
            // member that fits is used. If none fits, the old state is passed on unchanged.
            if (!SensorFitsPart(sensor, chosenPart))
                foreach (ProgramSensorKind alternative in PartSensorFamily(sensor) ?? [sensor])
                    if (SensorFitsPart(alternative, chosenPart)) { sensor = alternative; break; }
            changed(sensor, chosenName);
        }));
    }

    private bool ChangeSelectedPartSensor(ProgramSensorKind sensor, string role)
    {
        // A sensor outside the current node's family is refused. This keeps a state picker built
        // for one readout from turning it into an unrelated one.
        if (!TryGetExpressionSelection(out _, out _, out ProgramExpression? root, out ProgramType? expected, out ProgramExpression? node) ||
            node.Kind != ProgramExpressionKind.Sensor || !ProgramSensorTypes.IsPartSensor(node.Sensor)
            || Array.IndexOf(PartSensorFamily(node.Sensor) ?? [node.Sensor], sensor) < 0)
            return false;

        // Replace gives null when the new readout cannot go in this slot; that ends as false
        // without a commit.
        ProgramExpression? corrected = ProgramExpressionEditing.Replace(root, expected,
            _expressionPath!, ProgramExpression.PartSensorValue(NextId("expression"), sensor, role), PreviewId);
        return corrected is not null && CommitExpression(corrected, _expressionPath!, Loc.T("That readout does not fit here."));
    }

    private ConditionSource RebuildSourceModePicker(VBoxContainer target, ConditionSource source, object owner,
        Action<ConditionSource> changed, ProgramSensorKind? preferred = null)
    {
        Clear(target);
        // The picker is hidden and the source returned unchanged unless it is a part sensor with a
        // family.
        target.Visible = source.Kind == ProgramExpressionKind.Sensor && PartSensorFamily(source.Sensor) != null;
        if (!target.Visible) return source;
        // A preferred state from outside the source's family is ignored rather than forced.
        if (preferred is { } choice && Array.IndexOf(PartSensorFamily(source.Sensor)!, choice) >= 0)
            source = source with { Sensor = choice };

        List<ProgramSensorKind> choices = PartSensorChoices(source.Sensor, source.Name, owner);
        target.AddChild(Picker(Loc.T("STATE"), [.. choices.Select(PartSensorChoiceLabel)],
            choices.IndexOf(source.Sensor), new ChoiceChangedContext { changed = changed, source = source, choices = choices }.Select,
            [.. choices.Select(ProgramHelp.Sensor)]));
        // The source is returned with the preferred state applied, so the caller can store what
        // the picker now shows.
        return source;
    }

    /// <summary>
    /// Two blocks can be highlighted at once: the block of the current validation error and the
    /// block last located from the problem list.
    /// </summary>
    private bool IsErrorBlock(string blockId) =>
        string.Equals(blockId, _errorBlockId, StringComparison.Ordinal) ||
        string.Equals(blockId, _locatedProblemBlockId, StringComparison.Ordinal);

    private void ShowValidationDetails()
    {
        if (_validationMessage is null) return;
        List<DraftProblem> problems = DraftProblems();
        UiModal modal = UiModal.Open(_host, Loc.P(problems.Count, "{0} PROBLEM", "{0} PROBLEMS"),
            480f);
        modal.CloseOnBackdropTap = true;
        // Each card's link closes the list and locates its problem.
        var dialog = new ObjectionDialog { modal = modal, Studio = this };
        foreach (DraftProblem problem in problems)
            modal.Content.AddChild(IssueListRows.Card(problem.Message, true,
                problem.Canvas is null ? null : new ProblemContext { problem = problem, dialog = dialog }.Select,
                Loc.T("Show in the program")));
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("You can keep editing. Done and Save need these fixed first."),
            11, AppTheme.TextSecondary));
        modal.AddAction(Loc.T("CLOSE"), modal.Close, primary: true);
    }

    private void OnValidationLabelInput(InputEvent inputEvent)
    {
        // Only a left-button release inside the label's own bounds opens the list, and only while
        // there is a validation message.
        if (_validationMessage is null ||
            inputEvent is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } button ||
            !new Rect2(Vector2.Zero, _validationLabel!.Size).HasPoint(button.Position)) return;
        _validationLabel.AcceptEvent();
        ShowValidationDetails();
    }

    /// <summary>Every problem the draft can already see, each with the canvas holding its block and the block itself.</summary>
    private List<DraftProblem> DraftProblems()
    {
        var problems = new List<DraftProblem>();
        // The set stores each message in its friendly form and lists identical problems once.
        var set = new DraftProblemSetContext { Studio = this, problems = problems };
        Action<string, string, DraftEvent> add = set.Add;

        string contextProblem = ContextError();
        // A context problem replaces the craft check and also turns off the header and block
        // probes below. Lint findings are still collected. Cards with no canvas get no "Show in
        // the program" link.
        if (contextProblem is not null) add(contextProblem, null!, null!);
        else
        {
            string craftProblem = CraftError();
            if (craftProblem is not null) add(craftProblem, null!, null!);
        }

        bool structurallyInformed = contextProblem is null;
        for (int index = 0; index < _events.Count; index++)
        {
            DraftEvent evt = _events[index];
            // A header problem has no block, so locating it reveals the event itself.
            if (structurallyInformed && EventHeaderError(evt) is { } headerError) add(headerError, null!, evt);
            AddBlockProblems(evt, evt.Blocks, structurallyInformed, add);
        }
        for (int index = 0; index < _operations.Count; index++)
            AddBlockProblems(_operations[index].Canvas, _operations[index].Blocks, structurallyInformed, add);

        (string? first, string? firstBlockId) = DiagnoseDraft();
        if (first is null) return problems;

        first = FriendlyValidationMessage(first);
        set.first = first;
        set.firstBlockId = firstBlockId;
        // The same sentence as the sidebar line, whether or not that block already had a card of its own, so it is listed first once.
        int stated = problems.FindIndex(set.MatchesFirstProblem);
        DraftProblem lead = stated >= 0 ? problems[stated]
            : new DraftProblem(first, firstBlockId, firstBlockId is null ? null : CanvasHolding(firstBlockId));
        if (stated >= 0) problems.RemoveAt(stated);
        problems.Insert(0, lead);
        return problems;
    }

    private void AddBlockProblems(DraftEvent canvas, List<DraftBlock> blocks, bool probe, Action<string, string, DraftEvent> add)
    {
        for (int index = 0; index < blocks.Count; index++)
        {
            DraftBlock block = blocks[index];
            if (LintProblem(block) is { } lint) add(lint, block.Id, canvas);
            // BreakLoop and ContinueLoop blocks get only the lint check, never the local
            // probe.
            if (probe && block.Kind is not ProgramBlockKind.BreakLoop and not ProgramBlockKind.ContinueLoop &&
                LocalItemError(block) is { } localError) add(localError, block.Id, canvas);
            // Nested bodies report under the top-level canvas, because locating a problem switches
            // canvases, not nested bodies.
            AddBlockProblems(canvas, block.Body, probe, add);
            AddBlockProblems(canvas, block.ElseBody, probe, add);
        }
    }

    private string? EventHeaderError(DraftEvent evt)
    {
        ProgramEventStack header;
        // A header that cannot be built reports the exception's message, and the probe is skipped.
        try { header = evt.BuildHeader(); } catch (Exception e) { return e.Message; }
        return ProbeError(ProbeOperations(), [header]);
    }

    private string? CraftError()
    {
        try
        {
            // The program is checked with empty events, so only the craft-level fit is tested
            // here. Any exception's message becomes the problem.
            FlightProgramCraftValidator.Validate(_blueprint, new FlightProgram(
                ProgramStorageName, EmptyProbeEvents(), _parameters, _variables, ProbeOperations(), _roles, _cinematic));
            return null;
        }
        catch (Exception error) { return error.Message; }
    }

    /// <summary>The drafted canvas holding a block: an event's or an operation's body.</summary>
    private DraftEvent? CanvasHolding(string blockId)
    {
        for (int index = 0; index < _events.Count; index++)
            if (BlocksContainId(_events[index].Blocks, blockId)) return _events[index];
        for (int index = 0; index < _operations.Count; index++)
            if (BlocksContainId(_operations[index].Blocks, blockId)) return _operations[index].Canvas;
        return null;
    }

    /// <summary>Brings the problem's block into the middle of the screen and circles it: the checks run over the whole drafted program, however many screens that has.</summary>
    private void LocateProblem(DraftProblem problem)
    {
        DraftEvent? canvas = problem.Canvas;
        // When the canvas cannot be shown, the earlier located block stays highlighted.
        if (canvas is null || !ShowCanvasOf(canvas)) return;
        // This is set even when null, so a header problem clears the circle left by an earlier
        // block problem.
        _locatedProblemBlockId = problem.BlockId;
        if (problem.BlockId is not null) RevealBlock(problem.BlockId);
        else RevealEvent(canvas);
    }

    /// <summary>False only if an operation body is open and its result did not clear the gate: that edit continues.</summary>
    private bool ShowCanvasOf(DraftEvent canvas)
    {
        if (Contains(CanvasEvents, canvas)) return true;
        if (_editingOperation is not null)
        {
            // Finishing an open operation body may be refused and leave that edit open. The locate
            // is then abandoned so the edit is not lost.
            FinishOperationBodyEdit();
            if (_editingOperation is not null) return false;
        }
        if (!canvas.OperationBody) return true;
        BeginOperationBodyEdit(_operations.FindIndex(op => ReferenceEquals(op.Canvas, canvas)));
        _frameProgramOnReady = false; // the reveal frames the block itself; framing the body would undo it
        return _editingOperation is not null;
    }

    private void RevealEvent(DraftEvent evt)
    {
        evt.Collapsed = false;
        _selectedEvent = evt;
        _selectedBlock = null;
        _selectedBlockIds.Clear();
        RebuildAll();
        // After layout: setting the scroll before the graph has laid out would frame nothing real.
        _host.GetTree().CreateTimer(RevealDelaySeconds).Timeout += () =>
        {
            // The timer can fire after the scene is gone, or after the event was removed by then.
            if (!GodotObject.IsInstanceValid(_host)) return;
            if (_workspace!.GetNodeOrNull<GraphElement>("Event_" + evt.Id) is not { } node) return;
            Rect2 rect = node.GetGlobalRect();
            Vector2 grabPoint = new Vector2(rect.GetCenter().X, rect.Position.Y) - _workspace.GetGlobalRect().Position;
            // Aim at the part of the screen left free, or the event sits behind the toolbar instead.
            Rect2 free = CanvasFreeRect();
            // The event's top centre lands at the free area's horizontal centre, a scaled inset
            // below its top. For example, a grab point of (900, 300) with a free centre x of 400,
            // a top of 100 and a scaled inset of 40 moves the offset by (500, 160).
            _workspace.ScrollOffset += grabPoint -
                new Vector2(free.GetCenter().X, free.Position.Y + AppTheme.S(EventRevealTopInset));
        };
    }

    /// <summary>True for the SAS-mode block.</summary>
    private static bool IsSasBlock(DraftBlock block) =>
        block.Kind == ProgramBlockKind.Action && block.Action == ActionKind.SetSasMode;

    /// <summary>The SAS block's two bearing slots, read back as written; a zero-degree constant while they are not set.</summary>
    private static ProgramExpression SasValue(DraftBlock block, int index) =>
        block.Arguments.Count == 2 ? block.Arguments[index]
            : ProgramExpression.Constant($"{block.Id}-sas-{index}", 0d, ProgramUnit.Radians);

    /// <summary>
    /// With unset slots the other bearing is written as a zero-degree constant, so the block always
    /// ends with exactly two arguments.
    /// </summary>
    private static void SetSasValue(DraftBlock block, int index, ProgramExpression value) =>
        block.Arguments = [index == 0 ? value : SasValue(block, 0), index == 1 ? value : SasValue(block, 1)];

    /// <summary>The block's two optional knobs: the offset tracking modes steer by, and the calibration
    /// between the direction arrows and what the nose does. Off keeps the craft's current offset and calibration.</summary>
    private void AddSasSettings(VBoxContainer target, DraftBlock block)
    {
        target.AddChild(UiKit.ToggleRow(Loc.T("Set offset and calibration"), block.Arguments.Count == 2,
            enabled =>
            {
                PushUndo();
                // Turning this on keeps any set values, or else starts both at zero. Turning it
                // off drops both values.
                block.Arguments = enabled
                    ? [SasValue(block, 0), SasValue(block, 1)]
                    : [];
                RebuildAll();
                RefreshDetachedInspector(target);
            }));
        if (block.Arguments.Count != 2)
        {
            target.AddChild(InspectorHint(Loc.T("Keeps the craft's current offset and calibration.")));
            return;
        }
        for (int row = 0; row < 2; row++)
        {
            // This copies the loop counter for the closures. All of them share one "for" variable,
            // which ends at 2, past both slots.
            int index = row;
            ProgramExpression value = SasValue(block, index);
            string name = index == 0 ? Loc.T("ANGLE OFFSET (DEG)") : Loc.T("NOSE CALIBRATION (DEG)");
            // Only a constant is edited inline. Any other expression shows its summary and is
            // changed through EDIT EXPRESSION.
            if (value.Kind == ProgramExpressionKind.Number)
                AddNumberField(target, name, ToDisplayValue(value.Number, ProgramUnit.Radians),
                    degrees => SetSasValue(block, index,
                        ProgramExpression.Constant(NextId("expression"), FromDisplayValue(degrees, ProgramUnit.Radians), ProgramUnit.Radians)),
                    -1e12, 1e12, ProgramUnitSuffix(ProgramUnit.Radians), DefaultArrowStep,
                    ProgramType.Number(ProgramUnit.Radians));
            else
            {
                target.AddChild(InspectorCaption(name));
                target.AddChild(UiKit.BodyLabel(ExpressionSummary(value, true), 11, AppTheme.TextSecondary));
            }
            target.AddChild(UiKit.OutlinedButton(Loc.T("EDIT EXPRESSION"),
                () => FocusExpressionSlot(new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, index)),
                LucideIcons.Zap));
        }
        target.AddChild(InspectorHint(Loc.T("Offset turns the tracked direction clockwise. Calibration " +
            "turns the craft's reference arrow. Hold mode keeps its fixed heading and ignores offset.")));
    }

    // My values: saved named expressions
    /// <summary>The palette's saved-values list lives with the other settings; null off the live game.</summary>
    private static List<string> SavedValues() => FrontendHost.Current?.Settings.SavedProgramValues;

    /// <summary>My values in the palette's TOOLS flow, drag-sourced the same way as the helpers: each chip parses through the same formula language and re-ids the construction on release, so a saved value lands as a fresh one. Formulas naming helpers the current variables no longer provide simply do not parse here; they stay saved, and offer again when the variable does.</summary>
    private void AddSavedValueLibrarySection(VBoxContainer target, string filter)
    {
        List<string> formulas = SavedValues();
        if (formulas is not { Count: > 0 }) return;
        IReadOnlyList<ProgramFormulaName> names = FormulaNames(_editingOperation?.Canvas);
        HFlowContainer flow = null;
        foreach (string formula in formulas)
        {
            if (filter.Length > 0 && !formula.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
            ProgramExpression? parsed = ProgramFormula.Parse(formula, null, names, PreviewId).Expression;
            if (parsed is null) continue; // saved under a scope its operation no longer provides
            // The caption is added only once an entry survives the filter and parses, so an empty
            // section shows no heading.
            if (flow is null)
            {
                target.AddChild(InspectorCaption(Loc.T("MY VALUES")));
                flow = PaletteValueFlow();
                target.AddChild(flow);
            }
            // SavedValueLabelMaxChars must be at least 3, or the slice throws. With a limit of 20,
            // a longer formula shows 17 characters plus "..." for 20 in all.
            string label = formula.Length > SavedValueLabelMaxChars ? formula[..(SavedValueLabelMaxChars - 3)] + "..." : formula;
            ProgramReporterSurface chip = PaletteValueChip(label, () => ProgramExpressionEditing.Reid(parsed, PreviewId),
                formula + "\n" + Loc.T(PaletteValueTooltip), false);
            // Centred beside the little remove button rather than stretched to the row's height.
            chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            Button remove = MiniButton(LucideIcons.X, () => RemoveSavedValue(formula));
            remove.TooltipText = Loc.T("Remove from MY VALUES");
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 0);
            row.AddChild(chip);
            row.AddChild(remove);
            flow.AddChild(row);
        }
    }

    /// <summary>The inspector's slot action: save or forget the expression being edited by its plain formula, only while the library is showing.</summary>
    private void AddSavedValueAction(object owner, ProgramExpression node)
    {
        if (!_libraryPanel.Visible || SavedValues() is not { } saved) return;
        // Saved entries match by exact printed text, so the same value printed differently counts
        // as a different entry.
        string formula = ProgramFormula.Print(node, FormulaNames(owner));
        bool isSaved = saved.Contains(formula);
        AddExpressionAction(isSaved ? Loc.T("REMOVE FROM PALETTE") : Loc.T("SAVE TO PALETTE"), LucideIcons.Star,
            () => ToggleSavedValue(formula), true,
            tooltip: isSaved ? Loc.T("Take this value out of MY VALUES in the palette")
                : Loc.T("Keep this value in MY VALUES in the palette, ready to drag into any program"));
    }

    private void ToggleSavedValue(string formula)
    {
        List<string> saved = SavedValues();
        if (saved is null) return;
        // A successful remove is the toggle-off. The cap of 24 applies only to adding, so a longer
        // list can still shrink.
        if (!saved.Remove(formula))
        {
            if (saved.Count >= 24)
            {
                ShowExpressionProblem(Loc.F("MY VALUES holds {0} values. Remove one to save another.", 24));
                return;
            }
            saved.Add(formula);
        }
        CommitSavedValues();
    }

    private void RemoveSavedValue(string formula)
    {
        List<string> saved = SavedValues();
        if (saved is not null && saved.Remove(formula)) CommitSavedValues();
    }

    private void CommitSavedValues()
    {
        IFrontendHost host = FrontendHost.Current;
        if (host is null) return;
        RebuildLibrary();
        RefreshExpressionBar();
        // A failed save leaves the in-memory list changed and reports only IO and access errors.
        // Other exceptions propagate.
        try { host.SaveSettings(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowExpressionProblem(Loc.F("The palette could not be saved: {0}", error.Message));
        }
    }

    /// <summary>The tray is in the scene; this only reaches the nodes the controller drives.</summary>
    private void BindTray()
    {
        _trayPanel = _host.GetNode<PanelContainer>(TrayPath);
        _trayCategories = _host.GetNode<MarginContainer>(
            $"{TrayPath}/Pad/Tray/Categories");
        _trayBlocks = _host.GetNode<GridContainer>(
            $"{TrayPath}/Pad/Tray/ScrollPad/Scroll/Blocks");
    }

    private void ApplyTrayLayout(bool visible)
    {
        _trayPanel.Visible = visible;
        if (!visible) return;

        EditorTopBarChrome.StyleDock(_trayPanel, EditorTopBarChrome.DockEdge.Bottom);
        var pad = _host.GetNode<MarginContainer>($"{TrayPath}/Pad");
        int pad0 = Mathf.RoundToInt(AppTheme.S(12f));
        pad.AddThemeConstantOverride("margin_left", pad0);
        pad.AddThemeConstantOverride("margin_right", 0);
        pad.AddThemeConstantOverride("margin_top", 0);
        // The bottom margin adds the safe-area inset so the blocks stay above the device's bottom
        // edge.
        pad.AddThemeConstantOverride("margin_bottom", pad0 + UiSafeArea.InsetsPx().Bottom);
        _host.GetNode<VBoxContainer>($"{TrayPath}/Pad/Tray")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        _trayCategories.AddThemeConstantOverride("margin_left", 0);
        _trayCategories.AddThemeConstantOverride("margin_right", 0);
        _trayCategories.AddThemeConstantOverride("margin_top", 0);
        _trayCategories.AddThemeConstantOverride("margin_bottom", 0);

        int gap = Mathf.RoundToInt(AppTheme.S(8f));
        _trayBlocks.AddThemeConstantOverride("h_separation", gap);
        _trayBlocks.AddThemeConstantOverride("v_separation", gap);
        // Blocks take the full width: as many columns as the width affords, between two and four
        _trayBlocks.Columns = Math.Clamp(
            (int)((AppTheme.LogicalWidth - 24f) / TrayCellMinWidth), 2, 4);
        // Padding inside the bar so a thumb can take hold instead of skidding off its edge
        var scroll = _host.GetNode<DragScroll>($"{TrayPath}/Pad/Tray/ScrollPad/Scroll");
        scroll.KeepBarInPadding(_host.GetNode<MarginContainer>($"{TrayPath}/Pad/Tray/ScrollPad"), pad0);
        // Only whole rows add height. With TrayRows of 2.5 the height is 92.5 + 16 = 108.5 before
        // scaling.
        scroll.CustomMinimumSize = new Vector2(0f,
            AppTheme.S(92.5f + 8f * Mathf.Floor(TrayRows)));
        RebuildTray();
    }

    /// <summary>Rebuilds the tray only when its contents could have changed, so an idle frame costs nothing.</summary>
    private void RefreshTrayIfStale()
    {
        // The category name is compared after localization. The template key is checked only while
        // the visible tray shows the expression library.
        if (_trayOperationCount != _operations.Count ||
            (_trayPanel.Visible && _trayCategory == Loc.T(ExpressionLibraryCategory) &&
             TemplateKey(ExpressionTemplates()) != _trayTemplateKey))
            RebuildTray();
    }
}
