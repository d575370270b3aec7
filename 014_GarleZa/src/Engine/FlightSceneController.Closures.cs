/*
 * Helper closure classes and data records that FlightSceneController passes as callbacks to HUD
 * widgets, EVA build workspaces, training guidance, hinge menus and the SAS calibration dialog.
 * Each closure keeps a reference to the controller plus the values captured when the callback was
 * made, and reads or writes the controller's private fields when it is called. Several compare a
 * captured modal or workspace with the controller's current one before acting, so a callback left
 * over from a closed dialog does nothing. Hinge, joint and crossfeed changes are written into the
 * sim's Input fields. The two structs carry a scheduled blast sound and the parameters for a
 * shatter effect.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.UI.Hud;
using Godot;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    private sealed partial class HudWiring
    {
        /// <summary>
        /// Map visibility is read through several methods with identical bodies, one per HUD
        /// consumer (velocity, burn, approach, zoom), and each reads the map view live on every
        /// call.
        /// </summary>
        internal bool IsMapVisible()
        {
            return controller._mapView.Visible;
        }

        internal string StartBodyId()
        {
            return controller._startBodyId;
        }

        internal bool IsMapVisibleForVelocity()
        {
            return controller._mapView.Visible;
        }

        /// <summary>
        /// True when the surface-velocity mode is active now, or otherwise whenever an EVA
        /// workspace is open.
        /// </summary>
        internal bool SurfaceVelocityActive()
        {
            if (!surfaceVelocity.IsActiveNow)
            {
                return controller._evaWorkspace != null;
            }
            return true;
        }

        internal bool IsMapVisibleForBurn()
        {
            return controller._mapView.Visible;
        }

        internal string BurnLabel()
        {
            return controller._manualNavigation.BurnLabel;
        }

        internal bool IsMapVisibleForApproach()
        {
            return controller._mapView.Visible;
        }

        internal string ApproachLabel()
        {
            return controller._manualNavigation.ApproachLabel;
        }

        internal Color ApproachColor()
        {
            return controller._manualNavigation.ApproachColor;
        }

        internal bool IsMapVisibleForZoom()
        {
            return controller._mapView.Visible;
        }

        /// <summary>
        /// Looks up the rails sprite by the active vessel's id and returns null when there is no
        /// active vessel or no sprite stored for it.
        /// </summary>
        internal Node2D ActiveRailsSprite()
        {
            string id = controller._activeVessel?.Id;
            if (id == null || !controller._railsSprites.TryGetValue(id, out var value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Allowed only outside a builder test flight, and then either when the training lesson
        /// offers a new rocket or when the mission context is not isolated. With no training
        /// session, the lesson check counts as false.
        /// </summary>
        internal bool CanOfferNewRocket()
        {
            return controller._builderTestFlight == null && ((controller._trainingSession?.Lesson.OffersNewRocket ?? false) || !isolatedMissionContext);
        }

        internal bool MayRebuildOrRelaunch(Vessel craft)
        {
            return controller._session.MayRebuildOrRelaunch(craft);
        }

        internal bool CanReturnToBuilder()
        {
            return controller._builderTestFlight == null && !isolatedMissionContext;
        }

        internal bool CanRevertToLaunch()
        {
            // Reverting needs a local, non-networked session with a career program and a stored
            // launch snapshot. CanRevertToBuilder applies the same checks to the pre-launch save
            // instead.
            if (!controller._session.IsNetworked && controller._world.Progression.Program != null)
            {
                return controller._launchSnapshot != null;
            }
            return false;
        }

        internal bool CanRevertToBuilder()
        {
            if (!controller._session.IsNetworked && controller._world.Progression.Program != null)
            {
                return controller._beforeLaunchSave != null;
            }
            return false;
        }

        internal void RevertToLaunch()
        {
            // The pause overlay is cleared first, then the revert to the launch snapshot runs.
            controller._pauseOverlay.Controller.SetPaused(paused: false);
            controller.RevertToLaunch();
        }

        internal void RevertProgramToBuilder()
        {
            controller.RevertProgramToBuilder();
        }

        internal string SaveName()
        {
            return controller._saveName;
        }

        internal void ReturnToHub()
        {
            controller.ReturnToCareerHub();
        }

        internal string LaunchSiteBodyId()
        {
            return controller.CurrentLaunchSite().BodyId;
        }

        internal void RewindBy(double seconds)
        {
            // The game is unpaused only when Rewind reports success, so a failed rewind leaves the
            // pause overlay in place.
            if (controller.Rewind(seconds))
            {
                controller._pauseOverlay.Controller.SetPaused(paused: false);
            }
        }

        internal void ReturnToHubFromPause()
        {
            controller.ReturnToCareerHub();
        }

        /// <summary>
        /// The visibility flag is ignored, and UI visibility is recomputed from the controller's
        /// own state.
        /// </summary>
        internal void OnHudVisibilityChanged(bool _)
        {
            controller.RefreshGameUiVisibility();
        }

        /// <summary>
        /// Returns null without a session. With no save name, "lag_snapshot" is used, and the save
        /// carries the map state.
        /// </summary>
        internal Savegame BuildLagSnapshot()
        {
            return controller._session?.BuildSave(controller._saveName ?? "lag_snapshot", withMapState: true);
        }

        internal void ShowToast(string text)
        {
            controller._toaster?.Show(text, AppTheme.TextOnArtwork);
        }

        internal void ApplyStarTeleport()
        {
            controller.ApplyBuilderStarTeleport(starTeleport);
        }
    }

    /// <summary>
    /// Callbacks for the embedded EVA build workspace, which capture the suit vessel the workspace
    /// was opened for.
    /// </summary>
    private sealed class EvaWorkspaceClosure
    {
        public FlightSceneController controller;

        public Vessel suit;

        /// <summary>
        /// The carried and nearby lists come from the same controller bag query and differ only by
        /// the pendingOnly flag.
        /// </summary>
        internal IReadOnlyList<InventoryItem> CarriedItems()
        {
            return controller.EvaWorkspaceBag(pendingOnly: false);
        }

        internal IReadOnlyList<InventoryItem> NearbyItems()
        {
            return controller.EvaWorkspaceBag(pendingOnly: true);
        }

        internal IReadOnlySet<string> BuiltPartIds()
        {
            return controller._evaWorldWorkspace.BuiltPartIds;
        }

        internal bool HasActiveFrame()
        {
            return controller._evaWorkspace?.Controller.ActiveFrameId != null;
        }

        /// <summary>
        /// Quotes the draft for the captured suit and returns display text only when the quote
        /// carries a refusal. Null means the draft may be confirmed.
        /// </summary>
        internal string QuoteRefusal(GridBlueprint draft)
        {
            EvaDraftConstruction.DraftQuote draftQuote = controller.EvaWorkspaceQuote(draft, suit);
            if (draftQuote.Refusal != EvaBuildRefusal.None)
            {
                return controller.EvaRefusalText(draftQuote);
            }
            return null;
        }

        /// <summary>
        /// This path confirms with discardConfirmed false. EvaDiscardClosure.Discard is the caller
        /// that passes true.
        /// </summary>
        internal void ConfirmDraft(GridBlueprint draft)
        {
            controller.ConfirmEvaUnifiedDraft(draft, discardConfirmed: false);
        }

        internal object PoseSnapshot()
        {
            return controller._evaWorldWorkspace.PoseSnapshot();
        }

        internal GridBlueprint Realign(GridBlueprint snapshot, object poses)
        {
            // PoseSnapshot hands the poses back as object. If they are not a FramePose dictionary,
            // the cast yields null, and that null is passed on to Realign.
            return controller._evaWorldWorkspace.Realign(snapshot, poses as IReadOnlyDictionary<string, FramePose>);
        }
    }

    /// <summary>
    /// Queues a batch of EVA build commands for the hand, first letting OfferSyncFirst take
    /// QueueCommands as its follow-up.
    /// </summary>
    private sealed class EvaHandQueueClosure
    {
        public FlightSceneController controller;

        public IReadOnlyList<EvaBuildCommand> commands;

        public string what;

        internal void OfferOrQueue()
        {
            // A false return means OfferSyncFirst did not take the follow-up, so the commands are
            // queued at once. On true, queuing is left to that callback.
            if (!controller.OfferSyncFirst(what, QueueCommands))
            {
                QueueCommands();
            }
        }

        internal void QueueCommands()
        {
            // Clearing first makes each call replace any earlier queued batch instead of adding to
            // it.
            controller._evaHandQueue.Clear();
            foreach (EvaBuildCommand command in commands)
            {
                controller._evaHandQueue.Enqueue(command);
            }
        }
    }

    private sealed class WorldToScreenClosure
    {
        public FlightSceneController controller;

        public Transform2D view;

        /// <summary>
        /// Subtracts the controller's world origin in double precision before narrowing to float,
        /// then applies the view transform. For example, with origin (1e9, 0) the point (1e9+3, 4)
        /// becomes local (3, 4). A float on its own cannot tell 1e9+3 apart from 1e9.
        /// </summary>
        internal Vector2 ToScreen(Vec2D world)
        {
            Vec2D vec2D = world - controller._worldOrigin;
            return view * new Vector2((float)vec2D.X, (float)vec2D.Y);
        }
    }

    /// <summary>
    /// Maps an index in the captured list to that item's id. An index outside the list throws.
    /// </summary>
    private sealed class AvailableItemsClosure
    {
        public IReadOnlyList<InventoryItem> available;

        internal string ItemIdAt(int index)
        {
            return available[index].Id;
        }
    }

    private sealed class ItemIdMatch
    {
        public string itemId;

        /// <summary>
        /// Matches items by exact, case-sensitive id equality.
        /// </summary>
        internal bool Matches(InventoryItem item)
        {
            return item.Id == itemId;
        }
    }

    /// <summary>
    /// Commits an EVA draft and handles the outcome, either through a networked client that replies
    /// later or through a local host or the world directly, which return at once.
    /// </summary>
    private sealed class EvaDraftConfirmClosure
    {
        public FlightSceneController controller;

        public BuilderScene confirming;

        public Vessel suit;

        internal void OnDraftResult(string error)
        {
            controller._evaDraftWaiting = false;
            controller._evaDraftError = error;
            // The workspace may have been closed or replaced while the request was pending. In
            // that case the result only clears EVA state, and only when it succeeded and no
            // workspace is open.
            if (confirming == null || controller._evaWorkspace != confirming || !Godot.GodotObject.IsInstanceValid(confirming))
            {
                if (error == null && controller._evaWorkspace == null)
                {
                    controller.ResetEvaWorkspaceState();
                }
                return;
            }
            // Re-enables the workspace that Confirm froze while it waited.
            confirming.ProcessMode = Node.ProcessModeEnum.Inherit;
            if (error != null)
            {
                // On error the workspace stays open and shows the message, and the draft is kept.
                confirming.Controller.ShowEmbeddedBuildError(error);
                return;
            }
            controller.CloseEvaWorkspace();
            controller.ResetEvaWorkspaceState();
        }

        internal void Confirm()
        {
            // The request is ignored in four cases: a batch is already pending, the captured
            // workspace is no longer the current valid one, or the world's vessel with the suit's
            // id is no longer this same suit object.
            if (controller._evaDraftWaiting || confirming == null || controller._evaWorkspace != confirming || !Godot.GodotObject.IsInstanceValid(confirming) || controller._world.ById(suit.Id) != suit)
            {
                return;
            }
            GridBlueprint draft = confirming.CaptureEmbeddedDraft();
            controller._evaDraft = draft;
            IReadOnlyList<EvaDraftConstruction.BatchOperation> operations = controller.EvaWorkspaceOperations(draft, suit);
            // The waiting flag and the disabled process mode block a second confirm and freeze the
            // workspace until OnDraftResult clears them.
            controller._evaDraftWaiting = true;
            confirming.ProcessMode = Node.ProcessModeEnum.Disabled;
            SessionClient client = controller._session.Client;
            if (client != null)
            {
                // On the client path the method returns here, and OnDraftResult runs when the
                // reply arrives.
                client.RequestEvaDraftBatch(suit.Id, operations, OnDraftResult);
                return;
            }
            EvaDraftConstruction.BatchResult batchResult;
            try
            {
                SessionHost host = controller._session.Host;
                // With a session host, the batch is committed through the host. With neither a
                // client nor a host, it is committed straight into the local world.
                batchResult = ((host != null) ? host.CommitLocalEvaDraftBatch(suit.Id, operations) : EvaDraftConstruction.CommitBatch(controller._world, suit, operations));
            }
            catch (Exception ex)
            {
                // The exception is logged and then reported as a generic localized failure, which
                // still clears the waiting flag through OnDraftResult.
                GD.PushError("EVA build failed: " + ex);
                OnDraftResult(Loc.T("The design could not be built."));
                return;
            }
            // A refusal of None maps to a null error, which means success.
            OnDraftResult((batchResult.Refusal == EvaBuildRefusal.None) ? null : EvaBuildRefusals.Text(batchResult.Refusal));
        }
    }

    /// <summary>
    /// Handlers for the discard confirmation modal. Each first checks that the captured modal is
    /// still the controller's current one, so a stale modal cannot act.
    /// </summary>
    private sealed class EvaDiscardClosure
    {
        public UiModal modal;

        public BuilderScene workspace;

        public EvaDraftConfirmClosure confirm;

        internal void Discard()
        {
            if (confirm.controller._evaConfirmDiscardModal == modal && confirm.controller._evaWorkspace == workspace)
            {
                confirm.controller._evaConfirmDiscardModal = null;
                confirm.controller._evaConfirmDiscardAction = null;
                if (confirm.controller._evaWorkspace != null)
                {
                    // Captures the workspace's current draft at this moment and confirms it with
                    // discardConfirmed true.
                    confirm.controller.ConfirmEvaUnifiedDraft(confirm.controller._evaWorkspace.CaptureEmbeddedDraft(), discardConfirmed: true);
                }
            }
        }

        internal void Cancel()
        {
            if (confirm.controller._evaConfirmDiscardModal == modal)
            {
                confirm.controller._evaConfirmDiscardModal = null;
                confirm.controller._evaConfirmDiscardAction = null;
            }
        }
    }

    /// <summary>
    /// Callbacks for the training guidance overlay, which capture the mission and whether its card
    /// is hidden.
    /// </summary>
    private sealed class TrainingGuidanceClosure
    {
        public FlightSceneController controller;

        public MissionDef mission;

        public bool cardHidden;

        internal void RecordAction(string action)
        {
            GuidanceActions.Record(controller._guidanceActions, action);
        }

        internal string CoastLabel()
        {
            return controller._trainingCoast.Label(controller._world, controller._sim.Input);
        }

        internal void StartCoast()
        {
            controller._trainingCoast.TryStart(controller._world, controller._sim.Input, controller._sim.TimeWarp);
        }

        internal float? GuidanceTopPx()
        {
            // On desktop the guidance sits below the top strip plus the tap-slop spacing, and has
            // no fixed top when there is no strip. On mobile it sits below the mobile HUD bounds,
            // or the instrument block as a fallback, plus 8 scaled pixels.
            if (!AppTheme.IsMobile)
            {
                if (controller._topStrip != null)
                {
                    return controller.TopStripBottomPx() + AppTheme.S(TouchTapSlopPx);
                }
                return null;
            }
            return (controller.MobileHudBounds?.Invoke().End.Y ?? controller.InstrumentBlockBottom()) + AppTheme.S(8f);
        }

        internal bool OverlapsTouchUi(Rect2 rect)
        {
            // Reports an overlap with the touch SAS menu while it is visible; otherwise it checks
            // the touch deck sheet, and no sheet means no overlap. Touching only at the borders
            // does not count.
            SasModeMenu touchSasMenu = controller._touchSasMenu;
            if (touchSasMenu == null || !touchSasMenu.Visible || !rect.Intersects(touchSasMenu.GetGlobalRect(), includeBorders: false))
            {
                Rect2 value;
                Rect2? rect2 = controller._touchDeck?.Controller.SheetRect;
                if (rect2.HasValue)
                {
                    value = rect2.GetValueOrDefault();
                    return rect.Intersects(value, includeBorders: false);
                }
                return false;
            }
            return true;
        }

        internal GuidanceStepDef WaitingStep()
        {
            // When no controllable vessel is active and the mission is not completed, a lost-craft
            // procedure is returned. Isolated missions that do not start with a guided build get
            // the plain one, and all other missions get the built-craft one.
            if (!controller._world.HasActiveVessel || !VesselKindPolicy.IsControllable(controller._world.ActiveVessel))
            {
                if (!controller._world.MissionStates.TryGetValue(mission.Id, out var value) || !value.IsCompleted)
                {
                    if (mission.StartKind != MissionStartKind.GuidedBuild && mission.WorldMode == MissionWorldMode.Isolated)
                    {
                        return FlightSceneController.LostCraftProcedure;
                    }
                    return FlightSceneController.LostBuiltCraftProcedure;
                }
            }
            return TrainingDescentGuidance.WaitingStep(controller._world, mission);
        }

        internal float GuidanceLeftPx()
        {
            if (!AppTheme.IsMobile)
            {
                return UiSafeArea.InsetsPx().Item1;
            }
            // On mobile the left edge follows the mobile HUD bounds, or the left safe inset plus
            // tap slop as a fallback, and is then moved left by the active-craft tap guard.
            return (controller.MobileHudBounds?.Invoke().Position.X ?? (UiSafeArea.InsetsPx().Item1 + AppTheme.S(TouchTapSlopPx))) - AppTheme.S(ActiveCraftTapGuardPx);
        }

        internal float GuidanceRightInsetPx()
        {
            // With split columns the rail's instrument inset is used. Otherwise the right safe
            // inset gets 2 scaled pixels added when there is a top strip, or 62 when there is
            // none.
            if (FlightHudRail.SplitColumns)
            {
                return FlightHudRail.InstrumentRightInsetPx();
            }
            if (controller._topStrip != null)
            {
                return AppTheme.S(2f) + UiSafeArea.InsetsPx().Item3;
            }
            return AppTheme.S(62f) + UiSafeArea.InsetsPx().Item3;
        }

        internal GuidanceStepDef CurrentObjective()
        {
            MissionState value;
            MissionState state = controller._world.MissionStates.TryGetValue(mission.Id, out value) ? value : null;
            return ScenarioMissionControl.CurrentObjective(mission, state, controller._world.SolarSystem.LengthScale);
        }

        internal bool WantsMapView(GuidanceStepDef step)
        {
            // Only map-marker steps ask for the map, and only while it is hidden.
            if (step.FocusKind == GuidanceFocusKind.MapMarker)
            {
                return !controller._mapView.Visible;
            }
            return false;
        }

        internal Rect2? HeadingCompassRect()
        {
            AttitudeDial headingCompass = controller._headingCompass;
            if (headingCompass == null || !headingCompass.Visible)
            {
                return null;
            }
            return headingCompass.GetGlobalRect();
        }

        internal void MarkStepSeen(GuidanceStepDef step)
        {
            // Records the step id in progression and autosaves immediately.
            controller._world.Progression.SeenGuidanceStepIds.Add(step.Id);
            controller.Autosave();
        }

        internal void OnStepChanged(GuidanceStepDef step)
        {
            // A step is skipped while the card is hidden unless it is pinned. A step that is shown
            // opens the procedure instrument when the overlay is window-hosted and that instrument
            // is not yet visible. The layout is refreshed in every case.
            if (step != null && (!cardHidden || step.Pinned))
            {
                GuidanceOverlay guidanceOverlay = controller._guidanceOverlay;
                if (guidanceOverlay != null && guidanceOverlay.WindowHosting)
                {
                    HudWindowManagerController hudController = controller._flightDeck?.Controller;
                    if (hudController != null && !hudController.Layout.IsVisible(hudController.Context, "procedure"))
                    {
                        hudController.ShowInstrument("procedure");
                    }
                }
            }
            controller._guidanceOverlay?.RefreshLayout();
        }
    }

    /// <summary>
    /// Callbacks for a hinge part's action menu. They capture the part instance id, the travel cap,
    /// the part definition, the vessel, the menu and the range overlay.
    /// </summary>
    private sealed class HingeMenuClosure
    {
        public FlightSceneController controller;

        public string id;

        public double cap;

        public PartDef def;

        public Vessel vessel;

        public GridPart hinge;

        public HingeRangeOverlay overlay;

        public HudActionMenu menu;

        internal void SetHinge(HingeSetting setting, double radians)
        {
            // The change goes into sim input for the sim to apply, with the value clamped against
            // the captured cap.
            controller._sim.Input.HingeSettingPartInstanceId = id;
            controller._sim.Input.HingeSettingKind = setting;
            controller._sim.Input.HingeSettingValue = HingeTravel.ClampSetting(setting, radians, cap);
        }

        internal void AddHingeSlider(string label, HingeSetting setting, double min, double max, double step, Func<double, string> format)
        {
            HingeSliderClosure slider = new HingeSliderClosure();
            slider.owner = this;
            slider.setting = setting;
            slider.format = format;
            // Reads the current setting from the vessel blueprint's part with this id, falling
            // back to the captured part, and converts it from radians to degrees.
            double num = HingeTravel.Get(def, vessel.Blueprint?.ByInstanceId(id) ?? hinge, slider.setting) * 57.29577951308232;
            // The slider range is widened to include the current value. For example, a current
            // value of 95 degrees with a max of 90 gives a range that ends at 95.
            DeckSliderRow deckSliderRow = DeckSliderRow.Create(label, num, Math.Min(min, num), Math.Max(max, num), slider.Preview, step, slider.Format);
            deckSliderRow.Committed = slider.Commit;
            menu.AddWidget(deckSliderRow);
        }

        internal void SetJointUnlocked(bool on)
        {
            // Sim input can only toggle, so a toggle is requested only when the wanted state
            // differs from the current unlocked set.
            if (on != vessel.State.UnlockedJointIds.Contains(id))
            {
                controller._sim.Input.ToggleJointInstanceId = id;
            }
        }

        internal void SetCrossfeed(bool open)
        {
            controller._sim.Input.CrossfeedPartInstanceId = id;
            controller._sim.Input.CrossfeedOpen = open;
        }

        internal bool IsMenuOpen()
        {
            // A freed menu counts as closed. Otherwise the menu is open only while it is still the
            // controller's flight action menu.
            if (GodotObject.IsInstanceValid(menu))
            {
                return controller._flightActionMenu == menu;
            }
            return false;
        }
    }

    /// <summary>
    /// Adapts a degree-based slider to radian values. Preview, format and commit each divide by
    /// degrees per radian, so 90 degrees becomes about 1.5708.
    /// </summary>
    private sealed class HingeSliderClosure
    {
        public HingeSetting setting;

        public Func<double, string> format;

        public HingeMenuClosure owner;

        internal void Preview(double deg)
        {
            owner.overlay?.Preview(setting, deg / 57.29577951308232);
        }

        internal string Format(double deg)
        {
            return format(deg / 57.29577951308232);
        }

        internal void Commit(double deg)
        {
            owner.SetHinge(setting, deg / 57.29577951308232);
        }
    }

    private sealed class SasCalibrationClosure
    {
        public FlightSceneController controller;

        public UiModal modal;

        internal SasCalibrationPanel.Context PanelContext()
        {
            int? hingeIndex = null;
            // Shows the unsaved draft when there is one, and otherwise the pending calibration.
            double valueOrDefault = controller._sasCalibrationDraft ?? controller.PendingSasCalibration();
            return new SasCalibrationPanel.Context(hingeIndex, valueOrDefault, StageOverrides: false, InFlight: true, 0.0);
        }

        internal void OnCalibrationChanged(double? calibration)
        {
            // A cleared calibration is treated as 0 before it is normalized. The result is stored
            // both as the draft on display and as the value to submit.
            double num = SasCalibrationAngle.Normalize(calibration ?? 0.0);
            controller._sasCalibrationDraft = num;
            controller._sasCalibrationSubmit = num;
        }

        internal void OnDialogClosed()
        {
            // Only the dialog still recorded on the controller resets state, so a late close from
            // a replaced dialog is ignored.
            if (controller._sasCalibrationDialog == modal)
            {
                controller._sasCalibrationDialog = null;
                controller._sasCalibrationView = false;
                controller._sasCalibrationDraft = null;
                controller.RefreshGameUiVisibility();
                int index;
                int? sasCalibrationResumeWarpIndex = controller._sasCalibrationResumeWarpIndex;
                if (sasCalibrationResumeWarpIndex.HasValue)
                {
                    index = sasCalibrationResumeWarpIndex.GetValueOrDefault();
                    // The saved warp index is restored only if the commanded index is still -4,
                    // and any other commanded index is left alone. The saved index is cleared
                    // either way.
                    if (controller._sim.TimeWarp.CommandedIndex == -4)
                    {
                        controller._sim.TimeWarp.SetCommandedIndex(index);
                    }
                }
                controller._sasCalibrationResumeWarpIndex = null;
            }
        }
    }

    /// <summary>
    /// Data for a scheduled blast sound: the detonation sim time, the sim time at which to play it,
    /// and the atmosphere, loudness and distance settings.
    /// </summary>
    private struct PendingBlastSound
    {
        public double DetonationSimTime;

        public double AtSimTime;

        public bool Atmospheric;

        public double Loudness;

        public bool Distant;
    }

    /// <summary>
    /// Impact parameters gathered for one shatter effect. The surface normal and the sound are
    /// optional.
    /// </summary>
    private struct ShatterFxSpec
    {
        public Vec2D Position;

        public double ImpactSpeed;

        public Vec2D ImpactVelocity;

        public double SpanMetres;

        public Vec2D? SurfaceNormal;

        public Vec2D UpDirection;

        public CelestialBody Primary;

        public List<Vessel> FollowVessels;

        public VesselExplosionSoundKind? Sound;

        public bool SoundWasActive;

        public double ExplodingFuelMassKg;
    }
}
