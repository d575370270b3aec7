/*
 * Builds and lays out the moving-parts animation editor. _Ready styles the control, binds the
 * scene's nodes and wires their buttons, chooses a layout from the portrait, compact and wide
 * flags, fills every list and then defers a canvas fit. Resizes go through
 * RefreshResponsiveLayout, which saves inspector focus and scroll, reapplies the layout, rebuilds
 * through RefreshAll and restores the focus. A status subtitle is overwritten for a while by flash
 * messages, which TickFlash counts down. Pointer state tracked in _Input lets RebuildPieceList
 * postpone a rebuild while a button is held and retry it after release.
 */
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

public partial class MovingPartsEditor : Control
{
    /// <summary>
    /// Wide only in landscape with a logical width of at least 1000. A 1280-wide landscape window
    /// shows the pieces dock; a 900-wide one, or any portrait one, shows the horizontal piece strip
    /// instead.
    /// </summary>
    private bool WideLayout => !AppTheme.IsPortrait && AppTheme.LogicalWidth >= 1000f;

    public override void _Ready()
    {
        AppTheme.ApplyTo(this);
        // Always keeps this editor processing and receiving input even while the scene tree is
        // paused.
        ProcessMode = ProcessModeEnum.Always;
        AddToGroup("responsive_ui");
        // BindScene must come first: ApplyLayout reads _title, _body and the docks it stores, and
        // RefreshAll returns early until _canvas is set.
        BindScene();
        ApplyLayout();
        RefreshAll();
        // Centre the part once the canvas has its real size.
        Callable.From(() => _canvas.FitView()).CallDeferred();
    }

    private void BindScene()
    {
        GetNode<ColorRect>("Shield").SetUiColor(AppTheme.Canvas);
        EditorTopBarChrome.LayoutSlot(
            GetNode<MarginContainer>("Root/TopBarSlot"),
            true);
        EditorTopBarChrome.StylePanel(GetNode<PanelContainer>("Root/TopBarSlot/TopBar"));
        var back = GetNode<Button>("Root/TopBarSlot/TopBar/Pad/Header/BackButton");
        LucideIcons.ApplyTo(back, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleIconButton(back, AppTheme.TextSecondary, 20, 40f, true);
        back.Pressed += RequestClose;
        EditorTopBarChrome.StylePad(
            GetNode<MarginContainer>("Root/TopBarSlot/TopBar/Pad"),
            true, back);
        _title = GetNode<Label>("Root/TopBarSlot/TopBar/Pad/Header/TitleColumn/Title");
        _subtitle = GetNode<Label>("Root/TopBarSlot/TopBar/Pad/Header/TitleColumn/Subtitle");
        EditorTopBarChrome.StyleTitle(_title);
        EditorTopBarChrome.StyleSubtitle(_subtitle);

        _undoButton = GetNode<Button>("Root/TopBarSlot/TopBar/Pad/Header/UndoButton");
        _redoButton = GetNode<Button>("Root/TopBarSlot/TopBar/Pad/Header/RedoButton");
        LucideIcons.ApplyTo(_undoButton, LucideIcons.Undo);
        LucideIcons.ApplyTo(_redoButton, LucideIcons.Redo);
        EditorTopBarChrome.StyleIconButton(_undoButton, AppTheme.TextSecondary, 18, 40f, true);
        EditorTopBarChrome.StyleIconButton(_redoButton, AppTheme.TextSecondary, 18, 40f, true);
        _undoButton.Pressed += Undo;
        _redoButton.Pressed += Redo;

        var viewTools = GetNode<MarginContainer>("Root/Body/Workspace/CanvasHost/ViewTools");
        // Theme constants are integers, so each scaled spacing is rounded; the same pattern sets
        // every separation below.
        int toolMargin = Mathf.RoundToInt(AppTheme.S(8f));
        foreach (string property in new[] { "margin_top", "margin_right", "margin_left", "margin_bottom" })
        {
            viewTools.AddThemeConstantOverride(property, toolMargin);
        }
        GetNode<HBoxContainer>("Root/Body/Workspace/CanvasHost/ViewTools/ViewToolsRow")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var snap = GetNode<Button>("Root/Body/Workspace/CanvasHost/ViewTools/ViewToolsRow/SnapButton");
        snap.Text = LucideIcons.Magnet;
        UiKit.ApplyIconButton(snap);
        // The snap button opens a popup rather than toggling, so its on look comes only from
        // StyleViewToggle, lit whenever a positive step is set.
        snap.ToggleMode = false;
        snap.TooltipText = Loc.T("Snap step: choose 0.2 / 0.1 / 0.05 / 0.01 m / free");
        StyleViewToggle(snap, SnapStepMetres > 0);
        // The popup hands back the chosen step; zero or less means free placement. Picking 0.05
        // restyles the button as on and flashes "Snapping to 0.05 m."; the 0.## format shows 0.2
        // as 0.2, not 0.20.
        snap.Pressed += () => PartEditSnapChips.ShowPopup(snap, SnapStepMetres, step =>
        {
            SnapStepMetres = step;
            StyleViewToggle(snap, SnapStepMetres > 0);
            Flash(SnapStepMetres > 0
                ? Loc.F("Snapping to {0:0.##} m.", SnapStepMetres)
                : Loc.T("Free placement."));
        });
        var fit = GetNode<Button>("Root/Body/Workspace/CanvasHost/ViewTools/ViewToolsRow/FitButton");
        fit.Text = LucideIcons.Maximize;
        UiKit.ApplyIconButton(fit);
        fit.Pressed += () => _canvas.FitView();

        var done = GetNode<Button>("Root/TopBarSlot/TopBar/Pad/Header/DoneButton");
        done.TooltipText = Loc.T("Apply the animation to the part");
        done.Pressed += SaveAndClose;

        _body = GetNode<BoxContainer>(BodyPath);
        _piecesDock = GetNode<PanelContainer>("Root/Body/PiecesDock");
        _piecesList = GetNode<VBoxContainer>("Root/Body/PiecesDock/PiecesColumn/PiecesScroll/PiecesList");
        _piecesList.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        GetNode<VBoxContainer>("Root/Body/PiecesDock/PiecesColumn")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // Sentence case so the localized catalog matches.
        UiKit.ApplySectionLabel(
            GetNode<Label>("Root/Body/PiecesDock/PiecesColumn/PiecesHeader/PiecesLabel"));
        var addPiece = GetNode<Button>("Root/Body/PiecesDock/PiecesColumn/PiecesHeader/AddPieceButton");
        LucideIcons.ApplyTo(addPiece, LucideIcons.Plus);
        EditorTopBarChrome.StyleIconButton(addPiece, AppTheme.TextPrimary, 18, 32f);
        // The picker is given AddPiece as its callback, so the chosen picture becomes a new piece.
        addPiece.Pressed += () => OpenPicturePicker(AddPiece);
        var templateButton = GetNode<Button>("Root/Body/PiecesDock/PiecesColumn/PiecesHeader/TemplateButton");
        LucideIcons.ApplyTo(templateButton, LucideIcons.Layers);
        EditorTopBarChrome.StyleIconButton(templateButton, AppTheme.TextPrimary, 18, 32f);
        templateButton.Pressed += OpenTemplatePicker;
        ScrollEdgeFade.Attach(GetNode<DragScroll>("Root/Body/PiecesDock/PiecesColumn/PiecesScroll"), _piecesList);

        _inspectorDock = GetNode<PanelContainer>("Root/Body/InspectorDock");
        GetNode<VBoxContainer>("Root/Body/InspectorDock/InspectorColumn")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _pieceStrip = GetNode<DragScroll>("Root/Body/InspectorDock/InspectorColumn/PieceStrip");
        _pieceStripRow = GetNode<HBoxContainer>("Root/Body/InspectorDock/InspectorColumn/PieceStrip/PieceStripRow");
        _pieceStripRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        ScrollEdgeFade.AttachHorizontal(_pieceStrip, _pieceStripRow);
        _inspectorScroll = GetNode<DragScroll>("Root/Body/InspectorDock/InspectorColumn/InspectorScroll");
        // Drag scrolling is turned off on desktop, where the scrollbar does the job, and kept on
        // other devices.
        _inspectorScroll.MouseDragScroll = !AppTheme.IsDesktop; // desktop uses the scrollbar
        _inspector = GetNode<VBoxContainer>("Root/Body/InspectorDock/InspectorColumn/InspectorScroll/Inspector");
        _inspector.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        ScrollEdgeFade.Attach(_inspectorScroll, _inspector);

        _canvas = GetNode<MovingPartsCanvas>("Root/Body/Workspace/CanvasHost/Canvas");
        // The canvas and, below, the timeline are handed this editor so they can read and change
        // its state.
        _canvas.Bind(this);
        // Fill and border share the canvas colour, with zero border width and radius, so the host
        // panel blends into the canvas.
        GetNode<PanelContainer>("Root/Body/Workspace/CanvasHost")
            .AddUiStyleboxOverride("panel", UiKit.RoundBox(AppTheme.Canvas, AppTheme.Canvas, 0, 0f, 0f));

        _deployBar = GetNode<PanelContainer>("Root/Body/Workspace/DeployBar");
        GetNode<VBoxContainer>("Root/Body/Workspace/DeployBar/DeployColumn")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var deployLabel = GetNode<Label>("Root/Body/Workspace/DeployBar/DeployColumn/DeployHeader/DeployLabel");
        UiKit.ApplySectionLabel(deployLabel);
        // Clipped with an ellipsis so a long header label cannot widen the deploy bar.
        deployLabel.ClipText = true;
        deployLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _deployToggleSlot = GetNode<HBoxContainer>("Root/Body/Workspace/DeployBar/DeployColumn/DeployHeader/DeployToggleSlot");
        _deployToggleSlot.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _deployRow = GetNode<HBoxContainer>("Root/Body/Workspace/DeployBar/DeployColumn/DeployRow");
        _deployRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _playButton = GetNode<Button>("Root/Body/Workspace/DeployBar/DeployColumn/DeployRow/PlayButton");
        EditorTopBarChrome.StyleIconButton(_playButton, AppTheme.TextPrimary, 18, 40f);
        _playButton.Pressed += TogglePlay;
        _timeline = GetNode<MovingPartsTimeline>("Root/Body/Workspace/DeployBar/DeployColumn/DeployRow/Timeline");
        _timeline.Bind(this);
        _keyActions = GetNode<HBoxContainer>("Root/Body/Workspace/DeployBar/DeployColumn/DeployRow/KeyActions");
        _keyActions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));

        _liveBar = GetNode<PanelContainer>("Root/Body/Workspace/LiveBar");
        _liveRow = GetNode<HFlowContainer>("Root/Body/Workspace/LiveBar/LiveRow");
        _liveRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(12f)));
        _liveRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4f)));
    }

    private void ApplyLayout()
    {
        bool compact = AppTheme.IsCompact;
        var header = GetNode<HBoxContainer>(HeaderPath);
        header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(compact ? 2f : 6f)));
        // Compact screens show only the part name and a check icon on the done button, to save
        // header width.
        _title.Text = compact ? _def.Name : Loc.F("Animate  ·  {0}", _def.Name);
        var done = GetNode<Button>("Root/TopBarSlot/TopBar/Pad/Header/DoneButton");
        done.Text = compact ? LucideIcons.Check : Loc.T("DONE");
        EditorTopBarChrome.StylePrimaryButton(done);
        EditorTopBarChrome.StyleDock(_deployBar, EditorTopBarChrome.DockEdge.Top,
            compact ? 8f : 12f, 6f);
        EditorTopBarChrome.StyleDock(_liveBar, EditorTopBarChrome.DockEdge.Top,
            compact ? 8f : 12f, 6f);
        bool wide = WideLayout;
        bool portrait = AppTheme.IsPortrait;
        // Portrait stacks the docks and workspace vertically; landscape places them side by side.
        _body.Vertical = portrait;
        // Exactly one of the pieces dock and the piece strip is visible; RebuildPieceList fills
        // whichever one matches WideLayout.
        _piecesDock.Visible = wide;
        _pieceStrip.Visible = !wide;
        // TouchMin keeps the strip at least tall enough for a touch target, based on 58.
        _pieceStrip.CustomMinimumSize = new Vector2(0f, AppTheme.TouchMin(new Vector2(0f, 58f)).Y);
        _piecesDock.CustomMinimumSize = new Vector2(AppTheme.S(208f), 0f);
        EditorTopBarChrome.StyleDock(_piecesDock, EditorTopBarChrome.DockEdge.Right,
            10f, 10f);
        var workspace = GetNode<VBoxContainer>(WorkspacePath);
        // In portrait the inspector and workspace split the height by stretch ratio 1.15 to 1, so
        // the inspector gets about 1.15 / 2.15, roughly 53 %.
        if (portrait)
        {
            EditorTopBarChrome.StyleDock(_inspectorDock, EditorTopBarChrome.DockEdge.Top,
                12f, 8f);
            _inspectorDock.SizeFlagsVertical = SizeFlags.ExpandFill;
            _inspectorDock.SizeFlagsStretchRatio = 1.15f;
            _inspectorDock.CustomMinimumSize = Vector2.Zero;
            workspace.SizeFlagsStretchRatio = 1f;
        }
        else
        {
            EditorTopBarChrome.StyleDock(_inspectorDock, EditorTopBarChrome.DockEdge.Left,
                12f, 10f);
            _inspectorDock.SizeFlagsVertical = SizeFlags.Fill;
            // In landscape the inspector has a fixed scaled width instead: 290 on mobile, 330
            // elsewhere.
            _inspectorDock.CustomMinimumSize = new Vector2(AppTheme.S(AppTheme.IsMobile ? 290f : 330f), 0f);
        }
        UpdateSubtitleVisibility();
    }

    /// <summary>The header subtitle holds the status line. On a portrait phone
    /// it is hidden to give the canvas its height back; a live flash message
    /// still shows so nothing is lost.</summary>
    private void UpdateSubtitleVisibility()
    {
        if (_subtitle == null) return; // not bound yet
        // Hidden only when portrait, mobile and no flash is running at the same time; any of the
        // three false shows it.
        _subtitle.Visible = !AppTheme.IsPortrait || !AppTheme.IsMobile || _flashSeconds > 0;
    }

    /// <summary>Rebuilds the dock layout and every list in it. Needed when the
    /// layout mode flips or the window is resized, because the piece strip,
    /// the pieces dock and the inspector exist in fixed wide/vertical variants.</summary>
    public void RefreshResponsiveLayout()
    {
        // A null canvas means BindScene has not run yet, so there is nothing to lay out.
        if (_canvas == null) return;
        // Focus and scroll are read before RefreshAll, because it rebuilds the inspector and those
        // values would be lost.
        var focusedInput = CaptureInspectorFocus();
        int scroll = _inspectorScroll.ScrollVertical;
        ApplyLayout();
        RefreshAll();
        RestoreInspectorFocus(focusedInput, scroll);
        // Deferred so the fit runs after the containers have resized the canvas to the new layout.
        Callable.From(() => _canvas.FitView()).CallDeferred();
    }

    /// <summary>The inspector is rebuilt from scratch, which would drop a field
    /// being edited. Remember the focused field as a child-index path, since
    /// the LineEdit is rebuilt too, along with its text and caret, so they can
    /// be restored afterwards.</summary>
    private InspectorFocus? CaptureInspectorFocus()
    {
        // Only a LineEdit inside the inspector is remembered; focus anywhere else is left alone.
        if (GetViewport().GuiGetFocusOwner() is not LineEdit { } field
            || !_inspector.IsAncestorOf(field))
            return null;
        var path = new System.Collections.Generic.List<int>();
        // Walks up from the field to the inspector, collecting each node's index among its
        // siblings. A field that is child 2 of a row that is child 4 of the inspector gives [2,
        // 4], reversed to [4, 2] so the path reads from the inspector down.
        for (Node n = field; n != _inspector; n = n.GetParent())
            path.Add(n.GetIndex());
        path.Reverse();
        return new InspectorFocus(path.ToArray(), field.Text, field.CaretColumn);
    }

    private void RestoreInspectorFocus(InspectorFocus? focus, int scroll)
    {
        // The scroll offset is restored even when no field was focused.
        _inspectorScroll.ScrollVertical = scroll;
        if (focus is not { } f) return;
        Node node = _inspector;
        foreach (int index in f.ChildPath)
        {
            // If the rebuilt inspector has fewer children along the path, the field is gone and
            // the restore stops quietly.
            if (index >= node.GetChildCount()) return;
            node = node.GetChild(index);
        }
        // The node at the path may now be a different control; only a LineEdit gets the text and
        // focus back.
        if (node is not LineEdit line) return;
        // The text goes in before the caret so the caret column refers to the restored text.
        line.Text = f.Text;
        line.GrabFocus();
        line.CaretColumn = f.Caret;
    }

    internal void RefreshAll()
    {
        // Skipped until the node is in the tree and bound, since every rebuild below uses bound
        // nodes.
        if (!IsInsideTree() || _canvas == null) return; // not yet bound
        Touch();
        RebuildPieceList();
        RebuildInspector();
        RebuildDeployBar();
        RebuildLiveBar();
        UpdateUndoButtons();
        UpdatePlayButton();
        RefreshStatus();
        // Redraw comes last so the views draw after the lists and status reflect the current
        // state.
        RedrawViews();
    }

    internal void RedrawViews()
    {
        Touch();
        // Null-conditional calls let this run before BindScene has found the canvas and timeline.
        _canvas?.QueueRedraw();
        _timeline?.QueueRedraw();
    }

    private void UpdateUndoButtons()
    {
        if (_undoButton == null) return;
        // Each button is disabled when its history stack is empty.
        _undoButton.Disabled = _undo.Count == 0;
        _redoButton.Disabled = _redo.Count == 0;
    }

    private void UpdatePlayButton()
    {
        if (_playButton == null) return;
        LucideIcons.ApplyTo(_playButton, Playing ? LucideIcons.Pause : LucideIcons.Play);
        _playButton.TooltipText = Playing ? Loc.T("Stop") : Loc.T("Play open and close");
    }

    internal void RefreshStatus()
    {
        // While a flash is counting down the subtitle shows the flash, so the status is not
        // written; TickFlash calls this again when the flash ends.
        if (_subtitle == null || _flashSeconds > 0) return;
        int pictures = Pieces.Count;
        // For 3 pictures, deploy on at 1.5 s and 4 motions in total, the line reads "3 pictures ·
        // opens in 1.5 s, posing …" then "· 4 motions"; each part is added only when it applies,
        // with Loc.P picking singular or plural.
        int motions = Pieces.Sum(p => p.Motions.Count);
        var bits = new System.Collections.Generic.List<string> { Loc.P(pictures, "{0} picture", "{0} pictures") };
        if (DeployEnabled)
            bits.Add(Loc.F("opens in {0:0.##} s, posing {1}", DeploySeconds, ActiveKeyLabel()));
        if (motions > 0)
            bits.Add(Loc.P(motions, "{0} motion", "{0} motions"));
        _subtitle.Text = string.Join("  ·  ", bits);
    }

    internal void Flash(string message)
    {
        _flashText = message;
        // A flash lasts 3.5 seconds of TickFlash time.
        _flashSeconds = 3.5;
        // Visibility is updated first so a hidden subtitle on a portrait phone appears for the
        // message.
        UpdateSubtitleVisibility();
        if (_subtitle != null)
        {
            _subtitle.Text = message;
            _subtitle.AddUiColorOverride("font_color", AppTheme.WarningBright);
        }
    }

    private void TickFlash(double delta)
    {
        // At 60 frames a second a 3.5 second flash takes about 210 ticks; once it drops to zero
        // the text and colour are reset and the status line returns.
        if (_flashSeconds <= 0) return;
        _flashSeconds -= delta;
        if (_flashSeconds <= 0)
        {
            _flashText = "";
            UpdateSubtitleVisibility();
            _subtitle?.AddUiColorOverride("font_color", AppTheme.TextSecondary);
            RefreshStatus();
        }
    }

    /// <summary>True while a mouse or touch button is held inside the window.
    /// Guarded by how long it has been held: a release the window never
    /// hears about must not freeze the interface forever.</summary>
    private bool PointerHeld => (_mouseDown || _touchesDown.Count > 0)
        && Time.GetTicksMsec() - _pointerDownSinceMsec < PointerHoldGuardMsec;

    /// <summary>The left mouse button and touch both count: the editor must stay
    /// usable on a touchscreen, where _Input otherwise sees no button at
    /// all. Touch presses are tracked per finger so a second finger cannot
    /// cancel the tracking.</summary>
    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            // Only the left mouse button updates pointer state.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                _mouseDown = button.Pressed;
                break;
            // Each finger is tracked by its touch index, so releasing one finger keeps the others
            // counted.
            case InputEventScreenTouch touch:
                if (touch.Pressed) _touchesDown.Add(touch.Index);
                else _touchesDown.Remove(touch.Index);
                break;
            default:
                // Other events leave pointer state untouched and must not trigger the deferred
                // rebuild.
                return;
        }
        if (_mouseDown || _touchesDown.Count > 0)
        {
            // Every press event while anything is held restarts the hold timer that PointerHeld
            // checks.
            _pointerDownSinceMsec = Time.GetTicksMsec();
            return;
        }
        if (!_listRebuildDeferred) return;
        _listRebuildDeferred = false;
        // Run deferred so the release reaches the row button and its click completes before the
        // list is replaced.
        Callable.From(RebuildPieceList).CallDeferred();
    }

    private void RebuildPieceList()
    {
        // With both lists empty there is no row button to interrupt, so the rebuild goes ahead
        // even while a pointer is held.
        if (PointerHeld && (_piecesList.GetChildCount() > 0 || _pieceStripRow.GetChildCount() > 0))
        {
            // Rebuilding the list during a row's button press kills that button
            // mid-click and eats the event. Retry once the button goes up.
            _listRebuildDeferred = true;
            return;
        }
        _listRebuildDeferred = false;
        // Both containers are cleared because the layout may have switched since the last build.
        ClearChildren(_piecesList);
        ClearChildren(_pieceStripRow);
        if (WideLayout)
        {
            for (int i = 0; i < Pieces.Count; i++)
            {
                _piecesList.AddChild(PieceRow(i));
            }
            // An empty wide list gets a hint and a templates button so the dock is not blank.
            if (Pieces.Count == 0)
            {
                var hint = UiKit.BodyLabel(
                    Loc.T("No pictures yet. Press + to add the first one, or start from a ready-made animation."),
                    12, AppTheme.TextSecondary);
                _piecesList.AddChild(hint);
                _piecesList.AddChild(UiKit.OutlinedButton(
                    Loc.T("TEMPLATES"), OpenTemplatePicker, LucideIcons.Layers));
            }
            return;
        }
        // The strip always ends with add and template buttons, so those actions stay reachable
        // when the pieces dock is hidden.
        for (int i = 0; i < Pieces.Count; i++)
        {
            _pieceStripRow.AddChild(PieceChip(i));
        }
        var add = UiKit.IconButton(LucideIcons.Plus, () => OpenPicturePicker(AddPiece), 48f);
        add.TooltipText = Loc.T("Add a picture");
        _pieceStripRow.AddChild(add);
        var templates = UiKit.IconButton(LucideIcons.Layers, OpenTemplatePicker, 48f);
        templates.TooltipText = Loc.T("Start from a template");
        _pieceStripRow.AddChild(templates);
    }

    private static void ClearChildren(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            // Removing the child at once, not only queuing it, keeps it out of the container while
            // new children are added in the same frame.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    private Control PieceRow(int index)
    {
        var piece = Pieces[index];
        bool selected = index == SelectedPiece;

        // Transparent at rest, a 2 px accent border on the selected row.
        var card = UiKit.RowCard(() => SelectPiece(index));
        // The accent border is applied only when the card really is a KeycapPanel.
        if (selected && card is KeycapPanel keycap)
        {
            keycap.Configure(KeycapChrome.Variant.Accent, 2f, 12f, 8f);
        }
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The tooltip carries the full id, which the clipped label may cut short.
        card.TooltipText = piece.Id;

        // The row and its children ignore the mouse so clicks fall through to the card's select
        // handler.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        card.AddChild(row);

        row.AddChild(Thumb(piece, 30));

        // Clipped with an ellipsis so a long id cannot push the badges out of
        // the row.
        var label = UiKit.SansLabel(piece.Id, 12,
            selected ? AppTheme.AccentBright : AppTheme.TextPrimary);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.ClipText = true;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(label);

        // One dim icon per badge that Badges returns for the piece, each with its own tooltip.
        foreach ((string glyph, string tip) in Badges(piece))
        {
            var badge = UiKit.IconLabel(glyph, 12, AppTheme.TextDim);
            badge.TooltipText = tip;
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(badge);
        }
        return card;
    }
}
