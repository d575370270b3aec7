/*
 * Gives airless moons varied surface styles and cloudy moons varied cloud decks, steering each
 * away from what its siblings and host already show. NoteHostLook writes the host's style under
 * the host's self key. VaryMoon reads that list together with the parent's moon list, keeps or
 * replaces the moon's style, and appends its choice to the moon list. VaryMoonDeck passes cloudy
 * moons to VaryCloudy with a separate per-parent deck list. The host must be noted before its
 * moons are varied for its style to count, and without a tracker each call uses a throwaway one.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    internal static BodyDef VaryMoon(BodyDef moon, bool icy, bool gasParent, ulong seed)
    {
        var art = moon.Appearance?.GeneratedArt;
        if (art is null || moon.ParentId is null || moon.Atmosphere is not null || moon.Appearance.SurfacePlumes is not null)
        {
            // Only airless, plume-free moons of another body take a varied look.
            return moon;
        }
        // Current styles are translated into variant names: cratered becomes dirty for icy moons
        // and mare otherwise, and any style outside these four leaves the moon unchanged.
        var style = art.Style switch
        {
            "cratered" => icy ? "dirty" : "mare",
            "ice" => "cracked",
            "grooved" => "grooved",
            "tholin" => "tholin",
            _ => null
        };
        if (style is null)
        {
            return moon;
        }
        var tracker = _varietyTracker ?? new VarietyTracker();
        var moonSiblings = tracker.For(MoonKey(moon.ParentId));
        // everySibling is a copy, so only moonSiblings grows, and the host's entries are read here
        // but never added to.
        var everySibling = new List<string>(moonSiblings);
        everySibling.AddRange(tracker.For(SelfKey(moon.ParentId)));
        var random = new ProceduralStarSystemGenerator.StableRandom(seed ^ VarietySalt);
        var weighted = new List<(string Variant, double Weight)>(9);
        var diameter = moon.Radius;
        if (icy)
        {
            weighted.Add(("dirty", 0.9));
            weighted.Add(("cracked", 1.0));
            weighted.Add(("clean", 1.0));
            // A Radius of 260000 adds grooved, and 300000 or more adds tholin as well.
            if (diameter >= 250000) { weighted.Add(("grooved", 1.2)); }
            if (diameter >= 300000) { weighted.Add(("tholin", 1.0)); }
        }
        else
        {
            weighted.Add(("mare", 1.1));
            weighted.Add(("anorthosite", 0.9));
            weighted.Add(("iron", 0.9));
            weighted.Add(("carbon", 0.9));
            weighted.Add(("salt", 0.7));
            weighted.Add(("teal", 0.8));
            weighted.Add(("violet", 0.8));
            weighted.Add(("crimson", 0.8));
            weighted.Add(("obsidian", 0.8));
            weighted.Add(("bone", 0.8));
            // Sulfur is likelier under a gas parent (0.9 against 0.5), and captured's 2.5
            // outweighs every other rocky variant.
            if (diameter >= 150000) { weighted.Add(("sulfur", gasParent ? 0.9 : 0.5)); }
            if (diameter < CapturedMaximumRadiusMetres) { weighted.Add(("captured", 2.5)); }
        }
        var nastyStart = style == "mare" || style == "dirty";
        // Because of short-circuiting, NextDouble is drawn only for a new mare or dirty start,
        // which shifts every later draw. For example, a first moon starting as cratered becomes
        // mare and is kept only on a roll under 0.15, while a first moon starting as ice becomes
        // cracked and is kept at once.
        if (!everySibling.Contains(style) && (!nastyStart || random.NextDouble() < 0.15))
        {
            // A style that neither a sibling nor the host wears yet is kept; a plain mare or
            // dirty-ice start is kept only now and then.
            moonSiblings.Add(style);
            return moon;
        }
        var variant = PickVariant(random, weighted, everySibling);
        // The pick is recorded even when it equals the starting style, so later siblings see it.
        moonSiblings.Add(variant);
        if (variant == style)
        {
            return moon;
        }
        // Disc, surface, landing colour, texture and art change together.
        uint discColour;
        uint surfaceColour;
        BodyGeneratedArt varied;
        if (variant == "captured")
        {
            // The captured look takes the asteroid art wholesale, including its own seed.
            var look = SmallBodyArt.AsteroidArt(random, seed, icy);
            discColour = look.DiscColour;
            surfaceColour = look.SurfaceColour;
            varied = new BodyGeneratedArt
            {
                Style = look.Style,
                Seed = look.Seed,
                Colors = look.Palette,
                Craters = look.Craters,
                Cracks = look.Cracks,
                OceanLevel = look.OceanLevel,
                Storms = look.Storms,
                Turbulence = look.Turbulence
            };
        }
        else
        {
            var recipeVariant = variant switch
            {
                "anorthosite" => MoonArtLook.Variant.Anorthosite,
                "iron" => MoonArtLook.Variant.Iron,
                "carbon" => MoonArtLook.Variant.Carbon,
                "salt" => MoonArtLook.Variant.Salt,
                "sulfur" => MoonArtLook.Variant.Sulfur,
                "teal" => MoonArtLook.Variant.Teal,
                "violet" => MoonArtLook.Variant.Violet,
                "crimson" => MoonArtLook.Variant.Crimson,
                "obsidian" => MoonArtLook.Variant.Obsidian,
                "bone" => MoonArtLook.Variant.Bone,
                "cracked" => MoonArtLook.Variant.Cracked,
                "clean" => MoonArtLook.Variant.CleanIce,
                "grooved" => MoonArtLook.Variant.Grooved,
                "tholin" => MoonArtLook.Variant.Tholin,
                "dirty" => MoonArtLook.Variant.DirtyIce,
                _ => MoonArtLook.Variant.Mare
            };
            var look = MoonArtLook.Make(random, recipeVariant, diameter);
            discColour = look.Colour;
            surfaceColour = look.Stroke;
            // Unlike the captured branch, this keeps the moon's art seed. Only sulfur rolls
            // volcano strength, from 0.12 up to just under 0.95.
            varied = new BodyGeneratedArt
            {
                Style = look.Style,
                Seed = art.Seed,
                Colors = look.Colours,
                Craters = look.Craters,
                Cracks = look.Cracks,
                OceanLevel = look.OceanLevel,
                IceCaps = look.IceCaps,
                Turbulence = look.Turbulence,
                Volcanoes = variant == "sulfur" ? 0.12 + random.NextDouble() * 0.83 : art.Volcanoes
            };
        }
        var inherited = moon.Appearance!;
        // Sulfur swaps the texture base to volcanic, while other variants keep the inherited style
        // or fall back to regolith_cratered.
        var baseStyle = variant == "sulfur" ? "volcanic" : (inherited.SurfaceTexture?.Style ?? "regolith_cratered");
        var returnLanding = GeneratedColour.Shift(surfaceColour, 0, 0, -0.1);
        // The with expression returns a copy, leaving the input moon as it was.
        return moon with
        {
            Appearance = inherited.With(
                discColour,
                surfaceColour,
                returnLanding,
                new BodySurfaceTexture { Style = baseStyle, BaseColor = PaintedMean(varied) },
                varied)
        };
    }

    internal static BodyDef VaryMoonDeck(BodyDef moon, ulong seed)
    {
        var art = moon.Appearance?.GeneratedArt;
        if (art is null || art.Style != "cloudy" || moon.ParentId is null)
        {
            return moon;
        }
        var layers = moon.Appearance!.AtmosphereVisuals?.CloudLayers;
        // The Count check stops an empty layer list from throwing before the first layer is read.
        if (layers is not null && layers.Count > 0 && layers[0].Id == "methane")
        {
            return moon;
        }
        // Deck picks go under their own key, so they never count against surface styles.
        var tracker = _varietyTracker ?? new VarietyTracker();
        // Moons of one parent share one deck tracker.
        return VaryCloudy(moon, art, seed, tracker.For(MoonKey(moon.ParentId) + "/deck"), strongColourPull: false);
    }

    /// <summary>
    /// Records the host's own look so that its moons can draw a different one.
    /// </summary>
    internal static void NoteHostLook(BodyDef planet)
    {
        var tracker = _varietyTracker;
        var art = planet.Appearance?.GeneratedArt;
        if (tracker is null || art is null)
        {
            return;
        }
        // Cratered and ice are renamed to their moon variants so the host's look blocks that
        // variant in its moons, and other styles are stored as they are.
        tracker.For(SelfKey(planet.Id)).Add(art.Style switch
        {
            "cratered" => "mare",
            "ice" => "cracked",
            "tholin" => "tholin",
            "sulfur" => "sulfur",
            _ => art.Style
        });
    }
}
