using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Shared atmospheric ascent shape used by both first-stage pitch schedules and active-vessel SAS.
/// Every ratio is of the declared guidance height; absolute metres never enter the turn shape.
/// </summary>
public static class AscentSteering
{
    /// <summary>Atmospheric guidance begins imperceptibly later than raw 0 AGL.</summary>
    public const double TurnStartFraction = 0.015;
    /// <summary>Early, gentle vertical-rate shed.</summary>
    public const double EarlyTurnFraction = 0.10;
    public const double EarlyTurnTiltDeg = 12;
    /// <summary>Mid-guidance climb-rate shed.</summary>
    public const double MidTurnFraction = 0.45;
    public const double MidTurnTiltDeg = 55;
    /// <summary>Reach the high-flight-angle tilt by the late guidance band.</summary>
    public const double LateTurnFraction = 0.85;
    public const double LateTurnTiltDeg = 80;
    public const double HighAltitudeTiltDeg = 88;
    public const double HorizontalTiltDeg = 90;

    /// <summary>
    /// Screen-clockwise attitude target for an ascending rocket, in degrees from nose-up
    /// (lower outlet above upper outlet). Zero holds vertical for the initial rise; the tilt then
    /// follows the guidance-height bands and blends toward the high-altitude tilt as the apoapsis
    /// passes the target.
    /// </summary>
    public static double ScheduleTiltDegrees(double guideTop, double altitude,
        double apoapsisAltitude, double targetApoapsisAltitude, double highAltitudeTiltDeg)
    {
        // The one-metre floor keeps band widths non-zero.
        guideTop = Math.Max(guideTop, 1);
        var turnStart = guideTop * TurnStartFraction;
        // A 70 km top puts turn start at 1,050 m, early end at 7,000 m, mid at 31,500 m and late
        // at 59,500 m.
        if (altitude <= turnStart) return 0;

        var earlyEnd = guideTop * EarlyTurnFraction;
        if (altitude <= earlyEnd)
            return Lerp(0, EarlyTurnTiltDeg, (altitude - turnStart) / (earlyEnd - turnStart));

        // The floor keeps the apoapsis ratios finite.
        var targetApoapsis = Math.Max(1, targetApoapsisAltitude);
        var midAltitude = guideTop * MidTurnFraction;
        var lateAltitude = guideTop * LateTurnFraction;
        // The outer blend weight is (apoapsis - target) / target clamped to 0..1. It is zero until
        // apoapsis reaches the target and full at twice the target, so a 120 km apoapsis against
        // an 80 km target gives half.
        var guided = Lerp(
            altitude <= midAltitude
                ? Lerp(EarlyTurnTiltDeg, MidTurnTiltDeg, (altitude - earlyEnd)
                    / (midAltitude - earlyEnd))
                : altitude <= lateAltitude
                    ? Lerp(MidTurnTiltDeg, LateTurnTiltDeg, (altitude - midAltitude)
                        / (lateAltitude - midAltitude))
                    : Lerp(LateTurnTiltDeg, highAltitudeTiltDeg,
                        Math.Min((altitude - lateAltitude) / (guideTop - lateAltitude),
                            apoapsisAltitude / targetApoapsis)),
            highAltitudeTiltDeg,
            (apoapsisAltitude - targetApoapsis) / targetApoapsis);
        return guided;
    }

    // ---- Constrained thrust-vector control -----------------------------------
    // Computes the elevation above the horizon whose vertical thrust share meets gravity
    // (less the centrifugal term) and the desired climb rate, then clamps it.

    /// <summary>Largest commanded elevation above the horizon (45°).</summary>
    public const double MaxFloorElevationRad = 0.7853981633974483;

    /// <summary>Largest commanded depression below the horizon (30°).</summary>
    public const double MaxTrackingDepressionRad = 0.5235987755982988;

    /// <summary>
    /// Time constants are fractions of transferTime. Radius 600 km with mu 3.5316e12 gives about
    /// 247 s, so about 18.5 s for the hold and 3.1 s for vertical speed.
    /// </summary>
    private const double HoldTimeConstantFraction = 0.075;
    /// <summary>
    /// An 80 km hold caps the climb at 80 m/s and the descent at 400 m/s.
    /// </summary>
    private const double ClimbRateTimeScaleSeconds = 1000;
    private const double DescentRateTimeScaleSeconds = 200;
    private const double VerticalSpeedTimeConstantFraction = 0.0125;

    /// <summary>Sine of the elevation above the horizon that balances gravity + current closing
    /// velocity with the given thrust. Higher result means more nose-up commanded.
    /// <paramref name="position"/> and <paramref name="velocity"/> are body-centred in the
    /// primary-aligned frame, with <c>mu</c> in the same lengths-cubed-per-time-squared
    /// units. <paramref name="bodyRadius"/> drives the natural elliptic transfer time.
    /// Returns NaN when the inputs cannot produce a meaningful answer (zero thrust, no
    /// gravitational pull).</summary>
    private static double RequiredSinElevation(
        Vec2D position, Vec2D velocity, double mu, double bodyRadius,
        double altitude, double holdAltitude, double requestedThrustAccel, bool allowDescent)
    {
        // The negated tests also reject NaN.
        if (!(requestedThrustAccel > 0) || !(holdAltitude > 0) || !(mu > 0)) return double.NaN;
        var r = position.Length;
        if (!(r > 0) || !double.IsFinite(r) || !(bodyRadius > 0)) return double.NaN;
        var up = position / r;
        var upVelocity = velocity.Dot(up);
        // This is squared horizontal speed, floored at zero against rounding.
        var horizVelocity = Math.Max(0, velocity.LengthSquared - upVelocity * upVelocity);
        // Falls to zero at circular speed.
        var gravityNormal = mu / (r * r) - horizVelocity / r;
        var transferTime = Math.Sqrt(bodyRadius * bodyRadius * bodyRadius / mu);
        // Separate climb and descent rate limits allow a faster descent than climb.
        var desiredUp = Math.Clamp(
            (holdAltitude - altitude) / (HoldTimeConstantFraction * transferTime),
            -holdAltitude / DescentRateTimeScaleSeconds,
            holdAltitude / ClimbRateTimeScaleSeconds);
        if (!allowDescent) desiredUp = Math.Max(0, desiredUp);
        if (desiredUp > 0)
        {
            // Fade the climb request as horizontal speed approaches circular speed.
            desiredUp *= Math.Clamp(1 - horizVelocity * r / mu, 0, 1);
        }
        var upAccel = gravityNormal + (desiredUp - upVelocity)
            / (VerticalSpeedTimeConstantFraction * transferTime);
        // The result can exceed 1 or be negative; callers clamp it.
        return upAccel / requestedThrustAccel;
    }

    /// <summary>Largest tilt from vertical, in radians, that keeps the vertical thrust share needed
    /// for the desired climb; horizontal when none is needed or the inputs are invalid.</summary>
    public static double MaxTiltRadians(
        Vec2D position, Vec2D velocity, double mu, double bodyRadius,
        double altitude, double holdAltitude, double thrustAccel)
    {
        var sin = RequiredSinElevation(position, velocity, mu, bodyRadius,
            altitude, holdAltitude, thrustAccel, allowDescent: true);
        // Non-positive or NaN means no vertical share is needed, so the tilt is horizontal.
        if (!(sin > 0)) return Math.PI / 2;
        // Elevation is capped at 45°, so the tilt is never less than 45°. A sine of 0.5 gives a
        // 60° tilt.
        return Math.PI / 2 - Math.Asin(Math.Min(sin, Math.Sin(MaxFloorElevationRad)));
    }

    /// <summary>Vacuum tracking tilt toward the hold altitude. Above the hold it may command negative
    /// pitch, below it may command positive pitch; clamped by <see cref="MaxTrackingDepressionRad"/>
    /// and <see cref="MaxFloorElevationRad"/>. Null when the inputs are invalid.</summary>
    public static double? VacuumTrackingTiltRadians(
        Vec2D position, Vec2D velocity, double mu, double bodyRadius,
        double altitude, double holdAltitude, double thrustAccel)
    {
        var sin = RequiredSinElevation(position, velocity, mu, bodyRadius,
            altitude, holdAltitude, thrustAccel, allowDescent: false);
        if (double.IsNaN(sin)) return null;
        // Above the target, never command positive elevation.
        if (altitude > holdAltitude) sin = Math.Min(sin, 0);
        // Below the target, allow negative elevation only as far as needed to stop the climb
        // at the hold.
        else if (altitude < holdAltitude)
        {
            sin = Math.Max(sin, Math.Min(0, StopAtHoldSinElevation(
                position, velocity, mu, holdAltitude - altitude, thrustAccel)));
        }
        // Elevation stays between -30° and 45°, giving a tilt of 45° to 120° from vertical.
        return Math.PI / 2 - Math.Asin(Math.Clamp(sin,
            -Math.Sin(MaxTrackingDepressionRad), Math.Sin(MaxFloorElevationRad)));
    }

    /// <summary>Thrust-vector sine required to remove the current climb speed within the hold distance.</summary>
    private static double StopAtHoldSinElevation(
        Vec2D position, Vec2D velocity, double mu, double heightToHold, double thrustAccel)
    {
        // Reached only after the required sine is valid, so r and thrust are positive, and only
        // below the hold, so the distance is positive.
        var r = position.Length;
        var radial = velocity.Dot(position / r);
        var tangential2 = Math.Max(0, velocity.LengthSquared - radial * radial);
        var gravity = mu / (r * r) - tangential2 / r;
        // Deceleration v²/(2d). Climbing at 100 m/s with 1,000 m left needs 5 m/s².
        var stopping = radial > 0 ? radial * radial / (2 * heightToHold) : 0;
        return (gravity - stopping) / thrustAccel;
    }

    /// <summary>Current thrust at the ambient air over live vessel mass, in metres per second
    /// squared; zero without mass.</summary>
    public static double CurrentThrustAccel(Vessel vessel)
    {
        var ambient = AmbientAir.At(vessel.PrimaryBody, vessel.State.Position);
        var thrust = VesselFuel.CurrentThrust(vessel, ambient);
        var mass = VesselFuel.LiveMass(vessel);
        // Zero feeds the NaN path in the elevation solver.
        return mass > 0 ? thrust / mass : 0;
    }

    private static double Lerp(double a, double b, double t)
    {
        // Clamping pins each band at its end values instead of extrapolating.
        t = Math.Clamp(t, 0, 1);
        return a + (b - a) * t;
    }
}
