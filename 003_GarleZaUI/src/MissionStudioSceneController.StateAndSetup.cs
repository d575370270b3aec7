/*
 * Holds the mission studio editor's state and its setup, input and conversion paths. Ready pulls a
 * draft out of the builder and mission handoffs, records its signature, binds scene nodes, wires
 * buttons, lays out and rebuilds. RebuildTray groups the mobile block tray into category tabs,
 * with the expression library tab always last. ConvertParameter and ConvertVariable move a value
 * between the launch parameters and the variables. ConvertValueReferences then rewrites every read
 * of it across variables, events and every operation ConversionOperations reaches. UnhandledInput
 * and Process route keys and keep the zoom readout current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Builds a key that equals another only when the template labels and built expression fields,
    /// the variable types and the parameter names and types all match in the same order. Each
    /// template's builder is called once here. Variable names are not part of the key.
    /// </summary>
    private string TemplateKey(List<(string, Func<ProgramExpression>)> templates)
    {
        // The three sections are laid end to end. With 3 templates, 2 variables and 1 parameter,
        // the array holds 6 lines and the parameter lands at index 3 + 2 = 5.
        var lines = new string[templates.Count + _variables.Count + _parameters.Count];
        for (var index = 0; index < templates.Count; index++)
        {
            var (label, build) = templates[index];
            var expression = build();
            lines[index] = $"{label}|{expression.Kind}|{expression.Sensor}|{expression.Name}|{expression.Type}";
        }
        for (var index = 0; index < _variables.Count; index++)
        {
            lines[templates.Count + index] = _variables[index].Type.ToString();
        }
        var parameterStart = templates.Count + _variables.Count;
        for (var index = 0; index < _parameters.Count; index++)
        {
            lines[parameterStart + index] = _parameters[index].Name + " " + _parameters[index].Type.ToString();
        }
        return string.Join('\n', lines);
    }

    private void RebuildTray()
    {
        // A hidden tray is not rebuilt at all, so none of the tray state below changes while it is
        // closed.
        if (!_trayPanel!.Visible)
        {
            return;
        }
        _trayOperationCount = _operations.Count;
        var entries = MobileEntries();
        // Categories keep the order in which entries first show them, so the tabs follow the entry
        // order.
        var categories = new List<string>();
        foreach (var entry in entries)
        {
            var category = MobileCategory(entry);
            if (!categories.Contains(category))
            {
                categories.Add(category);
            }
        }
        // The library tab is added after the loop, so the list is never empty and
        // categories[selected] below cannot fail.
        categories.Add(Loc.T(ExpressionLibraryCategory));
        // A category that no longer exists gives IndexOf -1, which Max turns into 0. For example,
        // the initial "FLIGHT" with no flight entries falls back to the first tab.
        var selected = Math.Max(0, categories.IndexOf(_trayCategory));
        _trayCategory = categories[selected];
        // The old row's scroll offset is read only when its scrollbar reports a positive page, so
        // a zero page never overwrites the remembered offset.
        if (_trayTabs is not null && GodotObject.IsInstanceValid(_trayTabs) && _trayTabs.GetHScrollBar().Page > 0d)
        {
            _trayTabsScroll = _trayTabs.ScrollHorizontal;
        }
        Clear(_trayCategories);
        var labels = categories.ToArray();
        // The handler indexes the labels array captured for this build, then rebuilds the whole
        // tray, which replaces this row.
        _trayTabs = UiKit.TabRow(labels, selected, index =>
        {
            UiAudio.Instance?.PlayClick();
            _trayCategory = labels[index];
            RebuildTray();
        }, false, false, false, _trayTabsScroll);
        _trayCategories!.AddChild(_trayTabs);
        Clear(_trayBlocks);
        // The library tab shows value chips built from the expression templates and stores their
        // key. Every other tab shows only the entries of the selected category.
        if (_trayCategory == Loc.T(ExpressionLibraryCategory))
        {
            var templates = ExpressionTemplates();
            _trayTemplateKey = TemplateKey(templates);
            foreach (var (label, build) in templates)
            {
                var chip = PaletteValueChip(label, build, Loc.T(PaletteValueTooltip), true);
                chip.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                chip.CustomMinimumSize = AppTheme.Size(0f, LibraryBlockHeight);
                _trayBlocks!.AddChild(chip);
            }
            return;
        }
        for (var index = 0; index < entries.Length; index++)
        {
            if (MobileCategory(entries[index]) != _trayCategory)
            {
                continue;
            }
            var block = BuildLibraryBlock(entries[index], true);
            block.CustomMinimumSize = AppTheme.Size(0f, LibraryBlockHeight);
            _trayBlocks!.AddChild(block);
        }
    }

    /// <summary>
    /// Yields every stored operation, and also the operation being edited when it is not in the
    /// list yet, so conversions rewrite it too. Only the operations' contents are changed by
    /// callers, not the list, so enumerating lazily is fine.
    /// </summary>
    private IEnumerable<DraftOperation> ConversionOperations()
    {
        foreach (var operation in _operations)
        {
            yield return operation;
        }
        if (_editingOperation is not null && !_operations.Contains(_editingOperation))
        {
            yield return _editingOperation;
        }
    }

    private void ConvertParameter(int index, ProgramParameter replacement)
    {
        // Both checks throw before anything is changed, so a refused conversion leaves parameters,
        // variables and references as they were.
        if (_variables.Count >= 256)
        {
            throw new ArgumentException(Loc.F("A program can have at most {0} variables.", 256));
        }
        if (_variables.Exists(v => v.Name == replacement.Name))
        {
            throw new ArgumentException(Loc.F("A variable named “{0}” already exists.", replacement.Name));
        }
        // The original is read before RemoveAt, because its old name is needed to rewrite the
        // references afterwards.
        var original = _parameters[index];
        var variable = ProgramValueConversion.ToVariable(replacement, NextId("expression"));
        _parameters.RemoveAt(index);
        // The new variable goes to the front of the variable list.
        _variables.Insert(0, variable);
        ConvertValueReferences(original.Name, replacement.Name, false);
    }

    /// <summary>
    /// The reverse of ConvertParameter: the variable becomes a launch parameter with the same
    /// value. A block that writes the variable (a set block, a loop counter, a stored result)
    /// needs it to stay a variable, so the conversion is refused then.
    /// </summary>
    private void ConvertVariable(int index, ProgramVariable replacement)
    {
        // The context carries the original and the replacement into the predicate delegates used
        // for the name check and the writer count below.
        var context = new VariableRepairCandidateContext { replacement = replacement, original = _variables[index] };
        if (_parameters.Count >= FlightProgram.MaxParameters)
        {
            throw new ArgumentException(Loc.F("A program can have at most {0} parameters.", FlightProgram.MaxParameters));
        }
        if (_parameters.Exists(context.ProducesReplacementVariable))
        {
            throw new ArgumentException(Loc.F("A parameter named “{0}” already exists.", replacement.Name));
        }
        // Writers are counted across the event stacks and every operation ConversionOperations
        // yields. Any count above zero refuses the conversion before the variable list is touched.
        var writers = 0;
        foreach (var evt in _events) VisitBlocks(evt.Blocks, block => writers += context.AffectsChangedBlock(block) ? 1 : 0);
        foreach (var operation in ConversionOperations()) VisitBlocks(operation.Blocks, block => writers += context.AffectsChangedBlock(block) ? 1 : 0);
        if (writers > 0)
        {
            throw new ArgumentException(Loc.F("“{0}” is written by a block. Set/change blocks, loop counters and stored results need a variable.", context.original.Name));
        }
        var parameter = ProgramValueConversion.ToParameter(replacement);
        _variables.RemoveAt(index);
        // The new parameter goes to the front of the parameter list, as ConvertParameter does for
        // variables.
        _parameters.Insert(0, parameter);
        ConvertValueReferences(context.original.Name, replacement.Name, true);
    }

    /// <summary>
    /// Every read of oldName of the converted kind becomes a read of newName of the other kind: in
    /// the variables' initial values, the events' conditions and blocks, and the locals and blocks
    /// of the operations a conversion reaches.
    /// </summary>
    private void ConvertValueReferences(string oldName, string newName, bool toParameter)
    {
        // The context rewrites in place where it can. Event conditions are reassigned because
        // Rewrite returns a new value for them.
        var context = new VariableRenderContext { oldName = oldName, newName = newName, toParameter = toParameter };
        context.Rewrite(_variables);
        foreach (var evt in _events)
        {
            evt.OriginalCondition = context.Rewrite(evt.OriginalCondition);
            context.Visit(evt.Blocks);
        }
        foreach (var operation in ConversionOperations())
        {
            context.Rewrite(operation.Locals);
            context.Visit(operation.Blocks);
        }
    }

    private int[] _expressionPath = [];
    private readonly List<ReporterBinding> _reporterBindings = [];
    /// The formula as last written into the field. A write moves the caret to the end, so the
    /// boxes are rewritten only when the formula itself changed — to surface an edit the player
    /// cannot have made directly through the box.
    private string _formulaShown = string.Empty;
    private GridBlueprint _blueprint = new();
    private readonly List<DraftEvent> _events = [];
    private readonly List<ProgramParameter> _parameters = [];
    private readonly List<ProgramVariable> _variables = [];
    private readonly List<DraftOperation> _operations = [];
    private readonly List<RoleBinding> _roles = [];
    private string _trayCategory = "FLIGHT";
    /// <summary>
    /// Set to the operation count on each tray rebuild. -1 differs from any real count, so it marks
    /// a tray that has never been built.
    /// </summary>
    private int _trayOperationCount = -1;
    private string _trayTemplateKey = string.Empty;
    /// <summary>
    /// Replaced in LoadDraft by the value taken from the builder handoff.
    /// </summary>
    private bool _originalProgramArmed = true;
    /// <summary>
    /// Taken in Ready right after LoadDraft, so it is the signature of the draft as loaded, before
    /// any edit.
    /// </summary>
    private string _initialDraftSignature = string.Empty;
    private readonly HashSet<string> _selectedBlockIds = new(StringComparer.Ordinal);
    private int _nextId = 1;
    private readonly ProgramEditHistory<EditorSnapshot> _history = new(64);
    private string _validationText = Loc.T("READY");
    private UiColor _validationColor = AppTheme.Accent;
    private string _craftSummary = string.Empty;
    /// <summary>
    /// -1 cannot equal the rounded percent of a non-negative zoom, so the first Process call always
    /// writes the label.
    /// </summary>
    private int _shownZoomPercent = -1;
    private readonly List<DropBinding> _dropBindings = [];
    private readonly List<BlockSurfaceBinding> _blockSurfaces = [];
    private Dictionary<string, GraphElement> _eventElements = new(StringComparer.Ordinal);
    private UiColor _blockFace = ProgramBlockPalette.Action;

    public MissionStudioSceneController(MissionStudioScene host)
    {
        _host = host;
    }

    /// <summary>
    /// The order matters here. LoadDraft sets the blueprint that BindNodes uses for the craft
    /// summary. The signature is taken before any edit can happen. WireActions needs the nodes that
    /// BindNodes stored.
    /// </summary>
    public void Ready()
    {
        Engine.Audio.MusicAudio.Instance?.StartWorkshopMusic();
        FrontendHost.Current?.RecordScreen("mission_studio");
        AppTheme.SetMenuContext(false);
        AppTheme.ApplyTo(_host);
        _host.AddToGroup("responsive_ui");
        LoadDraft();
        _initialDraftSignature = DraftSignature(false);
        BindNodes();
        WireActions();
        BindChat();
        ApplyLayout();
        RebuildAll();
        if (_frameProgramOnReady)
        {
            // The framing is deferred to idle time instead of running inside Ready.
            Callable.From(FrameProgramOnReady).CallDeferred();
        }
    }

    /// <summary>
    /// Runs the same theme, layout and rebuild steps as Ready, then refits the canvas only if it is
    /// still untouched.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(_host);
        ApplyLayout();
        RebuildAll();
        RefitCanvasIfUntouched();
    }

    public void DevSelectBlock(string blockId)
    {
        // Unknown ids and blocks that no event owns are ignored without any error.
        var block = FindAnyBlock(blockId);
        if (block is null)
        {
            return;
        }

        var ownerEvent = EventOwning(block);
        if (ownerEvent is null)
        {
            return;
        }

        SelectBlockWithoutRebuilding(ownerEvent, block);
    }

    public void DevSelectEvent(string eventId)
    {
        var target = _events.Find(e => e.Id == eventId);
        if (target is null)
        {
            return;
        }

        // Selecting an event clears both the single block selection and the multi-selection before
        // rebuilding.
        _selectedEvent = target;
        _selectedBlock = null;
        _selectedBlockIds.Clear();
        RebuildAll();
    }

    public void DevShowEmptyProgram()
    {
        // Only the events and the selection are cleared. Parameters, variables, operations and
        // roles stay as they are.
        _events.Clear();
        _selectedEvent = null;
        _selectedBlock = null;
        _selectedBlockIds.Clear();
        RebuildAll();
    }

    public void UnhandledInput(InputEvent inputEvent)
    {
        // Chat gets first claim on every input event.
        if (TryOpenChat(inputEvent))
        {
            return;
        }
        // Shortcuts run only on fresh presses outside text fields, and not while a modal dialog
        // blocks input.
        if (inputEvent is InputEventKey key && IsShortcutPress(key))
        {
            if (UiModal.IsBlockingInput)
            {
                return;
            }
            if (HandleEditorShortcut(key))
            {
                _host.GetViewport().SetInputAsHandled();
                return;
            }
        }
        if (!inputEvent.IsActionPressed(CancelAction))
        {
            return;
        }
        // The cancel press is marked handled before the checks below, so it is consumed here even
        // when a modal blocks it.
        _host.GetViewport().SetInputAsHandled();
        // Escape from inside the palette's formula box is the second half of
        // the discard: it hands focus back to the canvas and restores the
        // expression the box displayed before it was opened.
        if (_expressionFormula is not null && _expressionFormula.HasFocus())
        {
            _expressionFormula.ReleaseFocus();
            RefreshExpressionBar();
            return;
        }
        // A modal dialog above this screen owns ui_cancel the same way it owns every other key.
        if (UiModal.IsBlockingInput)
        {
            return;
        }
        // The first press clears the selection; the second press leaves the programmer.
        if (ClearBlockSelection())
        {
            return;
        }
        Back();
    }

    /// <summary>
    /// Held-key repeats are excluded, and so is any press while a LineEdit or TextEdit has focus,
    /// so typed letters never fire editor shortcuts.
    /// </summary>
    private bool IsShortcutPress(InputEventKey key)
    {
        var pressed = key.Pressed && !key.Echo;
        if (pressed)
        {
            var focusOwner = _host.GetViewport().GuiGetFocusOwner();
            pressed = focusOwner is not (LineEdit or TextEdit);
        }
        return pressed;
    }

    private bool HandleCanvasKey(InputEventKey key)
        => IsShortcutPress(key) && !UiModal.IsBlockingInput && HandleEditorShortcut(key);

    /// Keeps the moving zoom readout in step with the canvas.
    public void Process(double delta)
    {
        SyncChat();
        FlushPendingWorkspaceRefresh();
        // The label is written only when the rounded percent changes. A zoom of 1.15 shows 115%,
        // and a later zoom of 1.154 rounds to 115 too, so no write happens.
        var percent = Mathf.RoundToInt(_workspace!.Zoom * 100f);
        if (percent == _shownZoomPercent)
        {
            return;
        }
        _shownZoomPercent = percent;
        _zoomLabel!.Text = $"{percent}%";
    }

    private void LoadDraft()
    {
        // Always set here, so Ready frames the loaded program once the deferred call runs.
        _frameProgramOnReady = true;
        var handoff = BuilderHandoff.Consume();
        _hasCraftHandoff = handoff is not null;
        // A craft handed over from the builder wins, and without one the draft starts on an empty
        // blueprint.
        _blueprint = handoff ?? new GridBlueprint { Name = "Untitled Rocket" };
        // ConsumeEditMission runs before the handoff flag is tested, so a pending mission is taken
        // even when a craft handoff wins and its blueprint is not used.
        if (MissionLabHandoff.ConsumeEditMission() is { } mission && !_hasCraftHandoff) _blueprint = mission.Blueprint;
        var program = BuilderHandoff.ConsumeFlightProgram();
        // Taking the flag out is what makes the handoff one-shot: a later trip
        // here must not be armed by this one.
        _originalProgramArmed = BuilderHandoff.ConsumeFlightProgramArmed();
        _originalProgram = program;
        // With no program handed over, the draft starts with one OnStart event at (180, 120),
        // already selected. The armed flag has still been consumed above.
        if (program is null)
        {
            var fresh = new DraftEvent
            {
                Id = NextId("event"),
                Label = "On launch",
                Kind = ProgramEventKind.OnStart,
                CanvasX = 180,
                CanvasY = 120
            };
            _events.Add(fresh);
            _selectedEvent = fresh;
            return;
        }

        _cinematic = program.CinematicLock;
        _parameters.AddRange(program.Parameters);
        _variables.AddRange(program.Variables);
        foreach (var operation in program.Operations)
        {
            _operations.Add(DraftOperation.From(operation));
        }
        _roles.AddRange(program.Roles);
        for (var index = 0; index < program.EventStacks.Count; index++)
        {
            var ev = DraftEvent.From(program.EventStacks[index]);
            // Stacks saved before the editor had a canvas pile at the origin.
            // Give each an idle slot so opening one of the authored examples
            // shows stacks instead of one stack hidden behind another.
            if (index > 0 && ev.CanvasX == 0 && ev.CanvasY == 0)
            {
                // Stacks go on a grid three to a row, 460 apart across and 520 down. Index 4 lands
                // at (460, 520). Index 0 keeps the origin, since nothing lies behind it.
                ev.CanvasX = (index % 3) * 460;
                ev.CanvasY = (index / 3) * 520;
            }
            _events.Add(ev);
        }
    }

    /// <summary>
    /// Node paths are fixed by the scene, so renaming a node there breaks this lookup at startup.
    /// </summary>
    private void BindNodes()
    {
        _rootMargin = _host.GetNode<MarginContainer>("RootMargin");
        _body = _host.GetNode<HBoxContainer>("RootMargin/Root/Body");
        _canvasFreeArea = _host.GetNode<Control>("RootMargin/Root/Body/CenterSpacer");
        _canvasFreeArea.Resized += OnCanvasFreeAreaResized;
        _emptyProgramState = _host.GetNode<CenterContainer>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState");
        _emptyProgramCard = _host.GetNode<PanelContainer>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard");
        _emptyProgramIcon = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard/Content/Icon");
        _emptyProgramTitle = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard/Content/Title");
        _emptyProgramBody = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard/Content/Body");
        _emptyProgramButton = _host.GetNode<Button>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard/Content/AddEventButton");
        _libraryPanel = _host.GetNode<PanelContainer>("RootMargin/Root/Body/LibraryPanel");
        TooltipPlacement.MarkBand(_libraryPanel, true);
        _inspectorPanel = _host.GetNode<PanelContainer>("RootMargin/Root/Body/InspectorPanel");
        _validationLabel = _host.GetNode<Label>($"{TopBarHeaderPath}/ValidationLabel");
        _validationButton = _host.GetNode<Button>($"{TopBarHeaderPath}/ValidationButton");
        _craftLabel = _host.GetNode<Label>($"{TopBarHeaderPath}/CraftLabel");
        _mobileBlocks = _host.GetNode<Button>($"{TopBarHeaderPath}/MobileBlocksButton");
        _mobileInspector = _host.GetNode<Button>($"{TopBarHeaderPath}/MobileInspectorButton");
        _search = _host.GetNode<LineEdit>("RootMargin/Root/Body/LibraryPanel/Pad/Library/Search");
        var librarySurface = _host.GetNode<ScrollContainer>("RootMargin/Root/Body/LibraryPanel/Pad/Library/Scroll");
        librarySurface.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        _library = _host.GetNode<VBoxContainer>(
            "RootMargin/Root/Body/LibraryPanel/Pad/Library/Scroll/Content");
        ScrollEdgeFade.Attach(librarySurface, _library, LibraryLabelHeight);
        _workspace = _host.GetNode<ProgramCanvas>("Canvas");
        // These delegates are how the canvas calls back into this controller for drops, drag end,
        // marquee selection, empty taps and keys.
        _workspace.CanDropProgramData = FindMagneticDrop;
        _workspace.DropProgramData = DropAtMagneticTarget;
        _workspace.ProgramDragEnded = EndProgramDrag;
        _workspace.MarqueeCompleted = SelectBlocksInRect;
        _workspace.EmptyTapped = ClearCanvasSelection;
        _workspace.KeyShortcut = HandleCanvasKey;
        _zoomOut = _host.GetNode<Button>($"{TopBarHeaderPath}/ZoomOutButton");
        _zoomLabel = _host.GetNode<Button>($"{TopBarHeaderPath}/ZoomLabel");
        _zoomIn = _host.GetNode<Button>($"{TopBarHeaderPath}/ZoomInButton");
        _undo = _host.GetNode<Button>($"{TopBarHeaderPath}/UndoButton");
        _redo = _host.GetNode<Button>($"{TopBarHeaderPath}/RedoButton");
        _inspector = _host.GetNode<VBoxContainer>(
            "RootMargin/Root/Body/InspectorPanel/Pad/Inspector/Scroll/Content");
        BindExpressionBar();
        BindBlockBar();
        // Only a count of exactly one uses the singular word. Zero parts reads as plural.
        var routeWord = _blueprint.Parts.Count == 1 ? Loc.T("PART") : Loc.T("PARTS");
        _craftSummary = Loc.F("{0}  ·  {1} {2}", _blueprint.Name, _blueprint.Parts.Count, routeWord);
        _craftLabel.Text = _craftSummary;
        var topBarScroll = EditorTopBarChrome.BindScroll(_host, "RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll");
        // The fade tracks the title row's overflow beyond the scroller.
        var topBarHeader = _host.GetNode<HBoxContainer>(TopBarHeaderPath);
        ScrollEdgeFade.AttachHorizontal(topBarScroll, topBarHeader, LibraryLabelHeight);
        // Portrait: Undo leaves the row when the rest of it overflows the scroller.
        topBarScroll.Resized += FitPortraitUndo;
        topBarHeader.MinimumSizeChanged += FitPortraitUndo;
    }

    /// Hides Undo while the title row no longer fits the scroller on a portrait phone.
    /// Hiding it reclaims its width and one separation, so the row width the comparison
    /// rests on is exact rather than an estimate.
    private void FitPortraitUndo()
    {
        // Does nothing unless the device is a portrait phone, so Undo is never hidden elsewhere by
        // this check.
        if (!AppTheme.IsPortrait || !AppTheme.IsMobile)
        {
            return;
        }
        var topBarScroll = _host.GetNode<ScrollContainer>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll");
        var topBarHeader = _host.GetNode<HBoxContainer>(TopBarHeaderPath);
        var lead = _undo!.GetCombinedMinimumSize().X + topBarHeader.GetThemeConstant("separation");
        // The width without Undo is computed the same way whether Undo is shown or not. With Undo
        // 40 wide and a separation of 8, lead is 48. A 400-wide header gives a rest of 352, and
        // 352 + 48 = 400 against a 380-wide scroller hides Undo.
        var rest = topBarHeader.GetCombinedMinimumSize().X - (_undo.Visible ? lead : 0f);
        // A scroller with no width yet, before layout, keeps Undo visible.
        var visible = topBarScroll.Size.X <= 0f || rest + lead <= topBarScroll.Size.X;
        // Visible is assigned only when it actually changes, since that in turn changes the
        // header's minimum size.
        if (_undo.Visible != visible)
        {
            _undo.Visible = visible;
        }
    }

    private void WireActions()
    {
        _host.GetNode<Button>($"{TopBarHeaderPath}/BackButton").Pressed += Back;
        _host.GetNode<Button>($"{TopBarHeaderPath}/SaveButton").Pressed += Save;
        _host.GetNode<Button>($"{TopBarHeaderPath}/DoneButton").Pressed += Return;
        _host.GetNode<Button>($"{TopBarHeaderPath}/AddEventButton").Pressed += OpenAddEvent;
        _emptyProgramButton!.Pressed += OpenAddEvent;
        _mobileBlocks!.Pressed += () => OpenMobilePane(true);
        BindTray();
        _mobileInspector!.Pressed += () => OpenMobilePane(false);
        // Zoom keeps the canvas's visual centre on the same point rather than pinning the
        // corner, so the thing the player was arranging stays where they were looking.
        _zoomOut!.Pressed += () => _workspace!.ZoomByAtCenter(1f / 1.15f);
        _zoomLabel!.Pressed += _workspace!.ResetZoomAtCenter;
        _zoomIn!.Pressed += () => _workspace!.ZoomByAtCenter(1.15f);
        _undo!.Pressed += Undo;
        _redo!.Pressed += Redo;
        _validationButton!.Pressed += ShowValidationDetails;
        _validationLabel!.GuiInput += OnValidationLabelInput;
        // The library is rebuilt on every keystroke in the search box.
        _search!.TextChanged += _ => RebuildLibrary();
    }

    private string CraftTitle =>
        AppTheme.IsPortrait ? (AppTheme.IsMobile ? string.Empty : _blueprint.Name) : _craftSummary;
}
