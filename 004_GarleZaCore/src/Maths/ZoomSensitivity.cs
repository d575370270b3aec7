namespace GarleZa.Core.Maths;

/// Single source of truth for continuous-zoom sensitivity. Wheel steps and pinch
/// factors are raised to Gain; held-key zoom advances a fixed number of wheel
/// notches per second.
public static class ZoomSensitivity
{
    public const double Gain = 1.1;
    private const double BaseWheelStep = 1.25;
    private const double BasePinchExponent = 1.35;
    public const double PinchExponent = BasePinchExponent * Gain;
    public const double HeldKeyNotchesPerSecond = 6;

    /// <summary>
    /// A non-positive or non-finite factor means no zoom (1). For example, 2 gives about 2.14.
    /// </summary>
    public static double Magnify(double factor)
        => factor > 0 && double.IsFinite(factor) ? Math.Pow(factor, Gain) : 1;

    /// <summary>
    /// Direction is clamped to ±1. For example, half a second at direction 1 gives WheelStep cubed.
    /// </summary>
    public static double HeldKeyFactor(double direction, double seconds)
        => double.IsFinite(direction) && direction != 0 && double.IsFinite(seconds) && seconds > 0
            ? Math.Pow(WheelStep, Math.Clamp(direction, -1, 1) * HeldKeyNotchesPerSecond * seconds)
            : 1;

    /// <summary>
    /// About 1.278, which is 1.25 to the power 1.1.
    /// </summary>
    public static readonly double WheelStep = Math.Pow(BaseWheelStep, Gain);
}
