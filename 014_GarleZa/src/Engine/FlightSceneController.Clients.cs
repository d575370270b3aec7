using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>Session binding, connection health, dev hooks and taps on the craft and the world.</summary>
internal sealed partial class FlightSceneController
{
    private void OpenBuilderWhenNoCraft(double wallDelta)
    {
        if (!_session.InBuilder && _session.DeletedFlightBuilderNotice != null)
        {
            OpenBuilderFromFlight();
            return;
        }
        if (_refusedLaunchDesign is { } design)
        {
            // Cleared before the check, so a refused design is handled once. If neither condition
            // holds, it is dropped and the no-craft timer below still runs.
            _refusedLaunchDesign = null;
            if (_refusedLaunchReopens || NoCraftLanding.FailedLaunchOpensBuilder(_session))
            {
                OpenBuilderFromFlight(design, _refusedLaunchReason, _refusedLaunchColonyPad,
                    _refusedLaunchReplaceId);
                // The replace id is forwarded only when the builder accepted a pending blueprint.
                if (_refusedLaunchReplaceId != null && BuilderHandoff.PendingBlueprint != null)
                    BuilderHandoff.PendingReplaceVesselId = _refusedLaunchReplaceId;
                return;
            }
        }
        if (_session is not { IsClient: true } || !_world.ShowsNoCraft)
        {
            // Any frame that is not a client session, or that shows a craft, restarts the count.
            // The wait must be continuous.
            _noCraftSeconds = 0;
            return;
        }
        _noCraftSeconds += wallDelta;
        if (_noCraftBuilderOpened || !NoCraftLanding.FlightOpensBuilder(_session, _noCraftSeconds))
            return;
        // Set before opening. This method only ever sets it, so it opens the builder at most once
        // while it stays set.
        _noCraftBuilderOpened = true;
        GD.Print("MP: no craft of ours in this world: opening the builder");
        _session.Notify(Loc.T("You have no craft here. Build one to fly."));
        OpenBuilderFromFlight();
    }

    /// <summary>
    /// Mission catalog: sponsored missions for an assignment, the training catalog in training
    /// mode, the stock missions otherwise. Gravity falls back to PatchedConics without a Bootstrap.
    /// </summary>
    private static GameSession NewSession(WorldState world)
    {
        GravityModel model = WorldContent.DefaultGravityModel(
            Bootstrap.Instance?.Settings.GravityModel ?? GravityModel.PatchedConics);
        return new GameSession(world, model,
            world.Progression.IsAssignment
                ? SponsoredAssignment.Missions
                : world.Progression.Mode == GameMode.Training
                    ? GarleZa.Core.Training.TrainingCatalog.Stock.Missions
                    : Catalogs.Missions, PerfProbe.ForceNBody)
        {
            Log = GD.PrintErr,
        };
    }

    /// <summary>Attaches this scene to a session and its world.</summary>
    private void BindSession(GameSession session)
    {
        _session = session;
        session.DiagnosticsScene = DescribeSceneForDiagnostics;
        session.BugReportFlight = DescribeFlightForBugReport;
        // Keeps an existing governor across rebinds; one is created only when the session has
        // none.
        _session.LoadGovernor ??= new SimulationLoadGovernor();
        _replicaRevision = session.ReplicaSceneRevision;
        session.InBuilder = false;
        _world = session.World;
        // The setting chosen in the Settings window
        _world.SetGravityAssistsEnabled(Bootstrap.Instance?.Settings.GravityAssistsEnabled ?? true);
        DebrisPreference.ApplyTo(_world, Bootstrap.Instance?.Settings);
        _sim = session.Sim;
        // Cache the active vessel
        _activeVessel = _world.ActiveVessel;
        // When the session shifts the world clock, this scene's pending sim-time events
        // must move with it
        session.ClockShifted = OnWorldClockShifted;
    }

    /// <summary>Moves every clock-valued field this scene holds by the time the
    /// session just shifted the world clock, so a blast sound, a nuke effect or a laser
    /// pulse does not expire for having been held.</summary>
    private void OnWorldClockShifted(double delta)
    {
        // A queued blast sound fires off a sim-time clock
        for (int i = 0; i < _pendingBlastSounds.Count; i++)
        {
            // The element is copied out, shifted and stored back, so the shift also sticks if the
            // element is a value type.
            var p = _pendingBlastSounds[i];
            p.DetonationSimTime += delta;
            p.AtSimTime += delta;
            _pendingBlastSounds[i] = p;
        }
        // A blast's flash, shake and shockwave count from a sim-time origin
        _nukeFlashStartSim += delta;
        _nukeShakeStartSim += delta;
        _nukeFxLastSimTime += delta;
        // NaN marks no laser bolts pending and is left as NaN.
        if (!double.IsNaN(_laserBoltsSimTime)) _laserBoltsSimTime += delta;
        _devHoldStartSimTime += delta;
        _devBombAtSimTime += delta;
        _devDrillAtSimTime += delta;
        // Effects already in the tree hold their own start time, so they are shifted too.
        if (_worldRoot != null)
            foreach (var node in _worldRoot.GetChildren())
                if (node is NukeExplosionEffect fx) fx.StartSimTime += delta;
    }

    private void SyncSessionBinding()
    {
        // Tell the session which save file / world counts as loaded
        _session.SaveName = _saveName;
        // A client never records its own launch setup
        if (!_session.IsClient)
        {
            // Only a host or a single-player session writes the start body and structure.
            _session.StartBodyId = _startBodyId;
            _session.StartStructureId = _startStructureId;
        }
        // A vehicle designed in the builder overrides the stock rocket
        if (_launchBlueprint is not null)
            _session.LaunchBlueprint = _launchBlueprint;
    }

    /// <summary>Reflects the link's health in the HUD chip.</summary>
    private void SyncConnection()
    {
        var client = _session.Client;
        // Visible is written only when it differs.
        if (_connectionButton is { } button && button.Visible != (client is not null))
            button.Visible = client is not null;
        ConnectionCause cause = ConnectionCause.None;
        int seconds = 0;
        int pingDeciseconds = -1;
        if (client is not null)
        {
            ConnectionSample sample = client.SampleConnection();
            _connectionHealth.Update(in sample);
            cause = _connectionHealth.Cause;
            // Each cause counts its own clock; every other cause shows no seconds.
            seconds = cause switch
            {
                ConnectionCause.Reconnecting => ConnectionHealthText.WholeSeconds(client.ReconnectingFor),
                ConnectionCause.WaitingForServer => ConnectionHealthText.WholeSeconds(sample.SecondsSinceHostMessage),
                ConnectionCause.RouteRestoring => ConnectionHealthText.WholeSeconds(sample.RouteDownSeconds),
                _ => 0,
            };
            // Ping reaches the chip only while the route is down, in tenths of a second. For
            // example, an RTT of 0.234 s gives 2, shown as 0.2 s. A value of -1 means no ping.
            pingDeciseconds = cause == ConnectionCause.RouteRestoring && client.HasRtt
                ? (int)Math.Round(client.RttSeconds * 10)
                : -1;
            NetworkRoute route = client.Route;
            // The tiny gauge beside the map button; the button carries the detail.
            _connectionIndicator?.SetReading(_connectionHealth.Level,
                client.HasRtt ? (int)Math.Round(client.RttSeconds * 1000) : -1,
                NetworkStats.IsRelayFallback(route));
            // The tooltip is rebuilt only when the route changes.
            if (_connectionButton != null && route != _connectionRoute)
            {
                _connectionRoute = route;
                _connectionButton.TooltipText = Loc.F("Your connection to the server: {0}",
                    NetworkStats.RouteLabel(route));
            }
            RefreshConnectionCard(client);
        }
        else
        {
            _connectionHealth.Reset();
        }
        // Relay loss is read from the host, falling back to the room hosted here, while that room
        // is reconnecting.
        bool relayLost = (_session.Host ?? _session.HostedHere) is
        {
            RoomReconnecting: true,
        };
        // Compared by reference below, so a new status string counts as a change even with the
        // same text.
        string? status = client?.ReconnectStatus;
        // Unchanged cause, whole second and relay state: keep the chip's text untouched
        // rather than rebuilding a string every frame.
        if (cause == _chipCause && seconds == _chipSeconds &&
            relayLost == _chipRelayLost && ReferenceEquals(status, _chipStatus) &&
            pingDeciseconds == _chipPing)
            return;
        _chipCause = cause;
        _chipSeconds = seconds;
        _chipPing = pingDeciseconds;
        _chipRelayLost = relayLost;
        _chipStatus = status;
        // The relay message appears only when the connection itself gives no chip text.
        string? text = ConnectionHealthText.Chip(cause, seconds, status,
            pingDeciseconds < 0 ? double.NaN : pingDeciseconds / 10.0) ??
            (relayLost ? Loc.T("RELAY CONNECTION LOST. YOUR FRIENDS ARE RECONNECTING...") : null);
        if (text is null)
        {
            // Remove only a chip that was pushed.
            if (_chipShown) _alertStack.Remove(ReconnectChipId);
            _chipShown = false;
            return;
        }
        _chipShown = true;
        _alertStack.Push(ReconnectChipId, text, AppTheme.Caution, null);
    }

    private void OpenConnectionCard()
    {
        var client = _session.Client;
        if (client is null) return;
        // One card at a time. A card that has already been freed no longer blocks a new one.
        if (_connectionCard is not null && GodotObject.IsInstanceValid(_connectionCard))
            return;
        var card = UiModal.Open(_hudLayer, Loc.T("CONNECTION"), 460);
        _connectionCard = card;
        _connectionSummary = UiKit.BodyLabel("", ClippedSuitZIndex, AppTheme.TextSecondary);
        card.Content.AddChild(_connectionSummary);
        _connectionFacts = UiKit.FactsGrid(
            (Loc.T("PING"), ""),
            (Loc.T("PING VARIATION"), ""),
            (Loc.T("ROUTE"), ""),
            (Loc.T("SERVER SPEED"), ""),
            (Loc.T("LAST HEARD FROM THE SERVER"), ""),
            (Loc.T("WAITING TO SEND"), ""),
            (Loc.T("LOST MOTION UPDATES"), ""));
        card.Content.AddChild(_connectionFacts);
        // Clearing the references makes RefreshConnectionCard return early once the card is gone.
        card.Closed += () =>
        {
            _connectionCard = null;
            _connectionSummary = null;
            _connectionFacts = null;
        };
        // Resetting the throttle lets the first refresh fill the new card at once.
        _connectionCardRefreshAt = 0;
        RefreshConnectionCard(client);
    }

    private void RefreshConnectionCard(SessionClient client)
    {
        if (_connectionCard is null || _connectionSummary is null || _connectionFacts is null)
            return;
        if (!GodotObject.IsInstanceValid(_connectionSummary) ||
            !GodotObject.IsInstanceValid(_connectionFacts))
            return;
        double now = Time.GetTicksMsec() / 1000.0;
        if (now < _connectionCardRefreshAt)
            return;
        // Wall-clock throttle: the card refreshes at most twice a second.
        _connectionCardRefreshAt = now + 0.5;
        var invariant = CultureInfo.InvariantCulture;
        SetCardText(_connectionSummary,
            ConnectionHealthText.Summary(_connectionHealth.Level, _connectionHealth.Cause));
        ConnectionSample sample = client.SampleConnection();
        double serverRate = _connectionHealth.ServerRate;
        SetFact(0, ConnectionHealthText.Ping(client.HasRtt, client.RttSeconds));
        SetFact(1, client.HasRtt
            ? "±" + ConnectionHealthText.Ping(true, client.RttVariationSeconds)
            : "--");
        SetFact(2, NetworkStats.RouteLabel(client.Route));
        // The rate is capped at 9.99, so the text tops out at "999% of real time". A rate of 0.95
        // shows "95%". A non-finite rate shows Measuring.
        SetFact(3, double.IsFinite(serverRate)
            ? Loc.F("{0}% of real time", (Math.Min(serverRate, 9.99) * 100).ToString("0", invariant))
            : Loc.T("Measuring"));
        // A negative gap is shown as 0.0 s.
        SetFact(4, sample.Joined
            ? Loc.F("{0} s ago", Math.Max(0, sample.SecondsSinceHostMessage).ToString("0.0", invariant))
            : "--");
        // Characters divided by 1024, so 3072 characters show "3.0 KB".
        SetFact(5, (client.UploadBacklogCharacters / 1024.0).ToString("0.0", invariant) + " KB");
        SetFact(6, client.LostMotionUpdates.ToString(invariant));
    }

    /// <summary>A network stats panel bound to this scene's client and connection health.</summary>
    private NetworkStatsPanel NewNetworkStatsPanel() => new()
    {
        Client = () => _session.Client,
        OwnCraftId = () => _world is { } w && w.HasActiveVessel ? w.ActiveVessel.Id : null,
        Health = _connectionHealth,
    };

    private void SetFact(int row, string value)
    {
        // Row r's value is child 2r+1, which assumes the grid lays out each row as a caption
        // followed by a value. Row 0 reads child 1.
        if (_connectionFacts?.GetChildOrNull<Label>(row * 2 + 1) is { } label)
            SetCardText(label, value);
    }

    private static void SetCardText(Label label, string text)
    {
        // Writes only on change, so an unchanged refresh leaves the label alone.
        if (label.Text != text) label.Text = text;
    }

    /// <summary>Asks for control of a craft from a menu, after offering a sync first where
    /// one applies. Nothing to do outside a client session.</summary>
    public void TakeControlFromMenu(string vesselId)
    {
        if (_session.Client is not { } client)
            return;
        // When a sync offer is shown, the lease request runs as its continuation. Otherwise it is
        // requested directly, never both.
        if (OfferSyncFirst(Loc.T("you take the controls"), () => client.RequestLease(vesselId)))
            return;
        client.RequestLease(vesselId);
    }

    /// <summary>Tells a client player, once, that their session was rejected or
    /// disconnected, with a way back to the main menu.</summary>
    private void NoticeLostSession()
    {
        // Shown at most once while _lostSessionShown stays set.
        if (_lostSessionShown || _session.Client is not { } client)
            return;
        if (client.State is not (SessionClient.Phase.Rejected or SessionClient.Phase.Disconnected))
            return;
        _lostSessionShown = true;
        var modal = UiModal.Open(_hudLayer, Loc.T("CONNECTION LOST"), 520);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T(client.RejectReason ??
            "The host is no longer reachable. You can keep looking around, but nothing here is live any more."),
            LaserBoltZIndex));
        modal.AddAction(Loc.T("MAIN MENU"), () =>
        {
            modal.Close();
            // The tree's pause state outlives a scene change, so it is cleared before the menu
            // loads.
            _host.GetTree().Paused = false;
            LoadingCurtain.ChangeScene(_host, "res://scenes/main_menu.tscn");
        }, primary: true);
        modal.AddAction(Loc.T("STAY"), modal.Close);
    }

    /// <summary>
    /// Dev-only: write a future manoeuvre node onto the active vessel, then optionally
    /// point along the node's Δv and burn at full throttle. `secondsAhead` is the node's
    /// offset in sim seconds; prograde/normal are the Δv at that node. The state at the
    /// node is propagated from the vessel's current state.
    /// </summary>
    public void DevPlaceManeuverNode(double secondsAhead, double prograde, double normal, bool burn,
        double offDegrees)
    {
        if (_world == null || !_world.HasActiveVessel)
            return;
        var v = _world.ActiveVessel;
        double mu = _world.EffectiveMu(v.PrimaryBody);
        OrbitState nodeState;
        // A failed propagation returns before the existing nodes are cleared, so they survive.
        if (OrbitSolver.PropagateUniversal(v.State.Position, v.State.Velocity, mu, secondsAhead)
            is OrbitState s)
            nodeState = s;
        else
            return;
        // Leaves exactly one node on the vessel.
        v.State.ManeuverNodes.Clear();
        var node = new ManeuverNode
        {
            Id = v.MintManeuverNodeId(),
            ExecutionTime = _world.EvalTime + secondsAhead,
            Prograde = prograde,
            Normal = normal,
            PrimaryBodyId = v.PrimaryBody.Id,
            PositionAtNode = nodeState.Position,
            VelocityAtNode = nodeState.Velocity,
        };
        v.UpsertManeuverNode(node);
        if (!burn)
            return;
        Vec2D dv = ManualManeuverNode.DeltaV(node);
        // Zero angle points along -Y. For example, dv (0,-1) gives 0 and dv (1,0) gives π/2.
        // offDegrees 90 adds π/2.
        v.State.Angle = Math.Atan2(dv.X, -dv.Y) + offDegrees * Math.PI / 180.0;
        // Zeroed so the craft holds the new heading instead of spinning off it.
        v.State.AngularVelocity = 0;
        v.State.Throttle = 1.0;
        v.State.EngineOn = true;
    }

    /// <summary>Dev-only parachute observation: per canopy of the active craft its part,
    /// offset, relative velocity, angle, inflation, tension, rope length, contact time and
    /// opacity, plus the craft's time, speed, angle, altitude and sleep state.</summary>
    public Godot.Collections.Dictionary DevParachuteSnapshot()
    {
        var canopies = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (var (partId, rigging) in _activeVessel.State.ParachuteRigging)
            for (int i = 0; i < rigging.Count; i++)
            {
                var c = rigging.Canopies[i];
                canopies.Add(new Godot.Collections.Dictionary
                {
                    ["part"] = partId,
                    ["canopy"] = i,
                    ["detached"] = rigging.Detached,
                    ["x"] = c.Offset.X,
                    ["y"] = c.Offset.Y,
                    ["vx"] = c.RelativeVelocity.X,
                    ["vy"] = c.RelativeVelocity.Y,
                    ["angle"] = c.Angle,
                    ["inflation"] = c.Inflation,
                    ["tension"] = c.Tension,
                    ["rope"] = c.RopeLength,
                    ["contact"] = c.ContactSeconds,
                    ["fade"] = ParachuteDynamics.Opacity(in rigging, in c),
                });
            }
        return new Godot.Collections.Dictionary
        {
            ["time"] = _world.SimTime,
            ["speed"] = _activeVessel.State.Velocity.Length,
            ["angle"] = _activeVessel.State.Angle,
            ["altitude"] = _activeVessel.PrimaryBody.SurfaceAltitudeAt(_activeVessel.State.Position),
            ["sleeping"] = _activeVessel.Sleeping,
            ["canopies"] = canopies,
        };
    }

    /// <summary>Dev-only: stage the parachute bench with the given key and reload the
    /// flight scene.</summary>
    public void DevRestartParachuteBench(string key)
    {
        foreach (var bench in Core.Sim.DebugScenarios.ParachuteBenches)
            if (bench.Key == key)
            {
                // Staged before the reload. The first bench with a matching key wins.
                GarleZa.UI.DebugHandoff.StageScenario(bench.Build, null);
                _host.GetTree().ReloadCurrentScene();
                return;
            }
        // Reached only when no bench has this key.
        throw new ArgumentException("Unknown parachute bench", nameof(key));
    }

    /// <summary>Dev-only: one command onto the bench's next fixed step. `advance` advances
    /// the parachutes; `cut` cuts them all; `ignite` and `cutoff` turn the engine on and
    /// off; `faster` and `slower` step the time warp.</summary>
    public void DevParachuteCommand(string command)
    {
        switch (command)
        {
            case "advance":
                _sim.Input.AdvanceParachutes = true;
                break;
            case "cut":
                _sim.Input.CutAllParachutes = true;
                break;
            case "ignite":
                _sim.Input.ThrottleAbsolute = 1.0;
                // The toggle is sent only when the engine is off, so "ignite" never shuts a
                // running engine.
                if (!_activeVessel.State.EngineOn)
                    _sim.Input.EngineToggle = true;
                break;
            case "cutoff":
                _sim.Input.EngineForceOff = true;
                break;
            case "slower":
                _sim.TimeWarp.StepDown();
                break;
            case "faster":
                _sim.TimeWarp.StepUp();
                break;
            default:
                // Unknown commands throw rather than being ignored.
                throw new ArgumentException("Unknown parachute command", nameof(command));
        }
    }

    /// <summary>
    /// The craft part under a screen position, the vessel as it is drawn now.
    /// Also gives the fairings the player currently sees through.
    /// </summary>
    private Core.Rocket.Blueprint.GridPart? ActivePartAt(Vector2 screenPos,
        out Vec2D simWorldPos, out IReadOnlySet<string>? seeThrough)
    {
        // Screen to world-root local space through the inverse canvas transform, then shifted by
        // _worldOrigin into sim coordinates.
        Vector2 local = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse() * screenPos;
        simWorldPos = new Vec2D(local.X, local.Y) + _worldOrigin;
        // With no sprite for the vessel, nothing is seen through.
        seeThrough = _railsSprites.TryGetValue(_activeVessel.Id, out RocketSprite? sprite)
            ? sprite.PeekedFairingIds : null;
        return VesselHitTester.HitTest(_activeVessel, simWorldPos, 0.2,
            PartPickShapes.Instance, seeThrough, AppTheme.IsDesktop);
    }

    /// <summary>
    /// Whether a tap here would take a part of the craft rather than land on the world.
    /// </summary>
    private bool StagingTapTargetsCraftPart(Vector2 screenPos)
    {
        // A tap over the map or interactive HUD never targets the craft.
        if (_mapView.Visible || IsPointOverInteractiveHud(screenPos)) return false;
        return ActivePartAt(screenPos, out _, out _) != null;
    }

    private void HandleWorldClick(Vector2 screenPos, bool craftOnly = false)
    {
        // An open blocking modal swallows every world tap.
        if (UiModal.IsBlockingInput)
            return;
        if (EvaBuildTakesWorldTap(screenPos))
            return;
        _mapView.Controller.CloseObjectCard();
        bool lost = ActiveVesselHasLostSignal();
        // A battery badge is resolved before the hull hit test, so a part behind the
        // badge does not take the tap.
        if (!lost && _fuelTransferOverlay is not null &&
            _fuelTransferOverlay.TryBadgeHit(screenPos, out string? batteryPartInstanceId))
        {
            OpenBatteryActionMenu(batteryPartInstanceId!, screenPos);
            return;
        }
        Core.Rocket.Blueprint.GridPart? hitPart = ActivePartAt(screenPos,
            out Vec2D simWorldPos, out IReadOnlySet<string>? seeThrough);
        var hitDef = hitPart == null
            ? null
            : GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(hitPart);
        // With no signal, a part tap reaches only the probe core's menu.
        if (hitPart is not null && lost &&
            (hitDef is null || !TapsProbeCoreMenu(hitDef)))
            return;
        // While the link is locked, a tap on a part with a command to refuse says why;
        // structure, tanks and engines keep their menus.
        bool linkRefusal = hitPart is not null &&
            _controls.Controller.LinkLocked && hitDef is not null &&
            !TapsProbeCoreMenu(hitDef) &&
            !CommNetwork.IsStowedOwnDish(_activeVessel, hitPart.InstanceId) &&
            hitDef.Category is not (GarleZa.Core.Rocket.Parts.PartCategory.Generic
                or GarleZa.Core.Rocket.Parts.PartCategory.Fuel
                or GarleZa.Core.Rocket.Parts.PartCategory.Propulsion);
        if (linkRefusal)
        {
            _toaster.Show(CommLinkText.Reason(CommNetwork.Query(_world, _activeVessel)));
            return;
        }
        // Taps on an open cargo bay wall pass through the bay. A close tap is only remembered
        // here, and the bay toggles only if nothing else further down claims the tap.
        string? cargoIdOnClose = null;
        if (hitPart is not null && hitPart.FairingIsCargoBay &&
            CargoBayResolver.IsWallOpen(_activeVessel.State, hitPart.InstanceId))
        {
            if (CargoBayResolver.IsCloseTap(_activeVessel, hitPart.InstanceId, simWorldPos,
                    0.2, PartPickShapes.Instance))
                cargoIdOnClose = hitPart.InstanceId;
            hitPart = null;
            hitDef = null;
        }
        // While another player flies the craft, only parts that accept such a tap stay
        // tappable.
        bool evaTap = ActiveVesselFlownByOtherPlayer();
        if (evaTap)
        {
            // A craft flown by another player never toggles its cargo bay from this tap.
            cargoIdOnClose = null;
            if (hitPart is not null && hitDef is not null &&
                !Core.Sim.PartControlAccess.AcceptsPartTap(true, OpensCabinMenu(hitPart, hitDef)))
            {
                hitPart = null;
                hitDef = null;
            }
        }
        // A tap on anything but a tank or an engine ends the fuel transfer selection.
        if (_world.FuelTransfer is not null && hitDef?.Category is
                not GarleZa.Core.Rocket.Parts.PartCategory.Fuel and
                not GarleZa.Core.Rocket.Parts.PartCategory.Propulsion)
            DeselectFuelTransfer();
        // Assign mode: tap a part to toggle it in the selected stage. Checked
        // before the fairing, launch-escape and separator handling, which would
        // otherwise claim the tap.
        if (hitPart is not null && _stagingPanel.Controller.EditorAssignActive)
        {
            _stagingPanel.Controller.TogglePartInSelectedStage(hitPart.InstanceId);
            return;
        }
        // A part under a sealed fairing is not tappable: the tap opens a cargo bay or
        // jettisons the fairing instead.
        if (hitPart is not null && _activeVessel.Blueprint is { } bp)
        {
            string? enclosing = GarleZa.Core.Sim.FairingSeal.SealedEnclosingFairingId(
                bp, _activeVessel.State, hitPart.InstanceId);
            if (enclosing is not null)
            {
                // Exception: a part seen through the fairing may take the tap itself.
                if (hitDef != null && seeThrough != null && seeThrough.Contains(enclosing) &&
                    HandleSealedPartTap(hitPart, hitDef, bp, enclosing, screenPos))
                    return;
                var enclosingPart = bp.ByInstanceId(enclosing);
                // A cargo-bay fairing toggles open or shut; any other sealed fairing is
                // jettisoned.
                if (enclosingPart is { FairingIsCargoBay: true })
                    _sim.Input.ToggleCargoBayInstanceId = enclosing;
                else
                    _sim.Input.JettisonFairingInstanceId = enclosing;
                return;
            }
        }
        // Some parts take their own tap before the separator hit test.
        if (hitPart is not null && hitDef is not null && DirectPartTapBeforeSleeve(hitDef))
        {
            HandlePartTap(hitPart, hitDef, screenPos);
            return;
        }
        // Separators are never fired by a tap while another player flies the craft.
        string? separatorId = evaTap
            ? null
            : GarleZa.Core.Sim.EngineSleeveHitTester.SeparatorAt(_activeVessel, simWorldPos);
        if (separatorId != null)
        {
            _sim.Input.FireSeparatorInstanceId = separatorId;
            return;
        }
        if (hitPart == null)
        {
            // A craft-only tap can still toggle a remembered cargo bay, but never reaches vessels,
            // flags or bodies.
            if (craftOnly)
            {
                if (cargoIdOnClose is not null)
                    _sim.Input.ToggleCargoBayInstanceId = cargoIdOnClose;
                return;
            }
            // The non-active vessel test runs twice, with 0.0 before the flag test and 1.0 after
            // it. A planted flag is therefore checked between the two passes.
            if (HandleNonActiveVesselClick(simWorldPos, screenPos, 0.0))
                return;
            // A planted flag under the tap offers its removal.
            PlantedFlag? flag = _flagField.HitTest(simWorldPos);
            if (flag != null)
            {
                ConfirmRemoveFlag(flag);
                return;
            }
            if (HandleNonActiveVesselClick(simWorldPos, screenPos, 1.0))
                return;
            // A remembered close tap only applies once no vessel or flag took the tap, and before
            // the body gets it.
            if (cargoIdOnClose is not null)
            {
                _sim.Input.ToggleCargoBayInstanceId = cargoIdOnClose;
                return;
            }
            HandleBodyClick(simWorldPos, screenPos);
            return;
        }
        // A part whose definition does not resolve takes no tap.
        if (hitDef == null)
            return;
        HandlePartTap(hitPart, hitDef, screenPos);
    }

    /// <summary>
    /// Dev-only: announces and prints the status of the flown craft's first telescope or
    /// geo scanner.
    /// </summary>
    public void DevTapSurveyInstrument(bool telescope)
    {
        if (!_world.HasActiveVessel || _activeVessel.Blueprint is not { } bp)
            return;
        // The first matching part in blueprint order is reported. Parts whose definition does not
        // resolve are skipped.
        foreach (var part in bp.Parts)
        {
            var def = Core.Rocket.Parts.PartCatalog.Resolve(part);
            if (def == null) continue;
            if (telescope ? def.Telescope == null : def.GeoScanner == null) continue;
            AnnounceSurveyStatus(part, def);
            // A null status prints an empty text after the name.
            GD.Print("survey-tap: " + def.Name + ": " +
                Core.Colony.SurveyInstrumentStatus.Of(_world, _activeVessel, part)?.Text);
            return;
        }
        GD.PushWarning("survey-tap: the flown craft has no such instrument");
    }

    /// <summary>
    /// Shows a survey instrument's status, if it has one, as a toast.
    /// </summary>
    private void AnnounceSurveyStatus(Core.Rocket.Blueprint.GridPart part,
        GarleZa.Core.Rocket.Parts.PartDef def)
    {
        // Parts that are neither telescope nor geo scanner get no toast; nor does an instrument
        // with no status.
        if (def.GeoScanner == null && def.Telescope == null) return;
        if (Core.Colony.SurveyInstrumentStatus.Of(_world, _activeVessel, part) is not { } status) return;
        _toaster.Announce(Loc.T(def.Name) + ": " + status.Text, status.IsCaution);
    }

    private void ConfirmRemoveFlag(PlantedFlag flag)
    {
        UiModal.Confirm(_hudLayer, Loc.T("Remove flag"),
            Loc.F("Remove \"{0}\"?\nPlanted by {1}.", flag.Name, flag.PlantedByName),
            Loc.T("REMOVE"), new FlagRemovalScope { controller = this, flag = flag }.ConfirmRemoveFlag, true);
    }

    /// <summary>
    /// Parts whose own tap wins over a separator under it: launch-escape motors,
    /// separators and every category but structural, aerodynamic and coupling parts.
    /// </summary>
    private static bool DirectPartTapBeforeSleeve(GarleZa.Core.Rocket.Parts.PartDef def)
        => def.LaunchEscape is not null || def.ActsAsSeparator ||
           def.Category is not (GarleZa.Core.Rocket.Parts.PartCategory.Generic
               or GarleZa.Core.Rocket.Parts.PartCategory.Aero
               or GarleZa.Core.Rocket.Parts.PartCategory.Separator);
}
