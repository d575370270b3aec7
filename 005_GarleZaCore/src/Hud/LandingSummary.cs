namespace GarleZa.Core.Hud;

/// <summary>The headline's terms, labelled for their action: while the hoverslam cannot yet stop, the
/// suicide-burn altitude and its countdown are the live instruction. The same suicide-burn lead time drives
/// the message log's ignite advisory.</summary>
public struct LandingSummary
{
    /// <summary>
    /// When default-initialised this is false and every reading is zero, including TimeToImpact,
    /// which is then zero rather than infinity.
    /// </summary>
    public bool Available;
    public double AltitudeAboveGround;
    public double VerticalSpeed;
    public double HorizontalSpeed;

    /// <summary>Centripetal gravity below the ship, not net: what throttling (or cutting) reacts to.
    /// Equals <see cref="Gravity"/> when no centrifugal term is reported; also the denominator of
    /// <see cref="MaxAcceleration"/>'s hover ceiling.</summary>
    public double Gravity;

    /// <summary>Net gravity less centrifugal: the magnitude a freefalling ship is accelerating at, and the
    /// one the suicide-burn calculus stops against. Equals <see cref="Gravity"/> when unreported.</summary>
    public double EffectiveGravity;

    /// <summary>Seconds to ground contact at the current trajectory. Infinity is shown as --.</summary>
    public double TimeToImpact;

    /// <summary>The full engine set's acceleration at the measured mass: the ceiling behind the stop check
    /// and the burn's lead time.</summary>
    public double MaxAcceleration;

    /// <summary>
    /// CannotStop marks a descent that is already below this altitude.
    /// </summary>
    public double SuicideBurnAltitude;
    /// <summary>
    /// Seconds until that altitude is reached; the same lead time drives the message log's ignite
    /// advisory.
    /// </summary>
    public double TimeToSuicideBurn;

    /// <summary>Below the suicide-burn altitude: engines max out only rounds the edges off a descent that
    /// would hit the ground first.</summary>
    public bool CannotStop;

    /// <summary>The hoverslam's legs test measures vertical touchdown speed against the lookahead ground,
    /// the patch to guard: slope in degrees and the same bearing against its down-slope.</summary>
    public double TerrainSlope;

    /// <summary>
    /// Signed form of TerrainSlope, whose sign gives the bearing against the down-slope.
    /// </summary>
    public double TerrainSlopeSigned;
}
