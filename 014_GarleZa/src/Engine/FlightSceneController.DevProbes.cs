using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
	public void DevCabinLightsOn()
	{
		var vessel = _activeVessel;
		if (vessel?.Blueprint == null)
		{
			return;
		}
		foreach (GridPart part in vessel.Blueprint.Parts)
		{
			if (PartCatalog.Resolve(part)?.TextureLitRef != null)
			{
				vessel.State.CabinLightsOnIds.Add(part.InstanceId);
			}
		}
	}

	public Vec2D DevWorldOrigin => _worldOrigin;

	/// <summary>Opens the hold menu for the first see-through shell of the active craft and,
	/// with <paramref name="peek"/>, peeks its whole cohort on the craft's sprite.</summary>
	public void DevFairingHold(bool peek)
	{
		var blueprint = _activeVessel.Blueprint;
		if (blueprint == null)
		{
			return;
		}
		foreach (var part in blueprint.Parts)
		{
			var seeThrough = SeeThroughShellOf(part);
			if (seeThrough == null)
			{
				continue;
			}
			// The hold menu uses 70% of the viewport size. Only the first see-through shell is
			// handled, and a craft without one opens nothing.
			_holdScreen = ((CanvasItem)_host).GetViewportRect().Size * 0.7f;
			if (peek && _railsSprites.TryGetValue(_activeVessel.Id, out var sprite))
			{
				sprite.SetFairingPeek(SeeThroughCohortOf(blueprint, seeThrough), true);
			}
			OpenFairingHoldMenu(seeThrough);
			return;
		}
	}

	/// <summary>Test: set the effective zoom scalar directly.</summary>
	public void DevSetEffectiveZoom(double pxPerMetre)
	{
		CancelCameraTransition(false);
		// The zoom is kept between the framing minimum and 5000 px/m, so a request of 10000 gives
		// 5000.
		_effectiveZoom = Mathf.Clamp(pxPerMetre, MinFramingZoom, 5000.0);
		ApplyEffectiveZoom();
		ClampFreeLookOffsetToActiveVesselFrame();
	}

	/// <summary>Water-studio probe: a private, ephemeral profile containing only body edits,
	/// opened through the real catalogue/studio route.</summary>
	public string DevOpenIsolatedWaterEditor()
	{
		// Probes only run with no save, training or sponsored session, so they never touch a
		// persisted or scored flight.
		if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
		{
			throw new InvalidOperationException("Water probes require an ephemeral flight.");
		}
		var bundle = GarleZa.Mods.ModBundle.Create(new GarleZa.Mods.ModManifest
		{
			Id = "dev.water-editor", Name = "Water editor", Version = "1.0.0",
		});
		string root = System.IO.Directory.CreateTempSubdirectory("rf-water-editor-").FullName;
		var mods = new GarleZa.Mods.ModStore(root, "mods"); mods.Install(bundle);
		// The path root is redirected before the mods are applied. The temporary root is returned,
		// and nothing in this method removes it.
		AppPaths.OverrideRoot = root;
		var report = GarleZa.Mods.ModManager.ApplyAll(mods.List(), new[] { bundle.Manifest.Id });
		if (report.ParseErrors.Count > 0) throw new InvalidOperationException(string.Join("; ", report.ParseErrors));
		BodyStudioHandoff.Open(bundle.Manifest.Id, null, null);
		_host.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
		return root;
	}

	/// <summary>Shore angle of an exact wet/land sign change on the active body.</summary>
	public double DevWaterCoast(int index = 0)
	{
		var body = _activeVessel.PrimaryBody;
		if (body.Water == null) throw new InvalidOperationException("This body has no water.");
		const int Samples = 8192;
		var at = 0.0; bool wet = body.IsOceanAt(at);
		for (int i = 1; i <= Samples; i++)
		{
			double next = i * Math.PI * 2 / Samples;
			bool nextWet = body.IsOceanAt(next);
			// The index counts down only on a sign change, so index 2 returns the third coast
			// found going counterclockwise from angle 0. Asking past the last coast throws.
			if (wet != nextWet && index-- == 0)
			{
				// Forty-eight halvings of one 2π/8192 sample (about 7.7e-4 rad) shrink the bracket
				// below double precision, and `at` always stays on the same side as the last
				// sample before the change.
				for (int step = 0; step < 48; step++)
				{
					double mid = (at + next) * .5;
					if (body.IsOceanAt(mid) == wet) at = mid; else next = mid;
				}
				return (at + next) * .5;
			}
			at = next;
			wet = nextWet;
		}
		throw new ArgumentOutOfRangeException(nameof(index));
	}

	/// <summary>Diagnostic-only: hold the active craft over this body's water at an angle
	/// and altitude for a visual screenshot.</summary>
	public string DevWaterView(double angle, double altitudeMetres, double pixelsPerMetre, bool mapView = false)
	{
		if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
		{
			throw new InvalidOperationException("Water probes require an ephemeral flight.");
		}
		var body = _activeVessel.PrimaryBody;
		var water = body.Water ?? throw new InvalidOperationException("This body has no water.");
		_devHoldSimulation = true;
		// The radius is counted from sea level. A 600000 m body with 50 m sea and 10 m altitude
		// puts the craft at 600060 m.
		_activeVessel.State.Position = new Vec2D(Math.Cos(angle), Math.Sin(angle)) * (body.Radius + water.SeaLevel + altitudeMetres);
		_activeVessel.State.Velocity = Vec2D.Zero;
		_activeVessel.State.Angle = angle + Math.PI * .5;
		_activeVessel.State.AngularVelocity = 0;
		_worldOrigin = _activeVessel.State.Position;
		// The free-look offset is set after the zoom call, because that call clamps whatever
		// offset is current at that point.
		DevSetEffectiveZoom(pixelsPerMetre);
		DevSetFreeLook(0, 0);
		// Map mode is toggled only on a mismatch, because ToggleMapMode flips the current mode.
		if (_mapView.Visible != mapView)
		{
			ToggleMapMode();
		}
		DevSetHudVisible(mapView);
		// The map controller takes metres per pixel, the inverse of the zoom.
		if (mapView) _mapView.Controller.DevFocusSurface(body.Id, angle, 1 / pixelsPerMetre, altitudeMetres);
		return System.FormattableString.Invariant($"body={body.Id} picture={body.Appearance.Picture?.Texture} angle={angle:R} sea={water.SeaLevel:R} ground={body.Terrain.HeightAt(angle, 0):R} waterDistance={water.Map?.DistanceAtAngle(angle):R}");
	}

	/// <summary>Diagnostic-only: put the ephemeral active craft on this surface, moving
	/// with the body while normal ambient simulation is held.</summary>
	public void DevPinVessel(double altitudeMetres, double forwardSpeed = 0, double sideSpeed = 0)
	{
		if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
		{
			throw new InvalidOperationException("Pinning requires an ephemeral flight.");
		}
		var body = _activeVessel.PrimaryBody;
		var state = _activeVessel.State;
		double longitude = Math.Atan2(state.Position.Y, state.Position.X);
		var outward = new Vec2D(Math.Cos(longitude), Math.Sin(longitude));
		var prograde = new Vec2D(-outward.Y, outward.X);
		_devHoldSimulation = true;
		// A negative altitude does not go below the surface. It lifts the craft by its magnitude
		// from its present distance, while zero or more is measured from the local surface radius.
		state.Position = altitudeMetres < 0
			? outward * (state.Position.Length - altitudeMetres)
			: outward * (body.SurfaceRadiusAt(longitude) + altitudeMetres);
		// The forward speed acts along the outward radial and the side speed along the
		// counterclockwise tangent.
		state.Velocity = outward * forwardSpeed + prograde * sideSpeed;
		// Optional initial tilt (radians) from the environment; without it the pin stays vertical.
		double tilt = double.TryParse(System.Environment.GetEnvironmentVariable("RF_PIN_TILT"),
			System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
			out double tiltValue) ? tiltValue : 0;
		state.Angle = longitude + Math.PI * .5 + tilt;
		state.AngularVelocity = 0; state.GimbalAngle = 0;
		_worldOrigin = state.Position;
	}

	/// <summary>Diagnostic-only: set the held flight's sim time and return the wave height
	/// under the active craft.</summary>
	public double DevWaterTime(double seconds)
	{
		// Also rejects negative or non-finite times. A body without water reports a wave height of
		// 0.
		if (!_devHoldSimulation || _saveName != null || _trainingSession != null || _sponsoredSession != null || !double.IsFinite(seconds) || seconds < 0) throw new InvalidOperationException("Water time probes require a held ephemeral flight.");
		_world.SimTime = seconds;
		var body = _activeVessel.PrimaryBody;
		double longitude = Math.Atan2(_activeVessel.State.Position.Y, _activeVessel.State.Position.X);
		return body.Water?.WaveHeightAt(longitude, body.Radius + body.Water.SeaLevel, _world.EvalTime) ?? 0;
	}
	/// <summary>As <see cref="DevWaterView"/>, but sinking at the given descent rate,
	/// for the touchdown splash ring.</summary>
	public string DevWaterDrop(double angle, double altitudeMetres, double descentSpeed, double pixelsPerMetre = 8)
	{
		string state = DevWaterView(angle, altitudeMetres, pixelsPerMetre);
		// Sleep, warp suspension, persistent contact and rails are cleared so the tick loop moves
		// the craft.
		_activeVessel.Sleeping = false;
		_activeVessel.SuspendedByWarp = false;
		_activeVessel.ContactPersistent = false;
		_activeVessel.Rails = null;
		_activeVessel.State.EngineOn = false;
		_activeVessel.State.Throttle = 0;
		_activeVessel.State.LitSolidIds.Clear();
		// The velocity is set last because the view call zeroes it. A positive descent speed
		// points straight toward the body centre.
		_activeVessel.State.Velocity = -_activeVessel.State.Position.Normalized() * descentSpeed;
		return state;
	}
	/// <summary>Diagnostic-only: dig a disc into the first dry land well above sea level —
	/// or, with <paramref name="cave"/>, a little deeper under it — and view it. Drives
	/// the real `CarveDigDisc` path.</summary>
	public string DevWaterExcavation(bool cave = false, double pixelsPerMetre = 12)
	{
		if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
		{
			throw new InvalidOperationException("Water probes require an ephemeral flight.");
		}
		var body = _activeVessel.PrimaryBody;
		var water = body.Water ?? throw new InvalidOperationException("This body has no water.");
		const double radius = 12;
		const int arc = 24;
		for (int i = 0; i < 8192; i++)
		{
			double angle = -Math.PI * .5 + i * Math.PI * 2 / 8192;
			double ground = body.Terrain.HeightAt(angle, 0);
			// Land less than 80 m above sea level is skipped, and the scan starts at -π/2 rather
			// than 0.
			if (ground - water.SeaLevel < 80) continue;
			double radial = body.Radius + ground - (cave ? GuidanceMarkerMinVesselApparentPx : 6);
			double carved = body.CarveDigDisc(angle, radial, radius, arc);
			// A disc that removed nothing means this spot gives no clearance, so the scan moves to
			// the next angle.
			if (carved <= 0) continue;
			// The view altitude is measured from sea level, so this puts the camera 8 m above the
			// dug ground. For example, with ground at 130 and sea at 20 it passes 118.
			string state = DevWaterView(angle, ground - water.SeaLevel + 8, pixelsPerMetre);
			if (cave) DevSetFreeLook(0, CoastPrefetchMarginMetres);
			return state + System.FormattableString.Invariant(
				$" carved={carved:R} cave={cave} terrainVersion={body.TerrainVersion}");
		}
		throw new InvalidOperationException("No dry land has sufficient excavation clearance.");
	}

	/// <summary>Advance this focused screenshot simulation at 120 Hz ticks.
	/// This never advances a sponsored/save/training route, and returns diagnostic state.</summary>
	public string DevWaterStep(double seconds)
	{
		ValidateWaterProbeStep(seconds);
		_sim.TimeWarp.ResetToRealTime();
		// Rounds up to whole ticks, so 0.01 s runs 2 ticks (1/60 s) and zero runs none. The warp
		// reset first makes every tick a plain 1/120 s step.
		int ticks = (int)Math.Ceiling(seconds * 120);
		for (int i = 0; i < ticks; i++) _sim.Tick(1.0 / 120, double.PositiveInfinity);
		return WaterProbeState();
	}

	/// <summary>Advance only this active focused craft's isolated background atmospheric
	/// fixture. No normal body physics, route object, save, training, or network state is
	/// advanced; the background service alone settles bounded entry and background heat.</summary>
	public string DevWaterBackgroundStep(double seconds)
	{
		ValidateWaterProbeStep(seconds);
		double target = _world.SimTime + seconds;
		var result = BackgroundAtmosphericEntryResolver.Advance(
			_world, _world.ActiveVessel, _world.SimTime, target);
		// The clock moves only to the point the resolver processed, which can fall short of the
		// target when the work budget runs out.
		_world.SimTime = result.ProcessedThroughSimTime;
		return WaterProbeState() + System.FormattableString.Invariant(
			$" handled={result.Handled} processedThrough={result.ProcessedThroughSimTime:R} exhausted={result.WorkBudgetExhausted}");
	}

	private void ValidateWaterProbeStep(double seconds)
	{
		if (!_devHoldSimulation || _saveName != null || _trainingSession != null || _sponsoredSession != null)
			throw new InvalidOperationException("Water probes require a held ephemeral flight.");
		// The step length must lie in the range from 0 to the first-sync timeout.
		if (!double.IsFinite(seconds) || seconds < 0 || seconds > SyncFirstTimeoutSeconds)
			throw new ArgumentOutOfRangeException(nameof(seconds));
	}

	private string WaterProbeState()
	{
		var vessel = _world.ActiveVessel; var body = vessel.PrimaryBody;
		var displacement = WaterDisplacement.Measure(vessel, _world.EvalTime);
		double altitude = vessel.State.Position.Length - body.Radius - body.Water.SeaLevel;
		double coldest = double.PositiveInfinity, hottest = double.NegativeInfinity;
		// A craft with no parts reports coldest as +∞ and hottest as -∞.
		foreach (var part in vessel.Blueprint?.Parts ?? Array.Empty<GridPart>())
		{
			double temperature = ThermalSource.TempOf(vessel, part.InstanceId);
			coldest = Math.Min(coldest, temperature);
			hottest = Math.Max(hottest, temperature);
		}
		return System.FormattableString.Invariant(
			$"altitude={altitude:R} speed={vessel.State.Velocity.Length:R} spin={vessel.State.AngularVelocity:R} area={displacement.Area:R} displacedMass={displacement.DisplacedMass:R} mass={vessel.Mass:R} sleeping={vessel.Sleeping} kind={vessel.Kind} coldestK={coldest:F1} hottestK={hottest:F1} liquidK={body.Water.TemperatureK:F0}");
	}

	public string DevWaterProbeState() => WaterProbeState();

	/// <summary>Diagnostic-only: put every part of the active focused craft at one temperature.</summary>
	public string DevHeatActiveVessel(double kelvin)
	{
		if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
			throw new InvalidOperationException("Heat probes require an ephemeral flight.");
		foreach (var part in _activeVessel.Blueprint?.Parts ?? Array.Empty<GridPart>())
			_activeVessel.State.PartTemperatureK[part.InstanceId] = kelvin;
		_activeVessel.State.ThermalSettledFluxWPerM2 = double.NaN;
		return WaterProbeState();
	}

	public Vec2D DevActiveVesselPosition => _activeVessel.State.Position;

	public void DevSetFreeLook(double dxMetres, double dyMetres)
	{
		_freeLookOffset = new Vector2((float)dxMetres, (float)dyMetres);
		_devFreeLookUnclamped = true;
	}

	public void DevGroundLook(double alongMeters, double upMeters)
	{
		var body = _activeVessel.PrimaryBody;
		var position = _activeVessel.State.Position;
		// The metres along the ground are turned into angle using the base radius. For example,
		// 1000 m on a 100000 m body adds 0.01 rad.
		double longitude = Math.Atan2(position.Y, position.X) + alongMeters / body.Radius;
		var target = new Vec2D(Math.Cos(longitude), Math.Sin(longitude)) * (body.SurfaceRadiusAt(longitude) + upMeters);
		DevSetFreeLook(target.X - position.X, target.Y - position.Y);
	}

	/// <summary>Center a star in view at a fraction of the screen's shorter side: the vessel's
	/// own body if it shines, otherwise its brightest luminous child. `orbitRadii` above one
	/// moves the vessel to a circular orbit of that many star radii and turns off heat damage
	/// and part destruction.</summary>
	public void DevStarLook(double diameterFraction, double offsetX, double offsetY, double orbitRadii = 0)
	{
		var current = _activeVessel.PrimaryBody;
		var star = current;
		// Written as !(x > 0) so a NaN luminosity also counts as not shining. Only direct children
		// of the current body are searched, and without a luminous child the current body is
		// framed anyway.
		if (!(star.Luminosity > 0))
		{
			foreach (var body in _world.SolarSystem.Bodies)
			{
				if (body.Luminosity <= 0 || body.Parent != current) continue;
				if (!(star.Luminosity > 0) || body.Luminosity > star.Luminosity) star = body;
			}
		}
		if (orbitRadii > 1 && star.Luminosity > 0)
		{
			double t = _world.EvalTime;
			var sunPos = Vec2D.Zero; var sunVel = Vec2D.Zero;
			var relPos = _activeVessel.State.Position;
			if (star != current)
			{
				sunPos = star.PositionAtTime(t, _world.BodyMotion) - current.PositionAtTime(t, _world.BodyMotion);
				// The star's velocity comes from a one-second finite difference of positions
				// relative to the current body.
				sunVel = (star.PositionAtTime(t + 1, _world.BodyMotion) - current.PositionAtTime(t + 1, _world.BodyMotion) - sunPos) / 1.0;
				relPos -= sunPos;
			}
			// A craft exactly at the star's centre falls back to the +X direction, which avoids a
			// division by zero.
			var dir = relPos.Length > 0 ? relPos / relPos.Length : new Vec2D(1, 0);
			double r = star.Radius * orbitRadii;
			// Circular orbit speed sqrt(μ/r) around the chosen star, added to the star's own
			// velocity relative to the current body.
			double v = Math.Sqrt(_world.EffectiveMu(star) / r);
			_activeVessel.State.Position = sunPos + dir * r;
			_activeVessel.State.Velocity = sunVel + new Vec2D(-dir.Y, dir.X) * v;
			_activeVessel.Rails = null;
			_world.NoHeatDamage = true;
			_world.IndestructibleParts = true;
		}
		var viewport = ((CanvasItem)_host).GetViewportRect().Size;
		double atScreen = Math.Min(viewport.X, viewport.Y);
		// The zoom passes through the framing clamp, so a large star may not reach the requested
		// fraction. For example, 0.5 × 1080 px over a 7e8 m radius asks for about 3.9e-7 px/m.
		DevSetEffectiveZoom(diameterFraction * atScreen / (2 * star.Radius));
		// The screen offset is turned into a world-space shift through the inverse canvas transform.
		var target = BodyScenePosition(star);
		var off = new Vector2((float)(offsetX * atScreen), (float)(offsetY * atScreen));
		if (off.LengthSquared() > 0)
		{
			var inv = ((CanvasItem)_worldRoot).GetGlobalTransformWithCanvas().AffineInverse();
			var dir = inv.BasisXform(off).Normalized();
			target -= dir * (float)(off.Length() / _effectiveZoom);
		}
		DevSetFreeLook(target.X, target.Y);
	}

	/// <summary>Debug toggle: draw each body's collider.</summary>
	public void DevSetDebugColliders(bool on) { _world.DebugColliders = on; }
	/// <summary>Put the vessel on a visual moon descent for screenshots: engine off,
	/// off rails, no navigation target.</summary>
	public void DevStageMoonDescentForShot()
	{
		var moon = _world.SolarSystem.ById("moon");
		// The craft is placed 1200 m above the moon's highest contact radius, plus half its
		// height, directly on the -Y side.
		double altitude = moon.MaxContactRadius + 1200 + _activeVessel.Height * .5;
		_activeVessel.PrimaryBody = moon;
		_activeVessel.State.Position = new Vec2D(0, -altitude);
		_activeVessel.State.Velocity = new Vec2D(.7, 18.3);
		_activeVessel.State.Angle = 0; _activeVessel.State.AngularVelocity = 0;
		_activeVessel.State.Throttle = 0; _activeVessel.State.EngineOn = false;
		_activeVessel.State.LitSolidIds.Clear();
		_activeVessel.Rails = null; _activeVessel.Sleeping = false;
		_world.NavTargetBodyId = null; _world.NavTargetVesselId = null;
		_worldOrigin = _activeVessel.State.Position;
		DevSetEffectiveZoom(3);
	}
	/// <summary>Visual-only moon ascent: the descent setup, climbing instead.</summary>
	public void DevStageMoonAscentForShot()
	{
		DevStageMoonDescentForShot();
		// This reuses the whole descent setup and replaces only the velocity.
		_activeVessel.State.Velocity = new Vec2D(4, -250);
	}
	public void DevOpenPause(bool flightLog, bool loadPicker = false, bool diagnostics = false, bool misc = false, bool screenshotInfo = false, bool settings = false, bool cheats = false)
	{
		_pauseOverlay.Controller.SetPaused(true);
		if (misc) _pauseOverlay.Controller.DevOpenMisc();
		if (settings) _pauseOverlay.Controller.DevOpenSettings();
		if (cheats) _pauseOverlay.Controller.DevExpandCheats();
		if (flightLog) _pauseOverlay.Controller.DevOpenFlightLog();
		if (diagnostics) _pauseOverlay.Controller.DevOpenDiagnostics();
		if (screenshotInfo) _pauseOverlay.Controller.DevOpenScreenshotModeInfo();
		if (loadPicker)
		{
			// The real load picker needs a save name and a launch design.
			if (_saveName == null) _saveName = "screenshot";
			_launchBlueprint ??= _activeVessel.Blueprint;
			_pauseOverlay.Controller.DevOpenLoadPicker();
		}
	}

	/// <summary>A second rocket launched around the same body, then deleted locally. Returns
	/// null when the flight fell back onto the first craft, otherwise what went wrong.</summary>
	public string? DevDeleteFlownOntoFallback()
	{
		if (_session.IsNetworked || _activeVessel.Blueprint is not { } blueprint)
		{
			return "needs a singleplayer craft with a design";
		}
		var first = _activeVessel.Id;
		try
		{
			_session.LaunchNewRocket(
				blueprint.With(name: "Second rocket"),
				_activeVessel.PrimaryBody.Id, spawn: new OrbitSpawn(300_000, 0.3));
		}
		catch (InvalidOperationException ex)
		{
			return ex.Message;
		}
		if (_world.ActiveVesselId == first)
		{
			return "the second launch did not take the flight";
		}
		// Selection is synced so the deletion and the final check act on the newly launched craft,
		// and then on whatever replaced it.
		SyncActiveVesselSelection();
		if (!_session.DeleteVesselLocally(_world.ActiveVessel))
		{
			return "the deletion was refused";
		}
		SyncActiveVesselSelection();
		return _world.ActiveVesselId == first
			? null : "the flight did not fall back onto the first craft";
	}

	public void DevOpenRecovery() => _pauseOverlay.Controller.DevOpenRecovery();

	public PauseOverlayController DevOpenVessels()
	{
		_pauseOverlay.Controller.SetPaused(true);
		_pauseOverlay.Controller.DevOpenSection("vessels");
		return _pauseOverlay.Controller;
	}

	public void DevOpenTeleport()
	{
		_pauseOverlay.Controller.SetPaused(true);
		_pauseOverlay.Controller.DevOpenTeleport();
	}

	public void DevOpenTeleportOtherSystem(string query, string? target = null)
	{
		_pauseOverlay.Controller.SetPaused(true);
		_pauseOverlay.Controller.DevOpenTeleportOtherSystem(query, target);
	}

	/// <summary>Open the pause menu, let it paint for two frames, then leave to the
	/// career hub through the ordinary route.</summary>
	public async void DevReturnToCareerHubAfterPaintedPause()
	{
		DevOpenPause(false);
		// Two post-draw signals make sure the pause page has been painted before the scene
		// changes.
		await _host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		await _host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		ReturnToCareerHub();
	}

	public void DevOpenVessels(string initialSearch = "")
	{
		_pauseOverlay.Controller.SetPaused(true);
		_pauseOverlay.Controller.DevOpenVessels(initialSearch);
	}

	/// <summary>Test seam: the same tank selection a tap on a Part-status micro-row makes.</summary>
	public void DevSelectFuelTank(string partInstanceId) => HandleFuelTankTap(partInstanceId);

	/// <summary>Dev skip: drive a yaw oscillation at full throttle after a straight climb.</summary>
	public void DevWiggle(double period, double climbSeconds, double spin = 0)
	{
		_devWiggleSpin = spin; _devWigglePeriod = period; _devWiggleClimb = climbSeconds; _devWiggleClock = _world.SimTime;
		// Full throttle with the engine on, and stage 0 activated when the craft has stages.
		DevHoldControl(0, 0, 0, 1, true);
		if (_activeVessel.Stages.Count > 0) _sim.Input.ActivateStageIndex = 0;
	}

	/// <summary>Dev: hold a control pattern starting at a future sim time (for boost manoeuvre demos).</summary>
	public void DevHoldControlAfter(double delaySeconds, double rcsX, double rcsY, double yaw, double throttle, bool engineOn)
	{
		_devHoldQueued = true;
		_devHoldStartSimTime = _world.SimTime + delaySeconds;
		_devQRcsX = rcsX; _devQRcsY = rcsY; _devQYaw = yaw; _devQThrottle = throttle; _devQEngineWanted = engineOn;
	}

	/// <summary>Dev skip: hold a control pattern for local screenshot validation.</summary>
	public void DevHoldControl(double rcsX, double rcsY, double yaw, double throttle, bool engineOn)
	{
		_devHoldActive = true;
		_devRcsX = rcsX;
		_devRcsY = rcsY;
		_devYaw = yaw;
		_devThrottle = throttle;
		_devEngineWanted = engineOn;
		// The inputs here are toggles, so they are raised only when the current state differs from
		// the wanted one.
		if (engineOn && !_activeVessel.State.EngineOn)
		{
			_sim.Input.EngineToggle = true;
		}
		if (rcsX != 0 || rcsY != 0 || yaw != 0)
		{
			if (!_activeVessel.State.RcsEnabled) _sim.Input.RcsToggle = true;
		}
		var state = _activeVessel.State;
		GD.Print($"[dev-hold] start pos=({state.Position.X:F2},{state.Position.Y:F2}) " +
			$"vel=({state.Velocity.X:F3},{state.Velocity.Y:F3}) " +
			$"angle={state.Angle:F4} omega={state.AngularVelocity:F5} " +
			$"path={_sim.DebugPath(_activeVessel)}");
	}

	public void DevPrintKinematics(string tag)
	{
		var state = _activeVessel.State;
		GD.Print($"[dev-hold] {tag} pos=({state.Position.X:F2},{state.Position.Y:F2}) " +
			$"vel=({state.Velocity.X:F3},{state.Velocity.Y:F3}) " +
			$"angle={state.Angle:F4} omega={state.AngularVelocity:F5} " +
			$"path={_sim.DebugPath(_activeVessel)}");
	}

	public void DevDetonateFirstBombAfter(double delaySeconds)
	{
		_devBombQueued = true;
		_devBombAtSimTime = _world.SimTime + delaySeconds;
	}

	public void DevStartDrillsAfter(double delaySeconds)
	{
		_devDrillQueued = true;
		_devDrillAtSimTime = _world.SimTime + delaySeconds;
	}

	private void ApplyDevHold()
	{
		// Queued actions fire on the first call whose sim time reaches the target. A negative
		// delay fires on the next call.
		if (_devHoldQueued && _world.SimTime >= _devHoldStartSimTime)
		{
			_devHoldQueued = false;
			DevHoldControl(_devQRcsX, _devQRcsY, _devQYaw, _devQThrottle, _devQEngineWanted);
		}
		if (_devBombQueued && _world.SimTime >= _devBombAtSimTime)
		{
			_devBombQueued = false;
			if (_activeVessel.Blueprint is { } dtb)
			{
				foreach (var dp in dtb.Parts)
				{
					if (PartCatalog.Resolve(dp)?.Category != PartCategory.Bomb) continue;
					GD.Print($"[dev-bomb] detonate {dp.InstanceId} " +
						$"sleeping={_activeVessel.Sleeping}");
					// Only the first part of this category is detonated.
					DetonateBomb(_activeVessel, dp.InstanceId, _activeVessel.Id);
					GD.Print($"[dev-bomb] after vessels={_world.Vessels.Count}");
					break;
				}
			}
		}
		if (_devDrillQueued && _world.SimTime >= _devDrillAtSimTime)
		{
			_devDrillQueued = false;
			if (_activeVessel.Blueprint is { } dtb)
			{
				foreach (var dp in dtb.Parts)
				{
					if (PartCatalog.Resolve(dp)?.Drill == null) continue;
					GD.Print($"[dev-drill] enable {dp.InstanceId}");
					_activeVessel.State.ActiveDrillIds.Add(dp.InstanceId);
				}
				// Live starts wake a sleeping or suspended craft; the screenshot path
				// must do the same or the harness tests a rock nothing touches.
				SleepResolver.WakeFromContact(_activeVessel);
			}
		}
		if (!_devHoldActive)
		{
			return;
		}
		if (_devWigglePeriod > 0)
		{
			double elapsed = _world.SimTime - _devWiggleClock;
			// The yaw is 0 during the climb and then alternates every period, starting at -1. With
			// period 2 and climb 5, elapsed 6 gives -1 and elapsed 7.5 gives +1.
			_devYaw = elapsed < _devWiggleClimb ? 0
				: (((int)((elapsed - _devWiggleClimb) / _devWigglePeriod)) & 1) == 0 ? -1d : 1d;
			// A positive spin overwrites the angular velocity directly while yawing, instead of
			// relying on thrusters.
			if (_devWiggleSpin > 0 && _devYaw != 0)
				_activeVessel.State.AngularVelocity = _devYaw * _devWiggleSpin;
		}
		// Zero values are never written, so a zero axis leaves other input sources in control of
		// it.
		if (_devRcsX != 0)
		{
			_sim.Input.RcsTranslateX = _devRcsX;
		}
		if (_devRcsY != 0)
		{
			_sim.Input.RcsTranslateY = _devRcsY;
		}
		if (_devYaw != 0)
		{
			_sim.Input.RcsYaw = _devYaw;
			_sim.Input.Rotation = _devYaw;
		}
		if (_devEngineWanted)
		{
			// The engine toggle is sent only when the craft has engines and they are off, since a
			// toggle flips the state. The throttle is still written on every call.
			if (!_activeVessel.State.EngineOn && _activeVessel.Blueprint is { } dhb
				&& VesselBlueprintRuntimeInfo.Of(dhb).HasEngines)
				_sim.Input.EngineToggle = true;
			_sim.Input.ThrottleAbsolute = _devThrottle;
		}
	}

	/// <summary>Open the HUD vessel-appearance dialog directly.</summary>
	public void DevOpenVesselAppearance()
	{
		if (_session.IsRemotelyControlled(_activeVessel)) return;
		OpenFlightVesselAppearanceDialog(_activeVessel);
	}

	public void DevOpenSasMenu()
	{
		if (AppTheme.IsMobile && _headingCompass != null)
		{
			ToggleTouchSasModeMenu(_headingCompass);
			return;
		}
		_controls.Controller.DevOpenSasModeMenu();
	}

	public void DevOpenManeuverInfo()
	{
		if (_world == null || _hudLayer == null) return;
		OpenManeuverHelp(_hudLayer);
	}

	public void DevRequestSasMode(SasHoldMode mode)
	{
		if (_sim == null)
		{
			return;
		}
		_sasAim.Request(mode);
	}
}
