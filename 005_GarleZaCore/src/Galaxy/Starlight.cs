using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>How a host star's light colours what it shines on: its blackbody tint and the hue of the blue sky its light scatters into.</summary>
internal static class Starlight
{
    /// <summary>
    /// <paramref name="argb"/> lit by a star of <paramref name="temperatureK"/>: each channel scaled
    /// toward the star's blackbody tint by <paramref name="strength"/> (0 keeps the colour, 1 applies
    /// the full tint). The alpha is kept.
    /// </summary>
    public static uint Relit(uint argb, double temperatureK, double strength)
    {
        var (r, g, b) = Tint(temperatureK);
        double peak = Math.Max(r, Math.Max(g, b));
        if (!(peak > 0)) return argb;
        byte Channel(int shift, double tint) =>
            (byte)Math.Clamp(Math.Round(((argb >> shift) & 0xFF) * (1 + (tint / peak - 1) * strength)), 0, 255);
        return (argb & 0xFF000000u) | ((uint)Channel(16, r) << 16) | ((uint)Channel(8, g) << 8) | Channel(0, b);
    }

    /// <summary>
    /// The hue (degrees) and saturation of a clear sky under a star of <paramref name="temperatureK"/>:
    /// from a pale teal under a 2400 K dwarf, through the Sun's blue near 200°, to a deep saturated
    /// blue under 12000 K and hotter stars.
    /// </summary>
    public static (double Hue, double Saturation) RayleighSkyHueSaturation(double temperatureK)
    {
        double t = Math.Clamp((temperatureK - 2400) / (12000 - 2400), 0, 1);
        return (185 + 40 * t, 0.3 + 0.4 * Math.Sqrt(t));
    }

    /// <summary>A blackbody's colour, 0–255 per channel (Helland's fit, good from 1000 K to 40000 K).</summary>
    private static (double R, double G, double B) Tint(double temperatureK)
    {
        double t = Math.Clamp(temperatureK, 1000, 40000) / 100;
        double r = t <= 66 ? 255 : 329.698727446 * DeterministicMath.Pow(t - 60, -0.1332047592);
        double g = t <= 66
            ? 99.4708025861 * DeterministicMath.Log(t) - 161.1195681661
            : 288.1221695283 * DeterministicMath.Pow(t - 60, -0.0755148492);
        double b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * DeterministicMath.Log(t - 10) - 305.0447927307;
        return (Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }
}
