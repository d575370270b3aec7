using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>Flight view orchestration.</summary>
internal sealed partial class FlightSceneController
{

    // ---- DevTools smoke hooks ----

    /// <summary>SAS smoke surface: the current SAS, manual-navigation and nose state as JSON.</summary>
    public string DevSasReport()
    {
        // Radians to degrees, rounded to 2 places. Null passes through, and π/2 gives 90.
        static double? Deg(double? r) =>
            r is { } v
                ? Math.Round(v * 180.0 / Math.PI, 2)
                : null;
        // Null when there is no direction or when BurnAngle gives no angle for it.
        static double? DirDeg(Vec2D? d) =>
            d is { } v && GuidanceAttitudeController.BurnAngle(v, 1e-9) is { } a ? Deg(a) : null;
        // An empty JSON object when there is no world or no active vessel.
        if (_world == null || !_world.HasActiveVessel) return "{}";
        var v = _world.ActiveVessel;
        var s = v.State;
        // Called only for its out value. The returned bool is not used.
        _manualNavigation.OverridesManeuver(_world, out var navDirection);
        return JsonSerializer.Serialize(new
        {
            sasOn = s.SasEnabled,
            mode = s.SasMode.ToString(),
            aimControls = SasAimControls.Shown(v).ToString(),
            manualNavigation = _manualNavigation.ShowsFor(_world),
            noseDeg = Deg(VesselControlFrame.NoseAngle(v)),
            refDeg = Deg(s.SasReferenceAngle),
            // The manual-navigation burn bearing in degrees, or null when none.
            navBurnDeg = DirDeg(navDirection),
            maneuverNaffDeg = DirDeg(ManeuverDirection.Of(_world)),
            manualNavDeg = DirDeg(ManualManeuverNode.Direction(v)),
            simTime = Math.Round(_world.SimTime, 1),
        });
    }

    /// <summary>Manual-navigation smoke: switch the manual navigation session on or off.</summary>
    public void DevSetManualNavigation(bool on)
    {
        // Toggles only on a mismatch, so repeated calls with the same value change nothing.
        if (_manualNavigation.Session.Enabled != on) _manualNavigation.Toggle();
    }

    /// <summary>SAS-aim smoke: request an aim offset in degrees through the shared
    /// sim input. Pass 0 to re-home.</summary>
    public void DevRequestSasOffset(double degrees)
    {
        // Non-finite input is ignored. For example, 90 degrees is sent as π/2 radians.
        if (_sim == null || !double.IsFinite(degrees)) return;
        _sim.Input.SasAngleOffsetRequest = Math.PI * degrees / 180.0;
    }

    /// <summary>Rock smoke: request a grab.</summary>
    public void DevGrabRock() { if (_sim != null) _sim.Input.GrabRockRequested = true; }

    /// <summary>Rock smoke: request a throw.</summary>
    public void DevThrowRock() { if (_sim != null) _sim.Input.ThrowRockRequested = true; }
    public void DevActivateLaunchEscape()
    {
        // Targets only the first part with a launch escape.
        var b = _activeVessel.Blueprint; if (b == null) return;
        foreach (var p in b.Parts)
            if (PartCatalog.Resolve(p)?.LaunchEscape != null)
            { _sim.Input.ActivateLaunchEscapeInstanceId = p.InstanceId; return; }
    }

    /// <summary>
    /// Jettisons the first part with a launch escape, and does nothing when there is none.
    /// </summary>
    public void DevJettisonLaunchEscape()
    {
        var b = _activeVessel.Blueprint; if (b == null) return;
        string? id = null;
        foreach (var p in b.Parts)
            if (PartCatalog.Resolve(p)?.LaunchEscape != null)
            { id = p.InstanceId; break; }
        if (id == null) return;
        // Activate runs once as the part stands, then again after the part's tank entry is set to
        // 0 kg, so the second call sees the escape motor with no fuel.
        LaunchEscapeResolver.Activate(_world, _activeVessel, id);
        _activeVessel.State.TankFuelKg[id] = 0;
        LaunchEscapeResolver.Activate(_world, _activeVessel, id);
    }

    /// <summary>
    /// Only the first fairing that is not a cargo bay is jettisoned.
    /// </summary>
    public void DevJettisonFairing()
    {
        var b = _activeVessel.Blueprint; if (b == null) return;
        foreach (var p in b.Parts)
        {
            if (p.FairingIsCargoBay) continue;
            var d = PartCatalog.Resolve(p);
            if (d == null || d.Category != PartCategory.Fairing) continue;
            FairingJettisonResolver.Jettison(_world, _activeVessel, p.InstanceId);
            return;
        }
    }

    /// <summary>Screenshot probe for the delete-craft confirm — prefers a vessel other
    /// than the active one.</summary>
    public void DevOpenDeleteVesselConfirm()
    {
        // Falls back to the active vessel when it is the only one.
        var v = _activeVessel;
        for (int i = 0; i < _world.Vessels.Count; i++)
        {
            if (_world.Vessels[i].Id != _world.ActiveVesselId)
            {
                v = _world.Vessels[i];
                break;
            }
        }
        ConfirmDeleteFlightVessel(v);
    }

    /// <summary>Screenshot probe: open the Save prompt.</summary>
    public void DevOpenSavePromptForShot()
    {
        // Fills the save name and blueprint only when they are unset, so an existing name and
        // blueprint are kept.
        _saveName ??= "screenshot";
        _launchBlueprint ??= _activeVessel.Blueprint;
        OpenSavePrompt(null);
    }

    /// <summary>Force the post-loss recovery dialog for the centre-modal acceptance frame.</summary>
    public void DevOpenFailureMenuForShot() => _failureMenu?.DevForceOpen(null);

    /// <summary>Force the <b>career recovery</b> overview (craft lost) and the recovery pill
    /// for shots no sandbox flight can reach.</summary>
    public void DevShowCareerCraftLostForShot()
    {
        // The kind changes before the refresh so that the overlay reads the destroyed kind.
        _activeVessel.Kind = VesselKind.Debris;
        _guidanceOverlay?.RefreshCurrent();
        _failureMenu?.DevForcePill();
    }

    /// <summary>Mark the launch and parachute coaching steps done, then revert to launch.</summary>
    public void DevRevertCareerGuidanceForShot()
    {
        // Steps go into both the flight-local set and progression before the revert, so the revert
        // starts past them.
        foreach (var id in new[] {
            "ignite_first_rocket",
            "turn_first_rocket_left",
            "turn_first_rocket_right",
            "lower_first_throttle",
            "raise_first_throttle",
            "open_first_map",
            "close_first_map",
            "climb_first_rocket",
            "deploy_first_parachute_semi",
            "deploy_first_parachute_full",
        })
        {
            _world.FlightGuidanceCompletedStepIds.Add(id);
            _world.Progression.SeenGuidanceStepIds.Add(id);
        }
        // Records an engine action alongside the completed steps.
        _guidanceActions.Add("engine");
        RevertToLaunch();
        GD.Print($"CAREER_GUIDANCE_RETRY localSteps={_world.FlightGuidanceCompletedStepIds.Count} " +
                 $"actions={_guidanceActions.Count} overlay={_guidanceOverlay?.Visible ?? false}");
    }

    /// <summary>Jump the launch trainer to the first-parachute step.</summary>
    public void DevShowParachuteGuidanceForShot()
    {
        foreach (var id in new[] {
            "ignite_first_rocket",
            "turn_first_rocket_left",
            "turn_first_rocket_right",
            "lower_first_throttle",
            "raise_first_throttle",
            "open_first_map",
            "close_first_map",
            "climb_first_rocket",
        }) _guidanceOverlay?.CompleteStep(id);
    }

    /// <summary>Jump the trainer to the climb step.</summary>
    public void DevShowAltitudeGuidanceForShot()
    {
        foreach (var id in new[] {
            "ignite_first_rocket",
            "turn_first_rocket_left",
            "turn_first_rocket_right",
            "lower_first_throttle",
            "raise_first_throttle",
            "open_first_map",
            "close_first_map",
        })
            _guidanceOverlay?.CompleteStep(id);
    }

    /// <summary>
    /// Completes only the sideways map-open step.
    /// </summary>
    public void DevShowSidewaysAscentGuidanceForShot()
        => _guidanceOverlay?.CompleteStep("sideways_open_map");

    /// <summary>Jump the reentry coaching to the ocean-target step.</summary>
    public void DevShowFireAndWaterOceanGuidanceForShot()
    {
        foreach (var id in new[]
        {
            "reentry_open_map",
            "reentry_select_retrograde",
            "reentry_ignite",
            "reentry_trim_burn",
        })
        {
            _guidanceOverlay?.CompleteStep(id);
        }
    }

    /// <summary>
    /// Completes the reentry steps through the semi-deployed chute.
    /// </summary>
    public void DevShowFireAndWaterFullChuteGuidanceForShot()
    {
        foreach (var id in new[]
        {
            "reentry_open_map",
            "reentry_select_retrograde",
            "reentry_ignite",
            "reentry_trim_burn",
            "reentry_target_ocean",
            "reentry_cutoff",
            "reentry_fire_stage",
            "reentry_close_map",
            "reentry_hold_shield",
            "reentry_deploy_chute_semi",
        })
        {
            _guidanceOverlay?.CompleteStep(id);
        }
    }

    /// <summary>
    /// Completes the two-stage steps up to booster shutdown.
    /// </summary>
    public void DevShowTwoStageSeparationGuidanceForShot()
    {
        foreach (var id in new[]
        {
            "two_stage_pad_sas_prograde",
            "ignite_two_stage_booster",
            "two_stage_reach_10km",
            "shutdown_two_stage_booster",
        })
            _guidanceOverlay?.CompleteStep(id);
    }

    /// <summary>
    /// Completes the two-stage steps through capsule separation.
    /// </summary>
    public void DevShowTwoStageRetrogradeGuidanceForShot()
    {
        foreach (var id in new[]
        {
            "two_stage_pad_sas_prograde",
            "ignite_two_stage_booster",
            "two_stage_reach_10km",
            "shutdown_two_stage_booster",
            "separate_two_stage_booster",
            "ignite_two_stage_upper",
            "clear_two_stage_booster",
            "shutdown_two_stage_upper",
            "separate_two_stage_capsule",
        })
            _guidanceOverlay?.CompleteStep(id);
    }

    public void DevShowCleanBreakStageGuidanceForShot()
    {
        // Disables upper_engine, replaces all stages with one stage holding it and the separator,
        // then hands the vessel to the staging panel. The panel must exist, because the
        // null-forgiving access throws otherwise.
        _activeVessel.State.DisabledEngineIds.Add("upper_engine");
        _activeVessel.Stages = new List<StageSpec>
        {
            new() { PartIds = new[] { "upper_engine", "separator" } }
        };
        _stagingPanel!.Controller.Vessel = _activeVessel;
        foreach (var id in new[]
        {
            "ignite_clean_break",
            "clean_break_reach_10km",
        })
            _guidanceOverlay?.CompleteStep(id);
    }

    /// <summary>Jump the long-approach coaching past the burn step.</summary>
    public void DevShowLongApproachCloseGuidanceForShot()
    {
        foreach (var id in new[]
        {
            "approach_briefing",
            "approach_navigate_to",
            "approach_read_plan",
            "approach_sas_maneuver",
            "approach_burn",
        })
            _guidanceOverlay?.CompleteStep(id);
    }

    /// <summary>
    /// Builds on the close-in jump, then also completes approach_close_in.
    /// </summary>
    public void DevShowLongApproachMatchGuidanceForShot()
    {
        DevShowLongApproachCloseGuidanceForShot();
        _guidanceOverlay?.CompleteStep("approach_close_in");
    }

    /// <summary>
    /// Builds on the match jump, then completes both match steps.
    /// </summary>
    public void DevShowLongApproachSpotGuidanceForShot()
    {
        DevShowLongApproachMatchGuidanceForShot();
        _guidanceOverlay?.CompleteStep("approach_match");
        _guidanceOverlay?.CompleteStep("approach_match_cutoff");
    }

    /// <summary>
    /// Completes only the EVA briefing step.
    /// </summary>
    public void DevShowFirstEvaTargetGuidanceForShot()
        => _guidanceOverlay?.CompleteStep("first_eva_briefing");

    /// <summary>Generic active-mission guidance jump for screenshot/smoke hooks.</summary>
    public void DevShowGuidanceStepForShot(string stepId)
    {
        // Walks every phase's steps in mission order and marks each step before the target as
        // completed, both for this flight and in progression. If the id never matches, every step
        // of the mission has been marked by the time the warning is logged.
        if (_guidanceOverlay == null) return;
        foreach (var phase in _guidanceOverlay.Mission.Phases)
        foreach (var step in phase.GuidanceSteps)
        {
            if (step.Id == stepId)
            {
                _guidanceOverlay.RefreshCurrent();
                return;
            }

            _world.FlightGuidanceCompletedStepIds.Add(step.Id);
            _world.Progression.SeenGuidanceStepIds.Add(step.Id);
        }
        GD.PushWarning($"Unknown guidance step '{stepId}' for {_guidanceOverlay.Mission.Id}");
    }

    /// <summary>Force the recovery pill, optionally switching RCS on first.</summary>
    public void DevShowRecoveryPillForShot(bool enableRcs)
    {
        // RCS is only ever switched on here, never off.
        if (enableRcs) _activeVessel.State.RcsEnabled = true;
        _failureMenu?.DevForcePill();
    }

    /// <summary>Warning+ seeds on the first three rated parts of the live gameplay
    /// blueprint (best effort), so the headline frame shows every severity step.</summary>
    public void DevSeedHeatWarningsForShot()
    {
        if (_activeVessel.Blueprint == null) return;
        int seeded = 0;
        foreach (var p in _activeVessel.Blueprint.Parts)
        {
            var d = PartCatalog.Resolve(p);
            // Parts whose limit is at or below the 290 K base are skipped, since the span above
            // the base would be zero or negative.
            if (d == null || d.MaxTemperatureK <= 290.0) continue;
            // f is 0.92, 0.95 and 0.98 for the first three parts. For example, a 1290 K limit
            // seeded first gives 290 + 1000 × 0.92 = 1210 K.
            double f = 0.92 + seeded * 0.03;
            _activeVessel.State.PartTemperatureK[p.InstanceId] = 290.0 + (d.MaxTemperatureK - 290.0) * f;
            if (++seeded >= 3) break;
        }
    }

    /// <summary>Save-manager screenshot probe: seed two checkpoints and open the
    /// manage panel.</summary>
    public void DevOpenManualSavesForShot()
    {
        _saveName ??= "screenshot";
        _launchBlueprint ??= _activeVessel.Blueprint;
        // Seeds only when the save has no checkpoints yet, so repeated calls do not pile up
        // duplicates.
        var st = new Persistence.ManualSaveStore(null);
        if (st.List(_saveName).Count == 0)
        {
            st.Save(_saveName, "Before Moon burn", BuildManualSave("Before Moon burn"));
            st.Save(_saveName, "Apoapsis 200 km", BuildManualSave("Apoapsis 200 km"));
        }
        OpenManualSaves(null);
    }

    // ---- Hold-to-trigger (cursor and touch) ----

    private void ArmEngineHold(Vector2 screenPos)
    {
        // Records where and when the press began for the hold timer.
        _holdArmed = true;
        _holdFired = false;
        _holdScreen = screenPos;
        _holdStartMs = Time.GetTicksMsec();
    }

    /// <summary>Releasing after a hold popup must not also toggle the engine.</summary>
    private bool ConsumeEngineHold()
    {
        // Clears both flags, so each hold is reported once.
        bool fired = _holdFired;
        _holdArmed = false;
        _holdFired = false;
        return fired;
    }

    private void UpdateEngineHold()
    {
        if (!_holdArmed) return;
        // Any pinch, drag, touch move, open map or released press cancels the hold outright. It
        // does not restart the timer.
        if (_mapView.Visible || _touchPinching || _leftMouseDragged || _touchMoved
            || (!_leftMouseDown && !_touchPanning))
        {
            _holdArmed = false;
            return;
        }
        if (Time.GetTicksMsec() - _holdStartMs < EngineHoldMs) return;
        // Disarmed before any further check, so one arm fires at most one menu even when a later
        // check returns early.
        _holdArmed = false;
        // A hold with a modal open is a no-op.
        if (UiModal.IsBlockingInput || !_world.ContainsVessel(_activeVessel)) return;
        // The fairing check comes before the lost-signal check, so a see-through shell still opens
        // its menu on a craft without signal. Hinge, crossfeed and engine menus do not.
        var engine = HeldPartAtScreen(_holdScreen);
        if (engine == null) return;
        var see = SeeThroughShellOf(engine);
        if (see != null)
        {
            _holdFired = true;
            OpenFairingHoldMenu(see);
            return;
        }
        // A craft that has lost signal offers no control menus, checked before the
        // hinge/crossfeed/engine dispatch.
        if (ActiveVesselHasLostSignal()) return;
        // A hinge's hold opens the hinge menu instead of the engine menu.
        if (ArticulatedJointControl.RevoluteJointDef(_activeVessel, engine.InstanceId) != null)
        {
            _holdFired = true;
            OpenHingeHoldMenu(engine);
            return;
        }
        // A cross-feed valve's hold opens its open/closed toggle rather than the engine menu.
        if (CrossfeedValve.Supports(PartCatalog.Resolve(engine)))
        {
            _holdFired = true;
            OpenCrossfeedHoldMenu(engine);
            return;
        }
        // A part that matches no menu leaves _holdFired false, so the release can still act as a
        // normal tap.
        if (!IsEngine(engine)) return;
        _holdFired = true;
        OpenEngineHoldMenu(engine);
    }

    // ---- Flight hold popups ----

    private static bool IsEngine(GridPart part)
    {
        var def = PartCatalog.Resolve(part);
        // Needs both the engine category and an engine definition.
        return def?.Category == PartCategory.Propulsion && def.Engine != null;
    }

    /// <summary>The fairing shell a hold should open: the held shell itself, or the sealed
    /// fairing enclosing the held part — null when there is none, it is spent, or it is an
    /// unsealed cargo bay.</summary>
    private GridPart? SeeThroughShellOf(GridPart held)
    {
        var bp = _activeVessel.Blueprint;
        if (bp == null) return null;
        var target = held;
        // A shell resolves to itself. Any other part resolves to the sealed fairing enclosing it,
        // or to nothing.
        if (PartCatalog.Resolve(held)?.Category != PartCategory.Fairing)
        {
            // A held part that is not itself a shell resolves to the sealed fairing enclosing it.
            if (FairingSeal.SealedEnclosingFairingId(bp, _activeVessel.State, held.InstanceId) is not { } enclosing)
                return null;
            var shell = bp.ByInstanceId(enclosing);
            if (shell == null) return null;
            target = shell;
        }
        if (target.FairingSpent) return null;
        // A spent shell never opens. A cargo bay opens only once its walls are sealed. A plain
        // fairing opens whenever it is not spent.
        if (PartCatalog.Resolve(target)?.Category == PartCategory.Fairing)
        {
            // A cargo bay only counts once its walls are sealed.
            if (!target.FairingIsCargoBay || FairingSeal.IsWallSealed(_activeVessel.State, target.InstanceId))
                return target;
        }
        return null;
    }

    /// <summary>Every part one "see inside" toggle reveals: the fairing's cohort walk, or for
    /// a cargo bay its cohort members (the bay alone when it has no cohort).</summary>
    private static IEnumerable<string> SeeThroughCohortOf(GridBlueprint bp, GridPart shell)
        => shell.FairingIsCargoBay
            ? CargoBays.CohortContaining(bp, shell.InstanceId)?.MemberIds
                ?? new[] { shell.InstanceId }
            : FairingJettisonResolver.WalkFairingCohort(bp, shell.InstanceId);

    private GridPart? HeldPartAtScreen(Vector2 screenPos)
    {
        // Screen position to the world root's local space, then shifted by _worldOrigin into world
        // coordinates.
        var local = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse() * screenPos;
        var worldPoint = new Vec2D(local.X, local.Y) + _worldOrigin;
        return VesselHitTester.HitTest(_activeVessel, worldPoint, 0.2,
            PartPickShapes.Instance, seeThroughShellIds: null,
            visibleFirst: AppTheme.IsDesktop);
    }

    /// <summary>Hold a fairing shell: a "See inside" toggle that peeks the shell's whole
    /// cohort, reading back whether the shell is already peeked.</summary>
    private void OpenFairingHoldMenu(GridPart shell)
    {
        // No menu when the active vessel has no rails sprite.
        if (!_railsSprites.TryGetValue(_activeVessel.Id, out var sprite)) return;
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        var def = PartCatalog.Resolve(shell);
        // One toggle peeks the whole cohort.
        var cohort = SeeThroughCohortOf(bp, shell);
        // Uses a generic title when the shell's definition does not resolve.
        var menu = new HudActionMenu(def == null ? Loc.T("Fairing") : Loc.T(def.Name), 272f, opaque: false, deck: true);
        menu.AddWidget(DeckToggle.Create(
            Loc.T("See inside"),
            sprite.IsFairingPeeked(shell.InstanceId), on => sprite.SetFairingPeek(cohort, on)));
        OpenFlightActionMenu(menu, _holdScreen, shell.InstanceId, needsSignal: false);
    }

    private void OpenCrossfeedHoldMenu(GridPart part)
    {
        string id = part.InstanceId;
        var menu = new HudActionMenu(Loc.T(PartCatalog.Resolve(part).Name), 272f, opaque: false, deck: true);
        // Reads back the part's state and writes through the shared sim input.
        var crossfeed = DeckToggle.Create(Loc.T("Crossfeed"), part.CrossfeedOpen,
            open =>
            {
                // The instance id is written with the open flag, so the request names its part.
                _sim!.Input.CrossfeedPartInstanceId = id;
                _sim.Input.CrossfeedOpen = open;
            });
        crossfeed.TooltipText = Loc.T(
            "Joins compatible liquid fuel pools through this part. Both docked ports must be open. It does not separate or undock.");
        menu.AddWidget(crossfeed);
        // A valve that is also an engine adds the engine controls.
        if (IsEngine(part)) AddEngineHoldControls(menu, part);
        OpenFlightActionMenu(menu, _holdScreen, id, needsSignal: true);
    }

    /// <summary>Hold a hinge: its settings as sliders (turns to, both limits, both speeds), its
    /// unlock toggle and, on a valve, the crossfeed, with its travel drawn on the craft while the
    /// menu is open.</summary>
    private void OpenHingeHoldMenu(GridPart hinge)
    {
        var def = PartCatalog.Resolve(hinge);
        if (def?.Hinge == null) return;
        var scope = new HingeMenuClosure
        {
            controller = this,
            id = hinge.InstanceId,
            // A shared world's rules cap the hinge motors; elsewhere only the part's own range applies.
            cap = _world.SharedWorld ? _world.SharedRules.MaxHingeSpeedRadPerSec : double.PositiveInfinity,
            def = def,
            vessel = _activeVessel,
            hinge = hinge,
            menu = new HudActionMenu(Loc.T(def.Name), 272f, opaque: false, deck: true),
        };
        double halfTurn = Math.PI * HingeSettingText.DegreesPerRadian;
        double topSpeed = Math.Min(Math.PI, scope.cap) * HingeSettingText.DegreesPerRadian;
        scope.AddHingeSlider(Loc.T("Turns to"), HingeSetting.TurnsTo, -halfTurn, halfTurn,
            HingeSettingText.AngleStepDeg, HingeSettingText.Angle);
        scope.AddHingeSlider(Loc.T("CW limit"), HingeSetting.CwLimit, 0, halfTurn,
            HingeSettingText.AngleStepDeg, HingeSettingText.Limit);
        scope.AddHingeSlider(Loc.T("CCW limit"), HingeSetting.CcwLimit, 0, halfTurn,
            HingeSettingText.AngleStepDeg, HingeSettingText.Limit);
        scope.AddHingeSlider(Loc.T("Turn speed"), HingeSetting.TurnSpeed, HingeSettingText.SpeedSliderMinDeg, topSpeed,
            HingeSettingText.SpeedStepDeg, HingeSettingText.Speed);
        scope.AddHingeSlider(Loc.T("Return speed"), HingeSetting.ReturnSpeed, HingeSettingText.SpeedSliderMinDeg, topSpeed,
            HingeSettingText.SpeedStepDeg, HingeSettingText.Speed);
        scope.menu.AddWidget(DeckToggle.Create(Loc.T("Unlocked"),
            _activeVessel.State.UnlockedJointIds.Contains(hinge.InstanceId), scope.SetJointUnlocked));
        if (CrossfeedValve.Supports(def))
            scope.menu.AddWidget(DeckToggle.Create(Loc.T("Crossfeed"), hinge.CrossfeedOpen, scope.SetCrossfeed));
        if (_railsSprites.TryGetValue(_activeVessel.Id, out var sprite))
            scope.overlay = HingeRangeOverlay.Attach(sprite, _activeVessel, hinge.InstanceId, scope.IsMenuOpen);
        OpenFlightActionMenu(scope.menu, _holdScreen, hinge.InstanceId, needsSignal: true);
    }

    /// <summary>Hold an engine: its on/off toggle and, where supported, the gimbal-centre slider.</summary>
    private void OpenEngineHoldMenu(GridPart engine)
    {
        var def = PartCatalog.Resolve(engine);
        if (def?.Engine == null) return;
        var menu = new HudActionMenu(Loc.T(def.Name), 272f, opaque: false, deck: true);
        AddEngineHoldControls(menu, engine);
        OpenFlightActionMenu(menu, _holdScreen, engine.InstanceId, needsSignal: true);
    }

    /// <summary>The engine hold menu's controls: an on/off toggle for non-solid engines, and a
    /// gimbal-centre slider in degrees, limited to the engine's centre range, that requests the
    /// new centre through the shared sim input.</summary>
    private void AddEngineHoldControls(HudActionMenu menu, GridPart engine)
    {
        var def = PartCatalog.Resolve(engine);
        if (def?.Engine == null) return;
        string id = engine.InstanceId;
        var s = _activeVessel.State;
        // Solid motors get no on/off toggle.
        if (!def.Engine.IsSolidMotor)
        {
            menu.AddWidget(DeckToggle.Create(
                Loc.T("Engine"),
                !s.DisabledEngineIds.Contains(id),
                on => { if (on != !s.DisabledEngineIds.Contains(id)) ToggleEngineFromTap(id); }));
        }
        if (EngineGimbal.SupportsToggle(def))
        {
            // The limit is rounded to 0.1°, so 0.1 rad becomes ±5.7°.
            double limitDeg = System.Math.Round(EngineGimbal.CentreLimitRad(def) * 180.0 / System.Math.PI, 1);
            double nowDeg = EngineGimbal.CentreFor(s.GimbalCentreRad, engine, def)
                * 180.0 / System.Math.PI;
            // The label shows "0°" below 0.05 and otherwise a signed value with one optional
            // decimal, for example −2.5° or +3°.
            menu.AddWidget(DeckSliderRow.Create(Loc.T("Gimbal center"), nowDeg, -limitDeg, limitDeg,
                deg =>
                {
                    _sim!.Input.JointTargetInstanceId = id;
                    _sim.Input.JointTargetAngle = deg * System.Math.PI / 180.0;
                },
                EngineShakeReleaseSeconds,
                v => System.Math.Abs(v) < 0.05 ? "0°"
                    : (v < 0 ? "−" : "+") + System.Math.Abs(v).ToString("0.#") + "°"));
        }
    }

    // ---- EVA construction (free-space parts browser) ----

    /// <summary>Tap the EVA Build pill to open the builder in free-space mode.</summary>
    private void ToggleEvaBuild()
    {
        // No build toggle while the map is open.
        if (_mapView.Visible) return;
        // Never toggle closed on top of another modal.
        if (_evaWorkspace != null && UiModal.IsBlockingInput) return;
        if (_evaWorkspace != null)
            RequestCancelEvaWorkspace();
        else
            OpenEvaWorkspace();
    }

    private void OnEvaBuildOpenChanged(bool open)
    {
        if (_astronautHud != null) _astronautHud.HiddenForBuild = open;
        if (_pauseButtonHost is FlightHudRail rail) rail.SetPauseOnly(open);
        if (_touchDeck != null) _touchDeck.Controller.HandleHidden = open;
        // On close, clears the EVA dock from the controls and shows them again.
        if (!open)
        {
            if (_controls != null)
            {
                _controls.Controller.SetEvaDock(null, false, null, null);
                if (!_controls.Visible) _controls.Visible = true;
            }
        }
    }

    /// <summary>Keep the live EVA draft and hand queue in sync.</summary>
    private void SyncEvaBuild()
    {
        SyncEvaDraft();
        SyncEvaHandQueue();
    }

    /// <summary>World-tap handling while EVA build is open: pick an embedded-canvas craft,
    /// otherwise clear placement selection. Returns true when the tap was consumed.</summary>
    private bool EvaBuildTakesWorldTap(Vector2 screenPos)
    {
        if (_evaWorkspace == null) return false;
        // While the workspace is open every world tap is consumed, even one that picks nothing and
        // only clears the selection.
        if (!TrySelectEvaBuiltCraft(screenPos)) _evaWorkspace.Controller.ClearEmbeddedWorldSelection();
        return true;
    }

    /// <summary>True when a world drag at <paramref name="point"/> should stay in the
    /// embedded design canvas instead of panning flight.</summary>
    private bool IsPointOverEvaBuild(Vector2 point)
    {
        // True only while the workspace is open and the point lies outside
        // EmbeddedCanvasFreeGlobalRect.
        return _evaWorkspace != null && !_evaWorkspace.EmbeddedCanvasFreeGlobalRect.HasPoint(point);
    }

    /// <summary>Smoke instrumentation: seed the free-space astronaut's carry with catalog parts
    /// (`,`-separated ids, repeats become separate pieces) for the EVA-builder smokes.</summary>
    public void DevFillEvaBag(string catalogIds)
    {
        // Only an astronaut has a bag to fill.
        if (_activeVessel.Kind != VesselKind.Astronaut) return;
        int seq = 0;
        var bag = SuitInventory.Bag(_activeVessel);
        // Empty entries are dropped and ids trimmed. "a, b,,a" gives dev0 a, dev1 b and dev2 a.
        foreach (var id in catalogIds.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            bag = SuitInventory.Add(bag, new GridPart { InstanceId = "dev" + seq++, CatalogId = id.Trim() });
        SuitInventory.SetBag(_activeVessel, bag);
    }

    /// <summary>Smoke instrumentation: the Free EVA Parts toggle.</summary>
    public void DevSetFreeEvaParts(bool on)
    {
        _world.FreeEvaParts = on;
    }

    /// <summary>Smoke instrumentation: the Unlimited Resources toggle.</summary>
    public void DevSetUnlimitedResources(bool on)
    {
        _world.UnlimitedResources = on;
    }

    /// <summary>Smoke instrumentation: report the readiness of every geo scanner and
    /// telescope the flown craft carries, warning when it carries none.</summary>
    public void DevSurveyStatus()
    {
        if (!_world.HasActiveVessel) return;
        var bp = _activeVessel.Blueprint;
        if (bp == null) return;
        bool any = false;
        foreach (var part in bp.Parts)
        {
            var def = PartCatalog.Resolve(part);
            // && binds first, so a part is skipped when it has no definition or has neither a
            // scanner nor a telescope.
            if (def == null || def.GeoScanner == null && def.Telescope == null) continue;
            AnnounceSurveyStatus(part, def);
            any = true;
        }
        if (!any) GD.PushWarning("survey-status: the flown craft carries no geo scanner or telescope");
    }

    /// <summary>
    /// A drifting draft takes priority, then the resolved anchor, and finally the active vessel's
    /// position.
    /// </summary>
    private Vec2D DraftWorldOrigin => _evaDraftDrift is { } d
        ? d.At(_world.SimTime).Position
        : _evaDraftAnchor.Resolve(_world) ?? _activeVessel.State.Position;

    /// <summary>The draft's placement angle, turning with its anchor vessel when the anchor
    /// turns with it.</summary>
    private double DraftWorldAngle
        => _evaDraftAnchor.TurnsWithVessel && _world.ById(_evaDraftAnchor.VesselId) is { } v
            ? _evaDraftAnchorAngle + v.State.Angle - _evaDraftRiderAngle
            : _evaDraftAnchorAngle;

    /// <summary>Screenshot probe (flight scene only): open the build session — embedded canvas + live draft.</summary>
    public void DevOpenEvaDraft() => OpenEvaWorkspaceNow();

    /// <summary>Screenshot/smoke probe: open the session and load a named catalogue preset.</summary>
    public void DevEvaDraftPreset(string name)
    {
        // Opens first so that CloseEvaWorkspace has a session to close. When no preset matches or
        // decoding fails, the workspace stays open with its previous draft.
        OpenEvaWorkspaceNow();
        foreach (var p in Persistence.PresetBlueprints.Catalog)
            if (p.Name == name)
            {
                var bp = Persistence.PresetBlueprints.TryDecode(p);
                if (bp != null)
                {
                    // Closes, swaps in the decoded draft, seats it and reopens, so the new session
                    // starts from the preset.
                    CloseEvaWorkspace();
                    _evaDraft = bp;
                    SeatImportedEvaDraft(bp);
                    OpenEvaWorkspaceNow();
                    return;
                }
            }
    }

    /// <summary>EVA build smoke surface — the visible confirm chip's route, exactly.</summary>
    public void DevConfirmEvaDraft()
    {
        var ws = _evaWorkspace;
        // Does nothing when the workspace is closed, and never relaunches.
        if (ws != null) ConfirmEvaUnifiedDraft(ws.CaptureEmbeddedDraft(), discardConfirmed: false);
    }
    public bool DevEvaWorkspaceOpen => _evaWorkspace != null;

    /// <summary>Placement mode retired — always false (embedded-only EVA build).</summary>
    public bool DevEvaDraftPlacementOpen => false;
    public string DevEvaDraftError => _evaDraftError;
    /// <summary>
    /// Prefers the live draft from an open workspace over the stored one.
    /// </summary>
    public GridBlueprint? DevEvaDraftBlueprint => _evaWorkspace?.CaptureEmbeddedDraft() ?? _evaDraft;
    public Vec2D DevEvaDraftWorldOrigin => DraftWorldOrigin;
    public double DevEvaDraftWorldAngle => DraftWorldAngle;

    /// <summary>Screenshot/smoke probe: adopt a named craft for editing (free-space frame).</summary>
    public void DevEditEvaCraft(string vesselId, string partId)
    {
        // The workspace opens even when the vessel id is unknown.
        OpenEvaWorkspaceNow();
        var v = _world.ById(vesselId);
        if (v != null) AdoptEvaBuiltCraft(v, partId);
    }

    /// <summary>Smoke instrumentation: load a composition into the open session's draft.</summary>
    public void DevSetEvaDraft(GridBlueprint blueprint) => _evaWorkspace?.UpdateEmbeddedDraft(blueprint, null);
}
