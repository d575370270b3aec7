/*
 * Boots the rocket builder screen and keeps its layout in step with screen and theme changes.
 * Ready first gathers starting state: from an embedded context when one is set, and otherwise from
 * the one-shot training, save and builder handoffs, which settle the world, progression, mission,
 * spawn point and any blueprint carried in. It then builds the backdrop, grid shader and canvas,
 * the scene's container tree, the top bar, the palette and the selection panel, timing each phase
 * for a boot log, before refreshing everything and deferring any pending notices.
 * BuildRootContainerTree caches the scene nodes that the later layout passes and resize hooks rely
 * on. RefreshResponsiveLayout reruns those layout passes and remounts any open docks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using GarleZa;
using GarleZa.Core;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI
{
    internal sealed partial class BuilderController
    {
        /// <summary>
        /// Maps one offset onto whichever axis the palette scrolls along. It reads 0 and ignores
        /// writes until the scroll container exists.
        /// </summary>
        public int PaletteScrollOffset
        {
            get
            {
                if (_paletteScroll == null)
                {
                    return 0;
                }
                return PaletteScrollsHorizontally ? _paletteScroll.ScrollHorizontal : _paletteScroll.ScrollVertical;
            }
            set
            {
                if (_paletteScroll == null)
                {
                    return;
                }
                if (PaletteScrollsHorizontally)
                {
                    _paletteScroll.ScrollHorizontal = value;
                    return;
                }
                _paletteScroll.ScrollVertical = value;
            }
        }

        /// <summary>
        /// Finger travel along the palette's axis, as from minus to: a vertical drag from y=100 to
        /// y=60 gives 40. Moving content up therefore yields a positive delta, which raises the
        /// scroll offset when passed to ScrollPaletteBy.
        /// </summary>
        public double PaletteScrollDelta(Godot.Vector2 from, Godot.Vector2 to)
        {
            return PaletteScrollsHorizontally ? from.X - to.X : from.Y - to.Y;
        }

        /// <summary>
        /// Scroll positions are integers, so the delta is rounded before it is added: 2.6 adds 3
        /// and -0.4 adds 0.
        /// </summary>
        public void ScrollPaletteBy(double delta)
        {
            if (_paletteScroll == null)
            {
                return;
            }
            PaletteScrollOffset += Godot.Mathf.RoundToInt(delta);
        }

        /// <summary>
        /// The delete sound plays before the deletion is attempted, so it sounds even when
        /// DeleteParts returns false.
        /// </summary>
        public bool DeletePartsById(IEnumerable<string> instanceIds)
        {
            UiAudio.Instance?.PlayDelete();
            return DeleteParts(instanceIds);
        }

        /// <summary>
        /// The staging editor can be hosted as a modal dialog or as an inspector dock. It counts as
        /// open if either exists and is not already animating closed.
        /// </summary>
        public bool StagingEditorOpen
        {
            get
            {
                UiModal dialog = _stagingDialog;
                if (dialog != null && !dialog.IsClosing)
                {
                    return true;
                }
                BuilderInspectorDock dock = _stagingDock;
                return dock != null && !dock.IsClosing;
            }
        }

        /// <summary>
        /// Assign mode needs both an open editor and a selected stage row; an open editor with no
        /// selection is not assigning.
        /// </summary>
        public bool StagingAssignActive
        {
            get
            {
                if (!StagingEditorOpen)
                {
                    return false;
                }
                StagingEditorPanel editor = _stagingEditor;
                return editor != null && editor.SelectedIndex.HasValue;
            }
        }

        /// <summary>
        /// The index check guards against a selection left pointing past the end after drafts were
        /// removed. Null means there is nothing to highlight.
        /// </summary>
        public IReadOnlyList<string> StagingHighlightIds
        {
            get
            {
                if (StagingEditorOpen && _stagingEditor?.SelectedIndex is int index && index < _stageDrafts.Count)
                {
                    return _stageDrafts[index].PartIds;
                }
                return null;
            }
        }

        /// <summary>
        /// Picks one of two colours by theme mode: the call-to-action colour at 85% alpha, or that
        /// colour darkened by 28%.
        /// </summary>
        private static UiColor LaunchDisabledText => AppTheme.ForModes(AppTheme.WithA(AppTheme.Cta, 0.85f), AppTheme.Cta.Darkened(0.28f));

        private float TopBarHeight => EditorTopBarChrome.Height;

        /// <summary>
        /// The ternary binds before the addition, so a landscape phone uses a flat 96 while other
        /// layouts add the tile caption height to 130 (compact) or SliderCaptionWidth. The embedded
        /// extra is added in every case, and AppTheme.S scales the sum.
        /// </summary>
        private float PaletteDockHeight => AppTheme.S((_builtForLandscapePhone ? 96f : (AppTheme.IsCompact ? 130f : SliderCaptionWidth) + PaletteTileCaptionBaseHeight) + (Embedded != null ? EmbeddedPaletteExtraHeight : 0f));

        private float PaletteDockWidthPortrait => AppTheme.S(Embedded != null ? EmbeddedPaletteDockWidth : 68f);

        private float PaletteTabHeight => AppTheme.S(AppTheme.IsCompact ? 44f : 28f);

        private float PaletteTabAreaHeightWhenPortrait => AppTheme.S(PaletteTabAreaHeightPortrait);

        private static bool LandscapePhonePalette => AppTheme.IsMobile && !AppTheme.IsPortrait;

        /// <summary>
        /// The embedded and standalone branches only gather state; the UI build below is shared and
        /// reads the fields they set.
        /// </summary>
        public void Ready()
        {
            bool restoredBlueprint = false;
            string pendingSavedSignature = null;
            string repairIssues = null;
            BuilderEmbeddedContext embedded = Embedded;
            // An embedded builder skips the handoffs entirely and counts as restored when its
            // initialisation left any parts on the blueprint.
            if (embedded != null)
            {
                InitializeEmbedded(embedded);
                restoredBlueprint = _blueprint.Parts.Count > 0;
            }
            else
            {
                // The training request is consumed once, and it is discarded inside a networked
                // session.
                _trainingRequest = TrainingHandoff.ConsumeBuilder();
                GameSession session = FrontendHost.Session;
                if (session != null && session.IsNetworked)
                {
                    _trainingRequest = null;
                }
                // Training overrides whatever save was pending: sandbox settings, scale 1, sandbox
                // progression, the lesson as the active mission, and no session, so the next block
                // treats it as local play.
                if (_trainingRequest != null)
                {
                    SaveHandoff.PendingNewSaveName = null;
                    SaveHandoff.PendingSaveName = null;
                    SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
                    SaveHandoff.PendingNewSolarSystemScale = 1d;
                    BuilderHandoff.PendingProgression = ProgressionSnapshot.Sandbox();
                    BuilderHandoff.PendingActiveMissionId = _trainingRequest.LessonId;
                    FrontendHost.Session = null;
                }
                // Unless the pending save is already the live world, the saved world is loaded
                // when it exists. Otherwise training and story starts switch to stock content, and
                // other cases leave the active world unchanged.
                try
                {
                    session = FrontendHost.Session;
                    if (session == null || !session.IsNetworked)
                    {
                        string newSaveName = SaveHandoff.PendingNewSaveName;
                        if (newSaveName == null || !WorldContent.IsLiveWorld(newSaveName))
                        {
                            if (newSaveName != null && new SavegameStore(null).Exists(newSaveName))
                            {
                                WorldContent.EnsureActive(new SavegameStore(null).Load(newSaveName));
                            }
                            else if (_trainingRequest != null || SaveHandoff.PendingNewSaveMode == GameMode.Story || (BuilderHandoff.PendingProgression?.StoryMode ?? false))
                            {
                                WorldContent.ActivateStock();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed world load sends the player back to the main menu with the error
                    // message, and clears the pending save name so it is not picked up again.
                    SaveHandoff.PendingLoadError = ex.Message;
                    SaveHandoff.PendingNewSaveName = null;
                    _host.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
                    return;
                }
                Godot.Engine.TimeScale = 1d;
                MusicAudio.Instance?.StartWorkshopMusic();
                // The saved signature is read and cleared together, so it applies to this boot
                // only.
                pendingSavedSignature = BuilderHandoff.PendingBuilderSavedSignature;
                BuilderHandoff.PendingBuilderSavedSignature = null;
                _openedFromFlight = BuilderHandoff.ConsumeOpenedFromFlight();
                // With no pending progression, a fresh snapshot is built from the new-save
                // settings.
                _progression = BuilderHandoff.PendingProgression ?? new ProgressionSnapshot
                {
                    StoryMode = SaveHandoff.PendingNewSaveMode == GameMode.Story,
                    SolarSystemScale = SaveHandoff.PendingNewSolarSystemScale,
                    VehicleBalance = SaveHandoff.PendingNewVehicleBalance,
                };
                // The handoff mission id wins over the progression's accepted mission; the handoff
                // id is then cleared.
                _activeMissionId = BuilderHandoff.PendingActiveMissionId ?? _progression.AcceptedMissionId;
                BuilderHandoff.PendingActiveMissionId = null;
                MissionDef mission = BuilderMissionCatalog.TryById(_activeMissionId ?? "");
                // Opening a known mission outside training switches progression into story mode
                // (career version 2) with that mission accepted.
                if (_trainingRequest == null && mission != null && !_progression.StoryMode)
                {
                    _progression.StoryMode = true;
                    _progression.CareerVersion = 2;
                    _progression.AcceptedMissionId = mission.Id;
                }
                _storyMode = _progression.StoryMode;
                // A mission that supplies its own rocket puts the builder in launch-only mode.
                _launchOnly = mission?.SuppliedRocket ?? false;
                RefreshProgressionState();
                BuilderHandoff.PendingProgression = null;
                _spawnBodyId = BuilderHandoff.ConsumeSpawnBodyId();
                _homeSystemId = BuilderHandoff.ConsumeHomeSystemId();
                _spawnStructureId = BuilderHandoff.ConsumeSpawnStructureId();
                _spawnOrbit = BuilderHandoff.ConsumeSpawnOrbit();
                AdoptColonyLaunch(BuilderHandoff.ConsumeColonyLaunch());
                // Story mode leaves the star teleport unconsumed and the field null.
                _starTeleport = _storyMode ? null : BuilderHandoff.ConsumeStarTeleport();
                GridBlueprint handoffBlueprint = BuilderHandoff.Consume();
                // A carried-in blueprint also brings its flight program and armed flag. The parked
                // unreadable program is kept only when no readable program arrived. Decals are
                // unbaked, and missing parts are repaired, with the issues reported after the UI
                // exists. Winch cables are rebuilt, the reference image falls back to the parked
                // copy, stage drafts are seeded from the SAS calibration, and instance counters
                // are refreshed.
                if (handoffBlueprint != null)
                {
                    _flightProgram = BuilderHandoff.ConsumeFlightProgram();
                    _flightProgramArmed = BuilderHandoff.ConsumeFlightProgramArmed();
                    PreservedFlightProgram parkedProgram = BuilderHandoff.ConsumeParkedUnreadableProgram(handoffBlueprint.Name);
                    _unreadableProgram = _flightProgram == null ? parkedProgram : null;
                    _blueprint = DecalBake.UnbakeToTopLevel(handoffBlueprint);
                    repairIssues = RepairMissingParts();
                    _blueprint = CompoundParts.RefreshWinchCables(_blueprint);
                    RestoreReferenceImage(handoffBlueprint.ReferenceImage ?? BuilderHandoff.ConsumeParkedReferenceImage(handoffBlueprint.Name));
                    SeedStageDrafts(handoffBlueprint.SasCalibration);
                    RefreshInstanceCounters();
                    restoredBlueprint = true;
                }
                // Story mode remembers the spawn body and structure as the career launch site.
                if (_storyMode)
                {
                    _careerLaunchBodyId = _spawnBodyId;
                    _careerLaunchStructureId = _spawnStructureId;
                }
            }

            _host.AddToGroup("responsive_ui", false);
            AppTheme.ApplyTo(_host);
            _host.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect, Godot.Control.LayoutPresetMode.Minsize, 0);
            PrewarmSavedRocketList();
            using (PerfProbe.Measure("Builder.Ready"))
            {
                Stopwatch bootClock = Stopwatch.StartNew();

                // Returns milliseconds since the previous lap and restarts the clock, so each
                // stored value covers just one phase.
                long Lap()
                {
                    long elapsed = bootClock.ElapsedMilliseconds;
                    bootClock.Restart();
                    return elapsed;
                }

                // Time from the scene request to now, or 0 when no request was recorded. The stamp
                // is reset so a later boot cannot reuse it.
                long sceneLoadMs = BuilderScene.SceneRequestedAtMs > 0L ? (long)Godot.Time.GetTicksMsec() - BuilderScene.SceneRequestedAtMs : 0L;
                BuilderScene.SceneRequestedAtMs = 0L;
                using (PerfProbe.Measure("Builder.Backdrop"))
                {
                    InstallBuilderBackdrop();
                }
                long backdropMs = Lap();

                Godot.ShaderMaterial gridMaterial;
                using (PerfProbe.Measure("Builder.Grid.Material"))
                {
                    // The external world view uses the EVA grid shader with its reveal starting at
                    // 0. Both shaders get faint minor lines and stronger major lines from the
                    // secondary text colour.
                    gridMaterial = new Godot.ShaderMaterial { Shader = ExternalWorldView ? GridCanvas.EvaGridShader : GridCanvas.GridShader };
                    if (ExternalWorldView)
                    {
                        gridMaterial.SetShaderParameter("reveal", 0f);
                    }
                    UiThemeBinding.SetUiShaderColor(_host, gridMaterial, "minor_color", AppTheme.WithA(AppTheme.TextSecondary, 0.16f));
                    UiThemeBinding.SetUiShaderColor(_host, gridMaterial, "major_color", AppTheme.WithA(AppTheme.TextSecondary, 0.32f));
                    Godot.ColorRect gridBackdrop = _host.GetNode<Godot.ColorRect>("GridSurface/GridBackdrop");
                    gridBackdrop.Color = Godot.Colors.White;
                    gridBackdrop.Material = gridMaterial;
                }
                using (PerfProbe.Measure("Builder.Grid.Canvas"))
                {
                    // The canvas controller receives this builder and the grid material before the
                    // canvas joins the tree.
                    _canvas = new GridCanvas { TextureFilter = Godot.CanvasItem.TextureFilterEnum.LinearWithMipmaps };
                    _canvas.Controller.Builder = this;
                    _canvas.Controller.GridMaterial = gridMaterial;
                    _canvas.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect, Godot.Control.LayoutPresetMode.Minsize, 0);
                    _gridSurface.AddChild(_canvas);
                }
                // A profiling switch can hide the grid backdrop.
                if (PerfProbe.BuilderHide == "grid")
                {
                    _host.GetNode<Godot.ColorRect>("GridSurface/GridBackdrop").Visible = false;
                }
                long gridMs = Lap();

                using (PerfProbe.Measure("Builder.RootTree"))
                {
                    BuildRootContainerTree();
                }
                long rootTreeMs = Lap();

                using (PerfProbe.Measure("Builder.TopBar"))
                {
                    BuildTopBar();
                }
                long topBarMs = Lap();

                using (PerfProbe.Measure("Builder.PaletteDock"))
                {
                    BuildPaletteDock();
                }
                long paletteMs = Lap();

                using (PerfProbe.Measure("Builder.SelectionPanel"))
                {
                    BuildSelectionPanel();
                }
                long selectionMs = Lap();

                // The coach is built only for the standalone builder.
                if (Embedded == null)
                {
                    BuildCoach();
                }
                BuildEmbeddedChrome();
                StartTrainingDraftAutosave();
                // Size changes to the canvas host, FAB rail or FAB column reframe a pending
                // blueprint. These nodes must already exist from the build steps above.
                _canvasHost.ItemRectChanged += _canvas.Controller.ReframePendingBlueprintForLayout;
                _fabRail.ItemRectChanged += _canvas.Controller.ReframePendingBlueprintForLayout;
                _fabColumn.ItemRectChanged += _canvas.Controller.ReframePendingBlueprintForLayout;
                UiFocus.DisableForTree(_host);
                using (PerfProbe.Measure("Builder.RefreshAll"))
                {
                    RefreshAll();
                }
                long refreshMs = Lap();

                // A restored blueprint with a carried signature keeps that signature, so unsaved
                // changes from before the handoff still register. Otherwise the current blueprint
                // is marked as saved.
                if (restoredBlueprint && pendingSavedSignature != null)
                {
                    _savedSignature = pendingSavedSignature;
                }
                else
                {
                    MarkBlueprintSaved();
                }
                if (repairIssues != null)
                {
                    FlashIssues(repairIssues);
                }
                if (restoredBlueprint)
                {
                    GridCanvasExtensions.RequestFrameBlueprintInView(_canvas);
                }
                ApplyLaunchOnlyChrome();
                // The welcome and the notices below are deferred until after Ready returns, once
                // the tree is fully built.
                if (_launchOnly)
                {
                    Godot.Callable.From(ShowFirstRocketWelcome).CallDeferred();
                }
                if (Embedded == null)
                {
                    // Launch refusal, launch damage and deleted-flight notices are each consumed
                    // once, and only by the standalone builder.
                    var launchRefusal = BuilderHandoff.ConsumeLaunchRefusal();
                    if (launchRefusal != null)
                    {
                        Godot.Callable.From(() => ShowLaunchRefusal(launchRefusal)).CallDeferred();
                    }
                    var launchDamage = BuilderHandoff.ConsumeLaunchDamage();
                    if (launchDamage != null)
                    {
                        Godot.Callable.From(() => ShowLaunchDamage(launchDamage)).CallDeferred();
                    }
                    var deleted = FrontendHost.Session?.TakeDeletedFlightBuilderNotice();
                    if (deleted != null)
                    {
                        Godot.Callable.From(() => ShowDeletedFlightBuilderNotice(deleted)).CallDeferred();
                    }
                }
                ApplyEmbeddedChrome();
                // One log line with every phase duration in milliseconds.
                Godot.GD.Print("BUILDER boot: sceneLoad=", sceneLoadMs, "ms backdrop=", backdropMs, "ms grid=", gridMs, "ms rootTree=", rootTreeMs, "ms topBar=", topBarMs, "ms palette=", paletteMs, "ms selection=", selectionMs, "ms refresh=", refreshMs, "ms");
            }
        }

        /// <summary>
        /// Caches the scene's container nodes into fields that layout code uses later. Its early
        /// resize hooks mean those handlers can fire as soon as the host resizes.
        /// </summary>
        private void BuildRootContainerTree()
        {
            _gridSurface = _host.GetNode<Godot.Control>("GridSurface");
            _host.Resized += ApplyGridTilt;
            _rootMargin = _host.GetNode<Godot.MarginContainer>("RootMargin");
            _rootColumn = _host.GetNode<Godot.VBoxContainer>("RootMargin/RootColumn");
            _middleRow = _host.GetNode<Godot.HBoxContainer>("RootMargin/RootColumn/MiddleRow");
            _canvasColumn = _host.GetNode<Godot.VBoxContainer>("RootMargin/RootColumn/MiddleRow/CanvasColumn");
            _canvasHost = _canvasColumn.GetNode<Godot.Control>("CanvasHost");
            BindColonyBanner();
            _launchStatsRow = _host.GetNode<Godot.HBoxContainer>("RootMargin/RootColumn/MiddleRow/CanvasColumn/LaunchStats/Contents/Row/".TrimEnd('/'));
            _launchStatsContents = _launchStatsRow.GetParent<Godot.PanelContainer>();
            UiThemeBinding.AddUiStyleboxOverride(_launchStatsContents, "panel", AppTheme.Empty());
            _launchStatsHost = _launchStatsContents.GetParent<Godot.PanelContainer>();
            _builderContextBar = _launchStatsContents.GetNode<Godot.Control>("ContextBar");
            // The context bar is moved out of the stats panel onto the host and positioned by
            // LayoutCategoryContext whenever the canvas column changes size.
            _builderContextBar.Reparent(_host, false);
            _canvasColumn.ItemRectChanged += LayoutCategoryContext;
            _launchStatsHost.Resized += SyncCategoryKeyHeight;
            _launchStatsHost.Resized += FitLaunchStatsFont;
            _launchTwrLabel = _host.GetNode<BuilderStatReadout>("RootMargin/RootColumn/MiddleRow/CanvasColumn/LaunchStats/Contents/Row/Twr");
            _launchMassLabel = _host.GetNode<BuilderStatReadout>("RootMargin/RootColumn/MiddleRow/CanvasColumn/LaunchStats/Contents/Row/Mass");
            _launchThrustLabel = _host.GetNode<BuilderStatReadout>("RootMargin/RootColumn/MiddleRow/CanvasColumn/LaunchStats/Contents/Row/Thrust");
            _sasCalibrationButton = _host.GetNode<Godot.Button>("RootMargin/RootColumn/MiddleRow/CanvasColumn/LaunchStats/Contents/Row/SasCalibration");
            _sasCalibrationReadout = _sasCalibrationButton.GetNode<BuilderStatReadout>("Readout");
            _sasCalibrationButton.TooltipText = Loc.T("Set the angle SAS holds the nose at, at launch and per stage");
            _sasCalibrationButton.Pressed += ToggleSasCalibrationPanel;
            StyleLaunchStats();
            ApplyRootSafeAreaInsets();
        }

        /// <summary>
        /// Reruns the layout passes in order after a screen or theme change. The theme is reapplied
        /// before the safe-area insets and the bar, palette and selection layouts, and docks that
        /// are not closing are remounted afterwards.
        /// </summary>
        public void RefreshResponsiveLayout()
        {
            RefreshTransformDockLayout();
            RefreshInspectorBodySizing();
            AppTheme.ApplyTo(_host);
            ApplyRootSafeAreaInsets();
            LayoutTopBar();
            LayoutPaletteDock();
            LayoutSelectionPanel();
            ReapplyResponsiveControlSizing();
            RefreshStyledInfoPanelIfOpen();
            BuilderInspectorDock inspectorDock = _inspectorDock;
            if (inspectorDock != null && !inspectorDock.IsClosing)
            {
                MountInspectorDock(inspectorDock);
            }
            BuilderInspectorDock stagingDock = _stagingDock;
            if (stagingDock != null && !stagingDock.IsClosing)
            {
                MountInspectorDock(stagingDock);
            }
            _stagingEditor?.RefreshResponsiveLayout();
            ApplyStagingChromeVisibility();
            RefreshStagingGuidanceLayout();
            ApplyEmbeddedChrome();
            _canvas.QueueRedraw();
        }

        /// <summary>
        /// All root margins are zero except the bottom one, which reserves space for an on-screen
        /// keyboard while the inspector is in use.
        /// </summary>
        private void ApplyRootSafeAreaInsets()
        {
            if (_rootMargin == null)
            {
                return;
            }
            _rootMargin.AddThemeConstantOverride("margin_top", 0);
            _rootMargin.AddThemeConstantOverride("margin_left", 0);
            _rootMargin.AddThemeConstantOverride("margin_right", 0);
            _rootMargin.AddThemeConstantOverride("margin_bottom", _inspectorKeyboardInset);
        }
    }
}
