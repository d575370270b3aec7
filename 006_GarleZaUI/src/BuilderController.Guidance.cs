using System;
using System.Collections.Generic;
using Godot;
using GarleZa;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Training;
using GarleZa.Persistence;
using GuidanceFocusKind = GarleZa.Core.Missions.GuidanceFocusKind;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Pending refreshes are flushed before the transform fields are rebuilt, so the fields read
    /// the finished scale.
    /// </summary>
    public void EndGroupScale()
    {
        _groupScaleStart = null;
        _groupScaleTwins = null;
        _groupScaleUndoPushed = false;
        FlushDeferredRefresh();
        RefreshTransformFields(force: true);
    }

    /// <summary>
    /// Launch is blocked only in story or training mode. When no overlay exists yet, the mission is
    /// looked up in the catalog.
    /// </summary>
    private bool BuilderTutorialBlocksLaunch =>
        (_storyMode || _trainingRequest != null) &&
        !BuilderTutorial.CanLaunch(
            _guidance?.Mission ?? BuilderMissionCatalog.TryById(_activeMissionId ?? ""),
            _builderGuidanceCompleted);

    /// <summary>
    /// This is true only for the two tank-size steps of the first-orbit mission.
    /// </summary>
    private bool IsSizeTutorialStep => _activeMissionId == "your_first_orbit"
        && _guidance?.CurrentStep?.Id is "tank_size_arrows" or "tank_size_restore";

    private void BuildCoach()
    {
        // Outside story and training there is no coach. An unknown mission id also builds none.
        if (!_storyMode && _trainingRequest == null) return;
        MissionDef? mission = BuilderMissionCatalog.TryById(_activeMissionId ?? "");
        if (mission == null) return;
        // Step completions persist into the career save; a lesson restarted on the same session starts fresh.
        // The staging tour is skipped when the builder reopens from flight.
        _builderGuidanceCompleted.Clear();
        TrainingBuilderDraft? trainingDraft = _trainingRequest?.Draft;
        // A training draft carries its own completed step ids, which restore progress inside the
        // lesson.
        if (trainingDraft != null) _builderGuidanceCompleted.UnionWith(trainingDraft.CompletedGuidanceStepIds);
        _builderGuidanceVisitedTabs.Clear();
        _builderGuidanceSavedBlueprintName = null;
        _builderGuidanceLoadedBlueprintName = null;
        // This marks every builder step in every phase, not only the staging ones.
        if (_activeMissionId == "separate_launch_docking" && _openedFromFlight)
        {
            foreach (var phase in mission.Phases)
                foreach (GuidanceStepDef step in phase.GuidanceSteps)
                    if (step.IsBuilderGuidance) _builderGuidanceCompleted.Add(step.Id);
        }
        // Career missions also restore builder steps seen in earlier sessions, so finished steps
        // are not shown again.
        if (mission.WorldMode == MissionWorldMode.Persistent)
        {
            foreach (var phase in mission.Phases)
                foreach (GuidanceStepDef step in phase.GuidanceSteps)
                    if (step.IsBuilderGuidance && _progression.SeenGuidanceStepIds.Contains(step.Id))
                        _builderGuidanceCompleted.Add(step.Id);
            // Add returns true only when "tank_size_restore" was not yet recorded. The save
            // therefore runs once, when both earlier size steps were already seen.
            if (_activeMissionId == "your_first_orbit"
                && _builderGuidanceCompleted.Contains("tank_size_arrows")
                && _builderGuidanceCompleted.Contains("open_tank_settings")
                && _builderGuidanceCompleted.Add("tank_size_restore"))
            {
                _progression.SeenGuidanceStepIds.Add("tank_size_restore");
                // Training runs never write the career save. The same rule applies in OnCompleted
                // below.
                if (_trainingRequest == null) _progression.PersistCareerToSave();
            }
        }
        _guidance = new GuidanceOverlay
        {
            Mission = mission,
            SolarSystemScale = _progression.SolarSystemScale,
            CompletedStepIds = _builderGuidanceCompleted,
            ResolveFocus = ResolveGuidanceFocus,
            ResolveFocusButton = ResolveGuidanceButton,
            IsComplete = IsGuidanceStepComplete,
            IsApplicable = step => step.IsBuilderGuidance,
            // The banner must overlay the builder's own header (SAVE/CLEAR/LAUNCH), never a second lane to the
            // LEFT of it.
            LeftInset = AppTheme.IsPortrait ? 64f : 0f,
            AnchorLeft = true,
            ResolveLeftInsetPixels = () => _canvasHost.GetGlobalRect().Position.X,
            ResolveTopPixels = () => _canvasHost.GetGlobalRect().Position.Y + AppTheme.S(10f),
            RightInset = 64f,
            ResolveRightInsetPixels = GuidanceRightInsetPixels,
            // Short landscape: prefer left over the action FABs instead of RIGHT's fixed reserve.
            PreferLeftOnShortLandscape = true,
            ShortLandscapeWidth = 380f,
            OnCompleted = step =>
            {
                // The step is recorded as seen before the issues list refreshes. UpdateIssues runs
                // only once the issues label exists.
                _progression.SeenGuidanceStepIds.Add(step.Id);
                if (_trainingRequest == null) _progression.PersistCareerToSave();
                if (_issuesLabel != null) UpdateIssues();
            },
            // The size tutorial's tank, the settings popup and the FAB column follow the step.
            OnCurrentChanged = FitGuidanceControls,
        };
        AddChild(_guidance);
    }

    /// <summary>
    /// Launch-only builder: explains the supplied training rocket, hiding the guidance overlay until the welcome
    /// closes.
    /// </summary>
    private void ShowFirstRocketWelcome()
    {
        // The welcome appears only in launch-only builders that are in the tree.
        if (!_launchOnly || !IsInsideTree()) return;
        // The overlay stays hidden while the modal is open. It is shown again on close, but only
        // if the builder is still in the tree.
        if (_guidance != null) _guidance.Visible = false;
        var modal = UiModal.Open(_host, Loc.T("WELCOME TO GARLEZA"),
            width: AppTheme.IsCompact ? 360 : 500);
        string rocket = _activeMissionId switch
        {
            "make_it_yours" => Loc.T("This finless single-stage trainer is supplied for your first lesson."),
            "two_stage_flight" => Loc.T("This two-stage trainer is supplied for the staging lesson."),
            _ => Loc.T("This training rocket is supplied for the mission.")
        };
        var welcome = UiKit.SansLabel(Loc.F("{0} Only Launch is enabled, but you can still inspect the design, " +
            "look around, and zoom.", rocket), 13, AppTheme.TextPrimary);
        welcome.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(welcome);
        modal.Closed += () =>
        {
            if (_guidance != null && IsInsideTree()) _guidance.Visible = true;
        };
        modal.AddAction(Loc.T("READY"), modal.Close, primary: true);
    }

    /// <summary>Guidance focus rects can reveal builder panels, so every visibility decision happens here (when
    /// the tooltip asks) rather than the instant a step changes. Layout-free checks — SizeFlags mode, Visible,
    /// the current tab — stay correct even on the step-change frame before containers re-layout.</summary>
    private Rect2? ResolveGuidanceFocus(GuidanceStepDef step)
    {
        // Palette highlight mirrors the focused control: a tab (or its width filter) for tab steps, an item for
        // item steps; anything else clears it.
        if (step.FocusKind is not (GuidanceFocusKind.PalettePart or GuidanceFocusKind.PaletteTab or GuidanceFocusKind.PaletteWidthFilter)
            && (_highlightPartId != null || _highlightTab != null))
            HighlightPalettePart(null);
        // The staging editor's stage highlight belongs only to staging steps, so any other step
        // clears it.
        if (step.FocusKind != GuidanceFocusKind.StageRow) _stagingEditor?.ClearGuidanceStage();
        switch (step.FocusKind)
        {
            case GuidanceFocusKind.PaletteTab:
                HighlightPaletteTab(step.FocusKey);
                return GuidancePaletteTabRect(step.FocusKey);
            case GuidanceFocusKind.PaletteWidthFilter:
                return GuidanceWidthFilterRect(step.FocusKey);
            case GuidanceFocusKind.PalettePart:
            {
                // A part choice's catalog id takes precedence over the raw focus key.
                HighlightPalettePart(step.FocusPartChoice?.CatalogId ?? step.FocusKey, step.FocusPartChoice);
                return GuidancePlacementRect(
                    step.Id,
                    step.FocusPartChoice?.CatalogId ?? step.FocusKey,
                    step.FocusPartChoice);
            }
            case GuidanceFocusKind.PlacedPart:
                return null;
            case GuidanceFocusKind.PartSettingsButton:
                // "side_tools" points at the whole selection FAB group. When the group is hidden
                // there is no rect.
                if (step.FocusKey == "side_tools")
                    return _selectionFabGroup is { Visible: true }
                        ? _selectionFabGroup.GetGlobalRect()
                        : null;
                return _partSettingsFab is { Visible: true } ? _partSettingsFab.GetGlobalRect() : null;
            case GuidanceFocusKind.PartSetting:
                return GuidanceSettingRect(step.FocusKey);
            case GuidanceFocusKind.StageRow:
                // While the staging editor is closed, the step points at the FAB that opens it.
                // Once open, it points at the stage inside it.
                if (!StagingEditorOpen || _stagingEditor == null)
                    return _stagingFab is { Visible: true } ? _stagingFab.GetGlobalRect() : null;
                return _stagingEditor.GuidanceStageRect(step.FocusKey);
            case GuidanceFocusKind.LaunchButton:
                return _launchButton.GetGlobalRect();
            case GuidanceFocusKind.BuilderControl:
                return GuidanceBuilderControlRect(step.FocusKey);
            default:
                return null;
        }
    }

    private Rect2? GuidanceBuilderControlRect(string key) =>
        GuidanceBuilderControl(key)?.GetGlobalRect();

    private Control? GuidanceBuilderControl(string key)
    {
        // The closing step has no control to point at.
        if (key == "tutorial_complete") return null;
        // The name step prefers the name field. It then falls back to the save button, and finally
        // to the top-bar overflow menu when neither is visible.
        if (key == "name" && _nameEdit.IsVisibleInTree()) return _nameEdit;
        Button? primary = key switch
        {
            "save" or "name" => _saveButton,
            "load" => _loadButton,
            _ => null
        };
        if (primary?.IsVisibleInTree() == true) return primary;
        return _topBarOverflow is { } overflow && overflow.IsVisibleInTree() ? overflow : null;
    }

    /// <summary>
    /// The pressable control behind a guidance focus rect (FAB, palette tab, setting or top-bar control), so the
    /// tooltip's spotlight can block clicks on anything BUT its focus target. Null when the focused control
    /// cannot be identified — in that case nothing is blocked.
    /// </summary>
    private Button? ResolveGuidanceButton(GuidanceStepDef step) => step.FocusKind switch
    {
        GuidanceFocusKind.LaunchButton => _launchButton,
        GuidanceFocusKind.BuilderControl => GuidanceBuilderControl(step.FocusKey) as Button,
        // Tab steps spotlight the tab button only.
        GuidanceFocusKind.PaletteTab => GuidancePaletteTabButton(step.FocusKey),
        GuidanceFocusKind.PaletteWidthFilter => _highlightTab is { } tab
            ? GuidancePaletteTabButton(tab.ToString())
            : null,
        GuidanceFocusKind.PartSettingsButton => step.FocusKey == "side_tools"
            ? null
            : _partSettingsFab,
        GuidanceFocusKind.PartSetting => FindGuidanceSetting(step.FocusKey) as Button,
        GuidanceFocusKind.StageRow => StagingEditorOpen ? null : _stagingFab,
        _ => null
    };

    /// <summary>The FAB the current step points at (part settings or staging), or null.</summary>
    private Button? GuidanceFab => _guidance?.CurrentStep?.FocusKind switch
    {
        GuidanceFocusKind.PartSettingsButton when _guidance.CurrentStep.FocusKey != "side_tools"
            => _partSettingsFab,
        GuidanceFocusKind.StageRow when !StagingEditorOpen => _stagingFab,
        _ => null
    };

    /// <summary>
    /// The placed part the current step focuses on. Null unless the focus is visible and the step targets the
    /// world.
    /// </summary>
    public GridPart? GuidancePart => _guidance is { FocusVisible: true }
        and { CurrentStep.FocusKind: GuidanceFocusKind.PlacedPart }
        ? _canvas.Controller.FindGuidancePart(_guidance.CurrentStep.FocusKey, _guidance.CurrentStep.FocusPartChoice)
        : null;

    /// <summary>
    /// True for steps that need the part-settings popup open: setting steps and the open-settings steps.
    /// </summary>
    private static bool GuidanceNeedsPartSettingsPopup(GuidanceStepDef? step) =>
        step?.FocusKind == GuidanceFocusKind.PartSetting || step?.Id is "open_tank_settings" or "open_upper_engine_settings";

    /// <summary>The popup control named for a guidance setting key (null if the popup or control is absent).</summary>
    private Control? FindGuidanceSetting(string key)
    {
        // A missing popup or key yields null, and callers then fall back to the card rect or skip
        // scrolling.
        if (_partSettingsPopup == null || key == null) return null;
        return FindNamedControl(_partSettingsPopup, "GuidanceSetting_" + key);
    }

    /// <summary>The setting being pointed at, or the whole settings card while the control is absent.</summary>
    private Rect2? GuidanceSettingRect(string key)
    {
        if (_partSettingsPopup == null) return null;
        // When the setting is not built yet, the whole card is spotlit instead.
        return FindGuidanceSetting(key) is { } control ? control.GetGlobalRect() : _partSettingsPopup.CardRect;
    }

    private void ScrollGuidanceSettingIntoView(string key)
    {
        if (_partSettingsPopupScroll == null) return;
        if (FindGuidanceSetting(key) is { } control)
            _partSettingsPopupScroll.EnsureControlVisible(control);
    }

    /// <summary>
    /// This is a depth-first search that returns the first control with that name in child order.
    /// </summary>
    private static Control? FindNamedControl(Node node, string name)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Control control && control.Name == name) return control;
            if (FindNamedControl(child, name) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// The selection guidance steps advance on selection, like the move step: report each selected part's
    /// catalog id each time the selection changes.
    /// </summary>
    private void ReportSelectionMoved()
    {
        if (_guidance == null) return;
        foreach (string instanceId in _selectedInstanceIds)
        {
            GridPart? part = _blueprint.ByInstanceId(instanceId);
            // The loop stops at the first part that advances the step, so several selected parts
            // complete at most one step.
            if (part != null && _guidance.CompleteCurrentForAction($"part_moved:{part.CatalogId}")) return;
        }
    }

    /// <summary>
    /// The step the player completed by doing only requires that the rocket now matches the tutorial's
    /// expectation: tank in place, engine directly underneath it, parachute on the command, etc. Position-based
    /// checks keep a drag-placed part as valid as a click-placed one.
    /// </summary>
    private bool IsGuidanceStepComplete(GuidanceStepDef step)
    {
        // AsSpan(9) skips the nine-character "training:" prefix, so the rest of the id must parse
        // as a TrainingMilestone name. Otherwise the step falls through to the checks below.
        if (_trainingRequest != null && step.Id.StartsWith("training:", StringComparison.Ordinal) &&
            Enum.TryParse(step.Id.AsSpan(9), out TrainingMilestone milestone))
            return TrainingMilestoneEvaluator.BlueprintSatisfies(_blueprint, milestone);
        // Launch steps are never completed by the design. They only end by launching.
        if (step.FocusKind == GuidanceFocusKind.LaunchButton) return false;
        // Side-booster placement steps use their own layout check before the id switch.
        if (SideBoosterTutorialLayout.IsPlacementStep(step.Id))
            return SideBoosterTutorialLayout.IsComplete(_blueprint, step.Id);
        // Tab steps count as done once the player has visited that tab.
        if (step.FocusKind == GuidanceFocusKind.PaletteTab)
            return ParseGuidancePaletteTab(step.FocusKey) is { } tab && _builderGuidanceVisitedTabs.Contains(tab);
        switch (step.Id)
        {
            case "place_command":
                return HasCoachPart(PartCategory.Command);
            case "power_place_battery":
                return HasDedicatedBattery();
            case "power_place_solar":
                return HasSolarGenerator();
            case "place_tank":
                return TryFuelUnderCommand(out _);
            case "select_tank":
                // Any selected tank (a two-stage rocket has one per stage).
                return SelectedPartIsCategory(PartCategory.Fuel);
            case "tank_size_arrows":
                return TutorialTankWidthIs(2.4);
            case "tank_size_restore":
                return TutorialTankWidthIs(1.6);
            case "open_tank_settings":
                // Any tank — a two-stage rocket has one per stage.
                return (_partSettingsPopup?.Visible ?? false) && SelectedPartIsCategory(PartCategory.Fuel);
            case "place_engine":
                // An engine directly under a tank that sits under a command.
                return HasEngineDirectlyUnderFuelStack();
            case "place_parachute":
                // A parachute or an air brake directly ON the command.
                return HasRecoveryDirectlyOnCommand();
            case "place_separator":
                return HasSeparatorDirectlyUnderEngineStack();
            case "separate_launch_save":
                return _builderGuidanceSavedBlueprintName != null;
            case "separate_launch_load":
                return _builderGuidanceSavedBlueprintName != null
                    && string.Equals(_builderGuidanceLoadedBlueprintName, _builderGuidanceSavedBlueprintName, StringComparison.Ordinal);
            case "select_upper_engine":
                // This is the placed instance id, not a catalog id.
                return _selectedInstanceIds.Contains("upper_engine");
            case "open_upper_engine_settings":
                return (_partSettingsPopup?.Visible ?? false)
                    && _selectedInstanceIds.Contains("upper_engine");
            case "upper_engine_disabled":
                return HasDisabledUpperEngine();
            case "select_upper_stage":
                return SelectedStageContains("upper_engine");
            case "separator_in_stage":
                return UpperStageContainsSeparator();
            default:
                return false;
        }
    }

    /// <summary>Whether the tutorial's sized tank currently resolves to the given width.</summary>
    private bool TutorialTankWidthIs(double width)
    {
        // Widths are doubles, so they are compared with a 1e-6 tolerance. The result is false when
        // no sized tank is recorded or it is no longer placed.
        if (_tutorialSizePartId != null
            && _blueprint.ByInstanceId(_tutorialSizePartId) is { } part
            && PartCatalog.Resolve(part) is { } def)
            return Math.Abs(def.Width - width) < 1e-6;
        return false;
    }

    private bool SelectedStageContains(string instanceId)
    {
        // A missing or out-of-range stage selection counts as not done.
        if (_stagingEditor?.SelectedIndex is not { } stage || stage < 0 || stage >= _stageDrafts.Count) return false;
        return _stageDrafts[stage].Contains(instanceId);
    }

    private bool UpperStageContainsSeparator()
    {
        // Any stage that holds both the upper engine and the separator satisfies this step.
        for (int i = 0; i < _stageDrafts.Count; i++)
            if (_stageDrafts[i].Contains("upper_engine")
                && _stageDrafts[i].Contains("separator")) return true;
        return false;
    }

    private bool HasDedicatedBattery()
    {
        foreach (GridPart part in _blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            // Command parts with a built-in battery do not count. Only a separate battery part
            // does.
            if (def?.Battery != null && def.Command == null) return true;
        }
        return false;
    }

    /// <summary>Any placed solar array.</summary>
    private bool HasSolarGenerator()
    {
        foreach (GridPart part in _blueprint.Parts)
            if (PartCatalog.Resolve(part)?.Solar != null) return true;
        return false;
    }

    private bool HasDisabledUpperEngine()
    {
        foreach (GridPart part in _blueprint.Parts)
            if (part.CatalogId == "engine_hawk_v" && !part.EngineEnabled) return true;
        return false;
    }

    /// <summary>Any placed part of the category.</summary>
    private bool HasCoachPart(PartCategory category)
    {
        foreach (GridPart part in _blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Category == category) return true;
        }
        return false;
    }

    private List<CoachPartRect> CoachPartRects(PartCategory category, string? catalogId = null)
    {
        var rects = new List<CoachPartRect>();
        foreach (GridPart part in _blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Category != category) continue;
            // The catalog id is optional. When it is null, every part of the category is returned.
            if (catalogId != null && part.CatalogId != catalogId) continue;
            rects.Add(new CoachPartRect(part, def));
        }
        return rects;
    }

    private List<CoachPartRect> CoachSeparatorRects()
    {
        var rects = new List<CoachPartRect>();
        foreach (GridPart part in _blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.ActsAsSeparator != true) continue;
            var rect = new CoachPartRect(part, def);
            // Only separators at least as wide as they are tall are kept. A 2 by 0.5 one counts,
            // while a 0.5 by 2 side-mounted one is skipped.
            if (rect.X1 - rect.X0 >= rect.Y1 - rect.Y0) rects.Add(rect);
        }
        return rects;
    }

    private bool HasEngineDirectlyUnderFuelStack()
    {
        List<CoachPartRect> commands = CoachPartRects(PartCategory.Command);
        List<CoachPartRect> tanks = CoachPartRects(PartCategory.Fuel);
        List<CoachPartRect> engines = CoachPartRects(PartCategory.Propulsion);
        // Every command, tank and engine combination is tried, so any one aligned
        // command-tank-engine column is enough.
        foreach (CoachPartRect command in commands)
            foreach (CoachPartRect tank in tanks)
                if (TouchesBelow(command, tank))
                    foreach (CoachPartRect engine in engines)
                        if (TouchesBelow(tank, engine)) return true;
        return false;
    }

    private bool HasSeparatorDirectlyUnderEngineStack()
    {
        List<CoachPartRect> commands = CoachPartRects(PartCategory.Command);
        List<CoachPartRect> tanks = CoachPartRects(PartCategory.Fuel);
        List<CoachPartRect> engines = CoachPartRects(PartCategory.Propulsion);
        List<CoachPartRect> separators = CoachSeparatorRects();
        // This uses the same column as the engine check, extended by a wide separator directly
        // below the engine.
        foreach (CoachPartRect command in commands)
            foreach (CoachPartRect tank in tanks)
                if (TouchesBelow(command, tank))
                    foreach (CoachPartRect engine in engines)
                        if (TouchesBelow(tank, engine))
                            foreach (CoachPartRect separator in separators)
                                if (TouchesBelow(engine, separator)) return true;
        return false;
    }

    /// <summary>
    /// True when a parachute or an air brake is placed DIRECTLY above a command pod.
    /// </summary>
    private bool HasRecoveryDirectlyOnCommand()
    {
        List<CoachPartRect> commands = CoachPartRects(PartCategory.Command);
        List<CoachPartRect> recoveryParts = CoachPartRects(PartCategory.Recovery);
        foreach (CoachPartRect command in commands)
            foreach (CoachPartRect recovery in recoveryParts)
                if (TouchesBelow(recovery, command)) return true;
        return false;
    }

    /// <summary>
    /// Both edges must meet within 0.0001 and the horizontal centres must match within the same
    /// tolerance, so a part that is offset sideways or leaves a gap never counts. For example, an
    /// upper Y0 of 4.0 and a lower Y1 of 4.00005 touch, but 4.001 does not.
    /// </summary>
    private static bool TouchesBelow(CoachPartRect upper, CoachPartRect lower) =>
        Math.Abs(upper.TrueCenterX2 - lower.TrueCenterX2) <= 0.0001
        && Math.Abs(lower.TrueY1 - upper.TrueY0) <= 0.0001;

    // --- Helpers --------------------------------------------------------

    /// <summary>
    /// Points the palette at a tutorial part: spotlights its category tab and every matching tile (gold border).
    /// Passing null restores the default category view. Clears any click-selection first — it would otherwise
    /// draw ON TOP of the spotlight, hiding the very selection the tutorial is asking about.
    /// </summary>
    private void HighlightPalettePart(string? partId, PartChoice? choice = null)
    {
        // This is computed before the fields are overwritten. Selection clearing and the size
        // preview fire only when the target actually changes, so a player can still select parts
        // while the same highlight stays in place.
        bool changed = _highlightPartId != partId || _highlightPartChoice != choice;
        _highlightPartChoice = choice;
        if (partId != null && changed
            && (_selectedInstanceId != null || _selectedInstanceIds.Count > 0 || _selectedDecalInstanceId != null))
        {
            ClearSelection();
            RefreshAll();
            _canvas?.QueueRedraw();
        }
        _highlightPartId = partId;
        // The size preview updates only when the target changes.
        if (partId != null && changed) ShowSizeOfPalettePart(partId, choice);
        // A null part also clears the tab highlight, which restores the default category view.
        _highlightTab = partId == null ? null : TabContaining(partId);
        ApplyPaletteHighlight();
        HighlightActiveTab();
    }

    private void HighlightPaletteTab(string key)
    {
        PaletteTab? tab = ParseGuidancePaletteTab(key);
        // No work is done when this tab is already spotlit with no part highlight. Repeated focus
        // resolution would otherwise keep clearing the player's selection.
        if (_highlightPartId == null && _highlightTab == tab) return;
        if (tab != null && (_selectedInstanceId != null || _selectedInstanceIds.Count > 0 || _selectedDecalInstanceId != null))
        {
            ClearSelection();
            RefreshAll();
            _canvas?.QueueRedraw();
        }
        _highlightPartId = null;
        _highlightTab = tab;
        ApplyPaletteHighlight();
        HighlightActiveTab();
    }

    private Rect2? GuidancePaletteTabRect(string key) => GuidancePaletteTabButton(key)?.GetGlobalRect();

    /// <summary>The ACTUAL button behind a tab focus key, for blocking clicks outside it.</summary>
    private Button? GuidancePaletteTabButton(string key)
    {
        PaletteTab? tab = ParseGuidancePaletteTab(key);
        if (tab == null) return null;
        // Without a tab strip, the single category button stands in for every tab.
        if (_tabs == null)
        {
            return _categoryButton;
        }
        // The position in ActiveTabs is matched by counting only Button children, so non-button
        // children of the strip do not shift the index.
        int index = ActiveTabs().IndexOf(tab.Value);
        if (index < 0) return null;
        int seen = 0;
        for (int i = 0; i < _tabs.GetChildCount(); i++)
        {
            if (_tabs.GetChild(i) is not Button button) continue;
            if (seen == index) return button;
            seen++;
        }
        return null;
    }
}
