/*
 * Runs one frame of the flight screen. It notes the first frame after a load, then drops frames
 * that stalled. Held keys and touch axes become the simulator's input record. One session tick
 * follows, and the visuals, structures, camera, autosave and audio are then brought in line with
 * the world that tick produced. The order matters: input is written to `_sim.Input` before the
 * tick, and everything after the tick reads the state it left. Once the frame is begun, a
 * try/finally closes the view transform, the stall log and the probe frame on every exit,
 * including early returns and exceptions.
 */
using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// Owns the flight screen: the per-frame control loop, simulation tick, camera and audio updates.
/// </summary>
internal sealed partial class FlightSceneController
{
    /// <summary>
    /// `delta` is not used directly; `ReadUnscaledProcessDelta` turns it into the wall-clock frame
    /// length. Every `return` inside the try block still runs the finally block at the end.
    /// </summary>
    public void Process(double delta)
    {
        // The footing query fills these through `out` parameters only for astronauts; for other
        // vessel kinds they keep their defaults.
        Vec2D footingNormal = default, footingTangent = default;
        Vessel? footingSupport = null;

        // Raises the plant request with the decal id resolved from the HUD's remembered choice. It
        // runs directly or is handed to `OfferPermanentEditSyncFirst` as the action to perform.
        void Plant()
        {
            _sim.Input.PlantFlagRequested = true;
            _sim.Input.PlantFlagDecalId = FlagPlanting.PlantableId(_world, _session,
                GarleZa.UI.AstronautHud.RememberedFlagDecalId);
        }

        // Runs once per controller because the flag is set first. It runs before the shutdown
        // check, so a closing game still closes its load bookkeeping.
        if (!_loadFirstFrameMarked)
        {
            _loadFirstFrameMarked = true;
            JitWarmup.LoadFinished();
            PerfProbe.LoadMark("first frame");
            TelemetryClient.Instance?.EndFlightLoad();
            // Render one frame before closing the heat-check window so its
            // first-render hitches count as load cost, not in-flight stalls.
            PerfProbe.LoadMarkNextRender();
        }
        if (_shutdownRequested)         // game closing: no more world ticks
        {
            return;
        }

        // The unscaled length drives the probe and the stall log. The length the simulation sees
        // is derived from it further down.
        double unscaledDelta = ReadUnscaledProcessDelta(delta);
        PerfProbe.BeginFrame(unscaledDelta);
        // A `using var` lives until the method ends, so this measurement also covers the finally
        // block's work.
        using var _ = PerfProbe.Measure("FlightScene._Process");

        UpdateEngineHold();

        // Opened outside the try block. The matching `EndFrame` is in the finally block, so every
        // frame that reaches here is closed.
        _stallLog.BeginFrame(unscaledDelta, _world);
        try
        {
            // These three steps come before the dropped-frame check, so they still run on frames
            // that are thrown away.
            RunAfterSync();
            SyncEvaBuild();
            _depositPrewarm.Step(_world.SolarSystem, _activeVessel?.PrimaryBody);

        // A stall nobody can see is not paid for: the world holds its time and
        // its simulation cost, and no held key is harvested as a press.
        if (PerfProbe.SimulationStepSeconds <= 0d &&
            (_dropNextProcessFrame ||
                (unscaledDelta > 0.25 && _session?.IsNetworked != true)))
        {
            // Reached only when no fixed probe step is set and either a drop was queued or an
            // offline frame ran past 0.25 s. For example, a 0.4 s hitch in a single-player session
            // is dropped; a networked session drops only on a queued request. Presses seen this
            // frame are latched rather than lost; that latched set is cleared after the hotkey
            // checks below.
            _dropNextProcessFrame = false;
            _stallLog.MarkDropped();
            ClearTransientInput();
            LatchPressesForDroppedFrame();
            return;
        }

        // Cleared on every frame that gets past the drop check, so a queued drop affects at most
        // one frame.
        _dropNextProcessFrame = false;
        // Frames that were not dropped, such as long networked frames, are capped at
        // `MaxForegroundFrameDelta`. A fixed probe step then replaces the value entirely, cap
        // included.
        double frameDelta = Math.Min(unscaledDelta, MaxForegroundFrameDelta);
        if (PerfProbe.Enabled && PerfProbe.SimulationStepSeconds > 0d)
        {
            frameDelta = PerfProbe.SimulationStepSeconds;
        }

        // A paused tree ticks nothing. The finally block still ends the stall and probe frames.
        if (!_host.IsInsideTree() || _host.GetTree().Paused)
        {
            return;
        }

        if (_world == null || _activeVessel == null)
        {
            return;
        }

        // Diagnostic captures need the HUD out of frame.
        if (!_screenshotModeActive && PerfProbe.Hidden("hud"))
        {
            // This only ever switches screenshot mode on; nothing here turns it back off.
            SetScreenshotMode(true);
        }

        // Carried load of the chosen canvas layers (diagnostic sweeps).
        if (PerfProbe.Enabled)
        {
            ProfileCanvasLayers();
        }

        NoticeLostSession();
        // Either call can take the host off the tree. The check that follows returns before
        // anything touches the scene.
        OpenBuilderWhenNoCraft(frameDelta);
        if (!_host.IsInsideTree())
        {
            return;          // the host element left the page
        }

        // Reset only on frames that reach this point; dropped or early-returned frames leave the
        // previous value in place.
        _activeVesselChangedThisFrame = false;
        // Outside a training session, running automation hides the guidance overlay. Nothing here
        // shows it again.
        if (_trainingSession == null && ActiveAutomation != null)
        {
            if (_guidanceOverlay?.Visible == true)
            {
                _guidanceOverlay.Visible = false;
            }
        }

        UpdateScriptStatusButton();
        // Without a simulator the warp rate defaults to 1. Planned-burn slowing is turned on
        // exactly when manual navigation is not showing for this world.
        _manualNavigation.Update(_world, frameDelta, _sim?.TimeWarp.EffectiveRate ?? 1d);
        if (_sim != null)
        {
            _sim.SlowForPlannedBurns = !_manualNavigation.ShowsFor(_world);
        }
        _sasAim.Update();
        UpdateNavCancelButton();
        SyncTopStrip();
        SyncTouchDeck();
        SyncProgramGoal(frameDelta);
        UpdateStationButton();
        UpdateMapStarIndexButton();
        UpdateMapGravityButton();
        UpdateMapToolLamps();
        PollCamDrag();
        // While a toggle frame is configured, the counter advances every frame. The map toggles
        // first at that frame and then every 120 frames; for example, a setting of 300 toggles at
        // frames 300, 420 and 540. After each toggle, the next nine frames log their delta as +0
        // through +8.
        if (PerfProbe.MapToggleFrame > 0)
        {
            _perfMapToggleFrame++;
            if (_perfMapToggleLogFrames > 0)
            {
                GD.Print($"PERF maptoggle +{9 - _perfMapToggleLogFrames}: " +
                    $"{frameDelta * 1000.0:0.0} ms");
                _perfMapToggleLogFrames--;
            }
            // Re-toggle periodically: each press pays the full cold map-open
            // cost once the per-frame caps have stopped mattering.
            if (_perfMapToggleFrame >= PerfProbe.MapToggleFrame &&
                (_perfMapToggleFrame - PerfProbe.MapToggleFrame) % 120 == 0)
            {
                // The stopwatch times only the toggle call itself, not the frames that follow it.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                ToggleMapMode();
                sw.Stop();
                GD.Print($"PERF maptoggle @{_perfMapToggleFrame} " +
                    $"→ map={_mapView.Visible} " +
                    $"toggleCall={sw.Elapsed.TotalMilliseconds:0.0} ms");
                _perfMapToggleLogFrames = 9;
            }
        }
        if (PerfProbe.MapZoomSweepActive && _mapView.Visible)
        {
            // metres/px sweeping geometrically across the configured band:
            // periodic direction flips cover both crossing directions.
            int period = 240;      // frames per out+in leg pair
            // `phase` runs 0..239. `t` climbs from 0 to 1 over the first 120 frames and falls back
            // over the next 120. Scaling is geometric, so with a band of 1 to 100, phase 60 gives
            // t = 0.5 and 10.
            int half = period / 2;
            // The map sweep and the flight sweep share one counter, so switching views continues
            // from the same phase.
            int phase = _perfZoomSweepFrame++ % period;
            double t = phase < half
                ? (double)phase / half
                : (period - phase) / (double)half;
            double mpp = PerfProbe.MapZoomSweepMin *
                Math.Pow(PerfProbe.MapZoomSweepMax / PerfProbe.MapZoomSweepMin, t);
            _mapView.Controller.DevSetMetresPerPixel(1d / mpp);
        }
        else if (PerfProbe.FlightZoomSweepActive && !_mapView.Visible)
        {
            int period = 240;
            int half = period / 2;
            int phase = _perfZoomSweepFrame++ % period;
            double t = phase < half
                ? (double)phase / half
                : (period - phase) / (double)half;
            // This is the same out-and-back geometric curve as the map sweep, applied to the
            // effective flight zoom.
            double zoom = PerfProbe.FlightZoomSweepMin *
                Math.Pow(PerfProbe.FlightZoomSweepMax / PerfProbe.FlightZoomSweepMin, t);
            DevSetEffectiveZoom(zoom);
        }

        if (PoseDebugEnabled)
        {
            // The altitude is measured against the primary body's surface at the vessel's
            // position, not its mean radius.
            VesselState pose = _activeVessel.State;
            double poseAlt = _activeVessel.PrimaryBody.SurfaceAltitudeAt(pose.Position);
            GD.Print($"[POSE] alt={poseAlt:0.000} ang={pose.Angle:0.0000} " +
                $"angVel={pose.AngularVelocity:0.0000} " +
                $"vel={pose.Velocity.Length:0.000}");
        }

        // Automation owns the command lines: keep hand input and scripted nav from fighting.
        bool locksFlightControl = ActiveAutomation?.LocksPlayerControl == true;
        // Settled here, before input is read. It is settled again after the tick, because the
        // snapshot can change who holds control.
        SyncFlightControlAvailability(locksFlightControl);

        // Modal states absorb the same keyboard actions as explicit text entry.
        bool inputSuppressed = PerfProbe.NonInteractive || TextInputHasKeyboardFocus() || _pauseMenuVisible ||
            _launchHoldCurtain != null || InterstellarSwitchActive;
        // Keyboard zoom is skipped while any modal state or a non-interactive probe run holds the
        // keys.
        if (!inputSuppressed)
        {
            PollKeyboardZoom(frameDelta);
        }
        bool evaActive = _evaWorkspace != null;
        // This equals `evaActive`. It later blocks the RCS toggle so that key stays free for EVA
        // placing.
        bool placingKeysTaken = evaActive;
        GameKeyMap.SetEvaPlacingKeysTaken(Bootstrap.Instance?.Settings, placingKeysTaken, _evaWorkspace != null);

        // This EVA build toggle requires an active workspace. The one in the vessel hotkeys
        // requires no workspace, so at most one fires per frame.
        if (evaActive && !inputSuppressed && !UiModal.IsBlockingInput && HotkeyJustPressed(ActEvaBuild))
        {
            ToggleEvaBuild();
        }

        // Collects rotate or yaw requests from keys, touch axes and hinge buttons, then is clamped
        // to -1..1.
        double engineAxis = 0d;
        bool rcsEnabled = _activeVessel.State.RcsEnabled;
        // Only astronauts query footing. Any other vessel kind counts as `None`, so `onFoot` is
        // false.
        var rcsFooting = _activeVessel.Kind == VesselKind.Astronaut
            ? AstronautLocomotionResolver.FootingOf(_world, _activeVessel,
                out footingNormal, out footingTangent, out footingSupport)
            : AstronautFooting.None;
        bool onFoot = rcsFooting != AstronautFooting.None;
        // The locked or suppressed path writes no new axes. It clears transient input, the jump
        // buffer and both throttle holds so nothing held fires once control returns.
        if (locksFlightControl || inputSuppressed)
        {
            // While the command console (or pause menu) owns the keyboard, physical controls must not
            // fire behind it.
            ClearTransientInput();
            _controls?.Controller.JumpBuffer.Clear();
            _fullThrottleHeld = false;
            _cutoffHeld = false;
        }
        else
        {
            // With RCS off, the rotate keys steer only off the ground. Left and right drive the
            // wheels and, for an astronaut on foot or climbing, also walk sideways. Vertical
            // travel is only for astronauts.
            if (!rcsEnabled)
            {
                if (!onFoot)
                {
                    if (Godot.Input.IsActionPressed(ActRotateLeft, false))
                    {
                        engineAxis -= 1;
                        GarleZa.Core.Missions.GuidanceActions.Record(_guidanceActions, "rotate_left");
                    }
                    if (Godot.Input.IsActionPressed(ActRotateRight, false))
                    {
                        engineAxis += 1;
                        GarleZa.Core.Missions.GuidanceActions.Record(_guidanceActions, "rotate_right");
                    }
                }
                // Holding both keys gives 0. For example, right held plus a touch wheel axis of 1
                // sums to 2 and is clamped to 1.
                double wheelDrive = (Godot.Input.IsActionPressed(ActRcsRight, false) ? 1 : 0d) -
                                    (Godot.Input.IsActionPressed(ActRcsLeft, false) ? 1 : 0d);
                wheelDrive = Math.Clamp(wheelDrive + _controls.Controller.WheelDriveButtonAxis(), -1d, 1d);
                _sim.Input.WheelDrive = wheelDrive;
                _sim.Input.RcsYaw = 0d;
                bool climbing = AstronautClimbResolver.IsClimbing(_activeVessel);
                _sim.Input.RcsTranslateX = onFoot || climbing ? wheelDrive : 0d;
                _sim.Input.RcsTranslateY = _activeVessel.Kind == VesselKind.Astronaut
                    ? Math.Clamp((Godot.Input.IsActionPressed(ActRcsUp, false) ? 1 : 0d) -
                                 (Godot.Input.IsActionPressed(ActRcsDown, false) ? 1 : 0d)
                                 + _controls.Controller.ClimbButtonAxis(), -1d, 1d)
                    : 0d;
            }
            else
            {
                // On foot, yaw would spin the controlled part about its pivot - the feet - so
                // the yaw keys are ignored while standing or climbing.
                if (rcsFooting != AstronautFooting.Grounded && !AstronautClimbResolver.IsClimbing(_activeVessel))
                {
                    if (Godot.Input.IsActionPressed(ActRcsYawLeft, false))
                    {
                        engineAxis -= 1;
                    }
                    if (Godot.Input.IsActionPressed(ActRcsYawRight, false))
                    {
                        engineAxis += 1;
                    }
                }
                // Key sums can reach ±2 once the climb axis is added. The touch tuple supplies
                // yaw, lateral and vertical in that order, and each axis is clamped to -1..1
                // separately.
                double rcsX = (Godot.Input.IsActionPressed(ActRcsRight, false) ? 1 : 0d) -
                              (Godot.Input.IsActionPressed(ActRcsLeft, false) ? 1 : 0d);
                double rcsY = (Godot.Input.IsActionPressed(ActRcsUp, false) ? 1 : 0d) -
                              (Godot.Input.IsActionPressed(ActRcsDown, false) ? 1 : 0d)
                              + _controls.Controller.ClimbButtonAxis();
                var orient = _controls.Controller.RcsButtonAxes();
                engineAxis = Math.Clamp(engineAxis + orient.Item1, -1d, 1d);
                _sim.Input.RcsYaw = engineAxis;
                _sim.Input.RcsTranslateX = Math.Clamp(rcsX + orient.Item2, -1d, 1d);
                _sim.Input.RcsTranslateY = Math.Clamp(rcsY + orient.Item3, -1d, 1d);
                // With RCS on, wheels follow the lateral RCS command.
                _sim.Input.WheelDrive = _sim.Input.RcsTranslateX;
            }
            // The baseline hinge touches still turn through the same yaw command.
            engineAxis += _controls.Controller.RotationButtonAxis();
            engineAxis = Math.Clamp(engineAxis, -1d, 1d);
            _sim.Input.Rotation = engineAxis;
            _sim.Input.JointRotation = ReadJointRotationInput();
            FlashBlockedHingeTurn(_sim.Input.JointRotation, frameDelta);
            // The camera roll is wrapped to the -π..π range. It is zero when the camera ignores
            // rotation.
            _sim.Input.RcsScreenRotation = _camera.IgnoreRotation
                ? 0d
                : Angles.WrapPi(_camera.Rotation);

            if (_activeVessel.Kind == VesselKind.Astronaut)
            {
                // Buffering covers the handoff too: pressed while decelerating, the request fires on
                // the first step that is on the ground.
                if (HotkeyJustPressed(ActEvaJump))
                {
                    // The press is buffered, and `Pump` runs every frame with the frame delta. A
                    // jump pressed slightly before landing therefore still fires.
                    _controls.Controller.JumpBuffer.Press();
                }

                _controls.Controller.JumpBuffer.Pump(_world, _activeVessel, _sim.Input, frameDelta);
                // Running follows either the held key or the latched touch run state.
                ApplySuitPace(Godot.Input.IsActionPressed(ActEvaRun, false) ||
                    _controls.Controller.RunLatched);
            }
            // The vessel hotkeys below act only outside the EVA build workspace.
            if (!evaActive)
            {
                if (_activeVessel.Kind != VesselKind.Astronaut)
                {
                    // Keyboard throttle edges apply only to non-astronaut vessels.
                    ApplyKeyboardThrottleEdges(frameDelta);
                }
                if (HotkeyJustPressed(ActEngineToggle))
                {
                    PressEngineToggle();
                }
                if (HotkeyJustPressed(ActStage))
                {
                    PressStage();
                }
                if (HotkeyJustPressed(ActParachute))
                {
                    _sim.Input.AdvanceParachutes = true;
                }
                UpdateLaserHotkey(frameDelta);
                DrainPulseLaserQueue();
                // Boarding is requested only when the world offers a candidate to board.
                if (HotkeyJustPressed(ActEvaBoard) && _world.EvaBoardCandidate != null)
                {
                    _sim.Input.BoardRequested = true;
                }
                if (HotkeyJustPressed(ActEvaBuild) && _activeVessel.Kind == VesselKind.Astronaut)
                {
                    ToggleEvaBuild();
                }
                if (HotkeyJustPressed(ActEvaSidearm) && _activeVessel.Kind == VesselKind.Astronaut)
                {
                    GarleZa.UI.AstronautHud.RequestSidearmToggle(_world, _sim);
                }
                if (HotkeyJustPressed(ActEvaClip) && _activeVessel.Kind == VesselKind.Astronaut)
                {
                    GarleZa.UI.AstronautHud.RequestClipToggle(_world, _sim);
                }
                if (HotkeyJustPressed(ActEvaFire) && _activeVessel.Kind == VesselKind.Astronaut)
                {
                    // This is a counter, not a flag, so several presses are kept until the
                    // simulator consumes them.
                    _sim.Input.FireSidearmPresses++;
                }
                // Planting needs an astronaut outside interstellar space. When the offer returns
                // true, planting is left to it, since it has been handed `Plant`; only a false
                // result plants here.
                if (HotkeyJustPressed(ActEvaPlantFlag) && _activeVessel.Kind == VesselKind.Astronaut &&
                    !_world.Galaxy.IsInterstellar(_activeVessel.Id) &&
                    !OfferPermanentEditSyncFirst(Loc.T("your flag is planted"), Plant))
                {
                    Plant();
                }
            }
        }
        // The development and probe drives run after player input, so their writes win. A nonzero
        // probe wheel drive overwrites the player's value.
        ApplyDevHold();
        ApplyDeepSpaceProbe();
        ApplyPerfDrives();
        ApplyPerfScript();
        if (PerfProbe.WheelDrive != 0d)
        {
            _sim.Input.WheelDrive = PerfProbe.WheelDrive;
        }
        // Each remaining frame presses stage once.
        if (_devStagePressFrames > 0)
        {
            _devStagePressFrames--;
            PressStage();
        }
        // The first request fires on the first frame the countdown reaches zero or below. Each
        // request after that waits 40 frames; for example, three stages from a zero cooldown fire
        // now, 40 frames later and 80 frames later.
        if (_devStagesToFire > 0)
        {
            // Staged requests are spaced apart so each separator gets its own
            // blast, like human presses.
            if (--_devStageCooldownFrames <= 0)
            {
                _sim.Input.StageNextSeparator = true;
                _devStagesToFire--;
                _devStageCooldownFrames = 40;
            }
        }

        // Hotkeys must not act while the command/chat console owns the keyboard.
        bool toggleMap = false, findCraft = false;
        if (!inputSuppressed)
        {
            // Warp up is ignored while an orbit-tap descent runs. Warp down clears the whole
            // orbit-tap target before stepping down.
            if (!_sim.TimeWarp.OrbitTapDescentActive && HotkeyJustPressed(ActWarpUp))
            {
                _warpHud.StepUp();
            }
            if (HotkeyJustPressed(ActWarpDown))
            {
                _world.OrbitTapWarpTargetEvalTime = null;
                _world.OrbitTapWarpTargetPrimaryRel = null;
                _world.OrbitTapWarpTargetPrimaryId = null;
                StepWarpByPlayer(-1);
            }
            // Map toggle and find-craft are unavailable during EVA build.
            toggleMap = !evaActive && HotkeyJustPressed(ActMapToggle);
            findCraft = !evaActive && HotkeyJustPressed(ActMapFindCraft);
            if (GarleZa.UI.AppTheme.IsDesktop && !evaActive && !UiModal.IsBlockingInput &&
                HotkeyJustPressed(ActMirrorVessel))
            {
                // Mirroring the vessel is available only on desktop.
                DisqualifyMapSwitchTransition();
                MirrorActiveVessel(false);
            }
            // RCS and SAS toggles wait while automation holds control. The RCS key also waits
            // while EVA placing keys are taken.
            if (!locksFlightControl && !placingKeysTaken && HotkeyJustPressed(ActRcsToggle))
            {
                _sim.Input.RcsToggle = true;
            }
            if (!locksFlightControl && HotkeyJustPressed(ActSasToggle))
            {
                _sim.Input.SasToggle = true;
            }
        }
        // Presses latched from dropped frames are dropped here, even when input was suppressed, so
        // each one is offered to a single processed frame.
        _pressesFromDroppedFrames.Clear();

        // The pre-tick sync ignores this frame's topology events. The post-tick sync below applies
        // them.
        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        ObserveMapSwitchVesselCommand();
        // Map toggle takes precedence over find-craft. Find-craft then prefers the map view and
        // otherwise returns a free camera.
        if (toggleMap)
        {
            ToggleMapMode();
        }
        else if (findCraft && _mapView.Visible && !UiModal.IsBlockingInput)
        {
            _mapView.Controller.FindActiveCraft();
        }
        else if (findCraft && _freeCam && !UiModal.IsBlockingInput)
        {
            ReturnFromFreeCamera();
        }

        using (PerfProbe.Measure("Simulator.Tick"))
        {
            // Calibration is submitted before the tick so the tick can use it.
            SubmitSasCalibration();
            // The clock admits the most time that finishes inside its render
            // budget.
            var feedback = _session.LoadGovernor;
            if (feedback != null)
            {
                // With a fixed probe step, the budget is infinite, so the governor is never
                // limited by time during that run.
                feedback.BudgetSeconds = PerfProbe.SimulationStepSeconds > 0d
                    ? double.PositiveInfinity
                    : SimulationBudgetSeconds();
            }
            // Logs every 60th frame. "achieved" is sim seconds per wall second since the last log,
            // with the divisor floored at 1e-6; for example, 30 sim seconds over 1 wall second
            // prints 30.00.
            if (PerfProbe.Enabled && _session.LoadGovernor is { } governorProbe &&
                (++_governorProbeFrames % 60) == 0)
            {
                double simNow = _world.SimTime;
                double wallNow = Time.GetTicksUsec() / 1_000_000.0;
                GD.Print("PERF governor allowed=" + governorProbe.AllowedRate.ToString("F2")
                    + " limiting=" + governorProbe.Limiting.ToString()
                    + " costMsPerSimS=" + (governorProbe.CostPerSimSecond * 1000.0).ToString("F2")
                    + " fixedMs=" + (governorProbe.FixedSeconds * 1000.0).ToString("F2")
                    + " budgetMs=" + (governorProbe.BudgetSeconds * 1000.0).ToString("F2")
                    + " warp=" + _sim.TimeWarp.EffectiveRate.ToString("F1")
                    + " achieved=" + ((simNow - _governorProbeSim) / Math.Max(1e-6,
                        (wallNow - _governorProbeWall))).ToString("F2"));
                _governorProbeSim = simNow;
                _governorProbeWall = wallNow;
            }
            // A development hold skips the tick entirely, while the rest of the frame still runs.
            // The stall log brackets only the tick.
            if (!_devHoldSimulation)
            {
                _stallLog.BeginTick();
                // A networked session ticks by the shared frame length from the wall clock, unless
                // a fixed probe step is in use. Every other case ticks by `frameDelta`.
                _session.Tick(_session.IsNetworked &&
                    !(PerfProbe.Enabled && PerfProbe.SimulationStepSeconds > 0d)
                        ? _session.SharedFrameSeconds(Time.GetTicksUsec() / 1_000_000.0, frameDelta)
                        : frameDelta);
                _stallLog.EndTick();
            }
        }
        PrefetchCoastDetail();
        SyncConnection();
        // A new replica revision means a restored world. Splashes, plumes, bolts, rail sprites,
        // camera motion and launch damage from the old world are discarded.
        if (_replicaRevision != _session.ReplicaSceneRevision)
        {
            _replicaRevision = _session.ReplicaSceneRevision;
            _shatterEventGate.Clear();
            _waterSplashes?.Clear();
            _volumetricPlume.Clear();
            _laserBolts.Clear();
            ClearRailsSprites();
            // The restored world has its own cameraman; a finishing camera
            // glide would fly to a vessel that no longer answers its id.
            CancelCameraTransition(preserveMapSwitchTransition: false);
            DropFreeCamera();
            // A resolved failure belongs to the old lifetime.
            _failureMenu?.NotifyWorldRestored();
            _launchDamage.Clear();
        }
        // Audio pauses under the launch-hold curtain or when the warp rate counts as paused.
        WorldAudioBus.SetSimulationPaused(_launchHoldCurtain != null ||
            WorldAudioMix.IsSimulationPaused(_sim.TimeWarp.EffectiveRate));
        ResolveEngineToggleFlash();
        HandleFlightTerminationRequests();
        HandleReplicatedTerrain();
        HandleBombPresentation();
        DrainPendingBlastSounds();
        UpdateNukeScreenFx();
        // When the watched vessel has left the world, the camera falls back to
        // yourself rather than freezing on a ghost.
        EndSpectateWhenWatchedLeft();
        SyncActiveVesselSelection(useCurrentTopologyEvents: true);
        ReleaseLaunchHold();
        if (!_host.IsInsideTree())
        {
            return;          // the host element left the page
        }
        // The snapshot can retarget flight control after this frame's
        // automation/manual-input split; settle it inside this frame.
        SyncFlightControlAvailability(
            ActiveAutomation?.LocksPlayerControl == true);
        // Reframing and world audio come after the control check, so they see the settled active
        // vessel.
        ReframeSceneToActivePrimary();
        HandleWorldOneShotAudioEvents();
        ObserveLaunchDamage();
        Audio.WorldSoundAudio.Instance?.Update(_world, _activeVessel, frameDelta);

        using (PerfProbe.Measure("FlightScene.RefreshTransforms"))
        {
            // Camera origin events are settled before transitions advance. The world origin is
            // updated before splashes, explosions and rail sprites are placed.
            StabilizeCameraForVesselOriginEvents();
            AdvanceCameraTransition(frameDelta);
            AdvanceFreeCameraReturn(frameDelta);
            AdvanceInterstellarSwitch(frameDelta);
            UpdateWorldOrigin();
            FeedMissionCard();
            SpawnWaterSplashes();
            SpawnShatterExplosions();
            SyncRailsSprites(syncFlames: true, frameDelta);
            StepLaserBolts();
            // The alert stack sits under the astronaut HUD's column; re-measure
            // its layout whenever the column's height changes.
            float astronautHudColumn = AstronautHud.OccupiedHeightPx + AstronautHud.ColumnTopPx;
            // `IsEqualApprox` keeps float noise from relayouting the alert stack every frame.
            if (!Mathf.IsEqualApprox(astronautHudColumn, _lastAstronautStripPx))
            {
                _lastAstronautStripPx = astronautHudColumn;
                _alertStack.RefreshResponsiveLayout();
            }
        }

        // Interstellar flight suppresses the planet and hides the flag and rock fields. Visibility
        // is written only when it actually changes.
        bool interstellar = _world.Galaxy.IsInterstellar(_activeVessel.Id);
        _planet.Controller.Suppressed = interstellar;
        if (_flagField.Visible == interstellar)
        {
            _flagField.Visible = !interstellar;
        }
        if (_looseRockField.Visible == interstellar)
        {
            _looseRockField.Visible = !interstellar;
        }
        // The planet is repainted only when the primary body object changes.
        if (!ReferenceEquals(_planet.Controller.Body, _activeVessel.PrimaryBody))
        {
            _planet.Controller.Body = _activeVessel.PrimaryBody;
            _planet.Controller.InvalidateRepaint();
        }
        _planet.Controller.WorldOrigin = _worldOrigin;
        _planet.Controller.CameraZoom = _effectiveZoom;
        _planet.Controller.SimulationTime = _world.EvalTime;
        _planet.Controller.BodyMotion = _world.BodyMotion;
        _planet.Controller.LightSources = _world.SolarSystem.LightSources;
        if (PerfProbe.Enabled)
        {
            PerfProbe.ObserveFlightZoom(_effectiveZoom);
            PerfProbe.Count("Sim.activeSpeed", _activeVessel.State.Velocity.Length);
            PerfProbe.Count("Sim.simTime", _world.SimTime);
            PerfProbe.Count("Sim.vessels", _world.Vessels.Count);
            PerfProbe.Count("Sim.activeParts", _activeVessel.Blueprint?.Parts.Count ?? 0);
            PerfProbe.Count("Sim.activeDockBonds", _activeVessel.Blueprint?.DockBonds.Count ?? 0);
            PerfProbe.Count("Sim.diggingDrills", _activeVessel.State.DiggingDrillIds.Count);
            PerfProbe.Count("Sim.terrainVersion", _activeVessel.PrimaryBody.TerrainVersion);
            PerfProbe.Count("Sim.materialEditChunks", _activeVessel.PrimaryBody.MaterialField?.EditChunkCount ?? 0);
            PerfProbe.Count("Sim.altitudeAboveRadius",
                _activeVessel.State.Position.Length - _activeVessel.PrimaryBody.Radius);
            PerfProbe.Count("Sim.gimbalRadians", _activeVessel.State.GimbalAngle);
            PerfProbe.Count("Sim.angularSpeed", Math.Abs(_activeVessel.State.AngularVelocity));
        }
        _planet.Controller.BodyWorldPos = Vec2D.Zero;
        // A surface edit reaches this visual controller once per body version.
        int terrainVersion = _activeVessel.PrimaryBody.TerrainVersion;
        if (terrainVersion != _lastTerrainVersion)
        {
            _lastTerrainVersion = terrainVersion;
            _planet.Controller.InvalidateTerrain();
        }
        UpdateSky(false);
        SyncMoonVisuals();
        SyncNeighbourVisuals();
        SyncCameraTransitionSourceVisuals();
        _structures.WorldOrigin = _worldOrigin;
        _structures.DebugColliders = _world.DebugColliders;
        // A world swap swaps the structure catalog as a unit.
        if (!ReferenceEquals(_structures.Catalog, _world.Structures))
        {
            _structures.Catalog = _world.Structures;
            _planet.Controller.StructureCatalogOverride = _world.Structures;
            _structures.DespawnAll();
            // Still on this body: rebuild now so the new catalog shows on the same frame.
            if (!interstellar)
            {
                _structures.SyncForPrimary(_activeVessel.PrimaryBody);
            }
        }
        // In interstellar space, structures are despawned every frame. Otherwise, a camera
        // transition from a structure on this body retargets to that structure's focus, and a free
        // camera retargets to the view centre.
        if (interstellar)
        {
            _structures.DespawnAll();
        }
        else
        {
            Vec2D? retargetWorld = null;
            if (_cameraTransition.IsActive &&
                ReferenceEquals(_cameraTransitionSourceStructureBody, _activeVessel.PrimaryBody))
            {
                retargetWorld = CameraTransitionSourceStructureFocus();
            }
            else if (FreeCameraHoldsView)
            {
                retargetWorld = ViewCentreOnPrimary();
            }
            _structures.SyncForPrimary(_activeVessel.PrimaryBody);
            _structures.Light = _planet.Controller.Light;
            _structures.Tick(_activeVessel, retargetWorld);
            _flagField.WorldOrigin = _worldOrigin;
            _flagField.Sync(_activeVessel.PrimaryBody);
            _looseRockField.WorldOrigin = _worldOrigin;
            _looseRockField.Sync(_activeVessel.PrimaryBody);
        }

        SyncProspecting(interstellar);
        // A rock grabbed from the active primary repaints its surface.
        foreach (var evt in _world.SimEvents)
        {
            if (evt is RockGrabbedEvent rock && rock.BodyId == _activeVessel.PrimaryBody.Id)
            {
                _planet.Controller.InvalidateRepaint();
                break;
            }
        }
        // The camera is placed at the clamped free-look offset. Any engine shake below is then
        // added on top.
        ClampFreeLookOffsetToActiveVesselFrame();
        _camera.Position = _freeLookOffset;
        // Visual time never runs faster than real time: the scale is capped at 1. The warp rate
        // itself passes through uncapped.
        VisualClock.TimeScale = Math.Min(1d, _sim.TimeWarp.EffectiveRate);
        VisualClock.WarpRate = _sim.TimeWarp.EffectiveRate;
        // Its clock is the sim's, so a pause holds the surface pulse too.
        VisualClock.BeamSeconds = _sim.State.EvalTime;
        bool engineShakeEnabled = Bootstrap.Instance?.Settings.EngineCameraShake != false;
        // Shake time follows the host delta times the visual time scale. It runs in real time at
        // warp 1 and above, slows below 1, and stops at 0.
        double shakeDelta = _host.GetProcessDeltaTime() * VisualClock.TimeScale;
        double rawShakeForce = engineShakeEnabled ? RocketEngineShakeThrustNewtons(_activeVessel) : 0d;
        double targetAmplitude = rawShakeForce * EngineShakeMetresPerNewton;
        // Soft saturation keeps the amplitude under `MaxEngineShakeMetres`. Small forces pass
        // almost linearly, while a raw amplitude equal to the maximum gives about 0.632 of it.
        targetAmplitude = MaxEngineShakeMetres * (1d - Math.Exp(-targetAmplitude / MaxEngineShakeMetres));
        // Turning shake off resets the amplitude immediately instead of letting it fade.
        if (!engineShakeEnabled)
        {
            _engineShakeAmplitudeMetres = 0d;
        }
        else if (shakeDelta > 0d)
        {
            // Fast attack, short release tail after the thrust drops.
            double clockSeconds = targetAmplitude > _engineShakeAmplitudeMetres
                ? EngineShakeAttackSeconds
                : EngineShakeReleaseSeconds;
            // Exponential smoothing: a step equal to the time constant closes about 63 % of the
            // gap. When the target is zero, residue below 1e-5 m snaps to zero so the shake ends
            // exactly.
            double rateBlend = 1d - Math.Exp(-shakeDelta / clockSeconds);
            _engineShakeAmplitudeMetres += (targetAmplitude - _engineShakeAmplitudeMetres) * rateBlend;
            if (targetAmplitude == 0d && _engineShakeAmplitudeMetres < 0.00001d)
            {
                _engineShakeAmplitudeMetres = 0d;
            }
        }
        // The phase advances only while shake is applied. A free camera holding the view is never
        // shaken.
        if (_engineShakeAmplitudeMetres > 0d && !FreeCameraHoldsView)
        {
            // Three phase-offset sine rates summed and normalised give the
            // jitter an irregular direction.
            _engineShakePhase += shakeDelta;
            double phase = _engineShakePhase;
            // Each axis has weights summing to 1.00 (0.56 + 0.29 + 0.15 and 0.53 + 0.31 + 0.16).
            // The offset therefore stays within the amplitude on each axis.
            double shakeX =
                    Math.Sin(phase * 37d) * 0.56 +
                    Math.Sin(phase * 61.7 + 1.7) * 0.29 +
                    Math.Sin(phase * 96.3 + 4.1) * 0.15;
            double shakeY =
                    Math.Sin(phase * 43d + 2.2) * 0.53 +
                    Math.Sin(phase * 70.1 + 0.4) * 0.31 +
                    Math.Sin(phase * 88.7 + 5d) * 0.16;
            _camera.GlobalPosition += new Vector2(
                (float)(shakeX * _engineShakeAmplitudeMetres),
                (float)(shakeY * _engineShakeAmplitudeMetres));
        }
        // This is the body radius in pixels. Roll freezes at 64 px or below and thaws at 120 px or
        // above; for example, 90 px keeps whatever state the previous frame had.
        double bodyScreenRadius = _activeVessel.PrimaryBody.Radius * _effectiveZoom;
        if (interstellar)
        {
            // Interstellar flight always freezes roll and eases it toward zero. The wrap sends it
            // the short way round, and each frame closes 15 % of the remaining angle.
            _cameraOrientFrozen = true;
            // Ease the view back to an unrolled frame.
            float toUp = -_camera.Rotation;
            while (toUp > Mathf.Pi) toUp -= Mathf.Tau;
            while (toUp < -Mathf.Pi) toUp += Mathf.Tau;
            _camera.Rotation += toUp * 0.15f;
        }
        else if (_cameraOrientFrozen)
        {
            if (bodyScreenRadius >= 120d)
            {
                _cameraOrientFrozen = false;
            }
        }
        else if (bodyScreenRadius <= 64d)
        {
            _cameraOrientFrozen = true;  // body small on screen: the roll holds
        }
        _cameraOrientFarFrozen = IsCameraOrientFarFrozen(_cameraOrientFarFrozen);

        // Keep the local surface up at screen "up" (never on the free camera).
        // Zoomed out, the camera holds its last angle instead of snapping;
        // zoomed back in, it eases the view back to the surface horizon.
        Vec2D watchedPosition = _activeVessel.State.Position;
        if (!interstellar && !FreeCameraHoldsView && !_cameraTransition.IsActive &&
            !InterstellarSwitchActive && !_cameraOrientFrozen &&
            (_sasCalibrationView || !_cameraOrientFarFrozen) &&
            watchedPosition.LengthSquared > 1d)
        {
            // The target is the vessel's control-part angle in calibration view, or the radial
            // angle otherwise. The wrapped difference closes by 15 % per frame, so about 20 %
            // remains after ten frames. Positions within 1 m of the centre are skipped by the
            // guard above.
            float target = (_sasCalibrationView
                    ? (float)Angles.WrapPi(_activeVessel.State.Angle +
                        VesselControlFrame.ControlPartOffset(_activeVessel))
                    : RadialCameraAngle(watchedPosition)) -
                _camera.Rotation;
            while (target > Mathf.Pi) target -= Mathf.Tau;
            while (target < -Mathf.Pi) target += Mathf.Tau;
            _camera.Rotation += target * 0.15f;   // ~10 frame ease behind the vessel
        }
        SyncFreeCamera();
        UpdateStarfieldCameraFrame();
        RecordBugTraceFrame(frameDelta);

        double wallClock = Time.GetTicksMsec() / 1000.0d;
        // Only saved, training or sponsored sessions autosave. Each autosave needs 30 sim seconds
        // and the real-time floor since the last one, and none happens during an interstellar
        // switch.
        if (_saveName != null || _trainingSession != null || _sponsoredSession != null)
        {
            if (!InterstellarSwitchActive &&
                _world.SimTime - _session.LastAutosaveSimTime >= 30.0 &&
                wallClock - _session.LastAutosaveRealTime >= _session.AutosaveRealFloorSeconds)
            {
                Autosave();
            }
        }
        // Rocket sound needs rocket thrust or an unstoppable burn, and ion sound is checked
        // separately. The propeller plays only when no engine can thrust. An unstoppable burn
        // reports full throttle.
        bool mainThrustActive = _activeVessel.State.EngineOn &&
                               _activeVessel.State.Throttle > 0;
        // An unstoppable main burn keeps the engine sound running whatever the fuel says.
        bool unstoppableMainBurn = GarleZa.Core.Sim.VesselFuel.HasUnstoppableBurn(_activeVessel);
        bool mainEngineCanThrust = (mainThrustActive &&
            GarleZa.Core.Sim.VesselFuel.CanThrust(_activeVessel, ThrustSourceClass.Rocket)) ||
            unstoppableMainBurn;
        bool eadsEngineCanThrust = mainThrustActive &&
            GarleZa.Core.Sim.VesselFuel.CanThrust(_activeVessel, ThrustSourceClass.Ion);
        bool anyEngineCanThrust = mainEngineCanThrust || eadsEngineCanThrust;
        bool propellerLive = mainThrustActive && !anyEngineCanThrust &&
            GarleZa.Core.Sim.VesselFuel.CanThrust(_activeVessel, ThrustSourceClass.Propeller);
        EngineAudio.Instance?.Update(mainEngineCanThrust, eadsEngineCanThrust,
            unstoppableMainBurn ? 1d : _activeVessel.State.Throttle, frameDelta);
        PropellerAudio.Instance?.Update(propellerLive, _activeVessel.State.Throttle, frameDelta);
        var reentryAudio = ReentryAudioMix.For(_activeVessel, mainEngineCanThrust);
        MusicAudio.Instance?.UpdateFlight(_world, _activeVessel, reentryAudio.DynamicPressurePa,
            anyEngineCanThrust || propellerLive, frameDelta);
        ReentryAudio.Instance?.Update(reentryAudio.WindGain, frameDelta);
        ColdWindAudio.Instance?.Update(reentryAudio.ColdWindGain, frameDelta);
        // Loudest firing nozzle sets the RCS level.
        double rcsNozzleLevel = 0d;
        foreach (var side in _activeVessel.State.RcsNozzleIntensity.Values)
        {
            foreach (var nozzle in side)
            {
                if (nozzle > rcsNozzleLevel)
                {
                    rcsNozzleLevel = nozzle;
                }
            }
        }
        double mainEngineLevel = anyEngineCanThrust || propellerLive
            ? (unstoppableMainBurn ? 1d : _activeVessel.State.Throttle)
            : 0d;
        RcsAudio.Instance?.Update(rcsNozzleLevel, mainEngineLevel);
        DrillAudio.Instance?.Update(_activeVessel.State.DiggingDrillIds.Count > 0 ? 1d : 0d);
        WheelAudio.Instance?.Update(_activeVessel, _sim.Input.WheelDrive, frameDelta);
        // Moving joints and deploying parts share one actuator sound.
        double hingeMove = 0d;
        string? activeJointId = _activeVessel.State.ActiveJointId;
        if (activeJointId != null &&
            _activeVessel.State.JointAngularVelocity.TryGetValue(activeJointId, out double anyArmRate))
        {
            hingeMove = Math.Min(1d, Math.Abs(anyArmRate) / LaunchFitViewportFraction);
        }
        if (_activeVessel.HasJointServoInMotion && _activeVessel.State.JointAngularVelocity.Count > 0)
        {
            hingeMove = 1d;
        }
        bool actuatorBusy = DeployableTweenResolver.HasMotionPending(_activeVessel) ||
            CargoBayResolver.HasMotionPending(_activeVessel);
        bool actuatorVacuum = VesselSoundEnvironment.IsVacuum(_activeVessel, _activeVessel.State.Position);
        ActuatorAudio.Instance?.Update(actuatorBusy ? 1d : hingeMove, actuatorVacuum, frameDelta);
        WorldAudioBus.AdvanceEngineVacuumMuffle(actuatorVacuum, frameDelta);
        using (PerfProbe.Measure("Audio.SurfaceAmbience"))
        {
            SurfaceAmbienceAudio.Instance?.Update(_world, _activeVessel, _mapView.Visible,
                reentryAudio.AmbienceGain, frameDelta);
        }
        // During an interstellar switch, audio zoom follows the star-flight scale. With the map
        // open, the zoom is left as it was.
        if (InterstellarSwitchActive)
        {
            // The ship stays at world (0,0) but the screen is far away;
            // audio follows flight state only, like the map view.
            WorldAudioBus.SetZoom(1d / _starFlight.MetresPerPixel);
        }
        else if (!_mapView.Visible)
        {
            WorldAudioBus.SetZoom(_effectiveZoom);
        }
        }
        catch (Exception ex)
        {
            // `throw;` rethrows with the original stack after the stall log has recorded it.
            _stallLog.RecordException(ex);
            throw;
        }
        finally
        {
            // Runs after every exit from the try block, including dropped and paused frames. Each
            // begun frame is therefore closed in the stall log and the probe.
            ApplyViewTransform();
            _stallLog.EndFrame(_world, _sim, StallExpectedRate(), MaxForegroundFrameDelta);
            // The skip flag lasts for one frame only.
            _stallSkipFrame = false;
            PerfProbe.EndFrame(_host);
        }
    }
}
