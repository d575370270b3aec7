/*
 * Decides on each evaluation whether the previous capture-burn marker is kept, put on hold,
 * replaced by a fresh prediction, or dropped. A change in gravity parameters discards the previous
 * marker. A protected marker with the same context is kept, and held if engines fire. Otherwise a
 * new prediction needs an active capture maneuver, engines off and a drawable live orbit. A
 * near-identical prediction reuses the previous instance. A burn that falls after the next patch
 * change is dropped.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System.Collections.Generic;

namespace GarleZa.Core.Orbit;

public static class CaptureBurnMarkerResolver
{
    public static CaptureBurnMarker? Resolve(
        CaptureBurnMarker? previous,
        string vesselId,
        CelestialBody body,
        string finalBodyId,
        string finalVesselId,
        bool captureManeuverActive,
        KeplerianElements? liveOrbit,
        double evalTime,
        bool enginesActive,
        IReadOnlyList<CelestialBody>? transitionCandidates = null,
        GravityParameters gravity = default)
    {
        if (previous != null && previous.Gravity != gravity)
        {
            previous = null;
        }

        if (previous != null
            && previous.MatchesContext(vesselId, body.Id, finalBodyId, finalVesselId)
            && previous.IsProtected(evalTime, enginesActive))
        {
            if (enginesActive)
            {
                return previous.BeginBurnHold();
            }

            // A held marker with engines off before its burn time is not kept here; it falls
            // through and is predicted again.
            if (!previous.ManeuverBurnHoldActive || !(evalTime < previous.BurnTime))
            {
                return previous;
            }
        }

        // Running engines reach this point only when the previous marker was unprotected, and they
        // yield no marker.
        if (!captureManeuverActive
            || enginesActive
            || liveOrbit == null
            || !liveOrbit.IsDrawable
            || !TryPredict(liveOrbit, body, evalTime, out var position, out var burnTime))
        {
            return null;
        }

        // Small drift in the prediction keeps the previous object instead of building a new one.
        if (previous != null
            && previous.MatchesContext(vesselId, body.Id, finalBodyId, finalVesselId)
            && SamePrediction(previous, position, burnTime))
        {
            return previous;
        }

        if (transitionCandidates != null && BurnFallsAfterCurrentLeg(liveOrbit, body, evalTime, burnTime, transitionCandidates,
                gravity))
        {
            return null;
        }

        // An elliptic orbit is sized by its semi-major axis, any other by its periapsis radius.
        var visibilityOrbitSize = liveOrbit.IsElliptic ? liveOrbit.SemiMajorAxis : liveOrbit.PeriapsisRadius;
        return new CaptureBurnMarker(vesselId, body.Id, finalBodyId, finalVesselId, position, burnTime,
            visibilityOrbitSize,
            maneuverBurnHoldActive: false,
            gravity, ManeuverProtectionWindow.ForOrbit(liveOrbit));
    }

    public static bool TryPredict(KeplerianElements orbit, CelestialBody body, double evalTime,
        out Vec2D burnPosition, out double burnTime)
    {
        burnPosition = Vec2D.Zero;
        burnTime = 0.0;

        // A periapsis below the body's radius gives no burn.
        if (!orbit.IsDrawable || orbit.PeriapsisRadius < body.Radius)
        {
            return false;
        }

        double targetTheta;
        // A periapsis at or above the safe radius puts the burn at periapsis, true anomaly 0.
        // Otherwise the burn is where the inbound path crosses the safe radius, with the angle's
        // sign flipped for retrograde orbits.
        if (orbit.PeriapsisRadius >= body.MinSafeManeuverRadius)
        {
            targetTheta = 0.0;
        }
        else if (OrbitSolver.InboundRadiusCrossingTheta(orbit, body.MinSafeManeuverRadius) is { } enterTheta)
        {
            targetTheta = orbit.Prograde ? enterTheta : -enterTheta;
        }
        else
        {
            return false;
        }

        var deltaTime = OrbitSolver.TimeForwardFromTheta(orbit, orbit.TrueAnomalyAtEpoch, targetTheta);
        // The burn must lie strictly ahead, so a zero or non-finite interval fails.
        if (!double.IsFinite(deltaTime) || deltaTime <= 0.0)
        {
            return false;
        }

        var position = OrbitSolver.PositionAtTrueAnomaly(orbit, targetTheta);
        var time = evalTime + deltaTime;
        if (!double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(time))
        {
            return false;
        }

        burnPosition = position;
        burnTime = time;
        return true;
    }

    private static bool SamePrediction(CaptureBurnMarker previous, Vec2D position, double time)
    {
        // Times 100.00 and 100.04 with positions 0.3 apart count as the same; a time gap above
        // 0.05 or a position gap above 0.5 does not.
        return Math.Abs(previous.BurnTime - time) <= 0.05
            && (previous.BurnPosition - position).Length <= 0.5;
    }

    private static bool BurnFallsAfterCurrentLeg(
        KeplerianElements orbit,
        CelestialBody body,
        double evalTime,
        double burnTime,
        IReadOnlyList<CelestialBody> transitionCandidates,
        GravityParameters gravity)
    {
        var exit = PatchedConicsPredictor.PredictExit(orbit, body, evalTime, gravity);
        // The entry search runs no further than the burn or the exit, whichever comes first. With
        // the burn 500 ahead and the exit 400 ahead, the horizon is 400.
        var searchHorizon = burnTime - evalTime;
        if (exit != null)
        {
            searchHorizon = Math.Min(searchHorizon, exit.ExitEvalTime - evalTime);
        }

        var entry = PatchedConicsPredictor.PredictEntry(
            orbit,
            body,
            evalTime,
            transitionCandidates,
            searchHorizon,
            gravity);
        // The earlier of entry and exit is the leg's end, and the burn is dropped only when it
        // falls strictly after it.
        var changeTime = entry != null && (exit == null || entry.EntryEvalTime < exit.ExitEvalTime)
            ? entry.EntryEvalTime
            : exit?.ExitEvalTime;
        return changeTime.HasValue && burnTime > changeTime.Value;
    }
}
