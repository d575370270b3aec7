using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Engine-backed primitives layered over the guidance context. They only read or write vessel/world state and
/// never block.
/// </summary>
public static class GuidanceKit
{
    /// <summary>
    /// Maximum body-frame spin (rad/s) to accept when starting or keeping a burn.
    /// </summary>
    public const double BurnIgnitionMaxSpinRadPerSec = 0.12;

    /// <summary>
    /// Default angle error cap before a burn may ignite. ~14 deg is loose enough on small grids and tight
    /// enough that thrust isn't badly misaimed at ignition.
    /// </summary>
    public const double DefaultBurnAttitudeMaxErrorRad = 0.25;

    /// <summary>Telemetry snapshot of the vessel at the instant it is read.</summary>
    public readonly record struct Telemetry(
        Vec2D Position,
        Vec2D Velocity,
        Vec2D Up,
        double Radius,
        double AltitudeSeaLevel,
        double AltitudeSurface,
        double Speed,
        double RadialSpeed);

    public static Telemetry TelemetryOf(Vessel vessel)
    {
        var s = vessel.State;
        double radius = s.Position.Length;
        // Guard a vessel resting exactly at the planet centre (length 0): don't divide by zero / produce NaN up.
        Vec2D radial = radius > 1.0e-9 ? s.Position / radius : new Vec2D(0, -1);
        double angle = System.Math.Atan2(s.Position.Y, s.Position.X);
        double surfaceRadius = vessel.PrimaryBody.SurfaceRadiusAt(angle);
        // Altitude is referenced to the terrain under the vessel, not the mean sphere, so landing
        // targets and "clear of terrain" checks are accurate over mountainous bodies.
        return new Telemetry(
            s.Position,
            s.Velocity,
            radial,
            radius,
            vessel.PrimaryBody.AtmosphereAltitudeAt(s.Position),
            radius - surfaceRadius - vessel.Height * 0.5,
            s.Velocity.Length,
            s.Velocity.Dot(radial));
    }

    /// <summary>Predicted orbit at the vessel's current state. <c>HasOrbit</c> is false for non-orbital states (outside gravity / zero velocity).</summary>
    public readonly record struct OrbitInfo(
        bool HasOrbit,
        bool IsElliptic,
        double Eccentricity,
        double ApoapsisAlt,
        double PeriapsisAlt,
        double TimeToApoapsis,
        double TimeToPeriapsis,
        double Period)
    {
        /// <summary>
        /// The altitudes are −∞ and the times +∞, so "above altitude" and "within time" checks both
        /// fail on an empty fit.
        /// </summary>
        public static OrbitInfo Empty => new(false, false, double.NaN, double.NegativeInfinity, double.NegativeInfinity,
            double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
    }

    public static OrbitInfo OrbitInfoOf(Vessel vessel, double mu)
    {
        OrbitFit? maybeFit = OrbitSolver.FitStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        if (maybeFit is not OrbitFit fit) return OrbitInfo.Empty;
        double bodyRadius = vessel.PrimaryBody.Radius;
        // The eccentricity is capped at 1 for the apoapsis radius. A non-positive semi-major axis
        // reports an infinite apoapsis.
        double apoapsisAlt = fit.SemiMajorAxis > 0
            ? fit.SemiMajorAxis * (1.0 + System.Math.Min(fit.Eccentricity, 1.0)) - bodyRadius
            : double.PositiveInfinity;
        double timeToApoapsis = fit.IsElliptic
            ? OrbitSolver.TimeForwardFromTheta(ref fit, fit.TrueAnomalyAtEpoch, System.Math.PI)
            : double.PositiveInfinity;
        // Sitting on periapsis reports zero rather than a whole period.
        double timeToPeriapsis = System.Math.Abs(NormalizeAngle(fit.TrueAnomalyAtEpoch)) < 1e-3
            ? 0
            : OrbitSolver.TimeForwardFromTheta(ref fit, fit.TrueAnomalyAtEpoch, 0);
        return new OrbitInfo(true, fit.IsElliptic, fit.Eccentricity, apoapsisAlt, fit.PeriapsisRadius - bodyRadius,
            timeToApoapsis, timeToPeriapsis, fit.Period);
    }

    /// <summary>
    /// Time until an apsis burn: zero when the apsis was passed within <paramref name="window"/> seconds
    /// (the next pass is nearly a whole period away), otherwise <paramref name="timeToApsis"/> unchanged.
    /// </summary>
    internal static double ApsisBurnEta(double timeToApsis, double period, double window)
    {
        // A non-finite period, as on an open orbit, never counts as just passed. Example: period
        // 5400 s, 5390 s to the apsis and a 30 s window give 10 ≤ 30, so the result is 0.
        bool justPassed = double.IsFinite(period)
                          && timeToApsis >= 0
                          && timeToApsis <= period
                          && period - timeToApsis <= window;
        return justPassed ? 0 : timeToApsis;
    }

    /// <summary>
    /// Coarse config for the dispatched transfer/landing guidance actions, shared by every call.
    /// </summary>
    private static readonly TransferLandingGuidanceConfig DefaultConfig = new();

    /// <summary>
    /// Per-body guidance profile, built once per body instance and dropped together with the body.
    /// </summary>
    private static readonly ConditionalWeakTable<CelestialBody, BodyProfileSlot> BodyProfiles = new();

    /// <summary>
    /// The factory is static, so it captures nothing. Profiles are resolved from DefaultConfig on
    /// first use per body, and later lookups return that cached result. Under a race the factory
    /// may run more than once, but only one slot is kept.
    /// </summary>
    internal static TransferLandingBodyProfile BodyProfile(CelestialBody body)
        => BodyProfiles.GetValue(body, static b => new BodyProfileSlot(
            TransferLandingGuidance.ResolveBodyProfile(b, DefaultConfig))).Value;

    /// <summary>
    /// Reference-type box for one cached body profile, as the weak table stores reference values.
    /// </summary>
    private sealed record BodyProfileSlot(TransferLandingBodyProfile Value);

    /// <summary>
    /// The lander's per-step attitude + throttle ask: the scheduled sink rate, an optional lateral correction
    /// toward <paramref name="siteDistance"/>, damping of the horizontal velocity, then a stop floor that makes
    /// sure the remaining sink can still be braked within the clearance. With no site distance the attitude
    /// reduces to the plain descent command.
    /// </summary>
    internal static (Vec2D Attitude, double Throttle) LandingCommand(
        Vessel vessel, in Telemetry t, in TransferLandingBodyProfile profile,
        double minThrottle, double mu, double touchdownSpeed = 0, double? siteDistance = null)
    {
        // The radius squared is floored at 1 to avoid dividing by zero at the body centre.
        double g = mu / System.Math.Max(1.0, t.Radius * t.Radius);
        Vec2D tangential = t.Velocity - t.Up * t.RadialSpeed;
        double downSpeed = ScheduledRadialSpeed(in profile, g, t.AltitudeSurface, touchdownSpeed);
        Vec2D error = Vec2D.Zero;
        if (siteDistance is double z)
        {
            double stopAlt = System.Math.Clamp(g * 0.5, 0.1, 10.0);
            // The lateral speed target grows with the square root of the site distance, is capped
            // at 50 m/s and is then held to z/15. Example: g = 9.8 gives stopAlt 4.9; z = 100 m
            // gives sqrt(980) ≈ 31.3, and 100/15 ≈ 6.7 m/s wins. The sign of z sets the eastward
            // direction.
            double brakeTarget = System.Math.Min(50.0, System.Math.Sqrt(2.0 * stopAlt * System.Math.Abs(z)));
            brakeTarget = System.Math.Clamp(z / 15.0, -brakeTarget, brakeTarget);
            Vec2D eastward = new(-t.Up.Y, t.Up.X);
            error = eastward * brakeTarget;
            // Far from the site or still moving sideways: slow the sink so the lateral correction has time.
            double safeWidth = System.Math.Min(300.0,
                System.Math.Max(System.Math.Max(0.0, System.Math.Abs(z) - 1.0) * 2.0,
                                System.Math.Max(0.0, tangential.Length - 0.2) * 15.0));
            // Below safeWidth the radial ask is raised toward zero and can become a climb of at
            // most 5 m/s. Example: safeWidth 198 m at 100 m altitude gives (198 − 100)/5 = 19.6,
            // capped to a 5 m/s climb.
            if (safeWidth > 0) downSpeed = System.Math.Max(downSpeed, System.Math.Min(5.0, (safeWidth - t.AltitudeSurface) / 5.0));
        }
        Vec2D desired = t.Up * downSpeed + error;
        double tau = profile.LandingDefaultTauSeconds;
        for (int i = 0; i < profile.LandingTauRules.Count; i++)
        {
            // The first rule whose altitude is exceeded wins, so the tau rules must be ordered
            // from the highest threshold down.
            if (t.AltitudeSurface > profile.LandingTauRules[i].AboveAltitudeMetres) { tau = profile.LandingTauRules[i].TauSeconds; break; }
        }
        // The velocity error is closed over tau. The sideways drift relative to the lateral target
        // is damped over at least the profile's minimum horizontal tau, so that damping is never
        // faster than that floor.
        var command = (desired - t.Velocity) / tau
            - (tangential - error) / System.Math.Max(tau, profile.LandingHorizontalDampingMinTauSeconds);
        double inward = command.Dot(t.Up);
        // Braking the vessel can add on top of gravity at full thrust.
        double brakingAccel = AvailableThrust(vessel) / System.Math.Max(1.0, VesselFuel.LiveMass(vessel)) - g;
        // Stop floor: enough upward acceleration to bring the sink down to the touchdown rate within the clearance.
        double finalDown = -ScheduledRadialSpeed(in profile, g, 0, touchdownSpeed);
        // The sink is passed as −RadialSpeed (positive downward) to match StopFloorAccel's
        // convention, and finalDown is the schedule's speed at zero altitude flipped to positive.
        double stopAccel = StopFloorAccel(-t.RadialSpeed, finalDown, t.AltitudeSurface, brakingAccel, inward);
        // This replaces the radial component of the command with the stop-floor value. It does not
        // add to it, so the floor can both raise and keep the vertical ask, while the horizontal
        // part stays as computed.
        command += t.Up * (stopAccel - inward);
        Vec2D accel = command + t.Up * g;
        double thrustAccel = accel.Length;
        double throttle = System.Math.Clamp(ThrottleForAccel(vessel, thrustAccel), minThrottle, 1);
        // When the total ask is under 0.35 g the nose is kept on local up. This stops a tiny
        // residual vector from swinging the vessel sideways.
        Vec2D attitude = thrustAccel < 0.35 * g ? t.Up : accel / thrustAccel;
        return (attitude, throttle);
    }

    /// <summary>
    /// The profile's scheduled radial speed at an altitude (negative is downward): the altitude band's
    /// maximum sink, capped by a gravity corridor term, overridden by the low-altitude rules, and blended
    /// toward <paramref name="touchdownSpeed"/> over the last 20 m.
    /// </summary>
    private static double ScheduledRadialSpeed(in TransferLandingBodyProfile profile, double g, double altitude, double touchdownSpeed)
    {
        double descentTarget = profile.LandingDefaultMaxDownSpeedMps;
        for (int i = 0; i < profile.LandingSpeedRules.Count; i++)
        {
            // The first matching rule wins here too, so the speed rules must be listed highest
            // altitude first.
            if (altitude > profile.LandingSpeedRules[i].AboveAltitudeMetres) { descentTarget = profile.LandingSpeedRules[i].MaxDownSpeedMps; break; }
        }
        // The gravity corridor is the free-fall speed from this altitude, with altitude floored at
        // 1 m. Example: g = 1.62 and 1000 m give sqrt(3240) ≈ 56.9 m/s before the profile factor.
        double corridor = System.Math.Sqrt(System.Math.Max(0.0, 2.0 * g * System.Math.Max(1.0, altitude)));
        double downSpeed = -System.Math.Min(descentTarget, corridor * profile.LandingGravitySpeedFactor);
        for (int i = 0; i < profile.LandingLowAltitudeSpeedRules.Count; i++)
        {
            // There is no break here, so the last matching low-altitude rule wins. These rules
            // must be ordered from the widest threshold to the tightest.
            if (altitude < profile.LandingLowAltitudeSpeedRules[i].BelowAltitudeMetres) downSpeed = -profile.LandingLowAltitudeSpeedRules[i].TargetDownSpeedMps;
        }
        if (touchdownSpeed > 0 && altitude < 20.0)
        {
            // The blend weight is 0 at 20 m and 1 at 5 m and below. At 12.5 m it is 0.5, averaging
            // the scheduled speed with −touchdownSpeed.
            double w = System.Math.Clamp((20.0 - altitude) / 15.0, 0, 1);
            downSpeed = downSpeed * (1 - w) - touchdownSpeed * w;
        }
        return downSpeed;
    }

    /// <summary>
    /// Stop-floor blend weight: zero while the required braking is up to a quarter of what the vessel can
    /// brake, full from half of it.
    /// </summary>
    private const double StopFloorStartShare = 0.25;
    private const double StopFloorFullShare = 0.5;

    /// <summary>
    /// Share of the clearance the stop is planned over, and the smallest clearance assumed.
    /// </summary>
    private const double StopFloorClearanceFraction = 0.8;
    private const double StopFloorMinClearanceMetres = 0.1;

    /// <summary>
    /// Downward speeds here are positive, so callers pass the negated radial speed. The braking
    /// needed is (v² − vf²) / (2 · 0.8 · clearance), with clearance floored at 0.1 m. Example: v =
    /// 10, vf = 2 and clearance 20 m give 96 / 32 = 3 m/s². With 8 m/s² of braking the share is
    /// 0.375 and the weight is 0.5, so the result lies halfway between the scheduled value and 3.
    /// With no braking margin (brakingAccel ≤ 0) the weight is always 1.
    /// </summary>
    internal static double StopFloorAccel(double downSpeed, double finalDownSpeed, double clearance, double brakingAccel, double scheduledAccel)
    {
        if (downSpeed <= finalDownSpeed) return scheduledAccel;
        double required = (downSpeed * downSpeed - finalDownSpeed * finalDownSpeed)
                          / (2.0 * StopFloorClearanceFraction * System.Math.Max(clearance, StopFloorMinClearanceMetres));
        if (required <= scheduledAccel) return scheduledAccel;
        double ahead = brakingAccel > 0 ? required / brakingAccel : double.PositiveInfinity;
        double weight = System.Math.Clamp((ahead - StopFloorStartShare) / (StopFloorFullShare - StopFloorStartShare), 0, 1);
        return scheduledAccel + weight * (required - scheduledAccel);
    }

    /// <summary>
    /// Ascent pitch from the body's transfer profile: linear between altitude breakpoints, blending up to
    /// the late-ascent target as apoapsis approaches the parking altitude.
    /// </summary>
    internal static double AscentPitchRadians(
        in TransferLandingBodyProfile profile, double altitude, double apoapsisAlt,
        double highAltitudePitchTargetDeg)
    {
        var pitchProfile = profile.AscentPitchProfile;
        if (pitchProfile.Count == 0) return 0;
        // The breakpoints must be in ascending altitude. Below the first one, its pitch holds.
        if (altitude <= pitchProfile[0].AltitudeMetres) return pitchProfile[0].PitchDeg * System.Math.PI / 180.0;
        for (int i = 1; i < pitchProfile.Count; ++i)
        {
            PitchPoint p0 = pitchProfile[i - 1];
            PitchPoint p1 = pitchProfile[i];
            if (altitude <= p1.AltitudeMetres)
            {
                double span = p1.AltitudeMetres - p0.AltitudeMetres;
                // A zero-width segment jumps straight to the upper point's pitch.
                double t = span > 1e-6 ? (altitude - p0.AltitudeMetres) / span : 1.0;
                return LerpDeg(p0.PitchDeg, p1.PitchDeg, t);
            }
        }
        PitchPoint last = pitchProfile[^1];
        // Past the last breakpoint, pitch blends by apoapsis over parking altitude. Example: a 40
        // km apoapsis with an 80 km parking altitude gives u = 0.5.
        double u = System.Math.Clamp(apoapsisAlt / System.Math.Max(1.0, profile.ParkingApoapsisAltMetres), 0.0, 1.0);
        return LerpDeg(last.PitchDeg, highAltitudePitchTargetDeg, u);
    }

    /// <summary>
    /// Ascent thrust-acceleration ask: dynamic-pressure bands first, then altitude bands, then the profile default.
    /// </summary>
    internal static double AscentTargetThrustAccel(Vessel vessel, in Telemetry t, in TransferLandingBodyProfile profile)
    {
        double density = vessel.PrimaryBody.Atmosphere?.DensityAtAltitude(t.AltitudeSeaLevel) ?? 0.0;
        double q = 0.5 * density * t.Speed * t.Speed;
        var pressure = profile.DynamicPressureAccelRules;
        for (int i = 0; i < pressure.Count; ++i)
        {
            // The first matching band wins, so pressure bands go from the highest threshold down.
            // Without an atmosphere q is 0.
            if (q > pressure[i].AbovePa) return pressure[i].TargetAccelMps2;
        }
        var alt = profile.AscentAltitudeAccelRules;
        for (int i = 0; i < alt.Count; ++i)
        {
            // Altitude bands are taken lowest threshold first for the same reason.
            if (t.AltitudeSeaLevel < alt[i].BelowAltitudeMetres) return alt[i].TargetAccelMps2;
        }
        return profile.AscentDefaultTargetAccelMps2;
    }

    private static double LerpDeg(double a, double b, double t)
        => (a + (b - a) * System.Math.Clamp(t, 0.0, 1.0)) * System.Math.PI / 180.0;

    /// <summary> Unit vector along the orbital velocity; the current nose direction when nearly at rest. </summary>
    public static Vec2D Prograde(Vessel vessel) => Prograde(vessel, vessel.State.Velocity);

    public static Vec2D Retrograde(Vessel vessel) => -Prograde(vessel);

    /// <summary> Prograde along the world's navigation velocity for the vessel. </summary>
    public static Vec2D Prograde(Vessel vessel, WorldState world) => Prograde(vessel, world.NavigationVelocity(vessel));

    public static Vec2D Retrograde(Vessel vessel, WorldState world) => -Prograde(vessel, world);

    /// <summary>
    /// The squared threshold of 1e-6 means speeds under 1 mm/s fall back to the nose direction.
    /// </summary>
    private static Vec2D Prograde(Vessel vessel, Vec2D velocity)
        => velocity.LengthSquared > 1e-6
            ? velocity.Normalized()
            : FlightOrientation.NoseDirection(VesselControlFrame.NoseAngle(vessel));

    /// <summary> Nose direction pitched <paramref name="pitchRadians"/> from up toward the local eastward direction. </summary>
    public static Vec2D NoseForPitch(Vec2D position, double pitchRadians)
    {
        Vec2D up = position.Normalized();
        // This uses the same fallback as TelemetryOf when the position has no usable direction.
        if (up.LengthSquared < 1e-12) return new Vec2D(0, -1);
        Vec2D eastward = new(-up.Y, up.X);
        // Pitch 0 is local up. Positive pitch leans toward up rotated by +90°.
        return up * System.Math.Cos(pitchRadians) + eastward * System.Math.Sin(pitchRadians);
    }

    /// <summary> Nose angle of a direction vector. </summary>
    public static double AngleForNose(Vec2D nose) => nose.NoseAngle();

    public static double NormalizeAngle(double a)
    {
        if (!double.IsFinite(a)) return 0;
        // IEEERemainder yields a value in [−π, π], and the next line maps −π to +π. The result is
        // in (−π, π], and non-finite input returns 0.
        double wrapped = System.Math.IEEERemainder(a, System.Math.Tau);
        if (wrapped > System.Math.PI) wrapped -= System.Math.Tau;
        if (wrapped <= -System.Math.PI) wrapped += System.Math.Tau;
        return wrapped;
    }

    public static double AttitudeErrorTo(Vessel vessel, Vec2D desiredNose)
    {
        // A zero-length desired nose reports no error, so ignition checks pass on attitude alone.
        if (desiredNose.LengthSquared < 1e-12) return 0;
        return NormalizeAngle(AngleForNose(desiredNose.Normalized()) - VesselControlFrame.NoseAngle(vessel));
    }

    /// <summary>
    /// Steers the nose toward <paramref name="desiredNose"/>, with yaw RCS added by the attitude controller, and
    /// returns the attitude error (rad) seen this step.
    /// </summary>
    public static double HoldNose(Vessel vessel, ControlInput input, Vec2D desiredNose)
    {
        double error = AttitudeErrorTo(vessel, desiredNose);
        GuidanceAttitudeCommand pilot = GuidanceAttitudeController.Hold(
            error, vessel.State.AngularVelocity, vessel.State.RcsEnabled,
            0.48, 2.2, 0.34, 0.012, 0.018, 0.35);
        input.Rotation = pilot.Rotation;
        input.RcsYaw = pilot.RcsYaw;
        return error;
    }

    /// <summary>
    /// Main engine ignition is allowed only when the nose is already roughly on the burn axis and the airframe
    /// is not still spinning.
    /// </summary>
    public static bool CanIgniteForAttitude(Vessel vessel, Vec2D desiredNose, double maxErrorRad = DefaultBurnAttitudeMaxErrorRad)
    {
        double error = System.Math.Abs(AttitudeErrorTo(vessel, desiredNose));
        double spin = System.Math.Abs(vessel.State.AngularVelocity);
        return error <= maxErrorRad && spin <= BurnIgnitionMaxSpinRadPerSec;
    }

    /// <summary> The engine turns on at the current setting — idempotent. </summary>
    public static void SetEngineOn(Vessel vessel, ControlInput input)
    {
        // The toggle flips engine state, so it is set only when the engine is off. Otherwise a
        // repeat call would shut the engine down.
        if (!vessel.State.EngineOn) input.EngineToggle = true;
    }

    /// <summary> Ensure RCS steering thrusters are on for attitude control; toggles only when currently off. </summary>
    public static void EnsureRcs(Vessel vessel, ControlInput input)
    {
        if (!vessel.State.RcsEnabled) input.RcsToggle = true;
    }

    /// <summary> Engine off: zero throttle plus a forced cut. </summary>
    public static void SetEngineOff(ControlInput input)
    {
        // This cuts by force rather than toggling, so it works whatever the current engine state.
        input.ThrottleAbsolute = 0;
        input.EngineForceOff = true;
    }

    public static void SetThrottle(ControlInput input, double throttle)
        => input.ThrottleAbsolute = System.Math.Clamp(throttle, 0, 1);

    /// <summary>
    /// Throttle for a requested forward acceleration, never below <paramref name="minThrottle"/> and never above full.
    /// </summary>
    public static void SetThrottleForAccel(Vessel vessel, ControlInput input, double targetAccel, double minThrottle)
        => SetThrottle(input, System.Math.Clamp(ThrottleForAccel(vessel, targetAccel), minThrottle, 1));

    /// <summary>
    /// Throttle level that delivers <paramref name="targetAccel"/> m/s² on the current body and mass, unclamped;
    /// zero when throttling can't change the thrust.
    /// </summary>
    public static double ThrottleForAccel(Vessel vessel, double targetAccel)
    {
        // Example: a floor of 2000 N, full thrust of 10000 N, mass 1000 kg and a target of 5 m/s²
        // give (5000 − 2000)/8000 = 0.375. The result can be negative or above 1.
        AmbientAir air = Air(vessel);
        // Thrust delivered regardless of throttle; the throttle only spans the rest up to full thrust.
        double floor = VesselFuel.UnstoppableThrust(vessel, air);
        double span = VesselFuel.EffectiveThrust(vessel, air) - floor;
        // Written as !(span > 0), this also returns 0 when span is NaN.
        if (!(span > 0)) return 0;
        double force = targetAccel * System.Math.Max(1.0, VesselFuel.LiveMass(vessel));
        return (force - floor) / span;
    }

    /// <summary>
    /// Thrust the engines can deliver right now at full throttle.
    /// </summary>
    public static double AvailableThrust(Vessel vessel)
        => VesselFuel.EffectiveThrust(vessel, Air(vessel));

    /// <summary>
    /// Thrust the engines are delivering now — <see cref="VesselFuel.CurrentThrust"/>.
    /// </summary>
    public static double CurrentThrust(Vessel vessel)
        => VesselFuel.CurrentThrust(vessel, Air(vessel));

    private static AmbientAir Air(Vessel vessel)
        => AmbientAir.At(vessel.PrimaryBody, vessel.State.Position);

    // --- time warp ---

    /// <summary>
    /// Asks for a warp <paramref name="index"/> step and always records the ask for the watchdog. The level
    /// only changes when ship code owns the warp.
    /// </summary>
    public static void SetWarpIndex(FlightGuidanceContext context, int index)
    {
        // The ask is recorded before the ownership check, so the watchdog sees asks even when ship
        // code does not own the warp.
        context.WarpAsker?.NoteWarpAsk(index);
        if (!context.OwnsWarp) return;
        var tw = context.TimeWarp;
        int target = System.Math.Clamp(index, 0, tw.LastLevelIndex);
        // While real time was held last step, a zero ask keeps the commanded level, up to level 3.
        if (target == 0 && context.WarpAsker is { HeldRealTimeLastStep: true })
            target = System.Math.Min(tw.CommandedIndex, 3);
        while (tw.CommandedIndex > target) tw.StepDown();
        // Stepping down happens first. A negative commanded index after stepping down stops any
        // step up in this call.
        if (tw.CommandedIndex < 0) return;
        while (tw.CommandedIndex < target && tw.CanStepUp) tw.StepUp();
    }

    /// <summary>
    /// Picks a warp level for an upcoming event that is <paramref name="etaSeconds"/> away: as much as the
    /// remaining time comfortably allows, dropping to real time inside <paramref name="leadSeconds"/>.
    /// </summary>
    public static void WarpForEta(FlightGuidanceContext context, double etaSeconds, double leadSeconds)
    {
        // NaN or infinite etas, such as those from OrbitInfo.Empty, drop to real time.
        if (!double.IsFinite(etaSeconds) || etaSeconds <= leadSeconds)
        {
            SetWarpIndex(context, 0);
            return;
        }
        // Example: an eta of 700 s with a 60 s lead picks level 5. Any eta past the lead gets at
        // least level 3.
        int level = etaSeconds > 3600.0 ? 6 : etaSeconds > 600.0 ? 5 : etaSeconds > 120.0 ? 4 : 3;
        SetWarpIndex(context, level);
    }

    // --- staging assessment ---

    /// <summary>
    /// What the grid can do right now about thrust.
    /// </summary>
    public enum ThrustSupply : byte
    {
        /// <summary>the engines can deliver force right now</summary>
        Available,
        /// <summary>no thrust, but a separator is left: stage</summary>
        StageNext,
        /// <summary>an engine with fuel is disabled: re-enabling it is a separate command</summary>
        EnginesDisabled,
        /// <summary>no thrust and nothing to stage: exhausted</summary>
        Exhausted,
    }

    /// <summary>
    /// No thrust, no fueled disabled engine and nothing left to stage.
    /// </summary>
    public static bool IsOutOfFuel(Vessel vessel) => AssessThrust(vessel) == ThrustSupply.Exhausted;

    /// <summary>
    /// The thrust assessment as a script outcome: <c>null</c> when the grid can still thrust or stage.
    /// A fueled but disabled engine reports <see cref="GuidanceOutcome.LostControl"/>. Callers that do their
    /// own staging (<paramref name="allowStaging"/> false) also see "no thrust" when only a stage is left.
    /// </summary>
    public static GuidanceOutcome? NoThrustOutcome(Vessel vessel, bool allowStaging = true)
    {
        switch (AssessThrust(vessel))
        {
            case ThrustSupply.Exhausted:
                return GuidanceOutcome.InsufficientFuel;
            case ThrustSupply.StageNext when !allowStaging:
                return GuidanceOutcome.InsufficientFuel;
            case ThrustSupply.EnginesDisabled:
                return GuidanceOutcome.LostControl;
            default:
                return null;
        }
    }

    /// <summary>
    /// What the grid can deliver right now: thrust, a fueled disabled engine, a stage to fire, or nothing.
    /// </summary>
    public static ThrustSupply AssessThrust(Vessel vessel)
    {
        // A fueled disabled engine is checked before separators. It reports EnginesDisabled even
        // when a stage is still left.
        if (VesselFuel.CanThrust(vessel)) return ThrustSupply.Available;
        if (HasFueledDisabledEngine(vessel)) return ThrustSupply.EnginesDisabled;
        if (!HasSeparator(vessel)) return ThrustSupply.Exhausted;
        return ThrustSupply.StageNext;
    }

    public const double DryStageCooldownSeconds = 1.5;

    /// <summary>
    /// Pulses the next separator when the engine is on yet nothing delivers thrust. Returns true when a stage was
    /// actually requested, so callers can exit the current stage instead of dithering throttle forever.
    /// </summary>
    public static bool TryStageDry(WorldState world, ControlInput input, Vessel vessel, ref double cooldownUntil)
    {
        // The cooldown keeps the separator from being pulsed again on the following steps. The
        // earlier stage may not have taken effect yet.
        if (world.SimTime < cooldownUntil) return false;
        // Cheap state checks run before the part scan in AssessThrust.
        if (!vessel.State.EngineOn || vessel.State.Throttle <= 0.01) return false;
        if (AssessThrust(vessel) != ThrustSupply.StageNext) return false;
        input.StageNextSeparator = true;
        cooldownUntil = world.SimTime + DryStageCooldownSeconds;
        return true;
    }

    /// <summary> Any part on this grid acts as a separator. </summary>
    public static bool HasSeparator(Vessel vessel)
    {
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null) return false;
        for (int i = 0; i < bp.Parts.Count; ++i)
        {
            if (PartCatalog.Resolve(bp.Parts[i])?.ActsAsSeparator == true) return true;
        }
        return false;
    }

    /// <summary>
    /// A disabled engine that is not covered, not lit by a pending stage, and still has fuel.
    /// </summary>
    public static bool HasFueledDisabledEngine(Vessel vessel)
    {
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null) return false;
        VesselState state = vessel.State;
        // An empty disabled set skips the blueprint scan entirely.
        if (state.DisabledEngineIds.Count == 0) return false;
        var units = VesselBlueprintRuntimeInfo.Of(bp).PropulsionParts;
        for (int i = 0; i < units.Count; ++i)
        {
            string id = units[i].Part.InstanceId;
            if (!state.DisabledEngineIds.Contains(id)) continue;
            if (VesselFuel.IsEngineCovered(bp, state, id)) continue;
            // An engine a pending stage will light doesn't count as disabled.
            if (IgnitedByPendingStage(vessel, id)) continue;
            if (VesselFuel.EngineHasFuel(vessel, id)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when some stage lists <paramref name="partId"/> and doesn't hold it off.
    /// </summary>
    private static bool IgnitedByPendingStage(Vessel vessel, string partId)
    {
        foreach (var stage in vessel.Stages)
        {
            var ids = stage.PartIds;
            for (int p = 0; p < ids.Count; ++p)
            {
                if (!string.Equals(ids[p], partId, StringComparison.Ordinal)) continue;
                // An off entry ends the search only within this stage. Later stages listing the
                // part are still checked.
                if (stage.IsOff(partId)) break;
                return true;
            }
        }
        return false;
    }

    /// <summary> Lowest safe periapsis altitude above the body's surface radius. </summary>
    public static double SafePeriapsisAltitude(CelestialBody body)
        => body.MinSafeManeuverRadius - body.Radius;

    // --- landing legs ---

    /// <summary>
    /// Deploy the next undeployed landing leg that can be toggled. Returns true when such a leg exists (its
    /// toggle is queued unless another toggle already is); false when no leg part is eligible.
    /// </summary>
    public static bool DeployNextLandingLeg(Vessel vessel, ControlInput input)
    {
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null) return false;
        for (int i = 0; i < bp.Parts.Count; ++i)
        {
            GridPart part = bp.Parts[i];
            if (vessel.State.DeployedDeployableIds.Contains(part.InstanceId)) continue;
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Deploy == null || !def.Tags.Contains("landingLegs")) continue;
            if (!PilotCommandResolver.CanToggleDeployable(vessel, part.InstanceId)) continue;
            // Only one deployable toggle fits per input, so an earlier queued toggle is kept. The
            // leg still counts as found.
            if (input.ToggleDeployableInstanceId == null) input.ToggleDeployableInstanceId = part.InstanceId;
            return true;
        }
        return false;
    }

    /// <summary>Zero the body-frame steering axes.</summary>
    public static void ClearHeldSteering(ControlInput input)
    {
        input.Rotation = 0;
        input.RcsYaw = 0;
    }
}
