using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Core = GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>
/// The flight scene's vessel-control surface: vessel tap menus, fuel/battery transfer and the perf-protocol drives. Owned by
/// <see cref="FlightScene"/> as a composed collaborator, sharing its fields.
/// </summary>
internal sealed partial class FlightSceneController
{
    /// <summary>The screen square a tapped body's card must stay clear of; null when the body has none.</summary>
    private Nullable<Rect2> TappedBodyCardKeepOut(CelestialBody body, double zoom, float minMarkerPx)
    {
        // The body's own origin (Vec2D.Zero in its frame) is placed in the scene frame at the
        // current eval time, then mapped to screen pixels.
        Vector2 centre = SceneToScreen(ReferenceFrame.Position(Vec2D.Zero, body, _sceneFrameBody, _world.EvalTime, _world.BodyMotion));
        // The square's half-side is never below minMarkerPx; a drawn flare larger than that widens
        // it.
        float half = Math.Max(minMarkerPx, _bodyFlares?.DrawnFlareHalfPx(body) ?? 0f);
        Core.Bodies.KeepOutSquare? square = Core.Bodies.TapCardKeepOut.AroundDisc(
            centre.X, centre.Y, body.MaxSurfaceRadiusUpperBound * zoom, half);
        // AroundDisc may return no square; the caller then treats the body as having no keep-out.
        if (square is not { } s) return null;
        return new Rect2((float)s.X, (float)s.Y, (float)s.Side, (float)s.Side);
    }

    // Dev flight-active vessel taps share ONE card tree with the build-canvas long-presses and every other radial surface.
    private void OpenFlightVesselActionMenu(Vessel vessel, Vector2 screenPos)
    {
        // All other cards and menus close first because vessel taps share one card tree; two open
        // cards would fight over it.
        _mapView.Controller.CloseObjectCard();
        if (GodotObject.IsInstanceValid(_vesselTapCard)) _vesselTapCard.Close();
        if (GodotObject.IsInstanceValid(_flightActionMenu)) _flightActionMenu.Close();
        // The card hangs off the HUD root when there is one, otherwise off the HUD layer.
        _vesselTapCard = VesselTapMenu.OpenDeck(
            _hudRoot ?? (Node)_hudLayer, _world, _session, vessel,
            new VesselTapMenu.Hooks
            {
                SwitchTo = SwitchToFlightVessel,
                EditAppearance = OpenFlightVesselAppearanceDialog,
                Delete = ConfirmDeleteFlightVessel,
                DeletesFlownCraft = true,
                ShowInfo = v => BodyInfoPanel.ShowAsteroid(v, _world, _hudLayer),
                // Spectate = the relay to another PLAYER's vessel; StopSpectating ends the relay.
                Spectate = address => SpectatePlayer(address),
                StopSpectating = StopSpectating,
                WatchCraft = v => WatchCraft(v)
            },
            screenPos);
    }
    private void HandleFuelTankTap(string tappedPartId) => HandleTransferTap(tappedPartId, TransferResource.Fuel);
    private void HandleBatteryTap(string tappedPartId) => HandleTransferTap(tappedPartId, TransferResource.Electric);

    /// <summary>
    /// Fuel/battery transfer: tap a TANK to select its network as the transfer SOURCE; tap the selected network again to deselect
    /// (abort); tap another network to make it the destination. A tap of the other kind (or on another vessel) starts a fresh
    /// selection. Locked without signal and on a vessel a peer controls; a tap on a part with no network selects nothing.
    /// </summary>
    private void HandleTransferTap(string tappedPartId, TransferResource kind)
    {
        if (ActiveVesselHasLostSignal()) return;                                                            // no signal: no transfer
        if (_session.IsRemotelyControlled(_activeVessel)) return;                                      // a peer's vessel stays hands-off
        GridBlueprint bp = _activeVessel.Blueprint;
        if (bp == null) return;
        IReadOnlySet<string> partIds = null;
        bool isSolidNetwork = false;
        if (kind == TransferResource.Electric)
        {
            BatteryNetwork network = BatteryNetworkResolver.ForPart(BatteryNetworkResolver.Of(bp), tappedPartId);
            // A battery network with zero max charge counts as no network, so tapping it selects
            // nothing. Fuel networks are taken whatever their contents.
            if (network != null && network.MaxChargeKwh > 0) partIds = network.PartInstanceIds;
        }
        else
        {
            FuelNetwork network = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(bp), tappedPartId);
            if (network != null) { partIds = network.PartInstanceIds; isSolidNetwork = network.IsSolid; }
        }
        // A tap on a part without a network leaves any pending selection untouched.
        if (partIds == null) return;
        FuelTransfer pending = _world.FuelTransfer;
        // A new vessel or a new resource kind always restarts the selection. The old one goes
        // through DeselectFuelTransfer so a move already under way keeps running in the
        // background.
        if (pending == null || pending.VesselId != _activeVessel.Id || pending.Kind != kind)
        {
            DeselectFuelTransfer();
            _world.FuelTransfer = new FuelTransfer { VesselId = _activeVessel.Id, Kind = kind, SourcePartIds = new HashSet<string>(partIds), SourceTankInstanceId = tappedPartId };
            return;
        }
        // Abort clears the selection directly, not through DeselectFuelTransfer.
        if (SetEquals(pending.SourcePartIds, partIds)) { _world.FuelTransfer = null; return; }   // tapping the source again = abort
        // a tap on the chosen destination network clears the destination and keeps the source
        if (pending.DestPartIds != null && SetEquals(pending.DestPartIds, partIds))
        {
            // The transfer is rebuilt without a destination; the source set and source tank carry
            // over unchanged.
            _world.FuelTransfer = new FuelTransfer { VesselId = pending.VesselId, Kind = pending.Kind, SourcePartIds = pending.SourcePartIds, SourceTankInstanceId = pending.SourceTankInstanceId };
            return;
        }
        // A solid network has no destination: tapping one picks it up as the new source. A held selection, or a solid fuel
        // source, likewise lets go before the re-source.
        if (pending.HasDest || isSolidNetwork
            || (kind == TransferResource.Fuel && pending.SourceTankInstanceId != null
                && FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(bp), pending.SourceTankInstanceId) is { IsSolid: true }))
        {
            // Deselect before re-sourcing, so a started move with a destination moves to the
            // background instead of being lost.
            DeselectFuelTransfer();
            _world.FuelTransfer = new FuelTransfer { VesselId = _activeVessel.Id, Kind = kind, SourcePartIds = new HashSet<string>(partIds), SourceTankInstanceId = tappedPartId };
            return;
        }
        // destination taps need a command link: a refused one surfaces with the same words the FTS gate uses — a refused
        // action NEVER vanishes.
        if (!CommNetwork.AcceptsPilotCommand(_world, _activeVessel))
        {
            _toaster.Show(CommLinkText.Reason(CommNetwork.Query(_world, _activeVessel)));
            return;
        }
        // This is the only path that sets a destination. It is reached only for a non-solid source
        // and target, with no destination held yet.
        _world.FuelTransfer = pending.WithDest(new HashSet<string>(partIds), tappedPartId);
    }

    /// <summary>
    /// Deselect the in-progress transfer. If a move was going (destination chosen, not yet complete) it KEEPS GOING in the
    /// background; otherwise it is discarded.
    /// </summary>
    private void DeselectFuelTransfer()
    {
        FuelTransfer t = _world.FuelTransfer;
        if (t == null) return;
        // Only a move with a destination that has not completed is kept; a bare source selection
        // is dropped.
        if (t.HasDest && !t.Completed) _world.BackgroundFuelTransfers.Add(t);
        _world.FuelTransfer = null;
    }

    /// <summary>
    /// Equal counts plus every member of a found in b means equal sets, because neither set holds
    /// duplicates. Example: {t1,t2} vs {t1,t3} fails at t2.
    /// </summary>
    private static bool SetEquals(HashSet<string> a, IReadOnlySet<string> b)
    {
        if (a.Count != b.Count) return false;
        foreach (string x in a) if (!b.Contains(x)) return false;
        return true;
    }

    /// <summary>Perf fairness: the fixture scene de-duplicated in ONE pass over its parts — the distinct parts' alpha inputs
    /// prefetched in one batch, every distinct PartDef's silhouette warmed, then the surface geometry of nearby vessels built.</summary>
    private void WarmPartVisualGeometry()
    {
        using (PerfProbe.Measure("FlightScene.WarmPartGeometry"))
        // Batch: without it each part's first silhouette read would decode its image synchronously.
        using (PartAlphaSilhouettes.DecodeBatch _ = PartAlphaSilhouettes.BeginDecodeBatch())
        {
            var distinct = new HashSet<PartChoice>();
            var pieces = new List<PartAlphaInputs>();
            for (int v = 0; v < _world.Vessels.Count; v++)
            {
                var bp = _world.Vessels[v].Blueprint;
                if (bp == null) continue;
                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    GridPart piece = bp.Parts[i];
                    // Rock variants resolve through their parsed base id; every other part
                    // resolves through the catalog directly.
                    PartDef def = RockVariant.TryParse(piece.CatalogId, out string baseId, out var _, out var _) ? PartCatalog.TryById(baseId) : PartCatalog.Resolve(piece);
                    // Alpha inputs are gathered once per distinct PartChoice, so shared parts
                    // across vessels are prefetched only once.
                    if (def != null && distinct.Add(PartChoice.From(def))) pieces.Add(PartAlphaInputs.For(def));
                }
            }
            // The prefetch runs inside the decode batch opened above, so the fingerprints arrive
            // in one batch.
            PartAlphaBakedCache.PrefetchFingerprints(pieces);
            // Defs are de-duplicated by instance, not by value.
            var warmed = new HashSet<PartDef>(ReferenceEqualityComparer.Instance);
            for (int v = 0; v < _world.Vessels.Count; v++)
            {
                var bp = _world.Vessels[v].Blueprint;
                if (bp == null) continue;
                for (int i = 0; i < bp.Parts.Count; i++)
                {
                    // This pass resolves every part through PartCatalog.Resolve, rock variants
                    // included.
                    PartDef def = PartCatalog.Resolve(bp.Parts[i]);
                    if (def != null && warmed.Add(def)) PartAlphaSilhouettes.Instance.TryGet(def);
                }
            }

            // Per-vessel surface geometry PREWARM: pay the silhouette rasterisation in warm frames, not the first frames of the
            // measured window. Only the active vessel and vessels within 200 km of it.
            PreciseVec2 flightAnchor = _activeVessel.State.PrecisePosition;
            for (int v = 0; v < _world.Vessels.Count; v++)
            {
                var vessel = _world.Vessels[v];
                if (vessel.Blueprint == null || vessel.Kind != VesselKind.Player) continue;
                // The other vessel's position is converted into the active vessel's primary frame
                // before the distance test. 200_000.0 m is the 200 km radius.
                if (vessel != _activeVessel
                    && (ReferenceFrame.PrecisePosition(vessel.State.PrecisePosition, vessel.PrimaryBody, _activeVessel.PrimaryBody,
                                                       _world.EvalTime, _world.BodyMotion) - flightAnchor).Length > 200_000.0)
                    continue;
                // The result is discarded; the call is made only to build and cache the geometry
                // now.
                VesselSurfaceGeometry.For(vessel, null, null);
            }
        }
    }

    /// <summary>Perf GPU ballast (PerfProbe.GpuBallast): a deterministic hash-loop fragment shader on a full-screen CanvasLayer;
    /// its cost is measured by comparing frame times at gpu_ballast(N) against gpu_ballast(0). Nothing is installed at 0.</summary>
    private void InstallGpuBallast()
    {
        // Zero or a negative count installs nothing, which gives the gpu_ballast(0) baseline.
        if (PerfProbe.GpuBallast <= 0) return;
        // Godot draws canvas layers with higher numbers over lower ones.
        var layer = new CanvasLayer { Name = "PerfGpuBallast", Layer = 9 };
        var material = new ShaderMaterial { Shader = new Shader { Code = GpuBallastShader } };
        material.SetShaderParameter("iterations", PerfProbe.GpuBallast);
        // Ignore: the sink must never affect input routing; anchors-preset rect so the ColorRect itself draws.
        var rect = new ColorRect { Material = material, MouseFilter = Control.MouseFilterEnum.Ignore };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(rect);
        _host.AddChild(layer);
        GD.Print("PERF gpu ballast iterations=", PerfProbe.GpuBallast);
    }

    /// <summary>Perf drives: scheduled actions, the program signal, engine toggling, a steering cycle, a scripted ascent, a parachute
    /// cycle, one revolute joint driven back and forth and every deployable's latch flipped every 120 frames — all without player input.</summary>
    private void ApplyPerfDrives()
    {
        // With every drive off, this returns before the counter increments, so _perfDriveFrame
        // counts only frames where some drive is enabled.
        if (!PerfProbe.JointDrive && !PerfProbe.DeployCycle && !PerfProbe.ParachuteDrive && !PerfProbe.AscentDrive && !PerfProbe.SteeringCycle && PerfProbe.EngineTogglePeriod == 0
            && PerfProbe.Actions.Count == 0 && PerfProbe.ProgramSignalFrame == 0) return;
        // the harness drives whatever vessel the player is flying
        _perfDriveFrame++;
        // Actions fire on an exact frame match, so each fires at most once. Several actions on the
        // same frame all fire, in list order.
        for (int idx = 0; idx < PerfProbe.Actions.Count; idx++)
            if (PerfProbe.Actions[idx].Frame == _perfDriveFrame) ApplyPerfAction(PerfProbe.Actions[idx].Name);
        // The counter increments before this check, so a ProgramSignalFrame of 0 never matches
        // once it has run.
        if (_perfDriveFrame == PerfProbe.ProgramSignalFrame)
            if (_activeVessel.Autopilot is FlightProgramRunner runner && runner.PlayerSignals.Count > 0)
            {
                // the running program's first declared player signal is sent as if the player had pressed it
                _sim.Input.ProgramSignalName = runner.PlayerSignals[0];
                GD.Print("PERF program signal=", runner.PlayerSignals[0]);
            }
        // A period N requests a toggle on drive frames N, 2N, 3N and so on. Example: N=60 toggles
        // at 60, 120, 180.
        if (PerfProbe.EngineTogglePeriod > 0 && _perfDriveFrame % PerfProbe.EngineTogglePeriod == 0) _sim.Input.EngineToggle = true;
        // 2π/4 gives a 4 s period; the rotation input swings between -1 and 1.
        if (PerfProbe.SteeringCycle) _sim.Input.Rotation = Math.Sin(_world.SimTime * Math.PI * 2.0 / 4.0);   // 0.25 Hz sinusoid: continuous held angular velocity
        if (PerfProbe.AscentDrive)
        {
            // Real ascent: a gravity turn that tilts with altitude, full throttle, engine lit.
            var vs = _activeVessel.State;
            // The target angle rises linearly with altitude, from 0 at the surface to 1.35 rad at
            // 90 km and above. Example: 45 km → 45000/90000·1.35 = 0.675 rad.
            double progradeAt = Math.Clamp(_activeVessel.PrimaryBody.SurfaceAltitudeAt(vs.Position) / 90_000.0 * 1.35, 0.0, 1.35);
            // Taking atan2 of sin and cos wraps the error into (-π, π], so steering always turns
            // the short way round.
            double error = System.Math.Atan2(System.Math.Sin(progradeAt - vs.Angle), System.Math.Cos(progradeAt - vs.Angle));
            // The error is scaled by BoltHitFxSpanMetres and clamped to the full rotation input
            // range.
            _sim.Input.Rotation = Math.Clamp(error * BoltHitFxSpanMetres, -1.0, 1.0);
            _sim.Input.ThrottleAbsolute = 1.0;
            // EngineToggle flips the engine, so it is sent only while the engine is off.
            if (!vs.EngineOn) _sim.Input.EngineToggle = true;
        }
        if (PerfProbe.ParachuteDrive)
        {
            // Advance the parachutes twice inside the measured window.
            if (_perfDriveFrame == 10 || _perfDriveFrame == 40) _sim.Input.AdvanceParachutes = true;
        }
        if (PerfProbe.JointDrive)
        {
            var vs = _activeVessel.State;
            // A joint is picked only when none is active. Toggle activates the first revolute hub
            // found.
            if (vs.ActiveJointId == null)
            {
                string jointId = FirstRevoluteJointId(_activeVessel);
                if (jointId != null)
                {
                    ArticulatedJointControl.Toggle(_activeVessel, jointId);
                    GD.Print("PERF joint-drive: joint=", jointId);
                }
            }
            // The direction flips every 90 drive frames. Example: frames 0–89 give +1, frames
            // 90–179 give -1.
            if (vs.ActiveJointId != null) _sim.Input.JointRotation = (_perfDriveFrame / 90) % 2 == 0 ? 1 : -1;
        }
        // The % 120 == 1 test makes the first flip land on drive frame 1, then 121, 241 and so on.
        if (PerfProbe.DeployCycle && _perfDriveFrame % 120 == 1)
        {
            var vs = _activeVessel.State;
            var bp = _activeVessel.Blueprint;
            if (bp != null)
            {
                int flipped = 0;
                foreach (GridPart p in bp.Parts) if (PartCatalog.Resolve(p)?.Deploy != null)
                {
                    // A failed Remove means the part was not deployed, so it is added. Membership
                    // flips each cycle.
                    if (!vs.DeployedDeployableIds.Remove(p.InstanceId)) vs.DeployedDeployableIds.Add(p.InstanceId);
                    flipped++;
                }
                GD.Print("PERF deploy-cycle: toggled=", flipped);
            }
        }
    }

    private void ApplyPerfAction(string action)
    {
        GD.Print("PERF action: frame=", _perfDriveFrame, " name=", action, " vessels=", _world.Vessels.Count);
        // An unrecognised name is only printed.
        switch (action)
        {
            case "bomb":
                DevDetonateFirstBombAfter(0);
                break;
            case "drill":
                DevStartDrillsAfter(0);
                break;
            case "fts":
                DevStageAndFireFlightTermination();
                break;
            case "abort":
                DevActivateLaunchEscape();
                break;
            case "undock":
                // undocks the first dock bond's port; a vessel without bonds is an error
                if (_activeVessel.Blueprint is { DockBonds: { Count: > 0 } })
                    _sim.Input.UndockPortInstanceId = _activeVessel.Blueprint.DockBonds[0].A;
                else GD.PushError("PERF undock requires a docked active vessel");
                break;
            case "dock-approach":
                // Sends the active vessel toward its peer at 3 m/s (relative) and wakes it.
                if (_world.Vessels.Count != 2)
                    throw new InvalidOperationException("PERF dock-approach requires a two-vessel fixture");
                Vessel peer = ReferenceEquals(_world.Vessels[0], _activeVessel) ? _world.Vessels[1] : _world.Vessels[0];
                if (!ReferenceEquals(peer.PrimaryBody, _activeVessel.PrimaryBody))
                    throw new InvalidOperationException("PERF dock-approach requires a shared primary");
                // The new velocity is the peer's velocity plus 3 m/s along the unit vector toward
                // the peer, giving a 3 m/s closing speed.
                _activeVessel.State.Velocity = peer.State.Velocity +
                    (peer.State.Position - _activeVessel.State.Position).Normalized() * 3.0;
                _activeVessel.Rails = null;
                _sim.SleepResolver.WakePublic(_activeVessel);
                break;
        }
    }

    private static string FirstRevoluteJointId(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return null;
        foreach (GridPart p in blueprint.Parts)
        {
            PartDef def = PartCatalog.Resolve(p);
            // The first match in blueprint part order wins.
            if (def != null && def.Category == PartCategory.Joint && def.JointKind == JointKind.Revolute) return p.InstanceId;
        }
        return null;
    }

    /// <summary>The perf script: the window trace note, the queued part steps, every due script step (each printed as a
    /// PERF mark) and the held drives re-sent every frame. A no-op without a script.</summary>
    private void ApplyPerfScript()
    {
        // The note refreshes every 30 probe frames while a measured window is set.
        if (PerfProbe.WindowFrames > 0 && PerfProbe.Frame % 30 == 0)
            // the variance TRACE: vessel count, the flown blueprint's part count, altitude/speed/body, warp and advance caps
            PerfProbe.WindowNote = "vessels=" + _world.Vessels.Count + " parts=" + (_activeVessel.Blueprint?.Parts.Count ?? 0) +
                " alt=" + _activeVessel.PrimaryBody.SurfaceAltitudeAt(_activeVessel.State.Position).ToString("F0") + " speed=" + _activeVessel.State.Velocity.Length.ToString("F0") +
                " body=" + _activeVessel.PrimaryBody.Id + " warp=" + _sim.TimeWarp.EffectiveRate.ToString("G4") +
                " clamp=" + _sim.TimeWarp.ClampReason.ToString() +
                " bodyAdv=" + _world.Bodies.MaxAdvanceSeconds.ToString("G4") +
                " coastAdv=" + _sim.NBodyCoastMaxAdvanceSeconds.ToString("G4");
        // The part queue drains before the script check, so it runs even when there is no script.
        if (_perfPartQueue.Count > 0) DrainPerfPartQueue();
        IReadOnlyList<PerfProbe.ScriptStep> script = PerfProbe.Script;
        if (script.Count == 0) return;
        // One applied flag per step, allocated on first use.
        if (_perfScriptApplied == null) _perfScriptApplied = new bool[script.Count];
        // This local counter advances only on frames with a script; the engine hammer period
        // counts these frames.
        _perfScriptLocalFrame++;
        int frame = PerfProbe.Frame;
        for (int i = 0; i < script.Count; i++)
        {
            // A step runs on the first frame at or after its Frame, and only once, so steps due on
            // skipped frames still run late.
            if (_perfScriptApplied[i] || script[i].Frame > frame) continue;
            _perfScriptApplied[i] = true;
            GD.Print("PERF mark frame=", frame, " verb=", script[i].Verb, " arg=", script[i].Arg,
                " vessels=", _world.Vessels.Count, " parts=", _activeVessel.Blueprint?.Parts.Count ?? 0,
                " alt=", _activeVessel.PrimaryBody.SurfaceAltitudeAt(_activeVessel.State.Position).ToString("F0"),
                " speed=", _activeVessel.State.Velocity.Length.ToString("F1"), " body=", _activeVessel.PrimaryBody.Id);
            // The flag is set before the step runs, so a failing step is logged, never retried,
            // and does not stop later steps.
            try { ApplyPerfScriptStep(script[i].Verb, script[i].Arg); }
            catch (Exception ex) { GD.PushError("PERF script step failed: " + script[i].Verb + ": " + ex.Message); }
        }
        // Engine hammer: toggles the engine every N script frames, after the frame's own steps. 0 = off.
        if (_perfEngineHammerPeriod > 0 && _perfScriptLocalFrame % _perfEngineHammerPeriod == 0) _sim.Input.EngineToggle = true;
        // Held drives: re-sent every frame; a held value overrides that input.
        if (_perfHoldRotation is { } r) _sim.Input.Rotation = r;
        if (_perfHoldRcsX is { } rx) _sim.Input.RcsTranslateX = rx;
        if (_perfHoldRcsY is { } ry) _sim.Input.RcsTranslateY = ry;
        if (_perfHoldRcsYaw is { } yaw) _sim.Input.RcsYaw = yaw;
        if (_perfHoldWheel is { } w) _sim.Input.WheelDrive = w;
        if (_perfHoldThrottle is { } th) _sim.Input.ThrottleAbsolute = th;
    }

    /// <summary>Invariant-culture parse of a script argument; falls back when it doesn't parse.</summary>
    private static double PerfNumber(string text, double fallback = 0.0) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;

    /// <summary>0 (or unparsable) = released (null); any other value = held.</summary>
    private static double? PerfHold(string arg)
    {
        // Unparsable text falls back to 0, so it releases the hold.
        double v = PerfNumber(arg);
        // Because 0 means released, a hold of exactly zero cannot be expressed.
        return v == 0.0 ? (double?)null : v;
    }
}
