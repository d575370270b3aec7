/*
 * Stages one named UI state for an inspection run. ApplySingleShotAction reads the action text in
 * _shotAction, finds the live scene node it concerns, parses any arguments after the prefix and
 * calls that node's Dev hooks. Exact names sit in switch blocks and prefixed forms in StartsWith
 * checks, tried in a fixed order. The first match returns, and text that matches nothing reaches
 * the unknown-action Fail at the end. It also reads _shotModId and _outPath, writes a few fields
 * and static switches on other classes, and defers some work to scene-tree timers or deferred
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Key = Godot.Key;
using Input = Godot.Input;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
        /// <summary>
        /// Called with _shotAction already set, and every branch returns once its work is done.
        /// Order matters where an exact name and a prefixed form share a stem: 'flight-staging-add'
        /// and 'builder-overlays-select' are exact switch cases placed ahead of their
        /// colon-suffixed prefixes. A missing scene is handled branch by branch. Some branches call
        /// Fail, some return quietly, and calls written with '?.' are skipped when the lookup
        /// yields null.
        /// </summary>
        private void ApplySingleShotAction()
        {
            // RequestTooltip receives the whole action string, prefix included, rather than only
            // the part after ShowTooltipAction.
            if (_shotAction.StartsWith(ShowTooltipAction, StringComparison.Ordinal))
            {
                RequestTooltip(_shotAction);
                return;
            }
            // Any action starting with 'prog-' or 'card-' goes whole to its own handler and never
            // reaches the tables below. Names such as 'program-empty' do not match 'prog-',
            // because their fifth character is 'r', not '-'.
            if (_shotAction.StartsWith("prog-", StringComparison.Ordinal))
            {
                ApplyProgAction(_shotAction);
                return;
            }
            if (_shotAction.StartsWith("card-", StringComparison.Ordinal))
            {
                ApplyCardAction(_shotAction);
                return;
            }
            // 'ui-lab-tab:3' selects tab 3. A suffix that is not an integer selects nothing but
            // still returns, so it does not reach the unknown-action failure.
            if (_shotAction.StartsWith("ui-lab-tab:", StringComparison.Ordinal))
            {
                if (int.TryParse(_shotAction["ui-lab-tab:".Length..], out var selected))
                {
                    RequireNode<UiLabScene>(GetTree().Root)?.DevSelectTab(selected);
                }
                return;
            }
            // First table of exact names: career guidance in the builder, career hub states and
            // mission-studio program selections. Cases whose body is only a scene lookup call no
            // Dev hook at all.
            switch (_shotAction)
            {
                case "career-builder-guidance":
                    // Only the lookup runs here; no hook is called for this name.
                    RequireNode<BuilderScene>(GetTree().Root);
                    return;
                case "career-builder-launch-guidance":
                    RequireNode<BuilderScene>(GetTree().Root);
                    // Looks the builder up first, then closes the first UiModal found under the
                    // root, if there is one.
                    FindNode<UiModal>(GetTree().Root)?.Close();
                    return;
                case "career-builder-launch-flight":
                    // Launches the career rocket from the builder instead of calling a guidance
                    // hook.
                    RequireNode<BuilderScene>(GetTree().Root)?.DevLaunchCareerRocket();
                    return;
                case "career-first-orbit-builder-guidance":
                    RequireNode<BuilderScene>(GetTree().Root);
                    return;
                // Recognised with no work, which keeps this name out of the unknown-action
                // failure.
                case "career-rocket-reuse-guidance":
                    return;
                case "career-first-orbit-size-guidance":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowFirstOrbitSizeArrowsGuidance();
                    return;
                case "career-first-orbit-placement-guidance":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowFirstOrbitPlacementGuidance();
                    return;
                case "career-first-orbit-tank-tools":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowFirstOrbitTankToolsGuidance();
                    return;
                case "career-first-orbit-side-tools-guidance":
                    // Uses FindNode rather than RequireNode for the builder, as do the next case
                    // and a few later ones.
                    FindNode<BuilderScene>(GetTree().Root)?.DevShowFirstOrbitSideToolsGuidance();
                    return;
                case "career-first-orbit-launch-guidance":
                    FindNode<BuilderScene>(GetTree().Root)?.DevShowFirstOrbitLaunchGuidance();
                    return;
                case "career-program-progress":
                    // Only the career hub lookup runs for this name.
                    RequireNode<CareerHubScene>(GetTree().Root);
                    return;
                case "career-program-resume":
                    RequireNode<CareerHubScene>(GetTree().Root)?.DevShowResumableMission();
                    return;
                case "career-program-recovery":
                    RequireNode<CareerHubScene>(GetTree().Root)?.DevShowCheckpointRecovery();
                    return;
                case "career-preview-return":
                    // Set before the hook so this node keeps processing even while the scene tree
                    // is paused.
                    ProcessMode = ProcessModeEnum.Always;
                    FindFlightScene()?.Controller.DevReturnToCareerHubAfterPaintedPause();
                    return;
                case "program-houston":
                    // The text passed to DevSelectBlock, DevSelectEvent and similar studio hooks
                    // names which item the controller selects. The call happens only when a
                    // MissionStudioScene is found.
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("burn");
                    return;
                case "program-houston-check":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevCheckHoustonAuthoring();
                    return;
                case "program-empty":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevShowEmptyProgram();
                    return;
                case "program-ask-modal":
                // Both names share one body. The boolean is true only for the '-switch' variant,
                // and the host node falls back to the tree root when there is no current scene.
                case "program-ask-modal-switch":
                    ShowAskPromptPreview(GetTree().CurrentScene ?? GetTree().Root,
                        _shotAction == "program-ask-modal-switch");
                    return;
                case "program-additions-ask" or "program-additions-log" or
                    "program-additions-off" or "program-additions-target" or
                    "program-additions-if":
                    if (RequireNode<MissionStudioScene>(GetTree().Root) is { } studio)
                    {
                        var controller = studio.Controller;
                        // Maps each additions name to a block id: ask to 'ask', log to 'report',
                        // target to 'target' and if to 'close'. The default arm gives 'off' and,
                        // among the five listed names, is reached only by 'program-additions-off'.
                        var id = _shotAction switch
                        {
                            "program-additions-ask" => "ask",
                            "program-additions-log" => "report",
                            "program-additions-target" => "target",
                            "program-additions-if" => "close",
                            _ => "off"
                        };
                        controller.DevSelectBlock(id);
                    }
                    return;
                case "program-additions-operation":
                    // DevEditOperation takes an operation id and an optional second id. This case
                    // passes null, while 'program-additions-return' passes 'give-back' for the
                    // same 'double' operation.
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevEditOperation("double", null);
                    return;
                case "program-additions-return":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevEditOperation("double", "give-back");
                    return;
                case "program-additions-call":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("double-it");
                    return;
                case "program-additions-repeat":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("passes");
                    return;
                case "program-additions-event":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectEvent("ping");
                    return;
                case "program-additions" or "program-nested" or "program-walker" or
                    "program-expressions":
                    RequireNode<MissionStudioScene>(GetTree().Root);
                    return;
                case "program-walker-step":
                    // Edits operation 'step' with the second id 'lift'.
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevEditOperation("step", "lift");
                    return;
                case "program-walker-call":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("step-4");
                    return;
                case "program-buttons-key":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectEvent("key");
                    return;
                case "program-buttons-color":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("reset");
                    return;
                case "program-buttons-notice":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("keyed");
                    return;
                case "program-displays":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("show-fuel");
                    return;
                case "program-displays-value":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("show-alt");
                    return;
                case "program-flow-empty":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("empty-branch");
                    return;
                case "program-expressions-select":
                    // The int array is the path argument given to DevSelectExpression.
                    // 'program-expressions-wrap' below passes the same expression and path plus
                    // true.
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectExpression("hold", new[] { 1 });
                    return;
                case "program-help-sensor":
                    // Passes an empty array here, where the 'hold' cases pass a one-element array.
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectExpression("log-alt", Array.Empty<int>());
                    return;
                case "program-help-condition":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("fairing-wait");
                    return;
                case "program-help-sas":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectBlock("sas");
                    return;
                case "program-help-event":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectEvent("launch");
                    return;
                case "program-expressions-wrap":
                    RequireNode<MissionStudioScene>(GetTree().Root)?.Controller
                        .DevSelectExpression("hold", new[] { 1 }, true);
                    return;
                case "career-clean-break-guidance":
                    RequireNode<BuilderScene>(GetTree().Root);
                    return;
                case "career-clean-break-setting-guidance":
                    FindNode<BuilderScene>(GetTree().Root)?.DevShowCleanBreakPartSettingGuidance();
                    return;
                case "career-clean-break-stage-guidance":
                    // The stage and separator cases call the same hook, with false here and true
                    // in the next case.
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowCleanBreakStageGuidance(false);
                    return;
                case "career-clean-break-separator-guidance":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowCleanBreakStageGuidance(true);
                    return;
                case "career-clean-break-launch-guidance":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowCleanBreakLaunchGuidance();
                    return;
                case "career-clean-break-issues":
                    // Anchors the issues popup at Vector2.Zero.
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.ShowIssuesPopup(Vector2.Zero);
                    return;
                case "career-flight-retry-guidance":
                    // The flight-scene cases from here on each call one ForShot hook on the
                    // controller. Without a FlightScene the '?.' chain skips the call without
                    // failing the run.
                    FindFlightScene()?.Controller.DevRevertCareerGuidanceForShot();
                    return;
                case "career-flight-parachute-guidance":
                    FindFlightScene()?.Controller.DevShowParachuteGuidanceForShot();
                    return;
                case "career-flight-altitude-guidance":
                    FindFlightScene()?.Controller.DevShowAltitudeGuidanceForShot();
                    return;
                case "career-sideways-ascent-guidance":
                    FindFlightScene()?.Controller.DevShowSidewaysAscentGuidanceForShot();
                    return;
                case "career-fire-water-ocean-guidance":
                    FindFlightScene()?.Controller.DevShowFireAndWaterOceanGuidanceForShot();
                    return;
                case "career-fire-water-full-chute-guidance":
                    FindFlightScene()
                        ?.Controller.DevShowFireAndWaterFullChuteGuidanceForShot();
                    return;
                case "career-two-stage-separation-guidance":
                    FindFlightScene()?.Controller
                        .DevShowTwoStageSeparationGuidanceForShot();
                    return;
                case "career-two-stage-retrograde-guidance":
                    FindFlightScene()?.Controller
                        .DevShowTwoStageRetrogradeGuidanceForShot();
                    return;
                case "career-clean-break-flight-stage-guidance":
                    FindFlightScene()?.Controller.DevShowCleanBreakStageGuidanceForShot();
                    return;
                case "career-long-approach-close-guidance":
                    FindFlightScene()?.Controller.DevShowLongApproachCloseGuidanceForShot();
                    return;
                case "career-long-approach-match-guidance":
                    FindFlightScene()?.Controller.DevShowLongApproachMatchGuidanceForShot();
                    return;
                case "career-long-approach-spot-guidance":
                    FindFlightScene()?.Controller.DevShowLongApproachSpotGuidanceForShot();
                    return;
            }
            // 'career-guidance:<step>' passes everything after the first colon as the step id,
            // further colons included.
            if (_shotAction.StartsWith("career-guidance:", StringComparison.Ordinal))
            {
                FindFlightScene()?.Controller.DevShowGuidanceStepForShot(
                    _shotAction["career-guidance:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("gui-click-text:", StringComparison.Ordinal))
            {
                var expected = _shotAction["gui-click-text:".Length..];
                // Searches the tree from the root for a button whose text equals the suffix.
                var button = FindButtonByText(GetTree().Root, expected);
                if (button == null)
                {
                    // A missing button only pushes an engine warning and returns; unlike most
                    // lookups here, it does not Fail the run.
                    GD.PushWarning($"UI inspection: no button '{expected}'");
                    return;
                }
                // Clicks the matched button through PushGuiClick.
                PushGuiClick(button);
                return;
            }
            if (_shotAction.StartsWith("body-editor-weather-time:", StringComparison.Ordinal))
            {
                // Split on every colon, so 'body-editor-weather-time:mars:x' still opens 'mars'.
                // Only the second field is used, and the editor opens on tab 2.
                var parts = _shotAction.Split(':');
                RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                    parts.Length > 1 ? parts[1] : "earth", 2);
                return;
            }
            if (_shotAction.StartsWith("body-editor-weather:", StringComparison.Ordinal))
            {
                // Unlike the '-time' form, everything after the colon is the body id, also opened
                // on tab 2.
                RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                    _shotAction["body-editor-weather:".Length..], 2);
                return;
            }
            if (_shotAction.StartsWith("flight-vessels-search:", StringComparison.Ordinal))
            {
                // Text after the colon is passed to DevOpenVessels as given, and it may be empty.
                var flight = FindFlightScene();
                if (flight == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                flight.Controller.DevOpenVessels(_shotAction["flight-vessels-search:".Length..]);
                return;
            }
            // Vessel list and teleport dialogs. Here a missing flight scene fails the run instead
            // of returning quietly.
            switch (_shotAction)
            {
                case "flight-vessels":
                {
                    var flight = FindFlightScene();
                    if (flight == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                    flight.Controller.DevOpenVessels();
                    return;
                }
                case "flight-teleport":
                {
                    var flight = FindFlightScene();
                    if (flight == null)
                    {
                        Fail("UI inspection: no FlightScene for flight-teleport"); return;
                    }
                    flight.Controller.DevOpenTeleport();
                    return;
                }
            }
            // 'flight-teleport-other:<system>|<id>' splits at the first '|'. For example,
            // 'flight-teleport-other:alpha|b2' passes 'alpha' and 'b2'. Without a bar the whole
            // argument is the system and null goes second.
            if (_shotAction.StartsWith("flight-teleport-other:"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail($"UI inspection: no FlightScene for {_shotAction}"); return;
                }
                var argument = _shotAction["flight-teleport-other:".Length..];
                var bar = argument.IndexOf('|');
                flight.Controller.DevOpenTeleportOtherSystem(
                    bar < 0 ? argument : argument[..bar],
                    bar < 0 ? null : argument[(bar + 1)..]);
                return;
            }
            if (_shotAction.StartsWith("teleport-to:"))
            {
                var flight = FindFlightScene();
                // Exactly one '|' is needed. 'teleport-to:sol|moon' asks for the moon's surface in
                // 'sol', while 'a|b|c' or a missing bar fails before any call.
                var parts = _shotAction["teleport-to:".Length..].Split('|');
                if (flight is null || parts.Length != 2)
                {
                    Fail("UI inspection: teleport-to needs a flight and <system>|<body>");
                    return;
                }
                // TeleportToStarSystem returns a problem text, or null when the teleport goes
                // ahead. Only a non-null result fails the run.
                var problem = flight.Controller.TeleportToStarSystem(
                    parts[0], TeleportDestination.Surface(parts[1]));
                if (problem is not null) Fail($"UI inspection: teleport refused: {problem}");
                return;
            }
            // Confirm dialogs, moon descent and ascent staging, and multiplayer lock setup.
            switch (_shotAction)
            {
                case "flight-root-confirm":
                    // Builds a confirmation modal directly on the root with a continue action that
                    // does nothing. The dialog can then be inspected over the flight view, and
                    // confirming it changes no state.
                    UiModal.Confirm(GetTree().Root, "Extreme travel",
                        "At your current speed, each real second advances a long stretch of ship time. The rocket and the HUD must stay under this dialog.",
                        "CONTINUE",
                        () => { });
                    return;
                case "flight-delete-confirm":
                    FindFlightScene()?.Controller.DevOpenDeleteVesselConfirm();
                    return;
                case "moon-descent-arrows":
                    FindFlightScene()?.Controller.DevStageMoonDescentForShot();
                    return;
                case "moon-ascent-apex":
                    FindFlightScene()?.Controller.DevStageMoonAscentForShot();
                    return;
                case "flight-mp-locks":
                {
                    // Puts the host session into a plain state before the guest room opens. Any
                    // active spectate is ended, the spectate fields are cleared, and the
                    // guest-view flag is turned off.
                    var flight = FindFlightScene();
                    if (flight == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                    var hostSession = flight.Controller.DevSession;
                    // EndSpectate runs only when a vessel or peer is being spectated;
                    // ClearSpectate below runs in every case.
                    if (hostSession.SpectatingVesselId != null || hostSession.SpectatingPeerId != null)
                    {
                        hostSession.EndSpectate();
                    }
                    hostSession.ClearSpectate();
                    SessionView.InspectAsGuest = false;
                    // Opens the guest room with the boolean set to true and three fixed guest
                    // names, then makes sure the presence overlay exists.
                    DevGuestRoom.Open(flight, flight.Controller.DevSession, true,
                        "Bob", "Carol", "Dave");
                    flight.Controller.DevEnsurePresenceOverlay();
                    return;
                }
                case "mp-builder-launch":
                    // Launches the career rocket through the builder's controller rather than
                    // through the builder scene itself.
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller
                        .DevLaunchCareerRocket();
                    return;
            }
            if (_shotAction.StartsWith("mp-spectate:", StringComparison.Ordinal))
            {
                // 'mp-spectate:<name>' spectates the first player row that is not the local player
                // and whose name matches exactly. No match fails the run; a missing flight scene
                // returns quietly.
                var watchFlight = FindFlightScene();
                if (watchFlight == null) return;
                var name = _shotAction["mp-spectate:".Length..];
                foreach (var row in watchFlight.Controller.DevSession.Players())
                {
                    // Self rows are skipped, so the local player's own name never matches.
                    if (row.IsSelf || row.Name != name) continue;
                    watchFlight.Controller.SpectatePlayer(row.Id);
                    return;
                }
                Fail($"UI inspection: no player named {name}");
                return;
            }
            switch (_shotAction)
            {
                case "mp-locks-vessels":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    // Opens the pause overlay with false, then finds the PauseOverlay node and
                    // opens its 'vessels' section. If the overlay is not found, the section call
                    // is skipped.
                    flight.Controller.DevOpenPause(false);
                    var pause = RequireNode<PauseOverlay>(GetTree().Root);
                    pause?.Controller.DevOpenSection("vessels");
                    return;
                }
                case "mp-locks-own-unlock":
                {
                    var flight = FindFlightScene();
                    var session = flight?.Controller.DevSession;
                    // Unlocks the player's own active craft. Nothing happens without a session or
                    // an active vessel.
                    if (session is not null && session.World.HasActiveVessel)
                    {
                        session.SetCraftLocked(session.World.ActiveVessel, false);
                    }
                    return;
                }
            }
            if (_shotAction.StartsWith("mp-locks-guest-view:", StringComparison.Ordinal))
            {
                // 'mp-locks-guest-view:on' turns the guest view on; any other suffix turns it off.
                SessionView.InspectAsGuest = _shotAction.EndsWith(":on", StringComparison.Ordinal);
                return;
            }
            // Both prefixes share one craft search. The text after the first colon picks the
            // craft, and the prefix decides whether the craft is watched or its card opened.
            if (_shotAction.StartsWith("mp-locks-card:", StringComparison.Ordinal)
                || _shotAction.StartsWith("mp-locks-watch:", StringComparison.Ordinal))
            {
                var locksFlight = FindFlightScene();
                if (locksFlight == null) return;
                var session = locksFlight.Controller.DevSession;
                var target = _shotAction[(_shotAction.IndexOf(':') + 1)..];
                Vessel? match = null;
                if (target == "own")
                {
                    // 'own' means the active vessel, or null when there is none. Null leads to the
                    // failure below.
                    match = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
                }
                else if (target == "astronaut")
                {
                    // 'astronaut' takes the first vessel carrying an astronaut who is not in the
                    // player's crew and whose vessel has no pilot.
                    foreach (var vessel in session.World.Vessels)
                    {
                        var astronaut = vessel.State.Astronaut;
                        if (astronaut is not null && !session.IsMyCrew(astronaut.CrewMemberId)
                            && session.PilotOf(vessel) == null)
                        {
                            match = vessel;
                            break;
                        }
                    }
                }
                else
                {
                    // Any other target is an owner name read from the craft lock. For the one
                    // literal name tested here the craft must have no pilot; for every other name
                    // it must have one. The first vessel passing both tests wins.
                    foreach (var vessel in session.World.Vessels)
                    {
                        var view = session.CraftLockOf(vessel);
                        if (view.OwnerName != target ||
                            (target == "Bob" ? session.PilotOf(vessel) == null
                                             : session.PilotOf(vessel) != null))
                        {
                            continue;
                        }
                        match = vessel;
                        break;
                    }
                }
                // A failed search fails the run before any dialog or watch view opens.
                if (match == null) { Fail($"UI inspection: no craft for {_shotAction}"); return; }
                if (_shotAction.StartsWith("mp-locks-watch:", StringComparison.Ordinal))
                {
                    locksFlight.Controller.DevWatchCraft(match);
                }
                else
                {
                    locksFlight.Controller.DevOpenVesselCard(match);
                }
                return;
            }
            // Multiplayer pause tabs and overlays share one setup, then open their section after a
            // timer.
            switch (_shotAction)
            {
                case "flight-pause-mp":
                case "flight-pause-mp-everyone":
                case "flight-pause-mp-world":
                case "flight-pause-mp-chat":
                case "flight-pause-mp-bans":
                case "flight-pause-mp-powers":
                case "flight-pause-mp-cheats":
                case "flight-pause-mp-log":
                case "flight-pause-mp-cheats-guest":
                case "flight-mp-chat":
                case "flight-mp-feed":
                case "flight-mp-strike":
                {
                    var mpFlight = FindFlightScene();
                    if (mpFlight == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                    // Opens the guest room with three fixed names before the pause menu, so the
                    // session already holds other players when the menu opens.
                    DevGuestRoom.Open(mpFlight, mpFlight.Controller.DevSession,
                        new[] { "Bob", "Carol", "Dave" });
                    // The cheat tabs and the world tab get cheats set first. StartsWith covers
                    // both 'flight-pause-mp-cheats' and 'flight-pause-mp-cheats-guest'.
                    if (_shotAction.StartsWith("flight-pause-mp-cheats", StringComparison.Ordinal)
                        || _shotAction == "flight-pause-mp-world")
                    {
                        var mpSession = mpFlight.Controller.DevSession;
                        // Allows fuel, oxygen and deposits, then switches on only fuel, so allowed
                        // and active cheats differ.
                        mpSession.SetAllowedCheats(default(WorldCheats)
                            .With("fuel", true).With("oxygen", true).With("deposits", true));
                        mpSession.SetCheats(default(WorldCheats).With("fuel", true));
                    }
                    // The pause overlay opens now; the section or overlay inside it opens when the
                    // timer fires.
                    mpFlight.Controller.DevOpenPause(false);
                    var mpPause = RequireNode<PauseOverlay>(GetTree().Root);
                    // Copied into a local because the timer lambdas run later. A lambda reading
                    // the field would see whatever _shotAction holds at that moment.
                    var action = _shotAction;
                    // Chat, feed and strike overlays wait MpOverlayDelaySeconds. Every other name
                    // in this group waits a fixed 2.0 s before DevOpenMpPauseSection runs.
                    if (action is "flight-mp-chat" or "flight-mp-feed" or "flight-mp-strike")
                    {
                        GetTree().CreateTimer(MpOverlayDelaySeconds).Timeout +=
                            () => DevShowMpOverlay(mpFlight, mpPause, action);
                        return;
                    }
                    GetTree().CreateTimer(2.0).Timeout +=
                        () => DevOpenMpPauseSection(mpFlight, mpPause, action);
                    return;
                }
                case "flight-pause-deletion-fallback":
                {
                    var flight = FindFlightScene();
                    if (flight == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                    // DevDeleteFlownOntoFallback returns a problem text or null, and the pause
                    // menu opens only after a null result.
                    var problem = flight.Controller.DevDeleteFlownOntoFallback();
                    if (problem != null) { Fail($"UI inspection: {problem}"); return; }
                    flight.Controller.DevOpenPause(false);
                    return;
                }
                case "flight-screenshot-info":
                case "flight-recovery":
                case "flight-settings":
                case "flight-log":
                case "flight-load":
                case "flight-misc":
                case "flight-diagnostics":
                case "flight-pause-career":
                case "flight-pause-cheats":
                case "flight-pause":
                {
                    var controller = FindFlightScene();
                    if (controller == null) { Fail($"UI inspection: no FlightScene for {_shotAction}"); return; }
                    // Career demo data is seeded before the pause overlay opens, and only for
                    // 'flight-pause-career'.
                    if (_shotAction == "flight-pause-career") controller.Controller.DevSeedCareerDemo();
                    // Each boolean is true for one name, in this order: 'flight-log',
                    // 'flight-load', 'flight-diagnostics', 'flight-misc' or
                    // 'flight-screenshot-info', 'flight-screenshot-info', 'flight-settings',
                    // 'flight-pause-cheats'. Plain 'flight-pause' and 'flight-recovery' pass all
                    // false.
                    controller.Controller.DevOpenPause(_shotAction == "flight-log",
                        _shotAction == "flight-load", _shotAction == "flight-diagnostics",
                        _shotAction is "flight-misc" or "flight-screenshot-info",
                        _shotAction == "flight-screenshot-info",
                        _shotAction == "flight-settings", _shotAction == "flight-pause-cheats");
                    if (_shotAction == "flight-recovery")
                    {
                        // Recovery opens after, and on top of, the pause overlay.
                        controller.Controller.DevOpenRecovery();
                    }
                    return;
                }
                case "deep-sky-publish":
                {
                    // Reads the installed mods from a ModStore built with a null argument.
                    var installed = new ModStore(null).List();
                    InstalledMod? edited = null;
                    foreach (var mod in installed)
                    {
                        // Picks the mod to publish. With no _shotModId, it takes the first
                        // installed mod whose manifest has deep-sky edits. With an id, it takes
                        // the mod with that id, whether or not it has deep-sky edits.
                        if (_shotModId == null ? !mod.Manifest.HasDeepSky : mod.Manifest.Id != _shotModId)
                        {
                            continue;
                        }
                        edited = mod;
                        break;
                    }
                    if (edited == null) { Fail("UI inspection: deep-sky-publish needs an installed mod with deep-sky edits"); return; }
                    // Builds the deep-sky ring from the installed list with only the chosen mod's
                    // id selected and used as the edited one. The ring is then combined into the
                    // current galaxy overlay through WithDeepSky and published.
                    var deepRing = DeepSkyEditing.BaseComposer(installed, new[] { edited.Manifest.Id }, edited.Manifest.Id).Build();
                    GalaxyOverlay.Publish(GalaxyOverlay.Current.WithDeepSky(deepRing));
                    return;
                }
                case "map":
                {
                    var flight = FindFlightScene();
                    if (flight == null) { Fail("UI inspection: no FlightScene for map"); return; }
                    // Switches the flight view into map mode through the controller's dev entry
                    // point.
                    flight.Controller.ShowMapModeForDev();
                    return;
                }
                case "map-bulk-marker":
                case "map-select-all":
                {
                    var mapView = FindMapView();
                    // Both names need the map to be open and visible. They select every craft, and
                    // the bulk-marker name also opens its dialog.
                    if (mapView == null || !mapView.Visible) { Fail($"UI inspection: {_shotAction} needs the map open"); return; }
                    mapView.Controller.DevSelectAllCraft();
                    if (_shotAction == "map-bulk-marker")
                    {
                        mapView.Controller.DevOpenBulkMarkerDialog();
                    }
                    return;
                }
                case "map-find-craft":
                {
                    var mapView = FindMapView();
                    if (mapView == null || !mapView.Visible) { Fail("UI inspection: map-find-craft needs the map open"); return; }
                    // Only runs with the map visible; the controller then finds the active craft.
                    mapView.Controller.FindActiveCraft();
                    return;
                }
                case "normal-view":
                {
                    var flight = FindFlightScene();
                    var mapView = FindMapView();
                    // Toggles only while the map is visible, so with the map already closed this
                    // name changes nothing.
                    if (flight != null && mapView?.Visible == true)
                    {
                        flight.Controller.ToggleMapMode();
                    }
                    return;
                }
            }
            // 'map-disc-at:<body>:<radii>:<fraction>', for example 'map-disc-at:moon:3:0.5'.
            if (_shotAction.StartsWith("map-disc-at:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                // The map opens before parsing, so a malformed spec still leaves map mode on when
                // the failure is reported.
                flight.Controller.ShowMapModeForDev();
                var spec = _shotAction["map-disc-at:".Length..].Split(':');
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                // Fails when there are not exactly three fields, when either number does not
                // parse, or when DevFocusBodyRadius returns false.
                if (spec.Length != 3 || !double.TryParse(spec[1], System.Globalization.NumberStyles.Float, culture, out var radii)
                    || !double.TryParse(spec[2], System.Globalization.NumberStyles.Float, culture, out var fraction)
                    || !mapView.Controller.DevFocusBodyRadius(spec[0], radii, fraction))
                {
                    Fail($"UI inspection: bad map-disc-at action '{_shotAction}'.");
                }
                return;
            }
            if (_shotAction.StartsWith("map-disc:"))
            {
                // 'map-disc:<body>:<worldX>'; the last colon splits off the world x.
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                // 'map-disc:earth:1200' gives body 'earth' and 1200, with 0.0 passed as the third
                // argument. In 'map-disc:1200' the last colon ends the prefix itself, so the
                // 'greater than prefix length' test is false and the action fails.
                var at = _shotAction.LastIndexOf(':');
                if (at > "map-disc:".Length && double.TryParse(_shotAction[(at + 1)..],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var worldX)
                    && mapView.Controller.DevFocusBodyRadius(_shotAction["map-disc:".Length..at], worldX, 0.0))
                {
                    return;
                }
                Fail($"UI inspection: bad map-disc action '{_shotAction}'.");
                return;
            }
            if (_shotAction.StartsWith("map-zoom:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                // The map scale is the inverse of the suffix: 'map-zoom:4' passes 0.25 to
                // DevSetMetresPerPixel. Zero, negative or unparsable values are ignored, but map
                // mode is already on by then.
                if (double.TryParse(_shotAction["map-zoom:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var pxPerKm)
                    && pxPerKm > 0.0)
                {
                    mapView.Controller.DevSetMetresPerPixel(1.0 / pxPerKm);
                }
                return;
            }
            // Most map prefixes below share one shape: a flight scene and a map view are required,
            // map mode opens, and the suffix goes to one focus hook. A missing scene returns
            // quietly.
            if (_shotAction.StartsWith("map-galaxy:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusNearbyGalaxy(_shotAction["map-galaxy:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-galactic-here:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                var radiusText = _shotAction["map-galactic-here:".Length..];
                // Parses before opening the map, so an unparsable radius leaves map mode
                // unchanged.
                if (!double.TryParse(radiusText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var map))
                {
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusGalacticHere(map);
                return;
            }
            if (_shotAction.StartsWith("map-galactic:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                // Split keeps the prefix as field 0, so four fields mean three numbers.
                // 'map-galactic:1:2:3' focuses the point (1, 2, 3). Any other count or a bad
                // number returns without opening the map.
                var parts = _shotAction.Split(':');
                if (parts.Length != 4)
                {
                    return;
                }
                var style = System.Globalization.NumberStyles.Float;
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                if (!double.TryParse(parts[1], style, culture, out var n)
                    || !double.TryParse(parts[2], style, culture, out var m)
                    || !double.TryParse(parts[3], style, culture, out var z))
                {
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusGalacticPoint(n, m, z);
                return;
            }
            if (_shotAction.StartsWith("map-galaxy-at:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                var spec = _shotAction["map-galaxy-at:".Length..];
                // The last colon splits the galaxy name from the radius.
                var split = spec.LastIndexOf(':');
                // split <= 0 rejects an empty name. 'a:b:2.5' keeps 'a:b' as the name and 2.5 as
                // the radius, so names may contain colons.
                if (split <= 0
                    || !double.TryParse(spec[(split + 1)..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var galaxyRadius))
                {
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusGalaxyAt(spec[..split], galaxyRadius);
                return;
            }
            if (_shotAction.StartsWith("map-nucleus:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusNucleus(_shotAction["map-nucleus:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-cw-near:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                // Same three-number shape as 'map-galactic:', with the prefix counted as the first
                // of four fields.
                var spec = _shotAction.Split(':');
                var style = System.Globalization.NumberStyles.Float;
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                if (spec.Length != 4
                    || !double.TryParse(spec[1], style, culture, out var n)
                    || !double.TryParse(spec[2], style, culture, out var m)
                    || !double.TryParse(spec[3], style, culture, out var z))
                {
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                // The id returned by the focus hook is stored in _lastProceduralGalaxyId.
                _lastProceduralGalaxyId = mapView.Controller
                    .DevFocusProceduralGalaxyNear(n, m, z);
                return;
            }
            if (_shotAction.StartsWith("map-structure:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusStructure(_shotAction["map-structure:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-star-index-go:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                flight.Controller.ShowMapModeForDev();
                // Runs a star index search from the suffix and fails the run when the hook returns
                // false.
                var go = flight.Controller.DevGoToStarIndex(
                    _shotAction["map-star-index-go:".Length..]);
                if (!go)
                {
                    Fail($"UI inspection: star index found nothing for {_shotAction}");
                }
                return;
            }
            if (_shotAction.StartsWith("map-star-index:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                flight.Controller.ShowMapModeForDev();
                // Opens the star index with the suffix, without checking for a result.
                flight.Controller.DevOpenStarIndex(
                    _shotAction["map-star-index:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-star-index-find:"))
            {
                // A named preset, or 'form:<group>[:<preset>]' for the find form.
                var flight = FindFlightScene();
                if (flight == null) return;
                var name = _shotAction["map-star-index-find:".Length..];
                // For 'form:<group>[:<preset>]' the group and optional preset query are written to
                // statics on StarFindPanel before anything opens. For example, 'form:stars:near'
                // opens group 'stars' with the 'near' preset's query in the form. An unknown
                // preset id leaves the form as it was.
                if (name.StartsWith("form:", StringComparison.Ordinal))
                {
                    var formParts = name["form:".Length..].Split(':');
                    StarFindPanel.DevOpenGroup = formParts[0];
                    if (formParts.Length > 1)
                    {
                        var preset = SystemQueryPresets.TryById(formParts[1]);
                        if (preset is { } form)
                        {
                            StarFindPanel.DevSetForm(form.Query);
                        }
                    }
                    // From here the name 'form' stands for the open find form, whose query is
                    // SystemQuery.Everything.
                    name = "form";
                }
                // Any other name must be a preset id. An unknown id fails before the map opens.
                var query = name == "form" ? SystemQuery.Everything
                    : SystemQueryPresets.TryById(name)?.Query;
                if (query == null)
                {
                    Fail($"UI inspection: unknown find preset {_shotAction}");
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                flight.Controller.DevOpenStarIndexFind(query);
                return;
            }
            if (_shotAction.StartsWith("map-nebula-menu:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                // Like the focus prefixes above, but the suffix opens a nebula's menu rather than
                // focusing it.
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevOpenNebulaMenu(_shotAction["map-nebula-menu:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-nebula:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevFocusNebula(_shotAction["map-nebula:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-stellar-target:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                // Sets the map's stellar target to the star named in the suffix.
                mapView.Controller.DevSetStellarTarget(_shotAction["map-stellar-target:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("map-star-menu:"))
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null) return;
                flight.Controller.ShowMapModeForDev();
                mapView.Controller.DevOpenStarMenu(_shotAction["map-star-menu:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("flight-plant-flag:"))
            {
                // Passes the suffix to DevPlantFlag; there is no failure without a flight scene.
                FindFlightScene()?.Controller
                    .DevPlantFlag(_shotAction["flight-plant-flag:".Length..]);
                return;
            }
            if (_shotAction == "station-manager")
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Opens the station manager, returning quietly when there is no flight scene.
                flight.Controller.DevOpenStationManager();
                return;
            }
            if (_shotAction.StartsWith("wiggle:"))
            {
                // 'wiggle:<period>,<climb>,<opposite>' uses defaults 0.15, 4 and 0 for missing or
                // unparsable fields. For example, 'wiggle:0.3' gives 0.3, 4 and 0.
                var parts = _shotAction["wiggle:".Length..].Split(',');
                // Period and climb are stored in fields on this harness, while the third value
                // only goes to DevWiggle.
                _wigglePeriod = double.TryParse(parts[0],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var period)
                    ? period : 0.15;
                _wiggleClimb = parts.Length > 1
                    && double.TryParse(parts[1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var climb)
                    ? climb : 4;
                var opposite = parts.Length > 2
                    && double.TryParse(parts[2],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var fraction)
                    ? fraction : 0;
                var flight = FindFlightScene();
                flight?.Controller.DevWiggle(_wigglePeriod, _wiggleClimb, opposite);
                return;
            }
            if (_shotAction.StartsWith("hold:"))
            {
                // Only validates the frame count here: 'hold:0' or 'hold:x' fail, and a positive
                // count returns with no further action.
                if (!int.TryParse(_shotAction["hold:".Length..], out var holdFrames)
                    || holdFrames < 1)
                {
                    Fail("Expected hold:<positive frame count>");
                }
                return;
            }
            if (_shotAction == "loading-curtain")
            {
                // Shows the loading curtain with a fixed caption, without changing scene.
                LoadingCurtain.Show(this, "Moon Base Alpha");
                return;
            }
            if (_shotAction.StartsWith("loading-flight-transition"))
            {
                // The prefix has no colon. 'loading-flight-transition' spawns at 'earth' and
                // 'loading-flight-transition:mars' at 'mars'.
                var colon = _shotAction.IndexOf(':');
                var bodyId = colon < 0 ? "earth" : _shotAction[(colon + 1)..];
                // The body id goes into BuilderHandoff before the scene change starts, then the
                // curtain changes to the flight scene with the body id in its caption.
                BuilderHandoff.PendingSpawnBodyId = bodyId;
                LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn",
                    bodyId + " launch");
                return;
            }
            if (_shotAction.StartsWith("sheet-open", StringComparison.Ordinal))
            {
                var argument = _shotAction.Length > "sheet-open".Length
                    ? _shotAction["sheet-open:".Length..] : "";
                var fraction = 0.38f;
                var split = argument.IndexOf('@');
                if (split >= 0)
                {
                    // A fraction that fails to parse becomes 0, because TryParse writes its out
                    // value even on failure.
                    float.TryParse(argument[(split + 1)..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out fraction);
                    argument = argument[..split];
                }
                FindFlightScene()?.Controller.DevOpenTouchSheet(
                    argument.Length > 0 ? argument : null, fraction);
                return;
            }
            if (_shotAction.StartsWith("sheet-pin:", StringComparison.Ordinal))
            {
                // Pins the touch card named after the colon.
                FindFlightScene()?.Controller.DevPinTouchCard(
                    _shotAction["sheet-pin:".Length..]);
                return;
            }
            // Touch deck, HUD, alert and battery actions, each one hook call. The call is skipped
            // when there is no flight scene.
            switch (_shotAction)
            {
                case "rcs-on":
                    FindFlightScene()?.Controller.DevEnableTouchRcs();
                    return;
                case "sheet-menu":
                    FindFlightScene()?.Controller.DevOpenTouchDeckMenu();
                    return;
                case "hud-edit":
                    FindFlightScene()?.Controller.DevToggleHudEdit();
                    return;
                case "hud-menu":
                    FindFlightScene()?.Controller.DevOpenHudWindowsMenu();
                    return;
                case "toast-splashdown":
                    FindFlightScene()?.Controller.DevPushSplashdownToast();
                    return;
                case "hazard-alert":
                    // The two alert cases differ only in the id they push.
                    FindFlightScene()?.Controller.DevPushHazardAlert("dev-hazard");
                    return;
                case "hazard-alert2":
                    FindFlightScene()?.Controller.DevPushHazardAlert("dev-hazard-2");
                    return;
                case "battery-list":
                    FindFlightScene()?.Controller.DevExpandBatteryList();
                    return;
                case "battery-cell":
                    FindFlightScene()?.Controller.DevSelectFirstBatteryCell();
                    return;
                case "battery-menu":
                    FindFlightScene()?.Controller.DevOpenBatteryMenu();
                    return;
                // Recognised winch names return with no work, so they stay out of the
                // unknown-action failure. Any 'winch-step:' suffix below is treated the same way.
                case "winch-menu":
                case "winch-panel-drag":
                case "winch-panel-close":
                case "winch-slack":
                case "winch-detail":
                    return;
            }
            if (_shotAction.StartsWith("winch-step:", StringComparison.Ordinal))
            {
                return;
            }
            if (_shotAction.StartsWith("generator-menu:", StringComparison.Ordinal))
            {
                // The generator menu and toggle hooks receive the suffix as the generator's id.
                FindFlightScene()?.Controller.DevOpenGeneratorMenu(
                    _shotAction["generator-menu:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("generator-toggle:", StringComparison.Ordinal))
            {
                FindFlightScene()?.Controller.DevToggleGenerator(
                    _shotAction["generator-toggle:".Length..]);
                return;
            }
            // Battery drain, dry ignition and EVA menus, each returning quietly without a flight
            // scene.
            switch (_shotAction)
            {
                case "battery-drain":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevDrainFirstBatteryCell();
                    return;
                }
                case "dry-ignition":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevShowDryIgnition();
                    return;
                }
                case "eva-menu":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevOpenEvaMenu();
                    return;
                }
                case "eva-flag-picker":
                {
                    // Uses the astronaut HUD node rather than the flight scene, and returns
                    // quietly when it is not found.
                    if (RequireNode<AstronautHud>(GetTree().Root) is not { } evaHud) return;
                    evaHud.DevOpenFlagPicker();
                    return;
                }
            }
            if (_shotAction.StartsWith("crew-rename:", StringComparison.Ordinal))
            {
                var variant = _shotAction["crew-rename:".Length..];
                // 'long' and 'cjk' build long names from fixed sample strings through
                // LongCrewName. Any other suffix, even an empty one, becomes the new name.
                var renamed = variant switch
                {
                    "long" => LongCrewName(CrewNameLatin),
                    "cjk"  => LongCrewName(CrewNameCjk),
                    _      => variant
                };
                var controller = FindFlightScene();
                // The chosen name is applied to every crew member, not only the active one.
                controller?.Controller.DevRenameAllCrew(renamed);
                return;
            }
            switch (_shotAction)
            {
                case "switch-to-craft":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevSwitchToFirstCraft();
                    return;
                }
                case "eva-exit":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevExitFirstCrew();
                    return;
                }
                case "eva-alone":
                    // These timers wait 0.4 s and 0.6 s after this call. Each lambda looks the
                    // flight scene up again when the timer fires rather than holding one found
                    // now.
                    GetTree().CreateTimer(0.4).Timeout += () =>
                        FindFlightScene()?.Controller.DevRemoveOtherVessels();
                    return;
                case "eva-build":
                // 'eva-build' and 'eva-draft' open the same draft after the same delay.
                case "eva-draft":
                    GetTree().CreateTimer(0.6).Timeout += () =>
                        FindFlightScene()?.Controller.DevOpenEvaDraft();
                    return;
            }
            if (_shotAction.StartsWith("eva-draft-preset:", StringComparison.Ordinal))
            {
                // The preset is kept in _draftPreset before the 0.8 s timer, because
                // DevOpenDraftPreset is attached as a method group with no argument and must read
                // it from the field.
                _draftPreset = _shotAction["eva-draft-preset:".Length..];
                GetTree().CreateTimer(0.8).Timeout += DevOpenDraftPreset;
                return;
            }
            if (_shotAction.StartsWith("eva-bag:", StringComparison.Ordinal))
            {
                // Kept in a local so the 0.6 s timer hands DevBagAll the text as it is now.
                var ids = _shotAction["eva-bag:".Length..];
                GetTree().CreateTimer(0.6).Timeout += () => DevBagAll(ids);
                return;
            }
            switch (_shotAction)
            {
                case "eva-free-parts":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    // Turns on free EVA parts; 'unlimited-resources' below sets the other dev flag
                    // the same way.
                    flight.Controller.DevSetFreeEvaParts(true);
                    return;
                }
                case "unlimited-resources":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevSetUnlimitedResources(true);
                    return;
                }
            }
            if (_shotAction.StartsWith("crew-manager"))
            {
                // 'crew-manager[:<int>[:<a>[:<b>]]]' uses 0 and empty strings as defaults. The
                // prefix has no colon, so any name starting with 'crew-manager' lands here.
                var parts = _shotAction.Split(':');
                var flight = FindFlightScene();
                if (flight == null) return;
                // int.Parse throws on a non-numeric second field instead of falling back to 0.
                flight.Controller.DevOpenCrewManager(
                    parts.Length > 1 ? int.Parse(parts[1]) : 0,
                    parts.Length > 2 ? parts[2] : "",
                    parts.Length > 3 ? parts[3] : "");
                return;
            }
            switch (_shotAction)
            {
                case "eva-sidearm":
                    // Draws the sidearm half a second after this call, looking the flight scene up
                    // when the timer fires.
                    GetTree().CreateTimer(0.5).Timeout += () =>
                        FindFlightScene()?.Controller.DevDrawSidearm();
                    return;
                case "eva-fire":
                    // Sixty shots, one every 0.1 s, starting after one second.
                    for (var eva = 0; eva < 60; eva++)
                    {
                        // Each loop pass gets its own delay, from 1.0 s for the first shot to 6.9
                        // s for the sixtieth. Each timer looks the flight scene up again when it
                        // fires.
                        var delay = 1.0 + eva * 0.1;
                        GetTree().CreateTimer(delay).Timeout += () =>
                            FindFlightScene()?.Controller.DevFireSidearm();
                    }
                    return;
                case "cabin-lights":
                    FindFlightScene()?.Controller.DevCabinLightsOn();
                    return;
                case "career-first-eva-target":
                    FindFlightScene()?.Controller.DevShowFirstEvaTargetGuidanceForShot();
                    return;
            }
            if (_shotAction.StartsWith("fixed-step:"))
            {
                // 'fixed-step:<seconds>' parses with double.Parse, which throws on bad text rather
                // than skipping the action.
                var stepText = _shotAction["fixed-step:".Length..];
                var step = double.Parse(stepText,
                    System.Globalization.CultureInfo.InvariantCulture);
                // Sets PerfProbe.SimulationStepSeconds and PerfProbe.Enabled through reflection.
                // Any step above zero turns the probe on, while 'fixed-step:0' stores 0 and turns
                // it off.
                typeof(PerfProbe).GetProperty("SimulationStepSeconds")!
                    .SetValue(null, step);
                typeof(PerfProbe).GetProperty("Enabled")!
                    .SetValue(null, step > 0.0);
                return;
            }
            if (_shotAction.StartsWith("nav-target:"))
            {
                // Needs both the map view's world and the flight scene. Map mode opens before the
                // nav target is set to the body id in the suffix.
                var world = FindMapView()?.Controller.World;
                var flight = FindFlightScene();
                if (world == null || flight == null) return;
                flight.Controller.ShowMapModeForDev();
                world.SetNavTargetBody(_shotAction["nav-target:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("craft-angle:"))
            {
                // Sets the craft's body angle in degrees and clears its spin.
                var world = FindMapView()?.Controller.World;
                // For example, 'craft-angle:90' sets the angle to about 1.5708 radians and zeroes
                // the angular velocity. A bad number, or a missing map world, does nothing.
                if (world == null || !double.TryParse(
                    _shotAction["craft-angle:".Length..],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var angleDegrees))
                {
                    return;
                }
                // Acts on the world's active vessel, with no check here that one exists.
                var state = world.ActiveVessel.State;
                state.Angle = angleDegrees * Math.PI / 180.0;
                state.AngularVelocity = 0;
                return;
            }
            if (_shotAction.StartsWith("engine-burn:"))
            {
                var world = FindMapView()?.Controller.World;
                if (world == null || !double.TryParse(
                    _shotAction["engine-burn:".Length..],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var burn))
                {
                    return;
                }
                var state = world.ActiveVessel.State;
                // Throttle is clamped to 0 to 1, and the engine turns on only for a positive
                // value. 'engine-burn:1.5' gives throttle 1 with the engine on; 'engine-burn:-0.2'
                // gives 0 with it off.
                state.Throttle = Math.Clamp(burn, 0, 1);
                state.EngineOn = burn > 0;
                return;
            }
            if (_shotAction.StartsWith("all-fire:"))
            {
                var world = FindMapView()?.Controller.World;
                if (world == null || !double.TryParse(_shotAction["all-fire:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var all))
                {
                    return;
                }
                var craft = world.ActiveVessel;
                // Switches the world to infinite fuel and tops off every tank on the active craft
                // before any engine is lit.
                world.InfiniteFuel = true;
                VesselFuel.TopOffAllTanks(craft);
                // Every solid motor on the blueprint is lit as well.
                if (craft.Blueprint is { } blueprint)
                {
                    foreach (var part in blueprint.Parts)
                    {
                        // Parts the catalog cannot resolve, or that have no engine, are skipped by
                        // the null checks.
                        var spec = PartCatalog.Resolve(part)?.Engine;
                        if (spec?.IsSolidMotor == true)
                        {
                            // Adds each solid motor's instance id to the craft's lit set.
                            craft.State.LitSolidIds.Add(part.InstanceId);
                        }
                    }
                }
                // Same clamp and on rule as 'engine-burn:'.
                craft.State.Throttle = Math.Clamp(all, 0, 1);
                craft.State.EngineOn = all > 0;
                return;
            }
            if (_shotAction.StartsWith("flame-freeze:"))
            {
                // Only 'flame-freeze:on' freezes the visual clock; any other suffix unfreezes it.
                VisualClock.DevFrozen = _shotAction == "flame-freeze:on";
                return;
            }
            if (_shotAction.StartsWith("flame-footprint:"))
            {
                // Only 'flame-footprint:full' turns on the full flame strip; any other suffix
                // turns it off.
                EngineFlameRenderer.DebugFullStrip = _shotAction == "flame-footprint:full";
                return;
            }
            if (_shotAction.StartsWith("craft-boost:"))
            {
                // Adds the given speed along the current velocity and takes the craft off rails.
                var world = FindMapView()?.Controller.World;
                if (world == null || !double.TryParse(
                        _shotAction["craft-boost:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var boost))
                {
                    return;
                }
                var craft = world.ActiveVessel;
                var velocity = craft.State.Velocity;
                // A zero-length velocity has no direction to scale, so the action stops here.
                if (velocity.Length <= 0) return;
                // Scales the velocity's own direction by the boost. Velocity (3, 4) has length 5,
                // so 'craft-boost:10' adds (3, 4) times 2 to give (9, 12), length 15.
                craft.State.Velocity = velocity + velocity * (boost / velocity.Length);
                craft.Rails = null;
                return;
            }
            switch (_shotAction)
            {
                case "switch-nav-target":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    // The '-alert' variant below passes true.
                    flight.Controller.DevSwitchToNavTarget(false);
                    return;
                }
                case "switch-nav-target-alert":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevSwitchToNavTarget(true);
                    return;
                }
            }
            if (_shotAction.StartsWith("teleport-structure:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Teleports to the structure id in the suffix.
                flight.Controller.TeleportToStructure(_shotAction["teleport-structure:".Length..]);
                return;
            }
            // Launch escape, fairing, SAS, rock handling, maneuver and HUD mode actions, each one
            // hook call skipped without a flight scene.
            switch (_shotAction)
            {
                case "launch-escape":
                    FindFlightScene()?.Controller.DevActivateLaunchEscape();
                    return;
                case "launch-escape-jettison":
                    FindFlightScene()?.Controller.DevJettisonLaunchEscape();
                    return;
                case "fairing-jettison":
                    FindFlightScene()?.Controller.DevJettisonFairing();
                    return;
                case "sas-menu":
                    FindFlightScene()?.Controller.DevOpenSasMenu();
                    return;
                case "rock-grab":
                    FindFlightScene()?.Controller.DevGrabRock();
                    return;
                case "rock-throw":
                    FindFlightScene()?.Controller.DevThrowRock();
                    return;
                case "maneuver-info":
                    FindFlightScene()?.Controller.DevOpenManeuverInfo();
                    return;
                case "failure-pill":
                    // The failure pill's '-rcs' variant passes true.
                    FindFlightScene()?.Controller.DevShowRecoveryPillForShot(false);
                    return;
                case "failure-pill-rcs":
                    FindFlightScene()?.Controller.DevShowRecoveryPillForShot(true);
                    return;
                case "hud-simple":
                    // 'hud-simple' and 'hud-windows' set the same flag to true and false.
                    FindFlightScene()?.Controller.DevSetHudSimple(true);
                    return;
                case "hud-windows":
                    FindFlightScene()?.Controller.DevSetHudSimple(false);
                    return;
                case "heat-warnings":
                    FindFlightScene()?.Controller.DevSeedHeatWarningsForShot();
                    return;
            }
            if (_shotAction.StartsWith("sas-mode:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Enum names match in any letter case because ignoreCase is true. An unknown name
                // is ignored, although the flight-scene lookup has already run.
                if (Enum.TryParse<SasHoldMode>(_shotAction["sas-mode:".Length..], true, out var sasMode))
                {
                    flight.Controller.DevRequestSasMode(sasMode);
                }
                return;
            }
            if (_shotAction is "manual-nav:on" or "manual-nav:off")
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                flight.Controller.DevSetManualNavigation(_shotAction == "manual-nav:on");
                return;
            }
            if (_shotAction.StartsWith("sas-offset:"))
            {
                // Degrees go to DevRequestSasOffset unchanged, and an unparsable value does
                // nothing.
                if (double.TryParse(_shotAction["sas-offset:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var degrees))
                {
                    var flight = FindFlightScene();
                    flight?.Controller.DevRequestSasOffset(degrees);
                }
                return;
            }
            if (_shotAction.StartsWith("station-cmd:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Four command words map to StationCommand values. The station manager opens
                // before the command runs, and an unknown word does nothing.
                StationCommand? command = _shotAction["station-cmd:".Length..] switch
                {
                    "opensolar" => StationCommand.OpenAllSolarPanels,
                    "closesolar" => StationCommand.CloseAllSolarPanels,
                    "enableengines" => StationCommand.EnableAllEngines,
                    "disableengines" => StationCommand.DisableAllEngines,
                    _ => null
                };
                if (command is { } resolved)
                {
                    flight.Controller.DevOpenStationManager();
                    flight.Controller.DevStationCommand(resolved);
                }
                return;
            }
            if (_shotAction.StartsWith("ground-look:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                var style = System.Globalization.CultureInfo.InvariantCulture;
                // 'ground-look:<a>,<b>[,<zoom>]' parses with double.Parse, so a malformed number
                // throws instead of being ignored.
                var parts = _shotAction["ground-look:".Length..].Split(',');
                // An optional third value sets the zoom first.
                if (parts.Length >= 3)
                {
                    flight.Controller.DevSetEffectiveZoom(
                        double.Parse(parts[2], style));
                }
                flight.Controller.DevGroundLook(
                    double.Parse(parts[0], style),
                    double.Parse(parts[1], style));
                return;
            }
            if (_shotAction.StartsWith("flight-pan:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                var style = System.Globalization.CultureInfo.InvariantCulture;
                var parts = _shotAction["flight-pan:".Length..].Split(',');
                // 'flight-pan:<yaw>,<pitch>[,<zoom>]'. The zoom is applied before the free look,
                // and only when it is positive. If yaw or pitch fails to parse, nothing changes.
                if (parts.Length >= 2
                    && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, style, out var yaw)
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, style, out var pitch))
                {
                    if (parts.Length >= 3
                        && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, style, out var zoom) && zoom > 0)
                    {
                        flight.Controller.DevSetEffectiveZoom(zoom);
                    }
                    flight.Controller.DevSetFreeLook(yaw, pitch);
                }
                return;
            }
            switch (_shotAction)
            {
                case "fairing-peek":
                    // 'fairing-peek' passes true and 'fairing-menu' passes false to the same hook.
                    FindFlightScene()?.Controller.DevFairingHold(true);
                    return;
                case "fairing-menu":
                    FindFlightScene()?.Controller.DevFairingHold(false);
                    return;
            }
            if (_shotAction.StartsWith("star-look:"))
            {
                // ApplyStarLook receives the whole action, prefix included.
                ApplyStarLook(_shotAction);
                return;
            }
            if (_shotAction.StartsWith("water-zoom-sweep:"))
            {
                var style = System.Globalization.CultureInfo.InvariantCulture;
                // 'water-zoom-sweep:<from>:<to>:<frames>:<folder>[:<wheelEvery>[:<panY>]]'. At
                // least four fields must be present, and every number uses Parse, so malformed
                // input throws.
                var spec = _shotAction["water-zoom-sweep:".Length..].Split(':');
                // The output folder is created under AppPaths.Root/sweep before the sweep node
                // exists.
                var dir = Path.Combine(AppPaths.Root, "sweep", spec[3]);
                Directory.CreateDirectory(dir);
                var sweep = new WaterZoomSweep
                {
                    From = double.Parse(spec[0], style),
                    To = double.Parse(spec[1], style),
                    Frames = int.Parse(spec[2], style),
                    Directory = dir,
                    WheelEvery = spec.Length > 4 ? int.Parse(spec[4], style) : 0,
                    PanY = spec.Length > 5 ? float.Parse(spec[5], style) : 0f,
                };
                ((Godot.Node)GetTree().Root).AddChild(sweep);
                return;
            }
            if (_shotAction.StartsWith("flight-zoom:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Only a positive zoom is applied.
                if (double.TryParse(_shotAction["flight-zoom:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var zoom) && zoom > 0)
                {
                    flight.Controller.DevSetEffectiveZoom(zoom);
                }
                return;
            }
            if (_shotAction.StartsWith("planet-scale:"))
            {
                // 'default' hands the scale back to the normal policy.
                var raw = _shotAction["planet-scale:".Length..];
                // NaN stands for 'no override'. Any other text is parsed with the invariant
                // culture and throws if malformed.
                PerfProbe.PlanetScaleOverride = raw == "default"
                    ? double.NaN
                    : double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (_shotAction.StartsWith("full-ocean:"))
            {
                // Any suffix ending in '1' turns full ocean shading on, and anything else turns it
                // off.
                PerfProbe.FullOceanShading = _shotAction.EndsWith("1");
                var waterBodies = new List<WaterPlanetVisual>();
                FindNodes(GetTree().Root, waterBodies);
                // Every WaterPlanetVisual in the tree reapplies its far shading right away after
                // the flag changes.
                foreach (var body in waterBodies) body.ReapplyFarShading();
                return;
            }
            if (_shotAction == "freecam-off")
            {
                // Turns the free camera off; the arming form follows.
                FindFlightScene()?.Controller.DevFreeCamera(false);
                return;
            }
            if (_shotAction is "freecam" || _shotAction.StartsWith("freecam:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                var style = System.Globalization.CultureInfo.InvariantCulture;
                // 'freecam' alone only arms the camera. 'freecam:10:-5:2' arms it, sets zoom 2,
                // then pans to (10, -5). A single value such as 'freecam:10' only arms.
                var parts = _shotAction.Length > "freecam:".Length
                    ? _shotAction["freecam:".Length..].Split(':')
                    : Array.Empty<string>();
                // Arm the free camera first, then optionally zoom and pan it.
                flight.Controller.DevFreeCamera(true);
                if (parts.Length > 2)
                {
                    flight.Controller.DevSetEffectiveZoom(
                        double.Parse(parts[2], style));
                }
                if (parts.Length > 1)
                {
                    flight.Controller.DevFreeCamera(true,
                        float.Parse(parts[0], style), float.Parse(parts[1], style));
                }
                return;
            }
            if (_shotAction.StartsWith("water-view:")
                || _shotAction.StartsWith("water-coast:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // 'water-view:<bearing>:a:b[:map[:radius]]'; 'water-coast:' takes an octave instead of a bearing.
                var coast = _shotAction.StartsWith("water-coast:");
                // 'water-coast:' first turns an octave into a bearing through DevWaterCoast. That
                // bearing then serves both the view and the optional free-look offset.
                var spec = _shotAction[(coast ? "water-coast:" : "water-view:").Length..].Split(':');
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                var bearing = coast
                    ? flight.Controller.DevWaterCoast(int.Parse(spec[0], culture))
                    : double.Parse(spec[0], culture);
                // Prints the hook's result. The fourth field set to 'map' turns on the last flag.
                GD.Print("[ui-inspection] water view: "
                    + flight.Controller.DevWaterView(bearing,
                        double.Parse(spec[1], culture),
                        double.Parse(spec[2], culture),
                        spec.Length > 3 && spec[3] == "map"));
                if (spec.Length > 4)
                {
                    var radius = double.Parse(spec[4], culture);
                    // The offset points opposite the bearing: bearing 0 with radius 10 gives (-10,
                    // 0).
                    flight.Controller.DevSetFreeLook(
                        -Math.Cos(bearing) * radius, -Math.Sin(bearing) * radius);
                }
                return;
            }
            if (_shotAction == "part-temps")
            {
                // Prints the probe state, or an empty value when there is no flight scene.
                GD.Print("[ui-inspection] part temps: "
                    + FindFlightScene()?.Controller.DevWaterProbeState());
                return;
            }
            if (_shotAction.StartsWith("heat-parts:") || _shotAction.StartsWith("water-step:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                var isHeat = _shotAction.StartsWith("heat-parts:");
                // Both prefixes parse one number with double.Parse and print the hook's result.
                // 'heat-parts:' heats the active vessel and 'water-step:' steps the water, each
                // for that amount.
                var simulate = double.Parse(
                    _shotAction[(isHeat ? "heat-parts:" : "water-step:").Length..], culture);
                GD.Print($"[ui-inspection] {(isHeat ? "heated: " : "water step: ")}"
                    + (isHeat ? flight.Controller.DevHeatActiveVessel(simulate)
                              : flight.Controller.DevWaterStep(simulate)));
                return;
            }
            if (_shotAction.StartsWith("light-angle:"))
            {
                // Light direction in degrees; 'off' clears the override.
                var text = _shotAction["light-angle:".Length..];
                // 'light-angle:45' sets about 0.785 radians, and 'off' clears the override to
                // null.
                PlanetVisualController.DevLightAngleRad = text == "off" ? null
                    : double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)
                        * Math.PI / 180.0;
                return;
            }
            if (_shotAction.StartsWith("plumes:"))
            {
                // 'off' and 'on' hide or show plumes. 'all' forces every plume active. 'live'
                // undoes that and resets the solo index to -1. 'solo:<n>' picks one plume.
                // 'clock:<t>' sets the plume clock and 'clock:none' clears it. Unknown words do
                // nothing.
                var text = _shotAction["plumes:".Length..];
                if (text == "off")
                {
                    PlanetVisualController.DevPlumesHidden = true;
                }
                else if (text == "on")
                {
                    PlanetVisualController.DevPlumesHidden = false;
                }
                else if (text == "all")
                {
                    PlanetVisualController.DevPlumesAllActive = true;
                }
                else if (text == "live")
                {
                    PlanetVisualController.DevPlumesAllActive = false;
                    PlanetVisualController.DevPlumeSolo = -1;
                }
                else if (text.StartsWith("solo:"))
                {
                    // 'solo:' uses int.Parse, so a non-integer throws.
                    PlanetVisualController.DevPlumeSolo = int.Parse(
                        text["solo:".Length..],
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (text.StartsWith("clock:"))
                {
                    var value = text["clock:".Length..];
                    PlanetVisualController.DevPlumeClock = value == "none" ? null
                        : double.Parse(value,
                            System.Globalization.CultureInfo.InvariantCulture);
                }
                return;
            }
            if (_shotAction.StartsWith("day-night:"))
            {
                // Only 'day-night:on' enables day-night lighting, and any other suffix disables
                // it. Nothing changes without a Bootstrap instance.
                var app = Bootstrap.Instance;
                if (app != null)
                {
                    app.Settings.DayNightLighting =
                        _shotAction["day-night:".Length..] == "on";
                }
                return;
            }
            if (_shotAction.StartsWith("free-look:"))
            {
                // Pans the flight camera off the ship by 'factor' of its own position.
                var flight = FindFlightScene();
                if (flight == null) return;
                // Parses with double.Parse, so bad text throws.
                var factor = double.Parse(_shotAction["free-look:".Length..],
                    System.Globalization.CultureInfo.InvariantCulture);
                var self = flight.Controller.DevActiveVesselPosition;
                // Position (100, -40) with 'free-look:0.5' pans by (-50, 20).
                flight.Controller.DevSetFreeLook(-self.X * factor, -self.Y * factor);
                return;
            }
            if (_shotAction.StartsWith("light-local:"))
            {
                // The ship's own direction from the body, turned by this many degrees.
                var flight = FindFlightScene();
                if (flight == null) return;
                var self = flight.Controller.DevActiveVesselPosition;
                // A position of (0, 5) gives atan2 of π/2, and 'light-local:90' adds another π/2,
                // giving π.
                PlanetVisualController.DevLightAngleRad = Math.Atan2(self.Y, self.X)
                    + double.Parse(_shotAction["light-local:".Length..],
                        System.Globalization.CultureInfo.InvariantCulture)
                    * Math.PI / 180.0;
                return;
            }
            if (_shotAction == "planet-paints")
            {
                var visuals = new List<PlanetVisual>();
                FindNodes(GetTree().Root, visuals);
                // Prints the paint count of each visible PlanetVisual, with its body id; hidden
                // ones are skipped.
                foreach (var visual in visuals)
                {
                    if (!visual.Visible) continue;
                    GD.Print($"[ui-inspection] planet paints {visual.Controller.Body?.Id}:" +
                             $" {visual.Controller.PaintCount}");
                }
                return;
            }
            if (_shotAction.StartsWith("water-material-body:"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // Passes the body id in the suffix to DevWaterMaterialBody.
                flight.Controller.DevWaterMaterialBody(
                    _shotAction["water-material-body:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("rewind:"))
            {
                // Rewinds in place, then reports whether the HUD-bound craft is still the active vessel.
                var flight = FindFlightScene();
                if (flight == null) return;
                // Zero, negative or unparsable seconds return without rewinding.
                if (!double.TryParse(_shotAction["rewind:".Length..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var seconds) || seconds <= 0)
                {
                    return;
                }
                // After rewinding, reads the flight scene's private _world and _controls fields,
                // and _activeVessel inside the controls, through reflection.
                var applied = flight.Controller.Rewind(seconds);
                var type = flight.GetType();
                var world = (WorldState?)type
                    .GetField("_world", System.Reflection.BindingFlags.NonPublic
                                        | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(flight);
                var controls = type
                    .GetField("_controls", System.Reflection.BindingFlags.NonPublic
                                           | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(flight);
                var bound = controls?.GetType()
                    .GetField("_activeVessel", System.Reflection.BindingFlags.NonPublic
                                               | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(controls);
                var active = world?.ActiveVessel;
                // Prints the rewind result and whether the controls' vessel is the same object as
                // the world's active vessel. A missing field or vessel makes the comparison false.
                GD.Print($"[ui-inspection] rewind({seconds:0.##}s) -> {applied}, "
                    + "hud-bound-matches-active: " + (bound != null && bound == (object?)active));
                return;
            }
            if (_shotAction.StartsWith("map-body-info:"))
            {
                var flight = FindFlightScene();
                var world = FindMapView()?.Controller.World;
                // Looks the body up by id in the map world's solar system. A bad id, or a missing
                // flight or map, fails the run.
                var body = world?.SolarSystem.TryById(
                    _shotAction["map-body-info:".Length..]);
                if (flight == null || world == null || body == null)
                {
                    Fail($"UI inspection: bad map-body-info action '{_shotAction}'.");
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                // The panel is shown under the map view's parent, with the world's solar system
                // and world.
                BodyInfoPanel.Show(body, FindMapView()!.GetParent(),
                    world.SolarSystem, world);
                return;
            }
            if (_shotAction == "map-body-info")
            {
                var flight = FindFlightScene();
                var mapView = FindMapView();
                if (flight == null || mapView == null)
                {
                    Fail("UI inspection: no flight/map for map-body-info");
                    return;
                }
                flight.Controller.ShowMapModeForDev();
                var world = mapView.Controller.World;
                // Without an id the panel shows the active vessel's primary body.
                BodyInfoPanel.Show(world.ActiveVessel.PrimaryBody, mapView.GetParent(),
                    world.SolarSystem, world);
                return;
            }
            if (_shotAction.StartsWith("colony-survey:"))
            {
                // Marks a body surveyed, reveals every deposit and samples both default depths.
                var world = FindMapView()?.Controller.World;
                var body = world?.SolarSystem.TryById(
                    _shotAction["colony-survey:".Length..]);
                if (world == null || body == null)
                {
                    Fail($"UI inspection: bad colony-survey action '{_shotAction}'.");
                    return;
                }
                // Marks the body surveyed first, then reveals each deposit ResourceDeposits lists
                // for it.
                world.Survey.MarkSurveyed(body.Id);
                foreach (var deposit in ResourceDeposits.Of(body))
                {
                    world.Survey.Reveal(deposit);
                }
                // Marks sampling for indexes 0 and 1.
                world.Survey.MarkSampled(body.Id, 0);
                world.Survey.MarkSampled(body.Id, 1);
                return;
            }
            if (_shotAction.StartsWith("survey-tap:"))
            {
                // The survey-tap, colony-build and colony-share names below return with no work,
                // which keeps them out of the unknown-action failure.
                return;
            }
            if (_shotAction == "colony-build")
            {
                return;
            }
            if (_shotAction.StartsWith("colony-share:", StringComparison.Ordinal))
            {
                return;
            }
            if (_shotAction.StartsWith("sheet-key-drag", StringComparison.Ordinal))
            {
                // The suffix after 'sheet-key-drag:' is optional and becomes an empty string when
                // absent.
                var argument = _shotAction.Length > "sheet-key-drag:".Length
                    ? _shotAction["sheet-key-drag:".Length..] : "";
                // SheetKeyDragCheck.Run gets this node, the argument and Fail as its error
                // callback.
                SheetKeyDragCheck.Run(this, argument, message => Fail(message));
                return;
            }
            switch (_shotAction)
            {
                case "colony-pad-blocker":
                    return;
                case "survey-status":
                    // Reports survey status one second after this call, looking the flight scene
                    // up when the timer fires.
                    GetTree().CreateTimer(1.0).Timeout += () =>
                        FindFlightScene()?.Controller.DevSurveyStatus();
                    return;
                case "colony-refuel":
                    return;
                case "mine-feedback":
                    return;
            }
            if (_shotAction.StartsWith("colony-survey-system:"))
            {
                var world = FindMapView()?.Controller.World;
                // Marks a whole star system surveyed under the key 'system:<id>'.
                world?.Survey.MarkSurveyed(
                    "system:" + _shotAction["colony-survey-system:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "map-body-sheet":
                case "map-vessel-sheet":
                {
                    var flight = FindFlightScene();
                    var mapView = FindMapView();
                    if (flight == null || mapView == null)
                    {
                        Fail($"UI inspection: no flight/map for {_shotAction}");
                        return;
                    }
                    flight.Controller.ShowMapModeForDev();
                    if (_shotAction == "map-body-sheet")
                    {
                        // The body sheet reads an optional body id from the RF_SHEET_BODY
                        // environment variable. When it is unset or empty, the hook's own default
                        // body is used.
                        var bodyId = System.Environment.GetEnvironmentVariable("RF_SHEET_BODY");
                        if (bodyId is { Length: > 0 })
                            mapView.Controller.DevOpenBodyTapSheet(bodyId);
                        else
                            mapView.Controller.DevOpenBodyTapSheet();
                    }
                    else
                    {
                        mapView.Controller.DevOpenVesselTapSheet();
                    }
                    return;
                }
                case "map-orbit-hover":
                {
                    var flight = FindFlightScene();
                    // The map view is looked up only when a flight scene exists.
                    var mapView = flight == null ? null : FindMapView();
                    if (flight == null || mapView == null)
                    {
                        Fail("UI inspection: no MapView for map-orbit-hover");
                        return;
                    }
                    flight.Controller.ShowMapModeForDev();
                    // Sets orbit hover to 0.25 after the map opens.
                    mapView.Controller.DevSetOrbitHover(0.25);
                    return;
                }
                case "map-staging-outside-click":
                {
                    // A press and release at the centre of the map view.
                    var mapView = FindMapView();
                    if (mapView == null)
                    {
                        Fail("UI inspection: no MapView for map-staging-outside-click");
                        return;
                    }
                    // The centre is taken from the map view's viewport rectangle. The two events
                    // go through Input.ParseInputEvent, so they follow the normal input path.
                    var point = ((CanvasItem)mapView).GetViewportRect().Size * 0.5f;
                    var release = new InputEventMouseButton { ButtonIndex = MouseButton.Left };
                    release.Position = point;
                    release.Pressed = true;
                    Input.ParseInputEvent(release);
                    var releasePress = new InputEventMouseButton { ButtonIndex = MouseButton.Left };
                    releasePress.Position = point;
                    releasePress.Pressed = false;
                    Input.ParseInputEvent(releasePress);
                    return;
                }
                case "map-filter":
                {
                    var flight = FindFlightScene();
                    if (flight == null) { Fail("UI inspection: no FlightScene for map-filter"); return; }
                    flight.Controller.ShowMapModeForDev();
                    // Both the filter and gravity menus open only after map mode is on.
                    flight.Controller.DevOpenMapFilterMenu();
                    return;
                }
                case "map-gravity":
                {
                    var flight = FindFlightScene();
                    if (flight == null) { Fail("UI inspection: no FlightScene for map-gravity"); return; }
                    flight.Controller.ShowMapModeForDev();
                    flight.Controller.DevOpenMapGravityMenu();
                    return;
                }
            }
            if (_shotAction.StartsWith("builder-launch-target-other:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    Fail($"UI inspection: no BuilderScene for {_shotAction}");
                    return;
                }
                // 'builder-launch-target-other:<system>[|<surveyedId>]'.
                var argument = _shotAction["builder-launch-target-other:".Length..];
                // Splits at the first '|'. Without a bar the whole argument is the system and null
                // goes second.
                var bar = argument.IndexOf('|');
                builder.DevOpenSpawnOtherSystems(
                    bar < 0 ? argument : argument[..bar],
                    bar < 0 ? null : argument[(bar + 1)..]);
                return;
            }
            switch (_shotAction)
            {
                case "builder-launch-target":
                case "builder-launch-target-orbit":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) { Fail($"UI inspection: no BuilderScene for {_shotAction}"); return; }
                    // The orbit name opens the orbit spawn dialog; the other opens the body spawn
                    // dialog.
                    if (_shotAction == "builder-launch-target-orbit")
                    {
                        builder.DevOpenSpawnOrbitDialog();
                    }
                    else
                    {
                        builder.DevOpenSpawnBodyDialog();
                    }
                    return;
                }
                case "menu-settings":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevOpenSettings();
                    return;
                }
                case "menu-multiplayer":
                case "menu-multiplayer-host":
                case "menu-multiplayer-join":
                case "menu-multiplayer-address":
                case "menu-connection-test":
                case "menu-connection-test-sample":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    // Picks the multiplayer view index by name: host 1, join 2, address 3,
                    // connection test 6, connection test sample 7, and 0 for plain
                    // 'menu-multiplayer'.
                    m?.DevOpenMultiplayer(_shotAction switch
                    {
                        "menu-multiplayer-host" => 1,
                        "menu-multiplayer-join" => 2,
                        "menu-multiplayer-address" => 3,
                        "menu-connection-test" => 6,
                        "menu-connection-test-sample" => 7,
                        _ => 0
                    });
                    return;
                }
            }
            if (_shotAction.StartsWith("mp-host-direct:", StringComparison.Ordinal))
            {
                // Split into at most three fields, so a name may contain colons.
                // 'mp-host-direct:7777:My World' passes 'My World' and 7777. A non-numeric port or
                // a missing name does nothing.
                var hostParts = _shotAction.Split(':', 3);
                if (hostParts.Length == 3 && int.TryParse(hostParts[1], out var hostPort))
                {
                    var menu = RequireNode<MainMenu>(GetTree().Root);
                    menu?.DevHostDirect(hostParts[2], hostPort);
                }
                return;
            }
            if (_shotAction.StartsWith("mp-join-direct:", StringComparison.Ordinal))
            {
                var menu = RequireNode<MainMenu>(GetTree().Root);
                // Everything after the prefix goes to DevJoinDirect unchanged.
                menu?.DevJoinDirect(
                    _shotAction["mp-join-direct:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "menu-debug":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevOpenDebug();
                    return;
                }
                case "menu-play":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevOpenPlay();
                    return;
                }
                case "menu-licenses":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevOpenLicenses();
                    return;
                }
                case "menu-shader-lab":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    // Opens the shader lab with no file; 'menu-shader-editor' opens it on
                    // 'builder_grid.gdshader'.
                    m?.DevOpenShaderLab(null);
                    return;
                }
                case "menu-shader-editor":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevOpenShaderLab("builder_grid.gdshader");
                    return;
                }
                case "menu-reentry-heavy":
                case "menu-reentry":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    // Only the heavy variant passes true.
                    m?.DevOpenReentryDebug(_shotAction == "menu-reentry-heavy");
                    return;
                }
                case "menu-quit-confirm":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    m?.DevPressEscape();
                    return;
                }
                case "menu-parachutes":
                case "menu-parachutes-full":
                {
                    var m = RequireNode<MainMenu>(GetTree().Root);
                    // The full variant passes 0 and the other passes -1.
                    m?.DevOpenParachuteLab(
                        _shotAction == "menu-parachutes-full" ? 0 : -1);
                    return;
                }
                case "flight-autostage":
                case "flight-staging-edit":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Only the edit variant passes true.
                    controller.Controller.DevAutoStage(_shotAction == "flight-staging-edit");
                    return;
                }
                case "flight-staging-open":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // The open and empty drawer names pass true and false to the same hook.
                    controller.Controller.DevOpenStagingDrawer(true);
                    return;
                }
                case "flight-staging-authored-open":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevOpenAuthoredStagingDrawer();
                    return;
                }
                case "flight-staging-empty":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevOpenStagingDrawer(false);
                    return;
                }
                case "flight-staging-add":
                    // The plain name adds three empty stages. 'flight-staging-add:<n>' below adds
                    // n when n is positive.
                    FindFlightScene()?.Controller.DevStagingAddEmpty(3);
                    return;
            }
            if (_shotAction.StartsWith("flight-staging-add:"))
            {
                // Zero, negative or non-numeric counts add nothing.
                if (int.TryParse(_shotAction["flight-staging-add:".Length..],
                        out var stageCount) && stageCount > 0)
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevStagingAddEmpty(stageCount);
                }
                return;
            }
            switch (_shotAction)
            {
                case "fts-stage":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevStageAndFireFlightTermination();
                    return;
                }
                case "fts-stage-ready":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevPrepareFlightTerminationStage();
                    return;
                }
                case "stage-next":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevPressStage(1);
                    return;
                }
                case "maneuver-node":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Two fixed presets of DevPlaceManeuverNode arguments. 'node-burn' differs in
                    // every value and passes true for its boolean.
                    controller.Controller.DevPlaceManeuverNode(240, 180, 0.0, false, 0.0);
                    return;
                }
                case "node-burn":
                {
                    var flight = FindFlightScene();
                    if (flight == null) return;
                    flight.Controller.DevPlaceManeuverNode(20.0, 600.0, 40.0, true, 4.0);
                    return;
                }
                case "deck-reset":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevResetDeck();
                    return;
                }
            }
            if (_shotAction.StartsWith("ui-size:", StringComparison.Ordinal))
            {
                // 'ui-size:125' applies a live UI scale of 1.25. A non-integer or a missing
                // Bootstrap instance does nothing.
                if (int.TryParse(_shotAction["ui-size:".Length..], out var percent))
                {
                    var app = Bootstrap.Instance;
                    if (app == null)
                    {
                        return;
                    }
                    app.ApplyUiScaleLive(percent / 100.0);
                }
                return;
            }
            if (_shotAction.StartsWith("deck-scale:", StringComparison.Ordinal))
            {
                if (int.TryParse(_shotAction["deck-scale:".Length..], out var percent))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // The deck scale percent is passed as the integer itself, not divided.
                    controller.Controller.DevSetDeckScale(percent);
                }
                return;
            }
            if (_shotAction.StartsWith("deck-grip:", StringComparison.Ordinal))
            {
                // 'deck-grip:<window>:<x>:<y>' needs all three fields, with x and y as floats.
                // 'deck-size:' and 'deck-pin:' below take the same shape with doubles.
                var parts = _shotAction["deck-grip:".Length..].Split(':');
                if (parts.Length == 3
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevGripDeckWindow(parts[0], x, y);
                }
                return;
            }
            if (_shotAction.StartsWith("deck-size:", StringComparison.Ordinal))
            {
                var parts = _shotAction["deck-size:".Length..].Split(':');
                if (parts.Length == 3
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevResizeDeckWindow(parts[0], x, y);
                }
                return;
            }
            if (_shotAction.StartsWith("fuel-scroll:", StringComparison.Ordinal))
            {
                if (int.TryParse(_shotAction["fuel-scroll:".Length..], out var step))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Scrolls the fuel rows by the integer step.
                    controller.Controller.DevScrollFuelRows(step);
                }
                return;
            }
            if (_shotAction.StartsWith("deck-hide:", StringComparison.Ordinal))
            {
                var controller = FindFlightScene();
                if (controller == null) return;
                // Hides the comma-separated windows; 'deck-show:' below shows them again.
                controller.Controller.DevHideDeckWindows(
                    _shotAction["deck-hide:".Length..].Split(','));
                return;
            }
            if (_shotAction.StartsWith("deck-pin:", StringComparison.Ordinal))
            {
                var parts = _shotAction["deck-pin:".Length..].Split(':');
                if (parts.Length == 3
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    var controller = FindFlightScene();
                    if (controller == null) { return; }
                    controller.Controller.DevPinDeckWindow(parts[0], x, y);
                }
                return;
            }
            if (_shotAction.StartsWith("deck-show:", StringComparison.Ordinal))
            {
                var controller = FindFlightScene();
                if (controller == null) return;
                controller.Controller.DevShowDeckWindows(
                    _shotAction["deck-show:".Length..].Split(','));
                return;
            }
            if (_shotAction.StartsWith("stage-fire:"))
            {
                // 'stage-fire:2:3' fires two stages, then turns collider debug on and zooms to 3.
                // The zoom field is optional, and zero or a negative value skips both collider
                // debug and zoom.
                var parts = _shotAction["stage-fire:".Length..].Split(':');
                var controller = FindFlightScene();
                if (controller != null && int.TryParse(parts[0], out var count))
                {
                    controller.Controller.DevFireStages(count);
                    if (parts.Length >= 2
                        && double.TryParse(parts[1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var fireZoom) && fireZoom > 0)
                    {
                        controller.Controller.DevSetDebugColliders(true);
                        controller.Controller.DevSetEffectiveZoom(fireZoom);
                    }
                }
                return;
            }
            if (_shotAction.StartsWith("parachutes:"))
            {
                // 'parachutes:<seconds>' takes an integer; a non-integer does nothing.
                if (int.TryParse(_shotAction["parachutes:".Length..], out var seconds))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevAdvanceParachutes(seconds);
                }
                return;
            }
            if (_shotAction.StartsWith("chute-hold:"))
            {
                var controller = FindFlightScene();
                if (controller == null) return;
                // Comma fields by position: 0 is the parachute advance (truncated to int), 1 the
                // first argument of the delayed hold, 2 pitch, 3 yaw and 5 zoom. Position 4 is not
                // read, and a missing or bad field reads as 0.
                var args = _shotAction["chute-hold:".Length..].Split(',');
                double ChuteHold(int index, double fallback = 0)
                    => index < args.Length && double.TryParse(args[index],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var value) ? value : fallback;
                controller.Controller.DevAdvanceParachutes((int)ChuteHold(0));
                var holdPitch = ChuteHold(2);
                var holdYaw = ChuteHold(3);
                // The hold is set only when pitch is non-zero or yaw is positive, and its last
                // flag is true only for positive yaw. For example, 'chute-hold:4,1.5,0.2' advances
                // 4 and holds pitch 0.2 after 1.5 with yaw 0 and the flag false.
                if (holdPitch != 0 || holdYaw > 0)
                {
                    controller.Controller.DevHoldControlAfter(ChuteHold(1),
                        0, 0, holdPitch, holdYaw, holdYaw > 0);
                }
                var chuteZoom = ChuteHold(5);
                if (chuteZoom > 0)
                {
                    controller.Controller.DevSetEffectiveZoom(chuteZoom);
                }
                return;
            }
            if (_shotAction.StartsWith("bomb-tap:"))
            {
                var controller = FindFlightScene();
                if (controller == null)
                {
                    Fail("UI inspection: no FlightScene for bomb-tap");
                    return;
                }
                var bombSpec = _shotAction["bomb-tap:".Length..].Split(',');
                // The lead comes from the first field, or 3.0 when it does not parse, so
                // 'bomb-tap:' alone waits 3.0.
                var bombLead = bombSpec.Length >= 1
                               && double.TryParse(bombSpec[0],
                                       System.Globalization.NumberStyles.Float,
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       out var bombArgument)
                    ? bombArgument
                    : 3.0;
                controller.Controller.DevDetonateFirstBombAfter(bombLead);
                return;
            }
            if (_shotAction.StartsWith("drill-dig:"))
            {
                var controller = FindFlightScene();
                if (controller == null)
                {
                    Fail("UI inspection: no FlightScene for drill-dig");
                    return;
                }
                var spool = _shotAction["drill-dig:".Length..].Split(',');
                // The delay comes from the first field, 2.0 by default. The second field is not
                // read, and a positive third field sets the zoom.
                var coast = spool.Length >= 1
                            && double.TryParse(spool[0],
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var coastArgument)
                    ? coastArgument
                    : 2.0;
                controller.Controller.DevStartDrillsAfter(coast);
                if (spool.Length >= 3
                    && double.TryParse(spool[2],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var depthZoom) && depthZoom > 0)
                {
                    controller.Controller.DevSetEffectiveZoom(depthZoom);
                }
                return;
            }
            if (_shotAction.StartsWith("deploy-part:"))
            {
                var controller = FindFlightScene();
                var id = _shotAction["deploy-part:".Length..];
                // 'deploy-part:all' toggles every deployable; any other suffix toggles that one
                // id.
                if (id == "all")
                {
                    controller?.Controller.DevToggleAllDeployables();
                }
                else
                {
                    controller?.Controller.DevToggleDeployable(id);
                }
                return;
            }
            switch (_shotAction)
            {
                case "debug-colliders:on":
                case "debug-colliders:off":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Only the ':on' form passes true.
                    controller.Controller.DevSetDebugColliders(_shotAction.EndsWith(":on"));
                    return;
                }
                case "toggle-deployables-clean":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevForceAllDeployablesOpenForShot();
                    return;
                }
            }
            // Reached after 'deploy-part:' and the exact names above, so any other name starting
            // with 'deploy-all' lands here. It turns colliders on and toggles every deployable,
            // and a positive third colon field such as 'deploy-all:x:2' zooms to 2.
            if (_shotAction.StartsWith("deploy-all"))
            {
                var flight = FindFlightScene();
                if (flight != null)
                {
                    flight.Controller.DevSetDebugColliders(true);
                    flight.Controller.DevToggleAllDeployables();
                    var parts = _shotAction.Split(':');
                    if (parts.Length >= 3
                        && double.TryParse(parts[2],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var dAllZoom) && dAllZoom > 0)
                    {
                        flight.Controller.DevSetEffectiveZoom(dAllZoom);
                    }
                }
                return;
            }
            if (_shotAction.StartsWith("joint-angle:"))
            {
                // Poses the joints to the parsed angle; a bad number does nothing.
                if (double.TryParse(_shotAction["joint-angle:".Length..],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var angle))
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    controller.Controller.DevPoseJoints(angle);
                }
                return;
            }
            if (_shotAction == "cargo-open")
            {
                var controller = FindFlightScene();
                if (controller == null) return;
                controller.Controller.DevToggleCargoBays();
                return;
            }
            if (_shotAction == "comm-on"
                || _shotAction.StartsWith("comm-on:"))
            {
                // 'comm-on[:<count>[:<max>]]'.
                var parts = _shotAction.Split(':');
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                double? count = parts.Length > 1
                    && double.TryParse(parts[1],
                        System.Globalization.NumberStyles.Float, culture, out var parsedCount)
                    ? parsedCount : null;
                var max = parts.Length > 2
                    && double.TryParse(parts[2],
                        System.Globalization.NumberStyles.Float, culture, out var m)
                    ? m : 400000.0;
                var controller = FindFlightScene();
                if (controller == null) return;
                controller.Controller.DevCommNetwork(count, max);
                return;
            }
            if (_shotAction == "vessel-appearance")
            {
                var controller = FindFlightScene();
                if (controller == null) return;
                controller.Controller.DevOpenVesselAppearance();
                return;
            }
            if (_shotAction.StartsWith("builder-tab:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // Selects the palette tab named in the suffix.
                builder.DevSelectPaletteTab(_shotAction["builder-tab:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-part-search"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // 'builder-part-search' and 'builder-part-search:' both search for the empty
                // string.
                builder.DevOpenPartSearch(_shotAction.Length > "builder-part-search:".Length
                    ? _shotAction["builder-part-search:".Length..] : "");
                return;
            }
            if (_shotAction.StartsWith("builder-find-part:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevFindPart(_shotAction["builder-find-part:".Length..]);
                return;
            }
            if (_shotAction == "builder-palette-horizontal-end")
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) { return; }
                builder.DevScrollPaletteToHorizontalEnd();
                return;
            }
            if (_shotAction.StartsWith("builder-text-decal:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) { return; }
                builder.DevAddTextDecal(_shotAction["builder-text-decal:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "builder-overlays":
                    // The exact names pass 0 and 1. 'builder-overlays-select:<n>' below passes any
                    // integer, parsed with int.Parse, which throws on bad text.
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowPhysicsOverlays(0);
                    return;
                case "builder-overlays-select":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowPhysicsOverlays(1);
                    return;
            }
            if (_shotAction.StartsWith("builder-overlays-select:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) { return; }
                builder.DevShowPhysicsOverlays(int.Parse(
                    _shotAction["builder-overlays-select:".Length..],
                    System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            switch (_shotAction)
            {
                case "builder-decal-copy-paste":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) return;
                    // Both benches add a drawn decal first, then print what the copy-paste or
                    // select-all-and-delete hook returns.
                    builder.DevAddDrawDecal();
                    GD.Print("DECAL_CLIPBOARD count=", builder.DevCopyPasteSelectedDecal());
                    return;
                }
                case "builder-delete-all-parts":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) return;
                    builder.DevAddDrawDecal();
                    GD.Print("DECALS_AFTER_DELETE_ALL=", builder.DevSelectAllAndDelete());
                    return;
                }
                case "builder-draw-decal":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevAddDrawDecal();
                    return;
                case "builder-draw-switch-shapes":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevDrawThenSwitchToShapes();
                    return;
                case "builder-brush-studio":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenBrushStudio();
                    return;
                case "builder-draw-tools":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenDrawTools(false);
                    return;
                case "builder-draw-shapes":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenShapeMenu();
                    return;
                case "builder-draw-done":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevFinishDrawing();
                    return;
                case "builder-draw-pen":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenDrawTools(true);
                    return;
                case "builder-text-dialog":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenTextDecalDialog();
                    return;
                case "builder-color-picker":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenColorPicker();
                    return;
                case "builder-part-color":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenPartColorPicker();
                    return;
                case "builder-free-transform":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenTransform();
                    return;
                case "builder-transform-multi":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenTransformOnAll();
                    return;
                case "flight-open-builder":
                    FindFlightScene()?.Controller.OpenBuilderFromFlight();
                    return;
                case "builder-decal-color":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenSelectedDecalColorPicker();
                    return;
                case "builder-chevron":
                {
                    var controller = RequireNode<BuilderScene>(GetTree().Root)?.Controller;
                    if (controller == null) return;
                    // Places a chevron decal, resizes and tints it, then deselects it. All of this
                    // runs on the builder's controller.
                    controller.DevPlaceAndSelectDecal("chevron", 0, 15);
                    controller.ResizeSelectedDecal(0, 15, 8, 4);
                    controller.SetSelectedDecalTint(0xFF17181Bu);
                    controller.SelectDecal(null);
                    // Asks the grid canvas to frame the whole blueprint once the decal is in
                    // place.
                    RequireNode<GridCanvas>(GetTree().Root)?.Controller.RequestFrameBlueprintInView();
                    return;
                }
                case "builder-decal-settings":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalSettingsPreview();
                    return;
                case "builder-decal-surface":
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller.DevShowDecalSurfacePreview();
                    return;
                case "builder-decal-texture-scale":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalTextureScalePreview(false);
                    return;
                case "builder-decal-texture-scale-warp":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalTextureScalePreview(true);
                    return;
                case "builder-decal-texture-scale-seam":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalTextureScaleSeamPreview();
                    return;
                case "builder-decal-engine-cluster-lit":
                case "builder-decal-engine-cluster-flat":
                    // '-lit' passes true and '-flat' passes false.
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.Controller.DevShowEngineClusterDecalShading(
                            _shotAction.EndsWith("-lit"));
                    return;
                case "builder-mirror-livery":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.Controller.DevBuildMirrorLiveryFixture();
                    return;
                case "builder-decal-pick":
                case "builder-decal-pick-parts":
                    // True only for plain 'builder-decal-pick'.
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.Controller.DevBuildDecalPickFixture(
                            _shotAction == "builder-decal-pick");
                    return;
            }
            if (_shotAction.StartsWith("builder-mirror-twin:"))
            {
                // The step text goes to DevMirrorTwinStep unchanged.
                var step = _shotAction["builder-mirror-twin:".Length..];
                var controller = RequireNode<BuilderScene>(GetTree().Root)?.Controller;
                controller?.DevMirrorTwinStep(step);
                return;
            }
            switch (_shotAction)
            {
                case "builder-decal-surface-lighting":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowDecalSurfaceShadingPreview();
                    return;
                case "builder-decal-surface-lighting-off":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevSetSelectedDecalSurfaceShading(false);
                    return;
                case "builder-decal-surface-lighting-on":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevSetSelectedDecalSurfaceShading(true);
                    return;
            }
            if (_shotAction.StartsWith("builder-save-as:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // Saves the blueprint under the name in the suffix.
                builder.DevSaveBlueprintAs(_shotAction["builder-save-as:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-decal-gizmo:"))
            {
                // 'builder-decal-gizmo:<tab>[/<decal>]' splits at the first '/'. With no slash,
                // only the palette tab is selected.
                var args = _shotAction["builder-decal-gizmo:".Length..].Split('/', 2);
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                builder?.DevSelectPaletteTab(args[0]);
                if (args.Length > 1)
                {
                    builder?.DevPlaceAndSelectDecal(args[1]);
                }
                return;
            }
            if (_shotAction.StartsWith("builder-decal-angle:"))
            {
                // Needs both the tab and the decal, split on '/'. The third field sets the angle
                // only when it parses, and fewer than two fields do nothing.
                var args = _shotAction["builder-decal-angle:".Length..].Split('/', 3);
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (args.Length >= 2)
                {
                    builder?.DevSelectPaletteTab(args[0]);
                    builder?.DevPlaceAndSelectDecal(args[1]);
                    if (args.Length >= 3 && double.TryParse(
                            args[2],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var degrees))
                    {
                        builder?.DevSetSelectedDecalAngle(degrees);
                    }
                }
                return;
            }
            if (_shotAction.StartsWith("builder-decal-info:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // The decal, part and preview info hooks below each receive the suffix as an id.
                builder.DevShowDecalInfo(_shotAction["builder-decal-info:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-part-info:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevShowPartInfo(_shotAction["builder-part-info:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-preview-part:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevPreviewPart(_shotAction["builder-preview-part:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "builder-compound-winch":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) { return; }
                    // Runs the compound winch bench on the builder's controller.
                    builder.Controller.DevCompoundWinchBench();
                    return;
                }
                case "builder-rcs-decal-layer":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) { return; }
                    builder.DevShowRcsDecalLayerPreview();
                    return;
                }
                case "builder-decal-silhouette":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) { return; }
                    builder.DevShowDecalSilhouettePreview();
                    return;
                }
                case "builder-decal-fin-silhouette":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) { return; }
                    builder.DevShowDecalFinSilhouettePreview();
                    return;
                }
                case "builder-decal-fin-warp-silhouette":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder is null)
                    {
                        return;
                    }
                    builder.DevShowDecalFinWarpSilhouettePreview();
                    return;
                }
            }
            if (_shotAction.StartsWith("builder-decal-fin-bench:"))
            {
                // 'builder-decal-fin-bench:<on|off>[:<frames>]'. Anything except 'off' arms the
                // bench, frames default to 300, and int.Parse throws on bad text.
                var spec = _shotAction["builder-decal-fin-bench:".Length..].Split(':', 2);
                var armed = spec[0] != "off";
                var frames = spec.Length > 1 ? int.Parse(spec[1]) : 300;
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevBenchDecalFinSilhouette(armed, frames);
                return;
            }
            if (_shotAction == "builder-decal-truss-silhouette")
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) { return; }
                builder.DevShowDecalTrussSilhouettePreview();
                return;
            }
            if (_shotAction.StartsWith("builder-decal-truss-bench:"))
            {
                // Same shape as the fin bench: 'off' disarms it and frames default to 300.
                var spec = _shotAction["builder-decal-truss-bench:".Length..].Split(':', 2);
                var armed = spec[0] != "off";
                var frames = spec.Length > 1 ? int.Parse(spec[1]) : 300;
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevBenchDecalTrussSilhouette(armed, frames);
                return;
            }
            switch (_shotAction)
            {
                case "builder-decal-silhouette-setting-on":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowDecalSilhouetteSetting(true);
                    return;
                case "builder-decal-silhouette-setting-off":
                    RequireNode<BuilderScene>(GetTree().Root)
                        ?.DevShowDecalSilhouetteSetting(false);
                    return;
                case "builder-stacked-decals":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowStackedDecalPreview();
                    return;
                case "builder-staging-bench":
                case "builder-staging-bench-open":
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller
                        .DevBenchStaging(8, _shotAction.EndsWith("-open"));
                    return;
                case "builder-edit-bench":
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller
                        .DevBenchEdits(6, null, false, false);
                    return;
            }
            if (_shotAction.StartsWith("builder-edit-pose:"))
            {
                RequireNode<BuilderScene>(GetTree().Root)
                    ?.Controller.DevPoseEdit(_shotAction["builder-edit-pose:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-edit-bench:"))
            {
                // 'builder-edit-bench:<selection|all|>[:clip][:nocarry]'.
                var spec = _shotAction["builder-edit-bench:".Length..].Split(':');
                if (RequireNode<BuilderScene>(GetTree().Root) is { } builder)
                {
                    var controller = builder.Controller;
                    // An empty first field or 'all' means no selection; anything else is passed as
                    // the selection.
                    var selection = spec[0] is "" or "all" ? null : spec[0];
                    // Flags count only after the first field, because IndexOf must be above 0.
                    // 'builder-edit-bench:all:clip' gives no selection with clip true, while
                    // 'builder-edit-bench:clip' treats 'clip' as the selection.
                    controller.DevBenchEdits(6, selection,
                        Array.IndexOf(spec, "clip") > 0,
                        Array.IndexOf(spec, "nocarry") > 0);
                }

                return;
            }
            switch (_shotAction)
            {
                case "builder-staging-authored":
                case "builder-staging-authored-edits":
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller
                        .DevOpenAuthoredStaging(45,
                            _shotAction == "builder-staging-authored-edits");
                    return;
                case "builder-staging":
                    if (RequireNode<BuilderScene>(GetTree().Root) is { } staging)
                    {
                        BuilderSceneAutomationExtensions.DevOpenStagingPanel(staging);
                    }
                    return;
            }
            if (_shotAction.StartsWith("builder-staging-pin:", StringComparison.Ordinal))
            {
                // 'builder-staging-pin:<count>[:<warn>[:closed]]'. For example, '3:2:closed' pins
                // count 3 with warn 2 and closed true. A bad warn becomes null and a bad count
                // fails.
                var spec = _shotAction.Substring("builder-staging-pin:".Length).Split(':');
                int? warn = spec.Length > 1 && int.TryParse(spec[1], out var value)
                    ? value
                    : null;
                if (spec.Length == 0 || !int.TryParse(spec[0], out var count))
                {
                    Fail($"UI inspection: bad builder-staging-pin action '{_shotAction}'.");
                    return;
                }
                RequireNode<BuilderScene>(GetTree().Root)?.Controller
                    .DevPinStage(count, warn, spec.Length > 2 && spec[2] == "closed");
                return;
            }
            if (_shotAction is "builder-sas-trim-stage" or "builder-sas-trim-stage-reset")
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // The '-reset' name passes true.
                builder.DevSasTrimStage(_shotAction.EndsWith("-reset", StringComparison.Ordinal));
                return;
            }
            if (_shotAction.StartsWith("builder-precision:"))
            {
                // This enum parse has no ignoreCase argument, so the name must match exactly. An
                // unknown name fails the run.
                if (Enum.TryParse<PlacementPrecision>(
                        _shotAction["builder-precision:".Length..], out var mode))
                {
                    RequireNode<BuilderScene>(GetTree().Root)?.Controller.SetPrecision(mode);
                }
                else
                {
                    Fail($"Unknown precision in '{_shotAction}'");
                }
                return;
            }
            switch (_shotAction)
            {
                case "builder-staging-bottom-selected":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevSelectBottomStage();
                    return;
                case "builder-staging-moved":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenMovedStagingPanel();
                    return;
                case "builder-launch-escape":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowLaunchEscapePreview();
                    return;
                case "builder-save":
                case "builder-save-unnamed":
                    if (RequireNode<BuilderScene>(GetTree().Root) is { } saveScene)
                    {
                        BuilderSceneAutomationExtensions.DevPressSave(
                            saveScene, _shotAction == "builder-save-unnamed");
                    }
                    return;
                case "builder-overflow":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenTopBarOverflow();
                    return;
                case "builder-program":
                case "builder-program-paused":
                    return;
                case "builder-program-paused-overflow":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenTopBarOverflow();
                    return;
                case "flight-automation-values":
                    RequireNode<ScriptStatusPanel>(GetTree().Root)?.DevOpenValues();
                    return;
                case "flight-automation-status-close":
                {
                    var panel = RequireNode<ScriptStatusPanel>(GetTree().Root);
                    if (panel == null)
                    {
                        Fail("UI inspection: automation status panel missing");
                        return;
                    }
                    // Closes the panel, then checks both that it is hidden and that ClosedByUser
                    // is set. If either check does not hold, the run fails.
                    panel.ClosePanel();
                    if (panel.Visible || !panel.ClosedByUser)
                    {
                        Fail("UI inspection: automation status panel did not close");
                    }
                    return;
                }
                case "builder-load":
                    // Load dialog views by number: 0 here and for 'builder-load-filter:', 1 for
                    // presets, 2 for the shared and transfer names.
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenLoadDialog("", 0);
                    return;
                case "builder-load-presets":
                    FindNode<BuilderScene>(GetTree().Root)?.DevOpenLoadDialog("", 1);
                    return;
                case "builder-load-shared":
                {
                    // Builds a fresh sandbox session around the starter blueprint on 'earth' in
                    // system 'sol', and names its save 'Inspection'.
                    var session = new GameSession(
                        SavegameAdapter.FreshLaunchWorld(DefaultBlueprints.Starter(), "earth", null, null, null,
                            false, 1.0, TerrainGeneration.ContinuousSeams, null, 0, null, "sol", 0.0, false, null),
                        GravityModel.PatchedConics, null, false)
                    {
                        SaveName = "Inspection"
                    };
                    // The rocket library lives in a new directory whose name ends in a random
                    // GUID, so each run writes to a directory of its own.
                    var library = new SessionRocketLibrary(SessionRocketLibrary.DirectoryFor(
                        AppPaths.Root, "Inspection " + Guid.NewGuid().ToString("N")));
                    // One share code of the starter blueprint is stored under two guest entries in
                    // the library and one host entry through a SessionHost.
                    var code = BlueprintShareCode.Encode(DefaultBlueprints.Starter());
                    string? putError = null;
                    library.Put(null, "Moon Lander Mk2", code, "bob", "Bob", out putError);
                    library.Put(null, "Heavy Lifter", code, "carol", "Carol", out putError);
                    new SessionHost(session, Bootstrap.PlayerName) { Rockets = library }
                        .PutRocket("host", null, "My Starter", code, out putError);
                    // The session is set on Bootstrap before the load dialog opens on view 2.
                    Bootstrap.Session = session;
                    FindNode<BuilderScene>(GetTree().Root)?.DevOpenLoadDialog("", 2);
                    return;
                }
                case "builder-load-transfer":
                    FindNode<BuilderScene>(GetTree().Root)?.DevOpenLoadDialog("", 2);
                    return;
                case "builder-imported-blueprint":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowImportedBlueprintPrompt();
                    return;
                case "builder-load-folders":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenLoadFolders("");
                    return;
            }
            if (_shotAction.StartsWith("builder-load-folder:"))
            {
                RequireNode<BuilderScene>(GetTree().Root)
                    ?.DevOpenLoadFolders(_shotAction["builder-load-folder:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-load-filter:"))
            {
                RequireNode<BuilderScene>(GetTree().Root)
                    ?.DevOpenLoadDialog(_shotAction["builder-load-filter:".Length..], 0);
                return;
            }
            if (_shotAction.StartsWith("builder-bench-repaint:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) return;
                // The repaint, duplicate-repeat and duplicate-drop benches parse their count with
                // int.Parse, which throws on bad text.
                builder.DevBenchCanvasRepaint(int.Parse(_shotAction["builder-bench-repaint:".Length..]));
                return;
            }
            if (_shotAction == "builder-duplicate-all")
            {
                RequireNode<BuilderScene>(GetTree().Root)?.DevDuplicateAll();
                return;
            }
            if (_shotAction.StartsWith("builder-duplicate-repeat:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) return;
                builder.DevDuplicateAllRepeated(int.Parse(_shotAction["builder-duplicate-repeat:".Length..]));
                return;
            }
            if (_shotAction.StartsWith("builder-duplicate-drop:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) return;
                builder.DevDuplicateAllAndDrop(int.Parse(_shotAction["builder-duplicate-drop:".Length..]));
                return;
            }
            switch (_shotAction)
            {
                case "builder-decal-warp":
                    // The warp and warp-select names pass true and false to the same gizmo hook.
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalWarpGizmo(true);
                    return;
                case "builder-decal-warp-select":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowDecalWarpGizmo(false);
                    return;
                case "separator-neighbor-click":
                    FindFlightScene()?.Controller.DevProbeSeparatorNeighborClick();
                    return;
            }
            if (_shotAction.StartsWith("save-world:"))
            {
                // Saves the world under the name in the suffix.
                FindFlightScene()?.Controller.DevSaveWorld(_shotAction["save-world:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "vessel-mirror":
                    FindFlightScene()?.Controller.MirrorActiveVessel(false);
                    return;
                case "engine-toggle":
                    FindFlightScene()?.Controller.DevToggleEngine();
                    return;
            }
            if (_shotAction.StartsWith("warp-cap-texts"))
            {
                var flight = FindFlightScene();
                if (flight == null) return;
                // 'warp-cap-texts' passes -1; 'warp-cap-texts:<n>' passes n.
                flight.Controller.DevPushWarpCapTexts(_shotAction.StartsWith("warp-cap-texts:")
                    ? int.Parse(_shotAction["warp-cap-texts:".Length..]) : -1);
                return;
            }
            if (_shotAction == "flare-click-probe")
            {
                FindFlightScene()?.Controller.DevProbeFlareClick();
                return;
            }
            if (_shotAction.StartsWith("body-tap:"))
            {
                // Taps the body whose id follows the colon.
                FindFlightScene()?.Controller.DevTapBody(_shotAction["body-tap:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "builder-decal-warp-resize-probe":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevProbeWarpedDecalResize();
                    return;
                case "builder-offgrid-gesture-probe":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevProbeOffGridGestures();
                    return;
                case "builder-offgrid-slider-probe":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevProbeOffGridLengthSliders();
                    return;
                case "community-type-menu":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenTypeMenu();
                    return;
                case "community-automation-menu":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenAutomationMenu();
                    return;
                case "community-report":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenReportMenu();
                    return;
                case "community-mods":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevShowModsDemo();
                    return;
                case "community-mod-details":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenModDetails();
                    return;
                case "community-deps":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenDependencySheet();
                    return;
                case "community-rocket-mods":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenRocketWithMods();
                    return;
                case "community-mine":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevShowMineDemo();
                    return;
                case "community-name":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenProfileDialog("name");
                    return;
                case "community-backup":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenProfileDialog("backup");
                    return;
                case "community-reset-key":
                    RequireNode<CommunityScene>(GetTree().Root)?.DevOpenProfileDialog("reset");
                    return;
                case "builder-community-publish":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevOpenCommunityPublish();
                    return;
                case "builder-bake-preview":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) return;
                    // With _outPath set, each '.png' in it is replaced by '-preview.png', so
                    // 'shot.png' becomes 'shot-preview.png'. Without it, a fixed path under /tmp
                    // is used.
                    builder.DevBakeCommunityPreview(_outPath != null
                        ? _outPath.Replace(".png", "-preview.png")
                        : "/tmp/garleza-preview.png");
                    return;
                }
                case "builder-confirm-leave":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowLeaveConfirm();
                    return;
                case "builder-unsaved-escape":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null) return;
                    // Previews a part, then pushes an Escape press and release straight into this
                    // node's viewport.
                    builder.DevPreviewPart("engine_ion");
                    GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true }, true);
                    GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = false }, true);
                    return;
                }
                case "keybindings":
                    // Opens the key bindings dialog on the root with no scene lookup.
                    KeyBindingsDialog.Open(GetTree().Root);
                    return;
                case "world-content":
                    RequireNode<MainMenu>(GetTree().Root)?.DevOpenWorldContent();
                    return;
                case "world-systems":
                    RequireNode<MainMenu>(GetTree().Root)?.DevOpenWorldSystems();
                    return;
                case "start-picker":
                    // Opens the start picker with no prompt, no okay text and the list flag off.
                    RequireNode<MainMenu>(GetTree().Root)?.DevOpenStartPicker(null, null, false);
                    return;
            }
            if (_shotAction.StartsWith("start-picker:", StringComparison.Ordinal))
            {
                // 'start-picker:<prompt>|<okay>[|list]'.
                var parts = _shotAction["start-picker:".Length..].Split('|');
                var menu = RequireNode<MainMenu>(GetTree().Root);
                if (menu == null)
                {
                    return;
                }
                // A missing okay field passes null. The list flag is true only when the third
                // field is exactly 'list'.
                menu.DevOpenStartPicker(
                    parts[0],
                    parts.Length > 1 ? parts[1] : null,
                    parts.Length > 2 && parts[2] == "list");
                return;
            }
            switch (_shotAction)
            {
                case "mods-hangar-publish":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenHangarPublish();
                    return;
                case "mods-sandbox":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenSandboxPicker();
                    return;
                case "sandbox-new":
                    // New-save dialogs: false for sandbox, true for career.
                    RequireNode<MainMenu>(GetTree().Root)?.DevOpenNewSave(false);
                    return;
                case "career-new":
                    RequireNode<MainMenu>(GetTree().Root)?.DevOpenNewSave(true);
                    return;
                case "mods-new":
                {
                    var mods = RequireNode<ModsScreen>(GetTree().Root);
                    if (mods == null)
                    {
                        Fail("UI inspection: no ModsScreen for mods-new");
                        return;
                    }
                    mods.Controller.DevOpenNewMod();
                    return;
                }
                case "mods-new-click":
                {
                    var clickableMods = RequireNode<ModsScreen>(GetTree().Root);
                    if (clickableMods == null)
                    {
                        Fail("UI inspection: no ModsScreen for pointer smoke");
                        return;
                    }
                    // Finds the new-mod button by its fixed node path and scrolls the page
                    // container until the button is visible.
                    var newModButton = clickableMods.GetNode<Control>(
                        "RootMargin/ViewDeck/PageScroll/CatalogSlot/ContentColumn/Actions/NewModButton");
                    clickableMods.GetNode<ScrollContainer>("RootMargin/ViewDeck/PageScroll")
                        .EnsureControlVisible(newModButton);
                    // The click is deferred to the end of the frame rather than pushed
                    // immediately.
                    Callable.From(() => PushGuiClick(newModButton)).CallDeferred();
                    return;
                }
            }
            if (_shotAction.StartsWith("mods-create:"))
            {
                // Creates a draft from the suffix.
                RequireNode<ModsScreen>(GetTree().Root)?.Controller
                    .DevCreateDraft(_shotAction["mods-create:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "builder-info":
                    if (RequireNode<BuilderScene>(GetTree().Root) is { } scene)
                    {
                        // Shows the rocket info popup through BuilderSceneAutomationExtensions,
                        // failing without a builder.
                        BuilderSceneAutomationExtensions.ShowRocketInfoPopup(scene);
                    }
                    else
                    {
                        Fail("UI inspection: no BuilderScene for builder-info");
                    }
                    return;
                case "builder-issues":
                    if (RequireNode<BuilderScene>(GetTree().Root) is { } issuesScene)
                    {
                        // Anchors the issues popup at Vector2.Zero through the automation
                        // extensions; without a builder it returns quietly.
                        BuilderSceneAutomationExtensions.ShowIssuesPopup(
                            issuesScene, Vector2.Zero);
                    }
                    return;
            }
            if (_shotAction.StartsWith("builder-reference:"))
            {
                var scene = RequireNode<BuilderScene>(GetTree().Root);
                if (scene == null)
                {
                    Fail("UI inspection: no BuilderScene for builder-reference");
                    return;
                }
                // Loads the reference image named in the suffix, then shows the builder settings
                // popup.
                scene.DevLoadReferenceImage(_shotAction["builder-reference:".Length..]);
                BuilderSceneAutomationExtensions.ShowBuilderSettingsPopup(scene);
                return;
            }
            if (_shotAction == "builder-settings")
            {
                if (RequireNode<BuilderScene>(GetTree().Root) is { } settings)
                {
                    BuilderSceneAutomationExtensions.ShowBuilderSettingsPopup(settings);
                }
                return;
            }
            if (_shotAction.StartsWith("builder-spares:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevOpenSpares(
                    _shotAction["builder-spares:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-crew:"))
            {
                // Split on every colon. 'builder-crew:pod:2' opens 'pod' with 2. The int defaults
                // to 1 and the two trailing texts to empty, and int.Parse throws on a non-numeric
                // third field.
                var argument = _shotAction.Split(':');
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevOpenCrewManager(
                    argument[1],
                    argument.Length > 2 ? int.Parse(argument[2]) : 1,
                    argument.Length > 3 ? argument[3] : "",
                    argument.Length > 4 ? argument[4] : "");
                return;
            }
            if (_shotAction == "builder-cargo-bay-settings")
            {
                RequireNode<BuilderScene>(GetTree().Root)?.DevShowCargoBaySettings();
                return;
            }
            if (_shotAction.StartsWith("builder-part-settings:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    Fail("UI inspection: no BuilderScene for builder-part-settings");
                    return;
                }
                builder.DevOpenPartSettings(
                    _shotAction["builder-part-settings:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-part-settings-on:"))
            {
                // 'builder-part-settings-on:<body>:<part>'.
                var argument = _shotAction["builder-part-settings-on:".Length..];
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                // Splits at the first colon, with the launch body before it and the part id after
                // it.
                builder?.DevSetLaunchBody(argument[..argument.IndexOf(':')]);
                builder?.DevOpenPartSettings(
                    argument[(argument.IndexOf(':') + 1)..]);
                return;
            }
            if (_shotAction.StartsWith("builder-part-settings-solo:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null) { return; }
                builder.DevShowPartSettingsSolo(
                    _shotAction["builder-part-settings-solo:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-part-settings-scroll:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // Scrolls by a float parsed with the invariant culture; bad text throws.
                builder.DevScrollPartSettings(float.Parse(
                    _shotAction["builder-part-settings-scroll:".Length..],
                    System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            if (_shotAction.StartsWith("builder-part-settings-multi:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    Fail("UI inspection: no BuilderScene for builder-part-settings-multi");
                    return;
                }
                builder.DevOpenPartSettingsMulti(
                    _shotAction["builder-part-settings-multi:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-size-step:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                // Steps the selected part's size by a signed integer.
                builder.DevStepSelectedSize(int.Parse(
                    _shotAction["builder-size-step:".Length..],
                    System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            if (_shotAction.StartsWith("builder-select:"))
            {
                var builder = RequireNode<BuilderScene>(GetTree().Root);
                if (builder == null)
                {
                    return;
                }
                builder.DevSelectPart(_shotAction["builder-select:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("builder-longpress:"))
            {
                var builderLongPress = _shotAction["builder-longpress:".Length..].Split(',');
                var offsetX = 0f;
                var offsetY = 0f;
                // 'builder-longpress:<id>[,<x>,<y>]'. Offsets stay 0 unless three fields are
                // present, and a field that fails to parse becomes 0.
                if (builderLongPress.Length >= 3)
                {
                    float.TryParse(
                        builderLongPress[1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out offsetX);
                    float.TryParse(
                        builderLongPress[2],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out offsetY);
                }
                var longPressScene = RequireNode<BuilderScene>(GetTree().Root);
                if (longPressScene == null)
                {
                    return;
                }
                longPressScene.DevLongPressPlacedPart(builderLongPress[0], offsetX, offsetY);
                return;
            }
            if (_shotAction.StartsWith("builder-set-skin:"))
            {
                // Splits at the first colon, so the skin id may itself contain colons.
                var builderSkin = _shotAction["builder-set-skin:".Length..].Split(':', 2);
                if (builderSkin.Length != 2)
                {
                    Fail("UI inspection: expected builder-set-skin:<catalogPrefix>:<skinId>");
                    return;
                }
                var skinScene = RequireNode<BuilderScene>(GetTree().Root);
                if (skinScene == null)
                {
                    return;
                }
                skinScene.DevSetPartSkin(builderSkin[0], builderSkin[1]);
                return;
            }
            if (_shotAction.StartsWith("builder-set-appearance:"))
            {
                // Splits into at most three fields, so the style id may contain colons.
                var builderAppearance = _shotAction["builder-set-appearance:".Length..]
                    .Split(':', 3);
                if (builderAppearance.Length != 3)
                {
                    Fail("UI inspection: expected "
                        + "builder-set-appearance:<catalogPrefix>:<marking|surface>:<styleId>");
                    return;
                }
                var appearanceScene = RequireNode<BuilderScene>(GetTree().Root);
                if (appearanceScene == null)
                {
                    return;
                }
                appearanceScene.DevSetPartAppearance(
                    builderAppearance[0], builderAppearance[1], builderAppearance[2]);
                return;
            }
            if (_shotAction.StartsWith("builder-decal-mirror:"))
            {
                // 'builder-decal-mirror:<decal>:<a>:<b>[:undo|:drag:<n>]', with int.Parse on each
                // number.
                var args = _shotAction["builder-decal-mirror:".Length..].Split(':');
                var controller = RequireNode<BuilderScene>(GetTree().Root)?.Controller;
                controller?.DevPlaceMirroredDecal(args[0], int.Parse(args[1]), int.Parse(args[2]));
                // After placing, 'undo' undoes once and 'drag' moves the selected decal by the
                // fifth field.
                if (args.Length > 3 && args[3] == "undo") { controller?.DevUndoOnce(); }
                else if (args.Length > 4 && args[3] == "drag")
                {
                    controller?.DevDragSelectedDecal(int.Parse(args[4]));
                }
                return;
            }
            switch (_shotAction)
            {
                case "builder-mirror-group-move":
                {
                    var builder = RequireNode<BuilderScene>(GetTree().Root);
                    if (builder == null)
                    {
                        return;
                    }
                    // Moves the mirror group with 6 passed.
                    builder.DevMirrorGroupMove(6);
                    return;
                }
                case "builder-appearance-preview":
                    // The preview and settings names pass false and true.
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowAppearancePreview(false);
                    return;
                case "builder-appearance-settings":
                    RequireNode<BuilderScene>(GetTree().Root)?.DevShowAppearancePreview(true);
                    return;
                case "placement":
                {
                    // A synthetic body and a plain two-colour texture.
                    var world = SolarSystem.FromCatalog(Catalogs.System).ById("earth");
                    var texture = Godot.Image.CreateEmpty(64, 128, false, Godot.Image.Format.Rgba8);
                    texture.Fill(new Godot.Color(0.9f, 0.3f, 0.2f, 1.0f));
                    // Repaints the top 16 rows across all 64 columns in the second colour over the
                    // first.
                    for (var selectedRow = 0; selectedRow < 16; selectedRow++)
                    {
                        for (var column = 0; column < 64; column++)
                        {
                            texture.SetPixel(column, selectedRow,
                                new Godot.Color(0.2f, 0.9f, 0.3f, 1.0f));
                        }
                    }
                    var imageTexture = Godot.ImageTexture.CreateFromImage(texture);
                    // The editor's change callback ignores its argument, so edits in this preview
                    // are not stored.
                    var editor = new StructurePlacementEditor(
                        world, imageTexture, new StructurePlacement(-Math.PI / 2, 0, 200, 2, 0), _ => { });
                    GetTree().Root.AddChild(editor);
                    return;
                }
                case "landmark-placement":
                {
                    var world = SolarSystem.FromCatalog(Catalogs.System).ById("earth");
                    // A 64 by 64 transparent image with an opaque square over rows and columns 18
                    // to 45, in the theme's bright accent colour.
                    var texture = Godot.Image.CreateEmpty(64, 64, false, Godot.Image.Format.Rgba8);
                    texture.Fill(Godot.Colors.Transparent);
                    for (var selectedRow = 18; selectedRow < 46; selectedRow++)
                    {
                        for (var column = 18; column < 46; column++)
                        {
                            texture.SetPixel(column, selectedRow, (Godot.Color)AppTheme.AccentBright);
                        }
                    }
                    var imageTexture = Godot.ImageTexture.CreateFromImage(texture);
                    // Same editor as 'placement', with different placement values and the extra
                    // flag set to true.
                    var editor = new StructurePlacementEditor(
                        world, imageTexture, new StructurePlacement(-Math.PI / 2, 0, 24, 1, 0),
                        _ => { }, true);
                    GetTree().Root.AddChild(editor);
                    return;
                }
                case "structure-editor":
                    // The structure and studio-place names open the studio with false;
                    // 'landmark-editor' passes true.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStructureStudio(false);
                    return;
                case "landmark-editor":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStructureStudio(true);
                    return;
                case "studio-structure-place":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStructureStudio(false);
                    return;
                case "draft-editor":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenDraftEditor();
                    return;
            }
            if (_shotAction.StartsWith("systems-card-expand:", StringComparison.Ordinal))
            {
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                if (editor == null)
                {
                    return;
                }
                // The ModsScreen cases pass _shotModId with '!', which only silences the
                // compiler's null warning. A null id is still passed on as null.
                editor.Controller.DevExpandSystemCard(
                    _shotAction["systems-card-expand:".Length..], _shotModId!);
                return;
            }
            switch (_shotAction)
            {
                case "systems-card":
                case "draft-star-systems":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    // The systems card and draft star systems names open the same view.
                    editor.Controller.DevOpenDraftStarSystems(_shotModId!);
                    return;
                }
                case "shaders-card":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    editor.Controller.DevOpenDraftShaders(_shotModId!);
                    return;
                }
                case "shaders-seed":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    editor.Controller.DevSeedShaders(_shotModId!);
                    return;
                }
            }
            if (_shotAction.StartsWith("shaders-editor:"))
            {
                var controller = RequireNode<ModsScreen>(GetTree().Root);
                if (controller == null)
                {
                    return;
                }
                // Opens the shader editor on the file named after the colon.
                controller.Controller.DevOpenShaderEditor(
                    _shotAction["shaders-editor:".Length..], _shotModId!);
                return;
            }
            switch (_shotAction)
            {
                case "deep-sky-card":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    editor.Controller.DevOpenDraftDeepSky(_shotModId!);
                    return;
                }
                case "deep-sky-seed":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    editor.Controller.DevSeedDeepSky(_shotModId!);
                    return;
                }
            }
            if (_shotAction.StartsWith("deep-sky-field:", StringComparison.Ordinal))
            {
                // 'deep-sky-field:<name>=<value>' splits at the first '=', so the value may
                // contain '='. Without '=' nothing happens.
                var field = _shotAction["deep-sky-field:".Length..].Split('=', 2);
                if (field.Length == 2)
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    if (editor == null)
                    {
                        return;
                    }
                    editor.Controller.DevSetDeepSkyField(field[0], field[1]);
                }
                return;
            }
            switch (_shotAction)
            {
                case "deep-sky-back":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevDeepSkyBack();
                    return;
                }
                case "deep-sky-colour":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenDeepSkyColour();
                    return;
                }
                case "deep-sky-pick":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    // Opens the deep-sky dialog with null; 'deep-sky-add:' below passes its suffix
                    // instead.
                    editor?.Controller.DevOpenDeepSkyDialog(null, _shotModId!);
                    return;
                }
            }
            if (_shotAction.StartsWith("deep-sky-add:", StringComparison.Ordinal))
            {
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenDeepSkyDialog(
                    _shotAction["deep-sky-add:".Length..], _shotModId!);
                return;
            }
            if (_shotAction.StartsWith("deep-sky-editor:", StringComparison.Ordinal))
            {
                // Splits at the first colon into two ids. A single id does nothing.
                var spec = _shotAction["deep-sky-editor:".Length..].Split(':', 2);
                if (spec.Length == 2)
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenDeepSkyEditor(spec[0], spec[1], _shotModId!);
                }
                return;
            }
            if (_shotAction.StartsWith("star-system-editor:", StringComparison.Ordinal))
            {
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenStarSystemEditor(
                    _shotAction["star-system-editor:".Length..], _shotModId!);
                return;
            }
            if (_shotAction.StartsWith("star-system-unfinished:", StringComparison.Ordinal))
            {
                // A second '|' field equal to 'prompt' sets the flag.
                var spec = _shotAction["star-system-unfinished:".Length..].Split('|');
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenUnfinishedSystemBody(
                    spec[0], spec.Length > 1 && spec[1] == "prompt", _shotModId!);
                return;
            }
            if (_shotAction.StartsWith("system-body-jump:", StringComparison.Ordinal))
            {
                // 'system-body-jump:<systemId>|<bodyId|->'
                var spec = _shotAction["system-body-jump:".Length..].Split('|');
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                // An empty or missing body field becomes null. The tab is 0 here,
                // 'system-body-look:' below passes 8, and 'system-body-editor:' takes it from a
                // third field.
                editor?.Controller.DevOpenSystemBodyEditor(
                    spec[0], spec.Length > 1 && spec[1].Length > 0 ? spec[1] : null,
                    0, _shotModId!);
                return;
            }
            if (_shotAction.StartsWith("system-body-look:", StringComparison.Ordinal))
            {
                var spec = _shotAction["system-body-look:".Length..].Split('|');
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenSystemBodyEditor(
                    spec[0], spec.Length > 1 && spec[1].Length > 0 ? spec[1] : null,
                    8, _shotModId!);
                return;
            }
            if (_shotAction.StartsWith("system-body-editor:", StringComparison.Ordinal))
            {
                // 'system-body-editor:<systemId>|<bodyId|->[|<tab>]'.
                var spec = _shotAction["system-body-editor:".Length..].Split('|');
                // A missing or non-integer tab field gives 0.
                var initialTab = spec.Length > 2 && int.TryParse(spec[2], out var parsedTab)
                    ? parsedTab : 0;
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenSystemBodyEditor(
                    spec[0], spec.Length > 1 && spec[1].Length > 0 ? spec[1] : null,
                    initialTab, _shotModId!);
                return;
            }
            switch (_shotAction)
            {
                case "stock-body-picker":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStockBodyPicker();
                    return;
                case "body-editor":
                case "body-editor-color":
                case "body-editor-color-commit":
                case "body-editor-cloud-color-commit":
                    // The four names open earth on tab 2.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("earth", 2);
                    return;
                case "body-editor-water-color-commit":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("earth", 1);
                    return;
                case "body-editor-mars":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("mars", 2);
                    return;
                case "body-editor-sun":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("sun", 0);
                    return;
                case "body-editor-jupiter":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("jupiter", 2);
                    return;
                case "body-editor-orbit":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("earth", 3);
                    return;
                case "body-editor-system":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("jupiter", 4);
                    return;
                case "body-editor-surface":
                case "body-editor-surface-explore":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("moon", 1);
                    return;
                case "body-editor-overview":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("moon", 0);
                    return;
                case "body-editor-earth-disc":
                    // This case and the limb and interior forms below also pass _shotModId to the
                    // editor.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("earth", 1, _shotModId);
                    return;
            }
            if (_shotAction.StartsWith("body-editor-limb:", StringComparison.Ordinal))
            {
                // The limb suffix is the body id, opened on tab 2.
                RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                    _shotAction["body-editor-limb:".Length..], 2, _shotModId);
                return;
            }
            if (_shotAction == "body-editor-earth-interior")
            {
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenBodyEditor("earth", 1, _shotModId);
                return;
            }
            if (_shotAction.StartsWith("body-editor-moon-ground", StringComparison.Ordinal))
            {
                // The seventh colon-separated field, when present, names the body to edit.
                var moonParts = _shotAction.Split(':');
                // Field 0 is the prefix, so in 'body-editor-moon-ground:a:b:c:d:e:mars' the body
                // is 'mars'. Fewer fields or an empty seventh field give 'moon'.
                var moonBody = moonParts.Length > 6 && moonParts[6].Length > 0
                    ? moonParts[6] : "moon";
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                editor?.Controller.DevOpenBodyEditor(moonBody, 1, _shotModId);
                return;
            }
            if (_shotAction.StartsWith("body-terrain-", StringComparison.Ordinal))
            {
                // The terrain, ore-region and plume prefixes return with no work.
                return;
            }
            if (_shotAction.StartsWith("body-ore-regions", StringComparison.Ordinal))
            {
                return;
            }
            if (_shotAction.StartsWith("body-plumes", StringComparison.Ordinal))
            {
                return;
            }
            switch (_shotAction)
            {
                case "body-editor-structures":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenBodyEditor(
                        "earth", BodyStudioScene.TabIndex("STRUCTURES"));
                    return;
                }
                case "body-editor-landmarks":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenBodyEditor(
                        "earth", BodyStudioScene.TabIndex("LANDMARKS"));
                    return;
                }
                case "body-editor-texture":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                        "moon", BodyStudioScene.TabIndex("LOOK"));
                    return;
                case "body-editor-water-map":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                        "earth", BodyStudioScene.TabIndex("LOOK"));
                    return;
                case "body-editor-water-waves":
                case "body-editor-water-liquid":
                case "body-editor-water-terrain":
                case "body-editor-water-visibility":
                    // The four water names open earth on tab 1.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor("earth", 1);
                    return;
            }
            if (_shotAction.StartsWith("body-editor-water-terrain:", StringComparison.Ordinal))
            {
                // The suffix is the body id, opened on tab 1.
                RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenBodyEditor(
                    _shotAction["body-editor-water-terrain:".Length..], 1);
                return;
            }
            if (_shotAction.StartsWith("body-editor-tab:", StringComparison.Ordinal))
            {
                // 'body-editor-tab:<bodyId>|<TAB>'.
                var parts = _shotAction["body-editor-tab:".Length..].Split('|');
                var editor = RequireNode<ModsScreen>(GetTree().Root);
                // Without a '|' the tab title defaults to 'LOOK'.
                editor?.Controller.DevOpenBodyEditor(
                    parts[0], BodyStudioScene.TabIndex(parts.Length > 1 ? parts[1] : "LOOK"));
                return;
            }
            switch (_shotAction)
            {
                case "body-editor-validation":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenBodyEditor(
                        "earth", BodyStudioScene.TabIndex("VALIDATION"));
                    return;
                }
                case "part-editor":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenPartEditor();
                    return;
                }
                case "save-prompt":
                    FindFlightScene()?.Controller.DevOpenSavePromptForShot();
                    return;
                case "manual-saves":
                    FindFlightScene()?.Controller.DevOpenManualSavesForShot();
                    return;
                case "career-craft-lost":
                    FindFlightScene()?.Controller.DevShowCareerCraftLostForShot();
                    return;
                case "failure-menu":
                    FindFlightScene()?.Controller.DevOpenFailureMenuForShot();
                    return;
                case "failure-menu-map":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Map mode opens before the failure menu for the '-map' variant.
                    controller.Controller.ShowMapModeForDev();
                    controller.Controller.DevOpenFailureMenuForShot();
                    return;
                }
                case "part-editor-new":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    // New part editors open on a category: 'propulsion' here, 'rcs' for
                    // 'part-editor-rcs'.
                    editor?.Controller.DevOpenNewPartEditor("propulsion");
                    return;
                }
                case "part-editor-water-density":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenWaterDensityEditor();
                    return;
                case "part-editor-sizes":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenPartSizesEditor();
                    return;
                case "part-editor-rcs":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOpenNewPartEditor("rcs");
                    return;
                }
                case "part-editor-ion-rcs":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenIonRcsEditor();
                    return;
                case "deployable-editor":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenMovingPartsEditor(false);
                    return;
                case "deployable-editor-motions":
                    // Motion demos open on 'drum' or 'nozzle'. The picker names add 'motion' or
                    // 'picture' as a second argument.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenMotionDemoEditor("drum");
                    return;
                case "deployable-editor-motion-picker":
                    RequireNode<ModsScreen>(GetTree().Root)
                        ?.Controller.DevOpenMotionDemoEditor("drum", "motion");
                    return;
                case "deployable-editor-picture-picker":
                    RequireNode<ModsScreen>(GetTree().Root)
                        ?.Controller.DevOpenMotionDemoEditor("drum", "picture");
                    return;
                case "deployable-editor-motions-nozzle":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenMotionDemoEditor("nozzle");
                    return;
                case "deployable-editor-points":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenMovingPartsEditor(true);
                    return;
                case "part-copy-picker":
                    // The copy picker passes true and the override picker false.
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStockPartPicker(true);
                    return;
                case "part-override-picker":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenStockPartPicker(false);
                    return;
                case "part-copy-solar":
                    RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevCopyStockPart("solar_panel");
                    return;
            }
            if (_shotAction.StartsWith("part-shine", StringComparison.Ordinal))
            {
                var controller = RequireNode<ModsScreen>(GetTree().Root);
                // 'part-shine' opens the 'round' demo, and 'part-shine-<x>' opens x.
                controller?.Controller.DevOpenShineDemo(
                    _shotAction == "part-shine" ? "round" : _shotAction["part-shine-".Length..]);
                return;
            }
            if (_shotAction == "animation-templates")
            {
                RequireNode<ModsScreen>(GetTree().Root)?.Controller.DevOpenAnimationTemplates(null);
                return;
            }
            if (_shotAction.StartsWith("part-editor-stock:", StringComparison.Ordinal))
            {
                RequireNode<ModsScreen>(GetTree().Root)?.Controller
                    .DevOverrideStockPart(_shotAction["part-editor-stock:".Length..]);
                return;
            }
            if (_shotAction.StartsWith("animation-template:", StringComparison.Ordinal))
            {
                var provider = RequireNode<ModsScreen>(GetTree().Root);
                // Opens the animation template named in the suffix; plain 'animation-templates'
                // above passes null.
                provider?.Controller.DevOpenAnimationTemplates(
                    _shotAction["animation-template:".Length..]);
                return;
            }
            switch (_shotAction)
            {
                case "override-part-leg":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOverrideStockPart("landing_leg");
                    return;
                }
                case "override-part-solar":
                {
                    var editor = RequireNode<ModsScreen>(GetTree().Root);
                    editor?.Controller.DevOverrideStockPart("solar_panel");
                    return;
                }
                case "structure-colliders":
                {
                    var controller = FindFlightScene();
                    if (controller == null) return;
                    // Colliders on with the zoom fixed at 9.0.
                    controller.Controller.DevSetDebugColliders(true);
                    controller.Controller.DevSetEffectiveZoom(9.0);
                    return;
                }
                case "map-earth-surface":
                {
                    var m = FindMapView();
                    if (m == null)
                    {
                        Fail("UI inspection: no MapView for map-earth-surface");
                        return;
                    }
                    var flight = FindFlightScene();
                    // With a flight scene, the map opens through it. Otherwise the map view is
                    // made visible directly before the surface focus on earth.
                    if (flight != null)
                    {
                        flight.Controller.ShowMapModeForDev();
                    }
                    else
                    {
                        m.Visible = true;
                    }
                    m.Controller.DevFocusSurface("earth", -1.5759160444, 22.5, 0.0);
                    return;
                }
            }
            if (_shotAction == "menu-hover")
            {
                var root = RequireNode<MainMenu>(GetTree().Root);
                // Finds the first BracketButton under the main menu.
                var button = root != null ? RequireNode<BracketButton>(root) : null;
                if (button == null)
                {
                    Fail("UI inspection: no menu button for menu-hover");
                    return;
                }
                // Forces the hover flag, enables per-frame processing and emits MouseEntered, so
                // the button is in its hovered look without a real pointer.
                button.DevForceHovered = true;
                button.SetProcess(true);
                button.EmitSignal(Control.SignalName.MouseEntered);
                return;
            }
            if (_shotAction == "menu-utility-pressed")
            {
                // The fourth utility button is forced into the pressed state.
                var root = RequireNode<MainMenu>(GetTree().Root);
                var buttons = new List<BracketButton>();
                if (root != null)
                {
                    // Buttons are collected in FindNodes order, and fewer than four fails the run.
                    FindNodes(root, buttons);
                }
                if (buttons.Count < 4)
                {
                    Fail("UI inspection: no utility button for pressed state");
                    return;
                }
                buttons[3].DevForcePressed = true;
                return;
            }
            if (_shotAction is "main-settings" or "main-host-new" or
                    "main-analytics-notice" or "main-saves" or "main-saves-single" or
                    "main-missing-mods" or "main-save-actions" or
                    "main-host-confirm" or "main-save-delete" or "main-new-sandbox" or
                    "main-multiplayer" or
                    "main-save-overflow-pointer" or
                    "main-save-overflow-dragout" or
                    "main-new-career" or "main-career-missions" or "main-save-duplicate" or
                    "main-host")
            {
                // One MainMenu lookup serves all these names. The branch chain maps each to a
                // hook, and its final else is reached only by 'main-missing-mods'.
                var mm = RequireNode<MainMenu>(GetTree().Root);
                if (mm == null)
                {
                    Fail($"UI inspection: no MainMenu for {_shotAction}");
                    return;
                }
                if (_shotAction == "main-settings")
                {
                    mm.DevOpenSettings();
                }
                else if (_shotAction == "main-multiplayer")
                {
                    // Multiplayer views by name: 0 plain, 1 host, 4 host-new and 5 host-confirm.
                    mm.DevOpenMultiplayer(0);
                }
                else if (_shotAction == "main-host")
                {
                    mm.DevOpenMultiplayer(1);
                }
                else if (_shotAction == "main-host-new")
                {
                    mm.DevOpenMultiplayer(4);
                }
                else if (_shotAction == "main-host-confirm")
                {
                    mm.DevOpenMultiplayer(5);
                }
                else if (_shotAction == "main-analytics-notice")
                {
                    mm.DevOpenAnalyticsNotice();
                }
                else if (_shotAction == "main-saves")
                {
                    mm.DevOpenSaves();
                }
                else if (_shotAction == "main-saves-single")
                {
                    mm.DevOpenSingleSave();
                }
                else if (_shotAction == "main-save-overflow-pointer")
                {
                    mm.DevOpenSingleSave();
                    // The overflow button lookup is deferred until after the single-save view
                    // opens. The ellipsis icon text identifies the button, and a missing button
                    // fails the run.
                    var callable = Callable.From(() =>
                    {
                        var more = FindButtonByText(mm, LucideIcons.Ellipsis);
                        if (more == null)
                        {
                            Fail("UI inspection: no save overflow button");
                            return;
                        }
                        PushGuiClick(more);
                        // A second deferral checks the result of the click. A modal blocking input
                        // counts as success, and anything else fails the run.
                        Callable.From(() =>
                        {
                            if (UiModal.IsBlockingInput)
                            {
                                return;
                            }
                            Fail("UI inspection: save overflow opened Resume");
                        }).CallDeferred();
                    });
                    callable.CallDeferred();
                }
                else if (_shotAction == "main-save-overflow-dragout")
                {
                    mm.DevOpenSingleSave();
                    // Same setup as the pointer case, but the press is dragged off the button.
                    var callable = Callable.From(() =>
                    {
                        var more = FindButtonByText(mm, LucideIcons.Ellipsis);
                        if (more == null)
                        {
                            Fail("UI inspection: no save overflow button");
                            return;
                        }
                        PushGuiDragOut(more);
                        // Here the check is reversed: a blocking modal after the drag-out means
                        // the action fired, which fails the run.
                        Callable.From(() =>
                        {
                            if (!UiModal.IsBlockingInput)
                            {
                                return;
                            }
                            Fail("UI inspection: drag-out activated save action");
                        }).CallDeferred();
                    });
                    callable.CallDeferred();
                }
                else if (_shotAction == "main-new-sandbox")
                {
                    mm.DevOpenNewSave(false);
                }
                else if (_shotAction == "main-new-career")
                {
                    mm.DevOpenNewSave(true);
                }
                else if (_shotAction == "main-career-missions")
                {
                    mm.DevOpenDebugCareerMissions();
                }
                else if (_shotAction == "main-save-delete")
                {
                    mm.DevOpenSaveDelete();
                }
                else if (_shotAction == "main-save-actions")
                {
                    mm.DevOpenSaveActions(false);
                }
                else if (_shotAction == "main-save-duplicate")
                {
                    mm.DevOpenSaveActions(true);
                }
                else
                {
                    mm.DevOpenMissingModsPrompt();
                }
                return;
            }
            if (_shotAction is "main-info" or "main-credits" or "main-guide"
                or "main-test-scenarios")
            {
                var mm = RequireNode<MainMenu>(GetTree().Root);
                if (mm == null)
                {
                    Fail($"UI inspection: no MainMenu for {_shotAction}");
                    return;
                }
                if (_shotAction == "main-info")
                {
                    mm.DevOpenInfo();
                }
                else if (_shotAction == "main-guide")
                {
                    mm.DevOpenGuide();
                }
                else if (_shotAction == "main-test-scenarios")
                {
                    // 'main-test-scenarios' opens info and then the debug view; the final else is
                    // 'main-credits'.
                    mm.DevOpenInfo();
                    mm.DevOpenDebug();
                }
                else
                {
                    mm.DevOpenCredits();
                }
                return;
            }
            if (_shotAction is "flight-missions" or "flight-exploration")
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail($"UI inspection: no FlightScene for {_shotAction}");
                    return;
                }
                // Keeps this node processing through a paused tree, seeds career demo data, then
                // opens the goals overlay. True selects the exploration view.
                ProcessMode = ProcessModeEnum.Always;
                flight.Controller.DevSeedCareerDemo();
                flight.Controller.DevOpenGoalsOverlay(
                    _shotAction == "flight-exploration");
                return;
            }
            if (_shotAction == "career-result")
            {
                // The two result names show the mission result for different mission ids.
                FindFlightScene()?.Controller.DevShowCareerMissionResult("make_it_yours");
                return;
            }
            if (_shotAction == "career-bonus-result")
            {
                FindFlightScene()?.Controller.DevShowCareerMissionResult("moon_flag_return");
                return;
            }
            if (IsFleetInspection(_shotAction))
            {
                // Fleet names are recognised by IsFleetInspection. Scroll has its own hook, the
                // three service names share one hook with the suit and refit flags, and any other
                // fleet name shows the plain fleet.
                var hub = RequireNode<CareerHubScene>(GetTree().Root);
                if (hub == null)
                {
                    Fail("UI inspection: no CareerHubScene for Fleet.");
                    return;
                }
                if (_shotAction == "career-fleet-scroll")
                {
                    hub.DevScrollFleetToEnd();
                }
                else if (_shotAction is "career-fleet-services"
                              or "career-fleet-suit"
                              or "career-fleet-refit")
                {
                    hub.DevShowFleetServices(
                        _shotAction == "career-fleet-suit",
                        _shotAction == "career-fleet-refit");
                }
                else
                {
                    hub.DevShowFleet();
                }
                return;
            }
            if (_shotAction is "career-open-world" or "career-statistics" or "career-open-world-locked" or
                    "career-program-completed" or "career-discoveries" or
                    "career-discovery-detail" or "career-discovery-small-bodies" or
                    "career-discovery-complete" or
                    "career-program-locked" or "career-orbit-briefing" or "career-bonus-briefing" or "career-briefing")
            {
                // Career hub views by name. 'completed' and 'locked' select the same mission, and
                // 'discovery-detail' and 'discovery-complete' make the same expansion. The last
                // else is reached only by 'career-briefing'.
                var hub = RequireNode<CareerHubScene>(GetTree().Root);
                if (hub == null)
                {
                    Fail($"UI inspection: no CareerHubScene for {_shotAction}");
                    return;
                }
                if (_shotAction == "career-statistics")
                {
                    hub.DevShowWorldStatistics();
                }
                else if (_shotAction == "career-program-completed")
                {
                    hub.DevSelectProgramMission("make_it_yours");
                }
                else if (_shotAction == "career-program-locked")
                {
                    hub.DevSelectProgramMission("make_it_yours");
                }
                else if (_shotAction is "career-open-world" or
                             "career-open-world-locked")
                {
                    hub.DevShowOpenWorld();
                }
                else if (_shotAction == "career-discoveries")
                {
                    hub.DevShowDiscoveries();
                }
                else if (_shotAction == "career-discovery-detail")
                {
                    hub.DevExpandEarthDiscoveries();
                }
                else if (_shotAction == "career-discovery-complete")
                {
                    hub.DevExpandEarthDiscoveries();
                }
                else if (_shotAction == "career-discovery-small-bodies")
                {
                    hub.DevShowSmallBodyDiscoveries();
                }
                else if (_shotAction == "career-orbit-briefing")
                {
                    hub.DevOpenBriefing("your_first_orbit");
                }
                else if (_shotAction == "career-bonus-briefing")
                {
                    hub.DevOpenBriefing("moon_flag_return");
                }
                else
                {
                    hub.DevOpenRecommendedBriefing();
                }
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("pin:"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for pin");
                    return;
                }
                // Defaults for five comma fields. 'pin:3000' replaces only the first, while
                // 'pin:3000,,45' also sets the second to 0, because TryParse writes 0 when it
                // fails.
                var pinValues = new double[] { 2000, 1.5, 60, 0, 0 };
                var pinArgs = _shotAction.Substring("pin:".Length).Split(',');
                for (int i = 0; i < pinArgs.Length && i < pinValues.Length; i++)
                {
                    double.TryParse(pinArgs[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out pinValues[i]);
                }
                // The first field goes to DevPinVessel with the fourth and fifth, the second sets
                // the zoom, and the third is the free-look pitch.
                flight.Controller.DevEnableVolumetricPlume(true);
                flight.Controller.DevPinVessel(pinValues[0], pinValues[3], pinValues[4]);
                flight.Controller.DevSetEffectiveZoom(pinValues[1]);
                flight.Controller.DevSetFreeLook(0, pinValues[2]);
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("plume-burn"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for plume-burn");
                    return;
                }
                // Defaults: 1.5 zoom, 105 pitch look, throttle zero, sim rate one.
                double zoom = 1.5;
                double seconds = 105;
                double heading = 0; double throttle = 0; double simRate = 1;
                // Comma fields after the first colon are zoom, free-look pitch, an unread third
                // field, throttle, sim rate and heading. A field that fails to parse becomes 0,
                // not its default.
                var o = _shotAction.IndexOf(':');
                if (o >= 0)
                {
                    var chunks = _shotAction.Substring(o + 1).Split(',');
                    if (chunks.Length >= 1)
                    {
                        double.TryParse(chunks[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out zoom);
                    }
                    if (chunks.Length >= 2)
                    {
                        double.TryParse(chunks[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out seconds);
                    }
                    if (chunks.Length >= 4)
                    {
                        double.TryParse(chunks[3], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out throttle);
                    }
                    if (chunks.Length >= 5)
                    {
                        double.TryParse(chunks[4], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out simRate);
                    }
                    if (chunks.Length >= 6)
                    {
                        double.TryParse(chunks[5], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out heading);
                    }
                }
                flight.Controller.DevEnableVolumetricPlume(true);
                flight.Controller.DevSetEffectiveZoom(zoom);
                flight.Controller.DevSetFreeLook(heading, seconds);
                // Holds control with zeros for the first two inputs, the parsed throttle and sim
                // rate, and true.
                flight.Controller.DevHoldControl(0, 0, throttle, simRate, true);
                return;
            }
            if (_shotAction != null)
            {
                // Opens section n, steps back, and for '-forward:' steps forward again, so both
                // history directions start from the same section.
                if (_shotAction.StartsWith("main-info-back:", StringComparison.Ordinal) ||
                    _shotAction.StartsWith("main-info-forward:", StringComparison.Ordinal))
                {
                    var controller = RequireNode<MainMenu>(GetTree().Root);
                    var forward = _shotAction.StartsWith("main-info-forward:", StringComparison.Ordinal);
                    // The section index is whatever follows the first colon; a non-integer, or a
                    // missing main menu, does nothing.
                    var value = _shotAction[(_shotAction.IndexOf(':') + 1)..];
                    if (controller != null && int.TryParse(value, out var index))
                    {
                        controller.DevOpenInfoSection(index);
                        controller.DevNavigateBack();
                        if (forward)
                        {
                            controller.DevNavigateForward();
                        }
                    }
                    return;
                }
            }
            if (_shotAction != null && _shotAction.StartsWith(
                    "main-info-synthback:", StringComparison.Ordinal))
            {
                // Same start as above, but goes back through NavigationInput.Back instead of the
                // menu's own hook.
                var controller = RequireNode<MainMenu>(GetTree().Root);
                if (controller != null && int.TryParse(
                        _shotAction["main-info-synthback:".Length..], out var index))
                {
                    controller.DevOpenInfoSection(index);
                    NavigationInput.Back();
                }
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("main-info-section:"))
            {
                var controller = RequireNode<MainMenu>(GetTree().Root);
                if (controller == null)
                {
                    Fail($"UI inspection: no MainMenu for {_shotAction}");
                    return;
                }
                if (int.TryParse(_shotAction["main-info-section:".Length..], out var index))
                {
                    controller.DevOpenInfoSection(index);
                }
                return;
            }
            if (_shotAction == "builder-zoom-out")
            {
                var grid = RequireNode<GridCanvas>(GetTree().Root);
                if (grid == null)
                {
                    Fail("UI inspection: no GridCanvas for builder-zoom-out");
                    return;
                }
                // Sets the grid to the minimum zoom the grid itself reports.
                grid.DevSetZoom(grid.DevMinZoom());
                return;
            }
            if (_shotAction == "builder-frame")
            {
                var grid = RequireNode<GridCanvas>(GetTree().Root);
                if (grid == null)
                {
                    Fail("UI inspection: no GridCanvas for builder-frame");
                    return;
                }
                // Frames the blueprint for the grid's current size.
                grid.FrameBlueprintForSnapshot(grid.Size);
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("readout-dialog"))
            {
                FlightSituation? situation = null;
                // Picks the situation whose id follows the last ':' of the action. The loop keeps
                // the last match, and no match leaves null.
                foreach (var candidate in ReadoutCatalog.Situations)
                {
                    if (_shotAction.EndsWith(":" + ReadoutCatalog.SituationId(candidate)))
                    {
                        situation = candidate;
                    }
                }

                var host = GetTree().CurrentScene;
                // The dialog's host is the HUD node, then HUDLayer/HUD, then the current scene
                // itself.
                ReadoutSettingsDialog.Open(host.GetNodeOrNull("HUD")
                                           ?? host.GetNodeOrNull("HUDLayer/HUD") ?? host, situation);
                return;
            }
            if (_shotAction == "hide-fps")
            {
                RequireNode<TelemetryPanel>(GetTree().Root)?.DevHideFps();
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("builder-focus:"))
            {
                var gridFocus = RequireNode<GridCanvas>(GetTree().Root);
                var focusArgs = _shotAction["builder-focus:".Length..].Split(',');
                var focusCulture = System.Globalization.CultureInfo.InvariantCulture;
                // Exactly three floats are needed: 'builder-focus:4,10,2' focuses cell (4, 10) at
                // zoom 2. Anything else, or a missing grid, fails.
                if (gridFocus != null && focusArgs.Length == 3
                    && float.TryParse(focusArgs[0], System.Globalization.NumberStyles.Float, focusCulture, out var focusX)
                    && float.TryParse(focusArgs[1], System.Globalization.NumberStyles.Float, focusCulture, out var focusY)
                    && float.TryParse(focusArgs[2], System.Globalization.NumberStyles.Float, focusCulture, out var focusZoom))
                {
                    gridFocus.Controller.DevFocusCell(new Vector2(focusX, focusY), focusZoom);
                }
                else
                {
                    Fail("UI inspection: builder-focus wants <cellX>,<cellY>,<zoom>");
                }
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("builder-zoom:"))
            {
                var grid = RequireNode<GridCanvas>(GetTree().Root);
                // An unparsable zoom, or a missing grid, returns quietly.
                if (grid != null && float.TryParse(
                    _shotAction["builder-zoom:".Length..],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var zoom))
                {
                    grid.DevSetZoom(zoom);
                }
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("fuel-tap:"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for fuel-tap");
                    return;
                }
                var partId = _shotAction["fuel-tap:".Length..];
                // Selects the tank whose part id follows the colon.
                flight.Controller.DevSelectFuelTank(partId);
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("fuel-tap-zoom:"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for fuel-tap-zoom");
                    return;
                }
                // Splits at the first colon: 'fuel-tap-zoom:tank1:30' selects 'tank1', then sets
                // the zoom to 30.
                var fzArgs = _shotAction["fuel-tap-zoom:".Length..].Split(':', 2);
                if (fzArgs.Length != 2 || !double.TryParse(
                    fzArgs[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var targetZoom))
                {
                    Fail("UI inspection: expected fuel-tap-zoom:<part>:<px/m>");
                    return;
                }
                flight.Controller.DevSelectFuelTank(fzArgs[0]);
                flight.Controller.DevSetEffectiveZoom(targetZoom);
                return;
            }
            if (_shotAction != null && (_shotAction.StartsWith("rcs-burn:") ||
                _shotAction == "thrust-burn"))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for dev-hold");
                    return;
                }
                // 'thrust-burn' holds with only the fourth argument at 1 and true.
                // 'rcs-burn:<a>,<b>,<c>' passes its three fields, 0 when missing, with 0 and
                // false. For example, 'rcs-burn:1,,0.5' gives (1, 0, 0.5, 0, false).
                if (_shotAction == "thrust-burn")
                {
                    flight.Controller.DevHoldControl(0, 0, 0, 1, true);
                    return;
                }
                var holdArgs = _shotAction["rcs-burn:".Length..].Split(',');
                double Hold(int index) => index < holdArgs.Length && double.TryParse(
                    holdArgs[index],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var value) ? value : 0;
                flight.Controller.DevHoldControl(Hold(0), Hold(1), Hold(2), 0, false);
                return;
            }
            if (_shotAction != null && _shotAction.StartsWith("map-filter:hide="))
            {
                var flight = FindFlightScene();
                if (flight == null)
                {
                    Fail("UI inspection: no FlightScene for map-filter");
                    return;
                }
                // Opens map mode, hides the comma-separated categories, then opens the filter
                // menu.
                flight.Controller.ShowMapModeForDev();
                var hidden = _shotAction["map-filter:hide=".Length..];
                flight.Controller.DevSetMapHiddenCategories(hidden.Split(','));
                flight.Controller.DevOpenMapFilterMenu();
                return;
            }
            // Reached only when no branch above matched the action.
            Fail($"UI inspection: unknown action '{_shotAction}'");
        }
}
