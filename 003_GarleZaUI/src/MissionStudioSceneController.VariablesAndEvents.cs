/*
 * Edits the variables and events of a mission-script studio. Renaming and retyping rewrite every
 * expression that refers to a variable, across variables, event scripts and conversion operations.
 * The variable editor and the block picker are modals whose handlers sit on small helper objects,
 * and those objects share the controller's fields. Adding an event pushes undo, rebuilds the graph
 * and then places the new node in a deferred call, which retries while layout has not yet sized
 * it. The mobile pane shows either the block library or a detached inspector, whose references are
 * kept on the controller until the modal closes.
 */
namespace GarleZa.UI;

using Godot;
using GarleZa.Core;
using GarleZa.Core.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Returns a rebuilt copy of the block tree and leaves the input untouched. Name changes only
    /// for SetVariable blocks and for AskPlayer blocks with AskVariable set. Message text changes only
    /// for Log and SetButtonText blocks. Every other field is copied as is.
    /// </summary>
    private static ProgramBlock RenameVariableReferences(ProgramBlock block, string oldName, string newName)
    {
        // Body and ElseBody are rebuilt by recursion, so a rename reaches blocks nested at any
        // depth; an empty child list gives an empty array.
        var body = new ProgramBlock[block.Body.Count];
        for (var i = 0; i < body.Length; i++)
        {
            body[i] = RenameVariableReferences(block.Body[i], oldName, newName);
        }
        var elseBody = new ProgramBlock[block.ElseBody.Count];
        for (var i = 0; i < elseBody.Length; i++)
        {
            elseBody[i] = RenameVariableReferences(block.ElseBody[i], oldName, newName);
        }
        // Arguments go through the same ProgramVariableReferences.Rename as Value, SecondaryValue
        // and Condition, so call arguments follow the rename too.
        var arguments = new ProgramExpression[block.Arguments.Count];
        for (var i = 0; i < arguments.Length; i++)
        {
            arguments[i] = ProgramVariableReferences.Rename(block.Arguments[i], oldName, newName);
        }
        // The name match is ordinal: renaming "speed" leaves a SetVariable block named "Speed"
        // unchanged.
        return new ProgramBlock(
            block.Id,
            block.Kind,
            block.Action,
            ProgramVariableReferences.Rename(block.Value, oldName, newName),
            ProgramVariableReferences.Rename(block.SecondaryValue, oldName, newName),
            ProgramVariableReferences.Rename(block.Condition, oldName, newName),
            (block.Kind == ProgramBlockKind.SetVariable || (block.Kind == ProgramBlockKind.AskPlayer && block.AskVariable))
                   && string.Equals(block.Name, oldName, StringComparison.Ordinal) ? newName : block.Name,
            block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText ? ProgramLogTemplate.Rename(block.Message, oldName, newName) : block.Message,
            block.Guidance,
            body,
            elseBody,
            arguments,
            block.TakeOverGuidance,
            block.Color,
            block.WaitForCompletion,
            block.Notice,
            block.NoElse,
            block.AskVariable,
            block.PauseGame);
    }


    /// <summary>
    /// If current belongs to a flight action group, a copy of that group is returned. Otherwise the
    /// list holds every ActionKind that is neither a part command, a target command nor in a flight
    /// group, and current is always added because the || is checked before the &amp;&amp; chain.
    /// </summary>
    private static List<ActionKind> VesselCommands(ActionKind current)
    {
        var grouped = FlightActionGroup(current);
        if (grouped != null)
        {
            return new List<ActionKind>(grouped);
        }

        // A new list is built on each call, so callers may change it freely.
        var result = new List<ActionKind>();
        foreach (var candidate in Enum.GetValues<ActionKind>())
        {
            if (candidate == current
                || !IsPartCommand(candidate, null)
                && !IsTargetCommand(candidate)
                && FlightActionGroup(candidate) == null)
            {
                result.Add(candidate);
            }
        }
        return result;
    }

    /// <summary>
    /// When not grouped, each name is looked up in ActionNames by the enum's integer value; for
    /// example, a kind with value 3 takes all[3].
    /// </summary>
    private static string[] VesselCommandNames(List<ActionKind> kinds, bool grouped)
    {
        var all = ActionNames();
        var result = new string[kinds.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = grouped ? FlightChoiceLabel(kinds[i]) : all[(int)kinds[i]];
        }
        return result;
    }

    /// <summary>
    /// Help texts are built in the same order as kinds, so index i matches VesselCommandNames for
    /// the same list.
    /// </summary>
    private static string[] VesselCommandHelps(List<ActionKind> kinds)
    {
        var result = new string[kinds.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = BlockDescription(ProgramBlockKind.Action, kinds[i]);
        }
        return result;
    }


    /// <summary>
    /// An index equal to the count means "add new"; with 2 variables, index 2 adds one, while index
    /// 3 or -1 returns without opening anything.
    /// </summary>
    private void OpenVariableEditor(int index)
    {
        if (index < 0 || index > _variables.Count)
        {
            return;
        }
        var adding = index == _variables.Count;
        // A new variable starts as a Number with a constant initial value of 0.
        var variable = adding
            ? new ProgramVariable(NextVariableName(), ProgramType.Number(), ProgramExpression.Constant(NextId("expression"), 0))
            : _variables[index];
        var modal = UiModal.Open(_host, adding ? Loc.T("NEW VARIABLE") : Loc.T("PROGRAM VARIABLE"), 460f);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME")));
        var name = NewEdit(variable.Name, _ => { });
        modal.Content.AddChild(name);

        var kind = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f)) };
        kind.AddItem(Loc.T("Number"));
        kind.AddItem(Loc.T("Boolean"));
        // The selected item is the type kind cast to int, so the item order must follow the kind's
        // integer values.
        kind.Select((int)variable.Type.Kind);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("TYPE")));
        modal.Content.AddChild(kind);
        var unit = new OptionButton { CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f)) };
        foreach (var candidate in Enum.GetValues<ProgramUnit>())
        {
            unit.AddItem(ProgramUnitDisplayName(candidate));
        }
        // The unit items are added in Enum.GetValues order and selected by the unit's integer
        // value.
        unit.Select((int)variable.Type.Unit);
        var unitLabel = UiKit.SectionLabel(Loc.T("NUMBER UNIT"));
        modal.Content.AddChild(unitLabel);
        modal.Content.AddChild(unit);

        // A Boolean initial value is shown as 1 for true and 0 for false; any other expression
        // kind starts the spinner at 0.
        var initialNumber = variable.InitialValue.Kind switch
        {
            ProgramExpressionKind.Number => variable.InitialValue.Number,
            ProgramExpressionKind.Boolean => variable.InitialValue.Boolean ? 1.0 : 0.0,
            _ => 0.0
        };
        // The spinner shows the value converted to the variable's unit by ToDisplayValue.
        var initial = ParameterSpin(ToDisplayValue(initialNumber, variable.Type.Unit));
        var initialLabel = UiKit.SectionLabel("");
        modal.Content.AddChild(initialLabel);
        modal.Content.AddChild(initial);
        // The editor holds the modal's state; its handlers check, apply and close.
        var editor = new VariableEditorModal
        {
            owner = this, variable = variable, index = index, adding = adding, modal = modal, name = name,
            kind = kind, unit = unit, unitLabel = unitLabel, initial = initial, initialLabel = initialLabel
        };
        // Any spinner change marks the initial value for replacement. Without one, apply keeps
        // the old initial value while the type is unchanged.
        initial.ValueChanged += editor.OnInitialChanged;
        kind.ItemSelected += editor.Configure;
        unit.ItemSelected += editor.Configure;
        // Runs once so the unit row visibility and labels match the starting type.
        editor.Configure();
        // Converting to a parameter and deleting only make sense for a variable that already
        // exists, so a new variable gets neither.
        if (!adding)
        {
            var convert = UiKit.ActionRow(LucideIcons.ArrowRight, Loc.T("Make parameter"), editor.Convert,
                false, Loc.T("Keep the initial value and references; ask for it before launch. Set/change blocks, loop counters and stored results need a variable."));
            convert.Name = "ConvertToParameter";
            modal.Content.AddChild(convert);
            modal.AddAction(Loc.T("DELETE"), editor.Delete, false, true);
        }
        // Cancel just closes the modal; all validation and writes happen in SaveEdit.
        modal.AddAction(Loc.T("CANCEL"), modal.Close, false, false);
        modal.AddAction(adding ? Loc.T("ADD") : Loc.T("APPLY"), editor.SaveEdit, true, false);
    }

    // Asks before changing the type of a variable that is used in `uses` places; `apply` runs once confirmed.
    private void ConfirmTypeChange(string name, int uses, Action apply)
    {
        // Loc.P picks the singular or plural text from uses, with {0} as the count and {1} as the
        // name; uses = 1 gives "used in 1 place".
        UiModal.Confirm(
            _host,
            Loc.T("CHANGE TYPE?"),
            Loc.P<string>(uses, "“{1}” is used in {0} place. Any use that doesn't fit the new type or unit will need work before Done or Save. The red info button in the top bar lists them.", "“{1}” is used in {0} places. Any use that doesn't fit the new type or unit will need work before Done or Save. The red info button in the top bar lists them.", name),
            Loc.T("CHANGE"),
            apply);
    }

    // Runs every expression of the Studio's variables, event blocks and operation blocks through ProgramVariableReferences.Retype.
    private void RetypeVariableReferences(string name, ProgramType type)
    {
        RetypeReferences(expression => ProgramVariableReferences.Retype(expression, name, type));
    }

    /// <summary>
    /// The retype delegate has to return the same instance when nothing changes. A variable is
    /// replaced only when a different reference comes back, and the other variables keep their
    /// identity.
    /// </summary>
    private void RetypeReferences(Func<ProgramExpression, ProgramExpression> retype)
    {
        void Variables(List<ProgramVariable> variables)
        {
            for (var index = 0; index < variables.Count; index++)
            {
                var variable = variables[index];
                var initial = retype(variable.InitialValue);
                if (!ReferenceEquals(initial, variable.InitialValue))
                {
                    // The name and declared type are kept; only the initial expression is swapped.
                    variables[index] = new ProgramVariable(variable.Name, variable.Type, initial);
                }
            }
        }
        Variables(_variables);
        foreach (var script in _events)
        {
            // Event conditions are assigned back on every pass, whether or not anything changed.
            script.OriginalCondition = retype(script.OriginalCondition);
            RetypeBlockReferences(script.Blocks, retype);
        }
        // Locals and blocks of conversion operations are rewritten as well, so references inside
        // operations follow the new type.
        foreach (var operation in ConversionOperations())
        {
            Variables(operation.Locals);
            RetypeBlockReferences(operation.Blocks, retype);
        }
    }

    private static void RetypeBlockReferences(IReadOnlyList<DraftBlock> blocks, Func<ProgramExpression, ProgramExpression> retype)
    {
        // VisitBlocks walks the draft blocks and rewrites the expressions of each one in place.
        VisitBlocks(blocks, block => RewriteBlockExpressions(block, retype));
    }


    private void OpenAddEvent()
    {
        // Events cannot be added while an operation is being edited.
        if (_editingOperation != null)
        {
            return;
        }
        // The program is capped at 128 events; at the cap an error is shown and no modal opens.
        if (_events.Count >= 128)
        {
            ShowError(Loc.F<int>("A program can have at most {0} events.", 128));
            return;
        }
        var modal = UiModal.Open(_host, Loc.T("ADD EVENT"), 420f);
        foreach (var group in EventGroups)
        {
            var captured = group;
            // Each group button has its own flag in its closure, so suppressing one button does
            // not affect the others.
            var suppressNextPress = false;
            var button = UiKit.ActionRow(LucideIcons.Plus, EventGroupTitle(group), () =>
            {
                if (suppressNextPress)
                {
                    suppressNextPress = false;
                    return;
                }
                // Undo is pushed before the list changes, so undoing removes the new event.
                PushUndo();
                var created = new DraftEvent
                {
                    Id = NextId("event"),
                    Label = EventGroupTitle(captured),
                    Kind = captured,
                    Message = captured switch
                    {
                        ProgramEventKind.OnMessage => "signal",
                        ProgramEventKind.OnPlayerSignal => "Go",
                        ProgramEventKind.OnPlayerKey => "K",
                        _ => null
                    }
                };
                _events.Add(created);
                _selectedEvent = created;
                _selectedBlock = null;
                modal.Close();
                // RebuildAll creates the graph node, but its size is not known until layout runs,
                // so placement is deferred and the retry counter is reset.
                RebuildAll();
                _pendingPlacementEventId = created.Id;
                _pendingPlacementAttempts = 0;
                Callable.From(PlacePendingEvent).CallDeferred();
            });
            button.TooltipText = ProgramHelp.Event(group);
            // A long-press in touch mode shows the description without adding an event.
            AttachTouchDescription(button, EventKindTitle(group), ProgramHelp.Event(group), () => suppressNextPress = true);
            modal.Content.AddChild(button);
        }
    }

    /// <summary>
    /// The node is found by the name "Event_" plus the pending id; if it is gone, the pending
    /// placement is dropped.
    /// </summary>
    private void PlacePendingEvent()
    {
        if (_pendingPlacementEventId == null)
        {
            return;
        }
        var node = _workspace.GetNodeOrNull<GraphElement>("Event_" + _pendingPlacementEventId);
        if (node == null)
        {
            _pendingPlacementEventId = null;
            return;
        }
        var width = GraphElementSize(node);
        // The post-increment allows three deferred retries while the node has no size (attempts 0,
        // 1 and 2). At 3 it goes on with the fallback size from GraphElementSize.
        if ((width.X <= 1f || width.Y <= 1f) && _pendingPlacementAttempts++ < 3)
        {
            Callable.From(PlacePendingEvent).CallDeferred();
            return;
        }

        // The zoom is floored at 0.001 so the division cannot blow up. For example, with zoom 0.5
        // an 800-wide visible area is 1600 graph units, and a 200-wide event is centred 700 units
        // from the left edge.
        var graphScale = Mathf.Max(_workspace.Zoom, 0.001f);
        var visibleRect = CanvasFreeRect();
        var visibleSize = visibleRect.Size / graphScale;
        var offset = (_workspace.ScrollOffset + visibleRect.Position) / graphScale;
        offset = new Vector2(
            offset.X + (visibleSize.X - width.X) * 0.5f,
            offset.Y + (visibleSize.Y - width.Y) * 0.5f);
        var clearance = AppTheme.S(EventRevealTopInset);
        var probe = new Rect2(offset, width);
        // Each pass moves the probe just below the first overlapping element, grown by the
        // clearance. After twice the event count passes it stays where it is, even if it still
        // overlaps.
        for (var pass = 0; pass < _events.Count * 2; pass++)
        {
            Rect2? blocking = null;
            foreach (var child in _workspace.GetChildren())
            {
                // Non-graph children and the new node itself are ignored when looking for
                // collisions.
                if (child is not GraphElement element || element == node)
                {
                    continue;
                }
                var occupied = new Rect2(element.PositionOffset, GraphElementSize(element)).Grow(clearance);
                if (probe.Intersects(occupied))
                {
                    blocking = occupied;
                    break;
                }
            }
            if (blocking == null)
            {
                break;
            }
            offset.Y = blocking.Value.End.Y;
            probe.Position = offset;
        }

        node.PositionOffset = offset;
        // The position is also written to the draft event, so later rebuilds keep it.
        var created = _events.Find(evt => evt.Id == _pendingPlacementEventId);
        if (created != null)
        {
            created.CanvasX = offset.X;
            created.CanvasY = offset.Y;
        }
        // Only zoom out, never in, so that the whole new event fits.
        var fittedZoom = (float)Math.Min(visibleRect.Size.X / Math.Max(1f, width.X + clearance * 2f), visibleRect.Size.Y / Math.Max(1f, width.Y + clearance * 2f));
        if (fittedZoom < _workspace.Zoom)
        {
            _workspace.Zoom = Mathf.Clamp(fittedZoom, _workspace.ZoomMin, _workspace.ZoomMax);
        }
        // This scroll puts the event's centre at the centre of the visible area, using the zoom
        // after any zoom-out.
        _workspace.ScrollOffset = (offset + width * 0.5f) * _workspace.Zoom - visibleRect.GetCenter();
        _pendingPlacementEventId = null;
    }

    /// <summary>
    /// Falls back from Size to the combined minimum size, then to a scaled 180 by 80, checking each
    /// axis on its own.
    /// </summary>
    private static Vector2 GraphElementSize(GraphElement element)
    {
        var size = element.Size;
        if (size.X <= 1f || size.Y <= 1f)
        {
            size = element.GetCombinedMinimumSize();
        }
        return new Vector2(
            size.X > 1f ? size.X : AppTheme.S(180f),
            size.Y > 1f ? size.Y : AppTheme.S(80f));
    }

    private void OpenBlockPalette(InsertionSlot slot)
    {
        OpenMobilePane(true, slot);
    }

    /// <summary>
    /// library true builds the block list, where a null slot inserts after the selection. false
    /// builds undo and redo buttons above a detached inspector.
    /// </summary>
    private void OpenMobilePane(bool library, InsertionSlot slot = null)
    {
        var modal = UiModal.Open(_host, library ? Loc.T("BLOCKS") : Loc.T("INSPECTOR"), 480f);
        var help = UiKit.BodyLabel(library
            ? slot != null ? Loc.T("Choose a block below. It is placed where you tapped.") : Loc.T("Choose a block below. It is inserted after the selected block.")
            : Loc.T("Edit the selected item below."), 11, AppTheme.TextSecondary);
        modal.Content.AddChild(help);
        // The picker carries the modal and the slot to every entry and to the inspector release.
        var picker = new BlockPicker { scene = this, slot = slot, modal = modal };
        if (library)
        {
            // A category header is added each time the category changes, so entries have to come
            // grouped by category or headers repeat.
            string currentCategory = null;
            foreach (var entry in MobileEntries())
            {
                var category = MobileCategory(entry);
                if (!string.Equals(category, currentCategory, StringComparison.Ordinal))
                {
                    modal.Content.AddChild(UiKit.SectionLabel(category));
                    currentCategory = category;
                }
                var capturedEntry = entry;
                // A null slot means the block goes after the selected block, matching the help
                // text above. A press that ends a touch description is swallowed once.
                var pick = new BlockPickerEntry { captured = capturedEntry, picker = picker };
                var button = UiKit.ActionRow(LucideIcons.Plus, capturedEntry.Label, pick.Pick);
                button.TooltipText = capturedEntry.Description;
                AttachTouchDescription(button, capturedEntry.Label, capturedEntry.Description, pick.SuppressNextPress);
                modal.Content.AddChild(button);
            }
            return;
        }
        // Inspector pane: undo and redo sit in a row that shares the width equally.
        var history = new HBoxContainer();
        history.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var undoButton = UiKit.OutlinedButton(Loc.T("UNDO"), Undo, LucideIcons.Undo, false, false, false, false);
        var redoButton = UiKit.OutlinedButton(Loc.T("REDO"), Redo, LucideIcons.Redo, false, false, false, false);
        undoButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        redoButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        history.AddChild(undoButton);
        history.AddChild(redoButton);
        modal.Content.AddChild(history);
        var inspectorHost = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        inspectorHost.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        modal.Content.AddChild(inspectorHost);
        // The detached references are stored before UpdateHistoryButtons runs, so the history
        // buttons in this modal get their enabled state.
        _detachedInspector = inspectorHost;
        _detachedUndo = undoButton;
        _detachedRedo = redoButton;
        // Another inspector modal may have been opened since. The release clears the references
        // only if they still belong to this one.
        modal.Closed += new DetachedInspectorRelease { host = inspectorHost, picker = picker }.Release;
        // The inspector is built straight into the modal's container rather than the docked panel.
        BuildInspectorInto(inspectorHost);
        UpdateHistoryButtons();
        modal.AddAction(Loc.T("CLOSE"), modal.Close, true, false);
    }
}
