using System.Globalization;

namespace GarleZa.Persistence;

/// <summary>Pins .NET culture-sensitive parsing to invariant for the whole process.</summary>
public static class ProcessCulture
{
    /// <summary>
    /// Makes number parsing and formatting independent of the machine's culture.
    /// </summary>
    public static void UseInvariant()
    {
        // The defaults reach threads that never set their own culture; the last two lines also pin
        // the calling thread.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }
}
