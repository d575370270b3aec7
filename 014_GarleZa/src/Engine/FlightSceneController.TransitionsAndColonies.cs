/*
 * Handles the camera and scene side of switching flight focus between vessels, plus scene
 * reframing, desk chat wiring, coast-detail prefetch and colony helpers. Map-switch source fields
 * are filled elsewhere; on map exit FinishMapSwitchTransition asks the gate whether the switch
 * completed and either returns a star-flight replay or calls BeginMapSwitchTransition. That method
 * restores the source framing, arms _cameraTransition through BeginCameraTransition and retains
 * the source body's visuals. AdvanceCameraTransition then steps the transition on real time each
 * frame, following a moving source vessel, and frees the transient source visuals when it ends.
 * The prospecting and colony methods tick deposit readouts, ground marks, mine feedback and a
 * once-a-second founding watch, and pass colony commands to the session, the simulation input or
 * the builder handoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine.Structures;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine
{
    internal sealed partial class FlightSceneController
    {
        /// <summary>
        /// Does nothing unless the gate holds a pending switch. Otherwise it reports a vessel
        /// command to the gate and drops the captured source, so a later BeginMapSwitchTransition
        /// finds no source frame body and returns at once.
        /// </summary>
        private void DisqualifyMapSwitchTransition()
        {
            if (!_mapSwitchTransitionGate.HasSwitch)
                return;
            _mapSwitchTransitionGate.RegisterVesselCommand();
            DiscardMapSwitchRetainedSourceVisuals();
            ClearMapSwitchTransitionSource();
        }

        /// <summary>
        /// Returns null when the gate does not complete the switch. The replay is copied into a
        /// local because ClearMapSwitchTransitionSource nulls _starFlightReplay.
        /// BeginMapSwitchTransition reads the captured source fields, so it must run before they
        /// are cleared. A completed switch with a replay skips the fly-in entirely.
        /// </summary>
        private FlightSceneController.StarFlightOrigin? FinishMapSwitchTransition()
        {
            var completed = _mapSwitchTransitionGate.ConsumeOnMapExit(RealTimeSeconds());
            var replay = completed ? _starFlightReplay : null;
            if (completed && replay == null)
                BeginMapSwitchTransition();
            // Runs after BeginMapSwitchTransition, which may already have taken the retained
            // visuals over, so only leftovers are freed here.
            DiscardMapSwitchRetainedSourceVisuals();
            ClearMapSwitchTransitionSource();
            return replay;
        }

        private void BeginMapSwitchTransition()
        {
            // No captured source frame means there is nothing to animate from; this is always the
            // case after ClearMapSwitchTransitionSource.
            if (_mapSwitchTransitionSourceFrameBody == null)
                return;
            CancelCameraTransition(true);

            var targetScenePosition = VesselScenePositionD(_activeVessel);
            var sourceVessel = _mapSwitchTransitionSourceVessel;
            // The source vessel may have left the world since it was captured; then its stored
            // position is carried from the captured frame body into the current scene frame at the
            // current evaluation time.
            var sourceStillPresent = sourceVessel != null && _world.ContainsVessel(sourceVessel);
            var sourceScenePosition = sourceStillPresent
                ? VesselScenePositionD(sourceVessel)
                : ReferenceFrame.Position(
                    _mapSwitchTransitionSourceVesselPosition,
                    _mapSwitchTransitionSourceFrameBody,
                    _sceneFrameBody,
                    _world.EvalTime,
                    _world.BodyMotion);
            // A live source keeps its stored offset from the vessel, so the start focus moves with
            // it; a removed source uses the stored focus point converted the same way.
            var sourceFocus = sourceStillPresent
                ? sourceScenePosition + _mapSwitchTransitionSourceOffset
                : ReferenceFrame.Position(
                    _mapSwitchTransitionSourceFocus,
                    _mapSwitchTransitionSourceFrameBody,
                    _sceneFrameBody,
                    _world.EvalTime,
                    _world.BodyMotion);
            // Bails out before zoom, rotation or origin are changed, so a non-finite source leaves
            // the camera as it is after the cancellation above.
            if (!double.IsFinite(sourceScenePosition.X) || !double.IsFinite(sourceScenePosition.Y) ||
                !double.IsFinite(sourceFocus.X) || !double.IsFinite(sourceFocus.Y))
                return;

            // Zoom and rotation are put back to the source framing so the transition starts from
            // what was on screen before the switch.
            EndCameraGestures();
            SetFramingZoom(_mapSwitchTransitionSourceZoom);
            _camera.Rotation = (float)_mapSwitchTransitionSourceRotation;

            // Start offset of the source focus from the new target; e.g. target (100, 0) m and
            // source focus (40, 30) m give (-60, 30).
            var startOffset = sourceFocus - targetScenePosition;
            // The EVA flag is set when either the source or the destination is an astronaut.
            var beganTransition = BeginCameraTransition(
                startOffset,
                (sourceScenePosition - targetScenePosition).Length,
                sourceStillPresent ? sourceVessel : null,
                sourceStillPresent
                    ? _mapSwitchTransitionSourceOffset
                    : Vec2D.Zero,
                _mapSwitchTransitionSourceKind == VesselKind.Astronaut
                    || _activeVessel.Kind == VesselKind.Astronaut,
                FlightCameraTransitionKind.Switch,
                keepZoom: false);
            // The world origin moves to the target plus the transition's current offset and the
            // camera sits at zero, so the first drawn frame starts from that offset.
            _worldOrigin = targetScenePosition + _cameraTransition.Offset;
            _camera.Position = Vector2.Zero;

            // The source primary is taken from the live vessel if it still exists, otherwise from
            // the captured value.
            var sourcePrimary = sourceStillPresent
                ? sourceVessel.PrimaryBody
                : _mapSwitchTransitionSourcePrimary;
            // A cut switch returns false, so no source visuals are retained for it.
            if (beganTransition && sourcePrimary != null)
            {
                // The focus is converted from the scene frame into the source primary's frame,
                // which is the frame the structure focus is kept in.
                RetainCameraTransitionSourceVisuals(
                    sourcePrimary,
                    ReferenceFrame.Position(
                        sourceFocus,
                        _sceneFrameBody,
                        sourcePrimary,
                        _world.EvalTime,
                        _world.BodyMotion));
            }
            // Camera.Position was reset after the rails visuals cached their
            // transform. Reconcile before the first redraw.
            SyncRailsSprites(syncFlames: false);
        }

        private void ResetMapSwitchTransition()
        {
            // Unlike DisqualifyMapSwitchTransition, this resets the gate and discards the source
            // whether or not a switch is pending.
            _mapSwitchTransitionGate.Reset();
            DiscardMapSwitchRetainedSourceVisuals();
            ClearMapSwitchTransitionSource();
        }

        private void ClearMapSwitchTransitionSource()
        {
            // Every captured field goes back to null or zero, including the pending star-flight
            // replay.
            _mapSwitchTransitionSourceVessel = null;
            _mapSwitchTransitionSourceOffset = Vec2D.Zero;
            _mapSwitchTransitionSourceFrameBody = null;
            _mapSwitchTransitionSourcePrimary = null;
            _mapSwitchTransitionSourceFocus = Vec2D.Zero;
            _mapSwitchTransitionSourceVesselPosition = Vec2D.Zero;
            _mapSwitchTransitionSourceZoom = 0.0;
            _mapSwitchTransitionSourceRotation = 0.0;
            _starFlightReplay = null;
        }

        /// <summary>
        /// Observes camera timing without exposing Godot's time source to the pure
        /// transition model. The value is intentionally monotonic and independent of
        /// mutable simulation time.
        /// </summary>
        private static double RealTimeSeconds() => Time.GetTicksUsec() / 1_000_000.0;

        /// <summary>
        /// Arms a source-anchored camera fly-in. The new focus must already be current:
        /// the destination remains world-anchored while only the residual vector decays.
        /// </summary>
        /// <returns>False when the switch cuts instead of animating from the source.</returns>
        private bool BeginCameraTransition(
            Vec2D startOffset,
            double transitionDistanceMetres,
            Vessel movingSource,
            Vec2D movingSourceOffset,
            bool evaTransition = false,
            FlightCameraTransitionKind kind = FlightCameraTransitionKind.Glide,
            bool keepZoom = false)
        {
            // Any body visual or structure set from an earlier transition is freed first; callers
            // that retain new source visuals must do so after this returns.
            ClearCameraTransitionSourceVisuals();
            var beganTransition = true;

            // A map switch whose source is already close enough on screen cuts
            // instead of animating the offset.
            if (kind == FlightCameraTransitionKind.Switch)
            {
                // For a switch, the start offset is negated, rotated into screen axes by the
                // camera rotation and scaled to pixels. For example, with rotation 0, start offset
                // (-60, 30) m and zoom 2 px/m, sourceScreen is (120, -60).
                var viewportSize = _host.GetViewportRect().Size;
                var cos = Math.Cos(_camera.Rotation);
                var sin = Math.Sin(_camera.Rotation);
                var sourceOffset = -startOffset;
                var sourceScreen = new Vec2D(
                    (sourceOffset.X * cos + sourceOffset.Y * sin) * _effectiveZoom,
                    (-sourceOffset.X * sin + sourceOffset.Y * cos) * _effectiveZoom);
                // Screen radius of the destination vessel at the current zoom.
                var destinationRadiusPx = 0.5 * _effectiveZoom
                    * Math.Max(_activeVessel.Width, _activeVessel.Height);
                if (FlightCameraTransition.ShouldCutSwitch(
                    sourceScreen, viewportSize.X, viewportSize.Y, destinationRadiusPx))
                {
                    // A cut still starts a transition, so zoom and rotation can still animate, but
                    // it has no offset and no tracked source, and it reports false to the caller.
                    startOffset = Vec2D.Zero;
                    movingSource = null;
                    movingSourceOffset = Vec2D.Zero;
                    beganTransition = false;
                }
            }

            // State.Position is measured from the primary's centre; within 1 m of it the radial
            // direction is undefined, so the current rotation is kept.
            var radial = _activeVessel.State.Position;
            var targetAngle = radial.LengthSquared > 1.0
                ? RadialCameraAngle(radial)
                : _camera.Rotation;
            var defaultZoom = FitZoomForActiveVessel(
                0.8, 3, MaxFocusFitZoom, targetAngle);
            // With keepZoom the current zoom always stays; otherwise ShouldRefitZoom chooses
            // between the fitted default zoom and the current zoom.
            var distanceRefit = !keepZoom && FlightCameraTransition.ShouldRefitZoom(
                kind,
                transitionDistanceMetres,
                evaTransition,
                _effectiveZoom,
                defaultZoom);
            var targetZoom = distanceRefit ? defaultZoom : _effectiveZoom;
            // The camera turns to the radial angle only away from the centre and when
            // ShouldOrientCameraAtZoom accepts the zoom the transition will end at.
            var orientToTarget = radial.LengthSquared > 1.0
                && ShouldOrientCameraAtZoom(targetZoom);
            var targetRotation = orientToTarget
                ? targetAngle
                : _camera.Rotation;

            // Orientation failure does not fall back to the previous framing
            // when the distance policy has accepted the new viewing.
            if (distanceRefit && !orientToTarget)
                targetZoom = FitZoomForActiveVessel(
                    0.8, 3, MaxFocusFitZoom, _camera.Rotation);

            // Raises the cap that AdvanceCameraTransition passes to SetCameraZoom to at least the
            // starting zoom, so a deep start zoom is not clamped; it drops back to 5000 only when
            // a zooming transition finishes.
            _interactiveMaxZoom = Math.Max(5000.0, _effectiveZoom);
            // If Begin does not start, no source vessel is tracked. The method's result still
            // reflects only whether the switch was cut.
            var started = _cameraTransition.Begin(
                startOffset,
                _effectiveZoom, targetZoom,
                _camera.Rotation, targetRotation, distanceRefit, kind);
            _cameraTransitionSourceVessel = started ? movingSource : null;
            _cameraTransitionSourceOffset = started ? movingSourceOffset : Vec2D.Zero;
            return beganTransition;
        }

        private void AdvanceCameraTransition(double realDt)
        {
            // A zero or negative real-time step leaves the transition unchanged.
            if (!_cameraTransition.IsActive || realDt <= 0.0)
                return;

            // While the source vessel is still in the world, the start offset is recomputed from
            // its live position each frame; once it is removed, the last tracked offset stays.
            if (_cameraTransitionSourceVessel is { } movingSource
                && _world.ContainsVessel(movingSource))
            {
                var currentOffset =
                    VesselScenePositionD(movingSource) + _cameraTransitionSourceOffset
                    - VesselScenePositionD(_activeVessel);
                _cameraTransition.TrackStartOffset(currentOffset);
            }

            // Rotation tracking uses the same guard as BeginCameraTransition: the vessel must be
            // more than 1 m from the primary's centre.
            var radialTarget = _activeVessel.State.Position;
            if (_cameraTransition.CanTrackTargetRotation
                && radialTarget.LengthSquared > 1.0
                && ShouldOrientCameraAtZoom(_cameraTransition.TargetZoom))
                _cameraTransition.TrackTargetRotation((double)RadialCameraAngle(radialTarget));

            // With the map open, start offset and rotation are still tracked but the transition
            // does not advance, so it resumes when the map closes.
            if (_mapView.Visible)
                return;

            _cameraTransition.Advance(realDt);

            // The zoom is applied only when this transition animates zoom and the value differs
            // from the current one.
            if (_cameraTransition.ChangesZoom &&
                _cameraTransition.Zoom != _effectiveZoom)
                SetCameraZoom(_cameraTransition.Zoom, _interactiveMaxZoom);

            var rotation = (float)_cameraTransition.Rotation;
            if (_camera.Rotation != rotation)
                _camera.Rotation = rotation;
            // On finish, the tracked source and its transient visuals are released.
            if (!_cameraTransition.IsActive)
            {
                // The raised zoom limit is released only once a zooming
                // transition completes.
                if (_cameraTransition.ChangesZoom)
                    _interactiveMaxZoom = 5000.0;
                _cameraTransitionSourceVessel = null;
                _cameraTransitionSourceOffset = Vec2D.Zero;
                ClearCameraTransitionSourceVisuals();
            }
        }

        private void RetainCameraTransitionSourceVisuals(
            CelestialBody sourceBody,
            Vec2D sourceStructureFocus)
        {
            // Ignored when no transition is active, for example when Begin refused to start.
            if (!_cameraTransition.IsActive)
                return;
            _cameraTransitionSourceStructureBody = sourceBody;
            _cameraTransitionSourceStructureFocus = sourceStructureFocus;
            var activeBody = _activeVessel.PrimaryBody;
            PlanetVisual retainedBodyVisual = null;
            StructureSpawner retainedStructures = null;
            // Visuals kept for this same body move from the map-switch fields into the transition.
            // The map-switch fields are nulled so that a later discard does not free visuals the
            // transition now holds.
            if (ReferenceEquals(_mapSwitchRetainedSourceBody, sourceBody))
            {
                retainedBodyVisual = _mapSwitchRetainedSourceBodyVisual;
                retainedStructures = _mapSwitchRetainedSourceStructures;
                _mapSwitchRetainedSourceBody = null;
                _mapSwitchRetainedSourceBodyVisual = null;
                _mapSwitchRetainedSourceStructures = null;
            }
            else
                DiscardMapSwitchRetainedSourceVisuals();
            // For example, with the active primary a planet and the source a moon whose Parent is
            // that planet, no separate body visual is made, and a retained one is released.
            if (!ReferenceEquals(sourceBody, activeBody)
                && !ReferenceEquals(sourceBody.Parent, activeBody))
            {
                // A source body that is neither the active primary nor its child
                // keeps a transient visual of its own for the fly-in.
                _cameraTransitionSourceBodyVisual = retainedBodyVisual ?? new PlanetVisual
                {
                    Name = "CameraTransitionSourceBody",
                    Body = sourceBody,
                    StructureCatalogOverride = _world.Structures,
                    Camera = _camera,
                    Visible = !PerfProbe.DisablePlanetVisual,
                    BodyPictureVisible = !PerfProbe.DisableBodyPicture,
                    InteriorFillVisible = !PerfProbe.DisablePlanetFill,
                };
                var sourceVisual = _cameraTransitionSourceBodyVisual;
                // A reused visual may already be in the tree; only a new one is added under the
                // world root.
                if (sourceVisual.GetParent() == null)
                    _worldRoot.AddChild(sourceVisual);
                // Body, camera, sky shell, visibility and processing are set again, because a
                // reused visual may have been left hidden or paused.
                sourceVisual.Controller.Body = sourceBody;
                sourceVisual.Controller.Camera = _camera;
                sourceVisual.Controller.SkyShellEnabled = true;
                sourceVisual.Visible = !PerfProbe.DisablePlanetVisual;
                sourceVisual.SetProcess(true);
            }
            else if (retainedBodyVisual != null)
                ReleasePlanetVisual(retainedBodyVisual);

            // A source body other than the active primary gets its own transient
            // structure set; otherwise the active structures take the source focus.
            if (!ReferenceEquals(sourceBody, activeBody))
            {
                // A source on another body gets its own spawner, reusing the retained one if there
                // is one.
                _cameraTransitionSourceStructures = retainedStructures ?? new StructureSpawner
                {
                    WorldRoot = _worldRoot,
                    WorldOrigin = _worldOrigin,
                    Catalog = _world.Structures,
                };
            }
            else
            {
                // For the same body, any retained spawner is emptied and the active structures are
                // ticked against the source focus, so the source site has structures while the
                // camera flies in.
                retainedStructures?.DespawnAll();
                _structures.WorldOrigin = _worldOrigin;
                _structures.DebugColliders = _world.DebugColliders;
                _structures.Tick(_activeVessel, sourceStructureFocus);
            }
            // Synced at once so the first frame already shows the source visuals in place.
            SyncCameraTransitionSourceVisuals();
        }

        private void SyncCameraTransitionSourceVisuals()
        {
            // Nothing is synced until RetainCameraTransitionSourceVisuals has recorded a source
            // body.
            var sourceBody = _cameraTransitionSourceStructureBody;
            if (sourceBody == null)
                return;
            // The source body's centre in scene coordinates at the current evaluation time.
            var sourceScenePosition = ReferenceFrame.Position(
                Vec2D.Zero, sourceBody, _sceneFrameBody,
                _world.EvalTime, _world.BodyMotion);
            if (_cameraTransitionSourceBodyVisual is { } sourceVisual)
            {
                sourceVisual.Controller.BodyWorldPos = sourceScenePosition;
                sourceVisual.Controller.WorldOrigin = _worldOrigin;
                sourceVisual.Controller.CameraZoom = _effectiveZoom;
                sourceVisual.Controller.SimulationTime = _world.EvalTime;
                sourceVisual.Controller.BodyMotion = _world.BodyMotion;
                sourceVisual.Controller.LightSources = _world.SolarSystem.LightSources;
                sourceVisual.Controller.SkyFill = ComputeSkyFill(
                    sourceBody,
                    sourceScenePosition);
                // The sky shell is drawn only while the view reaches the source's atmosphere.
                sourceVisual.Controller.SkyShellEnabled = SourceSkyIntersectsView(
                    sourceBody,
                    sourceScenePosition);
            }
            if (_cameraTransitionSourceStructures is not { } sourceStructures)
                return;
            sourceStructures.WorldOrigin = _worldOrigin;
            sourceStructures.BodyWorldPosition = sourceScenePosition;
            sourceStructures.DebugColliders = _world.DebugColliders;
            sourceStructures.SyncForPrimary(sourceBody);
            // The source structures are ticked without a vessel, against the
            // transition's source focus.
            sourceStructures.Tick(
                activeVessel: null,
                additionalFocusPosition: CameraTransitionSourceStructureFocus());
        }

        private bool SourceSkyIntersectsView(
            CelestialBody body,
            Vec2D bodyScenePosition)
        {
            var atmosphere = body.Atmosphere;
            // The negated comparison also returns false for a NaN top altitude.
            if (atmosphere == null || !(atmosphere.TopAltitude > 0.0))
                return false;
            // The camera's scene position is the world origin plus the camera's local position.
            var cameraScenePosition = _worldOrigin + new Vec2D(
                _camera.Position.X,
                _camera.Position.Y);
            var distance = (cameraScenePosition - bodyScenePosition).Length;
            var outerRadius = PlanetSkyVisual.RadialBounds(body).OuterRadius;
            var viewport = _host.GetViewportRect().Size;
            // The deeper of the current zoom and DeepestEffectiveZoom is used.
            var renderZoom = Math.Max(_effectiveZoom, DeepestEffectiveZoom);
            var parallax = PlanetVisual.SkyParallaxFor(
                body,
                cameraScenePosition - bodyScenePosition,
                viewport,
                renderZoom,
                _camera.Rotation);
            // Half the viewport diagonal, scaled by the sky's parallax.
            var cornerReach = parallax * viewport.Length() * 0.5;
            // Compares the camera's gap beyond the sky's outer radius, in metres, with the corner
            // reach converted from pixels. For example, a 1920x1080 viewport at parallax 1 gives
            // about 1101 px, which is 110 km at 0.01 px/m, so a camera 100 km outside the sky
            // returns true.
            return distance - outerRadius <= cornerReach / renderZoom;
        }

        private Vec2D CameraTransitionSourceStructureFocus()
        {
            // The live tracked vessel is used only if it still exists and still orbits the
            // recorded body; otherwise the stored focus is used.
            var body = _cameraTransitionSourceStructureBody;
            var vessel = _cameraTransitionSourceVessel;
            if (body != null
                && vessel is { } trackedVessel
                && _world.ContainsVessel(trackedVessel)
                && ReferenceEquals(trackedVessel.PrimaryBody, body))
            {
                return trackedVessel.State.Position
                    + _cameraTransitionSourceOffset;
            }

            return _cameraTransitionSourceStructureFocus;
        }

        private void ClearCameraTransitionSourceVisuals()
        {
            // The Godot instance is checked for validity before it is hidden and queued for
            // freeing; with nothing held, only the fields are reset.
            if (_cameraTransitionSourceBodyVisual is { } bodyVisual
                && GodotObject.IsInstanceValid(bodyVisual))
            {
                bodyVisual.Visible = false;
                bodyVisual.QueueFree();
            }
            _cameraTransitionSourceBodyVisual = null;
            _cameraTransitionSourceStructures?.DespawnAll();
            _cameraTransitionSourceStructures = null;
            _cameraTransitionSourceStructureBody = null;
            _cameraTransitionSourceStructureFocus = Vec2D.Zero;
        }

        /// <summary>
        /// Moves the scene frame to the active vessel's primary body, carrying the
        /// world origin across.
        /// </summary>
        private void ReframeSceneToActivePrimary()
        {
            // No-op when the scene is already in the primary's frame.
            var primary = _activeVessel.PrimaryBody;
            if (ReferenceEquals(_sceneFrameBody, primary))
                return;
            // The origin is converted before _sceneFrameBody is replaced, because the conversion
            // needs the old frame.
            _worldOrigin = ReferenceFrame.Position(
                _worldOrigin,
                _sceneFrameBody,
                primary,
                _world.EvalTime,
                _world.BodyMotion);
            _sceneFrameBody = primary;
            // _structures may not exist yet, hence the null-conditional call.
            _structures?.SyncForPrimary(primary);
            _volumetricPlume.UseSkyOf(primary);
        }

        private void WireDeckChat()
        {
            // Without an overlay there is nothing to wire; all callbacks read _flightDeck when
            // called, not when wired.
            if (_chatOverlay == null)
                return;
            _chatOverlay.Stack = _alertStack;
            _chatOverlay.SheetRegion = TouchSheetRegion;
            _chatOverlay.ResolveDeskTopPx = DeskChatTopPx;
            // The desk window counts as available only with a flight deck whose layout is not
            // Simple.
            _chatOverlay.DeskWindowAvailable = () =>
                _flightDeck != null && !_flightDeck.Controller.Layout.Simple;
            // The chat window must be showing; a missing window entry also passes, because the
            // negated pattern matches null.
            _chatOverlay.DeskWindowReading = () =>
                _flightDeck is { } deck
                && deck.Controller.IsShowing("chat")
                && deck.Controller.Layout.Window("chat") is not { Collapsed: true };
            _chatOverlay.RevealDeskWindow = (menuAlreadyShown) =>
            {
                // A failed reveal returns false and leaves the windows menu open.
                if (!RevealChatWindow(false))
                    return false;
                if (menuAlreadyShown)
                    _hudWindowsMenu?.Close();
                return true;
            };
            _chatOverlay.ConcealDeskWindow = () =>
            {
                // Conceal only acts after a recorded reveal and passes the first recorded element,
                // whether chat was hidden before.
                if (_flightDeck == null || _chatWindowBefore is not (var menu, _))
                    return;
                // The record is cleared before concealing, so a second conceal without a new
                // reveal does nothing.
                _chatWindowBefore = null;
                _flightDeck.Controller.Conceal("chat", menu);
            };
            // Does nothing if the chat instrument is missing or is not a ChatInstrument.
            _chatOverlay.FocusDeskWindow = () =>
                (_flightDeck?.Controller.Instrument("chat") as ChatInstrument)?.FocusInput();
        }

        /// <summary>
        /// The topmost line of the desk plane in window-local pixels, or none where the desk is
        /// not the one painting the plane.
        /// </summary>
        private float? DeskChatTopPx()
        {
            // Only the desktop flight HUD with a top strip places the chat window.
            if (_topStrip == null || !AppTheme.UseDesktopFlightHud)
                return null;
            // The lowest of the top strip bottom, the telemetry readout and any laid-out heat
            // warnings wins; e.g. strip 48 and readout 120 with heat hidden give 120 plus the
            // scaled tap slop.
            var top = TopStripBottomPx();
            if (_telemetry?.ReadoutGlobalRect() is { } readout)
                top = Mathf.Max(top, readout.End.Y);
            // Keep the chat window below any visible heat warnings that have
            // already been laid out.
            if (_heatWarnings is { } heat && heat.IsVisibleInTree() && heat.Size.Y > 0f)
                top = Mathf.Max(top, heat.GetGlobalRect().End.Y);
            return top + AppTheme.Deck.S(TouchTapSlopPx);
        }

        /// <summary>
        /// Prefetches the coast detail field around where the vessel is heading, so full
        /// resolution terrain is ready before it reaches the ground. Nothing happens while the
        /// vessel is on rails, without a detail field, or when it is well above sea level.
        /// </summary>
        private void PrefetchCoastDetail()
        {
            var vessel = _activeVessel;
            // Nothing is prefetched while on rails.
            if (vessel == null || vessel.OnRails)
                return;
            var body = vessel.PrimaryBody;
            // A water map with an enabled detail field and a coast detail source are both
            // required.
            var map = body.Water?.Map;
            if (map?.Detail is not { IsEnabled: true })
                return;
            if (body.MaterialField?.CoastDetail is not { } detail)
                return;
            // Position is measured from the body's centre, so its length less radius and sea level
            // is the altitude above water.
            var here = vessel.State.Position;
            var up = here.Length;

            // Look half a span ahead along the velocity, covering the vessel's bounding
            // radius plus a margin, capped at the maximum.
            var ahead = vessel.State.Velocity * 1.5;
            // For example, a velocity of (20, 0) m/s gives ahead (30, 0) m; the prefetch centre is
            // 15 m ahead and the radius is bounding radius plus margin plus 15 m, capped at the
            // maximum.
            var radius = System.Math.Min(
                CoastPrefetchMaximumMetres,
                VesselCollisionGeometry.BoundingRadius(vessel)
                    + CoastPrefetchMarginMetres
                    + ahead.Length * 0.5);
            // Stops once the altitude above sea level exceeds the prefetch radius by more than
            // MaxFocusFitZoom.
            if (up - body.Radius - body.Water.SeaLevel > radius + MaxFocusFitZoom)
                return;
            detail.Prefetch(here + ahead * 0.5, radius);
        }

        /// <summary>
        /// The key the local player's mines and colonies are recorded under.
        /// </summary>
        private string ColonyPlayerKey()
            => ColonyViewer.Key(_world);

        private void CreateProspecting()
        {
            // The marks node sits under the world root at z index 4; SyncProspecting uses it, so
            // this must run first.
            _depositMarks = new DepositGroundMarks
            {
                Name = "DepositMarks",
                World = _world,
                ZIndex = 4,
            };
            _worldRoot.AddChild(_depositMarks);
        }

        /// <summary>
        /// Ticks the deposit readout, mine feedback and colony watch, and syncs the deposit
        /// ground marks. The map filter's resources category hides them.
        /// </summary>
        private void SyncProspecting(bool activeInterstellar)
        {
            var delta = _host.GetProcessDeltaTime();
            // With no filter menu, deposits are shown.
            var showDeposits = _mapFilterMenu == null
                || !_mapFilterMenu.HiddenCategories.Contains("resources");
            _depositReadout.ViewRotation = _camera.GlobalRotation;
            _depositReadout.LayerShown = showDeposits;
            _depositReadout.Tick(_world, delta);
            WatchColonyFounding(delta);
            if (_toaster != null)
            {
                // The delegate is cached once, so the method group is not turned into a new
                // delegate every frame.
                _announceMine ??= _toaster.Announce;
                _mineFeedback.Tick(_world, ColonyPlayerKey(), delta, _announceMine);
            }
            // In interstellar flight the marks are synced with default geometry and the layer
            // hidden.
            if (activeInterstellar)
            {
                _depositMarks.Sync(
                    active: _activeVessel,
                    ground: default,
                    worldOrigin: default,
                    viewCentre: default,
                    pxPerMetre: _effectiveZoom,
                    viewSize: default,
                    cameraRotation: 0f,
                    layerShown: false);
            }
            else
            {
                // The view centre is the map centre moved by the free-look offset.
                var mapCentre = ViewCentreOnPrimary();
                _depositMarks.Sync(
                    active: _activeVessel,
                    _planet.Controller.DrawnGroundArcFor(_activeVessel.PrimaryBody),
                    mapCentre,
                    viewCentre: mapCentre
                        + new Vec2D(_freeLookOffset.X, _freeLookOffset.Y),
                    _effectiveZoom, _host.GetViewportRect().Size,
                    _camera.GlobalRotation,
                    showDeposits && !WorldLayerHidden);
            }
        }

        /// <summary>
        /// Checks about once a second whether the local player's colony on the nearby body has
        /// just been founded, and announces it.
        /// </summary>
        private void WatchColonyFounding(double realDelta)
        {
            _sinceFoundingCheck += realDelta;
            // The timer keeps running while there is no active vessel or toaster, so the check
            // runs on the first frame they exist.
            if (_sinceFoundingCheck < 1.0 || !_world.HasActiveVessel || _toaster == null)
                return;
            // Reset to zero, so any time beyond one second is dropped.
            _sinceFoundingCheck = 0.0;
            var nearBody = ColonyBudget.NearBody(_world, _activeVessel);
            // The near body must still be the registered body for its id and be a prospect body.
            if (nearBody == null || _world.SolarSystem.TryById(nearBody.Id) != nearBody
                || !DepositProspect.IsProspectBody(_world, nearBody))
                return;
            var playerKey = ColonyPlayerKey();
            var key = ColonyFounding.Key(nearBody.Id, playerKey);
            if (_colonyFounding.KnownFounded(key))
                return;
            // Founding requires hardware on the body and a budget that ColonyFounding accepts for
            // this player.
            var founded = ColonyBudget.AnyHardwareOn(_world, nearBody)
                && ColonyFounding.IsFounded(
                    ColonyBudget.Measure(_world, nearBody, playerKey));
            // Only announces when Observe returns true for this key and state.
            if (!_colonyFounding.Observe(key, founded))
                return;
            // The hotkey label is null on mobile or without settings; a missing colony instrument
            // falls back to slot 0.
            var readout = AppTheme.IsMobile ? null
                : Bootstrap.Instance?.Settings is { } settings
                ? GameKeyMap.BindingLabelFor(
                    settings,
                    GameKeyMap.HudWindowAction(
                        HudInstrumentCatalog.TryGet("colony")?.HotkeySlot
                            ?? 0))
                : null;
            _toaster.Announce(
                ColonyFounding.FoundedText(Loc.T(nearBody.DisplayName), readout), false);
            // The desk reveals the colony window; the touch deck opens its page only when no EVA
            // workspace is open.
            if (_flightDeck != null)
                _flightDeck.Controller.Reveal("colony");
            else if (_touchDeck != null && _evaWorkspace == null)
            {
                // The touch layout opens the colony page of its sheet instead.
                _touchDeck.Controller.OpenPage("colony");
            }
        }

        /// <summary>
        /// Requests a colony refuel of the given vessel, unless the active vessel is
        /// controlled remotely.
        /// </summary>
        private void RefuelAtColony(string targetVesselId)
        {
            // A remotely controlled active vessel sends no refuel request.
            if (_session.IsRemotelyControlled(_activeVessel))
                return;
            _sim.Input.ColonyRefuelVesselId = targetVesselId;
        }

        /// <summary>
        /// Opens the builder to build a rocket on a colony pad.
        /// </summary>
        private void BuildRocketAtColony(ColonyPad pad)
        {
            // No existing blueprint is passed; the builder is given only the colony pad.
            OpenBuilderFromFlight(null, colonyPad: pad);
        }

        /// <summary>
        /// Shares or unshares a colony body through the session.
        /// </summary>
        private bool SetColonySharing(string bodyId, bool share)
            => _session.SetColonySharing(bodyId, share);

        /// <summary>The display name of a participating player's key, for the share list.</summary>
        private string PlayerNameOfKey(string key)
            => _session.PlayerNameOfKey(key);

        /// <summary>
        /// Records a colony launch context for the builder to take up, or clears it when the
        /// pad does not decode.
        /// </summary>
        private void StageColonyLaunch(string bodyId, string structureId, string retiringVesselId)
        {
            // A pad that does not decode clears any pending launch instead of leaving an old one
            // in place.
            BuilderHandoff.PendingColonyLaunch =
                ColonyPad.TryDecode(bodyId, structureId, out var pad)
                    ? ColonyLaunchContext.Capture(_world, pad, ColonyPlayerKey(), retiringVesselId)
                    : null;
        }
    }
}
