namespace GarleZa.Core.Maths;

/// <summary>
/// A black-body temperature (Kelvin) mapped onto an sRGB colour, as 0-1 channels.
///
/// The fit is a widely used approximation over 1000-40000 K.
/// </summary>
public static class BlackBody
{
    /// <summary>Lower bound of the fit; colder inputs are clamped to it.</summary>
    public const double MinKelvin = 1000.0;

    /// <summary>Upper bound of the fit; hotter inputs are clamped to it.</summary>
    public const double MaxKelvin = 40000.0;

    /// <summary>
    /// Returns the black-body colour for a temperature, each channel in [0,1].
    /// Clamps out-of-range input before the fit; NaN is treated as the lower bound.
    /// </summary>
    public static (double R, double G, double B) Rgb(double kelvin)
    {
        // Math.Clamp passes NaN through unchanged, so it is replaced here first.
        if (double.IsNaN(kelvin)) kelvin = MinKelvin;
        // The fit works in hundreds of kelvin: 1000 K gives t = 10 and 40000 K gives t = 400.
        double t = Math.Clamp(kelvin, MinKelvin, MaxKelvin) / 100.0;
        double r, g, b;
        if (t <= 66)
        {
            r = 255 * 1.0;
            g = 99.4708025861 * Math.Log(t) - 161.1195681661;
            // Up to 1900 K blue is zero; this also keeps t - 10 at 9 or more for the log.
            b = t <= 19 ? 0.0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        }
        else
        {
            // Here t is above 66, so the base t - 60 is always positive.
            r = 329.698727446 * Math.Pow(t - 60, -0.1332047592);
            g = 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            b = 255;
        }
        // The fit can leave 0-255, e.g. green at t = 66 comes to about 255.6.
        return (Math.Clamp(r, 0, 255) / 255.0,
                Math.Clamp(g, 0, 255) / 255.0,
                Math.Clamp(b, 0, 255) / 255.0);
    }
}
