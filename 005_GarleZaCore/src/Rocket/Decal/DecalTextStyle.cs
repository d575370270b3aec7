namespace GarleZa.Core.Rocket.Decal
{
	/// <summary>
	/// Sanitisation for decal text appearance: the font key and letter spacing.
	/// </summary>
	public static class DecalTextStyle
	{
		/// <summary>
		/// The font any unknown key falls back to.
		/// </summary>
		public const string DefaultFont = "inter";
		/// <summary>
		/// Bounds used by NormalizeSpacing. Values outside are clamped to the nearer bound.
		/// </summary>
		public const double MinLetterSpacing = -0.1;
		public const double MaxLetterSpacing = 0.5;

		/// <summary>
		/// The font key if it is a known one; unknown keys become <see cref="DefaultFont"/>.
		/// </summary>
		public static string NormalizeFont(string font)
		{
			// The match is exact and case-sensitive, so "Inter" and null both become the default.
			return font is "inter" or "inter-medium" or "space-grotesk" or "space-grotesk-bold" or "jetbrains-mono" ? font : DefaultFont;
		}

		/// <summary>
		/// Clamp to -0.1..0.5; NaN/Infinity fall back to 0.
		/// </summary>
		public static double NormalizeSpacing(double spacing)
		{
			// Example: 0.8 becomes 0.5 and -1 becomes -0.1.
			return double.IsFinite(spacing) ? Math.Clamp(spacing, MinLetterSpacing, MaxLetterSpacing) : 0;
		}
	}
}
