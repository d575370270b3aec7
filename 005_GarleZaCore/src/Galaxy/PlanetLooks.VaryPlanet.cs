/*
 * Gives generated planets a varied look after their first drawing. VaryPlanet is the entry point:
 * it fetches the list of looks already handed out under the body's parent and sends cloudy worlds
 * to VaryCloudy. For plain-rock rocky worlds it builds a weighted list of ground looks, picks one
 * with a seeded random and draws it through BadlandsArt, ScorchedArt or Made. It then tints the
 * result by host light in HostTinted and rebuilds surface, sky, air and cloud colours in Reground.
 * VaryCloudy may move the palette onto a deck tint through RecolourDeck, and each picked look,
 * cloud sector or deck id is appended to the per-parent list.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The variety pass for planets. Rocky worlds drawn as plain rock get a new ground look, weighted by
/// temperature, air and host light, and cloudy worlds are moved onto colour decks their neighbours
/// have not taken yet.
/// </summary>
internal static partial class PlanetLooks
{
    internal static BodyDef VaryPlanet(
        BodyDef body,
        PlanetArchetype archetype,
        double equilibriumK,
        double hostTemperatureK,
        ulong seed)
    {
        // Bodies without generated art or without a parent are returned unchanged, because the
        // tracked list is keyed by the parent id.
        var art = body.Appearance?.GeneratedArt;
        if (art is null || body.ParentId is null) return body;
        // With no _varietyTracker set, a fresh tracker is built for this call, so picks made here
        // are not remembered by later calls.
        var tracked = (_varietyTracker ?? new VarietyTracker()).For(PlanetKey(body.ParentId));

        // The cloudy branch is taken before the archetype, style and gas checks, so any cloudy
        // world is varied whatever its archetype.
        if (art.Style == "cloudy")
        {
            // A cloudy world keeps its style; its colours, bands, storms and turbulence are redrawn.
            return VaryCloudy(body, art, seed, tracked, strongColourPull: true);
        }

        // Only rocky worlds drawn as plain rock and without a gas envelope are redrawn.
        bool rocky = archetype is PlanetArchetype.Temperate or PlanetArchetype.Desert
                            or PlanetArchetype.SuperEarth;
        bool plainRock = art.Style is "desert" or "badlands" or "cratered";
        if (!rocky || !plainRock || body.Gas is not null) return body;
        // The salted seed makes the pick repeatable: the same seed and the same tracked list give
        // the same variant.
        var random = new ProceduralStarSystemGenerator.StableRandom(seed ^ VarietySalt);

        // An airless or near-airless world also draws from the dry looks below.
        bool dryFamily = body.Atmosphere is not { } envelope || envelope.SurfaceDensity < AirlessDensityMaximum;
        // The "orig-" prefix keeps the original look's key apart from the new look names, so
        // picking it can be recognised below.
        string originalLook = "orig-" + art.Style;
        // Twelve entries are always present and up to five dry looks are added below. For example,
        // at 520 K under a 6500 K host, terracotta weighs 1.6, basalt 1.2, salt 0.4, and teal and
        // violet 1.8 each.
        var queue = new List<(string key, double weight)>(14)
        {
            // The original look stays in the draw.
            (originalLook, 1.2),
            ("terracotta", equilibriumK > 500 ? 1.6 : 1.0),
            ("salt", equilibriumK < 450 ? 1.1 : 0.4),
            ("basalt", equilibriumK > 500 ? 1.2 : 0.7),
            ("mineral", equilibriumK < 300 ? 1.4 : IcePinkScheme),
            ("shale", equilibriumK < 300 ? 1.4 : IcePinkScheme),
            ("ochre", 1.0),
            ("bone", equilibriumK < 350 ? 1.2 : 0.5),
            ("obsidian", equilibriumK > 450 ? 1.4 : IceGreyScheme),
            // Blue and violet favoured under hot hosts, crimson under cool ones.
            ("teal", hostTemperatureK > 6000 ? 1.8 : 1.0),
            ("violet", hostTemperatureK > 6000 ? 1.8 : hostTemperatureK < 4200 ? 0.5 : 1.0),
            ("crimson", hostTemperatureK < 4800 ? 1.8 : IcePinkScheme),
        };

        // For example, a dry world at 140 K adds scorched 0.7, carbon 0.5, frost 3.0 and tholin
        // 2.5, while sulfur is skipped because 140 < 240.
        if (dryFamily)
        {
            queue.Add(("scorched", equilibriumK > 350 ? 1.2 : 0.7));
            queue.Add(("carbon", 0.5));
            if (equilibriumK >= 240) queue.Add(("sulfur", equilibriumK >= EnvelopeDensityMin ? 1.6 : 1.0));

            // Frost and tholin only on cold worlds.
            if (equilibriumK < 190) queue.Add(("frost", 3.0));
            if (equilibriumK < 150) queue.Add(("tholin", 2.5));
        }

        // PickVariant receives both the weighted list and the looks already tracked for this
        // parent.
        string variant = PickVariant(random, queue, tracked);
        // The pick is recorded even when it is the original look, so siblings also see that the
        // original style was used.
        tracked.Add(variant);
        if (variant == originalLook) return body;

        var appearance = body.Appearance!;
        // The context is seeded from the same random, so the draws made while painting continue
        // the stream used for the pick.
        var context = new PlanetLooks.Context(
            body, archetype, 0, equilibriumK, seed, default, random,
            appearance.OceanColor, null, hostTemperatureK, new PlanetLooks.GroundDraws(seed),
            null, null, AuthoredLiquid.Default);
        bool cold = equilibriumK < 200;
        double craters = dryFamily ? 0.3 : MoonBadlandsCratersMinimum;
        double relief = dryFamily ? IcePinkScheme : 0.5;
        // Each key in the queue maps to an arm. The discard arm is what "tholin" reaches.
        var drawn = variant switch
        {
            "terracotta" => BadlandsArt(context, DryFamily.Terracotta, craters, relief, cold, !dryFamily),
            "salt" => BadlandsArt(context, DryFamily.Salt, craters, relief, cold, !dryFamily),
            "basalt" => BadlandsArt(context, DryFamily.Basalt, craters, relief, cold, !dryFamily),
            "mineral" => BadlandsArt(context, DryFamily.Mineral, craters, relief, cold, !dryFamily),
            "shale" => BadlandsArt(context, DryFamily.Shale, craters, relief, cold, !dryFamily),
            "ochre" => BadlandsArt(context, DryFamily.Ochre, craters, relief, cold, !dryFamily),
            "teal" => BadlandsArt(context, DryFamily.Teal, craters, relief, cold, !dryFamily),
            "violet" => BadlandsArt(context, DryFamily.Violet, craters, relief, cold, !dryFamily),
            "crimson" => BadlandsArt(context, DryFamily.Crimson, craters, relief, cold, !dryFamily),
            "obsidian" => BadlandsArt(context, DryFamily.Obsidian, craters, relief, cold, !dryFamily),
            "bone" => BadlandsArt(context, DryFamily.Bone, craters, relief, cold, !dryFamily),
            "scorched" => ScorchedArt(context),
            "carbon" => Made(context, MoonArtLook.Variant.Carbon, body.Radius),
            "sulfur" => Made(context, MoonArtLook.Variant.Sulfur, body.Radius),
            "frost" => Made(context, MoonArtLook.Variant.Cracked, body.Radius),
            _ => Made(context, MoonArtLook.Variant.Tholin, body.Radius),
        };
        // The tint is applied before Reground, so the sky, air and ground colours are derived from
        // the tinted palette.
        drawn = HostTinted(drawn, hostTemperatureK);
        return Reground(body, drawn, hostTemperatureK,
            variant == "sulfur" ? "volcanic" : null); // the sulfur look takes the volcanic surface texture.
    }

    /// <summary>
    /// Builds ground art from a MoonArtLook. The sulfur variant alone also gets volcanoes, with a
    /// coverage drawn between 0.12 and 0.95 from the context.
    /// </summary>
    private static BodyGeneratedArt Made(Context c, MoonArtLook.Variant variant, double radius)
    {
        var look = MoonArtLook.Make(c.Look, variant, radius);
        var art = Art(c, look.Style, look.Colours, 0, 0, look.Craters, look.OceanLevel, look.IceCaps, 0, look.Cracks, look.Turbulence);
        return variant != MoonArtLook.Variant.Sulfur
            ? art
            : art.WithLook(volcanoes: c.Between(0.12, 0.95));
    }

    /// <summary>
    /// Tints the drawn ground by the host star's light: a cool host turns it bluer and more saturated,
    /// a hot host takes the stellar palette's ground tone. A host that is neither leaves it as drawn.
    /// </summary>
    private static BodyGeneratedArt HostTinted(BodyGeneratedArt art, double hostTemperatureK)
    {
        // When both coolness and hotness are positive, the cool branch wins for every colour.
        double cool = StellarPalette.Coolness(hostTemperatureK), hot = StellarPalette.Hotness(hostTemperatureK);
        if (cool <= 0 && hot <= 0) return art;
        var delivered = new uint[art.Colors.Count];
        for (int i = 0; i < delivered.Length; i++)
            delivered[i] = cool > 0
                ? GeneratedColour.Shift(art.Colors[i], -8 * cool, CoolSaturationGain * cool, 0)
                : StellarPalette.Ground(art.Colors[i], hostTemperatureK);
        return art.WithLook(colors: delivered);
    }

    /// <summary>
    /// Rebuilds every appearance colour from the new art. The ground starts as the art's painted
    /// mean and is replaced by PaintedGround only when the body has an atmosphere and already has a
    /// sky colour.
    /// </summary>
    private static BodyDef Reground(BodyDef body, BodyGeneratedArt art, double hostTemperatureK, string? textureStyle)
    {
        var appearance = body.Appearance!;
        uint ground = PaintedMean(art);
        uint? sky = null, air = null;
        var atmosphereVisuals = appearance.AtmosphereVisuals;
        if (body.Atmosphere is { } envelope && appearance.SkyColor is not null)
        {
            // Host temperature is floored at HostLightMinimumK before relighting, so a very cool
            // host still gives a usable lit tone.
            uint lit = Starlight.Relit(AlbedoHaze(art), Math.Max(hostTemperatureK, HostLightMinimumK), 0.35);
            sky = DaySky(lit, ground);
            // The new air colour keeps the alpha byte of the existing atmosphere colour.
            air = GeneratedColour.WithAlpha(lit, appearance.AtmosphereColor >> 24);
            ground = PaintedGround(art, envelope, sky, ground);
            // Every cloud layer but the ice haze, and every haze band, takes the relit tone.
            if (atmosphereVisuals is not null)
            {
                uint fog = GeneratedColour.Shift(lit, -6, 0.08, -0.2);
                if (atmosphereVisuals.CloudLayers is { } clouds)
                {
                    var hazedLayers = new List<BodyCloudLayer>(clouds.Count);
                    // Layers with the id "ice-haze" are copied as they are. All other layers get
                    // the lit tone on top and the fog tone at the base.
                    foreach (var layer in clouds)
                        hazedLayers.Add(layer.Id == "ice-haze"
                            ? layer
                            : layer with { Color = lit, BaseColor = fog });
                    atmosphereVisuals = atmosphereVisuals with { CloudLayers = hazedLayers };
                }
                if (atmosphereVisuals.HazeLayers is { } bands)
                {
                    var hazedHazes = new List<BodyHazeLayer>(bands.Count);
                    // Haze bands take the lit tone at full alpha, so any alpha they had before is
                    // replaced.
                    foreach (var band in bands) hazedHazes.Add(band with { Color = GeneratedColour.WithAlpha(lit, 255) });
                    atmosphereVisuals = atmosphereVisuals with { HazeLayers = hazedHazes };
                }
            }
        }
        uint surface = GeneratedColour.Shift(ground, 0, MoonVapourExtraThickness, -0.16);
        // Cloud cover is pulled halfway toward the day sky on top and toward the ground underneath.
        var cloudCover = appearance.CloudCover;
        // When there is no atmosphere or no prior sky colour, sky stays null and the cloud cover
        // is kept unchanged.
        if (cloudCover is not null && sky is { } covered)
            cloudCover = cloudCover with
            {
                TopColor = GeneratedColour.Mix(cloudCover.TopColor, covered, 0.5),
                BaseColor = GeneratedColour.Mix(cloudCover.BaseColor, ground, 0.5),
            };
        return body with
        {
            Appearance = appearance.With(
                surfaceColor: surface,
                interiorColor: GeneratedColour.Shift(surface, 0, 0, -0.1),
                surfaceTexture: Ground(textureStyle ?? appearance.SurfaceTexture?.Style ?? "desert", ground),
                generatedArt: art,
                cloudCover: cloudCover,
                atmosphereVisuals: atmosphereVisuals,
                atmosphereColor: air,
                skyColor: sky),
        };
    }

    /// <summary>
    /// Sorts the world's first colour into a hue sector and decides whether to move it onto a deck
    /// tint. With strongColourPull it also raises bands, storms and turbulence to drawn minimums.
    /// </summary>
    private static BodyDef VaryCloudy(
        BodyDef body, BodyGeneratedArt art, ulong seed, List<string> used, bool strongColourPull)
    {
        // The sector is read from the first colour, so art with no colours cannot be classified
        // and is returned as it is.
        if (art.Colors.Count == 0) return body;
        var random = new ProceduralStarSystemGenerator.StableRandom(seed ^ VarietySalt ^ CloudVarietySalt);
        var (hue, saturation, _) = GeneratedColour.ToHsv(art.Colors[0]);
        // Cloud worlds are counted by a hue sector (or "pearl" when nearly grey); a sector a neighbour
        // already holds always moves to another deck, otherwise the move is a draw.
        string cloudId = saturation < 0.12 ? "pearl" : "t" + ((int)(((hue % 360) + 360) % 360 / 36)).ToString();
        // Because of short-circuiting, the random number is drawn only when the sector is not yet
        // used. This shifts every later draw in this call.
        bool differentDeck = used.Contains(cloudId) || random.NextDouble() < (strongColourPull ? 0.7 : 0.55);
        used.Add(cloudId);
        double bands = art.Bands, storms = art.Storms;
        if (strongColourPull)
        {
            bands = Math.Max(bands, DaySkyValuePull + random.NextDouble() * 0.35);
            storms = Math.Max(storms, 0.1 + random.NextDouble() * 0.45);
        }
        var revised = body;
        if (differentDeck)
        {
            // Draw a new deck, leaving out bright, saturated decks too close to the world's own hue.
            var options = new List<(string id, double weight)>(DeckTints.Length);
            foreach (var tint in DeckTints)
                if (Math.Abs((((tint.Hue - hue) % 360) + 540) % 360 - 180) >= 50 || tint.Saturation < 0.9 || tint.Value < IcePinkScheme)
                    options.Add((tint.Id, 1.0));
            string id = PickVariant(random, options, used);
            used.Add(id);
            // Each matching tint recolours the original body afresh, so if ids repeat, only the
            // last match takes effect.
            foreach (var tint in DeckTints)
                if (tint.Id == id) revised = RecolourDeck(body, tint, hue);
        }
        // The generated art is read from the revised body, so the band, storm and turbulence
        // changes are layered on top of any deck recolouring.
        var revisedArt = revised.Appearance!.GeneratedArt!
            .WithLook(bands: bands, storms: storms,
                      turbulence: strongColourPull ? Math.Max(art.Turbulence, 0.55 + random.NextDouble() * 0.35) : (double?)null);
        return revised with
        {
            Appearance = revised.Appearance.With(generatedArt: revisedArt),
        };
    }

    /// <summary>
    /// Rotates every colour so that the world's reference hue lands on the tint hue, and scales
    /// saturation and value by the tint. For example, going from hue 200 to tint hue 30 gives a
    /// delta of -170, so a colour at 220 moves to 50.
    /// </summary>
    private static BodyDef RecolourDeck(BodyDef body, DeckTint tint, double fromHue)
    {
        var appearance = body.Appearance!;
        uint mean;
        double delta = tint.Hue - fromHue;
        // Saturation and value are clamped to 0..1 after scaling, and the source alpha byte is
        // passed through.
        uint Turn(uint argb)
        {
            var (h, s, v) = GeneratedColour.ToHsv(argb);
            return GeneratedColour.Hsv(h + delta, Math.Clamp(s * tint.Saturation, 0, 1),
                Math.Clamp(v * tint.Value, 0, 1), argb >> 24);
        }
        // Every colour is turned onto the deck and then mixed toward the deck's painted mean.
        uint Map(uint argb) => GeneratedColour.Mix(Turn(argb), GeneratedColour.WithAlpha(mean, argb >> 24), 0.4);
        // The generated-art colours get Turn only. Every other colour gets Map, which also needs
        // the mean computed from these turned colours.
        var hues = new uint[appearance.GeneratedArt!.Colors.Count];
        for (int i = 0; i < hues.Length; i++) hues[i] = Turn(appearance.GeneratedArt.Colors[i]);
        // Map captures mean, so it may only be called after this assignment. The language's
        // definite-assignment check at each call enforces this order.
        mean = PaintedMean(appearance.GeneratedArt.WithLook(colors: hues));
        var visuals = appearance.AtmosphereVisuals;
        if (visuals is not null)
        {
            if (visuals.CloudLayers is { } clouds)
            {
                var layers = new List<BodyCloudLayer>(clouds.Count);
                foreach (var layer in clouds)
                    layers.Add(layer with { Color = Map(layer.Color), BaseColor = Map(layer.BaseColor) });
                visuals = visuals with { CloudLayers = layers };
            }
            if (visuals.HazeLayers is { } bands)
            {
                var hazes = new List<BodyHazeLayer>(bands.Count);
                foreach (var band in bands) hazes.Add(band with { Color = Map(band.Color) });
                visuals = visuals with { HazeLayers = hazes };
            }
        }
        var cover = appearance.CloudCover is null ? null : appearance.CloudCover with
        {
            TopColor = Map(appearance.CloudCover.TopColor),
            BaseColor = Map(appearance.CloudCover.BaseColor),
        };
        // The surface texture is rebuilt field by field, with only its base colour mapped.
        var detail = appearance.SurfaceTexture is null ? null : new BodySurfaceTexture
        {
            Style = appearance.SurfaceTexture.Style,
            DepthMetres = appearance.SurfaceTexture.DepthMetres,
            TileWidthMetres = appearance.SurfaceTexture.TileWidthMetres,
            MinCameraZoom = appearance.SurfaceTexture.MinCameraZoom,
            BaseColor = Map(appearance.SurfaceTexture.BaseColor),
            Alpha = appearance.SurfaceTexture.Alpha,
        };
        return body with
        {
            Appearance = appearance.With(
                surfaceColor: Map(appearance.SurfaceColor),
                interiorColor: appearance.InteriorColor is { } interior ? Map(interior) : null,
                surfaceTexture: detail,
                generatedArt: appearance.GeneratedArt.WithLook(colors: hues),
                cloudCover: cover,
                atmosphereVisuals: visuals,
                atmosphereColor: Map(appearance.AtmosphereColor),
                skyColor: appearance.SkyColor is { } sky ? Map(sky) : null),
        };
    }
}
