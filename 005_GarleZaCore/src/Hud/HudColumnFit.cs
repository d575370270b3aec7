using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// Fits a column of instrument windows to the space it is offered.
///
/// The column's width starts at its widest window's natural width, capped by the area, and
/// grows toward the scrolling width of any non-square window that still scrolls. Every
/// window asks for its wanted height; when the column does not fit, the heights are capped
/// down toward the windows' floors until it does. Square windows squeezed below their wanted
/// height shrink their side to match.
public static class HudColumnFit {
	// Stands in for an unbounded window rect while a square's natural size is measured.
	private const double Unbounded = 1e9;

	/// <summary>
	/// Scratch lists, one set per thread, are reused across calls. Each use clears them first, so
	/// nothing carries over between layouts.
	/// </summary>
	[ThreadStatic] private static List<double> _heights;
	[ThreadStatic] private static List<double> _mins;
	[ThreadStatic] private static List<double> _trial;

	/// Lays out the column at the given edge of the area and returns the width the column
	/// settled on. `scrolls` is filled with one flag per window: whether it is scrolling.
	public static double Lay(IReadOnlyList<HudColumnWindow> windows, bool fromRight, HudRect area,
		double gap, double innerLimit, IReadOnlyList<HudRect> obstacles, bool spillToOtherEdge,
		List<HudRect> into, List<bool> scrolls, IReadOnlyList<HudRect> keepClear = null) {
		into.Clear();
		scrolls.Clear();
		// The out-lists are cleared even for an empty column, which settles on width 0.
		if (windows.Count == 0) return 0;

		var availableWidth = Math.Max(0, area.Width);
		var width = 0.0;
		for (var i = 0; i < windows.Count; i++) width = Math.Max(width, windows[i].NaturalWidth);
		// No column is offered more width than the area holds.
		width = Math.Min(width, availableWidth);
		var heights = _heights ??= new List<double>();
		var mins = _mins ??= new List<double>();
		// Width only grows and is capped at the area, so this loop ends. It runs at most one pass
		// more than there are windows.
		for (var attempt = 0; attempt <= windows.Count; attempt++) {
			heights.Clear();
			mins.Clear();
			for (var i = 0; i < windows.Count; i++) {
				var w = windows[i];
				// Squares take the height their side at the column's width gives them.
				var natural = w.Square ? SquareHeight(w, width, area) : w.NaturalHeight;
				// Item2 of the fitted size is used as the window's wanted height. Its floor never
				// exceeds that height.
				var min = HudWindowFit.Size(w.Square ? width : w.NaturalWidth, natural, w.MinWidth,
					w.MinHeight, area.Width, area.Height).Item2;
				heights.Add(min);
				mins.Add(Math.Min(min, w.MinHeight));
			}
			Allocate(heights, mins, windows, width, fromRight, area, gap, innerLimit, obstacles,
				into, spillToOtherEdge, keepClear);

			var grown = width;
			for (var i = 0; i < windows.Count; i++) {
				var w = windows[i];
				// Squares never widen the column.
				if (w.Square || !HudWindowFit.Scrolls(w.WholeHeight, into[i].Height)) continue;
				// A window that scrolls asks for its scrolling width.
				grown = Math.Max(grown, w.ScrollingWidth);
			}
			grown = Math.Min(grown, availableWidth);
			// Once no scrolling window asks for more width, the last layout stands.
			if (grown <= width) break;
			width = grown;
		}

		// Squares given less than their wanted height shrink their side to fit it, kept against
		// the column's screen-edge side.
		for (var i = 0; i < windows.Count; i++) {
			var w = windows[i];
			if (w.Square) {
				var rect = into[i];
				// The half-pixel tolerance keeps rounding-level shortfalls from shrinking a
				// square.
				if (rect.Height + .5 < heights[i]) {
					var side = HudWindowFit.Square(width, w.MinWidth, w.ChromeWidth, w.ChromeHeight,
						w.MinSide, area.Width, rect.Height).Item1;
					side = Math.Min(width, side);
					// A right-edge column keeps the square's right edge where it was.
					var x = fromRight ? rect.Right - side : rect.X;
					rect = new HudRect(x, rect.Y, side, rect.Height);
					into[i] = rect;
				}
				scrolls.Add(false);
			} else {
				// scrolls holds one flag per window, in order. Squares are always false.
				scrolls.Add(HudWindowFit.Scrolls(w.WholeHeight, into[i].Height));
			}
		}
		return width;
	}

	private static void Allocate(List<double> heights, List<double> mins, IReadOnlyList<HudColumnWindow> windows,
		double width, bool fromRight, HudRect area, double gap, double innerLimit,
		IReadOnlyList<HudRect> obstacles, List<HudRect> into, bool spill,
		IReadOnlyList<HudRect> keepClear) {
		// With every window at its wanted height, the column may fit as it is.
		if (HudColumnLayout.Stack(heights, width, fromRight, area, gap, innerLimit,
			obstacles, into, spill, minHeights: mins, keepClear: keepClear) == 0) return;

		var trial = _trial ??= new List<double>();

		var naturalMax = 0.0;
		for (var i = 0; i < heights.Count; i++) naturalMax = Math.Max(naturalMax, heights[i]);
		// A cap of 0 sets every window to its floor, because heights are never below their floors.
		if (StackCapped(0, trial, heights, mins, windows, width, fromRight, area, gap, innerLimit,
			obstacles, into, spill, keepClear) > 0) {
			// Every window at its floor still overflows: lower the floors to the windows' last
			// measured minimums, and keep that layout if the column still overflows.
			for (var i = 0; i < mins.Count; i++)
				mins[i] = Math.Min(heights[i], windows[i].LastMinHeight);
			// When this fails, `into` already holds the overflowing layout, and returning keeps
			// it.
			if (StackCapped(0, trial, heights, mins, windows, width, fromRight, area, gap, innerLimit,
				obstacles, into, spill, keepClear) > 0) return;
		}

		// Otherwise the largest whole cap at which the column still fits.
		var low = 0.0;
		// Search invariant: cap `low` fits (0 was just shown to fit), and cap `high` overflows,
		// because it leaves every height uncapped. A maximum of 400.3 starts high at 401.
		var high = Math.Ceiling(naturalMax);
		while (high - low > 1) {
			var mid = Math.Floor((low + high) * .5);
			if (StackCapped(mid, trial, heights, mins, windows, width, fromRight, area, gap, innerLimit,
				obstacles, into, spill, keepClear) == 0) low = mid; else high = mid;
		}
		// The last probe may have been a failing cap, so the layout is redone at `low`.
		StackCapped(low, trial, heights, mins, windows, width, fromRight, area, gap, innerLimit,
			obstacles, into, spill, keepClear);
	}

	private static int StackCapped(double cap, List<double> trial, List<double> heights, List<double> mins,
		IReadOnlyList<HudColumnWindow> windows, double width, bool fromRight, HudRect area, double gap,
		double innerLimit, IReadOnlyList<HudRect> obstacles, List<HudRect> into, bool spill,
		IReadOnlyList<HudRect> keepClear) {
		trial.Clear();
		// Each height is clamped between its floor and its wanted height.
		for (var i = 0; i < heights.Count; i++) trial.Add(Math.Max(mins[i], Math.Min(heights[i], cap)));
		return HudColumnLayout.Stack(trial, width, fromRight, area, gap, innerLimit, obstacles, into, spill,
			minHeights: mins, keepClear: keepClear);
	}

	/// The height a square window takes at the given width: its natural height when the area
	/// holds it, otherwise the height the area allows.
	public static double SquareHeight(HudColumnWindow w, double width, HudRect area) {
		// The unbounded rect measures the size the square would take with no limit.
		var natural = HudWindowFit.Square(width, w.MinWidth, w.ChromeWidth, w.ChromeHeight,
			w.MinSide, Unbounded, Unbounded);
		if (natural.Item2 <= area.Height) return natural.Item2;
		return HudWindowFit.Square(width, w.MinWidth, w.ChromeWidth, w.ChromeHeight, w.MinSide,
			area.Width, area.Height).Item2;
	}
}
