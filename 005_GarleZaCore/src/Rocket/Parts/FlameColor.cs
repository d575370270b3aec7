namespace GarleZa.Core.Rocket.Parts;

/// <summary>An RGB colour for engine exhaust flames, channels in 0..1.</summary>
public readonly record struct FlameColor(float R, float G, float B)
{
    public static FlameColor Rgb(float r, float g, float b) => new(r, g, b);

    /// <summary>
    /// Only the low 24 bits are read, e.g. 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    public static FlameColor FromRgb(int rgb) => new(
        ((rgb >> 16) & 0xFF) / 255f,
        ((rgb >> 8) & 0xFF) / 255f,
        (rgb & 0xFF) / 255f);

    /// <summary>Packs the colour as 0xRRGGBB, the inverse of <see cref="FromRgb"/>.</summary>
    public int ToRgb() => (Channel(R) << 16) | (Channel(G) << 8) | Channel(B);

    /// <summary>
    /// Rounds half to even then saturates, e.g. 0.5 gives 128 and 1.2 gives 255.
    /// </summary>
    private static int Channel(float value) =>
        (int)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);
}
