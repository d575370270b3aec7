/*
 * Developer inspection node that answers live probe calls with short strings or JSON, and prepares
 * the scene for each inspection case. The probes look up the builder canvas, builder scene, flight
 * world, touch keys, map view and planet visuals in the scene tree, and return a placeholder such
 * as "{}", "none" or "no builder" when the target is absent. The boot path reads the case fields
 * (_scenePath, _shotAction, blueprint, scenario, engine and mod options) and writes the matching
 * static handoffs. Only then does it change scene and turn on per-frame processing with a frame
 * countdown. SasProbe and ApplyLiveAction swap _shotAction only for the duration of one action,
 * and EndInspection clears the case and restores any theme preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.UI;
using Godot;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
    /// <summary>
    /// Parses with invariant culture and NumberStyles.Float, so "1.5" and "-2e3" succeed on any
    /// machine locale. "1,5" fails because thousands separators are not allowed in this style.
    /// </summary>
    private static bool TryParseNumber(string s, out double value) => double.TryParse(
        s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    public override void _Ready()
    {
        Instance = this;
        // Must run while paused so inspection continues during a mission pause.
        ProcessMode = ProcessModeEnum.Always;
        // Processing stays off until BootTargetSceneCore has requested a scene change, which is
        // where it is switched back on.
        SetProcess(false);
    }

    public override void _ExitTree()
    {
        // Clears the static only when it still points at this node, so a newer harness instance
        // that registered itself is not wiped by an older one leaving the tree.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public string ResizeViewport(int width, int height)
    {
        // Sizes below 64 pixels on either axis are rejected before any state changes.
        if (width < 64 || height < 64) return "failed";
        var size = new Vector2I(width, height);
        // _size is what StatusJson reports as sizeX/sizeY, separate from the measured viewport and
        // root sizes it also reports.
        _size = size;
        GetTree().Root.ContentScaleSize = size;
        // The harness resizes without a real window switch, so the
        // signal-driven responsive hook must be exercised directly.
        Bootstrap.Instance?.DevRefreshResponsive();
        return "ok";
    }

    public Vector2 BuilderCellToViewport(float x, float y)
    {
        var canvas = FindNode<GridCanvas>(GetTree().Root);
        // A missing grid canvas yields Vector2.Zero rather than an error string, so callers get a
        // point even with no builder open.
        return canvas == null ? Vector2.Zero : canvas.DevCellToViewport(new Vector2(x, y));
    }

    /// <summary>Decal pick-map identity inside builder's transient owner scope.</summary>
    public string DecalPickMap(int index, int cols, int rows, bool touch)
    {
        var builder = RequireNode<BuilderScene>(GetTree().Root);
        return builder?.Controller.DevDecalPickMap(index, cols, rows, touch) ?? "no builder";
    }

    public string DecalPlacement(int index)
    {
        // The null-conditional chain makes decals null when no builder scene is found, which the
        // next check turns into "none".
        IReadOnlyList<GarleZa.Core.Rocket.Decal.Decal> decals = RequireNode<BuilderScene>(GetTree().Root)?
            .Controller.Blueprint.Decals;
        // Casting to uint folds both bounds into one test: index -1 becomes 4294967295, which is
        // never below Count, so negative and too-large indexes both return "none".
        if (decals == null || (uint)index >= (uint)decals.Count) return "none";
        var d = decals[index];
        // Each axis is the whole grid cell plus a sub-cell offset, e.g. "x=3+0.250" means cell 3
        // plus a quarter cell.
        return $"{d.InstanceId} x={d.GridX}+{d.SubX:F3} y={d.GridY}+{d.SubY:F3} " +
               $"w={d.WidthCells} h={d.HeightCells}";
    }

    /// <summary>Named, bounded active-vessel control/kinematics estimate in SI units.</summary>
    public string ActiveFlightJson()
    {
        var world = FindFlightScene()?.Controller.DevWorld;
        if (world == null) return "{}";
        Vessel vessel = world.ActiveVessel;
        // Unit radial vector from the body centre through the vessel, e.g. position (0, 6.4e6)
        // gives up (0, 1).
        Vec2D up = vessel.State.Position / vessel.State.Position.Length;
        // The Stringify arguments give no indent, sorted keys and no full precision, so the output
        // is one compact line with alphabetical keys. Climb is the velocity component along the
        // radial up vector: positive when moving away from the body, negative when falling.
        return Json.Stringify(new Godot.Collections.Dictionary
        {
            ["body"] = vessel.PrimaryBody.Id,
            ["altitude"] = vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position),
            ["climb"] = vessel.State.Velocity.Dot(up),
            ["angle"] = vessel.State.Angle,
            ["parts"] = vessel.Blueprint?.Parts.Count ?? 0,
            ["simTime"] = world.SimTime,
        }, "", true, false);
    }

    /// <summary>Touch-layer equivalent of the Engine hit/topmost audit.</summary>
    public string TouchAuditJson()
    {
        // Runs the TouchOcclusion tree walk only, without moving the pointer; TouchAuditEngineJson
        // checks the same keys against the engine's own hover result.
        List<BaseButton> keys = LiveTouchKeys();
        var blocked = new List<string>();
        foreach (BaseButton key in keys)
        {
            Vector2 point = KeyCenter(key);
            // A key counts as blocked when another control is topmost at its centre, even if some
            // other part of the key is still reachable.
            if (!TouchOcclusion.IsTopmostAt(key, point)) blocked.Add(key.GetPath().ToString());
        }
        FlightScene scene = FindFlightScene();
        return Json.Stringify(new Godot.Collections.Dictionary
        {
            ["checked"] = keys.Count,
            ["blocked"] = new Godot.Collections.Array<string>(blocked),
            ["warpIndex"] = scene?.Controller.DevTimeWarp.CommandedIndex ?? -1,
        }, "", true, false);
    }

    /// <summary>Actual GUI topmost hit beneath live touch-layer anchors.</summary>
    public string TouchAuditEngineJson()
    {
        List<BaseButton> keys = LiveTouchKeys();
        var mismatches = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        int noHover = 0;
        var root = GetTree().Root;
        // The real pointer position is saved so the synthetic hover moves below can be undone at
        // the end.
        Vector2 mouse = root.GetMousePosition();
        foreach (BaseButton key in keys)
        {
            Viewport viewport = key.GetViewport();
            Vector2 point = KeyCenter(key);
            // Each key gets a synthetic mouse motion at its centre, so GuiGetHoveredControl
            // reflects the engine's own hit test at that point.
            PushPointer(viewport, point);
            Control hovered = viewport.GuiGetHoveredControl();
            if (hovered == null) noHover++;
            // The engine result counts as a hit when the hovered control is the key itself or any
            // descendant, such as a label or icon inside the button.
            bool engine = hovered != null && (ReferenceEquals(hovered, key) || key.IsAncestorOf(hovered));
            bool walk = TouchOcclusion.IsTopmostAt(key, point);
            // Only disagreements between the engine hit and the occlusion walk are recorded; keys
            // where both say blocked are not listed.
            if (engine != walk) mismatches.Add(new Godot.Collections.Dictionary
            {
                ["key"] = key.GetPath().ToString(),
                ["walk"] = walk,
                ["engine"] = engine,
                ["hovered"] = hovered?.GetPath().ToString() ?? "",
            });
        }
        // Restores hover to the saved pointer position; without this the last key would stay
        // hovered after the audit.
        PushPointer(root, mouse);
        return Json.Stringify(new Godot.Collections.Dictionary
        {
            ["checked"] = keys.Count, ["mismatches"] = mismatches, ["noHover"] = noHover,
        }, "", true, false);
    }

    private static void PushPointer(Viewport viewport, Vector2 canvasPoint)
    {
        // GUI hit tests use viewport space and Control.GetGlobalTransformWithCanvas.
        // Convert the canvas point through that real path. Never infer
        // occlusion from raw rectangle order or a parent chain.
        Vector2 target = viewport.GetFinalTransform() * canvasPoint;
        // Position and GlobalPosition get the same value because the event is pushed straight into
        // this viewport.
        viewport.PushInput(new InputEventMouseMotion
        {
            Position = target,
            GlobalPosition = target,
        });
    }

    /// <summary>
    /// Maps the control's local centre to canvas space, e.g. a key of size 80x40 has local centre
    /// (40, 20) before the global canvas transform is applied.
    /// </summary>
    private static Vector2 KeyCenter(Control key)
        => key.GetGlobalTransformWithCanvas() * (key.Size * 0.5f);

    /// <summary>
    /// Collects buttons that own a tap or hold handler as a direct child and are visible, enabled
    /// and of non-zero size, in depth-first tree order.
    /// </summary>
    private List<BaseButton> LiveTouchKeys()
    {
        var keys = new List<BaseButton>();
        void Walk(Node node)
        {
            for (int i = 0; i < node.GetChildCount(); i++)
            {
                Node child = node.GetChild(i);
                // The test is on the child's type but adds the parent, so a handler nested deeper
                // than one level below a button is not counted.
                if (child is TouchTapHandler or TouchHoldHandler &&
                    node is BaseButton key &&
                    key.IsVisibleInTree() && !key.Disabled &&
                    key.Size.X > 0 && key.Size.Y > 0 &&
                    !keys.Contains(key))
                {
                    // The handler's parent button is the key; its bounds define the
                    // hit area. A key with both tap and hold handlers is listed once.
                    keys.Add(key);
                }
                // Recursion continues into every child, handlers included, so keys nested inside
                // other keys are found too.
                Walk(child);
            }
        }
        Walk(GetTree().Root);
        return keys;
    }



    /// <summary>SAS report of the active flight; an optional action is applied first.</summary>
    public string SasProbe(string action)
    {
        FlightScene scene = FindFlightScene();
        if (scene == null) return "{}";
        if (!string.IsNullOrEmpty(action))
        {
            // Swaps in the requested action only for this call; the finally block restores the
            // case's own action even if the action throws.
            string saved = _shotAction;
            _shotAction = action;
            try { ApplySingleShotAction(); }
            finally { _shotAction = saved; }
        }
        // The report is read after the optional action, so it reflects the state the action
        // produced.
        return scene.Controller.DevSasReport();
    }

    public string DevBuilderZoomAt(float x, float y, int steps)
    {
        GridCanvas canvas = FindChild<GridCanvas>(GetTree().Root);
        if (canvas == null) return "no canvas";
        // Each step multiplies the zoom by 1.15 for positive steps or by 1/1.15 for negative
        // steps, e.g. steps = 3 gives about 1.521 and steps = -2 about 0.756. Zero steps only
        // returns the current view text.
        for (int i = 0; i < Math.Abs(steps); i++)
            canvas.Controller.DevZoomAround(new Vector2(x, y), steps > 0 ? 1.15f : 1f / 1.15f);
        return canvas.Controller.DevViewText;
    }
    public string DevBuilderDrawAt(long cellX, long cellY)
    {
        var builder = FindChild<BuilderScene>(GetTree().Root);
        return builder?.Controller.DevOpenDrawToolsAt(cellX, cellY) ?? "no builder";
    }
    public string DevBuilderFinishDrawing()
    {
        var builder = FindChild<BuilderScene>(GetTree().Root);
        return builder?.Controller.DevFinishDrawingNow() ?? "no builder";
    }
    public string DevBuilderFocus(double cellX, double cellY, double pxPerCell)
    {
        var canvas = FindChild<GridCanvas>(GetTree().Root);
        if (canvas == null) return "no canvas";
        // Sets the view exactly from a cell centre and a pixels-per-cell scale, rather than
        // stepping like DevBuilderZoomAt.
        canvas.Controller.DevFocusCellExact(cellX, cellY, pxPerCell);
        return canvas.Controller.DevViewText;
    }
    /// <summary>
    /// Pre-order depth-first search that tests root itself first and returns the first node of type
    /// T found, or null when there is none.
    /// </summary>
    private static T FindChild<T>(Node root) where T : Node
    {
        if (root is T found) return found;
        foreach (Node child in root.GetChildren())
        {
            T hit = FindChild<T>(child);
            if (hit != null) return hit;
        }
        return null;
    }

        public string StatusJson()
    {
        var root = GetTree().Root;
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        // Serialized with System.Text.Json from an anonymous object, so the JSON keys are exactly
        // the property names written here.
        return JsonSerializer.Serialize(new
        {
            state = _state,
            error = _error,
            caseId = _caseId,
            scene = GetTree().CurrentScene?.SceneFilePath,
            shotAction = _shotAction,
            sizeX = _size.X,
            sizeY = _size.Y,
            viewportX = viewportSize.X,
            viewportY = viewportSize.Y,
            rootX = root.Size.X,
            rootY = root.Size.Y,
            frame = Godot.Engine.GetProcessFrames(),
            readyFrame = _readyFrame,
            frames = _frameCountdown,
            uiSettleRemaining = _uiSettleRemaining,
            // Hard-fail UI walks when they escaped the scratch data root.
            scratchRoot = HasScratchDataRoot(),
            // Escalation evidence: which presentation settings this capture ran
            // under. No product path reads these from the harness.
            mobile = AppTheme.MobileSimulated,
            lightMode = AppTheme.IsLightMode,
            uiScale = AppTheme.UserUiScale,
            fps = Godot.Engine.GetFramesPerSecond(),
            // Evidence for procedural-galaxy captures: the last generated id.
            proceduralGalaxyId = _lastProceduralGalaxyId,
            // Planet-tile cache health: a capture host where HeldBytes stays 0
            // while MapView carries bodies means tiles never got decoded or pinned.
            planetTileBytes = PlanetTileCache.HeldBytes,
            planetTileRequests = PlanetTileCache.Requests,
            planetTileBakeMs = PlanetTileCache.LastBakeMs,
            draw = FindNode<MapView>(root) is { Visible: true } map ? map.Controller.DevDrawStats() : null,
        });
    }

    /// <summary>Apply one observation/probe action to the active scene.</summary>
    public string ApplyLiveAction(string action)
    {
        // Same temporary swap as SasProbe but through ApplyShotAction; the case's stored action is
        // restored before the status snapshot is taken.
        string saved = _shotAction;
        _shotAction = action;
        try { ApplyShotAction(); }
        finally { _shotAction = saved; }
        return StatusJson();
    }

    /// <summary>Generation and visible-amount counts from every live plume host.</summary>
    public string PlumeStatsJson()
    {
        var hosts = new List<object>();
        // FindChildren("*", "Node2D", true, false) searches recursively and, with owned false,
        // also returns nodes created at runtime that have no scene owner.
        foreach (Node candidate in GetTree().Root.FindChildren("*", "Node2D", true, false))
        {
            // Only planet visuals with a bound body are reported, so each host entry has an id.
            if (candidate is not PlanetVisual visual || visual.Body == null) continue;
            PlanetVisualController c = visual.Controller;
            // Figures are rounded for readability: covered pixels to a whole number, update cost
            // to 2 decimals, sim rate to 1. Math.Round's default midpoint mode rounds halves to
            // the even digit.
            hosts.Add(new
            {
                id = visual.Body.Id,
                visiblePlumes = c.VisiblePlumeCount,
                coveredPx = Math.Round(c.PlumeCoveredPixels),
                updateCostUs = Math.Round(c.PlumeUpdateMicros, 2),
                simRate = Math.Round(c.PlumeSimRate, 1),
                simTime = c.SimulationTime,
            });
        }

        Vector2 size = GetViewport().GetVisibleRect().Size;
        // viewportPixels is width times height, e.g. 1280 x 720 = 921600, the scale against which
        // each host's coveredPx can be read.
        return JsonSerializer.Serialize(new { viewportPixels = size.X * size.Y, hosts });
    }

    /// <summary>Compatibility capture name; always an empty object.</summary>
    public string FlightExhaustJson() => "{}";

        public void EndInspection()
    {
        // Stopping processing and setting the countdown to -1 come first, so no frame work runs
        // against a half-reset case.
        SetProcess(false);
        _frameCountdown = -1;
        _needsBoot = false;
        CleanupPreviewCaptureSave();
        // A non-zero token means a theme preview is active. After this block the token is 0, so
        // calling EndInspection again skips the restore.
        if (_themePreview != 0)
        {
            Window w = GetTree().Root;
            // The window's content scale size, mode and aspect go back to the values saved when
            // the preview began.
            w.ContentScaleSize = _originalContentSize;
            w.ContentScaleMode = _originalContentMode;
            w.ContentScaleAspect = _originalContentAspect;
            AppTheme.EndThemePreview(_themePreview);
            _themePreview = 0;
            // UI scale, notch and mobile simulation are restored before the viewport size is
            // pushed and the tree is rebound, so the refresh sees the final values.
            AppTheme.SetUserUiScale(_originalUiScale);
            UiSafeArea.SimulateNotchedPhone = false;
            AppTheme.SetMobileSimulation(_originalMobile);
            AppTheme.SetViewportSize(GetViewport().GetVisibleRect().Size);
            UiThemeBinding.RefreshTree(w);
        }
        _scenePath = null;
        _caseId = null;
        _shotAction = null;
        _error = null;
        _failed = false;
        // Tooltip suppression is lifted on every end, whether or not a theme preview was running.
        TooltipPlacement.Suppressed = false;
        _state = "idle";
    }

        /// <summary>
        /// Wraps the boot so an unexpected exception marks the case failed with its message instead
        /// of escaping. Expected failures inside the core call Fail themselves and return.
        /// </summary>
        private void BootTargetScene()
    {
        try
        {
            BootTargetSceneCore();
        }
        catch (Exception e)
        {
            Fail("Scene setup failed: " + e.Message);
        }
    }

    private void BootTargetSceneCore()
    {
        // No target scene means no preparation and no scene change; processing stays as it was.
        if (_scenePath == null) return;
        // Runs before any handoff below is written, so these assignments are not undone by it.
        ResetSceneHandoffs();
        // The tree is unpaused before the new scene loads so it starts running; the harness itself
        // processes while paused regardless.
        GetTree().Paused = false;

        // Each block below is an independent check on the scene path suffix and the action. Later
        // blocks can overwrite earlier handoffs: for builder.tscn with "builder-chevron" and a
        // _blueprintName, the starter blueprint set here is replaced by the loaded blueprint
        // further down.
        if (_scenePath.EndsWith("builder.tscn", StringComparison.Ordinal))
        {
            if (_shotAction == "builder-chevron")
                BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter();
        }
        if (_scenePath.EndsWith("flight.tscn", StringComparison.Ordinal) &&
            _shotAction == "career-preview-return")
            PrepareCareerPreviewCaptureSave();

        if (_scenePath.EndsWith("mission_studio.tscn", StringComparison.Ordinal) &&
            _shotAction?.StartsWith("program-walker", StringComparison.Ordinal) == true)
        {
            var (blueprint, program) = SpiderWalkerPreset();
            BuilderHandoff.PendingBlueprint = blueprint;
            BuilderHandoff.PendingFlightProgram = program;
        }

        if (_scenePath.EndsWith("mission_studio.tscn", StringComparison.Ordinal) &&
            (_shotAction is "program-nested" or "program-flow-empty" or "program-buttons-key" or
                "program-buttons-color" or "program-buttons-notice" ||
             _shotAction?.StartsWith("program-displays", StringComparison.Ordinal) == true ||
             _shotAction?.StartsWith("program-additions", StringComparison.Ordinal) == true ||
             _shotAction?.StartsWith("program-ask", StringComparison.Ordinal) == true ||
             _shotAction?.StartsWith("program-expressions", StringComparison.Ordinal) == true ||
             _shotAction?.StartsWith("program-help", StringComparison.Ordinal) == true ||
             _shotAction?.StartsWith("program-houston", StringComparison.Ordinal) == true))
        {
            BuilderHandoff.PendingBlueprint = new GridBlueprint { Name = "Luna Lander" };
            // Arms are tried in order, so "program-help..." is matched before the displays prefix.
            // Only the outer prefix checks let an action reach the default arm:
            // "program-expressions..." and any houston-prefixed action other than the two exact
            // names get the expression preview.
            BuilderHandoff.PendingFlightProgram = _shotAction switch
            {
                "program-houston" or "program-houston-check" => MissionStudioSceneController.HoustonInspectionProgram(),
                "program-nested" => BuildNestedProgramPreview(),
                "program-flow-empty" => BuildEmptyFlowProgramPreview(),
                _ when _shotAction.StartsWith("program-help", StringComparison.Ordinal) => BuildHelpProgramPreview(),
                "program-buttons-key" or "program-buttons-color" or "program-buttons-notice" => BuildButtonStyleProgram(),
                _ when _shotAction.StartsWith("program-displays", StringComparison.Ordinal) =>
                    BuildDisplayProgram(),
                _ when _shotAction.StartsWith(
                    "program-additions", StringComparison.Ordinal) ||
                    _shotAction.StartsWith("program-ask",
                    StringComparison.Ordinal) =>
                    BuildAdditionsProgramPreview(),
                _ => BuildExpressionProgramPreview()
            };
        }
        if (_scenePath.EndsWith("builder.tscn", StringComparison.Ordinal) &&
            _shotAction?.StartsWith("builder-program", StringComparison.Ordinal) == true)
        {
            BuilderHandoff.PendingFlightProgram = BuildNestedProgramPreview();
            // The program is armed unless the action contains "paused", e.g.
            // "builder-program-paused" stages it disarmed.
            BuilderHandoff.PendingFlightProgramArmed =
                !_shotAction.Contains("paused", StringComparison.Ordinal);
        }

        if (_scenePath.EndsWith("career_hub.tscn", StringComparison.Ordinal))
        {
            // Actions that get a populated career save when no earlier branch of the chain below
            // claims them.
            bool populated = _shotAction is "career-discoveries" or "career-discovery-detail" or
                "career-discovery-small-bodies" or "career-discovery-complete" or
                "career-orbit-briefing" or "career-statistics" or
                "career-program-completed";
            // Branches are tried in order: fleet inspection (empty fleet only for
            // "career-fleet-empty"), program progress, discovery complete, open world or
            // statistics, the populated set, else a fresh save. "career-discovery-complete" and
            // "career-statistics" are in the populated set but are claimed earlier.
            CareerHubHandoff.PendingPreviewSave = IsFleetInspection(_shotAction)
                ? BuildFleetInspectionSave(_shotAction == "career-fleet-empty")
                : _shotAction == "career-program-progress"
                    ? BuildCareerProgramProgressPreviewSave()
                    : _shotAction == "career-discovery-complete"
                        ? BuildCareerDiscoveryCompletePreviewSave()
                        : _shotAction is "career-open-world" or "career-statistics"
                            ? BuildCareerOpenWorldPreviewSave()
                            : populated
                                ? BuildCareerPreviewSave() : BuildFreshCareerPreviewSave();
        }

        if (_scenePath.EndsWith("builder.tscn", StringComparison.Ordinal) &&
            _shotAction is "career-builder-guidance" or
                "career-builder-launch-guidance" or
                "career-builder-launch-flight" or
                "career-first-orbit-builder-guidance" or
                "career-clean-break-setting-guidance" or
                "career-first-orbit-size-guidance" or
                "career-first-orbit-placement-guidance" or
                "career-clean-break-separator-guidance" or
                "career-first-orbit-tank-tools" or
                "career-first-orbit-side-tools-guidance" or
                "career-first-orbit-launch-guidance" or
                "career-clean-break-launch-guidance" or
                "career-clean-break-guidance" or
                "career-clean-break-stage-guidance" or
                "career-clean-break-issues")
        {
            // The two flags are mutually exclusive by action name; an action in neither set gets
            // the "make_it_yours" setup.
            bool firstOrbit = _shotAction is
                "career-first-orbit-builder-guidance" or "career-first-orbit-size-guidance" or
                "career-first-orbit-placement-guidance" or "career-first-orbit-tank-tools" or
                "career-first-orbit-side-tools-guidance" or "career-first-orbit-launch-guidance";
            bool cleanBreakGuidance = _shotAction is
                "career-clean-break-guidance" or "career-clean-break-setting-guidance" or
                "career-clean-break-stage-guidance" or
                "career-clean-break-separator-guidance" or
                "career-clean-break-launch-guidance" or "career-clean-break-issues";
            // The accepted mission follows from the flags: "your_first_orbit", then "clean_break",
            // else "make_it_yours".
            var progression = new ProgressionSnapshot { StoryMode = true, CareerVersion = 2, AcceptedMissionId = firstOrbit ? "your_first_orbit" : cleanBreakGuidance ? "clean_break" : "make_it_yours" };
            if (firstOrbit)
            {
                progression.ResearchXp = 650;
                AddMissionParts(progression, "make_it_yours", "two_stage_flight", "clean_break", "sideways_is_up", "fire_and_water");
                // Four of the first-orbit actions start from the orbital launcher; the builder,
                // placement guidance actions use the first-orbit builder start.
                BuilderHandoff.PendingBlueprint = _shotAction is "career-first-orbit-tank-tools" or
                    "career-first-orbit-size-guidance" or "career-first-orbit-side-tools-guidance" or
                    "career-first-orbit-launch-guidance"
                    ? CareerBlueprints.OrbitalLauncher() : CareerBlueprints.FirstOrbitBuilderStart();
            }
            else if (cleanBreakGuidance)
            {
                progression.ResearchXp = 200;
                AddMissionParts(progression, "make_it_yours", "two_stage_flight");
                BuilderHandoff.PendingBlueprint = CareerBlueprints.CleanBreakStarter();
            }
            else
            {
                // The default branch marks the "launch_first_rocket" guidance step as seen and
                // starts from the first rocket blueprint.
                progression.SeenGuidanceStepIds.Add("launch_first_rocket");
                BuilderHandoff.PendingBlueprint = CareerBlueprints.FirstRocket();
            }
            BuilderHandoff.PendingProgression = progression;
            // The active mission handoff always mirrors the progression's accepted mission, so the
            // two cannot disagree.
            BuilderHandoff.PendingActiveMissionId = progression.AcceptedMissionId;
        }

        if (_scenePath.EndsWith("builder.tscn", StringComparison.Ordinal) &&
            _shotAction == "career-rocket-reuse-guidance")
        {
            GridBlueprint blueprint = CareerBlueprints.SeparateLaunchDockingStarter();
            // Builds a fresh launch world on "earth" and applies the mission's debug start to it.
            // The progression handed off is a snapshot of that world, not a live reference.
            WorldState world = SavegameAdapter.FreshLaunchWorld(blueprint, "earth");
            CareerDebugStart.Apply(world, CareerCatalog.Stock, "separate_launch_docking");
            BuilderHandoff.PendingBlueprint = blueprint;
            BuilderHandoff.PendingProgression = ProgressionSnapshot.FromWorld(world, null);
            BuilderHandoff.PendingActiveMissionId = "separate_launch_docking";
        }

        // A map scenario needs a live system to project: stage it before the
        // scene changes so the fresh map instance adopts it on its first build.
        string scenario = _scenarioName ??
            (_mapBodies != null ? (_mapScenario ?? "orbit") : null);
        if (scenario != null)
        {
            try
            {
                // StageScenario receives a lambda, not a built world. Exceptions thrown by the
                // staging call are caught below, the case fails, and the scene is never changed.
                DebugHandoff.StageScenario(() => BuildScenarioWorld(scenario));
            }
            catch (Exception e)
            {
                GD.PrintErr($"UI inspection: bad map scenario '{scenario}': {e.Message}");
                Fail("Scene preparation failed ; see game log.");
                return;
            }
        }

        if (_blueprintName != null)
        {
            try
            {
                var store = new BlueprintStore();
                GridBlueprint bp;
                try
                {
                    // A saved blueprint file wins over a built-in of the same name. Only a missing
                    // file falls back to the built-in lookup.
                    bp = store.Load(_blueprintName);
                }
                catch (FileNotFoundException) // built-in rocket, not a saved file
                {
                    bp = BuiltInBlueprintByName(_blueprintName);
                }
                BuilderHandoff.PendingBlueprint = bp;
            }
            catch (Exception e)
            {
                // Any other load error, including one from the built-in lookup, fails the case and
                // stops before the scene change.
                Fail($"Failed to load blueprint '{_blueprintName}': {e.Message}");
                return;
            }
        }

        if (_engineMotionDemo)
        {
            EngineLabHandoff.PreviewDef = MovingPartsEditor.DevMotionDemoDef();
            EngineLabHandoff.FocusEngineId = EngineLabHandoff.PreviewDef.Id;
            EngineLabHandoff.ReturnDraftId = "dev";
        }
        // If both the motion demo and the engine preview are requested, the preview definition set
        // here replaces the demo's.
        if (_enginePreview)
        {
            // 500 kg dry: the preview part must not carry 0 mass.
            PartDef previewDef = new()
            {
                Id = "rf.__enginepreview", Name = "Preview Engine",
                Width = 1, Height = 2.4, DryMass = 500,
                Engine = new EngineSpec { MaxThrust = 0, FlameLengthCells = 20 },
                MaxTemperatureK = 2000,
            };
            EngineLabHandoff.PreviewDef = previewDef;
            EngineLabHandoff.FocusEngineId = previewDef.Id;
            EngineLabHandoff.ReturnDraftId = "dev";
        }

        // An explicit focus id overrides the focus set by either preview block above while keeping
        // the same return draft.
        if (_engineFocusId != null)
        {
            EngineLabHandoff.FocusEngineId = _engineFocusId;
            EngineLabHandoff.ReturnDraftId = "dev";
        }

        if (_scenePath.EndsWith("body_studio.tscn", StringComparison.Ordinal))
        {
            InstalledMod mod = null;
            // Takes the first installed mod whose manifest id matches _shotModId, or simply the
            // first mod when no id is given.
            foreach (var candidate in new ModStore(null, "mods").List())
            {
                if (_shotModId != null && candidate.Manifest.Id != _shotModId) continue;
                mod = candidate;
                break;
            }
            if (mod == null)
            {
                GD.PrintErr("UI inspection: Body Studio needs an installed mod");
                Fail("Scene preparation failed ; see game log.");
                return;
            }
            // Body and tab fall back to "mercury" and tab 0 when the case names neither.
            BodyStudioHandoff.Open(mod.Manifest.Id, null, null, _studioBodyId ?? "mercury", _studioTab ?? 0);
        }

        Error err = GetTree().ChangeSceneToFile(_scenePath);
        // A failed scene load is logged with the engine error and fails the case; processing stays
        // off.
        if (err != Error.Ok)
        {
            GD.PrintErr($"UI inspection: failed to load {_scenePath}: {err}");
            Fail("Scene preparation failed ; see game log.");
            return;
        }

        // Processing and the frame countdown start only after the scene change was accepted, so
        // the wait covers the new scene's first frames.
        _frameCountdown = _waitFrames;
        SetProcess(true);
    }
}
