namespace GarleZa.Core.Sim;

/// <summary>
/// Converts a pilot's axis input and the current angular rate into a normalized command fraction that
/// drives the rate toward the demanded one. Without input and without damping the result is zero; with
/// damping a released axis brings the rotation back to rest. A correction that opposes the input fades
/// out as the input approaches full deflection.
/// </summary>
public static class PilotRateController
{
    public const double MaxManualTurnRateRadPerSec = 0.45;
    public const double FullInputRateErrorRadPerSec = 0.3;
    public const double FullHoldBlend = 0.2;
    public const double InputEpsilon = 0.001;

    public static double EffectiveAxis(double axis, double omega, bool damp = true,
        double maxRate = MaxManualTurnRateRadPerSec,
        double fullInputRateError = FullInputRateErrorRadPerSec)
    {
        // Non-finite input or rate yields no command.
        if (!double.IsFinite(axis) || !double.IsFinite(omega)) return 0;
        bool inputActive = Math.Abs(axis) > InputEpsilon;
        if (!inputActive && !damp) return 0;
        // The 0.01 floor avoids dividing by zero. Negative limits are used by magnitude.
        double m = Math.Max(0.01, Math.Abs(maxRate));
        double full = Math.Max(0.01, Math.Abs(fullInputRateError));
        // Example: axis 0.5 with defaults demands 0.225 rad/s. At rest that gives 0.225 / 0.3 =
        // 0.75.
        double desired = Math.Clamp(Math.Clamp(axis, -1, 1) * m, -m, m);
        double correction = Math.Clamp((desired - omega) / full, -1, 1);
        // A correction opposing the input fades out over the last 0.2 of deflection. Axis 0.9
        // halves it; full deflection removes it.
        if (inputActive && correction * axis < 0)
            correction *= Math.Clamp((1 - Math.Abs(axis)) / FullHoldBlend, 0, 1);
        // Tiny commands snap to zero so a settled axis reports exactly zero.
        if (Math.Abs(correction) < InputEpsilon) correction = 0;
        return correction;
    }
}
