using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void RevealBlock(string blockId)
    {
        if (!FindCanvasBlock(blockId, out var host, out var block)
            || host is null
            || block is null)
        {
            return;
        }

        host.Collapsed = false;
        _selectedEvent = host;
        _selectedBlock = block;
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        RebuildAll();

        // The scroll is deferred because the surfaces made by RebuildAll have no final layout yet.
        // The host may have been freed while the timer ran.
        _host.GetTree().CreateTimer(RevealDelaySeconds).Timeout += () =>
        {
            if (!GodotObject.IsInstanceValid(_host))
            {
                return;
            }

            for (var i = 0; i < _blockSurfaces.Count; i++)
            {
                var entry = _blockSurfaces[i];
                // Match by reference, not by Id: RebuildAll made new surfaces, and only the entry
                // wrapping this exact block counts.
                if (!GodotObject.IsInstanceValid(entry.Surface) || !ReferenceEquals(entry.Block, block))
                {
                    continue;
                }
                // Puts the block's center, measured from the workspace's top-left, onto the center
                // of CanvasFreeRect. Example: block center 400 px right of the workspace origin
                // and free-rect center at 250 adds 150 to the scroll offset.
                var delta = entry.Surface.GetGlobalRect().GetCenter()
                    - _workspace.GetGlobalRect().Position;
                _workspace.ScrollOffset += delta - CanvasFreeRect().GetCenter();
                return;
            }
        };
    }

    private void RefreshCanvasAndValidation()
    {
        RebuildWorkspace();
        RefreshInspectorSummaries();
        ValidateDraft();
    }

    private void RefreshInspectorSummaries()
    {
        RefreshInspectorSummary(_inspector);
        if (_detachedInspector != null && GodotObject.IsInstanceValid(_detachedInspector))
        {
            RefreshInspectorSummary(_detachedInspector);
        }
    }

    private void RefreshInspectorSummary(Node root)
    {
        if (_selectedBlock is null)
        {
            return;
        }
        if (root.FindChild("BlockSummary", true, false) is Label label)
        {
            SetInspectorSummary(label, _selectedBlock);
        }
    }

    private bool TryCommitDraftEdit(Action edit, bool validateProgram = true, object scope = null)
    {
        var before = CaptureSnapshot();
        // Errors that already existed before the edit are captured so they don't block this edit.
        // Only errors the edit introduces roll it back.
        var contextBefore = validateProgram ? ContextError() : null;
        try
        {
            edit();
            if (validateProgram)
            {
                var error = EditError(contextBefore, scope);
                if (error != null)
                {
                    // A validation failure is thrown so it takes the same rollback path as an
                    // exception from the edit itself.
                    throw new ArgumentException(error);
                }
            }
        }
        catch (Exception exception)
        {
            RestoreSnapshot(before);
            ShowError(FriendlyValidationMessage(exception.Message));
            return false;
        }
        // The pre-edit snapshot is recorded only after the edit is accepted.
        PushUndo(before);
        return true;
    }

    private string TryCommitItemEdit(object owner, Action edit)
    {
        var before = CaptureSnapshot();
        var contextBefore = ContextError();
        // Only the owner is rolled back, from these clones taken before the edit. Changes the edit
        // made elsewhere stay. Returns null on success and the message on failure, without opening
        // a modal.
        var blockBackup = (owner as DraftBlock)?.Clone();
        var eventBackup = (owner as DraftEvent)?.Clone();
        string error;
        try
        {
            edit();
            error = EditError(contextBefore, owner);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        if (error != null)
        {
            if (owner is DraftBlock localBlock && blockBackup != null)
            {
                localBlock.CopyStateFrom(blockBackup);
            }
            else if (owner is DraftEvent localEvent && eventBackup != null)
            {
                localEvent.CopyStateFrom(eventBackup);
            }
            return FriendlyValidationMessage(error);
        }
        PushUndo(before);
        RebuildAll();
        return null;
    }

    private string EditError(string contextBefore, object scope)
    {
        var context = ContextError();
        if (context != null)
        {
            // A program-wide error is reported only if it is new. An existing one suppresses the
            // local check too, so the item is not judged against a program that already fails.
            return contextBefore == null ? context : null;
        }
        return scope == null ? null : LocalItemError(scope);
    }

    private string ContextError()
    {
        // Every operation body and the probe event have no blocks, so this checks only
        // declarations and operation signatures.
        return ProbeError(ProbeOperations(), EmptyProbeEvents());
    }

    private string LocalItemError(object scope)
    {
        var operations = ProbeOperations();
        switch (scope)
        {
            case DraftBlock block:
            {
                ProgramBlock candidate;
                try
                {
                    // Only the block itself is built. It is tested in isolation, not with its
                    // siblings.
                    candidate = block.BuildShallow();
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
                for (var i = 0; i < _operations.Count; i++)
                {
                    if (!BlocksContainId(_operations[i].Blocks, block.Id))
                    {
                        continue;
                    }
                    // A block inside an operation is probed as that operation's sole body, so
                    // locals and return type apply. Other operations keep empty bodies. Only the
                    // first operation containing the id is used.
                    operations[i] = new ProgramOperation(
                        _operations[i].Name, _operations[i].Parameters,
                        new[] { candidate }, _operations[i].Locals,
                        _operations[i].ReturnType);
                    return ProbeError(operations, EmptyProbeEvents());
                }
                // A block outside any operation is probed as the only block of a launch event.
                return ProbeError(operations, new[]
                {
                    new ProgramEventStack("editor-probe", "Probe",
                        ProgramEventKind.OnStart, new[] { candidate })
                });
            }
            // Operation-body events fall through to default and are not checked here.
            case DraftEvent host when !host.OperationBody:
            {
                ProgramEventStack candidate;
                try { candidate = host.Build(); }
                catch (Exception exception) { return exception.Message; }
                // The event is rebuilt with no blocks, so only its header fields (condition,
                // message, role, body id) are validated.
                var blankBlocks = new ProgramEventStack(candidate.Id, candidate.Label,
                    candidate.Kind, Array.Empty<ProgramBlock>(), candidate.Condition,
                    candidate.Message, candidate.Role, candidate.BodyId);
                return ProbeError(operations, new[] { blankBlocks });
            }
            case DraftOperation operation:
            {
                var index = _operations.IndexOf(operation);
                if (index < 0)
                {
                    // An operation not in the list yields no error.
                    return null;
                }
                try
                {
                    operations[index] = operation.Build();
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
                return ProbeError(operations, EmptyProbeEvents());
            }
            default:
                return null;
        }
    }

    private ProgramOperation[] ProbeOperations()
    {
        // A fresh array on each call, so callers can replace entries without touching other
        // probes.
        var operations = new ProgramOperation[_operations.Count];
        for (var i = 0; i < operations.Length; i++)
        {
            operations[i] = new ProgramOperation(
                _operations[i].Name, _operations[i].Parameters,
                Array.Empty<ProgramBlock>(), _operations[i].Locals,
                _operations[i].ReturnType);
        }
        return operations;
    }

    private static ProgramEventStack[] EmptyProbeEvents()
    {
        return new[]
        {
            new ProgramEventStack("editor-probe", "Probe",
                ProgramEventKind.OnStart, Array.Empty<ProgramBlock>())
        };
    }

    private string ProbeError(ProgramOperation[] operations, ProgramEventStack[] events)
    {
        try
        {
            // The program is built only for its constructor's validation. Any exception becomes
            // the error text.
            _ = new FlightProgram(
                ProgramStorageName, events,
                _parameters, _variables, operations, _roles, _cinematic);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    private void PushUndo()
    {
        if (_restoringHistory || _undo is null)
        {
            return;
        }
        PushUndo(CaptureSnapshot());
    }

    private void PushUndo(EditorSnapshot snapshot)
    {
        // The located problem is cleared even when nothing is recorded.
        _locatedProblemBlockId = null;
        // Nothing is recorded while a snapshot is being restored or before the undo button exists.
        if (_restoringHistory || _undo is null)
        {
            return;
        }
        _history.Record(snapshot);
        UpdateHistoryButtons();
    }

    private void PushUndoCoalesced(object field)
    {
        _locatedProblemBlockId = null;
        // A run of edits to the same field records one snapshot, so a single undo reverts the
        // whole run.
        if (_restoringHistory || _undo is null || _history.IsCoalescing(field))
        {
            return;
        }
        _history.Record(CaptureSnapshot(), field);
        UpdateHistoryButtons();
    }

    private EditorSnapshot CaptureSnapshot()
    {
        // Events and operations are cloned so later edits can't change the history. Other lists
        // are copied so adding or removing items in the live lists leaves the snapshot intact.
        var events = new DraftEvent[_events.Count];
        for (var i = 0; i < events.Length; i++)
        {
            events[i] = _events[i].Clone();
        }
        return new EditorSnapshot(
            _cinematic, _nextId,
            events,
            new List<ProgramParameter>(_parameters),
            new List<ProgramVariable>(_variables),
            _operations.ConvertAll(operation => operation.Clone()),
            new List<RoleBinding>(_roles),
            _selectedEvent?.Id, _selectedBlock?.Id, _editingOperation?.Name);
    }

    private void Undo()
    {
        if (!_history.CanUndo)
        {
            return;
        }
        // The current state is handed over so the history can keep it for the opposite direction.
        if (_history.TryUndo(CaptureSnapshot(), out var snapshot))
        {
            RestoreSnapshot(snapshot);
        }
    }

    private void Redo()
    {
        if (!_history.CanRedo)
        {
            return;
        }
        if (_history.TryRedo(CaptureSnapshot(), out var snapshot))
        {
            RestoreSnapshot(snapshot);
        }
    }

    private void RestoreSnapshot(EditorSnapshot snapshot)
    {
        _locatedProblemBlockId = null;
        // Keeps PushUndo from recording while RebuildAll runs below.
        _restoringHistory = true;
        _cinematic = snapshot.Cinematic;
        _nextId = snapshot.NextId;
        _events.Clear();
        for (var i = 0; i < snapshot.Events.Count; i++)
        {
            // Cloned again so the stored snapshot stays unchanged for repeated undo and redo.
            _events.Add(snapshot.Events[i].Clone());
        }
        _parameters.Clear();
        _parameters.AddRange(snapshot.Parameters);
        _variables.Clear();
        _variables.AddRange(snapshot.Variables);
        _operations.Clear();
        foreach (var operation in snapshot.Operations)
        {
            _operations.Add(operation.Clone());
        }
        // Null if the operation no longer exists.
        _editingOperation = _operations.Find(operation => operation.Name == snapshot.EditingOperationName);
        _roles.Clear();
        _roles.AddRange(snapshot.Roles);
        _selectedBlockIds.Clear();
        _selectedEvent = null;
        _selectedBlock = null;
        for (var i = 0; i < CanvasEvents.Count; i++)
        {
            if (CanvasEvents[i].Id != snapshot.SelectedEventId)
            {
                continue;
            }
            _selectedEvent = CanvasEvents[i];
            if (snapshot.SelectedBlockId is null)
            {
                break;
            }
            // If the block id is gone, only the event stays selected.
            FindBlock(CanvasEvents[i].Blocks, snapshot.SelectedBlockId, out _selectedBlock, out _);
            if (_selectedBlock != null)
            {
                _selectedBlockIds.Add(_selectedBlock.Id);
            }
            break;
        }
        // Pending drag and placement refer to the replaced state.
        _pendingLibraryDrag = null;
        _pendingPlacementEventId = null;
        RebuildAll();
        // Reset only after RebuildAll, so any PushUndo it triggers is ignored.
        _restoringHistory = false;
        UpdateHistoryButtons();
    }

    private void UpdateHistoryButtons()
    {
        if (_undo is null || _redo is null)
        {
            return;
        }
        var undoDisabled = !_history.CanUndo;
        var redoDisabled = !_history.CanRedo;
        if (_undo.Disabled != undoDisabled)
        {
            _undo.Disabled = undoDisabled;
        }
        if (_redo.Disabled != redoDisabled)
        {
            _redo.Disabled = redoDisabled;
        }
        if (_detachedUndo != null && GodotObject.IsInstanceValid(_detachedUndo) && _detachedUndo.Disabled != undoDisabled)
        {
            _detachedUndo.Disabled = undoDisabled;
        }
        if (_detachedRedo != null && GodotObject.IsInstanceValid(_detachedRedo) && _detachedRedo.Disabled != redoDisabled)
        {
            _detachedRedo.Disabled = redoDisabled;
        }
    }

    private void SetValidation(string text, UiColor color)
    {
        _validationText = text;
        _validationColor = color;
        RefreshValidationLabel();
    }

    private void RefreshValidationLabel()
    {
        if (_validationLabel is null)
        {
            return;
        }
        // The label is hidden on compact or mobile themes, below 520 px of viewport height, and in
        // the READY state.
        var compact = AppTheme.IsCompact || AppTheme.IsMobile
            || _host.GetViewportRect().Size.Y < 520f;
        // These compare against localized text, so _validationText must be set through Loc.T with
        // the same key.
        var blockText = _validationText == Loc.T("NEEDS WORK")
            ? _validationMessage
            : null;
        var display = blockText is null
            ? _validationText
            : blockText.Length > ValidationLabelMaxChars
                ? blockText.Substring(0, ValidationLabelMaxChars - 3).TrimEnd() + "..."
                : blockText;
        var visible = !compact && _validationText != Loc.T("READY");
        if (_validationLabel.Visible != visible)
        {
            _validationLabel.Visible = visible;
        }
        if (_validationLabel.Text != display)
        {
            _validationLabel.Text = display;
        }
        // The tooltip always carries the full, untruncated text.
        _validationLabel.TooltipText = blockText ?? _validationText;
        var cursor = blockText is not null ? Control.CursorShape.PointingHand : Control.CursorShape.Arrow;
        if (_validationLabel.MouseDefaultCursorShape != cursor)
        {
            _validationLabel.MouseDefaultCursorShape = cursor;
        }
        UiThemeBinding.AddUiColorOverride(_validationLabel, "font_color", _validationColor);
        if (_validationButton is null)
        {
            return;
        }
        // The locate button appears only when a block problem message is shown.
        var fixLocated = blockText is not null;
        if (_validationButton.Visible != fixLocated)
        {
            _validationButton.Visible = fixLocated;
        }
        _validationButton.TooltipText = blockText ?? "";
    }

    private void ShowError(string message)
    {
        var modal = UiModal.Open(_host, Loc.T("PROGRAM NEEDS WORK"));
        var label = UiKit.BodyLabel(message, 13, AppTheme.Red);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(label);
        modal.AddAction(Loc.T("FIX IT"), modal.Close, true);
    }

    private string NextId(string prefix)
    {
        string id;
        do
        {
            // _nextId advances past taken ids as well. With prefix "b" and _nextId 7, if b-7
            // exists the result is b-8 and _nextId ends at 9.
            id = $"{prefix}-{_nextId++}";
        }
        while (DraftContainsId(id));
        return id;
    }

    /// <summary>
    /// Checks event ids and block ids in events and operations. Operation names are not checked.
    /// </summary>
    private bool DraftContainsId(string id)
    {
        for (var i = 0; i < _events.Count; i++)
        {
            if (string.Equals(_events[i].Id, id, StringComparison.Ordinal)
                || BlocksContainId(_events[i].Blocks, id))
            {
                return true;
            }
        }
        return OperationContainsId(id);
    }

    private bool OperationContainsId(string id)
    {
        for (var i = 0; i < _operations.Count; i++)
        {
            if (BlocksContainId(_operations[i].Blocks, id))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Depth-first, parent first, then Body, then ElseBody.
    /// </summary>
    private static void VisitBlocks(IReadOnlyList<DraftBlock> blocks, Action<DraftBlock> visit)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            visit(blocks[i]);
            VisitBlocks(blocks[i].Body, visit);
            VisitBlocks(blocks[i].ElseBody, visit);
        }
    }

    private static bool AnyBlock(IReadOnlyList<DraftBlock> blocks, Func<DraftBlock, bool> match)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (match(blocks[i])
                || AnyBlock(blocks[i].Body, match)
                || AnyBlock(blocks[i].ElseBody, match))
            {
                return true;
            }
        }
        return false;
    }

    private static int CountBlocksWhere(
        IReadOnlyList<DraftBlock> blocks, Func<DraftBlock, bool> match)
    {
        var count = 0;
        for (var i = 0; i < blocks.Count; i++)
        {
            if (match(blocks[i]))
            {
                count++;
            }
            count += CountBlocksWhere(blocks[i].Body, match);
            count += CountBlocksWhere(blocks[i].ElseBody, match);
        }
        return count;
    }

    private static void RewriteBlockExpressions(
        DraftBlock block, Func<ProgramExpression, ProgramExpression> map)
    {
        // map is applied to all four fields as they are, so it must accept whatever they hold.
        block.OriginalValue = map(block.OriginalValue);
        block.EditedValue = map(block.EditedValue);
        block.OriginalSecondaryValue = map(block.OriginalSecondaryValue);
        block.OriginalCondition = map(block.OriginalCondition);
        // With no arguments the existing collection is kept. Otherwise it is replaced with a new
        // array rather than changed in place.
        if (block.Arguments.Count == 0)
        {
            return;
        }
        var arguments = new ProgramExpression[block.Arguments.Count];
        for (var i = 0; i < arguments.Length; i++)
        {
            arguments[i] = map(block.Arguments[i]);
        }
        block.Arguments = arguments;
    }

    private static bool BlocksContainId(List<DraftBlock> blocks, string id)
    {
        return AnyBlock(blocks, block => string.Equals(block.Id, id, StringComparison.Ordinal));
    }

    private string[] VariableNames()
    {
        var names = new string[_variables.Count];
        for (var i = 0; i < names.Length; i++)
        {
            names[i] = _variables[i].Name;
        }
        return names;
    }

    /// <summary>
    /// Indices into _variables. VariableNames(indices) returns names in the same order.
    /// </summary>
    private System.Collections.Generic.List<int> VariableIndices(bool numericOnly)
    {
        var indices = new System.Collections.Generic.List<int>();
        for (var i = 0; i < _variables.Count; i++)
        {
            if (numericOnly
                && _variables[i].Type.Kind != ProgramValueKind.Number)
            {
                continue;
            }
            indices.Add(i);
        }
        return indices;
    }

    private string[] VariableNames(System.Collections.Generic.IReadOnlyList<int> indices)
    {
        var names = new string[indices.Count];
        for (var i = 0; i < names.Length; i++)
        {
            names[i] = _variables[indices[i]].Name;
        }
        return names;
    }

    private ProgramType? VariableTypeOf(string name)
    {
        if (name != null)
        {
            // Locals of the operation being edited shadow globals with the same name.
            var local = _editingOperation?.Locals.Find(l => l.Name == name);
            if (local != null)
            {
                return local.Type;
            }
        }
        var index = VariableIndex(name);
        return index < 0 ? null : _variables[index].Type;
    }

    private int VariableIndex(string name)
    {
        for (var i = 0; i < _variables.Count; i++)
        {
            if (_variables[i].Name == name)
            {
                return i;
            }
        }
        // The first match wins. -1 when no variable has the name.
        return -1;
    }

    private static ProgramSensorKind[] SimpleSensorKinds()
    {
        // Order follows the enum's declaration order.
        var all = Array.FindAll(
            Enum.GetValues<ProgramSensorKind>(),
            sensor => !ProgramSensorTypes.IsPartSensor(sensor));
        var simple = new System.Collections.Generic.List<ProgramSensorKind>(all.Length);
        foreach (var sensor in all)
        {
#if GARLEZA_OTHER_VERSION // groups of sensors that no version here declares (PartActuatorZ to AgReady, NavRho to NavTtci, MvrResult, ...)
            // These kinds are skipped where they would normally fall. They are added back right
            // after their anchor sensors below, so each group is listed together. They are added
            // without the part-sensor filter.
            if (sensor is (>= ProgramSensorKind.PartActuatorZ and <= ProgramSensorKind.AgReady)
                or ProgramSensorKind.ActuatorGroup
                or (>= ProgramSensorKind.NavRho and <= ProgramSensorKind.NavTtci)
                or ProgramSensorKind.MvrResult)
            {
                continue;
            }
#endif
            simple.Add(sensor);
#if GARLEZA_OTHER_VERSION // the anchors and their groups, which no version here declares
            if (sensor is ProgramSensorKind.AutopilotParameter)
            {
                simple.Add(ProgramSensorKind.AutopilotHasParameter);
            }
            if (sensor is ProgramSensorKind.ActuatorState)
            {
                simple.Add(ProgramSensorKind.ActuatorBool);
                simple.Add(ProgramSensorKind.ActuatorGroup);
            }
            if (sensor is ProgramSensorKind.VesselInfo)
            {
                for (var info = ProgramSensorKind.PartActuatorZ; info <= ProgramSensorKind.PartNoCrew; info++)
                {
                    simple.Add(info);
                }
                for (var info = ProgramSensorKind.CiPartFlags; info <= ProgramSensorKind.CiAerialSoundtrack; info++)
                {
                    simple.Add(info);
                }
            }
            if (sensor is ProgramSensorKind.WpSignalFailed)
            {
                for (var status = ProgramSensorKind.AgActionGroup; status <= ProgramSensorKind.AgReady; status++)
                {
                    simple.Add(status);
                }
                simple.Add(ProgramSensorKind.MvrResult);
                for (var diag = ProgramSensorKind.NavRho; diag <= ProgramSensorKind.NavTtci; diag++)
                {
                    simple.Add(diag);
                }
            }
#endif
        }
        return simple.ToArray();
    }

    private static string[] SensorNames()
    {
        // SensorNames and SensorHelps use the same order, so their entries line up by index.
        return Array.ConvertAll(SimpleSensorKinds(), SensorLabel);
    }

    private static string[] SensorHelps()
    {
        return Array.ConvertAll(SimpleSensorKinds(), ProgramHelp.Sensor);
    }
}
