/*
 * A headless smoke test for clicking on rocket parts. It checks that a click counts as a hit or a
 * miss by a part's drawn outline, not by its bounding box: transparent windows inside a part still
 * pick it, and empty corners miss it. It also checks that stretched parts keep their preset art
 * and their own outline, and that cached pick outlines give the same results as outlines built
 * fresh for each size. Last, it times picks over a 600-part vessel. The checks run in a fixed
 * order, and the first failed expectation stops the rest.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.Dev;

/// <summary>
/// Checks how the parts read in clicks: transparent parts of the picture and parts whose
/// picture draws less than its full box.
/// </summary>
public partial class PartPickSmoke : Node
{
    /// <summary>
    /// Ceiling on the mean time of one pick in CheckPickCost, measured after the cache has been
    /// warmed.
    /// </summary>
    private const double MaxAverageMicroseconds = 100.0;

    /// <summary>
    /// True when "--part-pick-smoke" is among the user arguments that Godot passes after "--" on
    /// the command line.
    /// </summary>
    public static bool Requested =>
        Array.IndexOf(OS.GetCmdlineUserArgs(), "--part-pick-smoke") >= 0;

    public override void _Ready()
    {
        // Runs only headless with RF_DATA_ROOT set; otherwise it exits with code 2, which keeps a
        // setup problem apart from a test failure (code 1).
        if (DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")))
        {
            GetTree().Quit(2);
            return;
        }
        var failures = 0;
        // Any check that throws ends the run, so later checks are skipped and "false" is printed
        // once; the exit code is 0 on pass and 1 on failure.
        try
        {
            CheckTrussWindow();
            CheckConeCorner();
            CheckMixedConeSizes();
            CheckStowedLeg();
            CheckStretchedPreset();
            CheckPickCost();
            GD.Print("PART_PICK_SMOKE_PASS true");
        }
        catch (Exception e)
        {
            GD.PrintErr(e);
            GD.Print("PART_PICK_SMOKE_PASS false");
            failures = 1;
        }
        GetTree().Quit(failures);
    }

    /// <summary>Hit-test distance for a part with a chosen width, height, and variant.</summary>
    private static double Pick(PartChoice id, Vec2D local, double fraction = 0.0)
    {
        // Builds the sized definition and a matching fresh part, then asks the shared
        // PartPickShapes.Instance cache for a distance with no distance limit; the checks read 0.0
        // as a hit and positive infinity as a miss.
        var def = PartCatalog.AtSize(id.CatalogId, id.Width, id.Height, id.VariantId);
        var part = new GridPart { InstanceId = "p", CatalogId = id.CatalogId,
            WidthMetres = id.Width, HeightMetres = id.Height, VariantId = id.VariantId };
        return PartVisualHit.Distance(def, part, local, fraction,
            PartPickShapes.Instance, double.PositiveInfinity, taper: null);
    }

    /// <summary>
    /// Samples the alpha of the part's art at fractions u and v of the texture, truncated to a
    /// pixel; for example, u = 0.25 on a 256-pixel-wide image reads x = (int)(0.25 * 255) = 63. It
    /// throws if the part has no texture.
    /// </summary>
    private static float AlphaAt(PartDef def, double u, double v)
    {
        var texture = PartSpriteCache.TextureFor(PartArtKey.For(def))
            ?? throw new InvalidOperationException(def.Id + ": no texture");
        // The image is disposed at the end of the method, so each sample decodes the texture
        // again.
        using var image = texture.GetImage();
        image.ClearMipmaps();               // decode the base level, not the smallest mip
        if (image.IsCompressed())
            image.Decompress();
        return image.GetPixel((int)(u * (image.GetWidth() - 1)),
                              (int)(v * (image.GetHeight() - 1))).A;
    }

    /// <summary>
    /// Throws on the first false condition, which skips every later line of the current check, and
    /// logs each success.
    /// </summary>
    private static void Expect(bool condition, string what)
    {
        if (!condition) throw new InvalidOperationException(what);
        GD.Print("  ok: ", what);
    }

    private static void CheckTrussWindow()
    {
        var truss = PartCatalog.AtSize("truss", 0.8, 0.2);
        Expect(AlphaAt(truss, 0.25, 0.5) < 0.1f, "the truss window pixel is transparent");
        // The truss art is transparent inside its window, yet a click at x = -0.35 must still
        // return 0.0, because picks treat the window as part of the truss.
        Expect(Pick(new PartChoice("truss", null, 0.8, 0.2), new Vec2D(-0.35, 0.0)) == 0.0,
            "a click in the truss window picks the truss");
    }

    /// <summary>
    /// A stretched part takes one of the bundled pictures, whole — so its sizes must match the
    /// preset behind that picture, or the artwork stands on its own and hangs over the hull.
    /// </summary>
    private static void CheckStretchedPreset()
    {
        // Starts from the 5.2 m preset and asks for 5.8 m while keeping that preset, so the
        // texture must stay the 5.2 m one and must not be the 5.8 m one.
        var core = PartCatalog.Resolve(Part("probe_core", 5.2, 1.2, 5.8));
        var largePreset = PartSpriteCache.TextureFor(PartArtKey.For(PartCatalog.AtSize("probe_core", 5.2, 1.2)));
        var smallPreset = PartSpriteCache.TextureFor(PartArtKey.For(PartCatalog.AtSize("probe_core", 5.8, 1.2)));
        Expect(largePreset != null && smallPreset != null && !ReferenceEquals(largePreset, smallPreset),
            "the large probe core preset has its own picture");
        Expect(ReferenceEquals(PartSpriteCache.TextureFor(PartArtKey.For(core)), largePreset),
            "a probe core stretched from the large preset keeps that preset's picture");

        // Stretched from 1.6 m to 2.0 m, the truss must still tile four braces across, and x =
        // -0.75 must land on the first crossing.
        var truss = Part("truss", 1.6, 0.4, 2.0);
        var def = PartCatalog.Resolve(truss);
        Expect(PartTextureTiling.HorizontalTiles(def) == 4,
            "a four-block truss stretched to 2 m still draws four blocks");
        Expect(PartVisualHit.Distance(def, truss, new Vec2D(-0.75, 0.0), 0.0,
                PartPickShapes.Instance, double.PositiveInfinity, taper: null) == 0.0,
            "a click on the stretched truss's first brace crossing picks it");

        // Picks use the drawn outline, so it is separate even when the opaque pixels match.
        var represet = new GridPart { InstanceId = "p", CatalogId = "truss",
                                      WidthMetres = 2.0, HeightMetres = 0.4 };
        // A truss built directly at 2.0 x 0.4 without KeepPreset resolves to a definition whose
        // cached outline is a different instance.
        Expect(!ReferenceEquals(PartPickShapes.Instance.StaticArt(def),
                                PartPickShapes.Instance.StaticArt(PartCatalog.Resolve(represet))),
            "the stretched truss has its own outline, apart from the default at that size");
    }

    private static void CheckConeCorner()
    {
        var cone = PartCatalog.AtSize("fairing_nosecone", 2.0, 2.4);
        // A sample 3% in from the top-left of the texture should be empty. The pick probe sits
        // 0.47 of the width and height from the centre, toward that corner, and must miss.
        Expect(AlphaAt(cone, 0.03, 0.03) < 0.1f, "the nose cone's top corner is transparent");
        Expect(double.IsPositiveInfinity(Pick(
            PartChoice.From(cone), new Vec2D(-cone.Width * 0.47, -cone.Height * 0.47))),
            "a click in the nose cone's transparent corner misses it");

        // 0.3 of the height from the centre lies on the cone body, so it must pick.
        Expect(Pick(PartChoice.From(cone), new Vec2D(0, cone.Height * 0.3)) == 0.0,
            "a click on the nose cone body picks it");
    }

    /// <summary>
    /// Pick outlines are cached per drawn shape. Check every size of each cone family, in both
    /// orders, against outlines built for that size alone.
    /// </summary>
    private static void CheckMixedConeSizes()
    {
        // Each family takes every preset size plus one size off the presets; for a 2.0 x 2.4
        // template that size is 2.74 x 1.992.
        foreach (var family in new[] { "nosecone", "nosecone_pointed", "half_nosecone",
                                       "half_nosecone_pointed", "fairing_nosecone" })
        {
            var template = PartCatalog.TryById(family);
            var sizes = new List<PartDef>();
            foreach (var preset in template.Sizes)
                sizes.Add(PartCatalog.AtSize(family, preset.Width, preset.Height));
            sizes.Add(PartCatalog.AtSize(family, template.Width * 1.37, template.Height * 0.83));

            // Running the list forward and then reversed catches a cached outline from one size
            // being reused for another, whichever size is cached first.
            CheckOrder(sizes);                         // in catalogue order
            sizes.Reverse();
            CheckOrder(sizes);                         // and reversed
            GD.Print("PART_PICK_PASS ", family, " sizes=", sizes.Count, " both orders");
        }
    }

    private static void CheckOrder(List<PartDef> sizes)
    {
        // One cache is shared across all sizes in the list, while a new cache for each size gives
        // the reference answer.
        var shared = new PartPickShapes();             // cached across sizes, like the hit-test path
        foreach (var def in sizes)
        {
            var independent = new PartPickShapes();    // this size on its own
            var expected = independent.StaticArt(def)
                ?? throw new InvalidOperationException("Missing nose-cone silhouette: " + def.Id);
            var actual = shared.StaticArt(def);
            // The bounds must match exactly, with no tolerance.
            if (actual.MinX != expected.MinX || actual.MaxX != expected.MaxX
                || actual.MinY != expected.MinY || actual.MaxY != expected.MaxY)
                throw new InvalidOperationException(
                    $"Wrong pick bounds: {def.Id} {def.Width}x{def.Height}; " +
                    $"actual [{actual.MinX}, {actual.MaxX}, {actual.MinY}, {actual.MaxY}], " +
                    $"expected [{expected.MinX}, {expected.MaxX}, {expected.MinY}, {expected.MaxY}]");

            var part = PartVariants.NewPart(def, "pick", 0, 0);
            // An 11 x 11 grid runs from -0.5 to 0.5 of the width and height in steps of 0.1, so
            // each size gets 121 probes compared between the two caches.
            for (var v = -5; v <= 5; v++)
                for (var u = -5; u <= 5; u++)
                {
                    var probe = new Vec2D(def.Width * u / 10.0, def.Height * v / 10.0);
                    var reference = PartVisualHit.Distance(def, part, probe, 0, independent, double.PositiveInfinity, taper: null);
                    var got = PartVisualHit.Distance(def, part, probe, 0, shared, double.PositiveInfinity, taper: null);
                    if (got != reference)
                        throw new InvalidOperationException(
                            $"Wrong pick: {def.Id} at {probe}");
                }

            // After the grid, the shared cache must hand back the same outline instance it gave
            // the first time.
            if (!ReferenceEquals(actual, shared.StaticArt(def)))
                throw new InvalidOperationException("Repeated picks did not reuse the cached shape");
        }
    }

    private static void CheckStowedLeg()
    {
        Expect(Pick(new PartChoice("landing_leg", null, 0.4, 0.4), Vec2D.Zero) == 0.0,
            "the leg bracket picks");
        // The probe at y = -1.0 lies well outside the 0.4 m box but still picks, because the
        // stowed strut's art extends above the bracket; 0.18 m to the side of it must miss.
        Expect(Pick(new PartChoice("landing_leg", null, 0.4, 0.4), new Vec2D(0, -1.0)) == 0.0,
            "the stowed strut above the bracket picks");
        Expect(double.IsPositiveInfinity(Pick(
            new PartChoice("landing_leg", null, 0.4, 0.4), new Vec2D(0.18, -1.0))),
            "beside the stowed strut misses");
    }

    /// <summary>The pick outlines exist to be cheap. On a 600-part craft, 2,000 picks
    /// stay below <see cref="MaxAverageMicroseconds"/> each on average.</summary>
    private static void CheckPickCost()
    {
        // The 600 parts cycle through these six kinds by i % 6.
        var sizes = new[] { new PartChoice("fuel_tank", null, 1.6, 3.2),
                            new PartChoice("truss", null, 0.8, 0.2),
                            new PartChoice("landing_leg", null, 0.4, 0.4),
                            new PartChoice("fairing_nosecone", null, 2.0, 2.4),
                            new PartChoice("solar_panel", null, 0.2, 0.6),
                            new PartChoice("command_vesta", null, 1.6, 1.6) };
        var parts = new List<GridPart>();
        // 30 parts go in each row, 12 apart, and rows are 14 apart; for example, i = 31 lands at
        // (12, 14) in row 1.
        for (var i = 0; i < 600; i++)
            parts.Add(PartVariants.NewPart(sizes[i % sizes.Length], $"p{i}", (i % 30) * 12, (i / 30) * 14));
        var bodies = SolarSystem.Standard();
        // The vessel is placed 200 km above Earth's radius so that the picks run against a placed
        // craft.
        var vessel = new Vessel("v", bodies.Earth, new VesselState
        {
            Position = new Vec2D(0, -(bodies.Earth.Radius + 2e5)),
        }, new GridBlueprint { Name = "picks", Parts = parts }, null);
        // A fixed seed keeps the 2,000 probes repeatable; each one falls within ±40 by ±30 of the
        // vessel position.
        var rng = new Random(7);
        var probes = new Vec2D[2000];      // varied, so misses are timed as well as hits
        for (var i = 0; i < probes.Length; i++)
            probes[i] = vessel.State.Position +
                new Vec2D(rng.NextDouble() * 80 - 40, rng.NextDouble() * 60 - 30);

        // Warm the cached pick shapes first: the steady-state click is what is timed.
        foreach (var p in probes)
            VesselHitTester.HitTest(vessel, p, 0.2, PartPickShapes.Instance);

        // Counts the probes that hit a part. It also uses each result, and the count must be
        // positive so the run times hits as well as misses.
        var parity = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        foreach (var p in probes)
            if (VesselHitTester.HitTest(vessel, p, 0.2, PartPickShapes.Instance) != null) parity++;
        watch.Stop();
        // Turns the total into microseconds per pick; for example, 50 ms over 2,000 picks is 25
        // us.
        var microseconds = watch.Elapsed.TotalMilliseconds * 1000 / probes.Length;
        GD.Print($"  pick cost: {microseconds:F1} us average over {probes.Length} picks, 600 parts, {parity} hits");
        Expect(parity > 0, "picks over the craft land on parts");
        Expect(microseconds < MaxAverageMicroseconds,
            $"a pick stays under {MaxAverageMicroseconds} us");
    }

    /// <summary>
    /// Makes a part of w x h and asks KeepPreset to resize it to toW x h while keeping its preset
    /// art, as a stretch does.
    /// </summary>
    internal static GridPart Part(string id, double w, double h, double toW) =>
        PartVariants.KeepPreset(
            new GridPart { InstanceId = "p", CatalogId = id, WidthMetres = w, HeightMetres = h },
            new GridPart { InstanceId = "p", CatalogId = id, WidthMetres = toW, HeightMetres = h });
}
