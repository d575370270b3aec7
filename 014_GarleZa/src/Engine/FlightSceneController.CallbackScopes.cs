/*
 * Supplies the small callback targets the flight scene wires into UI events, widgets and the
 * simulator. One-line accessors on the controller expose SAS, protection and control-lock state.
 * Nested scope classes capture per-use state, such as a flag, a cabin's crew, a winch panel, a
 * selected craft or HUD widgets, so their methods can be bound as delegates, and each keeps a
 * controller reference. Many of these scopes queue requests into `_sim.Input` fields, which the
 * simulator reads later, instead of acting at once. HudWiring feeds controller fields to HUD
 * widgets and routes button presses to controller actions, most of them playing a UI click first.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.UI;
using GarleZa.UI.Hud;
using GarleZa.Net;
using static GarleZa.Loc;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    private bool IsSpectatingCraft() => _spectatingCraft;

    private bool IsActiveVesselProtected() => _session.IsProtected(_activeVessel);

    private void DisableActiveVesselProtection() => _session.DisableProtection(_activeVessel);

    private bool IsActiveProbe() => _activeVessel is { } active && VesselKindPolicy.IsProbe(active);

    private void ToggleSas() => _sim.Input.SasToggle = true;

    private Vec2D? SasManeuverDirection() => _sasAim.ManeuverDirection(_sim.State);

    private void RequestSasAngleOffset(double angle) => _sim.Input.SasAngleOffsetRequest = angle;

    /// <summary>
    /// A pending request that the simulator has not consumed yet wins over the vessel's stored
    /// offset, so the UI shows a value the moment it is set. For example, a pending 0.3 with a
    /// stored 0.0 returns 0.3.
    /// </summary>
    private double CurrentSasAngleOffset() => _sim.Input.SasAngleOffsetRequest ??
        _sim.State.ActiveVessel.State.SasAngleOffset;

    private void RequestSasAscentAltitude(double metres) => _sim.Input.SasAscentAltitudeRequest = metres;

    /// <summary>
    /// Same precedence as the angle offset: a queued altitude request shadows the vessel's stored
    /// ascent altitude until it is consumed.
    /// </summary>
    private double CurrentSasAscentAltitude() => _sim.Input.SasAscentAltitudeRequest ??
        _sim.State.ActiveVessel.State.SasAscentAltitudeMetres;

    /// <summary>
    /// A null ActiveAutomation counts as not locking, so only a locking automation or the controls'
    /// link lock blocks the player.
    /// </summary>
    private bool IsPlayerControlLocked() => (ActiveAutomation?.LocksPlayerControl ?? false)
        || _controls.Controller.LinkLocked;

    private void FocusIndexEntry(GalacticIndexEntry entry) => _mapView.Controller.FocusIndexEntry(entry);

    /// <summary>
    /// Checks the item's own Visible before IsVisibleInTree, so a node hidden on itself reports
    /// "hidden" rather than "hidden_by_parent". A null or freed item gives "none", and a visible
    /// item under a hidden parent gives "hidden_by_parent".
    /// </summary>
    internal static string VisibilityState(CanvasItem? item)
    {
        if (item != null && GodotObject.IsInstanceValid(item))
        {
            if (!item.Visible)
            {
                return "hidden";
            }
            if (!item.IsVisibleInTree())
            {
                return "hidden_by_parent";
            }
            return "shown";
        }
        return "none";
    }

    private readonly record struct StarFlightOrigin(string VesselId, string SystemId, double Zoom, double Rotation);

    /// <summary>
    /// Pairs a rails sprite with its own parking clock, created fresh for each entry so that no two
    /// sprites share timing state.
    /// </summary>
    private sealed class RailsSpriteEntry
    {
        public readonly RocketSprite Sprite;

        public readonly RailsSpriteParking.Clock Clock;

        /// <summary>
        /// Mutable parking flag, unlike the readonly sprite and clock.
        /// </summary>
        public bool Parked;

        public RailsSpriteEntry(RocketSprite sprite)
        {
            Sprite = sprite;
            Clock = new RailsSpriteParking.Clock();
        }
    }

    /// <summary>
    /// Static nullable delegate fields, which start out null, sit beside a single shared Instance.
    /// The instance methods read no instance state, so they work purely as delegate targets.
    /// </summary>
    [Serializable]
    private sealed class StaticCallbacks
    {
        public static readonly StaticCallbacks Instance = new StaticCallbacks();

        public static Func<StarNoiseField>? StarNoiseCache;

        public static Func<bool>? VolumetricPlumesCache;

        public static Func<bool>? PlanetScaleCache;

        public static Func<bool>? DistantMarkersCache;

        public static Action? SaveSettingsCache;

        public static Action<Task>? TaskCallbackCache;

        public static Action? RefreshCache;

        public static Action? CloseCache;

        public static Action<string>? FirstTextHandlerCache;

        public static Action<string>? SecondTextHandlerCache;

        public static Action<string>? ThirdTextHandlerCache;

        public static Func<double, string>? NumberFormatCache;

        public static Func<PartDef, bool>? RegularPartCache;

        public static Func<GridPart, string>? FirstPartLabelCache;

        public static Func<GridPart, string>? SecondPartLabelCache;

        public static Func<EvaWorldWorkspace.TargetDraft, IEnumerable<GridPart>>? AddedPartsCache;

        public static Func<int, bool>? ValidIndexCache;

        public static Func<int, string>? FirstIndexLabelCache;

        public static Func<IReadOnlyList<CustomInstrumentDef>>? CustomInstrumentsCache;

        public static Action? ResetCache;

        public static Func<GuidanceStepDef, bool>? HudFocusCache;

        public static Func<int, string>? SecondIndexLabelCache;

        public static Func<string>? TextProviderCache;

        public static Action? FinalActionCache;

        public static Func<bool>? FinalFlagCache;

        internal StarNoiseField DefaultStarNoise() => StarNoiseField.Default;

        /// <summary>
        /// The DisableVolumetricPlumes probe overrides everything. Otherwise the experimental
        /// setting or the force probe turns plumes on, and a missing Bootstrap instance counts as
        /// the setting being off.
        /// </summary>
        internal bool VolumetricPlumesEnabled()
        {
            if (!PerfProbe.DisableVolumetricPlumes)
            {
                return Bootstrap.Instance?.Settings.ExperimentalVolumetricPlumes == true
                    || PerfProbe.ForceVolumetricPlumes;
            }
            return false;
        }

        /// <summary>
        /// Only a strictly positive override counts, so zero or negative values leave planet scale
        /// untouched.
        /// </summary>
        internal bool PlanetScaleOverridden() => PerfProbe.PlanetScaleOverride > 0.0;

        /// <summary>
        /// Falls back to showing the markers when no Bootstrap instance exists.
        /// </summary>
        internal bool ShowDistantVesselMarkers() => Bootstrap.Instance?.Settings.ShowDistantVesselMarkers ?? true;

        internal void SaveSettings() => Bootstrap.Instance?.SaveSettings();

        /// <summary>
        /// Excludes the "astronaut" part id and any id that CrewSpecies recognises as a species.
        /// </summary>
        internal bool IsRegularPart(PartDef def) => def.Id != "astronaut" && !CrewSpecies.IsSpecies(def.Id);

        /// <summary>
        /// Yields draft parts whose instance id has no match in the original, meaning parts added
        /// during the edit. The Where is lazy, so each enumeration repeats the ByInstanceId
        /// lookups.
        /// </summary>
        internal IEnumerable<GridPart> AddedParts(EvaWorldWorkspace.TargetDraft edit)
            => edit.Draft.Parts.Where(part => edit.Original.ByInstanceId(part.InstanceId) == null);

        /// <summary>
        /// Rejects only negative indexes and applies no upper bound.
        /// </summary>
        internal bool IsValidIndex(int index) => index >= 0;

        /// <summary>
        /// True for exactly four focus kinds: HUD control, HUD readout, map marker and live
        /// training control.
        /// </summary>
        internal bool FocusesHud(GuidanceStepDef step)
            => step.FocusKind is GuidanceFocusKind.HudControl or GuidanceFocusKind.HudReadout or GuidanceFocusKind.MapMarker or GuidanceFocusKind.TrainingLiveControl;
    }

    private sealed class FlagRemovalScope
    {
        public FlightSceneController controller;

        public PlantedFlag flag;

        /// <summary>
        /// Queues the removal through simulator input, so the flag goes on a later simulation step.
        /// </summary>
        internal void RemoveFlag() => controller._sim.Input.RemoveFlagId = flag.Id;

        /// <summary>
        /// RemoveFlag is handed over as the follow-up action. When OfferPermanentEditSyncFirst
        /// returns false, the flag is removed right away; otherwise removal is left to that passed
        /// callback.
        /// </summary>
        internal void ConfirmRemoveFlag()
        {
            if (!controller.OfferPermanentEditSyncFirst(T("your flag is removed"), RemoveFlag)) {
                RemoveFlag();
            }
        }
    }

    private sealed class EvaRosterScope
    {
        /// <summary>
        /// When shared is false, every crew member counts as the player's own and mine is never
        /// called.
        /// </summary>
        public bool shared;

        public Func<string, bool> mine;

        public FlightSceneController controller;

        public bool powered;

        public bool suitInCatalog;

        public string cabinId;

        internal bool IsOwnCrew(string memberId) => !shared || mine(memberId);

        /// <summary>
        /// Conditions are checked in a fixed order: ownership, then the EVA unlock, then hatch
        /// power, then the suit mod. The first one that fails supplies the reason. For example, own
        /// crew with EVA unlocked but no power gives (false, "No power for the hatch") whatever the
        /// suit state.
        /// </summary>
        internal (bool Enabled, string? Reason) ExitState(string memberId)
            => !shared || mine(memberId)
                ? controller._sim.EvaExitAllowed
                    ? powered
                        ? suitInCatalog ? (true, (string?)null) : (false, T("No EVA suit mod"))
                        : (false, T("No power for the hatch"))
                    : (false, T("EVA unlocks after FIRST EVA"))
                : (false, T("Another player's crew"));

        /// <summary>
        /// Guards only ownership, not the other ExitState conditions, and then queues the cabin
        /// part and crew member into simulator input together.
        /// </summary>
        internal void SelectExit(string memberId)
        {
            if (shared && !mine(memberId)) {
                return;
            }
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller._sim.Input.EvaExitPartInstanceId = cabinId;
            controller._sim.Input.EvaExitCrewMemberId = memberId;
        }
    }

    private sealed class CraftSwitchScope
    {
        public FlightSceneController controller;

        public string selected;

        public SessionClient client;

        internal void SwitchToSelected()
        {
            // ById returns null for a craft outside the loaded world, and that case becomes a
            // toast asking the player to travel to its star system first.
            Vessel vessel = controller._world.ById(selected);
            if (vessel != null) {
                controller.SwitchToVesselFromMenu(vessel);
            }
            else {
                controller._toaster?.Show(T("Travel to that craft's star system before selecting it."), null);
            }
        }

        /// <summary>
        /// The goal is synced before the overlay refreshes, so the overlay reads the updated goal.
        /// </summary>
        internal void OnProgramStateChanged()
        {
            controller.SyncProgramGoal(1.0);
            controller._goalsOverlay.RefreshProgramState();
        }

        /// <summary>
        /// Delegate equality matches on target and method, so this removes only a handler added
        /// from this same scope instance.
        /// </summary>
        internal void Unsubscribe() => client.ProgramStateChanged -= new Action(OnProgramStateChanged);
    }

    private sealed class WinchPanelScope
    {
        public FlightSceneController controller;

        public DeckContextPanel menu;

        public string vesselId;

        public string partId;

        public Vessel owner;

        public DeckAnnunciator reelIn;

        public DeckAnnunciator payOut;

        public DeckAnnunciator hold;

        public bool connected;

        public GridContainer keys;

        /// <summary>
        /// The controller's panel reference is cleared only while it still points at this menu, so
        /// a newer panel opened in the meantime is kept. A sheet menu is freed through a 0.2 s
        /// timer that runs even while the tree is paused; other menus are queued for freeing at
        /// once.
        /// </summary>
        internal void OnClosed()
        {
            if ((object)controller._winchPanel == menu) {
                controller._winchPanel = null;
            }
            if (!GodotObject.IsInstanceValid(menu)) {
                return;
            }
            if (menu.Sheet)
            {
                ((Node)menu).GetTree().CreateTimer(0.2, true, false, false).Timeout += FreeMenu;
            }
            else {
                ((Node)menu).QueueFree();
            }
        }

        /// <summary>
        /// Validity is checked again because the menu may already have been freed during the timer
        /// delay.
        /// </summary>
        internal void FreeMenu()
        {
            if (GodotObject.IsInstanceValid(menu)) {
                ((Node)menu).QueueFree();
            }
        }

        internal RopePair FindRopePair() =>
            WinchResolver.FindPair(controller._world, vesselId, partId);

        internal double RatedPull() => WinchResolver.RatedPullNewtons(owner, partId);

        internal void ConfirmCut() => SendCommand(WinchCommand.Detach);

        /// <summary>
        /// Maps one status onto three lamps. Easing lights reel-in, and Seated or AtLimit light
        /// hold. A null status, or any status not listed, turns every lamp off.
        /// </summary>
        internal void ShowStatus(WinchStatus? status)
        {
            reelIn.State = status is WinchStatus.ReelingIn or WinchStatus.Easing
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
            payOut.State = status == WinchStatus.PayingOut
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
            hold.State = status is WinchStatus.Holding or WinchStatus.Seated or WinchStatus.AtLimit
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        }

        /// <summary>
        /// Each key gets its own WinchKeyPress bound to its command. The disabled state is taken
        /// from connected when the key is created, and the key is appended to the keys grid.
        /// </summary>
        internal DeckAnnunciator AddKey(string title, WinchCommand command)
        {
            WinchKeyPress press = new WinchKeyPress
            {
                panel = this,
                command = command
            };
            DeckAnnunciator key = new DeckAnnunciator
            {
                Text = title,
                InkWhenOff = true,
                Disabled = !connected,
                Touch = AppTheme.IsMobile,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            key.Pressed += press.OnPressed;
            keys.AddChild(key);
            return key;
        }

        /// <summary>
        /// Both values are queued for the simulator together. Detach also closes the panel straight
        /// after it is queued.
        /// </summary>
        internal void SendCommand(WinchCommand command)
        {
            controller._sim.Input.WinchPartInstanceId = partId;
            controller._sim.Input.WinchAction = command;
            if (command == WinchCommand.Detach) {
                menu.Close();
            }
        }
    }

    /// <summary>
    /// Binds one winch command to a key press so that all keys can share SendCommand.
    /// </summary>
    private sealed class WinchKeyPress
    {
        public WinchCommand command;

        public WinchPanelScope panel;

        internal void OnPressed()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            panel.SendCommand(command);
        }
    }

    private sealed partial class HudWiring
    {
        /// <summary>
        /// Every accessor below reads through this controller reference at call time, so widgets
        /// always see current controller state rather than a snapshot.
        /// </summary>
        public FlightSceneController controller;

        public Control hud;

        public DeckIconKey chatBtn;
        public AttitudeDial compass;
        public bool isolatedGuidedMission;
        public bool isolatedMissionContext;

        public SurfaceVelocityIndicator surfaceVelocity;
        public BuilderHandoff.StarTeleportRequest starTeleport;

        internal Vec2D WorldOrigin() => controller._worldOrigin;

        internal double EffectiveZoom() => controller._effectiveZoom;

        internal bool IsWorldLayerHidden() => controller.WorldLayerHidden;

        internal Vessel? ActiveVessel() => controller._activeVessel;

        /// <summary>
        /// Transform2D multiplication applies the right-hand scale first: a world point is divided
        /// by `_worldScale` and then mapped by the world root's global transform. With a scale of
        /// 4, the point (8, 0) becomes (2, 0) before the root transform.
        /// </summary>
        internal Transform2D WorldToCanvas() => controller._worldRoot.GlobalTransform
            * Transform2D.Identity.Scaled(Vector2.One / controller._worldScale);

        /// <summary>
        /// Returns null when no rails sprite is registered for the vessel id.
        /// </summary>
        internal RocketSprite? RailsSpriteFor(Vessel vessel)
            => controller._railsSprites.GetValueOrDefault(vessel.Id);

        internal AstronautVisual? AstronautVisualFor(Vessel vessel)
            => controller._astronautVisuals.GetValueOrDefault(vessel.Id);

        internal double SpriteZoom() => controller._effectiveZoom;

        internal double VisualZoom() => controller._effectiveZoom;

        internal bool IsWorldLayerHiddenForSprites() => controller.WorldLayerHidden;

        internal bool IsInterstellar() => controller._world.Galaxy.IsInterstellar(controller._activeVessel.Id);

        internal Vector2 CameraPosition() => controller._camera.Position;

        internal double BackdropZoom() => controller._effectiveZoom;

        internal bool IsWorldLayerHiddenForBackdrop() => controller.WorldLayerHidden;

        internal double EffectiveWarpRate() => controller._sim.TimeWarp.EffectiveRate;

        internal Simulator WarpSim() => controller._sim;

        internal bool IsAutomationLocking() => controller.ActiveAutomation?.LocksPlayerControl ?? false;

        internal TimeWarp WarpClock() => controller._sim.TimeWarp;

        /// <summary>
        /// Closes the card only if it is still a valid object, but clears the field in every case
        /// so a freed card is never kept.
        /// </summary>
        internal void CloseVesselTapCard()
        {
            if (GodotObject.IsInstanceValid(controller._vesselTapCard))
            {
                controller._vesselTapCard.Close();
            }
            controller._vesselTapCard = null;
        }

        internal double? LimitedWarpRate() => controller._session.LoadLimitedWarpRate;

        internal void StepWarp(int delta) => controller._session.StepWarp(delta);

        internal bool IsMapShown() => controller._mapView.Visible;

        /// <summary>
        /// The map controller is asked only while the map is visible and no interstellar switch is
        /// active; otherwise the craft never counts as lost.
        /// </summary>
        internal bool IsActiveCraftLostOnMap() => controller._mapView.Visible
            && !controller.InterstellarSwitchActive
            && controller._mapView.Controller.ActiveCraftLost();

        internal void LocateActiveCraft() => controller._mapView.Controller.FindActiveCraft();

        internal VesselMapIcon? TargetIcon() => controller._mapView.Controller.FindTargetIcon;

        internal GameSession CurrentSession() => controller._session;

        /// <summary>
        /// Order matters: the rails-warp warning comes first, then the stage index is queued, then
        /// "stage" is recorded as a guidance action.
        /// </summary>
        internal void ActivateStage(int index)
        {
            controller.WarnStagingAtRailsWarp();
            controller._sim.Input.ActivateStageIndex = index;
            controller._guidanceActions.Add("stage");
        }

        /// <summary>
        /// The rail's staging state is updated only when the pause host is a FlightHudRail;
        /// otherwise only the controller flag changes.
        /// </summary>
        internal void SetStagingDrawerOpen(bool open)
        {
            controller._controls.Controller.StagingDrawerOpen = open;
            (controller._pauseButtonHost as FlightHudRail)?.SetStagingOpen(open);
        }

        internal bool IsMapShownForNavigation() => controller._mapView.Visible;

        internal double NavigationZoom() => controller._effectiveZoom;

        /// <summary>
        /// The offset is added in scene coordinates to the active vessel's position before
        /// projecting to screen.
        /// </summary>
        internal Vector2 ScreenAtActiveOffset(Vec2D offset) => controller.SceneToScreen(
            controller.VesselScenePositionD(controller._world.ActiveVessel) + offset);

        internal bool IsManualFinalApproach() =>
            controller._manualNavigation.ShowsFor(controller._world) && controller._manualNavigation.Session.FinalApproach;

        /// <summary>
        /// Nothing is built unless the HUD is valid and in the tree, the pause host is a
        /// FlightHudRail, and both the mobile instrument column and the heading compass exist.
        /// </summary>
        internal void BuildMobileHud()
        {
            if (!GodotObject.IsInstanceValid(hud) || !hud.IsInsideTree()
                || controller._pauseButtonHost is not FlightHudRail pauseRail
                || controller._mobileInstrumentColumn == null || controller._headingCompass == null)
            {
                return;
            }
            MobileFlightHud mobile = new MobileFlightHud
            {
                Name = "MobileFlightHud",
            };
            mobile.Configure(controller, controller._telemetry, controller._mobileInstrumentColumn, controller._headingCompass,
                controller._warpHud, controller._pauseButton, pauseRail, controller._touchDeck.Controller,
                controller._fuelHud, controller._heatPlate);
            hud.AddChild(mobile);
        }

        internal void ShowToast(string text, UiColor? tint)
        {
            controller._toaster.Show(text, tint);
        }

        /// <summary>
        /// Hides the goals overlay before toggling pause, and reports a "pause" action so the
        /// current guidance step can complete.
        /// </summary>
        internal void TogglePause()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            if (controller._goalsOverlay.Visible)
            {
                controller._goalsOverlay.SetVisible(false);
            }
            controller._guidanceOverlay?.CompleteCurrentForAction("pause");
            controller._pauseOverlay.Controller.Toggle();
        }

        internal void RefreshChatTooltip()
        {
            chatBtn.TooltipText = ChatTooltip();
        }

        internal void ShowChatUnread(int count)
        {
            ChatOverlay.ShowUnread(controller._chatBadge, count);
        }

        /// <summary>
        /// Null when the id does not resolve in the current world.
        /// </summary>
        internal Vector2? VesselScreenPosition(string id)
        {
            Vessel vessel = controller._world.ById(id);
            return vessel == null ? null : controller.SceneToScreen(controller.VesselScenePositionD(vessel));
        }

        /// <summary>
        /// Converts a position relative to the named body into the scene frame body at the world's
        /// evaluation time, then projects it to screen. An unknown body gives null.
        /// </summary>
        internal Vector2? BodyScreenPosition(string bodyId, Vec2D position)
        {
            CelestialBody body = controller._world.SolarSystem.TryById(bodyId);
            return body == null ? null : controller.SceneToScreen(ReferenceFrame.Position(position, body,
                controller._sceneFrameBody, controller._world.EvalTime, controller._world.BodyMotion));
        }

        internal void ToggleChat()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller._chatOverlay?.Toggle();
        }

        internal void OpenConnection()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller.OpenConnectionCard();
        }

        internal void ClearTarget()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller.ClearNavTarget();
        }

        internal void ShowManeuverHelp()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller.OpenManeuverHelp(hud);
        }

        internal void ToggleManualNavigation()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller._manualNavigation.Toggle();
        }

        internal void ToggleMissionList()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            controller.ToggleMissions();
        }

        internal Vessel? ReadoutVessel() => controller._world?.ActiveVessel;

        /// <summary>
        /// Falls back to the vessel's raw state velocity when there is no world.
        /// </summary>
        internal Vec2D VesselVelocity(Vessel v) => controller._world?.NavigationVelocity(v) ?? v.State.Velocity;

        /// <summary>
        /// Null when no simulator exists yet.
        /// </summary>
        internal Vec2D? ManeuverHeading() => controller._sim == null
            ? null
            : controller._sasAim.ManeuverDirection(controller._sim.State);

        internal Vec2D? NodeHeading() => SasAimControls.NodeDirection(controller._world?.ActiveVessel);

        internal void ToggleSasModeMenu() => controller.ToggleTouchSasModeMenu(compass);

        internal Simulator? CompassSim() => controller._sim;

        internal Vessel? CompassVessel() => controller._world?.ActiveVessel;

        internal bool IsControlLocked() => (controller.ActiveAutomation?.LocksPlayerControl ?? false)
            || controller._controls.Controller.LinkLocked;

        /// <summary>
        /// Opens the flight deck's automation window when the deck hosts automation, or the full
        /// script status panel otherwise. The status button is refreshed in both cases.
        /// </summary>
        internal void ShowAutomation()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            if (controller.FlightDeckHostsAutomation)
            {
                controller._flightDeck.Controller.ShowWindow("automation");
            }
            else
            {
                controller._scriptStatusPanel?.ShowFull();
            }
            controller.UpdateScriptStatusButton();
        }

        internal void SaveSettingsAndRedrawMap()
        {
            Bootstrap.Instance?.SaveSettings();
            controller._mapView.QueueRedraw();
        }

        internal Vessel? StationVessel() => controller._world?.ActiveVessel;

        /// <summary>
        /// The command is dropped silently when no simulator exists.
        /// </summary>
        internal void SendStationCommand(StationCommand cmd)
        {
            if (controller._sim != null) {
                controller._sim.Input.StationCommand = cmd;
            }
        }

        internal bool IsPauseMenuVisible() => controller._pauseMenuVisible;

        internal double PlayClock() => controller.RewindPlayClock;

        internal void RewindTo(double target) => controller.RewindToPlayTime(target);

        internal void RevertLaunch() => controller.RevertToLaunch();

        /// <summary>
        /// An isolated guided mission can always revert. Otherwise the craft must be outside an
        /// isolated mission, have a launch snapshot, and either have no program or have a
        /// pre-launch save. For example, an active program with a snapshot but no pre-launch save
        /// gives false.
        /// </summary>
        internal bool CanRevert() => isolatedGuidedMission || (!isolatedMissionContext
            && controller._launchSnapshot != null
            && (controller._world.Progression.Program == null || controller._beforeLaunchSave != null));

        /// <summary>
        /// Priority order: a builder test flight returns to the builder, then a training session
        /// restarts its lesson. Otherwise a damage report is built treating the craft as lost;
        /// program play reverts through the program, while free play reverts to launch and then
        /// opens the builder with that report.
        /// </summary>
        internal void RevertToBuilder()
        {
            if (controller._builderTestFlight != null)
            {
                controller.ReturnFromBuilderTestFlight();
                return;
            }
            if (controller._trainingSession != null)
            {
                controller.RestartTrainingLesson();
                return;
            }

            LaunchDamageReport damage = controller.LaunchDamageReportFor(craftLost: true);
            if (controller._world.Progression.Program != null) {
                controller.RevertProgramToBuilder(damage);
            }
            else
            {
                controller.RevertToLaunch();
                controller.OpenBuilderFromFlight(null, null, null, null, damage);
            }
        }

        /// <summary>
        /// Null when no damage report is produced.
        /// </summary>
        internal string? DamageReportText() => controller.LaunchDamageReportFor(craftLost: true)?.PanelText;

        /// <summary>
        /// A manual save needs both a save name and a launch blueprint.
        /// </summary>
        internal bool CanSaveManually() => controller._saveName != null && controller._launchBlueprint != null;

        internal void ShowManualSaves() => controller.OpenManualSaves(null);

        /// <summary>
        /// Resets both the simulator's time warp and Godot's global Engine.TimeScale to real time.
        /// </summary>
        internal void DropToRealTime()
        {
            controller._sim.TimeWarp.DropToRealTime();
            Godot.Engine.TimeScale = 1.0;
        }

        internal void SetBlackoutSuppressed(bool live) => controller._blackoutOverlay.Suppressed = live;

        /// <summary>
        /// Null when the top strip does not exist.
        /// </summary>
        internal float? TopStripBottom() => controller._topStrip == null
            ? null
            : controller.TopStripBottomPx();

        /// <summary>
        /// Gives the top Y of the touch deck handle only when the deck exists and its handle is
        /// undocked; otherwise null.
        /// </summary>
        internal float? TouchDeckHandleTop() =>
            controller._touchDeck is { Controller.HandleDocked: false } deck
                ? deck.Controller.HandleRect.Position.Y : null;
    }
}
