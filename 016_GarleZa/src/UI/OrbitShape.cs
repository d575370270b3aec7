namespace GarleZa.UI;

/// <summary>What a person fills in, so either edit can read back before it has committed.</summary>
internal static class OrbitShape
{
    /// <summary>Combo labels in the same order as <see cref="OrbitShapeInput"/>.</summary>
    public static string[] InputChoiceLabels => [Loc.T("PERI + APO"), Loc.T("SMA + e"), Loc.T("PERIOD + e")];

    /// <summary>What the orbit combo at <paramref name="selected"/> means.</summary>
    public static OrbitShapeInput InputFromChoice(int selected)
        => selected switch
        {
            1 => OrbitShapeInput.SemiMajorAxisEccentricity,
            2 => OrbitShapeInput.PeriodEccentricity,
            _ => OrbitShapeInput.Apsides
        };

    /// <summary>Combo index of an input.</summary>
    public static int ChoiceOf(OrbitShapeInput input)
        => input switch
        {
            OrbitShapeInput.SemiMajorAxisEccentricity => 1,
            OrbitShapeInput.PeriodEccentricity => 2,
            _ => 0
        };

    /// <summary>
    /// Reads the saved orbit-shape setting; an unknown value falls back to apsides instead of
    /// throwing at the view.
    /// </summary>
    public static OrbitShapeInput FromSetting(Persistence.BodyStudioOrbitShape setting)
        => setting switch
        {
            Persistence.BodyStudioOrbitShape.SemiMajorAxis => OrbitShapeInput.SemiMajorAxisEccentricity,
            Persistence.BodyStudioOrbitShape.Period => OrbitShapeInput.PeriodEccentricity,
            _ => OrbitShapeInput.Apsides
        };

    /// <summary>
    /// The reverse of FromSetting: apsides is written back as Apsides.
    /// </summary>
    public static Persistence.BodyStudioOrbitShape ToSetting(OrbitShapeInput input)
        => input switch
        {
            OrbitShapeInput.SemiMajorAxisEccentricity => Persistence.BodyStudioOrbitShape.SemiMajorAxis,
            OrbitShapeInput.PeriodEccentricity => Persistence.BodyStudioOrbitShape.Period,
            _ => Persistence.BodyStudioOrbitShape.Apsides
        };

    /// <summary>Period from the semi-major axis, with <paramref name="mu"/> in m³/s².</summary>
    public static double Period(double semiMajorAxis, double mu)
        => 2 * Math.PI * Math.Sqrt(semiMajorAxis * semiMajorAxis * semiMajorAxis / mu);

    /// <summary>
    /// Semi-major axis from a period, Kepler's third law solved for the axis, with
    /// <paramref name="mu"/> in m³/s². The exact reverse of <see cref="Period"/>.
    /// </summary>
    public static double SemiMajorAxisFromPeriod(double period, double mu)
        => Math.Cbrt(mu * period * period / (4 * Math.PI * Math.PI));

    /// <summary>
    /// Rejects NaN, infinities, zero and negative periods.
    /// </summary>
    public static string? ValidatePeriod(double period)
        => !double.IsFinite(period) || period <= 0 ? Loc.T("must be greater than 0") : null;

    public static string FormatPeriod(double seconds)
    {
        // The seconds figure is always shown. A larger unit is added only from 60 s: 5400 s gets
        // "(1.5 h)". NaN and negative values get no unit.
        var text = BodyNumberText.Format(Math.Round(seconds, 1)) + " s";
        (var value, var unit) = seconds switch
        {
            >= 86400 => (seconds / 86400, "d"),
            >= 3600 => (seconds / 3600, "h"),
            >= 60 => (seconds / 60, "min"),
            _ => (0.0, "")
        };

        return unit is { Length: > 0 }
            ? $"{text} ({value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)} {unit})"
            : text;
    }

    public static double SemiMajorAxis(double periapsis, double apoapsis) => (periapsis + apoapsis) / 2;

    public static double Eccentricity(double periapsis, double apoapsis)
    {
        var sum = periapsis + apoapsis;
        // A sum of zero or less would divide by zero, so it reads as circular. Periapsis 7e6 and
        // apoapsis 9e6 give 2e6 / 16e6 = 0.125.
        return sum > 0 ? (apoapsis - periapsis) / sum : 0;
    }

    /// <summary>
    /// The inverse of the two helpers above: a = 8e6 and e = 0.125 give back 7e6 and 9e6.
    /// </summary>
    public static double Periapsis(double semiMajorAxis, double eccentricity) => semiMajorAxis * (1 - eccentricity);

    public static double Apoapsis(double semiMajorAxis, double eccentricity) => semiMajorAxis * (1 + eccentricity);

    public static string? ValidateSemiMajorAxis(double semiMajorAxis)
        => !double.IsFinite(semiMajorAxis) || semiMajorAxis <= 0 ? Loc.T("must be greater than 0") : null;

    /// <summary>
    /// At 1 or above, the orbit no longer closes, so apsides and a period cannot be derived from
    /// it.
    /// </summary>
    public static string? ValidateEccentricity(double eccentricity)
        => !double.IsFinite(eccentricity) || eccentricity < 0 || eccentricity >= 1
            ? Loc.T("must be 0 or more and below 1")
            : null;

    /// <summary>Eccentricity to six places, switching to G6 for a tiny one that would otherwise read as 0.</summary>
    public static string FormatEccentricity(double eccentricity)
    {
        var text = eccentricity.ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
        // Something like 4e-7 rounds to "0" at six places, so it is written in G6 as 4E-07.
        return eccentricity > 0 && string.Equals(text, "0", StringComparison.Ordinal)
            ? eccentricity.ToString("G6", System.Globalization.CultureInfo.CurrentCulture)
            : text;
    }
}
