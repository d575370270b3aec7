using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Environment = System.Environment;

namespace GarleZa.Engine;
/// <summary>Per-scene flight coordinator: ties the simulator, the rocket visuals and the HUD together.</summary>
internal sealed partial class FlightSceneController
{
    /// <summary>Dev: warp-cap alerts through the push path that ships, so the chips can be read and
    /// arranged without flying the jam set-pieces.</summary>
    public void DevPushWarpCapTexts(int only = -1)
    {
        const string longName = "Wolfgang Bartholomew Maximilian Featherstonehaugh-Montgomery Wolfgang Bartholomew Max";
        string[] texts = new[]
        {
            "Warp capped: program Mun Lander Autopilot v2 is controlling the craft (pause or take over to lift it)",
            "Warp capped: your wheels could reach " + longName + " (12.4 m away)",
            "Warp capped: program on Station Core Module (at Moon) is waiting on a flight reading",
            "Warp capped: a hinge, rotor or piston has not reached its set point",
        };
        for (var i = 0; i < texts.Length; i++)
        {
            if (only < 0 || only == i)
                _alertStack?.Push("dev-warp-cap-" + i, texts[i], AppTheme.Caution, 60f);
        }
    }

    /// <summary>Dev: the re-entry hazard in the same stack shape (WarningBright band, a two-action row).</summary>
    public void DevPushHazardAlert(string id = "dev-hazard")
    {
        _alertStack?.Push(id, "Simple Two Stagesss: entering Earth atmosphere", AppTheme.WarningBright, null, new[]
        {
            new AlertStack.ChipAction("FORGET", () => { }),
            new AlertStack.ChipAction("SWITCH TO", () => { }),
        });
    }

    public void DevExpandBatteryList() => _fuelHud?.DevExpandCellList();

    public void DevScrollFuelRows(int pixels) => _fuelHud?.DevScrollRows(pixels);

    public void DevSelectFirstBatteryCell()
    {
        _fuelHud?.DevExpandCellList();
        var id = _fuelHud?.DevFirstCellInstanceId();
        if (id != null) HandleBatteryTap(id);
    }

    /// <summary>Dev: select the first battery cell, then open its menu.</summary>
    public void DevOpenBatteryMenu()
    {
        _fuelHud?.DevExpandCellList();
        var id = _fuelHud?.DevFirstCellInstanceId();
        if (id == null) return;
        HandleBatteryTap(id);
        // The menu opens at the centre of the visible viewport. The tap is handled first so the
        // cell is selected when the menu appears.
        OpenBatteryActionMenu(id, _host.GetViewport().GetVisibleRect().Size * 0.5f);
    }

    /// <summary>Dev: zero the first battery cell's charge.</summary>
    public void DevDrainFirstBatteryCell()
    {
        _fuelHud?.DevExpandCellList();
        var id = _fuelHud?.DevFirstCellInstanceId();
        if (id != null) _sim.Input.DrainBatteryInstanceId = id;
    }

    /// <summary>Dev: empty every tank on the active vessel and switch its engines on at full throttle,
    /// so a dry ignition can be seen.</summary>
    public void DevShowDryIgnition()
    {
        var v = _activeVessel;
        var bp = v.Blueprint;
        if (bp == null) return;
        VesselFuel.EnsureSeeded(v);
        foreach (var p in bp.Parts)
        {
            var d = PartCatalog.Resolve(p);
            // Only parts whose catalog entry has a tank are zeroed. Unresolved parts are skipped.
            if (d?.Tank != null) v.State.TankFuelKg[p.InstanceId] = 0d;
        }
        v.State.EngineOn = true;
        v.State.Throttle = 1d;
        v.RebuildPhysics();
    }

    /// <summary>Dev: open the first occupied crew part's EVA menu, the way the player reaches EVA.</summary>
    public void DevOpenEvaMenu()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        foreach (var p in bp.Parts)
        {
            var d = PartCatalog.Resolve(p);
            if (d?.Crew == null) continue;
            var riders = CrewSeats.OccupantsOf(_activeVessel.State, p.InstanceId);
            // Crew parts with no occupants are skipped, so the menu opens on the first part that
            // actually has someone to exit.
            if (riders == null || riders.Count == 0) continue;
            OpenEvaMenu(p, _host.GetViewport().GetVisibleRect().Size * 0.5f);
            return;
        }
    }

    /// <summary>Dev: open the crew manager on the first crew part, the way tapping its body does. A
    /// positive count seats that many so the dialog shows crew it was asked about; <paramref name="codes"/>
    /// picks each one's species. <paramref name="lockedSeats"/> holds the seat index digits whose
    /// occupants can't be removed.</summary>
    public void DevOpenCrewManager(int count, string codes, string lockedSeats)
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        foreach (var p in bp.Parts)
        {
            var d = PartCatalog.Resolve(p);
            if (d?.Crew == null) continue;
            if (count > 0)
            {
                // Names repeat after twelve seats, so counts above 12 give duplicate names with
                // distinct ids.
                var names = new[] { "Valentina Orlova", "Neil Hart", "Zork", "Sally Ride", "Yuri", "Mae Jemison",
                    "Glorbax of the Ninth Moon", "Chris", "Kalpana", "Ed White", "Ilan", "Peggy" };
                var riders = new CrewMember[count];
                for (var i = 0; i < count; i++)
                    riders[i] = new CrewMember("dev-crew-" + i, names[i % names.Length], i % 3 == 1,
                        CrewSpecies.ForSeat(codes, i));
                _activeVessel.State.CrewByPart[p.InstanceId] = riders;
            }
            var seated = CrewRoster.Seated(_activeVessel.State, p.InstanceId);
            System.Func<string, bool> canRemove = null;
            if (lockedSeats.Length > 0)
                canRemove = memberId => { for (var i = 0; i < seated.Count; i++) if (seated[i].Id == memberId) return !lockedSeats.Contains((char)('0' + i)); return true; };
            // The capacity passed is at least the seated count, so forced extra crew beyond the
            // part's capacity still show up.
            OpenCrewManager(p, d, VesselPower.HasElectricPower(_activeVessel), PartCatalog.TryById("astronaut") != null, canRemove,
                new int?(Math.Max(d.CrewCapacity, seated.Count)));
            return;
        }
    }

    /// <summary>Dev: give every astronaut and every seated crew member the same name — the first one
    /// as given, the rest prefixed with a running number and clipped to 85 characters.</summary>
    public void DevRenameAllCrew(string name)
    {
        static string Clip(string label) => label.Length <= 85 ? label : label.Substring(0, 85);

        var n = 0;
        foreach (var v in _world.Vessels)
        {
            // n++ tests the old value but the label uses the new one. The first name stays bare,
            // the second becomes "2 name", the third "3 name", and the count runs across
            // astronauts and seats together.
            if (v.State.Astronaut != null) v.Name = n++ == 0 ? name : Clip($"{n} {name}");
            // The keys are copied first because the loop writes a new array back into CrewByPart
            // for each key.
            foreach (var part in new List<string>(v.State.CrewByPart.Keys))
            {
                var seats = v.State.CrewByPart[part];
                var renamed = new CrewMember[seats.Count];
                for (var i = 0; i < seats.Count; i++)
                    renamed[i] = seats[i] with { Name = n++ == 0 ? name : Clip($"{n} {name}") };
                v.State.CrewByPart[part] = renamed;
            }
        }
    }

    /// <summary>Dev: switch control to the first vessel that isn't an astronaut or the active one.</summary>
    public void DevSwitchToFirstCraft()
    {
        foreach (var v in _world.Vessels)
        {
            if (v.State.Astronaut == null && v.Id != _activeVessel.Id) { SwitchToFlightVessel(v); break; }
        }
    }
    /// <summary>Dev: make the active craft's first occupied crew part initiate EVA now (gravity then
    /// decides clutching vs falling).</summary>
    public void DevExitFirstCrew()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        foreach (var p in bp.Parts)
        {
            var d = PartCatalog.Resolve(p);
            if (d?.Crew == null) continue;
            var riders = CrewSeats.OccupantsOf(_activeVessel.State, p.InstanceId);
            if (riders == null || riders.Count == 0) continue;
            _sim.Input.EvaExitPartInstanceId = p.InstanceId;
            _sim.Input.EvaExitCrewMemberId = riders[0].Id;
            return;
        }
    }

    /// <summary>Dev: remove every vessel except the active one from the world.</summary>
    public void DevRemoveOtherVessels()
    {
        // Walking backwards keeps the remaining indices valid while vessels are removed.
        for (var i = _world.Vessels.Count - 1; i >= 0; i--)
            if (_world.Vessels[i].Id != _activeVessel.Id) _world.RemoveVessel(_world.Vessels[i]);
    }

    /// <summary>Dev: carve a pit into the active craft's body a short way along the surface, so a
    /// test vessel can drop into it; wakes every vessel afterwards.</summary>
    /// <returns>"cut=N floor=M" so a run's log records what the dig actually did.</returns>
    public string DevDigPit(double offsetMetres)
    {
        var body = _activeVessel.PrimaryBody;
        var radial = _activeVessel.State.Position;
        // Arc length divided by radius gives the angle. For example, 100 m along at a radius of
        // 600,000 m adds about 0.000167 rad.
        var angle = Math.Atan2(radial.Y, radial.X) + offsetMetres / radial.Length;
        var surface = body.ContactRadiusAt(angle);
        var outward = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        // The tangent is the outward direction rotated 90° anticlockwise, so each cut runs along
        // the ground.
        var tangent = new Vec2D(-outward.Y, outward.X);
        var removed = 0d;
        // Three capsule cuts of narrowing width at growing depth below the contact surface,
        // each repeated until nothing more is removed.
        foreach (var (cutDepth, sink) in new[] { (1.6, 0.4), (1.2, 1.0), (0.8, 1.6) })
        {
            // Each cut repeats until it removes nothing. The 2000-pass cap only bounds the loop if
            // a cut keeps reporting removal.
            for (var i = 0; i < 2000; i++)
            {
                // With a 0.7 m capsule radius, the three cuts span 2×1.6+1.4 = 4.6 m, 3.8 m and
                // 3.0 m across, centred 0.4, 1.0 and 1.6 m below the old surface.
                var c = body.CutDigCapsule(outward * (surface - sink) - tangent * cutDepth,
                    outward * (surface - sink) + tangent * cutDepth, 0.7, cutDepth);
                if (c <= 0d) break;
                removed += c;
            }
        }
        // A cut under a resting vessel leaves it standing on nothing: wake every vessel.
        foreach (var v in _world.Vessels) v.Sleeping = false;
        // The floor value is the new contact radius minus the old one, so a deeper pit shows as a
        // more negative number.
        return FormattableString.Invariant($"cut={removed:0.##} floor={body.ContactRadiusAt(angle) - surface:0.00}");
    }

    /// <summary>Dev: switch control to the NAV target vessel, optionally through the hazard alert's
    /// switch path.</summary>
    public void DevSwitchToNavTarget(bool fromHazardAlert)
    {
        var navId = _world.NavTargetVesselId;
        if (navId == null) return;
        var target = _world.ById(navId);
        if (target == null) return;
        if (fromHazardAlert) SwitchToFlightVesselFromHazard(target);
        else SwitchToFlightVessel(target);
    }

    /// <summary>Dev: request a station command through the simulator's one-shot input.</summary>
    public void DevStationCommand(StationCommand cmd)
    {
        if (_sim != null) _sim.Input.StationCommand = cmd;
    }

    /// <summary>Dev: plant a flag on the active vessel through FlagResolver.Plant. The decal is the
    /// first flag decal whose Id starts with <paramref name="decalIdPrefix"/> (case-insensitive);
    /// an empty prefix plants without one.</summary>
    public void DevPlantFlag(string decalIdPrefix)
    {
        string decalId = null;
        // An empty prefix leaves decalId null and plants without a decal. A prefix with no match
        // warns and plants nothing.
        if (decalIdPrefix.Length > 0)
        {
            foreach (var d in DecalImageRegistry.All)
                if (d.Category == "flag" && d.Id.StartsWith(decalIdPrefix, StringComparison.OrdinalIgnoreCase)) { decalId = d.Id; break; }
            if (decalId == null) { GD.PushWarning("DevPlantFlag: no flag decal matching '" + decalIdPrefix + "'"); return; }
        }
        var active = _world?.ActiveVessel;
        // The decal lookup runs before this check, so a bad prefix is still reported when no world
        // is loaded.
        if (_world == null || active == null) return;
        FlagResolver.Plant(_world, active, decalId);
    }

    /// <summary>Dev: press the Stage key for the next <paramref name="frames"/> frames (at least one).</summary>
    public void DevPressStage(int frames = 1) => _devStagePressFrames += Math.Max(frames, 1);

    /// <summary>
    /// Called every frame. A hold time of -1 means "not held". The first frame of a press pulses at
    /// once, and after 0.4 s of holding it pulses again on each repeat interval.
    /// </summary>
    private void UpdateLaserHotkey(double wallDelta)
    {
        // No lasers on an astronaut — and the held state mustn't linger into the next vessel.
        if (_activeVessel.Kind == VesselKind.Astronaut || !Input.IsActionPressed(ActFireLasers))
        {
            // Resetting on release or on an astronaut makes the next press start a fresh volley
            // instead of resuming an old hold.
            _laserHoldSeconds = -1;
            return;
        }
        // The -1 check also catches a key that was already held when control moved to this vessel,
        // so it still gets its opening pulse.
        if (HotkeyJustPressed(ActFireLasers) || _laserHoldSeconds < 0)
        {
            _laserHoldSeconds = 0;
            QueuePulseLasers();
            return;
        }
        var before = _laserHoldSeconds;
        _laserHoldSeconds += wallDelta;
        if (_laserHoldSeconds < 0.4) return;
        // This counts whole intervals past the 0.4 s threshold. With an interval of 0.1 s, moving
        // from 0.58 s to 0.61 s changes the count from 1 to 2 and fires once.
        var repeat = (int)((_laserHoldSeconds - 0.4) / LaserRepeatIntervalSeconds);
        // A hold that was still under 0.4 s counts as -1, so crossing the threshold yields 0 and
        // fires. A long frame that skips several intervals still queues only one volley.
        var repeatBefore = before < 0.4 ? -1
            : (int)((before - 0.4) / LaserRepeatIntervalSeconds);
        if (repeat != repeatBefore) QueuePulseLasers();
    }

    private void QueuePulseLasers()
    {
        // Cleared first, so each volley replaces any pulses not yet sent instead of stacking
        // behind them.
        _pulseLaserQueue.Clear();
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        var racks = VesselBlueprintRuntimeInfo.Of(bp).Lasers;
        var sharingBlocksWeapons = false;
        for (var i = 0; i < racks.Count; i++)
            if (racks[i].Spec.Mode == LaserMode.Pulse)
            {
                _pulseLaserQueue.Enqueue(racks[i].InstanceId);
                // Pulse racks are queued even when shared-world rules forbid bombs. The only extra
                // effect is one notice if any of them is a weapon-damage part.
                if (_world.SharedWorld && !_world.SharedRules.AllowBombs)
                    sharingBlocksWeapons |= bp.ByInstanceId(racks[i].InstanceId)?.WeaponDamage == true;
            }
        if (sharingBlocksWeapons)
            _session.Notify("Weapon damage is off in this shared world. The host can allow it in the pause menu.");
    }


    private void DrainPulseLaserQueue()
    {
        // The simulator input holds one laser id at a time. A new id is handed over only after the
        // previous one has been taken, which sends at most one rack per call.
        if (_pulseLaserQueue.Count > 0 && _sim.Input.ToggleLaserInstanceId == null)
            _sim.Input.ToggleLaserInstanceId = _pulseLaserQueue.Dequeue();
    }

    private void PressStage()
    {
        WarnStagingAtRailsWarp();
        _sim.Input.StageNextSeparator = true;
        _guidanceActions.Add("stage");
    }

    /// <summary>Toast a notice when staging is pressed while physical controls are unavailable.</summary>
    private void WarnStagingAtRailsWarp()
    {
        if (_sim.TimeWarp.PhysicalControlsAvailable) return;
        _toaster.Show(StagingAtWarpText);
    }

    /// <summary>Dev: fire the next <paramref name="count"/> stages; re-generates the stage plan first.</summary>
    public void DevFireStages(int count)
    {
        // The plan is regenerated first, so the count applies to a fresh plan rather than an
        // edited one.
        DevAutoStage(false);
        _devStagesToFire = count;
        _devStageCooldownFrames = 30;
    }

    /// <summary>Dev: toggle one deployable (solar panel) by instance id — bypasses the drag gesture so
    /// headless key-harness runs exercise the same simulator input the tap produces.</summary>
    public void DevToggleDeployable(string instanceId)
    {
        if (_sim != null) _sim.Input.ToggleDeployableInstanceId = instanceId;
    }

    /// <summary>Dev: queue a deploy press for every deployable on the active vessel.</summary>
    public void DevToggleAllDeployables()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        foreach (var p in bp.Parts)
            if (PartCatalog.Resolve(p)?.Deploy != null)
                _perfPartQueue.Enqueue(("deploy", p.InstanceId, null));
    }

    /// <summary>Dev: mark every deployable on the active vessel as fully deployed without running
    /// the ease animation, so the next frame shows them all open.</summary>
    public void DevForceAllDeployablesOpenForShot()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        for (var i = 0; i < bp.Parts.Count; i++)
        {
            var p = bp.Parts[i];
            if (PartCatalog.Resolve(p)?.Deploy == null) continue;
            _activeVessel.State.DeployedDeployableIds.Add(p.InstanceId);
            _activeVessel.State.DeployableFraction[p.InstanceId] = 1d;
        }
    }

    /// <summary>Dev: unlock every hinge on the active vessel and set it to a fixed angle (limits still
    /// apply), so a screenshot can compare the hinged and rigid geometry side by side.</summary>
    public void DevPoseJoints(double angle)
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        var state = _activeVessel.State;
        foreach (var p in bp.Parts)
        {
            var d = PartCatalog.Resolve(p);
            if (d?.Hinge == null) continue;
            // A missing limit becomes infinite, so that side is left unclamped.
            var clamped = Math.Clamp(angle, d.JointMinAngle ?? double.NegativeInfinity, d.JointMaxAngle ?? double.PositiveInfinity);
            state.UnlockedJointIds.Add(p.InstanceId);
            state.JointAngle[p.InstanceId] = clamped;
        }
    }

    /// <summary>Dev: power the comm network and optionally move the active vessel into a circular orbit.</summary>
    public void DevCommNetwork(double? orbitAngle, double altitudeMetres)
    {
        // A sandbox program is created only if the world has none. An existing program keeps its
        // rules and just gains the comm network.
        _world.Progression.Program ??= new ProgramState(ProgramRules.Sandbox);
        _world.Progression.Program.SetCommNetwork(true);
        // A shared world keeps its own rule copy, which is switched on as well.
        if (_world.SharedWorld) _world.SharedRules.CommNetwork = true;
        if (orbitAngle is { } angle)
            TeleportPlacement.Place(_world, _activeVessel, TeleportDestination.InOrbit(_activeVessel.PrimaryBody.Id, new OrbitSpawn(altitudeMetres, angle, false)));
    }

    /// <summary>Dev: toggle the active vessel's first cargo bay through a timed debug script.</summary>
    public void DevToggleCargoBays()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        foreach (var p in bp.Parts)
            if (p.FairingIsCargoBay)
            {
                _world.ActiveScript = DebugScenarios.TimedProgram("Dev Toggle Cargo Bay", (0, _activeVessel.State.CargoBayOpenIds.Contains(p.InstanceId) ? ActionKind.CloseCargoBay : ActionKind.OpenCargoBay, p.InstanceId));
                return;
            }
    }

    /// <summary>Dev: spaced parachute-action presses through the script executor, 0.1 s apart
    /// after the first.</summary>
    public void DevAdvanceParachutes(int presses)
    {
        if (presses <= 0) return;
        var steps = new (double At, ActionKind Kind, string Target)[presses];
        for (var i = 0; i < presses; i++)
            steps[i] = (i == 0 ? 0.0 : 0.10, ActionKind.DeployParachutes, null);
        _world.ActiveScript = DebugScenarios.TimedProgram("Dev Advance Parachutes", steps);
    }

    /// <summary>Dev: auto-generate the active vessel's stage plan, optionally opening the stage editor.</summary>
    public void DevAutoStage(bool openEditor)
    {
        if (_activeVessel.Blueprint != null)
            _activeVessel.Stages = StageOps.AutoGenerate(_activeVessel.Blueprint);
        if (openEditor) _stagingPanel.Controller.DevOpenEditor();
    }

    /// <summary>Dev: auto-generate the vessel's stage plan (matching the drawer's reset) and open its
    /// side drawer, the way tapping the STAGE side tab does.</summary>
    public void DevOpenStagingDrawer(bool autoStage = true)
    {
        if (autoStage) DevAutoStage(false);
        else _activeVessel.Stages = new List<StageSpec>();   // a vessel with nothing assigned: no stages at all
        _stagingPanel.Controller.DevOpenDrawer();
    }

    /// <summary>Dev: open the drawer over the vessel's stage plan as it stands, rather than
    /// regenerating it (DevOpenStagingDrawer resets first).</summary>
    public void DevOpenAuthoredStagingDrawer() => _stagingPanel.Controller.DevOpenDrawer();

    /// <summary>Dev: open the drawer over a vessel with nothing assigned and add <paramref name="count"/>
    /// empty stages.</summary>
    public void DevStagingAddEmpty(int count)
    {
        DevOpenStagingDrawer(autoStage: false);
        for (var i = 0; i < count; i++) _stagingPanel.Controller.DevAddStage();
    }

    /// <summary>Dev: open the drawer over an empty plan, add stage 0, and assign the active vessel's
    /// first flight-termination part to it (TogglePartInSelectedStage — the tap). That makes a
    /// stage runnable without engines, so firing the selected stage afterwards separates without
    /// firing the parts. Returns whether a termination part was found.</summary>
    public bool DevPrepareFlightTerminationStage()
    {
        DevOpenStagingDrawer(autoStage: false);
        // Stage 0 is added before the blueprint check, so a false result can still leave the
        // drawer open with one empty stage.
        _stagingPanel.Controller.DevAddStage();
        var bp = _activeVessel.Blueprint;
        if (bp == null) return false;
        foreach (var p in bp.Parts)
            if (PartCatalog.Resolve(p)?.FlightTermination != null)
            {
                // Only the first flight-termination part found is assigned.
                _stagingPanel.Controller.TogglePartInSelectedStage(p.InstanceId);
                GD.Print("[dev-fts] assigned " + p.InstanceId + " to stage 0");
                return true;
            }
        return false;
    }

    /// <summary>Dev: <see cref="DevPrepareFlightTerminationStage"/> then play the selected stage through
    /// the staging controller's tap-play path, without synthesising a mouse event.</summary>
    public void DevStageAndFireFlightTermination()
    {
        if (!DevPrepareFlightTerminationStage()) return;
        _stagingPanel.Controller.DevFireSelectedStage();
        GD.Print("[dev-fts] pressed selected-stage play");
    }

    private void BindSimulatorDebugLog()
    {
        // Only the exact value "1" turns a trace on. Any other value, or an unset variable, leaves
        // the delegate null.
        _simModeDebugLog = Environment.GetEnvironmentVariable("RF_SIMMODE_DEBUG") == "1";
        _sim.DebugLog = _simModeDebugLog ? line => GD.Print("SIMMODE " + line) : null;
        _sim.GuidanceLog = Environment.GetEnvironmentVariable("RF_GUIDANCE_DEBUG") == "1" ? line => GD.Print("GUIDANCE " + line) : null;
        // Terrain-contact tracing (RF_RESTDEBUG=1): per-corner push decisions in
        // SurfaceContactResolver.
        SurfaceContactResolver.DebugRest = Environment.GetEnvironmentVariable("RF_RESTDEBUG") == "1" ? line => GD.Print(line) : null;
    }

    /// <summary>Dev: show or hide the game UI.</summary>
    public void DevSetHudVisible(bool visible) => SetGameUiVisible(visible);

    /// <summary>Dev: force the volumetric plume's draw check on or off.</summary>
    public void DevEnableVolumetricPlume(bool enabled) => _volumetricPlume.DebugForceEnabled = enabled;

    /// <summary>Dev: for each separator in the active blueprint, step outward from its centre along
    /// its short axis until a point where the dead-zone hit test picks a neighbouring tank while
    /// the plain hit test still picks the separator, then click there through HandleWorldClick
    /// and log the vessel count before and a second after (SEPCLICK).</summary>
    public void DevProbeSeparatorNeighborClick()
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        var pose = VesselPoseSnapshot.For(_activeVessel);
        Span<Vec2D> corners = stackalloc Vec2D[4];
        foreach (var sep in bp.Parts)
        {
            var def = PartCatalog.Resolve(sep);
            if (def == null || !def.ActsAsSeparator) continue;
            pose.PartRectCornersBodyLocal(sep, def, corners);
            // The centre is the mean of the four corners. The short edge gives the separator's
            // thin axis, and half its length reaches the face that borders a neighbour.
            var centre = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25;
            var edgeU = corners[1] - corners[0];
            var edgeV = corners[3] - corners[0];
            var axis = edgeU.Length < edgeV.Length ? edgeU : edgeV;
            var unit = axis * (1d / axis.Length);
            var reach = axis.Length * 0.5;
            foreach (var sign in new[] { 1d, -1d })
            {
                // The probe points run from 0.01 m to 0.25 m past that face, on both sides. Only
                // the first point where the two hit tests disagree, with the dead-zone pick being
                // a tank, gets clicked.
                for (var step = 0.01; step <= 0.25; step += 0.01)
                {
                    var probeLocal = centre + unit * (sign * (reach + step));
                    var probe = BodyLocalToWorld(probeLocal);
                    var afterDeadZone = VesselHitTester.HitTest(_activeVessel, probe, 0.2,
                        PartPickShapes.Instance, seeThroughShellIds: null, visibleFirst: true);
                    var nearest = VesselHitTester.HitTest(_activeVessel, probe, 0.2,
                        PartPickShapes.Instance, seeThroughShellIds: null, visibleFirst: false);
                    if (afterDeadZone == null || nearest?.InstanceId != sep.InstanceId
                        || afterDeadZone.InstanceId == sep.InstanceId) continue;
                    if (PartCatalog.Resolve(afterDeadZone)?.Tank == null) continue;
                    var before = _world.Vessels.Count;
                    var screen = SceneToScreen(probe);
                    GD.Print($"SEPCLICK: sep={sep.CatalogId}#{sep.InstanceId} beside={afterDeadZone.CatalogId} gap={step:F2}m screen={screen} vessels={before}");
                    HandleWorldClick(screen);
                    // processAlways lets the follow-up count fire even while the tree is paused.
                    // The vessel count is read again after one second so a separation has time to
                    // appear.
                    _host.GetTree().CreateTimer(1.0, processAlways: true).Timeout += () =>
                        GD.Print($"SEPCLICK: after click vessels={_world.Vessels.Count} (before {before})");
                    // Only one disputed point is clicked per call.
                    return;
                }
            }
        }
        GD.Print("SEPCLICK: no disputed point beside any separator");
    }

    /// <summary>Vessel-local metres to world metres: rotate by the vessel's angle and offset by its
    /// position.</summary>
    private Vec2D BodyLocalToWorld(Vec2D local)
    {
        var angle = _activeVessel.State.Angle;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // This is a standard 2D rotation followed by a translation. At an angle of π/2, the local
        // point (1, 0) maps to position + (0, 1).
        return _activeVessel.State.Position + new Vec2D(local.X * c - local.Y * s, local.X * s + local.Y * c);
    }

    /// <summary>Dev: headless, code-built-scenario save — snapshots the active launch blueprint + live
    /// runtime into the savegame store under <paramref name="name"/>, for replication tests.</summary>
    public void DevSaveWorld(string name)
    {
        // The blueprint captured at launch takes precedence over the active vessel's current one.
        var blueprint = _launchBlueprint ?? _activeVessel.Blueprint;
        if (blueprint == null) return;
        new SavegameStore().Save(SavegameAdapter.ToSavegame(_world, name, "earth", blueprint));
        GD.Print("DEVSAVE: wrote '" + name + "'");
    }

    /// <summary>Dev: press the "toggle engine" control for the active vessel.</summary>
    public void DevToggleEngine() => _sim.Input.EngineToggle = true;

    /// <summary>Dev: tap a body by its id (e.g. "earth") through the real click path, at the body's
    /// screen position; logs and does nothing when no body has that id.</summary>
    public void DevTapBody(string bodyId)
    {
        var body = _world.SolarSystem.TryById(bodyId);
        if (body == null) { GD.Print("BODYTAP: no body '" + bodyId + "'"); return; }
        // Vec2D.Zero is the body's own centre, placed in the scene frame at the world's evaluation
        // time.
        var screen = SceneToScreen(ReferenceFrame.Position(Vec2D.Zero, body, _sceneFrameBody, _world.EvalTime, _world.BodyMotion));
        // The real click pipeline, in screen coordinates.
        HandleWorldClick(screen);
        GD.Print($"BODYTAP: '{bodyId}' at {screen} zoom={_effectiveZoom:G4}px/m");
    }

    /// <summary>Dev: draw the craft's flares, click on the first drawn one and a few pixels beside it,
    /// then once well clear of it, logging whether an action menu opened each time.</summary>
    public void DevProbeFlareClick()
    {
        if (_vesselFlares == null) { GD.Print("FLARECLICK: no flare visual"); return; }
        _vesselFlares.DevForceDraw();
        var flare = _vesselFlares.DevFirstDrawnFlare(_activeVessel.Id);
        if (!flare.HasValue) { GD.Print("FLARECLICK: no flares drawn at this zoom"); return; }
        GD.Print($"FLARECLICK: flare '{flare.Value.Name}' at {flare.Value.Screen} r={flare.Value.RadiusPx:F1}px");
        // The last offset is the tap guard distance. The earlier ones probe the flare itself and
        // just beside it.
        foreach (var dx in new float[] { 0f, 3f, 6f, ActiveCraftTapGuardPx })
        {
            var tap = flare.Value.Screen + new Vector2(dx, 0);
            var before = CountActionMenus();
            HandleWorldClick(tap);
            var after = CountActionMenus();
            var opened = after > before;
            GD.Print($"FLARECLICK +{dx,2}px: menus {before} -> {after}  {(opened ? "PASS" : "FAIL")}");
            // Closing an opened menu restores the baseline count, so the next tap's before/after
            // comparison is measured from the same state.
            if (opened) CloseTopActionMenu();
        }
        // This is 160 px right and 120 px down, meant to fall clear of the flare. A menu opening
        // there is reported as a failure.
        var noneNear = flare.Value.Screen + new Vector2(160, 120);
        var miss = CountActionMenus();
        HandleWorldClick(noneNear);
        var afterMiss = CountActionMenus();
        var wrongOpen = afterMiss > miss;
        GD.Print($"FLARECLICK far-miss: menus {miss} -> {afterMiss}  {(wrongOpen ? "FAIL (should not open)" : "PASS")}");
        if (wrongOpen) CloseTopActionMenu();
    }


    /// <summary>Dev: toggle the astronaut's sidearm, the way the HUD does.</summary>
    public void DevDrawSidearm()
    {
        if (_sim == null || _world == null || _activeVessel?.Kind != VesselKind.Astronaut) return;
        AstronautHud.RequestSidearmToggle(_world, _sim);
    }

    public void DevFireSidearm()
    {
        if (_sim == null || _activeVessel?.Kind != VesselKind.Astronaut) return;
        _sim.Input.FireSidearmPresses++;
    }
}
