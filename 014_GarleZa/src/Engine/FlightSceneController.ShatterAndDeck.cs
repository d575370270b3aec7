using System.Collections.Generic;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Persistence;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine.Audio;
using GarleZa.UI;
using GarleZa.UI.Hud;
using SysConvert = System.Convert;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Drain this step's destruction and collision events into one-shot
    /// effects. Each event spawns its own explosion (the sim already
    /// deletes the parts that died, we ride behind the state); nearby
    /// explosions read as one bigger bang.
    /// </summary>
    private void SpawnShatterExplosions()
    {
        // This is a cull radius around the scene origin. Crush, shot and shatter events more than
        // 60,000 m from _worldOrigin spawn no effect and play no sound.
        const double mergeRadiusMetres = 60_000.0;

        _shatterEventGate.PruneIfCrowded(_world.SimEvents);
        var drained = _impactFxCursor.ReadFrom(_world);

        // Collect every effect of this step in the world frame first
        // so nearby ones can merge; each spawns after that.
        List<ShatterFxSpec>? specs = null;

        // The loop starts at the cursor's index, so events before it are never replayed.
        for (var i = drained; i < _world.SimEvents.Count; i++)
        {
            switch (_world.SimEvents[i])
            {
                // Inactive contacts fall through and produce nothing.
                case MetalContactEvent contact when contact.WasActive:
                {
                    // The touching craft takes the ding; another
                    // body clank (a live craft landing on a derelict
                    // hulk, or the reverse) is background noise.
                    var owner = _world.ById(contact.VesselId);
                    // A contact with a missing or non-controllable vessel is played as environment
                    // noise.
                    var envOwner = owner == null || !VesselKindPolicy.IsControllable(owner);
                    UiAudio.Instance?.PlayMetalDing(contact.InVacuum, contact.VesselId, envOwner);
                    break;
                }
                case PartsCrushedEvent crushed:
                {
                    var survivor = _world.ById(crushed.VesselId);
                    // Without an event body, the crushed vessel's body is used, or the active
                    // vessel's if that vessel is gone.
                    var primary = crushed.BodyId == null
                        ? (survivor?.PrimaryBody ?? _activeVessel.PrimaryBody)
                        : _world.SolarSystem.ById(crushed.BodyId);
                    var origin = ReferenceFrame.Position(
                        crushed.WorldPosition, primary, _sceneFrameBody,
                        _world.EvalTime, _world.BodyMotion);
                    var offset = origin - _worldOrigin;
                    if (offset.Length > mergeRadiusMetres)
                    {
                        break;
                    }

                    specs ??= new List<ShatterFxSpec>();
                    // With no surface normal, the burst rides along with the crushed vessel while
                    // it still exists.
                    specs.Add(new ShatterFxSpec
                    {
                        Position = origin,
                        ImpactSpeed = crushed.ImpactSpeed,
                        ImpactVelocity = crushed.ImpactVelocity,
                        SpanMetres = crushed.SpanMetres,
                        SurfaceNormal = crushed.SurfaceNormal,
                        UpDirection = crushed.WorldPosition.Normalized(),
                        Primary = primary,
                        FollowVessels = crushed.SurfaceNormal == null && survivor != null
                            ? new List<Vessel> { survivor }
                            : null,
                        Sound = crushed.ExplosionSound,
                        SoundWasActive = crushed.WasActive,
                        ExplodingFuelMassKg = crushed.ExplodingFuelMassKg,
                    });
                    break;
                }
                case PartShotEvent shot:
                {
                    // Hit indicator (bolt, cannon shell, or beam line):
                    // a small burst like the crush impact, one effect
                    // per shot.
                    var primary = _world.SolarSystem.ById(shot.BodyId)
                                  ?? _activeVessel.PrimaryBody;
                    var origin = ReferenceFrame.Position(
                        shot.WorldPosition, primary, _sceneFrameBody,
                        _world.EvalTime, _world.BodyMotion);
                    var offset = origin - _worldOrigin;
                    if (offset.Length > mergeRadiusMetres)
                    {
                        break;
                    }

                    // The shot uses a fixed 120 m/s impact speed and leaves velocity and fuel mass
                    // at their defaults. The sound is picked from the struck vessel's
                    // surroundings; with no vessel it is the plain open-air kind.
                    var shotVessel = _world.ById(shot.VesselId);
                    specs ??= new List<ShatterFxSpec>();
                    specs.Add(new ShatterFxSpec
                    {
                        Position = origin,
                        ImpactSpeed = 120.0,
                        SpanMetres = shot.Beam ? 5 : BoltHitFxSpanMetres,
                        UpDirection = shot.WorldPosition.Normalized(),
                        Primary = primary,
                        FollowVessels = shotVessel != null ? new List<Vessel> { shotVessel } : null,
                        // The hit's sound follows the struck hull's
                        // surroundings: water, vacuum, or open air.
                        Sound = shotVessel != null &&
                                VesselSoundEnvironment.IsFullySubmerged(shotVessel, _world.EvalTime)
                            ? VesselExplosionSoundKind.Underwater
                            : shotVessel != null &&
                              VesselSoundEnvironment.IsVacuum(shotVessel, shotVessel.State.Position)
                            ? VesselExplosionSoundKind.ThingVacuum
                            : VesselExplosionSoundKind.Thing,
                        SoundWasActive = shot.WasActive,
                    });
                    break;
                }
                case VesselShatteredEvent shat:
                {
                    // A shatter the gate refuses to mark is skipped entirely, with no effect,
                    // sound or merge.
                    if (!_shatterEventGate.TryMark(shat))
                    {
                        break;
                    }

                    // The events carry fragment ids: the survivor is
                    // the first live one, defaulting to the origin for
                    // a total wreck.
                    Vessel? survivor = FirstSurvivor(shat);
                    // The body comes from the event first, then from the survivor, then from the
                    // active vessel.
                    var primary = (shat.BodyId != null
                                      ? _world.SolarSystem.ById(shat.BodyId)
                                      : null)
                                  ?? survivor?.PrimaryBody
                                  ?? _activeVessel.PrimaryBody;

                    List<Vessel>? followVessels = null;
                    // Only bursts without a surface normal follow vessels. A ground hit stays
                    // where it landed. Fragments that no longer resolve are left out.
                    if (shat.SurfaceNormal == null)
                    {
                        followVessels = new List<Vessel>();
                        for (var f = 0; f < shat.FragmentIds.Count; f++)
                        {
                            var frag = _world.ById(shat.FragmentIds[f]);
                            if (frag != null)
                            {
                                followVessels.Add(frag);
                            }
                        }

                        // No fragment resolved, so the survivor here can only be the origin vessel
                        // from FirstSurvivor.
                        if (followVessels.Count == 0 && survivor != null)
                        {
                            followVessels.Add(survivor);
                        }
                    }

                    // A pinned event, or one with nothing to follow, uses the event's position.
                    // Otherwise the burst centres on the followed vessels.
                    var worldPos = shat.PinExplosionToWorldPosition || followVessels == null || followVessels.Count == 0
                        ? shat.WorldPosition
                        : ExplosionMotionAnchor.Centroid(_world, primary, followVessels);
                    var origin = ReferenceFrame.Position(worldPos, primary, _sceneFrameBody,
                        _world.EvalTime, _world.BodyMotion);

                    var offset = origin - _worldOrigin;
                    if (offset.Length > mergeRadiusMetres)
                    {
                        break;
                    }

                    specs ??= new List<ShatterFxSpec>();
                    var spec = new ShatterFxSpec
                    {
                        Position = origin,
                        ImpactSpeed = shat.ImpactSpeed,
                        ImpactVelocity = shat.ImpactVelocity,
                        SpanMetres = shat.SpanMetres,
                        SurfaceNormal = shat.SurfaceNormal,
                        UpDirection = worldPos.Normalized(),
                        Primary = primary,
                        FollowVessels = followVessels,
                        Sound = shat.ExplosionSound,
                        SoundWasActive = shat.WasActive,
                        ExplodingFuelMassKg = shat.ExplodingFuelMassKg,
                    };

                    // Fold the new explosion into an existing one of
                    // the same body whose bang is roughly as close as
                    // their spans (overlapping, or a touch apart, or
                    // where a crush impact chains into the wreck).
                    // Later assemblies' spans are larger, so a detonation
                    // that pops a block off keeps joining the burst.
                    var merged = false;
                    // Only shatter specs search for a partner, but they can fold into crush and
                    // shot specs already in the list. The first spec on the same body within reach
                    // wins. Reach is the sum of both spans, each floored at 4 m. For example,
                    // spans of 10 m and 2 m give a reach of 14 m, so bursts 12 m apart merge.
                    for (var s = 0; s < specs.Count; s++)
                    {
                        var other = specs[s];
                        if (other.Primary != spec.Primary)
                        {
                            continue;
                        }

                        var gap = System.Math.Max(spec.SpanMetres, 4) +
                                  System.Math.Max(other.SpanMetres, 4);
                        var delta = spec.Position - other.Position;
                        if (delta.Length > gap)
                        {
                            continue;
                        }

                        // This reuses the existing spec's list object, so AddRange extends that
                        // same list in place. A spec with no follow list picks up the new one's
                        // vessels.
                        var followMerged = other.FollowVessels;
                        if (spec.FollowVessels != null)
                        {
                            followMerged ??= new List<Vessel>();
                            followMerged.AddRange(spec.FollowVessels);
                        }

                        // The merged burst keeps the existing spec's body and up direction. It
                        // sits 35% of the way toward the new one when the existing span is at
                        // least as large, otherwise 65%. Its span is the larger span plus 35% of
                        // their distance. For example, an existing span of 20 m with a new 10 m
                        // burst 10 m away gives a centre 3.5 m toward the new one and a span of
                        // 23.5 m. Impact speed takes the maximum, fuel mass adds, and a sound
                        // counts as active if either was.
                        specs[s] = new ShatterFxSpec
                        {
                            Position = other.SpanMetres >= spec.SpanMetres
                                ? other.Position + delta * 0.35
                                : other.Position + delta * 0.65,
                            ImpactSpeed = System.Math.Max(other.ImpactSpeed, spec.ImpactSpeed),
                            ImpactVelocity =
                                (other.ImpactVelocity * System.Math.Max(other.SpanMetres, EngineShakeReleaseSeconds) +
                                 spec.ImpactVelocity * System.Math.Max(spec.SpanMetres, EngineShakeReleaseSeconds)) /
                                (System.Math.Max(other.SpanMetres, EngineShakeReleaseSeconds) +
                                 System.Math.Max(spec.SpanMetres, EngineShakeReleaseSeconds)),
                            SpanMetres = System.Math.Max(other.SpanMetres, spec.SpanMetres) + delta.Length * 0.35,
                            SurfaceNormal = other.SurfaceNormal ?? spec.SurfaceNormal,
                            UpDirection = other.UpDirection,
                            Primary = other.Primary,
                            FollowVessels = followMerged,
                            Sound = MergeExplosionSound(other.Sound, spec.Sound),
                            SoundWasActive = other.SoundWasActive || spec.SoundWasActive,
                            ExplodingFuelMassKg = other.ExplodingFuelMassKg + spec.ExplodingFuelMassKg,
                        };
                        merged = true;
                        break;
                    }

                    // Unmerged specs are appended so later shatters in the same step can join
                    // them.
                    if (!merged)
                    {
                        specs.Add(spec);
                    }
                    break;
                }
            }
        }

        // Null means no event in this step landed within range.
        if (specs == null)
        {
            return;
        }

        foreach (var spec in specs)
        {
            // Only armed and in-vacuum sounds get the dramatic visual.
            var dramatic = spec.Sound is
                VesselExplosionSoundKind.FueledTankVacuum or
                VesselExplosionSoundKind.ThingVacuum;
            SpawnExplosionAt(
                spec.Position, spec.ImpactSpeed, spec.ExplodingFuelMassKg,
                dramatic,
                spec.SoundWasActive,
                spec.UpDirection,
                spec.Primary,
                spec.SpanMetres,
                spec.SurfaceNormal,
                spec.FollowVessels,
                spec.ImpactVelocity);

            // Specs without a sound kind stay silent. Active ones play at once through the UI bus.
            // The rest queue as distant explosions, scaled by their distance from the scene
            // origin.
            if (spec.Sound is { } sound)
            {
                if (spec.SoundWasActive)
                {
                    UiAudio.Instance?.PlayVesselExplosion(sound, spec.ExplodingFuelMassKg);
                }
                else
                {
                    WorldSoundAudio.Instance?.EnqueueDistantExplosion(
                        sound, spec.ExplodingFuelMassKg,
                        (spec.Position - _worldOrigin).Length);
                }
            }
        }
    }

    /// <summary>
    /// A null side yields the other one. A "thing" sound gives way to a non-thing sound, and
    /// otherwise the first is kept. (Thing, Armed) gives Armed, (Armed, Thing) gives Armed, and
    /// (Thing, ThingInVacuum) gives Thing.
    /// </summary>
    private static VesselExplosionSoundKind? MergeExplosionSound(
        VesselExplosionSoundKind? first,
        VesselExplosionSoundKind? second)
    {
        if (first == null)
        {
            return second;
        }

        if (second == null || !IsThingExplosion(first.Value) || IsThingExplosion(second.Value))
        {
            return first;
        }

        return second;
    }

    private static bool IsThingExplosion(VesselExplosionSoundKind kind) =>
        kind is VesselExplosionSoundKind.Thing
            or VesselExplosionSoundKind.ThingVacuum;

    /// <summary>
    /// This returns the first fragment still in the world, then the origin vessel, and null when
    /// neither exists.
    /// </summary>
    private Vessel? FirstSurvivor(VesselShatteredEvent shat)
    {
        foreach (var id in shat.FragmentIds)
        {
            var v = _world.ById(id);
            if (v != null)
            {
                return v;
            }
        }

        return _world.ById(shat.OriginVesselId);
    }

    // ------------------------------------------------------------
    // Flight deck: the desktop HUD's window layer, built over the
    // instruments.
    // ------------------------------------------------------------

    private void BuildFlightDeck(Control hud)
    {
        // Settings can be null here, which falls back to a default layout.
        var settings = Bootstrap.Instance?.Settings;

        _deckHeatWarnings = new HeatWarningPanel { World = _world, DeckStyle = true };

        _flightDeck = new HudWindowLayer();
        var wm = _flightDeck.Controller;
        wm.Layout = settings?.Hud.Desktop ?? new HudLayout(false);
        // Hotkey labels are empty for slot 0 or below, when settings are missing, or when the
        // action is unbound. OpenMap only ever opens the map and never closes it.
        wm.Services = new HudServices
        {
            World = _world,
            ManualNavigation = _manualNavigation,
            HeatWarnings = _deckHeatWarnings,
            EventLog = _deckEventLog,
            OpenReadoutSettings = () =>
            {
                // With no active vessel the dialog opens with no situation.
                FlightSituation? situation = _world.HasActiveVessel
                    ? FlightSituationClassifier.For(_world, _world.ActiveVessel)
                    : null;
                ReadoutSettingsDialog.Open(_hudLayer, situation);
            },
            HotkeyLabel = slot => slot <= 0 || Bootstrap.Instance?.Settings is not { } keySettings
                ? ""
                : GameKeyMap.BindingLabelFor(keySettings, GameKeyMap.HudWindowAction(slot)) ?? "",
            OpenMap = () => { if (!_mapView!.Visible) ToggleMapMode(); },
            MapOpen = () => _mapView!.Visible,
            ClearNavTarget = ClearNavTarget,
            RunAction = RunHudAction,
            ProgramHasSignal = name => _scriptStatusPanel?.HasSignal(name) ?? false,
            TimeWarp = () => _sim.TimeWarp,
            Automation = () => _scriptStatusPanel,
            Guidance = () => _guidanceOverlay,
            Chat = () => _chatOverlay,
            ModalHost = () => _hudLayer,
            ColonyPlayerKey = ColonyPlayerKey,
            BuildRocketAtColony = BuildRocketAtColony,
            RefuelAtColony = RefuelAtColony,
            SetColonySharing = SetColonySharing,
            PlayerNameOfKey = PlayerNameOfKey,
            ColonySharingLocked = () => _session.ColonySharingLocked,
            ColonySharingWait = () => _session.ColonySharingWaitSeconds,
            Deposits = _depositReadout,
        };
        // Mod windows listed live, so first-launch mods appear once
        // their download lands.
        wm.ModWindows = () => Mods.Catalogs.HudWindows;
        wm.Notice = text => _toaster?.Show(text);
        wm.EditBarBottomChanged = bottom => _alertStack?.KeepClearBelow(
            AlertStack.KeepClearSource.HudEditBar, bottom);
        wm.ColumnTop = FlightDeckColumnTop;
        wm.CollectObstacles = CollectFlightDeckObstacles;
        wm.CollectChrome = CollectFlightDeckChrome;
        // Without the top strip, 60 scaled pixels more are kept clear on the right.
        wm.RightReserve = () => _topStrip != null
            ? AppTheme.S(TouchTapSlopPx)
            : AppTheme.S(TouchTapSlopPx) + AppTheme.S(60f);
        wm.Save = () => Bootstrap.Instance?.SaveSettings();
        // Simple mode brings back the telemetry and the floating
        // target card; the full deck hides both.
        wm.SimpleChanged = simple =>
        {
            ApplyFlightDeckSimple(simple);
            SuppressFloatingTargetCard(!simple);
        };
        // While an EVA pilot is present and no controls are held, the deck's hotkeys step aside.
        wm.HotkeysYieldToEva = () => Bootstrap.Session?.HasEvaPilot == true
                                     && !_session.AnyControls;

        hud.AddChild(_flightDeck);
        RouteBodyInfoToFlightDeck();
    }

    /// <summary>
    /// Where Simple mode's windows open: just under the vertical
    /// chrome so every title and close button stays reachable.
    /// </summary>
    private float FlightDeckColumnTop()
    {
        var gap = AppTheme.S(TouchTapSlopPx);
        // The column never starts above the safe area or closer than one tap slop to the edge. A
        // visible top strip pushes it below the strip.
        var top = Mathf.Max(gap, (float)UiSafeArea.TopPx());
        var strip = _topStrip;
        return strip != null && strip.Visible
            ? TopStripBottomPx() + gap
            : top;
    }

    /// <summary>
    /// Floating HUD chrome windows lay out from the viewport origin.
    /// The flight deck's own root is inset, so local-space obstacles
    /// must be re-based before simple-mode placement tests overlap.
    /// </summary>
    private void CollectFlightDeckObstacles(List<HudRect> into)
    {
        if (_flightDeck == null)
        {
            return;
        }

        // The obstacle set is the deck chrome plus the fuel HUD while it shows.
        CollectFlightDeckChrome(into);

        var fuelHud = _fuelHud;
        if (fuelHud != null && fuelHud.IsVisibleInTree())
        {
            AddDeckObstacle(into, fuelHud.GetGlobalRect(), _flightDeck.GlobalPosition);
        }
    }

    /// <summary>
    /// Deck chrome re-based to the deck: the control strip, the
    /// program goal, and the staging column.
    /// </summary>
    private void CollectFlightDeckChrome(List<HudRect> into)
    {
        if (_flightDeck == null)
        {
            return;
        }

        var origin = _flightDeck.GlobalPosition;
        AddDeckObstacle(
            into,
            FlightControlsController.DeckStripRectPx,
            origin);

        var goalRect = ProgramGoalRect;
        if (goalRect is { } goal)
        {
            AddDeckObstacle(into, goal, origin);
        }

        var stagingRect = _stagingPanel?.Controller.ColumnRectPx();
        if (stagingRect is { } staging)
        {
            AddDeckObstacle(into, staging, origin);
        }
    }

    private static void AddDeckObstacle(List<HudRect> into, Rect2 rect, Vector2 origin)
    {
        // Rects 1 px or smaller in either dimension are ignored, which covers controls not yet
        // laid out.
        if (rect.Size.X <= 1f || rect.Size.Y <= 1f)
        {
            return;
        }

        // Global to deck-local conversion: a rect at (300, 40) with the deck at (20, 10) becomes
        // (280, 30).
        into.Add(new HudRect(
            rect.Position.X - origin.X,
            rect.Position.Y - origin.Y,
            rect.Size.X,
            rect.Size.Y));
    }

    /// <summary>
    /// Switch the deck between Simple mode, which shows the telemetry
    /// panel, and the full console, whose windows host the guidance.
    /// </summary>
    private void ApplyFlightDeckSimple(bool simple)
    {
        if (_telemetryHost != null)
        {
            _telemetryHost.Visible = simple;
        }

        // Off, and off the process list: a hidden panel still costs.
        var mode = simple ? Node.ProcessModeEnum.Inherit : Node.ProcessModeEnum.Disabled;
        if (_telemetry != null)
        {
            _telemetry.ProcessMode = mode;
        }
        if (_heatWarnings != null)
        {
            _heatWarnings.ProcessMode = mode;
        }

        if (_guidanceOverlay != null)
        {
            _guidanceOverlay.WindowHosting = !simple;
        }
    }

    /// <summary>Dev screenshot scenes: drive the deck's layout mode.</summary>
    public void DevSetHudSimple(bool simple)
    {
        if (_flightDeck != null)
        {
            _flightDeck.Controller.Layout.Simple = simple;
        }
    }

    /// <summary>The deck's own keys. False when not ours.</summary>
    private bool HandleFlightDeckInput(InputEvent @event)
    {
        // With a modal up or a text field focused, keys are left for those to use.
        if (UiModal.IsBlockingInput || TextInputHasKeyboardFocus())
        {
            return false;
        }

        // The desktop deck takes every key when it exists; the touch deck is consulted only
        // without it.
        if (_flightDeck != null)
        {
            return _flightDeck.Controller.HandleInput(@event);
        }

        return _touchDeck != null && HandleTouchDeckHotkey(@event);
    }

    /// <summary>The touch deck's own keys, one per instrument slot.
    /// Only consumed on a real page toggle.</summary>
    private bool HandleTouchDeckHotkey(InputEvent @event)
    {
        // Only fresh presses count; key repeats are ignored.
        if (_touchDeck == null || @event is not InputEventKey { Pressed: true, Echo: false })
        {
            return false;
        }

        for (var slot = 0; slot < TouchWindowActions.Length; slot++)
        {
            if (!@event.IsActionPressed(TouchWindowActions[slot]))
            {
                continue;
            }

            // Actions are indexed from 0 while catalog slots start at 1. A slot with no instrument
            // leaves the key unconsumed.
            var inst = HudInstrumentCatalog.ForSlot(slot + 1);
            if (inst == null)
            {
                return false;
            }

            var wm = _touchDeck.Controller;
            // Pressing the key of the page already open closes the sheet.
            if (wm.SheetOpen && wm.CurrentPage == inst.Id)
            {
                wm.Close();
            }
            else
            {
                wm.OpenPage(inst.Id);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The selected-target card is a floating node that ignores the
    /// window layering, so it traps clicks over the deck's windows.
    /// </summary>
    private void SuppressFloatingTargetCard(bool suppressed)
    {
        if (_targetPanelHost == null)
        {
            return;
        }

        // Visible is only written when it actually changes.
        if (_targetPanelHost.Visible == suppressed)
        {
            _targetPanelHost.Visible = !suppressed;
        }

        // Off, and off the process list: a hidden panel still ticked.
        var mode = suppressed ? Node.ProcessModeEnum.Disabled : Node.ProcessModeEnum.Inherit;
        if (_targetPanel != null)
        {
            _targetPanel.ProcessMode = mode;
        }

        if (_gravityAssistPanel != null)
        {
            _gravityAssistPanel.ProcessMode = mode;
        }
    }

    /// <summary>
    /// Open (toggle) the flight deck's Navigation instrument. Askers
    /// (touch deck, N key) check the open state first.
    /// </summary>
    private bool OpenNavigationWindow()
    {
        // False tells the caller to fall back, both off the desktop HUD and when the window cannot
        // be revealed.
        if (_flightDeck == null || !AppTheme.UseDesktopFlightHud)
        {
            return false;
        }

        var wm = _flightDeck.Controller;
        if (!wm.Reveal("nav"))
        {
            return false;
        }

        (wm.InstrumentFor("nav") as NavigationInstrument)?.ShowSteps();
        return true;
    }

    /// <summary>
    /// Clear the navigation target outright (the card's button) and
    /// redraw the map.
    /// </summary>
    private void ClearNavTarget()
    {
        _world?.SetNavTargetBody(null);
        _mapView?.QueueRedraw();
    }

    /// <summary>True when a navigation target's steps get their own window.</summary>
    private bool ManualNavigationShows() => _world != null &&
                                            _manualNavigation.ShowsFor(_world);

    // The touch deck routes both of these to its own Navigation sheet
    // (an F-key window has no place on a touch device).

    /// <summary>Whether the player has opened navigation help (its sheet or window).</summary>
    private bool NavigationWindowShown()
    {
        if (_touchDeck != null)
        {
            return _touchDeck.Controller.SheetOpen && _touchDeck.Controller.CurrentPage == "nav";
        }

        return _flightDeck != null && AppTheme.UseDesktopFlightHud &&
               _flightDeck.Controller.IsShown("nav");
    }

    /// <summary>
    /// A course just got planted: on a touch device, that means the
    /// Navigation sheet, unless something else is open.
    /// </summary>
    private void ShowTouchNavigation(WorldState world)
    {
        // Courses planted in any other world are ignored.
        if (world != _world || _touchDeck == null)
        {
            return;
        }

        _touchDeck.Controller.OpenNavigation(showSteps: false);
    }

    /// <summary>
    /// Show the maneuver details (bottom-half ✋ button or N key): on
    /// touch, the Navigation sheet, forced open. On desktop, nothing
    /// while the manual navigation window already shows; otherwise the
    /// Navigation window or, failing that, the maneuver info panel.
    /// </summary>
    private void OpenManeuverHelp(Node parent)
    {
        // Touch forces the sheet. Desktop tries the manual window, then the Navigation window,
        // then the info panel.
        if (_world != null && _touchDeck != null)
        {
            _touchDeck.Controller.OpenNavigation(showSteps: true);
        }
        else
        {
            if (_world == null)
            {
                return;
            }

            if (ManualNavigationShows() || OpenNavigationWindow())
            {
                return;
            }

            ManeuverInfoPanel.Show(_world, parent);
        }
    }
    /// <summary>
    /// What a HUD edit bar button does right now: staging, SAS and RCS
    /// stay out of reach while an auto pilot is at the stick.
    /// </summary>
    private void RunHudAction(CustomInstrumentButton button)
    {
        // Buttons do nothing without an active vessel.
        if (!_world.HasActiveVessel)
        {
            return;
        }

        // No automation means no lock. Engine, map, warp and signal buttons ignore the lock.
        var lockedByAutopilot = ActiveAutomation?.LocksPlayerControl ?? false;
        switch (button.Action)
        {
            case HudActionKind.Stage:
                if (lockedByAutopilot)
                {
                    NoticeHudAction(Loc.T("The program is flying: staging is locked."));
                }
                else
                {
                    PressStage();
                }

                break;

            case HudActionKind.ToggleSas:
                if (lockedByAutopilot)
                {
                    NoticeHudAction(Loc.T("The program is flying: SAS is locked."));
                }
                else
                {
                    _sim.Input.SasToggle = true;
                }

                break;

            case HudActionKind.ToggleRcs:
                if (lockedByAutopilot)
                {
                    NoticeHudAction(Loc.T("The program is flying: RCS is locked."));
                }
                else
                {
                    _sim.Input.RcsToggle = true;
                }

                break;

            case HudActionKind.ToggleEngines:
                PressEngineToggle();
                break;

            case HudActionKind.OpenMap:
                if (!_mapView!.Visible)
                {
                    ToggleMapMode();
                }

                break;

            case HudActionKind.WarpTo:
                WarpToHudEvent(button.WarpTarget);
                break;

            case HudActionKind.ProgramSignal:
                var panel = _scriptStatusPanel;
                // A null signal is looked up as an empty name.
                if (panel == null || !panel.PressSignal(button.Signal ?? ""))
                {
                    NoticeHudAction(Loc.F("No running program has a {0} button.",
                        button.Signal));
                }

                break;
        }
    }

    /// <summary>Warp to the next instance of a raised HUD event (periapsis, AN, SOI...).</summary>
    private void WarpToHudEvent(HudEventKind? kind)
    {
        if (kind is not { } wanted)
        {
            return;
        }

        // A missing session does not block warping. Only an explicit false, or flying a weapon,
        // does.
        if (Bootstrap.Session?.CanControlTime == false ||
            _activeVessel.Kind == VesselKind.Weapon)
        {
            NoticeHudAction(Loc.T("You cannot warp time from here."));
            return;
        }

        var vessel = _world.ActiveVessel;
        // The samplers are created once and reused on every warp request.
        _hudWarpOrbit ??= new OrbitSummarySampler();
        _hudWarpRendezvous ??= new RendezvousSummarySampler();
        var orbit = _hudWarpOrbit.Sample(_world, vessel);
        // Rendezvous data is sampled only when the nav target vessel still exists; otherwise it
        // stays default.
        var rendezvous = _world.NavTargetVesselId is { } wid && _world.ById(wid) is { } warpTarget
            ? _hudWarpRendezvous.Sample(_world, vessel, warpTarget)
            : default;
        _hudWarpTimeline.Refresh(_world, vessel, ref orbit, ref rendezvous);
        HudEvent found = default;
        if (!_hudWarpTimeline.TryFind(wanted, out found))
        {
            NoticeHudAction(Loc.F("There is no {0} ahead.", HudActionText.EventName(wanted)));
            return;
        }

        // Refusals other than these two, and success, post no notice.
        var refusal = WarpToPlanner.TryRequest(_world, _sim.TimeWarp, in found, 30.0);
        switch (refusal)
        {
            case WarpToRefusal.EnginesFiring:
                NoticeHudAction(Loc.T("Shut the engines down to warp."));
                break;
            case WarpToRefusal.TooSoon:
                // The event name's first letter is upper-cased to start the sentence.
                NoticeHudAction(Loc.F("{0} is too close to warp to.",
                    char.ToUpperInvariant(HudActionText.EventName(wanted)[0]) +
                    HudActionText.EventName(wanted)[1..]));
                break;
        }
    }

}
