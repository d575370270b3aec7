using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Vehicle Builder logic. The <see cref="BuilderScene"/> host builds the painted
/// backdrop and foundation shell; this class owns blueprint mutation, palette
/// state, placement, save/launch, and the toolbar/sidebar/canvas wiring that
/// references those same controls. Split out per IQ-0030 so the scene file
/// stays presentation and this one is the edit model. <see cref="Build"/>
/// supplies the structural nodes already added under <c>BuilderPresentationHost</c>.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>
    /// Runs across frames: it sends the launch, then checks once per frame until the host confirms
    /// a local vessel, refuses, goes silent or the session is lost. The curtain stays up the whole
    /// time, and the pending flag is cleared on every exit.
    /// </summary>
    private async void LaunchIntoEmptySharedWorld(GameSession session)
    {
        SessionClient client = session.Client;
        GridBlueprint blueprint = BuilderHandoff.PendingBlueprint!;
        _emptySharedLaunchPending = true;
        CanvasLayer curtain = LoadingCurtain.Hold(_host, Loc.T("LAUNCHING"));
        try
        {
            // The returned id is discarded. Taking it before the request means an id left over
            // from an earlier launch is not read as this launch's answer at the check below.
            client.TakeLaunchedVesselId();
            // A flight program only rides along when one is set and the progression allows pilot
            // programs. Otherwise the launch carries null.
            client.RequestLaunch(blueprint, BuilderHandoff.PendingSpawnBodyId, BuilderHandoff.PendingSpawnStructureId, BuilderHandoff.PendingReplaceVesselId, BuilderHandoff.PendingSpawnOrbit, _flightProgram is { } && ProgramPolicy.Allows(session.World.Progression, ProgramCapability.FlightAutomation) ? new FlightProgramLaunch(_flightProgram, _flightProgramArmed, BuilderHandoff.PendingFlightProgramParameters) : null);
            ulong started = Time.GetTicksMsec();
            // If the host node is freed or leaves the tree, the loop just ends. Nothing is flashed
            // and the finally block still releases the curtain.
            while (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree())
            {
                // Abort if the frontend now holds a different session, or this client is no longer
                // in the world. Waiting on could never be answered.
                if (!ReferenceEquals(FrontendHost.Session, session) || client.State != SessionClient.Phase.Joined)
                    throw new InvalidOperationException(Loc.T("The connection to the host was lost."));
                double waited = (Time.GetTicksMsec() - started) / 1000.0;
                LaunchHoldOutcome outcome = LaunchHold.Decide(client.LaunchAwaitingCraft, client.LastLaunchError, waited);
                if (outcome == LaunchHoldOutcome.Refused)
                    throw new InvalidOperationException(client.LastLaunchError is { } reason ? Loc.T(reason) : Loc.T("The host refused the launch."));
                // A 20 second ceiling applies whatever LaunchHold decides. For example, waited =
                // 20.0 throws even if the outcome is still pending.
                if (outcome == LaunchHoldOutcome.TimedOut || waited >= 20d)
                    throw new InvalidOperationException(Loc.T("The host did not answer the launch request. Try again."));
                // Only a vessel this world already holds as local counts. An id whose vessel has
                // not arrived yet, or arrives as remote, keeps the loop waiting.
                if (client.LastLaunchedVesselId is { } vesselId
                    && session.World.ById(vesselId) is { Remote: false })
                {
                    // The handoff is consumed only on success. A refusal or timeout leaves the
                    // pending blueprint in place so the player can try again.
                    BuilderHandoff.Consume();
                    LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", blueprint.Name);
                    return;
                }
                // Yields one frame per check, so the timeout is measured in real milliseconds
                // rather than loop passes.
                await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
        catch (Exception ex)
        {
            // The error is only shown while the builder is still on screen. After a scene change
            // there is nothing to show it on.
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree())
                FlashIssues(ex.Message);
        }
        finally
        {
            _emptySharedLaunchPending = false;
            // The curtain may already be gone with the scene change, so it is only released while
            // still valid.
            if (GodotObject.IsInstanceValid(curtain))
                LoadingCurtain.Release(curtain);
        }
    }

    private void OnBack()
    {
        // An embedded builder drops its draft and hands control back. It never asks or leaves the
        // scene itself.
        if (Embedded is { } embedded)
        {
            embedded.CancelDraft();
            return;
        }
        // Strokes are committed first so that the unsaved-changes check in the confirm counts
        // them.
        CommitPendingDrawStrokes();
        ShowLeaveBuilderConfirm(LeaveBuilder);
    }

    /// <summary>Asks before leaving the builder, naming the consequence.
    /// <paramref name="onAccept"/> is where the different exits part ways.</summary>
    private void ShowLeaveBuilderConfirm(Action onAccept)
    {
        GameSession? liveSession = FrontendHost.Session;
        bool hostingShared = liveSession != null && liveSession.IsNetworked && liveSession.Hosting;
        bool joinedShared = liveSession != null && liveSession.IsNetworked && !liveSession.Hosting;
        // A networked session with a program surface is tested first below. Its host gets the
        // Program HQ wording rather than the end-session one, because this exit keeps the world
        // connected.
        bool programSession = liveSession != null && liveSession.IsNetworked
            && ProgramAccess.HasSurface(liveSession.World);
        bool hasUnsavedBlueprint = HasUnsavedChanges();
        string consequence = programSession
            ? Loc.T("Return to Program HQ? The shared world stays connected.")
            : hostingShared
            ? Loc.T("Leaving the builder will end the multiplayer session and disconnect everyone.")
            : joinedShared
            ? Loc.T("Leaving the builder will disconnect you from the multiplayer world. Your craft will remain in the host's world.")
            : Loc.T("Leave the builder?");
        if (hasUnsavedBlueprint)
            consequence += " " + Loc.T("Unsaved changes to this rocket will be lost.");
        // The last argument is true when leaving would end a hosted non-program session for
        // everyone, or lose unsaved rocket changes.
        UiModal.Confirm(_host, Loc.T("LEAVE BUILDER?"), consequence,
            programSession ? Loc.T("PROGRAM HQ")
            : hostingShared ? Loc.T("END SESSION")
            : joinedShared ? Loc.T("LEAVE WORLD") : Loc.T("LEAVE"),
            () => { UiAudio.Instance?.PlayClick(); onAccept(); }, !programSession && hostingShared || hasUnsavedBlueprint);
    }

    /// <summary>
    /// Returns to whatever the Builder was opened from: the training ground (a
    /// continue keeps flying its ship), Program HQ of a shared session, a new
    /// career's menu, or the main menu.
    /// </summary>
    private void LeaveBuilder()
    {
        if (_trainingRequest is { } training)
        {
            // If the training draft cannot be saved, the player stays in the builder and nothing
            // below is cleared.
            if (!SaveTrainingDraft(showError: true)) return;
            TrainingHandoff.PendingBuilder = null;
            SaveHandoff.PendingNewSaveName = null;
            SaveHandoff.PendingSaveName = null;
            SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
            BuilderHandoff.PendingProgression = null;
            BuilderHandoff.PendingActiveMissionId = null;
            BuilderHandoff.PendingReplaceVesselId = null;
            BuilderHandoff.PendingRecoveredCraftId = null;
            BuilderHandoff.PendingBlueprint = null;
            // A training run that was already flying resumes its own session. Otherwise the player
            // goes back to the training ground.
            if (training.ContinuingSession is { } continuing)
            {
                TrainingHandoff.PendingSession = continuing;
                LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", Loc.T(continuing.Mission.Title));
            }
            else
            {
                LoadingCurtain.ChangeScene(_host, "res://scenes/training.tscn", Loc.T("Training"));
            }
            return;
        }
        GameSession? session = FrontendHost.Session;
        // In a networked program session, the player returns to Program HQ with the same session
        // object, so the shared world stays connected.
        if (session != null && session.IsNetworked && ProgramAccess.HasSurface(session.World))
        {
            CareerHubHandoff.PendingSharedSession = session;
            CareerHubHandoff.PendingSaveName = session.SaveName;
            // This is read before PendingRecoveredCraftId is cleared below. Moving it after the
            // clear would always send false.
            CareerHubHandoff.PendingFleet = BuilderHandoff.PendingRecoveredCraftId != null;
            SaveHandoff.PendingSaveName = null;
            SaveHandoff.PendingNewSaveName = null;
            SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
            BuilderHandoff.PendingBlueprint = null;
            BuilderHandoff.PendingProgression = null;
            BuilderHandoff.PendingActiveMissionId = null;
            BuilderHandoff.PendingReplaceVesselId = null;
            BuilderHandoff.PendingRecoveredCraftId = null;
            BuilderHandoff.PendingRecoveredCraftSession = null;
            LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", Loc.T("Program HQ"));
            return;
        }
        // A new career returns to its own block's career menu rather than the main
        // menu (IQ-0108).
        bool careerReturn = _storyMode || _progression.Program?.Rules is
        { Research: true } or { Contracts: true } or { Funding: true } or { ResourceLimits: true };
        // Captured before PendingNewSaveName is cleared further down. After that point the block
        // name is gone.
        string? careerBlock = careerReturn ? SaveHandoff.PendingNewSaveName : null;
        // Only a brand-new career's edited launch site carries onto its second
        // launch (IQ-0154).
        if (!_storyMode && SaveHandoff.PendingNewSaveName is { } modBlock
            && session is not { IsNetworked: true })
        {
            try
            {
                PickedLaunchSite.Keep(new SavegameStore(),
                    modBlock, new TeleportDestination(_spawnBodyId, _spawnStructureId, _spawnOrbit));
            }
            catch (Exception ex)
            {
                // Failing to keep the site only warns. Leaving the builder goes ahead regardless.
                Godot.GD.PushWarning($"Builder: could not keep the launch site in '{modBlock}': " + ex.Message);
            }
        }
        MissionWorldMode? worldMode = MissionCatalog.Default.TryById(_activeMissionId ?? "")?.WorldMode;
        SaveHandoff.PendingNewSaveName = null;
        SaveHandoff.PendingSaveName = null;
        SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
        SaveHandoff.PendingNewVehicleBalance = VehicleBalance.Standard;
        SaveHandoff.PendingNewSolarSystemScale = 1d;
        BuilderHandoff.PendingProgression = null;
        BuilderHandoff.PendingActiveMissionId = null;
        BuilderHandoff.PendingBuilderSavedSignature = null;
        BuilderHandoff.PendingReplaceVesselId = null;
        BuilderHandoff.PendingRecoveredCraftId = null;
        BuilderHandoff.PendingRecoveredCraftSession = null;
        // Leaving without saving drops the parked picture too. Otherwise the next
        // rocket built against another world would inherit it.
        BuilderHandoff.ParkReferenceImage(string.Empty, null);

        if (careerBlock != null)
        {
            CareerHubHandoff.PendingSaveName = careerBlock;
            // A rocket built for a mission-world mission lands on the missions page. Any other
            // career return lands on the hub.
            CareerHubHandoff.PendingDestination = worldMode == MissionWorldMode.Isolated
                ? CareerHubDestination.OpenWorld
                : CareerHubDestination.Program;
            LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", Loc.T("Program HQ"));
        }
        else
        {
            // A story rocket built for a catalogued mission goes back to the mission list.
            if (_storyMode && worldMode.HasValue)
                DebugHandoff.RequestReturnToMissionList();
            GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
        }
    }

    /// <summary>Whether a part is hidden by its layer.</summary>
    internal bool IsPartHidden(GridPart part)
        => _layerVisibility.IsHidden(part);

    /// <summary>Whether a decal's layer is hidden. Hidden layers never draw and never
    /// take clicks from below, so a decal on one is neither painted nor grabbed.</summary>
    internal bool IsDecalHidden(Decal decal)
        => _layerVisibility.IsDecalHidden(decal, _blueprint);

    /// <summary>Whether anything is hidden, so the viewer titlebar shows that the
    /// picture on screen is not the whole rocket (UX-0011, IQ-0250).</summary>
    internal bool AnyLayerHidden => _layerVisibility.AnyHidden;

    /// <summary>How see-through a part is drawn in the Builder.</summary>
    internal float PartOpacity(GridPart part)
        => _layerVisibility.OpacityOf(part);

    /// <summary>Sets one layer's see-through dial, from the slider on its settings
    /// card (UX-0264).</summary>
    public bool SetLayerOpacity(int layer, float opacity)
    {
        // The slider can cross the point where a layer counts as hidden (the tooltip says 0% hides
        // it). Only such a crossing runs the full visibility path, which also drops newly hidden
        // parts from the selection. Any other change just redraws.
        bool wasHidden = _layerVisibility.IsHidden(layer);
        if (!_layerVisibility.SetSliderOpacity(layer, opacity)) return false;
        if (wasHidden != _layerVisibility.IsHidden(layer))
            OnLayerVisibilityChanged();
        else
        {
            _canvas.QueueRedraw();
            SyncLayersUi();
        }
        return true;
    }

    /// <summary>Whether the layers panel is up, so a right click outside it can close
    /// it (IQ-0250).</summary>
    private bool LayersPanelOpen => (_layersDialog is { IsClosing: false })
        || (_layersDock is { IsClosing: false });

    /// <summary>The layer shown on its own while others are hidden, or null when
    /// nothing is hidden (IQ-0250).</summary>
    private int? SoloPlacementLayer()
    {
        if (!_layerVisibility.AnyHidden) return null;
        return _layerVisibility.SoloedLayer(BuilderLayerVisibility.InUse(_blueprint));
    }

    /// <summary>Shows or hides one layer's parts in the Builder. Parts stay in the
    /// blueprint (IQ-0250).</summary>
    public bool SetLayerHidden(int layer, bool hidden)
    {
        if (!_layerVisibility.SetHidden(layer, hidden)) return false;
        OnLayerVisibilityChanged();
        return true;
    }

    /// <summary>Shows one layer on its own.</summary>
    public bool SoloLayer(int layer)
    {
        if (!_layerVisibility.Solo(layer, BuilderLayerVisibility.InUse(_blueprint))) return false;
        OnLayerVisibilityChanged();
        return true;
    }

    public bool ShowAllLayers()
    {
        if (!_layerVisibility.ShowAll()) return false;
        OnLayerVisibilityChanged();
        return true;
    }

    public bool HideAllLayers()
    {
        if (!_layerVisibility.HideAll(BuilderLayerVisibility.InUse(_blueprint))) return false;
        OnLayerVisibilityChanged();
        return true;
    }

    /// <summary>Hides the layers of the current selection, so a part that is buried
    /// can be picked by working from above it instead (UX-0263). False when no layer
    /// changed.</summary>
    public bool HideSelectedLayers()
    {
        bool changed = false;
        // Every selected part's layer is hidden, not just the first. The result is true if at
        // least one of them changed.
        foreach (string instanceId in _selectedInstanceIds)
        {
            GridPart? part = FindByInstanceId(instanceId);
            if (part != null)
                changed |= _layerVisibility.SetHidden(part.Layer, true);
        }
        if (!changed) return false;
        OnLayerVisibilityChanged();
        return true;
    }

    /// <summary>Moves a layer to another place in the stack, its parts and name with it
    /// (IQ-0250). Visibility follows the layers.</summary>
    public bool RestackLayer(int from, int to)
    {
        Dictionary<int, int> remap = BuilderLayerVisibility.Restack(
            BuilderLayerVisibility.InUse(_blueprint), from, to);
        // An empty remap means no layer moves, so visibility, rows and parts are all left alone.
        if (remap.Count == 0) return false;
        _layerVisibility.Remap(remap);
        // The layer rows are cleared because the numbers they were built for have just moved.
        _layerRows.Clear();
        bool changed = UpdateParts(null, part =>
        {
            // Returning null leaves a part as it is. Only parts whose layer number actually
            // changes are rebuilt.
            if (!remap.TryGetValue(part.Layer, out int newLayer) || newLayer == part.Layer) return null;
            return new GridPart(part) { Layer = newLayer };
        }, false, BuilderLayerVisibility.RemapNames(_blueprint.LayerNames, remap));
        // Even when no part moved, visibility was already remapped, so the panel is synced anyway.
        if (!changed) SyncLayersUi();
        if (_partSettingsPopup != null) RebuildPartSettingsPopup();
        return changed;
    }

    /// <summary>Gives one layer its own name, or takes it back to the generic one when
    /// the box comes back empty (IQ-0250).</summary>
    public bool RenameLayer(int layer, string typed)
    {
        string? set = BuilderLayerVisibility.UniqueName(typed, layer,
            BuilderLayerVisibility.InUse(_blueprint), _blueprint.LayerNames);
        _blueprint.LayerNames.TryGetValue(layer, out string? before);
        // Typing the name the layer already has changes nothing and pushes no undo step.
        if (set == before) return false;

        var names = new Dictionary<int, string>(_blueprint.LayerNames);
        if (set == null) names.Remove(layer);
        else names[layer] = set;

        // One dialog, one undo step. The snapshot goes in before anything changes.
        PushUndo();
        // Only the layer names change here. The parts are untouched.
        _blueprint = _blueprint.With(null, null, null, null, null, null, false, null, null, null, names);
        RefreshAll();
        if (_partSettingsPopup != null) RebuildPartSettingsPopup();
        return true;
    }

    private void OpenRenameLayerDialog(int layer)
    {
        UiModal modal = UiModal.Open(_host, Loc.T("RENAME LAYER"));
        modal.Name = "RenameLayerDialog";
        modal.DisableContentScroll();

        string shown = BuilderLayerVisibility.BaseName(LayerLabel(layer));
        var edit = new LineEdit
        {
            Name = "LayerNameEdit", Text = shown,
            PlaceholderText = BuilderLayerVisibility.Name(layer),
            MaxLength = 32, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SelectAllOnFocus = true,
        };
        UiKit.ApplyLineEdit(edit, new Vector2(0, 44), 14, true);
        UiFocus.DisableFor(edit);
        edit.FocusMode = Control.FocusModeEnum.All;
        modal.Content.AddChild(edit);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.F("Leave it empty to call it {0} again.", BuilderLayerVisibility.Name(layer)),
            11, AppTheme.TextDim));

        modal.AddAction(Loc.T("CANCEL"), () => modal.Close());
        Button apply = modal.AddAction(Loc.T("RENAME"), null, primary: true);
        apply.Name = "LayerRenameButton";
        apply.Pressed += Commit;
        edit.TextSubmitted += _ => Commit();

        // Deferred, so focus is grabbed once the new dialog is in the tree.
        if (!AppTheme.IsMobile) Callable.From(edit.GrabFocus).CallDeferred();

        // Shared by the button and Enter. The dialog closes even when the name did not change.
        void Commit()
        {
            if (RenameLayer(layer, edit.Text)) UiAudio.Instance?.PlayClick();
            modal.Close();
        }
    }

    /// <summary>Selects every part on one layer, ready to move or remove as a whole
    /// (UX-0263). False when the layer holds no placed part.</summary>
    public bool SelectLayerParts(int layer)
    {
        var instanceIds = new List<string>();
        foreach (GridPart part in _blueprint.Parts)
            if (part.Layer == layer) instanceIds.Add(part.InstanceId);
        if (instanceIds.Count == 0) return false;
        SelectMany(instanceIds);
        return true;
    }

    /// <summary>One layer's settings card (IQ-0250, UX-0243): its opacity and a button
    /// that selects all of its parts.</summary>
    private void OpenLayerSettingsDialog(int layer)
    {
        // Only one settings card is open at a time. Closing the old one runs its own Closing
        // handler first.
        _layerSettingsDialog?.Close();
        UiModal modal = UiModal.OpenNonBlocking(_host, Loc.T("LAYER SETTINGS"),
            LayerSettingsCardWidth,
            placement: AppTheme.IsMobile ? UiModal.Placement.Bottom : UiModal.Placement.Right);
        modal.Name = "LayerSettingsDialog";
        modal.DisableContentScroll();
        _layerSettingsDialog = modal;

        var name = UiKit.SansLabel(LayerLabel(layer), 13, AppTheme.TextSecondary);
        name.Name = "LayerSettingsName";
        name.ClipText = true;
        modal.Content.AddChild(name);

        // The value the dial woke at, so Cancel can carry a dragged preview back. Done keeps whatever the
        // canvas already shows, as everything else in the Builder does.
        float opacityAtOpen = _layerVisibility.SliderOpacity(layer);
        GridContainer opacityRow = UiKit.RangedSliderRow(Loc.T("Opacity"), opacityAtOpen, 0, 1,
            value => SetLayerOpacity(layer, (float)value), 0.05);
        opacityRow.Name = "LayerOpacity";
        opacityRow.TooltipText = Loc.T("How see-through this layer is drawn in the builder. 0% hides it. The rocket itself never changes");
        modal.Content.AddChild(opacityRow);

        bool committed = false;
        Button selectParts = UiKit.OutlinedButton(Loc.T("SELECT ALL PARTS"),
            () => { if (modal.IsClosing) return; UiAudio.Instance?.PlayClick(); committed = true; modal.Close(); SelectLayerParts(layer); });
        selectParts.Name = "LayerSelectParts";
        selectParts.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (AppTheme.IsDesktop)
            selectParts.TooltipText = Loc.T("Select every part on this layer");
        modal.Content.AddChild(selectParts);

        // Closing by any route other than Done or selecting the parts puts the opacity
        // back as it stood when the card opened (UX-0249).
        modal.Closing += () =>
        {
            // A newer card may already hold the field. Only this card's own entry is cleared.
            if (ReferenceEquals(_layerSettingsDialog, modal)) _layerSettingsDialog = null;
            if (!committed) SetLayerOpacity(layer, opacityAtOpen);
        };
        modal.AddAction(Loc.T("CANCEL"), () => { UiAudio.Instance?.PlayClack(); modal.Close(); }).Name = "LayerSettingsCancel";
        modal.AddAction(Loc.T("DONE"), () =>
        {
            if (modal.IsClosing) return;
            UiAudio.Instance?.PlayClick();
            committed = true;
            modal.Close();
        }, primary: true).Name = "LayerSettingsDone";
        UiFocus.DisableForTree(modal.Content);

        // Beside the layers card rather than over it (UX-0243). The panel is the hub
        // the card is opened from, so covering it would hide the row being edited.
        UiModal? layers = _layersDialog;
        if (layers != null && !layers.IsClosing)
        {
            Rect2 anchor = layers.CardRect;
            float gap = AppTheme.S(8);
            Rect2 viewport = ((CanvasItem)_host).GetViewportRect();
            float cardWidth = Mathf.Min(AppTheme.S(LayerSettingsCardWidth), viewport.Size.X);
            // The card goes right of the layers card if it fits with a gap on both sides, and
            // below it otherwise. For example, anchor.End.X = 600, gap = 8 and cardWidth = 320
            // need viewport.End.X ≥ 936. The card width is capped at the viewport width.
            bool besideLayers = anchor.End.X + gap + cardWidth <= viewport.End.X - gap;
            modal.PlaceCard(besideLayers
                ? new Vector2(anchor.End.X + gap, anchor.Position.Y)
                : new Vector2(anchor.Position.X, anchor.End.Y + gap));
        }
    }

    /// <summary>Deletes a layer outright: its parts leave the blueprint, and its name
    /// with them (IQ-0250).</summary>
    public bool DeleteLayer(int layer)
    {
        var instanceIds = new HashSet<string>();
        foreach (GridPart part in _blueprint.Parts)
            if (part.Layer == layer) instanceIds.Add(part.InstanceId);
        // A layer with no parts, or one whose removal the embedded host refuses, deletes nothing.
        if (instanceIds.Count == 0 || EmbeddedRemovalRefused(instanceIds)) return false;
        if (ContainsLockedImport(instanceIds)) { RejectLockedImportEdit(); return false; }

        GridBlueprint trimmed = _blueprint.WithoutParts(instanceIds);
        // The same instance coming back means no part was removed, so no undo step is pushed.
        if (ReferenceEquals(trimmed, _blueprint)) return false;
        UiAudio.Instance?.PlayDelete();
        // The undo snapshot is taken after every refusal check and before the blueprint changes.
        // Dropping the name below falls into the same undo step.
        PushUndo();
        _blueprint = trimmed;
        // The layer's name goes with its parts.
        if (_blueprint.LayerNames.ContainsKey(layer))
        {
            var names = new Dictionary<int, string>(_blueprint.LayerNames);
            names.Remove(layer);
            _blueprint = _blueprint.With(null, null, null, null, null, null, false, null, null, null, names);
        }
        // Deleted parts leave the selection, and stages left empty by them are dropped.
        _selectedInstanceIds.ExceptWith(instanceIds);
        SyncPrimarySelection();
        DropStagesEmptiedBy(instanceIds);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Collapses every layer still showing onto one, leaving hidden layers as
    /// they are (IQ-0250 slice 6). The names of the layers merged away are dropped.</summary>
    public bool MergeVisibleLayers()
    {
        // The merge target keeps its number and name.
        List<BuilderLayerEntry> layers = BuilderLayerVisibility.InUse(_blueprint);
        // With no merge target there is nothing to merge onto.
        if (_layerVisibility.MergeTarget(layers) is not { } target) return false;

        // Counted before the parts move, for the toast.
        int merged = _layerVisibility.VisibleCount(layers);
        var names = new Dictionary<int, string>();
        // Only the target's name and the names of hidden layers survive. Visible layers merged
        // away lose theirs.
        foreach (var (layer, old) in _blueprint.LayerNames)
            if (layer == target || _layerVisibility.IsHidden(layer)) names[layer] = old;

        bool changed = UpdateParts(null, part =>
        {
            // Hidden parts and parts already on the target keep their layer.
            if (_layerVisibility.IsHidden(part) || part.Layer == target) return null;
            return new GridPart(part) { Layer = target };
        }, false, names);
        if (!changed) return false;
        if (_partSettingsPopup != null) RebuildPartSettingsPopup();

        ShowBuilderToast(Loc.P(merged, "{0} layer merged into {1}", "{0} layers merged into {1}",
            LayerLabel(target)));
        return true;
    }

    /// <summary>Asks before taking a layer's parts away, naming how many are going
    /// (IQ-0250).</summary>
    private void ConfirmDeleteLayer(int layer)
    {
        int count = 0;
        foreach (GridPart part in _blueprint.Parts) if (part.Layer == layer) count++;
        // An empty layer gets no confirm.
        if (count == 0) return;
        UiModal.Confirm(_host, Loc.T("DELETE LAYER"),
            Loc.P(count, "Delete {1} and its {0} part? Undo brings it back.",
                "Delete {1} and its {0} parts? Undo brings them back.", LayerLabel(layer)),
            Loc.T("DELETE"), () => DeleteLayer(layer), true);
    }

    /// <summary>One place a change of visibility lands, because a part can go under the
    /// cursor without its mouse ever moving (IQ-0250).</summary>
    private void OnLayerVisibilityChanged()
    {
        DropHiddenFromSelection();
        _canvas.QueueRedraw();
        RefreshSelectionUi();
        SyncLayersUi();
    }

    /// <summary>Takes hidden parts and decals out of the selection, so a move, rotate
    /// or delete never reaches something that was never shown (IQ-0250).</summary>
    private void DropHiddenFromSelection()
    {
        // With nothing hidden, no selected item can be hidden, so the filtering is skipped.
        if (!_layerVisibility.AnyHidden) return;

        HashSet<string>? hidden = null;
        foreach (string instanceId in _selectedInstanceIds)
        {
            GridPart? part = FindByInstanceId(instanceId);
            if (part != null && _layerVisibility.IsHidden(part))
                (hidden ??= new HashSet<string>()).Add(instanceId);
        }
        if (hidden != null)
        {
            // A hidden part takes the rest of its compound out of the selection with it.
            CompoundParts.ExpandSelection(_blueprint, hidden);
            _selectedInstanceIds.ExceptWith(hidden);
            SyncPrimarySelection();
        }

        // No decal was removed, so the decal primary and its distort handles stay as they are.
        if (_selectedDecalInstanceIds.RemoveWhere(
            id => FindDecalByInstanceId(id) is { } decal && IsDecalHidden(decal)) == 0) return;

        // The distort handles belong to one decal, so a primary that survived the
        // filter keeps them. One that did not is dropped with its handles, and the
        // first remaining decal becomes the primary.
        if (_selectedDecalInstanceId != null && _selectedDecalInstanceIds.Contains(_selectedDecalInstanceId))
            return;
        _decalDistortMode = false;
        _selectedDecalInstanceId = null;
        // The new primary is whichever id the set yields first. It stays null when no decal is
        // left selected.
        foreach (string id in _selectedDecalInstanceIds)
        {
            _selectedDecalInstanceId = id;
            break;
        }
    }

    /// <summary>Drops remembered values for layers the blueprint no longer carries and
    /// reveals the layers of the selection.</summary>
    private void SyncLayerVisibility()
    {
        if (_layerVisibility.AnyHidden)
        {
            bool pruned = _layerVisibility.Prune(BuilderLayerVisibility.InUse(_blueprint));
            if (RevealLayersOfSelection() | pruned)
                _canvas.QueueRedraw();
        }

        SyncLayersUi();
    }

    /// <summary>Reveals the layers of the selection (IQ-0250).</summary>
    private void SyncSelectionLayerVisibility()
    {
        if (RevealLayersOfSelection()) _canvas.QueueRedraw();

        SyncLayersUi();
    }

    /// <summary>Shows the layer of every selected part that was hidden. True when the
    /// view changed, so the caller knows to redraw.</summary>
    private bool RevealLayersOfSelection()
    {
        // Nothing is hidden, or nothing is selected, so there is no layer to reveal and no redraw
        // is needed.
        if (!_layerVisibility.AnyHidden || _selectedInstanceIds.Count == 0) return false;

        var selected = new List<GridPart>(_selectedInstanceIds.Count);
        foreach (string instanceId in _selectedInstanceIds)
            if (FindByInstanceId(instanceId) is { } part) selected.Add(part);

        return RevealLayersOf(selected);
    }
}
