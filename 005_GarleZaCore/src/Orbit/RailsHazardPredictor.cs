using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Finds when a coasting orbit will first be on a dangerous path for the current parent body —
/// dropping into its atmosphere, or coming close to its surface with nothing but vacuum to slow it
/// down — so the world can slow down to real time at that moment.
/// </summary>
public static class RailsHazardPredictor
{
    /// <summary>
    /// How high above the surface of a body with <b>no atmosphere</b> a craft still counts as about
    /// to hit it. A fixed physical distance, scaled by the body's system scale, not a multiple of the
    /// body's own radius.
    /// </summary>
    public const double ImpactWarnAltitudeMetres = 100_000.0;

    /// <summary>
    /// Returns the first hazard point of this coast, or <see langword="null"/> when there is none.
    /// <paramref name="notBeforeEvalTime"/> keeps a stale epoch from yielding a crossing that lies in
    /// the past.
    /// </summary>
    public static RailsHazardPoint? Predict(
        KeplerianElements elements,
        CelestialBody parent,
        double epochEvalTime,
        double notBeforeEvalTime = double.NegativeInfinity
        )
    {
        // default for double? is null, so this tests only the atmosphere top or the proximity
        // radius, never the contact radius.
        double? crossingEvalTime = PredictEvalTime(
            elements, parent, epochEvalTime, notBeforeEvalTime, impactHalfHeight: default);
        if (crossingEvalTime is null)
            return null;

        OrbitState state = OrbitSolver.StateAtTime(elements, crossingEvalTime.Value - epochEvalTime);
        return new(){
                EvalTime = crossingEvalTime.Value,
                PrimaryRelPos = state.Position,
                PrimaryBodyId = parent.Id,
                Kind = parent.AtmosphereTopAltitude > 0.0
                    ? RailsHazardKind.Atmosphere
                    : RailsHazardKind.Impact };
    }

    /// <summary>
    /// Returns the eval time of the first relevant crossing. Atmospheric bodies test the top of the
    /// atmosphere; airless ones test the proximity alarm radius and, when
    /// <paramref name="impactHalfHeight"/> is given, the contact radius plus that half-height,
    /// whichever comes first. An orbit whose periapsis stays clear of the contact radius of an
    /// airless body returns <see langword="null"/>.
    /// </summary>
    public static double? PredictEvalTime(
        KeplerianElements elements,
        CelestialBody parent,
        double epochEvalTime,
        double notBeforeEvalTime = double.NegativeInfinity,
        double? impactHalfHeight = null)
    {
        double atmosphereTopAltitude = parent.AtmosphereTopAltitude;
        if (atmosphereTopAltitude > 0.0)
        {
            return NextCrossingEvalTime(
                elements, parent.Radius + atmosphereTopAltitude, epochEvalTime, notBeforeEvalTime);
        }

        // An airless-body orbit that dips below the warning altitude but clears the contact radius
        // gets no hazard at all.
        if (elements.PeriapsisRadius >= parent.MaxContactRadius)
            return null;

        double? proximity = NextCrossingEvalTime(
            elements,
            parent.Radius + parent.SystemScale.ScaleLength(ImpactWarnAltitudeMetres),
            epochEvalTime,
            notBeforeEvalTime);
        if (impactHalfHeight is null)
            return proximity;

        double? impact = NextCrossingEvalTime(
            elements, parent.MaxContactRadius + impactHalfHeight.Value, epochEvalTime, notBeforeEvalTime);
        if (impact is null)
            return proximity;
        // Returns the earlier of the two. On equal times the proximity value is returned, which is
        // the same instant.
        return proximity is null || impact.Value < proximity.Value ? impact : proximity;
    }

    /// <summary>
    /// Next eval time at which the orbit crosses a given radius inward (from outside), after
    /// <paramref name="notBeforeEvalTime"/>. Elliptic orbits are advanced by whole periods past that
    /// limit; other orbits return <see langword="null"/> when their only crossing lies before it.
    /// </summary>
    public static double? NextCrossingEvalTime(
        KeplerianElements elements, double targetR, double epochEvalTime,
        double notBeforeEvalTime = double.NegativeInfinity)
    {
        // A radial rail takes the limit as a duration from its own epoch.
        if (elements.IsRadialRail)
        {
            double? railDuration = OrbitSolver.NextRadialRadiusCrossingTime(
                elements, targetR, outbound: false, notBeforeEvalTime - epochEvalTime);
            if (railDuration is null)
                return null;
            return epochEvalTime + railDuration.Value;
        }

        // Orbit entirely above the target radius can't cross it
        if (elements.PeriapsisRadius >= targetR)
            return null;

        // An orbit whose apoapsis never reaches the target radius can't cross it either.
        if (elements.IsElliptic && elements.ApoapsisRadius <= targetR)
            return null;

        double semiLatusRectum = elements.SemiLatusRectum;
        double eccentricity = elements.Eccentricity;
        // Guards the division by eccentricity below.
        if (eccentricity <= 1e-9)
            return null;

        // From r = p / (1 + e·cos θ). A value outside [−1, 1] means this radius is never reached.
        double cos = (semiLatusRectum / targetR - 1.0) / eccentricity;
        if (cos is < -1.0 or > 1.0)
            return null;

        double theta = Math.Acos(cos);
        // This picks the inbound crossing: 2π − θ when prograde, θ otherwise.
        double thetaCross = elements.Prograde ? Math.Tau - theta : theta;
        double dtSeconds = OrbitSolver.TimeForwardFromTheta(elements, elements.TrueAnomalyAtEpoch, thetaCross);
        if (!double.IsFinite(dtSeconds))
            return null;

        double crossingEvalTime = epochEvalTime + dtSeconds;

        // A crossing at or before the limit recurs one period later on an elliptic orbit; an open
        // orbit has no later crossing.
        if (crossingEvalTime <= notBeforeEvalTime)
        {
            if (!elements.IsElliptic)
                return null;
            double period = elements.Period;
            if (!double.IsFinite(period) || period <= 0)
                return null;
            // Example: crossing 100, limit 350 and period 100 give ceil(2.5) = 3 periods, so the
            // crossing moves to 400.
            double periods = Math.Ceiling((notBeforeEvalTime - crossingEvalTime) / period);
            crossingEvalTime += periods * period;
            // An exact multiple lands on the limit itself (crossing 100, limit 300 gives 300), so
            // one more period makes it strictly later.
            if (crossingEvalTime <= notBeforeEvalTime)
                crossingEvalTime += period;
        }

        return crossingEvalTime;
    }
}
