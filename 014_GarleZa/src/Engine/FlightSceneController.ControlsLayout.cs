using Godot;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine
{
    internal sealed partial class FlightSceneController
    {
        // The warp step the simulation parks at while the SAS calibration window is open.
        private const int CalibrationWarpIndex = -4;

        /// <summary>
        /// Flashes the active hinge on the vessel sprite when the player turns it
        /// against the end of its reachable travel. Repeats at most once a second,
        /// the cooldown ticked down in wall seconds.
        /// </summary>
        private void FlashBlockedHingeTurn(double rotation, double wallDelta)
        {
            _hingeBlockedFlashCooldown = System.Math.Max(0.0, _hingeBlockedFlashCooldown - wallDelta);
            if (System.Math.Abs(rotation) < 0.05 || _hingeBlockedFlashCooldown > 0.0) return;
            var vessel = _activeVessel;
            var state = vessel.State;
            string jointId = state.ActiveJointId;
            if (jointId == null || !state.UnlockedJointIds.Contains(jointId)) return;
            var def = ArticulatedJointControl.RevoluteJointDef(vessel, jointId);
            if (def == null) return;
            var part = vessel.Blueprint?.ByInstanceId(jointId);
            if (part == null) return;
            state.JointAngle.TryGetValue(jointId, out double angle);
            var (lowest, highest) = HingeTravel.Reachable(def, part, angle);
            bool atStop = rotation > 0.0 ? angle >= highest - 0.001 : angle <= lowest + 0.001;
            if (!atStop || !_railsSprites.TryGetValue(vessel.Id, out var sprite)) return;
            sprite.FlashEngineToggle(jointId, false);
            _hingeBlockedFlashCooldown = 1.0;
        }

        private void RevealHudAfterStartup()
        {
            if (_hudRoot != null && GodotObject.IsInstanceValid(_hudRoot))
                _hudRoot.Visible = true;
        }

        public void RefreshResponsiveLayout()
        {
            KeepWorldScaleAcrossRotation();
            int edge = (int)AppTheme.S(TouchTapSlopPx);
            int offset = Mathf.Max(edge, GarleZa.UI.UiSafeArea.TopPx());
            RefreshTopStripLayout();
            bool stripReal = _topStrip != null;
            int stripBandPx = Mathf.RoundToInt(TopStripBottomPx()) + edge;
            if (_headingCompass != null)
            {
                _headingCompass.Visible = !AppTheme.UseDesktopFlightHud;
                int compass = AppTheme.IsMobile && !_headingCompass.CompactKey ? 84 : 48;
                _headingCompass.CustomMinimumSize = AppTheme.Size(compass, compass);
            }
            if (_mobileInstrumentHost != null)
            {
                _mobileInstrumentHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                _mobileInstrumentHost.AddThemeConstantOverride("margin_left",
                    edge + GarleZa.UI.UiSafeArea.InsetsPx().Item1);
                _mobileInstrumentHost.AddThemeConstantOverride("margin_right",
                    Mathf.RoundToInt(FlightHudRail.InstrumentRightInsetPx()));
                _mobileInstrumentHost.AddThemeConstantOverride("margin_top",
                    FlightHudRail.TopEdgePx());
                _mobileInstrumentHost.AddThemeConstantOverride("margin_bottom",
                    Mathf.RoundToInt(FlightControls.BottomEdgeInsetPx()));
                _mobileInstrumentColumn?.AddThemeConstantOverride("separation",
                    Mathf.RoundToInt(AppTheme.S(8f)));
                _mobileInstrumentRow?.AddThemeConstantOverride("separation",
                    Mathf.RoundToInt(AppTheme.S(8f)));
                bool splitInstruments = FlightHudRail.SplitColumns;
                if (_mobileInstrumentRow != null)
                    _telemetry?.PlaceCompass(
                        _mobileInstrumentRow, TouchCompassBeside(splitInstruments));
                if (_targetPanelHost != null)
                {
                    _targetPanelHost.CustomMinimumSize = AppTheme.Size(
                        TargetHostMinWidth, 0f);
                    if (splitInstruments) PlaceLandscapeTargetHost();
                    else
                    {
                        _targetPanelHost.SizeFlagsHorizontal = _touchTargetInRow
                        ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ShrinkBegin;
                        _targetPanelHost.AddThemeConstantOverride("margin_top", 0);
                    }
                }
            }
            else if (_telemetryHost != null)
            {
                _telemetryHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopLeft);
                _telemetryHost.GrowHorizontal = Control.GrowDirection.End;
                _telemetryHost.AddThemeConstantOverride("margin_right", 0);
                _telemetryHost.AddThemeConstantOverride("margin_left", edge);
                _telemetryHost.AddThemeConstantOverride("margin_top",
                    stripReal ? stripBandPx : offset);
            }
            if (_targetPanelHost != null && _mobileInstrumentHost == null)
            {
                _targetPanelHost.AddThemeConstantOverride("margin_left", 0);
                _targetPanelHost.AddThemeConstantOverride("margin_right",
                    stripReal ? edge : edge + (int)AppTheme.S(60f));
                _targetPanelHost.AddThemeConstantOverride("margin_top",
                    stripReal ? stripBandPx : offset);
            }
            if (_pauseButtonHost is FlightHudRail rail)
            {
                rail.RefreshResponsiveLayout();
            }
            else if (_pauseButtonHost != null)
            {
                _pauseButtonHost.AddThemeConstantOverride("margin_right", edge);
                _pauseButtonHost.AddThemeConstantOverride("margin_top", offset);
            }
            _telemetry?.RefreshResponsiveLayout();
            _heatWarnings?.RefreshResponsiveLayout();
            _deckHeatWarnings?.RefreshResponsiveLayout();
            _scriptStatusPanel?.RefreshResponsiveLayout();
            // Every top-strip key that is a deck icon key gets its strip size.
            foreach (var key in new BaseButton[] { _pauseButton, _chatButton,
                _connectionButton, _scriptStatusButton, _mapFilterButton, _mapGravityButton, _mapStarIndexButton, _stationButton, _navCancelButton,
                _maneuverInfoButton, _manualNavButton, _missionsButton })
                if (key is GarleZa.UI.Hud.DeckIconKey deckKey) SizeTopKey(deckKey);
        }

        /// <summary>
        /// Keeps the world at a constant scale across a display rotation. Flight
        /// zoom is normalised to the short edge, so when the short edge changes
        /// the zoom is scaled by the same ratio (the ceiling raised to match if
        /// needed).
        /// </summary>
        private void KeepWorldScaleAcrossRotation()
        {
            var view = GarleZa.UI.AppTheme.ViewportSize;
            float shortSide = Mathf.Min(view.X, view.Y);
            if (shortSide <= 0f) return;
            if (_layoutShortSide > 0f && Mathf.Abs(shortSide - _layoutShortSide) > 1f)
                SetCameraZoom(_effectiveZoom * shortSide / _layoutShortSide,
                    System.Math.Max(_interactiveMaxZoom, _effectiveZoom));
            _layoutShortSide = shortSide;
        }

        private void UpdateScriptStatusButton()
        {
            if (_scriptStatusButton == null) return;
            // The status key is the way back into the automation view once it was closed.
            bool show = ActiveAutomation != null && _touchDeck == null &&
                (FlightDeckHostsAutomation
                    ? !_flightDeck.Controller.IsShowing("automation")
                    : _scriptStatusPanel?.ClosedByUser == true);
            if (_scriptStatusButton.Visible != show) _scriptStatusButton.Visible = show;
        }

        private void UpdateNavCancelButton()
        {
            bool flying = _world?.ActiveVessel.Kind == VesselKind.Spaceplane;
            bool show = !flying && _world != null && (_world.NavTargetBodyId != null ||
                _world.NavTargetVesselId != null ||
                _world.Navigation.LagrangeTarget != null ||
                _world.StellarTarget != null) &&
                !NavigationWindowShown();
            if (_navCancelButton != null && _navCancelButton.Visible != show) _navCancelButton.Visible = show;
            bool manual = _world != null && _manualNavigation.ShowsFor(_world);
            if (_manualNavButton != null)
            {
                bool offered = show && ManualNavigationSession.Offered(_world);
                if (_manualNavButton.Visible != offered) _manualNavButton.Visible = offered;
                // Lit while the manual-navigation console is on screen.
                _manualNavButton.Lamp = manual
                    ? GarleZa.UI.Hud.DeckAnnunciator.Lamp.On
                    : GarleZa.UI.Hud.DeckAnnunciator.Lamp.Off;
            }
            if (_chatButton != null && _chatButton.Visible != _session.IsNetworked)
                _chatButton.Visible = _session.IsNetworked;
            bool burnInfo = show && !manual;
            if (_maneuverInfoButton != null && _maneuverInfoButton.Visible != burnInfo)
                _maneuverInfoButton.Visible = burnInfo;
            // The heading compass is hidden on the desktop HUD and while flying a spaceplane.
            if (_headingCompass != null)
                _headingCompass.Visible = !AppTheme.UseDesktopFlightHud && !flying;
        }

        private static string ChatTooltip()
        {
            // The word plus the key bound to it, or the bare word when nothing is bound.
            var settings = Bootstrap.Instance?.Settings;
            if (settings != null)
            {
                string binding = GameKeyMap.BindingLabelFor(settings, "chat_open");
                if (!string.IsNullOrEmpty(binding))
                    return GarleZa.UI.TooltipKeys.Compose(GarleZa.Loc.T("Chat"), binding);
            }
            return GarleZa.Loc.T("Chat");
        }

        /// <summary>Whether the player's viewed vessel is currently unreachable by command:
        /// absent from the world, not controllable, blacked out, or with its command
        /// switch dark.</summary>
        private bool ActiveVesselHasLostSignal()
        {
            return !_world.ContainsVessel(_activeVessel)
                || !VesselKindPolicy.IsControllable(_activeVessel)
                || VesselPower.IsBlackedOut(_activeVessel)
                || CommandSwitch.IsDark(_activeVessel);
        }

        /// <summary>True when another player's input — not the local one — is on the view's
        /// wheel right now: the vessel is remotely controlled, or this client is
        /// spectating it.</summary>
        private bool ActiveVesselFlownByOtherPlayer()
            => _session.IsNetworked && (_session.IsRemotelyControlled(_activeVessel)
                || _session.SpectatingVesselId == _activeVessel.Id);

        /// <summary>This vessel's own command link — one
        /// <see cref="CommNetwork.Query"/> per vessel and sim time, cached across the
        /// several probes of the same answer.</summary>
        private CommLink ActiveCommLink()
        {
            if (_commLinkVessel == _activeVessel && _commLinkSimTime == _world.SimTime)
                return _commLink;
            _commLinkVessel = _activeVessel;
            _commLinkSimTime = _world.SimTime;
            var answer = !_world.ContainsVessel(_activeVessel)
                ? default : CommNetwork.Query(_world, _activeVessel);
            // A networked session keeps each vessel's failsafe on the session;
            // offline it comes from the vessel's last link.
            CommFailSafe failSafe = _session.IsNetworked
                ? _session.CommFailSafeOf(_activeVessel)
                : CommNetwork.LastLinkOf(_activeVessel).FailSafe;
            _commLink = answer.HasControl ? answer : answer with { FailSafe = failSafe };
            return _commLink;
        }

        /// <summary>Feeds every state the controls panel's lock tells apart this
        /// frame: guidance, blackout, an unreadable or spectated vessel, and a
        /// command link that refuses commands.</summary>
        private void SyncFlightControlAvailability(bool guidanceLocked)
        {
            bool blackedOut = VesselPower.IsBlackedOut(_activeVessel)
                || CommandSwitch.IsDark(_activeVessel);
            bool unreadable = !_world.ContainsVessel(_activeVessel)
                || !VesselKindPolicy.IsControllable(_activeVessel);
            bool spectating = _session.IsNetworked
                && _session.SpectatingVesselId == _activeVessel.Id;
            CommLink link = ActiveCommLink();
            bool deadLink = CommLinkText.Shows(link);
            _controls.Controller.ControlsLocked = guidanceLocked || blackedOut;
            _controls.Controller.SpectatorLocked = unreadable || spectating;
            _controls.Controller.LinkLocked = deadLink;
            _controls.Controller.FlownByOtherPlayer = ActiveVesselFlownByOtherPlayer();
            _stagingPanel.Controller.Locked = unreadable || spectating || deadLink;
            if (_scriptStatusPanel != null)
            {
                _scriptStatusPanel.LinkLocked = deadLink;
                _scriptStatusPanel.ClockPaused =
                    _sim.TimeWarp.EffectiveRate == 0.0;
            }
            _blackoutOverlay.Link = link;
            // Nothing live to transfer into or out of a dark or unreadable ship:
            // the fuel HUD dims and the transfer overlay is suppressed.
            bool havenInert = blackedOut || unreadable;
            _fuelHud.TelemetryLocked = havenInert;
            _fuelTransferOverlay.Suppressed = havenInert;
        }
        /// <summary>Articulated-joint rotation input, in [-1, 1]; 0 on any frame the
        /// controls are locked, another player flies the vessel, physical controls
        /// are unavailable at this warp, or arm control is not active.</summary>
        private double ReadJointRotationInput()
        {
            if (_controls.Controller.ControlsLocked || _controls.Controller.SpectatorLocked
                || _controls.Controller.FlownByOtherPlayer || !_sim.TimeWarp.PhysicalControlsAvailable
                || !ArticulatedJointControl.IsArmControlActive(_activeVessel))
                return 0.0;
            // Right minus left, plus the on-screen joint buttons.
            return System.Math.Clamp(
                (Input.IsActionPressed(ActJointRight, false) ? 1.0 : 0.0)
                - (Input.IsActionPressed(ActJointLeft, false) ? 1.0 : 0.0)
                + _controls.Controller.JointButtonAxis(), -1.0, 1.0);
        }

        /// <summary>
        /// Opens the non-blocking window that calibrates where the vessel's nose sits
        /// for SAS. The placement is this vessel's held
        /// <see cref="VesselState.SasCalibration"/>, sent to the sim on the next step.
        /// </summary>
        public void OpenSasCalibration()
        {
            if (_sasCalibrationDialog != null && GodotObject.IsInstanceValid(_sasCalibrationDialog)) return;
            if (_activeVessel.Kind == VesselKind.Spaceplane) return;
            // Offline, the simulation parks at the calibration warp step while the
            // window is open; the previous step comes back when it closes.
            if (!_session.IsNetworked && _sim.TimeWarp.CommandedIndex != CalibrationWarpIndex)
            {
                _sasCalibrationResumeWarpIndex = _sim.TimeWarp.CommandedIndex;
                _sim.TimeWarp.SetCommandedIndex(CalibrationWarpIndex);
            }
            // The calibration view shows the vessel, not the map.
            if (_mapView.Visible) ToggleMapMode();
            FitActiveVesselFrame(0.8, 3.0, MaxFocusFitZoom);
            _sasCalibrationView = true;
            _sasCalibrationVesselId = _activeVessel.Id;
            _sasCalibrationDraft = PendingSasCalibration();
            RefreshGameUiVisibility();
            var panel = new SasCalibrationPanel
            {
                GetContext = () => new SasCalibrationPanel.Context(null,
                    _sasCalibrationDraft ?? PendingSasCalibration(), false, true, 0.0),
                SetCalibration = (double? calibration) =>
                {
                    double value = SasCalibrationAngle.Normalize(calibration.GetValueOrDefault());
                    _sasCalibrationDraft = value;
                    _sasCalibrationSubmit = value;
                },
            };
            var modal = UiModal.OpenNonBlocking(
                _hudLayer, GarleZa.Loc.T("CALIBRATE SAS"),
                AppTheme.IsMobile ? 248 : 272,
                true,
                UiModal.Placement.Right);
            modal.UseCompactHeaderSpacing();
            modal.Content.AddChild(panel);
            modal.EnableHeaderDrag();
            _sasCalibrationDialog = modal;
            modal.Closing += panel.CommitPendingEdit;
            modal.Closed += () =>
            {
                // A deposed modal's own close arrives after a newer one opened.
                if (_sasCalibrationDialog != modal) return;
                _sasCalibrationDialog = null;
                _sasCalibrationView = false;
                _sasCalibrationDraft = null;
                RefreshGameUiVisibility();
                if (_sasCalibrationResumeWarpIndex is int warpIndex
                    && _sim.TimeWarp.CommandedIndex == CalibrationWarpIndex)
                {
                    _sim.TimeWarp.SetCommandedIndex(warpIndex);
                }
                _sasCalibrationResumeWarpIndex = null;
            };
        }

        /// <summary>The vessel's latest displayed placement: a reset waiting for the next
        /// step, else a pending sim request, else the placement the vessel is holding.</summary>
        private double PendingSasCalibration() =>
            _sasCalibrationSubmit
            ?? _sim.Input.SasCalibrationRequest
            ?? _activeVessel.State.SasCalibration;

        /// <summary>Forwards a button's reset or center to the sim, next step — where the
        /// player's own flight controls are already delivered.</summary>
        private void SubmitSasCalibration()
        {
            if (_sasCalibrationSubmit is not { } calibration) return;
            _sasCalibrationSubmit = null;
            // The window might have been left open across a vessel switch: never write
            // one vessel's number into another.
            if (_activeVessel.Id != _sasCalibrationVesselId) return;
            _sim.Input.SasCalibrationRequest = calibration;
        }

        private void CloseTopActionMenu()
        {
            for (int index = _hudLayer.GetChildCount() - 1; index >= 0; index--)
            {
                if (_hudLayer.GetChild(index) is not UiModal modal) continue;
                _hudLayer.RemoveChild(modal);
                modal.QueueFree();
                return;
            }
        }

        private int CountActionMenus()
        {
            int count = 0;
            foreach (var child in _hudLayer.GetChildren())
                if (child is UiModal) count++;
            return count;
        }

        private void ToggleTouchSasModeMenu(GarleZa.UI.AttitudeDial dial)
        {
            if (_world?.ActiveVessel == null || _sim == null) return;
            if ((ActiveAutomation?.LocksPlayerControl ?? false) || _controls.Controller.LinkLocked) return;
            if (_touchSasMenu == null)
            {
                _touchSasMenu = new SasModeMenu
                {
                    ModeSelected = _sasAim.Request,
                    TurnedOff = () => _sim.Input.SasToggle = true,
                    ManeuverDirection = () => _sasAim.ManeuverDirection(_sim.State),
                    OffsetSelected = angle => _sim.Input.SasAngleOffsetRequest = angle,
                    OffsetGetter = () =>
                        _sim.Input.SasAngleOffsetRequest
                        ?? _sim.State.ActiveVessel.State.SasAngleOffset,
                    AscentAltitudeSelected = metres => _sim.Input.SasAscentAltitudeRequest = metres,
                    AscentAltitudeGetter = () =>
                        _sim.Input.SasAscentAltitudeRequest
                        ?? _sim.State.ActiveVessel.State.SasAscentAltitudeMetres,
                    Locked = () => (ActiveAutomation?.LocksPlayerControl ?? false)
                        || _controls.Controller.LinkLocked,
                };
                _hudLayer.AddChild(_touchSasMenu);
            }
            if (_touchSasMenu.Visible)
            {
                _touchSasMenu.Close();
                return;
            }
            // The menu opens above the dial, and above the attitude readout too
            // unless the dial is the compact one.
            var anchor = dial.GetGlobalRect();
            if (!dial.CompactKey)
            {
                var ball = _telemetry?.ReadoutGlobalRect();
                if (ball != null) anchor = anchor.Merge(ball.Value);
            }
            _touchDeck?.Controller.Close();
            _touchSasMenu.ExpandedDialSource = dial;
            _touchSasMenu.OpenAbove(anchor, _sim.State);
        }
        // Records every polled action's first press this frame, so a press that lands
        // in a dropped frame is still seen by the handlers that poll for it.
        private void LatchPressesForDroppedFrame()
        {
            foreach (var action in PolledPressActions)
                if (Input.IsActionJustPressed(action)) _pressesFromDroppedFrames.Add(action);
        }

        /// <summary>
        /// A one-shot press detector that also answers for a press latched by
        /// <see cref="LatchPressesForDroppedFrame"/>.
        /// </summary>
        private bool HotkeyJustPressed(StringName action)
            => Input.IsActionJustPressed(action)
            || (_pressesFromDroppedFrames.Count > 0 && _pressesFromDroppedFrames.Contains(action));

    }
}
