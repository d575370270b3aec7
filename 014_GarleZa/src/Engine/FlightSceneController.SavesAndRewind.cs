/*
 * Loads manual saves, rewinds and reverts the flight, sets up fresh worlds, hands automation
 * between the world and its craft, autosaves, and leaves the flight scene for the menu, Program HQ
 * or the quit path. Every rewind and revert looks up a WorldState and passes it to
 * RestoreWorldSnapshot, which restores the world, trims the rewind history and resets audio,
 * overlays and camera. Autosave picks a target by session kind: sponsored checkpoints are appended
 * to the _autosaveChain task, and FlushPendingSaveWrites waits on that chain and on the session's
 * writes before a load, a return or a restart. In networked play, OfferSyncFirst can hold an
 * action in _afterSync with a deadline until the player is back in sync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Scripting;
using Program = GarleZa.Core.Scripting.FlightProgram;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.Engine.Audio;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Drops every form of time acceleration at once: the sim's warp, the world's scale, any
    /// pending orbit-tap warp target and Godot's engine scale, then unpauses the scene tree.
    /// </summary>
    private void ResetWarpForBuilderHandoff()
    {
        _sim.TimeWarp.ResetToRealTime();
        _world.TimeScale = 1;
        // The three orbit-tap target fields are cleared together, so no partial target is left
        // behind.
        _world.OrbitTapWarpTargetEvalTime = null; _world.OrbitTapWarpTargetPrimaryRel = null; _world.OrbitTapWarpTargetPrimaryId = null; Godot.Engine.TimeScale = 1;
        _host.GetTree().Paused = false;
    }

    /// <summary>
    /// Loads by writing the save to disk under the current save name and reloading the scene with
    /// that name, not by restoring in place; any failure leaves this scene running and shows a
    /// modal.
    /// </summary>
    private void LoadFromSavegame(Savegame save)
    {
        try
        {
            // The with-expression makes a copy whose Name is _saveName when set; with _saveName
            // null the save keeps its own name.
            Savegame loaded = save with { Name = _saveName ?? save.Name };
            WorldContent.Resolve(loaded);
            // The load is refused while an earlier background write may still be running, instead
            // of writing a second file alongside it.
            if (!FlushPendingSaveWrites())
                throw new IOException("The previous save is still writing. Try loading again after it finishes.");
            new SavegameStore().Save(loaded);
            // PendingSaveName tells the reloaded scene which save to open; clearing _saveName
            // makes Autosave return false from here on, so this scene cannot write over the save
            // just stored.
            SaveHandoff.PendingSaveName = loaded.Name;
            _saveName = null;
            _pauseOverlay.Controller.SetPaused(false);
            LoadingCurtain.ReloadScene(_host, loaded.Name);
        }
        catch (Exception e)
        {
            // The error is logged and also shown to the player with the exception's own message.
            GD.PrintErr("Manual-save load failed: " + e.Message);
            UiModal m = UiModal.Open(_hudLayer, Loc.T("LOAD FAILED"), 520);
            m.Content.AddChild(UiKit.BodyLabel(e.Message));
            m.AddAction(Loc.T("CLOSE"), m.Close, primary: true);
        }
    }

    /// <summary>Whether the rewind history reaches the given number of real seconds back.</summary>
    public bool CanRewind(double seconds) => seconds > 0 && _sim.RewindHistory.CanRewindRealSeconds(seconds);

    /// <summary>Puts the world back the given number of real seconds. False if the history does not
    /// reach that far back.</summary>
    public bool Rewind(double seconds)
    {
        // Written as !(seconds > 0) so NaN is rejected along with zero and negative values.
        if (!(seconds > 0)) return false;
        // Null when the recorded history does not reach that far back.
        WorldState past = _sim.RewindHistory.LookupRealSecondsAgo(seconds);
        if (past == null) return false;

        RestoreWorldSnapshot(past);
        return true;
    }

    /// <summary>The current real-time clock of the rewind history.</summary>
    public double RewindPlayClock => _sim.RewindHistory.RealClock;

    /// <summary>Whether a recorded instant lies at or before the given clock value and no further back than
    /// the given window.</summary>
    public bool CanRevertNearPlayTime(double targetPlayClock, double windowSeconds)
    {
        // Example: target 100 with the nearest earlier stamp at 97 gives a gap of 3, which passes
        // a window of 5 but fails a window of 2; no earlier stamp gives false.
        double? recalled = _sim.RewindHistory.RealStampBefore(targetPlayClock);
        return recalled != null && targetPlayClock - recalled.Value <= windowSeconds;
    }

    /// <summary>Puts the world back to the recorded instant for the given clock value; false if there is
    /// no such recorded instant.</summary>
    public bool RewindToPlayTime(double targetPlayClock)
    {
        // Only an instant recorded for exactly this clock value is restored; otherwise nothing
        // changes.
        WorldState snapshot = _sim.RewindHistory.LookupAtRealStamp(targetPlayClock);
        if (snapshot == null) return false;

        RestoreWorldSnapshot(snapshot);
        return true;
    }

    /// <summary>The body of
    /// <see cref="RewindToPlayTime(double)"/>/<see cref="Rewind(double)"/>: puts the world and the craft back
    /// to a recorded instant, cuts the history after it and resets the presentation.</summary>
    private void RestoreWorldSnapshot(WorldState snapshot)
    {
        // The sim clock is aligned to the snapshot before the world is restored from it.
        _sim.AlignClockForRestore(snapshot);
        // Mission latches survive the rewind only outside training and sponsored sessions.
        _world.RestoreFrom(snapshot, keepMissionLatches: _trainingSession == null && _sponsoredSession == null);
        _session.AfterWorldRestored();
        _shatterEventGate.Clear();
        // Effects tied to events after the restored time are forgotten, along with shatter gating,
        // splashes and the gravity menu.
        ForgetNukePresentationAfter(_world.SimTime);
        _waterSplashes?.Clear();
        _mapGravityMenu?.Close();
        // Presentation outlives the state that announced it. Clear its cursors before forgetting the
        // future's receipts, so a later sound cannot catch up from a receipt the restored world no longer contains.
        UiAudio.Instance?.ResetMetalDingPlayback();
        UiAudio.Instance?.ResetSplashPlayback();
        ReentryAudio.Instance?.Silence();
        ColdWindAudio.Instance?.Silence();
        SurfaceAmbienceAudio.Instance?.Silence();
        WheelAudio.Instance?.Silence();
        // History after the restored time is cut, so a later rewind cannot land on a future that
        // no longer happens.
        _sim.RewindHistory.ClearAfter(_world.SimTime);
        _sim.ResetAfterRewind();
        _sim.TimeWarp.ResetToRealTime();
        Godot.Engine.TimeScale = 1;
        // The last autosave time never stays ahead of the restored clock: autosaved at 500 and
        // rewound to 420 gives 420.
        _session.LastAutosaveSimTime = Math.Min(_session.LastAutosaveSimTime, _world.SimTime);
        _failureMenu?.NotifyWorldRestored();
        _launchDamage.Clear();
        _guidanceActions.Clear();
        // The guidance overlay stays only while its mission is still the accepted one and either
        // has no recorded state or is still in progress; otherwise it is hidden and the alert
        // stack loses the top inset it made room for.
        if (_guidanceOverlay is not null)
        {
            string acceptedId = _guidanceOverlay.Mission.Id;
            if (_world.Progression.AcceptedMissionId == acceptedId
                && (!_world.MissionStates.TryGetValue(acceptedId, out MissionState state) || state.IsInProgress))
                _guidanceOverlay.RefreshCurrent();
            else
            {
                _guidanceOverlay.Visible = false;
                _alertStack.AdditionalTopInset = 0;
                _alertStack.RefreshResponsiveLayout();
            }
        }
        _volumetricPlume.Clear();
        _laserBolts.Clear();
        ClearRailsSprites();
        CancelCameraTransition(preserveMapSwitchTransition: false);
        // The active vessel is re-read from the restored world, and the rendering origin is moved
        // onto it with the camera at zero.
        _activeVessel = _world.ActiveVessel;
        SyncActiveVesselSelection();
        _worldOrigin = _activeVessel.State.Position;
        _camera.GlobalPosition = Vector2.Zero;
        SyncRailsSprites();

        // The map is refitted to the restored orbit and marked as placed.
        _mapView.Controller.FitToActiveOrbit();
        _mapCameraPlaced = true;
    }

    /// <summary>
    /// A sponsored flight can always be restarted; otherwise a launch snapshot is needed.
    /// </summary>
    public bool CanRevertToLaunch() => _sponsoredSession != null || _launchSnapshot != null;

    public bool RevertToLaunch()
    {
        // Sponsored flights revert by reloading the flight scene with a fresh attempt, not by
        // restoring a snapshot.
        if (_sponsoredSession != null) { RestartSponsoredFlight(); return true; }
        if (_launchSnapshot == null) return false;
        RestoreWorldSnapshot(_launchSnapshot);
        // A sleeping craft is reframed at the pad, and the reverted state is then autosaved.
        if (_activeVessel.Sleeping) FrameActiveVesselAtLaunch();
        Autosave();
        return true;
    }

    /// <summary>
    /// Collects the save's vessel ids with ordinal comparison; repeated ids collapse into one
    /// entry.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> SnapshotIdsOf(Savegame save)
    {
        var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (VesselSnapshot vessel in save.Vessels) ids.Add(vessel.Id);
        return ids;
    }

    /// <summary>Sets the world up for a new flight, consuming any one-shot new-save mode chosen at the
    /// main menu.</summary>
    private Vec2D SetupFreshWorld(GridBlueprint blueprint,
                                  string spawnBodyId = "earth", string? spawnStructureId = null,
                                  TerrainGeneration terrainGeneration = TerrainGeneration.ContinuousSeams,
                                  OrbitSpawn? orbit = null, string homeSystemId = "sol", bool training = false)
    {
        // An empty blueprint is replaced by the starter design, so a fresh world always has a
        // craft to place.
        if (blueprint.Parts.Count == 0) blueprint = DefaultStarterBlueprint();
        // The solar-system scale chosen at the main menu is consumed here, so it applies to this
        // new world only.
        WorldState world = SavegameAdapter.FreshLaunchWorld(
            blueprint, spawnBodyId, spawnStructureId,
            solarSystemScale: SaveHandoff.ConsumeNewSolarSystemScale(), terrainGeneration: terrainGeneration, contentMods: WorldContent.ActiveMods,
            orbit: orbit, homeSystemId: homeSystemId);
        // Training mode is set before the session is built from the world.
        if (training) world.Progression.Mode = GameMode.Training;
        // The calls after BindSession read _world and _activeVessel, so they come after it.
        BindSession(NewSession(world));
        _session.StartOrbit = orbit;
        ApplyFreshSaveMode();
        ApplyFreshVehicleBalance();
        _worldOrigin = _activeVessel.State.Position;
        return _activeVessel.State.Position;
    }

    /// <summary>
    /// Moves the world-level active script out of the way: a flight program owned by the active
    /// craft, or by no craft, is dropped; a script owned by another craft becomes that craft's
    /// autopilot.
    /// </summary>
    private void DemoteExistingActiveAutomation()
    {
        IFlightAutomation? active = _world.ActiveScript;
        if (active is null || active.Completed) return;

        string? ownerId = active is ProgramRunner authored ? authored.VesselId
            : active is FlightProgramRunner program ? program.VesselId
            : null;
        // FlightProgramRunner is cleared here, while other script kinds with no owner or owned by
        // the active craft are left in place by the next check.
        if (active is FlightProgramRunner && (ownerId is null || ownerId == _activeVessel.Id))
        {
            _world.ActiveScript = null;
            return;
        }
        if (ownerId is null || ownerId == _activeVessel.Id) return;

        Vessel? owner = _world.ById(ownerId);
        // If the owning craft is gone or already has an autopilot, the script is not handed on and
        // is simply dropped below.
        if (owner is not null && owner.Autopilot is null)
        {
            owner.Autopilot = active;
            owner.AutopilotInput = new ControlInput();
            if (active is FlightProgramRunner flightProgram)
            {
                owner.FlightProgram = flightProgram.Program;
                // The craft's program stays armed only if the runner was not paused.
                owner.FlightProgramArmed = !flightProgram.Paused;
            }
        }
        _world.ActiveScript = null;
    }

    /// <summary>
    /// Gives a guest's launch automation only when there is a program and the progression allows
    /// flight automation; otherwise null.
    /// </summary>
    private static FlightProgramLaunch? GuestLaunchAutomation(
        GameSession session,
        Program? program,
        bool armed,
        System.Collections.Generic.IReadOnlyDictionary<string, double> parameters)
    {
        return program is not null && ProgramPolicy.Allows(session.World.Progression, ProgramCapability.FlightAutomation)
            ? new(program, armed, parameters)
            : null;
    }

    /// <summary>
    /// When flight automation is not allowed, strips the world's active script and every craft's
    /// autopilot and flight program.
    /// </summary>
    private void RemoveUnavailableAutomation()
    {
        if (ProgramPolicy.Allows(_world.Progression, ProgramCapability.FlightAutomation)) return;
        _world.ActiveScript = null;
        for (int i = 0; i < _world.Vessels.Count; i++)
        {
            _world.Vessels[i].Autopilot = null;
            _world.Vessels[i].FlightProgram = null;
        }
    }

    /// <summary>The name of the place a restart would move the craft to, or <c>null</c> when the craft is
    /// already at the launch site's body.</summary>
    private string? RelaunchElsewhere()
    {
        if (!_world.HasActiveVessel) return null;
        TeleportDestination site = CurrentLaunchSite();
        // Example: a craft orbiting a moon with the launch site on another body returns that
        // body's display name; an unknown body id returns "home".
        if (_world.ActiveVessel.PrimaryBody.Id == site.BodyId) return null;
        string? place = _world.SolarSystem.TryById(site.BodyId)?.DisplayName;
        return place is null ? Loc.T("home") : Loc.T(place);
    }

    /// <summary>The sentence refusing a restart, or <c>null</c> when no craft is travelling between stars.</summary>
    private string? RelaunchRefusal()
    {
        // Any craft travelling between stars blocks the restart.
        if (_world.Galaxy.InterstellarVessels.Count <= 0) return null;
        return Loc.T("A restart cannot replace a craft between stars. Build a new rocket instead: the crossing waits out here.");
    }

    /// <summary>The place a restart puts a craft down.</summary>
    private TeleportDestination CurrentLaunchSite()
    {
        // Clients use the site their session gives them; otherwise the recorded start body,
        // structure and orbit are used.
        return _session.IsClient
            ? _session.PlayerLaunchSite
            : new TeleportDestination(_startBodyId, _startStructureId, _session.StartOrbit);
    }

    /// <summary>The design Restart and the pad Revert can put back on the pad, or <c>null</c>: the launched
    /// design, else the session's, else the last launch on disk outside Training, sponsored flights and Story.</summary>
    private GridBlueprint? LaunchedDesign()
    {
        // Designs with no parts are skipped at each step, so an empty blueprint never reaches the
        // pad.
        if (_launchBlueprint is { Parts.Count: > 0 } launched) return launched;
        if (_session.LaunchBlueprint is { Parts.Count: > 0 } sessionDesign) return sessionDesign;
        if (_trainingSession is not null || _sponsoredSession is not null || _world.Progression.IsStory) return null;
        // The disk lookup runs once per scene; a missing file is cached as null and not retried.
        if (!_diskLaunchDesignLoaded)
        {
            _diskLaunchDesign = LastLaunchStore.TryLoad();
            _diskLaunchDesignLoaded = true;
        }
        return _diskLaunchDesign;
    }

    /// <summary>
    /// Finds the program to relaunch with a design. The launch program matches by reference to the
    /// launched blueprint and is checked before the policy; the session's handoff is used next; a
    /// craft on disk is read last, and only outside training, sponsored flights and program worlds.
    /// </summary>
    private (Program Program, bool Armed)? LaunchedProgram(GridBlueprint design)
    {
        if (_launchProgram is not null && ReferenceEquals(design, _launchBlueprint)) return (_launchProgram, _launchProgramArmed);
        if (!ProgramPolicy.Allows(_world.Progression, ProgramCapability.FlightAutomation)) return null;
        if (_session.LaunchAutomation is { } handoff
            && (ReferenceEquals(design, _launchBlueprint) || ReferenceEquals(design, _session.LaunchBlueprint)))
            return (handoff.Program, handoff.Armed);
        if (_trainingSession is not null || _sponsoredSession is not null || _world.Progression.Program is not null) return null;
        var satellite = LastLaunchStore.TryLoadCraft();
        // Comparing encoded blueprints matches the disk craft by content, so an equal design
        // loaded separately still gets its program.
        if (satellite?.Program is null || BlueprintCodec.Encode(satellite.Blueprint) != BlueprintCodec.Encode(design)) return null;
        return (satellite.Program, satellite.ProgramArmed);
    }

    /// <summary>Applies the one-shot new-save mode seeded by the main menu. Only Career changes the
    /// fresh world.</summary>
    private void ApplyFreshSaveMode()
    {
        // The mode is consumed before the check; only Story changes the world, and it also sets
        // CareerVersion to 2.
        GameMode mode = SaveHandoff.ConsumeNewMode();
        if (mode != GameMode.Story) return;
        _world.Progression.Mode = GameMode.Story;
        _world.Progression.CareerVersion = 2;
    }

    /// <summary>Consumes the main menu's choice of balance profile for the next new universe.</summary>
    private void ApplyFreshVehicleBalance() =>
        _world.Progression.VehicleBalance = SaveHandoff.ConsumeNewVehicleBalance();

    private void ShowMissionReturnError(string message)
    {
        UiModal modal = UiModal.Open(_hudRoot, Loc.T("PROGRESS NOT SAVED"), width: 520);
        modal.Content.AddChild(UiKit.BodyLabel(message));
        modal.AddAction(Loc.T("OK"), modal.Close, primary: true);
    }

    /// <summary>
    /// Unpauses before the scene change so the main menu does not open paused.
    /// </summary>
    private bool ReturnFromDemo()
    {
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/main_menu.tscn");
        return true;
    }

    private bool ReturnToDemoMissionList()
    {
        // The request is set before the scene change so the main menu opens on the mission list.
        DebugHandoff.RequestReturnToMissionList();
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/main_menu.tscn", Loc.T("Demo missions"));
        return true;
    }

    /// <summary>
    /// Leaves for Program HQ. Sponsored and training flights use their own return paths, and
    /// _returningToCareerHub stops a second request while one is already under way.
    /// </summary>
    private bool ReturnToCareerHub()
    {
        if (_sponsoredSession is not null) return ReturnFromSponsoredFlight();
        if (_trainingSession is not null) return ReturnToTraining();
        if (_returningToCareerHub) return false;
        // Networked sessions hand the live session to the hub instead of writing a save.
        if (_session.IsNetworked && ProgramAccess.HasSurface(_world))
        {
            // If a sync offer takes the call, the callback re-runs this method once back in sync;
            // false tells the caller it has not left yet.
            if (OfferSyncFirst(Loc.T("you open Program HQ"), () => { ReturnToCareerHub(); })) return false;
            _returningToCareerHub = true;
            Bootstrap.Session = _session;
            CareerHubHandoff.PendingSharedSession = _session;
            CareerHubHandoff.PendingSaveName = _session.SaveName;
            _pauseOverlay.Controller.SetPaused(false);
            _host.GetTree().Paused = false;
            LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", Loc.T("Program HQ"));
            return true;
        }
        string? saveName = _saveName;
        // With no save name there is nothing to return to, so the demo mission list opens instead.
        if (string.IsNullOrWhiteSpace(saveName)) return ReturnToDemoMissionList();
        // The synchronous save must succeed first; on failure the player stays in flight with an
        // error.
        if (!Autosave(synchronous: true))
        {
            ShowMissionReturnError(Loc.T("Your progress could not be saved. Please try again."));
            return false;
        }
        // Reaching this point moves control to the hub: set the guard only now, after the save commit has succeeded.
        _returningToCareerHub = true;
        _pauseOverlay.Controller.SetPaused(false);
        CareerHubHandoff.PendingSaveName = saveName;
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", Loc.T("Program HQ"));
        return true;
    }

    /// <summary>
    /// Background autosave; the result is not waited for.
    /// </summary>
    public void Autosave() => Autosave(synchronous: false);

    public bool MirrorActiveVessel(bool synchronousAutosave)
    {
        // In networked play only the pilot of a craft with a blueprint may mirror it; the request
        // goes through sim input and is not autosaved here.
        if (_session.IsNetworked)
        {
            Vessel? controlled = _world.HasActiveVessel ? _world.ActiveVessel : null;
            if (controlled?.Blueprint is null || _session.IsRemotelyControlled(controlled))
            {
                _session.Notify(Loc.T("Only the pilot can mirror this craft."));
                return false;
            }
            _sim.Input.MirrorVesselRequested = true;
            _toaster?.Show(Loc.T("VESSEL MIRRORED"), AppTheme.TextOnArtwork);
            return true;
        }

        // Offline the mirror is applied at once and then autosaved.
        if (!VesselMirror.TryHorizontal(_world, _world.ActiveVessel)) return false;
        _toaster?.Show(Loc.T("VESSEL MIRRORED"), AppTheme.TextOnArtwork);
        Autosave(synchronousAutosave);
        return true;
    }

    public bool Autosave(bool synchronous)
    {
        // Returns true without writing for builder test flights; sponsored and training flights
        // save checkpoints instead; a normal save needs both a save name and a launched blueprint.
        if (PerfProbe.Enabled) return false;
        if (_builderTestFlight is not null) return true;
        if (_sponsoredSession is not null) return SaveSponsoredCheckpoint(synchronous);
        if (_trainingSession is not null) return SaveTrainingCheckpoint(synchronous);
        if (_shutdownRequested && _saveName is null) return false;
        if (_saveName is null) return false;
        if (_launchBlueprint is null) return false;
        SyncSessionBinding();
        // Real time is passed in seconds: 12345 ms of ticks gives 12.345.
        return _session.Autosave(synchronous, Godot.Time.GetTicksMsec() / 1000d);
    }

    private bool FlushPendingSaveWrites()
    {
        // A missing session counts as caught up; both that and the background chain must finish
        // for true.
        bool sessionCatchUpComplete = _session is null
            || _session.FlushPendingSaveWrites();
        try
        {
            // Ending the flight scene must not turn a previously submitted write into an interrupted file,
            // so wait for it, at most ten seconds.
            bool completed = _autosaveChain.Wait(TimeSpan.FromSeconds(10));
            if (!completed) GD.PrintErr("Autosave: background write did not finish in 10s.");
            return completed
                && sessionCatchUpComplete;
        }
        catch (Exception e)
        {
            GD.PrintErr("Autosave flush failed: " + e.Message);
            return false;
        }
    }

    public void RequestApplicationQuit()
    {
        // A second quit request skips the save and asks Bootstrap to quit right away.
        if (_shutdownRequested)
        {
            Bootstrap.Instance?.RequestQuit();
            return;
        }
        // The native window close and the in-game Quit button can both arrive inside this short handler. Flip
        // the guard synchronously before any audio/save work; a later signal must not start a second shutdown.
        _shutdownRequested = true;
        try
        {
            Godot.Engine.TimeScale = 1;
            // Processing and input stop first, so no frame acts on the world while it is being
            // saved.
            _host.SetProcess(false);
            _host.SetProcessInput(false);
            _host.SetProcessUnhandledInput(false);
            _host.GetTree().Paused = false;
            // A failing pause menu only warns, so the audio and save steps still run.
            try { _pauseOverlay?.Controller.SetPaused(false); }
            catch (Exception e) { GD.PushWarning("Shutdown: closing the pause menu failed: " + e.Message); }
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
            // The save runs synchronously so it finishes before the quit is requested.
            Autosave(synchronous: true);
        }
        catch (Exception e)
        {
            GD.PrintErr("Shutdown save failed: " + e.Message);
        }
        // The deferred quit is queued even when the save above threw.
        Callable.From(FinishApplicationQuit).CallDeferred();
    }

    /// <summary>
    /// Zeroes every held control and clears every one-shot request in sim input, so none carries
    /// over; without a sim there is nothing to clear.
    /// </summary>
    private void ClearTransientInput()
    {
        if (_sim is null) return;
        _sim.Input.Rotation = 0;
        _sim.Input.JointRotation = 0;
        _sim.Input.ClearSasAxes();
        _sim.Input.WheelDrive = 0;
        _sim.Input.RcsYaw = 0;
        _sim.Input.RcsTranslateX = 0;
        _sim.Input.RcsTranslateY = 0;
        _sim.Input.EngineToggle = false;
        _sim.Input.EngineForceOff = false;
        _sim.Input.StageNextSeparator = false; _sim.Input.AdvanceParachutes = _sim.Input.DeployParachutes = _sim.Input.CutAllParachutes = false; _sim.Input.AdvanceParachuteInstanceId = _sim.Input.DeployParachuteInstanceId = _sim.Input.CutParachuteInstanceId = null;
        _sim.Input.RcsToggle = false;
        _sim.Input.SasToggle = false;
        _sim.Input.FireSeparatorInstanceId = null;
        _sim.Input.ActivateLaunchEscapeInstanceId = null;
        _sim.Input.JettisonFairingInstanceId = null;
        _sim.Input.ToggleDeployableInstanceId = null;
        _sim.Input.ToggleEngineInstanceId = null;
        _sim.Input.ToggleWheelInstanceId = null;
        _sim.Input.ToggleControlSurfaceInstanceId = null;
        _sim.Input.ToggleGeneratorInstanceId = null;
        _sim.Input.ThrottleDelta = 0;
        _sim.Input.ThrottleAbsolute = null;
    }

    public void FinishApplicationQuit()
    {
        // Quits only while the host is still in the scene tree.
        if (!_host.IsInsideTree()) return;
        Bootstrap.Instance?.RequestQuit();
    }

    private static GridBlueprint DefaultStarterBlueprint() => DefaultBlueprints.Starter();

    /// <summary>
    /// Captures the checkpoint on the calling thread and appends its write to _autosaveChain, so
    /// writes run one after another on the thread pool.
    /// </summary>
    private bool SaveSponsoredCheckpoint(bool synchronous)
    {
        try
        {
            SponsoredAssignmentSession session = _sponsoredSession!;
            // A completed session needs no checkpoint and counts as saved.
            if (session.Completed) return true;
            SponsoredAssignmentAttempt attempt = session.CaptureCheckpoint();
            // StrongBox lets the background write report failure back to this method.
            var failed = new System.Runtime.CompilerServices.StrongBox<bool>(false);
            _autosaveChain = _autosaveChain.ContinueWith(
                _ =>
                {
                    try { new SponsoredAssignmentStore().Save(attempt); }
                    catch (Exception e) { failed.Value = true; GD.PrintErr("Sponsored checkpoint failed: " + e.Message); }
                }, TaskScheduler.Default);
            // The autosave times are updated when the write is queued, not when it succeeds.
            _session.LastAutosaveSimTime = _world.SimTime;
            _session.LastAutosaveRealTime = Godot.Time.GetTicksMsec() / 1000.0;
            // Without synchronous the write is queued and true is returned at once; with it, the
            // result reflects the flush and the write's own failure flag.
            return !synchronous || (FlushPendingSaveWrites() && !failed.Value);
        }
        catch (Exception ex)
        {
            GD.PrintErr("Sponsored checkpoint failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ends the sponsored flight: waits for pending writes, then leaves the assignment when it was
    /// disqualified or cheats were used, and otherwise commits it if completed or leaves it.
    /// </summary>
    private bool ReturnFromSponsoredFlight()
    {
        SponsoredAssignmentSession? session = _sponsoredSession;
        if (session is null) return false;
        try
        {
            if (!FlushPendingSaveWrites()) return false;
            bool convictedByDestruction = _world.Progression.AssignmentDisqualified
                || !WorldCheats.Capture(_world).IsNone;
            if (convictedByDestruction) session.Leave();
            else if (!session.CommitIfCompleted()) session.Leave();
        }
        catch (Exception e)
        {
            ShowMissionReturnError(e.Message);
            return false;
        }
        // The bound save name is read before the session reference is cleared, so the hub reopens
        // that save on the Program page.
        string? returnedSave = session.BoundSaveName;
        _sponsoredSession = null;
        _saveName = null;
        Bootstrap.Session = null;
        CareerHubHandoff.PendingSaveName = returnedSave;
        CareerHubHandoff.PendingDestination = CareerHubDestination.Program;
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", "Program HQ");
        return true;
    }

    private void RestartSponsoredFlight()
    {
        SponsoredAssignmentSession? session = _sponsoredSession;
        // Nothing happens while pending writes cannot be flushed.
        if (session is null || !FlushPendingSaveWrites()) return;
        try
        {
            // Restart remains a flight-scene confirmation; load the fresh zero-progress snapshot here.
            SponsoredAssignmentHandoff.PendingSession = SponsoredAssignmentSession.Start(session.BoundSaveName);
            // The new session goes to the next flight scene through the handoff; this scene lets
            // go of the old one before reloading.
            _sponsoredSession = null;
            Bootstrap.Session = null;
            _host.GetTree().Paused = false;
            LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", "Sponsored flight");
        }
        catch (Exception e) { ShowMissionReturnError(e.Message); }
    }

    /// <summary>Offers to sync first before a permanent world edit when the world does not currently allow
    /// permanent edits. Returns true when the offer took the call; false to let the edit proceed.</summary>
    private bool OfferPermanentEditSyncFirst(string what, Action then)
    {
        // When permanent edits are allowed, false lets the caller go ahead at once.
        if (WorldEditPolicy.AllowsPermanentEdits(_world)) return false;
        return OfferSyncFirst(what, then);
    }

    /// <summary>If this player is out of sync with the others, asks before doing something: either waits for
    /// a sync already in progress, offers a guest to return to shared play, or offers SYNC. "then" runs once
    /// back in sync. Returns true when the offer took the call; false to let the action proceed.</summary>
    private bool OfferSyncFirst(string what, Action then)
    {
        // In sync, the action proceeds unchanged.
        if (!_session.OutOfSync) return false;
        _pauseOverlay.Controller.SetPaused(false);
        _host.GetTree().Paused = false;
        // The pause menu and tree were unpaused above so the player can see the notice or dialog.
        if (_session.SyncState == SyncPhase.Syncing)
        {
            // A sync is already under way: wait for it instead of offering another.
            _afterSync = then;
            // The deadline is in real seconds from now; the deferred action is stored, not run
            // here.
            _afterSyncDeadline = RealSeconds() + SyncFirstTimeoutSeconds;
            _session.Notify(Loc.T("Syncing. This continues once you are back in sync."));
            return true;
        }
        SessionClient? guest = _session.Client;
        // A guest who can suspend a journey is offered that instead of a sync.
        if (guest is not null && guest.CanSuspendJourney)
        {
            _syncFirstModal = UiModal.Confirm(_hudLayer, Loc.T("Return to shared play?"),
                Loc.F("Your journey will be kept where it is, with engines off. You can resume it later. Then {0}.", what), Loc.T("RETURN"),
                () =>
                {
                    // A non-null result is a refusal message; the action is then dropped, not
                    // stored.
                    if (guest.SuspendJourney() is { } refusal) _session.Notify(refusal);
                    else
                    {
                        _afterSync = then;
                        _afterSyncDeadline = RealSeconds() + SyncFirstTimeoutSeconds;
                    }
                });
            // Closing the dialog, whether accepted or not, forgets its reference.
            _syncFirstModal.Closed += () => { _syncFirstModal = null; };
            return true;
        }
        string message = Loc.F("You are out of sync with the other players. SYNC brings your craft back to the server's time, then {0}.", what);
        // The warning is added when a sync would change the craft's path.
        if (_session.SyncChangesTrajectory())
            message += Loc.T(" Your craft is on its way to another body: the planets move back under it, so its path will change.");
        // Only one sync-first dialog stays open; declined, "then" never runs.
        if (_syncFirstModal is not null && GodotObject.IsInstanceValid(_syncFirstModal)) _syncFirstModal.Close();
        _syncFirstModal = UiModal.Confirm(_hudLayer, Loc.T("Sync first?"), message, Loc.T("SYNC"),
            () =>
            {
                // As with the journey offer, a refusal is shown and the action is not kept.
                if (_session.Sync() is { } refusal) _session.Notify(refusal);
                else
                {
                    _afterSync = then;
                    _afterSyncDeadline = RealSeconds() + SyncFirstTimeoutSeconds;
                }
            });
        _syncFirstModal.Closed += () => { _syncFirstModal = null; };
        return true;
    }
}
