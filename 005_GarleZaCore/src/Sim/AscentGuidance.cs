/*
 * Produces two things for a vessel's ascent: display values comparing the nose angle with a
 * scheduled flight-path tilt, and the SAS nose direction that RefreshPresentedHold stores on the
 * world. The target altitude comes from the vessel's requested ascent altitude, raised to at least
 * the body's minimum. If no target was requested, the body's hold altitude is used. SasDirection
 * gives no direction once the orbit counts as closed. Above the atmosphere, or on an airless body,
 * it uses vacuum tracking. Inside the atmosphere it takes the scheduled tilt from For, capped by
 * the thrust-based limit. NoseAtTilt then turns the tilt into a unit direction.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>Live ascent-error display and auto steering for an active vessel.</summary>
/// <param name="SignedPitchDegrees">Screen-up flight-path angle.
/// Positive is nose forward; negative pitches backward past vertical.</param>
/// <param name="PitchDegrees">Lower-outlet flight-path angle from vertical, 0 = vertical, 90 = horizontal.</param>
/// <param name="OptimalPitchDegrees">Scheduled flight-path angle from vertical at the current guidance altitude.</param>
/// <param name="DeltaDegrees">Difference vs planned flight-path schedule.</param>
/// <param name="SurfaceAltitudeMetres">Shared rocket surface altitude used by the HUD and ascent plan.</param>
/// <param name="GuidanceAltitudeMetres">Atmospheric guidance altitude: surface altitude less half the
/// vessel height, zero within the one-metre surface clearance deadband.</param>
public readonly record struct AscentGuidance(
    double SignedPitchDegrees,
    double PitchDegrees,
    double OptimalPitchDegrees,
    double DeltaDegrees,
    double SurfaceAltitudeMetres,
    double GuidanceAltitudeMetres)
{
    /// <summary>
    /// A guidance altitude of one metre or less is snapped to zero. For example, a surface altitude
    /// of 10.8 m on a 20 m vessel gives 0.8, which becomes 0.
    /// </summary>
    private const double SurfaceClearanceDeadbandMetres = 1;

    /// <summary>Maximum accepted custom target. A finite ceiling keeps exact typed and wire-encoded
    /// values representable without silently changing guidance behaviour.</summary>
    public const double MaximumTargetAltitude = 1e12;

    private const double TurnSignMinTangentialSpeed = 1;
    /// <summary>
    /// This is about two degrees; smaller pitches do not decide the turn direction.
    /// </summary>
    private const double TurnSignMinPitchRad = 0.035;
    /// <summary>
    /// This is the relative slack in the circular-speed test in IsClosed.
    /// </summary>
    private const double CircularSpeedTolerance = 1e-4;

    /// <summary>
    /// Zero is accepted and means no custom target; negative and non-finite values are rejected.
    /// </summary>
    public static bool ValidTargetAltitude(double value) =>
        double.IsFinite(value) && value >= 0 && value <= MaximumTargetAltitude;

    /// <summary>
    /// NaN, infinities and non-positive values all collapse to 0, and larger values are clamped:
    /// 5e12 becomes 1e12.
    /// </summary>
    public static double CleanTargetAltitude(double value) =>
        !double.IsFinite(value) || value <= 0 ? 0 : Math.Min(value, MaximumTargetAltitude);

    /// <summary>
    /// The floor is the higher of the atmosphere top and the tallest contact point above mean
    /// radius, plus a margin of max(1, radius × 1e-5). A 600 000 m body gets a 6 m margin.
    /// </summary>
    public static double MinimumTargetAltitude(CelestialBody body) =>
        Math.Max(body.Atmosphere?.TopAltitude ?? 0, Math.Max(0, body.MaxContactRadius - body.Radius))
        + Math.Max(1, body.Radius * 1e-5);

    public static double TargetAltitude(Vessel vessel)
    {
        // A cleaned value of zero means no request, so the body's hold altitude is used instead.
        var requested = CleanTargetAltitude(vessel.State.SasAscentAltitudeMetres);
        return requested > 0
            ? Math.Max(MinimumTargetAltitude(vessel.PrimaryBody), requested)
            : HoldAltitude(vessel.PrimaryBody);
    }

    public static void ApplyTargetRequest(Vessel vessel, double? requested)
    {
        // A null or invalid request leaves the stored altitude unchanged; an exact zero clears it.
        if (requested is not { } value || !ValidTargetAltitude(value))
            return;
        vessel.State.SasAscentAltitudeMetres = value == 0
            ? 0
            : Math.Max(MinimumTargetAltitude(vessel.PrimaryBody), value);
    }

    public static AscentGuidance? For(Vessel vessel, double mu)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        // The display exists only on bodies with an atmosphere and only while the guidance
        // altitude is within it.
        if (atmosphere is null)
            return null;
        var state = vessel.State;
        var pos = state.Position;
        var radius = pos.Length;
        if (radius <= 0 || !double.IsFinite(radius)) return null;
        var surfaceAltitude = body.SurfaceAltitudeAt(pos);
        if (!double.IsFinite(surfaceAltitude)) return null;
        var rawGuide = surfaceAltitude - vessel.Height * 0.5;
        var guide = rawGuide <= SurfaceClearanceDeadbandMetres ? 0 : rawGuide;
        var guideTop = atmosphere.TopAltitude;
        if (guide > guideTop)
            return null;

        var signed = FlightOrientation.SignedScreenPitchDegrees(pos, VesselControlFrame.NoseAngle(vessel));
        var nose = Math.Abs(signed);
        // This is an apoapsis radius; the body radius is subtracted before it is passed to the
        // schedule.
        var apo = ApsisRadii(pos, state.Velocity, mu).Apoapsis;
        var targetApoapsis = TargetAltitude(vessel);
        var schedule = AscentSteering.ScheduleTiltDegrees(
            guideTop, guide, apo - body.Radius, targetApoapsis, AscentSteering.HorizontalTiltDeg);
        // Because the nose angle is a magnitude, tilting backward by 20° counts the same as 20°
        // forward.
        var delta = nose - schedule;
        return new AscentGuidance(signed, nose, schedule, delta, surfaceAltitude, guide);
    }

    /// <summary>Ascent attitude for a vessel in a system. Interstellar
    /// flight is intentionally outside this orbital guidance path.</summary>
    public static Vec2D? SasDirection(WorldState world, Vessel vessel) =>
        world.Galaxy.IsInterstellar(vessel.Id) ? null : SasDirection(vessel, world.EffectiveMu(vessel.PrimaryBody));

    /// <summary>Refresh the worker-owned HUD hold from the same ascent direction the active vessel flies.
    /// Remote, non-craft, interstellar, closed-orbit, and invalid-position states clear the presentation.</summary>
    public static void RefreshPresentedHold(WorldState world)
    {
        var vessel = world.ById(world.ActiveVesselId);
        // ById's result is matched by pattern, so a missing vessel, a remote vessel or a
        // non-player vessel clears the hold.
        world.AscentHoldDirection =
            vessel is { Remote: false, Kind: VesselKind.Player }
                ? SasDirection(world, vessel) : null;
    }

    public static Vec2D? SasDirection(Vessel vessel, double mu)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        var state = vessel.State;
        var position = state.Position;
        var radius = position.Length;
        if (radius <= 0 || !double.IsFinite(radius))
            return null;

        var periapsis = ApsisRadii(position, state.Velocity, mu).Periapsis;
        var holdAltitude = TargetAltitude(vessel);
        var clearanceTop = atmosphere?.TopAltitude
            ?? Math.Max(0, body.MaxContactRadius - body.Radius);
        // The final flag is true only when no custom target is set, which enables the lower
        // circular handoff test.
        if (IsClosed(position, state.Velocity, mu, body.Radius, periapsis, clearanceTop, holdAltitude,
            CleanTargetAltitude(state.SasAscentAltitudeMetres) <= 0))
        {
            return null;
        }

        var thrustAccel = AscentSteering.CurrentThrustAccel(vessel);
        var altitude = body.AtmosphereAltitudeAt(position);
        // The airless or above-atmosphere branch uses closed-loop vacuum tracking instead of the
        // altitude schedule.
        if (atmosphere is null || altitude > atmosphere.TopAltitude)
        {
            var requested = AscentSteering.VacuumTrackingTiltRadians(
                position, state.Velocity, mu, body.Radius, altitude, holdAltitude, thrustAccel);
            // When tracking has no answer, such as with zero thrust, the nose is laid horizontal.
            var tilt = requested ?? Math.PI / 2;
            // Shape only the initial airless rise, never the closed-loop tracking clamps used
            // after the vessel is already above the guidance height.
            if (atmosphere is null)
                tilt *= AirlessRiseTurnFraction(vessel, position);
            return NoseAtTilt(vessel, position / radius, tilt);
        }

        var scheduleTilt = For(vessel, mu)?.OptimalPitchDegrees ?? AscentSteering.HorizontalTiltDeg;
        var tiltLimit = AscentSteering.MaxTiltRadians(
            position, state.Velocity, mu, body.Radius, altitude, holdAltitude, thrustAccel);
        // The schedule is in degrees and the limit in radians, so the schedule is converted before
        // taking the smaller.
        var limitedTilt = Math.Min(scheduleTilt * Math.PI / 180, tiltLimit);
        return NoseAtTilt(vessel, position / radius, limitedTilt);
    }

    /// <summary>
    /// This uses the same 1.5% fraction as the turn start, but applies it to the body's hold
    /// altitude rather than the vessel's target.
    /// </summary>
    public static double AirlessVerticalRiseAltitude(CelestialBody body) =>
        HoldAltitude(body) * 0.015;

    private static double AirlessRiseTurnFraction(Vessel vessel, Vec2D pos)
    {
        var threshold = TargetAltitude(vessel) * 0.015;
        if (!(threshold > 0))
            return 1;
        var altitude = vessel.PrimaryBody.SurfaceAltitudeAt(pos) - vessel.Height * 0.5;
        if (!double.IsFinite(altitude))
            return 1;
        // The fraction ramps from 0 at the threshold to 1 at twice the threshold. With a 100 000 m
        // target the threshold is 1500 m, so 2250 m gives 0.5.
        return Math.Clamp((altitude - threshold) / threshold, 0, 1);
    }

    public static double ClosedOrbitPeriapsisAltitude(
        double atmosphereTop, double holdAltitude) =>
        atmosphereTop + 0.5 * Math.Max(0, holdAltitude - atmosphereTop);

    private static bool IsClosed(
        Vec2D pos, Vec2D vel, double mu, double bodyRadius,
        double periapsisRadius, double clearanceTop, double holdAltitude,
        bool allowLowCircularHandoff)
    {
        // A periapsis within the clearance band never counts as closed.
        if (periapsisRadius <= bodyRadius + clearanceTop)
            return false;
        var acceptedAltitude = allowLowCircularHandoff
            ? ClosedOrbitPeriapsisAltitude(clearanceTop, holdAltitude)
            : holdAltitude;
        if (periapsisRadius > bodyRadius + acceptedAltitude)
            return true;
        var r = pos.Length;
        var radial = vel.Dot(pos) / r;
        var transverse2 = vel.LengthSquared - radial * radial;
        // transverse² · r ≥ μ is v² ≥ μ/r, meaning horizontal speed has reached circular speed
        // within the tolerance.
        return allowLowCircularHandoff && transverse2 * r >= mu * (1 - CircularSpeedTolerance);
    }

    private static Vec2D NoseAtTilt(Vessel vessel, Vec2D up, double tiltFromVertical)
    {
        // This is the up vector rotated a quarter turn, (x, y) → (−y, x).
        var right = new Vec2D(-up.Y, up.X);
        var sign = TurnSign(vessel, right);
        var a = tiltFromVertical * sign;
        // A tilt of 0 returns up, and π/2 returns right or its negative depending on the sign.
        return up * Math.Cos(a) + right * Math.Sin(a);
    }

    private static double TurnSign(Vessel vessel, Vec2D right)
    {
        var state = vessel.State;
        // Horizontal velocity above 1 m/s picks the side. Otherwise the current pitch beyond the
        // threshold decides, and failing both the turn defaults to +1.
        var tangential = state.Velocity.Dot(right);
        if (Math.Abs(tangential) > TurnSignMinTangentialSpeed)
            return Math.Sign(tangential);
        var signed = FlightOrientation.SignedScreenPitchRadians(
            state.Position, VesselControlFrame.NoseAngle(vessel));
        if (Math.Abs(signed) > TurnSignMinPitchRad) return Math.Sign(signed);
        return 1;
    }

    /// <summary>Guidance and ascent hold altitude.</summary>
    public static double HoldAltitude(CelestialBody body) =>
        TransferLandingGuidance.AutoLowOrbitAltitude(body);

    /// <summary>
    /// Both values are radii from the body centre, not altitudes.
    /// </summary>
    private static (double Periapsis, double Apoapsis) ApsisRadii(Vec2D pos, Vec2D vel, double mu) =>
        AscentTelemetry.Apsides(pos, vel, mu);
}
