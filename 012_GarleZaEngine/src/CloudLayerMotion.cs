using System;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>The four noise phases of a cloud deck at one moment, in feature cells: along the deck
/// (X, the wind) and up through it (Y, the boiling), plus the renewal cycle of evolving decks.</summary>
public readonly record struct CloudLayerPhases(
    double BroadX, double BroadY,
    double DetailX, double DetailY,
    double ConvectiveX, double ConvectiveY,
    double WeatherX, double WeatherY,
    double RenewalPhase);

/// <summary>
/// How a cloud deck's noise moves: the deck is cut into whole feature cells around its orbit, the
/// wind carries every octave along the deck at its own share of the wind speed, and turbulence and
/// evolution make the cells boil upward. Rates are in feature cells per second.
/// </summary>
public sealed class CloudLayerMotion
{
    /// <summary>The vertical phases wrap at the noise textures' repeat, in cells.</summary>
    private const double VerticalRepeatCells = 256.0;
    /// <summary>Seconds one renewal of the deck's features takes at an evolution of 1.</summary>
    private const double RenewalSecondsAtFullEvolution = 600.0;

    private readonly double _renewalRate;

    public CloudLayerMotion(double bodyRadius, BodyCloudLayer clouds)
    {
        double circumference = 2.0 * Math.PI * Math.Max(bodyRadius + clouds.AltitudeMetres, 1.0);
        double featureWidth = Math.Max(clouds.FeatureWidthMetres, 1.0);
        FeatureCells = Math.Max(1, (int)Math.Round(circumference / featureWidth));
        // Cells per second along the deck: a 10 m/s wind over 900 m features moves 0.011 cells/s.
        double wind = double.IsFinite(clouds.WindMetresPerSecond) ? clouds.WindMetresPerSecond / featureWidth : 0.0;
        double boil = (clouds.Turbulence + clouds.Evolution) * 0.5 * Math.Max(Math.Abs(wind), 0.002);
        BroadRateX = wind;
        BroadRateY = boil * 0.25;
        DetailRateX = wind * 1.2;
        DetailRateY = boil;
        ConvectiveRateX = wind * 0.9;
        ConvectiveRateY = boil * 1.6 + clouds.Turbulence * 0.01;
        WeatherRateX = wind * 0.5;
        WeatherRateY = boil * 0.1;
        _renewalRate = clouds.Evolution > 0f ? clouds.Evolution / RenewalSecondsAtFullEvolution : 0.0;
    }

    /// <summary>Whole feature cells around the deck's orbit, so the noise meets itself at the seam.</summary>
    public int FeatureCells { get; }
    public double BroadRateX { get; }
    public double BroadRateY { get; }
    public double DetailRateX { get; }
    public double DetailRateY { get; }
    public double ConvectiveRateX { get; }
    public double ConvectiveRateY { get; }
    public double WeatherRateX { get; }
    public double WeatherRateY { get; }

    /// <summary>The phases at a time, with along-deck phases measured from the tessellation centre
    /// cell and wrapped at the deck's cell count so they stay small and continuous.</summary>
    public CloudLayerPhases Evaluate(double centreCell, double simulationTime)
    {
        double t = double.IsFinite(simulationTime) ? simulationTime : 0.0;
        double Along(double rate) => Wrap(centreCell + rate * t, FeatureCells);
        double Up(double rate) => Wrap(rate * t, VerticalRepeatCells);
        double renewal = _renewalRate > 0 ? Wrap(_renewalRate * t, 1.0) : 0.0;
        return new CloudLayerPhases(
            Along(BroadRateX), Up(BroadRateY),
            Along(DetailRateX), Up(DetailRateY),
            Along(ConvectiveRateX), Up(ConvectiveRateY),
            Along(WeatherRateX), Up(WeatherRateY),
            renewal);
    }

    private static double Wrap(double value, double period)
    {
        double r = value % period;
        return r < 0 ? r + period : r;
    }
}
