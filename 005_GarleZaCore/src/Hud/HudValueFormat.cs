using GarleZa.Core.Scripting;

namespace GarleZa.Core.Hud;

/// <summary>
/// Shared readout value presentation for HUD displays. An explicit display unit converts through
/// <c>HudDisplayUnits</c>; otherwise numeric values scale automatically by magnitude.
/// <c>setDecimals</c> is explicit granular precision, not a global preference.
/// </summary>
public static class HudValueFormat
{
    /// <summary>Locale-independent minus sign used in presented values.</summary>
    public const char Minus = '−';

    /// <summary>Unavailable numeric value shown and reported as n/a.</summary>
    public static readonly string NotAvailable = Loc.Mark("n/a");

    /// <summary>
    /// One key for NaN and both infinities, since all of them present as the same n/a.
    /// </summary>
    private const long NotAvailableKey = long.MinValue + 1;
    /// <summary>
    /// Low byte of a clock key. Numeric format bytes top out at 22 × 7 + 6 = 160, so 255 never
    /// matches one.
    /// </summary>
    private const int ClockCode = 255;
    private static readonly double[] Pow10 =
        [ 1, 10, 100, 1000, 10_000, 100_000, 1_000_000 ];

    /// <summary>
    /// A unit's index here is its code in Key. Every unit not listed shares code Units.Length, and
    /// inserting or reordering entries shifts the codes.
    /// </summary>
    private static readonly string[] Units =
    [      "", "%", "s", "m", "km", "Mm", "m/s", "km/s", "m/s²", "Pa", "kPa",
        "kg", "t", "N", "kN", "MN", "kg/m³", "°", "°/s", "g", "min", "h",
    ];

    // Below the 1e15 limit the low byte is the format (unit code × 7 + decimal places); beyond it,
    // the full rounded bits XORed with the format so the key still changes on a unit switch or setDecimals.
    private const double MaxExact = 1e15;

    /// <summary>Tile presence key. Changes exactly when the presented value, unit or precision changes.</summary>
    public static long Key(double si, ProgramType type, string? unitId = null, int? decimals = null)
    {
        if (type.Kind == ProgramValueKind.Boolean) return si != 0.0 ? 1 : 0;
        if (!double.IsFinite(si)) return NotAvailableKey;
        // Whole seconds shifted past the byte, so the key changes once per displayed second: 125.7
        // s gives 125 × 256 + 255 = 32255.
        if (IsClock(si, type, unitId)) return (long)Math.Floor(si) * 256 + ClockCode;
        Scale scale = Resolve(si, type, unitId, decimals);
        // Rounded at the presented precision: 12345 m scales to km with one place, 123.45 rounds
        // to 123, the format is 4 × 7 + 1 = 29 and the key 123 × 256 + 29 = 31517.
        double value = Math.Round(si * scale.PerSi * Pow10[scale.Places], MidpointRounding.AwayFromZero);
        if (value == 0) value = 0; // Collapse -0.
        int format = UnitCode(scale.Unit) * 7 + scale.Places;
        // Below 1e15 the shift by 256 stays near 2.6e17, well inside long range.
        return Math.Abs(value) < MaxExact ? (long)value * 256 + format
            : BitConverter.DoubleToInt64Bits(value) ^ format;
    }

    /// <summary>Formats one presented value at its current natural magnitude.</summary>
    public static void Format(double si, ProgramType type, string? unitId, int? decimals,
        out string value, out string unit)
    {
        // Branches run in the same order as Key, so the key changes exactly when this text does.
        if (type.Kind == ProgramValueKind.Boolean)
        {
            value = si != 0.0 ? Loc.T("Yes") : Loc.T("No");
            unit = "";
            return;
        }
        if (!double.IsFinite(si))
        {
            value = Loc.T(NotAvailable);
            unit = "";
            return;
        }
        if (IsClock(si, type, unitId))
        {
            // The clock is automatic presentation; granular precision applies only to numbers.
            value = Clock(si);
            unit = "";
            return;
        }
        Scale scale = Resolve(si, type, unitId, decimals);
        value = Number(si * scale.PerSi, scale.Places);
        unit = scale.Unit;
    }

    /// <summary>Number-only presentation that still follows the caller's precision.</summary>
    public static string Number(double value, int places)
    {
        // Places are held to 0–6, the range Pow10 and Resolve use.
        places = Math.Clamp(places, 0, Pow10.Length - 1);
        double rounded = Math.Round(value, places, MidpointRounding.AwayFromZero);
        if (rounded == 0) rounded = 0; // Collapse -0.
        // The magnitude is formatted and the sign prefixed, so negatives carry Minus rather than a
        // culture's hyphen; 12345.6 at one place gives 12,345.6.
        string text = Math.Abs(rounded)
            .ToString("N" + places, System.Globalization.CultureInfo.InvariantCulture);
        return rounded < 0 ? Minus + text : text;
    }

    /// <summary>Formats an elapsed-second duration as a locale-independent clock.</summary>
    public static string Clock(double seconds)
    {
        bool negative = seconds < 0.0;
        // Components come from the floored magnitude: 90061 s gives 1d 01:01:01, 3725 s gives
        // 1:02:05, −61.9 s gives −1:01.
        long floor = (long)Math.Floor(Math.Abs(seconds));
        long days = floor / 86400;
        long hours = floor / 3600 % 24;
        long minutes = floor / 60 % 60;
        long secs = floor % 60;
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        string text = days > 0
            ? string.Create(invariant, $"{days}d {hours:00}:{minutes:00}:{secs:00}")
            : hours > 0 ? string.Create(invariant, $"{hours}:{minutes:00}:{secs:00}")
                : string.Create(invariant, $"{minutes}:{secs:00}");
        return negative ? Minus + text : text;
    }

    /// <summary>
    /// Only seconds without an explicit unit become a clock, and only from one minute up; shorter
    /// spans stay numeric in s.
    /// </summary>
    private static bool IsClock(double si, ProgramType type, string? unitId) =>
        unitId is null && type.Unit == ProgramUnit.Seconds && Math.Abs(si) >= 60;

    private static Scale Resolve(double si, ProgramType type, string? unitId, int? decimals)
    {
        Scale scale;
        if (unitId is not null && HudDisplayUnits.TryConvert(si, type.Unit, unitId, out double shown, out string unit))
        {
            // The factor is read off the converted value; at zero it cannot be divided out, so it
            // comes from converting 1.
            double factor = si != 0.0 ? shown / si : ConvertFactor(type.Unit, unitId);
            scale = new Scale(factor, unit.Trim(), AutoPlaces(shown));
        }
        else scale = Automatic(si, type.Unit);
        // Granular `setDecimals`; absent leaves the automatic magnitude-aware presentation untouched.
        if (decimals is null) return scale;
        return scale with { Places = Math.Clamp(decimals.Value, 0, Pow10.Length - 1) };
    }

    /// <summary>Multiplier for an already explicit display unit; an unknown conversion leaves the value as is.</summary>
    private static double ConvertFactor(ProgramUnit unit, string unitId) =>
        HudDisplayUnits.TryConvert(1.0, unit, unitId, out double shown, out _) ? shown : 1.0;

    /// <summary>Automatic decimal precision read from the presented magnitude.</summary>
    private static int AutoPlaces(double shown)
    {
        double magnitude = Math.Abs(shown);
        // 3.456 keeps 2 places, 345.6 keeps 1, 1234 keeps 0.
        return magnitude < 10 ? 2 : magnitude < 1000 ? 1 : 0;
    }

    private readonly record struct Scale(double PerSi, string Unit, int Places);

    /// <summary>Numeric automatic scaling, including speed, distance, mass, pressure and angle magnitudes.</summary>
    private static Scale Automatic(double si, ProgramUnit unit)
    {
        double magnitude = Math.Abs(si);
        return unit switch
        {
            // Telemetry fractions are 0–1 and presented as percentages.
            ProgramUnit.Fraction => new Scale(100, "%", 0),
            ProgramUnit.Seconds => new Scale(1, "s", 1),
            ProgramUnit.Metres => magnitude < 10_000 ? new Scale(1, "m", magnitude < 100 ? 1 : 0)
                : magnitude < 100_000_000 ? new Scale(1e-3, "km", 1) : new Scale(1e-6, "Mm", 0),
            ProgramUnit.MetresPerSecond => magnitude < 10_000 ? new Scale(1, "m/s", 1)
                : new Scale(1e-3, "km/s", 2),
            ProgramUnit.MetresPerSecondSquared => new Scale(1, "m/s²", 2),
            ProgramUnit.Pascals => magnitude < 10_000 ? new Scale(1, "Pa", 0) : new Scale(1e-3, "kPa", 1),
            ProgramUnit.Kilograms => magnitude < 10_000 ? new Scale(1, "kg", 0)
                : new Scale(1e-3, "t", magnitude < 100_000 ? 2 : 1),
            ProgramUnit.Newtons => magnitude < 10_000 ? new Scale(1, "N", 0)
                : magnitude < 10_000_000 ? new Scale(1e-3, "kN", 1) : new Scale(1e-6, "MN", 2),
            ProgramUnit.KilogramsPerCubicMetre => new Scale(1, "kg/m³", 3),
            // Radians become degrees.
            ProgramUnit.Radians => new Scale(180.0 / Math.PI, "°", 1),
            ProgramUnit.RadiansPerSecond => new Scale(180.0 / Math.PI, "°/s", 2),
            _ => new Scale(1, "", si == Math.Round(si) && magnitude < MaxExact
                ? 0 : AutoPlaces(si)),
        };
    }

    private static int UnitCode(string unit)
    {
        for (int i = 0; i < Units.Length; i++)
            if (string.Equals(Units[i], unit, StringComparison.Ordinal)) return i;
        return Units.Length;
    }
}
