using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.UI;

// The root flight-scene controller for FlightScene.tscn.

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
	/// <summary>
	/// Expected simulation rate for the current frame: simulated seconds per wall second when
	/// sim-bound, 0 when the world didn't advance (paused, tree-paused, networked, unfocused).
	/// </summary>
	double StallExpectedRate()
	{
		// Any of these gates means the world did not advance, so 0 tells the stall check to expect
		// no simulated progress.
		if (_world == null || _session == null || _session.IsNetworked ||
			!_appFocused || _stallSkipFrame || _devHoldSimulation ||
			_launchHoldCurtain != null || !_host.IsInsideTree() || _host.GetTree().Paused)
		{
			return 0;
		}
		// The load governor's allowed rate caps the world's time scale.
		return Math.Min(_world.TimeScale,
			_session.LoadGovernor?.AllowedRate ?? double.PositiveInfinity);
	}

	/// <summary>Focus/mode/vsync/vessel detail appended to a hitch report's frame log.</summary>
	string StallContext()
	{
		CultureInfo inv = CultureInfo.InvariantCulture;
		// Invariant culture keeps numbers in the hitch log formatted the same on every locale.
		var context = new System.Text.StringBuilder()
			.Append(inv, $"app focused={_appFocused} ")
			.Append(inv, $"mode={_host.GetWindow().Mode} fps={Godot.Engine.GetFramesPerSecond():0} ")
			.Append(inv, $"maxFps={Godot.Engine.MaxFps} vsync={DisplayServer.WindowGetVsyncMode()} ")
			.Append(inv, $"map={_mapView?.Visible}");
		if (_sim != null)
		{
			context.Append(
				inv, $"\nwarp commanded {_sim.TimeWarp.CommandedRate:0.##}x ")
				.Append(inv, $"effective {_sim.TimeWarp.EffectiveRate:0.##}x");
		}
		if (_world != null)
		{
			int debris = 0;
			for (int i = 0; i < _world.Vessels.Count; i++)
			{
				if (_world.Vessels[i].Kind == VesselKind.Debris) debris++;
			}
			context.Append(
				inv, $" world time {_world.SimTime:0.0} s, vessels {_world.Vessels.Count} ")
				.Append(inv, $"({debris} debris)");
		}
		Vessel active = _activeVessel;
		if (active != null)
		{
			// Altitude is the distance from the body centre minus the body radius.
			double altitude = active.State.Position.Length - active.PrimaryBody.Radius;
			context.Append(
				inv, $"\nactive {active.Id} kind={active.Kind} ")
				.Append(inv, $"parts={active.Blueprint?.Parts.Count ?? 0} rails={active.Rails != null} ")
				.Append(inv, $"body={active.PrimaryBody.Id} altitude={altitude:0} m ")
				.Append(inv, $"speed={active.State.Velocity.Length:0.0} m/s");
		}
		return context.ToString();
	}

	/// <summary>
	/// Wall frame time in simulation-neutral seconds. Godot's default process delta includes
	/// Engine.TimeScale, so the fallback divides it back out.
	/// </summary>
	double ReadUnscaledProcessDelta(double fallbackDelta)
	{
		ulong now = Godot.Time.GetTicksUsec();
		// Before the first tick, or when the clock has not moved forward, the engine delta is used
		// instead. Dividing out TimeScale gives, for example, 0.032 s at scale 2 becoming 0.016 s.
		// The 1e-6 floor keeps a zero scale from dividing by zero.
		if (_lastProcessTicksUsec == 0 || now <= _lastProcessTicksUsec)
		{
			_lastProcessTicksUsec = now;
			double fallbackScale = Math.Max(1e-6, Godot.Engine.TimeScale);
			return Math.Max(0, fallbackDelta / fallbackScale);
		}
		// Ticks are microseconds, so 16_667 µs becomes 0.016667 s.
		double delta = (now - _lastProcessTicksUsec) / 1_000_000.0;
		_lastProcessTicksUsec = now;
		if (double.IsFinite(delta) && delta >= 0) return delta;
		double scale = Math.Max(1e-6, Godot.Engine.TimeScale);
		return Math.Max(0, fallbackDelta / scale);
	}

	// ───────────────────────────────────────── input ─────────────────────────────────────────
	public void UnhandledInput(InputEvent @event)
	{
		// Non-interactive perf runs ignore all input.
		if (PerfProbe.NonInteractive) return;
		// While ANY modal is up the world is frozen: its gestures are
		// dropped, not applied to the scene behind the dialog.
		if (_host.GetTree().Paused || _pauseMenuVisible || _launchHoldCurtain != null) return;
		// A scrolling list/scroller under the pointer owns the wheel and drag:
		// the world underneath must not also zoom or pan.
		if (UiScrollInput.BlocksWorldScroll(
			_host.GetViewport(), @event, null))
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		// The EVA workspace gets world input first, except while a draft is pending.
		if (_evaWorkspace != null && !_evaDraftWaiting && _evaWorkspace.HandleWorldInput(@event))
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		if (@event.IsActionPressed(ActScreenshotMode))
		{
			// Behind a modal or a focused text field, the hotkey stays unhandled so the focused
			// control still receives the key.
			if (UiModal.IsBlockingInput || TextInputHasKeyboardFocus()) return;
			_host.GetViewport().SetInputAsHandled();
			SetScreenshotMode(!_screenshotModeActive);
			return;
		}
		if (@event.IsActionPressed(ActFreeCamera))
		{
			if (UiModal.IsBlockingInput || TextInputHasKeyboardFocus()) return;
			_host.GetViewport().SetInputAsHandled();
			// Free camera can always be left, but entering it requires the map to be hidden.
			if (_freeCam || !_mapView.Visible) ToggleFreeCamera();
			return;
		}
		if (@event.IsActionPressed(ActChatOpen) && _session.IsNetworked)
		{
			if (UiModal.IsBlockingInput || TextInputHasKeyboardFocus()) return;
			_host.GetViewport().SetInputAsHandled();
			_chatOverlay?.Open(ChatFocusRules.OpenCause.ChatKey);
			return;
		}
		// Flight top-strip control hotkeys. After modal/chat gates; before deck and emulated mouse.
		if (HandleTopStripHotkeys(@event))
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		if (HandleFlightDeckInput(@event))
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		if (@event.IsActionPressed(ActPauseToggle) || @event.IsActionPressed(ActUiCancel))
		{
			if (UiModal.IsBlockingInput || TextInputHasKeyboardFocus()) return;
			_host.GetViewport().SetInputAsHandled();
			if (InterstellarSwitchActive)
			{
				SkipInterstellarSwitch();
				return;
			}
			if (_screenshotModeActive) SetScreenshotMode(false);
			// Esc first closes an open goals overlay instead of opening the pause menu.
			FlightGoalsOverlay goalsOverlay = _goalsOverlay;
			if (goalsOverlay != null && goalsOverlay.Visible) { goalsOverlay.SetVisible(false); return; }
			UiAudio.Instance?.PlayClick();
			_guidanceOverlay?.CompleteCurrentForAction("pause");
			_pauseOverlay?.Controller.SetPaused(true);
			return;
		}
		// During an interstellar switch, every remaining input is swallowed.
		if (InterstellarSwitchActive)
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		// Synthesized touch/mouse duplicates are dropped so nothing runs twice.
		if (PointerInput.IsEmulatedMouse(@event))
		{
			_host.GetViewport().SetInputAsHandled();
			return;
		}
		if (@event is InputEventScreenTouch touch)
		{
			HandleTouch(touch);
		}
		else if (@event is InputEventScreenDrag drag)
		{
			HandleTouchDrag(drag);
		}
		else if (@event is InputEventMagnifyGesture pinch)
		{
			// A non-positive pinch factor would zero or invert the zoom, so it is ignored.
			if (!_mapView.Visible && pinch.Factor > 0)
			{
				ZoomCameraBy((float)ZoomSensitivity.Magnify(pinch.Factor),
					ZoomGesturePosition(pinch));
				_host.GetViewport().SetInputAsHandled();
			}
		}
		else if (@event is InputEventPanGesture twoFingerScroll)
		{
			if (!_mapView.Visible)
			{
				// Two-finger scroll zooms by the wheel step per unit of vertical delta.
				double factor = Math.Pow(ZoomSensitivity.WheelStep, -twoFingerScroll.Delta.Y);
				// Delta.Y of -1 gives WheelStep, the same step as a wheel-up. A factor within
				// EvaFollowToleranceMetres of 1 (Delta.Y of 0 gives exactly 1) zooms nothing and
				// leaves the event unhandled.
				if (factor > 0 && Math.Abs(factor - 1) > EvaFollowToleranceMetres)
				{
					ZoomCameraBy((float)factor, ZoomGesturePosition(twoFingerScroll));
					_host.GetViewport().SetInputAsHandled();
				}
			}
		}
		else if (@event is InputEventMouseButton button)
		{
			// Any right or middle event that does not start a drag ends one, including a press
			// over the map. The event is handled either way.
			if (button.ButtonIndex is MouseButton.Right or MouseButton.Middle)
			{
				if (button.Pressed && !_mapView.Visible && CanDragPanCamera())
				{
					_camDragIsFreeLook = true;
					_camDrag.Begin(_host.GetViewport().GetMousePosition());
				}
				else
				{
					_camDrag.End();
				}
				_host.GetViewport().SetInputAsHandled();
				return;
			}
			else if (button.ButtonIndex == MouseButton.Left &&
				_mapView.Visible && _screenshotModeActive)
			{
				if (!button.Pressed) RegisterScreenshotTap(button.Position);
				_host.GetViewport().SetInputAsHandled();
				return;
			}
			else if (button.ButtonIndex == MouseButton.Left && !_mapView.Visible)
			{
				if (button.Pressed)
				{
					_leftMouseDown = true;
					_leftMouseDragged = false;
					_leftMouseStartScreen = button.Position;
					_camDragIsFreeLook = false;
					ArmEngineHold(button.Position);
					_camDrag.Begin(_host.GetViewport().GetMousePosition());
				}
				else
				{
					_camDrag.End();
					// The _leftMouseDown guard drops a release whose press this branch never saw,
					// such as one pressed while the map was visible.
					if (_leftMouseDown)
					{
						_leftMouseDown = false;
						// The engine hold is consumed on every tracked release, so its state
						// resets whether or not a tap follows.
						bool wasHolding = ConsumeEngineHold();
						// A completed hold is fuel control, not a map/camera tap.
						if (!_leftMouseDragged && !wasHolding)
						{
							if (_screenshotModeActive) HandleScreenshotTap(button.Position);
							else HandleWorldClick(button.Position);
						}
					}
				}
				_host.GetViewport().SetInputAsHandled();
				return;
			}
			// Only presses zoom, so each wheel notch zooms once and wheel releases are ignored.
			if (!button.Pressed) return;
			// The floating-sidebar group owns its scroll, not the world: a
			// wheel over the staging panel or the scrolling fuel column never
			// reaches the camera. Presses outside the group keep zooming.
			bool isWheel = button.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown;
			if (isWheel && _stagingPanel != null && _stagingPanel.Controller.IsPointOverPanel(button.Position))
				return;
			if (isWheel
				&& _fuelHud is { Scrolls: true } scrollFuelHud
				&& scrollFuelHud.IsVisibleInTree()
				&& scrollFuelHud.GetGlobalRect().HasPoint(button.Position))
			{
				return;
			}
			if (button.ButtonIndex == MouseButton.WheelUp)
				ZoomCameraBy((float)ZoomSensitivity.WheelStep, button.Position);
			else if (button.ButtonIndex == MouseButton.WheelDown)
				ZoomCameraBy((float)(1/ZoomSensitivity.WheelStep), button.Position);
		}
		else if (@event is InputEventMouseMotion)
		{
			if (_mapView.Visible) return;
		}
	}

	// ───────────────────────────────────────── lifecycle ─────────────────────────────────────────
	public void Notification(int what)
	{
		long notification = (long)what;
		if (notification == Node.NotificationApplicationFocusIn)
		{
			// Returning from another app: the frame clocks span the whole background
			// stretch, so the next process frame is dropped.
			_dropNextProcessFrame = true;
			_appFocused = true;
			// The unfocused-then-refocused gap is not a loop stall.
			_stallSkipFrame = true;
		}
		else if (notification == Node.NotificationApplicationFocusOut)
		{
			_appFocused = false;
		}
		// Unhook the frame pass on exit or deletion.
		if ((notification == Node.NotificationPredelete || notification == Node.NotificationExitTree)
			&& _viewTransformHooked)
		{
			_viewTransformHooked = false;
			RenderingServer.FramePreDraw -= ApplyViewTransform;
		}
		// The viewport outlives this controller, so a leaked resize subscription would call
		// back into a freed controller.
		if (notification == Node.NotificationPredelete || notification == Node.NotificationExitTree)
		{
			if (_spriteResizeViewport != null)
			{
				// The viewport may already be freed. The field is cleared either way, so the
				// second teardown notification does nothing.
				if (GodotObject.IsInstanceValid(_spriteResizeViewport))
					_spriteResizeViewport.SizeChanged -= WakeRailsSpritesForResizedView;
				_spriteResizeViewport = null;
			}
		}
		// No autosave is forced while shutdown is already under way.
		if (notification == Node.NotificationApplicationFocusOut && !_shutdownRequested)
		{
			_dropNextProcessFrame = true;
			// On mobile, losing focus is the last reliable save chance.
			if (OS.HasFeature("mobile")) Autosave(synchronous: true);
		}
		// Deletion: release session hooks, the launch curtain, run-wide clock state and audio.
		if (notification == Node.NotificationPredelete)
		{
			GameSession session = _session;
			if (session != null)
			{
				// A session hook is cleared only while it still points at this controller's
				// method, so a hook installed by a newer controller is left alone.
				if (session.DiagnosticsScene == (Func<string>)DescribeSceneForDiagnostics)
				{
					session.DiagnosticsScene = null;
				}
				if (session.BugReportFlight == (Func<string>)DescribeFlightForBugReport)
				{
					session.BugReportFlight = null;
				}
				if (session.ClockShifted == (Action<double>)OnWorldClockShifted)
				{
					session.ClockShifted = null;
				}
			}
			if (_launchHoldCurtain != null && GodotObject.IsInstanceValid(_launchHoldCurtain))
			{
				_launchHoldCurtain.QueueFree();
			}
			_launchHoldCurtain = null;
			_stallLog.StopProfile();
			// VisualClock is static: reset it to the identity clock.
			VisualClock.TimeScale = 1.0;
			VisualClock.WarpRate = 1.0;
			VisualClock.BeamSeconds = double.NaN;
			EngineAudio.Instance?.Silence();
			RcsAudio.Instance?.Silence();
			DrillAudio.Instance?.Silence();
			ActuatorAudio.Instance?.Silence();
			WheelAudio.Instance?.Silence();
			PropellerAudio.Instance?.Silence();
			ReentryAudio.Instance?.Silence();
			ColdWindAudio.Instance?.Silence();
			SurfaceAmbienceAudio.Instance?.Silence();
			WorldSoundAudio.Instance?.Silence();
			UiAudio.Instance?.StopWorldSounds();
			WorldAudioBus.ResetView();
			// Static providers and diagnostics sources must not pin or read a freed
			// world/simulator, nor carry one save's state into the next.
			PlanetVisual.CollectedRockCellsProvider = null;
			DiagnosticsCollector.World = null;
			DiagnosticsCollector.Simulator = null;
			LagSnapshotService.Hooks = null;
		}
	}

	/// <summary>Summed thrust of the vessel's firing engines, excluding RCS and medium-bound engines.</summary>
	private static double RocketEngineShakeThrustNewtons(Vessel vessel)
	{
		var blueprint = vessel.Blueprint;
		if (blueprint == null) return 0;

		VesselState state = vessel.State;
		// Zero throttle with no lit solids returns 0 without walking the parts.
		if (VesselFuel.MasterThrottle(state) <= 0 && state.LitSolidIds.Count == 0)
			return 0;

		double altitude = vessel.PrimaryBody.AtmosphereAltitudeAt(state.Position);
		// A body with no atmosphere yields a pressure ratio of 0, which gives vacuum thrust
		// scaling.
		double atmosphericPressure = vessel.PrimaryBody.Atmosphere?
			.PressureRatioAtAltitude(altitude) ?? 0;
		var runtime = VesselBlueprintRuntimeInfo.Of(blueprint);
		double total = 0;
		for (int i = 0; i < runtime.PropulsionParts.Count; i++)
		{
			VesselBlueprintRuntimeInfo.EngineThrustUnit unit = runtime.PropulsionParts[i];
			EngineSpec engine = unit.Def.Engine;
			if (engine == null || engine.FuelType == FuelType.ElectricCharge ||
				engine.NeedsMedium) continue;
			total += unit.ThrustPerThrottle
				* unit.Def.AtmosphericThrustScale(atmosphericPressure)
				* VesselFuel.EngineFiringLevel(
					vessel, unit.Part.InstanceId, unit.Def, requirePower: true);
		}
		return total;
	}

	void AddPresenceOverlay(Node hud)
	{
		// The presence overlay is built at most once per controller.
		if (_presenceOverlay != null) return;
		var presenceOverlay = new MultiplayerPresenceOverlay
		{
			World = _world,
			Camera = _camera,
			WorldRoot = _worldRoot,
			Stack = _alertStack,
			WorldOriginGetter = () => _worldOrigin,
			IsMapVisible = () => _mapView.Visible,
			HasMyCrewAboard = _session.RidesAboard,
			IsClearingAfterSync = _session.ClearingAfterSync,
			PilotName = _session.PilotOf,
			// An owner spectating another player's craft.
			SpectatingName = () => SpectatingPlayerName(out _spectatingCraft),
			SpectatingCraft = () => _spectatingCraft,
			StopSpectating = StopSpectating,
			IsProtected = () => _session.IsProtected(_activeVessel),
			DisableProtection = () => _session.DisableProtection(_activeVessel),
		};
		hud.AddChild(presenceOverlay);
		_presenceOverlay = presenceOverlay;
	}

	/// <summary>
	/// RF_DEEP_SPACE_PROBE: a scripted two-vessel precision check. Logs per-phase step and drawn
	/// gap errors, and drives the scripted burn/RCS phases. Gated on the environment variable.
	/// </summary>
	void ApplyDeepSpaceProbe()
	{
		if (!_deepSpaceProbeChecked)
		{
			_deepSpaceProbeChecked = true;
			// The probe decides once per scene whether to run. It needs two vessels because it
			// pairs the first two.
			_deepSpaceProbeOn = OS.GetEnvironment("RF_DEEP_SPACE_PROBE") == "1" && _world.Vessels.Count >= 2;
			_deepSpaceProbeStart = _world.SimTime;
			if (_deepSpaceProbeOn)
			{
				GD.Print($"[deep-space] start r={_activeVessel.State.Position.Length:E6} m " +
					$"ulp={Math.BitIncrement(_activeVessel.State.Position.Length) - _activeVessel.State.Position.Length} m");
			}
		}
		if (!_deepSpaceProbeOn) return;
		// The partner is whichever of the first two vessels is not the active one.
		Vessel other = ReferenceEquals(_world.Vessels[0], _activeVessel) ? _world.Vessels[1] : _world.Vessels[0];
		double t = _world.SimTime - _deepSpaceProbeStart;
		Vec2D preciseGap = other.State.PrecisePosition - _activeVessel.State.PrecisePosition;
		Vec2D relativeVelocity = other.State.Velocity - _activeVessel.State.Velocity;
		// The same pair through plain double positions.
		Vec2D plainGap = other.State.Position - _activeVessel.State.Position;
		if (_deepSpaceProbeHasLast)
		{
			double dt = _world.SimTime - _deepSpaceProbeLastTime;
			// Frames where sim time did not advance are skipped, so no zero-dt residual is
			// computed.
			if (dt > 0)
			{
				Vec2D measured = preciseGap - _deepSpaceProbeLastGap;
				// Summing the two endpoint velocities and scaling by half of dt gives the
				// trapezoid step. Relative speeds of 2 and 4 m/s over dt = 0.5 s expect a 1.5 m
				// gap change.
				Vec2D expected = relativeVelocity + _deepSpaceProbeLastRelative;
				// Trapezoid residual: the gap change against the endpoint-averaged relative velocity.
				double error = (measured - expected * (0.5 * dt)).Length;
				_deepSpaceProbeFrames++;
				_deepSpaceProbeTravel += measured.Length;
				// 1e-3 m is the 1 mm per-step residual above which a frame counts as rough.
				if (error > 1e-3) _deepSpaceProbeRough++;
				_deepSpaceProbeWorst = Math.Max(_deepSpaceProbeWorst, error);
				// The plain-double gap is checked against the same expected step as the precise
				// gap, so the two rough counts are directly comparable.
				double plainError = (plainGap - _deepSpaceProbeLastPlainGap - expected * (0.5 * dt)).Length;
				if (plainError > 1e-3) _deepSpaceProbePlainRough++;
				_deepSpaceProbePlainWorst = Math.Max(_deepSpaceProbePlainWorst, plainError);
			}
		}
		// Drawn error: the sprites' drawn gap against the measured gap.
		if (_railsSprites.TryGetValue(other.Id, out RocketSprite sprite)
			&& _railsSprites.TryGetValue(_activeVessel.Id, out RocketSprite activeSprite))
		{
			Godot.Vector2 drawnGap = sprite.Position - activeSprite.Position;
			_deepSpaceProbeDrawnWorst = Math.Max(_deepSpaceProbeDrawnWorst,
				(new Vec2D(drawnGap.X - preciseGap.X, drawnGap.Y - preciseGap.Y)).Length);
		}
		_deepSpaceProbeHasLast = true;
		_deepSpaceProbeLastGap = preciseGap;
		_deepSpaceProbeLastPlainGap = plainGap;
		_deepSpaceProbeLastRelative = relativeVelocity;
		_deepSpaceProbeLastTime = _world.SimTime;
		// Each phase threshold is an offset from the probe start. At most one phase advances per
		// frame.
		if (_deepSpaceProbePhase < DeepSpaceProbePhases.Length
			&& t >= DeepSpaceProbePhases[_deepSpaceProbePhase].Item2)
		{
			GD.Print($"[deep-space] phase={DeepSpaceProbePhases[_deepSpaceProbePhase].Item1} " +
				$"frames={_deepSpaceProbeFrames} roughFrames={_deepSpaceProbeRough} " +
				$"worstStepError={_deepSpaceProbeWorst:F6} m drawnGapError={_deepSpaceProbeDrawnWorst:F6} m " +
				$"gapTravel={_deepSpaceProbeTravel:F3} m " +
				$"plainDoubleRoughFrames={_deepSpaceProbePlainRough} plainDoubleWorstStep={_deepSpaceProbePlainWorst:F3} m " +
				$"gap=({preciseGap.X:F4},{preciseGap.Y:F4}) relV=({relativeVelocity.X:F4},{relativeVelocity.Y:F4}) " +
				$"path={_sim.DebugPath(_activeVessel)}");
			_deepSpaceProbePhase++;
			// Step statistics are per phase, so they reset after each phase line is printed.
			_deepSpaceProbeFrames = _deepSpaceProbeRough = 0;
			_deepSpaceProbeWorst = _deepSpaceProbeTravel = _deepSpaceProbeDrawnWorst = 0;
			_deepSpaceProbePlainRough = 0;
			_deepSpaceProbePlainWorst = 0;
			if (_deepSpaceProbePhase == DeepSpaceProbePhases.Length)
			{
				GD.Print("[deep-space] done");
				_deepSpaceProbeOn = false; // keep flying freely after the scripted checks
				// Opt-in quit once the scripted checks are done.
				if (OS.GetEnvironment("RF_DEEP_SPACE_PROBE_QUIT") == "1")
					Callable.From(RequestApplicationQuit).CallDeferred();
				// The scripted inputs below are not touched once the checks finish.
				return;
			}
		}
		string scripted = _deepSpaceProbePhase < DeepSpaceProbePhases.Length
			? DeepSpaceProbePhases[_deepSpaceProbePhase].Item1
			: "";
		VesselState vesselState = _activeVessel.State;
		// Outside the burn and rcs phases, the engine and RCS are switched off.
		if (scripted == "burn")
		{
			// EngineToggle and RcsToggle flip the current state, so they are set only when the
			// state differs from the target.
			if (!vesselState.EngineOn) _sim.Input.EngineToggle = true;
			_sim.Input.ThrottleAbsolute = 0.05;
		}
		else if (vesselState.EngineOn) _sim.Input.EngineToggle = true;
		if (scripted == "rcs")
		{
			if (!vesselState.RcsEnabled) _sim.Input.RcsToggle = true;
			_sim.Input.RcsTranslateY = 1;
		}
		else if (vesselState.RcsEnabled) _sim.Input.RcsToggle = true;
	}

	// ───────────────────────────────────────── dev seams ─────────────────────────────────────────

	/// <summary>Open the multiplayer chat overlay from the menu path.</summary>
	public void DevOpenChat()
	{
		_pauseOverlay?.Controller.SetPaused(false);
		_chatOverlay?.Open(ChatFocusRules.OpenCause.ChatButton);
	}

	/// <summary>In a networked session, build the presence overlay on the HUD.</summary>
	public void DevEnsurePresenceOverlay()
	{
		if (!_session.IsNetworked) return;
		// The presence overlay goes on the HUD root when present, otherwise on the HUD layer.
		Node hud = _hudRoot ?? (Node)_hudLayer;
		if (hud != null) AddPresenceOverlay(hud);
	}

	/// <summary>Dev harness: dismiss the pause menu.</summary>
	public void DevClosePause()
	{
		_pauseOverlay?.Controller.SetPaused(false);
	}

	/// <summary>The active session, for dev seams on durable campaign data.</summary>
	public GameSession DevSession => _session;

	/// <summary>Open a known vessel's action menu at the screen centre.</summary>
	public void DevOpenVesselCard(Vessel vessel)
	{
		_pauseOverlay?.Controller.SetPaused(false);
		OpenFlightVesselActionMenu(vessel, _host.GetViewport().GetVisibleRect().Size * 0.5f);
	}

	/// <summary>Start watching <paramref name="vessel"/>.</summary>
	public bool DevWatchCraft(Vessel vessel)
	{
		_pauseOverlay?.Controller.SetPaused(false);
		return WatchCraft(vessel);
	}

	/// <summary>One-shot dev helper: seed a career with research, a landed moon and the first
	/// completed missions with their unlocks.</summary>
	public void DevSeedCareerDemo()
	{
		ProgressionState progression = _world.Progression;
		// Story saves are left untouched.
		if (progression.IsStory) return;
		progression.Mode = GameMode.Story;
		progression.CareerVersion = 2;
		progression.AwardResearch(560);
		progression.LandedBodyIds.Add("moon");

		// Existing mission states are copied and kept. Only the three seeded ids are overwritten.
		var completed = new Dictionary<string, MissionState>(_world.MissionStates);
		foreach (string id in new[] { "make_it_yours", "two_stage_flight", "clean_break" })
		{
			completed[id] = new MissionState
			{
				MissionId = id,
				Status = MissionStatus.Completed,
				CompletedAtSimTime = 10
			};
			// Missions missing from the catalogue, or without a reward, unlock nothing.
			MissionDef mission = CareerCatalog.Stock.Missions.TryById(id);
			if (mission?.Reward != null)
				progression.UnlockedPartIds.UnionWith(
					CareerCatalog.Stock.Progression.ExpandUnlockPartIds(mission.Reward.UnlockPartIds));
		}
		_world.MissionStates = completed;
		progression.AcceptedMissionId = "sideways_is_up";
	}

	/// <summary>Dev capture hook: open the goals overlay, optionally on the discoveries section.</summary>
	public void DevOpenGoalsOverlay(bool discoveries)
	{
		if (discoveries) _goalsOverlay.DevShowEarthDiscoveries();
		else _goalsOverlay.SetVisible(true);
	}

	/// <summary>Dev capture hook: force the mission-completed card.</summary>
	public void DevShowCareerMissionResult(string missionId = "make_it_yours")
	{
		_world.Progression.Mode = GameMode.Story;
		if (_guidanceOverlay != null)
			_guidanceOverlay.Visible = false;
		if (_missionCard == null) return;
		MissionDef mission = CareerCatalog.Stock.Missions.TryById(missionId);
		if (mission == null) return;
		_missionCard.Enqueue(new MissionCompletedEvent
		{
			MissionId = mission.Id,
			Title = mission.Title,
			ResearchAwarded = mission.Reward?.ResearchXp ?? 0
		});
	}

	/// <summary>Dev capture hook: enter map flight mode without a keyboard event.</summary>
	public void ShowMapModeForDev()
	{
		// When the map is hidden, the toggle does the full switch. Otherwise the map-mode state is
		// reapplied directly.
		if (!_mapView.Visible)
		{
			ToggleMapMode();
			return;
		}
		_mapView.Controller.UpdateMouseFilter();
		_worldRoot.Visible = false;
		_controls.Controller.MapVisible = true;
		WorldAudioBus.SetMuffled(true);
		SurfaceAmbienceAudio.Instance?.SetMapMuted(true);
		SyncMapToolsUi();
	}

	/// <summary>Dev capture hook: open the star index with a query.</summary>
	public void DevOpenStarIndex(string query) => OpenStarIndex(query);

	/// <summary>Open the star index in find mode for <paramref name="query"/>.</summary>
	public void DevOpenStarIndexFind(SystemQuery query)
	{
		Callable.From(() => OpenStarIndex("", query)).CallDeferred();
	}

	/// <summary>Dev/test action seam: resolve a designation and request the normal focus path.
	/// Returns true when the request succeeded.</summary>
	public bool DevGoToStarIndex(string query)
	{
		if (_world == null)
		{
			return false;
		}
		var matches = new List<GalacticIndexEntry>(8);
		_mapView.Controller.ResolveDesignation(query, matches);
		// Designation resolution comes first. The index search is only a fallback and returns at
		// most one entry.
		if (matches.Count == 0)
		{
			GalacticIndex.Search(
				query,
				filter: null,
				results: matches,
				maximum: 1,
				extra: _mapView.Controller.VisitedIndexEntries());
		}
		if (matches.Count == 0)
		{
			return false;
		}
		_mapView.Controller.FocusIndexEntry(matches[0]);
		return true;
	}

	/// <summary>Dev capture helper: open the map filter menu.</summary>
	public void DevOpenMapFilterMenu()
	{
		if (_mapFilterMenu != null && _mapFilterMenu.IsOpen) return;
		ToggleMapFilterMenu();
	}

	/// <summary>Dev capture helper: switch to N-body gravity and open the gravity menu.</summary>
	public void DevOpenMapGravityMenu()
	{
		if (_world.GravityModel != GravityModel.NBody)
		{
			_world.SetGravityModel(GravityModel.NBody);
		}
		SyncMapToolsUi();
		if (_mapGravityMenu != null && _mapGravityMenu.IsOpen) return;
		ToggleMapGravityMenu();
	}

	/// <summary>Dev capture helper: set the map's hidden categories.</summary>
	public void DevSetMapHiddenCategories(IEnumerable<string> categories)
	{
		if (_mapFilterMenu == null) return;
		_mapFilterMenu.HiddenCategories.Clear();
		foreach (string category in categories)
		{
			if (!string.IsNullOrWhiteSpace(category))
				_mapFilterMenu.HiddenCategories.Add(category.Trim());
		}
		_mapView.QueueRedraw();
	}

	/// <summary>Dev screenshot hook: open the station manager panel.</summary>
	public void DevOpenStationManager()
	{
		if (_stationManagerPanel is { Visible: true }) return;
		ToggleStationManager();
	}

	/// <summary>Dev capture hook: push one splashdown toast.</summary>
	public void DevPushSplashdownToast()
	{
		_alertStack?.Push(
			"dev-splashdown",
			"Splashdown",
			AppTheme.TextOnArtwork,
			30f,
			null);
	}
}
