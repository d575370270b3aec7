/*
 * Derives, from one body JSON document, the list of parameter rows an editor can vary, grouped as
 * art, sky, clouds, spaceClouds, water, terrain, ground and rings. For creates a private Builder
 * around the body and runs the section methods in a fixed order. Each section asks the Builder to
 * add a row per path, and the Builder adds it only when the document holds a value of the kind the
 * row needs, so one body's list differs from another's. Rows are appended in call order, which
 * makes the section order and the call order inside each section the list order. Some sections
 * also read document values to decide which rows exist at all: the generated art style, the cloud,
 * haze and ring arrays, and the terrain kind.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Declares, for one body document, the artwork of that body that is safe to vary at runtime.
/// </summary>
/// <remarks>
/// A fixed list of sliders cannot serve every body, so this derives the list from what the body
/// actually declares. Every row names a path the body holds a value at.
/// </remarks>
public static class PlanetLabParams
{
    private const string Appearance = "appearance";
    /// <summary>
    /// The two constants are joined at compile time, so every visuals path starts with
    /// "appearance.atmosphereVisuals".
    /// </summary>
    private const string Visuals = Appearance + ".atmosphereVisuals";
    private const double Tau = 2 * System.Math.PI;
    /// <summary>
    /// Air height in meters, used when atmosphere.topAltitude is missing, not read as a number, or
    /// not above zero; it gives cloud altitude sliders a top of 120 000 m.
    /// </summary>
    private const double FallbackAirTop = 100_000;
    /// <summary>
    /// Upper end of every seed slider; a stored seed above it still gets a row, because Integer
    /// widens the range to the value.
    /// </summary>
    private const int MaxSeed = int.MaxValue;

    /// <summary>
    /// Builds a new Builder on each call, so no rows or state carry over between bodies; the
    /// returned list is the Builder's own List of rows.
    /// </summary>
    public static IReadOnlyList<PlanetLabParam> For(JsonObject body)
    {
        // A null body throws here before any path is read.
        ArgumentNullException.ThrowIfNull(body);

        Builder builder = new(body);
        // Calling the sections in this order sets the row order the caller receives, with art
        // first and rings last.
        Art(builder);
        Sky(builder);
        Clouds(builder);
        SpaceClouds(builder);
        Water(builder);
        Terrain(builder);
        Ground(builder);
        Rings(builder);
        return builder.Rows;
    }

    // Painted art leads the list.
    private static void Art(Builder b)
    {
        // The whole art group depends on generatedArt existing; without it there are no style,
        // seed, palette or knob rows.
        if (!b.Has($"{Appearance}.generatedArt"))
        {
            return;
        }

        // The style choices follow the order of PlanetArtStyles.All; Choice appends the body's
        // current style when it is not among them.
        List<string> styles = [];
        foreach (PlanetArtStyle style in PlanetArtStyles.All)
        {
            styles.Add(style.Id);
        }

        b.Choice("art", Loc.T("Style"), $"{Appearance}.generatedArt.style", styles,
            Loc.T("Which painted look the planet gets. Each style reads its own colors and numbers."));
        b.Integer("art", Loc.T("Pattern seed"), $"{Appearance}.generatedArt.seed", 0, MaxSeed,
            Loc.T("Rolls a different surface pattern with the same settings."));

        // The knob set belongs to the style, so it is read from the current value, not from a
        // fixed list.
        string? style2 = b.Text($"{Appearance}.generatedArt.style");
        // The loop does not stop at the first match, so if two styles shared an id the later one
        // would supply the palette and knobs.
        PlanetArtStyle? known = null;
        foreach (PlanetArtStyle candidate in PlanetArtStyles.All)
        {
            if (candidate.Id == style2)
            {
                known = candidate;
            }
        }

        // An unmatched or non-text style ends the group here, leaving only the style and seed
        // rows.
        if (known is null)
        {
            return;
        }

        // One color row per palette slot, indexed by position, for example slot 2 maps to
        // appearance.generatedArt.colors[2] and is labelled with that slot's translated name.
        for (int slot = 0; slot < known.PaletteSlots.Count; slot++)
        {
            b.PaletteColor("art", Loc.T(known.PaletteSlots[slot]), $"{Appearance}.generatedArt.colors[{slot}]",
                Loc.T("A color the painted style blends across the planet."));
        }

        // Each knob becomes a 0 to 1 slider with step 0.01 at generatedArt.<knob.Key>; a knob the
        // document has no number for gets no row, because the Number builder skips it.
        foreach (PlanetArtKnob knob in known.Knobs)
        {
            b.Number("art", Loc.T(knob.Label), $"{Appearance}.generatedArt.{knob.Key}", 0, 1, 0.01, Loc.T(knob.Hint));
        }
    }

    private static void Sky(Builder b)
    {
        // Sky rows have no group guard: each appears only if its own value is present, so a body
        // with limb shading but no limb color still gets the other limb rows.
        b.Color("sky", Loc.T("Halo color"), $"{Appearance}.atmosphereColor",
            Loc.T("The glow around the planet's edge; its opacity is the last two hex digits."));
        b.Color("sky", Loc.T("Sky color"), $"{Appearance}.skyColor",
            Loc.T("The sky seen from the ground and the haze tint on the way up."));
        b.Number("sky", Loc.T("Halo thickness"), $"{Appearance}.atmosphereThickness", 0, 1, 0.005,
            Loc.T("How far the halo reaches, as a share of the radius."));

        // The toggle needs a real JSON boolean; a string such as "true" produces no row.
        b.Toggle("sky", Loc.T("Limb shading"), $"{Appearance}.limbShading.enabled",
            Loc.T("Darkens or tints the planet's edge to hint at thick air."));
        b.Number("sky", Loc.T("Limb strength"), $"{Appearance}.limbShading.strength", 0, 1, 0.01,
            Loc.T("How strongly the edge is tinted."));
        b.Number("sky", Loc.T("Limb width"), $"{Appearance}.limbShading.width", 0, 5, 0.01,
            Loc.T("How wide the tinted band is, as a share of the radius."));
        b.Number("sky", Loc.T("Limb softness"), $"{Appearance}.limbShading.softness", 0, 1, 0.01,
            Loc.T("How gently the tint fades toward the center."));
        b.Number("sky", Loc.T("Limb fade start"), $"{Appearance}.limbShading.fadeStart", 0, 10, 0.01,
            Loc.T("The view size, in planet radii, where the tint starts to fade out."));
        // The fade end range runs to 1000 radii with a 0.5 step, far wider than the fade start's 0
        // to 10.
        b.Number("sky", Loc.T("Limb fade end"), $"{Appearance}.limbShading.fadeEnd", 0, 1000, 0.5,
            Loc.T("The view size, in planet radii, where the tint is gone."));
        b.Color("sky", Loc.T("Limb color"), $"{Appearance}.limbShading.color",
            Loc.T("The tint of the edge."));
    }

    /// <summary>
    /// Known cloud-layer shapes; Choice appends a layer's own style if it is not one of these
    /// seven.
    /// </summary>
    private static readonly string[] CloudLayerStyles =
    {
        "convective", "sheet", "wispy", "cellular", "storm", "banded", "mixed",
    };

    private static readonly string[] SpaceCloudStyles =
    {
        "clumps", "deck", "swirls", "haze", "dust", "bands", "storms",
    };

    // Cloud rows carry their own id in the label, so two layers of the same body remain
    // tellable apart.
    private static void Clouds(Builder b)
    {
        // Altitude and thickness ranges follow the air height, for example a top of 50 000 m gives
        // altitude 0 to 60 000 and thickness 0 to 50 000.
        double airTop = b.Number("atmosphere.topAltitude") ?? FallbackAirTop;
        if (airTop <= 0)
        {
            airTop = FallbackAirTop;
        }

        // ArrayLength returns 0 when the array is missing or not an array, which skips the loop.
        int cloudLayers = b.ArrayLength($"{Visuals}.cloudLayers");
        for (int i = 0; i < cloudLayers; i++)
        {
            string row = $"{Visuals}.cloudLayers[{i}]";
            // A layer without a text id is named by its zero-based index, so a third unnamed layer
            // gives labels such as "Cloud 2: Style".
            string id = b.Text($"{row}.id") ?? i.ToString(CultureInfo.InvariantCulture);

            // The field name is passed through Loc.Mark and then translated inside CloudLayerName
            // before it is placed after the layer id.
            b.Choice("clouds", CloudLayerName(id, Loc.Mark("Style")), $"{row}.style", CloudLayerStyles,
                Loc.T("The shape of the clouds in this layer."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Altitude")), $"{row}.altitudeMetres", 0, airTop * 1.2,
                /*step*/ 100, Loc.T("Height of the layer's base above the ground, in meters."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Thickness")), $"{row}.thicknessMetres", 0, airTop,
                100, Loc.T("How tall the layer is, in meters."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Feature width")), $"{row}.featureWidthMetres", 0, 2_000_000,
                100, Loc.T("Typical width of one cloud or cell, in meters."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Feature height")), $"{row}.featureHeightMetres", 0, 500_000,
                100, Loc.T("Typical height of one cloud, in meters."));
            // Coverage starts at 0.01, not 0; a stored value below that widens the minimum to the
            // stored value.
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Coverage")), $"{row}.coverage", 0.01, 1, 0.01,
                Loc.T("How much of the sky the layer covers."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Clustering")), $"{row}.clustering", 0, 1, 0.01,
                Loc.T("How much the clouds bunch into groups instead of spreading evenly."));
            b.Color("clouds", CloudLayerName(id, Loc.Mark("Top color")), $"{row}.topColor",
                Loc.T("Color of the sunlit tops."));
            b.Color("clouds", CloudLayerName(id, Loc.Mark("Base color")), $"{row}.baseColor",
                Loc.T("Color of the shaded undersides."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Opacity")), $"{row}.opacity", 0, 1, 0.01,
                Loc.T("How solid the clouds look."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Wind")), $"{row}.windMetresPerSecond", 0, 600,
                /*step*/ 1, Loc.T("How fast the layer drifts, in meters per second."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Evolution")), $"{row}.evolution", 0, 1, 0.01,
                Loc.T("How fast the cloud shapes change over time."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Turbulence")), $"{row}.turbulence", 0, 1, 0.01,
                Loc.T("How ragged the cloud edges are."));
            // Latitude center spans minus to plus half pi radians, pole to pole.
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Latitude center")), $"{row}.latitudeCentreRad",
                -System.Math.PI / 2, System.Math.PI / 2, 0.01,
                Loc.T("The latitude the layer is centered on, in radians."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Latitude spread")), $"{row}.latitudeSpreadRad",
                0, System.Math.PI, 0.01,
                Loc.T("How far from that latitude the layer reaches, in radians."));
            b.Number("clouds", CloudLayerName(id, Loc.Mark("Min zoom")), $"{row}.minCameraZoom", 0, 1, 0.0005,
                Loc.T("The closest zoom level at which the layer is drawn."));
        }

        // Haze layers follow the same pattern as cloud layers, with their own array, id fallback
        // and "Haze" label prefix.
        int hazeLayers = b.ArrayLength($"{Visuals}.hazeLayers");
        for (int i = 0; i < hazeLayers; i++)
        {
            string row = $"{Visuals}.hazeLayers[{i}]";
            string id = b.Text($"{row}.id") ?? i.ToString(CultureInfo.InvariantCulture);

            b.Number("clouds", HazeLayerName(id, Loc.Mark("Base altitude")), $"{row}.baseAltitudeMetres", 0, airTop * 1.2,
                100, Loc.T("Where the haze starts, in meters above the ground."));
            b.Number("clouds", HazeLayerName(id, Loc.Mark("Top altitude")), $"{row}.topAltitudeMetres", 0, airTop * 1.2,
                100, Loc.T("Where the haze ends, in meters above the ground."));
            b.Color("clouds", HazeLayerName(id, Loc.Mark("Color")), $"{row}.color", Loc.T("The haze tint."));
            b.Number("clouds", HazeLayerName(id, Loc.Mark("Opacity")), $"{row}.opacity", 0, 1, 0.01,
                Loc.T("How thick the haze looks."));
            b.Number("clouds", HazeLayerName(id, Loc.Mark("Grain")), $"{row}.grain", 0, 1, 0.01,
                Loc.T("How much the haze is broken up into fine texture."));
            b.Number("clouds", HazeLayerName(id, Loc.Mark("Wind")), $"{row}.windMetresPerSecond", 0, 600,
                1, Loc.T("How fast the haze drifts, in meters per second."));
        }
    }

    // Space clouds are the cloud cover seen from orbit.
    private static void SpaceClouds(Builder b)
    {
        // Space cloud rows live under appearance.cloudCover and, like sky rows, each one appears
        // only when its own value is present.
        b.Choice("spaceClouds", Loc.T("Style"), $"{Appearance}.cloudCover.style", SpaceCloudStyles,
            Loc.T("The shape of the cloud field seen from space."));
        b.Integer("spaceClouds", Loc.T("Seed"), $"{Appearance}.cloudCover.seed", 0, MaxSeed,
            Loc.T("Rolls a different cloud pattern."));
        b.Number("spaceClouds", Loc.T("Coverage"), $"{Appearance}.cloudCover.coverage", 0.01, 1, 0.01,
            Loc.T("How much of the planet the clouds cover."));
        b.Color("spaceClouds", Loc.T("Top color"), $"{Appearance}.cloudCover.topColor",
            Loc.T("Color of the sunlit cloud tops."));
        b.Color("spaceClouds", Loc.T("Base color"), $"{Appearance}.cloudCover.baseColor",
            Loc.T("Color of the shaded cloud sides."));
        b.Number("spaceClouds", Loc.T("Opacity"), $"{Appearance}.cloudCover.opacity", 0, 1, 0.01,
            Loc.T("How solid the clouds look."));
        b.Number("spaceClouds", Loc.T("Band strength"), $"{Appearance}.cloudCover.bandStrength", 0, 1, 0.01,
            Loc.T("How strongly the clouds line up in latitude bands."));
        // Storm count is an integer slider from 0 to 40, step 1.
        b.Integer("spaceClouds", Loc.T("Storm count"), $"{Appearance}.cloudCover.stormCount", 0, 40,
            Loc.T("How many large storm systems are placed."));
        b.Number("spaceClouds", Loc.T("Polar caps"), $"{Appearance}.cloudCover.polarCaps", 0, 1, 0.01,
            Loc.T("How much cloud gathers over the poles."));
        b.Number("spaceClouds", Loc.T("Wind speed"), $"{Appearance}.cloudCover.speedMetresPerSecond", 0, 600,
            1, Loc.T("The real wind speed at the cloud tops, in meters per second."));
        b.Number("spaceClouds", Loc.T("Visual speed"), $"{Appearance}.cloudCover.visualSpeed", 0, 5000,
            1, Loc.T("How much faster the clouds drift on screen than the wind speed says."));
        b.Number("spaceClouds", Loc.T("Differential rotation"), $"{Appearance}.cloudCover.differential", 0, 1, 0.01,
            Loc.T("How much faster the equator turns than the poles."));
        b.Number("spaceClouds", Loc.T("Limb thickening"), $"{Appearance}.cloudCover.limbThickening", 0, 1, 0.01,
            Loc.T("How much thicker the clouds look near the planet's edge."));
    }

    private static void Water(Builder b)
    {
        // Water paths sit at the document root under "water", not under appearance.
        b.Color("water", Loc.T("Surface color"), "water.surfaceColor",
            Loc.T("The color of shallow water."));
        b.Color("water", Loc.T("Deep color"), "water.deepColor",
            Loc.T("The color of deep water."));
        b.Color("water", Loc.T("Shore color"), "water.shoreColor",
            Loc.T("The color of the water at the coast."));
        // Sea level moves by as little as 0.00001 of the radius within plus or minus 0.05.
        b.Number("water", Loc.T("Sea level"), "water.seaLevelFraction", -0.05, 0.05, 0.00001,
            Loc.T("Where the sea sits against the terrain, as a share of the radius."));
        b.Number("water", Loc.T("Wave height"), "water.waveAmplitudeMetres", 0, 50, 0.01,
            Loc.T("The height of the main swell, in meters."));
        b.Number("water", Loc.T("Wave length"), "water.waveLengthMetres", 1, 2000, 1,
            Loc.T("The distance between swell crests, in meters."));
        b.Number("water", Loc.T("Wave period"), "water.wavePeriodSeconds", 0.5, 60, 0.01,
            Loc.T("The time between swell crests, in seconds."));
        b.Number("water", Loc.T("Coast width"), "water.coastWidthMetres", 0, 500_000, 100,
            Loc.T("How wide the shallow shore band is, in meters."));
        b.Number("water", Loc.T("Deep width"), "water.deepWidthMetres", 0, 2_000_000, 1000,
            Loc.T("How far from shore the water turns fully deep, in meters."));
        b.Number("water", Loc.T("Surface opacity"), "water.surfaceOpacity", 0, 1, 0.01,
            Loc.T("How solid shallow water looks."));
        b.Number("water", Loc.T("Deep opacity"), "water.deepOpacity", 0, 1, 0.01,
            Loc.T("How solid deep water looks."));
        b.Number("water", Loc.T("Far opacity"), "water.farOpacity", 0, 1, 0.01,
            Loc.T("How solid the sea looks from a distance."));
        b.Number("water", Loc.T("Surface visibility"), "water.surfaceVisibilityMetres", 0, 10_000, 10,
            Loc.T("How far you can see below the surface, in meters."));
        b.Number("water", Loc.T("Deep visibility"), "water.deepVisibilityMetres", 0, 10_000, 10,
            Loc.T("How far you can see in the deep, in meters."));
        b.Number("water", Loc.T("Darkness depth"), "water.darknessDepthMetres", 0, 20_000, 10,
            Loc.T("The depth at which the water turns black, in meters."));
        b.Number("water", Loc.T("Stroke"), "water.surfaceStrokeMetres", 0, 20, 0.1,
            Loc.T("The thickness of the line drawn along the water's top, in meters."));
    }

    // Only the noise recipe is tunable; other terrain kinds get no rows.
    private static void Terrain(Builder b)
    {
        // A missing or non-text kind is treated as the noise recipe; any other text kind ends the
        // section with no terrain rows.
        string? kind = b.Text("terrain.kind");
        if (kind is not null && kind != "noise")
        {
            return;
        }

        // Relief is limited to 2 percent of the radius, step 0.00005.
        b.Number("terrain", Loc.T("Relief"), "terrain.amplitudeFraction", 0, 0.02, 0.00005,
            Loc.T("How tall the terrain gets, as a share of the radius."));
        b.Number("terrain", Loc.T("Base frequency"), "terrain.baseFrequency", 1, 30, 0.1,
            Loc.T("How many large hills and basins ring the planet."));
        b.Integer("terrain", Loc.T("Octaves"), "terrain.octaves", 1, 16,
            Loc.T("How many layers of finer detail are added."));
        b.Number("terrain", Loc.T("Persistence"), "terrain.persistence", 0, 1, 0.01,
            Loc.T("How much each finer layer keeps of the one before."));
        b.Integer("terrain", Loc.T("Seed"), "terrain.seed", 0, MaxSeed,
            Loc.T("Rolls a different landscape."));
        b.Number("terrain", Loc.T("Lacunarity"), "terrain.lacunarity", 0, 4, 0.01,
            Loc.T("How much finer each layer of detail is. Zero uses the default."));
        b.Number("terrain", Loc.T("Ridges"), "terrain.ridgeFactor", 0, 1, 0.01,
            Loc.T("How much the terrain forms sharp ridge lines."));
        b.Number("terrain", Loc.T("Sharpness"), "terrain.sharpness", 0, 4, 0.01,
            Loc.T("How steep the slopes get. Keep it at 1 or more so landing stays cheap to compute."));
        b.Number("terrain", Loc.T("Warp"), "terrain.warpStrength", 0, 1, 0.01,
            Loc.T("How much the terrain is twisted into swirled shapes."));
    }

    private static void Ground(Builder b)
    {
        // Ground rows mix plain appearance colors with the surfaceTexture and rocks subgroups
        // further down.
        b.Color("ground", Loc.T("Ocean color"), $"{Appearance}.oceanColor",
            Loc.T("The color of the sea seen from far away."));
        b.Color("ground", Loc.T("Surface color"), $"{Appearance}.surfaceColor",
            Loc.T("The color of the ground at the horizon line."));
        b.Color("ground", Loc.T("Interior color"), $"{Appearance}.interiorColor",
            Loc.T("The color of cut rock below the surface."));
        b.Number("ground", Loc.T("Ground brightness"), $"{Appearance}.groundBrightness", 0, 4, 0.01,
            Loc.T("Scales how bright the ground looks in sunlight."));
        b.Number("ground", Loc.T("Surface stroke"), $"{Appearance}.surfaceStrokeMetres", 0, 50, 0.1,
            Loc.T("The thickness of the line drawn along the ground, in meters."));

        // The texture style choices are copied from SurfaceTextureFamily.All into a list.
        List<string> textures = new(SurfaceTextureFamily.All);
        b.Choice("ground", Loc.T("Texture style"), $"{Appearance}.surfaceTexture.style", textures,
            Loc.T("The baked ground texture drawn close to the surface."));
        b.Number("ground", Loc.T("Texture depth"), $"{Appearance}.surfaceTexture.depthMetres", 0, 500, 1,
            Loc.T("How deep the textured ground band reaches, in meters."));
        b.Number("ground", Loc.T("Texture tile width"), $"{Appearance}.surfaceTexture.tileWidthMetres", 1, 2000,
            1, Loc.T("How far the texture goes before it repeats, in meters."));
        b.Number("ground", Loc.T("Texture min zoom"), $"{Appearance}.surfaceTexture.minCameraZoom", 0, 5, 0.01,
            Loc.T("The closest zoom level at which the texture is drawn."));
        b.Color("ground", Loc.T("Texture color"), $"{Appearance}.surfaceTexture.baseColor",
            Loc.T("The tint of the ground texture."));
        b.Number("ground", Loc.T("Texture opacity"), $"{Appearance}.surfaceTexture.alpha", 0, 1, 0.01,
            Loc.T("How solid the ground texture looks."));

        // Rock rows each stand on their own values; the min and max size ranges are set separately
        // and are not checked against each other.
        b.Number("ground", Loc.T("Rock density"), $"{Appearance}.rocks.density", 0, 2, 0.01,
            Loc.T("How many rocks lie on the ground."));
        b.Number("ground", Loc.T("Rock min size"), $"{Appearance}.rocks.minSizeMetres", 0, 50, 0.05,
            Loc.T("The smallest rock, in meters."));
        b.Number("ground", Loc.T("Rock max size"), $"{Appearance}.rocks.maxSizeMetres", 0, 100, 0.05,
            Loc.T("The biggest rock, in meters."));
        b.Number("ground", Loc.T("Rock size bias"), $"{Appearance}.rocks.sizeBias", 0, 10, 0.05,
            Loc.T("Higher values make small rocks far more common than big ones."));
        b.Number("ground", Loc.T("Rock tilt"), $"{Appearance}.rocks.maxTiltRad", 0, System.Math.PI / 2, 0.01,
            Loc.T("The most a rock can lean, in radians."));
        b.Number("ground", Loc.T("Rock opacity"), $"{Appearance}.rocks.alpha", 0, 1, 0.01,
            Loc.T("How solid the rocks look."));
    }

    private static void Rings(Builder b)
    {
        // The shared ring rows come before the per-layer rows, so the band rows always follow them
        // in the list.
        b.Number("rings", Loc.T("Tilt"), $"{Appearance}.rings.tiltDeg", 0, 90, 0.1,
            Loc.T("The viewing angle above the ring plane, in degrees."));
        b.Number("rings", Loc.T("Rotation"), $"{Appearance}.rings.rotationDeg", -360, 360, 0.1,
            Loc.T("The direction of the rings' long axis, in degrees."));
        b.Number("rings", Loc.T("Opacity"), $"{Appearance}.rings.opacity", 0, 1, 0.01,
            Loc.T("How solid the whole ring system looks."));
        b.Number("rings", Loc.T("Detail"), $"{Appearance}.rings.detail", 0, 1, 0.01,
            Loc.T("How much fine ringlet structure is drawn."));
        b.Number("rings", Loc.T("Shadow strength"), $"{Appearance}.rings.shadowStrength", 0, 1, 0.01,
            Loc.T("How dark the shadows between the planet and the rings are."));
        b.Integer("rings", Loc.T("Seed"), $"{Appearance}.rings.seed", 0, MaxSeed,
            Loc.T("Rolls a different ringlet pattern."));

        // Ring labels count from one, so layers[0] gives "Ring 1: Color", unlike cloud and haze
        // labels, which use the zero-based index.
        int layers = b.ArrayLength($"{Appearance}.rings.layers");
        for (int i = 0; i < layers; i++)
        {
            string prefix = $"{Appearance}.rings.layers[{i}]";
            string band = Loc.F("Ring {0}: {1}", i + 1, Loc.T(Loc.Mark("Color")));

            b.Color("rings", band, $"{prefix}.color", Loc.T("The color of this band."));
            b.Number("rings", Loc.F("Ring {0}: {1}", i + 1, Loc.T(Loc.Mark("Opacity"))),
                $"{prefix}.opacity", 0, 1, 0.01, Loc.T("How solid this band looks."));
            b.Number("rings", Loc.F("Ring {0}: {1}", i + 1, Loc.T(Loc.Mark("Ringlets"))),
                $"{prefix}.ringlets", 0, 1, 0.01, Loc.T("How strongly this band breaks into thin ringlets."));
        }
    }

    /// <summary>Names a cloud-layer field with the layer's own id, for example "Cloud mid: Style".</summary>
    private static string CloudLayerName(string id, string name) =>
        Loc.F("Cloud {0}: {1}", id, Loc.T(name));

    /// <summary>Names a haze-layer field with the layer's own id, for example "Haze base: Color".</summary>
    private static string HazeLayerName(string id, string name) =>
        Loc.F("Haze {0}: {1}", id, Loc.T(name));

    /// <summary>
    /// Holds the body being read and the rows built so far; its reader methods return values or
    /// null, and its row methods append a row only after those reads succeed.
    /// </summary>
    private sealed class Builder
    {
        public Builder(JsonObject body)
        {
            Body = body;
        }

        public JsonObject Body { get; }

        public List<PlanetLabParam> Rows { get; } = new();

        public bool Has(string path)
        {
            // Delegates presence checks to PlanetLabJsonPath.Exists with the same dotted and
            // indexed path syntax used throughout.
            return PlanetLabJsonPath.Exists(Body, path);
        }

        public int ArrayLength(string path)
        {
            // Returns 0 for a missing path or a non-array node, so callers can loop without
            // checking first.
            return PlanetLabJsonPath.TryGet(Body, path, out JsonNode? node) && node is JsonArray array
                ? array.Count : 0;
        }

        public string? Text(string path)
        {
            // Only a JSON string yields text; numbers, booleans, objects and missing paths all
            // give null.
            return PlanetLabJsonPath.TryGet(Body, path, out JsonNode? node)
                && node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        }

        public double? Number(string path)
        {
            // A missing path gives null; otherwise the node goes to PlanetLabJsonNumber.Read.
            return PlanetLabJsonPath.TryGet(Body, path, out JsonNode? node)
                ? PlanetLabJsonNumber.Read(node) : (double?) null;
        }

        /// <summary>
        /// Adds a slider row when the path reads as a number, widening the range to include the
        /// current value.
        /// </summary>
        public void Number(string group, string label, string path, double min, double max,
            double step, string hint)
        {
            if (Number(path) is not double value)
            {
                return;
            }

            // Widening keeps the stored value inside the slider, for example a wind of 700 with a
            // range of 0 to 600 becomes 0 to 700, and a coverage of 0.005 with a minimum of 0.01
            // becomes 0.005 to 1.
            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Number,
                Math.Min(min, value), Math.Max(max, value), step, null, hint));
        }

        /// <summary>
        /// Works like the Number row but with step 1; the current value is not rounded, only used
        /// to widen the range.
        /// </summary>
        public void Integer(string group, string label, string path, double min, double max, string hint)
        {
            if (Number(path) is not double value)
            {
                return;
            }

            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Integer,
                Math.Min(min, value), Math.Max(max, value), 1, null, hint));
        }

        public void Color(string group, string label, string path, string hint)
        {
            string? hex = Text(path);
            // The text must parse with ColorHex, otherwise no row is added; color rows carry zero
            // range and step and no choices.
            if (hex is null || !ColorHex.TryParse(hex, out _))
            {
                return;
            }

            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Color, 0, 0, 0, null, hint));
        }

        // A palette slot may be absent from the document; the row is still offered rather than
        // hidden.
        public void PaletteColor(string group, string label, string path, string hint)
        {
            if (PlanetLabJsonPath.TryGet(Body, path, out _))
            {
                string? hex = Text(path);
                if (hex is null || !ColorHex.TryParse(hex, out _))
                {
                    return;
                }
            }

            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Color, 0, 0, 0, null, hint));
        }

        public void Toggle(string group, string label, string path, string hint)
        {
            if (!PlanetLabJsonPath.TryGet(Body, path, out JsonNode? node)
                || node is not JsonValue value || !value.TryGetValue(out bool _))
            {
                return;
            }

            // Toggle rows use the range 0 to 1 with step 1.
            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Toggle, 0, 1, 1, null, hint));
        }

        public void Choice(string group, string label, string path,
            IReadOnlyList<string> choices, string hint)
        {
            // A missing or non-text current value means no choice row at all.
            string? current = Text(path);
            if (current is null)
            {
                return;
            }

            // An unlisted current value stays selectable, so a body's own choice is never lost
            // by a table that did not know about it.
            List<string> all = new(choices);
            // The match is exact and case-sensitive, so a stored "Storm" beside a listed "storm"
            // is appended as an extra entry.
            if (!all.Contains(current))
            {
                all.Add(current);
            }

            // The range is the index span of the final list, for example seven listed cloud styles
            // plus one unlisted value give 0 to 7.
            Rows.Add(new PlanetLabParam(group, label, path, PlanetLabKind.Choice, 0, all.Count - 1,
                1, all, hint));
        }
    }
}
