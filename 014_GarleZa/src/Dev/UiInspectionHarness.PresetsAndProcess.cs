using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>
/// Opt-in inspection harness; production startup must not reference this class.
/// </summary>
public partial class UiInspectionHarness : Node
{
	/// <summary>
	/// Keeps only letters and digits, lower-cased invariantly, so "Big Space Station" becomes
	/// "bigspacestation". Empty input gives an empty string.
	/// </summary>
	static string NormalizeScenarioName(string name)
	{
		var letters = new List<char>(name.Length);
		foreach (var c in name)
			if (char.IsLetterOrDigit(c)) letters.Add(char.ToLowerInvariant(c));
		return new string(letters.ToArray());
	}

	static GridBlueprint BigSpaceStationBlueprint() => BuiltInBlueprintByName("Big Space Station");

	/// <summary>
	/// The two winch examples are resolved before the catalog. Catalog names match exactly and the
	/// first match wins; a missing or undecodable preset throws.
	/// </summary>
	static GridBlueprint BuiltInBlueprintByName(string name)
	{
		if (name == "Winch Tug") return WinchExamples.Tug();
		if (name == "Pontoon Raft") return WinchExamples.Raft();
		PresetBlueprints.Preset? preset = null;
		foreach (var candidate in PresetBlueprints.Catalog)
		{
			if (candidate.Name == name) { preset = candidate; break; }
		}
		if (preset == null) throw new InvalidOperationException(name + " preset missing");
		return PresetBlueprints.TryDecode(preset) ?? throw new InvalidOperationException(name + " preset failed to decode");
	}

	static (GridBlueprint, FlightProgram) SpiderWalkerPreset()
	{
		foreach (var preset in PresetBlueprints.Catalog)
		{
			// Entries with this name but no Program are skipped, so the first one that has a
			// program is used.
			if (preset.Name != "Spider Walker" || preset.Program == null) continue;
			var blueprint = PresetBlueprints.TryDecode(preset) ?? throw new InvalidOperationException("Spider Walker preset failed to decode");
			// The program is built against the decoded blueprint it will fly.
			return (blueprint, preset.Program(blueprint));
		}
		throw new InvalidOperationException("Spider Walker preset missing");
	}

	public override void _Process(double delta)
	{
		// A failed run stays idle for every later frame.
		if (_failed) return;
		// Booting uses up a whole frame; preparation starts on the next one.
		if (_needsBoot) { _needsBoot = false; BootTargetScene(); return; }
		// Any exception ends the run through Fail instead of escaping into the engine loop.
		try { ProcessPreparation(delta); }
		catch (System.Exception e) { Fail("Inspection failed: " + e.Message); }
	}

	void ProcessPreparation(double delta)
	{
		// A negative countdown means preparation is inactive; nothing below runs.
		if (_frameCountdown < 0) return;
		// Clamped at zero so the settle test below compares against a non-negative value.
		_uiSettleRemaining = System.Math.Max(0, _uiSettleRemaining - delta);
		// Apply the body-studio follow-up (open preview + color picker) as
		// soon as the studio is built and its mirror loaded — no frame wait,
		// so the popup is visible in the very first settled capture.
		if (_shotActionApplied && !_bodyStudioFollowupApplied && _shotAction != null
			&& (_shotAction == "body-editor-color" || _shotAction == "body-editor-color-commit"
				|| _shotAction == "body-editor-water-color-commit" || _shotAction == "body-editor-cloud-color-commit"
				|| _shotAction == "body-editor-surface-explore" || _shotAction == "body-editor-earth-disc" || _shotAction.StartsWith("body-editor-limb:", StringComparison.Ordinal)
				|| _shotAction == "body-editor-earth-interior"
				|| _shotAction.StartsWith("body-editor-moon-ground", StringComparison.Ordinal)
				|| _shotAction == "body-editor-water-map"
				|| _shotAction == "body-editor-water-waves"
				|| _shotAction == "body-editor-water-liquid" || _shotAction == "body-editor-water-terrain" || _shotAction.StartsWith("body-editor-water-terrain:", StringComparison.Ordinal)
				|| _shotAction == "body-editor-water-visibility"
				|| _shotAction.StartsWith("body-editor-weather-time:", StringComparison.Ordinal)
				|| _shotAction == "structure-editor" || _shotAction == "landmark-editor"
				|| _shotAction == "studio-structure-place"
				|| _shotAction.StartsWith("system-body-jump:", StringComparison.Ordinal)
				|| _shotAction.StartsWith("system-body-look:", StringComparison.Ordinal)
				|| _shotAction.StartsWith("body-editor-tab:", StringComparison.Ordinal)
				|| _shotAction.StartsWith("body-terrain-", StringComparison.Ordinal)
				|| _shotAction.StartsWith("body-ore-regions", StringComparison.Ordinal)
				|| _shotAction.StartsWith("body-plumes", StringComparison.Ordinal)))
		{
			// The flag is set only once the studio exists and its content is ready, so this is
			// retried every frame until then.
			if (FindNode<BodyStudioScene>(GetTree().Root) is { } studio && studio.Controller.ContentReady)
			{
				_bodyStudioFollowupApplied = true;
				if (_shotAction.StartsWith("body-plumes", StringComparison.Ordinal))
				{
					// Format is body-plumes[:name[:index[:preview]]]. A missing name is null and a
					// missing or bad index is 0.
					var parts = _shotAction.Split(':');
					studio.Controller.DevOpenPlumes(parts.Length > 1 ? parts[1] : null,
						parts.Length > 2 && int.TryParse(parts[2], out var k) ? k : 0, parts.Length > 3 && parts[3] == "preview");
					// These early returns skip the 40-frame floor set after the last branch, so
					// the capture waits only for the current countdown.
					return;
				}
				if (_shotAction.StartsWith("body-ore-regions", StringComparison.Ordinal))
				{
					var parts = _shotAction.Split(':');
					// Unlike plumes, a missing or bad index here is -1.
					studio.Controller.DevOpenOreRegions(parts.Length > 1 ? parts[1] : null,
						parts.Length > 2 && int.TryParse(parts[2], out var k) ? k : -1);
					return;
				}
				// Must be tested before the generic "body-terrain-" branch, whose prefix also
				// matches caves.
				if (_shotAction.StartsWith("body-terrain-caves", StringComparison.Ordinal))
				{
					var parts = _shotAction.Split(':');
					studio.Controller.DevOpenCaves(parts.Length > 1 && int.TryParse(parts[1], out var k) ? k : -1);
					return;
				}
				if (_shotAction.StartsWith("body-terrain-", StringComparison.Ordinal))
				{
					var parts = _shotAction.Split(':');
					// Only "body-terrain-overlay" opens with false; layers, spot and any other
					// suffix pass true.
					studio.Controller.DevOpenTerrainLayers(parts[0] != "body-terrain-overlay");
					if (parts.Length > 1 && parts[0] == "body-terrain-layers" && parts[1].Length > 0) studio.Controller.DevApplyTerrainPreset(parts[1]);
					if (parts.Length > 2 && int.TryParse(parts[2], out var view)) studio.Controller.DevSetTerrainGraphView(view);
					if (parts[0] == "body-terrain-spot") studio.Controller.DevTapTerrainProfile(parts.Length > 1 && TryParseNumber(parts[1], out var spotX) ? spotX : .5);
					// Deferred to the end of the frame, after the preset, graph view and tap calls
					// above have run.
					Callable.From(new System.Action(studio.Controller.DevScrollToTerrainProfile)).CallDeferred();
					return;
				}
				if (_shotAction.StartsWith("body-editor-tab:", StringComparison.Ordinal))
				{
					// Format is body-editor-tab:a|b|section|cloudSource|sample, where sample is
					// "cloudmap", any other sample name, or water=color[=sea] with sea defaulting
					// to 0.15. The first two fields are not read here.
					var opts = _shotAction["body-editor-tab:".Length..].Split('|');
					if (opts.Length > 3 && int.TryParse(opts[3], out var source)) studio.Controller.DevSetCloudSource(source);
					if (opts.Length > 4 && opts[4].StartsWith("water=", StringComparison.Ordinal))
					{
						studio.Controller.DevImportSampleGround();
						var pair = opts[4].Split('=');
						studio.Controller.DevSetWaterColor(pair[1], pair.Length > 2 && TryParseNumber(pair[2], out var sea) ? sea : 0.15);
					}
					else if (opts.Length > 4) studio.Controller.DevImportSample(opts[4] == "cloudmap");
					if (opts.Length > 2 && opts[2].Length > 0)
					{
						var section = opts[2];
						// Timer keeps running while the tree is paused; the validity check covers
						// a studio freed within the 0.4 s.
						GetTree().CreateTimer(.4, true, false, false).Timeout += () => { if (GodotObject.IsInstanceValid(studio)) studio.Controller.DevScrollToSection(section); };
					}
					return;
				}
				else if (_shotAction == "body-editor-water-color-commit") studio.Controller.DevPickColorPreset(5, "Violet");
				else if (_shotAction == "body-editor-cloud-color-commit") studio.Controller.DevPickColorPreset(1, "Violet");
				else if (_shotAction == "body-editor-surface-explore") studio.Controller.DevExplorePreview();
				else if (_shotAction == "body-editor-earth-disc" || _shotAction.StartsWith("body-editor-limb:", StringComparison.Ordinal))
				{ studio.Controller.DevFramePreviewDisc(); GD.Print("[ui-inspection] body studio state: " + studio.Controller.DevWaterMapState()); }
				else if (_shotAction == "body-editor-earth-interior") studio.Controller.DevZoomPreviewInterior();
				else if (_shotAction.StartsWith("body-editor-moon-ground", StringComparison.Ordinal))
				{ var parts = _shotAction.Split(':'); var zoom = parts.Length > 1 && TryParseNumber(parts[1], out var z) ? z : 1; var size = parts.Length > 2 && TryParseNumber(parts[2], out var s) ? s : 120; var sun = parts.Length > 5 && TryParseNumber(parts[5], out var a) ? a * Math.PI / 180 : double.NaN; studio.Controller.DevZoomPreviewGround(zoom, size, sun); if (parts.Length > 3 && int.TryParse(parts[3], out var steps) && steps != 0) studio.Controller.DevWheelZoomPreview(steps, new Vector2(300, 400)); if (parts.Length > 4 && TryParseNumber(parts[4], out var drag) && drag != 0) studio.Controller.DevPanPreviewEveryFrame(new Vector2((float)drag, 0)); GD.Print("[ui-inspection] body studio state: " + studio.Controller.DevWaterMapState()); }
				else if (_shotAction == "body-editor-water-map") studio.Controller.DevShowWaterMapControls();
				else if (_shotAction == "body-editor-water-waves") studio.Controller.DevShowWaterWaveControls();
				else if (_shotAction == "body-editor-water-liquid") studio.Controller.DevShowWaterLiquidControls();
				else if (_shotAction == "body-editor-water-terrain" || _shotAction.StartsWith("body-editor-water-terrain:", StringComparison.Ordinal)) studio.Controller.DevShowWaterTerrainControls();
				else if (_shotAction == "body-editor-water-visibility") studio.Controller.DevShowWaterVisibilityControls();
				else if (_shotAction.StartsWith("body-editor-weather-time:", StringComparison.Ordinal)) { var parts = _shotAction.Split(':'); if (parts.Length > 2 && TryParseNumber(parts[2], out var hour)) studio.Controller.DevSetPreviewTime(hour); }
				else if (_shotAction == "body-editor-color-commit") studio.Controller.DevPickFirstColorPreset("Violet");
				else if (_shotAction == "structure-editor") studio.Controller.DevOpenStructureEditor();
				else if (_shotAction == "landmark-editor") studio.Controller.DevOpenLandmarkEditor();
				else if (_shotAction == "studio-structure-place") studio.Controller.DevOpenStructurePlacement();
				else if (_shotAction.StartsWith("system-body-jump:", StringComparison.Ordinal)) studio.Controller.DevShowJumpPicker(".");
				else if (_shotAction.StartsWith("system-body-look:", StringComparison.Ordinal))
				{
					var look = _shotAction["system-body-look:".Length..].Split('|');
					if (look.Length > 2) studio.Controller.DevApplyLook(look[2]);
				}
				else studio.Controller.DevOpenFirstColorPicker();
				// The popup builds one frame after its first layout; capture
				// after that has settled.
				_frameCountdown = System.Math.Max(_frameCountdown, 40);
			}
		}
		// Careership follow-up: after the launch has completed and real
		// career state is being shown again, exercise the assemble ->
		// return path once so its visible result is captured too.
		if (_shotActionApplied && !_careerPreviewFollowupApplied
			&& _shotAction == "career-preview-return")
		{
			if (FindNode<CareerHubScene>(GetTree().Root) is { } career)
			{
				_careerPreviewFollowupApplied = true;
				career.DevShowOpenWorld();
				_frameCountdown = System.Math.Max(_frameCountdown, 30);
			}
		}
		// Decremented after the follow-ups so a floor they just raised counts from this frame.
		if (_frameCountdown > 0) _frameCountdown--;
		// A `flight-zoom:` action keeps its settled flight zoom through the
		// countdown.
		if (_frameCountdown > 0 && _shotActionApplied
			&& _shotAction != null && _shotAction.Contains("flight-zoom:"))
			ReapplyFlightZoom();
		// `star-look:<elev>,<az>,<bodyDx>,<bodyDy>` re-aims the sky
		// every held frame (elevation/azimuth and ground shift), so a
		// screenshot of the spun globe is stable.
		if (_frameCountdown > 0 && _shotActionApplied && _shotAction != null)
		{
			// star-look may follow other parts; its arguments run only to the next '+'.
			var star = _shotAction.IndexOf("star-look:", StringComparison.Ordinal);
			if (star >= 0) ApplyStarLook(_shotAction[star..].Split('+')[0]);
		}
		// ~1 m/frame drill travel repeats a multi-metre excavation step every
		// frame of its hold; re-assert the settled zoom so the mould image is
		// the stamp shape at inspection scale, not whatever the last frame did.
		if (_frameCountdown > 0 && _shotActionApplied && _shotAction != null
			&& _shotAction.StartsWith("drill-dig:", StringComparison.Ordinal))
		{
			// Zoom is the third field and is applied only when it parses as a positive number.
			var args = _shotAction["drill-dig:".Length..].Split(',');
			if (args.Length >= 3 && double.TryParse(args[2], System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out var z) && z > 0)
				FindFlightScene()?.Controller.DevSetEffectiveZoom(z);
		}
		// Both the frame countdown and the time-based settle must be spent before anything further
		// happens.
		if (_frameCountdown > 0 || _uiSettleRemaining > 0) return;
		if (_hudOff && !_hudOffApplied)
		{
			if (FindFlightScene() is { } fs)
			{
				_hudOffApplied = true;
				// Real screenshot mode: hide every piece of flight chrome, the
				// virtual gamepad and any touch overlay before the capture.
				fs.Controller.DevSetHudVisible(false);
				// The HUD hide is deferred; capture once it has run, not on a
				// fixed guess.
				_frameCountdown = 2;
				return;
			}
			// Retries one frame at a time; the 300th attempt without a FlightScene fails the run.
			if (++_hudOffAttempts < 300) { _frameCountdown = 1; return; }
			Fail("No FlightScene for no_hud"); return;
		}
		// For map captures the action is applied and the map prepared on the same frame; the usual
		// hold logic below is skipped.
		if (_mapBodies != null)
		{
			if (!_shotActionApplied && _shotAction != null)
			{
				_shotActionApplied = true;
				// A false result has already gone through Fail.
				if (!ApplyShotAction()) return;
			}
			PrepareMapBody();
			return;
		}
		if (!_shotActionApplied && _shotAction != null)
		{
			_shotActionApplied = true;
			if (!ApplyShotAction()) return;
			// Without the HUD there is no in-battery map button, so enter the
			// dedicated map over the hidden scene in screenshot mode.
			if (_hudOff && FindMapView() is { Visible: true })
				FindFlightScene()?.Controller.EnterScreenshotMode();
			// A main-menu button animates toward its target for 0.14 s; let
			// the animation finish and the hover drain before the capture.
			if ((_shotAction.StartsWith("main-", StringComparison.Ordinal)
				|| _shotAction.StartsWith("menu-", StringComparison.Ordinal))
				|| GetTree().CurrentScene is BuilderScene)
				// A `hold:` action plays a synthetic drag or press-hold over
				// several frames; the click is verified once it has played
				// out, so the settle must not end the action early.
				if (!_shotAction.Contains("hold:", StringComparison.Ordinal))
					_uiSettleRemaining = 0.35;
			// A paused multiplayer scene concedes the server's pause request
			// after its grace interval and resumes; let the whole arc settle.
			if (_shotAction.StartsWith("flight-pause-mp", StringComparison.Ordinal)) _uiSettleRemaining = 2.35;
			else if (_shotAction.StartsWith("flight-mp-", StringComparison.Ordinal)) _uiSettleRemaining = 2.85;
			var powered = _shotAction.Contains("rcs-burn:") || _shotAction.Contains("thrust-burn")
				|| _shotAction.Contains("plume-burn") || _shotAction.Contains("pin:")
				|| _shotAction.Contains("stage-fire:") || _shotAction.Contains("rock-throw")
				|| _shotAction.Contains("station-cmd:") || _shotAction.Contains("deploy-all");
			var repeatsSimulation = _shotAction.Contains("builder-duplicate-repeat:");
			var playsJourney = _shotAction.Contains("career-builder-launch-flight") || _shotAction.Contains("career-preview-return");
			var settlesWorldJourney = _shotAction.Contains("career-first-eva-target");
			// Priority order is repeat 2400, then powered 300, journey 180, world settle 90, and
			// 24 otherwise. The prefix checks below overwrite this.
			_frameCountdown = repeatsSimulation ? 2400 : powered ? 300 : playsJourney ? 180 : settlesWorldJourney ? 90 : 24;
			// The dev mode plays the Moon journey at real tempo (several real
			// seconds of burn, not a few hundred frames).
			if (_shotAction.StartsWith("plume-burn"))
			{
				_frameCountdown = 600;
				var plume = _shotAction.IndexOf(':');
				// The third comma field of plume-burn:a,b,frames replaces the 600 default, with at
				// least 1 frame.
				if (plume >= 0) { var p = _shotAction[(plume + 1)..].Split(','); if (p.Length > 2 && int.TryParse(p[2], out var f)) _frameCountdown = System.Math.Max(1, f); }
			}
			if (_shotAction.StartsWith("deploy-all:")
				&& int.TryParse(_shotAction["deploy-all:".Length..].Split(':')[0], out var held))
				_frameCountdown = System.Math.Max(1, held);
			// A hold: anywhere in the combined action overrides the counts above, with at least 1
			// frame. parachutes, chute-hold, longpress, bomb-tap and drill-dig checked later still
			// win over it.
			var hold = _shotAction.IndexOf("hold:", StringComparison.Ordinal);
			if (hold >= 0 && int.TryParse(_shotAction[(hold + "hold:".Length)..].Split('+')[0], out var frames))
				_frameCountdown = System.Math.Max(1, frames);
			if (_shotAction.StartsWith("parachutes:")) _frameCountdown = 150;
			// Held descent: 240 frames (4 s) clears the ~2.5 s deploy delay so
			// a multi-riser chute is captured at full inflation and drift.
			if (_shotAction.StartsWith("chute-hold:"))
			{
				_frameCountdown = 240;
				var chuteHold = _shotAction["chute-hold:".Length..].Split(',');
				// The fifth comma field overrides the 240-frame default.
				if (chuteHold.Length >= 5 && int.TryParse(chuteHold[4], out var chuteFrames)) _frameCountdown = System.Math.Max(1, chuteFrames);
			}
			if (_shotAction.StartsWith("builder-longpress:")) _frameCountdown = 50;
			// Bomb-crater capture: the slice only detonates after the 2.4 s
			// arming interval, so the frame budget must outlive it on the
			// dev loop's fixed physics rate.
			if (_shotAction.StartsWith("bomb-tap:"))
			{
				_frameCountdown = 480;
				var bombArgs = _shotAction["bomb-tap:".Length..].Split(',');
				// The second comma field overrides 480.
				if (bombArgs.Length >= 2 && int.TryParse(bombArgs[1], out var af)) _frameCountdown = System.Math.Max(1, af);
			}
			if (_shotAction.StartsWith("drill-dig:"))
			{
				_frameCountdown = 600;
				var digArgs = _shotAction["drill-dig:".Length..].Split(',');
				// The second comma field sets the hold. The third is the zoom reapplied every held
				// frame.
				if (digArgs.Length >= 2 && int.TryParse(digArgs[1], out var into)) _frameCountdown = System.Math.Max(1, into);
			}
			return;
		}
		// A pending tooltip delays readiness by a frame each time.
		if (PendingTooltip()) return;
		// A held burn is captured while its plume is present, not as the
		// post-burn image; spool behavior is asserted in kinematic tests.
		if (_shotAction != null && (_shotAction.StartsWith("rcs-burn:") || _shotAction == "thrust-burn"))
			FindFlightScene()?.Controller.DevPrintKinematics("end");
		MarkReady();
	}

	void PrepareMapBody()
	{
		// The second call, after MapBodySettleFrames have run down, is what marks the capture
		// ready.
		if (_mapOpened) { MarkReady(); return; }
		var mapView = FindMapView();
		if (mapView == null) { Fail("No MapView in tree."); return; }
		var bodyId = _mapBodies;
		if (mapView.Controller.World?.SolarSystem.TryById(bodyId) is not { } body)
		{
			Fail($"Map body '{bodyId}' was not found.");
			return;
		}
		// A battery-selected body must open the dedicated screen; the direct
		// projection assertions keep the capture-only in-scene overlay.
		if (FindFlightScene() is { } flight && !mapView.Visible) flight.Controller.ToggleMapMode();
		else mapView.Visible = true;
		if (_mapSurfaceMetresPerPixel is not null || _mapSurfaceAuto)
		{
			// Auto scale is the radius over 1000, clamped. For example, a radius of 200000 gives
			// 0.005, clamped to 0.05, so 20 m/px; a radius of 1000 gives 1 m/px; a radius of 100
			// gives 0.1 m/px. Max(…, 1) keeps a zero radius from dividing by zero.
			double mpp = _mapSurfaceMetresPerPixel ?? 1.0 / Math.Clamp(1000.0 / System.Math.Max(body.Radius, 1), 0.05, 10);
			mapView.Controller.DevFocusSurface(bodyId, _mapSurfaceAngle, mpp, _mapSurfaceAltitude);
		}
		else mapView.Controller.DevFocusBody(bodyId, 0.12, _mapZoomOut);
		_mapOpened = true;
		// The terrain is stamped once a projection step crosses the body
		// edge; give that one synchronous stamp several frames to arrive.
		_frameCountdown = MapBodySettleFrames;
	}

	void ApplyStarLook(string action)
	{
		var v = action["star-look:".Length..].Split(',');
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		// Elevation must parse and be positive or nothing is re-aimed; azimuth and both shifts
		// default to 0.
		if (!(v.Length > 0 && double.TryParse(v[0], System.Globalization.NumberStyles.Float, inv, out var elevation)) || elevation <= 0) return;
		var azimuth = v.Length > 1 && double.TryParse(v[1], System.Globalization.NumberStyles.Float, inv, out var az) ? az : 0;
		var dx = v.Length > 2 && double.TryParse(v[2], System.Globalization.NumberStyles.Float, inv, out var a) ? a : 0;
		var dy = v.Length > 3 && double.TryParse(v[3], System.Globalization.NumberStyles.Float, inv, out var b) ? b : 0;
		FindFlightScene()?.Controller.DevStarLook(elevation, azimuth, dx, dy);
	}

	void ReapplyFlightZoom()
	{
		var action = _shotAction;
		if (action is null) return;
		var i = action.IndexOf("flight-zoom:", StringComparison.Ordinal);
		if (i < 0) return;
		// The zoom value runs to the next '+'; a non-positive or unparsable value leaves the zoom
		// alone.
		var value = action[(i + "flight-zoom:".Length)..].Split('+')[0];
		if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var zoom) || zoom <= 0) return;
		FindFlightScene()?.Controller.DevSetEffectiveZoom(zoom);
	}

	/// <summary>
	/// While an action is being applied, lookups go through RequireNode; otherwise a missing node
	/// just gives null.
	/// </summary>
	MapView? FindMapView() => _applyingAction ? RequireNode<MapView>(GetTree().Root) : FindNode<MapView>(GetTree().Root);

	FlightScene? FindFlightScene() => _applyingAction ? RequireNode<FlightScene>(GetTree().Root) : FindNode<FlightScene>(GetTree().Root);

	bool ApplyShotAction()
	{
		// Each '+'-separated part is applied with _shotAction narrowed to that part, then the full
		// string is restored in finally. That is why the per-frame follow-ups search with
		// Contains/IndexOf: "flight-zoom:2+star-look:30,0" must still match both.
		var actions = _shotAction!;
		_applyingAction = true;
		try
		{
			foreach (var action in actions.Split('+'))
			{
				_shotAction = action;
				// builder- parts need a BuilderScene in the tree before they run.
				if (action.StartsWith("builder-", StringComparison.Ordinal))
					RequireNode<BuilderScene>(GetTree().Root);
				ApplySingleShotAction();
				// Stops at the first part that fails; later parts are never applied.
				if (_failed) return false;
			}
			return true;
		}
		catch (System.Exception e)
		{
			// catch runs before finally, so the message names the single part that threw, not the
			// whole combined action.
			Fail($"Action '{_shotAction}' failed: {e.Message}");
			return false;
		}
		finally
		{
			_shotAction = actions;
			_applyingAction = false;
		}
	}

}
