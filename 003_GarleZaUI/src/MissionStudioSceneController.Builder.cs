/*
 * Edits the mission studio's block program from the builder canvas. It handles drag-and-drop of
 * new library blocks and of existing blocks or selected runs, lasso selection, deleting, wrapping
 * blocks in `Disabled` blocks and unwrapping them, default setup of newly added blocks,
 * store-target pickers, and the inspector panel. Drag data is a string: "new-block" for a library
 * drag, whose block waits in `_pendingLibraryDrag`, or "block:<eventId>:<blockId>", which is
 * looked up in `CanvasEvents`. Blocks nest through `Body` and `ElseBody`, so lookup, containment
 * and removal all recurse. Each edit that changes the program records an undo step with `PushUndo`
 * before or around the change, updates `_selectedBlock`, `_selectedEvent` and `_selectedBlockIds`,
 * and ends with `RebuildAll`.
 */
using Godot;
using GarleZa;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Switches off the highlight of the remembered drop zone, then forgets the drop state and
    /// hides the snap guide.
    /// </summary>
    private void ClearMagneticDrop()
    {
        // The zone is only touched while its Godot node is still a valid instance; the rest of the
        // reset runs either way.
        if (_magneticDrop != null && GodotObject.IsInstanceValid(_magneticDrop.Zone))
            _magneticDrop.Zone.SetMagnetic(false);
        _magneticDrop = null;
        _magneticDragData = default;
        _workspace?.HideSnapGuide();
    }

    /// <summary>
    /// A library drag counts only while a pending block is waiting to be placed. Any other data
    /// counts when it resolves to a block on the canvas.
    /// </summary>
    private bool IsProgramDrag(Variant data)
    {
        if (!IsLibraryDrag(data))
            return TryResolveBlockDrag(data, out _, out _, out _);
        return _pendingLibraryDrag != null;
    }

    /// <summary>
    /// Refuses a drop whose target list lies inside the dragged block or inside any block of its
    /// run, because the block would then end up within its own subtree.
    /// </summary>
    private bool CanDropAt(List<DraftBlock> target, Variant data)
    {
        if (IsLibraryDrag(data))
            return _pendingLibraryDrag != null;
        if (!TryResolveBlockDrag(data, out _, out var source, out _))
            return false;
        // A non-null group means several selected blocks are dragged together, and every one of
        // them is checked.
        var run = BlockDragGroup(data);
        if (run != null)
            return !AnyContainsList(run, target);
        return source is not null && !ContainsList(source, target);
    }

    /// A drop right before or after the dragged block in its own list, or inside its own run,
    /// leaves the program untouched.
    private bool LeavesBlockInPlace(List<DraftBlock> target, int index, Variant data)
    {
        // Library drags and unresolved drags are never treated as no-ops.
        if (IsLibraryDrag(data) || !TryResolveBlockDrag(data, out _, out var source, out var container) || source == null)
            return false;
        var run = BlockDragGroup(data);
        if (run != null)
            return LeavesRunInPlace(target, index, run);
        // Example: the dragged block sits at index 3 of its own list. A drop at index 3 or 4 puts
        // it back in the same place.
        return ReferenceEquals(container, target) && (index == target.IndexOf(source) || index == target.IndexOf(source) + 1);
    }

    /// <summary>
    /// Holds only when the run appears as one contiguous slice of `target`, starting where `run[0]`
    /// is, and the drop index falls inside or at either edge of that slice.
    /// </summary>
    private static bool LeavesRunInPlace(List<DraftBlock> target, int index, List<DraftBlock> run)
    {
        // A missing first block, or a slice that would run past the end of the list, means the run
        // is not in place here.
        int start = target.IndexOf(run[0]);
        if (start < 0 || start + run.Count > target.Count)
            return false;
        for (int i = 1; i < run.Count; i++)
        {
            if (!ReferenceEquals(target[start + i], run[i]))
                return false;
        }
        // Example: a run of 2 that starts at index 5 leaves the program unchanged for index 5, 6
        // or 7.
        return index >= start && index <= start + run.Count;
    }

    /// <summary>
    /// Places a dropped block at `index` in `target`. It either consumes the pending library block
    /// or moves an existing block, and then selects only that block.
    /// </summary>
    private void DropAt(DraftEvent targetEvent, List<DraftBlock> target, int index, Variant data)
    {
        // The snapshot is taken before anything changes. It becomes the undo step only once the
        // drop has actually altered the lists.
        EditorSnapshot before = CaptureSnapshot();
        DraftBlock block;
        if (IsLibraryDrag(data))
        {
            block = _pendingLibraryDrag!;
            // The pending block is consumed here, so the same library drag cannot be dropped
            // twice.
            _pendingLibraryDrag = null;
            if (block == null)
                return;
            InitializeAddedBlock(block);
        }
        else
        {
            if (!TryResolveBlockDrag(data, out _, out block!, out List<DraftBlock>? source) || block == null || source == null)
                return;
            var run = BlockDragGroup(data);
            if (run != null)
            {
                // Group drags take their own path, which moves every block of the run.
                DropGroupAt(before, targetEvent, target, index, run, block);
                return;
            }
            // Dropping a block into a list inside its own subtree is ignored.
            if (ContainsList(block, target))
                return;
            int sourceIndex = source.IndexOf(block);
            // A drop that changes nothing only redraws the workspace and records no undo step.
            if (LeavesBlockInPlace(target, index, data))
            {
                RebuildWorkspace();
                return;
            }
            // The block is removed before it is inserted. When source and target are the same list
            // and the block sat before the drop point, the index shifts down by one. Example:
            // moving A from [A,B,C,D] to index 3 gives index 2 after removal, so the result is
            // [B,C,A,D].
            source.RemoveAt(sourceIndex);
            if (ReferenceEquals(source, target) && sourceIndex < index)
                index--;
        }
        // The clamp keeps an index that is out of range at either end of the list.
        target.Insert(Math.Clamp(index, 0, target.Count), block);
        PushUndo(before);
        _selectedEvent = targetEvent;
        _selectedBlock = block;
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        RebuildAll();
    }

    /// Moves every block of a dragged selection; nothing moves when the target lies
    /// inside one of them, as a block cannot land inside itself.
    private void DropGroupAt(EditorSnapshot before, DraftEvent targetEvent, List<DraftBlock> target, int index,
        List<DraftBlock> group, DraftBlock grabbed)
    {
        // A target inside any grouped block cancels the whole move.
        if (AnyContainsList(group, target))
            return;
        if (LeavesRunInPlace(target, index, group))
        {
            RebuildWorkspace();
            return;
        }
        // Every block is checked to still be on the canvas before any is removed, so a failed
        // lookup leaves all lists untouched.
        for (int i = 0; i < group.Count; i++)
        {
            if (!FindCanvasContainer(group[i], out _, out _))
                return;
        }
        // Each block's position is looked up again after the earlier removals, and the drop index
        // drops by one for each block removed ahead of it in the target list. Example: moving
        // [B,C] in [A,B,C,D,E] to index 5 gives index 3 and the result [A,D,E,B,C].
        for (int i = 0; i < group.Count; i++)
        {
            FindCanvasContainer(group[i], out var ownerList, out int ownerIndex);
            if (ReferenceEquals(ownerList, target) && ownerIndex < index)
                index--;
            ownerList!.RemoveAt(ownerIndex!);
        }
        // The group is inserted in its own order, keeping its relative sequence.
        target.InsertRange(Math.Clamp(index, 0, target.Count), group);
        PushUndo(before);
        _selectedEvent = targetEvent;
        _selectedBlock = grabbed;
        // `_selectedBlockIds` is left unchanged here, unlike a single-block drop, and the grabbed
        // block becomes the primary selection.
        RebuildAll();
    }

    /// <summary>
    /// True when the target list lies within the subtree of at least one of the blocks.
    /// </summary>
    private static bool AnyContainsList(List<DraftBlock> blocks, List<DraftBlock> target)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            if (ContainsList(blocks[i], target))
                return true;
        }
        return false;
    }

    /// Selects every block whose surface the finished lasso touches.
    private void SelectBlocksInRect(Rect2 localRect, BuilderLassoMode mode)
    {
        // Replace starts from an empty selection. Other modes add to or subtract from the current
        // one.
        bool extend = mode != BuilderLassoMode.Replace;
        if (!extend)
            _selectedBlockIds.Clear();
        // The lasso rectangle is local to the workspace. Shifting it by the workspace's global
        // position lets it be compared with the surfaces' global rects.
        Rect2 lasso = new(_workspace.GetGlobalRect().Position + localRect.Position, localRect.Size);
        DraftBlock? last = null;
        DraftEvent? lastEvent = null;
        for (int i = 0; i < _blockSurfaces.Count; i++)
        {
            BlockSurfaceBinding binding = _blockSurfaces[i];
            // Surfaces whose node is no longer valid, or that are hidden in the tree, cannot be
            // hit.
            if (!GodotObject.IsInstanceValid(binding.Surface) || !binding.Surface.IsVisibleInTree())
                continue;
            Rect2 rect = binding.Surface.GetGlobalRect();
            // A block that holds others counts only by its header.
            if (ProgramBlock.HoldsBlocks(binding.Block.Kind))
                rect.Size = new Vector2(rect.Size.X, Mathf.Min(rect.Size.Y, AppTheme.S(52)));
            if (!lasso.Intersects(rect))
                continue;
            if (mode == BuilderLassoMode.Subtract)
                _selectedBlockIds.Remove(binding.Block.Id);
            else
            {
                _selectedBlockIds.Add(binding.Block.Id);
                last = binding.Block;
                lastEvent = binding.Event;
            }
        }
        // After a subtract, a primary block that lost its selection is replaced by another
        // selected one. In other modes the last hit block in surface order becomes primary. A
        // Replace with no hits clears the primary, while an extend with no hits keeps it.
        if (mode == BuilderLassoMode.Subtract)
        {
            if (_selectedBlock != null && !_selectedBlockIds.Contains(_selectedBlock.Id))
                ResolvePrimarySelection();
        }
        else if (last != null)
        {
            _selectedBlock = last;
            _selectedEvent = lastEvent;
        }
        else if (!extend)
            _selectedBlock = null;
        RebuildAll();
    }

    /// <summary>
    /// Picks as primary the first surface, in `_blockSurfaces` order, whose block is still
    /// selected. If none matches, `_selectedBlock` stays null and `_selectedEvent` keeps its old
    /// value.
    /// </summary>
    private void ResolvePrimarySelection()
    {
        _selectedBlock = null;
        for (int i = 0; i < _blockSurfaces.Count; i++)
        {
            BlockSurfaceBinding binding = _blockSurfaces[i];
            if (_selectedBlockIds.Contains(binding.Block.Id))
            {
                _selectedBlock = binding.Block;
                _selectedEvent = binding.Event;
                break;
            }
        }
    }

    /// Deleting a block removes its whole subtree, and `block` alone when it is not part of a selection.
    private void DeleteBlock(DraftBlock block)
    {
        // Ordinal comparison matches block ids exactly.
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // A block that belongs to the selection takes the whole selection with it.
        if (_selectedBlockIds.Contains(block.Id))
            ids.UnionWith(_selectedBlockIds);
        else
            ids.Add(block.Id);
        PushUndo();
        // Every canvas event is searched, because selected blocks may lie in different events.
        for (int e = 0; e < CanvasEvents!.Count; e++)
            RemoveBlocks(CanvasEvents[e].Blocks, ids);
        _selectedBlockIds.Clear();
        _selectedBlock = null;
        RebuildAll();
    }

    /// Disabling wraps each run of blocks holding selected siblings in one `TurnOff`, preserving order.
    private void TurnOffBlock(DraftBlock block)
    {
        // A block outside the selection, or a selection that yields no roots, is wrapped on its
        // own.
        var roots = _selectedBlockIds.Contains(block.Id) ? SelectedRoots() : new List<SelectedRoot>();
        if (roots.Count == 0)
        {
            if (!FindCanvasContainer(block, out var single, out int index))
                return;
            PushUndo();
            SelectOnly(WrapInTurnOff(single!, index!, 1));
            RebuildAll();
            return;
        }
        PushUndo();
        _selectedBlockIds.Clear();
        _selectedBlock = null;
        // Roots are handled from last to first, so wrapping a later run does not shift the indices
        // of earlier roots in the same list.
        int i = roots.Count - 1;
        while (i >= 0)
        {
            var list = roots[i].Container;
            int end = list.IndexOf(roots[i].Block);
            int start = end;
            int first = i;
            // The run grows backwards while the previous root sits in the same list directly
            // before it. This relies on sibling roots being listed in list order. Example: roots
            // A, B, D in [A,B,C,D] give [Off(A,B), C, Off(D)].
            while (first > 0 && start > 0 && ReferenceEquals(roots[first - 1].Container, list) && ReferenceEquals(list[start - 1], roots[first - 1].Block))
            {
                first--;
                start--;
            }
            // The first wrapper created, which covers the last run, becomes the primary selection.
            // Every wrapper's id is selected.
            var wrapper = WrapInTurnOff(list, start, end - start + 1);
            _selectedBlockIds.Add(wrapper.Id);
            if (_selectedBlock == null)
            {
                _selectedBlock = wrapper;
                _selectedEvent = roots[i].Event;
            }
            i = first - 1;
        }
        RebuildAll();
    }

    /// <summary>
    /// Moves `count` blocks starting at `index` into the body of a new `Disabled` block, which
    /// takes their place. The range is copied into the body before it is removed from the list.
    /// </summary>
    private DraftBlock WrapInTurnOff(List<DraftBlock> list, int index, int count)
    {
        var wrapper = DraftBlock.New(NextId("block"), ProgramBlockKind.Disabled);
        wrapper.Body.AddRange(list.GetRange(index, count));
        list.RemoveRange(index, count);
        list.Insert(index, wrapper);
        return wrapper;
    }

    /// <summary>
    /// Puts the wrapper's body blocks back where the wrapper stood. It selects the first restored
    /// block, or clears the selection when the body is empty.
    /// </summary>
    private void TurnBlocksBackOn(DraftBlock wrapper)
    {
        if (!FindCanvasContainer(wrapper, out var list, out int index))
            return;
        PushUndo();
        list!.RemoveAt(index!);
        list.InsertRange(index!, wrapper.Body);
        if (wrapper.Body.Count > 0)
            SelectOnly(wrapper.Body[0]);
        else
        {
            _selectedBlockIds.Clear();
            _selectedBlock = null;
        }
        RebuildAll();
    }

    /// <summary>
    /// Searches each canvas event's tree for the list that directly holds `block`. On a miss,
    /// `list` is null and `index` is -1.
    /// </summary>
    private bool FindCanvasContainer(DraftBlock block, out List<DraftBlock>? list, out int index)
    {
        for (int i = 0; i < CanvasEvents!.Count; i++)
        {
            if (FindContainer(CanvasEvents[i].Blocks, block, out list!, out index))
                return true;
        }
        list = null;
        index = -1;
        return false;
    }

    /// Selects one block without leaving hidden ids behind that a later action would wrongly include.
    private void SelectOnly(DraftBlock block)
    {
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        _selectedBlock = block;
    }

    /// <summary>
    /// Walks backwards so `RemoveAt` does not skip the next element. A matched block goes with its
    /// whole subtree and is not searched further.
    /// </summary>
    private static void RemoveBlocks(List<DraftBlock> blocks, System.Collections.Generic.HashSet<string> ids)
    {
        for (int i = blocks.Count - 1; i >= 0; i--)
        {
            if (ids.Contains(blocks[i].Id))
                blocks.RemoveAt(i);
            else
            {
                RemoveBlocks(blocks[i].Body, ids);
                RemoveBlocks(blocks[i].ElseBody, ids);
            }
        }
    }

    /// <summary>
    /// True when `target` is the `Body` or `ElseBody` of `block` or of any block nested below it.
    /// </summary>
    private static bool ContainsList(DraftBlock block, List<DraftBlock> target)
    {
        if (ReferenceEquals(block.Body, target) || ReferenceEquals(block.ElseBody, target))
            return true;
        for (int i = 0; i < block.Body.Count; i++)
        {
            if (ContainsList(block.Body[i], target))
                return true;
        }
        for (int i = 0; i < block.ElseBody.Count; i++)
        {
            if (ContainsList(block.ElseBody[i], target))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives a new library block its starting state: part arguments for operation calls, a deferred
    /// part picker, or a default variable and value for set or change blocks.
    /// </summary>
    private void InitializeAddedBlock(DraftBlock block)
    {
        if (block is { Kind: ProgramBlockKind.CallOperation })
            FillPartArguments(block);
        // A part command with no role, on a blueprint that has parts, opens the part picker after
        // the current call and skips the variable setup.
        if (block is not null && IsPartCommandBlock(block) && block.Role is null && _blueprint.Parts.Count > 0)
        {
            DraftBlock added = block;
            Callable.From(() => PickPartForNewBlock(added)).CallDeferred();
            return;
        }
        if (block is not { Kind: ProgramBlockKind.SetVariable })
            return;
        ProgramVariable? variable = null;
        // While an operation is being edited, its locals are preferred. A plain set takes the
        // first local, and a change takes the first numeric local.
        if (_editingOperation != null)
        {
            foreach (var local in _editingOperation.Locals)
            {
                if (!block.ChangeVariable || local.Type.Kind == ProgramValueKind.Number)
                {
                    variable = local;
                    block.LocalTarget = true;
                    break;
                }
            }
        }
        if (variable is null)
        {
            // Otherwise a program variable is used: the first numeric one for a change, or the
            // first of any type for a set. If none fits, a new numeric variable starting at 0 is
            // created.
            int index = block.ChangeVariable ? FirstNumericVariableIndex() : (_variables.Count > 0 ? 0 : -1);
            if (index < 0)
            {
                _variables.Add(new ProgramVariable(NextVariableName(), ProgramType.Number(), ProgramExpression.Constant(NextId("expression"), 0, ProgramUnit.Scalar)));
                index = _variables.Count - 1;
            }
            variable = _variables[index];
        }
        // A change starts at 1 and a set at 0, in display units. Numbers are converted from the
        // variable's unit, and booleans start as false.
        int display = block.ChangeVariable ? 1 : 0;
        double value = variable.Type.Kind == ProgramValueKind.Number ? FromDisplayValue(display, variable.Type.Unit) : display;
        block.Name = variable.Name;
        block.EditedValue = variable.Type.Kind == ProgramValueKind.Boolean
            ? ProgramExpression.Flag(NextId("expression"), false)
            : ProgramExpression.Constant(NextId("expression"), value, variable.Type.Unit);
        block.Number = value;
    }

    /// <summary>
    /// Points the block at `variable` and rebuilds its value from `block.Number`. For a boolean,
    /// any non-zero number becomes true.
    /// </summary>
    private void PickBlockVariable(DraftBlock block, ProgramVariable variable, bool local = false)
    {
        block.Name = variable.Name;
        block.LocalTarget = local;
        block.EditedValue = variable.Type.Kind == ProgramValueKind.Boolean
            ? ProgramExpression.Flag(NextId("expression"), block.Number != 0)
            : ProgramExpression.Constant(NextId("expression"), block.Number, variable.Type.Unit);
        block.ValueDirty = false;
    }

    /// Everything a block can store into, in the picker's order: program variables first, then the target operation's locals.
    private System.Collections.Generic.List<(ProgramVariable Variable, bool Local)> SettableVariables(bool numericOnly)
    {
        // The second item of each tuple marks an entry that is a local of the edited operation.
        var result = new System.Collections.Generic.List<(ProgramVariable, bool)>();
        foreach (var variable in _variables)
        {
            if (numericOnly && variable.Type.Kind != ProgramValueKind.Number)
                continue;
            result.Add((variable, false));
        }
        if (_editingOperation != null)
        {
            foreach (var local in _editingOperation.Locals)
            {
                if (numericOnly && local.Type.Kind != ProgramValueKind.Number)
                    continue;
                result.Add((local, true));
            }
        }
        return result;
    }

    /// A picker for a block's destination variable. The chosen target expression is stored in `OriginalSecondaryValue`.
    private void AddStoreTargetPicker(VBoxContainer target, DraftBlock block, ProgramType type, string caption, string noneLabel, string hint)
    {
        // Entry 0 always means no target and maps to null. `targets` stays index-aligned with
        // `names` for the picker callback.
        var names = new System.Collections.Generic.List<string> { noneLabel };
        var targets = new System.Collections.Generic.List<ProgramExpression?> { null };
        int selected = 0;
        var current = block.OriginalSecondaryValue;
        foreach (var variable in _variables)
        {
            if (variable.Type != type)
                continue;
            // A program variable matches the current target only as a `Variable` expression, and a
            // local only as an `OperationArgument` expression. Both must also have the same name.
            if (current != null && current.Kind == ProgramExpressionKind.Variable && current.Name == variable.Name)
                selected = names.Count;
            names.Add(variable.Name);
            targets.Add(ProgramExpression.Named(NextId("expression"), ProgramExpressionKind.Variable, variable.Name, type));
        }
        if (_editingOperation != null)
        {
            foreach (var local in _editingOperation.Locals)
            {
                if (local.Type != type)
                    continue;
                if (current != null && current.Kind == ProgramExpressionKind.OperationArgument && current.Name == local.Name)
                    selected = names.Count;
                names.Add(Loc.F("{0} (local)", local.Name));
                targets.Add(ProgramExpression.Named(NextId("expression"), ProgramExpressionKind.OperationArgument, local.Name, type));
            }
        }
        // Counts the entries whose type matches, excluding the none entry. Zero adds advice to the
        // hint.
        int missing = names.Count - 1;
        // A target that is set but matched nothing is kept as an extra "(missing)" entry, so it is
        // shown and is not silently dropped.
        if (selected == 0 && current != null)
        {
            selected = names.Count;
            names.Add(Loc.F("{0} (missing)", current.Name));
            targets.Add(current);
        }
        target.AddChild(Picker(caption, names.ToArray(), selected, index => block.OriginalSecondaryValue = targets[index]));
        target.AddChild(InspectorHint(missing == 0 ? Loc.F("{0} Add a variable of the right type in the program inspector first.", hint) : hint));
    }

    private int FirstNumericVariableIndex()
    {
        for (int i = 0; i < _variables.Count; i++)
        {
            if (_variables[i].Type.Kind == ProgramValueKind.Number)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Because `&amp;&amp;` binds tighter than `||`, the edited operation's parameters and locals
    /// are checked only while an operation is being edited. The locals of every operation are
    /// always checked.
    /// </summary>
    private bool OperationSlotNameTaken(string name)
    {
        return _editingOperation != null && _editingOperation.Parameters.Exists(p => p.Name == name)
            || _operations.Exists(op => op.Locals.Exists(l => l.Name == name))
            || _editingOperation != null && _editingOperation.Locals.Exists(l => l.Name == name);
    }

    /// <summary>
    /// Returns the first name of the form `variable_N`, counting N up from 1, that is neither a
    /// program variable nor an operation slot. Example: if variable_1 and variable_2 are taken, the
    /// result is variable_3.
    /// </summary>
    private string NextVariableName()
    {
        int suffix = 1;
        while (VariableIndex($"variable_{suffix}") >= 0 || OperationSlotNameTaken($"variable_{suffix}"))
            suffix++;
        return $"variable_{suffix}";
    }

    private bool TryResolveBlockDrag(Variant data, out DraftEvent? sourceEvent, out DraftBlock? source, out List<DraftBlock>? container)
    {
        sourceEvent = null;
        source = null;
        container = null;
        if (data.VariantType != Variant.Type.String)
            return false;
        // The string must split into exactly three parts, so an id containing a colon never
        // resolves.
        string[] parts = data.AsString().Split(':');
        if (parts.Length != 3 || parts[0] != "block")
            return false;
        // Only the first event with a matching id is searched. A miss there returns false without
        // trying other events.
        for (int e = 0; e < CanvasEvents!.Count; e++)
        {
            if (!string.Equals(CanvasEvents[e].Id, parts[1], StringComparison.Ordinal))
                continue;
            if (!FindBlock(CanvasEvents[e].Blocks, parts[2], out source, out container))
                return false;
            sourceEvent = CanvasEvents[e];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Depth-first search: each block is compared before its `Body` and then its `ElseBody`.
    /// `container` is the list that directly holds the found block.
    /// </summary>
    private static bool FindBlock(List<DraftBlock> blocks, string id, out DraftBlock? found, out List<DraftBlock>? container)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            if (string.Equals(blocks[i].Id, id, StringComparison.Ordinal))
            {
                found = blocks[i];
                container = blocks;
                return true;
            }
            if (FindBlock(blocks[i].Body, id, out found, out container) || FindBlock(blocks[i].ElseBody, id, out found, out container))
                return true;
        }
        found = null;
        container = null;
        return false;
    }

    private static bool IsLibraryDrag(Variant data) => data.VariantType == Variant.Type.String && data.AsString() == "new-block";

    /// <summary>
    /// Rebuilds the main inspector, and also the detached one while its node is still valid, so
    /// both show the same content.
    /// </summary>
    private void RebuildInspector()
    {
        ClearForeignExpressionSelection();
        Clear(_inspector);
        BuildInspectorInto(_inspector);
        if (_detachedInspector != null && GodotObject.IsInstanceValid(_detachedInspector))
        {
            Clear(_detachedInspector);
            BuildInspectorInto(_detachedInspector);
        }
    }

    /// <summary>
    /// Shows, in order of priority, the selected block, the operation being edited, the selected
    /// event, or the program-wide overview.
    /// </summary>
    private void BuildInspectorInto(VBoxContainer target)
    {
        if (_selectedBlock != null)
            BuildBlockInspector(target, _selectedBlock);
        else if (_editingOperation is { } operation)
            BuildOperationInspector(target, operation);
        else if (_selectedEvent != null)
            BuildEventInspector(target, _selectedEvent);
        else
        {
            Label overview = AddInspectorHeader(target, Loc.T("PROGRAM"), false);
            overview.Text = _events.Count == 0 ? Loc.T("Add an event to begin. Program-wide settings remain available below.") : Loc.T("Select an event or block to edit it.");
            overview.Visible = true;
            target.AddChild(UiKit.ToggleRow(Loc.T("Lock pilot controls while running"), _cinematic, value =>
            {
                // The undo step is recorded before the flag changes, and the draft is validated
                // again afterwards.
                PushUndo();
                _cinematic = value;
                ValidateDraft();
            }));
            AddInspectorSection(target, Loc.F("PARAMETERS  {0}/{1}", _parameters.Count, 256));
            for (int i = 0; i < _parameters.Count; i++)
            {
                // The loop index is copied into a local, so each row's callback opens its own
                // entry.
                int index = i;
                var parameter = _parameters[i];
                target.AddChild(UiKit.ActionRow(LucideIcons.Cog, $"{parameter.Label}  ·  {ParameterValueSummary(parameter)}", () => OpenParameterEditor(index)));
            }
            target.AddChild(InspectorAddButton(Loc.T("ADD PARAMETER"), AddParameter));
            AddInspectorSection(target, Loc.F("VARIABLES  {0}/{1}", _variables.Count, 256));
            for (int i = 0; i < _variables.Count; i++)
            {
                int index = i;
                var variable = _variables[i];
                target.AddChild(UiKit.ActionRow(LucideIcons.Cog, $"{variable.Name}  ·  {ExpressionSummary(variable.InitialValue, true)}", () => OpenVariableEditor(index)));
            }
            target.AddChild(InspectorAddButton(Loc.T("ADD VARIABLE"), AddVariable));
            AddInspectorSection(target, Loc.F("PART ROLES  {0}/{1}", _roles.Count, 256));
            target.AddChild(UiKit.BodyLabel(Loc.T("Give one or more matching parts a stable name, then target that role from action blocks."), 11, AppTheme.TextSecondary));
            for (int i = 0; i < _roles.Count; i++)
            {
                int index = i;
                var role = _roles[i];
                target.AddChild(UiKit.ActionRow(LucideIcons.Tag, $"{role.Name}  ·  {role.PartInstanceIds.Count} × {PartCatalog.TryById(role.CatalogId)?.Name ?? role.CatalogId}", () => OpenRoleEditor(index)));
            }
            target.AddChild(InspectorAddButton(Loc.T("ADD PART ROLE"), AddRole));
            AddInspectorSection(target, Loc.F("OPERATIONS  {0}/{1}", _operations.Count, HistoryLimit));
            for (int i = 0; i < _operations.Count; i++)
            {
                int index = i;
                var listedOperation = _operations[i];
                target.AddChild(UiKit.ActionRow(LucideIcons.CopyPlus, Loc.F("{0}  ·  {1} blocks", listedOperation.Name, listedOperation.Blocks.Count), () => OpenOperationEditor(index)));
            }
            target.AddChild(InspectorAddButton(Loc.T("ADD OPERATION"), AddOperation));
            // A save button is added inside the inspector on compact or mobile layouts, or when
            // the viewport is under 520 pixels tall.
            if (AppTheme.IsCompact || AppTheme.IsMobile || _host.GetViewportRect().Size.Y < 520f)
                target.AddChild(UiKit.OutlinedButton(Loc.T("SAVE ROCKET"), Save, LucideIcons.Save, false, false, false, false));
        }
    }

    /// <summary>
    /// Adds a divider only when the target already has children, so the first section starts
    /// without one. A null caption adds only the divider.
    /// </summary>
    private static void AddInspectorSection(VBoxContainer target, string? caption)
    {
        if (target.GetChildCount() > 0)
        {
            var rule = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            int vertical = Mathf.RoundToInt(AppTheme.S(4));
            rule.AddThemeConstantOverride("margin_top", vertical);
            rule.AddThemeConstantOverride("margin_bottom", vertical);
            rule.AddThemeConstantOverride("margin_left", 0);
            rule.AddThemeConstantOverride("margin_right", 0);
            rule.AddChild(UiKit.DimRule());
            target.AddChild(rule);
        }
        if (caption != null)
            target.AddChild(InspectorCaption(caption));
    }

    /// A section caption allowed to wrap, so a long caption does not widen the
    /// inspector past its column.
    private static Label InspectorCaption(string text)
    {
        Label label = UiKit.SectionLabel(text);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return label;
    }

    /// An add action stacked below a list, filling the inspector's width like the
    /// editor's other actions.
    private static Button InspectorAddButton(string text, System.Action action)
    {
        Button button = UiKit.OutlinedButton(text, action, LucideIcons.Plus, false, false, false, false);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return button;
    }
}
