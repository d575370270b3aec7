namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// How a draw piece is posed this frame: engine state, throttle, deploy fraction, power, gimbal,
/// control deflection, burn time and wheel spin.
/// </summary>
public readonly record struct PieceMotionInputs(
    bool EngineFiring,
    double Throttle,
    double DeployFraction,
    bool Powered,
    double GimbalAngle,
    double ControlDeflection = 0.0,
    double BurnSeconds = double.NaN,
    double WheelSpin = 0.0)
{
    /// <summary>
    /// Engine firing at full throttle, fully deployed and powered, with zero gimbal. Control
    /// deflection and wheel spin stay 0 and BurnSeconds stays NaN.
    /// </summary>
    public static PieceMotionInputs AllActive =>
        new(true, 1.0, 1.0, true, 0.0);
}
