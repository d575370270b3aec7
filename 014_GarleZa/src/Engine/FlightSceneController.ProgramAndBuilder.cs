using System;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
using Savegame = GarleZa.Persistence.Savegame;
using SavegameStore = GarleZa.Persistence.SavegameStore;
using SavegameAdapter = GarleZa.Persistence.SavegameAdapter;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    // ----- in-flight program goal -----

    // A thin route marker for an accepted program contract, reading the same pinned contract
    // as Launch Control (ENH-0239). Hidden in a Career save with no tracked contract and in
    // training. It carries no mission rows or signposts - those stay in Launch Control.
    private void BuildProgramGoal(Control hud)
    {
        // In training or without a program no button exists; SyncProgramGoal then returns at its
        // first null check.
        if (_world.Progression.IsTraining || _world.Progression.Program is null) return;
        _programGoal = UiKit.Button("", new Vector2(0, 48));
        _programGoal.Name = "TrackedContract";
        _programGoal.Visible = false;
        _programGoal.TooltipText = Loc.T("Tracked contract. Open goals to change or stop tracking");
        TouchTapHandler.Attach(_programGoal, OpenMissions);
        // Ignore on the margin, box and labels lets taps fall through to the button underneath.
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left",
            Mathf.RoundToInt(AppTheme.Deck.S(8)));
        margin.AddThemeConstantOverride("margin_right",
            Mathf.RoundToInt(AppTheme.Deck.S(8)));
        margin.AddThemeConstantOverride("margin_top",
            Mathf.RoundToInt(AppTheme.Deck.S(6)));
        margin.AddThemeConstantOverride("margin_bottom",
            Mathf.RoundToInt(AppTheme.Deck.S(6)));
        _programGoal.AddChild(margin);

        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        margin.AddChild(box);
        _programGoalTitle = GoalText(12, AppTheme.Deck.Label);
        _programGoalObjective = GoalText(14, AppTheme.Deck.Ink);
        box.AddChild(_programGoalTitle);
        box.AddChild(_programGoalObjective);
        hud.AddChild(_programGoal);
        // Button is not a container, so the margin is resized by hand each time SyncProgramGoal
        // sets the button's size.
        _programGoal.Resized += () => margin.Size = _programGoal.Size;
        SyncProgramGoal(1);
    }

    private static Label GoalText(int font, Color color)
    {
        var label = new Label
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            ClipText = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        label.AddThemeFontOverride("font", AppTheme.HudFont);
        label.AddThemeFontSizeOverride(
            "font_size", AppTheme.Deck.FontSize(font));
        label.AddUiColorOverride("font_color", color);
        return label;
    }

    private void SyncProgramGoal(double delta)
    {
        if (_programGoal is null) return;
        _programGoalPoll += delta;
        // Contract lookup and text refresh run at most every 0.2 s of accumulated delta. Passing 1
        // from the other callers crosses the threshold at once, so the first fill and tracking
        // changes refresh immediately.
        if (_programGoalPoll >= 0.2)
        {
            _programGoalPoll = 0;
            var program = _world.Progression.Program;
            // A missing program, or a program whose rules have contracts switched off, yields no
            // id, so the goal hides even if a pinned id is still stored.
            var id = program?.Rules.Contracts == true
                ? program.Contracts.PinnedInstanceId
                : null;
            var contract = id is not null
                && program!.Contracts.Instances.TryGetValue(id, out var found)
                    ? found
                    : null;
            // Shown only when the pinned id resolves in Instances and that contract is InProgress;
            // a stale id, or a completed or failed contract, hides the button.
            _programGoal.Visible = contract?.Status
                == ProgramContractStatus.Active;
            if (contract is not null && _programGoal.Visible)
            {
                var readout = ProgramContractPresentation.Read(_world, contract);
                _programGoalTitle.Text = $"{readout.Title} · {readout.Progress}";
                _programGoalObjective.Text = readout.CurrentObjective;
                _programGoal.TooltipText = Loc.T(readout.Title) + "\n"
                    + Loc.T(readout.CurrentObjective) + "\n"
                    + Loc.T("Open contract goals");
            }
        }
        // Sizing runs on every call while visible, not just on polls, so height follows label
        // wrapping and theme changes between refreshes.
        if (!_programGoal.Visible) return;
        var titleHeight = _programGoalTitle.GetCombinedMinimumSize().Y;
        var objectiveHeight = _programGoalObjective.GetCombinedMinimumSize().Y;
        // 16 covers the padding around the two labels: 6 top + 6 bottom margin + 4 separation.
        // Example at scale 1, with labels 15 and 18 high: max(touch minimum of 48, 15 + 18 + 16 =
        // 49) = 49.
        _programGoal.CustomMinimumSize = new Vector2(0, Mathf.Max(
            AppTheme.TouchMin(new Vector2(0, 48)).Y,
            titleHeight + objectiveHeight + AppTheme.Deck.S(16)));
        // On mobile only the minimum height is set here; width and position are not touched.
        if (AppTheme.IsMobile) return;
        var insets = UiSafeArea.InsetsPx();
        // Width is capped at 360 scaled, otherwise the viewport minus the safe insets minus 12 on
        // each side. Example at scale 1 with no insets: 320 wide gives 320 - 24 = 296.
        var width = Mathf.Min(AppTheme.S(360), AppTheme.ViewportSize.X
            - insets.Left - insets.Right - AppTheme.S(24));
        _programGoal.Size = new Vector2(
            width, _programGoal.CustomMinimumSize.Y);
        _programGoal.GlobalPosition = new Vector2(
            insets.Left + AppTheme.S(12), FlightDeckColumnTop());
    }

    private void ProgramContractTrackingChanged()
    {
        SyncProgramGoal(1);
        // A tracked pointer is an authored save-header presentation detail. It never
        // changes reliability, mission conditions, or recorded participation.
        if (!_session.IsNetworked) Autosave();
    }

    private bool TrackProgramContract(string? instanceId)
    {
        var submission = _session.SubmitProgramAction(
            ProgramActionKind.TrackContract, instanceId);
        if (!submission.Accepted && submission.Refusal is not null)
            _toaster?.Show(submission.Refusal);
        return submission.Accepted;
    }

    private void AttachProgramFlightUpdates()
    {
        // A Launch Control route into the watching action opens Boost directly,
        // rather than leaving the player on the launch site.
        var selected = CareerHubHandoff.PendingFlightVesselId;
        // Cleared before use so the pending vessel is consumed once and does not reopen on a later
        // scene load.
        CareerHubHandoff.PendingFlightVesselId = null;
        var client = _session.Client;
        var scope = new CraftSwitchScope { controller = this, selected = selected, client = client };
        if (_session.IsNetworked && selected is not null)
            Callable.From(scope.SwitchToSelected)
                .CallDeferred();
        if (client is null) return;
        client.ProgramStateChanged += scope.OnProgramStateChanged;
        // Unsubscribes when the goals overlay leaves the tree, so the client stops calling into
        // this scene after it is gone.
        _goalsOverlay.TreeExited += scope.Unsubscribe;
    }

    private void PrepareProgramLaunchCheckpoint(bool launchedNow)
    {
        // Launch checkpoints exist only in single player, with a program and a named save.
        if (_session.IsNetworked || _world.Progression.Program is null || _saveName is null)
            return;
        var store = new SavegameStore();
        try
        {
            SyncSessionBinding();
            var latest = _session.BuildSave(_saveName, withMapState: true);
            // Only a launch that has just happened, with a before-save already held, writes the
            // before/after pair; the snapshot is taken after the checkpoint id is recorded.
            if (launchedNow && _beforeLaunchSave is not null)
            {
                // Continue the first transaction when the overwrite autosave already exists.
                var checkpoint = store.SaveProgramLaunch(_beforeLaunchSave, latest);
                _world.Progression.Program.SetLaunchCheckpoint(
                    checkpoint.Program.LaunchCheckpointId);
                _launchSnapshot = _world.Snapshot();
                return;
            }

            // A resumed autosave can replay this still-unresolved launch segment after
            // a crash. Reattach to its before-save rather than adopting the replay.
            _launchSnapshot = null;
            _beforeLaunchSave = null;
            if (store.LoadProgramLaunch(latest) is not { } existing) return;
            _beforeLaunchSave = existing.Before;
            _launchSnapshot = SavegameAdapter.FromSavegame(existing.Launched);
        }
        catch (Exception e)
        {
            // The mission still can be flown without the revert checkpoint; do not
            // make ignition hostage to a secondary save file.
            GD.PushWarning("Launch checkpoint unavailable: " + e.Message);
            // Both are cleared together so a revert is never offered with only half of its state.
            _launchSnapshot = null;
            _beforeLaunchSave = null;
            _pendingLoadNotice = Loc.T("The launch checkpoint could not be saved or read. "
                + "Your flight can continue, but launch reverts are unavailable.")
                + " " + e.Message;
        }
    }

    private void RevertProgramToBuilder(LaunchDamageReport damage = null)
    {
        var before = _beforeLaunchSave;
        if (before is null || _session.IsNetworked) return;
        // Never let a queued future auto-save resurrect the pre-launch segment after
        // this explicit return has deliberately overwritten it. If the flush fails the ordinary
        // nearest-main-recovery refusal is authoritative: stay in Launch Control.
        if (!FlushPendingSaveWrites()) return;
        // If restoring fails the flight continues untouched; the save name and session are cleared
        // only after the write succeeds.
        try { new SavegameStore().Save(before); }
        catch (Exception e)
        {
            _toaster.Show(Loc.F("Could not restore the pre-launch save: {0}", e.Message));
            return;
        }

        // This contract is deliberately not restored to Accepted. Its written
        // terminal record stays doubtful and cannot teach launch-failure conclusions.
        _saveName = null;
        _session.SaveName = null;
        if (Bootstrap.Session == _session) Bootstrap.Session = null;
        // Prefers the blueprint launched in this scene and falls back to the one stored in the
        // before-save.
        var blueprint = _launchBlueprint ?? before.LaunchBlueprint;
        SaveHandoff.PrepareBuilderForSave(before);
        BuilderHandoff.PendingBlueprint = blueprint;
        BuilderHandoff.PendingLaunchDamage = damage;
        BuilderHandoff.PendingReplaceVesselId = null;
        BuilderHandoff.PendingOpenedFromFlight = false;
        BuilderHandoff.PendingFlightProgram = _launchProgram;
        BuilderHandoff.PendingFlightProgramArmed = _launchProgramArmed;
        _pauseOverlay.Controller.SetPaused(false);
        // The tree is unpaused as well as the overlay before the scene change.
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/builder.tscn", blueprint.Name);
    }

    // ----- save / load -----

    /// <summary>Opens the manual-save browser: relabel or load any saved world by
    /// name. Null (and a log line) on an ephemeral debug flight with no saves folder.</summary>
    public Control? OpenManualSaves(Node? parent = null)
    {
        // A launch blueprint is required as well as a save name; either missing disables manual
        // saves.
        if (_saveName is null || _launchBlueprint is null)
        {
            GD.Print("Manual saves disabled: ephemeral session has no saves folder.");
            return null;
        }
        var picker = new ManualSavePicker
        {
            WorldName = _saveName,
            SaveBuilder = BuildManualSave,
            OnLoad = LoadFromSavegame,
        };
        (parent ?? _hudLayer).AddChild(picker);
        return picker;
    }

    /// <summary>Opens the transient SAVE / SAVE AS prompt over the current world state.</summary>
    public Control? OpenSavePrompt(Node? parent = null)
    {
        if (_saveName is null || _launchBlueprint is null)
        {
            GD.Print("Manual saves disabled: ephemeral session has no saves folder.");
            return null;
        }
        var prompt = new ManualSaveNamePrompt
        {
            WorldName = _saveName,
            SaveBuilder = BuildManualSave,
            OnSaved = name => _alertStack?.Push("flight_saved",
                Loc.F("Saved \"{0}\"", name), AppTheme.Success, 2.5f)
        };
        (parent ?? _hudLayer).AddChild(prompt);
        return prompt;
    }

    /// <summary>
    /// An empty name falls back to the current save name, then to "save". Manual saves are written
    /// without map state.
    /// </summary>
    private Savegame BuildManualSave(string name) =>
        _session.WithLaunchSites(SavegameAdapter.ToSavegame(
            _world, name.Length == 0 ? _saveName ?? "save" : name,
            _startBodyId, _launchBlueprint ?? _activeVessel.Blueprint,
            _startStructureId));

    /// <summary>Relaunches the launch blueprint - from the live session's start state on
    /// the connected pad when networked, from the save's current world state in single
    /// player. Either way the old world is dropped first
    /// (GameSession.RelaunchFromPad).</summary>
    public void RestartFromLaunchBlueprint()
    {
        // A builder test flight, a sponsored flight, training and a debug fixture each restart
        // their own way and take precedence over the session checks below.
        if (_builderTestFlight is not null) { RevertToLaunch(); return; }
        if (_sponsoredSession is not null) { RestartSponsoredFlight(); return; }
        if (_trainingSession is not null) { RestartTrainingLesson(); return; }
        if (_debugRestartFactory is not null)
        {
            try
            {
                // Debug Ctrl+R keeps its own fixture path even while a career checkpoint
                // exists; never let DebugHandoff replay a stale checkpoint instead.
                DebugHandoff.StageScenario(_debugRestartFactory, _startStructureId);
                _pauseOverlay.Controller.SetPaused(false);
                _host.GetTree().Paused = false;
                var err = _host.GetTree().ReloadCurrentScene();
                if (err != Error.Ok) GD.PrintErr($"Debug restart reload failed: {err}");
            }
            catch (Exception e) { GD.PrintErr("Debug restart failed: " + e.Message); }
            return;
        }
        if (_session.OnDeletionFallback)
        {
            _toaster.Show(_session.FallbackRelaunchRefusal());
            return;
        }
        var design = RebuildDesign(_activeVessel);
        if (design is null) return;
        if (RelaunchRefusal() is { } refusal) { _toaster.Show(refusal); return; }
        var newProgram = RelaunchAutomation(design);
        // When this returns true the restart waits; the passed callback re-runs this whole method,
        // including every check above.
        if (OfferSyncFirst(Loc.T("a fresh copy of this rocket goes on the pad"), RestartFromLaunchBlueprint))
            return;
        if (_session.IsClient)
        {
            // The host reverts the body and (when this vessel flew) a fresh copy of the
            // launch rocket goes on the pad behind immediately. Leave the map first so
            // close-approach prediction cannot compute against a vessel the incoming
            // state snapshot is about to remove.
            _pauseOverlay.Controller.SetPaused(false);
            _host.GetTree().Paused = false;
            var site = CurrentLaunchSite();
            _session.RequestRelaunch(design, site.BodyId, site.StructureId, newProgram);
            HoldForLaunch(_session.Client!, design);
            return;
        }
        try
        {
            // A failed flush aborts before the world is touched, so no queued write lands after
            // the relaunch checkpoint.
            if (!FlushPendingSaveWrites()) return;
            // A save opened as a program checkpoint keeps checkpointing its own
            // relaunch. Ordinary popup-folder saves keep the records-only policy.
            var program = !_session.IsNetworked
                && _saveName is not null
                && _world.Progression.Program is not null
                    ? _session.BuildSave(_saveName, withMapState: true)
                    : null;
            _session.RelaunchFromPad(design, _startBodyId,
                newProgram);
            _pauseOverlay.Controller.SetPaused(false);
            _host.GetTree().Paused = false;
            if (_saveName is not null)
            {
                if (program is not null)
                {
                    // One program attempt has one before and one after checkpoint. A
                    // powered-down frame, detach, or crash must not erase how it began
                    // or silently turn the made-good checkpoint into the only one.
                    var checkpoint = new SavegameStore().SaveProgramLaunch(
                        program, _session.BuildSave(_saveName, withMapState: true));
                    _world.Progression.Program.SetLaunchCheckpoint(
                        checkpoint.Program.LaunchCheckpointId);
                }
                else Autosave(synchronous: true);
                // Staged before ReloadCurrentScene so the reloaded scene picks up this session and
                // save name.
                SaveHandoff.PendingSaveName = _saveName;
                Bootstrap.Session = _session;
            }
            else
            {
                // A session without a save name relaunches through DebugHandoff instead of disk.
                DebugHandoff.StageRelaunch(_world, _session.StartStructureId);
            }
            var reload = _host.GetTree().ReloadCurrentScene();
            if (reload != Error.Ok) GD.PrintErr($"Restart reload failed: {reload}");
        }
        catch (InvalidOperationException e) when (GameSession.IsRefusedLaunch(e))
        {
            _session.Notify(e.Message);
        }
        catch (Exception e) { GD.PrintErr("Restart failed: " + e.Message); }
    }

    /// <summary>The automation bundle a relaunch copies onto <paramref name="design"/>.
    /// A player prefab the handler did not author never leaks the previous craft's
    /// automation copy onto a different part list (ENH-0234).</summary>
    private FlightProgramLaunch? RelaunchAutomation(GridBlueprint design)
    {
        // Without the Boost capability a relaunch never carries automation.
        if (!ProgramPolicy.Allows(_world.Progression, ProgramCapability.FlightAutomation)) return null;
        var authored = LaunchedDesign();
        // Nothing flew - the pad blueprint relaunches as itself, with the automation
        // the player edited mid-hold intact (both here and on the host side).
        if (_session.LaunchAutomationRecorded && ReferenceEquals(design, authored))
            return _session.LaunchAutomation;
        // When the parts no longer fit the captured automation, none is carried rather than a
        // mismatched copy.
        if (!CraftProgramFits(design, authored)) return null;
        return FlightProgramLaunch.Capture(_activeVessel, _world.ActiveScript);
    }

    /// <summary>Whether the active craft's automation still fits <paramref name="design"/>
    /// against the launched blueprint (ENH-0234).</summary>
    private bool CraftProgramFits(GridBlueprint design, GridBlueprint launched) =>
        BuilderSeed.CraftProgramFits(_world, _activeVessel, design, launched,
            _session.LaunchVesselId, _session.IsRemotelyControlled);

    /// <summary>The automation on the live active craft: its autopilot unless that has
    /// completed, else a flight program bound to that craft or to no vessel.
    /// Null when there is no such automation.</summary>
    private IFlightAutomation? ActiveAutomation
    {
        get
        {
            if (_world is null) return null;
            var active = _world.ActiveVessel;
            // An unfinished autopilot wins over any script.
            if (active.Autopilot is { Completed: false } mode) return mode;
            return _world.ActiveScript switch
            {
                ProgramRunner r when r.VesselId is null || r.VesselId == active.Id => r,
                FlightProgramRunner r when r.VesselId is null || r.VesselId == active.Id => r,
                _ => null
            };
        }
    }

    /// <summary>Reopen the builder on the craft you're currently flying - immediate,
    /// restart backs it out to the launch pad. Refuses a craft you don't control
    /// (remote command Deploy) - editing somebody else's vessel's design would desync
    /// the whole group (docs/ENH-0242-comms-relays-and-remote-command.md).</summary>
    public void RebuildFromFlight()
    {
        // A remotely controlled craft or one without a blueprint is refused without a message.
        if (_session.IsRemotelyControlled(_activeVessel) || _activeVessel.Blueprint is null) return;
        if (_session.OnDeletionFallback)
        {
            // The launch pad and craft are still on loan: building on now and auto-saving
            // (which the resulting handoff does) would write a new save into the deleted
            // folder. Open with no seed - the rebuild lands on the pad-rollback rule
            // (GridBlueprint.From in the builder scene) - and leave the world alone.
            OpenBuilderFromFlight();
            return;
        }
        if (OfferSyncFirst(Loc.T("the builder opens on this rocket"), RebuildFromFlight)) return;
        var flying = _activeVessel;
        var retiringVesselId = flying.Id;
        var design = RebuildDesign(flying);
        // A training flight never gets a colony pad.
        var colonyPad = _trainingSession is null
            ? BuilderSeed.RebuildPad(_world, flying, design, LaunchedDesign(),
                _session.LaunchVesselId, _session.LaunchColonyPad)
            : null;
        var launchReport = LaunchDamageReport.From(_launchDamage, design, craftLost: false);
        OpenBuilderFromFlight(design, null, colonyPad,
            colonyPad is not null && RebuildRetires(flying, design)
                ? retiringVesselId
                : null, launchReport);
        // Reads the seed the handoff now holds rather than the local design, so retirement is
        // judged against what the builder will actually open.
        var pendingDesign = BuilderHandoff.PendingBlueprint;
        if (pendingDesign is null) return;
        if (!RebuildRetires(flying, pendingDesign)) return;
        // Remove only a never-flown old copy. A flown vessel, wreck, recovery, or wreck
        // salvage remains in the world's append-only damage/recovery record.
        if (_session.IsNetworked && !flying.HasFlown)
        {
            // A host removes the copy itself; a client asks the host to.
            var local = _session.Host;
            // A successful host removal returns before the replace id is staged, so the builder is
            // not also asked to replace a vessel that is already gone.
            if (local is not null && local.RebuildRemoveAsHost(flying)) return;
            _session.Client?.RequestRebuildRemove(flying.Id);
        }
        // Set after OpenBuilderFromFlight, which resets this to null during staging; set earlier,
        // it would be overwritten.
        BuilderHandoff.PendingReplaceVesselId = retiringVesselId;
        // LaunchSnapshot intentionally stays at the pad blueprint: a mid-flight
        // rebuild is a revise, not a new launch, and still counts as participation.
    }

    /// <summary>Rebuild backs out the craft holding the pad, so the powered single-player
    /// rebuild frees the blueprint and fuel the design stops carrying. Anything else - not
    /// the pad, somebody else's relayed library vessel, another client's craft - is a
    /// separate design beside the launched one (ENH-0234).</summary>
    private bool RebuildRetires(Vessel craft, GridBlueprint opened) =>
        craft.Kind != VesselKind.Attachment
        && (_session.IsNetworked
            || BuilderSeed.RebuildReplaces(craft, opened, _session.LaunchVesselId));

    /// <summary>What a rebuild of <paramref name="craft"/> seeds (ENH-0234): the launch
    /// rocket itself when nothing flew since the last launch, nothing was edited, and a
    /// co-op guest can command it; else the craft's own blueprint.</summary>
    private GridBlueprint? RebuildDesign(Vessel craft) =>
        BuilderSeed.Design(_world, craft, LaunchedDesign(), _session.LaunchVesselId,
            _session.IsNetworked, _session.IsRemotelyControlled);

    /// <summary>Open the builder over the whole game, seeded from the craft you're
    /// flying - a Restart backs out to the launch pad. A singleplayer or co-op-host seed
    /// is the real craft; a co-op guest's always opens a different rocket.</summary>
    public void OpenBuilderFromFlight()
        => OpenBuilderFromFlight(null, null, null, null,
            launchReport: null);

    /// <summary>"Design a new custom rocket": opens the builder with nothing seeded, or
    /// with <paramref name="design"/> when a launch refusal turns the reopen into a full
    /// rebuild of the craft that refused (ENH-0234). <paramref name="launchReport"/> is the
    /// <b>recorded record</b> (crashes, fires, toppling, fuel, flown) of a launch being
    /// reopened - the builder then opens read-only, with the one live-measured weight
    /// re-derived at the reopened rocket's fuel. Certification is current design data and
    /// has no place in that record (ENH-0251).</summary>
    private void OpenBuilderFromFlight(GridBlueprint? design, string? launchRefusal = null,
        ColonyPad? colonyPad = null, string? retiringVesselId = null,
        LaunchDamageReport? launchReport = null)
    {
        // Test flights, sponsored flights and training return through their own builders before
        // any save or handoff staging happens.
        if (_builderTestFlight is not null) { ReturnFromBuilderTestFlight(); return; }
        if (_sponsoredSession is not null) { ReturnFromSponsoredFlight(); return; }
        if (_trainingSession is not null)
        {
            OpenTrainingBuilder(design, colonyPad);
            return;
        }
        if (OfferSyncFirst(Loc.T("the builder opens for a new rocket"),
            () => OpenBuilderFromFlight(design, launchRefusal, colonyPad, retiringVesselId, launchReport))) return;
        var launched = LaunchedDesign();
        // Seed order: the explicit design, then a new-rocket design from the flying craft, then
        // the starter blueprint. If all three are null nothing opens.
        var seed = design
            ?? BuilderSeed.NewRocketDesign(_world, _activeVessel, launched,
                _session.DeletedFlight, _session.IsNetworked, _session.IsRemotelyControlled)
            ?? DefaultStarterBlueprint();
        if (seed is null) return;
        // Only single player and a co-op host (the world on disk is theirs) put their
        // flight countdown down for the build; a co-op guest's launch was granted and
        // vetoed by the host, so their own time scale never stopped anything.
        if (!_session.IsNetworked) ResetWarpForBuilderHandoff();
        // Save before handing off: the fresh builder emits no signal when the
        // blueprint differs, so unsaved flight changes would otherwise evaporate.
        // Also stages the world as the running game, so a back-out finds the right save.
        Autosave(synchronous: true);
        // The running session is handed to the builder only when it has a named save or is
        // networked.
        if (_saveName is not null || _session.IsNetworked) Bootstrap.Session = _session;
        BuilderHandoff.PendingBlueprint = seed;
        // Cleared first so a program staged by an earlier handoff cannot carry over to this seed.
        BuilderHandoff.PendingFlightProgram = null;
        BuilderHandoff.PendingFlightProgramArmed = null;
        if (LaunchedProgram(seed) is var (program, armed))
        {
            BuilderHandoff.PendingFlightProgram = program;
            BuilderHandoff.PendingFlightProgramArmed = armed;
        }
        else if (!_session.OnDeletionFallback && CraftProgramFits(seed, launched))
        {
            // Nothing was recorded, so this is the same rule a reopened launch uses: the
            // program running, or loaded and waiting, now if its semantics carry
            // (parts-automation autopilot modes all carry), and armed again on a back-out
            // that uses this blueprint unedited.
            var live = FlightProgramLaunch.Capture(_activeVessel, _world.ActiveScript);
            if (live is not null)
            {
                BuilderHandoff.PendingFlightProgram = live.Program;
                BuilderHandoff.PendingFlightProgramArmed = live.Armed;
            }
        }
        // The rocket goes to its recorded origin before the builder opens - the pad proper,
        // unless it came from a colony; a recovered craft (no origin) falls back to the
        // craft's own current structure. Never to wherever the player flew it since
        // (ENH-0234).
        var site = colonyPad is not null
            ? new TeleportDestination(colonyPad.BodyId, colonyPad.Encode())
            : CurrentLaunchSite();
        BuilderHandoff.PendingSpawnBodyId = site.BodyId;
        BuilderHandoff.PendingSpawnStructureId = site.StructureId;
        BuilderHandoff.PendingHomeSystemId = _world.Galaxy.HomeSystemId;
        // A craft flown from charged propulsion has a real orbit - its rebuild carries
        // that trajectory over instead of beaching it back at the pad.
        BuilderHandoff.PendingSpawnOrbit = site.Orbit;
        StageColonyLaunch(site.BodyId, site.StructureId, retiringVesselId);
        BuilderHandoff.PendingProgression = ProgressionSnapshot.FromWorld(_world, _saveName);
        // Designing a rocket is free, and not a mission start: a player abandoning
        // Boost for the VAB intended nothing.
        BuilderHandoff.PendingActiveMissionId = _world.Progression.AcceptedMissionId;
        BuilderHandoff.PendingOpenedFromFlight = true;
        // Null on every ordinary reopen; set when a refused launch reopens the builder.
        BuilderHandoff.PendingLaunchRefusal = launchRefusal;
        // The recorded launch record, never seeded past what the session actually recorded.
        BuilderHandoff.PendingLaunchDamage = launchReport;
        // Reset on every open; RebuildFromFlight stages its replace id afterwards.
        BuilderHandoff.PendingReplaceVesselId = null;
        SaveHandoff.PendingNewSaveName = _saveName;
        if (_saveName is not null && !_session.IsNetworked)
            Mods.WorldContent.NoteLiveWorld(_saveName);
        _pauseOverlay.Controller.SetPaused(false);
        LoadingCurtain.ChangeScene(_host, "res://scenes/builder.tscn", seed.Name);
    }

    /// <summary>Recover the active craft whose recoverable spacecraft part is settled on
    /// this world's pad/orbit. Detached attachments are salvaged as part of this tree;
    /// spacecraft already separated from it are handled through their own recovery button.</summary>
    private string? RecoverFromFlight(Vessel vessel)
    {
        // Must be the very instance the world holds under this id and also the active vessel; a
        // stale reference or another craft is refused.
        if (_world.ById(vessel.Id) is not { } current || !ReferenceEquals(current, vessel)
            || vessel.Id != _world.ActiveVesselId)
            return Loc.T("Only the active craft can be recovered.");
        if (_session.IsRemotelyControlled(vessel))
            return Loc.T("You can only recover a craft you control.");
        var site = CurrentLaunchSite();
        if (!RecoveryAssessment.CanRecover(_world, vessel, site.BodyId,
                null))
            return Loc.F("The craft is no longer safely settled on {0}.",
                Loc.T(vessel.PrimaryBody.DisplayName));
        if (_session.Host is {} localRecoveryHost
            && !localRecoveryHost.CanRecoverVesselAsHost(vessel, out var localRefusal))
            return Loc.T(localRefusal ?? "That craft cannot be recovered right now.");

        var vesselId = vessel.Id;
        // The deferred callback looks the craft up again by id and re-runs every check, since it
        // may have changed or vanished while waiting.
        if (OfferSyncFirst(Loc.T("this craft is recovered"), () =>
            {
                var error = _world.ById(vesselId) is { } latest
                    ? RecoverFromFlight(latest)
                    : Loc.T("That craft is no longer in the world.");
                if (error is not null) _session.Notify(error);
            }))
            return null;
        if (_session.Host is { } host)
        {
            if (!host.RecoverVesselAsHost(vessel, out var localRecoveryRefusal))
                return Loc.T(localRecoveryRefusal ?? "That craft could not enter storage.");
        }
        else if (_session.Client is { } client)
        {
            // The normal recovered message is global and removes the surviving tree from
            // every client. The handler unsubscribes itself on the matching reply.
            Action<string, string, string?>? handler = null;
            // Assigned null first so the lambda can refer to itself and unsubscribe.
            handler = (id, operation, error) =>
            {
                // Replies for other vessels or operations are ignored and keep the handler
                // subscribed.
                if (id != vessel.Id || operation != "recover") return;
                client.RecoveredOperationCompleted -= handler;
                // The handler is removed before this check, so a refusal or a freed host still
                // unsubscribes it; either way the player stays in this scene.
                if (error is not null || !GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree())
                    return;
                // The host accepted recovery and the new fleet snapshot already removed
                // the spacecraft. Abandon this world rather than resuming its wreck.
                CareerHubHandoff.PendingFleet = true;
                ReturnToCareerHub();
            };
            client.RecoveredOperationCompleted += handler;
            client.RequestRecoverVessel(vessel.Id);
            _session.Notify(Loc.T(
                "Recovery requested. The host will move the surviving craft into storage."));
            // The client gets no error here; the outcome arrives later through the handler.
            return null;
        }
        else if (!_world.TryRecoverCraft(vessel, site.BodyId, null,
            out _)) return Loc.T("That craft could not enter storage.");
        // By this point the craft has already entered storage in the world; only the save failed,
        // and that is what the player is told.
        if (!Autosave(synchronous: true))
            return Loc.T("The recovered craft could not be saved. Please try saving again.");
        // A training lesson is only the recovered ship's staging area: return to the
        // lesson rather than keep flying from the old checkpoint.
        if (_world.Progression.IsTraining)
        {
            if (!ReturnToTraining()) return Loc.T("Training could not be resumed.");
            return null;
        }
        // Sponsored work and a Career Program still resume their ordinary hub/world.
        CareerHubHandoff.PendingFleet = true;
        ReturnToCareerHub();
        return null;
    }
}
