/*
 * Builds the column of floating action buttons (fabs) on the right edge of the builder canvas and
 * keeps it fitted to the canvas height. BuildFabColumn creates the rail, two button groups and the
 * fabs, then records a priority array, a parallel label array and per-fab relevance and overflow
 * flags. FitFabColumn reads those flags to pick a button size, show the highest-priority relevant
 * fabs and route the rest to an overflow button. It runs on each canvas resize and from
 * LayoutSelectionPanel. Undo and redo also repeat while held: a hold handler starts a repeat
 * timer, each due tick applies one step, and suppression flags stop the Pressed event fired on
 * release from applying one more. History actions go to the decal paint history while draw mode is
 * active, and to the builder history otherwise.
 */
using System;
using System.Linq;
using Godot;
using GLoc = GarleZa.Loc;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Each call adds another FitFabColumn subscription to the canvas Resized event. The priority
    /// and flag arrays are built only after every fab exists, so their order matches the fields
    /// assigned here.
    /// </summary>
    private void BuildFabColumn()
    {
      // Ignore on the rail, host, column and spacer lets clicks on empty parts of the column fall
      // through to the canvas, while the buttons still receive input.
      _fabRail = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
      _fabRail.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.RightWide);
      _fabRail.GrowHorizontal = Control.GrowDirection.Begin; // a fitted-down rail would grow back past the edge
      UiThemeBinding.AddUiStyleboxOverride(_fabRail, "panel", new StyleBoxEmpty());
      _canvasHost.AddChild(_fabRail);
      var fabHost = new MarginContainer();
      _fabHost = fabHost;
      fabHost.MouseFilter = Control.MouseFilterEnum.Ignore;
      fabHost.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(8)));
      _fabRail.AddChild(fabHost);
      // FitFabColumn returns early until the overflow button exists, so a resize during
      // construction does not fit a half-built column.
      _canvasHost.Resized += FitFabColumn;

      _fabColumn = new VBoxContainer();
      _fabColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
      _fabColumn.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
      _fabColumn.MouseFilter = Control.MouseFilterEnum.Ignore;
      fabHost.AddChild(_fabColumn);

      // Spacer pushes the groups to the bottom of the column.
      var spacer = new Control();
      spacer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
      spacer.MouseFilter = Control.MouseFilterEnum.Ignore;
      _fabColumn.AddChild(spacer);

      // Selection-dependent tools first, then the standing tools.
      _selectionFabGroup = NewFabGroup();
      _fabColumn.AddChild(_selectionFabGroup);
      _alwaysFabGroup = NewFabGroup();
      _fabColumn.AddChild(_alwaysFabGroup);
      _rotateFab = MakeIconFab(LucideIcons.RotateCw, RotateFabTooltip, () => RotateSelected(), useIconFont: true);
      _selectionFabGroup.AddChild(_rotateFab);
      _flipFab = MakeRocketFlipFab(false, GLoc.T("Flip part left/right"), () => FlipSelected());
      _selectionFabGroup.AddChild(_flipFab);
      _flipVerticalFab = MakeRocketFlipFab(true, GLoc.T("Flip part top/bottom"), () => FlipSelectedVertical());
      _selectionFabGroup.AddChild(_flipVerticalFab);
      _duplicateFab = MakeIconFab(LucideIcons.CopyPlus, GLoc.T("Duplicate"), () => DuplicateSelected(), useIconFont: true);
      _selectionFabGroup.AddChild(_duplicateFab);
      _transformFab = MakeIconFab(LucideIcons.Scaling, GLoc.T("Transform: off"), () => ToggleTransformMode(), useIconFont: true);
      _transformFab.Name = "TransformFab";
      _transformFab.ToggleMode = true;
      _selectionFabGroup.AddChild(_transformFab);
      _partSettingsFab = MakeIconFab(LucideIcons.Settings, GLoc.T("Part settings"), () => TogglePartSettingsPopup(), useIconFont: true);
      _partSettingsFab.ToggleMode = true;
      _selectionFabGroup.AddChild(_partSettingsFab);
      _decalSurfaceFab = MakeIconFab(LucideIcons.ChevronsDown, GLoc.T("Choose decal surface"), () => OpenSelectedDecalSurfaceMenu(), useIconFont: true);
      _selectionFabGroup.AddChild(_decalSurfaceFab);
      _decalSettingsFab = MakeIconFab(LucideIcons.Settings, GLoc.T("Decal settings"), () => ToggleDecalSettingsPopup(), useIconFont: true);
      _selectionFabGroup.AddChild(_decalSettingsFab);
      _decalEditFab = MakeIconFab(LucideIcons.Pencil, GLoc.T("Edit text or drawing (double-click the decal)"), () => EditSelectedDecal(), useIconFont: true);
      _selectionFabGroup.AddChild(_decalEditFab);
      _deleteFab = MakeIconFab(LucideIcons.Trash, GLoc.T("Delete selection"), () => DeleteSelected(), danger: true, useIconFont: true);
      _selectionFabGroup.AddChild(_deleteFab);
      // The mirror fab has no Pressed action. Its state changes only through Toggled, so
      // SetMirrorMode can refuse an enable and push the button back up.
      _mirrorFab = MakeIconFab(LucideIcons.FlipHorizontal, GLoc.T("Mirror placement"), null, useIconFont: true);
      _mirrorFab.ToggleMode = true;
      _mirrorFab.Toggled += SetMirrorMode;
      // Applies the current _mirrorMode to the button's pressed state and tooltip before any
      // toggle happens, because SetPressedNoSignal does not raise Toggled.
      SetMirrorMode(_mirrorMode);
      _alwaysFabGroup.AddChild(_mirrorFab);
      // The world-grid fab exists only when an embedding host supplies a return callback. It is
      // later moved to the front of the priority order.
      if (Embedded?.ReturnToWorldGrid is not null)
      {
         _embeddedWorldGridFab = MakeIconFab(LucideIcons.Globe, GLoc.T("WORLD GRID"), () => ReturnToEmbeddedWorldGrid(), useIconFont: true);
         _embeddedWorldGridFab.Name = "WorldGridFab";
         _embeddedWorldGridFab.ToggleMode = true;
         _alwaysFabGroup.AddChild(_embeddedWorldGridFab);
      }
      _undoFab = MakeIconFab(LucideIcons.Undo, GLoc.T("Undo"), () => OnHistoryButtonPressed(HistoryAction.Undo), useIconFont: true);
      // The hold handler drives the repeat. Pressed still fires on release and is filtered by the
      // suppression flags in OnHistoryButtonPressed.
      AttachHistoryButtonRepeat(_undoFab, HistoryAction.Undo);
      _alwaysFabGroup.AddChild(_undoFab);
      _redoFab = MakeIconFab(LucideIcons.Redo, GLoc.T("Redo"), () => OnHistoryButtonPressed(HistoryAction.Redo), useIconFont: true);
      AttachHistoryButtonRepeat(_redoFab, HistoryAction.Redo);
      _alwaysFabGroup.AddChild(_redoFab);
      _stagingFab = MakeIconFab(LucideIcons.Layers, GLoc.T("Staging"), () =>
      {
         UiAudio.Instance?.PlayClick();
         ToggleStagingPanel();
         SyncStagingFab();
      }, useIconFont: true);
      _stagingFab.Name = "StagingFab";
      _stagingFab.ToggleMode = true;
      _alwaysFabGroup.AddChild(_stagingFab);
      var layersFab = MakeIconFab(LucideIcons.Eye, GLoc.T("Layers"), () => ToggleLayersPanel(), useIconFont: true);
      layersFab.Name = "LayersFab";
      layersFab.ToggleMode = true;
      _layersFab = layersFab;
      _alwaysFabGroup.AddChild(layersFab);
      SyncLayersFab();
      // The precision fab has no glyph text and no icon font. Its face is drawn by the
      // BuilderPrecisionLegend child, and a left click steps forward through the precision levels.
      _precisionFab = MakeIconFab("", GLoc.T("Placement precision: tap to change"), () =>
      {
         UiAudio.Instance?.PlayClick();
         SetPrecision(BuilderFinePlacement.Next(Precision));
      }, useIconFont: false);
      _precisionFab.Name = "PrecisionFab";
      _precisionLegend = new BuilderPrecisionLegend { Name = "Legend" };
      _precisionFab.AddChild(_precisionLegend);
      // A right click steps backward. AcceptEvent marks the event handled so it goes no further.
      _precisionFab.GuiInput += ev =>
      {
         if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
         {
            _precisionFab.AcceptEvent();
            UiAudio.Instance?.PlayClick();
            SetPrecision(BuilderFinePlacement.Previous(Precision));
         }
      };
      // Runs after the legend is attached, because SyncPrecisionFab writes the letter and unit
      // into _precisionLegend.
      StylePrecisionFab();
      _alwaysFabGroup.AddChild(_precisionFab);
      _fabOverflowButton = MakeIconFab(LucideIcons.Ellipsis, GLoc.T("More tools"), () => OpenFabOverflowMenu(), useIconFont: true);
      // Starts hidden. Only FitFabColumn shows it, and only when some relevant fab does not fit.
      _fabOverflowButton.Visible = false;
      _alwaysFabGroup.AddChild(_fabOverflowButton);

      // Earlier entries keep their visibility when space runs out. _fabLabels must stay
      // index-aligned with this array, and the overflow button itself is not part of it.
      _fabPriority = new[]
      {
         _rotateFab, _flipFab, _flipVerticalFab, _duplicateFab,
         _transformFab!, _partSettingsFab!, _decalEditFab!, _decalSurfaceFab!, _decalSettingsFab!, _deleteFab,
         _mirrorFab!, _undoFab!, _redoFab!, _precisionFab!, layersFab, _stagingFab!,
      };
      _fabLabels = new[]
      {
         GLoc.T("ROTATE 90°"), GLoc.T("FLIP LEFT/RIGHT"), GLoc.T("FLIP TOP/BOTTOM"), GLoc.T("DUPLICATE"),
         GLoc.T("TRANSFORM"), GLoc.T("PART SETTINGS"), GLoc.T("EDIT DECAL"), GLoc.T("DECAL SURFACE"), GLoc.T("DECAL SETTINGS"), GLoc.T("DELETE"),
         GLoc.T("MIRROR PLACEMENT"), GLoc.T("UNDO"), GLoc.T("REDO"), GLoc.T("PLACEMENT PRECISION"), GLoc.T("LAYERS"), GLoc.T("STAGING"),
      };
      if (_embeddedWorldGridFab is not null)
      {
         // Both arrays are prepended together so labels stay aligned, and the world-grid fab gets
         // the highest priority.
         _fabPriority = new[] { _embeddedWorldGridFab }.Concat(_fabPriority).ToArray();
         _fabLabels = new[] { GLoc.T("WORLD GRID") }.Concat(_fabLabels).ToArray();
      }
      // Both flag arrays are indexed like _fabPriority. Relevance starts from each fab's current
      // Visible value and is then updated through SetFabRelevant.
      _fabRelevant = new bool[_fabPriority.Length];
      _fabOverflowed = new bool[_fabPriority.Length];
      for (int i = 0; i < _fabPriority.Length; i++) _fabRelevant[i] = _fabPriority[i].Visible;
    }

    private VBoxContainer NewFabGroup()
    {
      var group = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
      // ShrinkEnd keeps each group at its natural width against the right side of the column.
      group.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
      group.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
      return group;
    }

    private void SetMirrorMode(bool enabled)
    {
      // While a frame group is being edited (_activeFrameId set), enabling is refused. The request
      // is remembered in _mirrorBeforeGroupEdit, and the user sees a flash message, so the button
      // pops back to off.
      if (enabled && _activeFrameId != null)
      {
         _mirrorBeforeGroupEdit = true;
         enabled = false;
         FlashIssues(GLoc.T("mirror works on the main grid"));
      }
      _mirrorMode = enabled;
      if (_mirrorFab is not null)
      {
         // SetPressedNoSignal avoids re-entering this method through the Toggled subscription.
         _mirrorFab.SetPressedNoSignal(enabled);
         _mirrorFab.TooltipText = enabled ? GLoc.T("Mirror: on") : GLoc.T("Mirror: off");
      }
      _canvas?.QueueRedraw();
    }

    private Button MakeIconFab(string glyph, string tooltip, Action? onPressed, bool danger = false, bool useIconFont = true)
    {
      var btn = new Button
      {
         Text = glyph,
         TooltipText = tooltip,
      };
      // Without the override the button keeps the theme font, so plain text glyphs render
      // normally.
      if (useIconFont) btn.AddThemeFontOverride("font", LucideIcons.Font);
      StyleIconFab(btn, danger);
      // A null action is allowed for fabs that handle state through another signal, such as
      // mirror's Toggled.
      if (onPressed is not null) btn.Pressed += onPressed;
      return btn;
    }

    private void AttachHistoryButtonRepeat(Button button, HistoryAction action)
    {
      button.AddChild(new TouchHoldHandler(button, held => SetHistoryButtonHeld(action, held)));
    }

    private void SetHistoryButtonHeld(HistoryAction action, bool held)
    {
      // A hold start clears any leftover suppression from an earlier hold. Repeat starts only if
      // the action can run now, so holding undo with empty history does nothing.
      if (held)
      {
         SetHistoryPressSuppressed(action, false);
         if (!CanApplyHistoryAction(action)) return;
         _heldHistoryAction = action;
         _historyButtonRepeat.Press();
         UpdateProcessEnabled();
         return;
      }
      // Only the release of the held action stops the repeat. Releasing redo while undo is held is
      // ignored.
      if (_heldHistoryAction != action) return;
      _heldHistoryAction = HistoryAction.None;
      _historyButtonRepeat.Release();
      UpdateProcessEnabled();
    }

    private void OnHistoryButtonPressed(HistoryAction action)
    {
      // Swallows the one Pressed event that follows a hold during which the repeat already applied
      // steps. For example, holding undo through three ticks undoes three steps; the release press
      // only clears the flag. A quick tap has no tick, so the flag stays false and the press
      // undoes once.
      if (IsHistoryPressSuppressed(action))
      {
         SetHistoryPressSuppressed(action, false);
         return;
      }
      ApplyHistoryAction(action);
    }

    private void ProcessHistoryButtonRepeat(double delta)
    {
      // Tick returns true only when a repeat step is due on this frame.
      if (!_historyButtonRepeat.Tick(delta)) return;
      var action = _heldHistoryAction;
      if (!ApplyHistoryAction(action))
      {
         StopHistoryButtonRepeat();
         return;
      }
      // From here on, the release press for this action is swallowed.
      SetHistoryPressSuppressed(action, true);
      // Stops as soon as the history runs out, so the timer does not keep ticking on a spent
      // action.
      if (!CanApplyHistoryAction(action))
      {
         StopHistoryButtonRepeat();
      }
    }

    private void StopHistoryButtonRepeat()
    {
      _heldHistoryAction = HistoryAction.None;
      _historyButtonRepeat.Release();
    }

    private bool ApplyHistoryAction(HistoryAction action)
    {
      if (!CanApplyHistoryAction(action)) return false;
      // In decal draw mode the step goes to the paint history instead of the builder history. That
      // path plays no click sound.
      if (IsDecalDrawModeActive)
      {
         if (action == HistoryAction.Undo) PaintUndo();
         else PaintRedo();
         return true;
      }

      if (action == HistoryAction.Undo) Undo();
      else Redo();
      UiAudio.Instance?.PlayClick();
      return true;
    }

    private bool CanApplyHistoryAction(HistoryAction action)
    {
      // Both checks follow the same draw-mode switch as ApplyHistoryAction, so the repeat never
      // tests one history and steps the other. HistoryAction.None, or any other value, reports
      // false.
      if (action == HistoryAction.Undo) return IsDecalDrawModeActive ? PaintCanUndo : CanUndo;
      if (action == HistoryAction.Redo) return IsDecalDrawModeActive ? PaintCanRedo : CanRedo;
      return false;
    }

    private bool PaintCanUndo
    {
      get
      {
         var p = _paint;
         // A busy painter or one holding a curve also counts as undoable, besides a non-empty undo
         // stack.
         return p is not null && (p.CanUndo || p.IsBusy || p.HasCurve);
      }
    }

    private bool PaintCanRedo
    {
      get
      {
         var p = _paint;
         return p is not null && p.CanRedo;
      }
    }

    private bool IsHistoryPressSuppressed(HistoryAction action) => action switch
    {
      HistoryAction.Undo => _suppressUndoPress,
      HistoryAction.Redo => _suppressRedoPress,
      _ => false,
    };

    private void SetHistoryPressSuppressed(HistoryAction action, bool suppressed)
    {
      if (action == HistoryAction.Undo) _suppressUndoPress = suppressed;
      if (action == HistoryAction.Redo) _suppressRedoPress = suppressed;
    }

    private Button MakeRocketFlipFab(bool vertical, string tooltip, Action onPressed)
    {
      string glyph = vertical ? LucideIcons.ArrowUpDown : LucideIcons.ArrowLeftRight;
      return MakeIconFab(glyph, tooltip, onPressed, useIconFont: true);
    }

    private static void StyleIconFab(Button btn, bool danger, bool bag = false)
    {
      // Sizes are scaled through AppTheme.S. FitFabColumn later overrides the minimum size and
      // glyph size for fabs in the column.
      float size = AppTheme.S(40f);
      btn.CustomMinimumSize = new Vector2(size, size);
      btn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
      btn.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
      btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(danger ? 18 : FabIconSize));
      // The danger flag is stored as metadata so SizeFab can give these fabs a smaller glyph on
      // every refit.
      btn.SetMeta(FabDangerMeta, danger);
      // Glyph color priority: danger first, then bag, then the normal text color. Hover keeps that
      // color for danger and bag fabs.
      UiColor glyphColor = danger ? AppTheme.Danger : bag ? AppTheme.WarningBright : AppTheme.TextPrimary;
      UiThemeBinding.AddUiColorOverride(btn, "font_color", glyphColor);
      UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", danger || bag ? glyphColor : AppTheme.TextPrimary);
      UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", AppTheme.Accent);
      UiThemeBinding.AddUiColorOverride(btn, "font_hover_pressed_color", AppTheme.Accent);
      UiThemeBinding.AddUiColorOverride(btn, "font_disabled_color", AppTheme.DisabledColor(glyphColor));
      var normal = UiKit.RoundBox(AppTheme.Surface, AppTheme.EdgeColor(0.14f, 0.20f), cornerRadius: 6);
      UiThemeBinding.AddUiStyleboxOverride(btn, "normal", normal);
      // Disabled fabs keep the normal box; only their glyph color dims through
      // font_disabled_color.
      UiThemeBinding.AddUiStyleboxOverride(btn, "disabled", normal);
      UiThemeBinding.AddUiStyleboxOverride(btn, "hover",
         UiKit.RoundBox(AppTheme.SurfaceRaised, AppTheme.EdgeColor(0.24f, 0.30f), cornerRadius: 6));
      // Active tools tint the face as well as the glyph.
      var active = AppTheme.LitBox(AppTheme.Accent, 6f);
      active.BgColor = FabOnFill;
      UiThemeBinding.AddUiStyleboxOverride(btn, "pressed", active);
      UiThemeBinding.AddUiStyleboxOverride(btn, "hover_pressed", active);
      // With an empty focus box and focus disabled, a clicked fab shows no focus ring and does not
      // take keyboard focus.
      UiThemeBinding.AddUiStyleboxOverride(btn, "focus", AppTheme.EmptyFocus());
      UiFocus.DisableFor(btn);
    }

    /// <summary>
    /// The pressed fill is the surface color moved 14% toward the accent, using the plain surface
    /// in one theme mode and the raised surface in the other.
    /// </summary>
    private static UiColor FabOnFill => AppTheme.ForModes(AppTheme.Surface.Lerp(AppTheme.Accent, 0.14f), AppTheme.SurfaceRaised.Lerp(AppTheme.Accent, 0.14f));

    private void StylePrecisionFab()
    {
      if (_precisionFab is null) return;
      StyleIconFab(_precisionFab, danger: false);
      SyncPrecisionFab();
    }

    private void SyncPrecisionFab()
    {
      // The validity check covers a precision fab that has already been freed.
      if (_precisionFab is null || !GodotObject.IsInstanceValid(_precisionFab)) return;
      bool snapped = Precision == PlacementPrecision.Grid;
      string letter = BuilderFinePlacement.ShortLabel(Precision);
      // The unit suffix is dropped at Grid precision.
      _precisionLegend?.Set(letter, snapped ? "" : "m", snapped);
      _precisionFab.TooltipText = GLoc.F("Placement precision: {0}", BuilderFinePlacement.Label(Precision));
    }

    /// <summary>Keeps the staging toggle in step with the staging editor.</summary>
    private void SyncStagingFab()
    {
      if (_stagingFab is null || !GodotObject.IsInstanceValid(_stagingFab)) return;
      // The state is written only when it differs, and without a signal, so the toggle follows
      // StagingEditorOpen, including when the panel failed to open after a click.
      if (_stagingFab.ButtonPressed != StagingEditorOpen) _stagingFab.SetPressedNoSignal(StagingEditorOpen);
    }

    private void LayoutSelectionPanel()
    {
      // The selection panel is 270 scaled units wide in compact layouts and 240 otherwise. The
      // column is then refitted for the changed layout.
      if (_selectionPanel != null) _selectionPanel.CustomMinimumSize = AppTheme.Size(AppTheme.IsCompact ? 270f : 240f, 0f);
      FitFabColumn();
    }

    private void SetFabRelevant(Button fab, bool relevant)
    {
      // Fabs in the priority list only get their flag updated, and take effect at the next
      // FitFabColumn. Any other button is shown or hidden directly.
      int i = Array.IndexOf(_fabPriority!, fab);
      if (i < 0) SetVisibleIfChanged(fab, relevant);
      else _fabRelevant![i] = relevant;
    }

    /// <summary>
    /// Sizes the column and decides, within what the rail can show, which relevant fabs stay visible.
    /// Fabs earlier in the priority order win; the rest move into the overflow menu. Fabs shrink to the
    /// smaller sizes before any of them is hidden.
    /// </summary>
    private void FitFabColumn()
    {
      ApplyPaletteDockSidePadding();
      // Skips fitting until the column is fully built.
      if (_fabHost == null || _selectionFabGroup == null || _alwaysFabGroup == null || _fabOverflowButton == null) return;
      int edge = Mathf.RoundToInt(AppTheme.S(12));
      bool landscapeRail = LandscapeFabRail;
      int railMargin = Mathf.RoundToInt(AppTheme.S(8));
      // Right margin: 8 on the mobile landscape rail, the palette caption height when the
      // inspector is docked on the right, and 12 otherwise.
      int rightMargin = landscapeRail ? railMargin : RightInspectorDocked ? Mathf.RoundToInt(AppTheme.S(PaletteTileCaptionBaseHeight)) : edge;
      if (!RightInspectorDocked)
      {
         // When the inspector is not docked on the right, the column sits at the screen edge, so
         // the third safe-area inset from InsetsPx is added.
         rightMargin += UiSafeArea.InsetsPx().Item3;
      }
      SetMarginIfChanged(_fabHost, "margin_left", railMargin);
      SetMarginIfChanged(_fabHost, "margin_right", rightMargin);
      SetMarginIfChanged(_fabHost, "margin_top", edge);
      SetMarginIfChanged(_fabHost, "margin_bottom", edge);
      float room = _canvasHost.Size.Y - edge * 2;
      // With no usable height, the current visibility is left as it is.
      if (room <= 0) return;
      int relevant = 0;
      for (int i = 0; i < _fabRelevant!.Length; i++) if (_fabRelevant[i]) relevant++;
      int sep = _fabColumn.GetThemeConstant("separation");
      float touch = AppTheme.IsMobile ? 44f : 0f;
      // Side is in unscaled units. The landscape rail uses at least 40, or 44 on mobile. Portrait
      // mobile uses FabSideTouch, and desktop uses 40.
      float side = landscapeRail ? Math.Max(40f, touch) : AppTheme.IsMobile ? FabSideTouch : 40f;
      int capacity = FabCapacity(room, side, sep);
      if (!landscapeRail)
      {
         // Outside the landscape rail, the button shrinks first to 40 and then to FabSideTight,
         // never below the touch minimum, and only while the relevant fabs still exceed capacity.
         foreach (float shrink in new[] { 40f, FabSideTight })
         {
            float s = Math.Max(shrink, touch);
            if (relevant > capacity && s < side) { side = s; capacity = FabCapacity(room, side, sep); }
         }
      }
      // On a canvas shorter than 160 scaled units, at most 4 fabs fit when more than 3 are
      // relevant, otherwise 3.
      if (_canvasHost.Size.Y < AppTheme.S(160f)) capacity = Math.Min(capacity, relevant > 3 ? 4 : 3);
      // The overflow fab only claims a slot when something is actually hidden; the guidance fab keeps
      // its slot ahead of the other tools.
      int maxVisible = relevant <= capacity ? relevant : Math.Max(0, capacity - 1);
      Button? guidance = GuidanceFab;
      int guidanceIdx = Array.IndexOf(_fabPriority!, guidance);
      // The guidance fab is forced visible only when it is in the priority list, relevant, and at
      // least one slot exists. It uses one of the maxVisible slots.
      if (maxVisible == 0 || guidanceIdx < 0 || !_fabRelevant![guidanceIdx]) guidance = null;
      int realSlots = maxVisible - (guidance is not null ? 1 : 0);
      int visible = 0;
      float sizePx = AppTheme.S(side);
      var fabSize = new Vector2(sizePx, sizePx);
      // The glyph scales with the side: 20 at side 40, so side 44 gives 22 before FontSize
      // applies.
      int glyphPx = AppTheme.FontSize(Mathf.RoundToInt(20 * side / 40f));
      int overflowed = 0;
      for (int i = 0; i < _fabPriority.Length; i++)
      {
         var fab = _fabPriority[i];
         bool show = _fabRelevant[i] && (fab == guidance || visible < realSlots);
         // overflowed is incremented for each shown fab, guidance included. Comparing it with
         // relevant below shows whether anything was hidden.
         if (show) overflowed++;
         if (show && fab != guidance) visible++;
         // Marks fabs that are relevant but did not fit; hidden, irrelevant fabs are not marked.
         _fabOverflowed![i] = _fabRelevant[i] && !show;
         SetVisibleIfChanged(fab, show);
         // Hidden fabs are sized too, so they already match the column when they reappear.
         SizeFab(fab, fabSize, glyphPx);
      }
      SetVisibleIfChanged(_fabOverflowButton, overflowed < relevant);
      SizeFab(_fabOverflowButton, fabSize, glyphPx);
      _selectionFabGroup.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
      _alwaysFabGroup.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
      // Once every relevant fab fits, an open overflow menu is closed.
      if (overflowed == relevant) _fabOverflowMenu?.Close();
    }

    /// <summary>Applies the column's fab size and glyph size; danger fabs get a slightly smaller glyph.</summary>
    private void SizeFab(Button fab, Vector2 size, int glyph)
    {
      // Each property is written only when it differs, to avoid needless layout work on every
      // resize.
      if (fab.CustomMinimumSize != size) fab.CustomMinimumSize = size;
      // The precision fab's face is its legend, so only its box size is set.
      if (fab == _precisionFab) return;
      // Danger fabs get a glyph 2 scaled units smaller than the rest of the column.
      if (fab.HasMeta(FabDangerMeta) && fab.GetMeta(FabDangerMeta).AsBool()) glyph -= Mathf.RoundToInt(AppTheme.S(2f));
      if (fab.GetThemeFontSize("font_size") != glyph) fab.AddThemeFontSizeOverride("font_size", glyph);
    }

    /// <summary>
    /// True only when an inspector dock exists, is not closing and is not docked at the bottom.
    /// </summary>
    private bool RightInspectorDocked => _inspectorDock is { IsClosing: false, IsBottomDock: false };

    /// <summary>Mobile landscape rail.</summary>
    private static bool LandscapeFabRail => AppTheme.IsMobile && !AppTheme.IsPortrait;

    private void SyncPartSettingsFab()
    {
      if (_partSettingsFab == null || !GodotObject.IsInstanceValid(_partSettingsFab)) return;
      var popup = _partSettingsPopup;
      // Counts as open only when the popup exists, is still a valid object and is not closing.
      bool open = popup is { } p && GodotObject.IsInstanceValid(p) && !p.IsClosing;
      if (_partSettingsFab.ButtonPressed != open) _partSettingsFab.SetPressedNoSignal(open);
    }

    private static int FabCapacity(float room, float side, int sep)
    {
      // The count is floor((room - sep) / (scaled side + sep)). For example, room 400, scaled side
      // 40 and sep 6 give floor(394 / 46) = 8.
      return Mathf.FloorToInt((room - sep) / (AppTheme.S(side) + sep));
    }
}
