namespace GarleZa.Core.Hud;

/// <summary>
/// The beginner-facing interpretation of a measured approach: a cue for each aspect, the overall cue,
/// and the numbers they were judged from.
/// </summary>
public readonly record struct DockingAssessment(
    DockingCue Closing,
    DockingCue Lateral,
    DockingCue Alignment,
    DockingCue Overall,
    double SafeClosingSpeed,
    double SecondsToContact,
    double PredictedMiss);

/// <summary>
/// The distance bands and limits an approach is judged by.
/// </summary>
public static class DockingApproach
{
    public const double WarningRangeMetres = 25.0;
    public const double JudgeRangeMetres = 50.0;

    /// <summary>
    /// The safe closing speed for an assessed docking, in metres per second: the square root of
    /// 1.2 multiplied by distance, and no less than three metres per second beyond 2.5 metres.
    /// </summary>
    public static double SafeClosingSpeed(double distance)
    {
        // Negative and NaN distances both give NaN.
        if (!(distance >= 0)) return double.NaN;
        var speed = Math.Sqrt(1.2 * distance);
        // At 2.5 m the speed is √3 ≈ 1.73, so Min never binds there. Just beyond 2.5 m it jumps to
        // 3.0, and √(1.2d) only passes 3 after 7.5 m.
        return distance <= 2.5 ? Math.Min(speed, 3.0) : Math.Max(speed, 3.0);
    }

    /// <summary>
    /// Interprets one measurement.
    ///
    /// <para>The boundary itself is green: a value equal to its limit is nominal.</para>
    /// </summary>
    public static DockingAssessment Assess(in DockingSummary s)
    {
        if (!s.HasTarget || !double.IsFinite(s.Distance))
            return new(default, default, default, default, double.NaN, double.NaN, double.NaN);

        double distance = s.Distance;
        double safe = SafeClosingSpeed(distance);
        DockingCue closing = DockingCue.None;
        // Above 8 m/s is a Warning only inside 25 m; further out it is at worst a Caution. A speed
        // equal to the safe one is Nominal.
        if (double.IsFinite(s.ClosingSpeed))
            closing = s.ClosingSpeed > 8.0 && distance < WarningRangeMetres ? DockingCue.Warning
                        : s.ClosingSpeed > safe ? DockingCue.Caution
                        : DockingCue.Nominal;

        // A receding, nearly stopped or NaN closing speed gives no time to contact.
        double seconds = s.ClosingSpeed > 1e-6 ? distance / s.ClosingSpeed : double.NaN;
        double predictedMiss = double.NaN;
        DockingCue lateral = DockingCue.None;
        if (double.IsFinite(s.LateralOffset))
        {
            predictedMiss = s.LateralOffset;
            // For example, 0.2 m off, drifting at 0.05 m/s, 10 s out, misses by 0.7 m and is a
            // Caution.
            if (double.IsFinite(seconds) && double.IsFinite(s.LateralSpeed)) predictedMiss += s.LateralSpeed * seconds;
            // Judged only within range and between ports; further out the predicted miss is shown but
            // not graded.
            if (distance <= JudgeRangeMetres && s.UsesPorts)
            {
                lateral = Math.Abs(predictedMiss) <= 0.45 ? DockingCue.Nominal : DockingCue.Caution;
            }
        }

        var alignment = DockingCue.None;
        if (s.UsesPorts && double.IsFinite(s.AlignmentAngle))
        {
            alignment = s.Aligned ? DockingCue.Nominal : distance <= JudgeRangeMetres ? DockingCue.Caution : DockingCue.None;
        }

        // Worst keeps the higher enum value, so DockingCue must be declared in rising severity.
        var overall = Worst(closing, Worst(lateral, alignment));
        // A green overall needs every aspect graded. A Caution or Warning still shows when one
        // aspect is not graded.
        if (overall == DockingCue.Nominal && (lateral == DockingCue.None || alignment == DockingCue.None))
            overall = DockingCue.None;
        return new DockingAssessment(closing, lateral, alignment, overall, safe, seconds, predictedMiss);
    }

    private static DockingCue Worst(DockingCue a, DockingCue b) => a >= b ? a : b;
}
