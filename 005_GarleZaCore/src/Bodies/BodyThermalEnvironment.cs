namespace GarleZa.Core.Bodies;

/// <summary>The heat a body radiates: flux at its surface and how it falls off with distance.</summary>
public sealed record BodyThermalEnvironment
{
    public static readonly BodyThermalEnvironment Empty = new();
    public double SurfaceFlux { get; init; }
    public double FalloffPower { get; init; }

    /// <summary>True when the body gives off any heat of its own.</summary>
    public bool IsActive => SurfaceFlux > 0 && double.IsFinite(SurfaceFlux);
}
