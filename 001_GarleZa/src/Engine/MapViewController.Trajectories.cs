using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;
using GVec2 = Godot.Vector2;
using GColor = Godot.Color;
using GFont = Godot.Font;
using CoreBody = GarleZa.Core.Bodies.CelestialBody;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private void DrawStellarScaleActiveTrajectory(double pxPerM, Func<Vec2D, GVec2> toScreen)
    {
        Vessel activeRef = World!.ActiveVessel;
        CoreBody primary = activeRef.PrimaryBody;
        KeplerianElements? elements = ActiveOrbitElements(activeRef);
        // With nothing to draw, leg hits from an earlier refresh are dropped as well.
        if (elements == null || !elements.IsDrawable || IsEffectivelyRadialDescent(elements, primary))
        {
            ClearOrbitLegHits();
            return;
        }

        double evalTime = World.EvalTime;
        RefreshOrbitLegHits(activeRef, elements, primary, evalTime);
        // Routes the leg draws to the orbit canvas; it is reset at the end so the override covers
        // only these three calls.
        _drawCanvasRid = _orbitCanvasRid;
        DrawFirstOrbitLegLine(toScreen);
        DrawPatchedConicsContinuation(primary, evalTime, pxPerM, toScreen);
        DrawStellarExitContinuation(primary, evalTime, toScreen);
        _drawCanvasRid = default;
    }

    private static bool IsEffectivelyRadialDescent(KeplerianElements el, CoreBody body)
    {
        // Only near-parabolic ellipses with periapsis below the surface and apoapsis inside the
        // band count as a radial drop, and no orbit line is drawn for one.
        if (!el.IsElliptic || el.Eccentricity <= 0.99)
            return false;
        if (el.PeriapsisRadius >= body.Radius)
            return false;

        // The band is the larger of the atmosphere top (0 without an atmosphere) and 2 % of the
        // radius, the margin FlightLogRecorder's lowest orbit gives an airless body.
        double departureBand = Math.Max(
            body.Atmosphere?.TopAltitude ?? 0d,
            body.Radius * 0.02);
        return el.ApoapsisRadius < body.Radius + departureBand;
    }

    /// <summary>
    /// Fills <paramref name="preview"/> with the vessel's short ballistic path: the past arc, the epoch
    /// point and the future arc up to the first surface crossing, plus the screen hit points of the
    /// future arc and its apex. Returns false when fewer than two screen points survive.
    /// </summary>
    private bool BuildDegenerateTrajectoryPreview(Vessel vessel, CoreBody body, KeplerianElements el,
        double evalTime, Func<Vec2D, GVec2> toScreen, DegenerateTrajectoryPreview preview)
    {
        VesselState state = vessel.State;
        preview.Points.Clear();
        preview.FutureHitPointCount = 0;
        preview.EpochEvalTime = evalTime;
        BallisticApexTracker apexTracker = default;

        // Past arc, oldest sample first, stopping short of the epoch sample.
        int pastCount = BallisticPreviewSamples(body, state.Position, state.Velocity, -1d, preview.Samples);
        // Index 0 is the epoch and is appended below, so the loop stops at 1.
        for (int i = pastCount - 1; i >= 1; i--)
        {
            BallisticPreviewSample past = preview.Samples[i];
            // Past samples carry positive seconds; they are negated here to place them before the
            // epoch.
            apexTracker.Consider(past.Position, -past.SecondsFromEpoch);
            AppendDegenerateTrajectoryPoint(preview.Points, past.Position, body, toScreen, out _, out _);
        }

        BallisticPreviewSample epochSample = preview.Samples[0];
        apexTracker.Consider(epochSample.Position, 0d);
        bool epochOnScreen = AppendDegenerateTrajectoryPoint(preview.Points, epochSample.Position, body, toScreen,
            out GVec2 lastScreen, out double lastClearance);
        // The epoch becomes the first hit point only when it projects and lies above the surface.
        if (epochOnScreen && lastClearance >= 0d)
            AddDegenerateHitPoint(preview, epochSample, lastScreen);
        BallisticPreviewSample lastSample = epochSample;
        // When the epoch is off screen or already below ground, no future hit points are recorded.
        bool reachedSurface = !epochOnScreen || lastClearance < 0d;

        // This reuses the same sample buffer and overwrites the past arc, which the loop above has
        // already consumed.
        int futureCount = BallisticPreviewSamples(body, state.Position, state.Velocity, 1d, preview.Samples);
        for (int i = 1; i < futureCount; i++)
        {
            BallisticPreviewSample future = preview.Samples[i];
            apexTracker.Consider(future.Position, future.SecondsFromEpoch);
            bool onScreen = AppendDegenerateTrajectoryPoint(preview.Points, future.Position, body, toScreen,
                out GVec2 screen, out double clearance);
            if (!reachedSurface && onScreen)
            {
                if (clearance >= 0d)
                {
                    AddDegenerateHitPoint(preview, future, screen);
                }
                else
                {
                    // The last hit point sits on the surface crossing, interpolated between the two samples.
                    double drop = lastClearance - clearance;
                    // Fraction of the way from the last on-screen sample to the surface. Example:
                    // last clearance 30 m and current -10 m give a drop of 40 and t = 0.75. A drop
                    // near zero puts the crossing on the last sample instead of dividing by it.
                    double t = drop <= 1e-12 ? 0d : Math.Clamp(lastClearance / drop, 0d, 1d);
                    var crossing = new BallisticPreviewSample(
                        lastSample.Position + (future.Position - lastSample.Position) * t,
                        lastSample.SecondsFromEpoch + (future.SecondsFromEpoch - lastSample.SecondsFromEpoch) * t);
                    GVec2 crossingScreen = lastScreen + (screen - lastScreen) * (float)t;
                    AddDegenerateHitPoint(preview, crossing, crossingScreen);
                    reachedSurface = true;
                }
            }
            // Off-screen samples leave the last sample untouched, so an interpolated crossing
            // spans from the last projected sample.
            if (onScreen)
            {
                lastSample = future;
                lastScreen = screen;
                lastClearance = clearance;
            }
        }

        if (preview.Points.Count < 2)
        {
            // A failed build leaves no hit points behind.
            preview.FutureHitPointCount = 0;
            return false;
        }

        Vec2D apexWorld = default;
        double apexRadius = default;
        preview.HasApex = false;
        // The conic apex is preferred; the sampled tracker is the fallback when the conic apex
        // does not apply.
        if (BallisticApex.TryConicApex(el, out apexWorld, out apexRadius))
        {
            preview.HasApex = true;
        }
        else if (BallisticApex.TrySampledApex(ref apexTracker, state.Position, state.Velocity, World!.EffectiveMu(body), out apexWorld))
        {
            // Sample positions are relative to the body centre, so the length is the radius.
            apexRadius = apexWorld.Length;
            preview.HasApex = true;
        }
        if (preview.HasApex)
        {
            GVec2 apexScreen = toScreen(apexWorld);
            // An apex that projects to a non-finite screen point is dropped, though ApexScreen is
            // still written.
            preview.HasApex = IsFinite(apexScreen);
            preview.ApexScreen = apexScreen;
            preview.ApexAltitudeMetres = BallisticApex.AltitudeAboveMeanRadius(apexRadius, body.Radius);
        }
        return true;
    }

    /// <summary>Projects a preview sample and appends it unless it repeats the previous screen point. Returns false when the projection is not finite.</summary>
    private static bool AppendDegenerateTrajectoryPoint(List<GVec2> points, Vec2D world, CoreBody body,
        Func<Vec2D, GVec2> toScreen, out GVec2 screen, out double clearance)
    {
        clearance = SurfaceClearance(body, world);
        screen = toScreen(world);
        if (!IsFinite(screen))
            return false;
        // 0.01 is 0.1 px squared, so closer points are merged.
        if (points.Count == 0 || points[^1].DistanceSquaredTo(screen) > 0.01f)
            points.Add(screen);
        return true;
    }

    private static void AddDegenerateHitPoint(DegenerateTrajectoryPreview preview, BallisticPreviewSample sample, GVec2 screen)
    {
        preview.FutureHitPoints[preview.FutureHitPointCount++] =
            new TimedTrajectoryScreenHit.Point(ToVec(screen), sample.Position, sample.SecondsFromEpoch);
    }

    /// <summary>Cached ballistic preview for the vessel: rebuilt only when the vessel state, body, camera, viewport, terrain or gravity changed. Null when there is nothing to draw.</summary>
    private DegenerateTrajectoryPreview? DegenerateTrajectoryPreviewFor(Vessel vessel, CoreBody body, KeplerianElements el,
        double evalTime, MapViewCamera camera, GVec2 view, Func<Vec2D, GVec2> toScreen)
    {
        VesselState state = vessel.State;
        // Every input the samples depend on is compared exactly, so any change, including mu,
        // triggers a rebuild.
        if (_degeneratePreviewCacheValid
            && ReferenceEquals(_degeneratePreviewVessel, vessel)
            && ReferenceEquals(_degeneratePreviewBody, body)
            && _degeneratePreviewPosition.Equals(state.Position)
            && _degeneratePreviewVelocity.Equals(state.Velocity)
            && _degeneratePreviewFocus.Equals(camera.Focus)
            && _degeneratePreviewMetresPerPixel == camera.MetresPerPixel
            && _degeneratePreviewCameraAngle == camera.Angle
            && _degeneratePreviewView == view
            && _degeneratePreviewTerrainVersion == body.TerrainVersion
            && _degeneratePreviewMu == World!.EffectiveMu(body))
        {
            // Same inputs: the samples stay, only the epoch moves on.
            _degeneratePreviewCache.EpochEvalTime = evalTime;
            // A cached failure still has fewer than two points, so it keeps returning null like
            // the build that produced it.
            if (_degeneratePreviewCache.Points.Count < 2)
                return null;
            return _degeneratePreviewCache;
        }

        bool built = BuildDegenerateTrajectoryPreview(vessel, body, el, evalTime, toScreen, _degeneratePreviewCache);
        _degeneratePreviewVessel = vessel;
        _degeneratePreviewBody = body;
        _degeneratePreviewPosition = state.Position;
        _degeneratePreviewVelocity = state.Velocity;
        _degeneratePreviewFocus = camera.Focus;
        _degeneratePreviewMetresPerPixel = camera.MetresPerPixel;
        _degeneratePreviewCameraAngle = camera.Angle;
        _degeneratePreviewView = view;
        _degeneratePreviewTerrainVersion = body.TerrainVersion;
        _degeneratePreviewMu = World!.EffectiveMu(body);
        // The cache is marked valid even after a failed build, so unchanged inputs are not rebuilt
        // every frame.
        _degeneratePreviewCacheValid = true;
        if (!built)
            return null;
        return _degeneratePreviewCache;
    }

    /// <summary>
    /// Integrates point-mass gravity from the given state (backwards for a negative
    /// <paramref name="direction"/>) into <paramref name="samples"/>, slot 0 holding the start state.
    /// The step spreads the estimated time to the surface over 64 steps; integration stops at the
    /// surface. Returns the number of samples written.
    /// </summary>
    private int BallisticPreviewSamples(CoreBody body, Vec2D position, Vec2D velocity, double direction,
        BallisticPreviewSample[] samples)
    {
        const int steps = 64;
        samples[0] = new BallisticPreviewSample(position, 0d);
        int count = 1;
        double radius = position.Length;
        // A position at the centre or a non-finite position returns only the start sample.
        if (radius <= 1e-9 || !double.IsFinite(radius))
            return count;

        Vec2D up = position / radius;
        // Below the surface the estimate starts from zero height.
        double clearance = Math.Max(0d, SurfaceClearance(body, position));
        double mu = World!.EffectiveMu(body);
        double gravity = mu / (radius * radius);
        // Multiplied by direction so the backward run treats a descending craft as rising and
        // estimates the time to the surface in the past.
        double radialSpeed = velocity.Dot(up) * direction;
        double span = EstimateSurfaceCrossingSeconds(clearance, radialSpeed, gravity);
        double step = direction * span / steps;
        double stepSeconds = Math.Abs(step);
        Vec2D pos = position;
        Vec2D vel = velocity;
        for (int i = 0; i < steps; i++)
        {
            // Velocity Verlet step.
            Vec2D acc = GravityAcceleration(mu, pos);
            Vec2D nextPos = pos + vel * step + acc * (0.5 * step * step);
            if (!IsFinite(nextPos))
                break;
            Vec2D nextAcc = GravityAcceleration(mu, nextPos);
            Vec2D nextVel = vel + (acc + nextAcc) * (0.5 * step);
            if (!IsFinite(nextVel))
                break;
            // stepSeconds is the absolute step, so SecondsFromEpoch is positive in both
            // directions; callers negate it for the past arc.
            samples[count++] = new BallisticPreviewSample(nextPos, stepSeconds * (i + 1));
            // The first three steps never stop at the surface, so a craft starting on or just
            // below the ground still gets a few samples. The crossing sample is written before the
            // break so the caller can interpolate onto the surface.
            if (i > 2 && SurfaceClearance(body, nextPos) <= 0d)
                break;
            pos = nextPos;
            vel = nextVel;
        }
        // At most steps + 1 = 65 samples are written, so samples needs that many slots.
        return count;
    }

    /// <summary>Time (s) for a body falling under constant gravity from <paramref name="clearance"/> with the given radial speed to reach the surface, padded and clamped to 6&ndash;600 s.</summary>
    private static double EstimateSurfaceCrossingSeconds(double clearance, double radialVelocity, double gravity)
    {
        // Without usable gravity a fixed 60 s span is used.
        if (!double.IsFinite(gravity) || gravity <= 1e-9)
            return 60d;
        double discriminant = radialVelocity * radialVelocity + 2d * gravity * Math.Max(0d, clearance);
        // This is the positive root of h + v·t − g·t²/2 = 0, with v positive upward. Example: h =
        // 1000 m, v = 0, g = 10 m/s² gives 14.1 s, padded to 17.3 s, which is about 0.27 s per
        // step over 64 steps.
        double seconds = (radialVelocity + Math.Sqrt(Math.Max(0d, discriminant))) / gravity;
        // Zero clearance with v ≤ 0 yields 0 s, which is replaced by 10 s before padding.
        if (!double.IsFinite(seconds) || seconds <= 0d)
            seconds = 10d;
        return Math.Clamp(seconds * 1.08 + 2d, 6d, 600d);
    }

    private static Vec2D GravityAcceleration(double mu, Vec2D position)
    {
        double r2 = position.LengthSquared;
        if (r2 <= 1e-12 || !double.IsFinite(r2))
            return Vec2D.Zero;
        double r = Math.Sqrt(r2);
        // This is -mu·r̂/r², written as position · (-mu/r³); returning zero at the centre avoids
        // dividing by zero.
        return position * (-mu / (r2 * r));
    }

    private static double SurfaceClearance(CoreBody body, Vec2D position)
    {
        double radius = position.Length;
        // Returns NaN at the centre or for a non-finite position; every comparison against NaN is
        // false.
        if (radius <= 1e-9 || !double.IsFinite(radius))
            return double.NaN;
        return body.SurfaceAltitudeAt(position);
    }

    /// <summary>
    /// Draws the selected (or else the Nav-target) vessel's orbit at a fade proportional to how small
    /// it renders, translated into the active primary's render frame via the shared body offset.
    /// When that vessel is the Nav target its apsis dots are drawn too and its overlay is returned.
    /// </summary>
    private TargetApsisOverlay? DrawOtherVesselOrbitLines(CoreBody activePrimary, double evalTime, double pxPerM,
        Vec2D activePrimaryWorld, Func<Vec2D, GVec2> toScreen)
    {
        // The selected vessel wins over the Nav target.
        string? superAttentionId = _selectedVesselId ?? World!.NavTargetVesselId;
        if (superAttentionId == null)
            return null;
        Vessel active = World!.ActiveVessel;
        WorldVesselCollection vessels = World.Vessels;
        for (int vi = 0; vi < vessels.Count; vi++)
        {
            Vessel v = vessels[vi];
            // The active vessel is skipped even when it is selected.
            if (ReferenceEquals(v, active) || v.Id != superAttentionId)
                continue;
            if (!VesselKindPolicy.IsNavigableTarget(v))
                continue;
            KeplerianElements? el = OrbitSolver.FromStateVector(v.State.Position, v.State.Velocity, World.EffectiveMu(v.PrimaryBody))
                ?? CurrentRailsElements(v);
            if (el == null || !el.IsDrawable)
                continue;
            float orbitFade = VesselOrbitZoomFade(el, pxPerM);
            if (orbitFade <= 0f)
                continue;

            // Translate the vessel's primary-frame ellipse into the active primary's render frame
            // by the shared body offset.
            Vec2D frameOffset = ReferenceEquals(v.PrimaryBody, activePrimary)
                ? Vec2D.Zero
                : v.PrimaryBody.PositionAtTime(evalTime, World!.BodyMotion) - activePrimaryWorld;
            const float other_orbit_width = OtherOrbitWidth;
            PatchedConicsImpact? futureImpact = PatchedConicsPredictor.PredictImpact(el, v.PrimaryBody, evalTime);
            double? otherImpactEndTheta = futureImpact.HasValue
                ? ImpactLineEnd.Theta(el, v.PrimaryBody, futureImpact.Value.ImpactTrueAnomaly)
                : null;
            GColor otherColour = (GColor)AppTheme.OrbitOther;
            // While the line fade is stepping, the cut is crossfaded instead of drawing the plain ramp.
            if (StepOrbitLineFade(_otherOrbitFade, v.Id, v.PrimaryBody, el, otherImpactEndTheta, el.IsElliptic) is { } detourFade)
            {
                DrawOrbitCutCrossfade(_otherOrbitFade, el,
                    el.TrueAnomalyAtEpoch, detourFade, frameOffset, toScreen, otherColour,
                    orbitFade, other_orbit_width);
                // Only the Nav target returns an overlay; a vessel that is merely selected
                // continues the scan.
                if (v.Id == World.NavTargetVesselId)
                {
                    DrawTargetApsisMarkers(el, v.PrimaryBody, frameOffset, pxPerM, orbitFade, toScreen, drawLabel: false);
                    return new(el, v.PrimaryBody, frameOffset, orbitFade);
                }
                continue;
            }
            // Otherwise draw up to the impact point, or the full ellipse / open-orbit end.
            double? lineEnd = otherImpactEndTheta;
            // For an ellipse the end equals the start anomaly, which ScreenSamplesForOrbit widens
            // to a full turn.
            double drawEndForLine = lineEnd ?? (el.IsElliptic
                ? el.TrueAnomalyAtEpoch
                : OrbitScreenHit.OpenOrbitEndTheta(el));
            List<GVec2> points = ScreenSamplesForOrbit(
                el,
                el.TrueAnomalyAtEpoch,
                drawEndForLine,
                frameOffset,
                toScreen,
                VesselOrbitSamples);
            PerfProbe.Count("MapView.otherOrbitPoints", points.Count);
            if (points.Count < 2)
                continue;
            // Per-point alpha ramp — see DrawFadingOrbitPolyline.
            DrawFadingOrbitPolyline(points, otherColour,
                _otherOrbitFade.Start * orbitFade, _otherOrbitFade.End * orbitFade,
                other_orbit_width);
            // Apsis dots are target-specific decoration: another vessel's apsis is not a
            // floor or waypoint target anchor.
            if (v.Id == World.NavTargetVesselId)
            {
                DrawTargetApsisMarkers(el, v.PrimaryBody, frameOffset, pxPerM, orbitFade, toScreen, drawLabel: false);
                // Returned on Nav-only, not on selection: selecting another vessel must not
                // touch the Nav overlay or clobber an existing one's label claims.
                return new(el, v.PrimaryBody, frameOffset, orbitFade);
            }
        }
        return null;
    }

    /// <summary>
    /// Draws real apoapsis/periapsis altitude (metres above the body's mean radius) for the Nav-target vessel.
    /// Pe is omitted when it sits inside the surface; Ap when it sits inside the surface or outside the
    /// body's finite SOI (there is nothing to anchor it to).
    /// <paramref name="orbitFade">The line's alpha level. A point pinning an apsis of an orbit that has itself
    /// faded to a ghost must not draw a full-strength glyph and label—the marker is part of that orbit.</paramref>
    /// </summary>
    private void DrawTargetApsisMarkers(KeplerianElements el, CoreBody primary, Vec2D frameOffset, double pxPerM,
        float orbitFade, Func<Vec2D, GVec2> toScreen, bool drawDot = true, bool drawLabel = true)
    {
        if (!el.IsElliptic) return;
        // A chip is part of its line: one opacity pipeline, one threshold.
        float markerFade = (float)Math.Clamp((el.SemiMajorAxis * pxPerM - ApsisFadeStartPx) / 26.0, 0.0, 1.0) * orbitFade;
        if (markerFade <= 0f) return;
        GColor good = AppTheme.Deck.Cyan;
        // Peri
        if (el.PeriapsisRadius > primary.Radius)
        {
            Vec2D periWorld = OrbitSolver.PeriapsisPoint(el) + frameOffset;
            GVec2 peri = toScreen(periWorld);
            string periText = FormatApsis(GarleZa.Loc.T("Pe"), el.PeriapsisRadius - primary.Radius);
            // Keys 0 and 1 keep the Pe and Ap labels in separate placement slots.
            OrbitLabelKey chipKey = new(OrbitLabelSite.VesselApsis, null, 0);
            // The primary's screen centre is passed as the point the label side is chosen against.
            DrawMarker(peri, periText, markerFade, in chipKey, good,
                drawDot, drawLabel, toScreen(frameOffset));
        }
        // Ap (only above the surface and inside this primary's SOI)
        if (el.ApoapsisRadius > primary.Radius && !(double.IsFinite(primary.SoiRadius) && el.ApoapsisRadius > primary.SoiRadius))
        {
            // A null apoapsis point draws no Ap marker.
            if (OrbitSolver.ApoapsisPoint(el) is { } apWorld)
            {
                GVec2 ap = toScreen(apWorld + frameOffset);
                string apText = FormatApsis(GarleZa.Loc.T("Ap"), el.ApoapsisRadius - primary.Radius);
                OrbitLabelKey chipKey = new(OrbitLabelSite.VesselApsis, null, 1);
                DrawMarker(ap, apText, markerFade, in chipKey, good,
                    drawDot, drawLabel, toScreen(frameOffset));
            }
        }
    }

    /// <summary>Opacity for a non-starroot vessel orbit of this size: transparent at or under
    /// <c>2 px</c>, full at <c>VesselOrbitFadeEndPx</c>. An open orbit has no closed
    /// semi-major axis, so it fades on its <c>PeriapsisRadius</c> instead. Passing <paramref name="openEndRadius"/> extends that same extent to
    /// the draw limit's radius (a reentry trajectory's impact point), keeping a descending arc at
    /// the level of the orbit it departed from instead of thinning out mid-descent.</summary>
    private static float VesselOrbitZoomFade(KeplerianElements el, double pxPerM,
        double? openEndRadius = null)
    {
        double size = el.IsElliptic ? el.SemiMajorAxis : el.PeriapsisRadius;
        // Only open orbits take the larger end radius; ellipses always use the semi-major axis.
        if (!el.IsElliptic && openEndRadius is { } endRadius && endRadius > size)
            size = endRadius;
        double sizePx = size * pxPerM;
        if (sizePx <= 2) return 0f;
        if (sizePx >= VesselOrbitFadeEndPx) return 1f;
        // The ramp is linear from 2 px. Example: 6 px gives (6 - 2) / 8 = 0.5.
        return (float)((sizePx - 2) / 8);
    }

    /// <summary>Lightweight orbit polyline with a linear alpha ramp from <paramref name="startAlpha"/> at the
    /// first point to <paramref name="endAlpha"/> at the last—the vessel-orbit trajectory fade.
    /// Submits the whole ramp in one <c>CanvasItemAddPolyline</c>, per-vertex colours.</summary>
    private void DrawFadingOrbitPolyline(IReadOnlyList<GVec2> points, GColor colour,
        float startAlpha, float endAlpha, float width)
    {
        int n = points.Count;
        if (n < 2) return;
        EnsureOrbitPolylineBuffers(n);
        int last = n - 1;
        for (int i = 0; i < n; i++)
        {
            _orbitPolylinePts[i] = points[i];
            // last is at least 1 because n is at least 2. Example: five points ramping from alpha
            // 1 to 0 give 0.5 at the middle point.
            float t = (float)i / last;
            _orbitPolylineCols[i] = new GColor(colour.R, colour.G, colour.B, startAlpha + (endAlpha - startAlpha) * t);
        }
        SubmitOrbitPolyline(n, width);
    }

    /// <summary>
    /// Submits the baked vertex points and colours as one anti-aliased polyline: a single
    /// <c>RenderingServer.CanvasItemAddPolyline</c> call straight into the active
    /// draw canvas, bypassing <c>CanvasItem.DrawMultiline</c>'s node wrapper.
    /// The points and colours already live in reused buffers, so this hands the spans over
    /// without per-frame conversion; the ramp colours already carry their per-point alpha.</summary>
    private void SubmitOrbitPolyline(int count, float width)
    {
        RenderingServer.CanvasItemAddPolyline(CanvasRid,
            _orbitPolylinePts.AsSpan(0, count), _orbitPolylineCols.AsSpan(0, count),
            OrbitStrokePx(width), antialiased: true);
    }

    private void EnsureOrbitPolylineBuffers(int count)
    {
        if (_orbitPolylinePts.Length >= count)
            return;
        // Grows to at least double so repeated small growths do not reallocate every frame. Both
        // arrays are replaced together and the old contents are dropped; callers refill them
        // before submitting.
        int cap = Math.Max(count, _orbitPolylinePts.Length * 2);
        _orbitPolylinePts = new GVec2[cap];
        _orbitPolylineCols = new GColor[cap];
    }

    private List<GVec2> ScreenSamplesForLeg(OrbitLegHit leg, Vec2D frameOffset, Func<Vec2D, GVec2> toScreen)
    {
        // Same as orbit hit probing: reverse (retrograde) legs sweep to the real draw end, not a fixed θ−Δθ.
        double sampledEndTheta = OrbitScreenHit.SweepEndTheta(leg.Elements, leg.FromTheta, leg.DrawEndTheta);
        return ScreenSamplesForOrbit(leg.Elements, leg.FromTheta, sampledEndTheta, frameOffset, toScreen, VesselOrbitSamples);
    }

    private List<GVec2> ScreenSamplesForOrbit(KeplerianElements elements, double fromTheta, double toTheta,
        Vec2D frameOffset, Func<Vec2D, GVec2> toScreen, int count = 256)
    {
        double targetTheta = toTheta;
        if (elements.IsElliptic)
        {
            double delta = elements.Prograde
                ? targetTheta - fromTheta
                : fromTheta - targetTheta;
            // C# remainder keeps the sign, so a backward sweep stays negative until a full turn is
            // added on the next line. Example: prograde from 5.0 to 1.0 rad gives -4 % τ = -4,
            // plus τ = 2.28 rad forward. Equal ends give a full turn.
            delta = delta % Math.Tau;
            if (delta <= 1e-9) delta += Math.Tau;
            targetTheta = elements.Prograde
                ? fromTheta + delta
                : fromTheta - delta;
        }
        // With the default 256 samples this starts from 42 segments, which Subdivide then refines.
        int initialSegmentCount = Math.Clamp(count / 6, OrbitLabelSpotExpiryDraws, 256);
        // This returns a shared scratch list that each call clears, so the caller must use the
        // points before sampling again.
        List<GVec2> points = _orbitSampleScratch;
        points.Clear();
        GVec2 view = ((CanvasItem)_host).GetViewportRect().Size;
        double aTheta = fromTheta;
        GVec2 a = At(elements, frameOffset, toScreen, aTheta);
        if (IsFinite(a)) points.Add(a);
        for (int i = 1; i <= initialSegmentCount; i++)
        {
            // 4096 points caps both this loop and the recursion.
            if (points.Count >= 4096) break;
            double bTheta = fromTheta + (targetTheta - fromTheta) * i / initialSegmentCount;
            GVec2 b = At(elements, frameOffset, toScreen, bTheta);
            // A non-finite endpoint cannot be bisected, so b is appended directly, skipping
            // near-duplicates.
            if (IsFinite(a) && IsFinite(b)) Subdivide(points, elements, frameOffset, toScreen, view, aTheta, a, bTheta, b, 0);
            else if (IsFinite(b) && (points.Count == 0 || points[^1].DistanceSquaredTo(b) > 0.01f)) points.Add(b);
            aTheta = bTheta;
            a = b;
        }
        return points;
    }

    private static GVec2 At(KeplerianElements elements, Vec2D frameOffset, Func<Vec2D, GVec2> toScreen,
        double theta)
    {
        // On an exact match the line passes through the stored epoch position rather than one
        // recomputed from the anomaly.
        Vec2D local = theta == elements.TrueAnomalyAtEpoch && elements.EpochState is { } epoch
            ? epoch.Position
            : OrbitSolver.PositionAtTrueAnomaly(elements, theta);
        Vec2D world = local + frameOffset;
        return toScreen(world);
    }

    private static void Subdivide(List<GVec2> points, KeplerianElements elements, Vec2D frameOffset,
        Func<Vec2D, GVec2> toScreen, GVec2 view, double aTheta, GVec2 a, double bTheta, GVec2 b,
        int depth)
    {
        // Off-screen segments and segments past the depth limit stay as straight chords.
        if (points.Count < 4096 && depth < OrbitMaxSubdivDepth)
        {
            double mTheta = (aTheta + bTheta) * 0.5;
            GVec2 m = At(elements, frameOffset, toScreen, mTheta);
            // This tests the bounding box of a, the midpoint and b against the viewport grown by
            // 64 px on each side.
            if (IsFinite(m) && SegmentNearViewport(a, m, b, view))
            {
                GVec2 mid = (a + b) * 0.5f;
                float sag = m.DistanceTo(mid);
                // Split while the chord sags more than ~1/3 px and spans more than 1.5 px.
                bool longEnough = a.DistanceSquaredTo(b) > 2.25f;
                if (sag > 0.35f && longEnough)
                {
                    Subdivide(points, elements, frameOffset, toScreen, view, aTheta, a, mTheta, m, depth + 1);
                    Subdivide(points, elements, frameOffset, toScreen, view, mTheta, m, bTheta, b, depth + 1);
                    return;
                }
            }
        }
        // Only b is appended, because a is already the previous point. 0.01 is 0.1 px squared.
        if (points.Count == 0 || points[^1].DistanceSquaredTo(b) > 0.01f) points.Add(b);
    }

    private static bool SegmentNearViewport(GVec2 a, GVec2 b, GVec2 view)
        => SegmentNearViewport(a, a, b, view);

    private static bool SegmentNearViewport(GVec2 a, GVec2 mid, GVec2 b, GVec2 view)
    {
        float minX = Math.Min(a.X, Math.Min(mid.X, b.X));
        float maxX = Math.Max(a.X, Math.Max(mid.X, b.X));
        float minY = Math.Min(a.Y, Math.Min(mid.Y, b.Y));
        float maxY = Math.Max(a.Y, Math.Max(mid.Y, b.Y));
        const float pad = 64.0f;
        return maxX >= -pad && minX <= view.X + pad && maxY >= -pad && minY <= view.Y + pad;
    }

    private static bool IsFinite(Vec2D v)
        => double.IsFinite(v.X) && double.IsFinite(v.Y);

    /// <summary>
    /// Float components widen to double for the check.
    /// </summary>
    private static bool IsFinite(GVec2 p)
        => double.IsFinite(p.X) && double.IsFinite(p.Y);

    /// <summary>Opacity of a discrete apsis chip (Pe/Ap) for an orbit of the given on-screen size:
    /// transparent up to <c>ApsisFadeStartPx</c>, full 26 px later &mdash; the same ramp
    /// <see cref="DrawTargetApsisMarkers"/> applies. One threshold, one opacity pipeline.</summary>
    private static float ApsisZoomFade(double orbitSize, double pxPerM)
    {
        return (float)Math.Clamp((orbitSize * pxPerM - ApsisFadeStartPx) / 26.0, 0.0, 1.0);
    }

    private void DrawMarker(GVec2 centre, string detail, float alpha, in OrbitLabelKey labelKey,
        GColor? colour = null, bool drawDot = true, bool drawLabel = true,
        GVec2? outwardFrom = null)
    {
        if (alpha <= 0f) return;
        GColor c = colour ?? NavTargetColor;
        int mlfs = MapFont(9);
        float dsw = drawLabel ? MapLabelFont.GetStringSize(detail, HorizontalAlignment.Left, -1, mlfs).X : 0f;
        Rect2 chip = ApsisChipRect(centre, false, dsw, mlfs);
        // 8 is the base spot for a leftward label and 0 otherwise; it also anchors the marker
        // keepout when no label is placed.
        int baseSpot = ReadsLeftward(centre, outwardFrom) ? 8 : 0;
        float keepoutAlpha = 0f;
        int served = drawLabel
            ? PlaceOrbitLabelSpot(in labelKey, centre, chip, outwardFrom, true, out keepoutAlpha)
            : baseSpot;
        Rect2 markerKeepout = ApsisKeepoutRect(centre, false);
        // A dropped label (-1) keeps the marker keepout at its base spot.
        markerKeepout.Position += SpotOffset(centre, markerKeepout,
            served == -1 ? baseSpot : served);
        Vector2 spot = SpotOffset(centre, chip, served);
        chip.Position += spot;
        Vector2 dspos = centre + new Vector2(MapPx(8f), -MapPx(5f)) + spot;
        float markerKeepoutAlpha = NavMarkerKeepoutAlpha(markerKeepout);
        // The marker is skipped entirely when a keepout hides its area or its dot.
        if (markerKeepoutAlpha <= 0f || HudLabelKeepoutAlpha(ApsisDotRect(centre)) <= 0f)
            return;
        alpha *= markerKeepoutAlpha;
        if (drawDot)
            _painter.DrawCircle(centre, MapPx(2f), new GColor(c, alpha));
        // Presenting hides labels but keeps the dot.
        if (!drawLabel || Presenting || keepoutAlpha <= 0f) return;
        float effectiveAlpha = alpha * keepoutAlpha;
        DrawMapChip(chip, effectiveAlpha);
        _painter.DrawString(MapLabelFont, dspos, detail, HorizontalAlignment.Left, -1, mlfs,
            new GColor(c, NucleusLabelFullViews * alpha * keepoutAlpha));
        // Only a drawn label registers its marker keepout; dot-only markers leave none.
        _navMarkerKeepouts.Add(markerKeepout);
    }

    /// <summary>Always-drawn center of an apsis marker: the same 2px guaranteed-visible dot used by every other orbit marker (nav target, maneuver nodes, flag, waypoint).</summary>
    private Rect2 ApsisDotRect(GVec2 centre)
    {
        float r = MapPx(2f);
        // A square of side 2r centred on the marker.
        return new Rect2(centre.X - r, centre.Y - r, 2f * r, 2f * r);
    }

    /// <summary>True when <paramref name="rect"/> meets any already-drawn body label (excluding the craft's own caption tracked at <see cref="_craftMarkerLabelRect"/>). Intersect, not exact equality — a chip that only grazed a body caption still read as pre-empted.</summary>
    private bool TouchesBodyLabel(Rect2 rect)
    {
        for (int i = 0; i < _bodyLabelRects.Count; i++)
            if (_bodyLabelRects[i] != _craftMarkerLabelRect && _bodyLabelRects[i].Intersects(rect))
                return true;
        return false;
    }

    /// <summary>
    /// Chip rect of an apsis label: right of its dot, or left of it when <paramref name="leftward"/> is set.
    /// </summary>
    /// <param name="centre">Where the apsis token is drawn.</param>
    /// <param name="textWidth">The label's string width in screen units at the current zoom.</param>
    /// <param name="font">The font size the label is rendered at.</param>
    private Rect2 ApsisChipRect(GVec2 centre, bool leftward, float textWidth, int font)
    {
        // Uses the same 8 px right, 5 px up offset that DrawMarker uses for the text position.
        float dsx = leftward ? -MapPx(8f) - textWidth : MapPx(8f);
        return MapChipRect(centre + new GVec2(dsx, -MapPx(5f)), textWidth, font);
    }

    /// <summary>The vessel's current orbit from its state vector, falling back to its cached rails elements; null when the vessel is no longer in the world.</summary>
    private KeplerianElements? ActiveOrbitElements(Vessel active)
    {
        // A vessel removed from the world has no orbit to draw.
        if (!World!.ContainsVessel(active)) return null;
        VesselState s = active.State;
        return OrbitSolver.FromStateVector(s.Position, s.Velocity, World.EffectiveMu(active.PrimaryBody))
            ?? CurrentRailsElements(active);
    }


    /// <summary>
    /// Drops every orbit-leg hit and the rails-element cache, keeping the list capacity
    /// for the next refresh.
    /// </summary>
    private void ClearOrbitLegHits()
    {
        _orbitLegHits.Clear();
        _continuationApsisLabelLegIndices.Clear();
        // Dropping the rails and elements cache forces the next refresh to rebuild it.
        _legCacheRails = null;
        _legCacheElements = null;
    }

}
