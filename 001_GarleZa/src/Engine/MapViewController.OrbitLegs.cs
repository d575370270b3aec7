/*
 * Builds the predicted patched-conic path of the active vessel as a list of OrbitLegHit legs and
 * draws it on the map. BuildOrbitLegHits walks forward from the current orbit through each SOI
 * exit or entry. It stops at an impact, an open end, the section budget, a refused handoff, or one
 * leg inside the nav-target boundary. The draw methods read the _orbitLegHits field: leg 0 is
 * drawn in the active primary's frame, and later legs are offset by their primary's current
 * position. DrawPatchedConicsContinuation records leg indices that
 * DrawPatchedConicsApsisLabelOverlay reuses, so the overlay must run after it in the same frame.
 * Per-vessel OrbitLineFade state eases the first leg's gradient and its impact cut across frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using Loc = GarleZa.Loc;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Each pass predicts the next exit and the next entry from the current epoch and follows
    /// whichever comes first. For example, an exit at epoch+500 s and an entry at epoch+300 s
    /// produce an entry leg. When the budget of trajectorySections is zero, no leg is added.
    /// </summary>
    private void BuildOrbitLegHits(List<OrbitLegHit> legs, KeplerianElements elements, CelestialBody primary, double evalTime, int trajectorySections, CelestialBody? targetBoundary, bool followIntoTarget)
    {
        var el = elements;
        var body = primary;
        var legFromTheta = elements.TrueAnomalyAtEpoch;
        var epoch = evalTime;
        var bodies = World.SolarSystem.Bodies;
        var guard = new PatchedConicsChain.TraversalGuard(bodies);

        for (var i = 0; i < trajectorySections; i++)
        {
            var exit = PatchedConicsPredictor.PredictExit(el, body, epoch, World.Gravity);
            // The exit is turned into a duration from the epoch, so the entry search only looks up
            // to the exit; with no exit, the entry search gets null.
            var nextEvent = exit is null ? (double?)null : exit.ExitEvalTime - epoch;
            var entry = PatchedConicsPredictor.PredictEntry(el, body, epoch, bodies, nextEvent, World.Gravity);
            // An entry wins only when it is strictly earlier, so equal times take the exit branch.
            bool toEntry = entry is not null && (exit is null || entry.EntryEvalTime < exit.ExitEvalTime);
            // An impact before the chosen event adds its own final leg and ends the chain; the
            // time bound passed is the event the leg would otherwise end at.
            if (TryEndAtImpact(legs, el, body, legFromTheta, epoch, toEntry ? entry!.EntryEvalTime : exit?.ExitEvalTime)) break;
            if (toEntry && entry is not null)
            {
                legs.Add(new OrbitLegHit
                {
                    Elements = el,
                    Primary = body,
                    FromTheta = legFromTheta,
                    ToTheta = entry.EntryTrueAnomalyOnTransfer,
                    EpochEvalTime = epoch,
                    EndsInEscape = false,
                });
                // If the guard refuses this step, the chain ends with the entry leg just added as
                // the last leg.
                if (!guard.TryAdvance(body, entry.EntryPrimary, epoch, entry.EntryEvalTime)) break;
                el = entry.EntryElements;
                body = entry.EntryPrimary;
                // The next leg starts where the handoff elements place the vessel at the new
                // epoch, not where the previous leg ended.
                legFromTheta = el.TrueAnomalyAtEpoch;
                epoch = entry.EntryEvalTime;
                // After entering the target's SOI, at most one more leg is added inside it, and
                // then the method returns without further chaining.
                if (targetBoundary is not null && body == targetBoundary)
                {
                    // The leg inside the target is skipped when the caller does not follow into
                    // the target, or when the leg count has already used up the section budget.
                    if (!followIntoTarget || legs.Count >= trajectorySections) break;
                    // With no exit from the target, ToTheta stays null, so the leg inside is drawn
                    // open-ended, and EndsInEscape follows whether an exit exists.
                    var postPending = PatchedConicsPredictor.PredictExit(el, body, epoch, World.Gravity);
                    if (TryEndAtImpact(legs, el, body, legFromTheta, epoch, postPending?.ExitEvalTime)) break;
                    legs.Add(new OrbitLegHit
                    {
                        Elements = el,
                        Primary = body,
                        FromTheta = legFromTheta,
                        ToTheta = postPending?.ExitTrueAnomaly,
                        EpochEvalTime = epoch,
                        EndsInEscape = postPending is not null,
                    });
                    return;
                }
                continue;
            }
            // An exit with no earlier entry hands off to the post-exit primary, which is usually
            // the parent, and the loop continues there.
            if (exit is not null)
            {
                legs.Add(new OrbitLegHit
                {
                    Elements = el,
                    Primary = body,
                    FromTheta = legFromTheta,
                    ToTheta = exit.ExitTrueAnomaly,
                    EpochEvalTime = epoch,
                    EndsInEscape = true,
                });
                if (!guard.TryAdvance(body, exit.PostPrimary, epoch, exit.ExitEvalTime)) break;
                el = exit.PostElements;
                body = exit.PostPrimary;
                legFromTheta = el.TrueAnomalyAtEpoch;
                epoch = exit.ExitEvalTime;
                continue;
            }

            // With neither an exit nor an entry ahead, the last leg is left open-ended and the
            // walk stops.
            AddOpenEndLeg(legs, el, body, legFromTheta, epoch);
            break;
        }
    }

    /// <summary>
    /// ToTheta gets a value only when the primary is the Sun and the orbit crosses the stellar SOI
    /// outbound. EndsInEscape also needs InterstellarPolicy to allow it, so a crossing can end the
    /// leg without counting as an escape.
    /// </summary>
    private void AddOpenEndLeg(List<OrbitLegHit> legs, KeplerianElements elements, CelestialBody primary,
        double fromTheta, double epoch)
    {
        var endsAtStellarSoi = TryStellarSoiLegEnd(elements, primary, out var stellarTheta);
        legs.Add(new OrbitLegHit
        {
            Elements = elements,
            Primary = primary,
            FromTheta = fromTheta,
            ToTheta = endsAtStellarSoi ? stellarTheta : null,
            EpochEvalTime = epoch,
            EndsInEscape = endsAtStellarSoi && InterstellarPolicy.Allows(World),
            EndsAtStellarSoi = endsAtStellarSoi,
        });
    }

    /// <summary>
    /// Extends the path past the stellar SOI from the last leg's crossing point. The drawing starts
    /// at the crossing point's screen position and follows the crossing velocity. It needs the
    /// galaxy to be shown and the last leg to carry a crossing anomaly.
    /// </summary>
    private void DrawStellarExitContinuation(
        CelestialBody activePrimary,
        double evalTime,
        Func<Vec2D, Vector2> toScreen)
    {
        if (_orbitLegHits.Count == 0) return;
        var last = _orbitLegHits[^1];
        if (!last.EndsAtStellarSoi || last.ToTheta is not { } theta || !last.Elements.IsDrawable || !GalaxyShown) return;

        var stellarPos = OrbitSolver.PositionAtTrueAnomaly(last.Elements, theta);
        var stellarVel = OrbitSolver.VelocityAtTrueAnomaly(last.Elements, theta);
        var sunWorld = last.Primary.PositionAtTime(evalTime, World.BodyMotion);
        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        // The crossing point is relative to the Sun, so it is shifted into the active primary's
        // frame by the Sun's offset from the active primary.
        var drawPos = (sunWorld - activeWorld) + stellarPos;
        DrawDeepSpacePath(toScreen(drawPos), stellarVel, AppTheme.OrbitLine, _host.GetViewportRect().Size);
    }

    private static bool InBinarySystem(CelestialBody body)
    {
        // The walk includes the body itself, so a barycenter or binary member returns true at
        // once; otherwise each ancestor up to the root is checked.
        for (CelestialBody? n = body; n is not null; n = n.Parent)
        {
            if (n.IsBarycenter || n.BinaryMemberOf is not null) return true;
        }
        return false;
    }

    /// <summary>
    /// A single-leg variant: it checks for an impact, then for an exit, and never predicts entries
    /// or chains into further legs.
    /// </summary>
    private void BuildBurningLeg(List<OrbitLegHit> legs, KeplerianElements elements,
        CelestialBody primary, double evalTime)
    {
        var fromTheta = elements.TrueAnomalyAtEpoch;
        var exit = PatchedConicsPredictor.PredictExit(elements, primary, evalTime, World.Gravity);
        if (TryEndAtImpact(legs, elements, primary, fromTheta, evalTime, exit?.ExitEvalTime)) return;
        if (exit is not null)
        {
            // Leaves the primary — show the outbound leg.
            legs.Add(new OrbitLegHit
            {
                Elements = elements,
                Primary = primary,
                FromTheta = fromTheta,
                ToTheta = exit.ExitTrueAnomaly,
                EpochEvalTime = evalTime,
                EndsInEscape = true,
            });
        }
        else
        {
            AddOpenEndLeg(legs, elements, primary, fromTheta, evalTime);
        }
    }

    /// <summary>
    /// Returns true only after appending an impact leg, so callers stop building. DrawToTheta comes
    /// from ImpactLineEnd and can differ from the impact anomaly used as ToTheta.
    /// </summary>
    private static bool TryEndAtImpact(
        List<OrbitLegHit> legs,
        KeplerianElements elements,
        CelestialBody primary,
        double fromTheta,
        double epoch,
        double? nextEvent)
    {
        var impact = PatchedConicsPredictor.PredictImpactBefore(elements, primary, epoch, nextEvent);
        if (impact is not { } hit) return false;

        legs.Add(new OrbitLegHit
        {
            Elements = elements,
            Primary = primary,
            FromTheta = fromTheta,
            ToTheta = hit.ImpactTrueAnomaly,
            DrawToTheta = ImpactLineEnd.Theta(elements, primary, hit.ImpactTrueAnomaly),
            EpochEvalTime = epoch,
            EndsInEscape = false,
            EndsInImpact = true,
        });
        return true;
    }

    private bool TryStellarSoiLegEnd(KeplerianElements elements, CelestialBody primary, out double theta)
    {
        // Both out values are set first because the && short-circuit skips TryOutboundCrossing
        // when the primary is not the Sun; theta then stays 0, the result is false, and the
        // crossing value is never used.
        theta = 0;
        double crossing = 0;
        return ReferenceEquals(primary, World.SolarSystem.Sun)
            && StellarSoiBoundary.TryOutboundCrossing(
                elements,
                StellarSoiBoundary.RadiusMetres(CurrentStarSystem()),
                out theta,
                out crossing);
    }

    private CelestialBody? NavTargetBoundary(CelestialBody primary)
    {
        // Returns null when no target id is set, or when the id is not found in the solar system;
        // otherwise PromoteTarget picks the body that is checked against the primary.
        var bodyId = TrajectoryBoundaryTargetBodyId();
        if (bodyId is null) return null;

        var target = World.SolarSystem.TryById(bodyId);
        return target is not null ? NavTargetSoiEntry.PromoteTarget(target, primary) : null;
    }

    /// <summary>
    /// Priority order: the gravity-assist final body when both the stage and the proposal exist,
    /// then the maneuver plan's planning target, then the nav target. A plan whose planning target
    /// is null still falls through to the nav target.
    /// </summary>
    private string? TrajectoryBoundaryTargetBodyId() =>
        World.GravityAssistStage is not null && World.GravityAssistProposal is { } assist
            ? assist.FinalBodyId
            : World.ManeuverPlan?.PlanningTargetBodyId ?? World.NavTargetBodyId;

    /// <summary>True when the active orbit can hand off into the nav target's SOI.</summary>
    private bool ActiveOrbitReachesNavTarget(CelestialBody primary)
    {
        // Reads the already-built _orbitLegHits, so the answer matches the last build; any leg
        // orbiting the target counts, including the extra leg added inside its SOI.
        if (NavTargetBoundary(primary) is not { } target) return false;
        foreach (var leg in _orbitLegHits)
        {
            if (leg.Primary == target) return true;
        }

        return false;
    }

    private void DrawPatchedConicsContinuation(
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        // The indices are cleared before the early return, so the label overlay never replays
        // indices from an earlier frame.
        _continuationApsisLabelLegIndices.Clear();
        if (_orbitLegHits.Count <= 1) return;

        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        // Leg 0 is skipped here because DrawFirstOrbitLegLine draws it.
        for (var i = 1; i < _orbitLegHits.Count; i++)
        {
            var leg = _orbitLegHits[i];
            if (!leg.Elements.IsDrawable) continue;
            var fade = AncestorLegSoiFade(leg.Primary, activePrimary, evalTime, pxPerM, toScreen);
            if (fade <= 0f) continue;
            // Each leg is placed at its primary's position at evalTime, not at the leg's own
            // epoch, so a future leg is drawn around where its primary is now.
            var legWorld = leg.Primary.PositionAtTime(evalTime, World.BodyMotion);
            var framePos = legWorld - activeWorld;
            var pts = ScreenSamplesForLeg(leg, framePos, toScreen);
            if (pts.Count < 2) continue;
            // An elliptic leg with no end is a whole closed orbit; it starts faint at 0.1 and ends
            // at the halo strength, instead of running from halo strength to the traced start
            // alpha.
            var terminalClip = leg.Elements.IsElliptic && !leg.ToTheta.HasValue;
            DrawFadingOrbitPolyline(
                pts,
                AppTheme.OrbitLine,
                (terminalClip ? 0.1f : LuminousPointHaloStrength) * fade,
                (terminalClip ? LuminousPointHaloStrength : TracedOrbitStartAlpha) * fade,
                ActiveOrbitWidth);
            // Only dots are drawn in this pass; the labels for the same legs are drawn by the
            // overlay pass from the recorded indices.
            DrawLegApsisHeights(leg, i, framePos, pxPerM, toScreen, fade, drawLabel: false);
            _continuationApsisLabelLegIndices.Add(i);
        }
    }

    /// <summary>Deferred labels so they sort above every orbit sliver.</summary>
    private void DrawPatchedConicsApsisLabelOverlay(
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        // Recomputes the fade and frame offset for each recorded leg, because only indices are
        // kept between the two passes.
        if (_continuationApsisLabelLegIndices.Count == 0) return;

        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        for (var k = 0; k < _continuationApsisLabelLegIndices.Count; k++)
        {
            var i = _continuationApsisLabelLegIndices[k];
            var leg = _orbitLegHits[i];
            var fade = AncestorLegSoiFade(leg.Primary, activePrimary, evalTime, pxPerM, toScreen);
            if (fade <= 0f) continue;
            var legWorld = leg.Primary.PositionAtTime(evalTime, World.BodyMotion);
            var framePos = legWorld - activeWorld;
            DrawLegApsisHeights(leg, i, framePos, pxPerM, toScreen, fade, drawDot: false);
        }
    }

    /// <summary>
    /// Draws every leg of the departure solution except those around the Sun; the Sun's leg is
    /// drawn separately by DrawStellarDepartureRootLeg.
    /// </summary>
    private void DrawStellarDepartureTrajectory(
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        float layerAlpha,
        Func<Vec2D, Vector2> toScreen)
    {
        if (layerAlpha <= 0.001f) return;
        if (!TryActiveStellarDeparture(out var solution)) return;

        var sun = World.SolarSystem.Sun;
        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        foreach (var leg in solution.Legs)
        {
            if (ReferenceEquals(leg.Primary, sun)) continue;
            DrawStellarDepartureLeg(
                leg,
                activePrimary,
                activeWorld,
                evalTime,
                pxPerM,
                layerAlpha,
                toScreen);
        }
    }

    private void DrawStellarDepartureRootLeg(
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        float layerAlpha,
        Func<Vec2D, Vector2> toScreen)
    {
        if (layerAlpha <= 0.001f) return;
        if (!TryActiveStellarDeparture(out var solution)) return;
        // The root leg is the last leg in the solution, and it is drawn only if it orbits the Sun
        // and is drawable.
        if (!TryStellarDepartureRootLeg(solution, out var rootLeg)) return;

        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        DrawStellarDepartureLeg(rootLeg, activePrimary, activeWorld, evalTime, pxPerM, layerAlpha, toScreen);
    }

    private void DrawStellarDepartureLeg(
        StellarDepartureLeg leg,
        CelestialBody activePrimary,
        Vec2D activePrimaryWorld,
        double evalTime,
        double pxPerM,
        float layerAlpha,
        Func<Vec2D, Vector2> toScreen)
    {
        if (!leg.Elements.IsDrawable) return;
        var soiFade = AncestorLegSoiFade(leg.Primary, activePrimary, evalTime, pxPerM, toScreen);
        var radialEnd = OrbitSolver.PositionAtTrueAnomaly(leg.Elements, leg.ToTrueAnomaly).Length;
        var zoomFade = VesselOrbitZoomFade(leg.Elements, pxPerM, radialEnd);
        // The final alpha is the product of the layer, SOI and zoom fades, so any one of them near
        // zero hides the leg.
        var alpha = layerAlpha * soiFade * zoomFade;
        if (alpha <= 0.001f) return;

        var legWorld = leg.Primary.PositionAtTime(evalTime, World.BodyMotion);
        // For a leg around the active primary, the offset is zero; otherwise it is the primary's
        // current offset from the active one.
        var framePos = ReferenceEquals(leg.Primary, activePrimary)
            ? Vec2D.Zero
            : legWorld - activePrimaryWorld;
        var pts = ScreenSamplesForOrbit(
            leg.Elements,
            leg.FromTrueAnomaly,
            leg.ToTrueAnomaly,
            framePos,
            toScreen,
            VesselOrbitSamples);
        if (pts.Count < 2) return;

        NavPathPolyline(NavMarkerSlot.StellarRoute, pts, alpha, NavTargetColor);
    }

    private bool TryActiveStellarDeparture(
        [NotNullWhen(true)] out StellarDepartureSolution? solution)
    {
        solution = StellarDepartureForUi();
        // The cached solution is rejected when it has no legs, belongs to a different vessel, or
        // targets a system other than the current stellar target.
        if (solution is null || solution.Legs.Count == 0 ||
            solution.ActiveVesselId != World.ActiveVessel.Id ||
            World.StellarTarget?.StarSystemId != solution.TargetSystemId)
        {
            solution = null;
            return false;
        }
        return true;
    }

    private bool TryStellarDepartureRootLeg(
        StellarDepartureSolution solution,
        [NotNullWhen(true)] out StellarDepartureLeg? rootLeg)
    {
        rootLeg = solution.Legs.Count > 0 ? solution.Legs[^1] : null;
        if (rootLeg is null || !ReferenceEquals(rootLeg.Primary, World.SolarSystem.Sun) ||
            !rootLeg.Elements.IsDrawable)
        {
            rootLeg = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns 1 for a leg on the active primary. Otherwise it climbs from the active primary to
    /// the child whose parent is the leg's primary and uses that child's on-screen SOI visibility.
    /// For example, with active primary M, whose parent is P and grandparent is the Sun, a Sun leg
    /// fades by P's SOI. If the leg's primary is not an ancestor, the result is 1.
    /// </summary>
    private float AncestorLegSoiFade(
        CelestialBody legPrimary,
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        if (ReferenceEquals(legPrimary, activePrimary)) return 1f;

        var viewport = _host.GetViewportRect().Size;
        var activeWorld = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        for (CelestialBody? walk = activePrimary; walk is not null; walk = walk.Parent)
        {
            if (!ReferenceEquals(walk.Parent, legPrimary)) continue;
            var centerScreen = toScreen(walk.PositionAtTime(evalTime, World.BodyMotion) - activeWorld);
            return OrbitVisibilityForSoi(walk, centerScreen, pxPerM, viewport);
        }

        return 1f;
    }

    private void DrawLegApsisHeights(
        OrbitLegHit leg,
        int legIndex,
        Vec2D legPrimaryRel,
        double pxPerM,
        Func<Vec2D, Vector2> toScreen,
        float soiFade = 1f,
        bool drawDot = true,
        bool drawLabel = true)
    {
        var el = leg.Elements;
        var body = leg.Primary;

        // The base alpha of 0.85 is scaled by the SOI fade and the zoom fade; a result of zero or
        // less draws nothing.
        var alpha = 0.85F * soiFade * VesselOrbitZoomFade(el, pxPerM);

        if (alpha <= 0f) return;

        // The duration is passed only when the leg has an end and the forward time to it is
        // finite; otherwise the markers get null.
        double? duration = null;
        if (leg.ToTheta is { } to)
        {
            var total = ForwardTimeOnLeg(el, leg.FromTheta, to);
            if (double.IsFinite(total)) duration = total;
        }

        var apsides = new ConicApsides
        {
            body = body, el = el, leg = leg, duration = duration, legPrimaryRel = legPrimaryRel,
            toScreen = toScreen, alpha = alpha, legIndex = legIndex, drawDot = drawDot, drawLabel = drawLabel,
        };
        // Periapsis is always at true anomaly 0; apoapsis at π is added only for an ellipse, since
        // an open conic has none.
        AddApsisMarker(0, el.PeriapsisRadius, "Pe", ref apsides);
        if (el.IsElliptic) AddApsisMarker(Math.PI, el.ApoapsisRadius, "Ap", ref apsides);
    }

    private void DrawEscapingMarkers(
        CelestialBody activePrimary,
        double evalTime,
        double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        if (_orbitLegHits.Count == 0) return;
        var first = _orbitLegHits[0];
        // The first leg gets an "Escaping" label when it ends in escape. If it ends otherwise and
        // a second leg exists, it gets an "Encounter" label naming the next primary plus an SOI
        // entry marker. A first leg with no end gets neither.
        if (first.ToTheta is { } && first.Elements.IsDrawable)
        {
            string? label = null;
            if (first.EndsInEscape)
                label = Loc.F("Escaping {0}", Loc.T(first.Primary.DisplayName));
            else if (_orbitLegHits.Count > 1)
            {
                label = Loc.F("Encounter {0}", Loc.T(_orbitLegHits[1].Primary.DisplayName));
                DrawSoiEntryMarker(NavMarkerSlot.CurrentSoiEntry, activePrimary, evalTime, pxPerM, toScreen,
                    _orbitLegHits[1]);
            }

            if (label is not null)
            {
                DrawSoiHandoffMarker(NavMarkerSlot.CurrentHandoff, activePrimary, evalTime, pxPerM, toScreen, first,
                    label);
            }
        }

        if (NavTargetBoundary(activePrimary) is not { } target) return;

        // The scan starts at 1 because leg 0's handoff is marked above; only the first handoff
        // into the target is marked, and the method then returns.
        for (var i = 1; i < _orbitLegHits.Count - 1; i++)
        {
            var next = _orbitLegHits[i + 1];
            if (next.Primary != target) continue;

            var prior = _orbitLegHits[i];
            if (prior.ToTheta is not { } || !prior.Elements.IsDrawable) continue;

            DrawSoiHandoffMarker(NavMarkerSlot.TargetHandoff, activePrimary, evalTime, pxPerM, toScreen, prior,
                Loc.F("Encounter {0}", Loc.T(target.DisplayName)));
            // When the leg before the target ends in escape, the target is reached by leaving an
            // SOI, so no entry marker is drawn.
            if (prior.EndsInEscape) return;

            DrawSoiEntryMarker(NavMarkerSlot.TargetSoiEntry, activePrimary, evalTime, pxPerM, toScreen, next);
            return;
        }
    }

    /// <summary>Advances the reveal/settle state shared by paint and frame.
    /// Returns the impact theta to reveal up to this frame while the cut is
    /// still animating, otherwise null.</summary>
    private double? StepOrbitLineFade(OrbitLineFade fade, string vesselId, CelestialBody primary,
        KeplerianElements elements, double? impactTheta, bool wholeIsClosed)
    {
        // A gap of more than 0.25 s between paints (times are in microseconds) snaps the fade
        // instead of animating it; a vessel change also snaps.
        var paintGap = (_navMarkerFrameUsec - fade.PaintedUsec) / 1e6 > 0.25;
        fade.PaintedUsec = _navMarkerFrameUsec;
        var snap = paintGap || vesselId != fade.VesselId;
        var sameLine = !snap && ReferenceEquals(primary, fade.Primary);
        fade.VesselId = vesselId;
        fade.Primary = primary;
        var bounded = impactTheta is not null;
        // The last cut theta is stored, so after the impact goes away the fading-out cut can still
        // be drawn at it.
        if (impactTheta is { } theta) fade.CutTheta = theta;
        // The full traced gradient applies only to a closed orbit with no impact; otherwise the
        // open gradient from 0.7 to OpenOrbitEndAlpha is the target.
        var revealed = !bounded && wholeIsClosed;
        var base0 = revealed ? TracedOrbitStartAlpha : 0.7F;
        var base1 = revealed ? 0.7F : OpenOrbitEndAlpha;

        var cut = bounded ? 1f : 0f;

        var oneSolidLine = elements.IsElliptic && (bounded || wholeIsClosed);
        // When the primary changed, the line is not a single ellipse, or the settle flag is set,
        // the cut jumps to its target and nothing animates.
        if (!sameLine || !oneSolidLine || _navMarkerSettle)
        {
            fade.Cut = cut;
            StepOrbitGradient(fade, base0, base1, snap || _navMarkerSettle);
            return null;
        }

        // The cut rises over 0.12 s and falls over 0.16 s. For example, a 0.016 s frame moves it
        // by about 0.133 per frame when rising, so it is full in about 8 frames.
        var seconds = cut > fade.Cut ? 0.12f : 0.16f;
        fade.Cut = Mathf.MoveToward(fade.Cut, cut, _navMarkerFrameDelta / seconds);
        var animating = fade.Cut is > 0f and < 1f;
        StepOrbitGradient(fade, base0, base1, snap || animating);
        // A theta is returned only while the cut is strictly between 0 and 1; at either end, the
        // caller draws the plain gradient.
        return animating ? fade.CutTheta : null;
    }

    /// <summary>Retargets the full-line gradient toward <paramref name="targetStart"/>
    /// / <paramref name="targetEnd"/>, easing the shown gradient across from wherever
    /// it currently is.</summary>
    private void StepOrbitGradient(OrbitLineFade fade, float targetStart, float targetEnd, bool snap)
    {
        // A snap sets both the shown and target values and marks the blend done, so the next frame
        // starts with no easing.
        if (snap)
        {
            fade.Start = fade.TargetStart = targetStart;
            fade.End = fade.TargetEnd = targetEnd;
            fade.Blend = 1f;
            return;
        }
        // A new target restarts the blend from the values shown now, so a retarget in mid-ease
        // continues from there without a jump.
        if (targetStart != fade.TargetStart || targetEnd != fade.TargetEnd)
        {
            fade.FromStart = fade.Start;
            fade.FromEnd = fade.End;
            fade.TargetStart = targetStart;
            fade.TargetEnd = targetEnd;
            fade.Blend = 0f;
        }

        // The blend runs to completion over 0.16 s of frame time, and Lerp then moves the shown
        // ends from the saved start values to the targets.
        fade.Blend = Mathf.Min(1f, fade.Blend + _navMarkerFrameDelta / 0.16f);
        fade.Start = Mathf.Lerp(fade.FromStart, fade.TargetStart, fade.Blend);
        fade.End = Mathf.Lerp(fade.FromEnd, fade.TargetEnd, fade.Blend);
    }

    /// <summary>Draws the orbit cut at <paramref name="impactTheta"/> as one polyline: the run
    /// from <paramref name="fromTheta"/> to the cut, then the return run, its alpha blended
    /// between the open gradient and the traced one by the fade's cut.</summary>
    private void DrawOrbitCutCrossfade(OrbitLineFade fade, KeplerianElements elements, double fromTheta,
        double impactTheta, Vec2D frameOffset, Func<Vec2D, Vector2> toScreen, Color colour, float alphaScale, float width)
    {
        _orbitCutHead.Clear();
        _orbitCutHead.AddRange(ScreenSamplesForOrbit(elements, fromTheta, impactTheta, frameOffset, toScreen,
            VesselOrbitSamples));
        // The return run goes from the cut back around to fromTheta, so the two runs together
        // trace the whole ellipse.
        var piece = ScreenSamplesForOrbit(elements, impactTheta, fromTheta, frameOffset, toScreen,
            VesselOrbitSamples);
        // The return run's first sample is the cut point that ends the head, so it is dropped when
        // both runs have samples. For example, 40 head samples and 30 return samples give 69
        // points.
        const int resumeAt = 1;
        int shared;
        if (_orbitCutHead.Count <= 0 || piece.Count <= 0) shared = 0;
        else shared = resumeAt;

        var n = _orbitCutHead.Count + piece.Count - shared;
        if (n < 2) return;

        EnsureOrbitPolylineBuffers(n);
        _orbitCutHead.CopyTo(_orbitPolylinePts, 0);
        for (var j = shared; j < piece.Count; j++) _orbitPolylinePts[_orbitCutHead.Count + j - shared] = piece[j];

        var cut = fade.Cut;
        var last = n - 1;
        // The divisor is at least 1, so a head of one sample does not divide by zero.
        var shortest = Math.Max(1, _orbitCutHead.Count - 1);
        for (var k = 0; k < n; k++)
        {
            // The open gradient rises by 0.56 over the whole line. The traced gradient falls from
            // 0.7 by 0.48 over the head and is 0 past the cut. A cut of 1 shows the traced
            // gradient and a cut of 0 the open one; at the last point, that is start+0.56 against
            // 0.
            var current = TracedOrbitStartAlpha + (0.56F * k / last);
            var traced = k < _orbitCutHead.Count ? 0.7F + (-0.48F * k / shortest) : 0;
            _orbitPolylineCols[k] = new Color(colour.R, colour.G, colour.B,
                (current + ((traced - current) * cut)) * alphaScale);
        }

        SubmitOrbitPolyline(n, width);
    }

    private void DrawFirstOrbitLegLine(Func<Vec2D, Vector2> toScreen)
    {
        if (_orbitLegHits.Count == 0) return;
        var first = _orbitLegHits[0];
        if (!first.Elements.IsDrawable) return;

        var colour = AppTheme.OrbitLine;
        // An elliptic first leg with no end is the whole closed orbit, which picks the traced
        // gradient in the fade step.
        var revealed = first.Elements.IsElliptic && first.ToTheta == null;
        // The impact theta is passed only for an impact leg, using its draw end, so the fade can
        // animate the cut in and out.
        var impactTheta = StepOrbitLineFade(_activeOrbitFade, World.ActiveVessel.Id, first.Primary,
            first.Elements, first.EndsInImpact ? first.DrawEndTheta : null, revealed);

        // While the cut is animating, the crossfaded ellipse replaces the normal leg line for this
        // frame.
        if (impactTheta is { } cutTheta)
        {
            DrawOrbitCutCrossfade(_activeOrbitFade, first.Elements, first.FromTheta, cutTheta, Vec2D.Zero, toScreen,
                colour, 1F, ActiveOrbitWidth);
            return;
        }

        var pts = ScreenSamplesForLeg(first, Vec2D.Zero, toScreen);
        PerfProbe.Count("MapView.activeOrbitPoints", pts.Count);
        if (pts.Count < 2) return;
        // When the cut is not animating, the leg is drawn with the eased gradient ends kept in the
        // fade state.
        DrawFadingOrbitPolyline(pts, colour, _activeOrbitFade.Start, _activeOrbitFade.End, ActiveOrbitWidth);
    }
}
