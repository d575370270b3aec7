using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Ready-made terrain layer stacks for the Body editor's preset chooser - each one a stack tuned for a
/// look a body could have. A preset stores no absolute amplitudes but fractions of the planet's radius,
/// so the same preset scales to any body.
/// </summary>
public static class TerrainLayerPresets {
    /// <summary>A named layer stack of the chooser: the <see cref="TerrainLayerShape"/> layers it applies, each
    /// with its repetitions, its height as a fraction of the planet's radius, its detail, the index of the
    /// earlier layer that masks it and whether that mask is inverted.</summary>
    /// <param name="Id">the stable identifier persisted in the body's terrain metadata: a body whose layers
    /// match what its metadata names shows that preset; one edited since, reads as Custom.</param>
    public sealed record Preset(
        string Id,
        string Name,
        string Summary,
        IReadOnlyList<(TerrainLayerShape Shape, int Repetitions, double RadiusFraction, double Detail, int MaskLayer, bool MaskInverted)> Layers);

    /// <summary>The presets the chooser offers, in order.</summary>
    public static readonly IReadOnlyList<Preset> All = [
        new("earthlike", Loc.Mark("Earth-like"), Loc.Mark("Broad continents, ranges that follow them, rolling hills"), [
            (TerrainLayerShape.Hills, 5, 0.00025, 0.6, -1, false),
            (TerrainLayerShape.Mountains, 60, 0.0006, 0.7, 0, false),
            (TerrainLayerShape.Hills, 900, 0.00005, 0.6, -1, false),
            (TerrainLayerShape.Rough, 20000, 0.000004, 0.5, -1, false),
        ]),
        new("rocky_moon", Loc.Mark("Rocky moon"), Loc.Mark("Old highlands under large and small craters"), [
            (TerrainLayerShape.Hills, 8, 0.0012, 0.5, -1, false),
            (TerrainLayerShape.Craters, 40, 0.0008, 0.5, -1, false),
            (TerrainLayerShape.Craters, 600, 0.0001, 0.7, -1, false),
            (TerrainLayerShape.Rough, 30000, 0.000005, 0.5, -1, false),
        ]),
        new("red_planet", Loc.Mark("Red planet"), Loc.Mark("Giant volcanoes, a canyon belt and scattered craters"), [
            (TerrainLayerShape.Hills, 6, 0.0006, 0.5, -1, false),
            (TerrainLayerShape.Volcanoes, 12, 0.004, 0.25, -1, false),
            (TerrainLayerShape.Mountains, 30, -0.0008, 0.6, 0, true),
            (TerrainLayerShape.Craters, 300, 0.0002, 0.5, -1, false),
            (TerrainLayerShape.Rough, 20000, 0.000004, 0.5, -1, false),
        ]),
        new("dune_sea", Loc.Mark("Dune sea"), Loc.Mark("Wide basins filled with rippling sand dunes"), [
            (TerrainLayerShape.Hills, 10, 0.0004, 0.4, -1, false),
            (TerrainLayerShape.Dunes, 3_000, 0.00003, 0.6, -1, false),
            (TerrainLayerShape.Dunes, 40_000, 0.000002, 0.8, -1, false),
        ]),
        new("badlands", Loc.Mark("Badlands"), Loc.Mark("Stepped mesas and cliffs over eroded hills"), [
            (TerrainLayerShape.Hills, 10, 0.0003, 0.5, -1, false),
            (TerrainLayerShape.Mesas, 80, 0.0005, 0.5, -1, false),
            (TerrainLayerShape.Rough, 15000, 0.000006, 0.6, -1, false),
        ]),
        new("icy_moon", Loc.Mark("Icy moon"), Loc.Mark("Smooth ice plains cut by long ridges and a few craters"), [
            (TerrainLayerShape.Hills, 4, 0.0003, 0.2, -1, false),
            (TerrainLayerShape.Mountains, 200, 0.0002, 0.3, -1, false),
            (TerrainLayerShape.Craters, 150, 0.0003, 0.3, -1, false),
        ]),
    ];

    /// <summary>Sizes a preset for a body of `radius` metres: each height becomes its fraction of the radius, rounded
    /// to two significant figures, and the layers are seeded in order so their random layouts differ between
    /// them.</summary>
    public static TerrainLayerDef[] Build(Preset preset, double radius) {
        var layers = new TerrainLayerDef[preset.Layers.Count];
        // The loop index also sets the seed (1, 2, 3…). Rebuilding a preset therefore reproduces
        // the same terrain, but reordering its entries changes every layout.
        for (var i = 0; i < layers.Length; i++) {
            // Deconstruction is by position, so the tuple order must stay Shape, Repetitions,
            // RadiusFraction, Detail, MaskLayer, MaskInverted.
            var (shape, repetitions, heightFraction, detail, maskLayer, maskInverted) = preset.Layers[i];
            // MaskLayer is copied unchanged and indexes this array. The output keeps the preset's
            // order, so a mask must name an earlier entry.
            layers[i] = new() {
                Shape = shape,
                Repetitions = repetitions,
                HeightMetres = RoundSignificant(heightFraction * radius),
                Seed = i + 1,
                Detail = detail,
                MaskLayer = maskLayer,
                MaskInverted = maskInverted,
            };
        }
        return layers;
    }

    /// <summary>Rounds a metre value to two significant figures, so a preset height reads as a nice round
    /// number whatever the radius.</summary>
    public static double RoundSignificant(double value, int digits = 2) {
        // Zero would send Log10 to negative infinity, and NaN or infinity cannot be rounded. Both
        // give 0, a neutral layer height.
        if (value == 0d || !double.IsFinite(value)) return 0d;
        // Scale that leaves `digits` digits before the point. Example: earthlike base hills on a
        // 6,371,000 m radius give 1592.75 m. Log10 is 3.2, so the scale is 10^(2-1-3) = 0.01.
        var magnitude = Math.Pow(10d, digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value))));
        // 15.9275 rounds to 16, giving 1600 m. The sign stays out of the scale, so a negative
        // depth stays negative. Midpoints round to even: 1250 becomes 1200.
        return Math.Round(value * magnitude) / magnitude;
    }
}
