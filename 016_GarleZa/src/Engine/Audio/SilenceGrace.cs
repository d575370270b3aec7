namespace GarleZa.Engine.Audio;

/// <summary>The shared hysteresis that keeps a decaying tail audible until it has truly fallen silent.</summary>
internal static class SilenceGrace
{
    public const double DefaultSeconds = 2;

    /// <summary>
    /// Callers start silentSince at NaN. It returns true once silence has lasted graceSeconds, and
    /// any non-silent call resets it.
    /// </summary>
    public static bool HasLasted(
        ref double silentSince, bool silent, double nowSeconds,
        double graceSeconds)
    {
        if (!silent)
        {
            silentSince = double.NaN;
            return false;
        }
        // The first silent call only stamps the start, so with a positive grace it returns false.
        if (double.IsNaN(silentSince)) silentSince = nowSeconds;
        return nowSeconds - silentSince >= graceSeconds;
    }
}
