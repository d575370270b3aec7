using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public sealed class BodyInterceptPrediction
{
    /// <summary>
    /// A plain field, because an init accessor cannot be used on the copy after construction.
    /// </summary>
    private double _burnTime;

    public required double BurnTime
    {
        get => _burnTime;
        init => _burnTime = value;
    }

    /// <summary>
    /// Returns a copy at a different burn time.
    /// </summary>
    internal BodyInterceptPrediction WithBurnTime(double burnTime)
    {
        // MemberwiseClone is shallow, so TransferOrbit, Objective and other reference members are
        // shared with the original.
        var copy = (BodyInterceptPrediction)MemberwiseClone();
        copy._burnTime = burnTime;
        return copy;
    }

    public required Vec2D BurnPosition { get; init; }

    public required double EncounterTime { get; init; }

    public required Vec2D EncounterPosition { get; init; }

    public required Vec2D TargetPosition { get; init; }

    public required double MissDistance { get; init; }

    public required bool InSoi { get; init; }

    public double? BurnDeltaV { get; init; }

    /// <summary>World-space burn position on the <b>proxy</b> intercept, not the target's primary one.</summary>
    public Vec2D? ProxyBurnWorldPosition { get; init; }

    public string? ProxyBodyId { get; init; }

    /// <summary>
    /// The transfer orbit this intercept leaves the ship on, when there is one.
    /// </summary>
    public KeplerianElements? TransferOrbit { get; init; }

    /// <summary>Degrees on the transfer at arrival.</summary>
    public double TransferArrivalTrueAnomaly { get; init; }

    /// <summary>
    /// The burn objective for this intercept.
    /// </summary>
    public BurnObjective Objective { get; init; }

    private bool _isCourseCorrection;

    public bool IsCourseCorrection
    {
        get => _isCourseCorrection;
        init => _isCourseCorrection = value;
    }

    internal BodyInterceptPrediction AsCorrection()
    {
        // Every other member is carried over unchanged. Only the correction flag is set.
        var copy = (BodyInterceptPrediction)MemberwiseClone();
        copy._isCourseCorrection = true;
        return copy;
    }
}
