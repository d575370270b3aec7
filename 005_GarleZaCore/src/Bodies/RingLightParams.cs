namespace GarleZa.Core.Bodies;

/// <summary>Ring lighting handed to the renderer.</summary>
public readonly record struct RingLightParams(double Brightness, double AxisX, double AxisY, double Lx, double Ly, double Lz, double RingShadow, double PlanetShadow)
{
    /// <summary>No star: neutral brightness, no shadows.</summary>
    public static readonly RingLightParams Unlit = new(1, 1, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// An edge-on star (|Lz| ≈ 0) casts no planet shadow, whatever the strength.
    /// </summary>
    public bool CastsPlanetShadow => PlanetShadow > 0 && Math.Abs(Lz) > 1e-4;
}
