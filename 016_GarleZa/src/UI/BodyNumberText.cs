/*
 * Reads and writes the numbers held by the body editor's fields. Parsing tries the given culture
 * first and falls back to the invariant spelling. Group separators are accepted only where the
 * culture's group sizes put them. When neither reading works, the text goes to NumberExpression as
 * a calculation, with the plain parser reading each literal. TrySettle and IsPending pass the same
 * plain parser to NumberFieldCommit. RegroupTyped rewrites the integer digits while text is being
 * typed, and it shares Regroup, GroupDigits and the separator helpers with the parse check.
 */
using System.Globalization;
using System.Text;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// The parse/format rules for the number fields in the body editor.
/// </summary>
internal static class BodyNumberText
{
	private const NumberStyles InputStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
		NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent;

	public static bool TryParse(string text, out double value)
	{
		return TryParse(text, CultureInfo.CurrentCulture, out value);
	}

	/// <summary>
	/// A successful plain reading wins, so a literal such as "1,000" never reaches the calculator.
	/// Only text that NumberExpression.LooksLikeExpression accepts is evaluated.
	/// </summary>
	public static bool TryParse(string text, CultureInfo culture, out double value)
	{
		if (TryParsePlain(text, culture, out value)) { return true; }
		return NumberExpression.LooksLikeExpression(text)
			&& NumberExpression.TryEvaluate(text, (string literal, out double v) => TryParsePlain(literal, culture, out v), out value);
	}

	/// <summary>Ordinal, with the invariant spelling accepted beside the culture's.</summary>
	public static bool TryParsePlain(string text, out double value)
	{
		return TryParsePlain(text, CultureInfo.CurrentCulture, out value);
	}

	public static bool TryParsePlain(string text, CultureInfo culture, out double value)
	{
		var format = culture.NumberFormat;
		// When the culture groups with one whitespace character, a typed space, no-break space or
		// narrow no-break space is changed into that character, so any of them can separate
		// thousands.
		string inFormat = NormaliseSpaces(text.Trim(), format);

		// A thousands separator is accepted under the culture only where the culture says
		// thousands go; otherwise the invariant retry below decides.
		if (double.TryParse(inFormat, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
				NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
				format, out value) && double.IsFinite(value) && HasWellFormedGroups(inFormat, format))
		{
			return true;
		}
		// The group check gets trimmed text so that its scan can stop at the string's end.
		// Example: with '.' for groups and ',' for the point, "1.5" first reads as 15. It then
		// fails the group check, because 15 regroups with no separator, and here it reads as 1.5.
		return double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
			NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
			CultureInfo.InvariantCulture, out value) && double.IsFinite(value) &&
			HasWellFormedGroups(text.Trim(), CultureInfo.InvariantCulture.NumberFormat);
	}

	public static string CalculationHint { get { return Loc.T("Type a calculation such as 1/3 and press Enter"); } }

	public static bool TrySettle(string text, bool whole, CultureInfo culture, out string shown)
	{
		// On a false return, shown still holds the text as typed.
		shown = text;
		var outcome = NumberFieldCommit.Settle(text, (string literal, out double v) => TryParsePlain(literal, culture, out v));
		if (outcome.Kind == NumberFieldCommit.Kind.Invalid) { return false; }

		double settled = double.Parse(outcome.Text, CultureInfo.InvariantCulture);
		// A whole field takes its figure from TryParseInteger on the original text, and the "0"
		// format shows it without group separators.
		if (whole)
		{
			int n;
			if (!TryParseInteger(text, culture, out n)) { return false; }
			shown = n.ToString("0", culture);
			return true;
		}
		shown = Format(settled, culture);
		return true;
	}

	public static bool TrySettle(string text, bool whole, out string shown)
	{
		return TrySettle(text, whole, CultureInfo.CurrentCulture, out shown);
	}

	/// <summary>True when the parser would have to commit text the field still holds.</summary>
	public static bool IsPending(string text, CultureInfo culture)
	{
		return NumberFieldCommit.IsPending(text, (string literal, out double v) => TryParsePlain(literal, culture, out v));
	}

	public static bool IsPending(string text)
	{
		return IsPending(text, CultureInfo.CurrentCulture);
	}

	public static bool TryParseInteger(string text, out int value)
	{
		return TryParseInteger(text, CultureInfo.CurrentCulture, out value);
	}

	public static bool TryParseInteger(string text, CultureInfo culture, out int value)
	{
		// Each false return leaves value at 0.
		value = 0;
		// The calculator under a whole-valued field settles to a number too.
		if (!TryParsePlain(text, culture, out double d))
		{
			if (!TryParse(text, culture, out d)) { return false; }
			// A result that is not whole is not accepted. The slack is relative to the count,
			// so the last bit a sum picks up still rounds.
			double rounded = Math.Round(d);
			// Example: a result of 3.0000000000000004 is about 4e-16 from 3, which is under the
			// slack of 3e-9, so it becomes 3. A result of 2.5 is refused.
			if (Math.Abs(d - rounded) > 1e-9 * Math.Max(1.0, Math.Abs(rounded))) { return false; }
			d = rounded;
		}
		// Only a calculated result is snapped. A plain literal must already be whole, so "2.5"
		// fails here, and "2147483648" fails the range check before the cast.
		if (d != Math.Truncate(d) || d < int.MinValue || d > int.MaxValue) { return false; }
		value = (int)d;
		return true;
	}

	public static string Format(double value)
	{
		return Format(value, CultureInfo.CurrentCulture);
	}

	public static string Format(double value, CultureInfo culture)
	{
		double magnitude = Math.Abs(value);
		// Magnitudes of 1e15 and above, and non-zero ones below 1e-12, switch to an exponent form,
		// so 2e15 shows as 2e+15. The grouped form keeps at most 15 decimals, so
		// 0.30000000000000004 shows as 0.3.
		if (magnitude >= 1e15 || magnitude > 0.0 && magnitude < 1e-12)
		{
			return value.ToString("0.##############e+0", culture);
		}
		return value.ToString("#,0.###############", culture);
	}

	public static string Format(float value)
	{
		return Format(value, CultureInfo.CurrentCulture);
	}

	public static string Format(float value, CultureInfo culture)
	{
		// The float's shortest round-trip spelling is read back as a double, so 0.1f shows as 0.1
		// rather than the widened 0.100000001490116.
		double shortest = double.Parse(value.ToString("R", CultureInfo.InvariantCulture),
			CultureInfo.InvariantCulture);
		return Format(shortest, culture);
	}

	public static string Format(decimal value)
	{
		// The spelling shown is the figure itself, read exactly.
		return value.ToString("#,0.############################", CultureInfo.CurrentCulture);
	}

	public static string Format(int value)
	{
		return value.ToString("#,0", CultureInfo.CurrentCulture);
	}

	public static string Format(long value)
	{
		return value.ToString("#,0", CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// What a number box puts in its text as someone types: the integer digits regrouped, and
	/// the caret moved with them.
	/// </summary>
	public static string RegroupTyped(string previous, string text, int caret, out int newCaret)
	{
		return RegroupTyped(previous, text, caret, CultureInfo.CurrentCulture, out newCaret);
	}

	public static string RegroupTyped(string previous, string text, int caret, CultureInfo culture, out int newCaret)
	{
		newCaret = caret;
		if (text.Length == 0) { return text; }

		var format = culture.NumberFormat;
		char group, point;
		if (!TrySeparators(format, out group, out point)) { return text; }
		var removed = RemovedSeparatorIndex(previous, text, group);
		if (removed is int index && index > 0 && char.IsDigit(text[index - 1]))
		{
			// Backspace takes the digit with the separator (20,000.0 -> 2,000.0).
			text = text.Remove(index - 1, 1);
			caret = Math.Max(0, caret - 1);
			newCaret = caret;
		}
		else if (group == '.')
		{
			// With '.' as the group separator, typing '.' does not regroup, and neither does any
			// edit to text that was not already grouped. Trace: "1" plus '.' gives "1." unchanged.
			// Adding '5' gives "1.5", and because "1." regroups to "1", the text stays "1.5"
			// instead of becoming 15.
			if (InsertedChar(previous, text) == group ||
					!String.Equals(Regroup(previous, format, group, point), previous, StringComparison.Ordinal))
			{
				return text;
			}
		}

		string regrouped = Regroup(text, format, group, point);
		if (regrouped == text) { return text; }

		// The caret is re-found in the new text by the same count of non-separator characters before it.
		int before = 0;
		// Example: "12345" with the caret at 5 has five digits before it. In "12,345", the fifth
		// digit is passed at index 6, so the caret lands there.
		for (int position = 0; position < Math.Min(caret, text.Length); position++)
		{
			if (text[position] != group) { before++; }
		}
		int seen = 0;
		int placed = 0;
		for (; placed < regrouped.Length && seen < before; placed++)
		{
			if (regrouped[placed] != group) { seen++; }
		}
		newCaret = placed;
		return regrouped;
	}

	private static string Regroup(string text, NumberFormatInfo format, char group, char point)
	{
		if (text.Length == 0) { return text; }

		int start = SignLength(text, format);
		int end = start;
		while (end < text.Length && (char.IsDigit(text[end]) || text[end] == group)) { end++; }
		// Only a run of digits and separators after the sign is regrouped, and only when nothing
		// or the decimal point follows it. Text such as "1000e3" or "1000/3" comes back unchanged,
		// as does a lone "-".
		if (end < text.Length && text[end] != point) { return text; }

		var buffer = new StringBuilder(end - start);
		for (int index = start; index < end; index++)
		{
			if (char.IsDigit(text[index])) { buffer.Append(text[index]); }
		}
		if (buffer.Length == 0) { return text; }

		return string.Concat(text.AsSpan(0, start), GroupDigits(buffer.ToString(), format.NumberGroupSizes, group), text.AsSpan(end));
	}

	/// <summary>Cells an integer spelling into the culture's sizes, last size repeated.</summary>
	private static string GroupDigits(string digits, int[] sizes, char group)
	{
		var breaks = new System.Collections.Generic.List<int>();
		int cut = digits.Length;
		// Cuts are counted from the right. The last size repeats, and a size of 0 or less stops
		// grouping. Example: sizes {3,2} on "12345678" cut at 5, 3 and 1, giving 1,23,45,678.
		for (int splitIndex = 0; sizes.Length > 0; splitIndex++)
		{
			int size = sizes[Math.Min(splitIndex, sizes.Length - 1)];
			if (size <= 0) { break; }
			cut -= size;
			if (cut <= 0) { break; }
			breaks.Add(cut);
		}
		if (breaks.Count == 0) { return digits; }

		var groupedDigits = new StringBuilder(digits.Length + breaks.Count);
		int nextBreak = breaks.Count - 1;
		for (int index = 0; index < digits.Length; index++)
		{
			if (nextBreak >= 0 && breaks[nextBreak] == index)
			{
				groupedDigits.Append(group);
				nextBreak--;
			}
			groupedDigits.Append(digits[index]);
		}
		return groupedDigits.ToString();
	}

	/// <summary>
	/// True when every thousands separator stands in a place the culture's groupSizes
	/// tolerate.
	/// </summary>
	private static bool HasWellFormedGroups(string text, NumberFormatInfo format)
	{
		char group, decimalPoint;
		if (!TrySeparators(format, out group, out decimalPoint)) { return true; }
		if (text.IndexOf(group) < 0) { return true; }
		int sign = SignLength(text, format);
		int end = sign;
		while (end < text.Length && (char.IsDigit(text[end]) || text[end] == group)) { end++; }
		// The integer part may end only at the string's end, at the decimal point or at an
		// exponent marker, and no separator may follow it. Under the invariant culture, "1,000.5"
		// passes and "10,00" fails, because its digits regroup to 1,000.
		if (!(end == text.Length || text[end] == decimalPoint || char.ToLowerInvariant(text[end]) == 'e'))
		{
			return false;
		}
		if (text.IndexOf(group, end) >= 0) { return false; }
		string whole = text[sign..end];
		string regrouped = GroupDigits(whole.Replace(group.ToString(), ""), format.NumberGroupSizes, group);
		return string.Equals(regrouped, whole, StringComparison.Ordinal);
	}

	private static bool TrySeparators(NumberFormatInfo format, out char group, out char point)
	{
		group = '\0';
		point = '\0';
		// The scans compare single characters. A longer separator, or a group separator equal to
		// the point, turns grouping off: HasWellFormedGroups accepts, and RegroupTyped leaves the
		// text alone.
		if (format.NumberGroupSeparator.Length != 1 || format.NumberDecimalSeparator.Length != 1) { return false; }
		group = format.NumberGroupSeparator[0];
		point = format.NumberDecimalSeparator[0];
		return group != point;
	}

	/// <summary>Characters a leading sign occupies.</summary>
	private static int SignLength(string text, NumberFormatInfo format)
	{
		if (text.Length == 0) { return 0; }
		char first = text[0];
		// ASCII '+' and '-' count as one character. Otherwise only the culture's negative sign is
		// recognised, using its full length.
		if (first == '+' || first == '-') { return 1; }
		return format.NegativeSign.Length > 0 && text.StartsWith(format.NegativeSign, StringComparison.Ordinal)
			? format.NegativeSign.Length
			: 0;
	}

	private static string NormaliseSpaces(string text, NumberFormatInfo format)
	{
		string separator = format.NumberGroupSeparator;
		if (separator.Length != 1 || !char.IsWhiteSpace(separator[0])) { return text; }
		return text.Replace(' ', separator[0]).Replace('\u00A0', separator[0]).Replace('\u202F', separator[0]);
	}

	/// <summary>The one character inserted into the previous text, or null when the change was not one insertion.</summary>
	private static char? InsertedChar(string previous, string text)
	{
		if (text.Length != previous.Length + 1) { return null; }
		int index = 0;
		while (index < previous.Length && previous[index] == text[index]) { index++; }
		// For "12" changed to "122", the scan stops at index 2, and the empty remainder matches,
		// so '2' is returned.
		return string.CompareOrdinal(previous, index, text, index + 1, previous.Length - index) == 0
			? text[index]
			: null;
	}

	/// <summary>The index of the separator a one-character deletion removed, or null.</summary>
	private static int? RemovedSeparatorIndex(string previous, string text, char group)
	{
		if (previous.Length != text.Length + 1) { return null; }
		int index = 0;
		while (index < text.Length && previous[index] == text[index]) { index++; }
		if (previous[index] != group) { return null; }
		// Example: "1,000" changed to "1000" first differs at index 1, which held the separator,
		// and "000" matches, so 1 is returned. Deleting a digit returns null.
		return string.CompareOrdinal(previous, index + 1, text, index, text.Length - index) == 0 ? index : null;
	}
}
