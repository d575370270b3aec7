using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// What a star system's author states about one named world: its archetype, its atmosphere and
/// its standing liquid. Every block is optional and defaults to the seeded world it would have been:
/// <code>
/// "planets": [{
///   "archetype": "temperate",
///   "liquid": "lakes",
///   "atmosphere": { "surfacePressureBar": 1.0, "molarMassGPerMol": 29.0, "breathable": true }
/// }]
/// </code>
/// "liquid" picks the standing liquid: "none" removes the body's water, "lakes" is allowed on
/// the desert, temperate and oceanWorld archetypes, and "lava" lays a molten sea and is refused
/// on any other archetype than lavaWorld.
/// </summary>
public sealed record AuthoredWorld
{
    /// The mean molar mass of dry air, the atmosphere gas an author says nothing about.
    public const double DefaultMolarMassGPerMol = 29.0;

    /// <summary>
    /// One bar is 100 kPa, so Air hands out pressure in pascals.
    /// </summary>
    private const double PascalsPerBar = 100_000.0;

    /// Below this surface temperature air stops being gas, so it cannot supply a scale height.
    private const double MinimumAirTemperatureK = 100.0;

    /// The surface pressure at and above which a sky reads as opaque haze from orbit.
    public const double OpaqueSkyPressureBar = 30.0;

    /// <summary>
    /// The least opacity each haze layer is raised to once the sky counts as opaque.
    /// </summary>
    private const float OpaqueHazeOpacity = 0.55f;

    /// <summary>
    /// The least atmosphere thickness an opaque sky is drawn at.
    /// </summary>
    private const double OpaqueAtmosphereThickness = 0.07;

    /// The generated art's ocean coverage on a lava world.
    public const double MagmaOceanArtShare = 0.97;

    /// <summary>
    /// Raises the terrain's highest possible crest by 5% so the lava sea stands above every peak.
    /// </summary>
    private const double GlobalSeaLevelOfBound = 1.05;

    private const double MagmaDensity = 2700.0;
    private const uint MagmaSurfaceColor = 0xFFFF8A1Eu;
    private const uint MagmaDeepColor = 0xFFB02408u;
    private const double MagmaWaveAmplitudeMetres = 0.6;
    private const double MagmaWaveLengthMetres = 40.0;

    /// The archetype the world was authored as, or absent to keep the seeded one.
    public PlanetArchetype? Archetype { get; init; }

    /// Surface pressure in bars; absent means no authored atmosphere.
    public double? SurfacePressureBar { get; init; }

    /// The scale height in kilometres; when absent it is derived from isothermal kinetic theory.
    public double? ScaleHeightKm { get; init; }

    /// The atmosphere gas's mean molar mass, 29 for air.
    public double MolarMassGPerMol { get; init; } = DefaultMolarMassGPerMol;

    /// Whether the surface air is breathable.
    public bool Breathable { get; init; }

    /// The standing liquid the world is seeded with. Defaults to the liquid the world's
    /// class always had.
    public AuthoredLiquid Liquid { get; init; } = AuthoredLiquid.Default;

    /// Whether nothing is authored, so the body keeps its seeded air, liquid and art.
    public bool IsEmpty => Archetype == null && SurfacePressureBar == null
        && !Breathable && Liquid == AuthoredLiquid.Default;

    /// <summary>
    /// The atmosphere these numbers describe, or none where no surface pressure was authored.
    /// </summary>
    /// <param name="radius">The body radius in metres, to top the atmosphere at the Karman line.</param>
    /// <param name="surfaceGravity">The surface gravity in m/s², to turn pressure into density.</param>
    /// <param name="equilibriumK">The equilibrium temperature in K (at least 100 K, colder air isn't a gas).</param>
    public AtmosphereDef? Air(double radius, double surfaceGravity, double equilibriumK)
    {
        // Without an authored pressure the scale height and molar mass are ignored and no
        // atmosphere is made.
        if (SurfacePressureBar is not { } bar)
            return null;
        double pressure = bar * PascalsPerBar;
        // Scale height: an authored one is used directly; otherwise derived from the molar mass
        // at the body's gravity: H = R*T/(M*g).
        double scaleHeightMetres = ScaleHeightKm is { } km
            ? km * 1000.0
            : 8.31446261815324 * Math.Max(equilibriumK, MinimumAirTemperatureK) / (MolarMassGPerMol / 1000.0 * surfaceGravity);
        // Hydrostatic balance, p = rho*g*H. For 1 bar, 29 g/mol, g = 9.81 and 288 K: H =
        // 8.314*288/(0.029*9.81), about 8,417 m, so density is about 1.21 kg/m³.
        double surfaceDensity = pressure / (surfaceGravity * scaleHeightMetres);
        return new AtmosphereDef
        {
            SurfaceDensity = surfaceDensity,
            ScaleHeight = scaleHeightMetres,
            TopAltitude = Atmosphere.KarmanTopAltitude(surfaceDensity, scaleHeightMetres, radius),
            SurfacePressure = pressure,
            Breathable = Breathable,
        };
    }

    /// <summary>
    /// The world applied over the seeded body: the authored liquid first, then an opaque sky
    /// where the authored pressure calls for one.
    /// </summary>
    public BodyDef Apply(BodyDef body)
    {
        // Appearance changes are gathered here and written back once at the end, so the body is
        // only rebuilt when its appearance changed.
        var appearance = body.Appearance;
        // Removing the water also zeroes the generated art's ocean coverage, so the art shows no
        // sea. Lakes and Default leave the seeded water as it is.
        if (Liquid == AuthoredLiquid.None)
        {
            body = body with { Water = null };
            if (appearance?.GeneratedArt is { } dry)
                appearance = appearance.With(generatedArt: dry.WithLook(oceanLevel: 0.0));
        }
        // The lava sea: an opaque molten liquid whose wave period follows the deep-water
        // relation sqrt(2*pi*wavelength/gravity) for its 40 m wavelength.
        else if (Liquid == AuthoredLiquid.Lava)
            if (body.Terrain is { } sea)
            {
                // Only a body with terrain gets a lava sea. The constant is 2*pi*40, so at g =
                // 9.81 the period is about 5.06 s. Gravity is floored at 0.001 so it is never
                // divided by zero.
                body = body with
                {
                    Water = new WaterDef
                    {
                        SeaLevelFraction = GlobalSeaLevel(sea),
                        SurfaceColor = MagmaSurfaceColor,
                        DeepColor = MagmaDeepColor,
                        SurfaceOpacity = 1.0,
                        FarOpacity = 1.0,
                        DeepOpacity = 1.0,
                        SurfaceStrokeMetres = 1.5,
                        Density = MagmaDensity,
                        Liquid = LiquidKind.Lava,
                        WaveAmplitudeMetres = MagmaWaveAmplitudeMetres,
                        WaveLengthMetres = MagmaWaveLengthMetres,
                        WavePeriodSeconds = Math.Sqrt(251.32741228718345 / Math.Max(body.SurfaceGravity, 0.001)),
                    },
                };
                // The art is only retinted where generated art exists; the lava sea is set either
                // way.
                if (appearance?.GeneratedArt is { } magma)
                {
                    appearance = appearance.With(generatedArt: magma.WithLook(
                        oceanLevel: MagmaOceanArtShare));
                }
            }
        // A sky thick enough to read as opaque from orbit: its haze layers get a floor opacity
        // and the atmosphere is drawn at least at the opaque thickness.
        if (SurfacePressureBar is { } pressure && pressure >= OpaqueSkyPressureBar)
            if (appearance?.AtmosphereVisuals is { HazeLayers: { Count: > 0 } haze } veil)
            {
                // A new array of layers: each is raised to the floor, and one already more opaque
                // keeps its own opacity.
                var opaqueHaze = new BodyHazeLayer[haze.Count];
                for (int i = 0; i < haze.Count; i++)
                    opaqueHaze[i] = haze[i] with { Opacity = Math.Max(haze[i].Opacity, OpaqueHazeOpacity) };
                appearance = appearance.With(atmosphereVisuals: veil with { HazeLayers = opaqueHaze },
                    atmosphereThickness: Math.Max(appearance.AtmosphereThickness, OpaqueAtmosphereThickness));
            }
        // When neither branch touched the appearance, the body comes back without an appearance
        // copy.
        return ReferenceEquals(appearance, body.Appearance) ? body : body with { Appearance = appearance };
    }

    /// <summary>
    /// The sea level, as a fraction of the radius, a body's terrain draws the lava ocean at:
    /// the terrain's highest possible crest (the sum of its fBm octave amplitudes) raised by 5%.
    /// </summary>
    internal static double GlobalSeaLevel(TerrainDef terrain)
    {
        // The crest is the geometric sum a*(1-p^n)/(1-p). For example a = 0.02, p = 0.5, n = 4
        // gives 0.0375, so the sea level is 0.039375. Outside 0 < p < 1 the crest is a times the
        // octave count (at least one), which is the exact sum at p = 1.
        double p = terrain.Persistence;
        double crest = p > 0.0 && p < 1.0 ? terrain.AmplitudeFraction * (1.0 - Maths.DeterministicMath.Pow(p, terrain.Octaves)) / (1.0 - p)
            : terrain.AmplitudeFraction * Math.Max(1, terrain.Octaves);
        return crest * GlobalSeaLevelOfBound;
    }

    /// <summary>
    /// Reads the "archetype", "atmosphere" and "liquid" blocks of one "planets" element, or none
    /// where the body is authored none of these. A pressure is mandatory once an atmosphere is
    /// authored, every other atmosphere field optional.
    /// </summary>
    internal static AuthoredWorld? Parse(JsonObject planet, string id)
    {
        PlanetArchetype? archetype = null;
        if (planet["archetype"] is { } archetypeNode)
        {
            string value = archetypeNode.GetValue<string>();
            // The first letter must be lowercase and the match ignores case, so "oceanWorld"
            // parses but "Temperate", an empty string and numeric enum values are refused.
            if (value.Length == 0 || !char.IsAsciiLetterLower(value[0])
                || !Enum.TryParse(value, ignoreCase: true, out PlanetArchetype parsed))
                throw new InvalidDataException($"body '{id}': unknown archetype '{value}'");
            archetype = parsed;
        }

        // Liquid names match exactly, case included.
        var liquid = AuthoredLiquid.Default;
        if (planet["liquid"] is { } liquidNode)
            liquid = liquidNode.GetValue<string>() switch
            {
                "none" => AuthoredLiquid.None,
                "lava" => AuthoredLiquid.Lava,
                "lakes" => AuthoredLiquid.Lakes,
                var value => throw new InvalidDataException($"body '{id}': liquid must be 'none', 'lava' or 'lakes', not '{value}'"),
            };

        double? pressure = null;
        double? scaleHeight = null;
        double molarMass = DefaultMolarMassGPerMol;
        bool breathable = false;
        if (planet["atmosphere"] is { } atmosphereNode)
        {
            var atmosphere = atmosphereNode as JsonObject
                ?? throw new InvalidDataException($"body '{id}': 'atmosphere' must be an object");
            // Any field beyond the four is refused, so a misspelt field fails instead of being
            // dropped.
            foreach (var (key, _) in atmosphere)
                if (key is not ("surfacePressureBar" or "scaleHeightKm" or "molarMassGPerMol" or "breathable"))
                    throw new InvalidDataException($"'{id}.atmosphere': unknown field '{key}'");
            // Once an atmosphere block is present it must carry a pressure, so Breathable never
            // stands without one.
            pressure = PositiveNumber(atmosphere, "surfacePressureBar", id)
                ?? throw new InvalidDataException($"body '{id}': 'atmosphere.surfacePressureBar' is required");
            scaleHeight = PositiveNumber(atmosphere, "scaleHeightKm", id);
            molarMass = PositiveNumber(atmosphere, "molarMassGPerMol", id) ?? DefaultMolarMassGPerMol;
            // "breathable" must be a JSON boolean when present.
            breathable = atmosphere["breathable"]?.GetValue<bool>() ?? false;
        }

        var world = new AuthoredWorld
        {
            Archetype = archetype, SurfacePressureBar = pressure, ScaleHeightKm = scaleHeight,
            MolarMassGPerMol = molarMass, Breathable = breathable, Liquid = liquid,
        };
        // A body that authors nothing keeps its seeded world.
        if (world.IsEmpty)
            return null;
        if (archetype is { } chosen && PlanetClassifier.IsGasRich(chosen) && (pressure != null || liquid != AuthoredLiquid.Default))
            throw new InvalidDataException($"body '{id}': a gas-rich archetype has no surface to carry an atmosphere or liquid block");
        // Lava passes when no archetype is authored, since the seeded one is kept; lakes need one
        // of the three named archetypes.
        if (liquid == AuthoredLiquid.Lava && archetype is not (null or PlanetArchetype.LavaWorld))
            throw new InvalidDataException($"body '{id}': a lava ocean needs the lavaWorld archetype");
        if (liquid == AuthoredLiquid.Lakes && archetype is not (PlanetArchetype.Desert or PlanetArchetype.Temperate or PlanetArchetype.OceanWorld))
            throw new InvalidDataException($"body '{id}': lakes need the desert, temperate or oceanWorld archetype");
        return world;
    }

    /// <summary>
    /// A JSON number that must be a finite positive quantity where present, with the
    /// body's id naming the failure where it is not.
    /// </summary>
    private static double? PositiveNumber(JsonObject json, string key, string id)
    {
        // A missing key and an explicit JSON null both count as absent.
        if (json[key] == null)
            return null;
        double value = json[key]!.GetValue<double>();
        // NaN, infinities, zero and negatives are all refused.
        if (!double.IsFinite(value) || value <= 0)
            throw new InvalidDataException($"body '{id}': '{key}' must be positive");
        return value;
    }
}
