using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// One orbiting deck of a body's cloud cover.
/// </summary>
public sealed record BodyCloudLayer
{
    /// <summary>
    /// The lowest the top of a deck may reach above the body's base radius and still draw.
    /// </summary>
    public const double MinimumTopClearanceMetres = 100.0;

    public string Id { get; init; } = "clouds";
    public string Style { get; init; } = "convective";
    /// <summary>
    /// May sit below zero as long as the top of the features still clears
    /// MinimumTopClearanceMetres.
    /// </summary>
    public double AltitudeMetres { get; init; } = 1500.0;

    /// <summary>
    /// The shell's thickness — the full gap between its two bounding spheres, centred on
    /// <see cref="AltitudeMetres"/>.
    /// </summary>
    public double SpanMetres { get; init; } = 1200.0;

    public double FeatureWidthMetres { get; init; } = 900.0;
    public double FeatureHeightMetres { get; init; } = 320.0;
    /// <summary>
    /// IsDrawable keeps Coverage and Opacity in (0, 1], and Clustering, Evolution and Turbulence in
    /// [0, 1]. Id and Style are never checked.
    /// </summary>
    public float Coverage { get; init; } = 0.45f;
    public uint Color { get; init; } = 0xFFFFFFFF;
    public uint BaseColor { get; init; } = 0xFFB8C2CC;
    public float Opacity { get; init; } = 0.85f;
    public float Clustering { get; init; } = 0.35f;
    /// <summary>
    /// Any finite value draws, including a negative one.
    /// </summary>
    public double WindMetresPerSecond { get; init; } = 0;
    public float Evolution { get; init; } = 0f;
    public float Turbulence { get; init; } = 0f;

    /// <summary>
    /// The latitude band's centre and spread, both in radians.
    /// </summary>
    public double LatitudeCentreRad { get; init; }
    /// <summary>
    /// The default is the widest spread IsDrawable allows; zero or anything above π stops the layer
    /// drawing.
    /// </summary>
    public double LatitudeSpreadRad { get; init; } = Math.PI;

    /// <summary>
    /// Half the span plus half a feature height on each side of the altitude. With the defaults,
    /// 1500 − 600 − 160 = 740 at the lowest and 1500 + 600 + 160 = 2260 at the highest.
    /// </summary>
    public double LowestExtentMetres => AltitudeMetres - SpanMetres * 0.5 - FeatureHeightMetres * 0.5;

    /// <summary>
    /// Whether the layer's lowest features reach below the body's base radius.
    /// </summary>
    public bool HugsGround => LowestExtentMetres < 0;

    /// <summary>
    /// The highest the layer's features reach, read as <see cref="LowestExtentMetres"/> reads
    /// the lowest.
    /// </summary>
    public double HighestExtentMetres => AltitudeMetres + SpanMetres * 0.5 + FeatureHeightMetres * 0.5;

    /// <summary>
    /// Must be finite and above zero to draw. CloudStackMinCameraZoom takes the lowest of these
    /// among the drawable decks.
    /// </summary>
    public double MinCameraZoom { get; init; } = 0.04;

    /// <summary>
    /// Whether every value of the layer is finite and in range, so the layer would draw.
    /// </summary>
    public bool IsDrawable =>
        float.IsFinite(Opacity) && Opacity > 0.0
        && double.IsFinite(AltitudeMetres) && HighestExtentMetres >= MinimumTopClearanceMetres
        && double.IsFinite(SpanMetres) && SpanMetres >= 0.0
        && double.IsFinite(FeatureWidthMetres) && FeatureWidthMetres > 0.0
        && double.IsFinite(FeatureHeightMetres) && FeatureHeightMetres > 0.0
        && float.IsFinite(Coverage) && Coverage > 0.0 && Coverage <= 1.0
        && float.IsFinite(Clustering) && Clustering >= 0.0 && Clustering <= 1.0 && Opacity <= 1.0
        && double.IsFinite(WindMetresPerSecond)
        && float.IsFinite(Evolution) && Evolution >= 0.0 && Evolution <= 1.0
        && float.IsFinite(Turbulence) && Turbulence >= 0.0 && Turbulence <= 1.0
        && double.IsFinite(LatitudeCentreRad) && double.IsFinite(LatitudeSpreadRad)
        && LatitudeSpreadRad > 0.0 && LatitudeSpreadRad <= Math.PI
        && double.IsFinite(MinCameraZoom) && MinCameraZoom > 0.0;
}
