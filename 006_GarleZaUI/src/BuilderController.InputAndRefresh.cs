using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Community;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Net;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Order matters here: each branch that handles Escape returns, so earlier ones win (category
    /// bar, then EVA exit, launch-only, staging editor, transform dock, popups, text focus, then
    /// the general Escape chain).
    /// </summary>
    public void Input(InputEvent @event)
    {
        // Runs before the modal check, so part info can be dismissed even while a modal blocks the
        // rest of the input.
        DismissPartInfoOutside(@event);
        if (UiModal.IsBlockingInput)
            return;
        if (HandleFabOverflowInput(@event))
            return;
        // Category bar Escape is handled ahead of everything below, including leaving EVA.
        if (_categoryBarOpen && @event is InputEventKey categoryEscape && categoryEscape.Pressed
            && categoryEscape.Keycode == Key.Escape)
        {
            _categoryBarOpen = false;
            RefreshCategoryContext();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Key repeats are ignored so a held Escape can't leave EVA and then also go back a screen.
        if (ExternalWorldView &&
            Embedded?.ReturnToWorldGrid is { } worldGridReturnDuringEvaMode &&
            @event is InputEventKey exitEvaKey && exitEvaKey.Pressed && !exitEvaKey.Echo
            && exitEvaKey.Keycode == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            // A missing IsRocketGridActive delegate counts as false, so Escape falls back to
            // OnBack.
            if (Embedded.IsRocketGridActive?.Invoke() == true) worldGridReturnDuringEvaMode();
            else OnBack();
            return;
        }
        // In launch-only mode Escape is the only key acted on; every other event returns here
        // untouched.
        if (_launchOnly)
        {
            if (@event is InputEventKey escapeKey && escapeKey.Pressed && escapeKey.Keycode == Key.Escape)
            {
                OnBack();
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        // With the staging editor open only stage undo/redo and Escape apply. Ctrl+Shift+Z and
        // Ctrl+Y both redo, and Meta covers Cmd on macOS.
        if (StagingEditorOpen)
        {
            if (@event is InputEventKey undoKey && undoKey.Pressed)
            {
                var mod = undoKey.MetaPressed || undoKey.CtrlPressed;
                if (undoKey.Keycode == Key.Z && mod)
                {
                    if (undoKey.ShiftPressed) RedoStageEdit(); else UndoStageEdit();
                    GetViewport().SetInputAsHandled();
                    return;
                }
                if (undoKey.Keycode == Key.Y && mod)
                {
                    RedoStageEdit();
                    GetViewport().SetInputAsHandled();
                    return;
                }
                if (undoKey.Keycode == Key.Escape)
                {
                    CloseStagingDialog();
                    GetViewport().SetInputAsHandled();
                }
            }
            return;
        }
        // Releasing name focus does not consume the click, so it still reaches the canvas.
        if (@event is InputEventMouseButton mouseButton && mouseButton.Pressed)
            ReleaseNameFocusIfOutside(mouseButton.Position);
        if (@event is InputEventKey escape && escape.Pressed && escape.Keycode == Key.Escape && _transformDock != null)
        {
            GetViewport().SetInputAsHandled();
            SetTransformMode(false);
            return;
        }
        // Esc closes part settings, decal settings, and any other secondary popup the player currently has open.
        if (@event is InputEventKey popupEscape && popupEscape.Pressed && popupEscape.Keycode == Key.Escape
            && (_partSettingsPopup != null || _decalSurfacePopup != null || _decalSettingsPopup != null
                || _brushStudioPopup != null || _partInfoPopup != null))
        {
            // Every popup closer runs whichever one is open, so each must accept being called when
            // its popup is already closed.
            GetViewport().SetInputAsHandled();
            ClosePartSettingsPopup();
            CloseTransformDock();
            CloseDecalSurfacePopup();
            CloseDecalSettingsPopup();
            CloseBrushStudioPopup();
            HidePartInfo();
            return;
        }
        var focusOwner = GetViewport().GuiGetFocusOwner();
        // A focused text field keeps plain keystrokes; only Ctrl/Cmd save, load and part-search shortcuts
        // pull focus away from it.
        if (focusOwner != null && (focusOwner is LineEdit || focusOwner is TextEdit))
        {
            if (@event is InputEventKey focusedTextKey && focusedTextKey.Pressed)
            {
                if (focusedTextKey.Keycode == Key.Escape)
                {
                    GetViewport().SetInputAsHandled();
                    focusOwner.ReleaseFocus();
                    return;
                }
                // Falls back to the physical key when the layout gives no logical keycode.
                var pressed = focusedTextKey.Keycode != Key.None ? focusedTextKey.Keycode : focusedTextKey.PhysicalKeycode;
                var saveOrLoad = pressed is Key.O or Key.S;
                // Plain keys return unhandled so the text field receives them. Only Ctrl/Cmd with
                // O, S or the part-search shortcut drop focus and continue to the shortcuts below.
                if ((!focusedTextKey.MetaPressed && !focusedTextKey.CtrlPressed) ||
                    (!saveOrLoad && !IsPartSearchShortcut(focusedTextKey)))
                    return;
                focusOwner.ReleaseFocus();
            }
        }
        // Comes after the text-focus check so typing in a field never opens chat.
        if (TryOpenChat(@event))
            return;
        if (@event is InputEventKey key && key.Pressed)
        {
            var pressed = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
            // Returns without marking the event handled, so EVA movement still receives WASD.
            if (ExternalWorldView && !key.CtrlPressed && !key.MetaPressed && !key.AltPressed &&
                pressed is Key.W or Key.S or Key.A or Key.D)
            {
                return; // WASD crossing EVA/remote control must never edit the external rocket.
            }
            // Each Escape unwinds one level: paint flyout, then armed eyedropper or pending curve,
            // then the draw session, then the selection, then the edited section, and only then
            // leaves the builder.
            if (key.Keycode == Key.Escape)
            {
                GetViewport().SetInputAsHandled();
                if (IsDecalDrawModeActive && _paintFlyout != null) { ClosePaintFlyout(); return; }
                if (IsDecalDrawModeActive && (_eyedropperArmed || _paint?.HasCurve == true))
                {
                    _eyedropperArmed = false; _paint?.ClearCurve(); _canvas.QueueRedraw(); return;
                }
                if (IsDecalDrawModeActive) { FinishDrawSession(); return; }
                if (_selectedInstanceIds.Count > 0 || _selectedDecalInstanceId != null) { ClearSelection(); _canvas.QueueRedraw(); RefreshAll(); return; }
                if (EditingSection) { ActivateFrame(null); return; }
                OnBack();
                return;
            }
            // Paint shortcuts take plain, non-repeated keys only, so Ctrl+Z and the other chords
            // below still work while drawing.
            if (IsDecalDrawModeActive && !key.CtrlPressed && !key.MetaPressed && !key.AltPressed && !key.Echo
                && HandlePaintShortcut(key.Keycode))
            { GetViewport().SetInputAsHandled(); _canvas.QueueRedraw(); return; }
            if (IsPartSearchShortcut(key))
            {
                GetViewport().SetInputAsHandled();
                OpenPartSearch("");
                return;
            }
            if (!ExternalWorldView && TryNudgeKey(key))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            if (key.Keycode == Key.Delete || key.Keycode == Key.Backspace)
                DeleteSelected();
            var mod = key.MetaPressed || key.CtrlPressed;
            var keystroke = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
            // Marked handled before the Echo check, so a held chord is consumed but never repeats
            // its action.
            if (mod && keystroke is Key.A or Key.C or Key.S or Key.O or Key.V or Key.X or Key.Z or Key.Y)
            {
                GetViewport().SetInputAsHandled();
                if (key.Echo) return;
                switch (keystroke)
                {
                    case Key.A: SelectAllForShortcut(); break;
                    case Key.C: CopySelection(); break;
                    case Key.O: OpenLoadDialog(); break;
                    case Key.V: PasteSelectionAtPointer(); break;
                    case Key.S: SaveCurrent(); break;
                    case Key.Z: if (key.ShiftPressed) RedoDrawStrokeOrEdit(); else UndoDrawStrokeOrEdit(); break;
                    case Key.Y: RedoDrawStrokeOrEdit(); break;
                    // Cut deletes only when CopySelection reports success, so nothing is lost if
                    // the copy fails.
                    case Key.X when CopySelection(): DeleteSelected(); break;
                }
                return;
            }
            // Visibility shortcuts accept Alt; the layer shortcuts below reject it.
            if (!mod && HandleLayerVisibilityShortcut(key))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            if (!mod && !key.AltPressed && HandleLayerShortcut(key))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            // A live palette drag takes the transform keys ahead of the selection, so Q/E/WASD
            // turn the part being placed, not the placed parts.
            if (!mod && !key.AltPressed && !key.Echo &&
                (ExternalWorldView ? EvaBuildPlacingKey(key) : key.Keycode) is var placingKey &&
                TryReorientPalettePartDrag(placingKey))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            // The "is var" pattern always matches; it only names the EVA-mapped key. Keys that EVA
            // remapped are marked handled so the suit doesn't also act on them. Unmapped plain
            // keys stay unhandled.
            if (!mod && !key.AltPressed && !key.Echo &&
                (ExternalWorldView ? EvaBuildPlacingKey(key) : key.Keycode) is var transformPressed)
            {
                if (transformPressed != key.Keycode)
                    GetViewport().SetInputAsHandled();
                switch (transformPressed)
                {
                    case Key.Q: RotateSelectedCounterClockwise(); break;
                    case Key.E: RotateSelected(); break;
                    case Key.W or Key.S: FlipSelectedVertical(); break;
                    case Key.D or Key.A: FlipSelected(); break;
                    case Key.C: DuplicateSelected(); break;
                    default:
                        // A Key.None from the EVA mapping lands here and is still checked as a
                        // size key using the raw event.
                        var sizeDirection = SizeShortcutDirection(key);
                        if (sizeDirection != 0 && TryResizeSelected(sizeDirection)) GetViewport().SetInputAsHandled();
                        break;
                }
            }
        }
    }

    /// <summary>Maps EVA's keyboard intents onto the builder shortcuts: the EVA rotate actions become E/Q, while the
    /// other suit-turn actions and raw Q/E return <see cref="Key.None"/>. Any other key passes through unchanged.</summary>
    private static Key EvaBuildPlacingKey(InputEventKey key)
    {
        // Rotate actions are checked before the suit-turn actions, so a key bound to both rotates
        // the part.
        if (key.IsAction(EvaRotateAction)) return Key.E;
        if (key.IsAction(EvaRotateBackAction)) return Key.Q;
        foreach (var action in SuitTurnActions)
            if (key.IsAction(action)) return Key.None;
        // Raw Q/E yield Key.None so, in EVA, only the rotate actions rotate.
        return key.Keycode is Key.Q or Key.E ? Key.None : key.Keycode;
    }

    /// <summary>Turns or flips the palette part being dragged in response to a transform key. Returns false when no
    /// palette drag is live or the key is not a transform key.</summary>
    private bool TryReorientPalettePartDrag(Key keycode)
    {
        var controller = _canvas.Controller;
        if (!controller.IsDraggingPalettePart) return false;
        var (rotation, flippedV) = controller.PaletteDragOrientation;
        // Non-transform keys map to null, which leaves the drag orientation unchanged.
        var turned = keycode switch
        {
            Key.Q => PartOrientation.ComposeRotateCCW(rotation, flippedV),
            Key.E => PartOrientation.ComposeRotateCW(rotation, flippedV),
            Key.W or Key.S => PartOrientation.ComposeScreenFlipV(rotation, flippedV),
            Key.D or Key.A => PartOrientation.ComposeScreenFlipH(rotation, flippedV),
            _ => ((int Rotation, bool FlippedV)?)null,
        };
        if (turned is not { } orientation) return false;
        controller.SetPaletteDragOrientation(orientation);
        return true;
    }

    /// <summary>Maps a size-shortcut keypress onto its direction: -1 for the shrink keys (Minus / KP_Subtract), +1
    /// for the grow keys (Plus / Equal / KP_Add), 0 for any unrelated key. The keypad variants go straight through
    /// <see cref="InputEventKey.Keycode"/> because Godot doesn't normalize them into <see cref="Key.Minus"/>/<see cref="Key.Plus"/>.</summary>
    private static int SizeShortcutDirection(InputEventKey key)
    {
        // The physical checks catch layouts where the Minus or Equal key position types another
        // character.
        if (key.Keycode is Key.Minus or Key.KpSubtract || key.PhysicalKeycode is Key.Minus)
            return -1;
        if (key.Keycode is Key.Plus or Key.Equal or Key.KpAdd || key.PhysicalKeycode is Key.Equal)
            return 1;
        return 0;
    }

    public void Process(double delta)
    {
        // Embedded builders skip chat sync and the waiting-journey tick and only step validity.
        if (Embedded == null) { SyncChat(); TickWaitingJourney(); } else StepEmbeddedValidity();
        // Drop a target tab button that has been freed.
        if (_targetTabButton != null && !GodotObject.IsInstanceValid(_targetTabButton))
            _targetTabButton = null;
        // Red pulse on the target tab's font color, applied through the tracked color override.
        if (_targetTabButton != null)
        {
            // The phase advances 5 radians per second, one pulse every 2π/5 ≈ 1.26 s; t swings
            // between 0 and 1.
            _tabPulsePhase += delta * 5.0;
            var t = 0.5f + 0.5f * Mathf.Sin((float)_tabPulsePhase);
            var flash = AppTheme.Warning.Lerp(AppTheme.WarningBright, t);
            UiThemeBinding.AddUiColorOverride(_targetTabButton, "font_color", flash);
        }
        ProcessHistoryButtonRepeat(delta);
        ProcessLayerRowDrag();
        // Runs last so it sees state changed by the repeat and drag steps above.
        UpdateProcessEnabled();
    }

    private void UpdateProcessEnabled()
    {
        var enabled = _targetTabButton != null
            || _historyButtonRepeat.IsHeld
            || _layerDrag != null
            || Embedded != null
            || FrontendHost.Session is { IsNetworked: true };
        // Skips calling SetProcess when the wanted state has not changed.
        if (_processEnabled == enabled) return;
        _processEnabled = enabled;
        SetProcess(enabled);
    }

    /// <summary>
    /// Returns -1 when the active tab is not among the active tabs.
    /// </summary>
    private int ActiveTabIndex() => ActiveTabs().IndexOf(_activeTab);

    /// <summary>Full refresh — refreshes every model-driven widget purely from the current builder state, so it
    /// doesn't read any widget's old value. Call after every model change and whenever the active tab changes, so the UI always mirrors the blueprint.</summary>
    private void RefreshAll()
    {
        // Cleared first so a flush after this refresh does not run it again.
        _needsFullRefresh = false;
        LeaveOutUnavailableParts();
        // The hull issue is held and flashed only after UpdateIssues and ApplyEmbeddedChrome have
        // run.
        var hullIssue = AutoRebindProgramRoles();
        RefreshAutomationButton();

        var sw = Stopwatch.StartNew();
        _stagingEditor?.Refresh(true);
        // Each timing is its own segment. E.g. marks at 5, 12, 15 and 40 ms give staging=5,
        // stats=7, selStats=3, issues=25; issues spans transform fields through the flash.
        var tStaging = sw.ElapsedMilliseconds;

        UpdateStats();
        var tStats = sw.ElapsedMilliseconds - tStaging;
        UpdateSelectionStats();
        var tSel = sw.ElapsedMilliseconds - tStaging - tStats;
        RefreshTransformFields(false);
        UpdateIssues();
        ApplyEmbeddedChrome();
        if (hullIssue != null)
            FlashIssues(hullIssue);
        var tIssues = sw.ElapsedMilliseconds - tStaging - tStats - tSel;
        SyncLayerVisibility();
        RefreshFabVisibility();
        RefreshStyledInfoPanelIfOpen();
        _refreshSolidBurnPreview?.Invoke();

        var total = sw.ElapsedMilliseconds;
        // Logs only refreshes over 30 ms, and at most once per second.
        if (total > 30)
        {
            var now = (long)Godot.Time.GetTicksMsec();
            if (now - _lastRefreshLogTick > 1000)
            {
                _lastRefreshLogTick = now;
                GD.Print($"BUILDER refresh: total={total}ms staging={tStaging}ms stats={tStats}ms selStats={tSel}ms issues={tIssues}ms parts={_blueprint.Parts.Count}");
            }
        }

    }

    /// <summary>Defers the next <see cref="RefreshAll"/> to a safe point — one that doesn't run mid-drag,
    /// since a full refresh destroys the palette button the drag is anchored to.</summary>
    private void RefreshForDrag()
    {
        _needsFullRefresh = true;
    }

    /// <summary>Widget-only refresh after a pure selection change (<see cref="ClearSelection"/> / <see cref="SelectInstance"/>).
    /// Skips <see cref="RefreshAll"/>'s rocket stats, parts palette rebuild and staging widget rebuild — none of which
    /// read what selection is, so they can't have changed just because selection did.</summary>
    private void RefreshSelectionUi()
    {
        RefreshCustomSelectionAction();
        SyncSelectionLayerVisibility();
        UpdateSelectionStats();
        RefreshFabVisibility();
        RefreshStyledInfoPanelIfOpen();
    }

    /// <summary>Applies a queued refresh, if one is pending. Meant to be called at safe points (mouse release)
    /// to pick up drag-driven changes that were deferred during the drag.</summary>
    public void FlushDeferredRefresh()
    {
        if (_needsFullRefresh)
            RefreshAll();
    }

    internal void RefreshFabVisibility()
    {
        RefreshEmbeddedDeleteAction();
        RefreshEmbeddedWorldGridFab();
        // Delete and duplicate follow the primary part or decal id; rotate, flip and the settings
        // buttons follow the selection sets.
        var hasSelection = _selectedInstanceId != null || _selectedDecalInstanceId != null;
        var hasPartSelection = _selectedInstanceIds.Count > 0;
        var hasDecalSelection = _selectedDecalInstanceIds.Count > 0;
        SetFabRelevant(_deleteFab, hasSelection);
        // Rotate and flip both act on whatever is selected — a part and/or a decal — so they stay available whenever
        // anything is selected, and leave the toolbar once both are deselected.
        SetFabRelevant(_rotateFab, hasPartSelection || hasDecalSelection);
        SetFabRelevant(_flipFab, hasPartSelection || hasDecalSelection);
        SetFabRelevant(_flipVerticalFab, hasPartSelection || hasDecalSelection);
        SetFabRelevant(_duplicateFab, hasSelection);
        if (_transformFab != null)
        {
            SetFabRelevant(_transformFab, hasPartSelection);
            SyncTransformFab();
        }
        SetFabRelevant(_partSettingsFab, hasPartSelection);
        SetFabRelevant(_decalSurfaceFab, hasDecalSelection);
        SetFabRelevant(_decalSettingsFab, hasDecalSelection);
        SetFabRelevant(_decalEditFab, SelectedDecalIsEditable());

        var drawingDecal = IsDecalDrawModeActive;
        SetFabRelevant(_mirrorFab, !drawingDecal);
        SetFabRelevant(_stagingFab, !drawingDecal);
        if (_layersFab != null)
            SetFabRelevant(_layersFab, !drawingDecal);
        UpdatePartSettingsPopupState();
        UpdateTransformDockState();
        UpdateDecalSettingsPopupState();
        RefreshHistoryFabs();
        FitFabColumn();
    }

    internal void RefreshHistoryFabs()
    {
        if (_undoFab == null || _redoFab == null)
            return;
        // Undo and redo are both off while the staging editor is open, since it keeps its own
        // stage history.
        var drawing = StagingEditorOpen;
        var undoOff = drawing || !CanApplyHistoryAction(HistoryAction.Undo);
        var redoOff = drawing || !CanApplyHistoryAction(HistoryAction.Redo);
        // Assigns only on change to avoid redundant property sets.
        if (_undoFab.Disabled != undoOff) _undoFab.Disabled = undoOff;
        if (_redoFab.Disabled != redoOff) _redoFab.Disabled = redoOff;
    }

    private static void SetVisibleIfChanged(CanvasItem item, bool visible)
    {
        if (item.Visible != visible) item.Visible = visible;
    }

    /// <summary>The primary selected part instance, or null.</summary>
    public string SelectedInstanceId => _selectedInstanceId;

    /// <summary>True while the part settings popup is on screen and not closing.</summary>
    public bool PartSettingsOpen => _partSettingsPopup is { IsClosing: false } p && GodotObject.IsInstanceValid(p);

    public string SelectedDecalInstanceId => _selectedDecalInstanceId;
    public IReadOnlyCollection<string> SelectedInstanceIds => _selectedInstanceIds;
    public bool IsSelectedInstance(string instanceId) => _selectedInstanceIds.Contains(instanceId);
    /// <summary>Capture the full selection-related editor state (part ids, decal ids, primary).
    /// Used by undo/redo to restore UI state after a discrete edit.</summary>
    public SelectionSnapshot CaptureSelection() => new(
        _selectedInstanceId,
        _selectedDecalInstanceId,
        _selectedInstanceIds.ToArray(),
        _selectedDecalInstanceIds.ToArray());
    /// <summary>
    /// The primary and the part set are restored before SyncPrimarySelection so it sees the
    /// restored ids. Decals are refilled afterwards.
    /// </summary>
    public void RestoreSelection(SelectionSnapshot snap)
    {
        _selectedInstanceId = snap.Primary;
        _selectedDecalInstanceId = snap.Decal;
        _selectedInstanceIds.Clear();
        foreach (var id in snap.Parts) _selectedInstanceIds.Add(id);
        SyncPrimarySelection();
        _selectedDecalInstanceIds.Clear();
        foreach (var id in snap.Decals) _selectedDecalInstanceIds.Add(id);
        RefreshSelectionUi();
        _canvas?.QueueSelectionRedraw();
    }
    public bool IsSelectedDecal(string instanceId) => _selectedDecalInstanceIds.Contains(instanceId);
    public IReadOnlyCollection<string> SelectedDecalInstanceIds => _selectedDecalInstanceIds;
    public GridBlueprint Blueprint => _blueprint;
    public Texture2D ReferenceImageTexture => _referenceImageTexture;
    public Vector2I ReferenceImagePixelSize => _referenceImagePixelSize;
    public double ReferenceImageScale => _referenceImageScale;
    public double ReferenceImageOffsetXCells => _referenceImageOffsetXCells;
    public double ReferenceImageOffsetYCells => _referenceImageOffsetYCells;
    public float ReferenceImageOpacity => _referenceImageOpacity;
    public bool ReferenceImageAboveRocket => _referenceImageAboveRocket;
    public double ReferenceImageRotationDeg => _referenceImageRotationDeg;
    public bool MirrorMode => _mirrorMode;
    public double MirrorPlacementAxisX => EmbeddedMirrorAxisX();
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
}
