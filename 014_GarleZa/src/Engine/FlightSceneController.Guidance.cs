/*
 * Builds and drives the in-flight guidance overlay for story, training and sponsored missions.
 * BuildFlightGuidance picks the mission and wires the overlay to controller callbacks for layout
 * insets, areas to avoid, focus rings, step completion and training commits. The focus resolvers
 * turn a step's FocusKind and FocusKey into a screen rect or a concrete button, and
 * IsFlightGuidanceComplete tests the step key against recorded actions and world and vessel state.
 * FeedMissionCard scans new sim events for mission completions, while SyncGuidanceParts keeps
 * _guidancePartIds, the parts to highlight, in step with the current step.
 */
using Godot;
using GarleZa.UI;
using System;
using System.Linq;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Leaves the HUD untouched unless a mission resolves. Otherwise it hooks the controller's
    /// GuidanceAction event and adds one overlay whose callbacks all read controller state lazily,
    /// so they follow later layout changes.
    /// </summary>
    private void BuildFlightGuidance(Control hud)
    {
        // Outside training, an active career program means no guided flight.
        if (!_world.Progression.IsTraining && _world.Progression.Program != null)
        {
            return;
        }
        // Outside story mode, guidance needs a live training or sponsored session.
        if (!_world.Progression.IsStory && _trainingSession == null && _sponsoredSession == null)
        {
            return;
        }
        var acceptedId = _world.Progression.AcceptedMissionId;
        // A sponsored session wins over training, and training wins over the accepted mission. For
        // example, with both sessions null and acceptedId set, the stock catalog lookup supplies
        // the mission, and an unknown id leaves it null.
        var mission = _sponsoredSession?.Mission ?? _trainingSession?.Mission
            ?? (acceptedId == null
                ? null
                : GarleZa.Core.Career.CareerCatalog.Stock.Missions.TryById(acceptedId));
        if (mission == null)
        {
            return;
        }
        // Any live navigation target (orbiting body OR vessel) — used for the
        // portrait top inset.
        var hasNavTarget = _world.NavTargetBodyId != null
            || _world.NavTargetVesselId != null;
        // Computed once and shared by the closure and the overlay, so both agree on whether the
        // mission card is hidden.
        var cardHidden = GarleZa.Core.Career.ScenarioMissionControl.ShouldHideCard(mission);
        // The overlay's callbacks for this mission and card, in one scope.
        var guidance = new TrainingGuidanceClosure { controller = this, mission = mission, cardHidden = cardHidden };
        _controls.Controller.GuidanceAction += guidance.RecordAction;
        // The coast label and coast action are wired only for training sessions; story and
        // sponsored flights get null for both.
        _guidanceOverlay = new GarleZa.UI.GuidanceOverlay
        {
            Mission = mission,
            ResolveCoastActionLabel = _trainingSession != null ? guidance.CoastLabel : null,
            OnCoastAction = _trainingSession != null ? guidance.StartCoast : null,
            SolarSystemScale = _world.SolarSystem.LengthScale,
            CardHidden = cardHidden,
            DeckStyle = true,
            WindowHosting = _flightDeck != null && !_flightDeck.Controller.Layout.Simple,
            AnchorLeft = true,
            ResolveTopPixels = () =>
            {
                // Without telemetry there is no readout to sit below, so the top is left to the
                // overlay.
                if (_telemetry == null)
                {
                    return null;
                }
                // Mobile readout bounds take precedence over the telemetry readout. The card's top
                // goes to the readout's bottom edge: a rect at Y 20 with height 40 gives 60, and a
                // zero-height rect gives null.
                var reading = MobileHudReadoutBounds?.Invoke()
                    ?? _telemetry.ReadoutGlobalRect();
                return reading is { Size.Y: > 0 } rect ? rect.End.Y : null;
            },
            IsPanelOccluded = guidance.OverlapsTouchUi,
            ResolveInterruption = guidance.WaitingStep,
            ResolveLeftInsetPixels = guidance.GuidanceLeftPx,
            ResolveRightInsetPixels = guidance.GuidanceRightInsetPx,
            TopInset = hasNavTarget && AppTheme.IsMobile
                && AppTheme.IsPortrait ? 76 : 0,
            PreferLeftOnShortLandscape = true,
            CompletedStepIds = _world.FlightGuidanceCompletedStepIds,
            ResolveFallback = guidance.CurrentObjective,
            ResolveFocus = ResolveFlightGuidanceFocus,
            ResolveFocusButton = ResolveFlightGuidanceButton,
            FocusTracksWorld = step => step.FocusKind is Core.Missions.GuidanceFocusKind.WorldTarget,
            ResolveAvoidRect = FlightGuidanceAvoidRect,
            ResolveSecondaryAvoidRect = () =>
                _mapView != null && _mapView.Visible ? _mapView.GetGlobalRect() : null,
            ResolveBottomAvoidRect = FlightGuidanceBottomAvoidRect,
            IsComplete = IsFlightGuidanceComplete,
            OnCompleted = step =>
            {
                // Commits only when the step just reported is the most recently appended completed
                // id, that is, the step that finished the list.
                if (_trainingSession != null
                    && _world.FlightGuidanceCompletedStepIds.Last() == step.Id)
                {
                    try
                    {
                        _trainingSession.CommitIfCompleted();
                    }
                    catch (Exception ex)
                    {
                        // Commit failures are shown to the player instead of escaping the overlay
                        // callback.
                        ShowMissionReturnError(ex.Message);
                    }
                }
            },
            OnCurrentChanged = guidance.OnStepChanged,
        };
        hud.AddChild(_guidanceOverlay);
    }

    /// <summary>With split mobile columns, keep the card clear of the deck's
    /// handle tab and the visible stage fuel HUD.</summary>
    private Rect2? FlightGuidanceBottomAvoidRect()
    {
        // Only the split mobile column layout has a bottom obstacle.
        if (!FlightHudRail.SplitColumns)
        {
            return null;
        }
        // A zero-width handle tab counts as absent.
        Rect2? rect = _touchDeck?.Controller.HandleTabRect is { Size.X: > 0f } tab
            ? tab : null;
        if (_fuelHud is { } fuel && fuel.IsVisibleInTree())
        {
            var panel = fuel.GetGlobalRect();
            // Merge yields the smallest rect holding both. A tab at (0,500,80,40) and a panel at
            // (0,400,200,60) give (0,400,200,140).
            rect = rect.HasValue ? rect.Value.Merge(panel) : panel;
        }
        return rect;
    }

    /// <summary>Merge every visible occupied HUD surface; the overlay only
    /// deconflicts while one of these rects is on-screen.</summary>
    private Rect2? FlightGuidanceAvoidRect()
    {
        // Starts from the target panel and grows by each visible surface, so the result is null
        // only when none is showing.
        Rect2? rect = _targetPanel is { } target && target.IsVisibleInTree()
            ? target.GetGlobalRect() : null;
        if (_gravityAssistPanel is { } gravity && gravity.IsVisibleInTree())
        {
            var panel = gravity.GetGlobalRect();
            rect = rect.HasValue ? rect.Value.Merge(panel) : panel;
        }
        // Mobile landscape: the telemetry readout is occupied as well.
        if (AppTheme.IsMobile && !AppTheme.IsPortrait)
        {
            // Uses the same readout source as the overlay's top inset, so the two agree in
            // landscape.
            var readout = MobileHudReadoutBounds?.Invoke()
                ?? _telemetry.ReadoutGlobalRect();
            if (readout is { } bounds)
            {
                rect = rect.HasValue ? rect.Value.Merge(bounds) : bounds;
            }
        }
        // Touch instrument blocks join the union whenever that helper reports one.
        if (TouchInstrumentBlockRect() is { } instruments)
        {
            rect = rect.HasValue ? rect.Value.Merge(instruments) : instruments;
        }
        return rect;
    }

    /// <summary>
    /// Returns the rect the focus ring surrounds for a step; null means no ring is drawn.
    /// </summary>
    private Rect2? ResolveFlightGuidanceFocus(GarleZa.Core.Missions.GuidanceStepDef step)
    {
        switch (step.FocusKind)
        {
            case GarleZa.Core.Missions.GuidanceFocusKind.FlightControl:
                return FlightControlGuidanceRect(step);
            case GarleZa.Core.Missions.GuidanceFocusKind.HudReadout:
                // HudReadout steps try the mobile readout first, then the controller's "altitude"
                // rect, then the telemetry altitude rect.
                return MobileHudReadoutBounds?.Invoke()
                    ?? _controls.Controller.GuidanceRect("altitude")
                    ?? _telemetry.GuidanceAltitudeRect();
            case GarleZa.Core.Missions.GuidanceFocusKind.MapMarker:
                // Map marker steps ring the whole map view.
                return _mapView.GetGlobalRect();
            // With the map open, a world-target step points at the map toggle so the player
            // returns to flight view first. A key such as "vessel:probe-1" looks up vessel
            // "probe-1"; any other non-part key falls back to the nav target vessel.
            case GarleZa.Core.Missions.GuidanceFocusKind.WorldTarget:
                // Part targets are highlighted on the vessel itself, so no
                // focus ring is drawn for them.
                return _mapView.Visible
                    ? NormalViewGuidanceRect()
                    : IsGuidancePartTarget(step.FocusKey)
                        ? null
                        : step.FocusKey is { } vesselKey
                            && vesselKey.StartsWith("vessel:", StringComparison.Ordinal)
                        ? VesselGuidanceRect(vesselKey["vessel:".Length..])
                        : TargetVesselGuidanceRect();
            default:
                return null;
        }
    }

    /// <summary>
    /// Prefers the visible desktop map button and otherwise asks the controller for its "map_close"
    /// rect.
    /// </summary>
    private Rect2? NormalViewGuidanceRect() =>
        _desktopMapButton is { Visible: true } && _desktopMapButton is { }
            ? _desktopMapButton.GetGlobalRect()
            : _controls.Controller.GuidanceRect("map_close");

    /// <summary>
    /// Returns the actual button tied to a step, or null when the step has no single button. Only
    /// FlightControl steps, and world-target steps while the map is open, can get one.
    /// </summary>
    private BaseButton? ResolveFlightGuidanceButton(GarleZa.Core.Missions.GuidanceStepDef step)
    {
        // While the map is open a world-vessel step points at the map close
        // control instead.
        var key = step.FocusKind == Core.Missions.GuidanceFocusKind.WorldTarget && _mapView.Visible
            ? "map_close"
            : step.FocusKind == Core.Missions.GuidanceFocusKind.FlightControl ? step.FocusKey : null;
        if (key == null)
        {
            return null;
        }
        // A "map_close" control step with the map already closed has nothing to point at.
        if (key == "map_close" && !_mapView.Visible)
        {
            return null;
        }
        // The desktop map button serves the open and close keys alike.
        if ((key is "map" or "map_open" or "map_close") && _desktopMapButton is { Visible: true })
        {
            return _desktopMapButton;
        }
        if (key == "goals" && _missionsButton is { Visible: true })
        {
            return _missionsButton;
        }
        if (key == "pause" && _pauseButton is { Visible: true })
        {
            return _pauseButton;
        }
        if (key == "maneuver_info" && _maneuverInfoButton is { Visible: true })
        {
            return _maneuverInfoButton;
        }
        // Staging points at the panel's fire button when the panel exposes one.
        if (key == "stage" && _stagingPanel.Controller.GuidanceFireButton() is { } firing)
        {
            return firing;
        }
        if (key is "sas_prograde" or "sas_retrograde" or "sas_ascent" or "sas_target" or "sas_maneuver"
            && AppTheme.IsMobile
            && _headingCompass is { Visible: true })
        {
            // Reference compass owns heading — no engineering SAS ring.
            return null;
        }
        // The controller's control is returned only if it is a BaseButton; other control types
        // give null.
        return _controls.Controller.GuidanceControl(key) as BaseButton;
    }

    /// <summary>
    /// Follows the same key order as ResolveFlightGuidanceButton, adds "warp", and falls back to
    /// the controller's rect for any other key.
    /// </summary>
    private Rect2? FlightControlGuidanceRect(
        GarleZa.Core.Missions.GuidanceStepDef step)
    {
        if (step.FocusKey == "map_close")
        {
            // Mirrors the button resolver: the close ring exists only while the map is open.
            return _mapView.Visible ? NormalViewGuidanceRect() : null;
        }
        if (step.FocusKey == "goals" && _missionsButton is { Visible: true })
        {
            return _missionsButton.GetGlobalRect();
        }
        if (step.FocusKey is "map" or "map_open"
            && _desktopMapButton is { Visible: true })
        {
            return _desktopMapButton.GetGlobalRect();
        }
        if (step.FocusKey == "pause" && _pauseButton is { Visible: true })
        {
            return _pauseButton.GetGlobalRect();
        }
        if (step.FocusKey == "maneuver_info"
            && _maneuverInfoButton is { Visible: true })
        {
            return _maneuverInfoButton.GetGlobalRect();
        }
        if (step.FocusKey == "warp" && _warpHud is { Visible: true })
        {
            return _warpHud.GetGlobalRect();
        }
        if (step.FocusKey == "stage"
            && _stagingPanel.Controller.GuidanceFireRect() is { } firing)
        {
            // The part-icon fire pad, not the whole panel: in TouchDeck
            // the panel spans the screen (an edge-sliver ring read as a
            // mis-sized effect).
            return firing;
        }
        if (step.FocusKey is "sas_prograde" or "sas_retrograde" or "sas_ascent"
                or "sas_target" or "sas_maneuver"
            && AppTheme.IsMobile
            && _headingCompass is { Visible: true })
        {
            // Target the reference compass — the engineering SAS deck is
            // off-screen on TouchDeck.
            return _headingCompass.GetGlobalRect();
        }
        return _controls.Controller.GuidanceRect(step.FocusKey);
    }

    /// <summary>A world vessel is only pointed at while its on-screen size lies
    /// between the touch pan slop and a stock pin's width; outside that range
    /// the overlay stays quiet rather than point at empty space.</summary>
    private bool GuidanceWorldMarkerVisible(GarleZa.Core.Sim.Vessel? vessel)
    {
        if (vessel == null)
        {
            return false;
        }
        // Approximate on-screen width in pixels under the current zoom.
        var approxWidthPx = Math.Max(vessel.Width, vessel.Height) * _effectiveZoom;
        return approxWidthPx >= AppTheme.S(TouchCameraPanSlopPx)
            && approxWidthPx <= AppTheme.S(180f);
    }

    private Rect2? TargetVesselGuidanceRect()
    {
        // With no targeted vessel there is nothing to ring.
        if (_world.NavTargetVesselId is not { } targetId)
        {
            return null;
        }
        return VesselGuidanceRect(targetId);
    }

    private Rect2? VesselGuidanceRect(string vesselId)
    {
        // Too small or too large on screen, or unknown to the world, gives no ring.
        if (!GuidanceWorldMarkerVisible(_world.ById(vesselId)))
        {
            return null;
        }
        // A vessel with no rails sprite has no screen position to point at.
        if (!_railsSprites.TryGetValue(vesselId, out var sprite))
        {
            return null;
        }
        var center = sprite.GetGlobalTransformWithCanvas().Origin;
        var width = AppTheme.S(42f);
        var height = AppTheme.S(ScreenshotTapRadiusPx);
        // Centered on the sprite's canvas origin, the rect is 2·S(42) wide and twice the scaled
        // tap radius tall. At scale 1 with a center X of 400, it spans X 358 to 442.
        return new Rect2(center.X - width, center.Y - height, width * 2f, height * 2f);
    }

    /// <summary>
    /// Polled by the overlay. The key is CompletionKey, or FocusKey when that is null, and checks
    /// run in order until one returns true; a null key always ends false.
    /// </summary>
    private bool IsFlightGuidanceComplete(GarleZa.Core.Missions.GuidanceStepDef step)
    {
        var key = step.CompletionKey ?? step.FocusKey;
        // A recorded action is removed as it is read, so it satisfies one check only. Because this
        // runs first, any recorded key completes regardless of the state tests below.
        if (key != null && _guidanceActions.Remove(key))
        {
            return true;
        }
        // For example, "objective:dock" completes once the accepted mission's state lists "dock"
        // as satisfied.
        if (key != null && key.StartsWith("objective:", StringComparison.Ordinal)
            && _world.Progression.AcceptedMissionId is { } objectiveMissionId
            && _world.MissionStates.TryGetValue(objectiveMissionId, out var objectiveState)
            && objectiveState.SatisfiedObjectiveIds.Contains(
                key["objective:".Length..]))
        {
            return true;
        }
        // Rendezvous: every approach step completes on physical range.
        if (key != null && key.StartsWith("nav_range:", StringComparison.Ordinal)
            && double.TryParse(
                key["nav_range:".Length..],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var threshold)
            && _world.NavTargetVesselId is { } rdvTargetId
            && _world.ById(rdvTargetId) is { } rdvTarget
            && rdvTarget.PrimaryBody == _activeVessel.PrimaryBody
            && (rdvTarget.State.Position - _activeVessel.State.Position).Length <= threshold)
        {
            return true;
        }
        // The match-velocity step completes once the maneuver plan reaches
        // that phase.
        if (key == "maneuver_phase:match_velocity")
        {
            // Uses the stored maneuver plan when there is one and otherwise resolves a fresh plan
            // from the world.
            return (_world.ManeuverPlan ?? Core.Orbit.ManeuverSystem.Resolve(_world)).Phase
                == Core.Orbit.ManeuverPhase.MatchVelocity;
        }
        if (key == "sas_target"
            && _activeVessel.State.SasEnabled
            && _activeVessel.State.SasMode == Core.Sim.SasHoldMode.Target)
        {
            return true;
        }
        // Encounter: either already inside the target body's sphere of
        // influence, or the maneuver resolver reports a locked encounter.
        if (key == "encounter")
        {
            // Already orbiting the targeted body counts as an encounter without consulting the
            // plan.
            if (_world.NavTargetBodyId is { } encounterTargetId
                && _activeVessel.PrimaryBody.Id == encounterTargetId)
            {
                return true;
            }
            return (_world.ManeuverPlan ?? Core.Orbit.ManeuverSystem.Resolve(_world))
                .Phase == Core.Orbit.ManeuverPhase.Encounter;
        }
        if (key != null && key.StartsWith("deployable:", StringComparison.Ordinal))
        {
            // "deployable:" keys match the exact id in the active vessel's deployed set.
            return _activeVessel.State.DeployedDeployableIds.Contains(
                key["deployable:".Length..]);
        }
        // Fuel-transfer steps complete on the selected source or destination tank.
        if (key != null && key.StartsWith("fuel-source-tail:", StringComparison.Ordinal))
        {
            // The tail keys match id suffixes: "fuel-source-tail:tankA" accepts any source tank id
            // ending in "tankA". Only fuel transfers count, not other resources.
            return _world.FuelTransfer is { Kind: Core.Sim.TransferResource.Fuel, SourceTankInstanceId: { } sourceId }
                && sourceId.EndsWith(key["fuel-source-tail:".Length..], StringComparison.Ordinal);
        }
        if (key != null && key.StartsWith("fuel-dest-tail:", StringComparison.Ordinal))
        {
            return _world.FuelTransfer is { Kind: Core.Sim.TransferResource.Fuel, DestTankInstanceId: { } destTailId }
                && destTailId.EndsWith(key["fuel-dest-tail:".Length..], StringComparison.Ordinal);
        }
        if (key != null && key.StartsWith("fuel-dest:", StringComparison.Ordinal))
        {
            // "fuel-dest:" requires the whole destination id to match.
            return _world.FuelTransfer is { Kind: Core.Sim.TransferResource.Fuel, DestTankInstanceId: { } destId }
                && destId == key["fuel-dest:".Length..];
        }
        if (key == "rcs" && _activeVessel.State.RcsEnabled)
        {
            return true;
        }
        if (key is "engine" or "engine_on" && _activeVessel.State.EngineOn)
        {
            return true;
        }
        if (key == "engine_off" && !_activeVessel.State.EngineOn)
        {
            return true;
        }
        // Throttle must exceed 5%, so a throttle of exactly 0.05 does not count.
        if (key == "throttle" && _activeVessel.State.Throttle > 0.05)
        {
            return true;
        }
        // Map open/close is interface navigation, not a flight command, so it
        // does not enter the controller command stream — but the
        // guided-flight contract still wants the close step to read "done"
        // once the player has opened and returned.
        if (key is "map" or "map_open" && _mapView.Visible)
        {
            return true;
        }
        if (key == "map_close" && !_mapView.Visible)
        {
            return true;
        }
        // Chute steps complete on deployment state: open (default), fully
        // open, or fully open or cut.
        if (key is "parachute" or "parachute_semi" or "parachute_full"
            or "parachute_full_or_cut")
        {
            // One parachute meeting the condition is enough. With no parachutes the loop finds
            // nothing and the key falls through to false.
            foreach (var state in _activeVessel.State.ParachuteState.Values)
            {
                var isComplete = key switch
                {
                    "parachute_full" => GarleZa.Core.Rocket.Parts.ParachuteStates.IsFull(state),
                    "parachute_full_or_cut" => GarleZa.Core.Rocket.Parts.ParachuteStates.IsFull(state)
                        || GarleZa.Core.Rocket.Parts.ParachuteStates.IsSpent(state),
                    _ => GarleZa.Core.Rocket.Parts.ParachuteStates.IsOpen(state),
                };
                if (isComplete)
                {
                    return true;
                }
            }
        }
        // "nav_target" completes once the accepted mission is in progress or has its "dock"
        // objective satisfied.
        if (key == "nav_target"
            && _world.Progression.AcceptedMissionId is { } progressionMissionId
            && _world.MissionStates.TryGetValue(progressionMissionId, out var mission)
            && (mission.Status == GarleZa.Core.Missions.MissionStatus.InProgress
                || mission.SatisfiedObjectiveIds.Contains("dock")))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Walks sim events from the cursor's read index to the end of the list and reacts only to
    /// MissionCompletedEvent entries.
    /// </summary>
    private void FeedMissionCard()
    {
        if (_missionCard == null)
        {
            return;
        }
        for (var index = _missionCardCursor.ReadFrom(_world); index < _world.SimEvents.Count; index++)
        {
            if (_world.SimEvents[index] is not GarleZa.Core.Sim.MissionCompletedEvent completed)
            {
                continue;
            }
            // Commit a completed training run before the result card shows,
            // so it never depends on card interaction.
            if (_trainingSession != null)
            {
                try
                {
                    // The training run is committed only after pending save writes flush
                    // successfully.
                    if (FlushPendingSaveWrites())
                    {
                        _trainingSession.CommitIfCompleted();
                    }
                }
                catch (Exception ex)
                {
                    ShowMissionReturnError(ex.Message);
                }
            }
            // Telemetry is recorded only when a client instance exists.
            GarleZa.Engine.Telemetry.TelemetryClient.Instance?.RecordMissionCompleted();
            // Retire guidance the instant the result shows — one card
            // shouldn't talk over the next.
            if (_guidanceOverlay != null)
            {
                _guidanceOverlay.Visible = false;
            }
            // Each completion is queued, so several in one batch show in event order.
            _missionCard.Enqueue(completed);
        }
    }

    /// <summary>
    /// True for the fixed part-category keys and for the three part-id prefixes; a null key is
    /// false.
    /// </summary>
    private static bool IsGuidancePartTarget(string? key) =>
        key is "solar" or "parachute" or "landing_leg" or "cargo_bay" or "docking_port" or "fuel_transfer"
            || key?.StartsWith("active-part:", StringComparison.Ordinal) == true
            || key?.StartsWith("active-part-tail:", StringComparison.Ordinal) == true
            || key?.StartsWith("vessel-part:", StringComparison.Ordinal) == true;

    /// <summary>Rebuild cosmetic search state only when guidance or the
    /// active assembly identity changes. Persisted step state is untouched.</summary>
    private void SyncGuidanceParts()
    {
        // A step is considered only while its focus is visible and the map is closed; otherwise
        // key and vessel become null, which clears the highlight set.
        var step = _guidanceOverlay is { FocusVisible: true } guidance && !_mapView.Visible
            ? guidance.CurrentStep
            : null;
        var stage = step?.FocusKind == Core.Missions.GuidanceFocusKind.FlightControl
            && step.FocusKey == "stage";
        // Stage control steps use "stage", world-target part steps use their own key, and every
        // other step clears the highlight.
        var key = stage
            ? "stage"
            : step?.FocusKind == Core.Missions.GuidanceFocusKind.WorldTarget
            && IsGuidancePartTarget(step.FocusKey)
                ? step.FocusKey
                : null;
        // A vessel-part key names a part on another vessel; find the vessel
        // that carries it.
        Core.Sim.Vessel? vessel = key == null ? null : _activeVessel;
        // The first non-active vessel whose blueprint holds the instance id is chosen. If none
        // does, vessel stays null and nothing is highlighted.
        if (key?.StartsWith("vessel-part:", StringComparison.Ordinal) == true)
        {
            vessel = null;
            var instanceId = key["vessel-part:".Length..];
            foreach (var candidate in _world.Vessels)
            {
                if (!ReferenceEquals(candidate, _activeVessel)
                    && candidate.Blueprint?.ByInstanceId(instanceId) != null)
                {
                    vessel = candidate;
                    break;
                }
            }
        }
        // Stages[0] is the next stage, so its parts are what staging would affect.
        var nextStage = stage && vessel is { Stages.Count: > 0 }
            ? vessel.Stages[0]
            : null;
        // With no stages left, staging highlights the lowest separator, or else the jettison
        // tower.
        var jettisonTarget = stage && vessel != null && nextStage == null
            ? Core.Sim.PilotCommandResolver.FindLowestSeparator(vessel)
                ?? Core.Sim.LaunchEscapeResolver.StageJettisonTowerId(vessel)
            : null;
        var partsKey = (vessel, vessel?.Blueprint, key,
            Core.Rocket.Parts.PartCatalog.Generation, nextStage, jettisonTarget);
        // Vessel, blueprint and next stage compare by reference, so swapping in a new blueprint
        // object rebuilds the set even when its contents are equal.
        if (ReferenceEquals(_guidancePartsKey.Vessel, partsKey.vessel)
            && ReferenceEquals(_guidancePartsKey.Blueprint, partsKey.Blueprint)
            && _guidancePartsKey.FocusKey == partsKey.key
            && _guidancePartsKey.Generation == partsKey.Generation
            && ReferenceEquals(_guidancePartsKey.NextStage, partsKey.nextStage)
            && _guidancePartsKey.JettisonTargetId == partsKey.jettisonTarget)
        {
            return;
        }
        // The key is stored before the early returns, so an unchanged empty state is not rebuilt
        // every frame.
        _guidancePartsKey = partsKey;
        _guidancePartsVessel = vessel;
        _guidancePartIds.Clear();
        if (vessel?.Blueprint == null || key == null)
        {
            return;
        }
        if (stage)
        {
            // Stage parts missing from the blueprint are skipped.
            if (nextStage != null)
            {
                foreach (var instanceId in nextStage.PartIds)
                {
                    if (vessel.Blueprint.ByInstanceId(instanceId) != null)
                    {
                        _guidancePartIds.Add(instanceId);
                    }
                }
            }
            else if (jettisonTarget != null)
            {
                _guidancePartIds.Add(jettisonTarget);
            }
            return;
        }
        // An "active-part:" key matches one exact instance id, and an "active-part-tail:" key
        // matches by suffix.
        var activeInstanceId = key.StartsWith("active-part:", StringComparison.Ordinal)
            ? key["active-part:".Length..] : null;
        var matchAnyVessel = key.StartsWith("vessel-part:", StringComparison.Ordinal);
        var activeInstanceTail = key.StartsWith("active-part-tail:", StringComparison.Ordinal)
            ? key["active-part-tail:".Length..] : null;
        foreach (var part in vessel.Blueprint.Parts)
        {
            var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
            // Parts whose definition does not resolve are always skipped. A "vessel-part:" key
            // highlights every part of the vessel found above, while "solar" adds each part whose
            // definition has solar data.
            if (def == null || !(matchAnyVessel || (activeInstanceId != null
                ? part.InstanceId == activeInstanceId
                : activeInstanceTail != null
                    ? part.InstanceId.EndsWith(activeInstanceTail, StringComparison.Ordinal)
                    : key switch
                    {
                        "solar" => def.Solar != null,
                        "parachute" => def.Parachute != null,
                        "landing_leg" => HasGuidanceTag(def, "landingLegs"),
                        "cargo_bay" => part.FairingIsCargoBay,
                        "docking_port" => def.Docking != null,
                        "fuel_transfer" => def.Tank != null,
                        _ => false,
                    })))
            {
                continue;
            }
            _guidancePartIds.Add(part.InstanceId);
        }
    }

    /// <summary>
    /// Exact, case-sensitive tag comparison over the definition's tags.
    /// </summary>
    private static bool HasGuidanceTag(GarleZa.Core.Rocket.Parts.PartDef def, string tag)
    {
        foreach (var candidate in def.Tags)
        {
            if (candidate == tag)
            {
                return true;
            }
        }
        return false;
    }
}
