using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using static GarleZa.Loc;
using CelestialBody = GarleZa.Core.Bodies.CelestialBody;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private void DrawStellarDepartureBurnMarker(CelestialBody primary, KeplerianElements? vesselOrbit,
        double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen)
    {
        StellarDepartureSolution? plan = StellarDepartureForUi();
        // Only the active vessel's plan toward the current stellar target is drawn, and only
        // around the primary of its first leg.
        if (plan == null || plan.IsOnCourse || plan.ActiveVesselId != World!.ActiveVessel.Id
            || World.StellarTarget?.StarSystemId != plan.TargetSystemId || plan.Legs.Count == 0
            || !ReferenceEquals(plan.Legs[0].Primary, primary))
            return;
        float orbitAlpha = VesselOrbitZoomFade(vesselOrbit, pxPerM);
        Vector2 burn = toScreen(plan.BurnPosition);
        // The Departure proxy dims wherever it would cover a visible Burn here marker.
        if (TryStellarDepartureProxy(primary, evalTime, pxPerM,
                out Vec2D proxyRel, out float proxyAlpha))
        {
            Vector2 p = toScreen(proxyRel);
            NavBracketMarker(NavMarkerSlot.Departure, p, NavTargetColor,
                T("Departure"), SignedCountdown(plan.BurnTime - evalTime), proxyAlpha * YieldToBurnHere(burn, orbitAlpha, p),
                plan.BurnTime, plan.BurnPosition, NavWarpKind.Burn);
        }
        // The Departure proxy above is drawn even when the vessel orbit has faded out. Only the
        // Burn here marker needs orbitAlpha.
        if (orbitAlpha <= 0f) return;
        NavBracketMarker(NavMarkerSlot.StellarBurn, burn, NavBurnColor,
            T("Burn here"), SignedCountdown(plan.BurnTime - evalTime), orbitAlpha,
            plan.BurnNow ? double.NaN : plan.BurnTime, plan.BurnPosition, NavWarpKind.Burn);
    }

    private bool TryStellarDepartureProxy(CelestialBody primary, double evalTime, double pxPerM,
        out Vec2D relative, out float alpha)
    {
        relative = default;
        alpha = 0f;
        StellarDepartureSolution? plan = StellarDepartureForUi();
        if (plan == null || plan.IsOnCourse || plan.BurnNow || plan.ActiveVesselId != World!.ActiveVessel.Id ||
            World.StellarTarget?.StarSystemId != plan.TargetSystemId || plan.Legs.Count == 0 ||
            !ReferenceEquals(plan.Legs[0].Primary, primary) ||
            plan.BurnTime - evalTime <= BodyBurnAutoReduceLeadSeconds)
            return false;
        CelestialBody sun = World.SolarSystem.Sun;
        CelestialBody hillPrimary = primary;
        while (hillPrimary.Parent != null && !ReferenceEquals(hillPrimary.Parent, sun)) hillPrimary = hillPrimary.Parent;
        // Stop here if the chain never reaches the sun, for example when the primary is the sun
        // itself or a parentless body.
        if (!ReferenceEquals(hillPrimary.Parent, sun)) return false;
        alpha = ZoomVisibilityForBody(hillPrimary, pxPerM);
        if (alpha <= 0f) return false;
        // Place the proxy where the sun-orbiting ancestor will be at the burn time, measured from
        // the primary's current position. This way the marker sits on the current map frame and
        // not on the ancestor's present location.
        relative = hillPrimary.StateAtTime(plan.BurnTime, null).Position - primary.PositionAtTime(evalTime, World.BodyMotion);
        return true;
    }

    private void DrawBodyInterceptMarkers(CelestialBody primary, KeplerianElements? vesselOrbit, double evalTime,
        double pxPerM, Func<Vec2D, Vector2> toScreen)
    {
        ManeuverPhase phase = ManeuverPlanForUi().NextMove;
        switch (phase)
        {
            // Only aiming at a body or correcting course draws intercept markers.
            case ManeuverPhase.TransferBurn
                or ManeuverPhase.CorrectApproach:
                BodyInterceptPrediction? prediction = World!.Transfer?.BodyIntercept;
                if (prediction == null || !double.IsFinite(prediction.MissDistance)) return;
                if (VesselNavAidsSuppressed()) return;
                // The line first, so the burn marker and its label paint over it.
                if (!ActiveOrbitReachesNavTarget(primary) &&
                    !(World.GravityAssistStage == GravityAssistStage.AwaitingEncounter &&
                        World.GravityAssistProposal?.AssistBodyId == World.Transfer?.TargetBodyId))
                {
                    if (prediction.ProxyBodyId != null) DrawPlannedTransferChain(prediction, primary, vesselOrbit, evalTime, pxPerM, toScreen);
                    else DrawTransferTrajectory(prediction, toScreen);
                }
                double countdown = prediction.BurnTime - evalTime;
                CelestialBody? proxy = prediction.ProxyBodyId != null ? World.SolarSystem.TryById(prediction.ProxyBodyId) : null;
                float alpha = InterceptBurnAlpha(prediction, vesselOrbit, evalTime, pxPerM);
                Vector2 burn = toScreen(prediction.BurnPosition);
                if (alpha > 0f)
                    NavBracketMarker(NavMarkerSlot.TransferBurn, burn, NavBurnColor,
                        T(prediction.IsCourseCorrection ? ManeuverGuide.CorrectionTitle : ManeuverGuide.BurnHereTitle),
                        SignedCountdown(countdown), alpha, prediction.BurnTime, prediction.BurnPosition, NavWarpKind.Burn);
                // Planet-class predictions start on the entry Hill sphere, which collapses extended interplanetary windows into an apparently fixed burn point. Keep a true early-transfer burn present at the chain head.
                if (prediction.ProxyBurnWorldPosition is { } burnWorld && countdown > BodyBurnAutoReduceLeadSeconds)
                {
                    float burnProxyAlpha = proxy != null ? ZoomVisibilityForBody(proxy, pxPerM) : 1f;
                    if (burnProxyAlpha > 0f)
                    {
                        Vec2D current = primary.PositionAtTime(evalTime, World.BodyMotion);
                        // The parent's shift is parent(now) minus parent(burn time), which moves
                        // the future burn point back by however far the parent travels before the
                        // burn. Added to burnWorld minus current, this keeps the marker beside the
                        // parent as it is drawn now.
                        Vec2D parentNow = proxy?.Parent != null ? proxy.Parent.PositionAtTime(evalTime, World.BodyMotion) - proxy.Parent.PositionAtTime(prediction.BurnTime, World.BodyMotion) : Vec2D.Zero;
                        Vector2 burnProxy = toScreen(burnWorld - current + parentNow);
                        NavBracketMarker(NavMarkerSlot.Departure, burnProxy, NavTargetColor, T("Departure"), SignedCountdown(countdown),
                            burnProxyAlpha * YieldToBurnHere(burn, alpha, burnProxy), prediction.BurnTime, prediction.BurnPosition, NavWarpKind.Burn);
                    }
                }
                break;
        }
    }

    /// <summary>The transfer's next future approach to its target, drawn as a 'Closest' pair of the
    /// vessel's and the target's positions at that encounter.</summary>
    private void DrawRendezvousPassMarkers(KeplerianElements? vesselOrbit, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        TransferSolution? transfer = World!.Transfer;
        IReadOnlyList<RendezvousPass>? passes = transfer?.RendezvousPasses;
        if (passes == null || passes.Count == 0) return;
        if (ClosestHiddenForVelocityMatch() || VesselNavAidsSuppressed()) return;
        float alpha = VesselOrbitZoomFade(vesselOrbit, pxPerM);
        if (alpha <= 0f) return;
        RendezvousPass? next = NextFuturePass(passes, evalTime);
        // Passes that stay more than 25 000 m apart get no Closest pair.
        if (next == null || next.MinDistance > 25000d) return;
        double countdown = next.EncounterTime - evalTime;
        Vector2 vessel = toScreen(next.VesselPosition);
        Vector2 target = toScreen(next.TargetPosition);
        if (ManeuverPlanForUi().NextMove == ManeuverPhase.TransferBurn &&
            transfer?.BodyIntercept is { } prediction &&
            double.IsFinite(prediction.MissDistance))
        {
            // While aiming at a body, the Closest pair fades out as it nears the burn marker,
            // which has priority.
            alpha *= ClosestPriorityFade(toScreen(prediction.BurnPosition), vessel);
            if (alpha <= 0.01f) return;
        }
        NavMarkerSnapshot encounter = default;
        encounter.Shape = NavMarkerShape.ClosestPair;
        encounter.Point = vessel;
        encounter.Secondary = target;
        encounter.Tint = NavBurnColor;
        encounter.TitleColor = NavBurnColor;
        encounter.Title = F("Closest {0}", FormatSeparation(next.MinDistance));
        encounter.Detail = SignedCountdown(countdown);
        encounter.Alpha = alpha;
        encounter.WarpKind = NavWarpKind.Pass;
        encounter.WarpTime = next.EncounterTime;
        encounter.WarpRel = next.VesselPosition;
        NavMarker(NavMarkerSlot.Closest, encounter);
    }

    /// <summary>The intercept burn marker follows the vessel orbit's zoom fade while the burn is far off,
    /// and the proxy (or target) body's zoom visibility once it is near.</summary>
    private float InterceptBurnAlpha(BodyInterceptPrediction prediction,
        KeplerianElements? vesselOrbit, double evalTime, double pxPerM)
    {
        if (prediction.BurnTime - evalTime > BodyBurnAutoReduceLeadSeconds) return VesselOrbitZoomFade(vesselOrbit, pxPerM);
        CelestialBody? proxy = prediction.ProxyBodyId != null ? World!.SolarSystem.TryById(prediction.ProxyBodyId) : null;
        proxy ??= World!.SolarSystem.TryById(World.Transfer?.TargetBodyId ?? "");
        if (proxy == null) return VesselOrbitZoomFade(vesselOrbit, pxPerM);
        return ZoomVisibilityForBody(proxy, pxPerM);
    }

    /// <summary>
    /// No <see cref="DrawRendezvousPassMarkers"/> closest pair while a velocity match is planned or is
    /// the next move.
    /// </summary>
    private bool ClosestHiddenForVelocityMatch() =>
        World!.Transfer?.VelocityMatch != null || ManeuverPlanForUi().NextMove == ManeuverPhase.MatchVelocity;

    private static RendezvousPass? NextFuturePass(
        IReadOnlyList<RendezvousPass> passes, double evalTime)
    {
        // This returns the first future pass in list order, so it is the next one only if passes
        // are sorted by encounter time.
        foreach (RendezvousPass pass in passes)
            if (pass.EncounterTime > evalTime) return pass;
        return null;
    }

    /// <summary>
    /// The result is 1 when the burn marker is invisible or far away, and falls to 1 minus
    /// burnAlpha when the two overlap. For example, burnAlpha 0.5 and a priority fade of 0.2 give 1
    /// - 0.5 * 0.8 = 0.6.
    /// </summary>
    private float YieldToBurnHere(Vector2 burn, float burnAlpha, Vector2 mark) =>
        1f - Mathf.Clamp(burnAlpha, 0f, 1f) * (1f - ClosestPriorityFade(burn, mark));

    /// <summary>
    /// This is 0 at or inside the clear distance and 1 at the yield distance, rising linearly
    /// between them. The Max(1, ...) keeps the divisor positive if clear is not smaller than yield.
    /// </summary>
    private float ClosestPriorityFade(Vector2 burn, Vector2 closest)
    {
        float yield = MapPx(64f), clear = MapPx(LagrangeInnerFadeFromPx);
        return Mathf.Clamp(((float)(burn - closest).Length() - clear) /
            Mathf.Max(1f, yield - clear), 0f, 1f);
    }

    /// <summary>The 'Match velocity' burn marker at the vessel's position at the planned encounter.</summary>
    private void DrawVelocityMatchMarker(KeplerianElements? vesselOrbit, double evalTime,
        double pxPerM, Func<Vec2D, Vector2> toScreen)
    {
        RendezvousPass? match = World!.Transfer?.VelocityMatch;
        if (match == null) return;
        if (VesselNavAidsSuppressed()) return;
        double countdown = match.EncounterTime - evalTime;
        float alpha = VesselOrbitZoomFade(vesselOrbit, pxPerM);
        if (alpha <= 0f) return;
        NavBracketMarker(NavMarkerSlot.MatchVelocity, toScreen(match.VesselPosition),
            NavBurnColor, T("Match velocity"), SignedCountdown(countdown),
            alpha, match.EncounterTime, match.VesselPosition, NavWarpKind.Burn);
    }

    private ManeuverPlan ManeuverPlanForUi() =>
        World!.ManeuverPlan ?? ManeuverSystem.Resolve(World);

    private bool ActiveIsAstronaut() =>
        World!.ActiveVessel.Kind == VesselKind.Astronaut;

    /// <summary>Vessel navigation aids are off for an astronaut, during manual navigation and its execution,
    /// and close to a targeted vessel around the same body unless coasting to periapsis or matching velocity.</summary>
    private bool VesselNavAidsSuppressed()
    {
        if (ActiveIsAstronaut() || ManualNavigationShows) return true;
        ManeuverPhase phase = ManeuverPlanForUi().NextMove;
#if GARLEZA_OTHER_VERSION // another version's planner phase: no planner here hands the player a manual maneuver; manual navigation is the session above
        if (phase == ManeuverPhase.ManualManeuverExecution) return true;
#endif
        // Coasting to periapsis and matching velocity keep their aids even near the target. This
        // check must come before the distance test.
        if (phase == ManeuverPhase.Coast || phase == ManeuverPhase.MatchVelocity) return false;
        string? aimed = World!.NavTargetVesselId;
        if (aimed == null) return false;
        Vessel? target = World.ById(aimed);
        if (target == null) return false;
        Vessel active = World.ActiveVessel;
        // Positions are only compared when both vessels share a primary, since each state is
        // measured from its own primary.
        if (!ReferenceEquals(target.PrimaryBody, active.PrimaryBody)) return false;
        double ddx = target.State.Position.X - active.State.Position.X;
        double ddy = target.State.Position.Y - active.State.Position.Y;
        // The 1e8 is a squared distance, so aids hide within 10 000 m of the targeted vessel, with
        // no square root needed.
        return ddx * ddx + ddy * ddy <= 1e8;
    }

    private void ComputeNavMarkerKeepouts(CelestialBody primary,
        KeplerianElements? vesselOrbit, double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen)
    {
        // Keepouts are rebuilt every frame, so earlier markers never keep fading labels.
        _navMarkerKeepouts.Clear();
        _manualMarks = default;
        _gravityAssistEntryGuideReady = false;
        PrepareManeuverNodeOverlay(primary, evalTime, pxPerM, toScreen);
        ComputeLagrangeNavigationKeepouts(evalTime, pxPerM, toScreen);
        // Without a vessel orbit, only the node overlay and Lagrange keepouts apply.
        if (vesselOrbit == null) return;
        ComputeSoiHandoffKeepouts(primary, evalTime, pxPerM, toScreen);
        if (ManualNavigationShows)
        {
            ComputeManualNavigationKeepouts(primary, vesselOrbit, evalTime, pxPerM, toScreen);
            return;
        }
        if (VesselNavAidsSuppressed())
        {
            // The gravity assist entry guide still reserves its area while the other vessel aids
            // are hidden.
            PrepareGravityAssistEntryGuideKeepout(primary, evalTime, pxPerM, toScreen);
            return;
        }
        ManeuverPlan plan = ManeuverPlanForUi();
        OrbitLegHit? firstLeg = _orbitLegHits.Count > 0 ? _orbitLegHits[0] : null;
        // On-screen orbit size fades in over 26 px past ApsisFadeStartPx, so a size of
        // ApsisFadeStartPx + 13 px gives 0.5. An open orbit has no positive semi-major axis here,
        // so its periapsis radius sizes it.
        float orbitZoom = (float)Math.Clamp((((vesselOrbit.IsElliptic ? vesselOrbit.SemiMajorAxis
            : vesselOrbit.PeriapsisRadius) * pxPerM) - ApsisFadeStartPx) / 26.0, 0.0, 1.0);
        ManeuverStep? active = plan.ActiveStep;
        bool departurePitch = active is { Kind: ManeuverStepKind.TransferToBody } &&
            active.BodyId == primary.Id;
        bool capturePitch = departurePitch && plan.NextMove == ManeuverPhase.StabilizeOrbit &&
            !ManeuverSystem.FallingTowardPeriapsis(World!.ActiveVessel);
        bool lodgingPitch = departurePitch &&
            (plan.NextMove == ManeuverPhase.EnterOrbit ||
             plan.NextMove == ManeuverPhase.Decelerate);
        bool coastPhase = plan.NextMove == ManeuverPhase.Coast;
        StellarDepartureSolution? departure = World.StellarDeparture;
        // This reserves the departure burn under the same orbit zoom fade that gates the Burn here
        // marker.
        if (departure != null && !departure.IsOnCourse && departure.ActiveVesselId == World.ActiveVessel.Id &&
            departure.Legs.Count > 0 && ReferenceEquals(departure.Legs[0].Primary, primary) &&
            VesselOrbitZoomFade(vesselOrbit, pxPerM) > 0f)
            _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(departure.BurnPosition)));
        if (TryStellarDepartureProxy(primary, evalTime, pxPerM, out Vec2D departureProxy, out _))
            _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(departureProxy)));
        if (coastPhase && vesselOrbit.IsElliptic && orbitZoom > 0f)
        {
            Vec2D? apoapsis = OrbitSolver.ApoapsisPoint(vesselOrbit);
            if (apoapsis != null && ApoapsisAhead(firstLeg, vesselOrbit))
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(apoapsis.Value)));
        }
        CaptureBurnMarker? captureBurn = World.CaptureBurnMarker;
        if (lodgingPitch && captureBurn is not null && captureBurn.MatchesContext(
                World.ActiveVessel.Id, primary.Id, World.NavTargetBodyId, World.NavTargetVesselId))
        {
            // This uses the same 26 px fade as orbitZoom, but sized by the capture marker's own
            // orbit size.
            float alpha = (float)Math.Clamp((captureBurn.VisibilityOrbitSize * pxPerM - ApsisFadeStartPx) / 26.0, 0.0, 1.0);
            if (alpha > 0f) _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(captureBurn.BurnPosition)));
        }
        if (capturePitch && vesselOrbit.IsElliptic && orbitZoom > 0f)
        {
            Vec2D? apoapsis = OrbitSolver.ApoapsisPoint(vesselOrbit);
            if (apoapsis != null && ApoapsisAhead(firstLeg, vesselOrbit))
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(apoapsis.Value)));
        }
        NavAdvice advice = NavAdvice.Of(World);
        bool periapsisBurn = advice.Marker == BurnAdviceMarker.Periapsis &&
            advice.Direction is BurnAdviceDirection.Prograde or BurnAdviceDirection.Retrograde;
        bool apoapsisBurn = advice.Marker == BurnAdviceMarker.Apoapsis &&
            advice.Direction is BurnAdviceDirection.Prograde or BurnAdviceDirection.Retrograde;
        if (!lodgingPitch && vesselOrbit.PeriapsisRadius > primary.Radius &&
            periapsisBurn && orbitZoom > 0f)
        {
            // Periapsis sits at true anomaly 0. Its spot is reserved only if the vessel reaches it
            // on the first drawn leg.
            double toPe = ForwardTimeOnLeg(vesselOrbit, vesselOrbit.TrueAnomalyAtEpoch, 0.0);
            if (ReachedOnFirstLeg(firstLeg, toPe))
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(OrbitSolver.PeriapsisPoint(vesselOrbit))));
        }
        if (vesselOrbit.IsElliptic && vesselOrbit.ApoapsisRadius > primary.Radius &&
            ApoapsisAhead(firstLeg, vesselOrbit) && !capturePitch && !coastPhase &&
            apoapsisBurn && orbitZoom > 0f)
        {
            Vec2D? apoapsis = OrbitSolver.ApoapsisPoint(vesselOrbit);
            if (apoapsis != null)
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(apoapsis.Value)));
        }
        TransferSolution? transfer = World!.Transfer;
        // Mirror DrawBodyInterceptMarkers' own draw gate.
        if (transfer?.BodyIntercept is { } keepSketch)
        {
            ManeuverPhase keepPhase = plan.NextMove;
            if ((keepPhase == ManeuverPhase.TransferBurn ||
                 keepPhase == ManeuverPhase.CorrectApproach) &&
                double.IsFinite(keepSketch.MissDistance))
            {
                double interceptCountdown = keepSketch.BurnTime - evalTime;
                CelestialBody? proxy = keepSketch.ProxyBodyId != null ? World.SolarSystem.TryById(keepSketch.ProxyBodyId) : null;
                if (InterceptBurnAlpha(keepSketch, vesselOrbit, evalTime, pxPerM) > 0f)
                    _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(keepSketch.BurnPosition)));
                if (keepSketch.ProxyBurnWorldPosition is { } escapeBurnWorld &&
                    interceptCountdown > BodyBurnAutoReduceLeadSeconds &&
                    (proxy == null || ZoomVisibilityForBody(proxy, pxPerM) > 0f))
                {
                    Vec2D current = primary.PositionAtTime(evalTime, World.BodyMotion);
                    // This must use the same parent shift as DrawBodyInterceptMarkers, or the
                    // reserved rect drifts off the drawn Departure marker.
                    Vec2D parentNow = proxy?.Parent != null
                        ? proxy.Parent.PositionAtTime(evalTime, World.BodyMotion) - proxy.Parent.PositionAtTime(keepSketch.BurnTime, World.BodyMotion)
                        : Vec2D.Zero;
                    _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(escapeBurnWorld - current + parentNow)));
                }
            }
        }
        // The 'Match velocity' marker when one is planned, otherwise the next rendezvous pass.
        if (transfer != null && VesselOrbitZoomFade(vesselOrbit, pxPerM) > 0f)
        {
            if (transfer.VelocityMatch is { } matchReservation)
            {
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(matchReservation.VesselPosition)));
            }
            else if (transfer.RendezvousPasses is { } reservationPasses &&
                NextFuturePass(reservationPasses, evalTime) is { } nextReservation)
            {
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(nextReservation.VesselPosition)));
            }
        }
        PrepareGravityAssistEntryGuideKeepout(primary, evalTime, pxPerM, toScreen);
    }

    /// <summary>
    /// The reserved area is the union of a 20 px square around the marker and the 140 x 24 px
    /// label, pinned and offset as the label would be. It has to follow the label placement or
    /// labels will fade in the wrong spots.
    /// </summary>
    private Rect2 NavMarkerKeepoutRect(Vector2 centre)
    {
        float keepout = MapPx(10f);
        float width = MapPx(140f), height = MapPx(24f);
        Rect2 label = new(0, 0, width, height);
        label.Position += CornerPin(centre, MapPx(6.5f), label);
        label.Position += WantedLabelOffset(centre, label, _navOutwardFrom);
        Rect2 marker = new(centre.X - keepout, centre.Y - keepout, 2f * keepout, 2f * keepout);
        return marker.Merge(label);
    }


    /// <summary>
    /// At scale 1 this is 98 px wide and 18 px tall, spanning from 16 px above the centre to 2 px
    /// below it. When leftward, it ends 4 px right of the centre.
    /// </summary>
    private Rect2 ApsisKeepoutRect(Vector2 centre, bool leftward = false)
    {
        float pad = MapPx(4f), reach = MapPx(86f), h = MapPx(14f);
        return new Rect2(leftward ? centre.X + pad - (pad + MapPx(8f) + reach) : centre.X - pad,
            centre.Y - h - pad * 0.5f, pad + MapPx(8f) + reach, h + pad);
    }
    private float NavRectKeepoutAlpha(Rect2 candidate)
    {
        float labelAlpha = HudLabelKeepoutAlpha(candidate);
        // The keepout pass is skipped when the label is already hidden or nothing is reserved.
        if (labelAlpha <= 0f || _navMarkerKeepouts.Count == 0) return labelAlpha;
        return labelAlpha * NavMarkerKeepoutAlpha(candidate);
    }
    /// <summary>
    /// The fade uses the gap between the candidate and the nearest keepout. Any overlap gives 0,
    /// and the value rises linearly to 1 at the NebulaTapMaximumRadiusPx scale.
    /// </summary>
    private float NavMarkerKeepoutAlpha(Rect2 candidate)
    {
        float fadeEnd = MapPx(NebulaTapMaximumRadiusPx);
        float distance = float.MaxValue;
        foreach (Rect2 keepout in _navMarkerKeepouts)
        {
            float dx = Math.Max(Math.Max(keepout.Position.X - candidate.End.X, 0f),
                candidate.Position.X - keepout.End.X);
            float dy = Math.Max(keepout.Position.Y - candidate.End.Y, 0f);
            dy = Math.Max(dy, candidate.Position.Y - keepout.End.Y);
            float separation = (float)Math.Sqrt((double)(dx * dx + dy * dy));
            if (separation < distance) distance = separation;
        }
        if (distance <= 0f) return 0f;
        return distance >= fadeEnd ? 1f : distance / fadeEnd;
    }


    private void DrawNebulaGlowLayer(Vec2D min, Vec2D max, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // The glow layer runs first each frame. It resets the on-screen and hit lists and stores
        // the projection that DrawDarkNebulae reuses.
        _nebulaeOnScreen.Clear();
        _nebulaHits.Clear();
        _nebulaProjection = toScreen;
        DrawNebulae(NebulaMapBand.GlowLayer, false, min, max, lightYearsPerPixel, toScreen, view);
    }


    private void DrawDarkNebulae(Vec2D min, Vec2D max, double lightYearsPerPixel, Vector2 view)
    {
        Func<Vec2D, Vector2>? toScreen = _nebulaProjection;
        // Without a glow pass this frame there is no projection, so dust and labels are skipped.
        if (toScreen == null) return;
        DrawNebulae(NebulaMapBand.DustLayer, true, min, max, lightYearsPerPixel, toScreen, view);
        DrawNebulaLabels(view);
        // Clearing the projection stops the next frame's dust pass from using a stale one if the
        // glow pass is skipped.
        _nebulaProjection = null;
    }


    private void DrawNebulae(NebulaDef[] layer, bool overStars, Vec2D min, Vec2D max, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Writing !(x > 0) also rejects NaN. Nebulae are drawn only below 48 ly per pixel and
        // while the interstellar layer is visible.
        if (!(lightYearsPerPixel > 0) || lightYearsPerPixel >= 48d
            || GalacticMapScale.InterstellarAlpha(lightYearsPerPixel) <= 0.001f) return;
        using PerfProbe.Scope profile = PerfProbe.Measure("MapView.Nebulae");
        float viewRadius = view.Length();
        float pixel = MapPx(1f); // The fade reads in screen pixels, so it alone carries the display scale.
        Vec2D centre = 0.5 * (min + max);
        for (int i = 0; i < layer.Length; i++)
        {
            NebulaDef def = layer[i];
            double projectedRadius = def.RadiusLightYears / lightYearsPerPixel;
            float alpha = NebulaMapBand.Alpha(projectedRadius, lightYearsPerPixel, viewRadius, pixel,
                    NebulaMapBand.Inside(def, centre) * NebulaMapBand.InsideFloor(def))
                * NebulaMapBand.CloseUpAlpha(def, lightYearsPerPixel, pixel);
            if (alpha <= 0.004f) continue; // An already-invisible halo is not worth billboard work.
            double radius = def.RadiusLightYears * CosmicRebuildZoomFactor;
            Vec2D at = def.PositionLightYears;
            // Culling is done in light-year space. A culled nebula is not added to
            // _nebulaeOnScreen, so it gets no label or hit entry.
            if (at.X + radius < min.X || at.X - radius > max.X || at.Y + radius < min.Y || at.Y - radius > max.Y) continue;
            // Only the dust pass, drawn over the stars, is scaled by DustOpacity.
            float strength = overStars ? alpha * NebulaMapBand.DustOpacity(projectedRadius, viewRadius) : alpha;
            Vector2 centred = toScreen(at);
            if (def.Look.Backdrop > 0d)
                DrawNebulaBackdrop(def, centred,
                    strength * NebulaMapBand.BackdropAlpha(projectedRadius, pixel, viewRadius), toScreen);
            DrawNebulaSprite(def, centred, projectedRadius, strength, overStars, toScreen, view);
            bool directional = def.Kind == NebulaKind.BowShock;
            // A bow shock records its projected apex and 0.35 of its projected standoff as its
            // radius, while other kinds use their centre and projected radius. For example, a 10
            // ly standoff at 0.5 ly/px gives 20 px * 0.35 = 7 px.
            _nebulaeOnScreen.Add(new NebulaOnScreen(def, centred, (float)projectedRadius, alpha,
                directional ? toScreen(def.ApexLightYears) : centred,
                directional ? (float)(def.StandoffLightYears / lightYearsPerPixel
                    * 0.35) : (float)projectedRadius));
        }
    }
}
