using System;
using System.Globalization;
using System.Collections.Generic;


namespace GarleZa.UI
{
	internal static class BodyFieldText
	{
		/// The significant digits a displayed number keeps.
		public const int SignificantDigits = 6;

		/// At or beyond this magnitude a value prints in scientific form
		/// rather than as a digit run; so does anything below
		/// <see cref="ScientificBelow"/>.
		private const double ScientificAbove = 1e15;



		private const double ScientificBelow = 1e-6;

		/// The most decimals fixed notation may print.
		private const int MaximumDecimals = 15;

		/// Model paths whose colours carry an alpha channel.
		private static readonly HashSet<string> AlphaColorPaths = new HashSet<string>(StringComparer.Ordinal)
		{
			"appearance.atmosphereColor",
			"appearance.limbShading.color"
		};

		/// Whether the colour at this model path carries an alpha channel.
		public static bool ColorCarriesAlpha(string path)
		{
			return AlphaColorPaths.Contains(path);
		}

		/// A number for display, in the rendition's scale-dependent notation:
		/// fixed to the decimals the magnitude can actually hold, grouped by
		/// thousands, far magnitudes in scientific form.
		public static string Number(double value)
		{
			return Number(value, CultureInfo.CurrentCulture);
		}

		public static string Number(double value, CultureInfo culture)
		{
			// Log10 and the decimal count below need a finite value, so NaN and the infinities are
			// handed to BodyNumberText instead.
			if (!double.IsFinite(value))
			{
				return BodyNumberText.Format(value, culture);
			}

			double magnitude = Math.Abs(value);
			// Zero would otherwise fall under ScientificBelow and print in scientific form; it
			// prints as a plain 0.
			if (magnitude == 0d)
			{
				return 0d.ToString("0", culture);
			}

			if (magnitude >= ScientificAbove || magnitude < ScientificBelow)
			{
				// One digit before the point and five after give the six significant digits, with
				// trailing zeros dropped: 2.5e20 prints as 2.5e+20.
				string mantissaFormat = "0." + new string('#', SignificantDigits - 1) + "e+0";
				return value.ToString(mantissaFormat, culture);
			}

			int exponent = (int)Math.Floor(Math.Log10(magnitude));
			// Decimals follow the magnitude so six digits survive. 1234.5678 has exponent 3, so 2
			// decimals give 1,234.57. At exponent 5 and above the clamp gives 0 decimals, and the
			// integer digits print in full: 123456789 stays 123,456,789.
			int decimals = Math.Clamp(SignificantDigits - 1 - exponent, 0, MaximumDecimals);
			double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
			// The "#,0" part keeps a leading zero below one and groups thousands; the "#" decimals
			// drop trailing zeros.
			string format = decimals == 0 ? "#,0" : "#,0." + new string('#', decimals);
			return rounded.ToString(format, culture);
		}

		/// A length for display, stepped up in steps of a thousand from the
		/// metre: 1,447,250,000 m is 1.44725 Gm.
		public static string Length(double metres)
		{
			return Length(metres, CultureInfo.CurrentCulture);
		}

		public static string Length(double metres, CultureInfo culture)
		{
			double magnitude = Math.Abs(metres);

			foreach ((double scale, string unit) in LengthUnits)
			{
				if (magnitude >= scale)
				{
					// 1,447,250,000 / 1e9 is 1.44725, which has exponent 0 and so keeps 5
					// decimals. Magnitudes under 1000 fall through to metres.
					return Number(metres / scale, culture) + " " + unit;
				}
			}

			return Number(metres, culture) + " m";
		}

		/// The steps, largest first: the first scale the magnitude reaches wins,
		/// so a value of exactly `1e9` is `1 Gm`.
		private static readonly (double Scale, string Unit)[] LengthUnits =
		{
			(1e9, "Gm"), (1e6, "Mm"), (1e3, "km")
		};

		/// A number for display from the model's text; text that is not a
		/// number comes back as typed.
		public static string Number(string modelText)
		{
			return BodyNumberText.TryParse(modelText, out double value) ? Number(value) : modelText;
		}

		/// An integral number for display; a value with a fraction comes back as
		/// typed.
		public static string Integer(string modelText)
		{
			return Integer(modelText, CultureInfo.CurrentCulture);
		}

		public static string Integer(string modelText, CultureInfo culture)
		{
			const double MaxDoubleWithExactLongValue = (double)long.MaxValue;
			// A fraction, or a magnitude above (double)long.MaxValue, returns the text unchanged.
			// Unlike Number, the result has no grouping.
			if (!BodyNumberText.TryParse(modelText, culture, out double value)
				|| value != Math.Truncate(value)
				|| Math.Abs(value) > MaxDoubleWithExactLongValue)
			{
				return modelText;
			}

			return ((long)value).ToString("0", culture);
		}

		/// A model colour for display: uppercase hex with the `#` kept, the
		/// alpha digits last where the field carries alpha.
		public static string Color(string modelText, bool withAlpha = false)
		{
			return BodyHexColor.TryParse(modelText, out uint argb) ? Color(argb, withAlpha) : modelText;
		}

		public static string Color(uint argb, bool withAlpha)
		{
			if (!withAlpha)
			{
				return "#" + (argb & 0x00FFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
			}

			// Alpha moves from the top byte to the end: 0x80FF0000 prints as #FF000080.
			return "#" + (argb & 0x00FFFFFFu).ToString("X6", CultureInfo.InvariantCulture) +
				(argb >> 24).ToString("X2", CultureInfo.InvariantCulture);
		}

		/// The model's text for a colour the user typed. Empty text stays empty,
		/// text that is no colour comes back as typed, and six digits keep the
		/// current colour's alpha.
		public static string ColorForModel(string typed, string current)
		{
			string trimmed = typed.Trim();
			if (trimmed.Length == 0)
			{
				return "";
			}

			if (!BodyHexColor.TryParse(trimmed, out uint argb))
			{
				// The untrimmed text is returned, so the field keeps exactly what was typed.
				return typed;
			}

			// Six digits carry no alpha, so the current colour's alpha is kept: current 0x80123456
			// with typed rgb 0xFF0000 gives 0x80FF0000.
			if (BodyHexColor.Digits(trimmed) == 6
				&& current != null
				&& BodyHexColor.TryParse(current, out uint currentArgb))
			{
				argb = KeptAlpha(currentArgb) | (argb & 0x00FFFFFFu);
			}

			return BodyHexColor.Format(argb);
		}

		/// The model's text for a colour picked from the dialog. Where the field
		/// carries no alpha, the picked opacity is dropped and the current
		/// colour's alpha kept.
		public static string PickedColor(uint picked, string currentText, bool withAlpha)
		{
			if (withAlpha)
			{
				return Color(picked, withAlpha: true);
			}

			// Current text that does not parse counts as opaque.
			uint kept = BodyHexColor.TryParse(currentText, out uint currentArgb) ? KeptAlpha(currentArgb) : 0xFF000000u;
			return BodyHexColor.Format(kept | (picked & 0x00FFFFFFu));
		}

		/// The alpha bits of a colour; a colour with no alpha reads as opaque.
		private static uint KeptAlpha(uint argb)
		{
			// A zero alpha reads as opaque here. A fully transparent current colour therefore
			// passes on 0xFF, not 0.
			return (argb & 0xFF000000u) == 0 ? 0xFF000000u : argb & 0xFF000000u;
		}

		/// The value a colour picker is opened with for a field's colour. Where
		/// the field carries alpha, a fully transparent colour opens as opaque.
		public static uint? PickerSeed(uint? current, bool withAlpha)
		{
			// A transparent seed would open the picker on an invisible colour. The rgb is kept and
			// only the alpha is raised.
			if (withAlpha && current is uint argb && (argb >> 24) == 0)
			{
				return argb | 0xFF000000u;
			}

			return current;
		}

		/// A magnitude for display: ordinary magnitudes print as numbers, those
		/// outside them multiplied out with superscript-digit exponents, as in
		/// "7.52 × 10²⁴".
		public static string Scientific(double value)
		{
			return Scientific(value, CultureInfo.CurrentCulture);
		}

		public static string Scientific(double value, CultureInfo culture)
		{
			if (!double.IsFinite(value) || value == 0)
			{
				return Number(value, culture);
			}

			double magnitude = Math.Abs(value);
			// Magnitudes from 0.01 up to, but not including, a million print as plain numbers; the
			// others are multiplied out.
			if (magnitude >= 0.01 && magnitude < 1_000_000)
			{
				return Number(value, culture);
			}

			int exponent = (int)Math.Floor(Math.Log10(magnitude));
			// The mantissa keeps three decimals: 7.5234e24 gives exponent 24 and mantissa 7.523.
			double mantissa = Math.Round(value / Math.Pow(10, exponent), 3, MidpointRounding.AwayFromZero);

			// Rounding can carry the mantissa to ten: 9.9995e24 is 10 × 10²⁴,
			// and the written form owes the normalised 1 × 10²⁵.
			if (Math.Abs(mantissa) >= 10)
			{
				mantissa /= 10;
				exponent++;
			}

			return mantissa.ToString("0.###", culture) + " × 10" + Superscript(exponent);
		}

		private static string Superscript(int exponent)
		{
			const string Digits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
			int magnitude = Math.Abs(exponent);
			string digits = magnitude.ToString(CultureInfo.InvariantCulture);
			// One extra slot holds the minus sign, so -5 becomes "⁻⁵".
			var characters = new char[digits.Length + (exponent < 0 ? 1 : 0)];
			int index = 0;
			if (exponent < 0)
			{
				characters[index++] = '⁻';
			}

			foreach (char digit in digits)
			{
				characters[index++] = Digits[digit - '0'];
			}

			return new string(characters);
		}
	}
}
