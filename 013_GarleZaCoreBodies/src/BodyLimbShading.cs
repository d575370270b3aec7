namespace GarleZa.Core.Bodies;

/// <summary>
/// The band of sky colour just beyond a body's solid edge, so the body reads against its view.
/// </summary>
public sealed record BodyLimbShading
{
    /// <summary>The narrowest a band may be asked for, as a fraction of the body's radius.</summary>
    public const double MinimumWidth = 0.001;

    /// <summary>The smallest fade ratio, also the default for <see cref="FadeStart"/>.</summary>
    public const double MinimumFadeRatio = 0.1;

    /// <summary>The tint's opacity, out of 255, when only the planet colour is known.</summary>
    public const uint DefaultTintAlpha = 196;

    /// <summary>The default: the colour taken from the planet itself.</summary>
    public static BodyLimbShading Default { get; } = new();

    /// <summary>The shading the editor shipped before it was exposed, at its old width and fade.</summary>
    public static BodyLimbShading Legacy { get; } = new()
    {
        Strength = 0.24,
        Width = 0.08,
        Softness = 0.65,
        FadeStart = 1.5,
        FadeEnd = 5.0,
    };

    /// <summary>Whether the band is drawn at all.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The explicit colour; <c>null</c> takes the planet's own with the default opacity.</summary>
    public uint? Color { get; init; }

    /// <summary>How strong the band is, <c>0..1</c>.</summary>
    public double Strength { get; init; } = 0.6;

    /// <summary>The band's width before fading, as a fraction of the body's radius.</summary>
    public double Width { get; init; } = 1.0;

    /// <summary>How hard the band eases out, <c>0..1</c>.</summary>
    public double Softness { get; init; }

    /// <summary>Where the band starts fading, as a fraction of the body's size ahead of the camera.</summary>
    public double FadeStart { get; init; } = MinimumFadeRatio;

    /// <summary>Where the band is gone, as a fraction of the body's size ahead of the camera.</summary>
    public double FadeEnd { get; init; } = 100.0;

    /// <summary>The tint to blend, carrying its opacity in the top byte.</summary>
    public uint Tint(uint atmosphereColor)
    {
        // An explicit colour is returned whole, its own top byte included, so DefaultTintAlpha
        // never overrides it.
        if (Color is { } color)
        {
            return color;
        }

        // Keeps the low 24 bits of the planet colour and sets the top byte to 196. For example,
        // 0x80112233 becomes 0xC4112233.
        return (atmosphereColor & 0x00FFFFFF) | (DefaultTintAlpha << 24);
    }

    /// <summary>
    /// The fade for a body of this radius against the half diagonal of the view. Zero without a finite positive
    /// size on both sides.
    /// </summary>
    public double ViewFade(double radius, double viewHalfDiagonal)
    {
        // This guard also keeps the ratio below from dividing by zero or carrying NaN.
        if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(viewHalfDiagonal) || viewHalfDiagonal <= 0)
        {
            return 0;
        }

        // t runs from 0 to 1 as radius/viewHalfDiagonal goes from FadeStart to FadeEnd. With
        // Legacy's 1.5 to 5, a ratio of 3.25 gives t = 0.5.
        var t = Math.Clamp(
            (radius / viewHalfDiagonal - FadeStart) / (FadeEnd - FadeStart),
            0, 1
        );

        // This is an inverted smoothstep: the fade is 1 up to FadeStart and 0 from FadeEnd, easing
        // at both ends. For example, t = 0.25 gives 0.84375.
        return 1 - t * t * (3 - 2 * t);
    }
}
