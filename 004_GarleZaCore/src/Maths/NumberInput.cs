using System;
using System.Text;

namespace GarleZa.Core.Maths;

/// <summary>
/// The shared number entry model for editable fields, with no UI dependency.
/// Input is parsed into the invariant number form, which is also how values are
/// held and stored, so the maths never varies with the device's regional settings.
/// <para>
/// "." and "," each serve as decimal separator or digit-group separator, decided
/// by the literal alone: a separator that appears once is the decimal separator
/// ("1,5" is 1.5); one that repeats groups digits in threes ("1.234.567"); with
/// both present the later one is the decimal separator and the other must group
/// digits in threes before it. A malformed grouping rejects the literal rather
/// than reading as a tenfold-off value, and no culture lookup can turn
/// "1,234.500" into 1234500.
/// </para>
/// </summary>
public static class NumberInput
{
    /// <summary>
    /// Reads user text as a number, accepting the X.Y grammar the UI uses.
    /// Returns false for malformed or non-finite input.
    /// </summary>
    public static bool TryParse(string? text, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Null here means a malformed grouping such as "1.23.4".
        string? normalized = Canonicalise(text);
        // NumberStyles.Float does not allow thousands separators, so any separator that
        // canonicalising leaves behind fails here.
        if (normalized == null ||
            !double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
            || !double.IsFinite(parsed))
        {
            return false;
        }
        value = parsed;
        return true;
    }

    /// <summary>
    /// Reads a plain number with <see cref="TryParse"/>, or failing that evaluates
    /// operator arithmetic such as "78+2" or "9.81*2" through
    /// <see cref="NumberExpression"/>, with <see cref="TryParse"/> reading the operands.
    /// </summary>
    public static bool TryParseMath(string? text, out double value)
    {
        if (TryParse(text, out value))
        {
            return true;
        }
        return NumberExpression.LooksLikeExpression(text)
            && NumberExpression.TryEvaluate(text!, TryParse, out value);
    }

    /// <summary>
    /// Reads a whole number within the range of <see cref="int"/>; fractional or
    /// out-of-range values are rejected.
    /// </summary>
    public static bool TryParseInteger(string? text, out int value)
    {
        value = 0;
        if (!TryParse(text, out double parsed))
        {
            return false;
        }
        // 2.5 fails as fractional and 3e9 fails as out of range; NaN cannot arrive because
        // TryParse accepts only finite values.
        if (parsed != Math.Truncate(parsed) || parsed < int.MinValue || parsed > int.MaxValue)
        {
            return false;
        }
        value = (int)parsed;
        return true;
    }

    /// <summary>
    /// Reads a length and returns it in metres. The display unit is selected by
    /// an optional case-insensitive suffix: "km", "cm", "mm" or "m". A bare
    /// number is metres.
    /// </summary>
    public static bool TryParseLength(string? text, out double meters)
    {
        meters = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string trimmed = text.Trim();
        double multiplier = 1.0;
        double divisor = 1.0;
        // The first matching suffix wins, case-insensitively, so "5KM" is 5000 m and "5mm" is
        // never read as metres.
        foreach ((string suffix, double factor, double unitDivisor) in LengthUnits)
        {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - suffix.Length);
                multiplier = factor;
                divisor = unitDivisor;
                break;
            }
        }
        if (!TryParse(trimmed, out double raw))
        {
            return false;
        }
        // "25cm" is 25 × 1 / 100 = 0.25 m, a division by an exact 100 instead of a multiplication
        // by an inexact 0.01.
        meters = raw * multiplier / divisor;
        // A huge value in km can overflow to Infinity; that is rejected instead of stored.
        return double.IsFinite(meters);
    }

    /// <summary>Like <see cref="TryParse"/>, but falls back to the supplied value on bad input.</summary>
    public static double ParseOr(string? text, double fallback)
    {
        return TryParse(text, out double value) ? value : fallback;
    }

    /// <summary>Formats a stored value for editing, with a bounded number of decimals and no grouping separators.</summary>
    public static string Format(double value, int maxDecimals = 0)
    {
        // Format(1.234, 2) is "1.23" and Format(2.0, 2) is "2"; a maxDecimals of zero or less
        // formats a whole number.
        string pattern = maxDecimals > 0 ? "0." + new string('#', maxDecimals) : "0";
        return value.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Inside the number, only "." and "," act as decimal point or digit-group
    // separator. "e"/"E" stays the exponent marker, "+"/"-" keep
    // their sign-prefix and exponent roles.
    private const int GroupDigits = 3;

    // Suffix, multiplier and divisor for each length unit; centimetres and
    // millimetres divide rather than multiply by an inexact fraction.
    // The two-letter suffixes come before "m" so "mm" never reads as a metres
    // value with a stray "m".
    private static readonly (string suffix, double multiplier, double divisor)[] LengthUnits =
    {
        ("km", 1_000.0, 1.0),
        ("cm", 1.0, 100.0),
        ("mm", 1.0, 1_000.0),
        ("m", 1.0, 1.0),
    };

    // Strips whitespace and rewrites the mantissa into the invariant form, or
    // returns null when its digit groups are malformed.
    private static string? Canonicalise(string text)
    {
        var compact = new StringBuilder(text.Length);
        // Inner spaces are dropped too, so "1 000" reads as 1000.
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                compact.Append(c);
            }
        }
        string trimmed = compact.ToString();
        // Only the mantissa is scanned for separators; "1,5e3" becomes "1.5e3", while a separator
        // inside the exponent part is left for double.TryParse to reject.
        int exponent = trimmed.IndexOfAny(new[] { 'e', 'E' });
        string mantissa = exponent < 0 ? trimmed : trimmed.Substring(0, exponent);
        string exponentPart = exponent < 0 ? "" : trimmed.Substring(exponent);

        int lastComma = mantissa.LastIndexOf(',');
        int lastDot = mantissa.LastIndexOf('.');
        char? decimalSep = null;
        char? groupSep = null;
        // "1.234,5" has its comma last, so the comma is the decimal separator and the dots group
        // digits: 1234.5.
        if (lastComma >= 0 && lastDot >= 0)
        {
            // The separators differ, so the later one decides.
            decimalSep = lastComma > lastDot ? ',' : '.';
            groupSep = decimalSep == '.' ? ',' : '.';
        }
        else if (lastComma >= 0 || lastDot >= 0)
        {
            char sep = lastComma >= 0 ? ',' : '.';
            int count = 0;
            foreach (char c in mantissa)
            {
                if (c == sep)
                {
                    count++;
                }
            }
            // A single occurrence is read as the decimal separator so a
            // "0,5" keeps working; a repeated separator must be a valid
            // digit-group form.
            if (count == 1)
            {
                decimalSep = sep;
            }
            else
            {
                // "1.234.567" repeats the dot, so the dots group digits: 1234567.
                groupSep = sep;
            }
        }

        if (groupSep is char groupChar)
        {
            // Groupings must be well formed: one to three digits up front,
            // then three-digit groups, and no group separator after the
            // deciding decimal separator.
            int groupBound = decimalSep is char decimalChar ? mantissa.LastIndexOf(decimalChar) : mantissa.Length;
            // An earlier copy of the decimal character falls inside a group: "1,234.5.6" splits
            // into "1" and "234.5", which fails.
            if (!WellFormedGroups(mantissa.Substring(0, groupBound), groupChar))
            {
                return null;
            }
            if (decimalSep.HasValue && mantissa.IndexOf(groupChar, groupBound) >= 0)
            {
                return null;
            }
            mantissa = mantissa.Replace(groupChar.ToString(), "");
        }
        if (decimalSep is ',')
        {
            mantissa = mantissa.Replace(',', '.');
        }
        return mantissa + exponentPart;
    }

    /// <summary>
    /// True when group forms the digit groups of integerPart: every group after
    /// the first is exactly three digits, with one to three digits up front.
    /// </summary>
    private static bool WellFormedGroups(string integerPart, char group)
    {
        string[] groups = integerPart.Split(group);
        for (int i = 1; i < groups.Length; i++)
        {
            if (groups[i].Length != GroupDigits)
            {
                return false;
            }
        }
        // The sign is not a digit: "-1.234.567" has a first group of one digit. ".234.567" has an
        // empty first group and "1234.567.890" a four-digit one, so both fail.
        int first = groups[0].TrimStart('+', '-').Length;
        return first > 0 && first <= GroupDigits;
    }

}
