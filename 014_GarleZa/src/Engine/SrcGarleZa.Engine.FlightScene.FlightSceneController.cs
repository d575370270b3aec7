using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.Engine;

// Part, body and vessel taps in flight — what a click on a part, a planet or another craft does.
internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Answers a tap on a part sealed inside a fairing. The first matching branch wins, and false
    /// means nothing here answers the tap, so the caller is free to treat it otherwise.
    /// </summary>
    private bool HandleSealedPartTap(GridPart hit, PartDef def, GridBlueprint bp,
        string sealingFairing, Vector2 screenPos)
    {
        string id = hit.InstanceId;
        if (TapsProbeCoreMenu(def))
        {
            // Core probes open their menu whatever the signal. Only the other-player gate applies,
            // as in HandlePartTap.
            if (PartControlAccess.AcceptsPartTap(ActiveVesselFlownByOtherPlayer(), false))
                OpenGeneratorMenu(hit, def, screenPos);
        }
        else if (FairingSeal.SeparatorFiresSealed(bp, sealingFairing, def))
        {
            // Of the branches here, only firing a sealed separator checks the signal.
            if (!ActiveVesselHasLostSignal())
            {
                WarnStagingAtRailsWarp();
                _sim.Input.FireSeparatorInstanceId = id;
            }
        }
        else if (def.Category == PartCategory.Fuel)
        {
            HandleFuelTankTap(id);
        }
        else if (def.Category == PartCategory.Power
            || def.Category is PartCategory.Command or PartCategory.Habitation && def.MaxChargeKwh > 0
            && !OpensCabinMenu(hit, def))
        {
            HandleBatteryTap(id);
        }
        else if (FairingSeal.EngineSwitchWorksSealed(def))
        {
            ToggleEngineFromTap(id);
        }
        else if (def.FlightTermination != null)
        {
            _sim.Input.ActivateFlightTerminationInstanceId = id;
        }
        else
        {
            return false;   // nothing answers a tap on a closed engine compartment
        }
        return true;
    }

    /// <summary>
    /// True for a crewed command or fuselage cabin. A cabin with a lit photo always qualifies; one
    /// without needs at least one occupant.
    /// </summary>
    private bool OpensCabinMenu(GridPart hit, PartDef def)
    {
        if (def.Crew != null && def.Category is PartCategory.Command or PartCategory.Habitation)
        {
            // A cabin without a lit photo only opens its menu while someone sits in it.
            if (def.TextureLitRef == null)
            {
                var occupants = CrewSeats.OccupantsOf(_activeVessel.State, hit.InstanceId);
                // A null occupant list counts as empty.
                return occupants is { Count: > 0 };
            }
            return true;
        }
        return false;
    }
    
    private void RetractAnchor(string partInstanceId)
    {
        if (ActiveVesselHasLostSignal()) return;               // lost signal — no remote control
        if (!Core.Sim.PartControlAccess.AcceptsPartTap(ActiveVesselFlownByOtherPlayer(), false)) return;
        // Retract is offered only while actually deployed. Without this gate a
        // redundant retract on an already-retracted anchor enqueues a stray toggle
        // and animates the anchor the wrong way.
        if (!_activeVessel.State.DeployedDeployableIds.Contains(partInstanceId)) return;
        if (!Core.Sim.PilotCommandResolver.CanToggleDeployable(_activeVessel, partInstanceId)) return;  // blocked
        _sim.Input.ToggleDeployableInstanceId = partInstanceId;
    }

    /// <summary>
    /// Order matters: the first matching branch takes the tap and returns. The winch, launch escape
    /// and separator checks come before the category checks, so a part that has one of them never
    /// reaches its category's action. A cabin that opens its menu never reaches the battery branch;
    /// its menu carries the battery badge instead.
    /// </summary>
    private void HandlePartTap(GridPart hit, PartDef def, Vector2 screenPos)
    {
        // Core probes open their own menu whatever the signal: only the other-player
        // gate applies to them.
        if (TapsProbeCoreMenu(def))
        {
            if (PartControlAccess.AcceptsPartTap(ActiveVesselFlownByOtherPlayer(), false))
                OpenGeneratorMenu(hit, def, screenPos);
            return;
        }
        if (ActiveVesselHasLostSignal()) return;               // lost signal — no remote control
        // The second argument tells the gate whether this tap would open a cabin menu.
        if (!PartControlAccess.AcceptsPartTap(ActiveVesselFlownByOtherPlayer(), OpensCabinMenu(hit, def))) return;
        if (_activeVessel.Kind == VesselKind.Astronaut && def.Id == "astronaut")
        {
            ToggleEvaBuild();
            return;
        }
        // Runs for every tap that gets past the gates, before any part-specific action.
        AnnounceSurveyStatus(hit, def);
        if (def.Winch is not null)
        {
            OpenWinchMenu(hit, def, screenPos);
            return;
        }
        if (def.LaunchEscape is not null)
        {
            _sim.Input.ActivateLaunchEscapeInstanceId = hit.InstanceId;
            return;
        }
        if (def.ActsAsSeparator)
        {
            WarnStagingAtRailsWarp();
            _sim.Input.FireSeparatorInstanceId = hit.InstanceId;
            return;
        }
        // A crewless compartment with a lit photo toggles its lights straight away, without a
        // menu.
        if (def.Crew == null && def.TextureLitRef != null && def.Category == PartCategory.Generic)
        {
            _sim.Input.ToggleCabinLightsInstanceId = hit.InstanceId;
            return;
        }
        if (OpensCabinMenu(hit, def))
        {
            OpenEvaMenu(hit, screenPos);
            return;
        }
        if (GeneratorSwitch.IsSwitchable(def))
        {
            OpenGeneratorMenu(hit, def, screenPos);
            return;
        }
        if (def.Category is PartCategory.Command or PartCategory.Habitation && def.MaxChargeKwh > 0)
        {
            HandleBatteryTap(hit.InstanceId);
            return;
        }
        if (def.Category == PartCategory.Rcs)
        {
            // A vessel-wide flag: any RCS part switches all of RCS, not this instance alone.
            _sim.Input.RcsToggle = true;
            return;
        }
        if (def.Category == PartCategory.Docking)
        {
            _sim.Input.UndockPortInstanceId = hit.InstanceId;
            return;
        }
        if (def.Category == PartCategory.Grabber)
        {
            _sim.Input.ToggleGrabberInstanceId = hit.InstanceId;
            return;
        }
        if (def.Category == PartCategory.Joint)
        {
            _sim.Input.ToggleJointInstanceId = hit.InstanceId;
            // A free-swing hinge shows no answer of its own, so the part flashes the
            // moment the pilot asks, in the direction that was requested.
            if (hit.HingeFreeSwing && def.Hinge != null
                && _railsSprites.TryGetValue(_activeVessel.Id, out RocketSprite spHinge))
                spHinge.FlashEngineToggle(hit.InstanceId,
                    !_activeVessel.State.UnlockedJointIds.Contains(hit.InstanceId));
            return;
        }
        if (def.Category == PartCategory.Fuel)
        {
            HandleFuelTankTap(hit.InstanceId);
            return;
        }
        if (def.Category == PartCategory.Power)
        {
            HandleBatteryTap(hit.InstanceId);
            return;
        }
        if (def.Category == PartCategory.Fairing)
        {
            // A cargo-bay fairing opens and closes; any other fairing is jettisoned.
            if (hit.FairingIsCargoBay) _sim.Input.ToggleCargoBayInstanceId = hit.InstanceId;
            else _sim.Input.JettisonFairingInstanceId = hit.InstanceId;
            return;
        }
        if (def.Laser is not null)
        {
            // The toggle still goes to the sim, which refuses the fire; the note says why
            // instead of leaving a dead control.
            if (!_activeVessel.State.WeaponStartedAt.ContainsKey(hit.InstanceId)
                && _world.SharedWorld && !_world.SharedRules.AllowBombs
                && _activeVessel.Blueprint?.ByInstanceId(hit.InstanceId) is { WeaponDamage: true })
                _session.Notify(GarleZa.Loc.T("Weapon damage is off in this shared world. The host can allow it in the pause menu."));
            _sim.Input.ToggleLaserInstanceId = hit.InstanceId;
            return;
        }
        if (def.Drill is not null)
        {
            if (_world.SharedWorld && !_world.SharedRules.AllowDrills)
            {
                _session.Notify(GarleZa.Loc.T("Drilling is off in this shared world. The host can allow it in the pause menu."));
                return;
            }
            // Turning OFF only retracts a bit — it digs nothing, edits nothing. Turning ON
            // changes the craft, so it may first be offered for sync.
            string drillPart = hit.InstanceId;
            // Only turning the drill on is offered for sync. When the offer takes over (true), the
            // lambda issues the toggle later. Otherwise the toggle goes out at once below. The id
            // is copied to a local so the lambda holds only that string.
            if (!_activeVessel.State.ActiveDrillIds.Contains(drillPart)
                && OfferPermanentEditSyncFirst(GarleZa.Loc.T("the drill starts"),
                    () => _sim.Input.ToggleDrillInstanceId = drillPart))
                return;
            _sim.Input.ToggleDrillInstanceId = drillPart;
            return;
        }
        if (def.WingControlDeflectionRad > 0)
        {
            _sim.Input.ToggleControlSurfaceInstanceId = hit.InstanceId;
            return;
        }
        if (def.Deploy is { HasMotion: true })
        {
            _sim.Input.ToggleDeployableInstanceId = hit.InstanceId;
            return;
        }
        if (def.Category == PartCategory.Propulsion)
        {
            ToggleEngineFromTap(hit.InstanceId);
            return;
        }
        if (def.Category == PartCategory.Wheel)
        {
            _sim.Input.ToggleWheelInstanceId = hit.InstanceId;
            return;
        }
        if (def.Category == PartCategory.Recovery)
        {
            _sim.Input.AdvanceParachuteInstanceId = hit.InstanceId;
            return;
        }
        if (def.Category == PartCategory.Bomb)
        {
            // In a shared world the host's rule decides; a refused tap explains itself
            // instead of going quiet.
            if (_world.SharedWorld && !_world.SharedRules.AllowBombs)
            {
                _session.Notify(BombDetonationResolver.BombsOffNotice);
                return;
            }
            // The blast changes the world, so it may first be offered for sync.
            string bomb = hit.InstanceId;
            // Every detonation is offered for sync first. The same fall-through applies as for the
            // drill.
            if (OfferPermanentEditSyncFirst(GarleZa.Loc.T("the bomb goes off"),
                    () => _sim.Input.DetonateBombInstanceId = bomb))
                return;
            _sim.Input.DetonateBombInstanceId = bomb;
            return;
        }
        if (def.FlightTermination != null)
        {
            _sim.Input.ActivateFlightTerminationInstanceId = hit.InstanceId;
            return;
        }
    }

    /// <summary>
    /// A one-shot check for the last engine tap. The pending ids are cleared before any test, so
    /// each tap is judged once. The vessel is looked up by id because the active vessel may have
    /// changed since the tap.
    /// </summary>
    private void ResolveEngineToggleFlash()
    {
        string part = _engineFlashPartId;
        if (part is null) return;
        string vesselId = _engineFlashVesselId;
        _engineFlashPartId = null;
        _engineFlashVesselId = null;
        Vessel v = vesselId != null ? _world.ById(vesselId) : null;
        // A vessel no longer in the world gets no flash.
        if (v is null) return;
        // An engine that is visibly burning answers the tap itself; only one that
        // gives no visible answer gets the flash.
        if ((VesselFuel.MasterThrottle(v.State) > 0 || v.State.LitSolidIds.Contains(part))
            && v.Blueprint is GridBlueprint bp
            && !VesselFuel.IsEngineCovered(bp, v.State, part)
            && VesselFuel.EngineHasFuel(v, part)
            && VesselFuel.CanBreathe(v, part))
            return;
        bool disabled = v.State.DisabledEngineIds.Contains(part);
        // No change from the state recorded at the tap means the sim refused the toggle, so
        // nothing flashes. The flash shows the new state: true means now enabled.
        if (disabled == _engineFlashWasDisabled) return;
        if (_railsSprites.TryGetValue(v.Id, out RocketSprite sp))
            sp.FlashEngineToggle(part, !disabled);
    }

    private void HandleFlightTerminationRequests()
    {
        FlightTerminationResolver.ConsumeRequests(_world);
    }

    private void OpenFlightActionMenu(HudActionMenu menu, Vector2 screenPos,
        string anchorPartInstanceId = null, bool needsSignal = true)
    {
        // Only one flight action menu is open at a time; a new one closes the last.
        if (GodotObject.IsInstanceValid(_flightActionMenu)) _flightActionMenu.Close();
        _flightActionMenu = menu;
        if (anchorPartInstanceId != null && _hudRoot != null)
        {
            // needsSignal false keeps the menu while the vessel is still in the world, even
            // without signal.
            menu.AnchorStillValid = PartAnchorStillValid(anchorPartInstanceId, needsSignal);
            menu.AnchorScreenPos = PartScreenAnchor(anchorPartInstanceId);
            // The menu fades with the vessel's marker as the view zooms out.
            menu.AnchorVisibility = () =>
                FuelTransferMarkerVisibility.Opacity(
                    (float)_effectiveZoom,
                    Math.Max(_activeVessel.Width, _activeVessel.Height));
            // Anchored — the menu floats level with the part, under the flight HUD.
            menu.ShowAt(_hudRoot, screenPos);
            return;
        }
        // Plain open — the menu tops the HUD.
        menu.ShowAt(_hudLayer, screenPos);
    }

    // The menu's own check on its anchor: gone when the player can no longer control
    // the part, the vessel changed, or the part itself is gone.
    private Func<bool> PartAnchorStillValid(string partInstanceId, bool needsSignal = true)
    {
        // Captured at open time, so the check fails once the player switches vessels.
        Vessel vessel = _activeVessel;    // the vessel whose part the menu targets
        return () => vessel == _activeVessel
            && (needsSignal ? !ActiveVesselHasLostSignal() : _world.ContainsVessel(vessel))
            && vessel.Blueprint?.ByInstanceId(partInstanceId) != null;
    }

    // The part's centre in the HUD layer's own coordinates. The canvas item's
    // global transform carries every zoom plus the body pan, so the projection
    // stays honest across zoom steps without resizing anything.
    private Func<Vector2?> PartScreenAnchor(string partInstanceId)
    {
        Vessel vessel = _activeVessel;
        return () =>
        {
            // Null removes the anchor: another vessel is active, the part or sprite is gone, or
            // the projection is not finite.
            if (vessel is null || vessel != _activeVessel) return null;
            GridPart part = vessel.Blueprint?.ByInstanceId(partInstanceId);
            PartDef def = part == null ? null : PartCatalog.Resolve(part);
            if (part == null || def == null) return null;
            if (!_railsSprites.TryGetValue(vessel.Id, out RocketSprite sprite)
                || !GodotObject.IsInstanceValid(sprite)) return null;
            // The rails sprite's own body-local frame maps to the view under its
            // canvas transform; compose the part centre from both.
            Vec2D bodyLocal = VesselPoseSnapshot.For(vessel).PartCentreBodyLocal(part, def);
            var bodyPos = new Godot.Vector2((float)bodyLocal.X, (float)bodyLocal.Y);
            Vector2 screen = sprite.GetGlobalTransformWithCanvas() * bodyPos;
            return float.IsFinite(screen.X) && float.IsFinite(screen.Y) ? screen : (Vector2?)null;
        };
    }

    private void OpenEvaMenu(GridPart cabin, Vector2 screenPos)
    {
        if (ActiveVesselHasLostSignal()) return; // lost signal — no remote control
        // A cabin with occupants shows the crew button; a crewless cabin carrying a lit
        // photo instead offers its own lamp control.
        var occupants = CrewSeats.OccupantsOf(_activeVessel.State, cabin.InstanceId);
        PartDef cabinDef = PartCatalog.Resolve(cabin);
        bool hasLamp = cabinDef?.TextureLitRef != null;
        // An empty cabin without a lamp gets no menu.
        if (occupants is null || occupants.Count == 0) { if (!hasLamp) return; }
        const float maxHeight = 230f;
        const float minHeight = 150f;
        // Only a networked session can show the pilot note, so only it gets the taller menu.
        var menu = new HudActionMenu(cabinDef == null ? null : GarleZa.Loc.T(cabinDef.Name),
            _session.IsNetworked ? maxHeight : minHeight,
            opaque: false, deck: true);
        bool astronautInCatalog = Core.Rocket.Parts.PartCatalog.TryById("astronaut") != null;
        bool powered = VesselPower.HasElectricPower(_activeVessel);
        // A vessel another player controls says who flies it (or why nobody does).
        bool remoteControlled = _session.IsNetworked && _session.IsRemotelyControlled(_activeVessel);
        if (remoteControlled)
        {
            string flyer = _session.PilotOf(_activeVessel);
            menu.AddDisabledNote(_activeVessel.Ghost
                ? (_session.ClearingAfterSync(_activeVessel) ? GarleZa.Loc.T("Passing through until clear") : GarleZa.Loc.T("Out of sync"))
                : flyer != null ? GarleZa.Loc.F("Flown by {0}", flyer) : GarleZa.Loc.T("Nobody at the controls"));
        }
        if (occupants != null && occupants.Count > 0)
            menu.AddItem(GarleZa.Loc.F("Crew ({0})", occupants.Count), () =>
            {
                UiAudio.Instance?.PlayClick();
                OpenCrewManager(cabin, cabinDef, powered, astronautInCatalog);
            }, true, false, true);
        if (hasLamp && !remoteControlled)   // the vessel's lamps are the remote pilot's
        {
            bool on = _activeVessel.State.CabinLightsOnIds.Contains(cabin.InstanceId);
            menu.AddItem(on ? GarleZa.Loc.T("Lights: on") : GarleZa.Loc.T("Lights: off"), () =>
            {
                UiAudio.Instance?.PlayClick();
                _sim.Input.ToggleCabinLightsInstanceId = cabin.InstanceId;
            }, true, false, true);
        }
        AttachCabinBatteryWidget(menu, cabin);
        // Anchored to the cabin, with the default signal check, so the menu goes away when the
        // cabin or the signal is lost.
        OpenFlightActionMenu(menu, screenPos, cabin.InstanceId);
    }

    // Shared occupants-screen launcher so the cabin EVA menu and an EVA'd seat tap open
    // the same crew sheet. `isMyCrew` (participants): only the sender's own crew on a shared
    // vessel — the roster names everyone, the seats stay the sender's (you cannot exit a
    // stranger over their head).
    private void OpenCrewManager(GridPart cabin, PartDef cabinDef, bool powered,
        bool suitInCatalog, Func<string, bool> isMyCrew = null,
        int? capacity = null)
    {
        Vessel viewedVessel = _activeVessel;
        // Shared when networked or when the caller supplies its own crew filter. A caller's filter
        // replaces the session's.
        bool shared = _session.IsNetworked || isMyCrew != null;
        Func<string, bool> mine = isMyCrew ?? _session.IsMyCrew;
        string cabinId = cabin.InstanceId;
        // The roster's ownership, exit state and exit request for this cabin.
        var roster = new EvaRosterScope
        {
            shared = shared, mine = mine, controller = this,
            powered = powered, suitInCatalog = suitInCatalog, cabinId = cabinId,
        };
        var source = new FlightCrewSource(_hudLayer, _world, _sim, viewedVessel, cabinId,
            GarleZa.Loc.T(cabinDef.Name), capacity ?? cabinDef.CrewCapacity,
            roster.IsOwnCrew, roster.ExitState, roster.SelectExit);
        CrewManagerDialog.Open(_hudLayer, source);
    }

    // The cabin's battery badge, beside the crew button: it shows the cell's charge and
    // opens the battery's own menu.
    private void AttachCabinBatteryWidget(HudActionMenu menu, GridPart cabin)
    {
        PartDef cabinDef = PartCatalog.Resolve(cabin);
        // Parts with zero or negative capacity get no badge.
        if (cabinDef == null || cabinDef.MaxChargeKwh <= 0) return;
        string cabinId = cabin.InstanceId;
        Vessel vessel = _activeVessel;      // read afresh each time from this craft's blueprint
        var widget = new BatteryBadgeButton
        {
            ReadState = () =>
            {
                GridPart fresh = vessel.Blueprint?.ByInstanceId(cabinId);
                PartDef freshDef = fresh == null ? null : PartCatalog.Resolve(fresh);
                // A vanished part reads as empty and not isolated.
                if (fresh == null || freshDef == null) return (0.0, 0.0, false);
                return (BatteryNetworkResolver.CellChargeKwh(vessel.State, fresh, freshDef),
                    BatteryNetwork.EffectiveMaxChargeKwh(fresh, freshDef),
                    BatteryIsolation.IsIsolated(vessel.State, cabinId));
            },
        };
        widget.Tapped = () =>
        {
            // The position is read while the badge still sits in the open menu, before Close.
            Vector2 anchor = widget.GetGlobalRect().Position;
            menu.Close();   // the badge's own menu replaces the cabin's
            OpenBatteryActionMenu(cabinId, anchor);
        };
        menu.SetSideWidget(widget);
    }

    private void OpenBatteryActionMenu(string cellInstanceId, Vector2 screenPos)
    {
        if (ActiveVesselHasLostSignal()) return; // lost signal — no remote control
        GridBlueprint bp = _activeVessel.Blueprint;
        // Also returns when the blueprint is null.
        if (bp is not GridBlueprint gridBp) return;
        GridPart cell = gridBp.ByInstanceId(cellInstanceId);
        PartDef def = cell == null ? null : PartCatalog.Resolve(cell);
        if (cell == null || def == null) return;
        VesselState state = _activeVessel.State;

        var menu = new HudActionMenu(GarleZa.Loc.T(def.Name), 272f,
            opaque: false, deck: true);
        if (BatteryIsolation.IsIsolated(state, cellInstanceId))
        {
            menu.AddItem(GarleZa.Loc.T("Reactivate battery"), () =>
            {
                UiAudio.Instance?.PlayClick();
                _sim.Input.ReactivateBatteryInstanceId = cellInstanceId;
            }, true, false, true);
        }
        else
        {
            BatteryNetwork net = BatteryNetworkResolver.ForPart(
                BatteryNetworkResolver.Of(gridBp), cellInstanceId);
            // Draining needs another active cell on the same network. Otherwise a note replaces
            // the action.
            if (net != null && BatteryIsolation.HasOtherActiveCell(net, state, cellInstanceId))
            {
                menu.AddItem(GarleZa.Loc.T("Drain into other batteries"), () =>
                {
                    UiAudio.Instance?.PlayClick();
                    _sim.Input.DrainBatteryInstanceId = cellInstanceId;
                }, enabled: true, closeOnSelect: true, destructive: true);
            }
            else
            {
                // No charge to redistribute; say why rather than show nothing.
                menu.AddDisabledNote(GarleZa.Loc.T("No other battery to receive charge"));
            }
        }
        OpenFlightActionMenu(menu, screenPos, cellInstanceId);
    }

    // Remembers the toggle so ResolveEngineToggleFlash can flash the part once the
    // sim has answered it.
    private void ToggleEngineFromTap(string engineInstanceId)
    {
        _sim.Input.ToggleEngineInstanceId = engineInstanceId;
        _engineFlashVesselId = _activeVessel.Id;
        _engineFlashPartId = engineInstanceId;
        // Recorded before the sim applies the toggle. ResolveEngineToggleFlash compares against
        // this value to see whether the toggle took.
        _engineFlashWasDisabled = _activeVessel.State.DisabledEngineIds.Contains(engineInstanceId);
    }

    private bool HandleBodyClick(Vec2D simWorldPos, Vector2 screenPos)
    {
        if (_world.Galaxy.IsInterstellar(_activeVessel.Id)) return false; // sim metres there are not comparable; keep the click
        double mpp = _effectiveZoom;
        // The `!(mpp > 0)` form also rejects NaN.
        if (!(mpp > 0) || !double.IsFinite(mpp)) return false;

        Vector2 view = _host.GetViewportRect().Size;
        // Half the shorter view side, in metres. For a 1000×600 view at 2 metres per pixel: 0.5 ×
        // 600 / 2 = 150 m.
        double viewFar = 0.5 * Math.Min(view.X, view.Y) / mpp;
        float tapMinRadiusPx = AppTheme.S(BodyTapMinRadiusPx); // a sliver world keeps a usable target
        // A tap on or right beside the craft belongs to the craft, never to a body.
        if (VesselHitTester.HitTest(_activeVessel, simWorldPos,
                AppTheme.S(ActiveCraftTapGuardPx) / mpp,
                PartPickShapes.Instance) != null) return false;

        _bodyTapCandidates.Clear();
        var bodies = _world.SolarSystem.Bodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            CelestialBody body = bodies[i];
            // Barycentres have no surface to tap.
            if (body.IsBarycenter) continue;
            float flareHalfPx = _bodyFlares?.DrawnFlareHalfPx(body) ?? 0f;
            // A body is a candidate when it has a rendered disc or a drawn flare.
            bool hasDisc = HasRenderedBodyDisc(body);
            if (!hasDisc && flareHalfPx <= 0f) continue;
            // The upper bound of the surface radius, so the whole drawn disc is tappable.
            double maxSurfaceRadius = body.MaxSurfaceRadiusUpperBound;
            double markerRadius = BodyTapPicker.MarkerRadiusMetres(
                maxSurfaceRadius, hasDisc, flareHalfPx, mpp, tapMinRadiusPx);
            if (!hasDisc && markerRadius <= 0) continue;
            Vec2D bodyPosInPrimary = ReferenceFrame.Position(Vec2D.Zero, body, _sceneFrameBody,
                _world.EvalTime, _world.BodyMotion);
            _bodyTapCandidates.Add(new BodyTapCandidate(body.Id, bodyPosInPrimary,
                maxSurfaceRadius, markerRadius));
        }

        // Null leaves the click unclaimed for other handlers.
        string chosen = BodyTapPicker.Pick(_bodyTapCandidates, simWorldPos, viewFar);
        if (chosen == null) return false;
        var body2 = _world.SolarSystem.TryById(chosen);
        if (body2 == null) return false;
        // Every body tap opens the body's card where the tap landed. Close whatever
        // is already open first — a craft card, then any action menu.
        if (GodotObject.IsInstanceValid(_vesselTapCard))
            _vesselTapCard.Close();
        if (GodotObject.IsInstanceValid(_flightActionMenu))
            _flightActionMenu.Close();
        _mapView.Controller.OpenBodyTapSheetFromFlight(body2, screenPos,
            ActiveCraftCardKeepOut(view), TappedBodyCardKeepOut(body2, mpp, tapMinRadiusPx));
        return true;
    }

    // The craft's footprint on screen, which the body card keeps clear of; null when
    // there is nothing to keep clear.
    private Rect2? ActiveCraftCardKeepOut(Vector2 view)
    {
        Vector2 craft = SceneToScreen(VesselScenePositionD(_activeVessel));
        double radiusMetres = VesselRuntimePhysics.BoundingRadius(_activeVessel) * _effectiveZoom;
        if (TapCardKeepOut.AroundCraft((double)craft.X, (double)craft.Y, radiusMetres,
                AppTheme.S(48f), view.X, view.Y) is not { } square)
            return null;
        return new Rect2((float)square.X, (float)square.Y, (float)square.Side, (float)square.Side);
    }

    /// <summary>
    /// Finds the other vessel whose part lies under the click. Vessels the player cannot navigate
    /// to, and those without a blueprint, are skipped.
    /// </summary>
    private bool HandleNonActiveVesselClick(Vec2D clickInSceneFrame, Vector2 screenPos,
        double paddingMetres = 1.0)
    {
        // The click lands in the scene frame; bring it into each candidate vessel's
        // own primary frame and hit-test its parts there. The nearest hit wins.
        Vessel nearest = null;
        GridPart nearestPart = null;
        double bestDistSq = double.PositiveInfinity;
        foreach (Vessel v in _world.Vessels)
        {
            if (v.Id == _activeVessel.Id) continue;
            if (!VesselKindPolicy.IsNavigableTarget(v)) continue;
            if (v.Blueprint == null) continue;

            Vec2D posInTargetFrame = ReferenceFrame.Position(
                clickInSceneFrame, _sceneFrameBody, v.PrimaryBody,
                _world.EvalTime, _world.BodyMotion);
            GridPart hit = VesselHitTester.HitTest(v, posInTargetFrame,
                paddingMetres: paddingMetres,
                shapes: PartPickShapes.Instance);
            if (hit == null) continue;

            double dx = posInTargetFrame.X - v.State.Position.X;
            double dy = posInTargetFrame.Y - v.State.Position.Y;
            double distSq = dx * dx + dy * dy;
            // Nearness is measured to the vessel's position, not to the hit part. On a tie, the
            // vessel earlier in the list is kept.
            if (distSq >= bestDistSq) continue;
            bestDistSq = distSq;
            nearest = v;
            nearestPart = hit;
        }

        // The drawn flare is a fallback, used only when no part was hit.
        if (nearest == null)
            if (_vesselFlares?.FlareAtScreen(screenPos) is { } flared
                && flared.Id != _activeVessel.Id && VesselKindPolicy.IsNavigableTarget(flared))
            {
                OpenFlightVesselActionMenu(flared, screenPos);
                return true;
            }
        if (nearest == null || nearestPart == null) return false;
        OpenFlightVesselActionMenu(nearest, screenPos);
        return true;
    }

    // A body has a rendered disc when it is the scene's planet or one of the drawn
    // moons and neighbours.
    private bool HasRenderedBodyDisc(CelestialBody body) =>
        body == _planet.Controller.Body || _moonVisuals.ContainsKey(body.Id) || _neighbourVisuals.ContainsKey(body.Id);
}
