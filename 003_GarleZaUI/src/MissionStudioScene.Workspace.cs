/*
 * Supplies the mission studio's workspace behavior: localized help text for blocks and guidance
 * tasks, a touch long-press that shows that text in a floating card, placement of new blocks in
 * the draft program, and the rebuilding of the graph canvas from the event list. AddBlock and
 * DeleteEvent call PushUndo before they change the draft and end with RebuildAll, while
 * RebuildWorkspace maps each event id to one GraphElement whose card contents are regenerated on
 * every pass. Timers for the long-press and the description card compare a captured counter (the
 * gesture number or _libraryDescriptionToken) with the current one, so a timer left over from an
 * older gesture or card does nothing.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Scripting;
namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Chooses help text first by block kind and, only for Action blocks, by action kind, so the
    /// action argument is ignored for every other kind. An action without its own entry gets
    /// PartCommandDescription when IsPartCommand(action, "part") or IsLatchedAxis matches, and the
    /// generic action text otherwise.
    /// </summary>
    private static string BlockDescription(ProgramBlockKind kind, ActionKind action) => kind switch
    {
        ProgramBlockKind.Action => action switch
        {
            ActionKind.SetThrottle => Loc.T("Sets throttle from 0 to 1, where 1 is 100%. The value can be a literal or expression."),
            ActionKind.EngineOn => Loc.T("Starts the rocket’s enabled engines."),
            ActionKind.EngineOff => Loc.T("Shuts down the rocket’s engines until an Engine on block or the player starts them again."),
            ActionKind.SasOff => Loc.T("Turns SAS off so nothing holds the rocket’s direction."),
            ActionKind.SetNavTarget => Loc.T("Sets the navigation target to a planet or moon, or clears it. Target SAS modes, the map and guidance use it."),
            ActionKind.StageRow => Loc.T("Fires the displayed staging row (1 is the first row). Later blocks wait until the command is consumed."),
            ActionKind.HoldPitchFromPrograde => Loc.T("Holds a clockwise offset from the current prograde direction. Guidance has priority; release pitch to stop holding."),
            ActionKind.StageNext => Loc.T("Activates the next stage in the rocket’s staging sequence."),
            ActionKind.SetSasMode => Loc.T("Changes the rocket’s SAS stabilization mode."),
            ActionKind.SetSasAscentAltitude => Loc.T("Sets the orbit height the Ascent SAS mode climbs to, in meters above the body’s reference surface, like the ascent altitude box in the SAS menu. 0 restores the automatic height. A height inside the air or below the highest terrain is raised to the lowest safe one."),
            ActionKind.PlaySound => Loc.T("Plays one of the game’s sounds, such as a beep or a countdown, and carries on at once. Only you hear it, and only while this rocket is the one you are flying."),
            ActionKind.RcsOn => Loc.T("Turns the rocket’s RCS on. Does nothing if it is already on."),
            ActionKind.RcsOff => Loc.T("Turns the rocket’s RCS off. Does nothing if it is already off."),
            ActionKind.HoldPitch => Loc.T("Steers toward a pitch angle and keeps holding it until released or guidance takes control."),
            ActionKind.ReleasePitch => Loc.T("Stops the current scripted pitch hold."),
            ActionKind.ArmProgramHandoff => Loc.T("Arms a part role so a separated stage receives and starts this program."),
            ActionKind.CancelProgramHandoff => Loc.T("Cancels a previously armed program handoff for a part role."),
            ActionKind.DeployParachutes => Loc.T("Advances the rocket’s parachutes to their next deployment state."),
            ActionKind.DeployParachutesReefed => Loc.T("Extracts stowed parachutes to the reefed stage within their deployment limits. Already open canopies stay open; each part's Auto full deploy setting still applies."),
            ActionKind.DeployParachutesFull => Loc.T("Requests full deployment, extracting stowed parachutes first. If the full-opening limits refuse it, the canopy stays reefed. Never cuts an open canopy."),
            ActionKind.CutParachutes => Loc.T("Cuts every open parachute on the rocket, or only the chosen part’s when one is picked. Stowed parachutes stay packed."),
            ActionKind.PlayerControlOff => Loc.T("Locks the pilot's controls so only the program flies. Control comes back with a Player control on block, when the program ends, or with TAKE OVER or PAUSE on the automation panel."),
            ActionKind.PlayerControlOn => Loc.T("Gives the controls back to the pilot after a Player control off block, or in a program that locks them from the start."),
            ActionKind.SetTargetVessel => Loc.T("Targets another rocket: the nearest one, one with a given name, or the one whose message started this event. A rocket flying inside an atmosphere counts too: the target readings and SAS Target follow it, but no route is planned to it. When none fits, the target is cleared and Has target reads false. A program on a rocket you are not flying keeps a target of its own, and switching to that rocket makes its target yours."),
            ActionKind.SetWarpIndex => Loc.T("Sets the time-warp level: 0 is 1×, 3 is 10×, higher levels go up to the fastest warp, and -1 to -4 are slow motion down to pause. Only the rocket you are flying changes warp, and engines, atmosphere and the ground still cap it as they do for you. While a Wait until or When condition is waiting on a flight reading, warp stays at 10× or below so the moment is not skipped, unless it compares an altitude with a number the rocket cannot reach while it coasts."),
            ActionKind.StopTransmitting => Loc.T("Clears this rocket's beacon, the point its last Broadcast or target message left behind, so other programs stop reading it. The next one it sends leaves a new beacon."),
            _ when IsPartCommand(action, "part") || ProgramActionTypes.IsLatchedAxis(action) => PartCommandDescription(action),
            _ => Loc.T("Performs this flight-control action, then continues to the next block."),
        },
        ProgramBlockKind.WaitSeconds => Loc.T("Pauses this event stack for a duration in seconds without stopping other events."),
        ProgramBlockKind.WaitUntil => Loc.T("Pauses this event stack until its condition becomes true. While it waits on a flight reading, time warp stays at 10× or below, unless it compares an altitude with a number the rocket cannot reach while it coasts."),
        ProgramBlockKind.If => Loc.T("Runs one branch when a condition is true and the other branch when it is false."),
        ProgramBlockKind.Disabled => Loc.T("Holds blocks without running them, so you can switch part of a program off while testing and back on later without deleting anything."),
        ProgramBlockKind.Repeat => Loc.T("Runs the blocks inside a fixed number of times."),
        ProgramBlockKind.While => Loc.T("Keeps running the blocks inside while its condition remains true."),
        ProgramBlockKind.Verbose => Loc.T("Runs the blocks inside normally. While this condition is true, their executed steps and values appear in the flight trace. Use an adjustable switch parameter to turn it on or off during flight."),
        ProgramBlockKind.BreakLoop => Loc.T("Leaves the innermost Repeat or While at once and carries on with the block after it. Needs a Repeat or While around it."),
        ProgramBlockKind.ContinueLoop => Loc.T("Skips the rest of this pass of the innermost Repeat or While and starts its next pass. A While checks its condition again first. Needs a Repeat or While around it."),
        ProgramBlockKind.Return => Loc.T("Ends this operation at once and goes back to the block after the Call. With a value, a Call that stores the result receives it. Only available while editing an operation."),
        ProgramBlockKind.SendMessage => Loc.T("Sends a named message with data to another event on this rocket."),
        ProgramBlockKind.BroadcastMessage => Loc.T("Broadcasts a named message with data to every programmed rocket. It also leaves this rocket's beacon where it was sent, which other programs read with Target transmits."),
        ProgramBlockKind.SendTargetMessage => Loc.T("Sends a named message with data to the vessel selected as the navigation target. It also leaves this rocket's beacon where it was sent, which other programs read with Target transmits."),
        ProgramBlockKind.SetVariable => Loc.T("Stores a value in a program variable for later conditions and expressions."),
        ProgramBlockKind.Log => Loc.T("Writes text and an optional value to the program’s live flight log. It can also pop up on screen as a notice."),
        ProgramBlockKind.ShowValue => Loc.T("Shows a named value in the flight's AUTOMATION window. It shows the value it had when this block ran, so put it in a loop to keep it updating. A block with the same name replaces that row."),
        ProgramBlockKind.ShowGauge => Loc.T("Shows a named value as a bar against a maximum in the flight's AUTOMATION window, for fuel left or progress to a target. It shows the values they had when this block ran, so put it in a loop to keep it updating."),
        ProgramBlockKind.ClearDisplays => Loc.T("Removes every value and gauge this program shows in the flight's AUTOMATION window."),
        ProgramBlockKind.SetButtonColor => Loc.T("Changes the color of one of the program’s flight buttons while it runs. Use it for toggles, or to gray a button out."),
        ProgramBlockKind.SetButtonText => Loc.T("Changes the label of one of the program’s flight buttons while it runs, for example ON and OFF, or leaves it blank."),
        ProgramBlockKind.AskPlayer => Loc.T("Opens the input menu of a parameter or variable and holds this event until the player answers. Canceling keeps the value it had. It can pause the game while the menu is open (single player only)."),
        ProgramBlockKind.EndSuccess => Loc.T("Stops the whole program, every event included, and marks it as successfully completed."),
        ProgramBlockKind.EndFailure => Loc.T("Stops the whole program, every event included, and marks it as failed with a message."),
        ProgramBlockKind.StopEvent => Loc.T("Ends only this event stack. Other events keep running, and this event can start again when it next triggers."),
        ProgramBlockKind.Comment => Loc.T("A note for anyone reading the program. It never runs and never writes to the log."),
        _ => Loc.T("Adds this block to the current event stack."),
    };

    /// <summary>
    /// Returns help text for a guidance task kind, and a generic "runs and continues" text for any
    /// kind not listed.
    /// </summary>
    private static string GuidanceDescription(GuidanceTaskKind kind) => kind switch
    {
        GuidanceTaskKind.AscentProfile => Loc.T("Flies a gravity turn in either direction, with optional staging and circularization. Target altitude is measured above sea level; turn shape controls how early the rocket tilts."),
        GuidanceTaskKind.Circularize => Loc.T("Coasts to the chosen apoapsis or periapsis, then burns until the orbit is round at that height."),
        GuidanceTaskKind.ExecuteBurn => Loc.T("Raises or lowers an apsis to the chosen altitude above sea level, burning at the opposite apsis, or burns a fixed delta-v prograde, retrograde or radially right away."),
        GuidanceTaskKind.PoweredLanding => Loc.T("Slows the descent toward the ground, with an optional site, touchdown speed and automatic landing legs. Site guidance works on the current body."),
        GuidanceTaskKind.AutoVoyage => Loc.T("Flies to a body or meets the craft chosen by Set target. A body voyage from orbit around a planet to one of its moons (Earth orbit to the Moon) lands there. A voyage to another planet, or to one of its moons, lands only on an airless body the craft has the thrust for; at a body with air, or one too heavy for the craft, it ends in a safe orbit so a Circularize or Powered landing block can follow. A craft voyage stops nearby with matched velocity, or lands beside a surface craft; it does not dock. It keeps flying while you fly another rocket, and drops the time warp when a burn starts, so a high warp can make that burn start late."),
        _ => Loc.T("Runs this guidance task and continues when it completes."),
    };

    /// <summary>
    /// Turns a 0.45 second press on the control into a long-press that calls onLongPress and then
    /// shows the title and description card at the control's center. A release, or a drag of at
    /// least 10 scaled units, before the timer fires cancels it.
    /// </summary>
    private void AttachTouchDescription(Control control, string title, string description, Action onLongPress)
    {
        // These locals are captured by the handler and its timers, so each attached control keeps
        // its own press state.
        bool tracking = false;
        Vector2 start = Vector2.Zero;
        ulong gesture = 0;
        control.GuiInput += inputEvent =>
        {
            switch (inputEvent)
            {
                // A press records where it started and gets a new gesture number that the timer
                // below captures.
                case InputEventScreenTouch { Pressed: true } touch:
                    tracking = true;
                    start = touch.Position;
                    ulong currentGesture = ++gesture;
                    // The processAlways argument of true keeps this timer running while the scene
                    // tree is paused.
                    _host.GetTree().CreateTimer(0.45, true, false, false).Timeout += () =>
                    {
                        // The timer acts only for the gesture that started it. For example, a
                        // press (gesture 1), a release (2) and a second press (3) inside 0.45
                        // seconds leave the first timer seeing 3 instead of 1, so it returns.
                        if(!tracking || gesture != currentGesture || !GodotObject.IsInstanceValid(control)) return;
                        // Tracking is cleared before the callbacks, so the later release or drag
                        // has no pending gesture left to cancel.
                        tracking = false;
                        onLongPress();
                        ShowLibraryDescription(title, description, control.GetGlobalRect().GetCenter());
                    };
                    break;
                // A release cancels any pending timer by moving the gesture number past the one it
                // captured.
                case InputEventScreenTouch { Pressed: false }:
                    tracking = false;
                    ++gesture;
                    break;
                // Movement shorter than the threshold leaves the press alive, so a slightly shaky
                // finger still counts as a long-press.
                case InputEventScreenDrag drag when drag.Position.DistanceTo(start) >= AppTheme.S(10f):
                    tracking = false;
                    ++gesture;
                    break;
            }
        };
    }

    /// <summary>
    /// Shows one floating description card near a global point and replaces any card already shown.
    /// The card removes itself after 3.2 seconds unless a newer card has taken its place.
    /// </summary>
    private void ShowLibraryDescription(string title, string description, Vector2 globalPosition)
    {
        // Only one card exists at a time, so the previous one is freed first.
        _libraryDescription?.QueueFree();
        // The token marks this card as the newest, so the dismiss timer of an older card can tell
        // that it has been replaced.
        ulong token = ++_libraryDescriptionToken;
        PanelContainer card = UiKit.Card(14, 12);
        // The card ignores the mouse so it never blocks touches on the workspace, and the high
        // ZIndex draws it above the canvas.
        card.MouseFilter = Control.MouseFilterEnum.Ignore;
        card.ZIndex = 500;
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        content.AddChild(UiKit.MonoLabel(title.ToUpperInvariant(), 11, AppTheme.TextPrimary));
        Label text = UiKit.BodyLabel(description, 12, AppTheme.TextPrimary);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.CustomMinimumSize = AppTheme.Size(260f, 0f);
        content.AddChild(text);
        card.AddChild(content);
        _host.AddChild(card);
        _libraryDescription = card;
        // Positioning waits for a deferred call, and it checks again that the card still exists
        // because a newer call may have freed it in the meantime.
        Godot.Callable.From(() =>
        {
            if(!GodotObject.IsInstanceValid(card)) return;
            Vector2 size = card.GetCombinedMinimumSize();
            // The inverse of the host's canvas transform turns the global touch point into the
            // host's local coordinates.
            Vector2 local = _host.GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
            Vector2 viewport = _host.GetViewportRect().Size;
            // The card sits 12 units right of and below the point and is clamped to stay 8 units
            // inside the viewport edges. If S returned its input, a viewport 800 wide, a card 300
            // wide and a point at x 700 would give a requested 712, clamped to 492. Math.Max keeps
            // the upper bound at least 8, so a card wider than the viewport pins to the left edge.
            card.Position = new Vector2(
                Mathf.Clamp(local.X + AppTheme.S(12f), AppTheme.S(8f), Math.Max(AppTheme.S(8f), viewport.X - size.X - AppTheme.S(8f))),
                Mathf.Clamp(local.Y + AppTheme.S(12f), AppTheme.S(8f), Math.Max(AppTheme.S(8f), viewport.Y - size.Y - AppTheme.S(8f))));
        }).CallDeferred();
        // Dismissal also runs while the tree is paused and does nothing once a newer card has
        // advanced the token.
        _host.GetTree().CreateTimer(3.2, true, false, false).Timeout += () =>
        {
            if(_libraryDescriptionToken != token || !GodotObject.IsInstanceValid(card)) return;
            card.QueueFree();
            // The field is cleared only while it still refers to this card, so a newer card stays
            // tracked.
            if(ReferenceEquals(_libraryDescription, card)) _libraryDescription = null;
        };
    }

    /// <summary>
    /// Inserts a new block and selects only that block. A slot that is still live gets the block at
    /// its index; otherwise the block goes into the selected event, or the first canvas event, and
    /// nothing happens when there are no events.
    /// </summary>
    private void AddBlock(DraftBlock block, InsertionSlot? slot = null)
    {
        if(slot is not null && SlotIsLive(slot))
        {
            PushUndo();
            InitializeAddedBlock(block);
            // The clamp keeps a slot index valid after its list has shrunk since the slot was
            // built.
            slot.Target.Insert(Math.Clamp(slot.Index, 0, slot.Target.Count), block);
            _selectedEvent = slot.Event;
            _selectedBlock = block;
            _selectedBlockIds.Clear();
            _selectedBlockIds.Add(block.Id);
            RebuildAll();
            return;
        }
        // Without a usable slot, the target is the selected event, or else the first canvas event.
        DraftEvent? evt = _selectedEvent ?? (CanvasEvents.Count > 0 ? CanvasEvents[0] : null);
        if (evt is null) return;
        PushUndo();
        InitializeAddedBlock(block);
        // When the selected block can hold blocks, the new block is appended to the end of its
        // body. When the selected block is found in the event, the new block goes right after it.
        // In any other case it goes at the end of the event.
        if(_selectedBlock is not null && ProgramBlock.HoldsBlocks(_selectedBlock.Kind))
            _selectedBlock.Body.Add(block);
        else if(_selectedBlock is not null && FindContainer(evt.Blocks, _selectedBlock, out List<DraftBlock>? container, out int index))
            container.Insert(index + 1, block);
        else
        {
            // Blocks that end a stack or a loop stay last, so the new block is placed before any
            // trailing run of them. For example, [SetThrottle, WaitSeconds, EndSuccess] yields
            // index 2, and [A, BreakLoop, Return] yields index 1.
            int insert = evt.Blocks.Count;
            while(insert > 0 && evt.Blocks[insert - 1].Kind is ProgramBlockKind.EndSuccess or ProgramBlockKind.EndFailure
                or ProgramBlockKind.StopEvent or ProgramBlockKind.Return or ProgramBlockKind.BreakLoop or ProgramBlockKind.ContinueLoop)
                insert--;
            evt.Blocks.Insert(insert, block);
        }
        // Both branches finish by selecting the new block and its event, so the next add goes
        // after this block or, for a container block, into its body.
        _selectedEvent = evt;
        _selectedBlock = block;
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        RebuildAll();
    }

    /// <summary>
    /// Reports whether a slot still refers to the current draft. Its event must be in CanvasEvents
    /// by reference, and its target list must be that event's top-level list or one that
    /// ContainsList finds within one of the top-level blocks.
    /// </summary>
    private bool SlotIsLive(InsertionSlot slot)
    {
        bool present = false;
        // Membership is checked by reference, so an equal but different event object does not
        // count.
        for(int i = 0; i < CanvasEvents.Count; i++) present |= ReferenceEquals(CanvasEvents[i], slot.Event);
        if(!present) return false;
        if(ReferenceEquals(slot.Event.Blocks, slot.Target)) return true;
        for(int i = 0; i < slot.Event.Blocks.Count; i++)
            if(ContainsList(slot.Event.Blocks[i], slot.Target)) return true;
        return false;
    }

    /// <summary>
    /// Rebuilds the canvas from CanvasEvents. Each event's GraphElement is reused when possible and
    /// given a freshly built card, and elements of events that are gone are removed and freed.
    /// </summary>
    private void RebuildWorkspace()
    {
        // The drop, surface and reporter bindings are cleared because the controls they refer to
        // are freed below.
        _workspaceRefreshPending = false;
        ClearMagneticDrop();
        _dropBindings.Clear();
        _blockSurfaces.Clear();
        _reporterBindings.Clear();
        // The empty-program placeholder shows only when there are no events.
        _emptyProgramState!.Visible = CanvasEvents.Count == 0;
        // This map replaces _eventElements at the end, so elements of events no longer present
        // drop out of the cache.
        var nextElements = new Dictionary<string, GraphElement>(StringComparer.Ordinal);
        var current = new HashSet<GraphElement>();
        for(int e = 0; e < CanvasEvents.Count; e++)
        {
            DraftEvent evt = CanvasEvents[e];
            // A new element is made when none is cached, when the cached one has been freed, or
            // when it was already used this pass, which gives events with duplicate ids separate
            // elements.
            if(!_eventElements.TryGetValue(evt.Id, out GraphElement? element) || !GodotObject.IsInstanceValid(element) || current.Contains(element))
            {
                element = NewEventElement(evt);
                element.AddChild(BuildEventCard(evt, element));
                _workspace!.AddChild(element);
            }
            else
            {
                // A reused element takes its position from the event again, loses its old card,
                // and gets a new one. ResetSize lets it shrink to fit the new content.
                element.PositionOffset = new Vector2(evt.CanvasX, evt.CanvasY);
                // Children are detached before QueueFree so the old card leaves the tree at once
                // and does not sit beside the new one until the end of the frame.
                foreach(Node child in element.GetChildren()) { element.RemoveChild(child); child.QueueFree(); }
                element.AddChild(BuildEventCard(evt, element));
                element.ResetSize();
            }
            nextElements[evt.Id] = element;
            current.Add(element);
        }
        // Any GraphElement not claimed in this pass, including one for a deleted event, is
        // detached and freed.
        foreach(Node existing in _workspace!.GetChildren())
            if(existing is GraphElement graph && !current.Contains(graph)) { _workspace.RemoveChild(graph); graph.QueueFree(); }
        _eventElements = nextElements;
        // Fitting is deferred so the elements are measured after the new cards have been added.
        Godot.Callable.From(FitEventElements).CallDeferred();
        RefreshExpressionBar();
    }

    /// <summary>
    /// Resets the size of each live event element whose size differs from its combined minimum, so
    /// cards shrink or grow to fit their content.
    /// </summary>
    private void FitEventElements()
    {
        foreach(GraphElement element in _eventElements.Values)
            if(GodotObject.IsInstanceValid(element) && element.Size != element.GetCombinedMinimumSize())
                element.ResetSize();
    }

    /// <summary>
    /// Creates the canvas node for an event at its saved coordinates. The GraphElement's own
    /// dragging, selection and resizing are switched off because the card's drag handle moves it.
    /// </summary>
    private static GraphElement NewEventElement(DraftEvent evt)
    {
        var element = new GraphElement();
        element.Name = "Event_" + evt.Id;
        element.PositionOffset = new Vector2(evt.CanvasX, evt.CanvasY);
        element.Draggable = false;
        element.Selectable = false;
        element.Resizable = false;
        element.CustomMinimumSize = AppTheme.Size(0, 0);
        return element;
    }

    /// <summary>
    /// Builds an event's card: a colored hat holding a drag-handle title and a collapse button,
    /// followed, unless the event is collapsed, by its blocks with an insertion slot around each
    /// block.
    /// </summary>
    private MarginContainer BuildEventCard(DraftEvent evt, GraphElement element)
    {
        var outer = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        // The left and top inset is half the workspace snapping distance, rounded; a distance of
        // 20 gives 10.
        int inset = Mathf.RoundToInt(_workspace!.SnappingDistance * .5f);
        outer.AddThemeConstantOverride("margin_left", inset);
        outer.AddThemeConstantOverride("margin_top", inset);
        outer.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        outer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        var card = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        card.AddThemeConstantOverride("separation", StackSeparation);
        var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, CustomMinimumSize = new Vector2(0f, RowContentHeight) };
        header.Alignment = BoxContainer.AlignmentMode.Center;
        // The handle moves the element, writes the new position back into the event's canvas
        // coordinates, pushes undo when a move starts, and on a click selects the event and clears
        // the block selection.
        var title = new ProgramEventDragHandle
        {
            Name = "EventDrag_" + evt.Id,
            Text = EventTitle(evt),
            Target = element,
            Zoom = () => _workspace!.Zoom,
            PositionChanged = position => { evt.CanvasX = position.X; evt.CanvasY = position.Y; },
            MovementStarted = PushUndo,
            Clicked = () => { _selectedBlockIds.Clear(); _selectedEvent = evt; _selectedBlock = null; RebuildAll(); },
            TooltipText = Loc.T("Drag to arrange this event"),
            MouseDefaultCursorShape = Control.CursorShape.Move,
            Alignment = HorizontalAlignment.Left,
        };
        UiKit.ApplyTextButton(title);
        BindInk(title, ProgramBlockPalette.TextOn(EventColor(evt.Kind)));
        title.Flat = true;
        title.AutowrapMode = TextServer.AutowrapMode.Off;
        title.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        ApplyPaddingFreeButtonStates(title);
        title.CustomMinimumSize = new Vector2(AppTheme.S(146f), RowContentHeight);
        header.AddChild(title);
        // Collapsing only rebuilds the workspace and pushes no undo entry.
        Button collapse = MiniButton(evt.Collapsed ? LucideIcons.ChevronRight : LucideIcons.ChevronDown,
            () => { evt.Collapsed = !evt.Collapsed; RebuildWorkspace(); }, ProgramBlockPalette.TextOn(EventColor(evt.Kind)));
        collapse.CustomMinimumSize = new Vector2(RowContentHeight, RowContentHeight);
        BindInk(collapse, ProgramBlockPalette.TextOn(EventColor(evt.Kind)));
        // The count in the tooltip covers top-level blocks only.
        collapse.TooltipText = evt.Collapsed ? Loc.F("Expand event · {0} blocks", evt.Blocks.Count) : Loc.T("Collapse event");
        header.AddChild(collapse);
        var eventHat = new ProgramBlockSurface
        {
            Shape = ProgramBlockShape.EventHat,
            Tint = EventColor(evt.Kind),
            Selected = ReferenceEquals(evt, _selectedEvent),
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            RoundBottom = evt.Collapsed,
            MouseDefaultCursorShape = Control.CursorShape.Move,
        };
        // Pointer input on the hat is forwarded to the title handle, so dragging anywhere on the
        // hat moves the event.
        eventHat.GuiInput += inputEvent => title.ForwardPointer(eventHat, inputEvent);
        AddProgramBlockMargins(eventHat, 10, 0);
        AddRowPadding(eventHat);
        eventHat.AddChild(header);
        card.AddChild(eventHat);
        if(evt.Collapsed)
        {
            outer.AddChild(card);
            return outer;
        }
        // Slot i comes before block i, and one final slot at index Count follows the last block.
        // That final slot is the only one flagged, and only when the event has no blocks.
        for(int i = 0; i < evt.Blocks.Count; i++)
        {
            card.AddChild(BuildInsertionSlot(evt, evt.Blocks, i, false, eventHat.Tint));
            card.AddChild(BuildBlockCard(evt, evt.Blocks, i, 0));
        }
        card.AddChild(BuildInsertionSlot(evt, evt.Blocks, evt.Blocks.Count, evt.Blocks.Count == 0, eventHat.Tint));
        outer.AddChild(card);
        return outer;
    }

    /// <summary>
    /// Deletes an event only when the index is in range and _events holds that same object there. A
    /// mismatch returns without changing the draft or pushing undo.
    /// </summary>
    private void DeleteEvent(DraftEvent evt, int eventIndex)
    {
        if(eventIndex < 0 || eventIndex >= _events.Count || !ReferenceEquals(_events[eventIndex], evt)) return;
        PushUndo();
        _events.RemoveAt(eventIndex);
        _selectedBlockIds.Clear();
        _selectedEvent = null;
        _selectedBlock = null;
        RebuildAll();
    }
}
