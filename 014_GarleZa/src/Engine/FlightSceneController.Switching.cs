namespace GarleZa.Engine;

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;

internal sealed partial class FlightSceneController
{
    // Keeps the HUD chrome hidden during star flight and the input shield on top of the HUD root.
    private void KeepStarFlightChromeHidden()
    {
        // The HUD can gain bars and panels mid-flight; any composition change or a displaced input
        // shield re-runs the sweep.
        if (!_starFlightChromeHidden || _starFlightInputShield is not { } shield || _hudRoot is not { } hudRoot)
        {
            return;
        }

        var children = hudRoot.GetChildCount();
        // The sweep re-runs only when the HUD child count differs from the last sweep or the
        // shield is no longer the last child. A reorder that keeps the count and leaves the shield
        // last does not trigger it.
        if (children == _starFlightChromeChildren && shield.GetIndex() == children - 1)
        {
            return;                                       // nothing changed since the last sweep
        }

        for (var i = 0; i < children; i++)
        {
            if (hudRoot.GetChild(i) is not CanvasItem item)
            {
                continue;
            }

            // Hide only what's currently visible, so the teardown restores exactly those items.
            if (item.VisibilityLayer > 0 && !IsStarFlightStage(item))
            {
                // The original layer is stored so that teardown can put it back. Once hidden, an
                // item has layer 0, so later sweeps skip it and never record it twice.
                _starFlightHiddenChrome.Add((item, item.VisibilityLayer));
                item.VisibilityLayer = 0;
            }
        }

        // As the last child of the HUD root, the shield draws after every sibling, including ones
        // added since the previous sweep.
        hudRoot.MoveChild(shield, children - 1);          // ahead of anything added meanwhile
        _starFlightChromeChildren = children;
    }

    private bool IsStarFlightStage(CanvasItem item) =>
        ReferenceEquals(item, _mapView) || ReferenceEquals(item, _starFlightInputShield);

    private void ApplyMapScreenshotChrome(bool hideChrome)
    {
        // Restoring first lets the new capture record the full set of chrome again. If the
        // still-hidden items were not restored, the clear below would lose them and they would
        // stay hidden.
        if (hideChrome && _mapScreenshotChromeHidden)
        {
            // A new capture started while the previous one was waiting for its readback.
            RestoreScreenshotChrome();
        }
        else if (hideChrome == _mapScreenshotChromeHidden)
        {
            return;                                      // already in the requested state
        }

        // The flag follows the request even when the HUD root is gone. A later call then sees the
        // requested state and returns early.
        _mapScreenshotChromeHidden = hideChrome;
        if (_hudRoot == null || !GodotObject.IsInstanceValid(_hudRoot))
        {
            return;
        }

        if (hideChrome)
        {
            _mapScreenshotHiddenChrome.Clear();
            foreach (var child in _hudRoot.GetChildren())
            {
                if (child is CanvasItem item && !ReferenceEquals(item, _mapView) && item.Visible)
                {
                    _mapScreenshotHiddenChrome.Add(item);
                    item.Visible = false;
                }
            }

            return;
        }

        RestoreScreenshotChrome();
    }

    private void RestoreScreenshotChrome()
    {
        foreach (var item in _mapScreenshotHiddenChrome)
        {
            // Items freed while the capture was pending are skipped. The list is cleared either
            // way.
            if (GodotObject.IsInstanceValid(item))
            {
                item.Visible = true;
            }
        }

        _mapScreenshotHiddenChrome.Clear();
    }

    private void SwitchToFlightVessel(Vessel vessel)
    {
        if (InterstellarSwitchActive)
        {
            return;
        }

        // Picking a different craft ends spectating it. Re-selecting the spectated craft leaves
        // spectating alone here, though a host clears it below.
        var previousSelection = _session.SpectatingVesselId;
        if (previousSelection != null && previousSelection != vessel.Id)
        {
            _session.ClearSpectate();                  // the chosen craft leads now
        }

        if (_world.ContainsVessel(vessel))
        {
            // A craft that cannot be controlled still becomes active, but only for watching. It
            // never triggers a lease or control request.
            var watchOnly = !VesselKindPolicy.IsControllable(vessel);
            if (vessel.Remote)
            {
                // A remote switch needs the session to be synced first.
                if (_session.RequireSync() is { } notSynced)
                {
                    _session.Notify(notSynced);
                    return;
                }
            }

            if (_session.Host is not null && _session.SpectatingVesselId == vessel.Id)
            {
                _session.ClearSpectate();
            }

            // Control is negotiated only in networked play, for a controllable craft that another
            // player holds or nobody holds. A client asks for a lease; a host tries to take
            // control directly.
            if (!watchOnly && _session.IsNetworked
                && (_session.IsRemotelyControlled(vessel) || _session.OthersCraftHeldByNobody(vessel)))
            {
                string? rejection = null;
                if (_session.Client is { } claimer)
                {
                    claimer.RequestLease(vessel.Id);
                }
                else if (_session.Host is { } ownerHost && !ownerHost.TakeControl(vessel.Id, out rejection) &&
                         rejection != null)
                {
                    // The host was refused control of the craft; tell the player why.
                    _session.Notify(rejection);
                }
            }

            // If the world rejects the switch, nothing else changes: no HUD rebind, no notice, no
            // autosave.
            if (!_world.TrySetActiveVessel(vessel.Id))
            {
                return;
            }

            _session.ForgetDeletedFlight();
            SyncActiveVesselSelection();
            if (watchOnly)
            {
                NotifyWatchingOnly(vessel);
            }
            Autosave();
        }
        else if (_world.FormationVesselById(vessel.Id, out _) is not null)
        {
            GoToFormationVessel(vessel.Id);
        }
        else
        {
            SwitchToArchivedVessel(vessel.Id);
        }
    }

    public void SwitchToVesselFromMenu(Vessel vessel)
    {
        SwitchToFlightVessel(vessel);
    }

    public void WatchVesselFromMenu(Vessel vessel)
    {
        WatchCraft(vessel);
    }

    // From the map, switch to a vessel parked in another system.
    public void GoToArchivedVessel(string vesselId)
    {
        SwitchToArchivedVessel(vesselId);
    }

    // Switch to a vessel of a dormant formation (single player only).
    public void GoToFormationVessel(string vesselId)
    {
        // Formation switches are single-player only. They also wait until pending save writes are
        // flushed; a failed flush aborts without a message.
        if (InterstellarSwitchActive || _session.IsNetworked || !FlushPendingSaveWrites())
        {
            return;
        }

        if (!_world.SwitchToFormationVessel(vesselId))
        {
            _toaster.Show(Loc.T("That craft cannot be reached right now."));
            return;
        }

        _session.ForgetDeletedFlight();
        SyncActiveVesselSelection();
        if (!VesselKindPolicy.IsControllable(_activeVessel))
        {
            NotifyWatchingOnly(_activeVessel);
        }
        Autosave();
    }

    // Single-player switch to a vessel parked in another system.
    private void SwitchToArchivedVessel(string vesselId)
    {
        if (InterstellarSwitchActive || _session.IsNetworked || !FlushPendingSaveWrites())
        {
            return;
        }

        // Once an interstellar switch has started, this method only clears the deleted-flight
        // marker and returns. None of the steps below run.
        if (BeginInterstellarSwitch(vesselId))
        {
            _session.ForgetDeletedFlight();
            return;
        }

        // With the map open, the switch is replayed as a star flight and the departed system is
        // held on the map.
        var live = _mapView.Visible;
        // The replay origin and the departed system id are read before the world switch, which can
        // change the current system.
        var replayOrigin = live ? StarFlightReplayOrigin() : null;
        var formerSystemId = _world.Galaxy.CurrentSystemId;
        if (!_world.SwitchToArchivedVessel(vesselId))
        {
            _toaster.Show(Loc.T("That craft cannot be reached right now."));
            return;
        }

        _session.ForgetDeletedFlight();
        if (replayOrigin is { } origin)
        {
            RegisterStarFlightReplay(origin);
        }

        SyncActiveVesselSelection();
        if (live)
        {
            _mapView.Controller.HoldDepartedSystem(formerSystemId);
        }
        if (!VesselKindPolicy.IsControllable(_activeVessel))
        {
            // The vessel can be watched but not controlled.
            NotifyWatchingOnly(_activeVessel);
        }
        Autosave();
    }

    /// <summary>
    /// The hazard path skips spectate clearing, control negotiation, the watch-only notice and the
    /// autosave. It reports whether the world accepted the switch.
    /// </summary>
    private bool SwitchToFlightVesselFromHazard(Vessel vessel)
    {
        if (!_world.TrySetActiveVessel(vessel.Id))
        {
            return false;
        }

        _session.ForgetDeletedFlight();
        SyncActiveVesselSelection();
        return true;
    }

    private void OpenFlightVesselAppearanceDialog(Vessel vessel)
    {
        VesselAppearanceDialog.Open(_hudLayer, vessel, () =>
        {
            _session.ShareAppearance(vessel);
            Autosave();
        });
    }

    internal GameSession Session => _session;

    private void ConfirmDeleteFlightVessel(Vessel vessel)
    {
        VesselDeletionDialog.Open(_hudLayer, _world, _session, vessel, () => Autosave(),
            FlushPendingSaveWrites);
    }

    // Selected fleet deletion enters the same save-completion fence as the single-vessel path.
    private void ConfirmDeleteFlightVessels(
        IReadOnlyList<Vessel> vessels,
        Action<int> onDeleted)
    {
        VesselDeletionDialog.OpenBulk(
            _hudLayer,
            _world,
            _session,
            vessels,
            deleted =>
            {
                Autosave();
                onDeleted(deleted);
            },
            FlushPendingSaveWrites);
    }

    // External persistence fences share the flight scene's existing writer instead of adding a
    // second owner for the same file.
    internal bool FlushPendingSaves() => FlushPendingSaveWrites();

    private void SyncActiveVesselSelection(bool useCurrentTopologyEvents = false)
    {
        // With no vessels there is no active vessel to read, so selection and HUD binding are left
        // as they are.
        if (_world.Vessels.Count == 0)
        {
            return;
        }

        var selected = _world.ActiveVessel;
        // One read per call, whatever branch consumes it, so the signal is never left armed.
        var focus = _session.FocusSignal.Take(selected.Id);
        if (!ReferenceEquals(selected, _activeVessel))
        {
            // A new instance with the same id is adopted in place, so no camera transition or map
            // switch is started.
            if (selected.Id == _activeVessel.Id)
            {
                // The same hull under a new instance: retire the free camera without a vessel switch.
                DropFreeCamera();
                _activeVessel = selected;
            }
            else
            {
                SwitchToVessel(selected,
                    useCurrentTopologyEvents,
                    focus);
            }
        }

        // Rebinding is keyed to the instance, so it covers both branches above and a repeat call
        // with no change costs nothing.
        if (!ReferenceEquals(_hudBoundVessel, _activeVessel))
        {
            _hudBoundVessel = _activeVessel;
            _controls.Controller.Bind(_sim, _activeVessel);
            _fuelHud.Vessel = _activeVessel;
            _stagingPanel.Controller!.Vessel = _activeVessel;
            // The G-force gauge reads the same bound craft.
            _blackoutOverlay.ActiveVessel = _activeVessel;
        }
    }

    private void SwitchToVessel(
        Vessel next,
        bool useCurrentTopologyEvents,
        bool sessionFocus)
    {
        var previous = _activeVessel;
        var previousPrimaryBody = previous.PrimaryBody;
        var previousFrameBody = _sceneFrameBody;
        var retainFreeCamera = FreeCameraHoldsView;
        // The previous craft lingers during the glide unless a free camera holds the view without
        // riding the craft.
        var detachedFromPrevious = !retainFreeCamera || _freeCamRidesCraft;

        // The render origin can be rebased while the visual offset is neutralised, so the current
        // discontinuity must be measured before changing the active vessel.
        var previousOffset = retainFreeCamera
            ? _worldOriginPrecise - VesselScenePositionP(previous)
            : _cameraTransition.Offset + new Vec2D(_freeLookOffset.X, _freeLookOffset.Y);
        if (useCurrentTopologyEvents &&
            !retainFreeCamera &&
            TryGetTopologyOriginShift(previous.Id, out var previousOriginShift))
        {
            // The topology origin shift is taken out so the offset is measured against the origin
            // after the shift.
            previousOffset -= previousOriginShift;
        }
        var previousVisualPosition = VesselScenePositionD(previous);
        var previousScenePosition = previousVisualPosition + previousOffset;
        var wasPhysicsOverlap =
            previous.Kind == VesselKind.Astronaut ||
            next.Kind == VesselKind.Astronaut;
        // The transition may dispose of the old craft only when a topology event has already
        // removed it from the world. A switch to or from an EVA suit never counts.
        var disposesPreviousVessel = useCurrentTopologyEvents &&
            !wasPhysicsOverlap &&
            !_world.ContainsVessel(previous);
        // The old primary body counts as left behind when the solar system no longer returns that
        // same instance for its id.
        var leavingMarkedWorld = _world.SolarSystem.TryById(previousPrimaryBody.Id) !=
            previousPrimaryBody;
        // A session focus or a change of world cuts straight to the new craft. In that case no
        // map-switch transition is registered.
        var entryCut = sessionFocus || leavingMarkedWorld;
        if (_mapView.Visible && !entryCut)
        {
            RegisterMapSwitchTransition(
                previous,
                previousFrameBody,
                previousPrimaryBody,
                previousVisualPosition,
                previousScenePosition,
                previousOffset);
            PrepareMapSwitchTargetVisuals(previousPrimaryBody, next);
        }

        // The new craft must be active and the scene reframed to its primary before its position
        // is read below. Otherwise the target position would be in the old frame.
        _activeVessel = next;
        ReframeSceneToActivePrimary();
        // A camera gesture on the previous vessel is not carried over to the next one.
        EndCameraGestures();

        var targetVisualPosition = VesselScenePositionD(_activeVessel);
        if (_mapView.Visible)
        {
            // A pending star flight replay keeps the registered map transition. Without one,
            // leaving the world drops it.
            if (leavingMarkedWorld && _starFlightReplay is null)
            {
                ResetMapSwitchTransition();
            }

            FrameActiveVesselAfterMapSwitch(targetVisualPosition);
            SyncRailsSprites();
            _activeVesselChangedThisFrame = true;
            return;
        }

        if (entryCut)
        {
            CutToActiveVessel(targetVisualPosition);
            return;
        }

        var lingering = detachedFromPrevious ? previous : null;
        var lingeringOffset = detachedFromPrevious ? previousOffset : Vec2D.Zero;
        if (useCurrentTopologyEvents &&
            previous.Kind == VesselKind.Astronaut &&
            TryGetEvaBoardOffset(next.Id, out var boardOffset))
        {
            // A boarding EVA suit is placed where the board event says, relative to its carrier.
            previousVisualPosition = targetVisualPosition + boardOffset;
            previousScenePosition = previousVisualPosition + previousOffset;
            lingering = null;
            lingeringOffset = Vec2D.Zero;
        }
        else
        {
            // Both old positions are carried from the old frame body to the new one at the current
            // evaluation time, so the glide starts where the old craft appeared.
            previousScenePosition = ReferenceFrame.Position(
                previousScenePosition,
                previousFrameBody,
                _sceneFrameBody,
                _world.EvalTime,
                _world.BodyMotion);
            previousVisualPosition = ReferenceFrame.Position(
                previousVisualPosition,
                previousFrameBody,
                _sceneFrameBody,
                _world.EvalTime,
                _world.BodyMotion);
        }

        // The start offset includes any pan or origin gap. The distance uses only the two craft
        // positions and is measured in the new frame.
        var startedTransition = BeginCameraTransition(
            previousScenePosition - targetVisualPosition,
            (previousVisualPosition - targetVisualPosition).Length,
            lingering,
            lingeringOffset,
            wasPhysicsOverlap,
            FlightCameraTransitionKind.Switch,
            disposesPreviousVessel);

        // The origin sits at the new craft plus the transition offset, so the first frame still
        // shows the old view and the glide closes the gap.
        _worldOrigin = targetVisualPosition + _cameraTransition.Offset;
        _camera.Position = Vector2.Zero;
        if (startedTransition)
        {
            // The source visuals are kept in the old primary's frame, with the start position
            // converted back into it.
            RetainCameraTransitionSourceVisuals(
                previousPrimaryBody,
                ReferenceFrame.Position(
                    previousScenePosition,
                    _sceneFrameBody,
                    previousPrimaryBody,
                    _world.EvalTime,
                    _world.BodyMotion));
        }

        // Refresh background sprites around the new active vessel.
        SyncRailsSprites();
        _activeVesselChangedThisFrame = true;
    }

    // Frames the new active vessel at once, without a camera glide.
    private void CutToActiveVessel(Vec2D targetScenePosition)
    {
        if (_mapView.Visible)
        {
            ResetMapSwitchTransition();
            FrameActiveVesselAfterMapSwitch(targetScenePosition);
        }
        else
        {
            // A sleeping craft gets the launch framing; any other craft is fitted to the view.
            if (_activeVessel.Sleeping)
            {
                FrameActiveVesselAtLaunch();
            }
            else
            {
                FitActiveVesselFrame(0.8, 3.0, MaxFocusFitZoom);
            }
            _worldOrigin = targetScenePosition;
            _camera.Position = Vector2.Zero;
        }

        // Mount the background sprites around the new framing now.
        SyncRailsSprites();
        _activeVesselChangedThisFrame = true;
        // Focus diagnostics, printed only in networked sessions.
        if (_session.IsNetworked)
        {
            GD.Print($"[mpfocus] cut to {_activeVessel.Id} zoom={_effectiveZoom:0.###} " +
                     $"transition={_cameraTransition.IsActive}");
        }
    }

    private bool TryGetEvaBoardOffset(string targetVesselId, out Vec2D offset)
    {
        // The board event is appended by the same tick that changes selection; the newest wins.
        for (var i = _world.SimEvents.Count - 1; i >= 0; i--)
        {
            if (_world.SimEvents[i] is EvaBoardedEvent { WasActive: true } boarded &&
                boarded.TargetVesselId == targetVesselId)
            {
                offset = boarded.AstronautOffsetFromTarget;
                return true;
            }
        }

        offset = Vec2D.Zero;
        return false;
    }

    // Rails sprites for the vessels near the view. Distant vessels are skipped or parked, and
    // sprites of vessels not kept this tick are freed.
    private void SyncRailsSprites(
        bool syncFlames = false,
        double wallDelta = 0)
    {
        using var perf = PerfProbe.Measure("FlightScene.SyncRailsSprites");
        var seenIds = _railsNeededScratch;
        seenIds.Clear();
        SyncGuidanceParts();             // keep the retarget marker on the active vessel
        // A hidden world draws no flames.
        var worldVisible = !WorldLayerHidden;
        var cameraPos = _camera.Position;
        // The user pan is the reference point for the view distance.
        var inspectTranslation = new Vec2D(_freeLookOffset.X, _freeLookOffset.Y);
        var viewportSize = _host.GetViewportRect().Size;
        var viewRadius = RailsSpriteParking.ViewRadiusMetres(
            viewportSize.X,
            viewportSize.Y,
            _effectiveZoom);
        var invScale = Vector2.One / _worldScale;
        _railsSyncViewport = viewportSize;

        // New parked builds are bounded per tick, and only while flames are synced.
        var flameFoodLeft = syncFlames ? 2 : 0;
        foreach (var vessel in _world.Vessels)
        {
            if (vessel.Kind == VesselKind.Astronaut)
            {
                SyncAstronautVisual(vessel);
                continue;
            }

            _railsSpriteEntries.TryGetValue(vessel.Id, out var entry);
            var sprite = entry?.Sprite;
            var mounted = entry is { Parked: false };
            var wasParked = entry is { Parked: true };
            var isActiveVessel = vessel.Id == _activeVessel.Id;
            var mountedThisTick = false;
            var fromFocus = 0d;
            // The distance cull applies only to craft with no sprite entry. A craft farther than
            // 200000 from the origin gets no sprite and is not kept this tick.
            if (!isActiveVessel && !mounted && !wasParked)
            {
                // Cheap world-space cull before any further work.
                var scenePosition = VesselScenePositionP(vessel) - _worldOriginPrecise;
                fromFocus = scenePosition.Length;
                if (fromFocus > 200000d)
                {
                    continue;
                }
            }

            var visualPosition = VesselVisualPositionP(vessel) - _worldOriginPrecise;
            if (!isActiveVessel)
            {
                var fromView = visualPosition - inspectTranslation;
                var distance = fromView.Length;
                var wakeReach = RailsSpriteWakeReach(vessel, viewRadius);
                if (!mounted && !wasParked)
                {
                    var building = RailsSpriteParking.BuildFor(
                        fromFocus,
                        distance,
                        wakeReach,
                        distance > wakeReach && KeepsRailsSpriteAwake(vessel, null),
                        flameFoodLeft > 0);
                    if (building == RailsSpriteParking.Build.None)
                    {
                        continue;
                    }

                    if (building == RailsSpriteParking.Build.Parked)
                    {
                        // Built parked and counted against the per-tick budget.
                        flameFoodLeft--;
                        BuildParkedRailsSprite(vessel.Id);
                        seenIds.Add(vessel.Id);
                        continue;
                    }
                }
                else
                {
                    var clock = entry!.Clock!;
                    // The distance from the origin is computed only for parked clocks; otherwise
                    // it is passed as 0.
                    var fromVessel = clock.Parked ? (VesselScenePositionP(vessel) - _worldOriginPrecise).Length : 0;
                    var verdict = RailsSpriteParking.Advance(
                        clock,
                        distance,
                        wakeReach,
                        distance > wakeReach && KeepsRailsSpriteAwake(vessel, sprite),
                        wallDelta,
                        fromVessel);
                    // An asleep craft is left out of the kept set, so the sweep below frees its
                    // sprite and drops its entry.
                    if (verdict == RailsSpriteParking.Verdict.Free)
                    {
                        continue;
                    }

                    seenIds.Add(vessel.Id);
                    // A parked craft keeps its entry and sprite, but the sprite is hidden and
                    // stops processing. An entry that is already parked is left as it is.
                    if (verdict == RailsSpriteParking.Verdict.Park)
                    {
                        if (mounted)
                        {
                            ParkRailsSprite(vessel.Id, entry!);
                        }

                        continue;
                    }
                }
            }

            // The active craft always reaches this point, as does any craft that was not skipped
            // or parked above.
            seenIds.Add(vessel.Id);
            if (wasParked)
            {
                WakeRailsSprite(vessel.Id, entry!);
            }
            else if (!mounted)
            {
                mountedThisTick = true;
                sprite = new RocketSprite
                {
                    World = _world
                };
                _worldRoot.AddChild(sprite);
                _railsSprites[vessel.Id] = sprite;
                entry = new RailsSpriteEntry(sprite);
                _railsSpriteEntries[vessel.Id] = entry;
            }

            var clockState = entry!.Clock!;
            if (isActiveVessel)
            {
                // The active craft's clock is advanced as nearby and kept awake, so it never
                // drifts toward parking.
                _ = RailsSpriteParking.Advance(clockState, 0, 0,
                    true, 0, 0);
            }

            sprite!.Vessel = vessel;
            sprite.World = _world;
            sprite.MovingParts = _session.MovingPartsFor(vessel);
            // Ghost tint wins over the see-through tint; otherwise the sprite is untinted.
            var modulate = vessel.Ghost
                ? GhostModulate
                : _session.DrawnSeeThrough(vessel, _activeVessel) ? PadShareModulate : Colors.White;
            if (sprite.Modulate != modulate)
            {
                sprite.Modulate = modulate;
            }
            sprite.HighlightPartIds = vessel.Id == _activeVessel.Id
                ? _stagingPanel?.Controller!.SelectedStagePartIds
                : null;
            sprite.GuidancePartIds = ReferenceEquals(vessel, _guidancePartsVessel) ? _guidancePartIds : null;
            sprite.VolumetricPlumeTrail = vessel.Ghost || vessel.PresentationHidden ? null : _volumetricPlume;
            // The active craft sits above the default order; fairing shells, split peers layered
            // over it and vessels inside its cargo bay are drawn above the active craft.
            var renderOrder = vessel.Id == _activeVessel.Id ? 10
                            : IsFairingShellDebris(vessel) || CarriesShellOffActiveVessel(vessel)
                                || LayeredOverActiveVessel(vessel)
                            || CargoBayResolver.VesselInsideClosedBay(vessel, _activeVessel)
                                ? 11 : 9;
            // A vessel in the active craft's open bay is drawn above it as well.
            if (renderOrder == 9 && CargoBayResolver.VesselInsideOpenBay(_activeVessel, vessel))
            {
                renderOrder = 11;
            }
            var localPosition = new Vector2((float)visualPosition.X, (float)visualPosition.Y);
            var screenPosition = localPosition * invScale;
            var renderRotation = VesselVisualRotation(vessel);
            // Compare before assigning so unchanged values are never written again.
            if (!clockState.HasWritten || clockState.ZIndex != renderOrder)
            {
                sprite.ZIndex = renderOrder;
            }

            if (!clockState.HasWritten || clockState.PositionX != screenPosition.X ||
                clockState.PositionY != screenPosition.Y)
            {
                sprite.Position = screenPosition;
            }

            if (!clockState.HasWritten || clockState.Rotation != renderRotation)
            {
                sprite.Rotation = renderRotation;
            }

            clockState.HasWritten = true;
            clockState.ZIndex = renderOrder;
            clockState.PositionX = screenPosition.X;
            clockState.PositionY = screenPosition.Y;
            clockState.Rotation = renderRotation;
            if (syncFlames)
            {
                sprite.SyncFlames(worldVisible && !vessel.PresentationHidden,
                    localPosition - cameraPos, viewportSize, _effectiveZoom);
            }

            // Hidden presentations and vessels included in the EVA workspace are not drawn.
            var visible = !vessel.PresentationHidden &&
                (_evaWorkspace is null || !_evaIncludedTargets.Contains(vessel.Id));
            if (sprite.Visible != visible)
            {
                sprite.Visible = visible;
            }
            // A woken or freshly mounted sprite catches up with its vessel's state.
            if (wasParked || mountedThisTick)
            {
                sprite.CatchUp();
            }
        }

        if (syncFlames)
        {
            PerfProbe.Count("RailsSprites.live", _railsSprites.Count);
            PerfProbe.Count("RailsSprites.parked", _railsSpriteEntries.Count - _railsSprites.Count);
        }

        // Sweep — remove sprites whose vessel was not kept this tick.
        var stale = _railsStaleScratch;
        stale.Clear();
        // Stale ids are collected first and removed in a second pass.
        foreach (var id in _railsSpriteEntries.Keys)
        {
            if (!seenIds.Contains(id))
            {
                stale.Add(id);
            }
        }

        foreach (var id in stale)
        {
            // The mounted map holds only unparked sprites; the entry map holds parked ones too.
            // Both are cleared for the id.
            _railsSprites.Remove(id);

            if (_railsSpriteEntries.Remove(id, out var gone))
            {
                gone.Sprite.QueueFree();
            }
        }

        stale.Clear();
        // Astronaut visuals are not tracked by the kept set. They go when their vessel is gone or
        // is no longer an EVA suit.
        foreach (var id in _astronautVisuals.Keys)
        {
            var vessel = _world.ById(id);
            if (vessel is null || vessel.Kind != VesselKind.Astronaut)
            {
                stale.Add(id);
            }
        }

        foreach (var id in stale)
        {
            _astronautVisuals[id].QueueFree();
            _astronautVisuals.Remove(id);
        }

        // Journey ghost overlay — in the flight view it runs inside the scene's own sync.
        SyncJourneyGhosts(syncFlames);
    }

    private double RailsSpriteWakeReach(
        Vessel vessel,
        double viewRadius)
    {
        // Without physics the wake reach is infinite, so the craft is never past its reach and the
        // keep-awake test is never consulted.
        if (vessel.Physics is null)
        {
            return double.PositiveInfinity;
        }

        return RailsSpriteParking.WakeReachMetres(
            viewRadius,
            _effectiveZoom,
            VesselDrawReach.RadiusMetres(vessel) + MaxEngineShakeMetres);
    }

    // Things that move while nobody is near — burning engines, lit solids, firing RCS, opening
    // parachutes, split stages, entry effects and descent through an atmosphere — keep their
    // sprite awake so the presentation stays current when the camera turns.
    private bool KeepsRailsSpriteAwake(
        Vessel vessel,
        RocketSprite? sprite)
    {
        // The active craft, ghosts, the guidance craft and the navigation target are always kept
        // awake.
        if (vessel.Id == _activeVessel.Id ||
            vessel.Ghost ||
            ReferenceEquals(vessel, _guidancePartsVessel) ||
            _world.NavTargetVesselId == vessel.Id)
        {
            return true;
        }

        var state = vessel.State;
        if ((state.EngineOn && state.Throttle > 0) ||
            state.LitSolidIds.Count > 0 ||
            (state.RcsEnabled && state.RcsNozzleIntensity.Count > 0) ||
            state.ParachuteRigging.Count > 0)
        {
            return true;
        }

        // Splitter parts: both halves of a split with the active vessel, and fairing
        // shells, stay awake.
        if ((vessel.SplitStaged && vessel.SplitSourceId == _activeVessel.Id)
            || (_activeVessel.SplitStaged && _activeVessel.SplitSourceId == vessel.Id)
            || IsFairingShellDebris(vessel))
        {
            return true;
        }

        if (_entryFx is not null && _entryFx.HasRig(vessel.Id))
        {
            return true;
        }

        var body = vessel.PrimaryBody;
        if (body.Atmosphere is not null) {
            var altitude = body.AtmosphereAltitudeAt(state.Position);
            // Any craft below the atmosphere top stays awake whatever its other state.
            if (altitude < body.AtmosphereTopAltitude) {
                return true;
            }
            // Below the trace exit altitude a visible entry effect keeps the sprite awake.
            if (altitude < ReentryHeatingModel.AtmosphericTraceExitAltitude(body)
                && EntryFxModel.Evaluate(vessel).Strength >= 50.0) {
                return true;
            }
        }

        // This sprite-specific check runs last and only when a sprite exists; craft with no sprite
        // yet fall through to false.
        return sprite is not null && sprite.KeepsWorkingUnseen(vessel);
    }

    // Builds a hidden, non-processing sprite; waking it later only needs the live Vessel binding.
    private void BuildParkedRailsSprite(string id)
    {
        var sprite = new RocketSprite { World = _world, Visible = false };
        _worldRoot.AddChild(sprite);
        sprite.SetProcess(false);
        _railsSpriteEntries[id] = new RailsSpriteEntry(sprite) { Parked = true };
        // Both the entry and its clock are flagged, because Advance reads the clock's own parked
        // state.
        _railsSpriteEntries[id].Clock!.Parked = true;
    }

    // The view radius depends on the viewport size, so a resize re-runs the parking sweep.
    private void WakeRailsSpritesForResizedView()
    {
        // This guards calls made before the scene has a world and an active craft, or outside the
        // tree.
        if (_world is null || _activeVessel is null || !_host.IsInsideTree())
        {
            return;
        }

        // An unchanged viewport leaves the view radius and the parking verdicts as they are.
        if (_host.GetViewportRect().Size == _railsSyncViewport)
        {
            return;
        }

        SyncRailsSprites();
    }

    private void ParkRailsSprite(string id, RailsSpriteEntry entry)
    {
        // The sprite is removed from the mounted map only; its entry and node stay, so waking it
        // needs no rebuild.
        _railsSprites.Remove(id);
        entry.Parked = true;
        if (entry.Sprite.Visible)
        {
            entry.Sprite.Visible = false;
        }

        entry.Sprite.SetProcess(false);
    }

    private void WakeRailsSprite(string id, RailsSpriteEntry entry)
    {
        entry.Parked = false;
        _railsSprites[id] = entry.Sprite;
        entry.Sprite.SetProcess(true);
    }

    private void RemoveClearedVesselVisual(Vessel vessel)
    {
        _railsSprites.Remove(vessel.Id);
        if (_railsSpriteEntries.Remove(vessel.Id, out var entry))
        {
            entry.Sprite.QueueFree();
        }

        if (_astronautVisuals.Remove(vessel.Id, out var astro))
        {
            astro.QueueFree();
        }
    }

    // A fairing shell half left behind by a fairing split: debris whose first part is a "_half".
    private static bool IsFairingShellDebris(Vessel vessel)
    {
        if (vessel.Kind == VesselKind.Debris)
        {
            var craft = vessel.Blueprint;
            if (craft is not null && craft.Parts.Count > 0)
            {
                // Only the first part is checked, with an ordinal suffix match. Debris with no
                // blueprint or no parts is not a shell.
                return craft.Parts[0].CatalogId.EndsWith("_half", StringComparison.Ordinal);
            }
        }

        return false;
    }

    // A split peer of the active vessel that carries a fairing shell.
    private bool CarriesShellOffActiveVessel(Vessel vessel)
    {
        var craft = vessel.Blueprint;
        return craft is not null
            && (vessel.SplitStaged && vessel.SplitSourceId == _activeVessel.Id
                || _activeVessel.SplitStaged && _activeVessel.SplitSourceId == vessel.Id)
            && PartRenderOrder.HasFairingShell(craft);
    }

    private bool LayeredOverActiveVessel(Vessel vessel)
    {
        var craft = vessel.Blueprint;
        var active = _activeVessel.Blueprint;

        return craft is not null
            && active is not null
            && (vessel.SplitStaged && vessel.SplitSourceId == _activeVessel.Id
                || _activeVessel.SplitStaged && _activeVessel.SplitSourceId == vessel.Id)
            && PartRenderOrder.DominantBodyLayer(craft) > PartRenderOrder.DominantBodyLayer(active);
    }

    // EVA suits are drawn by their own visual instead of a rocket sprite.
    private void SyncAstronautVisual(Vessel vessel)
    {
        if (!_astronautVisuals.TryGetValue(vessel.Id, out var sprite))
        {
            // An adopted visual keeps its current animation; only a newly created one plays the
            // emerge.
            sprite = AdoptStandInAstronaut(vessel);
            if (sprite is null)
            {
                sprite = new AstronautVisual { World = _world };
                _worldRoot.AddChild(sprite);
                sprite.BeginEmerge();   // a freshly appeared pilot steps out of the hatch
            }
            _astronautVisuals[vessel.Id] = sprite;
        }

        sprite.Vessel = vessel;
        sprite.World = _world;
        // A clipped suit uses its own draw order; otherwise the active suit sits above the default.
        sprite.ZIndex = vessel.State.Astronaut is { Clipped: true }
            ? ClippedSuitZIndex
            : vessel.Id == _activeVessel.Id ? 10 : 9;
        SetScenePosition(sprite, VesselScenePosition(vessel));
        sprite.Rotation = (float)vessel.State.Angle;
        sprite.SyncVisual();
        sprite.Visible = !vessel.PresentationHidden;
    }

    // A visual kept under a provisional id may already show this crew member; reuse it instead
    // of creating a second one for the same pilot.
    private AstronautVisual? AdoptStandInAstronaut(Vessel vessel)
    {
        var crew = vessel.State.Astronaut?.CrewMemberId;
        if (string.IsNullOrEmpty(crew))
        {
            return null;
        }
        foreach (var (id, visual) in _astronautVisuals)
        {
            // Only visuals under provisional ids whose crew member matches are candidates.
            if (!ClientEncounterPrediction.IsProvisional(id)
                || visual.Vessel?.State.Astronaut?.CrewMemberId != crew)
            {
                continue;
            }

            // The loop returns right after the removal, so enumeration never continues over the
            // changed dictionary.
            _astronautVisuals.Remove(id);   // the caller re-registers it under the real id
            return visual;
        }

        return null;
    }

    private void ClearRailsSprites()
    {
        ClearJourneyGhosts();

        // Free the mounted sprites and the parked ones alike.
        foreach (var entry in _railsSpriteEntries.Values)
        {
            entry.Sprite.QueueFree();
        }
        _railsSprites.Clear();
        _railsSpriteEntries.Clear();
        foreach (var sprite in _astronautVisuals.Values)
        {
            sprite.QueueFree();
        }
        _astronautVisuals.Clear();
    }
}
