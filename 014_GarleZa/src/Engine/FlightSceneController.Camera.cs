/*
 * Places the flight camera and converts positions for drawing. Vessel and body positions are
 * turned from their primary-relative physics coordinates into scene-frame coordinates, and then
 * into offsets from a floating world origin. Zoom requests go through SetPilotCameraZoom or
 * SetFramingZoom into SetCameraZoom, which clamps the value, splits it between the Godot camera
 * and a world-scale transform, and re-clamps the free-look offset to a circle around the active
 * vessel. The camera turns to point away from the primary body only while that body is large
 * enough on screen. Origin shifts from vessel topology events are taken up by the free-look offset
 * plus a camera transition. Map-view vessel switches can keep the old planet visual and structure
 * spawner hidden while replacements are prepared, then either restore them or release them.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Builds a plain-text snapshot of the active craft, camera, scene and world, one line per
    /// topic. Numbers use invariant formatting, so the decimal separator does not depend on locale,
    /// and flags print as 1 or 0. Altitude is distance from the primary's centre minus its radius,
    /// divided by 1000: a radius of 6,471,000 m over a 6,371,000 m body prints 100.000 km.
    /// </summary>
    internal string DescribeFlightForBugReport()
    {
        Vessel vessel = _activeVessel;
        VesselState state = vessel.State;
        CelestialBody primary = vessel.PrimaryBody;
        double radius = state.Position.Length;
        var report = new System.Text.StringBuilder();
        report.AppendLine(FormattableString.Invariant(
            $"craft: {vessel.Id} \"{vessel.Name}\" kind={vessel.Kind} parts={vessel.Blueprint.Parts.Count} body={primary.Id} altitude={(radius - primary.Radius) / 1000.0:0.000} km speed={state.Velocity.Length:0.00} m/s"));
        report.AppendLine(FormattableString.Invariant(
            $"state: pos=({state.Position.X:0.000},{state.Position.Y:0.000}) vel=({state.Velocity.X:0.0000},{state.Velocity.Y:0.0000}) angle={state.Angle:0.00000} angvel={state.AngularVelocity:0.00000} throttle={state.Throttle:0.00}"));
        report.AppendLine(FormattableString.Invariant(
            $"flags: rails={(vessel.OnRails ? 1 : 0)} sleeping={(vessel.Sleeping ? 1 : 0)} ghost={(vessel.Ghost ? 1 : 0)} remote={(vessel.Remote ? 1 : 0)} joints_turning={(AnyJointTurning(state) ? 1 : 0)} servo_moving={(vessel.HasJointServoInMotion ? 1 : 0)} active_joint={state.ActiveJointId ?? "-"}"));
        report.AppendLine(FormattableString.Invariant(
            $"camera: zoom={_effectiveZoom:0.####} px/m rotation={_camera.Rotation:0.000000} rad free_look=({_freeLookOffset.X:0.00},{_freeLookOffset.Y:0.00}) m transition={(_cameraTransition.IsActive ? 1 : 0)} orient_frozen={(_cameraOrientFrozen ? 1 : 0)} far_frozen={(_cameraOrientFarFrozen ? 1 : 0)} shake={_engineShakeAmplitudeMetres:0.000} m"));
        // Distance from the scene origin to the vessel's scene position without heave. It is zero
        // when the origin sits exactly on that position.
        Vec2D focusOffset = _worldOrigin - VesselScenePositionD(vessel);
        report.AppendLine(FormattableString.Invariant(
            $"scene: frame_body={_sceneFrameBody.Id} focus_offset=({focusOffset.X:0.000},{focusOffset.Y:0.000}) m viewport={_host.GetViewportRect().Size.X:0}x{_host.GetViewportRect().Size.Y:0} sas_view={(_sasCalibrationView ? 1 : 0)}"));
        report.AppendLine($"interface: {DescribeSceneForDiagnostics()}");
        report.AppendLine(FormattableString.Invariant(
            $"world: t={_world.SimTime:0.000} vessels={_world.Vessels.Count} warp={_sim.TimeWarp.EffectiveRate:0.##}x"));
        return report.ToString();
    }

    /// <summary>
    /// Adds a quarter turn to the atan2 angle of the away direction. A vector along +X gives π/2.
    /// Within 1 m of the centre (length squared ≤ 1) the direction is too short to use, so the
    /// result is 0.
    /// </summary>
    private static float RadialCameraAngle(Vec2D awayWorld) =>
        awayWorld.LengthSquared <= 1.0 ? 0.0f : Mathf.Atan2((float)awayWorld.Y, (float)awayWorld.X) + (float)(Math.PI * 0.5);

    /// <summary>
    /// Interstellar vessels have no primary to point away from, so the rotation stays 0. Otherwise
    /// the vessel's position relative to its primary gives the radial direction.
    /// </summary>
    private float ActiveRadialCameraAngle() =>
        _world.Galaxy.IsInterstellar(_activeVessel.Id)
            ? 0.0f
            : RadialCameraAngle(_activeVessel.State.Position);

    /// <summary>
    /// Uses how many pixels the primary's radius spans at this zoom, with hysteresis. An unfrozen
    /// camera keeps orienting above 64 px. A frozen one needs at least 120 px to resume. A 600 km
    /// body at 1e-4 px/m spans 60 px, so the camera does not orient. Interstellar flight and a
    /// distance freeze both return false before this test.
    /// </summary>
    private bool ShouldOrientCameraAtZoom(double effectiveZoom)
    {
        if (_world.Galaxy.IsInterstellar(_activeVessel.Id))
        {
            return false;
        }
        if (IsCameraOrientFarFrozen(_cameraOrientFarFrozen))
        {
            return false;
        }

        double refPx = _activeVessel.PrimaryBody.Radius * effectiveZoom;

        return _cameraOrientFrozen ? refPx >= 120.0 : refPx > 64.0;
    }

    /// <summary>
    /// Passes the previous frozen state, the primary's radius, the vessel's distance from the
    /// primary's centre, and whether the primary's kind is "star" to FlightCameraOrient.
    /// </summary>
    private bool IsCameraOrientFarFrozen(bool wasFrozen)
    {
        var primary = _activeVessel.PrimaryBody;
        return FlightCameraOrient.IsFrozenByDistance(
            wasFrozen,
            primary.Radius,
            _activeVessel.State.Position.Length,
            primary.Kind == "star");
    }

    /// <summary>
    /// A zero delta returns before the EVA branch, so a click without movement never enters
    /// free-cam.
    /// </summary>
    private void PanCameraByScreenDelta(Vector2 screenDelta)
    {
        if (screenDelta == Vector2.Zero)
        {
            return;
        }
        if (_evaWorkspace != null && !_freeCam)
        {
            // On EVA, panning switches into free-cam instead of moving within the vessel frame.
            EnterFreeCamera();
            // Entering free-cam can fail. A pending free-cam return glide is cancelled only when
            // entry succeeded.
            if (_freeCam)
            {
                CancelFreeCameraReturn();
            }
        }
        if (_freeCam)
        {
            PanFreeCamera(screenDelta);
            return;
        }

        // Turns pixels into metres: rotating by the camera rotation aligns the delta with world
        // axes, and dividing by zoom (px/m, floored at 1e-12 to avoid division by zero) scales it.
        // A 100 px drag at 2 px/m with no rotation is 50 m. The offset moves against the drag.
        Vector2 offsetDelta = screenDelta.Rotated(_camera.Rotation) / (float)Math.Max(_effectiveZoom, 1.0e-12);
        _freeLookOffset -= offsetDelta;
        ClampFreeLookOffsetToActiveVesselFrame();
    }

    private void ZoomCameraBy(float factor, Vector2 pointerScreen)
    {
        // NaN, infinite, zero or negative factors are rejected, because multiplying the zoom by
        // them would give an unusable or non-positive zoom.
        if (!float.IsFinite(factor) || factor <= 0.0f)
        {
            return;
        }

        SetPilotCameraZoom(_effectiveZoom * factor, pointerScreen);
    }

    /// <summary>
    /// Steps in order: reject a non-finite target, yield to the return glide, cancel any camera
    /// transition, hand off to free-cam zoom, and in EVA move the anchor to the viewport centre.
    /// Then clamp between PilotMinZoom and the interactive maximum, recompute the free-look offset
    /// for the pointer anchor if panning is allowed at the new zoom, and apply.
    /// </summary>
    private void SetPilotCameraZoom(double target, Vector2 pointerScreen)
    {
        if (!double.IsFinite(target))
        {
            return;
        }
        if (_freeCamReturn.IsActive)
        {
            // The free-cam return glide owns the camera until it ends.
            return;
        }

        CancelCameraTransition();
        if (_freeCam)
        {
            ZoomFreeCamera(target, pointerScreen);
            return;
        }
        if (_evaWorkspace != null)
        {
            // EVA zooms about the viewport centre, not the cursor.
            pointerScreen = _host.GetViewportRect().Size * 0.5f;
        }

        // PilotMinZoom reads the current _effectiveZoom, so the lower bound is worked out before
        // the zoom changes.
        double clamped = Mathf.Clamp(target, PilotMinZoom(), _interactiveMaxZoom);
        if (CanDragPanCamera(clamped))
        {
            Vec2D oldOffset = new((double)_freeLookOffset.X, (double)_freeLookOffset.Y);
            Vec2D pointer = new(pointerScreen.X, pointerScreen.Y);
            Vec2D view = new(_host.GetViewportRect().Size.X, _host.GetViewportRect().Size.Y);
            // FlightCameraZoom.OffsetAfterZoom gets the old and new zoom together with the
            // pointer, viewport size and rotation, so the offset is chosen for the pointer's
            // position rather than the viewport centre.
            Vec2D offset = FlightCameraZoom.OffsetAfterZoom(
                oldOffset,
                pointer,
                view,
                _camera.Rotation,
                _effectiveZoom,
                clamped);
            _freeLookOffset = new Vector2((float)offset.X, (float)offset.Y);
        }

        SetCameraZoom(clamped, _interactiveMaxZoom);
    }

    private void ClampCameraZoom()
    {
        // Sends the current zoom through SetCameraZoom again, so the deepest-zoom and maximum
        // limits and the free-look clamp are applied once more without a new request.
        SetCameraZoom(_effectiveZoom, _interactiveMaxZoom);
    }

    /// <summary>
    /// Walks from the primary up through each parent body. For each one it takes the distance from
    /// the view centre to the body's displayed centre plus its rendered radius, and keeps the
    /// largest. With the primary centred and 600 km across, and a parent star 13,000 km away with a
    /// 260 km radius, objectRadius is 13,260 km. In interstellar flight it stays 0.
    /// </summary>
    private double PilotMinZoom()
    {
        double objectRadius = 0.0;
        if (!_world.Galaxy.IsInterstellar(_activeVessel.Id))
        {
            Vec2D shellCentre = ViewCentreScene();
            for (var body = _activeVessel.PrimaryBody; body != null; body = body.Parent)
            {
                Vec2D displayed = ReferenceFrame.Position(
                    Vec2D.Zero,
                    body,
                    _sceneFrameBody,
                    _world.EvalTime,
                    _world.BodyMotion);
                double renderedRadius = BodyVisualRadius(body);
                objectRadius = Math.Max(objectRadius, (displayed - shellCentre).Length + renderedRadius);
            }
        }

        Vector2 viewport = _host.GetViewportRect().Size;
        // The smaller viewport side, taken as an absolute value, is the span the bodies are fitted
        // against. The current zoom is passed in as well.
        return FlightCameraZoom.PilotMinimum(
            objectRadius,
            Math.Min(Math.Abs(viewport.X), Math.Abs(viewport.Y)),
            _effectiveZoom);
    }

    /// <summary>The point at the viewport centre — the active vessel flying, or the inspection point in free-cam.</summary>
    private Vec2D ViewCentreScene()
    {
        // When flying, the view centre is the world origin plus the camera's local position. In
        // free-cam it is the free-cam focus point.
        return _freeCam
            ? FreeCameraFocusScene().Value
            : _worldOrigin + new Vec2D((double)_camera.Position.X, (double)_camera.Position.Y);
    }

    /// <summary>
    /// Every zoom change ends here. A non-finite target falls back to the current zoom, and the
    /// result is clamped to between DeepestEffectiveZoom and maxZoom (5000 by default).
    /// </summary>
    private void SetCameraZoom(double target, double maxZoom = 5000)
    {
        if (!double.IsFinite(target))
        {
            target = _effectiveZoom;
        }
        _effectiveZoom = Mathf.Clamp(target, DeepestEffectiveZoom, maxZoom);
        ApplyEffectiveZoom();
        // Zooming out widens the visible half-extent and so shrinks the allowed free-look offset,
        // which is why the offset is re-clamped after each change.
        ClampFreeLookOffsetToActiveVesselFrame();
    }

    private void ApplyEffectiveZoom()
    {
        // The Godot camera gets the split's camera part. The world frame gets a uniform scale of
        // World times Root with no translation. ApplyViewTransform runs after both are set.
        FlightCameraZoom.ZoomSplit split = FlightCameraZoom.Split(_effectiveZoom);
        _camera.Zoom = new Vector2((float)split.Camera, (float)split.Camera);

        float worldScale = (float)(split.World * split.Root);
        _worldScale = new Vector2(worldScale, worldScale);
        _cameraFrame.Transform = new Transform2D(new Vector2(worldScale, 0), new Vector2(0, worldScale), Vector2.Zero);
        ApplyViewTransform();
    }

    private void UpdateStarfieldCameraFrame()
    {
        // Hysteresis between the view-locked fill and the world-space starfield.
        bool inScreenSpace = _starfieldInScreenSpace
            ? _effectiveZoom < StarfieldScreenSpaceExitZoom
            : _effectiveZoom <= StarfieldScreenSpaceEnterZoom;
        // The interstellar map always uses the screen-space fill.
        bool interstellarMap = InterstellarSwitchActive && _mapView.Visible;
        if (interstellarMap || inScreenSpace)
        {
            inScreenSpace = true;
        }
        // Reparents only when the mode changes. It passes false to Reparent, which does not keep
        // the global transform, and sets ZIndex to -4096 again after each move.
        if (inScreenSpace != _starfieldInScreenSpace)
        {
            _starfield.Reparent(inScreenSpace ? _screenStarfield : _worldRoot, false);
            _starfield.ZIndex = -4096;
            _starfieldInScreenSpace = inScreenSpace;
        }

        // Screen space needs the viewport size and camera rotation. World space needs the camera
        // position and zoom.
        if (inScreenSpace)
        {
            _starfield.SetScreenCameraFrame(_host.GetViewportRect().Size, _camera.Rotation);
        }
        else
        {
            _starfield.SetWorldCameraFrame(_camera.Position, _effectiveZoom);
        }
    }

    /// <summary>
    /// Precedence is free-cam focus first, then the return glide, then normal vessel following.
    /// </summary>
    private void UpdateWorldOrigin()
    {
        if (_freeCam)
        {
            // Free-cam centres on its own focus point.
            _worldOriginPrecise = FreeCameraFocusScene();
            return;
        }
        if (_freeCamReturn.IsActive)
        {
            // The return glide pans the remaining free-cam offset back to the vessel.
            _worldOriginPrecise = VesselScenePositionP(_activeVessel)
                + FloatingRestHeaveD(_activeVessel)
                + _freeCamReturnOffset * _freeCamReturn.PanRemaining;
            return;
        }
        // Follow the active vessel, plus any camera transition offset still in progress.
        _worldOriginPrecise = VesselScenePositionP(_activeVessel)
            + FloatingRestHeaveD(_activeVessel)
            + _cameraTransition.Offset;
    }

    /// <summary>
    /// Turns the scalar heave from FloatingRest into a scene-space vector along the vessel's radial
    /// direction as displayed in the scene frame. Zero heave, or a zero, NaN or infinite radial
    /// length, gives Vec2D.Zero.
    /// </summary>
    private Vec2D FloatingRestHeaveD(Vessel vessel)
    {
        double heave = FloatingRest.RenderHeaveMetres(_world, vessel);
        if (heave == 0.0)
        {
            return Vec2D.Zero;
        }

        Vec2D physicsRadial = vessel.State.Position;
        double physicsLength = physicsRadial.Length;
        if (!(physicsLength > 0.0) || !double.IsFinite(physicsLength))
        {
            return Vec2D.Zero;
        }

        // The displayed radial is the vessel's scene position minus the primary centre's scene
        // position, so any difference between the scene frame and the primary frame is included.
        Vec2D displayedRadial = ReferenceFrame.Position(
                physicsRadial,
                vessel.PrimaryBody,
                _sceneFrameBody,
                _world.EvalTime,
                _world.BodyMotion)
            - ReferenceFrame.Position(
                Vec2D.Zero,
                vessel.PrimaryBody,
                _sceneFrameBody,
                _world.EvalTime,
                _world.BodyMotion);
        double displayedLength = displayedRadial.Length;
        if (!(displayedLength > 0.0) || !double.IsFinite(displayedLength))
        {
            return Vec2D.Zero;
        }

        // Rescales the displayed radial to the heave length. A heave of 0.5 with a displayed
        // radial of (0, 6e6) gives (0, 0.5).
        return displayedRadial * (heave / displayedLength);
    }

    /// <summary>
    /// A null rotation means the camera's current rotation. FitActiveVesselFrame sets that rotation
    /// before calling here, so the fit uses the new orientation.
    /// </summary>
    private double FitZoomForActiveVessel(
        double viewportFraction,
        double paddingMetres,
        double maxZoom,
        double? cameraRotation = null) =>
        FitZoomFor(_activeVessel, cameraRotation ?? _camera.Rotation, viewportFraction, paddingMetres, maxZoom);

    /// <summary>Fit-to-frame for any vessel — the active one, or a free-cam focus.</summary>
    private double FitZoomFor(Vessel vessel, double cameraRotation, double viewportFraction = 0.8,
        double paddingMetres = 3.0, double maxZoom = 200.0)
    {
        // Sizes the screen-aligned box around the rotated vessel: width is
        // w·|cos|+h·|sin|+2·padding. A 4 by 10 m vessel turned 90° from the camera with 3 m
        // padding gives 16 by 10 m.
        double beamWidth = Math.Max(0.0, vessel.Width);
        double beamHeight = Math.Max(0.0, vessel.Height);
        double padding = Math.Max(0.0, paddingMetres) * 2.0;
        double screenAngle = vessel.State.Angle - cameraRotation;
        double cos = Math.Abs(Math.Cos(screenAngle));
        double sin = Math.Abs(Math.Sin(screenAngle));
        double widthMetres = beamWidth * cos + beamHeight * sin + padding;
        double heightMetres = beamWidth * sin + beamHeight * cos + padding;
        // A zero-sized vessel with no padding has nothing to fit, so the current zoom is kept.
        if (widthMetres <= 0.0 || heightMetres <= 0.0)
        {
            return _effectiveZoom;
        }

        Vector2 viewportSize = _host.GetViewport().GetVisibleRect().Size;
        // These hold the full viewport width and height. A 1600×900 viewport at fraction 0.8 with
        // the 16 by 10 m box gives min(1280/16, 720/10) = 72 px/m before clamping.
        double halfWidth = Math.Abs(viewportSize.X);
        double halfHeight = Math.Abs(viewportSize.Y);

        // A zero-sized viewport cannot be fitted, so the current zoom is kept.
        if (halfWidth <= 0.0 || halfHeight <= 0.0)
        {
            return _effectiveZoom;
        }

        return Mathf.Clamp(
            Math.Min(halfWidth * viewportFraction / widthMetres, halfHeight * viewportFraction / heightMetres),
            MinFramingZoom,
            maxZoom);
    }

    private void FrameActiveVesselAtLaunch()
    {
        // The first story lesson frames the launch with extra padding and a lower zoom cap.
        bool firstLesson = (_world.Progression.IsStory || _trainingSession != null)
            && _world.Progression.AcceptedMissionId == "make_it_yours";
        FitActiveVesselFrame(
            LaunchFitViewportFraction,
            firstLesson ? 6.0 : 0.0,
            firstLesson ? FirstLessonLaunchMaxZoom : 5000.0);
    }

    private void FrameActiveVesselAfterMapSwitch(Vec2D targetScenePosition)
    {
        // Fits first while keeping the map-switch transition data. The origin is then set to the
        // target and the camera's local position zeroed, so the view centre is exactly
        // targetScenePosition.
        FitActiveVesselFrame(0.8, 3.0, MaxFocusFitZoom, preserveMapSwitchTransition: true);
        // Recentre the scene on the switch target's position.
        _worldOrigin = targetScenePosition;
        _camera.Position = Vector2.Zero;
    }

    private void FitActiveVesselFrame(
        double viewportFraction,
        double paddingMetres,
        double maxZoom,
        bool preserveMapSwitchTransition = false)
    {
        // Leaves the camera in plain follow mode: no transition, no free-cam, no free-look offset,
        // and no orientation freeze.
        CancelCameraTransition(preserveMapSwitchTransition);
        DropFreeCamera();
        _freeLookOffset = Vector2.Zero;
        _cameraOrientFrozen = false;
        // The rotation must be set before the fit, because FitZoomForActiveVessel reads
        // _camera.Rotation for the screen-aligned box.
        _camera.Rotation = ActiveRadialCameraAngle();
        SetFramingZoom(FitZoomForActiveVessel(viewportFraction, paddingMetres, maxZoom));
    }

    private void SetFramingZoom(double zoom)
    {
        // Raises the interactive maximum to the framing zoom when that is above 5000, so the fit
        // is not clamped back down and later pilot zooms can reach it. A fit of 8000 sets the
        // maximum to 8000. A fit of 40 leaves it at 5000.
        _interactiveMaxZoom = Math.Max(5000.0, zoom);
        SetCameraZoom(zoom, _interactiveMaxZoom);
    }

    private void EndCameraGestures()
    {
        // Drop free-look and any drag or touch gesture; the camera rotation is left unchanged.
        DropFreeCamera();
        _freeLookOffset = Vector2.Zero;
        _camDrag.End();
        ResetTouchCameraGesture();
    }

    private Vector2 VesselScenePosition(Vessel vessel)
    {
        // The subtraction is done at high precision before narrowing to float, so the float holds
        // only the small offset from the origin and not large absolute coordinates.
        Vec2D offset = VesselScenePositionP(vessel) + FloatingRestHeaveD(vessel) - _worldOriginPrecise;
        return new Vector2((float)offset.X, (float)offset.Y);
    }

    private Vector2 VesselVisualPosition(Vessel vessel)
    {
        // No heave is added here. VesselVisualPositionP already adds it in its branch without a
        // lead.
        Vec2D offset = VesselVisualPositionP(vessel) - _worldOriginPrecise;
        return new Vector2((float)offset.X, (float)offset.Y);
    }

    private Vec2D VesselVisualPositionD(Vessel vessel)
    {
        return VesselVisualPositionP(vessel).Value;
    }

    /// <summary>Display-only position: background debris is drawn led along its velocity
    /// so it moves smoothly between simulation steps.</summary>
    private PreciseVec2 VesselVisualPositionP(Vessel vessel)
    {
        // The last argument is true for every vessel other than the active one. A lead of zero or
        // less means the vessel is drawn at its exact scene position plus heave.
        double lead = PoweredFlightIntegrator.BackgroundDebrisRenderLeadSeconds(
            vessel,
            vessel.Id != _world.ActiveVesselId);
        // With a lead, the position is pushed forward by velocity × lead in the primary's frame
        // before conversion. A velocity of (100, 0) m/s with a 0.02 s lead moves it 2 m along x.
        // This branch adds no heave.
        return lead <= 0.0
            ? VesselScenePositionP(vessel) + FloatingRestHeaveD(vessel)
            : ReferenceFrame.PrecisePosition(
                vessel.State.PrecisePosition + vessel.State.Velocity * lead,
                vessel.PrimaryBody,
                _sceneFrameBody,
                _world.EvalTime,
                _world.BodyMotion);
    }

    private Vec2D WeaponVisualPositionD(Vessel vessel)
    {
        // Missiles are drawn at their exact scene position, without the render lead.
        return vessel.Kind == VesselKind.Missile ? VesselScenePositionD(vessel) : VesselVisualPositionD(vessel);
    }

    private float WeaponVisualRotation(Vessel vessel)
    {
        // Missiles use their exact simulated angle. Every other kind gets the angle extrapolated
        // with the render lead.
        return vessel.Kind == VesselKind.Missile
            ? (float)vessel.State.Angle
            : VesselVisualRotation(vessel);
    }

    private float VesselVisualRotation(Vessel vessel)
    {
        double lead = PoweredFlightIntegrator.BackgroundDebrisRenderLeadSeconds(
            vessel,
            vessel.Id != _world.ActiveVesselId);
        // Pushes the angle forward by angular velocity × lead and wraps it with Angles.WrapPi. An
        // angle of 3.1 with 2 rad/s and a 0.05 s lead is 3.2, which wraps to about −3.083.
        return (float)Angles.WrapPi(vessel.State.Angle + vessel.State.AngularVelocity * lead);
    }

    private Vec2D VesselScenePositionD(Vessel vessel)
    {
        return VesselScenePositionP(vessel).Value;
    }

    private PreciseVec2 VesselScenePositionP(Vessel vessel)
    {
        // Exact scene position with no lead or heave, converted from the vessel's primary-relative
        // precise position into the scene frame body at EvalTime.
        return ReferenceFrame.PrecisePosition(
            vessel.State.PrecisePosition,
            vessel.PrimaryBody,
            _sceneFrameBody,
            _world.EvalTime,
            _world.BodyMotion);
    }

    private Vector2 BodyScenePosition(CelestialBody body)
    {
        // Converts the body's centre, the zero point of its own frame, into the scene frame, then
        // makes it relative to _worldOrigin.
        Vec2D position = ReferenceFrame.Position(
            Vec2D.Zero,
            body,
            _sceneFrameBody,
            _world.EvalTime,
            _world.BodyMotion) - _worldOrigin;
        return new Vector2((float)position.X, (float)position.Y);
    }

    /// <summary>The screen position of an absolute scene point.</summary>
    private Vector2 SceneToScreen(Vec2D scene)
    {
        // Makes the point relative to the origin, then applies the world root's global canvas
        // transform, which includes the world scale and the camera.
        Vec2D offset = scene - _worldOrigin;
        return _worldRoot.GetGlobalTransformWithCanvas() * new Vector2((float)offset.X, (float)offset.Y);
    }

    /// <summary>Velocity of the vessel in the current scene frame.</summary>
    private Vec2D VesselSceneVelocity(Vessel vessel)
    {
        // Converts the primary-relative velocity into the scene frame body at EvalTime, using the
        // world's body motion.
        return ReferenceFrame.Velocity(
            vessel.State.Velocity,
            vessel.PrimaryBody,
            _sceneFrameBody,
            _world.EvalTime,
            _world.BodyMotion);
    }

    private bool CanDragPanCamera()
    {
        return CanDragPanCamera(_effectiveZoom);
    }

    private bool CanDragPanCamera(double effectiveZoom)
    {
        // Uses the same 0.05 m threshold as ClampedToActiveVesselFrame, so outside free-cam and
        // EVA, panning is turned off exactly when the clamp would force the offset to zero.
        return _freeCam || _evaWorkspace != null || MaxFreeLookOffsetMetres(effectiveZoom) > 0.05;
    }

    private void ClampFreeLookOffsetToActiveVesselFrame()
    {
        _freeLookOffset = ClampedToActiveVesselFrame(_freeLookOffset);
    }

    private Vector2 ClampedToActiveVesselFrame(Vector2 offset)
    {
        // A development flag or an EVA workspace leaves the offset unbounded.
        if (_devFreeLookUnclamped || _evaWorkspace != null)
        {
            return offset;
        }
        double maxOffset = MaxFreeLookOffsetMetres();
        if (maxOffset <= 0.05)
        {
            return Vector2.Zero;
        }

        // A NaN or infinite length resets the offset to zero rather than scaling it.
        float length = offset.Length();
        if (!double.IsFinite(length))
        {
            return Vector2.Zero;
        }
        if (length <= maxOffset)
        {
            return offset;
        }

        // Scales the offset back onto the circle, keeping its direction. With a maximum of 20 m,
        // (30, 40) has length 50 and becomes (12, 16).
        return offset * (float)(maxOffset / length);
    }

    private double MaxFreeLookOffsetMetres()
    {
        return MaxFreeLookOffsetMetres(_effectiveZoom);
    }

    private double MaxFreeLookOffsetMetres(double effectiveZoom)
    {
        double frameRadius = ActiveVesselFrameRadiusMetres();
        double viewportHalfExtent = CameraViewHalfExtentMetres(effectiveZoom);
        // The allowed offset is the part of the vessel frame radius not already covered by the
        // view, scaled by FreeLookRangeScale. A 23 m frame with an 800 px short side at 40 px/m
        // leaves 23 − 10 = 13 m before scaling. Zooming out far enough, or an empty viewport
        // (infinite half-extent), gives 0.
        double maxOffset = (frameRadius - viewportHalfExtent) * FreeLookRangeScale;
        return double.IsFinite(maxOffset) && maxOffset > 0.0 ? maxOffset : 0.0;
    }

    private double ActiveVesselFrameRadiusMetres()
    {
        double width = Math.Max(0.0, _activeVessel.Width);
        double height = Math.Max(0.0, _activeVessel.Height);
        // Takes the larger of half the width-by-height diagonal and the physics bounding radius,
        // then adds a 3 m margin. A 6 by 8 m vessel has a half-diagonal of 5 m.
        double beam = 0.5 * Math.Sqrt(width * width + height * height);
        double frameRadius = Math.Max(
            beam,
            VesselRuntimePhysics.BoundingRadius(_activeVessel)) + 3.0;
        return double.IsFinite(frameRadius) ? frameRadius : 0.0;
    }

    private double CameraViewHalfExtentMetres(double effectiveZoom)
    {
        Vector2 viewport = _host.GetViewport().GetVisibleRect().Size;
        double minViewportDimension = Math.Min(Math.Abs(viewport.X), Math.Abs(viewport.Y));
        // Returns infinity for an empty viewport or a non-positive zoom. MaxFreeLookOffsetMetres
        // then treats that as no free-look room.
        if (minViewportDimension <= 0.0 || effectiveZoom <= 0.0)
        {
            return double.PositiveInfinity;
        }

        return minViewportDimension * 0.5 / Math.Max(effectiveZoom, 1.0e-12);
    }

    private bool TryGetTopologyOriginShift(string vesselId, out Vec2D originShift, int firstEvent = 0)
    {
        // Sums the origin shifts recorded for this vessel in the simulation events, starting at
        // firstEvent.
        return VesselOriginShift.TrySum(_world.SimEvents, vesselId, firstEvent, out originShift);
    }

    private void StabilizeCameraForVesselOriginEvents()
    {
        // The cursor is read before any early return.
        int firstEvent = _topologyCameraCursor.ReadFrom(_world);
        // An active-vessel switch this frame is not a topology change; leave the camera alone.
        if (_activeVesselChangedThisFrame)
        {
            return;
        }
        if (FreeCameraHoldsView)
        {
            return;
        }
        if (!TryGetTopologyOriginShift(_activeVessel.Id, out Vec2D originShift, firstEvent))
        {
            return;
        }
        if (!_world.ContainsVessel(_activeVessel))
        {
            return;
        }

        // Moves the free-look offset against the shift and clamps it. Whatever the clamp removes
        // joins the running transition offset, so the offset plus the transition still add up to
        // the same view. With offset 0, shift (5, 0) and a 3 m limit, the offset becomes (−3, 0)
        // and (−2, 0) is added to the transition.
        Vec2D preciseOffset = new Vec2D((double)_freeLookOffset.X, (double)_freeLookOffset.Y) - originShift;
        Vector2 compensatedOffset = double.IsFinite(preciseOffset.X) && double.IsFinite(preciseOffset.Y)
            ? ClampedToActiveVesselFrame(
                new Vector2((float)preciseOffset.X, (float)preciseOffset.Y))
            : Vector2.Zero;
        Vec2D remaining = _cameraTransition.Offset
            + preciseOffset
            - new Vec2D((double)compensatedOffset.X, (double)compensatedOffset.Y);
        if (!double.IsFinite(remaining.X) || !double.IsFinite(remaining.Y))
        {
            return;
        }

        _freeLookOffset = compensatedOffset;
        // The shift's length is passed along with the remaining offset to BeginCameraTransition.
        BeginCameraTransition(remaining, originShift.Length, null, Vec2D.Zero);
    }

    private void CancelCameraTransition(bool preserveMapSwitchTransition = false)
    {
        // Clears the transition, its source vessel, its offset and its source visuals. The
        // map-switch state is reset only when the caller does not ask to keep it.
        _cameraTransition.Cancel();
        _cameraTransitionSourceVessel = null;
        _cameraTransitionSourceOffset = Vec2D.Zero;
        ClearCameraTransitionSourceVisuals();
        if (!preserveMapSwitchTransition)
        {
            ResetMapSwitchTransition();
        }
    }

    private void RegisterMapSwitchTransition(
        Vessel sourceVessel,
        CelestialBody sourceFrameBody,
        CelestialBody sourcePrimary,
        Vec2D sourceVesselPosition,
        Vec2D sourceFocus,
        Vec2D sourceOffset)
    {
        // The gate decides from real time whether this switch counts. When it does not, no source
        // snapshot is stored.
        if (!_mapSwitchTransitionGate.RegisterSwitch(RealTimeSeconds()))
        {
            return;
        }

        _mapSwitchTransitionSourceVessel = sourceVessel;
        _mapSwitchTransitionSourceFrameBody = sourceFrameBody;
        _mapSwitchTransitionSourcePrimary = sourcePrimary;
        _mapSwitchTransitionSourceVesselPosition = sourceVesselPosition;
        _mapSwitchTransitionSourceFocus = sourceFocus;
        _mapSwitchTransitionSourceOffset = sourceOffset;
        _mapSwitchTransitionSourceKind = sourceVessel.Kind;
        // The zoom and rotation at the moment of the switch are saved along with the source
        // vessel, frame body, primary, positions and kind.
        _mapSwitchTransitionSourceZoom = _effectiveZoom;
        _mapSwitchTransitionSourceRotation = _camera.Rotation;
    }

    private void PrepareMapSwitchTargetVisuals(CelestialBody previousPrimary, Vessel targetVessel)
    {
        CelestialBody targetPrimary = targetVessel.PrimaryBody;
        CelestialBody sourceBody = _mapSwitchTransitionSourcePrimary;
        // Nothing is prepared without a registered switch and a recorded source primary.
        if (!_mapSwitchTransitionGate.HasSwitch || sourceBody == null)
        {
            return;
        }

        // Switching back to the source body restores the hidden source visual if one is kept,
        // rather than building a new one.
        if (ReferenceEquals(targetPrimary, sourceBody))
        {
            RestoreMapSwitchRetainedSourceVisuals();
            _planet.Controller.SkyShellEnabled = true;
            PrewarmMapSwitchTarget(targetVessel);
            return;
        }

        // Keeps the current planet and structures only once, and only when they still show the
        // source body. They are hidden and stop processing, and a new PlanetVisual is inserted
        // directly after them in child order, with a fresh spawner.
        if (_mapSwitchRetainedSourceBodyVisual == null && ReferenceEquals(previousPrimary, sourceBody))
        {
            _mapSwitchRetainedSourceBody = sourceBody;
            _mapSwitchRetainedSourceBodyVisual = _planet;
            _mapSwitchRetainedSourceStructures = _structures;
            _planet.Visible = false;
            _planet.SetProcess(false);
            int sourceBodyIndex = _planet.GetIndex();
            _planet = new PlanetVisual
            {
                Name = "PreparedPrimaryBody",
                Body = targetPrimary,
                StructureCatalogOverride = _world.Structures,
                BodyWorldPos = Vec2D.Zero,
                WorldOrigin = _worldOrigin,
                CameraZoom = _effectiveZoom,
                SimulationTime = _world.EvalTime,
                Camera = _camera,
                Visible = !PerfProbe.DisablePlanetVisual,
                BodyPictureVisible = !PerfProbe.DisableBodyPicture,
                InteriorFillVisible = !PerfProbe.DisablePlanetFill,
            };
            _worldRoot.AddChild(_planet);
            _worldRoot.MoveChild(_planet, sourceBodyIndex + 1);
            _structures = new Structures.StructureSpawner
            {
                WorldRoot = _worldRoot,
                WorldOrigin = _worldOrigin,
                Catalog = _world.Structures,
            };
        }

        // The repaint is invalidated only when the body actually changes.
        if (!ReferenceEquals(_planet.Controller.Body, targetPrimary))
        {
            _planet.Controller.Body = targetPrimary;
            _planet.Controller.InvalidateRepaint();
        }
        _planet.Controller.BodyWorldPos = Vec2D.Zero;
        _planet.Controller.SkyShellEnabled = true;
        PrewarmMapSwitchTarget(targetVessel);
    }

    private void PrewarmMapSwitchTarget(Vessel targetVessel)
    {
        CelestialBody targetPrimary = targetVessel.PrimaryBody;
        // The target counts as near the surface when its height above the body's largest surface
        // radius is at or below the warmup altitude.
        bool targetSurfaceMode = targetVessel.State.Position.Length
            - targetPrimary.MaxSurfaceRadiusUpperBound
            <= MapSwitchSurfaceWarmupAltitudeMetres;
        _planet.Controller.PrewarmForFlightView(targetSurfaceMode);
    }

    private void RestoreMapSwitchRetainedSourceVisuals()
    {
        CelestialBody sourceBody = _mapSwitchRetainedSourceBody;
        PlanetVisual sourceVisual = _mapSwitchRetainedSourceBodyVisual;
        Structures.StructureSpawner sourceStructures = _mapSwitchRetainedSourceStructures;
        // Restoring needs all three kept references. Otherwise the prepared visuals stay.
        if (sourceBody == null || sourceVisual == null || sourceStructures == null)
        {
            return;
        }

        PlanetVisual changedVisual = _planet;
        Structures.StructureSpawner changedStructures = _structures;
        _mapSwitchRetainedSourceBody = null;
        _mapSwitchRetainedSourceBodyVisual = null;
        _mapSwitchRetainedSourceStructures = null;
        _planet = sourceVisual;
        _structures = sourceStructures;
        // The kept visual stopped processing while hidden, so the current origin, zoom, time, body
        // motion, lights and camera are applied again before it resumes.
        _planet.Controller.Body = sourceBody;
        _planet.Controller.BodyWorldPos = Vec2D.Zero;
        _planet.Controller.WorldOrigin = _worldOrigin;
        _planet.Controller.CameraZoom = _effectiveZoom;
        _planet.Controller.SimulationTime = _world.EvalTime;
        _planet.Controller.BodyMotion = _world.BodyMotion;
        _planet.Controller.LightSources = _world.SolarSystem.LightSources;
        _planet.Controller.Camera = _camera;
        _planet.Controller.SkyShellEnabled = true;
        _planet.Visible = !PerfProbe.DisablePlanetVisual;
        _planet.SetProcess(true);
        _structures.BodyWorldPosition = Vec2D.Zero;
        _structures.WorldOrigin = _worldOrigin;
        // The prepared visual replaced by the restore is released, and its structures are
        // despawned.
        ReleasePlanetVisual(changedVisual);
        changedStructures.DespawnAll();
    }

    private void DiscardMapSwitchRetainedSourceVisuals()
    {
        PlanetVisual sourceVisual = _mapSwitchRetainedSourceBodyVisual;
        Structures.StructureSpawner sourceStructures = _mapSwitchRetainedSourceStructures;
        _mapSwitchRetainedSourceBody = null;
        _mapSwitchRetainedSourceBodyVisual = null;
        _mapSwitchRetainedSourceStructures = null;
        // The fields are cleared first. Only objects not currently in use as _planet or
        // _structures are released.
        if (sourceVisual != null && sourceVisual != _planet)
        {
            ReleasePlanetVisual(sourceVisual);
        }

        if (sourceStructures != null && sourceStructures != _structures)
        {
            sourceStructures.DespawnAll();
        }
    }

    private static void ReleasePlanetVisual(PlanetVisual visual)
    {
        // Returns for a freed or null object. Otherwise the visual is hidden and stops processing
        // at once, and is freed at the end of the frame.
        if (!GodotObject.IsInstanceValid(visual))
        {
            return;
        }
        visual.Visible = false;
        visual.SetProcess(false);
        visual.QueueFree();
    }

    private void ObserveMapSwitchVesselCommand()
    {
        // While the map is open with a registered switch, any vessel command disqualifies that
        // switch's transition.
        if (!_mapView.Visible || !_mapSwitchTransitionGate.HasSwitch || !_sim.Input.HasVesselCommand)
        {
            return;
        }
        DisqualifyMapSwitchTransition();
    }
}
