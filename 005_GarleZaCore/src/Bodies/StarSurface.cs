using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Per-stage stellar-disc look: a photospheric checkerboard of granules, with
/// sunspots on cooler stars. Evolved stars sit at an extreme of the
/// luminosity/temperature/radius space, which is what makes their discs read at a glance.
/// </summary>
public static class StarSurface
{
    /// <summary>
    /// These two anchor TemperatureK: radius is taken in solar units, and a star with solar L and R
    /// comes out at 5772 K.
    /// </summary>
    public const double SolarRadiusMetres = 696_340_000.0;
    public const double SolarEffectiveTemperatureK = 5772;

    /// <summary>
    /// A remnant is below 0.03 solar radii once white-dwarf contraction finishes.
    /// </summary>
    public const double RemnantMaximumRadiusSolar = 0.03;

    public const double GiantMinimumRadiusSolar = 8;

    /// Above this luminosity a giant is a supergiant, not merely a bright giant.
    public const double SupergiantMinimumLuminositySolar = 10_000;

    public const double SupergiantMinimumRadiusSolar = 100;

    /// <summary>
    /// Hot stars keep nearly uniform convection: their granules are small, faint cells
    /// scattered across a clear photosphere. Below this temperature the stage's own
    /// checkerboard applies.
    /// </summary>
    public const double RadiativeEnvelopeMinimumK = 7300;

    public const double RedDwarfMaximumK = 3900;
    public const double SunLikeMaximumK = 6000;

    /// <summary>Stage keys in stage order.</summary>
    public static readonly string[] StageKeys =
    {
        "remnant", "dwarf", "subgiant", "giant", "brightGiant", "supergiant",
    };

    /// <summary>The key of a stage.</summary>
    public static string StageKey(Stage stage) => StageKeys[(int)stage];

    /// <summary>The stage a key names, else <see cref="Stage.Remnant"/>.</summary>
    public static bool TryParseStage(string? key, out Stage stage)
    {
        // Matching is exact and case-sensitive. A null or unknown key yields -1, which becomes
        // Remnant with false.
        int kind = Array.IndexOf(StageKeys, key);
        stage = kind >= 0 ? (Stage)kind : Stage.Remnant;
        return kind >= 0;
    }

    /// <summary>
    /// The stage-fixed photosphere: granule cell size, spots and turbulence.
    /// </summary>
    public readonly record struct Look(double CellSize, double Spots, double Turbulence);

    public static Look For(Stage stage, double temperatureK)
    {
        // True at or above RadiativeEnvelopeMinimumK, that is for hot stars, whose branches below
        // use small or no cells.
        bool convective = temperatureK >= RadiativeEnvelopeMinimumK;
        switch (stage)
        {
            case Stage.Remnant:
                return new(0, 0, 0);
            case Stage.Giant:
            case Stage.BrightGiant:
            case Stage.Supergiant:
                if (convective) return new(0.20, 0, 0.25);
                // A cool evolved star's cell size grows with stage: giant 0.8, bright giant 0.9,
                // supergiant 1.
                return new(stage == Stage.Supergiant ? 1 : stage == Stage.BrightGiant ? 0.9 : 0.8,
                    0.05, 0.85);
            case Stage.Subgiant:
                return convective ? new(0.10, 0.10, 0.25) : new(0.35, 0.10, 0.55);
            // Dwarf lands here. Spotting falls with temperature: 0.65 below 3900 K, 0.22 below
            // 6000 K, and 0.06 from 6000 K up to 7300 K.
            default:
                if (convective) return new(0, 0, 0.2);
                if (temperatureK < RedDwarfMaximumK) return new(0, 0.65, 0.5); // flares
                return temperatureK < SunLikeMaximumK ? new(0, 0.22, 0.5) : new(0, 0.06, 0.38);
        }
    }

    /// <summary>
    /// Effective temperature from the Stefan–Boltzmann law, anchored on the Sun:
    /// T = T☉·(L/L☉ / R²)^¼. A star missing either input is the Sun.
    /// </summary>
    public static double TemperatureK(double radiusMetres, double? luminositySolar)
    {
        double radiusSolar = radiusMetres / SolarRadiusMetres;
        // `is not > 0` covers null, zero, negative and NaN luminosity; the negated radius test
        // covers zero, negative and NaN radius.
        if (luminositySolar is not > 0 || !(radiusSolar > 0)) return SolarEffectiveTemperatureK;
        // L = 100 at R = 10 gives a ratio of 1 and 5772 K. L = 16 at R = 1 gives 16^0.25 = 2 and
        // 11544 K.
        return SolarEffectiveTemperatureK
            * DeterministicMath.Pow(luminositySolar.Value / (radiusSolar * radiusSolar), 0.25);
    }

    /// <summary>
    /// Names a body's evolutionary stage from its kind, radius and luminosity, or from a
    /// given effective temperature. White dwarfs and neutron stars are remnants.
    /// </summary>
    public static Stage StageOf(string kind, double radiusMetres, double? luminositySolar,
        double? temperatureK = null)
    {
        // Kind is compared exactly and case-sensitively.
        if (kind is "white dwarf" or "neutron star") return Stage.Remnant;
        // The stage and the photosphere read the same effective temperature.
        double temperature = temperatureK is > 0 ? temperatureK.Value
            : TemperatureK(radiusMetres, luminositySolar);
        // A given temperature that is null, zero, negative or NaN falls back to the
        // Stefan–Boltzmann value.
        return GarleZa.Core.Galaxy.StellarEvolution.StageOf(
            temperature, radiusMetres / SolarRadiusMetres, luminositySolar);
    }

    /// <summary>
    /// The granule cell size a star's stage and temperature give it. Remnants have no
    /// photosphere, so 0.
    /// </summary>
    public static double DefaultCellSize(string kind, double radiusMetres, double? luminositySolar) =>
        For(StageOf(kind, radiusMetres, luminositySolar),
            TemperatureK(radiusMetres, luminositySolar)).CellSize;

    /// <summary>
    /// The member order must match StageKeys, because StageKey and TryParseStage convert by
    /// position.
    /// </summary>
    public enum Stage
    {
        Remnant,
        Dwarf,
        Subgiant,
        Giant,
        BrightGiant,
        Supergiant,
    }
}
