using System;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Scripting;

/// <summary>
/// The value editor's pure rules — formatting, potential-number judgments, unit handling — so a
/// surface derives them and cannot cast to a concrete view to reach them.
/// </summary>
public static class ProgramEditorValues
{
    /// <summary>Significant digits a formatted number keeps.</summary>
    public const int SignificantFigures = 6;

    public static double ToDisplay(double stored, ProgramUnit unit) => ProgramUnitDisplay.ToDisplay(stored, unit);
    public static double FromDisplay(double display, ProgramUnit unit) => ProgramUnitDisplay.FromDisplay(display, unit);

    /// <summary>
    /// The display value behind a stored bound, or false when the bound is not finite and so
    /// cannot be entered.
    /// </summary>
    public static bool TryBoundToDisplay(double stored, ProgramUnit unit, out double display)
    {
        if (!double.IsFinite(stored))
        {
            display = 0d;
            return false;
        }

        display = ToDisplay(stored, unit);
        return true;
    }

    public static double BoundFromDisplay(bool enabled, double display, ProgramUnit unit, bool minimum)
        => enabled ? FromDisplay(display, unit) : minimum ? double.NegativeInfinity : double.PositiveInfinity;

    /// <summary>
    /// Whether a partial entry is still text that could become a valid number: the empty string,
    /// a lone sign, at most one leading sign and one decimal separator, and digits otherwise.
    /// </summary>
    public static bool IsPotentialNumber(string text, bool integerOnly)
    {
        // An empty entry or a lone sign is still an entry in progress.
        if (text.Length == 0 || text is "-" or "+")
        {
            return true;
        }

        bool separator = false;
        for (int i = 0; i < text.Length; i++)
        {
            char read = text[i];
            // A sign is accepted only as the first character.
            if (i == 0 && (read is '+' or '-'))
            {
                continue;
            }

            // Only one separator is allowed, either a comma or a period. A second one fails the
            // digit test below.
            if (!integerOnly && read is ',' or '.' && !separator)
            {
                separator = true;
                continue;
            }

            if (read is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Decimal notation at <see cref="SignificantFigures" /> significant digits.</summary>
    public static string FormatNumber(double value)
    {
        // Zero and non-finite values format as "0". Zero must be excluded because Log10(0) is
        // negative infinity.
        if (!double.IsFinite(value) || value == 0d)
        {
            return "0";
        }

        // Magnitude is the number of integer digits. For 1234.5 it is 4, giving 2 decimals and
        // "1234.5". For 0.000123 it is -3, giving 9 decimals. For 12345678 the decimals clamp to
        // 0, so all integer digits are kept.
        int magnitude = (int)System.Math.Floor(System.Math.Log10(System.Math.Abs(value))) + 1;
        int decimals = System.Math.Clamp(SignificantFigures - magnitude, 0, 15);
        double rounded = System.Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // A tiny value that rounds to zero at 15 decimals prints as "0" rather than "-0".
        if (rounded == 0d)
        {
            return "0";
        }

        // The '#' digits drop trailing zeros, so 2.5 at 5 decimals prints as "2.5".
        string format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return rounded.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>Parses an entered number.</summary>
    public static bool TryParse(string text, out double value) => NumberInput.TryParse(text, out value);
}
