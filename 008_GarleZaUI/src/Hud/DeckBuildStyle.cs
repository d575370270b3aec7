using GarleZa.UI;

namespace GarleZa.UI.Hud
{
	/// <summary>
	/// Design unit and layout flags a deck instrument takes from the session appearance at build time.
	/// Keeping the theme outside the record makes the dependency explicit.
	/// </summary>
	public readonly record struct DeckBuildStyle(float Unit, bool Compact, bool Portrait)
	{
		/// <summary>The active app presentation.</summary>
		public static DeckBuildStyle Current => new(
			AppTheme.Deck.S(1),
			AppTheme.IsCompact,
			AppTheme.IsPortrait);
	}
}
