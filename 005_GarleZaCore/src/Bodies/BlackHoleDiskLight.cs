using System;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Bodies;
/// <summary>Thin-disk Novikov-Thorne radiation normalized to physical peak flux.</summary>
public static class BlackHoleDiskLight {
  /// <summary>
  /// Radii are in Schwarzschild radii. The flux r⁻³(1-√(3/r)) peaks at r = 49/12.
  /// </summary>
  public const double OuterRadius = 16, PeakFluxRadius = 4.0833;
  public static double Brightness(double radius) {
    // At or inside the innermost stable orbit, or for NaN, there is no emission.
    if (!(radius > 3)) return 0;
    double redshift = Redshift(radius) / PeakRedshift;
    double t2 = redshift * redshift;
    // Flux is scaled by the fourth power of the redshift and equals 1 at PeakFluxRadius.
    return Flux(radius) / PeakFlux * t2 * t2;
  }
  /// <summary>Dimensionless 0..1 disk temperature used for its blackbody tint (fourth root of flux).</summary>
  public static double Heat(double radius) {
    // Below the ISCO the temperature falls to zero (zero net radial flux).
    if (!(radius > 3)) return 0;
    return Math.Pow(Flux(radius) / PeakFlux, 0.25) * Redshift(radius) / PeakRedshift;
  }
  static double Flux(double radius) => (1 - Math.Sqrt(3 / radius)) / (radius * radius * radius);
  static double Redshift(double radius) => Math.Sqrt(Math.Max(1 - 1.5 / radius, 0));
  /// <summary>Physical maximum of the flux at R=49/12.</summary>
  static readonly double PeakFlux = Flux(PeakFluxRadius);
  static readonly double PeakRedshift = Redshift(PeakFluxRadius);
}
