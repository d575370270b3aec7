namespace GarleZa.Core.Hud;

/// <summary>Live distance, range-rate, and conic closest approach against the designated target, where it can
/// answer. All the same clock the apses use, so the two advance together.</summary>
public struct RendezvousSummary
{
    /// <summary>
    /// When default-initialised, HasTarget is false and RelativeSpeed is zero, matching the
    /// no-target reading.
    /// </summary>
    public bool HasTarget;
    /// <summary>
    /// Current separation; RangeRate is its rate of change and is negative while closing.
    /// </summary>
    public double Distance;

    /// <summary>Range-rate in metres per second: negative is closing.</summary>
    public double RangeRate;

    /// <summary>The relative speed itself, direction-free: as a time-to-target denominator it does not
    /// blow up the way a straight range-rate division does at the zero crossing. Zero without a target.</summary>
    public double RelativeSpeed;

    /// <summary>
    /// When false, the closest approach could not be answered for this target.
    /// </summary>
    public bool HasClosestApproach;

    /// <summary>Conic closest approach to the target's orbit; not a collision model, just which of the two
    /// ellipses comes nearer, in distance and in time from now.</summary>
    public double ClosestApproachDistance;

    /// <summary>
    /// Seconds from now; ClosestApproachEvalTime gives the same moment on the absolute clock.
    /// </summary>
    public double TimeToClosestApproach;

    /// <summary>The absolute eval time the closest approach sits at, so an orbital pass can age by evaluating
    /// both bodies there per frame instead of countdown-decrementing.</summary>
    public double ClosestApproachEvalTime;

    /// <summary>Their relative speed at that moment, for the entry's collision read.</summary>
    public double RelativeSpeedAtClosestApproach;

    /// <summary>Where A and B sit in their own true-anomaly sweeps at that moment: B's angle against A's at
    /// the same clock is the conic phase. NaN when the target has no orbit or the closest approach is not
    /// answerable; not part of the rendezvous event precision.</summary>
    public double PhaseAngle;
}
