using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using GarleZa;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Community;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using Godot;
using FileAccess = Godot.FileAccess;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Adds or removes one part from the selected stage while stage assignment is active; a part that can't be
    /// staged flashes an issue instead.</summary>
    public void ToggleStagePart(string instanceId)
    {
        if (!StagingAssignActive || _stagingEditor?.SelectedIndex is not int stage)
            return;
        // Locked imports reject the edit before any part is looked up.
        if (HasLockedImports) { RejectLockedImportEdit(); return; }
        var part = _blueprint.ByInstanceId(instanceId);
        var def = part == null ? null : PartCatalog.Resolve(part);
        if (def == null)
            return;
        if (!StageOps.IsStageable(def))
        { FlashIssues(Loc.F("{0} can't be staged", Loc.T(def.Name))); return; }
        ApplyStageEdit(StageOps.TogglePart(_stageDrafts, stage, instanceId, def));
        _stagingEditor.Refresh(force: true);
    }

    /// <summary>Records one association paint over several parts. <paramref name="mode"/>:
    /// Replace = each part flips its membership; Add = the parts join the active stage; Subtract = the parts leave it
    /// (<see cref="GarleZa.Core.Rocket.Blueprint.StageOps.SetPartsMembership(System.Collections.Generic.IReadOnlyList{StageSpec}, int, System.Collections.Generic.IReadOnlyList{string}, bool, GridBlueprint)"/>).
    /// Parts that can't be staged are skipped.</summary>
    private void AssignStageParts(List<string> ids, BuilderLassoMode mode)
    {
        if (!StagingAssignActive || _stagingEditor?.SelectedIndex is not int stage)
            return;
        if (HasLockedImports) { RejectLockedImportEdit(); return; }
        var stageable = new List<string>();
        foreach (var id in ids)
        {
            var p = _blueprint.ByInstanceId(id);
            var d = p == null ? null : PartCatalog.Resolve(p);
            if (d != null && StageOps.IsStageable(d))
                stageable.Add(id);
        }
        if (stageable.Count == 0)
        {
            // An empty selection returns silently. Only a non-empty selection with nothing
            // stageable flashes an issue.
            if (ids.Count > 0)
                FlashIssues(Loc.T("None of those parts can be staged"));
            return;
        }
        // Add (Shift) joins the parts to the stage, Subtract (Shift + Ctrl) takes them out, and
        // a plain lasso toggles each part.
        List<StageSpec> edited = mode switch
        {
            BuilderLassoMode.Add => StageOps.SetPartsMembership(_stageDrafts, stage, stageable, true, _blueprint),
            BuilderLassoMode.Subtract => StageOps.SetPartsMembership(_stageDrafts, stage, stageable, false, _blueprint),
            _ => StageOps.ToggleParts(_stageDrafts, stage, stageable, _blueprint),
        };
        ApplyStageEdit(edited);
        _stagingEditor.Refresh(force: true);
    }

    private void SeedStageDrafts(double sasCalibration)
    {
        _sasCalibration = SasCalibrationAngle.Normalize(sasCalibration);
        // Copies the blueprint's stage list, so draft edits replace entries in this list rather
        // than in the blueprint's own.
        _stageDrafts = new List<StageSpec>(_blueprint.Stages);
        // Undo history and the pinned stats stage refer to the previous drafts, so they are
        // dropped along with them.
        _stageEditHistory.Clear();
        _pinnedStatsStage = null;
        _stagingEditor?.Select(null);
        _stagingEditor?.Refresh(force: true);
    }

    // -------------------------------------------------------------------------------------------
    // Staging benchmark: times the synchronous cost of every staging-editor path plus the frames that follow, waiting
    // between samples until the preview is current. Prints `STAGEBENCH` lines.
    // -------------------------------------------------------------------------------------------

    private SignalAwaiter BenchFrame() => _host.ToSignal(_host.GetTree(), SceneTree.SignalName.ProcessFrame);

    public async void DevBenchStaging(int reps, bool openOnly = false)
    {
        GD.Print("STAGEBENCH start");
        // These three settings are captured here and put back in the finally block, even when a
        // bench step throws.
        var vsyncMode = DisplayServer.WindowGetVsyncMode();
        var lowProcessor = OS.LowProcessorUsageMode;
        var maxFps = Godot.Engine.MaxFps;
        // Vsync and the low-processor cap both stretch a frame toward the monitor refresh period while the app is otherwise idle;
        // this diagnostic wants the raw draw cost of each path, not refresh-clock artefacts.
        OS.LowProcessorUsageMode = false;
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        // Zero removes the frame-rate cap.
        Godot.Engine.MaxFps = 0;
        _benchErrors.Clear();
        try
        {
            // Starts timing on a frame boundary, so the open cost does not include leftover time
            // from a part-frame.
            await BenchFrame();
            var openClock = Stopwatch.StartNew();
            if (!StagingEditorOpen)
                ToggleStagingPanel();
            double openSync = openClock.Elapsed.TotalMilliseconds;
            ulong t0 = Time.GetTicksUsec();
            await BenchFrame();
            GD.Print($"STAGEBENCH open stages={_stageDrafts.Count} sync={openSync:F2}ms " +
                     $"frame={(Time.GetTicksUsec() - t0) / 1000.0:F2}ms");
            // Sixty frames let the open finish before idle frames are sampled.
            for (int i = 0; i < 60; i++)
                await BenchFrame();
            GD.Print("STAGEBENCH idle " + await IdleFrames());
            if (!openOnly)
                await BenchStagingEdits(reps);
            await BenchStagingReopen();
            GD.Print($"STAGEBENCH errors={_benchErrors.Count}");
            // Only the first errors up to the limit are printed; the count above still covers all
            // of them.
            foreach (string e in _benchErrors.Take(RevealFoundTryLimit))
                GD.Print("STAGEBENCH error " + e);
        }
        finally
        {
            DisplayServer.WindowSetVsyncMode(vsyncMode);
            OS.LowProcessorUsageMode = lowProcessor;
            Godot.Engine.MaxFps = maxFps;
            GD.Print("STAGEBENCH done");
        }
    }

    /// <summary>Median process frame over 60 frames with the editor sitting untouched: the ceiling the edit benches compare
    /// against, and the proof the cached scene is not being repainted.</summary>
    private async Task<string> IdleFrames()
    {
        var idle = new List<double>();
        for (int i = 0; i < 60; i++)
        {
            ulong ft = Time.GetTicksUsec();
            await BenchFrame();
            idle.Add((Time.GetTicksUsec() - ft) / 1000.0);
        }
        return $"median={Median(idle):F2}ms max={idle.Max():F2}ms";
    }

    private async Task BenchStagingEdits(int reps)
    {
        var editor = _stagingEditor;
        int middle = _stageDrafts.Count / 2;
        // Count / 2 + 10 must index an existing stage. With 30 stages, middle is 15 and stage 25
        // supplies the foreign part.
        if (middle + 10 >= _stageDrafts.Count)
        {
            _benchErrors.Add("bench needs a craft with at least 20 stages");
            return;
        }
        editor.Select(middle);
        await Settle();
        GD.Print("STAGEBENCH idle-selected " + await IdleFrames());
        // Cost of one evaluation of the current draft, run here on the main thread.
        var ec = Stopwatch.StartNew();
        StagingPreview.Compute(_blueprint, _stageDrafts);
        GD.Print($"STAGEBENCH preview-compute main-thread {ec.Elapsed.TotalMilliseconds:F2}ms");
        bool hoverFlip = false;
        await Measure("canvas-redraw", reps, () => { _canvas.QueueRedraw(); });
        await Measure("refresh-force", reps, () => { editor.Refresh(force: true); });
        await Measure("select", reps, () =>
        {
            hoverFlip = !hoverFlip;
            // Alternates between two stages so every repeat is a real selection change.
            editor.Select(hoverFlip ? middle + 1 : middle);
        });
        editor.Select(middle);
        await Settle();
        // A part the middle stage does not own: the first press makes it this stage's.
        string foreign = _stageDrafts[middle + 10].PartIds.Last();
        await Measure("canvas-assign", reps, () => { ToggleStagePart(foreign); });
        await Measure("tile-switch", reps, () => { editor.DevSwitchTile(middle, 1); });
        // Undo restores the removed tile, so each repeat removes from the same draft.
        await Measure("tile-remove", reps, () => { editor.DevRemoveTile(middle, 0); },
            after: () => editor.DevPressButton("Undo stage edit"));
        // The untimed removal gives each timed undo something to undo.
        await Measure("undo", reps, () => { editor.DevPressButton("Undo stage edit"); },
            before: () => editor.DevRemoveTile(middle, 0));
        // Remove then undo leaves one redo pending. The undo afterwards returns the draft to its
        // starting state.
        await Measure("redo", reps, () => { editor.DevPressButton("Redo stage edit"); },
            before: () => { editor.DevRemoveTile(middle, 0); editor.DevPressButton("Undo stage edit"); },
            after: () => editor.DevPressButton("Undo stage edit"));
        await Measure("add-stage", reps, () => { editor.DevPressButton("ADD STAGE"); },
            after: () => { editor.DevPressButton("Undo stage edit"); editor.Select(middle); });
        await Measure("delete-middle", reps, () => { editor.DevPressRowButton(middle + 3, "Delete stage"); },
            after: () => { editor.DevPressButton("Undo stage edit"); editor.Select(middle); });
        await Measure("delete-top", reps, () => { editor.DevPressRowButton(_stageDrafts.Count - 1, "Delete stage"); },
            after: () => { editor.DevPressButton("Undo stage edit"); editor.Select(middle); });
        await Measure("delete-bottom", reps, () => { editor.DevPressRowButton(0, "Delete stage"); },
            after: () => { editor.DevPressButton("Undo stage edit"); editor.Select(middle); });
        // The sync has to hold on a list scrolled off the active row too: the same removal must not move the scroll.
        editor.Select(null);
        await Settle();
        int scrollBefore = 0;
        await Measure("delete-nosel", reps, () => { editor.DevPressRowButton(middle, "Delete stage"); },
            before: () => { editor.DevScroll = 1500; scrollBefore = editor.DevScroll; },
            after: () =>
            {
                if (Math.Abs(editor.DevScroll - scrollBefore) > 2)
                    _benchErrors.Add($"delete-nosel moved the list {scrollBefore} -> {editor.DevScroll}");
                editor.DevPressButton("Undo stage edit");
            });
        editor.Select(middle);
        // Each swap is reversed by the next one, so the draft alternates between the same two orders.
        bool flip = false;
        await Measure("drag-swap", reps, () => { flip = !flip; if (flip) editor.DevSwap(middle, middle + 1); else editor.DevSwap(middle + 1, middle); });
        // AUTO is run half as often, but at least twice.
        await Measure("auto", Math.Max(2, reps / 2), () => { editor.DevPressButton("AUTO"); },
            after: () => { editor.Select(middle); });
    }

    /// <summary>Close and immediately reopen the panel a few times, printing the panel's synchronous cost and the next eight
    /// frames: the number to watch is whether the first frame after a reopen is one slow frame (invalidation) or an ordinary
    /// one the editor then rebuilds across several (deferral).</summary>
    private async Task BenchStagingReopen()
    {
        for (int rep = 0; rep < 3; rep++)
        {
            CloseStagingDialog();
            for (int i = 0; i < 60; i++)
                await BenchFrame();
            // One extra frame so the reopen starts on a frame boundary after the idle run.
            await BenchFrame();
            ulong t0 = Time.GetTicksUsec();
            Stopwatch sync = Stopwatch.StartNew();
            ToggleStagingPanel();
            double syncMs = sync.Elapsed.TotalMilliseconds;
            await BenchFrame();
            ulong t1 = Time.GetTicksUsec();
            var after = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                ulong ft = Time.GetTicksUsec();
                await BenchFrame();
                after.Append($"{(Time.GetTicksUsec() - ft) / 1000.0:F1} ");
            }
            GD.Print($"STAGEBENCH reopen sync={syncMs:F2} frame={(t1 - t0) / 1000.0:F2} then {after}");
        }
    }

    /// <summary>Waits for the editor to finish anything in flight — its panel rebuild, its pane render, its preview — so the
    /// next sample starts from an idle editor rather than carrying the previous edit's work into it.</summary>
    private async Task Settle()
    {
        // Waits at most 240 frames. It ends early when no stats stage is shown or the preview is
        // current.
        for (int i = 0; i < 240; i++)
        {
            if (!StatsStageIndex().HasValue || StagingPreviewCurrent())
                break;
            await BenchFrame();
        }
        // A few more frames let any deferred rebuild or render land before the next sample.
        for (int i = 0; i < 3; i++)
            await BenchFrame();
    }

    /// <summary>
    /// Runs <c>reps</c> times: untimed set-up (waiting for any earlier repeat's background work — an off-thread preview or
    /// move compute carried over would otherwise be paid inside the next action's synchronous cost and read as that action's),
    /// then the timed action, then however many frames the action left pending until the launch stats are current again.
    /// Reports the synchronous cost and the cost per frame; the gap is the work deferral takes off the input's critical path.
    /// </summary>
    private async Task Measure(string name, int reps, System.Action action,
        System.Action before = null, System.Action after = null)
    {
        var sync = new List<double>();
        var first = new List<double>();
        var next = new List<double>();
        var settle = new List<double>();
        for (int r = 0; r < reps; r++)
        {
            if (before != null)
            {
                before();
                // Set-up work is settled before the timed action, so its background cost is not
                // counted against the action.
                await Settle();
            }
            await BenchFrame();
            ulong t0 = Time.GetTicksUsec();
            Stopwatch sw = Stopwatch.StartNew();
            action();
            sync.Add(sw.Elapsed.TotalMilliseconds);
            await BenchFrame();
            // The first frame covers the synchronous action plus the rest of that frame.
            first.Add((Time.GetTicksUsec() - t0) / 1000.0);
            double worst = 0;
            for (int i = 0; i < 3; i++)
            {
                ulong ft = Time.GetTicksUsec();
                await BenchFrame();
                // Keeps the slowest of the next three frames, to catch work deferred past the
                // first frame.
                worst = Math.Max(worst, (Time.GetTicksUsec() - ft) / 1000.0);
            }
            next.Add(worst);
            int frames = 0;
            // Counts frames until the preview catches up, capped at 240.
            while (StatsStageIndex().HasValue && !StagingPreviewCurrent() && frames < 240)
            {
                await BenchFrame();
                frames++;
            }
            settle.Add(frames);
            // Two more frames before checking rows, so the settled state is what gets validated.
            for (int i = 0; i < 2; i++)
                await BenchFrame();
            string size = _stagingEditor.DevValidateRows();
            if (size.Length > 0)
                _benchErrors.Add($"{name}#{r}: {size}");
            string mismatch = BenchStatsMismatch();
            if (mismatch.Length > 0)
                _benchErrors.Add($"{name}#{r}: {mismatch}");
            if (after != null)
            {
                after();
                await Settle();
                string settled = _stagingEditor.DevValidateRows();
                if (settled.Length > 0)
                    _benchErrors.Add($"{name}#{r} after: {settled}");
            }
        }
        GD.Print($"STAGEBENCH {name,-14} sync med={Median(sync):F2} max={sync.Max():F2} | " +
                 $"frame med={Median(first):F2} max={first.Max():F2} | next3 med={Median(next):F2} " +
                 $"max={next.Max():F2} | settleFrames med={Median(settle):F0} max={settle.Max():F0}");
    }

    /// <summary>Checks the launch readouts against a fresh solve: the stats stage when one is shown, else the whole craft.
    /// Returns the first mismatch, or an empty string when the readouts agree.</summary>
    private string BenchStatsMismatch()
    {
        var site = LaunchSite(LaunchBodyDef());
        int? idx = StatsStageIndex();
        BuilderLaunchStatsCalculator.Stats stats;
        if (idx is int i)
        {
            // A fresh solve of the current drafts, so a stale cached preview behind the labels
            // shows up as a mismatch.
            var outcomes = StagingPreview.Compute(_blueprint, _stageDrafts);
            if (outcomes == null || i >= outcomes.Length)
                return "no outcome";
            stats = BuilderLaunchStatsCalculator.Compute(outcomes[i], site);
        }
        else
        {
            stats = BuilderLaunchStatsCalculator.Compute(PistonLayout.LaunchVehicle(_blueprint), site);
        }
        // Null TWR must read "N/A" to match the label.
        string twr = stats.Twr is double w ? $"{w:F2}" : "N/A";
        if (_launchTwrLabel.Value != twr)
            return $"twr shows {_launchTwrLabel.Value} want {twr}";
        // The warning only applies to a surface launch. With a launch orbit, a TWR between 0 and 1
        // is shown in the normal colour.
        bool warn = stats.Twr is double v && v > 0 && v < 1 && LaunchOrbit() == null;
        if (warn != (_launchTwrLabel.ValueColor is UiColor color && color.Equals(AppTheme.Warning)))
            return $"twr color wrong (warn={warn})";
        string mass = (_launchMassLabel.Value + " " + _launchMassLabel.Unit).Trim();
        if (mass != FormatMass(stats.Mass))
            return $"mass shows {mass} want {FormatMass(stats.Mass)}";
        string thrust = (_launchThrustLabel.Value + " " + _launchThrustLabel.Unit).Trim();
        if (thrust != FormatThrust(stats.Thrust))
            return $"thrust shows {thrust} want {FormatThrust(stats.Thrust)}";
        string tag = idx is int t ? $" S{t + 1}" : "";
        // The stats-stage caption ends in a 1-based tag, so stage index 4 gives " S5". With no
        // stats stage the tag is empty and any caption passes.
        if (!_launchTwrLabel.Caption.EndsWith(tag))
            return $"caption {_launchTwrLabel.Caption}";
        return "";
    }

    /// <summary>Open (if needed) and select a stage. <paramref name="edits"/> then runs a delete, a tile switch and a swap
    /// after that selection.</summary>
    public void DevOpenAuthoredStaging(int index, bool edits)
    {
        if (!StagingEditorOpen)
            ToggleStagingPanel();
        var editor = _stagingEditor;
        // Keeps index + 2 inside the list for the delete below when there are at least three
        // stages.
        index = Math.Clamp(index, 0, Math.Max(0, _stageDrafts.Count - 3));
        editor.Select(index);
        if (!edits)
            return;
        editor.DevPressRowButton(index + 2, "Delete stage");
        editor.DevSwitchTile(index, 1);
        editor.DevSwap(index, index + 1);
    }

    private static double Median(List<double> values)
    {
        var s = values.OrderBy(v => v).ToList();
        // For an even count this returns the upper middle value: four samples give s[2]. An empty
        // list gives 0.
        return s.Count == 0 ? 0 : s[s.Count / 2];
    }

    /// <summary>
    /// A null session also counts as not networked, so the row is available outside story mode
    /// whenever no networked session exists.
    /// </summary>
    private bool OtherStarSystemsAvailable => !_storyMode && FrontendHost.Session is not { IsNetworked: true };

    /// <summary>The launch panel's body: the teleport's destination body while a destination is pending, otherwise the
    /// chosen home spawn body.</summary>
    private BodyDef LaunchBodyDef()
    {
        // FirstOrDefault gives null when the destination body is not among the target system's
        // bodies.
        if (_starTeleport is { } teleport)
            return StarTargetBodies(teleport.SystemId).FirstOrDefault(b => b.Id == teleport.Destination.BodyId);
        return HomeBodies.FirstOrDefault(b => b.Id == _spawnBodyId);
    }

    /// <summary>
    /// A pending teleport's destination body takes precedence over the home spawn body.
    /// </summary>
    private string LaunchBodyId => _starTeleport?.Destination.BodyId ?? _spawnBodyId;

    /// <summary>Where the craft launches FROM: the teleport target's orbit while a remote destination is pending, otherwise the
    /// home spawn orbit. Story mode has none.</summary>
    private OrbitSpawn LaunchOrbit() => _storyMode ? null : _starTeleport is { } teleport ? teleport.Destination.Orbit : _spawnOrbit;

    /// <summary>The launch site the panel states stats against: in orbit around the launch body when a launch orbit is set and
    /// the body can be charted, otherwise on its surface.</summary>
    private BuilderLaunchStatsCalculator.Site LaunchSite(BodyDef body) =>
        LaunchOrbit() is { } spawn && LaunchSystem()?.TryById(LaunchBodyId) is { } orbitBody
            ? BuilderLaunchStatsCalculator.Site.InOrbit(orbitBody, spawn)
            : BuilderLaunchStatsCalculator.Site.Surface(body);

    private SolarSystem LaunchSystem()
    {
        IReadOnlyList<BodyDef> bodies;
        if (_starTeleport is { } teleport)
            bodies = StarTargetBodies(teleport.SystemId);
        else
            bodies = HomeBodies;
        var scale = SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale);
        // The cache is keyed on the identity of the body list, not its contents. This works
        // because StarTargetBodies hands back the same cached list for the same system.
        if (ReferenceEquals(_launchSystemBodies, bodies) && _launchSystemScale == scale)
            return _launchSystem;

        _launchSystemBodies = bodies;
        _launchSystemScale = scale;
        // Cleared before charting, so a failed chart stays cached as null. It is not retried until
        // the body list or the scale changes.
        _launchSystem = null;
        try
        {
            _launchSystem = SolarSystem.FromCatalog(bodies, scale, TerrainGeneration.ContinuousSeams);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            GD.PushWarning("Builder: could not chart the launch system: " + e.Message);
        }
        return _launchSystem;
    }

    private void RememberLaunchSystem(IReadOnlyList<BodyDef> bodies, SolarSystemScale scale, SolarSystem system)
    {
        // Seeds the cache that LaunchSystem checks. It only hits if bodies is the same list
        // instance LaunchSystem will compare against.
        _launchSystemBodies = bodies;
        _launchSystemScale = scale;
        _launchSystem = system;
    }

    private IReadOnlyList<BodyDef> StarTargetBodies(string systemId)
    {
        if (_starBodies != null && _starBodiesSystemId == systemId)
            return _starBodies;

        var system = GalacticCatalog.Default.TryById(systemId);
        IReadOnlyList<BodyDef> bodies = Array.Empty<BodyDef>();
        if (system != null)
        {
            try
            {
                bodies = StarSystemContent.BuildCatalog(system);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                GD.PushWarning($"Builder: could not chart star system {systemId}: {e.Message}");
            }
        }
        // An unknown system or a failed build is cached as an empty list, so the same id is not
        // looked up or built again.
        _starBodies = bodies;
        _starBodiesSystemId = systemId;
        return bodies;
    }

    private string StarTargetDisplayName(BuilderHandoff.StarTeleportRequest target)
    {
        var system = GalacticCatalog.Default.TryById(target.SystemId);
        var destination = target.Destination;
        var body = StarTargetBodies(target.SystemId).FirstOrDefault(b => b.Id == destination.BodyId);
        // Unknown systems or bodies fall back to their raw ids.
        string bodyName = Loc.F("{0} · {1}", Loc.T(system?.Name ?? target.SystemId), Loc.T(body?.Name ?? destination.BodyId));
        if (destination.Orbit is { } orbit)
            return Loc.F("{0} / {1:#,0.#} km orbit", bodyName, orbit.AltitudeMetres / 1000.0);
        var site = destination.StructureId == null ? null : Catalogs.Structures.TryById(destination.StructureId);
        return site == null ? bodyName : Loc.F("{0} / {1}", bodyName, Loc.T(site.Name));
    }

    private static void ClearLaunchPage(UiModal modal)
    {
        // Walks backwards because removing a child shifts the later indices down. It stops at
        // index 1, so the first child always stays.
        for (int i = modal.Content.GetChildCount() - 1; i >= 1; i--)
        {
            var child = modal.Content.GetChild(i);
            // Detaching first takes the child out of the tree at once. QueueFree only frees it at
            // the end of the frame.
            modal.Content.RemoveChild(child);
            child.QueueFree();
        }
    }

    private Control BuildOtherStarSystemsRow(UiModal modal)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddChild(UiKit.DimRule());
        var row = UiKit.LinkRow(Loc.T("Other star systems"), () =>
        {
            UiAudio.Instance?.PlayClick();
            ShowStarSearchPage(modal);
        }, _starTeleport == null ? null : GalacticCatalog.Default.TryById(_starTeleport.SystemId)?.Name);
        // The inset is only applied when the row's first child is a MarginContainer.
        if (row.GetChild(0) is MarginContainer margin)
        {
            int inset = Mathf.RoundToInt(AppTheme.S(12));
            margin.AddThemeConstantOverride("margin_left", inset);
            margin.AddThemeConstantOverride("margin_right", inset);
        }
        box.AddChild(row);
        box.AddChild(UiKit.DimRule());
        return box;
    }
}
