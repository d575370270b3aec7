using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

// The Planet Lab's starting points, one per family PlanetLooks can dress from scratch.
public static class PlanetLookPresets
{
    /// <summary>
    /// Written as AtmosphereColor whenever Dress works on a body with no atmosphere.
    /// </summary>
    private const uint Airless = 0;

    /// <summary>Every preset the lab offers, in the order its picker lists them.</summary>
    public static IReadOnlyList<PlanetArchetype> All { get; } = Enum.GetValues<PlanetArchetype>();

    /// <summary>The preset's name in the lab menu.</summary>
    public static string Label(PlanetArchetype archetype) => archetype switch
    {
        PlanetArchetype.LavaWorld    => Loc.T("Lava world"),
        PlanetArchetype.HotRock      => Loc.T("Scorched rock"),
        PlanetArchetype.Desert       => Loc.T("Desert"),
        PlanetArchetype.Greenhouse   => Loc.T("Greenhouse"),
        PlanetArchetype.Temperate    => Loc.T("Temperate"),
        PlanetArchetype.OceanWorld   => Loc.T("Ocean world"),
        PlanetArchetype.IceWorld     => Loc.T("Ice world"),
        PlanetArchetype.SuperEarth   => Loc.T("Super-Earth"),
        PlanetArchetype.MiniNeptune  => Loc.T("Mini-Neptune"),
        PlanetArchetype.IceGiant     => Loc.T("Ice giant"),
        PlanetArchetype.WarmGiant    => Loc.T("Banded giant"),
        PlanetArchetype.ColdGiant    => Loc.T("Pale giant"),
        PlanetArchetype.HotJupiter   => Loc.T("Hot Jupiter"),
        PlanetArchetype.PuffySaturn  => Loc.T("Puffy giant"),
        PlanetArchetype.CarbonWorld  => Loc.T("Carbon world"),
        PlanetArchetype.IronWorld    => Loc.T("Iron-core world"),
        PlanetArchetype.ChthonianCore=> Loc.T("Stripped core"),
        _ => archetype.ToString(),
    };

    /// <summary>A gas giant is, for this one decision, the classifier's call.</summary>
    public static bool IsGasRich(PlanetArchetype archetype) => PlanetClassifier.IsGasRich(archetype);

    /// <summary>A world whose weather forms in an atmosphere - everything else has none.</summary>
    public static bool NeedsAir(PlanetArchetype archetype) =>
        IsGasRich(archetype) || archetype is PlanetArchetype.Greenhouse or PlanetArchetype.Temperate or PlanetArchetype.OceanWorld;

    /// <summary>An ocean world's whole point is its seas.</summary>
    public static bool HasSeas(PlanetArchetype archetype) =>
        archetype is PlanetArchetype.OceanWorld or PlanetArchetype.Temperate;

    /// <summary>
    /// What <see cref="Dress"/> cannot make of <paramref name="body"/> as the preset stands: air
    /// layers over a body that has no atmosphere, seas over a body that has no water.
    /// </summary>
    public static Skipped SkippedOn(BodyDef body, PlanetArchetype archetype)
    {
        ArgumentNullException.ThrowIfNull(body);
        var skipped = Skipped.None;
        // Only a null Atmosphere counts as airless. Any atmosphere present, however thin, passes.
        // A body that fits the preset gives None.
        if (body.Atmosphere is null && NeedsAir(archetype)) skipped |= Skipped.AirLayers;
        if (body.Water is null && HasSeas(archetype)) skipped |= Skipped.Seas;
        return skipped;
    }

    /// <summary>The skips a <see cref="SkippedOn"/> call returns; they combine like file modes.</summary>
    [Flags]
    public enum Skipped
    {
        /// <summary>
        /// Each value is its own bit, so results combine with | and are tested with &amp; or
        /// HasFlag.
        /// </summary>
        None = 0,
        AirLayers = 1 << 0,
        Seas = 1 << 1,
    }

    /// <summary>The equilibrium temperature the preset would be classified at - 255 K when nothing says otherwise.</summary>
    private static double TypicalEquilibriumK(PlanetArchetype archetype) => archetype switch
    {
        PlanetArchetype.LavaWorld => 1500,
        PlanetArchetype.HotJupiter => 1400,
        PlanetArchetype.ChthonianCore => 1300,
        PlanetArchetype.HotRock => 520,
        PlanetArchetype.Greenhouse => 330,
        PlanetArchetype.Desert => 230,
        PlanetArchetype.Temperate => 265,
        PlanetArchetype.OceanWorld => 275,
        PlanetArchetype.SuperEarth => 250,
        PlanetArchetype.PuffySaturn => 750,
        PlanetArchetype.MiniNeptune => 420,
        PlanetArchetype.CarbonWorld => 300,
        PlanetArchetype.IceWorld => 110,
        PlanetArchetype.WarmGiant => 150,
        PlanetArchetype.IronWorld => 500,
        PlanetArchetype.IceGiant => 65,
        PlanetArchetype.ColdGiant => 90,
        _ => 255,
    };

    /// <summary>
    /// Repaints the body from the archetype and seed. Every random roll comes from the seed. The
    /// body's star, limb shading, picture, rings, plumes, rocks, ground brightness, lighting and
    /// atmosphere gradient are carried over.
    /// </summary>
    public static BodyDef Dress(BodyDef body, PlanetArchetype archetype, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The clamp keeps a zero radius from making the density 0/0 and so NaN.
        var radius = Math.Max(body.Radius, 1);
        // Solves g = GM/r² for M. Earth-like g = 9.81 and r = 6.371e6 m gives about 5.97e24 kg, so
        // about 5510 kg/m³ on the next line.
        var mass = body.SurfaceGravity * radius * radius / 6.6743e-11;
        var meanDensity = mass / (4.0 / 3.0 * Math.PI * radius * radius * radius);
        var airless = body.Atmosphere is null;
        var random = new ProceduralStarSystemGenerator.StableRandom(seed);
        // The Air roll comes from the body, not the draw: 1 when airless, 0 otherwise.
        var rolls = PlanetLooks.Rolls.Draw(random) with { Air = airless ? 1 : 0 };
        var look = PlanetLooks.Dress(
            body, archetype, meanDensity, TypicalEquilibriumK(archetype), !airless,
            seed, giantIndex: 0, rolls: rolls, rings: body.Appearance?.Rings);
        var lookAppearance = look.Appearance;
        var appearance = body.Appearance;
        var art = lookAppearance.GeneratedArt;
        // Rocky bodies without atmosphere lose their art clouds. Gas-rich archetypes keep them.
        if (airless && art is not null && !IsGasRich(archetype)) art = art.WithClouds(0);
        // With no appearance on the body, limb shading takes Default and ground brightness 1.
        return body with
        {
            Appearance = new BodyAppearance
            {
                OceanColor = lookAppearance.OceanColor,
                SurfaceColor = lookAppearance.SurfaceColor,
                SurfaceStrokeMetres = lookAppearance.SurfaceStrokeMetres,
                AtmosphereColor = airless ? Airless : lookAppearance.AtmosphereColor,
                SkyColor = airless ? null : lookAppearance.SkyColor,
                AtmosphereThickness = airless ? 0 : lookAppearance.AtmosphereThickness,
                InteriorColor = lookAppearance.InteriorColor,
                SurfaceTexture = lookAppearance.SurfaceTexture,
                AtmosphereVisuals = FitToAir(lookAppearance.AtmosphereVisuals, body.Atmosphere),
                GeneratedArt = art,
                Star = appearance?.Star,
                LimbShading = appearance?.LimbShading ?? BodyLimbShading.Default,
                Picture = appearance?.Picture,
                Rings = appearance?.Rings,
                SurfacePlumes = appearance?.SurfacePlumes,
                Rocks = appearance?.Rocks,
                GroundBrightness = appearance?.GroundBrightness ?? 1,
                Lighting = appearance?.Lighting,
                CloudCover = lookAppearance.CloudCover,
                AtmosphereGradient = appearance?.AtmosphereGradient,
            },
            Water = Recolour(body.Water, look.Water),
        };
    }

    // Keeps the cloud layers that sit within the air and at least 100 m up, clips haze to the
    // air's top, and gives null when nothing is left or there is no air.
    internal static BodyAtmosphereVisuals? FitToAir(BodyAtmosphereVisuals? visuals, AtmosphereDef? air)
    {
        // No air, or no visuals, leaves nothing to fit, so the result is null.
        if (visuals is null || air is null) return null;
        var height = air.Value.TopAltitude;
        var clouds = new List<BodyCloudLayer>(visuals.CloudLayers.Count);
        foreach (var layer in visuals.CloudLayers)
            if (layer.HighestExtentMetres <= height
                && layer.HighestExtentMetres >= 100) clouds.Add(layer);
        var haze = new List<BodyHazeLayer>(visuals.HazeLayers.Count);
        foreach (var layer in visuals.HazeLayers)
        {
            // With the top at 50000 m, haze at 40000–60000 m is clipped to 40000–50000 m. Haze at
            // 50000–60000 m has no part inside the air and is dropped.
            if (layer.TopAltitudeMetres <= height) { haze.Add(layer); continue; }
            if (layer.BaseAltitudeMetres < height) haze.Add(layer with { TopAltitudeMetres = height });
        }
        // Null rather than empty lists, so callers treat "nothing left" the same as "no air".
        return clouds.Count == 0 && haze.Count == 0 ? null
            : visuals with { CloudLayers = clouds, HazeLayers = haze };
    }

    // Takes the look's water colours onto the body's own water; a body without water, or a
    // look without, keeps what it had.
    private static WaterDef? Recolour(WaterDef? water, WaterDef? look)
    {
        // Only the three colours move across. Every other field of the body's water stays as
        // authored.
        if (water is not { } authored || look is not { } painted) return water;
        return authored with
        {
            SurfaceColor = painted.SurfaceColor,
            DeepColor = painted.DeepColor,
            ShoreColor = painted.ShoreColor,
        };
    }
}
