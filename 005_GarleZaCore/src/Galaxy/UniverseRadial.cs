/*
 * Defines a float RGB colour that can blend toward another colour or be built from HSV values, and
 * a galaxy record holding its position, size, colours and glow list.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>A colour with float channels from 0 to 1.</summary>
public readonly record struct UniverseColor(float R, float G, float B)
{
    /// <summary>
    /// t is not clamped. Blending an R of 0.2 toward 0.6 at t = 0.5 gives 0.4.
    /// </summary>
    public UniverseColor Lerp(UniverseColor other, double t) =>
        new(
            (float)(R + ((other.R - R) * t)),
            (float)(G + ((other.G - G) * t)),
            (float)(B + ((other.B - B) * t)));

    public static UniverseColor FromHsv(double hueDegrees, double saturation, double value)
    {
        uint packed = GeneratedColour.Hsv(hueDegrees, saturation, value);
        // Red is read from bits 16 to 23, green from bits 8 to 15 and blue from bits 0 to 7. Each
        // byte is divided by 255, so 255 becomes 1.
        return new UniverseColor(
            ((packed >> 16) & 0xff) / 255f,
            ((packed >> 8) & 0xff) / 255f,
            (packed & 0xff) / 255f);
    }
}

public sealed record UniverseGalaxy
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required UniverseGalaxyKind Kind { get; init; }
    public required Vec2D CenterLightYears { get; init; }
    public required double RadiusLightYears { get; init; }
    public required UniverseColor CoreColor { get; init; }
    public required UniverseColor ArmColor { get; init; }

    public required IReadOnlyList<UniverseGlow> Glow { get; init; }

    public int StarCount { get; init; }
    public bool IsHome { get; init; }
}
