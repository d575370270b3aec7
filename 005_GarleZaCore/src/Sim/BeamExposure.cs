using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>A vessel's transient beam exposure: the accumulated dose, the last sampled position and time, and the warning and fan timers.</summary>
internal sealed class BeamExposure
{
    public double Dose;
    public bool HasLast;
    public bool InDamageFan;
    public string LastPrimaryId;
    public Vec2D LastPosition;
    public double LastSimTime;
    /// <summary>
    /// NaN means no warning or fan exit yet. The resolver tests it with IsNaN, so zero would read
    /// as a real time.
    /// </summary>
    public double LastWarnSimTime = double.NaN;
    public double LastFanExitSimTime = double.NaN;

    public BeamExposure Clone()
    {
        return (BeamExposure)MemberwiseClone();
    }
}
