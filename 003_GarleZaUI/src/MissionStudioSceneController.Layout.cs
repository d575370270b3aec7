/*
 * Styles the mission-studio screen for the current device class, orientation and viewport height,
 * and keeps the program canvas zoomed and scrolled so its event cards fit the part of the canvas
 * left uncovered. ApplyLayout derives compact flags from AppTheme and the viewport, then styles
 * the top bar, side panes, empty-program card and trays, and switches controls on or off to suit
 * the layout. Refits start in OnCanvasFreeAreaResized or RefitCanvasIfUntouched and reach a
 * deferred FrameProgramOnReady, which waits until cards have a real size, separates overlapping
 * stacks and then calls FitCanvas. FitCanvas measures its target area through CanvasVisibleRect
 * and CanvasFreeRect. The fields _frameProgramOnReady, _frameProgramAttempts,
 * _freeAreaViewportSize and _freeAreaHeight carry this state between calls.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

// The mission-studio screen controller: screen layout, chrome and canvas fitting.
internal sealed partial class MissionStudioSceneController
{
    private void ApplyLayout()
    {
        // True only on a mobile device held in landscape.
        bool compactLandscape = AppTheme.IsMobile && !AppTheme.IsPortrait;
        // A viewport shorter than 600 counts as very short even on desktop, for example a 1024x560
        // window, and so does every compact-landscape case.
        bool veryShort = _host.GetViewportRect().Size.Y < 600.0f || compactLandscape;
        // Any one of compact theme, mobile or very short is enough; most visibility and sizing
        // choices below hang off this flag.
        bool compactTop = AppTheme.IsCompact || AppTheme.IsMobile || veryShort;
        // Zeroes all four root margins, so the layout starts flush with the viewport edges.
        ApplyRootSafeAreaInsets();
        UiThemeBinding.SetUiColor(_host.GetNode<ColorRect>("Backdrop"), AppTheme.Canvas);
        MarginContainer topBarSlot = _host.GetNode<MarginContainer>("RootMargin/Root/TopBarSlot");
        PanelContainer panel = _host.GetNode<PanelContainer>(TopBarPath);
        MarginContainer pad = _host.GetNode<MarginContainer>("RootMargin/Root/TopBarSlot/TopBar/Pad");
        EditorTopBarChrome.LayoutSlot(topBarSlot, true);
        EditorTopBarChrome.StylePanel(panel);
        // Mobile uses the shared key gap; other layouts get a scaled gap of 4 when compact and 6
        // otherwise.
        _host.GetNode<HBoxContainer>(TopBarHeaderPath).AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.IsMobile ? EditorTopBarChrome.KeyGap : AppTheme.S(compactTop ? 4.0f : 6.0f)));
        // Back stays an icon-only tool.
        Button back = _host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/BackButton");
        LucideIcons.ApplyTo(back, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleBarTool(back, AppTheme.TextSecondary, 20, 40.0f, true, true);
        EditorTopBarChrome.StylePad(pad, true, back, true);
        EditorTopBarChrome.AddMobileKeyAir(pad, true);
        EditorTopBarChrome.StyleTitle(_craftLabel);
        _craftLabel.Text = CraftTitle;
        _craftLabel.HorizontalAlignment = AppTheme.IsPortrait ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        _craftLabel.VerticalAlignment = VerticalAlignment.Center;
        _craftLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _craftLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        LucideIcons.ApplyTo(_undo, LucideIcons.Undo);
        LucideIcons.ApplyTo(_redo, LucideIcons.Redo);
        // Zoom presses read as plus/minus on every platform; the out/in pair stays adjacent.
        LucideIcons.ApplyTo(_zoomOut, LucideIcons.Minus);
        LucideIcons.ApplyTo(_zoomIn, LucideIcons.Plus);
        Button addEvent = _host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/AddEventButton");
        Button save = _host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/SaveButton");
        Button done = _host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/DoneButton");
        LucideIcons.ApplyTo(save, LucideIcons.Save);
        // Compact layouts get the check mark in place of the DONE text.
        if (compactTop) LucideIcons.ApplyTo(done, LucideIcons.Check);
        else done.Text = Loc.T("DONE");
        EditorTopBarChrome.StyleBarTool(_undo, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
        EditorTopBarChrome.StyleBarTool(_redo, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
        EditorTopBarChrome.StyleBarTool(_zoomOut, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
        EditorTopBarChrome.StyleBarTool(_zoomIn, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
        LucideIcons.ApplyTo(addEvent, LucideIcons.CalendarPlus);
        EditorTopBarChrome.StyleBarTool(addEvent, AppTheme.TextPrimary, fontSize: 20, side: 40.0f, applyFontColors: true);
        ColorRect zoomDivider = _host.GetNode<ColorRect>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/ZoomGroupDivider");
        UiKit.ApplyDimRule(zoomDivider, 0.35f);
        zoomDivider.CustomMinimumSize = new Vector2(Math.Max(1.0f, AppTheme.S(1.0f)), AppTheme.S(22.0f));
        zoomDivider.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        zoomDivider.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        addEvent.TooltipText = Loc.T("Add event");
        EditorTopBarChrome.StyleBarTool(save, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
        StyleChatButton();
        EditorTopBarChrome.StyleBarPrimary(done);
        // The wording depends on _originalProgramArmed, so an imported automation that is not
        // armed is flagged as staying paused after Done.
        done.TooltipText = _originalProgramArmed ? Loc.T("Apply and return to the Builder") : Loc.T("Apply and return; this imported automation stays paused");
        UiKit.ApplyMonoLabel(_validationLabel, 11, AppTheme.Accent);
        _validationLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        _validationLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        LucideIcons.ApplyTo(_validationButton, LucideIcons.Info);
        EditorTopBarChrome.StyleBarTool(_validationButton, AppTheme.Red, fontSize: 19, side: 40.0f, applyFontColors: true);
        _validationButton.TooltipText = Loc.T("Show what the program still needs");
        // Runs after the label and button are styled, so the refreshed text and state land on the
        // final styling.
        RefreshValidationLabel();
        UiKit.ApplyTextButton(_zoomLabel, AppTheme.TextSecondary);
        _zoomLabel.CustomMinimumSize = AppTheme.Size(58, 42);   // width fits the widest zoom reading
        _undo.TooltipText = Loc.T("Undo program edit · Cmd/Ctrl+Z");
        _redo.TooltipText = Loc.T("Redo program edit · Shift+Cmd/Ctrl+Z");
        _zoomLabel.TooltipText = Loc.T("Reset zoom to 100%");
        _search.TooltipText = Loc.T("Search blocks · Cmd/Ctrl+F");
        _workspace.TooltipText = Loc.T("Wheel or pinch to zoom · left/middle-drag empty space to pan · right-drag to select");
        // Compact landscape drops the search font to 13, and the next line then lowers the minimum
        // height from 38 to a scaled 34.
        UiKit.ApplySearchField(_search, new Vector2(0, 38), compactLandscape ? 13 : 14);
        if (compactLandscape) _search.CustomMinimumSize = new Vector2(0, AppTheme.S(34.0f));
        _body.AddThemeConstantOverride("separation", 0);
        _host.GetNode<VBoxContainer>("RootMargin/Root").AddThemeConstantOverride("separation", 0);
        // Nominal widths of 246 and 300 are scaled by AppTheme, and SetPaneWidth adds the dock's
        // safe-side insets on top.
        ApplyPane(_libraryPanel, 246, EditorTopBarChrome.DockEdge.Left);
        ApplyPane(_inspectorPanel, 300, EditorTopBarChrome.DockEdge.Right);
        SetMargins("RootMargin/Root/Body/LibraryPanel/Pad", compactLandscape ? 10 : 14);
        SetMargins("RootMargin/Root/Body/InspectorPanel/Pad", 14);
        Label libraryTitle = _host.GetNode<Label>("RootMargin/Root/Body/LibraryPanel/Pad/Library/Title");
        UiKit.ApplyMonoLabel(libraryTitle, 12, AppTheme.TitleText);
        libraryTitle.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        _host.GetNode<Label>("RootMargin/Root/Body/InspectorPanel/Pad/Inspector/Title").Visible = false;
        UiKit.ApplyCardStyle(_emptyProgramCard, compactLandscape ? 20 : 24, compactLandscape ? 10 : 20);
        _emptyProgramCard.CustomMinimumSize = AppTheme.Size(compactTop ? 290 : 390, 0);
        _host.GetNode<VBoxContainer>("RootMargin/Root/Body/CenterSpacer/EmptyProgramState/EmptyProgramCard/Content")
            .AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(compactLandscape ? 4.0f : 8.0f)));
        _emptyProgramIcon.Text = LucideIcons.Zap;
        UiKit.ApplyIconLabel(_emptyProgramIcon, compactLandscape ? 18 : 26, AppTheme.TextSecondary);
        UiKit.ApplyMonoLabel(_emptyProgramTitle, compactLandscape ? 16 : 18, AppTheme.TextPrimary);
        UiKit.ApplyBodyLabel(_emptyProgramBody, compactLandscape ? 12 : 13, AppTheme.TextSecondary);
        _emptyProgramBody.HorizontalAlignment = HorizontalAlignment.Center;
        UiKit.ApplyDialogButton(_emptyProgramButton, true, false, false, false);
        // showLibrary is the exact negation of portraitTrays, so the library pane hides only when
        // the trays switch to their portrait arrangement.
        bool portraitTrays = compactTop && AppTheme.IsPortrait;
        bool showLibrary = !compactTop || !AppTheme.IsPortrait;
        _libraryPanel.Visible = showLibrary;
        // A compact layout that still shows the library, such as compact landscape, narrows it
        // from 246 to 200.
        if (compactTop && showLibrary) SetPaneWidth(_libraryPanel, 200, EditorTopBarChrome.DockEdge.Left);
        ApplyTrayLayout(portraitTrays);
        ApplyExpressionBarLayout(compactTop);
        ApplyBlockBarLayout(compactTop);
        // Compact layouts drop the inspector and the whole zoom group; the EDIT button set visible
        // below replaces the inspector.
        _inspectorPanel.Visible = !compactTop;
        _zoomOut.Visible = !compactTop;
        _zoomLabel.Visible = !compactTop;
        _zoomIn.Visible = !compactTop;
        // Must run after the zoom visibility changes, because the divider's visibility is read
        // from _zoomIn.
        RefreshZoomDivider();
        _mobileBlocks.Visible = false;   // the Blocks button stays hidden on every width
        _mobileInspector.Visible = compactTop;
        _mobileBlocks.Text = Loc.T("BLOCKS");
        _mobileInspector.Text = Loc.T("EDIT");
        // Hidden only when the layout is compact, not portrait and not mobile landscape, for
        // example a short desktop window.
        _craftLabel.Visible = (AppTheme.IsPortrait || !compactTop) || compactLandscape;
        // Undo shows in landscape and on any mobile device, while redo shows only in landscape, so
        // portrait mobile keeps undo alone.
        _undo.Visible = !AppTheme.IsPortrait || AppTheme.IsMobile;
        _redo.Visible = !AppTheme.IsPortrait;
        // Runs after the undo and redo visibility is settled.
        FitPortraitUndo();
        save.Visible = !compactTop;
        // Icons, styling and tooltips for the two mobile buttons are applied only in compact
        // layouts, and the Blocks button is styled here even though it stays hidden.
        if (compactTop)
        {
            LucideIcons.ApplyTo(_mobileBlocks, LucideIcons.Puzzle);
            LucideIcons.ApplyTo(_mobileInspector, LucideIcons.Pencil);
            EditorTopBarChrome.StyleBarTool(_mobileBlocks, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
            EditorTopBarChrome.StyleBarTool(_mobileInspector, AppTheme.TextSecondary, fontSize: 19, side: 40.0f, applyFontColors: true);
            _mobileBlocks.TooltipText = Loc.T("Add a block");
            _mobileInspector.TooltipText = Loc.T("Inspect selected item");
        }
    }
    private void RefreshZoomDivider()
    {
        // The divider shows only when both the zoom-in button and the add-event button are
        // visible.
        _host.GetNode<ColorRect>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/ZoomGroupDivider").Visible = _zoomIn.Visible
            && _host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/AddEventButton").Visible;
    }
    private void ApplyRootSafeAreaInsets()
    {
        _rootMargin.AddThemeConstantOverride("margin_top", 0);
        _rootMargin.AddThemeConstantOverride("margin_left", 0);
        _rootMargin.AddThemeConstantOverride("margin_right", 0);
        _rootMargin.AddThemeConstantOverride("margin_bottom", 0);
    }
    // Full-height dock panel.
    private static void ApplyPane(PanelContainer panel, float width, EditorTopBarChrome.DockEdge edge)
    {
        EditorTopBarChrome.StyleDock(panel, edge, 0f, 0f, true);
        // A width of zero or less leaves the pane's minimum width as StyleDock set it.
        if (width > 0) SetPaneWidth(panel, width, edge);
    }
    private static void SetPaneWidth(PanelContainer panel, float width, EditorTopBarChrome.DockEdge edge)
    {
        (int leftSide, int rightSide) = EditorTopBarChrome.SafeSides(edge);
        // The theme scales the nominal width, but the safe-side insets are added unscaled; width
        // 246 with sides (0, 12) gives the scaled 246 plus 12.
        panel.CustomMinimumSize = AppTheme.Size(width, 0f) + new Vector2(leftSide + rightSide, 0);
    }
    // The free canvas rect, cut off at the top of a visible tray while the expression dock shows.
    private Rect2 CanvasVisibleRect()
    {
        Rect2 rect = CanvasFreeRect();
        // When both trays are visible, the expression bar takes precedence over the block bar.
        Control? tray = _expressionBar?.Visible == true ? _expressionBar : _blockBar?.Visible == true ? _blockBar : null;
        if (_expressionDock != null && _expressionDock.Visible && tray != null)
        {
            // The tray's own top in canvas-local space.
            float cutoff = tray.GetGlobalRect().Position.Y - _workspace.GetGlobalRect().Position.Y;
            // The rect is cut only when the tray top lies strictly inside it, more than 1 unit
            // below its top; for a rect at y=0 with height 800 and a tray at 650, the height
            // becomes 650.
            if (cutoff > rect.Position.Y + 1.0f && cutoff < rect.End.Y)
                rect.Size = new Vector2(rect.Size.X, cutoff - rect.Position.Y);
        }
        return rect;
    }

    // Fit every card into view: zoom is capped at 1 and floored at the readable minimum. Content
    // that still overflows the visible rect is anchored at its top-left with padding.
    private void FitCanvas()
    {
        // An empty program resets to 100% zoom at the origin instead of fitting.
        if (_events.Count == 0) { _workspace.Zoom = 1.0f; _workspace.ScrollOffset = Vector2.Zero; return; }
        // Builds the bounding box of every GraphElement child in canvas coordinates, before zoom.
        Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
        foreach (Node node in _workspace.GetChildren())
        {
            if (node is not GraphElement element) continue;
            Vector2 size = GraphElementSize(element);
            min = min.Min(element.PositionOffset);
            max = max.Max(element.PositionOffset + size);
        }
        // No GraphElement children means min was never lowered; zoom and scroll are then left as
        // they are.
        if (min.X == float.MaxValue) return;
        Vector2 extent = max - min;
        Rect2 visible = CanvasVisibleRect();
        Vector2 padding = new(FitPadding(visible.Size.X, extent.X), FitPadding(visible.Size.Y, extent.Y));
        // Takes the smaller of the two axis ratios, caps it at 1, raises it to MinReadableFitZoom
        // and clamps it to the workspace limits. For example, a 1000x600 view, padding 40 and
        // extent 2000x400 give min(0.46, 1.3) = 0.46 before the floor.
        float zoom = Mathf.Clamp(Math.Max(Math.Min(1.0f, Math.Min((visible.Size.X - padding.X * 2.0f) / Math.Max(1.0f, extent.X), (visible.Size.Y - padding.Y * 2.0f) / Math.Max(1.0f, extent.Y))), MinReadableFitZoom), _workspace.ZoomMin, _workspace.ZoomMax);
        _workspace.Zoom = zoom;
        Vector2 viewport = extent * zoom;
        // Scroll so that the center of the content, scaled by zoom, lines up with the center of
        // the visible rect.
        Vector2 target = (min + max) * 0.5f * zoom - visible.GetCenter();
        // When the zoomed content plus padding overflows an axis by more than half a unit, that
        // axis anchors the content's top-left edge at padding from the visible rect's origin
        // instead of centring it.
        if (viewport.X + padding.X * 2.0f > visible.Size.X + 0.5f) target.X = min.X * zoom - padding.X - visible.Position.X;
        if (viewport.Y + padding.Y * 2.0f > visible.Size.Y + 0.5f) target.Y = min.Y * zoom - padding.Y - visible.Position.Y;
        _workspace.ScrollOffset = target;
    }

    /// <summary>
    /// Half the space left after showing the extent at the minimum readable zoom, clamped between a
    /// scaled 8 and a scaled FitCanvasPadding; overflowing content therefore gets the minimum
    /// padding.
    /// </summary>
    private static float FitPadding(float free, float extent) => Mathf.Clamp((free - extent * MinReadableFitZoom) * 0.5f, AppTheme.S(8.0f), AppTheme.S(FitCanvasPadding));

    // Refit unless the player has navigated this visit.
    private void RefitCanvasIfUntouched()
    {
        if (_workspace == null || _workspace.UserNavigated) return;
        // Resets the retry budget and arms the flag, then defers framing so it runs after the
        // current layout pass.
        _frameProgramAttempts = 0;
        _frameProgramOnReady = true;
        Callable.From(FrameProgramOnReady).CallDeferred();
    }

    private void OnCanvasFreeAreaResized()
    {
        Vector2 viewport = _host.GetViewportRect().Size;
        float freeHeight = _canvasFreeArea.Size.Y;
        // The previous viewport and free height are overwritten whether or not a refit happens, so
        // each check compares against the last resize seen.
        bool refit = CanvasRefitPolicy.ShouldRefit(viewport.X, viewport.Y, freeHeight, _freeAreaViewportSize.X, _freeAreaViewportSize.Y, _freeAreaHeight);
        _freeAreaViewportSize = viewport;
        _freeAreaHeight = freeHeight;
        if (refit) RefitCanvasIfUntouched();
    }

    // Waits (a few deferred retries) until the cards have a real size, then repairs overlaps and fits.
    private void FrameProgramOnReady()
    {
        // A deferred call that runs after framing has finished, and the flag was cleared, does
        // nothing.
        if (!_frameProgramOnReady) return;
        foreach (Node child in _workspace.GetChildren())
        {
            // A card of 1 unit or less on either axis counts as not yet measured; the
            // post-increment allows four re-queued attempts, after which framing goes ahead with
            // whatever sizes the cards have.
            if (child is GraphElement element && (element.Size.X <= 1.0f || element.Size.Y <= 1.0f) && _frameProgramAttempts++ < 4)
            {
                Callable.From(FrameProgramOnReady).CallDeferred();
                return;
            }
        }
        _frameProgramOnReady = false;
        SeparateOverlappingStacks();
        FitCanvas();
    }

    // Separate overlapping event stacks. A draft that was unchanged before the repair stays
    // unchanged after it, so merely opening a workable script cannot nag the player to save.
    private void SeparateOverlappingStacks()
    {
        string? beforeRepair = null;
        // If building the signature throws ArgumentException, beforeRepair stays null, and the
        // draft counts as clean only when the stored signature is also null.
        try { beforeRepair = DraftSignature(validateCraft: false); }
        catch (ArgumentException) { }
        bool wasClean = beforeRepair == _initialDraftSignature;
        List<DraftEvent> ordered = [];
        List<GraphElement> cards = [];
        List<StackBox> boxes = [];
        // The three lists are filled in step and drafts without a card on the canvas are skipped,
        // so one index refers to the same event in every list.
        foreach (DraftEvent draft in CanvasEvents)
        {
            GraphElement? card = _workspace.GetNodeOrNull<GraphElement>("Event_" + draft.Id);
            if (card == null) continue;
            Vector2 size = GraphElementSize(card);
            ordered.Add(draft);
            cards.Add(card);
            boxes.Add(new StackBox(card.PositionOffset.X, card.PositionOffset.Y, size.X, size.Y));
        }
        // The resolved boxes are read back by index, so they pair with the cards and drafts
        // through that shared index.
        StackBox[] resolved = StackLayoutSeparator.Separate(boxes, AppTheme.S(EventRevealTopInset));
        bool moved = false;
        for (int index = 0; index < resolved.Length; index++)
        {
            Vector2 offset = new((float)resolved[index].X, (float)resolved[index].Y);
            if (offset == cards[index].PositionOffset) continue;
            cards[index].PositionOffset = offset;
            // The draft's stored canvas position is kept in step with the card so the moved layout
            // is saved.
            ordered[index].CanvasX = offset.X; ordered[index].CanvasY = offset.Y;
            moved = true;
        }
        // The signature is re-baselined only when something moved and the draft matched its
        // initial signature before the repair; a draft that already had edits keeps its old
        // baseline.
        if (!moved || !wasClean) return;
        try { _initialDraftSignature = DraftSignature(validateCraft: false); }
        catch (ArgumentException) { }
    }

    private Rect2 CanvasFreeRect()
    {
        Rect2 global = _canvasFreeArea.GetGlobalRect();
        // Before the free area is laid out, its rect is degenerate, so the whole workspace rect
        // from its origin is used instead.
        if (global.Size.X <= 1.0f || global.Size.Y <= 1.0f) return new Rect2(Vector2.Zero, _workspace.Size);
        // Converts the free area's global rect into workspace-local coordinates.
        return new Rect2(global.Position - _workspace.GetGlobalRect().Position, global.Size);
    }

    private void SetMargins(string path, int amount)
    {
        Control node = _host.GetNode<MarginContainer>(path);
        // The same scaled and rounded value goes on all four sides.
        int value = Mathf.RoundToInt(AppTheme.S(amount));
        node.AddThemeConstantOverride("margin_left", value); node.AddThemeConstantOverride("margin_right", value);
        node.AddThemeConstantOverride("margin_top", value); node.AddThemeConstantOverride("margin_bottom", value);
    }

    private void RebuildAll()
    {
        // Validation runs before any region is rebuilt; the history buttons and operation chrome
        // are refreshed last, after the library, tray, workspace and inspector.
        ValidateDraft();
        RebuildLibrary();
        RefreshTrayIfStale();
        RebuildWorkspace();
        RebuildInspector();
        UpdateHistoryButtons();
        RefreshOperationChrome();
    }
}
