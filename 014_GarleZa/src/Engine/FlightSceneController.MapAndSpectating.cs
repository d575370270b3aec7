using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Dev probe: one line of live joint state, so joint regressions show up
    /// in logs without a screenshot. The active vessel's joint angles and
    /// targets come first, then its charge, then the active program's
    /// progress.
    /// </summary>
    public string DevJointState()
    {
        Vessel vessel = _activeVessel;
        VesselState state = vessel.State;
        // The tangent below is this radial turned a quarter counterclockwise, (-y, x). At position
        // (0, R) the radial is (0, 1) and the tangent is (-1, 0), so speedAlong is the velocity
        // component along the local horizontal in that sense.
        Vec2D radial = state.Position.Normalized();
        var sb = new System.Text.StringBuilder();
        // Invariant formatting keeps '.' as the decimal separator whatever the machine's culture,
        // so probe lines compare across machines.
        sb.Append(System.FormattableString.Invariant(
            $"sim={_world.SimTime:F2} sleeping={vessel.Sleeping} "));
        // "R" round-trips the double, so the exact angle reaches the log rather than a rounded
        // one.
        sb.Append(System.FormattableString.Invariant(
            $"surfaceAngle={Math.Atan2(state.Position.Y, state.Position.X):R} "));
        // Altitude is the distance from the body's centre minus its radius. A length of 6,400,000
        // over a radius of 6,371,000 prints 29000.000.
        sb.Append(System.FormattableString.Invariant(
            $"altitude={(state.Position.Length - vessel.PrimaryBody.Radius):F3} angle={state.Angle:F3} "));
        sb.Append(System.FormattableString.Invariant(
            $"speedAlong={state.Velocity.Dot(new Vec2D(-radial.Y, radial.X)):F3} "));
        sb.Append("joints={");
        foreach (var (jointId, angle) in state.JointAngle)
        {
            sb.Append(System.FormattableString.Invariant($"{jointId}:{angle:F3} "));
        }

        sb.Append("} targets={");
        foreach (var (jointId, angle) in state.JointTargetAngle)
        {
            sb.Append(System.FormattableString.Invariant($"{jointId}:{angle:F3} "));
        }

        sb.Append("} charge=");
        sb.Append(System.FormattableString.Invariant($"{state.ChargeKwh:F4}/{state.MaxChargeKwh:F4}"));

        if (vessel.Autopilot is FlightProgramRunner devRunner)
        {
            sb.Append(" program=");
            // The order decides ties: a runner flagged both succeeded and paused reports "done",
            // and one flagged failed and paused reports "failed".
            sb.Append(
                devRunner.Succeeded ? "done"
                : devRunner.Failed ? "failed"
                : devRunner.Paused ? "paused" : "running");
            sb.Append(" block=");
            sb.Append(devRunner.LastBlockId);
            sb.Append(" end=");
            sb.Append(devRunner.EndMessage);
        }
        else
        {
            sb.Append(" program=none");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Dev probe: toggle the joint with the given part id on the active vessel.
    /// </summary>
    public void DevTapJoint(string partId)
    {
        // A single input field, so a second tap before the sim reads it replaces the first id.
        _sim.Input.ToggleJointInstanceId = partId;
    }

    /// <summary>
    /// Dev probe: queue a program signal event with value 0.
    /// </summary>
    public void DevSendProgramSignal(string name)
    {
        // Name and value are written together, and the value is always 0.
        _sim.Input.ProgramSignalName = name;
        _sim.Input.ProgramSignalValue = 0;
    }

    // The other craft of this save's journeyed systems, mirrored into the
    // system now on stage as local ghosts, flying or walking. A ghost no
    // longer reported is freed.
    private void SyncJourneyGhosts(bool syncFlames)
    {
        // The needed set is rebuilt on every call. With no client nothing is added, so the sweep
        // below frees every ghost.
        _journeyGhostNeeded.Clear();
        var client = _session.Client;
        if (client != null)
        {
            client.CollectJourneyGhosts(_journeyGhosts);
            foreach (var ghost in _journeyGhosts)
            {
                Vessel vessel = ghost.Vessel;
                // A ghost with no position in the scene's frame body is not marked needed, so its
                // visual is freed in the sweep below.
                if (!client.TryJourneyGhostPosition(ghost, _sceneFrameBody.Id, out Vec2D position))
                {
                    continue;
                }

                // A ghost far from the scene origin would stretch the camera,
                // so it is left out here.
                Vec2D offset = position - _worldOrigin;
                // Skipped ghosts are also left unmarked and freed. The bound also keeps the float
                // offset below within ±200000 of the origin.
                if (offset.Length > 200000d)
                {
                    continue;
                }

                bool walking = vessel.Kind == VesselKind.Astronaut;
                // A craft that switched between walking and flying has the wrong visual type, so
                // it is freed and rebuilt as the other kind.
                if (_journeyGhostVisuals.TryGetValue(vessel.Id, out Node2D? ghostNode)
                    && walking != ghostNode is AstronautVisual)
                {
                    ghostNode.QueueFree();
                    _journeyGhostVisuals.Remove(vessel.Id);
                    ghostNode = null;
                }
                // Creates a node only when none was kept above.
                ghostNode ??= walking ? new AstronautVisual() : new RocketSprite();
                // Only a newly created node is added to the tree. A reused one is already a child.
                if (!_journeyGhostVisuals.ContainsKey(vessel.Id))
                {
                    _worldRoot.AddChild(ghostNode);
                    _journeyGhostVisuals[vessel.Id] = ghostNode;
                }

                _journeyGhostNeeded.Add(vessel.Id);
                // Positions stay relative to the world origin before narrowing to float, which
                // keeps the precision the bound above allows.
                Vector2 ghostWorld = new(
                    (float)offset.X, (float)offset.Y);
                SetScenePosition(ghostNode, ghostWorld);
                ghostNode.Rotation = (float)vessel.State.Angle;
                ghostNode.Modulate = GhostModulate;
                ghostNode.ZIndex = 9;
                // Ghosts follow the world layer, so they hide while the map is up.
                ghostNode.Visible = !WorldLayerHidden;
                if (ghostNode is RocketSprite ghostSprite)
                {
                    ghostSprite.Vessel = vessel;
                    ghostSprite.World = ghost.Source;
                    ghostSprite.MovingParts = _session.MovingPartsFor(vessel);
                    // Ghosts never draw a volumetric trail.
                    ghostSprite.VolumetricPlumeTrail = null;
                    if (syncFlames)
                    {
                        // Draw the plume the same way here as on the host's screen.
                        ghostSprite.SyncFlames(
                            !WorldLayerHidden,
                            ghostWorld - _camera.Position,
                            _host.GetViewportRect().Size,
                            _effectiveZoom);
                    }
                }
                else if (ghostNode is AstronautVisual ghostAstronaut)
                {
                    ghostAstronaut.Vessel = vessel;
                    ghostAstronaut.World = ghost.Source;
                    ghostAstronaut.SyncVisual();
                }
            }
        }

        // Stale ids are gathered first because removing from the dictionary while enumerating its
        // Keys throws InvalidOperationException.
        _journeyGhostStale.Clear();
        foreach (string id in _journeyGhostVisuals.Keys)
        {
            if (!_journeyGhostNeeded.Contains(id))
            {
                _journeyGhostStale.Add(id);
            }
        }

        foreach (string id in _journeyGhostStale)
        {
            _journeyGhostVisuals[id].QueueFree();
            _journeyGhostVisuals.Remove(id);
        }
    }

    /// <summary>
    /// Frees every ghost visual and drops the collected ghost list, whatever the client reports.
    /// </summary>
    private void ClearJourneyGhosts()
    {
        foreach (Node2D node in _journeyGhostVisuals.Values)
        {
            node.QueueFree();
        }
        _journeyGhostVisuals.Clear();
        _journeyGhosts.Clear();
    }

    // The launch tally: every sim event since the cursor's last read is shown
    // to the launch damage record. The filter that recognises this launch's
    // vessel is one cached delegate, built once rather than per frame.
    private void ObserveLaunchDamage()
    {
        IReadOnlyList<SimEvent> events = _world.SimEvents;
        // The cursor gives the first unread index. When nothing is new, the method returns before
        // the filter is built.
        int start = _launchDamageCursor.ReadFrom(_world);
        if (start >= events.Count)
        {
            return;
        }
        // The lambda reads LaunchVesselId and LaunchedDesign() on each call, so the cached
        // delegate still sees their current values.
        _launchDamageFilter ??= id =>
            LaunchDamageRecord.FromLaunch(
                _world, id, _session.LaunchVesselId, LaunchedDesign());
        for (int i = start; i < events.Count; i++)
        {
            _launchDamage.Observe(events[i], _launchDamageFilter);
        }
    }

    private LaunchDamageReport LaunchDamageReportFor(bool craftLost)
    {
        return LaunchDamageReport.From(_launchDamage, LaunchedDesign(), craftLost);
    }

    private bool WorldLayerHidden => !_worldRoot.Visible;

    public void ToggleMapMode()
    {
        // Toggles are ignored during a star-system switch.
        if (InterstellarSwitchActive)
        {
            return;
        }

        // An EVA walk has no orbital map to come back to, so the map stays
        // locked until the walk ends.
        if (_evaWorkspace != null && !_mapView.Visible)
        {
            return;
        }

        bool shown = !_mapView.Visible;
        StarFlightOrigin? prepared = null;
        if (shown)
        {
            // A floating camera is a flight-sim aid, not map state, so drop it
            // before the map's own controls come up.
            DropFreeCamera();
            ResetMapSwitchTransition();
            _mapView.Visible = true;
            TelemetryClient.Instance?.RecordScreen("map");
        }
        else
        {
            // Hand active-vessel selection back to the flight vessel and pick
            // up any vessel command queued while the map was open.
            SyncActiveVesselSelection(useCurrentTopologyEvents: false);
            ObserveMapSwitchVesselCommand();
            _mapView.Visible = false;
            TelemetryClient.Instance?.SetScene("flight");
            // The replay origin is taken only when closing. Its replay starts last, once the world
            // layer is visible again.
            prepared = FinishMapSwitchTransition();
        }

        // Runs after the visibility flip, since the mouse filter depends on whether the map is
        // shown.
        _mapView.Controller.UpdateMouseFilter();
        _worldRoot.Visible = !_mapView.Visible;
        _controls.Controller.MapVisible = _mapView.Visible;
        WorldAudioBus.SetMuffled(_mapView.Visible);
        SurfaceAmbienceAudio.Instance?.SetMapMuted(_mapView.Visible);
        // Placed once per visit. Later opens keep wherever the map camera was left.
        if (shown && !_mapCameraPlaced)
        {
            // First open this visit: start on the active vessel, at the zoom
            // the last visit left.
            _mapView.Controller.CenterOnActiveVesselPreserveZoom();
            _mapCameraPlaced = true;
        }

        SyncMapToolsUi();

        if (_screenshotModeActive)
        {
            RefreshGameUiVisibility();
        }

        if (prepared is { } origin)
        {
            BeginStarFlightReplay(origin);
        }
    }

    private void SyncMapToolsUi()
    {
        bool mapVisible = _mapView.Visible;
        if (_mapFilterButton != null)
        {
            _mapFilterButton.Visible = mapVisible;
        }

        UpdateMapGravityButton();
        UpdateMapStarIndexButton();
        if (!mapVisible)
        {
            // The dialog may already have been freed by Godot, so the reference is checked before
            // Close.
            if (_starIndexDialog != null && GodotObject.IsInstanceValid(_starIndexDialog))
            {
                _starIndexDialog.Close();
            }

            _mapFilterMenu?.Close();
        }
    }

    // The gravity button shows on the map only for an n-body world that runs
    // its own bodies, and not while a star-system switch is running.
    private void UpdateMapGravityButton()
    {
        if (_mapGravityButton == null || _world == null)
        {
            return;
        }

        bool show = _mapView.Visible
                    && !InterstellarSwitchActive
                    && _world.GravityModel == GravityModel.NBody
                    && _world.CanonicalBodies == null;
        // The reopen runs on every call in which the menu shows another system, not only when the
        // button's visibility changes. It needs the button on screen because it anchors to the
        // button's global rect.
        if (show && _mapGravityMenu is { ShowsAnotherSystem: true } gravityMenu
                 && _mapGravityButton.IsVisibleInTree())
        {
            // A menu still showing another system is reopened on this world.
            gravityMenu.Close();
            gravityMenu.World = _world;
            gravityMenu.OpenBeside(_mapGravityButton.GetGlobalRect());
        }

        // Visibility is written only when it changes, using the cached flag.
        if (_mapGravityButtonShown == show)
        {
            return;
        }

        _mapGravityButtonShown = show;
        _mapGravityButton.Visible = show;
        if (!show)
        {
            _mapGravityMenu?.Close();
        }
    }

    // Each map tool button lights amber while its menu hangs open.
    private void UpdateMapToolLamps()
    {
        if (_mapFilterButton is DeckIconKey filterKey)
        {
            filterKey.Lamp = _mapFilterMenu?.IsOpen == true
                ? DeckAnnunciator.Lamp.Caution
                : DeckAnnunciator.Lamp.Off;
        }

        if (_mapGravityButton is DeckIconKey gravityKey)
        {
            gravityKey.Lamp = _mapGravityMenu?.IsOpen == true
                ? DeckAnnunciator.Lamp.Caution
                : DeckAnnunciator.Lamp.Off;
        }
    }

    // The star index button shows while the map offers the index and no
    // star-system switch is running; showing it warms the index.
    private void UpdateMapStarIndexButton()
    {
        if (_mapStarIndexButton == null || _world == null)
        {
            return;
        }

        bool show = _mapView.Controller.StarIndexAvailable && !InterstellarSwitchActive;
        // Because of this early return, WarmStarIndex runs only on the hidden-to-shown edge.
        if (_mapStarIndexButtonVisible == show)
        {
            return;
        }

        _mapStarIndexButtonVisible = show;
        _mapStarIndexButton.Visible = show;
        if (show)
        {
            WarmStarIndex();
        }
    }

    private void OpenStarIndex()
    {
        // Opens with an empty query and no find spec.
        OpenStarIndex("", null);
    }

    // Opens the star index on the map, optionally with a starting query or a
    // find spec.
    private void OpenStarIndex(string initialQuery, SystemQuery? find = null)
    {
        if (!_mapView.Visible || _world == null)
        {
            return;
        }

        if (_starIndexDialog != null && GodotObject.IsInstanceValid(_starIndexDialog))
        {
            // Already open; its own search bar is the place for another query.
            return;
        }

        // The click sounds only when a dialog actually opens.
        UiAudio.Instance?.PlayClick();
        _starIndexDialog = StarIndexDialog.Open(
            _hudLayer,
            _mapView.Controller.StarIndexOriginLightYears,
            _mapView.Controller.VisitedIndexEntries(),
            _mapView.Controller.ResolveDesignation,
            entry => _mapView.Controller.FocusIndexEntry(entry),
            initialQuery,
            find,
            _world.Galaxy.CurrentSystemId);
    }

    private void ToggleMapFilterMenu()
    {
        // Here the click sounds even when the menu or button is missing.
        UiAudio.Instance?.PlayClick();
        if (_mapFilterMenu == null || _mapFilterButton == null)
        {
            return;
        }

        if (_mapFilterMenu.IsOpen)
        {
            _mapFilterMenu.Close();
            return;
        }

        // Options are set just before opening, so they match the current world's gravity model and
        // comm settings.
        _mapFilterMenu.IncludeLagrangePoints = _world.GravityModel == GravityModel.NBody;
        _mapFilterMenu.IncludeCommLinks = CommNetwork.Enabled(_world);
        _mapFilterMenu.OpenBeside(_mapFilterButton.GetGlobalRect());
    }

    private void ToggleMapGravityMenu()
    {
        UiAudio.Instance?.PlayClick();
        if (_mapGravityMenu == null || _mapGravityButton == null)
        {
            return;
        }

        if (_mapGravityMenu.IsOpen)
        {
            _mapGravityMenu.Close();
            return;
        }

        _mapGravityMenu.World = _world;
        _mapGravityMenu.OpenBeside(_mapGravityButton.GetGlobalRect());
    }

    private void ToggleStationManager()
    {
        UiAudio.Instance?.PlayClick();
        if (_stationManagerPanel == null || _stationButton == null)
        {
            return;
        }

        if (_stationManagerPanel.IsOpen)
        {
            _stationManagerPanel.Close();
            return;
        }

        _stationManagerPanel.OpenBeside(_stationButton.GetGlobalRect());
    }

    private void UpdateStationButton()
    {
        if (_stationButton == null)
        {
            return;
        }

        // The station button shows only in flight view when the active vessel is a station. Hiding
        // it closes its panel.
        bool show = !_mapView.Visible
                     && _world != null
                     && GarleZa.Core.Sim.StationOps.IsStation(_world.ActiveVessel);
        _stationButton.Visible = show;
        if (!show)
        {
            _stationManagerPanel?.Close();
        }
    }

    private void ReloadOntoLiveSession()
    {
        // The pause is lifted before the reload. If the lesson checkpoint fails below, nothing
        // reloads, but the game stays unpaused.
        _pauseOverlay.Controller.SetPaused(false);
        _host.GetTree().Paused = false;
        if (_builderTestFlight != null)
        {
            // A builder test flight relaunches from the pending test-flight
            // handoff.
            BuilderTestFlightHandoff.Pending = _builderTestFlight;
            DebugHandoff.StageRelaunch(_world, _session.StartStructureId);
        }
        else if (_trainingSession != null)
        {
            // A lesson: write its checkpoint, then come back on the same
            // session, so reloading never strands the lesson.
            if (!SaveTrainingCheckpoint(synchronous: true))
            {
                return;
            }

            TrainingHandoff.PendingSession = _trainingSession;
        }
        else if (_saveName != null)
        {
            // Autosave first, so reloading never rewinds the save.
            Autosave(true);
            SaveHandoff.PendingSaveName = _saveName;
            Bootstrap.Session = _session;
        }
        else
        {
            DebugHandoff.StageRelaunch(_world, _session.StartStructureId);
        }

        var error = _host.GetTree().ReloadCurrentScene();
        if (error != Error.Ok)
        {
            GD.PrintErr($"Star system reload failed: {error}");
        }
    }

    // The shared notice for a shown craft that can never be driven from this
    // client: an astronaut's remains, a crewed craft whose seat is empty, or a
    // craft with no command pod.
    private void NotifyWatchingOnly(Vessel vessel)
    {
        _session.Notify(vessel.Kind == VesselKind.Astronaut
            ? Loc.F("Watching {0}. This astronaut is gone, so there is nothing to control.", vessel.Name)
            : VesselKindPolicy.AwaitsCrewToCommand(vessel)
                ? Loc.F("Watching {0}. Its seat is empty: an astronaut has to climb in to drive it.", vessel.Name)
                : Loc.F("Watching {0}. No command pod aboard, so the controls stay locked.", vessel.Name));
    }

    public bool SpectatePlayer(string peerId)
    {
        // When OfferSyncFirst takes over, it retries through the lambda later, so this call
        // reports false.
        if (OfferSyncFirst(
                Loc.T("the camera goes to their craft"),
                () => SpectatePlayer(peerId)))
        {
            return false;
        }

        // A player elsewhere, or an existing cross-system watch, goes through the host. Success is
        // reported as "no error".
        if (_session.SpectatingAcrossSystems || _session.PlayerElsewhere(peerId) != null)
        {
            // Across star systems the host does the spectating step.
            string? error = _session.SpectateAcrossSystems(peerId);
            if (error != null)
            {
                _session.Notify(error);
            }

            return error == null;
        }

        Vessel? vessel = _session.ActiveVesselOf(peerId);
        if (vessel == null)
        {
            _session.Notify(Loc.T("That player has no craft to watch."));
            return false;
        }

        // The return target is taken before WatchVessel changes the active vessel. Otherwise it
        // would record the watched craft.
        string? returnVesselId = WatchReturnCraft();
        if (!WatchVessel(vessel))
        {
            _session.Notify(Loc.T("That craft cannot be watched right now."));
            return false;
        }

        // A player watch and a craft watch are exclusive, so the craft id is cleared.
        _session.SpectatingVesselId = null;
        _session.SpectatingPeerId = peerId;
        _session.SpectateReturnVesselId = returnVesselId;
        if (_session.OwnClockWatchHint(peerId) is { } hint)
        {
            _session.Notify(hint);
        }

        return true;
    }

    public bool WatchCraft(Vessel vessel)
    {
        // A craft the session does not watch as a craft is either followed
        // through its pilot (networked, with a pilot) or switched to directly.
        if (!_session.WatchesAsCraft(vessel))
        {
            if (_session.IsNetworked)
            {
                string? pilotPeerId = _session.PilotPeerOf(vessel);
                if (pilotPeerId != null)
                {
                    return SpectatePlayer(pilotPeerId);
                }
            }

            // Unwatched crafts with no known pilot are switched to directly, and this always
            // reports success.
            SwitchToFlightVessel(vessel);
            return true;
        }

        // Watching a craft is a real handoff: offer to sync first.
        if (OfferSyncFirst(
                Loc.T("the camera goes to that craft"),
                () => WatchCraft(vessel)))
        {
            return false;
        }

        if (!_session.StartCraftWatch(vessel))
        {
            _session.Notify(Loc.T("That craft cannot be watched right now."));
            return false;
        }

        _session.FocusSignal.Mark(_world.ActiveVesselId);
        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        return true;
    }

    // Where the vessel goes back to when the spectate ends: the craft being
    // left when there is one, or none for a craft-less world.
    private string? WatchReturnCraft()
    {
        // Following someone already: keep the original return target.
        if (_session.IsSpectating)
        {
            return _session.SpectateReturnVesselId;
        }

        // A world with no vessels returns to none.
        return _world.Vessels.Count > 0 ? _world.ActiveVesselId : null;
    }

    // The plain watch move: make the vessel active and follow it.
    public bool WatchVessel(Vessel vessel)
    {
        if (!_world.TrySetActiveVessel(vessel.Id))
        {
            return false;
        }

        _session.FocusSignal.Mark(_world.ActiveVesselId);
        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
        return true;
    }

    // The cached label of the watched craft, rebuilt only when its id, name
    // or owner changes.
    private (string Id, string ShipName, string? Owner, string WatchedLabel) _watchedLabel;

    private string? SpectatingPlayerName(out bool craft)
    {
        // craft is true only when a watched craft's label is returned.
        craft = false;
        if (_session.SpectatingVesselId != null)
        {
            // A craft watch may end on its own here.
            EndSpectateWhenWatchedLeft();
            // Re-read after the call above, which may have ended the craft watch and cleared the
            // id.
            string shownCraftId = _session.SpectatingVesselId;
            Vessel? shown = shownCraftId == null ? null : _world.ById(shownCraftId);
            if (shown == null)
            {
                return null;
            }

            craft = true;
            return WatchedCraftLabel(shown);
        }

        string? peerId = _session.SpectatingPeerId;
        if (peerId == null)
        {
            return null;
        }

        // Across star systems there is no shared world to re-check.
        if (_session.SpectatingAcrossSystems)
        {
            return _session.PlayerName(peerId) ?? Loc.T("another player");
        }

        // A peer watch holds while the active vessel is still remotely driven, and is labelled
        // with its driver's name.
        if (_session.IsRemotelyControlled(_activeVessel))
        {
            return _session.PlayerNameOf(_activeVessel) ?? Loc.T("another player");
        }

        // The active vessel is no longer driven by the watched player: end the
        // watch.
        EndSpectateWhenWatchedLeft();
        _session.ClearSpectate();
        return null;
    }

    // The label a watched craft is called by: "Owner's Name" when its owner is
    // known, the bare name otherwise.
    private string WatchedCraftLabel(Vessel shown)
    {
        string? owner = _session.OwnerNameOf(shown);
        // Rebuilt only when id, name or owner differs, so the label string is not built anew each
        // frame. Owner "Nova" and ship "Lark" give "Nova's Lark".
        if (_watchedLabel.Id != shown.Id || _watchedLabel.ShipName != shown.Name || _watchedLabel.Owner != owner)
        {
            _watchedLabel = (shown.Id, shown.Name, owner, owner == null ? shown.Name : owner + "'s " + shown.Name);
        }

        return _watchedLabel.WatchedLabel;
    }

    public void StopSpectating()
    {
        // A spectate across star systems is stopped through the host.
        if (_session.StopSpectatingAcrossSystems())
        {
            return;
        }

        // With nothing restored, focus and selection are left untouched.
        Vessel? restored = _session.EndSpectate();
        if (restored == null)
        {
            return;
        }

        _session.FocusSignal.Mark(_world.ActiveVesselId);
        SyncActiveVesselSelection(useCurrentTopologyEvents: false);
    }

    private void EndSpectateWhenWatchedLeft()
    {
        // Watching a craft: the watch ends when the session reports it over.
        if (_session.SpectatingVesselId != null)
        {
            string? craftNotice = _session.EndedCraftWatchNotice();
            if (craftNotice == null)
            {
                return;
            }

            // The watch is stopped before the notice is shown.
            StopSpectating();
            _session.Notify(craftNotice);
            return;
        }

        if (_session.SpectatingPeerId == null)
        {
            return;
        }

        // When the watched player switched crafts, the watch follows them to
        // the craft they moved to.
        if (_session.WatchedPlayerSwitchedCraft() is Vessel handoff)
        {
            if (WatchVessel(handoff))
            {
                GD.Print($"[mpfocus] watch follows {_session.SpectatingPeerId} to {handoff.Id}");
            }

            return;
        }

        string? notice = _session.EndedSpectateNotice();
        if (notice == null)
        {
            return;
        }

        StopSpectating();
        _session.Notify(notice);
    }

    // A networked launch holds on the loading curtain until the host reports
    // back.
    private void HoldForLaunch(SessionClient client, GridBlueprint design, string? bodyId = null,
        string? structureId = null, string? replaceId = null)
    {
        _heldLaunchDesign = design;
        // A pad that does not decode gives null. The replace id is kept only alongside a pad.
        _heldLaunchColonyPad = ColonyPad.TryDecode(bodyId, structureId, out ColonyPad pad) ? pad : null;
        _heldLaunchReplaceId = _heldLaunchColonyPad != null ? replaceId : null;
        // When the request was not sent, its error is fixed now, and it outranks later client
        // errors when the hold is decided.
        _launchHoldSendError = client.LaunchAwaitingCraft
            ? null
            : Loc.T(client.LastLaunchError ?? "Not connected to the host, so the rocket could not launch.");
        _launchHoldStartedAt = RealTimeSeconds();
        // An existing curtain is kept, so repeat holds do not stack curtains. The start time still
        // restarts.
        _launchHoldCurtain ??= LoadingCurtain.Hold(_host, Loc.T("LAUNCHING"));
        GD.Print($"[mpfocus] launch hold from {_world.ActiveVesselId}");
    }

    private void ReleaseLaunchHold()
    {
        // No curtain means no launch is held.
        if (_launchHoldCurtain == null)
        {
            return;
        }

        SessionClient? client = _session.Client;
        LaunchHoldOutcome outcome = LaunchHold.Decide(
            client?.LaunchAwaitingCraft ?? false,
            _launchHoldSendError ?? client?.LastLaunchError,
            RealTimeSeconds() - _launchHoldStartedAt);
        if (outcome == LaunchHoldOutcome.Hold)
        {
            return;
        }

        // Outcomes are handled before the curtain release below, because AfterFailedLaunch reads
        // the held design, pad and replace id that the release clears.
        switch (outcome)
        {
            case LaunchHoldOutcome.Launched:
                // The host has accepted the rocket: cut the camera over now
                // that the craft is really here.
                if (_cameraTransition.IsActive || _mapView.Visible)
                {
                    CutToActiveVessel(VesselScenePositionD(_activeVessel));
                }

                break;
            case LaunchHoldOutcome.Refused:
                AfterFailedLaunch(
                    Loc.T(_launchHoldSendError ?? client?.LastLaunchError ?? "The launch was refused."),
                    refused: true);
                break;
            case LaunchHoldOutcome.TimedOut:
                AfterFailedLaunch(Loc.T("The host did not answer the launch request. Try launching again."));
                break;
        }

        GD.Print($"[mpfocus] launch hold released ({outcome}) on {_activeVessel.Id} " +
                 $"transition={_cameraTransition.IsActive}");
        ReleaseLaunchHoldCurtain();
    }

    private void ReleaseLaunchHoldCurtain()
    {
        // The curtain may already be freed. The held fields are cleared either way.
        if (_launchHoldCurtain != null && GodotObject.IsInstanceValid(_launchHoldCurtain))
        {
            LoadingCurtain.Release(_launchHoldCurtain);
        }

        _launchHoldCurtain = null;
        _launchHoldSendError = null;
        _heldLaunchDesign = null;
        _heldLaunchColonyPad = null;
        _heldLaunchReplaceId = null;
    }

    // A failed launch shows its reason. A refused launch off a colony pad
    // reopens the builder on the pad with the held design; a failed launch
    // with no craft to fly reopens the builder on the held design; otherwise
    // the player goes back to a craft of their own.
    private void AfterFailedLaunch(string reason, bool refused = false)
    {
        _toaster.Show(reason);
        // The pad path needs a refusal together with both a held design and a pad.
        if (refused && _heldLaunchDesign is { } heldDesign && _heldLaunchColonyPad is { } heldPad)
        {
            GD.Print($"[mpfocus] colony launch refused: reopening the builder on the pad ({reason})");
            string? colonyReplaceId = _heldLaunchReplaceId;
            OpenBuilderFromFlight(heldDesign, reason, heldPad, retiringVesselId: colonyReplaceId);
            // The replace id reaches the builder handoff only when opening the builder left a
            // pending blueprint.
            if (colonyReplaceId != null
                && BuilderHandoff.PendingBlueprint != null)
            {
                BuilderHandoff.PendingReplaceVesselId = colonyReplaceId;
            }

            return;
        }

        if (_heldLaunchDesign is { } design && NoCraftLanding.FailedLaunchOpensBuilder(_session))
        {
            GD.Print($"[mpfocus] launch failed with no craft to fly: reopening the builder ({reason})");
            OpenBuilderFromFlight(design, reason);
            return;
        }

        ReturnToOwnCraftAfterFailedLaunch();
    }

    // Never strand a player on a craft they don't own: a failed launch
    // switches back to the first controllable craft of their own.
    private void ReturnToOwnCraftAfterFailedLaunch()
    {
        Vessel? current = _activeVessel;
        // A craft driven locally and controllable is kept.
        if (!_session.IsRemotelyControlled(current) && VesselKindPolicy.IsControllable(current))
        {
            return;
        }

        foreach (Vessel vessel in _world.Vessels)
        {
            if (_session.IsRemotelyControlled(vessel)
                || !VesselKindPolicy.IsControllable(vessel)
                || _session.Client?.IsMine(vessel.Id) != true)
            {
                continue;
            }

            // The search stops at the first craft that fails to activate. Later crafts are not
            // tried.
            if (!_world.TrySetActiveVessel(vessel.Id))
            {
                return;
            }

            _session.FocusSignal.Mark(vessel.Id);
            SyncActiveVesselSelection(useCurrentTopologyEvents: false);
            return;
        }
    }

    // The design a refused launch left behind, with the host's reason and,
    // for a launch off a colony pad, the pad and the craft it would have
    // replaced, for the builder to come back on.
    private void RememberRefusedLaunch(
        GridBlueprint design, string reason, string? bodyId, string? structureId, string? replaceId, bool reopen)
    {
        _refusedLaunchDesign = design;
        _refusedLaunchReason = reason;
        // Unlike a held launch, the replace id is kept even when no pad decodes.
        _refusedLaunchColonyPad = ColonyPad.TryDecode(bodyId, structureId, out ColonyPad pad) ? pad : null;
        _refusedLaunchReplaceId = replaceId;
        _refusedLaunchReopens = reopen;
    }
}
