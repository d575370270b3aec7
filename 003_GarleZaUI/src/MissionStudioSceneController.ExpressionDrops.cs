using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

/// <summary>Mission-expression drag variants and palette chips.</summary>
internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Plans a drag-and-drop without touching the program. It returns every slot write the drop
    /// needs, with the source slot's write first and the target slot's write last, or null when the
    /// drop is refused. It runs on every hover check as well as on commit.
    /// </summary>
    private List<(ExpressionSlotKey Slot, object Owner, ProgramExpression Replacement)>? PlanExpressionDrop(
        ExpressionSlotKey targetSlot, int[] targetPath, Variant data)
    {
        ProgramExpression? moving = DraggedExpression(data);
        if (moving is null)
            return null;
        object? owner = ResolveExpressionOwner(targetSlot);
        if (owner is null)
            return null;
        ProgramExpression? existing = SlotExpression(targetSlot, owner);
        // A RepeatUntil block's root value slot may be empty. It is the one empty slot that
        // accepts a drop, and the dropped value becomes the whole tree.
        bool loopConditionSlot = existing is null && targetPath.Length == 0 && targetSlot.Field == ExpressionField.Value
#if GARLEZA_OTHER_VERSION // no block of this version repeats until a condition (RepeatUntil)
            && owner is DraftBlock loopOwner && loopOwner.Kind == ProgramBlockKind.RepeatUntil;
#else
            // Here that slot is a Log block's value, which its text socket takes (LogValueDropSocket).
            && owner is DraftBlock loopOwner && loopOwner.Kind == ProgramBlockKind.Log;
#endif
        if (existing is null && !loopConditionSlot)
            return null;
        // A palette template, or any drag with Alt held, copies the value. With no source, the
        // original is left in place.
        bool macroDrag = data.AsString() == ExpressionTemplatePayload || Input.IsKeyPressed(Key.Alt);
        (ExpressionSlotKey Slot, int[] Path)? source = macroDrag ? null : _expressionDragSource;
        // A move within one slot is refused when the target lies at or under the dragged value's
        // own path. That would put the value inside itself.
        if (source is { } origin && origin.Slot == targetSlot
            && ProgramExpressionEditing.IsPrefix(origin.Path, targetPath))
            return null;
        ProgramType? expected = SlotExpectedType(targetSlot, owner);
        // Planned trees carry preview ids. The commit path runs FreshenIds on each tree before
        // writing it.
        ProgramExpression replacement = ProgramExpressionEditing.Reid(moving!, PreviewId);
        List<(ExpressionSlotKey Slot, object Owner, ProgramExpression Replacement)> changes = [];
        // This is null only in the empty loop-condition case.
        ProgramExpression? landing = existing!;
        if (source is { } from)
        {
            object? sourceOwner = ResolveExpressionOwner(from.Slot);
            ProgramExpression? sourceTree = sourceOwner is null ? null : SlotExpression(from.Slot, sourceOwner);
            if (sourceOwner is null || sourceTree is null)
                return null;
            ProgramType? sourceExpected = SlotExpectedType(from.Slot, sourceOwner);
            ProgramExpression? reset = ProgramExpressionEditing.Reset(sourceTree, sourceExpected, from.Path, PreviewId());
            if (reset is null)
                return null;
            // When the move stays in one slot, the removal and the insertion apply to the same
            // tree. That makes one write instead of two, so the target path is applied to the tree
            // with the source already reset.
            if (from.Slot == targetSlot)
                landing = reset;
            else
                changes.Add((from.Slot, sourceOwner, reset));
        }
        // Heal is tried before Replace. An empty loop slot takes the dragged value as it stands.
        ProgramExpression? staged = landing is null
            ? replacement
            : ProgramExpressionEditing.Heal(landing, expected, targetPath, replacement)
              ?? ProgramExpressionEditing.Replace(landing, expected, targetPath, replacement, PreviewId, false);
        if (staged is null)
            return null;
        changes.Add((targetSlot, owner, staged));
        return changes;
    }

    private bool CanDropExpression(ReporterBinding target, Variant data)
    {
        bool accepted = PlanExpressionDrop(target.Slot, target.Path, data) is not null;
        // A refused target clears the recorded one only if it is that same target. A rejection
        // from some other surface does not drop a valid target.
        if (accepted)
            _expressionDropTarget = target;
        else if (ReferenceEquals(_expressionDropTarget, target))
            _expressionDropTarget = null;
        return accepted;
    }

    private void DropExpression(ReporterBinding target)
    {
        Variant data = _host.GetViewport().GuiGetDragData();
        CommitExpressionDrop(target.Slot, target.Path, data);
    }

    private void EndExpressionDrag()
    {
        // The recorded target is re-checked here because the drag may end without the surface
        // receiving the drop.
        string payload = _expressionDragTemplate is null ? ExpressionDragPayload : ExpressionTemplatePayload;
        SocketDrop? socket = _socketDropTarget;
        // The socket target is cleared before the check, so it never outlives this drag.
        _socketDropTarget = null;
        // The recorded control may have been freed, and the pointer must still be over it when the
        // drag ends.
        if (socket is not null && GodotObject.IsInstanceValid(socket.Socket)
            && socket.Socket.GetGlobalRect().HasPoint(socket.Socket.GetGlobalMousePosition()))
        {
            CommitSocketDrop(socket, payload);
            return;
        }
        ReporterBinding? target = _expressionDropTarget;
        _expressionDropTarget = null;
        if (target is null || !GodotObject.IsInstanceValid(target.Surface)
            || !target.Surface.GetGlobalRect().HasPoint(target.Surface.GetGlobalMousePosition()))
        {
            // Nothing was hit, so the drag state is discarded and nothing is written.
            _expressionDragSource = null;
            _expressionDragTemplate = null;
            return;
        }
        CommitExpressionDrop(target.Slot, target.Path, payload);
    }

    private ProgramDropSocket VariableNameDropSocket(DraftBlock block) => BlockDropSocket(block, false);
    private ProgramDropSocket LogValueDropSocket(DraftBlock block) => BlockDropSocket(block, true);

    /// <summary>
    /// A socket that logs a value plans a normal drop into the block's root value slot. Otherwise
    /// the socket swaps the block's variable.
    /// </summary>
    private ProgramDropSocket BlockDropSocket(DraftBlock block, bool logsValue)
    {
        ProgramDropSocket socket = new();
        SocketDrop target = new(socket, block, logsValue);
        socket.CanDrop = data => CanDropOnSocket(target, data);
        socket.Drop = data => CommitSocketDrop(target, data);
        return socket;
    }

    /// <summary>The index of a variable dragged onto a variable's block, or -1 where it cannot go
    /// there.</summary>
    private int DroppedVariableIndex(DraftBlock block, Variant data)
    {
        ProgramExpression? expression = DraggedExpression(data);
        if (expression is null || expression.Kind != ProgramExpressionKind.Variable)
            return -1;
        int index = VariableIndex(expression.Name);
        // Dropping the variable the block already names is refused. A ChangeVariable block accepts
        // only number variables.
        if (index < 0 || index == VariableIndex(block.Name))
            return -1;
        return !block.ChangeVariable || _variables[index].Type.Kind == ProgramValueKind.Number
            ? index : -1;
    }

    private bool CanDropOnSocket(SocketDrop target, Variant data)
    {
        bool accepted = target.LogsValue
            ? PlanExpressionDrop(ValueSlot(target.Block), [], data) is not null
            : DroppedVariableIndex(target.Block, data) >= 0;
        if (accepted)
            _socketDropTarget = target;
        else if (ReferenceEquals(_socketDropTarget, target))
            _socketDropTarget = null;
        return accepted;
    }

    private void CommitSocketDrop(SocketDrop target, Variant data)
    {
        _socketDropTarget = null;
        // Value sockets go through the full expression-drop path, which clears all drag state
        // itself.
        if (target.LogsValue)
        {
            CommitExpressionDrop(ValueSlot(target.Block), [], data);
            return;
        }
        // The index is read before the drag state below is cleared, the same order as in
        // CommitExpressionDrop.
        int index = DroppedVariableIndex(target.Block, data);
        _expressionDragSource = null;
        _expressionDragTemplate = null;
        _expressionDropTarget = null;
        if (index < 0)
            return;
        ProgramVariable variable = _variables[index];
        string? error = TryCommitItemEdit(target.Block, () => PickBlockVariable(target.Block, variable, false));
        if (error is not null)
            ShowError(error);
    }

    private void CommitExpressionDrop(ExpressionSlotKey targetSlot, int[] targetPath, Variant data)
    {
        // PlanExpressionDrop reads _expressionDragSource, so planning must come before the drag
        // state is cleared.
        List<(ExpressionSlotKey Slot, object Owner, ProgramExpression Replacement)>? changes =
            PlanExpressionDrop(targetSlot, targetPath, data);
        _expressionDragSource = null;
        _expressionDragTemplate = null;
        _expressionDropTarget = null;
        _socketDropTarget = null;
        if (changes is null)
            return;

        // The snapshot is taken before any write, so the undo entry restores the pre-drop program.
        EditorSnapshot before = CaptureSnapshot();
        List<(object Owner, object? Clone)> rollback = [];
        // Each owner is a DraftBlock or a DraftEvent; any other type fails the cast. An owner
        // named in two changes gets two clones. Both are taken before any write, so restoring
        // either gives the pre-drop state.
        foreach ((_, object owner, _) in changes)
            rollback.Add((owner, owner is DraftBlock block ? block.Clone() : ((DraftEvent)owner).Clone()));
        string? error = null;
        foreach ((ExpressionSlotKey slot, object owner, ProgramExpression replacement) in changes)
        {
            WriteSlot(slot, owner, FreshenIds(replacement));
            // Every change is still written after an error. Only the first error is kept, and the
            // rollback restores all owners.
            error ??= LocalItemError(owner);
        }
        // A failed drop is rolled back with no undo entry and no rebuild.
        if (error is not null)
        {
            foreach ((object owner, object? clone) in rollback)
            {
                if (owner is DraftBlock block)
                    block.CopyStateFrom((DraftBlock)clone!);
                else
                    ((DraftEvent)owner).CopyStateFrom((DraftEvent)clone!);
            }
            ShowError(FriendlyValidationMessage(error));
            return;
        }

        PushUndo(before);
        RebuildAll();
        SelectExpression(targetSlot, targetPath);
    }

    private void AddExpressionLibrarySection(VBoxContainer target, string filter)
    {
        List<(string Label, Func<ProgramExpression> Create)> matches = [];
        foreach ((string Label, Func<ProgramExpression> Create) template in ExpressionTemplates())
            if (ExpressionTemplateMatches(template, filter))
                matches.Add(template);
        // With no matching template, the section adds no caption at all.
        if (matches.Count == 0)
            return;
        target.AddChild(InspectorCaption(Loc.T(ExpressionLibraryCategory)));
        HFlowContainer flow = PaletteValueFlow();
        target.AddChild(flow);
        foreach ((string label, Func<ProgramExpression> create) in matches)
            flow.AddChild(PaletteValueChip(label, create, Loc.T(PaletteValueTooltip)));
    }

    private static HFlowContainer PaletteValueFlow()
    {
        HFlowContainer flow = new();
        flow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4f)));
        flow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4f)));
        return flow;
    }

    private ProgramReporterSurface PaletteValueChip(string label, Func<ProgramExpression> create, string tooltip,
        bool compact = false)
    {
        // create() runs here only to read shape, tint and help. Each drag and each click calls it
        // again for a tree of its own.
        ProgramExpression sample = create();
        ProgramReporterSurface chip = new()
        {
            Shape = sample.Type.Kind == ProgramValueKind.Boolean ? ProgramReporterShape.Boolean : ProgramReporterShape.Number,
            Tint = ReporterTint(sample),
            PreviewText = label,
            TooltipText = ExpressionHelp(sample) is { } help ? help + "\n\n" + tooltip : tooltip
        };
        Label words = ReporterWords(label, false, ProgramBlockPalette.TextOn(chip.Tint));
        if (compact)
        {
            words.ClipText = true;
            words.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        }
        chip.AddChild(words);
        chip.DragData = () =>
        {
            // The source is cleared so a palette drag always plans as a copy. The returned payload
            // also marks it as one.
            _expressionDragSource = null;
            _expressionDragTemplate = create();
            _expressionDropTarget = null;
            _socketDropTarget = null;
            return ExpressionTemplatePayload;
        };
        chip.DragEnded = EndExpressionDrag;
        chip.Clicked = () => ApplyTemplateToSelection(create());
        return chip;
    }

    private void ApplyTemplateToSelection(ProgramExpression template)
    {
        if (!TryGetExpressionSelection(out _, out _, out ProgramExpression tree, out ProgramType? expected, out _))
        {
            ShowError(Loc.T("Select a value inside a block first, then tap this to use it there."));
            return;
        }
        int[] path = _expressionPath!;
        // The trailing true here differs from the drag path, which passes false. A null result
        // reaches CommitExpression together with the units message.
        ProgramExpression? updated = ProgramExpressionEditing.Heal(tree, expected, path, template)
            ?? ProgramExpressionEditing.Replace(tree, expected, path, template, PreviewId, true);
        CommitExpression(updated, path, Loc.T("That does not fit here with these units."));
    }

    private List<(string Label, Func<ProgramExpression> Create)> ExpressionTemplates()
    {
        // Chips appear in this order: operators, vehicle telemetry, part telemetry, operation
        // parameters and locals, then program variables and mission parameters.
        // An operator starts with its default inputs; dropping it settles their units.
        ProgramExpression Operator(ProgramExpressionKind kind)
        {
            bool logic = kind is ProgramExpressionKind.And or ProgramExpressionKind.Or or ProgramExpressionKind.Not;
            var inputs = new ProgramExpression[ProgramExpressionTyping.OperandCount(kind)];
            for (int i = 0; i < inputs.Length; i++)
                inputs[i] = ProgramExpressionEditing.DefaultInput(kind, i,
                    logic || (kind == ProgramExpressionKind.Select && i == 0), PreviewId());
            bool boolean = logic || kind is ProgramExpressionKind.Greater or ProgramExpressionKind.Less;
            return ProgramExpression.Apply(PreviewId(), kind, boolean ? ProgramType.Boolean : ProgramType.Number(), inputs);
        }
        List<(string Label, Func<ProgramExpression> Create)> operators =
        [
            ("− x", () => Operator(ProgramExpressionKind.Negate)),
            ("a + b", () => Operator(ProgramExpressionKind.Add)),
            ("a − b", () => Operator(ProgramExpressionKind.Subtract)),
            ("a × b", () => Operator(ProgramExpressionKind.Multiply)),
            ("a ÷ b", () => Operator(ProgramExpressionKind.Divide)),
            (Loc.T("abs"), () => Operator(ProgramExpressionKind.Absolute)),
            (Loc.T("sign"), () => Operator(ProgramExpressionKind.Sign)),
            (Loc.T("min"), () => Operator(ProgramExpressionKind.Minimum)),
            (Loc.T("max"), () => Operator(ProgramExpressionKind.Maximum)),
            (Loc.T("clamp"), () => Operator(ProgramExpressionKind.Clamp)),
            (Loc.T("round"), () => Operator(ProgramExpressionKind.Round)),
            (Loc.T("sqrt"), () => Operator(ProgramExpressionKind.SquareRoot)),
            (Loc.T("random"), () => Operator(ProgramExpressionKind.Random)),
            (Loc.T("random whole"), () => Operator(ProgramExpressionKind.RandomInteger)),
            (Loc.T("if then else"), () => Operator(ProgramExpressionKind.Select)),
            ("a > b", () => Operator(ProgramExpressionKind.Greater)),
            ("a < b", () => Operator(ProgramExpressionKind.Less)),
            (Loc.T("and"), () => Operator(ProgramExpressionKind.And)),
            (Loc.T("or"), () => Operator(ProgramExpressionKind.Or)),
            (Loc.T("not"), () => Operator(ProgramExpressionKind.Not))];
        // A foreach variable is fresh on each pass, so each lambda keeps its own sensor.
        foreach (ProgramSensorKind captured in new[]
        {
            ProgramSensorKind.WorldTime, ProgramSensorKind.MissionElapsed, ProgramSensorKind.TimeToApoapsis,
            ProgramSensorKind.TimeToPeriapsis, ProgramSensorKind.InAtmosphere, ProgramSensorKind.AltitudeAsl,
            ProgramSensorKind.Speed, ProgramSensorKind.AltitudeAgl, ProgramSensorKind.Angle,
            ProgramSensorKind.FuelFraction, ProgramSensorKind.MaxThrustToWeight, ProgramSensorKind.ApoapsisAltitude,
            ProgramSensorKind.PeriapsisAltitude, ProgramSensorKind.VelocityPitch, ProgramSensorKind.DeltaVRemaining,
            ProgramSensorKind.AirDensity, ProgramSensorKind.DynamicPressure, ProgramSensorKind.VerticalSpeed,
            ProgramSensorKind.Thrust, ProgramSensorKind.StageFuelMass, ProgramSensorKind.Mass,
            ProgramSensorKind.ThrustToWeight, ProgramSensorKind.BurnTimeRemaining, ProgramSensorKind.HorizontalSpeed,
            ProgramSensorKind.TargetBearing, ProgramSensorKind.Pitch})
            operators.Add((SensorLabel(captured).ToLowerInvariant(),
                () => BuildLiveValue(new ConditionSource(SensorLabel(captured), ProgramExpressionKind.Sensor,
                    ProgramSensorTypes.TypeOf(captured), null, captured), ProgramSensorTypes.TypeOf(captured))));
        // The canvas is null when no operation is being edited.
        List<ConditionSource> partSources = [];
        AddPartSensorSources(partSources, _editingOperation?.Canvas, true);
        foreach (ConditionSource captured in partSources)
            operators.Add((SourceTitle(captured).ToLowerInvariant(), () => BuildLiveValue(captured, captured.Type)));
        if (_editingOperation is not null)
        {
            foreach (ProgramParameter captured in _editingOperation.Parameters)
                if (captured.Type.Kind != ProgramValueKind.Part)
                    operators.Add((captured.Label, () => ProgramExpression.Named(
                        PreviewId(), ProgramExpressionKind.OperationArgument, captured.Name, captured.Type)));
            foreach (ProgramVariable captured in _editingOperation.Locals)
                operators.Add((captured.Name, () => ProgramExpression.Named(
                    PreviewId(), ProgramExpressionKind.OperationArgument, captured.Name, captured.Type)));
        }
        foreach (ProgramVariable captured in _variables)
            operators.Add((captured.Name, () => ProgramExpression.Named(
                PreviewId(), ProgramExpressionKind.Variable, captured.Name, captured.Type)));
        foreach (ProgramParameter captured in _parameters)
            operators.Add((captured.Label, () => ProgramExpression.Named(
                PreviewId(), ProgramExpressionKind.Parameter, captured.Name, captured.Type)));
        return operators;
    }

    public void DevSelectExpression(string blockId, int[] path, bool openWrapMenu = false)
    {
        // Only a block's root value slot can be selected this way.
        ExpressionSlotKey slot = new(blockId, false, ExpressionField.Value, 0);
        if (ResolveExpressionOwner(slot) is not DraftBlock block)
            return;
        // The owning event's block is selected first, so the expression selection lands inside it
        // without a rebuild.
        if (EventOwning(block) is { } eventOwner)
            SelectBlockWithoutRebuilding(eventOwner, block);
        SelectExpression(slot, path);
        if (openWrapMenu)
            OpenWrapMenu();
    }

    /// <summary>The value-editing keys. They act on the selected slot and only while the slot is on —
    /// focus inside a text field keeps its native editing keys.</summary>
    /// <returns><c>true</c> when the key was used.</returns>
    private bool HandleExpressionShortcut(InputEventKey key)
    {
        if (_expressionSlot is null)
            return false;
        Control? focused = _host.GetViewport().GuiGetFocusOwner();
        if (focused is LineEdit or TextEdit)
            return false;
        // Ctrl or Meta counts as the accelerator. Accelerated keys other than C, X and V are
        // passed on rather than treated as plain keys.
        bool accel = key.CtrlPressed || key.MetaPressed;
        // Some key events carry only a physical keycode.
        Key code = key.Keycode == Key.None ? key.PhysicalKeycode : key.Keycode;
        if (accel)
        {
            switch (code)
            {
                case Key.C: CopySelectedExpression(); return true;
                case Key.X: CutSelectedExpression(); return true;
                case Key.V: PasteExpression(); return true;
                default: return false;
            }
        }
        switch (code)
        {
            case Key.Escape:
                ClearExpressionSelection();
                return true;
            case Key.Delete or Key.Backspace:
                DeleteSelectedExpression();
                return true;
            case Key.Enter or Key.KpEnter:
                // This assumes the formula field exists whenever a slot is selected.
                _expressionFormula!.GrabFocus();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Telemetry of the expected type; for a number, telemetry in other units is offered too,
    /// cast to the expected unit.</summary>
    private List<ConditionSource> LiveValueChoices(ProgramType expected)
    {
        List<ConditionSource> sources = ConditionSources(true);
        // Exact type matches come first, and cast choices follow them.
        List<ConditionSource> matches = sources.FindAll(source => source.Type == expected);
        if (expected.Kind == ProgramValueKind.Number)
            foreach (ConditionSource source in sources)
                if (source.Type.Kind == ProgramValueKind.Number && source.Type != expected)
                    matches.Add(source with { Label = Loc.F("{0} ({1} as {2})",
                        source.Label, CastUnitName(source.Type.Unit), CastUnitName(expected.Unit)) });
        return matches;
    }

    /// <summary>The source's value with any unit difference cast to <paramref name="expected"/>, so
    /// the result type-checks wherever it is used.</summary>
    private ProgramExpression BuildLiveValue(ConditionSource source, ProgramType expected) =>
        ProgramExpressionAuthoring.ConvertTo(source.Build(NextId("expression")), expected,
            () => NextId("expression"));

    private static string CastUnitName(ProgramUnit unit) => unit switch
    {
        ProgramUnit.Scalar => Loc.T("number"),
        ProgramUnit.Fraction => "0–1",
        ProgramUnit.Radians => "rad",
        ProgramUnit.RadiansPerSecond => "rad/s",
        _ => ProgramUnitSuffix(unit).Trim()
    };
}
