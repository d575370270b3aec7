using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Builds the body definitions of stars and stellar remnants from their stellar parameters.
/// </summary>
public static class StarBodyFactory
{
    /// <summary>
    /// StarKind also serves as the generated art's Style for every star that is not a brown dwarf.
    /// </summary>
    public const string StarKind = "star";
    public const string WhiteDwarfKind = "white dwarf";
    public const string BrownDwarfKind = "brown dwarf";
    public const string NeutronStarKind = "neutron star";

    /// <summary>A stellar &quot;surface&quot; is just the bright limb: thin and hot, not an atmosphere to climb through.</summary>
    private const double PhotosphereDensity = 2e-4;
    /// <summary>
    /// Multiplied by the radius in solar radii, this gives 140 km for a Sun-sized star and 14 km at
    /// 0.1 solar radii.
    /// </summary>
    private const double PhotosphereScaleHeightMetres = 140_000;
    private const double CoreRadiusFraction = 0.25;
    private const double PhotosphereLapseKPerMetre = 0.03;

    /// <summary>How thick a star's drawn atmosphere is.</summary>
    private const double StarAtmosphereThickness = 0.05;

    /// <summary>The coolest temperature of an L dwarf's bands.</summary>
    private const double LDwarfMinimumK = 1_300;

    /// <summary>The coolest temperature of an early T dwarf's bands.</summary>
    private const double TDwarfMinimumK = 500;

    /// <summary>
    /// XORed into the id hash so the look stream draws differently from anything else seeded by the
    /// same hash.
    /// </summary>
    private const ulong LookSalt = 7640891576956012809UL;

    /// <summary>The core temperature of a hydrogen-burning star.</summary>
    private const double FusionCoreTemperatureK = 1.57e7;

    /// <summary>The core temperature of a white dwarf or neutron star.</summary>
    private const double DegenerateCoreTemperatureK = 1e7;

    /// <summary>The core temperature of a brown dwarf.</summary>
    private const double BrownDwarfCoreTemperatureK = 1e6;

    /// <summary>Where &quot;cool gas&quot; and &quot;hot gas&quot; sit, as a fraction of the surface temperature.</summary>
    private const double CoolGasTemperatureFraction = 0.8;

    /// <summary>
    /// In StarPaletteFromColor these become a 20% blend toward black and a 12% blend toward white.
    /// </summary>
    private const double HotGasTemperatureFraction = 1.12;

    /// <summary>A neutron star's atmosphere colour — AARRGGBB.</summary>
    private const uint NeutronHaloArgb = 0xCC_6E_9B_FF;

    /// <summary>
    /// All of one star's draws come from a single stream, taken in the order the initializer lists
    /// them. For a brown dwarf the clouds draw before the art, so swapping AtmosphereVisuals and
    /// GeneratedArt changes every brown dwarf's look.
    /// </summary>
    public static BodyDef Build(string id, string name, StellarParameters star,
        string? parentId = null, BodyOrbitDef? orbit = null, bool binaryMember = false)
    {
        ArgumentNullException.ThrowIfNull(star);
        var radius = StellarConstants.StarRadius(star.RadiusSolar);
        var mu = StellarConstants.StarMu(star.MassSolar);
        var radiusSolar = star.RadiusSolar;
        var isNeutron = star.Class == StellarClass.NeutronStar;
        // A star with a display colour keeps it; otherwise its colour follows its temperature, and a
        // neutron star takes the neutron palette.
        var displayColour = star.DisplayColor;
        // A neutron star without a display colour takes the first neutron palette shade, which is
        // also the shade its art palette leads with.
        var photosphere = displayColour ?? (isNeutron ? NeutronPalette[0]
            : StellarColour.SurfaceArgb(star.TemperatureK));
        // One seed per star id, shared by every random draw below, so every client draws the same star.
        var seed = GalacticCatalog.StableHash(id);
        var brownDwarf = star.Class == StellarClass.BrownDwarf;
        var look = new ProceduralStarSystemGenerator.StableRandom(seed ^ LookSalt);
        return new BodyDef
        {
            Id = id,
            Name = name,
            Radius = radius,
            SurfaceGravity = mu / (radius * radius),
            ParentId = parentId,
            Orbit = orbit,
            BinaryMember = binaryMember,
            Kind = KindOf(star.Class),
            Luminosity = star.LuminositySolar,
            // A thin photosphere whose scale height grows with the star's radius.
            Atmosphere = new AtmosphereDef(PhotosphereDensity, PhotosphereScaleHeightMetres * radiusSolar,
                Atmosphere.KarmanTopAltitude(PhotosphereDensity, PhotosphereScaleHeightMetres * radiusSolar, radius)),
            Appearance = new BodyAppearance
            {
                OceanColor = photosphere,
                SurfaceColor = photosphere,
                AtmosphereColor = displayColour is uint hex ? StellarColour.AtmosphereArgbFrom(hex)
                    : isNeutron ? NeutronHaloArgb : StellarColour.AtmosphereArgb(star.TemperatureK),
                AtmosphereThickness = StarAtmosphereThickness,
                // Only a star with a display colour carries a star look of its own.
                Star = displayColour is uint starHex
                    ? new BodyStarLook { Color = starHex } : null,
                Picture = brownDwarf ? new BodyPicture { MaxFlightRadiusPixels = 0.0 } : null,
                AtmosphereVisuals = brownDwarf ? BrownDwarfClouds(star.TemperatureK, look) : null,
                GeneratedArt = brownDwarf ? BrownDwarfArt(star.TemperatureK, seed, look)
                    : StarArt(star, photosphere, seed, look),
            },
            Gas = new GasEnvelopeDef
            {
                CoreRadiusFraction = CoreRadiusFraction,
                OneBarTemperatureK = star.TemperatureK,
                LapseKPerMetre = PhotosphereLapseKPerMetre,
                CoreTemperatureK = star.Class switch
                {
                    StellarClass.WhiteDwarf or StellarClass.NeutronStar => DegenerateCoreTemperatureK,
                    StellarClass.BrownDwarf => BrownDwarfCoreTemperatureK,
                    _ => FusionCoreTemperatureK,
                },
                // The body's mean density caps the gas density.
                MaxDensity = MeanDensity(mu, radius),
            },
        };
    }

    /// <summary>
    /// A star's generated surface art: its palette, and cell, sunspot and turbulence knobs read from its
    /// surface stage and temperature, each jittered by the star's own seed.
    /// </summary>
    internal static BodyGeneratedArt StarArt(StellarParameters star, uint surface, ulong seed, ProceduralStarSystemGenerator.StableRandom look)
    {
        // The stage comes from StageOf and the three knobs from the temperature. A knob of zero or
        // less switches its feature off below.
        var surface_ = GarleZa.Core.Bodies.StarSurface.For(StageOf(star), star.TemperatureK);
        var (cells, sunspots, turbulence) = surface_;
        // One jitter shared by the cell size and the turbulence.
        var cellJitter = look.NextDouble() - 0.5;
        // Draws are taken in order: the cell jitter first, then a second draw only when the star
        // has sunspots. With cells at 0.40 and a jitter of +0.3 the cell size is 0.43. Sunspots
        // are scaled by 0.75 to 1.25.
        return new BodyGeneratedArt
        {
            Style = StarKind,
            Seed = ArtSeed(seed),
            // A display colour wins outright over the temperature's palette.
            Colors = star.DisplayColor is uint starColour ? StarPaletteFromColor(starColour)
                : star.Class == StellarClass.NeutronStar ? NeutronPalette
                : StarPalette(star.TemperatureK),
            CellSize = cells > 0 ? Knob(cells + 0.1 * cellJitter) : 0,
            Bands = 0,
            Storms = sunspots > 0 ? Knob(sunspots * (1 + 0.5 * (look.NextDouble() - 0.5))) : 0,
            Craters = 0,
            OceanLevel = 0,
            IceCaps = 0,
            Clouds = 0,
            Cracks = 0,
            Turbulence = turbulence > 0 ? Knob(turbulence + 0.1 * cellJitter) : 0,
        };
    }

    /// <summary>
    /// Keeps every knob in [0, 1] at two decimals, so 1.03 becomes 1 and 0.4567 becomes 0.46.
    /// </summary>
    private static double Knob(double value) => Math.Round(Math.Clamp(value, 0, 1), 2);

    /// <summary>
    /// The three shades the limb variation runs between — the photosphere, the cool gas below it, and
    /// the hot gas above it.
    /// </summary>
    public static uint[] StarPalette(double temperatureK) => new[]
    {
        StellarColour.SurfaceArgb(temperatureK),
        StellarColour.SurfaceArgb(temperatureK * CoolGasTemperatureFraction),
        StellarColour.SurfaceArgb(temperatureK * HotGasTemperatureFraction),
    };

    /// <summary>Same three shades around a colour the body is painted in instead of its temperature.</summary>
    public static uint[] StarPaletteFromColor(uint baseArgb) => new[]
    {
        baseArgb,
        StellarColour.Lerp(baseArgb, 0xFF000000, 1 - CoolGasTemperatureFraction),
        StellarColour.Lerp(baseArgb, 0xFFFFFFFF, HotGasTemperatureFraction - 1),
    };

    /// <summary>
    /// Whether the star is a giant: its class says so, or its English kind label ends in
    /// &quot; giant&quot; or &quot; supergiant&quot;.
    /// </summary>
    internal static bool IsEvolved(StellarParameters star)
    {
        // The class alone settles it; the label is read only for stars whose class is not Giant.
        if (star.Class == StellarClass.Giant) return true;
        var label = StellarKindLabel.EnglishOf(star);
        // The leading space keeps subgiant labels from matching " giant". " bright giant" does
        // match, and counts as evolved. The comparison is ordinal, so case must match.
        return label.EndsWith(" giant", StringComparison.Ordinal)
            || label.EndsWith(" supergiant", StringComparison.Ordinal);
    }

    /// <summary>
    /// The surface stage a star is read at: remnants first, then the evolved labels, then subgiants and
    /// dwarfs.
    /// </summary>
    public static GarleZa.Core.Bodies.StarSurface.Stage StageOf(StellarParameters star)
    {
        // Remnants are tested first, so a remnant's label never reaches the giant checks.
        if (star.Class is StellarClass.WhiteDwarf or StellarClass.NeutronStar or StellarClass.BlackHole)
            return GarleZa.Core.Bodies.StarSurface.Stage.Remnant;
        var label = StellarKindLabel.EnglishOf(star);
        // " bright giant" also ends in " giant", so it has to be tested before the Giant fallback.
        // A Giant-class star whose label matches neither suffix is read as Giant.
        if (IsEvolved(star))
            return label.EndsWith(" supergiant", StringComparison.Ordinal) ? GarleZa.Core.Bodies.StarSurface.Stage.Supergiant
                : label.EndsWith(" bright giant", StringComparison.Ordinal) ? GarleZa.Core.Bodies.StarSurface.Stage.BrightGiant
                : GarleZa.Core.Bodies.StarSurface.Stage.Giant;
        return label.EndsWith(" subgiant", StringComparison.Ordinal) ? GarleZa.Core.Bodies.StarSurface.Stage.Subgiant
            : GarleZa.Core.Bodies.StarSurface.Stage.Dwarf;
    }

    /// <summary>
    /// The banded art a brown dwarf wears: four shades from its two colour bands and seed-jittered
    /// band, storm and turbulence knobs.
    /// </summary>
    private static BodyGeneratedArt BrownDwarfArt(
        double temperatureK, ulong seed, ProceduralStarSystemGenerator.StableRandom look)
    {
        // Three draws follow in order. For draws in [0, 1), bands fall in [0.6, 0.85), storms in
        // [0.2, 0.4) and turbulence in [0.4, 0.6).
        var (cooler, warmer) = BrownDwarfBands(temperatureK);
        return new BodyGeneratedArt
        {
            Style = "brown-dwarf",
            Seed = ArtSeed(seed),
            Colors = new[]
            {
                cooler.At(0.5, 0.5, 0.5, 255),
                warmer.At(0.5, 0.5, 0.5, 255),
                cooler.At(0.9, 0.2, 0.9, 255),
                warmer.At(0.1, 0.9, 0.1, 255),
            },
            Bands = 0.6 + 0.25 * look.NextDouble(),
            Storms = 0.2 + 0.2 * look.NextDouble(),
            Craters = 0,
            OceanLevel = 0,
            IceCaps = 0,
            Clouds = 0.8,
            Cracks = 0,
            Turbulence = 0.4 + 0.2 * look.NextDouble(),
        };
    }

    /// <summary>
    /// A brown dwarf's cooler and warmer colour ranges by temperature: an L dwarf, an early T dwarf, or
    /// anything colder.
    /// </summary>
    private static (ColourRange Cooler, ColourRange Warmer) BrownDwarfBands(double temperatureK)
    {
        // Only position matters in the returned pairs: the first range is always read as Cooler
        // and the second as Warmer, whatever the element names. Temperatures from 500 K up to
        // 1,300 K get the early T bands. A NaN temperature fails both tests and gets the coldest
        // bands.
        if (temperatureK >= LDwarfMinimumK) // an L dwarf
            return (Claret: new(12, 20, 0.55, 0.65, 0.62, 0.72), Tan: new(4, 12, 0.65, 0.75, 0.38, 0.46));
        if (temperatureK >= TDwarfMinimumK) // an early T dwarf
            return (Sapphire: new(325, 340, 0.40, 0.50, 0.50, 0.60), Turquoise: new(315, 330, 0.55, 0.65, 0.30, 0.38));
        return (Sapphire: new(290, 310, 0.35, 0.45, 0.30, 0.38), Blue: new(280, 300, 0.45, 0.55, 0.16, 0.22));
    }

    /// <summary>The cloud and haze layers a brown dwarf wears, coloured from its two bands.</summary>
    private static BodyAtmosphereVisuals BrownDwarfClouds(
        double temperatureK, ProceduralStarSystemGenerator.StableRandom look)
    {
        // This shares the stream with BrownDwarfArt and draws before it. The order is the two
        // Sample calls, then the bands' wind, the storms' coverage and the storms' wind.
        var (cooler, warmer) = BrownDwarfBands(temperatureK);
        var color = cooler.Sample(look);
        // The base colour under every cloud layer.
        var dark = warmer.Sample(look);
        return new BodyAtmosphereVisuals
        {
            // The narrow bands every dwarf carries, and the sparser storms above them.
            CloudLayers = new BodyCloudLayer[]
            {
                new()
                {
                    // The bands sit 6 km up and span 9 km, under the haze that runs from 8 to 40
                    // km. The storms sit higher, at 15 km.
                    Id = "bands", Style = "banded", AltitudeMetres = 6_000, SpanMetres = 9_000,
                    FeatureWidthMetres = 9_000, FeatureHeightMetres = 850,
                    Coverage = 0.9f, Clustering = 0.86f, Color = color, BaseColor = dark, Opacity = 0.85f,
                    WindMetresPerSecond = 200 + 300 * look.NextDouble(), Evolution = 0.35f, Turbulence = 0.5f,
                    MinCameraZoom = 0.012,
                },
                new()
                {
                    Id = "storms", Style = "storm", AltitudeMetres = 15_000, SpanMetres = 12_000,
                    FeatureWidthMetres = 18_000, FeatureHeightMetres = 2_400,
                    Coverage = (float)(0.10 + 0.12 * look.NextDouble()), Clustering = 0.75f,
                    Color = GeneratedColour.Shift(color, 0, -0.1, 0.1), BaseColor = dark, Opacity = 0.6f,
                    WindMetresPerSecond = 300 + 250 * look.NextDouble(), Evolution = 0.6f, Turbulence = 0.7f,
                    MinCameraZoom = 0.009,
                },
            },
            // A thin haze above the cloud layers.
            HazeLayers = new[]
            {
                new BodyHazeLayer
                {
                    Id = "upper-haze", BaseAltitudeMetres = 8_000, TopAltitudeMetres = 40_000,
                    Color = color, Opacity = 0.14f, Grain = 0.2f, WindMetresPerSecond = 250,
                },
            },
        };
    }

    /// <summary>The engine's integer art seed: the hash reduced into its nonnegative <c>int</c> range.</summary>
    private static int ArtSeed(ulong seed) => (int)(seed & 0x7FFFFFFF);

    /// <summary>
    /// Giants, supergiants, black holes and every other class fall to the plain star kind.
    /// </summary>
    public static string KindOf(StellarClass kind) => kind switch
    {
        StellarClass.WhiteDwarf => WhiteDwarfKind,
        StellarClass.BrownDwarf => BrownDwarfKind,
        StellarClass.NeutronStar => NeutronStarKind,
        _ => StarKind,
    };

    /// <summary>The mean density of a body — its mass (μ over G) over the volume of its sphere, in kg/m³.</summary>
    public static double MeanDensity(double mu, double radius) => mu / 6.6743e-11 / (4.0 / 3.0 * Math.PI * radius * radius * radius);

    /// <summary>
    /// The palette a neutron star is painted in when it has no display colour.
    /// </summary>
    public static readonly uint[] NeutronPalette = { 0xFF_E6_EE_FF, 0xFF_A3_BE_FF, 0xFF_FF_FF_FF };
}
