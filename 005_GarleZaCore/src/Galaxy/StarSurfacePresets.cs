/*
 * Holds a fixed list of star presets, each pairing a label with a life stage and a representative
 * star's parameters. Art turns a preset into generated "star" art from its stage's look, while
 * Look resolves the full star look from the representative's class, radius, luminosity and
 * temperature. Both methods read only the preset they are given, so presets can be used in any
 * order.
 */
namespace GarleZa.Core.Galaxy;

using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>The inspector's star (form) presets — the sky's own star recipe laid over one quantity.</summary>
public static class StarSurfacePresets
{
  /// <param name="Label">What the entry is called.</param>
  /// <param name="Stage">Which part of the life picks the look.</param>
  /// <param name="Representative">The star whose parameters the look is resolved from.</param>
  public sealed record Preset(string Label, StarSurface.Stage Stage, StellarParameters Representative);
  /// <summary>
  /// Eight entries, coolest dwarf first; the Sun-like entry reuses StellarParameters.Sun, and the
  /// neutron star alone has an empty spectral type.
  /// </summary>
  public static IReadOnlyList<Preset> All { get; } = new Preset[]
  {
    new(Loc.Mark("Red dwarf, spotted"),       StarSurface.Stage.Dwarf,      Star(StellarClass.MainSequence, "M4V", 3200, 0.2, 0.2, 0.004)),
    new(Loc.Mark("Orange dwarf"),             StarSurface.Stage.Dwarf,      Star(StellarClass.MainSequence, "K3V", 4800, 0.75, 0.78, 0.28)),
    new(Loc.Mark("Yellow dwarf, Sun-like"),   StarSurface.Stage.Dwarf,      StellarParameters.Sun),
    new(Loc.Mark("White or blue-white star"), StarSurface.Stage.Dwarf,      Star(StellarClass.MainSequence, "A0V", 9600, 2.4, 2.4, 40)),
    new(Loc.Mark("Red giant"),                StarSurface.Stage.Giant,      Star(StellarClass.Giant, "M0III", 3900, 50, 1.2, 500)),
    new(Loc.Mark("Red supergiant"),           StarSurface.Stage.Supergiant, Star(StellarClass.Giant, "M2Iab", 3600, 800, 16, 100000)),
    new(Loc.Mark("White dwarf"),              StarSurface.Stage.Remnant,    Star(StellarClass.WhiteDwarf, "DA2", 25000, 0.012, 0.6, 0.03)),
    new(Loc.Mark("Neutron star"),             StarSurface.Stage.Remnant,    Star(StellarClass.NeutronStar, "", 600000, 1.7e-5, 1.4, 1e-4)),
  };

  /// <summary>
  /// Sets only class, spectral type, temperature, radius, mass and luminosity; any other
  /// StellarParameters member keeps its default.
  /// </summary>
  private static StellarParameters Star(StellarClass kind, string type, double temperatureK, double radiusSolar,
                                        double massSolar, double luminositySolar) =>
    new()
    {
      Class = kind, SpectralType = type, TemperatureK = temperatureK,
      RadiusSolar = radiusSolar, MassSolar = massSolar, LuminositySolar = luminositySolar,
    };

  /// <summary>The same look the sky's stars get, as generated art.</summary>
  public static BodyGeneratedArt Art(Preset preset, double temperatureK, int seed)
  {
    ArgumentNullException.ThrowIfNull(preset);
    // The look comes from the representative's temperature, but the palette below follows the
    // temperatureK argument, so the two can describe different temperatures.
    var look = StarSurface.For(preset.Stage, preset.Representative.TemperatureK);
    // Only cell size, spots (as Storms) and turbulence come from the look; every planet-style
    // feature is zeroed.
    return new BodyGeneratedArt
    {
      Style = "star",
      Seed = seed,
      Colors = preset.Representative.Class == StellarClass.NeutronStar ? StarBodyFactory.NeutronPalette : StarBodyFactory.StarPalette(temperatureK),
      CellSize = look.CellSize,
      Bands = 0,
      Storms = look.Spots,
      Craters = 0,
      OceanLevel = 0,
      IceCaps = 0,
      Clouds = 0,
      Cracks = 0,
      Turbulence = look.Turbulence,
    };
  }

  public static BodyStarLook Look(Preset preset, int? seed = null)
  {
    ArgumentNullException.ThrowIfNull(preset);
    var stellar = preset.Representative;
    // Giants and main-sequence stars both resolve as plain "star", so the Resolve call tells them
    // apart only through radius, luminosity and temperature.
    var type = stellar.Class switch
    {
      StellarClass.WhiteDwarf => "white dwarf",
      StellarClass.NeutronStar => "neutron star",
      _ => "star",
    };
    // Radius is converted from solar units before resolving; the look starts from
    // BodyStarLook.Automatic.
    var resolved = StarLook.Resolve(BodyStarLook.Automatic, type,
      StellarConstants.StarRadius(stellar.RadiusSolar), stellar.LuminositySolar, stellar.TemperatureK, 0UL);
    // Only neutron stars get fixed surface and corona colours; every other class leaves both null.
    return new BodyStarLook
    {
      Color = stellar.Class == StellarClass.NeutronStar ? 0xFF_FF_E0_FFu : null,
      CoronaColor = stellar.Class == StellarClass.NeutronStar ? 0xFF_A0_E0_FFu : null,
      LimbDarkening = resolved.LimbDarkening,
      Granulation = resolved.Granulation,
      CellSize = resolved.CellSize,
      Spots = resolved.Spots,
      Activity = resolved.Activity,
      Chromosphere = resolved.ChromosphereStrength,
      CoronaBrightness = resolved.CoronaBrightness,
      CoronaReach = resolved.CoronaReach,
      Streamers = resolved.Streamers,
      Glow = resolved.Glow,
      Envelope = resolved.Envelope,
      Irregularity = resolved.Irregularity,
      Beams = resolved.Beams,
      Jets = resolved.Jets,
      Seed = seed,
    };
  }
}
