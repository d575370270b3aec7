/*
 * Works out whether a vessel's suspension wheels are turning and how fast, and shapes a wheel
 * sound from that: pitch, a start/stop envelope, a low-pass cutoff and a matching volume dip. For
 * reads the rigid-body velocity at each axle when wheel drive is active, and otherwise infers
 * speed from throttle. TargetPitch takes Motion's speed fraction and drive flag, and AdvancePitch
 * moves towards such a target at a bounded rate. The cutoff from AdvanceHighCut is the input of
 * CoastVolumeAttenuationDb, so the dip follows the filter.
 */
using Maths = GarleZa.Core.Maths;
using Sim = GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

public static class WheelAudioMix
{
    public readonly record struct Motion(
        bool Spinning,
        double SpeedFraction,
        bool DriveCommanded);

    /// <summary>
    /// A drive servo asks for the wheel's nominal speed even while the blueprint
    /// has no propulsion, so command alone doesn't prove spinning wheels. Observe
    /// the actual grounded tyre axles and report the fastest of them. Commanded
    /// motion may additionally be inferred from throttle, but never when the
    /// vessel has no electric power to turn its declared wheel motors.
    /// </summary>
    public static Motion For(Sim.Vessel vessel, double wheelDriveInput)
    {
        // A remote vessel uses the input stored in its state instead of the argument.
        if (vessel.Remote)
            wheelDriveInput = vessel.State.WheelDriveInput;

        bool commanded = double.IsFinite(wheelDriveInput) &&
            Math.Abs(wheelDriveInput) > DriveInputEpsilon;
        var blueprint = vessel.Blueprint;
        if (blueprint is null ||
            !Sim.VesselKindPolicy.WheelsAreSuspension(vessel))
        {
            // The default has every field false or zero, so even a commanded drive is reported
            // here as not commanded.
            return default;
        }

        var runtime = Sim.VesselBlueprintRuntimeInfo.Of(blueprint);
        var wheels = runtime.Wheels;
        if (wheels.Count == 0)
            return default;

        double maximumSpeed = 0, maximumSpeedFraction = 0;
        // Measured axle motion is used while wheel drive is active; otherwise speed is estimated
        // only when drive is commanded, the vessel has no wings and it has electric power.
        if (vessel.State.WheelDriveActive)
        {
            MeasureGroundedWheels(vessel, wheels, ref maximumSpeed,
                ref maximumSpeedFraction);
        }
        else if (commanded &&
            !runtime.HasWings &&
            Sim.VesselPower.HasElectricPower(vessel))
        {
            double throttle = Math.Min(1, Math.Abs(wheelDriveInput));
            for (int wheelIndex = 0; wheelIndex < wheels.Count; wheelIndex++)
            {
                Sim.VesselBlueprintRuntimeInfo.WheelUnit wheel = wheels[wheelIndex];
                if (wheel.DriveTorqueNm <= 0 ||
                    vessel.State.DisabledWheelIds.Contains(wheel.InstanceId))
                {
                    continue;
                }

                // The estimate is throttle times each wheel's target speed, skipping wheels with
                // no drive torque or listed as disabled; the fraction is the throttle itself, so
                // an input of −0.5 gives 0.5.
                double speed = throttle * wheel.TargetSpeed;
                if (speed > maximumSpeed)
                    maximumSpeed = speed;
                if (throttle > maximumSpeedFraction)
                    maximumSpeedFraction = throttle;
            }
        }

        // Spinning needs more than 0.04 m/s at the fastest wheel.
        return new Motion(
            maximumSpeed > MovementThresholdMetresPerSecond,
            maximumSpeedFraction,
            commanded);
    }

    private static void MeasureGroundedWheels(
        Sim.Vessel vessel,
        IReadOnlyList<Sim.VesselBlueprintRuntimeInfo.WheelUnit> wheels,
        ref double maximumSpeed,
        ref double maximumSpeedFraction)
    {
        var state = vessel.State;
        double radius = state.Position.Length;
        // A position at or next to the origin gives no usable tangent, so nothing is measured.
        if (radius <= 1e-6 || !double.IsFinite(radius))
            return;

        // This is the unit vector perpendicular to the position.
        var surfaceTangent = new Maths.Vec2D(
            -state.Position.Y / radius,
            state.Position.X / radius);
        double cosine = Math.Cos(state.Angle);
        double sine = Math.Sin(state.Angle);
        var pose = Sim.VesselPoseSnapshot.For(vessel);
        // Axles are measured relative to the centre of mass, rotated by the same cosine and sine
        // as the axle points.
        Maths.Vec2D restCentreOfMass =
            Sim.VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        Maths.Vec2D rotatedRestCentreOfMass =
            restCentreOfMass.Rotated(cosine, sine);

        for (int wheelIndex = 0; wheelIndex < wheels.Count; wheelIndex++)
        {
            Sim.VesselBlueprintRuntimeInfo.WheelUnit wheel = wheels[wheelIndex];
            // On articulated vessels the axle moves with its part's pose; otherwise the rest
            // position is used.
            Maths.Vec2D axle = pose.HasArticulation
                ? pose.TransformBodyPoint(wheel.InstanceId, wheel.AxleRestBodyLocal)
                : wheel.AxleRestBodyLocal;
            Maths.Vec2D leverWorld = axle.Rotated(cosine, sine) - rotatedRestCentreOfMass;
            // This is the rigid-body point velocity v + ω × r in 2D: the lever turned a quarter
            // turn and scaled by angular velocity is added to the linear velocity.
            var axleVelocity = new Maths.Vec2D(
                state.Velocity.X - state.AngularVelocity * leverWorld.Y,
                state.Velocity.Y + state.AngularVelocity * leverWorld.X);
            // Only motion along the tangent counts, in either direction.
            double speed = Math.Abs(axleVelocity.Dot(surfaceTangent));
            if (!double.IsFinite(speed))
                continue;
            if (speed > maximumSpeed)
                maximumSpeed = speed;
            // Target speed is floored at 0.04 m/s so a zero target can't divide by zero; 3 m/s
            // against a 10 m/s target gives 0.3.
            double fraction = speed /
                Math.Max(wheel.TargetSpeed, MovementThresholdMetresPerSecond);
            if (fraction > maximumSpeedFraction)
                maximumSpeedFraction = fraction;
        }
    }

    public const double MovementThresholdMetresPerSecond = 0.04;
    public const double FullPitchSpeedFraction = 0.3;
    public const float MinimumPitchScale = 0.72f;
    public const float CoastMaximumPitchScale = 1.08f;
    public const float DriveMaximumPitchScale = 1.2f;
    public const double PitchRiseSeconds = 0.22;
    public const double PitchFallSeconds = 0.28;
    public const double StartFadeSeconds = 0.1;
    public const double StopFadeSeconds = 0.35;
    public const float CoastLowPassCutoffHz = 6500;
    public const float OpenLowPassCutoffHz = 11000;
    public const float CoastVolumeDipDb = -6;
    public const double HighCutEnterSeconds = 0.08;
    public const double HighCutExitSeconds = 0.04;
    /// <summary>
    /// Inputs of 0.001 or less in magnitude count as no command.
    /// </summary>
    private const double DriveInputEpsilon = 0.001;

    /// <summary>
    /// Compress low wheel speed into useful whine loudness while reaching full
    /// pitch at a third of the nominal ground speed.
    /// </summary>
    public static float TargetPitch(double speedFraction, bool driveCommanded)
    {
        if (!double.IsFinite(speedFraction) || speedFraction <= 0)
            return MinimumPitchScale;

        double loudness = Math.Clamp(speedFraction / FullPitchSpeedFraction, 0, 1);
        // Example: a fraction of 0.15 gives 0.5, which smoothsteps to 0.5, so drive yields 0.72 +
        // 0.48 × 0.5 = 0.96 and coasting yields 0.9.
        double smooth = loudness * loudness * (3 - 2 * loudness);
        float maximum = driveCommanded
            ? DriveMaximumPitchScale
            : CoastMaximumPitchScale;
        return (float)(MinimumPitchScale + (maximum - MinimumPitchScale) * smooth);
    }

    /// <summary>
    /// Pitch follows the wheel spin at a bounded rate, rising faster than it
    /// falls.
    /// </summary>
    public static float AdvancePitch(float current, float target, double deltaSeconds)
    {
        // Both values are clamped to the full drive pitch range, and non-finite values are reset
        // to the minimum.
        current = float.IsFinite(current)
            ? Math.Clamp(current, MinimumPitchScale, DriveMaximumPitchScale)
            : MinimumPitchScale;
        target = float.IsFinite(target)
            ? Math.Clamp(target, MinimumPitchScale, DriveMaximumPitchScale)
            : MinimumPitchScale;
        if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            return current;

        double time = target > current ? PitchRiseSeconds : PitchFallSeconds;
        // The whole 0.48 range is allowed per rise or fall time, with the step capped at 0.25 s;
        // an 11 ms rising step moves at most 0.48 × 0.011 / 0.22 = 0.024.
        float stepLimit =
            (DriveMaximumPitchScale - MinimumPitchScale) *
            (float)(Math.Min(deltaSeconds, 0.25) / time);
        return target > current
            ? Math.Min(target, current + stepLimit)
            : Math.Max(target, current - stepLimit);
    }

    /// <summary>
    /// This envelope is the short source/loop fade, including restarts inside
    /// the stop window.
    /// </summary>
    public static double AdvanceEnvelope(double current, bool spinning, double deltaSeconds)
    {
        current = double.IsFinite(current) ? Math.Clamp(current, 0, 1) : 0;
        if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            return current;

        // The target is 1 while spinning and 0 otherwise; AudioGain.Slew gets the start and stop
        // times and a step capped at 0.25 s.
        return AudioGain.Slew(
            current,
            spinning ? 1 : 0,
            Math.Min(deltaSeconds, 0.25),
            StartFadeSeconds,
            StopFadeSeconds);
    }

    public static double EnvelopeGain(double envelope)
    {
        envelope = double.IsFinite(envelope) ? Math.Clamp(envelope, 0, 1) : 0;
        // Smoothstep on the envelope: 0.25 gives 0.15625 and 0.5 gives 0.5.
        return envelope * envelope * (3 - 2 * envelope);
    }

    /// <summary>
    /// Moves the low-pass cutoff towards the coast or the open target. Never
    /// lerp in linear Hz; the cutoff changes at a fixed rate in log frequency.
    /// </summary>
    public static float AdvanceHighCut(float currentHz, bool enabled, double deltaSeconds)
    {
        currentHz = float.IsFinite(currentHz)
            ? Math.Clamp(currentHz, CoastLowPassCutoffHz, OpenLowPassCutoffHz)
            : CoastLowPassCutoffHz;
        // Enabled selects the lower coast cutoff of 6500 Hz; disabled opens to 11000 Hz.
        float target = enabled
            ? CoastLowPassCutoffHz
            : OpenLowPassCutoffHz;
        if (currentHz == target || !double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            return currentHz;

        double seconds = enabled ? HighCutEnterSeconds : HighCutExitSeconds;
        double current = Math.Log(currentHz);
        double destination = Math.Log(target);
        // The full span ln(11000/6500) ≈ 0.526 is crossed in 0.08 s when closing and 0.04 s when
        // opening. Opening from 6500 Hz with a 0.02 s step covers half the span and lands near
        // 8456 Hz.
        double maximumStep = Math.Log(OpenLowPassCutoffHz / CoastLowPassCutoffHz) *
            Math.Min(deltaSeconds, 0.25) / seconds;
        double remaining = Math.Abs(destination - current);
        // Returning the exact target prevents overshoot and lets the equality check above end
        // later calls early.
        if (maximumStep >= remaining)
            return target;
        return (float)Math.Exp(current + Math.Sign(destination - current) * maximumStep);
    }

    /// <summary>
    /// A fixed ear-test ceiling keeps the normal coast material about 6 dB
    /// quieter than the same material at the cut's Drive endpoint.
    /// </summary>
    public static float CoastVolumeAttenuationDb(float highCutHz)
    {
        highCutHz = float.IsFinite(highCutHz)
            ? Math.Clamp(highCutHz, CoastLowPassCutoffHz, OpenLowPassCutoffHz)
            : CoastLowPassCutoffHz;
        // Openness is the cutoff's log position between 6500 Hz (0) and 11000 Hz (1). 8456 Hz
        // gives about 0.5 and so a −3 dB dip, while 6500 Hz gives the full −6 dB.
        double openness = Math.Log(
            highCutHz / CoastLowPassCutoffHz) /
            Math.Log(OpenLowPassCutoffHz / CoastLowPassCutoffHz);
        return CoastVolumeDipDb * (float)(1 - openness);
    }
}
