/*
 * Handles two builder tasks. The first is showing a searched part in the palette: it picks a tab
 * and size step, sets a glow deadline and scrolls to the part's tile on a later frame. The second
 * is the part settings dock: it opens and closes the dock, rebuilds it when the selection key
 * changes, and fills it from the selected parts. RevealPalettePart sets _foundPartId and
 * _foundUntilMsec, and FoundPaletteTile, ApplyFoundHighlight and TryRevealFoundTile all read them.
 * TryRevealFoundTile re-queues itself on each process frame until the tile's layout holds steady
 * or its tries run out. The dock's fields (_partSettingsPopup, its root, scroll and selection key)
 * are set in OpenPartSettingsPopup and cleared together by its Closing handler and by
 * ClosePartSettingsPopup.
 */
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Shows a found part in the palette, switching tab and size step where needed.
    /// Nothing is placed; the part's tile is lit and brought into view.
    /// </summary>
    private void RevealPalettePart(PartSearch.Entry entry)
    {
        // Nothing happens unless the host node is still valid and in the scene tree and the
        // palette exists.
        if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree() || _palette == null)
        {
            return;
        }

        var def = entry.Def;
        HidePartInfo();
        // The tab and step before any switch are kept so the undo toast can restore them.
        var stepBefore = _sizeStep;
        var tabBefore = _activeTab;
        var step = _sizeStep;
        // The step changes only for a part in a size family whose palette step, at the current
        // step and ignoring locked parts, is not the part's own step. For example, if the palette
        // would show step 1 but the part is step 3, the step becomes 3.
        if (PartSizeFamilies.HoldsRung(PartCatalog.Palette, def)
            && PartPalette.PaletteStepFor(
                   PartCatalog.Palette, def.Id, _sizeStep,
                   existing => !IsPartLocked(existing),
                   def.VariantKey) != PartSizeFamilies.StepOf(def))
        {
            step = PartSizeFamilies.StepOf(def);
        }

        // The current tab is kept when it lists the part and is not the Decals tab; otherwise the
        // search entry's own tab is used.
        var tab = _activeTab != BuilderPaletteTab.Decals
                  && PartPalette.ListsInPaletteTab(def, _activeTab)
            ? _activeTab : entry.Tab;
        _foundPartId = PartChoice.From(def);
        // The glow lasts 5.2 seconds, measured in engine ticks in milliseconds.
        _foundUntilMsec = Time.GetTicksMsec() + 5200ul;
        // On a tab change the step is written straight into the field and only SetActiveTab runs.
        // Only when neither the tab nor the step changes is the glow painted here directly.
        if (tab != _activeTab)
        {
            _sizeStep = step;
            SetActiveTab(tab);
        }
        else if (step != _sizeStep)
        {
            SetSizeStep(step);
        }
        else
        {
            ApplyFoundHighlight();
        }

        // The retry budget and stable-frame count are reset before queueing, because
        // TryRevealFoundTile decrements and increments them.
        _revealFoundTries = RevealFoundTryLimit;
        _revealFoundStableFrames = 0;
        QueueRevealFoundTile();
        // The toast is shown only when the step ended up different; a tab change alone gives no
        // toast.
        if (_sizeStep != stepBefore)
        {
            ShowBuilderToast(Loc.F("Palette size now matches {0}", Loc.T(def.Name)), Loc.T("UNDO"),
                LucideIcons.Undo,
                () =>
                {
                    // Undo first clears the callout. It then restores the step through SetSizeStep
                    // if the tab is unchanged, or writes the step into the field and switches back
                    // to the old tab.
                    ClearFoundPalettePart();
                    if (_activeTab == tabBefore)
                    {
                        SetSizeStep(stepBefore);
                    }
                    else
                    {
                        _sizeStep = stepBefore;
                        SetActiveTab(tabBefore);
                    }
                });
        }
    }

    /// <summary>The palette's tile for the found part, or the shared-line tile standing in for it.</summary>
    private PaletteTile FoundPaletteTile()
    {
        // No found part, or a missing or freed palette, gives null.
        if (_foundPartId == null || _palette == null || !GodotObject.IsInstanceValid(_palette))
        {
            return null;
        }

        PaletteTile sharedLine = null;
        PartDef foundDef = null;
        // The palette is walked two levels deep, rung containers and then their tiles; any other
        // kind of child is skipped.
        foreach (var rungs in _palette.GetChildren())
        {
            foreach (var child in rungs.GetChildren())
            {
                if (child is not PaletteTile tile)
                {
                    continue;
                }

                var def = tile.Def;
                if (def == null)
                {
                    continue;
                }

                // An exact variant match returns at once, even after a fallback was seen.
                if (PartChoice.From(def) == _foundPartId)
                {
                    return tile;
                }

                // Only the first tile with the same catalog id that shares a size line with the
                // found part is kept as the fallback. The found part is resolved lazily, at most
                // once per call.
                if (sharedLine == null && def.Id == _foundPartId.Value.CatalogId)
                {
                    foundDef ??= PartCatalog.Resolve(_foundPartId.Value);
                    if (foundDef != null
                        && PartPalette.SharesSizeLine(PartCatalog.Palette, foundDef, def))
                    {
                        sharedLine = tile;
                    }
                }
            }
        }

        // With no exact match, this is the shared-line tile, or null.
        return sharedLine;
    }

    /// <summary>Paints the found tile's glow, and clears it once its moment is over.</summary>
    private void ApplyFoundHighlight()
    {
        if (_foundPartId == null)
        {
            return;
        }

        var now = Time.GetTicksMsec();
        // Once the deadline passes, the id is cleared, so later calls and the reveal stop.
        if (now >= _foundUntilMsec)
        {
            _foundPartId = null;
            return;
        }

        // Passes the seconds left. For example, with 1200 ms of a 5200 ms window gone, the value
        // is 4.0. The check above keeps the unsigned subtraction from wrapping.
        FoundPaletteTile()?.ShowFound((_foundUntilMsec - now) / 1000d);
    }

    /// <summary>Ends the callout now, for the undo and for a catalog rebuild.</summary>
    private void ClearFoundPalettePart()
    {
        if (_foundPartId == null)
        {
            return;
        }

        // The tile must be looked up before the id is cleared, since FoundPaletteTile returns null
        // without an id.
        FoundPaletteTile()?.ClearFound();
        _foundPartId = null;
    }

    /// <summary>Runs the reveal once on the next process frame.</summary>
    private void QueueRevealFoundTile()
    {
        // The one-shot flag disconnects the callback after it fires once, so each retry must queue
        // again.
        _host.GetTree().Connect(SceneTree.SignalName.ProcessFrame,
            Callable.From(TryRevealFoundTile), (uint)GodotObject.ConnectFlags.OneShot);
    }

    /// <summary>
    /// Scrolls the palette so the found tile sits in the middle of the pane. The tile's
    /// layout must hold steady over two frames first; until then the reveal retries on
    /// later frames while tries are left.
    /// </summary>
    private void TryRevealFoundTile()
    {
        // The reveal stops quietly if the host or scroll container is gone or the callout has been
        // cleared.
        if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()
            || _paletteScroll == null || !GodotObject.IsInstanceValid(_paletteScroll)
            || _foundPartId == null)
        {
            return;
        }

        var tile = FoundPaletteTile();
        // When _builtForPortrait is false, the palette scrolls horizontally and X sizes are used;
        // otherwise it scrolls vertically and Y sizes are used.
        var portrait = !_builtForPortrait;
        var scroll = portrait
            ? (ScrollBar)_paletteScroll.GetHScrollBar()
            : _paletteScroll.GetVScrollBar();
        var pane = portrait ? _paletteScroll.Size.X : _paletteScroll.Size.Y;
        var span = tile == null ? 0f : portrait ? tile.Size.X : tile.Size.Y;
        var offset = 0f;
        if (tile != null)
        {
            // The offset is the tile's distance from the scroll pane's leading edge, in global
            // coordinates.
            var tileRect = tile.GetGlobalRect();
            var paneRect = _paletteScroll.GetGlobalRect();
            offset = portrait
                ? tileRect.Position.X - paneRect.Position.X
                : tileRect.Position.Y - paneRect.Position.Y;
        }

        // Scroll range, page size and tile offset together form the layout that must repeat.
        var layout = (scroll.MaxValue, scroll.Page, offset);
        // The count grows only when the tile exists, every size is positive and the layout equals
        // the last frame's; otherwise it falls back to zero. Starting from zero, three identical
        // readings are needed to reach 2.
        _revealFoundStableFrames = tile != null && pane > 0 && span > 0
                && scroll.Page > 0
                && layout == _revealFoundLayout
                   ? _revealFoundStableFrames + 1 : 0;
        _revealFoundLayout = layout;

        // The first deferred frame lays the pile out at the canvas origin and reads as
        // complete; a second after every measure agrees is the tile in its own place.
        if (_revealFoundStableFrames < 2)
        {
            // The budget is decremented before the test, so the reveal gives up silently when it
            // reaches zero.
            if (--_revealFoundTries > 0)
            {
                QueueRevealFoundTile();
            }

            return;
        }

        var current = portrait ? _paletteScroll.ScrollHorizontal : _paletteScroll.ScrollVertical;
        // The furthest scroll is the range minus the page, never below zero.
        var maxScroll = System.Math.Max(0d, scroll.MaxValue - scroll.Page);
        // Centers the tile. For example, current 100, offset 400, span 80 and pane 300 give
        // 100+400+40-150 = 390. That is then clamped to [0, maxScroll]; with MaxValue 1000 and
        // Page 300 it stays 390.
        var target = Mathf.RoundToInt(System.Math.Clamp(
            current + offset + span * 0.5f - pane * 0.5f, 0d, maxScroll));
        // No tween runs when the tile is already centered.
        if (target == current)
        {
            return;
        }

        // The move is eased with a cubic ease-out over RevealFoundScrollSeconds rather than
        // jumping.
        _paletteScroll.CreateTween()
            .TweenProperty(_paletteScroll,
                portrait ? "scroll_horizontal" : "scroll_vertical",
                target, RevealFoundScrollSeconds)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Keeps the settings button's enabled state in step with the mode and selection. It closes the
    /// dock when no key exists and rebuilds an open dock whose key has changed.
    /// </summary>
    private void UpdatePartSettingsPopupState()
    {
        if (_partSettingsFab == null)
        {
            return;
        }

        var disabled = _launchOnly || HasLockedImportSelection;
        // The property is written only when it differs.
        if (_partSettingsFab.Disabled != disabled)
        {
            _partSettingsFab.Disabled = disabled;
        }

        var selectionKey = PartSettingsSelectionKey();
        if (selectionKey == null)
        {
            ClosePartSettingsPopup();
        }
        else if (_partSettingsPopup != null && _partSettingsPopupSelectionKey != selectionKey)
        {
            RebuildPartSettingsPopup();
        }
    }

    /// <summary>
    /// Builds a key naming the primary part and the whole selection, or null when the selection is
    /// locked or empty. The ids are sorted ordinally, so the order of the set does not matter. For
    /// example, primary "b" with {b, a} gives "b|a,b". Changing only the primary still changes the
    /// key.
    /// </summary>
    private string PartSettingsSelectionKey()
    {
        if (HasLockedImportSelection)
        {
            return null;
        }

        if (_selectedInstanceIds.Count == 0)
        {
            return null;
        }

        var ids = new List<string>(_selectedInstanceIds);
        ids.Sort(System.StringComparer.Ordinal);
        return _selectedInstanceId + "|" + string.Join(",", ids);
    }

    private void TogglePartSettingsPopup()
    {
        if (_partSettingsPopup != null)
        {
            ClosePartSettingsPopup();
        }
        else
        {
            OpenPartSettingsPopup();
        }

        // The button is synced after either branch, so it reflects whether the dock is open.
        SyncPartSettingsFab();
    }

    /// <summary>Opens the part settings in the builder's inspector dock.</summary>
    private void OpenPartSettingsPopup()
    {
        // Locked imported copies reject the edit instead of opening.
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return;
        }

        if (_selectedInstanceIds.Count == 0)
        {
            return;
        }

        // Any transform dock and any earlier settings dock are closed first, so only one dock is
        // open at a time.
        CloseTransformDock();
        ClosePartSettingsPopup();
        var dock = OpenPartInspector(Loc.T("PART SETTINGS"), 340f);
        _partSettingsPopupRoot = dock.Content;
        _partSettingsPopupScroll = dock.Scroll;
        _partSettingsPopup = dock;
        _canvas.QueueRedraw();
        dock.Name = "PartSettingsDock";
        // The key is stored before the content is built, so the next state update sees this
        // selection as current.
        _partSettingsPopupSelectionKey = PartSettingsSelectionKey();
        // The fields are cleared only if this dock is still the current one, so a stale dock
        // closing late cannot wipe a newer dock's state. Hiding, button sync and palette
        // visibility run in every case.
        dock.Closing += () =>
        {
            if (_partSettingsPopup == dock)
            {
                _partSettingsPopup = null;
                _partSettingsPopupRoot = null;
                _partSettingsPopupScroll = null;
                _partSettingsPopupSelectionKey = null;
                _refreshSolidBurnPreview = null;
                CloseTransformDock();
            }

            dock.Hide();
            SyncPartSettingsFab();
            ApplyPaletteVisibility();
        };

        BuildPartSettingsPopupContent(dock.Content);
        DisableButtonFocusInTree(dock.Content);
        SyncPartSettingsFab();

        // When the palette collapses on mobile, the canvas is asked after 0.17 s to keep the
        // selection in view. It is asked only if this dock is still current and the canvas is
        // still valid.
        if (PaletteCollapsedForPartSettings)
        {
            ApplyPaletteVisibility();
            GetTree().CreateTimer(0.17f).Timeout += () =>
            {
                if (_partSettingsPopup == dock && GodotObject.IsInstanceValid(_canvas))
                {
                    _canvas.RequestKeepSelectionInView();
                }
            };
        }
    }

    /// <summary>
    /// True only on mobile outside launch-only mode while the settings dock or the transform dock
    /// is valid and not closing.
    /// </summary>
    private bool PaletteCollapsedForPartSettings =>
        AppTheme.IsMobile && !_launchOnly
        && ((_partSettingsPopup is { IsClosing: false }
                && GodotObject.IsInstanceValid(_partSettingsPopup))
            || (_transformDock is { IsClosing: false }
                && GodotObject.IsInstanceValid(_transformDock)));

    private void ClosePartSettingsPopup()
    {
        if (_partSettingsPopup != null)
        {
            _partSettingsPopup.Close();
        }

        CloseTransformDock();
        // Whether a dock was open decides if palette visibility and a redraw are needed after the
        // fields are cleared.
        var wasOpen = _partSettingsPopup != null;
        _partSettingsPopup = null;
        _partSettingsPopupRoot = null;
        _partSettingsPopupScroll = null;
        _partSettingsPopupSelectionKey = null;
        _refreshSolidBurnPreview = null;
        SyncPartSettingsFab();
        if (wasOpen)
        {
            ApplyPaletteVisibility();
            _canvas.QueueRedraw();
        }
    }

    /// <summary>Popup switches and toggles never hold keyboard focus after a click.</summary>
    private static void DisableButtonFocusInTree(Node node)
    {
        // Applies to every BaseButton at any depth, visiting the tree depth first.
        if (node is BaseButton button)
        {
            button.FocusMode = Control.FocusModeEnum.None;
        }

        foreach (var child in node.GetChildren())
        {
            DisableButtonFocusInTree(child);
        }
    }

    private void RebuildPartSettingsPopup()
    {
        if (_partSettingsPopupRoot == null)
        {
            return;
        }

        // Each child is removed before QueueFree, so the old rows leave the tree at once and do
        // not sit beside the new ones until the end-of-frame free.
        foreach (var child in _partSettingsPopupRoot.GetChildren())
        {
            _partSettingsPopupRoot.RemoveChild(child);
            child.QueueFree();
        }

        BuildPartSettingsPopupContent(_partSettingsPopupRoot);
        DisableButtonFocusInTree(_partSettingsPopupRoot);
        _partSettingsPopupSelectionKey = PartSettingsSelectionKey();
    }

    /// <summary>
    /// Fills the dock and returns how many setting rows it added. Group pages come first, then the
    /// LOOK block, the placement block and the selection block, which always comes last. A zero
    /// count produces the empty-selection message.
    /// </summary>
    private int BuildPartSettingsPopupContent(VBoxContainer root)
    {
        // Import locks a selected copy against edits, so every popup switch is gone.
        if (HasLockedImportSelection)
        {
            return 0;
        }

        // Gaps between rows and blocks are added explicitly.
        root.AddThemeConstantOverride("separation", 0);
        AddPartSettingsHeader();
        var rows = 0;
        var groups = new List<(string Caption, VBoxContainer Box)>();
        // PageFor hands back one page per caption and records it in groups in first-use order.
        // That order becomes the order of the page sections.
        var settings = new SettingsPopupScope { owner = this, groups = groups };

        // Refresh callbacks from a previous build are dropped before the rows that set them are
        // rebuilt.
        _refreshPistonLabels = null;
        _refreshSolidBurnPreview = null;
        var selectedPiston = FirstSelectedPiston();
        if (selectedPiston != null)
        {
            rows += AddPistonSettings(settings.PageFor(Loc.Mark("PISTON")), selectedPiston);
        }

        var selectedHinge = FirstSelectedHinge();
        if (selectedHinge != null)
        {
            rows += AddHingeSettings(settings.PageFor(Loc.Mark("HINGE")), selectedHinge);
        }

        foreach (var part in _blueprint.Parts)
        {
            if (!_selectedInstanceIds.Contains(part.InstanceId)
                || CompoundParts.WinchCable(_blueprint, part) == null)
            {
                continue;
            }

            AddWinchCableSetting(settings.PageFor(Loc.Mark("WINCH")), part);
            // Each winch adds its own cable setting and counts as three rows.
            rows += 3;
        }

        var seenTargets = new HashSet<PartSettingTarget>();
        var rowDescriptors = new List<PartSettingDescriptor>();
        settings.seenTargets = seenTargets;
        settings.rows = rowDescriptors;
        // Rows are collected from the primary part first, then from every selected id, into one
        // shared descriptor list and target set.
        if (_selectedInstanceId != null) settings.CollectRows(_selectedInstanceId);
        foreach (var id in _selectedInstanceIds) settings.CollectRows(id);
        foreach (var descriptor in rowDescriptors)
        {
            // Appearance rows are left for the LOOK block further down.
            if (descriptor.Hidden || IsAppearanceTarget(descriptor.Target))
            {
                continue;
            }

            var group = settings.PageFor(SetupGroupTitle(descriptor.Target));
            // The child count before rendering marks where this descriptor's rows start, so only
            // those sliders are marked mixed when the selected parts disagree.
            var start = group.GetChildCount();
            rows += RenderPartSettingRow(group, descriptor);
            if (SelectedValuesDiffer(descriptor.Target))
            {
                MarkSliderMixed(group, start);
            }
        }

        // Actions the embedding host offers for a single selected part.
        var partActions = Embedded?.PartActions;
        // Host actions appear only for exactly one selected part with a primary id.
        if (partActions != null && _selectedInstanceIds.Count == 1 && _selectedInstanceId != null)
        {
            foreach (var handAction in partActions(_selectedInstanceId))
            {
                var button = UiKit.DialogButton(handAction.Label,
                    () =>
                    {
                        handAction.Run();
                        // After each action the page is rebuilt so it shows the result.
                        RebuildPartSettingsPopup();
                    });
                button.Disabled = !handAction.Enabled;
                button.TooltipText = handAction.Tooltip;
                button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                settings.PageFor(handAction.Group).AddChild(button);
                rows++;
            }
        }

        var priorityCommandPart = FirstSelectedPartWhere(def => def.Command != null);
        if (priorityCommandPart != null)
        {
            settings.command = priorityCommandPart;
            var commandToggle = AddPartSettingsToggleWithHint(
                settings.PageFor(Loc.Mark("COMMAND")), Loc.T("Priority command module"),
                priorityCommandPart.PriorityCommand,
                Loc.T("Follow this module after separation or undocking. Crew and other players' craft keep their control rights."),
                settings.TogglePriorityCommand);
            commandToggle.Name = "PriorityCommand";
            // The toggle with its hint counts as two rows.
            rows += 2;
        }

        // The separator retention preview is shown only for a single selected part.
        if (_selectedInstanceIds.Count == 1)
        {
            var tankDecoupler = FirstSelectedPartWhere(def => def.ActsAsSeparator);
            if (tankDecoupler != null)
            {
                rows += AddSeparatorRetentionPreview(
                    settings.PageFor(Loc.Mark("DECOUPLER")), tankDecoupler);
            }
        }

        var hotStagingSeparator = FirstSelectedHotStagingSeparator();
        if (hotStagingSeparator != null)
        {
            rows += AddSeparatorHotStagingSetting(
                settings.PageFor(Loc.Mark("DECOUPLER")), hotStagingSeparator);
        }

        var valveCrossfeedPart = FirstSelectedPartWhere(CrossfeedValve.Supports);
        if (valveCrossfeedPart != null)
        {
            settings.valve = valveCrossfeedPart;
            var crossfeed = AddPartSettingsToggle(
                settings.PageFor(Loc.Mark("FUEL")), Loc.T("Crossfeed at launch"),
                valveCrossfeedPart.CrossfeedOpen, settings.ToggleCrossfeed);
            crossfeed.Name = "CrossfeedAtLaunch";
            crossfeed.TooltipText = Loc.T(
                "Joins compatible liquid fuel pools. Both docked ports must be open; a hinge or piston carries into the part its moving side holds. Hold the part in flight to change it, or use FLOW/SHUT in staging on separators and ports.");
            rows++;
        }

        var coverDecoupler = FirstSelectedCoverSeparator(out var coverShape);
        if (coverDecoupler != null)
        {
            rows += AddSeparatorCoverSettings(
                settings.PageFor(Loc.Mark("DECOUPLER")), coverDecoupler,
                coverShape);
        }

        if (FirstSelectedPartWhere(SolarEmergencyDeployment.IsSolar) != null)
        {
            AddEmergencySolarDeploymentSetting(
                settings.PageFor(Loc.Mark("SOLAR PANELS")),
                SolarEmergencyDeployment.EnabledFor(_blueprint));
            rows += 2;
        }

        if (FirstSelectedPartWhere(DefIsRcs) != null)
        {
            AddPartSettingsToggle(settings.PageFor(Loc.Mark("RCS")), Loc.T("RCS starts"),
                RcsLaunchState.EnabledAtLaunch(_blueprint), settings.ToggleRcsLaunch);
            rows++;
        }

        var reactionWheelEnabled = SelectedReactionWheelEnabled();
        if (reactionWheelEnabled is bool wheelOn)
        {
            AddPartSettingsToggle(settings.PageFor(Loc.Mark("REACTION WHEEL")),
                Loc.T("Reaction wheel"), wheelOn, settings.ToggleReactionWheel);
            rows++;
        }

        var tankRcsDrain = SelectedTankRcsDrain();
        if (tankRcsDrain is bool rcsDrainsTank)
        {
            var drainToggle = AddPartSettingsToggle(
                settings.PageFor(Loc.Mark("FUEL")),
                Loc.T("RCS can drain from here"), rcsDrainsTank, settings.ToggleTankRcsDrain);
            drainToggle.TooltipText = Loc.T("RCS thrusters anywhere on the craft may burn this tank's fuel");
            rows++;
        }

        // Group titles appear only with more than one group, and only when several part kinds are
        // selected or AnyGroupHasRows passes with 2. Between groups a block gap is used when
        // titles show, and a smaller group gap otherwise.
        var showGroupTitles = groups.Count > 1
            && (SelectedPartKinds() > 1 || AnyGroupHasRows(groups, 2));
        for (var i = 0; i < groups.Count; i++)
        {
            if (i > 0)
            {
                root.AddChild(showGroupTitles ? PartSettingsBlockGap() : PartSettingsGroupGap());
            }

            if (showGroupTitles)
            {
                root.AddChild(UiKit.SectionLabel(Loc.T(groups[i].Caption)));
                root.AddChild(PartSettingsCaptionGap());
            }

            root.AddChild(groups[i].Box);
        }

        // LOOK is its own filled block: the appearance rows, which no group carries.
        var lookBlock = NewPartSettingsPage();
        lookBlock.Name = "LookBlock";
        var lookRows = 0;
        foreach (var descriptor in rowDescriptors)
        {
            if (!descriptor.Hidden && IsAppearanceTarget(descriptor.Target))
            {
                lookRows += RenderPartSettingRow(lookBlock, descriptor);
            }
        }

        var autoTaper = SelectedTaperState();
        if (autoTaper != null)
        {
            var taperToggle = AddPartSettingsToggle(lookBlock, Loc.T("Auto-taper"),
                autoTaper.Value, ToggleSelectedTaperOverride);
            taperToggle.TooltipText = Loc.T("Narrows the ends to meet a smaller neighbor");
            lookRows++;
        }

        // An empty LOOK block is freed rather than added.
        AddPartSettingsBlock(root, lookBlock, lookRows);
        rows += lookRows;

        var placementBlock = NewPartSettingsPage();
        placementBlock.Name = "PlacementBlock";
        var placementRows = AddDepthSection(placementBlock);
        placementRows += AddLayerSection(placementBlock);
        placementRows += AddConnectionsSection(placementBlock);
        placementRows += AddCollisionSection(placementBlock);
        AddPartSettingsBlock(root, placementBlock, placementRows);
        rows += placementRows;
        // Decided before the selection block, which always follows, so its buttons never count as
        // settings.
        if (rows == 0)
        {
            var none = UiKit.SansLabel(Loc.T("No configurable settings for this selection."), 12, AppTheme.TextSecondary);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            root.AddChild(none);
        }

        // The selection's own buttons close the page, always in one block and one row.
        var selectionBlock = NewPartSettingsPage();
        selectionBlock.Name = "SelectionBlock";
        AddPartSelectionActions(
            AddDockSection(selectionBlock, Loc.T("SELECTION"), "SelectionSection"));
        AddPartSettingsBlock(root, selectionBlock, 1);
        // Both passes run over the whole finished page, after every block is in place.
        InlineSliderRows(root);
        PairShortToggles(root);
        return rows;
    }

    /// <summary>Select All, Copy and Paste as the page's last block.</summary>
    private void AddPartSelectionActions(VBoxContainer section)
    {
        var row = new HFlowContainer { Name = "SelectionActions", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var gap = Mathf.RoundToInt(AppTheme.S(8f));
        row.AddThemeConstantOverride("h_separation", gap);
        row.AddThemeConstantOverride("v_separation", gap);
        AddSelectionAction(row, "SelectAllParts", Loc.T("SELECT ALL"),
            Loc.T("Select every part"), () =>
            {
                // Select all keeps only parts that resolve to a definition and are not locked. It
                // clears any decal selection and makes the last added part the primary, or null
                // when none qualify.
                _selectedInstanceIds.Clear();
                foreach (var part in _blueprint.Parts)
                {
                    if (PartCatalog.Resolve(part) is { } movableDef && !IsPlacedPartLocked(part, movableDef))
                    {
                        _selectedInstanceIds.Add(part.InstanceId);
                    }
                }

                _selectedDecalInstanceId = null;
                _selectedDecalInstanceIds.Clear();
                _selectedInstanceId = _selectedInstanceIds.Count == 0
                    ? null
                    : _selectedInstanceIds.Last();
                RebuildPartSettingsPopup();
                _canvas.QueueRedraw();
                return true;
            });
        AddSelectionAction(row, "CopyParts", Loc.T("COPY"), Loc.T("Copy the selected parts"),
            CopySelection);
        // Paste is disabled at build time when both the part and decal clipboards are empty.
        AddSelectionAction(row, "PasteParts", Loc.T("PASTE"),
            Loc.T("Paste the copied parts or decals"), PasteSelection).Disabled =
            _partClipboard.Count == 0 && _decalClipboard.Count == 0;
        section.AddChild(row);
    }

    /// <summary>Adds a filled block after a gap and a divider; an empty block is freed.</summary>
    private static void AddPartSettingsBlock(VBoxContainer root, VBoxContainer block, int rows)
    {
        // A zero-row block never enters the tree and is freed.
        if (rows == 0)
        {
            block.QueueFree();
        }
        else
        {
            // The gap, divider and gap are placed only between blocks, never before the first one.
            if (root.GetChildCount() > 0)
            {
                root.AddChild(PartSettingsBlockGap());
                root.AddChild(UiKit.DimRule());
                root.AddChild(PartSettingsBlockGap());
            }

            root.AddChild(block);
        }
    }

    /// <summary>
    /// Collider and Unbreakable switches for the selection, followed by its collision groups.
    /// </summary>
    private int AddCollisionSection(VBoxContainer root)
    {
        // With no collider state for the selection, no section is built and zero rows are
        // reported.
        if (SelectedColliderEnabled() is not bool collider)
        {
            return 0;
        }

        var section = AddDockSection(root, Loc.T("COLLISION"), "CollisionSection");
        var colliderToggle = NewSettingToggle(Loc.T("Collider"), collider, ToggleSelectedColliderDisabled);
        colliderToggle.TooltipText = Loc.T("Off: the part passes through everything");
        section.AddChild(colliderToggle);
        var rows = 1;
        if (UnbreakablePartsAllowed && SelectedUnbreakable() is bool unbreakable)
        {
            var unbreakableToggle = NewSettingToggle(Loc.T("Unbreakable"), unbreakable,
                ToggleSelectedUnbreakable);
            unbreakableToggle.TooltipText = Loc.T(
                "Impacts, heat and weapons never destroy this part");
            section.AddChild(unbreakableToggle);
        }

        // The collider toggle counts as one row; the collision groups' rows are added to it.
        return rows + AddCollisionGroupsSection(section, collider);
    }
}
