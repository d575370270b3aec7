using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using GarleZa.Core.Assets;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>DEBUG-only real-app inspection target. It returns immediately, then prepares the chosen
/// production scene on following frames without waiting under /render.</summary>
public partial class UiInspectionHarness : Node
{
    // Reserved fixture launches. They are example ids, not normative product paths.
    private const string MoonColonyScenario = "moon-colony";
    private const string MoonProspectScenario = "moon-prospect";
    // Distance past the deposit's edge at which the prospect walk starts.
    private const double ProspectStandOffMetres = 1200;
    private const string MoonAuthoredScenario = "moon-authored";
    // How far either way of a deposit's centre the levelling search reaches.
    private const double LevelSearchMetres = 1500;

    private string? _studioBodyId;
    private int? _studioTab;
    private string? _scenePath;
    private string? _outPath;
    private string? _error;
    private string? _caseId;
    private long _themePreview;
    private Vector2I _originalContentSize;
    private Window.ContentScaleModeEnum _originalContentMode;
    private Window.ContentScaleAspectEnum _originalContentAspect;
    private double _originalUiScale;
    private bool _originalMobile;
    private ulong _readyFrame;
    private bool _needsBoot;
    private bool _failed;
    private bool _applyingAction;
    private string? _blueprintName, _scenarioName, _shotAction, _shotModId;
    private bool _enginePreview;
    private bool _engineMotionDemo;
    private string? _engineFocusId;
    private bool _hudOff;
    private bool _shotActionApplied;
    private double _uiSettleRemaining;
    // Cards measure past their first paint (AddCustomScroll / deck host height apply a frame or two
    // after population), so rows flex and settle after the shot's baseline read before scrolling.
    private const double UiSettleSeconds = 0.35;
    // A planet card's section fills from the WebView couriers a second or two after building, so a
    // shot armed the moment the dwell elapses reads the loading line and the wiki's stale as-of
    // sentence at once. Hold those two reads until the section has had time to paint.
    private const double MpSectionDelaySeconds = 2.0;
    // The galaxy-scene hover card fills its own WebView sections after the read above, so the
    // overlay read is held a little longer than the section read.
    private const double MpOverlayDelaySeconds = 2.5;
    private bool _bodyStudioFollowupApplied;
    private bool _careerPreviewFollowupApplied;
    private bool _hudOffApplied;
    private int _hudOffAttempts;
    private string? _previewCaptureSaveName;
    private string? _mapBodies;
    // A named map scenario the shot applies before capture (map_scenario).
    private string? _mapScenario;
    // An explicit surface view scale (map_surface_mpp); null leaves the map's own framing.
    private double? _mapSurfaceMetresPerPixel;
    private bool _mapSurfaceAuto; // map_surface_auto=1 — search the height curve for readable ground
    private double _mapSurfaceAngle; // map_surface_angle (deg) — pans off a speck-of-dust pole
    private double _mapSurfaceAltitude; // map_surface_alt (m) — pans off ground-speed clutter
    private string? _lastProceduralGalaxyId;
    private PartDrawEquivalenceProbe? _equivalenceProbe;
    private bool _mapOpened;
    private const int MapBodySettleFrames = 10;
    private double _wigglePeriod, _wiggleClimb; // paired-frame wiggle, seconds / metres (zero = off)
    // Long enough for the second of an Enter-double-activation pair (≤250 ms apart) to land before
    // the first opens the survey modal; a single tap opens it once the shot's dwell ends.
    private const double SurveyTapDelaySeconds = 6;

    // Stable fixture crew names for the career-surface shells.
    private const string CrewNameLatin = "Wolfgang Bartholomew Maximilian Featherstonehaugh-Montgomery ";
    private const string CrewNameCjk = "宇宙飛行士山田太郎長谷川";

    private void ApplyCardAction(string action)
    {
    }

    private const string ShowTooltipAction = "show-tooltip:";
    private const double TooltipSettleSeconds = 0.35;
    private const int TooltipAttempts = 3;
    private string? _tooltipSpec;
    private bool _tooltipShown;
    private int _tooltipAttempt;

    public static UiInspectionHarness? Instance { get; private set; }
    /// <summary>
    /// This is true only between a successful preparation setting the scene path and it being
    /// cleared.
    /// </summary>
    public static bool IsActive => Instance?._scenePath is not null;

    private static Core.Sim.WorldState MoonProspectWorld()
    {
        // A fresh world always reads stock content, never a sandbox an earlier capture left activated.
        WorldContent.ActivateStock();
        var moon = Core.Bodies.SolarSystem.Standard().TryById("moon")!;
        // First() throws when the moon has no world-resource deposit.
        var worldResource = Core.Colony.ResourceDeposits.Of(moon).First(d => d.Kind == Core.Colony.ResourceKind.Metal);
        // The walk starts outside the field, on the levellest ground within 600 m past the stand-off.
        double standOff = worldResource.HalfWidthMeters + ProspectStandOffMetres;
        // Metres become radians by dividing by the body radius. With an 800 m half-width the
        // stand-off is 2000 m; if the levellest of 0..600 beyond that is 35 m, the walk starts at
        // 2035 m past the centre.
        double startAngle = worldResource.CenterAngle
                            + (standOff + LevelestOffset(moon, worldResource.CenterAngle + standOff / moon.Radius, 0, 600)) / moon.Radius;
        var world = Persistence.SavegameAdapter.FreshLaunchWorld(
            Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "moon", null,
            fallbackSpawnAngleRad: startAngle,
            terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!;
        var lander = world.ActiveVessel;
        var levelAngle = worldResource.CenterAngle + LevelestOffset(moon, worldResource) / moon.Radius;
        var rig = Persistence.SavegameAdapter.FreshLaunchWorld(
                new Core.Rocket.Blueprint.GridBlueprint
                {
                    Name = "prospect-rig",
                    Parts = new[] { new Core.Rocket.Blueprint.GridPart { InstanceId = "prospect-rig-part", CatalogId = "mining_rig" } },
                },
                "moon", null, fallbackSpawnAngleRad: levelAngle,
                terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!
            .ActiveVessel;
        // Only the state and blueprint come from the throwaway world; the vessel is attached to
        // the lander's body and sleeps.
        var unit = new Core.Sim.Vessel("prospect-rig", lander.PrimaryBody, rig.State, rig.Blueprint, "prospect-rig")
            { Sleeping = true };
        // The deployed id has to equal the part's InstanceId above, or the rig counts as
        // undeployed.
        unit.State.DeployedDeployableIds.Add("prospect-rig-part");
        world.AddVessel(unit);
        // A surveyed world reads real deposits directly, which a still-unsurveyed patch would refuse to show.
        var body = lander.PrimaryBody;
        world.Survey.MarkSurveyed(body.Id);
        foreach (var deposit in Core.Colony.ResourceDeposits.Of(body)) world.Survey.Reveal(deposit);
        return world;
    }

    private static Core.Sim.WorldState MoonColonyWorld()
    {
        // A fresh world always reads stock content, never a sandbox an earlier capture left activated.
        WorldContent.ActivateStock();
        var moonDef = Core.Bodies.SolarSystem.Standard().TryById("moon")!;
        var water = Core.Colony.ResourceDeposits.Of(moonDef).First(d => d.Kind == Core.Colony.ResourceKind.Fuel);
        var worldResource = Core.Colony.ResourceDeposits.Of(moonDef).First(d => d.Kind == Core.Colony.ResourceKind.Metal);
        // Placements on the propellant dot are leveled (LevelestOffset): a colony is flat ground.
        double waterLevel = LevelestOffset(moonDef, water);
        // Every propellant placement shifts by the same levelled offset, so the pad, rig, depot
        // and greenhouse keep their spacing. Metal placements are measured from the bare centre.
        // For example, the pad sits at centre + (waterLevel - 40) / radius.
        double At(Core.Colony.ResourceDeposit deposit, double metres) => deposit.CenterAngle
            + ((deposit == water ? waterLevel : 0) + metres) / moonDef.Radius;
        // The seeded boot world: rover on the propellant dot.
        var world = Persistence.SavegameAdapter.FreshLaunchWorld(
            Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "moon", null,
            fallbackSpawnAngleRad: At(water, 0),
            terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!;
        var lander = world.ActiveVessel;
        // Each of the rover's tanks starts at a third of its fill.
        foreach (var part in lander.Blueprint.Parts)
        {
            // Only parts that already carry a tank entry are touched; parts without one get no
            // tank added.
            if (lander.State.TankFuelKg.TryGetValue(part.InstanceId, out double tank))
                lander.State.TankFuelKg[part.InstanceId] = tank / 3;
        }
        // A colony: a launch pad, a propellant rig, a fuel depot and a greenhouse on the propellant dot,
        // and a metal rig with a warehouse on the metal dot.
        var stamps = new List<(string Name, string Catalog, double Centre, bool Deploy)>
        {
            ("colony-pad", "colony_launch_pad", At(water, -40), false),
            ("colony-rig-fuel", "mining_rig", At(water, 30), true),
            ("colony-depot", "fuel_depot", At(water, 45), false),
            ("colony-greenhouse", "station_greenhouse", At(water, 62), false),
            ("colony-rig-metal", "mining_rig", At(worldResource, 0), true),
            ("colony-warehouse", "warehouse", At(worldResource, 15), false),
        };
        // Six more metal rigs in a row, 18 m apart, past the warehouse.
        for (int i = 1; i <= 6; i++)
            stamps.Add(($"colony-rig-metal-{i}", "mining_rig", At(worldResource, 15 + i * 18), true));
        foreach (var (name, catalog, centre, deploy) in stamps)
        {
            var unit = Persistence.SavegameAdapter.FreshLaunchWorld(
                    new Core.Rocket.Blueprint.GridBlueprint
                    {
                        Name = name,
                        Parts = new[] { new Core.Rocket.Blueprint.GridPart { InstanceId = name + "-part", CatalogId = catalog } },
                    },
                    "moon", null, fallbackSpawnAngleRad: centre,
                    terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!
                .ActiveVessel;
            var station = new Core.Sim.Vessel(name, lander.PrimaryBody, unit.State, unit.Blueprint, name) { Sleeping = true };
            // Deployed ids follow the same name + "-part" rule as the part's InstanceId.
            if (deploy) station.State.DeployedDeployableIds.Add(name + "-part");
            world.AddVessel(station);
        }
        // The colony's survey is complete from the start: a screenshot must not depend on how long
        // the run sat looking.
        var body = lander.PrimaryBody;
        world.Survey.MarkSurveyed(body.Id);
        foreach (var deposit in Core.Colony.ResourceDeposits.Of(body)) world.Survey.Reveal(deposit);
        return world;
    }

    private static Core.Sim.WorldState MoonAuthoredWorld(string? modId)
    {
        // The run's mod pick: the request's modId when given, else the fixture mod.
        WorldContent.Activate(WorldContent.Capture([modId ?? "skywriter.planet9"]));
        // Re-read the moon from a fresh world, because an authored record may declare its own one.
        var moon = Persistence.SavegameAdapter.FreshLaunchWorld(
                Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "moon", null,
                terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!
            .SolarSystem.TryById("moon")!;
        // First() throws when the moon declares no deposit at all, which fails the fixture.
        var metal = Core.Colony.ResourceDeposits.Of(moon).First(); // the profile's first declared patch
        double dotAngle = metal.CenterAngle + LevelestOffset(moon, metal) / moon.Radius;
        var world = Persistence.SavegameAdapter.FreshLaunchWorld(
                Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "moon", null,
                fallbackSpawnAngleRad: dotAngle,
                terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!;
        var lander = world.ActiveVessel;
        // The rig stands 40 m past the lander's dot.
        var start = dotAngle + 40 / moon.Radius;
        var unit = Persistence.SavegameAdapter.FreshLaunchWorld(
                new Core.Rocket.Blueprint.GridBlueprint
                {
                    Name = "authored-rig",
                    Parts = new[] { new Core.Rocket.Blueprint.GridPart { InstanceId = "authored-rig-part", CatalogId = "mining_rig" } },
                },
                "moon", null, fallbackSpawnAngleRad: start,
                terrainGeneration: Core.Bodies.TerrainGeneration.ContinuousSeams)!
            .ActiveVessel;
        var rig = new Core.Sim.Vessel("authored-rig", lander.PrimaryBody, unit.State, unit.Blueprint, "authored-rig") { Sleeping = true };
        rig.State.DeployedDeployableIds.Add("authored-rig-part");
        world.AddVessel(rig);
        return world;
    }

    /// <summary>The offset within a deposit with the least floor relief across a base's footprint.</summary>
    private static double LevelestOffset(Core.Bodies.CelestialBody body, Core.Colony.ResourceDeposit deposit)
    {
        double reach = Math.Min(deposit.HalfWidthMeters, LevelSearchMetres);
        // The bounds pull in by the footprint's 60 m tail and 80 m nose, so every sample stays
        // within reach of the centre. With a 2000 m half-width, reach is 1500 and the search runs
        // -1440..1420.
        return LevelestOffset(body, deposit.CenterAngle, -reach + 60, reach - 80);
    }

    /// <summary>The offset over [from,to] with the least floor relief across a base's footprint
    /// (from 60 m behind to 80 m ahead of the offset).</summary>
    private static double LevelestOffset(Core.Bodies.CelestialBody body, double centre, double from, double to)
    {
        double best = 0, bestRelief = double.MaxValue;
        // When from is greater than to, the loop never runs and the offset is 0, the deposit's
        // centre. For a 50 m half-width, reach is 50, so the range is -10..-30 and the centre is
        // used.
        for (double metres = from; metres <= to; metres += 5) // 5 m resolution
        {
            double relief = 0;
            for (double across = -60; across <= 80; across += 20)
            {
                double sample = centre + (metres + across) / body.Radius;
                // Relief at one sample is the radius difference across 12 m of ground (6 m either
                // side), and the footprint's relief is the worst of its eight samples from -60 m
                // to +80 m in 20 m steps. It is a slope test, not a height-range test.
                relief = Math.Max(relief, Math.Abs(body.SurfaceRadiusAt(sample + 6 / body.Radius)
                                                 - body.SurfaceRadiusAt(sample - 6 / body.Radius)));
            }
            // A strict comparison keeps the earliest offset on a tie, so equally flat ground
            // resolves toward from.
            if (relief < bestRelief) (best, bestRelief) = (metres, relief);
        }
        return best;
    }

    public string PrepareJson(string request)
    {
        // Only one preparation runs at a time; a second request gets an error instead of
        // restarting it.
        if (_state == "preparing") return """{"error":"An inspection is already preparing. Poll StatusJson or call EndInspection first."}""";
        if (!HasScratchDataRoot())
            return """{"error":"Fixture setup requires an existing DEBUG session with RF_DATA_ROOT outside player data. Passive MCP capture remains available."}""";
        try
        {
            using var document = JsonDocument.Parse(request);
            var d = document.RootElement;
            string scene = ReadStringArg(d, "scene") ?? "main_menu";
            if (scene.Length == 0 || Array.Exists(scene.ToCharArray(), c => !char.IsAsciiLetterOrDigit(c) && c != '_')) throw new ArgumentException("Scene must be a scene basename.");
            var path = $"res://scenes/{scene}.tscn";
            if (!ResourceLoader.Exists(path)) throw new ArgumentException($"Scene '{scene}' does not exist.");
            var size = new Vector2I(ReadIntArg(d, "width", 1280), ReadIntArg(d, "height", 720));
            // Both edges are inclusive, and the defaults are 1280×720.
            if (size.X < 240 || size.Y < 240 || size.X > 4096 || size.Y > 4096)
                throw new ArgumentException("Viewport dimensions must be 240–4096 pixels.");
            var theme = ReadStringArg(d, "theme");
            if (theme is not (null or "dark" or "light")) throw new ArgumentException("Theme must be dark or light.");
            var mapBodies = ReadStringArg(d, "map_body");
            // Commas are refused, so a single body id is stored in _mapBodies.
            if (mapBodies?.Contains(',') == true) throw new ArgumentException("Prepare one map body at a time.");
            // With a preview already active, UserUiScale holds the previous inspection's scale, so
            // the default falls back to the scale saved before it.
            double uiScale = ReadDoubleArg(d, "ui_scale") ?? (_themePreview != 0 ? _originalUiScale : AppTheme.UserUiScale);
            if (!double.IsFinite(uiScale) || uiScale < 0.5 || uiScale > 3) throw new ArgumentException("UI scale must be 0.5–3.");
            if (d.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object)
                foreach (var property in env.EnumerateObject())
                {
                    // RF_DATA_ROOT stays excluded so a request cannot move storage away from the
                    // scratch root the guard checked. A non-string value makes GetString throw,
                    // which lands in Fail. Variables set before a rejected name stay set.
                    if (!property.Name.StartsWith("RF_", StringComparison.Ordinal) || property.Name == "RF_DATA_ROOT") throw new ArgumentException("Only RF_ scenario knobs may be set.");
                    System.Environment.SetEnvironmentVariable(property.Name, property.Value.GetString());
                }

            // Every check above runs first, so a rejected request throws before the running
            // inspection is ended or any field is reset.
            EndInspection();
            _error = null; _shotActionApplied = _applyingAction = _failed = false;
            _bodyStudioFollowupApplied = _careerPreviewFollowupApplied = _mapOpened = _hudOffApplied = false;
            _hudOffAttempts = 0; ResetTooltipRequest(); _uiSettleRemaining = 0; _readyFrame = 0;
            _caseId = ReadStringArg(d, "id");
            _scenePath = path;
            _size = size;
            // This defaults to 60 frames, and any request is clamped to 1–3600.
            _waitFrames = Math.Clamp(ReadIntArg(d, "wait_frames", 60), 1, 3600);
            _blueprintName = ReadStringArg(d, "blueprint"); _scenarioName = ReadStringArg(d, "scenario"); _shotAction = ReadStringArg(d, "action"); _shotModId = ReadStringArg(d, "mod"); _studioBodyId = ReadStringArg(d, "body");
            _studioTab = ReadStringArg(d, "tab") is { } tab ? BodyStudioScene.TabIndex(tab) : null;
            _enginePreview = ReadBoolArg(d, "engine_preview");
            _engineMotionDemo = ReadBoolArg(d, "engine_motion_demo");
            _engineFocusId = ReadStringArg(d, "engine_focus");
            _hudOff = ReadBoolArg(d, "no_hud");
            _mapBodies = mapBodies;
            _mapScenario = ReadStringArg(d, "map_scenario");
            _mapZoomOut = ReadDoubleArg(d, "map_zoom_out") ?? 1.0;
            _mapSurfaceMetresPerPixel = ReadDoubleArg(d, "map_surface_mpp");
            _mapSurfaceAuto = ReadBoolArg(d, "map_surface_auto");
            _mapSurfaceAngle = ReadDoubleArg(d, "map_surface_angle") ?? 0;
            _mapSurfaceAltitude = ReadDoubleArg(d, "map_surface_alt") ?? 0;
            _outPath = Path.Combine(AppPaths.Root, "inspection-preview.png");

            var root = GetTree().Root;
            // These are read before the preview and scaling below change them, so they hold the
            // values in place before this inspection.
            _originalContentSize = root.ContentScaleSize; _originalContentMode = root.ContentScaleMode; _originalContentAspect = root.ContentScaleAspect; _originalUiScale = AppTheme.UserUiScale; _originalMobile = AppTheme.MobileSimulated;
            _themePreview = AppTheme.BeginThemePreview();
            // Without a theme, the preview follows the user's preferred light mode.
            AppTheme.SetThemePreview(_themePreview, theme is null ? AppTheme.PreferredLightMode : theme == "light");
            // Only "notched" turns the simulation on; any other value or absence turns it off.
            UiSafeArea.SimulateNotchedPhone = ReadStringArg(d, "safe_area") == "notched";
            AppTheme.SetMobileSimulation(ReadBoolArg(d, "mobile")); AppTheme.SetUserUiScale(uiScale);
            root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
            root.ContentScaleAspect = Window.ContentScaleAspectEnum.Keep;
            root.ContentScaleSize = size; AppTheme.SetViewportSize(new Vector2(size.X, size.Y));
            _state = "preparing";
            // A tooltip summoned mid-settle could be stranded by a re-laid shot frame with no live
            // owner to dismiss it, so tooltips stay suppressed during the capture.
            TooltipPlacement.Suppressed = true;
            // The scene itself is prepared on later frames in processing; this call returns at
            // once with the status.
            _needsBoot = true; SetProcess(true);
        }
        catch (Exception exception) { Fail($"Inspection setup failed: {exception.Message}"); }
        // Status is returned on success and on failure alike.
        return StatusJson();
    }

    public static bool HasScratchDataRoot()
    {
        string? root = OS.GetEnvironment("RF_DATA_ROOT");
        return OS.IsDebugBuild() && !string.IsNullOrWhiteSpace(root)
            && StoragePaths.SameFile(root, AppPaths.Root)
            && !StoragePaths.MayBeInside(root, ProjectSettings.GlobalizePath("user://"));
    }

    public string InstallScratchMod(string spacemodPath)
    {
        if (!HasScratchDataRoot()) return "Refused: installing a fixture mod needs a DEBUG session with RF_DATA_ROOT scratch storage.";
        var errors = new GarleZa.Core.Codec.CodecErrors();
        var bundle = GarleZa.Mods.ModPack.TryUnpack(GarleZa.Engine.NativeFilePicker.ReadAllBytes(spacemodPath), errors);
        if (bundle is null) return "Refused: " + string.Join("; ", errors.ToList());
        // Overwrite lets a rebuilt scratch mod replace the one already installed under the same
        // id.
        new GarleZa.Mods.ModStore().Install(bundle, overwrite: true);
        return bundle.Manifest.Id;
    }

    public string HoldStarClock(double seconds)
    {
        // A negative value releases the hold (null); zero or more pins the star clock.
        GarleZa.Engine.VisualClock.HeldStarSeconds = seconds >= 0 ? seconds : null;
        return "ok";
    }

    /// <summary>DEBUG-only fixture helper: digs a pit near the focus.</summary>
    public string DigPit(double offsetMetres) => FindFlightScene()?.Controller.DevDigPit(offsetMetres) ?? "failed";

    /// <summary>Calls the body studio's own actions and field setters through the same
    /// <see cref="GarleZa.UI.BodyStudioSceneController"/> code the buttons and fields call.</summary>
    public string BodyStudioDev(string op, string arg)
    {
        var studio = FindNode<BodyStudioScene>(GetTree().Root);
        // A missing studio and a studio whose content is still loading both answer "not ready".
        if (studio is null || studio.Controller.ContentReady == false) return "not ready";
        var controller = studio.Controller;
        switch (op)
        {
            // "import-picture" — imports the picture at the given path.
            case "import-picture": controller.DevImportPicture(arg); return "ok";
            // "import-lab-picture" — imports the lab picture at the given path.
            case "import-lab-picture": controller.DevImportLabPicture(arg, 0); return "ok";
            case "bake-terrain": controller.DevBakeTerrainFromPicture(); return "ok";
            // "radius-px:<n>" / "frame-disc" — the framing toast's own buttons, callable.
            case "radius-px": controller.DevJumpPreviewToBodyRadiusPx(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); return "ok";
            case "frame-disc": controller.DevFramePreviewDisc(); return "ok";
            // "ground:<metres>:<px>:<headingDeg>" — the ground zoom tool.
            case "ground":
                var gp = arg.Split(':');
                var cultureInvariant = System.Globalization.CultureInfo.InvariantCulture;
                // This needs three colon-separated fields, or indexing throws. The heading goes
                // from degrees to radians.
                controller.DevZoomPreviewGround(double.Parse(gp[0], cultureInvariant), double.Parse(gp[1], cultureInvariant), double.Parse(gp[2], cultureInvariant) * Math.PI / 180.0);
                return "ok";
            // "value" — the card's own readout text.
            case "value": return controller.DevDisplayValue(arg);
            // "set-json:<field>|<json>" — a field set through the card itself.
            case "set-json":
                var split = arg.IndexOf('|');
                // A missing '|' or an empty field name fails. Only the first '|' splits, so the
                // JSON may contain more.
                if (split <= 0) return "failed";
                controller.DevSetBodyJson(arg[..split], arg[(split + 1)..]);
                return "ok";
            default: return "unknown op";
        }
    }

    /// <summary>Runs one action against the already-composed scene and leaves it running, so an
    /// offline soak can compose the scene once and drive many actions against it.</summary>
    public string RunAction(string action)
    {
        string? saved = _shotAction;
        _shotAction = action;
        bool handled = ApplyShotAction();
        // The saved action is put back so the next compose-time read still sees the request's own
        // action.
        _shotAction = saved; // RunAction drives the live scene directly; the compose-time action must not rerun
        return handled ? "ok" : "failed";
    }

    /// <summary>The PartDraw counters' JSON, followed by a reset of the counters.</summary>
    public string PartDrawCountersJson()
    {
        var counters = new Godot.Collections.Dictionary
        {
            ["primitives"] = PartVisualRenderer.DevCounters.Primitives,
            ["polygons"] = PartVisualRenderer.DevCounters.Polygons,
            ["emptySkipped"] = PartVisualRenderer.DevCounters.EmptySkipped,
            ["meshArrays"] = PartVisualRenderer.DevCounters.MeshArrays,
            ["meshArrayQuads"] = PartVisualRenderer.DevCounters.MeshArrayQuads,
            ["meshPrimitiveQuads"] = PartVisualRenderer.DevCounters.MeshPrimitiveQuads,
        };
        // The reset follows the read, so each call reports only what was drawn since the previous
        // call.
        PartVisualRenderer.DevCounters.Reset();
        // Keys are sorted and no indentation is used, so output from repeated calls lines up for
        // diffing.
        return Json.Stringify(counters, "", true, false);
    }

    /// <summary>A/B switch for the offline PartDraw soak: draws polygon parts as quads
    /// (PartVisualRenderer.DevPolygonQuads), then repaints the craft.</summary>
    public string SetPolygonQuads(bool on)
    {
        PartVisualRenderer.DevPolygonQuads = on;
        return RepaintCraft();
    }

    /// <summary>Starts the per-pixel A/B capture at the shot's current camera; read the verdict
    /// from PartDrawEquivalenceJson.</summary>
    public string StartPartDrawEquivalence(string outDir)
    {
        // Only one probe runs at a time; a live earlier probe is freed before the new one starts.
        if (_equivalenceProbe is not null && GodotObject.IsInstanceValid(_equivalenceProbe)) _equivalenceProbe.QueueFree();
        // The probe flips polygon quads itself between its reference and candidate passes.
        _equivalenceProbe = PartDrawEquivalenceProbe.Start(this, outDir, reference => PartVisualRenderer.DevPolygonQuads = reference);
        return "started";
    }

    /// <summary>Starts the part impostor A/B capture at the shot's current camera, at the given
    /// impostor scale; read the verdict from PartDrawEquivalenceJson.</summary>
    public string StartImpostorEquivalence(string outDir, float scale)
    {
        if (_equivalenceProbe is not null && GodotObject.IsInstanceValid(_equivalenceProbe)) _equivalenceProbe.QueueFree();
        // The renderer switch is left alone here; the passes differ only by impostor scale.
        _equivalenceProbe = PartDrawEquivalenceProbe.Start(this, outDir, _ => { }, impostorScale: scale);
        return "started";
    }

    /// <summary>
    /// "{}" means no live probe, either never started or already freed.
    /// </summary>
    public string PartDrawEquivalenceJson() => _equivalenceProbe is not null && GodotObject.IsInstanceValid(_equivalenceProbe)
        ? _equivalenceProbe.StatusJson() : "{}";

    /// <summary>The impostor system's fill counters as JSON.</summary>
    public string ImpostorStatsJson() => GarleZa.Engine.PartImpostors.DevStatsJson();

    /// <summary>DEBUG: flips the per-part culling pass at runtime, then repaints the craft.</summary>
    public string SetPartCulling(bool on)
    {
        RocketSprite.DevSetPartCulling(on);
        return RepaintCraft();
    }

    /// <summary>DEBUG: toggles the impostor system at runtime, then repaints the craft.</summary>
    public string SetImpostors(bool on)
    {
        PartImpostors.Enabled = on;
        return RepaintCraft();
    }

    /// <summary>Compares the shared part outlines of the flight scene's active vessel.</summary>
    public string CompareSharedOutlines()
    {
        var world = FindFlightScene()?.Controller.DevWorld;
        return world is null ? "no flight" : VesselSurfaceGeometry.DevCompareSharedOutlines(world.ActiveVessel);
    }

    /// <summary>Repaints whichever craft the shell has up — the builder's grid canvas, or every
    /// flight rocket sprite in scene. Returns what was repainted.</summary>
    public string RepaintCraft()
    {
        // When a builder grid is up, flight sprites are not looked at.
        if (FindNode<GridCanvas>(GetTree().Root) is { } grid) { grid.QueueRedraw(); return "builder"; }
        int repainted = 0;
        // Passing owned as false also finds sprites added at runtime without a scene owner.
        foreach (Node node in GetTree().Root.FindChildren("*", "Node2D", true, false))
            if (node is RocketSprite sprite) { sprite.DevRepaintAll(); repainted++; }
        return $"flight {repainted}";
    }
}
