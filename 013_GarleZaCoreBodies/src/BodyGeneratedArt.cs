using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The generator's part of a body's look: the one chosen style with its palette and the knobs
/// that tune it. Not every style reads every knob.
/// </summary>
public sealed class BodyGeneratedArt
{
    /// <summary>The most palette colors a look holds.</summary>
    public const int MaximumColors = 6;

    /// <summary>Banded gas giants, such as Jupiter or Saturn.</summary>
    public const string GiantBands = "giant-bands";

    /// <summary>Uranus and Neptune with faint cloud bands.</summary>
    public const string IceGiant = "ice-giant";

    /// <summary>Continental and oceanic habitable-world colors.</summary>
    public const string Terrestrial = "terrestrial";

    /// <summary>Ocean world colors.</summary>
    public const string Ocean = "ocean";

    /// <summary>Dry desert world colors.</summary>
    public const string Desert = "desert";

    /// <summary>Icy crust colors.</summary>
    public const string Ice = "ice";

    /// <summary>Lava world colors.</summary>
    public const string Lava = "lava";

    /// <summary>Cratered rock colors.</summary>
    public const string Cratered = "cratered";

    /// <summary>Hazy thick-atmosphere colors such as Titan or Venus.</summary>
    public const string Hazy = "hazy";

    /// <summary>Star surface colors.</summary>
    public const string Star = "star";

    /// <summary>Brown dwarf colors and banding.</summary>
    public const string BrownDwarf = "brown-dwarf";

    /// <summary>Sulfur-coated volcanic moon colors, such as Io.</summary>
    public const string Sulfur = "sulfur";

    /// <summary>Nitrogen ice and tholin colors, such as Pluto or Triton.</summary>
    public const string Tholin = "tholin";

    /// <summary>Tidally locked water world colors.</summary>
    public const string Eyeball = "eyeball";

    /// <summary>Artificial city world colors.</summary>
    public const string City = "city";

    /// <summary>Dark comet nucleus colors.</summary>
    public const string Comet = "comet";

    /// <summary>Rubble-pile asteroid colors.</summary>
    public const string Asteroid = "asteroid";

    /// <summary>Grooved shell moon colors, including Ganymede, Callisto, Iapetus, Dione, Miranda and Tethys.</summary>
    public const string Grooved = "grooved";

    /// <summary>Flowing cloud-deck colors, such as Venus, sub-Neptunes or Titan's smog.</summary>
    public const string Cloudy = "cloudy";

    /// <summary>Dry rocky world colors with layered strata, mesas and dried seabeds.</summary>
    public const string Badlands = "badlands";

    /// <summary>The param keys callers may send, so a client never has to guess their spelling.</summary>
    public const string BandsKey = "bands";
    /// <summary>
    /// These strings must stay character for character equal to the knob ids PlanetArtStyles builds
    /// ("storms", "oceanLevel", "volcanoes" and so on). Both sides are plain ordinal strings, so a
    /// rename on one side alone leaves a slider with no field.
    /// </summary>
    public const string StormsKey = "storms";
    public const string CratersKey = "craters";
    public const string OceanLevelKey = "oceanLevel";
    public const string IceCapsKey = "iceCaps";
    public const string CloudsKey = "clouds";
    public const string CracksKey = "cracks";
    public const string TurbulenceKey = "turbulence";
    public const string VolcanoesKey = "volcanoes";

    /// <summary>A polar vortex: a jet stream bent into a ring round each pole. 0 paints none.</summary>
    public const string PolarVortexKey = "polarVortex";

    /// <summary>How far the viewer is looking down onto the pole rather than from the side:
    /// 0 from the side, 1 straight down it, so the bands come out as rings round the pole.</summary>
    public const string PoleTiltKey = "poleTilt";

    /// <summary>How many cyclones ride round each pole: none, or a ring round a central one.</summary>
    public const string PolarCyclonesKey = "polarCyclones";

    /// <summary>How sharp the vortex's edge is: a soft ribbon at 0, a sharp polygon at 1.</summary>
    public const string PolarJetKey = "polarJet";

    /// <summary>The longitude the viewer looks in from.</summary>
    public const string FaceLonKey = "faceLonDeg";

    /// <summary>The latitude the viewer looks in from.</summary>
    public const string FaceLatKey = "faceLatDeg";

    /// <summary>The viewer's roll round the line of sight.</summary>
    public const string FaceRollKey = "faceRollDeg";

    /// <summary>How large a star's convection cells are: 0 the Sun's fine granulation,
    /// 1 a red supergiant's few enormous ones.</summary>
    public const string CellSizeKey = "cellSize";

    /// <summary>Whether <paramref name="style"/> is one of Styles.</summary>
    public static bool IsKnownStyle(string? style)
    {
        // Null counts as no style here. PlanetArtStyles.For maps null to cratered instead, so a
        // null style is reported unknown yet still paints.
        if (style is null)
        {
            return false;
        }
        // Linear scan over the twenty ids in Styles. Styles is a separate list from
        // PlanetArtStyles.All, so this check and For agree only while both hold the same ids; a
        // style added to one must be added to the other.
        foreach (string known in Styles)
        {
            // Ordinal and case-sensitive, so "Desert", " desert" and the empty string are all
            // unknown.
            if (string.Equals(known, style, StringComparison.Ordinal))
            {
                return true;
            }
        }
        // Every id that is not in Styles ends here, even though PlanetArtStyles.For would still
        // resolve it to cratered rather than fail.
        return false;
    }

    /// <summary>The seed the style's generator paints from.</summary>
    public int Seed { get; init; }

    /// <summary>How strongly a planet's polar vortex shows; see PolarVortexKey.</summary>
    public double PolarVortex { get; init; } = 0.0;

    /// <summary>How far the viewer looks down onto the pole (0..1); see PoleTiltKey.</summary>
    public double PoleTilt { get; init; } = 0.0;

    /// <summary>How many cyclones ride every pole (0..1); see PolarCyclonesKey.</summary>
    public double PolarCyclones { get; init; } = 0.0;

    /// <summary>How sharply the vortex's edge is drawn; see PolarJetKey.</summary>
    public double PolarJet { get; init; } = 0.0;

    /// <summary>The longitude the viewer looks in from; null when none is set.</summary>
    public double? FaceLonDeg { get; init; }

    /// <summary>The latitude of the same line; see FaceLatKey.</summary>
    public double? FaceLatDeg { get; init; }

    /// <summary>The viewer's roll, in degrees; see FaceRollKey.</summary>
    public double FaceRollDeg { get; init; }

    /// <summary>True when both the face longitude and latitude are set.</summary>
    public bool HasFace => FaceLonDeg.HasValue && FaceLatDeg.HasValue;

    /// <summary>The star's convection cell size from CellSizeKey, or null to use DerivedCellSize.</summary>
    public double? CellSize { get; init; }

    /// <summary>The star cell size used when CellSize is null.</summary>
    public double DerivedCellSize { get; init; }

    /// <summary>The cell size a star paints with: CellSize when set, otherwise DerivedCellSize.</summary>
    public double StarCellSize => CellSize ?? DerivedCellSize;

    /// <summary>A new look with a different polar vortex strength.</summary>
    public BodyGeneratedArt WithPolarVortex(double polarVortex)
        => new()
        {
            Style = Style, Seed = Seed, Colors = Colors, Bands = Bands, Storms = Storms,
            Craters = Craters, OceanLevel = OceanLevel, IceCaps = IceCaps, Clouds = Clouds,
            Cracks = Cracks, Turbulence = Turbulence, Volcanoes = Volcanoes,
            PolarVortex = polarVortex, PoleTilt = PoleTilt,
            PolarCyclones = PolarCyclones, PolarJet = PolarJet,
            FaceLonDeg = FaceLonDeg, FaceLatDeg = FaceLatDeg, FaceRollDeg = FaceRollDeg,
            CellSize = CellSize, DerivedCellSize = DerivedCellSize,
        };

    /// <summary>A new look with some of the knobs changed; unset knobs keep their current
    /// values.</summary>
    public BodyGeneratedArt WithLook(
        string? style = null,
        IReadOnlyList<uint>? colors = null,
        double? bands = null,
        double? storms = null,
        double? craters = null,
        double? oceanLevel = null,
        double? iceCaps = null,
        double? clouds = null,
        double? cracks = null,
        double? turbulence = null,
        double? volcanoes = null)
        => new()
        {
            Style = style ?? Style,
            Seed = Seed,
            Colors = colors ?? Colors,
            Bands = bands ?? Bands,
            Storms = storms ?? Storms,
            Craters = craters ?? Craters,
            OceanLevel = oceanLevel ?? OceanLevel,
            IceCaps = iceCaps ?? IceCaps,
            Clouds = clouds ?? Clouds,
            Cracks = cracks ?? Cracks,
            Turbulence = turbulence ?? Turbulence,
            Volcanoes = volcanoes ?? Volcanoes,
            PolarVortex = PolarVortex, PoleTilt = PoleTilt,
            PolarCyclones = PolarCyclones, PolarJet = PolarJet,
            FaceLonDeg = FaceLonDeg, FaceLatDeg = FaceLatDeg, FaceRollDeg = FaceRollDeg,
            CellSize = CellSize, DerivedCellSize = DerivedCellSize,
        };

    /// <summary>A new look viewed from (<paramref name="lonDeg"/>, <paramref name="latDeg"/>) with the given roll.</summary>
    public BodyGeneratedArt WithFace(double lonDeg, double latDeg, double rollDeg)
        => new()
        {
            Style = Style, Seed = Seed, Colors = Colors, Bands = Bands, Storms = Storms,
            Craters = Craters, OceanLevel = OceanLevel, IceCaps = IceCaps, Clouds = Clouds,
            Cracks = Cracks, Turbulence = Turbulence, Volcanoes = Volcanoes,
            PolarVortex = PolarVortex, PoleTilt = PoleTilt,
            PolarCyclones = PolarCyclones, PolarJet = PolarJet,
            FaceLonDeg = lonDeg, FaceLatDeg = latDeg, FaceRollDeg = rollDeg,
            CellSize = CellSize, DerivedCellSize = DerivedCellSize,
        };

    /// <summary>A new look with different Clouds, keeping everything else.</summary>
    public BodyGeneratedArt WithClouds(double clouds)
        => new()
        {
            Style = Style, Seed = Seed, Colors = Colors, Bands = Bands, Storms = Storms,
            Craters = Craters, OceanLevel = OceanLevel, IceCaps = IceCaps, Clouds = clouds,
            Cracks = Cracks, Turbulence = Turbulence, Volcanoes = Volcanoes,
            PolarVortex = PolarVortex, PoleTilt = PoleTilt,
            PolarCyclones = PolarCyclones, PolarJet = PolarJet,
            FaceLonDeg = FaceLonDeg, FaceLatDeg = FaceLatDeg, FaceRollDeg = FaceRollDeg,
            CellSize = CellSize, DerivedCellSize = DerivedCellSize,
        };

    /// <summary>The style's identifier: one of Styles.</summary>
    public string Style { get; init; } = Cratered;

    /// <summary>Up to six colors as 0xRRGGBB, the palette the style's generator fills in order.</summary>
    public IReadOnlyList<uint> Colors { get; init; } = System.Array.Empty<uint>();

    /// <summary>Latitude banding (gas giants, ice giants, brown dwarfs), 0..1.</summary>
    public double Bands { get; init; } = 0.5;

    /// <summary>Storm ovals along a band edge, 0..1.</summary>
    public double Storms { get; init; } = 0.3;

    /// <summary>Cratering, 0..1.</summary>
    public double Craters { get; init; } = 0.5;

    /// <summary>How much of the surface is sea, ice plain, lava sea or maria, 0..1.</summary>
    public double OceanLevel { get; init; } = 0.5;

    /// <summary>Polar ice or haze, 0..1.</summary>
    public double IceCaps { get; init; } = 0.2;

    /// <summary>Clouds, 0..1.</summary>
    public double Clouds { get; init; } = 0.3;

    /// <summary>Lineae, canyon systems, glowing rifts or grooves, 0..1 - which the painter
    /// reads depends on the style.</summary>
    public double Cracks { get; init; } = 0.3;

    /// <summary>Swirl, stretching and chaos-terrain jaggedness, 0..1.</summary>
    public double Turbulence { get; init; } = 0.5;

    /// <summary>How many dark volcanic calderas and lava flows a sulfur moon has, 0..1.</summary>
    public double Volcanoes { get; init; } = 0.5;

    /// <summary>Every known style identifier.</summary>
    public static readonly IReadOnlyList<string> Styles = new[]
    {
        GiantBands, IceGiant, Terrestrial, Ocean, Desert, Ice, Lava, Cratered, Hazy, Star,
        BrownDwarf, Sulfur, Tholin, Eyeball, City, Comet, Asteroid, Grooved, Cloudy, Badlands,
    };
}
