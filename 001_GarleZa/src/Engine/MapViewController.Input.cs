/*
 * Handles touch input on the map and draws galaxy-scale interstellar guides, star colours and
 * fading map name labels. Press, drag and release events share one dictionary of active fingers
 * plus a set of pan and pinch flags. One finger pans, or selects on a short tap, two or more
 * pinch-zoom, and a first finger that lands on a maneuver handle drags that handle instead. The
 * course guides rescan the stars ahead of the ship a little each frame and draw rings, labels and
 * a dashed transfer line. Navigation calls go to the flight session when it drives this world, and
 * to the world otherwise. Name labels are rented from a stack pool, faded each frame and returned
 * to the pool once they expire.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
namespace GarleZa.Engine;

/// Touch input, interstellar course guides, star colours and map name labels.
internal sealed partial class MapViewController
{
    /// <summary>
    /// Press events record the finger and choose a handle drag, a pan or a pinch. Release events
    /// remove the finger, hand the gesture on to any remaining fingers and, for a clean
    /// single-finger tap, select on the map.
    /// </summary>
    private void HandleTouch(InputEventScreenTouch touch)
    {
        // Runs on every touch event, including the ones ignored just below.
        _wheelZoom.Reset();

        // A release from a finger that was never recorded, such as one that first landed on the
        // HUD, must not end a pan or pinch it took no part in.
        if (!touch.Pressed && !_touchPoints.ContainsKey(touch.Index))
        {
            return;
        }

        if (touch.Pressed)
        {
            // The HUD test applies only to the first finger, so a second finger over a button
            // still joins a pinch.
            if (_touchPoints.Count == 0 && (IsPointOverHud?.Invoke(touch.Position) ?? false))
            {
                return; // don't pan underneath buttons
            }

            if (_touchPoints.Count == 0 && TryBeginManeuverNodeDrag(touch.Position, touch.Index))
            {
                // The finger is recorded even during a handle drag, because HandleTouchDrag
                // ignores any index that is not in _touchPoints.
                _touchPoints[touch.Index] = touch.Position;
                _host.GetViewport().SetInputAsHandled();
                return;
            }

            // A second finger converts an in-progress handle drag into pan/pinch map navigation.
            if (_maneuverNodeDrag != null)
            {
                EndManeuverNodeDrag(null, false);
            }

            _touchPoints[touch.Index] = touch.Position;
            // The count already includes the new finger, so the second press switches from panning
            // to pinching.
            if (_touchPoints.Count >= 2)
            {
                BeginTouchPinch();
            }
            else
            {
                // A lone finger starts a pan that may still turn into a tap. The start point feeds
                // the 12 px movement test, and the hold flag is cleared so a hold during this
                // press can block the tap.
                _touchPanning = true;
                _touchPanIndex = touch.Index;
                _touchStartScreen = touch.Position;
                _touchLastScreen = touch.Position;
                _touchMoved = false;
                _touchPinching = false;
                _touchPressMs = Time.GetTicksMsec();
                _touchHoldFired = false;
            }
            _host.GetViewport().SetInputAsHandled();
            return;
        }

        // Release.
        if (_maneuverNodeDrag?.PointerId == touch.Index)
        {
            _touchPoints.Remove(touch.Index);
            EndManeuverNodeDrag(touch.Position, true);
            _host.GetViewport().SetInputAsHandled();
            return;
        }

        // These are read before the finger is removed, because the branches below overwrite the
        // pan and pinch flags.
        bool wasPanFinger = _touchPanning && touch.Index == _touchPanIndex;
        bool wasPinching = _touchPinching;
        _touchPoints.Remove(touch.Index);

        // When one of three or more fingers lifts, the pinch is rebased on the remaining pair so
        // the zoom does not jump.
        if (_touchPoints.Count >= 2)
        {
            BeginTouchPinch(); // continue pinching with the remaining fingers
        }
        else
        {
            _touchPinching = false;
            if (_touchPoints.Count == 1)
            {
                // Continue pan with the remaining finger — but never select afterwards.
                foreach (KeyValuePair<int, Vector2> rem in _touchPoints)
                {
                    _touchPanning = true;
                    _touchPanIndex = rem.Key;
                    _touchStartScreen = rem.Value;
                    _touchLastScreen = rem.Value;
                    // Marking the handover pan as moved means lifting this remaining finger can
                    // never count as a tap.
                    _touchMoved = true;
                    break;
                }
            }
            else
            {
                _touchPanning = false;
                _touchPanIndex = -1;
            }
        }

        // A tap needs the releasing finger to be the pan finger, with no pinch, less than 12 px of
        // travel from its press point and no hold. For example, a press at (100,100) dragged to
        // (108,105) has moved about 9.4 px, so it still selects.
        if (wasPanFinger && !wasPinching && !_touchMoved && !_touchHoldFired)
        {
            HandleMapClickWithSelection(touch.Position, false);
        }

        _touchHoldFired = false;
        _host.GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Drops a shared marker in networked sessions. The drop point is stored as an offset from the
    /// nearest body, with positions taken relative to the active vessel's primary at EvalTime.
    /// </summary>
    private void DropMarkerAt(Vector2 screen)
    {
        GameSession session = FrontendHost.Current?.Session;
        if (session is not { IsNetworked: true } || World == null || World.Vessels.Count == 0)
        {
            return;
        }

        MapViewCamera cam = CurrentCamera();
        Vector2 view = _host.GetViewportRect().Size;
        // Assumes the camera's world frame is centred on the active vessel's primary, which is why
        // each body position below has vesselPos subtracted.
        Vec2D point = cam.ScreenToWorld(ToVec(screen), ToVec(view));
        double t = World.EvalTime;
        Vec2D vesselPos = World.ActiveVessel.PrimaryBody.PositionAtTime(t, World.BodyMotion);

        // Attribute to the body nearest the drop point, relative to the vessel's primary.
        CelestialBody body = null;
        double best = double.PositiveInfinity;
        Vec2D rel = Vec2D.Zero;
        foreach (CelestialBody candidate in World.SolarSystem.Bodies)
        {
            Vec2D r = point - (candidate.PositionAtTime(t, World.BodyMotion) - vesselPos);
            double len = r.Length;
            // Replaces the best only when strictly nearer, so on a tie the body that comes earlier
            // in the list is kept.
            if (!(len >= best))
            {
                body = candidate;
                best = len;
                rel = r;
            }
        }

        // This is reached only when the body list yields no candidate.
        if (body == null)
        {
            return;
        }

        // Sends the body id and the drop point's offset from that body, so the marker is kept
        // relative to the body.
        session.DropMarker(body.Id, rel);
        UiAudio.Instance?.PlayClick();
        RequestRedraw();
    }

    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        if (!_touchPoints.ContainsKey(drag.Index))
        {
            return;
        }

        // The stored position is updated first, because a pinch reads every finger's position from
        // the dictionary.
        _touchPoints[drag.Index] = drag.Position;
        if (_maneuverNodeDrag?.PointerId == drag.Index)
        {
            UpdateManeuverNodeDrag(drag.Position);
            _host.GetViewport().SetInputAsHandled();
            return;
        }
        if (_touchPinching && _touchPoints.Count >= 2)
        {
            UpdateTouchPinch();
            _host.GetViewport().SetInputAsHandled();
        }
        else if (_touchPanning && drag.Index == _touchPanIndex)
        {
            Vector2 step = drag.Position - _touchLastScreen;
            _touchLastScreen = drag.Position;
            // Distance is measured from the press point, not per step, and once a pan counts as
            // moved it stays moved until the next press.
            if ((drag.Position - _touchStartScreen).Length() > 12f)
            {
                _touchMoved = true;
            }

            PanByScreenDelta(step);
            _host.GetViewport().SetInputAsHandled();
        }
    }


    /// <summary>
    /// Snapshots the pinch start distance, the current scale and the midpoint. Later updates zoom
    /// relative to this snapshot rather than step by step, so rounding does not build up.
    /// </summary>
    private void BeginTouchPinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b))
        {
            return;
        }

        _touchPinching = true;
        _touchPanning = false;
        // Any gesture that has pinched can never end as a tap selection.
        _touchMoved = true;
        // The distance is clamped to at least 1 px so that the ratio in UpdateTouchPinch never
        // divides by zero when two fingers touch the same pixel.
        _pinchStartDistance = Math.Max(a.DistanceTo(b), 1f);
        _pinchStartMetresPerPixel = _metresPerPixel;
        _pinchLastFocal = (a + b) * 0.5f;
    }

    private void UpdateTouchPinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b))
        {
            return;
        }

        float dist = Math.Max(a.DistanceTo(b), 1f);
        Vector2 focal = (a + b) * 0.5f;
        // For example, fingers that spread from 200 px to 400 px give a ratio of 0.5, and
        // 0.5^1.485 ≈ 0.357. That factor goes to ZoomAt along with the scale at the start of the
        // pinch.
        double ratio = _pinchStartDistance / dist; // spread out => zoom in
        // Zoom is relative to the scale at the start of the pinch, with a fixed gain.
        double pinchGain = 1.4850000000000003;
        ZoomAt(focal, Math.Pow(ratio, pinchGain), _pinchStartMetresPerPixel);
        // Moving the midpoint pans the map as well, so two fingers can zoom and drag at the same
        // time.
        PanByScreenDelta(focal - _pinchLastFocal);
        _pinchLastFocal = focal;
    }

    /// <summary>
    /// Returns the first two positions in the dictionary's enumeration order, and false when fewer
    /// than two fingers are down.
    /// </summary>
    private bool TryTouchPair(out Vector2 a, out Vector2 b)
    {
        a = Vector2.Zero;
        b = Vector2.Zero;
        int found = 0;
        foreach (Vector2 p in _touchPoints.Values)
        {
            if (found == 0)
            {
                a = p;
            }
            else
            {
                b = p;
                return true;
            }
            found++;
        }

        return false;
    }

    /// <summary>
    /// While hidden, the control drops every gesture in progress and the remote system preview, and
    /// lets mouse input pass through to whatever lies beneath.
    /// </summary>
    public void UpdateMouseFilter()
    {
        if (!_host.Visible)
        {
            ResetPointerState();
            ReleaseRemoteSystemPreview();
        }
        _host.MouseFilter = _host.Visible ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Ends any handle drag without a release position and clears every pan, pinch and finger
    /// record. It is used when the map is hidden.
    /// </summary>
    private void ResetPointerState()
    {
        EndManeuverNodeDrag(null, false);
        _panning = false;
        _panMoved = false;
        _touchPanning = false;
        _touchPanIndex = -1;
        _touchPinching = false;
        _touchMoved = false;
        _touchPoints.Clear();
    }

    /// While a ship is in flight towards another star system, the galaxy scale shows the stars
    /// on its course and a dashed line for a direct transfer to the target star. Before
    /// departure, a direction label marks where the ship leaves its home system.
    private void DrawInterstellarGuides(StarSystemDef currentSystem, Vec2D rootRelMetres, MapViewCamera cam, Vector2 view, float alpha)
    {
        // A local helper that captures this frame's system, offset, camera and view, so callers
        // pass only light-year positions.
        Vec2D ScreenOf(Vec2D absoluteLightYears) => GalacticToScreen(absoluteLightYears, currentSystem, rootRelMetres, cam, view);

        Vessel vessel = World.ActiveVessel;
        InterstellarVesselState state = World.Galaxy.StateFor(vessel.Id);
        // Null when there is no stellar target or the catalogue does not know its system.
        StarSystemDef target = World.StellarTarget is { } interstellarTarget
            ? GalacticCatalog.Default.TryById(interstellarTarget.StarSystemId) : null;

        if (state is null)
        {
            // Before departure: label the direction to the destination at the boundary where
            // the ship leaves the home system, faded in as it moves away from the home star.
            if (target is not null
                && TryActiveStellarDeparture(out StellarDepartureSolution departure)
                && TryStellarDepartureRootLeg(departure, out StellarDepartureLeg rootLeg))
            {
                Vec2D boundaryScreen = cam.WorldToScreen(rootRelMetres + departure.RootBoundaryPosition, ToVec(view));
                Vec2D offset = boundaryScreen - ScreenOf(currentSystem.PositionLightYears);
                // The label fades in as the departure point's screen offset from the home star
                // grows from 24 to 48 map pixels. Below 24 px it is not drawn at all.
                float labelAlpha = alpha * (float)GalacticMapScale.SmoothBand(offset.Length, MapPx(24f), MapPx(48f));
                if (labelAlpha > 0.01f)
                {
                    DrawInterstellarDirectionLabel(ToGodot(boundaryScreen), ToGodot(offset.Normalized()),
                        "Direction " + InterstellarTargetDisplayName(target), labelAlpha);
                }
            }
            return;
        }

        // Stars on the course are drawn even without a target, using the ship's current galactic
        // position.
        DrawStarsOnCourse(target, state.PositionAt(World.SimTime), currentSystem, rootRelMetres,
            cam, view, alpha);
        // A ship at rest has no direction of travel, so no transfer line can be drawn.
        if (target is null || state.VelocityMetresPerSecond.LengthSquared == 0.0)
        {
            return;
        }

        Vec2D position = state.PositionAt(World.SimTime);
        double targetSoi = StellarSoiBoundary.RadiusLightYears(target);
        InterstellarCourse course = InterstellarCourseSolver.Solve(position, state.VelocityMetresPerSecond,
            target.PositionLightYears, targetSoi, true);
        // The line is drawn only when the solver answers with a plain coast toward the target.
        if (course.Maneuver != InterstellarManeuverKind.Coast)
        {
            return;
        }

        // Only a direct transfer is drawn, as a straight line ending where the course enters
        // the target's sphere of influence (or at the target itself).
        double distance = StellarSoiBoundary.TryRayEntryDistanceLightYears(
            position, course.TargetDirection, target.PositionLightYears, targetSoi, out double entryDistance)
            ? entryDistance : (target.PositionLightYears - position).Length;
        DrawDashedGalacticLine(ScreenOf(position), ScreenOf(position + course.TargetDirection * distance), alpha);
    }

    /// <summary>
    /// Draws a ring, a name and a flyby or passing tag for each star found ahead of the ship by the
    /// incremental course scan. Stars already passed and rings that lie fully off screen are
    /// skipped.
    /// </summary>
    private void DrawStarsOnCourse(StarSystemDef target, Vec2D position, StarSystemDef currentSystem,
        Vec2D rootRelMetres, MapViewCamera cam, Vector2 view, float alpha)
    {
        if (Presenting || !InterstellarFlightResolver.PassesThroughStars(World))
        {
            return;
        }

        InterstellarVesselState state = World.Galaxy.StateFor(World.ActiveVesselId);
        // Without a vessel state the heading is zero, and the scan treats that as no direction.
        Vec2D heading = state?.VelocityMetresPerSecond.Normalized() ?? Vec2D.Zero;
        AdvanceCourseScan(target, position, heading);

        IReadOnlyList<InterstellarFlightResolver.StarOnCourse> onCourse = _courseScan.Stars;
        if (onCourse.Count == 0)
        {
            return;
        }

        Vector2 cursor = ToGodot(GalacticToScreen(position, currentSystem, rootRelMetres, cam, view));
        float cursorMargin = MapPx(12f);
        if (float.IsFinite(cursor.X) && float.IsFinite(cursor.Y))
        {
            // Reserves a square around the ship's cursor in the same list that collects label
            // rectangles, so the cursor area counts as occupied for the labels drawn after it.
            _galaxyLabelRects.Add(new Rect2(cursor - new Vector2(cursorMargin, cursorMargin), new Vector2(cursorMargin * 2f, cursorMargin * 2f)));
        }

        int labelFont = MapFont(10);
        int tagFont = MapFont(9);

        for (int i = 0; i < onCourse.Count; i++)
        {
            InterstellarFlightResolver.StarOnCourse star = onCourse[i];
            // The star's centre projected on the heading lies behind the ship by more than its
            // radius, so the whole star is behind.
            if ((star.PositionLightYears - position).Dot(heading) < -star.RadiusLightYears)
            {
                continue; // already flown past its near edge
            }

            Vec2D starScreenPoint = GalacticToScreen(star.PositionLightYears,
                currentSystem, rootRelMetres, cam, view);
            Vector2 point = ToGodot(starScreenPoint);
            // The ring shows the star's radius on screen, never smaller than a small marker.
            float radius = Math.Max(
                (float)(GalacticToScreen(star.PositionLightYears
                        + new Vec2D(star.RadiusLightYears, 0), currentSystem, rootRelMetres, cam, view) - starScreenPoint).Length,
                MapPx(7f));
            if (!float.IsFinite(radius)
                || point.X < -radius || point.Y < -radius
                || point.X > view.X + radius
                || point.Y > view.Y + radius)
            {
                continue; // ring lies entirely off screen
            }

            // Rings fade out as they grow from 48 px to StarsOnCourseRingGonePx, so a star that
            // fills the view does not draw a huge circle.
            float ringFade = alpha * (1f - (float)GalacticMapScale.SmoothBand(
                radius, MapPx(48f), MapPx(StarsOnCourseRingGonePx)));
            if (ringFade > 0.01f)
            {
                Color ring = star.ClosePass
                    ? new Color((Color)FlybyRingColor, 0.8f * ringFade)
                    : new Color((Color)PassingRingColor, PassingRingAlpha * ringFade);
                _painter.DrawArc(point, radius, 0f, Mathf.Tau,
                    StarLabelMaximumBudget, ring,
                    MapPx(star.ClosePass ? 1.4f : 1.1f), true);
            }

            float co = alpha * StarNameCentreAlpha(point, view);
            // Labels are drawn only for star centres that are on screen and not too faded by their
            // distance from the view centre.
            if (co < 0.04f || !(point.X >= 0f && point.Y >= 0f && point.X <= view.X && point.Y <= view.Y))
            {
                continue;
            }

            Vector2 textPoint = point + new Vector2(MapPx(7f) + MapPx(5f), MapPx(1f));
            // PlaceLabel may move textPoint to avoid other labels. When it returns false, neither
            // the name nor the tag is drawn.
            if (!PlaceLabel(point, ref textPoint, star.Name, labelFont, true, view))
            {
                continue;
            }

            _ = PresentStarName(star.Name, star.PositionLightYears, Vec2D.Zero, point, textPoint,
                labelFont, new Color((Color)NavTargetColor, NebulaLabelOpacity * co));
            string tag = GarleZa.Loc.T(star.ClosePass ? FlybyTag : PassingTag);
            Vector2 tagAt = textPoint + new Vector2(0f, tagFont + MapPx(2f));
            float tagW = MapLabelFont.GetStringSize(tag, HorizontalAlignment.Left,
                -1f, tagFont).X;
            // The tag's rectangle is recorded too, so later labels steer clear of it as well.
            _galaxyLabelRects.Add(new Rect2(tagAt - new Vector2(0f, tagFont), new Vector2(tagW, tagFont + MapPx(2f))));
            _painter.DrawString(MapLabelFont, tagAt, tag,
                HorizontalAlignment.Left, -1f, tagFont, new Color((Color)NavTargetColor, 0.8f * co));
        }
    }

    /// <summary>
    /// Restarts the course scan when the target changes. When idle, it also restarts after the
    /// heading turns past StarsOnCourseTurnRadians or 500 ms have passed. Otherwise it advances the
    /// scan by one step per call, spreading the work across frames.
    /// </summary>
    private void AdvanceCourseScan(StarSystemDef target, Vec2D position, Vec2D heading)
    {
        // Falls back to the nav target vessel's id, so switching between vessel targets also
        // counts as a target change.
        string targetKey = target?.Id ?? World.NavTargetVesselId;
        ulong now = Time.GetTicksMsec();
        bool targetChanged = targetKey != _courseScanTargetKey;
        bool headingTurned = heading.Dot(_courseScanHeading) < Math.Cos(StarsOnCourseTurnRadians);
        // A target change restarts even a scan still in progress, while turns and the timer wait
        // until the current scan has finished.
        if (targetChanged || (!_courseScan.Scanning && (headingTurned || now - _courseScanAtMs >= 500)))
        {
            _courseScanAtMs = now; _courseScanHeading = heading; _courseScanTargetKey = targetKey;
            double window = StarsOnCourseAheadLightYears;
            if (target != null)
            {
                // With a destination, scan no further than the destination itself.
                window = Math.Min(window, (target.PositionLightYears - position).Length);
            }
            _courseScan.Begin(World, window, 12, targetChanged);
        }
        using (PerfProbe.Scope _ = PerfProbe.Measure("MapView.StarsOnCourse"))
        {
            _courseScan.Step(World, 1);
        }
    }

    /// <summary>
    /// Draws a dashed line between two screen points, clipped to the viewport. Lines that are
    /// shorter than 1 px or that contain non-finite coordinates are skipped.
    /// </summary>
    private void DrawDashedGalacticLine(Vec2D from, Vec2D to, float alpha)
    {
        double distance = (to - from).Length;
        if (!double.IsFinite(distance) || distance < 1.0)
        {
            return;
        }
        // Dashes clipped to the viewport, fading out towards the far end of the line.
        Vector2 view = _host.GetViewportRect().Size;
        var dashes = new ViewportDashSegment(from, to, ToVec(view),
            MapPx(4f), MapPx(9f), MapPx(6f), 0.0);
        float width = OrbitStrokePx(1.2f);
        Vec2D p0 = default, p1 = default;
        double along = default;
        while (dashes.MoveNext(out p0, out p1, out along))
        {
            // along / distance runs from 0 at the ship to 1 at the far end.
            float fade = (float)Math.Clamp(along / distance, 0.0, 1.0);
            // Opacity falls from 0.65 at the start of the line to 0.23 at its end. Halfway along
            // it is 0.44 × alpha.
            float lineAlpha = alpha * (0.65f - 0.42f * fade);
            _painter.DrawLine(ToGodot(p0), ToGodot(p1),
                new Color((Color)NavTargetColor, lineAlpha),
                width, false);
        }
    }

    /// Label naming the destination in the direction the ship leaves its home system.
    private void DrawInterstellarDirectionLabel(Vector2 endpoint, Vector2 radial, string text, float alpha)
    {
        if (Presenting)
        {
            return;
        }
        int font = MapFont(10);
        float width = MapLabelFont.GetStringSize(text,
            HorizontalAlignment.Left, -1f, font).X;
        // The text starts 13 px out along the radial direction.
        Vector2 at = endpoint + radial * MapPx(13f);
        // When pointing left, the text is shifted by its own width so that it ends at the anchor
        // rather than running back over it.
        if (radial.X < 0f) at.X -= width;
        // DrawString places text by its baseline, so text above the anchor is raised 3 px and text
        // below is lowered by one font height.
        at.Y += radial.Y < 0f ? -MapPx(3f) : font;
        _painter.DrawString(MapLabelFont, at, text,
            HorizontalAlignment.Left, -1f, font,
            new Color((Color)NavTargetColor, alpha));
    }

    /// <summary>
    /// Names the targeted object when the nav target lies in this system, and otherwise the system.
    /// The lookup tries the remote preview, then a dormant system, then a freshly built procedural
    /// system. The localised result is cached against the target object's reference, so a new
    /// target object forces a new lookup.
    /// </summary>
    private string InterstellarTargetDisplayName(StarSystemDef target)
    {
        InterstellarTarget navTarget = World.StellarTarget;
        if (navTarget is null || navTarget.StarSystemId != target.Id)
        {
            return target.Name;
        }
        if (ReferenceEquals(_interstellarTargetNameKey, navTarget) && _interstellarTargetName is not null)
        {
            return _interstellarTargetName;
        }

        string name;
        if (_remotePreviewStar?.Id == target.Id
            && _remotePreviewSystem?.TryById(navTarget.ObjectId) is { } remote)
        {
            name = remote.DisplayName;
        }
        else if (World.Galaxy.DormantSystems.TryGetValue(target.Id, out DormantStellarSystem dormant)
            && dormant.System.TryById(navTarget.ObjectId) is { } tracked)
        {
            name = tracked.DisplayName;
        }
        else
        {
            name = BuildProceduralSystem(target).TryById(navTarget.ObjectId)?.DisplayName ?? target.Name;
        }
        _interstellarTargetNameKey = navTarget;
        _interstellarTargetName = GarleZa.Loc.T(name);
        return _interstellarTargetName;
    }

    /// Liang-Barsky clipping against a rectangle, returning the parameter range of the
    /// visible part of the segment.
    private static bool ClipLineToRect(Vec2D from, Vec2D to, double minX, double minY,
        double maxX, double maxY, out double t0, out double t1)
    {
        // Each Clip call narrows [t0, t1] against one edge of the rectangle. The result fails on
        // non-finite deltas, on a segment that is fully outside, or on an empty range.
        Vec2D delta = to - from;
        t0 = 0.0;
        t1 = 1.0;
        return double.IsFinite(delta.X) && double.IsFinite(delta.Y)
            && Clip(-delta.X, from.X - minX, ref t0, ref t1)
            && Clip(delta.X, maxX - from.X, ref t0, ref t1)
            && Clip(-delta.Y, from.Y - minY, ref t0, ref t1)
            && Clip(delta.Y, maxY - from.Y, ref t0, ref t1)
            && t1 > t0;
    }

    /// Sky colour of a catalogued star system's star, from its display colour and temperature.
    private static Color CatalogStarColour(StarSystemDef system) =>
        ColorFromAARRGGBB(GarleZa.Core.Galaxy.StellarColour.SkyArgb(
            system.Star.DisplayColor, system.Star.TemperatureK), false);


    /// Sky colour of a star body, from its configured colour or else its temperature.
    private static Color StarPointColor(CelestialBody body, double temperatureK) => ColorFromAARRGGBB(
        GarleZa.Core.Galaxy.StellarColour.SkyArgb(body.Appearance.Star?.Color, temperatureK), false);

    /// Sky colour of a star known only by its temperature.
    private static Color CatalogStarColour(double temperatureK) =>
        ColorFromAARRGGBB(GarleZa.Core.Galaxy.StellarColour.SkyArgb(temperatureK), false);

    /// A 256-entry palette of star colours, spaced logarithmically in temperature upwards
    /// from the coolest star.
    private static Color[] BuildStarColourTable()
    {
        // Entry 0 is StarColourCoolestK, and entry 255 is StarColourCoolestK ×
        // e^StarColourLogSpan. Each step multiplies the temperature by the same factor.
        Color[] table = new Color[256];
        for (int i = 0; i < 256; i++)
        {
            double temperatureK = StarColourCoolestK
                * Math.Exp(StarColourLogSpan * i / 255.0);
            table[i] = CatalogStarColour(temperatureK);
        }

        return table;
    }

    /// Colour of a generated star by temperature, looked up in the precomputed palette.
    private static Color ProceduralStarColour(double temperatureK)
    {
        // Temperatures at or below the coolest, and NaN, use the first entry.
        if (!(temperatureK > StarColourCoolestK))
        {
            return StarColourTable[0];
        }

        // This inverts the table spacing. For example, a temperature of coolest × e^(span/2) gives
        // 127.5, which rounds to 128. Hotter stars than the last entry are clamped to 255.
        int bucket = (int)Math.Round(
            Math.Log(temperatureK / StarColourCoolestK) / StarColourLogSpan
            * 255.0);
        return StarColourTable[Math.Clamp(bucket, 0, 255)];
    }

    /// The current GameSession when it drives this map's world; otherwise null.
    private GameSession FlightSession
    {
        get
        {
            // A session that drives a different world is treated as absent, so map actions fall
            // back to this map's own World.
            GameSession session = FrontendHost.Current?.Session;
            return session != null && ReferenceEquals(session.World, World) ? session : null;
        }
    }

    /// The stellar target shown on the map: the session's when there is one, otherwise the world's.
    private InterstellarTarget PresentedStellarTarget =>
        FlightSession?.PresentedStellarTarget ?? World.StellarTarget;

    private string StellarNavigationRejection(string systemId, string objectId)
    {
        GameSession session = FlightSession;
        return session == null
            ? World.InterstellarTargetRejection(systemId, objectId)
            : session.InterstellarTargetRejection(systemId, objectId);
    }

    /// <summary>
    /// Sets the interstellar target through the session when there is one, passing the cruise speed
    /// with it. Without a session it sets the target on the world and then applies the cruise speed
    /// separately, with NaN by default. The target UI is shown only on success.
    /// </summary>
    private bool NavigateToStar(string systemId, string objectId, double cruiseSpeed = double.NaN)
    {
        GameSession session = FlightSession;
        if (session != null)
        {
            if (!session.TrySetInterstellarTarget(systemId, objectId, cruiseSpeed, out _))
            {
                return false;
            }
            NavigationUiRequests.ShowTarget(World);
            return true;
        }

        if (!World.TrySetInterstellarTarget(systemId, objectId, out _))
        {
            return false;
        }
        World.SetStellarCruiseSpeed(cruiseSpeed);
        NavigationUiRequests.ShowTarget(World);
        return true;
    }

    private void StopStellarNavigation()
    {
        GameSession session = FlightSession;
        if (session == null)
        {
            World.ClearInterstellarTarget();
        }
        else
        {
            session.ClearInterstellarTarget();
        }
    }


    /// <summary>
    /// Draws faint markers for the journey ghosts the session client reports. The marker list is
    /// reused each frame, and ghosts that have faded out or whose position cannot be resolved
    /// relative to the active vessel's primary are skipped.
    /// </summary>
    private void DrawJourneyGhosts(
        Func<Vec2D, Vector2> toScreen, double pxPerM, Vector2 view)
    {
        SessionClient client = FlightSession?.Client;
        if (client == null || World.Vessels.Count == 0)
        {
            return;
        }

        _journeyGhostMarkers.Clear();
        client.CollectJourneyGhosts(_journeyGhostMarkers);
        Vec2D position = default;
        foreach (JourneyGhost ghost in _journeyGhostMarkers)
        {
            float fade = OtherVesselMarkerAlpha(ghost.Vessel, ghost.Vessel.State.Position, pxPerM);
            if (fade <= 0f || !client.TryJourneyGhostPosition(
                ghost, World.ActiveVessel.PrimaryBody.Id, out position))
            {
                continue;
            }

            DrawVesselMarker(toScreen(position), ghost.Vessel, 0.6f, false, false, 0.35f * fade);
        }
    }


    /// Draws the replica vessels of other players on a shared journey within another star system.
    private void DrawRemoteSharedJourneyVessels(StarSystemDef star, WorldState shared, float alpha, Vector2 view)
    {
        SessionClient client = FlightSession?.Client;
        if (client == null)
        {
            return;
        }

        double t = shared.EvalTime;
        Vec2D sunPos = shared.SolarSystem.Sun.PositionAtTime(t, shared.BodyMotion);
        double pxPerM = 1.0 / _metresPerPixel;
        foreach (Vessel remote in shared.Vessels)
        {
            if (!client.IsJourneyMapReplicaVessel(remote))
            {
                continue;
            }
            float fade = OtherVesselMarkerAlpha(remote, remote.State.Position, pxPerM);
            if (fade <= 0f)
            {
                continue;
            }

            // The vessel's position relative to its system's sun, which is the offset
            // _galacticOffsetToScreen places around the star's galactic position.
            Vec2D srcRel = remote.PrimaryBody.PositionAtTime(t, shared.BodyMotion) - sunPos + remote.State.Position;
            Vector2 point = _galacticOffsetToScreen(star.PositionLightYears, srcRel);
            // Culls with a 20 px margin so that markers at the edge are not cut off abruptly.
            if (point.X < -20 || point.Y < -20 || point.X > view.X + 20 || point.Y > view.Y + 20)
            {
                continue;
            }

            DrawVesselMarker(point, remote, 0.6f, false, false, 0.35f * alpha * fade);
        }
    }

    // ---- map names ---------------------------------------------------------
    /// Take a name from the pool, or create one, and reset it.
    private MapName RentMapName()
    {
        // Only motion, ids, caption, anchors and spot are reset here. Text, font and colour are
        // set by the caller, as PresentStarName does.
        MapName name = _mapNamePool.Count > 0 ? _mapNamePool.Pop() : new MapName();
        name.Motion = default;
        name.ProceduralId = null;
        name.Caption = null;
        name.AnchorLightYears = Vec2D.Zero;
        name.AnchorMetres = Vec2D.Zero;
        name.Spot = -1;
        return name;
    }

    private void StepMapNameFades(double delta)
    {
        // Body names are stepped here but never expired or returned to the pool.
        foreach (MapName name in _bodyNames.Values)
        {
            name.Motion.Step(delta);
        }
        StepAndExpire(_starNames, _expiredStarNames, delta);
        StepAndExpire(_zoneNames, _expiredMapNames, delta);
    }

    /// Step a pooled layer, returning expired rows to the pool before their key is dropped.
    private void StepAndExpire<TKey>(Dictionary<TKey, MapName> names, List<TKey> expired, double delta)
    {
        if (names.Count == 0)
        {
            return;
        }

        // Expired keys are gathered first because a dictionary cannot be modified while it is
        // being enumerated.
        expired.Clear();
        foreach ((TKey key, MapName name) in names)
        {
            name.Motion.Step(delta);
            if (name.Motion.Expired)
            {
                expired.Add(key);
            }
        }

        for (int i = 0; i < expired.Count; i++)
        {
            // Each name is pushed back only when its key was actually removed, so no name can
            // enter the pool twice.
            if (names.Remove(expired[i], out MapName name))
            {
                _mapNamePool.Push(name);
            }
        }
    }

    private void ClearMapNames<TKey>(Dictionary<TKey, MapName> names)
    {
        foreach (MapName name in names.Values)
        {
            _mapNamePool.Push(name);
        }
        names.Clear();
    }

    /// <summary>
    /// Star and zone names go back to the pool, while body names are only cleared.
    /// </summary>
    private void ResetMapNames()
    {
        ClearRetainedNames();
        ClearMapNames(_starNames);
        ClearMapNames(_zoneNames);
        _bodyNames.Clear();
    }

    /// Fade out all body and zone names, starting from their current alpha.
    private void RetireBodyAndZoneNames()
    {
        foreach (MapName name in _bodyNames.Values)
        {
            name.Motion.Retire();
        }
        foreach (MapName name in _zoneNames.Values)
        {
            name.Motion.Retire();
        }
    }

    private void RetireStarNames()
    {
        foreach (MapName name in _starNames.Values)
        {
            name.Motion.Retire();
        }
    }

    /// Opacity of a name by its distance from the centre of the view.
    private static float StarNameCentreAlpha(Vector2 point, Vector2 view) => MapLabelGeometry.CentreAlpha(
        new Vec2D(point.X, point.Y), new Vec2D(view.X, view.Y), 0.15, 0.65);

    private static float BodyNameCentreAlpha(Vector2 point, Vector2 view) => MapLabelGeometry.CentreAlpha(
        new Vec2D(point.X, point.Y), new Vec2D(view.X, view.Y), 0.4, 0.9);

    private MapName PresentStarName(string text, Vec2D anchorLightYears, Vec2D anchorMetres,
        Vector2 marker, Vector2 at, int font, Color colour, ulong? proceduralId = null,
        MapNameLayer layer = MapNameLayer.Star)
    {
        // While presenting, no star names are created or updated, and callers get null.
        if (Presenting)
        {
            return null;
        }
        var key = new MapNameKey(text, layer);
        if (!_starNames.TryGetValue(key, out MapName name))
        {
            // New names are not created for fully transparent colours or beyond 256 live star
            // names. An existing name is still updated, so it can fade to the new alpha.
            if (colour.A <= 0.001f || _starNames.Count >= 256)
            {
                return null;
            }

            name = RentMapName();
            _starNames[key] = name;
        }
        name.Text = text;
        name.Font = font;
        name.Colour = colour;
        name.AnchorLightYears = anchorLightYears;
        name.AnchorMetres = anchorMetres;
        name.ProceduralId = proceduralId;
        name.Caption = null;
        // The motion receives the label's offset from its marker and the target opacity it should
        // fade towards.
        name.Motion.Present(ToVec(at - marker), colour.A);
        return name;
    }

    /// <summary>
    /// Returns 0 when no name with that text and layer is live.
    /// </summary>
    private float StarNameAlpha(string text, MapNameLayer layer) =>
        _starNames.TryGetValue(new MapNameKey(text, layer), out MapName name)
            ? name.Motion.Alpha : 0f;
}
