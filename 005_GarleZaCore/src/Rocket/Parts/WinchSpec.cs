namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Cable winch: an electric spool between an anchor and a tether attach point. Lengths are in
/// metres, the reel speed in m/s.
/// </summary>
public sealed class WinchSpec
{
    /// <summary>
    /// With these defaults the cable runs from 0.2 to 50 m, so a full reel at 1 m/s takes about 50
    /// s.
    /// </summary>
    public double MinLengthMetres { get; init; } = 0.2;
    public double MaxLengthMetres { get; init; } = 50.0;
    public double ReelSpeedMetresPerSecond { get; init; } = 1.0;
    /// <summary>Force limit of the winch in newtons.</summary>
    public double MaxForceNewtons { get; init; } = 20000;
    public double PowerDrawKw { get; init; } = 25;
    public double Efficiency { get; init; } = 0.8;
}
