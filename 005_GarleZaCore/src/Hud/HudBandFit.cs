namespace GarleZa.Core.Hud;

/// Whether a card of this width reaches past the span between the keep-clear edge and the
/// band's right edge. A card that reached before keeps reaching until it fits with the margin
/// to spare, so the answer does not flip back and forth around the boundary.
public static class HudBandFit {
	public static bool Reaches(double bandRight, double cardWidth, double keepClearX,
		double margin, bool reachedBefore) {
		// Band right 800 and keep-clear x 500 give a span of 300. With a margin of 20, a fresh
		// card reaches above 300, and a card that already reached stops only at 280 or less.
		var span = bandRight - keepClearX;
		return reachedBefore ? cardWidth > span - margin : cardWidth > span;
	}
}
