using System;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Bodies;
public readonly struct BlackHoleDef {
  /// <summary>Solar masses. Player-visible shadow radius grows with this mass.</summary>
  public double SolarMasses { get; init; }
  /// <summary>0..1 lensing/disk brightness. 0 is vacuum with no visible glow.</summary>
  public double Accretion { get; init; }
}
/// <summary>Physical Schwarzschild prescription for first-class black-hole actors.</summary>
public static class BlackHolePhysics {
  public const double SpeedOfLight = 299_792_458d;
  /// <summary>Newton's gravitational constant times one solar mass.</summary>
  public const double SolarMassParameter = 1.327_124_400_18e20;
  public const string Kind = "black hole";
  /// <summary>Critical impact-parameter factor: 3√3M.</summary>
  public const double ShadowRadiusFactor = 2.598_076_211_353_316;
  /// <summary>
  /// The innermost stable orbit of 6M is three Schwarzschild radii.
  /// </summary>
  public const double InnermostStableOrbitFactor = 3d;
  /// <summary>Tidal acceleration at which a 60 m craft breaks up.</summary>
  public const double TidalBreakupAcceleration = 400d;
  public const double SafeCraftLengthMetres = 60d;
  /// <summary>First tidal breakup where 2GML/d³ reaches the chosen acceleration.</summary>
  public static double TidalSafeRadius(double mu) => !(mu > 0) ? 0
    : DeterministicMath.Cbrt(2 * mu * SafeCraftLengthMetres / TidalBreakupAcceleration);
  /// <summary>
  /// One solar mass gives about 2953 m.
  /// </summary>
  public static double SchwarzschildRadius(double mu) => 2 * mu / (SpeedOfLight * SpeedOfLight);
  public static double MuOf(double solarMasses) => solarMasses * SolarMassParameter;
  /// <summary>2GML/d³: the small axial tidal difference across a craft of length L.</summary>
  public static double TidalStretch(double mu, double distance, double length) =>
    !(distance > 0) ? double.PositiveInfinity : 2 * mu * length / (distance * distance * distance);
  public static BodyDef Body(
    string id, string name, double solarMasses, double accretion = 0,
    string? parentId = null, BodyOrbitDef? orbit = null,
    bool binaryMember = false) {
    double mu = MuOf(solarMasses), radius = SchwarzschildRadius(mu);
    return new() {
      Id = id, Name = name, Radius = radius, SurfaceGravity = mu / (radius * radius),
      ParentId = parentId, Orbit = orbit, BinaryMember = binaryMember, Kind = Kind,
      Luminosity = 0,
      BlackHole = new() { SolarMasses = solarMasses, Accretion = Math.Clamp(accretion, 0, 1) },
      Appearance = new() { OceanColor = 0xff000000, SurfaceColor = 0xff000000, AtmosphereColor = 0, AtmosphereThickness = 0 },
    };
  }
}
