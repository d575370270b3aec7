namespace GarleZa.Core.Sim;

/// Player attitude-hold actuator inputs.
public readonly record struct GuidanceAttitudeCommand(
    double Rotation,
    double RcsYaw,
    double TargetAngularVelocity);

/// Actuator-agnostic SAS attitude hold. Throttle-limited RCS uses the same
/// controller as gimbaled engines; caller-provided angular acceleration and
/// integration step size give normal ship thrusters accurate lead-angle and
/// kill-rotation response. Omit them for the original gimbal-style controller.
public static class GuidanceAttitudeController
{
    public const double DefaultMaxTargetRateRadPerSec = 0.48;
    public const double DefaultErrorTimeConstantSeconds = 2.2;
    public const double DefaultFullInputRateErrorRadPerSec = 0.34;
    public const double DefaultStopErrorRad = 0.012;
    public const double DefaultStopRateRadPerSec = 0.018;
    public const double DefaultRcsYawScale = 0.35;
    public const double SasMaxTargetRateRadPerSec = 0.8;
    public const double SasErrorTimeConstantSeconds = 1.25;
    public const double SasFullInputRateErrorRadPerSec = 0.24;
    public const double SasStopErrorRad = 0.004;
    public const double SasStopRateRadPerSec = 0.01;
    public const double SasRcsYawScale = 0.65;
    public const double SasRcsDeadbandEnterErrorRad = 0.5 * Math.PI / 180d;
    public const double SasRcsDeadbandExitErrorRad = 1.0 * Math.PI / 180d;
    public const double SasRcsDeadbandEnterRateRadPerSec = 0.001;
    public const double SasVelocityTrackingMinSpeed = 1.0;
    public const double SasVelocityFlipConfidenceSpeed = 5.0;
    public const double SasVelocityAbruptChangeRad = Math.PI / 2d;
    public const double BrakingAuthorityFraction = 0.8;
    public const double MaxStoppingLeadRad = 9d * Math.PI / 10d;

    public static double ShortestAngleError(double target, double current)
    {
        if (!double.IsFinite(target) || !double.IsFinite(current)) return 0;
        // C# % keeps the dividend's sign, so a negative remainder is wrapped up. Target 0.1 and
        // current 2π − 0.1 give 0.2. The result lies in [−π, π).
        double delta = (target - current + Math.PI) % (2 * Math.PI);
        if (delta < 0) delta += 2 * Math.PI;
        return delta - Math.PI;
    }

    /// Deadband hysteresis: the deadband is entered only when both the error
    /// and the angular rate are small, and left only once the error grows past
    /// the wider exit threshold.
    public static bool UpdateSasRcsDeadband(bool wasActive, double angleError, double angularVelocity)
    {
        if (!double.IsFinite(angleError) || !double.IsFinite(angularVelocity)) return false;
        double absError = Math.Abs(angleError);
        // While active, the rate is ignored and only the wider 1° exit bound applies, so an error
        // near 0.5° does not toggle each step.
        return wasActive
            ? absError <= SasRcsDeadbandExitErrorRad
            : absError <= SasRcsDeadbandEnterErrorRad
              && Math.Abs(angularVelocity) <= SasRcsDeadbandEnterRateRadPerSec;
    }

    public static GuidanceAttitudeCommand Hold(
        double angleError,
        double angularVelocity,
        bool rcsEnabled,
        double maxTargetRateRadPerSec = DefaultMaxTargetRateRadPerSec,
        double errorTimeConstantSeconds = DefaultErrorTimeConstantSeconds,
        double fullInputRateErrorRadPerSec = DefaultFullInputRateErrorRadPerSec,
        double stopErrorRad = DefaultStopErrorRad,
        double stopRateRadPerSec = DefaultStopRateRadPerSec,
        double rcsYawScale = DefaultRcsYawScale,
        double angularAccelerationPerInput = double.NaN,
        double controlStepSeconds = double.NaN,
        double setpointAngularVelocity = 0,
        double trimRotation = 0)
    {
        if (!double.IsFinite(angleError) || !double.IsFinite(angularVelocity))
            return new GuidanceAttitudeCommand(0, 0, 0);
        if (!double.IsFinite(setpointAngularVelocity)) setpointAngularVelocity = 0;

        double relativeRate = angularVelocity - setpointAngularVelocity;
        // This is the rate change from full input over one step. The NaN defaults make it NaN,
        // which selects the uncalibrated path.
        double rateStep = angularAccelerationPerInput * controlStepSeconds;
        bool calibratedAuthority = double.IsFinite(rateStep) && rateStep > 1e-9;
        // Trim applies only with calibrated authority; the uncalibrated path is centered on zero.
        double neutral = calibratedAuthority && double.IsFinite(trimRotation)
            ? trimRotation
            : 0;
        // The stop window applies only to a zero setpoint. A ship that cannot brake before the
        // target keeps steering instead of coasting through.
        if (setpointAngularVelocity == 0
            && Math.Abs(angleError) <= Math.Abs(stopErrorRad)
            && Math.Abs(relativeRate) <= Math.Abs(stopRateRadPerSec)
            && CanStopBeforeTarget(angleError, angularVelocity, angularAccelerationPerInput))
        {
            // With calibrated authority, cancel the residual rate in one step around trim: ω 0.005
            // with rate step 0.02 and no trim gives −0.25.
            if (calibratedAuthority && (angularVelocity != 0 || neutral != 0))
            {
                double damping = Math.Clamp(-angularVelocity / rateStep + neutral, -1, 1);
                double dampingYaw = rcsEnabled
                    ? damping * Math.Clamp(Math.Abs(rcsYawScale), 0, 1)
                    : 0;
                return new GuidanceAttitudeCommand(damping, dampingYaw, 0);
            }
            return new GuidanceAttitudeCommand(0, 0, 0);
        }

        // Outside the stop window, track the requested setpoint plus the rate
        // that recenters the attitude error.
        double inputRate = Math.Max(SasStopRateRadPerSec, Math.Abs(fullInputRateErrorRadPerSec));
        double targetAngularVelocity = setpointAngularVelocity + TargetAngularVelocity(
            angleError,
            maxTargetRateRadPerSec,
            errorTimeConstantSeconds,
            angularAccelerationPerInput);
        double rateError = targetAngularVelocity - angularVelocity;
        double rotation = calibratedAuthority
            ? Math.Clamp(rateError / rateStep + neutral, -1, 1)
            : Math.Clamp(rateError / inputRate, -1, 1);

        // Without calibrated authority, suppress a converged sub-pulse residual
        // instead of hunting forever.
        if (!calibratedAuthority && Math.Abs(rotation) < SasRcsDeadbandEnterRateRadPerSec)
            rotation = 0;
        double rotationYaw = rcsEnabled
            ? rotation * Math.Clamp(Math.Abs(rcsYawScale), 0, 1)
            : 0;
        return new GuidanceAttitudeCommand(rotation, rotationYaw, targetAngularVelocity);
    }

    /// Proportional intent limited by a bang-bang stopping envelope.
    /// The proportional rate is capped by the angular velocity whose braking
    /// angle, at a fraction of the actuator's angular acceleration, fits in the
    /// current error. Omitting acceleration preserves the proportional-only law.
    public static double TargetAngularVelocity(
        double angleError,
        double maxTargetRateRadPerSec = DefaultMaxTargetRateRadPerSec,
        double errorTimeConstantSeconds = DefaultErrorTimeConstantSeconds,
        double angularAcceleration = double.NaN)
    {
        if (!double.IsFinite(angleError)) return 0;
        // These floors stop a zero argument from dividing by zero or stalling the target rate.
        double maxRate = Math.Max(SasStopRateRadPerSec, Math.Abs(maxTargetRateRadPerSec));
        double timeConstant = Math.Max(0.1, Math.Abs(errorTimeConstantSeconds));
        double proportional = Math.Clamp(angleError / timeConstant, -maxRate, maxRate);
        if (!double.IsFinite(angularAcceleration) || angularAcceleration <= 0)
            return proportional;

        double authority = BrakingAuthorityFraction * angularAcceleration;
        double decelerationClock = authority * timeConstant;
        // Solves v²/(2a) + τv = |e| for v, where a is the braked acceleration and τ the time
        // constant, so braking distance plus one time constant of travel fits the error. E.g.
        // acceleration 1, τ 1.25 and error 0.5 give sqrt(1.8) − 1 ≈ 0.34 rad/s, below the 0.4
        // proportional rate.
        double stoppingEnvelope = Math.Sqrt(2 * authority * Math.Abs(angleError)
            + decelerationClock * decelerationClock) - decelerationClock;
        return Math.CopySign(Math.Min(Math.Abs(proportional), stoppingEnvelope), proportional);
    }

    /// Signed angle passed while stopping under the actuator's ±1 command
    /// envelope: v|v| / (1.6a) plus one control interval of motion.
    public static double StoppingAngle(
        double angularVelocity,
        double angularAcceleration,
        double controlStepSeconds)
    {
        if (!double.IsFinite(angularVelocity) || !double.IsFinite(angularAcceleration)
            || angularAcceleration <= 0)
            return 0;
        double step = double.IsFinite(controlStepSeconds) && controlStepSeconds > 0
            ? controlStepSeconds
            : 0;
        double rate = Math.Abs(angularVelocity);
        // E.g. rate 0.4, acceleration 0.5 and step 0.1 give 0.2 + 0.04 = 0.24 rad. A missing step
        // adds nothing.
        return Math.CopySign(rate * rate / (1.6 * angularAcceleration) + rate * step,
            angularVelocity);
    }

    public static bool CanStopBeforeTarget(
        double angleError,
        double angularVelocity,
        double angularAcceleration)
    {
        // Moving away from the target, holding still, or sitting exactly on it can always stop in
        // time.
        if (angleError * angularVelocity <= 0) return true;
        // Without a known acceleration this check never blocks the stop window.
        if (!double.IsFinite(angularAcceleration) || angularAcceleration <= 0) return true;
        // 1.6 is 2 × BrakingAuthorityFraction, so this is v² ≤ 2(0.8a)|e|, the same braking budget
        // the envelope uses.
        return angularVelocity * angularVelocity <= 1.6 * angularAcceleration * Math.Abs(angleError);
    }

    public static GuidanceAttitudeCommand SasHold(
        double angleError,
        double angularVelocity,
        bool rcsAvailable,
        double angularAccelerationPerInput = double.NaN,
        double controlStepSeconds = double.NaN,
        double setpointAngularVelocity = 0,
        double trimRotation = 0) =>
        Hold(angleError, angularVelocity, rcsAvailable,
            maxTargetRateRadPerSec: SasMaxTargetRateRadPerSec,
            errorTimeConstantSeconds: SasErrorTimeConstantSeconds,
            fullInputRateErrorRadPerSec: SasFullInputRateErrorRadPerSec,
            stopErrorRad: SasStopErrorRad,
            stopRateRadPerSec: SasStopRateRadPerSec,
            rcsYawScale: SasRcsYawScale,
            angularAccelerationPerInput: angularAccelerationPerInput,
            controlStepSeconds: controlStepSeconds,
            setpointAngularVelocity: setpointAngularVelocity,
            trimRotation: trimRotation);

    /// Nose angle for a burn vector, or null when the burn is below the
    /// minimum delta-v.
    public static double? BurnAngle(Maths.Vec2D burn, double minDeltaV)
    {
        double length = burn.Length;
        if (!double.IsFinite(length) || length < minDeltaV) return null;
        return burn.NoseAngle();
    }

    /// SAS prograde/retrograde target angle. While the velocity is still slow,
    /// an abrupt jump away from the previous target is rejected.
    public static double? SasVelocityTrackingAngle(
        Maths.Vec2D velocity, bool retrograde, double previousTargetAngle)
    {
        // Speeds below 1.0 give no target, so null means either too slow or a rejected jump.
        double? candidate = BurnAngle(retrograde ? -velocity : velocity, 1.0);
        if (candidate is not double target) return null;

        // At speed 3, a new target more than π/2 from the previous one is rejected. From speed 5
        // up, any jump is accepted.
        if (velocity.LengthSquared < SasVelocityFlipConfidenceSpeed * SasVelocityFlipConfidenceSpeed
            && Math.Abs(ShortestAngleError(target, previousTargetAngle)) > SasVelocityAbruptChangeRad)
            return null;
        return target;
    }
}
