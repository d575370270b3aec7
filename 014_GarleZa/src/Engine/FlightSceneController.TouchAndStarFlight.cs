/*
 * Handles flight-scene input and the animated camera flight between star systems. Hit-tests and
 * obstacle rectangles keep taps and screen-edge elements clear of HUD panels, and keyboard polling
 * drives throttle, suit pace and zoom. Mouse drags and the touch handlers pan and pinch-zoom the
 * camera. The touch handlers share the `_touchPoints` map and the pan and pinch flags, and a clean
 * single-finger tap becomes a world click. BeginInterstellarSwitch records the source and target
 * framing and starts `_starFlight`, and each AdvanceInterstellarSwitch step moves the map and
 * world camera along the path. Halfway through the pan it changes systems through
 * SwitchSystemsForStarFlight, and it ends in FinishInterstellarSwitch and LandStarFlight.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Returns true at the first HUD element that claims the point and false only when no element
    /// claims it, so the point falls through to the world.
    /// </summary>
    private bool IsPointOverInteractiveHud(Vector2 point)
    {
        // The on-screen controls do their own hit-test, which can be finer than their bounding
        // rectangle.
        if (_controls != null && _controls.Controller.IsPointOverControls(point))
        {
            return true;
        }

        // Each widget here is skipped while its field is null, so an overlay that was never
        // created never blocks input.
        if (_astronautHud is not null && _astronautHud.IsPointOverControls(point)) return true;
        if (IsPointOverEvaBuild(point)) return true;
        if (_findCraftHud is not null && _findCraftHud.IsPointOverControls(point)) return true;
        if (_controlRequestHud is not null && _controlRequestHud.IsPointOverControls(point)) return true;
        if (_failureMenu is not null && _failureMenu.IsPointOverUi(point)) return true;

        // Plain controls block only while visible, and only inside their global rectangle.
        if (_warpHud is not null && _warpHud.Visible &&
            _warpHud.GetGlobalRect().HasPoint(point)) return true;
        if (_headingCompass is not null && _headingCompass.Visible &&
            _headingCompass.GetGlobalRect().HasPoint(point)) return true;
        if (_touchSasMenu is not null && _touchSasMenu.Visible &&
            _touchSasMenu.GetGlobalRect().HasPoint(point)) return true;
        // IsVisibleInTree also fails when an ancestor is hidden, so a panel under a hidden parent
        // never blocks input.
        if (_stationManagerPanel is not null && _stationManagerPanel.IsVisibleInTree() &&
            _stationManagerPanel.GetGlobalRect().HasPoint(point)) return true;
        // these overlays may already be freed while a reference is still held
        if (GodotObject.IsInstanceValid(_flightActionMenu) && _flightActionMenu.ContainsPoint(point)) return true;
        // IsInstanceValid is false for a null reference as well as a freed one.
        if (GodotObject.IsInstanceValid(_winchPanel) && _winchPanel.ContainsPoint(point)) return true;
        if (GodotObject.IsInstanceValid(_vesselTapCard) && _vesselTapCard.ContainsPoint(point)) return true;

        // A FlightHudRail host is tested control by control, so the gaps in its rectangle let taps
        // through; any other host control blocks its whole visible rectangle.
        if (_pauseButtonHost is FlightHudRail pauseRail)
        {
            if (pauseRail.IsPointOverControls(point))
            {
                return true;
            }
        }
        else if (_pauseButtonHost is not null
            && _pauseButtonHost.Visible
            && _pauseButtonHost.GetGlobalRect().HasPoint(point))
        {
            return true;
        }

        // These menus decide through ContainsPoint, whether or not they are open.
        if (_mapFilterMenu is not null && _mapFilterMenu.ContainsPoint(point)) return true;
        if (_mapGravityMenu is not null && _mapGravityMenu.ContainsPoint(point)) return true;
        if (_hudWindowsMenu is not null && _hudWindowsMenu.ContainsPoint(point)) return true;

        if (_desktopTopBar is not null && _desktopTopBar.Visible &&
            _desktopTopBar.GetGlobalRect().HasPoint(point))
        {
            return true;
        }

        if (_missionCard is { } hudMissionCard && hudMissionCard.IsPointOverCard(point)) return true;
        if (_scriptStatusPanel is not null && _scriptStatusPanel.IsPointOverPanel(point)) return true;
        if (_gravityAssistPanel is not null && _gravityAssistPanel.IsPointOverActions(point)) return true;
        // The `== true` comparison turns a missing panel (null) into "not over".
        if (_stagingPanel?.Controller.IsPointOverPanel(point) == true) return true;
        // Only the alert stack's action chips block input; other parts of a visible stack let the
        // tap through.
        if (_alertStack is not null &&
            _alertStack.Visible &&
            _alertStack.IsPointOverActionChip(point))
        {
            return true;
        }

        // ProgramGoalRect is nullable, and a null rectangle never matches.
        if (ProgramGoalRect is { } goalRect && goalRect.HasPoint(point)) return true;
        if (_guidanceOverlay?.IsPointOverAction(point) == true) return true;

        if (_flightDeck?.Controller.IsPointOverHud(point) == true) return true;
        if (_touchDeck?.Controller.IsPointOverHud(point) == true) return true;

        return false;
    }

    /// <summary>
    /// Every orbit-screen HUD plate's on-screen rectangle (visible ones only), so screen-edge
    /// elements can keep clear of the panels.
    /// </summary>
    private void CollectHudObstacleRects(List<Rect2> into)
    {
        // Appends to the caller's list and never clears it, so the caller must pass an empty list
        // when it wants only this frame's rectangles; overlapping panels may add duplicate or
        // overlapping entries.
        _controls?.Controller.CollectOccupiedRects(into);
        _stagingPanel?.Controller.CollectOccupiedRects(into);
        _alertStack?.CollectOccupiedRects(into);
        AddVisibleRect(into, _desktopTopBar);
        AddVisibleRect(into, _warpHud);
        // Same split as the hit-test: a rail adds its separate control rectangles, any other host
        // adds one visible rectangle.
        if (_pauseButtonHost is FlightHudRail pauseRail)
        {
            pauseRail.CollectOccupiedRects(into);
        }
        else
        {
            AddVisibleRect(into, _pauseButtonHost);
        }

        AddVisibleRect(into, _headingCompass);
        AddVisibleRect(into, _touchSasMenu);
        AddVisibleRect(into, _targetPanel);
        AddVisibleRect(into, _gravityAssistPanel);
        AddVisibleRect(into, _heatWarnings);
        if (_flightDeck is not null) _flightDeck.Controller.CollectRects(into);
        if (_touchDeck is not null) _touchDeck.Controller.CollectRects(into);
        AddVisibleRect(into, _fuelHud);
        AddVisibleRect(into, _stationManagerPanel);
        _telemetry?.CollectRowRects(into);
        // MobileHudBounds is a delegate; a null delegate or a null result adds nothing.
        AddRect(into, MobileHudBounds?.Invoke());
        AddRect(into, _astronautHud?.PanelGlobalRect);
        AddRect(into, _findCraftHud?.ButtonGlobalRect);
        AddRect(into, _controlRequestHud?.PanelGlobalRect);
        AddRect(into, _guidanceOverlay?.PanelGlobalRect);
        AddRect(into, ProgramGoalRect);
        AddRect(into, _missionCard?.PanelGlobalRect);
        AddRect(into, _scriptStatusPanel?.PanelGlobalRect);
        AddRect(into, _failureMenu?.PanelGlobalRect);
        // The map and HUD-window menus count as obstacles only while their card is open.
        if (_mapFilterMenu is { IsOpen: true } filterMenu)
        {
            AddRect(into, filterMenu.CardRect);
        }
        if (_mapGravityMenu is { IsOpen: true } gravityMenu)
        {
            AddRect(into, gravityMenu.CardRect);
        }
        if (_hudWindowsMenu is { IsOpen: true } windowsMenu)
        {
            AddRect(into, windowsMenu.CardRect);
        }
    }

    /// <summary>
    /// Adds the control's global rectangle only when the control and all its ancestors are visible.
    /// </summary>
    private static void AddVisibleRect(List<Rect2> into, Control? control)
    {
        if (control is not null && control.IsVisibleInTree())
        {
            AddRect(into, control.GetGlobalRect());
        }
    }

    /// <summary>
    /// Drops null rectangles and those with zero width or height. For example, a 0×40 rectangle
    /// from a collapsed panel is never added.
    /// </summary>
    private static void AddRect(List<Rect2> into, Rect2? rect)
    {
        if (rect is { } r && r.HasArea()) into.Add(r);
    }

    /// <summary>
    /// Keyboard flight input is suppressed when a LineEdit or TextEdit has GUI focus.
    /// </summary>
    private bool TextInputHasKeyboardFocus()
    {
        if (_host.GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit)
        {
            return true;
        }

        // While a window is open over the flight view, keystrokes belong to it,
        // not to the flight controls.
        return HasVisibleWindowChild(_hudLayer) || HasVisibleWindowChild(_mapView);
    }

    /// <summary>
    /// Checks only the direct children of the host, not deeper descendants; a null host counts as
    /// having no window.
    /// </summary>
    private static bool HasVisibleWindowChild(Node? host)
    {
        if (host == null)
        {
            return false;
        }
        int count = host.GetChildCount();
        for (int i = 0; i < count; i++)
        {
            if (host.GetChild(i) is Window window && window.Visible)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Without a Bootstrap instance the toggle uses full-throttle ignition, the default.
    /// </summary>
    private void PressEngineToggle()
    {
        _sim.Input.PressEngineToggle(
            _activeVessel.State,
            Bootstrap.Instance?.Settings.IgnitionFullThrottle ?? true);
    }

    /// <summary>
    /// The held trim actions ramp the throttle at a fixed rate; the full and cut actions set an
    /// exact full or zero throttle once per press, and cut also forces the engine off.
    /// </summary>
    private void ApplyKeyboardThrottleEdges(double wallDelta)
    {
        bool trimUp = Input.IsActionPressed(ActThrottleUp);
        bool trimDown = Input.IsActionPressed(ActThrottleDown);
        bool full = Input.IsActionPressed(ActThrottleFull);
        bool cut = Input.IsActionPressed(ActThrottleCut);

        // Holding both trim keys cancels to zero, so no delta is sent and no guidance action is
        // recorded.
        double trimDirection = (trimUp ? 1.0 : 0.0) - (trimDown ? 1.0 : 0.0);
        if (trimDirection != 0.0)
        {
            // At 0.8 per second and a 16 ms frame this is about 0.0128 per frame; the delta is
            // assigned rather than added, so each call replaces the previous value.
            _sim.Input.ThrottleDelta = trimDirection * 0.8 * wallDelta;
            GuidanceActions.Record(_guidanceActions, trimDirection > 0.0 ? "throttle_up" : "throttle_down");
        }

        // Edge-triggered: it fires only on the frame the action goes from released to pressed,
        // using last frame's state in `_fullThrottleHeld`.
        if (full && !_fullThrottleHeld)
        {
            _sim.Input.ThrottleAbsolute = 1.0;
        }

        // If full and cut are both first pressed on the same frame, cut wins because it writes
        // ThrottleAbsolute second.
        if (cut && !_cutoffHeld)
        {
            _sim.Input.ThrottleAbsolute = 0.0;
            _sim.Input.EngineForceOff = true;
        }

        // Saved every call so the next call can detect new presses; skipping this would refire on
        // every held frame.
        _fullThrottleHeld = full;
        _cutoffHeld = cut;
    }

    /// <summary>
    /// Commands full throttle while <paramref name="run"/> holds and zero once it releases.
    /// </summary>
    /// <remarks>
    /// Only a change in target is issued, so commanding the same value every frame is a no-op.
    /// The baseline is re-read from the vessel throttle whenever the command follows a different vessel.
    /// </remarks>
    private void ApplySuitPace(bool run)
    {
        var vessel = _activeVessel;
        // On a vessel change the baseline becomes that vessel's real throttle. For example, a
        // vessel already at throttle 1.0 with run held gets no command.
        if (vessel.Id != _suitPaceVesselId)
        {
            _suitPaceVesselId = vessel.Id;
            _suitPaceSent = vessel.State.Throttle;
        }

        double target = run ? 1.0 : 0.0;
        // Exact comparison works because the target is only 0.0 or 1.0; an in-between baseline
        // such as 0.4 always differs and is overwritten.
        if (target == _suitPaceSent)
        {
            return;
        }

        _sim.Input.ThrottleAbsolute = target;
        _suitPaceSent = target;
    }

    /// <summary>
    /// Held zoom keys, the held-key analogue of the wheel. Polled in real time
    /// (<paramref name="wallDelta"/>) so the rate is framerate-independent
    /// (<see cref="ZoomSensitivity.HeldKeyFactor"/>). Zooms the map while it is up, the vessel
    /// camera otherwise.
    /// </summary>
    private void PollKeyboardZoom(double wallDelta)
    {
        // Direction is +1, 0 or −1, and both keys held cancel to 0.
        int direction = (Input.IsActionPressed(ActZoomIn) ? 1 : 0)
                        - (Input.IsActionPressed(ActZoomOut) ? 1 : 0);
        double factor = ZoomSensitivity.HeldKeyFactor(direction, wallDelta);
        // A factor of exactly 1.0 means no zoom this frame, so neither camera is touched.
        if (factor == 1.0) return;
        if (_mapView.Visible)
        {
            _mapView.Controller.ZoomByKey(factor);
        }
        else
        {
            // Keyboard zoom on the vessel camera is anchored at the screen centre.
            ZoomCameraBy((float)factor, _host.GetViewportRect().Size * 0.5f);
        }
    }

    /// <summary>
    /// Polled mouse drag: pans the camera while free-look drags, or once a left-button drag
    /// passes the tap slop. Suppressed while the map is up or an interstellar switch owns
    /// the camera.
    /// </summary>
    private void PollCamDrag()
    {
        // The drag is ended rather than only skipped, so a drag cannot continue when the map
        // closes or the switch finishes.
        if (_mapView.Visible || InterstellarSwitchActive)
        {
            _camDrag.End();
            return;
        }
        var viewport = _host.GetViewport();
        if (viewport == null)
        {
            _camDrag.End();
            return;
        }
        // A null result means there is no movement to apply on this poll.
        if (_camDrag.Poll(viewport.GetMousePosition()) is not { } delta)
        {
            return;
        }

        // Free-look panning starts at once, with no tap slop.
        if (_camDragIsFreeLook)
        {
            if (CanDragPanCamera())
            {
                PanCameraByScreenDelta(delta);
            }
            return;
        }
        // Past the tap slop the left-button drag pans the camera.
        if (!_leftMouseDown)
        {
            return;
        }
        // Measured from the press position rather than the last frame. Once set, this method never
        // clears the flag, so the drag keeps panning even if the pointer returns near the start.
        if (!_leftMouseDragged
            && (viewport.GetMousePosition() - _leftMouseStartScreen).Length() > TouchTapSlopPx)
        {
            _leftMouseDragged = true;
        }
        if (_leftMouseDragged && CanDragPanCamera())
        {
            PanCameraByScreenDelta(delta);
        }
    }

    /// <summary>
    /// Presses add the finger to `_touchPoints` and either start a pinch (two or more fingers) or
    /// arm a single-finger pan plus an engine hold. Releases remove the finger, rebuild the gesture
    /// from the fingers left, and may turn the touch into a world click.
    /// </summary>
    private void HandleTouch(InputEventScreenTouch touch)
    {
        // While the map is up, touches are left to the map and are not marked handled; only
        // screenshot mode records the release position.
        if (_mapView.Visible)
        {
            if (_screenshotModeActive && !touch.Pressed)
            {
                RegisterScreenshotTap(touch.Position);
            }
            return;
        }

        if (touch.Pressed)
        {
            // Keyed by touch index, so a repeated press on the same index replaces its position.
            _touchPoints[touch.Index] = touch.Position;
            // A second finger turns the gesture into a pinch, which drops the single-finger pan.
            if (_touchPoints.Count >= 2)
            {
                BeginPinch();
            }
            else
            {
                _touchPanning = true;
                _touchPanIndex = touch.Index;
                _touchStartScreen = touch.Position;
                _touchLastScreen = touch.Position;
                _touchMoved = false;
                _touchPinching = false;
                _touchCameraPanning = false;
                ArmEngineHold(touch.Position);
            }

            _host.GetViewport().SetInputAsHandled();
            return;
        }

        // snapshot before Remove shrinks the pinch set - the touch ending is the
        // press ending the engine hold
        bool finger = ConsumeEngineHold();
        bool thePanFinger = _touchPanning && touch.Index == _touchPanIndex;
        bool tookPinch = _touchPinching;
        _touchPoints.Remove(touch.Index);

        // Lifting one finger out of three restarts the pinch on the remaining pair, which resets
        // its start distance and zoom.
        if (_touchPoints.Count >= 2)
        {
            BeginPinch();
        }
        else
        {
            _touchPinching = false;
            // The remaining finger takes over the pan; `_touchMoved` is set so lifting it later
            // cannot count as a tap.
            if (_touchPoints.Count == 1)
            {
                // The loop only reads the single remaining entry and stops at once.
                foreach (KeyValuePair<int, Vector2> remaining in _touchPoints)
                {
                    _touchPanning = true;
                    _touchPanIndex = remaining.Key;
                    _touchStartScreen = remaining.Value;
                    _touchLastScreen = remaining.Value;
                    _touchMoved = true;
                    _touchCameraPanning = false;
                    break;
                }
            }
            else
            {
                _touchPanning = false;
                _touchPanIndex = -1;
                _touchCameraPanning = false;
            }
        }

        // A tap needs all four conditions: it was the pan finger, no pinch happened, it stayed
        // within the slop, and the engine hold did not consume it.
        if (thePanFinger && !tookPinch && !_touchMoved && !finger)
        {
            if (_screenshotModeActive)
            {
                HandleScreenshotTap(touch.Position);
            }
            else
            {
                HandleWorldClick(touch.Position, false);
            }
        }

        _host.GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Drags only update tracked fingers, and then either continue a pinch or move the
    /// single-finger pan.
    /// </summary>
    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        if (_mapView.Visible)
        {
            return;
        }

        // Drags for fingers never added, such as ones pressed while the map was up, are ignored.
        if (!_touchPoints.ContainsKey(drag.Index))
        {
            return;
        }

        _touchPoints[drag.Index] = drag.Position;

        // A pinch takes priority over panning, and the pan flag is already cleared by BeginPinch.
        if (_touchPinching && _touchPoints.Count >= 2)
        {
            UpdatePinch();
            _host.GetViewport().SetInputAsHandled();
            return;
        }

        if (_touchPanning && drag.Index == _touchPanIndex)
        {
            Vector2 previousScreen = _touchLastScreen;
            _touchLastScreen = drag.Position;
            // Travel is measured from the press position, so slow drift adds up until it passes
            // the slop.
            float travel = (drag.Position - _touchStartScreen).Length();
            if (travel > TouchTapSlopPx)
            {
                _touchMoved = true;
            }

            // The first pan step removes the slop distance along the drag direction so the camera
            // does not jump. If the slop were 20 px and the finger is 25 px right of the start,
            // the camera pans 5 px.
            if (!_touchCameraPanning && travel > TouchCameraPanSlopPx && CanDragPanCamera())
            {
                _touchCameraPanning = true;
                Vector2 fromStart = drag.Position - _touchStartScreen;
                PanCameraByScreenDelta(fromStart - fromStart.Normalized() * TouchCameraPanSlopPx);
                _host.GetViewport().SetInputAsHandled();
                return;
            }

            // After the first step, each drag pans by the movement since the previous drag event.
            if (_touchCameraPanning && CanDragPanCamera())
            {
                PanCameraByScreenDelta(drag.Position - previousScreen);
            }

            _host.GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Records the pinch baseline that UpdatePinch scales from; the distance is clamped to at least
    /// 1 px so the later ratio never divides by zero.
    /// </summary>
    private void BeginPinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b))
        {
            return;
        }

        _touchPinching = true;
        _touchPanning = false;
        _touchMoved = true;
        _touchCameraPanning = false;
        _pinchStartDistance = Math.Max(a.DistanceTo(b), 1f);
        _pinchStartZoom = _effectiveZoom;
    }

    private void UpdatePinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b))
        {
            return;
        }

        double distance = Math.Max(a.DistanceTo(b), 1f);
        // With a pinch start of 100 px, a current spread of 200 px and a gain of 1, the factor is
        // 2 and the start zoom doubles; the zoom is anchored at the fingers' midpoint.
        double factor = Math.Pow(distance / _pinchStartDistance, TouchPinchZoomGain);
        SetPilotCameraZoom(_pinchStartZoom * factor, (a + b) * 0.5f);
    }

    /// <summary>
    /// Gesture positions outside the viewport (bounds inclusive) fall back to the screen centre.
    /// </summary>
    private Vector2 ZoomGesturePosition(InputEventGesture gesture)
    {
        Vector2 position = gesture.Position;
        Vector2 viewport = _host.GetViewportRect().Size;
        if (position.X >= 0 && position.Y >= 0
            && position.X <= viewport.X && position.Y <= viewport.Y)
        {
            return position;
        }

        return viewport * 0.5f;
    }

    /// <summary>
    /// Takes the first two positions in the dictionary's enumeration order and returns false with
    /// fewer than two fingers; with three fingers, which pair is chosen depends on that order.
    /// </summary>
    private bool TryTouchPair(out Vector2 a, out Vector2 b)
    {
        a = Vector2.Zero;
        b = Vector2.Zero;
        bool haveA = false;
        foreach (Vector2 point in _touchPoints.Values)
        {
            if (!haveA)
            {
                a = point;
                haveA = true;
                continue;
            }

            b = point;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears all fingers and flags, so the next press starts a fresh single-finger gesture.
    /// </summary>
    private void ResetTouchCameraGesture()
    {
        _touchPoints.Clear();
        _touchPanning = false;
        _touchCameraPanning = false;
        _touchPanIndex = -1;
        _touchMoved = false;
        _touchPinching = false;
    }

    /// <summary>
    /// Without a Bootstrap instance, warp stepping uses the default that allows slow-motion warp.
    /// </summary>
    private void StepWarpByPlayer(int direction)
    {
        _session.StepWarp(TimeWarp.PlayerStepDelta(
            _sim.TimeWarp.CommandedIndex, direction,
            Bootstrap.Instance?.Settings.SlowMotionWarp ?? true));
    }

    /// <summary>True while a cross-system camera switch owns the screen.</summary>
    private bool InterstellarSwitchActive => _starFlight.IsActive;

    /// <summary>
    /// Returns false, with nothing changed, when a switch is already running, the session is
    /// networked, the map is open, or the vessel is not parked in a dormant system.
    /// </summary>
    private bool BeginInterstellarSwitch(string vesselId)
    {
        if (_starFlight.IsActive
            || _session.IsNetworked
            || _mapView.Visible)
        {
            return false;
        }

        if (!_world.CanSwitchToArchivedVessel(vesselId, out var vessel, out var destination)
            || !_world.Galaxy.DormantSystems.TryGetValue(destination.Id, out var archived))
        {
            return false;
        }

        (Vec2D sourceLy, Vec2D sourceMetres) = _mapView.Controller.VesselGalacticFocus(_activeVessel);
        Vec2D targetMetres = ArchivedOffsetFromRoot(vessel, archived);
        // Scales are in metres per pixel, the inverse of zoom; a zoom of 0.001 px/m gives 1000
        // m/px.
        double sourceMapToWorld = 1.0 / _effectiveZoom;
        // The target scale is the fit zoom the vessel camera will settle on once it is in the new
        // system.
        double targetMapToWorld = 1.0 / FitZoomFor(
            vessel, RadialCameraAngle(vessel.State.Position), 0.8, 3.0, MaxFocusFitZoom);
        Vector2 screen = _host.GetViewportRect().Size;
        double screenShortSide = Math.Min(screen.X, screen.Y);
        // A zero-sized viewport cannot size the peak scale, so the switch is refused.
        if (screenShortSide <= 0.0)
        {
            return false;
        }

        Vec2D interstellarDelta = destination.PositionLightYears - sourceLy;
        double distance = interstellarDelta.Length;
        double peakMetresPerPixel = InterstellarCameraTransition.PeakMetresPerPixel(
            distance, screenShortSide, sourceMapToWorld, targetMapToWorld);

        // Panning is disabled when the two systems are at the same galactic position; a refusal
        // here leaves all state untouched.
        if (!_starFlight.Begin(
            sourceMapToWorld,
            peakMetresPerPixel,
            targetMapToWorld,
            pans: distance > 0.0))
        {
            return false;
        }

        // Other camera transitions and gestures are stopped before the start rotation is captured,
        // so they cannot move the camera mid-switch.
        CancelCameraTransition(preserveMapSwitchTransition: false);
        EndCameraGestures();
        _starFlightVesselId = vesselId;
        _starFlightSourceLightYears = sourceLy;
        _starFlightSourceMetres = sourceMetres;
        _starFlightTargetLightYears = destination.PositionLightYears;
        _starFlightTargetMetres = targetMetres;
        _starFlightStartRotation = _camera.Rotation;
        // The climb handoff uses the current system with live body motion, while the descent uses
        // the archived system at its storage time with no motion source.
        _starFlightClimbHandoff = StarHandoffMetresPerPixel(
            _world.SolarSystem, sourceMetres, _world.EvalTime, _world.BodyMotion, sourceMapToWorld);
        _starFlightDescentHandoff = StarHandoffMetresPerPixel(
            archived.System, targetMetres, archived.StoredAtSimTime, null, targetMapToWorld);
        _mapView.Controller.BeginPresentation();
        RefreshGameUiVisibility();
        // A zero-time advance presents the first frame right away, before any time has passed.
        AdvanceInterstellarSwitch(0.0);
        return true;
    }

    /// <summary>
    /// Replays the flight from an earlier system to the current vessel. It switches back to the
    /// origin vessel, restores that vessel's framing, and then flies to the current one.
    /// </summary>
    private void BeginStarFlightReplay(StarFlightOrigin origin)
    {
        if (_session.IsNetworked || origin.SystemId == _world.Galaxy.CurrentSystemId)
        {
            return;
        }

        string destination = _activeVessel.Id;
        // Pending saves are flushed before any archive switch; if that or the switch fails, the
        // replay is dropped.
        if (!FlushPendingSaveWrites()
            || !_world.SwitchToArchivedVessel(origin.VesselId))
        {
            return;
        }

        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        SetFramingZoom(origin.Zoom);
        _camera.Rotation = (float)origin.Rotation;
        if (BeginInterstellarSwitch(destination))
        {
            return;
        }

        // If the flight cannot start, the switch goes straight back to the original vessel so the
        // player is not left at the origin.
        if (_world.SwitchToArchivedVessel(destination))
        {
            SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        }
    }

    /// <summary>
    /// The craft's offset from the dormant system's sun at storage time: the primary body's
    /// position relative to the sun, plus the vessel's own position.
    /// </summary>
    private static Vec2D ArchivedOffsetFromRoot(Vessel waiting, DormantStellarSystem dormant)
    {
        double storedAt = dormant.StoredAtSimTime;
        return waiting.PrimaryBody.PositionAtTime(storedAt)
               - dormant.System.Sun.PositionAtTime(storedAt)
               + waiting.State.Position;
    }

    /// <summary>
    /// The metres-per-pixel scale at which the switch hands off between map and vessel
    /// framing, measured from the luminous body nearest the craft (the system's sun when
    /// there is none).
    /// </summary>
    private static double StarHandoffMetresPerPixel(
        SolarSystem system,
        Vec2D craftFromRoot,
        double time,
        IBodyMotionSource? motion,
        double viewMetresPerPixel)
    {
        // Body positions are taken relative to the sun, to match craftFromRoot.
        Vec2D sun = system.Sun.PositionAtTime(time, motion);
        var best = double.PositiveInfinity;
        double bestRadius = 0.0;
        IReadOnlyList<CelestialBody> bodies = system.Bodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            CelestialBody body = bodies[i];
            // Barycenters and bodies without luminosity are skipped.
            if (body.IsBarycenter || body.Luminosity <= 0)
            {
                continue;
            }

            // The body-to-craft distance is the body's offset from the sun minus the craft's
            // offset from the sun.
            double distance = (body.PositionAtTime(time, motion) - sun - craftFromRoot).Length;
            if (distance < best)
            {
                best = distance;
                bestRadius = body.Radius;
            }
        }
        // With no luminous body found, the sun's distance and radius are used instead.
        if (double.IsPositiveInfinity(best))
        {
            best = craftFromRoot.Length;
            bestRadius = system.Sun.Radius;
        }
        // The deepest flight zoom is passed as its metres-per-pixel equivalent.
        return InterstellarCameraTransition.HandoffMetresPerPixel(
            best, bestRadius, viewMetresPerPixel, 1.0 / FlightCameraZoom.DeepestPxPerMetre);
    }

    /// <summary>
    /// One step of the switch: it hides chrome, advances the transition, changes systems at
    /// mid-pan, interpolates the focus, blends map and world, sets the roll, and finishes when the
    /// transition ends.
    /// </summary>
    private void AdvanceInterstellarSwitch(double realDt)
    {
        if (!_starFlight.IsActive)
        {
            return;
        }

        // The vessel chrome stays hidden for the whole switch.
        KeepStarFlightChromeHidden();
        _starFlight.Advance(realDt);
        MapViewController map = _mapView.Controller;
        // While the switch is pending, the source focus is re-read every step so it follows the
        // moving vessel. After the switch the ID is null and the target is re-read from the new
        // active vessel instead.
        if (_starFlightVesselId is not null)
        {
            (_starFlightSourceLightYears, _starFlightSourceMetres) = map.VesselGalacticFocus(_activeVessel);
            // A failed switch has already cancelled and landed the flight, so this step stops.
            if (_starFlight.PanProgress >= 0.5 && !SwitchSystemsForStarFlight())
            {
                return;
            }
        }
        if (_starFlightVesselId is null)
        {
            (_starFlightTargetLightYears, _starFlightTargetMetres) = map.VesselGalacticFocus(_activeVessel);
        }

        double panProgress = _starFlight.PanProgress;
        // Linear interpolation: at progress 0.25 from 0 to 8 ly the focus is 2 ly.
        Vec2D focusLightYears = _starFlightSourceLightYears
                                + (_starFlightTargetLightYears - _starFlightSourceLightYears) * panProgress;
        Vec2D focusMetres = _starFlightSourceMetres
                            + (_starFlightTargetMetres - _starFlightSourceMetres) * panProgress;
        double metresPerPixel = _starFlight.MetresPerPixel;
        // Once the transition ends it counts as descending, so the final roll is the vessel's full
        // radial angle.
        bool descending = _starFlight.Descending || !_starFlight.IsActive;
        // During descent the roll grows from 0 to the wrapped radial angle; during departure it
        // shrinks from the start rotation to 0.
        double cameraRoll = descending
            ? Angles.WrapPi(ActiveRadialCameraAngle()) * _starFlight.DescentProgress
            : Angles.WrapPi(_starFlightStartRotation) * (1.0 - _starFlight.DepartureProgress);
        // During the crossfade both layers draw: the map is presented while its opacity is above
        // 0, and the world camera zoom is set while it is below 1.
        var mapOpacity = InterstellarCameraTransition.MapOpacity(
            metresPerPixel, StarFlightHandoff(descending));
        ShowStarFlightLayers(mapOpacity);
        if (mapOpacity > 0f)
        {
            map.PresentAt(focusLightYears, focusMetres, metresPerPixel, -cameraRoll);
        }
        if (mapOpacity < 1f)
        {
            SetFramingZoom(1.0 / metresPerPixel);
        }
        float rollRadians = (float)cameraRoll;
        // The rotation is assigned only when it changes.
        if (_camera.Rotation != rollRadians)
        {
            _camera.Rotation = rollRadians;
        }

        // Finishing happens in the same step that finishes the transition, so the last framing is
        // drawn before landing.
        if (!_starFlight.IsActive)
        {
            FinishInterstellarSwitch();
        }
    }

    /// <summary>The transition's current handoff, by phase (see <see cref="StarHandoffMetresPerPixel"/>).</summary>
    private double StarFlightHandoff(bool descending)
        => descending ? _starFlightDescentHandoff : _starFlightClimbHandoff;

    /// <summary>
    /// Outside a switch the starfield is fully opaque.
    /// </summary>
    private float StarFlightStarfieldOpacity()
    {
        return _starFlight.IsActive
            ? InterstellarCameraTransition.StarfieldOpacity(
                _starFlight.MetresPerPixel, StarFlightHandoff(_starFlight.Descending))
            : 1f;
    }

    private bool SwitchSystemsForStarFlight()
    {
        // The ID is cleared first so the switch is tried at most once, even when it fails.
        string destination = _starFlightVesselId!;
        _starFlightVesselId = null;
        if (!FlushPendingSaveWrites() || !_world.SwitchToArchivedVessel(destination))
        {
            _starFlight.Cancel();
            LandStarFlight();
            _toaster.Show(Loc.T("That craft cannot be reached right now."));
            return false;
        }

        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        double target = 1.0 / FitZoomFor(
            _activeVessel, ActiveRadialCameraAngle(), 0.8, 3.0, MaxFocusFitZoom);
        // On success, the end scale is retargeted to fit the newly active vessel and the descent
        // handoff is recomputed in the live system.
        _starFlight.RetargetEnd(target);
        _starFlightDescentHandoff = StarHandoffMetresPerPixel(
            _world.SolarSystem, _mapView.Controller.VesselGalacticFocus(_activeVessel).Item2,
            _world.EvalTime, _world.BodyMotion, target);
        return true;
    }

    private void ShowStarFlightLayers(float mapOpacity)
    {
        // The 0.001 and 0.999 thresholds keep both layers visible through the crossfade and hide
        // each one when it is effectively transparent.
        bool mapVisible = mapOpacity > 0.001f;
        if (_mapView.Visible != mapVisible)
        {
            _mapView.Visible = mapVisible;
        }
        Color mapColor = new(1.0f, 1.0f, 1.0f, mapOpacity);
        if (_mapView.Modulate != mapColor)
        {
            _mapView.Modulate = mapColor;
        }
        bool worldVisible = mapOpacity < 0.999f;
        if (_worldRoot.Visible != worldVisible)
        {
            _worldRoot.Visible = worldVisible;
        }
        // The starfield is reordered only when it sits under the screen starfield layer: above the
        // HUD while the map shows, far behind otherwise.
        if (_starfield.GetParent() == _screenStarfield)
        {
            int order = mapVisible ? _hudRoot.ZIndex + 1 : -4096;
            if (_starfield.ZIndex != order)
            {
                _starfield.ZIndex = order;
            }
        }
    }

    private void FinishInterstellarSwitch()
    {
        LandStarFlight();
        // Landing on a vessel that cannot be controlled shows the watching-only notice before the
        // autosave.
        if (!VesselKindPolicy.IsControllable(_activeVessel))
        {
            NotifyWatchingOnly(_activeVessel);
        }

        Autosave();
    }

    private void LandStarFlight()
    {
        var map = _mapView.Controller;
        map.EndPresentation();
        // Opacity 0 hides the map and shows the world, and the modulate is reset to plain white
        // for later map use.
        ShowStarFlightLayers(0f);
        _mapView.Modulate = Colors.White;
        map.UpdateMouseFilter();
        map.FitToActiveOrbit();
        // The map camera is marked placed after fitting it to the active orbit.
        _mapCameraPlaced = true;
        FitActiveVesselFrame(0.8, 3.0, MaxFocusFitZoom, false);
        RefreshGameUiVisibility();
    }

    /// <summary>
    /// Skipping performs any pending system change first; if that fails, the flight has already
    /// landed and nothing more is done.
    /// </summary>
    private void SkipInterstellarSwitch()
    {
        if (!_starFlight.IsActive)
        {
            return;
        }

        if (_starFlightVesselId is not null && !SwitchSystemsForStarFlight())
        {
            return;
        }

        _starFlight.Cancel();
        FinishInterstellarSwitch();
    }

    /// <summary>
    /// A recorded replay origin takes precedence; null means there is no origin to replay from.
    /// </summary>
    private StarFlightOrigin? StarFlightReplayOrigin()
    {
        if (_starFlightReplay is { } recorded)
        {
            return recorded;
        }
        // Without a registered map switch the current vessel and camera are the origin;
        // otherwise the switch's recorded source vessel is, as long as it still exists.
        if (!_mapSwitchTransitionGate.HasSwitch)
        {
            return new StarFlightOrigin(
                _activeVessel.Id, _world.Galaxy.CurrentSystemId,
                _effectiveZoom, _camera.Rotation);
        }
        // The recorded source vessel is used only while the world still contains it.
        if (_mapSwitchTransitionSourceVessel is not { } sourceVessel
            || !_world.ContainsVessel(sourceVessel))
        {
            return null;
        }
        return new StarFlightOrigin(
            sourceVessel.Id, _world.Galaxy.CurrentSystemId,
            _mapSwitchTransitionSourceZoom,
            _mapSwitchTransitionSourceRotation);
    }

    /// <summary>
    /// The switch is registered at the current real time, and the retained source visuals and
    /// source record are cleared before the replay origin is stored.
    /// </summary>
    private void RegisterStarFlightReplay(StarFlightOrigin origin)
    {
        _mapSwitchTransitionGate.RegisterSwitch(RealTimeSeconds());
        DiscardMapSwitchRetainedSourceVisuals();
        ClearMapSwitchTransitionSource();
        _starFlightReplay = origin;
    }

    // -------------------------------------------------------------------
    // Developer console access: these expose the live objects, so changes act
    // immediately and the sim state stays the single source of truth.
    // -------------------------------------------------------------------

    internal TimeWarp? DevTimeWarp => _sim.TimeWarp;

    internal WorldState? DevWorld => _world;
}
