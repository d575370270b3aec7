/*
 * Test and capture entry points for the rocket builder, each setting up a scene state in one call
 * through the controller's own selection, placement, staging and dialog methods. Tutorial fixtures
 * adopt a small blueprint or replace the completed-guidance set, then refresh the guidance so it
 * shows its next unfinished step. Benchmark hooks time duplication and canvas repaints and print
 * results with GD.Print, and the repaint report waits frame by frame until the canvas says the run
 * is over. Decal fixtures write _blueprint directly and log its decal, stage and part extents.
 * Several hooks are async and wait on Godot frame or timer signals through _host, so their effects
 * land after the call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Persistence;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

// Development hooks - do-anything-in-one-call entry points for tests and captures. They reuse
// the normal placement/selection methods, so they exercise the same code the UI drives.
internal sealed partial class BuilderController
{
    /// <summary>SAS calibration panel opened on the bottom stage, optionally with RESET pressed.</summary>
    public void DevSasTrimStage(bool reset)
    {
        // Selection comes first, so the calibration value and the panel are set with the bottom
        // stage already selected.
        DevSelectBottomStage();
        SetSasCalibration(0.5235987755982988);
        // The panel is toggled only when no dialog exists, so a second call leaves it open rather
        // than closing it.
        if (_sasCalibrationDialog == null)
            ToggleSasCalibrationPanel();
        // Without reset, or when the panel was never built, the hook ends here with the panel
        // showing.
        if (!reset || _sasCalibrationPanel == null)
            return;
        // Searches all descendants of type Button, not just direct children; the final false also
        // includes nodes that have no scene owner, as controls built in code usually do.
        foreach (var node in _sasCalibrationPanel.FindChildren("*", "Button", true, false))
        {
            if (node is Button resetButton && resetButton.Text == "RESET")
            {
                // Emitting Pressed runs the same handlers a click would, and the break stops at
                // the first RESET button found.
                resetButton.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            }
        }
    }

    /// <summary>
    /// Marks the first three clean-break steps done, opens the staging panel if it is closed, and
    /// can select the stage draft that holds the upper engine.
    /// </summary>
    public void DevShowCleanBreakStageGuidance(bool selectUpperStage)
    {
        // With no guidance object the ?. skips every step silently.
        foreach (string step in new[] { "select_upper_engine", "open_upper_engine_settings", "upper_engine_disabled" })
            _guidance?.CompleteStep(step);
        if (_stagingDialog == null)
            ToggleStagingPanel();
        if (selectUpperStage && _stagingEditor != null)
        {
            // Only the first matching draft is selected and scrolled to the top; if none contains
            // "upper_engine" the editor keeps its current selection.
            for (int i = 0; i < _stageDrafts.Count; i++)
            {
                if (_stageDrafts[i].Contains("upper_engine"))
                {
                    _stagingEditor.Select(i);
                    _stagingEditor.DevScrollToTop();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Replaces the design with a two-part stack at GridX -4: the command at GridY 4 and the tank
    /// at 4 - 16 = -12.
    /// </summary>
    void DevAdoptFirstOrbitTankStack()
    {
        GridBlueprint base0 = new GridBlueprint
        {
            Name = "First Orbit",
            Parts =
            [
                new GridPart
                {
                    InstanceId = "tutorial_command", CatalogId = "command_vesta",
                    GridX = -4, GridY = 4, WidthMetres = 1.6, HeightMetres = 1.6
                },
                new()
                {
                    InstanceId = "tutorial_tank", CatalogId = "fuel_tank", GridX = -4, GridY = 4 - 16,
                    WidthMetres = 1.6, HeightMetres = 3.2,
                },
            ],
        };
        AdoptBlueprint(base0, null, true, null);
    }

    /// <summary>The first-orbit tank stack with the tank selected and the size arrows up next.</summary>
    public void DevShowFirstOrbitSizeArrowsGuidance()
    {
        DevAdoptFirstOrbitTankStack();
        // Clears the stored size-tutorial part id so a value left from an earlier run does not
        // carry into this fixture.
        _tutorialSizePartId = null;
        // Every step before tank selection counts as done; select_tank is completed only after the
        // tank has actually been selected below.
        DevSetCompletedGuidance("tour_commands", "place_command", "move_command", "tour_tanks",
            "place_tank");
        DevSelectPart("fuel_tank");
        _guidance?.CompleteStep("select_tank");
    }

    public void DevShowFirstOrbitTankToolsGuidance()
    {
        // Builds on the size-arrows fixture, then completes both size steps so the guidance moves
        // past them.
        DevShowFirstOrbitSizeArrowsGuidance();
        _guidance?.CompleteStep("tank_size_arrows");
        _guidance?.CompleteStep("tank_size_restore");
    }

    /// <summary>Tutorial first-orbit side tools: the booster tank is selected and its settings
    /// popup is open.</summary>
    public void DevShowFirstOrbitSideToolsGuidance()
    {
        // Unlike its neighbours this fixture adopts no blueprint, so the current design must
        // already hold a part with instance id booster_tank.
        DevSetCompletedGuidance("tour_commands", "place_command", "move_command",
            "tour_tanks", "place_tank", "select_tank", "tank_size_arrows", "tank_size_restore",
            "open_tank_settings");
        SetSingleSelection("booster_tank");
        // RefreshAll runs between selecting and opening the popup, the same order
        // DevShowCleanBreakPartSettingGuidance uses.
        RefreshAll();
        OpenPartSettingsPopup();
    }

    /// <summary>Tutorial first-orbit placement fixture: the tank stack is adopted and the
    /// guidance up to the safety tour is marked done.</summary>
    public void DevShowFirstOrbitPlacementGuidance()
    {
        DevAdoptFirstOrbitTankStack();
        // BuilderPaletteTab values are cast to PaletteTab so SetActiveTab can take them.
        SetActiveTab((PaletteTab)BuilderPaletteTab.Safety);
        DevSetCompletedGuidance("tour_commands", "place_command", "move_command",
            "tour_tanks", "place_tank", "select_tank", "tank_size_arrows", "tank_size_restore",
            "open_tank_settings", "tour_side_tools", "tour_safety");
        // Asks the canvas to frame the adopted stack in view.
        GridCanvasExtensions.RequestFrameBlueprintInView(_canvas);
    }

    public void DevShowFirstOrbitLaunchGuidance()
    {
        // Marks the whole first-orbit tour done, ending with builder_tutorial_complete.
        DevSetCompletedGuidance("tour_commands", "place_command", "move_command",
            "tour_tanks", "place_tank", "select_tank", "tank_size_arrows", "tank_size_restore",
            "open_tank_settings", "tour_side_tools", "tour_safety", "place_parachute",
            "tour_engines", "place_engine", "tour_separators", "place_separator",
            "builder_tutorial_complete");
    }

    /// <summary>
    /// Replaces rather than extends the completed set: any step not listed counts as not done
    /// afterwards, and the guidance then re-evaluates its current step.
    /// </summary>
    void DevSetCompletedGuidance(params string[] stepIds)
    {
        _builderGuidanceCompleted.Clear();
        foreach (string step in stepIds)
            _builderGuidanceCompleted.Add(step);
        _guidance?.RefreshCurrent();
    }

    public void DevShowCleanBreakLaunchGuidance()
    {
        // These CompleteStep calls add to steps already done, unlike DevSetCompletedGuidance,
        // which clears first.
        foreach (string step in new[] { "select_upper_engine", "open_upper_engine_settings", "upper_engine_disabled",
                  "select_upper_stage", "separator_in_stage" })
            _guidance?.CompleteStep(step);
        // Toggling while the dialog exists closes the staging panel, the reverse of the open check
        // in DevShowCleanBreakStageGuidance.
        if (_stagingDialog != null)
            ToggleStagingPanel();
    }

    /// <summary>Selects the upper engine and opens its settings popup, with the first two
    /// clean-break steps marked done.</summary>
    public void DevShowCleanBreakPartSettingGuidance()
    {
        SetSingleSelection("upper_engine");
        RefreshAll();
        // Clearing first means only the two listed steps count as done, whatever earlier fixtures
        // completed.
        _builderGuidanceCompleted.Clear();
        _builderGuidanceCompleted.Add("select_upper_engine");
        _builderGuidanceCompleted.Add("open_upper_engine_settings");
        _guidance?.RefreshCurrent();
        OpenPartSettingsPopup();
    }

    public void DevOpenMovedStagingPanel()
    {
        DevOpenStagingPanel();
        _stagingEditor?.DevScrollToTop();
        _stagingDialog?.DevPlaceCard(AppTheme.Size(18f, LayersCardMinHeight));
        // Zooms out to 80% of the overview zoom; an overview zoom of 1.0 gives 0.8.
        GridCanvasExtensions.DevSetZoom(_canvas, _canvas.Controller.DevOverviewZoom * 0.8f);
    }

    /// <summary>
    /// The Perf hooks forward straight to canvas framing, zoom, pan and the launch continuation
    /// without keeping any state of their own.
    /// </summary>
    internal void PerfFrameForPan(float margin)
    {
        GridCanvasExtensions.FrameBlueprintForSnapshot(_canvas, _canvas.Size, margin);
    }

    internal void PerfSetZoom(float zoom) => _canvas.Controller.DevSetZoom(zoom);

    internal void PerfPan(Godot.Vector2 deltaCells) => _canvas.Controller.PerfPan(deltaCells);

    internal void PerfLaunch() => ContinueLaunch();

    public void DevBenchCanvasRepaint(int iterations)
    {
        // Decal totals are taken before the run so the report describes the blueprint that was
        // benchmarked.
        int decals = _blueprint.Decals.Count;
        int warped = 0;
        foreach (Decal decal in _blueprint.Decals)
        {
            if (decal.Warped)
                warped++;
        }
        GridCanvasExtensions.FrameBlueprintForSnapshot(_canvas, _canvas.Size, 0.15f);
        // The cache counters are running totals, so the start values are kept in fields and
        // ReportBenchWhenDone prints only this run's difference: 160 hits at the end after 100 at
        // the start reports 60.
        _benchAlphaHitsStart = DecalDraw.AlphaClipMeshCacheHits;
        _benchAlphaMissesStart = DecalDraw.AlphaClipMeshCacheMisses;
        GridCanvasExtensions.DevBenchRepaint(_canvas, iterations);
        // The task is discarded, so the hook returns at once and the report prints on a later
        // frame once the bench ends.
        _ = ReportBenchWhenDone(decals, warped, iterations);
    }

    public void DevDuplicateAll()
    {
        // Ids are copied into an array before duplicating because duplication adds parts to
        // _blueprint.Parts.
        int before = _blueprint.Parts.Count;
        var ids = new string[before];
        for (int i = 0; i < before; i++)
            ids[i] = _blueprint.Parts[i].InstanceId;
        SelectMany(ids);
        // The stopwatch times only DuplicateSelected, not selection or framing.
        var watch = Stopwatch.StartNew();
        bool success = DuplicateSelected();
        watch.Stop();
        // Milliseconds use invariant F2 formatting so the log has a dot decimal separator in every
        // locale.
        GD.Print("BUILDER duplicate-all: success=", success, " before=", before,
            " after=", _blueprint.Parts.Count, " selected=", _selectedInstanceIds.Count,
            " elapsedMs=", watch.Elapsed.TotalMilliseconds.ToString("F2", CultureInfo.InvariantCulture));
        GridCanvasExtensions.FrameBlueprintForSnapshot(_canvas, _canvas.Size, 0.15f);
        _canvas.QueueRedraw();
    }

    public async void DevDuplicateAllRepeated(int repetitions)
    {
        int count = _blueprint.Parts.Count;
        var ids = new string[count];
        for (int i = 0; i < count; i++)
            ids[i] = _blueprint.Parts[i].InstanceId;
        // Selection is made once; each later iteration duplicates whatever DuplicateSelected left
        // selected.
        SelectMany(ids);
        // Iterations are numbered from 1; a count of zero or less duplicates nothing but still
        // reframes and redraws.
        for (int i = 1; i <= repetitions; i++)
        {
            var watch = Stopwatch.StartNew();
            bool success = DuplicateSelected();
            watch.Stop();
            GD.Print("BUILDER duplicate-repeat: iteration=", i, " success=", success,
                " parts=", _blueprint.Parts.Count, " selected=", _selectedInstanceIds.Count,
                " elapsedMs=", watch.Elapsed.TotalMilliseconds.ToString("F2", CultureInfo.InvariantCulture));
            // Waits one second between duplicates but not after the last, awaiting a scene-tree
            // timer through _host.
            if (i < repetitions)
                await _host.ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        }
        GridCanvasExtensions.FrameBlueprintForSnapshot(_canvas, _canvas.Size, 0.15f);
        _canvas.QueueRedraw();
    }

    public void DevDuplicateAllAndDrop(int deltaX)
    {
        int count = _blueprint.Parts.Count;
        var ids = new string[count];
        for (int i = 0; i < count; i++)
            ids[i] = _blueprint.Parts[i].InstanceId;
        SelectMany(ids);
        // Returns quietly if duplication fails or leaves no primary selection.
        if (!DuplicateSelected() || _selectedInstanceId == null)
            return;
        // The primary selected part after duplication is the anchor, and the move target is its
        // cell shifted by deltaX: GridX 3 with deltaX 10 targets 13 on the same row.
        GridPart anchor = FindByInstanceId(_selectedInstanceId);
        if (anchor == null)
            return;
        var watch = Stopwatch.StartNew();
        TryMoveSelected(anchor.GridX + deltaX, anchor.GridY);
        // Flushing the deferred refresh inside the timed block makes refreshMs include the refresh
        // work the move queued.
        FlushDeferredRefresh();
        watch.Stop();
        GD.Print("BUILDER duplicate-drop: parts=", _blueprint.Parts.Count,
            " selected=", _selectedInstanceIds.Count,
            " refreshMs=", watch.Elapsed.TotalMilliseconds.ToString("F2", CultureInfo.InvariantCulture));
        GridCanvasExtensions.FrameBlueprintForSnapshot(_canvas, _canvas.Size, 0.15f);
        _canvas.QueueRedraw();
    }

    async Task ReportBenchWhenDone(int decals, int warped, int iterations)
    {
        // Polls once per process frame until the canvas reports the bench has finished.
        while (_canvas.Controller.DevBenchRunning)
            await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var (msPerRepaint, maxMs, kbPerRepaint, steadyMs, steadyKb) = GridCanvasExtensions.DevBenchResult(_canvas);
        long hits = DecalDraw.AlphaClipMeshCacheHits - _benchAlphaHitsStart;
        long misses = DecalDraw.AlphaClipMeshCacheMisses - _benchAlphaMissesStart;
        GD.Print($"BENCH repaint parts={_blueprint.Parts.Count} "
            + $"decals={decals} warped={warped} iters={iterations} "
            + $"msPerRepaint={msPerRepaint:F3} maxMs={maxMs:F3} "
            + $"kbPerRepaint={kbPerRepaint:F1} steadyMs={steadyMs:F3} "
            + $"steadyKb={steadyKb:F1} alphaCacheHits={hits} "
            + $"alphaCacheMisses={misses}");
    }

    public void DevOpenLoadDialog(string filter = "", int tab = 0) => OpenLoadDialog(filter, tab);

    public void DevOpenLoadFolders(string folder)
    {
        (string Folder, string Name)[] seeds =
        [
            ("Moon landers", "Lunar Hopper"),
            ("Moon landers", "Apollo Style Lander"),
            ("Moon landers", "Rover Carrier"),
            ("Space stations", "Station Core"),
            ("", "Simple Two Stages"),
            ("", "Heavy Lifter"),
            ("", "Sounding Rocket"),
        ];
        // Creates the three folders if missing; "Old tests" receives no seed blueprints.
        foreach (string name in new[] { "Moon landers", "Space stations", "Old tests" })
        {
            if (!_store.Folders().Contains(name))
                _store.CreateFolder(name);
        }
        IReadOnlyList<PresetBlueprints.Preset> presets = PresetBlueprints.Catalog;
        for (int i = 0; i < seeds.Length; i++)
        {
            // Seeds whose names already exist are skipped, so repeat calls do not overwrite saved
            // designs.
            if (_store.Exists(seeds[i].Name))
                continue;
            // Presets are reused round-robin, so with three presets seeds 0, 3 and 6 all decode
            // preset 0; a null decode saves nothing for that seed.
            GridBlueprint preset = PresetBlueprints.TryDecode(presets[i % presets.Count]);
            if (preset != null)
                _store.Save(preset.With(seeds[i].Name, null, null, null, null, null, false, null, null, null, null),
                    seeds[i].Folder);
        }
        // The folder is set before OpenLoadDialog runs, so it is already in place when the dialog
        // builds.
        _savedFolder = folder;
        OpenLoadDialog("", 0);
    }

    public void DevShowImportedBlueprintPrompt()
    {
        // Wraps a baked copy renamed Clipboard Rocket and hands it to the prompt used for imported
        // blueprints.
        ShowImportedBlueprintPrompt(new CraftBlueprint(
            BakedBlueprint(true).With("Clipboard Rocket", null, null, null, null, null, false, null, null, null, null),
            null, null, true, null));
    }

    public void DevOpenCommunityPublish()
    {
        CommunityPublishDialog.Open(_host,
            new CraftBlueprint(BakedBlueprint(false), _flightProgram, null, _flightProgramArmed, null), null);
    }

    public async Task<byte[]> BakeVesselSnapshotAsync(int size = 512)
    {
        // An empty design returns null rather than a blank image, and DevBakeCommunityPreview
        // treats null as nothing to snapshot.
        if (Blueprint.Parts.Count == 0)
            return null;
        // An offscreen square viewport with a transparent background, cleared and redrawn every
        // frame, so the PNG holds only the vessel.
        var viewport = new SubViewport
        {
            Size = new Vector2I(size, size),
            TransparentBg = true,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        var snapshotCanvas = new GridCanvas { Size = new Godot.Vector2(size, size) };
        // The snapshot canvas draws this builder's blueprint in snapshot mode, separate from the
        // visible canvas.
        snapshotCanvas.Controller.Builder = this;
        snapshotCanvas.Controller.SnapshotMode = true;
        viewport.AddChild(snapshotCanvas);
        // The viewport is added under this node so it is in the scene tree and gets rendered.
        AddChild(viewport);
        try
        {
            GridCanvasExtensions.FrameBlueprintForSnapshot(snapshotCanvas, new Godot.Vector2(size, size), 0.08f);
            snapshotCanvas.QueueRedraw();
            // Waits one process frame so the queued redraw runs, then for FramePostDraw so the
            // render target holds the drawn frame before its texture is read.
            await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await _host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // If GetImage yields null, the method returns null as well.
            return viewport.GetTexture().GetImage()?.SavePngToBuffer();
        }
        finally
        {
            // The finally block frees the viewport, and with it the canvas child, whether the read
            // succeeded or threw.
            viewport.QueueFree();
        }
    }

    public async void DevBakeCommunityPreview(string outPath)
    {
        byte[] png = await BakeVesselSnapshotAsync(512);
        if (png == null)
        {
            GD.PrintErr("[bake] no parts to snapshot");
            return;
        }
        using FileAccess file = FileAccess.Open(outPath, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PrintErr($"[bake] could not open {outPath}: {FileAccess.GetOpenError()}");
            return;
        }
        file.StoreBuffer(png);
        GD.Print($"[bake] wrote {png.Length} bytes -> {outPath}");
    }

    /// <summary>
    /// Shows the leave prompt with an empty continuation, so confirming does nothing further.
    /// </summary>
    public void DevShowLeaveConfirm() => ShowLeaveBuilderConfirm(() => { });

    public void DevPressSave(bool unnamed = false)
    {
        // Clearing the name first exercises saving a rocket that has no name.
        if (unnamed)
            SetRocketName("");
        SaveCurrent();
    }

    public void DevOpenTopBarOverflow()
    {
        // Opens the overflow menu only when that control exists and is visible.
        if (_topBarOverflow == null || !_topBarOverflow.Visible)
            return;
        OpenTopBarOverflow();
    }

    public void DevSelectPaletteTab(string tabName)
    {
        // Decal category names map to indices 1 to 4 and switch to the decal tab; lower-casing
        // makes the match ignore case.
        int category = tabName.ToLowerInvariant() switch
        {
            "flags" => 1,
            "shapes" => 2,
            "draw" => 3,
            "text" => 4,
            _ => -1,
        };
        if (category >= 0)
        {
            SelectDecalCategory(category);
            SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
            return;
        }
        // Otherwise the name is parsed case-insensitively as a built-in tab; Enum.TryParse also
        // accepts numeric strings such as "0".
        if (Enum.TryParse(tabName, true, out BuilderPaletteTab tab))
        {
            SetActiveTab((PaletteTab)tab);
            return;
        }
        // Last, a mod tab is matched on its ModCategory; a name that matches nothing leaves the
        // tab unchanged.
        foreach (PaletteTab modTab in ActiveTabs())
        {
            if (string.Equals(modTab.ModCategory, tabName, StringComparison.OrdinalIgnoreCase))
            {
                SetActiveTab(modTab);
                return;
            }
        }
    }

    public void DevOpenPartSearch(string query) => OpenPartSearch(query);

    public void DevFindPart(string partId)
    {
        // Linear search of the search index; the first entry whose definition id matches is
        // revealed in the palette.
        foreach (PartSearch.Entry entry in PartSearchIndex().All)
        {
            if (entry.Def.Id == partId)
            {
                RevealPalettePart(entry);
                return;
            }
        }
        GD.PushWarning("DevFindPart: '" + partId + "' is not a palette part");
    }

    public async void DevScrollPaletteToHorizontalEnd()
    {
        await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // After waiting two frames it checks that the palette still exists, since it may have been
        // freed during the wait.
        if (!GodotObject.IsInstanceValid(_paletteScroll))
            return;
        HScrollBar bar = _paletteScroll.GetHScrollBar();
        // Scrolls to MaxValue minus Page, clamped at zero: a maximum of 1200 with a page of 400
        // scrolls to 800.
        _paletteScroll.ScrollHorizontal = Mathf.RoundToInt(Math.Max(0d, bar.MaxValue - bar.Page));
    }

    public void DevPlaceAndSelectDecal(string assetId, int x, int y)
    {
        // An unknown asset id produces a warning instead of an exception.
        if (!TryPlaceDecalAssetAt(assetId, x, y, 0d, 0d))
            GD.PushWarning("DevPlaceAndSelectDecal: no asset '" + assetId + "'");
    }

    /// <summary>Places the decal centred where the player is looking, the grid view's midpoint, as
    /// an imported picture lands, and selects it.</summary>
    public void DevPlaceAndSelectDecal(string assetId)
    {
        if (!TryPlaceDecalAssetCenteredAt(assetId, _canvas.CentreCell()))
            GD.PushWarning("DevPlaceAndSelectDecal: no asset '" + assetId + "'");
    }

    public void DevPlaceMirroredDecal(string assetId, int x, int y)
    {
        // Mirror mode is set through SetMirrorMode, and the floating button's pressed state is set
        // to match.
        SetMirrorMode(true);
        if (_mirrorFab != null)
            _mirrorFab.ButtonPressed = true;
        // With no stages and at least two parts, two stages are seeded, each holding one of the
        // first two parts, so the logs have stage counts to report.
        if ((_blueprint.Stages?.Count ?? 0) == 0 && _blueprint.Parts.Count >= 2)
        {
            _blueprint = _blueprint.With(null, null, null, null,
                new StageSpec[]
                {
                    new StageSpec { PartIds = new[] { _blueprint.Parts[0].InstanceId } },
                    new StageSpec { PartIds = new[] { _blueprint.Parts[1].InstanceId } },
                },
                null, false, null, null, null, null);
        }
        DevLogDecalStageCounts("seeded");
        DevPlaceAndSelectDecal(assetId, x, y);
        _canvas.Controller.DevFocusCell(new Godot.Vector2(0f, y + 2), 0.9f);
        DevLogDecalStageCounts("placed");
    }

    public void DevDragSelectedDecal(int cells)
    {
        // One undo entry is pushed after the drag begins and before any move.
        BeginDecalDrag();
        PushUndo();
        int step = Math.Sign(cells);
        // Moves one cell per call toward the target: cells -3 gives step -1 and three moves, while
        // cells 0 makes no move.
        for (int moved = 0; moved != cells; moved += step)
            MoveSelectedDecalsBy(step, 0d, true);
        GainMissingDecalMirrorTwins(true);
        EndDecalDrag();
        RefreshAll();
        DevLogDecalStageCounts("dragged");
    }

    public void DevUndoOnce()
    {
        Undo();
        DevLogDecalStageCounts("undone");
    }

    void DevLogDecalStageCounts(string label)
    {
        // Logs decal, stage and part counts, the parts' X and Y extents, and each decal's id, cell
        // and width.
        GD.Print($"DECALMIRROR {label}: decals={_blueprint.Decals.Count} "
            + $"stages={_blueprint.Stages?.Count ?? 0} parts={_blueprint.Parts.Count} "
            + $"partsY={_blueprint.Parts.Min(p => p.GridY)}..{_blueprint.Parts.Max(p => p.GridY)} "
            + $"partsX={_blueprint.Parts.Min(p => p.GridX)}..{_blueprint.Parts.Max(p => p.GridX)} "
            + string.Join(",", _blueprint.Decals.Select(d => $"{d.InstanceId}@{d.GridX},{d.GridY}w{d.WidthCells}")));
    }

    public void DevSetSelectedDecalAngle(double angleDeg) => SetSelectedDecalFreeAngle(angleDeg);

    public void DevAddTextDecal(string text)
    {
        // Text is rasterized asynchronously; the callback drops a null image, or a result that
        // arrives after this controller has left the tree, before applying it.
        DecalAuthoring.RasterizeTextAsync(_host, text, true, (Image image) =>
        {
            if (image == null || !IsInsideTree())
                return;
            ApplyTextDecalRaster(null, text, 0xFFEFD76C, true, false, image, "inter", false, false, 0d);
        }, "inter", false, false, 0d);
    }

    public void DevOpenTextDecalDialog()
    {
        // Test-only entry: seed paintable surfaces, switch to the text decal palette, reset the
        // view to fit them, then open the text composer.
        DevBuildPaintFixtureRocket(0, 0);
        // Switches to the decal tab and category 4, which DevSelectPaletteTab maps to "text", then
        // rebuilds the palette.
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        SelectDecalCategory(4);
        RebuildPalette();
        _canvas?.RequestFrameBlueprintInView();
        OpenTextDecalDialog(null, "ARES ONE");
    }

    /// <summary>Opens the builder's decal colour picker directly, so its layout can be checked
    /// without walking the palette and decal-settings popup first.</summary>
    public void DevOpenColorPicker()
    {
        // The colour callback ignores the chosen value, so picking changes nothing.
        BuilderColorPicker.Open(_host, "Decal color", DefaultShapeTintArgb, true, (_) => { }, true, null);
    }

    /// <summary>Selects the first part and opens the transform dialog.</summary>
    public void DevOpenTransform()
    {
        if (_blueprint.Parts.Count == 0)
            return;
        Select(_blueprint.Parts[0].InstanceId);
        RefreshAll();
        OpenTransformTool();
    }

    /// <summary>Multi-select the whole vessel and open the transform dialog - the multi demo.</summary>
    public void DevOpenTransformOnAll()
    {
        // Nothing happens on an empty design.
        if (_blueprint.Parts.Count == 0)
            return;
        var all = new List<string>(_blueprint.Parts.Count);
        foreach (GridPart part in _blueprint.Parts)
            all.Add(part.InstanceId);
        SelectMany(all);
        RefreshAll();
        OpenTransformTool();
    }

    public void DevOpenSelectedDecalColorPicker() => OpenSelectedDecalColorPicker();

    public void DevShowDecalSettingsPreview()
    {
        DevShowDecalTextureScalePreview(false);
        OpenDecalSettingsPopup();
    }

    public void DevShowDecalSurfacePreview()
    {
        DevShowDecalTextureScalePreview(false);
        OpenSelectedDecalSurfaceMenu();
    }

    public void DevShowDecalTextureScalePreview(bool warped)
    {
        // Builds the fixture from a 2.4 by 2.4 fuel tank and the heatshield_hex decal, warning and
        // leaving the design unchanged if either is missing.
        PartDef tank = PartCatalog.AtSize("fuel_tank", 2.4, 2.4, null);
        DecalAsset heatShield = DecalImageRegistry.ById("heatshield_hex");
        if (tank == null || heatShield == null)
        {
            GD.PushWarning("Decal texture-scale fixture is unavailable");
            return;
        }
        long width = WidthCells(tank);
        long height = HeightCells(tank);
        // Replaces the whole blueprint with one tank centred on the origin and one decal that
        // covers it exactly; a width of 5 cells gives GridX -5 / 2 = -2 under long division.
        _blueprint = new GridBlueprint
        {
            Name = "Repeated Decal Texture",
            Parts = [new GridPart
            {
                InstanceId = "tank", CatalogId = tank.Id,
                WidthMetres = tank.Width, HeightMetres = tank.Height,
                GridX = -width / 2, GridY = -height / 2,
            }],
            Decals = [new Decal
            {
                InstanceId = "tiles", AssetId = heatShield.Id,
                GridX = -width / 2, GridY = -height / 2,
                WidthCells = width, HeightCells = height,
                TintArgb = 0xFF454B55,
                TextureScale = 0.5,
                TargetPartInstanceIds = ["tank"], AnchorPartInstanceId = "tank",
                CornerOffsets = warped ? [0.5, -0.5, -1.0, 0.75, 0.5, -0.5, -0.75, 0.5] : null,
            }],
        };
        // Both counters restart at 1 for the new fixture's parts and decals.
        _instanceCounter = 1;
        _decalCounter = 1;
        SelectDecal("tiles");
        SelectDecalCategory(2);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        GridCanvasExtensions.DevSetZoom(_canvas, 0.75f);
        RefreshAll();
        _canvas.QueueRedraw();
    }
}
