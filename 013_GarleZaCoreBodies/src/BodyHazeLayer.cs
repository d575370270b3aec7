/*
 * Describes one haze band between a base and a top altitude, with its colour, opacity, grain and
 * wind speed, and reports whether those values can be drawn.
 */
namespace GarleZa.Core.Bodies;

public sealed record BodyHazeLayer
{
    public string Id { get; init; } = "haze";

    public double BaseAltitudeMetres { get; init; }

    public double TopAltitudeMetres { get; init; } = 10_000;

    // ARGB AA RR GG BB.
    public uint Color { get; init; } = 0xFF808080;

    // 0..1.
    public float Opacity { get; init; } = 0.2f;

    // 0..1. How strongly noise modulates the fill.
    public float Grain { get; init; } = 0.15f;

    public double WindMetresPerSecond { get; init; }

    /// <summary>
    /// Opacity must be above zero, so a fully transparent layer is not drawable, while zero grain
    /// is allowed.
    /// </summary>
    public bool IsDrawable =>
        double.IsFinite(BaseAltitudeMetres) &&
        double.IsFinite(TopAltitudeMetres) && TopAltitudeMetres > BaseAltitudeMetres &&
        float.IsFinite(Opacity) && Opacity is > 0f and <= 1f &&
        float.IsFinite(Grain) && Grain is >= 0f and <= 1f &&
        double.IsFinite(WindMetresPerSecond);
}
