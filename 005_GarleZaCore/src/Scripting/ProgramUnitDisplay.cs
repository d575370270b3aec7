/*
 * Turns stored program values and their units into editor text: angles and angular speeds are
 * stored in radians and shown in degrees, while every other unit passes through unscaled.
 * ToDisplay and FromDisplay convert in opposite directions, Label and DisplayName give short and
 * long unit names, and Format joins the scaled number with Suffix.
 */
using System;
using System.Globalization;

namespace GarleZa.Core.Scripting;

// Editor presentation for unit-bearing values. Script state retains canonical SI angles; this display layer never alters wire records, type identity, folding, or evaluation.
public static class ProgramUnitDisplay
{
    private const double DegreesPerRadian = 180.0 / Math.PI;
    /// <summary>
    /// Nine decimals absorbs binary noise, so a degree value a few units in the last place away
    /// from 30 rounds back to 30.
    /// </summary>
    private const int WholeNumberDecimals = 9;

    public static bool UsesDegrees(ProgramUnit unit) => unit is ProgramUnit.Radians or ProgramUnit.RadiansPerSecond;
    public static double DisplayScale(ProgramUnit unit) => UsesDegrees(unit) ? DegreesPerRadian : 1;

    /// Scales a stored value and rounds away binary conversion noise; a unit scale passes the value through unchanged.
    public static double ToWholeNumberUnits(double stored, double scale)
        => scale != 1 ? Math.Round(stored * scale, WholeNumberDecimals) : stored;
    public static double ToDisplay(double value, ProgramUnit unit) => UsesDegrees(unit) ? value * DegreesPerRadian : value;
    /// <summary>
    /// Dividing by the same constant undoes ToDisplay, so an entered 90 for a Radians slot is
    /// stored as π/2.
    /// </summary>
    public static double FromDisplay(double value, ProgramUnit unit) => UsesDegrees(unit) ? value / DegreesPerRadian : value;
    /// <summary>
    /// Scalar and any unlisted unit fall to the generic NUMBER label; symbol labels such as M/S
    /// bypass Loc.T.
    /// </summary>
    public static string Label(ProgramUnit unit) => unit switch
    {
        ProgramUnit.Fraction => "0–1",
        ProgramUnit.Seconds => Loc.T("SECONDS"),
        ProgramUnit.Metres => Loc.T("METERS"),
        ProgramUnit.MetresPerSecond => "M/S",
        ProgramUnit.MetresPerSecondSquared => "M/S²",
        ProgramUnit.Pascals => Loc.T("PASCALS"),
        ProgramUnit.Kilograms => Loc.T("KILOGRAMS"),
        ProgramUnit.Newtons => Loc.T("NEWTONS"),
        ProgramUnit.KilogramsPerCubicMetre => "KG/M³",
        ProgramUnit.Radians => Loc.T("DEGREES"),
        ProgramUnit.RadiansPerSecond => Loc.T("DEGREES/S"),
        _ => Loc.T("NUMBER"),
    };
    public static string DisplayName(ProgramUnit unit) => unit switch
    {
        ProgramUnit.Scalar => Loc.T("Plain number"),
        ProgramUnit.Fraction => Loc.T("Fraction (0–1)"),
        ProgramUnit.Seconds => Loc.T("Time (seconds)"),
        ProgramUnit.Metres => Loc.T("Distance (meters)"),
        ProgramUnit.MetresPerSecond => Loc.T("Speed (m/s)"),
        ProgramUnit.MetresPerSecondSquared => Loc.T("Acceleration (m/s²)"),
        ProgramUnit.Pascals => Loc.T("Pressure (Pa)"),
        ProgramUnit.Kilograms => Loc.T("Mass (kg)"),
        ProgramUnit.Newtons => Loc.T("Force (N)"),
        ProgramUnit.KilogramsPerCubicMetre => Loc.T("Density (kg/m³)"),
        ProgramUnit.Radians => Loc.T("Angle (degrees in editor)"),
        ProgramUnit.RadiansPerSecond => Loc.T("Angular speed (degrees/s in editor)"),
        _ => unit.ToString(),
    };
    /// <summary>
    /// Scalar and Fraction get no suffix, and angle suffixes have no leading space.
    /// </summary>
    public static string Suffix(ProgramUnit unit) => unit switch
    {
        ProgramUnit.Seconds => " s",
        ProgramUnit.Metres => " m",
        ProgramUnit.MetresPerSecond => " m/s",
        ProgramUnit.MetresPerSecondSquared => " m/s²",
        ProgramUnit.Pascals => " Pa",
        ProgramUnit.Kilograms => " kg",
        ProgramUnit.Newtons => " N",
        ProgramUnit.KilogramsPerCubicMetre => " kg/m³",
        ProgramUnit.Radians => "°",
        ProgramUnit.RadiansPerSecond => "°/s",
        _ => "",
    };
    public static string Format(double value, ProgramUnit unit)
    {
        double display = ToDisplay(value, unit);
        // Infinite or NaN values skip FormatNumber and print their invariant-culture names, such
        // as Infinity, before the suffix.
        return (double.IsFinite(display) ? ProgramEditorValues.FormatNumber(display) : display.ToString(CultureInfo.InvariantCulture)) + Suffix(unit);
    }
    /// <summary>
    /// Fraction arrows move by 0.01, matching the editor step of its 0–1 range; every other unit
    /// moves by 1.
    /// </summary>
    public static double ArrowStep(ProgramUnit unit) => unit == ProgramUnit.Fraction ? 0.01 : 1;
}
